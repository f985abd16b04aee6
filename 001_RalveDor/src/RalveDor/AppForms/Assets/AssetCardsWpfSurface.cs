/*
 * Builds a right-to-left WPF screen for fixed-asset cards with three parts: a sidebar form for one
 * card, a grid of all cards with summary totals, and an events tab for the selected asset.
 * Selecting a grid row loads that card through FixedAssetService into the form. Every edit
 * rebuilds a card from the controls and feeds a live depreciation preview computed by
 * DepreciationScheduleCalculator. Save, reactivate and clear-disposal all go through one persist
 * step that saves, reloads the grid and reselects the saved row. Shared flags such as _loadingCard
 * and _syncingLife stop change handlers from rewriting fields while code is filling them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Assets
{

    /// <summary>
    /// The constructor only builds controls and applies permissions; no data is read until
    /// InitializeSurface is called. That call ensures the schema, fills lookups, loads the grid and
    /// opens a blank card.
    /// </summary>
    public sealed class AssetCardsWpfSurface : System.Windows.Controls.UserControl
    {
        #region Fields

        /// <summary>
        /// These method codes are the Code values in the method combo, in positions 0, 1 and 2.
        /// Every loader maps a card's DepreciationMethod back to those numbers through
        /// SelectedValue, and BuildFormCard falls back to straight line when no item is selected.
        /// </summary>
        private const string DepreciationMethodStraightLine = "StraightLine";
        private const string DepreciationMethodDecliningBalance = "DecliningBalance";
        private const string DepreciationMethodUnitsOfProduction = "UnitsOfProduction";

        /// <summary>
        /// The user id is passed to each save, delete, capitalization post and quick dialog.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// The two permission flags only enable buttons or show actions, and some handlers check
        /// _canWrite again. _confirm may be null; in that case every guarded action goes ahead
        /// without asking.
        /// </summary>
        private readonly bool _canWrite;
        private readonly bool _canDelete;
        private readonly Func<string, string, bool> _confirm;
        /// <summary>
        /// The sidebar card is attached to this tracker in BuildUi. Reset is called after each
        /// load, save or new card so that only later user edits count as unsaved. ConfirmDiscard is
        /// asked before starting a new card.
        /// </summary>
        private readonly DaqiqDirtyTracker _tracker = new DaqiqDirtyTracker("تغييرات غير محفوظة في بطاقة الأصل. اضغط «حفظ» قبل الانتقال، وإلا ستفقد التعديلات.");

        public DaqiqDirtyTracker Tracker { get { return _tracker; } }

        /// <summary>
        /// The services are created once per surface and reused for every load and save. _lookups
        /// supplies the account and cost-center lists, _events supplies the history grid, and
        /// _capitalization handles purchase-entry candidates and capitalization posts.
        /// </summary>
        private readonly FixedAssetService _service = new FixedAssetService(null);
        private readonly AssetClassService _classService = new AssetClassService(null);
        private readonly AssetEventService _events = new AssetEventService();
        private readonly AssetCapitalizationService _capitalization = new AssetCapitalizationService();
        private readonly PostingAccountSettingsService _lookups = new PostingAccountSettingsService();
        /// <summary>
        /// The toast root is placed in the bottom row of the layout by BuildUi. Both the success
        /// and the failure messages of this screen go through it.
        /// </summary>
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        // الشريط الجانبي
        private TextBox _txtSearch;
        private DataGrid _grid;
        private DataGrid _gridEvents;
        /// <summary>
        /// _cards is the table bound to the cards grid. LoadCards adds display-only columns to it,
        /// and ApplyFilter and RestoreCard work on its DefaultView.
        /// </summary>
        private DataTable _cards;

        private Button _btnTabCards;
        private Button _btnTabEvents;
        private Button _btnOpenEvents;

        private DockPanel _panelCards;
        private DockPanel _panelEvents;
        private TextBlock _lblEventsTitle;

        /// <summary>
        /// Summary tiles above the body. All of them are rewritten by each LoadCards pass from
        /// counts and totals taken from _cards.
        /// </summary>
        private TextBlock _statTotal;
        private TextBlock _statActive;
        private TextBlock _statCompleted;
        private TextBlock _statNetBook;
        private TextBlock _statAccumHint;

        // نموذج البطاقة
        private TextBox _txtCode;
        private TextBox _txtName;
        private TextBox _txtCost;
        private TextBox _txtResidual;
        private TextBox _txtLife;
        private TextBox _txtRate;
        private TextBox _txtOpeningAccum;
        private TextBox _txtNotes;
        private ComboBox _cmbClass;
        private ComboBox _cmbMethod;
        private CheckBox _chkDepreciable;
        private DatePicker _dtOpeningAsOf;
        private TextBox _txtSerial;
        private TextBox _txtLocation;
        private TextBox _txtCustodian;
        private Expander _expAccounts;

        private DaqiqAccountLookup _pickAsset;
        private DaqiqAccountLookup _pickAccum;
        private DaqiqAccountLookup _pickExpense;
        private ComboBox _cmbCostCenter;
        private DatePicker _dtAcq;
        private DatePicker _dtStart;
        private CheckBox _chkCustomStart;

        private TextBlock _txtMode;
        private TextBlock _lblInstallment;
        private TextBlock _lblOpeningRule;
        private TextBlock _lblState;
        private Border _openingRuleBar;

        private Button _btnSaveMain;
        private Button _btnCopy;
        private Button _btnDispose;
        private Button _btnReactivate;
        private Button _btnClearFlag;
        private Button _btnFromEntry;
        private Button _btnCapitalize;
        private Button _btnQuickNew;
        private Button _btnQuickImport;
        private Button _btnQuickInventory;
        private Button _btnQuickImprove;
        private Button _btnQuickTransfer;
        private Button _btnQuickPrintDoc;

        /// <summary>سحب من قيد شراء — يُطبَّق عند الحفظ: (RegHead، مورد).</summary>
        private int _pendingAcquisitionRegHeadID;
        /// <summary>
        /// This is the supplier account that goes with _pendingAcquisitionRegHeadID. BuildFormCard
        /// uses it only when the loaded card has none of its own, and PersistCard clears both
        /// values after a linking attempt.
        /// </summary>
        private int _pendingSupplierAccountID;
        /// <summary>
        /// PersistCard sets this when linking a purchase entry fails after a successful save.
        /// SaveCurrent reads it once, clears it, and shows an error dialog instead of the success
        /// toast.
        /// </summary>
        private string _lastLinkError;

        // الحالة
        private int _currentAssetId;
        /// <summary>
        /// A value of 0 in _currentAssetId means the form holds an unsaved card. _currentCard is
        /// null for new cards, copies and purchase prefills. _currentRow is the grid row, and it is
        /// the source of posted totals for the preview and the details document.
        /// </summary>
        private FixedAssetCard _currentCard;
        private DataRowView _currentRow;
        /// <summary>
        /// While this flag is true, the class, method and account handlers, the opening-date
        /// suggestion and the depreciable reset all do nothing. This keeps a card being loaded from
        /// triggering defaults or wiping fields.
        /// </summary>
        private bool _loadingCard;
        /// <summary>
        /// This flag breaks the loop between the life and rate boxes. Each one's TextChanged
        /// handler writes the other, so code that sets both raises this flag around the writes.
        /// </summary>
        private bool _syncingLife;
        /// <summary>
        /// The flag is true when, under declining balance, the rate was typed by the user or loaded
        /// from a stored rate. In that state, changing the life no longer overwrites the rate.
        /// RecomputeRateFromLife clears it.
        /// </summary>
        private bool _decliningRateTouched;
        /// <summary>
        /// Controls placed in _depreciationFields are enabled only while the card is depreciable,
        /// through ApplyDepreciationMode. Controls in _lockableFields are disabled together by
        /// SetCardFieldsLocked when a disposed card has a linked disposal entry.
        /// </summary>
        private readonly List<FrameworkElement> _depreciationFields = new List<FrameworkElement>();
        private readonly List<FrameworkElement> _lockableFields = new List<FrameworkElement>();

        /// <summary>تاريخ مجمع الإهلاك الافتتاحي المقترح من الكود.</summary>
        private bool _startSuggestedByCode;
        /// <summary>
        /// This flag is raised while code writes a suggested opening as-of date. The date handler
        /// then leaves _startSuggestedByCode set, so the date can be re-suggested later. A date the
        /// user picks clears the suggestion flag and is kept.
        /// </summary>
        private bool _settingStartByCode;

        #endregion

        /// <param name="canWrite">صلاحية التعديل</param>
        /// <param name="canDelete">صلاحية الحذف</param>
        /// <param name="confirm">نافذة تأكيد (title, message) — يعيد true للموافقة</param>
        public AssetCardsWpfSurface(int userId, bool canWrite, bool canDelete, Func<string, string, bool> confirm)
        {
            // The permissions must be stored before BuildUi runs, because building the top bar and
            // sidebar reads _canWrite and _canDelete to enable buttons.
            _userId = userId;
            _canWrite = canWrite;
            _canDelete = canDelete;
            _confirm = confirm;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            BuildUi();
        }

        public void InitializeSurface()
        {
            try
            {
                // The order matters here. The schema must exist before lookups and cards are read,
                // and NewCard needs the filled combos to select their 0 entries. The final Reset
                // discards any dirty state raised while the code filled the fields.
                _service.EnsureSchema();
                LoadLookups();
                LoadCards();
                NewCard();
                _tracker.Reset();
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر تهيئة بطاقات الأصول", "تعذر تهيئة بطاقات الأصول. أعد فتح الشاشة أو راجع اتصال قاعدة البيانات.");
            }
        }

        // ---------------------- Layout ----------------------

        private void BuildUi()
        {
            // The root has four rows: top bar, stats, a star-sized body, and the toast. The body
            // splits into a 450-pixel sidebar on the left of the flow and the grids filling the
            // rest.
            var root = new Grid { Background = FormKit.SoftBackgroundBrush() };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // شريط علوي
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // إحصائيات
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // رسائل

            root.Children.Add(BuildTopBar());

            var statsWrap = BuildStats();
            Grid.SetRow(statsWrap, 1);
            root.Children.Add(statsWrap);

            var body = new Grid { Margin = new Thickness(10, 10, 10, 0) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(450) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 2);
            root.Children.Add(body);

            // شريط جانبي (بطاقة)
            var sideCard = FormKit.Card(new Thickness(0), 16, BuildSidebar());
            sideCard.Margin = new Thickness(0, 0, 10, 0);
            // Only the sidebar form card is handed to the tracker. The grids beside it are not
            // attached here.
            _tracker.Attach(sideCard);
            Grid.SetColumn(sideCard, 0);
            body.Children.Add(sideCard);

            // القوائم
            var formCard = FormKit.Card(new Thickness(12), 16, BuildDetailsPanel());
            Grid.SetColumn(formCard, 1);
            body.Children.Add(formCard);

            Grid.SetRow(_toast.Root, 3);
            root.Children.Add(_toast.Root);

            Content = root;
        }

        private UIElement BuildTopBar()
        {
            var bar = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 9, 10, 9)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            var btnNew = FormKit.ActionButton("أصل جديد", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 132);
            _btnSaveMain = FormKit.ActionButton("حفظ البطاقة", FormKit.SuccessBrush(), System.Windows.Media.Brushes.White, 92);
            _btnCopy = FormKit.ActionButton("نسخة من المحدد", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 100);
            var btnDelete = FormKit.ActionButton("حذف البطاقة", System.Windows.Media.Brushes.White, FormKit.DangerBrush(), 88);
            var btnClose = FormKit.ActionButton("إغلاق", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 92);

            // Buttons without write rights stay visible but disabled. Delete depends on _canDelete
            // alone. The inventory and close buttons are not tied to any permission flag.
            btnNew.IsEnabled = _canWrite;
            _btnSaveMain.IsEnabled = _canWrite;
            _btnCopy.IsEnabled = _canWrite;
            btnDelete.IsEnabled = _canDelete;

            _btnCopy.ToolTip = "انسخ بيانات الأصل المحدد إلى نموذج جديد بكود تالٍ—التكلفة والعمر والحسابات";

            _btnFromEntry = FormKit.ActionButton("تسجيل شراء", System.Windows.Media.Brushes.White, FormKit.PrimaryBrush(), 100);
            _btnFromEntry.IsEnabled = _canWrite;
            _btnFromEntry.ToolTip = "سحب الأصل الثابت مباشرة من قيد شراء قائم (حساب أصل + مقابل مؤهَّل) بتاريخ الإدخال في الخدمة";
            _btnFromEntry.Click += BtnFromEntry_Click;
            _btnQuickNew = FormKit.ActionButton("أصل جديد", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 115);
            _btnQuickNew.IsEnabled = _canWrite;
            _btnQuickNew.ToolTip = "فتح نافذة إنشاء أصل ثابت مستقل دون قيد شراء منفصل";
            _btnQuickNew.Click += BtnQuickNew_Click;
            _btnQuickImport = FormKit.ActionButton("استيراد Excel", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 120);
            _btnQuickImport.IsEnabled = _canWrite;
            _btnQuickImport.ToolTip = "استيراد أصول من Excel بقالب ثابت يُعرض في قائمة الأصول كدفعة قابلة للتدقيق";
            _btnQuickImport.Click += BtnQuickImport_Click;
            _btnQuickInventory = FormKit.ActionButton("جرد ميداني", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 130);
            _btnQuickInventory.ToolTip = "تسجيل زيارة جرد لموقع و/أو مسؤول — الأصول الغائبة تظهر في التقرير مع عدد أيام الغياب";
            _btnQuickInventory.Click += BtnQuickInventory_Click;

            // Starting a new card asks the tracker first. If the user declines to discard unsaved
            // edits, the form keeps its current content.
            btnNew.Click += (sender, e) =>
            {
                if (_tracker.ConfirmDiscard(this))
                    NewCard();
            };
            _btnSaveMain.Click += (sender, e) => SaveCurrent();
            _btnCopy.Click += (sender, e) => CopyCurrent();
            btnDelete.Click += (sender, e) => DeleteCurrent();
            btnClose.Click += (sender, e) => LoadCards();

            actions.Children.Add(btnNew);
            actions.Children.Add(_btnQuickNew);
            actions.Children.Add(_btnFromEntry);
            actions.Children.Add(_btnQuickImport);
            actions.Children.Add(_btnQuickInventory);
            actions.Children.Add(_btnSaveMain);
            actions.Children.Add(_btnCopy);
            actions.Children.Add(btnDelete);
            actions.Children.Add(btnClose);
            Grid.SetColumn(actions, 0);
            grid.Children.Add(actions);

            // بحث
            var search = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            _txtSearch = new TextBox { Width = 320, Height = 38, BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8), Background = System.Windows.Media.Brushes.White, ToolTip = "ابحث بالكود أو الاسم أو الحساب", TextAlignment = System.Windows.TextAlignment.Left };
            // The filter is reapplied on every keystroke. Marking the box as ignored keeps typing
            // a search from counting as an unsaved card edit.
            _txtSearch.TextChanged += (sender, e) => ApplyFilter();
            DaqiqDirtyTracker.SetIgnore(_txtSearch, true); // بحث العرض ليس تعديلاً
            var clear = FormKit.ActionButton("مسح", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 68);
            clear.Click += (sender, e) => _txtSearch.Text = string.Empty;
            search.Children.Add(_txtSearch);
            search.Children.Add(clear);
            Grid.SetColumn(search, 2);
            grid.Children.Add(search);

            bar.Child = grid;
            return bar;
        }

        private UIElement BuildStats()
        {
            var grid = new Grid { Margin = new Thickness(10, 10, 10, 0) };
            // There are four equal star columns, one for each stat card placed below.
            for (int i = 0; i < 4; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _statTotal = new TextBlock();
            _statActive = new TextBlock();
            _statCompleted = new TextBlock();
            _statNetBook = new TextBlock();
            _statAccumHint = new TextBlock { Text = "—" };
            // Each tile shows a TextBlock that LoadCards fills. The fourth tile also carries
            // _statAccumHint, which shows total accumulated depreciation and the disposed count.
            var c1 = FormKit.StatCard("إجمالي البطاقات", _statTotal, "بطاقة مسجلة", new SolidColorBrush(Color.FromRgb(226, 235, 255)), null);
            var c2 = FormKit.StatCard("عمر مُكتمل الجزء", _statActive, "جزء مُكتمل وقابل لمزيد من المرور", new SolidColorBrush(Color.FromRgb(234, 248, 239)), null);
            var c3 = FormKit.StatCard("عمر مُكتمل", _statCompleted, "جزء مُكتمل بالكامل", new SolidColorBrush(Color.FromRgb(255, 237, 213)), null);
            var c4 = FormKit.StatCardWithHint("صافي القيمة الدفترية", _statNetBook, "قيمة دفترية كلية مُجدولة", new SolidColorBrush(Color.FromRgb(232, 242, 255)), _statAccumHint);
            Grid.SetColumn(c1, 0); grid.Children.Add(c1);
            Grid.SetColumn(c2, 1); grid.Children.Add(c2);
            Grid.SetColumn(c3, 2); grid.Children.Add(c3);
            Grid.SetColumn(c4, 3); grid.Children.Add(c4);
            return grid;
        }

        private UIElement BuildSidebar()
        {
            var root = new DockPanel();

            var header = new Border { Background = System.Windows.Media.Brushes.White, Padding = new Thickness(18, 14, 18, 9), BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(0, 0, 0, 1) };
            // _txtMode doubles as the sidebar header. The load, copy and prefill paths set it to
            // show whether the form holds a saved card, a draft copy or a purchase prefill.
            _txtMode = new TextBlock { Text = "الأصول الثابتة", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), TextAlignment = System.Windows.TextAlignment.Left };
            header.Child = _txtMode;
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var bottom = new StackPanel { Margin = new Thickness(14, 10, 14, 14) };
            var btnNew = FormKit.ActionButton("أصل ثابت جديد", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 0);
            btnNew.Height = 44;
            btnNew.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            btnNew.Margin = new Thickness(0, 0, 0, 8);
            btnNew.IsEnabled = _canWrite;
            btnNew.Click += (sender, e) =>
            {
                if (_tracker.ConfirmDiscard(this))
                    NewCard();
            };
            bottom.Children.Add(btnNew);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(18, 14, 18, 8),
                PanningMode = PanningMode.VerticalOnly
            };
            var stack = new StackPanel();
            scroll.Content = stack;

            stack.Children.Add(FormKit.ComboField("الفئة", out _cmbClass));
            // Choosing a class fills defaults through ApplyClassDefaults. That method returns at
            // once while a card is being loaded, so a loaded card's values are not overwritten.
            _cmbClass.SelectionChanged += (sender, e) => ApplyClassDefaults();
            _lockableFields.Add(_cmbClass);
            stack.Children.Add(FormKit.Field("الكود", out _txtCode));
            stack.Children.Add(FormKit.Field("اسم الأصل", out _txtName));

            // مجموعة الحسابات المحاسبية
            var accountsStack = new StackPanel();
            accountsStack.Children.Add(BuildAccountField("حساب الأصل", out _pickAsset));
            accountsStack.Children.Add(BuildAccountField("حساب مجمع الإهلاك", out _pickAccum));
            accountsStack.Children.Add(BuildAccountField("حساب مصروف الإهلاك", out _pickExpense));
            accountsStack.Children.Add(FormKit.ComboField("مركز التكلفة", out _cmbCostCenter));
            // Picking an asset account can warn, turn depreciation off for capital-work accounts,
            // fill empty counter accounts and suggest a code; see PickAsset_SelectionChanged.
            _pickAsset.SelectionChanged += PickAsset_SelectionChanged;
            _lockableFields.Add(_pickAsset);
            _lockableFields.Add(_pickAccum);
            _lockableFields.Add(_pickExpense);
            _lockableFields.Add(_cmbCostCenter);

            _expAccounts = new Expander
            {
                Header = "الحسابات المحاسبية",
                IsExpanded = true,
                Margin = new Thickness(0, 6, 0, 8),
                Foreground = FormKit.PrimaryBrush(),
                FontWeight = FontWeights.Bold,
                Content = accountsStack
            };
            stack.Children.Add(_expAccounts);

            stack.Children.Add(FormKit.SectionTitle("الاستهلاك"));
            _chkDepreciable = FormKit.Check("قابل للإهلاك");
            _chkDepreciable.IsChecked = true;
            // Both check and uncheck run ApplyDepreciationMode. Unchecking by the user clears the
            // life, rate and opening figures.
            _chkDepreciable.Checked += (sender, e) => ApplyDepreciationMode();
            _chkDepreciable.Unchecked += (sender, e) => ApplyDepreciationMode();
            stack.Children.Add(_chkDepreciable);
            _lockableFields.Add(_chkDepreciable);
            stack.Children.Add(FormKit.DateField("تاريخ الاقتناء", out _dtAcq));
            stack.Children.Add(FormKit.NumberField("التكلفة", out _txtCost));
            var methodField = FormKit.ComboField("طريقة الإهلاك", out _cmbMethod);
            // The Id values 0, 1 and 2 are the SelectedValue numbers used throughout. Captions
            // come from the calculator so that they match the grid's method column.
            _cmbMethod.ItemsSource = new List<AccountPickerOption>
            {
                new AccountPickerOption { Id = 0, Code = DepreciationMethodStraightLine, Name = DepreciationScheduleCalculator.MethodCaption(DepreciationMethodStraightLine) },
                new AccountPickerOption { Id = 1, Code = DepreciationMethodDecliningBalance, Name = DepreciationScheduleCalculator.MethodCaption(DepreciationMethodDecliningBalance) },
                new AccountPickerOption { Id = 2, Code = DepreciationMethodUnitsOfProduction, Name = DepreciationScheduleCalculator.MethodCaption(DepreciationMethodUnitsOfProduction) }
            };
            // Straight line is the starting method. The SelectionChanged handler is attached only
            // after this line, so this initial selection raises no toast or rate recompute.
            _cmbMethod.SelectedValue = 0;
            _cmbMethod.SelectionChanged += (sender, e) => CmbMethod_SelectionChanged();
            stack.Children.Add(methodField);
            _lockableFields.Add(_cmbMethod);
            _depreciationFields.Add(methodField);
            stack.Children.Add(FormKit.NumberField("القيمة المتبقية", out _txtResidual));
            var gridLifeRate = new Grid();
            gridLifeRate.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridLifeRate.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lifeField = FormKit.NumberField("العمر الإنتاجي (شهر)", out _txtLife);
            var rateField = FormKit.NumberField("النسبة السنوية %", out _txtRate);
            lifeField.Margin = new Thickness(0, 0, 6, 10);
            rateField.Margin = new Thickness(6, 0, 0, 10);
            Grid.SetColumn(lifeField, 0); gridLifeRate.Children.Add(lifeField);
            Grid.SetColumn(rateField, 1); gridLifeRate.Children.Add(rateField);
            stack.Children.Add(gridLifeRate);
            // Life and rate feed each other through these two handlers. _syncingLife stops the
            // write-back from bouncing between the two boxes.
            _txtLife.TextChanged += (sender, e) => SyncRateFromMonths();
            _txtRate.TextChanged += (sender, e) => SyncMonthsFromRate();
            _depreciationFields.Add(gridLifeRate);

            var accumField = FormKit.NumberField("مجمع الإهلاك الافتتاحي", out _txtOpeningAccum);
            stack.Children.Add(accumField);
            _depreciationFields.Add(accumField);
            var accumAsOfField = FormKit.DateField("مجمع الإهلاك حتى تاريخ", out _dtOpeningAsOf);
            stack.Children.Add(accumAsOfField);
            // A change made by the user, not by code and not during loading, marks the opening
            // as-of date as chosen. SuggestOpeningAsOf then leaves it alone.
            _dtOpeningAsOf.SelectedDateChanged += (sender, e) =>
            {
                if (!_settingStartByCode && !_loadingCard)
                    _startSuggestedByCode = false;
                UpdateInstallmentPreview();
            };
            _lockableFields.Add(_dtOpeningAsOf);
            _depreciationFields.Add(accumAsOfField);

            _lblOpeningRule = new TextBlock();

            _openingRuleBar = FormKit.InfoBar(_lblOpeningRule);
            _openingRuleBar.Margin = new Thickness(0, 0, 0, 10);
            // The rule bar stays hidden until an opening accumulated amount above zero is entered;
            // UpdateOpeningRule toggles it.
            _openingRuleBar.Visibility = Visibility.Collapsed;
            stack.Children.Add(_openingRuleBar);

            _chkCustomStart = FormKit.Check("تاريخ بداية إهلاك مخصص");
            stack.Children.Add(_chkCustomStart);
            stack.Children.Add(FormKit.DateField("بداية الإهلاك", out _dtStart));
            _depreciationFields.Add(_chkCustomStart);
            // The custom start date is editable only while its checkbox is ticked and the card is
            // depreciable. ApplyDepreciationMode and SetCardFieldsLocked reapply that rule.
            _dtStart.IsEnabled = false;
            _chkCustomStart.Checked += (sender, e) =>
            {
                _dtStart.IsEnabled = true;
                UpdateInstallmentPreview();
            };
            _chkCustomStart.Unchecked += (sender, e) =>
            {
                _dtStart.IsEnabled = false;
                // Unticking by the user drops the code-suggested marker, so a later suggestion can
                // overwrite the opening date again.
                if (!_settingStartByCode)
                    _startSuggestedByCode = false;
                UpdateInstallmentPreview();
            };
            _dtStart.SelectedDateChanged += (sender, e) =>
            {
                if (!_settingStartByCode && !_loadingCard)
                    _startSuggestedByCode = false;
                UpdateInstallmentPreview();
            };
            _dtAcq.SelectedDateChanged += (sender, e) => UpdateInstallmentPreview();
            _lockableFields.Add(_dtAcq);
            _lockableFields.Add(_txtCost);
            _lockableFields.Add(_txtResidual);
            _lockableFields.Add(_txtLife);
            _lockableFields.Add(_txtRate);
            _lockableFields.Add(_txtOpeningAccum);
            _lockableFields.Add(_chkCustomStart);
            _lockableFields.Add(_dtStart);

            // This label is rewritten by UpdateInstallmentPreview and ApplyDepreciationMode on
            // every relevant change.
            _lblInstallment = new TextBlock { Text = "--" };
            var instBar = FormKit.InfoBar(_lblInstallment);
            stack.Children.Add(instBar);
            _depreciationFields.Add(instBar);

            var inv = new StackPanel();
            inv.Children.Add(FormKit.Field("الرقم التسلسلي", out _txtSerial));
            inv.Children.Add(FormKit.Field("الموقع", out _txtLocation));
            inv.Children.Add(FormKit.Field("العهدة", out _txtCustodian));
            stack.Children.Add(new Expander
            {
                Header = "الحصر",
                IsExpanded = false,
                Margin = new Thickness(0, 8, 0, 4),
                Foreground = FormKit.PrimaryBrush(),
                FontWeight = FontWeights.Bold,
                Content = inv
            });

            stack.Children.Add(FormKit.SectionTitle("الحالة والأحداث"));
            _lblState = new TextBlock { Text = "—" };
            var stateBar = FormKit.InfoBar(_lblState);
            stateBar.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(stateBar);

            var actions = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            _btnDispose = FormKit.ActionButton("التصرف في الأصل", System.Windows.Media.Brushes.White, FormKit.DangerBrush(), 190);
            _btnDispose.ToolTip = "بيع أو تخريد أو إتلاف أو تبادل—يرحَّل القيد تلقائياً ويتوقف الاستهلاك";
            _btnDispose.Click += BtnDispose_Click;
            _btnReactivate = FormKit.ActionButton("إعادة إلى الخدمة", FormKit.SuccessBrush(), System.Windows.Media.Brushes.White, 120);
            _btnReactivate.ToolTip = "إعادة الأصل إلى حالة «نشط» بعد خطأ تسجيل";
            _btnReactivate.Click += BtnReactivate_Click;
            _btnClearFlag = FormKit.ActionButton("إلغاء البيع فقط", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 190);
            _btnClearFlag.ToolTip = "مسح تاريخ التصرف من البطاقة وإعادتها نشطة—بدون أي قيود أخرى";
            _btnClearFlag.Click += BtnClearFlag_Click;
            _btnOpenEvents = FormKit.ActionButton("سجل الحركات", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 160);
            _btnOpenEvents.ToolTip = "فتح نافذة الحركات على الأصل المحدد مباشرة";
            _btnOpenEvents.Click += BtnOpenEvents_Click;
            _btnCapitalize = FormKit.ActionButton("رسملة المصروفات", FormKit.SuccessBrush(), System.Windows.Media.Brushes.White, 185);
            _btnCapitalize.ToolTip = "تسجيل قيد تحويل من حساب الأعمال الرأسمالية إلى حساب الأصل المفعَّل";
            _btnCapitalize.Click += BtnCapitalize_Click;
            _btnQuickImprove = FormKit.ActionButton("تحسين سريع", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 140);
            _btnQuickImprove.ToolTip = "رسملة مصروف كتحسين دون فتح الشاشة الكاملة";
            _btnQuickImprove.Click += BtnQuickImprove_Click;
            _btnQuickTransfer = FormKit.ActionButton("نقل سريع", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 145);
            _btnQuickTransfer.ToolTip = "تحديث موقع/مسؤول العهدة والنقل دون فتح الشاشة الكاملة";
            _btnQuickTransfer.Click += BtnQuickTransfer_Click;
            _btnQuickPrintDoc = FormKit.ActionButton("أمر الحركة", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 125);
            _btnQuickPrintDoc.ToolTip = "طباعة مستند بيانات الأصل";
            _btnQuickPrintDoc.Click += BtnQuickPrintDoc_Click;

            // All eight card actions start collapsed. RefreshCardControls reveals them according
            // to the selected card's state, and they stay hidden for a new, unsaved card.
            foreach (var b in new[] { _btnDispose, _btnReactivate, _btnClearFlag, _btnOpenEvents, _btnCapitalize, _btnQuickImprove, _btnQuickTransfer, _btnQuickPrintDoc })
            {
                b.Margin = new Thickness(0, 0, 6, 6);
                b.Visibility = Visibility.Collapsed;
                actions.Children.Add(b);
            }
            stack.Children.Add(actions);

            stack.Children.Add(FormKit.MultiField("ملاحظات", out _txtNotes, 64));

            // The preview handlers are attached last, after cost, residual, life and opening
            // fields exist, because UpdateInstallmentPreview reads all of them.
            WirePreviewEvents();
            root.Children.Add(scroll);
            return root;
        }

        private static FrameworkElement BuildAccountField(string caption, out DaqiqAccountLookup picker)
        {
            var panel = FormKit.FieldBase(caption);
            // Each picker is created with the same arguments. LoadLookups later gives all three
            // the same account table, with different preferred prefixes.
            picker = new DaqiqAccountLookup(false, null);
            panel.Children.Add(picker);
            return panel;
        }

        // ---------------------- معاينة القسط ----------------------
        private void WirePreviewEvents()
        {
            // Cost, residual, life and opening accumulated each refresh the preview. The opening
            // amount also re-evaluates the opening rule and the suggested as-of date.
            foreach (var tb in new[] { _txtCost, _txtResidual, _txtLife, _txtOpeningAccum })
                tb.TextChanged += (sender, e) => UpdateInstallmentPreview();
            _txtOpeningAccum.TextChanged += (sender, e) => UpdateOpeningBehavior();
        }

        // ---------------------- لوحة البطاقات والحركات ----------------------

        private UIElement BuildDetailsPanel()
        {
            // A tab bar sits above a host grid in which the cards panel and the events panel
            // overlap. ShowTab swaps their visibility instead of replacing content.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var tabBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            _btnTabCards = FormKit.ActionButton("البطاقات", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 122);
            _btnTabEvents = FormKit.ActionButton("سجل الحركات", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 150);
            _btnTabCards.Click += (sender, e) => ShowTab(true);
            _btnTabEvents.Click += (sender, e) => ShowTab(false);
            tabBar.Children.Add(_btnTabCards);
            tabBar.Children.Add(_btnTabEvents);
            root.Children.Add(tabBar);

            var host = new Grid();
            Grid.SetRow(host, 1);
            root.Children.Add(host);

            _panelCards = new DockPanel();
            var lblCardsTitle = new TextBlock { Text = "البطاقات المتاحة", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Margin = new Thickness(4, 0, 4, 8), TextAlignment = System.Windows.TextAlignment.Left };
            DockPanel.SetDock(lblCardsTitle, Dock.Top);
            _panelCards.Children.Add(lblCardsTitle);
            _grid = FormKit.MakeGrid();
            // The bound column names include derived columns, such as StatusLabel,
            // DepreciationMethodDisplay and AnnualRatePercent, that LoadCards adds to _cards when
            // the service table lacks them.
            FormKit.AddColumn(_grid, "AssetCode", "الكود", 80, null, false, false, false);
            FormKit.AddRoleColumn(_grid, "AssetName", "اسم الأصل", DaqiqColumnRole.PrimaryText, 180, null, false);
            FormKit.AddColumn(_grid, "ClassName", "الفئة", 130, null, false, false, false);
            FormKit.AddColumn(_grid, "AccountCode", "الحساب", 88, null, false, false, false);
            FormKit.AddColumn(_grid, "Cost", "التكلفة", 105, "N2", true, false, false);
            FormKit.AddColumn(_grid, "ResidualValue", "القيمة المتبقية", 85, "N2", true, false, false);
            FormKit.AddColumn(_grid, "DepreciationMethodDisplay", "الطريقة", 90, null, false, false, false);
            FormKit.AddColumn(_grid, "LifeMonths", "العمر الإنتاجي (ش)", 70, null, true, false, false);
            FormKit.AddColumn(_grid, "AnnualRatePercent", "النسبة السنوية %", 65, null, true, false, false);
            FormKit.AddColumn(_grid, "AccumulatedDepreciation", "مجمع الإهلاك", 110, "N2", true, false, false);
            FormKit.AddColumn(_grid, "NetBookValue", "صافي القيمة الدفترية", 110, "N2", true, false, false);
            FormKit.AddColumn(_grid, "LastPostedPeriod", "آخر ترحيل", 95, null, false, false, false);
            FormKit.AddColumn(_grid, "StatusLabel", "الحالة", 130, null, false, false, false);
            // Every selection change loads the chosen card. RestoreCard also sets SelectedItem,
            // and it then calls LoadSelectedCard itself; the _loadingCard guard stops that path
            // from reloading twice at once.
            _grid.SelectionChanged += (sender, e) => LoadSelectedCard();
            _grid.LoadingRow += (sender, e) =>
            {
                if (e?.Row == null)
                    return;
                var row = e.Row.Item as DataRowView;
                if (row == null)
                    return;

                // Rows with IsMuted set get a muted text brush. LoadCards sets IsMuted for
                // disposed and inactive cards.
                var muted = FormKit.SafeBool(row, "IsMuted", false);
                e.Row.Background = System.Windows.Media.Brushes.White;
                e.Row.Foreground = muted
                    ? FormKit.MutedBrush()
                    : FormKit.TextBrush();
            };
            _panelCards.Children.Add(_grid);
            host.Children.Add(_panelCards);

            _panelEvents = new DockPanel { Visibility = Visibility.Collapsed };
            _lblEventsTitle = new TextBlock { Text = "سجل الحركات", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Margin = new Thickness(4, 0, 4, 8), TextAlignment = System.Windows.TextAlignment.Left };
            DockPanel.SetDock(_lblEventsTitle, Dock.Top);
            _panelEvents.Children.Add(_lblEventsTitle);
            _gridEvents = FormKit.MakeGrid();
            FormKit.AddColumn(_gridEvents, "EventDate", "التاريخ", 95, "yyyy-MM-dd", false, false, false);
            FormKit.AddColumn(_gridEvents, "EventTypeName", "نوع الحركة", 170, null, false, false, false);
            FormKit.AddRoleColumn(_gridEvents, "EventDescription", "البيان", DaqiqColumnRole.Description, 160, null, false);
            FormKit.AddColumn(_gridEvents, "StatusText", "حالة الحركة", 110, null, false, false, false);
            FormKit.AddColumn(_gridEvents, "StatusLabel", "الحالة", 130, null, false, false, false);
            FormKit.AddRoleColumn(_gridEvents, "Notes", "ملاحظات", DaqiqColumnRole.Description, 180, null, false);
            FormKit.AddColumn(_gridEvents, "HeadCode", "القيد المرتبط", 130, "color: #177245;", false, false, false);
            // Reversed events get a pale background and muted text, so they stay listed but
            // visually set apart.
            _gridEvents.LoadingRow += (sender, e) =>
            {
                if (e?.Row == null)
                    return;
                var row = e.Row.Item as DataRowView;
                if (row == null)
                    return;

                var reversed = FormKit.SafeBool(row, "IsReversed", false);
                e.Row.Background = reversed
                    ? new SolidColorBrush(Color.FromRgb(248, 250, 252))
                    : System.Windows.Media.Brushes.White;
                e.Row.Foreground = reversed
                    ? FormKit.MutedBrush()
                    : FormKit.TextBrush();
            };
            _panelEvents.Children.Add(_gridEvents);
            host.Children.Add(_panelEvents);

            return root;
        }

        private void ShowTab(bool cards)
        {
            _panelCards.Visibility = cards ? Visibility.Visible : Visibility.Collapsed;
            _panelEvents.Visibility = cards ? Visibility.Collapsed : Visibility.Visible;
            _btnTabCards.Background = cards ? FormKit.PrimaryBrush() : System.Windows.Media.Brushes.White;
            _btnTabCards.Foreground = cards ? System.Windows.Media.Brushes.White : FormKit.TextBrush();
            _btnTabEvents.Background = cards ? System.Windows.Media.Brushes.White : FormKit.PrimaryBrush();
            _btnTabEvents.Foreground = cards ? FormKit.TextBrush() : System.Windows.Media.Brushes.White;
            // The events tab reloads each time it is shown, so it reflects the currently selected
            // asset rather than the one shown earlier.
            if (!cards)
                LoadEvents();
        }

        private void LoadEvents()
        {
            try
            {
                // There are three outcomes. A missing schema and no selected asset each clear the
                // grid with an explanatory title; otherwise the selected asset's events are bound.
                // An exception leaves the previous rows in place.
                if (!_events.HasSchema)
                {
                    _lblEventsTitle.Text = "سجل الحركات—تحديث مخطط البيانات مطلوب";
                    _gridEvents.ItemsSource = null;
                    return;
                }

                if (_currentAssetId <= 0)
                {
                    _lblEventsTitle.Text = "سجل الحركات—اختر أصلاً من قائمة البطاقات أو افتح نافذة الحركات لمعاينة كل الأحداث";
                    _gridEvents.ItemsSource = null;
                    return;
                }

                _lblEventsTitle.Text = "سجل الحركات: " + (_currentCard != null ? _currentCard.AssetCode + " — " + _currentCard.AssetName : string.Empty);
                _gridEvents.ItemsSource = _events.GetEvents(_currentAssetId, true).DefaultView;
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر تحميل الحركات", "فشل إعادة تحميل حركات الأصل: تم الاحتفاظ بآخر حالة معروضة.");
            }
        }

        // ---------------------- تحميل البيانات ----------------------

        private void LoadLookups()
        {
            // Only accounts whose IsParent value is 0 are copied into the picker table, so parent
            // accounts cannot be chosen. The same filtered table serves the asset, accumulated and
            // expense pickers, which differ only in PreferPrefix.
            var allAccounts = _lookups.GetAccountsLookup(true, null);
            var postableAssetLike = allAccounts.Clone();
            foreach (DataRow row in allAccounts.Rows)
            {
                if (Convert.ToInt32(row["IsParent"]) == 0)
                    postableAssetLike.ImportRow(row);
            }
            _pickAsset.PreferPrefix = FixedAssetService.PreferPrefixAssetAccounts;
            _pickAccum.PreferPrefix = FixedAssetService.PreferPrefixAccumDepAccounts;
            _pickExpense.PreferPrefix = FixedAssetService.PreferPrefixDepExpenseAccounts;
            _pickAsset.SetSource(postableAssetLike);
            _pickAccum.SetSource(postableAssetLike);
            _pickExpense.SetSource(postableAssetLike);

            var cc = _lookups.GetCostCentersLookup();
            // The Id 0 entry stands for no cost center. BuildFormCard turns a selected 0 into a
            // null CostCenterID.
            var ccList = new List<AccountPickerOption> { new AccountPickerOption { Id = 0, Name = "— بدون —" } };
            ccList.AddRange(cc.AsEnumerable().Select(r => new AccountPickerOption
            {
                Id = Convert.ToInt32(r["CostCenterID"]),
                Name = Convert.ToString(r["CostCenterName"])
            }));
            _cmbCostCenter.ItemsSource = ccList;
            _cmbCostCenter.SelectedValue = 0;

            var classes = new List<AccountPickerOption> { new AccountPickerOption { Id = 0, Name = "— بدون تصنيف —" } };
            // The class list always starts with an Id 0 entry for no class. Classes are added only
            // when the class schema exists, and any read error leaves just that entry.
            try
            {
                if (_classService.HasSchema)
                    classes.AddRange(_classService.LoadClasses(true).Select(x => new AccountPickerOption
                    {
                        Id = x.AssetClassID,
                        Code = x.ClassCode,
                        Name = x.Caption
                    }));
            }
            catch (Exception)
            {
                // قاعدة قديمة بدون الجدول: تبقى القائمة فارغة وتُسجل البطاقات بلا فئة.
            }
            _cmbClass.ItemsSource = classes;
            _cmbClass.SelectedValue = 0;
        }

        /// <summary>
        /// اختيار الفئة يعبّئ الإعدادات الافتراضية: الحسابات (أصل + مجمع إهلاك + مصروف إهلاك)
        /// والعمر والنسبة والطريقة والقيمة المتبقية. يبقى كل حقل قابلاً للتعديل.
        /// </summary>
        private void ApplyClassDefaults()
        {
            if (_loadingCard)
                return;
            // This runs only for a real class outside loading. It fills depreciable, the three
            // accounts when the class defines them, life and rate, method and residual. A new card
            // with an empty code also gets a suggested code from the chosen asset account. Fields
            // stay editable afterwards.
            var classId = GetSelectedId(_cmbClass);
            if (classId <= 0)
                return;
            try
            {
                var cls = _classService.GetById(classId);
                if (cls == null)
                    return;

                _chkDepreciable.IsChecked = cls.IsDepreciable;
                if (cls.DefaultAssetAccountID.GetValueOrDefault() > 0)
                    _pickAsset.SetSelectedById(cls.DefaultAssetAccountID.Value);
                if (cls.DefaultAccumDepAccountID.GetValueOrDefault() > 0)
                    _pickAccum.SetSelectedById(cls.DefaultAccumDepAccountID.Value);
                if (cls.DefaultDepExpenseAccountID.GetValueOrDefault() > 0)
                    _pickExpense.SetSelectedById(cls.DefaultDepExpenseAccountID.Value);

                if (cls.IsDepreciable)
                {
                    // إذا وُجد عمر افتراضي في الفئة يُعتمد مع اشتقاق النسبة منه،
                    // وإلا تُعتمد النسبة وتُشتق المدة.
                    _syncingLife = true;
                    if (cls.DefaultUsefulLifeMonths.GetValueOrDefault() > 0)
                    {
                        _txtLife.Text = cls.DefaultUsefulLifeMonths.Value.ToString(CultureInfo.InvariantCulture);
                        _txtRate.Text = DepreciationScheduleCalculator.AnnualRatePercent(cls.DefaultUsefulLifeMonths.Value)
                            .ToString("0.######", CultureInfo.InvariantCulture);
                    }
                    else if (cls.DefaultAnnualRate.GetValueOrDefault() > 0)
                    {
                        _txtRate.Text = cls.DefaultAnnualRate.Value.ToString("0.######", CultureInfo.InvariantCulture);
                        _txtLife.Text = DepreciationScheduleCalculator.UsefulLifeMonthsFromRate(cls.DefaultAnnualRate.Value)
                            .ToString(CultureInfo.InvariantCulture);
                    }
                    _syncingLife = false;

                    // Class defaults only ever select declining balance (1) or straight line (0),
                    // never units of production.
                    _cmbMethod.SelectedValue = DepreciationScheduleCalculator.IsDecliningBalance(cls.DepreciationMethod) ? 1 : 0;
                    decimal cost = ParseDec(_txtCost.Text);
                    // The residual is filled only when the cost is already above zero. For
                    // example, cost 12000 and a class residual percent of 10 give 1200, rounded
                    // away from zero to three decimals. With cost 0 the residual box is left
                    // unchanged.
                    if (cls.DefaultResidualPercent > 0 && cost > 0)
                        _txtResidual.Text = Math.Round(cost * cls.DefaultResidualPercent / 100m, 3, MidpointRounding.AwayFromZero)
                            .ToString("0.############", CultureInfo.InvariantCulture);
                }

                // الكود: عند بطاقة جديدة فارغة يُقترح من حساب الأصل.
                if (_currentAssetId == 0 && string.IsNullOrWhiteSpace(_txtCode.Text)
                    && !string.IsNullOrWhiteSpace(_pickAsset.SelectedAccountCode))
                    _txtCode.Text = _service.SuggestNextAssetCode(_pickAsset.SelectedAccountCode);

                // The accounts expander is collapsed once a class has supplied its defaults.
                // LoadSelectedCard expands it again for cards without a class.
                _expAccounts.IsExpanded = false;
                ApplyDepreciationMode();
                UpdateInstallmentPreview();
                _toast.Show("تم تعبئة الإعدادات الافتراضية للفئة «" + cls.Caption + "». يبقى كل حقل قابلاً للتعديل.", true);
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر قراءة إعدادات الفئة", "فشل تحميل الإعدادات الافتراضية للفئة. أدخل الحقول يدوياً.");
            }
        }

        private void ApplyDepreciationMode()
        {
            // A null IsChecked counts as not depreciable. The null checks on the pickers and the
            // start date allow this to run while controls are still being created.
            bool on = _chkDepreciable.IsChecked ?? false;
            foreach (var fe in _depreciationFields)
            {
                if (fe != null) fe.IsEnabled = on;
            }
            if (_pickAccum != null) _pickAccum.IsEnabled = on;
            if (_pickExpense != null) _pickExpense.IsEnabled = on;
            if (_dtStart != null) _dtStart.IsEnabled = on && (_chkCustomStart.IsChecked ?? false);
            // Clearing happens only when the user unticks, not during loading. Otherwise a stored
            // non-depreciable card would lose its saved life and opening values on display. Life
            // and rate are written under _syncingLife so that neither re-derives the other.
            if (!on && !_loadingCard)
            {
                _syncingLife = true;
                _txtLife.Text = "0";
                _txtRate.Text = string.Empty;
                _syncingLife = false;
                _txtOpeningAccum.Text = "0";
                _dtOpeningAsOf.SelectedDate = null;
                _chkCustomStart.IsChecked = false;
                _lblInstallment.Text = "غير قابل للإهلاك.";
            }
        }

        private void CmbMethod_SelectionChanged()
        {
            // Both the toasts and the recompute are skipped while a card loads. Choosing units of
            // production warns that it takes no part in automatic monthly depreciation.
            if (_loadingCard)
                return;
            var m = _cmbMethod?.SelectedItem as AccountPickerOption;
            if (m != null && DepreciationScheduleCalculator.IsUnitsOfProduction(m.Code))
                _toast.Show("طريقة وحدات الإنتاج لا تدخل في الاستهلاك الشهري التلقائي. اختر القسط الثابت أو القسط المتناقص.", false);
            else if (m != null && DepreciationScheduleCalculator.IsDecliningBalance(m.Code))
                _toast.Show("القسط المتناقص يحسب على الرصيد الدفتري المتبقي بنسبة سنوية ثابتة.", true);
            // Changing the method clears any manual declining rate and re-derives the rate from
            // the life under the new method, then refreshes the preview.
            RecomputeRateFromLife();
            UpdateInstallmentPreview();
        }

        private void LoadCards()
        {
            try
            {
                // The service table is extended with display columns only when they are missing,
                // so the same code works against tables that already carry them.
                _cards = _service.GetCards(false, false);
                if (!_cards.Columns.Contains("LastPostedPeriod"))
                    _cards.Columns.Add("LastPostedPeriod", typeof(string));
                if (!_cards.Columns.Contains("StatusLabel"))
                    _cards.Columns.Add("StatusLabel", typeof(string));
                if (!_cards.Columns.Contains("AnnualRatePercent"))
                    _cards.Columns.Add("AnnualRatePercent", typeof(string));
                if (!_cards.Columns.Contains("DepreciationMethodDisplay"))
                    _cards.Columns.Add("DepreciationMethodDisplay", typeof(string));
                if (!_cards.Columns.Contains("HasDisposalEntry"))
                    _cards.Columns.Add("HasDisposalEntry", typeof(bool));
                if (!_cards.Columns.Contains("IsMuted"))
                    _cards.Columns.Add("IsMuted", typeof(bool));
                if (!_cards.Columns.Contains("ClassName"))
                    _cards.Columns.Add("ClassName", typeof(string));

                int activeCount = 0, completedCount = 0, disposedCount = 0, inactiveCount = 0;
                decimal totalNetBook = 0;
                decimal totalAccum = 0;
                foreach (DataRow row in _cards.Rows)
                {
                    // A null IsActive counts as inactive. Any DisposalDate marks the row disposed,
                    // whatever its active flag.
                    bool active = row["IsActive"] != DBNull.Value && Convert.ToInt32(row["IsActive"]) == 1;
                    bool isDisposed = row["DisposalDate"] != DBNull.Value;
                    // A missing IsDepreciable column, or a null in it, is treated as depreciable.
                    bool depreciable = !_cards.Columns.Contains("IsDepreciable") || row["IsDepreciable"] == DBNull.Value || Convert.ToInt32(row["IsDepreciable"]) == 1;
                    var status = _cards.Columns.Contains("Status") && row["Status"] != DBNull.Value
                        ? AssetCardStatus.Normalize(Convert.ToString(row["Status"]))
                        : AssetCardStatus.Active;
                    // Rows that have never been run show "--". Otherwise year and month are joined
                    // with the month padded to two digits, so month 7 prints as 07.
                    row["LastPostedPeriod"] = row["LastRunYear"] == DBNull.Value
                        ? "--"
                        : string.Format("{0}-{1:00}", row["LastRunYear"], Convert.ToInt32(row["LastRunMonth"]));
                    int lifeMonths = row["LifeMonths"] == DBNull.Value ? 0 : Convert.ToInt32(row["LifeMonths"]);
                    bool isDeclining = DepreciationScheduleCalculator.IsDecliningBalance(
                        _cards.Columns.Contains("DepreciationMethod") ? Convert.ToString(row["DepreciationMethod"]) : null);
                    // A stored rate is read only for declining-balance cards. Other methods always
                    // derive their rate from the life.
                    decimal storedRate = isDeclining && _cards.Columns.Contains("AnnualRate")
                        && row["AnnualRate"] != DBNull.Value
                        ? Convert.ToDecimal(row["AnnualRate"])
                        : 0m;
                    // The rate column is "--" for non-depreciable cards or a life of 0. Declining
                    // balance shows the stored rate when it is above zero, and otherwise the
                    // double-declining rate from the life. Straight line shows the rate derived
                    // from the life.
                    row["AnnualRatePercent"] = depreciable && lifeMonths > 0
                        ? (isDeclining
                            ? (storedRate > 0 ? storedRate : DepreciationScheduleCalculator.DoubleDecliningRatePercent(lifeMonths))
                                .ToString("0.######", CultureInfo.InvariantCulture)
                            : DepreciationScheduleCalculator.AnnualRatePercent(lifeMonths)
                                .ToString("0.######", CultureInfo.InvariantCulture))
                        : "--";
                    row["DepreciationMethodDisplay"] = depreciable
                        ? DepreciationScheduleCalculator.MethodCaption(
                            _cards.Columns.Contains("DepreciationMethod") ? Convert.ToString(row["DepreciationMethod"]) : null)
                        : "—";
                    // Disposed rows are counted only as disposed. They add nothing to the active,
                    // inactive or completed counts, or to the net-book and accumulated totals.
                    if (isDisposed)
                    {
                        disposedCount++;
                        var fixedRow = new FixedAssetCard
                        {
                            AssetID = Convert.ToInt32(row["AssetID"]),
                            Notes = Convert.ToString(row["Notes"])
                        };
                        fixedRow.DisposalRegHeadID = !_cards.Columns.Contains("DisposalRegHeadID") || row["DisposalRegHeadID"] == DBNull.Value
                            ? (int?)null
                            : Convert.ToInt32(row["DisposalRegHeadID"]);
                        // One disposal-entry lookup is made per disposed row, through a minimal
                        // card that carries the id, notes and disposal head id. The result decides
                        // both the label and, later, whether RefreshCardControls locks the card.
                        bool hasEntry = _service.FindDisposalEntry(fixedRow).HasValue;
                        row["HasDisposalEntry"] = hasEntry;
                        row["StatusLabel"] = hasEntry ? "مستبعد — تم رصد قيد التصرف." : "مستبعد — التصرف مُسجل داخل حقول الأصل.";
                        row["IsMuted"] = true;
                    }
                    else
                    {
                        row["HasDisposalEntry"] = false;
                        if (active)
                            activeCount++;
                        else
                            inactiveCount++;

                        // Status checks run in order: idle, then held for sale, then
                        // non-depreciable, then plain active or inactive. An idle card keeps the
                        // idle label even when it is not depreciable.
                        if (string.Equals(status, AssetCardStatus.Idle, StringComparison.Ordinal))
                            row["StatusLabel"] = active ? "خامل (قيد التجهيز)" : "خامل غير نشط";
                        else if (string.Equals(status, AssetCardStatus.HeldForSale, StringComparison.Ordinal))
                            row["StatusLabel"] = "محتفظ به للبيع";
                        else if (!depreciable)
                            row["StatusLabel"] = "غير قابل للإهلاك";
                        else
                            row["StatusLabel"] = active ? "نشط" : "غير نشط";

                        row["IsMuted"] = !active;
                        decimal cost = Convert.ToDecimal(row["Cost"]);
                        decimal residual = Convert.ToDecimal(row["ResidualValue"]);
                        decimal accumulated = Convert.ToDecimal(row["AccumulatedDepreciation"]);
                        // A card counts as fully depreciated within a half-cent tolerance. For
                        // example, with cost 1000 and residual 100 the threshold is 899.995, so an
                        // accumulated 899.996 counts as complete and 899.99 does not.
                        if (depreciable && accumulated >= cost - residual - 0.005m)
                            completedCount++;
                        totalNetBook += Convert.ToDecimal(row["NetBookValue"]);
                        totalAccum += accumulated;
                    }
                }

                // The view is rebound before filtering, so the current search text is applied to
                // the fresh rows.
                _grid.ItemsSource = _cards.DefaultView;
                ApplyFilter();
                _statTotal.Text = _cards.Rows.Count.ToString("N0");
                // The active tile also shows the inactive count in parentheses, but only when
                // there are inactive cards.
                _statActive.Text = activeCount.ToString("N0") + (inactiveCount > 0 ? string.Format(" ({0} غير نشط)", inactiveCount) : string.Empty);
                _statCompleted.Text = completedCount.ToString("N0");
                _statNetBook.Text = totalNetBook.ToString("N2");
                _statAccumHint.Text = string.Format("مجمع الاستهلاك: {0:N2}", totalAccum) + (disposedCount > 0 ? string.Format(" — مستبعد: {0}", disposedCount) : string.Empty);
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر تحميل البطاقات", "فشل تحميل قائمة الأصول. أعد المحاولة.");
            }
        }

        private void ApplyFilter()
        {
            // The trimmed search is escaped for LIKE. An empty search clears the filter. Text such
            // as AB matches codes and account codes starting with AB, or names containing AB
            // anywhere.
            if (_cards == null)
                return;
            var q = FormKit.EscapeLike((_txtSearch.Text ?? string.Empty).Trim());
            FormKit.SafeRowFilter(_cards, q.Length == 0 ? string.Empty :
                "AssetCode LIKE '" + q + "%' OR AssetName LIKE '%" + q + "%' OR AccountCode LIKE '" + q + "%'");
        }

        private void LoadSelectedCard()
        {
            // This returns while another load is running, and when nothing is selected, such as
            // after the filter hides the selected row.
            if (_loadingCard)
                return;
            var row = _grid.SelectedItem as DataRowView;
            if (row == null)
                return;
            try
            {
                // The flag stays raised across all field writes so that class, method, account and
                // depreciable handlers do not apply defaults. The finally block lowers it even if
                // the card is not found, and resets the tracker.
                _loadingCard = true;
                _startSuggestedByCode = false;
                var card = _service.GetCardById(Convert.ToInt32(row["AssetID"]));
                if (card == null)
                    return;

                _currentAssetId = card.AssetID;
                _currentCard = card;
                _currentRow = row;
                _txtMode.Text = "بطاقة أصل: " + card.AssetCode;
                _txtCode.Text = card.AssetCode;
                _txtName.Text = card.AssetName;
                _cmbClass.SelectedValue = card.AssetClassID ?? 0;
                _chkDepreciable.IsChecked = card.IsDepreciable;
                _pickAsset.SetSelectedById(card.AssetAccountID);
                _pickAccum.SetSelectedById(card.AccumDepAccountID);
                _pickExpense.SetSelectedById(card.DepExpenseAccountID);
                _cmbCostCenter.SelectedValue = card.CostCenterID ?? 0;
                _dtAcq.SelectedDate = card.AcquisitionDate;
                _txtCost.Text = card.Cost.ToString("0.############", CultureInfo.InvariantCulture);
                _txtResidual.Text = card.ResidualValue.ToString("0.############", CultureInfo.InvariantCulture);
                // The stored method maps to combo positions: declining balance 1, units of
                // production 2, anything else 0.
                _cmbMethod.SelectedValue = DepreciationScheduleCalculator.IsDecliningBalance(card.DepreciationMethod) ? 1
                    : (DepreciationScheduleCalculator.IsUnitsOfProduction(card.DepreciationMethod) ? 2 : 0);
                // Life and rate are written under _syncingLife so the displayed rate is
                // RatePercentFor's value, not one re-derived from the life. A stored declining
                // rate above zero is marked as touched so later life edits keep it.
                _syncingLife = true;
                _txtLife.Text = card.UsefulLifeMonths.ToString(CultureInfo.InvariantCulture);
                _txtRate.Text = RatePercentFor(card);
                _decliningRateTouched = DepreciationScheduleCalculator.IsDecliningBalance(card.DepreciationMethod)
                    && card.AnnualRate.HasValue && card.AnnualRate.Value > 0;
                _syncingLife = false;
                _txtOpeningAccum.Text = card.OpeningAccumDep.ToString("0.############", CultureInfo.InvariantCulture);
                _dtOpeningAsOf.SelectedDate = card.OpeningAccumAsOf;
                _chkCustomStart.IsChecked = card.DepreciationStart.HasValue;
                _dtStart.SelectedDate = card.DepreciationStart;
                _txtSerial.Text = card.SerialNo ?? string.Empty;
                _txtLocation.Text = card.Location ?? string.Empty;
                _txtCustodian.Text = card.Custodian ?? string.Empty;
                _txtNotes.Text = card.Notes ?? string.Empty;
                // The accounts section opens only for cards without a class. Classified cards
                // start with it collapsed.
                _expAccounts.IsExpanded = card.AssetClassID.GetValueOrDefault() <= 0;
                // After the fields are set, the dependent displays are refreshed in a fixed order:
                // depreciable enabling, state actions and locking, the opening rule, then the
                // preview. The preview runs with _loadingCard still true, which keeps the
                // opening-date suggestion quiet.
                ApplyDepreciationMode();
                RefreshCardControls();
                UpdateOpeningRule();
                UpdateInstallmentPreview();
                // When the events tab is open, it follows the newly selected asset.
                if (_panelEvents != null && _panelEvents.Visibility == Visibility.Visible)
                    LoadEvents();
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر تحميل البطاقة", "فشل تحميل البطاقة: تم الاحتفاظ بآخر بيانات صحيحة.");
            }
            finally
            {
                _loadingCard = false;
                _tracker.Reset();
            }
        }

        private void NewCard()
        {
            // _loadingCard is raised during the resets so that clearing the class and account
            // pickers fires no defaults. The pending purchase link is also dropped, so a new card
            // is never tied to an earlier purchase entry.
            _loadingCard = true;
            _startSuggestedByCode = false;
            _currentAssetId = 0;
            _currentCard = null;
            _currentRow = null;
            _pendingAcquisitionRegHeadID = 0;
            _pendingSupplierAccountID = 0;
            _txtMode.Text = "الأصول الثابتة";
            _txtCode.Text = string.Empty;
            _txtName.Text = string.Empty;
            _cmbClass.SelectedValue = 0;
            _chkDepreciable.IsChecked = true;
            _pickAsset.Clear();
            _pickAccum.Clear();
            _pickExpense.Clear();
            _cmbCostCenter.SelectedValue = 0;
            _dtAcq.SelectedDate = DaqiqFiscalYearContext.GetDefaultDocumentDate().Date;
            _txtCost.Text = "0";
            _txtResidual.Text = "0";
            _cmbMethod.SelectedValue = 0;
            _syncingLife = true;
            // A new card starts at a 50 percent annual rate, with the life derived from it by the
            // calculator. Both are written under _syncingLife so neither overwrites the other.
            _txtLife.Text = DepreciationScheduleCalculator.UsefulLifeMonthsFromRate(50m).ToString(CultureInfo.InvariantCulture);
            _txtRate.Text = "50";
            _decliningRateTouched = false;
            _syncingLife = false;
            _txtOpeningAccum.Text = "0";
            _dtOpeningAsOf.SelectedDate = null;
            _chkCustomStart.IsChecked = false;
            _dtStart.SelectedDate = null;
            _txtSerial.Text = string.Empty;
            _txtLocation.Text = string.Empty;
            _txtCustodian.Text = string.Empty;
            _txtNotes.Text = string.Empty;
            _expAccounts.IsExpanded = true;
            // _loadingCard is lowered before the refresh calls so that the opening suggestion and
            // the preview behave as for user input. Because depreciable is ticked,
            // ApplyDepreciationMode does not clear anything.
            _loadingCard = false;
            SetCardFieldsLocked(false);
            ApplyDepreciationMode();
            RefreshCardControls();
            UpdateOpeningRule();
            UpdateInstallmentPreview();
            _tracker.Reset();
            _txtCode.Focus();
        }

        /// <summary>
        /// النسخ يملأ نموذجاً جديداً من البطاقة المحددة بكود تالٍ على حساب الأصل نفسه.
        /// النسخة مسودة غير محفوظة—لا تُسجل حتى يضغط المستخدم «حفظ».
        /// </summary>
        private void CopyCurrent()
        {
            // A copy needs a loaded card. Clearing _currentAssetId and _currentCard makes the next
            // save insert a new asset rather than update the source.
            var src = _currentCard;
            if (src == null)
            {
                _toast.Show("حدد أصلاً من القائمة أولاً. النسخ يعتمد على البطاقة المحددة.", false);
                return;
            }

            try
            {
                _loadingCard = true;
                _startSuggestedByCode = false;
                _currentAssetId = 0;
                _currentCard = null;
                _currentRow = null;
                _txtMode.Text = "نسخة مسودة (من " + src.AssetCode + ")";

                // The code is taken as the next one for the source's asset account, not copied, so
                // the draft does not reuse the source code.
                _txtCode.Text = _service.SuggestNextAssetCode(src.AssetAccountCode);

                _txtName.Text = src.AssetName + " (نسخة)";
                _cmbClass.SelectedValue = src.AssetClassID ?? 0;
                _chkDepreciable.IsChecked = src.IsDepreciable;
                _pickAsset.SetSelectedById(src.AssetAccountID);
                _pickAccum.SetSelectedById(src.AccumDepAccountID);
                _pickExpense.SetSelectedById(src.DepExpenseAccountID);
                _cmbCostCenter.SelectedValue = src.CostCenterID ?? 0;
                _dtAcq.SelectedDate = src.AcquisitionDate;
                _txtCost.Text = src.Cost.ToString("0.############", CultureInfo.InvariantCulture);
                _txtResidual.Text = src.ResidualValue.ToString("0.############", CultureInfo.InvariantCulture);
                _cmbMethod.SelectedValue = DepreciationScheduleCalculator.IsDecliningBalance(src.DepreciationMethod) ? 1
                    : (DepreciationScheduleCalculator.IsUnitsOfProduction(src.DepreciationMethod) ? 2 : 0);
                _syncingLife = true;
                _txtLife.Text = src.UsefulLifeMonths.ToString(CultureInfo.InvariantCulture);
                _txtRate.Text = RatePercentFor(src);
                _decliningRateTouched = DepreciationScheduleCalculator.IsDecliningBalance(src.DepreciationMethod)
                    && src.AnnualRate.HasValue && src.AnnualRate.Value > 0;
                _syncingLife = false;
                // Opening depreciation, custom start, serial number and notes are reset. Class,
                // accounts, cost, residual, method, life, rate, location and custodian are carried
                // over from the source.
                _txtOpeningAccum.Text = "0";
                _dtOpeningAsOf.SelectedDate = null;
                _chkCustomStart.IsChecked = false;
                _dtStart.SelectedDate = null;
                _txtSerial.Text = string.Empty;
                _txtLocation.Text = src.Location ?? string.Empty;
                _txtCustodian.Text = src.Custodian ?? string.Empty;
                _txtNotes.Text = string.Empty;
            }
            finally
            {
                _loadingCard = false;
            }
            SetCardFieldsLocked(false);
            ApplyDepreciationMode();
            RefreshCardControls();
            UpdateOpeningRule();
            UpdateInstallmentPreview();
            _txtName.Focus();

            _toast.Show("تم إنشاء نسخة مسودة. راجع البيانات ثم اضغط حفظ (لم يُسجل أصل جديد بعد).", true);
        }

        private void SetCardFieldsLocked(bool locked)
        {
            // Locking disables every registered field. Unlocking re-enables them and then returns
            // the start date to its checkbox rule. The code box is not in the list, so it is
            // handled separately below.
            foreach (var ctrl in _lockableFields)
                ctrl.IsEnabled = !locked;
            if (!locked && _chkCustomStart != null)
                _dtStart.IsEnabled = _chkCustomStart.IsChecked ?? false;

            _txtCode.IsEnabled = !locked;
        }

        /// <summary>
        /// يحدّث نص الحالة وأزرار الإجراءات حسب حالة البطاقة المحددة.
        /// </summary>
        private void RefreshCardControls()
        {
            // Every action is hidden first. Each state branch below reveals only the actions it
            // allows, so no button from an earlier card stays visible.
            _btnDispose.Visibility = Visibility.Collapsed;
            _btnReactivate.Visibility = Visibility.Collapsed;
            _btnClearFlag.Visibility = Visibility.Collapsed;
            _btnOpenEvents.Visibility = Visibility.Collapsed;
            _btnCapitalize.Visibility = Visibility.Collapsed;
            _btnQuickImprove.Visibility = Visibility.Collapsed;
            _btnQuickTransfer.Visibility = Visibility.Collapsed;
            _btnQuickPrintDoc.Visibility = Visibility.Collapsed;

            var card = _currentCard;
            // A new or draft card has no state actions and stays fully editable.
            if (card == null)
            {
                _lblState.Text = "بطاقة جديدة — احفظها لتظهر إجراءات الحالة.";
                SetCardFieldsLocked(false);
                return;
            }

            _btnOpenEvents.Visibility = _events.HasSchema
                ? Visibility.Visible
                : Visibility.Collapsed;
            _btnQuickPrintDoc.Visibility = Visibility.Visible;
            // Improve and transfer are offered only for cards that are not disposed, and only with
            // write rights.
            if (!card.IsDisposed)
            {
                _btnQuickImprove.Visibility = _canWrite ? Visibility.Visible : Visibility.Collapsed;
                _btnQuickTransfer.Visibility = _canWrite ? Visibility.Visible : Visibility.Collapsed;
            }

            // The idle check comes before the disposal checks. An idle card therefore always stays
            // editable and shows only the dispose action.
            if (card.IsIdle)
            {
                _lblState.Text = card.IsActive
                    ? "حالة خاملة: تكلفة قيد الرسملة/التجهيز ولا تستهلك إلا بعد التفعيل."
                    : "غير نشطة بلا استهلاك.";
                SetCardFieldsLocked(false);
                _btnDispose.Visibility = Visibility.Visible;
                return;
            }

            // The flag comes from the grid row that LoadCards computed. A missing column or null
            // value counts as no disposal entry.
            var hasDisposalEntry = _currentRow != null
                && _currentRow.Row.Table.Columns.Contains("HasDisposalEntry")
                && _currentRow["HasDisposalEntry"] != DBNull.Value
                && Convert.ToBoolean(_currentRow["HasDisposalEntry"]);
            // Only a disposal with a linked entry locks the form. The label adds the linked
            // entry's second tuple value when the lookup finds it.
            if (card.IsDisposed & hasDisposalEntry)
            {
                var linked = _service.FindDisposalEntry(card);
                _lblState.Text = "مغلق بتصرف في الأصل" + (linked.HasValue ? " (" + linked.Value.Item2 + ")" : string.Empty)
                    + " — " + card.DisposalDate.Value.ToString("yyyy-MM-dd") + ". البطاقة مقفلة للتعديل.";
                SetCardFieldsLocked(true);
                return;
            }

            SetCardFieldsLocked(false);

            // A disposal date without an entry leaves the card editable. It offers to dispose
            // properly or to clear the flag.
            if (card.IsDisposed)
            {
                _lblState.Text = "مغلق بتاريخ " + card.DisposalDate.Value.ToString("yyyy-MM-dd") + " بلا قيد تصرف مرتبط.";
                _btnDispose.Visibility = Visibility.Visible;
                _btnClearFlag.Visibility = Visibility.Visible;
                return;
            }

            // Inactive cards offer reactivation and disposal, but not capitalization.
            if (!card.IsActive)
            {
                _lblState.Text = "غير نشط (لا إهلاك) — استخدم «إعادة إلى الخدمة» لإلغاء الخطأ قبل أي تصرف.";
                _btnReactivate.Visibility = Visibility.Visible;
                _btnDispose.Visibility = Visibility.Visible;
                return;
            }

            // The active label is built from pieces: depreciable or not, held for sale, and any
            // life revision with its remaining months.
            _lblState.Text = (card.IsDepreciable ? "نشط — يُرحّل له استهلاك." : "نشط غير قابل للإهلاك.")
                + (card.IsHeldForSale ? " محتفظ به للبيع." : string.Empty)
                + (card.Revision != null ? " مراجعة عمر من " + DepreciationScheduleCalculator.MonthText(card.Revision.EffectiveMonth) + " = المتبقي " + card.Revision.RemainingMonths.ToString() + " شهر" : string.Empty)
                + " — القسط الشهري تشرحه معاينة الإهلاك.";
            _btnDispose.Visibility = Visibility.Visible;
            // On a capital-work account, capitalization is shown and the label is replaced with
            // instructions to move the asset to an in-service account first.
            if (IsCapitalWorkInProgressAccount(card.AssetAccountCode))
            {
                _btnCapitalize.Visibility = Visibility.Visible;
                _lblState.Text = "الأصل على حساب أعمال رأسمالية (" + card.AssetAccountCode + "). حوّله إلى حساب الأصل المفعَّل من «رسملة المصروفات» قبل بدء الإهلاك.";
            }
        }

        /// <summary>
        /// يتعرف على أن حساب الأصل حساب أعمال رأسمالية قيد التنفيذ.
        /// </summary>
        private static bool IsCapitalWorkInProgressAccount(string assetAccountCode)
        {
            // Empty codes are not capital work. Any exception from the chart mapping is also
            // treated as not capital work, so the check never throws.
            if (string.IsNullOrWhiteSpace(assetAccountCode))
                return false;
            try
            {
                return RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.CapitalExpenditureIn
                    .Matches(assetAccountCode.Trim());
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void LoadAcquisitionCandidates()
        {
            // Without write rights this only shows a toast. The selected asset account, or 0 when
            // none is chosen, filters the candidate purchase entries.
            if (!_canWrite)
            {
                _toast.Show("لا تملك صلاحية التعديل.", false);
                return;
            }
            try
            {
                int selectedAccount = _pickAsset != null ? _pickAsset.SelectedAccountId : 0;
                var candidates = _capitalization.GetCandidates(selectedAccount, 20, null);
                if (candidates.Count == 0)
                {
                    _toast.Show(selectedAccount > 0
                        ? "لا توجد قيود شراء نشطة مناسبة لحساب الأصل المحدد. اختر حساباً آخر أو أنجز التسجيل المحاسبي أولاً."
                        : "لا توجد قيود شراء نشطة مناسبة. أنجز التسجيل المحاسبي أو حدد حساب الأصل لترشيح المناسب.", false);
                    return;
                }

                var idx = DaqiqDialogs.Choose(FindWinFormsOwner(), "إنشاء من قيد شراء", "كل قيد يتضمن حساب أصل (مدين) وآخر دائن مؤهل. حدد السجل المطلوب"
                    + (selectedAccount > 0 ? " (مرشح حسب حساب الأصل المحدد)" : " (كل الحسابات)") + ":", candidates.Select(x => x.Display).ToArray());
                // A cancelled or out-of-range choice leaves the form untouched. A null card built
                // from the candidate also stops here.
                if (idx < 0 || idx >= candidates.Count) return;
                var pick = candidates[idx];
                var fromCard = _capitalization.BuildCardFromCandidate(pick);
                if (fromCard == null) return;
                ApplyAcquisitionPrefillToForm(fromCard, "سحب من قيد شراء " + pick.RegHeadCode);
                // The pending entry and supplier are set after the prefill, because
                // ApplyAcquisitionPrefillToForm resets both to 0. They are applied on the next
                // save by PersistCard.
                _pendingAcquisitionRegHeadID = pick.RegHeadID;
                _pendingSupplierAccountID = fromCard.SupplierAccountID ?? 0;
                _toast.Show("حُمِّلت الحقول من " + pick.RegHeadCode + ". راجع العمر والنسبة ثم اضغط «حفظ البطاقة»."
                    + (pick.CounterIsSupplier ? " (المورد: " + pick.CounterAccountName + ")" : string.Empty), true);
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر استخراج بيانات قيد الشراء", "فشل تحميل قائمة القيود المؤهلة.");
            }
        }

        /// <summary>
        /// يعبّئ النموذج الرئيسي من رأس اقتناء. لا ينشئ قيداً.
        /// </summary>
        private void ApplyAcquisitionPrefillToForm(FixedAssetCard u, string modeTitle)
        {
            // This fills the form as a new card with no current asset. Opening accumulated
            // depreciation and the custom start are always reset; every other field comes from the
            // prefilled card.
            try
            {
                _loadingCard = true;
                _startSuggestedByCode = false;
                _currentAssetId = 0;
                _currentCard = null;
                _currentRow = null;
                _pendingAcquisitionRegHeadID = 0;
                _pendingSupplierAccountID = 0;
                _txtMode.Text = modeTitle;
                _txtCode.Text = u.AssetCode ?? string.Empty;
                _txtName.Text = u.AssetName ?? string.Empty;
                _cmbClass.SelectedValue = u.AssetClassID ?? 0;
                _chkDepreciable.IsChecked = u.IsDepreciable;
                if (u.AssetAccountID > 0) _pickAsset.SetSelectedById(u.AssetAccountID);
                if (u.AccumDepAccountID > 0) _pickAccum.SetSelectedById(u.AccumDepAccountID);
                if (u.DepExpenseAccountID > 0) _pickExpense.SetSelectedById(u.DepExpenseAccountID);
                _cmbCostCenter.SelectedValue = u.CostCenterID ?? 0;
                _dtAcq.SelectedDate = u.AcquisitionDate;
                _txtCost.Text = u.Cost.ToString("0.############", CultureInfo.InvariantCulture);
                _txtResidual.Text = u.ResidualValue.ToString("0.############", CultureInfo.InvariantCulture);
                _cmbMethod.SelectedValue = DepreciationScheduleCalculator.IsDecliningBalance(u.DepreciationMethod) ? 1
                    : (DepreciationScheduleCalculator.IsUnitsOfProduction(u.DepreciationMethod) ? 2 : 0);
                _syncingLife = true;
                _txtLife.Text = u.UsefulLifeMonths.ToString(CultureInfo.InvariantCulture);
                _txtRate.Text = RatePercentFor(u);
                _decliningRateTouched = DepreciationScheduleCalculator.IsDecliningBalance(u.DepreciationMethod)
                    && u.AnnualRate.HasValue && u.AnnualRate.Value > 0;
                _syncingLife = false;
                _txtOpeningAccum.Text = "0";
                _dtOpeningAsOf.SelectedDate = null;
                _chkCustomStart.IsChecked = false;
                _dtStart.SelectedDate = null;
                _txtSerial.Text = u.SerialNo ?? string.Empty;
                _txtLocation.Text = u.Location ?? string.Empty;
                _txtCustodian.Text = u.Custodian ?? string.Empty;
                _txtNotes.Text = u.Notes ?? string.Empty;
                _expAccounts.IsExpanded = true;
            }
            finally
            {
                _loadingCard = false;
            }
            SetCardFieldsLocked(false);
            ApplyDepreciationMode();
            RefreshCardControls();
            UpdateOpeningRule();
            UpdateInstallmentPreview();
            _txtName.Focus();
        }

        private void BtnCapitalize_Click(object sender, RoutedEventArgs e)
        {
            // Capitalization needs write rights and a loaded card. The target is whatever the
            // asset picker now shows, so the user must first switch it away from the capital-work
            // account.
            if (!_canWrite)
            {
                _toast.Show("لا تملك صلاحية الرسملة.", false);
                return;
            }
            var card = _currentCard;
            if (card == null)
            {
                _toast.Show("حدد بطاقة أصل أولاً.", false);
                return;
            }
            var targetAccountId = _pickAsset != null ? _pickAsset.SelectedAccountId : 0;
            // A target equal to the card's stored account is refused, because the entry must move
            // the cost to a different account.
            if (targetAccountId <= 0 || targetAccountId == card.AssetAccountID)
            {
                _toast.Show("حدد في البطاقة حساب «أصول مفعلة» غير حساب الأعمال الرأسمالية أولاً، ثم انقر «رسملة المصروفات».", false);
                return;
            }

            try
            {
                // The in-service date is the custom start date when it is ticked and set.
                // Otherwise it is the fiscal context's default document date.
                var at = _chkCustomStart != null && (_chkCustomStart.IsChecked ?? false) && _dtStart != null && _dtStart.SelectedDate.HasValue
                    ? _dtStart.SelectedDate.Value.Date
                    : DaqiqFiscalYearContext.GetDefaultDocumentDate().Date;
                var request = new AssetCapitalizationRequest
                {
                    AssetID = card.AssetID,
                    InServiceDate = at,
                    TargetAssetAccountID = targetAccountId,
                    TargetAccumDepAccountID = _pickAccum != null ? _pickAccum.SelectedAccountId : 0,
                    TargetDepExpenseAccountID = _pickExpense != null ? _pickExpense.SelectedAccountId : 0,
                    IncludePendingCosts = true,
                    UsefulLifeMonths = (int)ParseDec(_txtLife.Text)
                };
                var preview = _capitalization.BuildPreview(request);
                // The preview decides whether posting is possible. A blocked preview shows its
                // reason and posts nothing.
                if (!preview.CanPost)
                {
                    _toast.Show(preview.BlockReason, false);
                    return;
                }

                var lines = string.Join(Environment.NewLine, preview.EntryLines.Select(x => (x.Debit > 0 ? "مدين " + x.Debit.ToString("N2") : "دائن " + x.Credit.ToString("N2")) + " — " + x.Account));
                var warnings = string.Join(Environment.NewLine, preview.Warnings.Select(x => "تنبيه دفتري: " + x).Concat(preview.Infos.Select(x => "ملاحظة: " + x)));
                // The confirmation lists the card changes, every entry line as a debit or credit
                // with its account, and all warnings and notes. Declining here cancels before any
                // post.
                if (_confirm != null && !_confirm.Invoke("تأكيد رسملة المصروفات", "سيُرحَّل قيد رسملة للأصل " + card.AssetCode + " — " + card.AssetName + "، بتاريخ الإدخال في الخدمة " + request.InServiceDate.ToString("yyyy-MM-dd") + "." + Environment.NewLine + Environment.NewLine + preview.CardChangeSummary + Environment.NewLine + Environment.NewLine + lines + Environment.NewLine + Environment.NewLine + warnings + Environment.NewLine + Environment.NewLine + "استمرار؟"))
                    return;

                var result = _capitalization.Post(request, _userId);
                _toast.Show(result.Message.Replace(Environment.NewLine, "; "), result.Success);
                if (result.Success)
                {
                    // After a successful post the grid is reloaded and the same asset reselected,
                    // so the form shows the capitalized account and the new state.
                    LoadCards();
                    RestoreCard();
                }
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر رسملة الأصل", "فشل التحقق أو الترحيل. لم يتغير أي مبلغ أو حالة.");
            }
        }

        private void BtnOpenEvents_Click(object sender, RoutedEventArgs e)
        {
            // The asset id is stored in a static before any window is shown, so either the open
            // events window or a new one can pick it up.
            if (_currentAssetId <= 0)
            {
                _toast.Show("حدد بطاقة أصل أولاً.", false);
                return;
            }
            try
            {
                var owner = FindWinFormsOwner();
                var required = PermissionKeys.Can.View(PermissionKeys.Module.Assets);
                if (!PermissionUI.EnsureCanView(required, owner))
                    return;

                // سجل واحد فقط مفتوح: إبراز النسخة الحالية بدلاً من فتح اثنتين.
                AssetEventsWpfSurface.PendingPreselectAssetId = _currentAssetId;
                // Only one events window is used. An existing one is restored from minimized and
                // brought forward instead of a second being opened.
                foreach (System.Windows.Forms.Form open in System.Windows.Forms.Application.OpenForms)
                {
                    var existing = open as FrmAssetEventsWpfHost;
                    if (existing != null && !existing.IsDisposed)
                    {
                        if (existing.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                            existing.WindowState = System.Windows.Forms.FormWindowState.Normal;
                        existing.BringToFront();
                        existing.Activate();
                        return;
                    }
                }

                var host = new FrmAssetEventsWpfHost();
                // A new window joins the owner's MDI parent, or the owner itself when it is an MDI
                // container. Otherwise it is shown owned by the owner, or unowned when there is no
                // usable owner.
                var mdi = owner != null && owner.MdiParent != null ? owner.MdiParent
                    : (owner != null && owner.IsMdiContainer ? owner : null);
                if (mdi != null)
                {
                    host.MdiParent = mdi;
                    host.Show();
                }
                else if (owner != null && !owner.IsDisposed)
                    host.Show(owner);
                else
                    host.Show();
                host.BringToFront();
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر فتح سجل الحركات", "فشل فتح نافذة حركات الأصل.");
            }
        }

        private bool IsDeclining()
        {
            // This reads the method from the combo. It is false when nothing is selected.
            var m = _cmbMethod?.SelectedItem as AccountPickerOption;
            return m != null && DepreciationScheduleCalculator.IsDecliningBalance(m.Code);
        }

        /// <summary>
        /// النسبة المعروضة لبطاقة مُسجلة: للرصيد المتناقص من النسبة المخزنة،
        /// غير ذلك مشتقة من المدة.
        /// </summary>
        private static string RatePercentFor(FixedAssetCard card)
        {
            // A missing card or a life of 0 or less gives an empty rate. Declining balance asks
            // the calculator with no revision and keeps more decimals than straight line.
            if (card == null || card.UsefulLifeMonths <= 0)
                return string.Empty;
            if (!DepreciationScheduleCalculator.IsDecliningBalance(card.DepreciationMethod))
                return DepreciationScheduleCalculator.AnnualRatePercent(card.UsefulLifeMonths)
                    .ToString("0.######", CultureInfo.InvariantCulture);
            return DepreciationScheduleCalculator.DecliningRatePercent(card, (DepreciationRevision)null)
                .ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// المدة → النسبة. في الرصيد المتناقص تتبعها النسبة ما لم يعدلها المستخدم.
        /// </summary>
        private void SyncRateFromMonths()
        {
            // The rate is re-derived on each life change unless a declining rate was set by hand.
            // A life of 0 or less clears the rate. The preview refresh comes from the separate
            // life handler wired in WirePreviewEvents.
            if (_syncingLife)
                return;
            try
            {
                _syncingLife = true;
                int life = (int)ParseDec(_txtLife.Text);
                if (IsDeclining())
                {
                    if (!_decliningRateTouched)
                        _txtRate.Text = life > 0
                            ? DepreciationScheduleCalculator.DoubleDecliningRatePercent(life)
                                .ToString("0.########", CultureInfo.InvariantCulture)
                            : string.Empty;
                }
                else
                    _txtRate.Text = life > 0
                        ? DepreciationScheduleCalculator.AnnualRatePercent(life).ToString("0.######", CultureInfo.InvariantCulture)
                        : string.Empty;
            }
            finally
            {
                _syncingLife = false;
            }
        }

        /// <summary>
        /// النسبة → المدة. في الرصيد المتناقص تُعتبر النسبة معدلة يدوياً.
        /// </summary>
        private void SyncMonthsFromRate()
        {
            // Under declining balance a typed rate never changes the life; it only marks the rate
            // as manual. Under other methods the life is derived from the rate, and an empty or
            // zero result leaves the life box empty.
            if (_syncingLife)
                return;
            if (IsDeclining())
            {
                _decliningRateTouched = true;
                UpdateInstallmentPreview();
                return;
            }
            try
            {
                _syncingLife = true;
                int months = DepreciationScheduleCalculator.UsefulLifeMonthsFromRate(ParseDec(_txtRate.Text));
                _txtLife.Text = months > 0 ? months.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
            finally
            {
                _syncingLife = false;
            }
            UpdateInstallmentPreview();
        }

        /// <summary>
        /// يعيد حساب النسبة من المدة وفق الطريقة الحالية.
        /// </summary>
        private void RecomputeRateFromLife()
        {
            // Clearing the manual marker first makes the following sync overwrite the rate even
            // under declining balance.
            _decliningRateTouched = false;
            SyncRateFromMonths();
        }

        private FixedAssetCard BuildFormCard()
        {
            // Values the form does not edit are taken from the loaded card, or defaults for a new
            // one. These are active flag, status, disposal date and head, and tax rate. Saving
            // therefore never changes them unless a caller overrides them afterwards.
            var m = _cmbMethod?.SelectedItem as AccountPickerOption;
            return new FixedAssetCard
            {
                AssetID = _currentAssetId,
                AssetCode = _txtCode.Text?.Trim(),
                AssetName = _txtName.Text?.Trim(),
                AssetClassID = GetSelectedId(_cmbClass) > 0 ? (int?)GetSelectedId(_cmbClass) : null,
                IsDepreciable = _chkDepreciable.IsChecked ?? false,
                AssetAccountID = _pickAsset.SelectedAccountId,
                AssetAccountCode = _pickAsset.SelectedAccountCode ?? string.Empty,
                AccumDepAccountID = _pickAccum.SelectedAccountId,
                DepExpenseAccountID = _pickExpense.SelectedAccountId,
                CostCenterID = GetSelectedId(_cmbCostCenter) > 0 ? (int?)GetSelectedId(_cmbCostCenter) : null,
                AcquisitionDate = _dtAcq.SelectedDate ?? DaqiqFiscalYearContext.GetDefaultDocumentDate().Date,
                Cost = ParseDec(_txtCost.Text),
                ResidualValue = ParseDec(_txtResidual.Text),
                UsefulLifeMonths = (int)ParseDec(_txtLife.Text),
                DepreciationMethod = m != null && !string.IsNullOrWhiteSpace(m.Code) ? m.Code : DepreciationMethodStraightLine,
                AnnualRate = IsDeclining() && ParseDec(_txtRate.Text) > 0
                    ? (decimal?)ParseDec(_txtRate.Text)
                    : null,
                OpeningAccumDep = ParseDec(_txtOpeningAccum.Text),
                OpeningAccumAsOf = _dtOpeningAsOf.SelectedDate,
                DepreciationStart = (_chkCustomStart.IsChecked ?? false) ? _dtStart.SelectedDate : null,
                SerialNo = _txtSerial.Text?.Trim(),
                Location = _txtLocation.Text?.Trim(),
                Custodian = _txtCustodian.Text?.Trim(),
                IsActive = _currentCard?.IsActive ?? true,
                Status = _currentCard?.Status ?? AssetCardStatus.Active,
                DisposalDate = _currentCard?.DisposalDate,
                DisposalRegHeadID = _currentCard?.DisposalRegHeadID,
                // قناة الأصل↔الدفتر: لا تُمسح إذا لم يكن هناك سحب جديد من قيد.
                AcquisitionRegHeadID = _currentCard?.AcquisitionRegHeadID
                    ?? (_pendingAcquisitionRegHeadID > 0 ? (int?)_pendingAcquisitionRegHeadID : null),
                SupplierAccountID = _currentCard?.SupplierAccountID
                    ?? (_pendingSupplierAccountID > 0 ? (int?)_pendingSupplierAccountID : null),
                TaxAnnualRate = _currentCard?.TaxAnnualRate,
                Notes = _txtNotes.Text?.Trim()
            };
        }

        // ---------------------- الرصيد الافتتاحي ومعاينة القسط ----------------------

        private void UpdateOpeningBehavior()
        {
            // The rule text is refreshed before the date suggestion, so the bar describes the
            // current amount even when no date can be derived.
            UpdateOpeningRule();
            SuggestOpeningAsOf();
        }

        /// <summary>
        /// يقترح تاريخ مجمع الإهلاك الافتتاحي من المبلغ والقسط الشهري ما لم يحدده المستخدم.
        /// </summary>
        private void SuggestOpeningAsOf()
        {
            // No suggestion is made while loading or while a suggestion is being written, nor for
            // an opening amount of 0 or less. A date set by the user and not by code is kept.
            if (_loadingCard || _settingStartByCode)
                return;
            decimal openingAccum = ParseDec(_txtOpeningAccum.Text);
            if (openingAccum <= 0)
                return;
            if (_dtOpeningAsOf.SelectedDate.HasValue && !_startSuggestedByCode)
                return;

            // A throwaway card with only the figures needed to derive the date is built. Without a
            // positive monthly installment there is nothing to count back from, so no date is set.
            var probe = new FixedAssetCard
            {
                AcquisitionDate = _dtAcq.SelectedDate ?? DaqiqFiscalYearContext.GetDefaultDocumentDate().Date,
                Cost = ParseDec(_txtCost.Text),
                ResidualValue = ParseDec(_txtResidual.Text),
                UsefulLifeMonths = (int)ParseDec(_txtLife.Text),
                OpeningAccumDep = openingAccum
            };
            if (probe.MonthlyInstallment <= 0)
                return;
            var asOf = DepreciationScheduleCalculator.DeriveOpeningAccumAsOf(probe);
            if (!asOf.HasValue)
                return;
            try
            {
                // The flag makes the date handler keep _startSuggestedByCode set. The finally
                // block lowers it even if setting the date throws.
                _settingStartByCode = true;
                _dtOpeningAsOf.SelectedDate = asOf.Value;
                _startSuggestedByCode = true;
            }
            finally
            {
                _settingStartByCode = false;
            }
        }

        private void UpdateOpeningRule()
        {
            // The rule bar is shown only for an opening amount above zero, with the service's
            // description of how that amount applies to the current form.
            if (ParseDec(_txtOpeningAccum.Text) <= 0)
            {
                _openingRuleBar.Visibility = Visibility.Collapsed;
                return;
            }
            var card = BuildFormCard();
            _lblOpeningRule.Text = FixedAssetService.DescribeOpeningRule(card) + " — يمكن تعديل التاريخ يدوياً.";
            _openingRuleBar.Visibility = Visibility.Visible;
        }

        private void UpdateInstallmentPreview()
        {
            // Nothing is shown until every control the preview reads exists, because handlers can
            // fire while BuildSidebar is still creating them.
            if (_txtCost == null || _txtLife == null || _lblInstallment == null || _txtOpeningAccum == null || _dtStart == null)
                return;
            if (_chkDepreciable != null && !(_chkDepreciable.IsChecked ?? false))
            {
                _lblInstallment.Text = "غير قابل للإهلاك.";
                return;
            }
            // The opening as-of date is suggested first, so the card built next already carries
            // it.
            SuggestOpeningAsOf();
            var card = BuildFormCard();
            // A life revision is carried over only when the form still shows the loaded asset. A
            // draft or copy is previewed without it.
            if (_currentCard != null && _currentCard.AssetID == card.AssetID)
                card.Revision = _currentCard.Revision;
            if (card.Cost > 0 && card.EffectiveResidualValue < card.Cost && card.UsefulLifeMonths > 0)
            {
                decimal accumulated = card.OpeningAccumDep;
                DateTime resumeMonth = card.ResumeMonthWithoutRuns;
                // If the grid row has posted runs, the preview continues from them. It uses the
                // row's accumulated depreciation and resumes one month after the last run.
                // Otherwise it uses the opening amount and the card's own resume month.
                if (_currentRow != null && _currentRow.Row.Table.Columns.Contains("LastRunYear") && _currentRow["LastRunYear"] != DBNull.Value)
                {
                    accumulated = FormKit.SafeDec(_currentRow, "AccumulatedDepreciation", 0m);
                    // For example, a last run in month 12 resumes in month 1 of the next year,
                    // because AddMonths rolls the year.
                    resumeMonth = new DateTime(Convert.ToInt32(_currentRow["LastRunYear"]), Convert.ToInt32(_currentRow["LastRunMonth"]), 1).AddMonths(1);
                }
                decimal installment = DepreciationScheduleCalculator.DisplayInstallment(card, accumulated, resumeMonth);
                int remaining = DepreciationScheduleCalculator.RemainingMonths(card, accumulated, resumeMonth);
                DateTime? endMonth = DepreciationScheduleCalculator.ProjectedEndMonth(card, accumulated, resumeMonth);
                string methodCaption = DepreciationScheduleCalculator.MethodCaption(card.EffectiveMethod);
                // Units of production shows a manual-usage message instead of an installment, even
                // though the figures above were computed.
                if (DepreciationScheduleCalculator.RequiresManualUsage(card))
                {
                    _lblInstallment.Text = "طريقة وحدات الإنتاج تتطلب إدخال الاستخدام يدوياً؛ لا قسط شهري تلقائي.";
                    return;
                }
                // The annual figure is twelve times the monthly one, so an installment of 100
                // shows an annual 1200. The remaining months and end month are added only when
                // both exist.
                _lblInstallment.Text = string.Format("{0}: القسط الشهري {1:N2} — السنوي {2:N2} — النسبة {3:0.######}%", methodCaption, installment, installment * 12m, card.EffectiveAnnualRatePercent)
                    + (remaining > 0 && endMonth.HasValue ? string.Format(" — المتبقي {0} شهر حتى {1:yyyy-MM}", remaining, endMonth.Value) : " — لا أشهر متبقية.")
                    + (card.Revision != null ? " — بعد مراجعة العمر من " + DepreciationScheduleCalculator.MonthText(card.Revision.EffectiveMonth) : string.Empty);
                return;
            }
            _lblInstallment.Text = "أكمل التكلفة والعمر لمعاينة القسط.";
        }

        private void PickAsset_SelectionChanged()
        {
            // Auto-filling is skipped during loads and until all three pickers exist. Any
            // exception is ignored, leaving the user's manual choices.
            if (_loadingCard)
                return;
            if (_pickAsset == null || _pickAccum == null || _pickExpense == null)
                return;
            try
            {
                string code = _pickAsset.SelectedAccountCode;
                if (string.IsNullOrWhiteSpace(code))
                    return;
                // The prefix warning is only a toast; the account stays selected.
                string warning = AccountPrefixWarning(code.Trim());
                if (warning != null)
                    _toast.Show(warning, false);

                string trimmed = code.Trim();
                bool inBuild = IsCapitalWorkInProgressAccount(trimmed);
                // Picking a capital-work account turns depreciation off and stops here. Unchecking
                // then triggers ApplyDepreciationMode, and no counter accounts or code are
                // suggested in this pass.
                if (inBuild && (_chkDepreciable.IsChecked ?? false))
                {
                    _chkDepreciable.IsChecked = false;
                    return;
                }
                // This applies when a card stored on a capital-work account is switched to another
                // account while depreciation is off. Depreciation is re-enabled only when
                // IsAssetAccountCode is false for the new code.
                if (!inBuild && _currentCard != null && IsCapitalWorkInProgressAccount(_currentCard.AssetAccountCode))
                {
                    if (!(_chkDepreciable.IsChecked ?? false) && !FixedAssetService.IsAssetAccountCode(trimmed))
                    {
                        _chkDepreciable.IsChecked = true;
                        _toast.Show("تم تفعيل الإهلاك لأن الحساب لم يعد حساب أعمال رأسمالية.", true);
                    }
                }

                // Suggested accumulated and expense accounts, from the first and fourth tuple
                // values, fill only pickers that are still empty. A code is suggested only for a
                // new card with an empty code box.
                var counters = _service.SuggestCounterAccounts(code);
                if (counters.Item1 > 0 && _pickAccum.SelectedAccountId <= 0)
                    _pickAccum.SetSelectedById(counters.Item1);
                if (counters.Item4 > 0 && _pickExpense.SelectedAccountId <= 0)
                    _pickExpense.SetSelectedById(counters.Item4);
                if (_currentAssetId == 0 && string.IsNullOrWhiteSpace(_txtCode.Text))
                    _txtCode.Text = _service.SuggestNextAssetCode(code);
            }
            catch (Exception)
            {
                // الاقتراح اختياري؛ يبقى الاختيار اليدوي.
            }
        }

        private static string AccountPrefixWarning(string accountCode)
        {
            // The check uses ordinal prefixes. Codes starting with 22 or 129 get the
            // accumulated-depreciation warning, 3 the expense warning, and 4 the revenue warning.
            // Any other code returns null and no toast is shown.
            if (accountCode.StartsWith("22", StringComparison.Ordinal) || accountCode.StartsWith("129", StringComparison.Ordinal))
                return "الحساب المختار حساب مجمع إهلاك وليس حساب أصل.";
            if (accountCode.StartsWith("3", StringComparison.Ordinal))
                return "الحساب المختار حساب مصروفات وليس حساب أصل.";
            if (accountCode.StartsWith("4", StringComparison.Ordinal))
                return "الحساب المختار حساب إيرادات وليس حساب أصل.";
            return null;
        }

        // ---------------------- الإجراءات ----------------------

        private void SaveCurrent()
        {
            // Without write rights nothing is saved. A failed save has already shown its error
            // inside PersistCard, so this just returns.
            if (!_canWrite)
            {
                _toast.Show("لا تملك صلاحية الحفظ.", false);
                return;
            }
            try
            {
                var card = BuildFormCard();
                if (!PersistCard(card))
                    return;
                // The asset is saved even when linking failed. The user gets an error dialog
                // instead of the success toast, and the stored error is cleared so it is not shown
                // twice.
                if (_lastLinkError != null)
                {
                    string linkError = _lastLinkError;
                    _lastLinkError = null;
                    DaqiqDialogs.Error(this, "ربط قيد الشراء", "حُفظ الأصل " + card.AssetCode + " لكن تعذر ربطه بقيد الشراء:" + Environment.NewLine + linkError, "اربط القيد لاحقاً من سجل الحركات.", null);
                    return;
                }
                _toast.Show("تم حفظ بطاقة الأصل " + card.AssetCode + ".", true);
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر حفظ البطاقة", "فشل حفظ بطاقة الأصل. لم يتغير أي شيء.");
            }
        }

        private bool PersistCard(FixedAssetCard card)
        {
            // The service returns null on success or an error message. On error the form and the
            // grid stay exactly as they were.
            string error = _service.SaveCard(card, _userId);
            if (error != null)
            {
                _toast.Show(error, false);
                return false;
            }
            // The link runs only when a purchase entry is pending and the card has an id after
            // saving. For a new card that id exists only if SaveCard filled it in. The pending
            // values are cleared after any attempt.
            if (_pendingAcquisitionRegHeadID > 0 && card.AssetID > 0)
            {
                _lastLinkError = _capitalization.LinkAcquisitionEntry(card.AssetID, _pendingAcquisitionRegHeadID);
                _pendingAcquisitionRegHeadID = 0;
                _pendingSupplierAccountID = 0;
            }
            // The saved id becomes current before the reload, so RestoreCard can find and reselect
            // the row. The final Reset marks the reloaded form clean.
            _currentAssetId = card.AssetID;
            LoadCards();
            RestoreCard();
            _tracker.Reset();
            return true;
        }

        private void RestoreCard()
        {
            // The search uses the filtered view. If the current search hides the saved row,
            // nothing is reselected and the form keeps its content.
            if (_currentAssetId <= 0 || _cards == null)
                return;
            foreach (DataRowView view in _cards.DefaultView)
            {
                if (FormKit.SafeInt(view, "AssetID", 0) != _currentAssetId)
                    continue;
                _grid.SelectedItem = view;
                LoadSelectedCard();
                return;
            }
        }

        private void BtnReactivate_Click(object sender, RoutedEventArgs e)
        {
            // Reactivation quietly does nothing without write rights or a loaded card.
            if (!_canWrite || _currentCard == null)
                return;
            if (_confirm != null && !_confirm.Invoke("إعادة إلى الخدمة", "سيُعاد الأصل إلى حالة «نشط» ويُستأنف الإهلاك. متابعة؟"))
                return;
            try
            {
                // The card is built from the form, so any unsaved edits are saved together with
                // the active flag.
                var card = BuildFormCard();
                card.IsActive = true;
                if (!PersistCard(card))
                    return;
                _toast.Show("أُعيد الأصل " + card.AssetCode + " إلى الخدمة.", true);
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر إعادة الأصل إلى الخدمة", "فشل تحديث حالة الأصل. لم يتغير أي شيء.");
            }
        }

        private void BtnClearFlag_Click(object sender, RoutedEventArgs e)
        {
            if (!_canWrite || _currentCard == null)
                return;
            if (_confirm != null && !_confirm.Invoke("إلغاء البيع فقط", "سيُمسح تاريخ التصرف من البطاقة ويعود الأصل نشطاً دون أي قيود. متابعة؟"))
                return;
            try
            {
                // Only the disposal date is cleared and the card activated. The disposal head id
                // copied by BuildFormCard is kept, and no entry is posted or reversed.
                var card = BuildFormCard();
                card.DisposalDate = null;
                card.IsActive = true;
                if (!PersistCard(card))
                    return;
                _toast.Show("أُلغي التصرف في الأصل " + card.AssetCode + " وعاد نشطاً.", true);
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر إلغاء التصرف", "فشل مسح التصرف من البطاقة. لم يتغير أي شيء.");
            }
        }

        private void BtnDispose_Click(object sender, RoutedEventArgs e)
        {
            // The disposal screen needs a saved asset and its own view permission, checked against
            // the WinForms owner.
            if (_currentAssetId <= 0)
            {
                _toast.Show("حدد بطاقة أصل أولاً.", false);
                return;
            }
            try
            {
                var owner = FindWinFormsOwner();
                var required = PermissionKeys.Can.View(PermissionKeys.Module.AssetDisposal);
                if (!PermissionUI.EnsureCanView(required, owner))
                    return;

                // The asset to preselect is stored before any window search. If an already open
                // disposal window accepts it directly, the pending value is cleared so it is not
                // applied again later.
                AssetDisposalWpfSurface.PendingPreselectAssetId = _currentAssetId;
                foreach (System.Windows.Forms.Form open in System.Windows.Forms.Application.OpenForms)
                {
                    var existing = open as FrmAssetDisposalWpfHost;
                    if (existing != null && !existing.IsDisposed)
                    {
                        if (existing.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                            existing.WindowState = System.Windows.Forms.FormWindowState.Normal;
                        existing.BringToFront();
                        existing.Activate();
                        if (AssetDisposalWpfSurface.TryPreselectOnOpenSurface(_currentAssetId))
                            AssetDisposalWpfSurface.PendingPreselectAssetId = 0;
                        return;
                    }
                }

                var host = new FrmAssetDisposalWpfHost();
                var mdi = owner != null && owner.MdiParent != null ? owner.MdiParent
                    : (owner != null && owner.IsMdiContainer ? owner : null);
                if (mdi != null)
                {
                    host.MdiParent = mdi;
                    host.Show();
                }
                else if (owner != null && !owner.IsDisposed)
                    host.Show(owner);
                else
                    host.Show();
                host.BringToFront();
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر فتح شاشة التصرف", "فشل فتح نافذة التصرف في الأصل.");
            }
        }

        private static System.Windows.Forms.Form FindWinFormsOwner()
        {
            // The first open asset-cards form is preferred, then the first MDI container. The
            // result is null when neither is open, and callers handle null.
            System.Windows.Forms.Form cardsForm = null;
            System.Windows.Forms.Form mdiForm = null;
            foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
            {
                if (form == null || form.IsDisposed)
                    continue;
                if (cardsForm == null && form is FrmAssetCards)
                    cardsForm = form;
                if (mdiForm == null && form.IsMdiContainer)
                    mdiForm = form;
            }
            return cardsForm ?? mdiForm;
        }

        private void DeleteCurrent()
        {
            // Deleting needs a saved asset and, when a confirmation callback exists, the user's
            // consent. A service error leaves both the form and the grid unchanged.
            if (_currentAssetId <= 0)
            {
                _toast.Show("حدد بطاقة أصل أولاً.", false);
                return;
            }
            if (_confirm != null && !_confirm.Invoke("حذف البطاقة", "سيُحذف الأصل المحدد نهائياً. متابعة؟"))
                return;
            try
            {
                string error = _service.DeleteCard(_currentAssetId, _userId);
                if (error != null)
                {
                    _toast.Show(error, false);
                    return;
                }
                // The form is cleared before the grid reloads, so no stale card stays tied to the
                // deleted id.
                NewCard();
                LoadCards();
                _toast.Show("تم حذف بطاقة الأصل.", true);
            }
            catch (Exception ex)
            {
                Toast(ex, "تعذر حذف البطاقة", "فشل حذف بطاقة الأصل. لم يتغير أي شيء.");
            }
        }

        private void BtnFromEntry_Click(object sender, RoutedEventArgs e)
        {
            LoadAcquisitionCandidates();
        }

        private void BtnQuickNew_Click(object sender, RoutedEventArgs e)
        {
            // Each quick dialog is owned by this control's window, and its callback reloads the
            // grid after changes.
            AssetCockpitDialogs.ShowQuickNewAssetDialog(
                System.Windows.Window.GetWindow(this),
                _userId,
                saved => LoadCards());
        }

        private void BtnQuickImport_Click(object sender, RoutedEventArgs e)
        {
            AssetCockpitDialogs.ShowExcelImportDialog(
                System.Windows.Window.GetWindow(this),
                _userId,
                () => LoadCards());
        }

        private void BtnQuickInventory_Click(object sender, RoutedEventArgs e)
        {
            AssetCockpitDialogs.ShowPhysicalInventoryDialog(
                System.Windows.Window.GetWindow(this),
                _userId,
                () => LoadCards());
        }

        private void BtnQuickImprove_Click(object sender, RoutedEventArgs e)
        {
            // Improve and transfer pass the loaded card, and do nothing when none is loaded.
            if (_currentCard != null)
                AssetCockpitDialogs.ShowQuickImprovementDialog(
                    System.Windows.Window.GetWindow(this),
                    _currentCard,
                    _userId,
                    () => LoadCards());
        }

        private void BtnQuickTransfer_Click(object sender, RoutedEventArgs e)
        {
            if (_currentCard != null)
                AssetCockpitDialogs.ShowQuickTransferDialog(
                    System.Windows.Window.GetWindow(this),
                    _currentCard,
                    _userId,
                    () => LoadCards());
        }

        private void BtnQuickPrintDoc_Click(object sender, RoutedEventArgs e)
        {
            if (_currentCard != null)
                ShowCardDetails(_currentCard);
        }

        private void ShowCardDetails(FixedAssetCard card)
        {
            if (card == null)
                return;
            // The grid row's posted figures are preferred. Without a row, accumulated falls back
            // to the opening amount and net book to cost minus that, floored at 0.
            var accumBalance = _currentRow != null ? FormKit.SafeDec(_currentRow, "AccumulatedDepreciation", 0) : card.OpeningAccumDep;
            var netBook = _currentRow != null ? FormKit.SafeDec(_currentRow, "NetBookValue", 0) : Math.Max(0, card.Cost - accumBalance);
            var acc = !string.IsNullOrWhiteSpace(card.AssetAccountCode) ? card.AssetAccountCode : (_currentRow != null && _currentRow.Row.Table.Columns.Contains("AccountCode") ? Convert.ToString(_currentRow["AccountCode"]) : string.Empty);
            // When the row lacks the account-code columns, the document prints the account ids
            // instead of codes.
            var accumAccount = _currentRow != null && _currentRow.Row.Table.Columns.Contains("AccumDepAccountCode")
                ? Convert.ToString(_currentRow["AccumDepAccountCode"])
                : card.AccumDepAccountID.ToString();
            var depAccount = _currentRow != null && _currentRow.Row.Table.Columns.Contains("DepExpenseAccountCode")
                ? Convert.ToString(_currentRow["DepExpenseAccountCode"])
                : card.DepExpenseAccountID.ToString();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("أمر حركة أصل ثابت");
            sb.AppendLine("تفاصيل البطاقة (عرض فقط).");
            sb.AppendLine("المبالغ مشتقة عند التحميل ولا يُرحَّل أي قيد من هذا المستند.");
            sb.AppendLine("========================================");
            sb.AppendLine();
            sb.AppendLine($"الكود: {card.AssetCode}");
            sb.AppendLine($"الاسم: {card.AssetName}");
            sb.AppendLine($"الفئة: {card.AssetClassName}");
            sb.AppendLine($"تاريخ الاقتناء: {card.AcquisitionDate:yyyy-MM-dd}");
            sb.AppendLine($"التكلفة: {card.Cost:N2}");
            sb.AppendLine($"مجمع الإهلاك: {accumBalance:N2}");
            sb.AppendLine($"القيمة الدفترية الصافية: {netBook:N2}");
            sb.AppendLine($"القيمة المتبقية: {card.ResidualValue:N2}");
            sb.AppendLine($"العمر: {card.UsefulLifeMonths} شهر ({card.UsefulLifeMonths / 12.0:0.##} سنة)");
            sb.AppendLine($"الطريقة: {card.DepreciationMethod}");
            sb.AppendLine($"الحالة: {card.Status}");
            sb.AppendLine($"الموقع: {card.Location}");
            sb.AppendLine($"العهدة: {card.Custodian}");
            sb.AppendLine($"الرقم التسلسلي: {card.SerialNo}");
            sb.AppendLine($"الحساب المرتبط: {acc}");
            sb.AppendLine($"مجمع الإهلاك المرتبط: {accumAccount}");
            sb.AppendLine($"حساب المصروف المرتبط: {depAccount}");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"ملاحظات: {card.Notes}");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine("توقيع المستلم: ____________    توقيع المسؤول: ____________");
            sb.AppendLine();

            var w = new System.Windows.Window
            {
                Title = "تفاصيل الأصل: " + card.AssetName + " (" + card.AssetCode + ")",
                Width = 620,
                Height = 600,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush(),
                Owner = System.Windows.Window.GetWindow(this)
            };
            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var txt = new TextBox
            {
                Text = sb.ToString(),
                IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily("Courier New"),
                FontSize = 12,
                Background = System.Windows.Media.Brushes.White,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid.SetRow(txt, 0);
            grid.Children.Add(txt);

            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var btnPrint = FormKit.ActionButton("طباعة", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 110);
            var btnClose = FormKit.ActionButton("إغلاق", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 90);
            btnClose.Click += (s, a) => w.Close();
            btnPrint.Click += (s, a) =>
            {
                // Printing sends only the text box visual through the standard print dialog, and
                // only after the user confirms.
                var pd = new System.Windows.Controls.PrintDialog();
                if (pd.ShowDialog() == true)
                    pd.PrintVisual(txt, "طباعة تفاصيل الأصل");
            };
            btns.Children.Add(btnPrint);
            btns.Children.Add(btnClose);
            Grid.SetRow(btns, 1);
            grid.Children.Add(btns);

            w.Content = grid;
            // The details window is modal, so the surface waits until it closes.
            w.ShowDialog();
        }

        // ---------------------- الأدوات ----------------------

        private static decimal ParseDec(string text)
        {
            // Unparsable text becomes 0, so empty or invalid number boxes feed zeros into cards,
            // the preview and requests.
            return FormKit.ParseUserDecimal(text, 0m);
        }

        private static int GetSelectedId(ComboBox combo)
        {
            // A null selection, and any value that cannot convert to an int, gives 0, which
            // callers treat as no selection.
            if (combo?.SelectedValue == null)
                return 0;
            try
            {
                return Convert.ToInt32(combo.SelectedValue);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>يسجل الاستثناء ويعرض رسالة مفهومة للمستخدم.</summary>
        private void Toast(Exception ex, string title, string sanitizedMessageFallback)
        {
            // The exception is logged under the accounting category with this surface's name. The
            // user sees only the fallback message, never the exception text.
            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, title, "AssetCardsWpfSurface", null, sanitizedMessageFallback, null, null, null, DaqiqErrorSeverity.Error);
            _toast.Show(sanitizedMessageFallback, false);
        }
    }
}
