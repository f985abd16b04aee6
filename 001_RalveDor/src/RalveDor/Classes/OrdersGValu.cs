namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class OrdersGValu
    {
        public const string TBL_Order_DETAILS_Column_BuyDisPercent = nameof(TBL_Order_DETAILS_Column_BuyDisPercent);
        public const string TBL_Order_DETAILS_Column_BuyDisPlan = nameof(TBL_Order_DETAILS_Column_BuyDisPlan);
        public const string TBL_Order_DETAILS_Column_DisPlanName = nameof(TBL_Order_DETAILS_Column_DisPlanName);
        public const string TBL_Order_DETAILS_Column_MainG = nameof(TBL_Order_DETAILS_Column_MainG);
        public const string TBL_Order_DETAILS_Column_MinG = nameof(TBL_Order_DETAILS_Column_MinG);
    }
}
