/*
 * Defines the purchases-by-supplier report screen: a result holder, a host window that supplies
 * the permission key and title, and a surface that loads, shows and prints the data, plus a second
 * host for the sales forecast screen. The surface reads the cost permission while setting up its
 * filters, then `LoadData` turns the service's table into numbered rows and a grand total.
 * `ApplyResult` pushes those rows to the grid built in `BuildContent`. `Build` turns the same
 * result, carried as the output payload, into a printable report. The cost flag stored in
 * `PurchasesResult.ShowCost` decides the cost column in the grid, the print layout and the warning
 * chip alike.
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
    using DevExpress.XtraReports.UI;

    /// <summary>
    /// Carries one load's output from `LoadData` to `ApplyResult` and to printing; when the service
    /// returns no rows it goes back with an empty list, a null `Total` and the default two-decimal
    /// format.
    /// </summary>
    internal sealed class PurchasesResult
    {
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        /// <summary>
        /// Stays null on an empty load, so `ApplyResult` must check it before building the footer.
        /// </summary>
        public StatementRow Total;
        /// <summary>
        /// Copied from the permission read at filter setup, so the grid, the print columns and the
        /// chip all agree for a given result.
        /// </summary>
        public bool ShowCost;
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}

namespace RalveDor.AppForms.WpfNative.Reports.Screens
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
    using ProjectReports;
    using DevExpress.XtraReports.UI;

    /// <summary>
    /// Screen host whose only work is to name the permission key and title and to build the surface
    /// with itself as owner.
    /// </summary>
    public sealed class FrmPurchasesBySupplierWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.ahR(); }
        }

        protected override string TitleText
        {
            get { return Localization2.UiStrings.DDf(); }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new PurchasesBySupplierSurface(this, permissions);
        }
    }
}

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

    internal sealed class PurchasesBySupplierSurface : ReportSurfaceBase<PurchasesResult>
    {
        private const string ColAccountName = "AccountName";
        private const string ColPurchasesNet = "PurchasesNet";
        private const string ColCost = "Cost";

        private StatementGrid _grid;
        /// <summary>
        /// Field defaults to false and is set only in `ConfigureFilters`, so cost stays hidden
        /// until that method has run.
        /// </summary>
        private bool _canViewCost;

        public PurchasesBySupplierSurface(MelroliaReportHost host, ReportPermissions permissions)
            : base(
                host,
                permissions,
                Localization2.UiStrings.ahR(),
                Localization2.UiStrings.DDf())
        {
        }

        protected override string NoDataTitle
        {
            get { return Localization2.UiStrings.iwM(); }
        }

        protected override string NoDataHint
        {
            get { return Localization2.UiStrings.JbW(); }
        }

        protected override string LoadFailedMessage
        {
            get { return Localization2.UiStrings.Jbw(); }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bool p2;
            // Passes `ReportKey` for both keys; only the first out value is kept, because this
            // screen has no profit columns.
            MelroliaReportCostGuard.ReadScreenPermission(
                ReportKey,
                ReportKey,
                out _canViewCost,
                out p2);
            bar.UseFiscalYear(Localization2.UiStrings.HJ())
               .UseDateRange(ReportDateMode.Range, null)
               .UseAccount(Localization2.UiStrings.ZB(), Localization2.UiStrings.IDa(), false);
        }

        protected override UIElement BuildContent()
        {
            // Rows show a running number in the code cell and the supplier name as the caption;
            // drill-down is turned off.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = Localization2.UiStrings.NoHeader(),
                CodeWidth = 54d,
                CaptionHeader = Localization2.UiStrings.ZB(),
                CaptionMinWidth = 220d
            };
            _grid.ShowDrillColumn = false;
            // Registering the grid as `PrimaryGrid` lets the base class find it; `ApplyResult`
            // also relies on `_grid` being set here first.
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override PurchasesResult LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var result = new PurchasesResult { ShowCost = _canViewCost };
            var svc = new OpsInventoryReports();
            var dt = svc.GetPurchasesBySupplier(query.DateFrom, query.DateTo, ReportHelpers4.ToNullableId(query.AccountId));
            // Checked right after the service call so a cancelled query never builds rows from a
            // finished fetch.
            cancellationToken.ThrowIfCancellationRequested();

            if (dt == null || dt.Rows.Count == 0)
            {
                return result;
            }

            var decimals = new List<decimal>();
            decimal sumNet = 0m, sumCost = 0m;
            // Row numbers follow the service's row order: three rows get codes "1", "2", "3",
            // written with the invariant culture.
            var code = 0;

            foreach (System.Data.DataRow r in dt.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                code++;

                var name = ReportHelpers4.GetStringValue(r, Localization2.UiStrings.aa());
                var net = ReportHelpers4.GetDecimalValue(r, Localization2.UiStrings.DDC());
                var cost = ReportHelpers4.GetDecimalValue(r, Localization2.UiStrings.IF());

                var row = new StatementRow(StatementRowKind.Leaf, name, 0)
                {
                    Key = ReportHelpers4.GetStringValue(r, Localization2.UiStrings.ey()),
                    Code = code.ToString(Inv)
                };
                row.Set(Localization2.UiStrings.aa(), name)
                   .Set(Localization2.UiStrings.DDC(), net);
                // The cost cell is set only when cost may be seen, so hidden cost never reaches
                // the grid or the printed table.
                if (result.ShowCost) row.Set(Localization2.UiStrings.IF(), cost);
                result.Rows.Add(row);

                sumNet += net;
                // Cost is summed on every row, yet the total row gets it only under `ShowCost`
                // below.
                sumCost += cost;

                decimals.Add(net);
                // Only visible amounts feed the format choice, so a hidden large cost cannot
                // change how net amounts are shown.
                if (result.ShowCost) decimals.Add(cost);
            }

            // The format is picked from every collected amount; e.g. net values 10.5, 20 and 4.25
            // give a net total of 34.75 on the grand row.
            result.Format = ReportAmountFormat.ForValues(decimals, null);
            result.Total = new StatementRow(
                StatementRowKind.Grand,
                Localization2.UiStrings.ItemCodeHeader(),
                0)
            {
                Key = Localization2.UiStrings.gXY()
            };
            result.Total.Set(Localization2.UiStrings.DDC(), sumNet);
            if (result.ShowCost) result.Total.Set(Localization2.UiStrings.IF(), sumCost);

            return result;
        }

        protected override bool HasData(PurchasesResult result)
        {
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, PurchasesResult result)
        {
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(GetGridColumns(result));
            // A footer row is passed only when there are rows and a total; otherwise the grid gets
            // null and shows no footer.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 && result.Total != null
                ? new[] { result.Total }
                : null);

            var chips = query.BuildChips(null, false).ToList();
            // When cost is hidden a warning chip is added to the filter chips so the user knows a
            // column was left out.
            if (!result.ShowCost)
            {
                chips.Add(new ReportChip(Localization2.UiStrings.uJ(), string.Empty, Localization2.UiStrings.JbX(), ReportChipTone.Warning, Localization2.UiStrings.Jbx()));
            }
            SetChips(chips);
            // Both dates are formatted with the same format string and the invariant culture, so
            // the title does not change with the user's locale.
            SetDynamicTitle(
                Localization2.UiStrings.JbY() +
                query.DateFrom.ToString(Localization2.UiStrings.gv(), Inv) + Localization2.UiStrings.aYe() +
                query.DateTo.ToString(Localization2.UiStrings.gv(), Inv));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Printing is routed to `Build`, which reads the result from the request payload, not
            // from the grid.
            return new DelegateReportPrintBuilder(Build, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            var output = base.BuildOutputRequest(action);
            // The base may return null, and then nothing is set; otherwise print defaults to the
            // analytical template in portrait.
            if (output != null)
            {
                output.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                output.PreferLandscape = false;
            }
            return output;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private XtraReport Build(ReportOutputRequest request, ReportPrintSettings settings)
        {
            var result = request.Payload as PurchasesResult;
            var query = request.Query;
            // Printing needs a loaded result with rows and a query; anything else throws instead
            // of printing an empty report.
            if (result == null || query == null || result.Rows.Count == 0)
            {
                throw new InvalidOperationException(Localization2.UiStrings.JBG());
            }

            // Columns are built once and used both for the data table and the layout, so the two
            // always match.
            var columns = GetPrintColumns(result);
            return new StandardGridPrintExportService().CreateReport(
                ReportHelpers4.CreateReportContext(
                    Localization2.UiStrings.ahR(),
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
        /// Lazily yields the amount columns beside the built-in number and caption columns: net
        /// always, cost only when allowed.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> GetGridColumns(PurchasesResult result)
        {
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.DDC(), Localization2.UiStrings.DDc(), null, 130d);
            if (result.ShowCost)
            {
                yield return ReportColumnDefinition.Amount(Localization2.UiStrings.IF(), Localization2.UiStrings.DDD(), null, 130d);
            }
        }

        private static List<StandardGridPrintExportService.GridColumnDefinition> GetPrintColumns(PurchasesResult result)
        {
            // The first column is a 50-wide integer row number, then the 220-wide name, then net
            // right-aligned with the money format.
            var columns = new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                ReportHelpers4.CreateIntegerColumn(50d),
                ReportHelpers4.CreateColumn(Localization2.UiStrings.aa(), Localization2.UiStrings.ZB(), StandardGridPrintExportService.ColumnDataType.Text, 220d, HorzAlignment.Near, null),
                ReportHelpers4.CreateColumn(Localization2.UiStrings.DDC(), Localization2.UiStrings.DDc(), StandardGridPrintExportService.ColumnDataType.Amount, 130d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat),
            };
            if (result.ShowCost)
            {
                columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.IF(), Localization2.UiStrings.DDD(), StandardGridPrintExportService.ColumnDataType.Amount, 130d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            }
            return columns;
        }

        private static string BuildAccountSubtitle(ReportQuery query)
        {
            // With no query or a blank account name the subtitle is empty, so an unfiltered report
            // prints no account line.
            var an = query == null ? string.Empty : query.AccountName;
            return string.IsNullOrWhiteSpace(an)
                       ? string.Empty
                       : Localization2.UiStrings.DDF() + an;
        }
    }
}

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    using ProjectReports;

    /// <summary>
    /// Second host in this file: it gives its own permission key and title and creates a
    /// `SalesForecastReport` surface.
    /// </summary>
    public sealed class FrmSalesForecastWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.ahS(); }
        }

        protected override string TitleText
        {
            get { return Localization2.UiStrings.Jby(); }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new SalesForecastReport(this, permissions);
        }
    }
}
