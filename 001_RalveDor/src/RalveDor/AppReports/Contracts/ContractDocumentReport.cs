/*
 * Lays out one contract as a DevExpress A4 right-to-left report, with the contract body taken from
 * RTF. Build sets up the page and calls Populate, which adds the bands in this order: company
 * masthead, title and details card, RTF body, a footer with the signature block, and a page
 * footer. The official flag decides what else prints: a Draft print (official false) also gets the
 * annex tables and, when watermark text is given, a diagonal watermark. AppendAnnexes passes a
 * running Y coordinate through AddGridTable, which returns the next free Y, and then sizes the
 * footer band to that Y. TrimOrFallback and JoinNonEmpty are the shared text helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using App;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Contracts
{
    /// <summary>
    /// The contract itself (with its annexes) as a printable A4/RTL document.
    /// Shared by the <i>Draft</i> print (carries the watermark and the annex tables)
    /// and the <i>Official</i> print via <see cref="Build"/>.
    /// </summary>
    public sealed class ContractDocumentReport : XtraReport
    {
        // Printable body width between the left and right margins.
        private const float PageBody = 735f;

        // Colour of the rules and table/box borders.
        private static readonly Color LineColor = Color.FromArgb(90, 90, 90);

        /// <summary>
        /// The table header-band fill — a muted light-gray used by the annex tables
        /// (Milestones, Amendments).
        /// </summary>
        private static readonly Color HeadBack = Color.FromArgb(240, 242, 246);

        /// <summary>
        /// The constructor is private, so the only way to get an instance is through Build, which
        /// applies the page settings before any band is added.
        /// </summary>
        private ContractDocumentReport()
        {
        }

        /// <summary>
        /// Builds the contract document from the loaded aggregate. <paramref name="doc"/>
        /// null/empty-header → returns null (defensive — the caller checks first).
        /// <paramref name="rtfBody"/> is the contract body as RTF; when empty the report
        /// prints a clear placeholder instead of a blank body.
        /// </summary>
        public static ContractDocumentReport Build(ContractDocument doc, string rtfBody,
            bool official, string verificationFooter = null, string watermark = null)
        {
            // Returns null rather than throwing, so callers must handle a null report. Populate
            // dereferences Header throughout, which is why the guard must run before anything
            // else.
            if (doc == null || doc.Header == null) return null;
            // Every coordinate in this class is in hundredths of an inch. A4 is about 827 of these
            // wide; the two 45 side margins leave about 737, so the 735 PageBody stays just
            // inside.
            var r = new ContractDocumentReport
            {
                ReportUnit = ReportUnit.HundredthsOfAnInch,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new DevExpress.Drawing.DXMargins(45f, 45f, 40f, 45f),
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = RightToLeftLayout.Yes,
                Font = new DXFont(UiStrings.DefaultFontFamily(), 10f)
            };
            // Populate runs on a report whose paper, margins, RTL settings and base font are
            // already set.
            r.Populate(doc, rtfBody, official, verificationFooter, watermark);
            // If Title is blank, the name is just the fixed prefix plus DisplayNo. Otherwise the
            // trimmed title follows after UiStrings.PayTypeSeparator. For example, DisplayNo "12"
            // and Title " Supply " give prefix + "12" + separator + "Supply".
            r.DisplayName = "عقد " + doc.Header.DisplayNo +
                            (string.IsNullOrWhiteSpace(doc.Header.Title) ? string.Empty : UiStrings.PayTypeSeparator() + doc.Header.Title.Trim());
            return r;
        }

        /// <summary>
        /// Adds bands to this instance and expects document.Header to be non-null, which Build
        /// checks. The optional footer and watermark arguments only matter when they are not blank.
        /// </summary>
        private void Populate(ContractDocument document, string rtfBody, bool official,
            string verificationFooter = null, string watermark = null)
        {
            ContractHeader h = document.Header;

            // ---- Page header — masthead: logo, company name and contact line,
            // with an accent line underneath.
            var header = new PageHeaderBand { HeightF = 86f };
            // The masthead goes into the page header band, so it repeats at the top of every page
            // rather than only on the first.
            AddCompanyMasthead(header);
            Bands.Add(header);

            // ---- Report header — title + the contract details card.
            var report = new ReportHeaderBand { HeightF = 104f };
            // The title row spans the full body width. When Title is blank it shows a fixed
            // fallback word.
            report.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 4, PageBody, 32),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 18f, DevExpress.Drawing.DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = string.IsNullOrWhiteSpace(h.Title) ? "عقد" : h.Title.Trim()
            });
            // The city comes from ContractService.DefaultCity() and not from the contract itself.
            // A blank city prints a dash.
            report.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 40, PageBody, 22),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 11.5f, DevExpress.Drawing.DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = "رقم العقد: " + h.DisplayNo + " | محرر في: " +
                       ContractDisplay.Date(h.ContractDate) + " | بمدينة " + TrimOrFallback(ContractService.DefaultCity(), "—")
            });
            // The representative, current value and start/end dates share one muted line. A blank
            // PartyRepresentative prints a dash.
            report.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 64, PageBody, 20),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f),
                ForeColor = Color.DimGray,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = "الجهة الممثَّلة: " + TrimOrFallback(document.Header.PartyRepresentative, "—") + "  |  قيمة العقد: " + ContractDisplay.Money(h.CurrentValue) + "  |  من " + ContractDisplay.Date(h.StartDate) + " إلى " + ContractDisplay.Date(h.EndDate)
            });
            // The rule at y 90 sits below the last label, which ends at 84, and stays inside the
            // 104-high band.
            report.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0, 90, PageBody, 4),
                ForeColor = LineColor, LineWidth = 1f
            });
            Bands.Add(report);

            // ---- Detail — contract body, rendered from the stored RTF.
            var detail = new DetailBand { HeightF = 60f };
            // CanGrow and CanShrink let this control, and so the detail band, follow the real
            // length of the body. The 52-high bounds are only a starting size.
            var body = new XRRichText
            {
                BoundsF = new RectangleF(0, 4, PageBody, 52),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5f),
                RightToLeft = RightToLeft.Yes,
                CanGrow = true, CanShrink = true
            };
            // Only a null or empty string takes the placeholder branch. A whitespace-only string
            // still goes to the Rtf setter.
            if (!string.IsNullOrEmpty(rtfBody))
            {
                try { body.Rtf = rtfBody; }
                catch (Exception ex)
                {
                    // Malformed RTF must not fail the whole print — fall back to plain
                    // text so the parties still get their body — but leave a trace, else
                    // a broken template silently prints with no sign of the failure.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing,
                        "تعذَّر تحميل نص العقد من التنسيق المنسَّق — طُبِع نصٌّ عاديٌّ.",
                        null, nameof(ContractDocumentReport), nameof(Populate), null, null, null,
                        MelroliaErrorSeverity.Warning);
                    // After the logged warning, the body shows a fixed notice instead of the
                    // stored text.
                    body.Text = "(تعذَّر عرض نص العقد من قالبه — راجع مُدخِل البيانات)";
                }
            }
            else
            {
                // An empty body prints a placeholder that points to the template manager, so the
                // page is never blank.
                body.Text = "(نص العقد يُستكمل في قالب المنتج — أضِف بنوده من مدير القوالب)";
            }
            detail.Controls.Add(body);
            Bands.Add(detail);

            // ---- Report footer — signature block, then on the Draft print the annex
            // tables, which open on a page of their own.
            var rf = new ReportFooterBand { HeightF = 130, CanShrink = true };
            // The signature block fills the top 130 units of the footer, and the annex tables
            // start below that at y 140. The order of these two calls matters.
            BuildSignatureBlock(rf, document);
            // An official print skips the annexes, so the footer keeps its 130 height and can
            // shrink.
            if (!official) AppendAnnexes(rf, document);
            Bands.Add(rf);

            // ---- Page footer — page number, contract number with the optional
            // verification line, and the region line.
            var pf = new PageFooterBand { HeightF = 46f };
            // A thin rule along the top of the page footer separates it from the body.
            pf.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0, 2, PageBody, 3),
                ForeColor = LineColor, LineWidth = 1f
            });
            // Prints page "n of total" using the format from UiStrings. It takes the first 200
            // units of the row.
            pf.Controls.Add(new XRPageInfo
            {
                BoundsF = new RectangleF(0, 8, 200, 16),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                ForeColor = Color.DimGray,
                PageInfo = PageInfo.NumberOfTotal,
                TextFormatString = UiStrings.PageNumberFormat(),
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(6, 0, 0, 0)
            });
            // Starts at x 200 and is 535 wide, so it ends exactly at PageBody (735). The
            // verification text is added after a separator only when it is not blank.
            pf.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(200, 8, 535, 16),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                ForeColor = Color.DimGray,
                TextAlignment = TextAlignment.MiddleLeft,
                Text = "رقم العقد: " + h.DisplayNo +
                       (string.IsNullOrWhiteSpace(verificationFooter) ? string.Empty
                           : " | " + verificationFooter)
            });
            // Region footer — pinned to the page bottom, under the page-number
            // row so neither gets clipped.
            pf.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 26, PageBody, 16),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8f),
                ForeColor = Color.Gray,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = MelroliaAppInfo.RegionOperating
            });
            // The page footer is added last and prints at the bottom of every page.
            Bands.Add(pf);

            // ---- Draft watermark — printed only on the unofficial Draft print.
            if (!official && !string.IsNullOrWhiteSpace(watermark))
            {
                // The watermark needs two conditions: a Draft print and non-blank watermark text.
                // An official print never carries one, even when text is passed.
                Watermark.Text = watermark;
                Watermark.TextDirection = DevExpress.XtraPrinting.Drawing.DirectionMode.ForwardDiagonal;
                Watermark.Font = new DXFont(UiStrings.DefaultFontFamily(), 64f, DevExpress.Drawing.DXFontStyle.Bold);
                Watermark.ForeColor = Color.FromArgb(230, 60, 60);
                // Transparency runs from 0 to 255, so 205 makes the red text faint. With
                // ShowBehind false it is drawn over the content instead of under it.
                Watermark.TextTransparency = 205;
                Watermark.ShowBehind = false;
            }
        }

        /// <summary>
        /// Company masthead: the logo, the company name and its activity/address/phone
        /// line, with an accent line underneath.
        /// </summary>
        private static void AddCompanyMasthead(DevExpress.XtraReports.UI.Band band)
        {
            // The logo starts at x 630 and is 105 wide, so it ends at PageBody (735). The 620-wide
            // text labels leave a 10-unit gap before it.
            band.Controls.Add(new XRPictureBox
            {
                BoundsF = new RectangleF(630, 0, 105, 62),
                Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage,
                Image = MelroliaCompanyIdentity.Logo()
            });
            // If the settings object or ComName is missing, the name row prints empty.
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 0, 620, 28),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 15f, DevExpress.Drawing.DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleRight,
                Text = AppSettings2.Default?.ComName ?? string.Empty
            });
            // JoinNonEmpty drops blank settings, so a missing address or phone leaves no doubled
            // or trailing separators.
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 30, 620, 18),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9f),
                ForeColor = Color.DimGray,
                TextAlignment = TextAlignment.MiddleRight,
                Text = JoinNonEmpty(UiStrings.ArabicWordsSeparator(), new[]
                {
                    AppSettings2.Default?.ComActivity, AppSettings2.Default?.ComAddress,
                    AppSettings2.Default?.ComPhone
                })
            });
            // Accent line under the masthead.
            band.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0, 70, PageBody, 4),
                ForeColor = LineColor, LineWidth = 1f
            });
        }

        // Signature block: our side and the other party side by side, each with its
        // representative and title, followed by the print date and the printing user.
        private static void BuildSignatureBlock(Band rf, ContractDocument document)
        {
            // The header is non-null here because Build returns before Populate when it is
            // missing.
            ContractHeader h = document.Header;
            // Our side carries the configured company name, on a sale or a purchase contract.
            string ourName = TrimOrFallback(AppSettings2.Default?.ComName, "شركة النخبة للأنظمة");
            // Each blank representative or title value falls back to the same generic title text,
            // so no line is left empty.
            string ourRep = TrimOrFallback(h.OurRepresentative, "الممثل العام");
            string ourPos = TrimOrFallback(h.OurTitle, "الممثل العام");
            string partyRep = TrimOrFallback(h.PartyRepresentative, "الممثل العام");
            string partyPos = TrimOrFallback(h.PartyTitle, "الممثل العام");

            // (735 − 20) / 2 = 357.5. The first column covers 0..357.5 and the second covers
            // 377.5..735, with a 20-unit gap between them.
            float half = 357.5f;
            // The heading carries a top border, which also acts as the rule separating the body
            // from the signatures.
            rf.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 8, PageBody, 22),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 11f, DevExpress.Drawing.DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Borders = BorderSide.Top, BorderColor = LineColor, BorderWidth = 1f,
                Text = "طرفا هذا العقد"
            });
            // PartyBox is 68 high, so a box placed at y 34 ends at 102. That leaves room for the
            // print-date line at 108, which ends at 126, inside the 130 band.
            rf.Controls.Add(PartyBox(0, 34, half, "المتعاقد: " + ourName,
                "الممثَّل بموجب الإثبات: " + ourRep, "الصفة: " + ourPos));
            // The other party's name comes from document.PartyName rather than from the header. A
            // blank name prints a dash.
            rf.Controls.Add(PartyBox(half + 20, 34, half, "الطرف الآخر: " + TrimOrFallback(document.PartyName, "—"),
                "الممثَّل بموجب الإثبات: " + partyRep, "الصفة: " + partyPos));
            // DateTime.Now is read when the report is built, not when it is printed or exported
            // later.
            rf.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 108, PageBody, 18),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                ForeColor = Color.DimGray,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = "جرى إعداد هذه النسخة بتاريخ " + MelroliaFormats.FormatDate(DateTime.Now) +
                       " بواسطة: " + TrimOrFallback(AppSettings2.Default?.CurrUserFullName, "—")
            });
        }

        /// <summary>
        /// One party's column of the signature block — a borderless XRPanel with a bold
        /// title, two centred lines and the signature line.
        /// </summary>
        private static XRPanel PartyBox(float x, float y, float w, string title, string line1, string line2)
        {
            // The four rows sit at y 0, 20, 36 and 52. The last one is 16 high and ends at 68,
            // matching the panel height. Every row spans the full width w.
            return new XRPanel
            {
                BoundsF = new RectangleF(x, y, w, 68),
                Borders = BorderSide.None,
                Controls =
                {
                    new XRLabel { BoundsF = new RectangleF(0, 0, w, 18),
                        Font = new DXFont(UiStrings.DefaultFontFamily(), 10f, DevExpress.Drawing.DXFontStyle.Bold),
                        TextAlignment = TextAlignment.MiddleCenter, Text = title },
                    new XRLabel { BoundsF = new RectangleF(0, 20, w, 16),
                        Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f),
                        TextAlignment = TextAlignment.MiddleCenter, Text = line1 },
                    new XRLabel { BoundsF = new RectangleF(0, 36, w, 16),
                        Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f),
                        TextAlignment = TextAlignment.MiddleCenter, Text = line2 },
                    new XRLabel { BoundsF = new RectangleF(0, 52, w, 16),
                        Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f),
                        TextAlignment = TextAlignment.MiddleCenter, Text = "التوقيع:" }
                }
            };
        }

        // ----- Annex tables: Milestones (المراحل) and Amendments (التعديلات) ------
        private void AppendAnnexes(ReportFooterBand rf, ContractDocument document)
        {
            // The signature block occupies y 0..130; the annex tables open on a fresh
            // page.
            float y = 140f;
            // The page break at y 140 follows the 130-unit signature area, so the annexes always
            // start on a new page.
            rf.Controls.Add(new XRPageBreak { LocationF = new PointF(0, y) });
            y += 6f;

            // Annex 1 — Milestones (المراحل).
            rf.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, y, PageBody, 26),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 13f, DevExpress.Drawing.DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = "الملحق الأول: جدول المراحل والمبالغ"
            });
            // Advances past the 26-high title plus a 6-unit gap.
            y += 32f;
            // The eight headers pair with the eight weights by index. Weights are relative (they
            // sum to 11.4 here), so each column gets its share of the 735 width.
            string[] ms = { "المعرّف", "المسمى", "التاريخ المخطط", "المبلغ (SAR)",
                            "مرحّل من المرحلة السابقة", "مُطالَب بميزانيته", "مُطالَب به", "الحالة" };
            float[] msw = { 0.5f, 3.2f, 1.2f, 1.4f, 1.2f, 1.4f, 1.4f, 1.1f };
            var msRows = new List<string[]>();
            decimal sumAmt = 0m, sumBill = 0m;
            // Inactive milestones are left out of both the rows and the two totals, so the totals
            // match the listed rows.
            foreach (var m in document.Milestones)
            {
                if (!m.IsActive) continue;
                sumAmt += m.Amount;
                sumBill += m.BilledAmount;
                msRows.Add(new[] {
                    m.SeqNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    m.Title ?? string.Empty,
                    ContractDisplay.Date(m.PlannedDate),
                    ContractDisplay.Money(m.Amount),
                    m.CarriedIn == 0m ? "—" : ContractDisplay.Money(m.CarriedIn),
                    ContractDisplay.Money(m.AmountToBill),
                    m.BilledAmount == 0m ? "—" : ContractDisplay.Money(m.BilledAmount),
                    ContractDisplay.MilestoneStatusName(m.Status) });
            }
            // The totals row always follows the data, even when no milestone is active, in which
            // case it shows two zero sums. Its sums sit under the amount column (index 3) and the
            // billed column (index 6).
            msRows.Add(new[] { "", "الإجـمـالـي", "", ContractDisplay.Money(sumAmt), "", "",
                ContractDisplay.Money(sumBill), "" });
            // The returned Y is directly below the last table row, and the next section starts 18
            // units lower.
            y = AddGridTable(rf, y, ms, msw, msRows);
            y += 18f;

            // Annex 2 — Amendments (التعديلات) — only when any exist.
            if (document.Amendments.Count > 0)
            {
                // The Amendments annex has eight headers and eight weights, matched by index in
                // the same way as the Milestones table.
                string[] am = { "المعرّف", "النوع", "التاريخ", "نوع التعديل", "قبل",
                                "الفرق", "بعد", "الحالة" };
                float[] amw = { 0.5f, 1.6f, 1.2f, 2.4f, 1.4f, 1.4f, 1.4f, 1.0f };
                var amRows = new List<string[]>();
                // Every amendment is listed whatever its status. No filter or total is applied
                // here.
                foreach (var a in document.Amendments)
                    amRows.Add(new[] {
                        a.AmendmentNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        a.AmendmentCode ?? "—",
                        ContractDisplay.Date(a.AmendmentDate),
                        ContractDisplay.KindFlagsName(a.KindFlags),
                        ContractDisplay.Money(a.ValueBefore),
                        ContractDisplay.Money(a.ValueChange),
                        ContractDisplay.Money(a.ValueAfter),
                        ContractDisplay.AmendmentStatusName(a.Status) });
                rf.Controls.Add(new XRLabel
                {
                    BoundsF = new RectangleF(0, y, PageBody, 22),
                    Font = new DXFont(UiStrings.DefaultFontFamily(), 11f, DevExpress.Drawing.DXFontStyle.Bold),
                    TextAlignment = TextAlignment.MiddleRight,
                    Padding = new PaddingInfo(6, 6, 0, 0),
                    Text = "الملحق الثاني: سجل التعديلات"
                });
                y += 26f;
                // The amendment table starts 26 units below its right-aligned caption.
                y = AddGridTable(rf, y, am, amw, amRows);
            }
            // Makes the footer band tall enough for every table. For example, three active
            // milestones and no amendments give 140+6+32=178, then a 24-unit header brings it to
            // 202, then four rows of 22 bring it to 290, plus 18 gives 308, and a height of 328.
            rf.HeightF = y + 20f;
        }

        /// <summary>
        /// Native XRTable helper: a bordered bold header row with a light fill, then
        /// one bordered table per data row with per-cell weights. Returns the next free Y.
        /// </summary>
        internal static float AddGridTable(Band rf, float y, string[] headers, float[] widths,
            IList<string[]> rows)
        {
            // The header is its own 24-high bold table with the HeadBack fill. It is drawn at the
            // Y passed in.
            var table = new XRTable
            {
                BoundsF = new RectangleF(0, y, PageBody, 24),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9f, DevExpress.Drawing.DXFontStyle.Bold),
                Borders = BorderSide.All,
                BorderColor = LineColor, BorderWidth = 1f,
                BackColor = HeadBack
            };
            var header = new XRTableRow();
            // widths needs at least as many entries as headers, because each header cell reads
            // widths[ci].
            for (int ci = 0; ci < headers.Length; ci++)
                header.Cells.Add(new XRTableCell
                {
                    Weight = widths[ci],
                    Text = headers[ci],
                    TextAlignment = TextAlignment.MiddleCenter,
                    Padding = new PaddingInfo(3, 3, 1, 1)
                });
            // The header table is added to the band before any data row, and Y then moves down 24.
            table.Rows.Add(header);
            rf.Controls.Add(table);
            y += 24f;

            // Each data row is a separate 22-high table placed at a fixed Y, one below another.
            foreach (var row in rows)
            {
                var t = new XRTable
                {
                    BoundsF = new RectangleF(0, y, PageBody, 22),
                    Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                    Borders = BorderSide.All,
                    BorderColor = LineColor, BorderWidth = 1f
                };
                var tr = new XRTableRow();
                // A row gets only as many cells as both the row and widths allow. Extra values are
                // dropped, and short rows get fewer cells.
                for (int ci = 0; ci < row.Length && ci < widths.Length; ci++)
                    tr.Cells.Add(new XRTableCell
                    {
                        Weight = widths[ci],
                        Text = row[ci] ?? string.Empty,
                        TextAlignment = ci == 1 ? TextAlignment.MiddleRight : TextAlignment.MiddleCenter,
                        Padding = new PaddingInfo(3, 3, 1, 1)
                    });
                t.Rows.Add(tr);
                rf.Controls.Add(t);
                y += 22f;
            }
            // For example, starting at y 100 with three rows returns 100+24+66=190, the first free
            // Y below the table.
            return y;
        }

        internal static string TrimOrFallback(string v, string fallback)
        {
            // A null or blank value returns the fallback unchanged. Anything else comes back
            // trimmed, for example "  Ali " becomes "Ali".
            return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
        }

        /// <summary>Joins the non-blank trimmed parts with
        /// <paramref name="sep"/>.</summary>
        internal static string JoinNonEmpty(string sep, params string[] parts)
        {
            // Blank and null parts are skipped and the rest are trimmed. For example, (" a ",
            // null, "b") gives "a" + sep + "b", and if every part is blank the result is an empty
            // string.
            var kept = new List<string>();
            foreach (var p in parts)
                if (!string.IsNullOrWhiteSpace(p)) kept.Add(p.Trim());
            return string.Join(sep, kept);
        }
    }
}
