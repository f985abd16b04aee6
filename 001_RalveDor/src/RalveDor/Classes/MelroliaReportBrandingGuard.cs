/*
 * Hides logo, signature, stamp and social-QR controls in a DevExpress report according to the show
 * flags of a Print Center binding. Apply chooses the binding this way: a key recorded for that
 * exact report instance by BindProfileKey is used first, and otherwise the loaded bindings are
 * searched for the profileKey argument, ignoring case. It then walks every band, sub-band and
 * nested control and collects those whose names contain a token of a disabled category. Each
 * collected control is made invisible with zero size, and the document is regenerated when pages
 * already exist. Any exception is logged and swallowed, leaving the report unchanged or only
 * partly changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DevExpress.XtraReports.UI;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>Removes logo, signature, stamp, and social QR when disabled in Print Center bindings.</summary>
    public static class MelroliaReportBrandingGuard
    {
        /// <summary>
        /// Keyed by report instance identity without keeping reports alive, so an entry disappears
        /// once its report is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<XtraReport, DocumentKeyEntry> DocumentKeys =
            new ConditionalWeakTable<XtraReport, DocumentKeyEntry>();

        /// <summary>
        /// Tokens match as case-insensitive substrings, so "xrCompanyLogo1" or "LogoBox" are caught
        /// by "Logo".
        /// </summary>
        private static readonly string[] LogoTokens = { "xrLogo", "xrCompanyLogo", "Logo" };
        private static readonly string[] SignatureTokens = { "xrSignature", "Signature" };
        private static readonly string[] StampTokens = { "xrStamp", "Stamp", "ختم" };

        internal static void BindProfileKey(XtraReport rpt, string profileKey)
        {
            // ConditionalWeakTable.Add throws when the key already exists, so the old entry is
            // removed first and binding the same report again replaces its key.
            DocumentKeys.Remove(rpt);
            DocumentKeys.Add(rpt, new DocumentKeyEntry { Key = profileKey });
        }

        public static void Apply(XtraReport report, string profileKey)
        {
            // A blank profileKey stops everything, even when a key was recorded for this report.
            if (report == null || string.IsNullOrWhiteSpace(profileKey))
            {
                return;
            }

            try
            {
                DocumentKeyEntry recorded;
                // The recorded key goes through GetBinding, while the argument goes through the
                // case-insensitive search in ResolveBinding.
                MelroliaDocumentPrintBinding binding = DocumentKeys.TryGetValue(report, out recorded)
                    ? MelroliaPrintCenterService.GetBinding(recorded.Key)
                    : ResolveBinding(profileKey);

                if (binding == null)
                {
                    return;
                }

                bool allEnabled = binding.ShowLogo
                    && binding.ShowSignature
                    && binding.ShowStamp
                    && binding.ShowSocialQr;

                // With all four parts shown there is nothing to hide, and the report is left
                // untouched.
                if (allEnabled)
                {
                    return;
                }

                var hidden = new List<XRControl>();

                foreach (Band band in report.Bands)
                {
                    HideWhereDisabled(band, binding, hidden);
                }

                // Checked before the hiding loop, because afterwards every collected control is
                // invisible and zero-sized and this test would always be false. Controls that were
                // already hidden or zero-sized do not force a rebuild.
                bool rebuild = report.Pages.Count > 0
                    && hidden.Exists(c => c.Visible
                        && c.WidthF > 0f
                        && c.HeightF > 0f);

                foreach (XRControl control in hidden)
                {
                    control.Visible = false;

                    control.WidthF = 0f;
                    control.HeightF = 0f;
                }

                if (rebuild)
                {
                    // Regenerates the existing pages so that an already built document reflects
                    // the hidden controls.
                    report.CreateDocument();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Printing,
                    nameof(MelroliaReportBrandingGuard));
            }
        }

        private static MelroliaDocumentPrintBinding ResolveBinding(string profileKey)
        {
            // A null list or no match returns null, and Apply then does nothing.
            var bindings = MelroliaPrintCenterService.LoadBindings();
            if (bindings == null)
            {
                return null;
            }

            foreach (var binding in bindings)
            {
                if (binding == null)
                {
                    continue;
                }

                // The first matching entry wins when several share a profile key.
                if (string.Equals(binding.ProfileKey, profileKey, StringComparison.OrdinalIgnoreCase))
                {
                    return binding;
                }
            }

            return null;
        }

        private static void HideWhereDisabled(Band band, MelroliaDocumentPrintBinding binding, List<XRControl> hidden)
        {
            CollectHidden(band.Controls, binding, hidden);

            foreach (SubBand subBand in band.SubBands)
            {
                HideWhereDisabled(subBand, binding, hidden);
            }
        }

        private static void CollectHidden(XRControlCollection controls, MelroliaDocumentPrintBinding binding, List<XRControl> hidden)
        {
            if (controls == null)
            {
                return;
            }

            foreach (XRControl control in controls)
            {
                if (ShouldHide(control, binding))
                {
                    hidden.Add(control);
                }

                // Recursion continues into a matched control's children, so both parent and child
                // can end up in the list.
                CollectHidden(control.Controls, binding, hidden);
            }
        }

        private static bool ShouldHide(XRControl control, MelroliaDocumentPrintBinding binding)
        {
            if (control == null)
            {
                return false;
            }

            // Unnamed controls are never hidden.
            string name = control.Name ?? string.Empty;
            if (name.Length == 0)
            {
                return false;
            }

            if (!binding.ShowLogo && ContainsAny(name, LogoTokens))
            {
                return true;
            }

            if (!binding.ShowSignature && ContainsAny(name, SignatureTokens))
            {
                return true;
            }

            if (!binding.ShowStamp && ContainsAny(name, StampTokens))
            {
                return true;
            }

            // The social QR is matched by the single substring "xrSocialQr".
            if (!binding.ShowSocialQr && name.IndexOf("xrSocialQr", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        private static bool ContainsAny(string name, string[] tokens)
        {
            for (int i = 0; i < tokens.Length; i++)
            {
                if (name.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                if (string.Equals(tokens[i], StampTokens[0], StringComparison.OrdinalIgnoreCase)
                    && name.IndexOf("xrSocialQr", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// ConditionalWeakTable requires a reference-type value, so the key string is wrapped in
        /// this holder.
        /// </summary>
        private sealed class DocumentKeyEntry
        {
            public string Key;
        }
    }
}
