/*
 * Builds an A4, right-to-left invoice report in code and feeds it a flattened row table for
 * printing. BindData must be called before printing. It clears the bands and rebuilds five of
 * them: company and invoice header, a column header repeated on each page, one detail row bound to
 * fields by name, a totals and signature footer, and page numbering. BuildReportTable turns the
 * caller's item rows into the string columns those bindings read. It records the usable width it
 * laid out against. Just before printing, RH_BeforePrint rescales every control horizontally if
 * the page width or margins have changed since.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using App;
using RalveDor.Classes;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppReborts.Foater;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppClasses.SystemTools;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;

namespace RalveDor.AppReports.Report
{
    public class FatoraReportA4Tiles : XtraReport
    {
        public const string TemplateCode = "FatoraReportA4Tiles";
        private const string FontName = "Cairo";
        /// <summary>
        /// Usable width (page width minus left and right margins) that the current controls were
        /// laid out for. BindData sets it; RefreshLayoutWidth uses it as the baseline for
        /// rescaling. While it is zero or less, no rescaling happens.
        /// </summary>
        private float _layoutWidth;

        /// <summary>
        /// Sets up the page only; no bands exist until BindData runs.
        /// </summary>
        public FatoraReportA4Tiles()
        {
            // Fonts are registered before any DXFont for the named family is created below.
            MelroliaFontProvider.Initialize();
            // Every coordinate and size in this class is in hundredths of an inch.
            ReportUnit = ReportUnit.HundredthsOfAnInch;
            PaperKind = DXPaperKind.A4;
            // With 35 on the left and 35 on the right, each layout method takes its full width as
            // PageWidth minus 70.
            Margins = new DXMargins(35, 35, 25, 25);

            // Text reads right to left, but the band layout is not mirrored. Controls keep the
            // left coordinates they are given, so right-side content is placed at large LeftF
            // values by hand.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = RightToLeftLayout.No;
            Font = new DevExpress.Drawing.DXFont("Cairo", 11f);

            BeforePrint += RH_BeforePrint;
        }

        /// <summary>
        /// Rebuilds the report for one invoice. A null context becomes an empty one, and the
        /// builders then fall back to company identity defaults and placeholder text. Calling it
        /// again discards the earlier bands, because Bands is cleared first.
        /// </summary>
        public void BindData(DataTable items, InvoicePrintContext context)
        {
            if (context == null)
                context = new InvoicePrintContext();
            // Appearance options from the context win; otherwise the saved options are loaded.
            var appearance = context.AppearanceOptions ?? MelroliaInvoicePrintAppearanceStore.Load();
            string currency = ReportHelpers.ChooseCurrencyName(context.CurrencyName, null, null);
            string currencySymbol = ReportHelpers.ResolveCurrencySymbol(currency, context.CurrencySymbol);
            // Stores the baseline width before any band is built, so a later page or margin change
            // can be measured against it.
            _layoutWidth = PageWidth - Margins.Left - Margins.Right;

            Bands.Clear();

            var bandHeader = new ReportHeaderBand { HeightF = 206f };
            BuildCompanyAndMetaHeader(bandHeader, context, appearance);
            Bands.Add(bandHeader);

            // RepeatEveryPage reprints the column captions at the top of each page the items spill
            // onto.
            var groupHeader = new GroupHeaderBand { HeightF = 36f, RepeatEveryPage = true };
            BuildTableHeader(groupHeader, items);
            Bands.Add(groupHeader);

            var detail = new DetailBand { HeightF = 28f };
            BuildDetailRow(detail);
            Bands.Add(detail);

            // The 195 height is only a start; BuildTotalsFooter resets it from the number of
            // totals lines.
            var footer = new ReportFooterBand { HeightF = 195f };
            BuildTotalsFooter(footer, context, currencySymbol, currency);
            Bands.Add(footer);

            var pageFooter = new PageFooterBand { HeightF = 24f };
            BuildPageFooter(pageFooter);
            Bands.Add(pageFooter);

            // The data source is attached last, after the detail cells hold their field bindings.
            DataSource = BuildReportTable(items, context, currency);
        }


        /// <summary>
        /// Rescales all bands when the usable width differs from the stored baseline by half a unit
        /// or more. The baseline is then updated, so a second call with the same page does nothing.
        /// For example, a baseline of 760 and a new target of 700 give a factor of about 0.921, and
        /// a control at LeftF 100, width 200 becomes about 92.1 and 184.2.
        /// </summary>
        private void RefreshLayoutWidth()
        {
            if (_layoutWidth <= 0f)
                return;

            float target = PageWidth - Margins.Left - Margins.Right;
            if (target <= 0f || Math.Abs(target - _layoutWidth) < 0.5f)
                return;

            // Only horizontal position and width change; tops and heights stay as they are.
            float factor = target / _layoutWidth;
            foreach (Band band in Bands)
                ScaleBandLayout(band, factor);

            _layoutWidth = target;
        }

        /// <summary>
        /// Walks one band: a DetailReportBand is handled through its own child bands, and any other
        /// band through its controls and then its sub-bands, each recursively.
        /// </summary>
        private static void ScaleBandLayout(Band band, float factor)
        {
            if (band is DetailReportBand detailReport)
            {
                foreach (Band child in detailReport.Bands)
                    ScaleBandLayout(child, factor);
                return;
            }

            foreach (XRControl c in band.Controls)
                ScaleControlTree(c, factor);
            foreach (SubBand sub in band.SubBands)
                ScaleBandLayout(sub, factor);
        }

        /// <summary>
        /// Multiplies a control's LeftF and WidthF by the factor, then descends into its children.
        /// Rows and cells are skipped, and a table's children are not visited, so inside an XRTable
        /// only the table's own bounds are scaled.
        /// </summary>
        private static void ScaleControlTree(XRControl ctrl, float factor)
        {
            if (ctrl is XRTableRow || ctrl is XRTableCell)
                return;

            float left = ctrl.LeftF * factor;
            float width = ctrl.WidthF * factor;
            ctrl.LeftF = left;
            ctrl.WidthF = width;

            if (ctrl is XRTable)
                return;

            foreach (XRControl child in ctrl.Controls)
                ScaleControlTree(child, factor);
        }

        /// <summary>
        /// Lays out the header band. On the right are the company name, activity, phone and address
        /// as stacked labels, with the logo box at the left edge. Below them is a bordered panel
        /// with customer, invoice number, date, phone and store, and a title tag sits centered just
        /// above that panel. Context values win over the company identity defaults whenever they
        /// are not blank.
        /// </summary>
        private void BuildCompanyAndMetaHeader(ReportHeaderBand band, InvoicePrintContext ctx, MelroliaInvoicePrintAppearanceOptions ap)
        {
            float pageWidth = PageWidth - Margins.Left - Margins.Right;
            // The right text column starts at a fixed fraction of the width. With a usable width
            // of 757, rightCol is about 204.65 and rightW is 757 − 204.65 − 10, about 542.35.
            float rightCol = pageWidth * 0.2703453f;
            const float leftColW = 140f;
            const float innerGap = 10f;
            float rightW = pageWidth - rightCol - innerGap;

            string companyName = !string.IsNullOrWhiteSpace(ctx.CompanyName) ? ctx.CompanyName : MelroliaCompanyIdentity.Name;
            var lblName = new XRLabel
            {
                Name = "lblCompanyNameHeader",
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No,
                Padding = new PaddingInfo(0, 10, 0, 0, 100f),
                Text = companyName,
                Font = new DevExpress.Drawing.DXFont(FontName, 16f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                BoundsF = new RectangleF(rightCol, 5, rightW, 30),
                TextAlignment = TextAlignment.TopRight
            };
            band.Controls.Add(lblName);

            string companyActivity = !string.IsNullOrWhiteSpace(ctx.CompanyActivity) ? ctx.CompanyActivity : MelroliaCompanyIdentity.Activity;
            var lblActivity = new XRLabel
            {
                Name = "lblCompanyActivityHeader",
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No,
                Padding = new PaddingInfo(0, 10, 0, 0, 100f),
                Text = companyActivity,
                Font = new DevExpress.Drawing.DXFont(FontName, 10.5f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor = Color.FromArgb(37, 99, 235),
                BoundsF = new RectangleF(rightCol, 36, rightW, 22),
                TextAlignment = TextAlignment.TopRight
            };
            band.Controls.Add(lblActivity);

            string companyAddressText = !string.IsNullOrWhiteSpace(ctx.CompanyAddress)
                ? ctx.CompanyAddress
                : MelroliaCompanyIdentity.Address;
            string companyPhoneHeader = !string.IsNullOrWhiteSpace(ctx.CompanyPhone)
                ? ctx.CompanyPhone
                : MelroliaCompanyIdentity.Phone ?? string.Empty;

            // The phone and address labels are skipped when blank, leaving their fixed rows (59
            // and 79) empty instead of moving later lines up.
            if (!string.IsNullOrWhiteSpace(companyPhoneHeader))
            {
                var lblPhone = new XRLabel
                {
                    Name = "lblCompanyPhoneHeader",
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No,
                    Padding = new PaddingInfo(0, 10, 0, 0, 100f),
                    Text = $"الهاتف: {companyPhoneHeader}",
                    Font = new DevExpress.Drawing.DXFont(FontName, 9.5f),
                    ForeColor = Color.FromArgb(71, 85, 105),
                    BoundsF = new RectangleF(rightCol, 59, rightW, 19),
                    TextAlignment = TextAlignment.TopRight
                };
                band.Controls.Add(lblPhone);
            }

            if (!string.IsNullOrWhiteSpace(companyAddressText))
            {
                var lblAddress = new XRLabel
                {
                    Name = "lblCompanyAddressHeader",
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No,
                    Padding = new PaddingInfo(0, 10, 0, 0, 100f),
                    Text = companyAddressText,
                    Font = new DevExpress.Drawing.DXFont(FontName, 9.5f),
                    ForeColor = Color.FromArgb(71, 85, 105),
                    BoundsF = new RectangleF(rightCol, 79, rightW, 19),
                    TextAlignment = TextAlignment.TopRight
                };
                band.Controls.Add(lblAddress);
            }

            // The context logo wins; otherwise the identity logo is used, and with neither, no
            // picture box is added.
            var logo = ctx.CompanyLogo ?? MelroliaCompanyIdentity.Logo();
            if (logo != null)
            {
                var pic = new XRPictureBox
                {
                    Name = "picCompanyLogo",
                    Image = logo,
                    Sizing = ImageSizeMode.ZoomImage,
                    BoundsF = new RectangleF(0, 5, leftColW, 90)
                };
                band.Controls.Add(pic);
            }

            // The info panel spans the full width at y 132, below the logo box, which ends at 95.
            float topDivY = 132;
            float rowH = 65f;
            var panel = new XRPanel
            {
                BoundsF = new RectangleF(0, topDivY, pageWidth, rowH),
                BackColor = Color.FromArgb(248, 250, 252),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1,
                Borders = BorderSide.All
            };

            // A row counts as sales when InvoiceType is 0 or the type name contains the sales
            // word. This one flag picks both the default title and the prefix placed before the
            // customer name.
            bool isSales = ctx.InvoiceType == 0 ||
                           (!string.IsNullOrWhiteSpace(ctx.InvoiceTypeName) && ctx.InvoiceTypeName.Contains("مبيعات"));
            string invoiceTitle = !string.IsNullOrWhiteSpace(ctx.InvoiceTypeName)
                ? ctx.InvoiceTypeName
                : (isSales ? "فاتورة مبيعات" : "فاتورة مشتريات");
            string customerLabel = !string.IsNullOrWhiteSpace(ctx.CustomerName)
                ? ctx.CustomerName
                : "عميل غير محدد";
            string customerSuffix = isSales ? " إلى السيد: " : " من المورد: ";

            var lblTitleTag = new XRLabel
            {
                Text = invoiceTitle + (string.IsNullOrWhiteSpace(ctx.PayTypeName) ? ">" : " : " + ctx.PayTypeName),
                Font = new DevExpress.Drawing.DXFont(FontName, 10.5f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor = Color.FromArgb(30, 58, 138),
                BackColor = Color.White,
                BorderColor = Color.FromArgb(30, 58, 138),
                BorderWidth = 1,
                Borders = BorderSide.All,
                BoundsF = new RectangleF((pageWidth - 240) / 2, topDivY - 26, 240, 24),
                TextAlignment = TextAlignment.MiddleCenter
            };

            // Splits the panel into three columns with 40 units of spacing in total. With width
            // 757, col3W is 239: the customer label starts at 508, the invoice number at 259 and
            // the date at 10.
            float col3W = (pageWidth - 40) / 3;
            AddRhInfo(panel, customerSuffix + "<" + customerLabel, pageWidth - col3W - 10, 15, col3W, 22, true,
                TextAlignment.TopRight, 10f, Color.FromArgb(15, 23, 42));
            AddRhInfo(panel, "رقم الفاتورة: " + ctx.InvoiceCode, 20 + col3W, 15, col3W, 22, true,
                TextAlignment.TopCenter, 10f, Color.FromArgb(30, 41, 59));

            // DateTime.MinValue is treated as "no date given" and replaced by the current time;
            // hours and minutes are formatted with the invariant culture.
            DateTime dateAndTime = ctx.InvoiceDate == DateTime.MinValue ? DateTime.Now : ctx.InvoiceDate;
            string dateLine = MelroliaFormats.FormatDate(dateAndTime) + " - " +
                              dateAndTime.ToString("HH:mm", CultureInfo.InvariantCulture);
            AddRhInfo(panel, "التاريخ: " + dateLine, 10, 15, col3W, 22, false, TextAlignment.TopLeft, 9.5f, Color.FromArgb(71, 85, 105));

            // The customer phone and store lines share the second row at y 38, right and left.
            // Each is added only when it has text.
            if (!string.IsNullOrWhiteSpace(ctx.CustomerPhone))
            {
                AddRhInfo(panel, "الهاتف: " + ctx.CustomerPhone, pageWidth - 320, 38, 310, 20, false,
                    TextAlignment.TopRight, 10.5f, Color.FromArgb(71, 85, 105));
            }

            if (!string.IsNullOrWhiteSpace(ctx.StoreName))
            {
                AddRhInfo(panel, "المستودع: " + ctx.StoreName, 10, 38, 200, 20, false,
                    TextAlignment.TopLeft, 9.5f, Color.FromArgb(71, 85, 105));
            }

            // The panel is added before the title tag.
            band.Controls.Add(panel);
            band.Controls.Add(lblTitleTag);
        }

        /// <summary>
        /// Adds a borderless label to the given panel at panel-relative bounds and returns it, so
        /// callers can adjust it afterward. The font size is raised to at least 10.5: a request of
        /// 9.5 or 10 prints at 10.5, and only larger sizes pass through unchanged.
        /// </summary>
        private XRLabel AddRhInfo(
            XRPanel panel,
            string text,
            float x,
            float y,
            float w,
            float h,
            bool bold,
            TextAlignment align,
            float fontSize = 9.5f,
            Color? foreColor = null)
        {
            var lbl = new XRLabel
            {
                Text = text,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No
            };
            lbl.Font = new DevExpress.Drawing.DXFont(FontName, Math.Max(10.5F, fontSize), bold ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular);
            lbl.ForeColor = foreColor ?? Color.FromArgb(30, 41, 59);
            lbl.BoundsF = new RectangleF(x, y, w, h);
            lbl.TextAlignment = align;
            lbl.Borders = BorderSide.None;
            panel.Controls.Add(lbl);
            return lbl;
        }

        /// <summary>
        /// Builds the single-row caption table. The cells are added in the same order and with the
        /// same widths as BuildDetailRow, which keeps each caption above its data column. The
        /// widths add up to 757.
        /// </summary>
        private void BuildTableHeader(GroupHeaderBand band, DataTable tplSrc)
        {
            float tW = PageWidth - Margins.Left - Margins.Right;
            var tbl = new XRTable
            {
                BoundsF = new RectangleF(0, 0, tW, 36),
                BackColor = Color.FromArgb(30, 58, 138),
                ForeColor = Color.White,
                Font = new DevExpress.Drawing.DXFont(FontName, 10.5f, DevExpress.Drawing.DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Borders = BorderSide.All,
                BorderColor = Color.FromArgb(148, 163, 184)
            };

            var headRow = new XRTableRow();

            void AddHeaderCell(XRTableRow row, string text, float w)
            {
                var cell = new XRTableCell
                {
                    Text = text,
                    WidthF = w
                };
                row.Cells.Add(cell);
            }

            AddHeaderCell(headRow, "الإجمالي", 90f);
            AddHeaderCell(headRow, "سعر الوحدة", 75f);
            AddHeaderCell(headRow, "الكمية", 75f);
            AddHeaderCell(headRow, "الخصم", 65f);
            AddHeaderCell(headRow, "الإضافات", 65f);
            AddHeaderCell(headRow, "الضريبة", 65f);
            AddHeaderCell(headRow, "رقم الصنف", 72f);
            // The item name caption is right-aligned with padding, unlike the centered cells, to
            // match the data cell below it.
            var cellItemAr = new XRTableCell
            {
                Text = "اسم الصنف",
                WidthF = 215f,
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(6, 6, 2, 2)
            };
            headRow.Cells.Add(cellItemAr);
            AddHeaderCell(headRow, "ت", 35f);

            tbl.Rows.Add(headRow);
            band.Controls.Add(tbl);
        }

        /// <summary>
        /// Builds one detail table row. Each cell's Text is bound, at BeforePrint time, to a column
        /// of the table from BuildReportTable, by name in square brackets. A cell whose column is
        /// null or empty in a row prints blank.
        /// </summary>
        private void BuildDetailRow(DetailBand band)
        {
            float tW = PageWidth - Margins.Left - Margins.Right;
            var tbl = new XRTable
            {
                BoundsF = new RectangleF(0, 0, tW, 28),
                Font = new DevExpress.Drawing.DXFont(FontName, 9f),
                TextAlignment = TextAlignment.MiddleCenter,
                Borders = BorderSide.All,
                BorderColor = Color.FromArgb(226, 232, 240)
            };

            var row = new XRTableRow();

            // Only the T column is printed in bold.
            XRTableCell AddBinding(string fieldName, float w, bool bold = false)
            {
                var cell = new XRTableCell
                {
                    WidthF = w
                };
                if (bold)
                    cell.Font = new DevExpress.Drawing.DXFont(FontName, 9f, DevExpress.Drawing.DXFontStyle.Bold);
                cell.ExpressionBindings.Add(
                    new ExpressionBinding("BeforePrint", "Text", $"[{fieldName}]"));
                row.Cells.Add(cell);
                return cell;
            }

            AddBinding("T", 90f, true);
            AddBinding("SP", 75f);
            AddBinding("SQ", 75f);
            AddBinding("D", 65f);
            AddBinding("A5", 65f);
            AddBinding("V", 65f);
            AddBinding("IT", 72f);
            // The IN cell is built separately so it can be right-aligned with padding; its width
            // matches the header's item name cell.
            var cellItemName = new XRTableCell
            {
                WidthF = 215f,
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(6, 6, 2, 2)
            };
            cellItemName.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[IN]"));
            row.Cells.Add(cellItemName);

            AddBinding("SN", 35f);

            tbl.Rows.Add(row);
            band.Controls.Add(tbl);
        }

        /// <summary>
        /// Draws the totals panel and the three signature captions. The panel height grows with the
        /// number of totals lines, and the band height is recomputed from it. Both the lines and
        /// the remaining balance come from FatoraReportA4ModernTheme.BuildTotals.
        /// </summary>
        private void BuildTotalsFooter(
            ReportFooterBand band,
            InvoicePrintContext ctx,
            string currencySymbol,
            string currency)
        {
            float tW = PageWidth - Margins.Left - Margins.Right;
            var entries = FatoraReportA4ModernTheme.BuildTotals(ctx, out decimal remaining, out bool showRemaining);

            float baseY = 10;
            // Each line takes 22 units plus 14 units of padding, with a floor of 125. Six lines
            // give 8 + 132 + 6 = 146, while five give 124, which is raised to 125.
            float panelH = Math.Max(125f, 8f + entries.Count * 22f + 6f);
            var totalsPanel = new XRPanel
            {
                Name = "totalsPanel",
                BoundsF = new RectangleF(0, baseY, tW, panelH),
                BackColor = Color.FromArgb(248, 250, 252),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1,
                Borders = BorderSide.All
            };

            float pad = 15;
            // Totals occupy the left part of the panel. Each caption sits at x 15 + 310 − 150 =
            // 175, 150 wide and right-aligned, and its value sits at x 15, 156 wide and
            // left-aligned, so the value reads just left of its caption.
            float totCol1 = 310f;
            float yCur = 8f;
            float lineH = 22f;
            float valColW = 150f;

            foreach (var row in entries)
            {
                string valStr = ReportHelpers.FormatAmountWithLabelAndNote(row.Amount, currency, ctx.CurrencySymbol);
                // Color precedence: a final line is dark blue. Otherwise, discount and withholding
                // are red, and Remaining is darker red when above zero and green at zero or below.
                // Everything else is slate.
                Color foreColor = row.IsFinal
                    ? Color.FromArgb(30, 58, 138)
                    : (row.Field == ModernTotalsField.Discount || row.Field == ModernTotalsField.Withholding
                        ? Color.FromArgb(220, 38, 38)
                        : (row.Field == ModernTotalsField.Remaining && row.Amount > 0
                            ? Color.FromArgb(185, 28, 28)
                            : (row.Field == ModernTotalsField.Remaining
                                ? Color.FromArgb(5, 150, 105)
                                : Color.FromArgb(30, 41, 59))));
                bool bold = row.IsFinal || row.Field == ModernTotalsField.GrandTotal || row.Field == ModernTotalsField.Remaining;
                float fs = row.IsFinal ? 10.5f : 10f;

                var lblCap = AddRhInfo(totalsPanel, row.Caption + ":", pad + totCol1 - valColW, yCur, valColW, 20f, bold,
                    TextAlignment.TopRight, fs, foreColor);
                // Only the caption label is switched to right-to-left, so the colon added after
                // the caption sits correctly in Arabic text.
                lblCap.RightToLeft = RightToLeft.Yes;

                AddRhInfo(totalsPanel, valStr, pad, yCur, totCol1 - valColW - 4, 20f, bold,
                    TextAlignment.TopLeft, fs, foreColor);

                yCur += lineH;
            }

            // The amount-in-words and note block fills the right side, from x 340 to 15 units
            // short of the right edge. With width 757, that is 402 wide.
            float wordsX = 340;
            float wordsW = tW - 355;

            // Words supplied by the context win. Otherwise the absolute remaining amount is
            // spelled out, but only when a remaining line is shown and the amount is at least
            // 0.005 in size. Otherwise nothing is printed.
            string amtWords = !string.IsNullOrWhiteSpace(ctx.AmountInWordsArabic)
                ? ctx.AmountInWordsArabic
                : (showRemaining && Math.Abs(remaining) >= 0.005m
                    ? CurrencyFormatter.FormatAmountInWords(Math.Abs(remaining), currency)
                    : string.Empty);

            if (!string.IsNullOrWhiteSpace(amtWords))
            {
                // The currency name is appended only when it is not blank and the words do not
                // already contain it (ordinal match), to avoid naming it twice.
                string amtWordsLine = string.IsNullOrWhiteSpace(currency)
                                      || amtWords.IndexOf(currency, StringComparison.Ordinal) >= 0
                    ? amtWords
                    : amtWords + "، " + currency;
                AddRhInfo(totalsPanel, "ومبلغ" + amtWordsLine, wordsX, 8f, wordsW, 60,
                    true, TextAlignment.TopRight, 10.5f, Color.FromArgb(15, 23, 42));
            }

            if (!string.IsNullOrWhiteSpace(ctx.InvoiceNote))
            {
                // The note starts at y 74, below the words block, and takes whatever panel height
                // is left, but never less than 40. A 125-high panel gives 45.
                AddRhInfo(totalsPanel, "ملاحظات الفاتورة:" + ctx.InvoiceNote, wordsX, 74f, wordsW,
                    Math.Max(40f, panelH - 80f), false, TextAlignment.TopRight, 9F,
                    Color.FromArgb(100, 116, 139));
            }

            band.Controls.Add(totalsPanel);

            // The signatures sit 10 units below the panel, and the band is resized to end 50 below
            // them. With six totals lines, sigY is 166 and the band becomes 216 high.
            float sigY = baseY + panelH + 10;
            band.HeightF = sigY + 50;
            // Three equal columns: the right caption is right-aligned in the last third, the
            // middle one is centered, and the left one is left-aligned. The outer two are narrowed
            // by 10.
            float thirdW = tW / 3f;

            var lblR = new XRLabel
            {
                Text = "المحاسب",
                Font = new DevExpress.Drawing.DXFont(FontName, 9.5f, DevExpress.Drawing.DXFontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                BoundsF = new RectangleF(tW - thirdW, sigY, thirdW - 10f, 25f),
                TextAlignment = TextAlignment.MiddleRight
            };
            band.Controls.Add(lblR);

            var lblC = new XRLabel
            {
                Text = "المحاسب المختص",
                Font = new DevExpress.Drawing.DXFont(FontName, 9.5f, DevExpress.Drawing.DXFontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                BoundsF = new RectangleF(thirdW, sigY, thirdW, 25f),
                TextAlignment = TextAlignment.MiddleCenter
            };
            band.Controls.Add(lblC);

            var lblL = new XRLabel
            {
                Text = "توقيع العميل",
                Font = new DevExpress.Drawing.DXFont(FontName, 9.5f, DevExpress.Drawing.DXFontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                BoundsF = new RectangleF(0, sigY, thirdW - 10f, 25f),
                TextAlignment = TextAlignment.MiddleLeft
            };
            band.Controls.Add(lblL);
        }

        private void BuildPageFooter(PageFooterBand band)
        {
            float w = PageWidth - Margins.Left - Margins.Right;
            // The page info control fills the format's two placeholders with the current page
            // number and the total page count.
            var pi = new XRPageInfo
            {
                BoundsF = new RectangleF(0, 0, w, 20),
                TextAlignment = TextAlignment.MiddleCenter,
                Font = new DevExpress.Drawing.DXFont(FontName, 8.5f),
                ForeColor = Color.FromArgb(107, 114, 128),
                Format = "صفحة {0} من {1}"
            };
            band.Controls.Add(pi);
        }

        /// <summary>
        /// Flattens the caller's rows into the string columns the detail bindings read. Each source
        /// column is optional and has a fallback, so tables of different shapes can be printed. An
        /// empty or null source gives an empty table with the full schema.
        /// </summary>
        private DataTable BuildReportTable(DataTable source, InvoicePrintContext ctx, string currency)
        {
            var dt = new DataTable();
            dt.Columns.Add("SN", typeof(int));
            dt.Columns.Add("IN", typeof(string));
            dt.Columns.Add("IT", typeof(string));
            dt.Columns.Add("SQ", typeof(string));
            dt.Columns.Add("SP", typeof(string));
            dt.Columns.Add("D", typeof(string));
            dt.Columns.Add("A5", typeof(string));
            dt.Columns.Add("V", typeof(string));
            dt.Columns.Add("T", typeof(string));
            dt.Columns.Add("Q1T", typeof(string));
            dt.Columns.Add("Q2T", typeof(string));
            dt.Columns.Add("Q3T", typeof(string));

            if (source == null || source.Rows.Count == 0)
                return dt;

            int sn = 1;
            foreach (DataRow r in source.Rows)
            {
                // Deleted and detached rows are skipped without using up a serial number, so SN
                // stays 1, 2, 3… across the printed rows.
                if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
                    continue;

                var row = dt.NewRow();
                row["SN"] = sn++;
                string itemName = r.Table.Columns.Contains("INM") ? (r["INM"] ?? "—").ToString() : "—";
                string unitName = r.Table.Columns.Contains("UnitName") ? (r["UnitName"] ?? "—").ToString() : "—";
                // Quantity comes from attsi_qty, else IQ, else 1. Price and discount follow the
                // same pattern, with 0 as the last fallback.
                decimal qty = r.Table.Columns.Contains("attsi_qty") ? ReportHelpers.ConvertToDecimalOrZero(r["attsi_qty"]) :
                              (r.Table.Columns.Contains("IQ") ? ReportHelpers.ConvertToDecimalOrZero(r["IQ"]) : 1m);
                decimal price = r.Table.Columns.Contains("att_price") ? ReportHelpers.ConvertToDecimalOrZero(r["att_price"]) :
                                (r.Table.Columns.Contains("P") ? ReportHelpers.ConvertToDecimalOrZero(r["P"]) : 0m);
                decimal buyDisc = r.Table.Columns.Contains("attsi_discvalue") ? ReportHelpers.ConvertToDecimalOrZero(r["attsi_discvalue"]) :
                                  (r.Table.Columns.Contains("DisVal") ? ReportHelpers.ConvertToDecimalOrZero(r["DisVal"]) : 0m);
                // When the source has no T column, the line total is derived: quantity 3, price 10
                // and discount 2 give 28.
                decimal percentSum = r.Table.Columns.Contains("T") ? ReportHelpers.ConvertToDecimalOrZero(r["T"]) : qty * price - buyDisc;
                decimal tax = r.Table.Columns.Contains("attsi_taxvalue") ? ReportHelpers.ConvertToDecimalOrZero(r["attsi_taxvalue"]) : 0m;
                string measureName = r.Table.Columns.Contains("MeasureUnitName") ? (r["MeasureUnitName"] ?? "—").ToString() : "—";
                // A missing or DBNull unit id becomes 0, which is still passed to the measure
                // lookup.
                int itemUnitId = r.Table.Columns.Contains("ItemUnitID") && r["ItemUnitID"] != DBNull.Value
                                 ? Convert.ToInt32(r["ItemUnitID"])
                                 : 0;

                MeasureItemInfo info = MeasureItemService.GetByItemUnit(itemUnitId);
                // The measure path is used only when the lookup returns info marked usable; any
                // other item takes the plain path below.
                bool useKindSplit = info != null && info.IsUsable;

                if (useKindSplit)
                {
                    MeasureUnit sel = info.FindUnit(itemUnitId);
                    decimal factor = sel?.Factor ?? 1m;
                    // The quantity is converted to base units through the selected unit's factor,
                    // with 1 when the unit is not found. For example, 2 of a unit with factor 12
                    // gives 24 base units for the breakdown.
                    decimal baseQty = qty * factor;
                    var breakdown = MeasureCalculator.BreakdownForItem(info, baseQty);

                    // The measure name is removed from the item name so it is not printed in both
                    // the name and the measure column.
                    row["IN"] = string.IsNullOrWhiteSpace(measureName) ? itemName : itemName.Replace(measureName, string.Empty).Trim();
                    row["IT"] = MeasureCalculator.FormatMeasure(info.CoveredFromBase(baseQty), info.Kind);

                    // Non-base units, ordered by how many pieces each holds relative to the base.
                    // The first of them decides which parts go to slot 2.
                    var subunitUnits = info.Units
                        .Where(u => !info.IsBaseUnit(u))
                        .OrderBy(u => info.PiecesFromBase(u.Factor))
                        .ToList();

                    // All three quantity slots start as a dash, so the check below can tell an
                    // empty slot from a filled one.
                    for (int i = 1; i <= 3; i++)
                        row["Q" + i + "T"] = "—";

                    foreach (var part in breakdown)
                    {
                        int partSlot;
                        // Slot 1 takes parts with unit id 0, and the base unit itself when the
                        // base kind is Piece. Slot 2 takes the first-ordered non-base unit. Every
                        // other unit falls to slot 3.
                        if (part.Unit.ItemUnitID == 0 || (info.BaseKind == MeasureBaseKind.Piece && part.Unit.ItemUnitID == info.BaseUnit.ItemUnitID))
                            partSlot = 1;
                        else if (subunitUnits.Count > 0 && part.Unit.ItemUnitID == subunitUnits[0].ItemUnitID)
                            partSlot = 2;
                        else
                            partSlot = 3;

                        string key = "Q" + partSlot + "T";
                        string text = MeasureCalculator.FormatNumber(part.Count) + " " + part.Unit.UnitName;
                        // A part landing in an already filled slot is appended after an Arabic
                        // comma instead of overwriting it.
                        row[key] = (string)row[key] == "—" ? text : row[key].ToString() + "، " + text;
                    }

                    // On this path, A5 holds the unit price converted per measure, using the unit
                    // factor and the measure-per-base-unit ratio.
                    row["A5"] = ReportHelpers.FormatAmountWithCurrency(
                        MeasureCalculator.PricePerMeasure(price, factor, info.MeasurePerBaseUnit), currency);
                }
                else
                {
                    row["IN"] = itemName;
                    row["IT"] = "—";
                    // A blank unit name falls back to the generic count word.
                    row["SQ"] = MeasureCalculator.FormatNumber(qty) + " " + (!string.IsNullOrWhiteSpace(unitName) ? unitName : "عدد");
                    // The price text is taken from the source row's price column when present;
                    // otherwise it is formatted from the resolved price.
                    row["SP"] = Fmt(r, MelroliaGenericSchema.ItemPrice, price, currency);
                    row["D"] = "—";
                    row["A5"] = "—";
                }

                // The V column shows the formatted tax only when the discount or the tax is at
                // least 0.005 in size. A discount of 0 with a tax of 0.004 prints a dash.
                bool showA5 = Math.Abs(buyDisc) >= 0.005m || Math.Abs(tax) >= 0.005m;
                row["V"] = showA5 ? ReportHelpers.FormatAmountWithCurrency(tax, currency) : "—";
                // The total prefers the source row's own total text, with the computed line total
                // as the fallback.
                row["T"] = Fmt(r, MelroliaGenericSchema.TotalAmount, percentSum, currency);

                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// Returns the text of the named column from the source row when it is non-empty. Otherwise
        /// it formats the given amount with the currency.
        /// </summary>
        private static string Fmt(DataRow row, string colName, decimal val, string currency)
        {
            string s = ReportHelpers.GetRowText(row, new[] { colName });
            return s.Length > 0 ? s : ReportHelpers.FormatAmountWithCurrency(val, currency);
        }

        /// <summary>
        /// Runs before the document is generated, so any page size or margin change made after
        /// BindData is applied to the layout before printing.
        /// </summary>
        private void RH_BeforePrint(object sender, System.ComponentModel.CancelEventArgs e)
        {
            RefreshLayoutWidth();
        }

    }
}
