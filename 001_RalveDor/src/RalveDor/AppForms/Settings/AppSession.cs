namespace RalveDor.AppForms.Settings
{
    /// <summary>The signed-in session as the settings screens read it.</summary>
    internal static class AppSession
    {
        internal static string CurrentUserId => App.AppSettings2.Default.CurrentUserID.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
