/*
 * Stores each user's document print choices per print scope in UserDocumentPrintPreferenceStore,
 * and turns them into the settings and overrides a print call uses. The class is also reachable
 * everywhere in the project under the alias DaqiqDocumentPrintSettings. Every per-scope value
 * lives under a key built by ScopeKey from the scope and the current user ID. Load reads and
 * normalizes those keys, or falls back to LoadDefaults when no template was stored. Save and Clear
 * write and remove the same keys. Resolve decides whether the settings dialog must be shown, and
 * ResolveEffectiveForcePreview layers the stored preview choice under the Print Center profile,
 * which the Clear*Preview* methods reset by deleting stored preview keys.
 */
global using DaqiqDocumentPrintSettings = RalveDor.Classes.MelroliaDocumentPrintSettings;
using System;
using System.Configuration;
using System.Globalization;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using Printing = RalveDor.Models.SettingsService.Printing;

namespace RalveDor.Classes
{
    /// <summary>
    /// Per-user document print settings:
    /// Template, Paper, Preview, Copies, and whether the terms page is attached.
    /// The settings dialog is shown when Ctrl is held during print or when settings were never saved for this scope.
    /// </summary>
    public static class MelroliaDocumentPrintSettings
    {
        // ------------------------------------------------------------------
        // Storage key per scope + user.
        // ------------------------------------------------------------------
        private static string ScopeKey(MelroliaPrintScope scope, string key)
        {
            // If reading the current user ID throws ConfigurationErrorsException, the ID stays 0,
            // so those keys are shared by every session that hits the same error.
            int compId = 0;
            try { compId = global::App.AppSettings2.Default.CurrentUserID; } catch (ConfigurationErrorsException) { compId = 0; }
            // Key shape is printdoc_<scope lower-case>_<user id>_<key>; for example InvoiceSale,
            // user 7, "paper" gives printdoc_invoicesale_7_paper.
            return "printdoc_" + scope.ToString().ToLowerInvariant() + "_" + compId.ToString(CultureInfo.InvariantCulture) + "_" + key;
        }

        /// <summary>
        /// Effective settings for this scope. When no template was saved for it, the defaults are returned.
        /// </summary>
        public static MelroliaDocumentPrintSettingsModel Load(MelroliaPrintScope scope)
        {
            // A stored template means the user made an explicit choice for this scope.
            string template = UserDocumentPrintPreferenceStore.Get(ScopeKey(scope, "template"), string.Empty);
            // Only the template key decides whether the scope counts as configured; stored paper,
            // copies or preview values are ignored while the template is blank.
            bool hasSet = !string.IsNullOrWhiteSpace(template);
            if (!hasSet)
            {
                return LoadDefaults(scope);
            }

            // Stored paper is passed through NormalizePaperForScope, so a value the scope does not
            // allow becomes an allowed one before it reaches the model or GetDefaultPreview.
            string paper = NormalizePaperForScope(
                UserDocumentPrintPreferenceStore.Get(ScopeKey(scope, "paper"), GetDefaultPaper(scope)), scope);
            // The fallback passed here is the PreviewOn constant; NormalizeCopies parses whatever
            // string arrives and yields 1 when it is not an integer.
            int copies = NormalizeCopies(UserDocumentPrintPreferenceStore.Get(ScopeKey(scope, "copies"), ShareMelroliaPaperChoices.PreviewOn));

            // A trimmed value equal to PreviewOn or PreviewOff is an explicit choice; anything
            // else, including a missing key, gives null.
            string prevS = (UserDocumentPrintPreferenceStore.Get(ScopeKey(scope, "preview"), string.Empty) ?? string.Empty).Trim();
            // ExplicitPreview keeps the tri-state so ResolveEffectiveForcePreview can tell a
            // stored choice from a derived default.
            bool? ep = prevS == ShareMelroliaPaperChoices.PreviewOn ? true
                : prevS == ShareMelroliaPaperChoices.PreviewOff ? false
                : (bool?)null;

            // Returned models from this path always have IsSet true; UsePreview falls back to the
            // Print Center profile for this scope and paper when no preview was stored.
            return new MelroliaDocumentPrintSettingsModel
            {
                Template = NormalizeTemplate(template),
                PaperSize = paper,
                Copies = copies,
                ExplicitPreview = ep,
                UsePreview = ep ?? GetDefaultPreview(scope, paper),
                AttachTerms = UserDocumentPrintPreferenceStore.Get(ScopeKey(scope, "terms"), ShareMelroliaPaperChoices.PreviewOn) == ShareMelroliaPaperChoices.PreviewOn,
                IsSet = true
            };
        }

        /// <summary>
        /// True when the user explicitly stored Preview on/off for this scope.
        /// </summary>
        public static bool HasExplicitPreviewOverride(MelroliaPrintScope scope)
        {
            // Any non-blank stored value counts, even one Load would not recognize as on or off.
            string preview = UserDocumentPrintPreferenceStore.Get(ScopeKey(scope, "preview"), string.Empty);
            return !string.IsNullOrWhiteSpace(preview);
        }

        /// <summary>Clears explicit preview-only overrides for this user so resolution falls back to Print Center profile.</summary>
        public static void ClearPreviewOverridesForScopes(params MelroliaPrintScope[] scopes)
        {
            // Null or empty input is a no-op.
            if (scopes == null || scopes.Length == 0)
                return;
            foreach (MelroliaPrintScope s in scopes)
            {
                UserDocumentPrintPreferenceStore.Clear(ScopeKey(s, "preview"));
                // The revision key is built without the user ID, so clearing it affects that key
                // for every user on this store.
                UserDocumentPrintPreferenceStore.Clear("printdoc_" + s.ToString().ToLowerInvariant() + "_preview_revision");
                // Sanad also removes the shared ud_doc_preview key that LoadDefaults reads for
                // Sanad's shared-template path.
                if (s == MelroliaPrintScope.Sanad)
                    UserDocumentPrintPreferenceStore.Clear("ud_doc_preview"); // clear legacy shared key
            }
        }

        /// <summary>
        /// Passes every value of MelroliaPrintScope, so all per-scope preview keys for the current
        /// user are removed.
        /// </summary>
        public static void ClearAllPreviewOverrides()
        {
            ClearPreviewOverridesForScopes((MelroliaPrintScope[])Enum.GetValues(typeof(MelroliaPrintScope)));
        }

        /// <summary>Preview preference sync: <c>null</c> → <see cref="ClearAllPreviewOverrides"/>; otherwise clears the shared and per-scope preview keys.</summary>
        public static void SyncOrClearPreviewOverrideForCurrentUser(bool? preview)
        {
            // With null, the call is the same as ClearAllPreviewOverrides.
            if (!preview.HasValue)
            {
                ClearAllPreviewOverrides();
                return;
            }

            // With a value, the shared key plus every scope's revision and preview keys are
            // removed, so the next Load gives ExplicitPreview null and UsePreview falls back to
            // the profile default.
            UserDocumentPrintPreferenceStore.Clear("ud_doc_preview");
            foreach (MelroliaPrintScope s in (MelroliaPrintScope[])Enum.GetValues(typeof(MelroliaPrintScope)))
            {
                UserDocumentPrintPreferenceStore.Clear("printdoc_" + s.ToString().ToLowerInvariant() + "_preview_revision");
                string t = UserDocumentPrintPreferenceStore.Get(ScopeKey(s, "template"), string.Empty);
                if (string.IsNullOrWhiteSpace(t))
                    UserDocumentPrintPreferenceStore.Clear(ScopeKey(s, "preview"));
                else
                    UserDocumentPrintPreferenceStore.Clear(ScopeKey(s, "preview"));
            }
        }

        /// <summary>Clears user document preview overrides for the scopes linked to this print profile key.</summary>
        public static void ClearPreviewOverridesForProfile(string profileKey)
        {
            // Null becomes empty and surrounding spaces are trimmed; the comparisons below ignore
            // case.
            string k = (profileKey ?? string.Empty).Trim();
            // No key or the shared print format clears every scope, because GetDefaultPreview uses
            // SharePrintFormat for any scope it does not map.
            if (string.IsNullOrEmpty(k) || string.Equals(k, PrintProfileCatalog.SharePrintFormat, StringComparison.OrdinalIgnoreCase))
            {
                ClearAllPreviewOverrides();
                return;
            }

            // Each group below lists every scope whose GetDefaultPreview reads one of its profile
            // keys. For example, Pos80DeviceReceipt is read by PosReceipt on Roll80 paper, and
            // PosReceipt is in this group.
            if (string.Equals(k, PrintProfileCatalog.Pos80DeviceReceipt, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, PrintProfileCatalog.Pos80DeviceReprint, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, PrintProfileCatalog.Pos80ImageReceipt, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, PrintProfileCatalog.ReceiptPosReprintImage, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, PrintProfileCatalog.PrintingDotNet, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, PrintProfileCatalog.Pos80DimenLegacy, StringComparison.OrdinalIgnoreCase))
            {
                ClearPreviewOverridesForScopes(
                    MelroliaPrintScope.PosReceipt,
                    MelroliaPrintScope.InvoiceSale,
                    MelroliaPrintScope.InvoiceOther);
                return;
            }

            // The invoice profiles are read by PosReceipt on non-roll paper and by all three
            // invoice scopes, so all of them are cleared here, together with StoreDocument.
            if (string.Equals(k, PrintProfileCatalog.InvoiceSale, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, PrintProfileCatalog.InvoiceSaleDimen, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, PrintProfileCatalog.InvoiceSaleDevice, StringComparison.OrdinalIgnoreCase))
            {
                ClearPreviewOverridesForScopes(
                    MelroliaPrintScope.InvoiceSale,
                    MelroliaPrintScope.InvoicePurchase,
                    MelroliaPrintScope.InvoiceOther,
                    MelroliaPrintScope.PosReceipt,
                    MelroliaPrintScope.StoreDocument);
                return;
            }

            // Sanad is in this list, so ud_doc_preview is cleared as well.
            if (string.Equals(k, PrintProfileCatalog.Vouchers, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, PrintProfileCatalog.VouchersDimen, StringComparison.OrdinalIgnoreCase))
            {
                ClearPreviewOverridesForScopes(
                    MelroliaPrintScope.Sanad,
                    MelroliaPrintScope.MultiVoucher);
                return;
            }

            if (string.Equals(k, PrintProfileCatalog.PosRegistersShiftDimen, StringComparison.OrdinalIgnoreCase))
            {
                ClearPreviewOverridesForScopes(MelroliaPrintScope.Regs);
                return;
            }

            // A key that matches none of the groups clears nothing.
            if (string.Equals(k, PrintProfileCatalog.PosShiftDimen, StringComparison.OrdinalIgnoreCase))
                ClearPreviewOverridesForScopes(MelroliaPrintScope.PosShift);
        }

        /// <summary>
        /// <c>true</c> = preview on, <c>false</c> = preview off, <c>null</c> = keep per-caller default.
        /// If the resolved Print Center profile has preview off, the profile wins unless
        /// <paramref name="userExplicitlyAskedDialog"/> is true.
        /// </summary>
        public static bool? ResolveEffectiveForcePreview(
            MelroliaPrintScope scope,
            MelroliaDocumentPrintSettingsModel settings,
            string resolvedProfileKey,
            bool isAfterSaveAutoPrint,
            bool userExplicitlyAskedDialog = false)
        {
            // When the dialog was requested and its result is a configured model, the user's
            // UsePreview wins over the profile. For example, profile preview off and UsePreview
            // true gives true.
            if (userExplicitlyAskedDialog && settings != null && settings.IsSet)
            {
                return settings.UsePreview;
            }

            // GetProfileOrGlobal resolves the given key; a null result skips the profile check.
            RalveDor.Models.SettingsService.Printing.PrintConfig profile = RalveDor.Models.SettingsService.Printing.PrintProfiles.GetProfileOrGlobal(resolvedProfileKey);
            // A profile with ShowPreview false forces no preview, even when the user stored
            // preview on, and the after-save flag makes no difference.
            if (profile != null && !profile.ShowPreview)
            {
                if (isAfterSaveAutoPrint)
                {
                    return false;
                }

                return false;
            }

            // Next comes the user's stored on/off; a derived UsePreview without an explicit choice
            // is not used.
            if (settings != null && settings.IsSet && settings.ExplicitPreview.HasValue)
            {
                return settings.ExplicitPreview.Value;
            }

            // Null tells the caller to keep its own preview default.
            return null;
        }

        /// <summary>
        /// <c>ForcePreview</c> from <see cref="ResolveEffectiveForcePreview"/>; <c>PreserveReportPaper</c> always false; copies from the saved settings.
        /// </summary>
        public static Models.DaqiqPrintOverrides BuildPrintExecutionOverrides(
            MelroliaPrintScope scope,
            MelroliaDocumentPrintSettingsModel settings,
            string resolvedProfileKey,
            bool isAfterSaveAutoPrint,
            bool userExplicitlyAskedDialog = false,
            string deviceReceiptPrinterName = null)
        {
            // Copies are only overridden for configured settings; otherwise null leaves the copy
            // count to the print path.
            var hasUserPrintPref = settings != null && settings.IsSet;
            return new Models.DaqiqPrintOverrides
            {
                ForcePreview = ResolveEffectiveForcePreview(scope, settings, resolvedProfileKey, isAfterSaveAutoPrint, userExplicitlyAskedDialog),
                PreserveReportPaper = false,
                Copies = hasUserPrintPref ? (short?)Math.Max(1, Math.Min(20, settings.Copies)) : null,
                DeviceReceiptPrinterName = string.IsNullOrWhiteSpace(deviceReceiptPrinterName) ? null : deviceReceiptPrinterName.Trim()
            };
        }

        private static bool GetDefaultPreview(MelroliaPrintScope scope, string normalizedPaperKey)
        {
            try
            {
                // The paper key is expected already normalized, as Load passes it, so only the
                // exact constants are matched, ignoring case.
                bool is80 = string.Equals(normalizedPaperKey, ShareMelroliaPaperChoices.Roll80, StringComparison.OrdinalIgnoreCase);
                bool isA5 = string.Equals(normalizedPaperKey, ShareMelroliaPaperChoices.A5, StringComparison.OrdinalIgnoreCase);
                string profileKey;
                switch (scope)
                {
                    case MelroliaPrintScope.PosReceipt:
                        // PosReceipt takes the POS 80 profile on Roll80, the device invoice
                        // profile on A5, and the plain sale invoice profile otherwise.
                        profileKey = is80 ? PrintProfileCatalog.Pos80DeviceReceipt
                            : isA5 ? PrintProfileCatalog.InvoiceSaleDevice
                            : PrintProfileCatalog.InvoiceSale;
                        break;
                    case MelroliaPrintScope.PosShift:
                        profileKey = PrintProfileCatalog.PosShiftDimen;
                        break;
                    case MelroliaPrintScope.Regs:
                        profileKey = PrintProfileCatalog.PosRegistersShiftDimen;
                        break;
                    case MelroliaPrintScope.Sanad:
                    case MelroliaPrintScope.MultiVoucher:
                        // Voucher scopes use the dimension profile on A5 and the standard voucher
                        // profile otherwise.
                        profileKey = isA5 ? PrintProfileCatalog.VouchersDimen : PrintProfileCatalog.Vouchers;
                        break;
                    case MelroliaPrintScope.InvoiceSale:
                    case MelroliaPrintScope.InvoicePurchase:
                    case MelroliaPrintScope.InvoiceOther:
                        profileKey = isA5 ? PrintProfileCatalog.InvoiceSaleDevice : PrintProfileCatalog.InvoiceSale;
                        break;
                    // Unmapped scopes, StoreDocument included, read the shared print format
                    // profile.
                    default:
                        profileKey = PrintProfileCatalog.SharePrintFormat;
                        break;
                }
                RalveDor.Models.SettingsService.Printing.PrintConfig cfg = RalveDor.Models.SettingsService.Printing.PrintProfiles.GetProfileOrGlobal(profileKey);
                if (cfg != null)
                {
                    // A found profile decides the default preview outright.
                    return cfg.ShowPreview;
                }
            }
            catch (Exception)
            {
            }

            // Reached when no profile comes back or any exception is thrown while resolving one;
            // the scope's built-in option default is used instead.
            return MelroliaDocumentPrintOptions.For(scope).DefaultPreview;
        }

        public static void Save(MelroliaPrintScope scope, MelroliaDocumentPrintSettingsModel model)
        {
            // A null model throws ArgumentNullException before any key is written.
            if (model == null) throw new ArgumentNullException(nameof(model));
            // Writing the template is what makes Load treat the scope as configured from then on.
            UserDocumentPrintPreferenceStore.Set(ScopeKey(scope, "template"), NormalizeTemplate(model.Template));
            UserDocumentPrintPreferenceStore.Set(ScopeKey(scope, "paper"), NormalizePaperForScope(model.PaperSize, scope));
            // Copies are clamped to 1..20 and stored as an invariant-culture string, the same form
            // NormalizeCopies parses.
            UserDocumentPrintPreferenceStore.Set(ScopeKey(scope, "copies"), Math.Max(1, Math.Min(20, model.Copies)).ToString(CultureInfo.InvariantCulture));
            UserDocumentPrintPreferenceStore.Set(ScopeKey(scope, "preview"), model.UsePreview ? ShareMelroliaPaperChoices.PreviewOn : ShareMelroliaPaperChoices.PreviewOff);
            // Keeps the in-memory model in step with what Load would return after this save, so
            // callers can pass it straight to ResolveEffectiveForcePreview.
            model.ExplicitPreview = model.UsePreview;
            // Terms use the same on/off constants as preview; Load treats anything but PreviewOn
            // as off.
            UserDocumentPrintPreferenceStore.Set(ScopeKey(scope, "terms"), model.AttachTerms ? ShareMelroliaPaperChoices.PreviewOn : ShareMelroliaPaperChoices.PreviewOff);
        }

        /// <summary>
        /// Removes only this user's five per-scope keys; the revision and shared legacy keys are
        /// left alone, so Sanad and Regs may still come back configured from LoadDefaults.
        /// </summary>
        public static void Clear(MelroliaPrintScope scope)
        {
            UserDocumentPrintPreferenceStore.Clear(ScopeKey(scope, "template"));
            UserDocumentPrintPreferenceStore.Clear(ScopeKey(scope, "paper"));
            UserDocumentPrintPreferenceStore.Clear(ScopeKey(scope, "copies"));
            UserDocumentPrintPreferenceStore.Clear(ScopeKey(scope, "preview"));
            UserDocumentPrintPreferenceStore.Clear(ScopeKey(scope, "terms"));
        }

        // ------------------------------------------------------------------
        // Ctrl detection at print time.
        // ------------------------------------------------------------------
        public static bool IsControlHeld()
        {
            // Reads the live modifier state, so the answer depends on the moment of the call, not
            // on the triggering event.
            return (Control.ModifierKeys & Keys.Control) == Keys.Control;
        }

        /// <summary>
        /// Decide how to resolve each scope's settings:
        ///   • If caller forced a value, honour it.
        ///   • Else if <paramref name="forceAsk"/> is null, check Ctrl key state at call time.
        ///   • When Ctrl is held OR the user never configured this scope, shows the settings dialog.
        ///   • Returns the effective settings model (Load fallback if nothing was saved).
        /// </summary>
        /// <param name="askWhenUnset">When Ctrl is not held and scope wasn't configured, false returns the defaults silently.</param>
        public static MelroliaDocumentPrintSettingsModel Resolve(
            IWin32Window owner,
            MelroliaPrintScope scope,
            bool? forceAsk = null,
            bool askWhenUnset = true)
        {
            // An explicit forceAsk overrides the Ctrl check: false suppresses Ctrl, but an
            // unconfigured scope can still show the dialog when askWhenUnset is true.
            bool mustAsk = forceAsk ?? IsControlHeld();
            // Load is called even when the dialog will be shown; its result is returned only when
            // no dialog is needed.
            var current = Load(scope);
            if (!mustAsk)
            {
                // IsSet can be true from LoadDefaults too, for Regs and Sanad with shared legacy
                // templates, so those skip the dialog without a per-scope save.
                if (current.IsSet) return current;
                if (!askWhenUnset) return current;
            }

            // Always delegate to the WPF native dialog; pass scope so template/paper/etc is tailored per screen.
            return MelroliaPrintChoiceDialog.AskDocumentSettings(owner, scope);
        }

        /// <summary>
        /// These scopes use the voucher template pair and only A4 or A5 paper.
        /// </summary>
        private static bool IsSanadLikeScope(MelroliaPrintScope scope)
        {
            return scope == MelroliaPrintScope.Regs || scope == MelroliaPrintScope.Sanad || scope == MelroliaPrintScope.MultiVoucher;
        }

        private static string GetDefaultPaper(MelroliaPrintScope scope)
        {
            // Voucher-like scopes default to A5 here, while LoadDefaults gives Regs A4; this
            // default applies only when a template is stored but no paper is.
            return IsSanadLikeScope(scope) ? ShareMelroliaPaperChoices.A5 : MelroliaDocumentPrintOptions.For(scope).DefaultPaper;
        }

        private static MelroliaDocumentPrintSettingsModel LoadDefaults(MelroliaPrintScope scope)
        {
            // Starts unconfigured with the model's own defaults; only the shared-template branches
            // below set IsSet.
            var model = new MelroliaDocumentPrintSettingsModel { IsSet = false };
            if (!IsSanadLikeScope(scope))
            {
                // Non-voucher scopes take paper and preview straight from the scope options and
                // leave Template unset.
                var o = MelroliaDocumentPrintOptions.For(scope);
                model.PaperSize = NormalizePaperForScope(o.DefaultPaper, scope);
                model.UsePreview = o.DefaultPreview;
                return model;
            }

            if (scope == MelroliaPrintScope.Regs)
            {
                // Regs inherits the legacy shared template when one exists and then counts as
                // configured; paper is A4 either way.
                string legacyShared = UserDocumentPrintPreferenceStore.Get(ShareMelroliaPaperChoices.SharedTemplateKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(legacyShared))
                {
                    model.Template = NormalizeTemplate(legacyShared);
                    model.PaperSize = ShareMelroliaPaperChoices.A4;
                    model.IsSet = true;
                }
                else
                {
                    model.PaperSize = ShareMelroliaPaperChoices.A4;
                }

                return model;
            }

            // Only Sanad reads the per-user shared template; MultiVoucher always goes to the Print
            // Center binding.
            string userMcShared = scope == MelroliaPrintScope.Sanad
                ? UserDocumentPrintPreferenceStore.Get(ShareMelroliaPaperChoices.UserSharedTemplateKey, string.Empty)
                : string.Empty;
            if (string.IsNullOrWhiteSpace(userMcShared))
            {
                // Without a shared template, the multi-currency voucher binding supplies hints;
                // the model stays unconfigured, so Resolve still asks by default.
                var mcmVoc = MelroliaPrintCenterService.GetBinding(MelroliaPrintCenterService.ModuleMultiCurrencyVoucher);
                if (mcmVoc != null && !string.IsNullOrWhiteSpace(mcmVoc.TemplateCode))
                {
                    string tc = mcmVoc.TemplateCode.Trim();
                    // The bound template is taken only if it is one of the two voucher templates.
                    if (string.Equals(tc, ShareMelroliaPaperChoices.OptionSanad80, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(tc, ShareMelroliaPaperChoices.OptionSanadA5, StringComparison.OrdinalIgnoreCase))
                    {
                        model.Template = NormalizeTemplate(tc);
                    }
                }

                if (mcmVoc != null && !string.IsNullOrWhiteSpace(mcmVoc.ProfileKey))
                {
                    // The standard voucher profile maps to A4 and the dimension profile to A5; any
                    // other profile leaves PaperSize unset.
                    if (string.Equals(mcmVoc.ProfileKey.Trim(), PrintProfileCatalog.Vouchers, StringComparison.OrdinalIgnoreCase))
                    {
                        model.PaperSize = ShareMelroliaPaperChoices.A4;
                    }
                    else if (string.Equals(mcmVoc.ProfileKey.Trim(), PrintProfileCatalog.VouchersDimen, StringComparison.OrdinalIgnoreCase))
                    {
                        model.PaperSize = ShareMelroliaPaperChoices.A5;
                    }
                }

                return model;
            }

            // With a shared template, Sanad is treated as configured using the shared paper
            // (default A5), copies and legacy preview keys.
            model.Template = NormalizeTemplate(userMcShared);
            model.PaperSize = NormalizePaperForScope(
                UserDocumentPrintPreferenceStore.Get(ShareMelroliaPaperChoices.UserSharedKeyPaper, ShareMelroliaPaperChoices.A5),
                scope);
            model.Copies = NormalizeCopies(UserDocumentPrintPreferenceStore.Get(ShareMelroliaPaperChoices.UserSharedKeyCopies, ShareMelroliaPaperChoices.PreviewOn));
            // Preview is on only when ud_doc_preview holds PreviewOn; a missing key defaults to
            // off. ExplicitPreview stays unset.
            model.UsePreview = UserDocumentPrintPreferenceStore.Get("ud_doc_preview", ShareMelroliaPaperChoices.PreviewOff) == ShareMelroliaPaperChoices.PreviewOn;
            model.IsSet = true;
            return model;
        }

        private static string NormalizeTemplate(string template)
        {
            var value = (template ?? string.Empty).Trim();
            // Case-insensitive match to the 80 mm voucher template keeps it; every other input,
            // including null or blank, becomes the A5 voucher template.
            return string.Equals(value, ShareMelroliaPaperChoices.OptionSanad80, StringComparison.OrdinalIgnoreCase)
                ? ShareMelroliaPaperChoices.OptionSanad80
                : ShareMelroliaPaperChoices.OptionSanadA5;
        }

        private static string NormalizePaperForScope(string paper, MelroliaPrintScope scope)
        {
            string p = (paper ?? string.Empty).Trim();
            // Voucher-like scopes accept only A4; every other value, including Roll80 or blank,
            // becomes A5.
            if (IsSanadLikeScope(scope))
            {
                return string.Equals(p, ShareMelroliaPaperChoices.A4, StringComparison.OrdinalIgnoreCase)
                    ? ShareMelroliaPaperChoices.A4
                    : ShareMelroliaPaperChoices.A5;
            }

            var options = MelroliaDocumentPrintOptions.For(scope);
            // The classic 80 mm key is folded into Roll80, but only when the scope's Papers flags
            // allow roll paper.
            if ((string.Equals(p, ShareMelroliaPaperChoices.Roll80, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(p, ShareMelroliaPaperChoices.Mm80Classic, StringComparison.OrdinalIgnoreCase))
                && (options.Papers & MelroliaPaperChoices.Roll80) != 0)
            {
                return ShareMelroliaPaperChoices.Roll80;
            }

            if (string.Equals(p, ShareMelroliaPaperChoices.A4, StringComparison.OrdinalIgnoreCase) && (options.Papers & MelroliaPaperChoices.A4) != 0)
            {
                return ShareMelroliaPaperChoices.A4;
            }

            if (string.Equals(p, ShareMelroliaPaperChoices.A5, StringComparison.OrdinalIgnoreCase) && (options.Papers & MelroliaPaperChoices.A5) != 0)
            {
                return ShareMelroliaPaperChoices.A5;
            }

            // Fallback when the requested paper is unknown or not allowed. The option default is
            // trimmed and upper-cased, then compared exactly with Roll80 and A5; anything else,
            // including blank, yields A4. For example, Roll80 requested in a scope allowing only
            // A4 and A5 with default A5 returns A5.
            var defaultPaper = (options.DefaultPaper ?? string.Empty).Trim().ToUpperInvariant();
            if (defaultPaper != ShareMelroliaPaperChoices.Roll80 && defaultPaper != ShareMelroliaPaperChoices.A5)
            {
                return ShareMelroliaPaperChoices.A4;
            }

            return defaultPaper;
        }

        private static int NormalizeCopies(string copies)
        {
            // Invariant integer parsing accepts surrounding whitespace and a sign; null, blank or
            // non-numeric text gives 1 copy.
            if (!int.TryParse((copies ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
                return 1;
            // The result is clamped to 1..20: "35" gives 20, "-3" and "0" give 1.
            return Math.Max(1, Math.Min(20, result));
        }
    }
}
