/*
 * Hosts a right-to-left WPF entry surface, inside a WinForms owner window, for single-line expense
 * vouchers of type 1. The user picks a category tile or a posting account, a paying cash box or
 * bank, an amount, a date and an optional cost center, then saves, prints or shares through
 * IMultiVoucherApplicationService and SanadPrintService. InitializeSurface builds the controls and
 * loads lookups, then either opens InitialSanadId for editing or resets to a new document, and
 * finally fills the list of expenses for the selected date. The fields _editingSanadId,
 * _loadedCode, _loadedVersionStamp, _readOnlyReason and _documentLocked switch the surface between
 * new, editable and view-only modes, and RefreshTitleAndState turns that state and the
 * PermissionRecord flags into banners and button states. The dirty tracker is reset after
 * programmatic loads, resets and successful saves, so only the user's own edits count as unsaved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.Expenses;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Expenses
{
    /// <summary>
    /// سطح WPF فرم سند صرف مصروف: انتخاب دسته یا حساب مصروف، ثبت/ویرایش/حذف
    /// سند، چاپ و ارسال، پیوست‌ها و فهرست مصروف‌های روز انتخاب‌شده.
    /// </summary>
    public sealed class ExpenseEntryWpfSurface : UserControl
    {
        /// <summary>
        /// Reused as the error-log source, the cost-center scope key, the preference-key prefix,
        /// the attachment source module and the default EntrySource of new drafts. Changing it
        /// moves stored preferences, such as the last cash box, to new keys.
        /// </summary>
        private const string ThisForm = "FrmExpenseEntry";
        private const string DocumentTypeTitle = "سند صرف مصروف";
        /// <summary>
        /// Appended under the permission-denied warnings for saving and deleting, both for the open
        /// voucher and for rows of the day list.
        /// </summary>
        private const string PermissionAdminHint = "از مدیریت ورود/کاربران دسترسی لازم را برای همین فرم فعال کنید.";

        /// <summary>
        /// Used to load, check edit blocks, save and delete. Every call is awaited synchronously
        /// with GetAwaiter().GetResult() and CancellationToken.None, so the UI thread waits for the
        /// database.
        /// </summary>
        private readonly IMultiVoucherApplicationService _service = new MultiVoucherApplicationService();
        /// <summary>
        /// Holds the two lookup tables filled by LoadLookups. Dt_Get_LkpAcc feeds _accountPicker
        /// and every ExpenseCategoryCatalog resolution, and Dt_Get_LkpCashBox feeds _cashPicker and
        /// the default cash box, so both tables must be loaded before a category or account is
        /// resolved.
        /// </summary>
        private readonly Account _accounts = new Account();
        private readonly MultiCurrencyUiService _currencyUi = new MultiCurrencyUiService(new DatabaseAccess());
        private readonly DocumentAttachmentService _attachments = new DocumentAttachmentService();
        /// <summary>
        /// Used only to run ExpenseDayQuery.Load for the list of expenses on the selected date.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Parent window for the supervisor PIN prompt, print selection, share, attachments and
        /// print settings dialogs. OnCloseForm closes it only when it is a WinForms Form.
        /// </summary>
        private readonly System.Windows.Forms.IWin32Window _owner;
        /// <summary>
        /// May be null. Every permission check in this class treats a null record as having no
        /// right at all.
        /// </summary>
        private readonly PermissionRecord _pr;
        private readonly DaqiqDirtyTracker _tracker = new DaqiqDirtyTracker("مصروف");
        /// <summary>
        /// Bound once as the ItemsSource of _todayGrid. ReloadToday clears and refills this same
        /// collection instead of replacing it, so the binding stays intact.
        /// </summary>
        private readonly ObservableCollection<ExpenseDayRow> _todayRows = new ObservableCollection<ExpenseDayRow>();

        /// <summary>
        /// The selected category tile. It is null until a tile is clicked, a custom account implies
        /// a category, or a voucher is loaded, and a full ResetForm sets it back to null.
        /// </summary>
        private ExpenseCategory _category;
        /// <summary>
        /// The debit account that will actually be posted. It is replaced by catalog resolution, a
        /// stored per-category choice, a picker choice or the loaded line, and saving is refused
        /// unless IsResolved is true.
        /// </summary>
        private ExpenseAccountResolution _resolved = new ExpenseAccountResolution();
        /// <summary>
        /// Read once in LoadLookups. Every draft is built in this currency at rate 1, and a loaded
        /// voucher in any other currency is refused.
        /// </summary>
        private int _baseCurrencyId;
        /// <summary>
        /// Lets attachments be added before a new voucher has an id. ResetForm creates a fresh
        /// token, LoadDraftIntoForm clears it, and LinkPendingAttachments binds it to the id
        /// returned by a successful first save.
        /// </summary>
        private string _pendingAttachToken;
        /// <summary>
        /// Re-entrancy guard for SaveAndMaybePrint, so a second key press or click cannot start
        /// another save while one is running.
        /// </summary>
        private bool _saving;

        /// <summary>
        /// Must be set before InitializeSurface. A positive id opens that voucher for editing; zero
        /// or less starts a new document.
        /// </summary>
        public int InitialSanadId { get; set; }
        /// <summary>
        /// Raised by RefreshTitleAndState with the same text it places in _titleBlock, so a host
        /// window can mirror the title.
        /// </summary>
        public event Action<string> TitleChanged;

        /// <summary>
        /// Zero means new-document mode. Any positive value means a loaded voucher, and the title,
        /// banners, save button text and delete button all depend on this test.
        /// </summary>
        private int _editingSanadId;
        private string _loadedCode;
        /// <summary>
        /// Kept from the loaded draft (defaulting to ThisForm) and sent back on edit-save, so
        /// editing here does not change the voucher's recorded entry source.
        /// </summary>
        private string _loadedEntrySource;
        /// <summary>
        /// Sent back with edit-saves and replaced from each successful save result, so consecutive
        /// saves of the same voucher carry the latest stamp the service returned.
        /// </summary>
        private string _loadedVersionStamp;
        /// <summary>
        /// A non-empty value makes the open voucher view-only. The same text is shown in the state
        /// banner and in the save and delete warnings.
        /// </summary>
        private string _readOnlyReason;
        /// <summary>
        /// Set only when the service reported an edit-block reason, or when the check itself
        /// failed. A permission-only read-only state leaves this false, and the flag alone is what
        /// disables deleting the open voucher.
        /// </summary>
        private bool _documentLocked;

        /// <summary>
        /// Amber banner shown whenever a saved voucher is open; its button starts a new document.
        /// </summary>
        private Border _editBanner;
        private TextBlock _editBannerText;
        /// <summary>
        /// Red banner carrying the read-only reason, or the message shown when adding is not
        /// allowed.
        /// </summary>
        private Border _stateBanner;
        private TextBlock _stateBannerText;
        private TextBlock _titleBlock;
        private TextBlock _accountLine;
        private TextBlock _lastSavedLine;
        private TextBlock _todayTotal;
        private TextBlock _todayTitle;

        /// <summary>نشان‌های شمارنده/جمع سر بخشِ «مصروف‌های امروز».</summary>
        private TextBlock _todayCountPill;
        private TextBlock _todayTotalPill;
        /// <summary>
        /// One tile per catalog key, compared without case. SetCategory, LoadDraftIntoForm and
        /// ResetForm restyle the tiles through this map, and ApplyEditMode enables or disables
        /// them.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Button> _tiles =
            new System.Collections.Generic.Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        private Button _btnChooseCustomAccount;
        private Border _accountPickerHost;
        private TextBlock _accountPickerCaption;
        /// <summary>
        /// _accountPicker chooses the debit expense account; _cashPicker below chooses the paying
        /// cash box or bank. The two pickers use separate lookup tables.
        /// </summary>
        private DaqiqAccountLookup _accountPicker;
        private DaqiqAccountLookup _cashPicker;
        private TextBox _txtAmount;
        private TextBox _txtNotes;
        private TextBox _txtDocNo;
        private TextBox _txtParty;
        private DatePicker _dtDate;
        private ComboBox _cboCenter;
        /// <summary>
        /// The caption-and-combo wrapper returned by AddField, so hiding it hides the label along
        /// with the cost-center combo.
        /// </summary>
        private FrameworkElement _centerField;
        private Button _btnSave;
        private Button _btnSavePrint;
        private Button _btnSaveShare;
        private Button _btnPrintOnly;
        private Button _btnAttach;
        private Button _btnPrintSettings;
        private Button _btnDelete;
        private Button _btnNew;
        private DataGrid _todayGrid;
        /// <summary>
        /// Placed in the same grid cell as _todayGrid; ReloadToday shows exactly one of the two.
        /// </summary>
        private Border _todayEmpty;

        /// <summary>
        /// Only stores the owner and permissions and sets font, background and right-to-left flow.
        /// No control exists until InitializeSurface runs BuildShell.
        /// </summary>
        public ExpenseEntryWpfSurface(System.Windows.Forms.IWin32Window owner, PermissionRecord pr)
        {
            _owner = owner;
            _pr = pr;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        /// <summary>
        /// Exposes the dirty tracker so the host can ask about unsaved changes.
        /// </summary>
        public DaqiqDirtyTracker Tracker => _tracker;

        /// <summary>
        /// Runs the normal save path and reports success as the tracker being clean afterwards. For
        /// example, a failed amount check leaves a dirty form dirty and returns false; a form that
        /// was never edited returns true even if validation stops the save.
        /// </summary>
        public bool TrySave()
        {
            OnSave(null, null);
            return !_tracker.IsDirty;
        }

        /// <summary>
        /// Order matters: the controls must exist before lookups fill them, and _baseCurrencyId
        /// must be read before a voucher is loaded and checked. The day list is filled after the
        /// date is settled.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                // BuildShell creates the pickers, combo and center field that LoadLookups fills,
                // so it must run first.
                BuildShell();
                LoadLookups();
                if (InitialSanadId > 0)
                    LoadVoucherForEdit(InitialSanadId);
                else
                    ResetForm(false);
                // Runs after the load or reset so the list matches the date now shown in the
                // picker.
                ReloadToday();

                // PreviewKeyDown tunnels, so the function keys reach OnControlKeyDown before the
                // focused text box or picker handles them.
                PreviewKeyDown += OnControlKeyDown;
                FormKit.EnableEnterMovesNext(this);
                // The tracker is attached only after loading and reset at once, so the values set
                // while booting are not counted as user edits.
                _tracker.Attach(this);
                _tracker.Reset();
                Focusable = true;
            }
            catch (Exception ex)
            {
                // A boot failure is logged and shown; the surface keeps whatever BuildShell had
                // created before the exception.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    ThisForm,
                    ThisForm,
                    null,
                    "booting ExpenseEntryWpfSurface",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, DocumentTypeTitle,
                    "باز کردن فرم با خطا مواجه شد.", "سند صرف مصروف",
                    ex);
            }
        }

        /// <summary>
        /// Lays out three rows: a header with the title and the two day-total pills, an entry card
        /// holding the banners, account row, tiles, picker, fields, buttons and last-saved line,
        /// and a star-height card for the day list that takes the remaining space.
        /// </summary>
        private void BuildShell()
        {
            var root = new Grid { Margin = new Thickness(10, 6, 10, 6) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var headerRow = new Grid { Margin = new Thickness(2, 0, 2, 6) };
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleStack = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            titleStack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleStack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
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
            titleStack.Children.Add(_titleBlock);
            var formNameLine = new TextBlock
            {
                Text = "سند صرف مصروف",
                FontSize = 11.5,
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(formNameLine, 1);
            titleStack.Children.Add(formNameLine);
            Grid.SetColumn(titleStack, 0);
            headerRow.Children.Add(titleStack);

            // Two equal cells for the count and sum pills. The out parameters keep their value
            // text blocks so ReloadToday can update them later.
            var todayMetrics = new System.Windows.Controls.Primitives.UniformGrid
            {
                Rows = 1,
                Columns = 2,
                MinWidth = 340,
                VerticalAlignment = VerticalAlignment.Center
            };
            todayMetrics.Children.Add(FormKit.CompactStatPill(
                "جمع امروز", "۰ مورد",
                Color.FromRgb(37, 99, 235),
                out _todayCountPill, null));
            todayMetrics.Children.Add(FormKit.CompactStatPill(
                "جمعِ مبلغ", "۰٫۰۰",
                Color.FromRgb(220, 38, 38),
                out _todayTotalPill, null));
            Grid.SetColumn(todayMetrics, 1);
            headerRow.Children.Add(todayMetrics);

            Grid.SetRow(headerRow, 0);
            root.Children.Add(headerRow);

            var editStack = new StackPanel();
            // Created collapsed; RefreshTitleAndState shows it while a saved voucher is open.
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
            var editGrid = new Grid();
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
            var editBannerAction = FormKit.OutlineActionButton("چاپ همین روی فرم ↗", 155, false);
            editBannerAction.Height = 25;
            editBannerAction.FontSize = 11;
            editBannerAction.Padding = new Thickness(8, 0, 8, 0);
            // The banner's button runs OnFormNew, which confirms discarding any changes and then
            // clears the form to a new document.
            editBannerAction.Click += OnFormNew;
            Grid.SetColumn(editBannerAction, 1);
            editGrid.Children.Add(editBannerAction);
            _editBanner.Child = editGrid;
            editStack.Children.Add(_editBanner);

            // Created collapsed; RefreshTitleAndState fills and shows it for a read-only voucher
            // or when adding is not allowed.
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
            editStack.Children.Add(_stateBanner);

            var categoryRow = new Grid { Margin = new Thickness(2, 0, 2, 3) };
            categoryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            categoryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            categoryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var categoryLabel = new TextBlock
            {
                Text = "🧾 حساب مصروف:",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                TextAlignment = TextAlignment.Left
            };
            Grid.SetColumn(categoryLabel, 0);
            categoryRow.Children.Add(categoryLabel);

            // Filled by RefreshAccountLine with the resolved debit account, or with a prompt to
            // choose one, and colored to match.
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
            categoryRow.Children.Add(_accountLine);

            _btnChooseCustomAccount = FormKit.OutlineActionButton("حساب دیگری انتخاب کن…", 0, false);
            _btnChooseCustomAccount.MinWidth = 0;
            _btnChooseCustomAccount.Height = 25;
            _btnChooseCustomAccount.FontSize = 11;
            _btnChooseCustomAccount.Padding = new Thickness(9, 0, 9, 0);
            // Opens or hides the account picker card so the user can choose an account directly
            // instead of a catalog tile.
            _btnChooseCustomAccount.Click += OnToggleAccountPicker;
            Grid.SetColumn(_btnChooseCustomAccount, 2);
            categoryRow.Children.Add(_btnChooseCustomAccount);
            editStack.Children.Add(categoryRow);

            editStack.Children.Add(BuildCategoryGrid());

            // _accountPicker must be created before BuildAccountPickerStack runs, because that
            // method adds this exact instance to the picker card.
            _accountPicker = new DaqiqAccountLookup(false, null);
            _accountPicker.SetCompactHeight(31);
            _accountPicker.SelectionChanged += OnCustomAccountChosen;
            _accountPickerHost = FormKit.Card(new Thickness(8, 5, 8, 5), 8, BuildAccountPickerStack());
            _accountPickerHost.Margin = new Thickness(0, 3, 0, 4);
            // Hidden until RefreshAccountLine finds a category it cannot resolve, or until the
            // user toggles it open.
            _accountPickerHost.Visibility = Visibility.Collapsed;
            editStack.Children.Add(_accountPickerHost);

            editStack.Children.Add(new Border
            {
                Height = 1,
                Background = FormKit.LineBrush(),
                Margin = new Thickness(2, 4, 2, 3)
            });
            editStack.Children.Add(BuildPayloadGrid());
            editStack.Children.Add(BuildButtonBar());

            // Hidden until the first successful save fills it; a save followed by ResetForm(true)
            // leaves it visible, and only OnFormNew hides it again.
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
            editStack.Children.Add(_lastSavedLine);

            var entryCard = FormKit.Card(new Thickness(12, 8, 12, 8), 10, editStack);
            entryCard.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(entryCard, 1);
            root.Children.Add(entryCard);

            var todayCard = BuildTodayCard();
            Grid.SetRow(todayCard, 2);
            root.Children.Add(todayCard);

            Content = root;
        }

        /// <summary>
        /// Builds a rounded tile template whose border takes Background, BorderBrush,
        /// BorderThickness and Padding from the Button through template bindings. That is why
        /// restyling the Button properties in SetCategory and ResetForm visibly highlights a tile.
        /// </summary>
        private static ControlTemplate CompactTileTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "border";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);

            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            // The only visual state in this template is hover, which dims the tile slightly.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.92));
            template.Triggers.Add(hover);
            return template;
        }

        /// <summary>
        /// Caption above the account picker. RefreshAccountLine and OnToggleAccountPicker replace
        /// its text and color to match why the picker is open.
        /// </summary>
        private UIElement BuildAccountPickerStack()
        {
            var stack = new StackPanel();
            _accountPickerCaption = new TextBlock
            {
                Text = "این مصروف از سرفصل کد تثبیت‌شده‌ای (مثلاً «مصارف جاری» 646) نیست؛ یک حساب نهایی انتخاب کنید تا فقط برای همین بار ثبت شود:",
                FontSize = 11.2,
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.DangerBrush(),
                Margin = new Thickness(0, 0, 0, 4),
                TextAlignment = TextAlignment.Left
            };
            stack.Children.Add(_accountPickerCaption);
            stack.Children.Add(_accountPicker);
            return stack;
        }

        /// <summary>
        /// Creates one button per ExpenseCategoryCatalog.All entry, in catalog order, each with a
        /// colored glyph badge and the category name, all sharing one template.
        /// </summary>
        private UIElement BuildCategoryGrid()
        {
            var wrap = new WrapPanel
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                Margin = new Thickness(0)
            };
            var tileTemplate = CompactTileTemplate();
            foreach (var category in ExpenseCategoryCatalog.All)
            {
                // Each tile's click lambda closes over this per-iteration copy, so every tile
                // selects its own category.
                var captured = category;
                var inner = new Grid();
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Color badgeColor;
                try
                {
                    // A null BadgeColor uses the default light color; text the converter rejects
                    // throws, and the catch falls back to the same RGB values as that default hex
                    // color.
                    badgeColor = (Color)ColorConverter.ConvertFromString(captured.BadgeColor ?? "#F1F5F9");
                }
                catch
                {
                    badgeColor = Color.FromRgb(241, 245, 249);
                }

            var badge = new Border
            {
                Width = 21,
                Height = 21,
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(badgeColor),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            badge.Child = new TextBlock
            {
                Text = captured.Glyph,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 0);
            inner.Children.Add(badge);

            var label = new TextBlock
            {
                Text = captured.Name,
                FontSize = 11.2,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(5, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            };
            Grid.SetColumn(label, 1);
            inner.Children.Add(label);

            var tile = new Button
            {
                Template = tileTemplate,
                Content = inner,
                MinWidth = 94,
                Height = 29,
                Margin = new Thickness(2),
                Padding = new Thickness(7, 2, 7, 2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                FontFamily = FormKit.UiFont()
            };
            // The tooltip names the guide control and its account codes, joined with a Persian
            // comma; null codes become an empty list.
            FormKit.Tooltip(tile,
                "حساب هدف: کنترل «" + captured.GuideName + "» (" +
                string.Join("، ", captured.AccountCodes ?? new string[0]) + ")");
                // Clicking a tile goes through SetCategory with the note suggestion enabled, so an
                // empty description receives the category name.
                tile.Click += (s, e) => SetCategory(captured, suppressNoteSuggestion: false);
                // Tiles are stored by key so that later restyling and enabling can find them.
                _tiles[captured.Key] = tile;
                wrap.Children.Add(tile);
            }

            // The scroll viewer caps the tile area's height and scrolls vertically; horizontal
            // scrolling is off, so the wrap panel breaks tiles into rows.
            return new ScrollViewer
            {
                MaxHeight = 64,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                Content = wrap
            };
        }

        /// <summary>
        /// Row 0 holds amount, date, paying account and document number in four weighted columns.
        /// Row 1 holds a nested grid spanning all four columns with the description, the party, and
        /// a fixed-width cost-center field.
        /// </summary>
        private UIElement BuildPayloadGrid()
        {
            var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.45, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.85, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _txtAmount = MakeTextBox();
            _txtAmount.FontSize = 14.5;
            _txtAmount.FontWeight = FontWeights.Bold;
            // The amount box gets DaqiqWpfMathInputBehavior. SaveAndMaybePrint later reads its
            // text through FormKit.ParseUserDecimal, with 0 as the fallback.
            DaqiqWpfMathInputBehavior.Attach(_txtAmount, false, 6, false, true, null, null);
            AddField(grid, 0, 0, "مبلغ", _txtAmount);

            // Starts at the fiscal-year default document date.
            _dtDate = new DaqiqDatePicker
            {
                Height = 31,
                SelectedDate = DaqiqFiscalYearContext.GetDefaultDocumentDate(),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Subscribed after the initial SelectedDate is set, so building the shell does not
            // reload the day list before the day card exists. Later date changes, including
            // programmatic ones in ResetForm and LoadDraftIntoForm, refresh the list.
            _dtDate.SelectedDateChanged += OnDateChanged;
            AddField(grid, 0, 1, "تاریخ", _dtDate);

            _cashPicker = new DaqiqAccountLookup(false, null);
            _cashPicker.SetCompactHeight(31);
            AddField(grid, 0, 2, "صندوق/بانک پرداخت", _cashPicker);

            _txtDocNo = MakeTextBox();
            AddField(grid, 0, 3, "شماره سند", _txtDocNo);

            var detailsGrid = new Grid();
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.85, GridUnitType.Star) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _txtNotes = MakeTextBox();
            _txtNotes.Height = 32;
            AddField(detailsGrid, 0, 0, "شرح", _txtNotes);

            _txtParty = MakeTextBox();
            _txtParty.Height = 32;
            AddField(detailsGrid, 0, 1, "طرف حساب / نام فروشنده", _txtParty);

            // Items are CostCenterItem objects. LoadLookups sets SelectedValuePath to Value after
            // it assigns ItemsSource.
            _cboCenter = new ComboBox
            {
                Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                DisplayMemberPath = Localization2.UiStrings.BindingPropertyName()
            };
            // The caption depends on whether the sector group is visible for this form.
            var centerLabel = DaqiqBusinessTypeService.IsSectorGroupVisible(ThisForm)
                ? "کارگاه/مرکز هزینه"
                : "مرکز هزینه";
            _centerField = AddField(detailsGrid, 0, 2, centerLabel, _cboCenter);
            // The width is set on the wrapper that AddField returns, so the caption and combo keep
            // a fixed width while the other two columns share the rest by weight.
            _centerField.Width = 210;
            Grid.SetRow(detailsGrid, 1);
            Grid.SetColumn(detailsGrid, 0);
            Grid.SetColumnSpan(detailsGrid, 4);
            grid.Children.Add(detailsGrid);

            return grid;
        }

        /// <summary>
        /// Shrinks a FormKit button for the action bar. A NaN Width lets it size to its caption,
        /// overriding the width passed to FormKit, and tooltips stay visible when the button is
        /// disabled for lack of permission.
        /// </summary>
        private static Button ApplyCompact(Button button)
        {
            button.Width = double.NaN;
            button.MinWidth = 0;
            button.Height = 32;
            button.FontSize = 11.5;
            button.Padding = new Thickness(10, 0, 10, 0);
            button.Margin = new Thickness(3, 2, 3, 2);
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        /// <summary>
        /// Smaller variant for the day list header buttons, with only a left margin so they sit
        /// tight together.
        /// </summary>
        private static Button ApplyCompactSmall(Button button)
        {
            button.Width = double.NaN;
            button.MinWidth = 0;
            button.Height = 27;
            button.FontSize = 11;
            button.Padding = new Thickness(8, 0, 8, 0);
            button.Margin = new Thickness(3, 0, 0, 0);
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        /// <summary>
        /// Builds the action bar in a centered wrap panel. The print-only and delete buttons start
        /// collapsed, and RefreshTitleAndState shows them only while a saved voucher is open.
        /// </summary>
        private UIElement BuildButtonBar()
        {
            var bar = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };

            _btnSave = ApplyCompact(FormKit.ActionButton(
                "اخذ سند (F5)", FormKit.SuccessBrush(), Brushes.White, 155));
            _btnSave.Click += OnSave;
            FormKit.SetKeyHint(_btnSave, "Alt+F");
            bar.Children.Add(_btnSave);

            _btnSavePrint = ApplyCompact(FormKit.ActionButton(
                "اخذ سند و چاپ (F4)", FormKit.PrimaryBrush(), Brushes.White, 135));
            _btnSavePrint.Click += OnSaveAndPrint;
            FormKit.SetKeyHint(_btnSavePrint, "Alt+N");
            bar.Children.Add(_btnSavePrint);

            _btnSaveShare = ApplyCompact(FormKit.OutlineActionButton("اخذ سند و ارسال ↗", 120, false));
            _btnSaveShare.Click += OnSaveAndShare;
            bar.Children.Add(_btnSaveShare);

            _btnPrintOnly = ApplyCompact(FormKit.OutlineActionButton("چاپ / ارسال ↗", 120, false));
            _btnPrintOnly.Click += OnPrintSaved;
            // Collapsed while creating a new document; reprinting needs a saved code.
            _btnPrintOnly.Visibility = Visibility.Collapsed;
            bar.Children.Add(_btnPrintOnly);

            _btnAttach = ApplyCompact(FormKit.OutlineActionButton("اسناد ضمیمه 📎", 130, false));
            _btnAttach.Click += OnAttachments;
            bar.Children.Add(_btnAttach);

            _btnPrintSettings = ApplyCompact(FormKit.OutlineActionButton("تنظیمات چاپ سند", 120, false));
            _btnPrintSettings.Click += OnPrintSettingsRequested;
            FormKit.Tooltip(_btnPrintSettings,
                "شاخه، الگوی چاپ، قطع کاغذ و صف چاپ فقط برای اسناد.\r\nراهنما: Alt+P");
            bar.Children.Add(_btnPrintSettings);

            _btnDelete = ApplyCompact(FormKit.OutlineActionButton("حذف سند", 90, true));
            _btnDelete.Click += OnDeleteCurrent;
            // Collapsed until a voucher is loaded; its enabled state also depends on CanDelete and
            // the lock flag.
            _btnDelete.Visibility = Visibility.Collapsed;
            bar.Children.Add(_btnDelete);

            _btnNew = ApplyCompact(FormKit.OutlineActionButton(
                "سند جدید", 120, false));
            _btnNew.Click += OnFormNew;
            FormKit.SetKeyHint(_btnNew, "Alt+N");
            bar.Children.Add(_btnNew);

            var btnClose = ApplyCompact(FormKit.OutlineActionButton("خروج", 85, false));
            // Closes the WinForms host window, if the owner is one.
            btnClose.Click += OnCloseForm;
            bar.Children.Add(btnClose);

            return bar;
        }

        /// <summary>
        /// Builds the day list card: a header with title, summary text and row actions, above a
        /// grid bound to _todayRows that shares its cell with an empty-state panel.
        /// </summary>
        private UIElement BuildTodayCard()
        {
            var inner = new Grid();
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _todayTitle = new TextBlock
            {
                Text = "مصروف‌های امروز",
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left
            };
            Grid.SetColumn(_todayTitle, 0);
            header.Children.Add(_todayTitle);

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
            header.Children.Add(_todayTotal);

            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var refreshToday = ApplyCompactSmall(FormKit.OutlineActionButton("چاپ سند", 85, false));
            // The five header buttons run ReloadToday, load-for-edit, reprint, open in the quick
            // voucher host, and delete, each acting on the selected row.
            refreshToday.Click += OnRefreshToday;
            var loadSelected = ApplyCompactSmall(FormKit.OutlineActionButton("چاپ دسته‌ای کارت‌ها", 150, false));
            loadSelected.Click += (s, e) => OnLoadSelectedExpense();
            var printSelected = ApplyCompactSmall(FormKit.OutlineActionButton("ارسال سند", 120, false));
            printSelected.Click += (s, e) => OnPrintSelectedExpense();
            var openSelected = ApplyCompactSmall(FormKit.OutlineActionButton("اصلاح/رونوشت سند صرف", 130, false));
            openSelected.Click += (s, e) => OnOpenSelectedExpense();
            var deleteSelected = ApplyCompactSmall(FormKit.OutlineActionButton("حذف سند", 85, true));
            deleteSelected.Click += (s, e) => OnDeleteSelectedExpense();
            actions.Children.Add(refreshToday);
            actions.Children.Add(loadSelected);
            actions.Children.Add(printSelected);
            actions.Children.Add(openSelected);
            actions.Children.Add(deleteSelected);
            Grid.SetColumn(actions, 2);
            header.Children.Add(actions);
            Grid.SetRow(header, 0);
            inner.Children.Add(header);

            // The grid and the empty state occupy the same cell; ReloadToday toggles their
            // visibility instead of adding or removing either element.
            var wrap = new Grid { MinHeight = 125 };
            _todayGrid = FormKit.MakeGrid();
            _todayGrid.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            _todayGrid.ItemsSource = _todayRows;
            _todayGrid.RowHeight = 31;
            _todayGrid.MinRowHeight = 31;
            _todayGrid.ColumnHeaderHeight = 31;
            _todayGrid.MinHeight = 125;
            // Column bindings use nameof on ExpenseDayRow, so renaming a property keeps the grid
            // in step at compile time.
            FormKit.AddColumn(_todayGrid, "وقت", nameof(ExpenseDayRow.SavedAt), 105);
            FormKit.AddColumn(_todayGrid, "کد سند", nameof(ExpenseDayRow.Code), 140);
            FormKit.AddColumn(_todayGrid, "دسته", nameof(ExpenseDayRow.CategoryName), 95);
            FormKit.AddColumn(_todayGrid, "مبلغ", nameof(ExpenseDayRow.Amount), 125, DaqiqFormats.Money(2), true);
            FormKit.AddColumn(_todayGrid, "حساب پرداخت", nameof(ExpenseDayRow.CashBoxName), 150);
            FormKit.AddRoleColumn(_todayGrid, "شرح", nameof(ExpenseDayRow.Notes), DaqiqColumnRole.Description, 160);
            // A left-button double-click loads the selected row for editing, through the same
            // discard check as the header button.
            _todayGrid.MouseDoubleClick += OnTodayGridDoubleClick;
            wrap.Children.Add(_todayGrid);

            _todayEmpty = FormKit.EmptyState("🧾", "هنوز مصروفی برای تاریخ انتخاب‌شده ثبت نشده است.", "یک دسته و مبلغ را ثبت کنید؛ سند جدید و معتبر تراز همین‌جا می‌نشیند و فوراً چاپ یا ارسال می‌شود.");
            _todayEmpty.Padding = new Thickness(12, 8, 12, 8);
            wrap.Children.Add(_todayEmpty);
            Grid.SetRow(wrap, 1);
            inner.Children.Add(wrap);

            return FormKit.Card(new Thickness(10, 7, 10, 7), 10, inner);
        }

        /// <summary>
        /// Creates a uniform 31-pixel white text box. Notes and party are raised to 32 pixels after
        /// creation.
        /// </summary>
        private static TextBox MakeTextBox()
        {
            return new TextBox
            {
                Height = 31,
                Padding = new Thickness(7, 3, 7, 3),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Wraps a caption and control in a stack panel placed at the given cell, and adds Auto
        /// rows until the row index exists. For example, row 1 on an empty grid adds two rows. It
        /// returns the wrapper so callers can size or hide caption and control together.
        /// </summary>
        private static FrameworkElement AddField(Grid grid, int row, int column, string caption, FrameworkElement control, int span = 1)
        {
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var box = new StackPanel { Margin = new Thickness(3, 2, 3, 3) };
            box.Children.Add(new TextBlock
            {
                Text = caption,
                FontSize = 11,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 0, 0, 2),
                TextAlignment = TextAlignment.Left
            });
            box.Children.Add(control);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, column);
            if (span > 1)
                Grid.SetColumnSpan(box, span);
            grid.Children.Add(box);
            return box;
        }

        /// <summary>
        /// Fills both account pickers and the cost-center combo, chooses the default cash box and
        /// center, and reads the base currency. It must run after BuildShell because it writes into
        /// the controls that method creates.
        /// </summary>
        private void LoadLookups()
        {
            _accounts.Data_Get_LkpAcc_All_Sub(null, false, true);
            _accounts.Data_Get_LkpAcc_CashBox(true);
            // The Display column is added before the tables reach the pickers;
            // CurrentCashBoxDisplay later reads that column from the selected cash row.
            AddDisplayColumn(_accounts.Dt_Get_LkpAcc);
            AddDisplayColumn(_accounts.Dt_Get_LkpCashBox);
            _accountPicker.SetSource(_accounts.Dt_Get_LkpAcc);
            _cashPicker.SetSource(_accounts.Dt_Get_LkpCashBox);
            // Runs after SetSource, because selecting by id needs the picker's table.
            LoadDefaultCash();

            var centers = new CostCenter();
            centers.Data_Get_Lkp();
            // Item 0, with Value 0, stands for no cost center. BuildDraft turns a 0 into a null
            // center on both the header and the line.
            var items = new System.Collections.Generic.List<CostCenterItem> { new CostCenterItem { Value = 0, Text = "— بدون مرکز —" } };
            foreach (System.Data.DataRow row in centers.Dt_Get_Lkp.Rows)
            {
                items.Add(new CostCenterItem
                {
                    Value = Convert.ToInt32(row[PublicServices.RadianClsPublic.HX]),
                    Text = Convert.ToString(row[PublicServices.RadianClsPublic.BTW])
                });
            }
            _cboCenter.ItemsSource = items;
            _cboCenter.SelectedValuePath = "Value";
            var defaultCenterId = global::App.AppSettings2.Default.CurrentCostCenterID;
            // Uses the user's current cost center when positive. If that value matches no item,
            // SelectedIndex stays -1 and the next line falls back to the no-center item.
            _cboCenter.SelectedValue = defaultCenterId > 0 ? defaultCenterId : 0;
            if (_cboCenter.SelectedIndex < 0)
                _cboCenter.SelectedIndex = 0;
            // The cost-center scope is applied after the default selection, so the scope for this
            // form has the last word on the combo.
            RalveDor.Classes.DaqiqCostCenterScope.ApplyToWpfCombo<CostCenterItem>(
                _cboCenter, x => x.Value, ThisForm);
            // Hides the field when there is at most one real center. With no centers there is 1
            // item, with one center 2 items, so both are hidden; with two centers (3 items) it
            // stays visible. A scope lock for this form keeps it shown.
            if (items.Count <= 2 && _centerField != null && !RalveDor.Classes.DaqiqCostCenterScope.IsLockedForForm(ThisForm))
                _centerField.Visibility = Visibility.Collapsed;

            _baseCurrencyId = _currencyUi.GetBaseCurrencyId();
        }

        /// <summary>
        /// Picks the paying account in three steps, each tried only if nothing is selected yet: the
        /// id stored under this user's preference key, then AccCashBoxID from app settings, then
        /// the first row of the cash-box table.
        /// </summary>
        private void LoadDefaultCash()
        {
            var lastCash = 0;
            // Unparsable preference text leaves lastCash at 0, so the stored step is skipped.
            int.TryParse(UserDocumentPrintPreferenceStore.Get(LastCashBoxPreferenceKey, "0"), out lastCash);
            if (lastCash > 0)
                _cashPicker.SetSelectedById(lastCash);

            if (_cashPicker.SelectedAccountId <= 0 && global::App.AppSettings2.Default.AccCashBoxID > 0)
                _cashPicker.SetSelectedById(global::App.AppSettings2.Default.AccCashBoxID);

            if (_cashPicker.SelectedAccountId <= 0 && _accounts.Dt_Get_LkpCashBox != null && _accounts.Dt_Get_LkpCashBox.Rows.Count > 0)
                _cashPicker.SetSelectedById(Convert.ToInt32(_accounts.Dt_Get_LkpCashBox.Rows[0][PublicServices.RadianClsPublic.ey]));
        }

        /// <summary>
        /// Adds a string Display column if it is absent and fills each row with the Z value, the
        /// separator and the AA value. It ignores a null table and can run more than once on the
        /// same table.
        /// </summary>
        private static void AddDisplayColumn(DataTable table)
        {
            if (table == null) return;
            if (!table.Columns.Contains("Display"))
                table.Columns.Add("Display", typeof(string));
            foreach (DataRow row in table.Rows)
                row["Display"] = Convert.ToString(row[PublicServices.RadianClsPublic.Z]) + Localization2.UiStrings.PayTypeSeparator() + Convert.ToString(row[PublicServices.RadianClsPublic.AA]);
        }

        /// <summary>
        /// Per-user key for the last paying account; for example, user id 7 gives
        /// "FrmExpenseEntry.LastCashBox.7".
        /// </summary>
        private static string LastCashBoxPreferenceKey => ThisForm + ".LastCashBox." + global::App.AppSettings2.Default.CurrentUserID.ToString();

        /// <summary>
        /// Called by tile clicks. It highlights the chosen tile and clears the others, resolves the
        /// debit account through the catalog, and falls back to the account this user last picked
        /// for the category. It then refreshes the account line, suggests the category name as the
        /// description, and moves focus to the amount.
        /// </summary>
        private void SetCategory(ExpenseCategory category, bool suppressNoteSuggestion = false)
        {
            _category = category;
            foreach (var kv in _tiles)
            {
                var active = category != null && string.Equals(kv.Key, category.Key, StringComparison.OrdinalIgnoreCase);
                kv.Value.Background = active ? FormKit.SoftInfoBrush() : Brushes.White;
                kv.Value.BorderBrush = active ? FormKit.PrimaryBrush() : FormKit.LineBrush();
                kv.Value.BorderThickness = new Thickness(active ? 2 : 1);
            }

            // A resolution against the loaded account table replaces any earlier custom choice
            // each time a tile is clicked.
            _resolved = ExpenseCategoryCatalog.Resolve(category, _accounts.Dt_Get_LkpAcc);

            // When the catalog cannot resolve the category, the account id saved by
            // OnCustomAccountChosen under the category's preference key is tried; a stored 0 or
            // unparsable value leaves the resolution unresolved.
            if (!_resolved.IsResolved && category != null)
            {
                var prior = 0;
                int.TryParse(UserDocumentPrintPreferenceStore.Get(
                    ExpenseCategoryCatalog.PreferenceKey(category.Key), "0"), out prior);
                if (prior > 0)
                    _resolved = ExpenseCategoryCatalog.FromUserChoice(prior, _accounts.Dt_Get_LkpAcc);
            }
            RefreshAccountLine();

            // The category name is written only into an empty description, so text the user typed
            // is kept when switching tiles.
            if (!suppressNoteSuggestion && string.IsNullOrWhiteSpace(_txtNotes.Text) && category != null)
                _txtNotes.Text = category.Name;

            FormKit.FocusField(_txtAmount);
        }

        /// <summary>
        /// Shows one of three states. With no category and no account, a muted prompt with the
        /// picker hidden. With a resolved account, green text (the pin mark means it came from a
        /// guide code) with the picker hidden. With a category but no account, red text, and the
        /// picker opened and cleared.
        /// </summary>
        private void RefreshAccountLine()
        {
            FormKit.ClearFieldError(_txtAmount);
            if (_category == null && (_resolved == null || !_resolved.IsResolved))
            {
                _accountLine.Text = "یک حساب مصروف قبل از ثبت باید انتخاب شود.";
                _accountLine.Foreground = FormKit.MutedBrush();
                _accountPickerHost.Visibility = Visibility.Collapsed;
                return;
            }

            if (_resolved != null && _resolved.IsResolved)
            {
                _accountLine.Text = "حساب بدهکار: " + _resolved.Display + (_resolved.FromGuideCode ? " 📌" : " (دسته‌بندی ثابت)");
                _accountLine.Foreground = FormKit.SuccessBrush();
                _accountPickerHost.Visibility = Visibility.Collapsed;
            }
            else
            {
                _accountPickerCaption.Text = "برای دسته «" + (_category != null ? _category.GuideName : "مصروف") + "» تا وقتی پاسخ ندهید این ثبت شروع نمی‌شود:";
                _accountPickerCaption.Foreground = FormKit.DangerBrush();
                _accountLine.Text = "حساب بدهکار: باید انتخاب شود";
                _accountLine.Foreground = FormKit.DangerBrush();
                _accountPickerHost.Visibility = Visibility.Visible;
                _accountPicker.Clear();
            }
        }

        /// <summary>
        /// Handles a pick in the account picker. Non-positive ids and accounts that FromUserChoice
        /// cannot resolve are ignored. A valid pick becomes the debit account, is remembered for
        /// the current category, or, with no category yet, implies one from the account code.
        /// </summary>
        private void OnCustomAccountChosen()
        {
            var accountId = _accountPicker.SelectedAccountId;
            if (accountId <= 0) return;
            _resolved = ExpenseCategoryCatalog.FromUserChoice(accountId, _accounts.Dt_Get_LkpAcc);
            if (!_resolved.IsResolved) return;

            if (_category != null)
            {
                // Stored per category and per preference store, so the next SetCategory for this
                // category starts from this account. Storage failures are swallowed by
                // SaveUserPreference.
                SaveUserPreference(ExpenseCategoryCatalog.PreferenceKey(_category.Key),
                    accountId.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // Falls back to the "other" category, then to the first catalog entry, so a custom
                // account still gives the form a category for notes and titles.
                _category = FindCategoryByCode(_resolved.AccountCode) ?? ExpenseCategoryCatalog.Find("other") ?? ExpenseCategoryCatalog.All.FirstOrDefault();
            }

            RefreshAccountLine();
            FormKit.FocusField(_txtAmount);
        }

        /// <summary>
        /// Returns the first catalog category, in catalog order, that lists the code, comparing
        /// trimmed values without case. For example, " 646 " matches a category whose codes include
        /// "646". An empty or null code returns null.
        /// </summary>
        private static ExpenseCategory FindCategoryByCode(string code)
        {
            var trimmed = (code ?? string.Empty).Trim();
            if (trimmed.Length == 0) return null;
            foreach (var candidate in ExpenseCategoryCatalog.All)
            {
                if (candidate.AccountCodes == null) continue;
                if (candidate.AccountCodes.Any(c => string.Equals((c ?? string.Empty).Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Entry point for a host that wants to show another voucher. It returns false only when
        /// the user refuses to discard unsaved changes; once the discard is confirmed it returns
        /// true, even if loading then fails and resets the form.
        /// </summary>
        public bool OpenVoucherFromOutside(int sanadId)
        {
            if (!_tracker.ConfirmDiscard(this))
                return false;
            LoadVoucherForEdit(sanadId);
            return true;
        }

        /// <summary>
        /// Loads a voucher and accepts it only if it is an existing type 1 voucher with exactly one
        /// line in the base currency. Every rejection or failure warns the user and falls back to
        /// ResetForm(false), so the form never stays half in edit mode.
        /// </summary>
        public void LoadVoucherForEdit(int sanadId)
        {
            if (sanadId <= 0)
            {
                ResetForm(false);
                return;
            }

            MultiVoucherDraft draft;
            string readOnlyReason;
            bool documentLocked;
            try
            {
                // Blocks the UI thread until the service returns; a load exception is logged and
                // the form is reset.
                draft = _service.LoadAsync(sanadId, System.Threading.CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Database,
                    ThisForm,
                    ThisForm,
                    null,
                    "load-for-edit",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(
                    this, DocumentTypeTitle,
                    "بارگذاری سند با خطا مواجه شد. لطفاً دوباره تلاش کنید.",
                    "سند صرف مصروف",
                    ex);
                ResetForm(false);
                return;
            }

            // A missing draft, a non-positive id, or a draft with no lines cannot be shown.
            if (draft == null || draft.SanadId <= 0 || draft.Lines == null || draft.Lines.Count == 0)
            {
                DaqiqDialogs.Warn(this, DocumentTypeTitle,
                    "سند موردنظر پیدا نشد یا قابل نمایش نیست.");
                ResetForm(false);
                return;
            }

            // Type 1 is the same type BuildDraft writes, so this surface opens only vouchers of
            // its own kind.
            if (draft.Type != 1)
            {
                DaqiqDialogs.Warn(this, DocumentTypeTitle,
                    "این سند از نوع مصروف نیست؛ ویرایش فقط از راه فرمِ اسناد و همان نوع انجام می‌شود.");
                ResetForm(false);
                return;
            }

            // Compared only when both ids are positive, so a draft without a currency id, or an
            // unknown base currency, passes this check.
            if (draft.CurrencyId > 0 && _baseCurrencyId > 0 && draft.CurrencyId != _baseCurrencyId)
            {
                DaqiqDialogs.Warn(this, DocumentTypeTitle,
                    "این سند با ارز خارجی ثبت شده؛ این نوع فرم فقط ارزِ پایه را پشتیبانی می‌کند.");
                ResetForm(false);
                return;
            }

            // This surface edits one line, and saving would write back a single line, so
            // multi-line vouchers are refused here.
            if (draft.Lines.Count > 1)
            {
                DaqiqDialogs.Warn(this, DocumentTypeTitle,
                    "این سند «" + draft.Lines.Count.ToString() + "» قید دارد و از این فرم ایمن با یک مصروف باز نمی‌شود.\r\nفقط فرم قطعنامه/چند قید می‌تواند آن را کامل اصلاح کند.");
                ResetForm(false);
                return;
            }

            // The block reason is resolved before mapping, so the form is loaded directly in the
            // right writable or read-only mode.
            ResolveEditBlockReason(draft.SanadId, out readOnlyReason, out documentLocked);
            try
            {
                LoadDraftIntoForm(draft, readOnlyReason, documentLocked);
            }
            catch (Exception ex)
            {
                // The edit fields are cleared first, so a mapping failure cannot leave
                // _editingSanadId pointing at a voucher whose fields never loaded.
                ClearLoadedState();
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, ThisForm, ThisForm, null,
                    "ExpenseEntry form-mapping failure on edit load", null, null, null, DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, DocumentTypeTitle,
                    "باز کردن سند مصروف با خطا مواجه شد. فرم به‌صورت امن خالی شده است.", "سند صرف مصروف", ex);
                ResetForm(false);
            }
        }

        /// <summary>
        /// Returns why the voucher cannot be edited. Any service reason, whether a returned text, a
        /// validation message, or the fallback text after a failed check, also sets documentLocked.
        /// Lacking CanEdit sets only the reason, so that case still allows deletion with CanDelete.
        /// </summary>
        private void ResolveEditBlockReason(int sanadId, out string readOnlyReason, out bool documentLocked)
        {
            readOnlyReason = null;
            documentLocked = false;
            string reason = null;
            try
            {
                reason = _service.GetEditBlockReasonAsync(sanadId, System.Threading.CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // Validation exceptions become their friendly message and count as a lock reason,
                // not as an error.
                reason = DaqiqErrorHandling.ToUserFriendlyMessage(ex, null, DaqiqErrorCategory.Validation);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, ThisForm, ThisForm, null,
                    "Resolve expense voucher edit lock", null, null, null, DaqiqErrorSeverity.Error);
                // If the lock check itself fails, the voucher opens view-only and locked.
                reason = "وضعیت قفل سند قابل بررسی نبود؛ سند فقط برای مشاهده باز شده است.";
            }

            if (!string.IsNullOrWhiteSpace(reason))
            {
                readOnlyReason = reason;
                documentLocked = true;
                return;
            }

            // Reached only with no service reason. The voucher is then read-only for this user but
            // not locked.
            if (_pr == null || !_pr.CanEdit)
                readOnlyReason = "کاربر جاری اجازه ویرایش این سند را ندارد؛ سند فقط برای مشاهده باز شده است.";
        }

        /// <summary>
        /// Copies a validated single-line draft into the form and sets the edit state. It reselects
        /// cash box, center, account and category tile, then applies edit mode, the title and the
        /// banners, and resets the tracker so the programmatic load is not counted as a change.
        /// </summary>
        private void LoadDraftIntoForm(MultiVoucherDraft draft, string readOnlyReason, bool documentLocked)
        {
            // The caller has already checked that there is exactly one line.
            var firstLine = draft.Lines[0];

            _editingSanadId = draft.SanadId;
            _loadedCode = draft.Code;
            _loadedEntrySource = string.IsNullOrWhiteSpace(draft.EntrySource) ? ThisForm : draft.EntrySource;
            _loadedVersionStamp = draft.VersionStamp;
            _readOnlyReason = readOnlyReason;
            _documentLocked = documentLocked;
            // Attachments of a saved voucher are linked by its id, so no pending token is kept
            // while editing.
            _pendingAttachToken = null;

            // Setting the date raises OnDateChanged when it changes, so the day list follows the
            // loaded voucher's date.
            _dtDate.SelectedDate = draft.Date;
            _txtDocNo.Text = draft.ExternalDocumentNo ?? string.Empty;
            // The party has no separate stored field. BuildDraft appended it to the notes with the
            // separator, so the loaded description may already contain the party text.
            _txtParty.Text = string.Empty;
            var maybeNote = string.IsNullOrWhiteSpace(firstLine.Notes) ? (draft.Notes ?? string.Empty) : firstLine.Notes;
            _txtNotes.Text = maybeNote;
            // Formatted with the invariant culture and two decimals, for example 1250.5 becomes
            // "1250.50".
            _txtAmount.Text = firstLine.Amount.ToString("0.00", CultureInfo.InvariantCulture);

            // A draft without a cash box leaves the picker on whatever was selected before.
            if (draft.CashBoxId > 0)
                _cashPicker.SetSelectedById(draft.CashBoxId);
            // The line's center wins over the header's, and 0 selects the no-center item.
            var targetCenter = firstLine.CostCenterId ?? draft.HeaderCostCenterId ?? 0;
            _cboCenter.SelectedValue = targetCenter > 0 ? targetCenter : 0;
            if (_cboCenter.SelectedIndex < 0)
                _cboCenter.SelectedIndex = 0;
            // Re-shows the center field that LoadLookups may have hidden, so a stored center stays
            // visible.
            if (targetCenter > 0 && _centerField != null)
                _centerField.Visibility = Visibility.Visible;

            // The account comes from the loaded line, not from the catalog.
            _resolved = ExpenseCategoryCatalog.FromUserChoice(firstLine.AccountId, _accounts.Dt_Get_LkpAcc);
            if (!_resolved.IsResolved && firstLine.AccountId > 0)
            {
                // An account missing from the lookup table is rebuilt from the line's own id, code
                // and name, so the voucher can still be shown and saved with its original account.
                _resolved = new ExpenseAccountResolution
                {
                    AccountId = firstLine.AccountId,
                    AccountCode = firstLine.AccountCode ?? string.Empty,
                    AccountName = firstLine.AccountName ?? string.Empty,
                    FromGuideCode = false
                };
            }

            // The category is inferred from the account code, with the same "other" and
            // first-entry fallbacks as OnCustomAccountChosen.
            var category = FindCategoryByCode(_resolved.AccountCode) ?? ExpenseCategoryCatalog.Find("other") ?? ExpenseCategoryCatalog.All.FirstOrDefault();
            _category = category;
            // Highlights the tile directly instead of calling SetCategory, which would re-resolve
            // the account, overwrite a blank description and move focus.
            foreach (var kv in _tiles)
            {
                var active = category != null && string.Equals(kv.Key, category.Key, StringComparison.OrdinalIgnoreCase);
                kv.Value.Background = active ? FormKit.SoftInfoBrush() : Brushes.White;
                kv.Value.BorderBrush = active ? FormKit.PrimaryBrush() : FormKit.LineBrush();
                kv.Value.BorderThickness = new Thickness(active ? 2 : 1);
            }

            RefreshAccountLine();
            // Fields are writable only when no read-only reason exists.
            ApplyEditMode(string.IsNullOrWhiteSpace(_readOnlyReason));
            RefreshTitleAndState();
            _tracker.Reset();
            FormKit.FocusField(_txtAmount);
        }

        /// <summary>
        /// Returns the form to new-document mode by clearing the edit id, code, entry source,
        /// version stamp, read-only reason and lock flag.
        /// </summary>
        private void ClearLoadedState()
        {
            _editingSanadId = 0;
            _loadedCode = null;
            _loadedEntrySource = null;
            _loadedVersionStamp = null;
            _readOnlyReason = null;
            _documentLocked = false;
        }

        /// <summary>
        /// Toggles input fields, pickers, the custom-account button and the tiles. The save, print
        /// and delete buttons are handled in RefreshTitleAndState.
        /// </summary>
        private void ApplyEditMode(bool writable)
        {
            _txtAmount.IsReadOnly = !writable;
            _txtNotes.IsReadOnly = !writable;
            _txtDocNo.IsReadOnly = !writable;
            _txtParty.IsReadOnly = !writable;
            _dtDate.IsEnabled = writable;
            _cashPicker.IsEnabled = writable;
            _accountPicker.IsEnabled = writable;
            // A cost-center scope lock for this form keeps the combo disabled even when the form
            // is writable.
            _cboCenter.IsEnabled = writable && !RalveDor.Classes.DaqiqCostCenterScope.IsLockedForForm(ThisForm);
            if (_btnChooseCustomAccount != null)
                _btnChooseCustomAccount.IsEnabled = writable;
            foreach (var tile in _tiles.Values)
                tile.IsEnabled = writable;
        }

        /// <summary>
        /// Derives the title, banners and button states from the edit id, the read-only reason, the
        /// lock flag and the permission flags, then raises TitleChanged.
        /// </summary>
        private void RefreshTitleAndState()
        {
            var isEdit = _editingSanadId > 0;
            var canAdd = _pr != null && _pr.CanAdd;
            var canEdit = _pr != null && _pr.CanEdit;
            var canDelete = _pr != null && _pr.CanDelete;
            var canPrint = _pr != null && _pr.CanPrint;
            // Editing requires CanEdit and no read-only reason, and a new document requires
            // CanAdd. For example, an open voucher with CanEdit but a lock reason is not writable
            // and is titled as view-only.
            var writable = isEdit ? (canEdit && string.IsNullOrWhiteSpace(_readOnlyReason)) : canAdd;

            // Falls back to "#" plus the id when the voucher has no code.
            var codePart = string.IsNullOrWhiteSpace(_loadedCode)
                ? "کد #" + _editingSanadId.ToString()
                : _loadedCode;

            var title = isEdit
                ? (writable ? "ویرایش سند صرف مصروف — " + codePart : "مشاهده سند صرف مصروف — " + codePart)
                : DocumentTypeTitle;

            if (_titleBlock != null)
                _titleBlock.Text = title;
            TitleChanged?.Invoke(title);

            // The amber banner is shown for every open voucher, writable or not.
            if (isEdit)
            {
                _editBannerText.Text = "سند قبلاً صادر شده و قابل سندسازی مجدد نیست — اصلاح با ایجاد سند جدید (F3) انجام می‌شود. " + codePart + " تنها در صورت تائیدِ دقیقِ اصلاحات و تایید نهائی فرآیند اصلاحات که تنها در صورت نبود هیچ ابهام و خطائی در فرم اصلاحات وجود خواهد داشت مجدد صادر خواهد شد و در همان فرم موجود اصلاح وارد خواهد شد.";
                _editBanner.Visibility = Visibility.Visible;
            }
            else
            {
                _editBanner.Visibility = Visibility.Collapsed;
            }

            // The red banner shows the read-only reason while editing; for a new document it shows
            // only when CanAdd is missing.
            if (isEdit && !string.IsNullOrWhiteSpace(_readOnlyReason))
            {
                _stateBannerText.Text = _readOnlyReason;
                _stateBanner.Visibility = Visibility.Visible;
            }
            else if (!isEdit && !canAdd)
            {
                _stateBannerText.Text = "ایجاد سند صرف جدید در دسترس نیست. اگر سند حقیقی جایگزین لازم است، از طریق لیست دفتر معکوس استفاده شود؛ ورود پشت‌هم برای تصویر دقیق ساختگی بدون تاریخچه نوع سطر ممنوع است.";
                _stateBanner.Visibility = Visibility.Visible;
            }
            else
            {
                _stateBanner.Visibility = Visibility.Collapsed;
            }

            // Besides writability, the save-and-print and save-and-share buttons also need
            // CanPrint, and reprint needs CanPrint. Delete needs CanDelete and no lock.
            // Attachments are enabled while editing and follow CanAdd for a new document.
            _btnSave.Content = isEdit ? "ثبت ویرایش (F5)" : "اخذ سند (F5)";
            _btnSave.IsEnabled = writable;
            _btnSavePrint.IsEnabled = writable && canPrint;
            _btnSaveShare.IsEnabled = writable && canPrint;
            _btnPrintOnly.Visibility = isEdit ? Visibility.Visible : Visibility.Collapsed;
            _btnPrintOnly.IsEnabled = isEdit && canPrint;
            _btnDelete.Visibility = isEdit ? Visibility.Visible : Visibility.Collapsed;
            _btnDelete.IsEnabled = isEdit && canDelete && !_documentLocked;
            _btnAttach.IsEnabled = isEdit ? true : canAdd;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Plain save: no print and no share afterwards.
            SaveAndMaybePrint(printAfter: false, shareAfter: false);
        }

        private void OnSaveAndPrint(object sender, RoutedEventArgs e)
        {
            SaveAndMaybePrint(printAfter: true, shareAfter: false);
        }

        private void OnSaveAndShare(object sender, RoutedEventArgs e)
        {
            SaveAndMaybePrint(printAfter: false, shareAfter: true);
        }

        /// <summary>
        /// Gate before any save. It checks the re-entrancy flag, the read-only reason and edit or
        /// add permission by mode, print permission when printing or sharing, a chosen and resolved
        /// debit account, a positive amount and a paying account. Each failure warns or marks a
        /// field and returns without touching the tracker.
        /// </summary>
        private void SaveAndMaybePrint(bool printAfter, bool shareAfter)
        {
            if (_saving) return;

            // For an open voucher, the read-only reason is checked before CanEdit so the specific
            // lock message wins.
            if (_editingSanadId > 0)
            {
                if (!string.IsNullOrWhiteSpace(_readOnlyReason))
                {
                    DaqiqDialogs.Warn(this, DocumentTypeTitle, _readOnlyReason);
                    return;
                }
                if (_pr == null || !_pr.CanEdit)
                {
                    DaqiqDialogs.Warn(this, "دسترسی محدود",
                        "کاربر جاری اجازه ویرایش این سند را ندارد." + Environment.NewLine +
                        PermissionAdminHint);
                    return;
                }
            }
            else
            {
                if (_pr == null || !_pr.CanAdd)
                {
                    DaqiqDialogs.Warn(this, "دسترسی محدود",
                        "کاربر جاری اجازه افزودن سند در این فرم را ندارد." + Environment.NewLine +
                        PermissionAdminHint);
                    return;
                }
            }

            // Sharing is gated by CanPrint, the same as printing.
            if (printAfter || shareAfter)
            {
                if (_pr == null || !_pr.CanPrint)
                {
                    DaqiqDialogs.Warn(this, "چاپ سند",
                        "کاربر جاری اجازه ارسال در روال ذخیره همین سند را ندارد.");
                    return;
                }
            }

            FormKit.ClearFieldError(_txtAmount);
            FormKit.ClearFieldError(_cashPicker);

            // The two account checks give separate messages: one when nothing has been chosen, one
            // when a category has no resolved account.
            if (_category == null && (_resolved == null || !_resolved.IsResolved))
            {
                DaqiqDialogs.Warn(this, DocumentTypeTitle, "یک حساب مصروف باید قبل از ثبت یا ویرایش انتخاب شود.");
                return;
            }

            if (_resolved == null || !_resolved.IsResolved)
            {
                DaqiqDialogs.Warn(this, "حساب هدف",
                    "برای دسته «" + (_category != null ? _category.Name : "مصروف") + "» سرفصل مشخصی در دستورالعمل شجره تثبیت نشده است." + Environment.NewLine + "یک حساب نهایی انتخاب کنید و دوباره ثبت نمایید.");
                return;
            }

            // Text that parses to the fallback 0, or any non-positive value, is rejected with a
            // field error on the amount box.
            var amount = FormKit.ParseUserDecimal(_txtAmount.Text, 0);
            if (amount <= 0)
            {
                FormKit.SetFieldError(_txtAmount, "مبلغ باید بزرگ‌تر از صفر باشد.");
                FormKit.FocusField(_txtAmount);
                return;
            }

            // A missing paying account marks the picker and moves focus into it.
            var cashBoxId = _cashPicker.SelectedAccountId;
            if (cashBoxId <= 0)
            {
                FormKit.SetFieldError(_cashPicker, "صندوق یا حساب بانکی پرداخت باید انتخاب شود.");
                _cashPicker.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                return;
            }

            // The flag is cleared in finally, so an exception thrown out of SaveCore cannot
            // leave the form unable to save.
            _saving = true;
            try
            {
                SaveCore(amount, cashBoxId, false, printAfter, shareAfter);
            }
            finally
            {
                _saving = false;
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread and blocks on the service
        /// task. It validates nothing itself, so SaveAndMaybePrint must have checked permissions,
        /// account, amount and cash box first. The tracker is reset only at the end of the success
        /// path. Every early return leaves unsaved changes marked dirty, and TrySave relies on
        /// that.
        /// </summary>
        private void SaveCore(decimal amount, int cashBoxId, bool overrideAccepted, bool printAfter, bool shareAfter)
        {
            // Captured at entry, so messages and the final new-or-edit branch use the mode the
            // save started in, including on the PIN retry.
            var wasEdit = _editingSanadId > 0;
            var draft = BuildDraft(amount, cashBoxId, overrideAccepted);

            MultiVoucherSaveResult result;
            try
            {
                // Blocks on the service. Any exception is logged and shown as a friendly message,
                // and the method returns with the form still dirty.
                result = _service.SaveAsync(draft, System.Threading.CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, ThisForm, ThisForm, null,
                    "Save/edit ExpenseEntry", null, null, null, DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, wasEdit ? DocumentTypeTitle : DocumentTypeTitle,
                    DaqiqErrorHandling.ToUserFriendlyMessage(ex, "ذخیره سند صرف ممکن نشد. اطلاعات ثبت نشده است.",
                        DaqiqErrorCategory.Posting),
                    "",
                    ex);
                return;
            }

            if (result == null)
            {
                DaqiqDialogs.Error(this, DocumentTypeTitle,
                    "ثبت کامل انجام نشد و سند ناقص روی ردیفِ مبنا باقی نمانده است.", "جزئیات فنی ذخیره شد.");
                return;
            }

            // When the service asks for negative-cash approval, a supervisor PIN is required. A
            // successful PIN repeats the whole save once with the override flag; if the overridden
            // save still asks, the details are shown and the method stops, so the recursion never
            // goes deeper than two calls.
            if (result.RequiresNegativeCashApproval)
            {
                if (overrideAccepted)
                {
                    DaqiqDialogs.Warn(this, "کنترل نقد",
                        result.NegativeCashDetails);
                    return;
                }

                // A refused, cancelled or invalid PIN stops the save and shows the cash details
                // with a note that nothing was recorded.
                if (!RalveDor.AppForms.UserAndLogin.FrmSupervisorPin.Require(
                        "کنترل نقد" + System.Environment.NewLine + result.NegativeCashDetails,
                        _owner))
                {
                    DaqiqDialogs.Warn(this, "کنترل نقد",
                        result.NegativeCashDetails
                        + System.Environment.NewLine + System.Environment.NewLine + "PIN مدیر غیرفعال، انصراف یا نامعتبر بود؛ ثبت انجام نشد.");
                    return;
                }

                SaveCore(amount, cashBoxId, true, printAfter, shareAfter);
                return;
            }

            // A result that neither succeeded nor needs approval shows the service's UserMessage,
            // or a generic message when that is empty.
            if (!result.Succeeded)
            {
                DaqiqDialogs.Warn(this, wasEdit ? DocumentTypeTitle : DocumentTypeTitle,
                    string.IsNullOrWhiteSpace(result.UserMessage)
                        ? "ثبت سند کامل نشد، و تغییرات نیاز به بررسی دارند."
                        : result.UserMessage);
                return;
            }

            // Only a first save links pending attachments; edits attach by id through
            // OnAttachments.
            if (!wasEdit)
                LinkPendingAttachments(result.SanadId);

            // The new code and version stamp are kept, so a later edit-save or reprint uses them.
            _loadedCode = result.Code;
            _loadedVersionStamp = result.VersionStamp;

            // The summary names the category when there is one, otherwise the account name.
            var accountDisplay = _category != null ? _category.Name : _resolved.AccountName;
            var savedCode = result.Code ?? string.Empty;
            // Printing and sharing run before the success alert and before the form resets, using
            // the draft's values instead of the form's.
            if (printAfter)
                PrintCore(result.SanadId, savedCode, draft.Date,
                    _resolved.Display,
                    draft.Notes,
                    amount,
                    draft.ExternalDocumentNo, CurrentCashBoxDisplay());

            if (shareAfter)
            {
                ShareCore(savedCode, draft.Date, _resolved.AccountId, _resolved.Display, draft.Notes,
                    amount,
                    draft.ExternalDocumentNo, CurrentCashBoxDisplay());
            }

            DaqiqDialogs.ShowAlert(this, (wasEdit ? "تغییرات سند «" : "سند «") + accountDisplay + "» با مبلغ " + DaqiqFormats.FormatMoney(amount, 2) + " به شماره سند " + savedCode, true);
            _lastSavedLine.Text = (wasEdit ? "ویرایش شد: " : "آخرین سند ثبت‌شده: ")
                + accountDisplay + Localization2.UiStrings.ArabicWordsSeparator() + DaqiqFormats.FormatMoney(amount, 2) + " به شماره سند " + savedCode
                + Localization2.UiStrings.ArabicWordsSeparator() + DaqiqFormats.FormatDate(draft.Date) + "  ·  " + _resolved.Display;
            _lastSavedLine.Visibility = Visibility.Visible;
            // Remembers this paying account under the per-user key, so LoadDefaultCash picks it
            // first next time.
            SaveUserPreference(LastCashBoxPreferenceKey, cashBoxId.ToString(CultureInfo.InvariantCulture));

            // The tracker is reset only here, on the success path.
            _tracker.Reset();

            // An edit stays open with its refreshed code; a new document is cleared but keeps the
            // date, category and resolved account for fast repeated entry.
            if (wasEdit)
            {
                RefreshTitleAndState();
            }
            else
            {
                ResetForm(true);
            }
            // Refreshes the day list so the saved or edited voucher appears with its new values.
            ReloadToday();
        }

        /// <summary>
        /// Maps the form to a type 1, single-line draft in the base currency at rate 1. The same
        /// note text goes to the header and the line, and the code, version stamp and entry source
        /// are carried over only when editing.
        /// </summary>
        private MultiVoucherDraft BuildDraft(decimal amount, int cashBoxId, bool overrideAccepted)
        {
            var wasEdit = _editingSanadId > 0;
            // The cost-center scope may replace the combo's value; a null selection converts to 0,
            // and 0 becomes a null center.
            var centerId = DaqiqCostCenterScope.Enforce(Convert.ToInt32(_cboCenter.SelectedValue ?? 0), ThisForm);
            var party = (_txtParty.Text ?? string.Empty).Trim();
            var notesText = (_txtNotes.Text ?? string.Empty).Trim();
            // An empty description falls back to the category name, then the account name, then
            // the literal expense word.
            if (notesText.Length == 0)
                notesText = _category != null ? _category.Name : (_resolved.AccountName ?? "مصروف");
            // The party is appended with the separator, for example description "Taxi" and party
            // "Depot" give "Taxi", the separator, then "Depot"; an empty party leaves the
            // description alone.
            var note = party.Length > 0 ? notesText + Localization2.UiStrings.PayTypeSeparator() + party : notesText;

            return new MultiVoucherDraft
            {
                SanadId = _editingSanadId,
                Code = wasEdit ? _loadedCode : null,
                ExternalDocumentNo = (_txtDocNo.Text ?? string.Empty).Trim(),
                Date = (_dtDate.SelectedDate ?? DaqiqFiscalYearContext.GetDefaultDocumentDate()).Date,
                Type = 1,
                CashBoxId = cashBoxId,
                CurrencyId = _baseCurrencyId,
                BaseCurrencyId = _baseCurrencyId,
                ExchangeRate = 1m,
                ExchangeRateId = null,
                RateSource = AppServiceConstants.DocumentRateSource.BaseConstant,
                HeaderCostCenterId = centerId > 0 ? (int?)centerId : null,
                Notes = note,
                AllowNegativeCashOverride = overrideAccepted,
                EntrySource = wasEdit && !string.IsNullOrWhiteSpace(_loadedEntrySource) ? _loadedEntrySource : ThisForm,
                VersionStamp = wasEdit ? _loadedVersionStamp : null,
                Lines = new List<MultiVoucherLineDraft>
                {
                    new MultiVoucherLineDraft
                    {
                        // The single line carries the resolved debit account and the full amount,
                        // with the same center and note as the header.
                        LineNumber = 1,
                        AccountId = _resolved.AccountId,
                        AccountCode = _resolved.AccountCode,
                        AccountName = _resolved.AccountName,
                        Amount = amount,
                        CostCenterId = centerId > 0 ? (int?)centerId : null,
                        Notes = note
                    }
                }
            };
        }

        /// <summary>
        /// Returns the selected cash row's Display text added by AddDisplayColumn, or an empty
        /// string when there is no picker, no row, no table or no such column.
        /// </summary>
        private string CurrentCashBoxDisplay()
        {
            var row = _cashPicker == null ? null : _cashPicker.SelectedRow;
            if (row == null || row.Row == null || row.Row.Table == null || !row.Row.Table.Columns.Contains("Display"))
                return string.Empty;
            return Convert.ToString(row["Display"]) ?? string.Empty;
        }

        /// <summary>
        /// Builds a single-voucher DevExpress report from the given values, labels the amount as a
        /// debit, and applies the chosen paper size and printer profile. The caller owns the report
        /// and disposes it.
        /// </summary>
        private DevExpress.XtraReports.UI.XtraReport CreateExpenseReport(
            string code,
            DateTime voucherDate,
            string accountDisplay,
            string notes,
            decimal amount,
            string externalDocNo,
            string cashBoxDisplay,
            SanadPrintSelection selection)
        {
            // The currency name comes from the default currency formatter.
            var currencyName = global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
            var report = SanadPrintService.CreateSingleVoucherReport(
                selection.Template,
                voucherDate.Date,
                code ?? string.Empty,
                accountDisplay ?? string.Empty,
                notes ?? string.Empty,
                "بدهکار",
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
            SanadPrintService.ApplyPrinterProfile(report, selection.PaperSize);
            return report;
        }

        /// <summary>
        /// Asks for print options, stamps the code and, when positive, the voucher id onto the
        /// selection, then prints or previews a report that is disposed right after. Cancelling the
        /// options does nothing; any failure is logged and reported.
        /// </summary>
        private void PrintCore(
            int sanadHeadId,
            string code,
            DateTime voucherDate,
            string accountDisplay,
            string notes,
            decimal amount,
            string externalDocNo,
            string cashBoxDisplay)
        {
            try
            {
                // Holding Control while starting the print is passed on, so the selection dialog
                // can change how it resolves options.
                var selection = SanadPrintService.ResolvePrintSelection(_owner, DaqiqDocumentPrintSettings.IsControlHeld());
                if (selection == null || selection.IsCancelled) return;
                selection.SanadCode = code;
                if (sanadHeadId > 0) selection.SanadHeadId = sanadHeadId;

                using (var report = CreateExpenseReport(
                    code, voucherDate, accountDisplay, notes, amount, externalDocNo,
                    cashBoxDisplay, selection))
                {
                    SanadPrintService.PrintOrPreview(report, selection);
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, ThisForm, ThisForm, null, "Expense document printing", null, null, null, DaqiqErrorSeverity.Error);
                // The error text says the voucher was saved. The same path is used for reprints,
                // so the message appears there as well.
                DaqiqDialogs.ErrorFromException(this, DocumentTypeTitle + " چاپ",
                    "سند ثبت شده است، اما آماده‌سازی چاپ با خطا رو‌به‌رو شد.", null, ex);
            }
        }

        /// <summary>
        /// Reprints the open voucher from the form's fields. It requires a saved code and CanPrint,
        /// and a clean tracker, so the printout matches what was stored.
        /// </summary>
        private void OnPrintSaved(object sender, RoutedEventArgs e)
        {
            if (_editingSanadId <= 0 || string.IsNullOrWhiteSpace(_loadedCode))
            {
                DaqiqDialogs.Warn(this, DocumentTypeTitle + " چاپ", "ابتدا سند را ثبت یا انتخاب کنید.");
                return;
            }
            if (_pr == null || !_pr.CanPrint)
            {
                DaqiqDialogs.Warn(this, "چاپ سند", "کاربر جاری اجازه چاپ درون همین روال را ندارد.");
                return;
            }
            if (_tracker.IsDirty)
            {
                DaqiqDialogs.Warn(this,
                    "تغییرات ذخیره‌نشده",
                    "تغییرات فعلی هنوز ذخیره نشده‌اند." + Environment.NewLine +
                    "برای چاپ، ابتدا همین فرم را با اخذ سند یا ثبت ویرایش ذخیره کنید.");
                return;
            }

            // Rebuilds the note as BuildDraft does, but without the category or account fallback
            // for an empty description.
            var amount = FormKit.ParseUserDecimal(_txtAmount.Text, 0);
            var party = (_txtParty.Text ?? string.Empty).Trim();
            var noteText = (_txtNotes.Text ?? string.Empty).Trim();
            var note = party.Length > 0 ? noteText + Localization2.UiStrings.PayTypeSeparator() + party : noteText;

            PrintCore(
                _editingSanadId,
                _loadedCode, (_dtDate.SelectedDate ?? DaqiqFiscalYearContext.GetDefaultDocumentDate()).Date,
                _resolved != null ? _resolved.Display : string.Empty,
                note,
                amount,
                (_txtDocNo.Text ?? string.Empty).Trim(), CurrentCashBoxDisplay());
        }

        /// <summary>
        /// Asks for print options and hands the share service a request whose PDF is produced on
        /// demand. The result summary is shown as information when nothing failed, as a warning
        /// otherwise. Cancellation, whether from the options or from an OperationCanceledException,
        /// ends silently.
        /// </summary>
        private void ShareCore(
            string code,
            DateTime voucherDate,
            int accountId,
            string accountDisplay,
            string notes,
            decimal amount,
            string externalDocNo,
            string cashBoxDisplay)
        {
            // Checks CanPrint again, because sharing is reached from SaveCore after the save has
            // already gone through.
            if (_pr == null || !_pr.CanPrint)
            {
                DaqiqDialogs.Warn(this, "ارسال سند", "کاربر جاری اجازه ارسال/PDF سند را ندارد.");
                return;
            }

            try
            {
                var selection = SanadPrintService.ResolvePrintSelection(_owner, DaqiqDocumentPrintSettings.IsControlHeld());
                if (selection == null || selection.IsCancelled) return;
                code = code ?? string.Empty;

                // The file base name uses the code, or "NoCode" when it is blank, and the message
                // date uses the invariant culture's yyyy/MM/dd format.
                var request = new RalveDor.AppClasses.Sharing.MelroliaDocumentShareRequest
                {
                    Title = "سند صرف مصروف " + code,
                    AccountId = accountId,
                    AccountNameHint = accountDisplay,
                    Message = "سند صرف مصروف " + code + " مورخ " + voucherDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + " برای ارسال آماده است.",
                    FileBaseName = "ExpenseVoucher_" + (string.IsNullOrWhiteSpace(code) ? "NoCode" : code),
                    ExportPdf = path =>
                    {
                        // Each export builds a fresh report and disposes it after writing. A null
                        // report reports failure, and success is judged by whether the file now
                        // exists at the given path.
                        using (var report = CreateExpenseReport(
                            code, voucherDate, accountDisplay, notes, amount, externalDocNo,
                            cashBoxDisplay, selection))
                        {
                            if (report == null)
                                return false;
                            global::App.PaperSizeHelper.ApplyPaperGuards(report, selection.PaperSize);
                            report.ExportToPdf(path);
                        }
                        return File.Exists(path);
                    }
                };

                var result = RalveDor.AppClasses.Sharing.MelroliaDocumentShareService.Share(_owner, request);
                if (result.Cancelled) return;
                if (result.FailedCount == 0)
                    DaqiqDialogs.Info(this, "ارسال سند", result.Summarize());
                else
                    DaqiqDialogs.Warn(this, "ارسال سند", result.Summarize());
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, ThisForm, ThisForm, null, "Expense document sharing", null, null, null, DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, "ارسال سند", "آماده‌سازی PDF سند با خطا مواجه شد.", null, ex);
            }
        }

        /// <summary>
        /// Binds attachments added under the pending token to the newly saved voucher. It does
        /// nothing without a positive id or a token, and a failure is logged and reported while the
        /// saved voucher stays as it is.
        /// </summary>
        private void LinkPendingAttachments(int sanadId)
        {
            if (sanadId <= 0 || string.IsNullOrWhiteSpace(_pendingAttachToken)) return;
            try
            {
                _attachments.LinkPendingAttachmentsIfNeeded(ThisForm, LedgerEntrySources.FrmExpenseEntry,
                    sanadId, _pendingAttachToken, global::App.AppSettings2.Default.CurrentUserID);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, ThisForm, ThisForm, null,
                    "LinkPendingAttachments", null, ThisForm, Convert.ToString(sanadId), DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, "پیوست سند",
                    "سند ثبت شده، اما ارتباط پیوست(های) توسط این فرم انجام نشد." + Environment.NewLine +
                    "در صورت نیاز پیوست را دستی اضافه کنید.", "", ex);
            }
        }

        /// <summary>
        /// Reloads the list for the picker's date, or the default date if none is selected. It
        /// refills the bound collection, updates the title, pills and summary text, and shows
        /// either the grid or the empty state.
        /// </summary>
        private void ReloadToday()
        {
            try
            {
                var date = _dtDate != null && _dtDate.SelectedDate.HasValue
                    ? _dtDate.SelectedDate.Value.Date
                    : DaqiqFiscalYearContext.GetDefaultDocumentDate();
                var rows = ExpenseDayQuery.Load(_db, date);
                // Clearing and refilling the same collection keeps the grid's ItemsSource binding.
                _todayRows.Clear();
                foreach (var row in rows)
                    _todayRows.Add(row);

                // The title says "today" only when the date equals the machine date; otherwise it
                // shows the formatted date.
                if (_todayTitle != null)
                    _todayTitle.Text = date == DateTime.Today ? "مصروف‌های امروز" : "مصروف‌های " + DaqiqFormats.FormatDate(date);

                // The same sum feeds the pill and the header text; with no rows the header text is
                // blank and the pill reads zero.
                var total = rows.Sum(r => r.Amount);
                if (_todayCountPill != null)
                    _todayCountPill.Text = rows.Count.ToString(CultureInfo.InvariantCulture) + " مورد";
                if (_todayTotalPill != null)
                    _todayTotalPill.Text = DaqiqFormats.FormatMoney(total, 2);
                _todayTotal.Text = rows.Count == 0 ? string.Empty : ("تعداد: " + rows.Count.ToString() + " مورد — جمع: " + DaqiqFormats.FormatMoney(total, 2));

                var hasRows = rows.Count > 0;
                _todayGrid.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
                _todayEmpty.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                // On failure the list is logged and emptied, and the pills return to their zero
                // texts, so totals from an earlier date are not left on screen.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, ThisForm, ThisForm, null, "Reload expenses of day", null, null, null, DaqiqErrorSeverity.Error);
                _todayRows.Clear();
                if (_todayCountPill != null)
                    _todayCountPill.Text = "۰ مورد";
                if (_todayTotalPill != null)
                    _todayTotalPill.Text = "۰٫۰۰";
                _todayTotal.Text = string.Empty;
                _todayGrid.Visibility = Visibility.Collapsed;
                _todayEmpty.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Null when the grid is not built or no ExpenseDayRow is selected.
        /// </summary>
        private ExpenseDayRow SelectedExpense => _todayGrid == null ? null : _todayGrid.SelectedItem as ExpenseDayRow;

        /// <summary>
        /// Loads the selected row into this form for editing after confirming that unsaved changes
        /// may be discarded.
        /// </summary>
        private void OnLoadSelectedExpense()
        {
            var row = SelectedExpense;
            if (row == null)
            {
                DaqiqDialogs.Warn(this, "مصروف‌های امروز", "برای باز کردن سند، ابتدا یک ردیف از جدول «مصروف‌های امروز» را انتخاب کنید.");
                return;
            }

            if (!_tracker.ConfirmDiscard(this))
                return;

            LoadVoucherForEdit(row.SanadId);
        }

        /// <summary>
        /// Reprints a day-list row from the row's own values, without touching or checking the
        /// form. The external document number is passed empty because the row carries none.
        /// </summary>
        private void OnPrintSelectedExpense()
        {
            var row = SelectedExpense;
            if (row == null)
            {
                DaqiqDialogs.Warn(this, "مصروف‌های امروز", "برای چاپ، ابتدا یک سند از جدول «مصروف‌های امروز» را انتخاب کنید.");
                return;
            }
            if (_pr == null || !_pr.CanPrint)
            {
                DaqiqDialogs.Warn(this, "چاپ سند", "کاربر جاری اجازه چاپ درون همین روال را ندارد.");
                return;
            }

            // Shows "code, separator, name" when the row has an account code, otherwise the
            // account name, or the category name when that is null.
            var accountDisplay =
                !string.IsNullOrWhiteSpace(row.AccountCode)
                    ? row.AccountCode + Localization2.UiStrings.PayTypeSeparator() + row.AccountName
                    : (row.AccountName ?? row.CategoryName);

            PrintCore(
                row.SanadId,
                row.Code,
                row.Date,
                accountDisplay,
                row.Notes,
                row.Amount,
                string.Empty, row.CashBoxName);
        }

        /// <summary>
        /// Opens the selected voucher in the separate quick voucher host as type 1, and refreshes
        /// the day list when that window closes.
        /// </summary>
        private void OnOpenSelectedExpense()
        {
            var row = SelectedExpense;
            if (row == null)
            {
                DaqiqDialogs.Warn(this, "مصروف‌های امروز", "برای باز کردن سند، ابتدا یک ردیف از جدول «مصروف‌های امروز» را انتخاب کنید.");
                return;
            }

            try
            {
                var host = new RalveDor.AppForms.Sanadat.FrmSanadQuickWpfHost
                {
                    DefaultSanadType = 1,
                    SanadId = row.SanadId
                };
                // Reloading on close picks up any change made in the other window.
                host.FormClosed += OnQuickHostClosed;
                var ownerForm = _owner as System.Windows.Forms.Form;
                // Matches the owner's placement: the same MDI parent when the owner is an MDI
                // child, an owned window for a live standalone form, otherwise a free window.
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
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, ThisForm, ThisForm, null, "Open expense voucher in quick voucher form", null, null, null, DaqiqErrorSeverity.Error);
            }
        }

        private void OnQuickHostClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            ReloadToday();
        }

        /// <summary>
        /// Deletes a day-list row after checking CanDelete and asking for confirmation. No lock
        /// check is made here; DeleteCore and the service handle the outcome.
        /// </summary>
        private void OnDeleteSelectedExpense()
        {
            var row = SelectedExpense;
            if (row == null)
            {
                DaqiqDialogs.Warn(this, "مصروف‌های امروز", "برای حذف، ابتدا یک سند را از جدول «مصروف‌های امروز» انتخاب کنید.");
                return;
            }
            if (_pr == null || !_pr.CanDelete)
            {
                DaqiqDialogs.Warn(this, "دسترسی محدود",
                    "کاربر جاری اجازه حذف سند این فرم را ندارد." + Environment.NewLine + PermissionAdminHint);
                return;
            }

            if (!DaqiqDialogs.Confirm(this, "حذف سند",
                "مصروف «" + row.CategoryName + "» به مبلغ " + DaqiqFormats.FormatMoney(row.Amount, 2) + " به شماره سند " + row.Code + " حذف منطقی شود؟",
                "حذف سند", "انصراف", false, true))
                return;

            DeleteCore(row.SanadId, row.Code);
        }

        /// <summary>
        /// Deletes the open voucher. It stops with the lock reason when the voucher is locked, then
        /// checks CanDelete, then asks for confirmation.
        /// </summary>
        private void OnDeleteCurrent()
        {
            if (_editingSanadId <= 0) return;
            if (_documentLocked)
            {
                DaqiqDialogs.Warn(this, "حذف سند", _readOnlyReason);
                return;
            }
            if (_pr == null || !_pr.CanDelete)
            {
                DaqiqDialogs.Warn(this, "دسترسی محدود",
                    "کاربر جاری اجازه حذف سند این فرم را ندارد." + Environment.NewLine + PermissionAdminHint);
                return;
            }

            // Uses the loaded code, or "#" plus the id when there is none, both in the prompt and
            // in the success message.
            var label = _loadedCode ?? ("کد #" + _editingSanadId.ToString(CultureInfo.InvariantCulture));
            if (!DaqiqDialogs.Confirm(this, "حذف سند مصروف",
                "سند «" + label + "» حذف منطقی شود؟",
                "حذف سند", "انصراف", false, true))
                return;

            DeleteCore(_editingSanadId, label);
        }

        /// <summary>
        /// Deletes through the service, blocking the UI thread. On failure the error is shown and
        /// the form is left unchanged; on success the form resets only if the deleted voucher is
        /// the one open, and the day list is reloaded.
        /// </summary>
        private void DeleteCore(int sanadHeadId, string label)
        {
            try
            {
                _service.DeleteAsync(sanadHeadId, System.Threading.CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, ThisForm, ThisForm, null, "Delete expense voucher", null, null, null, DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, "حذف سند",
                    DaqiqErrorHandling.ToUserFriendlyMessage(ex, "حذف سند با خطا مواجه شد. وضعیت فعلی بدون تغییر باقی مانده است.", DaqiqErrorCategory.Posting),
                    "حذف سند", ex);
                return;
            }

            DaqiqDialogs.ShowAlert(this, "سند «" + (label ?? string.Empty) + "» با موفقیت حذف منطقی شد.", true);
            if (_editingSanadId == sanadHeadId)
                ResetForm(false);
            ReloadToday();
        }

        /// <summary>
        /// Clears to a new document. With keepDate false, everything is cleared and the date
        /// returns to the default. With keepDate true (after a new save) the date, category,
        /// resolved account and tile highlight are kept, and the description is prefilled with the
        /// category name.
        /// </summary>
        private void ResetForm(bool keepDate = false)
        {
            ClearLoadedState();
            ApplyEditMode(true);

            _txtAmount.Text = string.Empty;
            _txtDocNo.Text = string.Empty;
            _txtParty.Text = string.Empty;
            // The description is prefilled only on the keepDate path and only when a category is
            // kept.
            _txtNotes.Text = keepDate && _category != null ? _category.Name : string.Empty;
            if (!keepDate)
                _dtDate.SelectedDate = DaqiqFiscalYearContext.GetDefaultDocumentDate();
            // Each reset creates a new token, so attachments added for the next document are not
            // linked to the previous one.
            _pendingAttachToken = Guid.NewGuid().ToString("N");

            // The default cash box is chosen again; after a save this picks the account just used,
            // because SaveCore stored it first.
            LoadDefaultCash();
            if (!keepDate)
            {
                _category = null;
                _resolved = new ExpenseAccountResolution();
                foreach (var tile in _tiles)
                {
                    tile.Value.Background = Brushes.White;
                    tile.Value.BorderBrush = FormKit.LineBrush();
                    tile.Value.BorderThickness = new Thickness(1);
                }
            }
            // Refreshed after the category reset, so the account line matches the cleared or kept
            // state.
            RefreshAccountLine();

            FormKit.ClearFieldError(_txtAmount);
            FormKit.ClearFieldError(_cashPicker);
            // Title and buttons are recomputed for new-document mode, then the tracker is reset so
            // the programmatic clearing is not counted as a change.
            RefreshTitleAndState();
            _tracker.Reset();
            FormKit.FocusField(_txtAmount);
        }

        /// <summary>
        /// Also used by the F2 key and the edit banner's button. It confirms discarding changes,
        /// fully resets the form and hides the last-saved line.
        /// </summary>
        private void OnFormNew(object sender, RoutedEventArgs e)
        {
            if (!_tracker.ConfirmDiscard(this))
                return;

            ResetForm(false);
            if (_lastSavedLine != null)
                _lastSavedLine.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the attachment dialog modally over the owner. A saved voucher is identified by its
        /// id; a new document by its pending token, created here if it is missing. The user's view,
        /// add, edit and delete flags and the lock flag are passed on.
        /// </summary>
        private void OnAttachments(object sender, RoutedEventArgs e)
        {
            try
            {
                // A token is needed only for a new document; an open voucher attaches by id.
                if (_editingSanadId <= 0 && string.IsNullOrWhiteSpace(_pendingAttachToken))
                    _pendingAttachToken = Guid.NewGuid().ToString("N");

                var context = new DocumentAttachmentContext
                {
                    SourceModule = ThisForm,
                    SourceDocType = LedgerEntrySources.FrmExpenseEntry,
                    SourceDocID = _editingSanadId > 0 ? _editingSanadId : 0,
                    PendingToken = _editingSanadId > 0 ? null : _pendingAttachToken,
                    DocumentTitle = "سند صرف مصروف" + (_category != null ? Localization2.UiStrings.PayTypeSeparator() + _category.Name : string.Empty),
                    DocumentCode = _editingSanadId <= 0 ? "ثبت جدید" : (_loadedCode ?? "بدون کد"),
                    DocumentDate = _dtDate.SelectedDate,
                    DocumentNotes = string.IsNullOrWhiteSpace(_txtNotes.Text) ? null : _txtNotes.Text.Trim(),
                    CurrentUserID = global::App.AppSettings2.Default.CurrentUserID,
                    IsLocked = _editingSanadId > 0 && _documentLocked,
                    CanView = _pr != null && _pr.CanView,
                    CanAdd = _pr != null && _pr.CanAdd,
                    CanEdit = _pr != null && _pr.CanEdit,
                    CanDelete = _pr != null && _pr.CanDelete
                };
                // The dialog is disposed when it closes.
                using (var entryForm = new RalveDor.AppForms.Attachments.FrmDocumentAttachments(context))
                    entryForm.ShowDialog(_owner);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, ThisForm, ThisForm, null, "Open expense attachments form", null, null, null, DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, "اسناد ضمیمه", "باز کردن فرم ضمائم با خطا مواجه شد.", null, ex);
            }
        }

        /// <summary>
        /// Does nothing when the owner is not a WinForms Form.
        /// </summary>
        private void OnCloseForm(object sender, RoutedEventArgs e)
        {
            var form = _owner as System.Windows.Forms.Form;
            if (form != null)
                form.Close();
        }

        /// <summary>
        /// Opens the document print settings dialog for the Sanad print scope over the owner.
        /// </summary>
        private void OnPrintSettingsRequested(object sender, RoutedEventArgs e)
        {
            RalveDor.AppForms.Settings.FrmDocumentPrintSettings.Show(_owner, DaqiqPrintScope.Sanad);
        }

        /// <summary>
        /// Preferences are best effort: a failure while storing is swallowed so saving or choosing
        /// an account never fails because of it.
        /// </summary>
        private void SaveUserPreference(string key, string value)
        {
            try
            {
                RalveDor.Classes.UserDocumentPrintPreferenceStore.Set(key, value);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Handles the form keys before child controls: F2 new document, F3 save, F5 save and
        /// print, Escape close, Ctrl+Q help. Each marks the key handled so the focused control does
        /// not also act on it.
        /// </summary>
        private void OnControlKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                OnFormNew(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.F3)
            {
                SaveAndMaybePrint(printAfter: false, shareAfter: false);
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                SaveAndMaybePrint(printAfter: true, shareAfter: false);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                OnCloseForm(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Q && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                OnTodayHelp();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Toggles the account picker card. When opening it, the caption invites a direct one-time
        /// choice and the current resolved account is preselected when there is one.
        /// </summary>
        private void OnToggleAccountPicker(object sender, RoutedEventArgs e)
        {
            if (_accountPickerHost.Visibility == Visibility.Visible)
            {
                _accountPickerHost.Visibility = Visibility.Collapsed;
                return;
            }

            _accountPickerCaption.Text = "حساب مصروف موردنظر را به‌طور مستقیم انتخاب کنید (فقط این بار):";
            _accountPickerCaption.Foreground = FormKit.PrimaryBrush();
            _accountPickerHost.Visibility = Visibility.Visible;
            if (_resolved != null && _resolved.AccountId > 0)
                _accountPicker.SetSelectedById(_resolved.AccountId);
        }

        /// <summary>
        /// Any date change, by the user or by code, reloads the day list for the new date.
        /// </summary>
        private void OnDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ReloadToday();
        }

        /// <summary>
        /// Adapts the button's routed Click event to the parameterless delete method.
        /// </summary>
        private void OnDeleteCurrent(object sender, RoutedEventArgs e)
        {
            OnDeleteCurrent();
        }

        private void OnRefreshToday(object sender, RoutedEventArgs e)
        {
            ReloadToday();
        }

        /// <summary>
        /// Only the left button loads; other buttons pass through.
        /// </summary>
        private void OnTodayGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                OnLoadSelectedExpense();
        }

        /// <summary>
        /// Shows a fixed help text about categories, custom accounts and posting.
        /// </summary>
        private void OnTodayHelp()
        {
            DaqiqDialogs.Info(this,
                "راهنمای فرم صرف مصروف",
                "این فرم فقط دسته‌های استاندارد هزینه و حساب نهایی تثبیت‌شده را مستقیماً ثبت می‌کند." + Environment.NewLine +
                Environment.NewLine +
                "برای مصارف جاری، حقوق و اجرت، اجاره، حمل و نقل، نگهداری و تعمیرات و ایاب‌ذهاب حساب قبل از امضا یا پایان می‌پذیرد." + Environment.NewLine +
                Environment.NewLine +
                "برای هزینه‌های دیگر و هر دسته بدون سرفصل تثبیت‌شده، قبل از ثبت یک حساب هزینه‌ای نهایی را انتخاب کنید؛ انتخاب کاربر فقط برای همان ثبت به کار می‌رود و فایل ساختار حساب تغییر نمی‌کند." + Environment.NewLine +
                Environment.NewLine +
                "این سند ستون‌رفتنی است و به واحد پول پایه، T1/T2 و گردشکار رزرو/انتشار/بطلان/معکوس متصل می‌شود. هیچ حساب، عدد یا کنترل مالی جعلی اضافه نشده است.");
        }

        /// <summary>
        /// Combo item for cost centers. Value is matched by SelectedValuePath and by the scope
        /// selector, and Value 0 means no center.
        /// </summary>
        private sealed class CostCenterItem
        {
            public int Value { get; set; }
            public string Text { get; set; }

            /// <summary>
            /// Returns Text, which the ComboBox uses as display text when no DisplayMemberPath
            /// binding supplies one.
            /// </summary>
            public override string ToString()
            {
                return Text;
            }
        }
    }
}
