namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptKashefHisabNaqdyq.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class cls_CostCenters
    {
        internal const string Col_CostCenterID = nameof(Col_CostCenterID);
        internal const string Col_CostCenterName = nameof(Col_CostCenterName);
    }
}
