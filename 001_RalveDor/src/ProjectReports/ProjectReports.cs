/*
 * Builds a contracts backlog report: for the chosen as-of date and project selection it loads
 * per-cost-center contract figures, skips closed ones, and turns each remaining figure into a grid
 * row and a matching print-table row. A grand total row follows only when at least one contract
 * survives. The grid created in BuildContent is stored in a field that ApplyResult later fills
 * from the payload returned by LoadData, so BuildContent must run before any result is applied.
 * Printing rebuilds nothing; it reads the DataTable saved in the payload. A host class that
 * creates a report surface and a buffer class holding statement rows and settings come after.
 */
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Projects;
using DevExpress.XtraReports.UI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
namespace ProjectReports
{
    internal sealed class CostCenterBalancesSurface : RalveDor.AppForms.WpfNative.Reports.ReportSurfaceBase<ReportPayload2>
    {
        private const string ReportCode = "RptContractsBacklog";
        private const string KeyStatus = "Status";
        private const string KeyContractNo = "ContractNo";
        private const string KeyCustomer = "Customer";
        private const string KeyContract = "Contract";
        private const string KeyRevenue = "Revenue";
        private const string KeyRemaining = "Remaining";
        private const string KeyCompletion = "Completion";
        private const string KeyToComplete = "ToComplete";
        private const string KeyEnd = "End";
        /// <summary>
        /// Formats CenterId in row keys so the keys don't depend on the user's current culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Stays null until BuildContent runs; ApplyResult dereferences it without a check.
        /// </summary>
        private StatementGrid _grid;
        /// <summary>
        /// A single filter instance serves the filter bar, the saved-state restore and query
        /// validation, so all three see the same selection.
        /// </summary>
        private readonly ProjectLookupFilter _project = new ProjectLookupFilter(Localization2.UiStrings.aXq(), Localization2.UiStrings.Eue());
        public CostCenterBalancesSurface(RalveDor.AppForms.WpfNative.Reports.DaqiqReportHost host, RalveDor.AppForms.WpfNative.Reports.ReportPermissions permissions) : base(host, permissions, Localization2.UiStrings.afI(), Localization2.UiStrings.aOM()) { }
        protected override string IdleTitle { get { return Localization2.UiStrings.Jcc(); } }
        protected override string NoDataTitle { get { return Localization2.UiStrings.JcV(); } }
        protected override string NoDataHint { get { return Localization2.UiStrings.Jcv(); } }
        protected override string LoadFailedMessage { get { return Localization2.UiStrings.JcW(); } }
        /// <summary>
        /// AsOf mode matters because LoadData reads only DateTo and ignores any start date.
        /// </summary>
        protected override void ConfigureFilters(RalveDor.AppForms.WpfNative.Reports.ReportFilterBar bar) { bar.UseFiscalYear(Localization2.UiStrings.HJ()).UseDateRange(RalveDor.AppForms.WpfNative.Reports.ReportDateMode.AsOf); _project.AttachToFilterBar(bar); }
        /// <summary>
        /// Restores the filter's saved selection once the filters exist, and stops if the surface's
        /// lifetime token is cancelled.
        /// </summary>
        protected override async System.Threading.Tasks.Task OnFiltersReadyAsync() { await _project.ApplySavedStateAsync(Filters, LifetimeToken); }
        /// <summary>
        /// Whether a query is accepted depends only on the project filter; fiscal year and date are
        /// not checked here.
        /// </summary>
        protected override string ValidateQuery(RalveDor.AppForms.WpfNative.Reports.ReportQuery query) { return _project.GetFailureMessage(); }
        protected override System.Windows.UIElement BuildContent()
        {
            _grid = new RalveDor.AppForms.WpfNative.Reports.StatementGrid { AllowSorting = true, CodeHeader = Localization2.UiStrings.cyV(), CodeWidth = 118, CaptionHeader = Localization2.UiStrings.aXq(), CaptionMinWidth = 220 };
            // Registering the grid as PrimaryGrid lets the base class reach it without knowing the
            // concrete field.
            PrimaryGrid = _grid;
            return _grid;
        }
        /// <summary>
        /// Runs with a cancellation token that is checked after the database read and again before
        /// each row, so a cancelled load throws instead of returning a partial payload.
        /// </summary>
        protected override ReportPayload2 LoadData(RalveDor.AppForms.WpfNative.Reports.ReportQuery query, System.Threading.CancellationToken cancellationToken)
        {
            ReportPayload2 data = new ReportPayload2();
            // Only the date part is kept, so any time of day on DateTo does not change which
            // figures are returned.
            DateTime asOf = query.DateTo.Date;
            // The selected id is read back from the query, not from the live filter, so the load
            // uses exactly what the query captured.
            int branchId = ProjectLookupFilter.ReadSelectedId(query);
            List<RalveDor.Classes.ProjectLedgerFigures> figures;
            // The connection is disposed right after the load, before any rows are built, so the
            // slower row work does not hold it open.
            using (RalveDor.Classes.DatabaseAccess db = new RalveDor.Classes.DatabaseAccess())
                figures = RalveDor.Classes.ProjectLedgerFigures.Load(db, asOf, branchId);
            cancellationToken.ThrowIfCancellationRequested();
            DataTable table = CreatePrintTable();
            // Collects four money values per contract for ReportAmountFormat.ForValues; totals are
            // not added, so the format reflects individual contracts only.
            List<decimal> amounts = new List<decimal>();
            decimal sumValue = 0, sumRevenue = 0, sumRemaining = 0, sumCost = 0;
            // The filter delegate is created on first use and kept in a static field, so later
            // loads reuse it; figures whose IsClosed is true never reach the loop body.
            foreach (RalveDor.Classes.ProjectLedgerFigures figure in figures.Where(PrintCallbacks.CachedRowFilter ?? (PrintCallbacks.CachedRowFilter = new System.Func<RalveDor.Classes.ProjectLedgerFigures, bool>(PrintCallbacks.Instance.IsNotClosed))))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Status text is converted once and reused for both the grid row and the print
                // row.
                string status = RalveDor.AppForms.Projects.ProjectProfileService.ProjectStatusToArabic(figure.Status);
                // The key joins a fixed prefix with the invariant-formatted CenterId, and Tag
                // keeps the source figure on the row.
                StatementRow row = new StatementRow(StatementRowKind.Leaf, figure.CenterName) { Key = Localization2.UiStrings.Ciu() + figure.CenterId.ToString(Inv), Code = figure.CenterCode, Tag = figure };
                // The keys passed to Set match the column keys in BuildColumns; a key with no
                // column would not be displayed.
                row.Set(Localization2.UiStrings.Bzd(), status).Set(Localization2.UiStrings.btX(), figure.ContractNo).Set(Localization2.UiStrings.aXl(), figure.CustomerName).Set(Localization2.UiStrings.aXS(), figure.ContractValue).Set(Localization2.UiStrings.BVp(), figure.ContractRevenue).Set(Localization2.UiStrings.aAj(), figure.RemainingPerformanceObligation).Set(Localization2.UiStrings.Bti(), figure.CompletionPercent).Set(Localization2.UiStrings.Jch(), figure.EstimatedCostToComplete).Set(Localization2.UiStrings.Jcw(), figure.EndDate);
                data.Rows.Add(row);
                amounts.Add(figure.ContractValue);
                amounts.Add(figure.ContractRevenue);
                amounts.Add(figure.RemainingPerformanceObligation);
                amounts.Add(figure.EstimatedCostToComplete);
                sumValue += figure.ContractValue; sumRevenue += figure.ContractRevenue; sumRemaining += figure.RemainingPerformanceObligation; sumCost += figure.EstimatedCostToComplete;
                // Values must follow the column order of CreatePrintTable exactly. A missing
                // EndDate becomes DBNull because a DataTable cell cannot hold a null DateTime. The
                // final cell marks this as a detail row.
                table.Rows.Add(new object[]
                {
                    figure.CenterCode, figure.CenterName, status, figure.ContractNo, figure.CustomerName,
                    figure.ContractValue, figure.ContractRevenue, figure.RemainingPerformanceObligation,
                    figure.CompletionPercent, figure.EstimatedCostToComplete,
                    figure.EndDate.HasValue ? (object)figure.EndDate.Value : System.DBNull.Value,
                    Localization2.UiStrings.WU()
                });
            }
            // With no rows, no total is built and Summaries stays empty, so HasData reports no
            // data and the print table holds no rows.
            if (data.Rows.Count > 0)
            {
                // Completion percent and end date are left unset on the grand row because they are
                // not summed.
                StatementRow sum = new StatementRow(StatementRowKind.Grand, Localization2.UiStrings.ItemCodeHeader()) { Key = Localization2.UiStrings.gXY() };
                sum.Set(Localization2.UiStrings.aXS(), sumValue).Set(Localization2.UiStrings.BVp(), sumRevenue).Set(Localization2.UiStrings.aAj(), sumRemaining).Set(Localization2.UiStrings.Jch(), sumCost);
                data.Summaries.Add(sum);
                // The total print row leaves completion and end date as DBNull and uses a
                // different final marker from detail rows. With two contracts valued 100 and 250,
                // the value cell here is 350.
                table.Rows.Add(new object[]
                {
                    string.Empty, Localization2.UiStrings.ItemCodeHeader(), string.Empty, string.Empty, string.Empty,
                    sumValue, sumRevenue, sumRemaining,
                    System.DBNull.Value, sumCost, System.DBNull.Value,
                    Localization2.UiStrings.TotalField()
                });
            }
            data.PrintTable = table;
            data.Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.ForValues(amounts);
            return data;
        }
        /// <summary>
        /// Twelve columns in this order: five text, five decimal, one DateTime and one text.
        /// LoadData fills rows positionally against this order, and BuildPrintColumns looks up
        /// columns by these names.
        /// </summary>
        private static DataTable CreatePrintTable() { return new System.Data.DataTable(Localization2.UiStrings.JcX()) { Columns = { { Localization2.UiStrings.CiD(), typeof(string) }, { Localization2.UiStrings.btw(), typeof(string) }, { Localization2.UiStrings.Bzd(), typeof(string) }, { Localization2.UiStrings.btX(), typeof(string) }, { Localization2.UiStrings.aXl(), typeof(string) }, { Localization2.UiStrings.BtI(), typeof(decimal) }, { Localization2.UiStrings.BVp(), typeof(decimal) }, { Localization2.UiStrings.aAj(), typeof(decimal) }, { Localization2.UiStrings.Bti(), typeof(decimal) }, { Localization2.UiStrings.Jch(), typeof(decimal) }, { Localization2.UiStrings.gY(), typeof(System.DateTime) }, { Localization2.UiStrings.cTz(), typeof(string) } } }; }
        /// <summary>
        /// A payload with rows counts as data even if every amount in it is zero.
        /// </summary>
        protected override bool HasData(ReportPayload2 result) { return result != null && result.Rows.Count > 0; }
        protected override void ApplyResult(RalveDor.AppForms.WpfNative.Reports.ReportQuery query, ReportPayload2 result)
        {
            // The format is assigned before rows are set so the rows are rendered with it.
            _grid.AmountFormat = result.Format;
            _grid.ShowDrillColumn = false;
            _grid.SetColumns(BuildColumns());
            // Summaries are passed only when there are rows; otherwise null, so an empty grid
            // shows no total line.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 ? result.Summaries : null);
            SetChips(query.BuildChips(null, true).ToList());
            Shell.SetValidation(RalveDor.AppForms.WpfNative.Reports.ReportValidationState.Empty);
            // The title uses the chosen name, or a fallback text when the choice is missing or
            // blank.
            string centerName = query.Choice(Localization2.UiStrings.JCg(), string.Empty);
            SetDynamicTitle(Localization2.UiStrings.Jcx() + (string.IsNullOrWhiteSpace(centerName) ? Localization2.UiStrings.Eue() : centerName));
        }
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // The print factory delegate is cached statically like the row filter, so each builder
            // reuses a single delegate.
            return new DelegateReportPrintBuilder(PrintCallbacks.CachedPrintFactory ?? (PrintCallbacks.CachedPrintFactory = new System.Func<RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest, RalveDor.AppForms.WpfNative.Reports.ReportPrintSettings, DevExpress.XtraReports.UI.XtraReport>(PrintCallbacks.Instance.BuildPrintReport)));
        }
        protected override RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest BuildOutputRequest(RalveDor.AppForms.WpfNative.Reports.ReportOutputAction action)
        {
            RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest request = base.BuildOutputRequest(action);
            // The base request can be null; defaults are applied only when it exists, setting the
            // analytical template and landscape.
            if (request != null) { request.DefaultTemplate = RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical; request.PreferLandscape = true; }
            return request;
        }
        /// <summary>
        /// Nine display columns. Code and caption are not listed here because the grid shows them
        /// through CodeHeader and CaptionHeader set in BuildContent.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns()
        {
            yield return new ReportColumnDefinition(Localization2.UiStrings.Bzd(), Localization2.UiStrings.bUC(), ReportColumnKind.Text) { Width = 96, MinWidth = 72, PrintWeight = 0.7f };
            yield return ReportColumnDefinition.Code(Localization2.UiStrings.btX(), Localization2.UiStrings.bUB(), 120);
            yield return ReportColumnDefinition.Text(Localization2.UiStrings.aXl(), Localization2.UiStrings.cxk(), 0.9d);
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.aXS(), Localization2.UiStrings.bUb(), null, 132);
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.BVp(), Localization2.UiStrings.evi(), null, 140);
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.aAj(), Localization2.UiStrings.cyy(), null, 140);
            yield return ReportColumnDefinition.Percent(Localization2.UiStrings.Bti(), Localization2.UiStrings.HUd(), null, 92);
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.Jch(), Localization2.UiStrings.dno(), null, 150);
            yield return ReportColumnDefinition.Date(Localization2.UiStrings.Jcw(), Localization2.UiStrings.cxb(), 110);
        }
        /// <summary>
        /// The ten width fractions add up to exactly 1.00
        /// (0.07+0.16+0.07+0.09+0.13+0.11+0.11+0.11+0.07+0.08). The final flag is true only for the
        /// three amount columns.
        /// </summary>
        private static List<ProjectReportsPrintExportService.PrintColumn> BuildPrintColumns() { return new System.Collections.Generic.List<RalveDor.AppReports.Projects.ProjectReportsPrintExportService.PrintColumn> { ProjectReportFactory.CreateColumn(Localization2.UiStrings.CiD(), Localization2.UiStrings.aA(), 0.07f, false), ProjectReportFactory.CreateColumn(Localization2.UiStrings.btw(), Localization2.UiStrings.aXq(), 0.16f, false), ProjectReportFactory.CreateColumn(Localization2.UiStrings.Bzd(), Localization2.UiStrings.bUC(), 0.07f, false), ProjectReportFactory.CreateColumn(Localization2.UiStrings.btX(), Localization2.UiStrings.bUB(), 0.09f, false), ProjectReportFactory.CreateColumn(Localization2.UiStrings.aXl(), Localization2.UiStrings.cxk(), 0.13f, false), ProjectReportFactory.CreateColumn(Localization2.UiStrings.BtI(), Localization2.UiStrings.bUb(), 0.11f, true), ProjectReportFactory.CreateColumn(Localization2.UiStrings.BVp(), Localization2.UiStrings.evi(), 0.11f, true), ProjectReportFactory.CreateColumn(Localization2.UiStrings.aAj(), Localization2.UiStrings.YR(), 0.11f, true), ProjectReportFactory.CreateColumn(Localization2.UiStrings.Bti(), Localization2.UiStrings.HUd(), 0.07f, false), ProjectReportFactory.CreateColumn(Localization2.UiStrings.gY(), Localization2.UiStrings.ctd(), 0.08f, false) }; }
        /// <summary>
        /// Holds a single shared instance and the statically cached delegates built from its
        /// methods, so the filter and print callbacks are allocated only once.
        /// </summary>
        private sealed class PrintCallbacks
        {
            public static System.Func<RalveDor.Classes.ProjectLedgerFigures, bool> CachedRowFilter;
            public static System.Func<RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest, RalveDor.AppForms.WpfNative.Reports.ReportPrintSettings, DevExpress.XtraReports.UI.XtraReport> CachedPrintFactory;
            public static readonly PrintCallbacks Instance = new PrintCallbacks();
            internal bool IsNotClosed(RalveDor.Classes.ProjectLedgerFigures figure) { return !figure.IsClosed; }
            internal DevExpress.XtraReports.UI.XtraReport BuildPrintReport(RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest request, RalveDor.AppForms.WpfNative.Reports.ReportPrintSettings settings)
            {
                // The payload and query must come from a completed load; if either is missing or
                // the payload is another type, an InvalidOperationException is thrown instead of
                // printing an empty report.
                ReportPayload2 payload = request.Payload as ReportPayload2;
                RalveDor.AppForms.WpfNative.Reports.ReportQuery query = request.Query;
                if (payload == null || query == null)
                    throw new System.InvalidOperationException(Messages.MessageTexts.amQ());
                // Both date arguments get DateTo.Date because this is an as-of report, so the
                // printed start and end dates are the same.
                return ProjectReportFactory.CreateReport(payload.PrintTable, Localization2.UiStrings.afi(), ProjectLookupFilter.ReadSelectedName(query), query.DateTo.Date, query.DateTo.Date, BuildPrintColumns(), settings, Messages.MessageTexts.amQ());
            }
        }
    }
}
namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Opens the report through a surface it creates on demand; Key and NavName are fixed
    /// constants.
    /// </summary>
    public sealed class FrmCostCenterTreeBalancesWpfHost : MelroliaReportHost
    {
        public const string Key = "RptCostCenterStatement";
        public const string NavName = "navBarItemCostCenterTree";
        /// <summary>
        /// The permission key comes from a localized string, not from the Key constant above.
        /// </summary>
        protected override string LegacyPermissionKey { get { return Localization2.UiStrings.aHN(); } }
        protected override string TitleText { get { return Localization2.UiStrings.aST(); } }
        /// <summary>
        /// A new surface is created on each call, with this host and the given permissions passed
        /// in.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions) { return new global::ProjectReports.CostCenterTreeBalancesSurface(this, permissions); }
    }
}
namespace ProjectReports { internal sealed class StatementBuffer { public RalveDor.AppForms.WpfNative.Reports.StatementRow Total; public int CenterCount; public readonly System.Collections.Generic.List<RalveDor.AppForms.WpfNative.Reports.StatementRow> Rows = new System.Collections.Generic.List<RalveDor.AppForms.WpfNative.Reports.StatementRow>(); public RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.FromDecimals(2, true, true); public RalveDor.AppForms.WpfNative.Reports.ReportValidationState Validation = RalveDor.AppForms.WpfNative.Reports.ReportValidationState.Empty; } }
