/*
 * Shows a company cost report as a grouped, read-only grid for a chosen as-of date and cost
 * center, and can print it or export it. The constructor sets up the grid's columns, grouping,
 * summaries and drawing handlers once, and the Load handler fills the cost-center lookup.
 * BtnLoad_Click runs LoadReportAsync, which queries KashfHisab.GetCompanyCost off the UI thread,
 * shapes the rows through MelroliaCompanyCostService.Prepare and binds them to Gc. Print and PDF
 * read back the bound DataTable and pair it with a column list and a context built from the form's
 * state. asOf, subTitle and _selectedCenterId are shared between loading and printing, so a print
 * shows whatever the last successful load and the current lookup selection left there.
 */
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Ribbon;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraSplashScreen;
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GridView = DevExpress.XtraGrid.Views.Grid.GridView;
using MSG = Localization2.UiStrings;

namespace RalveDor.AppReports.Accounts
{
    public class RptCompanyCost : XtraForm
    {
        /// <summary>
        /// Date of the last load, taken from TxtAsOf without its time. It stays default(DateTime)
        /// until the first load, and BuildReportContext passes it on as DateTo.
        /// </summary>
        private DateTime asOf;
        private string headerText;
        /// <summary>
        /// Set only after a load succeeds, so a failed or cancelled load leaves the previous
        /// subtitle for printing.
        /// </summary>
        private string subTitle;
        /// <summary>
        /// Cost center passed to the query; 0 means all centers and is also the id of the "All" row
        /// added in the Load handler.
        /// </summary>
        private int _selectedCenterId;
        /// <summary>
        /// Guards the row-number handler so it is subscribed once even if ConfigureGridView runs
        /// again. The other handlers avoid duplicates by removing themselves before they are added.
        /// </summary>
        private bool _rowNoHooked;
        /// <summary>
        /// Holds the cost-center lookup data; RptCompanyCost_Load fills it and may add a row to its
        /// table.
        /// </summary>
        private readonly RalveDor.Models.CostCenter xCostCenter = new RalveDor.Models.CostCenter();

        /// <summary>
        /// Replaced on every load. The previous source is cancelled first, and OnFormClosing
        /// cancels the current one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Overlay shown over the grid while loading; null when none is shown or ShowOverlay could
        /// not create one.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        private readonly StandardGridPrintExportService _printExport = new StandardGridPrintExportService();

        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraEditors.DateEdit TxtAsOf;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraEditors.SimpleButton BtnLoad;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraEditors.SimpleButton BtnPrint;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraEditors.CheckEdit ChkIncludeLiab;
        private DevExpress.XtraEditors.CheckEdit ChkIncludeEquity;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraEditors.CheckEdit ChkShowNetInvestment;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraEditors.GridLookUpEdit LkpCostCenters;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraEditors.SimpleButton BtnExportPdf;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;

        public RptCompanyCost()
        {
            // The designer must run first, because ConfigureGridView reads Gc.MainView and returns
            // without doing anything while it is null.
            this.InitializeComponent();

            // Hides the stand-alone PDF button's layout item; PDF stays reachable through the
            // format choice in BtnExport_Click.
            this.layoutControlItem11.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            this.TxtAsOf.DateTime = DateTime.Now.Date;
            this.headerText = MSG.CompanyCost;
            this.subTitle = string.Empty;

            this.ConfigureGridView();
        }

        #region ========== Grid Configuration ==========
        /// <summary>
        /// Rebuilds the main view from scratch: it clears columns, group summaries and sort, then
        /// adds every column, sort, summary and handler. The whole change sits inside
        /// BeginUpdate/EndUpdate, and the finally block applies the header presentation and ends
        /// the update even if a step throws.
        /// </summary>
        private void ConfigureGridView()
        {
            GridView gridView = this.Gc?.MainView as GridView;
            if (gridView == null)
                return;

            gridView.BeginUpdate();

            try
            {
                gridView.Columns.Clear();
                gridView.GroupSummary.Clear();
                gridView.SortInfo.Clear();

                gridView.OptionsBehavior.ReadOnly = true;
                gridView.OptionsBehavior.Editable = false;
                gridView.OptionsBehavior.AutoExpandAllGroups = true;
                // Overrides the designer's ShowGroupPanel = false on the same view.
                gridView.OptionsView.ShowGroupPanel = true;
                gridView.OptionsView.ColumnAutoWidth = false;
                gridView.OptionsView.ShowFooter = true;
                gridView.OptionsView.RowAutoHeight = true;
                gridView.OptionsView.GroupFooterShowMode = GroupFooterShowMode.Hidden;
                gridView.OptionsView.ShowGroupedColumns = false;
                gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
                gridView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;

                gridView.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
                gridView.Appearance.HeaderPanel.TextOptions.VAlignment = VertAlignment.Center;
                gridView.Appearance.HeaderPanel.Font = new System.Drawing.Font(MSG.ArabicFont, 10.5F, System.Drawing.FontStyle.Bold);
                gridView.Appearance.Row.Font = new System.Drawing.Font(MSG.ArabicFont, 10F);
                gridView.Appearance.GroupRow.Font = new System.Drawing.Font(MSG.ArabicFont, 10.5F, System.Drawing.FontStyle.Bold);
                gridView.ColumnPanelRowHeight = 36;
                gridView.RowHeight = 28;
                gridView.GroupRowHeight = 30;

                // Unbound integer column whose values come from GridView_CustomUnboundColumnData
                // rather than from the DataTable.
                GridColumn colRowNo = gridView.Columns.AddField(MSG.RowNumberFieldName);
                colRowNo.Caption = MSG.NoHeader();
                colRowNo.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
                colRowNo.Visible = true;
                colRowNo.VisibleIndex = 0;
                colRowNo.Width = 50;
                colRowNo.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
                colRowNo.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;

                if (!_rowNoHooked)
                {
                    gridView.CustomUnboundColumnData += GridView_CustomUnboundColumnData;
                    _rowNoHooked = true;
                }

                // The group column is hidden and used only for grouping (GroupIndex 0 below). With
                // ShowGroupedColumns false it appears only as the group-row caption.
                GridColumn colGroup = gridView.Columns.AddVisible(MSG.CostDetailGroupFieldName, MSG.CostDetailGroupCaption);
                colGroup.Width = 180;
                colGroup.Visible = false;

                GridColumn colNo = gridView.Columns.AddVisible(MSG.costfiledhesaebNO, MSG.costheaderhesaebNO);
                colNo.VisibleIndex = 1;
                colNo.Width = 105;
                colNo.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;

                GridColumn colName = gridView.Columns.AddVisible(MSG.costcolum1, MSG.costheaderhesaebName);
                colName.VisibleIndex = 2;
                colName.Width = 280;
                colName.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;

                GridColumn colGroupName = gridView.Columns.AddVisible(MSG.costcolum11Id, MSG.costheaderhesaebkind1Name);
                colGroupName.VisibleIndex = 3;
                colGroupName.Width = 95;
                colGroupName.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;

                GridColumn colCost = gridView.Columns.AddVisible(MSG.costcolum4Cost, MSG.costheaderhesaebCost);
                colCost.VisibleIndex = 4;
                colCost.Width = 130;
                colCost.DisplayFormat.FormatType = FormatType.Numeric;
                // Cell text for this column is replaced in GridView_CustomColumnDisplayText, so
                // this format mainly matters where the display-text event is not used.
                colCost.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                ConfigureMoneyHeader(colCost);

                GridColumn colFundPercent = gridView.Columns.AddVisible(MSG.FundPercentFieldName, MSG.costheaderhesaebFundPercent);
                colFundPercent.VisibleIndex = 5;
                colFundPercent.Width = 110;
                colFundPercent.DisplayFormat.FormatType = FormatType.Custom;
                // Both percent columns hold fractions; the display-text handler scales them by 100
                // before formatting.
                colFundPercent.DisplayFormat.FormatString = MSG.PercentCostFormat;
                ConfigureMoneyHeader(colFundPercent);

                GridColumn colFundStat = gridView.Columns.AddVisible(MSG.FundStatFieldName, MSG.costheaderhesaebFundStat);
                colFundStat.VisibleIndex = 6;
                colFundStat.Width = 115;
                colFundStat.DisplayFormat.FormatType = FormatType.Custom;
                colFundStat.DisplayFormat.FormatString = MSG.PercentCostFormat;
                ConfigureMoneyHeader(colFundStat);

                // These fields are added but hidden, so they stay in the view without being shown.
                gridView.Columns.AddField(MSG.cost8Id).Visible = false;
                gridView.Columns.AddField(MSG.CostCenterIdFieldName).Visible = false;

                colGroup.GroupIndex = 0;
                // Rows sort by group, then account number, then name. Because the group column is
                // also grouped, its sort decides the group order.
                gridView.SortInfo.Add(new GridColumnSortInfo(colGroup, DevExpress.Data.ColumnSortOrder.Ascending));
                gridView.SortInfo.Add(new GridColumnSortInfo(colNo, DevExpress.Data.ColumnSortOrder.Ascending));
                gridView.SortInfo.Add(new GridColumnSortInfo(colName, DevExpress.Data.ColumnSortOrder.Ascending));

                colCost.Summary.Clear();
                // The footer total is a Custom summary, so its value comes from
                // GridView_CustomSummaryCalculate and not from summing the visible cells.
                colCost.Summary.Add(new GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Custom, MSG.costcolum4Cost, MelroliaMoneyPrint.SummaryFormat(MSG.CompanySummaryTotal)));

                gridView.GroupSummary.Clear();
                // Group footers are hidden (GroupFooterShowMode.Hidden), so this built-in Sum
                // shows in the group rows.
                gridView.GroupSummary.Add(new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Sum, MSG.costcolum4Cost, colCost, MelroliaMoneyPrint.SummaryFormat(MSG.CompanySummaryGroup)));

                gridView.CustomSummaryCalculate -= GridView_CustomSummaryCalculate;
                gridView.CustomSummaryCalculate += GridView_CustomSummaryCalculate;

                // Two RowStyle handlers are attached. The total-row handler sets HighPriority, and
                // the data-row handler skips total rows, so the two never style the same row.
                gridView.RowStyle -= GridView_RowStyle;
                gridView.RowStyle += GridView_RowStyle;

                gridView.RowStyle -= GridView_DataRowStyle;
                gridView.RowStyle += GridView_DataRowStyle;

                gridView.CustomDrawGroupRow -= GridView_CustomDrawGroupRow;
                gridView.CustomDrawGroupRow += GridView_CustomDrawGroupRow;

                gridView.CustomColumnDisplayText -= this.GridView_CustomColumnDisplayText;
                gridView.CustomColumnDisplayText += this.GridView_CustomColumnDisplayText;
            }
            finally
            {
                ConfigureGridHeaderPresentation(gridView);
                gridView.EndUpdate();
            }
        }

        /// <summary>
        /// Numbers rows from the row's index in the bound table plus one, so index 0 shows 1. The
        /// numbers follow the DataTable order rather than the grid's sorting and grouping.
        /// </summary>
        private void GridView_CustomUnboundColumnData(object sender, CustomColumnDataEventArgs e)
        {
            if (e.Column.FieldName != MSG.RowNumberFieldName || !e.IsGetData)
                return;

            e.Value = e.ListSourceRowIndex + 1;
        }

        /// <summary>
        /// Applies the alignment shared by the amount and percent columns: cells near-aligned and
        /// centered vertically, headers centered both ways.
        /// </summary>
        private void ConfigureMoneyHeader(GridColumn column)
        {
            if (column == null)
                return;

            column.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;
            column.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;
            column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            column.AppearanceHeader.TextOptions.VAlignment = VertAlignment.Center;
        }

        /// <summary>
        /// Runs from the finally block of ConfigureGridView, so these settings apply even when
        /// column setup fails part way.
        /// </summary>
        private void ConfigureGridHeaderPresentation(GridView gridView)
        {
            if (gridView == null)
                return;

            gridView.Appearance.Row.TextOptions.VAlignment = VertAlignment.Center;
            gridView.Appearance.HeaderPanel.TextOptions.WordWrap = WordWrap.NoWrap;
            gridView.Appearance.Row.TextOptions.WordWrap = WordWrap.NoWrap;
            gridView.OptionsView.AllowHtmlDrawHeaders = true;
        }

        /// <summary>
        /// Sets each group row's text to the group value alone. A null, DBNull or blank value falls
        /// back to the group column caption, so no group row is drawn without a label.
        /// </summary>
        private void GridView_CustomDrawGroupRow(object sender, RowObjectCustomDrawEventArgs e)
        {
            GridGroupRowInfo groupRow = e.Info as GridGroupRowInfo;
            GridView gridView = sender as GridView;
            if (groupRow == null || gridView == null)
                return;

            object groupValue = gridView.GetGroupRowValue(groupRow.RowHandle, gridView.Columns[MSG.CostDetailGroupFieldName]);
            string groupName = groupValue == null || groupValue == DBNull.Value
                ? string.Empty
                : Convert.ToString(groupValue);

            groupRow.GroupText = string.IsNullOrWhiteSpace(groupName)
                ? MSG.CostDetailGroupCaption
                : groupName;
        }

        /// <summary>
        /// Handles only the footer summary on the cost field. Start sets the total to 0m, the
        /// per-row Calculate steps are ignored, and Finalize replaces the total with
        /// MelroliaCompanyCostService.GrandTotal computed over the whole bound DataTable. If no
        /// DataTable is bound, the total stays at 0m.
        /// </summary>
        private void GridView_CustomSummaryCalculate(object sender, CustomSummaryEventArgs e)
        {
            if (!(sender is GridView grid))
                return;

            if (!(e.Item is GridSummaryItem item) || item.FieldName != MSG.costcolum4Cost)
                return;

            if (e.SummaryProcess == CustomSummaryProcess.Start)
            {
                e.TotalValue = 0m;
                return;
            }

            if (e.SummaryProcess != CustomSummaryProcess.Finalize)
                return;

            DataTable table = Gc?.DataSource as DataTable;
            if (table == null)
                return;

            e.TotalValue = MelroliaCompanyCostService.GrandTotal(table);
        }

        /// <summary>
        /// Tints data rows by the text in the kind column. Group rows (negative handles) and total
        /// rows are skipped, and any kind other than the three known names keeps the default color.
        /// </summary>
        private void GridView_DataRowStyle(object sender, RowStyleEventArgs e)
        {
            GridView view = sender as GridView;
            if (view == null || e.RowHandle < 0)
                return;

            DataRow row = view.GetDataRow(e.RowHandle);
            if (row == null)
                return;

            // Do not affect the grand total row status
            if (MelroliaCompanyCostService.IsTotalRow(row))
                return;

            // Convert.ToString turns DBNull into an empty string, which matches none of the names,
            // so such rows are left untinted.
            string groupName = Convert.ToString(row[MSG.costcolum11Id]);

            if (groupName == MSG.CostGroupAssetsName)
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(235, 249, 238);
            else if (groupName == MSG.CostGroupLiabsName)
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 240, 235);
            else if (groupName == MSG.CostGroupCapitalName)
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(236, 240, 253);
        }

        /// <summary>
        /// Styles only rows that MelroliaCompanyCostService.IsTotalRow recognizes: bold on a light
        /// gray background with black text. HighPriority keeps this look over the grid's own row
        /// appearance.
        /// </summary>
        private void GridView_RowStyle(object sender, RowStyleEventArgs e)
        {
            GridView view = sender as GridView;
            if (view == null || e.RowHandle < 0)
                return;

            DataRow row = view.GetDataRow(e.RowHandle);
            if (row == null)
                return;

            if (!MelroliaCompanyCostService.IsTotalRow(row))
                return;

            // Builds the bold font from the row's current font, so it keeps the family and size
            // set in ConfigureGridView.
            e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, System.Drawing.FontStyle.Bold);
            e.Appearance.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            e.Appearance.ForeColor = System.Drawing.Color.Black;
            e.HighPriority = true;
        }

        /// <summary>
        /// Leaves null and DBNull cells to the grid's default text. The cost column goes through
        /// FormatMoney. Percent columns are parsed as decimals and multiplied by 100, so 0.125 is
        /// passed to the format as 12.5, while 0 shows the empty marker. Unparseable percent values
        /// keep their default text.
        /// </summary>
        private void GridView_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e.Value == null || e.Value == DBNull.Value)
                return;

            if (e.Column.FieldName == MSG.costcolum4Cost)
            {
                e.DisplayText = this.FormatMoney(e.Value, MelroliaMoneyPrint.BaseColumnFormat);
                return;
            }

            if (e.Column.FieldName == MSG.FundPercentFieldName
                || e.Column.FieldName == MSG.FundStatFieldName)
            {
                if (decimal.TryParse(Convert.ToString(e.Value), out decimal value))
                {
                    e.DisplayText = value == 0m
                        ? MSG.EmptyMarker()
                        : string.Format(MSG.PercentageValueScaledFormat, value * 100m);
                }

                return;
            }
        }

        /// <summary>
        /// Returns an empty string for text that does not parse as a decimal and the empty marker
        /// for zero. A negative amount is written as its absolute value between the negative prefix
        /// and suffix; for example, -1500 becomes prefix + 1500 formatted + suffix.
        /// </summary>
        private string FormatMoney(object value, string numericFormat)
        {
            if (!decimal.TryParse(Convert.ToString(value), out decimal amount))
                return string.Empty;

            if (amount == 0m)
                return MSG.EmptyMarker();

            return amount < 0m
                ? MSG.NegativeMoneyPrefix + Math.Abs(amount).ToString(numericFormat) + MSG.NegativeMoneySuffix
                : amount.ToString(numericFormat);
        }

        #endregion

        #region ========== Async Load ==========
        /// <summary>
        /// Runs one report load. It cancels any earlier load's token, disables the inputs and shows
        /// an overlay, then queries, prepares and binds the table. The finally block always hides
        /// the overlay and re-enables the inputs, whether the load succeeds, is cancelled or fails.
        /// </summary>
        private async Task LoadReportAsync()
        {
            this.asOf = this.TxtAsOf.DateTime.Date;
            this._cts?.Cancel();
            this._cts = new CancellationTokenSource();
            // The token is checked by Task.Run before the delegate starts and once inside it;
            // GetCompanyCost itself is not given the token.
            var ct = this._cts.Token;

            this.SetBusy(true);
            this._overlay = this.ShowOverlay(this.Gc);

            try
            {
                // The check boxes are read here on the UI thread, and only the resulting bools go
                // into the background delegate.
                bool includeLiabs = this.ChkIncludeLiab?.Checked ?? false;
                bool includeEquity = this.ChkIncludeEquity?.Checked ?? false;
                bool showNetInvestment = this.ChkShowNetInvestment?.Checked ?? false;

                DataTable rawTable = null;

                await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    // The delegate reads this.asOf and _selectedCenterId as they are when it runs.
                    // Both were fixed before the await, and the inputs are disabled meanwhile.
                    var objKashf = new RalveDor.Classes.KashfHisab { CurrentCostCenterID = this._selectedCenterId };
                    rawTable = objKashf.GetCompanyCost(this.asOf, includeLiabs, includeEquity);
                }, ct);

                // A null result is replaced by an empty named table, so Prepare and the binding
                // below never receive null.
                if (rawTable == null)
                    rawTable = new DataTable(MSG.CompanyCost);

                MelroliaCompanyCostService.CompanyCostTotals totals;
                var preparedTable = MelroliaCompanyCostService.Prepare(
                    rawTable,
                    showNetInvestment,
                    out totals);

                GridView gridView = (GridView)this.Gc.MainView;
                // BeginDataUpdate/EndDataUpdate group the rebinding, group expansion and best-fit
                // into one refresh.
                gridView.BeginDataUpdate();
                this.Gc.DataSource = preparedTable;
                gridView.ExpandAllGroups();

                MelroliaUiPerformanceHelper.SafeBestFitColumns(gridView, "حساب دفتر", 150);
                gridView.EndDataUpdate();

                // The middle suffix uses the merge-closing text when either liabilities or equity
                // is included, and the opening text when neither is. The net-investment suffix is
                // added only when that box is checked.
                this.subTitle = MSG.AsOfSubtitlePrefix
                    + AppForms.WpfNative.DaqiqFormats.FormatDate(this.asOf)
                    + (includeLiabs || includeEquity ? MSG.MergeClosingSuffix : MSG.OpeningSubtitleSuffix)
                    + (showNetInvestment ? MSG.NetInvestmentSuffix : string.Empty);
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation
            }
            catch (Exception ex)
            {
                // Logs the failure and then tells the user; nothing is rethrown, so
                // BtnLoad_Click's own catch sees only exceptions thrown outside this block.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, MSG.CompanyCostLoadFailureTitle, GetType().Name, null, MSG.CompanyCostLoadFailureMessage, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show(MSG.CompanyCostLoadFailureMessage, MSG.SystemName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.HideOverlay();
                this.SetBusy(false);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the parent is missing, disposed, hidden or has no
        /// handle yet, or when showing the overlay throws. Callers treat null as "no overlay".
        /// </summary>
        private IOverlaySplashScreenHandle ShowOverlay(System.Windows.Forms.Control parent)
        {
            try
            {
                if (parent == null || parent.IsDisposed || parent.Disposing || !parent.Visible || !parent.IsHandleCreated)
                    return null;

                return SplashScreenManager.ShowOverlayForm(parent);
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            catch (Exception)
            {
                // Ignore overlay errors
            }

            return null;
        }

        /// <summary>
        /// Safe to call repeatedly: with no overlay it returns at once, and any error while closing
        /// is swallowed. The field is cleared either way.
        /// </summary>
        private void HideOverlay()
        {
            if (this._overlay == null)
                return;

            try
            {
                SplashScreenManager.CloseOverlayForm(this._overlay);
            }
            catch (ObjectDisposedException)
            {
                // Already gone
            }
            catch (InvalidOperationException)
            {
                // Already gone
            }
            catch (Exception)
            {
                // Ignore cleanup errors
            }

            this._overlay = null;
        }

        /// <summary>
        /// The load, print and date controls are used directly; the rest are null-checked before
        /// being toggled.
        /// </summary>
        private void SetBusy(bool busy)
        {
            this.BtnLoad.Enabled = !busy;
            this.BtnPrint.Enabled = !busy;
            this.TxtAsOf.Enabled = !busy;

            if (this.BtnExport != null)
                this.BtnExport.Enabled = !busy;
            if (this.BtnExportPdf != null)
                this.BtnExportPdf.Enabled = !busy;
            if (this.ChkIncludeLiab != null)
                this.ChkIncludeLiab.Enabled = !busy;
            if (this.ChkIncludeEquity != null)
                this.ChkIncludeEquity.Enabled = !busy;
            if (this.ChkShowNetInvestment != null)
                this.ChkShowNetInvestment.Enabled = !busy;
            if (this.LkpCostCenters != null)
                this.LkpCostCenters.Enabled = !busy;
        }

        #endregion

        #region ========== Event Handlers ==========
        /// <summary>
        /// Stops if export is not allowed. Otherwise it asks for a format: PDF goes to ExportPdf
        /// with the template chosen in the dialog, and any other format is handed to the shared
        /// grid export with the chosen format.
        /// </summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {
            if (!Models.MelroliaPrintCenterService.EnsureCanExport(this, null))
                return;

            var result = AppForms.WpfNative.MelroliaPrintChoiceDialog.AskExport(
                this,
                AppForms.WpfNative.DaqiqPrintTemplate.Analytical,
                null,
                this.Text,
                options: new AppForms.WpfNative.MelroliaExportOptions
                {
                    Formats = AppForms.WpfNative.DaqiqExportFormats.Grid
                });
            if (result.IsCancelled)
                return;

            if (result.Format == AppForms.WpfNative.DaqiqExportFormat.Pdf)
            {
                this.ExportPdf(result.TemplateAs<StandardGridPrintExportService.ReportTemplate>());
                return;
            }

            ClsMain.Instance.ExportToExel(this.Text, this.Gc, this, null, null, null, null, null, null, null, null, null, result.Format, null, null, AppForms.WpfNative.DaqiqPrintTemplate.Analytical, AppForms.WpfNative.DaqiqExportFormats.Grid);
        }

        /// <summary>
        /// Prints the bound DataTable with BuildColumns, not the grid itself. With no data bound,
        /// GetTable returns null and the print service receives null; any exception is logged and
        /// shown.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                DataTable table = this.GetTable();
                this._printExport.ShowPrintPreview(
                    this,
                    this.BuildReportContext(),
                    table,
                    this.BuildColumns(),
                    null);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, MSG.CompanyCostPrintFailureTitle, GetType().Name, null, MSG.CompanyCostPrintFailureMessage, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show(MSG.CompanyCostPrintFailureMessage, MSG.SystemName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnExportPdf_Click(object sender, EventArgs e)
        {
            this.ExportPdf();
        }

        /// <summary>
        /// A null template leaves the template choice to the print service; BtnExport_Click passes
        /// the one picked in the export dialog.
        /// </summary>
        private void ExportPdf(StandardGridPrintExportService.ReportTemplate? template = null)
        {
            try
            {
                DataTable table = this.GetTable();
                this._printExport.ExportToPdfWithDialog(
                    this,
                    this.BuildReportContext(),
                    table,
                    this.BuildColumns(),
                    template);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, MSG.CompanyCostPdfFailureTitle, GetType().Name, null, MSG.CompanyCostPdfFailureMessage, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show(MSG.CompanyCostPdfFailureMessage, MSG.SystemName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels any running load and closes the overlay before the base closing logic runs.
            this._cts?.Cancel();
            this.HideOverlay();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// An async void handler, so this catch is the last place an exception from the load can be
        /// handled before it reaches the UI thread unobserved.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await this.LoadReportAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(
                    ex,
                    MSG.CompanyCost, GetType().Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }
        #endregion

        /// <summary>
        /// Returns null when nothing is bound or the bound source is not a DataTable.
        /// </summary>
        private DataTable GetTable()
        {
            return this.Gc?.DataSource as DataTable;
        }

        private StandardGridPrintExportService.ReportContext BuildReportContext()
        {
            // Names the center only when a specific one is selected and the lookup shows text. For
            // example, center 5 gives the center prefix plus its display text, while 0 or blank
            // text gives the all-centers caption.
            string printCenterText = this._selectedCenterId > 0 && !String.IsNullOrWhiteSpace(this.LkpCostCenters.Text)
                ? MSG.CompanyCostCenterPrefix + this.LkpCostCenters.Text
                : MSG.CompanyCostAllCenters;

            return new StandardGridPrintExportService.ReportContext
            {
                Code = GetType().Name,
                Title = String.IsNullOrWhiteSpace(this.headerText) ? MSG.CostRep : this.headerText,
                SubTitle = String.IsNullOrWhiteSpace(this.subTitle)
                    ? printCenterText
                    : printCenterText + MSG.SeparatorSpaced + this.subTitle,
                DateTo = this.asOf,
                PreferLandscape = true,
                FooterNote = MSG.costFootr,
                ShowCompanyIdentity = true,
                ShowCompanyLogo = true,
                ForceRightToLeftColumnOrder = true
            };
        }

        /// <summary>
        /// Column set for printing and PDF, kept parallel to the grid columns. It includes the
        /// group column that the grid hides, and the widths are relative weights. The percent
        /// columns are marked as fractions, matching the scaling by 100 on screen.
        /// </summary>
        private System.Collections.Generic.List<StandardGridPrintExportService.GridColumnDefinition> BuildColumns()
        {
            return new System.Collections.Generic.List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = MSG.RowNumberFieldName, Caption = MSG.NoHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.55f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = MSG.CostDetailGroupFieldName, Caption = MSG.CostDetailGroupCaption, DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.45f, Alignment = HorzAlignment.Near },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = MSG.costfiledhesaebNO, Caption = MSG.costheaderhesaebNO, DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.95f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = MSG.costcolum1, Caption = MSG.costheaderhesaebName, DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 2.35f, Alignment = HorzAlignment.Near },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = MSG.costcolum11Id, Caption = MSG.costheaderhesaebkind1Name, DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.95f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = MSG.costcolum4Cost, Caption = MSG.costheaderhesaebCost, DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.0f, Alignment = HorzAlignment.Near, FormatString = MSG.PrintMoneyHeaderFormat },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = MSG.FundPercentFieldName, Caption = MSG.costheaderhesaebFundPercent, DataType = StandardGridPrintExportService.ColumnDataType.Percentage, WidthWeight = 0.95f, Alignment = HorzAlignment.Near, FormatString = MSG.PrintMoneyHeaderFormat, PercentageValueIsFraction = true },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = MSG.FundStatFieldName, Caption = MSG.costheaderhesaebFundStat, DataType = StandardGridPrintExportService.ColumnDataType.Percentage, WidthWeight = 0.95f, Alignment = HorzAlignment.Near, FormatString = MSG.PrintMoneyHeaderFormat, PercentageValueIsFraction = true }
            };
        }

        /// <summary>
        /// Loads the cost-center list and makes sure a row with id 0 exists at the top, adding one
        /// with the all-centers caption if needed. It then binds the lookup, selects 0, and only
        /// after that attaches the change handler, so the initial selection does not fire it.
        /// _selectedCenterId is already 0 at that point.
        /// </summary>
        private void RptCompanyCost_Load(object sender, EventArgs e)
        {
            xCostCenter.Data_Get_Lkp();
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // Look for an existing "All" row
                var defaultRow = xCostCenter.Dt_Get_Lkp.AsEnumerable()
                    .FirstOrDefault(r => System.Convert.ToInt32(r[MSG.Codeid]) == 0);

                if (defaultRow == null)
                {
                    // Add "All" row
                    DataRow allRow = xCostCenter.Dt_Get_Lkp.NewRow();
                    allRow[MSG.Codeid] = 0;
                    allRow[MSG.btwebName] = MSG.CompanyCostAllCenters;
                    // The extra id column is set to DBNull only when the lookup table has it, so
                    // tables without it still accept the new row.
                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains(MSG.CiDId))
                        allRow[MSG.CiDId] = DBNull.Value;
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(allRow, 0);
                }
            }

            this.SetupLookUpEdit(this.LkpCostCenters, xCostCenter.Dt_Get_Lkp, MSG.btwebName, MSG.Codeid);
            this.LkpCostCenters.EditValue = 0; // Select "All"
            this.LkpCostCenters.EditValueChanged += LkpCostCenters_EditValueChanged;
        }

        /// <summary>
        /// Resets to 0 first, so a null or non-numeric value means all centers; only an integer
        /// edit value replaces it.
        /// </summary>
        private void LkpCostCenters_EditValueChanged(object sender, EventArgs e)
        {
            _selectedCenterId = 0;
            if (this.LkpCostCenters.EditValue != null && int.TryParse(this.LkpCostCenters.EditValue.ToString(), out int val))
            {
                _selectedCenterId = val;
            }
        }

        /// <summary>
        /// Binds a grid lookup and builds its popup columns from the data source. The value column
        /// is hidden when it differs from the display column, and headers, indicator and footer are
        /// turned off. The edit value is cleared at the end, so callers must set their selection
        /// afterwards.
        /// </summary>
        private void SetupLookUpEdit(DevExpress.XtraEditors.GridLookUpEdit lookUpEdit, DataTable dataSource, string displayMember, string valueMember)
        {
            lookUpEdit.Properties.DataSource = dataSource;
            lookUpEdit.Properties.DisplayMember = displayMember;
            lookUpEdit.Properties.ValueMember = valueMember;
            lookUpEdit.Properties.PopulateViewColumns();
            var view = lookUpEdit.Properties.View;
            if (view != null)
            {
                if (displayMember != valueMember && view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;

                view.OptionsView.ShowColumnHeaders = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowFooter = false;
            }
            lookUpEdit.EditValue = null;
        }

        /// <summary>
        /// Disposes the designer's component container, then defers to the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region ========== Designer ==========
        /// <summary>
        /// Designer-generated layout: a filter group above the grid, with right-to-left mirroring,
        /// BtnLoad as the AcceptButton so Enter starts a load, and the Load handler wired here. The
        /// main view's settings made here are later partly overridden by ConfigureGridView.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.TxtAsOf = new DevExpress.XtraEditors.DateEdit();
            this.BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            this.ChkIncludeLiab = new DevExpress.XtraEditors.CheckEdit();
            this.ChkIncludeEquity = new DevExpress.XtraEditors.CheckEdit();
            this.ChkShowNetInvestment = new DevExpress.XtraEditors.CheckEdit();
            this.BtnExport = new DevExpress.XtraEditors.SimpleButton();
            this.LkpCostCenters = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView11 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.BtnExportPdf = new DevExpress.XtraEditors.SimpleButton();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAsOf.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAsOf.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkIncludeLiab.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkIncludeEquity.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkShowNetInvestment.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.BtnPrint);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Controls.Add(this.TxtAsOf);
            this.layoutControl1.Controls.Add(this.BtnLoad);
            this.layoutControl1.Controls.Add(this.ChkIncludeLiab);
            this.layoutControl1.Controls.Add(this.ChkIncludeEquity);
            this.layoutControl1.Controls.Add(this.ChkShowNetInvestment);
            this.layoutControl1.Controls.Add(this.BtnExport);
            this.layoutControl1.Controls.Add(this.LkpCostCenters);
            this.layoutControl1.Controls.Add(this.BtnExportPdf);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = MSG.LayoutControl1Name();
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1003, 753);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = MSG.LayoutControl1Name();
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(473, 88);
            this.BtnPrint.Name = MSG.BtnPrintName();
            this.BtnPrint.Size = new System.Drawing.Size(232, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 7;
            this.BtnPrint.Text = MSG.BtnPrintText();
            this.BtnPrint.Click += new System.EventHandler(this.BtnPrint_Click);
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(18, 152);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = MSG.GcName();
            this.Gc.Size = new System.Drawing.Size(967, 583);
            this.Gc.TabIndex = 8;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = MSG.GvName();
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtAsOf
            // 
            this.TxtAsOf.EditValue = null;
            this.TxtAsOf.Location = new System.Drawing.Point(711, 44);
            this.TxtAsOf.Name = MSG.TxtAsOfName();
            this.TxtAsOf.Properties.Appearance.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.TxtAsOf.Properties.Appearance.Options.UseFont = true;
            this.TxtAsOf.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtAsOf.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtAsOf.Size = new System.Drawing.Size(154, 38);
            this.TxtAsOf.StyleController = this.layoutControl1;
            this.TxtAsOf.TabIndex = 2;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(711, 88);
            this.BtnLoad.Name = MSG.BtnLoadName();
            this.BtnLoad.Size = new System.Drawing.Size(270, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 6;
            this.BtnLoad.Text = MSG.BtnLoadText();
            this.BtnLoad.Click += new System.EventHandler(this.BtnLoad_Click);
            // 
            // ChkIncludeLiab
            // 
            this.ChkIncludeLiab.Location = new System.Drawing.Point(145, 44);
            this.ChkIncludeLiab.Name = MSG.ChkIncludeLiabName;
            this.ChkIncludeLiab.Properties.Appearance.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.ChkIncludeLiab.Properties.Appearance.Options.UseFont = true;
            this.ChkIncludeLiab.Properties.AutoHeight = false;
            this.ChkIncludeLiab.Properties.Caption = MSG.IncludeLiabCaption;
            this.ChkIncludeLiab.Size = new System.Drawing.Size(124, 38);
            this.ChkIncludeLiab.StyleController = this.layoutControl1;
            this.ChkIncludeLiab.TabIndex = 9;
            // 
            // ChkIncludeEquity
            // 
            this.ChkIncludeEquity.Location = new System.Drawing.Point(275, 44);
            this.ChkIncludeEquity.Name = MSG.ChkIncludeEquityName;
            this.ChkIncludeEquity.Properties.Appearance.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.ChkIncludeEquity.Properties.Appearance.Options.UseFont = true;
            this.ChkIncludeEquity.Properties.AutoHeight = false;
            this.ChkIncludeEquity.Properties.Caption = MSG.IncludeEquityCaption;
            this.ChkIncludeEquity.Size = new System.Drawing.Size(155, 38);
            this.ChkIncludeEquity.StyleController = this.layoutControl1;
            this.ChkIncludeEquity.TabIndex = 10;
            // 
            // ChkShowNetInvestment
            // 
            this.ChkShowNetInvestment.Location = new System.Drawing.Point(22, 44);
            this.ChkShowNetInvestment.Name = MSG.ChkShowNetInvestmentName;
            this.ChkShowNetInvestment.Properties.Appearance.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.ChkShowNetInvestment.Properties.Appearance.Options.UseFont = true;
            this.ChkShowNetInvestment.Properties.AutoHeight = false;
            this.ChkShowNetInvestment.Properties.Caption = MSG.ShowNetInvestmentCaption;
            this.ChkShowNetInvestment.Size = new System.Drawing.Size(117, 38);
            this.ChkShowNetInvestment.StyleController = this.layoutControl1;
            this.ChkShowNetInvestment.TabIndex = 11;
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new System.Drawing.Point(275, 88);
            this.BtnExport.Name = MSG.BtnExportName();
            this.BtnExport.Size = new System.Drawing.Size(192, 30);
            this.BtnExport.StyleController = this.layoutControl1;
            this.BtnExport.TabIndex = 12;
            this.BtnExport.Text = MSG.BtnExportText();
            this.BtnExport.Click += new System.EventHandler(this.BtnExport_Click);
            // 
            // LkpCostCenters
            // 
            this.LkpCostCenters.Location = new System.Drawing.Point(436, 44);
            this.LkpCostCenters.Name = MSG.LkpCostCentersName();
            this.LkpCostCenters.Properties.Appearance.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.LkpCostCenters.Properties.Appearance.Options.UseFont = true;
            this.LkpCostCenters.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCostCenters.Properties.NullText = MSG.EmptyValueText();
            this.LkpCostCenters.Properties.PopupSizeable = false;
            this.LkpCostCenters.Properties.PopupView = this.gridView11;
            this.LkpCostCenters.Size = new System.Drawing.Size(160, 38);
            this.LkpCostCenters.StyleController = this.layoutControl1;
            this.LkpCostCenters.TabIndex = 7;
            // 
            // gridView11
            // 
            this.gridView11.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView11.Name = MSG.CostCentersViewName;
            this.gridView11.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView11.OptionsView.ShowGroupPanel = false;
            // 
            // BtnExportPdf
            // 
            this.BtnExportPdf.Appearance.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.BtnExportPdf.Appearance.Options.UseFont = true;
            this.BtnExportPdf.Location = new System.Drawing.Point(22, 88);
            this.BtnExportPdf.Name = MSG.BtnExportPdfName();
            this.BtnExportPdf.Size = new System.Drawing.Size(247, 30);
            this.BtnExportPdf.StyleController = this.layoutControl1;
            this.BtnExportPdf.TabIndex = 7;
            this.BtnExportPdf.Text = MSG.BtnExportPdfText;
            this.BtnExportPdf.Click += new System.EventHandler(this.BtnExportPdf_Click);
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup1,
            this.layoutControlItem7});
            this.Root.Name = MSG.RootName();
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1003, 753);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.AppearanceItemCaption.Font = new System.Drawing.Font(MSG.DefaultFontFamily(), 9F);
            this.layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup1.GroupStyle = DevExpress.Utils.GroupStyle.Light;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem2,
            this.layoutControlItem8,
            this.layoutControlItem5,
            this.layoutControlItem9,
            this.layoutControlItem10,
            this.layoutControlItem3,
            this.layoutControlItem6,
            this.layoutControlItem11});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = MSG.LayoutControlGroup1Name();
            this.layoutControlGroup1.Size = new System.Drawing.Size(997, 134);
            this.layoutControlGroup1.Text = MSG.FilterGroupCaption();
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.TxtAsOf;
            this.layoutControlItem1.Location = new System.Drawing.Point(689, 0);
            this.layoutControlItem1.Name = MSG.LayoutControlItem1Name();
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem1.Size = new System.Drawing.Size(276, 44);
            this.layoutControlItem1.Text = MSG.AsOfCaption();
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.ChkShowNetInvestment;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem2.Name = MSG.LayoutControlItem2Name();
            this.layoutControlItem2.Size = new System.Drawing.Size(123, 44);
            this.layoutControlItem2.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.BtnPrint;
            this.layoutControlItem8.Location = new System.Drawing.Point(451, 44);
            this.layoutControlItem8.Name = MSG.LayoutControlItem8Name();
            this.layoutControlItem8.Size = new System.Drawing.Size(238, 36);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.Control = this.LkpCostCenters;
            this.layoutControlItem5.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem5.CustomizationFormText = MSG.CostCenterCaption();
            this.layoutControlItem5.Location = new System.Drawing.Point(414, 0);
            this.layoutControlItem5.Name = MSG.LayoutControlItem5Name();
            this.layoutControlItem5.Size = new System.Drawing.Size(275, 44);
            this.layoutControlItem5.Text = MSG.CostCenterCaption();
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.ChkIncludeLiab;
            this.layoutControlItem9.Location = new System.Drawing.Point(123, 0);
            this.layoutControlItem9.Name = MSG.LayoutControlItem9Name();
            this.layoutControlItem9.Size = new System.Drawing.Size(130, 44);
            this.layoutControlItem9.TextVisible = false;
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.Control = this.ChkIncludeEquity;
            this.layoutControlItem10.Location = new System.Drawing.Point(253, 0);
            this.layoutControlItem10.Name = MSG.LayoutControlItem10Name;
            this.layoutControlItem10.Size = new System.Drawing.Size(161, 44);
            this.layoutControlItem10.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.BtnExport;
            this.layoutControlItem3.Location = new System.Drawing.Point(253, 44);
            this.layoutControlItem3.Name = MSG.LayoutControlItem3Name();
            this.layoutControlItem3.Size = new System.Drawing.Size(198, 36);
            this.layoutControlItem3.TextVisible = false;
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.BtnLoad;
            this.layoutControlItem6.Location = new System.Drawing.Point(689, 44);
            this.layoutControlItem6.Name = MSG.LayoutControlItem6Name();
            this.layoutControlItem6.Size = new System.Drawing.Size(276, 36);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            this.layoutControlItem11.Control = this.BtnExportPdf;
            this.layoutControlItem11.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem11.CustomizationFormText = MSG.LayoutControlItem11Name;
            this.layoutControlItem11.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem11.Name = MSG.LayoutControlItem11Name;
            this.layoutControlItem11.Size = new System.Drawing.Size(253, 36);
            this.layoutControlItem11.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new System.Drawing.Point(0, 134);
            this.layoutControlItem7.Name = MSG.LayoutControlItem7Name();
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            this.layoutControlItem7.Size = new System.Drawing.Size(997, 613);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptCompanyCost
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1003, 753);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = GetType().Name;
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = MSG.CompanyCostFormTitle;
            this.Load += new System.EventHandler(this.RptCompanyCost_Load);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAsOf.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAsOf.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkIncludeLiab.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkIncludeEquity.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkShowNetInvestment.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
