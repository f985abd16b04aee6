/*
 * Gives the invoice printer lettered spellings for each title and payment kind, plus one code per
 * title kind, as constants whose values are their own identifiers. Variants of one kind are
 * separate strings, so matching a kind means testing each of its variants, and nothing here holds
 * state or has methods.
 */
namespace RalveDor.AppReports.Report
{
    /// <summary>Hidden-string holder named by RpInvoice80mmEn.cs (the damaged spellings of titles and payment names it
    /// repairs): each member returns its own name; nothing is decoded.</summary>
    internal static class MojibakeText
    {
        /// <summary>
        /// Bank transfer, card, cash, credit and mixed payment each have an A and a B variant,
        /// while other payment has only A. The letter is part of the value, so "CashVariantA" and
        /// "CashVariantB" never compare equal.
        /// </summary>
        internal const string BankTransferVariantA = nameof(BankTransferVariantA);
        internal const string BankTransferVariantB = nameof(BankTransferVariantB);
        internal const string CardVariantA = nameof(CardVariantA);
        internal const string CardVariantB = nameof(CardVariantB);
        internal const string CashVariantA = nameof(CashVariantA);
        internal const string CashVariantB = nameof(CashVariantB);
        /// <summary>
        /// Each title kind has one CodeA constant, and ReturnCodeA is the last eleven characters of
        /// PurchaseReturnCodeA, so an EndsWith or Contains test for the return code also matches
        /// the purchase-return code.
        /// </summary>
        internal const string CreditCodeA = nameof(CreditCodeA);
        internal const string CreditTitleVariantA = nameof(CreditTitleVariantA);
        internal const string CreditTitleVariantB = nameof(CreditTitleVariantB);
        internal const string CreditTitleVariantC = nameof(CreditTitleVariantC);
        internal const string CreditVariantA = nameof(CreditVariantA);
        internal const string CreditVariantB = nameof(CreditVariantB);
        internal const string DebitCodeA = nameof(DebitCodeA);
        internal const string DebitTitleVariantA = nameof(DebitTitleVariantA);
        internal const string DebitTitleVariantB = nameof(DebitTitleVariantB);
        internal const string MixedPaymentVariantA = nameof(MixedPaymentVariantA);
        internal const string MixedPaymentVariantB = nameof(MixedPaymentVariantB);
        internal const string OtherPaymentVariantA = nameof(OtherPaymentVariantA);
        internal const string PurchaseCodeA = nameof(PurchaseCodeA);
        internal const string PurchaseReturnCodeA = nameof(PurchaseReturnCodeA);
        /// <summary>
        /// PurchaseReturnTitleVariantA and B likewise end with ReturnTitleVariantA and B. A return
        /// check by Contains or EndsWith has to run after the purchase-return check for the two to
        /// be told apart.
        /// </summary>
        internal const string PurchaseReturnTitleVariantA = nameof(PurchaseReturnTitleVariantA);
        internal const string PurchaseReturnTitleVariantB = nameof(PurchaseReturnTitleVariantB);
        internal const string PurchaseTitleVariantA = nameof(PurchaseTitleVariantA);
        internal const string PurchaseTitleVariantB = nameof(PurchaseTitleVariantB);
        internal const string PurchaseTitleVariantC = nameof(PurchaseTitleVariantC);
        internal const string ReceiptCodeA = nameof(ReceiptCodeA);
        internal const string ReceiptTitleVariantA = nameof(ReceiptTitleVariantA);
        internal const string ReceiptTitleVariantB = nameof(ReceiptTitleVariantB);
        internal const string ReturnCodeA = nameof(ReturnCodeA);
        internal const string ReturnTitleVariantA = nameof(ReturnTitleVariantA);
        internal const string ReturnTitleVariantB = nameof(ReturnTitleVariantB);
        internal const string ReturnTitleVariantC = nameof(ReturnTitleVariantC);
        internal const string SaleCodeA = nameof(SaleCodeA);
        /// <summary>
        /// Sale titles have six variants, A to F, the most of any kind here, so a full sale match
        /// tests six values, against four for tax-invoice titles and three each for credit,
        /// purchase and return.
        /// </summary>
        internal const string SaleTitleVariantA = nameof(SaleTitleVariantA);
        internal const string SaleTitleVariantB = nameof(SaleTitleVariantB);
        internal const string SaleTitleVariantC = nameof(SaleTitleVariantC);
        internal const string SaleTitleVariantD = nameof(SaleTitleVariantD);
        internal const string SaleTitleVariantE = nameof(SaleTitleVariantE);
        internal const string SaleTitleVariantF = nameof(SaleTitleVariantF);
        internal const string TaxInvoiceCodeA = nameof(TaxInvoiceCodeA);
        internal const string TaxInvoiceTitleVariantA = nameof(TaxInvoiceTitleVariantA);
        internal const string TaxInvoiceTitleVariantB = nameof(TaxInvoiceTitleVariantB);
        internal const string TaxInvoiceTitleVariantC = nameof(TaxInvoiceTitleVariantC);
        internal const string TaxInvoiceTitleVariantD = nameof(TaxInvoiceTitleVariantD);
    }
}
