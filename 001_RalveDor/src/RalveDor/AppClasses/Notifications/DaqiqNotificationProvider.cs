using RalveDor.AppClasses.SystemTools;

namespace RalveDor.AppClasses.Notifications
{
    /// <summary>The main window's entry to the notifications: the snapshot is NotificationCenterService's.</summary>
    public static class DaqiqNotificationProvider
    {
        public static NotificationSnapshot Build(NotificationLoadOptions options)
        {
            return new NotificationCenterService().Load(options);
        }

        public static bool IsOperationalLoadingSnapshot(OperationalHealthSnapshot snapshot)
        {
            return snapshot != null && snapshot.IsLoading;
        }
    }
}
