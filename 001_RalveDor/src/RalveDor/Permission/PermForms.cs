namespace RalveDor.Permission
{
    /// <summary>Permission form keys named by the hybrid start (written from HybridDatabaseDialogService).</summary>
    public static class PermForms
    {
        public const string SelectDatabase = "FrmSelectDatabase";
    }
}
