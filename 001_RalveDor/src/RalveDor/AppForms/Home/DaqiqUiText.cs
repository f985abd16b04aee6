/*
 * Declares one compile-time string constant per UI text key, each set by nameof to its own
 * identifier, so renaming a member renames its value and no two members can share one. Most
 * features come as a pair of a feature name and its Inactive message, beside titles,
 * confirmations, database prompts and Open hints. Being const, every value is copied into calling
 * code when that code compiles, so a rename reaches other assemblies only once they are rebuilt.
 */
namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class DaqiqUiText
    {
        /// <summary>
        /// Members are kept in ordinal alphabetical order; inserting a new key in its place keeps
        /// the list easy to scan.
        /// </summary>
        public const string Alert = nameof(Alert);
        public const string ApplicationRestartTitle = nameof(ApplicationRestartTitle);
        public const string ArchiveTitle = nameof(ArchiveTitle);
        public const string AvailableTitle = nameof(AvailableTitle);
        /// <summary>
        /// Values are exact and case-sensitive, e.g. BarcodeLabels is "BarcodeLabels" and
        /// BarcodeLabelsInactive is "BarcodeLabelsInactive".
        /// </summary>
        public const string BarcodeLabels = nameof(BarcodeLabels);
        public const string BarcodeLabelsInactive = nameof(BarcodeLabelsInactive);
        public const string BarcodeScales = nameof(BarcodeScales);
        public const string BarcodeScalesInactive = nameof(BarcodeScalesInactive);
        /// <summary>
        /// Unlike the pairs around it, this Inactive key has no matching ClientManagement constant
        /// in this class.
        /// </summary>
        public const string ClientManagementInactive = nameof(ClientManagementInactive);
        public const string ConfirmContinue = nameof(ConfirmContinue);
        public const string ConfirmRestartApplication = nameof(ConfirmRestartApplication);
        public const string CreateDatabaseTitle = nameof(CreateDatabaseTitle);
        public const string DatabaseLimitReached = nameof(DatabaseLimitReached);
        public const string DisclosureNotLinkedFromCatalog = nameof(DisclosureNotLinkedFromCatalog);
        public const string ExpiryBatches = nameof(ExpiryBatches);
        public const string ExpiryBatchesInactive = nameof(ExpiryBatchesInactive);
        public const string FactoryOperations = nameof(FactoryOperations);
        public const string FactoryOperationsInactive = nameof(FactoryOperationsInactive);
        public const string InitializeDatabaseAction = nameof(InitializeDatabaseAction);
        /// <summary>
        /// Installments pairs with InstallmentsSectorInactive, not InstallmentsInactive, so an
        /// Inactive name is not always the feature name plus a suffix.
        /// </summary>
        public const string Installments = nameof(Installments);
        public const string InstallmentsSectorInactive = nameof(InstallmentsSectorInactive);
        public const string InventoryWarehouses = nameof(InventoryWarehouses);
        public const string InventoryWarehousesInactive = nameof(InventoryWarehousesInactive);
        /// <summary>
        /// ItemSerials has no ItemSerialsInactive here; SerialNumbersInactive is the only inactive
        /// key naming serials.
        /// </summary>
        public const string ItemSerials = nameof(ItemSerials);
        public const string LeaseContracts = nameof(LeaseContracts);
        public const string LeaseSectorInactive = nameof(LeaseSectorInactive);
        public const string MultiDatabaseNotLicensed = nameof(MultiDatabaseNotLicensed);
        /// <summary>
        /// The Open keys that follow have no Inactive partners; OpenServicesSectorBeforePolicies
        /// and OpenServicesSectorSetting are the only two keys naming the services sector.
        /// </summary>
        public const string OpenBusinessSetupToActivate = nameof(OpenBusinessSetupToActivate);
        public const string OpenInitialSettingsToCustomizeWorkspace = nameof(OpenInitialSettingsToCustomizeWorkspace);
        public const string OpenInstallmentsSetting = nameof(OpenInstallmentsSetting);
        public const string OpenInventorySetting = nameof(OpenInventorySetting);
        public const string OpenLeaseSectorSetting = nameof(OpenLeaseSectorSetting);
        public const string OpenPosSetting = nameof(OpenPosSetting);
        public const string OpenServicesSectorBeforePolicies = nameof(OpenServicesSectorBeforePolicies);
        public const string OpenServicesSectorSetting = nameof(OpenServicesSectorSetting);
        public const string Pharmacy = nameof(Pharmacy);
        public const string PharmacySectorInactive = nameof(PharmacySectorInactive);
        public const string Pos = nameof(Pos);
        public const string PosSectorInactive = nameof(PosSectorInactive);
        public const string PrepOrders = nameof(PrepOrders);
        public const string PrepOrdersInactive = nameof(PrepOrdersInactive);
        public const string PriceChecker = nameof(PriceChecker);
        public const string PriceCheckerInactive = nameof(PriceCheckerInactive);
        public const string Projects = nameof(Projects);
        public const string ProjectsSectorInactive = nameof(ProjectsSectorInactive);
        /// <summary>
        /// Restaurant has three inactive keys, for the sector, kitchen and POS, plus its own
        /// archive title beside the general ArchiveTitle.
        /// </summary>
        public const string Restaurant = nameof(Restaurant);
        public const string RestaurantArchiveTitle = nameof(RestaurantArchiveTitle);
        public const string RestaurantKitchenInactive = nameof(RestaurantKitchenInactive);
        public const string RestaurantPosInactive = nameof(RestaurantPosInactive);
        public const string RestaurantSectorInactive = nameof(RestaurantSectorInactive);
        /// <summary>
        /// These general keys sit outside the feature pairs; ViewInactiveTitle is a title key, not
        /// the Inactive message of any feature.
        /// </summary>
        public const string SelectActiveFiscalYear = nameof(SelectActiveFiscalYear);
        public const string SerialNumbersInactive = nameof(SerialNumbersInactive);
        public const string UnexpectedReportError = nameof(UnexpectedReportError);
        public const string ViewInactiveTitle = nameof(ViewInactiveTitle);
        public const string WarrantyPolicies = nameof(WarrantyPolicies);
        /// <summary>
        /// WarrantyPoliciesInactive closes the list; the class holds no other members or logic.
        /// </summary>
        public const string WarrantyPoliciesInactive = nameof(WarrantyPoliciesInactive);
    }
}
