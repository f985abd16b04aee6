using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// <para>Vat rate history service — مرجع تاريخي لنسبة الضريبة حسب تاريخ المستند.</para>
    ///
    /// <para><b>الغرض:</b> عند تغيير نسبة الضريبة من الإعدادات لا نريد أن تعكس الفواتير
    /// القديمة النسبة الجديدة. كل مستند مبيعات/مرتجع/شراء/مرتجع شراء يقرأ نسبة الضريبة
    /// وحالة «هل السعر شامل الضريبة» من هذا الجدول بناءً على تاريخه.</para>
    ///
    /// <para><b>اختيار النسبة لمستند بتاريخ d:</b> آخر صف في <c>vat_rate_history</c>
    /// حيث <c>effective_from &lt;= d</c>. هذا يحوّل كل التغييرات المستقبلية تلقائياً
    /// إلى صفوف ولكنه لا يلمس أي مستند موجود.</para>
    ///
    /// <para><b>صف الأساس (baseline):</b> عند أول كتابة في الجدول وهو فارغ، نُنشئ صفاً
    /// بـ <c>effective_from = 2000-01-01</c> بالقيمة السابقة للإعدادات. هذا
    /// يضمن أن أي مستند قديم يحسب ضريبته بنفس النسبة
    /// التي كانت مستعملة وقت إنشائه قبل أن يُضاف الجدول، دون إعادة حساب.</para>
    ///
    /// <para><b>كاش بسيط:</b> نقرأ الجدول دفعة واحدة عند أول استدعاء، ونُخزّن النتيجة
    /// مع توقيت تحميل. عند ترحيل قادم أو تعديل عبر الشاشة، نُلغي الكاش فيُعاد تحميله
    /// مرة واحدة فقط. لا يحتاج القارئ أن ينتظر قاعدة بيانات في كل سطر مستند.</para>
    /// </summary>
    public static class VatRateHistoryService
    {
        /// <summary>اسم جدول سجل نسب الضريبة.</summary>
        public const string TableName = "vat_rate_history";

        /// <summary>تاريخ الـ baseline الثابت الذي يُعطى للصف الوحيد المنشأ عند أول تنفيذ.
        /// أي قيمة أبكر من هذا تُعامل على أنها تسبق أي تغيير — بما يضمن تطبيق الـ baseline.</summary>
        public static readonly DateTime BaselineEffectiveFrom = new DateTime(2000, 1, 1);

        /// <summary>عمر الكاش. بعده نُعيد التحميل عند أول قراءة.</summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Guards _rows and _loadedAtUtc so they always change together.
        /// </summary>
        private static readonly object Gate = new object();

        private const string RolloverConflictSql = "ROLLOVER_CONFLICT_QUERY";

        private static List<VatRateRow> _rows;
        private static DateTime _loadedAtUtc = DateTime.MinValue;
        /// <summary>
        /// ThreadStatic, so only settings writes made on the thread running SaveVatPolicy skip the
        /// hook. Writes on other threads are still logged.
        /// </summary>
        [ThreadStatic]
        private static bool _suppressSettingHook;
        /// <summary>
        /// Set when logging a settings change fails. It blocks past-dated lookups until a later
        /// successful save or log clears it.
        /// </summary>
        private static volatile bool _historyGapAfterSettingWrite;

        static VatRateHistoryService()
        {
            // Lets a database-wide refresh of this table drop the cache.
            DaqiqDatabaseContext.Register("vat_rate_history", Invalidate);
        }

        /// <summary>إبطال الكاش بعد ترحيل/استيراد.</summary>
        public static void Invalidate()
        {
            lock (Gate) { _rows = null; _loadedAtUtc = DateTime.MinValue; }
        }

        /// <summary>هل يوجد أي صف في الجدول؟</summary>
        public static bool HasHistory()
        {
            return GetRows().Count > 0;
        }

        /// <summary>يعيد نسبة الضريبة و«السعر شامل الضريبة؟» طبقاً لتاريخ المستند.
        /// في حال غياب التاريخ يُستخدم تاريخ اليوم. إذا كان الجدول فارغاً
        /// يُرجعُ القيمة الحالية في Settings كـ fallback آمن.</summary>
        public static VatPolicyAtDate GetPolicyAt(DateTime? documentDate)
        {
            // The time of day is dropped, and a missing date means today.
            DateTime d = (documentDate ?? DateTime.Today).Date;
            // إن فشل تسجيل تغيير الإعدادات في السجل فلا نسمح بحساب مستندات بتاريخ ماضٍ
            // بقيمة قد لا تطابق تاريخها.
            if (_historyGapAfterSettingWrite && d < DateTime.Today)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعارض داخلي في سجل نسب الضريبة. أعد المحاولة قبل ترحيل مستند بتاريخ " +
                    d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "."));
            }
            List<VatRateRow> rows = GetRows();
            if (rows.Count == 0)
            {
                // With no history rows, the current Settings apply and EffectiveFrom stays unset.
                decimal fallback = DaqiqSettingsService.GetDecimal(DaqiqSettingsService.KeyVatRate, 0m);
                bool fallbackIncl = DaqiqSettingsService.GetBool(DaqiqSettingsService.KeyPricesIncludeVat, false);
                return new VatPolicyAtDate { RatePercent = Clamp(fallback), PricesIncludeTax = fallbackIncl, FromHistory = false };
            }

            // Relies on GetRows sorting by effective_from then id, so the last match is the newest
            // row on or before d, and for rows sharing a date the one inserted later wins. A date
            // earlier than every row falls back to the earliest row.
            VatRateRow match = rows.LastOrDefault(e => e.EffectiveFrom <= d) ?? rows[0];
            return new VatPolicyAtDate
            {
                RatePercent = Clamp(match.RatePercent),
                PricesIncludeTax = match.PricesIncludeTax,
                EffectiveFrom = match.EffectiveFrom,
                FromHistory = true
            };
        }

        /// <summary>
        /// Checks run in order: permission, range, posting lock, rollover conflict, table
        /// existence. The history rows are written in one transaction, then Settings are updated
        /// only if eff has already started.
        /// </summary>
        public static VatPolicySaveResult SaveVatPolicy(decimal ratePercent, bool pricesIncludeTax,
            DateTime effectiveFrom, int userId, string reason)
        {
            // A null permission record or one without CanEdit fails the check.
            if (!(PermissionService.For("invoice_sale") is PermissionRecord access && access.CanEdit))
                return VatPolicySaveResult.Error("ليس لديك صلاحية تعديل سياسة الضريبة.");
            // Out-of-range input is rejected here instead of clamped. The bounds 0 and 100 are
            // both allowed.
            if (ratePercent < 0 || ratePercent > 100)
                return VatPolicySaveResult.Error("نسبة الضريبة يجب أن تكون بين 0 و 100.");

            DateTime eff = effectiveFrom.Date;
            string effText = eff.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            DateTime? locked = DaqiqPostingLockService.GetLockDate(null);
            // Inclusive comparison: a change dated exactly on the lock date is refused as well.
            if (locked.HasValue && eff <= locked.Value.Date)
                return VatPolicySaveResult.Error("تاريخ السريان المقترح هو " + effText + ". تسوية الضريبة لا تنشئ قيوداً داخل الفترة المغلقة حتى " +
                    locked.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " ولا بتاريخها.");
            string rollError = ValidateAfterPostingLock(eff);
            if (rollError != null)
                return VatPolicySaveResult.Error("تاريخ السريان المقترح هو " + effText + ". " + rollError);

            using (DatabaseAccess db = new DatabaseAccess())
            {
                if (!DaqiqSchemaProbeCache.TableExists(db, TableName))
                    return VatPolicySaveResult.Error("الجدول vat_rate_history غير موجود في قاعدة البيانات.");

                db.InTransaction((conn, tx) =>
                {
                    // These are the settings as they were before this save. They become the
                    // baseline, so documents dated before eff keep them.
                    decimal curRate = Clamp(DaqiqSettingsService.GetDecimal(DaqiqSettingsService.KeyVatRate, 0m));
                    bool curIn = DaqiqSettingsService.GetBool(DaqiqSettingsService.KeyPricesIncludeVat, false);
                    EnsureBaselineRow(conn, tx, curRate, curIn, userId, eff);
                    InsertRow(conn, tx, eff, ratePercent, pricesIncludeTax, userId,
                        "تسوية نسبة الضريبة من الواجهة: " + effText + " — " + (reason ?? "").Trim());
                });
            }
            // A row was just committed, so history matches Settings again. Invalidate makes the
            // next read load the new row.
            _historyGapAfterSettingWrite = false;
            Invalidate();
            string msg;
            // عند تاريخ اليوم أو قبله: نُطبّق القيمة الجديدة في Settings فوراً.
            // مستندات التواريخ الماضية لا تتأثر: هي مطابقة لتاريخها.
            // نرفع _suppressSettingHook حتى لا يُسجَّل صف إضافي في vat_rate_history.
            if (eff <= DateTime.Today)
            {
                // The settings are written after the history transaction has committed. If a Set
                // call throws here, the history row stays saved.
                _suppressSettingHook = true;
                try
                {
                    string reasonSetting = "تسوية تلقائية من تاريخ " + effText + " — "
                        + (reason ?? string.Empty).Trim();
                    DaqiqSettingsService.Set(DaqiqSettingsService.KeyVatRate,
                        ratePercent.ToString(CultureInfo.InvariantCulture), userId, reasonSetting);
                    DaqiqSettingsService.Set(DaqiqSettingsService.KeyPricesIncludeVat,
                        pricesIncludeTax ? "1" : "0", userId, reasonSetting);
                }
                finally
                {
                    _suppressSettingHook = false;
                }
                msg = "تم حفظ نسبة الضريبة وتاريخها في سجل الضريبة وتطبيق القيم الجديدة في الإعدادات. ستبقى المستندات الماضية المؤرخة قبل " + effText + " محسوبة بنسبها التاريخية.";
            }
            else
            {
                msg = "تم حفظ نسبة الضريبة وتاريخها ووقت إدخالها في سجل الضريبة. المستندات التي تقل عن " + effText + " ستبقى بنسبها التاريخية، والمستندات الأحدث تستفيد من النسبة المحفوظة.";
            }
            return new VatPolicySaveResult { Success = true, Message = msg };
        }

        /// <summary>
        /// Called after a settings write with the previous value. It records the change in history
        /// dated today unless SaveVatPolicy is the writer.
        /// </summary>
        internal static void OnSettingWritten(string key, string oldValue, int userId)
        {
            // Skips logging when SaveVatPolicy writes Settings itself, because it has already
            // inserted the history row.
            if (_suppressSettingHook) return;

            bool isRate = string.Equals(key, DaqiqSettingsService.KeyVatRate, StringComparison.OrdinalIgnoreCase);
            bool isInclusive = string.Equals(key, DaqiqSettingsService.KeyPricesIncludeVat, StringComparison.OrdinalIgnoreCase);
            if (!isRate && !isInclusive) return; // مفتاح آخر لا يخص الضريبة — لا نسجل

            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // A missing table returns quietly, without clearing or setting the gap flag.
                    if (!DaqiqSchemaProbeCache.TableExists(db, TableName)) return;
                    db.InTransaction((conn, tx) =>
                    {
                        // The baseline row takes the value from before this change for the key
                        // that changed and the current value for the other key. The row dated
                        // today then records the values now stored in app_settings, so documents
                        // before today keep the old value.
                        GetCurrentPolicy(conn, tx, out decimal currentRate, out bool currentInclusive);
                        decimal newRate = isRate ? Clamp(ParseRate(oldValue)) : currentRate;
                        bool newInclusive = isInclusive ? ParseBool(oldValue) : currentInclusive;
                        DateTime today = DateTime.Today;

                        EnsureBaselineRow(conn, tx, newRate, newInclusive, userId, today);
                        InsertRow(conn, tx, today, currentRate, currentInclusive, userId,
                            "تغيير إعداد " + key + " من الإعدادات");
                    });
                }
                _historyGapAfterSettingWrite = false;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the settings write stays in place even
                // though history lacks this change.
                _historyGapAfterSettingWrite = true;

                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    "VatRateHistoryService.LogSettingsChange", null, "vat_rate_history",
                    "تعذّر تسجيل تغيير " + key + " في vat_rate_history", null, null, null,
                    DaqiqErrorSeverity.Error);
            }
            finally
            {
                // Runs on success and on failure, so the next read reloads from the table.
                Invalidate();
            }
        }

        private static List<VatRateRow> GetRows()
        {
            lock (Gate)
            {
                // The check and the load happen in separate locks. Two callers can both query the
                // database, and the later assignment replaces the earlier list.
                if (_rows != null && DateTime.UtcNow - _loadedAtUtc < CacheTtl)
                    return _rows;
            }

            // When the database isn't applied or the table is missing, an empty list is cached.
            // GetPolicyAt then uses Settings until the TTL expires.
            var list = new List<VatRateRow>();
            if (DatabaseAccess.IsDatabaseApplied)
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    if (DaqiqSchemaProbeCache.TableExists(db, TableName))
                    {
                        DataTable dt = db.GetData(
                            "SELECT effective_from, rate_percent, prices_include_vat FROM `vat_rate_history` ORDER BY effective_from ASC, id ASC");
                        if (dt != null)
                        {
                            foreach (DataRow r in dt.Rows)
                            {
                                list.Add(new VatRateRow
                                {
                                    EffectiveFrom = Convert.ToDateTime(r["effective_from"], CultureInfo.InvariantCulture).Date,
                                    RatePercent = r["rate_percent"] == DBNull.Value ? 0m : Convert.ToDecimal(r["rate_percent"], CultureInfo.InvariantCulture),
                                    PricesIncludeTax = Convert.ToInt32(r["prices_include_vat"], CultureInfo.InvariantCulture) != 0
                                });
                            }
                        }
                    }
                }
            }

            lock (Gate)
            {
                _rows = list;
                _loadedAtUtc = DateTime.UtcNow;
            }
            return list;
        }

        private static void EnsureBaselineRow(MySqlConnection conn, MySqlTransaction tx,
            decimal rate, bool inclusive, int userId, DateTime lastEffective)
        {
            // نُدخل صف baseline فقط إن لم يوجد أي صف من قبل. هذه عملية idempotent صافية:
            // كل تشغيل تالٍ يرى الصف الموجود ويمتنع. النسبة الموجودة تبقى
            // من 2000-01-01 حتى تاريخ التعديل.
            using (MySqlCommand probe = new MySqlCommand(
                "SELECT COUNT(*) FROM `" + TableName + "`", conn, tx))
            {
                long existing = Convert.ToInt64(probe.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
                if (existing > 0) return;
            }

            // When the change date is on or before the baseline date, no baseline is added. The
            // inserted row itself becomes the earliest row.
            if (lastEffective.Date <= BaselineEffectiveFrom) return;

            InsertRow(conn, tx,
                BaselineEffectiveFrom,
                rate,
                inclusive,
                userId,
                "جدول الضريبة أُنشئ جديداً — حُفظت النسبة الحالية بدءاً من 2000-01-01. تضمن هذه الدفعة أن كل المستندات التاريخية تبقى بنسبها واضحة الوقت.");
        }

        private static void InsertRow(MySqlConnection conn, MySqlTransaction tx,
            DateTime effectiveFrom, decimal rate, bool inclusive, int userId, string note)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                "INSERT INTO `" + TableName + "` (effective_from, rate_percent, prices_include_vat, note, created_by) " +
                "VALUES (@d, @r, @i, @n, @u)", conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter("@d", MySqlDbType.Date) { Value = effectiveFrom.Date });
                cmd.Parameters.Add(new MySqlParameter("@r", MySqlDbType.Decimal) { Value = Clamp(rate) });
                cmd.Parameters.Add(new MySqlParameter("@i", MySqlDbType.Int16) { Value = inclusive ? 1 : 0 });
                // Notes longer than 500 characters are cut, because the reason text comes from the
                // caller.
                cmd.Parameters.Add(new MySqlParameter("@n", MySqlDbType.VarChar) { Value = Truncate(note, 500) });
                // A user id of zero or less is stored as NULL.
                cmd.Parameters.Add(new MySqlParameter("@u", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value });
                cmd.ExecuteNonQuery();
            }
        }

        private static void GetCurrentPolicy(MySqlConnection conn, MySqlTransaction tx,
            out decimal rate, out bool inclusive)
        {
            rate = 0m;
            inclusive = false;
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT `setting_key`, `setting_value` FROM `app_settings` WHERE `setting_key` IN (@k1, @k2)", conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter("@k1", MySqlDbType.VarChar) { Value = DaqiqSettingsService.KeyVatRate });
                cmd.Parameters.Add(new MySqlParameter("@k2", MySqlDbType.VarChar) { Value = DaqiqSettingsService.KeyPricesIncludeVat });
                using (MySqlDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        string key = Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture);
                        string v = rd.IsDBNull(1) ? null : Convert.ToString(rd.GetValue(1), CultureInfo.InvariantCulture);
                        // The query returns only the two keys, so any row that isn't the rate row
                        // is the inclusive flag. A missing key keeps the default of 0 or false.
                        if (string.Equals(key, DaqiqSettingsService.KeyVatRate, StringComparison.OrdinalIgnoreCase))
                            rate = Clamp(ParseRate(v));
                        else
                            inclusive = ParseBool(v);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the query yields no row or DBNull. Otherwise it returns the query's
        /// text as the error message.
        /// </summary>
        private static string ValidateAfterPostingLock(DateTime effectiveDate)
        {
            using (DatabaseAccess db = new DatabaseAccess())
            {
                object r = db.ExecuteScalar(RolloverConflictSql, new MySqlParameter[]
                {
                    new MySqlParameter("@eff", MySqlDbType.Date) { Value = effectiveDate.Date }
                });
                return r == null || r == DBNull.Value ? null : Convert.ToString(r, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Forces a rate into 0..100, e.g. 120 becomes 100 and -5 becomes 0.
        /// </summary>
        private static decimal Clamp(decimal d)
        {
            if (d < 0m) return 0m;
            if (d > 100m) return 100m;
            return d;
        }

        private static decimal ParseRate(string raw)
        {
            string s = (raw ?? string.Empty).Trim();
            decimal v;
            // Empty or unparsable text gives a rate of 0.
            return decimal.TryParse(s, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out v)
                ? v
                : 0m;
        }

        private static bool ParseBool(string raw)
        {
            string s = (raw ?? string.Empty).Trim();
            if (s == "1") return true;
            if (s == "0" || s.Length == 0) return false;
            bool v;
            // Accepts "1", "true" or "True". Empty, "0" and any other text give false.
            return bool.TryParse(s, out v) & v;
        }

        private static string Truncate(string s, int max)
        {
            // Null comes back as an empty string.
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private sealed class VatRateRow
        {
            public DateTime EffectiveFrom;
            public decimal RatePercent;
            public bool PricesIncludeTax;
        }
    }
}
