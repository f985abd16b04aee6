/*
 * Builds three worksheets of a financial-statements Excel workbook with ClosedXML: a balance
 * sheet, an income comparison sheet, and a dated sheet holding two equity-changes grids. Each
 * builder adds a uniquely named right-to-left sheet, writes a title block and a header row through
 * shared helpers, and then lays out rows from a statement map or a blank template table. Detail
 * amount cells are left for entry, while total rows get formulas that point at row numbers
 * recorded as earlier rows were written. The balance sheet keeps those row numbers on a
 * BalanceSheetWriter, the income sheet in a dictionary keyed by row kind, and the equity grid in
 * an EquityRowTracker. Each builder returns the sheet name it used.
 */
using ClosedXML.Excel;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppReports.Common
{
    public sealed partial class FinancialPackageExcelService
    {
        /// <summary>
        /// Walks the balance-sheet sections in map order, writing a heading, component rows and a
        /// section total for each, and collecting total row numbers on the writer so that
        /// grand-total rows placed after particular section codes can reference them.
        /// </summary>
        private static string BuildBalanceSheet(
            XLWorkbook wb, string header1, string header2,
            string subTitle, string d1, string d2)
        {
            // The writer carries the worksheet, the current row cursor, the culture and the
            // total-row lists used by its row-writing methods and formatters, so every field below
            // is set before the section loop starts.
            var writer = new BalanceSheetWriter();
            string sheetName = UniqueSheetName(wb, Localization2.UiStrings.arK());
            writer.worksheet = wb.Worksheets.Add(sheetName);
            writer.worksheet.RightToLeft = true;

            // WriteTitleBlock returns the next free row, which becomes the writer's cursor for
            // everything that follows.
            writer.currentRow = WriteTitleBlock(writer.worksheet, header1, header2,
                Localization2.UiStrings.DPr(), subTitle);

            // Five header captions for the five columns; the last two come from the caller as d1
            // and d2 and head the two amount columns, 4 and 5.
            string[] colors = { Localization2.UiStrings.DGD(), Localization2.UiStrings.DCK(), Localization2.UiStrings.DPS(), d1, d2 };
            int headerRow = writer.currentRow;
            WriteHeaderRow(writer.worksheet, headerRow, colors);
            writer.currentRow++;

            writer.inv = CultureInfo.InvariantCulture;
            // Keyed by gross line code; the lookup inside the loop decides whether a line is
            // written as gross, contra rows and a net row instead of a single row.
            var netDefs = UasStatementMap.BalanceSheet.NetDefinitions.ToDictionary(
                DelegateCache.Instance.GetGrossCode, DelegateCache.Instance.IdentityNetDef);
            writer.discMap = UasStatementMap.BalanceSheet.DisclosureNumbers;
            writer.assetSectionTotals = new List<int>();
            writer.liabilitySectionTotals = new List<int>();
            int totalPropertyRow = 0;
            // Zero means the row was not written: worksheet rows start at 1, so the "> 0" checks
            // below read these as present or absent.
            writer.totalAssetsRow = 0;
            writer.totalLiabEquityRow = 0;
            writer.regDebitTotalRow = 0;
            writer.regCreditTotalRow = 0;

            foreach (var section in UasStatementMap.BalanceSheet.Sections)
            {
                var block = new SectionBlock();
                // The heading row is never added to sectionComponentRows, so section totals cover
                // only the component rows written after it.
                writer.WriteNoteRow(section.SectionCode, section.SectionName);
                block.sectionComponentRows = new List<int>();

                if (section.SectionCode == 15)
                {
                    // غير مادي: البنود + غير مادي آخر + الإطفاء المتراكم كصف منفصل + الصافي
                    var intangible = new IntangibleTotalFormatter();
                    intangible.intangRows = new List<int>();
                    foreach (int lcode in section.LineCodes)
                        intangible.intangRows.Add(writer.WriteThreeColumnRow(writer.GetDescription(lcode), lcode.ToString(writer.inv), UasStatementMap.BalanceSheet.Label(lcode), 1));
                    // Unlike the other sections, the "other" row here is written even when
                    // OtherTitle is blank.
                    int otherRow = writer.WriteThreeColumnRow(Localization2.UiStrings.EmptyValueText(), section.SectionCode.ToString(writer.inv), section.OtherTitle, 1);
                    intangible.intangRows.Add(otherRow);
                    // The amortisation row is written at level 2 with the DfH() prefix on its
                    // label, the same treatment given to contra rows below.
                    intangible.amortRow = writer.WriteThreeColumnRow(Localization2.UiStrings.CAa(), 226.ToString(writer.inv),
                        Localization2.UiStrings.DfH() + UasStatementMap.BalanceSheet.Label(226), 2);
                    int netIntangRow = writer.WriteFormulaRow(Localization2.UiStrings.CtX(),
                        intangible.FormatIntangibleTotal, TotalBandBg, false);
                    // Only the net row feeds the asset totals; this section writes no separate
                    // section-total row.
                    writer.assetSectionTotals.Add(netIntangRow);
                }
                else
                {
                    foreach (int lcode in section.LineCodes)
                    {
                        UasStatementMap.BalanceSheet.NetDef nd;
                        if (section.SectionCode == 13 && lcode == 132)
                        {
                            var contra = new ContraTotalFormatter();
                            contra.rGross = writer.WriteThreeColumnRow(writer.GetDescription(132), 132.ToString(writer.inv),
                                UasStatementMap.BalanceSheet.Label(132), 1);
                            contra.rejectedRow = writer.WriteThreeColumnRow(writer.GetDescription(13444), 13444.ToString(writer.inv),
                                UasStatementMap.BalanceSheet.Label(13444), 1);
                            contra.contraRows = new List<int>();
                            foreach (int cc in UasStatementMap.BalanceSheet.ReceivableContras)
                                contra.contraRows.Add(writer.WriteThreeColumnRow(writer.GetDescription(cc), cc.ToString(writer.inv),
                                    Localization2.UiStrings.DfH() + UasStatementMap.BalanceSheet.Label(cc), 2));
                            int netRow = writer.WriteFormulaRow(Localization2.UiStrings.bvi(),
                                contra.FormatContraTotal, NetBandBg, false);
                            // Only the net row joins the section total, so the gross and contra
                            // rows beneath it are not counted twice.
                            block.sectionComponentRows.Add(netRow);
                        }
                        else if (netDefs.TryGetValue(lcode, out nd) && nd.ContraCodes != null && nd.ContraCodes.Length != 0)
                        {
                            var grossBlock = new ContraNetBlock();
                            grossBlock.grossR = writer.WriteThreeColumnRow(writer.GetDescription(lcode), lcode.ToString(writer.inv),
                                UasStatementMap.BalanceSheet.Label(lcode), 1);
                            grossBlock.cRows = new List<int>();
                            foreach (int bc in nd.ContraCodes)
                            {
                                // Signed contras get the empty prefix, others the DfH() prefix
                                // also used on the amortisation and receivable contra labels.
                                string sign = UasStatementMap.BalanceSheet.IsSignedContra(bc) ? Localization2.UiStrings.EmptyValueText() : Localization2.UiStrings.DfH();
                                grossBlock.cRows.Add(writer.WriteThreeColumnRow(writer.GetDescription(bc), bc.ToString(writer.inv),
                                    sign + UasStatementMap.BalanceSheet.Label(bc), 2));
                            }
                            // NetTitle is kept unchanged when it starts with cLx() or contains
                            // DPs(); otherwise Csq() is put in front of it.
                            string netTitle = nd.NetTitle.StartsWith(Localization2.UiStrings.cLx(), StringComparison.Ordinal) || nd.NetTitle.Contains(Localization2.UiStrings.DPs())
                                ? nd.NetTitle : Localization2.UiStrings.Csq() + nd.NetTitle;
                            int netRow = writer.WriteFormulaRow(netTitle, grossBlock.FormatGrossTotal, NetBandBg, false);
                            block.sectionComponentRows.Add(netRow);
                        }
                        else
                        {
                            block.sectionComponentRows.Add(writer.WriteThreeColumnRow(writer.GetDescription(lcode), lcode.ToString(writer.inv),
                                UasStatementMap.BalanceSheet.Label(lcode), 1));
                        }
                    }

                    // These extra rows are written after the mapped line codes and before the
                    // "other" row, and they count toward the section total like any component.
                    if (section.SectionCode == 13)
                        block.sectionComponentRows.Add(writer.WriteThreeColumnRow(Localization2.UiStrings.DPT(), Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.DPt(), 1));
                    else if (section.SectionCode == 23)
                    {
                        block.sectionComponentRows.Add(writer.WriteThreeColumnRow(Localization2.UiStrings.CAJ(), 2328.ToString(writer.inv),
                            UasStatementMap.BalanceSheet.Label(2328), 1));
                        block.sectionComponentRows.Add(writer.WriteThreeColumnRow(Localization2.UiStrings.CAh(), Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.DPU(), 1));
                    }
                    // Here the "other" row is written only when OtherTitle has visible text.
                    if (!string.IsNullOrWhiteSpace(section.OtherTitle))
                        block.sectionComponentRows.Add(writer.WriteThreeColumnRow(Localization2.UiStrings.EmptyValueText(),
                            section.SectionCode.ToString(writer.inv), section.OtherTitle, 1));

                    // The section-total row is labelled with DPu() in front of the section name
                    // and uses the FormatSectionTotal formatter of this section's block.
                    int totalRow = writer.WriteFormulaRow(Localization2.UiStrings.DPu() + section.SectionName,
                        block.FormatSectionTotal, TotalBandBg, false);

                    // The checks run in this order, so a code found in AssetSections never reaches
                    // the later branches; a section matching none of them still gets a total row,
                    // but no grand total references it.
                    if (UasStatementMap.BalanceSheet.AssetSections.Contains(section.SectionCode))
                        writer.assetSectionTotals.Add(totalRow);
                    else if (UasStatementMap.BalanceSheet.LiabilitySections.Contains(section.SectionCode))
                        writer.liabilitySectionTotals.Add(totalRow);
                    else if (section.SectionCode == 26)
                        totalPropertyRow = totalRow;
                    else if (section.SectionCode == 18)
                        writer.regDebitTotalRow = totalRow;
                    else if (section.SectionCode == 28)
                        writer.regCreditTotalRow = totalRow;
                }

                // Grand rows are written right after the section that closes each group, so they
                // sit below it on the sheet.
                if (section.SectionCode == 15)
                {
                    writer.totalAssetsRow = writer.WriteFormulaRow(Localization2.UiStrings.DGK(),
                        writer.FormatAssetSectionTotal, GrandBandBg, true);
                }
                else if (section.SectionCode == 18 && writer.regDebitTotalRow > 0 && writer.totalAssetsRow > 0)
                {
                    writer.WriteFormulaRow(Localization2.UiStrings.DPV(),
                        writer.FormatAssetGrandTotal, GrandBandBg, true);
                }
                else if (section.SectionCode == 25 && writer.liabilitySectionTotals.Count > 0)
                {
                    writer.WriteFormulaRow(Localization2.UiStrings.DPv(),
                        writer.FormatLiabilitySectionTotal, TotalBandBg, false);
                }
                else if (section.SectionCode == 26 && totalPropertyRow > 0)
                {
                    var liabilitiesAndEquity = new LiabilitiesAndEquityFormatter();
                    // The new List copies the liability totals and appends the property total, so
                    // anything added to liabilitySectionTotals after this point is not included.
                    liabilitiesAndEquity.allLiabAndEq = new List<int>(writer.liabilitySectionTotals) { totalPropertyRow };
                    writer.totalLiabEquityRow = writer.WriteFormulaRow(Localization2.UiStrings.DPW(),
                        liabilitiesAndEquity.FormatLiabilitiesAndEquityTotal, GrandBandBg, true);
                }
                else if (section.SectionCode == 28 && writer.regCreditTotalRow > 0 && writer.totalLiabEquityRow > 0)
                {
                    writer.WriteFormulaRow(Localization2.UiStrings.DPw(),
                        writer.FormatLiabilityGrandTotal, GrandBandBg, true);
                }
            }

            // The balance check needs both grand rows; the cursor is moved one row first so a
            // blank row separates it from the last section.
            if (writer.totalAssetsRow > 0 && writer.totalLiabEquityRow > 0)
            {
                writer.currentRow++;
                writer.WriteFormulaRow(Localization2.UiStrings.DPX(), writer.FormatBalanceCheck, TotalBandBg, false);
            }

            writer.worksheet.Column(1).Width = 14; writer.worksheet.Column(2).Width = 18; writer.worksheet.Column(3).Width = 50;
            writer.worksheet.Columns(4, 5).Width = 22;
            // Freezes the sheet through the header row so the column captions stay visible while
            // scrolling.
            writer.worksheet.SheetView.FreezeRows(headerRow);
            return sheetName;
        }

        /// <summary>
        /// Builds the income comparison sheet from a blank template table whose code column selects
        /// one of three row types: heading rows, total rows that get formulas in both amount
        /// columns, and detail rows left for entry. otherComprehensive selects the statement title,
        /// the template rows and one formula variant.
        /// </summary>
        private static string BuildIncomeComparisonSheet(
            XLWorkbook wb, string header1, string header2,
            string subTitle, string d1, string d2, bool otherComprehensive)
        {
            string sheetName = UniqueSheetName(wb, Localization2.UiStrings.arN());
            var ws = wb.Worksheets.Add(sheetName);
            ws.RightToLeft = true;

            string stmtType = otherComprehensive
                ? Localization2.UiStrings.DPY()
                : Localization2.UiStrings.DPx();
            int r = WriteTitleBlock(ws, header1, header2, stmtType, subTitle);

            string[] colors = { Localization2.UiStrings.DGD(), Localization2.UiStrings.DCK(), Localization2.UiStrings.cle(), d1, d2 };
            int headerRow = r;
            WriteHeaderRow(ws, headerRow, colors);
            r++;

            // بناء الهيكل مرة واحدة، ثم الكتابة برقم الصف والدوال المراجعة (لا أرقام صلبة).
            DataTable tbl;
            // The connection is only needed to build the template table and is disposed before any
            // cells are written.
            using (DatabaseAccess db = new DatabaseAccess())
            {
                tbl = new IncomeStatementComparisonService(
                    db, 7).BuildBlankTemplateTable(otherComprehensive);
            }
            // Maps each row kind to its sheet row and grows as rows are written, so when a total's
            // formula is built it only contains kinds at or above that row; a kind that repeats
            // keeps its later row.
            var rowOf = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (DataRow row in tbl.Rows)
            {
                string kind = Convert.ToString(row[Localization2.UiStrings.bpU()]) ?? Localization2.UiStrings.EmptyValueText();
                string code = Convert.ToString(row[Localization2.UiStrings.DFk()]) ?? Localization2.UiStrings.CUE();
                string no = Convert.ToString(row[Localization2.UiStrings.DGJ()]) ?? Localization2.UiStrings.EmptyValueText();
                string dnum = Convert.ToString(row[Localization2.UiStrings.DGF()]) ?? Localization2.UiStrings.EmptyValueText();
                string acctText = Convert.ToString(row[Localization2.UiStrings.DfI()]) ?? kind;

                // Recorded before the type branch so heading and total rows can also be referenced
                // by later formulas.
                rowOf[kind] = r;

                // Heading rows get no column 1 value and no amount cells, only the band styling
                // across five columns.
                if (code == Localization2.UiStrings.DGP())
                {
                    ws.Cell(r, 2).Value = (XLCellValue)dnum;
                    ws.Cell(r, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(r, 3).Value = (XLCellValue)acctText;
                    ApplyRowBand(ws, r, 5, SectionBandBg, true, false);
                    r++;
                    continue;
                }

                // Two total codes share this branch; DfG() marks a grand total, which takes the
                // grand band colour and passes true as the final argument to ApplyRowBand and
                // WriteFormulaCell.
                if (code == Localization2.UiStrings.CUc() || code == Localization2.UiStrings.DfG())
                {
                    bool grand = code == Localization2.UiStrings.DfG();
                    XLColor bandColor = grand ? GrandBandBg : TotalBandBg;
                    ws.Cell(r, 2).Value = (XLCellValue)dnum;
                    ws.Cell(r, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(r, 3).Value = (XLCellValue)acctText;
                    ApplyRowBand(ws, r, 5, bandColor, true, grand);
                    // The same kind is resolved twice, once per amount column identifier, so
                    // columns 4 and 5 carry the same structure against different columns.
                    WriteFormulaCell(ws.Cell(r, 4), BuildCellFormula(kind, Localization2.UiStrings.Bev(), rowOf, otherComprehensive), bandColor, grand);
                    WriteFormulaCell(ws.Cell(r, 5), BuildCellFormula(kind, Localization2.UiStrings.DPy(), rowOf, otherComprehensive), bandColor, grand);
                    r++;
                    continue;
                }

                // Detail rows get hair bottom borders on the three text columns and amount styling
                // on columns 4 and 5, with no formula.
                ws.Cell(r, 1).Value = (XLCellValue)no;
                ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(r, 2).Value = (XLCellValue)dnum;
                ws.Cell(r, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(r, 3).Value = (XLCellValue)acctText;
                for (int c = 1; c <= 3; c++)
                    ws.Cell(r, c).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                ApplyAmountCellStyle(ws.Cell(r, 4));
                ApplyAmountCellStyle(ws.Cell(r, 5));
                r++;
            }

            ws.Column(1).Width = 14; ws.Column(2).Width = 18; ws.Column(3).Width = 52;
            ws.Columns(4, 5).Width = 22;
            ws.SheetView.FreezeRows(headerRow);
            return sheetName;
        }

        /// <summary>
        /// Returns the formula for a total row kind by joining cell references of other kinds with
        /// the operator strings czz() and EmptyMarker(); GetCellReference resolves each kind
        /// through the shared rows dictionary and the target column. A null or unrecognised kind
        /// gets RP().
        /// </summary>
        private static string BuildCellFormula(string text, string col, Dictionary<string, int> rows, bool otherComprehensive)
        {
            // One index is built per call and passed by reference into every GetCellReference call
            // in the chosen branch.
            var index = new ColumnRowIndex { rows = rows, col = col };
            if (text == null)
                return Localization2.UiStrings.RP();

            if (text == Localization2.UiStrings.DGO())
                return GetCellReference(Localization2.UiStrings.Csz(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.DpC(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.Dpc(), ref index);
            if (text == Localization2.UiStrings.DPZ())
                return GetCellReference(Localization2.UiStrings.CTa(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.CTA(), ref index) + Localization2.UiStrings.EmptyMarker() + GetCellReference(Localization2.UiStrings.DpE(), ref index);
            if (text == Localization2.UiStrings.CTb())
                return GetCellReference(Localization2.UiStrings.Dpf(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.DpG(), ref index);
            // Builds one range-style expression from the DpD() and Dpd() rows joined by
            // ColonSuffix(), with Doi() before it and EU() after it.
            if (text == Localization2.UiStrings.CTa())
                return Localization2.UiStrings.Doi() + GetCellReference(Localization2.UiStrings.DpD(), ref index) + Localization2.UiStrings.ColonSuffix() + GetCellReference(Localization2.UiStrings.Dpd(), ref index) + Localization2.UiStrings.EU();
            // The only branch that depends on otherComprehensive: without it the result combines
            // the Csz() and CTA() rows, and with it the DGO() and DPZ() totals.
            if (text == Localization2.UiStrings.DPz())
            {
                if (!otherComprehensive)
                    return GetCellReference(Localization2.UiStrings.Csz(), ref index) + Localization2.UiStrings.EmptyMarker() + GetCellReference(Localization2.UiStrings.CTA(), ref index);
                return GetCellReference(Localization2.UiStrings.DGO(), ref index) + Localization2.UiStrings.EmptyMarker() + GetCellReference(Localization2.UiStrings.DPZ(), ref index);
            }
            // Several kinds build on other totals (CTC on DPz, CTc on CTC and CTb, DpB on DpA and
            // Dpa, Dpb on CTc and DpB), so the template must list each referenced total before the
            // one that uses it for its row to be in the dictionary.
            if (text == Localization2.UiStrings.CTC())
                return GetCellReference(Localization2.UiStrings.DPz(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.Dpe(), ref index) + Localization2.UiStrings.EmptyMarker() + GetCellReference(Localization2.UiStrings.CTB(), ref index) + Localization2.UiStrings.EmptyMarker() + GetCellReference(Localization2.UiStrings.DpF(), ref index);
            if (text == Localization2.UiStrings.CTc())
                return GetCellReference(Localization2.UiStrings.CTC(), ref index) + Localization2.UiStrings.EmptyMarker() + GetCellReference(Localization2.UiStrings.CTb(), ref index);
            if (text == Localization2.UiStrings.DpA())
                return GetCellReference(Localization2.UiStrings.Dpg(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.DpH(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.Dph(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.DpI(), ref index);
            if (text == Localization2.UiStrings.Dpa())
                return GetCellReference(Localization2.UiStrings.Dpi(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.DpJ(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.Dpj(), ref index);
            if (text == Localization2.UiStrings.DpB())
                return GetCellReference(Localization2.UiStrings.DpA(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.Dpa(), ref index);
            if (text == Localization2.UiStrings.Dpb())
                return GetCellReference(Localization2.UiStrings.CTc(), ref index) + Localization2.UiStrings.czz() + GetCellReference(Localization2.UiStrings.DpB(), ref index);

            return Localization2.UiStrings.RP();
        }

        /// <summary>
        /// Adds a sheet titled with titlePart between fixed strings and writes two equity-changes
        /// grids into it: the first captioned with the period dates and a frozen header, the second
        /// with the DpM() caption and no freeze.
        /// </summary>
        private static string BuildDatedReportSheet(
            XLWorkbook wb, string header1, string header2, string subTitle,
            DateTime periodStart, DateTime periodEnd, string titlePart)
        {
            string sheetName = UniqueSheetName(wb, Localization2.UiStrings.DpK());
            var ws = wb.Worksheets.Add(sheetName);
            ws.RightToLeft = true;

            int r = WriteTitleBlock(ws, header1, header2,
                Localization2.UiStrings.Dpk() + titlePart + Localization2.UiStrings.DpL(), subTitle);
            // Dates are formatted with the gv() pattern under the invariant culture, so the
            // caption does not change with the machine's regional settings.
            r = WriteEquityHeader(ws, r,
                Localization2.UiStrings.Dpl() + periodStart.ToString(Localization2.UiStrings.gv(), CultureInfo.InvariantCulture)
                + Localization2.UiStrings.aYe() + periodEnd.ToString(Localization2.UiStrings.gv(), CultureInfo.InvariantCulture)
                + Localization2.UiStrings.EU(), true);
            // WriteEquityHeader returns the row after its grand-total row, so adding 2 leaves two
            // blank rows; for example a grand row at 40 returns 41, and the second grid starts at
            // 43.
            r += 2;
            // The row returned by the second grid is not used.
            WriteEquityHeader(ws, r, Localization2.UiStrings.DpM(), false);

            ws.Column(1).Width = 14; ws.Column(2).Width = 42;
            ws.Columns(3, 12).Width = 17;
            return sheetName;
        }

        /// <summary>
        /// Writes one equity-changes grid: a caption row, a twelve-column header row, one row per
        /// displayed detailed entry in map order, then aggregate formulas and a grand-total row.
        /// Leaf rows have entry cells in columns 3 to 11 and a row formula in column 12; aggregate
        /// rows are placed in sequence but filled after every row number is known. Returns the row
        /// after the grand-total row.
        /// </summary>
        private static int WriteEquityHeader(IXLWorksheet ws, int r, string caption, bool freezeHeader)
        {
            var tracker = new EquityRowTracker();
            ws.Cell(r, 1).Value = (XLCellValue)caption;
            ws.Cell(r, 1).Style.Font.Bold = true;
            ws.Cell(r, 1).Style.Font.FontSize = 11.5;
            ws.Cell(r, 1).Style.Font.FontColor = HeaderBandBg;
            r++;

            string[] colors = { Localization2.UiStrings.DAs(), Localization2.UiStrings.Dpm(), Localization2.UiStrings.Daa(), Localization2.UiStrings.DgF(),
                                Localization2.UiStrings.DgE(), Localization2.UiStrings.DgC(), Localization2.UiStrings.DgB(), Localization2.UiStrings.DpN(),
                                Localization2.UiStrings.Dpn(), Localization2.UiStrings.DpO(), Localization2.UiStrings.DgI(), Localization2.UiStrings.DGz() };
            int headerRow12 = r;
            WriteHeaderRow(ws, headerRow12, colors);
            // Only the first grid freezes; freezing a second time would move the frozen area down
            // to the second grid's header.
            if (freezeHeader)
                ws.SheetView.FreezeRows(headerRow12);
            r++;

            // Both lookups use ordinal keys, matching the ordinal rowByKey dictionary used for
            // every later reference.
            var leafByName = UasStatementMap.EquityChanges.Leaves.ToDictionary(
                DelegateCache.Instance.GetLeafKey, DelegateCache.Instance.IdentityLeafDef, StringComparer.Ordinal);
            var aggByName = UasStatementMap.EquityChanges.Aggregates.ToDictionary(
                DelegateCache.Instance.GetAggregateKey, DelegateCache.Instance.IdentityAggregateDef, StringComparer.Ordinal);
            tracker.rowByKey = new Dictionary<string, int>(StringComparer.Ordinal);
            var aggOrdered = new List<(string Name, int Row)>();
            var inv = CultureInfo.InvariantCulture;
            foreach (var dr in UasStatementMap.EquityChanges.DetailedRows)
            {
                string nm = dr.Key;
                UasStatementMap.EquityChanges.AggregateDef aggAdj;
                if (aggByName.TryGetValue(nm, out aggAdj))
                {
                    // The Dpo() aggregate gets no row at all, so nothing can reference it.
                    if (nm == Localization2.UiStrings.Dpo()) continue;
                    ws.Cell(r, 1).Value = (XLCellValue)aggAdj.Guide; ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(r, 2).Value = (XLCellValue)aggAdj.Title;
                    ApplyRowBand(ws, r, 12, TotalBandBg, true, false);
                    // The aggregate row is recorded in rowByKey so parent aggregates and the grand
                    // row can refer to it, and in aggOrdered so its formulas are filled in the
                    // second pass.
                    tracker.rowByKey[nm] = r; aggOrdered.Add((nm, r)); r++;
                    continue;
                }
                UasStatementMap.EquityChanges.LeafDef laf;
                // A leaf is skipped when it is not in the map, is residual, is not displayed, or
                // is one of two excluded keys; skipped leaves never enter rowByKey and so drop out
                // of every aggregate.
                if (!leafByName.TryGetValue(nm, out laf) || laf.IsResidual || !laf.IsDisplayed
                    || nm == Localization2.UiStrings.DhG() || nm == Localization2.UiStrings.DhH()) continue;
                ws.Cell(r, 1).Value = (XLCellValue)laf.Guide; ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(r, 2).Value = (XLCellValue)laf.Title; ws.Cell(r, 2).Style.Alignment.Indent = 1;
                for (int c = 1; c <= 2; c++) ws.Cell(r, c).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                for (int c = 3; c <= 11; c++) ApplyAmountCellStyle(ws.Cell(r, c));
                // The row's own number, formatted with the invariant culture, is placed twice into
                // the column 12 formula between fixed strings.
                string li = r.ToString(inv);
                WriteFormulaCell(ws.Cell(r, 12), Localization2.UiStrings.DpP() + li + Localization2.UiStrings.Dpp() + li + Localization2.UiStrings.EU(), TotalBandBg, false);
                tracker.rowByKey[nm] = r; r++;
            }

            // Aggregates are filled in descending order of the key RankTupleByKey produces;
            // because rowByKey holds both leaves and aggregates, a child aggregate resolves to its
            // own row.
            foreach (var ag in aggOrdered.OrderByDescending(DelegateCache.Instance.RankTupleByKey))
            {
                // Children without a row are filtered out before lookup; for example children A, B
                // and C with B skipped give the rows of A and C only.
                var srcRows = aggByName[ag.Name].Children.Where(tracker.rowByKey.ContainsKey).Select(tracker.GetRowByKey).ToList();
                for (int cc = 3; cc <= 12; cc++)
                {
                    string col = GetColumnLetter(cc);
                    WriteFormulaCell(ws.Cell(ag.Row, cc), JoinColumnReferences(col, srcRows), TotalBandBg, false);
                }
            }

            // The grand row references up to four fixed keys plus the DpR() row, each only if it
            // was written; an absent key is left out rather than referenced.
            var grandRows = new List<int>();
            foreach (var gg in new[] { Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dpq(), Localization2.UiStrings.Dic(), Localization2.UiStrings.bar() })
            {
                int rr; if (tracker.rowByKey.TryGetValue(gg, out rr)) grandRows.Add(rr);
            }
            int closingRow;
            if (tracker.rowByKey.TryGetValue(Localization2.UiStrings.DpR(), out closingRow))
                grandRows.Add(closingRow);

            // The grand-total row is written at the cursor, directly below the last detailed row.
            ws.Cell(r, 2).Value = (XLCellValue)Localization2.UiStrings.Dpr();
            ApplyRowBand(ws, r, 12, GrandBandBg, true, true);
            for (int cc = 3; cc <= 12; cc++)
            {
                string col = GetColumnLetter(cc);
                WriteFormulaCell(ws.Cell(r, cc), JoinColumnReferences(col, grandRows), GrandBandBg, true);
            }
            return r + 1;
        }
    }
}
