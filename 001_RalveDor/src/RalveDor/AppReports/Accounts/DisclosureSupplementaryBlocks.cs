/*
 * Builds supplementary disclosure blocks from tables and text stored in a schedule DataTable's
 * ExtendedProperties, then formats their row captions and cells for display. For looks up a
 * movement table and an inventory-note table, and Add turns each into a block. The block's columns
 * are the attached table's decimal-typed columns, and each row holds one nullable amount per
 * column. For then appends a free-text note block when the rules allow it. HasAmounts reruns For
 * with notes included, while RowCaption and CellText read the built rows to produce the first-cell
 * caption and each amount cell's text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Reporting;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// كتلة إيضاح تكميلية تُبنى من جداول مرفقة بجدول البيان:
    /// ✽ حركة تفصيلية لبند ما.
    /// ✽ بند الجرد.
    /// ✽ ملاحظة خطية لا جدول لها.
    /// </summary>
    public sealed class DisclosureSupplementaryBlock
    {
        /// <summary>حركة تفصيلية لبند.</summary>
        public const string KindMovement = "Movement";

        /// <summary>بند الجرد.</summary>
        public const string KindInventoryNote = "InventoryNote";

        /// <summary>بند إيضاح خطّي لا جدول له.</summary>
        public const string KindNote = "Note";

        /// <summary>
        /// IsTable compares Kind only against KindNote, so any other value, including the empty
        /// default, counts as a table once columns and rows exist.
        /// </summary>
        public string Kind { get; set; } = string.Empty;

        /// <summary>عنوان الجدول.</summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>عنوان عمود الوصف الأول.</summary>
        public string DescriptionCaption { get; set; } = "الوصف";

        /// <summary>حاشية الجدول.</summary>
        public string FootNote { get; set; }

        /// <summary>عنوان عمود رقم الدليل.</summary>
        public string GuideCaption { get; set; } = "الدليل";

        /// <summary>
        /// Columns and Rows line up by position: Add sizes each row's Amounts to the column count,
        /// so Amounts[i] belongs to Columns[i].
        /// </summary>
        public List<DisclosureSupplementaryColumn> Columns { get; } = new List<DisclosureSupplementaryColumn>();
        public List<DisclosureSupplementaryRow> Rows { get; } = new List<DisclosureSupplementaryRow>();

        /// <summary>فقرة إيضاح خطّي.</summary>
        public string Text { get; set; }

        /// <summary>
        /// A note block is never a table, and neither is a block with zero columns or zero rows.
        /// HasAmounts builds on this and counts an amount only when its absolute value exceeds
        /// 0.005, so a row holding 0.004 and nulls gives false.
        /// </summary>
        public bool IsTable => Kind != KindNote && Columns.Count > 0 && Rows.Count > 0;

        /// <summary>
        /// كتلة جدول فيها صف بمبلغ غير صفري.
        /// </summary>
        public bool HasAmounts
            => !IsTable
                ? false
                : Rows.Any(f => f.Amounts.Any(a => a.HasValue && Math.Abs(a.Value) > 0.005m));
    }

    /// <summary>
    /// Field keeps the source DataColumn name; Add falls back to that name for Caption when no
    /// caption property is set.
    /// </summary>
    public sealed class DisclosureSupplementaryColumn
    {
        public string Field { get; set; } = string.Empty;
        public string Caption { get; set; } = string.Empty;
    }

    /// <summary>
    /// Level stays 0 when the source table has no level column or the cell is DBNull.
    /// </summary>
    public sealed class DisclosureSupplementaryRow
    {
        public string GuideNo { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int Level { get; set; }
        public bool IsBold { get; set; }
        public bool IsTotal { get; set; }
        /// <summary>
        /// سبب تعذّر جرد البند؛ يُعرض الصف عندئذ بـ «غير متاح» بدل المبالغ.
        /// </summary>
        public string UnavailableReason { get; set; }
        /// <summary>
        /// A whitespace-only reason counts as available; Add also turns an empty reason into null.
        /// </summary>
        public bool IsUnavailable => !string.IsNullOrWhiteSpace(UnavailableReason);
        /// <summary>
        /// نص حرّ يُلحق بوصف الصف.
        /// </summary>
        public string Text { get; set; }
        /// <summary>مبالغ الصف بترتيب أعمدة الكتلة.</summary>
        public decimal?[] Amounts { get; set; } = new decimal?[0];
    }

    public static class DisclosureSupplementaryBlocks
    {
        /// <summary>نص خلايا البند الذي يتعذّر جرده.</summary>
        public const string UnavailableCaption = "غير متاح";

        /// <summary>يبني كتل الإيضاح التكميلية من جدول البيان.</summary>
        public static List<DisclosureSupplementaryBlock> For(DataTable schedule, bool includeNotes = true)
        {
            var list = new List<DisclosureSupplementaryBlock>();
            // A null schedule yields an empty list rather than null, so HasAmounts on null returns
            // false.
            if (schedule == null) return list;
            // The result keeps this order: movement table first, then inventory-note table, then
            // the text note.
            Add(list, schedule, ReportDataConvention.KeySupplementaryMovements,
                DisclosureSupplementaryBlock.KindMovement);
            // The inventory-note table is looked up under the kind string itself, not under a
            // ReportDataConvention key.
            Add(list, schedule, DisclosureSupplementaryBlock.KindInventoryNote,
                DisclosureSupplementaryBlock.KindInventoryNote);
            // The flag is read only when its key exists; Convert.ToBoolean accepts a bool or the
            // string "True" but throws on values it cannot convert.
            bool inventoryNote = schedule.ExtendedProperties.ContainsKey(
                    ReportDataConvention.KeyInventoryNoteIsOwn)
                && Convert.ToBoolean(schedule.ExtendedProperties[ReportDataConvention.KeyInventoryNoteIsOwn]);
            string note = Text(schedule, DisclosureSupplementaryBlock.KindNote);
            // With includeNotes false, the note is still added when the inventory-note flag is
            // set, and then it gets the end-of-period inventory title instead of the generic one.
            if (note.Length > 0 && (includeNotes || inventoryNote))
                list.Add(new DisclosureSupplementaryBlock
                {
                    Kind = DisclosureSupplementaryBlock.KindNote,
                    Title = inventoryNote ? "الجرد في نهاية المدة" : "إيضاح",
                    Text = note
                });
            return list;
        }

        /// <summary>يوجد كتلة جدول فيها مبلغ غير صفري (انظر
        /// <see cref="DisclosureSupplementaryBlock.HasAmounts"/>).</summary>
        public static bool HasAmounts(DataTable schedule)
            => For(schedule, true).Any(f => f.HasAmounts);

        /// <summary>وصف الصف للخلية الأولى: الوصف مع سبب التعذّر
        /// عند تعذر جرد البند، أو مع نصه الحرّ الخاص به إن وُجد.</summary>
        public static string RowCaption(DisclosureSupplementaryRow row)
        {
            // A null row gives an empty caption instead of throwing.
            if (row == null) return string.Empty;
            string caption = (row.Description ?? string.Empty).Trim();
            // The unavailable reason takes precedence over free text. For example, Description "
            // Cash ", reason "x" and text "y" give "Cash", the separator, then "x"; "y" is
            // dropped.
            if (row.IsUnavailable)
                return caption + Localization2.UiStrings.PayTypeSeparator() + row.UnavailableReason.Trim();
            if (!string.IsNullOrWhiteSpace(row.Text))
                return caption + " — " + row.Text.Trim();
            return caption;
        }

        /// <summary>نص خلية الصف: «غير متاح» في جميع أعمدة الصف عند تعذر
        /// جرده، وإلا المبلغ منسقاً، أو خلية فارغة إن لم يكن له مبلغ.</summary>
        public static string CellText(DisclosureSupplementaryRow row, int index,
            Func<decimal, string> format)
        {
            if (row == null) return string.Empty;
            // An unavailable row returns the caption for every index, even one outside Amounts.
            if (row.IsUnavailable) return UnavailableCaption;
            // An index outside Amounts, including a negative one, gives null and so an empty cell
            // instead of an exception.
            var value = index >= 0 && index < row.Amounts.Length ? row.Amounts[index] : null;
            if (!value.HasValue) return string.Empty;
            // Without a formatter, invariant N2 is used: 1234.5 becomes "1,234.50".
            return format == null
                ? value.Value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)
                : format(value.Value);
        }

        private static void Add(List<DisclosureSupplementaryBlock> list, DataTable schedule, string key, string kind)
        {
            var dt = schedule.ExtendedProperties.ContainsKey(key)
                ? schedule.ExtendedProperties[key] as DataTable : null;
            // No block is added when the key is missing, its value is not a DataTable, or the
            // table has no rows.
            if (dt == null || dt.Rows.Count == 0) return;
            var block = new DisclosureSupplementaryBlock
            {
                Kind = kind,
                Title = Text(dt, ReportDataConvention.KeyTitle),
                FootNote = Text(dt, ReportDataConvention.KeyFootNote)
            };
            string descriptionCaption = Text(dt, ReportDataConvention.KeyDescriptionCaption);
            // The default description caption is kept unless the property holds non-blank text.
            if (descriptionCaption.Length > 0) block.DescriptionCaption = descriptionCaption;
            // Only decimal-typed columns become amounts; integer or double columns are ignored,
            // and the table's column order is kept.
            var amountCols = dt.Columns.Cast<DataColumn>()
                .Where(c => c.DataType == typeof(decimal)).ToList();
            foreach (var c in amountCols)
            {
                // Each column's caption is read from a property named by the prefix plus the
                // column name.
                string caption = Text(dt, ReportDataConvention.KeyColumnCaptionPrefix + c.ColumnName);
                block.Columns.Add(new DisclosureSupplementaryColumn
                    { Field = c.ColumnName, Caption = caption.Length > 0 ? caption : c.ColumnName });
            }
            foreach (DataRow r in dt.Rows)
            {
                // The Text and Flag helpers return empty or false for a missing column or DBNull,
                // so a sparse source table still fills every field.
                var row = new DisclosureSupplementaryRow
                {
                    GuideNo = Text(r, ReportDataConvention.ColGuideNo),
                    Description = Text(r, ReportDataConvention.ColDescription),
                    Level = r.Table.Columns.Contains(ReportDataConvention.ColLevel) && r[ReportDataConvention.ColLevel] != DBNull.Value
                        ? Convert.ToInt32(r[ReportDataConvention.ColLevel], System.Globalization.CultureInfo.InvariantCulture) : 0,
                    IsBold = Flag(r, ReportDataConvention.ColIsBold),
                    IsTotal = Flag(r, ReportDataConvention.ColIsTotal),
                    UnavailableReason = Text(r, ReportDataConvention.ColUnavailableReason),
                    Text = Text(r, Localization2.UiStrings.BindingPropertyName()),
                    Amounts = new decimal?[amountCols.Count]
                };
                // Text returns empty strings, so these are reset to null; IsUnavailable and
                // RowCaption then treat them as absent.
                if (row.UnavailableReason.Length == 0) row.UnavailableReason = null;
                if (row.Text.Length == 0) row.Text = null;
                for (int i = 0; i < amountCols.Count; i++)
                {
                    var v = r[amountCols[i]];
                    // DBNull becomes null, which CellText shows as an empty cell, while a stored
                    // zero stays 0.
                    row.Amounts[i] = v == null || v == DBNull.Value
                        ? (decimal?)null
                        : Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
                }
                block.Rows.Add(row);
            }
            list.Add(block);
        }

        /// <summary>
        /// Reads a table-level ExtendedProperty as trimmed invariant text, and returns empty when
        /// the table or key is missing.
        /// </summary>
        private static string Text(DataTable dt, string key)
        {
            if (dt == null || !dt.ExtendedProperties.ContainsKey(key)) return string.Empty;
            return (Convert.ToString(dt.ExtendedProperties[key], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Reads a cell as trimmed invariant text, and returns empty for a missing column or
        /// DBNull.
        /// </summary>
        private static string Text(DataRow r, string column)
        {
            if (r == null || r.Table == null || !r.Table.Columns.Contains(column) || r[column] == DBNull.Value)
                return string.Empty;
            return (Convert.ToString(r[column], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Trim();
        }

        /// <summary>
        /// True only when the cell holds an actual bool true; a string "True" or an int 1 gives
        /// false, unlike the Convert.ToBoolean used for the inventory flag.
        /// </summary>
        private static bool Flag(DataRow r, string column)
            => r != null && r.Table != null && r.Table.Columns.Contains(column) && r[column] is bool && (bool)r[column];
    }
}
