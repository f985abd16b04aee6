/*
 * Builds the Arabic title line for financial reports and prepares individual statement reports for
 * a financial package. BuildReportTitle resolves a currency code and its decimal count, then joins
 * a prefix, the code and the wording from BuildDecimalsPhrase. ApplyPackageTemplate settles the
 * report's Tag and normalizes it. For the five primary statements it adds a notes footer through
 * AddIasIntegralNotesFooterBand, and unless skipSignatures is set it also applies the package
 * header and, when the template asks for it, a signature footer. Before adding the footer,
 * HasIas1IntegralNotesText and BandHasNotesText check for existing notes text or the named
 * sub-band, so repeated calls do not stack a second footer.
 */
using System;
using System.Drawing;
using System.Globalization;
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace App
{
    internal static class FinancialReportHelper
    {
        /// <summary>
        /// BandHasNotesText looks only for the opening words of this sentence, so any label that
        /// contains them counts as the footer already being present.
        /// </summary>
        public const string Ias1IntegralNotesText = "الإيضاحات والكشوفات المرفقة تشكل جزءاً لا يتجزأ من القوائم المالية.";
        /// <summary>
        /// HasIas1IntegralNotesText matches this name ordinally, so a sub-band carrying it is
        /// treated as present even if its text was changed.
        /// </summary>
        private const string IntegralNotesSubBandName = "Ias1IntegralNotesSubBand";

        /// <summary>
        /// Returns "prefix – code – decimals phrase". A null, empty or whitespace prefix falls back
        /// to the fixed consolidated wording used in the last return.
        /// </summary>
        public static string BuildReportTitle(string displayCurrency = null, string statementTypePrefix = "قوائم مالية منفردة")
        {
            string currencyCode = CurrencyFormatter.ResolveDefaultCurrencyName(displayCurrency);
            // When the resolver yields nothing usable, the company currency is used instead.
            if (string.IsNullOrWhiteSpace(currencyCode))
            {
                currencyCode = FxSettings.GetCompanyCurrency();
            }

            int decimals = 0;
            try
            {
                // An explicit display currency decides the decimal count, and the resolved code is
                // used only when none is given. If MoneyPrintFormat throws, the count comes from
                // CurrencyFormatter instead.
                decimals = MoneyPrintFormat.For(string.IsNullOrWhiteSpace(displayCurrency) ? currencyCode : displayCurrency).Decimals;
            }
            catch (Exception)
            {
                // Unlike the try branch, a whitespace-only displayCurrency is passed here as it
                // is, because ?? only replaces null.
                decimals = CurrencyFormatter.GetDecimalPlaces(displayCurrency ?? currencyCode);
            }

            string decimalsPhrase = BuildDecimalsPhrase(decimals);
            // Trimming makes a whitespace-only prefix count as empty.
            string prefix = (statementTypePrefix ?? string.Empty).Trim();
            if (prefix.Length > 0)
            {
                return prefix + " – " + currencyCode + " – " + decimalsPhrase;
            }

            return "قوائم مالية موحدة" + " – " + currencyCode + " – " + decimalsPhrase;
        }

        /// <summary>
        /// Zero or negative counts give the no-fractions phrase, and counts 1 to 3 each have a
        /// fixed phrase. Larger counts use the invariant-culture digits, so 4 gives "4" followed by
        /// the suffix.
        /// </summary>
        private static string BuildDecimalsPhrase(int decimals)
        {
            if (decimals <= 0)
            {
                return "بدون كسور";
            }

            if (decimals == 1)
            {
                return "عشرية واحدة";
            }

            if (decimals == 2)
            {
                return "عشريتان";
            }

            if (decimals == 3)
            {
                return "ثلاث عشرية";
            }

            return decimals.ToString(CultureInfo.InvariantCulture) + " خانات عشرية";
        }

        public static void ApplyPackageTemplate(XtraReport report, string tag, FinancialPackageTemplateSettings template, bool skipSignatures)
        {
            if (report == null)
            {
                return;
            }

            // An existing Tag wins, and the argument is written to the report only when Tag is
            // blank, so later code reads the same key.
            string raw = Convert.ToString(report.Tag);
            if (string.IsNullOrWhiteSpace(raw) && !string.IsNullOrWhiteSpace(tag))
            {
                report.Tag = tag;
                raw = tag;
            }

            // Matching ignores case and surrounding spaces: " BalanceSheet " becomes
            // "balancesheet".
            string normalized = (raw ?? string.Empty).Trim().ToLowerInvariant();

            // Trial balance, notes and aggregated statements get no header, footer or signatures.
            if (normalized == "trialbalance" || normalized == "notes_disclosures")
            {
                return;
            }

            if (normalized == "aggregatedfinancialstatements")
            {
                return;
            }

            // With skipSignatures set, only the notes footer is added. No template is loaded, and
            // no header or signatures are applied.
            if (skipSignatures)
            {
                if (normalized == "balancesheet" || normalized == "comprehensiveincomestatement" || normalized == "incomestatement" || normalized == "equitystatement" || normalized == "cashflow")
                {
                    if (normalized == "balancesheet" || normalized == "comprehensiveincomestatement" || normalized == "incomestatement" || normalized == "equitystatement" || normalized == "cashflow")
                    {
                        AddIasIntegralNotesFooterBand(report);
                    }
                }

                return;
            }

            // A null template loads the stored settings, and Normalize runs on either source.
            FinancialPackageTemplateSettings ft = FinancialPackageTemplateSettings.Normalize(template ?? FinancialPackageTemplateSettings.Load());
            try
            {
                // An exception from the header step is caught and ignored, so the footer and
                // signature steps still run.
                FinancialPackageService.ApplyReportHeader(report, ft);
            }
            catch (Exception)
            {
            }

            if (normalized == "balancesheet" || normalized == "comprehensiveincomestatement" || normalized == "incomestatement" || normalized == "equitystatement" || normalized == "cashflow")
            {
                AddIasIntegralNotesFooterBand(report);
            }

            // The signature footer is added only when the template flag is set.
            if (ft.ApplySignaturesToIndividualStatements)
            {
                FinancialPackageService.ApplySignatureFooter(report, ft, true);
            }
        }

        /// <summary>
        /// Appends a sub-band 24 units high, holding a centred right-to-left label, under the first
        /// ReportFooterBand. When the report has no footer band, a zero-height one is created so
        /// only the sub-band takes up space.
        /// </summary>
        private static void AddIasIntegralNotesFooterBand(XtraReport report)
        {
            if (report == null || HasIas1IntegralNotesText(report))
            {
                return;
            }

            // The label spans the printable width: a page 850 wide with margins of 100 and 100
            // gives 650.
            float usableWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            ReportFooterBand report_footer_band = null;
            // Only the first ReportFooterBand found receives the sub-band.
            foreach (Band band in report.Bands)
            {
                report_footer_band = band as ReportFooterBand;
                if (report_footer_band != null)
                {
                    break;
                }
            }

            if (report_footer_band == null)
            {
                report_footer_band = new ReportFooterBand
                {
                    HeightF = 0f,
                    KeepTogether = true
                };
                report.Bands.Add(report_footer_band);
            }

            SubBand subBand = new SubBand
            {
                Name = IntegralNotesSubBandName,
                HeightF = 24f,
                KeepTogether = true
            };

            subBand.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(0f, 4f),
                SizeF = new SizeF(usableWidth, 18f),
                Font = new DXFont("Tahoma", 8.8f, DXFontStyle.Bold),
                RightToLeft = RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                ForeColor = System.Drawing.Color.FromArgb(45, 45, 45),
                Text = Ias1IntegralNotesText
            });

            report_footer_band.SubBands.Add(subBand);
        }

        /// <summary>
        /// Returns true when any top-level band or one of its sub-bands holds the notes text, or
        /// when a sub-band has the reserved name.
        /// </summary>
        private static bool HasIas1IntegralNotesText(XtraReport report)
        {
            foreach (Band rb in report.Bands)
            {
                if (BandHasNotesText(rb))
                {
                    return true;
                }

                foreach (SubBand sb in rb.SubBands)
                {
                    if (sb == null)
                    {
                        continue;
                    }

                    if (string.Equals(sb.Name, IntegralNotesSubBandName, StringComparison.Ordinal) || BandHasNotesText(sb))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the band's direct controls are scanned. Tables are also checked cell by cell, but
        /// controls nested inside other containers are not searched.
        /// </summary>
        private static bool BandHasNotesText(Band band)
        {
            if (band == null)
            {
                return false;
            }

            foreach (XRControl c in band.Controls)
            {
                if (c == null)
                {
                    continue;
                }

                // An ordinal substring search on the sentence's opening words.
                if (!string.IsNullOrEmpty(c.Text) && c.Text.IndexOf("الإيضاحات والكشوفات المرفقة", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }

                XRTable xt = c as XRTable;
                if (xt != null)
                {
                    foreach (XRTableRow row in xt.Rows)
                    {
                        foreach (XRTableCell cell in row.Cells)
                        {
                            if (!string.IsNullOrEmpty(cell?.Text) && cell.Text.IndexOf("الإيضاحات والكشوفات المرفقة", StringComparison.Ordinal) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
