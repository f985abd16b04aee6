/*
 * Defines string constants that the quick-add surface uses as names, each equal to its own
 * identifier through nameof. One public constant is visible outside the class. The rest sit in a
 * private nested class, so only code inside ItemsQuickAddWpfSurface, including its other partial
 * files, can reach them.
 */
namespace RalveDor.AppForms.Items
{
    public sealed partial class ItemsQuickAddWpfSurface
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string OpeningInvoiceNote = nameof(OpeningInvoiceNote);
        /// <summary>Column names of the import grid, named by the callers: each member returns its own name.</summary>
        private static class ImportColumns
        {
            /// <summary>
            /// Because nameof yields the identifier itself, renaming any member here also changes
            /// its string value, so anything still matching the old text would stop matching.
            /// </summary>
            public const string Barcode = nameof(Barcode);
            public const string BarcodeGenerated = nameof(BarcodeGenerated);
            public const string CanEdit = nameof(CanEdit);
            public const string Category = nameof(Category);
            public const string CategoryName = nameof(CategoryName);
            public const string Color = nameof(Color);
            public const string D = nameof(D);
            public const string IsSaved = nameof(IsSaved);
            public const string Issues = nameof(Issues);
            /// <summary>
            /// ItemCode and ItemCodeInternal are distinct strings, so both can serve as separate
            /// keys.
            /// </summary>
            public const string ItemCode = nameof(ItemCode);
            public const string ItemCodeInternal = nameof(ItemCodeInternal);
            public const string ItemName = nameof(ItemName);
            public const string ItemType = nameof(ItemType);
            public const string ItemTypeLog = nameof(ItemTypeLog);
            public const string ItemTypeName = nameof(ItemTypeName);
            public const string Key = nameof(Key);
            public const string MatchedNames = nameof(MatchedNames);
            public const string Notes = nameof(Notes);
            public const string PurchasePrice = nameof(PurchasePrice);
            public const string Qty = nameof(Qty);
            public const string ResolvedBarcode = nameof(ResolvedBarcode);
            /// <summary>
            /// Each sale price tier has its own constant, so adding a tier needs a new member here.
            /// </summary>
            public const string SalePrice1 = nameof(SalePrice1);
            public const string SalePrice2 = nameof(SalePrice2);
            public const string SalePrice3 = nameof(SalePrice3);
            public const string SalePrice4 = nameof(SalePrice4);
            public const string SaveError = nameof(SaveError);
            public const string Size = nameof(Size);
            public const string Status = nameof(Status);
            public const string Store = nameof(Store);
            public const string StoreName = nameof(StoreName);
            public const string Unit = nameof(Unit);
            /// <summary>
            /// All values are compile-time constants with unique text, so none can clash as keys.
            /// </summary>
            public const string UnitName = nameof(UnitName);
        }
    }
}
