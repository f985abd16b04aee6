/*
 * Decides where a financial statement's comparison figures come from: a prior fiscal year, a
 * manual opening-balance snapshot, or nothing. For the balance sheet it also decides whether a
 * third column from further back is shown. ResolvePreviousSource is the main entry. It first
 * checks an explicitly requested prior year, then falls back to the year linked in the database,
 * then to manual snapshots. Each step is a database query whose text comes from UiStrings. Failed
 * queries are logged and turned into fixed defaults, and the first failure of a run is kept in two
 * instance fields so the result can carry a rejection message. Those fields are reset only at the
 * start of ResolvePreviousSource, so calls made outside it add to whatever state the last run
 * left.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Resolves the prior fiscal year / manual opening source for statement comparison columns.
    /// </summary>
    public sealed class FinancialComparisonSourceService
    {
        private const int MonthsPerYear = 12;
        /// <summary>
        /// Upper limit on how many days an end-of-month date is pulled back before
        /// ShiftToComparisonFiscalYear snaps it to the month end. The Feb 29 example in that method
        /// shows why a small pull-back is enough.
        /// </summary>
        private const int MaxEndOfMonthCalendarShiftDays = 3;

        private readonly DatabaseAccess _db;
        /// <summary>
        /// Name of the first check that failed in the current run, or null when none failed. Once
        /// set, it changes the rejection message built by ResolvePreviousSource.
        /// </summary>
        private string _resolutionFailureCheck;
        /// <summary>
        /// Text returned by LogComparisonResolutionFailure for that first failure. It is shown in
        /// the message only when it is not blank.
        /// </summary>
        private string _resolutionFailureTrace;

        public FinancialComparisonSourceService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(UiStrings.DbParameterName());
        }

        /// <summary>
        /// Keeps only the first failure of a run, so the message names the earliest check that
        /// broke. A null trace is stored as empty so that the message builder leaves out the trace
        /// part.
        /// </summary>
        private void NoteResolutionFailure(string check, string trace)
        {
            if (_resolutionFailureCheck != null)
                return;
            _resolutionFailureCheck = check;
            _resolutionFailureTrace = trace ?? string.Empty;
        }

        /// <summary>
        /// Joins localized fragments around the recorded check name. The trace is wrapped in the
        /// opening and closing fragments only when it is non-blank; otherwise the plain terminator
        /// ends the text. It is only called after a failure has been recorded.
        /// </summary>
        private string BuildResolutionFailureMessage()
        {
            return UiStrings.PreviousYearMismatchPrefix()
                + _resolutionFailureCheck
                + UiStrings.PreviousYearAttributionReason()
                + Environment.NewLine
                + UiStrings.ExactComparisonRequiredMessage()
                + (string.IsNullOrWhiteSpace(_resolutionFailureTrace)
                    ? UiStrings.MessageTerminator()
                    : UiStrings.TraceOpening() + _resolutionFailureTrace + UiStrings.TraceClosing());
        }

        /// <summary>Resolve previous fiscal year or manual opening for a statement host.</summary>
        public FinancialComparisonSourceResult ResolvePreviousSource(
            int currentFiscalYearId,
            int? requestedPreviousFiscalYearId,
            DateTime? requestedPreviousAsOfDate,
            int costCenterId)
        {
            // Clears failures left by an earlier call on this instance, so this result's message
            // reflects only this run.
            _resolutionFailureCheck = null;
            _resolutionFailureTrace = null;

            // An explicit request that is positive, differs from the current year and fails the
            // period check is rejected with Source None. AreSameHijriMajorPeriod returns false
            // when its query fails, so a database error also lands here. In that case the recorded
            // failure message is used instead of the period-mismatch text.
            if (requestedPreviousFiscalYearId.HasValue
                && requestedPreviousFiscalYearId.Value > 0
                && requestedPreviousFiscalYearId.Value != currentFiscalYearId
                && !AreSameHijriMajorPeriod(requestedPreviousFiscalYearId.Value, currentFiscalYearId))
            {
                return new FinancialComparisonSourceResult
                {
                    Source = FinancialComparisonPreviousSource.None,
                    PreviousFiscalYearId = null,
                    PreviousAsOfDate = null,
                    RequestedPreviousFiscalYearId = requestedPreviousFiscalYearId.Value,
                    RequestedPreviousAsOfDate = requestedPreviousAsOfDate,
                    RejectionMessage = _resolutionFailureCheck != null
                        ? BuildResolutionFailureMessage()
                        : BuildHijriPeriodMismatchMessage(requestedPreviousFiscalYearId.Value, currentFiscalYearId)
                };
            }

            // An accepted explicit request is used as is; otherwise the year linked to the current
            // one is used. A missing link and a failed lookup both give null, which drops to the
            // current-year snapshot path below.
            int? previousId = ResolvePreviousComparisonYear(currentFiscalYearId, requestedPreviousFiscalYearId);
            if (previousId.HasValue && previousId.Value > 0)
            {
                // Runs before anything is read from the prior year, whichever source ends up being
                // returned.
                FiscalYearBaseCurrencyService.EnsureComparable(_db, currentFiscalYearId, previousId.Value);
                // A prior year with no ledger activity can still be represented by its manual
                // snapshot. The snapshot is used only when the membership check places its date
                // inside that year. FiscalYearHasLedgerActivity returns true when its query fails,
                // so an error skips the manual path and the year is used as a normal fiscal-year
                // source.
                if (!FiscalYearHasLedgerActivity(previousId.Value))
                {
                    DateTime? manualDate =
                        ResolveManualSnapshotDate(previousId.Value, requestedPreviousAsOfDate, costCenterId);
                    if (manualDate.HasValue && IsInFiscalYear(previousId.Value, manualDate.Value, costCenterId))
                    {
                        return new FinancialComparisonSourceResult
                        {
                            Source = FinancialComparisonPreviousSource.Manual,
                            PreviousFiscalYearId = previousId.Value,
                            PreviousAsOfDate = manualDate.Value.Date,
                            ManualSnapshotDate = manualDate.Value.Date,
                            ManualBalancesFiscalYearId = previousId.Value,
                            OpeningEntryPosted = HasOpeningEntry(currentFiscalYearId, costCenterId),
                            RequestedPreviousFiscalYearId = requestedPreviousFiscalYearId,
                            RequestedPreviousAsOfDate = requestedPreviousAsOfDate
                        };
                    }
                }

                // shifted stays false when no as-of date was requested. In that case the column
                // runs to the prior year's last entry date, which is null when the year has no
                // entries or the query fails.
                bool shifted = false;
                // A requested date that already lies inside the prior year is kept. Otherwise
                // ResolvePreviousAsOfDate moves it into the prior year and reports shifted = true.
                DateTime? prevDate = requestedPreviousAsOfDate.HasValue
                    ? ResolvePreviousAsOfDate(requestedPreviousAsOfDate.Value.Date, currentFiscalYearId, previousId.Value, out shifted)
                    : ResolveFullPreviousYearAsOfDate(previousId.Value);
                return new FinancialComparisonSourceResult
                {
                    Source = FinancialComparisonPreviousSource.FiscalYear,
                    PreviousFiscalYearId = previousId.Value,
                    PreviousAsOfDate = prevDate,
                    PreviousAsOfDateShifted = shifted,
                    RequestedPreviousFiscalYearId = requestedPreviousFiscalYearId,
                    RequestedPreviousAsOfDate = requestedPreviousAsOfDate
                };
            }

            // No prior year was found, so the current year's own manual snapshot becomes the
            // candidate comparison column.
            DateTime? manualSnapshot = ResolveManualSnapshotDate(currentFiscalYearId, requestedPreviousAsOfDate, costCenterId);
            if (manualSnapshot.HasValue && IsInFiscalYear(currentFiscalYearId, manualSnapshot.Value, costCenterId))
            {
                // When either DaqiqFiscalYearPolicyService check is true, no comparison is
                // returned. No rejection message is set, even if a failure was recorded.
                if (DaqiqFiscalYearPolicyService.HasActivePreClosingTbJournal(_db, currentFiscalYearId, null)
                    || DaqiqFiscalYearPolicyService.IsSummaryPreClosingYear(_db, currentFiscalYearId, null))
                {
                    return new FinancialComparisonSourceResult
                    {
                        Source = FinancialComparisonPreviousSource.None,
                        PreviousFiscalYearId = null,
                        PreviousAsOfDate = null,
                        RequestedPreviousFiscalYearId = requestedPreviousFiscalYearId,
                        RequestedPreviousAsOfDate = requestedPreviousAsOfDate
                    };
                }

                // A snapshot dated later than the day after the current year's start is refused
                // when the year also has ledger activity. For a year starting Jan 1, snapshots on
                // Jan 1 or Jan 2 pass, but a Jan 3 snapshot in a year with postings gives None. If
                // the year's date range cannot be loaded, this check is skipped and the snapshot
                // is accepted.
                FiscalYearWindow current = ResolveFiscalPeriodDateRange(currentFiscalYearId);
                if (current != null
                    && manualSnapshot.Value.Date > current.StartDate.AddDays(1)
                    && FiscalYearHasLedgerActivity(currentFiscalYearId))
                {
                    return new FinancialComparisonSourceResult
                    {
                        Source = FinancialComparisonPreviousSource.None,
                        PreviousFiscalYearId = null,
                        PreviousAsOfDate = null,
                        RequestedPreviousFiscalYearId = requestedPreviousFiscalYearId,
                        RequestedPreviousAsOfDate = requestedPreviousAsOfDate
                    };
                }
                // PreviousFiscalYearId stays null because these balances belong to the current
                // year. ManualBalancesFiscalYearId tells the consumer which year's snapshot to
                // read.
                return new FinancialComparisonSourceResult
                {
                    Source = FinancialComparisonPreviousSource.Manual,
                    PreviousFiscalYearId = null,
                    PreviousAsOfDate = manualSnapshot.Value.Date,
                    ManualSnapshotDate = manualSnapshot.Value.Date,
                    ManualBalancesFiscalYearId = currentFiscalYearId,
                    OpeningEntryPosted = HasOpeningEntry(currentFiscalYearId, costCenterId),
                    RequestedPreviousFiscalYearId = requestedPreviousFiscalYearId,
                    RequestedPreviousAsOfDate = requestedPreviousAsOfDate
                };
            }

            // Nothing was found. A failure recorded along the way becomes the rejection message;
            // otherwise the result just has no comparison.
            return new FinancialComparisonSourceResult
            {
                Source = FinancialComparisonPreviousSource.None,
                PreviousFiscalYearId = null,
                PreviousAsOfDate = null,
                RequestedPreviousFiscalYearId = requestedPreviousFiscalYearId,
                RequestedPreviousAsOfDate = requestedPreviousAsOfDate,
                RejectionMessage = _resolutionFailureCheck != null ? BuildResolutionFailureMessage() : null
            };
        }

        /// <summary>Use manual opening balances when no previous year is linked but snapshot exists.</summary>
        public bool ShouldUseManualOpening(int fiscalYearId, int costCenterId, out DateTime? manualSnapshotDate)
        {
            // The checks run in order, and any hit returns false. A failed link lookup and a
            // failed opening-entry query both count as absent. The out value can be non-null while
            // the method returns false, when the snapshot date fails the membership check.
            manualSnapshotDate = null;
            if (ResolvePreviousFiscalYearId(fiscalYearId).HasValue)
                return false;
            if (DaqiqFiscalYearPolicyService.HasActivePreClosingTbJournal(_db, fiscalYearId, null))
                return false;
            if (HasOpeningEntry(fiscalYearId, costCenterId))
                return false;
            manualSnapshotDate = ResolveManualSnapshotDate(fiscalYearId, null, costCenterId);
            return manualSnapshotDate.HasValue
                   && IsInFiscalYear(fiscalYearId, manualSnapshotDate.Value, costCenterId);
        }

        /// <summary>
        /// Returns true when the assembled query yields any non-null value. With a cost-center id
        /// of zero or less, no cost-center condition or parameter is added. On failure it records
        /// the failure and returns false.
        /// </summary>
        public bool HasOpeningEntry(int fiscalYearId, int costCenterId)
        {
            try
            {
                string
                    ccCond = costCenterId > 0
                        ? UiStrings.OpeningCostCenterCondition()
                        : UiStrings.EmptyValueText();
                List<MySqlParameter> ps = new List<MySqlParameter>();
                ps.Add(new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = fiscalYearId });
                if (costCenterId > 0)
                {
                    ps.Add(new MySqlParameter(UiStrings.CostCenterIdParameter(), MySqlDbType.Int32) { Value = costCenterId });
                }

                // Picks one of two WHERE endings depending on whether the schema probe finds the
                // reference-type column on the daily entry table. The same method then works on
                // databases with or without that column.
                string openingWhere = DaqiqSchemaProbeCache.ColumnExists(
                    _db,
                    UiStrings.DailyEntryTableName(),
                    UiStrings.ReferenceTypeColumnName())
                    ? UiStrings.WhereKeyword() + DaqiqRegHeadKinds.OpeningClause(UiStrings.EntryAlias(), UiStrings.RegHeadAlias()) + UiStrings.OpeningReferenceTypeSuffix()
                    : UiStrings.WhereKeyword() + DaqiqRegHeadKinds.OpeningClause(UiStrings.EntryAlias(), UiStrings.RegHeadAlias()) + UiStrings.OpeningLegacySuffix();
                // The posted-entries filter is applied twice, once to the entry alias and once to
                // the posted-head alias. The cost-center text is empty when no cost center was
                // given.
                string openingSql = UiStrings.OpeningEntrySelectPrefix()
                        + openingWhere
                        + UiStrings.OpeningPostedFilterPrefix() + PostedEntriesSqlFilter.Clause(UiStrings.EntryAlias())
                        + UiStrings.OpeningFiscalYearFilter() + PostedEntriesSqlFilter.Clause(UiStrings.PostedHeadAlias())
                        + UiStrings.OpeningCostCenterPrefix() + ccCond + UiStrings.OpeningSqlSuffix();
                object o = _db.ExecuteScalar(
                    openingSql,
                    ps.ToArray());
                return o != null && o != DBNull.Value;
            }
            catch (Exception ex)
            {
                NoteResolutionFailure(UiStrings.HasOpeningEntryFailedCheck(), LogComparisonResolutionFailure(ex, UiStrings.HasOpeningEntrySource(), UiStrings.OpeningEntryQueryOperation()));
                return false;
            }
        }

        /// <summary>
        /// Returns true when the activity query yields any non-null value.
        /// </summary>
        public bool FiscalYearHasLedgerActivity(int fiscalYearId)
        {
            try
            {
                object o = _db.ExecuteScalar(
                    UiStrings.LedgerActivitySql(),
                    new[] { new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = fiscalYearId } });
                return o != null && o != DBNull.Value;
            }
            catch (Exception ex)
            {
                NoteResolutionFailure(UiStrings.LedgerActivityFailedCheck(), LogComparisonResolutionFailure(ex, UiStrings.LedgerActivitySource(), UiStrings.LedgerActivityOperation()));
                // A failure counts as activity. Callers then skip the manual-snapshot paths that
                // need an inactive year, instead of wrongly preferring a snapshot.
                return true;
            }
        }

        /// <summary>
        /// Returns the id of the year linked as previous, or null when there is no link. A failure
        /// is recorded and also gives null, so callers cannot tell it from "no link" except through
        /// the recorded message.
        /// </summary>
        public int? ResolvePreviousFiscalYearId(int currentFiscalYearId)
        {
            try
            {
                object o = _db.ExecuteScalar(
                    UiStrings.PreviousFiscalYearSql(),
                    new[] { new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = currentFiscalYearId } });
                if (o == null || o == DBNull.Value)
                    return null;
                return Convert.ToInt32(o);
            }
            catch (Exception ex)
            {
                NoteResolutionFailure(UiStrings.PreviousFiscalYearFailedCheck(), LogComparisonResolutionFailure(ex, UiStrings.PreviousFiscalYearSource(), UiStrings.PreviousFiscalYearOperation()));
                return null;
            }
        }

        /// <summary>
        /// Decides whether the balance sheet shows a third column further back than the comparison
        /// year, and where its figures come from. It needs a previous comparison with Source
        /// FiscalYear and a positive year id. Every unmet condition returns the shared disabled
        /// result.
        /// </summary>
        public BalanceSheetThirdColumnResult ResolveThirdColumnSource(
            int currentFiscalYearId,
            FinancialComparisonSourceResult previousComparison,
            BalanceSheetThirdColumnMode mode,
            bool hasPriorPeriodRestatement,
            int costCenterId)
        {
            BalanceSheetThirdColumnResult disabled = new BalanceSheetThirdColumnResult
            {
                Enabled = false,
                Source = FinancialComparisonPreviousSource.None
            };

            if (mode == BalanceSheetThirdColumnMode.Hide)
                return disabled;
            if (previousComparison == null
                || previousComparison.Source != FinancialComparisonPreviousSource.FiscalYear
                || !previousComparison.PreviousFiscalYearId.HasValue
                || previousComparison.PreviousFiscalYearId.Value <= 0)
                return disabled;

            int previousYearId = previousComparison.PreviousFiscalYearId.Value;
            FiscalYearWindow previousYear = ResolveFiscalPeriodDateRange(previousYearId);
            if (previousYear == null)
                return disabled;

            // A prior year with no operational entries beyond the summary trial balance and no
            // linked ancestor has nothing earlier to show.
            bool previousHasActivity = DaqiqFiscalYearPolicyService.HasOperationalEntriesBeyondSummaryTb(_db, previousYearId, null);
            int? ancestorYearId = ResolvePreviousFiscalYearId(previousYearId);
            if (!previousHasActivity && !ancestorYearId.HasValue)
                return disabled;

            // Show forces the column, and so does a prior-period restatement in any other non-Hide
            // mode. Failing those, an ancestor year enables it only when the ancestor has neither
            // operational entries nor its own link. With no ancestor, the prior year needs an
            // opening entry or an early manual snapshot.
            bool shouldUse = false;
            if (mode == BalanceSheetThirdColumnMode.Show)
            {
                shouldUse = true;
            }
            else if (hasPriorPeriodRestatement)
            {
                shouldUse = true;
            }
            else if (ancestorYearId.HasValue)
            {
                bool ancestorHasActivity = DaqiqFiscalYearPolicyService.HasOperationalEntriesBeyondSummaryTb(_db, ancestorYearId.Value, null);
                bool ancestorHasLinkage = ResolvePreviousFiscalYearId(ancestorYearId.Value).HasValue;
                if (!ancestorHasActivity && !ancestorHasLinkage)
                    shouldUse = true; // short stub FY with no operational ledger in its own right
            }
            else
            {
                // The snapshot must fall no later than the day after the prior year's start and
                // must pass the membership check. A prior year starting Jan 1 accepts Jan 1 or Jan
                // 2 snapshots.
                DateTime? manualDate = ResolveManualSnapshotDate(previousYearId, null, costCenterId);
                bool hasManual = manualDate.HasValue
                                 && manualDate.Value.Date <= previousYear.StartDate.AddDays(1)
                                 && IsInFiscalYear(previousYearId, manualDate.Value, costCenterId);
                if (HasOpeningEntry(previousYearId, costCenterId) || hasManual)
                    shouldUse = true;
            }

            if (!shouldUse)
                return disabled;

            // The column is always dated at the prior year's start, even when its figures come
            // from the ancestor's year end. The ancestor's closing balances are shown as the
            // position at that start.
            DateTime displayDate = previousYear.StartDate.Date;

            // Prefer the ancestor fiscal year's year-end closing snapshot over a false same-year "opening".
            if (ancestorYearId.HasValue && ancestorYearId.Value > 0)
            {
                FiscalYearBaseCurrencyService.EnsureComparable(_db, currentFiscalYearId, ancestorYearId.Value);
                // The ancestor's last entry date becomes the query end. If that date is null, or
                // the activity check is false, the ancestor's manual snapshot is tried next. A
                // failed activity query reads as active here.
                if (FiscalYearHasLedgerActivity(ancestorYearId.Value))
                {
                    DateTime? ancestorYearEnd = ResolveFullPreviousYearAsOfDate(ancestorYearId.Value);
                    if (ancestorYearEnd.HasValue)
                    {
                        return new BalanceSheetThirdColumnResult
                        {
                            Enabled = true,
                            Source = FinancialComparisonPreviousSource.FiscalYear,
                            SourceFiscalYearId = ancestorYearId.Value,
                            UseOpeningEntryOnly = false,
                            DisplayAsOfDate = displayDate,
                            QueryEndDate = ancestorYearEnd.Value.Date,
                            Caption = UiStrings.PriorYearClosingCaptionPrefix() + displayDate.ToString(UiStrings.IsoDateFormat(), CultureInfo.InvariantCulture) + UiStrings.CaptionClose()
                        };
                    }
                }

                // The ancestor's snapshot is used only if the membership check places its date
                // inside the ancestor year.
                DateTime? ancestorManual = ResolveManualSnapshotDate(ancestorYearId.Value, null, costCenterId);
                if (ancestorManual.HasValue
                    && IsInFiscalYear(ancestorYearId.Value, ancestorManual.Value, costCenterId))
                {
                    return new BalanceSheetThirdColumnResult
                    {
                        Enabled = true,
                        Source = FinancialComparisonPreviousSource.Manual,
                        SourceFiscalYearId = ancestorYearId.Value,
                        UseOpeningEntryOnly = false,
                        DisplayAsOfDate = displayDate,
                        ManualSnapshotDate = ancestorManual.Value.Date,
                        Caption = UiStrings.PriorYearClosingCaptionPrefix() + displayDate.ToString(UiStrings.IsoDateFormat(), CultureInfo.InvariantCulture) + UiStrings.CaptionClose()
                    };
                }
            }

            // Without a usable ancestor source, the prior year's own opening entry is used.
            // QueryEndDate equals the display date and UseOpeningEntryOnly restricts the figures
            // to that entry.
            if (HasOpeningEntry(previousYearId, costCenterId))
            {
                return new BalanceSheetThirdColumnResult
                {
                    Enabled = true,
                    Source = FinancialComparisonPreviousSource.FiscalYear,
                    SourceFiscalYearId = previousYearId,
                    UseOpeningEntryOnly = true,
                    DisplayAsOfDate = displayDate,
                    QueryEndDate = displayDate,
                    Caption = UiStrings.OpeningBalancesCaptionPrefix() + displayDate.ToString(UiStrings.IsoDateFormat(), CultureInfo.InvariantCulture) + UiStrings.CaptionClose()
                };
            }

            // Last option: the prior year's manual snapshot, captioned with the manual-closing
            // prefix instead of the opening-balances one.
            DateTime? previousManual = ResolveManualSnapshotDate(previousYearId, null, costCenterId);
            if (previousManual.HasValue
                && IsInFiscalYear(previousYearId, previousManual.Value, costCenterId))
            {
                return new BalanceSheetThirdColumnResult
                {
                    Enabled = true,
                    Source = FinancialComparisonPreviousSource.Manual,
                    SourceFiscalYearId = previousYearId,
                    UseOpeningEntryOnly = false,
                    DisplayAsOfDate = displayDate,
                    ManualSnapshotDate = previousManual.Value.Date,
                    Caption = UiStrings.ManualClosingCaptionPrefix() + displayDate.ToString(UiStrings.IsoDateFormat(), CultureInfo.InvariantCulture) + UiStrings.CaptionClose()
                };
            }

            // The column was wanted but no source was found, so it stays disabled.
            return disabled;
        }

        /// <summary>
        /// Returns null when either year's window cannot be loaded: a non-positive id, no row, null
        /// dates, or a failed query.
        /// </summary>
        public DateTime? MapToPreviousFiscalPeriod(DateTime currentDate, int currentFiscalYearId, int previousFiscalYearId)
        {
            FiscalYearWindow current = ResolveFiscalPeriodDateRange(currentFiscalYearId);
            FiscalYearWindow previous = ResolveFiscalPeriodDateRange(previousFiscalYearId);
            if (current == null || previous == null)
                return null;

            return ShiftToComparisonFiscalYear(
                currentDate,
                current.StartDate,
                current.EndDate,
                previous.StartDate,
                previous.EndDate);
        }

        /// <summary>
        /// Static and database-free: it maps a date in the current fiscal range onto the matching
        /// date in the previous range, working on date parts only. The result always lies within
        /// the previous range, unless either range is inverted.
        /// </summary>
        public static DateTime ShiftToComparisonFiscalYear(
            DateTime date,
            DateTime currentStart,
            DateTime currentEnd,
            DateTime previousStart,
            DateTime previousEnd)
        {
            DateTime srcStart = currentStart.Date;
            DateTime srcEnd = currentEnd.Date;
            DateTime tgtStart = previousStart.Date;
            DateTime tgtEnd = previousEnd.Date;
            // An inverted range gives no basis for mapping, so the date part is returned
            // unchanged.
            if (srcEnd < srcStart || tgtEnd < tgtStart)
                return date.Date;

            // Dates outside the current range are clamped to its ends first. The two checks below
            // then map start to start and end to end exactly, even when the years differ in
            // length.
            DateTime d = date.Date < srcStart ? srcStart : (date.Date > srcEnd ? srcEnd : date.Date);
            if (d == srcEnd)
                return tgtEnd;
            if (d == srcStart)
                return tgtStart;

            int currentDays = (srcEnd - srcStart).Days + 1;
            int previousDays = (tgtEnd - tgtStart).Days + 1;
            bool isEoM = d.Day == DateTime.DaysInMonth(d.Year, d.Month);

            // Used when the prior year is over 366 days and more than 25 days longer than the
            // current one, such as a long first year. Months are counted back from the current
            // year end, and the same count is applied back from the prior year end. Example:
            // current Jan 1–Dec 31, date Mar 15, gives currMonths 9. The prior end Dec 31 minus 9
            // months is Mar 31, and day 15 gives Mar 15.
            if (previousDays - currentDays > 25 && previousDays > 366)
            {
                int currMonths = (srcEnd.Year - d.Year) * MonthsPerYear + (srcEnd.Month - d.Month);
                if (currMonths < 0)
                    currMonths = 0;
                DateTime prevAnchor = tgtEnd.AddMonths(-currMonths);
                // A month-end date stays a month-end date in the target month. Any other day is
                // capped at that month's length, so Jan 31 mapped into February gives Feb 28 or
                // 29.
                int dom = isEoM
                    ? DateTime.DaysInMonth(prevAnchor.Year, prevAnchor.Month)
                    : Math.Min(d.Day, DateTime.DaysInMonth(prevAnchor.Year, prevAnchor.Month));
                DateTime result = new DateTime(prevAnchor.Year, prevAnchor.Month, dom);
                if (result < tgtStart)
                    result = tgtStart;
                if (result > tgtEnd)
                    result = tgtEnd;
                return result;
            }

            // Counts whole months from the current start, each month beginning on the start's day
            // of month. Example: start Jan 15, date Jun 10 gives 5, then 4 because 10 < 15. The
            // anchor is May 15 and the offset 26 days, replayed from the prior start plus 4
            // months.
            int monthIndex = (d.Year - srcStart.Year) * MonthsPerYear + d.Month - srcStart.Month;
            if (d.Day < srcStart.Day)
                monthIndex--;
            if (monthIndex < 0)
                monthIndex = 0;

            DateTime srcAnchor = srcStart.AddMonths(monthIndex);
            int dayOffset = (d - srcAnchor).Days;
            DateTime projected = tgtStart.AddMonths(monthIndex).AddDays(dayOffset);
            // Month ends are snapped so they do not spill into the next month. Example: leap year
            // Jan 1–Dec 31 mapped onto a 365-day year. Feb 29 has index 1 and offset 28, which
            // projects to Mar 1. Pulling back min(28, 3) days gives Feb 26, whose month end is Feb
            // 28.
            if (isEoM)
            {
                DateTime shifted = projected.AddDays(-Math.Min(dayOffset, MaxEndOfMonthCalendarShiftDays));
                projected = new DateTime(shifted.Year, shifted.Month, DateTime.DaysInMonth(shifted.Year, shifted.Month));
            }
            if (projected < tgtStart)
                projected = tgtStart;
            if (projected > tgtEnd)
                projected = tgtEnd;
            return projected;
        }

        /// <summary>
        /// An explicit request is used only when it is positive and passes the period check.
        /// Otherwise the linked previous year is read from the database.
        /// </summary>
        private int? ResolvePreviousComparisonYear(int currentFiscalYearId, int? requestedPreviousFiscalYearId)
        {
            if (requestedPreviousFiscalYearId.HasValue
                && requestedPreviousFiscalYearId.Value > 0
                && AreSameHijriMajorPeriod(requestedPreviousFiscalYearId.Value, currentFiscalYearId))
                return requestedPreviousFiscalYearId.Value;

            return ResolvePreviousFiscalYearId(currentFiscalYearId);
        }

        /// <summary>
        /// True only when the query returns a positive number. Null gives false, and so does a
        /// failure, which is also recorded. ResolvePreviousSource relies on this to reject a
        /// mismatched explicit request.
        /// </summary>
        private bool AreSameHijriMajorPeriod(int previousFiscalYearId, int currentFiscalYearId)
        {
            try
            {
                object o = _db.ExecuteScalar(
                    UiStrings.SameHijriPeriodSql(),
                    new[]
                    {
                        new MySqlParameter(UiStrings.SourceYearIdParameter(), MySqlDbType.Int32) { Value = previousFiscalYearId },
                        new MySqlParameter(UiStrings.TargetYearIdParameter(), MySqlDbType.Int32) { Value = currentFiscalYearId }
                    });
                return o != null && o != DBNull.Value && Convert.ToInt32(o) > 0;
            }
            catch (Exception ex)
            {
                NoteResolutionFailure(UiStrings.SameHijriPeriodFailedCheck(), LogComparisonResolutionFailure(ex, UiStrings.SameHijriPeriodSource(), UiStrings.SameHijriPeriodOperation()));
                return false;
            }
        }

        /// <summary>
        /// If the prior year's window cannot be loaded, the date is returned unchanged with
        /// wasShifted false.
        /// </summary>
        private DateTime? ResolvePreviousAsOfDate(DateTime currentDate, int currentFiscalYearId, int previousFiscalYearId, out bool wasShifted)
        {
            wasShifted = false;
            FiscalYearWindow previousYear = ResolveFiscalPeriodDateRange(previousFiscalYearId);
            if (previousYear == null)
                return currentDate.Date;

            if (currentDate.Date >= previousYear.StartDate && currentDate.Date <= previousYear.EndDate)
                return currentDate.Date;

            // From here wasShifted is true, even when the result comes from the clamping fallback
            // at the end.
            wasShifted = true;
            FiscalYearWindow currentYear = ResolveFiscalPeriodDateRange(currentFiscalYearId);
            if (currentYear != null)
            {
                // Tries the requested month and day in each calendar year the current year covers,
                // capping the day at the month's length. The first candidate inside the current
                // year is mapped. Example: for a current year Jul 1–Jun 30, a February request
                // fails in the start calendar year, before Jul 1, and succeeds in the next one.
                for (int yr = currentYear.StartDate.Year; yr <= currentYear.EndDate.Year; yr++)
                {
                    int day = Math.Min(currentDate.Day, DateTime.DaysInMonth(yr, currentDate.Month));
                    DateTime candidate = new DateTime(yr, currentDate.Month, day);
                    if (candidate >= currentYear.StartDate && candidate <= currentYear.EndDate)
                        return ShiftToComparisonFiscalYear(
                            candidate,
                            currentYear.StartDate,
                            currentYear.EndDate,
                            previousYear.StartDate,
                            previousYear.EndDate);
                }
            }

            // No candidate fell inside the current year, or its window is missing. The date is
            // clamped to the nearer edge of the prior year, using the same ordering test against
            // its start.
            return currentDate.Date < previousYear.StartDate ? previousYear.StartDate : previousYear.EndDate;
        }

        /// <summary>
        /// Each name falls back to the label prefix plus the numeric id when the window cannot be
        /// loaded or its name is blank.
        /// </summary>
        private string BuildHijriPeriodMismatchMessage(int previousFiscalYearId, int currentFiscalYearId)
        {
            FiscalYearWindow previous = ResolveFiscalPeriodDateRange(previousFiscalYearId);
            FiscalYearWindow current = ResolveFiscalPeriodDateRange(currentFiscalYearId);
            string previousName = previous != null && !string.IsNullOrWhiteSpace(previous.Name)
                ? previous.Name
                : UiStrings.FiscalYearLabelPrefix() + previousFiscalYearId.ToString(CultureInfo.InvariantCulture);
            string currentName = current != null && !string.IsNullOrWhiteSpace(current.Name)
                ? current.Name
                : UiStrings.FiscalYearLabelPrefix() + currentFiscalYearId.ToString(CultureInfo.InvariantCulture);

            return UiStrings.PeriodMismatchMessagePrefix()
                + previousName
                + UiStrings.PeriodMismatchMessageMiddle()
                + currentName
                + UiStrings.PeriodMismatchMessageSuffix();
        }

        /// <summary>
        /// Returns null for a non-positive id, no row, or a null start or end. Dates are cut to the
        /// day, and a null name becomes empty. A failure is recorded before null is returned.
        /// </summary>
        private FiscalYearWindow ResolveFiscalPeriodDateRange(int fiscalYearId)
        {
            if (fiscalYearId <= 0)
                return null;

            try
            {
                DataTable dt = new DataTable();
                _db.GetData(
                    UiStrings.FiscalYearDateRangeSql(),
                    new[] { new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = fiscalYearId } },
                    dt);
                if (dt.Rows.Count == 0
                    || dt.Rows[0][UiStrings.YearStartColumn()] == DBNull.Value
                    || dt.Rows[0][UiStrings.YearEndColumn()] == DBNull.Value)
                    return null;

                return new FiscalYearWindow
                {
                    Name = Convert.ToString(dt.Rows[0][UiStrings.YearNameColumn()]) ?? string.Empty,
                    StartDate = Convert.ToDateTime(dt.Rows[0][UiStrings.YearStartColumn()]).Date,
                    EndDate = Convert.ToDateTime(dt.Rows[0][UiStrings.YearEndColumn()]).Date
                };
            }
            catch (Exception ex)
            {
                NoteResolutionFailure(UiStrings.DateRangeFailedCheck(), LogComparisonResolutionFailure(ex, UiStrings.DateRangeSource(), UiStrings.DateRangeOperation()));
                return null;
            }
        }

        /// <summary>
        /// Returns the last entry date found by the query, as a date only. It is null when there is
        /// none, or when the query fails, and the failure is then recorded.
        /// </summary>
        private DateTime? ResolveFullPreviousYearAsOfDate(int previousFiscalYearId)
        {
            object o;
            try
            {
                o = _db.ExecuteScalar(
                    UiStrings.LastEntryDateSql(),
                    new[] { new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = previousFiscalYearId } });
            }
            catch (Exception ex)
            {
                NoteResolutionFailure(UiStrings.LastEntryDateFailedCheck(), LogComparisonResolutionFailure(ex, UiStrings.LastEntryDateSource(), UiStrings.LastEntryDateOperation()));
                return null;
            }
            if (o == null || o == DBNull.Value)
                return null;
            return Convert.ToDateTime(o).Date;
        }

        /// <summary>
        /// With a requested date, a bounded query using the as-of parameter runs first. If that
        /// finds nothing or throws, the query without the bound runs. Failures here are only
        /// logged, never recorded, so they cannot become the rejection message.
        /// </summary>
        private DateTime? ResolveManualSnapshotDate(int fiscalYearId, DateTime? requestedAsOf, int costCenterId)
        {
            string
                ccCond = costCenterId > 0
                    ? UiStrings.CostCenterFilterPrefix() + CostCenterHierarchyService.Condition(UiStrings.CostCenterChildTable(), costCenterId, UiStrings.CostCenterIdParameter())
                        + UiStrings.FieldSeparator()
                    : UiStrings.EmptyValueText();
            List<MySqlParameter> ps = new List<MySqlParameter>();
            ps.Add(new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = fiscalYearId });
            if (costCenterId > 0)
            {
                ps.Add(new MySqlParameter(UiStrings.CostCenterIdParameter(), MySqlDbType.Int32) { Value = costCenterId });
            }

            DateTime requestedDay;
            object o;
            if (requestedAsOf.HasValue)
            {
                // bounded is the same list object as ps, so the as-of parameter joins ps itself.
                // The fallback query filters it out again by name.
                List<MySqlParameter> bounded = ps;
                MySqlParameter asOfParam = new MySqlParameter(UiStrings.AsOfDateParameter(), MySqlDbType.Date);
                requestedDay = requestedAsOf.Value;
                asOfParam.Value = requestedDay.Date;
                bounded.Add(asOfParam);
                try
                {
                    o = _db.ExecuteScalar(
                        UiStrings.ManualSnapshotBoundedSql() + ccCond + UiStrings.ManualSnapshotSqlSuffix(),
                        ps.ToArray());
                    if (o != null && o != DBNull.Value)
                    {
                        requestedDay = Convert.ToDateTime(o);
                        return requestedDay.Date;
                    }
                }
                catch (Exception ex)
                {
                    LogComparisonResolutionFailure(ex, UiStrings.ManualSnapshotBoundedFailedCheck(), UiStrings.ManualSnapshotBoundedOperation());
                }
            }

            try
            {
                o = _db.ExecuteScalar(
                    UiStrings.ManualSnapshotAnySql() + ccCond + UiStrings.ManualSnapshotSqlSuffix(),
                    ps.FindAll(p => p.ParameterName != UiStrings.AsOfDateParameter()).ToArray());
                if (o == null || o == DBNull.Value)
                    return null;
                requestedDay = Convert.ToDateTime(o);
                return requestedDay.Date;
            }
            catch (Exception ex)
            {
                LogComparisonResolutionFailure(ex, UiStrings.ManualSnapshotFailedCheck(), UiStrings.ManualSnapshotOperation());
                return null;
            }
        }

        /// <summary>
        /// True only when the membership query returns a positive number. Null or a failure gives
        /// false, and a failure is logged but not recorded. Parameters go in as fiscal year, as-of
        /// date, then cost center when the id is positive.
        /// </summary>
        private bool IsInFiscalYear(int fiscalYearId, DateTime day, int costCenterId)
        {
            string
                ccCond = costCenterId > 0
                    ? UiStrings.CostCenterFilterPrefix() + CostCenterHierarchyService.Condition(UiStrings.CostCenterChildTable(), costCenterId, UiStrings.CostCenterIdParameter())
                        + UiStrings.FieldSeparator()
                    : UiStrings.EmptyValueText();
            List<MySqlParameter> ps = new List<MySqlParameter>();
            ps.Add(new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = fiscalYearId });
            MySqlParameter queryDayParam = new MySqlParameter(UiStrings.AsOfDateParameter(), MySqlDbType.Date);
            queryDayParam.Value = day.Date;
            ps.Add(queryDayParam);
            if (costCenterId > 0)
            {
                ps.Add(new MySqlParameter(UiStrings.CostCenterIdParameter(), MySqlDbType.Int32) { Value = costCenterId });
            }

            try
            {
                string fiscalYearMembershipSql
                    = UiStrings.FiscalYearMembershipSql()
                        + ccCond
                        + UiStrings.FiscalYearMembershipSuffix();
                object o = _db.ExecuteScalar(
                    fiscalYearMembershipSql,
                    ps.ToArray());
                return o != null && o != DBNull.Value && Convert.ToInt32(o) > 0;
            }
            catch (Exception ex)
            {
                LogComparisonResolutionFailure(ex, UiStrings.FiscalYearMembershipFailedCheck(), UiStrings.FiscalYearMembershipOperation());
                return false;
            }
        }

        /// <summary>
        /// The string returned by the logger is what callers keep as the trace. If logging itself
        /// throws, the error goes to the non-critical log and an empty string is returned, so the
        /// rejection message leaves out the trace.
        /// </summary>
        private static string LogComparisonResolutionFailure(Exception ex, string check, string trace)
        {
            try
            {
                return DaqiqErrorHandling.LogException(
                    ex,
                    DaqiqErrorCategory.Accounting,
                    UiStrings.ComparisonFailureMessagePrefix() + check,
                    null,
                    UiStrings.ComparisonSourceName(),
                    trace,
                    UiStrings.ComparisonResolutionOperation(),
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
            catch (Exception loggingEx)
            {
                DaqiqErrorHandling.LogNonCritical(
                    loggingEx,
                    UiStrings.ComparisonLoggingFailureContext(),
                    DaqiqErrorCategory.Accounting,
                    null,
                    UiStrings.ComparisonSourceName(),
                    DaqiqErrorSeverity.Info);
                return string.Empty;
            }
        }

        /// <summary>
        /// Name and day-only start and end of one fiscal year, as read by
        /// ResolveFiscalPeriodDateRange. Its null return means the window could not be loaded.
        /// </summary>
        private sealed class FiscalYearWindow
        {
            public string Name;
            public DateTime StartDate;
            public DateTime EndDate;
        }
    }
}
