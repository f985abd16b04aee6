/*
 * Resolves which print template, report size and print profile a document uses, stores print
 * preferences, and prepares reports for preview, direct printing or export; the global alias lets
 * the whole project also name this class DaqiqPrintCenterService. Template codes pass through
 * alias and visibility normalizers before they are stored or compared. Per-document bindings live
 * as JSON in a machine-scoped store. LoadBindings filters, repairs and merges defaults on every
 * read, and each setter loads the list, edits it and hands it to SaveBindings, which asks for
 * confirmation before overwriting unreadable stored text. Reports go through ApplyReportPipeline
 * and printer checks before ReportPrintTool shows or prints them.
 */
global using DaqiqPrintCenterService = RalveDor.Models.MelroliaPrintCenterService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using App;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Export.Pdf;
using DevExpress.XtraReports.UI;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Models
{
    /// <summary>
    /// Holds no instance state. The static fields below, the bindings store and
    /// AppSettings2.Default are shared by every caller in the process, and several setters change
    /// more than one of them in a single call.
    /// </summary>
    public static class MelroliaPrintCenterService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string ModuleMultiCurrencyVoucher = nameof(ModuleMultiCurrencyVoucher);
        public const string ReportSizeA4 = nameof(ReportSizeA4);
        public const string ReportSizeThermal = nameof(ReportSizeThermal);
        /// <summary>Document keys of the invoice template choices (InvoiceTemplateSettingsService).</summary>
        public const string KeyArabic = DocumentKeys.InvoiceArabic;
        public const string KeyForeign = DocumentKeys.InvoiceForeign;
        public const string KeyPos = DocumentKeys.InvoicePos;
        /// <summary>Setting row of the restaurant front (daily receipt) printer.</summary>
        public const string DailyReceiptPrinterSettingKey = DaqiqSettingKeys.RestaurantReceiptPrinter;
        // Front receipt modes and the mobile POS template code named by the kitchen printer; their
        // stored text was not shipped: each is its own name.
        public const string FrontReceiptModeHall = "FrontReceiptModeHall";
        public const string FrontReceiptModeCategoryWindows = "FrontReceiptModeCategoryWindows";
        public const string FrontReceiptModeCategoryBlocks = "FrontReceiptModeCategoryBlocks";
        public const string TemplateMobilePos = "TemplateMobilePos";

        /// <summary>
        /// Readable document keys kept for callers. Inside this class bindings are looked up by
        /// UiStrings values, compared case-insensitively, so editing these literals does not change
        /// which stored binding this class reads.
        /// </summary>
        public static class DocumentKeys
        {
            public const string InvoicePro = "Invoice.Pro";
            public const string InvoicePos = "Invoice.Pos";
            public const string InvoiceArabic = "Invoice.Template.Arabic";
            public const string InvoiceForeign = "Invoice.Template.Foreign";
            public const string RestInvoiceArabic = "Invoice.Rest.Arabic";
            public const string RestInvoiceEnglish = "Invoice.Rest.English";
            public const string RestInvoiceTurkish = "Invoice.Rest.Turkish";
            public const string RestInvoiceProfessional = "Invoice.Rest.Professional";
            public const string PosShiftReconciliation80mm = "POS.ShiftReconciliation.80mm";
            public const string RestaurantKitchenTicket = "Restaurant.KitchenTicket.80mm";
            public const string RestaurantCustomerReceipt = "Restaurant.CustomerReceipt.80mm";
            public const string BarcodeLabels = "Labels.Barcode";
            public const string SanadGeneral = "Sanad.General";
            public const string ContractDocument = "Contract.Document";
            public const string ContractAmendment = "Contract.Amendment";
        }

        /// <summary>
        /// Template code literals for callers. Rest80Professional and Rest80ProfessionalArabic hold
        /// the same text, and Rest80Arabic and Rest80Turkish alias the Professional codes, so a
        /// comparison by value cannot tell those pairs apart.
        /// </summary>
        public static class TemplateCodes
        {
            public const string Rest80ArabicLegacy = "Rest 80mm Arabic";
            public const string Rest80TurkishLegacy = "Rest 80mm Turkish";
            public const string Rest80SmartUnified = "RptRestaurantSmart80mm";
            public const string Rest80Professional = "Rest 80mm Professional Arabic";
            public const string RestaurantKitchenTicket80mm = "Restaurant Kitchen Ticket 80mm";
            public const string RestaurantCustomerReceipt80mm = "Restaurant Customer Receipt 80mm";
            public const string Rest80ProfessionalArabic = "Rest 80mm Professional Arabic";
            public const string Rest80ProfessionalEnglish = "Rest 80mm Professional English";
            public const string Rest80ProfessionalTurkish = "Rest 80mm Professional Turkish";
            public const string FatoraReportA4Ganeral = "FatoraReportA4Ganeral";
            public const string FatoraReportA4Official = "FatoraReportA4Official";
            public const string FatoraReportA5Ganeral = "FatoraReportA5Ganeral";
            public const string FatoraReportA4GaneralEnglish = "FatoraReportA4GaneralEnglish";
            public const string FatoraReportA4OfficialEnglish = "FatoraReportA4OfficialEnglish";
            public const string FatoraReportA5GaneralEnglish = "FatoraReportA5GaneralEnglish";
            public const string FatoraReportA4Modern = "FatoraReportA4Modern";
            public const string FatoraReportA4Tiles = "FatoraReportA4Tiles";
            public const string RpInvoice80mmAr = "RpInvoice80mmAr";
            public const string RpInvoice80mmEn = "RpInvoice80mmEn";
            public const string RpInvoice80mmTr = "RpInvoice80mmTr";
            public const string RptPosShiftReconciliation80mm = "RptPosShiftReconciliation80mm";
            public const string RptPosShiftReconciliation80mmEn = "RptPosShiftReconciliation80mmEn";
            public const string BarcodeLabels = "BarcodeLabels";
            public const string ContractDocumentA4 = "ContractDocumentA4";
            public const string ContractAmendmentA4 = "ContractAmendmentA4";
            /// <summary>
            /// Rest80Arabic equals the Professional Arabic text, not Rest80ArabicLegacy, so
            /// switching a caller between the two changes the value it stores.
            /// </summary>
            public const string Rest80Arabic = Rest80ProfessionalArabic;
            public const string Rest80Turkish = Rest80ProfessionalTurkish;
        }

        /// <summary>
        /// Grouping names for split customer receipts. The grouping getter and setter below
        /// recognise one value, UiStrings.BLz(), and turn any other text into UiStrings.BLZ().
        /// </summary>
        public static class CustomerSplitGroupings
        {
            public const string ByStationWindow = "ByStationWindow";
            public const string ByCategory = "ByCategory";
        }

        // Split-mode names the POS settings summary compares against; their stored values are not in the repo, so each is its own name.
        public const string CustomerSplitModeAlways = nameof(CustomerSplitModeAlways);
        public const string CustomerSplitModeFiscalOnly = nameof(CustomerSplitModeFiscalOnly);

        /// <summary>
        /// Split mode names for callers. GetCustomerSplitMode and SaveCustomerSplitMode keep
        /// UiStrings.BLX() or UiStrings.BLx() and replace anything else, blank text included, with
        /// UiStrings.BLw().
        /// </summary>
        public static class CustomerSplitModes
        {
            public const string None = "None";
            public const string SplitStubsOnly = "SplitStubsOnly";
            public const string SummaryPlusSplitStubs = "SummaryPlusSplitStubs";
        }

        /// <summary>
        /// Auto-copy mode names for callers. The auto-copy getter and setter below keep three
        /// recognised UiStrings values and map every other input to UiStrings.BLt().
        /// </summary>
        public static class RestaurantAutoCopyModes
        {
            public const string CustomerAndKitchen = "CustomerAndKitchen";
            public const string CustomerAndRestaurantSlip = "CustomerAndRestaurantSlip";
            public const string CustomerKitchenAndSlip = "CustomerKitchenAndSlip";
            public const string CustomerOnly = "CustomerOnly";
        }

        /// <summary>
        /// Normal-mode behaviour names for callers. The getter and setter below store
        /// UiStrings.BLS() on a case-insensitive match and UiStrings.BLr() for any other text.
        /// </summary>
        public static class RestaurantNormalModeBehaviors
        {
            public const string Counter = "Counter";
            public const string Hall = "Hall";
        }

        /// <summary>
        /// Setting keys and default page templates exposed to callers. The persistence methods in
        /// this class take their keys from UiStrings calls, so renaming one of these literals does
        /// not move where this class reads or writes.
        /// </summary>
        public const string BindingsKey = "printing.document.bindings";
        public const string DefaultRestaurantTemplateKey = "printing.rest.default.template";
        public const string DefaultPosGeneralTemplateSettingKey = "PrintCenter.DefaultPosTemplateCode";
        public const string DefaultRestaurantTemplateSettingKey = "PrintCenter.DefaultRestaurantTemplateCode";
        public const string RestaurantTemplateSameAsPos = "SameAsPos";
        public const string RestaurantNormalModeBehaviorSettingKey = "PrintCenter.RestaurantNormalModeBehavior";
        public const string RestaurantAutoCopyModeSettingKey = "PrintCenter.RestaurantAutoCopyMode";
        public const string UnreadableBindingsBackupKey = "printing.document.bindings.unreadable_backup";
        public const string DefaultInvoicePageTemplateArabic = "FatoraReportA4Ganeral";
        public const string DefaultInvoicePageTemplateForeign = "FatoraReportA4GaneralEnglish";
        /// <summary>
        /// Raw stored bindings text that failed to deserialize. EnsureUnreadableBindingsConfirmed
        /// copies it to a backup key before a save overwrites it. A successful load or save sets it
        /// back to null.
        /// </summary>
        private static string _unreadableBindingsText;
        /// <summary>
        /// Makes MarkBindingsUnreadable log once per process. Nothing resets it, so later failures
        /// still set BindingsStoreUnreadable but write no further log entry.
        /// </summary>
        private static bool _bindingsUnreadableLogged;
        /// <summary>
        /// Limits EnsureShiftReconciliationProfile to one logged failure per process. Later seeding
        /// faults are swallowed without a log entry.
        /// </summary>
        private static bool _shiftProfileSeedFaultLogged;

        /// <summary>
        /// The thirteen document keys that FilterManagedBindings lets through. They are the same
        /// keys BuildDefaultBindings creates. A default binding added without its key here would be
        /// dropped by the filter on every load and save and replaced by its default through
        /// MergeDefaultBindings, so edits to it would never stick.
        /// </summary>
        private static readonly string[] ManagedDocumentKeys =
        {
            UiStrings.BLH(),
            UiStrings.BLg(),
            UiStrings.BLc(),
            UiStrings.BLD(),
            UiStrings.BML(),
            UiStrings.BLh(),
            UiStrings.BLI(),
            UiStrings.BLi(),
            UiStrings.BLG(),
            UiStrings.BMO(),
            UiStrings.BMP(),
            UiStrings.BLE(),
            UiStrings.BMQ()
        };

        /// <summary>
        /// Trims the code (null becomes empty) and tests it, ignoring case, against twelve
        /// UiStrings restaurant codes. NormalizeRestaurantTemplateCode maps each of the twelve onto
        /// one of four canonical codes, and NormalizeAnyInvoiceTemplateCode runs this test before
        /// it consults the standard invoice table.
        /// </summary>
        public static bool IsRestaurantTemplateCode(string templateCode)
        {
            string t = (templateCode ?? string.Empty).Trim();
            return string.Equals(t, UiStrings.BkU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.Bku(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.BkV(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.Bkv(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.BkW(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.Bkw(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.BkX(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.Bkx(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.BkY(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.ahX(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.ahY(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UiStrings.ahZ(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collapses a restaurant code onto one of four canonical codes: BkU(), Bkw(), BkW() or
        /// Bkv(). The trimmed code is tried against all twelve aliases first. When it matches none,
        /// the fallback is tried against a smaller alias set, and when that fails too the result is
        /// BkU(). For example, an unknown code with fallback Bkx() returns Bkw(), while null with
        /// no fallback returns BkU().
        /// </summary>
        public static string NormalizeRestaurantTemplateCode(string templateCode, string fallback = null)
        {
            string normalized = (templateCode ?? string.Empty).Trim();
            string fallbackNormalized = (fallback ?? string.Empty).Trim();

            if (string.Equals(normalized, UiStrings.BkU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.Bku(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BkV(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BkU();
            }

            if (string.Equals(normalized, UiStrings.Bkw(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.Bkx(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.ahZ(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.Bkw();
            }

            if (string.Equals(normalized, UiStrings.BkW(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.ahY(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BkW();
            }

            if (string.Equals(normalized, UiStrings.Bkv(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BkX(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BkY(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.ahX(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.Bkv();
            }

            // The fallback checks leave out ahZ(), ahY(), BkY() and ahX(). A fallback of ahY()
            // with an unrecognised code therefore ends at BkU() rather than BkW().
            if (string.Equals(fallbackNormalized, UiStrings.BkU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(fallbackNormalized, UiStrings.Bku(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(fallbackNormalized, UiStrings.BkV(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BkU();
            }

            if (string.Equals(fallbackNormalized, UiStrings.Bkw(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(fallbackNormalized, UiStrings.Bkx(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.Bkw();
            }

            if (string.Equals(fallbackNormalized, UiStrings.BkW(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BkW();
            }

            if (string.Equals(fallbackNormalized, UiStrings.Bkv(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(fallbackNormalized, UiStrings.BkX(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.Bkv();
            }

            return UiStrings.BkU();
        }

        /// <summary>
        /// True when the code, after alias mapping, is one of StandardInvoiceTemplateCodes. Null or
        /// blank input gives false.
        /// </summary>
        public static bool IsStandardInvoiceTemplateCode(string templateCode)
        {
            return ResolveInvoiceAnchoredTemplate(templateCode) != null;
        }

        /// <summary>
        /// Canonical anchors for ResolveInvoiceAnchoredTemplate. Bky(), BkZ() and BLA() are listed,
        /// but NormalizeInvoiceAnchorCode rewrites them to adC(), Bkz() and BLa() before the
        /// lookup, so the lookup returns the rewritten codes for them. BLB() and BLb() are accepted
        /// only as aliases.
        /// </summary>
        internal static readonly string[] StandardInvoiceTemplateCodes = new[]
        {
            UiStrings.OQ(),
            UiStrings.ado(),
            UiStrings.Oq(),
            UiStrings.YU(),
            UiStrings.adc(),
            UiStrings.adD(),
            UiStrings.adE(),
            UiStrings.@add(),
            UiStrings.ade(),
            UiStrings.Yt(),
            UiStrings.BLC(),
            UiStrings.adP(),
            UiStrings.adp(),
            UiStrings.adC(),
            UiStrings.Bkz(),
            UiStrings.BLa(),
            UiStrings.Bky(),
            UiStrings.BkZ(),
            UiStrings.BLA()
        };

        /// <summary>
        /// Normalizes first with adC() as fallback, so null, blank or unrecognised input becomes
        /// adC() and counts as Arabic. Restaurant codes are reduced to their canonical form: BkU()
        /// and Bkv() count as Arabic, while BkW() and Bkw() are left to the foreign test.
        /// </summary>
        public static bool IsArabicInvoiceTemplateCode(string templateCode)
        {
            string normalized = NormalizeAnyInvoiceTemplateCode(templateCode, UiStrings.adC());
            return string.Equals(normalized, UiStrings.YU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.adc(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.adD(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.Yt(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BLC(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.adC(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.adP(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.adp(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.OQ(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.ado(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.Oq(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BkU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.Bkv(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Mirrors the Arabic test with Bkz() as fallback, so blank or unrecognised input counts as
        /// foreign here too. Callers that must not treat blank as foreign, such as
        /// ResolvePosReceiptRequestedTemplateCode and ResolveTemplateForSaleMode, test for blank
        /// first.
        /// </summary>
        public static bool IsForeignInvoiceTemplateCode(string templateCode)
        {
            string normalized = NormalizeAnyInvoiceTemplateCode(templateCode, UiStrings.Bkz());
            return string.Equals(normalized, UiStrings.adE(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.@add(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.ade(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.Bkz(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BLa(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BkW(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.Bkw(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches five codes exactly, ignoring case but not surrounding spaces, so a padded code
        /// does not match. EffectiveTemplateWhenRequested uses it to drop these codes when neither
        /// POS nor restaurant sale modes are visible.
        /// </summary>
        private static bool IsLta80InvoiceTemplateCode(string templateCode)
        {
            return string.Equals(templateCode, UiStrings.adC(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(templateCode, UiStrings.Bkz(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(templateCode, UiStrings.BLa(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(templateCode, UiStrings.adP(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(templateCode, UiStrings.adp(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Filters a requested code by business-type visibility, tested in order. Blank gives adE()
        /// for a foreign candidate and YU() otherwise. A restaurant code while restaurant sale
        /// modes are hidden becomes adC()/Bkz() when POS is visible, else YU()/adE(). BLC() becomes
        /// YU() when sector group aMS() is hidden. An Lta80 code becomes YU()/adE() when POS and
        /// restaurant are both hidden. Anything else passes through unchanged.
        /// </summary>
        private static string EffectiveTemplateWhenRequested(string requested, bool foreignCandidate)
        {
            if (string.IsNullOrWhiteSpace(requested))
            {
                return foreignCandidate
                    ? UiStrings.adE()
                    : UiStrings.YU();
            }

            if (IsRestaurantTemplateCode(requested) && !MelroliaBusinessTypeService.IsRestaurantSaleModesVisible())
            {
                bool posVisible = MelroliaBusinessTypeService.IsPosVisible();
                if (!foreignCandidate)
                {
                    return posVisible ? UiStrings.adC() : UiStrings.YU();
                }

                return posVisible ? UiStrings.Bkz() : UiStrings.adE();
            }

            // This branch returns YU() even for a foreign candidate, so a foreign request for
            // BLC() with aMS() hidden comes back as YU().
            if (string.Equals(requested, UiStrings.BLC(), StringComparison.OrdinalIgnoreCase)
                && !MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.aMS()))
            {
                return UiStrings.YU();
            }

            if (IsLta80InvoiceTemplateCode(requested) && !MelroliaBusinessTypeService.IsPosVisible() && !MelroliaBusinessTypeService.IsRestaurantSaleModesVisible())
            {
                return foreignCandidate
                    ? UiStrings.adE()
                    : UiStrings.YU();
            }

            return requested;
        }

        /// <summary>
        /// Reads the Arabic invoice binding and keeps its template when that template normalizes to
        /// an Arabic code; otherwise it uses the fallback. Visibility is applied last. Example with
        /// POS visible, no fallback and a stored Bkz(): the fallback is adC(), Bkz() is not Arabic,
        /// so the fallback normalizes to adC(), which visibility leaves as adC().
        /// </summary>
        public static string GetEffectiveArabicInvoiceTemplateCode(string fallback = null)
        {
            string desiredArabicFallback = MelroliaBusinessTypeService.IsPosVisible() || MelroliaBusinessTypeService.IsRestaurantSaleModesVisible()
                ? UiStrings.adC()
                : UiStrings.YU();

            // A caller's fallback is visibility-filtered before it is used, so a hidden restaurant
            // or Lta80 code cannot come back through the fallback path.
            fallback = string.IsNullOrWhiteSpace(fallback)
                ? desiredArabicFallback
                : EffectiveTemplateWhenRequested(fallback, foreignCandidate: false);

            // The fallback is used only when the binding's template is blank. LoadBindings
            // normally fills that template with YU().
            string raw = GetTemplateCode(UiStrings.BLc(), fallback);
            string mapped = NormalizeAnyInvoiceTemplateCode(raw, fallback);
            string preferred = IsArabicInvoiceTemplateCode(mapped)
                ? mapped
                : NormalizeAnyInvoiceTemplateCode(fallback, desiredArabicFallback);
            return EffectiveTemplateWhenRequested(preferred, foreignCandidate: false);
        }

        public static string GetEffectiveForeignInvoiceTemplateCode(string fallback = null)
        {
            string desiredForeignFallback = MelroliaBusinessTypeService.IsPosVisible() || MelroliaBusinessTypeService.IsRestaurantSaleModesVisible()
                ? UiStrings.Bkz()
                : UiStrings.adE();

            // With no fallback given, the foreign fallback comes from
            // MelroliaInvoicePrintTemplateService and is then filtered by visibility like a
            // caller's value.
            fallback = string.IsNullOrWhiteSpace(fallback)
                ? MelroliaInvoicePrintTemplateService.ResolveForeign80TemplateCode()
                : fallback;
            fallback = EffectiveTemplateWhenRequested(fallback, foreignCandidate: true);

            string raw = GetTemplateCode(UiStrings.BLD(), fallback);
            string mapped = NormalizeAnyInvoiceTemplateCode(raw, fallback);
            // Foreign counterpart of the Arabic check. A stored template that does not normalize
            // to a foreign code is replaced by the fallback, normalized against
            // desiredForeignFallback, and the result is visibility-filtered again on return.
            string preferred = IsForeignInvoiceTemplateCode(mapped)
                ? mapped
                : NormalizeAnyInvoiceTemplateCode(fallback, desiredForeignFallback);
            return EffectiveTemplateWhenRequested(preferred, foreignCandidate: true);
        }

        /// <summary>
        /// Derives a report size from a template. BLd() and BLE() give BLd(); BLe() and BLF() are
        /// returned themselves; adD(), ade() and Oq() give Oq(); 80-type, shift and restaurant
        /// codes return their normalized code; anything else, null included, gives OQ(). Example:
        /// adD() gives Oq(), adC() gives adC(), and YU() gives OQ(). IsA4SingleCode accepts only
        /// the Oq() and OQ() results.
        /// </summary>
        public static string ResolveReportSizeFromTemplate(string templateCode)
        {
            if (string.Equals(templateCode, UiStrings.BLd(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(templateCode, UiStrings.BLE(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLd();
            }

            if (string.Equals(templateCode, UiStrings.BLe(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(templateCode, UiStrings.BLF(), StringComparison.OrdinalIgnoreCase))
            {
                return templateCode.Trim();
            }

            // Using the code as its own fallback keeps restaurant codes in canonical form. An
            // unrecognised code still ends at OQ(), through NormalizeStandardInvoiceTemplateCode.
            string normalized = NormalizeAnyInvoiceTemplateCode(templateCode, templateCode);
            if (string.Equals(normalized, UiStrings.adD(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.ade(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.Oq(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.Oq();
            }

            if (string.Equals(normalized, UiStrings.adC(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.Bkz(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BLa(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.ahT(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.ahU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BLf(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.adP(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.adp(), StringComparison.OrdinalIgnoreCase)
                || IsRestaurantTemplateCode(normalized))
            {
                return normalized;
            }

            if (string.Equals(normalized, UiStrings.BLd(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLd();
            }

            return UiStrings.OQ();
        }

        /// <summary>
        /// True for the three shift reconciliation codes ahT(), ahU() and BLf(), after trimming and
        /// ignoring case.
        /// </summary>
        public static bool IsShiftReconciliationTemplateCode(string templateCode)
        {
            string normalized = (templateCode ?? string.Empty).Trim();
            return string.Equals(normalized, UiStrings.ahT(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.ahU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, UiStrings.BLf(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns ahT() or ahU(). Blank input takes the fallback; BLf() and ahU() give ahU();
        /// everything else, a blank fallback included, gives ahT().
        /// </summary>
        public static string NormalizeShiftReconciliationTemplateCode(string templateCode, string fallback = null)
        {
            string normalized = string.IsNullOrWhiteSpace(templateCode) ? fallback : templateCode.Trim();
            if (string.Equals(normalized, UiStrings.BLf(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.ahU();
            }

            return IsShiftReconciliationTemplateCode(normalized)
                ? (!string.Equals(normalized, UiStrings.ahU(), StringComparison.OrdinalIgnoreCase)
                    ? UiStrings.ahT()
                    : UiStrings.ahU())
                : UiStrings.ahT();
        }

        /// <summary>
        /// Returns the anchor for the code, else the anchor for the fallback, else OQ(), so the
        /// result is always an entry of the standard table. The default fallback is the literal
        /// "A4"; when it matches no anchor, OQ() is used.
        /// </summary>
        public static string NormalizeStandardInvoiceTemplateCode(string templateCode, string fallback = "A4")
        {
            string normalized = ResolveInvoiceAnchoredTemplate(
                string.IsNullOrWhiteSpace(templateCode) ? fallback : templateCode.Trim());
            if (normalized != null)
            {
                return normalized;
            }

            string fallbackNorm = ResolveInvoiceAnchoredTemplate(
                string.IsNullOrWhiteSpace(fallback) ? UiStrings.OQ() : fallback.Trim());
            return fallbackNorm ?? UiStrings.OQ();
        }

        /// <summary>Resolves an invoice template code to its canonical anchor in the standard
        /// invoice template table, or null when it is not a standard invoice template.</summary>
        private static string ResolveInvoiceAnchoredTemplate(string templateCode)
        {
            // Alias mapping runs before the table scan. Blank input returns null straight away, so
            // no anchor is compared with an empty code.
            string normalized = NormalizeInvoiceAnchorCode(templateCode);
            if (normalized.Length == 0)
            {
                return null;
            }

            // A linear scan of the nineteen entries. The table's own spelling is returned, so the
            // output is canonical even when the input's casing differs.
            foreach (string anchor in StandardInvoiceTemplateCodes)
            {
                if (string.Equals(anchor, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return anchor;
                }
            }

            return null;
        }

        /// <summary>Maps every alias to its canonical anchor. Unknown codes pass through unchanged.</summary>
        private static string NormalizeInvoiceAnchorCode(string templateCode)
        {
            string normalized = (templateCode ?? string.Empty).Trim();
            if (string.Equals(normalized, UiStrings.Bky(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.adC();
            }

            if (string.Equals(normalized, UiStrings.BkZ(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.Bkz();
            }

            if (string.Equals(normalized, UiStrings.BLA(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLa();
            }

            if (string.Equals(normalized, UiStrings.BLB(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.adc();
            }

            if (string.Equals(normalized, UiStrings.BLb(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLC();
            }

            return normalized;
        }

        /// <summary>
        /// The order matters. A restaurant code is tested before the standard table, then the
        /// anchored invoice table is tried, then the fallback is tried the same two ways, with OQ()
        /// as the last resort. Example: Bky() returns adC(); an unrecognised code with fallback
        /// Bkv() returns Bkv(); when both the code and the fallback are unrecognised, the result is
        /// OQ().
        /// </summary>
        public static string NormalizeAnyInvoiceTemplateCode(string templateCode, string fallback = "A4")
        {
            string candidate = string.IsNullOrWhiteSpace(templateCode) ? fallback : templateCode.Trim();
            if (IsRestaurantTemplateCode(candidate))
            {
                return NormalizeRestaurantTemplateCode(candidate);
            }

            string normalized = ResolveInvoiceAnchoredTemplate(candidate);
            if (normalized != null)
            {
                return normalized;
            }

            string fallbackTemplate = string.IsNullOrWhiteSpace(fallback) ? UiStrings.OQ() : fallback.Trim();
            if (IsRestaurantTemplateCode(fallbackTemplate))
            {
                return NormalizeRestaurantTemplateCode(fallbackTemplate);
            }

            return NormalizeStandardInvoiceTemplateCode(fallbackTemplate, UiStrings.OQ());
        }

        public static string GetEffectiveInvoiceTemplateCode(string documentKey, string fallback = "A4")
        {
            return NormalizeAnyInvoiceTemplateCode(GetTemplateCode(documentKey, fallback), fallback);
        }

        public static string GetEffectiveStandardInvoiceTemplateCode(string documentKey, string fallback = "A4")
        {
            return NormalizeStandardInvoiceTemplateCode(GetTemplateCode(documentKey, fallback), fallback);
        }

        /// <summary>
        /// Reads the shift reconciliation binding and collapses it to ahT() or ahU(). The fallback
        /// defaults to ahT() and fills in when the binding's template is blank.
        /// </summary>
        public static string GetEffectiveShiftReconciliation80TemplateCode(string fallback = null)
        {
            string rawFallback = fallback ?? UiStrings.ahT();
            return NormalizeShiftReconciliationTemplateCode(GetTemplateCode(UiStrings.BLG(), rawFallback), rawFallback);
        }

        /// <summary>
        /// Applies one template to the invoice-family bindings. A restaurant code sets the default
        /// restaurant template and updates the invoice binding, the counter binding and the
        /// restaurant binding for that canonical code. Other codes update the invoice binding, and
        /// also the counter binding unless ShouldKeepReceiptTemplate protects it. The list is saved
        /// without the cascade, so SyncLegacySettingsFromBindings then rewrites the legacy
        /// AppSettings2 values from the bindings.
        /// </summary>
        public static void SetUnifiedInvoiceTemplateCode(string templateCode)
        {
            string normalized = NormalizeAnyInvoiceTemplateCode(templateCode, UiStrings.OQ());
            List<MelroliaDocumentPrintBinding> bindings = LoadBindings();
            // Edits the list loaded above. A missing key is taken from GetBinding, which loads a
            // fresh copy of the store, and is appended to the list. The profile key is replaced
            // only when it is non-blank, so a blank resolution keeps the existing key.
            void UpsertBinding(string documentKey, string profileKey)
            {
                MelroliaDocumentPrintBinding binding = bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, documentKey, StringComparison.OrdinalIgnoreCase));
                if (binding == null)
                {
                    binding = GetBinding(documentKey);
                    bindings.Add(binding);
                }

                binding.TemplateCode = normalized;
                if (!string.IsNullOrWhiteSpace(profileKey))
                {
                    binding.ProfileKey = profileKey;
                }
            }

            if (IsRestaurantTemplateCode(normalized))
            {
                SetDefaultRestaurantTemplateCode(normalized);
                string profileKey = ResolveInvoiceProfileKeyFromTemplate(normalized);
                UpsertBinding(UiStrings.BLg(), profileKey);
                UpsertBinding(UiStrings.BLH(), profileKey);
                // Picks the restaurant binding for the canonical code: BkW() goes to BLh(), Bkw()
                // goes to BLI(), and BkU() or Bkv() go to BLi(). The BML() binding is not touched.
                if (string.Equals(normalized, UiStrings.BkW(), StringComparison.OrdinalIgnoreCase))
                {
                    UpsertBinding(UiStrings.BLh(), profileKey);
                }
                else if (string.Equals(normalized, UiStrings.Bkw(), StringComparison.OrdinalIgnoreCase))
                {
                    UpsertBinding(UiStrings.BLI(), profileKey);
                }
                else
                {
                    UpsertBinding(UiStrings.BLi(), profileKey);
                }

                AppSettings2.Default.InvoicePrintTemplate = normalized;
            }
            else
            {
                string profile = ResolveInvoiceProfileKeyFromTemplate(normalized);
                UpsertBinding(UiStrings.BLH(), profile);
                MelroliaDocumentPrintBinding posBinding = bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, UiStrings.BLg(), StringComparison.OrdinalIgnoreCase));
                // Example: the counter holds adC() and the new template is YU(). YU() sizes to
                // OQ() while adC() does not, so the counter binding and PosSelectedPrintTemplate
                // are left unchanged. When the list lacks a counter entry, the one from GetBinding
                // is tested instead.
                if (!ShouldKeepReceiptTemplate(posBinding != null ? posBinding.TemplateCode : GetBinding(UiStrings.BLg()).TemplateCode, normalized))
                {
                    UpsertBinding(UiStrings.BLg(), profile);
                    AppSettings2.Default.PosSelectedPrintTemplate = normalized;
                }

                AppSettings2.Default.InvoicePrintTemplate = normalized;
            }

            // The save starts with EnsureUnreadableBindingsConfirmed, which throws if the user
            // declines to replace unreadable stored bindings. In that case nothing is written,
            // although SetDefaultRestaurantTemplateCode and the AppSettings2 assignments above
            // have already run.
            SaveBindings(bindings, false);
        }

        /// <summary>
        /// Maps a template to a print profile key. BLe(), BLF(), BLd() and BLE() are checked on the
        /// raw code, because normalization would turn a code outside the restaurant and standard
        /// tables into the OQ() fallback. The remaining codes are checked after normalization.
        /// Example: adD() gives BLk(); adP() and adC() both give BLL(); an unmatched code gives
        /// Ng().
        /// </summary>
        public static string ResolveInvoiceProfileKeyFromTemplate(string templateCode)
        {
            if (string.Equals(templateCode, UiStrings.BLe(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLJ();
            }

            if (string.Equals(templateCode, UiStrings.BLF(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLj();
            }

            string normalizedTemplate = NormalizeAnyInvoiceTemplateCode(templateCode, UiStrings.OQ());
            if (string.Equals(templateCode, UiStrings.BLd(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(templateCode, UiStrings.BLE(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLE();
            }

            if (string.Equals(normalizedTemplate, UiStrings.ado(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.adc(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.@add(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLK();
            }

            if (string.Equals(normalizedTemplate, UiStrings.Oq(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.adD(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.ade(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLk();
            }

            if (string.Equals(normalizedTemplate, UiStrings.YU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.adE(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.Yt(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.BLC(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.Ng();
            }

            if (string.Equals(normalizedTemplate, UiStrings.adP(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLL();
            }

            if (string.Equals(normalizedTemplate, UiStrings.adp(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLl();
            }

            if (string.Equals(normalizedTemplate, UiStrings.adC(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.Bkz(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.BLa(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLL();
            }

            if (string.Equals(normalizedTemplate, UiStrings.Bkw(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLM();
            }

            if (string.Equals(normalizedTemplate, UiStrings.BkW(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLm();
            }

            if (string.Equals(normalizedTemplate, UiStrings.BkU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedTemplate, UiStrings.Bkv(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLN();
            }

            return UiStrings.Ng();
        }

        /// <summary>
        /// Reads a preference from the database setting when the database is applied. If the
        /// database is not applied or the value is blank, it reads the machine preference store,
        /// and failing that it returns the fallback. Values are trimmed, whitespace-only values
        /// count as absent, and every exception is swallowed so reads keep working when a store
        /// cannot be reached.
        /// </summary>
        private static string PersistedPrintPreference(string key, string fallback = null)
        {
            try
            {
                if (DatabaseAccess.IsDatabaseApplied)
                {
                    string dbValue = MelroliaSettingsService.GetString(key, null);
                    if (!string.IsNullOrWhiteSpace(dbValue))
                    {
                        return dbValue.Trim();
                    }
                }
            }
            catch
            {
                // DB may not be applied (login stage); fall through to the machine cache.
            }

            try
            {
                string pref = UserDocumentPrintPreferenceStore.Get(key, null);
                if (!string.IsNullOrWhiteSpace(pref))
                {
                    return pref.Trim();
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Writes the trimmed value to the machine store first. Then, when the database is applied,
        /// it writes the value to the settings table under the current user ID and the given
        /// category (BLn() when null). Reads prefer the database, so when the database write fails,
        /// any older database value goes on shadowing the new machine value.
        /// </summary>
        private static void PersistPrintPreference(string key, string value, string category)
        {
            string normalized = (value ?? string.Empty).Trim();
            try
            {
                UserDocumentPrintPreferenceStore.Set(key, normalized);
            }
            catch
            {
            }

            try
            {
                if (DatabaseAccess.IsDatabaseApplied)
                {
                    MelroliaSettingsService.Set(key, normalized, AppSettings2.Default.CurrentUserID, category ?? UiStrings.BLn());
                }
            }
            catch
            {
                // Machine preference already stored; DB fallback is best-effort.
            }
        }

        /// <summary>
        /// Resolution order: the stored BLO() preference, then the counter binding synced from
        /// InvoicePrintTemplate, then adC(). Each candidate is normalized with adC() as fallback.
        /// </summary>
        public static string GetPosGeneralTemplateCode()
        {
            string stored = PersistedPrintPreference(UiStrings.BLO(), null);
            if (!string.IsNullOrWhiteSpace(stored))
            {
                return NormalizeAnyInvoiceTemplateCode(stored, UiStrings.adC());
            }

            string seeded = ResolveSyncedCounterTemplateCode();
            if (!string.IsNullOrWhiteSpace(seeded))
            {
                return NormalizeAnyInvoiceTemplateCode(seeded, UiStrings.adC());
            }

            return UiStrings.adC();
        }

        /// <summary>
        /// Persists the choice, then saves the bindings twice. SetTemplateCode writes the counter
        /// template, and the reload that follows sets the counter's profile key from the same
        /// template and saves again. Each save raises the print and settings change events.
        /// </summary>
        public static void SetPosGeneralTemplateCode(string templateCode)
        {
            string normalized = NormalizeAnyInvoiceTemplateCode(templateCode, UiStrings.adC());
            PersistPrintPreference(UiStrings.BLO(), normalized, UiStrings.BLo());
            SetTemplateCode(UiStrings.BLg(), normalized);
            string profileKey = ResolveInvoiceProfileKeyFromTemplate(normalized);
            List<MelroliaDocumentPrintBinding> bindings = LoadBindings();
            MelroliaDocumentPrintBinding posBinding = bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, UiStrings.BLg(), StringComparison.OrdinalIgnoreCase));
            if (posBinding != null)
            {
                posBinding.TemplateCode = normalized;
                posBinding.ProfileKey = profileKey;
                SaveBindings(bindings, false);
            }

            AppSettings2.Default.PosSelectedPrintTemplate = normalized;
        }

        /// <summary>
        /// Returns the stored restaurant choice. It may be the BLp() sentinel, which
        /// GetDefaultRestaurantTemplateCode resolves to the POS template; otherwise it is a
        /// canonical restaurant code. The legacy BLQ() key is read from the machine store only when
        /// the BLP() preference is blank, and BkU() is the final default.
        /// </summary>
        public static string GetRawRestaurantTemplateChoice()
        {
            string stored = PersistedPrintPreference(UiStrings.BLP(), null);
            if (!string.IsNullOrWhiteSpace(stored))
            {
                if (string.Equals(stored, UiStrings.BLp(), StringComparison.OrdinalIgnoreCase))
                {
                    return UiStrings.BLp();
                }

                return NormalizeRestaurantTemplateCode(stored, UiStrings.BkU());
            }

            string legacy = UserDocumentPrintPreferenceStore.Get(UiStrings.BLQ(), string.Empty);
            if (!string.IsNullOrWhiteSpace(legacy))
            {
                return NormalizeRestaurantTemplateCode(legacy, UiStrings.BkU());
            }

            return UiStrings.BkU();
        }

        /// <summary>
        /// Resolves the sentinel to GetPosGeneralTemplateCode, so the result may be a
        /// non-restaurant template. Any other choice comes back as a canonical restaurant code.
        /// </summary>
        public static string GetDefaultRestaurantTemplateCode()
        {
            string choice = GetRawRestaurantTemplateChoice();
            if (string.Equals(choice, UiStrings.BLp(), StringComparison.OrdinalIgnoreCase))
            {
                return GetPosGeneralTemplateCode();
            }

            return NormalizeRestaurantTemplateCode(choice, UiStrings.BkU());
        }

        /// <summary>
        /// Writes the choice to the BLP() preference and mirrors it into the legacy BLQ() machine
        /// key, so both read paths in GetRawRestaurantTemplateChoice agree. The sentinel is stored
        /// as is; anything else is canonicalized, so unknown text is saved as BkU(). Each call
        /// raises the print-settings event.
        /// </summary>
        public static void SetDefaultRestaurantTemplateCode(string templateCode)
        {
            string requested = (templateCode ?? string.Empty).Trim();
            if (string.Equals(requested, UiStrings.BLp(), StringComparison.OrdinalIgnoreCase))
            {
                PersistPrintPreference(UiStrings.BLP(), UiStrings.BLp(), UiStrings.BLq());
                UserDocumentPrintPreferenceStore.Set(UiStrings.BLQ(), UiStrings.BLp());
                RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
                return;
            }

            string normalized = NormalizeRestaurantTemplateCode(requested, UiStrings.BkU());
            PersistPrintPreference(UiStrings.BLP(), normalized, UiStrings.BLq());
            UserDocumentPrintPreferenceStore.Set(UiStrings.BLQ(), normalized);
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>
        /// A two-valued setting: a case-insensitive match gives BLS(), and anything else gives
        /// BLr(). BLr() is also the result when nothing is stored.
        /// </summary>
        public static string GetRestaurantNormalModeBehavior()
        {
            string stored = PersistedPrintPreference(UiStrings.BLR(), UiStrings.BLr());
            if (!string.Equals(stored, UiStrings.BLS(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLr();
            }

            return UiStrings.BLS();
        }

        public static void SaveRestaurantNormalModeBehavior(string mode)
        {
            string normalized = string.Equals((mode ?? string.Empty).Trim(), UiStrings.BLS(), StringComparison.OrdinalIgnoreCase)
                ? UiStrings.BLS()
                : UiStrings.BLr();
            PersistPrintPreference(UiStrings.BLR(), normalized, UiStrings.BLs());
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>
        /// Returns one of four values. Stored text that matches none of BLU(), BLu() or BLV() gives
        /// BLt(), which is also the default.
        /// </summary>
        public static string GetRestaurantAutoCopyMode()
        {
            string stored = PersistedPrintPreference(UiStrings.BLT(), UiStrings.BLt());
            if (string.Equals(stored, UiStrings.BLU(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLU();
            }

            if (string.Equals(stored, UiStrings.BLu(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLu();
            }

            if (string.Equals(stored, UiStrings.BLV(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLV();
            }

            return UiStrings.BLt();
        }

        public static void SaveRestaurantAutoCopyMode(string mode)
        {
            string requested = (mode ?? string.Empty).Trim();
            string normalized = UiStrings.BLt();
            if (string.Equals(requested, UiStrings.BLU(), StringComparison.OrdinalIgnoreCase))
            {
                normalized = UiStrings.BLU();
            }
            else if (string.Equals(requested, UiStrings.BLu(), StringComparison.OrdinalIgnoreCase))
            {
                normalized = UiStrings.BLu();
            }
            else if (string.Equals(requested, UiStrings.BLV(), StringComparison.OrdinalIgnoreCase))
            {
                normalized = UiStrings.BLV();
            }

            PersistPrintPreference(UiStrings.BLT(), normalized, UiStrings.BLv());
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>
        /// Returns BLX(), BLx() or the default BLw(). GetFastFoodAutoOrderNoInNormalMode and
        /// IsEffectiveRestaurantSaleMode compare this result to BLw() with a case-sensitive !=.
        /// Each branch returns the UiStrings value itself, so the stored text's casing cannot
        /// affect that comparison.
        /// </summary>
        public static string GetCustomerSplitMode()
        {
            string stored = PersistedPrintPreference(UiStrings.BLW(), UiStrings.BLw());
            if (string.Equals(stored, UiStrings.BLX(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLX();
            }

            if (string.Equals(stored, UiStrings.BLx(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLx();
            }

            return UiStrings.BLw();
        }

        public static void SaveCustomerSplitMode(string mode)
        {
            string normalized = UiStrings.BLw();
            if (string.Equals((mode ?? string.Empty).Trim(), UiStrings.BLX(), StringComparison.OrdinalIgnoreCase))
            {
                normalized = UiStrings.BLX();
            }
            else if (string.Equals((mode ?? string.Empty).Trim(), UiStrings.BLx(), StringComparison.OrdinalIgnoreCase))
            {
                normalized = UiStrings.BLx();
            }

            PersistPrintPreference(UiStrings.BLW(), normalized, UiStrings.BLY());
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>
        /// A two-valued setting: a case-insensitive match gives BLz(), and anything else gives the
        /// default BLZ().
        /// </summary>
        public static string GetCustomerSplitGrouping()
        {
            string stored = PersistedPrintPreference(UiStrings.BLy(), UiStrings.BLZ());
            if (!string.Equals(stored, UiStrings.BLz(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BLZ();
            }

            return UiStrings.BLz();
        }

        public static void SaveCustomerSplitGrouping(string grouping)
        {
            string normalized = string.Equals((grouping ?? string.Empty).Trim(), UiStrings.BLz(), StringComparison.OrdinalIgnoreCase)
                ? UiStrings.BLz()
                : UiStrings.BLZ();
            PersistPrintPreference(UiStrings.BLy(), normalized, UiStrings.BlA());
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>
        /// Defaults to true. The default stored value is Ro(), and only a stored value equal,
        /// ignoring case, to RP() or Rp() gives false.
        /// </summary>
        public static bool GetCustomerSplitShowPrices()
        {
            string stored = (PersistedPrintPreference(UiStrings.Bla(), UiStrings.Ro()) ?? string.Empty).Trim();
            if (string.Equals(stored, UiStrings.RP(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return !string.Equals(stored, UiStrings.Rp(), StringComparison.OrdinalIgnoreCase);
        }

        public static void SaveCustomerSplitShowPrices(bool showPrices)
        {
            PersistPrintPreference(UiStrings.Bla(), showPrices ? UiStrings.Ro() : UiStrings.RP(), UiStrings.BlB());
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>
        /// An explicit stored value wins: it gives true when it equals Ro() exactly or BIx()
        /// ignoring case, and false for anything else. With nothing stored, the flag is derived:
        /// true when the split mode is not BLw() or the normal-mode behaviour is BLS(). Once
        /// SaveFastFoodAutoOrderNoInNormalMode has been called, the derivation no longer applies.
        /// </summary>
        public static bool GetFastFoodAutoOrderNoInNormalMode()
        {
            string stored = PersistedPrintPreference(UiStrings.Blb(), null);
            if (!string.IsNullOrWhiteSpace(stored))
            {
                return stored.Trim() == UiStrings.Ro()
                    || string.Equals(stored.Trim(), UiStrings.BIx(), StringComparison.OrdinalIgnoreCase);
            }

            return GetCustomerSplitMode() != UiStrings.BLw()
                || string.Equals(GetRestaurantNormalModeBehavior(), UiStrings.BLS(), StringComparison.OrdinalIgnoreCase);
        }

        public static void SaveFastFoodAutoOrderNoInNormalMode(bool enabled)
        {
            PersistPrintPreference(UiStrings.Blb(), enabled ? UiStrings.Ro() : UiStrings.RP(), UiStrings.BlC());
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>The "move the mouse to the print center" flag, kept where SettingsStore.IsPrimaryFlagEnabled reads it.</summary>
        public static void SaveCenterMousePos(bool enabled)
        {
            // Stored as Ro() or RP() like the other flags, under a category equal to this method's
            // name.
            PersistPrintPreference(UiStrings.HPN(), enabled ? UiStrings.Ro() : UiStrings.RP(), nameof(SaveCenterMousePos));
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>Prints the invoice together with its production order (the user's InvPrintChecked setting).</summary>
        public static void SaveCheckBoxInvWithPro(bool enabled)
        {
            // Written straight to the user settings and saved at once. A later cascading
            // SaveBindings overwrites InvPrintChecked from the Arabic or invoice binding's
            // PrintAfterSave.
            AppSettings2.Default.InvPrintChecked = enabled;
            AppSettings2.Default.Save();
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>Production orders print for all employees, not only the signed-in one.</summary>
        public static void SavePrintAllEmployees(bool enabled)
        {
            // Goes through DaqiqSettingsService rather than PersistPrintPreference, so no
            // machine-store copy is written.
            DaqiqSettingsService.SetValue(RalveDor.Models.PrintSessionContext.PrintAllEmployeesSettingKey, enabled);
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
        }

        /// <summary>
        /// Restaurant handling applies only while restaurant sale modes are visible. IDs 1, 2 and 3
        /// then qualify. ID 0 qualifies only with sector group aQY() visible and one of the three
        /// normal-mode conditions met. Any other ID, negatives included, does not qualify. Example:
        /// ID 0 with the sector visible, nothing stored, split mode BLw() and behaviour BLr() gives
        /// false.
        /// </summary>
        public static bool IsEffectiveRestaurantSaleMode(int saleModeId)
        {
            if (!MelroliaBusinessTypeService.IsRestaurantSaleModesVisible())
            {
                return false;
            }

            if (saleModeId == 1 || saleModeId == 2 || saleModeId == 3)
            {
                return true;
            }

            // The split-mode and behaviour terms repeat the derived rule in
            // GetFastFoodAutoOrderNoInNormalMode. They change the answer only when an explicit
            // stored value makes that flag false.
            return saleModeId == 0
                && MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.aQY())
                && (GetFastFoodAutoOrderNoInNormalMode()
                    || GetCustomerSplitMode() != UiStrings.BLw()
                    || string.Equals(GetRestaurantNormalModeBehavior(), UiStrings.BLS(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Chooses the template for a sale. In a restaurant sale mode, a candidate is kept when it
        /// sizes to OQ()/Oq() and the screen is not the POS screen, or when it is foreign; anything
        /// else becomes the default restaurant template. Outside restaurant modes, the POS screen
        /// keeps foreign or OQ()/Oq()-sized candidates and otherwise uses the POS general template.
        /// Other screens return the candidate unchanged.
        /// </summary>
        public static string ResolveTemplateForSaleMode(string candidateTemplateCode, int saleModeId, bool isPosScreen)
        {
            if (IsEffectiveRestaurantSaleMode(saleModeId))
            {
                // A blank candidate sizes to OQ(), so off the POS screen it is returned as it came
                // in, null included.
                if (!isPosScreen && IsA4SingleCode(ResolveReportSizeFromTemplate(candidateTemplateCode)))
                {
                    return candidateTemplateCode;
                }

                if (!string.IsNullOrWhiteSpace(candidateTemplateCode) && IsForeignInvoiceTemplateCode(candidateTemplateCode))
                {
                    return candidateTemplateCode;
                }

                return GetDefaultRestaurantTemplateCode();
            }

            if (isPosScreen)
            {
                if (!string.IsNullOrWhiteSpace(candidateTemplateCode)
                    && (IsForeignInvoiceTemplateCode(candidateTemplateCode) || IsA4SingleCode(ResolveReportSizeFromTemplate(candidateTemplateCode))))
                {
                    return candidateTemplateCode;
                }

                return GetPosGeneralTemplateCode();
            }

            return candidateTemplateCode;
        }

        /// <summary>
        /// Picks the receipt template for the POS. A machine paper mode of Oq(), BMR() or OQ()
        /// forces a fixed Arabic/foreign pair. BMr() forces the POS general or foreign 80 template
        /// unless it sizes to OQ()/Oq(). With no recognised mode, the counter template decides. An
        /// OQ()/Oq()-sized counter template is used, mapped to its foreign twin for foreign
        /// requests. An Arabic request keeps a restaurant counter template. Otherwise the effective
        /// Arabic or foreign template is used if it is not OQ()/Oq()-sized, else the desired
        /// fallback.
        /// </summary>
        public static string ResolvePosReceiptRequestedTemplateCode(string requestedTemplateCode)
        {
            string normalizedRequested = (requestedTemplateCode ?? string.Empty).Trim();
            // Blank requests count as Arabic here. The length check is needed because
            // IsForeignInvoiceTemplateCode would treat blank as foreign.
            bool requestedForeign = normalizedRequested.Length > 0 && IsForeignInvoiceTemplateCode(normalizedRequested);

            string machineMode = string.Empty;
            try
            {
                // A failure to read the terminal's paper mode is treated as no mode, which leads
                // to the counter-template path below.
                machineMode = RalveDor.AppForms.Invoice.PosTerminalService.GetCurrentMachinePaperMode();
            }
            catch
            {
                machineMode = string.Empty;
            }

            // Each fixed paper mode returns one member of its pair. For example, mode Oq() gives
            // ade() for a foreign request and adD() otherwise.
            if (string.Equals(machineMode, UiStrings.Oq(), StringComparison.OrdinalIgnoreCase))
            {
                return requestedForeign ? UiStrings.ade() : UiStrings.adD();
            }

            if (string.Equals(machineMode, UiStrings.BMR(), StringComparison.OrdinalIgnoreCase))
            {
                return requestedForeign ? UiStrings.@add() : UiStrings.adc();
            }

            if (string.Equals(machineMode, UiStrings.OQ(), StringComparison.OrdinalIgnoreCase))
            {
                return requestedForeign ? UiStrings.adE() : UiStrings.YU();
            }

            if (string.Equals(machineMode, UiStrings.BMr(), StringComparison.OrdinalIgnoreCase))
            {
                // Example: an Arabic request whose POS general template is YU() (sized OQ())
                // becomes adC(), and a foreign request whose foreign 80 template sizes to OQ()
                // becomes Bkz().
                string forcedStandard = requestedForeign
                    ? MelroliaInvoicePrintTemplateService.ResolveForeign80TemplateCode()
                    : GetPosGeneralTemplateCode();
                if (!IsA4SingleCode(ResolveReportSizeFromTemplate(forcedStandard)))
                {
                    return forcedStandard;
                }

                if (!requestedForeign)
                {
                    return UiStrings.adC();
                }

                return UiStrings.Bkz();
            }

            // Example with no machine mode: the counter template YU() sizes to OQ(), so an Arabic
            // request gets YU() and a foreign one gets adE() through
            // MapToForeignCounterTemplateCode.
            string counterTemplate = ResolveSyncedCounterTemplateCode();
            if (IsA4SingleCode(ResolveReportSizeFromTemplate(counterTemplate)))
            {
                return requestedForeign ? MapToForeignCounterTemplateCode(counterTemplate) : counterTemplate;
            }

            // An Arabic request keeps a restaurant counter template. A foreign request does not,
            // and falls through to the foreign template lookup.
            if (!requestedForeign && IsRestaurantTemplateCode(counterTemplate))
            {
                return counterTemplate;
            }

            string desiredFallback = requestedForeign
                ? MelroliaInvoicePrintTemplateService.ResolveForeign80TemplateCode()
                : UiStrings.adC();

            string candidate = requestedForeign
                ? GetEffectiveForeignInvoiceTemplateCode(desiredFallback)
                : GetEffectiveArabicInvoiceTemplateCode(UiStrings.adC());

            // An OQ()/Oq()-sized candidate is rejected here. In that case the desired fallback is
            // returned without a size check.
            if (!string.IsNullOrWhiteSpace(candidate)
                && !IsA4SingleCode(ResolveReportSizeFromTemplate(candidate)))
            {
                return candidate.Trim();
            }

            if (!string.IsNullOrWhiteSpace(desiredFallback))
            {
                return desiredFallback;
            }

            if (!requestedForeign)
            {
                return UiStrings.adC();
            }

            return UiStrings.Bkz();
        }

        /// <summary>
        /// Resolves the counter binding with InvoicePrintTemplate as fallback, or adp() when that
        /// is blank or AppSettings2.Default is null. The fallback applies only when the counter
        /// binding's template is blank.
        /// </summary>
        private static string ResolveSyncedCounterTemplateCode()
        {
            string current = string.IsNullOrWhiteSpace(AppSettings2.Default?.InvoicePrintTemplate)
                ? UiStrings.adp()
                : AppSettings2.Default.InvoicePrintTemplate.Trim();

            return GetEffectiveInvoiceTemplateCode(UiStrings.BLg(), current);
        }

        /// <summary>
        /// Maps an Arabic counter template to its foreign twin: adc() to add(), adD() to ade(), and
        /// YU(), Yt() and BLC() all to adE(). Unmatched codes come back trimmed and otherwise
        /// unchanged.
        /// </summary>
        private static string MapToForeignCounterTemplateCode(string template)
        {
            string normalized = (template ?? string.Empty).Trim();
            if (string.Equals(normalized, UiStrings.adc(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.@add();
            }

            if (string.Equals(normalized, UiStrings.YU(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.adE();
            }

            if (string.Equals(normalized, UiStrings.adD(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.ade();
            }

            if (string.Equals(normalized, UiStrings.Yt(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.adE();
            }

            if (string.Equals(normalized, UiStrings.BLC(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.adE();
            }

            return normalized;
        }

        /// <summary>
        /// Compares exactly, ignoring case but not whitespace. Every caller here passes the output
        /// of ResolveReportSizeFromTemplate.
        /// </summary>
        private static bool IsA4SingleCode(string code)
        {
            return string.Equals(code, UiStrings.OQ(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, UiStrings.Oq(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This public overload always cascades the invoice template across the invoice-family
        /// bindings. The setters in this class call the two-argument form with false.
        /// </summary>
        public static void SaveBindings(IEnumerable<MelroliaDocumentPrintBinding> bindings)
        {
            SaveBindings(bindings, true);
        }

        /// <summary>
        /// Set when the last LoadBindings could not parse the stored text. It is cleared by a
        /// readable load or by any completed save. Nearly every read goes through LoadBindings, so
        /// the flag reflects the most recent load.
        /// </summary>
        public static bool BindingsStoreUnreadable { get; private set; }

        /// <summary>
        /// A replaceable confirmation hook. Assigning null makes EnsureUnreadableBindingsConfirmed
        /// fall back to the built-in dialog.
        /// </summary>
        public static System.Func<bool> ConfirmReplaceUnreadableBindings { get; set; } = ConfirmReplaceUnreadableBindingsDefault;

        /// <summary>
        /// Records the failure on every call, so the next save asks for confirmation and can back
        /// up the text. Only the first failure is logged.
        /// </summary>
        private static void MarkBindingsUnreadable(Exception exception, string storedText)
        {
            BindingsStoreUnreadable = true;
            _unreadableBindingsText = storedText;
            if (_bindingsUnreadableLogged)
            {
                return;
            }

            _bindingsUnreadableLogged = true;
            MelroliaErrorHandling.TryLogException(
                exception,
                MelroliaErrorCategory.Printing,
                UiStrings.BlD(),
                null,
                UiStrings.Bld(),
                UiStrings.BlE(),
                UiStrings.Ble(),
                null,
                null,
                MelroliaErrorSeverity.Error);
        }

        // Runs before any save can overwrite the unreadable stored value.
        private static void EnsureUnreadableBindingsConfirmed()
        {
            // When the stored text is readable or absent, there is nothing to protect and the save
            // proceeds.
            if (!BindingsStoreUnreadable)
            {
                return;
            }

            // Declining throws a user-facing InvalidOperationException before SaveBindings changes
            // anything. The unreadable text stays in the store, and the caller receives the
            // exception.
            if (!(ConfirmReplaceUnreadableBindings ?? ConfirmReplaceUnreadableBindingsDefault)())
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.BlF() + Environment.NewLine + UiStrings.Blf()));
            }

            // Accepting copies the raw text to the BlG() key, using Set rather than the
            // SetMachineScoped call the bindings themselves use, before the save overwrites the
            // original.
            if (!string.IsNullOrWhiteSpace(_unreadableBindingsText))
            {
                UserDocumentPrintPreferenceStore.Set(UiStrings.BlG(), _unreadableBindingsText);
            }
        }

        /// <summary>
        /// The built-in confirmation dialog, shown without an owner window.
        /// </summary>
        private static bool ConfirmReplaceUnreadableBindingsDefault()
        {
            return RalveDor.AppForms.WpfNative.DaqiqDialogs.Confirm(
                null,
                UiStrings.Blg(),
                UiStrings.BlH() + Environment.NewLine + Environment.NewLine + UiStrings.Blh(),
                UiStrings.BlI(),
                UiStrings.aI(),
                false,
                false);
        }

        /// <summary>
        /// Loads and normalizes the whole store on every call, then returns the matching binding.
        /// The object belongs to that fresh list, so changing it persists nothing unless it is
        /// added to a list passed to SaveBindings, as SetTemplateCode and
        /// SetUnifiedInvoiceTemplateCode do.
        /// </summary>
        public static MelroliaDocumentPrintBinding GetBinding(string documentKey)
        {
            List<MelroliaDocumentPrintBinding> bindings = LoadBindings();
            MelroliaDocumentPrintBinding binding = bindings.FirstOrDefault(item => string.Equals(item.DocumentKey, documentKey, StringComparison.OrdinalIgnoreCase));
            if (binding != null)
            {
                return binding;
            }

            // A key outside the managed set is found in neither list and gets a synthetic binding:
            // OQ() template, BlJ() profile, logo shown, and the key itself as display name (Bli()
            // when the key is null).
            MelroliaDocumentPrintBinding fallback = BuildDefaultBindings().FirstOrDefault(item => string.Equals(item.DocumentKey, documentKey, StringComparison.OrdinalIgnoreCase));
            return fallback ?? new MelroliaDocumentPrintBinding
            {
                DocumentKey = documentKey ?? string.Empty,
                DisplayName = documentKey ?? UiStrings.Bli(),
                TemplateCode = UiStrings.OQ(),
                ProfileKey = UiStrings.BlJ(),
                PrintAfterSave = false,
                ShowLogo = true
            };
        }

        /// <summary>
        /// Returns the binding's template trimmed, or the fallback when that template is blank (an
        /// empty string when the fallback is null).
        /// </summary>
        public static string GetTemplateCode(string documentKey, string fallback)
        {
            MelroliaDocumentPrintBinding binding = GetBinding(documentKey);
            if (!string.IsNullOrWhiteSpace(binding.TemplateCode))
            {
                return binding.TemplateCode.Trim();
            }

            return fallback ?? string.Empty;
        }

        /// <summary>
        /// Blank input keeps the current template. The key must be in ManagedDocumentKeys; an
        /// unmanaged binding is appended here but dropped again by FilterManagedBindings during the
        /// save.
        /// </summary>
        public static void SetTemplateCode(string documentKey, string templateCode)
        {
            List<MelroliaDocumentPrintBinding> bindings = LoadBindings();
            MelroliaDocumentPrintBinding binding = bindings.FirstOrDefault(item => string.Equals(item.DocumentKey, documentKey, StringComparison.OrdinalIgnoreCase));
            if (binding == null)
            {
                binding = GetBinding(documentKey);
                bindings.Add(binding);
            }

            binding.TemplateCode = string.IsNullOrWhiteSpace(templateCode) ? binding.TemplateCode : templateCode.Trim();
            SaveBindings(bindings, false);
        }

        /// <summary>
        /// Guesses a profile from the report's CLR type name. Substrings are tested in a fixed
        /// order and the first hit wins, so a name containing both the Blj() and aKE() text gets
        /// BLl(). Null gives BlJ(), and no match gives Ng().
        /// </summary>
        public static string ResolveProfileKeyFromReport(XtraReport rpt)
        {
            if (rpt == null)
            {
                return UiStrings.BlJ();
            }

            string typeName = rpt.GetType().Name;
            if (typeName.IndexOf(UiStrings.Blj(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.BLl();
            }

            if (typeName.IndexOf(UiStrings.aKE(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.BLL();
            }

            if (typeName.IndexOf(UiStrings.Oq(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.BLk();
            }

            if (typeName.IndexOf(UiStrings.fG(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.BlK();
            }

            if (typeName.StartsWith(UiStrings.aiy(), StringComparison.OrdinalIgnoreCase)
                || typeName.StartsWith(UiStrings.Blk(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.BlL();
            }

            return UiStrings.Ng();
        }

        public static void ApplyReportPipeline(XtraReport rpt, string profileKey)
        {
            ApplyReportPipeline(rpt, profileKey, false);
        }

        /// <summary>
        /// Reshapes a report to its print profile. The report's paper and the profile key for that
        /// paper are resolved first. With preserveReportPaper, the profile is applied and then
        /// unit, paper, size, orientation, roll flag and margins are put back. Both paths then pin
        /// the printer and run the cost and branding guards.
        /// </summary>
        public static void ApplyReportPipeline(XtraReport rpt, string profileKey, bool preserveReportPaper)
        {
            if (rpt == null)
            {
                return;
            }

            MelroliaPrintPaper reportPaper = MelroliaPrintTargetResolver.ResolveReportPaper(rpt, profileKey);
            profileKey = MelroliaPrintTargetResolver.ResolveProfileKeyForPaper(reportPaper, profileKey);

            if (preserveReportPaper)
            {
                ReportUnit preservedUnit = rpt.ReportUnit;
                DevExpress.Drawing.Printing.DXPaperKind preservedKind = rpt.PaperKind;
                int preservedWidth = rpt.PageWidth;
                int preservedHeight = rpt.PageHeight;
                bool preservedLandscape = rpt.Landscape;
                bool preservedRoll = rpt.RollPaper;
                float preservedLeft = rpt.Margins.Left;
                float preservedRight = rpt.Margins.Right;
                float preservedTop = rpt.Margins.Top;
                float preservedBottom = rpt.Margins.Bottom;

                SettingsService.Printing.PrintProfiles.ApplyProfileToReport(rpt, profileKey);

                rpt.ReportUnit = preservedUnit;
                rpt.PaperKind = preservedKind;
                rpt.PageWidth = preservedWidth;
                rpt.PageHeight = preservedHeight;
                rpt.Landscape = preservedLandscape;
                rpt.RollPaper = preservedRoll;
                rpt.Margins = new DevExpress.Drawing.DXMargins(preservedLeft, preservedRight, preservedTop, preservedBottom);
                PinReportPrinter(rpt, reportPaper, profileKey);
                MelroliaReportCostGuard.Apply(rpt);
                MelroliaReportBrandingGuard.Apply(rpt, profileKey);
                return;
            }

            // A snapshot taken before the profile changes the layout, used by the two restore
            // branches below.
            bool wasRollReport = rpt.RollPaper;
            ReportUnit preReportUnit = rpt.ReportUnit;
            DevExpress.Drawing.Printing.DXPaperKind prePaperKind = rpt.PaperKind;
            int prePageWidth = rpt.PageWidth;
            int prePageHeight = rpt.PageHeight;
            bool preLandscape = rpt.Landscape;
            SettingsService.Printing.PrintProfiles.ApplyProfileToReport(rpt, profileKey);

            // A roll report stays a roll. Its unit, paper and size are restored, it is forced to
            // portrait, and its margins are fitted to the content instead of taken from the
            // profile.
            if (wasRollReport)
            {
                rpt.ReportUnit = preReportUnit;
                rpt.PaperKind = prePaperKind;
                rpt.PageWidth = prePageWidth;
                rpt.PageHeight = prePageHeight;
                rpt.Landscape = false;
                rpt.RollPaper = true;
                SettingsService.Printing.FitRollMarginsToContent(rpt);
            }
            else if (rpt.RollPaper
                     || (prePaperKind == DevExpress.Drawing.Printing.DXPaperKind.A5
                         && (rpt.PaperKind != DevExpress.Drawing.Printing.DXPaperKind.A5 || rpt.Landscape != preLandscape))
                     || (prePaperKind == DevExpress.Drawing.Printing.DXPaperKind.A4
                         && rpt.PaperKind != DevExpress.Drawing.Printing.DXPaperKind.A4))
            {
                // Reached when the profile made a non-roll report a roll, changed an A5 report's
                // paper or orientation, or moved an A4 report off A4. The original paper comes
                // back, with its size when it is Custom. An A4 original keeps the profile's
                // orientation; others keep their own. Example: an A4 portrait report whose profile
                // gives landscape A5 returns to A4 landscape.
                bool preservedLandscape = prePaperKind == DevExpress.Drawing.Printing.DXPaperKind.A4 && !rpt.RollPaper
                    ? rpt.Landscape
                    : preLandscape;

                rpt.ReportUnit = preReportUnit;
                rpt.RollPaper = false;
                rpt.PaperKind = prePaperKind;
                if (prePaperKind == DevExpress.Drawing.Printing.DXPaperKind.Custom)
                {
                    rpt.PageWidth = prePageWidth;
                    rpt.PageHeight = prePageHeight;
                }

                rpt.Landscape = preservedLandscape;

                // Margins come from the profile, or from the global settings when the profile is
                // missing. They are converted from millimetres using the scale of the restored
                // report unit.
                SettingsService.Printing.PrintConfig config = SettingsService.Printing.PrintProfiles.GetProfileOrGlobal(profileKey);
                float factor = SettingsService.Printing.GetUnitScale(rpt.ReportUnit);
                rpt.Margins = new DevExpress.Drawing.DXMargins(
                    config.MarginLeftMm * factor,
                    config.MarginRightMm * factor,
                    config.MarginTopMm * factor,
                    config.MarginBottomMm * factor);
            }

            // The printer is pinned using the paper resolved at the start, before any reshaping.
            PinReportPrinter(rpt, reportPaper, profileKey);
            MelroliaReportCostGuard.Apply(rpt);
            MelroliaReportBrandingGuard.Apply(rpt, profileKey);
        }

        // Pin the report's own printer to the effective target; a refused target clears it.
        private static void PinReportPrinter(XtraReport rpt, MelroliaPrintPaper paper, string profileKey)
        {
            MelroliaPrintTarget target = MelroliaPrintTargetResolver.Resolve(paper, profileKey);
            rpt.PrinterName = target.IsRefused ? string.Empty : (target.PrinterName ?? string.Empty);
        }

        public static bool PrintOrPreview(XtraReport rpt, string profileKey, bool? forcePreview = null)
        {
            return PrintOrPreview(rpt, profileKey, forcePreview, false);
        }

        /// <summary>
        /// Shows the print preview / prints a report. When <paramref name="preserveReportPaper"/>
        /// is true the report keeps its own template paper and margins instead of being re-shaped
        /// to the stored profile paper.
        /// </summary>
        public static bool PrintOrPreview(XtraReport rpt, string profileKey, bool? forcePreview, bool preserveReportPaper)
        {
            return PrintOrPreview(rpt, profileKey, new MelroliaPrintOverrides
            {
                ForcePreview = forcePreview,
                PreserveReportPaper = preserveReportPaper
            });
        }

        /// <summary>
        /// The main print entry. It checks the template permission, resolves the target, reshapes
        /// the report, then previews or prints. The override chooses preview when set; otherwise
        /// the target config's ShowPreview decides, and preview is off when there is no config.
        /// Returns false when the report is null, not permitted, or a direct print is refused or
        /// fails preflight; otherwise it returns true once the dialog closes or the print is sent.
        /// </summary>
        public static bool PrintOrPreview(XtraReport rpt, string profileKey, MelroliaPrintOverrides overrides)
        {
            if (rpt == null)
            {
                return false;
            }

            if (!MelroliaReportTemplatePermission.EnsureAllowed(rpt))
            {
                return false;
            }

            MelroliaReportDisplayNames.EnsureArabic(rpt);

            MelroliaPrintTarget target = MelroliaPrintTargetResolver.Resolve(rpt, profileKey, overrides);
            bool preserveReportPaper = overrides != null && overrides.PreserveReportPaper;

            // The pipeline uses the target's profile key, which may differ from the one passed in.
            // The receipt paper guard then overrides the layout of known 80 report types unless
            // the report paper is preserved.
            ApplyReportPipeline(rpt, target.ProfileKey, preserveReportPaper);
            if (!preserveReportPaper)
            {
                A80ReceiptPaperGuard(rpt);
            }

            SettingsService.Printing.PrintConfig config = target.Config;
            // Overrides the name PinReportPrinter set, refused targets included. For a refused
            // target, the preview branch clears it again.
            rpt.PrinterName = target.PrinterName ?? string.Empty;

            bool showPreview;
            if (overrides?.ForcePreview != null)
            {
                showPreview = overrides.ForcePreview.Value;
            }
            else
            {
                showPreview = config != null && config.ShowPreview;
            }

            bool skipConfiguredPrinter = false;
            bool printerRefused = false;
            if (showPreview)
            {
                if (target.IsRefused)
                {
                    // An explicitly chosen printer that cannot be picked is refused, not replaced:
                    // the report printer is cleared.
                    rpt.PrinterName = string.Empty;
                    skipConfiguredPrinter = true;
                    printerRefused = true;
                }
                else if (!IsPrinterAvailable(rpt.PrinterName))
                {
                    // In preview, an unknown printer is cleared so the preview still opens, and
                    // the configured name is not forced at print time. Printing from the preview
                    // stays possible.
                    rpt.PrinterName = string.Empty;
                    skipConfiguredPrinter = true;
                }
            }
            else if (!CanPrintToTarget(target))
            {
                // Direct printing stops here, before any printing tool is created, when the target
                // is refused or its printer fails preflight. The user has already been shown a
                // message.
                return false;
            }

            // The tool is disposed when the block ends, after the preview dialog closes or after
            // Print returns.
            using (ReportPrintTool tool = new ReportPrintTool(rpt, false))
            {
                SignatureOverflowPageCleaner.PrepareIfNeeded(rpt);

                // The handlers are attached before the preview opens, so copies and printer are
                // applied even when the user prints from the preview.
                AttachPrintSettings(tool.PrintingSystem, target, overrides, skipConfiguredPrinter);
                if (printerRefused)
                {
                    // A refused target hides direct printing in the preview.
                    tool.PrintingSystem.SetCommandVisibility(PrintingSystemCommand.PrintDirect, CommandVisibility.None);
                }

                if (showPreview)
                {
                    tool.ShowRibbonPreviewDialog();
                    return true;
                }

                tool.Print();
            }

            return true;
        }

        /// <summary>
        /// Blank names count as available, since no explicit printer is requested. A Win32Exception
        /// while probing is logged as a warning and also counts as available; other exceptions
        /// reach the caller.
        /// </summary>
        private static bool IsPrinterAvailable(string printerName)
        {
            string normalizedName = (printerName ?? string.Empty).Trim();
            if (normalizedName.Length == 0)
            {
                return true;
            }

            try
            {
                PrinterSettings printerSettings = new PrinterSettings { PrinterName = normalizedName };
                return printerSettings.IsValid;
            }
            catch (Win32Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing,
                    UiStrings.Bll(), null, UiStrings.Bld(), UiStrings.BlM(),
                    null, null, null, MelroliaErrorSeverity.Warning);
                return true;
            }
        }

        // Last-mile printer check before a direct print; a missing printer is reported to the user.
        private static bool PreflightPrinter(MelroliaPrintTarget target)
        {
            // Returns true when a named printer is valid, or when no name is given and at least
            // one printer is installed. An invalid name gets a message tailored to the printer
            // source; the generic message gains an extra note when the profile store is
            // unreadable. Any exception is logged, and printing is allowed to proceed.
            string profileKey = target == null ? null : target.ProfileKey;
            try
            {
                string printerName = (target == null ? null : target.PrinterName) ?? string.Empty;
                printerName = printerName.Trim();
                if (printerName.Length == 0)
                {
                    if (PrinterSettings.InstalledPrinters == null || PrinterSettings.InstalledPrinters.Count == 0)
                    {
                        A80NoPrinterMessage(
                            UiStrings.Blm() + DescribeProfile(profileKey) + UiStrings.Mu(),
                            UiStrings.BlN() + DescribeProfile(profileKey) + UiStrings.Bln());
                        return false;
                    }

                    return true;
                }

                PrinterSettings configured = new PrinterSettings { PrinterName = printerName };
                if (configured.IsValid)
                {
                    return true;
                }

                string unreadableSuffix = SettingsService.Printing.PrintProfiles.StoreUnreadable
                    ? Environment.NewLine + UiStrings.BlO()
                    : string.Empty;
                if (target != null && target.PrinterSource == MelroliaPrinterSource.DeviceReceiptPrinter)
                {
                    A80NoPrinterMessage(
                        UiStrings.Blo() + printerName + UiStrings.BlP() + DescribeProfile(profileKey) + UiStrings.Mu(),
                        UiStrings.Blp());
                    return false;
                }

                A80NoPrinterMessage(
                    UiStrings.BlQ() + printerName + UiStrings.Blq() + DescribeProfile(profileKey) + UiStrings.BlR(),
                    UiStrings.Blr() + DescribeProfile(profileKey) + UiStrings.BlS() + unreadableSuffix);
                return false;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing,
                    UiStrings.Bls(), null, UiStrings.Bld(), UiStrings.BlT(),
                    null, null, null, MelroliaErrorSeverity.Warning);
                return true;
            }
        }

        // Enforcement boundary shared by the print entries: the request is honored only as the effective printer.
        internal static bool CanPrintToTarget(MelroliaPrintTarget target)
        {
            // A refused target shows its own reason and action text and stops here. Any other
            // target goes through the preflight check.
            if (target != null && target.IsRefused)
            {
                A80NoPrinterMessage(target.RefusalReason, target.RefusalAction);
                return false;
            }

            return PreflightPrinter(target);
        }

        private static string DescribeProfile(string profileKey)
        {
            return ProfileDisplayName(profileKey);
        }

        /// <summary>
        /// The human-readable document type of a profile. An unknown profile still gets a generic name.
        /// </summary>
        public static string ProfileDisplayName(string profileKey)
        {
            // Exact matches are tested first. A key that differs only in case falls through to the
            // list below and recurses with the listed spelling, which then hits an exact branch,
            // so the recursion ends after one step. Blank keys give eb(), and unknown keys give
            // BMc().
            string normalized = (profileKey ?? string.Empty).Trim();
            if (normalized.Length == 0) return UiStrings.eb();
            if (normalized == UiStrings.BlJ()) return UiStrings.BlV();
            if (normalized == UiStrings.BlL()) return UiStrings.Blv();
            if (normalized == UiStrings.Blt()) return UiStrings.fi();
            if (normalized == UiStrings.BlU()) return UiStrings.BlW();
            if (normalized == UiStrings.BlK()) return UiStrings.Blw();
            if (normalized == UiStrings.Ng()) return UiStrings.BlX();
            if (normalized == UiStrings.BLK()) return UiStrings.Blx();
            if (normalized == UiStrings.BLk()) return UiStrings.BlY();
            if (normalized == UiStrings.BLL()) return UiStrings.Bly();
            if (normalized == UiStrings.BLl()) return UiStrings.BlZ();
            if (normalized == UiStrings.BLE()) return UiStrings.apK();
            if (normalized == UiStrings.BLN()) return UiStrings.Blz();
            if (normalized == UiStrings.BLm()) return UiStrings.BMA();
            if (normalized == UiStrings.BLM()) return UiStrings.BMa();
            if (normalized == UiStrings.BLJ()) return UiStrings.BMB();
            if (normalized == UiStrings.BLj()) return UiStrings.BMb();
            if (normalized == UiStrings.Blu()) return UiStrings.BMC();
            String[] knownProfileKeys = new[]
            {
                UiStrings.BlJ(),
                UiStrings.BlL(),
                UiStrings.Blt(),
                UiStrings.BlU(),
                UiStrings.BlK(),
                UiStrings.Ng(),
                UiStrings.BLK(),
                UiStrings.BLk(),
                UiStrings.BLL(),
                UiStrings.BLl(),
                UiStrings.BLE(),
                UiStrings.BLN(),
                UiStrings.BLm(),
                UiStrings.BLM(),
                UiStrings.BLJ(),
                UiStrings.BLj(),
                UiStrings.Blu()
            };
            foreach (string known in knownProfileKeys)
            {
                if (string.Equals(known, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return ProfileDisplayName(known);
                }
            }

            return UiStrings.BMc();
        }

        /// <summary>
        /// Presents printer-problem messages. Defaults to a message box when no presenter is installed.
        /// </summary>
        public static Action<string, string> PrinterProblemPresenter { get; set; }

        /// <summary>
        /// An installed presenter takes over. Otherwise a right-to-left warning box shows the two
        /// texts separated by a blank line. A failure to show the box is only traced, so the caller
        /// still goes on to return false.
        /// </summary>
        private static void A80NoPrinterMessage(string arabic, string english)
        {
            Action<string, string> presenter = PrinterProblemPresenter;
            if (presenter != null)
            {
                presenter(arabic, english);
                return;
            }

            try
            {
                MessageBox.Show(
                    arabic + Environment.NewLine + Environment.NewLine + english,
                    UiStrings.BMD(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(UiStrings.BMd() + ex.Message);
            }
        }

        /// <summary>
        /// Forces roll paper for three groups of report types, chosen by the CLR type name and
        /// tested in order. An exact BkU() type gets a width of 302 hundredths of an inch (about
        /// 76.7 mm) and 8/8/8/12 margins. Types starting with ahX() get 790 tenths of a millimetre
        /// (79 mm). Exact shift codes get 800 (80 mm). Other reports are left as they are.
        /// </summary>
        private static void A80ReceiptPaperGuard(XtraReport rpt)
        {
            if (rpt == null)
            {
                return;
            }

            string type = rpt.GetType().Name ?? string.Empty;
            if (string.Equals(type, UiStrings.BkU(), StringComparison.OrdinalIgnoreCase))
            {
                rpt.ReportUnit = ReportUnit.HundredthsOfAnInch;
                rpt.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                rpt.RollPaper = true;
                rpt.Landscape = false;
                rpt.PageWidth = 302;
                // Heights of 1200 or more are kept, so 1100 becomes 3000 while 1500 stays 1500.
                if (rpt.PageHeight < 1200)
                {
                    rpt.PageHeight = 3000;
                }

                rpt.Margins = new System.Drawing.Printing.Margins(8, 8, 8, 12);
                rpt.ShowPrintMarginsWarning = false;
                return;
            }

            bool isModern80 =
                type.StartsWith(UiStrings.ahX(), StringComparison.OrdinalIgnoreCase);

            bool isA80InvoiceTemplate = string.Equals(type, UiStrings.ahT(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, UiStrings.ahU(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, UiStrings.BLf(), StringComparison.OrdinalIgnoreCase);

            if (isModern80)
            {
                rpt.ReportUnit = ReportUnit.TenthsOfAMillimeter;
                rpt.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                rpt.RollPaper = true;
                rpt.Landscape = false;
                rpt.PageWidth = 790;
                // Here the height is only raised to the 1422 minimum: 1000 becomes 1422, and 2000
                // stays 2000.
                if (rpt.PageHeight < 1422)
                {
                    rpt.PageHeight = 1422;
                }

                rpt.Margins = new System.Drawing.Printing.Margins(34, 13, 12, 238);
                rpt.ShowPrintMarginsWarning = false;
                return;
            }

            if (!isA80InvoiceTemplate)
            {
                return;
            }

            rpt.ReportUnit = ReportUnit.TenthsOfAMillimeter;
            rpt.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            rpt.RollPaper = true;
            rpt.Landscape = false;
            rpt.PageWidth = 800;
            // A height below 3000 becomes 3000; taller reports keep their own height.
            if (rpt.PageHeight < 3000)
            {
                rpt.PageHeight = 3000;
            }

            rpt.Margins = new System.Drawing.Printing.Margins(20, 20, 10, 10);
            rpt.ShowPrintMarginsWarning = false;
        }

        /// <summary>
        /// A lighter entry for a printing system that is already built. It runs no permission
        /// check, no report pipeline and no receipt guard. The paper is taken as A5 when the page
        /// settings say A5 and as roll otherwise, and is used only to pick the target. Direct
        /// printing must still pass CanPrintToTarget. A refused target can still be previewed, with
        /// direct print hidden and the configured printer skipped.
        /// </summary>
        public static void PrintOrPreview(PrintingSystemBase printingSystem, string profileKey, bool? forcePreview = null)
        {
            if (printingSystem == null)
            {
                return;
            }

            MelroliaPrintTarget target = MelroliaPrintTargetResolver.Resolve(
                printingSystem.PageSettings != null && printingSystem.PageSettings.PaperKind == DevExpress.Drawing.Printing.DXPaperKind.A5
                    ? MelroliaPrintPaper.A5
                    : MelroliaPrintPaper.Roll,
                profileKey);

            SettingsService.Printing.PrintConfig config = target.Config;
            bool showPreview = forcePreview ?? (config != null && config.ShowPreview);
            if (!showPreview && !CanPrintToTarget(target))
            {
                return;
            }

            using (PrintTool tool = new PrintTool(printingSystem))
            {
                AttachPrintSettings(tool.PrintingSystem, target, null, target.IsRefused);
                if (target.IsRefused)
                {
                    tool.PrintingSystem.SetCommandVisibility(PrintingSystemCommand.PrintDirect, CommandVisibility.None);
                }

                if (showPreview)
                {
                    tool.ShowRibbonPreviewDialog();
                }
                else
                {
                    tool.Print();
                }
            }
        }

        public static void ExportReportToPdf(XtraReport rpt, string profileKey, string filePath)
        {
            ExportReportToPdf(rpt, profileKey, filePath, false);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null report or a blank path. Unlike
        /// PrepareReportForPdfExport, it applies the pipeline with the given profile key rather
        /// than a resolved target's key and skips the receipt paper guard. Display names are fixed
        /// after the reshaping.
        /// </summary>
        public static void ExportReportToPdf(XtraReport rpt, string profileKey, string filePath, bool preserveReportPaper)
        {
            if (rpt == null)
            {
                throw new ArgumentNullException(UiStrings.BME());
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(UiStrings.BMe());
            }

            ApplyReportPipeline(rpt, profileKey, preserveReportPaper);
            MelroliaReportDisplayNames.EnsureArabic(rpt);
            SignatureOverflowPageCleaner.PrepareIfNeeded(rpt);
            rpt.ExportToPdf(filePath);
        }

        /// <summary>
        /// Runs the cost, branding and signature-overflow guards without touching paper, margins or
        /// printer.
        /// </summary>
        public static void ApplyOutputGuards(XtraReport rpt, string profileKey)
        {
            if (rpt == null)
            {
                return;
            }

            MelroliaReportCostGuard.Apply(rpt);
            MelroliaReportBrandingGuard.Apply(rpt, profileKey);
            SignatureOverflowPageCleaner.PrepareIfNeeded(rpt);
        }

        /// <summary>
        /// Performs the same preparation as PrintOrPreview, without the permission check, printer
        /// handling or output. Display names are fixed before the target is resolved, in the same
        /// order PrintOrPreview uses.
        /// </summary>
        public static void PrepareReportForPdfExport(XtraReport rpt, string profileKey, bool preserveReportPaper = false)
        {
            if (rpt == null)
            {
                return;
            }

            MelroliaReportDisplayNames.EnsureArabic(rpt);

            MelroliaPrintTarget target = MelroliaPrintTargetResolver.Resolve(rpt, profileKey, null);
            ApplyReportPipeline(rpt, target.ProfileKey, preserveReportPaper);
            if (!preserveReportPaper)
            {
                A80ReceiptPaperGuard(rpt);
            }

            SignatureOverflowPageCleaner.PrepareIfNeeded(rpt);
        }

        /// <summary>
        /// Enforces the per-user <c>Can_Export</c> permission before output is exported. When
        /// <paramref name="permissionKey"/> is omitted the owner form's type name is used. Returns
        /// false (and warns) when the user lacks export privilege; otherwise returns true.
        /// </summary>
        public static bool EnsureCanExport(IWin32Window owner, string permissionKey = null)
        {
            // With no explicit key, the owner's form type name is used; a child control is walked
            // up to its form with FindForm.
            string key = permissionKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                Control ownerControl = owner as Control;
                Form ownerForm = ownerControl == null ? null : (ownerControl as Form ?? ownerControl.FindForm());
                key = ownerForm?.GetType().Name;
            }

            // Starts denied, so a missing key, a missing permission record or a false CanExport
            // all show the warning and return false.
            bool allowed = false;
            if (!string.IsNullOrWhiteSpace(key))
            {
                try
                {
                    RalveDor.Permission.PermissionRecord record = RalveDor.Permission.PermissionService.For(key.Trim());
                    allowed = record != null && record.CanExport;
                }
                catch (Exception ex)
                {
                    // Fail closed and surface the error through the app's centralized channel.
                    Control exportOwnerControl = owner as Control;
                    Form exportOwnerForm = exportOwnerControl == null ? null : (exportOwnerControl as Form ?? exportOwnerControl.FindForm());
                    MelroliaErrorHandling.ShowErrorAlert(ex,
                        UiStrings.BMF(),
                        exportOwnerForm,
                        MelroliaErrorCategory.Printing,
                        UiStrings.BMf());

                    return false;
                }
            }

            if (!allowed)
            {
                MessageBox.Show(
                    owner,
                    UiStrings.BMG(),
                    UiStrings.GW(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            return allowed;
        }

        /// <summary>
        /// Exports a printing system's generated pages to a file; the output format is chosen by the
        /// destination extension.
        /// </summary>
        public static void ExportPrintingSystem(PrintingSystemBase printingSystem, string filePath)
        {
            // Supports two extensions, compared after trimming and lowercasing. Any other
            // extension, including none, throws NotSupportedException with the extension appended
            // to the message.
            if (printingSystem == null)
            {
                throw new ArgumentNullException(UiStrings.BMg());
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(UiStrings.BMe());
            }

            string extension = System.IO.Path.GetExtension(filePath)?.Trim().ToLowerInvariant();
            if (extension == UiStrings.BMH())
            {
                printingSystem.ExportToPdf(filePath);
            }
            else if (extension == UiStrings.BMh())
            {
                printingSystem.ExportToXlsx(filePath);
            }
            else
            {
                throw new NotSupportedException(UiStrings.BMI() + extension);
            }
        }

        /// <summary>
        /// Exports a <see cref="GridControl"/> to a file, choosing the format by the destination extension.
        /// </summary>
        public static void ExportGridControl(GridControl grid, string filePath)
        {
            // The same dispatch as ExportPrintingSystem plus a third extension, which is written
            // as CSV through CreateCsvOptions. Unsupported extensions throw NotSupportedException.
            if (grid == null)
            {
                throw new ArgumentNullException(UiStrings.Ht());
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(UiStrings.BMe());
            }

            string extension = System.IO.Path.GetExtension(filePath)?.Trim().ToLowerInvariant();
            if (extension == UiStrings.BMh())
            {
                grid.ExportToXlsx(filePath);
            }
            else if (extension == UiStrings.BMH())
            {
                grid.ExportToPdf(filePath);
            }
            else if (extension == UiStrings.BMi())
            {
                grid.ExportToCsv(filePath, CreateCsvOptions());
            }
            else
            {
                throw new NotSupportedException(UiStrings.BMI() + extension);
            }
        }

        /// <summary>
        /// Exports a <see cref="GridView"/> to a file, choosing the format by the destination extension.
        /// </summary>
        public static void ExportGridView(GridView view, string filePath)
        {
            // The GridView counterpart of ExportGridControl, with the same three extensions and
            // the same CSV options.
            if (view == null)
            {
                throw new ArgumentNullException(UiStrings.HU());
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(UiStrings.BMe());
            }

            string extension = System.IO.Path.GetExtension(filePath)?.Trim().ToLowerInvariant();
            if (extension == UiStrings.BMh())
            {
                view.ExportToXlsx(filePath);
            }
            else if (extension == UiStrings.BMH())
            {
                view.ExportToPdf(filePath);
            }
            else if (extension == UiStrings.BMi())
            {
                view.ExportToCsv(filePath, CreateCsvOptions());
            }
            else
            {
                throw new NotSupportedException(UiStrings.BMI() + extension);
            }
        }

        /// <summary>
        /// Creates new options for each export. UTF8Encoding(true) supplies a byte order mark, and
        /// WritePreamble writes it at the start of the file.
        /// </summary>
        private static CsvExportOptionsEx CreateCsvOptions()
        {
            return new CsvExportOptionsEx
            {
                Encoding = new UTF8Encoding(true),
                WritePreamble = true
            };
        }

        // Forward the effective printer/copies onto the PrintDocument when printing starts.
        private static void AttachPrintSettings(PrintingSystemBase printingSystem, MelroliaPrintTarget target, MelroliaPrintOverrides overrides, bool skipConfiguredPrinter)
        {
            if (printingSystem == null)
            {
                return;
            }

            // StartPrint fires when printing begins, including printing from the preview dialog.
            // It copies the target's printer and copy count onto the PrintDocument.
            printingSystem.StartPrint += (_, e) => ConfigurePrinterSettings(e.PrintDocument.PrinterSettings, target, overrides, skipConfiguredPrinter);

            // The OnPrinted callback runs after printing ends. Its exceptions are logged, not
            // rethrown, so a failing callback does not break the print run.
            var onPrinted = overrides?.OnPrinted;
            if (onPrinted != null)
            {
                printingSystem.EndPrint += (_, __) =>
                {
                    try
                    {
                        onPrinted();
                    }
                    catch (Exception ex)
                    {
                        MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing,
                            UiStrings.LrV(), null, UiStrings.Bld(), UiStrings.Lrv(),
                            null, null, null, MelroliaErrorSeverity.Error);
                    }
                };
            }
        }

        /// <summary>
        /// Returns early when there are no settings, or when both the target and the overrides are
        /// missing (a null target also means no config). Copies come from the override, at least 1,
        /// else from the config, at least 1: an override of 0 becomes 1, and a config value of 3
        /// stays 3. The printer name is set only when the configured printer is not skipped and the
        /// target names one; otherwise the document keeps its current printer.
        /// </summary>
        private static void ConfigurePrinterSettings(PrinterSettings settings, MelroliaPrintTarget target, MelroliaPrintOverrides overrides, bool skipConfiguredPrinter)
        {
            var config = target?.Config;
            if (settings == null || config == null && overrides == null && target == null)
            {
                return;
            }

            if (overrides != null && overrides.Copies.HasValue)
            {
                settings.Copies = Math.Max((short)1, overrides.Copies.Value);
            }
            else if (config != null)
            {
                settings.Copies = (short)Math.Max(1, config.Copies);
            }

            if (skipConfiguredPrinter || target == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(target.PrinterName))
            {
                settings.PrinterName = target.PrinterName.Trim();
            }
        }

        /// <summary>
        /// Builds thirteen fresh default bindings on each call. The invoice and counter entries
        /// follow the legacy AppSettings2 templates. The counter uses InvoicePrintTemplate when
        /// PosSelectedPrintTemplate is blank, and normalizes with adp() as fallback when that is
        /// blank too. The other entries have fixed templates and profiles. Callers may change the
        /// returned objects without affecting later calls.
        /// </summary>
        public static List<MelroliaDocumentPrintBinding> BuildDefaultBindings()
        {
            string invoiceTemplate = AppSettings2.Default.InvoicePrintTemplate;
            string counterTemplate = string.IsNullOrWhiteSpace(AppSettings2.Default.PosSelectedPrintTemplate)
                ? AppSettings2.Default.InvoicePrintTemplate
                : AppSettings2.Default.PosSelectedPrintTemplate;

            return new List<MelroliaDocumentPrintBinding>
            {
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BLH(),
                    DisplayName = UiStrings.BMJ(),
                    TemplateCode = NormalizeAnyInvoiceTemplateCode(invoiceTemplate, UiStrings.OQ()),
                    ProfileKey = ResolveInvoiceProfileKeyFromTemplate(invoiceTemplate),
                    PrintAfterSave = AppSettings2.Default.InvPrintChecked
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BLg(),
                    DisplayName = UiStrings.BMj(),
                    TemplateCode = NormalizeAnyInvoiceTemplateCode(counterTemplate, string.IsNullOrWhiteSpace(invoiceTemplate) ? UiStrings.adp() : invoiceTemplate),
                    ProfileKey = ResolveInvoiceProfileKeyFromTemplate(counterTemplate),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BLc(),
                    DisplayName = UiStrings.BMK(),
                    TemplateCode = UiStrings.YU(),
                    ProfileKey = UiStrings.Ng(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BLD(),
                    DisplayName = UiStrings.BMk(),
                    TemplateCode = UiStrings.adE(),
                    ProfileKey = UiStrings.Ng(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BML(),
                    DisplayName = UiStrings.BMl(),
                    TemplateCode = UiStrings.BkU(),
                    ProfileKey = UiStrings.BLN(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BLh(),
                    DisplayName = UiStrings.BMM(),
                    TemplateCode = UiStrings.BkW(),
                    ProfileKey = UiStrings.BLm(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BLI(),
                    DisplayName = UiStrings.BMm(),
                    TemplateCode = UiStrings.Bkw(),
                    ProfileKey = UiStrings.BLM(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BLi(),
                    DisplayName = UiStrings.BMN(),
                    TemplateCode = UiStrings.BkU(),
                    ProfileKey = UiStrings.BLN(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BLG(),
                    DisplayName = UiStrings.BMn(),
                    TemplateCode = UiStrings.ahT(),
                    ProfileKey = UiStrings.Blu(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BMO(),
                    DisplayName = UiStrings.BMo(),
                    TemplateCode = UiStrings.BLe(),
                    ProfileKey = UiStrings.BLJ(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BMP(),
                    DisplayName = UiStrings.BMp(),
                    TemplateCode = UiStrings.BLF(),
                    ProfileKey = UiStrings.BLj(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BLE(),
                    DisplayName = UiStrings.apK(),
                    TemplateCode = UiStrings.BLd(),
                    ProfileKey = UiStrings.BLE(),
                    PrintAfterSave = false
                },
                new MelroliaDocumentPrintBinding
                {
                    DocumentKey = UiStrings.BMQ(),
                    DisplayName = UiStrings.fI(),
                    TemplateCode = UiStrings.BMq(),
                    ProfileKey = UiStrings.BlK(),
                    PrintAfterSave = false
                }
            };
        }

        /// <summary>
        /// Appends missing defaults at the end of the list and fills blank DisplayName,
        /// TemplateCode and ProfileKey values. Non-blank values and PrintAfterSave are never
        /// overwritten.
        /// </summary>
        private static void MergeDefaultBindings(List<MelroliaDocumentPrintBinding> bindings)
        {
            foreach (MelroliaDocumentPrintBinding def in BuildDefaultBindings())
            {
                MelroliaDocumentPrintBinding existing = bindings.FirstOrDefault(item => string.Equals(item.DocumentKey, def.DocumentKey, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    bindings.Add(def);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(existing.DisplayName))
                {
                    existing.DisplayName = def.DisplayName;
                }

                if (string.IsNullOrWhiteSpace(existing.TemplateCode))
                {
                    existing.TemplateCode = def.TemplateCode;
                }

                if (string.IsNullOrWhiteSpace(existing.ProfileKey))
                {
                    existing.ProfileKey = def.ProfileKey;
                }
            }
        }

        /// <summary>
        /// Copies the normalized invoice and counter templates back into AppSettings2; the counter
        /// uses the invoice template just written as its fallback. A restaurant code in either one
        /// then becomes the default restaurant template, which persists a preference and raises the
        /// print-settings event in the middle of the save.
        /// </summary>
        private static void SyncLegacySettingsFromBindings(List<MelroliaDocumentPrintBinding> bindings)
        {
            MelroliaDocumentPrintBinding invoiceBinding = bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, UiStrings.BLH(), StringComparison.OrdinalIgnoreCase));
            MelroliaDocumentPrintBinding counterBinding = bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, UiStrings.BLg(), StringComparison.OrdinalIgnoreCase));
            if (invoiceBinding != null && !string.IsNullOrWhiteSpace(invoiceBinding.TemplateCode))
            {
                AppSettings2.Default.InvoicePrintTemplate = NormalizeAnyInvoiceTemplateCode(invoiceBinding.TemplateCode, UiStrings.OQ());
            }

            if (counterBinding != null && !string.IsNullOrWhiteSpace(counterBinding.TemplateCode))
            {
                AppSettings2.Default.PosSelectedPrintTemplate = NormalizeAnyInvoiceTemplateCode(counterBinding.TemplateCode, AppSettings2.Default.InvoicePrintTemplate ?? UiStrings.adp());
            }

            if (IsRestaurantTemplateCode(AppSettings2.Default.InvoicePrintTemplate))
            {
                SetDefaultRestaurantTemplateCode(AppSettings2.Default.InvoicePrintTemplate);
            }
            else if (IsRestaurantTemplateCode(AppSettings2.Default.PosSelectedPrintTemplate))
            {
                SetDefaultRestaurantTemplateCode(AppSettings2.Default.PosSelectedPrintTemplate);
            }
        }

        /// <summary>
        /// Works in two modes. With cascadeRestInto false (used by LoadBindings), only blank
        /// invoice, counter, Arabic and foreign templates are filled, from AppSettings2 or from
        /// fixed codes. With true (used by the cascading SaveBindings), the Arabic binding, or the
        /// invoice binding when the Arabic one is blank, drives the invoice template, profile and
        /// print-after-save flag. It also drives the counter binding unless
        /// ShouldKeepReceiptTemplate protects it, and the legacy settings.
        /// </summary>
        private static void ApplyInvoiceTemplateCascade(List<MelroliaDocumentPrintBinding> bindings, bool cascadeRestInto = false)
        {
            MelroliaDocumentPrintBinding invoiceBinding = bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, UiStrings.BLH(), StringComparison.OrdinalIgnoreCase));
            MelroliaDocumentPrintBinding counterBinding = bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, UiStrings.BLg(), StringComparison.OrdinalIgnoreCase));
            MelroliaDocumentPrintBinding arabicBinding = bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, UiStrings.BLc(), StringComparison.OrdinalIgnoreCase));
            MelroliaDocumentPrintBinding foreignBinding = bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, UiStrings.BLD(), StringComparison.OrdinalIgnoreCase));

            if (!cascadeRestInto)
            {
                if (invoiceBinding != null && string.IsNullOrWhiteSpace(invoiceBinding.TemplateCode))
                {
                    invoiceBinding.TemplateCode = NormalizeAnyInvoiceTemplateCode(AppSettings2.Default.InvoicePrintTemplate, UiStrings.OQ());
                }

                if (counterBinding != null && string.IsNullOrWhiteSpace(counterBinding.TemplateCode))
                {
                    counterBinding.TemplateCode = NormalizeAnyInvoiceTemplateCode(AppSettings2.Default.PosSelectedPrintTemplate, AppSettings2.Default.InvoicePrintTemplate ?? UiStrings.adp());
                }

                if (arabicBinding != null && string.IsNullOrWhiteSpace(arabicBinding.TemplateCode))
                {
                    arabicBinding.TemplateCode = UiStrings.YU();
                }

                if (foreignBinding != null && string.IsNullOrWhiteSpace(foreignBinding.TemplateCode))
                {
                    foreignBinding.TemplateCode = UiStrings.adE();
                }

                return;
            }

            // Example: Arabic template YU() with counter adC(). The invoice binding gets YU() with
            // profile Ng(). The counter keeps adC() because YU() sizes to OQ() and adC() does not.
            // InvoicePrintTemplate becomes YU(), and PosSelectedPrintTemplate stays adC().
            string invoiceSource = arabicBinding != null && !string.IsNullOrWhiteSpace(arabicBinding.TemplateCode)
                ? arabicBinding.TemplateCode
                : (invoiceBinding?.TemplateCode);

            if (!string.IsNullOrWhiteSpace(invoiceSource))
            {
                string normalizedInvoice = NormalizeAnyInvoiceTemplateCode(invoiceSource, UiStrings.OQ());
                string profileKey = ResolveInvoiceProfileKeyFromTemplate(normalizedInvoice);

                if (invoiceBinding != null)
                {
                    invoiceBinding.TemplateCode = normalizedInvoice;
                    invoiceBinding.ProfileKey = profileKey;
                    invoiceBinding.PrintAfterSave = arabicBinding != null ? arabicBinding.PrintAfterSave : invoiceBinding.PrintAfterSave;
                }

                if (counterBinding != null && !ShouldKeepReceiptTemplate(counterBinding.TemplateCode, normalizedInvoice))
                {
                    counterBinding.TemplateCode = normalizedInvoice;
                    counterBinding.ProfileKey = profileKey;
                }

                AppSettings2.Default.InvoicePrintTemplate = normalizedInvoice;
                // InvPrintChecked follows the Arabic binding's PrintAfterSave when that binding
                // exists, and the invoice binding's otherwise.
                AppSettings2.Default.InvPrintChecked = arabicBinding != null ? arabicBinding.PrintAfterSave : (invoiceBinding != null && invoiceBinding.PrintAfterSave);
            }

            string counterSource = counterBinding?.TemplateCode;
            if (!string.IsNullOrWhiteSpace(counterSource))
            {
                AppSettings2.Default.PosSelectedPrintTemplate = NormalizeAnyInvoiceTemplateCode(counterSource, AppSettings2.Default.InvoicePrintTemplate ?? UiStrings.adp());
            }

            if (IsRestaurantTemplateCode(AppSettings2.Default.InvoicePrintTemplate))
            {
                SetDefaultRestaurantTemplateCode(AppSettings2.Default.InvoicePrintTemplate);
            }
            else if (IsRestaurantTemplateCode(AppSettings2.Default.PosSelectedPrintTemplate))
            {
                SetDefaultRestaurantTemplateCode(AppSettings2.Default.PosSelectedPrintTemplate);
            }
        }

        /// <summary>
        /// True only when both codes are present, the incoming one sizes to OQ()/Oq() and the
        /// current one does not. A counter template of another size is thus not replaced by an
        /// OQ()/Oq()-sized invoice template. Example: current Bkv() with incoming adD() gives true;
        /// current YU() with incoming adD() gives false.
        /// </summary>
        private static bool ShouldKeepReceiptTemplate(string currentTemplate, string incomingTemplate)
        {
            if (string.IsNullOrWhiteSpace(currentTemplate) || string.IsNullOrWhiteSpace(incomingTemplate))
            {
                return false;
            }

            if (!IsA4SingleCode(ResolveReportSizeFromTemplate(incomingTemplate)))
            {
                return false;
            }

            return !IsA4SingleCode(ResolveReportSizeFromTemplate(currentTemplate));
        }

        /// <summary>
        /// Moves the shift reconciliation binding to the Blu() profile when its profile is blank or
        /// BLL(); other profile keys are left alone. If Blu() is not stored yet, it is created from
        /// BLL() (or the global profile) with report size ahT(), portrait orientation and at least
        /// 1 copy. This also runs during loads, so reading the bindings can create a profile.
        /// </summary>
        private static void EnsureShiftReconciliationProfile(List<MelroliaDocumentPrintBinding> bindings)
        {
            MelroliaDocumentPrintBinding shiftBinding = bindings != null
                ? bindings.FirstOrDefault(b => string.Equals(b.DocumentKey, UiStrings.BLG(), StringComparison.OrdinalIgnoreCase))
                : null;
            if (shiftBinding == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(shiftBinding.ProfileKey)
                && !string.Equals(shiftBinding.ProfileKey.Trim(), UiStrings.BLL(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                if (SettingsService.Printing.PrintProfiles.TryGetProfile(UiStrings.Blu()) == null)
                {
                    SettingsService.Printing.PrintConfig source = SettingsService.Printing.PrintProfiles.GetProfileOrGlobal(UiStrings.BLL());
                    if (source == null)
                    {
                        return;
                    }

                    // Copies of 0 or less become 1, so a source with 0 copies gives 1 and a source
                    // with 2 keeps 2.
                    SettingsService.Printing.PrintProfiles.SetProfile(UiStrings.Blu(), new SettingsService.Printing.PrintConfig
                    {
                        PrinterName = source.PrinterName,
                        ReportSize = UiStrings.ahT(),
                        Landscape = false,
                        MarginLeftMm = source.MarginLeftMm,
                        MarginRightMm = source.MarginRightMm,
                        MarginTopMm = source.MarginTopMm,
                        MarginBottomMm = source.MarginBottomMm,
                        Copies = source.Copies <= 0 ? 1 : source.Copies,
                        ShowPreview = source.ShowPreview
                    });
                }

                shiftBinding.ProfileKey = UiStrings.Blu();
            }
            catch (Exception ex)
            {
                // A failure leaves the binding on its old profile and is logged once per process.
                if (!_shiftProfileSeedFaultLogged)
                {
                    _shiftProfileSeedFaultLogged = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing,
                        UiStrings.BMS(), null, UiStrings.Bld(), UiStrings.BMs(),
                        null, null, null, MelroliaErrorSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Keeps non-null bindings whose key is in ManagedDocumentKeys, in input order, and drops
        /// later duplicates that match case-insensitively. The kept entries are the same objects,
        /// not copies.
        /// </summary>
        private static List<MelroliaDocumentPrintBinding> FilterManagedBindings(IEnumerable<MelroliaDocumentPrintBinding> bindings)
        {
            List<MelroliaDocumentPrintBinding> result = new List<MelroliaDocumentPrintBinding>();
            if (bindings != null)
            {
                foreach (MelroliaDocumentPrintBinding binding in bindings)
                {
                    if (binding != null
                        && !string.IsNullOrWhiteSpace(binding.DocumentKey)
                        && ManagedDocumentKeys.Contains(binding.DocumentKey, StringComparer.OrdinalIgnoreCase)
                        && !result.Any(item => string.Equals(item.DocumentKey, binding.DocumentKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(binding);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the machine-scoped JSON and falls back to the defaults when it is blank, a JSON
        /// null or unparsable. It then filters, seeds the shift profile, fills blank invoice
        /// templates and merges the defaults. Nothing is cached, so every call deserializes again.
        /// Only JsonException and NotSupportedException mark the store unreadable; other exceptions
        /// reach the caller.
        /// </summary>
        public static List<MelroliaDocumentPrintBinding> LoadBindings()
        {
            List<MelroliaDocumentPrintBinding> deserialized = null;
            string unreadableText = UserDocumentPrintPreferenceStore.GetMachineScoped(UiStrings.Blc(), string.Empty);
            try
            {
                if (!string.IsNullOrWhiteSpace(unreadableText))
                {
                    deserialized = JsonSerializer.Deserialize<List<MelroliaDocumentPrintBinding>>(unreadableText);
                }

                // Blank or parsed text counts as readable and clears any earlier unreadable state.
                BindingsStoreUnreadable = false;
                _unreadableBindingsText = null;
            }
            catch (JsonException jx)
            {
                MarkBindingsUnreadable(jx, unreadableText);
                deserialized = null;
            }
            catch (NotSupportedException nx)
            {
                MarkBindingsUnreadable(nx, unreadableText);
                deserialized = null;
            }

            if (deserialized == null)
            {
                deserialized = BuildDefaultBindings();
            }

            List<MelroliaDocumentPrintBinding> normalized = FilterManagedBindings(deserialized);

            EnsureShiftReconciliationProfile(normalized);
            // The blank-fill runs before MergeDefaultBindings, so it acts only on bindings that
            // came from the store; defaults added afterwards already carry templates.
            ApplyInvoiceTemplateCascade(normalized, false);
            MergeDefaultBindings(normalized);

            return normalized;
        }

        /// <summary>
        /// Persists the bindings list. When <paramref name="cascadeInvoiceTemplateAcrossDocuments"/>
        /// is true, the invoice template is propagated across the invoice-family bindings; otherwise
        /// only the legacy settings are synchronized from the bindings.
        /// </summary>
        public static void SaveBindings(IEnumerable<MelroliaDocumentPrintBinding> bindings, bool cascadeInvoiceTemplateAcrossDocuments)
        {
            // Runs first, so a declined confirmation throws before this method touches the store
            // or AppSettings2.
            EnsureUnreadableBindingsConfirmed();

            // A null list saves the defaults; null entries are removed before filtering.
            List<MelroliaDocumentPrintBinding> list = bindings?.Where(b => b != null).ToList() ?? BuildDefaultBindings();
            List<MelroliaDocumentPrintBinding> normalized = FilterManagedBindings(list);
            EnsureShiftReconciliationProfile(normalized);
            // Merging before the cascade ensures the invoice and counter bindings exist for
            // ApplyInvoiceTemplateCascade to update. This is the reverse of the order used in
            // LoadBindings.
            MergeDefaultBindings(normalized);
            if (cascadeInvoiceTemplateAcrossDocuments)
            {
                ApplyInvoiceTemplateCascade(normalized, cascadeRestInto: true);
            }
            else
            {
                SyncLegacySettingsFromBindings(normalized);
            }

            // The JSON is written only after normalization and the cascade, and the unreadable
            // state is cleared only once the write returns.
            string json = JsonSerializer.Serialize(normalized);
            UserDocumentPrintPreferenceStore.SetMachineScoped(UiStrings.Blc(), json);
            BindingsStoreUnreadable = false;
            _unreadableBindingsText = null;

            // Listeners are notified after the new JSON is in the store, so a handler that reloads
            // the bindings sees the saved list.
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
            RalveDor.AppSettings.AppEvents.RaiseSettingsChanged(UiStrings.Blc());
        }
    }
}
