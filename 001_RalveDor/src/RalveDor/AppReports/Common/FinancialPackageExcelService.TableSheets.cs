/*
 * Writes report data into right-to-left ClosedXML worksheets: one sheet per DataTable, an optional
 * run of supplementary text or table blocks below the data, and a signature sheet. WriteTableSheet
 * filters the table's columns, resolving each caption through ResolveColumnCaption, and keeps only
 * columns whose caption holds Arabic-script text. It then writes the title rows, header and
 * values, and hands the first free row to WriteSupplementaryBlocks. UniqueSheetName gives every
 * sheet added here a name that is legal for Excel and not yet in the workbook. The helpers below
 * hold the per-column and per-row tests that these writers share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using ClosedXML.Excel;
using RalveDor.AppReports.Accounts;
using RalveDor.AppClasses.Accounts;

namespace RalveDor.AppReports.Common
{
    public sealed partial class FinancialPackageExcelService
    {
        /// <summary>The table property prefix of a column caption (the one ScheduleDisclosureSurface.cs reads captions under).</summary>
        private static string HeaderPropertyPrefix => Localization2.UiStrings.DOE();
        /// <summary>The directional marks stripped from property captions.</summary>
        private const string LrmMark = "\u200E";
        private const string RlmMark = "\u200F";

        /// <summary>
        /// Returns false without adding a sheet when the table is null or has no rows. Once the
        /// sheet is added, it returns false if no column survives the filters, and the added sheet
        /// stays in the workbook. Otherwise it returns true. Rows come from the table's
        /// DefaultView, so its sort and row filter decide which rows are written and in what order.
        /// </summary>
        private static bool WriteTableSheet(
            XLWorkbook wb, string sheet, string entityTitle, string subtitle, string metadata,
            DataTable table, Dictionary<string, string> captions,
            IList<RalveDor.AppReports.Accounts.DisclosureSupplementaryBlock> blocks = null,
            bool hideDetailColumns = false, bool skipZeroAmountColumns = false, string titleLine = null)
        {
            if (table == null || table.Rows.Count == 0) return false;
            IXLWorksheet ws = wb.Worksheets.Add(UniqueSheetName(wb, sheet));
            ws.RightToLeft = true;
            // DisplayLine and AcceptsCreditBalance replace account_name and credit_total: when the
            // replacing column exists, the base column is dropped, and ResolveColumnCaption lends
            // the base column's caption to the replacement.
            bool hasDisplayLine = table.Columns.Contains("DisplayLine");
            bool hasCreditWillingness = table.Columns.Contains("AcceptsCreditBalance");
            List<DataColumn> columns = new List<DataColumn>();
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool hasCaptionMap = captions != null && captions.Count > 0;
            foreach (DataColumn column in table.Columns)
            {
                if (StructuralColumns.Contains(column.ColumnName)) continue;
                if (hasDisplayLine && column.ColumnName.Equals("account_name", StringComparison.OrdinalIgnoreCase)) continue;
                if (hasCreditWillingness && column.ColumnName.Equals("credit_total", StringComparison.OrdinalIgnoreCase)) continue;
                if (hideDetailColumns && (column.ColumnName.Equals("DetailProgramText", StringComparison.OrdinalIgnoreCase) || column.ColumnName.Equals("DetailMethod", StringComparison.OrdinalIgnoreCase)))
                    continue;
                bool isLabel = LabelColumns.Contains(column.ColumnName);
                // When a caption map is given, it acts as a whitelist for non-label columns. Label
                // columns are kept whether or not they are in the map.
                if (hasCaptionMap && !isLabel && !captions.ContainsKey(column.ColumnName)) continue;
                // The blank test scans table.Rows, not the DefaultView. A column whose only values
                // are in rows filtered out of the view is still kept, and it shows as empty cells.
                if (!isLabel && !HasNonBlankValue(table, column)) continue;
                // skipZeroAmountColumns removes a decimal or floating column when every value is below
                // 0.005 in magnitude. Integer and label columns are never removed by this check.
                if (skipZeroAmountColumns && !isLabel && IsNumericColumn(column) && !IsIntegerColumn(column) && !HasSignificantAmount(table, column)) continue;
                string header = ResolveColumnCaption(column, captions);
                // A caption with no Arabic-script character drops the column. This usually happens
                // when ResolveColumnCaption falls back to the raw column name.
                if (!ContainsArabicText(header)) continue;
                columns.Add(column);
                headers[column.ColumnName] = header;
            }
            if (columns.Count == 0) return false;

            // Row layout example: with no titleLine and no footnote, the entity title, subtitle
            // and metadata fill rows 1 to 3 and the header lands on row 5. With both present, they
            // fill rows 1 to 5 and the header lands on row 7. There is always one blank row before
            // the header.
            int row = 1;
            if (!string.IsNullOrWhiteSpace(titleLine))
            {
                ws.Cell(row, 1).Value = titleLine.Trim();
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontSize = 10.5;
                row++;
            }
            ws.Cell(row, 1).Value = RalveDor.MelroliaI18n.U("t1c2cf141", "شرکت نمونه") + entityTitle;
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 12;
            row++;
            ws.Cell(row, 1).Value = subtitle ?? RalveDor.MelroliaI18n.U("t765fb769", "شرکت نمونه");
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 13;
            row++;
            ws.Cell(row, 1).Value = metadata ?? RalveDor.MelroliaI18n.U("t765fb769", "شرکت نمونه");
            ws.Cell(row, 1).Style.Font.Bold = true;
            row++;

            string note = table.ExtendedProperties.ContainsKey("footnote") ? Convert.ToString(table.ExtendedProperties["footnote"]) : null;
            if (ContainsArabicText(note))
            {
                ws.Cell(row, 1).Value = RalveDor.MelroliaI18n.U("tba08cc80", "توجه") + note.Trim();
                row++;
            }

            int headerRow = row + 1;
            for (int i = 0; i < columns.Count; i++)
            {
                string header = headers[columns[i].ColumnName];
                IXLCell cell = ws.Cell(headerRow, i + 1);
                cell.Value = header;
                cell.Style.Font.Bold = true;
                cell.Style.Border.TopBorder = XLBorderStyleValues.Medium;
                cell.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Alignment.WrapText = true;
            }

            // The format string is built once, outside the loop, and reused for every non-ledger
            // amount cell.
            string numberFormat = BuildAmountNumberFormat();
            DataView visibleRows = table.DefaultView;
            int outputRow = headerRow + 1;
            foreach (DataRowView dataRowView in visibleRows)
            {
                bool total = IsBoldOrTotalRow(dataRowView);
                for (int c = 0; c < columns.Count; c++)
                {
                    DataColumn column = columns[c];
                    IXLCell cell = ws.Cell(outputRow, c + 1);
                    object value = dataRowView[column.ColumnName];
                    // Any column whose name contains "Ledger", in any case, gets two-decimal
                    // rounding and format instead of the base-currency rounding.
                    bool isLedgerNumeric = column.ColumnName.IndexOf("Ledger", StringComparison.OrdinalIgnoreCase) >= 0;
                    // A missing value in a decimal, double or float column is written as 0 with
                    // the amount format. In an integer or non-numeric column it leaves the cell
                    // empty.
                    if (value == null || value == DBNull.Value)
                    {
                        if (IsNumericColumn(column) && !IsIntegerColumn(column))
                        {
                            cell.Value = 0d;
                            cell.Style.NumberFormat.Format = isLedgerNumeric ? "#,##0.00" : numberFormat;
                        }
                    }
                    else if (IsIntegerColumn(column))
                    {
                        cell.Value = Convert.ToDouble(value);
                        cell.Style.NumberFormat.Format = "#,##0";
                    }
                    else if (IsNumericColumn(column))
                    {
                        // Ledger example: 12.345 rounds away from zero to 12.35, and -12.345 to
                        // -12.35. Other amounts go through RoundToBaseCurrency before they are
                        // converted to double for the cell.
                        decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                        decimal rounded = isLedgerNumeric ? Math.Round(number, 2, MidpointRounding.AwayFromZero) : RalveDor.Classes.DaqiqDecimalPrecision.RoundToBaseCurrency(number);
                        cell.Value = Convert.ToDouble(rounded);
                        cell.Style.NumberFormat.Format = isLedgerNumeric ? "#,##0.00" : numberFormat;
                    }
                    else if (value is DateTime)
                    {
                        DateTime date = (DateTime)value;
                        cell.Value = date;
                        // In an Excel date format, mm next to yyyy and dd is read as the month.
                        cell.Style.DateFormat.Format = "yyyy/mm/dd";
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }
                    else if (value is bool)
                    {
                        bool booleanValue = (bool)value;
                        cell.Value = booleanValue ? RalveDor.MelroliaI18n.U("tf3df772a", "بله") : RalveDor.MelroliaI18n.U("te813a793", "خیر");
                    }
                    else
                    {
                        cell.Value = Convert.ToString(value) ?? RalveDor.MelroliaI18n.U("t765fb769", "شرکت نمونه");
                        cell.Style.Alignment.WrapText = false;
                    }
                    if (total)
                    {
                        cell.Style.Font.Bold = true;
                        cell.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                        cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    }
                    else
                    {
                        cell.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                    }
                }
                outputRow++;
            }
            if (columns.Count > 0 && outputRow > headerRow)
            {
                try
                {
                    // Auto-fit measures at most 201 rows, from the header row to headerRow + 200,
                    // so very long tables stay cheap. Freezing through the header row keeps the
                    // titles and header in view while scrolling. Any failure here is swallowed so
                    // that sizing never aborts the export.
                    ws.Columns(1, columns.Count).AdjustToContents(headerRow, Math.Min(outputRow - 1, headerRow + 200));
                    ws.SheetView.FreezeRows(headerRow);
                }
                catch (Exception)
                {
                }
            }

            // Blocks begin just after the last data row. WriteSupplementaryBlocks adds its own
            // blank row before each block.
            WriteSupplementaryBlocks(ws, outputRow, blocks);

            return true;
        }

        /// <summary>
        /// Each block is preceded by one blank row, then an optional bold title. A text block
        /// writes its text as 110-character lines in column 1. A table block writes a header row,
        /// one row per source row and an optional italic footnote. Guide numbers go in column 1,
        /// captions in column 2, and amount columns from column 3 onward.
        /// </summary>
        private static void WriteSupplementaryBlocks(IXLWorksheet ws, int startRow, IList<RalveDor.AppReports.Accounts.DisclosureSupplementaryBlock> blocks)
        {
            // maxColumns tracks the widest table block (2 plus its value columns) for the width
            // pass at the end. Text-only blocks leave it at 0.
            if (ws == null || blocks == null || blocks.Count == 0) return;
            int row = startRow;
            int maxColumns = 0;
            foreach (var block in blocks)
            {
                row += 1;
                if (!string.IsNullOrWhiteSpace(block.Title))
                {
                    ws.Cell(row, 1).Value = block.Title;
                    ws.Cell(row, 1).Style.Font.Bold = true;
                    ws.Cell(row, 1).Style.Font.FontSize = 12;
                    row += 1;
                }
                // A text block with blank Text still takes one row, because WrapLines yields a
                // single empty string for it.
                if (!block.IsTable)
                {
                    foreach (string line in WrapLines(block.Text, 110))
                    {
                        ws.Cell(row, 1).Value = line;
                        ws.Cell(row, 1).Style.Alignment.WrapText = false;
                        row++;
                    }
                    continue;
                }

                ws.Cell(row, 1).Value = block.GuideCaption;
                ws.Cell(row, 2).Value = block.DescriptionCaption;
                for (int c = 0; c < block.Columns.Count; c++) ws.Cell(row, 3 + c).Value = block.Columns[c].Caption;
                for (int c = 1; c <= 2 + block.Columns.Count; c++)
            {
                    IXLCell cell = ws.Cell(row, c);
                    cell.Style.Font.Bold = true;
                    cell.Style.Border.TopBorder = XLBorderStyleValues.Medium;
                    cell.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    cell.Style.Alignment.WrapText = true;
                }
                row++;
                maxColumns = Math.Max(maxColumns, 2 + block.Columns.Count);

                foreach (var source in block.Rows)
                {
                    bool emphasis = source.IsTotal || source.IsBold;
                    ws.Cell(row, 1).Value = source.GuideNo ?? string.Empty;
                    ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(row, 2).Value = RalveDor.AppReports.Accounts.DisclosureSupplementaryBlocks.RowCaption(source);
                    // Indent is twice the level, capped at 15: level 3 gives 6 and level 8 gives
                    // 15.
                    if (source.Level > 0) ws.Cell(row, 2).Style.Alignment.Indent = Math.Min(15, source.Level * 2);
                    for (int c = 0; c < block.Columns.Count; c++)
                    {
                        IXLCell target = ws.Cell(row, 3 + c);
                        // An unavailable row puts the same fixed text in every value column and
                        // ignores its amounts.
                        if (source.IsUnavailable)
                        {
                            target.Value = RalveDor.MelroliaI18n.U("tbf5de8a3", "در سال مورد گزارش قابل محاسبه نیست");
                            target.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        }
                        else if (source.Amounts[c].HasValue)
                        {
                            target.Value = Convert.ToDouble(RalveDor.Classes.DaqiqDecimalPrecision.RoundToBaseCurrency(source.Amounts[c].Value));
                            target.Style.NumberFormat.Format = BuildAmountNumberFormat();
                        }
                    }
                    for (int c = 1; c <= 2 + block.Columns.Count; c++)
                    {
                        IXLCell cell = ws.Cell(row, c);
                        if (emphasis) cell.Style.Font.Bold = true;
                        if (source.IsTotal)
                        {
                            cell.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                            cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                        }
                        else cell.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                    }
                    row++;
                }
                if (!string.IsNullOrWhiteSpace(block.FootNote))
                {
                    foreach (string line in WrapLines(block.FootNote, 110))
                    {
                        ws.Cell(row, 1).Value = line;
                        ws.Cell(row, 1).Style.Font.Italic = true;
                        row++;
                    }
                }
            }
            // Widths only ever grow. Example: blocks with 2 and 4 value columns give maxColumns 6,
            // so columns 3 to 6 get a width of at least 17, and column 2 gets at least 34 once any
            // table block was written.
            for (int c = 3; c <= maxColumns; c++)
                if (ws.Column(c).Width < 17) ws.Column(c).Width = 17;
            if (maxColumns > 0 && ws.Column(2).Width < 34) ws.Column(2).Width = 34;
        }
        /// <summary>
        /// Splits the text into paragraphs on any line-break style, dropping empty lines, then cuts
        /// each paragraph into pieces of at most width characters, breaking at the last space where
        /// it can. Null or whitespace text yields one empty string.
        /// </summary>
        private static IEnumerable<string> WrapLines(string text, int width)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield return string.Empty;
                yield break;
            }
            foreach (string paragraph in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The final piece of a paragraph, the one that reaches its end, is yielded as-is
                // without trimming.
                for (int offset = 0; offset < paragraph.Length;)
                {
                    int length = Math.Min(width, paragraph.Length - offset);
                    if (length < width || offset + length >= paragraph.Length)
                    {
                        yield return paragraph.Substring(offset, length);
                        offset += length;
                        continue;
                    }
                    // The search runs backward from the piece's last character over width
                    // characters. Example with width 110 and a 250-character paragraph: a space at
                    // index 100 gives the piece 0–99, and offset moves past the spaces to 101. The
                    // next search then runs from 210 down to 101.
                    int breakAt = paragraph.LastIndexOf(' ', offset + length - 1, length);
                    // If there is no space after the current offset, the piece is cut hard at
                    // width characters.
                    if (breakAt <= offset) breakAt = offset + length;
                    yield return paragraph.Substring(offset, breakAt - offset).Trim();
                    offset = breakAt;
                    while (offset < paragraph.Length && paragraph[offset] == ' ') offset++;
                }
            }
        }

        /// <summary>
        /// The tab name is always the fixed localized signature name, with a suffix from
        /// UniqueSheetName when needed. The sheet argument is only inserted into the text of row 2.
        /// includeGoingConcernLine picks the row 1 heading and is also passed to both closing lines
        /// from FiscalYearStatementService.
        /// </summary>
        private static void WriteSignatureSheet(XLWorkbook wb, string sheet, DateTime reportDate,
            FiscalYearStatementRecord scope, FinancialPackageTemplateSettings packageSettings = null, bool includeGoingConcernLine = true)
        {
            IXLWorksheet ws = wb.Worksheets.Add(UniqueSheetName(wb, RalveDor.MelroliaI18n.U("t535077a9", "امضاها")));
            ws.RightToLeft = true;
            ws.Cell(1, 1).Value = includeGoingConcernLine ? RalveDor.MelroliaI18n.U("t83455ef6", "صورت تایید دفاتر، قراردادها و یادداشت‌های توضیحی") : RalveDor.MelroliaI18n.U("t785a2d76", "توضیحات مالیاتی - استاندارد 31");
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 13;
            ws.Cell(2, 1).Value = RalveDor.MelroliaI18n.U("t3bb708e5", " در  8 ماده و سه فصل به تاریخ ") + reportDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + RalveDor.MelroliaI18n.U("t15b49e8a", " تایید و به واحد حسابداری شرکت") + sheet + RalveDor.MelroliaI18n.U("t6efe80c1", " ارسال شد ");
            ws.Cell(2, 1).Style.Font.Bold = true;
            int row = 3;
            // A non-blank SignatureIntro from the settings replaces the default intro, trimmed.
            // Row 4 is then left blank before the signature grid.
            string intro = packageSettings != null && !string.IsNullOrWhiteSpace(packageSettings.SignatureIntro)
                ? packageSettings.SignatureIntro.Trim() : RalveDor.MelroliaI18n.U("tfb95f33e", "صورت منتهی به");
            ws.Cell(row, 1).Value = intro;
            row += 2;

            List<FinancialPackageSignatureSlot> slots = new List<FinancialPackageSignatureSlot>();
            // Configured slots are kept only if they are non-null, visible and have a non-blank
            // role, and they are ordered by SortOrder. List.Sort is not stable, so slots with
            // equal SortOrder may swap places.
            if (packageSettings != null && packageSettings.Signatures != null && packageSettings.Signatures.Count > 0)
            {
                foreach (var s in packageSettings.Signatures)
                {
                    if (s == null || !s.Visible || string.IsNullOrWhiteSpace(s.Role)) continue;
                    slots.Add(s);
                }
                slots.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
            }
            // If no configured slot survives, including when settings are null, five default roles
            // are used with SortOrder 1 to 5 and every field shown.
            if (slots.Count == 0)
            {
                string[] defaultRoles = new[] { RalveDor.MelroliaI18n.U("tfa5792b4", "گزارشگر"), RalveDor.MelroliaI18n.U("t80922a29", "حسابرس"), RalveDor.MelroliaI18n.U("te951475d", "سرپرست حسابرسی"), RalveDor.MelroliaI18n.U("t364939c0", "مدیر حسابرسی"), RalveDor.MelroliaI18n.U("tbcc92c9c", "مدیر") };
                for (int d = 0; d < defaultRoles.Length; d++)
                    slots.Add(new FinancialPackageSignatureSlot { Visible = true, SortOrder = d + 1, Role = defaultRoles[d], ShowName = true, ShowSignature = true, ShowDate = true });
            }

            string[] headerNames = new[] { RalveDor.MelroliaI18n.U("td98bb67e", "نام"), RalveDor.MelroliaI18n.U("t0c2c77ec", "امضا"), RalveDor.MelroliaI18n.U("td77d2bb4", "تاریخ") };
            ws.Cell(row, 1).Value = RalveDor.MelroliaI18n.U("tbe894a79", "سمت");
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            for (int i = 0; i < headerNames.Length; i++)
            {
                ws.Cell(row, i + 2).Value = headerNames[i];
                ws.Cell(row, i + 2).Style.Font.Bold = true;
                ws.Cell(row, i + 2).Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            }
            row++;

            // Each slot writes its role, name, signature and date in columns 1 to 4. A field
            // switched off shows the placeholder string, and a missing name or date falls back to
            // the default text.
            foreach (var slot in slots)
            {
                ws.Cell(row, 1).Value = (slot.Role ?? RalveDor.MelroliaI18n.U("t765fb769", "شرکت نمونه")).Trim();
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 2).Value = slot.ShowName ? (slot.Name ?? RalveDor.MelroliaI18n.U("t765fb769", "شرکت نمونه")).Trim() : RalveDor.MelroliaI18n.U("tc70f0412", "—");
                ws.Cell(row, 3).Value = slot.ShowSignature ? RalveDor.MelroliaI18n.U("t765fb769", "شرکت نمونه") : RalveDor.MelroliaI18n.U("tc70f0412", "—");
                ws.Cell(row, 4).Value = slot.ShowDate ? (slot.DateText ?? RalveDor.MelroliaI18n.U("t765fb769", "شرکت نمونه")).Trim() : RalveDor.MelroliaI18n.U("tc70f0412", "—");
                for (int c = 1; c <= 4; c++) ws.Cell(row, c).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                row++;
            }
            row++;

            // The seal line is written when there are no settings or when they ask for it, and it
            // is followed by one blank row.
            if (packageSettings == null || packageSettings.SignatureShowSealPlace)
            {
                ws.Cell(row, 1).Value = RalveDor.MelroliaI18n.U("t90bbfd02", "محل درج مهر و امضا شرکت");
                row += 2;
            }
            ws.Cell(row, 1).Value = FiscalYearStatementService.AuthorisationLine(scope, includeGoingConcernLine);
            ws.Cell(row, 1).Style.Font.Bold = true;
            row++;
            ws.Cell(row, 1).Value = FiscalYearStatementService.GoingConcernLine(scope, false, includeGoingConcernLine);
            ws.Column(1).Width = 24;
            ws.Columns(2, 4).Width = 26;
        }
        /// <summary>
        /// Picks the caption in priority order: a table extended property stored under
        /// HeaderPropertyPrefix plus the column name, if it has Arabic-script text, with the
        /// directional marks replaced and the result trimmed; then a non-blank entry in captions;
        /// then the caption of the base column that DisplayLine or AcceptsCreditBalance replaces;
        /// then DataColumn.Caption if it differs from the name; then a date label; then
        /// CommonCaptions; and last the raw column name.
        /// </summary>
        private static string ResolveColumnCaption(DataColumn column, Dictionary<string, string> captions)
        {
            string propertyCaption = column.Table != null && column.Table.ExtendedProperties.ContainsKey(HeaderPropertyPrefix + column.ColumnName)
                ? Convert.ToString(column.Table.ExtendedProperties[HeaderPropertyPrefix + column.ColumnName]) : null;
            if (ContainsArabicText(propertyCaption)) return propertyCaption.Replace(RlmMark, RalveDor.MelroliaI18n.U("t8e14698d", " ")).Replace(LrmMark, RalveDor.MelroliaI18n.U("t8e14698d", " ")).Trim();
            string supplied;
            if (captions != null && captions.TryGetValue(column.ColumnName, out supplied) && !string.IsNullOrWhiteSpace(supplied)) return supplied;
            if (captions != null)
            {
                string baseColumn = column.ColumnName.Equals("AcceptsCreditBalance", StringComparison.OrdinalIgnoreCase)
                    ? "credit_total"
                    : column.ColumnName.Equals("DisplayLine", StringComparison.OrdinalIgnoreCase) ? "account_name" : null;
                string estatementCaption;
                if (baseColumn != null && captions.TryGetValue(baseColumn, out estatementCaption) && !string.IsNullOrWhiteSpace(estatementCaption))
                    return estatementCaption;
            }
            // DataColumn.Caption defaults to the column name, so the comparison only accepts a
            // caption that was set explicitly.
            if (!string.IsNullOrWhiteSpace(column.Caption) && !column.Caption.Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)) return column.Caption;
            string date = ResolveDateColumnLabel(column);
            if (date != null) return date;
            string common;
            if (CommonCaptions.TryGetValue(column.ColumnName, out common)) return common;
            return column.ColumnName;
        }

        /// <summary>
        /// Builds an amount label from a date held in the table's extended properties. The three
        /// construction columns read their start or end date, and the changes column reads the end
        /// date. The amount and AmountBC columns read DateEnd and DateEndBC. It returns null when
        /// the column does not match, the property is missing or it is not a DateTime.
        /// </summary>
        private static string ResolveDateColumnLabel(DataColumn column)
        {
            if (column == null || column.Table == null) return null;
            object value;
            if (column.ColumnName.Equals("UndConstructionStart", StringComparison.OrdinalIgnoreCase) && column.Table.ExtendedProperties.ContainsKey("DateStartUndConstruction"))
            {
                value = column.Table.ExtendedProperties["DateStartUndConstruction"];
                if (value is DateTime) { DateTime date = (DateTime)value; return "مبلغ در شروع دوره (" + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(date.Date); }
            }
            if (column.ColumnName.Equals("UndConstructionEnd", StringComparison.OrdinalIgnoreCase) && column.Table.ExtendedProperties.ContainsKey("DateEndUndConstruction"))
            {
                value = column.Table.ExtendedProperties["DateEndUndConstruction"];
                if (value is DateTime) { DateTime date = (DateTime)value; return "مبلغ در پایان دوره (" + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(date.Date); }
            }
            if (column.ColumnName.Equals("UndConstructionChanges", StringComparison.OrdinalIgnoreCase) && column.Table.ExtendedProperties.ContainsKey("DateEndUndConstruction"))
            {
                value = column.Table.ExtendedProperties["DateEndUndConstruction"];
                if (value is DateTime) { DateTime date = (DateTime)value; return "تغییرات طی دوره (" + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(date.Date); }
            }
            string key = column.ColumnName.Equals("amount", StringComparison.OrdinalIgnoreCase) ? "DateEnd"
                : (column.ColumnName.Equals("AmountBC", StringComparison.OrdinalIgnoreCase) ? "DateEndBC" : null);
            if (key == null || !column.Table.ExtendedProperties.ContainsKey(key) || !(column.Table.ExtendedProperties[key] is DateTime)) return null;
            return "مبلغ در تاریخ (" + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(((DateTime)column.Table.ExtendedProperties[key]).Date);
        }
        /// <summary>
        /// Looks for a character in the Arabic block (U+0600–U+06FF) or the Arabic Supplement block
        /// (U+0750–U+077F). Null, empty and whitespace strings return false.
        /// </summary>
        private static bool ContainsArabicText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            foreach (char ch in value)
                if ((ch >= '\u0600' && ch <= '\u06FF') || (ch >= '\u0750' && ch <= '\u077F')) return true;
            return false;
        }

        private static bool IsNumericColumn(DataColumn column)
        {
            return column.DataType == typeof(decimal) || column.DataType == typeof(double)
                || column.DataType == typeof(float) || column.DataType == typeof(int) || column.DataType == typeof(long);
        }
        private static bool IsIntegerColumn(DataColumn column)
        {
            return column.DataType == typeof(int) || column.DataType == typeof(long);
        }
        /// <summary>
        /// Significant means a magnitude strictly above 0.005: 0.004 and 0.005 do not count, 0.006
        /// does. Values that fail to convert to decimal are ignored, and deleted rows are skipped
        /// because their current values cannot be read.
        /// </summary>
        private static bool HasSignificantAmount(DataTable table, DataColumn column)
        {
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                object value = row[column];
                if (value == null || value == DBNull.Value) continue;
                try { if (Math.Abs(Convert.ToDecimal(value, CultureInfo.InvariantCulture)) > 0.005m) return true; } catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Any non-null value that is not a string counts as present, so a numeric 0 keeps a
        /// column. A string counts only if it has non-whitespace text.
        /// </summary>
        private static bool HasNonBlankValue(DataTable table, DataColumn column)
        {
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                object value = row[column];
                if (value == null || value == DBNull.Value) continue;
                string text = value as string;
                if (text == null || !string.IsNullOrWhiteSpace(text)) return true;
            }
            return false;
        }

        /// <summary>
        /// A row is emphasized when GetBoolColumn reports is_total or is_bold, when op_code equals
        /// TOTAL in any case, or when LevelType equals one of the two listed values in any case.
        /// </summary>
        private static bool IsBoldOrTotalRow(DataRowView row)
        {
            var context = new RowFilterContext { table = row.DataView.Table, RowView = row };
            if (GetBoolColumn("is_total", ref context)
                || GetBoolColumn("is_bold", ref context)) return true;
            if (string.Equals(GetStringColumn("op_code", ref context), "TOTAL", StringComparison.OrdinalIgnoreCase)) return true;
            string levelType = GetStringColumn("LevelType", ref context);
            return string.Equals(levelType, "cffs_jam_daraei_va_vajh_naghd_payan_dore", StringComparison.OrdinalIgnoreCase)
                || string.Equals(levelType, "estatement_jam_kol", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the input table itself unless it has both account_name and LevelType. Otherwise
        /// it works on a copy, so the caller's table is left unchanged.
        /// </summary>
        private static DataTable AddDisplayLineColumn(DataTable body)
        {
            if (body == null || !body.Columns.Contains("account_name") || !body.Columns.Contains("LevelType")) return body;
            DataTable copy = body.Copy();
            if (!copy.Columns.Contains("DisplayLine")) copy.Columns.Add("DisplayLine", typeof(string));
            // ReadOnly is cleared because a DisplayLine column already in the table may be
            // read-only.
            DataColumn display = copy.Columns["DisplayLine"]; display.ReadOnly = false;
            bool hasIndent = copy.Columns.Contains("indent_level");
            foreach (DataRow row in copy.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                // A null indent_level, or a table without that column, builds the line with indent
                // 0.
                int indent = hasIndent && row["indent_level"] != DBNull.Value ? Convert.ToInt32(row["indent_level"]) : 0;
                row[display] = AppReports.Builders.BalanceSheetStatementReportBuilder.BuildDisplayLine(Convert.ToString(row["LevelType"]), Convert.ToString(row["account_name"]), indent, ' ', 0);
            }
            // The copy gets a fresh DefaultView, so the source sort is restored here. The source
            // view's row filter is not carried over.
            copy.DefaultView.Sort = body.DefaultView.Sort;
            return copy;
        }

        /// <summary>
        /// Characters that Excel forbids in sheet names become spaces. The name is cut to 28
        /// characters so that a short suffix still fits within Excel's 31-character limit. Example:
        /// if "X" and "X" plus the separator and 2 both exist, the result is "X" plus the separator
        /// and 3.
        /// </summary>
        private static string UniqueSheetName(XLWorkbook wb, string preferred)
        {
            string name = (preferred ?? RalveDor.MelroliaI18n.U("ta88f0f28", "گزارش")).Trim();
            foreach (char bad in new[] { '\\', '/', '?', '*', '[', ']', ':' }) name = name.Replace(bad, ' ');
            if (name.Length > 28) name = name.Substring(0, 28);
            string candidate = name; int suffix = 2;
            while (wb.Worksheets.Contains(candidate)) candidate = name + RalveDor.MelroliaI18n.U("t8e14698d", " ") + suffix++;
            return candidate;
        }
        /// <summary>
        /// Records the exception under the Printing category with Error severity. The scope and
        /// detail strings are passed through unchanged.
        /// </summary>
        private static void LogPrintingError(Exception ex, string scope, string detail)
        {
            RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Printing, scope, null, RalveDor.MelroliaI18n.U("tcf0d9360", "گزارش‌گیری و چاپ"), detail, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
        }

    }
}
