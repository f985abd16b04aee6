/*
 * Groups string constants for invoice data under nested static classes, where nameof makes each
 * value equal to its member's own name.
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class DataColumnManager
    {
        public static class Invoice
        {
            public static class Lines
            {
                /// <summary>
                /// Because each value comes from nameof, renaming a constant also changes the
                /// string it holds, so text matched against the old name no longer equals it.
                /// </summary>
                public const string Discount = nameof(Discount);
                public const string ItemBarcode = nameof(ItemBarcode);
                public const string ItemId = nameof(ItemId);
                public const string ItemName = nameof(ItemName);
                public const string ItemUnitCost = nameof(ItemUnitCost);
                public const string ItemUnitId = nameof(ItemUnitId);
                public const string LineOrderIndex = nameof(LineOrderIndex);
                public const string LineTotalCost = nameof(LineTotalCost);
                public const string Net = nameof(Net);
                public const string Price = nameof(Price);
                public const string Qty = nameof(Qty);
                public const string StockOnlyReturn = nameof(StockOnlyReturn);
                public const string StoreId = nameof(StoreId);
            }
            /// <summary>
            /// This constant sits beside Lines rather than inside it, and its value is
            /// "LinesTableName", not "Lines".
            /// </summary>
            public const string LinesTableName = nameof(LinesTableName);
        }
    }
}
