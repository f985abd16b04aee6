/*
 * Lays out fixed-shape sections of the financial-package workbook with ClosedXML: amount sections
 * with per-line and grand-total formulas, comparative two-column sections, a percentage-share
 * section, label/value pair sheets, and disclosure tables whose columns come from a
 * DisclosureDefinition and whose rows are chosen by a disclosure code. The write position moves in
 * one of two ways: through a `ref int row`, or through writer or cursor values passed by ref,
 * whose `RowNumber` each helper bumps after writing. The order of calls therefore fixes the
 * vertical layout. Shared colour fields and shared cell-styling helpers keep every section's bands
 * and number formats consistent. A few small helpers read typed values from row views and extended
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Accounts;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// Exports the computed financial-package data to an .xlsx workbook.
    /// </summary>
    public sealed partial class FinancialPackageExcelService
    {
        /// <summary>
        /// Case-insensitive set of column names, so lookups ignore letter case. The initializer
        /// uses HashSet.Add, which only returns false on a repeated name, so duplicates collapse to
        /// one entry instead of throwing.
        /// </summary>
        private static readonly HashSet<string> StructuralColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.bxt(),
            UiStrings.Dfi(),
            UiStrings.DFk(),
            UiStrings.DGN(),
            UiStrings.DGn(),
            UiStrings.Dfh(),
            UiStrings.DSD(),
            UiStrings.DSd(),
            UiStrings.DSE(),
            UiStrings.DSe(),
            UiStrings.Dep(),
            UiStrings.bbt(),
            UiStrings.DSF(),
            UiStrings.Deh(),
            UiStrings.DSf(),
            UiStrings.DSG(),
            UiStrings.DSg(),
            UiStrings.ey(),
            UiStrings.Bze(),
            UiStrings.adj(),
            UiStrings.gC(),
            UiStrings.Def()
        };

        /// <summary>
        /// Maps column names to display captions, ignoring case; several names share one caption.
        /// The indexer-style initializer means a repeated key, including one differing only in
        /// case, silently keeps the last value rather than throwing during type initialization.
        /// </summary>
        private static readonly Dictionary<string, string> CommonCaptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [UiStrings.DGF()] = UiStrings.DAs(),
            [UiStrings.z()] = UiStrings.DAs(),
            [UiStrings.bpU()] = UiStrings.wd(),
            [UiStrings.DfI()] = UiStrings.wd(),
            [UiStrings.awV()] = UiStrings.wd(),
            [UiStrings.DOB()] = UiStrings.wd(),
            [UiStrings.aa()] = UiStrings.aB(),
            [UiStrings.bpV()] = UiStrings.DHk(),
            [UiStrings.DGm()] = UiStrings.DHc(),
            [UiStrings.CtT()] = UiStrings.DHk(),
            [UiStrings.Dft()] = UiStrings.DHc(),
            [UiStrings.DfU()] = UiStrings.DSH(),
            [UiStrings.DGk()] = UiStrings.cLY(),
            [UiStrings.DGL()] = UiStrings.DeF(),
            [UiStrings.HA()] = UiStrings.Ha(),
            [UiStrings.DGJ()] = UiStrings.DSh(),
            [UiStrings.avg()] = UiStrings.Daa(),
            [UiStrings.DgP()] = UiStrings.DgB(),
            [UiStrings.Dgp()] = UiStrings.DgC(),
            [UiStrings.DgQ()] = UiStrings.DgD(),
            [UiStrings.Dgq()] = UiStrings.DgE(),
            [UiStrings.DgR()] = UiStrings.DgF(),
            [UiStrings.Dgr()] = UiStrings.DgG(),
            [UiStrings.DgS()] = UiStrings.DgH(),
            [UiStrings.Dgs()] = UiStrings.DgI(),
            [UiStrings.DFN()] = UiStrings.DGz()
        };

        /// <summary>
        /// Caption table of the same shape as the common one, with its own set of keys. A key
        /// present in both tables can map to a different caption here.
        /// </summary>
        private static readonly Dictionary<string, string> LedgerCaptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [UiStrings.z()] = UiStrings.DAs(),
            [UiStrings.aa()] = UiStrings.aB(),
            [UiStrings.DAt()] = UiStrings.DSI(),
            [UiStrings.Wy()] = UiStrings.wf(),
            [UiStrings.WY()] = UiStrings.we(),
            [UiStrings.bFt()] = UiStrings.DFd(),
            [UiStrings.Wx()] = UiStrings.wd(),
            [UiStrings.avg()] = UiStrings.DFE(),
            [UiStrings.WX()] = UiStrings.bfd(),
            [UiStrings.Ww()] = UiStrings.bfe(),
            [UiStrings.WW()] = UiStrings.aE(),
            [UiStrings.DFj()] = UiStrings.DSi()
        };

        /// <summary>
        /// Another case-insensitive name-to-caption table. Like the others, it overwrites on
        /// repeated keys instead of failing.
        /// </summary>
        private static readonly Dictionary<string, string> JournalCaptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [UiStrings.CNo()] = UiStrings.wf(),
            [UiStrings.WY()] = UiStrings.we(),
            [UiStrings.aEB()] = UiStrings.DSJ(),
            [UiStrings.DFv()] = UiStrings.DSj(),
            [UiStrings.cvm()] = UiStrings.DSK(),
            [UiStrings.btw()] = UiStrings.Bgn(),
            [UiStrings.tr()] = UiStrings.aXN(),
            [UiStrings.bBH()] = UiStrings.DSk(),
            [UiStrings.z()] = UiStrings.DAs(),
            [UiStrings.aa()] = UiStrings.aB(),
            [UiStrings.Wx()] = UiStrings.DSL(),
            [UiStrings.WX()] = UiStrings.bfd(),
            [UiStrings.Ww()] = UiStrings.bfe(),
            [UiStrings.DAY()] = UiStrings.DSl()
        };

        /// <summary>
        /// Case-insensitive set of column names. Every entry is also a key in the common caption
        /// table.
        /// </summary>
        private static readonly HashSet<string> LabelColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.DfI(),
            UiStrings.DOB(),
            UiStrings.bpU(),
            UiStrings.awV()
        };
        /// <summary>
        /// Dark blue (30, 58, 138), used here as the font colour of section titles rather than as a
        /// fill.
        /// </summary>
        private static readonly ClosedXML.Excel.XLColor HeaderBandBg = ClosedXML.Excel.XLColor.FromArgb(30, 58, 138);

        /// <summary>
        /// Light fill for section header rows written by WriteSectionHeader, which applies it
        /// across four columns without the grand styling.
        /// </summary>
        private static readonly ClosedXML.Excel.XLColor SectionBandBg = ClosedXML.Excel.XLColor.FromArgb(219, 234, 254);

        /// <summary>
        /// Fill for per-line formula cells such as line totals, so computed cells stand apart from
        /// input cells styled by ApplyAmountCellStyle.
        /// </summary>
        private static readonly ClosedXML.Excel.XLColor TotalBandBg = ClosedXML.Excel.XLColor.FromArgb(241, 245, 249);

        /// <summary>
        /// Fill for grand-total rows, always passed to ApplyRowBand and WriteFormulaCell together
        /// with the grand flag set to true.
        /// </summary>
        private static readonly ClosedXML.Excel.XLColor GrandBandBg = ClosedXML.Excel.XLColor.FromArgb(226, 232, 240);

        /// <summary>
        /// Fill used for one computed column in a single disclosure code's table.
        /// </summary>
        private static readonly ClosedXML.Excel.XLColor NetBandBg = ClosedXML.Excel.XLColor.FromArgb(236, 253, 245);

        /// <summary>
        /// Writes a titled block with a header row, five coded input lines and a grand-total row.
        /// It advances the caller's row to the line just below the grand row. Example: starting at
        /// row 10 puts the title on 10 and the header on 11. The lines take 12–16 and the grand row
        /// lands on 17, leaving the caller at 18.
        /// </summary>
        private static void WriteAmountSection(IXLWorksheet worksheet, ref int row, string title)
        {
            worksheet.Cell(row, 1).Value = UiStrings.DRJ() + title + UiStrings.EU();
            worksheet.Cell(row, 1).Style.Font.Bold = true;
            worksheet.Cell(row, 1).Style.Font.FontColor = HeaderBandBg;
            row++;
            // Seven headers, matching the seven columns the block fills: code, description, four
            // input columns (3–6) and a computed column 7.
            string[] headers = new string[] { UiStrings.DAs(), UiStrings.DRj(), UiStrings.DRK(), UiStrings.DRk(), UiStrings.DRL(), UiStrings.DRl(), UiStrings.DRM() };
            WriteHeaderRow(worksheet, row++, headers);
            (string Code, string Description)[] lines = new (string, string)[]
            {
                (UiStrings.DRm(), UiStrings.DRN()),
                (UiStrings.DRn(), UiStrings.DRO()),
                (UiStrings.DRo(), UiStrings.DRP()),
                (UiStrings.DRp(), UiStrings.DRQ()),
                (UiStrings.DRq(), UiStrings.DRR())
            };
            // Recorded before the loop so the grand-total formulas can span exactly the detail
            // lines.
            int firstRow = row;
            // Row numbers go into formula text with the invariant culture, so digits never pick up
            // culture-specific formatting.
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (var line in lines)
            {
                worksheet.Cell(row, 1).Value = line.Code;
                worksheet.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, 2).Value = line.Description;
                for (int column = 3; column <= 6; column++)
                {
                    // Columns 3–6 only receive amount styling with no value, leaving them as
                    // inputs for the user to fill in.
                    ApplyAmountCellStyle(worksheet.Cell(row, column));
                }
                string rowText = row.ToString(inv);
                // Builds column 7's formula from fixed pieces with this row's number inserted four
                // times, so each line's formula depends only on its own row.
                WriteFormulaCell(worksheet.Cell(row, 7), UiStrings.DBz() + rowText + UiStrings.DQq() + rowText + UiStrings.DPn() + rowText + UiStrings.DPL() + rowText, TotalBandBg, false);
                row++;
            }
            // The last detail row; with five lines this is always firstRow + 4.
            int lastRow = row - 1;
            worksheet.Cell(row, 2).Value = UiStrings.DRr();
            // Bands all seven columns of the grand row before the formulas are written, so the
            // formula cells get the same fill.
            ApplyRowBand(worksheet, row, 7, GrandBandBg, true, true);
            for (int column = 3; column <= 7; column++)
            {
                string letter = GetColumnLetter(column);
                // The format receives the column letter with firstRow and lastRow, so each of
                // columns 3–7 totals over only the five detail lines. The computed column 7 is
                // included as well.
                WriteFormulaCell(worksheet.Cell(row, column), string.Format(UiStrings.DPP(), letter, firstRow, letter, lastRow), GrandBandBg, true);
            }
            // Widens columns 5–7 only; other column widths are left as the sheet already has them.
            worksheet.Columns(5, 7).Width = 20d;
            row++;
        }

        /// <summary>
        /// Writes a two-period block under a fixed title, with the caller's captions as the current
        /// and prior headers of columns 3 and 4. Four coded lines follow with amount-styled empty
        /// inputs. No total row is written, and the caller's row ends just after the last line.
        /// </summary>
        private static void WritePairSection(IXLWorksheet worksheet, ref int row, string currentCaption, string priorCaption)
        {
            worksheet.Cell(row, 1).Value = UiStrings.DRS();
            worksheet.Cell(row, 1).Style.Font.Bold = true;
            worksheet.Cell(row, 1).Style.Font.FontColor = HeaderBandBg;
            row++;
            string[] headers = new string[] { UiStrings.DAs(), UiStrings.wd(), currentCaption, priorCaption };
            WriteHeaderRow(worksheet, row++, headers);
            (string Code, string Description)[] lines = new (string, string)[]
            {
                (UiStrings.Doy(), UiStrings.DRs()),
                (UiStrings.Dqr(), UiStrings.DRT()),
                (UiStrings.DRt(), UiStrings.DRU()),
                (UiStrings.EmptyValueText(), UiStrings.DRu())
            };
            foreach (var line in lines)
            {
                worksheet.Cell(row, 1).Value = line.Code;
                worksheet.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, 2).Value = line.Description;
                ApplyAmountCellStyle(worksheet.Cell(row, 3));
                ApplyAmountCellStyle(worksheet.Cell(row, 4));
                row++;
            }
        }

        /// <summary>
        /// Writes a header, seven numbered input lines and a total row on a sheet. Each line's
        /// column 4 is a percentage formula tied to the total row. Unlike the ref-based writers,
        /// the row is taken by value, so the caller's position does not move.
        /// </summary>
        private static void WriteFormulaSection(IXLWorksheet worksheet, int row, string title, bool primary)
        {
            string caption = primary ? UiStrings.DRv() : UiStrings.DRV();
            // The second header varies with `primary`, and the caller's title is wrapped between
            // two fixed strings in the third header.
            string[] headers = new string[] { UiStrings.LN(), caption, UiStrings.DHC() + title + UiStrings.EU(), UiStrings.DRW() };
            int headerRow = row;
            WriteHeaderRow(worksheet, headerRow, headers);
            row++;
            string[] items = new string[] { UiStrings.DRw(), UiStrings.DRX(), UiStrings.DRx(), UiStrings.DRY(), UiStrings.DRy(), UiStrings.DRZ(), UiStrings.DRz() };
            int firstRow = row;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Computed before the loop because each line's formula must reference the total row
            // before that row exists. With a header on row 3, the items take 4–10 and totalRow is
            // 11. That is exactly where the loop leaves `row`.
            int totalRow = firstRow + items.Length;
            for (int index = 0; index < items.Length; index++)
            {
                // The line number is written as text, not as a number, and centred.
                worksheet.Cell(row, 1).Value = (index + 1).ToString(inv);
                worksheet.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, 2).Value = items[index];
                ApplyAmountCellStyle(worksheet.Cell(row, 3));
                // Column 4 combines the total row and the current row in one formula, so the
                // shares update when column 3 inputs change.
                worksheet.Cell(row, 4).FormulaA1 = UiStrings.DrA() + totalRow.ToString(inv) + UiStrings.Dra() + row.ToString(inv) + UiStrings.DrB() + totalRow.ToString(inv) + UiStrings.EU();
                // Uses the same format string as other percentage cells, including disclosure
                // columns typed as Percentage.
                worksheet.Cell(row, 4).Style.NumberFormat.Format = UiStrings.Drb();
                worksheet.Cell(row, 4).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                row++;
            }
            worksheet.Cell(row, 2).Value = UiStrings.DrC();
            ApplyRowBand(worksheet, row, 4, GrandBandBg, true, true);
            // The total's column 3 formula spans firstRow to row − 1, which covers all seven input
            // lines.
            WriteFormulaCell(worksheet.Cell(row, 3), string.Format(UiStrings.Drc(), firstRow, row - 1), GrandBandBg, true);
            // The total row's column 4 also gets a formula over the same line range, not a
            // constant.
            worksheet.Cell(row, 4).FormulaA1 = string.Format(UiStrings.DrD(), firstRow, row - 1);
            worksheet.Cell(row, 4).Style.NumberFormat.Format = UiStrings.Drb();
            worksheet.Cell(row, 4).Style.Font.Bold = true;
            worksheet.Column(1).Width = 12d;
            worksheet.Column(2).Width = 48d;
            worksheet.Column(3).Width = 22d;
            worksheet.Column(4).Width = 18d;
            // Freezes the sheet down to and including the header row, so the header stays visible
            // while scrolling.
            worksheet.SheetView.FreezeRows(headerRow);
        }

        /// <summary>
        /// Writes a two-column sheet of six fixed label/value pairs below a header. The first three
        /// values are the empty-value text, left for the user to fill. The row is taken by value,
        /// and each pair row is set to 24 points tall.
        /// </summary>
        private static void WriteRowPairs(IXLWorksheet worksheet, int row)
        {
            string[] headers = new string[] { UiStrings.Drd(), UiStrings.DrE() };
            int headerRow = row;
            WriteHeaderRow(worksheet, headerRow, headers);
            row++;
            (string Label, string Value)[] pairs = new (string, string)[]
            {
                (UiStrings.Dre(), UiStrings.EmptyValueText()),
                (UiStrings.DrF(), UiStrings.EmptyValueText()),
                (UiStrings.Drf(), UiStrings.EmptyValueText()),
                (UiStrings.DrG(), UiStrings.Drg()),
                (UiStrings.DrH(), UiStrings.Drh()),
                (UiStrings.DrI(), UiStrings.Dri())
            };
            foreach (var pair in pairs)
            {
                worksheet.Cell(row, 1).Value = pair.Label;
                worksheet.Cell(row, 1).Style.Font.Bold = true;
                worksheet.Cell(row, 2).Value = pair.Value;
                worksheet.Cell(row, 1).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                worksheet.Cell(row, 2).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                worksheet.Row(row).Height = 24d;
                row++;
            }
            worksheet.Column(1).Width = 46d;
            worksheet.Column(2).Width = 66d;
            worksheet.SheetView.FreezeRows(headerRow);
        }

        /// <summary>
        /// Builds one disclosure table from the definition's columns and the lines chosen for
        /// `code`. It writes a header, one row per line with input or formula cells, an optional
        /// grand-total row and column widths. A definition with no qualifying data columns writes
        /// nothing at all, not even a header.
        /// </summary>
        private static void WriteDisclosureTable(IXLWorksheet worksheet, int row, DisclosureDefinition definition, string code, int currentYear)
        {
            // The formatter carries the code, year and culture so that its caption method can be
            // passed straight to Select as a method group.
            CaptionFormatter formatter = new CaptionFormatter();
            formatter.code = code;
            formatter.currentYear = currentYear;
            // A null column list from the definition is treated as empty. The list is then
            // narrowed by a shared predicate to data columns only.
            List<DisclosureColumnDefinition> columns = (definition.GetEffectiveColumns() ?? new List<DisclosureColumnDefinition>())
                .Where(DelegateCache.Instance.IsDataColumn)
                .ToList();
            if (columns.Count == 0)
            {
                return;
            }
            // Set before captions are formatted and before any row numbers are turned into formula
            // text below.
            formatter.inv = CultureInfo.InvariantCulture;
            string[] headers = columns.Select(formatter.FormatColumnCaption).ToArray();
            int headerRow = row;
            WriteHeaderRow(worksheet, headerRow, headers);
            row++;
            int columnCount = columns.Count;
            // FindIndex returns −1 when no column matches, so the row-total branch below can never
            // fire in that case.
            int totalColumnIndex = columns.FindIndex(DelegateCache.Instance.IsFieldNamed);
            // Passes the formatter's code, which was assigned from `code` above, so both are the
            // same value.
            List<(string, string)> lines = GetDisclosureLines(formatter.code);
            int firstRow = row;
            foreach (var line in lines)
            {
                int column = 1;
                // When the first column holds this field, the line's code goes into column 1 and
                // the description shifts to column 2. Otherwise the description sits in column 1.
                if (columns[0].FieldName.Equals(UiStrings.DGF(), StringComparison.OrdinalIgnoreCase))
                {
                    worksheet.Cell(row, column).Value = line.Item1 ?? UiStrings.EmptyValueText();
                    worksheet.Cell(row, column).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    worksheet.Cell(row, column).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                    column++;
                }
                worksheet.Cell(row, column).Value = line.Item2 ?? UiStrings.EmptyValueText();
                worksheet.Cell(row, column).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                // The first amount column is 2 without a code column and 3 with one. The loop
                // converts it back to a 0-based column index.
                int firstAmountColumn = column + 1;
                for (int index = firstAmountColumn - 1; index < columnCount; index++)
                {
                    int cellColumn = index + 1;
                    DisclosureColumnDefinition columnDefinition = columns[index];
                    IXLCell cell = worksheet.Cell(row, cellColumn);
                    // The row total applies only if at least one amount column precedes it.
                    // Example: five columns with a code column and the total at index 4 give
                    // firstAmountColumn 3 and cellColumn 5. The formula then spans columns C to D
                    // of this row.
                    if (index == totalColumnIndex && firstAmountColumn < cellColumn)
                    {
                        string firstLetter = GetColumnLetter(firstAmountColumn);
                        string lastLetter = GetColumnLetter(cellColumn - 1);
                        WriteFormulaCell(cell, UiStrings.Doi() + firstLetter + row.ToString(formatter.inv) + UiStrings.ColonSuffix() + lastLetter + row.ToString(formatter.inv) + UiStrings.EU(), TotalBandBg, false);
                    }
                    else if (formatter.code == UiStrings.DrJ() && columnDefinition.FieldName == UiStrings.cHo())
                    {
                        WriteFormulaCell(cell, UiStrings.DBz() + row.ToString(formatter.inv) + UiStrings.Drj() + row.ToString(formatter.inv), TotalBandBg, false);
                    }
                    else if (formatter.code == UiStrings.DLw() && columnDefinition.FieldName == UiStrings.bpP())
                    {
                        WriteFormulaCell(cell, UiStrings.DBz() + row.ToString(formatter.inv) + UiStrings.DQq() + row.ToString(formatter.inv) + UiStrings.DPn() + row.ToString(formatter.inv) + UiStrings.DPL() + row.ToString(formatter.inv), TotalBandBg, false);
                    }
                    else if (formatter.code == UiStrings.DrK() && columnDefinition.FieldName == UiStrings.Drk())
                    {
                        WriteFormulaCell(cell, UiStrings.DBz() + row.ToString(formatter.inv) + UiStrings.DPK() + row.ToString(formatter.inv), TotalBandBg, false);
                    }
                    else if (formatter.code == UiStrings.DrK() && columnDefinition.FieldName == UiStrings.Ckj())
                    {
                        // The only cell in the file filled with the net colour; it goes on this
                        // one code-and-field pair.
                        WriteFormulaCell(cell, UiStrings.DrL() + row.ToString(formatter.inv) + UiStrings.DPn() + row.ToString(formatter.inv), NetBandBg, false);
                    }
                    else if (columnDefinition.DataType == DisclosureColumnDataType.Percentage)
                    {
                        cell.Style.NumberFormat.Format = UiStrings.Drb();
                        cell.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                    }
                    else if (columnDefinition.DataType == DisclosureColumnDataType.Amount && columnDefinition.FieldName != UiStrings.Drl() && columnDefinition.FieldName != UiStrings.DrM() && columnDefinition.FieldName != UiStrings.Drm())
                    {
                        ApplyAmountCellStyle(cell);
                    }
                    else
                    {
                        cell.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                    }
                }
                row++;
            }
            int lastRow = row - 1;
            // No grand row is written for one particular code, or when no lines were written.
            // lastRow is then below firstRow.
            if (formatter.code != UiStrings.DrN() && lastRow >= firstRow)
            {
                // The caption goes in the description column: column 2 after a code column,
                // otherwise column 1.
                int captionColumn = columns[0].FieldName.Equals(UiStrings.DGF(), StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                worksheet.Cell(row, captionColumn).Value = UiStrings.Dqo();
                ApplyRowBand(worksheet, row, columnCount, GrandBandBg, true, true);
                // Index is 0-based, so starting at captionColumn begins with the sheet column just
                // right of the caption.
                for (int index = captionColumn; index < columnCount; index++)
                {
                    DisclosureColumnDefinition columnDefinition = columns[index];
                    // Same exclusions as the input styling plus one more field, so that field's
                    // column gets amount styling on line rows but no grand total.
                    if (columnDefinition.DataType == DisclosureColumnDataType.Amount && columnDefinition.FieldName != UiStrings.Drl() && columnDefinition.FieldName != UiStrings.DrM() && columnDefinition.FieldName != UiStrings.Drm() && columnDefinition.FieldName != UiStrings.Drn())
                    {
                        string letter = GetColumnLetter(index + 1);
                        // Each totalled column sums from firstRow to lastRow. This covers the same
                        // range as in WriteAmountSection.
                        WriteFormulaCell(worksheet.Cell(row, index + 1), string.Format(UiStrings.DPP(), letter, firstRow, letter, lastRow), GrandBandBg, true);
                    }
                }
            }
            for (int index = 0; index < columnCount; index++)
            {
                string fieldName = columns[index].FieldName ?? UiStrings.EmptyValueText();
                // A null field name falls back to the empty-value text and gets the default width.
                // Two specific fields get widths of 15 and 44; all others get 18.
                worksheet.Column(index + 1).Width = fieldName == UiStrings.DGF() ? 15 : fieldName == UiStrings.awV() ? 44 : 18;
            }
            worksheet.SheetView.FreezeRows(headerRow);
        }

        /// <summary>
        /// Returns the (code, description) pairs for a disclosure code. Most codes get a fixed
        /// list, and one builds its list from the statement map. Any unrecognised code, including
        /// null, gets eight blank pairs, so the table still has rows to fill.
        /// </summary>
        private static List<(string, string)> GetDisclosureLines(string code)
        {
            if (code == UiStrings.BTq())
            {
                return new List<(string, string)>
                {
                    (UiStrings.cYi(), UiStrings.DoV()),
                    (UiStrings.cYK(), UiStrings.Dov()),
                    (UiStrings.DoW(), UiStrings.Dow()),
                    (UiStrings.cYJ(), UiStrings.DoX()),
                    (UiStrings.Dox(), UiStrings.Drp()),
                    (UiStrings.Doy(), UiStrings.BBL()),
                    (UiStrings.CAE(), UiStrings.du()),
                    (UiStrings.Doz(), UiStrings.DrQ())
                };
            }
            if (code == UiStrings.DrN())
            {
                return new List<(string, string)>
                {
                    (UiStrings.EmptyValueText(), UiStrings.CrY()),
                    (UiStrings.EmptyValueText(), UiStrings.Drq()),
                    (UiStrings.EmptyValueText(), UiStrings.DrR()),
                    (UiStrings.EmptyValueText(), UiStrings.Drr()),
                    (UiStrings.EmptyValueText(), UiStrings.DrS()),
                    (UiStrings.EmptyValueText(), UiStrings.Drs()),
                    (UiStrings.EmptyValueText(), UiStrings.DrT()),
                    (UiStrings.EmptyValueText(), UiStrings.Drt()),
                    (UiStrings.EmptyValueText(), UiStrings.DrU()),
                    (UiStrings.EmptyValueText(), UiStrings.Dru())
                };
            }
            if (code == UiStrings.DrO())
            {
                // Starts from the map's fixed-capital rows turned into pairs by a shared selector.
                // The inventory-change families are then appended after them in map order.
                List<(string, string)> lines = UasStatementMap.Disclosures.FixedCapitalFormationRows
                    .Select(DelegateCache.Instance.GetFixedCapitalLabel)
                    .ToList();
                foreach (ChartFamily family in UasStatementMap.Disclosures.FixedCapitalInventoryChangeLines)
                {
                    // Each family contributes its First value as the code and its title behind a
                    // fixed prefix as the description.
                    lines.Add((family.First, UiStrings.DrV() + family.Title));
                }
                return lines;
            }
            if (code == UiStrings.Dro())
            {
                return new List<(string, string)>
                {
                    (UiStrings.EmptyValueText(), UiStrings.Drv()),
                    (UiStrings.EmptyValueText(), UiStrings.DrW()),
                    (UiStrings.EmptyValueText(), UiStrings.Drw()),
                    (UiStrings.EmptyValueText(), UiStrings.DrX()),
                    (UiStrings.EmptyValueText(), UiStrings.Drx())
                };
            }
            if (code == UiStrings.DrJ())
            {
                return new List<(string, string)>
                {
                    (UiStrings.DrY(), UiStrings.Dry()),
                    (UiStrings.DrZ(), UiStrings.Drz()),
                    (UiStrings.DrY(), UiStrings.DSA())
                };
            }
            if (code == UiStrings.DrP())
            {
                return new List<(string, string)>
                {
                    (UiStrings.CwR(), UiStrings.DSa()),
                    (UiStrings.DSB(), UiStrings.DSb()),
                    (UiStrings.DSC(), UiStrings.DSc())
                };
            }
            List<(string, string)> blankLines = new List<(string, string)>();
            // Eight entries, from index 1 through 8 inclusive.
            for (int index = 1; index <= 8; index++)
            {
                blankLines.Add((UiStrings.EmptyValueText(), UiStrings.EmptyValueText()));
            }
            return blankLines;
        }

        /// <summary>
        /// Writes one line of text in column 1 at the writer's current row, then advances it.
        /// Because the writer is passed by ref, consecutive calls stack downward. Null text becomes
        /// the empty-value text.
        /// </summary>
        private static void WriteLine(string text, bool bold, double fontSize, ref SheetWriter writer)
        {
            IXLCell cell = writer.Worksheet.Cell(writer.RowNumber, 1);
            cell.Value = text ?? UiStrings.EmptyValueText();
            cell.Style.Font.Bold = bold;
            cell.Style.Font.FontSize = fontSize;
            writer.RowNumber++;
        }

        /// <summary>
        /// Formats a date extended property of the current data with a fixed format under the
        /// invariant culture. It returns null when the key is absent or the stored value is not a
        /// DateTime, so callers must handle null.
        /// </summary>
        private static string GetDateProperty(string key, ref ComparisonState state)
        {
            if (!state.current.ExtendedProperties.ContainsKey(key) || !(state.current.ExtendedProperties[key] is DateTime date))
            {
                return null;
            }
            return date.ToString(UiStrings.gv(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a flag from the current row view. A missing column gives false and a real bool is
        /// returned as-is. Any other value is true only when its invariant string form equals one
        /// fixed token; null and DBNull give false.
        /// </summary>
        private static bool GetBoolColumn(string columnName, ref RowFilterContext context)
        {
            if (!context.table.Columns.Contains(columnName))
            {
                return false;
            }
            object value = context.RowView[columnName];
            if (value is bool flag)
            {
                return flag;
            }
            return value != null && value != DBNull.Value && Convert.ToString(value, CultureInfo.InvariantCulture) == UiStrings.Ro();
        }

        /// <summary>
        /// Returns the column's value as a string, or the empty string when the column is absent or
        /// the value is DBNull. It never returns the empty-value text used elsewhere.
        /// </summary>
        private static string GetStringColumn(string columnName, ref RowFilterContext context)
        {
            if (!context.table.Columns.Contains(columnName) || context.RowView[columnName] == DBNull.Value)
            {
                return string.Empty;
            }
            return Convert.ToString(context.RowView[columnName]);
        }

        /// <summary>
        /// Writes one styled line in column 1 and advances the cursor. A null colour leaves the
        /// font colour as it was.
        /// </summary>
        private static void WriteSizedLine(string text, double fontSize, bool bold, XLColor color, ref SheetRowCursor cursor)
        {
            IXLCell cell = cursor.Worksheet.Cell(cursor.RowNumber, 1);
            cell.Value = text;
            cell.Style.Font.Bold = bold;
            cell.Style.Font.FontSize = fontSize;
            if (color != null)
            {
                cell.Style.Font.FontColor = color;
            }
            cursor.RowNumber++;
        }

        /// <summary>
        /// Builds an A1-style reference from the index's column and the row recorded for `key`. For
        /// example, a stored row of 12 is appended as "12" after the column. An unknown key returns
        /// a fixed fallback string instead of throwing.
        /// </summary>
        private static string GetCellReference(string key, ref ColumnRowIndex index)
        {
            if (!index.rows.TryGetValue(key, out int row))
            {
                return UiStrings.RP();
            }
            return index.col + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts the caption in column 2 and bands columns 1–4 bold with the section fill. It then
        /// moves the cursor to the next row.
        /// </summary>
        private static void WriteSectionHeader(string caption, ref SectionCursor cursor)
        {
            cursor.Worksheet.Cell(cursor.RowNumber, 2).Value = caption;
            ApplyRowBand(cursor.Worksheet, cursor.RowNumber, 4, SectionBandBg, true, false);
            cursor.RowNumber++;
        }

        /// <summary>
        /// Writes a coded input line with amount-styled columns 3 and 4, and returns the row it
        /// used before advancing. Callers can collect these row numbers to pass to WriteTotalRow. A
        /// null code becomes the empty-value text.
        /// </summary>
        private static int WriteLabelRow(string code, string description, ref SectionCursor cursor)
        {
            cursor.Worksheet.Cell(cursor.RowNumber, 1).Value = code ?? UiStrings.EmptyValueText();
            cursor.Worksheet.Cell(cursor.RowNumber, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cursor.Worksheet.Cell(cursor.RowNumber, 2).Value = description;
            cursor.Worksheet.Cell(cursor.RowNumber, 2).Style.Alignment.Indent = 1;
            cursor.Worksheet.Cell(cursor.RowNumber, 1).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
            cursor.Worksheet.Cell(cursor.RowNumber, 2).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
            ApplyAmountCellStyle(cursor.Worksheet.Cell(cursor.RowNumber, 3));
            ApplyAmountCellStyle(cursor.Worksheet.Cell(cursor.RowNumber, 4));
            int writtenRow = cursor.RowNumber;
            cursor.RowNumber = writtenRow + 1;
            return writtenRow;
        }

        /// <summary>
        /// Writes a total row whose columns 3 and 4 each get a formula joined from the given row
        /// numbers. Each column uses its own prefix, so non-adjacent rows can be totalled. It
        /// returns the row written, so a total can itself feed a later total.
        /// </summary>
        private static int WriteTotalRow(string caption, IEnumerable<int> rows, XLColor color, bool grand, ref SectionCursor cursor)
        {
            cursor.Worksheet.Cell(cursor.RowNumber, 2).Value = caption;
            ApplyRowBand(cursor.Worksheet, cursor.RowNumber, 4, color, true, grand);
            WriteFormulaCell(cursor.Worksheet.Cell(cursor.RowNumber, 3), JoinColumnReferences(UiStrings.DBz(), rows), color, grand);
            WriteFormulaCell(cursor.Worksheet.Cell(cursor.RowNumber, 4), JoinColumnReferences(UiStrings.Bev(), rows), color, grand);
            int writtenRow = cursor.RowNumber;
            cursor.RowNumber = writtenRow + 1;
            return writtenRow;
        }

        /// <summary>
        /// Public parameterless constructor. It does no setup because every member in this file is
        /// static.
        /// </summary>
        public FinancialPackageExcelService()
        {
        }
    }
}
