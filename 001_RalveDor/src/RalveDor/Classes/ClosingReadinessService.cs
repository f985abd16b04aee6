/*
 * Decides whether a fiscal year can be closed by running a fixed series of read-only checks over
 * the ledger, asset register, inventory and chart settings. Each check appends ReadinessItem
 * entries to one shared ReadinessResult, and marks each item as blocking, warning-only, or
 * unevaluated. Build runs the checks in order. Each check catches its own exceptions and passes
 * them to RecordFailure, so one failing query does not stop the others. ReportFailedChecks then
 * turns the collected failures into one logged, blocking, unevaluated item. The failure lists are
 * instance fields cleared at the start and end of Build, so one instance must not run two Build
 * calls at the same time.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Assets;
using RalveDor.Models;
using Localization2;

namespace RalveDor.Classes
{
    /// <summary>
    /// فحص جاهزية إغلاق السنة المالية: ما الذي يُقفِل السنة، وما الذي يكتفي بالتنبيه.
    ///
    /// تشخيص وليس تنفيذًا: لا يعدّل ولا ينشئ أي شيء، يكتفي بالبناء من البيانات القائمة.
    /// </summary>
    public sealed class ClosingReadinessService
    {
        /// <summary>
        /// Used by every query in the class; the constructor falls back to a fresh DatabaseAccess
        /// when none is supplied.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>حدٌّ أعلى لأسماء الأصول المعروضة في فحص الأصول.</summary>
        private const int MaxListedAssets = 15;

        /// <summary>حدٌّ أعلى للأشهر المستحقة المعروضة — فوقها يُعرض العدد المتبقي.</summary>
        private const int MaxListedMonths = 8;

        /// <summary>
        /// فحوصٌ تعذَّر تنفيذها في هذه الدورة؛ تُعرض في نهايتها بندًا حاجبًا غير مُقيَّم.
        /// </summary>
        private readonly List<string> _failedChecks = new List<string>();
        /// <summary>
        /// Holds the exceptions behind _failedChecks but is not paired with it one-to-one. Several
        /// failures may share a check name, and a name can be recorded with a null exception.
        /// ReportFailedChecks drops the nulls before logging.
        /// </summary>
        private readonly List<Exception> _checkFailures = new List<Exception>();

        /// <summary>
        /// Eight check names that IsUas2026Chart records as unevaluated when the chart standard
        /// cannot be read. When that happens, none of the standard-specific checks runs.
        /// </summary>
        private static readonly string[] Uas2026CheckNames = new string[]
        {
            UiStrings.bLd(), UiStrings.bLE(), UiStrings.bKm(), UiStrings.bKP(),
            UiStrings.bKq(), UiStrings.bKw(), UiStrings.bkJ(), UiStrings.bLe()
        };

        /// <summary>
        /// One finding shown to the user. Its blocking and unevaluated flags decide which of the
        /// ReadinessResult explanations lists it.
        /// </summary>
        public sealed class ReadinessItem
        {
            /// <summary>
            /// A blocking item stops the close. A non-blocking item is a warning that
            /// ReadinessResult.Explain lists but that does not stop the close.
            /// </summary>
            public bool IsBlocking;
            /// <summary>
            /// Set only for the single item ReadinessFailedChecks-style reporting adds when checks
            /// could not run. Such items are also blocking, yet ExplainBlocking skips them because
            /// ExplainUnevaluated covers them.
            /// </summary>
            public bool IsUnevaluated;
            public string Title = string.Empty;
            public string Detail = string.Empty;
            /// <summary>
            /// The marker is chosen in this order: unevaluated, then blocking, then warning. The
            /// detail goes on an indented second line only when it is not blank.
            /// </summary>
            public override string ToString() =>
                (IsUnevaluated ? "☐ " : IsBlocking ? "⛔ " : "⚠ ") + Title +
                (string.IsNullOrWhiteSpace(Detail) ? string.Empty : Environment.NewLine + "    " + Detail);
        }

        /// <summary>
        /// The combined outcome of one Build call. The Explain methods turn its items into
        /// user-facing text for the given fiscal year name.
        /// </summary>
        public sealed class ReadinessResult
        {
            /// <summary>
            /// True when at least one check name was recorded as not run during this Build.
            /// </summary>
            public bool HasUnevaluatedChecks { get { return UnevaluatedChecks.Count > 0; } }
            /// <summary>
            /// True only when no item of any kind exists, so a single warning also makes this
            /// false.
            /// </summary>
            public bool IsReady { get { return Items.Count == 0; } }
            /// <summary>
            /// Counts unevaluated items too, because those items are also flagged as blocking.
            /// </summary>
            public bool HasBlockingItems { get { return Items.Any(f => f.IsBlocking); } }
            /// <summary>
            /// Excludes unevaluated items, so this matches exactly the items that ExplainBlocking
            /// lists.
            /// </summary>
            public bool HasKnownBlockingItems { get { return Items.Any(f => f.IsBlocking && !f.IsUnevaluated); } }
            /// <summary>
            /// Returns an empty string when every check ran. Otherwise it lists the check names
            /// that did not run, states that this is not a list of violations, and appends the
            /// trace code when there is one.
            /// </summary>
            public string ExplainUnevaluated(string fiscalYearName)
            {
                if (!HasUnevaluatedChecks) { return string.Empty; }
                return "حالة هذه السنة المالية غير مُقيّمة: " + fiscalYearName + " لم تُكتمل فحوصها." + Environment.NewLine + Environment.NewLine +
                       "• " + string.Join(Environment.NewLine + "• ", UnevaluatedChecks) + Environment.NewLine + Environment.NewLine +
                       "هذا ليس قائمة مخالفات، ولا يعني وجود قيود معلّقة أو قيود موجهة مخالفة في هذه السنة." + Environment.NewLine +
                       "لا يُعتمد الإقفال قبل اكتمال كل فحص وتشغيل النظام على بيانات سليمة." +
                       (string.IsNullOrWhiteSpace(UnevaluatedTraceCode) ? string.Empty : Environment.NewLine + "رمز التتبع: " + UnevaluatedTraceCode + ".");
            }
            /// <summary>
            /// True when any non-blocking item exists. Only these items appear in Explain.
            /// </summary>
            public bool HasWarnings { get { return Items.Any(f => !f.IsBlocking); } }

            /// <summary>
            /// Lists only the warning items under a heading for the year, followed by fixed text
            /// explaining that warnings do not stop the close. Returns empty when there are no
            /// warnings.
            /// </summary>
            public string Explain(string fiscalYearName)
            {
                if (!HasWarnings) { return string.Empty; }
                System.Text.StringBuilder b = new System.Text.StringBuilder();
                b.AppendLine("جاهزية إقفال " + fiscalYearName + ":");
                b.AppendLine();
                foreach (ReadinessItem item in Items.Where(f => !f.IsBlocking)) { b.AppendLine(item.ToString()); }
                b.AppendLine();
                b.AppendLine("البنود المعروضة تنبيه لا مانع: يمكن الإقفال دونها، ويُنفَّذ الترحيل اللازم تلقائيًا.");
                b.AppendLine("التنبيه هنا لا يستثني سنة من أي حظر: الإقفال المتتابع تحكمه سنة إقفالٍ واحدة، وفجوةٌ أو ترتيبٌ مختلّ يمنعان إقفال السنة ولو لم تتجاور.");
                b.AppendLine();
                b.Append("البنود المانعة وحدها تُبطل هذا الإقفال قبل التنفيذ.");
                return b.ToString();
            }
            /// <summary>
            /// Lists only known blocking items, meaning blocking and evaluated, followed by a
            /// prompt to fix them and retry. Returns empty when there are none.
            /// </summary>
            public string ExplainBlocking(string fiscalYearName)
            {
                if (!HasKnownBlockingItems) { return string.Empty; }
                System.Text.StringBuilder b = new System.Text.StringBuilder();
                b.AppendLine("لن تُقفل " + fiscalYearName + " إلا بعد الآتي:");
                b.AppendLine();
                foreach (ReadinessItem item in Items.Where(f => f.IsBlocking && !f.IsUnevaluated)) { b.AppendLine(item.ToString()); }
                b.AppendLine();
                b.Append("عدّل ما سبق، ثم أعد المحاولة.");
                return b.ToString();
            }
            /// <summary>
            /// Joins the unevaluated text and the blocking text with a blank line between them. If
            /// only one of the two has content, that one is returned alone.
            /// </summary>
            public string ExplainRefusal(string fiscalYearName)
            {
                string unevaluated = ExplainUnevaluated(fiscalYearName);
                string blocking = ExplainBlocking(fiscalYearName);
                if (string.IsNullOrWhiteSpace(unevaluated)) { return blocking; }
                if (string.IsNullOrWhiteSpace(blocking)) { return unevaluated; }
                return unevaluated + Environment.NewLine + Environment.NewLine + blocking;
            }
            /// <summary>
            /// Filled in the order the checks run in Build, so the order of the text follows that
            /// sequence.
            /// </summary>
            public List<ReadinessItem> Items = new List<ReadinessItem>();
            /// <summary>
            /// Names are added without duplicates by ReportFailedChecks.
            /// </summary>
            public List<string> UnevaluatedChecks = new List<string>();
            /// <summary>
            /// Empty unless ReportFailedChecks got a code back from the error log.
            /// </summary>
            public string UnevaluatedTraceCode = string.Empty;
        }

        /// <summary>
        /// Passing null is allowed; a default DatabaseAccess is created.
        /// </summary>
        public ClosingReadinessService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// السنة المالية التالية التي تبدأ في اليوم التالي لانتهاء السنة المحدّدة وتمتد اثني عشر شهرًا.
        /// </summary>
        public static void NextFiscalYearAfter(DateTime closedStart, DateTime closedEnd, out DateTime nextStart, out DateTime nextEnd, out string nextName)
        {
            // The next year starts on the day after the closed year ends, with any time of day
            // removed. closedStart plays no part in the result.
            nextStart = closedEnd.Date.AddDays(1);
            // Twelve months after the start, minus one day. For example, a start of 2025-07-01
            // gives an end of 2026-06-30.
            nextEnd = nextStart.AddMonths(12).AddDays(-1);
            // A year within one calendar year is named like "FY2025". A year that spans two
            // calendar years is named like "FY2025-2026", built from the start and end years in
            // invariant digits.
            nextName = nextStart.Year == nextEnd.Year
                ? "FY" + nextStart.Year.ToString(CultureInfo.InvariantCulture)
                : "FY" + nextStart.Year.ToString(CultureInfo.InvariantCulture) + "-" + nextEnd.Year.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// عدد الأشهر بين تاريخين شاملًا شهري البداية والنهاية، ولا يقل عن صفر.
        /// </summary>
        public static int FiscalYearMonths(DateTime start, DateTime end)
        {
            // Counts calendar months, including both end months, and ignores the day of the month.
            // For example, 2024-07-01 to 2025-06-30 gives 1*12 + (6-7) + 1 = 12. An end month
            // before the start month gives a value of zero or less, which is clamped to 0.
            int months = ((end.Year - start.Year) * 12) + (end.Month - start.Month) + 1;
            return months > 0 ? months : 0;
        }

        /// <summary>
        /// Runs every check for the year [fyStart, fyEnd] and returns the collected items. Callers
        /// use ReadinessResult to decide between refusing the close and warning before it.
        /// </summary>
        public ReadinessResult Build(int fiscalYearId, DateTime fyStart, DateTime fyEnd)
        {
            ReadinessResult r = new ReadinessResult();
            // A non-positive id returns an empty result without running any check, and an empty
            // result reports IsReady as true.
            if (fiscalYearId <= 0) { return r; }

            // Clears any failures left by an earlier Build on this instance before the new run
            // starts.
            _failedChecks.Clear();
            _checkFailures.Clear();
            // Each check below catches its own exceptions, so a failure in one still lets the
            // later checks add their items.
            CheckDepreciationDue(r, fyStart, fyEnd);
            CheckAssetEventEntries(r, fyEnd);
            CheckYearEndSteps(r, fiscalYearId, fyEnd);
            CheckDeferredTax(r, fiscalYearId);
            CheckLaterYearEntries(r, fiscalYearId, fyEnd);
            CheckOpenPeriods(r, fyStart, fyEnd);
            // The chart-standard checks run only when the current standard matches. If the
            // standard cannot be read, this call records those checks as unevaluated and returns
            // false.
            if (IsUas2026Chart(r))
            {
                CheckClearingAccount(r, fyEnd);
                CheckSecondaryClearingAccount(r, fyEnd);
                CheckChartCompliance(r);
                CheckMemoDifference(r, fyEnd);
                CheckReclassIssues(r, fiscalYearId, fyStart, fyEnd);
                CheckStaleBalances(r, fyEnd);
                CheckPairedAccountBalances(r, fyEnd);
                CheckPeriodEntries(r, fyStart, fyEnd);
            }
            // The checks below run whatever the chart standard is. Inventory parity is added only
            // when the business-type setting shows inventory and warehouses.
            CheckControlAccountBalances(r, fyEnd);
            if (RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible())
                CheckInventoryLedgerParity(r, fyStart, fyEnd);
            CheckUnpostedAssetEvents(r, fyStart, fyEnd);
            CheckCompletedAssets(r, fyStart, fyEnd);
            CheckAssetReconciliation(r, fyStart, fyEnd);
            CheckAccountPairDifference(r, fyEnd);
            CheckFiscalYearLength(r, fyStart, fyEnd);
            // Must run last so that failures from every earlier check are reported as one item.
            ReportFailedChecks(r);
            return r;
        }

        /// <summary>
        /// فحوصٌ أخفقت تنفيذًا في هذه الدورة: تُسجَّل في سجل الأخطاء وتتحوّل إلى بند مستقلٍّ حاجب.
        /// </summary>
        private void ReportFailedChecks(ReadinessResult f)
        {
            // When every check ran, nothing is logged and no extra item is added.
            if (_failedChecks.Count == 0) { return; }

            // The failed check names are joined with an Arabic comma. The same list appears in the
            // item title, the log message and the aggregate exception text.
            string list = string.Join("، ", _failedChecks.ToArray());
            foreach (string check in _failedChecks)
            {
                // Names already present are skipped, so a repeated Build on the same result does
                // not duplicate entries.
                if (!f.UnevaluatedChecks.Contains(check)) { f.UnevaluatedChecks.Add(check); }
            }
            // Null entries come from RecordFailure calls made without an exception and are left
            // out of the log.
            List<Exception> businessFailures = _checkFailures.Where(e => e != null).ToList();
            // A single exception is logged as it is. Any other count is wrapped in one
            // AggregateException named by the failed-check list, so the log still gets one entry
            // per Build.
            Exception closingFailure = businessFailures.Count == 1
                ? businessFailures[0]
                : new AggregateException("فشل في " + list, businessFailures);
            // The error-log call returns a trace code. That code is kept on the result and shown
            // in the item detail so the user can find the logged entry.
            string traceCode = MelroliaErrorHandling.LogException(
                closingFailure,
                MelroliaErrorCategory.Accounting,
                "ClosingReadinessService.Build",
                null,
                UiStrings.bJj(),
                UiStrings.bJK() + list + UiStrings.eP(),
                null,
                null,
                null,
                MelroliaErrorSeverity.Error);
            // A null trace code becomes empty, so ExplainUnevaluated leaves out its trace-code
            // line.
            f.UnevaluatedTraceCode = traceCode ?? string.Empty;
            // The item is both blocking and unevaluated. HasBlockingItems therefore refuses the
            // close, while ExplainBlocking leaves it to ExplainUnevaluated.
            f.Items.Add(new ReadinessItem
            {
                IsBlocking = true,
                IsUnevaluated = true,
                Title = "فحوصات جاهزية الإقفال غير مكتملة: " + list,
                Detail = "السبب والتاريخ وبيانات المعالجة الأصلية مسجّلة في سجل الأخطاء" +
                    (string.IsNullOrWhiteSpace(traceCode) ? string.Empty : Environment.NewLine + UiStrings.bJl() + traceCode + UiStrings.baR())
            });

            // Cleared here as well as at the start of Build, so the lists do not hold this run's
            // failures after it ends.
            _failedChecks.Clear();
            _checkFailures.Clear();
        }

        /// <summary>
        /// Adds a warning with a count of entries taken from a query keyed by the fiscal-year id,
        /// unless a first query on the same id reports a positive value.
        /// </summary>
        private void CheckLaterYearEntries(ReadinessResult f, int fiscalYearId, DateTime fyEnd)
        {
            try
            {
                // The extra SQL fragment is included only when the schema probe finds the column,
                // so the query also works on databases that lack it.
                string failSafeColumn = MelroliaSchemaProbeCache.ColumnExists(_db, UiStrings.bJM(), UiStrings.bJm())
                    ? UiStrings.bJN()
                    : string.Empty;
                DataTable ft = _db.GetData(
                    UiStrings.bJn() + failSafeColumn + UiStrings.axF(),
                    new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = fiscalYearId });
                // A positive value in the first row ends the check without an item. A null or
                // empty table lets the check continue.
                if (ft != null && ft.Rows.Count > 0 && ToInt(ft.Rows[0][UiStrings.bJO()]) > 0)
                    return;

                DataTable ps = _db.GetData(
                    UiStrings.bJo(),
                    new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = fiscalYearId });
                if (ps == null || ps.Rows.Count == 0) { return; }
                int laterEntries = ToInt(ps.Rows[0][UiStrings.bJP()]);
                // Zero or a negative count means there is nothing to report.
                if (laterEntries <= 0) { return; }
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bJp() + laterEntries.ToString(CultureInfo.InvariantCulture) + UiStrings.bJQ(),
                    Detail = UiStrings.bJq() + fyEnd.ToString(UiStrings.hy(), CultureInfo.InvariantCulture) + UiStrings.El()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.aej()); }
        }

        /// <summary>
        /// Counts periods between the year's first and last months and reports them with their
        /// total amount as a warning.
        /// </summary>
        private void CheckOpenPeriods(ReadinessResult f, DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                // Months are passed as yyyymm integers so they compare in calendar order. For
                // example, a July 2024 to June 2025 year gives 202407 and 202506.
                DataTable periods = _db.GetData(
                    UiStrings.bJR(),
                    new MySqlParameter(UiStrings.bJr(), MySqlDbType.Int32) { Value = fyStart.Year * 100 + fyStart.Month },
                    new MySqlParameter(UiStrings.bJS(), MySqlDbType.Int32) { Value = fyEnd.Year * 100 + fyEnd.Month });
                if (periods == null || periods.Rows.Count == 0) { return; }
                int count = ToInt(periods.Rows[0][UiStrings.bJs()]);
                if (count <= 0) { return; }
                // The amount is read only after the count shows at least one period.
                decimal amount = ToDecimal(periods.Rows[0][UiStrings.bJT()]);
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bJt() + count.ToString(CultureInfo.InvariantCulture) + UiStrings.bJU(),
                    Detail = UiStrings.bJu() + amount.ToString(UiStrings.baM()) + UiStrings.bJV() +
                             fyEnd.ToString(UiStrings.bJv(), CultureInfo.InvariantCulture) + UiStrings.El()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.aFE()); }
        }

        /// <summary>
        /// Sorts each asset's depreciation state as of the year end into flagged problems and
        /// months due but not posted. It produces up to two warning items, one for flagged assets
        /// and one for due months.
        /// </summary>
        private void CheckDepreciationDue(ReadinessResult f, DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                // The status list is built as of the year-end date, and this check fetches its own
                // copy independently of CheckCompletedAssets.
                List<DepreciationEngineService.AssetDueStatus> statuses = new DepreciationEngineService().GetDueStatus(fyEnd.Date);
                if (statuses == null || statuses.Count == 0) { return; }

                // The fiscal years returned for the year start date are used to name the earlier
                // years that own due months falling before this year.
                List<(DateTime Start, DateTime End, string Name)> years = new List<(DateTime Start, DateTime End, string Name)>();
                DataTable yearRows = _db.GetData(
                    UiStrings.bJW(),
                    new MySqlParameter(UiStrings.bJw(), MySqlDbType.Date) { Value = fyStart.Date });
                if (yearRows != null)
                {
                    foreach (DataRow row in yearRows.Rows)
                    {
                        years.Add((Convert.ToDateTime(row[UiStrings.gX()]).Date,
                                   Convert.ToDateTime(row[UiStrings.gY()]).Date,
                                   Convert.ToString(row[UiStrings.gN()])));
                    }
                }

                // Both bounds are first-of-month dates, so due months are compared at month level.
                // Months after lastMonth belong to later years and are skipped.
                DateTime firstMonth = new DateTime(fyStart.Year, fyStart.Month, 1);
                DateTime lastMonth = new DateTime(fyEnd.Year, fyEnd.Month, 1);
                List<string> dueLines = new List<string>();
                List<string> flaggedLines = new List<string>();
                decimal dueBase = 0m;
                int heldForSale = 0;
                int idle = 0;
                int notDepreciable = 0;
                int dueAssets = 0;
                int flaggedAssets = 0;

                // The if-else chain puts each asset in exactly one bucket. Disposed assets are
                // ignored. Held-for-sale, non-depreciable and idle assets are only counted for the
                // detail text. Inactive or manual-usage assets are flagged. All other assets are
                // checked for postings after disposal and for unposted due months.
                foreach (DepreciationEngineService.AssetDueStatus asset in statuses)
                {
                    if (asset.IsDisposed) { continue; }

                    if (asset.IsHeldForSale)
                    {
                        heldForSale++;
                    }
                    else if (asset.IsNotDepreciable)
                    {
                        notDepreciable++;
                    }
                    else if (asset.IsIdleStopped)
                    {
                        idle++;
                    }
                    else if (asset.IsInactiveWithoutDisposal)
                    {
                        flaggedAssets++;
                        // Only the first MaxListedAssets assets get a line. The rest are covered
                        // by a remainder line added after the loop.
                        if (flaggedLines.Count < MaxListedAssets)
                            flaggedLines.Add((asset.AssetCode + UiStrings.FieldSeparator() + asset.AssetName).Trim() + UiStrings.bJX());
                    }
                    else if (asset.NeedsManualUsage)
                    {
                        flaggedAssets++;
                        if (flaggedLines.Count < MaxListedAssets)
                            flaggedLines.Add((asset.AssetCode + UiStrings.FieldSeparator() + asset.AssetName).Trim() + UiStrings.bJx());
                    }
                    else
                    {
                        // Postings at or after disposal flag the asset, but the asset can still be
                        // counted as due by the block below.
                        if (asset.PostedMonthsAtOrAfterDisposal.Count > 0)
                        {
                            flaggedAssets++;
                            if (flaggedLines.Count < MaxListedAssets)
                            {
                                flaggedLines.Add((asset.AssetCode + UiStrings.FieldSeparator() + asset.AssetName).Trim() + UiStrings.bJY() +
                                                 asset.PostedMonthsAtOrAfterDisposal.Count.ToString() + UiStrings.bJy());
                            }
                        }
                        if (!asset.IsCompleted && asset.DueMonthsNotPosted.Count != 0)
                        {
                            List<DateTime> inYear = new List<DateTime>();
                            List<(DateTime Month, string YearName)> earlier = new List<(DateTime Month, string YearName)>();
                            foreach (DateTime month in asset.DueMonthsNotPosted)
                            {
                                // Due months after this year's last month are left for that later
                                // year's own close.
                                if (month > lastMonth) { continue; }
                                if (month >= firstMonth)
                                {
                                    inYear.Add(month);
                                }
                                else
                                {
                                    // A month before this year that falls in no known fiscal year
                                    // gets a null name and is dropped, so it neither counts as due
                                    // nor adds to dueBase.
                                    string yearName = FindFiscalYearName(years, month);
                                    if (yearName != null)
                                        earlier.Add((month, yearName));
                                }
                            }
                            // An asset counts as due, and its RemainingBase is added to dueBase,
                            // only when at least one month was kept in inYear or earlier.
                            if (inYear.Count != 0 || earlier.Count != 0)
                            {
                                dueAssets++;
                                dueBase += asset.RemainingBase;
                                if (dueLines.Count < MaxListedAssets)
                                    dueLines.Add(DescribeDueMonths(asset.AssetCode, asset.AssetName, inYear, earlier));
                            }
                        }
                    }
                }

                if (flaggedAssets > 0)
                {
                    // The remainder line counts the assets left unlisted. For example, 20 flagged
                    // assets give 15 lines plus one line for the 5 others.
                    if (flaggedAssets > flaggedLines.Count)
                        flaggedLines.Add(UiStrings.bJZ() + (flaggedAssets - flaggedLines.Count).ToString(CultureInfo.InvariantCulture) + UiStrings.bJz());
                    f.Items.Add(new ReadinessItem
                    {
                        Title = UiStrings.bjA() + flaggedAssets.ToString(CultureInfo.InvariantCulture) + UiStrings.bja(),
                        Detail = string.Join(Environment.NewLine + UiStrings.bjB(), flaggedLines) + Environment.NewLine + UiStrings.bjb()
                    });
                }

                // The held-for-sale, idle and non-depreciable counts appear only inside the
                // due-month item, so they are not shown when no asset is due.
                if (dueAssets == 0) { return; }
                if (dueAssets > dueLines.Count)
                    dueLines.Add(UiStrings.bJZ() + (dueAssets - dueLines.Count).ToString(CultureInfo.InvariantCulture) + UiStrings.bJz());

                // The detail lists the asset lines, the total remaining base and the year end,
                // plus one line for each non-zero count of skipped asset kinds.
                string detail = string.Join(Environment.NewLine + UiStrings.bjB(), dueLines) + Environment.NewLine +
                    UiStrings.bjC() + dueBase.ToString(UiStrings.baM(), CultureInfo.InvariantCulture) +
                    UiStrings.bjc() + fyEnd.ToString(UiStrings.bJv(), CultureInfo.InvariantCulture) + UiStrings.bjD() +
                    (heldForSale > 0 ? Environment.NewLine + UiStrings.bjd() + heldForSale.ToString(CultureInfo.InvariantCulture) : string.Empty) +
                    (idle > 0 ? Environment.NewLine + UiStrings.bjE() + idle.ToString(CultureInfo.InvariantCulture) : string.Empty) +
                    (notDepreciable > 0 ? Environment.NewLine + UiStrings.bje() + notDepreciable.ToString(CultureInfo.InvariantCulture) : string.Empty);
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bjF() + dueAssets.ToString(CultureInfo.InvariantCulture) + UiStrings.bjf() +
                            fyEnd.ToString(UiStrings.bJv(), CultureInfo.InvariantCulture),
                    Detail = detail
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bjG()); }
        }

        /// <summary>
        /// Reports a warning with each row the query returns for the year's posted entries, and the
        /// total of their amounts.
        /// </summary>
        private void CheckPeriodEntries(ReadinessResult f, DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                // The upper bound is the day after fyEnd, so entries at any time on the last day
                // are included.
                DataTable rows = _db.GetData(
                    UiStrings.bjg() + PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.bjH(),
                    new MySqlParameter(UiStrings.bjh(), MySqlDbType.DateTime) { Value = fyStart.Date },
                    new MySqlParameter(UiStrings.bHA(), MySqlDbType.DateTime) { Value = fyEnd.Date.AddDays(1) });
                // No rows means no item. Otherwise every returned row is listed, with no cap.
                if (rows == null || rows.Rows.Count == 0) { return; }

                decimal total = 0m;
                List<string> lines = new List<string>();
                foreach (DataRow row in rows.Rows)
                {
                    decimal amount = ToDecimal(row[UiStrings.bCy()]);
                    total += amount;
                    lines.Add(Convert.ToString(row[UiStrings.z()]) + UiStrings.FieldSeparator() + Convert.ToString(row[UiStrings.aa()]) +
                              UiStrings.Er() + FormatAmount(amount) + UiStrings.EU());
                }
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bjI() + FormatAmount(total) + UiStrings.bji(),
                    Detail = string.Join(UiStrings.Lh(), lines) + Environment.NewLine + UiStrings.bjJ()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bjj()); }
        }

        /// <summary>
        /// Returns the name of the first year whose month range contains the month. A blank name
        /// falls back to the start year, and no match returns null.
        /// </summary>
        private static string FindFiscalYearName(List<(DateTime Start, DateTime End, string Name)> years, DateTime month)
        {
            foreach ((DateTime Start, DateTime End, string Name) year in years)
            {
                // Both bounds are turned into first-of-month dates, so a year ending 2025-06-30
                // contains the month 2025-06-01.
                if (month >= new DateTime(year.Start.Year, year.Start.Month, 1) &&
                    month <= new DateTime(year.End.Year, year.End.Month, 1))
                {
                    return !string.IsNullOrWhiteSpace(year.Name)
                        ? year.Name.Trim()
                        : year.Start.Year.ToString(CultureInfo.InvariantCulture);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one line per asset: the code and name, then an in-year part, then one part for
        /// each earlier year name.
        /// </summary>
        private static string DescribeDueMonths(string assetCode, string assetName, List<DateTime> inYear, List<(DateTime Month, string YearName)> earlier)
        {
            List<string> parts = new List<string>();
            if (inYear.Count > 0)
            {
                parts.Add(UiStrings.bjK() + FormatMonths(inYear) + UiStrings.Er() + inYear.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.EU());
            }
            // Enumerable.GroupBy keeps groups in the order each year name first appears, so
            // earlier years follow the order of DueMonthsNotPosted.
            foreach (IGrouping<string, (DateTime Month, string YearName)> group in earlier.GroupBy(e => e.YearName))
            {
                List<DateTime> months = group.Select(e => e.Month).ToList();
                parts.Add(UiStrings.bjk() + group.Key + UiStrings.bdF() + FormatMonths(months) + UiStrings.Er() +
                          months.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.bjL());
            }
            return (assetCode + UiStrings.FieldSeparator() + assetName).Trim() + UiStrings.KC() + string.Join(UiStrings.LB(), parts);
        }

        private static string FormatMonths(List<DateTime> months)
        {
            // Shows at most MaxListedMonths months. For example, 11 months show the first 8 and a
            // note that 3 more exist.
            string text = string.Join(UiStrings.Lh(), months.Take(MaxListedMonths).Select(m => m.ToString(UiStrings.bJv(), CultureInfo.InvariantCulture)));
            if (months.Count > MaxListedMonths)
            {
                text = text + UiStrings.bjl() + (months.Count - MaxListedMonths).ToString(CultureInfo.InvariantCulture) + UiStrings.EU();
            }
            return text;
        }

        /// <summary>
        /// Lists asset-event rows up to the year end. A row is counted when it has no entry id, or
        /// when its entry id resolves to a reference through FindEntryReference.
        /// </summary>
        private void CheckAssetEventEntries(ReadinessResult f, DateTime fyEnd)
        {
            try
            {
                DataTable rows = _db.GetData(
                    UiStrings.bjM(),
                    new MySqlParameter(UiStrings.bjm(), MySqlDbType.VarChar) { Value = UiStrings.bjN() },
                    new MySqlParameter(UiStrings.bjn(), MySqlDbType.Date) { Value = fyEnd.Date });
                if (rows == null || rows.Rows.Count == 0) { return; }

                List<string> lines = new List<string>();
                int count = 0;
                foreach (DataRow row in rows.Rows)
                {
                    string line = (Convert.ToString(row[UiStrings.bjO()]) + UiStrings.FieldSeparator() + Convert.ToString(row[UiStrings.bjo()])).Trim() +
                        UiStrings.bjP() + Convert.ToDateTime(row[UiStrings.bjp()]).ToString(UiStrings.hy(), CultureInfo.InvariantCulture) +
                        UiStrings.bjQ() + FormatAmount(ToDecimal(row[UiStrings.IF()])) + UiStrings.EU();
                    // A missing or non-positive entry id counts the row with one suffix. A
                    // positive id counts it only when a reference is found.
                    int entryId = ToInt(row[UiStrings.bjq()]);
                    if (entryId <= 0)
                    {
                        count++;
                        if (lines.Count < MaxListedAssets)
                            lines.Add(line + UiStrings.bjR());
                    }
                    else
                    {
                        string reference = FindEntryReference(entryId);
                        // When no reference is found, the row is neither listed nor counted.
                        if (reference != null)
                        {
                            count++;
                            if (lines.Count < MaxListedAssets)
                                lines.Add(line + UiStrings.bjr() + reference + UiStrings.bjS());
                        }
                    }
                }
                if (count == 0) { return; }
                // After MaxListedAssets lines, the rest are reported as a single count.
                if (count > lines.Count)
                    lines.Add(UiStrings.bJZ() + (count - lines.Count).ToString(CultureInfo.InvariantCulture) + UiStrings.bjs());
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bjT() + count.ToString(CultureInfo.InvariantCulture) + UiStrings.bjt(),
                    Detail = string.Join(Environment.NewLine + UiStrings.bjB(), lines) + Environment.NewLine + UiStrings.bjU()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bju()); }
        }

        /// <summary>
        /// Looks up one value with a text parameter built around the entry id. Returns null when
        /// the query gives no value or DBNull.
        /// </summary>
        private string FindEntryReference(int entryId)
        {
            object value = _db.ExecuteScalar(
                UiStrings.bjV(),
                new MySqlParameter(UiStrings.bae(), MySqlDbType.VarChar)
                {
                    Value = UiStrings.bhX() + entryId.ToString(CultureInfo.InvariantCulture) + UiStrings.bhx()
                });
            if (value != null && value != DBNull.Value)
                return Convert.ToString(value);
            return null;
        }

        /// <summary>
        /// Adds one warning for each closing step that is not recorded for the year while related
        /// posted activity exists. The inventory step is checked only when inventory is visible.
        /// </summary>
        private void CheckYearEndSteps(ReadinessResult f, int fiscalYearId, DateTime fyEnd)
        {
            try
            {
                // The recorded-step lookup runs first, so the activity query is skipped once the
                // step exists.
                if (!IsClosingStepRecorded(fiscalYearId, UiStrings.bjv()) && HasFirstStepActivity(fiscalYearId, fyEnd))
                {
                    f.Items.Add(new ReadinessItem { Title = UiStrings.bjW(), Detail = UiStrings.bjw() });
                }
                if (RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible() &&
                    !IsClosingStepRecorded(fiscalYearId, UiStrings.bjX()) && HasInventoryStepActivity(fiscalYearId, fyEnd))
                {
                    f.Items.Add(new ReadinessItem { Title = UiStrings.bjx(), Detail = UiStrings.bjY() });
                }
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.de()); }
        }

        /// <summary>
        /// True when the count query returns a positive value for posted entries of the year, up to
        /// the end of fyEnd.
        /// </summary>
        private bool HasFirstStepActivity(int fiscalYearId, DateTime fyEnd)
        {
            string condition = PostedEntriesSqlFilter.Condition(UiStrings.BDJ());
            object value = _db.ExecuteScalar(
                UiStrings.bjy() + condition + UiStrings.bjZ(),
                new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.bjz(), MySqlDbType.DateTime) { Value = fyEnd.Date.AddDays(1) });
            // Null or DBNull counts as no activity. A non-numeric scalar would throw, and the
            // calling check catches that.
            return value != null && value != DBNull.Value && Convert.ToInt32(value) > 0;
        }

        /// <summary>
        /// Runs the same kind of count as HasFirstStepActivity with a different query prefix. It
        /// shares the posted-entry condition and the exclusive upper bound.
        /// </summary>
        private bool HasInventoryStepActivity(int fiscalYearId, DateTime fyEnd)
        {
            string condition = PostedEntriesSqlFilter.Condition(UiStrings.BDJ());
            object value = _db.ExecuteScalar(
                UiStrings.bKA() + condition + UiStrings.bjZ(),
                new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.bjz(), MySqlDbType.DateTime) { Value = fyEnd.Date.AddDays(1) });
            return value != null && value != DBNull.Value && Convert.ToInt32(value) > 0;
        }

        /// <summary>
        /// Runs only when the deferred-tax service is enabled. A missing closing-step record then
        /// adds a blocking item.
        /// </summary>
        private void CheckDeferredTax(ReadinessResult f, int fiscalYearId)
        {
            try
            {
                if (!new DeferredTaxService().IsEnabled()) { return; }
                if (!IsClosingStepRecorded(fiscalYearId, UiStrings.bgb()))
                {
                    f.Items.Add(new ReadinessItem { IsBlocking = true, Title = UiStrings.bKa(), Detail = UiStrings.bKB() });
                }
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.aRX()); }
        }

        /// <summary>
        /// Blocks the close when the resolved account still carries a balance of half a cent or
        /// more at the year end. The suffix shows which side the balance is on.
        /// </summary>
        private void CheckClearingAccount(ReadinessResult f, DateTime fyEnd)
        {
            try
            {
                int accountId = ResolvePostingAccount(UiStrings.bag());
                // An unresolved posting rule returns 0, and the check is skipped rather than
                // failed.
                if (accountId <= 0) { return; }
                decimal balance = AccountBalance(new int[] { accountId }, fyEnd, false);
                // Any balance below 0.005 in size counts as zero, so a rounded 0.00 balance
                // passes.
                if (Math.Abs(balance) < 0.005m) { return; }
                f.Items.Add(new ReadinessItem
                {
                    IsBlocking = true,
                    Title = UiStrings.bKb() + DescribeAccount(accountId) + UiStrings.bKC() +
                            Math.Abs(balance).ToString(UiStrings.hm(), CultureInfo.InvariantCulture) +
                            (balance < 0m ? UiStrings.bam() : UiStrings.baN()),
                    Detail = UiStrings.bKc()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.anV()); }
        }

        /// <summary>
        /// Same as CheckClearingAccount but with the extra balance filter switched on. The title
        /// shows only the absolute amount, with no side suffix.
        /// </summary>
        private void CheckSecondaryClearingAccount(ReadinessResult f, DateTime fyEnd)
        {
            try
            {
                int accountId = ResolvePostingAccount(UiStrings.bKD());
                if (accountId <= 0) { return; }
                decimal balance = AccountBalance(new int[] { accountId }, fyEnd, true);
                if (Math.Abs(balance) < 0.005m) { return; }
                f.Items.Add(new ReadinessItem
                {
                    IsBlocking = true,
                    Title = UiStrings.bKd() + DescribeAccount(accountId) + UiStrings.bKC() +
                            Math.Abs(balance).ToString(UiStrings.hm(), CultureInfo.InvariantCulture),
                    Detail = UiStrings.bKE()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bKe()); }
        }

        /// <summary>
        /// Blocks the close when the balance query returns any row for the accounts resolved from
        /// five posting rules. All of those rows are listed in one item.
        /// </summary>
        private void CheckControlAccountBalances(ReadinessResult f, DateTime fyEnd)
        {
            try
            {
                List<int> accountIds = new List<int>();
                // Unresolved rules are skipped and duplicate account ids are kept once, so two
                // rules that share an account do not produce two parameters.
                foreach (string key in new string[] { UiStrings.bKF(), UiStrings.bKf(), UiStrings.bKG(), UiStrings.bKg(), UiStrings.bKH() })
                {
                    int accountId = ResolvePostingAccount(key);
                    if (accountId > 0 && !accountIds.Contains(accountId))
                        accountIds.Add(accountId);
                }
                if (accountIds.Count == 0) { return; }

                // The two date parameters must be added before BuildIdParameters appends the id
                // parameters to the same list.
                List<MySqlParameter> parameters = new List<MySqlParameter>
                {
                    new MySqlParameter(UiStrings.bHA(), MySqlDbType.DateTime) { Value = fyEnd.Date.AddDays(1) },
                    new MySqlParameter(UiStrings.bgz(), MySqlDbType.DateTime) { Value = fyEnd.Date }
                };
                string idList = BuildIdParameters(accountIds, parameters);
                DataTable rows = _db.GetData(
                    UiStrings.bKh() + idList + UiStrings.bKI() +
                    AccountBalanceAnchorSql.LowerBoundClause(UiStrings.bgZ(), UiStrings.bgz()) +
                    PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.bKi(),
                    parameters.ToArray());
                // Every row the query returns is treated as an offending balance. The filtering
                // itself is done inside the SQL.
                if (rows == null || rows.Rows.Count == 0) { return; }

                List<string> lines = new List<string>();
                foreach (DataRow row in rows.Rows)
                {
                    lines.Add(Convert.ToString(row[UiStrings.z()]) + UiStrings.FieldSeparator() + Convert.ToString(row[UiStrings.aa()]) +
                              UiStrings.Er() + ToDecimal(row[UiStrings.bCy()]).ToString(UiStrings.hm(), CultureInfo.InvariantCulture) + UiStrings.EU());
                }
                f.Items.Add(new ReadinessItem
                {
                    IsBlocking = true,
                    Title = UiStrings.bKJ() + string.Join(UiStrings.Lh(), lines),
                    Detail = UiStrings.bKj()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bKK()); }
        }

        /// <summary>
        /// Blocks on the compliance validator's danger findings, excluding one code, and shows the
        /// first five messages while counting all of them.
        /// </summary>
        private void CheckChartCompliance(ReadinessResult f)
        {
            try
            {
                ChartComplianceReport report = ChartComplianceValidator.Validate(UiStrings.bKk());
                // An informational-only report, or one without dangers, adds nothing.
                if (report == null || report.IsInformationalOnly || report.DangerCount <= 0) { return; }
                List<ChartComplianceItem> dangers = report.Items
                    .Where(i => i.Severity == ChartComplianceSeverity.Danger && !string.Equals(i.Code, UiStrings.ktc(), StringComparison.Ordinal))
                    .ToList();
                if (dangers.Count == 0) { return; }
                // Only the first five messages are listed, but the title gives the full count of
                // dangers.
                List<string> messages = dangers.Take(5).Select(i => i.Message).ToList();
                f.Items.Add(new ReadinessItem
                {
                    IsBlocking = true,
                    Title = UiStrings.bKL() + dangers.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.bKl(),
                    Detail = string.Join(Environment.NewLine + UiStrings.bjB(), messages) + Environment.NewLine + UiStrings.bKM()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bKm()); }
        }

        /// <summary>
        /// Blocks when the gap between the memo total and the ledger total at the end of fyEnd is
        /// larger than the configured tolerance. A gap exactly equal to the tolerance passes.
        /// </summary>
        private void CheckMemoDifference(ReadinessResult f, DateTime fyEnd)
        {
            try
            {
                decimal memoTotal;
                decimal ledgerTotal;
                decimal difference = ChartComplianceValidator.ComputeMemoDifference(_db, fyEnd.Date.AddDays(1), out memoTotal, out ledgerTotal);
                if (Math.Abs(difference) <= ChartComplianceValidator.ReadMemoTolerance()) { return; }
                f.Items.Add(new ReadinessItem
                {
                    IsBlocking = true,
                    Title = UiStrings.bKN() + FormatAmount(memoTotal) + UiStrings.bKn() + FormatAmount(ledgerTotal) +
                            UiStrings.bKO() + FormatAmount(difference) + UiStrings.EU(),
                    Detail = UiStrings.bKo()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bKP()); }
        }

        /// <summary>
        /// Adds a warning that lists every issue the validator finds for the year's date range. The
        /// end date is passed as the day after fyEnd.
        /// </summary>
        private void CheckReclassIssues(ReadinessResult f, int fiscalYearId, DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                List<string> issues = ChartComplianceValidator.FindReclassIssues(
                    _db,
                    ChartComplianceValidator.ReadMemoTolerance(),
                    fiscalYearId,
                    fyStart.Date,
                    fyEnd.Date.AddDays(1));
                if (issues.Count == 0) { return; }
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bKp() + issues.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.bKQ(),
                    Detail = string.Join(Environment.NewLine + UiStrings.bjB(), issues)
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bKq()); }
        }

        /// <summary>
        /// Lists balances whose last movement is more than twelve months before the year end, as a
        /// warning.
        /// </summary>
        private void CheckStaleBalances(ReadinessResult f, DateTime fyEnd)
        {
            try
            {
                DataTable rows = _db.GetData(
                    UiStrings.bKR() + AccountBalanceAnchorSql.LowerBoundClause(UiStrings.bgZ(), UiStrings.bgz()) +
                    PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.bKr() +
                    PostedEntriesSqlFilter.Clause(UiStrings.bKS()) + UiStrings.bKs(),
                    new MySqlParameter(UiStrings.bHA(), MySqlDbType.DateTime) { Value = fyEnd.Date.AddDays(1) },
                    new MySqlParameter(UiStrings.bgz(), MySqlDbType.DateTime) { Value = fyEnd.Date },
                    new MySqlParameter(UiStrings.bKT(), MySqlDbType.DateTime) { Value = fyEnd.Date.AddDays(1) });
                if (rows == null || rows.Rows.Count == 0) { return; }

                List<string> lines = new List<string>();
                foreach (DataRow row in rows.Rows)
                {
                    // Rows without a last-movement date are skipped.
                    if (row[UiStrings.bKt()] == DBNull.Value) { continue; }
                    DateTime lastMovement = Convert.ToDateTime(row[UiStrings.bKt()], CultureInfo.InvariantCulture).Date;
                    // An account passes while its last movement plus 12 months is on or after
                    // fyEnd. For example, with fyEnd 2025-12-31, a movement on 2024-12-31 passes,
                    // and a movement on 2024-12-30 is listed as 12 full months old.
                    if (lastMovement.AddMonths(12) >= fyEnd.Date) { continue; }
                    lines.Add(Convert.ToString(row[UiStrings.z()]) + UiStrings.FieldSeparator() + Convert.ToString(row[UiStrings.aa()]) +
                              UiStrings.KC() + FormatAmount(ToDecimal(row[UiStrings.bCy()])) +
                              UiStrings.bKU() + lastMovement.ToString(UiStrings.hy(), CultureInfo.InvariantCulture) +
                              UiStrings.Er() + FullMonthsBetween(lastMovement, fyEnd.Date).ToString(CultureInfo.InvariantCulture) + UiStrings.bKu());
                }
                // When every returned row was filtered out, no item is added.
                if (lines.Count == 0) { return; }
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bKV() + lines.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.bKv(),
                    Detail = string.Join(Environment.NewLine + UiStrings.bjB(), lines) + Environment.NewLine + UiStrings.bKW()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bKw()); }
        }

        /// <summary>
        /// Runs only when both the table probe and the asset-events schema contract succeed. Lists
        /// up to 12 of the returned event rows and counts the rest.
        /// </summary>
        private void CheckUnpostedAssetEvents(ReadinessResult f, DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                if (!MelroliaSchemaProbeCache.TableExists(_db, UiStrings.bKX())) { return; }
                if (!MelroliaSchemaContract.HasAssetEventsSchema(_db)) { return; }
                DataTable rows = _db.GetData(
                    UiStrings.bKx(),
                    new MySqlParameter(UiStrings.bjh(), MySqlDbType.Date) { Value = fyStart.Date },
                    new MySqlParameter(UiStrings.biU(), MySqlDbType.Date) { Value = fyEnd.Date });
                if (rows == null || rows.Rows.Count == 0) { return; }

                // The title uses the full row count, while the detail shows only the first 12
                // rows.
                List<string> lines = rows.Rows.Cast<DataRow>().Take(12)
                    .Select(row => Convert.ToString(row[UiStrings.bjO()]) + UiStrings.FieldSeparator() + Convert.ToString(row[UiStrings.bjo()]) +
                                   UiStrings.Er() + Convert.ToString(row[UiStrings.z()]) + UiStrings.Ltz() +
                                   FormatAmount(ToDecimal(row[UiStrings.IF()])))
                    .ToList();
                if (rows.Rows.Count > 12)
                    lines.Add(UiStrings.bKY() + (rows.Rows.Count - 12).ToString(CultureInfo.InvariantCulture) + UiStrings.EU());
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bKy() + rows.Rows.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.bKZ(),
                    Detail = string.Join(Environment.NewLine + UiStrings.bjB(), lines) + Environment.NewLine + UiStrings.bKz()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bkA()); }
        }

        /// <summary>
        /// Warns about assets that are active, fully depreciated, and not disposed, held for sale,
        /// non-depreciable or idle. The warning mentions event activity in the year when there is
        /// any.
        /// </summary>
        private void CheckCompletedAssets(ReadinessResult f, DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                if (!MelroliaSchemaProbeCache.TableExists(_db, UiStrings.bKX())) { return; }
                List<DepreciationEngineService.AssetDueStatus> statuses = new DepreciationEngineService().GetDueStatus(fyEnd.Date);
                if (statuses == null || statuses.Count == 0) { return; }

                // Sorting by code with ordinal comparison keeps the list order the same regardless
                // of culture.
                List<DepreciationEngineService.AssetDueStatus> completed = statuses
                    .Where(a => a.IsActive && !a.IsDisposed && !a.IsHeldForSale && !a.IsNotDepreciable && !a.IsIdleStopped && a.IsCompleted)
                    .OrderBy(a => a.AssetCode, StringComparer.Ordinal)
                    .ToList();
                if (completed.Count == 0) { return; }

                bool hasEvents = false;
                // Without the asset-events schema, hasEvents stays false and the extra detail line
                // is left out.
                if (MelroliaSchemaContract.HasAssetEventsSchema(_db))
                {
                    hasEvents = ToInt(_db.ExecuteScalar(
                        UiStrings.bka(),
                        new MySqlParameter(UiStrings.bjh(), MySqlDbType.Date) { Value = fyStart.Date },
                        new MySqlParameter(UiStrings.biU(), MySqlDbType.Date) { Value = fyEnd.Date })) > 0;
                }

                List<string> lines = completed.Take(12).Select(a => a.AssetCode + UiStrings.FieldSeparator() + a.AssetName).ToList();
                if (completed.Count > 12)
                    lines.Add(UiStrings.bKY() + (completed.Count - 12).ToString(CultureInfo.InvariantCulture) + UiStrings.EU());
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bkB() + completed.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.bkb(),
                    Detail = string.Join(Environment.NewLine + UiStrings.bjB(), lines) + Environment.NewLine + UiStrings.bkC() +
                             (hasEvents ? Environment.NewLine + UiStrings.bkc() : string.Empty)
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bkD()); }
        }

        /// <summary>
        /// Reconciles the asset register with the ledger from fyStart to fyEnd, including disposed
        /// assets. Lists up to 12 unreconciled lines as a warning.
        /// </summary>
        private void CheckAssetReconciliation(ReadinessResult f, DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                if (!MelroliaSchemaProbeCache.TableExists(_db, UiStrings.bKX())) { return; }
                AssetReconciliationResult reconciliation = new AssetLedgerReconciliationService(_db).Build(new AssetRegisterQuery
                {
                    AsOfDate = fyEnd.Date,
                    FromDate = fyStart.Date,
                    IncludeDisposed = true
                });
                // No reconciliation, or one with no lines, adds nothing.
                if (reconciliation == null || reconciliation.Lines.Count == 0) { return; }
                List<AssetReconciliationLine> unreconciled = reconciliation.Unreconciled.ToList();
                if (unreconciled.Count == 0) { return; }

                // Each line shows the register amount, the ledger amount and the difference, and
                // adds the note only when it is not empty.
                List<string> lines = unreconciled.Take(12)
                    .Select(l => l.KindCaption + UiStrings.FieldSeparator() + l.AccountCode + UiStrings.FieldSeparator() + l.AccountName +
                                 UiStrings.ixD() + FormatAmount(l.RegisterAmount) + UiStrings.bkl() + FormatAmount(l.LedgerAmount) +
                                 UiStrings.bkn() + FormatAmount(l.Difference) +
                                 (l.Note.Length > 0 ? UiStrings.PayTypeSeparator() + l.Note : string.Empty))
                    .ToList();
                if (unreconciled.Count > 12)
                    lines.Add(UiStrings.bkd() + (unreconciled.Count - 12).ToString(CultureInfo.InvariantCulture) + UiStrings.EU());
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bkE() + fyEnd.ToString(UiStrings.hy(), CultureInfo.InvariantCulture) + UiStrings.bke() +
                            unreconciled.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.bkF(),
                    Detail = string.Join(Environment.NewLine + UiStrings.bjB(), lines) + Environment.NewLine + UiStrings.bkf()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.aFt()); }
        }

        /// <summary>
        /// Warns when either of two rule balances at the year end is larger than the tolerance. The
        /// second balance is negated before it is compared and shown.
        /// </summary>
        private void CheckPairedAccountBalances(ReadinessResult f, DateTime fyEnd)
        {
            try
            {
                Dictionary<string, decimal> balances = ChartComplianceValidator.QueryAccountBalances(
                    _db,
                    new string[] { UiStrings.bkG(), UiStrings.bkg() },
                    null,
                    fyEnd.Date.AddDays(1));
                // The dictionary indexer throws KeyNotFoundException when a key is missing. That
                // exception is caught below and recorded as a failed check.
                decimal firstBalance = balances[UiStrings.bkG()];
                decimal secondBalance = -balances[UiStrings.bkg()];
                decimal tolerance = ChartComplianceValidator.ReadMemoTolerance();
                // Both balances must be within the tolerance for the check to pass.
                if (Math.Abs(firstBalance) <= tolerance && Math.Abs(secondBalance) <= tolerance) { return; }
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bkH() + FormatAmount(firstBalance) + UiStrings.bkh() + FormatAmount(secondBalance) + UiStrings.bkI(),
                    Detail = UiStrings.bki()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bkJ()); }
        }

        /// <summary>
        /// Compares the inventory records with the ledger for the year and collects unmatched
        /// account rows plus leftover balances into one warning. The title counts lines, not
        /// accounts.
        /// </summary>
        private void CheckInventoryLedgerParity(ReadinessResult f, DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                if (!MelroliaSchemaProbeCache.TableExists(_db, UiStrings.bkj())) { return; }
                OpsInventoryReports.InventoryLedgerReconciliation reconciliation =
                    new OpsInventoryReports().ReconcileInventoryWithLedger(fyEnd.Date, fyStart.Date);
                if (reconciliation == null) { return; }

                decimal tolerance = ChartComplianceValidator.ReadMemoTolerance();
                List<string> lines = new List<string>();
                HashSet<int> reconciledAccounts = new HashSet<int>();
                if (reconciliation.ByAccount != null)
                {
                    foreach (DataRow row in reconciliation.ByAccount.Rows)
                    {
                        int accountId = ToInt(row[UiStrings.ey()]);
                        if (accountId > 0)
                            reconciledAccounts.Add(accountId);
                        // A null flag counts as not matched, just like false.
                        if (row[UiStrings.bkK()] == DBNull.Value || !Convert.ToBoolean(row[UiStrings.bkK()]))
                        {
                            string line = (Convert.ToString(row[UiStrings.z()]) + UiStrings.FieldSeparator() + Convert.ToString(row[UiStrings.aa()])).Trim() +
                                UiStrings.bkk() + FormatAmount(ToDecimal(row[UiStrings.bkL()])) +
                                UiStrings.bkl() + FormatAmount(ToDecimal(row[UiStrings.bkM()]));
                            decimal adjustment = ToDecimal(row[UiStrings.bkm()]);
                            // The adjustment is shown only when it is not zero.
                            if (adjustment != 0m)
                                line = line + UiStrings.bkN() + FormatAmount(adjustment);
                            line = line + UiStrings.bkn() + FormatAmount(ToDecimal(row[UiStrings.bkO()])) +
                                   UiStrings.bko() + FormatAmount(ToDecimal(row[UiStrings.bkP()])) + UiStrings.EU();
                            // Up to five stores for this account are added, largest absolute
                            // amount first, when any exist.
                            string stores = DescribeStoresForAccount(reconciliation.ByStore, accountId);
                            if (stores.Length > 0)
                                line = line + UiStrings.bkp() + stores;
                            lines.Add(line);
                        }
                    }
                }

                // Starts with every account that appeared in the reconciliation, matched or not.
                HashSet<int> accountsToCheck = new HashSet<int>(reconciledAccounts);
                int inventoryAccountId = ResolvePostingAccount(UiStrings.bkQ());
                // The configured inventory account is checked on its own only when the
                // reconciliation did not include it. It is then also added to the set for the
                // query below.
                if (inventoryAccountId > 0 && !reconciledAccounts.Contains(inventoryAccountId))
                {
                    accountsToCheck.Add(inventoryAccountId);
                    decimal balance = AccountBalance(new int[] { inventoryAccountId }, fyEnd, false);
                    if (Math.Abs(balance) > tolerance)
                        lines.Add(DescribeAccount(inventoryAccountId) + UiStrings.bkq() + FormatAmount(balance) + UiStrings.bkR());
                }

                if (accountsToCheck.Count > 0)
                {
                    // The account ids are written straight into the SQL as invariant-culture
                    // integers, and the list is repeated in three places of the query.
                    string idList = string.Join(UiStrings.ld(), accountsToCheck.Select(id => id.ToString(CultureInfo.InvariantCulture)));
                    DataTable rows = _db.GetData(
                        UiStrings.bkr() + idList + UiStrings.bkS() + idList + UiStrings.bks() + idList + UiStrings.bHC() +
                        AccountBalanceAnchorSql.LowerBoundClause(UiStrings.bgZ(), UiStrings.bgz()) +
                        PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.bKi(),
                        new MySqlParameter(UiStrings.bHA(), MySqlDbType.DateTime) { Value = fyEnd.Date.AddDays(1) },
                        new MySqlParameter(UiStrings.bgz(), MySqlDbType.DateTime) { Value = fyEnd.Date });
                    if (rows != null)
                    {
                        foreach (DataRow row in rows.Rows)
                        {
                            decimal amount = ToDecimal(row[UiStrings.bCy()]);
                            // Amounts within the tolerance are not reported.
                            if (Math.Abs(amount) <= tolerance) { continue; }
                            lines.Add(Convert.ToString(row[UiStrings.z()]) + UiStrings.FieldSeparator() + Convert.ToString(row[UiStrings.aa()]) +
                                      UiStrings.bkT() + FormatAmount(amount) + UiStrings.bkt());
                        }
                    }
                }

                if (lines.Count == 0) { return; }
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bkU() + fyEnd.ToString(UiStrings.hy(), CultureInfo.InvariantCulture) + UiStrings.bke() +
                            lines.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.bkF(),
                    Detail = string.Join(Environment.NewLine + UiStrings.bjB(), lines) + Environment.NewLine + UiStrings.bku()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bkV()); }
        }

        /// <summary>
        /// Returns up to five store and amount pairs for the account, ordered by absolute amount
        /// from largest down. A trailing marker is added when more than five exist. Returns empty
        /// when nothing matches.
        /// </summary>
        private static string DescribeStoresForAccount(DataTable byStore, int accountId)
        {
            if (byStore == null || byStore.Rows.Count == 0) { return string.Empty; }
            List<DataRow> rows = byStore.Rows.Cast<DataRow>()
                .Where(row => ToInt(row[UiStrings.ey()]) == accountId)
                .OrderByDescending(row => Math.Abs(ToDecimal(row[UiStrings.bkL()])))
                .ToList();
            if (rows.Count == 0) { return string.Empty; }
            return string.Join(UiStrings.Lh(), rows.Take(5).Select(row => Convert.ToString(row[UiStrings.Xo()]) + UiStrings.FieldSeparator() +
                                                                        FormatAmount(ToDecimal(row[UiStrings.bkL()])))) +
                   (rows.Count > 5 ? UiStrings.bBF() : string.Empty);
        }

        /// <summary>
        /// Compares two rule accounts at the year end, with the second one negated. Warns when the
        /// rounded gap is half a cent or more. For example, first 1000.00 and second -998.50 give
        /// 1000.00 - 998.50 = 1.50, which is listed.
        /// </summary>
        private void CheckAccountPairDifference(ReadinessResult f, DateTime fyEnd)
        {
            try
            {
                int firstAccountId = ResolvePostingAccount(UiStrings.bkv());
                int secondAccountId = ResolvePostingAccount(UiStrings.bkW());
                // The check is skipped when either rule is unresolved or both rules resolve to the
                // same account.
                if (firstAccountId <= 0 || secondAccountId <= 0 || firstAccountId == secondAccountId) { return; }
                decimal firstBalance = AccountBalance(new int[] { firstAccountId }, fyEnd, false);
                decimal secondBalance = -AccountBalance(new int[] { secondAccountId }, fyEnd, false);
                decimal difference = MelroliaDecimalPrecision.RoundToMoney(firstBalance - secondBalance);
                if (Math.Abs(difference) < 0.005m) { return; }
                f.Items.Add(new ReadinessItem
                {
                    Title = UiStrings.bkw() + firstBalance.ToString(UiStrings.hm(), CultureInfo.InvariantCulture) +
                            UiStrings.bkX() + secondBalance.ToString(UiStrings.hm(), CultureInfo.InvariantCulture) +
                            UiStrings.bKO() + difference.ToString(UiStrings.hm(), CultureInfo.InvariantCulture) + UiStrings.EU(),
                    Detail = UiStrings.bkx()
                });
            }
            catch (Exception ex) { RecordFailure(ex, UiStrings.bkY()); }
        }

        /// <summary>
        /// Passes only a year that ends exactly one day before the same date twelve months later.
        /// For example, 2024-07-01 to 2025-09-30 adds a warning showing 15 months.
        /// </summary>
        private static void CheckFiscalYearLength(ReadinessResult f, DateTime fyStart, DateTime fyEnd)
        {
            if (fyEnd.Date == fyStart.Date.AddMonths(12).AddDays(-1)) { return; }
            int months = FiscalYearMonths(fyStart, fyEnd);
            f.Items.Add(new ReadinessItem
            {
                Title = UiStrings.bky() + months.ToString(CultureInfo.InvariantCulture) + UiStrings.bKu(),
                Detail = UiStrings.bkZ()
            });
        }

        /// <summary>
        /// Returns whether the current chart standard is Uas2026. If reading the standard throws,
        /// every name in Uas2026CheckNames is recorded as unevaluated, the exception is stored
        /// once, and false is returned.
        /// </summary>
        private bool IsUas2026Chart(ReadinessResult f)
        {
            Exception failure = null;
            try
            {
                return ChartStandardResolver.Current == ChartStandard.Uas2026;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            // Names are recorded with null exceptions so that the single stored failure is not
            // repeated once per check.
            foreach (string check in Uas2026CheckNames)
            {
                RecordFailure(null, check);
            }
            _checkFailures.Add(failure);
            return false;
        }

        /// <summary>
        /// Returns 0 for a missing or unresolved rule. Every caller treats a non-positive id as not
        /// configured and skips its check.
        /// </summary>
        private static int ResolvePostingAccount(string ruleKey)
        {
            PostingAccountSettingsService.PostingRuleResolution resolution =
                new PostingAccountSettingsService().GetRuleResolution(ruleKey, 0, null, false);
            if (resolution == null || !resolution.IsResolved) { return 0; }
            return resolution.EffectiveAccountID;
        }

        /// <summary>
        /// Returns the account balance as of the end of asOf, rounded to money. Non-positive and
        /// duplicate ids are dropped first, and an empty list returns 0 without any query.
        /// </summary>
        private decimal AccountBalance(IEnumerable<int> accountIds, DateTime asOf, bool includeExtraFilter)
        {
            List<int> ids = accountIds == null ? new List<int>() : accountIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) { return 0m; }
            // The constant 7 is passed as an integer parameter next to the exclusive upper bound
            // and the anchor date.
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.bHA(), MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
                new MySqlParameter(UiStrings.bgz(), MySqlDbType.DateTime) { Value = asOf.Date },
                new MySqlParameter(UiStrings.bgD(), MySqlDbType.Int32) { Value = 7 }
            };
            string idList = BuildIdParameters(ids, parameters);
            // A null or DBNull result becomes 0 before rounding.
            return MelroliaDecimalPrecision.RoundToMoney(ToDecimal(_db.ExecuteScalar(
                UiStrings.bkz() + idList + UiStrings.bHC() + (includeExtraFilter ? UiStrings.bLA() : string.Empty) +
                AccountBalanceAnchorSql.LowerBoundClause(UiStrings.bgZ(), UiStrings.bgz()) +
                PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.axF(),
                parameters.ToArray())));
        }

        /// <summary>
        /// Appends one Int32 parameter per id, named by a prefix plus its index, and returns the
        /// names joined for use in the SQL. For example, three ids give names ending in 0, 1 and 2.
        /// </summary>
        private static string BuildIdParameters(List<int> ids, List<MySqlParameter> parameters)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                string name = UiStrings.adn() + i.ToString(CultureInfo.InvariantCulture);
                names.Add(name);
                parameters.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = ids[i] });
            }
            return string.Join(UiStrings.jw(), names);
        }

        /// <summary>
        /// Returns the account's code and name, or just the id as text when the query finds no row.
        /// </summary>
        private string DescribeAccount(int accountId)
        {
            DataTable rows = _db.GetData(
                UiStrings.bHn(),
                new MySqlParameter(UiStrings.adn(), MySqlDbType.Int32) { Value = accountId });
            if (rows != null && rows.Rows.Count != 0)
                return Convert.ToString(rows.Rows[0][UiStrings.z()]) + UiStrings.FieldSeparator() + Convert.ToString(rows.Rows[0][UiStrings.aa()]);
            return accountId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when the lookup returns any non-null value. The extra condition is added only when
        /// the schema probe finds the column.
        /// </summary>
        private bool IsClosingStepRecorded(int fiscalYearId, string stepName)
        {
            string extraCondition = MelroliaSchemaProbeCache.ColumnExists(_db, UiStrings.bLa(), UiStrings.bLB()) ? UiStrings.bLb() : string.Empty;
            object value = _db.ExecuteScalar(
                UiStrings.bLC() + extraCondition + UiStrings.bLc(),
                new MySqlParameter(UiStrings.bLD(), MySqlDbType.VarChar) { Value = stepName },
                new MySqlParameter(UiStrings.BdH(), MySqlDbType.Int32) { Value = fiscalYearId });
            return value != null && value != DBNull.Value;
        }

        /// <summary>
        /// Null and DBNull become 0. Any other value goes through Convert.ToInt32, which throws on
        /// values that cannot be converted.
        /// </summary>
        private static int ToInt(object value)
        {
            if (value != null && value != DBNull.Value)
                return Convert.ToInt32(value);
            return 0;
        }

        private static string FormatAmount(decimal value)
        {
            return value.ToString(UiStrings.hm(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts whole months, one fewer when the end day is earlier than the start day. For
        /// example, 2024-03-15 to 2025-03-14 gives 12 - 1 = 11. Negative results are clamped to 0.
        /// </summary>
        private static int FullMonthsBetween(DateTime from, DateTime to)
        {
            int months = (to.Year - from.Year) * 12 + (to.Month - from.Month);
            if (to.Day < from.Day)
                months--;
            return months >= 0 ? months : 0;
        }

        /// <summary>
        /// Null and DBNull become 0m. Any other value goes through Convert.ToDecimal.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value != null && value != DBNull.Value)
                return Convert.ToDecimal(value);
            return 0m;
        }

        /// <summary>
        /// Records the check name once but keeps every non-null exception, so one check failing
        /// twice logs both exceptions under one name.
        /// </summary>
        private void RecordFailure(Exception ex, string checkName)
        {
            if (!_failedChecks.Contains(checkName))
                _failedChecks.Add(checkName);
            if (ex != null)
                _checkFailures.Add(ex);
        }
    }
}
