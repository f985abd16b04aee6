/*
 * Decides whether a fiscal year may be created or saved with the requested dates, creates whole
 * calendar years in bulk for accounting-office setups, and reads back a year's metadata along with
 * how the year originated. ValidateFiscalYearGovernance returns null when the dates pass and a
 * localized message otherwise. It relies on IsAccountingOfficeMode and on private lookups that go
 * through RunScalar, so they can run on a caller's open connection and transaction.
 * GenerateHistoricalSeries inserts the missing January-to-December years inside one transaction,
 * then invalidates the fiscal-year context cache and writes an audit entry. ReadMetadata and the
 * pre-closing checks classify a year as standard, pre-closing trial balance or extended
 * incorporation, and the caption and disclosure builders turn that metadata into display text;
 * this line also gives the class a second global name.
 */
global using MelroliaFiscalYearPolicyService = RalveDor.AppClasses.FiscalYears.DaqiqFiscalYearPolicyService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.FiscalYears
{
    public static class DaqiqFiscalYearPolicyService
    {
        /// <summary>
        /// Origin kind values stored in a year's origin column or inferred by ReadMetadata; every
        /// comparison against them ignores case.
        /// </summary>
        public const string OriginStandard = "Standard";
        public const string OriginPreClosingTrialBalance = "PreClosingTrialBalance";
        public const string OriginExtendedIncorporation = "ExtendedIncorporation";
        public const string OriginHistoricalSeries = "HistoricalSeries";
        /// <summary>
        /// SourceDocType value that tags a pre-closing trial balance journal; it is bound as a
        /// parameter in each journal count query below.
        /// </summary>
        public const string PriorYearPreClosingSourceDocType = "PRIOR_YEAR_PRECLOSING_TB";
        public const string TreePeriodSummarySourceDocType = "TREE_PERIOD_SUMMARY";

        /// <summary>
        /// Explicit keys win only when at least one is non-blank: the result is whether any of them
        /// equals AccountingOffice after trimming and ignoring case, so {" accountingoffice "}
        /// gives true. A list holding only blanks, such as {"", " "}, falls through to the database
        /// checks.
        /// </summary>
        public static bool IsAccountingOfficeMode(IEnumerable<string> explicitActivityKeys = null)
        {
            if (explicitActivityKeys != null)
            {
                List<string> keys = explicitActivityKeys.Where(static item => !string.IsNullOrWhiteSpace(item)).ToList();
                if (keys.Count > 0)
                    return keys.Any(static key => string.Equals(key.Trim(), DaqiqBusinessType.AccountingOffice.ToString(), StringComparison.OrdinalIgnoreCase));
            }
            // No settings can be read without an applied database, so the mode is treated as off.
            if (!DatabaseAccess.IsDatabaseApplied)
                return false;
            // Three sources are tried in order (selected business type, activity flag setting,
            // primary business type setting) and the first match returns true; any exception while
            // reading them yields false.
            try
            {
                if (DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.AccountingOffice))
                    return true;
                if (DaqiqSettingsService.GetBool(DaqiqSettingKeys.ActivityAccountingOffice, fallback: false))
                    return true;
                string primary = DaqiqSettingsService.GetString(DaqiqSettingKeys.ArchitectureBusinessType, string.Empty) ?? string.Empty;
                return string.Equals(primary.Trim(), DaqiqBusinessType.AccountingOffice.ToString(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the period is acceptable, or a message describing the first rule
        /// broken. Checks run in order: date sanity, the comparative-creation bypass,
        /// extended-period rules, then standard-year rules measured against today's calendar year.
        /// txCon and tx let the lookups see rows the caller has not yet committed.
        /// </summary>
        public static string ValidateFiscalYearGovernance(
            DatabaseAccess db,
            int fiscalYearId,
            DateTime startDate,
            DateTime endDate,
            bool isExtendedIncorporationRequest = false,
            DateTime? incorporationDate = null,
            IEnumerable<string> explicitActivityKeys = null,
            bool allowSystemClosedComparativeCreation = false,
            MySqlConnection txCon = null,
            MySqlTransaction tx = null)
        {
            // Time parts are dropped so that only calendar days are compared.
            DateTime start = startDate.Date;
            DateTime end = endDate.Date;
            if (end <= start)
                return AppClasses.Il8n.QuField("تاريخ النهاية يجب أن يكون بعد تاريخ البداية.");
            // Accepted range: the start year is 1950 or later, and the end year is at most five
            // years past today's year.
            if (start.Year < 1950 || end.Year > DateTime.Today.Year + 5)
                return AppClasses.Il8n.QuField("تواريخ السنة المالية خارج النطاق الزمني المتوقع للنظام.");

            // Comparative creation by the system is checked for date sanity only; every later rule
            // is skipped.
            if (allowSystemClosedComparativeCreation)
                return null;

            bool accountingOffice = IsAccountingOfficeMode(explicitActivityKeys);
            // Inclusive day count: 2024-01-01 to 2024-12-31 gives 366, so a leap year still counts
            // as standard and only longer spans, or explicitly flagged requests, take the extended
            // path.
            int dayCount = (end - start).Days + 1;
            bool isExtendedRequest = dayCount > 366 || isExtendedIncorporationRequest;
            if (isExtendedRequest)
            {
                // Hard cap on extended length, checked before any database lookup.
                if (dayCount > 555)
                    return AppClasses.Il8n.QuField("بطاقة الشركة لا تغطي فترة زائدة عن السنة؛ لا يمكن تصديق طول الفترة.");
                if (HasExistingStandardCalendarYearInStart(db, fiscalYearId, start, txCon, tx))
                    return AppClasses.Il8n.QuField("توجد سنة مالية قياسية في تاريخ البداية نفسه؛ لا يجوز فترة ممتدة تداخلية.");
                // An extended period must end on 31 December of the year after it starts. For
                // example, 2024-10-01 to 2025-12-31 (457 days) passes, but an end of 2025-11-30 is
                // rejected.
                if (end.Year != start.Year + 1 || end.Month != 12 || end.Day != 31)
                    return AppClasses.Il8n.QuField($"الفترة الموسعة يجب أن تنتهي في 31-12 من السنة التالية لسنة البداية ({start.Year} – {start.Year + 1}) (مبدأ التصديق).");
                // Earliest start month is July for accounting offices and October otherwise. With
                // the fixed end date this bounds the length: 2024-07-01 to 2025-12-31 is 549 days,
                // and 2024-10-01 to 2025-12-31 is 457 days.
                int minMonth = accountingOffice ? 7 : 10;
                if (start.Month < minMonth)
                    return accountingOffice
                        ? AppClasses.Il8n.QuField("الفترة الموسعة (مكتب محاسبة) يجب أن تبدأ في 7/1 أو بعده.")
                        : AppClasses.Il8n.QuField("الفترة الموسعة للتأسيس يجب أن تبدأ في 10/1 أو بعده.");
                if (!accountingOffice)
                {
                    // Saving an existing year with unchanged dates skips the window check.
                    // Otherwise the span must be (last year, this year) or (this year, next year):
                    // when today is in 2025, 2024–2025 and 2025–2026 pass but 2023–2024 is
                    // rejected.
                    if (!(fiscalYearId > 0 && db != null && TryGetFiscalYearDates(db, fiscalYearId, txCon, tx, out DateTime existingStart, out DateTime existingEnd)
                          && start.Date == existingStart.Date && end.Date == existingEnd.Date))
                    {
                        int calendarCurrent = DateTime.Today.Year;
                        bool secondNonStandard =
                            start.Year == calendarCurrent - 1 && end.Year == calendarCurrent
                            || start.Year == calendarCurrent && end.Year == calendarCurrent + 1;
                        if (!secondNonStandard)
                            return AppClasses.Il8n.QuField($"يُسمح في هذا الإصدار بفترة ممتدة واحدة حول سنة {calendarCurrent - 1}/{calendarCurrent} فقط، "
                                                           + AppClasses.Il8n.QuField("أو مراجعةً مقارنة لسنة مالية قياسية وفق المادة 22؛ فترة أقل من سنة غير مسموحة."));
                    }
                }
                // The incorporation date is optional; when it is given, it must fall inside
                // start..end inclusive.
                if (incorporationDate.HasValue && (incorporationDate.Value.Date < start || incorporationDate.Value.Date > end))
                    return AppClasses.Il8n.QuField("تاريخ التأسيس يجب أن يقع داخل الفترة الممتدة.");
                return null;
            }

            // Accounting offices are exempt from the calendar-window rules for standard-length
            // periods.
            if (accountingOffice)
                return null;

            int calendarYear = DateTime.Today.Year;
            // An existing year whose dates are unchanged is accepted even if it now lies outside
            // the window, so older years can still be saved again.
            if (fiscalYearId > 0 && db != null && TryGetFiscalYearDates(db, fiscalYearId, txCon, tx, out DateTime storedStart, out DateTime storedEnd)
                && start.Date == storedStart.Date && end.Date == storedEnd.Date)
            {
                return null;
            }

            // Standard path: neither date may fall before the current calendar year. When today is
            // in 2025, a period starting 2024-07-01 is rejected even though it ends in 2025.
            if (start.Year < calendarYear || end.Year < calendarYear)
                return AppClasses.Il8n.QuField($"لا يمكن إنشاء سنة مالية قبل التقويم الحالي ({calendarYear}) إلا بواسطة «{DaqiqPeriodOpeningBalanceService.HistoricalSeriesButtonLabel}».") + Environment.NewLine
                       + AppClasses.Il8n.QuField("يمكن للمستخدم إنشاء سنة لاحقة واحدة فقط.") + Environment.NewLine
                       + AppClasses.Il8n.QuField("يمكن استخدام الأرصدة المرحّلة في التقويم المطلوب بدون فتح سنة مالية سابقة.");
            // At most one year beyond the current calendar year is allowed.
            if (start.Year > calendarYear + 1 || end.Year > calendarYear + 1)
                return AppClasses.Il8n.QuField($"لا يمكن حالياً عبر المسار العادي فتح سنة أبعد من السنة التالية لـ {calendarYear}.");
            // Opening next year requires an active current-year record, found by a query that
            // receives this year's id and the current calendar year.
            if (start.Year == calendarYear + 1 && !TryResolveActiveFiscalYearId(db, fiscalYearId, calendarYear, txCon, tx))
                return AppClasses.Il8n.QuField($"يجب فتح سنة مالية الحالية ({calendarYear}) إما يدوياً أو بزر «{DaqiqPeriodOpeningBalanceService.HistoricalSeriesButtonLabel}» قبل فتح {calendarYear + 1}.");
            return null;
        }

        /// <summary>
        /// Available only in accounting-office mode. Creates one 1 January–31 December year for
        /// each calendar year in the range, skipping years that the overlap query already finds.
        /// Every insert runs inside a single db.InTransaction call. A null db throws
        /// ArgumentNullException, and mode, range or currency problems throw
        /// InvalidOperationException marked as user-facing.
        /// </summary>
        public static HistoricalSeriesResult GenerateHistoricalSeries(DatabaseAccess db, int fromYear, int toYear, int userId, IEnumerable<string> explicitActivityKeys = null)
        {
            if (db == null)
                throw new ArgumentNullException(nameof(db));
            if (!IsAccountingOfficeMode(explicitActivityKeys))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(AppClasses.Il8n.QuField($"«{DaqiqPeriodOpeningBalanceService.HistoricalSeriesButtonLabel}» متاح في مكاتب المحاسبة فقط.")));
            int maxYear = DateTime.Today.Year + 1;
            // Allowed range: fromYear is 1980 or later, toYear is at most next year, and fromYear
            // does not exceed toYear. When today is in 2025, 2023..2026 passes and 2023..2027 is
            // rejected.
            if (fromYear < 1980 || toYear > maxYear || fromYear > toYear)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(AppClasses.Il8n.QuField($"نطاق السنوات غير مسموح؛ الحد الأعلى {maxYear}.") + $" {AppClasses.Il8n.QuField("يُسمح بفتح سنة قديمة أو سنوات قديمة (مثال: 2024 ثم 2023).")}"));

            // The base currency is resolved before the transaction starts; a value of zero or less
            // means it is not configured, and nothing is written.
            int baseCurId = new MultiCurrencyDbCompat(db).ResolveBaseCurrencyId();
            if (baseCurId <= 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(AppClasses.Il8n.QuField("العملة الأساسية غير مضبوطة.")));

            // The schema probe picks the insert statement; without the extended metadata columns,
            // no origin kind parameter is bound.
            bool hasOriginCol = DaqiqSchemaContract.HasFiscalYearExtendedMetadataColumns(db);
            var result = new HistoricalSeriesResult();
            db.InTransaction((con, tx) =>
            {
                for (int y = fromYear; y <= toYear; y++)
                {
                    DateTime yStart = new DateTime(y, 1, 1);
                    DateTime yEnd = new DateTime(y, 12, 31);
                    // The year name is "YR" followed by the invariant year digits, for example
                    // YR2023.
                    string code = "YR" + y.ToString(CultureInfo.InvariantCulture);
                    object existing;
                    using (var find = new MySqlCommand(FiscalYearSchemaContract.SelectByCalendarOverlapSql, con, tx))
                    {
                        find.Parameters.AddWithValue(AppConstants.Db.StartDate, yStart);
                        find.Parameters.AddWithValue(AppConstants.Db.EndDate, yEnd);
                        existing = find.ExecuteScalar();
                    }
                    // Any year the overlap query returns counts as already present. Because years
                    // are visited in ascending order, FirstCreatedOrExistingId ends up holding the
                    // id of the lowest year in the range, whether that year was created or already
                    // existed.
                    if (existing != null && existing != DBNull.Value)
                    {
                        int existingId = Convert.ToInt32(existing);
                        if (result.FirstCreatedOrExistingId <= 0)
                            result.FirstCreatedOrExistingId = existingId;
                        result.SkippedExistingYears.Add(y.ToString(CultureInfo.InvariantCulture));
                        continue;
                    }
                    using (MySqlCommand cmd = new MySqlCommand(hasOriginCol ? FiscalYearSchemaContract.InsertHistoricalSeriesWithOriginSql : FiscalYearSchemaContract.InsertStandardWithoutBaseCurrencySql, con, tx))
                    {
                        cmd.Parameters.AddWithValue(AppConstants.Db.Name, code);
                        cmd.Parameters.AddWithValue(AppConstants.Db.StartDate, yStart);
                        cmd.Parameters.AddWithValue(AppConstants.Db.EndDate, yEnd);
                        if (hasOriginCol)
                            cmd.Parameters.AddWithValue(AppConstants.Db.OriginKind, OriginHistoricalSeries);
                        // The creator column receives the admin user constant rather than userId;
                        // userId is used only for the audit entry.
                        cmd.Parameters.AddWithValue(AppConstants.Db.CreatedBy, DaqiqFiscalYearFilters.AdminUserId);
                        cmd.Parameters.AddWithValue(AppConstants.Db.BaseCurrencyId, baseCurId);
                        // The insert statement returns the new row's id through ExecuteScalar.
                        int newId = Convert.ToInt32(cmd.ExecuteScalar());
                        if (result.FirstCreatedOrExistingId <= 0)
                            result.FirstCreatedOrExistingId = newId;
                        result.CreatedYears.Add(y.ToString(CultureInfo.InvariantCulture));
                    }
                }
            });
            // The cache is invalidated after the transaction call even when every year was
            // skipped, so later readers see the current rows.
            DaqiqFiscalYearContext.InvalidateCache();
            if (result.CreatedYears.Count > 0)
            {
                // An audit entry is written only when at least one year was created, with the
                // range as its key (for example "2022-2024"). A logging failure is swallowed and
                // does not change the returned result.
                try
                {
                    new AuditTrailService().Log(
                        DaqiqAuditActions.HistoricalOpen,
                        AppConstants.Db.FiscalYearsTable,
                        fromYear.ToString(CultureInfo.InvariantCulture) + "-" + toYear.ToString(CultureInfo.InvariantCulture),
                        AppClasses.Il8n.QuField("فتح سنوات مالية تاريخية: ") + string.Join(AppClasses.Il8n.Char_Comma(), result.CreatedYears) + AppClasses.Il8n.QuField("."),
                        userId,
                        result.FirstCreatedOrExistingId);
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null for a null db, a non-positive id or a missing row. The presence of the
        /// finalized and origin columns is passed to SelectMetadataByIdSql, and the row is then
        /// read by the same column names in either case.
        /// </summary>
        public static FiscalYearMetadata ReadMetadata(DatabaseAccess db, int fiscalYearId)
        {
            if (db == null || fiscalYearId <= 0)
                return null;
            bool hasOriginCols = DaqiqSchemaContract.HasFiscalYearExtendedMetadataColumns(db);
            bool hasFinalizedCol = DaqiqSchemaContract.ColumnExistsSafe(db, AppConstants.Db.FiscalYearsTable, AppConstants.Db.IsFinalized);
            string sql = FiscalYearSchemaContract.SelectMetadataByIdSql(hasFinalizedCol, hasOriginCols);
            DataTable dt = new DataTable();
            db.GetData(
                sql,
                new[] { new MySqlParameter(AppConstants.Db.Id, MySqlDbType.Int32) { Value = fiscalYearId } },
                dt);
            if (dt.Rows.Count == 0)
                return null;
            DataRow row = dt.Rows[0];
            var meta = new FiscalYearMetadata
            {
                FiscalYearID = Convert.ToInt32(row[AppConstants.Db.FiscalYearId]),
                Name = Convert.ToString(row[AppConstants.Db.Name]) ?? string.Empty,
                StartDate = Convert.ToDateTime(row[AppConstants.Db.StartDate]).Date,
                EndDate = Convert.ToDateTime(row[AppConstants.Db.EndDate]).Date,
                IsClosed = Convert.ToInt32(row[AppConstants.Db.IsClosed]) != 0,
                IsFinalized = Convert.ToInt32(row[AppConstants.Db.IsFinalized]) != 0,
                OriginKind = Convert.ToString(row[AppConstants.Db.OriginKind]) ?? OriginStandard,
                IncorporationDate = row[AppConstants.Db.IncorporationDate] != DBNull.Value ? Convert.ToDateTime(row[AppConstants.Db.IncorporationDate]).Date : null,
                IncorporationDocRef = Convert.ToString(row[AppConstants.Db.IncorporationDocRef]) ?? string.Empty,
                SourceOpeningBatchRef = Convert.ToString(row[AppConstants.Db.SourceOpeningBatchRef]) ?? string.Empty
            };
            // A year stored as Standard is reclassified when it is read. A posted manual
            // pre-closing trial balance journal with no operational entries makes it
            // PreClosingTrialBalance; otherwise a length above 366 days makes it
            // ExtendedIncorporation.
            if (string.Equals(meta.OriginKind, OriginStandard, StringComparison.OrdinalIgnoreCase))
            {
                if (HasManualPreClosingTrialBalanceJournal(db, fiscalYearId))
                    meta.OriginKind = OriginPreClosingTrialBalance;
                else if (meta.TotalDays > 366)
                    meta.OriginKind = OriginExtendedIncorporation;
            }
            return meta;
        }

        /// <summary>أي قيد مرحّل بـ SourceDocType = PRIOR_YEAR_PRECLOSING_TB (قديم وجديد معاً).</summary>
        public static bool HasActivePreClosingTbJournal(DatabaseAccess db, int fiscalYearId, MySqlTransaction tx = null)
        {
            // Counts posted journals for the year. When the SourceDocType column is missing, the
            // query is built against RefNo and only the year id is bound. The posted-entries
            // filter is passed to the builder twice, and a transaction makes the count run on that
            // transaction's connection.
            if (db == null || fiscalYearId <= 0)
                return false;
            bool hasSource = DaqiqSchemaContract.ColumnExistsSafe(db, AppConstants.Db.JournalEntriesTable, AppConstants.Db.SourceDocType);
            string sdExpr = hasSource ? AppConstants.Db.SourceDocType : AppConstants.Db.RefNo;
            string sql = AppConstants.JournalEntriesSql.CountHasActivePreClosingTbJournal(sdExpr, PostedEntriesSqlFilter.Clause(), PostedEntriesSqlFilter.Clause());
            var parameters = hasSource
                ? new[]
                {
                    new MySqlParameter(AppConstants.Db.FiscalYearId, MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter(AppConstants.Db.SourceDocType, MySqlDbType.VarChar) { Value = PriorYearPreClosingSourceDocType }
                }
                : new[]
                {
                    new MySqlParameter(AppConstants.Db.FiscalYearId, MySqlDbType.Int32) { Value = fiscalYearId }
                };
            object scalar = RunScalar(db, sql, parameters, tx?.Connection, tx);
            return scalar != null && scalar != DBNull.Value && Convert.ToInt32(scalar) > 0;
        }

        /// <summary>
        /// When the origin column says PreClosingTrialBalance, the year counts as a summary year
        /// only while it has no operational entries beyond the trial balance. In every other case,
        /// including a different stored origin, the manual journal check decides.
        /// </summary>
        public static bool IsSummaryPreClosingYear(DatabaseAccess db, int fiscalYearId, MySqlTransaction tx = null)
        {
            if (db == null || fiscalYearId <= 0)
                return false;
            if (DaqiqSchemaContract.ColumnExistsSafe(db, AppConstants.Db.FiscalYearsTable, AppConstants.Db.OriginKind))
            {
                object origin = RunScalar(
                    db,
                    AppConstants.FiscalYearSql.SelectOriginKindById(),
                    new[] { new MySqlParameter(AppConstants.Db.Id, MySqlDbType.Int32) { Value = fiscalYearId } },
                    tx?.Connection,
                    tx);
                if (string.Equals(origin == null || origin == DBNull.Value ? string.Empty : Convert.ToString(origin), OriginPreClosingTrialBalance, StringComparison.OrdinalIgnoreCase))
                    return !HasOperationalEntriesBeyondSummaryTb(db, fiscalYearId, tx);
            }
            return HasManualPreClosingTrialBalanceJournal(db, fiscalYearId, tx);
        }

        /// <summary>
        /// Returns false when the SourceDocType column is missing or no posted manual pre-closing
        /// journal exists for the year.
        /// </summary>
        private static bool HasManualPreClosingTrialBalanceJournal(DatabaseAccess db, int fiscalYearId, MySqlTransaction tx = null)
        {
            if (!DaqiqSchemaContract.ColumnExistsSafe(db, AppConstants.Db.JournalEntriesTable, AppConstants.Db.SourceDocType))
                return false;
            string sql = AppConstants.JournalEntriesSql.CountManualPreClosingTrialBalance(PostedEntriesSqlFilter.Clause());
            object scalar = RunScalar(
                db,
                sql,
                new[]
                {
                    new MySqlParameter(AppConstants.Db.FiscalYearId, MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter(AppConstants.Db.SourceDocType, MySqlDbType.VarChar) { Value = PriorYearPreClosingSourceDocType }
                },
                tx?.Connection,
                tx);
            if (scalar == null || scalar == DBNull.Value || Convert.ToInt32(scalar) <= 0)
                return false;
            // Comparative-only year: has Manual TB but no operational entries → still pre-closing summary.
            return !HasOperationalEntriesBeyondSummaryTb(db, fiscalYearId, tx);
        }

        /// <summary>
        /// The year name is filled whenever the row exists, even when the result is false. True
        /// only for an open year with no manual trial balance, at least one pre-closing entry and
        /// at least one bridge to a closed previous year, all read from the counts in the
        /// governance row.
        /// </summary>
        public static bool IsPreSystemManualComparativeYear(DatabaseAccess db, int fiscalYearId, out string fiscalYearName)
        {
            fiscalYearName = string.Empty;
            if (db == null || fiscalYearId <= 0)
                return false;

            var dt = new DataTable();
            // This query always runs through db.GetData, outside any caller transaction.
            db.GetData(AppConstants.FiscalYearSql.SelectComparativeGovernanceRowById(), new[] { new MySqlParameter(AppConstants.Db.FiscalYearId, MySqlDbType.Int32) { Value = fiscalYearId } }, dt);
            if (dt.Rows.Count == 0)
                return false;

            DataRow r = dt.Rows[0];
            fiscalYearName = Convert.ToString(r[AppConstants.Db.Name]) ?? string.Empty;
            bool closed = Convert.ToInt32(r[AppConstants.Db.IsClosed]) != 0;
            long manualTb = Convert.ToInt64(r[AppConstants.Db.ManualTbCount]);
            long preClosing = Convert.ToInt64(r[AppConstants.Db.PreClosingCount]);
            long prevClosedBridge = Convert.ToInt64(r[AppConstants.Db.PrevClosedBridgeCount]);

            return !closed && manualTb == 0L && preClosing > 0L && prevClosedBridge > 0L;
        }

        /// <summary>
        /// Counts posted entries in the year other than those tagged with the prior-year
        /// pre-closing type; any positive count means real activity exists.
        /// </summary>
        public static bool HasOperationalEntriesBeyondSummaryTb(DatabaseAccess db, int fiscalYearId, MySqlTransaction tx = null)
        {
            object opsScalar = RunScalar(db, AppConstants.FiscalYearSql.CountOperationalEntriesBeyondPreClosingSql(PostedEntriesSqlFilter.Clause()), new[]
            {
                new MySqlParameter(AppConstants.Db.FiscalYearId, MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(AppConstants.Db.SourceDocType, MySqlDbType.VarChar) { Value = PriorYearPreClosingSourceDocType }
            }, tx?.Connection, tx);
            return opsScalar != null && opsScalar != DBNull.Value && Convert.ToInt32(opsScalar) > 0;
        }
        /// <summary>
        /// Counts year rows covering the start date, passing this year's id alongside it; a
        /// positive count blocks an extended period from starting on that date.
        /// </summary>
        private static bool HasExistingStandardCalendarYearInStart(DatabaseAccess db, int fiscalYearId, DateTime overlapStart, MySqlConnection con, MySqlTransaction tx)
        {
            var p = new[]
            {
                new MySqlParameter(AppConstants.Db.Id, MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(AppConstants.Db.StartDate, MySqlDbType.Date) { Value = overlapStart.Date }
            };
            object scalar = RunScalar(db, FiscalYearSchemaContract.CountOtherInstancesCoveringDateSql, p, con, tx);
            return scalar != null && scalar != DBNull.Value && Convert.ToInt32(scalar) > 0;
        }
        /// <summary>
        /// Sends the year id and the active calendar year to the existence query; a positive scalar
        /// means an active year was found.
        /// </summary>
        private static bool TryResolveActiveFiscalYearId(DatabaseAccess db, int currentYearId, int activeYear, MySqlConnection con, MySqlTransaction tx)
        {
            var p = new[]
            {
                new MySqlParameter(AppConstants.Db.Id, MySqlDbType.Int32) { Value = currentYearId },
                new MySqlParameter(AppConstants.Db.ActiveYear, MySqlDbType.Int32) { Value = activeYear }
            };
            object scalar = RunScalar(db, AppConstants.PreOpeningSql.ExistsActiveYearExceptFy, p, con, tx);
            return scalar != null && scalar != DBNull.Value && Convert.ToInt32(scalar) > 0;
        }
        /// <summary>
        /// The out dates stay at default whenever false is returned, which happens when there is no
        /// row or when either date is null.
        /// </summary>
        private static bool TryGetFiscalYearDates(DatabaseAccess db, int fiscalYearId, MySqlConnection con, MySqlTransaction tx, out DateTime startDate, out DateTime endDate)
        {
            startDate = default(DateTime);
            endDate = default(DateTime);
            if (fiscalYearId <= 0 || db == null)
                return false;
            var p = new[] { new MySqlParameter(AppConstants.Db.Id, MySqlDbType.Int32) { Value = fiscalYearId } };
            DataTable dt;
            // With a caller connection, the dates are read through a reader inside the caller's
            // transaction; otherwise db.GetData opens its own access.
            if (con != null)
            {
                using (var cmd = new MySqlCommand(AppConstants.PreOpeningSql.SelectDatesById(), con, tx))
                {
                    cmd.Parameters.AddRange(p);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        if (!r.Read() || r.IsDBNull(0) || r.IsDBNull(1))
                            return false;
                        startDate = Convert.ToDateTime(r.GetValue(0)).Date;
                        endDate = Convert.ToDateTime(r.GetValue(1)).Date;
                        return true;
                    }
                }
            }
            dt = new DataTable();
            db.GetData(AppConstants.PreOpeningSql.SelectDatesById(), p, dt);
            if (dt.Rows.Count == 0 || dt.Rows[0][AppConstants.Db.StartDate] == DBNull.Value || dt.Rows[0][AppConstants.Db.EndDate] == DBNull.Value)
                return false;
            startDate = Convert.ToDateTime(dt.Rows[0][AppConstants.Db.StartDate]).Date;
            endDate = Convert.ToDateTime(dt.Rows[0][AppConstants.Db.EndDate]).Date;
            return true;
        }
        /// <summary>
        /// With a connection, the command runs on it under tx, which may be null; otherwise
        /// db.ExecuteScalar is used. Callers pass tx?.Connection, so a null transaction always
        /// selects the db path.
        /// </summary>
        private static object RunScalar(DatabaseAccess db, string sql, MySqlParameter[] parameters, MySqlConnection con, MySqlTransaction tx)
        {
            if (con != null)
            {
                using (var cmd = new MySqlCommand(sql, con, tx))
                {
                    if (parameters != null && parameters.Length > 0)
                        cmd.Parameters.AddRange(parameters);
                    return cmd.ExecuteScalar();
                }
            }
            return db.ExecuteScalar(sql, parameters);
        }
        /// <summary>
        /// Snapshot of one fiscal year row, filled by ReadMetadata and read by the caption and
        /// disclosure builders.
        /// </summary>
        public sealed class FiscalYearMetadata
        {
            public int FiscalYearID { get; set; }
            public string Name { get; set; } = string.Empty;
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public bool IsClosed { get; set; }
            public bool IsFinalized { get; set; }
            public string OriginKind { get; set; } = OriginStandard;
            public DateTime? IncorporationDate { get; set; }
            public string IncorporationDocRef { get; set; } = string.Empty;
            public string SourceOpeningBatchRef { get; set; } = string.Empty;
            /// <summary>
            /// Inclusive day count, or 0 when the end comes before the start. For example,
            /// 2025-01-01 to 2025-12-31 gives 365.
            /// </summary>
            public int TotalDays
            {
                get
                {
                    if (EndDate.Date < StartDate.Date)
                        return 0;
                    return (EndDate.Date - StartDate.Date).Days + 1;
                }
            }
            /// <summary>
            /// A year is extended when it is tagged so or when it runs longer than 366 days,
            /// whatever its tag.
            /// </summary>
            public bool IsExtendedPeriod => string.Equals(OriginKind, OriginExtendedIncorporation, StringComparison.OrdinalIgnoreCase) || TotalDays > 366;
            /// <summary>
            /// Spans of 360–366 days are neither short nor extended; for example, 2024-01-05 to
            /// 2024-12-31 is 362 days and counts as standard.
            /// </summary>
            public bool IsShortPeriod => TotalDays > 0 && TotalDays < 360;
            public bool IsNonStandardLength => IsExtendedPeriod || IsShortPeriod;
            public bool IsSummaryPreClosingTrialBalance => string.Equals(OriginKind, OriginPreClosingTrialBalance, StringComparison.OrdinalIgnoreCase);
        }
        public sealed class HistoricalSeriesResult
        {
            /// <summary>
            /// Years are stored as invariant-culture strings, such as "2023", in ascending order.
            /// </summary>
            public List<string> CreatedYears { get; } = new List<string>();
            public List<string> SkippedExistingYears { get; } = new List<string>();
            public int FirstCreatedOrExistingId { get; set; }
        }

        /// <summary>نص موحّد لعرض الفترة في الواجهات والسجلات القابلة للفحص.</summary>
        public static string BuildOfficialPeriodCaption(DateTime fiscalYearStart, DateTime? fiscalYearEnd, DateTime asOfDate, DateTime? incorporationDate = null, string originKind = null)
        {
            // When the as-of date equals the year's end, a balance-sheet caption is built:
            // extended, short or plain, in that order of precedence. Any other as-of date,
            // including a missing end date, gets the income statement caption running from start
            // to as-of.
            DateTime start = fiscalYearStart.Date;
            DateTime asOf = asOfDate.Date;
            if (fiscalYearEnd.HasValue && asOf == fiscalYearEnd.Value.Date)
            {
                // Example: start 2024-10-01 with end and as-of both 2025-12-31 gives 457 days, so
                // the caption is extended and begins at the incorporation date when one is given,
                // otherwise at the start.
                int dayCount = (fiscalYearEnd.Value.Date - start).Days + 1;
                bool ext = dayCount > 366 || string.Equals(originKind, OriginExtendedIncorporation, StringComparison.OrdinalIgnoreCase);
                bool shortPeriod = dayCount > 0 && dayCount < 360;
                if (ext)
                {
                    DateTime inc = incorporationDate.HasValue ? incorporationDate.Value.Date : start;
                    return $"{AppClasses.Il8n.QuField("فترة ممتدة (تأسيس):")} {DaqiqFormats.FormatDate(inc)} – {DaqiqFormats.FormatDate(asOf)}{AppClasses.Il8n.QuField(".")}";
                }
                if (shortPeriod)
                    return $"{AppClasses.Il8n.QuField("فترة قصيرة (ميزانية نهائية):")} {DaqiqFormats.FormatDate(start)} – {DaqiqFormats.FormatDate(asOf)}";

                return AppClasses.Il8n.QuField($"ميزانية مركز مالي في تاريخ: {DaqiqFormats.FormatDate(asOf)}");
            }
            return $"{AppClasses.Il8n.QuField("قائمة دخل شاملة من:")} {DaqiqFormats.FormatDate(start)} {AppClasses.Il8n.QuField("إلى:")} {DaqiqFormats.FormatDate(asOf)}";
        }

        /// <summary>تشخيص عند اختلاف طول الفترة الممتدة عن المقارنة.</summary>
        public static string BuildIas136PeriodComparisonDisclosure(
            FiscalYearMetadata currentMeta,
            FiscalYearMetadata previousMeta)
        {
            // An extended current period always describes itself and ignores the previous year.
            // Otherwise, text is produced only when a previous year is given and the two lengths
            // differ by more than seven days; every other case returns null.
            if (currentMeta == null)
                return null;
            if (currentMeta.IsExtendedPeriod)
            {
                DateTime periodStart = currentMeta.IncorporationDate ?? currentMeta.StartDate;
                string docRef = string.IsNullOrWhiteSpace(currentMeta.IncorporationDocRef)
                    ? string.Empty
                    : $"{AppClasses.Il8n.QuField("وثيقة التأسيس:")} {currentMeta.IncorporationDocRef.Trim()}{AppClasses.Il8n.QuField(".")}";
                // Months are the days divided by the average month of 30.4375 days, rounded, with
                // a floor of 13. So 457 days gives 15.01, which becomes 15, and 380 days gives
                // 12.48, which becomes 12 and is then raised to 13.
                int approxMonths = Math.Max(13, (int)Math.Round(currentMeta.TotalDays / 30.4375));
                return string.Format(
                    AppClasses.Il8n.QuField("الميزانية ونتائج الأعمال تغطي فترة من {0} إلى {1} ({2} يوماً ≈ {3} شهراً) بسبب اعتماد تاريخ التأسيس في السجل التجاري، لذا قد لا تكون قابلة للمقارنة مباشرة مع السنة المالية المعتادة. {4}"),
                    DaqiqFormats.FormatDate(periodStart),
                    DaqiqFormats.FormatDate(currentMeta.EndDate),
                    currentMeta.TotalDays,
                    approxMonths,
                    docRef);
            }
            if (previousMeta != null)
            {
                int dayDiff = Math.Abs(currentMeta.TotalDays - previousMeta.TotalDays);
                // Seven-day tolerance: 365 against 366 produces no text, while 365 against 300
                // differs by 65 and does.
                if (dayDiff > 7)
                {
                    // Any previous year that is not extended, including a short one, gets the
                    // standard-year label.
                    string prevKind = previousMeta.IsExtendedPeriod
                        ? AppClasses.Il8n.QuField("فترة تأسسية ممتدة (> 12 شهراً)")
                        : AppClasses.Il8n.QuField("سنة مالية قياسية");
                    return string.Format(
                        AppClasses.Il8n.QuField("المقارنة تجمع بين فترتين غير متطابقتي الطول: {0} – {1} ({2} يوماً) مقابل {3} – {4} ({5} يوماً)، و{6}. لذا قد لا يكون تفسير التغيّرات قابلاً للمقارنة المباشرة (IAS 1.38، IAS 8.7)."),
                        DaqiqFormats.FormatDate(currentMeta.StartDate),
                        DaqiqFormats.FormatDate(currentMeta.EndDate),
                        currentMeta.TotalDays,
                        DaqiqFormats.FormatDate(previousMeta.StartDate),
                        DaqiqFormats.FormatDate(previousMeta.EndDate),
                        previousMeta.TotalDays,
                        prevKind);
                }
            }
            return null;
        }
    }
}
