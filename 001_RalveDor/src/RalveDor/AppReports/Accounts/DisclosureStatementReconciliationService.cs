/*
 * Reconciles each numbered disclosure schedule against the matching figure in the
 * financial-position or income-statement comparison, and falls back to a direct ledger sum over
 * the schedule's account codes when no statement figure is available. ReconcileAll loads both
 * statement comparisons once and records any load failure instead of throwing. It then walks the
 * catalog definitions in schedule-number order, skips a fixed set of numbers, and sends schedules
 * 23 and 24 to their own classifiers. Every other schedule gets a row with its schedule value,
 * statement value, rounded difference, status and notes. Counters, the first failure and a summary
 * are gathered along the way and stored on the table's ExtendedProperties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppReports.Common;
using static RalveDor.AppReports.Common.UasStatementMap;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Accounts
{
    public sealed class DisclosureStatementReconciliationService
    {
        /// <summary>
        /// An absolute difference of up to 0.5 inclusive counts as a match everywhere in this
        /// class. For example, a difference of 0.50 is OK and 0.51 needs review.
        /// </summary>
        private const decimal Tolerance = 0.5m;
        private readonly DatabaseAccess _db;
        private readonly ScheduleDisclosureHelper _scheduleHelper;

        public DisclosureStatementReconciliationService(DatabaseAccess db)
        {
            // Rejected at construction because both statement comparison services and
            // ComputeStatementValueFromRawCodes run their queries through this instance.
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _scheduleHelper = new ScheduleDisclosureHelper();
        }

        /// <summary>
        /// A costCenterId of 0 means the raw ledger fallback applies no cost-center filter; only a
        /// positive id adds the condition. Per-schedule exceptions and statement-load exceptions
        /// are caught, so a partial table is still returned and its failures are shown in row
        /// statuses and notes.
        /// </summary>
        public DataTable ReconcileAll(int fiscalYearId, DateTime asOfDate, int costCenterId = 0)
        {
            // StatementSource and StatementCaption default to StatementSource.None on each row, so
            // rows that never reach a statement lookup still carry a value there.
            var table = new DataTable("DisclosureReconciliation");
            table.Columns.Add("ScheduleNumber", typeof(int));
            table.Columns.Add("ScheduleName", typeof(string));
            table.Columns.Add("ScheduleValue", typeof(decimal));
            table.Columns.Add("StatementValue", typeof(decimal));
            table.Columns.Add("Difference", typeof(decimal));
            table.Columns.Add("Status", typeof(string));
            table.Columns.Add("Notes", typeof(string));
            table.Columns.Add("StatementSource", typeof(string));
            table.Columns.Add("StatementCaption", typeof(string));

            // The three counters feed the summary. Schedules skipped by the fixed list count as
            // not built even though they get no row.
            var okCount = 0;
            var reviewCount = 0;
            var notBuiltCount = 0;
            var failures = new List<string>();
            // Only the earliest exception is kept, because the end of the method writes a single
            // log entry for the whole run.
            Exception firstFailure = null;
            DataTable financialPositionComparison = null;
            DataTable incomeStatementComparison = null;
            // Holds a comma-joined list of the statement sources that failed to load, or null when
            // both loaded.
            string statementLoadFailures = null;

            try
            {
                // Loaded once before the loop. If it throws, the table stays null,
                // LookupBalanceSheetTotal then returns null, and the affected schedules drop to
                // the raw account-code path.
                financialPositionComparison = new BalanceSheetComparisonService(_db, DaqiqRegHeadKinds.Closing).GetFinancialPositionTemplateComparison(
                    fiscalYearId,
                    0,
                    asOfDate.Date,
                    null,
                    costCenterId,
                    false,
                    true,
                    false,
                    BalanceSheetThirdColumnMode.Auto,
                    true);
            }
            catch (Exception loadEx)
            {
                if (firstFailure == null)
                    firstFailure = loadEx;
                statementLoadFailures = StatementSource.BalanceSheetTemplateComparison;
            }

            try
            {
                incomeStatementComparison = new IncomeStatementComparisonService(_db, DaqiqRegHeadKinds.Closing).GetIncomeStatementComparison(
                    fiscalYearId,
                    null,
                    asOfDate.Date,
                    null,
                    costCenterId,
                    false,
                    true);
            }
            catch (Exception loadEx)
            {
                if (firstFailure == null)
                    firstFailure = loadEx;
                // The second failure is appended to the first, so both sources appear in the notes
                // and in the log text.
                statementLoadFailures = statementLoadFailures == null
                    ? StatementSource.IncomeStatementComparison
                    : statementLoadFailures + ", " + StatementSource.IncomeStatementComparison;
            }

            // Null definitions, non-positive schedule numbers and supplementary schedules are
            // excluded. Ordering keeps the output rows in schedule-number order.
            foreach (var definition in DisclosureCatalogHelper.GetAll()
                .Where(d => d != null && d.ScheduleNumber > 0 && !d.IsSupplementarySchedule)
                .OrderBy(d => d.ScheduleNumber))
            {
                // These schedule numbers are counted as not built and then skipped before a row is
                // created, so they do not appear in the table.
                if (definition.ScheduleNumber == 9 || definition.ScheduleNumber == 10
                    || definition.ScheduleNumber == 21 || definition.ScheduleNumber == 22 || definition.ScheduleNumber == 25 || definition.ScheduleNumber == 26
                    || definition.ScheduleNumber == 27 || definition.ScheduleNumber == 28 || definition.ScheduleNumber == 29)
                {
                    notBuiltCount++;
                    continue;
                }

                var row = table.NewRow();
                row["ScheduleNumber"] = definition.ScheduleNumber;
                row["ScheduleName"] = definition.DisplayName;
                row["StatementSource"] = StatementSource.None;
                row["StatementCaption"] = StatementSource.None;

                try
                {
                    // Schedule data is fetched before any branching. An exception here lands in
                    // the catch block below, and the row is marked failed rather than ending the
                    // whole run.
                    var data = _scheduleHelper.GetScheduleData(definition, fiscalYearId, null, asOfDate, null, costCenterId, false, false);
                    if (definition.ScheduleNumber == 23)
                    {
                        // Schedule 23 is checked within its own data rather than against a
                        // statement, and the row is added here because the continue skips the
                        // shared add at the end of the loop.
                        ClassifyInvestments(row, data, ref okCount, ref reviewCount);
                        table.Rows.Add(row);
                        continue;
                    }

                    if (definition.ScheduleNumber == 24)
                    {
                        ClassifyContingencies(row, data, ref okCount, ref reviewCount, ref notBuiltCount);
                        table.Rows.Add(row);
                        continue;
                    }

                    var scheduleValue = ExtractIncomeStatementScheduleValue(definition, data);
                    var statementLookup = ResolveStatementValue(definition, financialPositionComparison, incomeStatementComparison);
                    var statementValue = statementLookup?.Amount ?? 0m;
                    var statementSource = statementLookup?.Source ?? StatementSource.None;
                    var statementCaption = statementLookup?.Caption ?? null;
                    // The raw-ledger fallback is taken when no lookup exists. That happens for
                    // schedule numbers the switch does not map, or when the comparison table is
                    // null or lacks the needed columns.
                    if (statementLookup == null || !statementLookup.Amount.HasValue)
                    {
                        var codes = GetAccountCodes(definition);
                        // With no account codes, nothing can be compared. The row is marked not
                        // applicable, and the note says whether a statement load failure caused it
                        // or the source is simply missing.
                        if (codes.Count == 0)
                        {
                            row["ScheduleValue"] = scheduleValue;
                            row["StatementValue"] = DBNull.Value;
                            row["Difference"] = DBNull.Value;
                            row["Status"] = MelroliaStatus.NotApplicableIndicator;
                            row["Notes"] = statementLoadFailures != null
                                ? MelroliaErrorMessages.StatementSourceLoadFailed + statementLoadFailures + ")."
                                : MelroliaErrorMessages.StatementSourceMissing;
                            table.Rows.Add(row);
                            notBuiltCount++;
                            continue;
                        }

                        // The caller guarantees codes is non-empty here, which
                        // ComputeStatementValueFromRawCodes relies on when it reads
                        // accountCodes[0].
                        statementValue = ComputeStatementValueFromRawCodes(
                            codes,
                            definition.IsIncomeStatement,
                            fiscalYearId,
                            asOfDate,
                            costCenterId);
                        statementSource = StatementSource.TrialBalanceAccountCodes;
                        statementCaption = "Chart of accounts codes: " + string.Join(", ", codes);
                    }
                    else
                    {
                        statementValue = statementLookup.Amount.Value;
                    }

                    // Rounded to two places away from zero. For example, a schedule value of
                    // 1000.255 against 1000 gives 0.26, which is still within tolerance.
                    var difference = Math.Round(scheduleValue - statementValue, 2, MidpointRounding.AwayFromZero);
                    row["ScheduleValue"] = scheduleValue;
                    row["StatementValue"] = statementValue;
                    row["Difference"] = difference;
                    row["StatementSource"] = statementSource ?? StatementSource.None;
                    row["StatementCaption"] = statementCaption ?? StatementSource.None;

                    // Only schedules 7, 8 and 12 have an extra consistency key. For every other
                    // schedule the check returns true, so only the difference decides the status.
                    var consistencyOk = CheckScheduleConsistency(
                        definition.ScheduleNumber,
                        data,
                        financialPositionComparison,
                        out var consistencyNote);

                    if (Math.Abs(difference) <= Tolerance && consistencyOk)
                    {
                        row["Status"] = MelroliaStatus.OK;
                        row["Notes"] = MelroliaStatus.NotApplicableIndicator;
                        okCount++;
                    }
                    else
                    {
                        row["Status"] = MelroliaValidationStatus.NeedsReviewStatus;
                        // An empty base note means the difference passed and only the consistency
                        // check failed. Otherwise the note separates a raw-ledger mismatch from a
                        // mismatch against the named statement caption.
                        var notes = Math.Abs(difference) <= Tolerance
                            ? string.Empty
                            : (statementSource == StatementSource.TrialBalanceAccountCodes
                                ? MelroliaErrorMessages.ReconciliationRawFallbackNote
                                : MelroliaErrorMessages.ReconciliationStatementMismatch(statementCaption));
                        // The difference note and the consistency note are joined with " | " when
                        // both exist, and either one stands alone when the other is empty.
                        row["Notes"] = string.IsNullOrEmpty(consistencyNote)
                            ? notes
                            : string.IsNullOrEmpty(notes) ? consistencyNote : notes + " | " + consistencyNote;
                        reviewCount++;
                    }
                }
                catch (Exception ex)
                {
                    // The failed schedule number is collected for the log text. The row keeps its
                    // name and default source, with empty values and the failed status, and the
                    // add below still records it.
                    if (firstFailure == null)
                        firstFailure = ex;
                    failures.Add(definition.ScheduleNumber.ToString());
                    row["ScheduleValue"] = DBNull.Value;
                    row["StatementValue"] = DBNull.Value;
                    row["Difference"] = DBNull.Value;
                    row["Status"] = MelroliaStatus.FailedStatus;
                    row["Notes"] = MelroliaErrorMessages.ReconciliationBuildFailed;
                    notBuiltCount++;
                }

                // Reached by normal rows and failed rows. The branches that already added their
                // row used continue, so no row is added twice.
                table.Rows.Add(row);
            }

            // Writes one error log entry for the run. When both schedule failures and
            // statement-load failures exist, the text lists the failed schedule numbers.
            if (failures.Count > 0 || statementLoadFailures != null)
            {
                if (firstFailure != null)
                {
                    var failureList = failures.Count > 0
                        ? MelroliaErrorMessages.ReconciliationSchedulesFailedPrefix + string.Join(", ", failures.ToArray()) + "."
                        : MelroliaErrorMessages.StatementSourceLoadFailed + statementLoadFailures + MelroliaErrorMessages.StatementSourceLoadFailedSuffix;
                    MelroliaErrorHandling.TryLogException(
                        firstFailure,
                        MelroliaErrorCategory.Reporting,
                        "DisclosureStatementReconciliationService.ReconcileAll",
                        null,
                        MelroliaErrorMessages.ReconciliationSchedulesFailedContext,
                        failureList,
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                }
            }

            // Counters and run parameters travel with the table, so callers can show totals
            // without recounting rows.
            table.ExtendedProperties["OkCount"] = okCount;
            table.ExtendedProperties["ReviewCount"] = reviewCount;
            table.ExtendedProperties["NotBuiltCount"] = notBuiltCount;
            table.ExtendedProperties["AsOfDate"] = asOfDate.Date;
            table.ExtendedProperties["FiscalYearId"] = fiscalYearId;
            table.ExtendedProperties["CostCenterId"] = costCenterId;
            // True only when both statement comparisons loaded. A single failure makes it false
            // even if the other loaded.
            table.ExtendedProperties["StatementComparisonsLoaded"] = financialPositionComparison != null && incomeStatementComparison != null;
            // Not-built rows are left out of the denominator. For example, 3 rows to review and 12
            // OK give the differences message formatted with 3 and 15.
            table.ExtendedProperties["Summary"] = reviewCount == 0
                ? string.Format(MelroliaErrorMessages.ReconciliationSummaryAllOk, okCount)
                : string.Format(MelroliaErrorMessages.ReconciliationSummaryHasDifferences, reviewCount, okCount + reviewCount);
            return table;
        }

        /// <summary>
        /// Maps the schedule number to an extended-property key on the financial-position
        /// comparison table. If there is no key, table or value, the check passes. Otherwise it
        /// sums CurrentAmount over the schedule rows whose English caption starts with the
        /// consistency-total prefix and compares that sum with the stored amount within tolerance,
        /// filling note only on failure.
        /// </summary>
        private static bool CheckScheduleConsistency(int scheduleNumber, DataTable scheduleData, DataTable comparisonTable, out string note)
        {
            note = string.Empty;
            string key;
            switch (scheduleNumber)
            {
                case 12:
                    key = MelroliaDataTableExtendedPropertyKey.ScheduleRelatedPartyReceivableAmount;
                    break;
                case 7:
                    key = MelroliaDataTableExtendedPropertyKey.ScheduleLongTermLoanAmount;
                    break;
                case 8:
                    key = MelroliaDataTableExtendedPropertyKey.SchedulePostEmploymentBenefitsAmount;
                    break;
                default:
                    key = null;
                    break;
            }
            if (key == null || comparisonTable == null
                || !comparisonTable.ExtendedProperties.ContainsKey(key)
                || comparisonTable.ExtendedProperties[key] == null
                || comparisonTable.ExtendedProperties[key] == DBNull.Value)
                return true;

            var statementSpecificAmount = Convert.ToDecimal(comparisonTable.ExtendedProperties[key]);
            decimal scheduleTotal = 0m;
            // If the schedule lacks either column, scheduleTotal stays 0 and is still compared
            // against the statement amount.
            if (scheduleData != null && scheduleData.Columns.Contains(ScheduleColumnNames.CaptionEn)
                && scheduleData.Columns.Contains(ScheduleColumnNames.CurrentAmount))
            {
                foreach (DataRow dataRow in scheduleData.Rows)
                {
                    var caption = Convert.ToString(dataRow[ScheduleColumnNames.CaptionEn]) ?? string.Empty;
                    if (!caption.StartsWith(FinancialStatementRoots.ScheduleConsistencyTotalPrefix, StringComparison.Ordinal))
                        continue;
                    if (dataRow[ScheduleColumnNames.CurrentAmount] == DBNull.Value)
                        continue;
                    scheduleTotal += Convert.ToDecimal(dataRow[ScheduleColumnNames.CurrentAmount]);
                }
            }

            // For example, a total of 5000.30 against 5000.00 gives 0.30, which passes.
            if (Math.Abs(Math.Round(scheduleTotal - statementSpecificAmount, 2, MidpointRounding.AwayFromZero)) <= Tolerance)
                return true;

            // Both figures use invariant culture and two fixed decimals, so the note reads the
            // same on every machine locale.
            note = string.Format(
                MelroliaErrorMessages.ReconciliationConsistencyDetail,
                scheduleTotal.ToString(DataFormatStrings.DecimalFixed2, CultureInfo.InvariantCulture),
                statementSpecificAmount.ToString(DataFormatStrings.DecimalFixed2, CultureInfo.InvariantCulture));
            return false;
        }

        /// <summary>
        /// A null lookup means the schedule has no statement mapping. A non-null lookup always
        /// carries a source and caption, and its Amount may be zero when no matching line was
        /// found.
        /// </summary>
        private sealed class StatementValueLookup
        {
            public decimal? Amount;
            public string Source;
            public string Caption;
        }

        /// <summary>
        /// Balance-sheet schedules are located by section code and line number, and
        /// income-statement schedules by the account code on the comparison row. Unmapped numbers
        /// return null and go through the raw-ledger fallback in ReconcileAll.
        /// </summary>
        private static StatementValueLookup ResolveStatementValue(
            DisclosureDefinition definition,
            DataTable financialPositionComparison,
            DataTable incomeStatementComparison)
        {
            switch (definition.ScheduleNumber)
            {
                case 1:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.CurrentAssetsTotalCode, 111, StatementSourceCaptions.BalanceSheetCashRow);
                case 2:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.CurrentAssetsTotalCode, 112, StatementSourceCaptions.BalanceSheetAccountsReceivableRow);
                case 3:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.CurrentAssetsTotalCode, 113, StatementSourceCaptions.BalanceSheetAdvancePaymentsRow);
                case 4:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.CurrentAssetsTotalCode, 114, StatementSourceCaptions.BalanceSheetStockRow);
                case 5:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.TotalAssetsCode, 12, StatementSourceCaptions.BalanceSheetFixedAssetsRow);
                case 6:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.LiabilitiesTotalCode, 131, StatementSourceCaptions.BalanceSheetAccountsPayableRow);
                case 7:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.NonCurrentLiabilitiesTotalCode, 132, StatementSourceCaptions.BalanceSheetLongTermLoanRow);
                case 8:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.NonCurrentLiabilitiesTotalCode, 134, StatementSourceCaptions.BalanceSheetPostEmploymentBenefitsRow);
                case 11:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.LiabilitiesTotalCode, 15, StatementSourceCaptions.BalanceSheetAccumulatedSurplusDeficitRow);
                case 12:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.CurrentAssetsTotalCode, 232, StatementSourceCaptions.BalanceSheetReceivableFromRelatedPartyRow);
                case 14:
                    return LookupBalanceSheetTotal(financialPositionComparison, FinancialPositionRows.TotalAssetsCode, 25, StatementSourceCaptions.BalanceSheetInvestmentPropertyRow);
                case 15:
                    return LookupIncomeStatementLine(incomeStatementComparison, FinancialStatementRoots.TotalRevenue, StatementSourceCaptions.IncomeStatementTotalRevenue);
                case 16:
                    return LookupIncomeStatementLine(incomeStatementComparison, FinancialStatementRoots.IncomeStatementAllowancesTotal, StatementSourceCaptions.IncomeStatementAllowancesTotal);
                case 17:
                    return LookupIncomeStatementLine(incomeStatementComparison, FinancialStatementRoots.ExpensesTotal, StatementSourceCaptions.IncomeStatementExpensesTotal);
                case 19:
                    return LookupIncomeStatementLine(incomeStatementComparison, FinancialStatementRoots.IncomeStatementFinanceCostTotal, StatementSourceCaptions.IncomeStatementFinanceCostTotal);
                case 20:
                    return LookupIncomeStatementLine(incomeStatementComparison, FinancialStatementRoots.IncomeStatementGovernmentSubsidiesTotal, StatementSourceCaptions.IncomeStatementGovernmentSubsidiesTotal);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null when the table is missing or lacks any of the three columns. Otherwise it
        /// returns the first row whose section matches case-insensitively and whose line number
        /// matches with a non-null CurrentReporting, rounded to two places. Rows with a null amount
        /// are skipped and the search continues.
        /// </summary>
        private static StatementValueLookup LookupBalanceSheetTotal(DataTable comparisonTable, string sectionCode, int lineNumber, string caption)
        {
            if (comparisonTable == null || !comparisonTable.Columns.Contains(FinancialStatementLedgerColumns.SectionCode) || !comparisonTable.Columns.Contains(ScheduleColumnNames.LineNumber) || !comparisonTable.Columns.Contains(ScheduleColumnNames.CurrentReporting))
                return null;

            foreach (DataRow row in comparisonTable.Rows)
            {
                var rowSection = Convert.ToString(row[FinancialStatementLedgerColumns.SectionCode]);
                if (!string.Equals(rowSection, sectionCode, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (row[ScheduleColumnNames.LineNumber] == DBNull.Value || Convert.ToInt32(row[ScheduleColumnNames.LineNumber]) != lineNumber)
                    continue;
                if (row[ScheduleColumnNames.CurrentReporting] == DBNull.Value)
                    continue;

                return new StatementValueLookup
                {
                    Amount = Math.Round(Convert.ToDecimal(row[ScheduleColumnNames.CurrentReporting]), 2, MidpointRounding.AwayFromZero),
                    Source = StatementSource.BalanceSheetTemplatePresenter,
                    Caption = caption
                };
            }

            // When no line matches, an Amount of 0 is still returned, so the caller compares
            // against zero instead of taking the raw-ledger fallback.
            return new StatementValueLookup
            {
                Amount = 0m,
                Source = StatementSource.BalanceSheetTemplatePresenter,
                Caption = caption
            };
        }

        /// <summary>
        /// Account codes match ordinally. The first matching row wins even when its amount is null,
        /// which is read as 0. When nothing matches, a zero amount is returned, as in the
        /// balance-sheet lookup.
        /// </summary>
        private static StatementValueLookup LookupIncomeStatementLine(DataTable comparisonTable, string accountCode, string caption)
        {
            if (comparisonTable == null || !comparisonTable.Columns.Contains(ScheduleColumnNames.AccountCode) || !comparisonTable.Columns.Contains(ScheduleColumnNames.CurrentAmount))
                return null;

            foreach (DataRow row in comparisonTable.Rows)
            {
                if (!string.Equals(Convert.ToString(row[ScheduleColumnNames.AccountCode]), accountCode, StringComparison.Ordinal))
                    continue;

                var amount = row[ScheduleColumnNames.CurrentAmount] == DBNull.Value ? 0m : Convert.ToDecimal(row[ScheduleColumnNames.CurrentAmount]);
                return new StatementValueLookup
                {
                    Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
                    Source = StatementSource.IncomeStatementPresenter,
                    Caption = caption
                };
            }

            return new StatementValueLookup
            {
                Amount = 0m,
                Source = StatementSource.IncomeStatementPresenter,
                Caption = caption
            };
        }

        /// <summary>
        /// Collects CurrentAmount, in row order, from the rows whose section equals the
        /// liabilities-total code. The first value is current and the second is prior, with missing
        /// ones read as 0. For example, 100 and 100.40 give a difference of -0.40, which is OK. The
        /// schedule and statement columns hold current and prior here.
        /// </summary>
        private static void ClassifyInvestments(DataRow row, DataTable data, ref int okCount, ref int reviewCount)
        {
            var amounts = new List<decimal>();
            if (data != null && data.Columns.Contains(FinancialStatementLedgerColumns.SectionCode) && data.Columns.Contains(ScheduleColumnNames.CurrentAmount))
            {
                foreach (DataRow dataRow in data.Rows)
                {
                    if (!string.Equals(Convert.ToString(dataRow[FinancialStatementLedgerColumns.SectionCode]), FinancialPositionRows.LiabilitiesTotalCode, StringComparison.OrdinalIgnoreCase) || dataRow[ScheduleColumnNames.CurrentAmount] == DBNull.Value)
                        continue;

                    amounts.Add(Convert.ToDecimal(dataRow[ScheduleColumnNames.CurrentAmount]));
                }
            }

            var current = amounts.Count > 0 ? amounts[0] : 0m;
            var prior = amounts.Count > 1 ? amounts[1] : 0m;
            var difference = Math.Round(current - prior, 2, MidpointRounding.AwayFromZero);

            row["ScheduleValue"] = current;
            row["StatementValue"] = prior;
            row["Difference"] = difference;
            row["StatementSource"] = StatementSource.ScheduleInternal;
            row["StatementCaption"] = StatementSourceCaptions.BalanceSheetInvestmentsRow;
            if (Math.Abs(difference) <= Tolerance)
            {
                row["Status"] = MelroliaStatus.OK;
                row["Notes"] = MelroliaStatus.NotApplicableIndicator;
                okCount++;
                return;
            }

            row["Status"] = MelroliaValidationStatus.NeedsReviewStatus;
            row["Notes"] = MelroliaErrorMessages.ReconciliationCurrentPriorMismatch;
            reviewCount++;
        }

        /// <summary>
        /// Reads a disclose flag from the schedule data. A null table or a missing key yields null,
        /// because the PropertyCollection indexer returns null for absent keys, and the row becomes
        /// not applicable and counts as not built. True gives OK; false, or a value that cannot be
        /// converted, needs review.
        /// </summary>
        private static void ClassifyContingencies(DataRow row, DataTable data, ref int okCount, ref int reviewCount, ref int notBuiltCount)
        {
            var shouldDisclose = data?.ExtendedProperties[
                MelroliaDataTableExtendedPropertyKey.ScheduleContingenciesShouldDisclose];

            row["ScheduleValue"] = DBNull.Value;
            row["StatementValue"] = DBNull.Value;
            row["Difference"] = DBNull.Value;
            row["StatementSource"] = StatementSource.ScheduleInternal;
            row["StatementCaption"] = StatementSourceCaptions.ContingenciesProvisionsRule;

            if (shouldDisclose == null || shouldDisclose == DBNull.Value)
            {
                row["Status"] = MelroliaStatus.NotApplicableIndicator;
                row["Notes"] = MelroliaErrorMessages.ReconciliationClassificationRequired;
                notBuiltCount++;
                return;
            }

            bool shouldFlag;
            try
            {
                // Conversion errors are treated as false, so an unreadable flag lands in review
                // rather than failing the schedule.
                shouldFlag = Convert.ToBoolean(shouldDisclose);
            }
            catch (FormatException)
            {
                shouldFlag = false;
            }
            catch (InvalidCastException)
            {
                shouldFlag = false;
            }

            row["Status"] = shouldFlag ? MelroliaStatus.OK : MelroliaValidationStatus.NeedsReviewStatus;
            row["Notes"] = shouldFlag ? MelroliaStatus.NotApplicableIndicator : MelroliaErrorMessages.ReconciliationClassificationShouldLink;
            if (shouldFlag)
                okCount++;
            else
                reviewCount++;
        }

        /// <summary>
        /// Empty or null data gives 0. When the UseSpecificStatementAmount flag is set, the first
        /// row is returned whose caption starts with the cost-control total prefix, that is a total
        /// row or lies in the liabilities-total section, and that has a non-null amount, rounded to
        /// two places. Otherwise the CurrentTotal extended property is used.
        /// </summary>
        private static decimal ExtractIncomeStatementScheduleValue(DisclosureDefinition definition, DataTable data)
        {
            if (data == null || data.Rows.Count == 0)
                return 0m;

            if (data.ExtendedProperties.ContainsKey(ScheduleDataTableExtendedPropertyNames.UseSpecificStatementAmount) && Convert.ToBoolean(data.ExtendedProperties[ScheduleDataTableExtendedPropertyNames.UseSpecificStatementAmount]))
            {
                // Amount is preferred over CurrentAmount. With neither column present, the
                // specific-row search is skipped.
                string amountColumn = data.Columns.Contains(ScheduleColumnNames.Amount)
                    ? ScheduleColumnNames.Amount
                    : (data.Columns.Contains(ScheduleColumnNames.CurrentAmount) ? ScheduleColumnNames.CurrentAmount : null);
                if (amountColumn != null && data.Columns.Contains(ScheduleColumnNames.CaptionEn))
                {
                    foreach (DataRow dataRow in data.Rows)
                    {
                        var rowCaption = Convert.ToString(dataRow[ScheduleColumnNames.CaptionEn]) ?? string.Empty;
                        // Because && binds tighter than ||, this reads as (IsTotal is a true bool)
                        // or (the section equals the liabilities-total code), and each half checks
                        // that its column exists.
                        var isSpecificRow =
                            dataRow.Table.Columns.Contains(ScheduleColumnNames.IsTotal) &&
                            dataRow[ScheduleColumnNames.IsTotal] is bool flag &&
                            flag ||
                            dataRow.Table.Columns.Contains(FinancialStatementLedgerColumns.SectionCode) &&
                            string.Equals(Convert.ToString(dataRow[FinancialStatementLedgerColumns.SectionCode]), FinancialPositionRows.LiabilitiesTotalCode, StringComparison.OrdinalIgnoreCase);
                        if (rowCaption.StartsWith(FinancialStatementRoots.ScheduleCostControlTotalPrefix, StringComparison.Ordinal) && isSpecificRow && dataRow[amountColumn] != DBNull.Value)
                            return Math.Round(Convert.ToDecimal(dataRow[amountColumn]), 2, MidpointRounding.AwayFromZero);
                    }
                }
            }

            // A missing CurrentTotal key gives null from the indexer and therefore 0.
            var scheduleValue = data.ExtendedProperties[ScheduleDataTableExtendedPropertyNames.CurrentTotal];
            return scheduleValue == null ? 0m : Convert.ToDecimal(scheduleValue);
        }

        /// <summary>
        /// The first non-empty source wins, in this order: column groups, then sections, then
        /// included codes, then the root code, then the dividends prefixes for schedule 13 only.
        /// Blank entries and duplicates are removed at the end.
        /// </summary>
        private static List<string> GetAccountCodes(DisclosureDefinition definition)
        {
            var codes = new List<string>();

            if (definition.ColumnGroups != null)
            {
                foreach (var group in definition.ColumnGroups)
                {
                    if (group?.AccountCodes != null)
                        codes.AddRange(group.AccountCodes);
                }
            }

            if (codes.Count == 0 && definition.Sections != null)
            {
                foreach (var section in definition.Sections)
                {
                    if (section?.AccountCodes != null)
                        codes.AddRange(section.AccountCodes);
                }
            }

            if (codes.Count == 0 && definition.IncludedCodes != null)
                codes.AddRange(definition.IncludedCodes);

            if (codes.Count == 0 && !string.IsNullOrWhiteSpace(definition.RootAccountCode))
                codes.Add(definition.RootAccountCode);

            if (codes.Count == 0 && definition.ScheduleNumber == 13)
                codes.AddRange(UasStatementMap.Disclosures.DividendsRoot.Prefixes);

            return codes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        }

        /// <summary>
        /// Sums posted ledger lines for the fiscal year up to and including the as-of date, over
        /// accounts whose code starts with any of the given codes. It needs at least one code,
        /// because accountCodes[0] decides the sign.
        /// </summary>
        private decimal ComputeStatementValueFromRawCodes(List<string> accountCodes, bool isIncomeStatement, int fiscalYearId, DateTime asOfDate, int costCenterId)
        {
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@FiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter("@AsOfDate", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) }
            };

            var parts = new List<string>();
            for (int i = 0; i < accountCodes.Count; i++)
            {
                // Each code gets its own parameter (@Code0, @Code1, and so on) with a trailing %
                // for prefix matching. The conditions are ORed inside one parenthesised group.
                var pName = "@Code" + i.ToString();
                parts.Add("a.GLAccountCode LIKE " + pName);
                parameters.Add(new MySqlParameter(pName, MySqlDbType.VarChar) { Value = accountCodes[i] + "%" });
            }

            string costCenterFilter = string.Empty;
            if (costCenterId > 0)
            {
                // The hierarchy condition and its parameter are added only for a positive
                // cost-center id. At 0, lines from every cost center are summed.
                costCenterFilter = " AND " + CostCenterHierarchyService.Condition("l.CostCenterId", costCenterId, "@CostCenterId") + " ";
                parameters.Add(new MySqlParameter("@CostCenterId", MySqlDbType.Int32) { Value = costCenterId });
            }

            // Only income-statement sums exclude the ledger opening kinds. Balance-sheet sums
            // include opening entries, because the list stays empty and the NOT IN clause is not
            // emitted.
            var openingKindNames = isIncomeStatement
                ? string.Join(",", AccountBalanceAnchorSql.LedgerOpeningKinds.Select(k => k.ToString(CultureInfo.InvariantCulture)))
                : string.Empty;

            var sql =
                "SELECT COALESCE(SUM(CASE WHEN l.EntrySide='debit' THEN COALESCE(l.ConvertedDebit, l.Debit) ELSE -COALESCE(l.ConvertedCredit, l.Credit) END),0) " +
                "FROM gl_entry_lines l " +
                "INNER JOIN gl_journal_entries j ON j.GLJournalEntryID=l.GLJournalEntryID " +
                "INNER JOIN accounts_setting_gllimitedaccount a ON a.GLLimitedAccountID=l.GLLimitedAccountID " +
                "WHERE (" + string.Join(" OR ", parts) + ") " +
                "AND j.FiscalYearID=@FiscalYearId AND COALESCE(j.EntryDate,j.GLEntryDate)<@AsOfDate " + costCenterFilter +
                (isIncomeStatement ? "AND COALESCE(j.GLJournalEntryKindID,0) NOT IN (" + openingKindNames + ") " : string.Empty) +
                PostedEntriesSqlFilter.Clause("j") +
                "AND COALESCE(l.IsDeleted,0)=0 AND COALESCE(j.IsDeleted,0)=0 AND COALESCE(a.IsDeleted,0)=0";

            var amount = _db.ExecuteScalar(sql, parameters.ToArray());
            // A null or DBNull scalar is read as 0.
            var value = amount == null || amount == DBNull.Value ? 0m : Convert.ToDecimal(amount);
            var firstCode = (accountCodes[0] ?? string.Empty).TrimStart();
            // The sign follows the first digit of the first code only. For example, a sum of -250
            // with a first code starting with 4 is returned as 250, while the same sum with a code
            // starting with 1 stays -250.
            var keepsSign = firstCode.Length > 0 && (firstCode[0] == '1' || firstCode[0] == '3' || firstCode[0] == '5' || firstCode[0] == '6' || firstCode[0] == '7' || firstCode[0] == '8');
            return Math.Round(keepsSign ? value : -value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
