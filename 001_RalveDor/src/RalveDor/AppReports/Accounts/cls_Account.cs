namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptKashefHisabNaqdyq.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class cls_Account
    {
        internal const string Col_AccountID = nameof(Col_AccountID);
    }
}
