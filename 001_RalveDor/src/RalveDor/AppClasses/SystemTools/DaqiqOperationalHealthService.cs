using System;
using System.Threading.Tasks;
using RalveDor.AppClasses.Notifications;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>What the main window's operational button shows: the latest notifications and whether they are still loading.</summary>
    public sealed class OperationalHealthSnapshot
    {
        public NotificationSnapshot Notifications { get; set; } = new NotificationSnapshot();
        public bool IsLoading { get; set; }
        public int PendingCount => Notifications?.ActionableCount ?? 0;
    }

    /// <summary>
    /// A process-wide cache of the operational snapshot: built from the notification provider,
    /// refreshed when it is older than the sync interval, shared by every main window.
    /// </summary>
    public static class DaqiqOperationalHealthService
    {
        private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(5);
        private static readonly object Gate = new object();
        private static OperationalHealthSnapshot _cached;
        private static DateTime _builtAt;

        public static OperationalHealthSnapshot TryGetCachedSnapshot()
        {
            lock (Gate) return _cached;
        }

        /// <summary>True when the cache is older than the sync interval; the reason names the check.</summary>
        public static bool ShouldRefreshSync(out string reason)
        {
            lock (Gate)
            {
                bool stale = _cached != null && DateTime.Now - _builtAt >= SyncInterval;
                reason = stale ? nameof(SyncInterval) : null;
                return stale;
            }
        }

        public static async Task BeginRefreshAsync(NotificationLoadOptions options, string reason)
        {
            lock (Gate)
            {
                if (_cached != null) _cached.IsLoading = true;
            }
            NotificationSnapshot notifications = await Task.Run(() => DaqiqNotificationProvider.Build(options));
            lock (Gate)
            {
                _cached = new OperationalHealthSnapshot { Notifications = notifications };
                _builtAt = DateTime.Now;
            }
        }

        public static Task EnsureFreshAsync(NotificationLoadOptions options, bool forceSync)
        {
            string reason;
            if (forceSync || TryGetCachedSnapshot() == null || ShouldRefreshSync(out reason))
                return BeginRefreshAsync(options, nameof(EnsureFreshAsync));
            return Task.CompletedTask;
        }
    }
}
