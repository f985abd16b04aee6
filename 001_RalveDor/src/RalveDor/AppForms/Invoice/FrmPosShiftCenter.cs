/*
 * Shows a searchable list of POS shifts in a WPF view inside a WinForms form, and runs the open,
 * reconcile, preview and print actions from that view. The constructor wires the view's events to
 * handlers here. On load the form takes a fresh permission snapshot, ensures the shift schema,
 * loads the user and cash-box dropdowns, restores saved filters and runs the first search. Each
 * search turns the filter state into a query, gets a DataTable from the shift service and hands it
 * back to the view along with the previously selected shift id. Selection changes rebuild a
 * summary panel from the selected row, and every action reads that same row through
 * SelectedShiftRow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Threading;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppReports.Report;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Permission;
using ItemEditor;

namespace RalveDor.AppForms.Invoice
{
    // POS shift list backed by the shift service and the reconciliation
    // report service.
    public class FrmPosShiftCenter : XtraForm
    {
        /// <summary>
        /// Permission snapshot set in OnFormLoad; it stays null until then.
        /// </summary>
        private PermissionRecord _permission;
        /// <summary>
        /// Result of the last successful search; set back to null when a search throws.
        /// </summary>
        private DataTable _shiftTable;
        private List<LookupItem> _usersTable;
        private List<LookupItem> _cashBoxTable;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Uses the snapshot when it exists; before load, or if load failed before the snapshot was
        /// taken, it asks the permission service on each read.
        /// </summary>
        private PermissionRecord PR => _permission ?? PermissionService.For(Tables.FrmPosShiftCenter);

        /// <summary>
        /// One reconciliation builder kept for the form's lifetime and used by PrintCurrentReport.
        /// </summary>
        private readonly PosShiftReconciliationService _service = new PosShiftReconciliationService();

        // Lookup load resilience: collect every failed lookup and report them
        // once, so the list still opens even if one dropdown cannot load.
        private readonly List<string> _lookupLoadFailures = new List<string>();
        /// <summary>
        /// Parallel to the failures list: one technical line per failed lookup with the exception
        /// type and message, used for the log entry and the dialog details.
        /// </summary>
        private readonly List<string> _lookupLoadTechnical = new List<string>();

        /// <summary>
        /// The WPF surface is built before Load is hooked, so OnFormLoad can detect a failed
        /// surface by a null _surface and report it in one place.
        /// </summary>
        public FrmPosShiftCenter()
        {
            InitializeComponent();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            InitializeWpfSurface();
            Load += OnFormLoad;
        }

#region WPF shift-selection surface

        private ElementHost _host;
        private ShiftReportView _surface;

        /// <summary>
        /// Creates the view and wires its eight events to this form's handlers; on any failure it
        /// logs and leaves _surface null, which OnFormLoad then treats as fatal.
        /// </summary>
        private void InitializeWpfSurface()
        {
            try
            {
                _surface = new ShiftReportView();
                _surface.SearchRequested += RefreshShifts;
                _surface.ResetRequested += ResetFilters;
                _surface.OpenNewRequested += OpenNewShift;
                _surface.OpenSelectedRequested += OpenSelectedShift;
                _surface.PreviewRequested += PreviewSelectedReport;
                _surface.PrintRequested += PrintSelectedReport;
                _surface.CloseRequested += CloseCenter;
                _surface.SelectionChanged += UpdateActionState;

                _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
                Controls.Add(_host);
                // The release handler is registered only after the host has been added, so it
                // never runs for a host that was never created.
                FormClosed += OnFormClosedReleaseWpf;
            }
            catch (Exception ex)
            {
                // Logged only; the user sees the error later, when OnFormLoad finds _surface null.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "Invoice.FrmPosShiftCenter.InitializeWpfSurface", Name, null,
                    "Initialize native WPF POS shift surface", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                _surface = null;
            }
        }

        /// <summary>
        /// Unhooks the same eight handlers that were wired, clears the host's child before
        /// disposing the host, and drops both references so later calls see null and return early.
        /// </summary>
        private void OnFormClosedReleaseWpf(object sender, FormClosedEventArgs e)
        {
            if (_surface != null)
            {
                _surface.SearchRequested -= RefreshShifts;
                _surface.ResetRequested -= ResetFilters;
                _surface.OpenNewRequested -= OpenNewShift;
                _surface.OpenSelectedRequested -= OpenSelectedShift;
                _surface.PreviewRequested -= PreviewSelectedReport;
                _surface.PrintRequested -= PrintSelectedReport;
                _surface.CloseRequested -= CloseCenter;
                _surface.SelectionChanged -= UpdateActionState;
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
        /// Preview never asks for print settings; it uses the resolved default layout.
        /// </summary>
        private void PreviewSelectedReport()
        {
            PrintCurrentReport(preview: true, ask: false);
        }

        /// <summary>
        /// ask comes from the view; when true, the user picks settings and can cancel before any
        /// report is built.
        /// </summary>
        private void PrintSelectedReport(bool ask)
        {
            PrintCurrentReport(preview: false, ask: ask);
        }

        private void CloseCenter()
        {
            Close();
        }

        /// <summary>
        /// Runs the load steps in order: permissions, schema, lookups, filters, first search.
        /// Filters come after the lookups because SelectUser and SelectCashBox pick from the lists
        /// loaded there. Any exception skips the remaining steps, is logged and is shown as one
        /// error, leaving the form open.
        /// </summary>
        private void OnFormLoad(object sender, EventArgs e)
        {
            try
            {
                // A null surface means InitializeWpfSurface failed; throwing sends that case
                // through the same log and error dialog as every other load failure.
                if (_surface == null)
                    throw new InvalidOperationException("تعذر تهيئة واجهة WPF الأصلية لمركز الورديات.");

                // Refresh the permission snapshot every time the form opens
                // so any rights change takes effect immediately.
                _permission = PermissionService.For(Tables.FrmPosShiftCenter);
                // The schema is ensured before the first search reads shift data.
                PosShiftService.EnsureSchema();
                LoadLookups();
                InitializeWpfFilters();
                // The first search runs with the filters just restored.
                RefreshShifts();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "Invoice.FrmPosShiftCenter.OnLoad", Name, null,
                    "Initialize native WPF POS shift center", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                // The user sees one error for the whole load, whichever step failed.
                MelroliaDialogs.ErrorFromException(this, "مركز الورديات",
                    "تعذر تحميل مركز الورديات.", null, ex);
            }
        }

        /// <summary>
        /// Gives the shared filter control empty fiscal-year and cost-center lists, then restores
        /// the saved user and cash-box choices into the view.
        /// </summary>
        private void InitializeWpfFilters()
        {
            var filters = _surface.Filters;
            filters.ApplyLookups(
                new List<ReportFiscalYear>(),
                new List<ReportCostCenter>(),
                null,
                0,
                DateTime.Today);
            // When the period is Today and no saved custom dates were restored, the date range is
            // pinned to today's date.
            if (string.Equals(filters.SelectedPeriodKey, RalveDor.AppForms.WpfNative.Reports.ReportPeriods.Today,
                    StringComparison.OrdinalIgnoreCase) && !filters.RestoredSavedCustomDates)
            {
                _surface.ApplyDateRange(DateTime.Today);
            }
            var saved = filters.SavedState;
            // A missing or invalid saved id gives 0, the Id of the "all" entry at the head of each
            // lookup list.
            _surface.SelectUser(ParseSavedChoiceId(saved, ReportControlIds.AccountGroup));
            _surface.SelectCashBox(ParseSavedChoiceId(saved, ReportControlIds.CostCenter));
        }

        /// <summary>
        /// Returns the saved choice as a positive id, or 0. Example: "12" gives 12, while "-3",
        /// "0", "abc", a null state or a missing key give 0. Parsing uses the invariant culture, so
        /// saved values read the same on any locale.
        /// </summary>
        private static int ParseSavedChoiceId(ReportFilterState saved, string key)
        {
            string value;
            if (saved == null || !saved.Choices.TryGetValue(key, out value)) return 0;
            int id;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0) return 0;
            return id;
        }

        // Records one failed lookup, de-duplicated by control, for the single
        // aggregated notice shown after LoadLookups finishes.
        private void RecordLookupFailure(Exception ex, string lookup)
        {
            // A second failure for the same lookup name is ignored, so each name appears once in
            // both lists.
            if (_lookupLoadFailures.Contains(lookup)) return;
            _lookupLoadFailures.Add(lookup);
            _lookupLoadTechnical.Add(lookup + ": "
                + (ex == null ? "Unknown" : ex.GetType().Name + " - " + ex.Message));
        }

        /// <summary>
        /// Clears the failure lists and loads both dropdowns; each loader catches its own errors.
        /// If any loader failed, the method logs one database error and shows one dialog that names
        /// every failure and includes the incident code when the logger returns one.
        /// </summary>
        private void LoadLookups()
        {
            _lookupLoadFailures.Clear();
            _lookupLoadTechnical.Clear();

            LoadUsersLookup();
            LoadCashBoxesLookup();

            if (_lookupLoadFailures.Count > 0)
            {
                string incidentCode = MelroliaErrorHandling.LogError(
                    "Invoice.FrmPosShiftCenter.LoadLookups: " + string.Join(" | ", _lookupLoadTechnical.ToArray()),
                    MelroliaErrorCategory.Database,
                    "Invoice.FrmPosShiftCenter.LoadLookups",
                    Name, null,
                    "Failed lookup(s): " + string.Join(", ", _lookupLoadFailures.ToArray()) + ".");
                // The dialog tells the user the center keeps opening with defaults; the technical
                // lines go into its details part.
                MelroliaDialogs.Error(this,
                    "مركز الورديات",
                    "فشل تحميل قائمة: " + string.Join(", ", _lookupLoadFailures.ToArray())
                        + ". سيستمر فتح المركز مع قيم افتراضية."
                        + (string.IsNullOrWhiteSpace(incidentCode) ? string.Empty
                            : Environment.NewLine + "رقم الحادث: " + incidentCode),
                    null,
                    string.Join(Environment.NewLine, _lookupLoadTechnical.ToArray()));
                // Cleared again after reporting, so a later call starts with empty lists.
                _lookupLoadFailures.Clear();
                _lookupLoadTechnical.Clear();
            }
        }


        private void LoadUsersLookup()
        {
            // The list always starts with an "all" entry with Id 0, so the dropdown has that entry
            // even if the query fails.
            _usersTable = new List<LookupItem> { new LookupItem(0, "(الكل)") };
            try
            {
                const string usersSql = "SELECT UserID, CAST(FullName AS CHAR CHARSET utf8mb4) AS FullName FROM adm_userinf ORDER BY FullName";
                using (var db = new DatabaseAccess())
                {
                    foreach (DataRow row in db.GetData(usersSql, null).Rows)
                        _usersTable.Add(new LookupItem(ConvertToInt32(row, "UserID"), GetString(row, "FullName")));
                }
            }
            catch (Exception ex) { RecordLookupFailure(ex, "a.A.aIP"); }
            // Runs after the try, so the view receives the list whether the query succeeded or
            // not, with 0 as the selected id.
            _surface.LoadUsers(_usersTable, 0);
        }

        private void LoadCashBoxesLookup()
        {
            // Same "all" entry with Id 0 as the users list, present even when the query fails.
            _cashBoxTable = new List<LookupItem> { new LookupItem(0, "(الكل)") };
            try
            {
                // Lists only accounts with a positive branch id that are not deleted; a null
                // branch_id or IsDeleted counts as 0.
                const string cashBoxesSql = "SELECT AccID, CAST(accname AS CHAR CHARSET utf8mb4) AS accname FROM fin_accounttree WHERE IFNULL(branch_id,0) > 0 AND COALESCE(IsDeleted,0) = 0 ORDER BY accname";
                using (var db = new DatabaseAccess())
                {
                    foreach (DataRow row in db.GetData(cashBoxesSql, null).Rows)
                        _cashBoxTable.Add(new LookupItem(ConvertToInt32(row, "AccID"), GetString(row, "accname")));
                }
                // Always keep the configured default cash box selectable.
                int defaultCashBox = global::App.AppSettings2.Default.AccCashBoxID;
                // Inside the try, so this is skipped when the query throws. If the configured
                // default cash box is not among the queried accounts, it is appended, named by
                // ResolveAccountName or, when that is blank, by a fallback label with its id.
                // Example: default 17 missing from the results adds an entry with Id 17.
                if (defaultCashBox > 0 && !_cashBoxTable.Exists(n => n.Id == defaultCashBox))
                {
                    string defaultName = PosShiftReconciliationService.ResolveAccountName(defaultCashBox);
                    if (string.IsNullOrWhiteSpace(defaultName))
                        defaultName = "الصندوق #" + defaultCashBox.ToString(CultureInfo.InvariantCulture);
                    _cashBoxTable.Add(new LookupItem(defaultCashBox, defaultName));
                }
            }
            catch (Exception ex) { RecordLookupFailure(ex, "a.A.saf"); }
            // As with users, the view gets the list on success and on failure, with 0 selected.
            _surface.LoadCashBoxes(_cashBoxTable, 0);
        }
#endregion

        #region Filters

        /// <summary>
        /// Resets the view's filters with today as the base date and searches again at once.
        /// </summary>
        private void ResetFilters()
        {
            if (_surface == null) return;
            _surface.ResetFilters(DateTime.Today);
            RefreshShifts();
        }

        /// <summary>
        /// Builds a query from the view's filters; on failure it warns with the returned error, or
        /// a generic text, and keeps the current rows. Otherwise it cuts the dates to whole days,
        /// reads the choices, captures the selected shift, searches and shows the new rows. The
        /// filters are remembered only after a successful search.
        /// </summary>
        private void RefreshShifts()
        {
            if (_surface == null)
                return;

            try
            {
                ReportQuery query;
                string error;
                if (!_surface.Filters.TryBuildQuery(out query, out error))
                {
                    MelroliaDialogs.Warn(this, "مركز الورديات", string.IsNullOrWhiteSpace(error) ? "تعذر قراءة فلاتر مركز الورديات." : error);
                    return;
                }

                // Only the date part is passed on, so both bounds are whole days.
                DateTime? dateFrom = query.DateFrom.Date;
                DateTime? dateTo = query.DateTo.Date;
                // A choice that is not a whole number, such as a non-numeric "all" value, converts
                // to 0 through the catch in ConvertToInt32.
                int cashBoxId = ConvertToInt32(query.Choice(ReportControlIds.AccountGroup, ReportChoices.AllValue));
                int userId = ConvertToInt32(query.Choice(ReportControlIds.CostCenter, ReportChoices.AllValue));
                // The "all" status is turned into an empty string before it reaches SearchShifts.
                string status = query.Choice(ReportControlIds.ReportPeriod, ReportChoices.AllValue) ?? string.Empty;
                if (string.Equals(status, ReportChoices.AllValue, StringComparison.OrdinalIgnoreCase))
                    status = string.Empty;
                string searchText = _surface.SearchText ?? string.Empty;

                // The selected shift id is read before the table is replaced, so ShowRows can
                // select the same shift again; it is 0 when nothing was selected.
                DataRow priorSelection = SelectedShiftRow();
                long priorShiftId = priorSelection == null ? 0L : GetLong(priorSelection, "ShiftID");

                _shiftTable = PosShiftService.SearchShifts(dateFrom, dateTo, cashBoxId, userId, status, searchText);
                _surface.ShowRows(_shiftTable, priorShiftId);
                _surface.Filters.RememberFilters(query);
                // Rebuilds the summary for whatever row is selected after the new rows are shown.
                UpdateActionState();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "Invoice.FrmPosShiftCenter.RefreshShifts", Name, null,
                    "Refresh POS shifts", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                // On failure the table and the view's results are emptied, and the summary is
                // rebuilt for the cleared view before the error is shown.
                _shiftTable = null;
                _surface.ClearResults();
                UpdateActionState();
                MelroliaDialogs.ErrorFromException(this, "مركز الورديات",
                    "تعذر جلب الورديات من قاعدة البيانات.", null, ex);
            }
        }
        #endregion

        #region Grid

        #region Action-state gating

        // Shows the selected shift's details in the summary panel.
        private void UpdateActionState()
        {
            // Does nothing once the form is disposed or disposing, or when there is no surface.
            if (IsDisposed || Disposing || _surface == null) return;
            try
            {
                DataRow row = SelectedShiftRow();
                if (row == null)
                {
                    _surface.ShowSummary(null, "اختر وردية من الجدول لعرض التفاصيل.");
                    return;
                }

                // Status is compared to OPEN and REJECT without regard to case; any other value is
                // shown as it stands.
                string status = GetString(row, "Status");
                bool isOpen = string.Equals(status, "OPEN", StringComparison.OrdinalIgnoreCase);
                bool isRejected = string.Equals(status, "REJECT", StringComparison.OrdinalIgnoreCase);
                string closedAtText = GetDateTimeString(row, "ClosedAt");
                decimal difference = GetDecimal(row, "CashDifferenceOnPrimaryCurrency");
                MoneyPrintFormat info = MoneyPrintFormat.Base();
                // The tone marks the cash difference only on open shifts. It is 0 when the shift
                // is not open or when the difference prints the same as zero, otherwise -1 for a
                // negative and 1 for a positive difference. Example: an open shift with difference
                // -5 gets -1; the same difference on a closed shift gets 0.
                int differenceTone = isOpen && info.Format(difference) != info.Format(0m) ? (difference < 0m ? -1 : 1) : 0;
                // The last argument of each line is 0 everywhere except the cash difference, which
                // carries the tone.
                _surface.ShowSummary(new List<ReportLine>
                {
                    new ReportLine("رقم الوردية", GetString(row, "ShiftID"), true, 0),
                    new ReportLine("الموظف", GetString(row, "FullName"), false, 0),
                    new ReportLine("الصندوق", GetString(row, "CashBoxName"), false, 0),
                    new ReportLine("تم الإغلاق بواسطة", NormalizeText(GetString(row, "ClosedByUserName")), false, 0),
                    new ReportLine("تاريخ الفتح", GetDateTimeString(row, "OpenAt"), true, 0),
                    new ReportLine("تاريخ الإغلاق", string.IsNullOrWhiteSpace(closedAtText) ? "—" : closedAtText, true, 0),
                    new ReportLine("الحالة الحالية", isRejected ? "مرفوضة" : isOpen ? "مفتوحة" : status, false, 0),
                    new ReportLine("الرصيد الافتتاحي الجديد", info.Format(GetDecimal(row, "OpeningBalance")), true, 0),
                    new ReportLine("الإجمالي العام", info.Format(GetDecimal(row, "OverallTotal")), true, 0),
                    new ReportLine("الإجمالي المعدل", info.Format(GetDecimal(row, "OverallTotalAdjusted")), true, 0),
                    new ReportLine("فرق النقدية", info.Format(difference), true, differenceTone),
                    new ReportLine("كم وردية كاش على الصندوق", ConvertToInt32(row, "CashToCloseAfter").ToString(CultureInfo.InvariantCulture), true, 0),
                    new ReportLine("كم وردية سلف معلقة للموظف", ConvertToInt32(row, "ImprestPendingCount").ToString(CultureInfo.InvariantCulture), true, 0),
                    new ReportLine("الملاحظات", NormalizeText(GetString(row, "OpeningNotes")), false, 0)
                }, null);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "Invoice.FrmPosShiftCenter.UpdateActionState", Name, null,
                    "Update POS shift action state", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                // Any failure replaces the panel with an error text rather than leaving the
                // previous shift's details.
                _surface?.ShowSummary(null, "تعذر عرض تفاصيل الوردية المحددة.");
            }
        }

        /// <summary>
        /// Blank or whitespace text shows as a dash.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value;
        }
        #endregion
        #endregion

        #region Row actions

        #region Open / Close

        // Opens the shift on which sales should be posted (cashier flow).
        private void OpenNewShift()
        {
            try
            {
                if (!CanOpenShift())
                {
                    MelroliaDialogs.Warn(this, "صلاحية", "لا تملك صلاحية فتح وردية.");
                    return;
                }

                // The cash box chosen in the filter is used; 0 (the "all" entry or no surface)
                // falls back to the configured default cash box.
                int cashBoxId = _surface == null ? 0 : _surface.SelectedCashBoxId;
                if (cashBoxId <= 0) cashBoxId = global::App.AppSettings2.Default.AccCashBoxID;

                using (var dlg = new FrmPosShiftOpenDialog())
                {
                    // The dialog opens for the logged-in user, whatever user the filter shows.
                    dlg.CurrentUserID = global::App.AppSettings2.Default.CurrentUserID;
                    dlg.MainCashBoxID = cashBoxId;
                    // Only an OK result leads to a refresh; cancel returns without searching.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                }

                RefreshShifts();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "Invoice.FrmPosShiftCenter.OpenNewShift", Name, null,
                    "Open new POS shift", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "مركز الورديات",
                    "تعذر فتح الوردية.", null, ex);
            }
        }

        // True when the current user may open a shift: either the add right
        // or the approve right allows it.
        private bool CanOpenShift()
        {
            return PR.CanAdd || PR.CanApprove;
        }

        // Opens the reconciliation dialog for the selected shift.
        private void OpenSelectedShift()
        {
            try
            {
                DataRow row = SelectedShiftRow();
                if (row == null)
                {
                    MelroliaDialogs.Warn(this, "مركز الورديات", "اختر وردية من الجدول أولاً.");
                    return;
                }

                // The shift id, user and cash box passed to the dialog all come from the selected
                // row.
                long shiftId = GetLong(row, "ShiftID");
                bool isOpen = string.Equals(GetString(row, "Status"), "OPEN", StringComparison.OrdinalIgnoreCase);

                using (var dlg = new FrmPosShiftReconciliationOptions())
                {
                    dlg.TargetShiftId = shiftId;
                    // Any status other than OPEN, including closed or rejected, opens the dialog
                    // read-only.
                    dlg.ReadOnlyMode = !isOpen;
                    // The dialog must not create a shift when the target is missing.
                    dlg.AutoOpenShiftIfMissing = false;
                    dlg.CurrentUserID = ConvertToInt32(row, "UserID");
                    dlg.MainCashBoxID = ConvertToInt32(row, "CashBoxID");
                    dlg.CanPrintReport = CanPrintShift();
                    // The dialog's CanCloseShift is true with the approve or supervisor-edit
                    // right; RequireSupervisorForClose is true only with supervisor-edit and no
                    // approve right.
                    dlg.CanCloseShift = CanApproveShift();
                    dlg.RequireSupervisorForClose = CanCloseShift();
                    dlg.CurrencyCaption = global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
                    // The dialog result is not checked; the list is refreshed afterwards in every
                    // case that does not throw.
                    dlg.ShowDialog(this);
                }

                // Refresh so a newly closed shift's status and totals appear.
                RefreshShifts();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "Invoice.FrmPosShiftCenter.OpenSelectedShift", Name, null,
                    "Open selected POS shift", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "مركز الورديات",
                    "تعذر فتح الوردية.", null, ex);
            }
        }

        // True when the user may print: the print right, the reprint right,
        // or approval all allow handing out a copy.
        private bool CanPrintShift()
        {
            return PR.CanPrint || PR.CanReprint || PR.CanApprove;
        }

        // True when the user may close a shift, directly or through a supervisor.
        private bool CanApproveShift()
        {
            return PR.CanApprove || PR.RequireSupervisorEdit;
        }

        // True when the user may close a shift only through a supervisor's
        // authorization (right present, but not the approve right itself).
        private bool CanCloseShift()
        {
            // Example: approve off and supervisor-edit on gives true; approve on gives false
            // whatever supervisor-edit is.
            return !PR.CanApprove && PR.RequireSupervisorEdit;
        }
        #endregion

        #region Print / preview

        // Builds the reconciliation report for the selected shift and sends it
        // to preview or print. ask=true lets the user pick the print settings first.
        private void PrintCurrentReport(bool preview, bool ask)
        {
            // Checks run in order: the print right, then a selected row, then settings, so nothing
            // is built when any of them is missing.
            try
            {
                // Printing/preview need the print or reprint right, or approval.
                if (!CanPrintShift())
                {
                    MelroliaDialogs.Warn(this, "صلاحية", "لا تملك صلاحية الطباعة.");
                    return;
                }

                DataRow row = SelectedShiftRow();
                if (row == null)
                {
                    MelroliaDialogs.Warn(this, "الطباعة", "اختر وردية من الجدول لطباعة تقرير التسوية.");
                    return;
                }

                long shiftId = GetLong(row, "ShiftID");
                // Prefer the adjusted total, then the overall total, then the
                // opening balance.
                decimal openingBalance = GetDecimal(row, "OverallTotalAdjusted");
                // A zero value, including a missing column or DBNull, falls through to the next
                // source. Example: adjusted 0 and overall 250 gives 250; all three at 0 gives 0.
                if (openingBalance == 0m) openingBalance = GetDecimal(row, "OverallTotal");
                if (openingBalance == 0m) openingBalance = GetDecimal(row, "OpeningBalance");

                string notes = GetString(row, "OpeningNotes");
                MelroliaDocumentPrintSettingsModel layout = null;
                // Settings are asked for only when printing with ask set; a null result means the
                // user cancelled, and the method returns before building the report.
                if (ask && !preview)
                {
                    layout = MelroliaPrintChoiceDialog.AskDocumentSettings(this, MelroliaPrintScope.PosShift);
                    if (layout == null)
                        return;
                }
                // Without an asked layout, the stored settings for the shift scope are resolved.
                layout = layout ?? MelroliaDocumentPrintSettings.Resolve(this, MelroliaPrintScope.PosShift, false, false);
                // The report is built only once the layout is known, then passed with the company
                // and default currency names to the reconciliation dialog's static print helper.
                PosShiftReconciliationResult result = _service.BuildByShift(shiftId, openingBalance, notes);
                string companyName = CompanyName();
                string currencyName = global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);

                FrmPosShiftReconciliationOptions.SendToPrintCenter(
                    result, companyName, currencyName, layout, preview);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                    "Invoice.FrmPosShiftCenter.PrintCurrentReport", Name, null,
                    "Print POS shift reconciliation", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "مركز الورديات",
                    "تعذر طباعة التقرير.", null, ex);
            }
        }

        #endregion

        #region Selection helpers

        // The single selected backing row, or null when nothing is selected.
        private DataRow SelectedShiftRow()
        {
            return _surface == null ? null : _surface.SelectedRow;
        }
        #endregion

        private string CompanyName()
        {
            return MelroliaCompanyIdentity.Name;
        }

        /// <summary>
        /// Null, DBNull, non-numeric text and out-of-range values all give 0, the last two through
        /// the catch. Example: "7" gives 7 and "x" gives 0.
        /// </summary>
        private static int ConvertToInt32(object value)
        {
            try { return (value == null || value == DBNull.Value) ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }


        private static string GetString(DataRow row, string column)
        {
            // A null row, a missing column or DBNull gives an empty string, and any conversion
            // error does too.
            try { return (row != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value) ? (Convert.ToString(row[column], CultureInfo.InvariantCulture) ?? string.Empty) : string.Empty; }
            catch { return string.Empty; }
        }

        private static int ConvertToInt32(DataRow row, string column)
        {
            // Same rules as GetString but returns 0; unlike the object overload, it converts with
            // the current culture.
            try { return (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) ? 0 : Convert.ToInt32(row[column]); }
            catch { return 0; }
        }

        private static long GetLong(DataRow row, string column)
        {
            try { return (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) ? 0L : Convert.ToInt64(row[column]); }
            catch { return 0L; }
        }

        private static decimal GetDecimal(DataRow row, string column)
        {
            // A value that is not numeric or is out of range yields 0m instead of an exception, so
            // the summary shows a zero amount.
            try { return (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) ? 0m : Convert.ToDecimal(row[column]); }
            catch { return 0m; }
        }

        private static string GetDateTimeString(DataRow row, string column)
        {
            try
            {
                // Empty text means no date; for ClosedAt the summary turns that into a dash.
                return (row != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                    ? MelroliaFormats.FormatDateTime(Convert.ToDateTime(row[column]))
                    : string.Empty;
            }
            catch { return string.Empty; }
        }
        #endregion
        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1370, 700);
            Name = "FrmPosShiftCenter";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "مركز وردية نقاط البيع";
            ResumeLayout(false);
        }

        #endregion

        /// <summary>The filter keys of the shift surface under the names this form reads them by.</summary>
        private static class ReportControlIds
        {
            /// <summary>
            /// AccountGroup holds the user key, CostCenter the cash-box key and ReportPeriod the
            /// status key.
            /// </summary>
            public const string AccountGroup = ShiftReportView.UserChoiceKey;
            public const string CostCenter = ShiftReportView.CashBoxChoiceKey;
            public const string ReportPeriod = ShiftReportView.StatusChoiceKey;
        }

        private static class ReportChoices
        {
            /// <summary>
            /// The status "all" value is also the fallback for the user and cash-box choices in
            /// RefreshShifts.
            /// </summary>
            public const string AllValue = ShiftReportView.StatusAll;
        }
    }
}
