/*
 * Builds a cost center statement for the chosen fiscal year, date range and cost center, turns the
 * resulting table into grid rows, and prints or exports that same table. LoadData runs the
 * statement build and sorts each table row into a ledger, aggregate, sub-ledger or leaf row. It
 * packs the ledger and leaf rows, the summary rows, a balance note, the raw table and an amount
 * format into one StatementPrintData. HasData decides from that object whether to show the empty
 * state. ApplyResult pushes it into the grid that BuildContent creates, so BuildContent must run
 * first, and the print builder later receives the same object as its payload.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Localization2;
using Messages;
using SalesStatements;

namespace ProjectReports
{
    /// <summary>
    /// Cost center statement report rendered through the
    /// `ReportSurfaceBase<T>` pipeline, with filters, drill-through
    /// and print/PDF/XLSX output.
    /// </summary>
    internal sealed class CostCenterStatementReport : RalveDor.AppForms.WpfNative.Reports.ReportSurfaceBase<StatementPrintData>
    {
        private const string ReportCode = "RptCostCenterStatement";

        private const string KeyDate = "Date";
        private const string KeyKind = "Kind";
        private const string KeyRevenue = "Revenue";
        private const string KeyCost = "Cost";
        private const string KeyNet = "Net";
        private const string KeyFinancial = "Financial";
        private const string KeyBalance = "Balance";
        private const string KeyNature = "Nature";

        private RalveDor.AppForms.WpfNative.Reports.StatementGrid _grid;

        public CostCenterStatementReport(RalveDor.AppForms.WpfNative.Reports.DaqiqReportHost host,
            RalveDor.AppForms.WpfNative.Reports.ReportPermissions permissions)
            : base(host, permissions, UiStrings.aHN(), UiStrings.aHn())
        {
        }

        protected override string IdleTitle { get { return UiStrings.JCH(); } }
        protected override string NoDataTitle { get { return UiStrings.iwM(); } }
        protected override string NoDataHint { get { return UiStrings.JCh(); } }
        protected override string LoadFailedMessage { get { return UiStrings.JCI(); } }

        /// <summary>
        /// Fiscal year, date range and scope cost center, with
        /// include-children allowed on the cost center filter.
        /// </summary>
        protected override void ConfigureFilters(
            RalveDor.AppForms.WpfNative.Reports.ReportFilterBar bar)
        {
            bar.UseFiscalYear(UiStrings.HJ())
               .UseDateRange(RalveDor.AppForms.WpfNative.Reports.ReportDateMode.Range)
               .UseCostCenter(UiStrings.Bgn());
            bar.CostCenter.AllowIncludeChildren = true;
        }

        /// <summary>
        /// Creates the one grid that ApplyResult later fills and registers it as the primary grid.
        /// Attaching OpenRowDrill here lets a drill request from any row reach OpenDrill. Sorting
        /// is turned off, so rows keep the order in which LoadData added them.
        /// </summary>
        protected override System.Windows.UIElement BuildContent()
        {
            _grid = new RalveDor.AppForms.WpfNative.Reports.StatementGrid
            {
                AllowSorting = false,
                CodeHeader = UiStrings.we(),
                CodeWidth = 112d,
                CaptionHeader = UiStrings.wd(),
                CaptionMinWidth = 260d,
                CaptionMaxLines = 3
            };
            _grid.DrillRequested += OpenRowDrill;
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override StatementPrintData LoadData(
            RalveDor.AppForms.WpfNative.Reports.ReportQuery query,
            System.Threading.CancellationToken cancellationToken)
        {
            // Cancellation is honoured after the build and at the row loop boundary.
            var result = new StatementPrintData();
            // Both dates are cut to their date part before the build, so any time of day on the
            // query is ignored.
            var build = new RalveDor.Classes.KashfHisab
            {
                DateFrom = query.DateFrom.Date,
                DateTo = query.DateTo.Date,
                CurrentCostCenterID = query.CostCenterId,
                CurrentFiscalYearID = query.FiscalYearId
            };
            build.Build_CostCenterStatement(false);
            cancellationToken.ThrowIfCancellationRequested();

            // The table is read only after the build has run, and it may be null; the check below
            // handles that case.
            var source = build.Dt_CostCenterStatement;
            global::App.ReportFormatHelper.NormalizeRegTypeColumn(
                source, UiStrings.bFt());
            // PrintTable is set before the empty check, so a null or empty table still reaches the
            // result, and the print builder then refuses it.
            result.PrintTable = source;

            // On an empty or null table the result keeps no rows, no summaries and no balance
            // note, so HasData reports no data.
            if (source == null || source.Rows.Count == 0)
            {
                return result;
            }

            // The balance note travels as an extended property of the table.
            result.BalanceNote = source.ExtendedProperties[UiStrings.dhs()] as string;

            // CanDrill is asked once, with a probe drill for entry 1, before the loop. Its answer
            // applies to every row, and when it is false no row gets a drill.
            bool canDrill = CanDrill(
                new RalveDor.AppForms.WpfNative.Reports.JournalEntryDrill(1, string.Empty));
            // Collects every non-null amount from every row, summary rows included, so the amount
            // format chosen at the end covers all values that can appear.
            var sample = new System.Collections.Generic.List<decimal>();
            foreach (DataRow row in source.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string kind = RowValues.GetString(row, UiStrings.cTz());
                // The three kind tests feed nested conditionals in this order, so a head match
                // wins over the other two, and a row that matches none becomes a Leaf.
                bool isHead = string.Equals(kind, UiStrings.bDR(), StringComparison.OrdinalIgnoreCase);
                bool isAggregate = string.Equals(kind, UiStrings.TotalField(), StringComparison.OrdinalIgnoreCase);
                bool isAccount = string.Equals(kind, UiStrings.cJo(), StringComparison.OrdinalIgnoreCase);

                decimal? revenue = RowValues.GetNullableDecimal(row, UiStrings.BVp());
                decimal? cost = RowValues.GetNullableDecimal(row, UiStrings.IF());
                decimal? net = RowValues.GetNullableDecimal(row, UiStrings.cXW());
                decimal? financial = RowValues.GetNullableDecimal(row, UiStrings.cXw());
                decimal? balance = RowValues.GetNullableDecimal(row, UiStrings.cXx());

                foreach (decimal? value in new[] { revenue, cost, net, financial, balance })
                {
                    if (value.HasValue) sample.Add(value.Value);
                }

                var statementRow = new RalveDor.AppForms.WpfNative.Reports.StatementRow(
                    isHead
                        ? RalveDor.AppForms.WpfNative.Reports.StatementRowKind.Ledger
                        : isAggregate
                            ? RalveDor.AppForms.WpfNative.Reports.StatementRowKind.Aggregate
                            : isAccount
                                ? RalveDor.AppForms.WpfNative.Reports.StatementRowKind.SubLedger
                                : RalveDor.AppForms.WpfNative.Reports.StatementRowKind.Leaf,
                    RowValues.GetString(row, UiStrings.Wx()))
                {
                    // Non-leaf rows get fixed keys, while leaf keys append the current count of
                    // Rows in invariant culture. Head and leaf rows both land in Rows, so a head
                    // followed by two leaves gives leaf suffixes 1 and 2, which keeps leaf keys
                    // distinct.
                    Key = isHead
                        ? UiStrings.JCi()
                        : isAggregate
                            ? UiStrings.gXY()
                            : isAccount
                                ? UiStrings.izc()
                                : UiStrings.byt() + result.Rows.Count.ToString(Inv),
                    Code = isHead || isAggregate || isAccount
                        ? RowValues.GetString(row, UiStrings.bFt())
                        : RowValues.GetString(row, UiStrings.WY()),
                    Tag = row
                }
                .Set(UiStrings.aXA(), RowValues.GetNullableDate(row, UiStrings.Wy()))
                .Set(UiStrings.dHb(), isHead || isAggregate || isAccount
                    ? string.Empty
                    : RowValues.GetString(row, UiStrings.cXv()))
                .Set(UiStrings.BVp(), revenue)
                .Set(UiStrings.IF(), cost)
                .Set(UiStrings.cJo(), net)
                .Set(UiStrings.cXD(), financial)
                .Set(UiStrings.ad(), balance)
                .Set(UiStrings.Der(), RowValues.GetString(row, UiStrings.cXV()));

                // Aggregate / SubLedger rows go to the summary band and
                // receive no journal drill.
                if (isAggregate || isAccount)
                {
                    result.Summaries.Add(statementRow);
                    continue;
                }

                // Rows carrying a JournalHead open that voucher on drill.
                int journalHeadId = RowValues.GetInt(row, UiStrings.aEb());
                // Only ledger and leaf rows get this far. A journal head id of zero or below
                // leaves the row without a drill.
                if (canDrill && journalHeadId > 0)
                {
                    statementRow.Drill = new RalveDor.AppForms.WpfNative.Reports.JournalEntryDrill(
                        journalHeadId,
                        RowValues.GetString(row, UiStrings.WY()));
                }

                result.Rows.Add(statementRow);
            }

            // The format comes from the whole sample, so summary amounts shape it even though
            // those rows skip the drill step.
            result.Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.ForValues(sample);
            return result;
        }

        /// <summary>
        /// A result counts as data when it holds a leaf row or, failing
        /// that, any row or summary with a non-zero balance.
        /// </summary>
        protected override bool HasData(StatementPrintData result)
        {
            // A result that has summaries but no rows still counts as empty.
            if (result == null || result.Rows.Count == 0)
            {
                return false;
            }

            if (result.Rows.Any(row =>
                row.Kind == RalveDor.AppForms.WpfNative.Reports.StatementRowKind.Leaf))
            {
                return true;
            }

            // A missing balance counts as zero. So when Rows holds no leaf, only head rows for
            // example, and every row and summary balance is zero or absent, the no-data state is
            // shown.
            return result.Rows.Concat(result.Summaries).Any(row =>
                row.Amount(UiStrings.ad()).GetValueOrDefault() != 0m);
        }

        protected override void ApplyResult(
            RalveDor.AppForms.WpfNative.Reports.ReportQuery query,
            StatementPrintData result)
        {
            _grid.AmountFormat = result.Format;
            // The drill column appears only when LoadData gave at least one row a drill.
            _grid.ShowDrillColumn = result.Rows.Any(row => row.Drill != null);
            _grid.SetColumns(DefineColumns());
            // Summaries are passed only when there are rows; otherwise null goes in their place.
            _grid.SetRows(
                result.Rows,
                result.Rows.Count > 0 ? result.Summaries : null);

            // Chips describe the request, not the loaded rows.
            SetChips(query.BuildChips(null, false).ToList());

            // A balance note travels as an Information validation
            // state rather than an error banner.
            Shell.SetValidation(BalanceValidation(result));

            // The title is UiStrings.JCJ() followed directly by the scope caption, with no
            // separator added here.
            SetDynamicTitle(UiStrings.JCJ() + ScopeCaption(query));
        }

        private static RalveDor.AppForms.WpfNative.Reports.ReportValidationState
            BalanceValidation(StatementPrintData result)
        {
            // A null result also yields the empty validation state, through the null-conditional
            // access.
            string note = result?.BalanceNote;
            if (string.IsNullOrWhiteSpace(note))
            {
                return RalveDor.AppForms.WpfNative.Reports.ReportValidationState.Empty;
            }

            return new RalveDor.AppForms.WpfNative.Reports.ReportValidationState(
                RalveDor.AppForms.WpfNative.Reports.ReportValidationStatus.Info,
                new[]
                {
                    new RalveDor.AppForms.WpfNative.Reports.ReportValidationMessage(
                        RalveDor.AppForms.WpfNative.Reports.ReportValidationStatus.Info,
                        UiStrings.Jaj(),
                        note)
                });
        }

        protected override RalveDor.AppForms.WpfNative.Reports.IReportPrintBuilder CreatePrintBuilder()
        {
            // Print/PDF/XLSX reproduce the loaded result set, not the
            // on-screen grid.
            return new RalveDor.AppForms.WpfNative.Reports.DelegateReportPrintBuilder((request, settings) =>
            {
                // Both checks throw the same message. The first fires when the payload is not a
                // StatementPrintData or the query is missing, the second when the table is null or
                // has no rows.
                var payload = request.Payload as StatementPrintData;
                var query = request.Query;
                if (payload == null || query == null)
                {
                    throw new InvalidOperationException(MessageTexts.amb());
                }

                if (payload.PrintTable == null || payload.PrintTable.Rows.Count == 0)
                {
                    throw new InvalidOperationException(MessageTexts.amb());
                }

                var service = new RalveDor.AppReports.Accounts.CostCenterStatementPrintExportService();
                // Only the Official template maps to Official. Any other choice, including the
                // Analytical default set in BuildOutputRequest, produces the Executive layout.
                var template = settings.Template == RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Official
                    ? RalveDor.AppReports.Accounts.CostCenterStatementPrintExportService.CostCenterPdfTemplate.Official
                    : RalveDor.AppReports.Accounts.CostCenterStatementPrintExportService.CostCenterPdfTemplate.Executive;
                // The print header uses the same ScopeCaption as the title bar, and the query
                // dates are cut to their date part as in LoadData.
                return service.CreateReport(
                    payload.PrintTable,
                    ScopeCaption(query),
                    query.DateFrom.Date,
                    query.DateTo.Date,
                    template);
            });
        }

        protected override RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest
            BuildOutputRequest(
                RalveDor.AppForms.WpfNative.Reports.ReportOutputAction action)
        {
            var request = base.BuildOutputRequest(action);
            // The base may return null, which is passed back unchanged.
            if (request != null)
            {
                // Analytical landscape is the default for this report.
                request.DefaultTemplate =
                    RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }

            return request;
        }

        /// <summary>
        /// Scope caption for the title bar and the print header: the chosen
        /// cost center's caption, or the whole-scope caption when none is chosen.
        /// </summary>
        private static string ScopeCaption(
            RalveDor.AppForms.WpfNative.Reports.ReportQuery query)
        {
            // The test checks CostCenterName but returns CostCenterCaption. Id 0 gives the
            // whole-scope caption, id 5 with a blank name gives the same, and id 5 with a name
            // gives the cost center caption.
            return query == null || query.CostCenterId <= 0
                || string.IsNullOrWhiteSpace(query.CostCenterName)
                ? UiStrings.cIl()
                : query.CostCenterCaption;
        }

        // ---------------------------------------------------------------
        // Columns
        // ---------------------------------------------------------------

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---------------------------------------------------------------
        // Drill-through
        // ---------------------------------------------------------------

        private void OpenRowDrill(
            RalveDor.AppForms.WpfNative.Reports.StatementRow row)
        {
            // Passes on the row's Drill, which LoadData leaves null for summary rows and for rows
            // without a positive journal head id.
            OpenDrill(row.Drill);
        }

        private static System.Collections.Generic.IEnumerable<
            RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition> DefineColumns()
        {
            // The column keys are the same strings LoadData sets on each row. The two text columns
            // carry print weights below one, 0.8 and 0.7.
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Date(
                UiStrings.aXA(), UiStrings.wf(), 104d);
            yield return new RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition(
                UiStrings.dHb(), UiStrings.bLN(),
                RalveDor.AppForms.WpfNative.Reports.ReportColumnKind.Text)
            {
                Width = 104d,
                MinWidth = 80d,
                PrintWeight = 0.8f
            };
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(
                UiStrings.BVp(), UiStrings.dhN(), null, 124d);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(
                UiStrings.IF(), UiStrings.dhn(), null, 128d);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(
                UiStrings.cJo(), UiStrings.dhO(), null, 128d);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(
                UiStrings.cXD(), UiStrings.CXi(), null, 124d);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(
                UiStrings.ad(), UiStrings.dho(), null, 132d);
            yield return new RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition(
                UiStrings.Der(), UiStrings.bUC(),
                RalveDor.AppForms.WpfNative.Reports.ReportColumnKind.Text)
            {
                Width = 90d,
                MinWidth = 70d,
                PrintWeight = 0.7f
            };
        }
    }
}
