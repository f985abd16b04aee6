/*
 * Runs the project WIP balances report screen. The filter bar offers a fiscal year, a date range
 * and a project lookup, and the lookup also decides whether a query is valid. LoadData fetches a
 * DataTable for the chosen project as of the end date, turns each row into a leaf StatementRow,
 * sums debit, credit and balance into a single grand total row, and counts rows with an empty
 * account code. ApplyResult then fills the grid, chips, validation warning and title. Printing
 * ignores the StatementRows and hands the raw table to ProjectReportFactory with its own column
 * list.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;
using SalesStatements;

namespace ProjectReports
{
    internal sealed class WipReportSurface
        : ReportSurfaceBase<WipReportData>
    {
        private const string ReportCode = "RptProjectWipBalances";
        private const string KeyParent = "Parent";
        private const string KeyStatus = "Status";
        private const string KeyAccCode = "WipAccCode";
        private const string KeyAccName = "WipAccName";
        private const string KeyDebit = "WipDebit";
        private const string KeyCredit = "WipCredit";
        private const string KeyBalance = "WipBalance";
        /// <summary>
        /// Invariant culture keeps row keys and the warning count free of locale digit grouping, so
        /// "1234" never becomes "1,234".
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Assigned only in BuildContent; ApplyResult dereferences it, so content must be built
        /// before any result is applied.
        /// </summary>
        private StatementGrid _grid;
        /// <summary>
        /// One lookup instance is shared by filter setup, saved-state restore and validation, while
        /// LoadData and printing read the chosen id and name back from the query through static
        /// helpers.
        /// </summary>
        private readonly ProjectLookupFilter _project =
            new ProjectLookupFilter(
                Localization2.UiStrings.aXq(),
                Localization2.UiStrings.Eue()
            );

        /// <summary>
        /// The two localized strings passed to the base are the same ones the WIP host returns as
        /// its permission key and title, and the second is reused as the print title.
        /// </summary>
        public WipReportSurface(
            MelroliaReportHost Host,
            ReportPermissions Permissions
        )
            : base(
                Host,
                Permissions,
                Localization2.UiStrings.aHQ(),
                Localization2.UiStrings.aok()
            )
        {
        }

        protected override string IdleTitle
        {
            get { return Localization2.UiStrings.JCy(); }
        }

        protected override string NoDataTitle
        {
            get { return Localization2.UiStrings.JbZ(); }
        }

        protected override string NoDataHint
        {
            get { return Localization2.UiStrings.JCZ(); }
        }

        protected override string LoadFailedMessage
        {
            get { return Localization2.UiStrings.JCz(); }
        }

        protected override void ConfigureFilters(
            ReportFilterBar Bar
        )
        {
            // The fiscal year selector is added before the range-mode date picker; the project
            // lookup attaches last, after both are on the bar.
            Bar.UseFiscalYear(
                    Localization2.UiStrings.HJ()
                )
                .UseDateRange(
                    ReportDateMode.Range,
                    null
                );
            _project.AttachToFilterBar(Bar);
        }

        protected override async Task
            OnFiltersReadyAsync()
        {
            // ConfigureAwait(true) brings the continuation back to the captured context, so any
            // code after this await stays on the UI thread that owns the filter controls.
            await _project.ApplySavedStateAsync(
                Filters,
                LifetimeToken
            ).ConfigureAwait(
                true
            );
        }

        protected override string ValidateQuery(
            ReportQuery Query
        )
        {
            // Only the project lookup's message decides validity; the query argument is not
            // examined here.
            return _project.GetFailureMessage();
        }

        protected override UIElement
            BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader =
                    Localization2.UiStrings.cyV(),
                CodeWidth = 118,
                CaptionHeader =
                    Localization2.UiStrings.cyU(),
                CaptionMinWidth = 220
            };
            // The grid is registered as the primary grid as well as returned, so the base class
            // and this class both reach the same instance.
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override WipReportData
            LoadData(
                ReportQuery Query,
                CancellationToken
                    CancellationToken
            )
        {
            // Runs with a cancellation token and touches no controls; only DateTo feeds the data
            // load, while DateFrom is used later only for the printed heading.
            var result = new WipReportData();
            var table =
                new ProjectReportsDataService()
                    .LoadProjectWipBalances(
                        ProjectLookupFilter.ReadSelectedId(
                            Query
                        ),
                        Query.DateTo.Date
                    );
            // The service call takes no token, so cancellation can only be noticed once it has
            // returned.
            CancellationToken
                .ThrowIfCancellationRequested();
            // The table is stored before the empty check, so a result with no rows still carries
            // whatever table came back.
            result.PrintTable = table;
            // A null or empty table returns no rows, no summaries and the default two-decimal
            // format; HasData then reports false.
            if (table == null
                || table.Rows.Count == 0)
            {
                return result;
            }
            // Collects three figures per row (debit, credit, balance), so two rows give six values
            // for ForValues to size the number format from.
            var amounts =
                new List<decimal>();
            decimal debit = 0;
            decimal credit = 0;
            decimal balance = 0;
            foreach (DataRow row in
                table.Rows)
            {
                // Checked once per row so a large table can be abandoned partway through.
                CancellationToken
                    .ThrowIfCancellationRequested();
                var rowDebit =
                    RowValues.GetDecimal(
                        row,
                        Localization2.UiStrings.cZP()
                    );
                var rowCredit =
                    RowValues.GetDecimal(
                        row,
                        Localization2.UiStrings.cZQ()
                    );
                var rowBalance =
                    RowValues.GetDecimal(
                        row,
                        Localization2.UiStrings.bty()
                    );
                amounts.Add(rowDebit);
                amounts.Add(rowCredit);
                amounts.Add(
                    rowBalance
                );
                debit += rowDebit;
                credit += rowCredit;
                balance +=
                    rowBalance;
                var accCode =
                    RowValues.GetString(
                        row,
                        Localization2.UiStrings.CWY()
                    );
                // Rows without an account code are still listed; they are only counted, e.g. three
                // rows with one blank code leave MissingAccounts at 1.
                if (accCode.Length == 0)
                {
                    result
                        .MissingAccounts++;
                }
                // Each source row becomes a level-0 leaf whose caption comes from one table
                // column.
                var item =
                    new StatementRow(
                        StatementRowKind
                            .Leaf,
                        RowValues.GetString(
                            row,
                            Localization2.UiStrings.btw()
                        ),
                        0
                    )
                    {
                        // The key is a localized prefix plus the row's integer id in invariant
                        // form, e.g. prefix + "42"; Tag keeps the source DataRow with the grid
                        // row.
                        Key =
                            Localization2.UiStrings.Ciu()
                            + RowValues
                                .GetInt(
                                    row,
                                    Localization2.UiStrings.adj()
                                )
                                .ToString(
                                    Inv
                                ),
                        Code =
                            RowValues.GetString(
                                row,
                                Localization2.UiStrings.CiD()
                            ),
                        Tag = row
                    };
                // Set returns the row, so the calls chain. Each key matches a key in GetColumns,
                // which is how a value lands in its grid column; the amount keys are the same
                // strings used to read the source columns.
                item.Set(
                        Localization2.UiStrings.JCS(),
                        RowValues.GetString(
                            row,
                            Localization2.UiStrings.CWV()
                        )
                    )
                    .Set(
                        Localization2.UiStrings.Bzd(),
                        RowValues.GetString(
                            row,
                            Localization2.UiStrings.btx()
                        )
                    )
                    .Set(
                        Localization2.UiStrings.JcA(),
                        accCode
                    )
                    .Set(
                        Localization2.UiStrings.Jca(),
                        RowValues.GetString(
                            row,
                            Localization2.UiStrings.CWy()
                        )
                    )
                    .Set(
                        Localization2.UiStrings.cZP(),
                        rowDebit
                    )
                    .Set(
                        Localization2.UiStrings.cZQ(),
                        rowCredit
                    )
                    .Set(
                        Localization2.UiStrings.bty(),
                        rowBalance
                    );
                result.Rows.Add(
                    item
                );
            }
            // Built once after the loop from the running sums; debits of 100 and 50 give a total
            // debit of 150.
            var total =
                new StatementRow(
                    StatementRowKind
                        .Grand,
                    Localization2.UiStrings.ItemCodeHeader(),
                    0
                )
                {
                    Key =
                        Localization2.UiStrings.gXY()
                };
            total.Set(
                    Localization2.UiStrings.cZP(),
                    debit
                )
                .Set(
                    Localization2.UiStrings.cZQ(),
                    credit
                )
                .Set(
                    Localization2.UiStrings.bty(),
                    balance
                );
            result.Summaries.Add(
                total
            );
            // Replaces the default format with one sized from every collected figure; this is
            // reached only when the table had rows.
            result.Format =
                ReportAmountFormat
                    .ForValues(
                        amounts,
                        null
                    );
            return result;
        }

        protected override bool HasData(
            WipReportData Result
        )
        {
            // Only leaf rows count; the grand total alone never makes the report non-empty.
            return Result != null
                && Result.Rows.Count
                    > 0;
        }

        protected override void
            ApplyResult(
                ReportQuery Query,
                WipReportData Result
            )
        {
            // The format and the column set are applied before the rows are handed to the grid.
            _grid.AmountFormat =
                Result.Format;
            _grid.ShowDrillColumn =
                false;
            _grid.SetColumns(
                GetColumns()
            );
            // Summaries go in only when there are leaf rows; otherwise null is passed and no total
            // row is shown.
            _grid.SetRows(
                Result.Rows,
                Result.Rows.Count
                        > 0
                    ? Result
                        .Summaries
                    : null
            );
            SetChips(
                Query.BuildChips(
                        null,
                        true
                    )
                    .ToList()
            );
            // A result with no blank account codes yields an empty validation state, which
            // replaces any earlier warning.
            Shell.SetValidation(
                BuildValidation(
                    Result
                )
            );
            // The title is a localized prefix followed by the chosen project's name, or the
            // fallback name when none is chosen.
            SetDynamicTitle(
                Localization2.UiStrings.JcB()
                + GetSelectedWipName(
                    Query
                )
            );
        }

        /// <summary>
        /// Returns Empty when the result is null or the count is zero; otherwise a single warning
        /// whose text is the count followed by a localized suffix, e.g. 4 gives "4" plus the
        /// suffix.
        /// </summary>
        private static ReportValidationState
            BuildValidation(
                WipReportData Result
            )
        {
            if (Result == null
                || Result
                    .MissingAccounts
                    <= 0)
            {
                return ReportValidationState.Empty;
            }
            var messages =
                new List<
                    ReportValidationMessage
                >
                {
                    new ReportValidationMessage(
                        ReportValidationStatus
                            .Warning,
                        Localization2.UiStrings.Jcb(),
                        Result
                            .MissingAccounts
                            .ToString(Inv)
                        + Localization2.UiStrings.JcC()
                    )
                };
            return new ReportValidationState(
                ReportValidationStatus
                    .Warning,
                messages,
                null
            );
        }

        protected override RalveDor.AppForms
            .WpfNative.Reports
            .IReportPrintBuilder
            CreatePrintBuilder()
        {
            // The delegate is called at print time with the stored payload and query; it prints
            // the raw PrintTable with GetPrintColumns, not the grid rows.
            return new
                DelegateReportPrintBuilder(
                    (Request, Settings) =>
                    {
                        // The as-cast turns a payload of any other type into null, so it fails
                        // below just as a missing payload does.
                        var data =
                            Request
                                .Payload
                                as
                                WipReportData;
                        var query =
                            Request
                                .Query;
                        if (data == null
                            || query == null)
                        {
                            // Both the exception and the factory's last argument use the same
                            // message text.
                            throw new System
                                .InvalidOperationException(
                                    Messages
                                        .MessageTexts
                                        .amQ()
                                );
                        }
                        return ProjectReportFactory
                            .CreateReport(
                                data.PrintTable,
                                Localization2.UiStrings.aok(),
                                ProjectLookupFilter
                                    .ReadSelectedName(
                                        query
                                    ),
                                query
                                    .DateFrom
                                    .Date,
                                query
                                    .DateTo
                                    .Date,
                                GetPrintColumns(),
                                Settings,
                                Messages.MessageTexts.amQ()
                            );
                    },
                    null
                );
        }

        protected override ReportOutputRequest
            BuildOutputRequest(
                ReportOutputAction
                    Action
            )
        {
            // A null request from the base is passed through unchanged; otherwise the analytical
            // template and landscape layout are set as defaults.
            var request =
                base.BuildOutputRequest(
                    Action
                );
            if (request != null)
            {
                request
                    .DefaultTemplate =
                    MelroliaPrintTemplate
                        .Analytical;
                request
                    .PreferLandscape =
                    true;
            }
            return request;
        }

        private static string
            GetSelectedWipName(
                ReportQuery Query
            )
        {
            // Reads the lookup's choice from the query; a null query, a missing value or a
            // whitespace-only value all fall back to the same default name the lookup filter was
            // constructed with.
            string name =
                Query == null
                    ? string
                        .Empty
                    : Query.Choice(
                        Localization2.UiStrings.JCg(),
                        string.Empty
                    );
            return string
                .IsNullOrWhiteSpace(
                    name
                )
                ? Localization2.UiStrings.Eue()
                : name;
        }

        /// <summary>
        /// Yields seven grid columns lazily: three text columns, one code column and three amounts.
        /// Their keys must match the keys set on each row in LoadData, or those cells stay blank.
        /// </summary>
        private static IEnumerable<
            ReportColumnDefinition
        > GetColumns()
        {
            yield return ReportColumnDefinition
                .Text(
                    Localization2.UiStrings.JCS(),
                    Localization2.UiStrings.cyv(),
                    0.7
                );
            yield return new ReportColumnDefinition(
                    Localization2.UiStrings.Bzd(),
                    Localization2.UiStrings.bUC(),
                    ReportColumnKind
                        .Text
                )
                {
                    Width = 96,
                    MinWidth = 72,
                    PrintWeight =
                        0.7f
                };
            yield return ReportColumnDefinition
                .Code(
                    Localization2.UiStrings.JcA(),
                    Messages.MessageTexts
                        .amq(),
                    124
                );
            yield return ReportColumnDefinition
                .Text(
                    Localization2.UiStrings.Jca(),
                    Localization2.UiStrings.eXd(),
                    0.9
                );
            yield
                return
                    ReportColumnDefinition
                        .Amount(
                            Localization2.UiStrings.cZP(),
                            Messages.MessageTexts
                                .amR(),
                            null,
                            128
                        );
            yield
                return
                    ReportColumnDefinition
                        .Amount(
                            Localization2.UiStrings.cZQ(),
                            Messages.MessageTexts
                                .amr(),
                            null,
                            128
                        );
            yield return ReportColumnDefinition
                .Amount(
                    Localization2.UiStrings.bty(),
                    Localization2.UiStrings.bUD(),
                    null,
                    136
                );
        }

        /// <summary>
        /// Print columns are keyed by the source table's column names because printing reads
        /// PrintTable directly. It has nine columns, including code and caption, which the grid
        /// shows through its own code and caption headers. The last argument is true only for the
        /// three amount columns.
        /// </summary>
        private static List<
            ProjectReportsPrintExportService
                .PrintColumn
        > GetPrintColumns()
        {
            return new List<
                ProjectReportsPrintExportService
                    .PrintColumn
            >
            {
                ProjectReportFactory.CreateColumn(
                    Localization2.UiStrings.CiD(),
                    Localization2.UiStrings.cyV(),
                    0.08f,
                    false
                ),
                ProjectReportFactory.CreateColumn(
                    Localization2.UiStrings.btw(),
                    Localization2.UiStrings.cyU(),
                    0.2f,
                    false
                ),
                ProjectReportFactory.CreateColumn(
                    Localization2.UiStrings.CWV(),
                    Localization2.UiStrings.cyu(),
                    0.14f,
                    false
                ),
                ProjectReportFactory.CreateColumn(
                    Localization2.UiStrings.btx(),
                    Localization2.UiStrings.bUC(),
                    0.08f,
                    false
                ),
                ProjectReportFactory.CreateColumn(
                    Localization2.UiStrings.CWY(),
                    Localization2.UiStrings.bfc(),
                    0.1f,
                    false
                ),
                ProjectReportFactory.CreateColumn(
                    Localization2.UiStrings.CWy(),
                    Localization2.UiStrings.eXd(),
                    0.2f,
                    false
                ),
                ProjectReportFactory.CreateColumn(
                    Localization2.UiStrings.cZP(),
                    Localization2.UiStrings.bfd(),
                    0.08f,
                    true
                ),
                ProjectReportFactory.CreateColumn(
                    Localization2.UiStrings.cZQ(),
                    Localization2.UiStrings.bfe(),
                    0.08f,
                    true
                ),
                ProjectReportFactory.CreateColumn(
                    Localization2.UiStrings.bty(),
                    Localization2.UiStrings.aE(),
                    0.09f,
                    true
                )
            };
        }
    }
}
