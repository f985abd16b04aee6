/*
 * Produces the statement of changes in equity as DataTables, either for one period alone or with a
 * prior-period comparison. Equity ledger lines are read from MySQL, optionally anchored to manual
 * opening balances, and combined with net income from IncomeStatementComparisonService and with
 * closing-entry amounts. BuildStateMap folds them into EquityRow states keyed by the leaf and
 * aggregate keys of UasStatementMap.EquityChanges. The detailed, summary or two-column builders
 * then turn that finished map into rows. Extended properties on each table carry the period dates,
 * the source of the opening balances, validation issues and comparison diagnostics, which the
 * report reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.AppClasses.Accounts.Chart;
using static RalveDor.Classes.PriorPeriodAdjustmentService;
using EquityChanges = RalveDor.AppReports.Common.UasStatementMap.EquityChanges;
using BalanceSheetMap = RalveDor.AppReports.Common.UasStatementMap.BalanceSheet;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Each public entry point runs the same steps in order: read the ledger, read net income and
    /// closing amounts, build the state map, render a table, then attach properties and validation.
    /// The instance holds only the database handle and two helper services, so each call starts
    /// from fresh queries.
    /// </summary>
    public sealed class EquityChangesComparisonService
    {
        /// <summary>Hidden column, property and text names read by EquityChangesComparisonReport.cs: each returns its own name.</summary>
        public const string BalancedMapAnimatedChart = nameof(BalancedMapAnimatedChart);
        public const string CurrentKey = nameof(CurrentKey);
        public const string DividendsKey = nameof(DividendsKey);
        public const string HideZeroRowsPropertyKey = nameof(HideZeroRowsPropertyKey);
        public const string MetaAsOf = nameof(MetaAsOf);
        public const string MetaBalancedMapStyle = nameof(MetaBalancedMapStyle);
        public const string MetaChangeTypes = nameof(MetaChangeTypes);
        public const string MetaFiscalStart = nameof(MetaFiscalStart);
        public const string MetaHasNciMvmt = nameof(MetaHasNciMvmt);
        public const string MetaOpeningAsOf = nameof(MetaOpeningAsOf);
        public const string MetaOpeningSource = nameof(MetaOpeningSource);
        public const string MetaPeriodEnd = nameof(MetaPeriodEnd);
        public const string MetaPeriodStart = nameof(MetaPeriodStart);
        public const string MetaValidationReason = nameof(MetaValidationReason);
        public const string NciKey = nameof(NciKey);
        public const string OpeningKey = nameof(OpeningKey);
        public const string OpeningPreviousKey = nameof(OpeningPreviousKey);
        public const string OpeningSourceManual = nameof(OpeningSourceManual);
        public const string PreviousKey = nameof(PreviousKey);
        public const string Reserve1Key = nameof(Reserve1Key);
        public const string Reserve1PreviousKey = nameof(Reserve1PreviousKey);
        public const string Reserve2Key = nameof(Reserve2Key);
        public const string Reserve2PreviousKey = nameof(Reserve2PreviousKey);
        public const string Reserve3Key = nameof(Reserve3Key);
        public const string Reserve3PreviousKey = nameof(Reserve3PreviousKey);
        public const string Reserve7Key = nameof(Reserve7Key);
        public const string TotalKey = nameof(TotalKey);
        /// <summary>
        /// Database handle used for every scalar and table query here. It is also handed to
        /// PriorPeriodAdjustmentService when comparison restatements are loaded.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Journal-head kind bound to the RegHeadType parameter of every ledger, offset, reserve,
        /// dividend and closing-count query. It is also passed to the income service, so both read
        /// with the same kind.
        /// </summary>
        private readonly int _closingRegHeadType;
        /// <summary>
        /// Source of the net income and NCI income figures read by GetCurrentNetIncome.
        /// </summary>
        private readonly IncomeStatementComparisonService _incomeService;
        /// <summary>
        /// Decides whether opening balances come from manual entries, and resolves the previous
        /// fiscal year and the comparison source.
        /// </summary>
        private readonly FinancialComparisonSourceService _comparisonSourceService;

        /// <summary>
        /// Condensed has the same value as Summary (2), so it behaves exactly like Summary
        /// everywhere. BuildEquityChangesStatement returns its detailed table only when the mode is
        /// Detailed; any other value gets the summary table.
        /// </summary>
        public enum EquityChangesLayoutMode
        {
            Detailed = 1,
            Summary = 2,
            Condensed = Summary
        }

        /// <summary>
        /// A null db throws ArgumentNullException before the helper services are built. Both
        /// helpers receive the same db, and the income service also receives the same closing kind.
        /// </summary>
        public EquityChangesComparisonService(DatabaseAccess db, int closingRegHeadType = DaqiqRegHeadKinds.Closing)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _closingRegHeadType = closingRegHeadType;
            _incomeService = new IncomeStatementComparisonService(db, closingRegHeadType);
            _comparisonSourceService = new FinancialComparisonSourceService(db);
        }

        /// <summary>
        /// Single-period statement. It passes no restatement, so ledger lines are never adjusted
        /// for prior-period entries on this path.
        /// </summary>
        public DataTable GetEquityChangesStatement(
            int currentFiscalYearId,
            DateTime asOfDate,
            int costCenterId,
            bool hideZeroRows,
            EquityChangesLayoutMode layoutMode)
        {
            return BuildEquityChangesStatement(
                currentFiscalYearId,
                asOfDate,
                costCenterId,
                hideZeroRows,
                layoutMode,
                null);
        }

        /// <summary>
        /// The detailed table is always built first, even in summary mode, because the summary is
        /// derived from the same state map afterwards. When restatement is non-null and holds
        /// entries, it is merged into the ledger lines before the map is built, so the prior-period
        /// amounts reach PriorPeriodAdjustment and PolicyChanges. For Summary, a second table is
        /// built, and the property, validation and diagnostic steps are repeated on it.
        /// </summary>
        private DataTable BuildEquityChangesStatement(
            int currentFiscalYearId,
            DateTime asOfDate,
            int costCenterId,
            bool hideZeroRows,
            EquityChangesLayoutMode layoutMode,
            ComparativeRestatement restatement)
        {
            // If the fiscal year row is missing, GetFiscalYearStartDate falls back to 1 January of
            // the machine's current year, and the period is measured from that date.
            var currentStart = GetFiscalYearStartDate(currentFiscalYearId).Date;

            // The date returned here is discarded. The manual opening date that drives provenance
            // and the review figures comes from GetCurrentPeriodLedger below, and it stays null
            // unless manual opening balances were actually found.
            DateTime? ignoredOpening;
            var useManualOpening = _comparisonSourceService.ShouldUseManualOpening(
                currentFiscalYearId, costCenterId, out ignoredOpening);
            DateTime? manualOpeningAsOfDate;
            // The as-of date is passed truncated to midnight; the ledger query turns it into an
            // exclusive bound of the following midnight.
            var ledger = GetCurrentPeriodLedger(
                currentFiscalYearId,
                currentStart,
                asOfDate.Date,
                costCenterId,
                useManualOpening,
                out manualOpeningAsOfDate);

            // Stays 0 when there is no restatement. Otherwise it takes the total amount the merge
            // placed on ledger lines, which the diagnostics publish as the equity delta.
            decimal parentProfitClosingCredit;
            parentProfitClosingCredit = 0m;
            bool syntheticRestatementRow = false;
            if (restatement != null && restatement.Any)
            {
                // Mutates the PriorPeriodSigned values of matching ledger lines in place, so this
                // call must run before BuildStateMap reads the ledger.
                parentProfitClosingCredit = MergeRestatementIntoLedger(
                    ledger, restatement, out syntheticRestatementRow);
            }

            decimal currentProfit, parentProfit;
            // The out value is the NCI income row of the income statement. It is passed on to
            // BuildStateMap, which adds it to retained-earnings OCI.
            currentProfit = GetCurrentNetIncome(
                currentFiscalYearId, asOfDate.Date, costCenterId, out parentProfit);

            // Adding one day makes the upper bound exclusive and still covers the whole as-of day.
            // For an as-of day D, entries up to just before midnight of D+1 are counted. The
            // reserve transfer below uses the same bound.
            var currentClosingDividend = ResolveMovementDateClosingDividends(
                currentFiscalYearId, currentStart, asOfDate.Date.AddDays(1), costCenterId);
            var currentTransferToReserve = ResolveMovementDateClosingReserveTransfer(
                currentFiscalYearId, currentStart, asOfDate.Date.AddDays(1), costCenterId);

            // Only when this is true can a positive retained-earnings movement on an empty opening
            // be moved into the opening in StateDefReconcile.
            var isFirstFiscalPeriod = IsFirstFiscalPeriod(currentFiscalYearId, useManualOpening);

            var currentMap = BuildStateMap(ledger, currentProfit,
                currentTransferToReserve, currentClosingDividend, parentProfit, isFirstFiscalPeriod);

            // The start of the fiscal year and the as-of date become the FromDate and ToDate
            // properties of the table.
            var currentSource = BuildStateTable(currentMap, hideZeroRows, currentStart, asOfDate.Date, costCenterId);
            // ParentNetIncome receives the net income row and NCIOperatingIncome the NCI income
            // row, both unrounded as read from the income statement.
            currentSource.ExtendedProperties["ParentNetIncome"] = currentProfit;
            currentSource.ExtendedProperties["NCIOperatingIncome"] = parentProfit;
            // The sum of net income and NCI income is the figure used for review.
            // AttachReviewReferenceAccounts writes nothing for a cost-centre statement or when a
            // manual opening date was found.
            AttachReviewReferenceAccounts(
                currentSource,
                currentMap,
                currentFiscalYearId,
                asOfDate.Date,
                costCenterId,
                manualOpeningAsOfDate.HasValue,
                currentProfit + parentProfit);
            // Provenance, then validation, then restatement diagnostics: diagnostic issues are
            // appended after the validation service has run on the table.
            ApplyOpeningProvenance(currentSource, manualOpeningAsOfDate);
            new FinancialStatementValidationService().ApplyEquityChangesValidation(currentSource);
            AppendRestatementDiagnostics(
                currentSource, currentMap, restatement, parentProfitClosingCredit, syntheticRestatementRow);
            // The detailed table keeps every leaf and aggregate row from
            // EquityChanges.DetailedRows.
            if (layoutMode == EquityChangesLayoutMode.Detailed)
                return currentSource;

            // The summary reads the same currentMap, so both layouts agree on every closing
            // figure. Only the row shape differs: one row per movement type with a column per
            // equity group.
            var summary = BuildStateTableSummary(currentMap, hideZeroRows, currentStart, asOfDate.Date, costCenterId);
            summary.ExtendedProperties["ParentNetIncome"] = currentProfit;
            summary.ExtendedProperties["NCIOperatingIncome"] = parentProfit;
            AttachReviewReferenceAccounts(
                summary,
                currentMap,
                currentFiscalYearId,
                asOfDate.Date,
                costCenterId,
                manualOpeningAsOfDate.HasValue,
                currentProfit + parentProfit);
            ApplyOpeningProvenance(summary, manualOpeningAsOfDate);
            new FinancialStatementValidationService().ApplyEquityChangesValidation(summary);
            AppendRestatementDiagnostics(
                summary, currentMap, restatement, parentProfitClosingCredit, syntheticRestatementRow);
            return summary;
        }

        /// <summary>
        /// True when the opening is not taken from manual balances and no
        /// earlier fiscal year with ledger activity exists.
        /// </summary>
        private bool IsFirstFiscalPeriod(int currentFiscalYearId, bool useManualOpening)
        {
            // A manual opening never counts as a first period, so the opening reclassification in
            // StateDefReconcile cannot happen for it.
            if (useManualOpening) return false;
            var previousFiscalYearId = _comparisonSourceService.ResolvePreviousFiscalYearId(currentFiscalYearId);
            // With no earlier fiscal year at all the period is first. An earlier year with no
            // ledger activity also counts as first.
            if (!previousFiscalYearId.HasValue) return true;
            return !_comparisonSourceService.FiscalYearHasLedgerActivity(previousFiscalYearId.Value);
        }

        /// <summary>
        /// Folds approved prior-period restatements into the matching ledger
        /// lines and reports whether any effect could not be placed there.
        /// </summary>
        private static decimal MergeRestatementIntoLedger(
            List<AccountLine> ledger, ComparativeRestatement restatement, out bool syntheticRow)
        {
            // Signs are flipped because ledger movements here are credit minus debit, while the
            // restatement carries net debits. A net debit of 1,000 adds -1,000 to the line's
            // PriorPeriodSigned and -1,000 to the running total.
            syntheticRow = false;
            decimal totalPriorEffect;
            totalPriorEffect = 0m;
            foreach (var pair in restatement.NetDebitByAccountId)
            {
                string accountType;
                // When the account has no type entry, accountType stays null. string.Equals then
                // returns false and the account is skipped silently, so it is neither merged nor
                // flagged.
                restatement.AccountTypeById.TryGetValue(pair.Key, out accountType);
                if (string.Equals(accountType, UiStrings.RestatedAccountType(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    // FirstOrDefault means that only the first ledger line with this AccountID
                    // receives the amount.
                    var expenseMatch = ledger.FirstOrDefault(x => x.AccountID == pair.Key);
                    if (expenseMatch == null)
                    {
                        // The restated account has no ledger line in this year. Its amount is
                        // skipped and left out of the total, and the flag makes the diagnostics
                        // report a synthetic row.
                        syntheticRow = true;
                        continue;
                    }
                    expenseMatch.PriorPeriodSigned += -pair.Value;
                    totalPriorEffect += -pair.Value;
                }
            }

            // Any gap larger than 0.005 between the amounts actually placed and the expected
            // equity delta also marks the row as synthetic. For example, placed -1,000 against an
            // expected -1,200 differs by 200, so the flag is set.
            if (Math.Abs(totalPriorEffect - restatement.EquityDelta) > 0.005m)
                syntheticRow = true;
            // The amount that reached the ledger lines, not the restatement's own EquityDelta, is
            // returned.
            return totalPriorEffect;
        }

        /// <summary>
        /// Adds restatement and retained-earnings diagnostics as extended properties and validation
        /// issues. It runs after ApplyEquityChangesValidation, so these issues are added to
        /// whatever validation already wrote.
        /// </summary>
        private static void AppendRestatementDiagnostics(
            DataTable dt,
            Dictionary<string, EquityRow> map,
            ComparativeRestatement restatement,
            decimal parentProfitClosingCredit,
            bool syntheticRestatementRow)
        {
            if (dt == null) return;

            var issues = new List<FinancialStatementValidationIssue>();
            if (restatement != null && restatement.Any)
            {
                // Set to true only when every restated amount found a ledger line and the totals
                // agreed within the tolerance.
                dt.ExtendedProperties["ComparativeRestatementApplied"] = !syntheticRestatementRow;
                dt.ExtendedProperties["ComparativeRestatementEquityDelta"] = parentProfitClosingCredit;
                dt.ExtendedProperties["ComparativeRestatementCaption"] = restatement.EntriesCaption;

                // A synthetic row produces one Danger-severity issue whose message names the
                // restatement's entries caption.
                if (syntheticRestatementRow)
                {
                    issues.Add(new FinancialStatementValidationIssue
                    {
                        Code = "EQUITY_PRIOR_RESTATEMENT_SYNTHETIC_ROW",
                        Severity = FinancialStatementValidationSeverity.Danger,
                        Message =
                            "قيود «" + restatement.EntriesCaption +
                            "» تخص الحساب نفسه، لكن ذلك الحساب لم يكن نشطاً في هذه السنة المالية: "
                            + "تمت موازنة فقرة «أثر تسوية سنوات سابقة» اصطناعياً ليكون قيد الافتتاح "
                            + "الموثّق مطابقاً لتغير الحقوق المالية. أعِد تعيين أرصدة بدايات المدد "
                            + "وأرصدة التسويات السنوية بعد اعتماد الترحيل، ثم أعِد حساب قائمة "
                            + "التغيرات في حقوق الملكية.",
                    });
                }
            }

            EquityRow reserveResult;
            // Reads the retained-earnings leaf of the map, not the aggregate, because only
            // StateDefReconcile on that leaf fills these two diagnostic amounts.
            if (map != null && map.TryGetValue(UiStrings.RetainedEarningsLeafKey(), out reserveResult) && reserveResult != null)
            {
                // Non-zero only in a first fiscal period, when a positive retained movement met a
                // zero opening and was moved into the opening.
                if (reserveResult.ReclassifiedToOpening != 0m)
                {
                    dt.ExtendedProperties["ReserveReclassifiedToOpening"] = reserveResult.ReclassifiedToOpening;
                    issues.Add(new FinancialStatementValidationIssue
                    {
                        Code = "RESERVE_RECLASSIFIED_TO_OPENING",
                        Severity = FinancialStatementValidationSeverity.Warning,
                        Message =
                            UiStrings.ReserveAmountMessagePrefix()
                            + reserveResult.ReclassifiedToOpening.ToString("N2", CultureInfo.InvariantCulture)
                            + ". لا يوجد ربح سنوي تبقى بعد القروض/أقساط التوزيع المعروضة، لذلك اعتُبر "
                            + "فعلياً ربحاً مرحلاً مرسملاً في الافتتاح. افصل الدائن ضمن أرصدة الافتتاح "
                            + "التاريخية وكرره في عمود التوزيعات مع سالب موحّد في عمود الاحتياطي؛ "
                            + "مسار الدفتر العادي يعاقب الرصيد ولا يحصل على هذا المسار التشخيصي.",
                    });
                }

                // Non-zero when a positive retained movement was not reclassified to the opening.
                // That amount stays inside the Dividends figure, and this warning reports it.
                if (reserveResult.CreditMovementShownInDividends != 0m)
                {
                    dt.ExtendedProperties["ReserveCreditsShownInDividends"] = reserveResult.CreditMovementShownInDividends;
                    issues.Add(new FinancialStatementValidationIssue
                    {
                        Code = "RESERVE_CREDITS_SHOWN_IN_DIVIDENDS",
                        Severity = FinancialStatementValidationSeverity.Warning,
                        Message =
                            UiStrings.ReserveAmountMessagePrefix()
                            + reserveResult.CreditMovementShownInDividends.ToString("N2", CultureInfo.InvariantCulture)
                            + " في عمود التوزيعات، بينما دفتر الاحتياطيات يسجله خصماً في عمود الاحتياطيات. "
                            + "نسبة الالتزام/NCI تعكس اكتمال تطبيق التوصية؛ بالتالي فهذا الدائن يعالج "
                            + "في الاحتياطيات كأثر مرئي ولا يُدرج كربح ذي معدل اكتمال منفصل.",
                    });
                }
            }

            // Issues are appended only when there is at least one, so a clean table gets no call
            // to AppendIssues.
            if (issues.Count > 0)
                FinancialStatementsCrossCheckService.AppendIssues(dt, issues);
        }

        /// <summary>
        /// The current period is built without a restatement. Only the prior column built inside
        /// AttachComparativeSourceDiagnostics may receive one. When includeComparison is false, the
        /// table is returned marked as a current-period source, with a caption and no prior
        /// figures.
        /// </summary>
        public DataTable GetEquityChangesStatementWithComparative(
            int currentFiscalYearId,
            DateTime asOfDate,
            int costCenterId,
            bool hideZeroRows,
            EquityChangesLayoutMode layoutMode,
            bool includeComparison = true)
        {
            var currentStatement = BuildEquityChangesStatement(
                currentFiscalYearId,
                asOfDate,
                costCenterId,
                hideZeroRows,
                layoutMode,
                null);

            // A null table is returned as it is, with no source properties attached.
            if (currentStatement == null)
                return currentStatement;

            if (!includeComparison)
            {
                currentStatement.ExtendedProperties["ComparativeSource"] =
                    UiStrings.CurrentPeriodSource();
                currentStatement.ExtendedProperties["ComparativeSourceCaption"] =
                    "يرجى ضبط فترة مدتين لعرض قائمة المقارنة";
                return currentStatement;
            }

            // The prior column is not merged into currentStatement's rows. Its figures,
            // diagnostics and whole table are attached as extended properties for the report to
            // read.
            AttachComparativeSourceDiagnostics(
                currentStatement, currentFiscalYearId, asOfDate.Date,
                costCenterId, hideZeroRows, layoutMode);
            return currentStatement;
        }

        // Resolves the comparison source once for this statement and attaches
        // the prior column's figures and diagnostics to it.
        private void AttachComparativeSourceDiagnostics(
            DataTable dt,
            int currentFiscalYearId,
            DateTime currentAsOfDate,
            int costCenterId,
            bool hideZeroRows,
            EquityChangesLayoutMode layoutMode)
        {
            // previousAsOfDate stays null when no previous fiscal year exists.
            // ResolvePreviousSource then receives nulls and decides on its own whether a source is
            // available.
            var previousFiscalYearId = _comparisonSourceService.ResolvePreviousFiscalYearId(currentFiscalYearId);
            DateTime? previousAsOfDate = previousFiscalYearId == null
                ? (DateTime?)null
                : _comparisonSourceService.MapToPreviousFiscalPeriod(
                    currentAsOfDate, currentFiscalYearId, previousFiscalYearId.Value);

            var sourceResult = _comparisonSourceService.ResolvePreviousSource(
                currentFiscalYearId, previousFiscalYearId, previousAsOfDate, costCenterId);

            // The source code and caption are written before the rejection check, so a rejected
            // comparison still shows why.
            dt.ExtendedProperties["ComparativeSource"] = sourceResult.SourceCode;
            dt.ExtendedProperties["ComparativeSourceCaption"] = sourceResult.SourceCaption;
            if (sourceResult.PreviousAsOfDate.HasValue)
                dt.ExtendedProperties["PreviousPeriodAsOfDate"] = sourceResult.PreviousAsOfDate.Value.Date;

            // A rejected source adds one warning with the service's own message, and no prior
            // column is built.
            if (sourceResult.IsRejected)
            {
                FinancialStatementsCrossCheckService.AppendIssues(dt, new[]
                {
                    new FinancialStatementValidationIssue
                    {
                        Code = "EQUITY_COMPARATIVE_SOURCE_MISSING",
                        Severity = FinancialStatementValidationSeverity.Warning,
                        Message = sourceResult.RejectionMessage
                    }
                });
                // Returning here leaves out every PreviousPeriod* property other than
                // PreviousPeriodAsOfDate.
                return;
            }

            DataTable previous = null;
            string diagnosticCaption = null;

            // A fiscal-year source needs both the previous year id and a mapped as-of date;
            // without them neither branch applies and previous stays null.
            if (sourceResult.Source == FinancialComparisonPreviousSource.FiscalYear
                && sourceResult.PreviousFiscalYearId.HasValue
                && sourceResult.PreviousAsOfDate.HasValue)
            {
                // Prior-period restatements are applied to the prior column
                // only for company-wide statements.
                var restatement = costCenterId <= 0
                    ? new PriorPeriodAdjustmentService(_db)
                        .LoadComparativeRestatement(currentFiscalYearId)
                    : null;

                // This is a recursive use of the single-period builder with the prior year's id
                // and date. The prior table therefore goes through its own validation and
                // diagnostics before its properties are read below.
                previous = BuildEquityChangesStatement(
                    sourceResult.PreviousFiscalYearId.Value,
                    sourceResult.PreviousAsOfDate.Value,
                    costCenterId,
                    hideZeroRows,
                    layoutMode,
                    restatement);

                // With no prior table, the comparison stops after the source properties and adds
                // no prior figures or caption.
                if (previous == null)
                    return;

                dt.ExtendedProperties["PreviousPeriodFiscalYearId"] = sourceResult.PreviousFiscalYearId.Value;
                dt.ExtendedProperties["PreviousPeriodFiscalStartDate"] =
                    GetFiscalYearStartDate(sourceResult.PreviousFiscalYearId.Value).Date;

                if (restatement != null && restatement.Any)
                {
                    // The flag is read defensively: a missing key or a non-bool value both count
                    // as not applied.
                    var wasApplied =
                        previous.ExtendedProperties.ContainsKey("ComparativeRestatementApplied")
                        && previous.ExtendedProperties["ComparativeRestatementApplied"] is bool
                        && (bool)previous.ExtendedProperties["ComparativeRestatementApplied"];
                    dt.ExtendedProperties[UiStrings.PreviousRestatementAppliedKey()] = wasApplied;
                    if (wasApplied)
                    {
                        dt.ExtendedProperties[UiStrings.PreviousRestatementEffectKey()] =
                            previous.ExtendedProperties["ComparativeRestatementEquityDelta"];
                        // The extra caption is set only when the restatement was applied cleanly.
                        // It is joined to the source caption further down.
                        diagnosticCaption =
                            "فُحصت تسويات فترات سابقة من قيود «" + restatement.EntriesCaption
                            + "» في الفترة المقارنة دون تحميل حسابها التشغيلي العادي في تلك الحقوق";
                    }
                }
            }
            else if (sourceResult.Source == FinancialComparisonPreviousSource.Manual
                && sourceResult.ManualSnapshotDate.HasValue)
            {
                // A manual source shows only snapshot closing balances (see
                // BuildManualSnapshotStatement). Restatements are never merged into it.
                previous = BuildManualSnapshotStatement(
                    sourceResult, costCenterId, layoutMode);

                dt.ExtendedProperties["PreviousPeriodFiscalStartDate"] = sourceResult.ManualSnapshotDate.Value.Date;

                // For company-wide statements, existing restatements cannot appear in a manual
                // snapshot column, so an Info issue names their entries caption to say so.
                if (costCenterId <= 0)
                {
                    var restatement = new PriorPeriodAdjustmentService(_db)
                        .LoadComparativeRestatement(currentFiscalYearId);
                    if (restatement.Any)
                    {
                        FinancialStatementsCrossCheckService.AppendIssues(dt, new[]
                        {
                            new FinancialStatementValidationIssue
                            {
                                Code = "EQUITY_MANUAL_SOURCE_TRACE_INCOMPLETE",
                                Severity = FinancialStatementValidationSeverity.Info,
                                Message =
                                    "تم اعتماد لقطة مرجعية تمنع حساب الفترة المقارنة من أرصدة السنة السابقة؛ "
                                    + "قيود «" + restatement.EntriesCaption
                                    + "» لا تظهر في قائمة الفترة المقارنة لهذا السبب، "
                                    + "لأنه لا يعاد تشغيل دفتر سنوات سابقة كاملة.",
                            }
                        });
                    }
                }
            }

            // Reached with previous still null when the source matched neither branch, for example
            // a fiscal-year source without a mapped date.
            if (previous == null)
                return;

            if (!string.IsNullOrWhiteSpace(diagnosticCaption))
                dt.ExtendedProperties["ComparativeSourceCaption"] =
                    sourceResult.SourceCaption + UiStrings.PayTypeSeparator() + diagnosticCaption;

            // ClosingTotal is nullable. A prior table without a readable closing total stores 0 as
            // the comparative closing equity.
            var figures = EquityChangesFigures.From(previous);
            dt.ExtendedProperties["ComparativeClosingEquity"] = figures.ClosingTotal.GetValueOrDefault();
            // The whole prior table is kept so that cross-check code can compare it row by row
            // with the current one.
            dt.ExtendedProperties["ComparativeCrossCheckView"] = previous;

            FinancialStatementValidationSeverity priorSeverity;
            // Convert.ToString of a missing property gives an empty string, Enum.TryParse then
            // fails, and no issue is added. A parsed severity is carried over only at Warning or
            // above, by the enum's numeric order.
            if (Enum.TryParse(
                    Convert.ToString(
                        previous.ExtendedProperties[UiStrings.ValidationSeverityKey()])
                        ?? string.Empty,
                    out priorSeverity)
                && priorSeverity >= FinancialStatementValidationSeverity.Warning)
            {
                // The prior table's validation message is prefixed with the comparison source
                // caption, so the issue says which column it came from.
                var priorMessage = Convert.ToString(
                    previous.ExtendedProperties[UiStrings.ValidationMessageKey()]) ?? string.Empty;
                FinancialStatementsCrossCheckService.AppendIssues(dt, new[]
                {
                    new FinancialStatementValidationIssue
                    {
                        Code = "EQUITY_COMPARATIVE_SOURCE_SEVERITY",
                        Severity = priorSeverity,
                        Message = UiStrings.ComparativeSeverityMessagePrefix()
                            + sourceResult.SourceCaption
                            + UiStrings.LabelSeparator()
                            + priorMessage
                    }
                });
            }
        }

        // Turns a manual snapshot into the comparison column: only the
        // closing balances of the snapshot are carried into the statement.
        private DataTable BuildManualSnapshotStatement(
            FinancialComparisonSourceResult sourceResult,
            int costCenterId,
            EquityChangesLayoutMode layoutMode)
        {
            // The caller checks ManualSnapshotDate.HasValue, so .Value is safe on this path. The
            // date also serves as both the start and the end of the table's period.
            var manualDate = sourceResult.ManualSnapshotDate.Value.Date;

            // A missing ManualBalancesFiscalYearId becomes 0 through GetValueOrDefault, and the
            // balances query runs with fiscal year 0.
            var manualBalances = GetManualClosingBalances(
                sourceResult.ManualBalancesFiscalYearId.GetValueOrDefault(),
                manualDate,
                costCenterId);

            // Each snapshot account code becomes a line that carries only an opening, with
            // AccountID 0 and no movements. That is enough for the prefix matching in
            // BuildStateMap to place it in a leaf.
            var ledger = new List<AccountLine>();
            foreach (var pair in manualBalances)
                ledger.Add(new AccountLine
                {
                    AccountCode = pair.Key,
                    AccountName = string.Empty,
                    OpeningSigned = pair.Value
                });

            // Zero profit, transfers, dividends and NCI income, and not a first period. With no
            // movement, each leaf's closing balance equals its opening. For example, a snapshot
            // balance of 5,000 on a capital code gives opening 5,000 and closing 5,000.
            var builtMap = BuildStateMap(ledger, 0m, 0m, 0m, 0m, false);

            // Only identity, layout and ClosingBalance are copied, so every opening and movement
            // column of the snapshot table shows zero and the snapshot figure appears only as the
            // closing. In the example above, the capital row shows 0 opening and 5,000 closing.
            var manualMap = new Dictionary<string, EquityRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in builtMap)
            {
                var state = pair.Value;
                manualMap[pair.Key] = new EquityRow
                {
                    Key = state.Key,
                    Title = state.Title,
                    GuideNo = state.GuideNo,
                    SortOrder = state.SortOrder,
                    IsBold = state.IsBold,
                    ClosingBalance = state.ClosingBalance
                };
            }

            DataTable dtManual;
            if (layoutMode == EquityChangesLayoutMode.Detailed)
            {
                // hideZeroRows is forced to true because the copied rows hold zeros everywhere
                // except the closing. Rows with only zeros would otherwise fill the table.
                dtManual = BuildStateTable(manualMap, true, manualDate, manualDate, costCenterId);
            }
            else
            {
                dtManual = BuildStateTableSummary(manualMap, true, manualDate, manualDate, costCenterId);
                // The closing row caption is rewritten to name the snapshot date, formatted with
                // invariant culture.
                var closingCaption = UiStrings.ManualSnapshotCaptionPrefix()
                    + manualDate.ToString(UiStrings.SnapshotDateFormat(), CultureInfo.InvariantCulture)
                    + UiStrings.ManualSnapshotCaptionSuffix();
                foreach (DataRow row in dtManual.Rows)
                {
                    // Rows are matched by the summary row-type column, ignoring case, so only the
                    // closing row receives the snapshot caption.
                    if (string.Equals(
                        Convert.ToString(row[UiStrings.SummaryRowTypeColumn()]),
                        UiStrings.ClosingRowType(),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        row[UiStrings.SummaryCaptionColumn()] = closingCaption;
                    }
                }
            }

            // The layout and date properties let the report tell a snapshot column apart from a
            // ledger-built one.
            dtManual.ExtendedProperties[UiStrings.ComparativeLayoutKey()] = UiStrings.ManualSnapshotLayout();
            dtManual.ExtendedProperties[UiStrings.ManualSnapshotDateKey()] = manualDate;
            return dtManual;
        }

        private void AttachReviewReferenceAccounts(
            DataTable dt,
            Dictionary<string, EquityRow> map,
            int fiscalYearId,
            DateTime asOfDate,
            int costCenterId,
            bool manualOpeningAnchored,
            decimal netIncomeTotal)
        {
            // Nothing is written for a null table or map, for a cost-centre statement, or when the
            // opening was anchored to manual balances. In those cases the review keys are simply
            // absent.
            if (dt == null || map == null || costCenterId > 0 || manualOpeningAnchored)
                return;

            decimal ledgerClosing;
            ledgerClosing = 0m;
            decimal statementClosing;
            statementClosing = 0m;
            // Only leaves are summed. Aggregate rows already contain their children, so adding
            // them as well would count the same balances twice.
            foreach (var leaf in EquityChanges.Leaves)
            {
                EquityRow state;
                if (map.TryGetValue(leaf.Key, out state))
                {
                    // LedgerClosing is the unrounded sum of the ledger components, while
                    // ClosingBalance is the rounded statement figure. Publishing both lets a
                    // reviewer see any gap between ledger and statement.
                    ledgerClosing += state.LedgerClosing;
                    statementClosing += state.ClosingBalance;
                }
            }

            // The same exclusive bound as elsewhere: closing entries dated on the as-of day itself
            // are counted.
            var hasClosingEntries = HasClosingEntriesBefore(fiscalYearId, asOfDate.Date.AddDays(1));
            dt.ExtendedProperties[UiStrings.LedgerClosingEquityKey()] = Round(ledgerClosing);
            dt.ExtendedProperties[UiStrings.StatementClosingEquityKey()] = Round(statementClosing);
            // When closing entries exist before the bound, the review net income is published as
            // 0; otherwise it is the rounded sum passed in.
            dt.ExtendedProperties[UiStrings.ReviewNetIncomeKey()] = hasClosingEntries ? 0m : Round(netIncomeTotal);
            dt.ExtendedProperties[UiStrings.HasClosingEntriesKey()] = hasClosingEntries;
        }

        /// <summary>
        /// Builds the two-column comparison table: current against an explicitly given previous
        /// year and date. No restatement is merged and neither side is treated as a first period,
        /// so no retained movement is ever reclassified to the opening on this path.
        /// </summary>
        public DataTable GetEquityChangesComparison(
            int currentFiscalYearId,
            int? previousFiscalYearId,
            DateTime currentAsOfDate,
            DateTime? previousAsOfDate,
            int costCenterId = 0,
            bool hideZeroRows = false)
        {
            var fiscalYearStart = GetFiscalYearStartDate(currentFiscalYearId);

            var currentStart = fiscalYearStart.Date;
            var isClosed = IsFiscalYearClosed(currentFiscalYearId);
            DateTime? manualOpeningAsOfDate;
            // The out date from this call is overwritten by GetCurrentPeriodLedger below. The
            // value that ends up there is null unless manual balances were found.
            var useManualOpening = _comparisonSourceService.ShouldUseManualOpening(currentFiscalYearId, costCenterId, out manualOpeningAsOfDate);

            var ledger = GetCurrentPeriodLedger(
                currentFiscalYearId,
                currentStart,
                currentAsOfDate.Date,
                costCenterId,
                useManualOpening,
                out manualOpeningAsOfDate);

            decimal nciProfit;
            // nciProfit goes both into retained-earnings OCI through BuildStateMap and into the
            // NCIOperatingIncome property.
            var currentProfit = GetCurrentNetIncome(currentFiscalYearId, currentAsOfDate.Date, costCenterId, out nciProfit);

            var currentTransferToReserve = ResolveMovementDateClosingReserveTransfer(currentFiscalYearId, currentStart, currentAsOfDate.Date.AddDays(1), costCenterId);
            var currentClosingDividend = ResolveMovementDateClosingDividends(currentFiscalYearId, currentStart, currentAsOfDate.Date.AddDays(1), costCenterId);

            var stateMap = BuildStateMap(
                ledger,
                currentProfit,
                currentTransferToReserve,
                currentClosingDividend,
                nciProfit,
                false);

            Dictionary<string, EquityRow> previousStates = null;
            decimal previousProfit;
            previousProfit = 0m;
            var hasPrevious = false;
            // A previous column is built only for a positive year id together with a date.
            // Otherwise previousStates stays null, and hasPrevious false makes every previous cell
            // DBNull.
            if (previousFiscalYearId.HasValue && previousFiscalYearId.Value > 0 && previousAsOfDate.HasValue)
            {
                var prevFiscalStartRaw = GetFiscalYearStartDate(previousFiscalYearId.Value);
                var prevStart = prevFiscalStartRaw.Date;
                DateTime? ignoredPreviousOpening;
                // The manual-opening decision is made again for the previous year on its own
                // terms. Its manual date is discarded because this table publishes no provenance
                // for the prior side.
                var prevUseManualOpening = _comparisonSourceService.ShouldUseManualOpening(
                    previousFiscalYearId.Value, costCenterId, out ignoredPreviousOpening);
                var previousLedger = GetCurrentPeriodLedger(
                    previousFiscalYearId.Value,
                    prevStart,
                    previousAsOfDate.Value.Date,
                    costCenterId,
                    prevUseManualOpening,
                    out ignoredPreviousOpening);
                // This out value is the previous year's NCI income row, added to retained OCI
                // exactly as on the current side.
                decimal previousOciInNci;
                previousProfit = GetCurrentNetIncome(previousFiscalYearId.Value, previousAsOfDate.Value.Date, costCenterId, out previousOciInNci);
                var prevTransferToReserve = ResolveMovementDateClosingReserveTransfer(previousFiscalYearId.Value, prevStart, previousAsOfDate.Value.Date.AddDays(1), costCenterId);
                var prevClosingDividend = ResolveMovementDateClosingDividends(previousFiscalYearId.Value, prevStart, previousAsOfDate.Value.Date.AddDays(1), costCenterId);

                previousStates = BuildStateMap(
                    previousLedger,
                    previousProfit,
                    prevTransferToReserve,
                    prevClosingDividend,
                    previousOciInNci,
                    false);
                hasPrevious = true;
            }

            // Receives both maps; previousMap may be null because GetState returns a zero row for
            // any lookup in a null map.
            var currentData = BuildFinalStateTable(
                stateMap,
                previousStates,
                currentProfit,
                previousProfit,
                hideZeroRows,
                currentStart,
                currentAsOfDate.Date,
                isClosed,
                hasPrevious,
                costCenterId);
            currentData.ExtendedProperties["NCIOperatingIncome"] = nciProfit;

            AttachReviewReferenceAccounts(
                currentData,
                stateMap,
                currentFiscalYearId,
                currentAsOfDate.Date,
                costCenterId,
                manualOpeningAsOfDate.HasValue,
                currentProfit + nciProfit);
            // Validation runs on the final sorted copy, after all rows and properties are in
            // place.
            new FinancialStatementValidationService().ApplyEquityChangesValidation(currentData);
            return currentData;
        }

        private DataTable BuildFinalStateTable(
            Dictionary<string, EquityRow> currentMap,
            Dictionary<string, EquityRow> previousMap,
            decimal currentProfit,
            decimal previousProfit,
            bool hideZeroRows,
            DateTime measureStart,
            DateTime asOfDate,
            bool isClosed,
            bool hasPrevious,
            int costCenterId)
        {
            // Thirteen columns: text identity, current and previous amounts, change and
            // percentage, and the flags and keys used for layout.
            var vdt = BuildComparisonDataTable();

            // GetState never returns null. A group missing from the map yields a new zero
            // EquityRow, so the arithmetic below needs no null checks.
            var capitalCurrent = GetState(UiStrings.CapitalGroupKey(), currentMap);
            var reservesCurrent = GetState(UiStrings.ReservesGroupKey(), currentMap);
            var retainedCurrent = GetState(UiStrings.RetainedEarningsGroupKey(), currentMap);
            var ociCurrent = GetState(UiStrings.OciGroupKey(), currentMap);
            var otherCurrent = GetState(UiStrings.OtherEquityGroupKey(), currentMap);
            var minorityCurrent = GetState(UiStrings.MinorityInterestLeafKey(), currentMap);
            var capitalLeafCurrent = GetState(UiStrings.CapitalLeafKey(), currentMap);

            var capitalPrev = GetState(UiStrings.CapitalGroupKey(), previousMap);
            var reservesPrev = GetState(UiStrings.ReservesGroupKey(), previousMap);
            var retainedPrev = GetState(UiStrings.RetainedEarningsGroupKey(), previousMap);
            var ociPrev = GetState(UiStrings.OciGroupKey(), previousMap);
            var otherPrev = GetState(UiStrings.OtherEquityGroupKey(), previousMap);
            var minorityPrev = GetState(UiStrings.MinorityInterestLeafKey(), previousMap);
            var capitalLeafPrev = GetState(UiStrings.CapitalLeafKey(), previousMap);

            // The minority rows appear when either year has any minority figure, or when the
            // minority account family is visible in the balance-sheet map even with zero balances.
            var showMinority = HasActivity(minorityCurrent) || HasActivity(minorityPrev)
                || HasVisibleFamily(UiStrings.MinorityInterestLeafKey());

            // Each row takes the next number, so rows keep the order in which they are added here
            // once the view is sorted.
            var sortOrder = 0;

            AddComparisonRow(vdt, UiStrings.CapitalCaption(), capitalCurrent.OpeningBalance, capitalPrev.OpeningBalance, ++sortOrder, UiStrings.OpeningRowType(), hideZeroRows, hasPrevious, false, UiStrings.CapitalOpeningLineKey());
            AddComparisonRow(vdt, UiStrings.ReservesCaption(), reservesCurrent.OpeningBalance, reservesPrev.OpeningBalance, ++sortOrder, UiStrings.OpeningRowType(), hideZeroRows, hasPrevious, false, UiStrings.ReservesOpeningLineKey());
            AddComparisonRow(vdt, UiStrings.RetainedEarningsCaption(), retainedCurrent.OpeningBalance, retainedPrev.OpeningBalance, ++sortOrder, UiStrings.OpeningRowType(), hideZeroRows, hasPrevious, false, UiStrings.RetainedOpeningLineKey());
            AddComparisonRow(vdt, UiStrings.OciCaption(), ociCurrent.OpeningBalance, ociPrev.OpeningBalance, ++sortOrder, UiStrings.OpeningRowType(), hideZeroRows, hasPrevious, false, UiStrings.OciOpeningLineKey());
            AddComparisonRow(vdt, UiStrings.OtherEquityCaption(), otherCurrent.OpeningBalance, otherPrev.OpeningBalance, ++sortOrder, UiStrings.OpeningRowType(), hideZeroRows, hasPrevious, false, UiStrings.OtherEquityOpeningLineKey());
            if (showMinority)
                AddComparisonRow(vdt, UiStrings.MinorityCaption(), minorityCurrent.OpeningBalance, minorityPrev.OpeningBalance, ++sortOrder, UiStrings.OpeningRowType(), hideZeroRows, hasPrevious, false, UiStrings.MinorityOpeningLineKey());

            AddComparisonHeader(vdt, UiStrings.MovementsHeaderCaption(), ++sortOrder);
            AddComparisonRow(vdt, UiStrings.NetIncomeCaption(), currentProfit, previousProfit, ++sortOrder, UiStrings.NetIncomeRowType(), hideZeroRows, hasPrevious, false, UiStrings.NetIncomeLineKey());

            // The OCI movement adds the OCI group to the retained group, because BuildStateMap
            // places NCI income into retained-earnings OCI.
            var ociMovementCurrent = ociCurrent.OtherComprehensiveIncome + retainedCurrent.OtherComprehensiveIncome;
            var ociMovementPrev = ociPrev.OtherComprehensiveIncome + retainedPrev.OtherComprehensiveIncome;
            AddComparisonRow(vdt, UiStrings.OciMovementCaption(), ociMovementCurrent, ociMovementPrev, ++sortOrder, UiStrings.OciRowType(), hideZeroRows, hasPrevious, false, UiStrings.OciLineKey());
            // The dividends key is passed as both the row type and the line key of this row.
            AddComparisonRow(vdt, UiStrings.DividendsCaption(), retainedCurrent.Dividends, retainedPrev.Dividends, ++sortOrder, UiStrings.DividendsKey(), hideZeroRows, hasPrevious, false, UiStrings.DividendsKey());
            AddComparisonRow(vdt, UiStrings.RetainedReserveCaption(), retainedCurrent.ReserveChange, retainedPrev.ReserveChange, ++sortOrder, UiStrings.RetainedReserveRowType(), hideZeroRows, hasPrevious, false, UiStrings.RetainedReserveLineKey());
            AddComparisonRow(vdt, UiStrings.ReservesMovementCaption(), reservesCurrent.ReserveChange, reservesPrev.ReserveChange, ++sortOrder, UiStrings.ReservesRowType(), hideZeroRows, hasPrevious, false, UiStrings.ReservesLineKey());
            // The capital movement adds the CapitalChange of the capital group and of the capital
            // leaf. The capital-movement line key also serves as its row type.
            AddComparisonRow(vdt, UiStrings.CapitalMovementCaption(),
                capitalCurrent.CapitalChange + capitalLeafCurrent.CapitalChange,
                capitalPrev.CapitalChange + capitalLeafPrev.CapitalChange,
                ++sortOrder, UiStrings.CapitalLineKey(), hideZeroRows, hasPrevious, false, UiStrings.CapitalLineKey());
            // Equity transfers are summed across the five non-minority groups; minority movement
            // has its own row below.
            AddComparisonRow(vdt, UiStrings.EquityTransfersCaption(),
                capitalCurrent.EquityTransfer + reservesCurrent.EquityTransfer + retainedCurrent.EquityTransfer + ociCurrent.EquityTransfer + otherCurrent.EquityTransfer,
                capitalPrev.EquityTransfer + reservesPrev.EquityTransfer + retainedPrev.EquityTransfer + ociPrev.EquityTransfer + otherPrev.EquityTransfer,
                ++sortOrder, UiStrings.EquityTransfersRowType(), hideZeroRows, hasPrevious, false, UiStrings.EquityTransfersLineKey());
            AddComparisonRow(vdt, UiStrings.LossWriteOffCaption(), retainedCurrent.LossWriteOff, retainedPrev.LossWriteOff, ++sortOrder, UiStrings.LossWriteOffLineKey(), hideZeroRows, hasPrevious, false, UiStrings.LossWriteOffLineKey());
            AddComparisonRow(vdt, UiStrings.PolicyChangesCaption(),
                capitalCurrent.PolicyChanges + reservesCurrent.PolicyChanges + retainedCurrent.PolicyChanges + ociCurrent.PolicyChanges + otherCurrent.PolicyChanges,
                capitalPrev.PolicyChanges + reservesPrev.PolicyChanges + retainedPrev.PolicyChanges + ociPrev.PolicyChanges + otherPrev.PolicyChanges,
                ++sortOrder, UiStrings.PolicyChangesLineKey(), hideZeroRows, hasPrevious, false, UiStrings.PolicyChangesLineKey());
            if (showMinority)
                AddComparisonRow(vdt, UiStrings.MinorityMovementCaption(), minorityCurrent.MinorityIncrease, minorityPrev.MinorityIncrease, ++sortOrder, UiStrings.MinorityLineKey(), hideZeroRows, hasPrevious, false, UiStrings.MinorityLineKey());

            AddComparisonHeader(vdt, UiStrings.ClosingHeaderCaption(), ++sortOrder);
            AddComparisonRow(vdt, UiStrings.CapitalCaption(), capitalCurrent.ClosingBalance, capitalPrev.ClosingBalance, ++sortOrder, UiStrings.ClosingRowType(), hideZeroRows, hasPrevious, false, UiStrings.CapitalClosingLineKey());
            AddComparisonRow(vdt, UiStrings.ReservesCaption(), reservesCurrent.ClosingBalance, reservesPrev.ClosingBalance, ++sortOrder, UiStrings.ClosingRowType(), hideZeroRows, hasPrevious, false, UiStrings.ReservesClosingLineKey());
            AddComparisonRow(vdt, UiStrings.RetainedEarningsCaption(), retainedCurrent.ClosingBalance, retainedPrev.ClosingBalance, ++sortOrder, UiStrings.ClosingRowType(), hideZeroRows, hasPrevious, false, UiStrings.RetainedClosingLineKey());
            AddComparisonRow(vdt, UiStrings.OciCaption(), ociCurrent.ClosingBalance, ociPrev.ClosingBalance, ++sortOrder, UiStrings.ClosingRowType(), hideZeroRows, hasPrevious, false, UiStrings.OciClosingLineKey());
            AddComparisonRow(vdt, UiStrings.OtherEquityCaption(), otherCurrent.ClosingBalance, otherPrev.ClosingBalance, ++sortOrder, UiStrings.ClosingRowType(), hideZeroRows, hasPrevious, false, UiStrings.OtherEquityClosingLineKey());
            if (showMinority)
                AddComparisonRow(vdt, UiStrings.MinorityCaption(), minorityCurrent.ClosingBalance, minorityPrev.ClosingBalance, ++sortOrder, UiStrings.ClosingRowType(), hideZeroRows, hasPrevious, false, UiStrings.MinorityClosingLineKey());

            // The total includes minority closing even when the minority row is hidden, so the
            // total row can exceed the sum of the visible closing rows.
            var totalCurrent =
                capitalCurrent.ClosingBalance + reservesCurrent.ClosingBalance + retainedCurrent.ClosingBalance
                + ociCurrent.ClosingBalance + otherCurrent.ClosingBalance + minorityCurrent.ClosingBalance;
            var totalPrevious =
                capitalPrev.ClosingBalance + reservesPrev.ClosingBalance + retainedPrev.ClosingBalance
                + ociPrev.ClosingBalance + otherPrev.ClosingBalance + minorityPrev.ClosingBalance;
            // Only this row passes isTotal true, which makes it both bold and a header in the
            // output.
            AddComparisonRow(vdt, UiStrings.TotalEquityCaption(), totalCurrent, totalPrevious, ++sortOrder, UiStrings.TotalRowType(), hideZeroRows, hasPrevious, true, UiStrings.TotalLineKey());

            // These properties are set on vdt before CopyView, which carries them over to the
            // returned copy.
            vdt.ExtendedProperties[UiStrings.HasMinorityKey()] = showMinority;
            vdt.ExtendedProperties[UiStrings.IsClosedKey()] = isClosed;
            vdt.ExtendedProperties["FromDate"] = measureStart.Date;
            vdt.ExtendedProperties["ToDate"] = asOfDate.Date;
            vdt.ExtendedProperties[UiStrings.CostCenterKey()] = costCenterId;
            vdt.ExtendedProperties[UiStrings.HasCostCenterKey()] = costCenterId > 0;
            vdt.ExtendedProperties["ParentNetIncome"] = currentProfit;
            // The view sorts by sort order, and CopyView materialises that sorted view into a new
            // table.
            vdt.DefaultView.Sort = UiStrings.SortOrderSortExpression();
            return CopyView(vdt);
        }

        /// <summary>
        /// Columns are named through UiStrings, so any reader of this table has to use the same
        /// names.
        /// </summary>
        private DataTable BuildComparisonDataTable()
        {
            return new DataTable(UiStrings.ComparisonTableName())
            {
                Columns =
                {
                    { UiStrings.CodeColumn(), typeof(string) },
                    { UiStrings.AccountColumn(), typeof(string) },
                    { UiStrings.CaptionColumn(), typeof(string) },
                    { UiStrings.CurrentAmountColumn(), typeof(decimal) },
                    { UiStrings.PreviousAmountColumn(), typeof(decimal) },
                    { UiStrings.ChangeColumn(), typeof(decimal) },
                    { UiStrings.ChangePercentColumn(), typeof(decimal) },
                    { UiStrings.SortOrderColumn(), typeof(int) },
                    { UiStrings.IsBoldColumn(), typeof(bool) },
                    { UiStrings.IsHeaderColumn(), typeof(bool) },
                    { UiStrings.RowTypeColumn(), typeof(string) },
                    { UiStrings.NotesColumn(), typeof(string) },
                    { UiStrings.LineKeyColumn(), typeof(string) }
                }
            };
        }

        /// <summary>
        /// A null state counts as inactive. Dividends, reserve change, OCI and profit are not among
        /// the fields checked.
        /// </summary>
        private static bool HasActivity(EquityRow state)
        {
            return state != null
                && (state.OpeningBalance != 0m
                    || state.RawMovement != 0m
                    || state.ClosingBalance != 0m
                    || state.LedgerClosing != 0m
                    || state.MinorityIncrease != 0m
                    || state.EquityTransfer != 0m
                    || state.PolicyChanges != 0m);
        }

        /// <summary>
        /// A leaf key that is not among EquityChanges.Leaves, or that has no prefixes, is treated
        /// as not visible.
        /// </summary>
        private static bool HasVisibleFamily(string leafKey)
        {
            var leaf = EquityChanges.Leaves.FirstOrDefault(l => l.Key == leafKey);
            if (leaf == null || leaf.Prefixes.Length == 0)
                return false;
            return leaf.Prefixes.Any(p => BalanceSheetMap.IsFamilyVisible(p));
        }

        /// <summary>
        /// Adds one comparison row. With hideZeroRows set, a row is dropped only when the current
        /// amount is zero and the previous is either absent or zero. For example, current 0 and
        /// previous 250 keeps the row, while current 0 with no previous drops it.
        /// </summary>
        private void AddComparisonRow(
            DataTable dt,
            string caption,
            decimal current,
            decimal previous,
            int sortOrder,
            string rowType,
            bool hideZeroRows,
            bool hasPrevious,
            bool isTotal = false,
            string lineKey = null)
        {
            if (hideZeroRows && current == 0m && (!hasPrevious || previous == 0m))
                return;

            var row = dt.NewRow();
            row[UiStrings.CodeColumn()] = UiStrings.EmptyValueText();
            row[UiStrings.AccountColumn()] = caption;
            row[UiStrings.CaptionColumn()] = caption;
            // The line key falls back to the row type, then to an empty string, so the column is
            // never null.
            row[UiStrings.LineKeyColumn()] = lineKey ?? rowType ?? string.Empty;
            row[UiStrings.CurrentAmountColumn()] = current;
            if (hasPrevious)
            {
                row[UiStrings.PreviousAmountColumn()] = previous;
                row[UiStrings.ChangeColumn()] = current - previous;
                // The change percentage divides by the absolute previous amount, so its sign
                // follows the direction of the change. Current 120 against previous -100 gives 220
                // / 100 × 100 = 220.00. A zero previous gives 0 rather than dividing by zero.
                row[UiStrings.ChangePercentColumn()] = previous != 0m
                    ? Math.Round((current - previous) / Math.Abs(previous) * 100m, 2)
                    : 0m;
            }
            else
            {
                row[UiStrings.PreviousAmountColumn()] = DBNull.Value;
                row[UiStrings.ChangeColumn()] = DBNull.Value;
                row[UiStrings.ChangePercentColumn()] = DBNull.Value;
            }
            row[UiStrings.SortOrderColumn()] = sortOrder;
            // A row is bold when it is a total or has the header row type. Only totals set the
            // header flag.
            row[UiStrings.IsBoldColumn()] = isTotal || rowType == UiStrings.HeaderRowType();
            row[UiStrings.IsHeaderColumn()] = isTotal;
            row[UiStrings.RowTypeColumn()] = rowType;
            row[UiStrings.NotesColumn()] = UiStrings.EmptyValueText();
            dt.Rows.Add(row);
        }

        /// <summary>
        /// Header rows carry no amounts. They are never hidden by hideZeroRows because they do not
        /// pass through AddComparisonRow.
        /// </summary>
        private void AddComparisonHeader(DataTable dt, string caption, int sortOrder)
        {
            var row = dt.NewRow();
            row[UiStrings.CodeColumn()] = UiStrings.EmptyValueText();
            row[UiStrings.AccountColumn()] = caption;
            row[UiStrings.CaptionColumn()] = caption;
            row[UiStrings.LineKeyColumn()] = UiStrings.HeaderRowType();
            row[UiStrings.CurrentAmountColumn()] = DBNull.Value;
            row[UiStrings.PreviousAmountColumn()] = DBNull.Value;
            row[UiStrings.ChangeColumn()] = DBNull.Value;
            row[UiStrings.ChangePercentColumn()] = DBNull.Value;
            row[UiStrings.SortOrderColumn()] = sortOrder;
            row[UiStrings.IsBoldColumn()] = true;
            row[UiStrings.IsHeaderColumn()] = false;
            row[UiStrings.RowTypeColumn()] = UiStrings.HeaderRowType();
            row[UiStrings.NotesColumn()] = UiStrings.EmptyValueText();
            dt.Rows.Add(row);
        }

        /// <summary>
        /// A missing fiscal year gives 1 January of the current system year rather than an error,
        /// so every statement built on it starts there.
        /// </summary>
        public DateTime GetFiscalYearStartDate(int fiscalYearId)
        {
            var value = _db.ExecuteScalar(UiStrings.FiscalYearStartSql(), new[]
            {
                new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = fiscalYearId }
            });
            if (value != null && value != DBNull.Value)
                return Convert.ToDateTime(value).Date;
            return new DateTime(DateTime.Now.Year, 1, 1);
        }

        /// <summary>
        /// Returns null, not a default date, when the fiscal year or its end date is missing.
        /// </summary>
        public DateTime? GetFiscalYearEndDate(int fiscalYearId)
        {
            var value = _db.ExecuteScalar(UiStrings.FiscalYearEndSql(), new[]
            {
                new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = fiscalYearId }
            });
            if (value != null && value != DBNull.Value)
                return Convert.ToDateTime(value).Date;
            return null;
        }

        /// <summary>
        /// A missing or null value counts as open.
        /// </summary>
        public bool IsFiscalYearClosed(int fiscalYearId)
        {
            var value = _db.ExecuteScalar(UiStrings.FiscalYearClosedSql(), new[]
            {
                new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = fiscalYearId }
            });
            return value != null && value != DBNull.Value && Convert.ToBoolean(value);
        }

        /// <summary>
        /// Reads one line per equity statement account, limited by the prefixes in
        /// EquityChanges.StatementAccounts, with the opening, debit, credit and closing net for the
        /// period. Movement is credit minus debit, less the offset and prior-period amounts that
        /// are reported in their own columns. When manual opening balances are anchored, they
        /// replace the ledger opening, and the movement is netted against them.
        /// </summary>
        private List<AccountLine> GetCurrentPeriodLedger(
            int fiscalYearId,
            DateTime fromDate,
            DateTime toDate,
            int costCenterId,
            bool useManualOpening,
            out DateTime? manualOpeningAsOfDate)
        {
            var table = new DataTable();
            manualOpeningAsOfDate = null;
            // Manual balances are loaded only when requested. The out date is set inside that call
            // and stays null otherwise.
            var manualOpening = useManualOpening
                ? GetManualOpeningBalances(fiscalYearId, costCenterId, out manualOpeningAsOfDate)
                : new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Requesting a manual opening is not enough: a manual opening date must also exist.
            // Otherwise the ledger opening is used even when useManualOpening is true.
            var anchoredToManualOpening = useManualOpening && manualOpeningAsOfDate.HasValue;

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.FromDateParameter(), MySqlDbType.DateTime) { Value = fromDate.Date },
                new MySqlParameter(UiStrings.ToDateParameter(), MySqlDbType.DateTime) { Value = toDate.Date.AddDays(1) },
                new MySqlParameter(UiStrings.RegHeadTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType }
            };

            // Must run before parameters.ToArray below, because it adds the cost-centre parameter
            // to the list as a side effect.
            var costCenterCondition = AddCostCenterCondition(costCenterId, parameters, UiStrings.LedgerAlias());
            // The SQL is joined from fixed fragments. The ledger opening condition is inserted at
            // three anchor points, followed by the posted-entries filter, the optional cost-centre
            // condition and the account-prefix filter.
            var sql = UiStrings.LedgerSqlHead()
                + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.LedgerAlias())
                + UiStrings.LedgerSqlSecondAnchor()
                + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.LedgerAlias())
                + UiStrings.LedgerSqlThirdAnchor()
                + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.LedgerAlias())
                + UiStrings.LedgerSqlPostedFilter()
                + PostedEntriesSqlFilter.Clause(UiStrings.LedgerAlias())
                + UiStrings.LedgerSqlCostCenter()
                + costCenterCondition
                + UiStrings.LedgerSqlAccountFilter()
                + UasChartMap.SqlPrefixCondition(UiStrings.AccountCodeExpression(), EquityChanges.StatementAccounts)
                + UiStrings.LedgerSqlTail();
            _db.GetData(sql, parameters.ToArray(), table);

            // Amounts are keyed by AccountID. Accounts with no offset or prior-period entries
            // simply have no entry and get zeros.
            var adjustments = GetOffsetAndPriorPeriodAmounts(fiscalYearId, fromDate, toDate, costCenterId);
            var lines = new List<AccountLine>();
            foreach (DataRow row in table.Rows)
            {
                var ledgerDebit = ToDecimal(row[UiStrings.LedgerDebitColumn()]);
                var ledgerCredit = ToDecimal(row[UiStrings.LedgerCreditColumn()]);
                var openingNet = ToDecimal(row[UiStrings.OpeningNetColumn()]);
                var closingNet = ToDecimal(row[UiStrings.ClosingNetColumn()]);
                var accountId = ToInt(row[UiStrings.AccountIdColumn()]);
                var accountCode = ToText(row[UiStrings.AccountCodeColumn()]);

                // The opening is stored as the negated query value.
                var ledgerOpening = -openingNet;
                // When anchored, an account without a manual balance gets a 0 opening. Manual
                // codes that return no ledger row create no line at all, because only query rows
                // are iterated.
                var opening = anchoredToManualOpening
                    ? (manualOpening.ContainsKey(accountCode) ? manualOpening[accountCode] : 0m)
                    : ledgerOpening;

                decimal offsetClose;
                offsetClose = 0m;
                decimal priorPeriod;
                priorPeriod = 0m;
                (decimal, decimal) amounts;
                if (adjustments.TryGetValue(accountId, out amounts))
                {
                    offsetClose = amounts.Item1;
                    priorPeriod = amounts.Item2;
                }

                // Example: credit 10,000, debit 2,000, offset 500 and prior period 300 give a
                // movement of 7,200. The offset and prior amounts move to OffsetCloseSigned and
                // PriorPeriodSigned instead.
                var movement = ledgerCredit - ledgerDebit - offsetClose - priorPeriod;
                // Only with an anchored manual opening can a same-signed movement that already
                // contains the opening be reduced by it.
                if (anchoredToManualOpening)
                    movement = NetAgainstOpening(movement, opening);

                lines.Add(new AccountLine
                {
                    AccountID = accountId,
                    AccountCode = accountCode,
                    AccountName = ToText(row[UiStrings.AccountNameColumn()]),
                    OpeningSigned = opening,
                    MovementSigned = movement,
                    OffsetCloseSigned = offsetClose,
                    PriorPeriodSigned = priorPeriod,
                    ClosingNetSigned = closingNet
                });
            }

            return lines;
        }

        /// <summary>
        /// Returns per-account pairs: Item1 is the offset-close amount and Item2 the prior-period
        /// amount. Both are selected by the two tag parameters within the same period, closing kind
        /// and account prefixes as the ledger query.
        /// </summary>
        private Dictionary<int, (decimal, decimal)> GetOffsetAndPriorPeriodAmounts(
            int fiscalYearId,
            DateTime fromDate,
            DateTime toDate,
            int costCenterId)
        {
            var result = new Dictionary<int, (decimal, decimal)>();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.FromDateParameter(), MySqlDbType.DateTime) { Value = fromDate.Date },
                new MySqlParameter(UiStrings.ToDateParameter(), MySqlDbType.DateTime) { Value = toDate.Date.AddDays(1) },
                new MySqlParameter(UiStrings.RegHeadTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType },
                new MySqlParameter(UiStrings.OffsetCloseTagParameter(), MySqlDbType.VarChar) { Value = UiStrings.OffsetCloseTag() },
                new MySqlParameter(UiStrings.PriorPeriodTagParameter(), MySqlDbType.VarChar) { Value = UiStrings.PriorPeriodTag() }
            };

            var costCenterCondition = string.Empty;
            if (costCenterId > 0)
            {
                costCenterCondition = UiStrings.CostCenterConditionPrefix()
                    + CostCenterHierarchyService.Condition(UiStrings.JournalCostCenterColumn(), costCenterId, UiStrings.CostCenterParameter())
                    + UiStrings.FieldSeparator();
                parameters.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            }

            var sql = UiStrings.OffsetAmountsSqlHead()
                + UasChartMap.SqlPrefixCondition(UiStrings.AccountCodeExpression(), EquityChanges.StatementAccounts)
                + UiStrings.OffsetAmountsSqlMiddle()
                + costCenterCondition
                + PostedEntriesSqlFilter.Clause(UiStrings.JournalAlias())
                + UiStrings.OffsetAmountsSqlTail();

            var table = new DataTable();
            _db.GetData(sql, parameters.ToArray(), table);
            foreach (DataRow row in table.Rows)
            {
                // A repeated AccountID in the result overwrites the earlier pair, so the last row
                // wins.
                result[ToInt(row[UiStrings.AccountIdField()])] = (
                    ToDecimal(row[UiStrings.OffsetCloseAmountColumn()]),
                    ToDecimal(row[UiStrings.PriorPeriodAmountColumn()]));
            }

            return result;
        }

        // When the opening comes from manual balances, a same-signed movement
        // that already contains that opening is reduced by it.
        private static decimal NetAgainstOpening(decimal movement, decimal opening)
        {
            // Both values are rounded first, so the comparisons below work on statement precision.
            movement = Round(movement);
            opening = Round(opening);
            if (opening == 0m || movement == 0m)
                return movement;
            var sameSign = (movement > 0m && opening > 0m) || (movement < 0m && opening < 0m);
            if (!sameSign)
                return movement;
            // A movement that stays smaller than the opening, even after adding the tolerance, is
            // kept as it is. Opening 5,000 with movement 3,000 stays 3,000. Opening 5,000 with
            // movement 5,200 becomes 200.
            if (Math.Abs(movement) + ReconciliationTolerance.Base < Math.Abs(opening))
                return movement;
            return Round(movement - opening);
        }

        private Dictionary<string, decimal> GetManualOpeningBalances(
            int fiscalYearId,
            int costCenterId,
            out DateTime? asOfDate)
        {
            // Without a manual opening date, an empty case-sensitive dictionary is returned and
            // the out date stays null, so the caller does not anchor.
            asOfDate = GetManualOpeningDate(fiscalYearId, costCenterId);
            if (!asOfDate.HasValue)
                return new Dictionary<string, decimal>(StringComparer.Ordinal);
            // The balances are read as of the manual opening date within the same fiscal year.
            return GetManualClosingBalances(fiscalYearId, asOfDate.Value, costCenterId);
        }

        private Dictionary<string, decimal> GetManualClosingBalances(
            int fiscalYearId,
            DateTime asOfDate,
            int costCenterId)
        {
            // Keys are compared ordinally, so account codes match only with identical case and
            // spacing.
            var result = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.AsOfDateParameter(), MySqlDbType.Date) { Value = asOfDate.Date }
            };

            string costCenterCondition;
            if (costCenterId > 0)
            {
                costCenterCondition = UiStrings.CostCenterConditionPrefix()
                    + CostCenterHierarchyService.Condition(UiStrings.ManualBalanceCostCenterColumn(), costCenterId, UiStrings.CostCenterParameter())
                    + UiStrings.FieldSeparator();
                parameters.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            }
            else
            {
                costCenterCondition = UiStrings.EmptyValueText();
            }

            var sql = UiStrings.ManualBalancesSqlHead()
                + costCenterCondition
                + UiStrings.ManualBalancesSqlAccountFilter()
                + UasChartMap.SqlPrefixCondition(UiStrings.AccountCodeExpression(), EquityChanges.StatementAccounts)
                + UiStrings.ManualBalancesSqlTail();

            var table = new DataTable();
            _db.GetData(sql, parameters.ToArray(), table);
            foreach (DataRow row in table.Rows)
            {
                var accountCode = ToText(row[UiStrings.AccountCodeColumn()]);
                // Blank codes are skipped. Each balance is rounded, and a repeated code keeps the
                // last row.
                if (!string.IsNullOrWhiteSpace(accountCode))
                    result[accountCode] = Round(ToDecimal(row[UiStrings.BalanceColumn()]));
            }

            return result;
        }

        /// <summary>
        /// Returns the manual opening date for the fiscal year, restricted to equity statement
        /// accounts and, when a cost centre is given, to its hierarchy. It returns null when the
        /// query yields nothing.
        /// </summary>
        private DateTime? GetManualOpeningDate(int fiscalYearId, int costCenterId)
        {
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId }
            };

            string costCenterCondition;
            if (costCenterId > 0)
            {
                costCenterCondition = UiStrings.CostCenterConditionPrefix()
                    + CostCenterHierarchyService.Condition(UiStrings.ManualBalanceCostCenterColumn(), costCenterId, UiStrings.CostCenterParameter())
                    + UiStrings.FieldSeparator();
                parameters.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            }
            else
            {
                costCenterCondition = UiStrings.EmptyValueText();
            }

            var value = _db.ExecuteScalar(
                UiStrings.ManualOpeningDateSqlHead()
                + costCenterCondition
                + UiStrings.ManualOpeningDateSqlAccountFilter()
                + UasChartMap.SqlPrefixCondition(UiStrings.AccountCodeExpression(), EquityChanges.StatementAccounts)
                + UiStrings.SqlTail(),
                parameters.ToArray());
            if (value != null && value != DBNull.Value)
                return Convert.ToDateTime(value).Date;
            return null;
        }

        /// <summary>
        /// Reads the total transferred from retained earnings into reserve accounts during the
        /// period. It matches reserve accounts whose counter account is a retained-earnings
        /// account, under the ledger opening kinds.
        /// </summary>
        private decimal ResolveMovementDateClosingReserveTransfer(
            int fiscalYearId,
            DateTime fromDate,
            DateTime toDateExclusive,
            int costCenterId)
        {
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.FromDateParameter(), MySqlDbType.DateTime) { Value = fromDate },
                new MySqlParameter(UiStrings.ToDateParameter(), MySqlDbType.DateTime) { Value = toDateExclusive },
                new MySqlParameter(UiStrings.RegHeadTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType }
            };

            var costCenterCondition = UiStrings.EmptyValueText();
            if (costCenterId > 0)
            {
                costCenterCondition = UiStrings.CostCenterConditionPrefix()
                    + CostCenterHierarchyService.Condition(UiStrings.JournalCostCenterColumn(), costCenterId, UiStrings.CostCenterParameter())
                    + UiStrings.FieldSeparator();
                parameters.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            }

            var sql = UiStrings.ReserveTransferSqlHead()
                + string.Join(UiStrings.ListSeparator(), AccountBalanceAnchorSql.LedgerOpeningKinds)
                + UiStrings.ReserveTransferSqlReserveFilter()
                + UasChartMap.SqlPrefixCondition(UiStrings.AccountCodeExpression(), EquityChanges.ReserveAccounts)
                + UiStrings.ReserveTransferSqlCostCenter()
                + costCenterCondition
                + PostedEntriesSqlFilter.Clause(UiStrings.JournalAlias())
                + UiStrings.ReserveTransferSqlRetainedFilter()
                + UasChartMap.SqlPrefixCondition(UiStrings.CounterAccountCodeExpression(), EquityChanges.RetainedEarningsAccounts)
                + UiStrings.ReserveTransferSqlTail();

            var value = _db.ExecuteScalar(sql, parameters.ToArray());
            var normal = value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
            // Zero, negative or null totals all return 0, so a reversed transfer never reduces the
            // reserves passed to StateDefReconcile.
            if (!(normal > 0m))
                return 0m;
            return Round(normal);
        }

        private decimal ResolveMovementDateClosingDividends(
            int fiscalYearId,
            DateTime fromDate,
            DateTime toDateExclusive,
            int costCenterId)
        {
            // Cost-centre statements get 0 without querying, so closing dividends never reduce
            // dividends on that path.
            if (costCenterId > 0)
                return 0m;

            var value = _db.ExecuteScalar(
                UiStrings.ClosingDividendsSql() + PostedEntriesSqlFilter.Clause(UiStrings.JournalAlias()) + UiStrings.SqlTail(),
                new[]
                {
                    new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter(UiStrings.FromDateParameter(), MySqlDbType.DateTime) { Value = fromDate.Date },
                    new MySqlParameter(UiStrings.ToDateParameter(), MySqlDbType.DateTime) { Value = toDateExclusive },
                    new MySqlParameter(UiStrings.RegHeadTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType },
                    new MySqlParameter(UiStrings.ClosingTagParameter(), MySqlDbType.VarChar)
                    {
                        Value = UiStrings.LikeWildcard() + ClosingEntryContract.Tag(UiStrings.DividendsKey()) + UiStrings.LikeWildcard()
                    }
                });
            // The result is rounded, and a null result becomes 0. StateDefReconcile clamps
            // negative values to zero.
            return Round(value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value));
        }

        private bool HasClosingEntriesBefore(int fiscalYearId, DateTime beforeDate)
        {
            var value = _db.ExecuteScalar(
                UiStrings.ClosingEntriesCountSql() + PostedEntriesSqlFilter.Clause(UiStrings.JournalAlias()) + UiStrings.SqlTail(),
                new[]
                {
                    new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter(UiStrings.ToDateParameter(), MySqlDbType.DateTime) { Value = beforeDate },
                    new MySqlParameter(UiStrings.RegHeadTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType }
                });
            // Any positive count of posted closing entries before the date counts as having
            // closing entries.
            return value != null && value != DBNull.Value && Convert.ToInt32(value) > 0;
        }

        /// <summary>
        /// Returns an empty string and adds no parameter when no cost centre is given. Otherwise it
        /// adds the parameter and returns a condition on the alias's cost-centre column.
        /// </summary>
        private string AddCostCenterCondition(int costCenterId, List<MySqlParameter> parameters, string alias = "v")
        {
            if (costCenterId <= 0)
                return string.Empty;

            parameters.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            return UiStrings.CostCenterConditionPrefix()
                + CostCenterHierarchyService.Condition(alias + UiStrings.CostCenterColumnSuffix(), costCenterId, UiStrings.CostCenterParameter())
                + UiStrings.FieldSeparator();
        }

        /// <summary>
        /// Moves a leaf's whole movement into its opening, so the statement shows it as part of the
        /// opening, not as a movement. A null state is ignored.
        /// </summary>
        private void FoldMovementIntoOpening(EquityRow state)
        {
            if (state == null)
                return;
            state.OpeningBalance = Round(state.OpeningBalance + state.RawMovement);
            state.RawMovement = 0m;
        }

        /// <summary>
        /// Convenience overload that drops the NCI income.
        /// </summary>
        private decimal GetCurrentNetIncome(int fiscalYearId, DateTime asOfDate, int costCenterId)
        {
            decimal nciIncome;
            return GetCurrentNetIncome(fiscalYearId, asOfDate, costCenterId, out nciIncome);
        }

        private decimal GetCurrentNetIncome(int fiscalYearId, DateTime asOfDate, int costCenterId, out decimal nciIncome)
        {
            nciIncome = 0m;
            // Only the current year is requested, with no previous year or previous date, so only
            // the current amount column is read.
            var dt = _incomeService.GetIncomeStatementComparison(fiscalYearId, null, asOfDate, null, costCenterId, false, true);
            if (dt == null || dt.Rows.Count == 0)
                return 0m;

            decimal GetAmount(string key)
            {
                // Rows are found by exact text in the account column. The first match wins, and a
                // missing row or a DBNull amount gives 0.
                var row = dt.AsEnumerable().FirstOrDefault(r => ToText(r[UiStrings.AccountColumn()]) == key);
                if (row != null && row[UiStrings.CurrentAmountColumn()] != DBNull.Value)
                    return Convert.ToDecimal(row[UiStrings.CurrentAmountColumn()]);
                return 0m;
            }

            nciIncome = GetAmount(UiStrings.NciIncomeKey());
            return GetAmount(UiStrings.NetIncomeKey());
        }

        /// <summary>
        /// Builds one EquityRow per leaf of EquityChanges.Leaves from the ledger, then moves each
        /// leaf's raw movement into the statement column its kind belongs to. After that it
        /// computes closing balances and finally adds aggregate rows summed from their children.
        /// The steps must stay in this order: closing balances read the assigned columns, and
        /// aggregates read the finished leaves.
        /// </summary>
        private Dictionary<string, EquityRow> BuildStateMap(
            List<AccountLine> ledger,
            decimal currentProfit,
            decimal transferToReserves = 0,
            decimal closingDividends = 0,
            decimal ociInResultAccounts = 0,
            bool isFirstFiscalPeriod = false)
        {
            var map = new Dictionary<string, EquityRow>(StringComparer.OrdinalIgnoreCase);

            // Read once per build, so every leaf in this map uses the same chart-standard
            // decision.
            var uas2026 = ChartStandardResolver.Current == ChartStandard.Uas2026;
            var closingNetByLeaf = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Selects lines by ordinal, case-sensitive code prefix, minus any excluded prefixes.
            // It sums each component into a new row, which it stores under key, replacing any
            // earlier row with that key.
            EquityRow AddLedger(string key, string title, string guide, int sortOrder, string[] prefixes, string[] excludedPrefixes = null)
            {
                var rows = ledger.Where(x =>
                    prefixes.Any(p => x.AccountCode.StartsWith(p, StringComparison.Ordinal))
                    && (excludedPrefixes == null || !excludedPrefixes.Any(e => x.AccountCode.StartsWith(e, StringComparison.Ordinal))))
                    .ToList();
                // Under the UAS 2026 chart the leaf takes the live account
                // name of the account that carries the leaf's own code.
                if (uas2026)
                {
                    var si = rows.FirstOrDefault(s => string.Equals(s.AccountCode, key, StringComparison.Ordinal));
                    if (si != null && !string.IsNullOrWhiteSpace(si.AccountName))
                        title = si.AccountName;
                }

                var state = new EquityRow
                {
                    Key = key,
                    Title = title,
                    GuideNo = guide,
                    SortOrder = sortOrder,
                    OpeningBalance = Round(rows.Sum(x => x.OpeningSigned)),
                    RawMovement = Round(rows.Sum(x => x.MovementSigned)),
                    EquityTransfer = Round(rows.Sum(x => x.OffsetCloseSigned)),
                    PriorPeriodAdjustment = Round(rows.Sum(x => x.PriorPeriodSigned)),
                    PolicyChanges = Round(rows.Sum(x => x.PriorPeriodSigned))
                };
                // The closing net is kept apart from the row because only the reserve leaves add
                // it to their reserve change further down.
                closingNetByLeaf[key] = Round(rows.Sum(x => x.ClosingNetSigned));
                // LedgerClosing is left unrounded and includes all five ledger components. It is
                // the ledger-side figure compared with ClosingBalance in
                // AttachReviewReferenceAccounts.
                state.LedgerClosing = rows.Sum(x => x.OpeningSigned + x.MovementSigned
                                                    + x.OffsetCloseSigned + x.PriorPeriodSigned
                                                    + x.ClosingNetSigned);
                map[key] = state;
                return state;
            }

            decimal ClosingNet(string key)
            {
                return closingNetByLeaf.TryGetValue(key, out var value)
                    ? value
                    : 0m;
            }

            // Indexes the map directly, so a key that is not a defined leaf throws
            // KeyNotFoundException. Every key used below must be a leaf of EquityChanges.
            EquityRow Row(string key)
            {
                return map[key];
            }

            foreach (var leaf in EquityChanges.Leaves)
            {
                // A residual leaf leaves out the prefixes other leaves cover.
                var covered = leaf.IsResidual && leaf.Prefixes.Length > 0
                    ? EquityChanges.CoveredPrefixesOf(leaf.Prefixes[0]).ToArray()
                    : null;
                AddLedger(leaf.Key, leaf.Title, leaf.Guide, leaf.SortOrder, leaf.Prefixes, covered);
            }

            FoldMovementIntoOpening(Row(EquityChanges.OpeningBalancesLeafKey));
            // When the prior-equity leaf is a different leaf from the opening-balances leaf, its
            // movement is shown as an equity transfer instead of being folded into the opening.
            if (!string.Equals(
                EquityChanges.OpeningBalancesLeafKey,
                UiStrings.PriorEquityLeafKey(),
                StringComparison.OrdinalIgnoreCase))
            {
                var priorEquity = Row(UiStrings.PriorEquityLeafKey());
                priorEquity.EquityTransfer += priorEquity.RawMovement;
                priorEquity.RawMovement = 0m;
            }
            // These four leaves show their whole movement as capital change.
            TreatMovementAsCapital(Row(UiStrings.UnclassifiedEquityLeafKey()));
            TreatMovementAsCapital(Row(UiStrings.SharePremiumLeafKey()));
            TreatMovementAsCapital(Row(UiStrings.TreasurySharesLeafKey()));
            TreatMovementAsCapital(Row(UiStrings.OtherEquityLeafKey()));

            // Minority movement goes to its own column. Capital-leaf movement becomes its capital
            // change.
            Row(UiStrings.MinorityInterestLeafKey()).MinorityIncrease = Row(UiStrings.MinorityInterestLeafKey()).RawMovement;
            Row(UiStrings.CapitalLeafKey()).CapitalChange = Row(UiStrings.CapitalLeafKey()).RawMovement;

            decimal reserveNetFromLedger;
            reserveNetFromLedger = 0m;
            foreach (var name in new[]
            {
                UiStrings.StatutoryReserveLeafKey(),
                UiStrings.VoluntaryReserveLeafKey(),
                UiStrings.GeneralReserveLeafKey(),
                UiStrings.SpecialReserveLeafKey(),
                UiStrings.OtherReservesLeafKey()
            })
            {
                // Each reserve leaf shows its movement plus its closing net as reserve change.
                // Example: movement 100 and closing net 400 give a reserve change of 500. The 400
                // also joins reserveNetFromLedger, so retained earnings carries the matching
                // negative amount.
                var net = ClosingNet(name);
                Row(name).ReserveChange = Round(Row(name).RawMovement + net);
                reserveNetFromLedger += net;
            }

            // Must run after the reserve loop, because it needs the summed reserve closing net to
            // mirror reserve-funded amounts on retained earnings.
            StateDefReconcile(
                Row(UiStrings.RetainedEarningsLeafKey()),
                currentProfit,
                transferToReserves,
                reserveNetFromLedger,
                closingDividends,
                isFirstFiscalPeriod);
            // Losses go to the accumulated-losses leaf. StateDefReconcile puts profits only on
            // retained earnings, so exactly one of the two leaves carries the year's result.
            ApplyLoss(Row(UiStrings.AccumulatedLossesLeafKey()), currentProfit);

            var policy = Row(UiStrings.PolicyChangesLeafKey());
            // The policy leaf adds its own raw movement on top of the prior-period amount it was
            // seeded with.
            policy.PolicyChanges = Round(policy.PolicyChanges + policy.RawMovement);

            foreach (var key in new[]
            {
                UiStrings.RevaluationSurplusLeafKey(),
                UiStrings.TranslationReserveLeafKey(),
                UiStrings.FairValueReserveLeafKey(),
                UiStrings.HedgingReserveLeafKey(),
                UiStrings.ActuarialReserveLeafKey(),
                UiStrings.OtherOciLeafKey()
            })
            {
                // Each OCI leaf shows its whole movement as other comprehensive income.
                Row(key).OtherComprehensiveIncome = Row(key).RawMovement;
            }

            Row(UiStrings.CapitalAdjustmentLeafKey()).CapitalChange = Row(UiStrings.CapitalAdjustmentLeafKey()).RawMovement;
            Row(UiStrings.ReservesFromProfitLeafKey()).ReserveChange =
                Round(Row(UiStrings.ReservesFromProfitLeafKey()).RawMovement + ClosingNet(UiStrings.ReservesFromProfitLeafKey()));
            // Movement on the loss write-off leaf appears in the loss write-off column.
            Row(UiStrings.LossWriteOffLeafKey()).LossWriteOff = Round(Row(UiStrings.LossWriteOffLeafKey()).RawMovement);

            // Callers pass the NCI income here. When it is non-zero, it is added to
            // retained-earnings OCI, which is why the comparison table's OCI movement includes the
            // retained group.
            if (ociInResultAccounts != 0)
                Row(UiStrings.RetainedEarningsLeafKey()).OtherComprehensiveIncome =
                    Round(Row(UiStrings.RetainedEarningsLeafKey()).OtherComprehensiveIncome + ociInResultAccounts);

            // Leaves only exist in the map at this point, so every leaf receives its closing
            // balance before any aggregate is built.
            foreach (var state in map.Values)
                state.ClosingBalance = GetClosingBalance(state);

            // Aggregates are built from map entries that must already exist, and map[c] throws for
            // an unknown child. An aggregate built earlier in this loop can serve as a child of a
            // later one.
            foreach (var aggregate in EquityChanges.Aggregates)
                map[aggregate.Key] = BuildSummaryRow(
                    aggregate.Key,
                    aggregate.Title,
                    aggregate.Guide,
                    aggregate.SortOrder,
                    aggregate.Children.Select(c => map[c]).ToArray());

            return map;
        }

        /// <summary>
        /// RawMovement, PriorPeriodAdjustment, TransferToReserves and LedgerClosing are left out. A
        /// leaf's movement therefore reaches the closing only through the column BuildStateMap
        /// assigned it to.
        /// </summary>
        private static decimal GetClosingBalance(EquityRow state)
        {
            return Round(
                state.OpeningBalance
                + state.OtherComprehensiveIncome
                + state.ProfitOrLoss
                + state.Dividends
                + state.ReserveChange
                + state.CapitalChange
                + state.LossWriteOff
                + state.PolicyChanges
                + state.MinorityIncrease
                + state.EquityTransfer);
        }

        private void TreatMovementAsCapital(EquityRow state)
        {
            // Copied unrounded, and it replaces any earlier capital change. A null state would
            // throw here.
            state.CapitalChange = state.RawMovement;
        }

        // Splits the retained-earnings movement into profit, reserve
        // transfers and dividends. In the first fiscal period a credit
        // movement on an empty opening is carried as opening balance.
        private void StateDefReconcile(
            EquityRow state,
            decimal currentProfit,
            decimal transferToReserves,
            decimal strategicReservesNet,
            decimal closingDividends,
            bool isFirstFiscalPeriod)
        {
            // Only a positive result is shown as profit on retained earnings; a loss leaves it at
            // 0 and is handled by ApplyLoss.
            decimal netProfit;
            netProfit = currentProfit > 0
                ? Round(currentProfit)
                : 0m;

            state.ProfitOrLoss = netProfit;

            decimal reserveRecognition;
            reserveRecognition = Round(state.RawMovement);

            // Case A: in a first period with an empty opening, a credit movement of 2,000 becomes
            // the opening. ReclassifiedToOpening is set to 2,000 and nothing is left for the
            // movement columns.
            if (reserveRecognition > 0m && isFirstFiscalPeriod
                && state.OpeningBalance == 0m)
            {
                state.OpeningBalance += reserveRecognition;
                state.ReclassifiedToOpening = reserveRecognition;
                reserveRecognition = 0m;
            }
            else if (reserveRecognition > 0)
            {
                // Case B: any other credit movement stays in the calculation and is recorded for a
                // diagnostic. With no transfers and no closing dividends, Dividends then shows it
                // as +2,000.
                state.CreditMovementShownInDividends = reserveRecognition;
            }

            var strategicTransfer = Math.Max(0m, Round(transferToReserves));
            // Transfers to reserves are capped by the debit movement of retained earnings.
            // Movement -30,000 with a transfer of 10,000 gives 10,000. A credit movement makes
            // -reserveRecognition negative, so the amount is 0.
            var sanctionedDividend = Math.Max(0m, Math.Min(strategicTransfer, -reserveRecognition));
            var reserveFundedDividend = Round(strategicReservesNet);

            // Continuing the example with a reserve closing net of 400: ReserveChange is -10,400
            // and TransferToReserves is 10,400.
            state.ReserveChange = -(sanctionedDividend + reserveFundedDividend);
            state.TransferToReserves = sanctionedDividend + reserveFundedDividend;
            // Dividends are what remains of the debit movement after transfers, less any closing
            // dividends (negative values are clamped to 0). With closing dividends of 5,000:
            // -30,000 + 10,000 - 5,000 = -25,000.
            state.Dividends = Round(reserveRecognition + sanctionedDividend - Math.Max(0m, closingDividends));
        }

        private void ApplyLoss(EquityRow state, decimal currentProfit)
        {
            // A negative result is rounded and shown on this leaf; a profit leaves it at 0.
            // Movement on this leaf appears as loss write-off.
            var netLoss = currentProfit < 0m ? Round(currentProfit) : 0m;
            state.ProfitOrLoss = netLoss;
            state.LossWriteOff = Round(state.RawMovement);
        }

        private EquityRow BuildSummaryRow(
            string key,
            string title,
            string guide,
            int sortOrder,
            params EquityRow[] children)
        {
            // Aggregate rows are always bold. Their movement columns are summed from the children,
            // and their closing balance is recomputed from those sums.
            var row = new EquityRow
            {
                Key = key,
                Title = title,
                GuideNo = guide,
                SortOrder = sortOrder,
                IsBold = true
            };

            // Null children are skipped. RawMovement, ReclassifiedToOpening and
            // CreditMovementShownInDividends are not summed, so they stay zero on aggregates.
            foreach (var child in children.Where(c => c != null))
            {
                row.OpeningBalance += child.OpeningBalance;
                row.OtherComprehensiveIncome += child.OtherComprehensiveIncome;
                row.ProfitOrLoss += child.ProfitOrLoss;
                row.Dividends += child.Dividends;
                row.ReserveChange += child.ReserveChange;
                row.CapitalChange += child.CapitalChange;
                row.LossWriteOff += child.LossWriteOff;
                row.PolicyChanges += child.PolicyChanges;
                row.MinorityIncrease += child.MinorityIncrease;
                row.EquityTransfer += child.EquityTransfer;
                row.PriorPeriodAdjustment += child.PriorPeriodAdjustment;
                row.TransferToReserves += child.TransferToReserves;
                row.LedgerClosing += child.LedgerClosing;
            }

            row.ClosingBalance = GetClosingBalance(row);
            return row;
        }

        /// <summary>
        /// Renders the detailed layout: one row per displayed entry of EquityChanges.DetailedRows,
        /// then a computed total row. The result is sorted by sort order.
        /// </summary>
        private DataTable BuildStateTable(
            Dictionary<string, EquityRow> states,
            bool hideZeroRows,
            DateTime from,
            DateTime to,
            int costCenterId)
        {
            var dt = BuildDetailDataTable();

            void AddRow(string key, string rowType = "ITEM", bool isBold = false, bool isHeader = false)
            {
                // Keys absent from the map produce no row.
                if (!states.ContainsKey(key))
                    return;

                var s = states[key];
                // With hideZeroRows, all-zero rows are dropped unless the row is added as bold or
                // header. The bold flag tested here is the argument, not the row's own IsBold.
                if (hideZeroRows && IsZeroState(s) && !isBold && !isHeader)
                    return;

                var definition = EquityChanges.Leaves.FirstOrDefault(l => l.Key == key);
                // An all-zero leaf is dropped regardless of hideZeroRows when it is residual, or
                // when none of its account families is visible in the balance-sheet map.
                if (definition != null && IsZeroState(s))
                {
                    if (definition.IsResidual)
                        return;
                    if (!definition.Prefixes.Any(p => BalanceSheetMap.IsFamilyVisible(p)))
                        return;
                }

                var row = dt.NewRow();
                row[UiStrings.CodeColumn()] = s.GuideNo;
                row[UiStrings.AccountNameColumn()] = s.Title;
                row[UiStrings.OpeningColumn()] = s.OpeningBalance;
                row[UiStrings.OciColumn()] = s.OtherComprehensiveIncome;
                row[UiStrings.ProfitOrLossColumn()] = s.ProfitOrLoss;
                row[UiStrings.DividendsColumn()] = s.Dividends;
                row[UiStrings.ReserveChangeColumn()] = s.ReserveChange;
                // Equity transfers are shown inside the capital change column, so this layout has
                // no separate transfer column.
                row[UiStrings.CapitalChangeColumn()] = s.CapitalChange + s.EquityTransfer;
                row[UiStrings.LossWriteOffColumn()] = s.LossWriteOff;
                row[UiStrings.PolicyChangesColumn()] = s.PolicyChanges;
                row[UiStrings.MinorityColumn()] = s.MinorityIncrease;
                row[UiStrings.ClosingColumn()] = s.ClosingBalance;
                row[UiStrings.SortOrderColumn()] = s.SortOrder;
                row[UiStrings.IsBoldColumn()] = isBold || s.IsBold;
                row[UiStrings.IsHeaderColumn()] = isHeader;
                row[UiStrings.RowTypeColumn()] = rowType;
                dt.Rows.Add(row);
            }

            foreach (KeyValuePair<string, bool> def in EquityChanges.DetailedRows)
                if (EquityChanges.IsLeafDisplayed(def.Key))
                {
                    // A true entry is added with the detail row type and forced bold; a false
                    // entry gets the detail-header row type without bold.
                    if (def.Value)
                        AddRow(def.Key, UiStrings.DetailRowType(), true, false);
                    else
                        AddRow(def.Key, UiStrings.DetailHeaderRowType(), false, false);
                }

            // The total row is built from the groups in EquityChanges.TotalGroups and carries the
            // fixed sort order 1000.
            var total = new EquityRow { Key = UiStrings.TotalRowType(), Title = UiStrings.TotalTitle(), GuideNo = UiStrings.EmptyValueText(), SortOrder = 1000, IsBold = true };
            foreach (var k in EquityChanges.TotalGroups)
            {
                if (states.ContainsKey(k))
                {
                    var s = states[k];
                    total.OpeningBalance += s.OpeningBalance;
                    total.OtherComprehensiveIncome += s.OtherComprehensiveIncome;
                    total.ProfitOrLoss += s.ProfitOrLoss;
                    total.Dividends += s.Dividends;
                    total.ReserveChange += s.ReserveChange;
                    // The total's capital column also includes transfers, matching the per-row
                    // display.
                    total.CapitalChange += s.CapitalChange + s.EquityTransfer;
                    total.LossWriteOff += s.LossWriteOff;
                    total.PolicyChanges += s.PolicyChanges;
                    total.MinorityIncrease += s.MinorityIncrease;
                    total.ClosingBalance += s.ClosingBalance;
                }
            }

            // The total's minority column is replaced by the minority leaf's movement, not summed.
            // The leaf's opening and closing are added on top of the group totals.
            var minorityKey = UiStrings.MinorityInterestLeafKey();
            total.MinorityIncrease = states.ContainsKey(minorityKey) ? states[minorityKey].MinorityIncrease : 0m;
            total.OpeningBalance += states.ContainsKey(minorityKey) ? states[minorityKey].OpeningBalance : 0m;
            total.ClosingBalance += states.ContainsKey(minorityKey) ? states[minorityKey].ClosingBalance : 0m;

            // The total row is hidden only when hideZeroRows is set and every checked total field
            // is zero.
            if (!hideZeroRows || !IsZeroState(total))
            {
                var tr = dt.NewRow();
                tr[UiStrings.CodeColumn()] = UiStrings.EmptyValueText();
                tr[UiStrings.AccountNameColumn()] = total.Title;
                tr[UiStrings.OpeningColumn()] = total.OpeningBalance;
                tr[UiStrings.OciColumn()] = total.OtherComprehensiveIncome;
                tr[UiStrings.ProfitOrLossColumn()] = total.ProfitOrLoss;
                tr[UiStrings.DividendsColumn()] = total.Dividends;
                tr[UiStrings.ReserveChangeColumn()] = total.ReserveChange;
                tr[UiStrings.CapitalChangeColumn()] = total.CapitalChange;
                tr[UiStrings.LossWriteOffColumn()] = total.LossWriteOff;
                tr[UiStrings.PolicyChangesColumn()] = total.PolicyChanges;
                tr[UiStrings.MinorityColumn()] = total.MinorityIncrease;
                tr[UiStrings.ClosingColumn()] = total.ClosingBalance;
                tr[UiStrings.SortOrderColumn()] = total.SortOrder;
                tr[UiStrings.IsBoldColumn()] = true;
                tr[UiStrings.IsHeaderColumn()] = true;
                tr[UiStrings.RowTypeColumn()] = UiStrings.TotalRowType();
                dt.Rows.Add(tr);
            }

            // Stored as the enum name, so readers compare the text Detailed, not the number.
            dt.ExtendedProperties["LayoutMode"] = EquityChangesLayoutMode.Detailed.ToString();

            dt.ExtendedProperties["FromDate"] = from.Date;
            dt.ExtendedProperties["ToDate"] = to.Date;
            dt.ExtendedProperties[UiStrings.CostCenterKey()] = costCenterId;
            dt.ExtendedProperties[UiStrings.HasCostCenterKey()] = costCenterId > 0;
            dt.DefaultView.Sort = UiStrings.SortOrderSortExpression();
            return CopyView(dt);
        }

        private DataTable BuildDetailDataTable()
        {
            return new DataTable(UiStrings.DetailTableName())
            {
                Columns =
                {
                    { UiStrings.CodeColumn(), typeof(string) },
                    { UiStrings.AccountNameColumn(), typeof(string) },
                    { UiStrings.OpeningColumn(), typeof(decimal) },
                    { UiStrings.OciColumn(), typeof(decimal) },
                    { UiStrings.ProfitOrLossColumn(), typeof(decimal) },
                    { UiStrings.DividendsColumn(), typeof(decimal) },
                    { UiStrings.ReserveChangeColumn(), typeof(decimal) },
                    { UiStrings.CapitalChangeColumn(), typeof(decimal) },
                    { UiStrings.LossWriteOffColumn(), typeof(decimal) },
                    { UiStrings.PolicyChangesColumn(), typeof(decimal) },
                    { UiStrings.MinorityColumn(), typeof(decimal) },
                    { UiStrings.ClosingColumn(), typeof(decimal) },
                    { UiStrings.SortOrderColumn(), typeof(int) },
                    { UiStrings.IsBoldColumn(), typeof(bool) },
                    { UiStrings.IsHeaderColumn(), typeof(bool) },
                    { UiStrings.RowTypeColumn(), typeof(string) }
                }
            };
        }

        /// <summary>
        /// Checks the ten displayed amount fields. EquityTransfer, RawMovement and LedgerClosing
        /// are not checked, so a row with only a transfer still counts as zero here.
        /// </summary>
        private bool IsZeroState(EquityRow state)
        {
            return state.OpeningBalance == 0m
                && state.OtherComprehensiveIncome == 0m
                && state.ProfitOrLoss == 0m
                && state.Dividends == 0m
                && state.ReserveChange == 0m
                && state.CapitalChange == 0m
                && state.LossWriteOff == 0m
                && state.PolicyChanges == 0m
                && state.MinorityIncrease == 0m
                && state.ClosingBalance == 0m;
        }

        /// <summary>
        /// Renders the summary layout: one row per kind of change, with columns for capital,
        /// reserves, retained earnings, OCI, other equity, minority and a row total. The amounts
        /// are read from the group aggregates and a few leaves of the same map. Fixed sort orders
        /// from 10 to 100 set the row order.
        /// </summary>
        private DataTable BuildStateTableSummary(
            Dictionary<string, EquityRow> states,
            bool hideZeroRows,
            DateTime from,
            DateTime to,
            int costCenterId)
        {
            var dt = BuildSummaryDataTable();

            void AddRow(
                int sortOrder,
                string caption,
                string rowType,
                decimal capital,
                decimal reserves,
                decimal retained,
                decimal oci,
                decimal other,
                decimal minority,
                string lineKey = null)
            {
                // The row total is the sum of the six columns. Minority is included even where the
                // minority column is hidden.
                var rowTotal = capital + reserves + retained + oci + other + minority;
                if (hideZeroRows && capital == 0m && reserves == 0m && retained == 0m
                    && oci == 0m && other == 0m && minority == 0m && rowTotal == 0m)
                    return;

                var row = dt.NewRow();
                row[UiStrings.SummaryCaptionColumn()] = caption;
                row[UiStrings.LineKeyColumn()] = lineKey ?? rowType ?? string.Empty;
                row[UiStrings.SummaryCapitalColumn()] = capital;
                row[UiStrings.SummaryReservesColumn()] = reserves;
                row[UiStrings.SummaryRetainedEarningsColumn()] = retained;
                row[UiStrings.SummaryOciColumn()] = oci;
                row[UiStrings.SummaryOtherEquityColumn()] = other;
                row[UiStrings.SummaryMinorityColumn()] = minority;
                row[UiStrings.SummaryTotalColumn()] = rowTotal;
                row[UiStrings.SortOrderColumn()] = sortOrder;
                // Opening, restated opening and closing rows are bold; only the closing row is a
                // header.
                row[UiStrings.IsBoldColumn()] = rowType == UiStrings.OpeningRowType()
                    || rowType == UiStrings.RestatedOpeningRowType()
                    || rowType == UiStrings.ClosingRowType();
                row[UiStrings.IsHeaderColumn()] = rowType == UiStrings.ClosingRowType();
                row[UiStrings.SummaryRowTypeColumn()] = rowType;
                dt.Rows.Add(row);
            }

            var scapital = GetState(UiStrings.CapitalGroupKey(), states);
            var sreserves = GetState(UiStrings.ReservesGroupKey(), states);
            var sretained = GetState(UiStrings.RetainedEarningsGroupKey(), states);
            var soci = GetState(UiStrings.OciGroupKey(), states);
            var sother = GetState(UiStrings.OtherEquityGroupKey(), states);
            var sminor = GetState(UiStrings.MinorityInterestLeafKey(), states);
            var srevaluation = GetState(UiStrings.RevaluationSurplusLeafKey(), states);

            // When any group carries a prior-period amount, the statement adds the adjustment row
            // and the restated opening row.
            var priorPeriodAdjusted =
                scapital.PriorPeriodAdjustment != 0m || sreserves.PriorPeriodAdjustment != 0m
                || sretained.PriorPeriodAdjustment != 0m || soci.PriorPeriodAdjustment != 0m
                || sother.PriorPeriodAdjustment != 0m;

            AddRow(10,
                priorPeriodAdjusted ? UiStrings.OpeningAsReportedCaption() : UiStrings.OpeningCaption(),
                UiStrings.OpeningRowType(),
                scapital.OpeningBalance, sreserves.OpeningBalance, sretained.OpeningBalance,
                soci.OpeningBalance, sother.OpeningBalance, sminor.OpeningBalance,
                UiStrings.OpeningRowType());
            if (priorPeriodAdjusted)
            {
                // Minority gets 0 in the adjustment row because prior-period amounts are not split
                // out for it.
                AddRow(12, UiStrings.PriorPeriodAdjustmentCaption(), UiStrings.PriorPeriodRowType(),
                    scapital.PriorPeriodAdjustment, sreserves.PriorPeriodAdjustment, sretained.PriorPeriodAdjustment,
                    soci.PriorPeriodAdjustment, sother.PriorPeriodAdjustment, 0m,
                    UiStrings.PriorPeriodRowType());
                // The restated opening is the opening plus the prior-period adjustment for each
                // group. Minority carries its opening unchanged.
                AddRow(14, UiStrings.RestatedOpeningCaption(), UiStrings.RestatedOpeningRowType(),
                    scapital.OpeningBalance + scapital.PriorPeriodAdjustment,
                    sreserves.OpeningBalance + sreserves.PriorPeriodAdjustment,
                    sretained.OpeningBalance + sretained.PriorPeriodAdjustment,
                    soci.OpeningBalance + soci.PriorPeriodAdjustment,
                    sother.OpeningBalance + sother.PriorPeriodAdjustment,
                    sminor.OpeningBalance,
                    UiStrings.RestatedOpeningRowType());
            }

            // The revaluation row appears when its OCI is non-zero, or when the revaluation family
            // is visible even at zero.
            if (srevaluation.OtherComprehensiveIncome != 0m || HasVisibleFamily(UiStrings.RevaluationSurplusLeafKey()))
                AddRow(20, UiStrings.RevaluationCaption(), UiStrings.MovementRowType(),
                    0m, 0m, 0m, srevaluation.OtherComprehensiveIncome, 0m, 0m,
                    UiStrings.RevaluationLineKey());

            AddRow(25, UiStrings.OtherComprehensiveIncomeCaption(), UiStrings.MovementRowType(),
                0m, 0m, sretained.OtherComprehensiveIncome, soci.OtherComprehensiveIncome - srevaluation.OtherComprehensiveIncome, 0m, 0m,
                UiStrings.OciSummaryLineKey());
            AddRow(30, UiStrings.ProfitOrLossCaption(), UiStrings.MovementRowType(),
                0m, 0m, sretained.ProfitOrLoss, 0m, 0m, 0m,
                UiStrings.NetIncomeLineKey());
            AddRow(40, UiStrings.DividendsCaption(), UiStrings.MovementRowType(),
                0m, 0m, sretained.Dividends, 0m, 0m, 0m,
                UiStrings.DividendsKey());
            // Reserves and retained earnings appear on the same row. With the reserve mirroring in
            // StateDefReconcile, transfers between them offset within the row total.
            AddRow(50, UiStrings.ReservesTransferCaption(), UiStrings.MovementRowType(),
                0m, sreserves.ReserveChange, sretained.ReserveChange, 0m, 0m, 0m,
                UiStrings.ReservesLineKey());
            AddRow(60, UiStrings.CapitalChangesCaption(), UiStrings.MovementRowType(),
                scapital.CapitalChange, 0m, 0m, 0m, 0m, 0m,
                UiStrings.CapitalLineKey());
            AddRow(65, UiStrings.EquityTransfersCaption(), UiStrings.MovementRowType(),
                scapital.EquityTransfer, sreserves.EquityTransfer, sretained.EquityTransfer,
                soci.EquityTransfer, sother.EquityTransfer, 0m,
                UiStrings.EquityTransfersLineKey());
            AddRow(70, UiStrings.LossWriteOffSummaryCaption(), UiStrings.MovementRowType(),
                0m, 0m, sretained.LossWriteOff, 0m, 0m, 0m,
                UiStrings.LossWriteOffLineKey());
            AddRow(80, UiStrings.PolicyChangesSummaryCaption(), UiStrings.MovementRowType(),
                scapital.PolicyChanges - scapital.PriorPeriodAdjustment,
                sreserves.PolicyChanges - sreserves.PriorPeriodAdjustment,
                sretained.PolicyChanges - sretained.PriorPeriodAdjustment,
                soci.PolicyChanges - soci.PriorPeriodAdjustment,
                sother.PolicyChanges - sother.PriorPeriodAdjustment,
                0m,
                UiStrings.PolicyChangesLineKey());

            // Uses the same visibility rule as the comparison table, but only the current map is
            // checked.
            var showMinority = HasActivity(sminor) || HasVisibleFamily(UiStrings.MinorityInterestLeafKey());
            if (showMinority)
                AddRow(90, UiStrings.MinorityMovementSummaryCaption(), UiStrings.MovementRowType(),
                    0m, 0m, 0m, 0m, 0m, sminor.MinorityIncrease,
                    UiStrings.MinorityLineKey());

            AddRow(100, UiStrings.ClosingCaption(), UiStrings.ClosingRowType(),
                scapital.ClosingBalance, sreserves.ClosingBalance, sretained.ClosingBalance,
                soci.ClosingBalance, sother.ClosingBalance, sminor.ClosingBalance,
                UiStrings.ClosingRowType());

            dt.ExtendedProperties[UiStrings.HasMinorityKey()] = showMinority;
            dt.ExtendedProperties["LayoutMode"] = EquityChangesLayoutMode.Summary.ToString();
            dt.ExtendedProperties["FromDate"] = from.Date;
            dt.ExtendedProperties["ToDate"] = to.Date;
            dt.ExtendedProperties[UiStrings.CostCenterKey()] = costCenterId;
            dt.ExtendedProperties[UiStrings.HasCostCenterKey()] = costCenterId > 0;
            dt.DefaultView.Sort = UiStrings.SortOrderSortExpression();
            return CopyView(dt);
        }

        /// <summary>
        /// Summary rows have no code column. They are identified by caption, row type and line key.
        /// </summary>
        private DataTable BuildSummaryDataTable()
        {
            return new DataTable(UiStrings.SummaryTableName())
            {
                Columns =
                {
                    { UiStrings.SummaryCaptionColumn(), typeof(string) },
                    { UiStrings.SummaryCapitalColumn(), typeof(decimal) },
                    { UiStrings.SummaryReservesColumn(), typeof(decimal) },
                    { UiStrings.SummaryRetainedEarningsColumn(), typeof(decimal) },
                    { UiStrings.SummaryOciColumn(), typeof(decimal) },
                    { UiStrings.SummaryOtherEquityColumn(), typeof(decimal) },
                    { UiStrings.SummaryMinorityColumn(), typeof(decimal) },
                    { UiStrings.SummaryTotalColumn(), typeof(decimal) },
                    { UiStrings.SortOrderColumn(), typeof(int) },
                    { UiStrings.IsBoldColumn(), typeof(bool) },
                    { UiStrings.IsHeaderColumn(), typeof(bool) },
                    { UiStrings.SummaryRowTypeColumn(), typeof(string) },
                    { UiStrings.LineKeyColumn(), typeof(string) }
                }
            };
        }

        private static decimal Round(decimal value)
        {
            // Every statement amount passes through this single rounding rule, so every figure in
            // the state map uses the same precision.
            return MelroliaDecimalPrecision.RoundStatement(value);
        }

        private static decimal ToDecimal(object value)
        {
            // Null and DBNull become 0; any other value is converted and may throw if it is not
            // numeric.
            if (value != null && value != DBNull.Value)
                return Convert.ToDecimal(value);
            return 0m;
        }

        private static int ToInt(object value)
        {
            if (value != null && value != DBNull.Value)
                return Convert.ToInt32(value);
            return 0;
        }

        private static string ToText(object value)
        {
            // Null and DBNull become the shared empty text. Account codes compared against keys
            // therefore never hold null.
            if (value == null || value == DBNull.Value)
                return UiStrings.EmptyValueText();
            return Convert.ToString(value) ?? UiStrings.EmptyValueText();
        }

        private static void ApplyOpeningProvenance(DataTable dt, DateTime? manualOpeningAsOfDate)
        {
            if (dt == null)
                return;
            // The provenance is manual only when a manual opening date was actually found, not
            // merely requested.
            dt.ExtendedProperties[UiStrings.OpeningSourceKey()] = manualOpeningAsOfDate.HasValue
                ? UiStrings.ManualOpeningSource()
                : UiStrings.LedgerOpeningSource();
            if (manualOpeningAsOfDate.HasValue)
                dt.ExtendedProperties[UiStrings.ManualOpeningDateKey()] = manualOpeningAsOfDate.Value.Date;
        }

        // Materializes the sorted view and keeps the table's extended properties.
        private static DataTable CopyView(DataTable dt)
        {
            // DataView.ToTable builds a new table, so the properties are copied over by hand, key
            // by key.
            var copy = dt.DefaultView.ToTable();
            foreach (System.Collections.DictionaryEntry entry in dt.ExtendedProperties)
                copy.ExtendedProperties[entry.Key] = entry.Value;
            return copy;
        }

        private static EquityRow GetState(string key, Dictionary<string, EquityRow> states)
        {
            // Returns a fresh zero row, not null, for a null map or a missing key. Changes made to
            // that row are never stored in the map.
            if (states == null || !states.ContainsKey(key))
                return new EquityRow();
            return states[key];
        }

        /// <summary>
        /// One ledger account for the period. All amounts use the sign the ledger query and merge
        /// produced: movement is credit minus debit, and the opening is the negated query value.
        /// </summary>
        private sealed class AccountLine
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; }
            public string AccountName { get; set; }
            public decimal OpeningSigned { get; set; }
            public decimal MovementSigned { get; set; }
            public decimal OffsetCloseSigned { get; set; }
            public decimal PriorPeriodSigned { get; set; }
            public decimal ClosingNetSigned { get; set; }
        }

        /// <summary>
        /// Working state for one leaf or aggregate row. Key, Title, GuideNo, SortOrder and IsBold
        /// drive layout. The movement fields are the statement columns, and ClosingBalance is
        /// computed from them by GetClosingBalance. RawMovement is the unassigned ledger movement.
        /// LedgerClosing, ReclassifiedToOpening and CreditMovementShownInDividends serve only for
        /// review and diagnostics.
        /// </summary>
        private sealed class EquityRow
        {
            public string Key { get; set; }
            public string Title { get; set; }
            public string GuideNo { get; set; }
            public int SortOrder { get; set; }
            public bool IsBold { get; set; }
            public decimal OpeningBalance { get; set; }
            public decimal RawMovement { get; set; }
            public decimal OtherComprehensiveIncome { get; set; }
            public decimal ProfitOrLoss { get; set; }
            public decimal Dividends { get; set; }
            public decimal TransferToReserves { get; set; }
            public decimal ReserveChange { get; set; }
            public decimal CapitalChange { get; set; }
            public decimal LossWriteOff { get; set; }
            public decimal PolicyChanges { get; set; }
            public decimal MinorityIncrease { get; set; }
            public decimal ClosingBalance { get; set; }
            public decimal EquityTransfer { get; set; }
            public decimal PriorPeriodAdjustment { get; set; }
            public decimal LedgerClosing { get; set; }
            public decimal ReclassifiedToOpening { get; set; }
            public decimal CreditMovementShownInDividends { get; set; }
        }
    }
}
