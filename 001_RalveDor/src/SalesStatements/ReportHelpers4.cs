/*
 * Provides the shared pieces of the sales statement reports: filter combo boxes that start with an
 * "all" entry, moving their selection into and out of saved filter state and query choices, report
 * context and grid column definitions, turning statement rows into a DataTable, and reading typed
 * values back out of its rows. A selection is written to a builder by StoreComboChoice, read back
 * by GetQueryChoiceId, and restored onto a combo by SelectChoice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using static RalveDor.AppReports.Common.StandardGridPrintExportService;
using L = ItemEditor.L;
using DevExpress.Utils;
using ItemCatalog.Views;

namespace SalesStatements
{
    internal static class ReportHelpers4
    {
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Negative so it can never clash with a real id; GetQueryChoiceId and StoreComboChoice
        /// treat any negative id as "no filter".
        /// </summary>
        internal const int AllId = -1;
        internal const string AllText = "الكل";
        /// <summary>
        /// A column whose field name is exactly this takes the row's Caption, not its indexer
        /// value, in BuildStatementTable.
        /// </summary>
        internal const string PaperCaptionField = "__Caption";

        /// <summary>
        /// Puts the "all" entry ahead of the given rows and selects it, so a new combo starts
        /// unfiltered; null rows leave only that entry.
        /// </summary>
        internal static ComboBox CreateComboBox(string name, IEnumerable<NamedItem> rows)
        {
            var combo = ReportControlFactory.CreateComboBox();
            var source = new List<NamedItem> { new NamedItem(AllId, AllText) };
            if (rows != null) source.AddRange(rows);
            combo.ItemsSource = source;
            combo.SelectedIndex = 0;
            TextSearch.SetTextPath(combo, nameof(NamedItem.Name));
            System.Windows.Automation.AutomationProperties.SetName(combo, name ?? string.Empty);
            return combo;
        }

        /// <summary>
        /// Falls back to a new "all" item when the combo is null, has no selection, or holds
        /// something other than a NamedItem.
        /// </summary>
        internal static NamedItem GetSelectedOrAll(ComboBox combo)
        {
            return (combo == null ? null : combo.SelectedItem as NamedItem) ?? new NamedItem(AllId, AllText);
        }

        /// <summary>
        /// Restores a saved id. It does nothing if the key is missing, the value is not an integer,
        /// the items are not NamedItems, or no item has that id, so the current selection stays.
        /// </summary>
        internal static void SelectChoice(ComboBox combo, ReportFilterState filter, string key)
        {
            if (combo == null || filter == null || string.IsNullOrWhiteSpace(key)) return;
            if (!filter.Choices.TryGetValue(key, out var raw) || !int.TryParse(raw, NumberStyles.Integer, Inv, out var id)) return;
            if (!(combo.ItemsSource is IEnumerable<NamedItem> values)) return;
            var selected = values.FirstOrDefault(x => x.Id == id);
            if (selected != null) combo.SelectedItem = selected;
        }

        /// <summary>
        /// An id of -1 ("all") or a missing or unparsable choice gives null, while 0 is kept;
        /// ToNullableId differs by also turning 0 into null.
        /// </summary>
        internal static int? GetQueryChoiceId(ReportQuery query, string key)
        {
            if (query == null) return null;
            return int.TryParse(query.Choice(key, null), NumberStyles.Integer, Inv, out var id) && id >= 0 ? id : (int?)null;
        }

        internal static int? ToNullableId(int id)
        {
            return id > 0 ? id : (int?)null;
        }

        /// <summary>
        /// The id is always stored, even -1. For "all", the name and the caption are empty strings,
        /// so no filter caption shows. Otherwise the caption is the prefix, the separator and the
        /// item name.
        /// </summary>
        internal static void StoreComboChoice(ReportQueryBuilder builder, ComboBox combo, string idKey, string nameKey, string captionPrefix)
        {
            var selected = GetSelectedOrAll(combo);
            var all = selected.Id < 0;
            builder.Choices[idKey] = selected.Id.ToString(Inv);
            builder.Choices[nameKey] = all ? string.Empty : selected.Name;
            builder.ChoiceCaptions[idKey] = all ? string.Empty : captionPrefix + AppReportSettings.LabelValueSeparator + selected.Name;
        }

        /// <summary>
        /// A null query leaves both dates null, and a blank footer is replaced by the default
        /// localized note.
        /// </summary>
        internal static ReportContext CreateReportContext(string code, string title, string subtitle, ReportQuery query, bool landscape, string footer)
        {
            return new ReportContext
            {
                Code = code,
                Title = title,
                SubTitle = subtitle ?? string.Empty,
                DateFrom = query == null ? (DateTime?)null : query.DateFrom,
                DateTo = query == null ? (DateTime?)null : query.DateTo,
                PreferLandscape = landscape,
                ForceRightToLeftColumnOrder = true,
                FooterNote = string.IsNullOrWhiteSpace(footer) ? L.T("* يمكن فلترة النتائج باستخدام ميزة الفلترة...") : footer,
                ShowCompanyIdentity = true,
                ShowCompanyLogo = true
            };
        }

        internal static GridColumnDefinition CreateIntegerColumn(double width)
        {
            return new GridColumnDefinition
            {
                FieldName = L.T("#"),
                Caption = Localization2.UiStrings.NoHeader(),
                DataType = ColumnDataType.Integer,
                WidthWeight = ToWidthWeight(width),
                Alignment = HorzAlignment.Center
            };
        }

        internal static GridColumnDefinition CreateColumn(string field, string caption, ColumnDataType type, double width, HorzAlignment alignment, string format = null)
        {
            return new GridColumnDefinition
            {
                FieldName = field,
                Caption = caption,
                DataType = type,
                WidthWeight = ToWidthWeight(width),
                Alignment = alignment,
                FormatString = format
            };
        }

        /// <summary>
        /// Width is scaled against 90, with a floor of 0.45. For example, 180 gives 2.0, 30 gives
        /// 0.333 and is raised to 0.45, and 0 or a negative width counts as 90 and gives 1.0.
        /// </summary>
        internal static float ToWidthWeight(double width)
        {
            return Math.Max(.45f, (float)((width > 0 ? width : 90) / 90));
        }

        /// <summary>
        /// Only non-null visible columns are used, in their given order. A field name seen twice
        /// gets one table column, typed object.
        /// </summary>
        internal static DataTable BuildStatementTable(IEnumerable<StatementRow> rows, IEnumerable<GridColumnDefinition> columns)
        {
            var ordered = (columns ?? Enumerable.Empty<GridColumnDefinition>()).Where(x => x != null && x.Visible).ToList();
            var table = new DataTable(L.T("تقرير"));
            foreach (var column in ordered)
            {
                // The row-number column gets no data column, so numbering has to come from the
                // grid.
                if (!string.Equals(column.FieldName, L.T("#"), StringComparison.OrdinalIgnoreCase) && !table.Columns.Contains(column.FieldName)) table.Columns.Add(column.FieldName, typeof(object));
            }
            foreach (var item in rows ?? Enumerable.Empty<StatementRow>())
            {
                var record = table.NewRow();
                foreach (var column in ordered)
                {
                    if (string.Equals(column.FieldName, L.T("#"), StringComparison.OrdinalIgnoreCase)) continue;
                    var value = string.Equals(column.FieldName, PaperCaptionField, StringComparison.Ordinal)
                        ? item.Caption
                        : item[column.FieldName];
                    // Nulls become DBNull so the row accepts them and the readers below treat them
                    // as empty.
                    record[column.FieldName] = value ?? DBNull.Value;
                }
                table.Rows.Add(record);
            }
            return table;
        }

        /// <summary>
        /// A null row, a missing column or a value that does not convert gives 0.
        /// </summary>
        internal static decimal GetDecimalValue(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column)) return 0;
            return ReportAmountFormat.ToDecimal(row[column]) ?? 0;
        }

        internal static string GetStringValue(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return string.Empty;
            return Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        internal static int GetRoundedInt(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0;
            // Rounds half away from zero: 2.5 gives 3 and -2.5 gives -3.
            var value = ReportAmountFormat.ToDecimal(row[column]); return value.HasValue ? (int)Math.Round(value.Value, 0, MidpointRounding.AwayFromZero) : 0;
        }

        internal static DateTime? GetDateValue(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return null;
            if (row[column] is DateTime date) return date;
            // Values that are not DateTime are parsed as invariant-culture text; a failed parse
            // gives null.
            return DateTime.TryParse(Convert.ToString(row[column], Inv), Inv, DateTimeStyles.None, out var parsed) ? parsed : (DateTime?)null;
        }
    }
}
