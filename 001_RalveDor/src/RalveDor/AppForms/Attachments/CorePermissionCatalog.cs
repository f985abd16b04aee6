namespace RalveDor.AppForms.Attachments
{
    /// <summary>Permission keys named by their callers: each key is its own name.</summary>
    internal static class CorePermissionCatalog
    {
        internal const string DocumentsModule = nameof(DocumentsModule);
    }
}
