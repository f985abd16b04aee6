/*
 * Fourteen internal string constants serve as section keys, and nameof sets each value to its
 * member's own identifier text. For example, Forecast holds the text Forecast, so no two keys in
 * the class can be equal.
 */
namespace RalveDor.AppClasses.AI
{
    /// <summary>Hidden section keys named by their callers: each key is its own name; nothing is decoded.</summary>
    internal static class DaqiqSectionKeys
    {
        internal const string BalanceSheetReport = nameof(BalanceSheetReport);
        internal const string Forecast = nameof(Forecast);
        internal const string Identity = nameof(Identity);
        internal const string Inventory = nameof(Inventory);
        internal const string InventoryReconciliation = nameof(InventoryReconciliation);
        internal const string Liquidity = nameof(Liquidity);
        internal const string Performance = nameof(Performance);
        internal const string TopCostCenters = nameof(TopCostCenters);
        internal const string TopCustomersByDebt = nameof(TopCustomersByDebt);
        internal const string TopPerformers = nameof(TopPerformers);
        internal const string Trend = nameof(Trend);
        internal const string TrialBalance = nameof(TrialBalance);
        internal const string UnpostedInvoices = nameof(UnpostedInvoices);
        /// <summary>
        /// Since nameof follows the identifier, renaming any member here also changes the key text
        /// every caller sees.
        /// </summary>
        internal const string Warnings = nameof(Warnings);
    }
}
