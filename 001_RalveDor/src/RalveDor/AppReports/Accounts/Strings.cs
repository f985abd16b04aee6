/*
 * Seventeen internal string constants, each set by nameof to the exact text of its identifier,
 * with case and underscores kept.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptComprehensiveIncomeComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class Strings
    {
        internal const string Arrow = nameof(Arrow);
        internal const string CostCenter = nameof(CostCenter);
        /// <summary>
        /// The underscore stays in the value, so this member holds "FiscalYearStatus_Closed".
        /// </summary>
        internal const string FiscalYearStatus_Closed = nameof(FiscalYearStatus_Closed);
        internal const string FiscalYearStatus_Open = nameof(FiscalYearStatus_Open);
        internal const string FiscalYears = nameof(FiscalYears);
        internal const string From = nameof(From);
        internal const string NotAvailable = nameof(NotAvailable);
        internal const string PreviousFiscalYearGeneric = nameof(PreviousFiscalYearGeneric);
        internal const string Report = nameof(Report);
        internal const string ReportAsOf = nameof(ReportAsOf);
        internal const string Status = nameof(Status);
        /// <summary>
        /// NA and NotAvailable are separate members with different values, "NA" and "NotAvailable".
        /// </summary>
        internal const string NA = nameof(NA);
        /// <summary>
        /// The lowercase name gives the lowercase value "credit", while Debit holds "Debit", so an
        /// ordinal comparison with "Credit" fails.
        /// </summary>
        internal const string credit = nameof(credit);
        internal const string Debit = nameof(Debit);
        internal const string BranchName = nameof(BranchName);
        internal const string AccName = nameof(AccName);
        internal const string To = nameof(To);
    }
}
