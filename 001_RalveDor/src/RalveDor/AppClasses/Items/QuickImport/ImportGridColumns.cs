/*
 * Supplies the quick-import grid's column keys as const strings. Each key equals its own
 * identifier, so Barcode is the text "Barcode". Because the values are const, they are compiled
 * into callers. Renaming a member changes the key text, and callers must be rebuilt to see it.
 */
namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class ImportGridColumns
    {
        /// <summary>
        /// Keys are exact, case-sensitive text. No two members share a value, because each value is
        /// its own distinct identifier.
        /// </summary>
        public const string Barcode = nameof(Barcode);
        public const string BarcodeSuggested = nameof(BarcodeSuggested);
        public const string BasePrice = nameof(BasePrice);
        public const string Code = nameof(Code);
        public const string ColumnErrors = nameof(ColumnErrors);
        public const string DiffText = nameof(DiffText);
        public const string Duplicate = nameof(Duplicate);
        public const string ErrorText = nameof(ErrorText);
        public const string ExchangeSale1 = nameof(ExchangeSale1);
        public const string ExchangeSale2 = nameof(ExchangeSale2);
        public const string ExchangeSale3 = nameof(ExchangeSale3);
        public const string ExchangeSale4 = nameof(ExchangeSale4);
        public const string ExistingFound = nameof(ExistingFound);
        public const string ExistingItemId = nameof(ExistingItemId);
        public const string ExistingItemUnitId = nameof(ExistingItemUnitId);
        public const string ExistingName = nameof(ExistingName);
        public const string ExistingText = nameof(ExistingText);
        /// <summary>
        /// InBatchErrors, ParseErrors and ColumnErrors are three separate keys, so a lookup by one
        /// never returns another's column.
        /// </summary>
        public const string InBatchErrors = nameof(InBatchErrors);
        public const string Name = nameof(Name);
        public const string NoteText = nameof(NoteText);
        public const string ParseErrors = nameof(ParseErrors);
        public const string Quantity = nameof(Quantity);
        public const string Skipped = nameof(Skipped);
        /// <summary>
        /// Status, StatusDetail and StatusShow are likewise distinct keys, even though they share a
        /// prefix.
        /// </summary>
        public const string Status = nameof(Status);
        public const string StatusDetail = nameof(StatusDetail);
        public const string StatusShow = nameof(StatusShow);
        public const string Update = nameof(Update);
        public const string WarningText = nameof(WarningText);
    }
}
