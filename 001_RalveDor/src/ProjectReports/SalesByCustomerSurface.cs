/*
 * Builds the sales-by-customer report screen: it loads per-customer sales, cost and margin, shows
 * them in a grid with a grand total, and prints the same result. `ConfigureFilters` reads two
 * permissions that later gate the cost columns and the profit columns. `LoadData` numbers each
 * customer row, fills only the cells the user may see, sums them and picks an amount format from
 * the visible values. `ApplyResult` sends rows and total to the grid made in `BuildContent`, adds
 * at most one warning chip and sets a date-range title. `Build` prints from the result carried in
 * the output payload, with print columns that follow the same visibility flags.
 */
namespace ProjectReports
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using RalveDor.AppForms.WpfNative;
    using RalveDor.AppForms.WpfNative.Reports;
    using RalveDor.AppReports.Common;
    using RalveDor.Classes;
    using DevExpress.Utils;
    using DevExpress.XtraReports.UI;
    using SalesStatements;

    internal sealed class SalesByCustomerSurface : ReportSurfaceBase<SalesByCustomerData>
    {
        private const string ColAccountName = "AccountName";
        private const string ColSalesNet = "SalesNet";
        private const string ColCost = "Cost";
        private const string ColMargin = "Margin";
        private const string ColMarginPct = "MarginPct";

        private StatementGrid _grid;
        /// <summary>
        /// Both flags default to false and are set only in `ConfigureFilters`, so nothing sensitive
        /// shows before it has run.
        /// </summary>
        private bool _canViewCost;
        private bool _canViewProfit;

        public SalesByCustomerSurface(MelroliaReportHost host, ReportPermissions permissions)
            : base(
                host,
                permissions,
                Localization2.UiStrings.ahQ(),
                Localization2.UiStrings.DDK())
        {
        }

        protected override string NoDataTitle
        {
            get { return Localization2.UiStrings.iwM(); }
        }

        protected override string NoDataHint
        {
            get { return Localization2.UiStrings.Jbs(); }
        }

        protected override string LoadFailedMessage
        {
            get { return Localization2.UiStrings.JbT(); }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Reads both flags from the one screen key; profit is stored separately but used only
            // together with cost.
            MelroliaReportCostGuard.ReadScreenPermission(
                ReportKey,
                ReportKey,
                out _canViewCost,
                out _canViewProfit);
            bar.UseFiscalYear(Localization2.UiStrings.HJ())
               .UseDateRange(ReportDateMode.Range, null)
               .UseAccount(Localization2.UiStrings.cxk(), Localization2.UiStrings.IDa(), false);
        }

        protected override UIElement BuildContent()
        {
            // Rows show a running number in the code cell and the customer name as the caption;
            // drill-down is turned off.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = Localization2.UiStrings.NoHeader(),
                CodeWidth = 54d,
                CaptionHeader = Localization2.UiStrings.DDg(),
                CaptionMinWidth = 220d
            };
            _grid.ShowDrillColumn = false;
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override SalesByCustomerData LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // Profit needs both permissions, so a user with profit rights but no cost rights still
            // sees no margin.
            var result = new SalesByCustomerData
            {
                ShowCost = _canViewCost,
                ShowProfit = _canViewCost && _canViewProfit
            };
            var svc = new OpsInventoryReports();
            var dt = svc.GetSalesByCustomer(query.DateFrom, query.DateTo, ReportHelpers4.ToNullableId(query.AccountId));
            // Cancellation is checked right after the fetch and again for every row in the loop.
            cancellationToken.ThrowIfCancellationRequested();

            // On an empty or null table the result goes back with no rows, and `HasData` then
            // reports no data.
            if (dt == null || dt.Rows.Count == 0)
            {
                return result;
            }

            var decimals = new List<decimal>();
            decimal sumSales = 0m, sumCost = 0m, sumMargin = 0m;
            var code = 0;

            foreach (System.Data.DataRow r in dt.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Codes count from 1 in the service's row order, written with the invariant
                // culture.
                code++;

                var name = ReportHelpers4.GetStringValue(r, Localization2.UiStrings.aa());
                var sales = ReportHelpers4.GetDecimalValue(r, Localization2.UiStrings.cUs());
                var cost = ReportHelpers4.GetDecimalValue(r, Localization2.UiStrings.IF());
                var margin = ReportHelpers4.GetDecimalValue(r, Localization2.UiStrings.BWN());

                var row = new StatementRow(StatementRowKind.Leaf, name, 0)
                {
                    Key = ReportHelpers4.GetStringValue(r, Localization2.UiStrings.ey()),
                    Code = code.ToString(Inv)
                };
                row.Set(Localization2.UiStrings.aa(), name)
                   .Set(Localization2.UiStrings.cUs(), sales);
                // Cells are set only for columns the user may see, so hidden figures never enter
                // the grid or the printed table.
                if (result.ShowCost) row.Set(Localization2.UiStrings.IF(), cost);
                // Margin and its percentage are added together; the percentage is set only on
                // customer rows, never on the total.
                if (result.ShowProfit) row.Set(Localization2.UiStrings.BWN(), margin)
                                         .Set(Localization2.UiStrings.DDH(), MarginPercent(sales, margin));
                result.Rows.Add(row);

                sumSales += sales;
                sumCost += cost;
                // All three sums grow on every row; the total row below gets only the ones whose
                // columns are visible.
                sumMargin += margin;

                decimals.Add(sales);
                if (result.ShowCost) decimals.Add(cost);
                // Only visible amounts feed the format choice; percentages are left out, since
                // they have their own column format.
                if (result.ShowProfit) decimals.Add(margin);
            }

            // Picks one amount format from every visible value collected above, and the grid then
            // uses it for all amount cells.
            result.Format = ReportAmountFormat.ForValues(decimals, null);
            result.Total = new StatementRow(
                StatementRowKind.Grand,
                Localization2.UiStrings.ItemCodeHeader(),
                0)
            {
                Key = Localization2.UiStrings.gXY()
            };
            result.Total.Set(Localization2.UiStrings.cUs(), sumSales);
            if (result.ShowCost) result.Total.Set(Localization2.UiStrings.IF(), sumCost);
            if (result.ShowProfit) result.Total.Set(Localization2.UiStrings.BWN(), sumMargin);

            return result;
        }

        protected override bool HasData(SalesByCustomerData result)
        {
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, SalesByCustomerData result)
        {
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(GetGridColumns(result));
            // A footer row is passed only when there are rows and a total; otherwise the grid gets
            // null.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 && result.Total != null
                ? new[] { result.Total }
                : null);

            var chips = query.BuildChips(null, false).ToList();
            // At most one chip is added: the cost chip when cost is hidden, else the profit chip
            // when only profit is hidden.
            if (!result.ShowCost)
            {
                chips.Add(new ReportChip(Localization2.UiStrings.uJ(), string.Empty, Localization2.UiStrings.Jbt(), ReportChipTone.Warning, Localization2.UiStrings.JbU()));
            }
            else if (!result.ShowProfit)
            {
                chips.Add(new ReportChip(Localization2.UiStrings.uJ(), string.Empty, Localization2.UiStrings.Jbu(), ReportChipTone.Warning, Localization2.UiStrings.JbV()));
            }
            SetChips(chips);
            // Both dates use the same format string and the invariant culture, so the title is the
            // same in every locale.
            SetDynamicTitle(
                Localization2.UiStrings.Jbv() +
                query.DateFrom.ToString(Localization2.UiStrings.gv(), Inv) + Localization2.UiStrings.aYe() +
                query.DateTo.ToString(Localization2.UiStrings.gv(), Inv));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder(Build, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // When the base returns a request, print defaults to the analytical template in
            // portrait; a null request is returned unchanged.
            var output = base.BuildOutputRequest(action);
            if (output != null)
            {
                output.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                output.PreferLandscape = false;
            }
            return output;
        }

        /// <summary>
        /// Returns margin as a percent of sales, or 0 when sales are 0 to avoid dividing by zero;
        /// e.g. sales 200 and margin 50 give 25.
        /// </summary>
        private static decimal MarginPercent(decimal sales, decimal margin)
        {
            return sales == 0 ? 0 : margin / sales * 100;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private XtraReport Build(ReportOutputRequest request, ReportPrintSettings settings)
        {
            var result = request.Payload as SalesByCustomerData;
            var query = request.Query;
            // Printing needs a loaded result with rows and a query; otherwise it throws with a
            // message.
            if (result == null || query == null || result.Rows.Count == 0)
            {
                throw new InvalidOperationException(Localization2.UiStrings.JBG());
            }

            // The same column list drives both the data table and the layout, so cells and headers
            // line up.
            var columns = GetPrintColumns(result);
            return new StandardGridPrintExportService().CreateReport(
                ReportHelpers4.CreateReportContext(
                    Localization2.UiStrings.ahQ(),
                    OutputTitle,
                    BuildAccountSubtitle(query),
                    query,
                    false,
                    null),
                ReportHelpers4.BuildStatementTable(result.Rows, columns),
                columns,
                settings.Template == MelroliaPrintTemplate.Official
                    ? StandardGridPrintExportService.ReportTemplate.A4
                    : StandardGridPrintExportService.ReportTemplate.A5);
        }

        /// <summary>
        /// Lazily yields columns in a fixed order: sales, then cost if allowed, then margin and
        /// margin percent if profit is allowed.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> GetGridColumns(SalesByCustomerData result)
        {
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.cUs(), Localization2.UiStrings.czY(), null, 130d);
            if (result.ShowCost)
            {
                yield return ReportColumnDefinition.Amount(Localization2.UiStrings.IF(), Localization2.UiStrings.DDD(), null, 130d);
            }
            if (result.ShowProfit)
            {
                yield return ReportColumnDefinition.Amount(Localization2.UiStrings.BWN(), Localization2.UiStrings.bQL(), null, 130d);
                yield return ReportColumnDefinition.Percent(Localization2.UiStrings.DDH(), Localization2.UiStrings.DDh(), null, 110d);
            }
        }

        private static List<StandardGridPrintExportService.GridColumnDefinition> GetPrintColumns(SalesByCustomerData result)
        {
            // Fixed columns come first: a 50-wide row number, the 220-wide customer name and
            // right-aligned sales.
            var columns = new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                ReportHelpers4.CreateIntegerColumn(50d),
                ReportHelpers4.CreateColumn(Localization2.UiStrings.aa(), Localization2.UiStrings.DDg(), StandardGridPrintExportService.ColumnDataType.Text, 220d, HorzAlignment.Near, null),
                ReportHelpers4.CreateColumn(Localization2.UiStrings.cUs(), Localization2.UiStrings.czY(), StandardGridPrintExportService.ColumnDataType.Amount, 130d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat),
            };
            if (result.ShowCost)
            {
                columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.IF(), Localization2.UiStrings.DDD(), StandardGridPrintExportService.ColumnDataType.Amount, 130d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            }
            if (result.ShowProfit)
            {
                columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.BWN(), Localization2.UiStrings.bQL(), StandardGridPrintExportService.ColumnDataType.Amount, 130d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
                // The percent column uses its own format string, not the money format used by the
                // amount columns.
                columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.DDH(), Localization2.UiStrings.DDh(), StandardGridPrintExportService.ColumnDataType.Percentage, 110d, HorzAlignment.Far, Localization2.UiStrings.bEG()));
            }
            return columns;
        }

        private static string BuildAccountSubtitle(ReportQuery query)
        {
            // A missing query or a blank account name gives an empty subtitle; otherwise the name
            // follows a fixed prefix.
            var an = query == null ? string.Empty : query.AccountName;
            return string.IsNullOrWhiteSpace(an)
                       ? string.Empty
                       : Localization2.UiStrings.cXZ() + an;
        }
    }
}
