namespace RalveDor.AppClasses.Items.Measure
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class Cols
    {
        public const string AddedUnitId = "AddedUnitId";
        public const string IN_ID = "IN_ID";
        public const string IsMeasureManual = "IsMeasureManual";
        public const string IsReferenceReturn = "IsReferenceReturn";
        public const string Price = "Price";
        public const string Quantity = "Quantity";
        public const string RowId = "RowId";
    }

    public static partial class InvoiceDetailsTempCols
    {
        public const string SelectedPieces = "SelectedPieces";
        public const string SelectedUnitId = "SelectedUnitId";
        public const string SelectedUnitIdLegacy = "SelectedUnitIdLegacy";
        public const string UnitBreakdown = "UnitBreakdown";
    }
}
