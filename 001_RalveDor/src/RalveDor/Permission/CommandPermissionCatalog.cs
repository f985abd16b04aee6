namespace RalveDor.Permission
{
    // Permission keys of commands whose values were not shipped: each returns its own name.
    public static class CommandPermissionCatalog
    {
        public const string Sales_MultiInvoiceMode = "Sales_MultiInvoiceMode";
    }
}
