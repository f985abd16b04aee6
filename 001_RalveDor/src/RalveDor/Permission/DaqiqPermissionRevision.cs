global using MelroliaPermissionRevision = RalveDor.Permission.DaqiqPermissionRevision;
using System;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Permission
{
    /// <summary>
    /// رقم مراجعة الصلاحيات على مستوى التطبيق بأكمله — مصدر حقيقة واحد للمحطات
    /// المتعددة. كل تغيير في الصلاحيات يرفعه؛ فتعرف كل محطة مفتوحة أن ما في
    /// ذاكرتها أصبح قديماً وتعيد قراءتها عند الفحص التالي.
    /// </summary>
    public static class DaqiqPermissionRevision
    {
        /// <summary>
        /// Row key in app_settings. Bump's ON DUPLICATE KEY UPDATE counts on this key being unique
        /// there.
        /// </summary>
        public const string SettingKey = "Permissions.Revision";

        /// <summary>
        /// فترة السماح بين فحصين متتاليين للمراجعة، بدل فحص القاعدة عند كل اختبار للصلاحية.
        /// </summary>
        public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(10);

        static readonly object Sync = new object();
        /// <summary>
        /// MinValue makes the first DueForCheck call return true.
        /// </summary>
        static DateTime _lastCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Set on the first read failure so that an outage is logged once. A successful read clears
        /// it, so a later outage logs again.
        /// </summary>
        static bool _readUnavailableLogged;

        /// <summary>
        /// ترجع <c>-1</c> عند تعذّر القراءة (جدول غير موجود، قاعدة لم تُطبّق بعد،
        /// انقطاع مؤقت)، و<c>0</c> إن لم يُسجَّل رقم بعد.
        /// </summary>
        public static long TryRead()
        {
            if (!DatabaseAccess.IsDatabaseApplied) return -1;
            try
            {
                using (var d = new DatabaseAccess())
                {
                    object v = d.ExecuteScalar("SELECT `SettingValue` FROM `app_settings` WHERE `SettingKey` = @k LIMIT 1",
                        new MySqlParameter("@k", MySqlDbType.VarChar) { Value = SettingKey });
                    lock (Sync)
                    {
                        _readUnavailableLogged = false;
                    }
                    // A missing row or NULL reads as 0. Text that is not a whole number also reads
                    // as 0, not -1.
                    if (v == null || v == DBNull.Value) return 0;
                    return long.TryParse(Convert.ToString(v).Trim(), out long n) ? n : 0;
                }
            }
            catch (Exception ex)
            {
                bool first;
                lock (Sync)
                {
                    first = !_readUnavailableLogged;
                    _readUnavailableLogged = true;
                }
                if (first)
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, "Overview_Permissions_Services_DaqiqPermissionRevision_1", null, nameof(DaqiqPermissionRevision), "TryRead");
                return -1;
            }
        }

        /// <summary>
        /// يرفع رقم المراجعة بعد تغيير الصلاحيات. يرجع false عند الفشل.
        /// </summary>
        public static bool Bump()
        {
            if (!DatabaseAccess.IsDatabaseApplied) return false;
            try
            {
                using (var d = new DatabaseAccess())
                {
                    // The increment runs in the server within one statement, so bumps from two
                    // workstations at once both count. The first bump ever inserts 1.
                    d.RunSql(
                        "INSERT INTO `app_settings` (`SettingKey`, `SettingValue`) VALUES (@k, '1') " +
                        "ON DUPLICATE KEY UPDATE `SettingValue` = CAST(`SettingValue` AS UNSIGNED) + 1",
                        new MySqlParameter("@k", MySqlDbType.VarChar) { Value = SettingKey });
                }
                return true;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, "Overview_Permissions_Services_DaqiqPermissionRevision_2", null, nameof(DaqiqPermissionRevision), "Bump");
                return false;
            }
        }

        /// <summary>
        /// هل آن أوان فحص المراجعة، مع احترام فترة السماح <see cref="CheckInterval"/>.
        /// </summary>
        public static bool DueForCheck()
        {
            lock (Sync)
            {
                // The timer moves only when true is returned, and under the lock. So at most one
                // caller per interval goes on to read the database.
                if (DateTime.UtcNow - _lastCheckUtc < CheckInterval) return false;
                _lastCheckUtc = DateTime.UtcNow;
                return true;
            }
        }

        /// <summary>إعادة ضبط الفحص بعد تحميل الصلاحيات من القاعدة بنجاح.</summary>
        public static void ResetTimer()
        {
            lock (Sync)
            {
                // Called after a successful load so that the next check waits a full interval.
                _lastCheckUtc = DateTime.UtcNow;
            }
        }

        /// <summary>الرسالة الموحدة التي تظهر بعد الحفظ عند الفشل في إبلاغ المحطات.</summary>
        public const string NotifyFailureMessage =
            "حُفظت الصلاحيات في قاعدة البيانات، لكن تعذّر إعلام الجلسات المفتوحة على المحطات الأخرى. " +
            "اطلب من المستخدمين إعادة تشغيل البرنامج ليسري التغيير عندهم؛ التفاصيل في سجل النظام.";
    }
}
