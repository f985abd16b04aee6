/*
 * Adds an invoice's terms and warranty text to an already built XtraReport as a subreport in its
 * report footer. Apply runs a chain of early exits: it picks the restaurant or sales branch,
 * resolves the position setting, checks the print scope's attach flag, checks the warranty schema
 * and checks for an earlier subreport. Only then does it gather the blocks and lay them out.
 * Blocks come from the invoice's warranty certificate data plus a customer confirmation block.
 * That block's template id and template text are each cached for five minutes under one lock, and
 * both caches are cleared when the database context's registered reset callback runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppReports.Warranty;
using RalveDor.Models;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Appends the invoice terms / warranty section to a printed sales or restaurant invoice
    /// as a subreport in the report footer, either on the same page or after a page break.
    /// <para>Only reads existing policy rows and terms templates.</para>
    /// </summary>
    public static class MelroliaInvoiceTermsAppender
    {
        /// <summary>
        /// Name given to the added subreport; FindExistingSubreport searches the footer for this
        /// name, so a second Apply on the same report adds nothing.
        /// </summary>
        private const string SubreportName = "MelroliaInvoiceTermsSubreport";

        /// <summary>
        /// NormalizePosition returns these canonical spellings, so later comparisons can ignore the
        /// casing of the stored setting.
        /// </summary>
        private const string ModeNone = "None";
        private const string ModeSamePage = "SamePage";
        private const string ModeSecondPage = "SecondPage";
        private const string SaleTermsTemplateCode = "SALE_TERMS_DEFAULT";

        private static readonly object CacheLock = new object();
        /// <summary>
        /// Keyed by terms template id; each entry keeps its own UTC read time and expires on its
        /// own.
        /// </summary>
        private static readonly Dictionary<int, TermsTemplateCacheEntry> TemplateCache =
            new Dictionary<int, TermsTemplateCacheEntry>();
        /// <summary>
        /// -1 means not resolved yet. A resolved 0 (no active built-in template) is still cached,
        /// so a missing template is not queried again for five minutes.
        /// </summary>
        private static int _saleTermsTemplateId = -1;
        private static DateTime _saleTermsTemplateAt = DateTime.MinValue;

        static MelroliaInvoiceTermsAppender()
        {
            // The registered callback empties both caches so that no template ids or texts carry
            // over into another database context.
            MelroliaDatabaseContext.Register(
                nameof(MelroliaInvoiceTermsAppender),
                delegate
                {
                    lock (CacheLock)
                    {
                        TemplateCache.Clear();
                        _saleTermsTemplateId = -1;
                        _saleTermsTemplateAt = DateTime.MinValue;
                    }
                });
        }

        public static void Apply(XtraReport report, InvoicePrintContext context)
        {
            // A missing report or context, or an invoice id of 0 or less, leaves the report
            // untouched.
            if (report == null || context == null || context.InvoiceID <= 0L)
                return;

            try
            {
                // The restaurant flag decides which position setting is read, which print scope is
                // loaded, the gap size and whether a page break may be used.
                bool restaurantReport = IsRestaurantReportTemplate(context.ReportTemplateName);
                string actualPosition = ResolvePosition(context, restaurantReport);
                if (string.Equals(actualPosition, ModeNone, StringComparison.OrdinalIgnoreCase))
                    return;

                var docSettings = MelroliaDocumentPrintSettings.Load(
                    restaurantReport ? MelroliaPrintScope.Restaurant : MelroliaPrintScope.InvoiceSale);
                // The attach flag only counts once the settings were stored (IsSet). Missing or
                // never-saved print settings do not block the terms.
                if (docSettings != null && docSettings.IsSet && !docSettings.AttachTerms)
                    return;

                if (!WarrantyPolicyService.HasSchema())
                    return;

                // Checked before any terms are read, so reprinting a report that already holds the
                // subreport costs no database round trips.
                if (FindExistingSubreport(report) != null)
                    return;

                var blocks = ResolveOrCreateTerms(context);
                if (blocks.Count == 0)
                    return;

                AppendTermsSubreport(report, blocks, actualPosition, restaurantReport);
            }
            catch (MySqlException ex)
            {
                // Only database, invalid-operation and argument errors are logged as warnings and
                // leave the invoice printing without terms; any other exception still reaches the
                // caller.
                LogNonFatal(ex);
            }
            catch (InvalidOperationException ex)
            {
                LogNonFatal(ex);
            }
            catch (ArgumentException ex)
            {
                LogNonFatal(ex);
            }
        }

        private static string ResolvePosition(InvoicePrintContext context, bool restaurantPrintCenter)
        {
            if (restaurantPrintCenter)
            {
                // The restaurant setting defaults to None, so restaurant invoices show terms only
                // when a position is set explicitly.
                string normalized = NormalizePosition(
                    MelroliaSettingsService.GetString("Restaurant.InvoiceTerms.Position", ModeNone),
                    ModeNone);
                // SecondPage is not honoured for restaurant templates. A stored "secondpage"
                // normalizes to SecondPage and then comes back as SamePage.
                if (!string.Equals(normalized, ModeSecondPage, StringComparison.OrdinalIgnoreCase))
                    return normalized;

                return ModeSamePage;
            }

            // Sales invoices whose trimmed type name equals InvoiceTypeName(InvoiceTypePolicy.ServiceSale)
            // read the Return setting, others the Sale one; both default to SecondPage.
            string settingName = string.Equals(
                (context.InvoiceTypeName ?? string.Empty).Trim(),
                InvoiceAccountNaturePolicy.InvoiceTypeName(InvoiceTypePolicy.ServiceSale),
                StringComparison.Ordinal)
                ? "Sales.InvoiceTerms.Position.Return"
                : "Sales.InvoiceTerms.Position.Sale";

            return NormalizePosition(MelroliaSettingsService.GetString(settingName, ModeSecondPage), ModeSecondPage);
        }

        private static string NormalizePosition(string raw, string fallback)
        {
            // Trims the value and compares it ignoring case, e.g. " samepage" becomes "SamePage".
            // Unknown text such as "Bottom", or an empty value, yields the fallback.
            string v = (raw ?? string.Empty).Trim();
            if (string.Equals(v, ModeNone, StringComparison.OrdinalIgnoreCase)) return ModeNone;
            if (string.Equals(v, ModeSecondPage, StringComparison.OrdinalIgnoreCase)) return ModeSecondPage;
            if (string.Equals(v, ModeSamePage, StringComparison.OrdinalIgnoreCase)) return ModeSamePage;
            return fallback;
        }

        private static bool IsRestaurantReportTemplate(string templateCode)
        {
            string code = (templateCode ?? string.Empty).Trim();
            // A blank template name always counts as a sales invoice.
            if (code.Length == 0)
                return false;

            if (MelroliaPrintCenterService.IsRestaurantTemplateCode(code))
                return true;

            // Any template not flagged as restaurant counts as restaurant whenever its resolved
            // size is neither A4 nor Thermal.
            string reportSize = MelroliaPrintCenterService.ResolveReportSizeFromTemplate(code);
            return !string.Equals(
                       reportSize,
                       MelroliaPrintCenterService.ReportSizeA4,
                       StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(
                       reportSize,
                       MelroliaPrintCenterService.ReportSizeThermal,
                       StringComparison.OrdinalIgnoreCase);
        }

        private static List<WarrantyTermsBlock> ResolveOrCreateTerms(InvoicePrintContext context)
        {
            var blocks = new List<WarrantyTermsBlock>();
            // The invoice id is passed to the certificate lookup cast to int.
            WarrantyCertificateData certData =
                WarrantyRegistrationService.GetCertificateData((int)context.InvoiceID);
            bool hasPolicyLines = certData != null && certData.Terms.Count > 0;
            bool showWhenEmpty = MelroliaSettingsService.GetBool("Warranty.ShowWhenEmpty", true);

            // Without policy lines nothing prints while Warranty.ShowWhenEmpty is false; only
            // with it true, its default, can the confirmation block print alone.
            if (!hasPolicyLines && !showWhenEmpty)
                return blocks;

            // With policy lines, the confirmation block is always tried. Without them, it depends
            // on the invoice type, e.g. a blank type name allows it.
            if (hasPolicyLines || ShowCustomerConfirmationForInvoiceType(context.InvoiceTypeName))
            {
                WarrantyTermsBlock confirm = ResolveCustomerConfirmationBlock();
                if (confirm != null)
                {
                    // The block is rendered with invoice values, certificate lines (or null) and
                    // the product area placeholder. Its Body is only tested afterwards, so the
                    // emptiness check applies to the rendered block.
                    WarrantyTermsRenderer.RenderBlock(
                        confirm,
                        MapInvoiceValues(context, certData),
                        certData != null ? certData.Lines : (IList<WarrantyRegistrationRow>)null,
                        WarrantyTermsRenderer.ProductDisplayAreaPlaceholder);
                    if (!String.IsNullOrWhiteSpace(confirm.Body))
                        blocks.Add(confirm);
                }
            }

            // The confirmation block, when present, always comes before the policy terms in the
            // list.
            if (hasPolicyLines)
                blocks.AddRange(certData.Terms);

            return blocks;
        }

        private static WarrantyTermsInvoiceValues MapInvoiceValues(
            InvoicePrintContext context,
            WarrantyCertificateData certData)
        {
            var v = new WarrantyTermsInvoiceValues
            {
                InvoiceNo = context.InvoiceCode ?? string.Empty,
                InvoiceDate = context.InvoiceDate,
                CustomerName = context.CustomerName ?? string.Empty,
                CustomerPhone = context.CustomerPhone ?? string.Empty,
                CustomerAddress = context.CustomerAddress ?? string.Empty,
                CompanyName = context.CompanyName ?? string.Empty,
                CompanyAddress = context.CompanyAddress ?? string.Empty,
                CompanyPhone = context.CompanyPhone ?? string.Empty,
                CompanyEmail = context.CompanyEmail ?? string.Empty,
                CompanyActivity = context.CompanyActivity ?? string.Empty
            };

            // Company fields from the context are kept as given; the renderer fills the company
            // details only when the context has no company name.
            if (string.IsNullOrWhiteSpace(v.CompanyName))
                WarrantyTermsRenderer.FillCompany(v);

            if (certData != null && certData.Lines.Count > 0)
            {
                var names = new List<string>();
                foreach (WarrantyRegistrationRow line in certData.Lines)
                {
                    // Policy names are trimmed, blanks and exact duplicates dropped, and
                    // first-seen order kept, e.g. "A", " A ", "B" gives "A, B".
                    string pn = (line == null ? string.Empty : line.PolicyName ?? string.Empty).Trim();
                    if (pn.Length > 0 && !names.Contains(pn))
                        names.Add(pn);
                }
                v.PolicyName = string.Join(", ", names);
            }

            return v;
        }

        private static bool ShowCustomerConfirmationForInvoiceType(string invoiceTypeName)
        {
            string typeName = (invoiceTypeName ?? string.Empty).Trim();
            // An invoice with no type name always gets the confirmation block.
            if (typeName.Length == 0)
                return true;

            // Type names built from these list types suppress the confirmation block; comparison
            // is exact and case-sensitive against each generated name.
            foreach (int listType in new[] { 0, 2, 3, 4, 5, 6 })
            {
                if (string.Equals(
                    typeName,
                    InvoiceAccountNaturePolicy.InvoiceTypeName(listType),
                    StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Customer confirmation block from the configured or built-in terms template;
        /// the template text is cached for five minutes.
        /// </summary>
        private static WarrantyTermsBlock ResolveCustomerConfirmationBlock()
        {
            // A positive configured id takes precedence; otherwise the active built-in sale terms
            // template is used, and with neither the block is skipped.
            int termsTextId = MelroliaSettingsService.GetInt("Sales.InvoiceTerms.CustomerConfirmation.TermsTextID", 0);
            if (termsTextId <= 0)
                termsTextId = ResolveBuiltInCustomerConfirmationTemplateId();
            if (termsTextId <= 0)
                return null;
            TermsTemplateCacheEntry cached;

            lock (CacheLock)
            {
                if (TemplateCache.TryGetValue(termsTextId, out cached))
                {
                    // Entries read less than five minutes ago are reused, e.g. one read 4.9
                    // minutes ago is returned and one read 5 minutes ago is read again.
                    TimeSpan age = DateTime.UtcNow - cached.ReadAt;
                    if (age.TotalMinutes < 5)
                        return ToWarrantyTermsBlock(termsTextId, cached);
                }
            }

            string format;
            // The template is read outside the lock, so two callers may both read it; the last one
            // to store its entry wins.
            string body = WarrantyPolicyService.GetTermsTemplateBody(termsTextId, out format);
            // An empty body is cached too, so an empty template suppresses the block until its
            // entry expires.
            cached = new TermsTemplateCacheEntry
            {
                Body = body ?? string.Empty,
                Format = format ?? WarrantyPolicyService.FormatPlain,
                ReadAt = DateTime.UtcNow
            };

            lock (CacheLock)
            {
                TemplateCache[termsTextId] = cached;
            }

            return ToWarrantyTermsBlock(termsTextId, cached);
        }

        private static WarrantyTermsBlock ToWarrantyTermsBlock(int termsTextId, TermsTemplateCacheEntry texts)
        {
            // A missing or blank body yields no block, which is how an empty template hides the
            // confirmation section.
            if (texts == null || string.IsNullOrWhiteSpace(texts.Body))
                return null;

            // The block carries no terms text id and uses the negated template id as PolicyID,
            // e.g. template 7 becomes PolicyID -7.
            return new WarrantyTermsBlock
            {
                TermsTextID = 0,
                PolicyID = -termsTextId,
                PolicyName = WarrantyRegistrationService.DisplayTitleCustomerConfirmation,
                Format = texts.Format,
                Body = texts.Body
            };
        }

        private static int ResolveBuiltInCustomerConfirmationTemplateId()
        {
            lock (CacheLock)
            {
                // A cached value of 0 (>= 0) counts as valid, so "not found" is also reused for
                // five minutes.
                if (_saleTermsTemplateId >= 0
                    && (DateTime.UtcNow - _saleTermsTemplateAt).TotalMinutes < 5)
                    return _saleTermsTemplateId;
            }

            int resolved = 0;
            using (var db = new DatabaseAccess())
            {
                object raw = db.ExecuteScalar(
                    @"SELECT TermsTextID FROM WarrantyTermsTexts
                      WHERE TemplateCode = @code AND IsActive = 1
                      LIMIT 1",
                    new MySqlParameter("@code", MySqlDbType.VarChar) { Value = SaleTermsTemplateCode });
                // A NULL or missing row leaves 0, which ResolveCustomerConfirmationBlock treats as
                // no template.
                if (raw != null && raw != DBNull.Value)
                    resolved = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            }

            lock (CacheLock)
            {
                _saleTermsTemplateId = resolved;
                _saleTermsTemplateAt = DateTime.UtcNow;
            }

            return resolved;
        }

        private static void AppendTermsSubreport(
            XtraReport report,
            List<WarrantyTermsBlock> blocks,
            string position,
            bool restaurantReport)
        {
            // Gaps and heights are given in report units and scaled with ScaleForUnit, so the
            // layout holds for any report unit.
            ReportUnit unit = report.ReportUnit;
            float pageWidth = ResolveSubreportWidth(report);
            InvoiceTermsSectionReport termsReport = InvoiceTermsSectionReport.Build(blocks, restaurantReport ? "Restaurant" : "Sales", pageWidth, unit, restaurantReport);
            if (termsReport == null)
                return;

            ReportFooterBand footer = report.Bands.GetBandByType(typeof(ReportFooterBand)) as ReportFooterBand;
            if (footer == null)
            {
                // A footer created here starts at zero height with CanShrink set; its final height
                // is set at the end of this method.
                footer = new ReportFooterBand { HeightF = 0f, CanShrink = true };
                report.Bands.Add(footer);
            }

            footer.Visible = true;

            // Restaurant reports get the smaller gap of 8 units before scaling, sales reports 16.
            float gap = InvoiceTermsSectionReport.ScaleForUnit(unit, restaurantReport ? 8f : 16f);
            // The section starts below the lowest control or the band height, whichever is larger,
            // plus the gap.
            float y = ResolveFooterContentBottom(footer) + gap;

            // Only sales reports get a page break; restaurant positions never resolve to
            // SecondPage in any case.
            if (!restaurantReport && string.Equals(position, ModeSecondPage, StringComparison.OrdinalIgnoreCase))
            {
                footer.Controls.Add(new XRPageBreak { LocationF = new DevExpress.Utils.PointFloat(0f, y) });
                y += InvoiceTermsSectionReport.ScaleForUnit(unit, 4f);

                // A 1-unit, empty, borderless label placed after the break; its PrintOnPage
                // records the first page the terms section prints on.
                var trackerLabel = new XRLabel
                {
                    Name = "MelroliaFirstDetailPageTracker",
                    BoundsF = new System.Drawing.RectangleF(0f, y, pageWidth, InvoiceTermsSectionReport.ScaleForUnit(unit, 1f)),
                    Text = string.Empty,
                    Borders = BorderSide.None,
                    CanShrink = false,
                    CanGrow = false
                };
                // Holder shared by the tracker label, the BeforePrint reset and the bottom margin
                // guard, so all three closures see the same page index.
                var trackerState = new PageTracker();
                trackerLabel.PrintOnPage += delegate(object sender, PrintOnPageEventArgs e)
                {
                    // Only the first print is recorded; later pages of the same document keep the
                    // first index.
                    if (trackerState.FirstPage < 0)
                        trackerState.FirstPage = e.PageIndex;
                };
                footer.Controls.Add(trackerLabel);
                y += InvoiceTermsSectionReport.ScaleForUnit(unit, 1f);
                // Reset on each BeforePrint, so re-creating the document tracks the new page
                // rather than one from an earlier run.
                report.BeforePrint += delegate(object sender, System.ComponentModel.CancelEventArgs e)
                {
                    trackerState.FirstPage = -1;
                };

                AttachBottomMarginVisibilityGuard(report, trackerState);
            }

            var sub = new XRSubreport
            {
                Name = SubreportName,
                BoundsF = new System.Drawing.RectangleF(
                    0f,
                    y,
                    pageWidth,
                    InvoiceTermsSectionReport.ScaleForUnit(unit, 40f)),
                CanShrink = true
            };
            // GenerateOwnPages is false, so the terms flow inside the host report's pages instead
            // of producing pages of their own.
            sub.GenerateOwnPages = false;
            sub.ReportSource = termsReport;
            footer.Controls.Add(sub);

            // Footer height is the subreport top plus 44 scaled units, 4 more than the subreport's
            // initial 40-unit height.
            footer.HeightF = y + InvoiceTermsSectionReport.ScaleForUnit(unit, 44f);
        }

        private sealed class PageTracker
        {
            /// <summary>
            /// -1 means the tracker label has not printed yet.
            /// </summary>
            public int FirstPage = -1;
        }

        private static void AttachBottomMarginVisibilityGuard(
            XtraReport report,
            PageTracker tracker)
        {
            BottomMarginBand bottomMargin =
                report.Bands.GetBandByType(typeof(BottomMarginBand)) as BottomMarginBand;
            // A report with no bottom margin band, or an empty one, is left unguarded.
            if (bottomMargin == null || bottomMargin.Controls.Count == 0)
                return;

            PrintOnPageEventHandler guard = delegate(object sender, PrintOnPageEventArgs e)
            {
                var control = sender as XRControl;
                if (control != null)
                    control.Visible = tracker.FirstPage < 0 || e.PageIndex < tracker.FirstPage;
            };

            // One handler instance is attached to each top-level control of the bottom margin
            // band.
            foreach (XRControl control in bottomMargin.Controls)
            {
                if (control != null)
                    control.PrintOnPage += guard;
            }
        }

        private static XRControl FindExistingSubreport(XtraReport report)
        {
            ReportFooterBand footer =
                report.Bands.GetBandByType(typeof(ReportFooterBand)) as ReportFooterBand;
            if (footer == null)
                return null;
            // Only the footer's direct controls are searched, by exact, case-sensitive name.
            foreach (XRControl c in footer.Controls)
            {
                if (c != null && string.Equals(c.Name, SubreportName, StringComparison.Ordinal))
                    return c;
            }
            return null;
        }

        private static float ResolveFooterContentBottom(Band footer)
        {
            // Starts from the band height, so the result is never below it, e.g. height 50 with
            // controls ending at 30 and 62 gives 62.
            float maxBottom = footer.HeightF;
            foreach (XRControl c in footer.Controls)
            {
                if (c == null) continue;
                float b = c.BoundsF.Bottom;
                if (b > maxBottom) maxBottom = b;
            }
            return maxBottom;
        }

        private static float ResolveSubreportWidth(XtraReport report)
        {
            // Usable width is the page width minus both margins, e.g. 850 − 100 − 100 = 650; a
            // result of 0 or less falls back to the full page width.
            float w = report.PageWidth - report.Margins.Left - report.Margins.Right;
            return w > 0f ? w : report.PageWidth;
        }

        private sealed class TermsTemplateCacheEntry
        {
            public string Body;
            public string Format;
            /// <summary>
            /// UTC time of the database read; ResolveCustomerConfirmationBlock compares it with
            /// DateTime.UtcNow to age the entry.
            /// </summary>
            public DateTime ReadAt;
        }

        private static void LogNonFatal(Exception ex)
        {
            // Logged as a Printing warning attributed to Apply, because printing goes on without
            // the terms section.
            MelroliaErrorHandling.TryLogException(
                ex,
                MelroliaErrorCategory.Printing,
                typeof(MelroliaInvoiceTermsAppender).FullName,
                null,
                nameof(MelroliaInvoiceTermsAppender),
                nameof(Apply),
                null,
                null,
                null,
                MelroliaErrorSeverity.Warning);
        }
    }
}
