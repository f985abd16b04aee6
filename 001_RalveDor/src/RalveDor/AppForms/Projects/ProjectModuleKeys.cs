/*
 * Holds the string keys the project module registers its hooks under, and each value equals its
 * constant's own name.
 */
namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// Hook keys the project registration names: each is its own name.
    /// </summary>
    internal static class ProjectModuleKeys
    {
        /// <summary>
        /// Each value is a literal; renaming a constant leaves its stored string unchanged.
        /// </summary>
        public const string OpenAdvanceReceiptHook = "OpenAdvanceReceiptHook";
        public const string OpenCollectionHook = "OpenCollectionHook";
        public const string OpenCompletionWizardHook = "OpenCompletionWizardHook";
        public const string OpenExpenseHook = "OpenExpenseHook";
        public const string OpenFinancialCloseHook = "OpenFinancialCloseHook";
        public const string OpenProgressBillingHook = "OpenProgressBillingHook";
        public const string OpenProgressUpdateHook = "OpenProgressUpdateHook";
        public const string OpenProjectFileHook = "OpenProjectFileHook";
        public const string OpenSubcontractorBillHook = "OpenSubcontractorBillHook";
        public const string OpenWagesHook = "OpenWagesHook";
    }
}
