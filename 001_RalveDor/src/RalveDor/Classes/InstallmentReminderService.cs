/*
 * Selects unpaid consignment installments from MySQL, filters them by due-date windows, sends each
 * one a WhatsApp reminder and records every cycle as a row in
 * consignment_installment_reminder_runs. InstallmentReminderRules holds the database-free parts:
 * window eligibility, daily-time parsing, summary text and truncation. RunCycle fixes the call
 * order: provider check, then TryOpenRun (a duplicate-key insert blocks a concurrent cycle), then
 * CaptureWindows, LoadCandidates and Send with that same snapshot, and finally CloseRun in a
 * finally block. Settings are read through DaqiqSettingsService, and each reader falls back to a
 * default when the read throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Sharing;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// Pure decisions with no database or UI access, so they can be checked with plain values.
    /// </summary>
    public static class InstallmentReminderRules
    {
        public enum Ineligibility { None, Settled, OutsideWindow }

        /// <summary>
        /// The status is trimmed and compared to the two values treated as Settled. Those rows are
        /// rejected even when respectWindows is false.
        /// </summary>
        public static Ineligibility Evaluate(
            string installmentStatus, DateTime dueDate, DateTime today,
            int daysBefore, int daysAfter, bool respectWindows)
        {
            var status = (installmentStatus ?? string.Empty).Trim();
            if (status == "مسدد" || status == "ملغي") return Ineligibility.Settled;

            if (!respectWindows) return Ineligibility.None;

            var due = dueDate.Date;
            var now = today.Date;
            // Past due: inside once the days overdue reach daysAfter. Today 10th with daysAfter 2:
            // due 8th gives 2, inside; due 9th gives 1, OutsideWindow. Due today or later: inside
            // only when daysBefore is positive and the days until due are at most daysBefore. With
            // daysBefore 3, due 13th is inside and due 14th is not. With daysBefore 0, an
            // installment due today is outside.
            bool inside = due < now ? (now - due).Days >= daysAfter
                                    : (daysBefore > 0 && (due - now).Days <= daysBefore);
            return inside ? Ineligibility.None : Ineligibility.OutsideWindow;
        }

        public static readonly TimeSpan DefaultDailyTime = new TimeSpan(10, 0, 0);
        public const string DailyTimeFormat = @"hh\:mm";

        /// <summary>
        /// Empty, null or malformed text, or a value outside one day, falls back to 10:00 instead
        /// of failing.
        /// </summary>
        public static TimeSpan ParseDailyTime(string raw)
        {
            if (!TimeSpan.TryParseExact((raw ?? string.Empty).Trim(), DailyTimeFormat,
                CultureInfo.InvariantCulture, out var parsed))
                return DefaultDailyTime;
            if (parsed < TimeSpan.Zero || parsed >= TimeSpan.FromDays(1)) return DefaultDailyTime;
            return parsed;
        }

        /// <summary>
        /// Same acceptance rule as ParseDailyTime, but reports validity instead of substituting the
        /// default.
        /// </summary>
        public static bool IsValidDailyTime(string raw)
        {
            return TimeSpan.TryParseExact((raw ?? string.Empty).Trim(), DailyTimeFormat,
                CultureInfo.InvariantCulture, out var parsed)
                && parsed >= TimeSpan.Zero && parsed < TimeSpan.FromDays(1);
        }

        /// <summary>
        /// Same test the scheduler applies inline: at most one attempt per calendar day, and not
        /// before the configured time.
        /// </summary>
        public static bool IsDailyDue(DateTime now, TimeSpan dailyTime, DateTime lastAttemptDate)
        {
            if (lastAttemptDate.Date == now.Date) return false;
            return now.TimeOfDay >= dailyTime;
        }

        /// <summary>
        /// The sent count always appears; the other counters appear only when non-zero. The first
        /// error is cut to 120 characters plus an ellipsis, and parts are joined with the Arabic
        /// comma (U+060C) and a space.
        /// </summary>
        public static string BuildSummary(int sent, int tooSoon, int noPhone, int notEligible,
            int failed, string firstError)
        {
            var parts = new List<string> { "مُرسل: " + sent.ToString(CultureInfo.InvariantCulture) };
            if (tooSoon > 0) parts.Add("محجوز (أُرسل منذ وقت قريب): " + tooSoon.ToString(CultureInfo.InvariantCulture));
            if (noPhone > 0) parts.Add(noPhone.ToString(CultureInfo.InvariantCulture) + " بلا هاتف");
            if (notEligible > 0) parts.Add(notEligible.ToString(CultureInfo.InvariantCulture) + " خارج النافذة");
            if (failed > 0) parts.Add("فشل: " + failed.ToString(CultureInfo.InvariantCulture)
                                      + (string.IsNullOrEmpty(firstError) ? "" : " (" + Truncate(firstError, 120) + ")"));
            return string.Join("\u060C ", parts);
        }

        /// <summary>
        /// Any other value, including null, gets the manual label.
        /// </summary>
        public static string TriggerLabel(string triggerKind)
        {
            if (triggerKind == "Daily") return "يومية";
            if (triggerKind == "Startup") return "بداية تشغيل البرنامج";
            return "يدوية";
        }

        public static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Example: Truncate("abcdef", 4) returns "abcd…", so a cut result is max + 1
            // characters long.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
    }

    public static class InstallmentReminderService
    {
        /// <summary>
        /// Stored as the run row's trigger text and matched by TriggerLabel.
        /// </summary>
        public const string TriggerManual = "Manual";
        public const string TriggerDaily = "Daily";
        public const string TriggerStartup = "Startup";

        public const string RunStatusRunning = "جارية";
        public const string RunStatusDone = "مكتملة";
        public const string RunStatusFaulted = "متعثرة";

        /// <summary>
        /// Each brace placeholder matches a key produced by BuildTemplateVariables.
        /// </summary>
        public const string DefaultReminderTemplate =
            "عزيزنا {الزبون}، نذكّركم باستحقاق القسط رقم {رقم_القسط} من الفاتورة {رقم_الفاتورة} بمبلغ {المبلغ} بتاريخ {الاستحقاق} - المتبقي منه {المتبقي}. شكراً لتعاونكم.";

        /// <summary>
        /// Defaults of 0, 2 and 3 days apply when a setting is missing or reading it throws.
        /// </summary>
        public static int DaysBefore() { return ReadInt(RalveDor.Models.MelroliaSettingsKeys.CustomerRemindDaysBefore, 0); }
        public static int DaysAfter() { return ReadInt(RalveDor.Models.MelroliaSettingsKeys.CustomerRemindDaysAfter, 2); }
        public static int RepeatDays() { return ReadInt(RalveDor.Models.MelroliaSettingsKeys.CustomerRemindRepeatDays, 3); }

        public static bool AutoEnabled()
        {
            // A settings failure disables automatic reminders, whereas the same failure in
            // RunOnStartup enables the startup run.
            try { return RalveDor.Models.DaqiqSettingsService.GetBool(RalveDor.Models.MelroliaSettingsKeys.CustomerReminderAutoEnabled, false); }
            catch { return false; }
        }

        public static bool RunOnStartup()
        {
            try { return RalveDor.Models.DaqiqSettingsService.GetBool(RalveDor.Models.MelroliaSettingsKeys.CustomerReminderRunOnStartup, true); }
            catch { return true; }
        }

        public static TimeSpan DailyRunTime()
        {
            string raw;
            // The stored text goes through ParseDailyTime, so any unusable value becomes 10:00.
            try { raw = RalveDor.Models.DaqiqSettingsService.GetString(RalveDor.Models.MelroliaSettingsKeys.CustomerReminderDailyTime, "10:00"); }
            catch { raw = "10:00"; }
            return InstallmentReminderRules.ParseDailyTime(raw);
        }

        public static bool CanSendAutomatically()
        {
            try { return WhatsAppShareService.IsAutomatedProviderConfigured(); }
            catch { return false; }
        }

        public static InstallmentReminderRules.Ineligibility Evaluate(DataRow r,
            int daysBefore, int daysAfter, DateTime today, bool respectWindows)
        {
            // Reads the status and due_date columns from the candidate row. A null due_date makes
            // Convert.ToDateTime throw rather than count as ineligible.
            return InstallmentReminderRules.Evaluate(
                Convert.ToString(r["status"]),
                Convert.ToDateTime(r["due_date"]),
                today, daysBefore, daysAfter, respectWindows);
        }

        public static DataTable LoadCandidates(DateTime today, int daysBefore, int daysAfter)
        {
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@BeforeCap", MySqlDbType.Date)
                {
                    // Negative day settings are clamped to zero. Example: today the 10th,
                    // daysBefore 0 and daysAfter 2 give @BeforeCap the 10th and @AfterCap the 8th.
                    Value = today.Date.AddDays(daysBefore > 0 ? daysBefore : 0)
                },
                new MySqlParameter("@AfterCap", MySqlDbType.Date)
                {
                    Value = today.Date.AddDays(-Math.Max(daysAfter, 0))
                }
            };

            // Per installment: the total installment count for its invoice, and a remaining
            // amount. The remaining amount prefers the journal-derived total and otherwise falls
            // back to amount minus payments and deductions, floored at 0. The journal subquery
            // credits debit collection lines to an installment either directly through a payment's
            // journal_line_id, or through the payment on the line it was reclassified from
            // (source_installment_id). Rows must still owe more than 0.0001 after payments and
            // deductions, the header must not be on hold or refunded, and accounts is joined twice
            // on the same key for name and phone.
            string sql =
                "SELECT ci.id AS installment_id, ci.header_id, ci.seq_no, ci.due_date, ci.amount, ci.status, " +
                "       ci.reminder_sent_at, " +
                "       (SELECT COUNT(*) FROM consignment_installments cx WHERE cx.header_id = ci.header_id) AS installment_count, " +
                "       h.invoice_no, h.x_account, " +
                "       COALESCE(remaining.remaining_amount, GREATEST(" +
                "           ci.amount - COALESCE(payments.paid_amount, 0) - COALESCE(deductions.deducted_amount, 0), 0)) AS remaining_amount, " +
                "       a.name AS account_name, ac.phone AS account_phone " +
                "FROM consignment_installments ci " +
                "JOIN sales_headers h ON h.id = ci.header_id AND h.doc_type = " + PostedEntriesSqlFilter.ParamRef("0") +
                PostedEntriesSqlFilter.Clause("h") +
                "LEFT JOIN ( " +
                "    SELECT installment_id, COALESCE(SUM(amount), 0) AS paid_amount " +
                "    FROM consignment_installment_payments " +
                "    WHERE COALESCE(cancelled, 0) IN (0, " + PostedEntriesSqlFilter.ParamRef("1") + ") " +
                "    GROUP BY installment_id " +
                ") payments ON payments.installment_id = ci.id " +
                "LEFT JOIN ( " +
                "    SELECT due_installment_id, COALESCE(SUM(amount), 0) AS deducted_amount " +
                "    FROM advance_deduction_headers " +
                "    WHERE COALESCE(cancelled, 0) IN (0, " + PostedEntriesSqlFilter.ParamRef("1") + ") " +
                "    GROUP BY due_installment_id " +
                ") deductions ON deductions.due_installment_id = ci.id " +
                "LEFT JOIN ( " +
                "    SELECT COALESCE(bin.source_installment_id, pay.installment_id) AS installment_id, " +
                "           SUM(rb.base_amount) AS remaining_amount " +
                "    FROM (" + ConsignmentRemainingDriverSql.ClientOpenSql() + ") b " +
                "    JOIN journal_headers rh ON rh.id = b.header_id " + PostedEntriesSqlFilter.Clause("rh") +
                "    JOIN journal_body rb ON rb.header_id = b.header_id AND " +
                "         LOWER(rb.line_type) = 'debit' AND b.remaining_amount > 0 AND rb.ref_module IN ('CONSIGNMENT') AND " +
                "         rb.ref_id = b.invoice_id AND rb.remark = " +
                PostedEntriesSqlFilter.ParamRef(ConsignmentPaymentProcessor.ClientCollectionRemark) + " " +
                "    LEFT JOIN consignment_installment_payments pay ON pay.journal_line_id = rb.id " +
                "    LEFT JOIN journal_body bar ON bar.id = rb.reclass_from_line_id " +
                "    LEFT JOIN consignment_installment_payments bin ON bin.journal_line_id = bar.id " +
                "    WHERE COALESCE(pay.id, bin.id) IS NOT NULL " +
                "    GROUP BY COALESCE(bin.source_installment_id, pay.installment_id) " +
                ") remaining ON remaining.installment_id = ci.id " +
                "LEFT JOIN accounts a ON a.account_id = h.x_account " +
                "LEFT JOIN accounts ac ON ac.account_id = h.x_account " +
                "WHERE COALESCE(h.cancelled, 0) IN (0, " + PostedEntriesSqlFilter.ParamRef("1") + ") " +
                "  AND COALESCE(h.on_hold, 0) = 0 " +
                "  AND COALESCE(h.partner_status, '') <> 'refunded' " +
                "  AND (ci.amount - COALESCE(payments.paid_amount, 0) - COALESCE(deductions.deducted_amount, 0)) > 0.0001 " +
                "  AND ci.due_date >= " + PostedEntriesSqlFilter.ParamRef("2") +
                "  AND ci.due_date <= " + PostedEntriesSqlFilter.ParamRef("3") +
                " ORDER BY ci.due_date, h.invoice_no, ci.seq_no";

            return new DatabaseAccess().GetData(sql, parameters.ToArray());
        }

        public static ReminderOutcome Send(IEnumerable<DataRow> rows, bool respectEligibilityWindows)
        {
            // Reads the window settings and today's date at call time.
            return Send(rows, respectEligibilityWindows, CaptureWindows());
        }

        public static EligibilityWindows CaptureWindows()
        {
            return new EligibilityWindows
            {
                DaysBefore = DaysBefore(),
                DaysAfter = DaysAfter(),
                RepeatDays = RepeatDays(),
                Today = DateTime.Today
            };
        }

        /// <summary>
        /// One snapshot of settings and date, so loading and filtering in a cycle use identical
        /// values even if settings change mid-run.
        /// </summary>
        public sealed class EligibilityWindows
        {
            public int DaysBefore;
            public int DaysAfter;
            public int RepeatDays;
            public DateTime Today;
        }

        public static ReminderOutcome Send(IEnumerable<DataRow> rows, bool respectEligibilityWindows,
            EligibilityWindows windows)
        {
            if (windows == null) windows = CaptureWindows();
            int daysBefore = windows.DaysBefore;
            int daysAfter = windows.DaysAfter;
            int repeatDays = windows.RepeatDays;
            DateTime today = windows.Today;
            var outcome = new ReminderOutcome();
            // Null rows give an all-zero outcome with an empty FirstError.
            if (rows == null) return outcome;

            var share = new WhatsAppShareService();
            var db = new DatabaseAccess();
            Exception firstFailure = null;

            Exception firstStampFailure = null;
            int stampFailureCount = 0;

            // Per row, in order: window check, phone lookup, database reservation, then render and
            // send. A row stops at the first step that rejects it, and that step's counter is
            // incremented.
            foreach (DataRow r in rows)
            {
                if (InstallmentReminderService.Evaluate(r, daysBefore, daysAfter, today, respectEligibilityWindows)
                    != InstallmentReminderRules.Ineligibility.None)
                {
                    outcome.NotEligible++;
                    continue;
                }

                string phone;
                try
                {
                    phone = ResolvePhone(r);
                }
                catch (Exception ex)
                {
                    outcome.Failed++;
                    if (string.IsNullOrEmpty(outcome.FirstError))
                        outcome.FirstError = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر استخراج بيانات الهاتف", MelroliaErrorCategory.Business);
                    if (firstFailure == null) firstFailure = ex;
                    continue;
                }
                // Rows whose phone, after NormalizePhone, is shorter than 10 characters are
                // counted as NoPhone, not Failed.
                var normalized = string.IsNullOrWhiteSpace(phone) ? string.Empty : share.NormalizePhone(phone);
                if (normalized.Length < 10)
                {
                    outcome.NoPhone++;
                    continue;
                }

                long installmentId = Convert.ToInt64(r["installment_id"]);
                // Captured before Reserve changes the row in the database, so it can be put back
                // if sending fails.
                object previousStamp = r["reminder_sent_at"];
                // The reservation counts only when the update touches exactly one row. Zero rows
                // are reported as TooSoon, and the message is not sent.
                bool reserved = Reserve(db, installmentId, repeatDays);
                if (!reserved)
                {
                    outcome.TooSoon++;
                    continue;
                }

                try
                {
                    var variables = BuildTemplateVariables(r);
                    string message = MelroliaWhatsAppTemplateService.Render(
                        MelroliaWhatsAppTemplateService.KeyInstallmentDue, variables, null);

                    share.ShareText(normalized, message, false,
                        MelroliaWhatsAppTemplateService.KeyInstallmentDue, variables);
                    outcome.Sent++;
                    // Updates only the in-memory DataRow, so a caller holding these rows sees the
                    // new reminder time.
                    r["reminder_sent_at"] = DateTime.Now;
                }
                catch (Exception ex)
                {
                    // Writes back the reminder_sent_at value read before Reserve. A failed restore
                    // is collected, not thrown, so the loop continues with the next row.
                    Exception stampError = StampSentAt(db, installmentId, previousStamp);
                    if (stampError != null)
                    {
                        stampFailureCount++;
                        if (firstStampFailure == null) firstStampFailure = stampError;
                    }

                    outcome.Failed++;
                    if (string.IsNullOrEmpty(outcome.FirstError))
                        outcome.FirstError = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر إرسال التذكير بالقسط", MelroliaErrorCategory.Business);
                    if (firstFailure == null) firstFailure = ex;
                }
            }

            // One log entry per batch, carrying the first exception, the failed count and the
            // first user-facing message.
            if (outcome.Failed > 0 && firstFailure != null)
            {
                MelroliaErrorHandling.TryLogException(
                    firstFailure,
                    MelroliaErrorCategory.Business,
                    "أولوية تذكير الأقساط",
                    null,
                    "kType",
                    "عدد التذكيرات الفاشلة: " + outcome.Failed.ToString(CultureInfo.InvariantCulture) +
                    " | المثال: " + outcome.FirstError,
                    null, null, null, MelroliaErrorSeverity.Error);
            }

            if (stampFailureCount > 0 && firstStampFailure != null)
            {
                MelroliaErrorHandling.TryLogException(
                    firstStampFailure,
                    MelroliaErrorCategory.Business,
                    "أولوية تذكير الأقساط",
                    null,
                    "kType",
                    "تعذر استعادة وقت آخر تذكير لعدد " + stampFailureCount.ToString(CultureInfo.InvariantCulture) +
                    " قسط بعد فشل إرسالها؛ قد لا يُعاد إرسال تذكيرهما قبل انتهاء مدة التكرار",
                    null, null, null, MelroliaErrorSeverity.Error);
            }

            return outcome;
        }

        private static bool Reserve(DatabaseAccess db, long installmentId, int repeatDays)
        {
            int affected = db.ExecuteNonQuery(
                InstallmentReminderStateSql.ReserveUpdate(repeatDays > 0 ? "@RepeatDays" : null),
                new[]
                {
                    new MySqlParameter("@InstallmentId", MySqlDbType.Int64) { Value = installmentId },
                    new MySqlParameter("@RepeatDays", MySqlDbType.Int32) { Value = repeatDays }
                });
            return affected == 1;
        }

        private static Exception StampSentAt(DatabaseAccess db, long installmentId, object previousStamp)
        {
            try
            {
                db.ExecuteNonQuery(
                    InstallmentReminderStateSql.RestorePreviousStampUpdate(),
                    new[]
                    {
                        new MySqlParameter("@Prev", MySqlDbType.DateTime)
                        {
                            // A null or DBNull previous value is written as SQL NULL.
                            Value = previousStamp == null || previousStamp == DBNull.Value
                                ? DBNull.Value
                                : (object)Convert.ToDateTime(previousStamp)
                        },
                        new MySqlParameter("@InstallmentId", MySqlDbType.Int64) { Value = installmentId }
                    });
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        public static string ResolvePhone(DataRow r)
        {
            // Uses the phone from the accounts join first. When it is blank, the contact service
            // is asked for the header account. An account id of 0 or below yields an empty phone,
            // and a null x_account throws, which Send counts as Failed.
            string phone = Convert.ToString(r["account_phone"]);
            if (!string.IsNullOrWhiteSpace(phone)) return phone;

            int headerAccountId = Convert.ToInt32(r["x_account"]);
            if (headerAccountId <= 0) return string.Empty;

            var contact = MelroliaAccountContactService.Load(headerAccountId);
            return contact == null ? string.Empty : (contact.Phone ?? string.Empty);
        }

        public static string BuildMessage(DataRow r)
        {
            return MelroliaWhatsAppTemplateService.Render(
                MelroliaWhatsAppTemplateService.KeyInstallmentDue, BuildTemplateVariables(r), null);
        }

        public static Dictionary<string, string> BuildTemplateVariables(DataRow r)
        {
            // Keys are case-insensitive, and two keys carry the customer name. The installment
            // number reads like "2/6". Amounts use N3 in the current culture, e.g. 1250.5 becomes
            // "1,250.500" under en-US. Dates are always yyyy-MM-dd.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "الزبون", Convert.ToString(r["account_name"]) },
                { "اسم_العميل", Convert.ToString(r["account_name"]) },
                { "رقم_القسط", Convert.ToInt32(r["seq_no"]).ToString() + "/" + Convert.ToInt32(r["installment_count"]).ToString() },
                { "رقم_الفاتورة", Convert.ToString(r["invoice_no"]) },
                { "المبلغ", Convert.ToDecimal(r["amount"]).ToString("N3") },
                { "الاستحقاق", Convert.ToDateTime(r["due_date"]).ToString("yyyy-MM-dd") },
                { "المتبقي", Convert.ToDecimal(r["remaining_amount"]).ToString("N3") }
            };
        }

        // ---------------------------------------------------------------
        // Run state — survives restarts, blocks concurrent cycles
        // ---------------------------------------------------------------

        public static long TryOpenRun(string triggerKind, out string blockedReason)
        {
            blockedReason = null;
            try
            {
                var db = new DatabaseAccess();
                // Inserts the run row and returns its id. A null or DBNull scalar gives -1 with no
                // blocked reason.
                object id = db.ExecuteScalar(InstallmentReminderStateSql.BeginShadowRunInsert(),
                    new[]
                    {
                        new MySqlParameter("@Trigger", MySqlDbType.VarChar) { Value = triggerKind ?? "Manual" },
                        new MySqlParameter("@Machine", MySqlDbType.VarChar) { Value = MachineName() },
                        new MySqlParameter("@UserId", MySqlDbType.Int32) { Value = CurrentUserRef() }
                    });
                return id == null || id == DBNull.Value ? -1 : Convert.ToInt64(id);
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                blockedReason = "توجد دورة تذكير جارية بالفعل — أُجِّلت هذه المحاولة";
                return -1;
            }
            catch (Exception ex)
            {
                blockedReason = "تعذر فتح سجل دورة التذكير: "
                    + MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر فتح سجل دورة التذكير", MelroliaErrorCategory.Business);
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    "دورة تذكير الأقساط", null, "kType", "تعذر فتح سجل الدورة", null, null, null,
                    MelroliaErrorSeverity.Error);
                return -1;
            }
        }

        public static void CloseRun(long runId, ReminderOutcome outcome, string status, string notes = null)
        {
            // Ids of 0 or below are ignored, matching the -1 returned by TryOpenRun.
            if (runId <= 0) return;
            try
            {
                var db = new DatabaseAccess();
                // The counter assignments are appended directly after the CompleteShadowRun text,
                // so that text must end where another SET column can follow.
                string sql =
                    InstallmentReminderStateSql.CompleteShadowRun(RepeatSuppressionSql.CurrentShadowRepeatDaysExpression()) +
                    "sent_count=@Sent, too_soon_count=@TooSoon, no_phone_count=@NoPhone, not_eligible_count=@NotEligible, " +
                    "failed_count=@Failed, first_error=@Err, notes=@Notes, " +
                    "finished_on=CURRENT_TIMESTAMP " +
                    "WHERE id=@Id";
                // A null outcome records zero counters, and a null status records the done status.
                // The error is cut to 480 characters and notes to 280, each plus an ellipsis when
                // cut.
                db.ExecuteNonQuery(sql, new[]
                {
                    new MySqlParameter("@Status", MySqlDbType.VarChar) { Value = status ?? RunStatusDone },
                    new MySqlParameter("@Sent", MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.Sent },
                    new MySqlParameter("@TooSoon", MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.TooSoon },
                    new MySqlParameter("@NoPhone", MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.NoPhone },
                    new MySqlParameter("@NotEligible", MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.NotEligible },
                    new MySqlParameter("@Failed", MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.Failed },
                    new MySqlParameter("@Err", MySqlDbType.VarChar)
                    {
                        Value = outcome == null || string.IsNullOrEmpty(outcome.FirstError)
                            ? (object)DBNull.Value : TruncateText(outcome.FirstError, 480)
                    },
                    new MySqlParameter("@Notes", MySqlDbType.VarChar)
                    {
                        Value = string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : TruncateText(notes, 280)
                    },
                    new MySqlParameter("@Id", MySqlDbType.Int64) { Value = runId }
                });
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    "دورة تذكير الأقساط", null, "kType", "تعذر إغلاق سجل دورة التذكير",
                    null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        public static DataTable LoadRuns(int maxRows = 60)
        {
            // 0 or less means 60, and larger requests are capped at 500. The limit is an int
            // formatted with the invariant culture, so only digits enter the SQL text.
            int top = maxRows <= 0 ? 60 : Math.Min(maxRows, 500);
            return new DatabaseAccess().GetData(
                "SELECT id, started_on, finished_on, trigger_type, status, repeat_days, " +
                "       sent_count, too_soon_count, no_phone_count, not_eligible_count, failed_count, " +
                "       first_error, notes " +
                "FROM consignment_installment_reminder_runs " +
                "ORDER BY id DESC LIMIT " + top.ToString(CultureInfo.InvariantCulture) + ";");
        }

        /// <summary>
        /// Runs one reminder cycle end to end: preflight → run-state row → outcome.
        /// Never throws. <c>blockedReason</c> is set only when no cycle ran at all.
        /// </summary>
        public static ReminderOutcome RunCycle(string triggerKind, out string blockedReason)
        {
            blockedReason = null;

            // Checked before opening a run row, so no run row is written when there is no
            // automated provider.
            if (!CanSendAutomatically())
            {
                blockedReason = "مزود الإرسال المجدول غير مضبوط (شبكة واتساب بيزنس API)";
                return new ReminderOutcome();
            }

            long runId = TryOpenRun(triggerKind, out blockedReason);
            // blockedReason here comes from TryOpenRun, and the returned outcome is all zeros.
            if (runId <= 0) return new ReminderOutcome();

            var outcome = new ReminderOutcome();
            string runStatus = RunStatusDone;
            string runNotes = null;
            try
            {
                var windows = CaptureWindows();
                var candidates = LoadCandidates(windows.Today, windows.DaysBefore, windows.DaysAfter);
                var rows = new List<DataRow>();
                foreach (DataRow row in candidates.Rows) rows.Add(row);

                // Any failed row marks the whole run faulted, though the counters still show the
                // sent rows.
                outcome = InstallmentReminderService.Send(rows, true, windows);
                if (outcome.Failed > 0) runStatus = RunStatusFaulted;
            }
            catch (Exception ex)
            {
                runStatus = RunStatusFaulted;
                string friendly = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر تنفيذ دورة التذكير بالأقساط", MelroliaErrorCategory.Business);
                runNotes = "تعثرت الدورة: " + friendly;
                // A FirstError already set by Send is kept. The exception text fills it only when
                // it is still empty.
                if (string.IsNullOrEmpty(outcome.FirstError)) outcome.FirstError = friendly;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    "دورة تذكير الأقساط", null, "kType", "تعثرت الدورة", null, null, null,
                    MelroliaErrorSeverity.Error);
            }
            finally
            {
                // Runs even after an exception, so every opened run row gets its counters, status
                // and finish time.
                CloseRun(runId, outcome, runStatus, runNotes);
            }

            return outcome;
        }

        private static int ReadInt(string key, int fallback)
        {
            try { return RalveDor.Models.DaqiqSettingsService.GetInt(key, fallback); }
            catch { return fallback; }
        }

        private static object MachineName()
        {
            // DBNull makes the run row store NULL when the machine name cannot be read.
            try { return Environment.MachineName; } catch { return DBNull.Value; }
        }

        private static object CurrentUserRef()
        {
            try
            {
                int id = global::App.AppSettings2.Default.CurrentUserID;
                // A user id of 0 or below is stored as NULL.
                return id > 0 ? (object)id : DBNull.Value;
            }
            catch { return DBNull.Value; }
        }

        internal static string TruncateText(string s, int max) => InstallmentReminderRules.Truncate(s, max);

        public sealed class ReminderOutcome
        {
            public int Sent;
            public int NoPhone;
            public int TooSoon;
            public int NotEligible;
            public int Failed;
            /// <summary>
            /// Starts empty, not null, so callers can test it with IsNullOrEmpty and concatenate it
            /// directly.
            /// </summary>
            public string FirstError = string.Empty;

            /// <summary>
            /// Sum of all five counters, i.e. every row Send looked at.
            /// </summary>
            public int Considered { get { return Sent + NoPhone + TooSoon + NotEligible + Failed; } }

            public string BuildSummary() =>
                InstallmentReminderRules.BuildSummary(Sent, TooSoon, NoPhone, NotEligible, Failed, FirstError);
        }
    }
}
