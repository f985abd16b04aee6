namespace RalveDor.AppClasses.Notifications
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class StartWizardNotificationProvider
    {
        public const string ItemKey = nameof(ItemKey);
    }
}
