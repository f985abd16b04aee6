namespace ItemCatalog.Views
{
    /// <summary>The signed-in user as SanadReviewControl reads it.</summary>
    internal static class LoginValues
    {
        public static int UserId => App.AppSettings2.Default.CurrentUserID;
    }
}
