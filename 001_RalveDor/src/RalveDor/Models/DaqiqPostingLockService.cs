/*
 * Keeps one posting lock date, stored as yyyy-MM-dd text under a settings key, and rejects any
 * entry dated on or before it by throwing PostingPeriodLockedException. Checks read the setting on
 * the caller's transaction when given one, otherwise on a new connection, and an unapplied
 * database means no lock. SetLockDate changes the date after permission, reason-length and
 * no-future checks, then writes through DaqiqSettingsService with an audit text of the old and new
 * values. The global alias lets other code name this same class MelroliaPostingLockService.
 */
global using MelroliaPostingLockService = RalveDor.Models.DaqiqPostingLockService;
using System;
using System.Globalization;
using RalveDor.Classes;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.Models
{
    /// <summary>
    /// Thrown by the Ensure checks with both dates reduced to their date part, so handlers can show
    /// which lock blocked which document. It derives from InvalidOperationException, so handlers
    /// for that type catch it too.
    /// </summary>
    public sealed class PostingPeriodLockedException : InvalidOperationException
    {
        public PostingPeriodLockedException(string message, DateTime lockDate, DateTime documentDate)
            : base(message)
        {
            LockDate = lockDate;
            DocumentDate = documentDate;
        }

        public DateTime LockDate { get; }
        public DateTime DocumentDate { get; }
    }

    /// <summary>
    /// Outcome of SetLockDate; a null date on either side means no lock.
    /// </summary>
    public sealed class PostingLockDateChangeResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public DateTime? OldLockDate { get; set; }
        public DateTime? NewLockDate { get; set; }

        internal static PostingLockDateChangeResult CreateFailure(string message)
        {
            return new PostingLockDateChangeResult { Success = false, Message = message };
        }
    }

    public static class DaqiqPostingLockService
    {
        public const string PermissionKey = "FrmPostingLockDate";
        /// <summary>
        /// Minimum length of the trimmed reason SetLockDate accepts.
        /// </summary>
        public const int MinReasonLength = 10;

        private const string DateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Unicode left-to-right mark placed before each date in BuildLockMessage so the yyyy-MM-dd
        /// text keeps its order inside right-to-left Arabic messages.
        /// </summary>
        private const string Lrm = "\u200E";

        /// <summary>
        /// Null means no lock. A stored value that cannot be parsed throws from ParseLockDate
        /// rather than being treated as unlocked.
        /// </summary>
        public static DateTime? GetLockDate(MySqlTransaction transaction = null)
        {
            return ParseLockDate(LoadLockRaw(transaction));
        }

        public static string DescribeLockState(DateTime? lockDate)
        {
            if (!lockDate.HasValue)
                return "الفترات مفتوحة — لا يوجد تقييد بتاريخ القفل.";
            return "الفترات مقيّدة حتى " + lockDate.Value.ToString(DateFormat, CultureInfo.InvariantCulture) + " ولا تُحدَّث القيود فيها.";
        }

        /// <summary>
        /// Compares dates only: an entry strictly after the lock date passes, while the lock date
        /// itself and anything earlier throw. Example: with the lock on the last day of a month, a
        /// document at any time on that day is rejected, and one dated the next day passes.
        /// </summary>
        public static void EnsureDateNotLocked(DateTime entryDate, MySqlTransaction transaction = null)
        {
            var lockDate = GetLockDate(transaction);
            if (!lockDate.HasValue)
                return;
            var d = entryDate.Date;
            if (d > lockDate.Value.Date)
                return;
            throw new PostingPeriodLockedException(BuildLockMessage(d, lockDate.Value.Date), lockDate.Value.Date, d);
        }

        /// <summary>
        /// Applies the same rule as EnsureDateNotLocked but with wording for editing an existing
        /// entry; without a lock it returns before comparing.
        /// </summary>
        public static void EnsureExistingEntryNotLocked(DateTime existingEntryDate, MySqlTransaction transaction = null)
        {
            var lockDate = GetLockDate(transaction);
            if (!lockDate.HasValue)
                return;
            EnsureExistingEntryNotLocked(existingEntryDate, lockDate.Value);
        }

        /// <summary>
        /// Overload for callers that already hold the lock date, avoiding another settings read.
        /// </summary>
        public static void EnsureExistingEntryNotLocked(DateTime existingEntryDate, DateTime lockDate)
        {
            var d = existingEntryDate.Date;
            if (d > lockDate.Date)
                return;
            throw new PostingPeriodLockedException(
                "لا يمكن تعديل قيد تاريخه " + d.ToString(DateFormat, CultureInfo.InvariantCulture) +
                " لأنه يقع ضمن فترة مقفلة (حتى " + lockDate.Date.ToString(DateFormat, CultureInfo.InvariantCulture) + ")." + Environment.NewLine +
                "إن رغبت الآن في تعديل هذا القيد فعليك أولاً تقديم طلب تعديل لتغيير حالته.",
                lockDate.Date,
                d);
        }

        /// <summary>
        /// Checks run in order: form permission for PermissionKey, a trimmed reason of at least
        /// MinReasonLength, then a lock date no later than today's local date. A null date clears
        /// the lock. Setting the same date as now, including null to null, succeeds without writing
        /// or auditing.
        /// </summary>
        public static PostingLockDateChangeResult SetLockDate(DateTime? newLockDate, int userId, string reason)
        {
            reason = (reason ?? string.Empty).Trim();

            var perm = PermissionService.For(PermissionKey);
            if (perm == null || !perm.CanEdit)
                return PostingLockDateChangeResult.CreateFailure("لا تملك صلاحية تعديل تاريخ قفل الترحيل.");

            if (reason.Length < MinReasonLength)
                return PostingLockDateChangeResult.CreateFailure("سبب التغيير يجب ألا يقل عن " + MinReasonLength + " أحرف.");

            // The time part is dropped so comparisons and the stored text use the day only.
            DateTime? normalized = newLockDate.HasValue ? newLockDate.Value.Date : (DateTime?)null;
            if (normalized.HasValue && normalized.Value > DateTime.Today)
                return PostingLockDateChangeResult.CreateFailure("تاريخ القفل لا يمكن أن يكون في المستقبل (" + normalized.Value.ToString(DateFormat, CultureInfo.InvariantCulture) + ").");

            var oldLockDate = GetLockDate();
            if (Nullable.Equals(oldLockDate, normalized))
            {
                return new PostingLockDateChangeResult
                {
                    Success = true,
                    OldLockDate = oldLockDate,
                    NewLockDate = normalized,
                    Message = "التاريخ نفسه الحالي: " + DescribeLockState(normalized)
                };
            }

            // An empty string clears the lock, and ParseLockDate later reads it back as null.
            var valueString = normalized.HasValue ? normalized.Value.ToString(DateFormat, CultureInfo.InvariantCulture) : string.Empty;
            DaqiqSettingsService.Set(
                DaqiqSettingsService.KeyPostingLockDate,
                valueString,
                userId,
                "تغيير تاريخ قفل الترحيل: " + FormatDateForAudit(oldLockDate) + " → " + FormatDateForAudit(normalized) + " — " + reason);

            return new PostingLockDateChangeResult
            {
                Success = true,
                OldLockDate = oldLockDate,
                NewLockDate = normalized,
                Message = normalized.HasValue
                    ? "تم ضبط قفل الترحيل حتى " + valueString + " — " + DescribeLockState(normalized)
                    : "تم إلغاء قفل الترحيل — الفترات مفتوحة."
            };
        }

        /// <summary>
        /// Callers reach here only when the document date is on or before the lock date, so the two
        /// wordings cover the earlier and the same-day cases.
        /// </summary>
        private static string BuildLockMessage(DateTime documentDate, DateTime lockDate)
        {
            var documentText = Lrm + documentDate.ToString(DateFormat, CultureInfo.InvariantCulture);
            var lockText = Lrm + lockDate.ToString(DateFormat, CultureInfo.InvariantCulture);
            return (documentDate < lockDate
                    ? "التاريخ المطلوب " + documentText + " سابق لتاريخ القفل " + lockText + "."
                    : "التاريخ المطلوب " + documentText + " في نفس تاريخ القفل " + lockText + ".")
                + " إن رغبت الآن في إحداث حركة بهذا التاريخ فعليك التقديم على تغيير تاريخ القفل.";
        }

        private static string FormatDateForAudit(DateTime? date)
        {
            if (!date.HasValue)
                return "بدون قفل";
            return date.Value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Blank means no lock. The exact yyyy-MM-dd form is tried first, then a looser
        /// invariant-culture parse, keeping only the date. Anything else throws a user-facing error
        /// that names the raw value.
        /// </summary>
        private static DateTime? ParseLockDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            raw = raw.Trim();
            if (DateTime.TryParseExact(raw, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                return exact.Date;
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var loose))
                return loose.Date;
            throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                "تاريخ قفل الترحيل غير صالح في الإعدادات: " + raw + Environment.NewLine +
                "القيمة المسموحة: yyyy-MM-dd أو فارغ."));
        }

        /// <summary>
        /// With a transaction, the query runs on that transaction's connection and inside it, so it
        /// sees the transaction's own uncommitted setting changes. Without one and with no database
        /// applied, it returns null, meaning no lock. Otherwise a new DatabaseAccess runs the same
        /// query.
        /// </summary>
        private static string LoadLockRaw(MySqlTransaction transaction)
        {
            if (transaction != null && transaction.Connection != null)
            {
                using (var cmd = new MySqlCommand(
                    "SELECT SettingValue FROM daqiq_settings_kv WHERE SettingKey = @K LIMIT 1",
                    transaction.Connection, transaction))
                {
                    cmd.Parameters.Add(new MySqlParameter("@K", MySqlDbType.VarChar) { Value = DaqiqSettingsService.KeyPostingLockDate });
                    var v = cmd.ExecuteScalar();
                    return v == null || v == DBNull.Value ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
                }
            }

            if (!DatabaseAccess.IsDatabaseApplied)
                return null;

            using (var db = new DatabaseAccess())
            {
                var v = db.ExecuteScalar(
                    "SELECT SettingValue FROM daqiq_settings_kv WHERE SettingKey = @K LIMIT 1",
                    new MySqlParameter("@K", MySqlDbType.VarChar) { Value = DaqiqSettingsService.KeyPostingLockDate });
                return v == null || v == DBNull.Value ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }
    }
}
