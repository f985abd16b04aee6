/*
 * Shows a comparative income statement for a chosen fiscal year, an earlier year, an as-of date
 * and a cost center, and lets the user print, export or drill into lines. The constructors build
 * the controls and fill the lookups, and `_isInitializing` keeps the lookup events from loading
 * data during that setup. Every reload goes through LoadReportAsync. It reads the filters on the
 * UI thread, then fetches and reconciles the table on a background task, then binds the result to
 * GcMain. The fields it sets (`_dataSource`, the year ids and the as-of dates) are what the header
 * text, the column captions, the print and export paths and the disclosure drill-down read
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraReports.UI;
using DevExpress.XtraSplashScreen;
using RalveDor.Classes;
using RalveDor.AppReports.Builders;
using RalveDor.AppReports.Common;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using Localization2;
using ComparisonKeys = RalveDor.AppForms.WpfNative.Reports.ComparisonKeys;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// WinForms report form. The filter controls, the comparison grid, and the print and export
    /// buttons all work on one loaded DataTable, which is kept in `_dataSource`.
    /// </summary>
    public class RptComprehensiveIncomeComparison : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Source of the fiscal-year rows that LoadFiscalYears turns into the display table used by
        /// both year lookups.
        /// </summary>
        private readonly FiscalYear _fiscalYear = new FiscalYear();
        /// <summary>
        /// Supplies the comparison table, the comparable previous as-of date, the fiscal-year start
        /// and end dates, and the rule for whether a line can be opened.
        /// </summary>
        private readonly IncomeStatementComparisonService _incomeService;
        /// <summary>
        /// Passed to the comparison service at construction, so every query this form makes uses
        /// the same closing head type.
        /// </summary>
        private readonly int _closingRegHeadType = DaqiqRegHeadKinds.Closing;

        /// <summary>
        /// Recomputed on every load and null when no previous year is in effect. The disclosure
        /// drill-down passes it on unless the table declares a stacked layout.
        /// </summary>
        private DateTime? _previousAsOfDate = null;

        // ── المحرك وحالة الواجهة ───────────────────────────────────────────────
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds the overlay only while a PDF export runs. LoadReportAsync keeps its own local
        /// overlay instead.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;

        // بيانات قائمة الدخل وحالة الواجهة
        private DataTable _dataSource;
        /// <summary>
        /// Set on each load from the clamped editor date. It stays DateTime.MinValue until the
        /// first load, and GetCurrentPeriodTitle checks for that value.
        /// </summary>
        private DateTime _currentAsOfDate;
        private int _currentYearId;
        /// <summary>
        /// Null means no comparison year. It is cleared when no fiscal year starts before the
        /// current one.
        /// </summary>
        private int? _previousYearId;
        /// <summary>
        /// Zero stands for the company-wide total. It is the default until the cost-center lookup
        /// changes.
        /// </summary>
        private int _selectedCenterId;
        /// <summary>
        /// Re-entrancy flag. It is set for the whole of LoadReportAsync, and both LoadReportAsync
        /// and the hide-zero handler return early while it is set.
        /// </summary>
        private volatile bool _isLoading;
        /// <summary>
        /// Fixed at construction. The live switch between the comprehensive and summary output is
        /// `_isComprehensiveMode`, which the radio group can change.
        /// </summary>
        private readonly IncomeStatementViewMode _viewMode;

        /// <summary>
        /// Builds the income-statement package report straight from the given year, date, cost
        /// center and official flag. It does not use the loaded grid data. Only the current
        /// comprehensive/summary flag comes from this form.
        /// </summary>
        public DevExpress.XtraReports.UI.XtraReport CreatePackageReport(int fiscalYearId, DateTime asOfDate, int costCenterId, bool official)
        {
            return FinancialStatementPackageReports.CreateIncomeStatementReport(
                fiscalYearId,
                asOfDate,
                costCenterId,
                official: official,
                comprehensiveMode: _isComprehensiveMode);
        }

        /// <summary>
        /// Chooses between the comprehensive and summary statement when the form is opened with an
        /// explicit mode.
        /// </summary>
        public enum IncomeStatementViewMode
        {
            Comprehensive = 1,
            Summary = 2
        }

        /// <summary>
        /// Print template choice. Its integer value is what CreateReport passes to
        /// StatementPrintRequest.FromFormTemplate.
        /// </summary>
        private enum ReportTemplate2
        {
            Analytical = 1,
            Official = 2
        }

        /// <summary>
        /// Default constructor. It keeps the comprehensive mode from the `_isComprehensiveMode`
        /// field initializer and shows the radio group so the user can switch.
        /// </summary>
        public RptComprehensiveIncomeComparison()
        {
            InitializeComponent();
            // The field initializers, including `xClsDb`, have already run by the time the
            // constructor body starts, so the service gets a live database object.
            _incomeService = new IncomeStatementComparisonService(xClsDb, _closingRegHeadType);
            // Hides the layout item that holds BtnExportPdf. PDF output stays reachable through
            // the format choice in BtnExport_Click.
            layoutControlItem7.Visibility = LayoutVisibility.Never;
            _viewMode = IncomeStatementViewMode.Comprehensive;
            InitializeFormState();
            RdoReportType.Visible = true;
            // The index is set before the handler is attached on the next line, so this assignment
            // does not start a load.
            RdoReportType.SelectedIndex = 0;
            RdoReportType.SelectedIndexChanged += RdoReportType_SelectedIndexChanged;
        }

        /// <summary>
        /// The mode-fixed constructor hides the radio group. The statement type then comes only
        /// from the argument.
        /// </summary>
        public RptComprehensiveIncomeComparison(IncomeStatementViewMode viewMode)
        {
            InitializeComponent();
            _incomeService = new IncomeStatementComparisonService(xClsDb, _closingRegHeadType);
            layoutControlItem7.Visibility = LayoutVisibility.Never;
            _viewMode = viewMode;
            // Only this constructor writes `_isComprehensiveMode`. The default constructor relies
            // on the field's initial true.
            _isComprehensiveMode = viewMode == IncomeStatementViewMode.Comprehensive;
            InitializeFormState();
            RdoReportType.Visible = false;
        }

        /// <summary>
        /// Runs once per constructor, after InitializeComponent. It fills the lookups and builds
        /// the grid columns before any load can happen.
        /// </summary>
        private void InitializeFormState()
        {
            // While this flag is true, LkpCostCenters_EditValueChanged records the selection but
            // skips the reload that setting EditValue inside LoadCostCenters would otherwise
            // cause.
            _isInitializing = true;

            TxtAsOfDate.DateTime = DateTime.Now.Date;
            ChkHideZeroRows.Checked = true;
            // Brings the radio selection in line with the mode flag: index 0 is comprehensive and
            // index 1 is summary.
            if (RdoReportType.Visible)
            {
                RdoReportType.SelectedIndex = _isComprehensiveMode ? 0 : 1;
            }
            // Cost centers come before the fiscal years. Their lookup handler is already attached
            // when its EditValue is set to 0.
            LoadCostCenters();
            LoadFiscalYears();
            ConfigureGridStructure();
            // The button and checkbox handlers are attached here, once, after the initial values
            // are in place, so none of them fires for those values.
            BtnLoad.Click += BtnLoad_Click;
            BtnPrint.Click += BtnPrint_Click;
            BtnExport.Click += BtnExport_Click;
            BtnExportPdf.Click += BtnExportPdf_Click;
            ChkHideZeroRows.CheckedChanged += ChkHideZeroRows_CheckedChanged;

            _isInitializing = false;
        }

        /// <summary>
        /// Fills the cost-center lookup and makes sure a code-0 company-total entry sits first,
        /// then selects it.
        /// </summary>
        private void LoadCostCenters()
        {
            xCostCenter.Data_Get_Lkp();

            // If the lookup table is null, no zero row is added and the lookup is bound to null.
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // Checks for an existing code 0 so that repeated calls do not add a second
                // company-total row.
                bool hasZero = xCostCenter.Dt_Get_Lkp.AsEnumerable()
                    .Any(r => Convert.ToInt32(r[Cols.CodeCenter]) == 0);

                if (!hasZero)
                {
                    // The synthetic row uses code 0 as its key, which matches the
                    // `_selectedCenterId` default that means no cost-center filter.
                    DataRow zeroRow = xCostCenter.Dt_Get_Lkp.NewRow();
                    zeroRow[Cols.CodeCenter] = 0;
                    zeroRow[Cols.NameCenter] = SectionNames.CompanyTotal;

                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains(Cols.LevelRecord))
                        zeroRow[Cols.LevelRecord] = DBNull.Value;

                    // InsertAt(…, 0) places the company total above every real cost center in the
                    // popup.
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(zeroRow, 0);
                }
            }

            SetupLookUpPopup(LkpCostCenters, xCostCenter.Dt_Get_Lkp, Cols.NameCenter, Cols.CodeCenter);

            // Detaching before attaching keeps exactly one handler, even if this method runs more
            // than once.
            LkpCostCenters.EditValueChanged -= LkpCostCenters_EditValueChanged;
            LkpCostCenters.EditValueChanged += LkpCostCenters_EditValueChanged;

            // Setting EditValue fires the handler. `_isInitializing` is still true at that point,
            // so the handler only stores the id and name.
            LkpCostCenters.EditValue = 0;
            _selectedCenterId = 0;
            _selectedCenterName = SectionNames.CompanyTotal;
        }

        /// <summary>
        /// Binds a grid lookup to a table, auto-creates its columns, hides the key column and
        /// renames the level and name columns where they exist.
        /// </summary>
        private void SetupLookUpPopup(
            GridLookUpEdit lookup,
            DataTable dataSource,
            string displayMember,
            string valueMember)
        {
            lookup.Properties.DataSource = dataSource;
            lookup.Properties.DisplayMember = displayMember;
            lookup.Properties.ValueMember = valueMember;
            lookup.Properties.NullText = string.Empty;
            lookup.Properties.PopupSizeable = false;

            // PopulateViewColumns builds one column per table column. The column lookups below
            // depend on that.
            lookup.Properties.PopulateViewColumns();

            GridView view = lookup.Properties.View;

            if (view != null)
            {
                // The key column is hidden so that only the readable name and level show.
                if (view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;

                if (view.Columns[Cols.LevelRecord] != null)
                    view.Columns[Cols.LevelRecord].Caption = Cols.LevelLabel;

                if (view.Columns[Cols.NameCenter] != null)
                    view.Columns[Cols.NameCenter].Caption = Cols.CostCenterLabel;

                view.OptionsView.ShowGroupPanel = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ColumnAutoWidth = false;

                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            }
        }

        /// <summary>
        /// Loads the fiscal years into both year lookups, then picks the current year and the year
        /// just before it. Any failure is logged and shown, and the lookups are left in whatever
        /// state they reached.
        /// </summary>
        private void LoadFiscalYears()
        {
            try
            {
                DataTable dt = _fiscalYear.GetAll();
                // PrepareFiscalYearData always returns the same six-column shape, even for a null
                // source, so the lookup setup never meets missing columns.
                DataTable ds = PrepareFiscalYearData(dt);

                SetupFiscalYearLookUp(CboCurrentYear, ds);
                // The previous-year lookup gets its own copy of the table, so the two lookups do
                // not share one DataTable instance.
                SetupFiscalYearLookUp(CboPreviousYear, ds.Copy());

                // With no fiscal years, neither lookup gets a value. LoadReportAsync later refuses
                // to run while CboCurrentYear is empty.
                if (ds.Rows.Count == 0)
                    return;

                // A positive ActiveFiscalYearID from the application settings wins. Otherwise the
                // first prepared row's id is used.
                _currentYearId = global::App.AppSettings2.Default.ActiveFiscalYearID > 0
                    ? global::App.AppSettings2.Default.ActiveFiscalYearID
                    : Convert.ToInt32(ds.Rows[0][Cols.FiscalYearId]);

                CboCurrentYear.EditValue = _currentYearId;

                // If the chosen current id is not in the table, this returns null and the
                // previous-year box stays empty.
                _previousYearId = GetPreviousYearIdFromDataTable(ds, _currentYearId);

                // A null id fails the > 0 test, so the editor is cleared rather than given a
                // value.
                CboPreviousYear.EditValue = _previousYearId > 0
                    ? (object)_previousYearId.Value
                    : null;
            }
            catch (Exception ex)
            {
                // Logs under the reporting category with this form's name, then shows a generic
                // fiscal-year load error.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    operationName: "RptComprehensiveIncomeComparison",
                    sourceForm: MelroliaFormNames.FrmMenu,
                    handlingAction: "LoadFiscalYears");

                MessageBox.Show(Msg.FiscalYearLoadError, Msg.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the id of the year whose end date is the latest one strictly before the current
        /// year's end. For example, with years 3, 4 and 5 ending in successive years and 5 current,
        /// it returns 4. If no year ends earlier, it returns null.
        /// </summary>
        private int? GetPreviousYearIdFromDataTable(DataTable dt, int currentYearId)
        {
            if (dt == null)
                return null;

            DataRow currentRow = dt.AsEnumerable()
                .FirstOrDefault(r => Convert.ToInt32(r[Cols.FiscalYearId]) == currentYearId);

            if (currentRow == null)
                return null;

            // The table comes from PrepareFiscalYearData, where a missing end date is stored as
            // DateTime.MinValue. That row therefore sorts before every real year.
            DateTime currentEnd = Convert.ToDateTime(currentRow[Cols.EndDate]);

            // The comparison is strict, so a year with the same end date as the current one is
            // never chosen.
            DataRow previousRow = dt.AsEnumerable()
                .Where(r => Convert.ToDateTime(r[Cols.EndDate]).Date < currentEnd.Date)
                .OrderByDescending(r => Convert.ToDateTime(r[Cols.EndDate]).Date)
                .FirstOrDefault();

            if (previousRow == null)
                return null;

            return Convert.ToInt32(previousRow[Cols.FiscalYearId]);
        }

        /// <summary>
        /// Turns raw fiscal-year rows into a typed table with a computed open/closed status and a
        /// display string of the name, a separator and the status.
        /// </summary>
        private DataTable PrepareFiscalYearData(DataTable dt)
        {
            DataTable ds = new DataTable();
            ds.Columns.Add(Cols.FiscalYearId, typeof(int));
            ds.Columns.Add(Cols.YearName, typeof(string));
            ds.Columns.Add(Cols.YearStatus, typeof(string));
            ds.Columns.Add(Cols.StartDate, typeof(DateTime));
            ds.Columns.Add(Cols.EndDate, typeof(DateTime));
            ds.Columns.Add(Cols.Display, typeof(string));

            // A null input gives an empty table that still has all six columns.
            if (dt == null)
                return ds;

            foreach (DataRow r in dt.Rows)
            {
                int fiscalYearId = Convert.ToInt32(r[Cols.FiscalYearId]);
                string yearName = Convert.ToString(r[Cols.YearName]) ?? string.Empty;

                // A null start or end date becomes DateTime.MinValue, which the status check below
                // treats as unknown.
                DateTime startDate = r[Cols.StartDate] != DBNull.Value
                    ? Convert.ToDateTime(r[Cols.StartDate]).Date
                    : DateTime.MinValue;

                DateTime endDate = r[Cols.EndDate] != DBNull.Value
                    ? Convert.ToDateTime(r[Cols.EndDate]).Date
                    : DateTime.MinValue;

                // The status rule runs in order. An explicit closed-by value is used first, then
                // an end date before today, and with neither the year counts as open.
                bool isClosed = false;

                // The closed-by column is used only when the source table has it and the value is
                // not null.
                if (dt.Columns.Contains(Cols.ClosedByColumn) && r[Cols.ClosedByColumn] != DBNull.Value)
                {
                    isClosed = Convert.ToBoolean(r[Cols.ClosedByColumn]);
                }
                else if (endDate != DateTime.MinValue)
                {
                    // This is a date-only comparison, so a year ending today still shows as open.
                    isClosed = endDate.Date < DateTime.Today;
                }

                string status = isClosed ? Strings.FiscalYearStatus_Closed : Strings.FiscalYearStatus_Open;
                // The display string is what the lookup shows once a year is selected, because
                // DisplayMember is set to it.
                string display = yearName + UiStrings.PayTypeSeparator() + status;

                ds.Rows.Add(
                    fiscalYearId,
                    yearName,
                    status,
                    startDate,
                    endDate,
                    display
                );
            }

            return ds;
        }

        /// <summary>
        /// Rebuilds a year lookup's popup with four fixed columns: name, status, from and to.
        /// Auto-population is off so that no extra columns appear.
        /// </summary>
        private void SetupFiscalYearLookUp(GridLookUpEdit lookup, DataTable data)
        {
            GridView view = lookup.Properties.View;

            // Columns are cleared and auto-population is turned off before binding, so assigning
            // DataSource does not generate columns from the table.
            view.OptionsBehavior.AutoPopulateColumns = false;
            view.Columns.Clear();

            lookup.Properties.DataSource = data;
            lookup.Properties.DisplayMember = Cols.Display;
            lookup.Properties.ValueMember = Cols.FiscalYearId;
            lookup.Properties.NullText = string.Empty;
            // A fixed popup size fits the four column widths below, 180+90+120+120.
            lookup.Properties.PopupFormSize = new Size(650, 320);
            lookup.Properties.ImmediatePopup = true;
            lookup.Properties.TextEditStyle = TextEditStyles.Standard;

            view.Columns.Clear();
            view.OptionsBehavior.AutoPopulateColumns = false;

            view.OptionsView.ShowAutoFilterRow = false;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsBehavior.Editable = false;

            view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.RowHeight = 28;

            // The Display and FiscalYearId fields are not added as visible columns. The lookup
            // still resolves both through DisplayMember and ValueMember.
            var colName = view.Columns.AddVisible(Cols.YearName, Strings.FiscalYears);
            colName.Width = 180;

            var colStatus = view.Columns.AddVisible(Cols.YearStatus, Strings.Status);
            colStatus.Width = 90;

            var colStart = view.Columns.AddVisible(Cols.StartDate, Strings.From);
            colStart.Width = 120;

            var colEnd = view.Columns.AddVisible(Cols.EndDate, Strings.To);
            colEnd.Width = 120;

            // Both date columns use the shared Formats.Date pattern.
            view.Columns[Cols.StartDate].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            view.Columns[Cols.StartDate].DisplayFormat.FormatString = Formats.Date;

            view.Columns[Cols.EndDate].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            view.Columns[Cols.EndDate].DisplayFormat.FormatString = Formats.Date;

            if (view.Columns[Cols.Display] != null)
                view.Columns[Cols.Display].Visible = false;

            if (view.Columns[Cols.FiscalYearId] != null)
                view.Columns[Cols.FiscalYearId].Visible = false;
        }

        /// <summary>
        /// Async void entry point for the Load button. Exceptions that escape the load are reported
        /// through MelroliaUiGuard, not rethrown.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadReportAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(
                    ex,
                    Msg.FilterReloadFailed,
                    MelroliaFormNames.FrmMenu);
            }
        }

        /// <summary>
        /// Reloads whenever the hide-zero option changes, because zero rows are filtered in the
        /// query, not in the grid.
        /// </summary>
        private async void ChkHideZeroRows_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Returns early while a load is running. LoadReportAsync applies the same guard.
                if (_isLoading)
                    return;

                await LoadReportAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(
                    ex,
                    Msg.HideZeroRowsReloadFailed,
                    MelroliaFormNames.FrmMenu);
            }
        }

        /// <summary>
        /// Switches between comprehensive and summary from the radio index (0 means comprehensive)
        /// and reloads at once.
        /// </summary>
        private async void RdoReportType_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // The flag is changed before the load, so the query, the window title and later
                // prints all use the new mode.
                _isComprehensiveMode = RdoReportType.SelectedIndex == 0;
                await LoadReportAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(
                    ex,
                    Msg.ReportTypeReloadFailed,
                    MelroliaFormNames.FrmMenu);
            }
        }

        /// <summary>
        /// Records the chosen cost center's id and name, and reloads unless the form is still
        /// initializing.
        /// </summary>
        private async void LkpCostCenters_EditValueChanged(object sender, EventArgs e)
        {
            try
            {
                // The company-total defaults are reset first, so a cleared or non-numeric value
                // falls back to id 0.
                _selectedCenterId = 0;
                _selectedCenterName = SectionNames.CompanyTotal;

                // EditValue is parsed through its string form, so a boxed int 7 or the string "7"
                // both give 7.
                if (LkpCostCenters.EditValue != null &&
                    int.TryParse(LkpCostCenters.EditValue.ToString(), out int centerId))
                {
                    _selectedCenterId = centerId;
                }

                // The visible lookup text becomes the center name that BuildReportInfoText shows
                // for a center id above 0.
                if (!string.IsNullOrWhiteSpace(LkpCostCenters.Text))
                {
                    _selectedCenterName = LkpCostCenters.Text.Trim();
                }

                // Without this check, selecting the default value during construction would start
                // a load before the fiscal years are ready.
                if (!_isInitializing)
                {
                    await LoadReportAsync();
                }
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(
                    ex,
                    Msg.LookupSelectionFailed,
                    MelroliaFormNames.FrmMenu);
            }
        }

        /// <summary>
        /// Reads the filters, fetches and reconciles the comparison table off the UI thread, then
        /// binds it and refreshes the captions and header. Only one load runs at a time. The
        /// controls stay disabled until the load ends, whether it succeeds, is cancelled or fails.
        /// </summary>
        private async Task LoadReportAsync()
        {
            // A second call during a load returns right away without queueing.
            if (_isLoading) return;

            // A current fiscal year is required. Without one, the user is warned and nothing
            // changes.
            if (CboCurrentYear.EditValue == null)
            {
                MessageBox.Show(Msg.PleaseSelectCurrentFiscalYear, Msg.InformationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _isLoading = true;

            // Each load gets a new token source. The previous one is cancelled first, and
            // OnFormClosing cancels the latest.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Inputs are disabled before the overlay appears, so the filters cannot change during
            // the fetch.
            SetControlsEnabled(false);
            var overlay = SplashScreenManager.ShowOverlayForm(GcMain);

            try
            {
                // The editor values are copied into fields here. The background lambda and the
                // later header, print and disclosure code all read these fields, not the controls.
                _currentYearId = Convert.ToInt32(CboCurrentYear.EditValue);
                _previousYearId = CboPreviousYear.EditValue != null
                    ? Convert.ToInt32(CboPreviousYear.EditValue)
                    : (int?)null;

                // The returned date, which the guard ties to the chosen fiscal year, is the as-of
                // date for every part of this load. The editor is passed to the guard as well.
                _currentAsOfDate = MelroliaReportDateGuard.ClampToFiscalYear(
                    TxtAsOfDate.DateTime.Date,
                    _currentYearId,
                    TxtAsOfDate);

                // The checkbox is read here on the UI thread, because the background task below
                // must not touch controls.
                bool hideZero = ChkHideZeroRows.Checked;

                // A comparison is allowed only if some fiscal year starts before the current
                // year's start. If the current year is the earliest, the previous-year choice is
                // dropped.
                bool previousValid = false;
                DataTable fyTable = CboCurrentYear.Properties.DataSource as DataTable;
                if (fyTable != null)
                {
                    var curRow = fyTable.AsEnumerable()
                        .FirstOrDefault(r => Convert.ToInt32(r[Cols.FiscalYearId]) == _currentYearId);
                    if (curRow != null)
                    {
                        DateTime currentStart = Convert.ToDateTime(curRow[Cols.StartDate]).Date;
                        previousValid = fyTable.AsEnumerable().Any(r =>
                            Convert.ToDateTime(r[Cols.StartDate]).Date < currentStart);
                    }
                }

                // Clearing the id here also skips the resolution of the previous as-of date below.
                if (!previousValid)
                    _previousYearId = null;
                // Reset on every load, so a date from an earlier run is never reused.
                _previousAsOfDate = null;
                // The service maps the current as-of date onto a comparable date inside the
                // previous year.
                if (_previousYearId.HasValue)
                    _previousAsOfDate = _incomeService.ResolveComparablePreviousAsOfDate(_previousYearId.Value, _currentAsOfDate);

                // The fetch and the reconciliation run on the thread pool. A token cancelled
                // before the task starts makes the await throw OperationCanceledException.
                var tableToLoad = await Task.Run(() =>
                {
                    // Checked again inside the task, in case cancellation arrived between
                    // scheduling and start.
                    ct.ThrowIfCancellationRequested();

                    DataTable table = _incomeService.GetIncomeStatementComparison(
                        _currentYearId,
                        _previousYearId,
                        _currentAsOfDate,
                        _previousAsOfDate,
                        _selectedCenterId,
                        hideZero,
                        _isComprehensiveMode);

                    // Reconciliation runs on the fetched table before it is bound, with the same
                    // year, as-of date and cost-center scope as the query.
                    ReconcileWithGeneralLedger(FinancialStatementKind.IncomeStatement, table, new ReconciliationScope
                    {
                        FiscalYearId = _currentYearId,
                        AsOf = _currentAsOfDate,
                        CostCenterId = _selectedCenterId
                    }, ct);

                    return table;
                }, ct);

                // The new table replaces the previous result only after the background work
                // completes without throwing.
                _dataSource = tableToLoad;

                // An empty or null result clears the grid, its columns and `_dataSource`. Print
                // and export then report that there is no data.
                if (_dataSource == null || _dataSource.Rows.Count == 0)
                {
                    GcMain.DataSource = null;
                    GvMain.Columns.Clear();
                    _dataSource = null;

                    UpdateHeaderInfo();

                    MessageBox.Show(Msg.NoDataForComparison, Msg.InformationTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Columns removed by an earlier empty result are rebuilt before binding.
                if (GvMain.Columns.Count == 0)
                    ConfigureGridStructure();
                GcMain.DataSource = _dataSource;
                // Captions are set after binding, because the previous-period caption reads
                // `_dataSource`.
                UpdateColumnsInfo();

                UpdateHeaderInfo();
            }
            catch (OperationCanceledException)
            {
                // التحميل أُلغي - حالة طبيعية
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    operationName: "RptComprehensiveIncomeComparison",
                    sourceForm: MelroliaFormNames.FrmMenu,
                    handlingAction: "LoadReportAsync");

                MessageBox.Show(Msg.LoadReportError, Msg.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block closes the overlay and turns the controls and the reload flag
                // back on for every outcome, including cancellation.
                if (overlay != null)
                    SplashScreenManager.CloseOverlayForm(overlay);

                // The flag is cleared before the controls are re-enabled, so a change made
                // straight afterwards can start a new load.
                _isLoading = false;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Replaces the amount headers with actual dates. The current column shows the as-of date,
        /// and the previous column shows the table's PreviousAsOfDate when present or the generic
        /// label when not.
        /// </summary>
        private void UpdateColumnsInfo()
        {
            if (GvMain.Columns[Cols.CurrentAmount] != null)
                GvMain.Columns[Cols.CurrentAmount].Caption =
                    _currentAsOfDate.ToString(Formats.Date, CultureInfo.InvariantCulture);

            if (GvMain.Columns[Cols.PreviousAmount] != null)
            {
                // PreviousAsOfDate is read from the returned table's ExtendedProperties, not from
                // `_previousAsOfDate`.
                if (_dataSource != null && _dataSource.ExtendedProperties.Contains("PreviousAsOfDate"))
                {
                    GvMain.Columns[Cols.PreviousAmount].Caption =
                        Convert.ToDateTime(_dataSource.ExtendedProperties["PreviousAsOfDate"]).ToString(Formats.Date, CultureInfo.InvariantCulture);
                }
                else
                {
                    GvMain.Columns[Cols.PreviousAmount].Caption = Columns.PreviousPeriod;
                }
            }
        }

        /// <summary>
        /// Sets the window title from the mode and passes the info label, the loaded table and the
        /// info text to the shared validation status helper.
        /// </summary>
        private void UpdateHeaderInfo()
        {
            Text = _isComprehensiveMode
                ? ReportDisplayTexts.IncomeComprehensive
                : ReportDisplayTexts.IncomeSummary;

            // `_dataSource` may be null here, after an empty result.
            AccountingValidationUiHelper.ApplyStatus(
                LblReportInfo,
                _dataSource,
                BuildReportInfoText());
        }

        /// <summary>
        /// Builds the one-line description. It joins the report label and fiscal-year start, the
        /// as-of date, the year name, an optional arrow with the previous date and year, and then
        /// the cost center or company total.
        /// </summary>
        private string BuildReportInfoText()
        {
            string fiscalYearName = Strings.NotAvailable;

            DataTable fiscalYearsTable = CboCurrentYear.Properties.DataSource as DataTable;

            if (fiscalYearsTable != null)
            {
                DataRow selected = fiscalYearsTable.AsEnumerable()
                    .FirstOrDefault(r => Convert.ToInt32(r[Cols.FiscalYearId]) == _currentYearId);

                if (selected != null)
                {
                    fiscalYearName = Convert.ToString(selected[Cols.YearName]) ?? Strings.NotAvailable;
                }
            }

            // The start date comes from the service, not from the lookup table's StartDate column.
            DateTime fyStart = _incomeService.GetFiscalYearStartDate(_currentYearId);

            string previousPeriod = Strings.NotAvailable;
            // The previous-period part appears only when the table carries PreviousAsOfDate.
            // Otherwise it stays Strings.NotAvailable.
            if (_dataSource != null && _dataSource.ExtendedProperties.Contains("PreviousAsOfDate"))
            {
                DateTime prevAsOfDeclared = Convert.ToDateTime(_dataSource.ExtendedProperties["PreviousAsOfDate"]).Date;
                string prevYearLabel = Strings.PreviousFiscalYearGeneric;
                if (_previousYearId.HasValue)
                {
                    DataTable fy = CboCurrentYear.Properties.DataSource as DataTable;
                    DataRow prevRow = fy?.AsEnumerable()
                        .FirstOrDefault(r => Convert.ToInt32(r[Cols.FiscalYearId]) == _previousYearId.Value);
                    if (prevRow != null)
                        prevYearLabel = Convert.ToString(prevRow[Cols.YearName]) ?? prevYearLabel;
                }
                // The previous year's name is looked up in CboCurrentYear's table, which holds the
                // same rows as the previous-year lookup's copy.
                previousPeriod = Strings.Arrow + MelroliaFormats.FormatDate(prevAsOfDeclared) + UiStrings.PayTypeSeparator() + prevYearLabel;
            }

            // Center id 0, the company total, and any negative id both show
            // SectionNames.CompanyTotal instead of a named center.
            string centerInfo = _selectedCenterId > 0
                ? Strings.CostCenter + _selectedCenterName
                : SectionNames.CompanyTotal;

            // The values are joined in a fixed order. The report builder receives this text for
            // analytical output.
            return Strings.Report + MelroliaFormats.FormatDate(fyStart) +
                   Strings.ReportAsOf + MelroliaFormats.FormatDate(_currentAsOfDate) + UiStrings.PayTypeSeparator() +
                   fiscalYearName + previousPeriod + centerInfo;
        }

        /// <summary>
        /// Turns all user inputs on or off together. The print and export buttons are included, so
        /// none can act on a half-loaded table.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            CboCurrentYear.Enabled = enabled;
            CboPreviousYear.Enabled = enabled;
            TxtAsOfDate.Enabled = enabled;
            RdoReportType.Enabled = enabled;
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            BtnExport.Enabled = enabled;
            BtnExportPdf.Enabled = enabled;
            ChkHideZeroRows.Enabled = enabled;
            LkpCostCenters.Enabled = enabled;
        }

        /// <summary>
        /// Opens a print preview of the loaded table in the template the user picks. Failures are
        /// logged under the printing category.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            // Printing needs a non-empty loaded table.
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show(Msg.NoDataToPrint, Msg.InformationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // A result of 0, which matches neither template value, ends the action without
                // output.
                var template = AskPrintTemplate();
                if (template == 0)
                    return;

                // The report is disposed once Preview returns.
                using (var report = CreateReport(template))
                {
                    MelroliaReportLaunch.Preview(report, DocNo.IncomeStatement);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Printing,
                    operationName: "RptComprehensiveIncomeComparison",
                    sourceForm: MelroliaFormNames.FrmMenu,
                    handlingAction: "BtnPrint_Click");

                MessageBox.Show(Msg.PrintError, Msg.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lets the user pick an export format. PDF goes through the report path, and other formats
        /// export the on-screen grid through ClsMain.
        /// </summary>
        private async void BtnExport_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show(Msg.NoDataToExport, Msg.InformationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Export stops if the print-center check fails.
                if (!MelroliaPrintCenterService.EnsureCanExport(this))
                    return;

                // The dialog text comes from the official-gate block reason worked out for the
                // loaded table.
                var options = new MelroliaExportOptions
                {
                    Formats = MelroliaExportFormats.Grid,
                    Text = MelroliaPrintChoiceText.ForOfficialGate(FinancialStatementOfficialGate.BlockReason(_dataSource))
                };

                var choice = MelroliaPrintChoiceDialog.AskExport(
                    this,
                    MelroliaPrintTemplate.Official,
                    null,
                    Text,
                    options);

                if (choice.IsCancelled)
                    return;

                // Only PDF uses the chosen template. Other formats export the grid exactly as it
                // is shown, including the formatted display text.
                if (choice.Format == MelroliaExportFormat.Pdf)
                    await ExportToPdfAsync(choice.TemplateAs<ReportTemplate2>());
                else
                    ClsMain.Instance.ExportToExel(
                        Text,
                        GcMain,
                        this,
                        format: choice.Format);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    operationName: "RptComprehensiveIncomeComparison",
                    sourceForm: MelroliaFormNames.FrmMenu,
                    handlingAction: "BtnExport_Click");

                MessageBox.Show(Msg.ExportReportError, Msg.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Exports to PDF after the user picks a template. A result of 0 means the user made no
        /// choice.
        /// </summary>
        private async void BtnExportPdf_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show(Msg.NoDataToExport, Msg.InformationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var template = AskPrintTemplate();
                if (template == 0)
                    return;

                await ExportToPdfAsync(template);
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(
                    ex,
                    Msg.PdfExportFailed,
                    MelroliaFormNames.FrmMenu);
            }
        }

        /// <summary>
        /// Asks for a file path, then builds and writes the PDF on a background task while an
        /// overlay covers the grid. A cancelled save dialog returns before the overlay exists.
        /// </summary>
        private async Task ExportToPdfAsync(ReportTemplate2 template)
        {
            try
            {
                using (var saveDialog = new SaveFileDialog())
                {
                    saveDialog.Filter = Msg.PdfFileFilter;
                    saveDialog.Title = Msg.SavePdfTitle;
                    string reportName = _isComprehensiveMode ? ReportDisplayTexts.IncomeComprehensive : ReportDisplayTexts.IncomeSummary;
                    string templateName = template == ReportTemplate2.Official
                        ? ReportDisplayTexts.Official
                        : ReportDisplayTexts.Analytical;
                    // The default file name joins the statement name, the template name and the
                    // current time, using Formats.ReportFileName.
                    saveDialog.FileName = string.Format(Formats.ReportFileName, reportName, templateName, DateTime.Now);

                    if (saveDialog.ShowDialog() != DialogResult.OK)
                        return;

                    // The overlay is stored in a field so that the finally block can close it even
                    // when the export throws.
                    _overlay = SplashScreenManager.ShowOverlayForm(GcMain);
                    var exportFile = saveDialog.FileName;
                    // Report building and writing both run off the UI thread. The path is captured
                    // in a local for the lambda.
                    await Task.Run(() => ExportToPdf(exportFile, template));

                    MessageBox.Show(Msg.PdfCreatedSuccessfully, Msg.SuccessTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Printing,
                    operationName: "RptComprehensiveIncomeComparison",
                    sourceForm: MelroliaFormNames.FrmMenu,
                    handlingAction: "BtnExportPdf_Click");

                MessageBox.Show(Msg.PdfCreationError, Msg.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Closes and clears the overlay for every outcome. It is still null when the
                // dialog was cancelled.
                if (_overlay != null)
                    SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
            }
        }

        /// <summary>
        /// Checks the loaded statement against the general ledger through
        /// FinancialStatementsCrossCheckService. It opens and disposes its own DatabaseAccess for
        /// each call and passes the cancellation token on.
        /// </summary>
        private static void ReconcileWithGeneralLedger(FinancialStatementKind kind, DataTable table, ReconciliationScope scope, CancellationToken ct)
        {
            // Null or empty tables are not reconciled.
            if (table == null || table.Rows.Count == 0) return;

            using (var db = new DatabaseAccess())
            {
                var svc = new FinancialStatementsCrossCheckService(db);
                svc.ReconcileStatement(kind, table, scope, ct);
            }
        }

        /// <summary>
        /// Shows the template chooser with Official preselected. The gate text explains any block
        /// on the official template for the current table.
        /// </summary>
        private ReportTemplate2 AskPrintTemplate()
        {
            return MelroliaPrintChoiceDialog.AskTemplate<ReportTemplate2>(
                this,
                ReportTemplate2.Official,
                null,
                null,
                MelroliaPrintChoiceText.ForOfficialGate(FinancialStatementOfficialGate.BlockReason(_dataSource)));
        }

        /// <summary>
        /// Builds the report for the template, applies the output guards for the income-statement
        /// document, and writes it to the given path.
        /// </summary>
        private void ExportToPdf(string filePath, ReportTemplate2 template)
        {
            using (var report = CreateReport(template))
            {
                // The guards are applied before ExportToPdf, so the saved file carries them.
                MelroliaPrintCenterService.ApplyOutputGuards(report, DocNo.IncomeStatement);
                report.ExportToPdf(filePath);
            }
        }

        /// <summary>
        /// Builds the printable report from the loaded table. The period titles are taken from the
        /// grid headers, and the header text depends on the template.
        /// </summary>
        private XtraReport CreateReport(ReportTemplate2 template)
        {
            // The form's enum value (1 or 2) is converted to the shared StatementPrintTemplate.
            StatementPrintTemplate reportTemplate = StatementPrintRequest.FromFormTemplate((int)template);

            // Official output gets only the period line. Analytical output gets only the full info
            // text. The other one is passed as null.
            bool isOfficial = reportTemplate == StatementPrintTemplate.Official;

            string currentPeriodTitle = GetCurrentPeriodTitle();
            string previousPeriodTitle = GetPreviousPeriodTitle();

            return IncomeStatementReportBuilder.Build(
                _dataSource,
                new IncomeStatementPrintRequest(
                    reportTemplate,
                    _isComprehensiveMode,
                    isOfficial ? null : BuildReportInfoText(),
                    isOfficial ? GetPeriodText() : null,
                    currentPeriodTitle,
                    previousPeriodTitle,
                    global::App.AppSettings2.Default.ComName));
        }

        /// <summary>
        /// Uses the grid's current-amount caption when set. Otherwise it uses the as-of date, or
        /// the editor date if no load has run yet.
        /// </summary>
        private string GetCurrentPeriodTitle()
        {
            if (GvMain?.Columns[Cols.CurrentAmount] != null &&
                !string.IsNullOrWhiteSpace(GvMain.Columns[Cols.CurrentAmount].Caption))
            {
                return GvMain.Columns[Cols.CurrentAmount].Caption;
            }

            // DateTime.MinValue marks that no load has set `_currentAsOfDate`.
            return _currentAsOfDate != DateTime.MinValue
                ? _currentAsOfDate.ToString(Formats.Date, CultureInfo.InvariantCulture)
                : TxtAsOfDate.DateTime.ToString(Formats.Date, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes the first previous-period title available: the grid caption, then the table's
        /// PreviousAsOfDate, then the previous year's end date, then the generic label.
        /// </summary>
        private string GetPreviousPeriodTitle()
        {
            if (GvMain?.Columns[Cols.PreviousAmount] != null &&
                !string.IsNullOrWhiteSpace(GvMain.Columns[Cols.PreviousAmount].Caption))
            {
                return GvMain.Columns[Cols.PreviousAmount].Caption;
            }

            // Reached only when the grid has no such column or its caption is blank.
            if (_dataSource != null && _dataSource.ExtendedProperties.Contains("PreviousAsOfDate"))
            {
                DateTime prevAsOf = Convert.ToDateTime(_dataSource.ExtendedProperties["PreviousAsOfDate"]);
                return prevAsOf.ToString(Formats.Date, CultureInfo.InvariantCulture);
            }

            // Uses the previous fiscal year's end date when the table does not declare one.
            if (_previousYearId.HasValue)
            {
                DateTime? prevEndDate = _incomeService.GetFiscalYearEndDate(_previousYearId.Value);
                if (prevEndDate.HasValue)
                    return prevEndDate.Value.ToString(Formats.Date, CultureInfo.InvariantCulture);
            }

            // With no previous year at all, the printed column keeps the generic previous-period
            // label.
            return Columns.PreviousPeriod;
        }

        /// <summary>
        /// Builds the official period line. It reads "generated on" when the as-of date is the
        /// fiscal year's last day, and otherwise gives the range from the year start to the as-of
        /// date.
        /// </summary>
        private string GetPeriodText()
        {
            DateTime fyStart = _incomeService.GetFiscalYearStartDate(_currentYearId).Date;
            DateTime? fyEnd = _incomeService.GetFiscalYearEndDate(_currentYearId);

            // Only the date parts are compared. If the service returns no end date, the range form
            // is used.
            if (fyEnd.HasValue && _currentAsOfDate.Date == fyEnd.Value.Date)
            {
                return Prints.GeneratedOn + MelroliaFormats.FormatDate(_currentAsOfDate);
            }

            return Prints.FromTo + MelroliaFormats.FormatDate(fyStart) + Strings.Arrow + MelroliaFormats.FormatDate(_currentAsOfDate);
        }

        /// <summary>
        /// Rebuilds the grid columns and handlers from scratch. It runs at init and again after an
        /// empty result has cleared the columns.
        /// </summary>
        private void ConfigureGridStructure()
        {
            GridView view = GvMain;

            view.BeginUpdate();

            // Detaching first means repeated rebuilds never attach the same handler twice.
            view.CustomColumnDisplayText -= GvMain_CustomColumnDisplayText;
            view.RowStyle -= GvMain_RowStyle;
            view.CustomDrawCell -= GvMain_CustomDrawCell;
            view.MouseMove -= GvMain_MouseMove;
            view.RowCellClick -= GvMain_RowCellClick;

            view.Columns.Clear();

            view.OptionsView.ShowGroupPanel = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = false;
            view.OptionsView.RowAutoHeight = true;
            view.OptionsView.ShowIndicator = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            // The grid uses right-to-left layout, to match the form.
            GcMain.RightToLeft = System.Windows.Forms.RightToLeft.Yes;

            // The disclosure column shows a button whose click opens the focused row's detail.
            GridColumn colLink = view.Columns.AddVisible(Cols.DisclosureLink, string.Empty);
            colLink.Width = 45;
            colLink.VisibleIndex = 0;
            colLink.Caption = Columns.Disclosure;
            colLink.OptionsColumn.AllowEdit = true;
            colLink.OptionsColumn.FixedWidth = true;
            colLink.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;

            // HideTextEditor shows only the glyph button, with no text box in the cell.
            RepositoryItemButtonEdit repositoryItemButtonEdit =
                new RepositoryItemButtonEdit
                {
                    TextEditStyle = TextEditStyles.HideTextEditor
                };

            repositoryItemButtonEdit.Buttons.Clear();
            repositoryItemButtonEdit.Buttons.Add(
                new EditorButton(ButtonPredefines.Glyph)
                {
                    ImageOptions = { Image = global::App.ImageResources.show_16x16 }
                });

            // A new repository item and click handler are created on each rebuild and registered
            // with GcMain.
            repositoryItemButtonEdit.ButtonClick += repositoryItemButtonEdit1_ButtonClick;
            GcMain.RepositoryItems.Add(repositoryItemButtonEdit);
            colLink.ColumnEdit = repositoryItemButtonEdit;

            GridColumn colRootCode = view.Columns.AddVisible(Cols.RootCode, Columns.IncomeItem);
            colRootCode.Width = 100;
            colRootCode.VisibleIndex = 2;
            colRootCode.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;

            GridColumn colAccountName = view.Columns.AddVisible(Cols.AccountName, Columns.Statement);
            colAccountName.Width = 420;
            colAccountName.VisibleIndex = 3;
            colAccountName.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;

            GridColumn colCurrent = view.Columns.AddVisible(Cols.CurrentAmount, Columns.CurrentPeriod);
            colCurrent.Width = 140;
            colCurrent.VisibleIndex = 4;
            colCurrent.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCurrent.DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
            colCurrent.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;

            GridColumn colPrevious = view.Columns.AddVisible(Cols.PreviousAmount, Columns.PreviousPeriod);
            colPrevious.Width = 140;
            colPrevious.VisibleIndex = 5;
            colPrevious.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colPrevious.DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
            colPrevious.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;

            GridColumn colAmount = view.Columns.AddVisible(Cols.AmountValue, Columns.Difference);
            colAmount.Width = 130;
            colAmount.VisibleIndex = 6;
            colAmount.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colAmount.DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
            colAmount.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;

            GridColumn colPercentage = view.Columns.AddVisible(Cols.AmountPercentage, Columns.ChangePercent);
            colPercentage.Width = 115;
            colPercentage.VisibleIndex = 7;
            colPercentage.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colPercentage.DisplayFormat.FormatString = Formats.Percentage;
            colPercentage.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;

            // These hidden fields stay bound so that the style, hover and drill-down handlers can
            // read them per row.
            view.Columns.AddField(Cols.AccountCode).Visible = false;
            view.Columns.AddField(Cols.AccountId).Visible = false;
            view.Columns.AddField(Cols.IsGroup).Visible = false;
            view.Columns.AddField(Cols.IsTotal).Visible = false;
            view.Columns.AddField(Cols.ItemType).Visible = false;

            // The display-text and row-style handlers are attached before the layout helper runs,
            // and the draw, hover and click handlers after it.
            view.CustomColumnDisplayText += GvMain_CustomColumnDisplayText;
            view.RowStyle += GvMain_RowStyle;

            // ArabicReportLayoutHelper.ApplyGridLayout is called here and again after the
            // remaining handlers are attached.
            RalveDor.Classes.ArabicReportLayoutHelper.ApplyGridLayout(view);

            view.CustomDrawCell += GvMain_CustomDrawCell;
            view.MouseMove += GvMain_MouseMove;
            view.RowCellClick += GvMain_RowCellClick;

            RalveDor.Classes.ArabicReportLayoutHelper.ApplyGridLayout(view);

            view.EndUpdate();
        }

        /// <summary>
        /// Formats the amount and percent columns as accounting text. Nulls and zeros show blank,
        /// negatives show in parentheses with their absolute value, and other columns keep their
        /// default text.
        /// </summary>
        private void GvMain_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            // Null and DBNull cells are blanked in every column, not only the numeric ones.
            if (e.Value == null || e.Value == DBNull.Value)
            {
                e.DisplayText = string.Empty;
                return;
            }

            // Only the four numeric fields are reformatted. Values that do not parse as decimal
            // keep their default text.
            if (new[] { Cols.CurrentAmount, Cols.PreviousAmount, Cols.AmountValue, Cols.AmountPercentage }.Contains(e.Column.FieldName))
            {
                if (decimal.TryParse(e.Value.ToString(), out decimal value))
                {
                    // A zero amount or percentage is shown as blank, for example a line with no
                    // previous-year value.
                    if (value == 0)
                    {
                        e.DisplayText = string.Empty;
                        return;
                    }

                    // Percentages use the percent formats. For example, -12.5 becomes
                    // Formats.ParenthesesPercent applied to 12.5.
                    if (e.Column.FieldName == Cols.AmountPercentage)
                    {
                        e.DisplayText = value < 0
                            ? string.Format(Formats.ParenthesesPercent, Math.Abs(value))
                            : string.Format(Formats.PercentValue, value);
                    }
                    else
                    {
                        e.DisplayText = value < 0
                            ? string.Format(Formats.ParenthesesV12, Math.Abs(value))
                            : string.Format(Formats.UnsignedV12, value);
                    }
                }
            }
        }

        /// <summary>
        /// Styles summary rows. Totals, gross profit and net result get bold navy on light blue,
        /// and group and intermediate header rows get bold black on a paler blue.
        /// </summary>
        private void GvMain_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Negative handles are non-data rows and are skipped.
            if (e.RowHandle < 0)
                return;

            GridView view = sender as GridView;
            if (view == null)
                return;

            string itemType = Convert.ToString(
                view.GetRowCellValue(e.RowHandle, Cols.ItemType)
            ) ?? string.Empty;

            bool isGroup =
                view.GetRowCellValue(e.RowHandle, Cols.IsGroup) != DBNull.Value &&
                Convert.ToBoolean(view.GetRowCellValue(e.RowHandle, Cols.IsGroup));

            bool isTotal =
                view.GetRowCellValue(e.RowHandle, Cols.IsTotal) != DBNull.Value &&
                Convert.ToBoolean(view.GetRowCellValue(e.RowHandle, Cols.IsTotal));

            // The total checks come first, so a row flagged as both total and group gets the total
            // style.
            if (isTotal || itemType == ItemTypes.GrossProfit || itemType == ItemTypes.NetResult)
            {
                e.Appearance.Font = new System.Drawing.Font(Fonts.Primary, 9.5F, FontStyle.Bold);
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(225, 235, 248);
                e.Appearance.ForeColor = System.Drawing.Color.Navy;
                // HighPriority lets this style override the grid's selection and focus appearance.
                e.HighPriority = true;
            }
            else if (isGroup || itemType == ItemTypes.IntermediateHeader)
            {
                e.Appearance.Font = new System.Drawing.Font(Fonts.Primary, 9.5F, FontStyle.Bold);
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(240, 246, 252);
                e.Appearance.ForeColor = System.Drawing.Color.Black;
                e.HighPriority = true;
            }
        }

        /// <summary>
        /// Makes the item-name cell navy and bold on total, gross-profit and net-result rows. It
        /// acts only on the Cols.ItemName column.
        /// </summary>
        private void GvMain_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
        {
            if (e.RowHandle < 0)
                return;

            // Cells in every other column are left as they are.
            if (e.Column.FieldName == Cols.ItemName)
            {
                GridView view = sender as GridView;
                string itemType = Convert.ToString(view.GetRowCellValue(e.RowHandle, Cols.ItemType)) ?? string.Empty;

                bool isTotal =
                    view.GetRowCellValue(e.RowHandle, Cols.IsTotal) != DBNull.Value &&
                    Convert.ToBoolean(view.GetRowCellValue(e.RowHandle, Cols.IsTotal));

                if (isTotal || itemType == ItemTypes.GrossProfit || itemType == ItemTypes.NetResult)
                {
                    e.Appearance.ForeColor = System.Drawing.Color.Navy;
                    e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Shows a hand cursor over the link or statement-name cell of any line the service says
        /// can be opened, and the default cursor everywhere else.
        /// </summary>
        private void GvMain_MouseMove(object sender, MouseEventArgs e)
        {
            GridView view = sender as GridView;
            if (view == null)
                return;

            // Hit testing uses the mouse position in view coordinates.
            GridHitInfo hit = view.CalcHitInfo(e.Location);

            if (hit.InRowCell && hit.RowHandle >= 0)
            {
                string sourceCode = Convert.ToString(view.GetRowCellValue(hit.RowHandle, Cols.AccountCode)) ?? string.Empty;
                string rootCode = Convert.ToString(view.GetRowCellValue(hit.RowHandle, Cols.RootCode)) ?? string.Empty;
                string itemType = Convert.ToString(view.GetRowCellValue(hit.RowHandle, Cols.ItemType)) ?? string.Empty;

                // Only the disclosure and account-name columns signal that a row can be opened.
                if (hit.Column?.FieldName == Cols.DisclosureLink || hit.Column?.FieldName == Cols.AccountName)
                {
                    if (_incomeService.CanOpenLine(sourceCode, rootCode, itemType))
                    {
                        view.GridControl.Cursor = Cursors.Hand;
                        return;
                    }
                }
            }

            // Reached for headers, empty space, other columns and lines that cannot be opened.
            view.GridControl.Cursor = Cursors.Default;
        }

        /// <summary>
        /// The glyph button opens the focused row, not a row taken from the event arguments.
        /// </summary>
        private void repositoryItemButtonEdit1_ButtonClick(
            object sender,
            DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            OpenDetail(GvMain.FocusedRowHandle);
        }

        /// <summary>
        /// A double-click on a data row opens its disclosure. Single clicks do nothing.
        /// </summary>
        private void GvMain_RowCellClick(object sender, RowCellClickEventArgs e)
        {
            if (e.RowHandle < 0)
                return;

            // Clicks equal to 2 means a double-click.
            if (e.Clicks == 2)
            {
                OpenDetail(e.RowHandle);
            }
        }

        /// <summary>
        /// True when the table's Layout property equals the stacked-layout key, ignoring case. A
        /// missing property or a null table gives false.
        /// </summary>
        private static bool IsStackedComparison(DataTable table)
        {
            return table != null &&
                   table.ExtendedProperties.Contains(ComparisonKeys.Layout) &&
                   string.Equals(
                       Convert.ToString(table.ExtendedProperties[ComparisonKeys.Layout]),
                       ComparisonKeys.StackedLayout,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the date part of the table's PreviousAsOfDate, or null when the property is
        /// missing, null or DBNull.
        /// </summary>
        private static DateTime? GetStackedPreviousAsOfDate(DataTable table)
        {
            if (table == null || !table.ExtendedProperties.Contains("PreviousAsOfDate"))
                return null;

            object value = table.ExtendedProperties["PreviousAsOfDate"];
            if (value == null || value == DBNull.Value)
                return null;

            return Convert.ToDateTime(value).Date;
        }

        /// <summary>
        /// Opens the disclosure for a grid row once the service allows the line and its root code
        /// parses as an integer. Errors are logged and shown.
        /// </summary>
        private void OpenDetail(int rowHandle)
        {
            if (rowHandle < 0)
                return;

            try
            {
                // These values come from the hidden fields added in ConfigureGridStructure.
                string sourceCode = Convert.ToString(GvMain.GetRowCellValue(rowHandle, Cols.AccountCode)) ?? string.Empty;
                string rootCode = Convert.ToString(GvMain.GetRowCellValue(rowHandle, Cols.RootCode)) ?? string.Empty;
                string itemType = Convert.ToString(GvMain.GetRowCellValue(rowHandle, Cols.ItemType)) ?? string.Empty;
                string accountName = Convert.ToString(GvMain.GetRowCellValue(rowHandle, Cols.AccountName)) ?? string.Empty;

                if (!_incomeService.CanOpenLine(sourceCode, rootCode, itemType))
                    return;

                // A root code that is not numeric, such as an empty string on a total row, ends
                // silently.
                if (!int.TryParse(rootCode, out int rootNo))
                    return;

                OpenRootDisclosure(rootNo, accountName, isIncomeStatement: true);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    operationName: "RptComprehensiveIncomeComparison",
                    sourceForm: MelroliaFormNames.FrmMenu,
                    handlingAction: "OpenDetail");

                MessageBox.Show(Msg.OpenDetailError, Msg.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens or reuses the disclosure-comparison form for one root code. Inside an MDI parent,
        /// a child with the same tag is brought forward instead of opening a duplicate.
        /// </summary>
        private void OpenRootDisclosure(int rootCode, string rootName, bool isIncomeStatement)
        {
            Form parentForm = MdiParent;
            // The tag is built from the root code and the statement flag, and it is how an open
            // disclosure form is found again.
            string tag = string.Format(Fmt.DisclosureScrollPositionFormat, rootCode, isIncomeStatement);

            if (parentForm != null)
            {
                // If a child with this tag exists, it is activated and not reloaded.
                foreach (Form child in parentForm.MdiChildren)
                {
                    if (Equals(child.Tag, tag))
                    {
                        child.BringToFront();
                        child.Activate();
                        return;
                    }
                }

                FrmRootDisclosuresComparison frmDisclosures = new FrmRootDisclosuresComparison
                {
                    MdiParent = parentForm,
                    Tag = tag
                };

                frmDisclosures.Show();
                frmDisclosures.BringToFront();
                frmDisclosures.Activate();

                // BeginInvoke queues the load behind Show, so it runs after the new form is
                // displayed.
                frmDisclosures.BeginInvoke(new Action(() =>
                {
                    bool isStacked = IsStackedComparison(_dataSource);
                    frmDisclosures.LoadFromStatementContext(
                        rootCode,
                        isIncomeStatement,
                        _currentYearId,
                        _previousYearId,
                        _currentAsOfDate,
                        isStacked ? GetStackedPreviousAsOfDate(_dataSource) : _previousAsOfDate,
                        rootName,
                        0,
                        isStacked);
                }));

                return;
            }

            // Without an MDI parent, the form opens modally and is disposed when it closes.
            using (FrmRootDisclosuresComparison frmDisclosures = new FrmRootDisclosuresComparison())
            {
                // The modal form loads on Shown, with the same arguments as the MDI path.
                frmDisclosures.Shown += (sender, e) =>
                {
                    bool isStacked = IsStackedComparison(_dataSource);
                    frmDisclosures.LoadFromStatementContext(
                        rootCode,
                        isIncomeStatement,
                        _currentYearId,
                        _previousYearId,
                        _currentAsOfDate,
                        isStacked ? GetStackedPreviousAsOfDate(_dataSource) : _previousAsOfDate,
                        rootName,
                        0,
                        isStacked);
                };

                frmDisclosures.ShowDialog(this);
            }
        }

        /// <summary>
        /// Cancels any pending load token before the form closes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Instance fields initialize before each constructor body runs, so `xClsDb` and
        /// `xCostCenter` already exist when the constructors use them.
        /// </summary>
        private readonly CompanyInfo _companyInfo = new CompanyInfo();
        private readonly DatabaseAccess xClsDb = new DatabaseAccess();
        private readonly CostCenter xCostCenter = new CostCenter();
        /// <summary>
        /// Starts true, so lookup events raised during construction do not load.
        /// InitializeFormState sets it to false at the end.
        /// </summary>
        private bool _isInitializing = true;
        private string _selectedCenterName = SectionNames.CompanyTotal;
        /// <summary>
        /// Defaults to comprehensive. The radio handler and the mode-taking constructor change it,
        /// and the query, title, file names and reports all read it.
        /// </summary>
        private bool _isComprehensiveMode = true;

        /// <summary>
        /// Disposes the designer component container, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the filter row, the buttons, the info label and the grid, and arranges them in a
        /// right-to-left layout control. The radio items carry values 1 and 2.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new LayoutControl();
            LkpCostCenters = new GridLookUpEdit();
            gridView2 = new GridView();
            RdoReportType = new RadioGroup();
            LblReportInfo = new LabelControl();
            BtnExportPdf = new SimpleButton();
            BtnExport = new SimpleButton();
            BtnPrint = new SimpleButton();
            GcMain = new GridControl();
            GvMain = new GridView();
            TxtAsOfDate = new DateEdit();
            BtnLoad = new SimpleButton();
            CboCurrentYear = new GridLookUpEdit();
            gridLookUpEdit1View = new GridView();
            CboPreviousYear = new GridLookUpEdit();
            gridLookUpEdit2View = new GridView();
            ChkHideZeroRows = new CheckEdit();
            Root = new LayoutControlGroup();
            layoutControlGroup1 = new LayoutControlGroup();
            layoutControlItem1 = new LayoutControlItem();
            layoutControlItem2 = new LayoutControlItem();
            layoutControlItem3 = new LayoutControlItem();
            layoutControlItem8 = new LayoutControlItem();
            layoutControlItem10 = new LayoutControlItem();
            layoutControlItem4 = new LayoutControlItem();
            layoutControlItem5 = new LayoutControlItem();
            layoutControlItem6 = new LayoutControlItem();
            layoutControlItem7 = new LayoutControlItem();
            layoutControlItem12 = new LayoutControlItem();
            layoutControlItem11 = new LayoutControlItem();
            layoutControlItem9 = new LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(layoutControl1)).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(LkpCostCenters.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gridView2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(RdoReportType.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(GcMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(GvMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(TxtAsOfDate.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(TxtAsOfDate.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(CboCurrentYear.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gridLookUpEdit1View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(CboPreviousYear.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gridLookUpEdit2View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(ChkHideZeroRows.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem12)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem9)).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(LkpCostCenters);
            layoutControl1.Controls.Add(RdoReportType);
            layoutControl1.Controls.Add(LblReportInfo);
            layoutControl1.Controls.Add(BtnExportPdf);
            layoutControl1.Controls.Add(BtnExport);
            layoutControl1.Controls.Add(BtnPrint);
            layoutControl1.Controls.Add(GcMain);
            layoutControl1.Controls.Add(TxtAsOfDate);
            layoutControl1.Controls.Add(BtnLoad);
            layoutControl1.Controls.Add(CboCurrentYear);
            layoutControl1.Controls.Add(CboPreviousYear);
            layoutControl1.Controls.Add(ChkHideZeroRows);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(0, 0);
            layoutControl1.Name = ControlNames.LayoutControl1;
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(1300, 750);
            layoutControl1.TabIndex = 0;
            // 
            // LkpCostCenters
            // 
            LkpCostCenters.Location = new Point(315, 92);
            LkpCostCenters.Name = ControlNames.LkpCostCenters;
            LkpCostCenters.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LkpCostCenters.Properties.Appearance.Options.UseFont = true;
            LkpCostCenters.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            LkpCostCenters.Properties.NullText = string.Empty;
            LkpCostCenters.Properties.PopupSizeable = false;
            LkpCostCenters.Properties.PopupView = gridView2;
            LkpCostCenters.Size = new Size(132, 38);
            LkpCostCenters.StyleController = layoutControl1;
            LkpCostCenters.TabIndex = 25;
            // 
            // gridView2
            // 
            gridView2.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView2.Name = ControlNames.GridView2;
            gridView2.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView2.OptionsView.ShowGroupPanel = false;
            // 
            // RdoReportType
            // 
            RdoReportType.EditValue = 1;
            RdoReportType.Location = new Point(26, 48);
            RdoReportType.Name = ControlNames.RdoReportType;
            RdoReportType.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            RdoReportType.Properties.Appearance.Options.UseFont = true;
            RdoReportType.Properties.BorderStyle = BorderStyles.NoBorder;
            RdoReportType.Properties.Items.AddRange(new RadioGroupItem[] {
            new RadioGroupItem(1, ReportDisplayTexts.IncomeComprehensive),
            new RadioGroupItem(2, ReportDisplayTexts.IncomeSummary)});
            RdoReportType.Size = new Size(1248, 38);
            RdoReportType.StyleController = layoutControl1;
            RdoReportType.TabIndex = 21;
            // 
            // LblReportInfo
            // 
            LblReportInfo.Appearance.Font = new Font(Fonts.ReportInfo, 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            LblReportInfo.Appearance.ForeColor = Color.FromArgb(0, 0, 150);
            LblReportInfo.Appearance.Options.UseFont = true;
            LblReportInfo.Appearance.Options.UseForeColor = true;
            LblReportInfo.AutoSizeMode = LabelAutoSizeMode.None;
            LblReportInfo.Location = new Point(16, 182);
            LblReportInfo.Name = ControlNames.LblReportInfo;
            LblReportInfo.Size = new Size(1268, 21);
            LblReportInfo.StyleController = layoutControl1;
            LblReportInfo.TabIndex = 20;
            // 
            // BtnExportPdf
            // 
            BtnExportPdf.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            BtnExportPdf.Appearance.Options.UseFont = true;
            BtnExportPdf.Location = new Point(26, 136);
            BtnExportPdf.Name = ControlNames.BtnExportPdf;
            BtnExportPdf.Size = new Size(283, 30);
            BtnExportPdf.StyleController = layoutControl1;
            BtnExportPdf.TabIndex = 8;
            BtnExportPdf.Text = Captions.ExportPdf;
            // 
            // BtnExport
            // 
            BtnExport.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new Point(315, 136);
            BtnExport.Name = ControlNames.BtnExport;
            BtnExport.Size = new Size(400, 30);
            BtnExport.StyleController = layoutControl1;
            BtnExport.TabIndex = 7;
            BtnExport.Text = Captions.Export;
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new Point(721, 136);
            BtnPrint.Name = ControlNames.BtnPrint;
            BtnPrint.Size = new Size(264, 30);
            BtnPrint.StyleController = layoutControl1;
            BtnPrint.TabIndex = 6;
            BtnPrint.Text = Captions.Print;
            // 
            // GcMain
            // 
            GcMain.Location = new Point(16, 209);
            GcMain.MainView = GvMain;
            GcMain.Name = ControlNames.GcMain;
            GcMain.Size = new Size(1268, 525);
            GcMain.TabIndex = 5;
            GcMain.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            GvMain});
            // 
            // GvMain
            // 
            GvMain.Appearance.HeaderPanel.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            GvMain.Appearance.HeaderPanel.Options.UseFont = true;
            GvMain.Appearance.Row.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            GvMain.Appearance.Row.Options.UseFont = true;
            GvMain.GridControl = GcMain;
            GvMain.Name = ControlNames.GvMain;
            GvMain.OptionsBehavior.ReadOnly = true;
            GvMain.OptionsView.ShowGroupPanel = false;
            // 
            // TxtAsOfDate
            // 
            TxtAsOfDate.EditValue = null;
            TxtAsOfDate.Location = new Point(518, 92);
            TxtAsOfDate.Name = ControlNames.TxtAsOfDate;
            TxtAsOfDate.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            TxtAsOfDate.Properties.Appearance.Options.UseFont = true;
            TxtAsOfDate.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            TxtAsOfDate.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            TxtAsOfDate.Properties.MaskSettings.Set(Formats.MaskSettingName, Formats.DateMask);
            TxtAsOfDate.Size = new Size(145, 38);
            TxtAsOfDate.StyleController = layoutControl1;
            TxtAsOfDate.TabIndex = 4;
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new Point(991, 136);
            BtnLoad.Name = ControlNames.BtnLoad;
            BtnLoad.Size = new Size(283, 30);
            BtnLoad.StyleController = layoutControl1;
            BtnLoad.TabIndex = 3;
            BtnLoad.Text = Captions.Load;
            // 
            // CboCurrentYear
            // 
            CboCurrentYear.Location = new Point(991, 92);
            CboCurrentYear.Name = ControlNames.CboCurrentYear;
            CboCurrentYear.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            CboCurrentYear.Properties.Appearance.Options.UseFont = true;
            CboCurrentYear.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            CboCurrentYear.Properties.NullText = string.Empty;
            CboCurrentYear.Properties.PopupView = gridLookUpEdit1View;
            CboCurrentYear.Size = new Size(205, 38);
            CboCurrentYear.StyleController = layoutControl1;
            CboCurrentYear.TabIndex = 5;
            // 
            // gridLookUpEdit1View
            // 
            gridLookUpEdit1View.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridLookUpEdit1View.Name = ControlNames.GridLookUpEdit1View;
            gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // CboPreviousYear
            // 
            CboPreviousYear.Location = new Point(721, 92);
            CboPreviousYear.Name = ControlNames.CboPreviousYear;
            CboPreviousYear.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            CboPreviousYear.Properties.Appearance.Options.UseFont = true;
            CboPreviousYear.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            CboPreviousYear.Properties.NullText = string.Empty;
            CboPreviousYear.Properties.PopupView = gridLookUpEdit2View;
            CboPreviousYear.Size = new Size(191, 38);
            CboPreviousYear.StyleController = layoutControl1;
            CboPreviousYear.TabIndex = 6;
            // 
            // gridLookUpEdit2View
            // 
            gridLookUpEdit2View.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridLookUpEdit2View.Name = ControlNames.GridLookUpEdit2View;
            gridLookUpEdit2View.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit2View.OptionsView.ShowGroupPanel = false;
            // 
            // ChkHideZeroRows
            // 
            ChkHideZeroRows.Location = new Point(26, 92);
            ChkHideZeroRows.Name = ControlNames.ChkHideZeroRows;
            ChkHideZeroRows.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            ChkHideZeroRows.Properties.Appearance.Options.UseFont = true;
            ChkHideZeroRows.Properties.Caption = Captions.HideZeroRows;
            ChkHideZeroRows.Size = new Size(283, 27);
            ChkHideZeroRows.StyleController = layoutControl1;
            ChkHideZeroRows.TabIndex = 9;
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[] {
            layoutControlGroup1,
            layoutControlItem11,
            layoutControlItem9});
            Root.Name = ControlNames.Root;
            Root.Size = new Size(1300, 750);
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.AppearanceGroup.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup1.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup1.GroupStyle = GroupStyle.Title;
            layoutControlGroup1.Items.AddRange(new BaseLayoutItem[] {
            layoutControlItem1,
            layoutControlItem2,
            layoutControlItem3,
            layoutControlItem8,
            layoutControlItem10,
            layoutControlItem4,
            layoutControlItem5,
            layoutControlItem6,
            layoutControlItem7,
            layoutControlItem12});
            layoutControlGroup1.Location = new Point(0, 0);
            layoutControlGroup1.Name = ControlNames.LayoutControlGroup1;
            layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup1.Size = new Size(1274, 166);
            layoutControlGroup1.Text = Captions.ReportOptions;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = TxtAsOfDate;
            layoutControlItem1.Location = new Point(492, 44);
            layoutControlItem1.Name = ControlNames.LayoutControlItem1;
            layoutControlItem1.Size = new Size(203, 44);
            layoutControlItem1.Text = Captions.AsOfDate;
            layoutControlItem1.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem1.TextToControlDistance = 5;
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.Control = CboCurrentYear;
            layoutControlItem2.Location = new Point(965, 44);
            layoutControlItem2.Name = ControlNames.LayoutControlItem2;
            layoutControlItem2.Size = new Size(289, 44);
            layoutControlItem2.Text = Columns.CurrentPeriod;
            // 
            // layoutControlItem3
            // 
            layoutControlItem3.Control = CboPreviousYear;
            layoutControlItem3.Location = new Point(695, 44);
            layoutControlItem3.Name = ControlNames.LayoutControlItem3;
            layoutControlItem3.Size = new Size(270, 44);
            layoutControlItem3.Text = Columns.PreviousPeriod;
            layoutControlItem3.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem3.TextToControlDistance = 5;
            // 
            // layoutControlItem8
            // 
            layoutControlItem8.Control = ChkHideZeroRows;
            layoutControlItem8.Location = new Point(0, 44);
            layoutControlItem8.Name = ControlNames.LayoutControlItem8;
            layoutControlItem8.Size = new Size(289, 44);
            layoutControlItem8.TextSize = new Size(0, 0);
            layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem10
            // 
            layoutControlItem10.Control = RdoReportType;
            layoutControlItem10.Location = new Point(0, 0);
            layoutControlItem10.Name = ControlNames.LayoutControlItem10;
            layoutControlItem10.Size = new Size(1254, 44);
            layoutControlItem10.Text = Captions.ReportType;
            layoutControlItem10.TextVisible = false;
            layoutControlItem10.Visibility = LayoutVisibility.Never;
            // 
            // layoutControlItem4
            // 
            layoutControlItem4.Control = BtnLoad;
            layoutControlItem4.Location = new Point(965, 88);
            layoutControlItem4.Name = ControlNames.LayoutControlItem4;
            layoutControlItem4.Size = new Size(289, 36);
            layoutControlItem4.TextSize = new Size(0, 0);
            layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem5
            // 
            layoutControlItem5.Control = BtnPrint;
            layoutControlItem5.Location = new Point(695, 88);
            layoutControlItem5.Name = ControlNames.LayoutControlItem5;
            layoutControlItem5.Size = new Size(270, 36);
            layoutControlItem5.TextSize = new Size(0, 0);
            layoutControlItem5.TextVisible = false;
            // 
            // layoutControlItem6
            // 
            layoutControlItem6.Control = BtnExport;
            layoutControlItem6.Location = new Point(289, 88);
            layoutControlItem6.Name = ControlNames.LayoutControlItem6;
            layoutControlItem6.Size = new Size(406, 36);
            layoutControlItem6.TextSize = new Size(0, 0);
            layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            layoutControlItem7.Control = BtnExportPdf;
            layoutControlItem7.Location = new Point(0, 88);
            layoutControlItem7.Name = ControlNames.LayoutControlItem7;
            layoutControlItem7.Size = new Size(289, 36);
            layoutControlItem7.TextSize = new Size(0, 0);
            layoutControlItem7.TextVisible = false;
            // 
            // layoutControlItem12
            // 
            layoutControlItem12.Control = LkpCostCenters;
            layoutControlItem12.Location = new Point(289, 44);
            layoutControlItem12.Name = ControlNames.LayoutControlItem12;
            layoutControlItem12.Size = new Size(203, 44);
            layoutControlItem12.Text = Captions.CostCenter;
            layoutControlItem12.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem12.TextToControlDistance = 5;
            // 
            // layoutControlItem11
            // 
            layoutControlItem11.Control = GcMain;
            layoutControlItem11.Location = new Point(0, 193);
            layoutControlItem11.Name = ControlNames.LayoutControlItem11;
            layoutControlItem11.Size = new Size(1274, 531);
            layoutControlItem11.TextSize = new Size(0, 0);
            layoutControlItem11.TextVisible = false;
            // 
            // layoutControlItem9
            // 
            layoutControlItem9.Control = LblReportInfo;
            layoutControlItem9.Location = new Point(0, 166);
            layoutControlItem9.MaxSize = new Size(0, 27);
            layoutControlItem9.MinSize = new Size(20, 27);
            layoutControlItem9.Name = ControlNames.LayoutControlItem9;
            layoutControlItem9.Size = new Size(1274, 27);
            layoutControlItem9.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem9.TextVisible = false;
            // 
            // RptComprehensiveIncomeComparison
            // 
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1300, 750);
            Controls.Add(layoutControl1);
            FormBorderStyle = FormBorderStyle.None;
            Name = MelroliaFormNames.FrmMenu;
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = ReportDisplayTexts.IncomeComprehensive;
            ((System.ComponentModel.ISupportInitialize)(layoutControl1)).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(LkpCostCenters.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gridView2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(RdoReportType.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(GcMain)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(GvMain)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(TxtAsOfDate.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(TxtAsOfDate.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(CboCurrentYear.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gridLookUpEdit1View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(CboPreviousYear.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gridLookUpEdit2View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(ChkHideZeroRows.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem12)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(layoutControlItem9)).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Control fields assigned in InitializeComponent. The handlers and filters above reference
        /// them by these names.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private LabelControl LblReportInfo;
        private SimpleButton BtnExportPdf;
        private SimpleButton BtnExport;
        private SimpleButton BtnPrint;
        private GridControl GcMain;
        private GridView GvMain;
        private DateEdit TxtAsOfDate;
        private SimpleButton BtnLoad;
        private GridLookUpEdit CboCurrentYear;
        private GridView gridLookUpEdit1View;
        private GridLookUpEdit CboPreviousYear;
        private GridView gridLookUpEdit2View;
        private CheckEdit ChkHideZeroRows;
        private LayoutControlGroup layoutControlGroup1;
        private LayoutControlItem layoutControlItem1;
        private LayoutControlItem layoutControlItem2;
        private LayoutControlItem layoutControlItem3;
        private LayoutControlItem layoutControlItem4;
        private LayoutControlItem layoutControlItem5;
        private LayoutControlItem layoutControlItem6;
        private LayoutControlItem layoutControlItem7;
        private LayoutControlItem layoutControlItem8;
        private LayoutControlItem layoutControlItem9;
        private LayoutControlItem layoutControlItem11;
        private RadioGroup RdoReportType;
        private LayoutControlItem layoutControlItem10;
        private GridLookUpEdit LkpCostCenters;
        private GridView gridView2;
        private LayoutControlItem layoutControlItem12;
    }
}
