/*
 * Defines a right-to-left WPF control for entering opening balances, whose fields hold its grid,
 * filter boxes, mode switches, totals labels and notice bar. The constructor records the caller's
 * permissions, host-closing action and optional WinForms owner, then reads the current cost center
 * from settings. It builds the visual tree, wires a 200 ms timer and a preview key handler, and
 * sets the initial button states. Loaded data sits in `_rows` and `_view` alongside `_loadedYear`,
 * `_loadedAsOf` and `_state`. The permission properties at the end combine with that state to
 * decide what the user may do.
 */
using App;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Permission;
using Localization2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        private const string SourceForm = "FrmManualOpeningBalances";
        private const string DialogTitle = "الأرصدة الافتتاحية والمقارنة";
        private const string ApproveCreateText = "اعتماد وترحيل القيد الافتتاحي";
        private const string ApproveUpdateText = "اعتماد وتحديث القيد الافتتاحي";
        private const string UnclassifiedKey = "Unclassified";
        private const string DebitField = "ManualDebit";
        private const string CreditField = "ManualCredit";
        private const string BalanceField = "ManualBalance";

        private readonly PermissionRecord _permission;
        private readonly Action _closeHost;
        private readonly System.Windows.Forms.IWin32Window _owner;
        private readonly DispatcherTimer _filterTimer;
        private readonly int _centerId;
        private int _legalReserveAccId;
        private TextBlock _title;
        private TextBlock _lblTreeStatsBadge;
        private ComboBox _year;
        private DatePicker _asOf;
        /// <summary>
        /// Alias for `_asOf`, so reading or assigning either name uses the same picker.
        /// </summary>
        private DatePicker asOfPicker { get => _asOf; set => _asOf = value; }
        private static readonly string NL = Environment.NewLine;
        private ComboBox _category;
        private TextBox _txtQuickSearch;
        private CheckBox _hideMain;
        private CheckBox _chkAffectedOnly;
        private Button _load;
        private Button _save;
        private Button _paste;
        private Button _clear;
        private Button _approve;
        // أزرار الاستيراد/التصدير الجديدة: قالب Excel فارغ + استيراد من نفس القالب + لصق مجرّب.
        private Button _btnExportTemplate;
        private Button _btnImportTemplate;
        private Button _btnPasteExcelTop;
        private Button _btnPlugBalance;
        private Button _btnZeroInMemory;
        private DataGrid _grid;
        private DataGridTextColumn _colCode;
        private DataGridTextColumn _colName;
        private DataGridTextColumn _colType;
        private DataGridTextColumn _colDebit;
        private DataGridTextColumn _colCredit;
        private DataGridTextColumn _colBalance;
        private TextBox _fCode;
        private TextBox _fName;
        private TextBox _fDebit;
        private TextBox _fCredit;
        private TextBox _fBalance;
        private Border _statusCard;
        private TextBlock _statusText;
        private TextBlock _roleText;
        private TextBlock _totDebit, _totCredit, _totDiff;
        private TextBlock _lblAffectedFooter, _unclassified, _rowCount;
        private RadioButton _rbModePostClosing, _rbModePreClosing;
        private Border _preClosingClosingBar;
        private Border _companyScopeBanner;
        private TextBlock _lblCompanyScope;
        private Button _btnTransferCenterDraft;
        private Border _syncWarningBanner;
        private TextBlock _lblSyncWarning;
        private Button _btnSyncAction;
        private CheckBox _chkPreClosingTax;
        private TextBox _txtPreClosingTaxRate;
        private TextBox _txtPreClosingReserveRate;
        private TextBlock _lblLivePbt, _lblLiveTax, _lblLivePat, _lblLiveReserve, _lblLiveCarry;
        private bool _suppressModeToggle;
        private Border _gridNoticeBar;
        private Border _gridNoticeIconBadge;
        private TextBlock _lblNoticeIcon;
        private TextBlock _lblNoticeMessage;
        private DispatcherTimer _noticeAutoHideTimer;
        private bool _isDirectEntryMode;
        private bool _hasPendingDirectEdit;
        private string _pendingDirectEditText;
        private DataTable _rows;
        private DataView _view;
        private FiscalYearItem _loadedYear;
        private DateTime _loadedAsOf;
        /// <summary>
        /// Edit state from the journal service; `IsEditableState` treats a null value or one with
        /// `IsReadOnly` set as not editable.
        /// </summary>
        private RalveDor.Classes.OpeningBalanceJournalService.OpeningBalancesEditState _state;
        private bool _busy;
        private bool _initFailed;
        private bool _suppressYearEvent;
        private bool _totalsPending;
        private decimal _difference;
        private bool _markPending;
        /// <summary>
        /// Exposes the same tracker instance that the constructor attaches to this control.
        /// </summary>
        public DaqiqDirtyTracker Tracker => _tracker;
        private readonly OpeningBalanceJournalService _service = new OpeningBalanceJournalService();
        private readonly PostingAccountSettingsService _postingSettings = new PostingAccountSettingsService();
        private readonly DecimalFormatConverter _amountConverter = new DecimalFormatConverter();
        private string _centerName = "المركز الحالي";
        /// <summary>
        /// Starts empty and is not readonly, so the whole set can be replaced later.
        /// </summary>
        private HashSet<int> _taxExpenseAccIds = new HashSet<int>();
        private readonly DaqiqDirtyTracker _tracker = new DaqiqDirtyTracker(UiStrings.anV());

        public OpeningBalanceControl(PermissionRecord permission, Action closeHost, System.Windows.Forms.IWin32Window owner = null)
        {
            _permission = permission;
            _closeHost = closeHost;
            _owner = owner;
            // Read once here into a readonly field, so a later change to the setting does not
            // reach an existing instance.
            _centerId = AppSettings2.Default.CurrentCostCenterID;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _filterTimer.Tick += OnFilterTimerTick;
            // Content is built before `UpdateButtonStates` runs and before the tracker attaches,
            // so the button fields have been assigned by then.
            Content = BuildContent();
            PreviewKeyDown += OnKeyDownAsync;
            UpdateButtonStates();
            DaqiqDirtyTracker.SetIgnore(this, true);
            _tracker.Attach(this);
            // `Reset` is the last constructor step, after content exists and the tracker is
            // attached.
            _tracker.Reset();
        }

        /// <summary>
        /// A null permission gives false; otherwise add or edit rights are enough, so edit-only
        /// users can save.
        /// </summary>
        private bool CanSave => _permission != null && (_permission.CanAdd || _permission.CanEdit);

        /// <summary>
        /// Only the delete flag counts here, and a null permission gives false.
        /// </summary>
        private bool CanDelete => _permission != null && _permission.CanDelete;

        /// <summary>
        /// Unlike `CanSave` and `CanDelete`, a null permission gives true here. A record with only
        /// `CanView` set also qualifies: export template is allowed while save is not.
        /// </summary>
        private bool CanExportTemplate => _permission == null || _permission.CanExport || _permission.CanAdd || _permission.CanEdit || _permission.CanView;

        /// <summary>
        /// Every condition must hold, so nothing is editable before a load has filled `_rows`,
        /// `_loadedYear` and `_state`. It is also false while `_busy` is set, when the state is
        /// read-only, or when `CanSave` is false.
        /// </summary>
        private bool IsEditableState => _rows != null && _loadedYear != null && _state != null && !_busy && !_state.IsReadOnly && CanSave;
    }
}
