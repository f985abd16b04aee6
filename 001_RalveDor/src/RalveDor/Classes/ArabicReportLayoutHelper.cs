/*
 * Sorts grid and report columns into amount, text, centred or percent kinds. It does this by
 * matching each field name or caption, after Normalize, against fixed Arabic keyword lists. That
 * kind then sets alignment, wrapping, right-to-left direction and minimum width on DevExpress grid
 * columns and XtraReports table cells. The class also formats amounts and percentages for display
 * and splits a content width across columns. It keeps no state beyond the keyword arrays. One name
 * can match several lists, and each caller tests them in its own order, so the order of the checks
 * decides the result.
 */
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.Classes
{
    public static class ArabicReportLayoutHelper
    {
        /// <summary>
        /// Matched through ContainsToken, so tokens of two characters or fewer only count at the
        /// start or end of the name, or as the whole name.
        /// </summary>
        private static readonly string[] AmountTokens =
        {
            "مبلغ", "المبلغ", "المبالغ", "إجمالي", "اجمالي", "إجمالي المبلغ", "اجمالي المبلغ",
            "صافي", "الصافي", "ايراد", "إيراد", "مصروف", "تسوية", "رصيد", "حولات", "تحويل",
            "وارد", "منصرف", "مسحوب", "مسحوبات", "مدين", "دائن", "مجموع", "المجموع", "قبل",
            "الخصم", "قيمة الخصم", "تكلفة", "الشحن", "ضريبة", "الزكاة", "التصنيع", "الالتزام",
            "الالتزامات", "المطلوب", "الحد", "المستلم", "القبض", "الدفع", "سداد", "حركة", "المكافأة",
            "فرق", "نسبة تنفيذ", "سعر", "قيمة"
        };

        /// <summary>
        /// Matched by plain substring search, so any name containing one of these phrases counts as
        /// text.
        /// </summary>
        private static readonly string[] TextTokens =
        {
            "ملاحظات", "ملاحظة", "بيان", "الاسم", "الباركود", "جهة", "جهة التسليم", "عنوان",
            "جهة التسليم / المكان", "المستودع / جهة التسليم", "ما تم تسليمه", "ما تم استلامه",
            "تمرير", "الإدخال", "ادخال", "مسؤول", "مصدر", "وجهة", "الجهة", "المكان", "الوصف"
        };

        /// <summary>
        /// Normalize strips "#", so the "#" entry becomes empty and IsCenterField skips it. "ID"
        /// becomes "id" and then matches case-insensitively.
        /// </summary>
        private static readonly string[] CenterTokens =
        {
            "#", "الرقم", "رقم", "التاريخ", "تاريخ", "الحالة", "الإجراءات", "تحميل", "طباعة",
            "حفظ", "حذف", "إرسال", "ارسال", "اعتماد", "اعتماد نهائي", "اعتماد أولي",
            "إجازة", "اجازة", "المستند", "المستند المرجعي", "رقم المستند", "ID", "رقم ID",
            "تم التحويل", "تم التدقيق", "تم الترحيل"
        };

        public static bool IsAmountField(string fieldOrCaption)
        {
            string value = Normalize(fieldOrCaption);
            return !string.IsNullOrWhiteSpace(value) && AmountTokens.Any(token => ContainsToken(value, Normalize(token)));
        }

        /// <summary>
        /// Both arguments arrive already normalized. A short token such as a two-letter word would
        /// otherwise match inside unrelated longer words.
        /// </summary>
        private static bool ContainsToken(string value, string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            if (token.Length <= 2) return value == token || value.StartsWith(token) || value.EndsWith(token);
            return value.Contains(token);
        }

        public static bool IsTextField(string fieldOrCaption)
        {
            string value = Normalize(fieldOrCaption);
            return !string.IsNullOrWhiteSpace(value) && TextTokens.Any(token => value.Contains(Normalize(token)));
        }

        public static bool IsCenterField(string fieldOrCaption)
        {
            string value = Normalize(fieldOrCaption);
            // The length check is needed because the "#" token normalizes to an empty string, and
            // Contains("") is true for every value.
            return !string.IsNullOrWhiteSpace(value) && CenterTokens.Any(token => Normalize(token).Length > 0 && value.Contains(Normalize(token)));
        }

        public static HorzAlignment GetGridHorzAlignment(string fieldOrCaption)
        {
            // Amount is tested before center, so a name matching both, such as one containing both
            // "رقم" and "مبلغ", stays Near.
            if (IsAmountField(fieldOrCaption)) return HorzAlignment.Near;
            if (IsCenterField(fieldOrCaption)) return HorzAlignment.Center;
            return HorzAlignment.Near;
        }

        public static void ApplyGridColumnLayout(GridColumn column)
        {
            if (column == null) return;
            // The field name takes priority; the caption is used only when the field name is
            // blank. Unbound columns are still classified that way.
            string name = string.IsNullOrWhiteSpace(column.FieldName) ? column.Caption : column.FieldName;
            column.AppearanceHeader.Options.UseTextOptions = true;
            column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            column.AppearanceCell.Options.UseTextOptions = true;
            column.AppearanceCell.TextOptions.HAlignment = GetGridHorzAlignment(name);
            if (IsAmountField(name))
            {
                column.AppearanceCell.TextOptions.WordWrap = WordWrap.Wrap;
                column.MinWidth = Math.Max(column.MinWidth, 110);
                // Width is raised only when it is already positive, so an unset width is left for
                // the grid to size.
                if (column.Width > 0) column.Width = Math.Max(column.Width, 110);
            }
            // Runs after the amount branch, so a name matching both lists ends up with NoWrap.
            if (IsTextField(name))
                column.AppearanceCell.TextOptions.WordWrap = WordWrap.NoWrap;
        }

        public static void ApplyGridLayout(GridView view)
        {
            if (view == null) return;
            view.Appearance.HeaderPanel.Options.UseTextOptions = true;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            foreach (GridColumn column in view.Columns)
                ApplyGridColumnLayout(column);
        }

        public static TextAlignment NormalizeReportAlignment(string fieldOrCaption, TextAlignment requested)
        {
            // Amount and text both map to MiddleRight; only a center match or no match at all lets
            // the requested value through.
            if (IsAmountField(fieldOrCaption)) return TextAlignment.MiddleRight;
            if (IsTextField(fieldOrCaption)) return TextAlignment.MiddleRight;
            if (IsCenterField(fieldOrCaption)) return TextAlignment.MiddleCenter;
            return requested;
        }

        public static void ApplyReportCellLayout(XRTableCell cell, string fieldOrCaption, TextAlignment requested)
        {
            if (cell == null) return;
            if (IsAmountField(fieldOrCaption))
            {
                // Amount cells return early and stay left-to-right, so they never receive the
                // right-to-left settings below.
                ApplyAmountCellNoWrap(cell);
                return;
            }
            cell.RightToLeft = RightToLeft.Yes;
            // The cell is right-to-left, and a requested MiddleRight is stored as MiddleLeft. Text
            // fields are likewise set to MiddleLeft here, whereas NormalizeReportAlignment returns
            // MiddleRight for them.
            cell.TextAlignment = IsTextField(fieldOrCaption) ? TextAlignment.MiddleLeft
                : IsCenterField(fieldOrCaption) ? TextAlignment.MiddleCenter
                : requested == TextAlignment.MiddleRight ? TextAlignment.MiddleLeft : requested;
            cell.Padding = new PaddingInfo(6, 6, 2, 2);
        }

        public static void ApplyAmountCellNoWrap(XRTableCell cell)
        {
            if (cell == null) return;
            cell.CanGrow = false;
            cell.WordWrap = false;
            cell.Multiline = false;
            cell.TextAlignment = TextAlignment.MiddleRight;
            cell.RightToLeft = RightToLeft.No;
            cell.Padding = new PaddingInfo(6, 6, 2, 2);
        }

        public static string FormatSmartAmount(object value, bool dashForZero = true, bool parenthesesForNegative = true, int maxDecimals = -1)
        {
            if (value == null || value == DBNull.Value) return dashForZero ? "—" : string.Empty;
            // Invariant parsing with NumberStyles.Any is tried first. Only if it fails is the
            // value parsed again with the current culture's defaults. If both fail, the raw text
            // is returned unformatted.
            if (!decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amount)
                && !decimal.TryParse(Convert.ToString(value), out amount)) return Convert.ToString(value) ?? string.Empty;

            // A negative maxDecimals means use DaqiqDecimalPrecision.BaseCurrencyDecimals. A
            // negative result from there is clamped to zero.
            int decimals = maxDecimals < 0 ? DaqiqDecimalPrecision.BaseCurrencyDecimals : maxDecimals;
            if (decimals < 0) decimals = 0;
            decimal rounded = Math.Round(amount, decimals, MidpointRounding.AwayFromZero);
            // The zero test uses the rounded value, so with maxDecimals 2 an input of 0.004 rounds
            // to 0 and shows as a dash.
            if (rounded == 0) return dashForZero ? "—" : "0";
            decimal absolute = Math.Abs(rounded);
            // The '#' placeholders drop trailing zeros. For example, -1234.50 with maxDecimals 2
            // gives "1,234.5", then "(1,234.5)", or "1,234.5—" when parentheses are off.
            string format = decimals > 0 && HasRealFraction(absolute) ? "#,0." + new string('#', decimals) : "#,0";
            string text = absolute.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            if (rounded < 0) return parenthesesForNegative ? "(" + text + ")" : text + "—";
            return text;
        }

        public static string FormatSmartPercent(object value, bool dashForZero = true, int maxDecimals = 2)
        {
            if (value == null || value == DBNull.Value) return dashForZero ? "—" : string.Empty;
            // Unlike FormatSmartAmount, this parses and formats only with the current culture and
            // does no rounding before the zero test.
            if (!decimal.TryParse(Convert.ToString(value), out decimal n)) return Convert.ToString(value) ?? string.Empty;
            // Anything within ±0.005 counts as zero and becomes a dash or "٠٪", the Arabic-Indic
            // zero with the Arabic percent sign.
            if (Math.Abs(n) <= 0.005m) return dashForZero ? "—" : "٠٪";
            decimal absolute = Math.Abs(n);
            string format = HasRealFraction(absolute) && maxDecimals > 0 ? "#,0." + new string('#', maxDecimals) : "#,0";
            string text = absolute.ToString(format) + "٪";
            return n < 0 ? "(" + text + ")" : text;
        }

        private static bool HasRealFraction(decimal value)
        {
            // Fractions of 0.005 or less are treated as whole numbers. For example, 10.004 with
            // three decimals formats as "10".
            return Math.Abs(value - decimal.Truncate(value)) > 0.005m;
        }

        public static float[] AllocateColumnWidths(string[] fieldOrCaptions, float[] weights, float contentWidth)
        {
            // Invalid input returns the weights unchanged and unscaled, or an empty array when
            // weights is null.
            if (fieldOrCaptions == null || weights == null || fieldOrCaptions.Length == 0 ||
                weights.Length != fieldOrCaptions.Length)
                return weights ?? new float[0];

            float[] allocated = new float[weights.Length];
            List<int> flexible = Enumerable.Range(0, weights.Length).ToList();
            float remaining = contentWidth;
            float originalTotal = weights.Sum();
            // A non-positive weight counts as 1 per column. If the raw sum is not positive, the
            // column count is used as the divisor instead.
            if (originalTotal <= 0) originalTotal = weights.Length;

            for (int i = 0; i < weights.Length; i++)
            {
                string name = fieldOrCaptions[i] ?? "";
                float minWidth = GetMinimumColumnWidth(name, contentWidth, weights.Length);
                float baseWidth = contentWidth * ((weights[i] <= 0 ? 1f : weights[i]) / originalTotal);
                // First pass: only amount columns whose proportional share falls below their
                // minimum are fixed at that minimum and taken out of the flexible set. Example:
                // width 600, weights [1,4,1], the first column is "المبلغ": 600×1/6 = 100 < 110,
                // so it gets 110 and 490 remains.
                if (IsAmountField(name) && baseWidth < minWidth)
                {
                    allocated[i] = minWidth;
                    remaining -= minWidth;
                    flexible.Remove(i);
                }
            }

            if (flexible.Count == 0)
                return NormalizeAllocatedWidths(allocated, contentWidth);

            float flexibleTotal = flexible.Sum(i => weights[i] <= 0 ? 1f : weights[i]);
            if (flexibleTotal <= 0) flexibleTotal = flexible.Count;

            // Second pass: each remaining column gets its weighted share of what is left, but
            // never less than its minimum. Continuing the example, "الاسم" (text, minimum 150)
            // gets 490×4/5 = 392 and a plain column gets 98, totalling 600.
            foreach (int i in flexible)
            {
                float minWidth = GetMinimumColumnWidth(fieldOrCaptions[i] ?? "", contentWidth, weights.Length);
                float share = remaining * ((weights[i] <= 0 ? 1f : weights[i]) / flexibleTotal);
                allocated[i] = Math.Max(minWidth, share);
            }

            // When minimums push the total past contentWidth, every column, pinned ones included,
            // is scaled down proportionally.
            return NormalizeAllocatedWidths(allocated, contentWidth);
        }

        public static bool IsPercentField(string fieldOrCaption)
        {
            string value = Normalize(fieldOrCaption);
            // A name containing "نسبة تنفيذ" matches both this and the amount list.
            // GetMinimumColumnWidth tests percent first, so the percent widths win.
            return !string.IsNullOrWhiteSpace(value) && (value.Contains("%") || value.EndsWith("٪", StringComparison.Ordinal) || value.Contains("نسبة") || value.Contains("نسبة التنفيذ"));
        }

        public static bool ShouldUseSmartLandscape(int visibleColumnCount, int amountLikeColumnCount, int maxDescriptionLength = 0)
        {
            // Five or fewer columns stay portrait. Exactly six stay portrait only with at most
            // four amount-like columns and descriptions of 80 characters or fewer. For example,
            // seven columns always return true.
            if (visibleColumnCount <= 5) return false;
            if (visibleColumnCount == 6 && amountLikeColumnCount <= 4 && maxDescriptionLength <= 80)
                return false;
            return true;
        }

        public static float GetMinimumColumnWidth(string fieldOrCaption, float contentWidth, int columnCount)
        {
            // The order matters: percent, then amount, then center, then text, then a 52 default.
            // Only the first match decides the width.
            if (IsPercentField(fieldOrCaption))
                return columnCount >= 7 ? 56f : 64f;

            if (IsAmountField(fieldOrCaption))
            {
                // The minimum is a fixed floor or a fraction of the content width, whichever is
                // larger. For width 1000, ten columns give max(92, 82) = 92, and six give max(96,
                // 125) = 125.
                if (columnCount >= 10) return Math.Max(92f, contentWidth * 0.082f);
                if (columnCount >= 7) return Math.Max(102f, contentWidth * 0.098f);
                if (columnCount == 6) return Math.Max(96f, contentWidth * 0.125f);
                return Math.Max(110f, contentWidth * 0.140f);
            }

            if (IsCenterField(fieldOrCaption))
                return 48f;

            if (IsTextField(fieldOrCaption))
                return columnCount >= 10 ? 120f : 150f;

            return 52f;
        }

        private static float[] NormalizeAllocatedWidths(float[] widths, float targetTotal)
        {
            if (widths == null || widths.Length == 0) return widths ?? new float[0];
            float total = widths.Sum();
            if (total <= 0) return widths;
            // Scales the array in place and returns the same instance, so the caller's array is
            // modified too. A non-positive total is returned unscaled.
            float factor = targetTotal / total;
            for (int i = 0; i < widths.Length; i++)
                widths[i] = widths[i] * factor;
            return widths;
        }

        public static void ReverseTable(XRTable table)
        {
            if (table == null) return;
            table.RightToLeft = RightToLeft.No;
            foreach (XRTableRow row in table.Rows)
            {
                if (row?.Cells == null || row.Cells.Count <= 1) continue;
                // The cells are copied into a list before Clear, because clearing empties the
                // collection being reversed. Rows with zero or one cell are skipped.
                List<XRTableCell> cells = row.Cells.Cast<XRTableCell>().ToList();
                row.Cells.Clear();
                cells.Reverse();
                foreach (XRTableCell cell in cells) row.Cells.Add(cell);
            }
        }

        private static string Normalize(string value)
        {
            // Trims, removes "#" and ":", and lowercases with the invariant culture, so "رقم:" and
            // " #رقم" both compare as "رقم".
            return (value ?? string.Empty).Trim().Replace("#", string.Empty).Replace(":", string.Empty).ToLowerInvariant();
        }
    }
}
