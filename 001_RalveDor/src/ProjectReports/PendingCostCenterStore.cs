using System;

namespace ProjectReports
{
    /// <summary>
    /// طلب معلّق لفتح تقرير على مركز محدد: يُسجَّل قبل فتح النافذة وتلتقطه مرة واحدة
    /// عند التحميل إن طابق مفتاح التقرير وكان حديثاً.
    /// </summary>
    internal static class PendingCostCenterStore
    {
        private static readonly object Sync = new object();
        private static string _reportKey;
        /// <summary>
        /// This is a single slot, so a later Store replaces any request not yet taken.
        /// </summary>
        private static int _centerId;
        private static DateTime _setAt;

        internal static void Store(string reportKey, int costCenterId)
        {
            lock (Sync)
            {
                _reportKey = reportKey ?? string.Empty;
                _centerId = costCenterId;
                _setAt = DateTime.UtcNow;
            }
        }

        internal static int TakeCenterId(string reportKey)
        {
            lock (Sync)
            {
                // Report keys are compared ignoring case, and a null key counts as empty.
                if (_centerId <= 0 || !string.Equals(_reportKey, reportKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }

                // A request stored more than 30 seconds ago yields 0 but is still cleared. For
                // example, one taken 31 seconds after Store is discarded.
                int id = (DateTime.UtcNow - _setAt).TotalSeconds <= 30 ? _centerId : 0;
                _centerId = 0;
                _reportKey = null;
                return id;
            }
        }
    }
}
