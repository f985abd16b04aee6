/*
 * Holds workbook header labels and item-type labels for quick item import as const strings, each
 * equal to its identifier. Members that share a stem but end in Ar, Ar2 or Latin still hold
 * different text. A matcher that should accept any of them must therefore compare against every
 * one. Because the values are const, callers embed them at compile time and need rebuilding after
 * a change.
 */
namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class QuickItemImportWorkbook
    {
        public const string FreeItemLabel = nameof(FreeItemLabel);
        /// <summary>
        /// For example, HeaderBarcodeAr is "HeaderBarcodeAr" and HeaderBarcodeLatin is
        /// "HeaderBarcodeLatin". Matching the first never matches the second.
        /// </summary>
        public const string HeaderBarcodeAr = nameof(HeaderBarcodeAr);
        public const string HeaderBarcodeLatin = nameof(HeaderBarcodeLatin);
        public const string HeaderBmyhAlaabRuByaAr = nameof(HeaderBmyhAlaabRuByaAr);
        public const string HeaderBmyhAlaabRuByaLatin = nameof(HeaderBmyhAlaabRuByaLatin);
        public const string HeaderCodeAr = nameof(HeaderCodeAr);
        public const string HeaderCodeLatin = nameof(HeaderCodeLatin);
        /// <summary>
        /// The Ar and Ar2 pair is two separate strings, and this stem has no Latin member.
        /// </summary>
        public const string HeaderCompTypeQtyAr = nameof(HeaderCompTypeQtyAr);
        public const string HeaderCompTypeQtyAr2 = nameof(HeaderCompTypeQtyAr2);
        public const string HeaderComponentBarcodeAr = nameof(HeaderComponentBarcodeAr);
        public const string HeaderComponentBarcodeLatin = nameof(HeaderComponentBarcodeLatin);
        public const string HeaderComponentCodeAr = nameof(HeaderComponentCodeAr);
        public const string HeaderComponentCodeLatin = nameof(HeaderComponentCodeLatin);
        /// <summary>
        /// Among the component headers, only this one has no Ar member. Barcode, code and name each
        /// have both an Ar and a Latin member.
        /// </summary>
        public const string HeaderComponentIdLatin = nameof(HeaderComponentIdLatin);
        public const string HeaderComponentNameAr = nameof(HeaderComponentNameAr);
        public const string HeaderComponentNameLatin = nameof(HeaderComponentNameLatin);
        public const string HeaderCostPctAr = nameof(HeaderCostPctAr);
        public const string HeaderCostPctLatin = nameof(HeaderCostPctLatin);
        public const string HeaderIdAr = nameof(HeaderIdAr);
        public const string HeaderIdAr2 = nameof(HeaderIdAr2);
        public const string HeaderIdLatin = nameof(HeaderIdLatin);
        public const string HeaderItemNumberAr = nameof(HeaderItemNumberAr);
        public const string HeaderItemNumberLatin = nameof(HeaderItemNumberLatin);
        public const string HeaderNameAr = nameof(HeaderNameAr);
        public const string HeaderNameLatin = nameof(HeaderNameLatin);
        public const string HeaderPlantAr = nameof(HeaderPlantAr);
        public const string HeaderPlantAr2 = nameof(HeaderPlantAr2);
        public const string HeaderPlantLatin = nameof(HeaderPlantLatin);
        /// <summary>
        /// The price header also comes only as Ar and Ar2, with no Latin member.
        /// </summary>
        public const string HeaderPriceAr = nameof(HeaderPriceAr);
        public const string HeaderPriceAr2 = nameof(HeaderPriceAr2);
        public const string HeaderProducedQtyAr = nameof(HeaderProducedQtyAr);
        public const string HeaderProducedQtyLatin = nameof(HeaderProducedQtyLatin);
        /// <summary>
        /// HeaderSerialAr has neither an Ar2 nor a Latin counterpart.
        /// </summary>
        public const string HeaderSerialAr = nameof(HeaderSerialAr);
        public const string HeaderTypeAr = nameof(HeaderTypeAr);
        public const string HeaderTypeLatin = nameof(HeaderTypeLatin);
        public const string HeaderWastePctAr = nameof(HeaderWastePctAr);
        public const string HeaderWastePctAr2 = nameof(HeaderWastePctAr2);
        public const string HeaderWastePctLatin = nameof(HeaderWastePctLatin);
        /// <summary>
        /// ItemTypeFree and FreeItemLabel are separate values, so testing for one does not accept
        /// the other.
        /// </summary>
        public const string ItemTypeFree = nameof(ItemTypeFree);
        public const string YtbAiTypeNoSell = nameof(YtbAiTypeNoSell);
    }
}
