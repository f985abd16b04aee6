/*
 * Reconciles a POS shift's cash in a borderless form that hosts a WPF close-shift panel, and lets
 * the user preview or print the report and close the shift. OnLoad builds the panel and wires its
 * events. LoadReconciliation then resolves the shift: by id, as the current open one, or as a
 * newly opened one. RefreshPreview recomputes the result from a cached snapshot plus the counted
 * cash and notes typed in the panel, and every count edit runs it again. Preview, print and close
 * rebuild the snapshot first and share the _busy flag so they cannot overlap. Closing checks
 * counts, status, suspended sales and permission, saves per-drawer counts, clears suspended sales,
 * then prints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using ItemEditor;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Report;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Callers set the public properties before showing the form, because OnLoad reads them once to
    /// build and load the panel.
    /// </summary>
    public class FrmPosShiftReconciliationOptions : XtraForm
    {
        /// <summary>
        /// Computes snapshots and reconciliation results; one instance serves the whole lifetime of
        /// the form.
        /// </summary>
        private readonly PosShiftReconciliationService _service = new PosShiftReconciliationService();
        /// <summary>
        /// The shift being reconciled, or null when none could be loaded; every print and close
        /// path checks it before doing anything.
        /// </summary>
        private PosShiftInfo _currentShift;
        /// <summary>
        /// Result of the most recent successful recompute; it is set to null whenever counts are
        /// invalid or recomputing throws, so consumers must handle null.
        /// </summary>
        private PosShiftReconciliationResult _lastResult;
        private ElementHost _host;
        private CloseShiftPanel _surface;
        /// <summary>
        /// Set at the start of LoadReconciliation, so OnShown loads only when OnLoad returned
        /// before loading.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Re-entrancy guard shared by the preview, print, close, refresh and cancel handlers; each
        /// one resets it in a finally block.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True only for a shift that is not closed while ReadOnlyMode is off; when false, typed
        /// counts are ignored and the stored counted cash is used.
        /// </summary>
        private bool _countEditable;
        /// <summary>
        /// Counted cash stored on the shift when it was loaded, returned by TryCollectDrawerCounts
        /// for non-editable shifts.
        /// </summary>
        private decimal _loadedCounted;
        /// <summary>
        /// Counted total and notes from the last recompute; closing saves these values rather than
        /// reading the panel again.
        /// </summary>
        private decimal _lastCounted;
        private string _lastNotes = string.Empty;
        /// <summary>
        /// Source data for Recompute, cached per ShiftID so that count edits recompute without
        /// rebuilding it.
        /// </summary>
        private PosShiftReconciliationSnapshot _snapshot;
        /// <summary>
        /// Set after a preview failure is logged and cleared by the next successful refresh, so
        /// repeated edits that fail do not flood the log.
        /// </summary>
        private bool _previewFailureLogged;
        /// <summary>
        /// Deletes the suspended sales; set by ValidateBeforeClosing only after the user agrees,
        /// and run only once the shift has been closed.
        /// </summary>
        private Action _pendingSuspendedClear;
        private IContainer components;
        /// <summary>
        /// One entry per cash drawer; more than one entry switches the panel into per-drawer
        /// counting.
        /// </summary>
        private List<DrawerRow> _drawerRows =
            new List<DrawerRow>();

        /// <summary>
        /// RightToLeftLayout is set here after InitializeComponent so that the borderless form also
        /// mirrors its layout for the Arabic interface.
        /// </summary>
        public FrmPosShiftReconciliationOptions()
        {
            InitializeComponent();
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
        }

        public bool IsDarkMode { get; set; }
        /// <summary>
        /// When zero or negative, LoadReconciliation falls back to the user and cash box stored in
        /// the application settings.
        /// </summary>
        public int CurrentUserID { get; set; }
        public int MainCashBoxID { get; set; }
        public bool CanCloseShift { get; set; }
        public bool CanPrintReport { get; set; }
        /// <summary>
        /// When no open shift exists and this is true, a shift is opened with zero opening cash
        /// instead of showing the unavailable state.
        /// </summary>
        public bool AutoOpenShiftIfMissing { get; set; }
        public bool RequireSupervisorForClose { get; set; }
        /// <summary>
        /// A positive value loads that exact shift, which may already be closed, and skips the
        /// open-shift lookup.
        /// </summary>
        public long TargetShiftId { get; set; }
        /// <summary>
        /// Blocks count editing and closing while still allowing printing.
        /// </summary>
        public bool ReadOnlyMode { get; set; }
        public string CurrencyCaption { get; set; }

        /// <summary>
        /// Builds the panel and, if the user may view this form, loads data and the print-settings
        /// summary; a failed surface build has already scheduled the form to close.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (!InitializeSurface())
                return;

            // Without view permission the panel stays visible but disabled and empty, and _loaded
            // stays false.
            if (!PermissionService.For(Name).CanView)
            {
                ApplyUnavailableState();
                return;
            }

            LoadReconciliation();
            ReloadPrintDefaults();
        }

        /// <summary>
        /// Checks view permission again once the form is visible; Close is queued with BeginInvoke
        /// because closing directly inside OnShown would interrupt showing the form.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            if (!PermissionUI.EnsureCanView(Name, this))
            {
                BeginInvoke((Action)Close);
                return;
            }

            // Covers the case where OnLoad returned early, so the data gets loaded once the form
            // is shown.
            if (!_loaded && _surface != null)
            {
                LoadReconciliation();
                ReloadPrintDefaults();
            }

            // Focus goes to the WPF host first so that the panel's first empty input can receive
            // keyboard focus.
            if (_host != null && !_host.IsDisposed)
                _host.Select();

            _surface?.FocusFirstEmptyBox();
        }

        /// <summary>
        /// Creates the themed panel, subscribes every handler, and docks it in an ElementHost;
        /// FormClosed later removes exactly these subscriptions. On any exception it logs, shows an
        /// error and queues closing the form, returning false so that OnLoad stops.
        /// </summary>
        private bool InitializeSurface()
        {
            try
            {
                // The theme comes from IsDarkMode, so that property must be set before the form
                // loads; changing it later has no effect.
                _surface = new CloseShiftPanel(ThemePalette.ForMode(IsDarkMode), this);
                _surface.CountedEdited += OnCountedEdited;
                _surface.DrawerCountEdited += OnDrawerCountEdited;
                _surface.PreviewRequested += OnPreviewRequested;
                _surface.PrintRequested += OnPrintRequested;
                _surface.PrintSettingsRequested += OnPrintSettingsRequested;
                _surface.CloseShiftRequested += OnCloseShiftRequested;
                _surface.RefreshRequested += OnRefreshRequested;
                _surface.CancelRequested += OnCancelRequested;
                _surface.DragRequested += OnSurfaceDragRequested;

                BackColor = IsDarkMode ? Color.FromArgb(18, 22, 25) : Color.FromArgb(246, 248, 252);
                _host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
                // Cleanup is attached only after the host has been added, so a failed
                // initialization has nothing to detach.
                FormClosed += FrmPosShiftReconciliationOptions_FormClosed;
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "FrmPosShiftReconciliationOptions.InitializeSurface",
                    Name,
                    null,
                    "Initializing POS reconciliation surface",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(
                    this,
                    "تسوية الوردية",
                    "تعذر فتح شاشة تسوية الوردية.",
                    "حدث خطأ داخلي أثناء تهيئة الشاشة. تم تسجيل التفاصيل في السجل.",
                    ex);
                BeginInvoke((Action)Close);
                return false;
            }
        }

        /// <summary>
        /// Removes the handlers and detaches the WPF child before disposing the host, so the panel
        /// no longer holds references back into this form.
        /// </summary>
        private void FrmPosShiftReconciliationOptions_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_surface != null)
            {
                _surface.CountedEdited -= OnCountedEdited;
                _surface.DrawerCountEdited -= OnDrawerCountEdited;
                _surface.PreviewRequested -= OnPreviewRequested;
                _surface.PrintRequested -= OnPrintRequested;
                _surface.PrintSettingsRequested -= OnPrintSettingsRequested;
                _surface.CloseShiftRequested -= OnCloseShiftRequested;
                _surface.RefreshRequested -= OnRefreshRequested;
                _surface.CancelRequested -= OnCancelRequested;
                _surface.DragRequested -= OnSurfaceDragRequested;
            }

            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }

            _surface = null;
        }

        /// <summary>
        /// Lets the user move the borderless form by dragging inside the WPF panel.
        /// </summary>
        private void OnSurfaceDragRequested()
        {
            UiFactory.StartWindowDrag(this);
        }

        /// <summary>
        /// Disables every action and clears the amounts; used when view permission is missing or
        /// loading fails.
        /// </summary>
        private void ApplyUnavailableState()
        {
            if (_surface == null)
                return;

            _surface.SetButtonsEnabled(false, false, false, false);
            _surface.SetRefreshEnabled(false);
            _surface.SetCountedState(false, false, false);
            _surface.SetExpectedAmounts(null, null, null);
        }

        /// <summary>
        /// Resolves the shift, fills the header and count editor, enables buttons according to
        /// permission and status, and runs the first preview. Any exception clears the shift and
        /// result and disables the panel, refresh included.
        /// </summary>
        private void LoadReconciliation()
        {
            // Set before the try, so even a failed load is not retried from OnShown.
            _loaded = true;

            try
            {
                // Non-positive property values fall back to the settings; for example
                // CurrentUserID 0 uses the stored current user.
                int userId = CurrentUserID > 0 ? CurrentUserID : global::App.AppSettings2.Default.CurrentUserID;
                int cashBoxId = MainCashBoxID > 0 ? MainCashBoxID : global::App.AppSettings2.Default.AccCashBoxID;

                // Runs before any shift query so that the shift tables the following calls read
                // already exist.
                PosShiftService.EnsureSchema();

                // A target id always wins; auto-open applies only to the current-shift lookup.
                if (TargetShiftId > 0)
                {
                    _currentShift = PosShiftService.GetShiftById(TargetShiftId);
                }
                else
                {
                    _currentShift = PosShiftService.GetCurrentOpenShift(userId, cashBoxId);
                    if (_currentShift == null && AutoOpenShiftIfMissing)
                    {
                        long openedShiftId = PosShiftService.GetOrOpenCurrentShift(userId, cashBoxId, 0m);
                        _currentShift = PosShiftService.GetCurrentOpenShift(userId, cashBoxId);
                        // If the lookup after opening still finds nothing but an id came back, a
                        // minimal open shift is built in memory so that the form can still work
                        // with that id.
                        if (_currentShift == null && openedShiftId > 0)
                        {
                            _currentShift = new PosShiftInfo
                            {
                                ShiftID = openedShiftId,
                                UserID = userId,
                                MainCashBoxID = cashBoxId,
                                OpenedAt = DateTime.Now,
                                OpeningCash = 0,
                                Status = PosShiftService.StatusOpen
                            };
                        }
                    }
                }

                // With no shift, the messages differ depending on whether a specific id was asked
                // for, and all actions stay disabled.
                if (_currentShift == null)
                {
                    _surface.SetShiftInfo(TargetShiftId > 0 ? "وردية غير متوفرة" : "لا توجد وردية متاحة");
                    _surface.SetDiagnostics(TargetShiftId > 0 ? "تعذر تحميل الوردية المطلوبة." : "لا توجد وردية مفتوحة.");
                    _surface.SetButtonsEnabled(false, false, false, false);
                    _surface.SetCountedState(false, false, false);
                    _surface.SetExpectedAmounts(null, null, null);
                    return;
                }

                // The status comparison ignores case, so a status stored in any casing counts as
                // closed.
                bool isClosedShift = string.Equals(_currentShift.Status, PosShiftService.StatusClosed, StringComparison.OrdinalIgnoreCase);
                _countEditable = !isClosedShift && !ReadOnlyMode;
                _surface.SetOpeningAmount(_currentShift.OpeningCash);
                // Kept so that a non-editable shift reports its stored count rather than the
                // display text.
                _loadedCounted = _currentShift.CountedCash;
                // An editable count is shown as a plain decimal for typing; a read-only one is
                // shown formatted as money.
                _surface.SetCountedText(_countEditable ? UiFactory.FormatDecimal(_currentShift.CountedCash) : UiFactory.FormatMoney(_currentShift.CountedCash));
                _surface.SetShiftInfo(
                    "الوردية #" + _currentShift.ShiftID.ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine +
                    "المستخدم: " + PosShiftReconciliationService.ResolveUserName(_currentShift.UserID) + Environment.NewLine +
                    "الصندوق: " + PosShiftReconciliationService.ResolveAccountName(_currentShift.MainCashBoxID) + Environment.NewLine +
                    "البدء: " + MelroliaFormats.FormatDateTime(_currentShift.OpenedAt) + Environment.NewLine +
                    (isClosedShift && _currentShift.ClosedAt.HasValue ? "الإغلاق: " + MelroliaFormats.FormatDateTime(_currentShift.ClosedAt.Value) + Environment.NewLine : string.Empty) +
                    "الحالة: " + (isClosedShift ? "مغلقة" : "مفتوحة"));
                if (isClosedShift)
                {
                    _surface.SetSubtitle("تقرير الوردية المقفلة");
                }
                // Closing requires permission, an open shift and ReadOnlyMode off; printing
                // requires only CanPrintReport.
                bool closeEnabled = CanCloseShift && !isClosedShift && !ReadOnlyMode;
                // The first flag is enabled only when both printing and closing are allowed, while
                // the other three depend on print permission alone.
                _surface.SetButtonsEnabled(CanPrintReport && closeEnabled, CanPrintReport, CanPrintReport, CanPrintReport);
                _surface.SetCountedState(_countEditable, false, _countEditable);
                // Builds the snapshot for the first time, since _snapshot is null or belongs to
                // another shift.
                RefreshPreview();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "FrmPosShiftReconciliationOptions.LoadReconciliation",
                    Name,
                    null,
                    "Loading POS shift reconciliation",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // Cleared so that later print or close attempts stop at their shift checks instead
                // of using data from a failed load.
                _currentShift = null;
                _lastResult = null;
                ApplyUnavailableState();
                _surface?.SetRefreshEnabled(false);
                MelroliaDialogs.ErrorFromException(
                    this,
                    "تسوية الوردية",
                    "تعذر تحميل تسوية POS.",
                    "حدث خطأ داخلي أثناء تحميل بيانات الوردية. تم تسجيل التفاصيل في السجل.",
                    ex);
            }
        }

        /// <summary>
        /// Per-drawer mode turns on only with two or more rows; a single row keeps the single count
        /// editor.
        /// </summary>
        private bool HasMultipleDrawers
        {
            get { return _drawerRows != null && _drawerRows.Count > 1; }
        }

        /// <summary>
        /// Builds the per-drawer count rows from the drawer movement of the last result,
        /// keeping any counts already typed. With no movement the shift's main cash box
        /// is used as the single drawer.
        /// </summary>
        private void LoadDrawerRows(decimal singleCounted)
        {
            // Texts already typed are keyed by account id so that a rebuild keeps each drawer's
            // entry; new drawers start at zero.
            System.Data.DataTable drawerMovement = _lastResult == null ? null : _lastResult.DrawerMovement;
            Dictionary<int, string> previousTexts = new Dictionary<int, string>();
            foreach (DrawerRow existing in _drawerRows)
                previousTexts[existing.AccountID] = existing.CountedText;

            List<DrawerRow> rows = new List<DrawerRow>();
            // With no loaded shift, the primary account is 0, which no valid drawer id matches, so
            // no opening float is added.
            decimal openingForPrimary = _currentShift == null ? 0 : _currentShift.OpeningCash;
            int primaryAccountId = _currentShift == null ? 0 : _currentShift.MainCashBoxID;

            if (drawerMovement != null)
            {
                foreach (System.Data.DataRow row in drawerMovement.Rows)
                {
                    if (row == null || row.RowState == System.Data.DataRowState.Deleted)
                        continue;
                    int accountId = ToInt32(row[PosShiftReconciliationService.ColumnCashAccountID]);
                    if (accountId <= 0)
                        continue;

                    // The opening float is attributed to the shift's main cash box only.
                    decimal expected = ToDecimal(row[PosShiftReconciliationService.ColumnCashBalance])
                                       + (accountId == primaryAccountId ? openingForPrimary : 0);
                    string counted;
                    // For example, a drawer first seen in this rebuild gets a zero count, while
                    // account 5 keeps whatever was typed for it before.
                    if (!previousTexts.TryGetValue(accountId, out counted))
                        counted = UiFactory.FormatDecimal(0);
                    rows.Add(new DrawerRow
                    {
                        AccountID = accountId,
                        AccountName = Convert.ToString(row[PosShiftReconciliationService.ColumnCashAccountName] ?? string.Empty),
                        Expected = expected,
                        CountedText = counted
                    });
                }
            }

            // When the movement table is missing or has no valid rows, a single row for the main
            // cash box is used, its expected value taken from the result summary.
            if (rows.Count == 0 && primaryAccountId > 0)
            {
                rows.Add(new DrawerRow
                {
                    AccountID = primaryAccountId,
                    AccountName = string.Empty,
                    Expected = GetSummaryValue(_lastResult, PosShiftReconciliationService.CaptionOpeningCashPosted),
                    CountedText = UiFactory.FormatDecimal(singleCounted)
                });
            }

            // Read before _drawerRows is replaced, to detect a switch from per-drawer mode back to
            // a single count.
            bool hadMultiple = HasMultipleDrawers;
            _drawerRows = rows;
            if (!HasMultipleDrawers)
            {
                // In single mode the one row follows the editor's value, so saving and totals use
                // that count.
                if (_drawerRows.Count == 1)
                    _drawerRows[0].CountedText = UiFactory.FormatDecimal(singleCounted);
                // After leaving per-drawer mode, the editor holds the money-formatted total; it is
                // reset to an editable decimal.
                if (hadMultiple && _countEditable)
                    _surface.SetCountedText(UiFactory.FormatDecimal(singleCounted));
                _surface.SetDrawerRows(_drawerRows, false, false);
                _surface.SetCountedState(_countEditable, false, _countEditable);
            }
            else
            {
                _surface.SetDrawerRows(_drawerRows, true, _countEditable);
                _surface.SetCountedState(_countEditable, true, _countEditable);
            }
        }

        /// <summary>
        /// Returns the counted total: the stored amount for non-editable shifts, the sum of the
        /// drawer rows in per-drawer mode, or the single editor's value otherwise. On failure it
        /// returns the message and, for a drawer, its account id; an account id of 0 means the
        /// single editor.
        /// </summary>
        private bool TryCollectDrawerCounts(out decimal totalCounted, out string invalidMessage, out int invalidAccountID)
        {
            totalCounted = 0;
            invalidMessage = null;
            invalidAccountID = 0;

            // A shift that cannot be edited keeps its stored counted amount.
            if (!_countEditable)
            {
                // Bypasses all parsing, so text in a read-only panel never blocks a preview or
                // print.
                totalCounted = _loadedCounted;
                return true;
            }

            // Stops at the first invalid drawer; for example counts "150" and "200.5" give a total
            // of 350.5, while "-10" fails with that drawer's id.
            if (HasMultipleDrawers)
            {
                foreach (DrawerRow row in _drawerRows)
                {
                    decimal value;
                    string drawerName = string.IsNullOrWhiteSpace(row.AccountName) ? ("الصندوق #" + row.AccountID.ToString()) : row.AccountName;
                    if (!UiFactory.TryParseAmount(row.CountedText, out value))
                    {
                        invalidMessage = "النقد الفعلي في " + drawerName + " غير صحيح. يرجى إدخال رقم موجب أو صفر.";
                        invalidAccountID = row.AccountID;
                        return false;
                    }
                    if (value < 0)
                    {
                        invalidMessage = "النقد الفعلي في " + drawerName + " لا يمكن أن يكون سالباً.";
                        invalidAccountID = row.AccountID;
                        return false;
                    }
                    totalCounted += value;
                }
                return true;
            }

            // In single mode the error carries no account id, so callers show it on the single
            // editor.
            decimal single;
            if (!UiFactory.TryParseAmount(_surface.CountedText, out single))
            {
                invalidMessage = "النقد الفعلي الذي عددته غير صحيح. يرجى إدخال رقم موجب أو صفر.";
                return false;
            }
            if (single < 0)
            {
                invalidMessage = "النقد الفعلي الذي عددته لا يمكن أن يكون سالباً.";
                return false;
            }
            totalCounted = single;
            return true;
        }

        /// <summary>
        /// Runs the same collection used for recomputing, but shows its error on the matching
        /// drawer or editor, optionally moving focus there; preview, print and close call it first.
        /// </summary>
        private bool ValidateCountedForm(bool focusOnError)
        {
            decimal total;
            string invalidMessage;
            int invalidAccountID;
            if (TryCollectDrawerCounts(out total, out invalidMessage, out invalidAccountID))
                return true;

            if (invalidAccountID > 0)
                _surface.ShowDrawerError(invalidAccountID, invalidMessage, focusOnError);
            else
                _surface.ShowCountedError(invalidMessage, focusOnError);
            return false;
        }

        /// <summary>
        /// Reads a data cell as an int: null and DBNull give 0, and other values are parsed from
        /// invariant text, so 12 stored as a long gives 12 and "abc" gives 0.
        /// </summary>
        private static int ToInt32(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            if (value is int)
                return (int)value;
            int parsed;
            if (int.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return parsed;
            return 0;
        }

        /// <summary>
        /// Recomputes the reconciliation and updates the amounts and diagnostics, returning false
        /// when there is no shift, the counts are invalid or an exception occurs. forceSnapshot
        /// reloads the source data; previewFailureLogged, passed as true by edit handlers,
        /// suppresses logging a failure again once one is already logged.
        /// </summary>
        private bool RefreshPreview(bool forceSnapshot = false, bool previewFailureLogged = false)
        {
            try
            {
                if (_currentShift == null || _currentShift.ShiftID <= 0)
                    return false;
                if (_surface == null)
                    return false;

                decimal counted;
                string invalidMessage;
                int invalidAccountID;
                // This first collection reads the drawer rows as they stood before this refresh.
                if (!TryCollectDrawerCounts(out counted, out invalidMessage, out invalidAccountID))
                {
                    _lastResult = null;
                    _surface.SetExpectedAmounts(null, null, null);
                    if (invalidAccountID > 0)
                        _surface.ShowDrawerError(invalidAccountID, invalidMessage, false);
                    else
                        _surface.ShowCountedError(invalidMessage, false);
                    return false;
                }

                // The snapshot is rebuilt when forced, missing, or belonging to a different shift.
                if (forceSnapshot || _snapshot == null || _snapshot.ShiftID != _currentShift.ShiftID)
                    _snapshot = _service.BuildSnapshotByShift(_currentShift.ShiftID);

                string notes = _surface.NotesText;
                // Notes are captured together with the count, so a later close saves the same
                // values that produced this result.
                _lastResult = _service.Recompute(_snapshot, counted, notes);
                _lastCounted = counted;
                _lastNotes = notes;

                // Rebuild the drawer rows from the fresh result.
                LoadDrawerRows(counted);

                // In multi-drawer mode the total of the drawer rows is what gets saved,
                // so the result is recomputed with it when it differs.
                if (_countEditable && HasMultipleDrawers)
                {
                    decimal drawerTotal;
                    string drawerError;
                    int drawerErrorAccountID;
                    // Collected again because LoadDrawerRows may have added or dropped drawers
                    // since the first collection.
                    if (!TryCollectDrawerCounts(out drawerTotal, out drawerError, out drawerErrorAccountID))
                    {
                        _lastResult = null;
                        _surface.SetCountedText(string.Empty);
                        _surface.SetExpectedAmounts(null, null, null);
                        _surface.ShowDrawerError(drawerErrorAccountID, drawerError, false);
                        return false;
                    }

                    // Refresh the aggregate shown in the single-count editor from the per-drawer rows.
                    _surface.SetCountedText(UiFactory.FormatMoney(drawerTotal));

                    // For example, if a drawer disappeared from the movement, the new total is
                    // lower than the first count, and the result is recomputed so that it matches
                    // what will be saved.
                    if (drawerTotal != counted)
                    {
                        _lastResult = _service.Recompute(_snapshot, drawerTotal, notes);
                        _lastCounted = drawerTotal;
                    }
                }

                // All three amounts come from the first row of the result header by caption, with
                // 0 for any column that is missing.
                decimal expected = GetSummaryValue(_lastResult, PosShiftReconciliationService.CaptionOpeningCashPosted);
                decimal cash = GetSummaryValue(_lastResult, PosShiftReconciliationService.CaptionCashPayments);
                decimal variance = GetSummaryValue(_lastResult, PosShiftReconciliationService.CaptionShiftOverShort);
                _surface.SetExpectedAmounts(expected, cash, variance);
                _surface.SetDiagnostics(BuildPreviewText(_lastResult.Diagnostics));
                // A success re-arms logging, so the next failure after it is logged again.
                _previewFailureLogged = false;
                return true;
            }
            catch (Exception ex)
            {
                // Logs unless both this call asked for suppression and an earlier failure has
                // already been logged.
                if (!previewFailureLogged || !_previewFailureLogged)
                {
                    _previewFailureLogged = true;
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Reporting,
                        "FrmPosShiftReconciliationOptions.RefreshPreview",
                        Name,
                        null,
                        "Recomputing POS shift reconciliation",
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                }
                _lastResult = null;
                if (_surface != null)
                {
                    _surface.SetExpectedAmounts(null, null, null);
                    _surface.SetDiagnostics("تعذر حساب التسوية الآن. أعد تحديث المعاينة أو راجع السجل إذا تكرر الخطأ.");
                }
                return false;
            }
        }

        /// <summary>
        /// Edits recompute with the cached snapshot and avoid logging the same failure on every
        /// keystroke.
        /// </summary>
        private void OnCountedEdited()
        {
            RefreshPreview(false, true);
        }

        private void OnDrawerCountEdited()
        {
            RefreshPreview(false, true);
        }

        /// <summary>
        /// Validates the shift, print permission and counts, rebuilds the snapshot, then opens the
        /// report in preview mode.
        /// </summary>
        private void OnPreviewRequested()
        {
            // Ignored while another action is running, which also stops double clicks from opening
            // two previews.
            if (_busy)
                return;

            _busy = true;
            try
            {
                // Short-circuits, so count errors are shown only after the shift and print
                // permission checks pass.
                if (!ValidateContextBeforePrint() || !ValidateCountedForm(true))
                    return;

                if (!RefreshPreview(true))
                {
                    ShowPrintDataError();
                    return;
                }

                ShowPrint(_lastResult, true, null);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Prints the report; with promptSettings the user first picks document settings, which are
        /// used for this print only if confirmed, and cancelling the dialog aborts the print.
        /// </summary>
        private void OnPrintRequested(bool promptSettings)
        {
            if (_busy)
                return;

            _busy = true;
            try
            {
                MelroliaDocumentPrintSettingsModel rememberedSettings = null;
                if (promptSettings)
                {
                    if (!ValidateContextBeforePrint())
                        return;
                    rememberedSettings = MelroliaPrintChoiceDialog.AskDocumentSettings(this, MelroliaPrintScope.PosShift);
                    if (rememberedSettings == null)
                        return;
                    // Updates the panel's settings summary after the dialog, which may have saved
                    // new defaults.
                    ReloadPrintDefaults();
                }

                // Checked again after the dialog so that the counts are validated before any data
                // is rebuilt.
                if (!ValidateContextBeforePrint() || !ValidateCountedForm(true))
                    return;

                if (!RefreshPreview(true))
                {
                    ShowPrintDataError();
                    return;
                }

                ShowPrint(_lastResult, false, rememberedSettings);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Not guarded by _busy; ChooseDocumentSettings checks print permission itself.
        /// </summary>
        private void OnPrintSettingsRequested()
        {
            ChooseDocumentSettings();
        }

        /// <summary>
        /// Closes the shift in order: count check, status, suspended-sales and permission checks,
        /// forced recompute, user confirmation, save, suspended-sale cleanup, printing, then
        /// DialogResult OK. An exception at any step is logged and shown, and the form stays open.
        /// </summary>
        private void OnCloseShiftRequested()
        {
            if (_busy)
                return;

            _busy = true;
            try
            {
                // Counts are checked before the close checks so that the supervisor PIN is not
                // requested for input that is already invalid.
                if (!ValidateCountedForm(true))
                    return;
                if (!ValidateBeforeClosing())
                    return;
                // Forcing the snapshot makes the saved figures reflect the latest data, not what
                // was cached when the form opened.
                bool recomputed = RefreshPreview(true);
                if (_currentShift == null || !recomputed || _lastResult == null)
                {
                    MelroliaDialogs.Error(this, this.Text, "تعذر إعداد التسوية.", "تعذر حساب التسوية قبل الإقفال. أعد تحديث المعاينة وحاول مرة أخرى.", null);
                    return;
                }

                PosShiftReconciliationResult result = _lastResult;
                long shiftId = _currentShift.ShiftID;
                // The value saved as expected is the same summary value shown in the panel.
                decimal expected = GetSummaryValue(result, PosShiftReconciliationService.CaptionOpeningCashPosted);
                decimal counted = _lastCounted;
                string notes = _lastNotes ?? string.Empty;
                // Built before confirmation so that an invalid drawer entry throws here, reaching
                // the catch before anything is saved.
                DataTable drawerCounts = BuildDrawerCountRowsForSave(counted);
                // For example, an expected 500 and a counted 480 give a variance of -20, shown in
                // the confirmation and used for the money format.
                decimal variance = counted - expected;
                // The format is chosen from all three values so that they are displayed
                // consistently.
                MoneyPrintFormat money = MoneyPrintFormat.ForValues(
                    MoneyPrintFormat.Base().CurrencyDisplay,
                    expected,
                    counted,
                    variance);
                string summary = "إقفال الوردية والصندوق" + Environment.NewLine +
                    "الإجمالي المتوقع: " + money.Format(expected) + Environment.NewLine +
                    "الإجمالي الفعلي: " + money.Format(counted) + Environment.NewLine +
                    "الفرق: " + money.Format(variance) + Environment.NewLine + Environment.NewLine +
                    "سيتم تسجيل حركة صندوق مقابل الفرق القابل للتسوية وطباعة تقرير الوردية بعد اكتمال المطابقة.";
                if (!MelroliaDialogs.Confirm(this, this.Text, summary, "إقفال الوردية", "رجوع", false, true))
                    return;

                // The save happens only after confirmation; if it throws, the status and suspended
                // sales are left untouched.
                PosShiftService.CloseShiftWithCountRows(shiftId, expected, counted, notes, result.PaymentSummary, drawerCounts);
                // Updated locally so that the later print and any retry see the shift as closed.
                _currentShift.Status = PosShiftService.StatusClosed;
                try
                {
                    // A failure while clearing suspended sales is logged and does not undo the
                    // close that has already been saved.
                    _pendingSuspendedClear?.Invoke();
                }
                catch (Exception clearEx)
                {
                    MelroliaErrorHandling.TryLogException(clearEx, MelroliaErrorCategory.Business, "FrmPosShiftReconciliationOptions.ClearSuspendedSales", null, null, null, null, null, null, MelroliaErrorSeverity.Error);
                }
                // Printing runs its own permission and null checks and reports its own errors, so
                // a print problem does not stop DialogResult from being set.
                ShowPrint(result, false, null);
                // Setting DialogResult closes the modal form and tells the caller that the shift
                // was closed.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    "FrmPosShiftReconciliationOptions.CloseShift",
                    Name,
                    null,
                    "Closing POS shift",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(
                    this,
                    this.Text,
                    MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر إقفال الوردية.", MelroliaErrorCategory.Business),
                    "حدث خطأ أثناء إقفال الوردية. تم تسجيل التفاصيل في السجل.",
                    ex);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Builds the drawer table saved with the close: one row per drawer with account, name,
        /// expected and counted amounts. In single mode every row gets fallbackCounted; in
        /// per-drawer mode each row's text is parsed again, and a bad value throws. No drawer rows
        /// give an empty table.
        /// </summary>
        private DataTable BuildDrawerCountRowsForSave(decimal fallbackCounted)
        {
            DataTable table = new DataTable(PosShiftService.TableDrawer);
            table.Columns.Add(PosShiftReconciliationService.ColumnCashAccountID, typeof(int));
            table.Columns.Add(PosShiftReconciliationService.ColumnCashAccountName, typeof(string));
            table.Columns.Add(PosShiftReconciliationService.ColumnCashBalance, typeof(decimal));
            table.Columns.Add(PosShiftReconciliationService.ColumnCountedCash, typeof(decimal));

            bool multi = HasMultipleDrawers;
            foreach (DrawerRow row in _drawerRows)
            {
                decimal counted = fallbackCounted;
                // Count validation has already run, so this throw covers text that changed after
                // that check.
                if (multi && !UiFactory.TryParseAmount(row.CountedText, out counted))
                    throw new InvalidOperationException("قيمة النقد الفعلي غير صحيحة في أحد الصناديق. راجع أعمدة الصناديق قبل الإقفال.");
                table.Rows.Add(row.AccountID, row.AccountName ?? string.Empty, row.Expected, counted);
            }

            return table;
        }

        /// <summary>
        /// Final gate before closing: rejects closed or read-only shifts, asks about suspended
        /// sales and records their cleanup, then applies the close permission, asking for a
        /// supervisor PIN when required. Returns true only when the close may go ahead.
        /// </summary>
        private bool ValidateBeforeClosing()
        {
            // Cleared first so that a cleanup recorded by an earlier, abandoned attempt cannot run
            // on this close.
            _pendingSuspendedClear = null;
            if (_currentShift != null)
            {
                // Covers shifts loaded as closed and ones closed earlier in this form, whose
                // status was updated locally.
                if (ReadOnlyMode || string.Equals(_currentShift.Status, PosShiftService.StatusClosed, StringComparison.OrdinalIgnoreCase))
                {
                    MelroliaDialogs.Warn(this, "تسوية الوردية", "هذه الوردية مغلقة." + Environment.NewLine + "إذا احتجت إغلاقاً جديداً فاستخدم إعادة فتح مؤقتة أولاً.");
                    return false;
                }
            }

            try
            {
                // Suspended sales are looked up by scope, shift user and this machine, the same
                // keys later used to clear them.
                string scopeKey = PosSuspendedSalesService.ResolveCurrentScopeKey();
                int userId = _currentShift != null ? _currentShift.UserID : (CurrentUserID > 0 ? CurrentUserID : global::App.AppSettings2.Default.CurrentUserID);
                string machineName = Environment.MachineName;
                List<PosSuspendedSale> suspendedSales = PosSuspendedSalesService.ListSuspendedSales(scopeKey, userId, machineName, false);
                // Suspended sales for this scope, user and machine are deleted only after the user
                // confirms and the shift is closed.
                if (suspendedSales != null && suspendedSales.Count > 0)
                {
                    string message = string.Format("توجد {0} فاتورة معلقة لهذه الوردية.", suspendedSales.Count) + Environment.NewLine +
                        "سيتم حذف الفواتير المعلقة عند إقفال الوردية." + Environment.NewLine + Environment.NewLine +
                        "هل تريد المتابعة؟";
                    if (!MelroliaDialogs.Confirm(this, "فواتير معلقة", message, "متابعة الإقفال", "رجوع", false, true))
                        return false;
                    // Deletion is only recorded here; OnCloseShiftRequested runs it after the save
                    // succeeds.
                    _pendingSuspendedClear = () => PosSuspendedSalesService.ClearSuspendedSalesForShift(scopeKey, userId, machineName);
                }
            }
            catch (Exception ex)
            {
                // A failure to list suspended sales is logged and does not stop the
                // close. The permission check below still runs.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    "FrmPosShiftReconciliationOptions.ClearSuspendedSales",
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
            }

            // Close permission alone is enough unless a supervisor is also required.
            if (CanCloseShift && !RequireSupervisorForClose)
                return true;

            // With a supervisor required, the PIN dialog decides, and a failed check shows a
            // warning.
            if (CanCloseShift && RequireSupervisorForClose)
            {
                bool authorized = FrmSupervisorPin.Require("إقفال الوردية", this);
                if (!authorized)
                    MelroliaDialogs.Warn(this, "صلاحيات غير كافية", "لم يتم التحقق من رمز المشرف.");
                return authorized;
            }

            // Reached only when CanCloseShift is false, regardless of the supervisor setting.
            MelroliaDialogs.Warn(this, "صلاحيات غير كافية", "ليس لديك صلاحية إقفال الوردية.");
            return false;
        }

        /// <summary>
        /// Shared print precondition: a loaded shift with a positive id and print permission, each
        /// failure shown as a warning.
        /// </summary>
        private bool ValidateContextBeforePrint()
        {
            if (_currentShift == null || _currentShift.ShiftID <= 0)
            {
                MelroliaDialogs.Warn(this, "تسوية الوردية", "لا توجد وردية محملة للطباعة.");
                return false;
            }

            if (!CanPrintReport)
            {
                MelroliaDialogs.Warn(this, "صلاحيات غير كافية", "ليس لديك صلاحية طباعة تسوية الوردية.");
                return false;
            }

            return true;
        }

        private void ShowPrintDataError()
        {
            MelroliaDialogs.Error(this, "تسوية الوردية", "تعذر إعداد التسوية.", "تعذر إعداد بيانات الطباعة على هذه الشاشة. يرجى إعادة تحميل الوردية والمحاولة مرة أخرى.", null);
        }

        /// <summary>
        /// Prints or previews a given result, using the passed settings or, when none are passed,
        /// the resolved stored settings. It repeats the context check because close calls it
        /// directly, and any exception is logged and shown rather than thrown.
        /// </summary>
        private void ShowPrint(PosShiftReconciliationResult result, bool preview, MelroliaDocumentPrintSettingsModel settings = null)
        {
            try
            {
                if (!ValidateContextBeforePrint())
                    return;

                if (result == null)
                {
                    ShowPrintDataError();
                    return;
                }

                string businessName = BusinessName();
                string currency = string.IsNullOrWhiteSpace(CurrencyCaption) ? global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null) : CurrencyCaption;
                // Settings from the print dialog take priority over stored defaults for this one
                // print.
                MelroliaDocumentPrintSettingsModel effectiveSettings = settings ?? MelroliaDocumentPrintSettings.Resolve(this, MelroliaPrintScope.PosShift, false, false);
                SendToPrintCenter(result, businessName, currency, effectiveSettings, preview);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "FrmPosShiftReconciliationOptions.ShowPrint",
                    Name,
                    null,
                    "Printing POS shift reconciliation",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(
                    this,
                    "تسوية الوردية",
                    "تعذر تجهيز طباعة تسوية الوردية.",
                    "حدث خطأ فني أثناء تجهيز الطباعة. تم تسجيل التفاصيل في سجل الأخطاء.",
                    ex);
            }
        }

        /// <summary>
        /// Picks the report: a page report when the settings say A4 or A5, otherwise an 80 mm
        /// receipt chosen by template code. Static and internal, so callers outside this form can
        /// print a result the same way.
        /// </summary>
        internal static void SendToPrintCenter(PosShiftReconciliationResult result, string businessName, string currency, MelroliaDocumentPrintSettingsModel settings, bool preview)
        {
            // Without saved settings both checks are false, so the 80 mm receipt is the default.
            bool isA4 = settings != null && settings.IsSet && settings.IsA4;
            bool isA5 = IsA5Paper(settings);
            MelroliaPrintOverrides overrides = BuildPrintOverrides(settings, preview);

            if (isA4 || isA5)
            {
                // A5 wins when both flags are true; the A5 report can be held in an A4 variable
                // because its type derives from that report.
                RptPosShiftReconciliationA4 pageReport = isA5 ? new RptPosShiftReconciliationA5() : new RptPosShiftReconciliationA4();
                pageReport.BindData(result, businessName, currency);
                MelroliaPrintCenterService.PrintOrPreview(pageReport, "Report", overrides);
                return;
            }

            // Only the code "EN", in any casing, selects the English receipt; every other code,
            // null included, uses the standard one.
            string templateCode = MelroliaPrintCenterService.GetEffectiveShiftReconciliation80TemplateCode(null);
            MelroliaDocumentPrintBinding binding = MelroliaPrintCenterService.GetBinding("PosShiftReconciliation");
            // Falls back to the "Receipt80" profile when no binding or profile key is configured.
            string profileKey = string.IsNullOrWhiteSpace(binding?.ProfileKey) ? "Receipt80" : binding.ProfileKey;

            XtraReport report;
            if (string.Equals(templateCode, "EN", StringComparison.OrdinalIgnoreCase))
            {
                RptPosShiftReconciliation80mmEn englishReport = new RptPosShiftReconciliation80mmEn();
                englishReport.BindData(result, businessName, currency);
                report = englishReport;
            }
            else
            {
                RptPosShiftReconciliation80mm receiptReport = new RptPosShiftReconciliation80mm();
                receiptReport.BindData(result, businessName, currency);
                report = receiptReport;
            }

            MelroliaPrintCenterService.PrintOrPreview(report, profileKey, overrides);
        }

        /// <summary>
        /// Builds print overrides: preview is forced when requested or when the settings ask for
        /// it, A5 keeps the report's own paper, and copies are clamped to 1–20, so 0 becomes 1 and
        /// 35 becomes 20. Without saved settings, copies stays null.
        /// </summary>
        internal static MelroliaPrintOverrides BuildPrintOverrides(MelroliaDocumentPrintSettingsModel settings, bool preview)
        {
            bool hasSettings = settings != null && settings.IsSet;
            MelroliaPrintOverrides overrides = new MelroliaPrintOverrides
            {
                ForcePreview = preview || (hasSettings && settings.UsePreview),
                PreserveReportPaper = IsA5Paper(settings)
            };
            overrides.Copies = hasSettings ? (short?)Math.Max(1, Math.Min(20, settings.Copies)) : null;
            return overrides;
        }

        /// <summary>
        /// True only for saved settings whose paper size, trimmed and compared ignoring case, is
        /// "A5".
        /// </summary>
        private static bool IsA5Paper(MelroliaDocumentPrintSettingsModel settings)
        {
            if (settings != null && settings.IsSet)
                return string.Equals((settings.PaperSize ?? string.Empty).Trim(), "A5", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Lets the user change the default print settings; the panel summary is reloaded only if
        /// the dialog returns settings.
        /// </summary>
        private void ChooseDocumentSettings()
        {
            if (!CanPrintReport)
            {
                MelroliaDialogs.Warn(this, "صلاحيات غير كافية", "ليس لديك صلاحية طباعة تسوية الوردية.");
                return;
            }

            if (MelroliaPrintChoiceDialog.AskDocumentSettings(this, MelroliaPrintScope.PosShift) != null)
                ReloadPrintDefaults();
        }

        /// <summary>
        /// Shows the stored default settings in the panel; it does nothing after FormClosed has
        /// cleared the panel.
        /// </summary>
        private void ReloadPrintDefaults()
        {
            if (_surface == null)
                return;

            _surface.SetPrintSettingsText(BuildPrintSettingsSummary(MelroliaDocumentPrintSettings.Load(MelroliaPrintScope.PosShift)));
        }

        /// <summary>
        /// Summarizes the settings for display as paper, copies and mode; anything that is neither
        /// 80 mm roll nor A4 is labeled A5, and copies below 1 are shown as 1.
        /// </summary>
        internal static string BuildPrintSettingsSummary(MelroliaDocumentPrintSettingsModel settings)
        {
            if (settings == null || !settings.IsSet)
                return "إعدادات الطباعة: تحديد أثناء الطباعة";

            string paper = settings.IsRoll80 ? "80 مم" : (settings.IsA4 ? "A4" : "A5");
            return "إعدادات الطباعة: " + paper + " x" + Math.Max(1, settings.Copies).ToString(System.Globalization.CultureInfo.InvariantCulture) + (settings.UsePreview ? " مع المعاينة" : " مباشرة");
        }
        /// <summary>
        /// A manual refresh rebuilds the snapshot, picking up sales posted since the last load.
        /// </summary>
        private void OnRefreshRequested()
        {
            if (_busy)
                return;

            RefreshPreview(forceSnapshot: true);
        }

        /// <summary>
        /// Ignored while an action is running, so the form cannot be cancelled in the middle of
        /// closing.
        /// </summary>
        private void OnCancelRequested()
        {
            if (_busy)
                return;

            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Turns the diagnostics table into text blocks of severity label with title, then message,
        /// then a blank line; an empty or null table gives a fixed message.
        /// </summary>
        private string BuildPreviewText(DataTable diagnostics)
        {
            if (diagnostics == null || diagnostics.Rows.Count == 0)
                return "لا توجد ملاحظات حساب.";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (DataRow row in diagnostics.Rows)
            {
                // Only an exact match with the error severity is labeled as an error; every other
                // value is labeled as a warning.
                string severity = Convert.ToString(row[PosShiftReconciliationService.ColumnSeverity]) == PosShiftReconciliationService.SeverityError ? "خطأ" : "تنبيه";
                sb.AppendLine(severity + ": " + Convert.ToString(row[PosShiftReconciliationService.ColumnTitle]));
                sb.AppendLine(Convert.ToString(row[PosShiftReconciliationService.ColumnMessage]));
                sb.AppendLine();
            }
            // TrimEnd drops the blank line after the last block.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Reads one summary amount from the first header row by column caption, returning 0 for a
        /// null result, a missing header, an empty table, a missing column or an unparsable value.
        /// </summary>
        private decimal GetSummaryValue(PosShiftReconciliationResult result, string caption)
        {
            if (result == null || result.Header == null || result.Header.Rows.Count == 0 || !result.Header.Columns.Contains(caption))
                return 0;
            object value = result.Header.Rows[0][caption];
            if (value == null || value == DBNull.Value)
                return 0;
            if (value is decimal) return (decimal)value;
            decimal parsed;
            // Non-decimal values are parsed as invariant text, so 12.5 stored as a double gives
            // 12.5m.
            if (decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsed)) return parsed;
            return 0;
        }

        private string BusinessName()
        {
            return MelroliaCompanyIdentity.Name;
        }

        /// <summary>
        /// Same rules as ToInt32 but for amounts: null and DBNull give 0, and text that cannot be
        /// parsed also gives 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            if (value is decimal)
                return (decimal)value;
            decimal parsed;
            if (decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return parsed;
            return 0;
        }

        /// <summary>
        /// The WPF host is disposed in FormClosed, so only the components container is handled
        /// here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up a borderless 960×600 form centered on its parent; the Name set here is the key
        /// OnLoad and OnShown pass to the permission checks.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(960, 600);
            FormBorderStyle = FormBorderStyle.None;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmPosShiftReconciliationOptions";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterParent;
            Text = "تسوية وإقفال الوردية";
            ResumeLayout(false);
        }
    }
}
