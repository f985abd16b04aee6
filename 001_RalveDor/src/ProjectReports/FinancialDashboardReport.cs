/*
 * Builds a KPI dashboard grid. The filter bar supplies fiscal year, date range and cost center,
 * LoadData turns these into a financial snapshot and grouped KPI rows, and ApplyResult pushes
 * fixed columns and those rows into the grid. Each column constant serves as both the cell key
 * written in LoadData and the column key set in ApplyResult, which links the two. BuildContent
 * must run before ApplyResult, since only it assigns the grid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;
using RalveDor.Core;
using RalveDor.Models;

namespace ProjectReports
{
    /// <summary>
    /// The financial KPI dashboard the KPI host builds (not in the first commit), in its plainest
    /// form: the period's financial snapshot and its KPI rows from
    /// <see cref="DashboardFinancialConsistencyService"/>, one grid row per KPI under its group.
    /// Captions are text keys.
    /// </summary>
    internal sealed class FinancialDashboardReport : ReportSurfaceBase<DashboardViewModel>
    {
        private const string ColValue = "Value";
        private const string ColBenchmark = "Benchmark";
        private const string ColStatus = "Status";
        private const string ColInterpretation = "Interpretation";

        /// <summary>
        /// Assigned only in BuildContent, so ApplyResult would fail with a null reference if it ran
        /// first.
        /// </summary>
        private StatementGrid _grid;

        public FinancialDashboardReport(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, ScreenNames.FrmKpiDashboard, UiLabels.FrmKpiDashboard_Title)
        {
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear()
               .UseDateRange(ReportDateMode.Range)
               .UseCostCenter();
        }

        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid { CaptionHeader = "Kpi", CaptionMinWidth = 240 };
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override DashboardViewModel LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var model = new DashboardViewModel();
            // Taking .Date drops any time part, so both range ends reach the service as date-only
            // values.
            model.Snapshot = new DashboardFinancialConsistencyService()
                .BuildPeriodSnapshot(query.FiscalYearId, query.DateFrom.Date, query.DateTo.Date, query.CostCenterId);
            // Cancellation is checked once, after the snapshot; building the rows below cannot be
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            model.Kpis = DashboardFinancialConsistencyService.BuildKpiRows(model.Snapshot).OrderBy(k => k.SortOrder).ToList();
            // GroupBy keeps the order in which keys first appear, and the order of items within
            // each group. If sorting gives A (group X), B (group Y) and C (group X), the result is
            // section X with A and C, then section Y with B.
            foreach (IGrouping<string, DashboardKpiRow> group in model.Kpis.GroupBy(k => k.Group))
            {
                // Section keys get a g- prefix and sit at depth 0. KPI leaves sit at depth 1 and
                // keep the KPI in Tag.
                model.Rows.Add(new StatementRow(StatementRowKind.Section, group.Key, 0) { Key = "g-" + group.Key });
                foreach (DashboardKpiRow kpi in group)
                {
                    model.Rows.Add(new StatementRow(StatementRowKind.Leaf, kpi.Name, 1) { Key = kpi.Key, Tag = kpi }
                        .Set(ColValue, kpi.Display)
                        .Set(ColBenchmark, kpi.Benchmark)
                        .Set(ColStatus, kpi.StatusText)
                        .Set(ColInterpretation, kpi.Interpretation));
                }
            }
            return model;
        }

        protected override bool HasData(DashboardViewModel result)
        {
            // This counts KPIs, not grid rows. Every KPI yields one leaf, so both are empty
            // together.
            return result != null && result.Kpis.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, DashboardViewModel result)
        {
            // Columns are reset on every result before the rows. Each key is also passed as its
            // header text.
            _grid.SetColumns(new List<ReportColumnDefinition>
            {
                new ReportColumnDefinition(ColValue, ColValue, ReportColumnKind.Text) { Width = 130 },
                new ReportColumnDefinition(ColBenchmark, ColBenchmark, ReportColumnKind.Text) { Width = 130 },
                new ReportColumnDefinition(ColStatus, ColStatus, ReportColumnKind.Text) { Width = 110 },
                new ReportColumnDefinition(ColInterpretation, ColInterpretation, ReportColumnKind.Text) { Width = 320 }
            });
            _grid.SetRows(result.Rows);
        }
    }
}
