/*
 * Carries an invoice's header values as first loaded and as edited, and derives a flag for each
 * pair showing whether it differs. The flags compare only Initial/New pairs; the identifiers and
 * amounts without a pair are plain data.
 */
namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Holds the initial and new header values of an edited invoice and reports
    /// which financial values changed.
    /// </summary>
    public sealed class InvoiceTotalsApprovalContext
    {
        public bool IsEditMode { get; set; }

        public int CurrentInvoiceId { get; set; }

        public int InvoiceType { get; set; }

        public string InvoiceCode { get; set; }

        public decimal TotalAmount { get; set; }

        public int InitialPayTypeId { get; set; }

        public int NewPayTypeId { get; set; }

        public int InitialCashBoxId { get; set; }

        public int NewCashBoxId { get; set; }

        public decimal InitialDiscount { get; set; }

        public decimal NewDiscount { get; set; }

        public decimal InitialExpenses { get; set; }

        public decimal NewExpenses { get; set; }

        public decimal InitialAdditions { get; set; }

        public decimal NewAdditions { get; set; }

        public decimal InitialTaxAmount { get; set; }

        public decimal NewTaxAmount { get; set; }

        public decimal InitialPaid { get; set; }

        public decimal NewPaid { get; set; }

        public int InitialExpensesBearerId { get; set; }

        public int NewExpensesBearerId { get; set; }

        /// <summary>
        /// NetAmount and RemainingAmount have no initial counterpart, so no change flag covers
        /// them.
        /// </summary>
        public decimal NetAmount { get; set; }

        public decimal RemainingAmount { get; set; }

        /// <summary>
        /// Comparisons are exact. Decimal equality ignores scale, so 10.0m and 10.00m are equal,
        /// while 10.00m and 10.001m differ.
        /// </summary>
        public bool PayTypeChanged => InitialPayTypeId != NewPayTypeId;

        public bool CashBoxChanged => InitialCashBoxId != NewCashBoxId;

        public bool DiscountChanged => InitialDiscount != NewDiscount;

        public bool ExpensesChanged => InitialExpenses != NewExpenses;

        public bool AdditionsChanged => InitialAdditions != NewAdditions;

        public bool TaxChanged => InitialTaxAmount != NewTaxAmount;

        public bool PaidChanged => InitialPaid != NewPaid;

        public bool ExpensesBearerChanged => InitialExpensesBearerId != NewExpensesBearerId;

        /// <summary>
        /// Pay type and cash box changes are not part of this aggregate. Callers that need them
        /// read PayTypeChanged and CashBoxChanged separately.
        /// </summary>
        public bool AnyFinancialChange =>
            DiscountChanged ||
            ExpensesChanged ||
            AdditionsChanged ||
            TaxChanged ||
            PaidChanged ||
            ExpensesBearerChanged;
    }
}
