/*
 * Shows a cash flow statement for a chosen fiscal year and period beside a comparison year, and
 * lets the user print it or export it to PDF, CSV or Excel. The constructor fills the method
 * choices, the fiscal-year and cost-center lookups and the grid columns, and only then wires the
 * handlers. The load button and changes of method or hide-zero all lead to LoadDataAsync, which
 * queries and reconciles on a worker thread and keeps the result in _dataSource. Print and export
 * need a successful load first, because they read _dataSource and the year, dates, method and
 * center that load stored. Printed and PDF reports query the service again, while CSV and Excel
 * write the grid as shown.
 */
using DevExpress.Utils.Extensions;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Builders;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppReports.Accounts
{
    public partial class RptCashFlowComparison : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Passes its arguments straight to the shared package-report factory and touches none of
        /// the form's fields. It therefore does not depend on anything having been loaded into the
        /// grid.
        /// </summary>
        public XtraReport CreatePackageReport(int fiscalYearId, DateTime fromDate, DateTime toDate,
            int costCenterId, bool official, bool indirectMethod)
        {
            return FinancialStatementPackageReports.CreateCashFlowReport(fiscalYearId, fromDate, toDate,
                costCenterId, official, indirectMethod);
        }

        private readonly CompanyInfo _companyInfo = new CompanyInfo();
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Supplies the fiscal-year rows that LoadFiscalYears turns into the data for both year
        /// lookups.
        /// </summary>
        private readonly FiscalYear _fiscalYear;
        /// <summary>
        /// Built in the constructor from _db and the closing head kind. LoadDataAsync and
        /// ExportCashFlowPdf call it on worker threads, and the print path calls it on the UI
        /// thread.
        /// </summary>
        private readonly CashFlowStatementService _service;
        readonly RalveDor.Models.CostCenter xCostCenter = new RalveDor.Models.CostCenter();
        /// <summary>
        /// Is true only while InitializeScreen runs, so CboCurrentYear_EditValueChanged does not
        /// reset the date range during setup.
        /// </summary>
        private bool _isInitializingYear;
        /// <summary>
        /// Id 0 with the default name means every cost center; it matches the row LoadCostCenters
        /// puts at the top of the lookup.
        /// </summary>
        private int _selectedCenterId = 0;
        private string _selectedCenterName = "شامل";
        /// <summary>
        /// LkpCostCenters_EditValueChanged reads this flag. While it is true, a change of cost
        /// center only records the id and name and does not start a load.
        /// </summary>
        private bool _isInitializing = true;

        /// <summary>
        /// Starts as Direct, but InitializeScreen switches it to Indirect to match the radio item
        /// it selects.
        /// </summary>
        private CashFlowStatementService.CashFlowMethod _method = CashFlowStatementService.CashFlowMethod.Direct;
        private readonly int _closingRegHeadType = DaqiqRegHeadKinds.Closing;

        /// <summary>
        /// LoadDataAsync cancels and replaces it on each load, and OnFormClosing cancels it, so a
        /// worker that checks the token stops.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Shared by the Excel and PDF export paths; each closes it and sets it back to null in its
        /// finally block.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;

        /// <summary>
        /// Holds the last comparison table: null before any load, and possibly empty after a load
        /// that found nothing. Its ExtendedProperties carry the reconciliation flags and the
        /// PreviousFrom/PreviousTo range that the label, note and print gate read.
        /// </summary>
        private DataTable _dataSource;
        /// <summary>
        /// Guards against overlapping loads. LoadDataAsync returns at once while it is set, and the
        /// method and hide-zero handlers skip reloading.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// These four hold the parameters of the last load. Print, PDF export and the info label
        /// reuse them instead of reading the controls again.
        /// </summary>
        private int? _previousYearId;
        private int _currentYearId;
        private DateTime _fromDate;
        private DateTime _toDate;

        public RptCashFlowComparison()
        {
            InitializeComponent();
            // layoutControlItem7 holds BtnExportPdf, so that button is hidden. PDF export is then
            // reached through the format choice offered by the Excel button.
            layoutControlItem7.Visibility = LayoutVisibility.Never;
            _fiscalYear = new FiscalYear();
            // The service must exist before InitializeScreen wires handlers that can start a load.
            _service = new CashFlowStatementService(_db, _closingRegHeadType);
            InitializeScreen();
        }

        private void InitializeScreen()
        {
            // Raised before any year value is set and lowered only after all handlers are
            // attached.
            _isInitializingYear = true;

            // Sets a general default range before the years are loaded. Choosing a year later
            // applies that year's own range through ApplyDefaultPeriodForSelectedFiscalYear.
            MelroliaReportDateGuard.ApplyDefaultRange(TxtFromDate, TxtToDate);

            ChkHideZeroRows.Checked = true;

            // Replaces any designer items with two items, valued 1 and 2. The handlers go by
            // SelectedIndex, not by value: index 0 is Direct and index 1 is Indirect.
            RdoMethod.Properties.Items.Clear();
            RdoMethod.Properties.Items.Add(
                new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "طريقة التحويل (المباشر المقترن)"));
            RdoMethod.Properties.Items.Add(
                new DevExpress.XtraEditors.Controls.RadioGroupItem(2, "الطريقة غير المباشرة"));
            // Runs before SelectedIndexChanged is wired, so it starts no load, which is why
            // _method is set by hand on the next line to match.
            RdoMethod.SelectedIndex = 1;
            _method = CashFlowStatementService.CashFlowMethod.Indirect;

            // The years and cost centers are filled before their EditValueChanged reload handlers
            // are attached. Setting their initial values therefore starts no load, and no data
            // appears until the user acts.
            LoadFiscalYears();
            ConfigurePrimaryFinancialGrid();
            LoadCostCenters();

            // Every handler is attached only at this point, after all initial values are set, so
            // none of the setup assignments above triggers a query.
            BtnLoad.Click += BtnLoad_Click;
            BtnPrint.Click += BtnPrint_Click;
            BtnExportExcel.Click += BtnExportExcel_Click;
            BtnExportPdf.Click += BtnExportPdf_Click;
            RdoMethod.SelectedIndexChanged += RdoMethod_SelectedIndexChanged;
            ChkHideZeroRows.CheckedChanged += ChkHideZeroRows_CheckedChanged;
            CboCurrentYear.EditValueChanged += CboCurrentYear_EditValueChanged;
            _isInitializingYear = false;
        }

        /// <summary>
        /// Decides whether the loaded table may be used for official output. It returns false when
        /// nothing is loaded. A table without the balanced key counts as balanced; otherwise the
        /// stored flag decides. For example, with the key present and false, the method warns the
        /// user and returns false.
        /// </summary>
        private bool EnsureBalancedForPrimaryPrint()
        {
            if (_dataSource == null)
            {
                return false;
            }

            bool balanced = !_dataSource.ExtendedProperties.Contains(
                                FinancialStatementReconciliation.IsBalancedExtendedPropertyKey)
                            || Convert.ToBoolean(
                                _dataSource.ExtendedProperties[FinancialStatementReconciliation.IsBalancedExtendedPropertyKey]);
            if (balanced)
            {
                return true;
            }

            // A missing opening or closing key falls back to 0, so the message can still be built.
            decimal opening = _dataSource.ExtendedProperties.Contains(FinancialStatementReconciliation.OpeningCashExtendedPropertyKey)
                ? Convert.ToDecimal(_dataSource.ExtendedProperties[FinancialStatementReconciliation.OpeningCashExtendedPropertyKey])
                : 0m;
            decimal closing = _dataSource.ExtendedProperties.Contains(FinancialStatementReconciliation.ClosingCashExtendedPropertyKey)
                ? Convert.ToDecimal(_dataSource.ExtendedProperties[FinancialStatementReconciliation.ClosingCashExtendedPropertyKey])
                : 0m;
            string backendMessage = _dataSource.ExtendedProperties.Contains(FinancialStatementReconciliation.BalanceMessageExtendedPropertyKey)
                ? Convert.ToString(_dataSource.ExtendedProperties[FinancialStatementReconciliation.BalanceMessageExtendedPropertyKey]) ?? ""
                : "";
            // A message supplied by the reconciliation is used as it is. Only a blank or missing
            // one is replaced by a text built from the opening and closing cash.
            if (string.IsNullOrWhiteSpace(backendMessage))
            {
                backendMessage = $"فرق النقدي بين بداية {RalveDor.Classes.DaqiqMoneyPrint.FormatBase(Math.Abs(opening))} ونهاية {RalveDor.Classes.DaqiqMoneyPrint.FormatBase(closing)}";
            }
            MessageBox.Show(
                backendMessage + Environment.NewLine + Environment.NewLine +
                "لا يمكن اعتماد هذا التقرير للطباعة حتى يتم تصحيح القيود أو الحسابات الناقصة.",
                "تقرير غير متوازن",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Loads the cost-center rows, makes sure an "all" row with id 0 is first, binds the lookup
        /// and selects that row.
        /// </summary>
        private void LoadCostCenters()
        {
            xCostCenter.Data_Get_Lkp();
            // When the lookup table is null, nothing is inserted, and ConfigureComboBox still gets
            // the null table.
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // Checks for an existing id 0 so the all row is added only once, even if the
                // source already supplies one or this method runs again on the same table.
                bool hasAllOption = xCostCenter.Dt_Get_Lkp.AsEnumerable()
                    .Any(row => Convert.ToInt32(row["cost_center_id"]) == 0);

                if (!hasAllOption)
                {
                    DataRow allRow = xCostCenter.Dt_Get_Lkp.NewRow();
                    allRow["cost_center_id"] = 0;
                    allRow["cost_center_name"] = "شامل";
                    // The code column may be absent from the source, so it is filled only when it
                    // exists.
                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains("cost_center_ar"))
                    {
                        allRow["cost_center_ar"] = DBNull.Value;
                    }

                    // Inserting at position 0 puts the all option at the top of the popup list.
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(allRow, 0);
                }
            }

            ConfigureComboBox(LkpCostCenters, xCostCenter.Dt_Get_Lkp,
                "cost_center_name", "cost_center_id");
            // Removing the handler before adding it keeps repeated calls from attaching it twice.
            LkpCostCenters.EditValueChanged -= LkpCostCenters_EditValueChanged;
            LkpCostCenters.EditValueChanged += LkpCostCenters_EditValueChanged;
            // Setting the value fires the handler attached just above. While _isInitializing is
            // set, the handler only records the id and name, and the next two lines restore the
            // all defaults anyway.
            LkpCostCenters.EditValue = 0;
            _selectedCenterId = 0;
            _selectedCenterName = "شامل";
        }

        /// <summary>
        /// Binds any lookup to a table by the given display and value fields. PopulateViewColumns
        /// creates one popup column per table field. The value column is then hidden, and captions
        /// are set only for the cost-center column names that exist.
        /// </summary>
        private void ConfigureComboBox(GridLookUpEdit cmb, DataTable dataSource,
            string displayMember, string valueMember)
        {
            cmb.Properties.DataSource = dataSource;
            cmb.Properties.DisplayMember = displayMember;
            cmb.Properties.ValueMember = valueMember;
            cmb.Properties.NullText = "";
            cmb.Properties.PopupSizeable = false;

            cmb.Properties.PopulateViewColumns();
            GridView gridView = cmb.Properties.View;

            if (gridView != null)
            {
                // Each column is looked up before use, so a table lacking these fields causes no
                // error.
                if (gridView.Columns[valueMember] != null)
                    gridView.Columns[valueMember].Visible = false;

                if (gridView.Columns["cost_center_ar"] != null)
                    gridView.Columns["cost_center_ar"].Caption = "رقم المركز";

                if (gridView.Columns["cost_center_name"] != null)
                    gridView.Columns["cost_center_name"].Caption = "إسم المركز";

                gridView.OptionsView.ShowGroupPanel = false;
                gridView.OptionsView.ShowIndicator = false;
                gridView.OptionsView.ColumnAutoWidth = false;
                gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
                gridView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            }
        }

        private async void LkpCostCenters_EditValueChanged(object sender, EventArgs e)
        {
            try
            {
                // Resets to all before parsing, so a null or non-numeric value means every cost
                // center.
                _selectedCenterId = 0;
                _selectedCenterName = "شامل";

                if (LkpCostCenters.EditValue != null)
                {
                    if (int.TryParse(LkpCostCenters.EditValue.ToString(), out int centerId))
                    {
                        _selectedCenterId = centerId;
                    }
                }

                // The name comes from the displayed text; blank text keeps the all name set above.
                if (!string.IsNullOrWhiteSpace(LkpCostCenters.Text))
                {
                    _selectedCenterName = LkpCostCenters.Text.Trim();
                }

                // Returns after recording the selection, so during setup the change only updates
                // the fields that later loads and labels read.
                if (_isInitializing) return;
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "cost_center_changed", "RptCashFlowComparison", null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private void LoadFiscalYears()
        {
            try
            {
                // GetOrderedFyData rebuilds the rows into a fixed set of columns while keeping the
                // source order.
                DataTable fyData = _fiscalYear.GetAll();
                DataTable orderedFyData = GetOrderedFyData(fyData);
                ConfigureYearComboBox(CboCurrentYear, orderedFyData);
                // Gives the comparison lookup its own copy of the rows, so the two lookups are
                // bound to separate tables.
                ConfigureYearComboBox(CboPreviousYear, orderedFyData.Copy());

                // With no years, both lookups stay empty, and LoadDataAsync later stops with its
                // choose-a-year warning.
                if (orderedFyData.Rows.Count == 0)
                {
                    return;
                }

                // Uses the active fiscal year from application settings when it is positive.
                // Otherwise it uses the first row in source order.
                _currentYearId = global::App.AppSettings2.Default.ActiveFiscalYearID > 0
                    ? global::App.AppSettings2.Default.ActiveFiscalYearID
                    : Convert.ToInt32(orderedFyData.Rows[0]["fiscal_year_id"]);

                CboCurrentYear.EditValue = _currentYearId;
                // Uses the in-memory overload, which compares end dates. A null result leaves the
                // comparison lookup empty.
                _previousYearId = FindPreviousFiscalYearId(orderedFyData, _currentYearId);
                CboPreviousYear.EditValue = (_previousYearId ?? 0) > 0 ? _previousYearId.Value : (int?)null;
            }
            catch (Exception ex)
            {
                // A failure is logged and reported, and the lookups may be left only partly set
                // up.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                    "load_cash_flow_fiscal_years", "RptCashFlowComparison", null,
                    "Cash-flow fiscal years loading failed.",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("تعذر تحميل السنوات المالية.", "تحليل التدفقات النقدية",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Picks, from the prepared table, the year with the latest end_date strictly earlier than
        /// the current year's end_date. It returns null when the table is null, the current id is
        /// absent, or no earlier year exists. A year whose end date was missing is stored as
        /// DateTime.MinValue, so it counts as earlier than any dated year and wins only when no
        /// dated year qualifies.
        /// </summary>
        private int? FindPreviousFiscalYearId(DataTable fiscalYears, int currentYearId)
        {
            if (fiscalYears == null)
            {
                return null;
            }

            DataRow currentRow = fiscalYears.AsEnumerable()
                .FirstOrDefault(r => Convert.ToInt32(r["fiscal_year_id"]) == currentYearId);

            if (currentRow == null)
            {
                return null;
            }

            DateTime currentEnd = Convert.ToDateTime(currentRow["end_date"]);
            DataRow previous = fiscalYears.AsEnumerable()
                .Where(r => Convert.ToDateTime(r["end_date"]).Date < currentEnd.Date)
                .OrderByDescending(r => Convert.ToDateTime(r["end_date"]).Date)
                .FirstOrDefault();

            return previous == null ? (int?)null : Convert.ToInt32(previous["fiscal_year_id"]);
        }

        /// <summary>
        /// Asks the database for the latest year that ends before the current year starts. This
        /// test differs from the in-memory overload, which compares end dates, so a year that
        /// overlaps the current one is never returned here. LoadDataAsync uses this when the
        /// comparison lookup has no usable value.
        /// </summary>
        private int? FindPreviousFiscalYearId(int fiscalYearId)
        {
            object result = _db.ExecuteScalar(
                "SELECT p.fiscal_year_id FROM fiscal_years p " +
                "JOIN fiscal_years c ON c.fiscal_year_id = @fiscalYearId " +
                "WHERE p.end_date < c.start_date ORDER BY p.end_date DESC LIMIT 1",
                new MySqlParameter[]
                {
                    new MySqlParameter("@fiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId }
                });

            // No matching year, or a missing current year, gives null. The service then gets no
            // comparison year.
            if (result == null || result == DBNull.Value)
            {
                return null;
            }

            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Copies the source rows into a fixed-shape table with id, name, status, start and end
        /// dates, and a combined display text. Rows keep their source order. A null source gives an
        /// empty table with the same columns, so the lookups can still bind to it.
        /// </summary>
        private DataTable GetOrderedFyData(DataTable source)
        {
            DataTable preparedData = new DataTable();
            preparedData.Columns.Add("fiscal_year_id", typeof(int));
            preparedData.Columns.Add("fiscal_year_name", typeof(string));
            preparedData.Columns.Add("الحالة", typeof(string));
            preparedData.Columns.Add("start_date", typeof(DateTime));
            preparedData.Columns.Add("end_date", typeof(DateTime));
            preparedData.Columns.Add("العرض", typeof(string));

            if (source == null)
            {
                return preparedData;
            }

            foreach (DataRow row in source.Rows)
            {
                int fiscalYearId = Convert.ToInt32(row["fiscal_year_id"]);
                string fiscalYearName = Convert.ToString(row["fiscal_year_name"]) ?? "";
                // A missing start or end date becomes DateTime.MinValue instead of throwing. Later
                // steps use that value as a marker.
                DateTime startDate = row["start_date"] != DBNull.Value
                    ? Convert.ToDateTime(row["start_date"]).Date
                    : DateTime.MinValue;
                DateTime endDate = row["end_date"] != DBNull.Value
                    ? Convert.ToDateTime(row["end_date"]).Date
                    : DateTime.MinValue;

                // An is_closed column wins when present and not null. Otherwise a year counts as
                // closed only if it has an end date earlier than today. A year ending yesterday is
                // therefore closed, and one with no end date stays open.
                bool isClosed = row.Table.Columns.Contains("is_closed") && row["is_closed"] != DBNull.Value
                    ? Convert.ToBoolean(row["is_closed"])
                    : endDate != DateTime.MinValue && endDate.Date < DateTime.Today;
                string status = isClosed ? "مغلقة" : "نشطة";
                // The combined text is what the closed lookup shows, because ConfigureYearComboBox
                // makes it the display member.
                string displayText = $"{fiscalYearName} — {status}";

                preparedData.Rows.Add(fiscalYearId, fiscalYearName, status, startDate, endDate, displayText);
            }

            return preparedData;
        }

        /// <summary>
        /// Shows the combined text column in the closed editor and stores fiscal_year_id as the
        /// value. It clears the popup view and adds four fixed, read-only columns.
        /// </summary>
        private void ConfigureYearComboBox(GridLookUpEdit cmb, DataTable dataSource)
        {
            cmb.Properties.DataSource = dataSource;
            cmb.Properties.DisplayMember = "العرض";
            cmb.Properties.ValueMember = "fiscal_year_id";
            cmb.Properties.NullText = "";
            cmb.Properties.PopupFormSize = new Size(650, 320);
            cmb.Properties.ImmediatePopup = true;
            cmb.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;

            GridView view = cmb.Properties.View;
            // Clearing first means the popup shows only the four columns added below, whatever
            // columns the view held before.
            view.Columns.Clear();
            view.OptionsView.ShowAutoFilterRow = false;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsBehavior.Editable = false;
            view.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.RowHeight = 28;

            view.Columns.AddVisible("fiscal_year_name", "السنة المالية").Width = 180;
            view.Columns.AddVisible("الحالة", "الحالة").Width = 90;
            view.Columns.AddVisible("start_date", "تاريخ البداية").Width = 120;
            view.Columns.AddVisible("end_date", "تاريخ النهاية").Width = 120;

            view.Columns["start_date"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            view.Columns["start_date"].DisplayFormat.FormatString = "yyyy-MM-dd";
            view.Columns["end_date"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            view.Columns["end_date"].DisplayFormat.FormatString = "yyyy-MM-dd";

            // The display text and id fields are hidden, but they stay in the bound table for
            // DisplayMember and ValueMember.
            if (view.Columns["العرض"] != null) view.Columns["العرض"].Visible = false;
            if (view.Columns["fiscal_year_id"] != null) view.Columns["fiscal_year_id"].Visible = false;
        }

        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                // Exceptions from the load are reported here, because an async void handler has no
                // caller to pass them to.
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "load_cash_flow_click", "RptCashFlowComparison", null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Queries the comparison table for the selected year and period, reconciles it and binds
        /// it to the grid. Controls are disabled and an overlay is shown until the load ends. The
        /// finally block always closes the overlay, clears _isLoading and re-enables the controls,
        /// including after an error or a cancellation.
        /// </summary>
        private async Task LoadDataAsync()
        {
            // Returns silently when a load is running, and with a warning when no current year is
            // chosen. Neither case changes the displayed data.
            if (_isLoading) return;
            if (CboCurrentYear.EditValue == null)
            {
                MessageBox.Show("الرجاء اختيار السنة المالية الحالية.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _isLoading = true;
            // Cancels the token source of any earlier load and creates a new one for this load.
            // OnFormClosing can also cancel it.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            SetControlsEnabled(false);
            IOverlaySplashScreenHandle overlay = SplashScreenManager.ShowOverlayForm(GcMain);
            // The dates are clamped into the selected fiscal year before they are read, so the
            // query always uses the clamped range.
            EnsureDatesWithinFiscalYear();

            try
            {
                _currentYearId = Convert.ToInt32(CboCurrentYear.EditValue);
                int previousYearValue;
                // The comparison lookup's value is used only if it is a positive integer different
                // from the current year. Otherwise the database picks the year before. For
                // example, if both lookups hold id 5, the year before year 5 is used.
                _previousYearId = (CboPreviousYear.EditValue != null
                    && int.TryParse(Convert.ToString(
                        CboPreviousYear.EditValue, CultureInfo.InvariantCulture),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out previousYearValue)
                    && previousYearValue > 0
                    && previousYearValue != _currentYearId)
                    ? previousYearValue
                    : FindPreviousFiscalYearId(_currentYearId);
                // All control values are read here on the UI thread. The worker lambda reads only
                // these fields and the local hideZero.
                _fromDate = TxtFromDate.DateTime.Date;
                _toDate = TxtToDate.DateTime.Date;
                bool hideZero = ChkHideZeroRows.Checked;

                DataTable data = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    // The grid always uses the Official layout. The printed reports choose their
                    // layout from the template.
                    DataTable comparison = _service.GetCashFlowStatementComparison(
                        _currentYearId,
                        _previousYearId,
                        _fromDate,
                        _toDate,
                        _method,
                        _selectedCenterId,
                        hideZero,
                        CashFlowStatementService.CashFlowLayoutMode.Official);
                    // Runs on the worker thread after the query. It writes the balance flags into
                    // the table's ExtendedProperties, which EnsureBalancedForPrimaryPrint and
                    // UpdateReportInfo read later.
                    MarkExactBalance(FinancialStatementKind.CashFlow, comparison, new ReconciliationScope
                    {
                        FiscalYearId = _currentYearId,
                        AsOf = _toDate,
                        CostCenterId = _selectedCenterId,
                        CashFlowFrom = _fromDate,
                        CashFlowIndirect = _method == CashFlowStatementService.CashFlowMethod.Indirect
                    }, ct);
                    return comparison;
                }, ct);

                // Assigned before the empty check, so an empty result replaces the previous data.
                // The print and export handlers then refuse because the table has no rows.
                _dataSource = data;

                if (_dataSource == null || _dataSource.Rows.Count == 0)
                {
                    GcMain.DataSource = null;
                    // Refreshes the title and info label even when there is no data, so they match
                    // the current selection.
                    UpdateFormTitle();
                    MessageBox.Show("لا توجد بيانات للفترة المحددة.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                GcMain.DataSource = _dataSource;
                // The period captions and info label read _dataSource, so they are updated only
                // after it is set.
                UpdatePeriodLabels();
                UpdateFormTitle();
                MelroliaUiPerformanceHelper.SafeBestFitColumns(GvMain, "تحليل التدفقات النقدية", 150);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                    "load_cash_flow_comparison", "RptCashFlowComparison", null,
                    "Cash-flow grid loading failed.",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء تحميل التقرير.",
                    "تحليل التدفقات النقدية", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (overlay != null) SplashScreenManager.CloseOverlayForm(overlay);
                _isLoading = false;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Switches the current-year lookup, dates, checkbox, method and all buttons together. The
        /// comparison-year and cost-center lookups are not part of this set.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            CboCurrentYear.Enabled = enabled;
            TxtFromDate.Enabled = enabled;
            TxtToDate.Enabled = enabled;
            ChkHideZeroRows.Enabled = enabled;
            RdoMethod.Enabled = enabled;
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            BtnExportExcel.Enabled = enabled;
            BtnExportPdf.Enabled = enabled;
        }

        private void CboCurrentYear_EditValueChanged(object sender, EventArgs e)
        {
            if (_isInitializingYear)
            {
                return;
            }

            // Runs only for user changes after setup. Choosing another year resets both dates to
            // that year's default range.
            ApplyDefaultPeriodForSelectedFiscalYear();
        }

        private void ApplyDefaultPeriodForSelectedFiscalYear()
        {
            DataRow selected = GetSelectedFiscalYearRow();
            if (selected == null)
            {
                return;
            }

            int fiscalYearId = Convert.ToInt32(selected["fiscal_year_id"]);
            MelroliaReportDateGuard.ApplyDefaultRange(TxtFromDate, TxtToDate, fiscalYearId);
        }

        /// <summary>
        /// Finds the lookup's own row for the selected id. It returns null when the lookup has no
        /// table or no value, so callers can skip their work.
        /// </summary>
        private DataRow GetSelectedFiscalYearRow()
        {
            DataTable source = CboCurrentYear?.Properties?.DataSource as DataTable;
            if (source == null || CboCurrentYear.EditValue == null)
            {
                return null;
            }

            int fyId = Convert.ToInt32(CboCurrentYear.EditValue);
            return source.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r["fiscal_year_id"]) == fyId);
        }

        /// <summary>
        /// Clamps both dates into the selected year and makes sure the end date is not earlier than
        /// the start. Take a year covering day 1 to day 365. A start of day -10 and an end of day
        /// 400 become 1 and 365. A start of 300 with an end of 100 gives an end of 300.
        /// </summary>
        private void EnsureDatesWithinFiscalYear()
        {
            DataRow selected = GetSelectedFiscalYearRow();
            if (selected == null)
            {
                return;
            }

            DateTime yearStart = Convert.ToDateTime(selected["start_date"]).Date;
            DateTime yearEnd = Convert.ToDateTime(selected["end_date"]).Date;

            DateTime from = TxtFromDate.DateTime.Date;
            DateTime to = TxtToDate.DateTime.Date;

            // Each bound is checked separately, so a start date after the year end is pulled back
            // to the year end.
            if (from < yearStart) from = yearStart;
            if (from > yearEnd) from = yearEnd;
            if (to < yearStart) to = yearStart;
            if (to > yearEnd) to = yearEnd;
            if (to < from) to = from;

            TxtFromDate.DateTime = from;
            TxtToDate.DateTime = to;
        }

        /// <summary>
        /// Rebuilds the grid columns and attaches the style and display-text handlers. The handlers
        /// are detached first, so running this again does not attach them twice. The visible
        /// columns bind to the fixed field names that the service's comparison table must provide.
        /// </summary>
        private void ConfigurePrimaryFinancialGrid()
        {
            GridView view = GvMain;
            view.BeginUpdate();
            view.Columns.Clear();
            view.RowStyle -= DataGrid_RowStyle;
            view.CustomColumnDisplayText -= DataGrid_CustomColumnDisplayText;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = false;
            view.OptionsView.RowAutoHeight = true;
            view.OptionsView.ShowIndicator = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            GcMain.RightToLeft = System.Windows.Forms.RightToLeft.Yes;

            // The field names double as captions. UpdatePeriodLabels later changes the captions of
            // the two amount columns, while the field names stay fixed.
            GridColumn period = view.Columns.AddVisible("الفترة", "الفترة");
            period.Width = 120;
            period.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            GridColumn item = view.Columns.AddVisible("البند", "البند");
            item.Width = 430;
            item.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            // The three amount columns share the base money format.
            // DataGrid_CustomColumnDisplayText replaces the display text whenever a value parses
            // as a number.
            GridColumn current = view.Columns.AddVisible("الفترة الحالية", "الفترة الحالية");
            current.Width = 150;
            current.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            current.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            current.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            GridColumn previous = view.Columns.AddVisible("الفترة المقارنة", "الفترة المقارنة");
            previous.Width = 150;
            previous.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            previous.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            previous.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            GridColumn variance = view.Columns.AddVisible("فرق الفترات", "فرق الفترات");
            variance.Width = 140;
            variance.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            variance.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            variance.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            // The percent format multiplies the stored value by 100, so a stored 0.125 shows as
            // 12.50%.
            GridColumn percent = view.Columns.AddVisible("نسبة التغير", "نسبة التغير");
            percent.Width = 115;
            percent.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            percent.DisplayFormat.FormatString = "0.00%";
            percent.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            // These fields are added as hidden columns, so the flag values are bound for
            // DataGrid_RowStyle without being shown.
            view.Columns.AddField("periodHeader").Visible = false;
            view.Columns.AddField("wideTitle").Visible = false;
            view.Columns.AddField("head_id").Visible = false;
            view.Columns.AddField("IsBoldRow").Visible = false;
            view.Columns.AddField("IsStrongRow").Visible = false;
            view.Columns.AddField("reg_type").Visible = false;
            view.RowStyle += DataGrid_RowStyle;
            ArabicReportLayoutHelper.ApplyGridLayout(view);
            view.CustomColumnDisplayText += DataGrid_CustomColumnDisplayText;
            ArabicReportLayoutHelper.ApplyGridLayout(view);
            view.EndUpdate();
        }

        /// <summary>
        /// Blanks null values in every column. For the three amount columns, zero shows as blank
        /// and a negative shows in parentheses without its sign, using N2. For example, -1234.5
        /// shows as (1,234.50) with comma grouping. The percent column is not in this list and
        /// keeps its own format.
        /// </summary>
        private void DataGrid_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e.Value == null || e.Value == DBNull.Value)
            {
                e.DisplayText = "";
                return;
            }

            if (e.Column.FieldName == "الفترة الحالية"
                || e.Column.FieldName == "الفترة المقارنة"
                || e.Column.FieldName == "فرق الفترات")
            {
                decimal amount;
                // Values that do not parse as a decimal keep the display text from the column
                // format.
                if (decimal.TryParse(e.Value.ToString(), out amount))
                {
                    if (amount == 0m)
                    {
                        e.DisplayText = "";
                    }
                    else if (amount < 0m)
                    {
                        e.DisplayText = string.Format("({0:N2})", Math.Abs(amount));
                    }
                    else
                    {
                        e.DisplayText = string.Format("{0:N2}", amount);
                    }
                }
            }
        }

        /// <summary>
        /// Highlights total rows. A row that is strong, or whose reg_type is the cash-balance
        /// caption, gets the strongest style. A bold row, or the operating-activities heading, gets
        /// a lighter style. Other rows are left as they are.
        /// </summary>
        private void DataGrid_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Negative handles, such as group rows, have no data row to read.
            if (e.RowHandle < 0)
            {
                return;
            }

            GridView view = sender as GridView;
            if (view == null)
            {
                return;
            }

            string reportItem = Convert.ToString(view.GetRowCellValue(e.RowHandle, "reg_type")) ?? "";
            // A null value from a missing field passes the DBNull test, and Convert.ToBoolean
            // turns null into false, so such a row is not highlighted.
            bool strongRow = view.GetRowCellValue(e.RowHandle, "IsStrongRow") != DBNull.Value
                             && Convert.ToBoolean(view.GetRowCellValue(e.RowHandle, "IsStrongRow"));
            bool boldRow = view.GetRowCellValue(e.RowHandle, "IsBoldRow") != DBNull.Value
                           && Convert.ToBoolean(view.GetRowCellValue(e.RowHandle, "IsBoldRow"));

            // The strong style is checked first, so a row marked both strong and bold gets the
            // strong style.
            if (strongRow || reportItem == "الرصيد النقدي")
            {
                e.Appearance.Font = new Font("Tahoma", 9.5f, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(225, 235, 248);
                e.Appearance.ForeColor = Color.Navy;
                e.HighPriority = true;
            }
            else if (boldRow || reportItem == "التدفقات النقدية من الأنشطة التشغيلية")
            {
                e.Appearance.Font = new Font("Tahoma", 9.25f, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(242, 246, 252);
                e.Appearance.ForeColor = Color.Black;
                e.HighPriority = true;
            }
        }

        /// <summary>
        /// Returns the name of the selected year, or an empty string if the table, the value, the
        /// id column or the row is missing, or if the value is not an integer.
        /// </summary>
        private string GetSelectedFiscalYearName()
        {
            DataTable source = CboCurrentYear?.Properties?.DataSource as DataTable;
            if (source == null || CboCurrentYear.EditValue == null || !source.Columns.Contains("fiscal_year_id"))
            {
                return "";
            }

            int fyId;
            if (!int.TryParse(Convert.ToString(CboCurrentYear.EditValue), out fyId))
            {
                return "";
            }

            DataRow row = source.AsEnumerable().FirstOrDefault(r =>
                r["fiscal_year_id"] != DBNull.Value && Convert.ToInt32(r["fiscal_year_id"]) == fyId);

            return row != null && source.Columns.Contains("fiscal_year_name")
                ? Convert.ToString(row["fiscal_year_name"]) ?? ""
                : "";
        }

        /// <summary>
        /// Puts the current method in the window title and refreshes the info label and note, which
        /// read _dataSource.
        /// </summary>
        private void UpdateFormTitle()
        {
            string methodText = _method == CashFlowStatementService.CashFlowMethod.Indirect
                ? "الطريقة غير المباشرة"
                : "طريقة التحويل (المباشر المقترن)";
            Text = "تحليل التدفقات النقدية — " + methodText;
            UpdateReportInfo();
        }

        /// <summary>
        /// Replaces the two amount captions with date ranges. The current range comes from the last
        /// load. The comparison range comes from PreviousFrom/PreviousTo in the table, and the
        /// default caption returns when either is missing.
        /// </summary>
        private void UpdatePeriodLabels()
        {
            if (GvMain.Columns["الفترة الحالية"] != null)
            {
                GvMain.Columns["الفترة الحالية"].Caption = MelroliaFormats.FormatDate(_fromDate) + " — " + MelroliaFormats.FormatDate(_toDate);
            }

            if (GvMain.Columns["الفترة المقارنة"] != null)
            {
                if (_dataSource != null
                    && _dataSource.ExtendedProperties.Contains("PreviousFrom")
                    && _dataSource.ExtendedProperties.Contains("PreviousTo")
                    && _dataSource.ExtendedProperties["PreviousFrom"] != DBNull.Value
                    && _dataSource.ExtendedProperties["PreviousTo"] != DBNull.Value)
                {
                    DateTime prevFrom = Convert.ToDateTime(_dataSource.ExtendedProperties["PreviousFrom"]);
                    DateTime prevTo = Convert.ToDateTime(_dataSource.ExtendedProperties["PreviousTo"]);
                    GvMain.Columns["الفترة المقارنة"].Caption = MelroliaFormats.FormatDate(prevFrom) + " — " + MelroliaFormats.FormatDate(prevTo);
                }
                else
                {
                    GvMain.Columns["الفترة المقارنة"].Caption = "الفترة المقارنة";
                }
            }
        }

        /// <summary>
        /// Joins year, period, cost center and method into one line. The year name and the method
        /// come from the live lookup value and field, while the dates come from the last load.
        /// </summary>
        private string BuildReportInfoText()
        {
            string methodText = _method == CashFlowStatementService.CashFlowMethod.Indirect
                ? "الطريقة غير المباشرة"
                : "طريقة التحويل (المباشر المقترن)";

            string selectedYear = GetSelectedFiscalYearName();
            string centerText = string.IsNullOrWhiteSpace(_selectedCenterName)
                ? "شامل"
                : _selectedCenterName;

            string info = "السنة المالية: " + selectedYear;
            info += " | الفترة: " + MelroliaFormats.FormatDate(_fromDate) + " — " + MelroliaFormats.FormatDate(_toDate);
            info += " | المركز: " + centerText;
            info += " | الطريقة: " + methodText;

            return info;
        }

        /// <summary>
        /// Sets the info label through the validation helper and chooses the red note. The note
        /// shows the cash difference if either the balance-difference flag or the missing-source
        /// flag is true. Otherwise it shows the fixed text about how opening and closing balances
        /// are computed.
        /// </summary>
        private void UpdateReportInfo()
        {
            string info = BuildReportInfoText();
            AccountingValidationUiHelper.ApplyStatus(LblReportInfo, _dataSource, info);

            // Each flag counts only when its key is present and converts to true. With no data, no
            // difference is reported.
            bool difference = (_dataSource != null
                && _dataSource.ExtendedProperties.Contains(
                    FinancialStatementReconciliation.BalanceDifferenceExtendedPropertyKey)
                && Convert.ToBoolean(
                    _dataSource.ExtendedProperties[FinancialStatementReconciliation.BalanceDifferenceExtendedPropertyKey]))
                || (_dataSource != null
                    && _dataSource.ExtendedProperties.Contains(
                        SourceVoucherReconciliationService.SourceMissingExtendedPropertyKey)
                    && Convert.ToBoolean(
                        _dataSource.ExtendedProperties[SourceVoucherReconciliationService.SourceMissingExtendedPropertyKey]));
            if (difference)
            {
                decimal opening = _dataSource.ExtendedProperties.Contains(FinancialStatementReconciliation.OpeningCashExtendedPropertyKey)
                    ? Convert.ToDecimal(_dataSource.ExtendedProperties[FinancialStatementReconciliation.OpeningCashExtendedPropertyKey])
                    : 0m;
                decimal closing = _dataSource.ExtendedProperties.Contains(FinancialStatementReconciliation.ClosingCashExtendedPropertyKey)
                    ? Convert.ToDecimal(_dataSource.ExtendedProperties[FinancialStatementReconciliation.ClosingCashExtendedPropertyKey])
                    : 0m;
                LblReportNote.Text = "فرق النقدي بين بداية " + RalveDor.Classes.DaqiqMoneyPrint.FormatBase(Math.Abs(opening))
                    + " ونهاية " + RalveDor.Classes.DaqiqMoneyPrint.FormatBase(closing);
            }
            else
            {
                LblReportNote.Text = "الأرصدة الافتتاحية والختامية تحسب من قيود الإقفال والترحيل. رأس المال يظهر ضمن الأنشطة التمويلية فقط عند تعريف إقفال خاص بحساب رأس المال.";
            }
        }

        /// <summary>
        /// Only Official maps to the Official layout; any other value gives Analytical.
        /// </summary>
        private CashFlowStatementService.CashFlowLayoutMode GetCashFlowLayoutMode(PrintTemplate template)
        {
            return template == PrintTemplate.Official
                ? CashFlowStatementService.CashFlowLayoutMode.Official
                : CashFlowStatementService.CashFlowLayoutMode.Analytical;
        }

        /// <summary>
        /// Queries the single-period statement, not the comparison table, with the stored load
        /// parameters. The hide-zero setting is read from the checkbox when this runs.
        /// </summary>
        private DataTable BuildCashFlowData(PrintTemplate template)
        {
            CashFlowStatementService.CashFlowLayoutMode layoutMode = GetCashFlowLayoutMode(template);
            return _service.GetCashFlowStatement(
                _currentYearId,
                _fromDate,
                _toDate,
                _method,
                _selectedCenterId,
                ChkHideZeroRows.Checked,
                layoutMode);
        }

        /// <summary>
        /// Needs loaded rows. It asks for a template, applies the official balance gate, builds the
        /// report on the UI thread and disposes it after the preview.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للطباعة.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                PrintTemplate template = AskTemplate();
                // default(PrintTemplate) is 0, which matches neither member, so a zero result ends
                // the handler.
                if (template == default(PrintTemplate))
                {
                    return;
                }

                if (!EnsureOfficialCanDispatch(template))
                {
                    return;
                }

                XtraReport report = BuildPrintReport(template);
                if (report == null)
                {
                    return;
                }

                using (report)
                {
                    MelroliaReportLaunch.Preview(report, "CashFlowStatement");
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                    "print_cash_flow_comparison", "RptCashFlowComparison", null,
                    "Cash-flow preview/export failed.",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("تعذر إنشاء التقرير.",
                    "طباعة", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Analytical output always passes. Official output passes only when
        /// EnsureBalancedForPrimaryPrint does, and that check may show a warning.
        /// </summary>
        private bool EnsureOfficialCanDispatch(PrintTemplate template)
        {
            return template != PrintTemplate.Official
                || EnsureBalancedForPrimaryPrint();
        }

        /// <summary>
        /// Still wired even though the constructor hides this button. After the data check and the
        /// template choice, the work is done by ExportBoundPdfAsync.
        /// </summary>
        private async void BtnExportPdf_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                PrintTemplate template = AskTemplate();
                if (template == default(PrintTemplate))
                {
                    return;
                }

                await ExportBoundPdfAsync(template);
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "export_cash_flow_pdf_click", "RptCashFlowComparison", null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Offers grid export formats through the export dialog, which shows the official block
        /// reason. A PDF choice goes to ExportBoundPdfAsync, which gates by template. CSV and Excel
        /// require a balanced table for either template.
        /// </summary>
        private async void BtnExportExcel_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Stops when the print-center check refuses the export, before any dialog is shown.
            if (!RalveDor.Models.MelroliaPrintCenterService.EnsureCanExport(this))
            {
                return;
            }

            MelroliaPrintChoiceResult choice = MelroliaPrintChoiceDialog.AskExport(this,
                MelroliaPrintTemplate.Official, null, Text,
                new MelroliaExportOptions
                {
                    Formats = MelroliaExportFormats.Grid,
                    Text = MelroliaPrintChoiceText.ForOfficialGate(FinancialStatementOfficialGate.BlockReason(_dataSource))
                });
            if (choice.IsCancelled)
            {
                return;
            }

            if (choice.Format == MelroliaExportFormat.Pdf)
            {
                await ExportBoundPdfAsync(
                    choice.TemplateAs<PrintTemplate>());
                return;
            }

            if (!EnsureBalancedForPrimaryPrint())
            {
                return;
            }

            if (choice.Format == MelroliaExportFormat.Csv)
            {
                try
                {
                    using (SaveFileDialog saveDialog = new SaveFileDialog())
                    {
                        saveDialog.Filter = @"CSV files (*.csv)|*.csv";
                        saveDialog.DefaultExt = "csv";
                        saveDialog.AddExtension = true;
                        saveDialog.Title = "حفظ تحليل التدفقات النقدية كـ CSV";
                        saveDialog.FileName = string.Format("CashFlow_Comparison_{0:yyyyMMdd_HHmms}",
                            DateTime.Now);

                        if (saveDialog.ShowDialog(this) != DialogResult.OK)
                        {
                            return;
                        }

                        // Path.ChangeExtension forces a .csv extension whatever name the user
                        // typed.
                        RalveDor.Models.MelroliaPrintCenterService.ExportGridControl(
                            GcMain,
                            Path.ChangeExtension(saveDialog.FileName, ".csv"));

                        MessageBox.Show("تم تصدير الملف بنجاح.", "تم",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                        "export_cash_flow_csv", "RptCashFlowComparison", null,
                        "Cash-flow CSV export failed.",
                        severity: MelroliaErrorSeverity.Error);
                    MessageBox.Show("حدث خطأ أثناء التصدير.",
                        "تصدير", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            try
            {
                using (SaveFileDialog saveDialog = new SaveFileDialog())
                {
                    saveDialog.Filter = @"Excel files (*.xlsx)|*.xlsx";
                    saveDialog.Title = "حفظ تحليل التدفقات النقدية";
                    saveDialog.FileName = string.Format("CashFlow_Comparison_{0:yyyyMMdd_HHmms}", DateTime.Now);

                    if (saveDialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    // The overlay is shown only after the user confirms a file. The finally block
                    // closes it if it was shown and clears the field, even after a cancel.
                    _overlay = SplashScreenManager.ShowOverlayForm(GcMain);

                    // WYSIWYG exports the grid as it is laid out on screen, to a sheet with a
                    // fixed name.
                    XlsxExportOptionsEx options = new XlsxExportOptionsEx
                    {
                        ExportType = DevExpress.Export.ExportType.WYSIWYG,
                        SheetName = "تحليل التدفقات النقدية"
                    };
                    GcMain.ExportToXlsx(saveDialog.FileName, options);

                    MessageBox.Show("تم تصدير التقرير بنجاح.", "تم",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                    "export_cash_flow_xlsx", "RptCashFlowComparison", null,
                    "Cash-flow Excel export failed.",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء التصدير.",
                    "تصدير", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (_overlay != null) SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
            }
        }

        /// <summary>
        /// Checks the gate before asking for a file name. The file name includes the method and
        /// template. Everything the worker needs is captured on the UI thread before Task.Run.
        /// </summary>
        private async Task ExportBoundPdfAsync(PrintTemplate template)
        {
            try
            {
                if (!EnsureOfficialCanDispatch(template)) return;

                using (SaveFileDialog saveDialog = new SaveFileDialog())
                {
                    saveDialog.Filter = @"PDF files (*.pdf)|*.pdf";
                    saveDialog.Title = @"تصدير تحليل التدفقات النقدية PDF";
                    string methodName = _method == CashFlowStatementService.CashFlowMethod.Indirect
                        ? "Indirect"
                        : "Direct";
                    string templateName = template == PrintTemplate.Official
                        ? "Formal"
                        : "Analytical";
                    saveDialog.FileName = string.Format(
                        "CashFlow_Comparison_{0}_{1}_{2:yyyyMMdd_HHmms}",
                        methodName, templateName, DateTime.Now);

                    if (saveDialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    // The snapshot reads the checkbox and, through BuildPrintRequest, the title
                    // and label text. These control reads must happen here and not inside the
                    // worker.
                    PrintSnapshot snapshot = CaptureCashFlowPrintSnapshot(template);
                    string filePath = saveDialog.FileName;

                    _overlay = SplashScreenManager.ShowOverlayForm(GcMain);

                    // The query, the report build and the PDF write all run off the UI thread. The
                    // overlay blocks the grid until they end.
                    await Task.Run(() => ExportCashFlowPdf(filePath, snapshot));

                    MessageBox.Show("تم تصدير ملف PDF بنجاح.", "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                    "export_cash_flow_pdf", "RptCashFlowComparison", null,
                    "Cash-flow PDF export failed.",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("تعذر تصدير PDF.", "تصدير PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (_overlay != null) SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
            }
        }

        /// <summary>
        /// Skips null or empty tables. It opens its own DatabaseAccess on the worker thread,
        /// disposes it afterwards, and passes the cancellation token to the reconciliation.
        /// </summary>
        private static void MarkExactBalance(FinancialStatementKind kind, DataTable table,
            ReconciliationScope scope, CancellationToken ct)
        {
            if (table == null || table.Rows.Count == 0)
            {
                return;
            }

            using (DatabaseAccess db = new DatabaseAccess())
            {
                new FinancialStatementsCrossCheckService(db).ReconcileStatement(kind, table, scope, ct);
            }
        }

        /// <summary>
        /// Offers Official as the default and shows the official block reason for the loaded table.
        /// </summary>
        private PrintTemplate AskTemplate()
        {
            return MelroliaPrintChoiceDialog.AskTemplate<PrintTemplate>(this,
                PrintTemplate.Official, null, null,
                MelroliaPrintChoiceText.ForOfficialGate(FinancialStatementOfficialGate.BlockReason(_dataSource)));
        }

        /// <summary>
        /// Any value other than Analytical is stored as Official. The copy freezes the last load's
        /// parameters, so the worker does not read the form's fields or controls.
        /// </summary>
        private PrintSnapshot CaptureCashFlowPrintSnapshot(PrintTemplate template)
        {
            bool official = template != PrintTemplate.Analytical;
            return new PrintSnapshot
            {
                FiscalYearId = _currentYearId,
                FromDate = _fromDate,
                ToDate = _toDate,
                Method = _method,
                CostCenterId = _selectedCenterId,
                HideZeroRows = ChkHideZeroRows.Checked,
                Template = official ? PrintTemplate.Official : PrintTemplate.Analytical,
                Request = BuildPrintRequest(official)
            };
        }

        /// <summary>
        /// Runs on a worker thread and uses only the snapshot and _service. It queries the
        /// statement again, builds the report, applies output guards and writes the PDF. The report
        /// is disposed afterwards.
        /// </summary>
        private void ExportCashFlowPdf(string filePath, PrintSnapshot snapshot)
        {
            CashFlowStatementService.CashFlowLayoutMode layoutMode = GetCashFlowLayoutMode(snapshot.Template);
            using (XtraReport report = CashFlowStatementReportBuilder.Build(
                _service.GetCashFlowStatement(
                    snapshot.FiscalYearId,
                    snapshot.FromDate,
                    snapshot.ToDate,
                    snapshot.Method,
                    snapshot.CostCenterId,
                    snapshot.HideZeroRows,
                    layoutMode),
                snapshot.Request))
            {
                PdfExportOptions options = new PdfExportOptions();
                RalveDor.Models.MelroliaPrintCenterService.ApplyOutputGuards(report, "CashFlowStatement");
                report.ExportToPdf(filePath, options);
            }
        }

        /// <summary>
        /// Uses the same template mapping as the snapshot, but queries and builds on the UI thread
        /// for the preview.
        /// </summary>
        private XtraReport BuildPrintReport(PrintTemplate template)
        {
            bool official = template != PrintTemplate.Analytical;
            return CashFlowStatementReportBuilder.Build(
                BuildCashFlowData(official ? PrintTemplate.Official : PrintTemplate.Analytical),
                BuildPrintRequest(official));
        }

        /// <summary>
        /// An official request has no title or info text and gets a formal period caption from the
        /// fiscal year's bounds and the chosen dates. An analytical request carries the window
        /// title and info label instead. Both get the company name from settings and the loaded
        /// comparison table.
        /// </summary>
        private CashFlowPrintRequest BuildPrintRequest(bool official)
        {
            return new CashFlowPrintRequest(
                    official ? StatementPrintTemplate.Formal : StatementPrintTemplate.Analytical,
                    _method,
                    official ? null : Text,
                    official ? null : LblReportInfo.Text,
                    official
                        ? CashFlowStatementReportBuilder.BuildOfficialPeriodCaption(
                            _service.GetFiscalYearStartDate(_currentYearId),
                            _service.GetFiscalYearEndDate(_currentYearId),
                            _fromDate,
                            _toDate,
                            _method)
                        : null,
                    global::App.AppSettings2.Default.ComName)
                .WithComparison(_dataSource, "السنة المقارنة");
        }

        private async void RdoMethod_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // _method is updated even during a load; the method change then waits until the
                // next load.
                _method = RdoMethod.SelectedIndex == 0
                    ? CashFlowStatementService.CashFlowMethod.Direct
                    : CashFlowStatementService.CashFlowMethod.Indirect;

                // With a load running, no second load starts. The change takes effect on the next
                // load.
                if (_isLoading)
                {
                    return;
                }

                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "cash_flow_method_changed", "RptCashFlowComparison", null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private async void ChkHideZeroRows_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Like the method handler, a change during a load starts no new load. The next
                // load reads the checkbox again.
                if (_isLoading)
                {
                    return;
                }

                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "cash_flow_hide_zero_changed", "RptCashFlowComparison", null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels a running load before the form closes. A load that sees the token ends
            // through the silent cancel branch.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer components container when present, then the base form.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Holds the values that ExportCashFlowPdf needs on its worker thread. They are copied from
        /// the form on the UI thread.
        /// </summary>
        private sealed class PrintSnapshot
        {
            public int FiscalYearId;
            public DateTime FromDate;
            public DateTime ToDate;
            public CashFlowStatementService.CashFlowMethod Method;
            public int CostCenterId;
            public bool HideZeroRows;
            public PrintTemplate Template;
            public CashFlowPrintRequest Request;
        }

        /// <summary>
        /// Numbering starts at 1, which leaves 0 for default(PrintTemplate). The click handlers
        /// treat 0 as no template chosen.
        /// </summary>
        private enum PrintTemplate
        {
            Analytical = 1,
            Official = 2,
        }
    }
}
