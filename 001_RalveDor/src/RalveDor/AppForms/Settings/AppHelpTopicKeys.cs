/*
 * Gives each help topic a string key whose value is the member's own identifier. A rename
 * therefore changes the key itself. Callers that compare keys by exact text must use the same
 * casing, e.g. "SalesInvoice".
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden help-topic keys named by their callers: each key is its own name; nothing is decoded.</summary>
    internal static class AppHelpTopicKeys
    {
        /// <summary>
        /// Members are sorted alphabetically only for reading, and order has no effect. C# forbids
        /// two members with one name in a class, so every key value here is distinct.
        /// </summary>
        internal const string AccountsTree = nameof(AccountsTree);
        internal const string BankStatements = nameof(BankStatements);
        internal const string BankVouchers = nameof(BankVouchers);
        internal const string BouquetBills = nameof(BouquetBills);
        internal const string BusinessType = nameof(BusinessType);
        internal const string CashVouchers = nameof(CashVouchers);
        internal const string ChecksNotes = nameof(ChecksNotes);
        internal const string CompanyInfo = nameof(CompanyInfo);
        internal const string CurrencyRate = nameof(CurrencyRate);
        /// <summary>
        /// Dashboard and MeasurementQualityDashboard are different strings. An exact match keeps
        /// them apart, but a prefix or contains test on "Dashboard" would match both.
        /// </summary>
        internal const string Dashboard = nameof(Dashboard);
        internal const string DataExportImport = nameof(DataExportImport);
        internal const string Installation = nameof(Installation);
        internal const string InventoryReports = nameof(InventoryReports);
        internal const string ItemsGroups = nameof(ItemsGroups);
        internal const string ItemsList = nameof(ItemsList);
        internal const string ItemsUnits = nameof(ItemsUnits);
        internal const string Journal = nameof(Journal);
        internal const string MainReports = nameof(MainReports);
        internal const string MeasurementQualityDashboard = nameof(MeasurementQualityDashboard);
        internal const string PermissionTemplates = nameof(PermissionTemplates);
        internal const string ProjectsCostCenters = nameof(ProjectsCostCenters);
        /// <summary>
        /// The purchases and sales keys share leading words but differ in full, so each names a
        /// separate topic.
        /// </summary>
        internal const string PurchasesInvoice = nameof(PurchasesInvoice);
        internal const string PurchasesOrders = nameof(PurchasesOrders);
        internal const string PurchasesReturn = nameof(PurchasesReturn);
        internal const string SalesInvoice = nameof(SalesInvoice);
        internal const string SalesPurchasesReports = nameof(SalesPurchasesReports);
        internal const string SalesQuotations = nameof(SalesQuotations);
        internal const string SalesRecurring = nameof(SalesRecurring);
        internal const string SalesReturn = nameof(SalesReturn);
        internal const string StatementReports = nameof(StatementReports);
        internal const string SuppliersCustomers = nameof(SuppliersCustomers);
        internal const string SystemSettings = nameof(SystemSettings);
        /// <summary>
        /// Each value consists of letters only, with no spaces, dots or separators.
        /// </summary>
        internal const string Users = nameof(Users);
        internal const string VoucherTypes = nameof(VoucherTypes);
        internal const string Warehouse = nameof(Warehouse);
    }
}
