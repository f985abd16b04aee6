namespace RalveDor.AppForms.Items
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class StoreDefine
    {
        public const string ColumnBarcode = nameof(ColumnBarcode);
        public const string ColumnLastQuantity = nameof(ColumnLastQuantity);
        public const string ColumnMaximum = nameof(ColumnMaximum);
        public const string ColumnQuantity = nameof(ColumnQuantity);
        public const string ColumnStoreID = nameof(ColumnStoreID);
        public const string ColumnStoreTransferID = nameof(ColumnStoreTransferID);
        public const string ColumnUnitID = nameof(ColumnUnitID);
        public const string ColumnUnitName = nameof(ColumnUnitName);
    }
}
