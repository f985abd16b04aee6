/*
 * Builds a snapshot report, as of a chosen date, of projects that need follow-up. LoadData loads
 * ledger figures per project, runs ProjectAlertRules on each one, and turns every alert into one
 * grid row plus a matching print row. When the danger filter is chosen, only danger alerts are
 * kept. It also collects amounts from which the number format is derived. ApplyResult then fills
 * the grid that BuildContent created, so BuildContent must run first. Printing reuses the
 * DataTable stored on the result, and output requests default to a landscape analytical template.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;
using RalveDor.Classes;
using Reports = RalveDor.AppForms.WpfNative.Reports;

namespace ProjectReports
{
    /// <summary>
    /// كشف «مشاريع تستحق المتابعة».
    ///
    /// قواعد التنبيه مرجعيّتها ProjectAlertRules، وكل تنبيه صف مستقل بخطورته.
    /// </summary>
    internal sealed class BacklogReport : ReportSurfaceBase<ProjectScanResult>
    {
        private const string ReportCode = "RptProjectsAttention";

        /// <summary>
        /// Column keys shared by row cells, grid column definitions, the print schema and the print
        /// columns; renaming one must be matched everywhere it is used.
        /// </summary>
        private const string KeyStatus = "Status";
        private const string KeyAlert = "Alert";
        private const string KeySeverity = "Severity";
        private const string KeyDetail = "Detail";
        private const string KeyContract = "Contract";
        private const string KeyCost = "Cost";
        private const string KeyCompletion = "Completion";
        private const string KeyBilledPct = "BilledPct";
        private const string KeyCustomer = "Customer";
        private const string KeyLastActivity = "LastActivity";
        private const string KeyOnlyDanger = "severity";

        /// <summary>
        /// Option keys for the severity choice; SeverityAll is the default, and LoadData compares
        /// the chosen key with SeverityDanger ignoring case.
        /// </summary>
        private const string SeverityAll = "all";
        private const string SeverityDanger = "danger";

        /// <summary>
        /// Invariant culture keeps row keys and title counts in plain digits, whatever the user's
        /// culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Null until BuildContent runs; ApplyResult writes format, columns and rows into it.
        /// </summary>
        private StatementGrid _grid;

        /// <summary>
        /// Single project picker used by the filter bar, saved-state restore, validation, LoadData
        /// (selected id) and printing (selected name).
        /// </summary>
        private readonly ProjectLookupFilter _project =
            new ProjectLookupFilter(ProjectReportsPrintExportService.ProjectColumnHeader,
                                    Reports.Projects.ProjectAttention.PrintKicker);

        public BacklogReport(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, ReportCode, "مشاريع تستحق المتابعة")
        {
        }

        protected override string IdleTitle { get { return ProjectReportsPrintExportService.IdleTitle; } }
        protected override string NoDataTitle { get { return ProjectReportsPrintExportService.NoDataTitle; } }
        protected override string NoDataHint { get { return ProjectReportsPrintExportService.NoDataHint; } }
        protected override string LoadFailedMessage { get { return ProjectReportsPrintExportService.LoadFailedMessage; } }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // «حتى التاريخ»: لقطة عند هذا التاريخ.
            bar.UseFiscalYear(ProjectReportsPrintExportService.FiscalYearLabel)
               .UseDateRange(ReportDateMode.AsOf, null);

            // Adds the project picker to the bar; its selection travels in the query and is read
            // back by id in LoadData and by name when printing.
            _project.AttachToFilterBar(bar);

            // Severity choice registered under OnlyLabel; LoadData reads it back under that same
            // label, so the label and option keys must stay in step.
            bar.AddChoice(
                Reports.Projects.ProjectAttention.OnlyLabel,
                Reports.Projects.ProjectAttention.OnlyTitle,
                new[]
                {
                    ReportOptions.Item(SeverityAll, Reports.Projects.ProjectAttention.OnlyAll),
                    ReportOptions.Item(SeverityDanger, Reports.Projects.ProjectAttention.OnlyDanger)
                },
                defaultKey: SeverityAll,
                tooltip: Reports.Projects.ProjectAttention.OnlyGroup);
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // Restores the picker's saved selection once the filters exist, cancelled with the
            // surface lifetime.
            await _project.ApplySavedStateAsync(Filters, LifetimeToken);
        }

        protected override string ValidateQuery(ReportQuery query)
        {
            // Validity rests only on the project filter; the date and the severity choice are not
            // checked here.
            return _project.GetFailureMessage();
        }

        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = ProjectReportsPrintExportService.CodeColumnHeader,
                CodeWidth = 110,
                CaptionHeader = ProjectReportsPrintExportService.ProjectColumnHeader,
                CaptionMinWidth = 180
            };

            // Exposing the grid as PrimaryGrid hands it to the base class as the report's main
            // grid.
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Produces one row per kept alert, not per project: a project with two alerts yields two
        /// rows, and one with none yields no row but still counts in ProjectsScanned.
        /// </summary>
        protected override ProjectScanResult LoadData(
            ReportQuery query, CancellationToken cancellationToken)
        {
            ProjectScanResult result = new ProjectScanResult();
            // Dropping the time makes the snapshot day itself the cut-off for both the figures
            // load and the alert rules.
            DateTime asOf = query.DateTo.Date;

            List<ProjectLedgerFigures> figures;
            using (DatabaseAccess db = new DatabaseAccess())
            {
                // ReadSelectedId narrows the load to the project chosen in the picker.
                figures = ProjectLedgerFigures.Load(db, asOf, ProjectLookupFilter.ReadSelectedId(query));
            }
            // Checked only after the using block has released the database.
            cancellationToken.ThrowIfCancellationRequested();

            result.ProjectsScanned = figures.Count;

            // For example, a choice of "Danger" matches because case is ignored; a missing choice
            // falls back to "all" and keeps every alert.
            bool onlyDanger = string.Equals(
                query.Choice(Reports.Projects.ProjectAttention.OnlyLabel, SeverityAll),
                SeverityDanger, StringComparison.OrdinalIgnoreCase);

            DataTable print = PrintSchema();
            List<decimal> amounts = new List<decimal>();

            foreach (ProjectLedgerFigures figure in figures)
            {
                // Checked once per project so a long scan can stop between projects.
                cancellationToken.ThrowIfCancellationRequested();

                // قواعد التنبيه بعينها — مرجعيّتها ProjectAlertRules، لا إعادة اشتقاق.
                List<ProjectAlert> alerts = ProjectAlertRules.Evaluate(figure, asOf);

                // Status label and billed percent are worked out once per project and reused on
                // each of its alert rows.
                string statusLabel =
                    ProjectProfileService.ProjectStatusToArabic(figure.Status);

                decimal billedPercent = ProjectAlertRules.BilledPercent(
                    figure.BilledToDate, figure.ContractValue);

                foreach (ProjectAlert alert in alerts)
                {
                    if (onlyDanger && !alert.IsDanger)
                    {
                        continue;
                    }

                    string severity = alert.IsDanger
                        ? Reports.Projects.ProjectAttention.SeverityDanger
                        : Reports.Projects.ProjectAttention.SeverityWarn;

                    // The key joins prefix, centre id and alert kind, for example prefix + "42:" +
                    // kind, so two alerts of different kinds on one project get distinct keys; Tag
                    // keeps the whole figure on the row.
                    StatementRow row = new StatementRow(StatementRowKind.Leaf, figure.CenterName, 0)
                    {
                        Key = Reports.Projects.ProjectAttention.ProjectKeyPrefix
                              + figure.CenterId.ToString(Inv) + ":" + alert.Kind.ToString(),
                        Code = figure.CenterCode,
                        Tag = figure
                    };

                    row.Set(KeyStatus, statusLabel)
                        .Set(KeyAlert, alert.Title)
                        .Set(KeySeverity, severity)
                        .Set(KeyDetail, alert.Detail)
                        .Set(KeyContract, figure.ContractValue)
                        .Set(KeyCost, figure.CostIncurred)
                        .Set(KeyCompletion, figure.CompletionPercent)
                        .Set(KeyBilledPct, billedPercent)
                        .Set(KeyCustomer, figure.CustomerBalance)
                        .Set(KeyLastActivity, figure.LastActivityDate);

                    result.Rows.Add(row);

                    // Three amounts are added per row, so a project with two alerts adds its
                    // figures twice; the list only feeds the format computed at the end.
                    amounts.Add(figure.ContractValue);
                    amounts.Add(figure.CostIncurred);
                    amounts.Add(figure.CustomerBalance);

                    // Values follow PrintSchema's eleven columns in order, one for one; reordering
                    // either side breaks the mapping.
                    print.Rows.Add(
                        figure.CenterCode,
                        figure.CenterName,
                        statusLabel,
                        alert.Title,
                        severity,
                        alert.Detail,
                        figure.ContractValue,
                        figure.CostIncurred,
                        figure.CompletionPercent,
                        figure.CustomerBalance,
                        KeyDetail);
                }
            }

            result.PrintTable = print;
            // The format is derived from every contract, cost and customer amount shown.
            result.Format = ReportAmountFormat.ForValues(amounts);

            return result;
        }

        /// <summary>
        /// The first two columns, the contract column and the last column use the print service's
        /// shared names; the others reuse grid keys so that PrintColumns can refer to them.
        /// </summary>
        private static DataTable PrintSchema()
        {
            return new DataTable(Reports.Projects.ProjectAttention.PrintTitle)
            {
                Columns =
                {
                    { ProjectReportsPrintExportService.PrintCodeColumn, typeof(string) },
                    { ProjectReportsPrintExportService.PrintProjectColumn, typeof(string) },
                    { KeyStatus, typeof(string) },
                    { KeyAlert, typeof(string) },
                    { KeySeverity, typeof(string) },
                    { KeyDetail, typeof(string) },
                    { ProjectReportsPrintExportService.PrintPrimaryAmountColumn, typeof(decimal) },
                    { KeyCost, typeof(decimal) },
                    { KeyCompletion, typeof(decimal) },
                    { KeyCustomer, typeof(decimal) },
                    { ProjectReportsPrintExportService.PrintInvoiceDateColumn, typeof(string) }
                }
            };
        }

        protected override bool HasData(ProjectScanResult result)
        {
            // A null result or zero rows sends the surface to its no-data state, including when
            // the danger filter removed every alert.
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, ProjectScanResult result)
        {
            // Format is set before columns and rows are loaded, and _grid must already exist from
            // BuildContent.
            _grid.AmountFormat = result.Format;

            _grid.ShowDrillColumn = false;

            _grid.SetColumns(BuildColumns());
            _grid.SetRows(result.Rows);

            SetChips(query.BuildChips().ToList());
            // Clears any earlier validation message once results are shown.
            Shell.SetValidation(ReportValidationState.Empty);

            // Projects are counted by distinct code. For example, 5 alerts on 3 codes out of 20
            // scanned gives Heading + " — 5 تنبيه على 3 مشروع من 20".
            int projectCount = result.Rows.Select(r => r.Code).Distinct().Count();
            SetDynamicTitle(
                Reports.Projects.ProjectAttention.Heading + " — "
                + result.Rows.Count.ToString(Inv) + " تنبيه على "
                + projectCount.ToString(Inv) + " مشروع من "
                + result.ProjectsScanned.ToString(Inv));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                // The payload must be this report's ProjectScanResult and the query must be
                // present; otherwise printing stops with an InvalidOperationException.
                ProjectScanResult payload = request.Payload as ProjectScanResult;
                ReportQuery query = request.Query;

                if (payload == null || query == null)
                {
                    throw new InvalidOperationException(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String("2YTYpyDYqtiq2YjYsSDYp9mE2KjZitin2YbYp9iqINmE2YTYt9io2KfYudipLg==")));
                }

                // The snapshot date is passed as both range dates, and the last argument is the
                // same Base64-encoded UTF-8 text the exception uses.
                return ProjectReportFactory.CreateReport(
                    payload.PrintTable,
                    "مشاريع تستحق المتابعة",
                    ProjectLookupFilter.ReadSelectedName(query),
                    query.DateTo.Date,
                    query.DateTo.Date,
                    PrintColumns(),
                    settings,
                    System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String("2YTYpyDYqtiq2YjYsSDYp9mE2KjZitin2YbYp9iqINmE2YTYt9io2KfYudipLg==")));
            });
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);

            // The base class may return null, so the analytical landscape defaults are applied
            // only to a real request.
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }

            return request;
        }

        /// <summary>
        /// Ten grid columns follow the shared code and project columns; billed percent and last
        /// activity appear only on screen, not in the print layout.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns()
        {
            yield return new ReportColumnDefinition(KeyStatus, "الحالة", ReportColumnKind.Text)
            { Width = 90, MinWidth = 72, PrintWeight = 0.7f };

            yield return new ReportColumnDefinition(KeyAlert, "التنبيه", ReportColumnKind.Text)
            { Width = 120, MinWidth = 100, PrintWeight = 0.9f };

            yield return new ReportColumnDefinition(KeySeverity, "الخطورة", ReportColumnKind.Text)
            { Width = 72, MinWidth = 60, PrintWeight = 0.6f };

            yield return ReportColumnDefinition.Text(KeyDetail, "التفاصيل", 1.6);

            yield return ReportColumnDefinition.Amount(KeyContract, "قيمة العقد", width: 128);

            yield return ReportColumnDefinition.Amount(KeyCost, "تكلفة الأداء", width: 132);

            yield return ReportColumnDefinition.Percent(KeyCompletion, "الإنجاز", width: 88);

            yield return ReportColumnDefinition.Percent(KeyBilledPct, "المفوتر", width: 88);

            yield return ReportColumnDefinition.Amount(KeyCustomer, "أرصدة العملاء", width: 124);

            yield return ReportColumnDefinition.Date(KeyLastActivity, "آخر نشاط", width: 100);
        }

        private static List<ProjectReportsPrintExportService.PrintColumn> PrintColumns()
        {
            // Width fractions add up to 1.00 (0.06+0.14+0.06+0.09+0.05+0.26+0.10+0.10+0.05+0.09),
            // and true marks the three money columns.
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                ProjectReportFactory.CreateColumn(
                    ProjectReportsPrintExportService.PrintCodeColumn,
                    ProjectReportsPrintExportService.CodeColumnHeader, 0.06f, false),
                ProjectReportFactory.CreateColumn(
                    ProjectReportsPrintExportService.PrintProjectColumn,
                    ProjectReportsPrintExportService.ProjectColumnHeader, 0.14f, false),
                ProjectReportFactory.CreateColumn(
                    KeyStatus,
                    "الحالة", 0.06f, false),
                ProjectReportFactory.CreateColumn(
                    KeyAlert,
                    "التنبيه", 0.09f, false),
                ProjectReportFactory.CreateColumn(
                    KeySeverity,
                    "الخطورة", 0.05f, false),
                ProjectReportFactory.CreateColumn(
                    KeyDetail,
                    "التفاصيل", 0.26f, false),
                ProjectReportFactory.CreateColumn(
                    ProjectReportsPrintExportService.PrintPrimaryAmountColumn,
                    "قيمة العقد", 0.10f, true),
                ProjectReportFactory.CreateColumn(
                    KeyCost,
                    ProjectReportsPrintExportService.CustodyColumnHeader, 0.10f, true),
                ProjectReportFactory.CreateColumn(
                    KeyCompletion,
                    "الإنجاز", 0.05f, false),
                ProjectReportFactory.CreateColumn(
                    KeyCustomer,
                    "أرصدة العملاء", 0.09f, true)
            };
        }
    }
}
