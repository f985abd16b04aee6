/*
 * Lets the user pick a date range, a granularity, a cost center and either one cashbox or all
 * cashboxes, then loads a reconciliation DataTable on a worker thread and shows it in a grid.
 * Load_Data checks the inputs, stores the range and the cashbox selection in fields, runs
 * GetCashboxReconciliation inside Task.Run, binds the result, and then lets BuildGridColumns
 * rebuild the columns from what the returned table holds. Print, PDF and grid export read those
 * stored fields back through BuildReportContext, GetPrintableGridData and
 * BuildPdfColumnDefinitions, and fall back to the filter controls when nothing has been loaded
 * yet. Two row-style handlers highlight rows, and a CancellationTokenSource is replaced on each
 * load and cancelled when the form closes.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraEditors;
using DevExpress.XtraSplashScreen;
using RalveDor.AppReports.Common;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Operations
{
    /// <summary>
    /// Daily Reconcile (تسوية يومية) — Analytical Report (تقرير تحليلي).
    /// Supports all-cashboxes mode and single CashBox filtered mode.
    /// </summary>
    public class RptDailyReconcile : XtraForm
    {
        /// <summary>
        /// Shared by print preview and PDF export; both pass it the same report context and column
        /// definitions, so the two outputs match.
        /// </summary>
        private readonly StandardGridPrintExportService _printExport = new StandardGridPrintExportService();
        /// <summary>
        /// RptDailyReconcile_Load calls Data_Get_LkpAcc_CashBox on this instance before
        /// Load_Cbo_Char_Name and GetCashboxCode read its Dt_Get_LkpCashBox table.
        /// </summary>
        private readonly Account xAccount = new Account();
        /// <summary>
        /// Captured by Load_Data, not by the lookup itself; BuildReportContext prints it in the
        /// subtitle.
        /// </summary>
        private string _selectedCashboxName = "";
        /// <summary>
        /// Empty in all-cashboxes mode or when the lookup table has no code for the account, and
        /// BuildReportContext then leaves the bracketed code part out of the subtitle.
        /// </summary>
        private string _selectedCashboxCode = "";
        /// <summary>
        /// Load_Data sets CurrentCostCenterID on this instance from the worker thread just before
        /// each reconciliation query.
        /// </summary>
        private readonly KashfHisab ks = new KashfHisab();
        private readonly ClsMain xClsMain = ClsMain.Instance;
        /// <summary>
        /// Its Dt_Get_Lkp table feeds the cost-center lookup; RptDailyReconcile_Load may insert an
        /// extra row with ID 0 into it.
        /// </summary>
        private readonly RalveDor.Models.CostCenter xCostCenter = new RalveDor.Models.CostCenter();

        // Cancellation + SplashScreen handles for async loading.
        private CancellationTokenSource _cts;
        /// <summary>
        /// Null whenever ShowOverlay could not show an overlay; Load_Data closes it and clears it
        /// in its finally block.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Zero means no cost-center filter; the lookup's inserted first row has ID 0, so choosing
        /// it also gives 0.
        /// </summary>
        private int _selectedCenterId = 0;
        /// <summary>
        /// Set from the checkbox at the start of each load and then used by the grid captions, the
        /// report title and the printable table, so toggling the checkbox later does not change
        /// output until the next load.
        /// </summary>
        private bool _isAllCashboxesMode = false;
        /// <summary>
        /// Set only after a query returns, so the printed subtitle describes the data on screen
        /// even if the user has since changed the cost center; null before the first load, and
        /// BuildReportContext then reads the lookup.
        /// </summary>
        private string _loadedCenterName;
        /// <summary>
        /// Same rule as the loaded center name, for the granularity text.
        /// </summary>
        private string _loadedGranularityText;

        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private CheckEdit ChkCashBoxMode;
        private SimpleButton BtnPrint;
        private GridControl Gc;
        private GridView Gv;
        private DateEdit TxtDateFrom;
        private DateEdit TxtDateTo;
        private GridLookUpEdit LkpCashBox;
        private GridView gridLookUpEdit1View2;
        private SimpleButton BtnLoad;
        private ComboBoxEdit CmbGranularity;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private GridLookUpEdit LkpCostCenters;
        private GridView gridView11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private SimpleButton BtnExportPdf;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;

        /// <summary>
        /// The default date range is applied before the initial grid layout is built. BuildGridColumns
        /// later replaces that layout after each load.
        /// </summary>
        public RptDailyReconcile()
        {
            InitializeComponent();
            // Hides the layout item that holds BtnExportPdf; a PDF can still be produced through
            // BtnExport, whose dialog offers a PDF format.
            layoutControlItem10.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // Runs before CreateGridColumn so the pickers already hold a range when the form first
            // appears.
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
            // Builds the starting column layout; Load_Data replaces it through BuildGridColumns
            // once data arrives.
            CreateGridColumn();
        }

        /// <summary>
        /// Date-only bounds of the last range that passed validation; default(DateTime) means none
        /// yet, and BuildReportContext then reads the pickers instead.
        /// </summary>
        DateTime dFrom, dTo;

        /// <summary>
        /// Day range.
        /// Returns (startInclusive, endInclusive, dateOnlyFrom, dateOnlyTo).
        /// </summary>
        private (DateTime rangeFrom, DateTime rangeTo, DateTime dateFrom, DateTime dateTo) GetDayRange()
        {
            // Both pickers are cut to midnight, so any time part the editors hold is ignored.
            DateTime picFrom = TxtDateFrom.DateTime.Date;
            DateTime picTo = TxtDateTo.DateTime.Date;

            // Throws instead of returning a flag; Load_Data catches InvalidOperationException and
            // shows its message. Equal dates pass and give a one-day range.
            if (picTo < picFrom)
            {
                throw new InvalidOperationException("تاريخ النهاية لا يمكن أن يكون قبل تاريخ البداية.");
            }

            DateTime rangeFrom = picFrom.Date;
            // Example: picking the 5th to the 7th gives rangeFrom at 00:00 on the 5th and rangeTo
            // one tick before midnight after the 7th; Load_Data uses only the date-only pair.
            DateTime rangeTo = picTo.Date.AddDays(1).AddTicks(-1);
            return (rangeFrom, rangeTo, picFrom, picTo);
        }

        /// <summary>
        /// Returns null instead of throwing when no overlay can be shown, so callers must
        /// null-check the handle before closing it.
        /// </summary>
        private static IOverlaySplashScreenHandle ShowOverlay(Control host)
        {
            try
            {
                // A control without a window handle, or a hidden one, cannot host the overlay, so
                // the load continues without one.
                if (host == null || !host.IsHandleCreated || !host.Visible)
                    return null;
                return SplashScreenManager.ShowOverlayForm(host);
            }
            catch (ObjectDisposedException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        // ================================================================= loaders

        void Load_Cbo_Char_Name()
        {
            // Must run after the cashbox table is filled; RptDailyReconcile_Load keeps that order.
            LkpCashBox.Properties.AllowNullInput = DefaultBoolean.True;
            LkpCashBox.Properties.NullValuePrompt = "اختر صندوق";
            LkpCashBox.Properties.NullText = "اختر صندوق";
            LkpCashBox.Properties.DataSource = xAccount.Dt_Get_LkpCashBox;
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpCashBox);
            LkpCashBox.Properties.DisplayMember = "Account_Name";
            LkpCashBox.Properties.ValueMember = "Account_ID";
            LkpCashBox.Properties.ImmediatePopup = true;
            LkpCashBox.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            var view = LkpCashBox.Properties.View;
            if (view != null)
            {
                // Columns are cleared and rebuilt from the same table, so each step below touches
                // only columns that exist; each one is null-checked because the table may lack any
                // of them.
                view.Columns.Clear();
                view.PopulateColumns(xAccount.Dt_Get_LkpCashBox);
                if (view.Columns["Account_ID"] != null)  view.Columns["Account_ID"].Visible  = false;
                if (view.Columns["Code_En"]    != null) view.Columns["Code_En"].Caption       = "الرمز";
                if (view.Columns["Account_Name"] != null) view.Columns["Account_Name"].Caption = "اسم الصندوق";
                if (view.Columns["CostCenter_ID"] != null) view.Columns["CostCenter_ID"].Visible = false;
                if (view.Columns["CostCenter_Name"] != null) view.Columns["CostCenter_Name"].Visible = false;
                view.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9.5f, System.Drawing.FontStyle.Bold);
                view.Appearance.Row.Font         = new System.Drawing.Font("Tahoma", 9f);
                view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, MelroliaUiTexts.Text(0xD037), 150);
            }

            // Backspace or Delete empties the selection; an empty selection makes Load_Data refuse
            // to load in single-cashbox mode. The handler is added on every call, and
            // RptDailyReconcile_Load calls this method once.
            LkpCashBox.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
                {
                    LkpCashBox.EditValue = null;
                }
            };
        }

        // ================================================================= filter key builder

        /// <summary>
        /// Builds the SQL filter key from the granularity ComboBox.
        /// </summary>
        private string GetFilterKey()
        {
            // Compares the display text against the item texts, so the items added in
            // RptDailyReconcile_Load must use the same MelroliaUiTexts values. A null value
            // becomes an empty string, and any text other than the three compared ones, empty
            // included, maps to yearly.
            string item = (CmbGranularity.EditValue ?? "").ToString();
            if (item == MelroliaUiTexts.Text(0xD001)) return "day_only";
            if (item == MelroliaUiTexts.Text(0xD002)) return "daily";
            if (item == MelroliaUiTexts.Text(0xD003)) return "monthly";
            return "yearly";
        }

        /// <summary>
        /// Returns the current granularity as a human-readable Arabic string.
        /// </summary>
        private string GetGranularityDisplayText()
        {
            // Uses the visible text; a blank box falls back to the same text as the combo's first
            // item.
            string text = this.CmbGranularity?.Text;
            return string.IsNullOrWhiteSpace(text) ? MelroliaUiTexts.Text(0xD004) : text;
        }

        // ================================================================= cost center filter

        private void LkpCostCenters_EditValueChanged(object sender, EventArgs e)
        {
            // Reset first, so a null or non-numeric value clears the filter instead of keeping the
            // previous ID.
            _selectedCenterId = 0;
            if (LkpCostCenters.EditValue != null && int.TryParse(LkpCostCenters.EditValue.ToString(), out int cid))
            {
                _selectedCenterId = cid;
            }
        }

        /// <summary>
        /// Fills a generic CashBox / Cost-Center lookup control with DataTable.
        /// </summary>
        private void PopulateCenterLookup(GridLookUpEdit lookup, DataTable dt, string displayMember, string valueMember)
        {
            // Sets the source and members before PopulateViewColumns, because the popup columns
            // are generated from that table.
            lookup.Properties.DataSource = dt;
            lookup.Properties.DisplayMember = displayMember;
            lookup.Properties.ValueMember = valueMember;
            lookup.Properties.PopulateViewColumns();

            var view = lookup.Properties.View;
            if (view != null)
            {
                // The value column is hidden only when it differs from the display column; if both
                // are the same field, hiding it would hide the only column shown.
                if (displayMember != valueMember && view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;
                view.OptionsView.ShowColumnHeaders = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowFooter = false;
                view.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9f);
            }

            // Leaves the lookup empty; the caller chooses the starting value afterwards, as
            // RptDailyReconcile_Load does with 0.
            lookup.EditValue = null;
        }

        // ================================================================= grid layout helpers

        private void ApplyCommonGridAppearance(GridView view)
        {
            // Both column builders call this right after Columns.Clear, so every layout gets the
            // same read-only, footer-enabled look.
            if (view == null) return;

            // Read-only
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ColumnHeaderAutoHeight = DefaultBoolean.True;

            // Header
            view.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9.5f, System.Drawing.FontStyle.Bold);
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.HeaderPanel.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // Row
            view.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9f);
            view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

            // Footer
            view.Appearance.FooterPanel.Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Bold);

            // Geometry
            view.ColumnPanelRowHeight = 36;
            view.RowHeight = 28;
        }

        private void EnsureUnboundRowNumberGrid(GridView gv)
        {
            if (gv == null)
            {
                return;
            }

            // Removing before adding keeps exactly one subscription, even though both
            // CreateGridColumn and every BuildGridColumns call this.
            gv.CustomUnboundColumnData -= GridView_CustomUnboundColumnDataHandler;
            gv.CustomUnboundColumnData += GridView_CustomUnboundColumnDataHandler;
        }

        private void GridView_CustomUnboundColumnDataHandler(object sender, CustomColumnDataEventArgs e)
        {
            // Only reads are answered; the view is read-only, so write requests for the unbound
            // column are ignored.
            if (!e.IsGetData)
            {
                return;
            }

            if (e.Column == null)
            {
                return;
            }

            // Every other column is bound to table fields and needs no value from here.
            if (!string.Equals(e.Column.FieldName, "RowDisplayNumber", System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // ListSourceRowIndex is the row's position in the DataTable, not on screen: the first
            // table row shows 1 even after sorting moves it down.
            e.Value = e.ListSourceRowIndex + 1;
        }

        /// <summary>
        /// Null columns are ignored. A blank format string falls back to
        /// MelroliaMoneyPrint.BaseColumnFormat, and the text is aligned to the far side.
        /// </summary>
        private static void ApplyMoneyUnboundColumn(GridColumn gridCol, string formatString = null)
        {
            if (gridCol == null)
            {
                return;
            }

            gridCol.DisplayFormat.FormatType = FormatType.Numeric;
            gridCol.DisplayFormat.FormatString = string.IsNullOrWhiteSpace(formatString)
                ? MelroliaMoneyPrint.BaseColumnFormat
                : formatString;
            gridCol.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
        }

        private static void ApplyUnboundTextAlignment(GridColumn gridCol)
        {
            if (gridCol == null)
            {
                return;
            }

            // Text columns read from the start of the cell, unlike the centered default that
            // ApplyCommonGridAppearance sets for rows.
            gridCol.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;
        }

        private void ApplyGridSummary(GridView gridView, string fieldName, string formatString = null)
        {
            // No-op when the view is null or the field has no column, so callers can pass fields
            // the current layout might lack.
            if (gridView?.Columns[fieldName] == null)
            {
                return;
            }

            // Clearing first means repeated calls leave a single Sum item instead of stacking
            // several footer totals.
            gridView.Columns[fieldName].Summary.Clear();
            gridView.Columns[fieldName].Summary.Add(new GridColumnSummaryItem(SummaryItemType.Sum, fieldName, MelroliaMoneyPrint.SummaryFormat(string.IsNullOrWhiteSpace(formatString) ? MelroliaUiTexts.SumFormat(0xD006) : formatString)));
        }

        private void CreateGridColumn()
        {
            // Gives the starting layout before any data exists: row number, period and three
            // amount columns, each with a footer sum.
            var gridView = Gc.MainView as GridView;
            if (gridView == null)
            {
                return;
            }

            // BeginUpdate and EndUpdate bracket the rebuild so the view redraws once instead of
            // after every column change.
            gridView.BeginUpdate();
            gridView.Columns.Clear();

            ApplyCommonGridAppearance(gridView);

            // The row-number column is unbound and filled by
            // GridView_CustomUnboundColumnDataHandler, which EnsureUnboundRowNumberGrid attaches.
            var rowNumberCol = gridView.Columns.AddVisible("RowDisplayNumber", StandardGridPrintExportService.ColumnRowNumberCaption);
            rowNumberCol.UnboundType = UnboundColumnType.Integer;
            rowNumberCol.VisibleIndex = 0;
            rowNumberCol.Width = 50;
            EnsureUnboundRowNumberGrid(gridView);

            var gridCol4 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD007), MelroliaUiTexts.Text(0xD008));
            gridCol4.Width = 140;

            // Process numeric columns
            var gridCol5 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD009), MelroliaUiTexts.Money);
            var gridCol6 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD00A), MelroliaUiTexts.Input);
            var gridCol7 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD00B), MelroliaUiTexts.AccordingAction);

            // These three columns get the base money format and far alignment.
            ApplyMoneyUnboundColumn(gridCol5);
            ApplyMoneyUnboundColumn(gridCol6);
            ApplyMoneyUnboundColumn(gridCol7);

            ApplyGridSummary(gridView, MelroliaUiTexts.Text(0xD009));
            ApplyGridSummary(gridView, MelroliaUiTexts.Text(0xD00A));
            ApplyGridSummary(gridView, MelroliaUiTexts.Text(0xD00B));

            // Color coding
            gridView.RowStyle -= GridView_RowStyleHandler;
            // Detach-then-attach keeps one subscription. BuildGridColumns does not detach this
            // handler, so after a load it runs on the same view together with the journal row
            // handler.
            gridView.RowStyle += GridView_RowStyleHandler;

            MelroliaUiPerformanceHelper.SafeBestFitColumns(gridView, MelroliaUiTexts.Text(0xD00C), 150);

            gridView.EndUpdate();
        }
        /// <summary>
        /// Reads the reconciliation field of each data row; null, DBNull or values TryReadDecimal
        /// cannot parse leave the row unstyled, and IsOutOfBalance decides the highlight.
        /// </summary>
        private void GridView_RowStyleHandler(object sender, RowStyleEventArgs e)
        {
            // Negative handles belong to group or new-item rows, so only data rows get styled.
            if (!(sender is GridView gv) || e.RowHandle < 0) return;

            var cellVal = gv.GetRowCellValue(e.RowHandle, MelroliaUiTexts.Text(0xD00B));
            if (cellVal == null || cellVal == DBNull.Value) return;
            if (!MelroliaCashReconcileService.TryReadDecimal(cellVal, out decimal reconciliationAmount)) return;

            if (MelroliaCashReconcileService.IsOutOfBalance(reconciliationAmount))
            {
                e.Appearance.BackColor = System.Drawing.Color.MistyRose;
                e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, System.Drawing.FontStyle.Bold);
                // HighPriority lets this appearance win over the view's other row appearances, so
                // the highlight stays visible.
                e.HighPriority = true;
            }
        }
        
        // ================================================================= BuildGridColumns

        private void BuildGridColumns(bool isAllCashboxes = false)
        {
            // Runs after every load with Gc.DataSource already set; it starts from an empty column
            // set each time, so no columns from an earlier layout remain.
            var gridView = Gc.MainView as GridView;
            if (gridView == null)
            {
                return;
            }

            // May be null when the query returned nothing; the code and cashbox columns are then
            // left out.
            var dtCurrent = Gc.DataSource as DataTable;

            gridView.BeginUpdate();
            gridView.Columns.Clear();

            ApplyCommonGridAppearance(gridView);

            var rowNumberCol = gridView.Columns.AddVisible("RowDisplayNumber", StandardGridPrintExportService.ColumnRowNumberCaption);
            rowNumberCol.UnboundType = UnboundColumnType.Integer;
            rowNumberCol.VisibleIndex = 0;
            rowNumberCol.Width = 50;
            EnsureUnboundRowNumberGrid(gridView);

            // Code and cashbox name columns are shown only when the loaded data holds them.
            bool hasCode = dtCurrent != null && dtCurrent.Columns.Contains("Code_En");
            bool hasCashboxName = dtCurrent != null && dtCurrent.Columns.Contains("Account_Name");

            if (hasCode)
            {
                var codeCol = gridView.Columns.AddVisible("Code_En", "الرمز");
                codeCol.Width = 95;
            }

            if (hasCashboxName)
            {
                // The header text differs between all-cashboxes mode and single-cashbox mode,
                // though the field is the same.
                var cashboxCol = gridView.Columns.AddVisible("Account_Name", isAllCashboxes ? MelroliaUiTexts.Text(0xD00F) : MelroliaUiTexts.Text(0xD038));
                cashboxCol.Width = 190;
                // Cashbox names read from the start of the cell while the other cells stay
                // centered.
                ApplyUnboundTextAlignment(cashboxCol);
            }

            var gridCol4 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD007), MelroliaUiTexts.Text(0xD008));
            gridCol4.Width = 135;

            // Five amount columns; footer sums are added below only for the three middle ones, not
            // for the first and last.
            var gridCol5 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD010), MelroliaUiTexts.Text(0xD011));
            var gridCol6 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD012), MelroliaUiTexts.Text(0xD013));
            var gridCol7 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD014), MelroliaUiTexts.Text(0xD015));
            var gridCol8 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD016), MelroliaUiTexts.Text(0xD017));
            var gridCol9 = gridView.Columns.AddVisible(MelroliaUiTexts.Text(0xD018), MelroliaUiTexts.Text(0xD019));

            ApplyMoneyUnboundColumn(gridCol5);
            ApplyMoneyUnboundColumn(gridCol6);
            ApplyMoneyUnboundColumn(gridCol7);
            ApplyMoneyUnboundColumn(gridCol8);
            ApplyMoneyUnboundColumn(gridCol9);

            // Money summaries
            ApplyGridSummary(gridView, MelroliaUiTexts.Text(0xD012));
            ApplyGridSummary(gridView, MelroliaUiTexts.Text(0xD014));
            ApplyGridSummary(gridView, MelroliaUiTexts.Text(0xD016));

            // Center the period column
            var periodCol = gridView.Columns[MelroliaUiTexts.Text(0xD007)];
            if (periodCol != null)
            {
                periodCol.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            }

            // Color coding
            gridView.RowStyle -= GridView_JournalRowStyleHandler;
            // Only this handler is detached before attaching, which keeps one journal-handler
            // subscription across repeated loads.
            gridView.RowStyle += GridView_JournalRowStyleHandler;

            MelroliaUiPerformanceHelper.SafeBestFitColumns(gridView, MelroliaUiTexts.Text(0xD01A), 150);
            // Best-fit may shrink the name column, so a floor of 190 is applied afterwards: a
            // fitted width of 160 becomes 190, while 220 is kept.
            if (gridView.Columns["Account_Name"] != null && gridView.Columns["Account_Name"].Width < 190)
            {
                gridView.Columns["Account_Name"].Width = 190;
            }

            gridView.EndUpdate();
        }

        /// <summary>
        /// Total rows are styled and returned first, so a total row never gets the overdrawn
        /// highlight as well.
        /// </summary>
        private void GridView_JournalRowStyleHandler(object sender, RowStyleEventArgs e)
        {
            if (!(sender is GridView gv) || e.RowHandle < 0) return;

            DataRow dr = gv.GetDataRow(e.RowHandle);
            if (dr == null) return;

            if (MelroliaCashReconcileService.IsTotalRow(dr))
            {
                e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, System.Drawing.FontStyle.Bold);
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
                e.HighPriority = true;
                return;
            }

            // A table without the closing-balance field gets no highlight beyond total rows.
            if (!dr.Table.Columns.Contains(MelroliaUiTexts.Text(0xD018)))
            {
                return;
            }

            object cellVal = dr[MelroliaUiTexts.Text(0xD018)];
            decimal closingBalance;
            // A missing balance counts as zero and still goes to IsOverdrawn, while a non-empty
            // value that cannot be read as a decimal leaves the row unstyled.
            if (cellVal == null || cellVal == DBNull.Value)
            {
                closingBalance = 0m;
            }
            else if (!MelroliaCashReconcileService.TryReadDecimal(cellVal, out closingBalance))
            {
                return;
            }

            if (MelroliaCashReconcileService.IsOverdrawn(closingBalance))
            {
                e.Appearance.BackColor = System.Drawing.Color.MistyRose;
                e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, System.Drawing.FontStyle.Bold);
                e.HighPriority = true;
            }
        }

        // ================================================================= load data (async + splashscreen)

        private async Task Load_Data()
        {
            // Order: validate the range, store it, resolve the cashbox mode, start a new
            // cancellation source, disable the controls and show an overlay, query off the UI
            // thread, then bind and rebuild columns back on the UI thread.
            DateTime fromDate;
            DateTime toDate;
            try
            {
                var range = GetDayRange();
                fromDate = range.dateFrom;
                toDate = range.dateTo;
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "رسالة", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Stored before the cashbox check, so a call that stops at the cashbox prompt has
            // still changed the dates BuildReportContext prints.
            dFrom = fromDate;
            dTo = toDate;

            string g = GetFilterKey();

            // Read once here, so toggling the checkbox during or after the query does not change
            // how this result is captioned or printed.
            _isAllCashboxesMode = ChkCashBoxMode.Checked;

            int? cashAccId = null;
            if (_isAllCashboxesMode)
            {
                // In all-cashboxes mode cashAccId stays null, and that null is what the query
                // receives.
                _selectedCashboxName = MelroliaUiTexts.Text(0xD01B);
                _selectedCashboxCode = string.Empty;
            }
            else
            {
                if (LkpCashBox.EditValue == null)
                {
                    MessageBox.Show(
                        "اختر صندوقاً للعرض أو فعّل خيار «عرض جميع الصناديق»",
                        MelroliaUiTexts.ValidationTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation
                    );
                    return;
                }

                // The lookup's value member is Account_ID, so EditValue holds the account ID. A
                // value that cannot convert throws here, outside the try block below, and reaches
                // BtnLoad_Click's catch.
                cashAccId = Convert.ToInt32(LkpCashBox.EditValue);
                _selectedCashboxName = LkpCashBox.Text?.Trim();
                _selectedCashboxCode = GetCashboxCode(cashAccId.Value);
            }

            // Cancels the token of any earlier load before replacing the source. The worker checks
            // its token only once, before the query, so a query already running is not
            // interrupted.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Disabled until the finally block below, so the filters cannot change while the query
            // runs.
            SetRefreshControlsEnabled(false);
            _overlay = ShowOverlay(Gc);

            try
            {
                // The lambda captures fromDate, toDate, cashAccId and g as they are now.
                // ConfigureAwait(true) resumes on the UI thread, which the grid assignments below
                // require.
                DataTable result = await Task.Run(() =>
                {
                    ks.CurrentCostCenterID = _selectedCenterId;
                    // A token cancelled by a newer load or by closing the form ends here with
                    // OperationCanceledException, which the first catch swallows.
                    ct.ThrowIfCancellationRequested();
                    return ks.GetCashboxReconciliation(
                        fromDate,
                        toDate,
                        cashAccId,
                        g);
                }, ct).ConfigureAwait(true);

                // DataSource must be set before BuildGridColumns, because BuildGridColumns reads
                // Gc.DataSource to decide whether the code and cashbox-name columns exist.
                Gc.DataSource = result;
                // Captured together with the result, so later changes to the lookup do not alter
                // what is printed for this data.
                _loadedCenterName = _selectedCenterId > 0 ? MelroliaUiTexts.Text(0xD02E) + LkpCostCenters.Text : string.Empty;
                _loadedGranularityText = GetGranularityDisplayText();
                BuildGridColumns(_isAllCashboxesMode);

                // An empty or null result still rebuilds the columns first, so the grid shows an
                // empty layout before the message appears.
                if (result == null || result.Rows.Count == 0)
                {
                    MessageBox.Show(MelroliaUiTexts.NoData, "معلومة",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException)
            {
                // Silenced — form closed while loading, no UI to show into.
            }
            catch (Exception ex)
            {
                // When the query throws, Gc.DataSource and the loaded-name fields keep their
                // previous values because the assignments above are skipped.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    MelroliaUiTexts.Text(0xD01C),
                    MelroliaUiTexts.ModuleCode,
                    handlingAction: MelroliaUiTexts.Text(0xD01D));
                MessageBox.Show(MelroliaUiTexts.ReportLoadError,
                                MelroliaUiTexts.ErrorTitle,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success, cancellation and failure alike; the overlay may be null if none
                // was shown.
                if (_overlay != null)
                {
                    SplashScreenManager.CloseOverlayForm(_overlay);
                }
                _overlay = null;
                // Re-enables the controls; SetRefreshControlsEnabled keeps the cashbox lookup
                // disabled while all-cashboxes mode is on.
                SetRefreshControlsEnabled(true);
            }
        }

        /// <summary>Looks up the code of the selected cashbox in the cashbox lookup table.</summary>
        private string GetCashboxCode(int accountId)
        {
            // Scans the lookup table for the first row whose Account_ID converts to the given ID;
            // a missing table, missing columns, no match or a null code all give an empty string.
            DataTable dt = xAccount.Dt_Get_LkpCashBox;
            if (dt == null || !dt.Columns.Contains("Account_ID"))
            {
                return string.Empty;
            }

            DataRow row = dt.AsEnumerable().FirstOrDefault(r =>
                r["Account_ID"] != DBNull.Value &&
                r["Account_ID"] is IConvertible &&
                Convert.ToInt32(r["Account_ID"]) == accountId);
            if (row == null || !dt.Columns.Contains("Code_En"))
            {
                return string.Empty;
            }

            object code = row["Code_En"];
            if (code != null && code != DBNull.Value)
            {
                return Convert.ToString(code);
            }

            return string.Empty;
        }

        /// <summary>Only controls valid for this report mode stay enabled (no pagination controls).</summary>
        private void SetRefreshControlsEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            BtnExport.Enabled = enabled;
            if (BtnExportPdf != null)
                BtnExportPdf.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
            CmbGranularity.Enabled = enabled;
            // The cashbox lookup stays disabled in all-cashboxes mode even when enabled is true.
            LkpCashBox.Enabled = enabled && !ChkCashBoxMode.Checked;
            ChkCashBoxMode.Enabled = enabled;
            if (LkpCostCenters != null)
                LkpCostCenters.Enabled = enabled;
        }

        /// <summary>
        /// async void is needed for an event handler, so exceptions that escape Load_Data, such as
        /// a failed EditValue conversion, are caught and reported here instead of going to the UI
        /// thread unhandled.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await Load_Data();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MelroliaUiTexts.Text(0xD01E), MelroliaUiTexts.ModuleCode, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private void BtnExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>Cancel any pending async load on close.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling lets a load still in flight end quietly through Load_Data's
            // OperationCanceledException catch.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            // When EnsureCanExport returns false, nothing is exported.
            if (!MelroliaPrintCenterService.EnsureCanExport(this, null))
                return;

            var choice = MelroliaPrintChoiceDialog.AskExport(
                this,
                MelroliaPrintTemplate.Analytical,
                reportKey: null,
                reportTitle: this.Text,
                options: new MelroliaExportOptions { Formats = MelroliaExportFormats.Grid });

            if (choice.IsCancelled)
                return;

            // PDF goes through the printable table and the column definitions; every other format
            // exports the grid control as shown on screen, with its current columns and summaries.
            if (choice.Format == MelroliaExportFormat.Pdf)
            {
                ExportPdf(choice.TemplateAs<StandardGridPrintExportService.ReportTemplate>());
            }
            else
            {
                xClsMain.ExportToExel(
                    Name: this.Text,
                    Gc: Gc,
                    xFrm: this,
                    format: choice.Format);
            }
        }

        private void RptDailyReconcile_Load(object sender, EventArgs e)
        {
            // GetFilterKey compares texts, not indexes, so the order of these items only decides
            // which one is preselected.
            CmbGranularity.Properties.Items.Clear();
            CmbGranularity.Properties.Items.AddRange(new object[] { MelroliaUiTexts.Text(0xD004), MelroliaUiTexts.Text(0xD001), MelroliaUiTexts.Text(0xD002), MelroliaUiTexts.Text(0xD003) });
            CmbGranularity.SelectedIndex = 0;

            // Fills the cashbox table that Load_Cbo_Char_Name and GetCashboxCode read, so it must
            // come first.
            xAccount.Data_Get_LkpAcc_CashBox(false);

            Load_Cbo_Char_Name();

            ChkCashBoxMode.Text = "عرض جميع الصناديق";
            ChkCashBoxMode.Checked = false;
            // Attached after Checked is set, so the initial assignment raises nothing; the next
            // line sets the lookup state directly instead.
            ChkCashBoxMode.CheckedChanged += ChkCashBoxMode_CheckedChanged;
            LkpCashBox.Enabled = !ChkCashBoxMode.Checked;

            // Cost Centers
            xCostCenter.Data_Get_Lkp();
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // Checks whether the table already has a row with ID 0, so the all-centers row is
                // added only once.
                bool hasAll = xCostCenter.Dt_Get_Lkp.AsEnumerable().Any(r => Convert.ToInt32(r[MelroliaUiTexts.Text(0xD023)]) == 0);
                if (!hasAll)
                {
                    DataRow drAll = xCostCenter.Dt_Get_Lkp.NewRow();
                    drAll[MelroliaUiTexts.Text(0xD023)] = 0;
                    drAll[MelroliaUiTexts.Text(0xD024)] = MelroliaUiTexts.Text(0xD025);
                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains(MelroliaUiTexts.Text(0xD026)))
                    {
                        drAll[MelroliaUiTexts.Text(0xD026)] = DBNull.Value; // Avoid FK constraint error
                    }

                    // Inserted at the top so the all-centers row appears first in the popup.
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(drAll, 0);
                }
            }
            // PopulateCenterLookup leaves the lookup empty; the next line selects the ID 0 row.
            PopulateCenterLookup(LkpCostCenters, xCostCenter.Dt_Get_Lkp, MelroliaUiTexts.Text(0xD024), MelroliaUiTexts.Text(0xD023));
            LkpCostCenters.EditValue = 0;
            // Attached after the initial value, so setting 0 does not call the handler;
            // _selectedCenterId already starts at 0, so the two agree.
            LkpCostCenters.EditValueChanged += LkpCostCenters_EditValueChanged;
        }

        private bool IsJournalDataset(DataTable dt)
        {
            return MelroliaCashReconcileService.IsJournalDataset(dt);
        }

        private DataTable GetPrintableGridData()
        {
            // Passes the bound table, possibly null, with the stored mode and cashbox code, so
            // print and PDF follow the last load and not the current checkbox.
            return MelroliaCashReconcileService.BuildPrintableTable(Gc?.DataSource as DataTable, _isAllCashboxesMode, _selectedCashboxCode);
        }

        private StandardGridPrintExportService.ReportContext BuildReportContext()
        {
            // Falls back to the pickers when no load has stored a range yet.
            var rangeFrom = dFrom == default(DateTime) ? TxtDateFrom.DateTime.Date : dFrom;
            var rangeTo = dTo == default(DateTime) ? TxtDateTo.DateTime.Date : dTo;

            string reportTitle = _isAllCashboxesMode ? MelroliaUiTexts.Text(0xD028) : MelroliaUiTexts.Text(0xD029);
            // Single-cashbox example: name X with code 101 becomes Text(0xD02B) + X + Text(0xD02C)
            // + 101 + Text(0xD02D); an empty code leaves only the prefix and the name.
            string cashboxDisplay = _isAllCashboxesMode ? MelroliaUiTexts.Text(0xD02A) : MelroliaUiTexts.Text(0xD02B) + _selectedCashboxName + (string.IsNullOrWhiteSpace(_selectedCashboxCode) ? string.Empty : MelroliaUiTexts.Text(0xD02C) + _selectedCashboxCode + MelroliaUiTexts.Text(0xD02D));
            // Uses the name stored at load time when one exists; before any load it reads the
            // lookup.
            string centerName = _loadedCenterName ?? (_selectedCenterId > 0 ? MelroliaUiTexts.Text(0xD02E) + LkpCostCenters.Text : string.Empty);

            // Landscape and right-to-left column order are requested so the wide reconciliation
            // columns read in the form's direction.
            return new StandardGridPrintExportService.ReportContext
            {
                Code = MelroliaUiTexts.ModuleCode,
                Title = reportTitle,
                SubTitle = cashboxDisplay + MelroliaUiTexts.Separator + (_loadedGranularityText ?? GetGranularityDisplayText()) + centerName,
                DateFrom = rangeFrom,
                DateTo = rangeTo,
                PreferLandscape = true,
                ForceRightToLeftColumnOrder = true,
                FooterNote = MelroliaUiTexts.ReportFooter
            };
        }

        private System.Collections.Generic.List<StandardGridPrintExportService.GridColumnDefinition> BuildPdfColumnDefinitions()
        {
            // Columns follow the printable table: journal-style data gets the three amount columns
            // of CreateGridColumn's layout, other data the five of BuildGridColumns. WidthWeight
            // values are relative, so the row number at 0.45 is less than half as wide as a 1.0
            // amount column.
            var dt = GetPrintableGridData();
            bool isJournalDataset = IsJournalDataset(dt);
            bool hasCode = dt != null && dt.Columns.Contains("Code_En");
            bool hasCashbox = dt != null && dt.Columns.Contains("Account_Name");

            var columns = new System.Collections.Generic.List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = StandardGridPrintExportService.ColumnRowNumber, Caption = StandardGridPrintExportService.ColumnRowNumberCaption, DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.45f, Alignment = DevExpress.Utils.HorzAlignment.Center }
            };

            if (hasCode)
            {
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Code_En", Caption = "الرمز", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.8f, Alignment = DevExpress.Utils.HorzAlignment.Center });
            }

            if (hasCashbox)
            {
                // The header here is HeaderAction in both modes, unlike the grid, where the
                // caption depends on the mode.
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Account_Name", Caption = MelroliaCashReconcileService.HeaderAction, DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.55f, Alignment = DevExpress.Utils.HorzAlignment.Near });
            }

            columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = MelroliaUiTexts.Text(0xD007), Caption = MelroliaUiTexts.Text(0xD008), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.95f, Alignment = DevExpress.Utils.HorzAlignment.Center });

            if (isJournalDataset)
            {
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = MelroliaUiTexts.Text(0xD009), Caption = MelroliaUiTexts.Money, DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.0f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = MelroliaUiTexts.FormatString(0xD02F) });
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = MelroliaUiTexts.Text(0xD00A), Caption = MelroliaUiTexts.Input, DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.0f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = MelroliaUiTexts.FormatString(0xD02F) });
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = MelroliaUiTexts.Text(0xD00B), Caption = MelroliaUiTexts.Reconciliation, DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.0f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = MelroliaUiTexts.FormatString(0xD02F) });
            }
            else
            {
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = MelroliaUiTexts.Text(0xD010), Caption = MelroliaUiTexts.Text(0xD011), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.0f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = MelroliaUiTexts.FormatString(0xD02F) });
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = MelroliaUiTexts.Text(0xD012), Caption = MelroliaUiTexts.Text(0xD013), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 0.95f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = MelroliaUiTexts.FormatString(0xD02F) });
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = MelroliaUiTexts.Text(0xD014), Caption = MelroliaUiTexts.Text(0xD015), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 0.95f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = MelroliaUiTexts.FormatString(0xD02F) });
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = MelroliaUiTexts.Text(0xD016), Caption = MelroliaUiTexts.Text(0xD017), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.0f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = MelroliaUiTexts.FormatString(0xD02F) });
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = MelroliaUiTexts.Text(0xD018), Caption = MelroliaUiTexts.Text(0xD019), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.05f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = MelroliaUiTexts.FormatString(0xD02F) });
            }

            return columns;
        }

        private void BtnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                // Builds the same data, context and columns that ExportPdf uses, so the preview
                // matches the PDF.
                var printData = GetPrintableGridData();
                _printExport.ShowPrintPreview(this, BuildReportContext(), printData, BuildPdfColumnDefinitions());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, MelroliaUiTexts.Text(0xD030), MelroliaUiTexts.ModuleCode, handlingAction: MelroliaUiTexts.Text(0xD031));
                MessageBox.Show(MelroliaUiTexts.Text(0xD032), MelroliaUiTexts.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnExportPdf_Click(object sender, EventArgs e)
        {
            // Passes no template, so the service receives null, unlike the export dialog path,
            // which passes the chosen template.
            ExportPdf();
        }

        private void ChkCashBoxMode_CheckedChanged(object sender, EventArgs e)
        {
            // The lookup keeps its selection while disabled; Load_Data ignores it in all-cashboxes
            // mode.
            LkpCashBox.Enabled = !ChkCashBoxMode.Checked;
        }

        private void ExportPdf(StandardGridPrintExportService.ReportTemplate? template = null)
        {
            try
            {
                var printData = GetPrintableGridData();
                // Any failure, including one while building the printable table, is logged and
                // shown in a message instead of being rethrown.
                _printExport.ExportToPdfWithDialog(this, BuildReportContext(), printData, BuildPdfColumnDefinitions(), template);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, MelroliaUiTexts.Text(0xD033), MelroliaUiTexts.ModuleCode, handlingAction: MelroliaUiTexts.Text(0xD034));
                MessageBox.Show(MelroliaUiTexts.Text(0xD035), MelroliaUiTexts.Text(0xD036), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit dispose; the base call releases
            // the form's controls.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and the layout; BeginInit/EndInit and SuspendLayout/ResumeLayout
        /// bracket the property setup. The load, print, export and PDF click handlers and the form
        /// Load handler are wired here, BtnLoad is the AcceptButton so Enter starts a load, and the
        /// checkbox and cost-center handlers are attached later in RptDailyReconcile_Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnExportPdf = new SimpleButton();
            this.BtnExport = new SimpleButton();
            this.ChkCashBoxMode = new CheckEdit();
            this.BtnPrint = new SimpleButton();
            this.Gc = new GridControl();
            this.Gv = new GridView();
            this.TxtDateFrom = new DateEdit();
            this.TxtDateTo = new DateEdit();
            this.LkpCashBox = new GridLookUpEdit();
            this.gridLookUpEdit1View2 = new GridView();
            this.BtnLoad = new SimpleButton();
            this.CmbGranularity = new ComboBoxEdit();
            this.LkpCostCenters = new GridLookUpEdit();
            this.gridView11 = new GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ChkCashBoxMode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCashBox.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbGranularity.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.BtnExportPdf);
            this.layoutControl1.Controls.Add(this.BtnExport);
            this.layoutControl1.Controls.Add(this.ChkCashBoxMode);
            this.layoutControl1.Controls.Add(this.BtnPrint);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Controls.Add(this.TxtDateFrom);
            this.layoutControl1.Controls.Add(this.TxtDateTo);
            this.layoutControl1.Controls.Add(this.LkpCashBox);
            this.layoutControl1.Controls.Add(this.BtnLoad);
            this.layoutControl1.Controls.Add(this.CmbGranularity);
            this.layoutControl1.Controls.Add(this.LkpCostCenters);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1020, 588);
            this.layoutControl1.TabIndex = 1;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // BtnExportPdf
            // 
            this.BtnExportPdf.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.BtnExportPdf.Appearance.Options.UseFont = true;
            this.BtnExportPdf.Location = new System.Drawing.Point(22, 87);
            this.BtnExportPdf.Name = "BtnExportPdf";
            this.BtnExportPdf.Size = new System.Drawing.Size(237, 30);
            this.BtnExportPdf.StyleController = this.layoutControl1;
            this.BtnExportPdf.TabIndex = 34;
            this.BtnExportPdf.Text = MelroliaUiTexts.Text(0xD036);
            this.BtnExportPdf.Click += new EventHandler(this.BtnExportPdf_Click);
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new System.Drawing.Point(265, 87);
            this.BtnExport.Name = "BtnExport";
            this.BtnExport.Size = new System.Drawing.Size(203, 30);
            this.BtnExport.StyleController = this.layoutControl1;
            this.BtnExport.TabIndex = 29;
            this.BtnExport.Text = MelroliaUiTexts.Text(0xD03A);
            this.BtnExport.Click += new EventHandler(this.BtnExport_Click);
            // 
            // ChkCashBoxMode
            // 
            this.ChkCashBoxMode.Location = new System.Drawing.Point(516, 43);
            this.ChkCashBoxMode.Name = "ChkCashBoxMode";
            this.ChkCashBoxMode.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.ChkCashBoxMode.Properties.Appearance.Options.UseFont = true;
            this.ChkCashBoxMode.Properties.AutoHeight = false;
            this.ChkCashBoxMode.Properties.Caption = MelroliaUiTexts.Text(0xD039);
            this.ChkCashBoxMode.Size = new System.Drawing.Size(139, 38);
            this.ChkCashBoxMode.StyleController = this.layoutControl1;
            this.ChkCashBoxMode.TabIndex = 9;
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(474, 87);
            this.BtnPrint.Name = "BtnPrint";
            this.BtnPrint.Size = new System.Drawing.Size(181, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 6;
            this.BtnPrint.Text = MelroliaUiTexts.Text(0xD03B);
            this.BtnPrint.Click += new EventHandler(this.BtnPrint_Click);
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(18, 151);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(984, 419);
            this.Gc.TabIndex = 5;
            this.Gc.ViewCollection.AddRange(new BaseView[] { this.Gv });
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9f);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9f);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            this.TxtDateFrom.EditValue = null;
            this.TxtDateFrom.Location = new System.Drawing.Point(180, 43);
            this.TxtDateFrom.Name = "TxtDateFrom";
            this.TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            this.TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Size = new System.Drawing.Size(80, 38);
            this.TxtDateFrom.StyleController = this.layoutControl1;
            this.TxtDateFrom.TabIndex = 0;
            // 
            // TxtDateTo
            // 
            this.TxtDateTo.EditValue = null;
            this.TxtDateTo.Location = new System.Drawing.Point(22, 43);
            this.TxtDateTo.Name = "TxtDateTo";
            this.TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.TxtDateTo.Properties.Appearance.Options.UseFont = true;
            this.TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Size = new System.Drawing.Size(84, 38);
            this.TxtDateTo.StyleController = this.layoutControl1;
            this.TxtDateTo.TabIndex = 2;
            // 
            // LkpCashBox
            // 
            this.LkpCashBox.Location = new System.Drawing.Point(810, 43);
            this.LkpCashBox.Name = "LkpCashBox";
            this.LkpCashBox.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.LkpCashBox.Properties.Appearance.Options.UseFont = true;
            this.LkpCashBox.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCashBox.Properties.NullText = "";
            this.LkpCashBox.Properties.PopupView = this.gridLookUpEdit1View2;
            this.LkpCashBox.Size = new System.Drawing.Size(120, 38);
            this.LkpCashBox.StyleController = this.layoutControl1;
            this.LkpCashBox.TabIndex = 3;
            // 
            // gridLookUpEdit1View2
            // 
            this.gridLookUpEdit1View2.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View2.Name = "gridLookUpEdit1View2";
            this.gridLookUpEdit1View2.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View2.OptionsView.ShowGroupPanel = false;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(661, 87);
            this.BtnLoad.Name = "BtnLoad";
            this.BtnLoad.Size = new System.Drawing.Size(337, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 4;
            this.BtnLoad.Text = MelroliaUiTexts.Text(0xD03C);
            this.BtnLoad.Click += new EventHandler(this.BtnLoad_Click);
            // 
            // CmbGranularity
            // 
            this.CmbGranularity.Location = new System.Drawing.Point(661, 43);
            this.CmbGranularity.Name = "CmbGranularity";
            this.CmbGranularity.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.CmbGranularity.Properties.Appearance.Options.UseFont = true;
            this.CmbGranularity.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.CmbGranularity.Properties.PopupSizeable = true;
            this.CmbGranularity.Size = new System.Drawing.Size(82, 38);
            this.CmbGranularity.StyleController = this.layoutControl1;
            this.CmbGranularity.TabIndex = 8;
            // 
            // LkpCostCenters
            // 
            this.LkpCostCenters.Location = new System.Drawing.Point(334, 43);
            this.LkpCostCenters.Name = "LkpCostCenters";
            this.LkpCostCenters.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            this.LkpCostCenters.Properties.Appearance.Options.UseFont = true;
            this.LkpCostCenters.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCostCenters.Properties.NullText = "";
            this.LkpCostCenters.Properties.PopupSizeable = false;
            this.LkpCostCenters.Properties.PopupView = this.gridView11;
            this.LkpCostCenters.Size = new System.Drawing.Size(67, 38);
            this.LkpCostCenters.StyleController = this.layoutControl1;
            this.LkpCostCenters.TabIndex = 7;
            // 
            // gridView11
            // 
            this.gridView11.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            this.gridView11.Name = "gridView11";
            this.gridView11.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView11.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                this.layoutControlGroup1,
                this.layoutControlItem7});
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1020, 588);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.GroupStyle = DevExpress.Utils.GroupStyle.Title;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                this.layoutControlItem1,
                this.layoutControlItem6,
                this.layoutControlItem2,
                this.layoutControlItem5,
                this.layoutControlItem3,
                this.layoutControlItem4,
                this.layoutControlItem9,
                this.layoutControlItem8,
                this.layoutControlItem13,
                this.layoutControlItem10});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Size = new System.Drawing.Size(1014, 133);
            this.layoutControlGroup1.Text = MelroliaUiTexts.Text(0xD03D);
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9f);
            this.layoutControlItem1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem1.Control = this.TxtDateFrom;
            this.layoutControlItem1.Location = new System.Drawing.Point(158, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem1.Size = new System.Drawing.Size(154, 44);
            this.layoutControlItem1.Text = MelroliaUiTexts.Text(0xD03E);
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.BtnLoad;
            this.layoutControlItem6.Location = new System.Drawing.Point(639, 44);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Size = new System.Drawing.Size(343, 36);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9f);
            this.layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem2.Control = this.TxtDateTo;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem2.Size = new System.Drawing.Size(158, 44);
            this.layoutControlItem2.Text = MelroliaUiTexts.Text(0xD03F);
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9f);
            this.layoutControlItem5.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem5.Control = this.LkpCashBox;
            this.layoutControlItem5.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem5.CustomizationFormText = MelroliaUiTexts.Text(0xD040);
            this.layoutControlItem5.Location = new System.Drawing.Point(788, 0);
            this.layoutControlItem5.Name = "layoutControlItem5";
            this.layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem5.Size = new System.Drawing.Size(194, 44);
            this.layoutControlItem5.Text = MelroliaUiTexts.Text(0xD041);
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9f);
            this.layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem3.Control = this.CmbGranularity;
            this.layoutControlItem3.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem3.CustomizationFormText = MelroliaUiTexts.Text(0xD042);
            this.layoutControlItem3.Location = new System.Drawing.Point(639, 0);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Size = new System.Drawing.Size(149, 44);
            this.layoutControlItem3.Text = MelroliaUiTexts.Text(0xD008);
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.ChkCashBoxMode;
            this.layoutControlItem4.Location = new System.Drawing.Point(494, 0);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new System.Drawing.Size(145, 44);
            this.layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.BtnExport;
            this.layoutControlItem9.Location = new System.Drawing.Point(243, 44);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Size = new System.Drawing.Size(209, 36);
            this.layoutControlItem9.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.BtnPrint;
            this.layoutControlItem8.Location = new System.Drawing.Point(452, 44);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new System.Drawing.Size(187, 36);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem13
            // 
            this.layoutControlItem13.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9f);
            this.layoutControlItem13.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem13.Control = this.LkpCostCenters;
            this.layoutControlItem13.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem13.CustomizationFormText = MelroliaUiTexts.Text(0xD043);
            this.layoutControlItem13.Location = new System.Drawing.Point(312, 0);
            this.layoutControlItem13.Name = "layoutControlItem13";
            this.layoutControlItem13.Size = new System.Drawing.Size(182, 44);
            this.layoutControlItem13.Text = MelroliaUiTexts.Text(0xD043);
            this.layoutControlItem13.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem13.TextToControlDistance = 16;
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.Control = this.BtnExportPdf;
            this.layoutControlItem10.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem10.Name = "layoutControlItem10";
            this.layoutControlItem10.Size = new System.Drawing.Size(243, 36);
            this.layoutControlItem10.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new System.Drawing.Point(0, 133);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            this.layoutControlItem7.Size = new System.Drawing.Size(1014, 449);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptDailyReconcile
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7f, 14f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1020, 588);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "RptDailyReconcile";
            this.RightToLeft = RightToLeft.Yes;
            this.Text = MelroliaUiTexts.Text(0xD044);
            this.Load += new EventHandler(this.RptDailyReconcile_Load);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ChkCashBoxMode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCashBox.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbGranularity.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
