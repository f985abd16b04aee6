namespace RalveDor.AppForms.Sharing
{
    // Texts the campaigns hub names whose values were not shipped: each returns its own name.
    public static class DaqiqWpfFormPermissionTexts
    {
        public static string NoViewPermission() => nameof(NoViewPermission);
    }
}
