/*
 * Eighteen internal string constants, visible only inside this assembly, each holding its own
 * identifier as text, so a rename changes both the symbol and the value.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureStatementReconciliationService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class StatementSourceCaptions
    {
        /// <summary>
        /// The twelve BalanceSheet members run in alphabetical order, and each value keeps the full
        /// prefix and the Row suffix; for example, BalanceSheetCashRow holds "BalanceSheetCashRow".
        /// </summary>
        internal const string BalanceSheetAccountsPayableRow = nameof(BalanceSheetAccountsPayableRow);
        internal const string BalanceSheetAccountsReceivableRow = nameof(BalanceSheetAccountsReceivableRow);
        internal const string BalanceSheetAccumulatedSurplusDeficitRow = nameof(BalanceSheetAccumulatedSurplusDeficitRow);
        internal const string BalanceSheetAdvancePaymentsRow = nameof(BalanceSheetAdvancePaymentsRow);
        internal const string BalanceSheetCashRow = nameof(BalanceSheetCashRow);
        internal const string BalanceSheetFixedAssetsRow = nameof(BalanceSheetFixedAssetsRow);
        internal const string BalanceSheetInvestmentPropertyRow = nameof(BalanceSheetInvestmentPropertyRow);
        internal const string BalanceSheetInvestmentsRow = nameof(BalanceSheetInvestmentsRow);
        internal const string BalanceSheetLongTermLoanRow = nameof(BalanceSheetLongTermLoanRow);
        internal const string BalanceSheetPostEmploymentBenefitsRow = nameof(BalanceSheetPostEmploymentBenefitsRow);
        internal const string BalanceSheetReceivableFromRelatedPartyRow = nameof(BalanceSheetReceivableFromRelatedPartyRow);
        internal const string BalanceSheetStockRow = nameof(BalanceSheetStockRow);
        /// <summary>
        /// ContingenciesProvisionsRule is the one member outside the BalanceSheet and
        /// IncomeStatement prefixes, so a prefix test on either of those words does not match it.
        /// </summary>
        internal const string ContingenciesProvisionsRule = nameof(ContingenciesProvisionsRule);
        /// <summary>
        /// The five IncomeStatement members follow, and their values share the prefix
        /// "IncomeStatement", so a StartsWith check on it matches all five.
        /// </summary>
        internal const string IncomeStatementAllowancesTotal = nameof(IncomeStatementAllowancesTotal);
        internal const string IncomeStatementExpensesTotal = nameof(IncomeStatementExpensesTotal);
        internal const string IncomeStatementFinanceCostTotal = nameof(IncomeStatementFinanceCostTotal);
        internal const string IncomeStatementGovernmentSubsidiesTotal = nameof(IncomeStatementGovernmentSubsidiesTotal);
        internal const string IncomeStatementTotalRevenue = nameof(IncomeStatementTotalRevenue);
    }
}
