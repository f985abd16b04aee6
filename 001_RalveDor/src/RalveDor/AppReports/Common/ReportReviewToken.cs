/*
 * Builds the shared report page footer and watermark stamps. Build stacks optional rows down a
 * DevExpress page footer band, moving a y offset for each row it adds, and sizes the band from the
 * final offset; IssuerFor picks an issuer line by culture. The watermark helpers decide whether a
 * stamp is needed and pass through Stamp, which replaces any existing watermark, so the last call
 * on a report wins. The global aliases expose both classes under the Melrolia names.
 */
global using MelroliaDraftWatermark = RalveDor.AppReports.Common.DaqiqDraftWatermark;
global using MelroliaReportFooter = RalveDor.AppReports.Common.DaqiqReportFooter;
using RalveDor.Models;
using System;
using System.Windows.Forms;

namespace RalveDor.AppReports.Common
{
    public static class DaqiqReportFooter
    {
        public const string IssuerText = "صادر من نظام دقيق المحاسبي";

        public const string IssuerTextEnglish = "Issued by Daqiq Accounting System";
        public const string IssuerTextTurkish = "Daqiq Muhasebe Sistemi tarafından düzenlenmiştir";

        public const string WorkingCopyText = "نسخة تحليلية للمراجعة الإدارية والتدقيق";

        /// <summary>التذييل المطابق للغة الوثيقة.</summary>
        public static string IssuerFor(string cultureName)
        {
            if (string.IsNullOrWhiteSpace(cultureName)) return IssuerText;
            var code = cultureName.Trim();
            // Only the language part before the first dash counts, e.g. "en-GB" gives English and
            // "tr-TR" gives Turkish; a leading dash or any other language falls back to the Arabic
            // text.
            int dash = code.IndexOf('-');
            if (dash > 0) code = code.Substring(0, dash);
            if (string.Equals(code, "en", StringComparison.OrdinalIgnoreCase)) return IssuerTextEnglish;
            if (string.Equals(code, "tr", StringComparison.OrdinalIgnoreCase)) return IssuerTextTurkish;
            return IssuerText;
        }

        /// <summary>
        /// IsOfficial defaults to true, so the working-copy row appears only when a caller clears
        /// it.
        /// </summary>
        public sealed class FooterOptions
        {
            public string CurrencyCode { get; set; }
            public string CurrencyLine { get; set; }
            public string ExtraNote { get; set; }
            public string[] SignatureCaptions { get; set; }
            public bool IsOfficial { get; set; } = true;
        }

        public static DevExpress.XtraReports.UI.PageFooterBand Build(float contentWidth)
        {
            return Build(contentWidth, null);
        }

        /// <summary>
        /// Null options mean all defaults. Example with only a currency line on an official report:
        /// the rule is at 0, the currency row at y 6, y becomes 22, the page numbers go at 22, and
        /// the band height is 44.
        /// </summary>
        public static DevExpress.XtraReports.UI.PageFooterBand Build(float contentWidth, FooterOptions options)
        {
            options = options ?? new FooterOptions();
            var footer = new DevExpress.XtraReports.UI.PageFooterBand();

            footer.Controls.Add(new DevExpress.XtraReports.UI.XRLine
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new System.Drawing.SizeF(contentWidth, 1.2f),
                LineWidth = 1f,
            });

            float y = 6f;
            // May still yield text when options carry no currency, because CurrencyLine falls back
            // to the current currency label.
            string line = CurrencyLine(options);
            if (!string.IsNullOrWhiteSpace(line))
            {
                footer.Controls.Add(Note(contentWidth, y, line, 8.5f, System.Drawing.Color.Black));
                y += 16f;
            }

            if (!string.IsNullOrWhiteSpace(options.ExtraNote))
            {
                footer.Controls.Add(Note(contentWidth, y, options.ExtraNote, 9f,
                    System.Drawing.Color.Black, DevExpress.Drawing.DXFontStyle.Bold));
                y += 18f;
            }

            // Each caption adds one signature placeholder to the upper row and its name, centred
            // in 19 characters, to the row below, with a separator before every column after the
            // first.
            if (options.SignatureCaptions != null && options.SignatureCaptions.Length > 0)
            {
                string roleLine = string.Empty, nameLine = string.Empty;
                for (int i = 0; i < options.SignatureCaptions.Length; i++)
                {
                    if (i > 0) { roleLine += "      |      "; nameLine += "      |      "; }
                    roleLine += "التوقيع:  ....................................";
                    nameLine += Center(options.SignatureCaptions[i], 19);
                }
                footer.Controls.Add(Note(contentWidth, y, roleLine, 9f, System.Drawing.Color.Black));
                y += 20f;
                footer.Controls.Add(Note(contentWidth, y, nameLine, 8f, System.Drawing.Color.Black));
                y += 20f;
            }

            // Non-official footers get an extra grey page-info row with the working-copy notice
            // above the page numbers.
            if (!options.IsOfficial)
            {
                footer.Controls.Add(new DevExpress.XtraReports.UI.XRPageInfo
                {
                    LocationF = new DevExpress.Utils.PointFloat(0, y),
                    SizeF = new System.Drawing.SizeF(contentWidth, 15f),
                    Font = new DevExpress.Drawing.DXFont("Times New Roman", 8f),
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = System.Drawing.Color.DimGray,
                    PageInfo = DevExpress.XtraPrinting.PageInfo.DateTime,
                    Format = "نسخة عمل — لا تستخدم لتعيين النسب أو التصنيفات أو المبالغ الرسمية",
                });
                y += 16f;
            }

            footer.Controls.Add(new DevExpress.XtraReports.UI.XRPageInfo
            {
                LocationF = new DevExpress.Utils.PointFloat(0, y),
                SizeF = new System.Drawing.SizeF(contentWidth, 15f),
                Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5f),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                ForeColor = System.Drawing.Color.Black,
                PageInfo = DevExpress.XtraPrinting.PageInfo.NumberOfTotal,
                Format = "صفحة {0} / {1}",
            });

            // The extra 22 covers the 15-point page-number row plus a margin.
            footer.HeightF = y + 22f;
            return footer;
        }

        /// <summary>
        /// Order of precedence: an explicit CurrencyLine, then the name for CurrencyCode, then the
        /// current table currency label, then PrefixedName(null). Any exception from the formatter
        /// yields a fixed base-currency text so the footer is still built.
        /// </summary>
        private static string CurrencyLine(FooterOptions options)
        {
            if (!string.IsNullOrWhiteSpace(options.CurrencyLine)) return options.CurrencyLine;
            try
            {
                if (!string.IsNullOrWhiteSpace(options.CurrencyCode))
                    return global::App.CurrencyFormatter.PrefixedName(options.CurrencyCode);
                string currentCurrency = global::App.CurrencyFormatter.ResolveTableCurrencyLabel(null, null);
                if (!string.IsNullOrWhiteSpace(currentCurrency))
                    return currentCurrency;
                return global::App.CurrencyFormatter.PrefixedName(null);
            }
            catch (Exception)
            {
                return "القيم بالعملة الأساسية";
            }
        }

        /// <summary>
        /// Every row is a full-width, centred label 16 points high.
        /// </summary>
        static DevExpress.XtraReports.UI.XRLabel Note(
            float width,
            float y,
            string text,
            float size,
            System.Drawing.Color color,
            DevExpress.Drawing.DXFontStyle style = DevExpress.Drawing.DXFontStyle.Regular)
        {
            return new DevExpress.XtraReports.UI.XRLabel
            {
                LocationF = new DevExpress.Utils.PointFloat(0, y),
                SizeF = new System.Drawing.SizeF(width, 16f),
                Font = new DevExpress.Drawing.DXFont("Times New Roman", size, style),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                ForeColor = color,
                Text = text ?? string.Empty,
            };
        }

        /// <summary>
        /// Longer text is cut to the width; shorter text is padded with spaces, with the odd extra
        /// space on the right, e.g. 6 characters in 19 get 6 spaces before and 7 after.
        /// </summary>
        static string Center(string text, int width)
        {
            string value = (text ?? string.Empty).Trim();
            if (value.Length >= width) return value.Substring(0, width);
            int total = width - value.Length;
            int left = total / 2;
            return new string(' ', left) + value + new string(' ', total - left);
        }
    }

    public static class DaqiqDraftWatermark
    {
        public const string DraftText = "مسودة - غير مرحّل";
        public const string CancelledText = "ملغى";
        public const string PreviewText = "معاينة - قبل الاعتماد";

        /// <summary>
        /// True for any status that Regs.IsFinanciallyEffectiveStatus rejects.
        /// </summary>
        public static bool NeedsMark(string documentStatus)
        {
            return !Regs.IsFinanciallyEffectiveStatus(documentStatus);
        }

        /// <summary>يضع ختم «مسودة» على المسودات وغير المرحّل.</summary>
        public static void ApplyIfDraft(DevExpress.XtraReports.UI.XtraReport report, string documentStatus)
        {
            if (report == null || !NeedsMark(documentStatus)) return;
            Stamp(report, DraftText);
        }

        /// <summary>
        /// No status check, so the cancelled stamp is always applied; a null report is ignored
        /// inside Stamp.
        /// </summary>
        public static void ApplyCancelled(DevExpress.XtraReports.UI.XtraReport report)
        {
            Stamp(report, CancelledText);
        }

        /// <summary>يختم المسودة الحالية بوضوح: معاينة فقط وقبل الاعتماد.</summary>
        public static void ApplyPreview(DevExpress.XtraReports.UI.XtraReport report)
        {
            Stamp(report, PreviewText);
        }

        /// <summary>
        /// ختم «نسخة مكررة» لكل طباعة بعد الطبعة الأولى.
        /// </summary>
        public static void ApplyReprint(DevExpress.XtraReports.UI.XtraReport report, int printCount)
        {
            // The first print is not stamped; print 3 gets a stamp naming print number 3.
            if (report == null || printCount <= 1) return;
            string text = "نسخة مكررة — طبعة رقم " + printCount.ToString() +
                          " (الطباعة لا تغيّر الأرشيف المالي)";
            Stamp(report, text);
        }

        /// <summary>
        /// A null report or blank text does nothing.
        /// </summary>
        public static void Stamp(DevExpress.XtraReports.UI.XtraReport report, string text)
        {
            if (report == null || string.IsNullOrWhiteSpace(text)) return;
            try
            {
                // Bold red text on the forward diagonal, drawn behind the content; a transparency
                // of 205 out of 255 keeps it faint.
                var wm = new DevExpress.XtraReports.UI.XRWatermark
                {
                    Text = text,
                    TextDirection = DevExpress.XtraPrinting.Drawing.DirectionMode.ForwardDiagonal,
                    Font = new System.Drawing.Font("Times New Roman", 60f, System.Drawing.FontStyle.Bold),
                    ForeColor = System.Drawing.Color.FromArgb(210, 30, 40),
                    TextTransparency = 205,
                    ShowBehind = true,
                    PageRange = string.Empty
                };

                // Clearing first keeps one watermark per report, so a later reprint or cancelled
                // stamp replaces an earlier draft stamp.
                report.Watermarks.Clear();
                report.Watermarks.Add(wm);
                report.DrawWatermark = true;
            }
            catch (Exception ex)
            {
                // The failure is logged and shown in a warning dialog but not rethrown, so the
                // caller carries on.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Printing,
                    "ReportDraftWatermark",
                    sourceForm: "تقارير",
                    handlingAction: "التحقق من الموارد اللازمة",
                    sourceService: null,
                    entityName: null,
                    entityRef: null,
                    severity: DaqiqErrorSeverity.Error);

                MessageBox.Show(
                    "تعذر إدراج علامة «" + text + "» على المسودة.\r\n" +
                    "لن يُعتمد المستند حتى إدراج العلامة بنجاح.",
                    "تنبيه — تعذر إدراج علامة المسودة",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
