namespace RalveDor.AppForms.Invoice
{
    // Names the POS shift screens, the kitchen ticket printer and the restaurant snapshot use (permission
    // objects, POS line columns, snapshot table/column, order header prefix), whose values were not shipped:
    // each returns its own name.
    public static partial class Tables
    {
        public const string FrmPosShift = "FrmPosShift";
        public const string FrmPosShiftCenter = "FrmPosShiftCenter";
    }

    public static partial class InvoicePosLineTableColumns
    {
        public const string AccessCategoryId = "AccessCategoryId";
        public const string ItemName = "ItemName";
        public const string ItemUnitId = "ItemUnitId";
        public const string Notes = "Notes";
        public const string Price = "Price";
        public const string Qty = "Qty";
        public const string SelectedCompositionName = "SelectedCompositionName";
        public const string Total = "Total";
    }

    public static partial class InvoiceRestaurantSnapshotSchema
    {
        public const string AccessGroupColumn = "AccessGroupColumn";
        public const string PositionsTableName = "PositionsTableName";
    }

    public static partial class InvoicePrintHeaderText
    {
        public const string RestaurantOrderPrefix = "RestaurantOrderPrefix";
    }
}
