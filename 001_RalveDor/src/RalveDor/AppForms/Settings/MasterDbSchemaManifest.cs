namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class MasterDbSchemaManifest
    {
        internal const string AppUserName = nameof(AppUserName);
        internal const string DatabaseOwnerPassword = nameof(DatabaseOwnerPassword);
        internal const string DatabaseOwnerUser = nameof(DatabaseOwnerUser);
        internal const string LanAccessHost = nameof(LanAccessHost);
        internal const string P2PAccessHost = nameof(P2PAccessHost);
    }
}
