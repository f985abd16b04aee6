namespace RalveDor.AppForms.Settings
{
    /// <summary>The signed-in session as the settings screens read it.</summary>
    internal static class AppSession
    {
        internal static int CurrentUserId => App.AppSettings2.Default.CurrentUserID;
    }
}
