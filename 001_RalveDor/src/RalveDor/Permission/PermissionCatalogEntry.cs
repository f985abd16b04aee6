namespace RalveDor.Permission
{
    /// <summary>One screen of AppFormsCatalog: its key, group, Arabic title, area and sort ranks.</summary>
    public sealed class PermissionCatalogEntry
    {
        public string FormName { get; set; }
        public string Group { get; set; }
        public string Title { get; set; }
        public PermissionArea Area { get; set; }
        public int GroupOrder { get; set; }
        public int ItemOrder { get; set; }
    }
}
