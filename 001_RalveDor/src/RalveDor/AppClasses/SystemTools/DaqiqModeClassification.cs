global using MelroliaModeGuardService = RalveDor.AppClasses.SystemTools.DaqiqModeGuardService;
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.Classes;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>بصمة استخدام وضع واحد (§3.2) + حالة القفل (§4.2).</summary>
    public sealed class DaqiqModeUsage
    {
        /// <summary>عدّادات الأثر المحاسبي لهذا الوضع فقط — غياب المفتاح = 0.</summary>
        public Dictionary<string, long> Counters { get; } =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// صحيح عند وجود نشاط تجاري فعلي للوضع.
        /// يُضبط تلقائياً عند إسناد أي عدّاد غير صفري.
        /// </summary>
        public bool InUse { get; set; }

        /// <summary>وقت القياس (UTC) — للعرض فقط.</summary>
        public DateTime MeasuredAtUtc { get; set; } = DateTime.UtcNow;

        /// <summary>قيمة عداد، وغياب المفتاح يعني صفراً (§6.1).</summary>
        public long Get(string name)
            => Counters.TryGetValue(name, out long v) ? v : 0L;

        internal void SetCounter(string name, long value)
        {
            // Keys match ignoring case, so "Sales" and "sales" overwrite the same counter.
            Counters[name] = value;
            // Only a non-zero value raises InUse, and nothing here lowers it, so storing zero
            // later leaves an earlier true flag in place.
            if (value != 0L) InUse = true;
        }

        /// <summary>وقت القفل (UTC) — مسجّل للعرض فقط (§4.1).</summary>
        public DateTime? LockedSince { get; set; }
    }

    /// <summary>
    /// رفض محدد يحمل مفتاح الوضع المرفوض.
    /// </summary>
    public sealed class DaqiqModeChangeRefusedException : InvalidOperationException
    {
        /// <summary>
        /// ModeKey travels with the exception so a handler can tell which mode was refused without
        /// parsing the message.
        /// </summary>
        public DaqiqModeChangeRefusedException(string modeKey, string message)
            : base(message) { ModeKey = modeKey; }

        public string ModeKey { get; }
    }

    /// <summary>
    /// واصف وضع واحد: مفتاحه، عنوانه العربي، فئة تغييره، سبب قفله، وقياسه.
    /// </summary>
    public sealed class DaqiqModeDescriptor
    {
        public string Key { get; internal set; }
        public string TitleAr { get; internal set; }
        public DaqiqModeClass Class { get; internal set; }
        public string LockReasonAr { get; internal set; }

        /// <summary>قياس استخدام الوضع.</summary>
        internal Func<DatabaseAccess, string, DaqiqModeUsage> Detect { get; set; }
    }

    /// <summary>نتيجة تقييم طلب تغيير وضع واحد.</summary>
    public sealed class DaqiqModeVerdict
    {
        public string ModeKey { get; internal set; }
        public DaqiqModeClass Class { get; internal set; }
        public DaqiqModeVerdictKind Kind { get; internal set; }
        public DaqiqModeUsage Usage { get; internal set; }

        /// <summary>
        /// Every verdict kind other than Allowed counts as not allowed.
        /// </summary>
        public bool IsAllowed => Kind == DaqiqModeVerdictKind.Allowed;

        /// <summary>أسباب تعرض للمستخدم مع الأسباب التوضيحية (§7.5).</summary>
        public List<string> Reasons { get; } = new List<string>();

        /// <summary>
        /// These follow the reasons in MessageAr.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();

        /// <summary>نص موحّد للرسائل: الأسباب ثم الملاحظات.</summary>
        public string MessageAr
        {
            get
            {
                var all = new List<string>();
                all.AddRange(Reasons);
                all.AddRange(Notes);
                // Each entry sits on its own line, reasons first; with no reasons and no notes
                // this yields an empty string.
                return string.Join(Environment.NewLine, all);
            }
        }
    }

    /// <summary>Operation keys the mode guard is asked about besides setting keys.</summary>
    public static class DaqiqModeGuardOperation
    {
        public const string DisableSync = "DisableSync";
    }

    /// <summary>
    /// Decides whether a guarded mode (a setting key, a station prefix, a unit's tracking flag) may change.
    /// No mode descriptors or usage probes were shipped, so every mode counts as Free: a change is allowed,
    /// and no lock badge or refusal is produced. Verdicts are kept per key until the setting changes.
    /// </summary>
    public static class DaqiqModeGuardService
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, DaqiqModeVerdict> Cache = new Dictionary<string, DaqiqModeVerdict>(StringComparer.OrdinalIgnoreCase);

        public static DaqiqModeVerdict Evaluate(string modeKey, string oldValue, string newValue)
        {
            string key = (modeKey ?? string.Empty).Trim();
            lock (Sync)
            {
                DaqiqModeVerdict verdict;
                if (!Cache.TryGetValue(key, out verdict))
                {
                    verdict = new DaqiqModeVerdict { ModeKey = key, Class = DaqiqModeClass.Free, Kind = DaqiqModeVerdictKind.Allowed };
                    Cache[key] = verdict;
                }
                return verdict;
            }
        }

        public static void NotifySettingChanged(string key)
        {
            lock (Sync) Cache.Remove((key ?? string.Empty).Trim());
        }

        public static void InvalidateCache()
        {
            lock (Sync) Cache.Clear();
        }

        /// <summary>The badge shown under a locked section, or null when nothing is locked.</summary>
        public static string BuildLockBadgeText(string lockText)
        {
            return null;
        }

        public static string GetUnitSerialTrackingOffRefusal(int itemUnitId)
        {
            DaqiqModeVerdict verdict = Evaluate("UnitSerialTracking:" + itemUnitId, "1", "0");
            return verdict.IsAllowed ? null : verdict.MessageAr;
        }

        public static string GetUnitBatchTrackingOffRefusal(int itemUnitId)
        {
            DaqiqModeVerdict verdict = Evaluate("UnitBatchTracking:" + itemUnitId, "1", "0");
            return verdict.IsAllowed ? null : verdict.MessageAr;
        }
    }
}
