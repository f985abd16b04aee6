/*
 * Supplies string keys for report and setup screens as compile-time constants whose values are
 * taken from their own identifiers with nameof. C# forbids two members with the same name, so
 * every value in the class is distinct, and comparing against a member compares against exactly
 * its identifier text.
 */
namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Hidden-string holder named by ReportCenterCatalog.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class DaqiqNavToolKeys
    {
        /// <summary>
        /// Renaming any member here also changes its string value, so text saved or compared under
        /// the old name would stop matching the new one.
        /// </summary>
        internal const string ItemAssociatedGroups = nameof(ItemAssociatedGroups);
        internal const string ItemsBarcode = nameof(ItemsBarcode);
        internal const string MaintenanceWorkshopMovement = nameof(MaintenanceWorkshopMovement);
        internal const string MaintenanceWorkshops = nameof(MaintenanceWorkshops);
        internal const string ReportBarcodeItems = nameof(ReportBarcodeItems);
        internal const string ReportBarcodeStock = nameof(ReportBarcodeStock);
        /// <summary>
        /// The plain and New-suffixed members are separate keys with different values, for example
        /// ReportBatchesExpiry against ReportBatchesExpiryNew; choosing one does not select the
        /// other.
        /// </summary>
        internal const string ReportBatchesExpiry = nameof(ReportBatchesExpiry);
        internal const string ReportBatchesExpiryNew = nameof(ReportBatchesExpiryNew);
        internal const string ReportDetailedTransferPurchases = nameof(ReportDetailedTransferPurchases);
        internal const string ReportItemsQuantityFinancial = nameof(ReportItemsQuantityFinancial);
        internal const string ReportItemsQuantityFinancialNew = nameof(ReportItemsQuantityFinancialNew);
        /// <summary>
        /// The trailing digit is part of the identifier and therefore part of the value, which is
        /// exactly ReportMaintenanceWorkshop1.
        /// </summary>
        internal const string ReportMaintenanceWorkshop1 = nameof(ReportMaintenanceWorkshop1);
        internal const string ReportMaintenanceWorkshopSectionMovement = nameof(ReportMaintenanceWorkshopSectionMovement);
        internal const string ReportReservations = nameof(ReportReservations);
        internal const string ReportReservationsNew = nameof(ReportReservationsNew);
        internal const string ReportStockAllNew = nameof(ReportStockAllNew);
        /// <summary>
        /// ReportStockAllNewAlt differs from ReportStockAllNew only by its suffix, and the two
        /// values are distinct strings.
        /// </summary>
        internal const string ReportStockAllNewAlt = nameof(ReportStockAllNewAlt);
        internal const string ReportStockMinMax = nameof(ReportStockMinMax);
        internal const string ReportStockMonthlyNew = nameof(ReportStockMonthlyNew);
        internal const string ReportStockYearlyNew = nameof(ReportStockYearlyNew);
        internal const string ReportWarehouseMovement = nameof(ReportWarehouseMovement);
        internal const string ReportWarehouseMovementNew = nameof(ReportWarehouseMovementNew);
        internal const string ReportWarehouseTransferHistory = nameof(ReportWarehouseTransferHistory);
        internal const string ReportWarehouseTransferHistoryNew = nameof(ReportWarehouseTransferHistoryNew);
        internal const string ReportWeighingReceiptLabel = nameof(ReportWeighingReceiptLabel);
        /// <summary>
        /// Setup is a prefix of every Setup-named value below it, so only a whole-string
        /// comparison, not a StartsWith test, tells Setup apart from SetupAdvance or SetupBackup.
        /// </summary>
        internal const string Setup = nameof(Setup);
        internal const string SetupAdvance = nameof(SetupAdvance);
        internal const string SetupBackup = nameof(SetupBackup);
        internal const string SetupBusinessType = nameof(SetupBusinessType);
        internal const string SetupCurrencies = nameof(SetupCurrencies);
        internal const string SetupDailyBackupScheduler = nameof(SetupDailyBackupScheduler);
        internal const string SetupDemoData = nameof(SetupDemoData);
        internal const string SetupDriverTheme = nameof(SetupDriverTheme);
        internal const string SetupLabLocations = nameof(SetupLabLocations);
        internal const string SetupMaintenanceMeters = nameof(SetupMaintenanceMeters);
        internal const string SetupMaterialEntryTemplates = nameof(SetupMaterialEntryTemplates);
        /// <summary>
        /// The values keep the casing of the identifiers, such as SetupMobileAppCatalog, so an
        /// ordinal comparison needs that exact casing.
        /// </summary>
        internal const string SetupMobileAppCatalog = nameof(SetupMobileAppCatalog);
        internal const string SetupMobileStockRequests = nameof(SetupMobileStockRequests);
        internal const string SetupNotifications = nameof(SetupNotifications);
        internal const string SetupPermissions = nameof(SetupPermissions);
        internal const string SetupReportTheme = nameof(SetupReportTheme);
        internal const string SetupSecurityAudit = nameof(SetupSecurityAudit);
        internal const string SetupSettings = nameof(SetupSettings);
        internal const string SetupUnitConversion = nameof(SetupUnitConversion);
        internal const string SetupUtilitiesPreferences = nameof(SetupUtilitiesPreferences);
    }
}
