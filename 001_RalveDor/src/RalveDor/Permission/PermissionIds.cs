namespace RalveDor.Permission
{
    /// <summary>Permission keys of screens the price update checks: the item screen as the item editor names it; the stock count key was not shipped and is its own name.</summary>
    public static class PermissionIds
    {
        public const string Product = "FrmItems";
        public const string DailyInventoryCount = "DailyInventoryCount";
    }
}
