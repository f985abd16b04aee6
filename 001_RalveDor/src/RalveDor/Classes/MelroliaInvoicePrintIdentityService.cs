/*
 * Works out the next print serial for an invoice by counting its logged prints, records a
 * delivered print in the audit trail, and reworks a DevExpress invoice report before it renders.
 * Apply reads the print context and picks a compact or standard layout from the template name. It
 * then overwrites the header identity labels, hides the template barcodes, and builds a block of
 * company images plus an identity barcode. On wide landscape pages that block goes into the bottom
 * margin band; otherwise it becomes a sub-band of the report footer. A static set shared by all
 * calls, guarded by a lock, makes sure each broken image slot is logged only once per process.
 */
global using DaqiqInvoicePrintIdentityService = RalveDor.Classes.MelroliaInvoicePrintIdentityService;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>Serial number and restrained official photos for invoice printing.</summary>
    public static class MelroliaInvoicePrintIdentityService
    {
        /// <summary>
        /// Slot keys whose decode failure has already been logged. The set is static, so it lasts
        /// for the whole process and stops repeat warnings across reports. Ordinal comparison means
        /// keys differing only in case are kept apart.
        /// </summary>
        private static readonly HashSet<string> _brokenMediaLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// HashSet is not safe for concurrent writes, so every Add to _brokenMediaLogged goes
        /// through this lock.
        /// </summary>
        private static readonly object _brokenMediaGate = new object();
        /// <summary>
        /// Name of the media block. Apply looks for it at entry so that a report already processed
        /// never gets a second block.
        /// </summary>
        private const string TailName = "MelroliaCompanyPrintMediaTail";

        /// <summary>Resolves the next serial number without mutating it before printing or preview.</summary>
        public static int ResolvePrintCount(int invoiceId)
        {
            // Non-positive ids skip the database and get serial 1.
            if (invoiceId <= 0) return 1;
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // The id is bound as a VarChar string, so it is compared against document_id
                    // as text, using the invariant culture.
                    object raw = db.ExecuteScalar(
                        "SELECT COUNT(*) FROM document_print_log WHERE document_type=@type AND document_id=@id",
                        new MySqlParameter("@type", MySqlDbType.VarChar) { Value = "Invoice" },
                        new MySqlParameter("@id", MySqlDbType.VarChar) { Value = invoiceId.ToString(CultureInfo.InvariantCulture) });
                    // A null or DBNull scalar counts as zero prior prints.
                    long existing = raw == null || raw == DBNull.Value ? 0L : Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                    // The serial is the count plus one, capped at int.MaxValue - 1 so the cast to
                    // int cannot overflow; for example, 3 logged rows give serial 4.
                    return (int)Math.Min(int.MaxValue - 1L, existing + 1L);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a connection error, is logged as a Printing error and the
                // method falls back to serial 1 instead of throwing.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Printing, "ResolvePrintCount", null, "MelroliaInvoicePrintIdentityService", "Invoice print count could not be read.", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                return 1;
            }
        }

        /// <summary>Records a delivered print; preview-only passes do not call this.</summary>
        public static void RecordPrintCompleted(int invoiceId, string invoiceCode, int printNumber)
        {
            // Non-positive ids write no audit entry.
            if (invoiceId <= 0) return;
            // A blank code becomes "INV-" and any other code is trimmed. The number in the message
            // is floored at 1, so a printNumber of 0 logs "count 1".
            string code = string.IsNullOrWhiteSpace(invoiceCode) ? "INV-" : invoiceCode.Trim();
            new AuditTrailService().Log(
                "Invoice",
                "DocumentPrint",
                invoiceId.ToString(CultureInfo.InvariantCulture),
                "Printed " + code + " count " + Math.Max(1, printNumber).ToString(CultureInfo.InvariantCulture),
                global::App.AppSettings2.Default.CurrentUserID);
        }

        /// <summary>Applies the fixed invoice metadata contract, serial and media.</summary>
        public static void Apply(XtraReport report, InvoicePrintContext context)
        {
            // Null arguments leave the report untouched.
            if (report == null || context == null) return;
            // Skip reports that already carry the media tail.
            if (report.Bands.Cast<Band>().Any(b => AllControls(b.Controls).Any(c => c.Name == TailName) || b.SubBands.Any(s => s.Name == TailName))) return;
            // Records whether pages were already generated, so the report is rebuilt with
            // CreateDocument at each exit only when an earlier render exists.
            bool hadPages = report.Pages.Count > 0;

            RalveDor.AppClasses.SystemTools.MelroliaFontProvider.Initialize();
            // Layout constants are scaled by 2.54 for tenths-of-a-millimetre reports and by 1
            // otherwise, so 400f * unit is 400 units, or 1016 tenths of a millimetre.
            float unit = report.ReportUnit == DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter ? 2.54f : 1f;
            // Printable width between the left and right margins; every horizontal position below
            // is measured within it.
            float contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // Only pages wider than 400 scaled units get the wide-column and header repositioning
            // paths; narrower pages take the shrink-to-fit path for the quantity cells.
            bool allowWideInvoiceColumns = contentWidth > 400f * unit;

            // An explicit appearance in the context wins over the stored one.
            MelroliaInvoicePrintAppearanceOptions appearance = context.AppearanceOptions ?? MelroliaInvoicePrintAppearanceStore.Load();
            string reportName = context.ReportTemplateName ?? report.GetType().Name;
            // Compact layout is detected purely by template name; for example, any name containing
            // "58mm" or ending in "WSS" counts as compact.
            bool compactInvoiceFormat = reportName.IndexOf("Compact", StringComparison.OrdinalIgnoreCase) >= 0
                || reportName.EndsWith("WSS", StringComparison.OrdinalIgnoreCase)
                || reportName.EndsWith("76mm", StringComparison.OrdinalIgnoreCase)
                || reportName.IndexOf("58mm", StringComparison.OrdinalIgnoreCase) >= 0;
            // Without an explicit key, the binding key follows the detected layout; the binding it
            // returns decides which company images are shown.
            string bindingKey = string.IsNullOrWhiteSpace(context.DocumentBindingKey)
                ? (compactInvoiceFormat ? "InvoiceCompact" : "InvoiceStandard")
                : context.DocumentBindingKey;
            RalveDor.Models.DaqiqDocumentPrintBinding binding = RalveDor.Models.MelroliaPrintCenterService.GetBinding(bindingKey);
            MelroliaReportBrandingGuard.BindProfileKey(report, bindingKey);
            // Reprints get a watermark carrying the context's print count.
            if (context.IsReprint)
                RalveDor.AppReports.Common.DaqiqDraftWatermark.ApplyReprint(report, context.PrintCount);

            // Hide template barcodes; the identity barcode is added to the media tail.
            foreach (Band band in report.Bands)
                foreach (XRControl control in AllControls(band.Controls))
                {
                    // On narrow pages, capacity and quantity cells stay on one line and shrink
                    // their text instead of wrapping or growing.
                    if (!allowWideInvoiceColumns && control is XRTableCell measurableCell
                        && (control.Name == "DetailCapacity" || control.Name == "DetailCapacityUnit"
                            || control.Name == "DetailQty" || control.Name == "DetailQtyUnit"))
                    {
                        control.WordWrap = false;
                        control.CanGrow = false;
                        measurableCell.TextFitMode = TextFitMode.ShrinkOnly;
                    }
                    if (control is XRBarCode) { control.Visible = false; control.WidthF = control.HeightF = 0f; }
                    // Only header-band controls whose name metadataValue recognises are filled
                    // from the context.
                    if (band is ReportHeaderBand)
                    {
                        // Contract identity always comes from operating settings.
                        string settingValue = metadataValue(control.Name, context);
                        // A blank context value leaves the template text in place. In compact
                        // format a non-blank value is further replaced by the ContactFormatter
                        // value for the same field.
                        if (!string.IsNullOrWhiteSpace(settingValue))
                        {
                            if (compactInvoiceFormat)
                            {
                                if (control.Name == "lblName") settingValue = global::App.ContactFormatter.GetCompanyName();
                                else if (control.Name == "lblProv") settingValue = global::App.ContactFormatter.GetAddress();
                                else if (control.Name == "lblPhone") settingValue = global::App.ContactFormatter.GetPhone();
                                else if (control.Name == "lblAct") settingValue = global::App.ContactFormatter.GetActivity();
                            }
                            control.Text = settingValue;
                        }
                    }
                    // Header geometry is changed only on wide pages.
                    if (allowWideInvoiceColumns && band is ReportHeaderBand)
                    {
                        // In compact format the header panel is pushed to the right edge with a
                        // 5-unit gap; otherwise it sits at a fixed left offset.
                        if (control.Name == "header_panel") control.LeftF = compactInvoiceFormat ? (contentWidth - control.WidthF - 5f * unit) : 19.32567f * unit;
                        if (isHeaderMetadataControl(control.Name))
                        {
                            // AutoWidth is turned off so the explicit widths set below are not
                            // recalculated from the text.
                            if (control is XRLabel label) label.AutoWidth = false;
                            if (compactInvoiceFormat)
                            {
                                // Contract layout is intentionally LTR inside allocated boxes.
                                control.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
                                control.TextAlignment = TextAlignment.MiddleLeft;
                                control.StylePriority.UseTextAlignment = true;
                                // Compact non-customer labels start at 18 units and take at least
                                // 200 units or 65% of the width, so a 750-unit page gives them
                                // 487.5.
                                if (!control.Name.StartsWith("LblCus", StringComparison.OrdinalIgnoreCase))
                                {
                                    control.LeftF = 18f * unit;
                                    control.WidthF = Math.Max(200f * unit, contentWidth * 0.65f);
                                }
                            }
                            else if (control.Name.StartsWith("LblCus", StringComparison.OrdinalIgnoreCase))
                            {
                                // Customer labels are right-aligned but keep their template
                                // position and width.
                                control.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
                                control.TextAlignment = TextAlignment.MiddleRight;
                                control.StylePriority.UseTextAlignment = true;
                            }
                            else
                            {
                                // Company values are right-aligned within the remaining width.
                                control.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
                                control.TextAlignment = TextAlignment.MiddleRight;
                                control.StylePriority.UseTextAlignment = true;
                                // Company labels span from about 27% to about 97.4% of the width;
                                // for 750 units that is left 202.76 and width 527.94.
                                control.LeftF = contentWidth * 0.2703453f;
                                control.WidthF = contentWidth * 0.97426f - control.LeftF;
                            }
                        }
                    }
                }

            // Company media is loaded once per Apply, and its three images are all read from this
            // one instance.
            CompanyPrintMedia media = CompanyPrintMedia.Load();
            // Every image decoded for this report is collected here so it can be disposed with the
            // report; the picture boxes still reference these images while pages render.
            List<Image> images = new List<Image>();
            // The sub-band starts with zero height; its final height is set from the y cursor once
            // all controls are placed.
            SubBand tail = new SubBand
            {
                Dpi = report.Dpi,
                Name = "MelroliaCompanyPrintMediaTail",
                HeightF = 0f,
                KeepTogether = true
            };
            report.Disposed += (sender, args) =>
            {
                foreach (Image image in images)
                    image.Dispose();
            };

            // The side-by-side layout needs both a wide printable area and a landscape page.
            bool horizontalText = allowWideInvoiceColumns && report.PageHeight < report.PageWidth;
            if (horizontalText && compactInvoiceFormat)
                normalizeSharedHeader(report);
            // The right-hand barcode column is the smaller of 300 units and 40% of the width; for
            // 750 units that is 300, which leaves 440 for the images after the 10-unit gap.
            float qrColumnWidth = horizontalText ? Math.Min(300f * unit, contentWidth * 0.4f) : 0f;
            float slotWidth = (horizontalText ? contentWidth - qrColumnWidth - 10f * unit : contentWidth);
            float mediaPhotoHeight = (horizontalText ? 52f : 82f) * unit;
            // y is the vertical cursor inside the block and starts 4 units down.
            float y = 4f * unit;
            // Decode each effective asset exactly once. A broken asset may hide itself but never breaks a later one.
            Image social = binding.ShowSocialQr ? decodeStoredImage(media.SocialQrImage, "SocialQr", images) : null;
            Image stamp = binding.ShowStamp ? decodeStoredImage(media.StampImage, "Stamp", images) : null;
            Image signature = binding.ShowSignature ? decodeStoredImage(media.SignatureImage, "Signature", images) : null;
            // Only images that actually decoded share the width, so a missing stamp leaves two
            // slots rather than an empty gap.
            int visibleAssetCount = (social != null ? 1 : 0) + (stamp != null ? 1 : 0) + (signature != null ? 1 : 0);
            if (visibleAssetCount > 0)
            {
                // Company asset order is fixed: QR, stamp, signature.
                // Each is centered on its own equal share of the selected row/column.
                float assetSlotWidth = slotWidth / visibleAssetCount;
                float slotTop = y;
                float mediaX = 0f;
                addPicture(tail, social, "MelroliaCompanySocialQr", compactInvoiceFormat ? "QR" : "Social QR", ref mediaX, slotTop, assetSlotWidth, unit, mediaPhotoHeight, true);
                addPicture(tail, stamp, "MelroliaCompanyStamp", compactInvoiceFormat ? "Seal" : "Stamp", ref mediaX, slotTop, assetSlotWidth, unit, mediaPhotoHeight, false);
                addPicture(tail, signature, "MelroliaCompanySignature", compactInvoiceFormat ? "Sign" : "Signature", ref mediaX, slotTop, assetSlotWidth, unit, mediaPhotoHeight, false);
                // In portrait the barcode goes below the images, so y skips past the photo, its
                // caption and a small gap. In landscape the barcode sits beside the images at the
                // same top.
                if (!horizontalText) y += mediaPhotoHeight + 22f * unit;
            }

            // The barcode encodes the invoice reference, falling back to the invoice code when the
            // reference is empty or just "-".
            string barcodeSource = (context.InvoiceReference ?? string.Empty).Trim();
            if (barcodeSource.Length == 0 || barcodeSource == "-") barcodeSource = (context.InvoiceCode ?? string.Empty).Trim();
            if (appearance.ShowBarcode && barcodeSource.Length > 0)
            {
                // In landscape the barcode fills the right column and is right-aligned; otherwise
                // it is at most 360 units wide and centred.
                float barcodeWidth = horizontalText ? qrColumnWidth : Math.Min(contentWidth - 16f * unit, 360f * unit);
                bool compactQr = string.Equals(appearance.BarcodeMode, "QrCode", StringComparison.OrdinalIgnoreCase);
                // QR mode uses a fixed 76-unit width and a 92-unit height whatever the
                // orientation.
                if (compactQr) barcodeWidth = 76f * unit;
                XRBarCode barcode = new XRBarCode
                {
                    Dpi = report.Dpi,
                    Name = "MelroliaInvoiceIdentityQr",
                    Text = barcodeSource,
                    AutoModule = true,
                    ShowText = true,
                    Font = new DXFont("Arial", 9f),
                    ForeColor = Color.Black,
                    BackColor = Color.White,
                    Padding = new PaddingInfo(8, 8, 4, 4, report.Dpi),
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    BoundsF = new RectangleF(horizontalText ? contentWidth - barcodeWidth : (contentWidth - barcodeWidth) / 2f, y, barcodeWidth, (compactQr ? 92f : horizontalText ? 42f : 62f) * unit),
                    Symbology = compactQr ? (BarCodeGeneratorBase)new QRCodeGenerator() : new Code128Generator()
                };
                tail.Controls.Add(barcode);
                // y advances by the barcode height plus 6 units, for example 62 + 6 = 68 in
                // portrait Code128.
                y += (compactQr ? 98f : horizontalText ? 48f : 68f) * unit;
            }

            // When nothing was added, only the header changes remain, and the method returns early
            // without adding any band.
            if (tail.Controls.Count == 0) { if (hadPages) report.CreateDocument(); return; }
            if (horizontalText)
            {
                // Append the block to the bottom margin band so it stays clear of the
                // generated content pages.
                var footer = report.Bands.OfType<BottomMarginBand>().FirstOrDefault();
                // Without a bottom margin band, the landscape case falls through to the footer
                // sub-band path below.
                if (footer != null)
                {
                    // The reserved height covers the barcode and, when images exist, photo plus
                    // caption. For example, in landscape with images, y is 4 + 48 = 52 while 52 +
                    // 26 = 78, so 78 is reserved.
                    float reserved = Math.Max(y, visibleAssetCount > 0 ? mediaPhotoHeight + 26f * unit : 0f);
                    // Existing visible controls, other than the hidden barcodes, are pushed below
                    // the reserved area plus a 4-unit gap.
                    foreach (XRControl existing in footer.Controls)
                        if (existing.Visible && !(existing is XRBarCode))
                            existing.TopF = Math.Max(existing.TopF, reserved + 4f * unit);

                    // The panel reuses the tail name so the entry check finds it on a second call.
                    XRPanel panel = new XRPanel
                    {
                        Dpi = report.Dpi,
                        Name = "MelroliaCompanyPrintMediaTail",
                        BoundsF = new RectangleF(0f, 0f, contentWidth, reserved),
                        Borders = BorderSide.None,
                        BackColor = Color.White
                    };
                    // The collection is copied with ToArray because controls are removed from it
                    // inside the loop.
                    foreach (XRControl control in tail.Controls.Cast<XRControl>().ToArray())
                    {
                        tail.Controls.Remove(control);
                        panel.Controls.Add(control);
                    }
                    footer.Controls.Add(panel);
                    // The margin band grows to fit its lowest visible control plus 3 units, and
                    // never shrinks.
                    footer.HeightF = Math.Max(
                        footer.HeightF,
                        footer.Controls.Cast<XRControl>().Where(control => control.Visible).Max(control => control.BottomF) + 3f * unit);
                    // The emptied sub-band was never attached to the report, so it is disposed
                    // here.
                    tail.Dispose();
                    if (hadPages) report.CreateDocument();
                    return;
                }
            }
            // The tail's height equals the final cursor, so it exactly encloses the images and the
            // barcode.
            tail.HeightF = y;
            ReportFooterBand footerBand = report.Bands.OfType<ReportFooterBand>().FirstOrDefault();
            // Reports without a footer get an empty, zero-height one to carry the sub-band.
            if (footerBand == null)
            {
                footerBand = new ReportFooterBand { Dpi = report.Dpi, HeightF = 0f };
                report.Bands.Add(footerBand);
            }
            // Attached as a sub-band, the block prints after the footer content, and the entry
            // check finds it by sub-band name.
            footerBand.SubBands.Add(tail);
            if (hadPages) report.CreateDocument();
        }

        private static void normalizeSharedHeader(XtraReport report)
        {
            // Positions here are raw numbers not multiplied by unit, and each label is recognised
            // by the same case-insensitive test used in Apply.
            ReportHeaderBand header = report.Bands.OfType<ReportHeaderBand>().FirstOrDefault();
            if (header != null)
            {
                foreach (XRControl control in header.Controls)
                    if (isHeaderMetadataControl(control.Name))
                    {
                        // The company name uses 14pt and the other metadata labels 10pt, all bold.
                        // The four known labels are stacked 26 units apart, at 2, 28, 54 and 80.
                        control.Font = new DXFont("Arial", control.Name == "lblName" ? 14f : 10f, DXFontStyle.Bold);
                        control.HeightF = 24f;
                        control.LeftF = 18f;
                        control.WidthF = 480f;
                        control.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
                        control.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
                        if (control.Name == "lblName") control.TopF = 2f;
                        else if (control.Name == "lblProv") control.TopF = 28f;
                        else if (control.Name == "lblPhone") control.TopF = 54f;
                        else if (control.Name == "lblAct") control.TopF = 80f;
                    }
                    else if (control.Name == "header_panel") { control.TopF = 2f; control.HeightF = 100f; control.LeftF = 577f; }
                    else if (control.Name == "Cus_Mov_Lbl" || control.Name == "Cus_There_Money_Lbl") { control.TopF = 108f; control.HeightF = 32f; control.Font = new DXFont("Arial", 10f); }
                    else if (control is XRPanel)
                    {
                        // Children of any other header panel are snapped into two rows: those
                        // above 20 units go to 2, the rest to 27, each 25 tall.
                        control.TopF = 144f; control.HeightF = 56f;
                        foreach (XRControl c in control.Controls) { c.TopF = c.TopF < 20f ? 2 : 27; c.HeightF = 25; c.Font = new DXFont("Arial", 10f); }
                    }
                // The header height is fixed at 205, just below the lowest panel edge of 144 + 56
                // = 200.
                header.HeightF = 205f;
            }

            ReportFooterBand footer = report.Bands.OfType<ReportFooterBand>().FirstOrDefault();
            if (footer != null)
            {
                foreach (XRTable table in footer.Controls.OfType<XRTable>())
                {
                    // Each footer table gets 22 units per row, so a 4-row table becomes 88 tall.
                    table.HeightF = table.Rows.Count * 22f;
                    foreach (XRTableRow row in table.Rows)
                        foreach (XRTableCell cell in row.Cells)
                            cell.Font = new DXFont("Arial", 9f);
                }
                XRControl note = footer.Controls.Cast<XRControl>().FirstOrDefault(control => control.Name == "Footer_Note_Lbl");
                if (note != null) { note.TopF = 112f; note.HeightF = 20f; }
                // The footer height is fixed at 135, just past the note's bottom edge of 112 + 20
                // = 132.
                footer.HeightF = 135f;
            }
        }

        /// <summary>Maps only stable metadata names to settings-owned identity.</summary>
        private static string metadataValue(string controlName, InvoicePrintContext c)
        {
            // Names are matched case-sensitively here, unlike isHeaderMetadataControl; any other
            // name returns null, which leaves the control's text unchanged.
            if (controlName == "lblName") return c.CompanyName;
            if (controlName == "lblAct") return c.CompanyActivity;
            if (controlName == "lblPhone") return c.CompanyPhone;
            if (controlName == "lblProv") return c.CompanyAddress;
            return null;
        }

        private static bool isHeaderMetadataControl(string name)
        {
            // A null name fails every equality test and is treated as empty for the prefix test,
            // so it returns false.
            return string.Equals(name, "lblName", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "lblAct", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "lblPhone", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "lblProv", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Comp_Name_Lbl", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Comp_Act_Lbl", StringComparison.OrdinalIgnoreCase)
                || (name ?? string.Empty).StartsWith("LblCus", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Depth-first, pre-order walk that yields each control before its nested children, at any
        /// depth.
        /// </summary>
        private static IEnumerable<XRControl> AllControls(XRControlCollection controls)
        {
            foreach (XRControl control in controls)
            {
                yield return control;
                foreach (XRControl child in AllControls(control.Controls)) yield return child;
            }
        }

        /// <summary>Decodes one effective stored image and reports only a sanitized, contextual warning.</summary>
        private static Image decodeStoredImage(byte[] bytes, string slotKey, List<Image> owned)
        {
            // Absent or empty bytes give null without logging, so an unconfigured image simply
            // does not appear.
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                // Only successfully decoded images are added to the owned list, which the caller
                // disposes with the report.
                Image image = CompanyPrintMedia.Decode(bytes, slotKey);
                if (image != null) owned.Add(image);
                return image;
            }
            catch (Exception ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex) || ex is System.ArgumentException || ex is OutOfMemoryException)
            {
                // HashSet.Add returns false for a slot key already seen, so only the first failure
                // per slot is logged, as a Warning.
                bool firstFailure;
                lock (_brokenMediaGate) { firstFailure = _brokenMediaLogged.Add(slotKey ?? string.Empty); }
                if (firstFailure)
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(new InvalidOperationException("Stored print image '" + slotKey + "' is missing or unreadable; It is omitted from printed output. " + ex.Message, ex), RalveDor.Models.DaqiqErrorCategory.Printing, "MelroliaInvoicePrintIdentityService.Apply", null, "MelroliaInvoicePrintIdentityService", "Stored print image '" + slotKey + "' is missing or unreadable.", "Stored print media issue with '" + slotKey + "'; Printed invoice omitted that optional image.", null, null, RalveDor.Models.DaqiqErrorSeverity.Warning);
                // Returning null drops this image from the layout without affecting the other
                // slots.
                return null;
            }
        }

        /// <summary>Adds one image plus its caption, centered in its allocated slot.</summary>
        private static void addPicture(SubBand tail, Image image, string controlName, string caption, ref float x, float y, float slotWidth, float unit, float photoHeight, bool firstSlot)
        {
            // A null image adds nothing and leaves x where it is.
            if (image == null) return;
            // Keep each label as a direct child of the appended SubBand.
            float width = Math.Min(slotWidth - 12f * unit, firstSlot ? photoHeight : 130f * unit);
            // The picture is centred horizontally within its slot, and zoom sizing keeps its
            // aspect ratio.
            tail.Controls.Add(new XRPictureBox
            {
                Dpi = tail.Dpi,
                Name = controlName,
                Image = image,
                Sizing = ImageSizeMode.ZoomImage,
                BoundsF = new RectangleF(x + (slotWidth - width) / 2f, y, width, photoHeight)
            });
            // The caption spans the whole slot, 2 units below the photo and 18 tall, which is why
            // the portrait layout advances y by the photo height plus 22.
            tail.Controls.Add(new XRLabel
            {
                Dpi = tail.Dpi,
                Name = controlName + "Caption",
                Text = caption,
                Font = new DXFont("Arial", 9f), ForeColor = Color.Black, BackColor = Color.White,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No,
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                BoundsF = new RectangleF(x, y + photoHeight + 2f * unit, slotWidth, 18f * unit)
            });
            // Moving x forward by one slot puts the next image in the next equal share.
            x += slotWidth;
        }
    }
}
