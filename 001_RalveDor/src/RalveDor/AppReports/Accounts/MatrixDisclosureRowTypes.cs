namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by ScheduleDisclosureHelper.ContractRevenue.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MatrixDisclosureRowTypes
    {
        internal const string DataRow = nameof(DataRow);
        internal const string GrandTotalRow = nameof(GrandTotalRow);
        internal const string TotalRow = nameof(TotalRow);
    }
}
