namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by FinancialStatementValidation.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class BalanceSheetPackageAuthorisation
    {
        internal const string Ext = nameof(Ext);
        internal const string Required = nameof(Required);
    }
}
