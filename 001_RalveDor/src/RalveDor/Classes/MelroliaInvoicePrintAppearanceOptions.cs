/*
 * Serializable set of display switches and template names for invoice printing, filled with
 * defaults when constructed, so Defaults() simply returns a new instance. ShowExpenses reads as
 * true until ExpensesExplicitlyConfigured is set, and ReturnPolicyText reads the return policy
 * text for the chosen language from the settings service.
 */
global using DaqiqInvoicePrintAppearanceOptions = RalveDor.Classes.MelroliaInvoicePrintAppearanceOptions;
using System;

namespace RalveDor.Classes
{
    /// <summary>
    /// Runtime display/data switches used by the DevExpress invoice printing workflow.
    /// </summary>
    [Serializable]
    public sealed class MelroliaInvoicePrintAppearanceOptions
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string BarcodeSourceInvoiceId = nameof(BarcodeSourceInvoiceId);
        public const string BarcodeSourceInvoiceReference = nameof(BarcodeSourceInvoiceReference);
        public const string ForeignLanguageTurkish = nameof(ForeignLanguageTurkish);
        public const string Template80mmAr = nameof(Template80mmAr);
        public const string Template80mmEn = nameof(Template80mmEn);
        public const string Template80mmTr = nameof(Template80mmTr);
        public const string TemplateA4Ar = nameof(TemplateA4Ar);
        public const string TemplateA4En = nameof(TemplateA4En);
        public const string TemplateA4Tr = nameof(TemplateA4Tr);
        public const string TemplateA5En = nameof(TemplateA5En);
        /// <summary>
        /// Switches declared before the _showExpenses field start as false; those declared after it
        /// start as true.
        /// </summary>
        public bool ShowLineDiscount { get; set; }
        public bool ForceShowLineDiscountColumn { get; set; }
        public bool ShowTax { get; set; }
        public bool ShowExpenses
        {
            // Setting ShowExpenses alone does not set ExpensesExplicitlyConfigured. Setting it to
            // false without also setting that flag still reads back as true.
            get => ExpensesExplicitlyConfigured ? _showExpenses : true;
            set => _showExpenses = value;
        }
        public bool ExpensesExplicitlyConfigured { get; set; }
        public bool ShowExtra { get; set; }
        public bool ShowRemaining { get; set; }
        public bool ShowNet { get; set; }
        public bool ShowPreviousBalance { get; set; }
        private bool _showExpenses = true;
        public bool ShowInvoiceDiscount { get; set; } = true;
        public bool ShowLineNotes { get; set; } = true;
        public bool ShowUnit { get; set; } = true;
        public bool ShowLogo { get; set; } = true;
        public bool ShowBarcode { get; set; } = true;
        public bool ShowReturnPolicy { get; set; } = true;
        public bool ShowContactInfo { get; set; } = true;
        public bool ShowMelroliaFooter { get; set; } = true;
        /// <summary>
        /// These are plain strings holding default template names and modes; nothing in this class
        /// checks them.
        /// </summary>
        public string BarcodeMode { get; set; } = "Code128";
        public string BarcodeSource { get; set; } = "Code";
        public string ForeignLanguage { get; set; } = "English";
        public string ArabicA4Template { get; set; } = "FatoraReportA4Ganeral";
        public string ArabicA5Template { get; set; } = "FatoraReportA5";
        public string Arabic80Template { get; set; } = "FatoraReport80mm";
        public string EnglishA4Template { get; set; } = "FatoraReportEngA4";
        public string EnglishA5Template { get; set; } = "FatoraReport_ENG_A5";
        public string English80Template { get; set; } = "FatoraReport80mmEng";
        public string Turkish80Template { get; set; } = "FatoraReport80mmtkc";
        public string RestaurantArabicTemplate { get; set; } = "FatoraReportTadbeer270mm_optimized";
        public string RestaurantEnglishTemplate { get; set; } = "FatoraReportTadbeer270mmEng_final_fixed";
        public string RestaurantTurkishTemplate { get; set; } = "FatoraReportTadbeer270mmtkc_onefix";
        public string PosShiftReconciliation80Template { get; set; } = "PosShiftReconciliation80mm";
        public string PosShiftReconciliation80EnglishTemplate { get; set; } = "PosShiftReconciliation80mmEng";

        /// <summary>
        /// Each call returns a new instance, so a caller can change the options without affecting
        /// anyone else's copy.
        /// </summary>
        public static MelroliaInvoicePrintAppearanceOptions Defaults() => new MelroliaInvoicePrintAppearanceOptions();

        public static string ReturnPolicyText(bool foreign)
        {
            // The setting key depends on whether the foreign language is wanted. A null result
            // becomes an empty string, and the text is trimmed.
            return (RalveDor.Models.DaqiqSettingsService.GetString(
                foreign ? "Melrolia.ReturnPolicyEn" : "Melrolia.ReturnPolicyAr", null) ?? string.Empty).Trim();
        }
    }
}
