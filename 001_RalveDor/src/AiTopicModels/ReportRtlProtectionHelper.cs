/*
 * Resizes the visible labels in each band of a DevExpress report to fit their text, then restacks
 * the band's controls row by row so that later controls follow the changed heights. Text is
 * measured on a throwaway GDI+ Graphics whose page unit matches the report: millimeters for
 * tenths-of-a-millimeter reports, inches otherwise. The resulting sizes are then scaled back into
 * report units. Any exception is swallowed, so the report keeps whatever changes were made before
 * the failure. A second class only forwards an admin check to a privacy service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using DevExpress.XtraReports.UI;
using RalveDor.Classes;
using RalveDor.Permission;

namespace AiTopicModels
{
    /// <summary>
    /// تنظیم ارتفاع لیبل‌ها و چیدمان ردیف‌های کنترل در باندهای گزارش.
    /// </summary>
    internal static class ReportLayoutFitter
    {
        /// <summary>
        /// ارتفاع لیبل‌ها را بر اساس متن، فونت و عرض کنترل تنظیم می‌کند
        /// و سپس کنترل‌های زیرین (مثل خطوط جداکننده) را پایین می‌کشد.
        /// </summary>
        /// <param name="report">گزارش متقاضی</param>
        /// <param name="extraPaddingPx">پدینگ اضافی زیر هر ردیف متنی برای حفظ فاصله بصری.</param>
        public static void AdjustBandControls(XtraReport report, float extraPaddingPx)
        {
            if (report == null || report.Bands == null) return;
            try
            {
                // The unit test picks both the measuring unit and the scale factors below. Any
                // unit other than tenths of a millimeter is handled with a factor of 100 per inch.
                bool isTenthsOfMm = report.ReportUnit == ReportUnit.TenthsOfAMillimeter;
                float printableWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
                // If the page size and margins leave no usable width, a fixed fallback width is
                // used so the 80% test below still has a reference.
                if (printableWidth <= 0f)
                    printableWidth = isTenthsOfMm ? 760f : 750f;

                using (var probe = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(probe))
                {
                    g.PageUnit = isTenthsOfMm ? GraphicsUnit.Millimeter : GraphicsUnit.Inch;

                    foreach (Band band in report.Bands)
                    {
                        // مرحله ۱: تنظیم ارتفاع لیبل‌ها بر اساس محتوای واقعی
                        var controls = band.Controls.Cast<XRControl>()
                            .Where(c => c.Visible)
                            .OrderBy(c => (float)c.TopF)
                            .ToList();

                        if (controls.Count == 0) continue;

                        foreach (XRControl control in controls)
                        {
                            if (!(control is XRLabel label)) continue;

                            // اگر عرض عنوان به بیش از 80 درصد صفحه برسد، آن را به تمام صفحه بسط میدهیم
                            if (label.WidthF >= printableWidth * 0.8f)
                            {
                                // A label at least 80% of the printable width is stretched to the
                                // full width. For example, 620 of 760 is at least 608, so the
                                // label becomes 0 to 760.
                                label.LeftF = 0;
                                label.WidthF = printableWidth;
                            }

                            string text = label.Text;
                            // A label with empty text keeps its height; only the widening above
                            // applies to it.
                            if (string.IsNullOrEmpty(text)) continue;

                            var fd = label.Font;
                            // The report font is copied into a System.Drawing Font because GDI+
                            // MeasureString needs one.
                            using (var font = new Font(fd.Name, fd.Size, (FontStyle)fd.Style))
                            {
                                if (isTenthsOfMm)
                                {
                                    // Example: a label 500 units wide wraps at 50 − 2 = 48 mm. A
                                    // measured height of 9 mm then gives 9×10+16 = 106 units. The
                                    // height can grow or shrink here, but never below 25.
                                    float widthMm = Math.Max(10f, label.WidthF / 10f - 2f); // padding 1mm در هر طرف
                                    SizeF measured = g.MeasureString(text, font, new SizeF(widthMm, 10000f));
                                    float requiredH = measured.Height * 10f + 16f;
                                    label.HeightF = Math.Max(25f, requiredH);
                                }
                                else
                                {
                                    float widthIn = Math.Max(1f, label.WidthF / 100f - 0.1f);
                                    SizeF measured = g.MeasureString(text, font, new SizeF(widthIn, 100f));
                                    float requiredH = measured.Height * 100f + 10f;
                                    // In inch units the label is only ever shrunk. For example, a
                                    // height of 60 against 0.3×100+10 = 40 becomes 40, with a
                                    // floor of 20.
                                    if (label.HeightF > requiredH)
                                    {
                                        label.HeightF = Math.Max(20f, requiredH);
                                    }
                                }
                            }
                        }

                        // مرحله ۲: جابه‌جایی کنترل‌های بعدی مثل خطوط جداکننده (XRLine) به دلیل تغییر ارتفاع لیبل‌ها
                        if (controls.Count >= 2)
                        {
                            var rows = new List<List<XRControl>>();
                            foreach (var c in controls)
                            {
                                var lastRow = rows.LastOrDefault();
                                // Controls are already sorted by top, so each one is compared only
                                // with the first control of the current row, within 12 units.
                                if (lastRow != null && Math.Abs(lastRow[0].TopF - c.TopF) <= 12f)
                                {
                                    lastRow.Add(c);
                                }
                                else
                                {
                                    rows.Add(new List<XRControl> { c });
                                }
                            }

                            if (rows.Count >= 2)
                            {
                                // Restacking starts at the first row's original top, so the band's
                                // leading space is preserved.
                                float currentTop = rows[0].Min(c => c.TopF);
                                foreach (var row in rows)
                                {
                                    float originalRowTop = row.Min(c => c.TopF);
                                    foreach (var c in row)
                                    {
                                        // Each control keeps its vertical offset from its row's
                                        // top, so controls aligned within a row stay aligned.
                                        float originalOffset = c.TopF - originalRowTop;
                                        c.TopF = currentTop + originalOffset;
                                    }
                                    // The next row starts below this row's lowest bottom plus the
                                    // padding.
                                    currentTop = row.Max(c => c.TopF + c.HeightF) + extraPaddingPx;
                                }
                                // The band ends 2 units below the last row. Example: a bottom of
                                // 300 with padding 5 gives currentTop 305 and a band height of
                                // 302.
                                band.HeightF = Math.Max(0f, currentTop - extraPaddingPx + 2f);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // هرگز گزارش را خراب نکن.
            }
        }
    }

    internal static class AdminCheck
    {
        /// <summary>
        /// The result is exactly what the privacy service's IsAdmin returns.
        /// </summary>
        public static bool IsCurrentUserAdmin() => MelroliaCompanyFinancialPrivacyService.IsAdmin();
    }
}
