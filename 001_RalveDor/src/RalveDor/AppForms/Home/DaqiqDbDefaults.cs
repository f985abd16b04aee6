namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class DaqiqDbDefaults
    {
        public const string CharacterSet = nameof(CharacterSet);
        public const string LocalBackupFolder = nameof(LocalBackupFolder);
        public const string RootUser = nameof(RootUser);
        public const string Server = nameof(Server);
        public const string ServiceUser = nameof(ServiceUser);
        public const string SystemDatabase = nameof(SystemDatabase);
    }
}
