/*
 * Turns dialog text keys into text by handing each key back unchanged, so Get(UiText.Delete)
 * yields "Delete". Callers therefore receive the key itself as the text. The constants below are
 * keys whose values equal their identifiers.
 */
namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Texts of the WPF dialogs by key (UiTextKeys): nothing is decoded, a key returns itself.</summary>
    public static class UiText
    {
        /// <summary>
        /// No lookup and no fallback: a null key returns null, and an unknown key returns itself.
        /// </summary>
        public static string Get(string key) => key;

        // Texts the item catalog names: each returns its own name.
        public const string BulkQuickImportShort = "BulkQuickImportShort";
        /// <summary>
        /// These values are written as string literals equal to the identifier, not with nameof, so
        /// renaming a constant does not change its value.
        /// </summary>
        public const string BulkQuickImportTitle = "BulkQuickImportTitle";
        public const string CardView = "CardView";
        public const string Delete = "Delete";
        public const string DeleteTooltip = "DeleteTooltip";
        public const string DetailsBtn = "DetailsBtn";
        public const string DetailsTooltip = "DetailsTooltip";
        public const string Dismiss = "Dismiss";
        public const string Edit = "Edit";
        public const string EmptyItemsBody = "EmptyItemsBody";
        public const string EmptyItemsIcon = "EmptyItemsIcon";
        public const string EmptyItemsTitle = "EmptyItemsTitle";
        public const string ExportAll = "ExportAll";
        public const string ExportChecked = "ExportChecked";
        public const string ExportSettings = "ExportSettings";
        public const string ExportVisible = "ExportVisible";
        /// <summary>
        /// Glyph267 and Glyph291 follow the same rule and hold their own identifier text.
        /// </summary>
        public const string Glyph267 = "Glyph267";
        public const string Glyph291 = "Glyph291";
        public const string GuideMessage = "GuideMessage";
        public const string GuideTitle = "GuideTitle";
        public const string Help = "Help";
        public const string Movements = "Movements";
        public const string NewItemTitle = "NewItemTitle";
        public const string NewProductShort = "NewProductShort";
        public const string PdfAll = "PdfAll";
        public const string PdfChecked = "PdfChecked";
        public const string PdfVisible = "PdfVisible";
        /// <summary>
        /// Print is a prefix of PrintAll, PrintChecked and PrintVisible, and Delete is a prefix of
        /// DeleteTooltip, so only exact comparison tells these values apart.
        /// </summary>
        public const string Print = "Print";
        public const string PrintAll = "PrintAll";
        public const string PrintChecked = "PrintChecked";
        public const string PrintVisible = "PrintVisible";
        public const string QuickAddPopupShort = "QuickAddPopupShort";
        public const string QuickAddPopupTitle = "QuickAddPopupTitle";
        /// <summary>
        /// As const fields, these values can serve as switch case labels and attribute arguments,
        /// and they are compiled into each caller.
        /// </summary>
        public const string Refresh = "Refresh";
        public const string ScreenGuideButton = "ScreenGuideButton";
        public const string SelectAllTooltip = "SelectAllTooltip";
        public const string StockTakeExport = "StockTakeExport";
        public const string StockTakeSelectAllRows = "StockTakeSelectAllRows";
        public const string TableView = "TableView";
    }
}
