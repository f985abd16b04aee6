/*
 * Runs the quick accounting-register entry form from start to close. The constructor creates the
 * services and data objects, wires button, toggle, keyboard and grid events, and then sets up the
 * window and controls. OnShown checks view permission before handing InitializeForm to a delayed
 * runner. The quick/detail switch picks which table (Dt_Quick or xRegs.Dt_Details) backs the grid;
 * HasUnsavedDetails reads the same table to decide when to ask before a mode switch or close.
 * AddNewRegister resets the shared header state and rebuilds the grid. UpdateCommandStates,
 * SetEditMode and ApplyReadOnlyState then derive button and editor states from permissions, edit
 * mode and register status.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using ItemEditor;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Projects;
using RalveDor.Classes;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraSplashScreen;
using System;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// شاشة القيود المحاسبية السريعة
    /// </summary>
    public partial class FrmRegsAddQuick : FrmTmp
    {
        private bool _allowNatureMismatchButWarn = true;
        /// <summary>
        /// Decides which table HasUnsavedDetails inspects and which grid setup runs;
        /// OnQuickModeToggled and AddNewRegister both write it.
        /// </summary>
        private bool UseQuickMode = true; // الوضع الافتراضي هو السريع
        /// <summary>
        /// AddNewRegister sets this back to -1 whenever a fresh register is started.
        /// </summary>
        private int currentRegIndex = -1;
        private string _currentRateSource = DashboardEnhancementTerms.CfgRateManual;
        private readonly ProjectCostCenterValidationService _projectCostCenterValidator =
            new ProjectCostCenterValidationService();
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no dashes) that keys attachments while the register
        /// has no header id; ResetAttachmentToken and GetAttachmentOwnerToken replace it.
        /// </summary>
        private string _attachmentPendingToken = System.Guid.NewGuid().ToString("N");

        private string _engineOwnershipBlockReason = string.Empty;

        /// <summary>
        /// كاش للحسابات مع وقت الصلاحية
        /// </summary>
        private DateTime _lastAccountsLoad = DateTime.MinValue;
        /// <summary>
        /// A 30-second window paired with _lastAccountsLoad, which starts at DateTime.MinValue.
        /// </summary>
        private readonly TimeSpan _cacheDuration = TimeSpan.FromSeconds(30);

        /// <summary>
        /// كاش لطبيعة الحسابات
        /// </summary>
        private readonly Dictionary<int, Account.AccountDirection> _natureCache =
            new Dictionary<int, Account.AccountDirection>();

        /// <summary>
        /// Takes any object whose text parses to a positive int: "7" sets the lookup to 7, while
        /// null, DBNull, 0, -3 or "abc" clear it to null; if the lookup control is null, it does
        /// nothing.
        /// </summary>
        private void SetCostCenterEditValue(object value)
        {
            if (LkpCostCenter == null) return;
            if (value != null && value != DBNull.Value && int.TryParse(value.ToString(), out int costCenterId) && costCenterId > 0)
            {
                LkpCostCenter.EditValue = costCenterId;
            }
            else
            {
                LkpCostCenter.EditValue = null;
            }
        }

        /// <summary>
        /// The first non-deleted row with a positive CostCenterID wins; for rows holding [DBNull,
        /// 0, 5, 9] the result is 5. If no row qualifies or the column is missing, it falls back to
        /// GetResolvedCostCenterId and returns 0 when that is null or not positive.
        /// </summary>
        private int ResolveCostCenterId(DataTable dt)
        {
            if (dt != null && dt.Columns.Contains(DecompiledRuntimeTerms.GetActiveString("CostCenterID")))
            {
                foreach (DataRow row in dt.Rows)
                {
                    // Reading a field of a Deleted row through its current version throws
                    // DeletedRowInaccessibleException, so such rows must be skipped before any
                    // value is read.
                    if (row.RowState == DataRowState.Deleted) continue;
                    if (row[DecompiledRuntimeTerms.GetActiveString("CostCenterID")] == DBNull.Value) continue;
                    int rowCostCenter = Convert.ToInt32(row[DecompiledRuntimeTerms.GetActiveString("CostCenterID")]);
                    if (rowCostCenter > 0) return rowCostCenter;
                }
            }

            int? selectedCostCenter = GetResolvedCostCenterId();
            return selectedCostCenter.HasValue && selectedCostCenter.Value > 0
                ? selectedCostCenter.Value
                : 0;
        }

        /// <summary>يعبّئ مركز الكلفة في الصفوف التي تخلو منه.</summary>
        private void AssignCostCenterIds(DataTable dt)
        {
            if (dt == null) return;
            // The column is added as int so that the assignments below always have a target, even
            // for a table loaded without it.
            if (!dt.Columns.Contains(DecompiledRuntimeTerms.GetActiveString("CostCenterID")))
                dt.Columns.Add(DecompiledRuntimeTerms.GetActiveString("CostCenterID"), typeof(int));

            int? costCenterId = GetResolvedCostCenterId();
            // With no positive resolved center the method stops here, so a newly added column
            // stays all DBNull.
            if (!costCenterId.HasValue || costCenterId.Value <= 0) return;

            foreach (DataRow row in dt.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                // Only blank or non-positive cells are overwritten, so a row that already carries
                // its own center keeps it; with resolved center 4, rows [DBNull, 0, 6] become [4,
                // 4, 6].
                if (row[DecompiledRuntimeTerms.GetActiveString("CostCenterID")] == DBNull.Value ||
                    Convert.ToInt32(row[DecompiledRuntimeTerms.GetActiveString("CostCenterID")]) <= 0)
                {
                    row[DecompiledRuntimeTerms.GetActiveString("CostCenterID")] = costCenterId.Value;
                }
            }
        }

        /// <summary>
        /// Calls LoadCostCenters first so that _dtCostCenters is filled before it becomes the data
        /// source. The lookup stores CostCenterID and shows CenterCode, and typing filters the
        /// popup to entries that start with the typed text.
        /// </summary>
        private DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEdit CreateCostCenterLookup()
        {
            LoadCostCenters();
            var rep = new DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEdit();
            rep.DataSource = _dtCostCenters;
            rep.ValueMember = DecompiledRuntimeTerms.GetActiveString("CostCenterID");
            rep.DisplayMember = DecompiledRuntimeTerms.GetActiveString("CenterCode");
            rep.NullText = string.Empty;
            rep.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            rep.ImmediatePopup = true;
            rep.PopupFilterMode = DevExpress.XtraEditors.PopupFilterMode.StartsWith;
            rep.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;

            var view = new GridView();
            rep.View = view;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.FocusRectStyle = DrawFocusRectStyle.CellFocus;
            view.Columns.Clear();
            view.Columns.AddVisible("CenterCode", DecompiledRuntimeTerms.GetActiveString("الرمز")).Width = 90;
            // The caption of the name column is chosen by IsSectorGroupVisible, the same test
            // BuildHelpContent uses for its topic title.
            string sectorCodeCaption = MelroliaBusinessTypeService.IsSectorGroupVisible(DecompiledRuntimeTerms.GetActiveString("مضماري")) ? DecompiledRuntimeTerms.GetActiveString("SectorGroupCode") : DecompiledRuntimeTerms.GetActiveString("SectorCostCode");
            view.Columns.AddVisible(DecompiledRuntimeTerms.GetActiveString("CenterAName"), sectorCodeCaption).Width = 220;
            if (view.Columns[DecompiledRuntimeTerms.GetActiveString("CostCenterID")] != null) view.Columns[DecompiledRuntimeTerms.GetActiveString("CostCenterID")].Visible = false;
            if (view.Columns[DecompiledRuntimeTerms.GetActiveString("CenterAName")] != null) view.Columns[DecompiledRuntimeTerms.GetActiveString("CenterAName")].Visible = false;
            return rep;
        }

        /// <summary>
        /// A non-null _overlay means one is already on screen, so a second call adds no overlay; it
        /// attaches to the given owner or to this form.
        /// </summary>
        private void ShowOverlay(Control owner = null)
        {
            if (_overlay != null) return;
            _overlay = SplashScreenManager.ShowOverlayForm(owner ?? this);
        }

        private void HideOverlay()
        {
            // HideOverlay sets _overlay back to null after closing it, which lets the next
            // ShowOverlay call open a fresh one.
            if (_overlay == null) return;
            SplashScreenManager.CloseOverlayForm(_overlay as IOverlaySplashScreenHandle);
            _overlay = null;
        }

        /// <summary>
        /// Runs when the quick-mode switch changes; _suppressQuickToggle makes it return at once
        /// while code is setting the switch itself.
        /// </summary>
        private void OnQuickModeToggled()
        {
            if (_suppressQuickToggle) return;
            var targetQuick = BtnToggleQuickMode.IsOn;

            // يمنع فقدان بيانات الجدول عند التبديل.
            if (HasUnsavedDetails() && MessageBox.Show(CurrentLang.longopsyscu_u3zfv9m034ce, CurrentLang.longopsdialog__title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                // Setting IsOn raises Toggled again; the flag makes that nested call return early,
                // and finally clears it even if the assignment throws, so the switch returns to
                // its previous position without a second prompt.
                _suppressQuickToggle = true;
                try { BtnToggleQuickMode.IsOn = !targetQuick; }
                finally { _suppressQuickToggle = false; }
                return;
            }

            // The mode is committed only after the user accepts losing the grid rows, or when
            // there were none to lose.
            UseQuickMode = targetQuick; // تحديث الوضع بناءً على الزر

            if (UseQuickMode)
            {
                // انتقال إلى الوضع السريع (Quick Mode)
                CreateQuickTable();
                // The new table is created before the columns are built, so that the quick grid
                // has its source in place when the columns are laid out.
                BuildGridColumns();
            }
            else
            {
                // الانتقال من الوضع السريع إلى التفصيلي
                xRegs.InitializeDetailsTable();
                ConfigureDetailGrid();
                DetailsGrid.DataSource = xRegs.Dt_Details;
                UpdateBalanceStatus();
            }
        }

        /// <summary>
        /// Returns 0 for a null row, an empty column name, a row with no table, a missing column,
        /// or a null or DBNull cell; any other value goes through ToDecimalOrZero.
        /// </summary>
        private static decimal ReadDecimalValue(DataRow row, string columnName)
        {
            if (row == null || string.IsNullOrEmpty(columnName))
                return 0m;
            if (row.Table == null || !row.Table.Columns.Contains(columnName))
                return 0m;
            var value = row[columnName];
            if (value == null || value == DBNull.Value)
                return 0m;
            return MelroliaDecimalPrecision.ToDecimalOrZero(value);
        }

        /// <summary>
        /// Returns false for a null table or a null name array, true for an empty array, and
        /// otherwise false at the first name the table lacks.
        /// </summary>
        private static bool HasAllColumns(DataTable table, params string[] columnNames)
        {
            if (table == null || columnNames == null)
                return false;
            for (int i = 0; i < columnNames.Length; i++)
            {
                if (!table.Columns.Contains(columnNames[i]))
                    return false;
            }
            return true;
        }

        private bool HasUnsavedDetails()
        {
            // In quick mode only Dt_Quick matters; an empty or null table means nothing to lose,
            // while a table lacking Dr, Cr or AccountID counts as unsaved so that the caller still
            // asks first.
            if (UseQuickMode)
            {
                if (Dt_Quick == null || Dt_Quick.Rows.Count <= 0)
                    return false;
                if (!HasAllColumns(Dt_Quick, "Dr", "Cr", "AccountID"))
                    return true;

                foreach (DataRow row in Dt_Quick.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                        continue;
                    decimal dr = ReadDecimalValue(row, "Dr");
                    decimal cr = ReadDecimalValue(row, "Cr");
                    decimal accountId = ReadDecimalValue(row, "AccountID");
                    // A row counts only when it carries an amount and an account; Dr 100 with
                    // AccountID 0 is ignored, and Dr 100 with AccountID 12 makes the method return
                    // true.
                    if ((dr > 0m || cr > 0m) && accountId > 0m)
                        return true;
                }

                return false;
            }

            // In detail mode a missing Regs object or details table is reported as unsaved, so
            // callers ask for confirmation instead of assuming there is nothing to lose.
            if (xRegs == null || xRegs.Dt_Details == null)
                return true;
            if (xRegs.Dt_Details.Rows.Count <= 0)
                return false;

            if (!HasAllColumns(xRegs.Dt_Details, "RegDAmount", "RegCAmount", "AccountID"))
                return true;

            foreach (DataRow row in xRegs.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                decimal amount = ReadDecimalValue(row, "RegDAmount");
                decimal creditAmount = ReadDecimalValue(row, "RegCAmount");
                decimal account = ReadDecimalValue(row, "AccountID");
                // A detail row counts when its debit or its credit is positive and its account is
                // positive.
                if ((amount > 0m || creditAmount > 0m) && account > 0m)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The designer check returns right after InitializeComponent, so that no database-backed
        /// services are built at design time. The objects are created before TryShowWpfSurface, so
        /// they exist on both paths. When that call returns true, none of the WinForms wiring below
        /// runs.
        /// </summary>
        public FrmRegsAddQuick()
        {
            InitializeComponent();
            if (IsInDesignModeSafe())
            {
                return;
            }
            _currencyUi = new MultiCurrencyUiService(new DatabaseAccess());
            _dtCurrencies = new DataTable();
            _currencyPerms = new DocumentCurrencyPermissionService(new DatabaseAccess());
            _accountCurrencyPolicy = new AccountCurrencyService(null);
            _attachmentService = new DocumentAttachmentService();
            xRegs = new Regs();
            xAccounts = new Account();
            xUser = new User();
            xClsMain = ClsMain.Instance;
            regIds = new List<int>();
            regsPageDt = new DataTable();
            if (TryShowWpfSurface()) return;
            base.KeyPreview = true; // تمكين الأدموج من استقبال الاختصارات قبل الحاويات الداخلية
            this.KeyDown += OnFormKeyDown;
            _helpFlyout = new FormHelpFlyoutService(this);
            WireEvents();
            ConfigureWindow();
            InitializeCurrencyUi();
            InitializeControls();
        }

        /// <summary>
        /// Each run adds another subscription to every event, so handlers would fire twice if this
        /// ran again on the same form.
        /// </summary>
        private void WireEvents()
        {
            // Navigation
            BtnPrev.ItemClick += OnPrevRegClick;
            BtnNext.ItemClick += OnNextRegClick;
            BtnFirst.ItemClick += OnFirstRegClick;
            BtnLast.ItemClick += OnLastRegClick;

            BtnAttachments.Click += OnAttachmentsClick;

            BtnNew.ItemClick += OnNewRegClick;

            // Actions
            BtnSave.ItemClick += OnSaveClick;
            BtnUpdate.ItemClick += OnUpdateClick;
            BtnSaveBult.Click += OnSaveOrUpdateClick;
            BtnSaveAndPrint.Click += OnSaveAndPrintClick;

            AddSaveDraftButton();
            BtnPrintOnly.Click += OnPrintOnlyClick;

            // Misc
            BtnDelete.ItemClick += OnDeleteClick;

            // These bar items and the status strip are hidden unconditionally whenever the events
            // are wired.
            BtnDelete.Visibility = BarItemVisibility.Never;
            BtnShowArbahItems.Visibility = BarItemVisibility.Never;
            BtnToggleTreeV.Visibility = BarItemVisibility.Never;
            StatusStripBar.Visible = false;

            BtnToggleQuickMode.Properties.OnText = CurrentLang.longopsyscu_wdedrpctqnkr;
            BtnToggleQuickMode.Properties.OffText = CurrentLang.longopsyscu_q5jfhlpeseuz;
            // IsOn is set before Toggled is subscribed, so this initial value does not run
            // OnQuickModeSwitchToggled.
            BtnToggleQuickMode.IsOn = true;
            BtnToggleQuickMode.Toggled += OnQuickModeSwitchToggled;

            // Editor events
            LkpRegHeadType.EditValueChanged += OnRegHeadTypeChanged;
            dtCreatedDate.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            AccountGrid.RowUpdated += OnRowObjectChanged;
            AccountGrid.ShownEditor += Gv_ShownEditor;
            AccountGrid.CustomColumnDisplayText += View_CustomColumnDisplayText;
        }

        /// <summary>
        /// KeyPreview lets the form see keys before its child controls. Ctrl+P clears the stored
        /// print settings and preferences for registers and shows an alert, and Ctrl+Q opens or
        /// closes the help flyout. e.Handled stops either key from reaching the focused control.
        /// </summary>
        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.P)
            {
                MelroliaDocumentPrintSettings.Clear(MelroliaPrintScope.Regs);
                UserDocumentPrintPreferenceStore.Clear(UserDocumentPrintPreferenceStore.RegsKey);
                UserDocumentPrintPreferenceStore.Clear(UserDocumentPrintPreferenceStore.RegsKey);
                xClsMain.ShowAlert(CurrentLang.longopsyscu_6k7dy3k4y1ce);
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.Q)
            {
                ToggleHelpFlyout();
                e.Handled = true;
            }
        }

        private void ToggleHelpFlyout()
        {
            // _helpFlyout is null when the WPF surface took over in the constructor, so the
            // null-conditional call does nothing in that case.
            _helpFlyout?.Toggle(BuildHelpContent());
        }

        /// <summary>
        /// Rebuilds the topic list on each call; the sector topic switches both its title and its
        /// text on IsSectorGroupVisible, matching the caption used in CreateCostCenterLookup.
        /// </summary>
        private HelpFlyoutContent BuildHelpContent()
        {
            return new HelpFlyoutContent
            {
                Title = CurrentLang.longopsyscu_eduwr4y2xkld,
                Intro = CurrentLang.longopsyscu_xv23ya09z3j4,
                Topics = new List<HelpTopicItem>
                {
                    new HelpTopicItem(DecompiledRuntimeTerms.GetActiveString("RegDate"), CurrentLang.longopsyscu_xv334tfb8sl0),
                    new HelpTopicItem(CurrentLang.longopsyscu_u6m0u32pabb7, CurrentLang.longopsyscu_33h627z8oj8c),
                    new HelpTopicItem(CurrentLang.longopsyscu_hjr3mb4v1mnd, CurrentLang.longopsyscu_az8tjo4ftfln),
                    new HelpTopicItem(CurrentLang.longopsyscu_zkcqagpj860r, CurrentLang.longopsyscu_auv89ygyruoh),
                    new HelpTopicItem(MelroliaBusinessTypeService.IsSectorGroupVisible(DecompiledRuntimeTerms.GetActiveString("مضماري")) ? DecompiledRuntimeTerms.GetActiveString("SectorGroupCode") : DecompiledRuntimeTerms.GetActiveString("SectorCostCode"), MelroliaBusinessTypeService.IsSectorGroupVisible(DecompiledRuntimeTerms.GetActiveString("مضماري")) ? CurrentLang.longopsyscu_vo18281wgezb : CurrentLang.longopsyscu_mlin92lrmgnu),
                    new HelpTopicItem(CurrentLang.longopsyscu_shyi38c3xzdl, CurrentLang.longopsyscu_npig8w8ckj7g),
                    new HelpTopicItem(CurrentLang.longopsyscu_i2k6urnvgomn, CurrentLang.longopsyscu_hf6b9ujozhpz),
                    new HelpTopicItem(DecompiledRuntimeTerms.GetActiveString("DAmount"), CurrentLang.longopsyscu_f2ad7l34u88q),
                    new HelpTopicItem(DecompiledRuntimeTerms.GetActiveString("CAmount"), CurrentLang.longopsyscu_fw4uycju0ayc),
                    new HelpTopicItem(CurrentLang.longopsyscu_p85xk4vofxi0, CurrentLang.longopsyscu_26chs3688ttl),
                    new HelpTopicItem(CurrentLang.longopsyscu_l5uclcgugqd9, CurrentLang.longopsyscu_edlfny9f6ek3),
                    new HelpTopicItem(CurrentLang.longopsyscu_no8voeuyvmfo, CurrentLang.longopsyscu_x6mxu92zm2r9)
                }
            };
        }

        private void ConfigureWindow()
        {
            Text = CurrentLang.longopsyscu_6072znzfv1r2;
            // Setup window properties
            StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// The checks run in order. A denied WPF view shows a warning and closes the form. An
        /// active WPF host stops here because it owns the screen. A missing view permission also
        /// warns and closes. Only otherwise does InitializeForm get handed to RunDelayed instead of
        /// being called directly.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_wpfViewDenied)
            {
                MessageBox.Show(
                    DecompiledRuntimeTerms.GetActiveString("ليس لديك الصلاحة اللازمة للعرض"),
                    DecompiledRuntimeTerms.GetActiveString("رسالة تنبيه"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                Close();
                return;
            }

            if (_wpfHost != null)
            {
                return;
            }
            if (!Permissions.CanView)
            {
                MessageBox.Show(
                    DecompiledRuntimeTerms.GetActiveString("ليس لديك الصلاحة اللازمة للعرض"),
                    DecompiledRuntimeTerms.GetActiveString("رسالة تنبيه"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                Close();
                return;
            }
            MelroliaUiPerformanceHelper.RunDelayed(this, CurrentLang.longopsyscu_pw3puie3in2o, InitializeForm, 250, 500);
        }

        /// <summary>
        /// Starts a blank register. preserveExistingSettings keeps the currently selected type, and
        /// showNewRegNumber keeps the switch's current quick/detail state; with both false the
        /// register gets type 3 and quick mode. Without add permission the method alerts, sets
        /// new-entry mode and returns before any state is reset.
        /// </summary>
        private void AddNewRegister(bool preserveExistingSettings = true, bool showNewRegNumber = true)
        {
            if (!Permissions.CanAdd)
            {
                xClsMain.ShowValidationAlert(CurrentLang.longopsyscu_w260l9uf4fzk);
                SetEditMode(false);
                return;
            }

            // Both defaults are replaced only by the two branches below, and the type only when
            // the lookup actually holds a value.
            int regHeadType = 3;
            bool isQuickModeEnabled = true;

            if (preserveExistingSettings)
            {
                if (LkpRegHeadType.EditValue != null)
                {
                    regHeadType = Convert.ToInt32(LkpRegHeadType.EditValue);
                }
            }

            if (showNewRegNumber)
            {
                isQuickModeEnabled = BtnToggleQuickMode.IsOn;
            }

            // Reset regs state
            xRegs = new Regs();
            // The closed flags, attachment token, reserved reference code and header ids are all
            // cleared together, so nothing from the previously shown register carries over into
            // permission checks or attachment ownership.
            _currentRegHeaderClosed = false;
            _currentRegFiscalYearClosed = false;
            ResetAttachmentToken();
            ClearReservedRefCode();
            RegHeadID = 0;
            pendingRegHeadIdToLoad = null;
            currentRegIndex = -1;

            // Clear form fields
            TxtRegHeadNotes.Text = string.Empty;
            TxtRegHeadCode.Text = string.Empty;
            dtCreatedDate.DateTime = DateTime.Now;
            ApplyBaseCurrency();
            // Uses the application's current cost center when it is positive; otherwise the lookup
            // is cleared through SetCostCenterEditValue.
            SetCostCenterEditValue(global::App.AppSettings2.Default.CurrentCostCenterID > 0 ? (object)global::App.AppSettings2.Default.CurrentCostCenterID : null);

            // Setup initial UI state for new register
            SetEditMode(false);

            // SetEditMode(false) runs first, so the status is resolved with the form already in
            // new-entry mode.
            xRegs.RegHeadStatus = ResolveSaveStatus(false, false);

            UseQuickMode = isQuickModeEnabled;

            // Guarded so that moving the switch here does not run OnQuickModeToggled and its
            // unsaved-data prompt while the register is being reset.
            _suppressQuickToggle = true;
            try
            {
                BtnToggleQuickMode.Enabled = true;
                BtnToggleQuickMode.IsOn = isQuickModeEnabled;
                BtnToggleQuickMode.ToolTip = CurrentLang.longopsyscu_gyjc5t7f8gam;
            }
            finally { _suppressQuickToggle = false; }

            PopulateRegHeadTypes();

            // Setup Register type
            LkpRegHeadType.EditValue = regHeadType;
            // The type is stored on the Regs object before GenerateNewRegCode runs, and the
            // generated code is copied into the header text box.
            xRegs.RegHeadType = regHeadType;

            // Generate new register code
            xRegs.GenerateNewRegCode();
            TxtRegHeadCode.Text = xRegs.RegHeadCode;

            // Initialize Master-Detail UI
            if (UseQuickMode)
            {
                CreateQuickTable();
                BuildGridColumns();
            }
            else
            {
                xRegs.InitializeDetailsTable();
                ConfigureDetailGrid();
                DetailsGrid.DataSource = xRegs.Dt_Details;
                UpdateBalanceStatus();
            }

            TxtRegHeadNotes.Focus();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Confirmation is requested only for user, MDI-parent or unspecified close reasons;
            // shutdown, task-manager and application-exit closes go straight through. A refusal
            // cancels the close and skips the base handler.
            if ((e.CloseReason == CloseReason.UserClosing ||
                 e.CloseReason == CloseReason.MdiFormClosing ||
                 e.CloseReason == CloseReason.None) &&
                !ConfirmDiscardUnsavedWork(CurrentLang.longopsyscu_7wet9svzwbfd))
            {
                e.Cancel = true;
                return;
            }

            base.OnFormClosing(e);
        }
        /// <summary>
        /// Derives every command state from the same flags. In new-entry mode with add permission
        /// and no locked saved header, Save and Update are both enabled, because editingContext
        /// equals canCreateNew. In edit mode, editing needs supervisor rights and an empty block
        /// reason. Delete additionally needs delete and post permission and a status that is not
        /// permanent.
        /// </summary>
        private void UpdateCommandStates()
        {
            bool savedHeaderLocked = IsSavedHeaderLocked();
            bool navigationAvailable = CanNavigateWithSupervisor;
            bool canCreateNew = !IsEditMode && Permissions.CanAdd && !savedHeaderLocked;
            bool canEditCurrentSaved = IsEditMode && CanEditWithSupervisor && IsNoBlockReason();
            bool editingContext = IsEditMode ? canEditCurrentSaved : canCreateNew;
            bool canDelete = Permissions.CanDelete && Permissions.CanPost && canEditCurrentSaved && !Regs.IsPermanentStatus(xRegs?.RegHeadStatus);
            BtnFirst.Enabled = navigationAvailable;
            BtnPrev.Enabled = navigationAvailable;
            BtnNext.Enabled = navigationAvailable;
            BtnLast.Enabled = navigationAvailable;
            BtnNew.Enabled = Permissions.CanAdd;
            BtnSave.Enabled = canCreateNew;
            BtnUpdate.Enabled = editingContext;
            SetSaveDraftEnabled(canCreateNew, canEditCurrentSaved);
            BtnDelete.Enabled = canDelete;
            BtnPrintOnly.Enabled = Permissions.CanPrint;
            BtnPrintOnly.Visible = Permissions.CanPrint;
            AccountGrid.OptionsBehavior.Editable = (canCreateNew || editingContext);
            // The new-item row appears at the top only while editing is allowed; otherwise it is
            // removed so that no blank row can be started.
            AccountGrid.OptionsView.NewItemRowPosition = editingContext ? NewItemRowPosition.Top : NewItemRowPosition.None;

            ApplyCurrencyPermissions();
            UpdateSaveCaptions();
        }

        /// <summary>
        /// ضبط رؤية الأزرار وإمكانية التحرير حسب وضع القيد: جديد أو تعديل.
        /// </summary>
        private void SetEditMode(bool isEditMode)
        {
            // Set mode flag
            IsEditMode = isEditMode;

            // Configure button visibility
            BtnSave.Visibility = (!isEditMode && Permissions.CanAdd) ? BarItemVisibility.Always : BarItemVisibility.Never;

            BtnUpdate.Visibility = (isEditMode && CanEditWithSupervisor) ? BarItemVisibility.Always : BarItemVisibility.Never;

            // Show/hide delete button based on edit mode
            BtnDelete.Visibility = (isEditMode && Permissions.CanDelete)
                ? BarItemVisibility.Always
                : BarItemVisibility.Never;

            UpdateSaveCaptions();

            // Toggle editing capability based on mode (سوبر مستخدم عند التعديل)
            bool shouldEnableEdit = isEditMode ? CanEditWithSupervisor && IsNoBlockReason() : Permissions.CanAdd;
            TxtRegHeadNotes.Properties.ReadOnly = !shouldEnableEdit;
            TxtRegHeadCode.Properties.ReadOnly = !shouldEnableEdit;
            LkpRegHeadType.Properties.ReadOnly = !shouldEnableEdit;
            dtCreatedDate.Properties.ReadOnly = !shouldEnableEdit;
            if (LkpCostCenter != null) LkpCostCenter.Properties.ReadOnly = !shouldEnableEdit;

            // Set grid editability
            AccountGrid.OptionsBehavior.Editable = shouldEnableEdit;
            AccountGrid.OptionsView.NewItemRowPosition = shouldEnableEdit ? NewItemRowPosition.Top : NewItemRowPosition.None;
            // The delete column is shown only when editing is allowed, delete permission exists,
            // and the register status is not permanent.
            var deleteColumnForMode = AccountGrid.Columns[DecompiledRuntimeTerms.GetActiveString("IsDeleted")];
            if (deleteColumnForMode != null)
                deleteColumnForMode.Visible = shouldEnableEdit && Permissions.CanDelete && !Regs.IsPermanentStatus(xRegs?.RegHeadStatus);

            // Toggle Quick Mode during new entry
            BtnToggleQuickMode.Enabled = !isEditMode;
        }

        /// <summary>
        /// A fresh token keeps attachments added to the next unsaved register apart from those of
        /// the previous one.
        /// </summary>
        private void ResetAttachmentToken()
        {
            _attachmentPendingToken = System.Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Applies the plain readOnly value first, then recomputes the same editors from status and
        /// permissions; the later assignments replace the earlier ones. The register is hard-locked
        /// when its status is hard-locked or closed, or when the header or fiscal-year closed flags
        /// are set. In edit mode the toggle depends on IsNoBlockReason, and in new mode on the
        /// readOnly argument.
        /// </summary>
        private void ApplyReadOnlyState(bool readOnly)
        {
            TxtRegHeadNotes.Properties.ReadOnly = readOnly;
            TxtRegHeadCode.Properties.ReadOnly = readOnly;
            LkpRegHeadType.Properties.ReadOnly = readOnly;
            dtCreatedDate.Properties.ReadOnly = readOnly;
            if (LkpCostCenter != null) LkpCostCenter.Properties.ReadOnly = readOnly;
            AccountGrid.OptionsBehavior.Editable = !readOnly;
            AccountGrid.OptionsView.NewItemRowPosition = readOnly ? NewItemRowPosition.None : NewItemRowPosition.Top;
            var deleteColumn = AccountGrid.Columns[DecompiledRuntimeTerms.GetActiveString("IsDeleted")];
            if (deleteColumn != null)
                deleteColumn.Visible = !readOnly && Permissions.CanDelete;
            BtnToggleQuickMode.Enabled = IsEditMode ? IsNoBlockReason() : !readOnly;

            string regStatus = xRegs?.RegHeadStatus ?? string.Empty;
            bool isPermanent = Regs.IsPermanentStatus(regStatus);
            bool isClosedRegister = Regs.IsClosedStatus(regStatus) || _currentRegHeaderClosed;
            bool isClosedFiscalYear = _currentRegFiscalYearClosed;
            bool isHardLocked = Regs.IsHardLockedAccountingStatus(regStatus) ||
                                isClosedRegister ||
                                isClosedFiscalYear;
            bool canCreateRegister = Permissions.CanAdd && !isHardLocked;
            bool canEditRegister = CanEditWithSupervisor && IsNoBlockReason();
            bool canDelete = Permissions.CanDelete && Permissions.CanPost && canEditRegister && !isPermanent;

            TxtRegHeadNotes.Properties.ReadOnly = IsEditMode ? !canEditRegister : !canCreateRegister;
            TxtRegHeadCode.Properties.ReadOnly = IsEditMode ? !canEditRegister : !canCreateRegister;
            LkpRegHeadType.Properties.ReadOnly = IsEditMode ? !canEditRegister : !canCreateRegister;
            dtCreatedDate.Properties.ReadOnly = IsEditMode ? !canEditRegister : !canCreateRegister;
            if (LkpCostCenter != null) LkpCostCenter.Properties.ReadOnly = IsEditMode ? !canEditRegister : !canCreateRegister;
            AccountGrid.OptionsBehavior.Editable = IsEditMode ? canEditRegister : canCreateRegister;
            AccountGrid.OptionsView.NewItemRowPosition = (IsEditMode ? canEditRegister : canCreateRegister) ? NewItemRowPosition.Top : NewItemRowPosition.None;
            var deleteColumnForMode = AccountGrid.Columns[DecompiledRuntimeTerms.GetActiveString("IsDeleted")];
            if (deleteColumnForMode != null)
                deleteColumnForMode.Visible = canDelete;

            BtnSave.Visibility = (canCreateRegister && !IsEditMode) ? BarItemVisibility.Always : BarItemVisibility.Never;
            // Update is shown whenever editing the register is allowed, in either mode, while Save
            // appears only for a new register that may be created.
            BtnUpdate.Visibility = canEditRegister ? BarItemVisibility.Always : BarItemVisibility.Never;
            BtnDelete.Visibility = canDelete ? BarItemVisibility.Always : BarItemVisibility.Never;
            BtnSaveBult.Enabled = IsEditMode ? canEditRegister : canCreateRegister;
            BtnSaveAndPrint.Enabled = IsEditMode ? canEditRegister : canCreateRegister;
            SetSaveDraftEnabled(canCreateRegister, canEditRegister);

            // A blocked register shows its block reason, or a fallback text when the reason is
            // blank. The save-and-print tooltip is the same text with the " | CTRL + S أو CTRL +
            // Enter:" segment replaced by " | ".
            if (isHardLocked || (IsEditMode && !canEditRegister))
            {
                string blockedReason = GetBlockReason();
                string blockedTooltip = string.IsNullOrWhiteSpace(blockedReason)
                    ? CurrentLang.longopsyscu_ryrf1fne9rew
                    : blockedReason;
                string shortcutTooltip = blockedTooltip.Replace(" | CTRL + S أو CTRL + Enter:", " | ");
                BtnSaveBult.ToolTip = blockedTooltip;
                BtnSaveAndPrint.ToolTip = shortcutTooltip;
            }
            else
            {
                UpdateSaveCaptions();
                BtnSaveBult.ToolTip = IsEditMode
                    ? (Permissions.CanPost ? CurrentLang.longopsyscu_esawni4y0nli : CurrentLang.longopsyscu_6w9o0j3ned9v)
                    : (Permissions.CanPost ? CurrentLang.longopsyscu_mwxaytrrkkb5 : CurrentLang.longopsyscu_5sf2169dny73);
                BtnSaveAndPrint.ToolTip = IsEditMode
                    ? (Permissions.CanPost ? CurrentLang.longopsyscu_zjqbb90dpg5j : CurrentLang.longopsyscu_3ie4ywggwbb4)
                    : (Permissions.CanPost ? CurrentLang.longopsyscu_8yjjwvk6ugq1 : CurrentLang.longopsyscu_ip4scw05ngm8);
            }

            // Print-only needs print permission and a saved register with a positive header id;
            // without print permission the button is hidden as well.
            BtnPrintOnly.Enabled = Permissions.CanPrint && xRegs != null && xRegs.RegHeadID > 0;
            BtnPrintOnly.Visible = Permissions.CanPrint;
            if (BtnPrintOnly.Enabled)
            {
                BtnPrintOnly.ToolTip = CurrentLang.longopsyscu_egabu8q5ai88;
            }
            else
            {
                BtnPrintOnly.ToolTip = CurrentLang.longopsyscu_34chlanisc5q;
            }

            // ReadOnly is set together with Editable, so the grid follows the same create-or-edit
            // result on both properties.
            AccountGrid.OptionsBehavior.ReadOnly = IsEditMode ? !canEditRegister : !canCreateRegister;
        }

        /// <summary>
        /// Returns null once the register has a header id, and the pending token while it is
        /// unsaved, creating a new token if the stored one is blank.
        /// </summary>
        private string GetAttachmentOwnerToken()
        {
            if (GetCurrentRegHeadId() > 0)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(_attachmentPendingToken))
            {
                _attachmentPendingToken = System.Guid.NewGuid().ToString("N");
            }
            return _attachmentPendingToken;
        }

        /// <summary>
        /// True only when the header has a positive id and IsLocked also holds. A positive id
        /// alone is not enough.
        /// </summary>
        private bool IsSavedHeaderLocked()
        {
            if (GetCurrentRegHeadId() <= 0) return false;
            return IsLocked();
        }

        /// <summary>
        /// Prefers the form's RegHeadID, then the Regs object's id, and returns 0 when neither is
        /// positive.
        /// </summary>
        private int GetCurrentRegHeadId()
        {
            if (RegHeadID > 0) return RegHeadID;
            if (xRegs != null && xRegs.RegHeadID > 0) return xRegs.RegHeadID;
            return 0;
        }
    }
}
