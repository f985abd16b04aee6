namespace RalveDor.Permission
{
    /// <summary>Hidden strings of the permission messages named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaPermissionText
    {
        public const string NoAddPermission = nameof(NoAddPermission);
        public const string NoDeletePermission = nameof(NoDeletePermission);
        public const string NoEditPermission = nameof(NoEditPermission);
        public const string NoPermissionToOpenScreen = nameof(NoPermissionToOpenScreen);
        public const string PermissionDeniedTitle = nameof(PermissionDeniedTitle);
    }
}
