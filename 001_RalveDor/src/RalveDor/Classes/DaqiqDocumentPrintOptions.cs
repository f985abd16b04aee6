/*
 * Builds the print-dialog configuration for each print scope. For maps a DaqiqPrintScope to a new
 * options object, and each case overrides only what differs from the property initializers. Those
 * initializers show the template, copies and preview choices, offer A5 and A4 paper, and open on
 * A5. The three invoice scopes share the private Invoice helper, and several scopes share one
 * subheading constant. Every call returns a fresh instance, so a caller can change it without
 * affecting any other scope.
 */
global using MelroliaDocumentPrintOptions = RalveDor.Classes.DaqiqDocumentPrintOptions;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes.Printing;

namespace RalveDor.Classes
{
    /// <summary>
    /// Settings schema for every document: which controls the print dialog shows, and the defaults.
    /// </summary>
    public sealed class DaqiqDocumentPrintOptions
    {
        /// <summary>
        /// Subheading shared by the sale-invoice, purchase-invoice, cashier-shift and
        /// store-document scopes. The other-invoices and cashier-receipt scopes carry their own
        /// text, and the remaining scopes leave Subheading null.
        /// </summary>
        private const string NewScopeSubheading = "تُحفظ باسمك لهذا النوع من المستندات، وتُطبَّق على كل طباعةٍ قادمة بلا سؤال.";

        /// <summary>عنوان النافذة.</summary>
        public string Caption { get; set; }

        /// <summary>سطر توضيحي تحت العنوان.</summary>
        public string Subheading { get; set; }

        /// <summary>ما الذي تطبعه الشاشة (فاتورة / سند / قيد).</summary>
        public DaqiqPrintChoiceText Text { get; set; }

        /// <summary>اختيار القالب متاح لورق A4 فقط.</summary>
        public bool TemplateOnlyForA4 { get; set; }

        /// <summary>عرض خيار القالب (رسمية / مبسطة).</summary>
        public bool ShowTemplate { get; set; } = true;

        /// <summary>التصميمات المسجَّلة لهذه الشاشة على الأوراق المختلفة.</summary>
        public DaqiqPaperChoices Papers { get; set; } = DaqiqPaperChoices.A5 | DaqiqPaperChoices.A4;

        /// <summary>عرض خيار عدد النسخ.</summary>
        public bool ShowCopies { get; set; } = true;

        /// <summary>عرض خيار المعاينة قبل الطباعة.</summary>
        public bool ShowPreview { get; set; } = true;

        /// <summary>عرض خيار إرفاق الشروط.</summary>
        public bool ShowAttachTerms { get; set; }

        /// <summary>المعاينة قبل الطباعة افتراضياً.</summary>
        public bool DefaultPreview { get; set; }

        /// <summary>افتراضي مقاس الورق للإظهار الأول: A4 / A5 / POS.</summary>
        public string DefaultPaper { get; set; } = DaqiqPrintSettings.PaperA5;

        /// <summary>
        /// Any scope without its own case falls to the default branch and gets only a caption plus
        /// the initializer defaults.
        /// </summary>
        public static DaqiqDocumentPrintOptions For(DaqiqPrintScope scope)
        {
            switch (scope)
            {
                case DaqiqPrintScope.Regs:
                    // Daily entries differ from the defaults only in opening on A4; template,
                    // copies and preview stay visible, and the papers stay A5 and A4.
                    return new DaqiqDocumentPrintOptions { Caption = "طباعة قيد يومي", DefaultPaper = DaqiqPrintSettings.PaperA4 };
                case DaqiqPrintScope.MultiVoucher:
                    return new DaqiqDocumentPrintOptions { Caption = "طباعة سندات متعددة" };
                case DaqiqPrintScope.InvoiceSale:
                    return Invoice("طباعة فواتير المبيعات", NewScopeSubheading);
                case DaqiqPrintScope.InvoicePurchase:
                    return Invoice("طباعة فواتير المشتريات", NewScopeSubheading);
                case DaqiqPrintScope.InvoiceOther:
                    return Invoice("طباعة فواتير أخرى", "المرتجعات وعروض الأسعار وأوامر البيع لها إعداد مستقل عن فواتير البيع والشراء.");
                case DaqiqPrintScope.PosReceipt:
                    // The cashier receipt adds Roll80 to the paper list and opens on the POS paper
                    // key. Like the invoices, its template choice is limited to A4 and it offers
                    // the terms attachment.
                    return new DaqiqDocumentPrintOptions
                    {
                        Caption = "طباعة فاتورة الكاشير", Subheading = "فاتورة الكاشير لها إعداد مستقل عن فواتير البيع العادية.",
                        Text = DaqiqPrintChoiceText.Invoice, TemplateOnlyForA4 = true,
                        Papers = DaqiqPaperChoices.A5 | DaqiqPaperChoices.A4 | DaqiqPaperChoices.Roll80,
                        DefaultPaper = DaqiqPrintSettings.PaperPos,
                        ShowAttachTerms = true
                    };
                case DaqiqPrintScope.PosShift:
                    // The cashier shift hides the template choice and opens on the POS paper. Text
                    // is not set here, so it keeps its default value.
                    return new DaqiqDocumentPrintOptions
                    {
                        Caption = "طباعة وردية الكاشير", Subheading = NewScopeSubheading, ShowTemplate = false,
                        Papers = DaqiqPaperChoices.A5 | DaqiqPaperChoices.A4 | DaqiqPaperChoices.Roll80, DefaultPaper = DaqiqPrintSettings.PaperPos
                    };
                case DaqiqPrintScope.StoreDocument:
                    // Store documents are the only scope here whose dialog defaults to previewing
                    // before printing; the template is hidden and the first paper is A4.
                    return new DaqiqDocumentPrintOptions
                    {
                        Caption = "طباعة مستند مخزني", Subheading = NewScopeSubheading,
                        ShowTemplate = false, Papers = DaqiqPaperChoices.A5 | DaqiqPaperChoices.A4, DefaultPaper = DaqiqPrintSettings.PaperA4, DefaultPreview = true
                    };
                default:
                    return new DaqiqDocumentPrintOptions { Caption = "طباعة سند قبض او صرف" };
            }
        }

        /// <summary>
        /// Shared shape of the sale, purchase and other-invoice scopes: invoice wording, template
        /// limited to A4, A5 and A4 papers with A4 first, and the terms option shown. Only the
        /// caption and subheading vary.
        /// </summary>
        private static DaqiqDocumentPrintOptions Invoice(string caption, string subheading) =>
            new DaqiqDocumentPrintOptions
            {
                Caption = caption, Subheading = subheading, Text = DaqiqPrintChoiceText.Invoice, TemplateOnlyForA4 = true,
                Papers = DaqiqPaperChoices.A5 | DaqiqPaperChoices.A4, DefaultPaper = DaqiqPrintSettings.PaperA4, ShowAttachTerms = true
            };
    }
}
