namespace RalveDor.AppForms.Assets
{
    // Names the asset screens use whose values were not shipped: each returns its own name
    // (an account code prefix that matches no code here, a permission key, a caption key).
    public static class DaqiqAccountPrefixes
    {
        public const string Cash = "Cash";
        public const string Customers = "Customers";
        public const string FixedAsset = "FixedAsset";
        public const string InventoryAssets = "InventoryAssets";
    }

    public static class DaqiqWpfClosedForms
    {
        public const string RegistrationReviewFormName = "RegistrationReviewFormName";
    }

    public static class ClsPermissions
    {
        public const string FormAssetClasses = "FormAssetClasses";
        public const string FormAssetEvents = "FormAssetEvents";
    }

    public static class ClsFormCaptions
    {
        public const string FormAssetClasses = "FormAssetClasses";
        public const string FormAssetEvents = "FormAssetEvents";
    }
}
