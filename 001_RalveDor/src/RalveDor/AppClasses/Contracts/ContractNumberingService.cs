/*
 * Generates, previews and stores contract numbers in the MySQL contracts table, built from a
 * configurable token pattern such as the default {CO}.{ACT}.{BR}.{YY}.{SEQ:3}. Settings are loaded
 * and validated, then rendered through Render and Tok. Rendering with a null sequence yields the
 * scope, which keys a per-scope counter. Rendering with a sequence yields the full number.
 * AssignNext takes a MySQL named lock per scope, reads the highest stored sequence with FOR
 * UPDATE, writes number, scope and sequence, and then releases the lock. AssignManual validates
 * and stores a user-entered number, and both assignment methods require an ambient transaction
 * already open on the shared DatabaseAccess instance.
 */
using System;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// خدمة ترقيم العقود (ContractNumberingService).
    ///
    /// البنيَة:
    ///   مفردات القالب {CO}.{ACT}.{BR}.{YY}.{SEQ:3}
    ///   النطاق = الرقم بدون التسلسل ⇒ عدّاد مستقل لكل نطاق.
    ///   الأعمدة في جدول contracts:
    ///     ContractNo = الرقم الظاهر (لا يتكرر بين العقود)
    ///     ContractNumberScope = النطاق
    ///     ContractNumberSeq = رقم التسلسل داخل النطاق
    /// </summary>
    public sealed partial class ContractNumberingService
    {
        /// <summary>
        /// Used as the pattern whenever a configured pattern is blank or lacks a SEQ token, and
        /// whenever Render receives a blank pattern.
        /// </summary>
        public const string DefaultPattern = "{CO}.{ACT}.{BR}.{YY}.{SEQ:3}";
        /// <summary>
        /// Prefixed to every named-lock key so these locks are distinguishable; its 10 characters
        /// count toward the 64-character limit checked in LockKeyFor.
        /// </summary>
        private const string LockPrefix = "DAQIQ_CNO_";   // تمييز أقفال هذا النظام
        /// <summary>
        /// Seconds GET_LOCK waits for a competing session holding the same scope before AssignNext
        /// gives up with ContractRuleException.
        /// </summary>
        private const int LockTimeoutSeconds = 10;
        /// <summary>
        /// Matches a token in braces: group 1 is a letters-only name and group 2 an optional digit
        /// width after a colon, so "{ seq:3 }" gives "seq" and "3"; spaces inside the braces are
        /// tolerated and case is ignored.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(
            @"\{\s*([A-Za-z]+)(?::(\d+))?\s*\}",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Shared data access used for every query; AssignNext and AssignManual rely on it carrying
        /// the caller's ambient transaction.
        /// </summary>
        private readonly DatabaseAccess _db;

        public ContractNumberingService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>إعدادات ترقيم العقود.</summary>
        public sealed class NumberingSettings
        {
            /// <summary>
            /// These defaults apply only when the object is built directly; LoadSettings overwrites
            /// each property from the stored settings.
            /// </summary>
            public string Pattern { get; set; } = DefaultPattern;
            public string CompanyCode { get; set; } = "01";   // رمز الشركة
            public string BranchCode { get; set; } = "1";     // رمز الفرع
            public int SeqStart { get; set; } = 1;
            public bool NumberOnApproval { get; set; } = true;
        }

        /// <summary>تحميل الإعدادات مع ضمان صلاحية القالب (وإلّا السقوط للافتراضي).</summary>
        public static NumberingSettings LoadSettings()
        {
            // Each string value is trimmed, and a null from the settings store becomes an empty
            // string, so later checks and rendering never see null here.
            var s = new NumberingSettings
            {
                Pattern = (DaqiqSettingsService.GetString(SettingKeys.NumberPattern,
                            DefaultPattern) ?? string.Empty).Trim(),
                CompanyCode = (DaqiqSettingsService.GetString(SettingKeys.CompanyCode, "01")
                              ?? string.Empty).Trim(),
                BranchCode = (DaqiqSettingsService.GetString(SettingKeys.BranchCode, "1")
                              ?? string.Empty).Trim(),
                SeqStart = DaqiqSettingsService.GetInt(SettingKeys.SeqStart, 1),
                NumberOnApproval = DaqiqSettingsService.GetBool(
                                    SettingKeys.NumberOnApproval, true)
            };
            // A pattern with no SEQ token would render the same number for every contract in a
            // scope, so such a pattern, like a blank one, is replaced by the default.
            if (string.IsNullOrWhiteSpace(s.Pattern) || !TokenRegex.IsMatch(s.Pattern)
                || !HasAllowedToken(s.Pattern))
                s.Pattern = DefaultPattern;

            // A start below 1 is clamped so the counter never yields zero or negative sequences.
            if (s.SeqStart < 1) s.SeqStart = 1;
            return s;
        }

        /// <summary>
        /// عرض رقم بمفردات قالب — تُفرغ مفردة {ACT} إن لم يتوفر رمز النشاط،
        /// ويُحذف الفاصل الملاصق لمفردة فارغة (مثل {CO}.{ACT}.{BR}.{YY}.{SEQ:3}
        /// في شركة بلا نشاط ⇒ 01.1.26.001).
        /// </summary>
        public static string Render(string pattern, string companyCode, string activityCode,
            string branchCode, DateTime contractDate, int? seq)
        {
            // Tokens are walked left to right, and literal text between tokens is held in pending
            // and emitted only when the following token produces a value, so separators next to
            // empty tokens vanish.
            if (string.IsNullOrWhiteSpace(pattern)) pattern = DefaultPattern;

            var sb = new StringBuilder();
            string pending = string.Empty;   // نص فاصل معلّق بين مفردتين
            bool droppedAny = false;         // سقطت مفردة فارغة
            bool skipRest = false;           // آخر مفردة فارغة ⇒ لا يُلحق الذيل
            int lastEnd = 0;

            foreach (Match m in TokenRegex.Matches(pattern))
            {
                // Text between the previous token and this one. Leading text before the first
                // token is written at once only if nothing has been emitted or dropped yet, so
                // "C-{SEQ}" starts with "C-".
                if (m.Index > lastEnd)
                {
                    pending = pattern.Substring(lastEnd, m.Index - lastEnd);
                    if (sb.Length == 0 && !droppedAny)
                    {
                        sb.Append(pending);
                        pending = string.Empty;
                    }
                }
                lastEnd = m.Index + m.Length;

                string val = Tok(m.Groups[1].Value, m.Groups[2].Value, companyCode,
                                 activityCode, branchCode, contractDate, seq);
                // An empty value (missing activity, null sequence or unknown token name) drops the
                // token together with the separator before it. With ACT empty, the "." before
                // {ACT} is discarded, and the "." before {BR} is written because BR has a value,
                // giving 01.1.26.001.
                if (string.IsNullOrEmpty(val))
                {
                    droppedAny = true;
                    skipRest = true;
                    pending = string.Empty;
                    continue;
                }
                // A separator is written only between two emitted values, so when the first token
                // is empty, as in "{ACT}.{BR}" with no activity, the result is just "1" with no
                // leading dot.
                if (sb.Length > 0 && pending.Length > 0) sb.Append(pending);
                sb.Append(val);
                pending = string.Empty;
                skipRest = false;
            }
            // The trailing literal after the last token is kept only when that token had a value,
            // so for a scope, where SEQ is null, a tail following {SEQ} is omitted too.
            if (lastEnd < pattern.Length && !skipRest) sb.Append(pattern.Substring(lastEnd));
            return sb.ToString();
        }

        /// <summary>
        /// Resolves one token name to its text; the width from group 2 is used only by SEQ.
        /// </summary>
        private static string Tok(string token, string len, string company, string act,
            string branch, DateTime date, int? seq)
        {
            switch (token.ToUpperInvariant())
            {
                case "CO": return (company ?? string.Empty).Trim();
                case "BR": return (branch ?? string.Empty).Trim();
                case "ACT": return (act ?? string.Empty).Trim();
                // Two-digit year: 2026 gives "26" and 2005 gives "05".
                case "YY": return (date.Year % 100).ToString("00", CultureInfo.InvariantCulture);
                case "YYYY": return date.Year.ToString("0000", CultureInfo.InvariantCulture);
                case "SEQ":
                    // A null sequence renders empty, which is how BuildScope removes the sequence
                    // from the number.
                    if (seq == null) return string.Empty;
                    int w = 0;
                    // If the width cannot be parsed, w stays 0 and no padding is applied.
                    if (!string.IsNullOrEmpty(len))
                        int.TryParse(len, NumberStyles.Integer, CultureInfo.InvariantCulture, out w);
                    // PadLeft only pads: width 3 turns 7 into "007" but leaves 1234 as "1234".
                    return w > 0 ? seq.Value.ToString(CultureInfo.InvariantCulture).PadLeft(w, '0')
                                 : seq.Value.ToString(CultureInfo.InvariantCulture);
                // Unknown token names render empty, so Render drops them in the same way as a
                // missing value.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// كل قالب مخصص يجب أن يحوي {SEQ}، وإلّا لا يتميّز رقم عن آخر.
        /// </summary>
        private static bool HasAllowedToken(string pattern)
        {
            // A null pattern is treated as empty, which yields false.
            foreach (Match m in TokenRegex.Matches(pattern ?? string.Empty))
                if (string.Equals(m.Groups[1].Value, "SEQ", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>النطاق = الرقم بدون التسلسل (لعدّاد واحد لكل نطاق).</summary>
        public static string BuildScope(NumberingSettings s, string activityCode,
            DateTime contractDate) =>
            Render(s.Pattern, s.CompanyCode, activityCode, s.BranchCode, contractDate, null);

        /// <summary>الرقم الكامل لتسلسل معين.</summary>
        public static string BuildNumber(NumberingSettings s, string activityCode,
            DateTime contractDate, int seq) =>
            Render(s.Pattern, s.CompanyCode, activityCode, s.BranchCode, contractDate, seq);

        /// <summary>تقسيم رقم يدوي إلى نطاق + تسلسل.</summary>
        public static bool TrySplitManual(string manualNo, out string scope, out int seq)
        {
            // The outs are reset so a failed split leaves scope null and seq 0.
            scope = null; seq = 0;
            manualNo = (manualNo ?? string.Empty).Trim();
            var m = Regex.Match(manualNo, @"^(.+)\.(\d{3})$", RegexOptions.CultureInvariant);
            if (!m.Success) return false;
            scope = m.Groups[1].Value;
            return int.TryParse(m.Groups[2].Value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out seq) && seq >= 0;
        }

        /// <summary>المعاينة (تقديرية غير محجوزة) للرقم التالي.</summary>
        public NumberPreview Preview(string activityNumberCode, DateTime contractDate)
        {
            // Settings are reloaded on each call, so a changed pattern takes effect immediately.
            var s = LoadSettings();
            string scope = BuildScope(s, activityNumberCode, contractDate);
            // No named lock and no FOR UPDATE here, so another session may take this sequence
            // before assignment, which is why the result is marked as an estimate.
            int next = GetNextSeqInternal(scope, s.SeqStart, includeLock: false);
            return new NumberPreview
            {
                Scope = scope,
                NextSeq = next,
                Number = BuildNumber(s, activityNumberCode, contractDate, next),
                IsEstimate = true
            };
        }

        public sealed class NumberPreview
        {
            public string Scope { get; set; }
            public int NextSeq { get; set; }
            public string Number { get; set; }
            public bool IsEstimate { get; set; } = true;
        }

        /// <summary>
        /// تعيين الرقم التلقائي لعقد محفوظ داخل معاملة قائمة. يُرمى ContractRuleException
        /// إن تعذّر بناء النطاق أو الحصول على القفل أو كان الرقم مستخدماً.
        /// </summary>
        public string AssignNext(ContractHeader h, string activityNumberCode)
        {
            if (h == null) throw new ArgumentNullException("h");
            if (h.ContractID <= 0) throw new ContractRuleException("تعذر ترقيم عقد غير محفوظ.");

            // The caller's open transaction is required so that the row lock from FOR UPDATE and
            // the UPDATE below belong to the same unit of work.
            if (_db.CurrentAmbientTransaction == null)
                throw new InvalidOperationException(
                    "ترقيم العقود يجب أن يُنفَّذ داخل ClsDb.RunInTransaction (stock.md).");

            // A contract that already has a number is refused rather than renumbered.
            if (h.IsNumbered)
                throw new ContractRuleException(
                    "العقد مرقَّم مسبقاً برقم " + h.ContractNo +
                    " — سياسة التفرد: عقد واحد برقم واحد.");

            var s = LoadSettings();
            string scope = BuildScope(s, activityNumberCode, h.ContractDate);
            // A blank scope means nothing before SEQ rendered, for example blank company, branch
            // and activity with a pattern lacking YY. The inputs are logged as a warning before
            // the user-facing error is thrown.
            if (string.IsNullOrWhiteSpace(scope))
            {
                DaqiqErrorHandling.TryLogException(
                    new InvalidOperationException(
                        "قالب ترقيم العقود يتطلب مفردات ثابتة (شركة/نشاط/فرع/سنة) يتعذر بناؤها: القالب=\"" +
                        s.Pattern + "\" | شركة=\"" + s.CompanyCode +
                        "\" | فرع=\"" + s.BranchCode +
                        "\" | نشاط=\"" + (activityNumberCode ?? string.Empty) + "\""),
                    DaqiqErrorCategory.Validation, "ContractNumbering.AssignNext", null,
                    MethodBase.GetCurrentMethod().Name, "ContractNumberingService.cs", null, null, null,
                    DaqiqErrorSeverity.Warning);
                throw new ContractRuleException(
                    "تعذّر بناء النطاق: تحقق من الشركة/الفرع والنشاط وقالب الترقيم في الإعدادات.");
            }

            // The lock name comes from the scope, so assignments in different scopes proceed in
            // parallel while two in the same scope are serialized.
            string lockName = LockKeyFor(scope);
            object locked = _db.ExecuteScalar("SELECT GET_LOCK(@n, @t);",
                new MySqlParameter("@n", MySqlDbType.VarChar) { Value = lockName },
                new MySqlParameter("@t", MySqlDbType.Int32) { Value = LockTimeoutSeconds });
            // GET_LOCK returns 1 when acquired, 0 on timeout and NULL on error; anything other
            // than 1 aborts before any read or write.
            if (locked == null || locked == DBNull.Value ||
                Convert.ToInt32(locked, CultureInfo.InvariantCulture) != 1)
                throw new ContractRuleException(
                    "تعذر الحصول على قفل ترقيم العقود للنطاق \"" + scope +
                    "\" خلال " + LockTimeoutSeconds + " ثانية.");

            try
            {
                // With the lock held, the maximum is read under FOR UPDATE and incremented, so
                // stored sequences 1 through 7 in the scope give 8.
                int seq = GetNextSeqInternal(scope, s.SeqStart, includeLock: true);
                string number = BuildNumber(s, activityNumberCode, h.ContractDate, seq);
                // Catches a collision with a number stored without a scope or sequence, such as a
                // manual number not in scope.ddd form whose text equals the computed number.
                if (NumberExists(number, h.ContractID))
                    throw new ContractRuleException(
                        "الرقم المحسوب " + number + " مستخدم سلفاً — تحدّث الشاشة وأعد الترقيم.");
                _db.RunSql(
                    "UPDATE contracts " +
                    "SET ContractNo = @cn, ContractNumberScope = @scope, " +
                    "    ContractNumberSeq = @seq " +
                    "WHERE ContractID = @id;",
                    new MySqlParameter("@cn", MySqlDbType.VarChar) { Value = number },
                    new MySqlParameter("@scope", MySqlDbType.VarChar) { Value = scope },
                    new MySqlParameter("@seq", MySqlDbType.Int32) { Value = seq },
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = h.ContractID });

                // The in-memory header is updated only after the UPDATE succeeded, which keeps it
                // in step with the row.
                h.ContractNo = number;
                h.NumberScope = scope;
                h.ContractSeq = seq;
                return number;
            }
            finally
            {
                // Runs on success and on failure, so the named lock is not left held by this
                // session. A failure to release is only logged, so it neither hides the original
                // exception nor fails a successful assignment.
                try { _db.ExecuteScalar("SELECT RELEASE_LOCK(@n);",
                        new MySqlParameter("@n", MySqlDbType.VarChar) { Value = lockName }); }
                catch (MySqlException ex)
                {
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database,
                        "ContractNumberingService.ReleaseLock", null,
                        MethodBase.GetCurrentMethod().Name, "ContractNumberingService.cs", null, null, null,
                        DaqiqErrorSeverity.Warning);
                }
            }
        }

        /// <summary>
        /// تعيين رقم يدوي لعقد محفوظ داخل معاملة قائمة. إن طابق الرقم صيغة
        /// نطاق + تسلسل يُحفظان معه. يُرمى ContractRuleException إن كان الرقم مستخدماً.
        /// </summary>
        public string AssignManual(ContractHeader h, string manualNo)
        {
            if (h == null) throw new ArgumentNullException("h");
            if (h.ContractID <= 0) throw new ContractRuleException("تعذر ترقيم عقد غير محفوظ.");

            if (_db.CurrentAmbientTransaction == null)
                throw new InvalidOperationException(
                    "ترقيم العقود يجب أن يُنفَّذ داخل ClsDb.RunInTransaction (stock.md).");

            // Null becomes empty and surrounding spaces are removed before the length rules, which
            // reject an empty number and one longer than 60 characters.
            manualNo = (manualNo ?? string.Empty).Trim();
            if (manualNo.Length == 0)
                throw new ContractRuleException("الرقم المدخل فارغ.");
            if (manualNo.Length > 60)
                throw new ContractRuleException("الرقم المدخل طويل (60 محرفاً كحد أقصى).");

            // Checked against every other contract, manual or automatic; the contract's own
            // current number is excluded, so re-entering it is allowed.
            if (NumberExists(manualNo, h.ContractID))
                throw new ContractRuleException(
                    "الرقم المدخل " + manualNo + " مستخدم سلفاً — لا تكرار ولو يدوياً.");

            string scope = null;
            int? seq = null;
            if (TrySplitManual(manualNo, out string m, out int n))
            {
                // النطاق + التسلسل يُحفظان ليمنع الترقيم التلقائي إعادة استعمالهما.
                var rows = _db.ExecuteScalar(
                    "SELECT ContractID FROM contracts " +
                    "WHERE ContractNumberScope = @scope AND ContractNumberSeq = @seq " +
                    "  AND ContractID <> @id;",
                    new MySqlParameter("@scope", MySqlDbType.VarChar) { Value = m },
                    new MySqlParameter("@seq", MySqlDbType.Int32) { Value = n },
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = h.ContractID });
                // A non-null ContractID means another contract already holds that scope and
                // sequence, and its ID is shown in the message.
                if (rows != null && rows != DBNull.Value)
                    throw new ContractRuleException(
                        "التسلسل #" + n.ToString(CultureInfo.InvariantCulture) +
                        " داخل النطاق " + m + " مستخدم سلفاً بالعقد ID " +
                        Convert.ToString(rows) + ".");
                scope = m;
                seq = n;
            }

            // Numbers that do not split are stored with NULL scope and sequence, so they take no
            // part in any scope's counter.
            _db.RunSql(
                "UPDATE contracts SET ContractNo = @cn, ContractNumberScope = @scope, " +
                "    ContractNumberSeq = @seq " +
                "WHERE ContractID = @id;",
                new MySqlParameter("@cn", MySqlDbType.VarChar) { Value = manualNo },
                new MySqlParameter("@scope", MySqlDbType.VarChar)
                    { Value = (object)scope ?? DBNull.Value },
                new MySqlParameter("@seq", MySqlDbType.Int32)
                    { Value = seq.HasValue ? (object)seq.Value : DBNull.Value },
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = h.ContractID });

            h.ContractNo = manualNo;
            h.NumberScope = scope;
            h.ContractSeq = seq;
            return manualNo;
        }

        // ------------------------------------------------------------
        // تسلسل التعداد
        // ------------------------------------------------------------

        /// <summary>
        /// التسلسل التالي داخل نطاق = أكبر تسلسل مخزَّن للنطاق + 1، ولا يقل عن
        /// بداية التسلسل. includeLock يقفل الصفوف (FOR UPDATE) وإلّا قراءة تقديرية.
        /// </summary>
        private int GetNextSeqInternal(string scope, int start, bool includeLock)
        {
            // FOR UPDATE is appended only when called from AssignNext; Preview reads without
            // locking.
            object obj = _db.ExecuteScalar(
                "SELECT MAX(ContractNumberSeq) FROM contracts " +
                "WHERE ContractNumberScope = @bs" + (includeLock ? " FOR UPDATE" : string.Empty) + ";",
                new MySqlParameter("@bs", MySqlDbType.VarChar) { Value = scope });

            // No rows in the scope makes MAX return NULL, so the first sequence is the configured
            // start, and a start of 100 gives 100.
            if (obj == null || obj == DBNull.Value)
                return Math.Max(1, start);
            // Otherwise the result is the larger of max plus one and the start: max 7 with start 1
            // gives 8, and max 7 with start 100 gives 100.
            return Math.Max(Convert.ToInt32(obj, CultureInfo.InvariantCulture) + 1, start);
        }

        /// <summary>هل الرقم مستخدم لعقد آخر؟</summary>
        private bool NumberExists(string number, int excludeId)
        {
            // Excludes the given contract so that its own current number is not reported as a
            // conflict.
            object obj = _db.ExecuteScalar(
                "SELECT ContractID FROM contracts " +
                "WHERE ContractNo = @cn AND ContractID <> @id LIMIT 1;",
                new MySqlParameter("@cn", MySqlDbType.VarChar) { Value = number },
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = excludeId });
            return obj != null && obj != DBNull.Value &&
                Convert.ToInt64(obj, CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// اسم قفل GET_LOCK للنطاق. GET_LOCK يحصر الطول عند 64 محرفاً:
        /// نص صريح إن اتسع وإلّا أول 20 بايتاً من SHA256 النطاق بصيغة hex.
        /// </summary>
        internal static string LockKeyFor(string scope)
        {
            // The readable key is used when it fits; with the 10-character prefix, scopes of up to
            // 54 characters stay readable.
            string plain = LockPrefix + (scope ?? string.Empty);
            if (plain.Length <= 64) return plain;
            using (SHA256 sha = SHA256.Create())
            {
                // Only the scope is hashed. Twenty bytes at two hex digits each plus the prefix
                // make 50 characters, under the 64 limit, and the same scope always maps to the
                // same key.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(scope ?? string.Empty));
                var sb = new StringBuilder(LockPrefix);
                for (int i = 0; i < 20; i++)
                    sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
