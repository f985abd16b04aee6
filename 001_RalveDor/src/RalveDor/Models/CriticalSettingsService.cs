/*
 * Checks four groups of critical accounting settings: required posting rules left unbound, POS
 * terminals without an allowed cash account, active payment cards lacking a clearing account, and
 * cash accounts not covered by cash-flow rules. Each check returns a count, or -1 when it could
 * not run. GetSummary runs all four, collects their failures through a per-thread sink, logs them
 * as one message and skips a repeat of the same failed set. A summary with no failed check is
 * cached for five minutes; required rules can also be bound automatically by stored default code
 * after an account-type check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Settings;

namespace RalveDor.Models
{
    /// <summary>
    /// خدمة فحص الإعدادات الحرجة (قواعد الترحيل + نوع الحسابات + صناديق POS + بطاقات الدفع).
    /// تُستخدم من واجهة فحص الإعدادات ومن حارس لوحة التحكم لإظهار تحذير ثابت
    /// عند وجود نقص في الإعدادات الحرجة.
    /// </summary>
    public static class CriticalSettingsService
    {
        /// <summary>
        /// Every Count method returns this when the database is not applied or its query throws;
        /// CriticalSummary treats any negative count as a failed inspection.
        /// </summary>
        public const int InspectionFailed = -1; // sentinel = فشل الاستعلام، لا قيمة فعلية

        /// <summary>
        /// Each thread sees its own sink, so only the thread running GetSummary gathers problems
        /// into its list; other threads and direct calls log at once.
        /// </summary>
        [ThreadStatic]
        private static List<InspectionRecord> _inspectionSink;

        /// <summary>
        /// While GetSummary has a sink set, the problem is only collected and logged later as part
        /// of one combined message; otherwise it is logged alone right away.
        /// </summary>
        private static void LogProblem(string part, Exception ex)
        {
            InspectionRecord problem = new() { Part = part, Detail = ex == null ? string.Empty : ex.Message };
            List<InspectionRecord> sink = _inspectionSink;
            if (sink != null) { sink.Add(problem); return; }
            LogInspectionProblems(new List<InspectionRecord> { problem });
        }

        private static readonly object InspectionStateSync = new();
        /// <summary>
        /// Comma-joined part names of the last logged failure set, used to avoid logging the same
        /// set twice in a row.
        /// </summary>
        private static string _lastInspectionSignature;

        /// <summary>
        /// An empty or null list resets the stored signature, so a later failure is logged again.
        /// For example, POS fails (logged), POS fails again (skipped), all pass (reset), POS fails
        /// (logged).
        /// </summary>
        private static void LogInspectionProblems(List<InspectionRecord> problems)
        {
            string signature = problems == null || problems.Count == 0 ? null : string.Join(", ", problems.Select(static p => p.Part));
            lock (InspectionStateSync)
            {
                if (signature == null) { _lastInspectionSignature = null; return; }
                if (string.Equals(_lastInspectionSignature, signature, StringComparison.Ordinal))
                    return;
                _lastInspectionSignature = signature;
            }
            // Logging happens outside the lock; only the signature check and update are guarded.
            DaqiqErrorHandling.LogError(
                "تعذر فحص الإعدادات الحرجة بالكامل: " + string.Join("؛ ", problems.Select(static p => p.Part + ": " + p.Detail)),
                DaqiqErrorCategory.Accounting, $"{nameof(CriticalSettingsService)}.{nameof(LogInspectionProblems)}", null, nameof(CriticalSettingsService),
                "لن يُعتبر النظام سليماً حتى يكتمل فحص: " + signature + ".");
        }

        // ----------------- قواعد الترحيل المطلوبة -----------------

        /// <summary>
        /// يعدّ قواعد الترحيل المطلوبة الناقصة كما تعيدها خدمة إعدادات حسابات الترحيل.
        /// </summary>
        public static int CountMissingPostingRules()
        {
            // A null result table counts as zero missing rules.
            if (!DatabaseAccess.IsDatabaseApplied) return InspectionFailed;
            try
            {
                PostingAccountSettingsService service = new();
                DataTable missing = service.GetMissingRequiredRules(null);
                return missing == null ? 0 : missing.Rows.Count;
            }
            catch (Exception ex)
            {
                LogProblem("قواعد الترحيل", ex);
                return InspectionFailed;
            }
        }

        // ----------------- نوع الحساب المتوقع لكل قاعدة ترحيل -----------------
        // المفاتيح هي RuleKey في acc_PostingAccountRules والقيم هي ExpectedAccountType.
        public static Dictionary<string, string> GetExpectedAccountTypes()
        {
            // Discards the failure flag, so callers of this overload cannot tell a failed load
            // from an empty rule table.
            return GetExpectedAccountTypes(out _);
        }

        /// <summary>
        /// Returns an empty map with loadFailed false when the database is not applied, and a
        /// partial or empty map with loadFailed true when the query throws.
        /// </summary>
        private static Dictionary<string, string> GetExpectedAccountTypes(out bool loadFailed)
        {
            loadFailed = false;
            // Keys compare case-insensitively, so rule keys differing only in case collapse and
            // the later row wins.
            Dictionary<string, string> expected = new(StringComparer.OrdinalIgnoreCase);
            if (!DatabaseAccess.IsDatabaseApplied)
                return expected;

            try
            {
                using DatabaseAccess cls = new();
                DataTable rulesTable = cls.GetData(
                    @"SELECT RuleKey, ExpectedAccountType
                      FROM acc_PostingAccountRules",
                    null);

                foreach (DataRow row in rulesTable.Rows)
                {
                    string key = Convert.ToString(row["RuleKey"]);
                    string expectedType = Convert.ToString(row["ExpectedAccountType"]);
                    expected[key] = expectedType;
                }
            }
            catch (Exception ex)
            {
                loadFailed = true;
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    $"{nameof(CriticalSettingsService)}.{nameof(GetExpectedAccountTypes)}",
                    null, nameof(CriticalSettingsService),
                    "تعذر تحميل أنواع الحسابات المتوقعة لقواعد الترحيل.",
                    null, null, null,
                    DaqiqErrorSeverity.Error);
            }

            return expected;
        }

        // ----------------- التحقق من نوع حساب واحد -----------------

        /// <summary>
        /// يسترجع AccountType لحساب معطى من جدول acc_Accounts.
        /// يعيد string.Empty إذا لم يوجد الحساب.
        /// </summary>
        public static string GetAccountType(int accountId)
        {
            // Non-positive ids and an unapplied database both yield an empty string, which
            // ValidateAccountTypeForRule treats as unknown and lets pass.
            if (accountId <= 0) return string.Empty;
            if (!DatabaseAccess.IsDatabaseApplied) return string.Empty;

            try
            {
                using DatabaseAccess cls = new();
                object rawType = cls.ExecuteScalar(
                    "SELECT AccountType FROM acc_Accounts WHERE AccountID = @Id LIMIT 1",
                    new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = accountId } });
                return (rawType == null || rawType == DBNull.Value)
                    ? string.Empty
                    : Convert.ToString(rawType);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, $"{nameof(CriticalSettingsService)}.{nameof(GetAccountType)}",
                    null, nameof(CriticalSettingsService),
                    "تعذر قراءة نوع الحساب.",
                    null, nameof(accountId), accountId.ToString(),
                    DaqiqErrorSeverity.Error);

                // Unlike the count checks, a read failure is logged and then rethrown as a
                // user-facing error, so it propagates through ValidateAccountTypeForRule and
                // AutoBindMissingRulesByDefaultCode.
                throw DaqiqErrorHandling.MarkUserFacing<InvalidOperationException>(new InvalidOperationException(
                    "حدث خطأ في التحقق من نوع الحساب." + Environment.NewLine +
                    "يرجى مراجعة ملف الأخطاء.", ex));
            }
        }

        /// <summary>
        /// يُعيد null إذا كان الحساب من النوع المتوقع للقاعدة، أو نصاً وصفيّاً
        /// للخطأ يصلح للعرض للمستخدم إذا كان النوع خاطئاً.
        /// يتجاوز الحالة إذا لم يُحدّد النوع المتوقع (expectedType = فارغ) أو
        /// الحساب غير مرتبط أصلاً أو لم يُعرف نوعه.
        /// </summary>
        public static string ValidateAccountTypeForRule(string ruleKey, string expectedType, int accountId)
        {
            if (string.IsNullOrWhiteSpace(expectedType) || accountId <= 0)
                return null;

            string actualType = GetAccountType(accountId);
            if (string.IsNullOrWhiteSpace(actualType))
                return null;

            // Case-insensitive, so an expected type "C" accepts an account stored as "c".
            if (string.Equals(actualType, expectedType, StringComparison.OrdinalIgnoreCase))
                return null;

            return "القاعدة «" + ruleKey + "» يجب أن ترتبط بحساب من نوع «" + BilingualLabel(expectedType)
                   + "» لكن الحساب المُختار من نوع «" + BilingualLabel(actualType) + "».";
        }

        /// <summary>
        /// Trims and lower-cases only for the match; an unknown type is returned in its original
        /// form, and null becomes an empty string.
        /// </summary>
        private static string BilingualLabel(string accountType)
        {
            string normalized = (accountType ?? string.Empty).Trim().ToLowerInvariant();
            return normalized switch
            {
                "c" => "أصول (Asset)",
                "d" => "خصوم (Liability)",
                "r" => "إيرادات (Revenue)",
                "e" => "مصروفات (Expense)",
                "e_" => "حقوق ملكية (Equity)",
                _ => accountType ?? string.Empty
            };
        }

        // ----------------- الربط التلقائي لقواعد الترحيل -----------------

        /// <summary>
        /// يبحث عن قواعد الترحيل المطلوبة غير المرتبطة (AccountID صفر أو فارغ) ولديها
        /// DefaultCode مخزّن، ثم <b>يتحقّق من النوع</b> قبل ربط الحساب.
        /// كل قاعدة تعذّر ربطها تُضاف إلى «<see cref="AutoBindResult.NotFound"/>» مع السبب.
        /// </summary>
        public static AutoBindResult AutoBindMissingRulesByDefaultCode(int userId)
        {
            AutoBindResult result = new();
            // The check is done before any update so that no rule is bound without its type guard
            // when the expected types could not be read.
            Dictionary<string, string> expectedTypesByRule = GetExpectedAccountTypes(out bool expectedTypesFailed);
            if (expectedTypesFailed)
                throw new InvalidOperationException(
                    "تعذر قراءة أنواع الحسابات المتوقعة لقواعد الترحيل. لم يُنفَّذ الربط التلقائي. راجع سجل الأخطاء ثم أعد المحاولة.");

            PostingAccountSettingsService repo = new();
            DataTable rules = repo.GetRulesTable();

            using DatabaseAccess cls = new();
            foreach (DataRow row in rules.Rows)
            {
                // A null IsRequired counts as required; only rules that are required and have no
                // positive AccountID are processed.
                bool isRequired = row["IsRequired"] == DBNull.Value
                    || Convert.ToBoolean(row["IsRequired"]);
                int currentAccountId = row["AccountID"] == DBNull.Value
                    ? 0 : Convert.ToInt32(row["AccountID"]);

                if (!isRequired || currentAccountId > 0) continue;

                string ruleKey = Convert.ToString(row["RuleKey"]);
                string ruleName = Convert.ToString(row["RuleName"]);
                string defaultCode = (Convert.ToString(row["DefaultCode"]) ?? string.Empty).Trim();

                // Three outcomes land in NotFound with a reason: no default code, code not found
                // in acc_Accounts, or account type mismatch.
                if (defaultCode.Length == 0)
                {
                    result.NotFound.Add(new MissingRuleBindInfo
                    {
                        RuleKey = ruleKey,
                        RuleName = ruleName,
                        SuggestedCode = ClsKeys.IDisplay,
                        Reason = "القاعدة مطلوبة، غير مرتبطة، ولا تحمل رمزاً مرجعياً في قاعدة البيانات"
                    });
                    continue;
                }

                // Only the first account with this exact code is used.
                DataTable accountData = cls.GetData(
                    @"SELECT AccountID FROM acc_Accounts WHERE AccountCode = @Code LIMIT 1",
                    new[] { new MySqlParameter("@Code", MySqlDbType.VarChar) { Value = defaultCode } });
                if (accountData == null || accountData.Rows.Count == 0)
                {
                    result.NotFound.Add(new MissingRuleBindInfo
                    {
                        RuleKey = ruleKey,
                        RuleName = ruleName,
                        SuggestedCode = defaultCode,
                        Reason = "الرمز المرجعي غير موجود في جدول الحسابات الحالي"
                    });
                    continue;
                }

                int resolvedAccountId = Convert.ToInt32(accountData.Rows[0]["AccountID"]);

                // ===== حراسة النوع: القاعدة وحسابها يجب أن يتطابقا =====
                expectedTypesByRule.TryGetValue(ruleKey, out string expectedType);
                // Any exception thrown while reading the account type leaves this loop, so the
                // remaining rules are not processed and the method does not return a result.
                string typeMismatch = ValidateAccountTypeForRule(ruleKey, expectedType, resolvedAccountId);
                if (typeMismatch != null)
                {
                    result.NotFound.Add(new MissingRuleBindInfo
                    {
                        RuleKey = ruleKey,
                        RuleName = ruleName,
                        SuggestedCode = defaultCode,
                        Reason = typeMismatch
                    });
                    continue;
                }

                // The update is keyed by RuleKey alone, so every rule row sharing that key
                // receives the account.
                cls.RunSql(
                    "UPDATE acc_PostingAccountRules SET AccountID = @Aid WHERE RuleKey = @Rk",
                    new[]
                    {
                        new MySqlParameter("@Aid", MySqlDbType.Int32) { Value = resolvedAccountId },
                        new MySqlParameter("@Rk", MySqlDbType.VarChar) { Value = ruleKey }
                    });

                // Counted as soon as the update runs, before the audit entry, so an audit failure
                // below does not reduce BoundCount or undo the binding.
                result.BoundCount++;

                try
                {
                    AuditTrailService audit = new(null);
                    audit.Log(
                        actionCode: "SettingsChanged",
                        entityName: "PostingAccountRuleRow",
                        entityRef: ruleKey,
                        details: $"تمّ ربط قاعدة ترحيل « {ruleName} » تلقائيّاً بالحساب « {defaultCode} » بناء على القيمة المرجعيّة في الإعداد، " +
                                 $"بعد التحقق من تطابق نوع الحساب.",
                        userId);
                }
                catch (Exception ex)
                {
                    // Audit failures are only logged, so the loop goes on with the next rule.
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Data,
                        $"{nameof(CriticalSettingsService)}.{nameof(AutoBindMissingRulesByDefaultCode)}",
                        null, nameof(CriticalSettingsService),
                        $"تحذير: تمّ ربط قاعدة « {ruleName} » بـ « {defaultCode} » لكن فشل تسجيل العملية في سجل التدقيق.",
                        null, "PostingAccountRuleRow", ruleKey,
                        DaqiqErrorSeverity.Error);
                }
            }

            return result;
        }

        // ----------------- صناديق POS ونوع الحساب -----------------

        /// <summary>
        /// يتحقّق أن رمز الحساب يطابق أحد صناديق POS المعتمدة.
        /// </summary>
        public static bool IsAllowedPosCashAccount(string accountCode)
        {
            // Blank or null codes are rejected before the chart map is consulted.
            string normalizedCode = (accountCode ?? string.Empty).Trim();
            if (normalizedCode.Length == 0)
                return false;

            return UasChartMap.Position.PosCashAccounts.Matches(normalizedCode);
        }

        /// <summary>
        /// يفحص كل نافذة POS في جدول tbcm_pos_POSSettings:
        ///   1) هل الحساب مرتبط أصلاً؟
        ///   2) هل رمز الحساب ضمن الصناديق المعتمدة فقط؟
        /// </summary>
        public static int CountInvalidPosTerminals()
        {
            if (!DatabaseAccess.IsDatabaseApplied) return InspectionFailed;
            // When POS is hidden for the business type, the check counts as passed with zero
            // rather than failed.
            if (!DaqiqBusinessTypeService.IsPosVisible()) return 0;
            try
            {
                using DatabaseAccess cls = new();
                // The LEFT JOIN keeps terminals whose account no longer exists; their AccountCode
                // comes back null and they count as invalid.
                DataTable terminalsTable = cls.GetData(
                    @"SELECT s.DefaultCashierAccountID, a.AccountCode
                      FROM tbcm_pos_POSSettings s
                      LEFT JOIN acc_Accounts a ON a.AccountID = s.DefaultCashierAccountID",
                    null);

                int invalid = 0;
                foreach (DataRow row in terminalsTable.Rows)
                {
                    int accountId = row["DefaultCashierAccountID"] == DBNull.Value
                        ? 0 : Convert.ToInt32(row["DefaultCashierAccountID"]);
                    string accountCode = Convert.ToString(row["AccountCode"]);

                    // For example, a terminal with account id 0, one pointing to a missing
                    // account, and one whose code is not an allowed POS cash account each add one.
                    if (accountId <= 0
                        || string.IsNullOrWhiteSpace(accountCode)
                        || !IsAllowedPosCashAccount(accountCode))
                    {
                        invalid++;
                    }
                }
                return invalid;
            }
            catch (Exception ex)
            {
                LogProblem("صناديق POS", ex);
                return InspectionFailed;
            }
        }

        // ----------------- بطاقات الدفع غير الصحيحة -----------------

        /// <summary>
        /// يعدّ بطاقات الدفع الفعّالة التي ينقصها حساب تسوية.
        /// </summary>
        public static int CountInvalidPaymentCards()
        {
            if (!DatabaseAccess.IsDatabaseApplied) return InspectionFailed;
            // Skipped, returning 0, only when both POS and inventory are hidden for the business
            // type.
            if (!DaqiqBusinessTypeService.IsPosVisible() && !DaqiqBusinessTypeService.IsInventoryAndWarehousesVisible())
                return 0;
            try
            {
                using DatabaseAccess cls = new();
                // Counts active cards whose clearing account is null or not positive.
                object raw = cls.ExecuteScalar(@"SELECT COUNT(*) FROM tbfn_cards WHERE IsActive = 1 AND (ClearingAccountID IS NULL OR ClearingAccountID <= 0)", null);
                return raw == null || raw == DBNull.Value ? 0 : Convert.ToInt32(raw);
            }
            catch (Exception ex)
            {
                LogProblem("بطاقات الدفع", ex);
                return InspectionFailed;
            }
        }

        // ----------------- الحسابات النقدية/البنكية غير المشمولة في القواعد -----------------

        /// <summary>
        /// يعدّ الحسابات النقدية/البنكية التي لا تغطيها قواعد تدفق الصندوق.
        /// </summary>
        public static int CountUncoveredCashAccounts()
        {
            if (!DatabaseAccess.IsDatabaseApplied) return InspectionFailed;
            try
            {
                CashFlowRuleRepository repo = new();
                // The two out values from the repository are discarded; only the count is used.
                return repo.CountUncoveredCashAccounts(out _, out _, null);
            }
            catch (Exception ex)
            {
                LogProblem("تغطية الحسابات النقدية", ex);
                return InspectionFailed;
            }
        }

        // ----------------- ملخّص الفحص -----------------

        public static void InvalidateSummaryCache()
        {
            // Resetting the timestamp as well makes the next GetSummary recompute even if a
            // summary is reassigned without a fresh time.
            lock (SummarySync)
            {
                _cachedSummary = null;
                _summaryCachedAtUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Registers the cache reset with the database context and business type services so their
        /// invalidation callbacks clear the stored summary.
        /// </summary>
        static CriticalSettingsService()
        {
            DaqiqDatabaseContext.Register(nameof(CriticalSettingsService), InvalidateSummaryCache);
            DaqiqBusinessTypeService.RegisterTypeInvalidator(nameof(CriticalSettingsService), InvalidateSummaryCache);
        }

        private static readonly object SummarySync = new();
        private static CriticalSummary _cachedSummary;
        private static DateTime _summaryCachedAtUtc = DateTime.MinValue;
        /// <summary>
        /// How long a fully successful summary stays valid before GetSummary queries again.
        /// </summary>
        private static readonly TimeSpan SummaryTtl = TimeSpan.FromMinutes(5);

        public sealed class CriticalSummary
        {
            public int MissingPostingRules { get; set; }
            public int InvalidPosTerminals { get; set; }
            public int InvalidPaymentCards { get; set; }
            public int UncoveredCashAccounts { get; set; }

            /// <summary>
            /// True when any count holds a negative value such as InspectionFailed.
            /// </summary>
            public bool HadInspectionFailure
                => MissingPostingRules < 0 || InvalidPosTerminals < 0 || InvalidPaymentCards < 0 || UncoveredCashAccounts < 0;

            /// <summary>
            /// Negative counts are clamped to zero so a failed check adds nothing; for example,
            /// counts -1, 2, 0, 3 give a Total of 5 while HadInspectionFailure is true.
            /// </summary>
            public int Total => Math.Max(MissingPostingRules, 0)
                              + Math.Max(InvalidPosTerminals, 0)
                              + Math.Max(InvalidPaymentCards, 0)
                              + Math.Max(UncoveredCashAccounts, 0);

            /// <summary>
            /// Lists every non-zero count, failed ones included. For -1, 2, 0, 3 this gives
            /// "Posting Rules: Inspection failed - review required, POS Terminals: 2, TestKey: 3".
            /// </summary>
            public string BuildDetailsText()
            {
                List<string> parts = new();
                if (MissingPostingRules != 0) parts.Add("Posting Rules: " + Display(MissingPostingRules));
                if (InvalidPosTerminals != 0) parts.Add("POS Terminals: " + Display(InvalidPosTerminals));
                if (InvalidPaymentCards != 0) parts.Add("Payment Cards: " + Display(InvalidPaymentCards));
                if (UncoveredCashAccounts != 0) parts.Add("TestKey: " + Display(UncoveredCashAccounts));

                return parts.Count == 0 ? "Critical settings are valid." : string.Join(", ", parts);
            }

            private static string Display(int value)
                => value < 0 ? "Inspection failed - review required" : value.ToString();
        }

        public static CriticalSummary GetSummary()
        {
            // The lock covers only the cache read; the checks below run unlocked, so concurrent
            // callers may compute at the same time and the last one to finish overwrites the
            // cache.
            lock (SummarySync)
            {
                if (_cachedSummary != null && (DateTime.UtcNow - _summaryCachedAtUtc) < SummaryTtl)
                    return _cachedSummary;
            }

            // Without an applied database, every count is marked failed; this result is neither
            // logged nor cached.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                return new CriticalSummary
                {
                    MissingPostingRules = -1, InvalidPosTerminals = -1,
                    InvalidPaymentCards = -1, UncoveredCashAccounts = -1
                };
            }

            List<InspectionRecord> problems = new();
            // Installs the sink for this thread so each count's failure is collected instead of
            // logged one by one.
            _inspectionSink = problems;
            CriticalSummary summary;
            try
            {
                summary = new CriticalSummary
                {
                    MissingPostingRules = CountMissingPostingRules(),
                    InvalidPosTerminals = CountInvalidPosTerminals(),
                    InvalidPaymentCards = CountInvalidPaymentCards(),
                    UncoveredCashAccounts = CountUncoveredCashAccounts()
                };
            }
            finally
            {
                // Cleared in finally so later direct calls on this thread log immediately even if
                // a count throws.
                _inspectionSink = null;
            }

            // Called even with an empty list so that a fully successful run resets the repeat
            // suppression.
            LogInspectionProblems(problems);

            // Only a summary with no failed checks is cached, so a failing check is retried on
            // every call until it passes.
            if (summary.MissingPostingRules >= 0 && summary.InvalidPosTerminals >= 0
                && summary.InvalidPaymentCards >= 0 && summary.UncoveredCashAccounts >= 0)
            {
                lock (SummarySync)
                {
                    _cachedSummary = summary;
                    _summaryCachedAtUtc = DateTime.UtcNow;
                }
            }
            return summary;
        }

        /// <summary>
        /// One failed check: the part name used in the log signature and the exception message, or
        /// an empty string when there is no exception.
        /// </summary>
        private sealed class InspectionRecord
        {
            public string Part;
            public string Detail;
        }
    }
}
