namespace RalveDor.AppClasses.Notifications
{
    public enum NotificationSeverity
    {
        /// <summary>
        /// Values rise with urgency, Info lowest, so severities compare by number.
        /// </summary>
        /// <summary>Below Info: an entry that carries no severity and is not shown as a problem.</summary>
        None = -1,
        Info = 0,
        Warning = 1,
        Critical = 2,
    }
}
