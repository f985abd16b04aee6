namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class CurrencyModuleConstants
    {
        public const string AccountingVouchers = nameof(AccountingVouchers);
        public const string BankMovements = nameof(BankMovements);
        public const string CashMovements = nameof(CashMovements);
        public const string InventoryDocuments = nameof(InventoryDocuments);
        public const string PurchaseInvoices = nameof(PurchaseInvoices);
        public const string SalesInvoices = nameof(SalesInvoices);
    }
}
