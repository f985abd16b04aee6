/*
 * Each value is its identifier, leading underscore included, because nameof returns the full
 * member name; for example, _ItemID equals "_ItemID".
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class clsItems
    {
        public const string _Barcode = nameof(_Barcode);
        public const string _Barcodes = nameof(_Barcodes);
        public const string _Cat_Name = nameof(_Cat_Name);
        public const string _ConversionFactorInvalidError = nameof(_ConversionFactorInvalidError);
        public const string _Conversion_Factor = nameof(_Conversion_Factor);
        /// <summary>
        /// _Empty holds the six-character text "_Empty", not an empty string.
        /// string.IsNullOrEmpty(_Empty) is false.
        /// </summary>
        public const string _Empty = nameof(_Empty);
        public const string _ItemBarcodeDuplicateError = nameof(_ItemBarcodeDuplicateError);
        public const string _ItemBarcodeRequiresError = nameof(_ItemBarcodeRequiresError);
        public const string _ItemCode = nameof(_ItemCode);
        public const string _ItemID = nameof(_ItemID);
        public const string _ItemNameLatin = nameof(_ItemNameLatin);
        public const string _ItemNameOriginal = nameof(_ItemNameOriginal);
        public const string _ItemUnitBlankError = nameof(_ItemUnitBlankError);
        public const string _ItemUnitNegativePriceError = nameof(_ItemUnitNegativePriceError);
        public const string _Name = nameof(_Name);
        public const string _Price_Sale = nameof(_Price_Sale);
        /// <summary>
        /// The five price keys are separate values. Appending a digit to _Price_Sale gives the same
        /// text as the matching constant; for example, _Price_Sale + "2" equals _Price_Sale2.
        /// </summary>
        public const string _Price_Sale1 = nameof(_Price_Sale1);
        public const string _Price_Sale2 = nameof(_Price_Sale2);
        public const string _Price_Sale3 = nameof(_Price_Sale3);
        public const string _Price_Sale4 = nameof(_Price_Sale4);
        public const string _Primary = nameof(_Primary);
        /// <summary>
        /// These two values equal clsUnits' members of the same names, since nameof yields the same
        /// simple name. Keys from either class compare equal.
        /// </summary>
        public const string _Unit_Code = nameof(_Unit_Code);
        public const string _Unit_Name = nameof(_Unit_Name);
        public const string _UseLatinNameAsDefault = nameof(_UseLatinNameAsDefault);
    }
}
