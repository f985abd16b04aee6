/*
 * Nine public string constants, each holding the text of its own identifier; for example,
 * ExtCashFlowMethodStored holds "ExtCashFlowMethodStored". As public const values, they are copied
 * into any assembly that compiles against them.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by CashFlowStatementService.cs (its extended-property keys): each member returns its own name; nothing is decoded.</summary>
    public static class StatementConsistencyAuditService
    {
        /// <summary>
        /// Because nameof supplies each value, renaming a member changes the string it holds as
        /// well as the symbol.
        /// </summary>
        public const string ExtCashFlowCostCenterIdStored = nameof(ExtCashFlowCostCenterIdStored);
        public const string ExtCashFlowCurrentFiscalYearId = nameof(ExtCashFlowCurrentFiscalYearId);
        public const string ExtCashFlowCurrentFromDate = nameof(ExtCashFlowCurrentFromDate);
        public const string ExtCashFlowCurrentToDate = nameof(ExtCashFlowCurrentToDate);
        public const string ExtCashFlowLayoutModeStored = nameof(ExtCashFlowLayoutModeStored);
        public const string ExtCashFlowMethodStored = nameof(ExtCashFlowMethodStored);
        public const string ExtCashFlowPreviousFiscalYearId = nameof(ExtCashFlowPreviousFiscalYearId);
        public const string ExtCashFlowPreviousFromDate = nameof(ExtCashFlowPreviousFromDate);
        public const string ExtCashFlowPreviousToDate = nameof(ExtCashFlowPreviousToDate);
    }
}
