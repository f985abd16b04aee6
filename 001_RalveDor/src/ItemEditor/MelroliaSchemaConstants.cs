namespace ItemEditor
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaSchemaConstants
    {
        public const string Column_ChartAccountFamily = nameof(Column_ChartAccountFamily);
        public const string Column_ChartCode = nameof(Column_ChartCode);
        public const string Column_Id = nameof(Column_Id);
        public const string Column_ItemId = nameof(Column_ItemId);
        public const string Column_Name = nameof(Column_Name);
        public const string Param_AccountId = nameof(Param_AccountId);
        public const string Table_ItemScaleSettings = nameof(Table_ItemScaleSettings);
        public const string Table_ItemUnitAltBarcodes = nameof(Table_ItemUnitAltBarcodes);
    }
}
