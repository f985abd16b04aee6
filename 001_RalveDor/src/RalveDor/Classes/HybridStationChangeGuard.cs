/*
 * Judges a proposed change to a station's hybrid-sync identity or role and supports the steps
 * around saving it. Evaluate derives change flags and readable lines from the old and new configs,
 * then asks DaqiqModeGuardService about disabling sync or changing a prefix; the first refusal
 * ends evaluation. BackupCloudBeforeDemotion writes a timestamped SQL export of the cloud database
 * and hashes it. Audit records the change under a fixed action name.
 */
using System;
using System.Globalization;
using System.IO;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.SystemTools;

namespace RalveDor.Classes
{
    /// <summary>
    /// حوكمة تغيير إعدادات الهوية/الدور للمحطة.
    ///
    /// هذه الفئة لا تحفظ الإعداد بنفسها. ما تفعله هو:
    ///   1) اكتشاف ما تغيّر فعلياً بين النسختين (oldCfg/newCfg).
    ///   2) فحص التغيير عبر DaqiqModeGuardService.Evaluate وإعادة رسالة الرفض
    ///      كما هي.
    ///   3) أخذ النسخة الاحتياطية قبل سحب صلاحية السيد، محلياً (عبر
    ///      DaqiqModeConversionService) أو من قاعدة السحابة إلى ملف SQL.
    /// </summary>
    public static class HybridStationChangeGuard
    {
        /// <summary>
        /// Action name Audit writes into the audit trail.
        /// </summary>
        public const string AuditActionStationChanged = "HYBRID_STATION_CHANGED";

        /// <summary>فحص التغييرات وتطبيق الحوكمة. يعيد نتيجة دون
        /// كتابة بنفسه — على المستدعي التحقق من IsRefused قبل الحفظ.
        /// لا يلمس أي واجهة عرض.</summary>
        public static HybridStationChangeCheck Evaluate(HybridSyncConfig oldCfg, HybridSyncConfig newCfg)
        {
            // A null new config returns an empty check: no flags, no changes and no refusal, so
            // IsRefused is false.
            var check = new HybridStationChangeCheck();
            if (newCfg == null) return check;
            // A null old config is compared as a default-constructed one, so its defaults decide
            // which flags are set.
            oldCfg = oldCfg ?? new HybridSyncConfig();

            check.Disabling = oldCfg.Enabled && !newCfg.Enabled;
            check.Enabling = !oldCfg.Enabled && newCfg.Enabled;
            // Old enabled master to new disabled counts as removal even if IsMaster stays true; a
            // master role on a disabled old config is never counted as removed.
            check.MasterRoleRemoved = oldCfg.Enabled && oldCfg.IsMaster && (!newCfg.IsMaster || !newCfg.Enabled);
            check.MasterRoleGranted = newCfg.Enabled && newCfg.IsMaster && (!oldCfg.Enabled || !oldCfg.IsMaster);

            var oldPrefix = (oldCfg.StationPrefix ?? string.Empty).Trim();
            var newPrefix = (newCfg.StationPrefix ?? string.Empty).Trim();
            // Prefixes are trimmed and compared case-sensitively: " AB" equals "AB", but "ab"
            // differs from "AB".
            check.PrefixChanged = !string.Equals(oldPrefix, newPrefix, StringComparison.Ordinal);

            if (check.Enabling) check.Changes.Add("تفعيل المزامنة الهجينة.");
            if (check.Disabling) check.Changes.Add("إلغاء تفعيل المزامنة الهجينة.");
            if (check.MasterRoleGranted) check.Changes.Add("منح صلاحية السيد لهذه المحطة.");
            if (check.MasterRoleRemoved) check.Changes.Add("سحب صلاحية السيد — تحويل هذه المحطة إلى هوية هامشية (محلية أو موقتة سحابية).");
            if (check.PrefixChanged) check.Changes.Add("تغيير بادئة التعريفات من «" + oldPrefix + "» إلى «" + newPrefix + "».");
            // Station IDs are compared ignoring case and without trimming, unlike prefixes.
            if (!string.Equals(oldCfg.StationID ?? string.Empty, newCfg.StationID ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                check.Changes.Add("تغيير معرّف المحطة من «" + oldCfg.StationID + "» إلى «" + newCfg.StationID + "».");

            // The operation is checked against the old prefix; a blank prefix is passed as null in
            // the third argument.
            if (check.Disabling)
            {
                var disableVerdict = DaqiqModeGuardService.Evaluate(
                    DaqiqModeGuardOperation.DisableSync,
                    oldPrefix,
                    string.IsNullOrWhiteSpace(oldPrefix) ? null : oldPrefix);
                // Returning here means a refused disable skips the prefix check.
                if (!disableVerdict.IsAllowed)
                {
                    check.RefusalMessage = disableVerdict.MessageAr;
                    return check;
                }
            }

            // Only checked when the old prefix is non-blank and the station ID is unchanged and
            // non-blank; a first prefix from "" to "X", or a prefix change made together with an
            // ID change, is not sent for a verdict.
            if (check.PrefixChanged && !string.IsNullOrWhiteSpace(oldPrefix))
            {
                var sameStation = string.Equals(oldCfg.StationID ?? string.Empty, newCfg.StationID ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(oldCfg.StationID);
                if (sameStation)
                {
                    var changeVerdict = DaqiqModeGuardService.Evaluate(
                        "SYNC:" + oldCfg.StationID.Trim(),
                        oldPrefix,
                        newPrefix);
                    // The last check, so the refusal is simply recorded and the check returned.
                    if (!changeVerdict.IsAllowed) check.RefusalMessage = changeVerdict.MessageAr;
                }
            }
            return check;
        }

        /// <summary>النسخة الاحتياطية المحلية قبل سحب صلاحية السيد.</summary>
        public static DaqiqBackupResult BackupLocalBeforeMasterRoleChange(out string error)
            => DaqiqModeConversionService.BackupNow("سحب صلاحية السيد قبل تحويل الهوية.", out error);

        /// <summary>تصدير ملف SQL من قاعدة السحابة قبل سحب صلاحية السيد.
        /// يُعيد مسار ملف النتيجة وبصمته SHA-256. إن فشل التصدير تُعاد null
        /// مع رسالة خطأ ويُحذف الملف غير المكتمل.</summary>
        public static string BackupCloudBeforeDemotion(
            string cloudConnectionString,
            out string sha256,
            out string error)
        {
            // Both outputs start null, so a caller can rely on them being null on any failure.
            sha256 = null;
            error = null;
            if (string.IsNullOrWhiteSpace(cloudConnectionString))
            {
                error = "لا توجد بيانات اتصال للسحابة لأخذ النسخة الاحتياطية قبل التبديل.";
                return null;
            }

            string dest = null;
            try
            {
                var policy = new DaqiqBackupPolicyService();
                // The directory is taken from the default backup path; if it cannot be derived,
                // the temp folder is used.
                var dir = Path.GetDirectoryName(policy.BuildDefaultBackupFilePath(
                    DaqiqBackupReason.BeforeRepair, useSshTunnel: false,
                    autoOpenRepairMode: false, includeSshCredentials: false))
                          ?? Path.GetTempPath();
                // The file name carries a timestamp to the second, formatted with the invariant
                // culture.
                dest = Path.Combine(dir,
                    "PreRole_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".sql");

                DaqiqBackupEngine.ExportToFile(cloudConnectionString, dest);

                // The hash is read back from the finished file and written as 64 uppercase hex
                // characters with no dashes.
                using (var fs = File.OpenRead(dest))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    sha256 = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                return dest;
            }
            catch (Exception ex)
            {
                // Failure is logged, turned into a user-facing message in error, and any partial
                // file is removed.
                Models.DaqiqErrorHandling.TryLogException(
                    ex, Models.DaqiqErrorCategory.Database,
                    "BackupCloudBeforeDemotion", null,
                    "تنفيذ استعلام قاعدة البيانات.", "راجع اتصال قاعدة البيانات.", null, null, null,
                    Models.DaqiqErrorSeverity.Error);
                error = "تعذّر أخذ النسخة الاحتياطية تلقائياً: " +
                        Models.DaqiqErrorHandling.ToUserFriendlyMessage(
                            ex, "تعذّر أخذ النسخة الاحتياطية.",
                            Models.DaqiqErrorCategory.Database);
                // إزالة الملف غير المكتمل إن وُجد.
                try { if (dest != null && File.Exists(dest)) File.Delete(dest); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // A null path tells the caller the backup failed; error holds the reason.
                return null;
            }
        }

        /// <summary>تسجيل تغيير إعدادات المحطة في مسار التدقيق.</summary>
        public static void Audit(DatabaseAccess db, string stationId, string details, int userId)
            => new AuditTrailService(db).Log(
                AuditActionStationChanged, AnalyticalAuditEntityType.Security,
                string.IsNullOrWhiteSpace(stationId) ? "-" : stationId.Trim(),
                details, userId);
    }
}
