/*
 * Groups column-name constants by entity in nested static classes, each value being its own
 * identifier text through nameof.
 */
namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Hidden-string holder named by ReportLookupService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class DataDictionary
    {
        internal static class Account
        {
            /// <summary>
            /// nameof yields only the simple member name, so Account.AccountID holds AccountID, not
            /// Account.AccountID; the enclosing class never appears in the value.
            /// </summary>
            internal const string AccountCode = nameof(AccountCode);
            internal const string AccountID = nameof(AccountID);
            internal const string AccountName = nameof(AccountName);
        }
        internal static class Item
        {
            internal const string ItemCode = nameof(ItemCode);
            internal const string ItemID = nameof(ItemID);
            internal const string ItemName = nameof(ItemName);
        }
        internal static class ItemCategory
        {
            internal const string ItemCategoryID = nameof(ItemCategoryID);
            internal const string ItemCategoryName = nameof(ItemCategoryName);
        }
        internal static class Store
        {
            /// <summary>
            /// Of these entities only Store carries IsDeleted, whose value is the text IsDeleted.
            /// </summary>
            internal const string IsDeleted = nameof(IsDeleted);
            internal const string StoreID = nameof(StoreID);
            internal const string StoreName = nameof(StoreName);
        }
        internal static class User
        {
            /// <summary>
            /// User has both FullName and UserName, two distinct values for the same entity.
            /// </summary>
            internal const string FullName = nameof(FullName);
            internal const string UserID = nameof(UserID);
            internal const string UserName = nameof(UserName);
        }
    }
}
