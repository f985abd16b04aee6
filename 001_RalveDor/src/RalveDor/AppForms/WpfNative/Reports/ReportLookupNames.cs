/*
 * Holds lookup and table keys as constants equal to their own identifiers.
 */
namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Hidden-string holder named by ReportLookupService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class ReportLookupNames
    {
        /// <summary>
        /// Every entry except AccountsTable pairs a lookup name with a Table-suffixed one, such as
        /// Stores and StoresTable; AccountsTable has no unsuffixed partner.
        /// </summary>
        internal const string AccountsTable = nameof(AccountsTable);
        internal const string CashBoxes = nameof(CashBoxes);
        internal const string CashBoxesTable = nameof(CashBoxesTable);
        internal const string ItemCategories = nameof(ItemCategories);
        internal const string ItemCategoriesTable = nameof(ItemCategoriesTable);
        internal const string Items = nameof(Items);
        internal const string ItemsTable = nameof(ItemsTable);
        internal const string Stores = nameof(Stores);
        internal const string StoresTable = nameof(StoresTable);
        internal const string Users = nameof(Users);
        internal const string UsersTable = nameof(UsersTable);
    }
}
