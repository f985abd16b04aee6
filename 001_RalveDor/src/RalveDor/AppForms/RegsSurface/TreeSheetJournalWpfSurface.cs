/*
 * A right-to-left WPF user control for entering a journal voucher against an account tree, with
 * header fields, filter controls, a grid and footer totals held as nullable fields that the
 * constructor leaves unset. InitializeSurface must run on the UI thread and sets the control up in
 * a fixed order: it stores the owner and permissions, hides the control and reads the base
 * currency. It then builds the layout, loads cost centers and the account tree, and either opens
 * an existing voucher or prepares a new one. Last, it wires the keyboard and attaches the dirty
 * tracker. Hosts can call ConfirmDiscardUnsaved before closing or navigating, and can subscribe to
 * the help, close and saved events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.Classes;
using RalveDor.Permission;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.RegsSurface
{
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        private const string FormPermissionKey = "FrmTreeSheetJournalWpfHost";

        private readonly TreeSheetJournalService _treeService = new TreeSheetJournalService();
        private readonly MultiCurrencyUiService _currencyUi = new MultiCurrencyUiService(new DatabaseAccess());
        private readonly DocumentCurrencyPermissionService _currencyPerms = new DocumentCurrencyPermissionService(new DatabaseAccess());
        private readonly ItemEditor.AccountCurrencyService _accountCurrencyPolicy = new ItemEditor.AccountCurrencyService(null);
        private readonly RalveDor.AppForms.Projects.ProjectCostCenterValidationService _projectValidator = new RalveDor.AppForms.Projects.ProjectCostCenterValidationService();
        private readonly DocumentAttachmentService _attachmentService = new DocumentAttachmentService();

        private System.Windows.Forms.IWin32Window? _owner;
        private PermissionRecord? _permissionRecord;
        private Action<string>? _navigateCallback;
        /// <summary>
        /// Starts as a fresh instance rather than null, even though the type allows null.
        /// </summary>
        private Regs? _xRegs = new Regs();
        private DataTable? _dtCostCentersLookup;
        private DataTable? _dtCurrencies;
        private int _baseCurrencyId;
        private decimal _autoResolvedRate;
        private long? _autoResolvedRateId;
        private string? _autoResolvedRateSource;
        /// <summary>
        /// True only while the try block in InitializeSurface runs, and the finally block clears it
        /// even when a step throws.
        /// </summary>
        private bool _isInitializing;
        private bool _isEditMode;
        private bool _isReadOnlyMode;
        private bool _isSaving;
        private int _regHeadId;
        private int _loadedRegUserId;
        private DateTime? _originalCreatedDate;
        private string? _pendingAttachToken;
        /// <summary>
        /// The text passed in is the message for the clean state; the tracker is attached to the
        /// control only at the end of InitializeSurface.
        /// </summary>
        private readonly DaqiqDirtyTracker _tracker = new DaqiqDirtyTracker(Lang.t("المدخل محفوظ — لا تغييرات.", "Saved."));
        private long _reservedRegHeadRef;
        private string? _overrideSourceDocType;
        private bool _balancesLoadedOnce;

        /// <summary>
        /// Not readonly, so the whole list can be replaced.
        /// </summary>
        private List<TreeJournalNode> _allNodes = new();
        /// <summary>
        /// Readonly, so anything bound to this collection keeps the same instance, and its contents
        /// have to be changed in place.
        /// </summary>
        private readonly ObservableCollection<TreeJournalNode> _visibleNodes = new();
        private readonly ObservableCollection<CostCenterOption> _headerCostCenterOptions = new();
        private readonly ObservableCollection<CostCenterOption> _rowCostCenterOptions = new();
        private readonly ObservableCollection<CostCenterOption> _filterCostCenterOptions = new();
        /// <summary>
        /// Maps a cost center id to its display name.
        /// </summary>
        private readonly Dictionary<int, string> _costCenterNameById = new();

        public DaqiqDirtyTracker Tracker => _tracker;
        public bool IsDirty => _tracker.IsDirty;
        public int CurrentRegHeadId => _regHeadId;

        /// <summary>
        /// Gives callers a read-only view of the observable collections, so they can read the
        /// options but not add or remove any.
        /// </summary>
        public IReadOnlyCollection<CostCenterOption> HeaderCostCenterOptions => _headerCostCenterOptions;
        public IReadOnlyCollection<CostCenterOption> RowCostCenterOptions => _rowCostCenterOptions;

        // Debounce timer for search box
        private DispatcherTimer? _searchDebounceTimer;

        public event Action? HelpRequested;
        public event Action? CloseRequested;
        public event Action? JournalSaved;

        /// <summary>
        /// Returns true at once when nothing is dirty. Otherwise it shows a confirm dialog whose
        /// message is the fixed warning followed by whatHappensNext, or by a default question when
        /// that is null. The result is whatever the dialog returns for the stay and discard
        /// choices.
        /// </summary>
        public bool ConfirmDiscardUnsaved(string whatHappensNext)
        {
            if (!_tracker.IsDirty) return true;
            return DaqiqDialogs.Confirm(this, Lang.t("تأكيد الخروج", "Confirm"),
                Lang.t("لديك تغييرات غير محفوظة. متابعة سيُلغي الإدخال. ", "You have unsaved changes. Continue will discard them. ") + (whatHappensNext ?? Lang.t("هل تريد المتابعة؟", "Continue?")),
                Lang.t("لا، ابقَ", "No, stay"), Lang.t("نعم، تجاهل", "Discard"), false, true);
        }

        // Banner & lock
        private Border? _bannerLock;
        private TextBlock? _lblLockNotice;
        private Border? _bannerWip;
        private TextBlock? _lblWipText;
        private TextBlock? _lblTitle;
        private TextBlock? _lblTreeStatsBadge;
        private Button? _btnAttach;
        /// <summary>
        /// Starts empty rather than null, so it can be joined or compared without a null check.
        /// </summary>
        private string _activeLockSummary = string.Empty;

        // Header
        private ComboBox? _cboRegType;
        private DaqiqDatePicker? _dtDate;
        private TextBox? _txtRegCode;
        private TextBox? _txtNoPaper;
        private ComboBox? _cboCurrency;
        private TextBox? _txtRate;
        private ComboBox? _cboHeaderCostCenter;
        private TextBox? _txtNotes;

        // Toolbar filters
        private TextBox? _txtSearch;
        private ComboBox? _cboNatureFilter;
        private ComboBox? _cboFilterCostCenter;
        private CheckBox? _chkHideMain;
        private CheckBox? _chkAffectedOnly;
        private CheckBox? _chkShowBalances;
        private CheckBox? _chkShowAllFamilies;

        // Grid
        private DataGrid? _grid;

        // Columns we reference for resize & visibility
        private DataGridColumn? _colCurrentBalance;
        private DataGridColumn? _colDebit;
        private DataGridColumn? _colCredit;
        private DataGridColumn? _colAfterBalance;
        private DataGridColumn? _colNotes;
        private DataGridColumn? _colCostCenter;

        // Direct entry mode
        private bool _hasPendingDirectEdit;
        private string _pendingDirectEditText;
        private bool _isDirectEntryMode;

        // Grid notice bar
        private Border? _gridNoticeBar;
        private Border? _gridNoticeIconBadge;
        private TextBlock? _lblNoticeIcon;
        private TextBlock? _lblNoticeMessage;
        private DispatcherTimer? _noticeAutoHideTimer;

        // Footer
        private TextBlock? _lblAffectedCount;
        private TextBlock? _lblTotalDebit;
        private TextBlock? _lblTotalCredit;
        private Border? _pillBalanceState;
        private TextBlock? _lblBalanceState;

        // Buttons
        private Button? _btnExportTemplate;
        private Button? _btnImportTemplate;
        private Button? _btnPasteExcel;
        private Button? _btnPlugBalance;
        private Button? _btnSplitCenter;
        private Button? _btnClearAmounts;
        private Button? _btnFillBlankNotes;
        private Button? _btnApproveReadOnlyDraft;
        private Button? _btnSave;
        private Button? _btnSavePrint;
        private Button? _btnSaveDraft;
        private Button? _btnPrintOnly;
        private Button? _btnNew;

        // ══════════════════════════════════════════════════════════════════
        // Initialization
        // ══════════════════════════════════════════════════════════════════

        public TreeSheetJournalWpfSurface()
        {
            // Set on the control itself, so child elements inherit right-to-left layout.
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        /// <summary>
        /// يجب تشغيله في UI thread.
        /// </summary>
        public void InitializeSurface(System.Windows.Forms.IWin32Window owner, PermissionRecord pr, int? pendingRegIdToLoad = null, Action<string>? navigateCallback = null)
        {
            _owner = owner;
            // A null record falls back to the permissions of the current user.
            _permissionRecord = pr ?? PermissionService.For(UserData.UserId);
            _navigateCallback = navigateCallback;

            // ── أخفِ العنصر أثناء التهيئة ──
            Visibility = Visibility.Hidden;

            // The control stays hidden while this flag is set, so the user never sees partially
            // built content.
            _isInitializing = true;
            try
            {
                // Read before BuildLayout and before any voucher is loaded, so those later steps
                // can use the base currency.
                _baseCurrencyId = _currencyUi.GetBaseCurrencyId();
                BuildLayout();
                LoadCostCenterOptions();
                // Runs after the cost center options are loaded.
                ReloadAccountTree(false, null);
                // Only a positive id loads an existing voucher. For example, a null, 0 or -5 id
                // goes to ResetForNewVoucher instead.
                if (pendingRegIdToLoad.HasValue && pendingRegIdToLoad.Value > 0)
                    LoadRegForEdit(pendingRegIdToLoad.Value);
                else
                {
                    ResetForNewVoucher();
                    // The work-in-progress banner is shown only on the new-voucher path.
                    ShowWipBanner();
                }
                // Wired after the content exists and after loading, so keystrokes made during
                // setup are not handled.
                WirePreviewKeyDown();
                // الشاشة تستقبل الكيبورد فور الفتح — Enter/Ctrl+S يعملان بدون نقر.
                Focusable = true;
                // الراية القذرة لا تُنشَأ أثناء بناء المكوّنات — فقط هنا، بعد التهيئة.
                _tracker.Attach(this);
                // Called after Attach, so the values filled in by loading or resetting become the
                // clean baseline and the voucher does not start out dirty.
                _tracker.Reset();
            }
            finally
            {
                // Runs even if a step throws: the flag is cleared and the control becomes visible,
                // possibly half built, while the exception still reaches the caller.
                _isInitializing = false;
                Visibility = Visibility.Visible;
            }
        }
    }
}
