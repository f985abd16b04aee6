/*
 * Holds string keys for measure-item columns, parameters, SQL pieces and text labels, grouped in
 * partial static classes. Most constants carry their own identifier as their value. The two
 * classes at the end hold real literals instead: the stored setting values and the list separator.
 */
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
        /// <summary>
        /// Has a different value from SelectedUnitId, so a lookup by one key never matches the
        /// other.
        /// </summary>
        public const string SelectedUnitIdLegacy = "SelectedUnitIdLegacy";
        public const string UnitBreakdown = "UnitBreakdown";
    }
}
namespace RalveDor.AppClasses.Items.Measure
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class MelroliaInvoiceViewColumns
    {
        public const string PerUnitSlash = "PerUnitSlash";
    }

    public static partial class MelroliaItemSharedColumns
    {
        /// <summary>
        /// Has the same text as MelroliaStandardParam.ItemId, so string comparison treats the two
        /// keys as equal.
        /// </summary>
        public const string ItemId = "ItemId";
        public const string MeasureKind = "MeasureKind";
        public const string MeasurePerPiece = "MeasurePerPiece";
    }

    public static partial class MelroliaMeasureColumns
    {
        public const string RequestedPieces = "RequestedPieces";
        public const string StoreName = "StoreName";
        /// <summary>
        /// Has the same text as InvoiceDetailsTempCols.UnitBreakdown, so both classes resolve to
        /// one column key.
        /// </summary>
        public const string UnitBreakdown = "UnitBreakdown";
    }

    public static partial class MelroliaMeasureParam
    {
        public const string Before = "Before";
    }

    public static partial class MelroliaMeasureSqlC
    {
        /// <summary>
        /// Names of SQL pieces. The value is the name itself, so concatenating these yields the
        /// names, not SQL.
        /// </summary>
        public const string PackOrder = "PackOrder";
        public const string SnapshotByUnits = "SnapshotByUnits";
        public const string SnapshotClose = "SnapshotClose";
        public const string WeightItems = "WeightItems";
        public const string WeightItemsTail = "WeightItemsTail";
    }

    public static partial class MelroliaOpeningSqlC
    {
        public const string ToOpenMeasureUnits = "ToOpenMeasureUnits";
    }

    public static partial class MelroliaStandardParam
    {
        public const string ItemId = "ItemId";
    }

    public static partial class MelroliaStockSqlC
    {
        public const string ItemsList = "ItemsList";
    }

    public static partial class MelroliaTextLabels
    {
        public const string LegacyPackPrefix = "LegacyPackPrefix";
        public const string LegacyPackSourcePackText = "LegacyPackSourcePackText";
        public const string LegacyPackSourcePerPackMiddle = "LegacyPackSourcePerPackMiddle";
        public const string LegacyPackSourceSuffix = "LegacyPackSourceSuffix";
        /// <summary>
        /// Its value is the text "ValueSeparatorComma", not ",", unlike MelroliaSeparators.Comma.
        /// </summary>
        public const string ValueSeparatorComma = "ValueSeparatorComma";
    }
}
namespace RalveDor.AppClasses.Items.Measure
{
    /// <summary>The stored on/off values of a setting ("0"/"1").</summary>
    public static class MelroliaInvariantValue
    {
        /// <summary>
        /// Kept as text, so settings are compared as strings: "1" and "0" match, but "01" or "true"
        /// match neither.
        /// </summary>
        public const string Zero = "0";
        public const string One = "1";
    }

    /// <summary>Separator of an id list inside SQL IN (...).</summary>
    public static class MelroliaSeparators
    {
        /// <summary>
        /// Joining ids 3, 7 and 9 with this gives "3,7,9", with no spaces, for the IN list.
        /// </summary>
        public const string Comma = ",";
    }
}
