/*
 * Hosts the WPF page that creates a new company database on a MySQL server, and a second tab that
 * lists existing company databases so one can be opened. The constructor reads the server
 * connection, the office environment flag and the office master template, builds the whole visual
 * tree in code, and then fills the credential boxes and template defaults. RunCreate checks the
 * form and turns the fiscal card into a CreationOptions snapshot. It then runs the provisioning
 * steps on a background task: create the schema, import the template, grant users, write identity
 * and fiscal data in one transaction, register the office engagement and directory entry, and
 * optionally copy to a cloud profile. Every UI change from that task goes through the Dispatcher,
 * and the shared _busy flag blocks tabs, buttons and dragging until the work ends. The host learns
 * the outcome only through the Succeeded, OpenExistingCompanyRequested, CancelRequested and
 * DragRequested events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Sync;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// نسخة WPF لصفحة «إضافة عميل».
    /// تجمع بين: قسم الهوية والنشاط، قسم التوقيعات، وقسم السنة المالية
    /// (الفترة 1 يناير – 31 ديسمبر افتراضياً). في بيئة مكتب المحاسبة
    /// تظهر بطاقة تكامل مكتب المحاسبة، مع تبويب لفتح شركة موجودة.
    /// </summary>
    public sealed class CreateDatabaseWpfSurface : UserControl
    {
        // ── منطق الأعمال (مستقل عن الشكل) ──
        private readonly string _serverConnTemplate;
        /// <summary>
        /// Path of the SQL template imported into every new database. RunCreate refuses to start if
        /// it is blank or the file is missing, and ProvisionCloudOnlyDatabase reads the same file
        /// again for the cloud copy.
        /// </summary>
        private readonly string _templateSqlPath;
        /// <summary>
        /// Fallback application user. The constructor and RunCreate use it when the app user box is
        /// blank; if it is also blank, MasterDbSchemaManifest.AppUserName is used instead.
        /// </summary>
        private readonly string _defaultUserID;
        /// <summary>
        /// Fallback application password. RunCreate uses it only when the password box is blank or
        /// whitespace.
        /// </summary>
        private readonly string _defaultPassword;
        /// <summary>
        /// Trimmed, never null. It is passed to the portfolio loader to scope the existing-company
        /// list, and to MasterDirectoryService when a company is created.
        /// </summary>
        private readonly string _creatorUserName;
        /// <summary>
        /// Computed once in the constructor and never re-read. It chooses the default activity,
        /// whether the signatures expander starts open, and whether the CPA cards are shown.
        /// </summary>
        private readonly bool _isOfficeEnv;
        private Button _tabAddModeBtn;
        private Button _tabOpenModeBtn;
        private ScrollViewer _addModeView;
        private Grid _openModeView;
        private bool _isOpenExistingMode;
        private TextBox _txtExistingSearch;
        private ComboBox _cmbExistingPartnerFilter;
        private ListBox _lstExistingCompanies;
        /// <summary>
        /// Cache of the last portfolio load. ApplyExistingCompaniesFilter only narrows this list
        /// and never goes back to the server, so searching works offline once loaded.
        /// </summary>
        private List<CompanyPortfolioItem> _existingCompanies = new List<CompanyPortfolioItem>();
        /// <summary>
        /// Becomes true after the first successful load. SetOpenExisting uses it so that switching
        /// tabs again re-filters the cache instead of querying the server.
        /// </summary>
        private bool _existingLoaded;

        private TextBox _txtCompany;
        private TextBox _txtAddress;
        private TextBox _txtPhone;
        private TextBox _txtTaxNumber;
        private TextBox _txtRegNo;
        private TextBox _txtSigAccountant;
        private TextBox _txtSigManager;
        private TextBox _txtSigAuditor;
        private ComboBox _cmbActivity;
        private TextBlock _lblActivityNote;
        private Border _cpaFiscalCard;
        private Border _cpaEngagementCard;
        private CheckBox _chkCpaManaged;
        private CheckBox _chkCreateOfficeReceivable;
        private TextBox _txtClientContactName;
        private TextBox _txtClientContactPhone;
        private TextBox _txtClientFileCode;
        private TextBox _txtFirstYearFee;
        private ComboBox _cmbEngagementType;
        private ComboBox _cmbPartnerCostCenter;
        /// <summary>
        /// May be null when no office template could be loaded. Every reader checks for null before
        /// use, and the engagement card, the partner filter and the default signatures depend on
        /// it.
        /// </summary>
        private CpaOfficeMasterTemplateSnapshot _masterOfficeTemplate;
        private ComboBox _cmbCurrencyPreset;
        private CheckBox _chkUseFiscalYears;
        private StackPanel _fiscalDetailsWrap;
        private TextBox _txtFyName;
        private DatePicker _dtFyStart;
        private DatePicker _dtFyEnd;
        private CheckBox _chkExtendedInc;
        private StackPanel _incDetailsWrap;
        private TextBox _txtIncDocRef;
        private CheckBox _chkGenerateSeries;
        private StackPanel _seriesDetailsWrap;
        private TextBox _txtSeriesFrom;
        private TextBox _txtSeriesTo;
        private CheckBox _chkReadyWithoutWizard;
        private CheckBox _chkProvisionCloudDb;
        private TextBox _txtCloudDbName;
        private StackPanel _cloudDbBoxWrap;
        private TextBox _txtAdminUser;
        private TextBox _txtAppUser;
        private PasswordBox _pwdAdmin;
        private PasswordBox _pwdApp;
        private TextBlock _lblStatus;
        private Button _btnCreateOnly;
        private Button _btnCreateAndOpen;
        private Button _btnOpenSelected;
        private Button _btnCancel;
        /// <summary>
        /// Set only through SetBusy. Event handlers check it on entry, so clicks that arrive while
        /// provisioning runs are ignored even where the control itself is still enabled (the header
        /// drag area, for example).
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Re-entry guard for TrySyncFiscalYearDatesFromName, held while that method writes the two
        /// date pickers.
        /// </summary>
        private bool _suppressFyNameDateSync;

        /// <summary>
        /// Raised on the UI thread after a successful create. The arguments are the unique database
        /// name chosen on the server, the application user and the application password that were
        /// actually used, including any fallbacks.
        /// </summary>
        public event Action<string, string, string> Succeeded;
        /// <summary>
        /// Raised with the selected portfolio item's DbName. The host performs the actual switch to
        /// that database.
        /// </summary>
        public event Action<string> OpenExistingCompanyRequested;
        public event Action CancelRequested;
        /// <summary>
        /// Raised when the header is pressed with the left mouse button while not busy, so the
        /// hosting window can move itself.
        /// </summary>
        public event Action DragRequested;

        /// <summary>
        /// Set by the two create buttons just before RunCreate. On success, a true value skips the
        /// summary message box, on the assumption that the host will open the new company.
        /// </summary>
        public bool OpenAfterCreateRequested { get; private set; }

        /// <summary>
        /// Returns a new unfrozen brush on each call, so each button gets its own instance rather
        /// than sharing one static brush.
        /// </summary>
        static LinearGradientBrush PrimaryGradient() { return new LinearGradientBrush(Color.FromRgb(37, 99, 235), Color.FromRgb(14, 165, 233), 45); }
        static LinearGradientBrush SuccessGradient() { return new LinearGradientBrush(Color.FromRgb(5, 150, 105), Color.FromRgb(16, 185, 129), 45); }


        // ─────────────────────────────────────────────────────────────
        public CreateDatabaseWpfSurface(string adminConnStr, string templateSqlPath,
            string defaultUserID, string defaultPassword, string creatorUserName = null)
        {
            // A null connection becomes an empty string here, so the later
            // MySqlConnectionStringBuilder calls receive a string rather than null.
            _serverConnTemplate   = adminConnStr ?? string.Empty;
            _templateSqlPath      = templateSqlPath;
            _defaultUserID        = defaultUserID;
            _defaultPassword      = defaultPassword;
            _creatorUserName      = (creatorUserName ?? string.Empty).Trim();
            // These two lookups must come before BuildUi. BuildAddView reads _isOfficeEnv for the
            // default activity and the expander state, and the CPA sections read
            // _masterOfficeTemplate while they are built.
            _isOfficeEnv          = CompanyPortfolioService.IsAccountingOfficeEnvironment(_serverConnTemplate);
            _masterOfficeTemplate = CpaOfficeIntegrationService.LoadMasterTemplate(_serverConnTemplate);

            FlowDirection = FlowDirection.RightToLeft;
            FontFamily    = UiFont;
            Background    = PageBg;

            // Creates every field used below. The credential and password assignments that follow
            // would fail with a null reference if they ran earlier.
            BuildUi();

            // The admin box only shows the default admin user name. ResolveAdminPass copies the
            // password only when the incoming connection used that same user, otherwise the box
            // starts empty.
            _txtAdminUser.Text = ResolveAdminUser(adminConnStr);
            _pwdAdmin.Password = ResolveAdminPass(adminConnStr);
            _txtAppUser.Text   = string.IsNullOrWhiteSpace(defaultUserID)
                ? MasterDbSchemaManifest.AppUserName
                : defaultUserID.Trim();
            _pwdApp.Password   = defaultPassword ?? string.Empty;

            // Runs after BuildUi, so the signature and file-code boxes exist. It fills only boxes
            // that are still empty and then rebuilds the partner cost-center list.
            ApplyMasterTemplateDefaults();
            // Needed explicitly. The activity SelectedIndex was set before its SelectionChanged
            // handler was attached, and the CPA cards were built afterwards, so nothing has yet
            // applied the card visibility rules.
            SyncCpaCardsVisibility();
            SetStatus(Labels.CreateCompany_StatusReady, TextMuted);
            // Focus is deferred to Loaded because a control that is not yet in a visual tree
            // cannot take keyboard focus.
            Loaded += delegate { _txtCompany?.Focus(); };
        }

        // ═════════════════════════════════════════════════════════════
        //  بناء واجهة الهيكل (WPF خام)
        // ═════════════════════════════════════════════════════════════
        private void BuildUi()
        {
            // Outer rounded card. Everything the control shows lives inside this single border,
            // which becomes Content at the end of BuildUi.
            Border root = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(20),
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0),
                Padding = new Thickness(24, 18, 24, 16)
            };

            // Four rows: header, tab strip, a star-sized content row that takes the remaining
            // height, and an auto-sized footer holding the status text and action buttons.
            Grid main = new Grid();
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // العنوان
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // التبويبات
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // المحتوى
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid header = new Grid
            {
                Margin      = new Thickness(0, 0, 0, 10),
                Background  = Brushes.Transparent
            };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Pressing anywhere on the header asks the host to start a window drag, but only when
            // no creation is running.
            header.MouseLeftButtonDown += delegate
            {
                if (!_busy) DragRequested?.Invoke();
            };

            Border accentIcon = new Border
            {
                Width = 46,
                Height = 46,
                CornerRadius = new CornerRadius(14),
                Background = PrimaryGradient(),
                Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = FA.Users,
                    FontFamily = IconFont,
                    FontSize = 20,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(accentIcon, 0);
            header.Children.Add(accentIcon);
            StackPanel titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text = Labels.CreateCompany_Title,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = TextMain
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = Labels.CreateCompany_SubTitle,
                FontSize = 11.5,
                Foreground = TextMuted,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(titleStack, 1);
            header.Children.Add(titleStack);

            // The round close button and the footer Cancel button share the same behaviour: both
            // ignore clicks while busy and otherwise raise CancelRequested.
            Button closeBtn = MakeCloseButton();
            closeBtn.Click += delegate
            {
                if (_busy) return;
                CancelRequested?.Invoke();
            };
            Grid.SetColumn(closeBtn, 2);
            header.Children.Add(closeBtn);
            Grid.SetRow(header, 0);
            main.Children.Add(header);

            Border seg = new Border
            {
                Background = FieldBg,
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            StackPanel segPanel = new StackPanel { Orientation = Orientation.Horizontal };
            
            // The two tab buttons call SetOpenExisting. The first one is created in the selected
            // style because the add view is the visible one at start.
            _tabAddModeBtn = MakeTabButton(Labels.CreateCompany_ModePage, true, delegate { SetOpenExisting(false); });
            _tabOpenModeBtn = MakeTabButton(Labels.Common_OpenCompany, false, delegate { SetOpenExisting(true); });
            segPanel.Children.Add(_tabAddModeBtn);
            segPanel.Children.Add(_tabOpenModeBtn);

            seg.Child = segPanel;
            Grid.SetRow(seg, 1);
            main.Children.Add(seg);

            // ── منطقة المحتوى ──
            Grid contentArea = new Grid();
            
            // Both views sit in the same single-cell grid. SetOpenExisting shows one and collapses
            // the other, and the existing view starts collapsed.
            _addModeView = BuildAddView();
            
            _openModeView = BuildExistingView();
            _openModeView.Visibility = Visibility.Collapsed;

            contentArea.Children.Add(_addModeView);
            contentArea.Children.Add(_openModeView);

            Grid.SetRow(contentArea, 2);
            main.Children.Add(contentArea);

            Grid footer = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Single status line for the page. SetStatus writes to it directly, and PostStatus
            // writes to it through the Dispatcher from the background task.
            _lblStatus = new TextBlock
            {
                FontSize = 12,
                Foreground = TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(_lblStatus, 0);
            footer.Children.Add(_lblStatus);

            _btnCancel = MakeActionButton(Labels.Common_Cancel, Brushes.White, TextMain, LineBorder);
            _btnCancel.Margin = new Thickness(8, 0, 0, 0);
            _btnCancel.Click += delegate
            {
                if (_busy) return;
                CancelRequested?.Invoke();
            };
            Grid.SetColumn(_btnCancel, 1);
            footer.Children.Add(_btnCancel);

            // Create-only sets OpenAfterCreateRequested to false, so the success summary box is
            // shown. Create-and-open sets it to true and skips the box.
            _btnCreateOnly = MakeActionButton(Labels.CreateCompany_CreateOnly, Brushes.White, Primary, Primary);
            _btnCreateOnly.Margin = new Thickness(8, 0, 0, 0);
            _btnCreateOnly.Click += delegate
            {
                OpenAfterCreateRequested = false;
                RunCreate();
            };
            Grid.SetColumn(_btnCreateOnly, 2);
            footer.Children.Add(_btnCreateOnly);

            _btnCreateAndOpen = MakeActionButton(Labels.CreateCompany_CreateAndOpen, PrimaryGradient(), Brushes.White, Brushes.Transparent);
            _btnCreateAndOpen.Margin = new Thickness(8, 0, 0, 0);
            _btnCreateAndOpen.Click += delegate
            {
                OpenAfterCreateRequested = true;
                RunCreate();
            };
            Grid.SetColumn(_btnCreateAndOpen, 3);
            footer.Children.Add(_btnCreateAndOpen);

            // Occupies the same footer column as Create-and-open. SetOpenExisting makes exactly
            // one of the two visible, so they never overlap.
            _btnOpenSelected = MakeActionButton(Labels.CreateCompany_OpenSelected, SuccessGradient(), Brushes.White, Brushes.Transparent);
            _btnOpenSelected.Margin = new Thickness(8, 0, 0, 0);
            _btnOpenSelected.Visibility = Visibility.Collapsed;
            _btnOpenSelected.Click += delegate { OpenSelectedExistingCompany(); };
            Grid.SetColumn(_btnOpenSelected, 3);
            footer.Children.Add(_btnOpenSelected);

            Grid.SetRow(footer, 3);
            main.Children.Add(footer);

            root.Child = main;
            Content = root;
        }

        // ── عمود إدخال بديهي (تسمية علوية مع مسافة محسوبة) ──
        private ScrollViewer BuildAddView()
        {
            // Two star columns with a fixed 20-unit gap, which holds the divider. The identity
            // fields go on the left; cloud, CPA, engagement and credentials go on the right.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });

            StackPanel left = new StackPanel();
            left.Children.Add(MakeSectionLabel(FA.Users, Labels.CreateCompany_SectionIdentity));
            left.Children.Add(MakeFieldLabel(Labels.CreateCompany_CompanyName));
            
            _txtCompany = MakeTextBox();
            // Each edit of the company name resets the status text and recomputes the suggested
            // cloud database name, unless the user has typed a custom one.
            _txtCompany.TextChanged += delegate
            {
                SetStatus(Labels.CreateCompany_NameChanged, TextMuted);
                SyncCloudDbNameSuggestion();
            };
            left.Children.Add(WrapField(_txtCompany));
            
            left.Children.Add(MakeFieldLabel(Labels.CreateCompany_OperationType));
            _cmbActivity = MakeComboBox();
            // Each item's Tag holds the DaqiqBusinessType value. RunCreate, SyncCpaCardsVisibility
            // and the SelectionChanged handler read the type from the Tag, not from the display
            // text.
            foreach (DaqiqBusinessTypeService.BusinessTypeDefinition bt in DaqiqBusinessTypeService.Definitions)
            {
                _cmbActivity.Items.Add(new ComboBoxItem
                {
                    Content = bt.Icon + "  " + bt.Title,
                    Tag = bt.Type,
                    ToolTip = bt.Note,
                    FontSize = 13,
                    FontFamily = UiFont
                });
            }
            // The loop keeps the last index whose type is AccountingOffice, and only in the office
            // environment. In every other case the first definition stays the default.
            int defaultActivityIndex = 0;
            for (int i = 0; i < DaqiqBusinessTypeService.Definitions.Count; i++)
            {
                if (_isOfficeEnv && DaqiqBusinessTypeService.Definitions[i].Type == DaqiqBusinessType.AccountingOffice)
                    defaultActivityIndex = i;
            }
            // The selection is set before the SelectionChanged handler below is attached, so it
            // raises no note update or card sync. The constructor calls SyncCpaCardsVisibility
            // afterwards to cover this.
            _cmbActivity.SelectedIndex = defaultActivityIndex;
            
            left.Children.Add(WrapField(_cmbActivity));
            
            _lblActivityNote = new TextBlock
            {
                Text = DaqiqBusinessTypeService.Definitions[defaultActivityIndex].Note,
                FontSize = 11,
                Foreground = TextMuted,
                Margin = new Thickness(4, 4, 4, 4),
                TextWrapping = TextWrapping.Wrap
            };
            // Updates the note under the combo and re-applies the CPA card rules. The handler does
            // nothing if the selected item is not a ComboBoxItem whose Tag is a business type.
            _cmbActivity.SelectionChanged += delegate
            {
                ComboBoxItem item = _cmbActivity.SelectedItem as ComboBoxItem;
                if (item != null && item.Tag is DaqiqBusinessType type)
                {
                    DaqiqBusinessTypeService.BusinessTypeDefinition def = DaqiqBusinessTypeService.GetDefinition(type);
                    _lblActivityNote.Text = def.Note;
                    SyncCpaCardsVisibility();
                }
            };
            left.Children.Add(_lblActivityNote);

            Grid taxGrid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            taxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            taxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            taxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel taxStack = new StackPanel();
            taxStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_TaxNumber));
            _txtTaxNumber = MakeTextBox();
            taxStack.Children.Add(WrapField(_txtTaxNumber));
            Grid.SetColumn(taxStack, 0);
            taxGrid.Children.Add(taxStack);

            StackPanel regStack = new StackPanel();
            regStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_RegistrationNumber));
            _txtRegNo = MakeTextBox();
            regStack.Children.Add(WrapField(_txtRegNo));
            Grid.SetColumn(regStack, 2);
            taxGrid.Children.Add(regStack);
            left.Children.Add(taxGrid);

            Grid locGrid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            locGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            locGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            locGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });

            StackPanel addressStack = new StackPanel();
            addressStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_Address));
            _txtAddress = MakeTextBox();
            addressStack.Children.Add(WrapField(_txtAddress));
            Grid.SetColumn(addressStack, 0);
            locGrid.Children.Add(addressStack);

            StackPanel phoneStack = new StackPanel();
            phoneStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_Phone));
            _txtPhone = MakeTextBox();
            phoneStack.Children.Add(WrapField(_txtPhone));
            Grid.SetColumn(phoneStack, 2);
            locGrid.Children.Add(phoneStack);
            left.Children.Add(locGrid);

            // The signatures expander starts open in the office environment, where the master
            // template may already have filled these boxes.
            Expander sigExpander = new Expander
            {
                Header = FA.Info + "  " + Labels.CreateCompany_SectionSignatures,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextMain,
                IsExpanded = _isOfficeEnv,
                Margin = new Thickness(0, 8, 0, 0)
            };
            StackPanel sigStack = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            sigStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_SignatureAccountant));
            _txtSigAccountant = MakeTextBox();
            sigStack.Children.Add(WrapField(_txtSigAccountant));
            sigStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_SignatureManager));
            _txtSigManager = MakeTextBox();
            sigStack.Children.Add(WrapField(_txtSigManager));
            sigStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_SignatureAuditor));
            _txtSigAuditor = MakeTextBox();
            sigStack.Children.Add(WrapField(_txtSigAuditor));
            sigExpander.Content = sigStack;
            left.Children.Add(sigExpander);

            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            Border divider = new Border
            {
                Width = 1,
                Background = LineBorder,
                Margin = new Thickness(0, 6, 0, 6)
            };
            Grid.SetColumn(divider, 1);
            grid.Children.Add(divider);

            // The order here sets the vertical order on screen: the static cloud note, the CPA
            // fiscal card, the client engagement card, then the credentials section.
            StackPanel middle = new StackPanel();
            middle.Children.Add(BuildCloudShell());
            middle.Children.Add(BuildCpaFiscalSection());
            middle.Children.Add(BuildClientEngagementSection());
            middle.Children.Add(BuildCredentialsSection());

            Grid.SetColumn(middle, 2);
            grid.Children.Add(middle);

            // Only vertical scrolling is allowed, so the two columns always wrap to the available
            // width instead of growing sideways.
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = grid,
                Padding = new Thickness(0, 0, 4, 0)
            };
        }

        /// <summary>
        /// A purely informational card with a title and a hint. It holds no controls and no state.
        /// </summary>
        private UIElement BuildCloudShell()
        {
            Border host = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(240, 253, 244)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(187, 247, 208)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 10)
            };
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = Labels.CreateCompany_CloudShellTitle,
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = Success,
                Margin = new Thickness(0, 0, 0, 3)
            });
            stack.Children.Add(new TextBlock
            {
                Text = Labels.CreateCompany_CloudShellHint,
                FontSize = 11,
                Foreground = TextMuted,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 17
            });
            host.Child = stack;
            return host;
        }

        private UIElement BuildCpaFiscalSection()
        {
            // The field is kept so that SyncCpaCardsVisibility can show or hide this card.
            // TryReadFiscalSnapshot treats a hidden card as "no currency or fiscal setup".
            _cpaFiscalCard = new Border
            {
                Background = CpaAccentBg,
                BorderBrush = CpaAccentBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            StackPanel stack = new StackPanel();
            stack.Children.Add(MakeSectionLabel(FA.TaxPercent, Labels.CreateCompany_SectionCpa));

            // Starts checked. SyncCpaCardsVisibility also forces it on whenever the
            // accounting-office activity is selected.
            _chkCpaManaged = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = Labels.CreateCompany_CpaManaged,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = TextMain
                },
                IsChecked = true,
                Margin = new Thickness(0, 2, 0, 8)
            };
            stack.Children.Add(_chkCpaManaged);

            stack.Children.Add(MakeFieldLabel(Labels.CreateCompany_CurrencyPreset));
            // The Tag strings are the contract with TryReadFiscalSnapshot. "IQD" leaves the
            // CreationOptions defaults with 0 decimals, "CUSTOM" keeps the same code but sets 2
            // decimals, and "USD" switches every currency field and sets 2 decimals.
            _cmbCurrencyPreset = MakeComboBox();
            _cmbCurrencyPreset.Items.Add(new ComboBoxItem { Content = Labels.CreateCompany_CurrencyIqd, Tag = "IQD", FontSize = 12.5, FontFamily = UiFont });
            _cmbCurrencyPreset.Items.Add(new ComboBoxItem { Content = Labels.CreateCompany_CurrencyCustom, Tag = "CUSTOM", FontSize = 12.5, FontFamily = UiFont });
            _cmbCurrencyPreset.Items.Add(new ComboBoxItem { Content = Labels.CreateCompany_CurrencyUsd, Tag = "USD", FontSize = 12.5, FontFamily = UiFont });
            _cmbCurrencyPreset.SelectedIndex = 0;
            stack.Children.Add(WrapField(_cmbCurrencyPreset));

            _chkUseFiscalYears = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = Labels.CreateCompany_UseFiscalYears,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = Primary
                },
                IsChecked = true,
                Margin = new Thickness(0, 10, 0, 6)
            };
            stack.Children.Add(_chkUseFiscalYears);

            _fiscalDetailsWrap = new StackPanel { Margin = new Thickness(4, 2, 0, 0) };
            // The current calendar year Y seeds every default here: a fiscal year named for Y
            // running Jan 1 to Dec 31 of Y, and a series running from Y-2 to Y.
            int currentYear = DateTime.Today.Year;

            _fiscalDetailsWrap.Children.Add(MakeFieldLabel(Labels.CreateCompany_FiscalYearName));
            _txtFyName = MakeTextBox();
            _txtFyName.Text = Labels.CreateCompany_FiscalYearPrefix + currentYear.ToString(CultureInfo.InvariantCulture);
            // Typing a name that holds a single year moves both date pickers to that calendar
            // year, through TrySyncFiscalYearDatesFromName.
            _txtFyName.TextChanged += delegate { TrySyncFiscalYearDatesFromName(); };
            _fiscalDetailsWrap.Children.Add(WrapField(_txtFyName));

            Grid dateRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            dateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            dateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel sp = new StackPanel();
            sp.Children.Add(MakeFieldLabel(Labels.CreateCompany_FiscalPeriodStart));
            _dtFyStart = new DatePicker
            {
                SelectedDate = new DateTime(currentYear, 1, 1),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 5, 6, 5)
            };
            sp.Children.Add(WrapField(_dtFyStart));
            Grid.SetColumn(sp, 0);
            dateRow.Children.Add(sp);

            StackPanel ep = new StackPanel();
            ep.Children.Add(MakeFieldLabel(Labels.CreateCompany_FiscalPeriodEnd));
            _dtFyEnd = new DatePicker
            {
                SelectedDate = new DateTime(currentYear, 12, 31),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 5, 6, 5)
            };
            ep.Children.Add(WrapField(_dtFyEnd));
            Grid.SetColumn(ep, 2);
            dateRow.Children.Add(ep);
            _fiscalDetailsWrap.Children.Add(dateRow);

            _chkExtendedInc = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = Labels.CreateCompany_ExtendedInitialPeriodHeadline,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = TextMain
                },
                Margin = new Thickness(0, 10, 0, 4)
            };
            _incDetailsWrap = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(16, 2, 0, 4) };
            _incDetailsWrap.Children.Add(MakeFieldLabel(Labels.CreateCompany_CommercialRegisterAct));
            _txtIncDocRef = MakeTextBox();
            _incDetailsWrap.Children.Add(WrapField(_txtIncDocRef));
            // Turning on the extended initial period also turns off series generation, since the
            // two options exclude each other. If the start is unset or falls before July, the
            // start moves to Oct 1 of the previous year. Example: today in year Y with start Mar 1
            // gives Oct 1 of Y-1 to Dec 31 of Y. A start of Sep 1 is kept, and the end becomes Dec
            // 31 of the following year.
            _chkExtendedInc.Checked += delegate
            {
                _incDetailsWrap.Visibility = Visibility.Visible;
                if (_chkGenerateSeries != null) _chkGenerateSeries.IsChecked = false;
                int prevYear = DateTime.Today.Year - 1;
                if (!_dtFyStart.SelectedDate.HasValue || _dtFyStart.SelectedDate.Value.Month < 7)
                    _dtFyStart.SelectedDate = new DateTime(prevYear, 10, 1);
                _dtFyEnd.SelectedDate = new DateTime(_dtFyStart.SelectedDate.Value.Year + 1, 12, 31);
                // This name contains a year range. Its TextChanged event calls
                // TrySyncFiscalYearDatesFromName, which returns at once because the extended box
                // is already checked, so the dates just set survive.
                _txtFyName.Text = Labels.CreateCompany_InitialPeriodPrefix + _dtFyStart.SelectedDate.Value.Year.ToString(CultureInfo.InvariantCulture)
                    + "–" + (_dtFyStart.SelectedDate.Value.Year + 1).ToString(CultureInfo.InvariantCulture);
            };
            // When the extended period is turned off, a span longer than 366 days resets
            // everything to the plain current calendar year. A span that is already within 366
            // days keeps the user's dates.
            _chkExtendedInc.Unchecked += delegate
            {
                _incDetailsWrap.Visibility = Visibility.Collapsed;
                if (_dtFyStart.SelectedDate.HasValue && _dtFyEnd.SelectedDate.HasValue)
                {
                    // The variable only works as a flag: 1 when the span is over 366 days,
                    // otherwise 0.
                    int days = (_dtFyEnd.SelectedDate.Value - _dtFyStart.SelectedDate.Value).TotalDays > 366 ? 1 : 0;
                    if (days == 1)
                    {
                        int currentFurthestYear = DateTime.Today.Year;
                        _dtFyStart.SelectedDate = new DateTime(currentFurthestYear, 1, 1);
                        _dtFyEnd.SelectedDate = new DateTime(currentFurthestYear, 12, 31);
                        _txtFyName.Text = Labels.CreateCompany_FiscalYearPrefix + currentFurthestYear.ToString(CultureInfo.InvariantCulture);
                    }
                }
            };
            _fiscalDetailsWrap.Children.Add(_chkExtendedInc);
            _fiscalDetailsWrap.Children.Add(_incDetailsWrap);

            _chkGenerateSeries = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = Labels.CreateCompany_GenerateFiscalYearSeriesPrefix
                        + DateTime.Today.Year.ToString(CultureInfo.InvariantCulture)
                        + Labels.CreateCompany_ClosingSuffix,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = TextMain
                },
                Margin = new Thickness(0, 6, 0, 4)
            };
            // Hidden until series generation is checked. It holds two free-text year boxes that
            // are validated only when creation starts.
            _seriesDetailsWrap = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(16, 2, 0, 4) };
            Grid seriesDateRow = new Grid();
            seriesDateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            seriesDateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            seriesDateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel sFrom = new StackPanel();
            sFrom.Children.Add(MakeFieldLabel(Labels.CreateCompany_FirstYear));
            _txtSeriesFrom = MakeTextBox();
            _txtSeriesFrom.Text = (DateTime.Today.Year - 2).ToString(CultureInfo.InvariantCulture);
            sFrom.Children.Add(WrapField(_txtSeriesFrom));
            Grid.SetColumn(sFrom, 0);
            seriesDateRow.Children.Add(sFrom);

            StackPanel sTo = new StackPanel();
            sTo.Children.Add(MakeFieldLabel(Labels.CreateCompany_LastYear));
            _txtSeriesTo = MakeTextBox();
            _txtSeriesTo.Text = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
            sTo.Children.Add(WrapField(_txtSeriesTo));
            Grid.SetColumn(sTo, 2);
            seriesDateRow.Children.Add(sTo);

            _seriesDetailsWrap.Children.Add(seriesDateRow);

            // Mutual exclusion in the other direction: checking the series box clears the
            // extended-period box, and that in turn raises its Unchecked logic.
            _chkGenerateSeries.Checked += delegate
            {
                _seriesDetailsWrap.Visibility = Visibility.Visible;
                if (_chkExtendedInc != null) _chkExtendedInc.IsChecked = false;
            };
            _chkGenerateSeries.Unchecked += delegate
            {
                _seriesDetailsWrap.Visibility = Visibility.Collapsed;
            };
            _fiscalDetailsWrap.Children.Add(_chkGenerateSeries);
            _fiscalDetailsWrap.Children.Add(_seriesDetailsWrap);

            _chkUseFiscalYears.Checked += delegate { _fiscalDetailsWrap.Visibility = Visibility.Visible; };
            _chkUseFiscalYears.Unchecked += delegate { _fiscalDetailsWrap.Visibility = Visibility.Collapsed; };
            stack.Children.Add(_fiscalDetailsWrap);

            // The ready-without-wizard box is shown, and checked, only when a database is already
            // applied and its owner password is no longer the default. When hidden,
            // TryReadFiscalSnapshot ignores it.
            bool alreadyReady = DatabaseAccess.IsDatabaseApplied && !DaqiqFirstRunService.GetStatus().OwnerPasswordIsDefault;
            _chkReadyWithoutWizard = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = Labels.CreateCompany_ReadyWithoutWizard,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11.5,
                    Foreground = TextMain
                },
                IsChecked = alreadyReady,
                Visibility = alreadyReady ? Visibility.Visible : Visibility.Collapsed,
                Margin = new Thickness(0, 8, 0, 0)
            };
            stack.Children.Add(_chkReadyWithoutWizard);

            _cpaFiscalCard.Child = stack;
            return _cpaFiscalCard;
        }

        /// <summary>
        /// Syncs the date pickers from the fiscal-year name. Example: a name containing one year N
        /// gives Jan 1 to Dec 31 of N. Nothing changes if the helper finds no single year, while
        /// the extended period is checked, or while a sync is already running.
        /// </summary>
        private void TrySyncFiscalYearDatesFromName()
        {
            if (_suppressFyNameDateSync || (_chkExtendedInc != null && _chkExtendedInc.IsChecked == true)) return;
            int year;
            if (!FiscalYearInputSyncHelper.TryExtractSingleFiscalYear(_txtFyName.Text, out year)) return;
            // The flag is set around the picker writes and cleared in finally, so an exception
            // there cannot leave syncing disabled.
            _suppressFyNameDateSync = true;
            try
            {
                if (_dtFyStart != null) _dtFyStart.SelectedDate = new DateTime(year, 1, 1);
                if (_dtFyEnd != null) _dtFyEnd.SelectedDate = new DateTime(year, 12, 31);
            }
            finally
            {
                _suppressFyNameDateSync = false;
            }
        }

        private UIElement BuildClientEngagementSection()
        {
            // Shown only for client companies created inside an office environment that has an
            // office database (see SyncCpaCardsVisibility). Its values feed the
            // ClientEngagementSnapshot built in RunCreate.
            _cpaEngagementCard = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(240, 253, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(153, 246, 228)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            StackPanel stack = new StackPanel();
            // The heading names the linked office when the template has a non-blank office company
            // name, and uses the fallback label otherwise.
            string officeHint = _masterOfficeTemplate != null && !string.IsNullOrWhiteSpace(_masterOfficeTemplate.OfficeCompanyName)
                ? Labels.CreateCompany_CpaLinkedOfficePrefix + _masterOfficeTemplate.OfficeCompanyName + Labels.CreateCompany_ClosingSuffix
                : Labels.CreateCompany_CpaLinkedOfficeFallback;
            stack.Children.Add(MakeSectionLabel(FA.Handshake, officeHint));

            // Creating the client receivable in the office database is pre-checked only when the
            // template reports an office database.
            _chkCreateOfficeReceivable = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = Labels.CreateCompany_CreateOfficeReceivable,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = TextMain
                },
                IsChecked = _masterOfficeTemplate != null && _masterOfficeTemplate.HasOfficeDatabase,
                Margin = new Thickness(0, 2, 0, 8)
            };
            stack.Children.Add(_chkCreateOfficeReceivable);

            stack.Children.Add(MakeFieldLabel(Labels.CreateCompany_CpaCostCenter));
            _cmbPartnerCostCenter = MakeComboBox();
            PopulateOfficeCostCenters(_cmbPartnerCostCenter, includePlaceholder: false, placeholderLabel: Labels.CreateCompany_CpaImportedConnection);
            stack.Children.Add(WrapField(_cmbPartnerCostCenter));

            Grid personRow = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            personRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            personRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            personRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.85, GridUnitType.Star) });

            StackPanel personStack = new StackPanel();
            personStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_ClientContactPerson));
            _txtClientContactName = MakeTextBox();
            personStack.Children.Add(WrapField(_txtClientContactName));
            Grid.SetColumn(personStack, 0);
            personRow.Children.Add(personStack);

            StackPanel phoneStack = new StackPanel();
            phoneStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_ClientContactPhone));
            _txtClientContactPhone = MakeTextBox();
            phoneStack.Children.Add(WrapField(_txtClientContactPhone));
            Grid.SetColumn(phoneStack, 2);
            personRow.Children.Add(phoneStack);
            stack.Children.Add(personRow);

            Grid fileRow = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.75, GridUnitType.Star) });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });

            StackPanel codeStack = new StackPanel();
            codeStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_ClientFileCode));
            _txtClientFileCode = MakeTextBox();
            codeStack.Children.Add(WrapField(_txtClientFileCode));
            Grid.SetColumn(codeStack, 0);
            fileRow.Children.Add(codeStack);

            StackPanel typeStack = new StackPanel();
            typeStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_EngagementType));
            _cmbEngagementType = MakeComboBox();
            _cmbEngagementType.Items.Add(new ComboBoxItem { Content = Labels.CreateCompany_EngagementAudit, Tag = CpaOfficeMasterDbSchema.EngagementTypeAudit, FontSize = 12.5, FontFamily = UiFont });
            _cmbEngagementType.Items.Add(new ComboBoxItem { Content = Labels.CreateCompany_EngagementBookkeeping, Tag = CpaOfficeMasterDbSchema.EngagementTypeBookkeeping, FontSize = 12.5, FontFamily = UiFont });
            _cmbEngagementType.Items.Add(new ComboBoxItem { Content = Labels.CreateCompany_EngagementConsulting, Tag = CpaOfficeMasterDbSchema.EngagementTypeConsulting, FontSize = 12.5, FontFamily = UiFont });
            _cmbEngagementType.SelectedIndex = 0;
            typeStack.Children.Add(WrapField(_cmbEngagementType));
            Grid.SetColumn(typeStack, 2);
            fileRow.Children.Add(typeStack);
            stack.Children.Add(fileRow);

            stack.Children.Add(MakeFieldLabel(Labels.CreateCompany_FirstYearFee));
            _txtFirstYearFee = MakeTextBox();
            // The fee box gets the math-input behaviour. RunCreate later parses its text with
            // JournalLineNettingHelper.TryParseMathOrNumber and rejects negative results.
            DaqiqWpfMathInputBehavior.Attach(_txtFirstYearFee, false, 0, false, true, null, null);
            stack.Children.Add(WrapField(_txtFirstYearFee));
            stack.Children.Add(new TextBlock
            {
                Text = Labels.CreateCompany_AccountingPolicyFeeHint,
                FontSize = 10.8,
                Foreground = TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 2, 2, 0)
            });

            _cpaEngagementCard.Child = stack;
            return _cpaEngagementCard;
        }

        /// <summary>
        /// Fills the signature and file-code boxes from the master template, but only boxes that
        /// are still blank, so text the user typed is never overwritten. It returns early when
        /// there is no template.
        /// </summary>
        private void ApplyMasterTemplateDefaults()
        {
            if (_masterOfficeTemplate == null) return;
            if (_txtSigAccountant != null && string.IsNullOrWhiteSpace(_txtSigAccountant.Text)
                && !string.IsNullOrWhiteSpace(_masterOfficeTemplate.DefaultAccountantName))
                _txtSigAccountant.Text = _masterOfficeTemplate.DefaultAccountantName;
            if (_txtSigManager != null && string.IsNullOrWhiteSpace(_txtSigManager.Text)
                && !string.IsNullOrWhiteSpace(_masterOfficeTemplate.DefaultManagerName))
                _txtSigManager.Text = _masterOfficeTemplate.DefaultManagerName;
            if (_txtSigAuditor != null && string.IsNullOrWhiteSpace(_txtSigAuditor.Text)
                && !string.IsNullOrWhiteSpace(_masterOfficeTemplate.DefaultAuditorName))
                _txtSigAuditor.Text = _masterOfficeTemplate.DefaultAuditorName;
            if (_txtClientFileCode != null && string.IsNullOrWhiteSpace(_txtClientFileCode.Text)
                && !string.IsNullOrWhiteSpace(_masterOfficeTemplate.SuggestedNextFileCode))
                _txtClientFileCode.Text = _masterOfficeTemplate.SuggestedNextFileCode;
            // Rebuilds the partner list here as well because the constructor path reaches this
            // point after the combo was first filled in BuildClientEngagementSection.
            PopulateOfficeCostCenters(_cmbPartnerCostCenter, includePlaceholder: false, placeholderLabel: Labels.CreateCompany_CpaImportedConnection);
        }

        /// <summary>
        /// Builds the cost-center choices, respecting a locked center for the current connection.
        /// With no lock, the list holds a placeholder with Id 0 and then every template center with
        /// a positive Id. With a lock, the placeholder is left out and only centers that match the
        /// lock or pass IsDescendantOf are kept. Example: lock 5 and template centers 5 and 9,
        /// where 9 fails the check, gives a list holding only 5 and a disabled combo.
        /// </summary>
        private void PopulateOfficeCostCenters(ComboBox combo, bool includePlaceholder, string placeholderLabel)
        {
            if (combo == null) return;
            List<OfficeCostCenterOption> source = new List<OfficeCostCenterOption>();
            int lockedCenterId = DaqiqCostCenterScope.GetLockedCenterId(DatabaseAccess.Connection_String);
            if (lockedCenterId <= 0)
            {
                source.Add(new OfficeCostCenterOption
                {
                    Id = 0,
                    Name = includePlaceholder ? Labels.CreateCompany_AllPartnerCenters : placeholderLabel
                });
            }
            if (_masterOfficeTemplate != null && _masterOfficeTemplate.OfficeCostCenters != null)
            {
                foreach (OfficeCostCenterOption cc in _masterOfficeTemplate.OfficeCostCenters)
                {
                    // Null entries and ids of zero or less are skipped, so Id 0 stays reserved for
                    // the placeholder.
                    if (cc == null || cc.Id <= 0) continue;
                    if (lockedCenterId <= 0 || cc.Id == lockedCenterId
                        || DaqiqCostCenterScope.IsDescendantOf(lockedCenterId, cc.Id))
                    {
                        source.Add(cc);
                    }
                }
            }
            // If the lock filters out every template center, the locked center itself is added by
            // name so that the combo is never empty.
            if (lockedCenterId > 0 && source.Count == 0)
            {
                source.Add(new OfficeCostCenterOption
                {
                    Id = lockedCenterId,
                    Name = DaqiqCostCenterScope.GetCenterName(lockedCenterId)
                });
            }
            combo.ItemsSource = source;
            combo.DisplayMemberPath = Labels.Field_Name;
            combo.SelectedValuePath = Labels.Field_Id;
            // The default choice is the locked center when there is one. Otherwise, in the
            // non-placeholder mode only, it is the app setting CurrentCostCenterID. The default is
            // applied only if that id is in the list; otherwise the first entry is selected.
            int defaultCcId = lockedCenterId > 0 ? lockedCenterId
                : (!includePlaceholder && global::App.AppSettings2.Default != null ? global::App.AppSettings2.Default.CurrentCostCenterID : 0);
            if (defaultCcId > 0 && source.Any(x => x.Id == defaultCcId))
                combo.SelectedValue = defaultCcId;
            else if (source.Count > 0)
                combo.SelectedIndex = 0;
            // A locked combo stays enabled only when it offers more than one choice. With an
            // unlocked combo, the user can pick freely.
            if (lockedCenterId > 0)
            {
                combo.IsEnabled = source.Count > 1;
                combo.ToolTip = Labels.CreateCompany_CpaCostCenterLocked;
            }
            else
            {
                combo.IsEnabled = true;
            }
        }

        private UIElement BuildCredentialsSection()
        {
            StackPanel stack = new StackPanel();

            // The cloud toggle appears when hybrid sync is enabled, when the sync mode is
            // HybridSync, or when the local profile points at a non-loopback server with a user
            // other than the default cloud user.
            HybridSyncConfig syncCfg = HybridSyncConfig.Load();
            AppConfigService.DbProfile profile = AppConfigService.GetProfile(
                AppConfigService.LoadSafe(), HybridSyncConfig.DefaultLocalProfileName);
            bool showCloudToggle = syncCfg?.Enabled == true
                || DaqiqSyncSettings.CurrentSyncMode == SystemSyncMode.HybridSync
                || (profile != null
                    && !string.IsNullOrWhiteSpace(profile.Server)
                    && !AppConfigService.IsLoopbackServer(profile.Server)
                    && !string.Equals(profile.UserID, HybridSyncConfig.DefaultCloudUser, StringComparison.OrdinalIgnoreCase));
            if (showCloudToggle)
            {
                Border toggleNote = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = LineBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                StackPanel toggleStack = new StackPanel();
                // Starts checked only when the hybrid sync config is enabled. RunCreate reads this
                // box to decide whether ProvisionCloudOnlyDatabase runs.
                _chkProvisionCloudDb = new CheckBox
                {
                    Content = Labels.CreateCompany_CloudScriptCopyShortLabel,
                    IsChecked = syncCfg?.Enabled == true,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = TextMain
                };
                toggleStack.Children.Add(_chkProvisionCloudDb);
                // The cloud name box is shown only when the toggle is checked and the developer
                // gate is unlocked for this session. Otherwise the suggested name is still used,
                // just not shown.
                _cloudDbBoxWrap = new StackPanel
                {
                    Margin = new Thickness(0, 6, 0, 0),
                    Visibility = _chkProvisionCloudDb.IsChecked == true && DaqiqDeveloperGate.IsSessionUnlocked
                        ? Visibility.Visible
                        : Visibility.Collapsed
                };
                _txtCloudDbName = MakeTextBox();
                _txtCloudDbName.FlowDirection = FlowDirection.LeftToRight;
                // Any key press in the box sets the custom marker in Tag. From then on
                // SyncCloudDbNameSuggestion stops overwriting what the user typed.
                _txtCloudDbName.KeyUp += delegate { _txtCloudDbName.Tag = Labels.CreateCompany_CloudDbNameCustomMarker; };
                _cloudDbBoxWrap.Children.Add(WrapField(_txtCloudDbName));
                toggleStack.Children.Add(_cloudDbBoxWrap);
                _chkProvisionCloudDb.Checked += delegate
                {
                    if (_cloudDbBoxWrap == null || !DaqiqDeveloperGate.IsSessionUnlocked) return;
                    _cloudDbBoxWrap.Visibility = Visibility.Visible;
                };
                _chkProvisionCloudDb.Unchecked += delegate
                {
                    if (_cloudDbBoxWrap != null) _cloudDbBoxWrap.Visibility = Visibility.Collapsed;
                };
                toggleNote.Child = toggleStack;
                stack.Children.Add(toggleNote);
            }

            // The four credential boxes are always created, even when the technical expander is
            // not shown. The constructor, LoadExistingCompaniesAsync and RunCreate all read them.
            _txtAdminUser = MakeTextBox();
            _pwdAdmin = MakePasswordBox();
            _txtAppUser = MakeTextBox();
            _pwdApp = MakePasswordBox();

            // Only an unlocked developer session can see or edit the admin and app credentials.
            // Other sessions use the values the constructor put into the hidden boxes.
            if (DaqiqDeveloperGate.IsSessionUnlocked)
            {
                Expander advExpander = new Expander
                {
                    Header = FA.Database + "  " + Labels.CreateCompany_SectionTechnical,
                    FontSize = 11,
                    Foreground = TextMuted,
                    IsExpanded = false,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                StackPanel advStack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                advStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_ServerAdminUser));
                advStack.Children.Add(WrapField(_txtAdminUser));
                advStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_ServerAdminPass));
                advStack.Children.Add(WrapField(_pwdAdmin));
                advStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_AppUser));
                advStack.Children.Add(WrapField(_txtAppUser));
                advStack.Children.Add(MakeFieldLabel(Labels.CreateCompany_AppPass));
                advStack.Children.Add(WrapField(_pwdApp));
                advExpander.Content = advStack;
                stack.Children.Add(advExpander);
            }

            return stack;
        }

        /// <summary>
        /// Existing-companies view. A search row holding the text box, an optional partner filter
        /// and a refresh button sits above a list that fills the remaining height.
        /// </summary>
        private Grid BuildExistingView()
        {
            Grid grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                }
            };

            Grid headerPanel = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _txtExistingSearch = MakeTextBox();
            // نص إرشادي خفيف داخل حقل البحث.
            FormKit.SetWatermark(_txtExistingSearch, Labels.CreateCompany_ExistingSearchPlaceholder);
            _txtExistingSearch.TextChanged += delegate { ApplyExistingCompaniesFilter(); };
            Border searchBox = WrapField(_txtExistingSearch);
            Grid.SetColumn(searchBox, 0);
            headerPanel.Children.Add(searchBox);

            // The partner filter exists only when the template lists at least one cost center.
            // ApplyExistingCompaniesFilter therefore treats a null combo as "no partner filter".
            if (_masterOfficeTemplate?.OfficeCostCenters != null && _masterOfficeTemplate.OfficeCostCenters.Count > 0)
            {
                _cmbExistingPartnerFilter = MakeComboBox();
                _cmbExistingPartnerFilter.MinWidth = 200;
                PopulateOfficeCostCenters(_cmbExistingPartnerFilter, includePlaceholder: true, placeholderLabel: Labels.CreateCompany_AllPartnerCenters);
                _cmbExistingPartnerFilter.SelectionChanged += delegate { ApplyExistingCompaniesFilter(); };
                Border partnerBox = WrapField(_cmbExistingPartnerFilter);
                partnerBox.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(partnerBox, 1);
                headerPanel.Children.Add(partnerBox);
            }

            Button refreshBtn = MakeActionButton(Labels.Common_Refresh, Brushes.White, TextMain, LineBorder);
            refreshBtn.Margin = new Thickness(10, 0, 0, 0);
            // Refresh forces a server reload even when the cache is already filled.
            refreshBtn.Click += async delegate { await LoadExistingCompaniesAsync(force: true); };
            Grid.SetColumn(refreshBtn, 2);
            headerPanel.Children.Add(refreshBtn);
            Grid.SetRow(headerPanel, 0);
            grid.Children.Add(headerPanel);

            _lstExistingCompanies = new ListBox
            {
                Background = FieldBg,
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(_lstExistingCompanies, ScrollBarVisibility.Disabled);
            // Double-clicking a card does the same as the Open Selected button.
            _lstExistingCompanies.MouseDoubleClick += delegate { OpenSelectedExistingCompany(); };
            Grid.SetRow(_lstExistingCompanies, 1);
            grid.Children.Add(_lstExistingCompanies);

            return grid;
        }

        /// <summary>
        /// Switches between the add and open tabs by restyling both tab buttons, swapping the view
        /// visibility and swapping the footer buttons. It does nothing while busy.
        /// </summary>
        private async void SetOpenExisting(bool openExisting)
        {
            if (_busy) return;
            _isOpenExistingMode = openExisting;

            _tabAddModeBtn.Background = !openExisting ? Brushes.White : Brushes.Transparent;
            _tabAddModeBtn.Foreground = !openExisting ? Primary : TextMuted;
            
            _tabOpenModeBtn.Background = openExisting ? Brushes.White : Brushes.Transparent;
            _tabOpenModeBtn.Foreground = openExisting ? Primary : TextMuted;

            _addModeView.Visibility = !openExisting ? Visibility.Visible : Visibility.Collapsed;
            _openModeView.Visibility = openExisting ? Visibility.Visible : Visibility.Collapsed;

            // أزرار الفوتر
            _btnCreateOnly.Visibility = !openExisting ? Visibility.Visible : Visibility.Collapsed;
            _btnCreateAndOpen.Visibility = !openExisting ? Visibility.Visible : Visibility.Collapsed;
            _btnOpenSelected.Visibility = openExisting ? Visibility.Visible : Visibility.Collapsed;

            if (openExisting)
            {
                // The first visit loads from the server. Later visits only re-filter the cached
                // list, unless Refresh is pressed.
                await LoadExistingCompaniesAsync(force: !_existingLoaded);
            }
            else
            {
                SetStatus(Labels.CreateCompany_StatusReady, TextMuted);
                _txtCompany?.Focus();
            }
        }

        /// <summary>
        /// Loads the company portfolio with the admin credentials currently typed in the boxes. The
        /// loaded list replaces the cache only on success. Any failure is shown as a friendly error
        /// in the status line, and the previous cache and its loaded flag are kept.
        /// </summary>
        private async System.Threading.Tasks.Task LoadExistingCompaniesAsync(bool force)
        {
            if (_busy) return;
            if (_existingLoaded && !force)
            {
                ApplyExistingCompaniesFilter();
                return;
            }

            try
            {
                SetStatus(Labels.CreateCompany_StatusLoading, Primary);
                List<CompanyPortfolioItem> loaded =
                    await CompanyPortfolioService.LoadPortfolioAsync(ResolveAdminConnectionString(
                            (_txtAdminUser?.Text ?? string.Empty).Trim(),
                            _pwdAdmin?.Password ?? string.Empty),
                        _creatorUserName,
                        System.Threading.CancellationToken.None);
                _existingCompanies = loaded;
                _existingLoaded = true;
                ApplyExistingCompaniesFilter();
                SetStatus(string.Format(Labels.CreateCompany_StatusLoadedFormat, _existingCompanies.Count), TextMuted);
            }
            catch (Exception ex)
            {
                SetStatus(DaqiqErrorHandling.ToUserFriendlyMessage(ex, Labels.CreateCompany_LoadErrorTitle, DaqiqErrorCategory.Database), Danger);
            }
        }

        /// <summary>
        /// Rebuilds the list cards from the cached portfolio, applying the partner filter first and
        /// then the search text. After the rebuild the first card is selected.
        /// </summary>
        private void ApplyExistingCompaniesFilter()
        {
            if (_lstExistingCompanies == null) return;
            string q = (_txtExistingSearch?.Text ?? string.Empty).Trim();
            int selectedPartnerId = (_cmbExistingPartnerFilter?.SelectedItem as OfficeCostCenterOption)?.Id ?? 0;
            IEnumerable<CompanyPortfolioItem> baseSource = _existingCompanies;

            // The current company and the primary office rows stay visible under any partner
            // filter. Only the other companies must match the chosen partner cost center.
            if (selectedPartnerId > 0)
                baseSource = baseSource.Where(x => x.IsCurrentCompany || x.IsPrimaryCpaOffice
                    || x.PartnerCostCenterId == selectedPartnerId);

            // The search matches name, activity and partner name case-insensitively by culture,
            // and the tax number by ordinal comparison. Example: "acc" matches an activity title
            // containing "ACC".
            if (!string.IsNullOrEmpty(q))
                baseSource = baseSource.Where(x =>
                    (x.CompanyName ?? string.Empty).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (x.Activity ?? string.Empty).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (x.PartnerCostCenterName ?? string.Empty).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (x.TaxNumber ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

            List<CompanyPortfolioItem> source = baseSource.ToList();

            // Cards are rebuilt from scratch on every call, so the selection is lost and then
            // reset to the first item.
            _lstExistingCompanies.Items.Clear();
            foreach (CompanyPortfolioItem item in source)
            {
                Border cardBorder = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = item.IsCurrentCompany ? Primary : LineBorder,
                    BorderThickness = new Thickness(item.IsCurrentCompany ? 1.5 : 1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 6),
                    Tag = item
                };

                Grid cardGrid = new Grid();
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackPanel info = new StackPanel();
                StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal };
                titleRow.Children.Add(new TextBlock
                {
                    Text = item.CompanyName,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = TextMain
                });
                if (item.IsCurrentCompany)
                {
                    titleRow.Children.Add(new Border
                    {
                        Background = CpaAccentBg,
                        BorderBrush = CpaAccentBorder,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(8, 1, 8, 1),
                        Margin = new Thickness(8, 0, 0, 0),
                        Child = new TextBlock
                        {
                            Text = Labels.Common_CurrentDatabase,
                            FontSize = 10.5,
                            FontWeight = FontWeights.Bold,
                            Foreground = Primary
                        }
                    });
                }
                if (!string.IsNullOrWhiteSpace(item.PartnerCostCenterName))
                {
                    titleRow.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(240, 253, 244)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(187, 247, 208)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(8, 1, 8, 1),
                        Margin = new Thickness(8, 0, 0, 0),
                        Child = new TextBlock
                        {
                            Text = Labels.CreateCompany_PartnerCenterBadgePrefix + item.PartnerCostCenterName,
                            FontSize = 10.5,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = Success
                        }
                    });
                }
                info.Children.Add(titleRow);

                // The subtitle joins activity, base currency, fiscal-year summary and journal
                // entry count, using invariant formatting. A blank activity shows the
                // unknown-activity label.
                string subtitle = string.Format(CultureInfo.InvariantCulture, Labels.CreateCompany_ExistingCardSubtitleFormat,
                    string.IsNullOrWhiteSpace(item.Activity) ? Labels.CreateCompany_PortfolioActivityUnknown : item.Activity,
                    item.BaseCurrencyName,
                    item.FiscalYearsSummary,
                    item.JournalEntriesCount);
                info.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 11.5,
                    Foreground = TextMuted,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                Grid.SetColumn(info, 0);
                cardGrid.Children.Add(info);

                // The badge on the right shows whether the trial balance reported for this company
                // is balanced, in green for balanced and red otherwise.
                TextBlock verify = new TextBlock
                {
                    Text = item.IsTrialBalanceBalanced
                        ? Labels.CreateCompany_PortfolioVerified
                        : Labels.CreateCompany_PortfolioWarning,
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = item.IsTrialBalanceBalanced ? Success : Danger,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0)
                };
                Grid.SetColumn(verify, 1);
                cardGrid.Children.Add(verify);

                cardBorder.Child = cardGrid;

                // The portfolio item is stored in the ListBoxItem Tag. OpenSelectedExistingCompany
                // reads it back from there, not from the card.
                _lstExistingCompanies.Items.Add(new ListBoxItem
                {
                    Content = cardBorder,
                    Tag = item,
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0)
                });
            }

            if (_lstExistingCompanies.Items.Count > 0)
                _lstExistingCompanies.SelectedIndex = 0;
        }

        /// <summary>
        /// Opens the selected portfolio company by raising OpenExistingCompanyRequested with its
        /// database name. It shows a status message instead if nothing is selected, or if the
        /// selected company is the one already open.
        /// </summary>
        private void OpenSelectedExistingCompany()
        {
            if (_busy) return;
            ListBoxItem selectedListItem = _lstExistingCompanies?.SelectedItem as ListBoxItem;
            CompanyPortfolioItem item = selectedListItem?.Tag as CompanyPortfolioItem;
            if (item == null)
            {
                SetStatus(Labels.CreateCompany_SelectCompanyFirst);
                return;
            }

            if (item.IsCurrentCompany && DatabaseAccess.IsDatabaseApplied)
            {
                SetStatus(Labels.CreateCompany_AlreadyOpen);
                return;
            }

            OpenExistingCompanyRequested?.Invoke(item.DbName);
        }

        /// <summary>
        /// Visibility rules for the two CPA cards. The fiscal card shows in the office environment
        /// or when the office activity is chosen. The engagement card needs the office environment,
        /// a non-office activity and a template with an office database.
        /// </summary>
        private void SyncCpaCardsVisibility()
        {
            if (_cpaFiscalCard == null) return;
            ComboBoxItem item = _cmbActivity?.SelectedItem as ComboBoxItem;
            bool isOffice = item != null && item.Tag is DaqiqBusinessType type
                && type == DaqiqBusinessType.AccountingOffice;
            bool showCpa = _isOfficeEnv || isOffice;
            _cpaFiscalCard.Visibility = showCpa ? Visibility.Visible : Visibility.Collapsed;
            if (_cpaEngagementCard != null)
            {
                bool showEngagement = _isOfficeEnv && !isOffice && _masterOfficeTemplate != null
                    && _masterOfficeTemplate.HasOfficeDatabase;
                _cpaEngagementCard.Visibility = showEngagement ? Visibility.Visible : Visibility.Collapsed;
            }
            // Choosing the office activity forces CPA management on. Switching away from it leaves
            // the checkbox as it was.
            if (isOffice && _chkCpaManaged != null) _chkCpaManaged.IsChecked = true;
        }

        /// <summary>
        /// Suggests a cloud database name from the company name. It stops once the user has typed
        /// in the cloud box, and clears the box when the name is empty.
        /// </summary>
        private void SyncCloudDbNameSuggestion()
        {
            if (_txtCloudDbName == null) return;
            if (_txtCloudDbName.Tag as string == Labels.CreateCompany_CloudDbNameCustomMarker) return;
            string companyName = (_txtCompany?.Text ?? string.Empty).Trim();
            if (companyName.Length == 0)
            {
                _txtCloudDbName.Text = string.Empty;
                return;
            }
            // The slug is the transliterated company name, capped at 42 characters by the service,
            // behind a fixed prefix label.
            string cloudSlug = Labels.CreateCompany_CloudLocalNamePrefixLiteral
                + CompanyPortfolioService.TransliterateCompanyToSlug(companyName, 42);
            try
            {
                AppConfigService.AppConfigRoot cfg = AppConfigService.LoadSafe();
                HybridSyncConfig syncCfg = HybridSyncConfig.Load() ?? new HybridSyncConfig();
                // The profile chosen is the default cloud profile when the sync config names it;
                // otherwise it is the local profile, and the local profile is also the fallback
                // when the lookup returns null.
                string profileName = string.Equals(syncCfg.CloudProfileName, HybridSyncConfig.DefaultCloudProfileName, StringComparison.OrdinalIgnoreCase)
                    ? HybridSyncConfig.DefaultCloudProfileName
                    : HybridSyncConfig.DefaultLocalProfileName;
                AppConfigService.DbProfile profile = AppConfigService.GetProfile(cfg, profileName)
                    ?? AppConfigService.GetProfile(cfg, HybridSyncConfig.DefaultLocalProfileName);
                _txtCloudDbName.Text = HybridPushEngine.SuggestCloudDatabaseName(cloudSlug, profile);
            }
            catch
            {
                // Any failure reading config or suggesting a name leaves the bare prefixed slug in
                // the box.
                _txtCloudDbName.Text = cloudSlug;
            }
        }

        // ═════════════════════════════════════════════════════════════
        //  تنفيذ الإنشاء
        // ═════════════════════════════════════════════════════════════
        private bool TryReadFiscalSnapshot(DaqiqBusinessType selectedType, out CreationOptions snap)
        {
            snap = new CreationOptions();
            if (_cpaFiscalCard == null || _cpaFiscalCard.Visibility != Visibility.Visible) return true;
            snap.Enabled = true;
            // CPA management is on when the box is checked, or always when the activity is the
            // accounting office itself.
            snap.IsCpaManaged = (_chkCpaManaged?.IsChecked == true)
                || selectedType == DaqiqBusinessType.AccountingOffice;

            // A missing selection or Tag counts as "IQD", so the object's default currency fields
            // stay in place.
            string preset = (_cmbCurrencyPreset?.SelectedItem as ComboBoxItem)?.Tag as string ?? "IQD";
            if (preset == "USD")
            {
                snap.CurrencyName = Labels.CreateCompany_CurrencyUsdName;
                snap.CurrencyCode = "USD";
                snap.CurrencySymbol = Labels.CreateCompany_CurrencyUsdSymbol;
                snap.MinorUnitName = Labels.CreateCompany_CurrencyUsdMinorUnit;
                snap.CurrencyDecimals = 2;
            }
            else if (preset == "CUSTOM")
            {
                snap.CurrencyName = Labels.CreateCompany_CurrencyCustomName;
                snap.CurrencyCode = "IQD";
                snap.CurrencySymbol = Labels.CreateCompany_CurrencyCustomSymbol;
                snap.MinorUnitName = Labels.CreateCompany_CurrencyCustomMinorUnit;
                snap.CurrencyDecimals = 2;
            }

            snap.UseFiscalYears = _chkUseFiscalYears?.IsChecked == true;
            if (snap.UseFiscalYears)
            {
                snap.GenerateSeries = _chkGenerateSeries?.IsChecked == true;
                // A series and an extended initial period are never both recorded. Series wins if
                // somehow both boxes are checked.
                snap.IsExtendedIncorporation = !snap.GenerateSeries && _chkExtendedInc?.IsChecked == true;
                snap.IncorporationDocRef = (_txtIncDocRef?.Text ?? string.Empty).Trim();

                if (snap.GenerateSeries)
                {
                    // Valid series years: the first year is at least 1980, the last year is at
                    // most next year, and the first is not after the last. Example in year Y: from
                    // Y-2 to Y passes, from Y to Y+2 fails, and from Y to Y-1 fails.
                    int maxAllowedYear = DateTime.Today.Year + 1;
                    int fyFrom, fyTo;
                    if (!FiscalYearInputSyncHelper.TryParseYearToken(_txtSeriesFrom?.Text, out fyFrom) ||
                        !FiscalYearInputSyncHelper.TryParseYearToken(_txtSeriesTo?.Text, out fyTo) ||
                        fyFrom < 1980 || fyTo > maxAllowedYear || fyFrom > fyTo)
                    {
                        SetStatus(string.Format(Labels.CreateCompany_InvalidFiscalSeriesYears, DateTime.Today.Year));
                        _txtSeriesFrom?.Focus();
                        return false;
                    }
                    snap.SeriesFromYear = fyFrom;
                    snap.SeriesToYear = fyTo;
                }
                else
                {
                    if (!_dtFyStart.SelectedDate.HasValue || !_dtFyEnd.SelectedDate.HasValue)
                    {
                        SetStatus(Labels.CreateCompany_FiscalDatesMissing);
                        return false;
                    }
                    snap.FiscalYearStart = _dtFyStart.SelectedDate.Value.Date;
                    snap.FiscalYearEnd = _dtFyEnd.SelectedDate.Value.Date;
                    snap.FiscalYearName = (_txtFyName?.Text ?? string.Empty).Trim();
                    // A blank name falls back to the fiscal-year prefix label plus the start year.
                    if (string.IsNullOrWhiteSpace(snap.FiscalYearName))
                        snap.FiscalYearName = Labels.CreateCompany_FiscalYearPrefix + snap.FiscalYearStart.Year.ToString(CultureInfo.InvariantCulture);
                    if (snap.FiscalYearEnd <= snap.FiscalYearStart)
                    {
                        SetStatus(Labels.CreateCompany_FiscalYearEndBeforeStart);
                        return false;
                    }

                    // Inclusive day count. Jan 1 to Dec 31 of a non-leap year gives 365. Oct 1 of
                    // one year to Dec 31 of the next gives 92 + 365 = 457 when the second year is
                    // not a leap year.
                    int fyDays = (snap.FiscalYearEnd - snap.FiscalYearStart).Days + 1;
                    // Any span over 366 days is treated as extended even if the box is unchecked.
                    // It must then stay within 555 days, end on Dec 31 of the year after the start
                    // year, and start in July or later. The 457-day example above passes all three
                    // checks.
                    if (snap.IsExtendedIncorporation || fyDays > 366)
                    {
                        snap.IsExtendedIncorporation = true;
                        if (fyDays > 555)
                        {
                            SetStatus(Labels.CreateCompany_ExtendedFiscalMax540);
                            return false;
                        }
                        if (snap.FiscalYearEnd.Month != 12 || snap.FiscalYearEnd.Day != 31
                            || snap.FiscalYearEnd.Year != snap.FiscalYearStart.Year + 1)
                        {
                            SetStatus(Labels.CreateCompany_ExtendedFiscalSecondAnnualEnd);
                            return false;
                        }
                        if (snap.FiscalYearStart.Month < 7)
                        {
                            SetStatus(Labels.CreateCompany_ExtendedFiscalStartJuly);
                            return false;
                        }
                    }
                }
            }

            // When the ready-without-wizard box is shown and checked, the password hash and user
            // name of the first owner row are read from the currently applied database so the new
            // database can reuse them.
            if (_chkReadyWithoutWizard != null
                && _chkReadyWithoutWizard.Visibility == Visibility.Visible
                && _chkReadyWithoutWizard.IsChecked == true)
            {
                try
                {
                    using (DatabaseAccess db = new DatabaseAccess())
                    {
                        DataTable dt = new DataTable();
                        db.GetData("SELECT PasswordHash, UserName FROM pusers WHERE IsOwner = b'1' OR IsOwner = 1 ORDER BY UserID ASC LIMIT 1", null, dt);
                        if (dt.Rows.Count > 0)
                        {
                            string hash = Convert.ToString(dt.Rows[0]["PasswordHash"])?.Trim();
                            if (!string.IsNullOrWhiteSpace(hash))
                            {
                                // First-run completion is marked only when a non-blank hash was
                                // found. A query error is swallowed by the empty catch below, and
                                // the flag then stays false.
                                snap.MarkFirstRunCompleted = true;
                                snap.ActiveOwnerPasswordHash = hash;
                                snap.ActiveOwnerFullName = Convert.ToString(dt.Rows[0]["UserName"])?.Trim();
                            }
                        }
                    }
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// async void click handler. The validation failures at the top return before SetBusy, so
        /// the form stays editable and only the status line changes.
        /// </summary>
        private async void RunCreate()
        {
            if (_busy) return;

            try
            {
                string companyName = (_txtCompany?.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(companyName))
                {
                    SetStatus(Labels.CreateCompany_NameEmpty);
                    _txtCompany?.Focus();
                    return;
                }
                // The template file is checked before any server work, so a missing file never
                // leaves a half-created database behind.
                if (string.IsNullOrWhiteSpace(_templateSqlPath) || !File.Exists(_templateSqlPath))
                {
                    SetStatus(Labels.CreateCompany_TemplateMissing);
                    return;
                }

                string adminUser = (_txtAdminUser?.Text ?? string.Empty).Trim();
                string adminPass = _pwdAdmin?.Password ?? string.Empty;
                string appUser   = (_txtAppUser?.Text ?? string.Empty).Trim();
                // A blank app user falls back to the constructor default and then to the manifest
                // app user. A blank app password falls back to the constructor default password.
                if (string.IsNullOrWhiteSpace(appUser))
                    appUser = string.IsNullOrWhiteSpace(_defaultUserID)
                        ? MasterDbSchemaManifest.AppUserName
                        : _defaultUserID.Trim();
                string appPass = _pwdApp?.Password ?? string.Empty;
                if (string.IsNullOrWhiteSpace(appPass) && !string.IsNullOrWhiteSpace(_defaultPassword))
                    appPass = _defaultPassword;
                // The server admin default user name is refused as the app user, whatever its
                // case.
                if (string.Equals(appUser, Labels.CreateCompany_ServerAdminDefaultUser, StringComparison.OrdinalIgnoreCase))
                {
                    SetStatus(Labels.CreateCompany_AppUserNotAllowed);
                    return;
                }

                // A missing or untagged activity selection counts as General.
                DaqiqBusinessType selectedType = DaqiqBusinessType.General;
                ComboBoxItem selectedActivityItem = _cmbActivity.SelectedItem as ComboBoxItem;
                if (selectedActivityItem != null && selectedActivityItem.Tag is DaqiqBusinessType bt)
                    selectedType = bt;

                CreationOptions fiscalSnap;
                // All fiscal validation happens here, before busy mode. A false result leaves its
                // own message in the status line.
                if (!TryReadFiscalSnapshot(selectedType, out fiscalSnap)) return;

                DaqiqBusinessTypeService.BusinessTypeDefinition selectedDef = DaqiqBusinessTypeService.GetDefinition(selectedType);
                string activity = selectedDef.Title;

                string address      = (_txtAddress?.Text ?? string.Empty).Trim();
                string phone        = (_txtPhone?.Text ?? string.Empty).Trim();
                string taxNo        = (_txtTaxNumber?.Text ?? string.Empty).Trim();
                string regNo        = (_txtRegNo?.Text ?? string.Empty).Trim();

                string sigAcc = (_txtSigAccountant?.Text ?? string.Empty).Trim();
                string sigMgr = (_txtSigManager?.Text ?? string.Empty).Trim();
                string sigAud = (_txtSigAuditor?.Text ?? string.Empty).Trim();
                decimal feeParsed = 0m;
                string feeRaw = (_txtFirstYearFee?.Text ?? string.Empty).Trim();
                // An empty fee is treated as 0. Text that does not parse, or that parses to a
                // negative value, stops creation with the focus on the fee box.
                if (!string.IsNullOrWhiteSpace(feeRaw))
                {
                    if (!JournalLineNettingHelper.TryParseMathOrNumber(feeRaw, out feeParsed) || feeParsed < 0)
                    {
                        SetStatus(Labels.CreateCompany_InvalidFirstYearFee);
                        _txtFirstYearFee?.Focus();
                        return;
                    }
                }
                // When the engagement card is hidden, no partner center, fee or receivable flag
                // reaches the snapshot, whatever the hidden controls still hold.
                bool engagementSectionVisible = _cpaEngagementCard != null
                    && _cpaEngagementCard.Visibility == Visibility.Visible;
                OfficeCostCenterOption ccOption = engagementSectionVisible ? _cmbPartnerCostCenter?.SelectedItem as OfficeCostCenterOption : null;
                // The chosen center id goes through DaqiqCostCenterScope.Enforce for the current
                // connection, and the result, not the combo value, is what gets stored.
                int partnerCcId = DaqiqCostCenterScope.Enforce(ccOption?.Id ?? 0, DatabaseAccess.Connection_String);
                // When Enforce keeps the chosen id, the combo's display name is reused. When it
                // returns another positive id, the name is looked up again. Zero or less gives an
                // empty name.
                string partnerCcName = partnerCcId <= 0 ? string.Empty
                    : (ccOption != null && ccOption.Id == partnerCcId
                        ? ccOption.Name
                        : DaqiqCostCenterScope.GetCenterName(partnerCcId));
                // A positive fee forces receivable creation even when its checkbox is off.
                // Example: fee 150 with the box unchecked still gives CreateReceivableAccount
                // true, as long as the card is visible.
                ClientEngagementSnapshot engagementSnap = new ClientEngagementSnapshot
                {
                    CreateReceivableAccount = engagementSectionVisible
                        && (_chkCreateOfficeReceivable?.IsChecked == true || feeParsed > 0m),
                    ContactPerson = (_txtClientContactName?.Text ?? string.Empty).Trim(),
                    ContactPhone = (_txtClientContactPhone?.Text ?? string.Empty).Trim(),
                    ClientFileCode = (_txtClientFileCode?.Text ?? string.Empty).Trim(),
                    EngagementType = (_cmbEngagementType?.SelectedItem as ComboBoxItem)?.Tag as string
                        ?? string.Empty,
                    FirstYearFee = engagementSectionVisible ? feeParsed : 0m,
                    PartnerCostCenterId = engagementSectionVisible ? partnerCcId : 0,
                    PartnerCostCenterName = engagementSectionVisible ? partnerCcName : string.Empty
                };

                // The admin typed credentials replace the template's only when both user and
                // password are non-blank.
                string adminConnStr = ResolveAdminConnectionString(adminUser, adminPass);

                // Busy mode starts here and is cleared only by the name-generation failure path,
                // the success callback, ShowError, or the outer catch.
                SetBusy(true);
                SetStatus(Labels.CreateCompany_StatusCreating, Primary);

                string finalName;
                try
                {
                    // The unique-name lookup runs off the UI thread. A MySqlException here means
                    // the server could not be reached or the login was refused: busy mode ends and
                    // a message box explains why. Other exceptions go to the outer catch.
                    finalName = await System.Threading.Tasks.Task.Run(
                        delegate { return CompanyPortfolioService.GenerateUniqueDatabaseName(adminConnStr, companyName); });
                }
                catch (MySqlException mex)
                {
                    SetBusy(false);
                    SetStatus(Labels.CreateCompany_ServerConnectFailedShort, Danger);
                    MessageBox.Show(DescribeServerConnectError(mex), Labels.CreateCompany_DialogTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The cloud target name is the typed name, or the final local name when the box is
                // blank. A name with anything other than ASCII letters, digits and underscore also
                // falls back. Example: "shop-1" becomes the final local name.
                bool provisionCloudDb = _chkProvisionCloudDb != null && _chkProvisionCloudDb.IsChecked == true;
                string targetCloudDbName = string.Empty;
                if (provisionCloudDb)
                {
                    string typed = (_txtCloudDbName?.Text ?? string.Empty).Trim();
                    targetCloudDbName = typed.Length > 0 ? typed : finalName;
                    if (!Regex.IsMatch(targetCloudDbName, @"^[A-Za-z0-9_]+$"))
                        targetCloudDbName = finalName;
                }

                // Everything from here on runs on a pool thread. UI updates go only through
                // PostStatus or Dispatcher.BeginInvoke, and every exception is caught inside the
                // task body.
                await System.Threading.Tasks.Task.Run(delegate
                {
                    // Tells the cleanup code whether there is a database to drop. It is set right
                    // after CreateDatabase succeeds, so a failure in any later step drops the new
                    // schema again.
                    bool importedTemplate = false;
                    try
                    {
                        DbProvisioner prov = new DbProvisioner(adminConnStr);
                        // A server that is neither loopback nor a private LAN host counts as
                        // remote, and for remote servers the local app user grants are skipped.
                        bool isRemoteServer = !DaqiqDbConnectionTuner.IsLoopbackHost(new MySqlConnectionStringBuilder(adminConnStr).Server)
                            && !DaqiqDbConnectionTuner.IsPrivateLanHost(new MySqlConnectionStringBuilder(adminConnStr).Server);

                        PostStatus(Labels.CreateCompany_CloudStepCreate, Primary);
                        prov.CreateDatabase(finalName, MasterDbSchemaManifest.DatabaseOwnerUser, MasterDbSchemaManifest.DatabaseOwnerPassword, UpdateProvisionProgressUi);
                        importedTemplate = true;

                        PostStatus(Labels.CreateCompany_CloudStepStructure, Primary);
                        // The template is passed through DaqiqSqlViewDefinerCleaner before import;
                        // the provisioner reports progress through UpdateProvisionProgressUi.
                        string sqlToRun = DaqiqSqlViewDefinerCleaner.PrepareTemplateForImport(_templateSqlPath);
                        prov.ImportTemplateSqlInto(finalName, sqlToRun, UpdateProvisionProgressUi);

                        if (!isRemoteServer)
                        {
                            PostStatus(Labels.CreateCompany_CloudStepCredentials, Primary);
                            ApplyUserCreationSafe(adminConnStr, finalName, appUser, appPass);
                        }

                        PostStatus(Labels.CreateCompany_CloudStepInfo, Primary);
                        // Identity, settings, currency and fiscal rows are written in one
                        // transaction against the new schema (see ApplyCompanyIdentity).
                        ApplyCompanyIdentity(adminConnStr, finalName, companyName, activity,
                            address, phone, taxNo, regNo,
                            sigAcc, sigMgr, sigAud, selectedType, fiscalSnap, _masterOfficeTemplate,
                            engagementSnap);

                        // The engagement is then registered in the office database. Its summary
                        // and warning texts are appended to the success message.
                        ClientEngagementProvisionResult officeProvision =
                            CpaOfficeIntegrationService.ProvisionClientEngagementInOfficeDb(
                                adminConnStr, finalName, companyName, address, phone, taxNo,
                                _masterOfficeTemplate, engagementSnap);

                        List<string> directoryWarnings = MasterDirectoryService.OnCompanyCreated(
                            finalName, companyName, _creatorUserName,
                            engagementSnap.PartnerCostCenterId, engagementSnap.PartnerCostCenterName);
                        // Directory warnings do not stop creation. They are joined with semicolons
                        // and posted as a red status line.
                        if (directoryWarnings.Count > 0)
                        {
                            PostStatus(Labels.CreateCompany_DirectoryWarningPrefix + string.Join("; ", directoryWarnings), Danger);
                        }

                        string cloudSummaryNote = string.Empty;
                        // The cloud copy is optional. ProvisionCloudOnlyDatabase reports problems
                        // only through the note it returns, so a cloud failure does not undo the
                        // local database.
                        if (provisionCloudDb && !string.IsNullOrWhiteSpace(targetCloudDbName))
                        {
                            cloudSummaryNote = ProvisionCloudOnlyDatabase(
                                finalName, targetCloudDbName,
                                companyName, activity, address, phone, taxNo, regNo,
                                sigAcc, sigMgr, sigAud, selectedType, fiscalSnap, _masterOfficeTemplate,
                                engagementSnap);
                        }

                        string cpaSummaryNote = string.Empty;
                        if (!string.IsNullOrWhiteSpace(officeProvision?.SummaryMessage))
                            cpaSummaryNote = Labels.CreateCompany_CpaOfficeEntrySummaryPrefix + officeProvision.SummaryMessage;
                        // A warning is added after the summary, separated by a blank line, or
                        // stands alone when there is no summary.
                        if (!string.IsNullOrWhiteSpace(officeProvision?.WarningMessage))
                            cpaSummaryNote = string.IsNullOrWhiteSpace(cpaSummaryNote)
                                ? officeProvision.WarningMessage
                                : cpaSummaryNote + "\n\n" + officeProvision.WarningMessage;

                        // Records the display name for the new database in the name cache. A cache
                        // error is ignored.
                        try
                        {
                            Dictionary<string, string> dict = DbCompanyNameService.LoadCache();
                            dict[finalName] = companyName;
                            DbCompanyNameService.SaveCache(dict);
                        }
                        catch { }

                        // Success is reported on the UI thread: busy mode ends, the status turns
                        // green, the summary box appears unless open-after-create was chosen, and
                        // then Succeeded is raised.
                        Dispatcher.BeginInvoke((Action)(delegate
                        {
                            SetBusy(false);
                            SetStatus(Labels.CreateCompany_CreatedSuccessPrefix + companyName + Labels.CreateCompany_CreatedSuccessSuffix,
                                Success);
                            if (!OpenAfterCreateRequested)
                            {
                                MessageBox.Show(Labels.CreateCompany_CreatedSuccessDetailStart
                                        + companyName + Labels.CreateCompany_CreatedSuccessDetailAfterName
                                        + activity
                                        + (string.IsNullOrWhiteSpace(cpaSummaryNote) ? string.Empty
                                            : "\n\n" + cpaSummaryNote)
                                        + (string.IsNullOrWhiteSpace(cloudSummaryNote) ? string.Empty
                                            : "\n\n" + cloudSummaryNote),
                                    Labels.CreateCompany_DialogTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            if (Succeeded != null) Succeeded(finalName, appUser, appPass);
                        }));
                    }
                    catch (MySqlException mySqlError)
                    {
                        // The cleanup runs on the worker thread before the UI is told. The error
                        // is logged to get a token, and ShowError then displays the message with
                        // that token.
                        CleanupAfterFailure(adminConnStr, finalName, importedTemplate);
                        string errorToken = BuildErrorToken(mySqlError, finalName, Labels.CreateCompany_MySqlErrorContext);
                        Dispatcher.BeginInvoke((Action)delegate
                        {
                            ShowError(mySqlError, errorToken);
                        });
                    }
                    catch (Exception error)
                    {
                        CleanupAfterFailure(adminConnStr, finalName, importedTemplate);
                        string errorToken = BuildErrorToken(error, finalName, Labels.CreateCompany_GenericErrorContext);
                        Dispatcher.BeginInvoke((Action)delegate
                        {
                            ShowError(error, errorToken);
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, Labels.CreateCompany_CreateOperationLogSource, Labels.CreateCompany_LogSource, null, Labels.CreateCompany_ProvisionFailedFormat, null, null, null, DaqiqErrorSeverity.Error);
                SetBusy(false);
                SetStatus(DaqiqErrorHandling.ToUserFriendlyMessage(ex, Labels.CreateCompany_ProvisionFailedFormat, DaqiqErrorCategory.Database), Danger);
            }
        }

        /// <summary>
        /// Creates or completes a copy of the new company in the cloud-side profile and returns a
        /// short note for the summary. Any exception is logged as non-critical and becomes the
        /// failed label, so the local creation still counts as successful.
        /// </summary>
        private string ProvisionCloudOnlyDatabase(
            string localDbName, string targetCloudDbName,
            string companyName, string activity,
            string address, string phone, string taxNo, string regNo,
            string sigAcc, string sigMgr, string sigAud,
            DaqiqBusinessType selectedType, CreationOptions fiscalSnap,
            CpaOfficeMasterTemplateSnapshot officeTemplate = null,
            ClientEngagementSnapshot engagementSnap = null)
        {
            try
            {
                HybridSyncConfig syncCfg = HybridSyncConfig.Load() ?? new HybridSyncConfig();
                AppConfigService.AppConfigRoot cfg = AppConfigService.LoadSafe();
                string profileName = string.Equals(syncCfg.CloudProfileName, HybridSyncConfig.DefaultCloudProfileName, StringComparison.OrdinalIgnoreCase)
                    ? HybridSyncConfig.DefaultCloudProfileName
                    : HybridSyncConfig.DefaultLocalProfileName;
                AppConfigService.DbProfile profile = AppConfigService.GetProfile(cfg, profileName);
                // Without a usable profile server, nothing is attempted and the missing-profile
                // note is returned.
                if (profile == null || string.IsNullOrWhiteSpace(profile.Server))
                    return Labels.CreateCompany_CloudShellMissingProfile;

                PostStatus(Labels.CreateCompany_CloudShellStart, Primary);

                // Connects to the system database on the cloud profile with a 15-second connect
                // timeout, a 300-second command timeout and user variables allowed, so the
                // template import can run.
                MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(profile.ToConnectionString(Labels.Db_SystemDatabaseName))
                {
                    ConnectionTimeout = 15,
                    DefaultCommandTimeout = 300,
                    AllowUserVariables = true
                };
                // SSL is set to Preferred only for non-loopback servers.
                if (!AppConfigService.IsLoopbackServer(profile.Server))
                    csb.SslMode = MySqlSslMode.Preferred;

                bool hasDb = false;
                bool needsTemplate = false;
                // If the schema queries fail, the code connects directly to the target database
                // instead. A successful open means it exists, and a zero table count then means it
                // needs the template. If that open also fails, the outer catch returns the failed
                // note.
                try
                {
                    hasDb = DatabaseExists(csb.ConnectionString, targetCloudDbName);
                    if (hasDb)
                        needsTemplate = IsDatabaseEmpty(csb.ConnectionString, targetCloudDbName);
                }
                catch
                {
                    MySqlConnectionStringBuilder probeCsb = new MySqlConnectionStringBuilder(csb.ConnectionString)
                    {
                        Database = targetCloudDbName
                    };
                    using (MySqlConnection probe = new MySqlConnection(probeCsb.ConnectionString))
                    {
                        probe.Open();
                        hasDb = true;
                        using (MySqlCommand cmd = probe.CreateCommand())
                        {
                            cmd.CommandText = Labels.Sql_CountCurrentTablesQuery;
                            needsTemplate = Convert.ToInt64(cmd.ExecuteScalar() ?? 0) == 0L;
                        }
                    }
                }

                // Three cases follow. A missing database is created, given the template and the
                // identity. An existing empty database gets the template and the identity. An
                // existing database with tables is left as it is, and only the mapping is
                // recorded.
                if (!hasDb)
                {
                    DbProvisioner cloudProv = new DbProvisioner(csb.ConnectionString);
                    cloudProv.CreateDatabase(targetCloudDbName, MasterDbSchemaManifest.DatabaseOwnerUser, MasterDbSchemaManifest.DatabaseOwnerPassword, null);
                    string cloudSqlToRun = DaqiqSqlViewDefinerCleaner.PrepareTemplateForImport(_templateSqlPath);
                    cloudProv.ImportTemplateSqlInto(targetCloudDbName, cloudSqlToRun, null);
                    ApplyCompanyIdentity(csb.ConnectionString, targetCloudDbName, companyName, activity,
                        address, phone, taxNo, regNo, sigAcc, sigMgr, sigAud, selectedType, fiscalSnap, officeTemplate,
                        engagementSnap);
                }
                else if (needsTemplate)
                {
                    MySqlConnectionStringBuilder dbCsb = new MySqlConnectionStringBuilder(csb.ConnectionString)
                    {
                        Database = targetCloudDbName
                    };
                    DbProvisioner cloudProv = new DbProvisioner(dbCsb.ConnectionString);
                    string cloudSqlToRun = DaqiqSqlViewDefinerCleaner.PrepareTemplateForImport(_templateSqlPath);
                    cloudProv.ImportTemplateSqlInto(targetCloudDbName, cloudSqlToRun, null);
                    ApplyCompanyIdentity(dbCsb.ConnectionString, targetCloudDbName, companyName, activity,
                        address, phone, taxNo, regNo, sigAcc, sigMgr, sigAud, selectedType, fiscalSnap, officeTemplate,
                        engagementSnap);
                }

                // The local-to-cloud name mapping is saved only when SetMappedCloudDatabase
                // reports a change.
                if (syncCfg.SetMappedCloudDatabase(localDbName, targetCloudDbName, out string appliedCloudName))
                    HybridSyncConfig.Save(syncCfg);

                return Labels.CreateCompany_CloudShellDone;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.LogNonCritical(ex, Labels.CreateCompany_CloudShellOptionalHint,
                    DaqiqErrorCategory.Database, Labels.CreateCompany_LogSource, null, DaqiqErrorSeverity.Info);
                return Labels.CreateCompany_CloudShellFailed;
            }
        }

        /// <summary>
        /// Writes all company-level data into one database inside a single transaction: the name
        /// row, settings, signatories, a data reset, currency, fiscal years and optionally the
        /// owner account. Nothing is committed unless every step reaches tx.Commit.
        /// </summary>
        private static void ApplyCompanyIdentity(string adminConnStr, string dbName,
            string companyName, string activity,
            string address, string phone, string taxNo, string regNo,
            string sigAcc, string sigMgr, string sigAud,
            DaqiqBusinessType selectedType, CreationOptions fiscalSnap,
            CpaOfficeMasterTemplateSnapshot officeTemplate = null,
            ClientEngagementSnapshot engagementSnap = null)
        {
            MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(adminConnStr) { Database = dbName };
            using (MySqlConnection conn = new MySqlConnection(csb.ConnectionString))
            {
                conn.Open();
                using (MySqlTransaction tx = conn.BeginTransaction())
                {
                    // The settings row is updated first; when no row is affected, the same
                    // parameters are reused with the insert SQL.
                    using (MySqlCommand cmdUpdate = new MySqlCommand(CompanyPortfolioService.UpdateSettingSql, conn, tx))
                    {
                        cmdUpdate.Parameters.AddWithValue(Labels.DbParam_Name, companyName);
                        cmdUpdate.Parameters.AddWithValue(Labels.DbParam_Field9, activity ?? Labels.DbValue_Empty);
                        cmdUpdate.Parameters.AddWithValue(Labels.DbParam_Field10, address ?? Labels.DbValue_Empty);
                        cmdUpdate.Parameters.AddWithValue(Labels.DbParam_Field11, phone ?? Labels.DbValue_Empty);
                        if (cmdUpdate.ExecuteNonQuery() == 0)
                        {
                            cmdUpdate.CommandText = CompanyPortfolioService.InsertSettingSql;
                            cmdUpdate.ExecuteNonQuery();
                        }
                    }

                    DaqiqBusinessTypeService.BusinessTypeDefinition def = DaqiqBusinessTypeService.GetDefinition(selectedType);
                    // A CPA-managed client is a company flagged CPA-managed that is not itself the
                    // accounting office.
                    bool isCpaManagedClient = fiscalSnap != null && fiscalSnap.IsCpaManaged
                        && !string.Equals(def.Key, DaqiqBusinessTypeService.AccountingOffice.Key, StringComparison.OrdinalIgnoreCase);

                    string officeKey = def.Key;

                    // Base settings: the type key and the office type key both get def.Key, and
                    // the enabled flag starts at False.
                    Dictionary<string, string> settings = new Dictionary<string, string>
                    {
                        { DaqiqFeatureFlags.TypeKey, def.Key },
                        { DaqiqFeatureFlags.OfficeTypeKey, officeKey },
                        { DaqiqFeatureFlags.EnabledKey, DaqiqFeatureFlags.False }
                    };

                    // The CPA-managed flag is written for managed clients and for the office type.
                    // It is otherwise left out, not written as False.
                    if (isCpaManagedClient || string.Equals(def.Key, DaqiqBusinessTypeService.AccountingOffice.Key, StringComparison.OrdinalIgnoreCase))
                        settings[DaqiqFeatureFlags.CpaManagedKey] = DaqiqFeatureFlags.True;

                    // Feature bundle values go in after the base keys, so a bundle entry with the
                    // same key replaces the earlier value.
                    if (def.FeatureBundle != null)
                    {
                        foreach (KeyValuePair<string, bool> kv in def.FeatureBundle)
                            settings[kv.Key] = kv.Value ? DaqiqFeatureFlags.True : DaqiqFeatureFlags.False;
                    }

                    // Tax and registration numbers are stored only when non-blank, so blank inputs
                    // leave any template values untouched.
                    if (!string.IsNullOrWhiteSpace(taxNo)) settings[Labels.CompanySetting_TaxNumberKey] = taxNo;
                    if (!string.IsNullOrWhiteSpace(regNo)) settings[Labels.CompanySetting_RegistrationNumberKey] = regNo;

                    if (engagementSnap != null)
                    {
                        if (!string.IsNullOrWhiteSpace(engagementSnap.ContactPerson))
                            settings[DaqiqCpaCrmKeys.ClientContactPerson] = engagementSnap.ContactPerson;
                        if (!string.IsNullOrWhiteSpace(engagementSnap.ContactPhone))
                            settings[DaqiqCpaCrmKeys.ClientContactPhone] = engagementSnap.ContactPhone;
                        if (!string.IsNullOrWhiteSpace(engagementSnap.ClientFileCode))
                            settings[DaqiqCpaCrmKeys.ClientFileCode] = engagementSnap.ClientFileCode;
                        if (!string.IsNullOrWhiteSpace(engagementSnap.EngagementType))
                            settings[DaqiqCpaCrmKeys.EngagementType] = engagementSnap.EngagementType;
                        // The fee is stored in invariant culture. Example: 1500.5 is stored as
                        // "1500.5" whatever the UI culture is.
                        if (engagementSnap.FirstYearFee > 0m)
                            settings[DaqiqCpaCrmKeys.EngagementFee] = engagementSnap.FirstYearFee
                                .ToString(CultureInfo.InvariantCulture);
                        if (engagementSnap.PartnerCostCenterId > 0)
                        {
                            settings[DaqiqCostCenterOfficeBridge.OfficeCcIdKey] =
                                engagementSnap.PartnerCostCenterId.ToString(CultureInfo.InvariantCulture);
                            if (!string.IsNullOrWhiteSpace(engagementSnap.PartnerCostCenterName))
                                settings[DaqiqCostCenterOfficeBridge.OfficeCcNameKey] =
                                    engagementSnap.PartnerCostCenterName.Trim();
                        }
                    }

                    // Each collected key is upserted inside the transaction with an audit note
                    // that names the company.
                    foreach (KeyValuePair<string, string> kv in settings)
                    {
                        CompanyPortfolioService.UpsertSetting(conn, tx, kv.Key, kv.Value,
                            "تعيين نوع النشاط وموقف حزمة القيود وتعيين حالة البيانات لـ: " + companyName);
                    }

                    if (officeTemplate != null)
                    {
                        CpaOfficeIntegrationService.ApplyMasterTemplateToClientDb(
                            conn, tx, officeTemplate, isCpaManagedClient);
                    }

                    CompanyPortfolioService.UpdateSignatoriesInSettings(conn, tx, sigAcc, sigMgr, sigAud);

                    // The transactional data reset runs before the currency and fiscal-year
                    // inserts below, so those inserts come after whatever it clears.
                    using (MySqlCommand resetData = new MySqlCommand(CompanyPortfolioService.ResetTransactionalDataSql, conn, tx))
                    {
                        resetData.ExecuteNonQuery();
                    }

                    // Enabled is true only when the CPA fiscal card was visible during
                    // snapshotting, so a hidden card leaves currency and fiscal years as the
                    // template had them.
                    if (fiscalSnap != null && fiscalSnap.Enabled)
                    {
                        // Inserts the chosen currency as the base currency with a rate of 1.
                        using (MySqlCommand cmdCurr = new MySqlCommand(
                            "INSERT INTO `currency` (`CurrencyName`,`CurrencyCode`,`Symbol`,`Rate_To_Base`,`MinorUnitName`,`CurrencyDecimals`,`IsBaseCurrency`) " +
                            "VALUES (@n,@c,@s,1,@m,@d,1)", conn, tx))
                        {
                            cmdCurr.Parameters.AddWithValue(Labels.DbParam_CurrencyName, fiscalSnap.CurrencyName);
                            cmdCurr.Parameters.AddWithValue(Labels.DbParam_Code, fiscalSnap.CurrencyCode);
                            cmdCurr.Parameters.AddWithValue(Labels.DbParam_Symbol, fiscalSnap.CurrencySymbol);
                            cmdCurr.Parameters.AddWithValue(Labels.DbParam_MinorUnit, fiscalSnap.MinorUnitName);
                            cmdCurr.Parameters.AddWithValue(Labels.DbParam_Decimals, fiscalSnap.CurrencyDecimals);
                            cmdCurr.ExecuteNonQuery();
                        }

                        // All template fiscal years are first made inactive and not closed; the
                        // rows added below are also inactive.
                        using (MySqlCommand cmdFyReset = new MySqlCommand(
                            "UPDATE fiscal_years SET IsActive = 0, IsClosed = 0", conn, tx))
                        {
                            cmdFyReset.ExecuteNonQuery();
                        }

                        if (fiscalSnap.UseFiscalYears)
                        {
                            // Series mode first inserts a row for the first series year with an
                            // FYIndex. The loop then adds every year from first to last that has
                            // no row with the same Jan 1 start and Dec 31 end. Example: from Y-2
                            // to Y gives one row each for Y-2, Y-1 and Y, since the loop finds Y-2
                            // already present.
                            if (fiscalSnap.GenerateSeries)
                            {
                                object fyTableExists;
                                using (MySqlCommand cmdFyTable = new MySqlCommand(
                                    "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'fiscal_years'", conn, tx))
                                {
                                    fyTableExists = cmdFyTable.ExecuteScalar();
                                }
                                if (fyTableExists != null && fyTableExists != DBNull.Value)
                                {
                                    int fyCount = Convert.ToInt32(fyTableExists);
                                    using (MySqlCommand cmdFyInsertBackup = new MySqlCommand(
                                        "INSERT INTO `fiscal_years` (`FYName`, `StartDate`, `EndDate`, `IsActive`, `IsClosed`, `IncorporationType`, `FYIndex`) " +
                                        "VALUES (@n, @s, @e, 0, 0, 'normal', @index)", conn, tx))
                                    {
                                        cmdFyInsertBackup.Parameters.AddWithValue(Labels.DbParam_Name, Labels.CreateCompany_FiscalYearPrefix + fiscalSnap.SeriesFromYear.ToString(CultureInfo.InvariantCulture));
                                        cmdFyInsertBackup.Parameters.AddWithValue(Labels.DbParam_StartDate, new DateTime(fiscalSnap.SeriesFromYear, 1, 1));
                                        cmdFyInsertBackup.Parameters.AddWithValue(Labels.DbParam_EndDate, new DateTime(fiscalSnap.SeriesFromYear, 12, 31));
                                        cmdFyInsertBackup.Parameters.AddWithValue("@index", fyCount);
                                        cmdFyInsertBackup.ExecuteNonQuery();
                                    }
                                }

                                for (int y = fiscalSnap.SeriesFromYear; y <= fiscalSnap.SeriesToYear; y++)
                                {
                                    DateTime ys = new DateTime(y, 1, 1);
                                    DateTime ye = new DateTime(y, 12, 31);
                                    object existsObj;
                                    using (MySqlCommand cmdCheck = new MySqlCommand(
                                        "SELECT COUNT(*) FROM `fiscal_years` WHERE `StartDate`=@s AND `EndDate`=@e", conn, tx))
                                    {
                                        cmdCheck.Parameters.AddWithValue(Labels.DbParam_StartDate, ys);
                                        cmdCheck.Parameters.AddWithValue(Labels.DbParam_EndDate, ye);
                                        existsObj = cmdCheck.ExecuteScalar();
                                    }
                                    if (existsObj == null || existsObj == DBNull.Value || Convert.ToInt64(existsObj) == 0L)
                                    {
                                        using (MySqlCommand insertFy = new MySqlCommand(
                                            "INSERT INTO `fiscal_years` (`FYName`, `StartDate`, `EndDate`, `IsActive`, `IsClosed`, `IncorporationType`) " +
                                            "VALUES (@n, @s, @e, 0, 0, 'normal')", conn, tx))
                                        {
                                            insertFy.Parameters.AddWithValue(Labels.DbParam_Name, Labels.CreateCompany_FiscalYearPrefix + y.ToString(CultureInfo.InvariantCulture));
                                            insertFy.Parameters.AddWithValue(Labels.DbParam_StartDate, ys);
                                            insertFy.Parameters.AddWithValue(Labels.DbParam_EndDate, ye);
                                            insertFy.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The incorporation type label is chosen by the extended flag.
                                // Extended rows also get CumulativeLossStartDate set to the start
                                // date; otherwise that column is NULL.
                                string incType = fiscalSnap.IsExtendedIncorporation
                                    ? Labels.HybridCloud_PushValue_FiscalIncorporation
                                    : Labels.CreateCompany_FiscalNormalType;
                                
                                object fyExists;
                                using (MySqlCommand cmdFyCount = new MySqlCommand(
                                    "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'fiscal_years'", conn, tx))
                                {
                                    fyExists = cmdFyCount.ExecuteScalar();
                                }

                                // Two insert shapes differ only in whether FYIndex is written. The
                                // shape is picked by whether the information_schema scalar is
                                // non-null.
                                if (fyExists != null && fyExists != DBNull.Value)
                                {
                                    int fyCount = Convert.ToInt32(fyExists);
                                    using (MySqlCommand cmdFy = new MySqlCommand(
                                        "INSERT INTO `fiscal_years` (`FYName`,`StartDate`,`EndDate`,`IsActive`,`IsClosed`,`IncorporationType`,`CumulativeLossStartDate`,`IncorporationDocRef`,`SignatoriesJson`,`FYIndex`) " +
                                        "VALUES (@n,@s,@e,0,0,@t,@cl,@doc,@sigs,@index)", conn, tx))
                                    {
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_Name, fiscalSnap.FiscalYearName);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_StartDate, fiscalSnap.FiscalYearStart);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_EndDate, fiscalSnap.FiscalYearEnd);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_Type, incType);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_CumulativeLossStartDate,
                                            fiscalSnap.IsExtendedIncorporation ? (object)fiscalSnap.FiscalYearStart : DBNull.Value);
                                        // A blank incorporation document reference is stored as
                                        // NULL rather than an empty string.
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_IncorporationDocumentRef,
                                            string.IsNullOrWhiteSpace(fiscalSnap.IncorporationDocRef)
                                                ? (object)DBNull.Value : fiscalSnap.IncorporationDocRef);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_SignatoriesJson,
                                            fiscalSnap.IsExtendedIncorporation
                                                ? Labels.HybridCloud_PushValue_True
                                                : Labels.HybridCloud_PushValue_False);
                                        cmdFy.Parameters.AddWithValue("@index", Convert.ToInt32(fyCount));
                                        cmdFy.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    using (MySqlCommand cmdFy = new MySqlCommand(
                                        "INSERT INTO `fiscal_years` (`FYName`,`StartDate`,`EndDate`,`IsActive`,`IsClosed`,`IncorporationType`,`CumulativeLossStartDate`,`IncorporationDocRef`,`SignatoriesJson`) " +
                                        "VALUES (@n,@s,@e,0,0,@t,@cl,@doc,@sigs)", conn, tx))
                                    {
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_Name, fiscalSnap.FiscalYearName);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_StartDate, fiscalSnap.FiscalYearStart);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_EndDate, fiscalSnap.FiscalYearEnd);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_Type, incType);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_CumulativeLossStartDate,
                                            fiscalSnap.IsExtendedIncorporation ? (object)fiscalSnap.FiscalYearStart : DBNull.Value);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_IncorporationDocumentRef,
                                            string.IsNullOrWhiteSpace(fiscalSnap.IncorporationDocRef)
                                                ? (object)DBNull.Value : fiscalSnap.IncorporationDocRef);
                                        cmdFy.Parameters.AddWithValue(Labels.DbParam_SignatoriesJson,
                                            fiscalSnap.IsExtendedIncorporation
                                                ? Labels.HybridCloud_PushValue_True
                                                : Labels.HybridCloud_PushValue_False);
                                        cmdFy.ExecuteNonQuery();
                                    }
                                }
                            }
                        }

                        // Copies the owner hash and name read from the active database onto the
                        // first owner row here. It clears the must-change flags and activates the
                        // row, then records first-run completion, a timestamp and the activity key
                        // as settings.
                        if (fiscalSnap.MarkFirstRunCompleted && !string.IsNullOrWhiteSpace(fiscalSnap.ActiveOwnerPasswordHash))
                        {
                            using (MySqlCommand cmdAdmin = new MySqlCommand(
                                "UPDATE pusers SET PasswordHash = @hash, UserNameHash = NULL, MustChangeOwner = 0, MustChangeDefaultAdmin = 0, IsActive = b'1', MustChangePassword = 0, UserName = @userName WHERE IsOwner = b'1' OR IsOwner = 1 ORDER BY UserID ASC LIMIT 1;", conn, tx))
                            {
                                cmdAdmin.Parameters.AddWithValue(Labels.DbParam_PasswordHash, fiscalSnap.ActiveOwnerPasswordHash);
                                cmdAdmin.Parameters.AddWithValue(Labels.DbParam_UserName, fiscalSnap.ActiveOwnerFullName ?? string.Empty);
                                cmdAdmin.ExecuteNonQuery();
                            }

                            CompanyPortfolioService.UpsertSetting(conn, tx, Labels.FirstRun_SettingKeyCompleted, DaqiqFeatureFlags.True, Labels.FirstRun_AuditLog);
                            CompanyPortfolioService.UpsertSetting(conn, tx, Labels.FirstRun_SettingKeyMarkedAt, DateTime.Now.ToString(Labels.FirstRun_MeqasDateFormat, CultureInfo.InvariantCulture), Labels.FirstRun_AuditLogMarkedAt);
                            CompanyPortfolioService.UpsertSetting(conn, tx, Labels.FirstRun_SettingKeyActivity, def.Key, Labels.FirstRun_AuditLogActivity);
                        }
                    }

                    // Commit is the last statement, so an exception anywhere above leaves the new
                    // schema without these writes, and RunCreate then drops it.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Builds the admin connection to the system database. The timeout from the template is
        /// kept only when it is from 1 to 30; 0, values over 30 or a missing key give 5. Example:
        /// 60 becomes 5, and 20 stays 20. The command timeout is always 300, and user variables are
        /// allowed.
        /// </summary>
        private string ResolveAdminConnectionString(string adminUser, string adminPass)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(_serverConnTemplate)
            {
                Database = Labels.Db_SystemDatabaseName
            };
            if (!string.IsNullOrWhiteSpace(adminUser) && !string.IsNullOrWhiteSpace(adminPass))
            {
                builder.UserID = adminUser;
                builder.Password = adminPass;
            }
            uint timeout = 5;
            uint parsedTimeout;
            if (builder.ContainsKey(Labels.ConnKey_ConnectionTimeout)
                && uint.TryParse(Convert.ToString(builder[Labels.ConnKey_ConnectionTimeout]), out parsedTimeout))
                timeout = parsedTimeout;
            if (timeout == 0 || timeout > 30)
                timeout = 5;
            builder[Labels.ConnKey_ConnectionTimeout] = timeout;
            builder[Labels.ConnKey_DefaultCommandTimeout] = 300;
            builder[Labels.ConnKey_AllowUserVariables] = true;
            return builder.ConnectionString;
        }

        /// <summary>
        /// A schema counts as existing when the query returns any non-null scalar.
        /// </summary>
        private static bool DatabaseExists(string connectionString, string dbName)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Labels.Sql_SchemaExistsQuery;
                    cmd.Parameters.AddWithValue(Labels.DbParam_SchemaName, dbName);
                    object result = cmd.ExecuteScalar();
                    return result != null && result != DBNull.Value;
                }
            }
        }

        /// <summary>
        /// A null scalar counts as a table count of 0, so it also reports the schema as empty.
        /// </summary>
        private static bool IsDatabaseEmpty(string connectionString, string dbName)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Labels.Sql_CountSchemaTablesQuery;
                    cmd.Parameters.AddWithValue(Labels.DbParam_SchemaName, dbName);
                    return Convert.ToInt64(cmd.ExecuteScalar() ?? 0) == 0L;
                }
            }
        }

        /// <summary>
        /// Wraps a value as a quoted SQL string literal. The Sql_Backslash replacement runs before
        /// the Sql_StringQuote one, so text added by the second replacement is not processed by the
        /// first. Null becomes an empty literal.
        /// </summary>
        private static string SqlStringLiteral(string value)
        {
            return Labels.Sql_StringQuote
                + (value ?? string.Empty)
                    .Replace(Labels.Sql_Backslash, Labels.Sql_EscapedBackslash)
                    .Replace(Labels.Sql_StringQuote, Labels.Sql_EscapedStringQuote)
                + Labels.Sql_StringQuote;
        }

        /// <summary>
        /// Identifiers are limited to ASCII letters, digits and underscore; anything else, null
        /// included, throws ArgumentException before quoting.
        /// </summary>
        private static string MySqlIdentifier(string name)
        {
            if (!Regex.IsMatch(name ?? string.Empty, @"^[A-Za-z0-9_]+$"))
                throw new ArgumentException(Labels.CreateCompany_InvalidIdentifier);
            return Labels.Sql_IdentifierQuote
                + name.Replace(Labels.Sql_IdentifierQuote, Labels.Sql_EscapedIdentifierQuote)
                + Labels.Sql_IdentifierQuote;
        }

        /// <summary>
        /// Grants the application user access to the new database for three host patterns. It also
        /// creates the default cloud user for each allowed LAN pattern and flushes privileges. It
        /// returns without grants when the admin connection user is the app user or the manifest
        /// app user, or when the connection cannot be opened. Other errors are swallowed.
        /// </summary>
        private static void ApplyUserCreationSafe(string adminConnStr, string dbName,
            string appUser, string appPass)
        {
            if (string.IsNullOrWhiteSpace(appUser)) return;
            try
            {
                MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(adminConnStr);
                if (string.Equals(csb.UserID, appUser, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(csb.UserID, MasterDbSchemaManifest.AppUserName, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            catch { }

            try
            {
                using (MySqlConnection conn = new MySqlConnection(adminConnStr))
                {
                    try { conn.Open(); } catch { return; }
                    string[] hostPatterns = new[] { MasterDbSchemaManifest.P2PAccessHost, MasterDbSchemaManifest.LanAccessHost, "localhost" };
                    foreach (string hostPat in hostPatterns)
                    {
                        string quotedUser = SqlStringLiteral(appUser) + "@" + SqlStringLiteral(hostPat);
                        string quotedDb = MySqlIdentifier(dbName);
                        // A blank password creates the user without IDENTIFIED BY; CREATE USER IF
                        // NOT EXISTS leaves an existing account's password as it is.
                        if (!string.IsNullOrEmpty(appPass))
                            ExecuteAdminQuery(conn,
                                "CREATE USER IF NOT EXISTS " + quotedUser + " IDENTIFIED BY " + SqlStringLiteral(appPass) + ";");
                        else
                            ExecuteAdminQuery(conn,
                                "CREATE USER IF NOT EXISTS " + quotedUser + ";");
                        ExecuteAdminQuery(conn,
                            "GRANT ALL PRIVILEGES ON " + quotedDb + ".* TO " + quotedUser + ";");
                    }

                    foreach (string pipedHost in DaqiqLanQuickConnect.AllowedLanHostPatterns)
                    {
                        string quotedAdminUser = SqlStringLiteral(HybridSyncConfig.DefaultCloudUser) + "@" + SqlStringLiteral(pipedHost);
                        string quotedDb = MySqlIdentifier(dbName);
                        ExecuteAdminQuery(conn, "CREATE USER IF NOT EXISTS " + quotedAdminUser + " IDENTIFIED BY " + SqlStringLiteral(HybridSyncConfig.DefaultCloudPassword) + ";");
                        ExecuteAdminQuery(conn, "GRANT ALL PRIVILEGES ON " + quotedDb + ".* TO " + quotedAdminUser + ";");
                    }

                    ExecuteAdminQuery(conn, "FLUSH PRIVILEGES;");
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs one admin statement with a 60-second timeout. MySQL errors with the listed numbers
        /// are ignored so the remaining grants still run; any other MySqlException is rethrown and
        /// ends up in the caller's catch.
        /// </summary>
        private static void ExecuteAdminQuery(MySqlConnection conn, string sql)
        {
            try
            {
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 60;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException mex)
            {
                if (mex.Number == 1396 || mex.Number == 1227 || mex.Number == 1044 ||
                    mex.Number == 1045 || mex.Number == 1142 || mex.Number == 1410)
                    return;
                throw;
            }
        }

        /// <summary>
        /// Drops the new database only when the flag says one was created. A failed drop is logged
        /// and not rethrown, so the original error still reaches the user.
        /// </summary>
        private static void CleanupAfterFailure(string adminConnStr, string dbName, bool drop)
        {
            if (!drop) return;
            try { new DbProvisioner(adminConnStr).DropDatabaseIfExists(dbName); }
            catch (Exception dropEx)
            {
                DaqiqErrorHandling.TryLogException(dropEx, DaqiqErrorCategory.Database,
                    Labels.CreateCompany_RollbackLogSource, Labels.CreateCompany_LogSource, null,
                    Labels.CreateCompany_RollbackDropFailedFormat, null, null, null, DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Progress callback from DbProvisioner. It posts the status text through the Dispatcher
        /// and logs the provisioner's message once the script completes.
        /// </summary>
        private void UpdateProvisionProgressUi(DbProvisionProgressInfo progress)
        {
            PostStatus(BuildProvisionStatusText(progress), Primary);
            if (progress != null && progress.Stage == DbProvisionProgressStage.ScriptCompleted
                && !string.IsNullOrWhiteSpace(progress.Message))
            {
                DaqiqErrorHandling.LogInfo(progress.Message, DaqiqErrorCategory.Database,
                    Labels.CreateCompany_ProvisionLogModule, Labels.CreateCompany_LogSource, null,
                    Labels.CreateCompany_ProvisionOperation);
            }
        }

        /// <summary>
        /// Maps a provisioning stage to a status line. When TotalCount is positive, object stages
        /// get a counter suffix. Example: index 12 of 40 gives prefix, "12", the middle label, then
        /// "40". Null or unknown stages give the default text.
        /// </summary>
        private static string BuildProvisionStatusText(DbProvisionProgressInfo progress)
        {
            if (progress == null) return Labels.CreateCompany_ProvisionStatusDefault;
            string suffix = progress.TotalCount > 0
                ? Labels.CreateCompany_ProvisionStatusSuffixPrefix + progress.CurrentIndex.ToString(CultureInfo.InvariantCulture)
                    + Labels.CreateCompany_ProvisionStatusSuffixMiddle + progress.TotalCount.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
            switch (progress.Stage)
            {
                case DbProvisionProgressStage.Preparing:
                    return Labels.CreateCompany_ProvisionStatusPreparing;
                case DbProvisionProgressStage.DatabaseCreated:
                    return Labels.CreateCompany_ProvisionStatusDatabaseCreated;
                case DbProvisionProgressStage.ImportStarted:
                case DbProvisionProgressStage.ObjectCreated:
                    return Labels.CreateCompany_ProvisionStatusObjectCreatedPrefix + suffix
                        + Labels.CreateCompany_ProvisionStatusObjectCreatedSuffix;
                case DbProvisionProgressStage.ScriptCompleted:
                    return Labels.CreateCompany_ProvisionStatusCopyComplete;
                default:
                    return Labels.CreateCompany_ProvisionStatusDefault;
            }
        }

        /// <summary>
        /// Logs the exception with the database name as context and returns whatever LogException
        /// returns. It returns null if logging itself throws, and ShowError then omits the token
        /// line.
        /// </summary>
        private static string BuildErrorToken(Exception ex, string dbName, string context)
        {
            try
            {
                return DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Database,
                    Labels.CreateCompany_ProvisionErrorModule, Labels.CreateCompany_LogSource, null,
                    context, null, Labels.CreateCompany_ErrorContextDatabase, dbName,
                    DaqiqErrorSeverity.Error);
            }
            catch { return null; }
        }

        /// <summary>
        /// MySQL exceptions get the friendly database message. A validation message is shown raw
        /// only when it has no "MySQL" and no dotted name such as "db.table". An inner MySQL
        /// exception gets a prefixed friendly text, and everything else gets the generic connection
        /// message.
        /// </summary>
        private static string BuildConnectionErrorMessage(Exception ex)
        {
            if (ex is MySqlException)
                return DaqiqErrorHandling.ToUserFriendlyMessage(ex, Labels.CreateCompany_ConnectionErrorMessage, DaqiqErrorCategory.Database);

            string raw = ex == null || ex.Message == null ? string.Empty : ex.Message.Trim();
            if (DaqiqErrorHandling.IsUserFacingValidation(ex) && raw.Length > 0
                && !Regex.IsMatch(raw, @"MySQL|[A-Za-z0-9_]+\.[A-Za-z0-9_]+"))
                return raw;
            if (ex != null && ex.InnerException is MySqlException)
                return Labels.CreateCompany_InnerConnectionFailedPrefix
                    + DaqiqErrorHandling.ToUserFriendlyMessage(ex.InnerException, Labels.CreateCompany_InnerConnectionErrorMessage, DaqiqErrorCategory.Database);
            return Labels.CreateCompany_ConnectionErrorMessage;
        }

        /// <summary>
        /// Picks the access-denied text or the unreachable-server text from the error number or a
        /// message token. Anything else falls back to the friendly database message.
        /// </summary>
        private static string DescribeServerConnectError(MySqlException mex)
        {
            string message = mex?.Message ?? string.Empty;
            if (mex != null && (mex.Number == 1045
                || message.IndexOf(Labels.MySql_AccessDeniedToken, StringComparison.OrdinalIgnoreCase) >= 0))
                return Labels.CreateCompany_AccessDeniedMessage;
            if (mex != null && (mex.Number == 1042 || mex.Number == 2003
                || message.IndexOf(Labels.MySql_UnableToConnectToken, StringComparison.OrdinalIgnoreCase) >= 0))
                return Labels.CreateCompany_ServerUnreachableMessage;
            return DaqiqErrorHandling.ToUserFriendlyMessage(mex, Labels.CreateCompany_ServerConnectErrorFallback, DaqiqErrorCategory.Database);
        }

        /// <summary>
        /// Must run on the UI thread: it ends busy mode, writes the red status with the optional
        /// token line, and opens the error dialog with the exception detail.
        /// </summary>
        private void ShowError(Exception ex, string errorToken)
        {
            SetBusy(false);
            string message = BuildConnectionErrorMessage(ex);
            if (!string.IsNullOrWhiteSpace(errorToken))
                message += Environment.NewLine + Labels.CreateCompany_DbNamePrefix + errorToken;
            SetStatus(message, Danger);

            string detail = DaqiqDialogs.DescribeException(ex);
            DaqiqDialogs.Error(this, Labels.CreateCompany_DialogTitle, message, Labels.CreateCompany_ConnectionErrorTitle, detail);
        }

        /// <summary>
        /// Returns the connection's user only when it equals the default admin user name, ignoring
        /// case. Otherwise, and also for a blank or unparsable string, it returns the default name.
        /// </summary>
        private static string ResolveAdminUser(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) return Labels.CreateCompany_ServerAdminDefaultUser;
            try
            {
                string u = (new MySqlConnectionStringBuilder(connectionString).UserID ?? string.Empty).Trim();
                return string.Equals(u, Labels.CreateCompany_ServerAdminDefaultUser, StringComparison.OrdinalIgnoreCase) ? u : Labels.CreateCompany_ServerAdminDefaultUser;
            }
            catch { return Labels.CreateCompany_ServerAdminDefaultUser; }
        }

        /// <summary>
        /// The password is copied only when the connection's user is the default admin user, so
        /// another account's password never appears in the admin box.
        /// </summary>
        private static string ResolveAdminPass(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) return string.Empty;
            try
            {
                MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder(connectionString);
                return string.Equals((b.UserID ?? string.Empty).Trim(), Labels.CreateCompany_ServerAdminDefaultUser, StringComparison.OrdinalIgnoreCase)
                    ? (b.Password ?? string.Empty)
                    : string.Empty;
            }
            catch { return string.Empty; }
        }

        // ═════════════════════════════════════════════════════════════
        //  عناصر بناء الواجهة المشتركة
        // ═════════════════════════════════════════════════════════════
        private static readonly Brush PageBg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(245, 247, 251)));
        private static readonly Brush TextMain = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(17, 24, 39)));
        private static readonly Brush TextMuted = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(107, 114, 128)));
        private static readonly Brush LineBorder = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(226, 232, 240)));
        private static readonly Brush FieldBg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(248, 250, 252)));
        private static readonly Brush Primary = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(37, 99, 235)));
        private static readonly Brush Danger = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(190, 18, 60)));
        private static readonly Brush Success = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(22, 101, 52)));
        private static readonly Brush CpaAccentBg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(239, 246, 255)));
        private static readonly Brush CpaAccentBorder = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(147, 197, 253)));
        private static readonly FontFamily UiFont = new FontFamily(Labels.UiFontFamilyCairo);
        private static readonly FontFamily IconFont = new FontFamily(Labels.UiFontFamilyFontAwesome);

        /// <summary>
        /// Tab button with a rounded template. The border binds Background to the button, so the
        /// restyling in SetOpenExisting shows immediately. The click is forwarded to the supplied
        /// action.
        /// </summary>
        private Button MakeTabButton(string text, bool selected, Action onClick)
        {
            Button btn = new Button
            {
                Content = text,
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = selected ? Primary : TextMuted,
                Background = selected ? Brushes.White : Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 7, 16, 7),
                Cursor = Cursors.Hand
            };
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 7, 16, 7));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;
            btn.Template = template;
            btn.Click += (sender, evt) => onClick?.Invoke();
            return btn;
        }

        /// <summary>
        /// Round 34-unit button. The template binds background and border to the button's own
        /// properties, and the glyph comes from FA.Close.
        /// </summary>
        private Button MakeCloseButton()
        {
            // زر إغلاق دائري أيقوني (×)، رمادي داكن على خلفية فاتحة
            Button b = new Button
            {
                Content = FA.Close,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Width = 34,
                Height = 34,
                Foreground = TextMuted,
                Background = FieldBg,
                BorderBrush = LineBorder,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = Labels.Common_Close
            };
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(17));
            bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            bd.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            FrameworkElementFactory pr = new FrameworkElementFactory(typeof(ContentPresenter));
            pr.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            pr.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(pr);
            t.VisualTree = bd;
            b.Template = t;
            return b;
        }

        /// <summary>
        /// Returns a TextBlock that holds the icon-and-text row through an InlineUIContainer, so
        /// callers can add it wherever a TextBlock fits.
        /// </summary>
        private TextBlock MakeSectionLabel(string glyph, string text)
        {
            StackPanel sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };
            sp.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 14,
                Foreground = Primary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });
            sp.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = TextMain
            });
            return new TextBlock { Inlines = { new InlineUIContainer(sp) } };
        }

        private TextBlock MakeFieldLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextMain,
                Margin = new Thickness(2, 6, 2, 3)
            };
        }

        /// <summary>
        /// Borderless, transparent text box meant to sit inside WrapField, which supplies the
        /// visible border.
        /// </summary>
        private TextBox MakeTextBox()
        {
            return new TextBox
            {
                FontSize = 13,
                Padding = new Thickness(10, 6, 10, 6),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        private ComboBox MakeComboBox()
        {
            return new ComboBox
            {
                FontSize = 13,
                Padding = new Thickness(8, 5, 8, 5),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
        }

        /// <summary>
        /// Left-to-right even in this right-to-left page, so passwords are typed and shown in Latin
        /// order.
        /// </summary>
        private PasswordBox MakePasswordBox()
        {
            return new PasswordBox
            {
                FontSize = 13,
                Padding = new Thickness(10, 6, 10, 6),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalContentAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
        }

        /// <summary>
        /// Every input sits inside this white rounded border; the inner controls have no border of
        /// their own.
        /// </summary>
        private Border WrapField(UIElement inner)
        {
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = inner
            };
        }

        /// <summary>
        /// Action button whose template binds background and border brush to the button, so the
        /// brushes passed in are the ones that show. The template has a fixed inner margin of 20 by
        /// 8 units.
        /// </summary>
        private Button MakeActionButton(string text, Brush background, Brush foreground, Brush border)
        {
            Button b = new Button
            {
                Content = text,
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = foreground,
                Background = background,
                BorderBrush = border,
                Cursor = Cursors.Hand,
                Focusable = true
            };
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
            bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            bd.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            FrameworkElementFactory pr = new FrameworkElementFactory(typeof(ContentPresenter));
            pr.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            pr.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            pr.SetValue(FrameworkElement.MarginProperty, new Thickness(20, 8, 20, 8));
            bd.AppendChild(pr);
            t.VisualTree = bd;
            b.Template = t;
            return b;
        }

        /// <summary>
        /// UI-thread only. A null text becomes empty and a null brush becomes the muted color;
        /// before BuildUi creates the label, the call does nothing.
        /// </summary>
        private void SetStatus(string text, Brush color)
        {
            if (_lblStatus == null) return;
            _lblStatus.Text = text ?? string.Empty;
            _lblStatus.Foreground = color ?? TextMuted;
        }

        /// <summary>
        /// Sets the flag and enables or disables every action button, both tabs and both views
        /// together, so no input can reach the form during provisioning.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            if (_btnCreateOnly != null) _btnCreateOnly.IsEnabled = !busy;
            if (_btnCreateAndOpen != null) _btnCreateAndOpen.IsEnabled = !busy;
            if (_btnOpenSelected != null) _btnOpenSelected.IsEnabled = !busy;
            if (_btnCancel != null) _btnCancel.IsEnabled = !busy;
            if (_tabAddModeBtn != null) _tabAddModeBtn.IsEnabled = !busy;
            if (_tabOpenModeBtn != null) _tabOpenModeBtn.IsEnabled = !busy;
            if (_addModeView != null) _addModeView.IsEnabled = !busy;
            if (_openModeView != null) _openModeView.IsEnabled = !busy;
        }

        /// <summary>يحدّث الحالة عبر Dispatcher حتى يمكن استدعاؤه من خيط في الخلفية.</summary>
        private void PostStatus(string text, Brush color)
        {
            // Queues the status update on the control's Dispatcher without waiting, so updates
            // from the worker thread appear in the order they were posted.
            Dispatcher.BeginInvoke(new Action(delegate { SetStatus(text, color); }));
        }

        private void SetStatus(string text)
        {
            // The short overload always uses the danger color, which is why validation messages
            // appear red.
            SetStatus(text, Danger);
        }

        /// <summary>
        /// Snapshot of the fiscal card read on the UI thread, so the background task never touches
        /// controls. Enabled stays false when the card is hidden.
        /// </summary>
        private sealed class CreationOptions
        {
            public bool Enabled;
            public bool IsCpaManaged;
            public int CurrencyDecimals;
            public string FiscalYearName;
            public DateTime FiscalYearStart;
            public DateTime FiscalYearEnd;
            public bool IsExtendedIncorporation;
            public string IncorporationDocRef;
            public bool GenerateSeries;
            public int SeriesFromYear;
            public int SeriesToYear;
            public bool MarkFirstRunCompleted;
            public string ActiveOwnerPasswordHash;
            public string ActiveOwnerFullName;
            /// <summary>
            /// These defaults are exactly what the "IQD" preset keeps: the custom name, symbol and
            /// minor unit labels, code "IQD", and CurrencyDecimals left at 0.
            /// </summary>
            public string CurrencyName = Labels.CreateCompany_CurrencyCustomName;
            public string CurrencyCode = "IQD";
            public string CurrencySymbol = Labels.CreateCompany_CurrencyCustomSymbol;
            public string MinorUnitName = Labels.CreateCompany_CurrencyCustomMinorUnit;
            /// <summary>
            /// Starts true, but TryReadFiscalSnapshot overwrites it from the checkbox whenever the
            /// card is visible.
            /// </summary>
            public bool UseFiscalYears = true;
        }
    }
}
