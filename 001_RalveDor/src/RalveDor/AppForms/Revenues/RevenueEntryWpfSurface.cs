/*
 * Drives a right-to-left WPF surface for entering and editing single-line revenue receipt vouchers
 * of type 2. A category tile, or an account chosen in the picker, sets the account to credit. The
 * amount, date, cash box, reference, party and cost center are then gathered by BuildDraft, and
 * PersistVoucher sends that draft to the multi-voucher service and can print or share the result.
 * LoadVoucherForEdit reopens a saved voucher only after checking its type, currency, line count
 * and edit block. The edit-state fields it fills are read by saving, deleting, printing and
 * RefreshButtons. The host must call InitializeSurface after construction, because controls and
 * lookup data are created there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.XtraReports.UI;
using App;
using Localization2;
using RalveDor.AppForms.Attachments;
using RalveDor.AppForms.Sanadat;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppClasses.Revenues;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Revenues
{
    /// <summary>
    /// نسخة WPF لقبض إيراد عام (سند قبض): سطح صديق للأصابع فيه أزرار حفظ / حفظ وطباعة / حفظ وإرسال
    /// إلى جانب طباعة سند محفوظ وحذف وإرفاق مستند.
    /// - بطاقة لكل بند تحسم الحساب من أكواد دليل الحسابات عبر RevenueCategoryCatalog.
    /// - بند بلا حساب مطابق يفتح لوحة اختيار الحساب ويحفظ الاختيار كتفضيل للبند.
    /// - سجل الإيرادات أسفل صندوق الإدخال يعرض حركات التاريخ المختار ويُحدَّث بعد كل حفظ أو حذف.
    /// </summary>
    public sealed class RevenueEntryWpfSurface : UserControl
    {
        /// <summary>
        /// Form key passed to cost-center scope checks and error logs. BuildDraft also uses it as
        /// the entry source for new vouchers and for loaded ones that carry none.
        /// </summary>
        private const string ThisForm = "FrmRevenueEntry";
        private const string DocumentTypeTitle = "سند قبض إيراد";
        /// <summary>
        /// Every draft built here gets this type. LoadVoucherForEdit refuses any voucher of another
        /// type, and the quick sanad window is opened with it as its default type.
        /// </summary>
        private const int RevenueSanadType = 2;

        private readonly System.Windows.Forms.IWin32Window _owner;
        private readonly PermissionRecord _pr;
        /// <summary>
        /// Load, save, delete and edit-block queries all go through this service. Each call is
        /// awaited synchronously with GetAwaiter().GetResult(), so the UI thread waits until the
        /// call finishes.
        /// </summary>
        private readonly IMultiVoucherApplicationService _service = new MultiVoucherApplicationService();
        /// <summary>
        /// Holds the account and cash-box lookup tables filled in LoadReferenceData. Category
        /// resolution, user account choices and loaded voucher lines are all matched against its
        /// Dt_Get_LkpAcc table.
        /// </summary>
        private readonly Account _accounts = new Account();
        private readonly MultiCurrencyUiService _currencyUi = new MultiCurrencyUiService(new DatabaseAccess());
        private readonly DocumentAttachmentService _attachments = new DocumentAttachmentService();
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Attached to the whole surface in InitializeSurface. It is reset after every load, reset
        /// and successful save, so IsDirty reflects only edits typed since then; TrySave,
        /// PrintSaved and the discard prompts read it.
        /// </summary>
        private readonly MelroliaDirtyTracker _tracker = new MelroliaDirtyTracker(UiStrings.dhN());
        /// <summary>
        /// Bound once as the day grid's ItemsSource. RefreshToday clears and refills this same
        /// collection instead of replacing it, so the binding never has to be reset.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<RevenueDayRow> _todayRows = new System.Collections.ObjectModel.ObservableCollection<RevenueDayRow>();

        /// <summary>
        /// The chosen category and the account it resolved to. Saving needs _resolved.IsResolved,
        /// while _category only supplies the tile highlight, default notes and the preference key
        /// for a user-chosen account.
        /// </summary>
        private RevenueCategory _category;
        private RevenueAccountResolution _resolved = new RevenueAccountResolution();
        /// <summary>
        /// Case-insensitive keys match the OrdinalIgnoreCase comparisons used when highlighting. If
        /// two catalog entries shared a key, only the later tile would be kept here for
        /// highlighting and enabling.
        /// </summary>
        private readonly Dictionary<string, Button> _tiles = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Base currency read from the currency service. Drafts are always written in it at rate 1,
        /// and a loaded voucher in a different currency is refused.
        /// </summary>
        private int _baseCurrencyId;
        /// <summary>
        /// Attachments added before a new voucher has an id are stored under this token. After the
        /// first save, AttachPendingIfNeeded links them to the new id. ResetForNew issues a fresh
        /// token each time, and ApplyLoadedVoucher clears it because a loaded voucher already has
        /// an id.
        /// </summary>
        private string _pendingAttachToken;
        /// <summary>
        /// Re-entry guard set around PersistVoucher, so a second click or shortcut during a running
        /// save returns at once.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Zero means a new entry and any positive value means edit mode. It decides the SanadId,
        /// Code and VersionStamp in BuildDraft, the button states in RefreshButtons, and whether
        /// delete and print-only are offered.
        /// </summary>
        private int _editingSanadId;
        private string _loadedCode;
        private string _loadedEntrySource;
        /// <summary>
        /// Sent back with edit drafts. It is replaced from each save result, so consecutive edits
        /// without reloading always send the latest stamp.
        /// </summary>
        private string _loadedVersionStamp;
        /// <summary>
        /// A non-empty reason blocks saving. _documentLocked is set only when the service returned
        /// a block reason, and it also blocks deletion. A missing edit permission sets a reason
        /// without locking, so deletion stays possible for users who hold the delete permission.
        /// </summary>
        private string _readOnlyReason;
        private bool _documentLocked;

        /// <summary>
        /// Read once by InitializeSurface: a positive id opens that voucher, anything else starts a
        /// blank entry.
        /// </summary>
        public int InitialSanadId { get; set; }

        /// <summary>
        /// Raised by RefreshButtons with the same text shown in the header, so a host can mirror it
        /// in its window caption.
        /// </summary>
        public event Action<string> TitleChanged;

        // عناصر قابلة لإعادة البناء
        private Border _editBanner;
        /// <summary>
        /// These controls stay null until BuildWpfUi runs, so every method that touches them
        /// depends on InitializeSurface having been called.
        /// </summary>
        private TextBlock _editBannerText;
        private Border _stateBanner;
        private TextBlock _stateBannerText;
        private TextBlock _titleBlock;
        private TextBlock _accountLine;
        private TextBlock _lastSavedLine;
        private TextBlock _todayTotal;
        private TextBlock _todayTitle;
        private TextBlock _todayCountPill;
        private TextBlock _todayTotalPill;
        private Button _btnChooseCustomAccount;
        private Border _accountPickerHost;
        private TextBlock _accountPickerCaption;
        private MelroliaAccountLookup _accountPicker;
        private MelroliaAccountLookup _cashPicker;
        private TextBox _txtAmount, _txtNotes, _txtDocNo, _txtParty;
        private DatePicker _dtDate;
        private ComboBox _cboCenter;
        private FrameworkElement _centerField;
        private Button _btnSave, _btnSavePrint, _btnSaveShare, _btnPrintOnly, _btnAttach,
            _btnPrintSettings, _btnDelete, _btnNew;
        private DataGrid _todayGrid;
        private Border _todayEmpty;

        // قالب موحَّد لأزرار البطاقات بلا القالب الإطاري الافتراضي لـ WPF
        private static ControlTemplate RevenueStockTileTemplate()
        {
            // The Border's background, border brush, thickness and padding are template-bound to
            // the Button's own properties. That is what lets SelectCategory and ApplyLoadedVoucher
            // restyle a tile just by setting those properties on it. Hovering drops opacity to
            // 0.92. BuildTileRow builds one template and shares it across all tiles.
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Border));
            root.Name = "RevTileBorder";
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(presenter);
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = root };
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.92));
            template.Triggers.Add(hover);
            return template;
        }

        /// <summary>
        /// Only stores the WinForms owner and the permission record and sets direction, font and
        /// background. No child controls exist yet. The owner is the parent for print settings,
        /// share, attachment and quick sanad windows.
        /// </summary>
        public RevenueEntryWpfSurface(System.Windows.Forms.IWin32Window owner, PermissionRecord pr)
        {
            _owner = owner;
            _pr = pr;
            // RTL مقصود للسطح التشغيلي
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        public MelroliaDirtyTracker Tracker { get { return _tracker; } }

        /// <summary>
        /// Runs the same path as the Save button, without print or share, and reports success only
        /// as the tracker no longer being dirty. A failed validation or save leaves it dirty and
        /// returns false. A surface with no pending edits returns true whatever SaveVoucher did,
        /// because only the dirty flag is checked.
        /// </summary>
        public bool TrySave()
        {
            SaveVoucher(false, false);
            return !_tracker.IsDirty;
        }

        public void InitializeSurface()
        {
            try
            {
                // The order matters. Controls must exist before LoadReferenceData fills the
                // pickers and combo. Lookup tables must be loaded before a voucher is applied,
                // since its account and cash box are matched by id. The tracker is attached and
                // reset last, so filling fields in code does not count as user edits.
                BuildWpfUi();
                LoadReferenceData();
                if (InitialSanadId > 0) LoadVoucherForEdit(InitialSanadId);
                else ResetForNew(false);
                RefreshToday();
                // PreviewKeyDown tunnels from the surface down to its children, so the shortcuts
                // work whichever child has focus.
                PreviewKeyDown += RevenueEntryWpfSurface_PreviewKeyDown;
                FormKit.EnableEnterMovesNext(this);
                _tracker.Attach(this);
                _tracker.Reset();
                Focusable = true;
            }
            catch (Exception ex)
            {
                // Any failure during setup is logged and shown, not rethrown. The surface may then
                // be only partly built.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "RevenueSurface.Init", ThisForm, null, UiStrings.EMP(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, DocumentTypeTitle, "تعذر تجهيز شاشة قبض إيراد.", "برجاء الإبلاغ عن الخطأ مع رقمه.", ex);
            }
        }

        // ---------------------------------------------------------------- بناء الواجهة

        private void BuildWpfUi()
        {
            // Three rows: header, entry card and day log. The log row takes the remaining star
            // height, so the entry card is never squeezed.
            Grid layout = new Grid { Margin = new Thickness(10, 6, 10, 6) };
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // شريط علوي
            Grid header = new Grid { Margin = new Thickness(2, 0, 2, 6) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid titleCell = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            titleCell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleCell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _titleBlock = new TextBlock
            {
                Text = DocumentTypeTitle,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left
            };
            Grid.SetColumn(_titleBlock, 0);
            titleCell.Children.Add(_titleBlock);
            TextBlock hint = new TextBlock
            {
                Text = "Ribbon أعلى الشاشة للأوامر الدائمة",
                FontSize = 11.5,
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(hint, 1);
            titleCell.Children.Add(hint);
            Grid.SetColumn(titleCell, 0);
            header.Children.Add(titleCell);
            // Each stat pill hands back its value TextBlock through an out parameter. RefreshToday
            // writes the day's count and total into them.
            UniformGrid pills = new UniformGrid
            {
                Rows = 1,
                Columns = 2,
                MinWidth = 340,
                VerticalAlignment = VerticalAlignment.Center
            };
            pills.Children.Add(FormKit.CompactStatPill("حركات اليوم", "0", Color.FromRgb(37, 99, 235), out _todayCountPill));
            pills.Children.Add(FormKit.CompactStatPill("إجمالي اليوم", UiStrings.Dix(), Color.FromRgb(5, 150, 105), out _todayTotalPill));
            Grid.SetColumn(pills, 1);
            header.Children.Add(pills);
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            // صندوق الإدخال فوق السجل
            StackPanel login = new StackPanel();
            // Collapsed until RefreshButtons sees edit mode. Its button goes through NewDocument,
            // so unsaved edits are confirmed before the form is cleared.
            _editBanner = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 243, 199)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 0, 5),
                Visibility = Visibility.Collapsed
            };
            Grid editGrid = new Grid();
            editGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            editGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _editBannerText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(_editBannerText, 0);
            editGrid.Children.Add(_editBannerText);
            Button btnNewFromBanner = FormKit.OutlineActionButton("إضافة جديدة", 155, false);
            btnNewFromBanner.Height = 25; btnNewFromBanner.FontSize = 11; btnNewFromBanner.Padding = new Thickness(8, 0, 8, 0);
            btnNewFromBanner.Click += delegate { NewDocument(); };
            Grid.SetColumn(btnNewFromBanner, 1);
            editGrid.Children.Add(btnNewFromBanner);
            _editBanner.Child = editGrid;
            login.Children.Add(_editBanner);

            // شريط حالة السند (قفل أو نقص صلاحية)
            _stateBanner = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 226, 226)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 0, 5),
                Visibility = Visibility.Collapsed
            };
            _stateBannerText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.DangerBrush(),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left
            };
            _stateBanner.Child = _stateBannerText;
            login.Children.Add(_stateBanner);

            Grid accountHeader = new Grid { Margin = new Thickness(2, 0, 2, 3) };
            accountHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            accountHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            accountHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock tileHead = new TextBlock
            {
                Text = "البنود السريعة (اضغطة واحدة تحدد الحساب المطابق)",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                TextAlignment = TextAlignment.Left
            };
            Grid.SetColumn(tileHead, 0);
            accountHeader.Children.Add(tileHead);
            // RefreshResolved writes the resolution status here in muted, success or danger color.
            _accountLine = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 0, 8, 0),
                TextAlignment = TextAlignment.Left
            };
            Grid.SetColumn(_accountLine, 1);
            accountHeader.Children.Add(_accountLine);
            // Toggles the account picker panel. This also lets the user override an account that a
            // tile already resolved.
            _btnChooseCustomAccount = FormKit.OutlineActionButton("بند آخر — اختيار حساب", 0, false);
            _btnChooseCustomAccount.MinWidth = 0; _btnChooseCustomAccount.Height = 25; _btnChooseCustomAccount.FontSize = 11; _btnChooseCustomAccount.Padding = new Thickness(9, 0, 9, 0);
            _btnChooseCustomAccount.Click += delegate { ToggleAccountPicker(); };
            Grid.SetColumn(_btnChooseCustomAccount, 2);
            accountHeader.Children.Add(_btnChooseCustomAccount);
            login.Children.Add(accountHeader);
            login.Children.Add(BuildTileRow());

            _accountPicker = new MelroliaAccountLookup(false);
            _accountPicker.SetCompactHeight(31);
            // Any change of picker selection goes to ApplyCustomAccount. A change to an empty
            // selection does nothing there, because it returns on a non-positive id.
            _accountPicker.SelectionChanged += delegate { ApplyCustomAccount(); };
            _accountPickerHost = FormKit.Card(new Thickness(8, 5, 8, 5), 8, BuildAccountPickerPanel());
            _accountPickerHost.Margin = new Thickness(0, 3, 0, 4);
            _accountPickerHost.Visibility = Visibility.Collapsed;
            login.Children.Add(_accountPickerHost);

            login.Children.Add(new Border { Height = 1, Background = FormKit.LineBrush(), Margin = new Thickness(2, 4, 2, 3) });
            login.Children.Add(BuildFormBody());
            login.Children.Add(BuildActionRow());
            // Hidden until the first successful save fills it. NewDocument collapses it again;
            // ResetForNew alone leaves it showing after a save.
            _lastSavedLine = new TextBlock
            {
                Text = string.Empty,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.SuccessBrush(),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
                Visibility = Visibility.Collapsed
            };
            login.Children.Add(_lastSavedLine);

            Border loginHost = FormKit.Card(new Thickness(12, 8, 12, 8), 10, login);
            loginHost.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(loginHost, 1);
            layout.Children.Add(loginHost);

            // سجل إيرادات اليوم
            UIElement log = BuildTodayLog();
            Grid.SetRow(log, 2);
            layout.Children.Add(log);

            Content = layout;
        }

        // بطاقات البنود في لوحة ملتفة مع تمرير رأسي
        private UIElement BuildTileRow()
        {
            // Tiles sit in a right-to-left WrapPanel inside a scroller capped at 64 pixels high. A
            // long catalog therefore scrolls vertically, about two tile rows at a time, instead of
            // pushing the form down.
            WrapPanel row = new WrapPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Margin = new Thickness(0, 0, 0, 0)
            };
            ControlTemplate tileTemplate = RevenueStockTileTemplate();
            // One tile per catalog entry, in catalog order. The foreach variable is a fresh copy
            // each iteration, so every Click handler keeps its own category.
            foreach (RevenueCategory captured in RevenueCategoryCatalog.All)
            {
                Grid inner = new Grid();
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Color badgeColor;
                try
                {
                    // The category's color string is parsed by WPF's ColorConverter, with a
                    // resource default used when it is null. If either string fails to parse, the
                    // exception is swallowed and a light slate color is used instead.
                    badgeColor = (Color)ColorConverter.ConvertFromString(captured.BadgeColor ?? UiStrings.bfy());
                }
                catch
                {
                    badgeColor = Color.FromRgb(241, 245, 249);
                }
                Border badge = new Border
                {
                    Width = 21,
                    Height = 21,
                    CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush(badgeColor),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                badge.Child = new TextBlock { Text = captured.Glyph, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(badge, 0);
                inner.Children.Add(badge);
                TextBlock caption = new TextBlock { Text = captured.Name, FontSize = 11.2, FontWeight = FontWeights.SemiBold, Foreground = FormKit.TextBrush(), Margin = new Thickness(5, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
                Grid.SetColumn(caption, 1);
                inner.Children.Add(caption);
                Button tile = new Button
                {
                    Template = tileTemplate,
                    Content = inner,
                    MinWidth = 94,
                    Height = 29,
                    Margin = new Thickness(2),
                    Padding = new Thickness(7, 2, 7, 2),
                    Cursor = Cursors.Hand,
                    Background = Brushes.White,
                    BorderBrush = FormKit.LineBrush(),
                    BorderThickness = new Thickness(1),
                    FontFamily = FormKit.UiFont()
                };
                // The tooltip lists the category's account codes. A null code array produces an
                // empty list rather than an error.
                FormKit.Tooltip(tile, "بند " + captured.GuideName + " — الحساب: " + string.Join("، ", captured.AccountCodes ?? new string[0]) + UiStrings.EU());
                // Selecting a tile passes keepNotes false, but SelectCategory still fills the
                // notes only when the notes box is empty.
                tile.Click += delegate { SelectCategory(captured, false); };
                _tiles[captured.Key] = tile;
                row.Children.Add(tile);
            }
            return new ScrollViewer
            {
                MaxHeight = 64,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                Content = row
            };
        }

        private UIElement BuildAccountPickerPanel()
        {
            StackPanel panel = new StackPanel();
            _accountPickerCaption = new TextBlock
            {
                Text = "اختر الحساب المطابق لبند الإيراد ثم أدخل المبلغ:",
                FontSize = 11.2,
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.DangerBrush(),
                Margin = new Thickness(0, 0, 0, 4),
                TextAlignment = TextAlignment.Left
            };
            panel.Children.Add(_accountPickerCaption);
            panel.Children.Add(_accountPicker);
            return panel;
        }

        private UIElement BuildFormBody()
        {
            // First row holds amount, date, cash box and external reference in four weighted
            // columns. The second row is a nested grid spanning all four, with notes, party and
            // cost center.
            Grid grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.45, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.85, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _txtAmount = MakeBox();
            _txtAmount.FontSize = 14.5;
            _txtAmount.FontWeight = FontWeights.Bold;
            // The amount box keeps plain text. SaveVoucher and PrintSaved read it back through
            // FormKit.ParseUserDecimal, with 0 when it cannot be parsed.
            MelroliaWpfMathInputBehavior.Attach(_txtAmount, false, 6, false, true, null, null);
            AddField(grid, 0, 0, "مبلغ القبض:", _txtAmount, 1);
            // Starts at the fiscal-year default document date. Every change reloads the day log,
            // so the log follows the chosen date rather than only today.
            _dtDate = new MelroliaDatePicker { Height = 31, SelectedDate = MelroliaFiscalYearContext.GetDefaultDocumentDate(), VerticalContentAlignment = VerticalAlignment.Center };
            _dtDate.SelectedDateChanged += delegate { RefreshToday(); };
            AddField(grid, 0, 1, "التاريخ:", _dtDate, 1);
            _cashPicker = new MelroliaAccountLookup(false);
            _cashPicker.SetCompactHeight(31);
            AddField(grid, 0, 2, "خزينة القبض:", _cashPicker, 1);
            _txtDocNo = MakeBox();
            AddField(grid, 0, 3, "إذن / مرجع خارجي:", _txtDocNo, 1);

            Grid sub = new Grid();
            sub.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.85, GridUnitType.Star) });
            sub.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            sub.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _txtNotes = MakeBox();
            _txtNotes.Height = 32;
            AddField(sub, 0, 0, "البيان (مفصّل):", _txtNotes, 1);
            _txtParty = MakeBox();
            _txtParty.Height = 32;
            AddField(sub, 0, 1, "العميل / المصدر:", _txtParty, 1);
            _cboCenter = new ComboBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = "Text" };
            string centerLabel = MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.aMr())
                ? "مركز التكلفة / رأس قطاع:"
                : "مركز التكلفة:";
            // The returned cell is kept so LoadReferenceData can hide the whole captioned field
            // and ApplyLoadedVoucher can show it again.
            _centerField = AddField(sub, 0, 2, centerLabel, _cboCenter, 1);
            _centerField.Width = 210;
            Grid.SetRow(sub, 1);
            Grid.SetColumn(sub, 0);
            Grid.SetColumnSpan(sub, 4);
            grid.Children.Add(sub);
            return grid;
        }

        // أزرار تشغيلية صغيرة في صف أفقي واحد متقارب
        private static Button MiniActionButton(Button button)
        {
            // NaN width means auto width. It overrides the fixed width given to the FormKit
            // factories, so buttons size to their text in the WrapPanel. ShowOnDisabled keeps
            // tooltips visible on disabled buttons.
            button.Width = double.NaN;
            button.MinWidth = 0;
            button.Height = 32;
            button.FontSize = 11.5;
            button.Padding = new Thickness(10, 0, 10, 0);
            button.Margin = new Thickness(3, 2, 3, 2);
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        private static Button TodayMiniButton(Button button)
        {
            // Same sizing rule as MiniActionButton, but smaller, for the day-log toolbar.
            button.Width = double.NaN;
            button.MinWidth = 0;
            button.Height = 27;
            button.FontSize = 11;
            button.Padding = new Thickness(8, 0, 8, 0);
            button.Margin = new Thickness(3, 0, 0, 0);
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        private UIElement BuildActionRow()
        {
            // يفيض لسطر ثانٍ حسب العرض بدلًا من قطع الأزرار
            WrapPanel row = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            // Save, save-and-print and save-and-share all enter SaveVoucher. They differ only in
            // the print and share flags, so permission and validation checks are identical for
            // each.
            _btnSave = MiniActionButton(FormKit.ActionButton("حفظ", FormKit.SuccessBrush(), Brushes.White, 155));
            _btnSave.Click += delegate { SaveVoucher(false, false); };
            FormKit.SetKeyHint(_btnSave, "Ctrl + S");
            row.Children.Add(_btnSave);

            _btnSavePrint = MiniActionButton(FormKit.ActionButton("حفظ وطباعة", FormKit.PrimaryBrush(), Brushes.White, 135));
            _btnSavePrint.Click += delegate { SaveVoucher(true, false); };
            FormKit.SetKeyHint(_btnSavePrint, "Ctrl + P");
            row.Children.Add(_btnSavePrint);

            _btnSaveShare = MiniActionButton(FormKit.OutlineActionButton("حفظ وإرسال", 120, false));
            _btnSaveShare.Click += delegate { SaveVoucher(false, true); };
            row.Children.Add(_btnSaveShare);

            // Print-only and delete start collapsed. RefreshButtons shows them only when a saved
            // voucher is open.
            _btnPrintOnly = MiniActionButton(FormKit.OutlineActionButton("طباعة سند محفوظ", 120, false));
            _btnPrintOnly.Click += delegate { PrintSaved(); };
            _btnPrintOnly.Visibility = Visibility.Collapsed;
            row.Children.Add(_btnPrintOnly);

            _btnAttach = MiniActionButton(FormKit.OutlineActionButton("إرفاق مستند", 130, false));
            _btnAttach.Click += delegate { OpenAttachments(); };
            row.Children.Add(_btnAttach);

            _btnPrintSettings = MiniActionButton(FormKit.OutlineActionButton("إعدادات الطباعة", 120, false));
            // Opens print settings for the Sanad scope, the scope whose settings
            // SanadPrintService.ResolvePrintSelection reads for printing and sharing.
            _btnPrintSettings.Click += delegate { FrmDocumentPrintSettings.Show(_owner, MelroliaPrintScope.Sanad); };
            FormKit.Tooltip(_btnPrintSettings, "شاشة إعدادات الطباعة والإرسال الموحدة لهذه الشاشة.");
            row.Children.Add(_btnPrintSettings);

            _btnDelete = MiniActionButton(FormKit.OutlineActionButton("حذف", 90, true));
            _btnDelete.Click += delegate { DeleteEditedDocument(); };
            _btnDelete.Visibility = Visibility.Collapsed;
            row.Children.Add(_btnDelete);

            _btnNew = MiniActionButton(FormKit.OutlineActionButton("إضافة جديدة", 120, false));
            _btnNew.Click += delegate { NewDocument(); };
            FormKit.SetKeyHint(_btnNew, "Ctrl + N");
            row.Children.Add(_btnNew);

            Button btnExit = MiniActionButton(FormKit.OutlineActionButton("خروج", 85, false));
            btnExit.Click += delegate { CloseForm(); };
            row.Children.Add(btnExit);

            return row;
        }

        private static FrameworkElement AddField(Grid grid, int row, int col, string caption, FrameworkElement input, int span = 1)
        {
            while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            StackPanel cell = new StackPanel { Margin = new Thickness(3, 2, 3, 3) };
            cell.Children.Add(new TextBlock { Text = caption, FontSize = 11, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 0, 0, 2), TextAlignment = TextAlignment.Left });
            cell.Children.Add(input);
            Grid.SetRow(cell, row); Grid.SetColumn(cell, col); if (span > 1) Grid.SetColumnSpan(cell, span);
            grid.Children.Add(cell);
            return cell;
        }

        private static TextBox MakeBox()
        {
            return new TextBox
            {
                Height = 31,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(7, 2, 7, 2),
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                FontFamily = FormKit.UiFont(),
                FontSize = 13
            };
        }

        // ---------------------------------------------------------------- البيانات المرجعية

        private void LoadReferenceData()
        {
            // Fills both lookup tables and adds the DisplayText column before SetSource. The
            // pickers therefore see the column from the start, and CashBoxDisplayName can read it
            // later.
            _accounts.Data_Get_LkpAcc_All_Sub(null, false, true);
            _accounts.Data_Get_LkpAcc_CashBox(true);
            AddDisplayTextColumn(_accounts.Dt_Get_LkpAcc);
            AddDisplayTextColumn(_accounts.Dt_Get_LkpCashBox);
            _accountPicker.SetSource(_accounts.Dt_Get_LkpAcc);
            _cashPicker.SetSource(_accounts.Dt_Get_LkpCashBox);
            // The default cash box can only be chosen after the cash-box source is set, since
            // selection works by id within that source.
            ApplyDefaultCashBox();

            CostCenter costCenters = new CostCenter();
            costCenters.Data_Get_Lkp();
            // The first entry, with Value 0, stands for no cost center. BuildDraft turns 0 into a
            // null cost center.
            List<LookupItem> centers = new List<LookupItem> { new LookupItem { Value = 0, Text = UiStrings.Emf() } };
            foreach (DataRow row in costCenters.Dt_Get_Lkp.Rows)
            {
                centers.Add(new LookupItem { Value = Convert.ToInt32(row[UiStrings.adj()]), Text = Convert.ToString(row[UiStrings.btw()]) });
            }
            _cboCenter.ItemsSource = centers;
            _cboCenter.SelectedValuePath = UiStrings.hX();
            int currentCenter = AppSettings2.Default.CurrentCostCenterID;
            // Selects the cost center from settings, or 0. If that value is not in the list,
            // SelectedIndex is -1 and the first entry, the value-0 item, is selected instead. The
            // combo is then handed to MelroliaCostCenterScope for this form.
            _cboCenter.SelectedValue = currentCenter > 0 ? currentCenter : 0;
            if (_cboCenter.SelectedIndex < 0) _cboCenter.SelectedIndex = 0;
            MelroliaCostCenterScope.ApplyToWpfCombo<LookupItem>(_cboCenter, item => item.Value, ThisForm);
            // With the placeholder plus at most one real center (Count 2 or less), the field is
            // hidden unless the scope locks it for this form. The selected value is still written
            // into each draft.
            if (centers.Count <= 2 && _centerField != null && !MelroliaCostCenterScope.IsLockedForForm(ThisForm))
                _centerField.Visibility = Visibility.Collapsed;
            // Read here so both LoadVoucherForEdit's currency check and BuildDraft use the same
            // base currency.
            _baseCurrencyId = _currencyUi.GetBaseCurrencyId();
        }

        private void ApplyDefaultCashBox()
        {
            // Three-step fallback: the user's last cash-box preference, then the AccCashBoxID
            // setting, then the first cash-box row. Each step runs only while SelectedAccountId is
            // still 0 or less, so an unknown or stale id falls through. A stored value of "0" or
            // an unparseable one leaves preferred at 0 and skips the first step.
            int preferred = 0;
            int.TryParse(UserDocumentPrintPreferenceStore.Get(LastCashBoxPreferenceKey, "0"), out preferred);
            if (preferred > 0) _cashPicker.SetSelectedById(preferred);
            if (_cashPicker.SelectedAccountId <= 0 && AppSettings2.Default.AccCashBoxID > 0)
                _cashPicker.SetSelectedById(AppSettings2.Default.AccCashBoxID);
            if (_cashPicker.SelectedAccountId <= 0 && _accounts.Dt_Get_LkpCashBox != null && _accounts.Dt_Get_LkpCashBox.Rows.Count > 0)
                _cashPicker.SetSelectedById(Convert.ToInt32(_accounts.Dt_Get_LkpCashBox.Rows[0][UiStrings.ey()]));
        }

        private static void AddDisplayTextColumn(DataTable table)
        {
            // A null table is ignored. The Contains check means repeated calls overwrite each
            // row's value rather than add a second column. Each row gets the code column, the
            // payment separator and the account-name column joined into one string.
            if (table == null) return;
            if (!table.Columns.Contains("DisplayText")) table.Columns.Add("DisplayText", typeof(string));
            foreach (DataRow row in table.Rows)
            {
                row["DisplayText"] = Convert.ToString(row[UiStrings.z()]) + UiStrings.PayTypeSeparator() + Convert.ToString(row["الحساب"]);
            }
        }

        private static string LastCashBoxPreferenceKey
        {
            // Key prefix plus the current user id, so each user keeps their own last cash box.
            // PersistVoucher writes it after each successful save, and ApplyDefaultCashBox reads
            // it.
            get { return UiStrings.EmG() + AppSettings2.Default.CurrentUserID.ToString(); }
        }

        // ---------------------------------------------------------------- البنود والحسابات

        private void SelectCategory(RevenueCategory category, bool keepNotes = false)
        {
            // Highlights the chosen tile and clears the others; a null category clears them all.
            // The account is then resolved from the category's guide codes in the account table.
            _category = category;
            foreach (KeyValuePair<string, Button> kv in _tiles)
            {
                bool selected = category != null && string.Equals(kv.Key, category.Key, StringComparison.OrdinalIgnoreCase);
                kv.Value.Background = selected ? (Brush)FormKit.SoftInfoBrush() : Brushes.White;
                kv.Value.BorderBrush = selected ? (Brush)FormKit.PrimaryBrush() : FormKit.LineBrush();
                kv.Value.BorderThickness = new Thickness(selected ? 2 : 1);
            }
            _resolved = RevenueCategoryCatalog.Resolve(category, _accounts.Dt_Get_LkpAcc);
            // Only when the guide codes match no account does it fall back to the per-category
            // account id stored earlier by ApplyCustomAccount. A stored id of 0, or a missing one,
            // leaves the category unresolved, so RefreshResolved opens the picker.
            if (!_resolved.IsResolved && category != null)
            {
                int preferred = 0;
                int.TryParse(UserDocumentPrintPreferenceStore.Get(RevenueCategoryCatalog.PreferenceKey(category.Key), "0"), out preferred);
                if (preferred > 0)
                    _resolved = RevenueCategoryCatalog.FromUserChoice(preferred, _accounts.Dt_Get_LkpAcc);
            }
            RefreshResolved();
            // Default notes are written only into an empty box, so text already typed is never
            // overwritten.
            if (!keepNotes && string.IsNullOrWhiteSpace(_txtNotes.Text) && category != null)
                _txtNotes.Text = category.Name;
            FormKit.FocusField(_txtAmount);
        }

        private void RefreshResolved()
        {
            // Three display states. Nothing chosen shows a placeholder and hides the picker. A
            // resolved account shows in success color and hides the picker. A category with no
            // account shows an error and opens the picker, with a caption naming the category's
            // guide name.
            FormKit.ClearFieldError(_txtAmount);
            if (_category == null && (_resolved == null || !_resolved.IsResolved))
            {
                _accountLine.Text = UiStrings.Emg();
                _accountLine.Foreground = FormKit.MutedBrush();
                _accountPickerHost.Visibility = Visibility.Collapsed;
                return;
            }
            if (_resolved != null && _resolved.IsResolved)
            {
                // The suffix differs depending on whether the account came from a guide code or
                // from a user choice.
                _accountLine.Text = UiStrings.EmH() + _resolved.Display + (_resolved.FromGuideCode ? UiStrings.EmI() : UiStrings.Emh());
                _accountLine.Foreground = FormKit.SuccessBrush();
                _accountPickerHost.Visibility = Visibility.Collapsed;
                return;
            }
            _accountPickerCaption.Text = UiStrings.Emi() + (_category != null ? _category.GuideName : UiStrings.dhN()) + UiStrings.EmJ();
            _accountPickerCaption.Foreground = FormKit.DangerBrush();
            _accountLine.Text = UiStrings.Emj();
            _accountLine.Foreground = FormKit.DangerBrush();
            _accountPickerHost.Visibility = Visibility.Visible;
            // The picker is cleared so a previous choice does not appear to apply to this
            // category. Clearing leads to no resolution, because ApplyCustomAccount ignores a
            // non-positive id.
            _accountPicker.Clear();
        }

        private void ApplyCustomAccount()
        {
            // Resolves the picked id against the account table and stops if it does not resolve.
            // With a category chosen, the id is stored as that category's preference in invariant
            // culture; SelectCategory reads it back with int.TryParse.
            int accountId = _accountPicker.SelectedAccountId;
            if (accountId <= 0) return;
            _resolved = RevenueCategoryCatalog.FromUserChoice(accountId, _accounts.Dt_Get_LkpAcc);
            if (!_resolved.IsResolved) return;
            if (_category != null)
            {
                SaveUserString(RevenueCategoryCatalog.PreferenceKey(_category.Key), accountId.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // With no category yet, one is inferred. The first try is a category listing the
                // account's code, then the catalog entry found by a resource key, then the first
                // catalog entry. Tiles are not restyled in this step.
                _category = FindCategoryByAccountCode(_resolved.AccountCode)
                    ?? RevenueCategoryCatalog.Find(UiStrings.cxY())
                    ?? RevenueCategoryCatalog.All.FirstOrDefault();
            }
            RefreshResolved();
            FormKit.FocusField(_txtAmount);
        }

        private static RevenueCategory FindCategoryByAccountCode(string accountCode)
        {
            // Codes are trimmed and compared case-insensitively, and the first category in catalog
            // order that lists the code wins. For example, an account code of " 4101 " matches a
            // category listing "4101". An empty or null code returns null without searching.
            string trimmed = (accountCode ?? string.Empty).Trim();
            if (trimmed.Length == 0) return null;
            foreach (RevenueCategory category in RevenueCategoryCatalog.All)
            {
                if (category.AccountCodes != null
                    && category.AccountCodes.Any(code => string.Equals((code ?? string.Empty).Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
                    return category;
            }
            return null;
        }

        // ---------------------------------------------------------------- فتح سند محفوظ

        public bool OpenVoucherFromOutside(int sanadId)
        {
            // Returns false when the user keeps unsaved edits, in which case nothing is loaded.
            // Once confirmed it returns true, even if the load then fails and resets to a new
            // entry.
            if (!_tracker.ConfirmDiscard(this)) return false;
            LoadVoucherForEdit(sanadId);
            return true;
        }

        public void LoadVoucherForEdit(int sanadId)
        {
            // A non-positive id simply starts a new entry. Otherwise each failed check below warns
            // and resets to a new entry. Only a non-empty, type-2, base-currency voucher with
            // exactly one line is opened here.
            if (sanadId <= 0)
            {
                ResetForNew(false);
                return;
            }
            MultiVoucherDraft draft;
            try
            {
                // A load failure is logged and shown, and the surface is left as a fresh entry
                // rather than half filled.
                draft = _service.LoadAsync(sanadId, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, UiStrings.EmK(), ThisForm, null, UiStrings.Emk(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, UiStrings.EmL(), UiStrings.Eml(), UiStrings.EmM(), ex);
                ResetForNew(false);
                return;
            }
            if (draft == null || draft.SanadId <= 0 || draft.Lines == null || draft.Lines.Count == 0)
            {
                MelroliaDialogs.Warn(this, UiStrings.EmL(), UiStrings.Emm());
                ResetForNew(false);
                return;
            }
            if (draft.Type != RevenueSanadType)
            {
                MelroliaDialogs.Warn(this, UiStrings.EmL(), UiStrings.EmN());
                ResetForNew(false);
                return;
            }
            // The check applies only when both ids are positive. With base currency 1, a draft in
            // currency 3 is refused, while a draft with currency 0 passes.
            if (draft.CurrencyId > 0 && _baseCurrencyId > 0 && draft.CurrencyId != _baseCurrencyId)
            {
                MelroliaDialogs.Warn(this, UiStrings.EmL(), UiStrings.Emn());
                ResetForNew(false);
                return;
            }
            if (draft.Lines.Count > 1)
            {
                MelroliaDialogs.Warn(this, UiStrings.EmL(), UiStrings.EmO() + draft.Lines.Count.ToString() + UiStrings.Emo());
                ResetForNew(false);
                return;
            }
            string readOnlyReason;
            bool locked;
            // The edit state is worked out before any field is touched, so ApplyLoadedVoucher can
            // set read-only mode in the same pass.
            ResolveEditState(draft.SanadId, out readOnlyReason, out locked);
            try
            {
                ApplyLoadedVoucher(draft, readOnlyReason, locked);
            }
            catch (Exception ex)
            {
                // Drops the ids that ApplyLoadedVoucher may have set before it failed, so the
                // logging and dialog that follow run outside edit mode.
                ClearEditContext();
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, UiStrings.EmP(), ThisForm, null, UiStrings.Emp(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, UiStrings.EmL(), UiStrings.EmQ(), UiStrings.Emq(), ex);
                ResetForNew(false);
            }
        }

        private void ResolveEditState(int sanadId, out string readOnlyReason, out bool locked)
        {
            // A block reason from the service makes the voucher read-only and locked.
            // Validation-type exceptions become the user-facing reason. Any other exception is
            // logged and replaced by a resource reason, so a failed check also locks the voucher.
            // With no block but no edit permission, it is read-only but not locked.
            readOnlyReason = null;
            locked = false;
            string blockReason = null;
            try
            {
                blockReason = _service.GetEditBlockReasonAsync(sanadId, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                blockReason = MelroliaErrorHandling.ToUserFriendlyMessage(ex, null, MelroliaErrorCategory.Validation);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, UiStrings.EmR(), ThisForm, null, UiStrings.Emr(), null, null, null, MelroliaErrorSeverity.Error);
                blockReason = UiStrings.EmS();
            }
            if (!string.IsNullOrWhiteSpace(blockReason))
            {
                readOnlyReason = blockReason;
                locked = true;
                return;
            }
            if (_pr == null || !_pr.CanEdit)
                readOnlyReason = UiStrings.Ems();
        }

        private void ApplyLoadedVoucher(MultiVoucherDraft draft, string readOnlyReason, bool locked)
        {
            // Copies the header and its only line into the fields and the edit context, then
            // refreshes tiles, buttons and read-only state.
            MultiVoucherLineDraft line = draft.Lines[0];
            _editingSanadId = draft.SanadId;
            _loadedCode = draft.Code;
            _loadedEntrySource = string.IsNullOrWhiteSpace(draft.EntrySource) ? ThisForm : draft.EntrySource;
            _loadedVersionStamp = draft.VersionStamp;
            _readOnlyReason = readOnlyReason;
            _documentLocked = locked;
            // A loaded voucher uses its own id for attachments, so no pending token is kept.
            _pendingAttachToken = null;
            _dtDate.SelectedDate = draft.Date;
            _txtDocNo.Text = draft.ExternalDocumentNo ?? string.Empty;
            // The party box is cleared because no separate party value is read from the draft.
            // Notes come from the line, or from the header when the line's notes are blank.
            _txtParty.Text = string.Empty;
            _txtNotes.Text = string.IsNullOrWhiteSpace(line.Notes) ? (draft.Notes ?? string.Empty) : line.Notes;
            _txtAmount.Text = line.Amount.ToString(UiStrings.adw(), CultureInfo.InvariantCulture);
            if (draft.CashBoxId > 0) _cashPicker.SetSelectedById(draft.CashBoxId);
            // The line's cost center wins over the header's. Zero selects the placeholder. A
            // non-zero center shows the field even if LoadReferenceData hid it.
            int costCenterId = line.CostCenterId ?? draft.HeaderCostCenterId.GetValueOrDefault();
            _cboCenter.SelectedValue = costCenterId > 0 ? costCenterId : 0;
            if (_cboCenter.SelectedIndex < 0) _cboCenter.SelectedIndex = 0;
            if (costCenterId > 0 && _centerField != null) _centerField.Visibility = Visibility.Visible;
            // The account is looked up in the table first. If it is not resolved there but has a
            // positive id, a resolution is built from the line's own stored id, code and name.
            _resolved = RevenueCategoryCatalog.FromUserChoice(line.AccountId, _accounts.Dt_Get_LkpAcc);
            if (!_resolved.IsResolved && line.AccountId > 0)
            {
                _resolved = new RevenueAccountResolution
                {
                    AccountId = line.AccountId,
                    AccountCode = line.AccountCode ?? string.Empty,
                    AccountName = line.AccountName ?? string.Empty,
                    FromGuideCode = false
                };
            }
            // The category is inferred with the same fallback chain as ApplyCustomAccount. Tiles
            // are restyled directly rather than through SelectCategory, so the loaded notes and
            // resolution are not replaced.
            _category = FindCategoryByAccountCode(_resolved.AccountCode)
                ?? RevenueCategoryCatalog.Find(UiStrings.cxY())
                ?? RevenueCategoryCatalog.All.FirstOrDefault();
            foreach (KeyValuePair<string, Button> kv in _tiles)
            {
                bool selected = _category != null && string.Equals(kv.Key, _category.Key, StringComparison.OrdinalIgnoreCase);
                kv.Value.Background = selected ? (Brush)FormKit.SoftInfoBrush() : Brushes.White;
                kv.Value.BorderBrush = selected ? (Brush)FormKit.PrimaryBrush() : FormKit.LineBrush();
                kv.Value.BorderThickness = new Thickness(selected ? 2 : 1);
            }
            RefreshResolved();
            // Fields are editable only when no read-only reason was found.
            ApplyReadOnlyMode(string.IsNullOrWhiteSpace(_readOnlyReason));
            RefreshButtons();
            // Reset after every field is set, so loading a voucher never counts as an edit.
            _tracker.Reset();
            FormKit.FocusField(_txtAmount);
        }

        private void ClearEditContext()
        {
            // Leaves edit mode by clearing only the edit-state fields. Field contents and the
            // attachment token are not touched.
            _editingSanadId = 0;
            _loadedCode = null;
            _loadedEntrySource = null;
            _loadedVersionStamp = null;
            _readOnlyReason = null;
            _documentLocked = false;
        }

        // ---------------------------------------------------------------- سجل اليوم

        private UIElement BuildTodayLog()
        {
            // Toolbar row above a star-sized row that holds the grid and its empty-state panel.
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid toolbar = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _todayTitle = new TextBlock
            {
                Text = "إيرادات اليوم",
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left
            };
            Grid.SetColumn(_todayTitle, 0);
            toolbar.Children.Add(_todayTitle);
            _todayTotal = new TextBlock
            {
                Text = string.Empty,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(10, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(_todayTotal, 1);
            toolbar.Children.Add(_todayTotal);
            WrapPanel todayButtons = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The first button reloads the log. The others act on the selected row: opening it for
            // edit, print preview, opening it in the quick sanad window, and deleting.
            Button btnRefresh = TodayMiniButton(FormKit.OutlineActionButton("فتح المحدد", 85, false));
            btnRefresh.Click += delegate { RefreshToday(); };
            Button btnOpen = TodayMiniButton(FormKit.OutlineActionButton("تقرير قبض إيراد", 150, false));
            btnOpen.Click += delegate { OpenSelectedVoucher(); };
            Button btnPreview = TodayMiniButton(FormKit.OutlineActionButton("معاينة الطباعة", 120, false));
            btnPreview.Click += delegate { PrintSelectedVoucher(); };
            Button btnSanadWindow = TodayMiniButton(FormKit.OutlineActionButton("إرسال المحدد", 130, false));
            btnSanadWindow.Click += delegate { OpenSelectedInSanadWindow(); };
            Button btnDel = TodayMiniButton(FormKit.OutlineActionButton("حذف", 85, true));
            btnDel.Click += delegate { DeleteSelectedVoucher(); };
            todayButtons.Children.Add(btnRefresh);
            todayButtons.Children.Add(btnOpen);
            todayButtons.Children.Add(btnPreview);
            todayButtons.Children.Add(btnSanadWindow);
            todayButtons.Children.Add(btnDel);
            Grid.SetColumn(todayButtons, 2);
            toolbar.Children.Add(todayButtons);
            Grid.SetRow(toolbar, 0);
            grid.Children.Add(toolbar);

            // حيّز ثانوي تحت صندوق الإدخال — لا يستهلك شاشة الإدخال، ويظهر الصندوق كاملًا
            Grid today = new Grid { MinHeight = 125 };
            _todayGrid = FormKit.MakeGrid();
            _todayGrid.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            _todayGrid.ItemsSource = _todayRows;
            _todayGrid.RowHeight = 31;
            _todayGrid.MinRowHeight = 31;
            _todayGrid.ColumnHeaderHeight = 31;
            _todayGrid.MinHeight = 125;
            FormKit.AddColumn(_todayGrid, "التسلسل", "LineNo", 105);
            FormKit.AddColumn(_todayGrid, "الكود", "Code", 135);
            FormKit.AddColumn(_todayGrid, "الحساب", "AccountDisplay", 160);
            FormKit.AddColumn(_todayGrid, "المبلغ", "Amount", 120, MelroliaFormats.Money(2), true);
            FormKit.AddColumn(_todayGrid, "الخزينة", "CashBoxName", 140);
            FormKit.AddRoleColumn(_todayGrid, "الملاحظات", "Notes", MelroliaColumnRole.Description, 160);
            // A left double-click opens the selected row through OpenSelectedVoucher, so the
            // discard prompt still applies.
            _todayGrid.MouseDoubleClick += delegate(object s, MouseButtonEventArgs e)
            {
                if (e.ChangedButton == MouseButton.Left) OpenSelectedVoucher();
            };
            today.Children.Add(_todayGrid);
            _todayEmpty = FormKit.EmptyState(
                "لا توجد إيرادات مسجلة بتاريخ اليوم.",
                "اختر بند إيراد واكتب المبلغ ثم اضغط «حفظ» لتظهر الحركة هنا فورًا — سجل اليوم الحالي فقط.",
                "الخطوة التالية: اختر البند ← أدخل المبلغ ← حفظ وطباعة أو حفظ وإرسال.");
            _todayEmpty.Padding = new Thickness(12, 8, 12, 8);
            today.Children.Add(_todayEmpty);
            Grid.SetRow(today, 1);
            grid.Children.Add(today);
            return FormKit.Card(new Thickness(10, 7, 10, 7), 10, grid);
        }

        private void RefreshToday()
        {
            try
            {
                // Uses the picker's date, or the default document date if the picker is not built
                // yet or has no date. The title says today only when the date equals
                // DateTime.Today.
                DateTime date = _dtDate != null && _dtDate.SelectedDate.HasValue ? _dtDate.SelectedDate.Value.Date : MelroliaFiscalYearContext.GetDefaultDocumentDate();
                List<RevenueDayRow> rows = RevenueDayQuery.Load(_db, date);
                _todayRows.Clear();
                foreach (RevenueDayRow row in rows) _todayRows.Add(row);
                if (_todayTitle != null)
                    _todayTitle.Text = date == DateTime.Today ? "إيرادات اليوم" : "إيرادات " + MelroliaFormats.FormatDate(date);
                // For example, rows of 150 and 50 give a count pill of "2", a total of 200
                // formatted with two decimals, and a summary line naming 2 movements. An empty
                // list leaves the summary text empty.
                decimal total = rows.Sum(delegate(RevenueDayRow row) { return row.Amount; });
                if (_todayCountPill != null) _todayCountPill.Text = rows.Count.ToString(UiStrings.FX());
                if (_todayTotalPill != null) _todayTotalPill.Text = MelroliaFormats.FormatMoney(total, 2);
                _todayTotal.Text = rows.Count == 0 ? string.Empty : "إجمالي " + rows.Count.ToString() + " حركة: " + MelroliaFormats.FormatMoney(total, 2);
                bool hasRows = rows.Count > 0;
                _todayGrid.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
                _todayEmpty.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                // A failed query is logged and the log is shown as empty with zero pills, rather
                // than keeping stale rows.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "RevenueSurface.RefreshToday", ThisForm, null, UiStrings.ENV(), null, null, null, MelroliaErrorSeverity.Error);
                _todayRows.Clear();
                if (_todayCountPill != null) _todayCountPill.Text = "0";
                if (_todayTotalPill != null) _todayTotalPill.Text = UiStrings.Dix();
                _todayTotal.Text = string.Empty;
                _todayGrid.Visibility = Visibility.Collapsed;
                _todayEmpty.Visibility = Visibility.Visible;
            }
        }

        private RevenueDayRow SelectedRevenue
        {
            // Null when nothing is selected or the grid has not been built.
            get { return _todayGrid != null ? _todayGrid.SelectedItem as RevenueDayRow : null; }
        }

        private void OpenSelectedVoucher()
        {
            RevenueDayRow row = SelectedRevenue;
            if (row == null)
            {
                MelroliaDialogs.Warn(this, "إيرادات اليوم", "حدد حصة من جدول إيرادات اليوم أولًا.");
                return;
            }
            // The discard prompt comes after the selection check, so a missing selection never
            // asks about unsaved edits.
            if (!_tracker.ConfirmDiscard(this)) return;
            LoadVoucherForEdit(row.SanadId);
        }

        private void PrintSelectedVoucher()
        {
            // Prints from the row's stored values, not the form, so it works while another voucher
            // is being edited. The account text is the code, separator and name, or the name when
            // the code is blank, then the category name if the name is null.
            RevenueDayRow row = SelectedRevenue;
            if (row == null)
            {
                MelroliaDialogs.Warn(this, "إيرادات اليوم", "حدد حصة من جدول إيرادات اليوم أولًا.");
                return;
            }
            if (_pr == null || !_pr.CanPrint)
            {
                MelroliaDialogs.Warn(this, "الصلاحيات", "ليست لديك صلاحية طباعة الستندات.");
                return;
            }
            string account = string.IsNullOrWhiteSpace(row.AccountCode)
                ? row.AccountName ?? row.CategoryName
                : row.AccountCode + UiStrings.PayTypeSeparator() + row.AccountName;
            PrintOrShareVoucher(row.SanadId, row.Code, row.Date, account, row.Notes, row.Amount, string.Empty, row.CashBoxName);
        }

        private void OpenSelectedInSanadWindow()
        {
            RevenueDayRow row = SelectedRevenue;
            if (row == null)
            {
                MelroliaDialogs.Warn(this, "إيرادات اليوم", "حدد حصة من جدول إيرادات اليوم أولًا.");
                return;
            }
            try
            {
                // Opens the quick sanad window on the selected id. It becomes an MDI child when
                // the owner form has an MDI parent, otherwise it is owned by the owner form,
                // otherwise it is standalone. Its closing reloads the day log.
                FrmSanadQuickWpfHost host = new FrmSanadQuickWpfHost { DefaultSanadType = RevenueSanadType, SanadId = row.SanadId };
                host.FormClosed += SanadLkp_FormClosedEventHandler;
                System.Windows.Forms.Form ownerForm = _owner as System.Windows.Forms.Form;
                if (ownerForm != null && ownerForm.MdiParent != null)
                {
                    host.MdiParent = ownerForm.MdiParent;
                    host.Show();
                }
                else if (ownerForm != null && !ownerForm.IsDisposed)
                {
                    host.Show(ownerForm);
                }
                else
                {
                    host.Show();
                }
                host.BringToFront();
            }
            catch (Exception ex)
            {
                // Failures here are only logged; no dialog is shown.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, UiStrings.ENw(), ThisForm, null, UiStrings.ENX(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        private void DeleteSelectedVoucher()
        {
            RevenueDayRow row = SelectedRevenue;
            if (row == null)
            {
                MelroliaDialogs.Warn(this, "إيرادات اليوم", "حدد حصة من جدول إيرادات اليوم أولًا.");
                return;
            }
            // Requires a selected row and the delete permission. The confirmation lists code,
            // category, amount, date and notes before DeleteById runs.
            if (_pr == null || !_pr.CanDelete)
            {
                MelroliaDialogs.Warn(this, "الصلاحيات", "ليست لديك صلاحية حذف الستندات." + Environment.NewLine + "يظل السند مفتوحًا للاستعراض فقط.");
                return;
            }
            string text = "سيتم حذف السند من جدول الإيرادات وإزالة قيده من حسابات الأستاذ." + Environment.NewLine + Environment.NewLine
                + "الكود: " + (row.Code ?? string.Empty) + Environment.NewLine
                + "البند: " + (row.CategoryName ?? string.Empty) + Environment.NewLine
                + "المبلغ: " + MelroliaFormats.FormatMoney(row.Amount, 2) + Environment.NewLine
                + "التاريخ: " + MelroliaFormats.FormatDate(row.Date) + Environment.NewLine
                + "الملاحظات: " + (row.Notes ?? string.Empty) + Environment.NewLine + Environment.NewLine
                + "هل تريد متابعة الحذف؟";
            if (!MelroliaDialogs.Confirm(this, "تأكيد الحذف", text, UiStrings.ENx(), "حذف", false, true))
                return;
            DeleteById(row.SanadId, row.Code);
        }

        private void DeleteEditedDocument()
        {
            // Acts only in edit mode. A locked voucher shows its read-only reason instead of
            // deleting. The confirmation uses the loaded code, or a numbered fallback label when
            // there is none.
            if (_editingSanadId <= 0) return;
            if (_documentLocked)
            {
                MelroliaDialogs.Warn(this, UiStrings.ENx(), _readOnlyReason);
                return;
            }
            if (_pr == null || !_pr.CanDelete)
            {
                MelroliaDialogs.Warn(this, "الصلاحيات", "ليست لديك صلاحية حذف الستندات." + Environment.NewLine + "يظل السند مفتوحًا للاستعراض فقط.");
                return;
            }
            string code = _loadedCode ?? "قيد رقم " + _editingSanadId.ToString();
            if (!MelroliaDialogs.Confirm(this, UiStrings.ENy(), UiStrings.ENZ() + code + UiStrings.ENz(), UiStrings.ENx(), "حذف", false, true))
                return;
            DeleteById(_editingSanadId, code);
        }

        private void PrintSaved()
        {
            // Needs an open saved voucher with a code and the print permission. Printing is
            // refused while edits are unsaved, since the fields then no longer match the stored
            // voucher.
            if (_editingSanadId <= 0 || string.IsNullOrWhiteSpace(_loadedCode))
            {
                MelroliaDialogs.Warn(this, "حذف السند", "ليس هناك سند محفوظ مفتوح لحذفه.");
                return;
            }
            if (_pr == null || !_pr.CanPrint)
            {
                MelroliaDialogs.Warn(this, "الصلاحيات", "ليست لديك صلاحية طباعة الستندات.");
                return;
            }
            // لا طباعة لسند فيه تعديل غير محفوظ
            if (_tracker.IsDirty)
            {
                MelroliaDialogs.Warn(this, "طباعة غير مسموحة مع وجود تعديل غير محفوظ",
                    "لا تطبع بيانات السند قبل الحفظ." + Environment.NewLine
                    + "سيتم طباعة النسخة المحفوظة فقط، وليس آخر تعديل مكتوب في الشاشة.");
                return;
            }

            // Fields can be read because a clean tracker means they still hold the saved values.
            // Notes are rebuilt as notes, separator and party, the same joining BuildDraft uses.
            decimal amount = FormKit.ParseUserDecimal(_txtAmount.Text, 0m);
            string party = (_txtParty.Text ?? string.Empty).Trim();
            string hdrNote = (_txtNotes.Text ?? string.Empty).Trim();
            string printNotes = party.Length > 0 ? hdrNote + UiStrings.PayTypeSeparator() + party : hdrNote;
            PrintOrShareVoucher(_editingSanadId, _loadedCode,
                (_dtDate.SelectedDate ?? MelroliaFiscalYearContext.GetDefaultDocumentDate()).Date,
                _resolved != null ? _resolved.Display : string.Empty,
                printNotes, amount, (_txtDocNo.Text ?? string.Empty).Trim(), CashBoxDisplayName());
        }

        // معاينة/طباعة مباشرة بدل الرسائل الوسيطة
        private void PrintOrShareVoucher(int sanadId, string code, DateTime voucherDate, string accountDisplay,
            string notes, decimal amount, string externalDocNo, string cashBoxDisplay)
        {
            try
            {
                // Whether Control is held is passed to the selection step. A null or cancelled
                // selection returns quietly. The head id is set only for a positive id. The report
                // is disposed after printing or preview, and errors are logged and shown, not
                // rethrown.
                SanadPrintSelection selection = SanadPrintService.ResolvePrintSelection(_owner, MelroliaDocumentPrintSettings.IsControlHeld());
                if (selection == null || selection.IsCancelled) return;
                selection.SanadCode = code;
                if (sanadId > 0) selection.SanadHeadId = sanadId;
                using (XtraReport report = CreateReport(code, voucherDate, accountDisplay, notes, amount,
                    externalDocNo, cashBoxDisplay, selection))
                {
                    SanadPrintService.PrintOrPreview(report, selection);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, "RevenueSurface.PrintOrPreview", ThisForm, null, UiStrings.ENI(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "قبض إيراد", "تعذر تجهيز الطباعة.", "برجاء الإبلاغ عن الخطأ مع رقمه.", ex);
            }
        }

        private void DeleteById(int sanadId, string code)
        {
            try
            {
                // Deletes synchronously. If the deleted voucher is the one open in the form, the
                // form resets to a new entry; the day log reloads in every success case. Failures
                // show a friendly message with a fallback text.
                _service.DeleteAsync(sanadId, CancellationToken.None).GetAwaiter().GetResult();
                MelroliaDialogs.ShowAlert(this, "تم حذف السند رقم " + (code ?? string.Empty) + " وإزالة قيوده.", true);
                if (_editingSanadId == sanadId) ResetForNew(false);
                RefreshToday();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "RevenueSurface.DeleteById", ThisForm, null, UiStrings.Eng(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "تأكيد الحذف", MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر حذف السند: قد يكون مسنودًا أو مرتبطًا بمستند آخر.", MelroliaErrorCategory.Posting), "برجاء الإبلاغ عن الخطأ مع رقمه.", ex);
            }
        }

        // ---------------------------------------------------------------- سلوك الشاشة

        /// <summary>
        /// prepareForNextEntry: بعد حفظ ناجح — يفرّغ المبلغ والمرجع والعميل ويعيد البيان لاسم البند،
        /// ويحتفظ بالبند والتاريخ لبداية إدخال تالية سريعة.
        /// </summary>
        private void ResetForNew(bool prepareForNextEntry = false)
        {
            // Clears edit state and re-enables inputs before resetting the texts. When
            // prepareForNextEntry is true, the category, resolution and date are kept and the
            // notes return to the category name, allowing quick repeated entries. The tracker is
            // reset last, so the cleared fields count as clean.
            ClearEditContext();
            ApplyReadOnlyMode(true);
            _txtAmount.Text = string.Empty;
            _txtNotes.Text = prepareForNextEntry && _category != null ? _category.Name : string.Empty;
            _txtDocNo.Text = string.Empty;
            _txtParty.Text = string.Empty;
            if (!prepareForNextEntry)
            {
                _dtDate.SelectedDate = MelroliaFiscalYearContext.GetDefaultDocumentDate();
            }
            // Each reset issues a new token, so attachments from the previous entry are never
            // linked to the next voucher.
            _pendingAttachToken = Guid.NewGuid().ToString("N");
            // After a save this picks up the cash-box preference PersistVoucher has just written,
            // so the same box stays selected.
            ApplyDefaultCashBox();
            if (!prepareForNextEntry)
            {
                _category = null;
                _resolved = new RevenueAccountResolution();
                foreach (KeyValuePair<string, Button> kv in _tiles)
                {
                    kv.Value.Background = Brushes.White;
                    kv.Value.BorderBrush = FormKit.LineBrush();
                    kv.Value.BorderThickness = new Thickness(1);
                }
            }
            RefreshResolved();
            FormKit.ClearFieldError(_txtAmount);
            FormKit.ClearFieldError(_cashPicker);
            RefreshButtons();
            _tracker.Reset();
            FormKit.FocusField(_txtAmount);
        }

        private void NewDocument()
        {
            // Declining the discard prompt keeps the current entry untouched.
            if (!_tracker.ConfirmDiscard(this)) return;
            ResetForNew(false);
            if (_lastSavedLine != null) _lastSavedLine.Visibility = Visibility.Collapsed;
        }

        private void ApplyReadOnlyMode(bool editable)
        {
            // Switches every input and tile together. The cost center stays disabled while the
            // scope locks it for this form. Buttons are not handled here; RefreshButtons decides
            // them.
            _txtAmount.IsReadOnly = !editable;
            _txtNotes.IsReadOnly = !editable;
            _txtDocNo.IsReadOnly = !editable;
            _txtParty.IsReadOnly = !editable;
            _dtDate.IsEnabled = editable;
            _cashPicker.IsEnabled = editable;
            _accountPicker.IsEnabled = editable;
            _cboCenter.IsEnabled = editable && !MelroliaCostCenterScope.IsLockedForForm(ThisForm);
            if (_btnChooseCustomAccount != null) _btnChooseCustomAccount.IsEnabled = editable;
            foreach (Button tile in _tiles.Values) tile.IsEnabled = editable;
        }

        private void RefreshButtons()
        {
            // A null permission record makes every permission false. In edit mode, saving needs
            // the edit permission and no read-only reason; a new entry needs only the add
            // permission. For example, a locked voucher opened by a user with edit rights gets the
            // viewing title, a disabled save and a disabled delete.
            bool isEdit = _editingSanadId > 0;
            bool canAdd = _pr != null && _pr.CanAdd;
            bool canEdit = _pr != null && _pr.CanEdit;
            bool canDelete = _pr != null && _pr.CanDelete;
            bool canPrint = _pr != null && _pr.CanPrint;
            bool canSave = isEdit ? canEdit && string.IsNullOrWhiteSpace(_readOnlyReason) : canAdd;

            // Falls back to a numbered label when the loaded voucher has no code.
            string effectiveCode = string.IsNullOrWhiteSpace(_loadedCode) ? "قيد رقم " + _editingSanadId.ToString() : _loadedCode;
            string title = isEdit
                ? (canSave ? "قبض إيراد - تعديل السند " + effectiveCode : "قبض إيراد - استعراض السند " + effectiveCode)
                : DocumentTypeTitle;
            if (_titleBlock != null) _titleBlock.Text = title;
            TitleChanged?.Invoke(title);
            if (isEdit)
            {
                _editBannerText.Text = "وضع التعديل بالكود الظاهر: " + effectiveCode + "  —  اضغط «إضافة جديدة» للتحول إلى قيد جديد.";
                _editBanner.Visibility = Visibility.Visible;
            }
            else
            {
                _editBanner.Visibility = Visibility.Collapsed;
            }
            if (isEdit && !string.IsNullOrWhiteSpace(_readOnlyReason))
            {
                _stateBannerText.Text = _readOnlyReason;
                _stateBanner.Visibility = Visibility.Visible;
            }
            else if (!isEdit && !canAdd)
            {
                _stateBannerText.Text = "لا يمكن تنفيذ أي عملية: ليست لديك صلاحية اضافة./لا يمكن فتح السند: ليست لديك صلاحية مشاهدة السندات.";
                _stateBanner.Visibility = Visibility.Visible;
            }
            else
            {
                _stateBanner.Visibility = Visibility.Collapsed;
            }
            // The save button caption switches between save and edit to match the mode.
            _btnSave.Content = isEdit ? "تعديل" : "حفظ";
            _btnSave.IsEnabled = canSave;
            _btnSavePrint.IsEnabled = canSave && canPrint;
            _btnSaveShare.IsEnabled = canSave && canPrint;
            _btnPrintOnly.Visibility = isEdit ? Visibility.Visible : Visibility.Collapsed;
            _btnPrintOnly.IsEnabled = isEdit && canPrint;
            _btnDelete.Visibility = isEdit ? Visibility.Visible : Visibility.Collapsed;
            _btnDelete.IsEnabled = isEdit && canDelete && !_documentLocked;
            // Attachments are always reachable in edit mode. The viewer receives the lock flag and
            // the permissions and applies them itself.
            _btnAttach.IsEnabled = isEdit ? true : canAdd;
        }

        private void SaveVoucher(bool printAfter, bool shareAfter)
        {
            // Checks run in order: re-entry, permission for the current mode, print permission
            // when printing or sharing, a chosen account, a positive amount, and a cash box. Each
            // failure returns without touching the tracker, so the form stays dirty.
            if (_saving) return;
            if (_editingSanadId > 0)
            {
                if (!string.IsNullOrWhiteSpace(_readOnlyReason))
                {
                    MelroliaDialogs.Warn(this, UiStrings.EmL(), _readOnlyReason);
                    return;
                }
                if (_pr == null || !_pr.CanEdit)
                {
                    MelroliaDialogs.Warn(this, "الصلاحيات", "ليست لديك صلاحية تعديل الستندات." + Environment.NewLine + "يظل السند مفتوحًا للاستعراض فقط.");
                    return;
                }
            }
            else if (_pr == null || !_pr.CanAdd)
            {
                MelroliaDialogs.Warn(this, "الصلاحيات", "ليست لديك صلاحية اضافة الستندات." + Environment.NewLine + "يظل السند مفتوحًا للاستعراض فقط.");
                return;
            }
            if ((printAfter || shareAfter) && (_pr == null || !_pr.CanPrint))
            {
                MelroliaDialogs.Warn(this, "صلاحيات", "ليست لديك صلاحية طباعة السندات والتقارير.");
                return;
            }
            FormKit.ClearFieldError(_txtAmount);
            FormKit.ClearFieldError(_cashPicker);
            // The first warning covers nothing chosen at all. The second covers a category chosen
            // whose account is still unresolved.
            if (_category == null && (_resolved == null || !_resolved.IsResolved))
            {
                MelroliaDialogs.Warn(this, DocumentTypeTitle, "اختر بند الإيراد من البطاقات أولًا.");
                return;
            }
            if (_resolved == null || !_resolved.IsResolved)
            {
                MelroliaDialogs.Warn(this, "حساب الإيراد غير محدد",
                    "البند " + (_category != null ? _category.Name : "المحدد") + " لا يقابل حسابًا ناشطًا في دليل الحسابات." + Environment.NewLine +
                    "افتح «بند آخر — اختيار حساب» واختر الحساب الصحيح أولًا.");
                return;
            }
            // Unparseable text becomes 0. Both "abc" (0) and "-5" fail here and mark the amount
            // field.
            decimal amount = FormKit.ParseUserDecimal(_txtAmount.Text, 0m);
            if (amount <= 0m)
            {
                FormKit.SetFieldError(_txtAmount, "ادخل مبلغ القبض بقيمة موجبة.");
                FormKit.FocusField(_txtAmount);
                return;
            }
            int cashBox = _cashPicker.SelectedAccountId;
            if (cashBox <= 0)
            {
                FormKit.SetFieldError(_cashPicker, "اختر خزينة القبض قبل الحفظ.");
                _cashPicker.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                return;
            }
            // The flag is cleared in finally, so an exception escaping PersistVoucher cannot leave
            // saving blocked.
            _saving = true;
            try
            {
                PersistVoucher(amount, cashBox, printAfter, shareAfter);
            }
            finally
            {
                _saving = false;
            }
        }

        private void PersistVoucher(decimal amount, int cashBox, bool printAfter, bool shareAfter)
        {
            // A thrown exception, a null result and an unsuccessful result each report and return
            // with the form still dirty. Only a successful save goes on to linking attachments,
            // printing, sharing and resetting.
            bool isEdit = _editingSanadId > 0;
            MultiVoucherDraft draft = BuildDraft(amount, cashBox);
            MultiVoucherSaveResult result;
            try
            {
                result = _service.SaveAsync(draft, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "RevenueSurface.Save", ThisForm, null, UiStrings.ENb(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, isEdit ? UiStrings.EmL() : DocumentTypeTitle,
                    MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر حفظ السند: حدثت مشكلة داخلية أثناء الحفظ.", MelroliaErrorCategory.Posting),
                    "برجاء الإبلاغ عن الخطأ مع رقمه.", ex);
                return;
            }
            if (result == null)
            {
                MelroliaDialogs.Error(this, DocumentTypeTitle, "تعذر حفظ السند: لم ترجع خدمة الترحيل نتيجة.", "برجاء الإبلاغ عن الخطأ مع رقمه.");
                return;
            }
            if (!result.Succeeded)
            {
                MelroliaDialogs.Warn(this, isEdit ? UiStrings.EmL() : DocumentTypeTitle, string.IsNullOrWhiteSpace(result.UserMessage) ? "تعذر حفظ السند." : result.UserMessage);
                return;
            }
            if (!isEdit)
            {
                // Only new vouchers need this. An edited voucher's attachments were already linked
                // by its id.
                AttachPendingIfNeeded(result.SanadId);
            }
            // Keeps the code and stamp current for further edits. For a new voucher,
            // ResetForNew(true) below clears them again through ClearEditContext.
            _loadedCode = result.Code;
            _loadedVersionStamp = result.VersionStamp;
            // الطباعة والإرسال بقيم المسودة المحفوظة فعليًا لا بقيم الشاشة بعد التعديل
            string savedAccountDisplay = _category != null ? _category.Name : _resolved.AccountName;
            string savedCode = result.Code ?? string.Empty;
            // Prints and shares use the draft's date, notes and reference and the amount that was
            // saved. The cash box text is read from the picker, which is unchanged since the save.
            if (printAfter) PrintOrShareVoucher(result.SanadId, savedCode, draft.Date, _resolved.Display, draft.Notes, amount, draft.ExternalDocumentNo, CashBoxDisplayName());
            if (shareAfter) ShareRevenueVoucher(savedCode, draft.Date, _resolved.AccountId, _resolved.Display, draft.Notes, amount, draft.ExternalDocumentNo, CashBoxDisplayName());
            string msg = isEdit
                ? UiStrings.ENf() + savedAccountDisplay + UiStrings.bAP() + MelroliaFormats.FormatMoney(amount, 2) + "  •  " + savedCode
                : UiStrings.ENe() + savedAccountDisplay + UiStrings.bAP() + MelroliaFormats.FormatMoney(amount, 2) + "  •  " + savedCode;
            MelroliaDialogs.ShowAlert(this, msg, true);
            _lastSavedLine.Text = (isEdit ? "آخر تعديل: " : "آخر حفظ: ") + savedAccountDisplay + UiStrings.ArabicWordsSeparator() + MelroliaFormats.FormatMoney(amount, 2) + "  •  " + savedCode + UiStrings.ArabicWordsSeparator() + MelroliaFormats.FormatDate(draft.Date) + "  —  " + _resolved.Display;
            _lastSavedLine.Visibility = Visibility.Visible;
            // Remembers the cash box used, per user, as the default for the next entry.
            SaveUserString(LastCashBoxPreferenceKey, cashBox.ToString(CultureInfo.InvariantCulture));
            _tracker.Reset();
            // An edit stays open with refreshed buttons. A new entry resets, keeping the category
            // and date for the next receipt.
            if (isEdit)
            {
                RefreshButtons();
            }
            else
            {
                ResetForNew(true);
            }
            RefreshToday();
        }

        private MultiVoucherDraft BuildDraft(decimal amount, int cashBox)
        {
            bool isEdit = _editingSanadId > 0;
            // A null selection becomes 0, and the cost-center scope may replace the chosen value.
            // A result of 0 or less is sent as null on both header and line.
            int headerCostCenter = MelroliaCostCenterScope.Enforce(Convert.ToInt32(_cboCenter.SelectedValue ?? 0), ThisForm);
            string party = (_txtParty.Text ?? string.Empty).Trim();
            string hdrNote = (_txtNotes.Text ?? string.Empty).Trim();
            // Empty notes fall back to the category name, then the account name, then a fixed
            // word. The party is appended after a separator. For example, empty notes, category X
            // and party Y give X, separator, Y.
            if (hdrNote.Length == 0)
            {
                hdrNote = _category != null ? _category.Name : (_resolved.AccountName ?? "إيراد");
            }
            string printNotes = party.Length > 0 ? hdrNote + UiStrings.PayTypeSeparator() + party : hdrNote;
            return new MultiVoucherDraft
            {
                SanadId = _editingSanadId,
                Code = isEdit ? _loadedCode : null,
                ExternalDocumentNo = (_txtDocNo.Text ?? string.Empty).Trim(),
                Date = (_dtDate.SelectedDate ?? MelroliaFiscalYearContext.GetDefaultDocumentDate()).Date,
                Type = RevenueSanadType,
                CashBoxId = cashBox,
                CurrencyId = _baseCurrencyId,
                BaseCurrencyId = _baseCurrencyId,
                ExchangeRate = 1m,
                ExchangeRateId = null,
                RateSource = UiStrings.bPy(),
                HeaderCostCenterId = headerCostCenter > 0 ? headerCostCenter : (int?)null,
                Notes = printNotes,
                AllowNegativeCashOverride = false,
                EntrySource = isEdit && !string.IsNullOrWhiteSpace(_loadedEntrySource)
                    ? _loadedEntrySource
                    : ThisForm,
                VersionStamp = isEdit ? _loadedVersionStamp : null,
                Lines = new List<MultiVoucherLineDraft>
                {
                    new MultiVoucherLineDraft
                    {
                        // A single line carries the full amount, the same notes and the same cost
                        // center as the header. Code and VersionStamp are sent only in edit mode,
                        // and the loaded entry source is kept.
                        LineNumber = 1,
                        AccountId = _resolved.AccountId,
                        AccountCode = _resolved.AccountCode,
                        AccountName = _resolved.AccountName,
                        Amount = amount,
                        CostCenterId = headerCostCenter > 0 ? headerCostCenter : (int?)null,
                        Notes = printNotes
                    }
                }
            };
        }

        /// <summary>نص عرض الخزينة على المستند: عمود DisplayText (الكود ثم الاسم).</summary>
        private string CashBoxDisplayName()
        {
            // Returns the selected cash box's DisplayText, the code and name joined by
            // AddDisplayTextColumn. It is empty when nothing is selected or the column is missing.
            DataRowView view = _cashPicker != null ? _cashPicker.SelectedRow : null;
            if (view == null || view.Row == null || view.Row.Table == null || !view.Row.Table.Columns.Contains("DisplayText"))
                return string.Empty;
            return Convert.ToString(view["DisplayText"]) ?? string.Empty;
        }

        /// <summary>
        /// Builds a single-voucher report from the selection's template, passing the notes text
        /// twice and 0 for two of the amount arguments as written. Paper size and the printer
        /// profile for that size are applied after creation. The caller owns and disposes the
        /// report.
        /// </summary>
        private XtraReport CreateReport(string code, DateTime voucherDate, string accountDisplay, string notes, decimal amount, string externalDocNo, string cashBoxDisplay, SanadPrintSelection selection)
        {
            string currencyName = CurrencyFormatter.ResolveDefaultCurrencyName(null);
            XtraReport report = SanadPrintService.CreateSingleVoucherReport(
                selection.Template,
                voucherDate.Date,
                code ?? string.Empty,
                accountDisplay ?? string.Empty,
                notes ?? string.Empty,
                UiStrings.CUV(),
                amount,
                0m,
                0m,
                currencyName,
                externalDocNo ?? string.Empty,
                cashBoxDisplay ?? string.Empty,
                notes ?? string.Empty,
                selection.PaperSize,
                1);
            SanadPrintService.ApplyPaperSize(report, selection.PaperSize);
            // ملف الطابعة حسب مقاس الورق
            SanadPrintService.ApplyPrinterProfile(report, selection.PaperSize);
            return report;
        }

        private void ShareRevenueVoucher(string code, DateTime voucherDate, int accountId, string accountDisplay, string notes, decimal amount, string externalDocNo, string cashBoxDisplay)
        {
            // Checks the print permission and resolves a print selection. It then hands the share
            // service a request whose PDF callback builds the report, applies paper guards,
            // exports it and reports success as the file existing at the given path.
            if (_pr == null || !_pr.CanPrint)
            {
                MelroliaDialogs.Warn(this, UiStrings.ENm(), UiStrings.ENN());
                return;
            }
            try
            {
                SanadPrintSelection selection = SanadPrintService.ResolvePrintSelection(_owner, MelroliaDocumentPrintSettings.IsControlHeld());
                if (selection == null || selection.IsCancelled) return;
                code = code ?? string.Empty;

                MelroliaDocumentShareResult result = MelroliaDocumentShareService.Share(_owner, new MelroliaDocumentShareRequest
                {
                    Title = "إرسال حصة قبض إيراد " + code,
                    AccountId = accountId,
                    AccountNameHint = accountDisplay,
                    Message = "حصة قبض إيراد رقم " + code + " بتاريخ " + voucherDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".",
                    FileBaseName = "قبض_" + (string.IsNullOrWhiteSpace(code) ? "مستند" : code),
                    ExportPdf = delegate(string path)
                    {
                        using (XtraReport report = CreateReport(code, voucherDate, accountDisplay, notes, amount, externalDocNo, cashBoxDisplay, selection))
                        {
                            if (report == null) return false;
                            PaperSizeHelper.ApplyPaperGuards(report, selection.PaperSize);
                            report.ExportToPdf(path);
                        }
                        return File.Exists(path);
                    }
                });
                // Cancelled shares end quietly. Otherwise the summary is shown as information when
                // nothing failed, or as a warning when any send failed.
                if (result.Cancelled) return;
                if (result.FailedCount == 0) MelroliaDialogs.Info(this, "قبض إيراد", result.Summarize());
                else MelroliaDialogs.Warn(this, "قبض إيراد", result.Summarize());
            }
            catch (OperationCanceledException)
            {
                // إلغاء اختياري لمعاينة الطباعة — لا يُسجل ولا يُعامل كخطأ
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "RevenueSurface.ShareVoucher", ThisForm, null, UiStrings.ENq(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "قبض إيراد", "تعذر تجهيز الإرسال.", "برجاء الإبلاغ عن الخطأ مع رقمه.", ex);
            }
        }

        private void AttachPendingIfNeeded(int sanadId)
        {
            // Runs only with a positive id and a pending token. Failures are only logged, so a
            // successful save is never undone by an attachment problem.
            if (sanadId <= 0 || string.IsNullOrWhiteSpace(_pendingAttachToken)) return;
            try
            {
                _attachments.LinkPendingAttachmentsIfNeeded(UiStrings.fG(), UiStrings.fN(), sanadId, _pendingAttachToken, AppSettings2.Default.CurrentUserID);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "RevenueSurface.AttachPendingIfNeeded", ThisForm, null, UiStrings.ENs(), null, UiStrings.fG(), Convert.ToString(sanadId), MelroliaErrorSeverity.Error);
            }
        }

        private void OpenAttachments()
        {
            try
            {
                // A new entry gets a token on demand if it has none. The context carries the id in
                // edit mode and the token otherwise. Lock state applies only to a saved voucher,
                // and the viewer opens modally over the owner.
                if (_editingSanadId <= 0 && string.IsNullOrWhiteSpace(_pendingAttachToken))
                {
                    _pendingAttachToken = Guid.NewGuid().ToString("N");
                }
                DocumentAttachmentContext context = new DocumentAttachmentContext
                {
                    SourceModule = UiStrings.fG(),
                    SourceDocType = UiStrings.fN(),
                    SourceDocID = _editingSanadId > 0 ? _editingSanadId : 0,
                    PendingToken = _editingSanadId > 0 ? null : _pendingAttachToken,
                    DocumentTitle = "إيراد" + (_category != null ? UiStrings.PayTypeSeparator() + _category.Name : string.Empty),
                    DocumentCode = _editingSanadId <= 0 ? "جديد" : (_loadedCode ?? "معتمد"),
                    DocumentDate = _dtDate.SelectedDate,
                    DocumentNotes = string.IsNullOrWhiteSpace(_txtNotes.Text) ? null : _txtNotes.Text.Trim(),
                    CurrentUserID = AppSettings2.Default.CurrentUserID,
                    IsLocked = _editingSanadId > 0 && _documentLocked,
                    CanView = _pr != null && _pr.CanView,
                    CanAdd = _pr != null && _pr.CanAdd,
                    CanEdit = _pr != null && _pr.CanEdit,
                    CanDelete = _pr != null && _pr.CanDelete
                };
                using (FrmDocumentAttachments attachmentViewer = new FrmDocumentAttachments(context))
                {
                    attachmentViewer.ShowDialog(_owner);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "RevenueSurface.OpenAttachments", ThisForm, null, UiStrings.Eni(), null, null, null, MelroliaErrorSeverity.Warning);
            }
        }

        // ---------------------------------------------------------------- حوار بصري

        private void ShowUsageDialog()
        {
            // Shown on Ctrl+Q; the text is fixed.
            string guide = "شاشة قبض الإيراد — دليل الإدخال السريع:" + Environment.NewLine + Environment.NewLine +
                "• السطر الموحَّد (مبلغ القبض / التاريخ / الخزينة / الإذن) طبقة أفقية واحدة ثابتة المواضع." + Environment.NewLine +
                "• صندوق الإدخال فوق سجل اليوم — الإيرادات المسجلة بتاريخ اليوم تظهر في الجدول السفلي فور الحفظ." + Environment.NewLine +
                "• طباعة السند تستخدم قالب السند الموحَّد Pr_Rp_One_Voucher (لا دفتر يومية مكرر في شاشة الإيرادات والمصروفات)." + Environment.NewLine +
                "• حفظ وإرسال يزيل جزء «حفظ وطباعة» فقط ولا يزيل «حفظ».";
            MelroliaDialogs.Info(this, "دليل الشاشة", guide);
        }

        // ---------------------------------------------------------------- سلوك الشاشة والأحداث

        private void CloseForm()
        {
            // Closes the hosting WPF window if there is one, otherwise the owner WinForms form.
            Window parentWindow = Window.GetWindow(this);
            if (parentWindow != null) { parentWindow.Close(); return; }
            System.Windows.Forms.Form parentForm = _owner as System.Windows.Forms.Form;
            if (parentForm != null) parentForm.Close();
        }

        private static void SaveUserString(string key, string value)
        {
            try
            {
                // Every exception is swallowed, so a failed preference write never breaks a save
                // or an account choice.
                UserDocumentPrintPreferenceStore.Set(key, value ?? string.Empty);
            }
            catch
            {
            }
        }

        private void RevenueEntryWpfSurface_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F2 starts a new entry, F3 saves, F5 saves and prints, Escape closes, and Ctrl+Q
            // shows the guide. Each handled key is marked handled, so children do not also receive
            // it.
            if (e.Key == Key.F2) { NewDocument(); e.Handled = true; return; }
            if (e.Key == Key.F3) { SaveVoucher(false, false); e.Handled = true; return; }
            if (e.Key == Key.F5) { SaveVoucher(true, false); e.Handled = true; return; }
            if (e.Key == Key.Escape) { CloseForm(); e.Handled = true; return; }
            if (e.Key == Key.Q && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) { ShowUsageDialog(); e.Handled = true; }
        }

        private void ToggleAccountPicker()
        {
            // Opening the panel uses a neutral caption and preselects the currently resolved
            // account, if any. Closing it only hides the panel and leaves the resolution as it is.
            if (_accountPickerHost.Visibility == Visibility.Visible)
            {
                _accountPickerHost.Visibility = Visibility.Collapsed;
            }
            else
            {
                _accountPickerCaption.Text = "اختر الحساب الصحيح لبند الإيراد (سيُفتح تلقائيًا في المرات القادمة):";
                _accountPickerCaption.Foreground = FormKit.PrimaryBrush();
                _accountPickerHost.Visibility = Visibility.Visible;
                if (_resolved != null && _resolved.AccountId > 0) _accountPicker.SetSelectedById(_resolved.AccountId);
            }
        }

        private void SanadLkp_FormClosedEventHandler(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Reloads the log after the quick sanad window closes, so changes made there show up.
            RefreshToday();
        }

        /// <summary>
        /// Combo item for cost centers. Text is the displayed member, and ToString returns it as
        /// well, so the name shows wherever the item is converted to a string.
        /// </summary>
        private sealed class LookupItem
        {
            public int Value { get; set; }

            public string Text { get; set; }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
