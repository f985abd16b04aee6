/*
 * Supplies the invoice printers with fixed number, date and font settings, and with label, title,
 * language and cache-prefix names whose values are each member's own identifier through nameof.
 * All members except InvoiceTitleKeys are compile-time constants, so they can be used as switch
 * labels or inside constant concatenations.
 */
namespace RalveDor.AppReports.Report
{
    /// <summary>Hidden-string holder named by RpInvoice80mmEn.cs: each text member returns its own name; nothing is decoded.
    /// The two formats and the font are the ones RpInvoice80mmTr.cs writes out.</summary>
    internal static class Invoice80Labels
    {
        /// <summary>
        /// A custom format with one required integer digit, two optional decimals and no group
        /// separator. 1234.5 prints "1234.5", 12.456 rounds to "12.46", 3.0 prints "3", and 0.001
        /// prints "0".
        /// </summary>
        internal const string AmountFormat = "0.##";
        /// <summary>
        /// hh is a 12-hour clock and tt the current culture's AM/PM designator, so 14:05 prints
        /// "02:05" followed by that designator, or by nothing in a culture without one. Unquoted
        /// "/" and ":" are replaced by the culture's date and time separators.
        /// </summary>
        internal const string DateFormatEn = "dd/MM/yyyy - hh:mm tt";
        internal const string DefaultFontFamily = "Arial";
        /// <summary>
        /// Arrays cannot be const, so this is static readonly: the reference is fixed, the array
        /// holds one element, and Length is 1.
        /// </summary>
        internal static readonly string[] InvoiceTitleKeys = { nameof(InvoiceTitleKeys) };
        internal const string CreditTitleEn = nameof(CreditTitleEn);
        internal const string DebitTitleEn = nameof(DebitTitleEn);
        internal const string DefaultCurrencyEn = nameof(DefaultCurrencyEn);
        internal const string DiscountEn = nameof(DiscountEn);
        /// <summary>
        /// EnglishSuffix and TurkishSuffix are each 13 characters and are appended whole, so
        /// "Title" + EnglishSuffix gives "TitleEnglishSuffix", and removing a suffix means cutting
        /// all 13 characters.
        /// </summary>
        internal const string EnglishSuffix = nameof(EnglishSuffix);
        internal const string ExpensesEn = nameof(ExpensesEn);
        internal const string ExtraEn = nameof(ExtraEn);
        /// <summary>
        /// ItemPlaceholderEn ends with the whole of PlaceholderEn, and PurchaseReturnTitleEn ends
        /// with ReturnTitleEn. EndsWith or Contains on the shorter value also matches the longer
        /// one, so the order of such checks decides which one wins.
        /// </summary>
        internal const string ItemPlaceholderEn = nameof(ItemPlaceholderEn);
        internal const string LegacyArabicCachePropertyA = nameof(LegacyArabicCachePropertyA);
        internal const string LegacyArabicCachePropertyB = nameof(LegacyArabicCachePropertyB);
        internal const string NetEn = nameof(NetEn);
        internal const string NoTitleMarker = nameof(NoTitleMarker);
        internal const string PaidEn = nameof(PaidEn);
        internal const string PaymentBankTransferEn = nameof(PaymentBankTransferEn);
        internal const string PaymentCardEn = nameof(PaymentCardEn);
        internal const string PaymentCashEn = nameof(PaymentCashEn);
        internal const string PaymentCreditEn = nameof(PaymentCreditEn);
        internal const string PaymentCurrencySeparator = nameof(PaymentCurrencySeparator);
        internal const string PaymentMixedEn = nameof(PaymentMixedEn);
        internal const string PaymentOtherEn = nameof(PaymentOtherEn);
        internal const string PlaceholderEn = nameof(PlaceholderEn);
        /// <summary>
        /// The four cache prefixes already differ at their sixth character (D, O, S, T), and none
        /// is a prefix of another. A key built as prefix + id, such as "PrintTableNoCachePrefix7",
        /// can therefore never equal a key built from a different prefix.
        /// </summary>
        internal const string PrintDailyOrderNoCachePrefix = nameof(PrintDailyOrderNoCachePrefix);
        /// <summary>
        /// The order prefix and the table separator each come in Arabic, English and Turkish
        /// members with different values, so each language's text is a separate constant to select.
        /// </summary>
        internal const string PrintHeaderOrderPrefixArabic = nameof(PrintHeaderOrderPrefixArabic);
        internal const string PrintHeaderOrderPrefixEnglish = nameof(PrintHeaderOrderPrefixEnglish);
        internal const string PrintHeaderOrderPrefixTurkish = nameof(PrintHeaderOrderPrefixTurkish);
        internal const string PrintHeaderTableSeparatorArabic = nameof(PrintHeaderTableSeparatorArabic);
        internal const string PrintHeaderTableSeparatorEnglish = nameof(PrintHeaderTableSeparatorEnglish);
        internal const string PrintHeaderTableSeparatorTurkish = nameof(PrintHeaderTableSeparatorTurkish);
        internal const string PrintOrderTypePrintCachePrefix = nameof(PrintOrderTypePrintCachePrefix);
        internal const string PrintSaleModeCachePrefix = nameof(PrintSaleModeCachePrefix);
        internal const string PrintTableNoCachePrefix = nameof(PrintTableNoCachePrefix);
        internal const string PurchaseReturnTitleEn = nameof(PurchaseReturnTitleEn);
        internal const string PurchaseTitleEn = nameof(PurchaseTitleEn);
        internal const string ReceiptTitleEn = nameof(ReceiptTitleEn);
        internal const string RemainingEn = nameof(RemainingEn);
        /// <summary>
        /// These are the only two language constants in the class, so a language value equal to
        /// neither leaves both equality tests false.
        /// </summary>
        internal const string ReportLanguageEnglish = nameof(ReportLanguageEnglish);
        internal const string ReportLanguageTurkish = nameof(ReportLanguageTurkish);
        internal const string ReturnTitleEn = nameof(ReturnTitleEn);
        internal const string SaleTitleEn = nameof(SaleTitleEn);
        internal const string SignatureLineEn = nameof(SignatureLineEn);
        internal const string TaxEn = nameof(TaxEn);
        internal const string TaxInvoiceTitleEn = nameof(TaxInvoiceTitleEn);
        internal const string TotalBeforeDiscountEn = nameof(TotalBeforeDiscountEn);
        internal const string TotalEn = nameof(TotalEn);
        internal const string TurkishSuffix = nameof(TurkishSuffix);
        internal const string WithholdingEn = nameof(WithholdingEn);
    }
}
