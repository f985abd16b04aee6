/*
 * Builds a per-cost-center report for one selected project as of a single cutoff date. LoadData
 * walks the centers returned by ProjectDashboardDataService.LoadCostByKind. For each one it adds a
 * screen StatementRow and a matching print DataTable row, and it adds to running sums. It appends
 * a grand row only when at least one center came back. ApplyResult then pushes rows, summaries,
 * columns and an amount format into the StatementGrid that BuildContent created, and printing
 * reuses the loaded PrintTable with BuildPrintColumns instead of querying again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;
using DevExpress.XtraReports.UI;
using ProjectReports;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Host window that supplies a fixed permission key and title and hands creation of the report
    /// area to ProjectBudgetVsActualSurface.
    /// </summary>
    public sealed class FrmProjectBudgetVsActualWpfHost : DaqiqReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return "viewProjectReports"; }
        }

        protected override string TitleText
        {
            get { return "مركز الكلفة حسب نوع البند"; }
        }

        /// <summary>
        /// Creates a new surface on every call and passes the host itself along with the
        /// permissions it received.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ProjectBudgetVsActualSurface(this, permissions);
        }
    }
}

namespace ProjectReports
{
    /// <summary>يعرض التقرير الأصلي داخل مساحة التقارير الأصلية.</summary>
    internal sealed class BudgetVsActualReport : ReportSurfaceBase<CostByKindReportData>
    {
        /// <summary>
        /// Holds the same text that the constructor passes to the base as a literal.
        /// </summary>
        private const string ReportCode = "RptProjectCostByKind";
        /// <summary>
        /// These keys name the cell values set on each StatementRow, and BuildColumns uses the same
        /// constants, so a key and its column must change together.
        /// </summary>
        private const string KeyStatus = "Status";
        private const string KeyWages = "Wages";
        private const string KeyMaterials = "Materials";
        private const string KeySubs = "Subcontractors";
        private const string KeyOther = "Other";
        private const string KeyTotal = "Total";
        private const string KeyBudget = "Budget";
        private const string KeyVariance = "Variance";
        private const string KeyConsumed = "Consumed";

        /// <summary>
        /// Invariant culture keeps center ids in row keys free of culture-specific digits or
        /// separators.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Stays null until BuildContent runs; ApplyResult dereferences it.
        /// </summary>
        private StatementGrid _grid;
        /// <summary>
        /// Project filter used in three places: ConfigureFilters attaches it, OnFiltersReadyAsync
        /// restores its saved state, and ValidateQuery asks it for a failure message.
        /// </summary>
        private readonly ProjectLookupFilter _project =
            new ProjectLookupFilter(UiStrings.المركز, UiStrings.أحد_المشروعات);

        public BudgetVsActualReport(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, "RptProjectCostByKind", "تقرير مركز الكلفة حسب نوع البند")
        {
        }

        protected override string IdleTitle
        {
            get { return "حدّد مشروعاً وثبّت تاريخ التقرير ثم حمّل"; }
        }

        protected override string NoDataTitle
        {
            get { return "لا توجد مراكز كلفة في هذا المشروع"; }
        }

        protected override string NoDataHint
        {
            get { return "اختر مشروعاً آخر لعرض مراكز الكلفة."; }
        }

        protected override string LoadFailedMessage
        {
            get { return "تعذّر تحميل مراكز الكلفة. حاول مرة أخرى أو اختر مشروعاً آخر."; }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // The date range is in as-of mode; LoadData reads only DateTo from it, as the cutoff.
            bar.UseFiscalYear("السنة المالية")
                .UseDateRange(ReportDateMode.AsOf, null);
            _project.AttachToFilterBar(bar);
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // Restores the saved project choice once the filters exist, using the report's
            // LifetimeToken for cancellation.
            await _project.ApplySavedStateAsync(Filters, LifetimeToken);
        }

        protected override string ValidateQuery(ReportQuery query)
        {
            // The query argument is ignored; only the project filter decides the message returned.
            return _project.GetFailureMessage();
        }

        protected override UIElement BuildContent()
        {
            // Code and caption columns are configured on the grid itself, so BuildColumns adds
            // only the status and amount columns.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = UiStrings.كود,
                CodeWidth = 118,
                CaptionHeader = UiStrings.المركز,
                CaptionMinWidth = 220
            };
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override CostByKindReportData LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            CostByKindReportData payload = new CostByKindReportData();
            // The time part is dropped, so a DateTo at 17:30 becomes midnight of the same day.
            DateTime cutoff = query.DateTo.Date;
            int projectId = ProjectLookupFilter.ReadSelectedId(query);

            List<ProjectCostByKind> centers = ProjectDashboardDataService
                .LoadCostByKind(projectId, cutoff);
            // The load call takes no token, so cancellation is checked only once it returns and
            // again for each center.
            cancellationToken.ThrowIfCancellationRequested();

            DataTable table = BuildPrintTable();
            // Collects seven amounts per center, leaving out ConsumedPercent, and feeds
            // ReportAmountFormat.ForValues; with no centers it stays empty.
            List<decimal> values = new List<decimal>();
            // Only the four kind sums and the budget are accumulated; the grand total and variance
            // are derived from them after the loop.
            decimal totalWages = 0m;
            decimal totalMaterials = 0m;
            decimal totalSubs = 0m;
            decimal totalOther = 0m;
            decimal totalBudget = 0m;

            foreach (ProjectCostByKind center in centers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Status text is computed once and used in both the grid row and the print row.
                string statusAr = ProjectProfileService.ProjectStatusToArabic(center.Status);

                // A leaf row at level 0; the key prefix plus the invariant center id gives each
                // distinct center id its own key, and Tag keeps the source object.
                StatementRow centerRow = new StatementRow(
                    StatementRowKind.Leaf, center.CenterName, 0)
                {
                    Key = UiStrings.RowKeyCenter + center.CenterId.ToString(Inv),
                    Code = center.CenterCode,
                    Tag = center
                };
                centerRow
                    .Set(KeyStatus, statusAr)
                    .Set(KeyWages, center.Wages)
                    .Set(KeyMaterials, center.Materials)
                    .Set(KeySubs, center.Subcontractors)
                    .Set(KeyOther, center.Other)
                    .Set(UiStrings.TotalField(), center.Total)
                    .Set(KeyBudget, center.Budget)
                    .Set(KeyVariance, center.Variance)
                    .Set(KeyConsumed, center.ConsumedPercent);
                payload.Rows.Add(centerRow);

                values.Add(center.Wages);
                values.Add(center.Materials);
                values.Add(center.Subcontractors);
                values.Add(center.Other);
                values.Add(center.Total);
                values.Add(center.Budget);
                values.Add(center.Variance);

                totalWages += center.Wages;
                totalMaterials += center.Materials;
                totalSubs += center.Subcontractors;
                totalOther += center.Other;
                totalBudget += center.Budget;

                // Values are positional and must follow the twelve columns of BuildPrintTable in
                // order, ending with the currency text.
                table.Rows.Add(
                    center.CenterCode, center.CenterName, statusAr,
                    center.Wages, center.Materials, center.Subcontractors,
                    center.Other, center.Total, center.Budget, center.Variance,
                    center.ConsumedPercent, UiStrings.العملة);
            }

            // The grand row exists only when at least one center was returned; otherwise Summaries
            // stays empty and the print table has no rows.
            if (payload.Rows.Count > 0)
            {
                // Grand total is the sum of the four kind totals, not of center.Total; with
                // budgets 100 and 50 and kind sums of 80 and 70, grandTotal is 150 and
                // grandVariance is 0.
                decimal grandTotal = totalWages + totalMaterials + totalSubs + totalOther;
                decimal grandVariance = totalBudget - grandTotal;
                // Grand row takes its caption from ItemCodeHeader and gets no status or consumed
                // value.
                StatementRow totalRow = new StatementRow(StatementRowKind.Grand, UiStrings.ItemCodeHeader(), 0)
                {
                    Key = UiStrings.RowKeyGrand
                };
                totalRow
                    .Set(KeyWages, totalWages)
                    .Set(KeyMaterials, totalMaterials)
                    .Set(KeySubs, totalSubs)
                    .Set(KeyOther, totalOther)
                    .Set(UiStrings.TotalField(), grandTotal)
                    .Set(KeyBudget, totalBudget)
                    .Set(KeyVariance, grandVariance);
                payload.Summaries.Add(totalRow);

                // The print total row leaves code and status empty, stores DBNull for consumed,
                // and puts the TotalField text in the currency column.
                table.Rows.Add(
                    string.Empty, UiStrings.ItemCodeHeader(), string.Empty,
                    totalWages, totalMaterials, totalSubs,
                    totalOther, grandTotal, totalBudget, grandVariance,
                    DBNull.Value, UiStrings.TotalField());
            }

            payload.PrintTable = table;
            // Format is chosen from every collected amount, with null as the second argument.
            payload.Format = ReportAmountFormat.ForValues(values, null);
            return payload;
        }

        private static DataTable BuildPrintTable()
        {
            // Column names here must match the first argument of each CreateColumn in
            // BuildPrintColumns, and their order defines the positional Rows.Add calls in
            // LoadData.
            DataTable table = new DataTable(UiStrings.عنوان_التقرير);
            table.Columns.Add(UiStrings.كود, typeof(string));
            table.Columns.Add(UiStrings.مركز_الكلفة, typeof(string));
            table.Columns.Add(UiStrings.الحالة, typeof(string));
            table.Columns.Add(UiStrings.عمالة, typeof(decimal));
            table.Columns.Add(UiStrings.مواد, typeof(decimal));
            table.Columns.Add(UiStrings.مقاولو_باطن, typeof(decimal));
            table.Columns.Add(UiStrings.أخرى, typeof(decimal));
            table.Columns.Add(UiStrings.TotalField(), typeof(decimal));
            table.Columns.Add(UiStrings.الموازنة, typeof(decimal));
            table.Columns.Add(UiStrings.الانحراف, typeof(decimal));
            table.Columns.Add(UiStrings.المستهلك, typeof(decimal));
            table.Columns.Add(UiStrings.العملة, typeof(string));
            return table;
        }

        protected override bool HasData(CostByKindReportData result)
        {
            // A null result or one with no center rows counts as empty; summaries cannot exist
            // without rows, since LoadData adds the grand row only after one.
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, CostByKindReportData result)
        {
            // Columns are rebuilt on each apply, the drill column is hidden, and summaries are
            // passed only when there are rows.
            _grid.AmountFormat = result.Format;
            _grid.ShowDrillColumn = false;
            _grid.SetColumns(BuildColumns());
            _grid.SetRows(result.Rows, result.Rows.Count > 0 ? result.Summaries : null);

            SetChips(query.BuildChips(null, true).ToList());
            Shell.SetValidation(ReportValidationState.Empty);
            // The title suffix comes from ProjectLabel, which falls back to a generic project
            // label.
            SetDynamicTitle("مركز الكلفة حسب نوع البند | " + ProjectLabel(query));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                // Prints the snapshot already loaded in the request rather than loading again, and
                // throws when there is no payload or query.
                CostByKindReportData snapshot = request.Payload as CostByKindReportData;
                ReportQuery query = request.Query;
                if (snapshot == null || query == null)
                {
                    throw new InvalidOperationException(
                        "لا يوجد تقرير مولّد لمطابقة الفلاتر الحالية.");
                }

                // The cutoff date is passed as both the start and end of the period because the
                // report is as of one day.
                return ProjectReportFactory.CreateReport(
                    snapshot.PrintTable, "تقرير مركز الكلفة حسب نوع البند",
                    ProjectLookupFilter.ReadSelectedName(query),
                    query.DateTo.Date, query.DateTo.Date,
                    BuildPrintColumns(), settings, "لا يوجد تقرير مولّد لمطابقة الفلاتر الحالية.");
            }, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // Adjusts the base request to the analytical template in landscape; a null request is
            // returned unchanged.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        private static IEnumerable<ReportColumnDefinition> BuildColumns()
        {
            yield return new ReportColumnDefinition(KeyStatus, UiStrings.الحالة, ReportColumnKind.Text)
            {
                Width = 96,
                MinWidth = 72,
                PrintWeight = 0.7f
            };
            // Each amount column here names its value by the same key the StatementRow cells were
            // set with.
            yield return ReportColumnDefinition.Amount(KeyWages, UiStrings.عمالة, "تقرير مركز الكلفة حسب نوع البند", 128);
            yield return ReportColumnDefinition.Amount(KeyMaterials, UiStrings.مواد, "تقرير مركز الكلفة حسب نوع البند", 128);
            yield return ReportColumnDefinition.Amount(KeySubs, UiStrings.مقاولو_باطن, "تقرير مركز الكلفة حسب نوع البند", 128);
            yield return ReportColumnDefinition.Amount(KeyOther, UiStrings.أخرى, "تقرير مركز الكلفة حسب نوع البند", 128);
            yield return ReportColumnDefinition.Amount(UiStrings.TotalField(), UiStrings.الإجمالي, null, 136);
            yield return ReportColumnDefinition.Amount(KeyBudget, UiStrings.الموازنة, null, 136);
            yield return ReportColumnDefinition.Amount(KeyVariance, UiStrings.الانحراف, null, 128);
            yield return ReportColumnDefinition.Percent(KeyConsumed, UiStrings.المستهلك, null, 96);
        }

        private static List<ProjectReportsPrintExportService.PrintColumn> BuildPrintColumns()
        {
            // Width fractions add up to exactly 1.00 (0.07 + 0.17 + 0.07 + six times 0.10 + 0.09);
            // the consumed and currency columns of the table are not printed.
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                ProjectReportFactory.CreateColumn(UiStrings.كود, UiStrings.رقم, 0.07f, false),
                ProjectReportFactory.CreateColumn(UiStrings.مركز_الكلفة, UiStrings.المركز, 0.17f, false),
                ProjectReportFactory.CreateColumn(UiStrings.الحالة, UiStrings.الحالة, 0.07f, false),
                ProjectReportFactory.CreateColumn(UiStrings.عمالة, UiStrings.عمالة, 0.10f, true),
                ProjectReportFactory.CreateColumn(UiStrings.مواد, UiStrings.مواد, 0.10f, true),
                ProjectReportFactory.CreateColumn(UiStrings.مقاولو_باطن, UiStrings.مقاولو_باطن, 0.10f, true),
                ProjectReportFactory.CreateColumn(UiStrings.أخرى, UiStrings.أخرى, 0.10f, true),
                ProjectReportFactory.CreateColumn(UiStrings.TotalField(), UiStrings.الإجمالي, 0.10f, true),
                ProjectReportFactory.CreateColumn(UiStrings.الموازنة, UiStrings.الموازنة, 0.10f, true),
                ProjectReportFactory.CreateColumn(UiStrings.الانحراف, UiStrings.الانحراف, 0.09f, true)
            };
        }

        private static string ProjectLabel(ReportQuery query)
        {
            // A null query, or a choice that is missing or only whitespace, yields the generic
            // project label.
            string name = query != null ? query.Choice(UiStrings.مشروع_المركز, string.Empty) : string.Empty;
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
            return UiStrings.أحد_المشروعات;
        }
    }

    /// <summary>نتيجة التحميل.</summary>
    internal sealed class ReportPayload
    {
        /// <summary>
        /// Stays null until set; Rows and Summaries are readonly references whose contents are
        /// still filled by callers.
        /// </summary>
        public DataTable PrintTable;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Summaries = new List<StatementRow>();
        /// <summary>
        /// Defaults to FromDecimals(2, true, true) until replaced.
        /// </summary>
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
