global using DaqiqPrintTemplateCatalog = RalveDor.Models.MelroliaPrintTemplateCatalog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.Models
{
    /// <summary>
    /// The invoice print templates the settings screens offer, built on the print center's own
    /// template codes and rules: the standard anchor codes, the four canonical restaurant codes,
    /// and the Arabic / foreign split <see cref="MelroliaPrintCenterService"/> decides. A template
    /// is shown by its code.
    /// </summary>
    public static class MelroliaPrintTemplateCatalog
    {
        public static IReadOnlyList<MelroliaPrintTemplateOption> StandardInvoiceTemplates
        {
            get { return Options(MelroliaPrintCenterService.StandardInvoiceTemplateCodes.Select(NormalizeTemplateCode)); }
        }

        public static IReadOnlyList<MelroliaPrintTemplateOption> RestaurantInvoiceTemplates
        {
            get { return Options(new[] { Localization2.UiStrings.BkU(), Localization2.UiStrings.Bkw(), Localization2.UiStrings.BkW(), Localization2.UiStrings.Bkv() }); }
        }

        public static IReadOnlyList<MelroliaPrintTemplateOption> PosReceiptTemplates
        {
            get { return StandardInvoiceTemplates.Concat(RestaurantInvoiceTemplates).ToList(); }
        }

        public static IReadOnlyList<MelroliaPrintTemplateOption> ArabicInvoiceTemplates
        {
            get { return PosReceiptTemplates.Where(o => MelroliaPrintCenterService.IsArabicInvoiceTemplateCode(o.Value)).ToList(); }
        }

        public static IReadOnlyList<MelroliaPrintTemplateOption> ForeignInvoiceTemplates
        {
            get { return PosReceiptTemplates.Where(o => MelroliaPrintCenterService.IsForeignInvoiceTemplateCode(o.Value)).ToList(); }
        }

        /// <summary>A known code (or alias) in its canonical form; blank stays blank and an unknown code stays as given.</summary>
        public static string NormalizeTemplateCode(string templateCode)
        {
            string code = (templateCode ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                return string.Empty;
            }
            return MelroliaPrintCenterService.IsRestaurantTemplateCode(code) || MelroliaPrintCenterService.IsStandardInvoiceTemplateCode(code)
                ? MelroliaPrintCenterService.NormalizeAnyInvoiceTemplateCode(code)
                : code;
        }

        public static MelroliaPrintTemplateOption Find(string templateCode, IEnumerable<MelroliaPrintTemplateOption> options)
        {
            if (string.IsNullOrWhiteSpace(templateCode) || options == null)
            {
                return null;
            }
            return options.FirstOrDefault(o => string.Equals(o.Value, templateCode.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static string GetDisplayName(string templateCode)
        {
            MelroliaPrintTemplateOption option = Find(NormalizeTemplateCode(templateCode), PosReceiptTemplates);
            return option != null ? option.Text : templateCode;
        }

        private static IReadOnlyList<MelroliaPrintTemplateOption> Options(IEnumerable<string> codes)
        {
            return codes.Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(c => new MelroliaPrintTemplateOption(c, c)).ToList();
        }
    }
}
