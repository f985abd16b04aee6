namespace RalveDor.Localization
{
    // Hidden texts and codes their callers name: each returns its own name; nothing is decoded.
    public static partial class AppUiStrings
    {
        public const string UserSaveVehicleRequired = "UserSaveVehicleRequired";
    }

    public static partial class MelroliaUiText
    {
        public const string TrPurchaseInlineArrivalsCount = "TrPurchaseInlineArrivalsCount";
        public const string TrPurchaseInlineHint = "TrPurchaseInlineHint";
        public const string TrPurchaseInlineOnlyPlaced = "TrPurchaseInlineOnlyPlaced";
        public const string TrPurchaseInlinePartialReceipts = "TrPurchaseInlinePartialReceipts";
    }
}
