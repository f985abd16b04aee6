/*
 * Carries one invoice's header, customer, company, currency, totals, barcode, order and print
 * settings as a single serializable object for the invoice print layouts. It is almost entirely
 * settable properties whose strings start out empty rather than null. Two getters derive values:
 * CurrencyCaption prefers the symbol over the currency name, and IsReprint reads PrintCount.
 * ResolveBarcodeValue chooses the barcode text from BarcodeSource. Nothing here checks the fields
 * against each other or computes them, so the caller fills every value before printing.
 */
using System;
using System.Drawing;

namespace RalveDor.Classes
{
    /// <summary>
    /// Runtime serialization of this type also needs every field's type to be serializable,
    /// including the appearance options and the logo image.
    /// </summary>
    [Serializable]
    public sealed class InvoicePrintContext
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string ORDER_FATORA_80MM_OfficialArabic_A = nameof(ORDER_FATORA_80MM_OfficialArabic_A);
        public const string ORDER_FATORA_80MM_OfficialArabic_B = nameof(ORDER_FATORA_80MM_OfficialArabic_B);
        public const string ORDER_FATORA_80MM_OfficialArabic_B_Barcode = nameof(ORDER_FATORA_80MM_OfficialArabic_B_Barcode);
        public const string ORDER_FATORA_80MM_OfficialArabic_Barcode = nameof(ORDER_FATORA_80MM_OfficialArabic_Barcode);
        public const string ORDER_FATORA_80MM_OfficialArabic_C = nameof(ORDER_FATORA_80MM_OfficialArabic_C);
        public const string ORDER_FATORA_80MM_OfficialEnglish = nameof(ORDER_FATORA_80MM_OfficialEnglish);
        public const string ORDER_FATORA_80MM_OfficialEnglish_Barcode = nameof(ORDER_FATORA_80MM_OfficialEnglish_Barcode);
        public const string ORDER_FATORA_80MM_OfficialTurkish = nameof(ORDER_FATORA_80MM_OfficialTurkish);
        public const string ORDER_FATORA_80MM_OfficialTurkish_Barcode = nameof(ORDER_FATORA_80MM_OfficialTurkish_Barcode);
        public const string ORDER_FATORA_A4_Ganeral = nameof(ORDER_FATORA_A4_Ganeral);
        public const string ORDER_FATORA_A4_GaneralEnglish = nameof(ORDER_FATORA_A4_GaneralEnglish);
        public const string ORDER_FATORA_A4_Modern_Theme = nameof(ORDER_FATORA_A4_Modern_Theme);
        public const string ORDER_FATORA_A4_Official = nameof(ORDER_FATORA_A4_Official);
        public const string ORDER_FATORA_A5_Ganeral = nameof(ORDER_FATORA_A5_Ganeral);
        public const string ORDER_FATORA_OfficialA4Arabic = nameof(ORDER_FATORA_OfficialA4Arabic);
        public const string ORDER_FATORA_OfficialA4English = nameof(ORDER_FATORA_OfficialA4English);
        public const string ORDER_FATORA_OfficialA4Turkish = nameof(ORDER_FATORA_OfficialA4Turkish);
        public const string ORDER_FATORA_OfficialA5Arabic = nameof(ORDER_FATORA_OfficialA5Arabic);
        public const string ORDER_FATORA_Tiles_A4 = nameof(ORDER_FATORA_Tiles_A4);
        public const string ORDER_INVOICE_PREPARE_A4 = nameof(ORDER_INVOICE_PREPARE_A4);
        /// <summary>
        /// Becomes the barcode text when BarcodeSource is "InvoiceID". It is converted with a plain
        /// ToString() call.
        /// </summary>
        public long InvoiceID { get; set; }
        public int CostCenterID { get; set; }
        public string InvoiceCode { get; set; } = string.Empty;
        public string InvoiceReference { get; set; } = string.Empty;
        public string ReceiptNo { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the local clock at construction, so a context that is never assigned a date
        /// prints the time it was created.
        /// </summary>
        public DateTime InvoiceDate { get; set; } = DateTime.Now;
        public string PosNo { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public string CustomerAddress { get; set; } = string.Empty;
        public string CashierName { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string StoreName { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public string JournalEntryCode { get; set; } = string.Empty;

        public string PayTypeName { get; set; } = string.Empty;

        /// <summary>جهة العرض على الفاتورة (اسم الشركة الظاهر).</summary>
        public string CompanyName { get; set; } = string.Empty;

        /// <summary>نشاط جهة العرض على الفاتورة.</summary>
        public string CompanyActivity { get; set; } = string.Empty;
        public string CompanyAddress { get; set; } = string.Empty;

        public string CompanyPhone { get; set; } = string.Empty;
        public string CompanyEmail { get; set; } = string.Empty;
        public string CurrencyName { get; set; } = string.Empty;
        public string CurrencySymbol { get; set; } = string.Empty;
        public string CurrencyEnglishName { get; set; } = string.Empty;
        public string CurrencyTurkishName { get; set; } = string.Empty;
        /// <summary>رمز العملة المختصر، أو اسم العملة عند غياب الرمز.</summary>
        public string CurrencyCaption =>
            !string.IsNullOrWhiteSpace(CurrencySymbol)
                ? CurrencySymbol.Trim()
                : (CurrencyName ?? string.Empty).Trim();
        public string PlanDiscountLabel { get; set; } = string.Empty;
        /// <summary>
        /// Each amount is set on its own: nothing here derives NetAmount, RemainingAmount,
        /// ChangeAmount or GrandTotal from the others, so the caller keeps them consistent.
        /// </summary>
        public decimal TotalBeforeDiscount { get; set; }
        public decimal LineDiscountTotal { get; set; }
        public decimal PlanDiscountTotal { get; set; }
        public decimal InvoiceDiscount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal WithholdingAmount { get; set; }
        /// <summary>
        /// Nullable, so "no percent given" (null) stays distinct from an explicit 0.
        /// </summary>
        public decimal? WithholdingPercent { get; set; }
        public decimal ExpensesAmount { get; set; }
        public decimal ExtraAmount { get; set; }
        public decimal NetAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal RemainingAmount { get; set; }
        public decimal ChangeAmount { get; set; }
        public decimal PreviousBalance { get; set; }
        public decimal GrandTotal { get; set; }
        public string AmountInWordsArabic { get; set; } = string.Empty;
        public string AmountInWordsEnglish { get; set; } = string.Empty;
        public string AmountInWordsTurkish { get; set; } = string.Empty;

        /// <summary>
        /// Takes the foreign language code from the bilingual text resources, read once per
        /// instance when it is constructed.
        /// </summary>
        public string ForeignLanguage { get; set; } = P1Adminstrator_RetailBilingual_ar_en_tr.Text.Foreign_LanguageCode;

        public string BarcodeValue { get; set; } = string.Empty;
        public string BarcodeMode { get; set; } = "QR Code";
        /// <summary>
        /// The default "InvoiceCode" matches neither special branch of ResolveBarcodeValue, so it
        /// falls through to BarcodeValue and then to InvoiceCode.
        /// </summary>
        public string BarcodeSource { get; set; } = "InvoiceCode";

        /// <summary>
        /// True only when PrintCount is 2 or more. The default of 1, as well as 0 or any negative
        /// count, counts as a first print.
        /// </summary>
        public bool IsReprint => PrintCount > 1;
        public string ReportTemplateName { get; set; } = string.Empty;
        public string DocumentBindingKey { get; set; } = string.Empty;

        /// <summary>Resolved barcode string (code / reference / configured source).</summary>
        public string ResolveBarcodeValue()
        {
            // A null source is treated as empty, and trimming plus a case-insensitive compare lets
            // " invoiceid " match.
            string src = (BarcodeSource ?? string.Empty).Trim();
            if (string.Equals(src, "InvoiceID", StringComparison.OrdinalIgnoreCase))
            {
                // Example: source "InvoiceID" with InvoiceID 1052 returns "1052" and ignores any
                // BarcodeValue.
                return InvoiceID.ToString();
            }

            if (string.Equals(src, "InvoiceReference", StringComparison.OrdinalIgnoreCase))
            {
                // Returns the reference even when it is blank, with no fallback to BarcodeValue or
                // InvoiceCode.
                return InvoiceReference ?? string.Empty;
            }

            // Any other source, including the default and unrecognized text, uses an explicit
            // non-blank BarcodeValue first.
            if (!string.IsNullOrWhiteSpace(BarcodeValue))
            {
                return BarcodeValue.Trim();
            }

            // This is the last fallback. It yields an empty string when the code is empty or null.
            return InvoiceCode ?? string.Empty;
        }

        /// <summary>Invoice type; -1 when unknown.</summary>
        public int InvoiceType { get; set; } = -1;

        /// <summary>Invoice type display name.</summary>
        public string InvoiceTypeName { get; set; } = string.Empty;
        /// <summary>
        /// Sale-mode and order-type names come in three suffixed variants that are set
        /// independently of each other.
        /// </summary>
        public string SaleModeNameAr { get; set; } = string.Empty;
        public string SaleModeNameEn { get; set; } = string.Empty;
        public string SaleModeNameTr { get; set; } = string.Empty;
        public string OrderTypeNameAr { get; set; } = string.Empty;
        public string OrderTypeNameEn { get; set; } = string.Empty;
        public string OrderTypeNameTr { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 0 when it is not set.
        /// </summary>
        public int SaleModeID { get; set; }
        public string TableNo { get; set; } = string.Empty;
        /// <summary>
        /// Null means no daily order number was assigned, which is different from 0.
        /// </summary>
        public int? DailyOrderNo { get; set; }
        public DateTime? BusinessDay { get; set; }
        /// <summary>
        /// Kept separate from CustomerName, and nothing in this class copies one into the other.
        /// </summary>
        public string OrderCustomerName { get; set; } = string.Empty;
        public string OrderCustomerPhone { get; set; } = string.Empty;
        public string OrderCustomerAddress { get; set; } = string.Empty;
        public string OrderNotes { get; set; } = string.Empty;

        public string InvoiceNote { get; set; } = string.Empty;

        public int? PayTypeId { get; set; }

        /// <summary>
        /// Each instance gets its own result of Defaults() at construction.
        /// </summary>
        public MelroliaInvoicePrintAppearanceOptions AppearanceOptions { get; set; } =
            MelroliaInvoicePrintAppearanceOptions.Defaults();
        /// <summary>
        /// The only input to IsReprint.
        /// </summary>
        public int PrintCount { get; set; } = 1;

        /// <summary>
        /// Defaults to null. The class does not implement IDisposable, so disposing the image stays
        /// with whoever created it.
        /// </summary>
        public Image CompanyLogo { get; set; }
    }
}
