namespace RalveDor.AppReports.Builders
{
    /// <summary>Hidden-string holder named by JournalBookStatementReportBuilder.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaConfiguration
    {
        internal const string IntegerFormat = nameof(IntegerFormat);
        internal const string MoneyFormat = nameof(MoneyFormat);
        internal const string ZeroMoneyText = nameof(ZeroMoneyText);
    }
}
