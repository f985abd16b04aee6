/*
 * Guide category and label texts, each equal to its own identifier through nameof. The underscore
 * stays in the value, so Category_Reports holds "Category_Reports".
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaLabels
    {
        /// <summary>
        /// Values of the Category_ members all start with "Category_", so any two of them differ
        /// only after that prefix.
        /// </summary>
        internal const string Category_Accounts = nameof(Category_Accounts);
        internal const string Category_AdvancedAccounting = nameof(Category_AdvancedAccounting);
        internal const string Category_Basics = nameof(Category_Basics);
        internal const string Category_GettingStarted = nameof(Category_GettingStarted);
        internal const string Category_HomeTabQuickActions = nameof(Category_HomeTabQuickActions);
        internal const string Category_ItemsInventory = nameof(Category_ItemsInventory);
        internal const string Category_Maintenance = nameof(Category_Maintenance);
        internal const string Category_ProjectsCostCenters = nameof(Category_ProjectsCostCenters);
        internal const string Category_Purchases = nameof(Category_Purchases);
        internal const string Category_Reports = nameof(Category_Reports);
        internal const string Category_SalesInvoices = nameof(Category_SalesInvoices);
        /// <summary>
        /// Module, Steps and Summary hold the plain words of their names, with no prefix.
        /// </summary>
        internal const string Module = nameof(Module);
        internal const string OwnerNotesLabel = nameof(OwnerNotesLabel);
        internal const string Steps = nameof(Steps);
        internal const string Summary = nameof(Summary);
    }
}
