/*
 * Static helpers read and save the invoice template codes used for Arabic, foreign and
 * point-of-sale receipt printing. Reads return the effective code from DaqiqPrintCenterService
 * after normalizing it through DaqiqPrintTemplateCatalog. Each save runs in a fixed order: it
 * normalizes the code, checks it against the matching catalog list, writes it to the print center,
 * then loads, changes and saves the DaqiqInvoicePrintAppearanceStore record so both places hold
 * the same code.
 */
using System;
using System.Windows;
using RalveDor.Classes;

namespace RalveDor.Models
{
    /// <summary>
    /// قوالب الفواتير: مصدر واحد DaqiqPrintCenterService.
    /// </summary>
    public static class InvoiceTemplateSettingsService
    {
        public static string ReadArabic() => DaqiqPrintTemplateCatalog.NormalizeTemplateCode(DaqiqPrintCenterService.GetEffectiveArabicInvoiceTemplateCode());
        public static string ReadForeign() => DaqiqPrintTemplateCatalog.NormalizeTemplateCode(DaqiqPrintCenterService.GetEffectiveForeignInvoiceTemplateCode());

        public static void SaveArabic(string templateCode)
        {
            var code = DaqiqPrintTemplateCatalog.NormalizeTemplateCode(templateCode);
            // Find returning null means the code is not in the Arabic list, and the user-facing
            // exception is thrown before anything is written, so a rejected code leaves every
            // store unchanged.
            if (DaqiqPrintTemplateCatalog.Find(code, DaqiqPrintTemplateCatalog.ArabicInvoiceTemplates) == null)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("القالب العربي غير موجود."));
            DaqiqPrintCenterService.SetTemplateCode(DaqiqPrintCenterService.KeyArabic, code);
            // Only the Arabic save also updates the unified invoice template code.
            DaqiqPrintCenterService.SetUnifiedInvoiceTemplateCode(code);
            // Loading before changing keeps the other appearance fields as they were when the
            // record is saved back.
            var app = DaqiqInvoicePrintAppearanceStore.Load();
            app.Arabic80Template = code;
            DaqiqInvoicePrintAppearanceStore.Save(app);
        }

        public static void SaveForeign(string templateCode)
        {
            var code = DaqiqPrintTemplateCatalog.NormalizeTemplateCode(templateCode);
            if (DaqiqPrintTemplateCatalog.Find(code, DaqiqPrintTemplateCatalog.ForeignInvoiceTemplates) == null)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("القالب الأجنبي غير موجود."));
            DaqiqPrintCenterService.SetTemplateCode(DaqiqPrintCenterService.KeyForeign, code);
            var app = DaqiqInvoicePrintAppearanceStore.Load();
            // A case-insensitive substring test picks the language. For example, "turkish80" is
            // stored as Turkish, while any other valid foreign code, even one that names no
            // language, is stored as English.
            if (code.IndexOf("Turkish", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("Türk", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                app.ForeignLanguage = "Turkish";
                app.Turkish80Template = code;
            }
            else
            {
                app.ForeignLanguage = "English";
                app.English80Template = code;
            }
            DaqiqInvoicePrintAppearanceStore.Save(app);
        }

        /// <summary>
        /// The POS key is read with the effective Arabic code passed as the second argument, and
        /// the result is normalized like the other reads.
        /// </summary>
        public static string ReadPosReceipt() =>
            DaqiqPrintTemplateCatalog.NormalizeTemplateCode(
                DaqiqPrintCenterService.GetEffectiveInvoiceTemplateCode(
                    DaqiqPrintCenterService.KeyPos,
                    DaqiqPrintCenterService.GetEffectiveArabicInvoiceTemplateCode()));

        public static void SavePosReceipt(string templateCode)
        {
            var code = DaqiqPrintTemplateCatalog.NormalizeTemplateCode(templateCode);
            if (DaqiqPrintTemplateCatalog.Find(code, DaqiqPrintTemplateCatalog.PosReceiptTemplates) == null)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("قالب نقطة البيع غير موجود."));
            DaqiqPrintCenterService.SetTemplateCode(DaqiqPrintCenterService.KeyPos, code);
            // Unlike the other saves, the POS code is also written to the user's invoice
            // preferences.
            InvoiceUserPreferenceService.Save(pref => pref.PosSelectedPrintTemplate = code);
            var app = DaqiqInvoicePrintAppearanceStore.Load();
            // Turkish is tested first. A code containing "Eng" matches the English branch, and a
            // code containing "Arabic" only updates the Arabic template.
            if (code.IndexOf("Turkish", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("Türk", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                app.ForeignLanguage = "Turkish";
                app.Turkish80Template = code;
            }
            else if (code.IndexOf("English", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("Eng", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                app.ForeignLanguage = "English";
                app.English80Template = code;
            }
            else if (code.IndexOf("Arabic", StringComparison.OrdinalIgnoreCase) >= 0)
                app.Arabic80Template = code;
            // A code that matches none of the three tests leaves the appearance fields unchanged,
            // and the record is still saved.
            DaqiqInvoicePrintAppearanceStore.Save(app);
        }

    }
}
