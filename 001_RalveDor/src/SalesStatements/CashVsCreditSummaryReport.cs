/*
 * Builds the sale-invoice totals report. It queries OpsInventoryReports.GetCashVsCreditSummary for
 * the chosen date range and invoice type. Each returned row becomes a leaf StatementRow with items
 * and cash, plus cost and profit when the user may see them, and all rows are summed into a grand
 * total. The permission flags are read in ConfigureFilters and then used by LoadData, ApplyResult,
 * Columns and PrintColumns. Before ConfigureFilters runs, both flags are false and cost stays
 * hidden. Printing rebuilds a grid table from the same StatementResult, which the output request
 * carries as its Payload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

using tr = Localization2.UiStrings;

namespace SalesStatements
{
    /// <summary>
    /// تقرير "ملخص النقد مقابل الآجل" - الفواتير مقسّمة حسب طريقة الدفع.
    /// يُبرز كم من إيراد المبيعات نقد وكم آجل.
    /// </summary>
    internal sealed class CashVsCreditSummaryReport : ReportSurfaceBase<StatementResult>
    {
        private const string KeyType = "invtype";
        private const string KeyTypeName = "invtype.name";
        private const string PaperCode = "RptOpsCashVsCreditSummary";

        /// <summary>
        /// The invariant culture keeps row sequence codes and title dates the same whatever the
        /// thread culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private StatementGrid _grid;
        private ComboBox _type;
        /// <summary>
        /// This flag is copied into StatementResult.ShowCost. ShowCost controls the cost column,
        /// the cost total, whether cost feeds the amount format, and the cost-hidden chip.
        /// </summary>
        private bool _canViewCost;
        /// <summary>
        /// This flag only counts together with _canViewCost, because ShowProfit is the AND of both
        /// flags. Profit is therefore hidden whenever cost is hidden.
        /// </summary>
        private bool _canViewProfit;

        public CashVsCreditSummaryReport(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, tr.RptOpsCashVsCreditSummary_ScreenTitle(), tr.RptOpsCashVsCreditSummary_Group())
        {
        }

        protected override string NoDataTitle { get { return tr.RptOpsCashVsCreditSummary_EmptyTitle(); } }
        protected override string NoDataHint { get { return tr.RptOpsCashVsCreditSummary_EmptyHint(); } }
        protected override string LoadFailedMessage { get { return tr.RptOpsCashVsCreditSummary_LoadFailed(); } }

        // ================= Filters =================
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // The permissions are read here, while the filters are set up, so they are ready
            // before any LoadData call uses them.
            MelroliaReportCostGuard.ReadScreenPermission(ReportKey, ReportKey, out _canViewCost, out _canViewProfit);
            bar.UseFiscalYear(tr.RptOpsCashVsCreditSummary_FiscalYear())
               .UseDateRange(ReportDateMode.Range, null);

            _type = ReportHelpers4.CreateComboBox(tr.RptOpsCashVsCreditSummary_FilterType(), Types());
            bar.AddCustomField(tr.RptOpsCashVsCreditSummary_FilterType(), _type, 1, 190);
            // Restores the combo selection from the bar's saved state and passes the all-types
            // caption as the fallback choice.
            ReportHelpers4.SelectChoice(_type, bar.SavedState, tr.RptOpsCashVsCreditSummary_AllTypes());
            // Every query built from the bar gets the current type choice written into it by
            // OnQueryBuilding.
            bar.QueryBuilding += OnQueryBuilding;
        }

        private void OnQueryBuilding(ReportQueryBuilder add)
        {
            // The choice is stored under ChoiceKey. TypeScope later reads query.Choice with the
            // same key, so the two keys must stay the same.
            ReportHelpers4.StoreComboChoice(add, _type, tr.RptOpsCashVsCreditSummary_AllTypes(),
                tr.RptOpsCashVsCreditSummary_ChoiceKey(), tr.RptOpsCashVsCreditSummary_FilterType());
        }

        private static IEnumerable<NamedItem> Types()
        {
            // Adds one item per sale-scope kind, using the kind number as the id and
            // MelroliaInvoiceKinds.Name as the caption.
            foreach (int kind in MelroliaInvoiceKinds.SaleScopeKinds)
            {
                yield return new NamedItem(kind, MelroliaInvoiceKinds.Name(kind));
            }
        }

        // ================= Content =================
        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = tr.NoHeader(),
                CodeWidth = 54,
                CaptionHeader = tr.RptAtoms_Caption(),
                CaptionMinWidth = 200
            };
            // Rows carry no drill-down, so the drill column is turned off.
            _grid.ShowDrillColumn = false;
            // Registering the grid as PrimaryGrid hands it to the base surface.
            PrimaryGrid = _grid;
            return _grid;
        }

        // ================= Load =================
        protected override StatementResult LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // Profit needs both permissions. For example, cost allowed but profit denied gives
            // ShowCost true and ShowProfit false.
            StatementResult result = new StatementResult { ShowCost = _canViewCost, ShowProfit = _canViewCost && _canViewProfit };
            OpsInventoryReports legacy = new OpsInventoryReports();
            // The all-types caption is passed so the helper can tell the "all" choice apart from a
            // specific invoice type when it resolves the id.
            DataTable dt = legacy.GetCashVsCreditSummary(query.DateFrom, query.DateTo, ReportHelpers4.GetQueryChoiceId(query, tr.RptOpsCashVsCreditSummary_AllTypes()));
            // Checking for cancellation right after the database call skips all row processing if
            // the user cancelled while the query ran.
            cancellationToken.ThrowIfCancellationRequested();
            // A null or empty table returns a result with no rows and no Total. HasData then
            // reports no data.
            if (dt == null || dt.Rows.Count == 0) { return result; }

            // This collects only the amounts that will actually be shown, so hidden cost or profit
            // never affects the amount format. Item counts are never added.
            List<decimal> values = new List<decimal>();
            decimal totalItems = 0; decimal totalCash = 0; decimal totalCost = 0; decimal totalProfit = 0;
            // A one-based running number fills the Code column: the first row gets "1".
            int seq = 0;
            foreach (DataRow row in dt.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                seq++;
                decimal items = ReportHelpers4.GetDecimalValue(row, tr.RptOpsCashVsCreditSummary_Column_Items());
                decimal cash = ReportHelpers4.GetDecimalValue(row, tr.RptOpsCashVsCreditSummary_Column_Cash());
                decimal cost = ReportHelpers4.GetDecimalValue(row, tr.RptOpsCashVsCreditSummary_Column_Cost());
                decimal profit = ReportHelpers4.GetDecimalValue(row, tr.RptOpsCashVsCreditSummary_Column_Profit());
                // The caption comes from the type-name column at level 0. The row Key comes from
                // the type column.
                StatementRow grid = new StatementRow(StatementRowKind.Leaf, ReportHelpers4.GetStringValue(row, tr.RptOpsCashVsCreditSummary_Column_TypeName()), 0)
                {
                    Key = ReportHelpers4.GetStringValue(row, tr.RptOpsCashVsCreditSummary_KeyType()),
                    Code = seq.ToString(Inv)
                };
                grid.Set(tr.RptOpsCashVsCreditSummary_Column_Items(), items).Set(tr.RptOpsCashVsCreditSummary_Column_Cash(), cash);
                // Cost and profit are always read and summed, but they are set on the row only
                // when they are visible.
                if (result.ShowCost) { grid.Set(tr.RptOpsCashVsCreditSummary_Column_Cost(), cost); }
                if (result.ShowProfit) { grid.Set(tr.RptOpsCashVsCreditSummary_Column_Profit(), profit); }
                result.Rows.Add(grid);

                // Totals add up every row. For example, cash values 100 and 250 give a totalCash
                // of 350.
                totalItems += items; totalCash += cash; totalCost += cost; totalProfit += profit;
                // With cost shown and profit hidden, each row adds two values: cash and cost.
                values.Add(cash);
                if (result.ShowCost) { values.Add(cost); }
                if (result.ShowProfit) { values.Add(profit); }
            }

            // One format is computed across all visible amounts, so every amount column shares the
            // same formatting.
            result.Format = ReportAmountFormat.ForValues(values, null);
            // The grand row reuses ItemCodeHeader as its caption and gets its own grid total key.
            result.Total = new StatementRow(StatementRowKind.Grand, tr.ItemCodeHeader(), 0) { Key = tr.RptOpsCashVsCreditSummary_GridTotalKey() };
            result.Total.Set(tr.RptOpsCashVsCreditSummary_Column_Items(), totalItems).Set(tr.RptOpsCashVsCreditSummary_Column_Cash(), totalCash);
            if (result.ShowCost) { result.Total.Set(tr.RptOpsCashVsCreditSummary_Column_Cost(), totalCost); }
            if (result.ShowProfit) { result.Total.Set(tr.RptOpsCashVsCreditSummary_Column_Profit(), totalProfit); }
            return result;
        }

        protected override bool HasData(StatementResult result)
        {
            // A result counts as data only if at least one leaf row was loaded. A Total alone does
            // not count.
            return result != null && result.Rows.Count > 0;
        }

        // ================= Result =================
        protected override void ApplyResult(ReportQuery query, StatementResult result)
        {
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(Columns(result));
            // The total is passed as a footer only when rows exist and Total is set. Otherwise the
            // footer argument is null.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 && result.Total != null ? new[] { result.Total } : null);

            // The query's chips are copied into a mutable list. A basis chip is always added, and
            // a warning chip is added when cost is hidden.
            List<ReportChip> chips = new List<ReportChip>(query.BuildChips(null, false));
            chips.Add(new ReportChip(tr.RptAtoms_Basis(), string.Empty, tr.RptOpsCashVsCreditSummary_ChipBasis(), ReportChipTone.Neutral, tr.RptOpsCashVsCreditSummary_ChipBasisTitle()));
            if (!result.ShowCost)
            {
                chips.Add(new ReportChip(tr.RptAtoms_CostMethod(), string.Empty, tr.RptOpsCashVsCreditSummary_ChipCostHidden(), ReportChipTone.Warning, tr.RptOpsCashVsCreditSummary_ChipCostHiddenTitle()));
            }
            SetChips(chips);
            // The title is the prefix, then the start date, the separator and the end date,
            // formatted with the localized pattern but invariant culture.
            SetDynamicTitle(tr.RptOpsCashVsCreditSummary_TitlePrefix() + query.DateFrom.ToString(tr.OpsWpfReport_DateFormat(), Inv) + tr.OpsWpfReport_DateSep() + query.DateTo.ToString(tr.OpsWpfReport_DateFormat(), Inv));
        }

        // ================= Print/Export =================
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Printing and export go through Build. No second delegate is supplied.
            return new DelegateReportPrintBuilder(Build, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // If the base returns null, it is passed through unchanged. Otherwise this sets the
            // report key, the analytical template and portrait orientation.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.ReportKey = tr.RptOpsCashVsCreditSummary_ReportKey();
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = false;
            }
            return request;
        }

        /// <summary>
        /// These columns mirror what LoadData sets on the rows. Item count is an integer column 110
        /// wide, and each amount column is 120 wide with no extra format argument.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> Columns(StatementResult result)
        {
            yield return ReportColumnDefinition.Integer(tr.RptOpsCashVsCreditSummary_Column_Items(), tr.OpsWpfReport_ColItems(), 110);
            yield return ReportColumnDefinition.Amount(tr.RptOpsCashVsCreditSummary_Column_Cash(), tr.RptOpsCashVsCreditSummary_ColCash(), null, 120);
            if (result.ShowCost)
            {
                yield return ReportColumnDefinition.Amount(tr.RptOpsCashVsCreditSummary_Column_Cost(), tr.OpsWpfReport_ColCost(), null, 120);
            }
            if (result.ShowProfit)
            {
                yield return ReportColumnDefinition.Amount(tr.RptOpsCashVsCreditSummary_Column_Profit(), tr.OpsWpfReport_ColProfit(), null, 120);
            }
        }

        /// <summary>
        /// This is the print counterpart of Columns, with a 50-wide sequence column and a 140-wide
        /// caption column added in front. The cost and profit conditions must stay in step with
        /// Columns and LoadData.
        /// </summary>
        private static List<StandardGridPrintExportService.GridColumnDefinition> PrintColumns(StatementResult result)
        {
            List<StandardGridPrintExportService.GridColumnDefinition> columns = new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                ReportHelpers4.CreateIntegerColumn(50),
                ReportHelpers4.CreateColumn(tr.RptAtoms_CaptionField(), tr.RptAtoms_Caption(), StandardGridPrintExportService.ColumnDataType.Text, 140, HorzAlignment.Near, null),
                ReportHelpers4.CreateColumn(tr.RptOpsCashVsCreditSummary_Column_Items(), tr.OpsWpfReport_ColItems(), StandardGridPrintExportService.ColumnDataType.Integer, 110, HorzAlignment.Far, tr.NumberFormatNoDecimals()),
                ReportHelpers4.CreateColumn(tr.RptOpsCashVsCreditSummary_Column_Cash(), tr.RptOpsCashVsCreditSummary_ColCash(), StandardGridPrintExportService.ColumnDataType.Amount, 120, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat)
            };
            if (result.ShowCost)
            {
                columns.Add(ReportHelpers4.CreateColumn(tr.RptOpsCashVsCreditSummary_Column_Cost(), tr.OpsWpfReport_ColCost(), StandardGridPrintExportService.ColumnDataType.Amount, 120, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            }
            if (result.ShowProfit)
            {
                columns.Add(ReportHelpers4.CreateColumn(tr.RptOpsCashVsCreditSummary_Column_Profit(), tr.OpsWpfReport_ColProfit(), StandardGridPrintExportService.ColumnDataType.Amount, 120, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            }
            return columns;
        }

        private static string TypeScope(ReportQuery query)
        {
            // A blank or whitespace choice yields the all-types scope text. Any other choice
            // yields the type prefix followed by the chosen text.
            string text = query.Choice(tr.RptOpsCashVsCreditSummary_ChoiceKey(), string.Empty);
            return string.IsNullOrWhiteSpace(text) ? tr.RptOpsCashVsCreditSummary_ScopeAll() : tr.RptOpsCashVsCreditSummary_ScopeType() + text;
        }

        private XtraReport Build(ReportOutputRequest request, ReportPrintSettings settings)
        {
            // The payload is cast with "as", so a payload of another type becomes null and is
            // rejected below.
            StatementResult result = request.Payload as StatementResult;
            ReportQuery query = request.Query;
            // A missing result, a missing query or an empty result throws
            // InvalidOperationException with a localized message, so no empty report is built.
            if (result == null || query == null || result.Rows.Count == 0)
            {
                throw new InvalidOperationException(tr.RptOpsCashVsCreditSummary_NothingToPrint());
            }

            List<StandardGridPrintExportService.GridColumnDefinition> columns = PrintColumns(result);
            // Only the Official template maps to the official grid template. Every other setting
            // falls back to Standard.
            return new StandardGridPrintExportService().CreateReport(
                ReportHelpers4.CreateReportContext(tr.RptOpsCashVsCreditSummary_ReportKey(), OutputTitle, TypeScope(query), query, false, null),
                ReportHelpers4.BuildStatementTable(result.Rows, columns),
                columns,
                settings.Template == MelroliaPrintTemplate.Official ? StandardGridPrintExportService.ReportTemplate.Official : StandardGridPrintExportService.ReportTemplate.Standard);
        }
    }
}
