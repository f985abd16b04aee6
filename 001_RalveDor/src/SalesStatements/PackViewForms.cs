/*
 * Turns sales-statement query results held in a DataTable into input for the shared report and
 * grid-print services, and builds the WPF filter controls that collect report options.
 * ExportColumn describes one output column and converts it to either a grid print column or a
 * report column. ReportHelpers2 turns table rows into statement rows, works out amount precision,
 * and assembles a ReportOutputRequest with header chips taken from the ReportQuery. The combo-box
 * and text-box helpers restore saved filter choices from a ReportFilterState by key, and they
 * match lookup keys without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DevExpress.Utils;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;

namespace SalesStatements
{
    /// <summary>
    /// Immutable description of one exported column, set once in the constructor. A null caption
    /// becomes an empty string, while a null format stays null.
    /// </summary>
    internal sealed class ExportColumn
    {
        internal ExportColumn(string field, string caption, StandardGridPrintExportService.ColumnDataType type, float weight, HorzAlignment alignment, string format = null)
        {
            Field = field;
            Caption = caption ?? string.Empty;
            Type = type;
            Weight = weight;
            Alignment = alignment;
            Format = format;
        }

        internal string Field { get; }
        internal string Caption { get; }
        internal StandardGridPrintExportService.ColumnDataType Type { get; }
        internal float Weight { get; }
        internal HorzAlignment Alignment { get; }
        internal string Format { get; }

        /// <summary>
        /// One-to-one copy into the grid service's column type; the format string is passed through
        /// unchanged, including null.
        /// </summary>
        internal StandardGridPrintExportService.GridColumnDefinition ToGridColumnDefinition()
        {
            return new StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = Field,
                Caption = Caption,
                DataType = Type,
                WidthWeight = Weight,
                Alignment = Alignment,
                FormatString = Format
            };
        }

        /// <summary>
        /// Maps several data types onto fewer report kinds: Amount and Number both become Amount,
        /// so Number columns also count toward the precision found by ComputeAmountFormat. Any type
        /// not listed falls back to Text.
        /// </summary>
        internal ReportColumnDefinition ToReportColumnDefinition()
        {
            ReportColumnKind kind;
            switch (Type)
            {
                case StandardGridPrintExportService.ColumnDataType.Amount:
                case StandardGridPrintExportService.ColumnDataType.Number:
                    kind = ReportColumnKind.Amount;
                    break;
                case StandardGridPrintExportService.ColumnDataType.Percentage:
                    kind = ReportColumnKind.Percent;
                    break;
                case StandardGridPrintExportService.ColumnDataType.Date:
                    kind = ReportColumnKind.Date;
                    break;
                case StandardGridPrintExportService.ColumnDataType.Integer:
                    kind = ReportColumnKind.Integer;
                    break;
                default:
                    kind = ReportColumnKind.Text;
                    break;
            }

            ReportColumnDefinition column = new ReportColumnDefinition(Field, Caption, kind) { PrintWeight = Weight };
            // Only date columns keep their format string. Amount columns get their precision from
            // the request-wide ComputeAmountFormat instead.
            if (kind == ReportColumnKind.Date && !string.IsNullOrWhiteSpace(Format))
            {
                column.DateFormat = Format;
            }

            return column;
        }
    }

    /// <summary>
    /// Item for the lookup combo boxes. Null key or name becomes an empty string, so the
    /// case-insensitive key comparisons below never see null items.
    /// </summary>
    internal sealed class LookupItem
    {
        internal LookupItem(string key, string name)
        {
            Key = key ?? string.Empty;
            Name = name ?? string.Empty;
        }

        public string Key { get; }
        public string Name { get; }

        /// <summary>
        /// Returning Name makes a ComboBox with no item template display the name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    internal static class ReportHelpers2
    {
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Chips are added in a fixed order: the fiscal-year chip (only when the query has one),
        /// then the period chip, then one chip per filter caption. A null query gives an empty
        /// list.
        /// </summary>
        internal static List<ReportChip> BuildHeaderChips(ReportQuery query, bool includePeriod)
        {
            List<ReportChip> chips = new List<ReportChip>();
            if (query == null)
            {
                return chips;
            }

            if (includePeriod)
            {
                if (query.FiscalYear != null)
                {
                    // A closed fiscal year gets the neutral tone and an open one gets the accent
                    // tone; its range text is passed as the last argument.
                    chips.Add(new ReportChip(
                        Localization2.UiStrings.FiscalYearChipIcon(),
                        Localization2.UiStrings.FiscalYearChipLabel(),
                        query.FiscalYear.Name + Localization2.UiStrings.ArabicWordsSeparator() + query.FiscalYear.StatusText,
                        query.FiscalYear.IsClosed ? ReportChipTone.Neutral : ReportChipTone.Accent,
                        query.FiscalYear.RangeText));
                }

                chips.Add(new ReportChip(
                    Localization2.UiStrings.PeriodChipIcon(),
                    Localization2.UiStrings.PeriodChipLabel(),
                    Localization2.UiStrings.PeriodFromPrefix() + MelroliaFormats.FormatDate(query.DateFrom) + Localization2.UiStrings.PeriodToSeparator() + MelroliaFormats.FormatDate(query.DateTo),
                    ReportChipTone.Neutral,
                    null));
            }

            // Filter captions are added even when includePeriod is false. Blank captions are
            // skipped so that unused filters produce no chip; these chips have no icon and an
            // empty label.
            foreach (KeyValuePair<string, string> caption in query.ChoiceCaptions)
            {
                if (!string.IsNullOrWhiteSpace(caption.Value))
                {
                    chips.Add(new ReportChip(null, string.Empty, caption.Value, ReportChipTone.Neutral, null));
                }
            }

            return chips;
        }

        /// <summary>
        /// Uses the invariant culture so that digits and separators do not follow the current UI
        /// culture. The query is dereferenced without a null check.
        /// </summary>
        internal static string BuildDateRangeCaption(ReportQuery query)
        {
            return Localization2.UiStrings.DateRangeCaptionPrefix()
                + query.DateFrom.ToString(Localization2.UiStrings.DateRangeFormat(), Inv)
                + Localization2.UiStrings.PeriodToSeparator()
                + query.DateTo.ToString(Localization2.UiStrings.DateRangeFormat(), Inv);
        }

        /// <summary>
        /// Reads table.DefaultView rather than table.Rows, so the view's current sort and row
        /// filter decide which rows appear and in what order. Each row becomes a Leaf row, and Code
        /// stays null when no code field is given.
        /// </summary>
        internal static List<StatementRow> BuildStatementRows(DataTable table, string captionField, string codeField, IEnumerable<ExportColumn> columns)
        {
            List<StatementRow> rows = new List<StatementRow>();
            if (table == null)
            {
                return rows;
            }

            List<ExportColumn> columnList = (columns ?? Enumerable.Empty<ExportColumn>()).ToList();
            foreach (DataRowView view in table.DefaultView)
            {
                DataRow row = view.Row;
                StatementRow statementRow = new StatementRow(StatementRowKind.Leaf, GetStringValue(row, captionField), 0)
                {
                    Code = string.IsNullOrWhiteSpace(codeField) ? null : GetStringValue(row, codeField)
                };

                foreach (ExportColumn column in columnList)
                {
                    // Columns missing from the table are skipped instead of throwing. DBNull is
                    // stored as null, so later code sees no value rather than a DBNull object.
                    if (table.Columns.Contains(column.Field))
                    {
                        object value = row[column.Field];
                        statementRow.Set(column.Field, value == DBNull.Value ? null : value);
                    }
                }

                rows.Add(statementRow);
            }

            return rows;
        }

        /// <summary>
        /// Report columns keep the order of the input columns, and SummaryRows starts empty.
        /// ShowCodeColumn depends only on whether codeCaption is non-blank, not on whether the rows
        /// have codes.
        /// </summary>
        internal static ReportOutputRequest BuildOutputRequest(string reportKey, string title, ReportQuery query, string captionCaption, string codeCaption, IEnumerable<ExportColumn> columns, List<StatementRow> rows, IEnumerable<ReportChip> headerChips, object payload)
        {
            List<ReportColumnDefinition> reportColumns = (columns ?? Enumerable.Empty<ExportColumn>())
                .Select(column => column.ToReportColumnDefinition())
                .ToList();

            return new ReportOutputRequest
            {
                ReportKey = reportKey,
                Title = title,
                Query = query,
                Columns = reportColumns,
                Rows = rows ?? new List<StatementRow>(),
                SummaryRows = new List<StatementRow>(),
                AmountFormat = ComputeAmountFormat(rows, reportColumns),
                HeaderChips = (headerChips ?? Enumerable.Empty<ReportChip>()).ToList(),
                ShowCodeColumn = !string.IsNullOrWhiteSpace(codeCaption),
                CodeCaption = codeCaption ?? string.Empty,
                CaptionCaption = captionCaption ?? Localization2.UiStrings.DefaultCaptionHeader(),
                DefaultTemplate = MelroliaPrintTemplate.Analytical,
                PreferLandscape = true,
                Payload = payload
            };
        }

        /// <summary>
        /// Uses at least 2 decimals, raises that to the largest number of fractional digits found
        /// in any Amount-kind cell, and caps it at 6. Example: cells 12.5 and 3.1416 give 1 and 4
        /// places, so 4 decimals are used.
        /// </summary>
        internal static ReportAmountFormat ComputeAmountFormat(IEnumerable<StatementRow> rows, IEnumerable<ReportColumnDefinition> columns)
        {
            int decimals = 2;
            List<ReportColumnDefinition> amountColumns = (columns ?? Enumerable.Empty<ReportColumnDefinition>())
                .Where(column => column.Kind == ReportColumnKind.Amount)
                .ToList();

            foreach (StatementRow row in rows ?? Enumerable.Empty<StatementRow>())
            {
                foreach (ReportColumnDefinition column in amountColumns)
                {
                    // Cells that ReportAmountFormat.ToDecimal cannot convert come back without a
                    // value and are ignored.
                    decimal? value = ReportAmountFormat.ToDecimal(row[column.Key]);
                    if (value.HasValue)
                    {
                        int places = CountDecimalPlaces(value.Value);
                        if (places > decimals)
                        {
                            decimals = places;
                        }
                    }
                }
            }

            return ReportAmountFormat.FromDecimals(Math.Min(6, decimals), false, false);
        }

        /// <summary>
        /// Counts fractional digits by multiplying by 10 until the value is whole. Example: 3.14
        /// becomes 31.4 and then 314, giving 2. Trailing zeros do not count, because decimal
        /// equality ignores scale: 1.50 becomes 15.0, which equals its truncation, giving 1.
        /// </summary>
        private static int CountDecimalPlaces(decimal value)
        {
            decimal remaining = Math.Abs(value);
            int places = 0;
            // Stops at 6, the cap the caller applies. The magnitude bound keeps repeated
            // multiplication of very large values within decimal's range.
            while (places < 6 && decimal.Truncate(remaining) != remaining && remaining < 100000000000000000000m)
            {
                remaining *= 10m;
                places++;
            }

            return places;
        }

        /// <summary>
        /// Throws InvalidOperationException with a localized message when there is nothing to
        /// print, so callers must handle an empty or null table. It also writes PreferLandscape
        /// into the supplied context.
        /// </summary>
        internal static XtraReport CreateGridReport(StandardGridPrintExportService.ReportContext context, DataTable table, IEnumerable<ExportColumn> columns, ReportPrintSettings settings)
        {
            if (table == null || table.Rows.Count == 0)
            {
                throw new InvalidOperationException(Localization2.UiStrings.NothingToPrintMessage());
            }

            // Null settings means landscape.
            context.PreferLandscape = settings == null || settings.Landscape;
            // The Official template is chosen only when the settings ask for it; otherwise
            // Analytical is used.
            return new StandardGridPrintExportService().CreateReport(
                context,
                table,
                (columns ?? Enumerable.Empty<ExportColumn>()).Select(column => column.ToGridColumnDefinition()).ToList(),
                settings != null && settings.Template == MelroliaPrintTemplate.Official
                    ? StandardGridPrintExportService.ReportTemplate.Official
                    : StandardGridPrintExportService.ReportTemplate.Analytical);
        }

        /// <summary>
        /// Builds a uniformly styled filter text box. The automation name falls back to an empty
        /// string.
        /// </summary>
        internal static TextBox CreateTextBox(string automationName, string toolTip, bool leftToRight)
        {
            TextBox textBox = new TextBox
            {
                Height = 38d,
                FontFamily = ReportGlyphs.UiFont,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1d),
                Padding = new Thickness(8d, 0d, 8d, 0d),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = toolTip
            };

            // Forces left-to-right flow for the input while keeping the text right-aligned,
            // whatever the surrounding flow direction is.
            if (leftToRight)
            {
                textBox.FlowDirection = FlowDirection.LeftToRight;
                textBox.TextAlignment = TextAlignment.Right;
            }

            AutomationProperties.SetName(textBox, automationName ?? string.Empty);
            return textBox;
        }

        /// <summary>
        /// Selects the item whose key matches selectedKey ignoring case, or the first item if none
        /// matches or the key is null. An empty list leaves nothing selected.
        /// </summary>
        internal static ComboBox CreateComboBox(string automationName, IEnumerable<LookupItem> items, string selectedKey)
        {
            ComboBox comboBox = ItemCatalog.Views.ReportControlFactory.CreateComboBox();
            List<LookupItem> itemList = (items ?? Enumerable.Empty<LookupItem>()).ToList();
            comboBox.ItemsSource = itemList;
            comboBox.SelectedItem = itemList.FirstOrDefault(item => string.Equals(item.Key, selectedKey, StringComparison.OrdinalIgnoreCase))
                ?? itemList.FirstOrDefault();
            // Sets the property used for keyboard type-ahead on the lookup items.
            TextSearch.SetTextPath(comboBox, Localization2.UiStrings.LookupItemTextPath());
            AutomationProperties.SetName(comboBox, automationName ?? string.Empty);
            return comboBox;
        }

        /// <summary>
        /// Returns null when nothing is selected or the selection is not a LookupItem.
        /// </summary>
        internal static LookupItem GetSelectedLookupItem(ComboBox comboBox)
        {
            if (comboBox != null)
            {
                return comboBox.SelectedItem as LookupItem;
            }

            return null;
        }

        /// <summary>
        /// Restores a saved choice by key. The current selection is left unchanged when the key is
        /// absent from the state or no item matches. Matching works only when ItemsSource is an
        /// IEnumerable of LookupItem, as CreateComboBox sets it.
        /// </summary>
        internal static void SelectComboChoice(ComboBox comboBox, ReportFilterState state, string key)
        {
            string value;
            if (comboBox == null || state == null || !state.Choices.TryGetValue(key, out value))
            {
                return;
            }

            IEnumerable<LookupItem> items = comboBox.ItemsSource as IEnumerable<LookupItem>;
            LookupItem match = items == null
                ? null
                : items.FirstOrDefault(item => string.Equals(item.Key, value, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                comboBox.SelectedItem = match;
            }
        }

        /// <summary>
        /// A saved null value is ignored, but a saved empty string clears the box.
        /// </summary>
        internal static void ApplyTextChoice(TextBox textBox, ReportFilterState state, string key)
        {
            string value;
            if (textBox == null || state == null || !state.Choices.TryGetValue(key, out value) || value == null)
            {
                return;
            }

            textBox.Text = value;
        }

        /// <summary>
        /// Returns an empty string for a null row, a blank or unknown column, or DBNull. Conversion
        /// uses the invariant culture, so numbers always use '.' as the decimal separator.
        /// </summary>
        internal static string GetStringValue(DataRow row, string column)
        {
            if (row == null || string.IsNullOrWhiteSpace(column) || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        /// <summary>
        /// Returns zero for a null row or a missing column, and also when
        /// ReportAmountFormat.ToDecimal yields no value.
        /// </summary>
        internal static decimal GetDecimalValue(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column))
            {
                return decimal.Zero;
            }

            return ReportAmountFormat.ToDecimal(row[column]).GetValueOrDefault();
        }

        /// <summary>
        /// Rounds half away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
        /// </summary>
        internal static int GetIntValue(DataRow row, string column)
        {
            return (int)Math.Round(GetDecimalValue(row, column), 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Read-only counterpart of the left-to-right text box: left-to-right flow with
        /// right-aligned text, with null shown as an empty string.
        /// </summary>
        internal static TextBlock CreateTextBlock(string text)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                FlowDirection = FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Right
            };
        }
    }
}
