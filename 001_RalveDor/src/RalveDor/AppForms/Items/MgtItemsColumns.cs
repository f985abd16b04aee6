namespace RalveDor.AppForms.Items
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class MgtItemsColumns
    {
        public const string IsMain = nameof(IsMain);
        public const string IsPurchase = nameof(IsPurchase);
        public const string IsSale = nameof(IsSale);
        public const string ItemID = nameof(ItemID);
        public const string StCode = nameof(StCode);
        public const string StoreID = nameof(StoreID);
        public const string StoreNo = nameof(StoreNo);
        public const string UnitRatio = nameof(UnitRatio);
    }
}
