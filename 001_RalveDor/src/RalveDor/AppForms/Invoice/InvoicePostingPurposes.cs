/*
 * Supplies the string keys for posting-account rules and their notes, the labels used when such a
 * rule is not set, and the invoice screen's question texts. All of them equal their own names.
 * Every member of PostingAccountPurposeFallbacks has a same-named member in PostingAccountPurposes
 * holding the identical string, so a fallback label and its key compare equal. Nothing here keeps
 * state or needs any order of calls.
 */
namespace RalveDor.AppForms.Invoice
{
    /// <summary>Rule keys of the posting-account settings the invoice postings resolve, and their posting notes; each key is its own name.</summary>
    internal static class PostingAccountPurposes
    {
        /// <summary>
        /// Account keys and their Note or Marker companions are separate strings; for example,
        /// InstallmentInterestSalesRevenue and InstallmentInterestSalesRevenueNote differ.
        /// </summary>
        public const string CompoundedInventoryMovementAndAdjustmentAccount = "CompoundedInventoryMovementAndAdjustmentAccount";
        /// <summary>
        /// The InstallmentInterestSaleDiscount keys use "Sale", while the deferred and revenue keys
        /// use "Sales". Any key built or compared by text must match that spelling exactly.
        /// </summary>
        public const string InstallmentInterestSaleDiscountAccount = "InstallmentInterestSaleDiscountAccount";
        public const string InstallmentInterestSaleDiscountMarker = "InstallmentInterestSaleDiscountMarker";
        public const string InstallmentInterestSalesDeferred = "InstallmentInterestSalesDeferred";
        public const string InstallmentInterestSalesDeferredNote = "InstallmentInterestSalesDeferredNote";
        public const string InstallmentInterestSalesRevenue = "InstallmentInterestSalesRevenue";
        public const string InstallmentInterestSalesRevenueNote = "InstallmentInterestSalesRevenueNote";
        public const string InventoryMovement = "InventoryMovement";
        /// <summary>
        /// InventoryMovementCosted and InventoryMovementCostedDated have no member in
        /// PostingAccountPurposeFallbacks.
        /// </summary>
        public const string InventoryMovementCosted = "InventoryMovementCosted";
        public const string InventoryMovementCostedDated = "InventoryMovementCostedDated";
        public const string InventoryMovementSales = "InventoryMovementSales";
        /// <summary>
        /// InvoiceAdditions and InvoiceDiscount likewise have no fallback label.
        /// </summary>
        public const string InvoiceAdditions = "InvoiceAdditions";
        public const string InvoiceDiscount = "InvoiceDiscount";
        public const string InvoiceExpenses = "InvoiceExpenses";
        public const string ProductionInputExpense = "ProductionInputExpense";
        public const string PurchaseAccount = "PurchaseAccount";
        public const string PurchaseReceiptAllowanceAccount = "PurchaseReceiptAllowanceAccount";
        public const string PurchaseReceiptPenaltyAccount = "PurchaseReceiptPenaltyAccount";
        public const string PurchaseReceivingAccount = "PurchaseReceivingAccount";
        public const string PurchaseVendorPayable = "PurchaseVendorPayable";
        public const string SalesCostOfGoodsSold = "SalesCostOfGoodsSold";
        public const string SalesCustomerReceivable = "SalesCustomerReceivable";
        public const string StockMovementAndAdjustmentAccount = "StockMovementAndAdjustmentAccount";
        /// <summary>
        /// None of the four withholding keys has a fallback label.
        /// </summary>
        public const string WithholdingInputOnPurchasesAccount = "WithholdingInputOnPurchasesAccount";
        public const string WithholdingInputOnPurchasesNote = "WithholdingInputOnPurchasesNote";
        public const string WithholdingOutputOnSalesAccount = "WithholdingOutputOnSalesAccount";
        public const string WithholdingOutputOnSalesNote = "WithholdingOutputOnSalesNote";
        public const string WorkInProgress = "WorkInProgress";
    }

    /// <summary>Labels shown for a posting-account rule that is not set; as the hidden-string classes, each is its own name.</summary>
    internal static class PostingAccountPurposeFallbacks
    {
        /// <summary>
        /// Sixteen of the 28 purpose keys have a label here, each holding the same string as its
        /// key. Keys such as InvoiceDiscount, InventoryMovementCosted, the withholding keys and the
        /// note keys have none.
        /// </summary>
        public const string CompoundedInventoryMovementAndAdjustmentAccount = "CompoundedInventoryMovementAndAdjustmentAccount";
        public const string InstallmentInterestSalesDeferred = "InstallmentInterestSalesDeferred";
        public const string InstallmentInterestSalesRevenue = "InstallmentInterestSalesRevenue";
        public const string InventoryMovement = "InventoryMovement";
        public const string InventoryMovementSales = "InventoryMovementSales";
        public const string InvoiceExpenses = "InvoiceExpenses";
        public const string ProductionInputExpense = "ProductionInputExpense";
        public const string PurchaseAccount = "PurchaseAccount";
        public const string PurchaseReceiptAllowanceAccount = "PurchaseReceiptAllowanceAccount";
        public const string PurchaseReceiptPenaltyAccount = "PurchaseReceiptPenaltyAccount";
        public const string PurchaseReceivingAccount = "PurchaseReceivingAccount";
        public const string PurchaseVendorPayable = "PurchaseVendorPayable";
        public const string SalesCostOfGoodsSold = "SalesCostOfGoodsSold";
        public const string SalesCustomerReceivable = "SalesCustomerReceivable";
        public const string StockMovementAndAdjustmentAccount = "StockMovementAndAdjustmentAccount";
        public const string WorkInProgress = "WorkInProgress";
    }

    /// <summary>Question texts of the invoice screen; as the hidden-string classes, each returns its own name.</summary>
    internal static class DaqiqLn
    {
        /// <summary>
        /// TXT_SIZE is a const, while the Qu members are methods, so only TXT_SIZE can be used
        /// where a compile-time constant is required, such as a switch case label or an attribute
        /// argument. Each method returns the same literal, its own name, on every call.
        /// </summary>
        public const string TXT_SIZE = "TXT_SIZE";
        public static string QuAccount() => "QuAccount";
        public static string QuCancel() => "QuCancel";
        public static string QuChangingTheInvoiceTypeTo() => "QuChangingTheInvoiceTypeTo";
        public static string QuConfirm() => "QuConfirm";
        public static string QuCustomer() => "QuCustomer";
        public static string QuFor() => "QuFor";
        public static string QuItemThisActionCannotBeUndone() => "QuItemThisActionCannotBeUndone";
        public static string QuLine() => "QuLine";
        public static string QuOrType() => "QuOrType";
        public static string QuRenameOnlyWithoutDeleting() => "QuRenameOnlyWithoutDeleting";
        public static string QuSelectOrEnterA() => "QuSelectOrEnterA";
        public static string QuSelectOrEnterAnAccount() => "QuSelectOrEnterAnAccount";
        public static string QuSelectOrEnterAnAccountOrType() => "QuSelectOrEnterAnAccountOrType";
        public static string QuSupplier() => "QuSupplier";
        public static string QuTheSelectedInvoiceTypeDidNotReturnAFiscalioidsungDaqiqV21() => "QuTheSelectedInvoiceTypeDidNotReturnAFiscalioidsungDaqiqV21";
        public static string QuType() => "QuType";
        public static string QuVerifyThatTheFiscalPeriodWasCorrectlyConfigured() => "QuVerifyThatTheFiscalPeriodWasCorrectlyConfigured";
        public static string QuWhileInvoiceCodeBlankBeforeSave() => "QuWhileInvoiceCodeBlankBeforeSave";
        /// <summary>
        /// Like the other Qu methods, this returns exactly its own long name.
        /// </summary>
        public static string QuWillDeleteExistingItemsThisActionIsIrreversibleDeleteLinesAndRenamingItEgSalesWithoutPaymentDaqiqV23() => "QuWillDeleteExistingItemsThisActionIsIrreversibleDeleteLinesAndRenamingItEgSalesWithoutPaymentDaqiqV23";
    }
}
