/*
 * Line kinds in an asset reconciliation; Cost is 0, the default.
 */
namespace RalveDor.AppReports.Assets
{
    public enum AssetReconciliationKind
    {
        Cost = 0,
        Accumulated = 1,
        Impairment = 2,
        Expense = 3,
        LedgerOnly = 4,
    }
}
