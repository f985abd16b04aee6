namespace RalveDor.AppReports.Builders
{
    /// <summary>Hidden-string holder named by GeneralLedgerStatementReportBuilder.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaReportTerminology
    {
        internal const string Credit = nameof(Credit);
        internal const string Debit = nameof(Debit);
    }
}
