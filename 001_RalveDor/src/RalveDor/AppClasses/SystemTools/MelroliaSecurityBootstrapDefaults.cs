namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// The sign-in names that User.GetUserByName maps to the first user row when no user of
    /// that name exists (a fresh database); written from that caller, which compares them with
    /// the trimmed lower-case name.
    /// </summary>
    public static class MelroliaSecurityBootstrapDefaults
    {
        public const string BootstrapUser = "admin";
        public const string LegacyDisplayLogin = "administrator";
    }
}
