namespace RalveDor.AppClasses.Notifications
{
    public enum NotificationSeverity
    {
        /// <summary>
        /// Values rise with urgency, Info lowest, so severities compare by number.
        /// </summary>
        Info = 0,
        Warning = 1,
        Critical = 2,
    }
}
