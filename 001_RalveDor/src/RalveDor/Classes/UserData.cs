using System.Globalization;

namespace RalveDor.Classes
{
    /// <summary>The signed-in user, as the journal names it when it asks for that user's permission record.</summary>
    public static class UserData
    {
        public static string UserId => global::App.AppSettings2.Default.CurrentUserID.ToString(CultureInfo.InvariantCulture);
    }
}
