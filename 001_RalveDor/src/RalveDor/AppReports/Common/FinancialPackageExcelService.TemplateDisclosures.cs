/*
 * Builds worksheets of a financial package workbook with ClosedXML: a right-to-left package
 * statement sheet, one sheet per disclosure definition, and an asset movement schedule. Each
 * builder adds a sheet, writes a title block and a header row, then fills rows top to bottom while
 * tracking the next free row. That row is tracked in a SectionCursor passed by ref, in a
 * currentRow field on a writer object, or in a local. Row-writing helpers return the row number
 * they filled, and these numbers are kept in lists or fields so that later total rows can emit
 * formulas that point back at them. AddDisclosureSheet picks a layout from a normalized disclosure
 * code, and GetScheduleLines supplies the chart lines for the generic layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Accounts;

namespace RalveDor.AppReports.Common
{
    public sealed partial class FinancialPackageExcelService
    {
        #region statements

        /// <summary>
        /// Lays out the package statement as three sections, a grand total over the three section
        /// totals, and a final row. Each section ends in a total row over its own label rows. The
        /// final row's formulas combine the grand total with two further label rows. With
        /// isUasEgypt the first section has seven rows instead of five, and the title uses a
        /// different middle piece. Returns the name produced by UniqueSheetName, so callers should
        /// use that value rather than the requested text.
        /// </summary>
        private static string BuildPackageSheet(XLWorkbook wb, string entityName, string entityDetail, string periodText, string currentHeader, string priorHeader, bool isUasEgypt)
        {
            string name = UniqueSheetName(wb, Localization2.UiStrings.ars());
            // The cursor starts from default and is then given the worksheet and the start row.
            // Every helper that takes it by ref writes at cursor.RowNumber and moves it on, so the
            // order of the calls below is the order of the rows on the sheet.
            SectionCursor cursor = default;
            IXLWorksheet ws = wb.Worksheets.Add(name);
            cursor.Worksheet = ws;
            // Set before any content is written, this mirrors the sheet so that column 1 shows at
            // the right-hand edge.
            ws.RightToLeft = true;

            string titleRow = isUasEgypt ? Localization2.UiStrings.Dps() : Localization2.UiStrings.DpS();
            // WriteTitleBlock returns the first row after the title block, and that row becomes
            // the header row. The title text is three pieces joined together, with the
            // variant-dependent piece in the middle.
            cursor.RowNumber = WriteTitleBlock(ws, entityName, entityDetail, Localization2.UiStrings.DpT() + titleRow + Localization2.UiStrings.Dpt(), periodText);
            var headers = new[] { Localization2.UiStrings.DAs(), Localization2.UiStrings.wd(), currentHeader, priorHeader };
            // Kept in a local because FreezeRows at the end needs the header row after the cursor
            // has moved on.
            int headerRow = cursor.RowNumber;
            WriteHeaderRow(ws, headerRow, headers);
            // The header row is written directly, not through a ref-cursor helper, so the cursor
            // has to be moved past it by hand.
            cursor.RowNumber++;

            WriteSectionHeader(Localization2.UiStrings.DpU(), ref cursor);
            // Collects the row numbers returned by WriteLabelRow for WriteTotalRow to refer to. A
            // label row added to this section without adding its number here is left out of the
            // subtotal.
            List<int> sectionSubtotals = new List<int>();
            // Both variants are totalled the same way; only the number and the text of the label
            // rows differ.
            if (!isUasEgypt)
            {
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.Dpu(), Localization2.UiStrings.DpV(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.DPh(), Localization2.UiStrings.Dpv(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.DpW(), Localization2.UiStrings.Dpw(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.DpX(), Localization2.UiStrings.Dpx(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.Dhq(), Localization2.UiStrings.DpY(), ref cursor));
            }
            else
            {
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.Dpy(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.CAE(), Localization2.UiStrings.DpZ(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.Dhp(), Localization2.UiStrings.Dpz(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.DQA(), Localization2.UiStrings.DQa(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.DhI(), Localization2.UiStrings.DQB(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.BC(), Localization2.UiStrings.DQb(), ref cursor));
                sectionSubtotals.Add(WriteLabelRow(Localization2.UiStrings.DQC(), Localization2.UiStrings.DQc(), ref cursor));
            }
            // This section total's row number is kept so that the grand total can refer to it.
            int typeHInfor = WriteTotalRow(Localization2.UiStrings.DQD(), sectionSubtotals, TotalBandBg, false, ref cursor);
            WriteSectionHeader(Localization2.UiStrings.DQd(), ref cursor);

            List<int> firstBlock = new List<int>
            {
                WriteLabelRow(Localization2.UiStrings.DQE(), Localization2.UiStrings.DQe(), ref cursor),
                WriteLabelRow(Localization2.UiStrings.DQF(), Localization2.UiStrings.DQf(), ref cursor),
                WriteLabelRow(Localization2.UiStrings.DQG(), Localization2.UiStrings.DQg(), ref cursor),
                WriteLabelRow(Localization2.UiStrings.DQH(), Localization2.UiStrings.DQh(), ref cursor)
            };
            var hReEval = WriteTotalRow(Localization2.UiStrings.DQI(), firstBlock, TotalBandBg, false, ref cursor);
            WriteSectionHeader(Localization2.UiStrings.DQi(), ref cursor);

            var hTotal = new List<int>
            {
                WriteLabelRow(Localization2.UiStrings.DQJ(), Localization2.UiStrings.DQj(), ref cursor),
                WriteLabelRow(Localization2.UiStrings.DQK(), Localization2.UiStrings.DQk(), ref cursor),
                WriteLabelRow(Localization2.UiStrings.DQL(), Localization2.UiStrings.DQl(), ref cursor),
                WriteLabelRow(Localization2.UiStrings.DQM(), Localization2.UiStrings.DQm(), ref cursor),
                WriteLabelRow(Localization2.UiStrings.aS(), Localization2.UiStrings.DQN(), ref cursor)
            };
            int hComprehensiveTotal = WriteTotalRow(Localization2.UiStrings.DQn(), hTotal, TotalBandBg, false, ref cursor);

            // The grand total refers only to the three section total rows, not to the label rows,
            // so no line is counted twice. It uses GrandBandBg instead of TotalBandBg.
            int finalTotal = WriteTotalRow(Localization2.UiStrings.DQO(), new[] { typeHInfor, hReEval, hComprehensiveTotal }, GrandBandBg, false, ref cursor);

            // taxSub and tax are ordinary label rows. Their row numbers are combined with
            // finalTotal in the row built by hand below.
            int taxSub = WriteLabelRow(Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.DQo(), ref cursor);
            int tax = WriteLabelRow(Localization2.UiStrings.DeN(), Localization2.UiStrings.DQP(), ref cursor);
            // This row is written cell by cell instead of through WriteLabelRow or WriteTotalRow,
            // because its formula mixes the grand total with two single label rows rather than
            // summing one list.
            ws.Cell(cursor.RowNumber, 1).Value = Localization2.UiStrings.DeN();
            ws.Cell(cursor.RowNumber, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(cursor.RowNumber, 2).Value = Localization2.UiStrings.DQp();
            // The band spans columns 1 to 4, covering the two text cells and both amount columns.
            ApplyRowBand(ws, cursor.RowNumber, 4, GrandBandBg, true, true);
            // Row numbers are formatted with the invariant culture so that the formula text does
            // not depend on the thread's culture settings.
            var inv = CultureInfo.InvariantCulture;
            // Columns 3 and 4 use different prefix and joiner strings but the same three row
            // numbers. With finalTotal 30, taxSub 31 and tax 32, the column 3 text is DBz()
            // followed by 30, DQQ(), 31, DQQ(), 32.
            WriteFormulaCell(ws.Cell(cursor.RowNumber, 3), Localization2.UiStrings.DBz() + finalTotal.ToString(inv) + Localization2.UiStrings.DQQ() + taxSub.ToString(inv) + Localization2.UiStrings.DQQ() + tax.ToString(inv), GrandBandBg, true);
            WriteFormulaCell(ws.Cell(cursor.RowNumber, 4), Localization2.UiStrings.Bev() + finalTotal.ToString(inv) + Localization2.UiStrings.DQq() + taxSub.ToString(inv) + Localization2.UiStrings.DQq() + tax.ToString(inv), GrandBandBg, true);
            // Moves past the hand-built row so that the next WriteLabelRow starts below it.
            cursor.RowNumber++;

            // A trailing label row. Its description cell is italicised afterwards, using the row
            // number that WriteLabelRow returned.
            int rc = WriteLabelRow(Localization2.UiStrings.DeN(), Localization2.UiStrings.DQR(), ref cursor);
            ws.Cell(rc, 2).Style.Font.Italic = true;

            ws.Column(1).Width = 18;
            ws.Column(2).Width = 56;
            // Columns 3 and 4 hold the current and prior amounts named in the header row, so they
            // get equal widths.
            ws.Columns(3, 4).Width = 22;
            // Keeps every row up to and including the header row, title block included, in view
            // while scrolling.
            ws.SheetView.FreezeRows(headerRow);
            return name;
        }

        /// <summary>
        /// Adds one sheet for a disclosure definition and picks its layout from the definition's
        /// code. The checks run in this order: a matching asset schedule, the row-pairs code, a
        /// plain table when the definition has no comparison, the two formula-section codes, and
        /// otherwise the generic body. The first branch that matches returns, so the order of the
        /// checks decides which layout wins. companyName, entityAddress and yearsBlock are used
        /// only by the later branches.
        /// </summary>
        private static string AddDisclosureSheet(XLWorkbook wb, DisclosureDefinition d, string administrator, string organizationName, string reportTitle, string yearsBlock, string companyName, string entityAddress, int fiscalYearId)
        {
            // The requested name is one of two prefixes, chosen by IsSupplementarySchedule,
            // followed by the schedule number in invariant digits. UniqueSheetName's result is
            // both the name of the added sheet and the value returned.
            var name = UniqueSheetName(wb, (d.IsSupplementarySchedule ? Localization2.UiStrings.DQS() : Localization2.UiStrings.DQr()) + d.ScheduleNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
            IXLWorksheet ws = wb.Worksheets.Add(name);
            ws.RightToLeft = true;
            int r = WriteTitleBlock(ws, administrator, organizationName, d.DisplayName, reportTitle);

            // A null code is replaced by a fallback string before trimming. The result is
            // upper-cased with invariant rules, so surrounding whitespace and the stored letter
            // case do not affect the equality tests below.
            string code = (d.Code ?? Localization2.UiStrings.EmptyValueText()).Trim().ToUpperInvariant();
            // Five codes map to an asset schedule. Any other code yields null and falls through to
            // the later checks.
            UasStatementMap.Disclosures.AssetSchedule schedule = code == Localization2.UiStrings.DQs()
                ? UasStatementMap.Disclosures.PropertyPlantEquipment
                : code == Localization2.UiStrings.DQT() ? UasStatementMap.Disclosures.InvestmentProperty
                : code == Localization2.UiStrings.DQt() ? UasStatementMap.Disclosures.LeasedAssets
                : code == Localization2.UiStrings.DQU() ? UasStatementMap.Disclosures.BiologicalAssets
                : code == Localization2.UiStrings.DQu() ? UasStatementMap.Disclosures.IntangibleAssets
                : null;
            // The impairment block is included for every asset schedule except the one selected by
            // DQu().
            if (schedule != null) { WriteAssetSchedule(ws, r, schedule, code != Localization2.UiStrings.DQu()); return name; }
            if (code == Localization2.UiStrings.DQV()) { WriteRowPairs(ws, r); return name; }
            // Non-comparison definitions go to WriteDisclosureTable, which also gets the fiscal
            // year id. The two formula-section codes are excluded here so they still reach the
            // next branch even without comparison.
            if (!(d.ShowComparison) && code != Localization2.UiStrings.DQv() && code != Localization2.UiStrings.DQW()) { WriteDisclosureTable(ws, r, d, code, fiscalYearId); return name; }
            // The boolean tells WriteFormulaSection which of the two codes it is drawing.
            if (code == Localization2.UiStrings.DQv() || code == Localization2.UiStrings.DQW()) { WriteFormulaSection(ws, r, entityAddress, code == Localization2.UiStrings.DQv()); return name; }
            // Reached only when ShowComparison is set and the code matched none of the earlier
            // tests.
            WriteDisclosureBody(ws, r, d, code, yearsBlock, companyName, entityAddress);
            return name;
        }

        #endregion
        #region asset schedule

        // One asset schedule sheet: a total column plus one column per asset class, with the cost
        // block, the accumulated block and — when impairment applies — an impairment block down the side.
        private static void WriteAssetSchedule(IXLWorksheet ws, int r, UasStatementMap.Disclosures.AssetSchedule schedule, bool includeImpairment)
        {
            // The writer carries the worksheet, the current row and the row numbers of every
            // movement line. Its formatter methods can therefore be handed to WriteFormulaRow as
            // delegates.
            var writer = new AssetScheduleWriter();
            writer.worksheet = ws;
            writer.currentRow = r;
            writer.includeImpairment = includeImpairment;
            // Uses the coded non-aggregate columns. Only when none qualify does it fall back to
            // the active columns filtered by IsNonAggregate.
            var cols = schedule.Columns.Where(c => DelegateCache.Instance.IsNonAggregateCoded(c)).ToList();
            if (cols.Count == 0) cols = schedule.ActiveColumns.Where(c => DelegateCache.Instance.IsNonAggregate(c)).ToList();
            // The header has a label column, then the total column tagged with the schedule's
            // TotalCode, then one column per asset class tagged with its own code. Each tag is
            // built by joining localized pieces around the code.
            var headers = new List<string> { Localization2.UiStrings.DQw(), Localization2.UiStrings.DQX() + schedule.TotalCode + Localization2.UiStrings.EU() };
            foreach (var c in cols) headers.Add(c.HeaderName + Localization2.UiStrings.DQx() + c.Code + Localization2.UiStrings.EU());
            int hr = writer.currentRow;
            WriteHeaderRow(writer.worksheet, hr, headers.ToArray());
            writer.currentRow++;
            // colCount includes the label and total columns, so the asset-class columns run from 3
            // to colCount. With four asset classes there are six headers and the leaf range is C
            // to F.
            writer.colCount = headers.Count;
            writer.firstLeafCol = GetColumnLetter(3);
            writer.lastLeafCol = GetColumnLetter(writer.colCount);
            writer.inv = CultureInfo.InvariantCulture;

            // Caption row for the cost block. Only column 1 is filled and the band spans all
            // colCount columns. It is written directly, so currentRow is moved on by hand.
            writer.worksheet.Cell(writer.currentRow, 1).Value = Localization2.UiStrings.DQY();
            ApplyRowBand(writer.worksheet, writer.currentRow, writer.colCount, SectionBandBg, true, false);
            writer.currentRow++;
            // Each writer.WriteTotalRow writes one movement line at currentRow, moves currentRow
            // on and returns the row it used. The returned number is kept in a field named for
            // that line.
            writer.cOpen = writer.WriteTotalRow(Localization2.UiStrings.DQy());
            writer.cAdd = writer.WriteTotalRow(Localization2.UiStrings.DQZ());
            writer.cTrans = writer.WriteTotalRow(Localization2.UiStrings.DQz());
            writer.cDisp = writer.WriteTotalRow(Localization2.UiStrings.DqA());
            writer.cReval = writer.WriteTotalRow(Localization2.UiStrings.Dqa());
            // Must stay after the five movement rows. The formatter passed here is a method of the
            // same writer, so it can only refer to rows that are already recorded in its fields.
            writer.cClose = writer.WriteFormulaRow(Localization2.UiStrings.DqB(), writer.FormatCostRollForward, TotalBandBg, false);
            writer.worksheet.Cell(writer.currentRow, 1).Value = Localization2.UiStrings.Dqb();
            ApplyRowBand(writer.worksheet, writer.currentRow, writer.colCount, SectionBandBg, true, false);
            writer.currentRow++;
            // The accumulated block follows the same pattern: opening, charge and disposal rows,
            // then a closing row built by FormatDepreciationRollForward.
            writer.aOpen = writer.WriteTotalRow(Localization2.UiStrings.DqC());
            writer.accumDepCharge = writer.WriteTotalRow(Localization2.UiStrings.Dqc());
            writer.aDisp = writer.WriteTotalRow(Localization2.UiStrings.DqD());
            writer.aClose = writer.WriteFormulaRow(Localization2.UiStrings.Dqd(), writer.FormatDepreciationRollForward, TotalBandBg, false);
            // iOpen and iClose are zeroed so that, when there is no impairment block, they hold a
            // value that is never a worksheet row, because ClosedXML rows start at 1.
            writer.iOpen = 0;
            writer.iClose = 0;
            if (writer.includeImpairment)
            {
                // The formatter stores the additions and reversals rows itself and holds a
                // reference back to the writer for everything else. Its
                // FormatImpairmentRollForward can then be passed just like the writer's own
                // formatters.
                var impairment = new ImpairmentFormatter();
                impairment.FixedAssetWriterRef = writer;
                writer.worksheet.Cell(writer.currentRow, 1).Value = Localization2.UiStrings.DqE();
                ApplyRowBand(writer.worksheet, writer.currentRow, writer.colCount, SectionBandBg, true, false);
                writer.currentRow++;
                writer.iOpen = writer.WriteTotalRow(Localization2.UiStrings.Dqe());
                impairment.iAdd = writer.WriteTotalRow(Localization2.UiStrings.DqF());
                impairment.impairmentReversals = writer.WriteTotalRow(Localization2.UiStrings.Dqf());
                writer.iClose = writer.WriteFormulaRow(Localization2.UiStrings.DqG(), impairment.FormatImpairmentRollForward, TotalBandBg, false);
            }
            // The closing-balances and opening-balances rows come last because their formatters
            // may refer to the closing rows of every block above. The closing row is in the grand
            // band and bold; the opening row is in the net band.
            writer.WriteFormulaRow(Localization2.UiStrings.Dqg(), writer.FormatClosingBalances, GrandBandBg, true);
            writer.WriteFormulaRow(Localization2.UiStrings.DqH(), writer.FormatOpeningBalances, NetBandBg, false);

            writer.worksheet.Column(1).Width = 44;
            writer.worksheet.Columns(2, writer.colCount).Width = 18;
            // Freezes everything through the header row, title block included.
            writer.worksheet.SheetView.FreezeRows(hr);
        }

        #endregion

        /// <summary>
        /// Writes the comparison-style disclosure: a header row whose amount columns are headed by
        /// the organizationName and reportTitle arguments, followed by one of three layouts chosen
        /// by code. Two codes get fixed two-part layouts built from chart line lists. Every other
        /// code takes its lines from GetScheduleLines, and six of those codes add a follow-up row
        /// that combines the section total with extra rows. Each Write...Row call on the writer
        /// writes at currentRow, moves it on and returns the row it used.
        /// </summary>
        private static void WriteDisclosureBody(IXLWorksheet ws, int r, DisclosureDefinition d, string code, string organizationName, string reportTitle, string yearsBlock)
        {
            var writer = new DisclosureWriter();
            writer.worksheet = ws;
            writer.currentRow = r;
            var headers = new[] { Localization2.UiStrings.DAs(), Localization2.UiStrings.Dqh(), organizationName, reportTitle };
            int hr = writer.currentRow;
            WriteHeaderRow(writer.worksheet, hr, headers);
            writer.currentRow++;
            var inv = CultureInfo.InvariantCulture;
            // Writes two blocks in turn, each with a caption row, chart rows from one line list
            // and one extra two-column row, closed by WriteSectionRow. The first total uses the
            // total band and the second the grand band.
            if (code == Localization2.UiStrings.DqI())
            {
                // Caption rows are filled directly in column 2 and banded across columns 1 to 4,
                // so currentRow has to be advanced by hand after each one.
                writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.Dqi(); ApplyRowBand(writer.worksheet, writer.currentRow, 4, SectionBandBg, true, false);
                writer.currentRow++;
                // Select with ToList runs WriteChartRow for every line at once and in list order.
                // Without ToList, the rows would only be written when the sequence is enumerated.
                var libLines = UasStatementMap.Disclosures.LoansGrantedLines.Select(f => writer.WriteChartRow(f)).ToList();
                // Added to the list so that this extra row is included in the block total.
                libLines.Add(writer.WriteTwoColumnRow(Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.DqJ()));
                writer.WriteSectionRow(Localization2.UiStrings.Dqj(), libLines, TotalBandBg, false);
                writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.DqK(); ApplyRowBand(writer.worksheet, writer.currentRow, 4, SectionBandBg, true, false);
                writer.currentRow++;
                var agLines = UasStatementMap.Disclosures.LoansReceivedLines.Select(f => writer.WriteChartRowAlt(f)).ToList();
                agLines.Add(writer.WriteTwoColumnRow(Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.Dqk()));
                writer.WriteSectionRow(Localization2.UiStrings.DqL(), agLines, GrandBandBg, true);
            }
            else if (code == Localization2.UiStrings.Dql())
            {
                // Writes a debit block and a credit block, keeps both total rows, then adds a net
                // row whose formulas combine the two totals.
                writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.DqM();
                ApplyRowBand(writer.worksheet, writer.currentRow, 4, SectionBandBg, true, false);
                writer.currentRow++;
                var debitLines = UasStatementMap.Disclosures.ContraDebitLines.Select(f => writer.WriteChartRowSecond(f)).ToList();
                var totalDebit = writer.WriteSectionRow(Localization2.UiStrings.Dqm(), debitLines, TotalBandBg, false);
                writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.DqN();
                ApplyRowBand(writer.worksheet, writer.currentRow, 4, SectionBandBg, true, false);
                writer.currentRow++;
                var creditLines = UasStatementMap.Disclosures.ContraCreditLines.Select(f => writer.WriteChartRowThird(f)).ToList();
                var totalCredit = writer.WriteSectionRow(Localization2.UiStrings.Dqn(), creditLines, GrandBandBg, true);
                writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.DqO();
                ApplyRowBand(writer.worksheet, writer.currentRow, 4, NetBandBg, true, false);
                // Column 3 joins the two total rows with DPm() and column 4 with DPK(). With the
                // debit total on row 15 and the credit total on row 22, the column 3 text is
                // DBz(), 15, DPm(), 22.
                WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 3), Localization2.UiStrings.DBz() + totalDebit.ToString(inv) + Localization2.UiStrings.DPm() + totalCredit.ToString(inv), NetBandBg, false);
                WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 4), Localization2.UiStrings.Bev() + totalDebit.ToString(inv) + Localization2.UiStrings.DPK() + totalCredit.ToString(inv), NetBandBg, false);
                writer.currentRow++;
            }
            else
            {
                // The generic layout writes one row per (Sheet, Col) pair, then two extra rows,
                // then a total over all of them. For a code GetScheduleLines does not know, it
                // returns an empty list, so only the two extra rows and the total are written.
                var spec = GetScheduleLines(code);
                var rowRefs = new List<int>();
                foreach (var l in spec) rowRefs.Add(writer.WriteTwoColumnRow(l.Sheet, l.Col));
                rowRefs.Add(writer.WriteTwoColumnRow(Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.EmptyValueText()));
                rowRefs.Add(writer.WriteTwoColumnRow(Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.EmptyValueText()));
                // The last argument is false for the six codes that add a follow-up row below this
                // total and true for every other code.
                int total = writer.WriteSectionRow(Localization2.UiStrings.Dqo(), rowRefs, TotalBandBg, code != Localization2.UiStrings.DLv() && code != Localization2.UiStrings.DqP() && code != Localization2.UiStrings.Dqp() && code != Localization2.UiStrings.DqQ() && code != Localization2.UiStrings.Dqq() && code != Localization2.UiStrings.DqR());

                // Each follow-up branch writes its extra rows, then a grand-band row whose
                // formulas start from the section total and add the extra rows' numbers. With the
                // total on row 20 and extra rows 21 to 23, the column 3 text here is DBz(), 20,
                // DPm(), 21, DQQ(), 22, DQQ(), 23.
                if (code == Localization2.UiStrings.DLv())
                {
                    var r1 = writer.WriteTwoColumnRow(Localization2.UiStrings.Dqr(), Localization2.UiStrings.DqS());
                    var r2 = writer.WriteTwoColumnRow(Localization2.UiStrings.Dqs(), Localization2.UiStrings.DqT());
                    var r3 = writer.WriteTwoColumnRow(Localization2.UiStrings.Dqt(), Localization2.UiStrings.DqU());
                    writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.Dqu();
                    ApplyRowBand(writer.worksheet, writer.currentRow, 4, GrandBandBg, true, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 3), Localization2.UiStrings.DBz() + total.ToString(inv) + Localization2.UiStrings.DPm() + r1.ToString(inv) + Localization2.UiStrings.DQQ() + r2.ToString(inv) + Localization2.UiStrings.DQQ() + r3.ToString(inv), GrandBandBg, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 4), Localization2.UiStrings.Bev() + total.ToString(inv) + Localization2.UiStrings.DPK() + r1.ToString(inv) + Localization2.UiStrings.DQq() + r2.ToString(inv) + Localization2.UiStrings.DQq() + r3.ToString(inv), GrandBandBg, true);
                    // Moves two rows: one past the formula row and one left empty before the pair
                    // section. WritePairSection then moves currentRow itself through the ref.
                    writer.currentRow = writer.currentRow + 2;
                    WritePairSection(writer.worksheet, ref writer.currentRow, organizationName, reportTitle);
                }
                else if (code == Localization2.UiStrings.DqP())
                {
                    var employees = writer.WriteTwoColumnRow(Localization2.UiStrings.CAV(), Localization2.UiStrings.DqV());
                    var directors = writer.WriteTwoColumnRow(Localization2.UiStrings.Dqv(), Localization2.UiStrings.DqW());
                    writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.Dqw();
                    ApplyRowBand(writer.worksheet, writer.currentRow, 4, GrandBandBg, true, true);
                    // Both the employees row and the directors row are joined to the total with
                    // DPm() in column 3 and DPK() in column 4.
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 3), Localization2.UiStrings.DBz() + total.ToString(inv) + Localization2.UiStrings.DPm() + employees.ToString(inv) + Localization2.UiStrings.DPm() + directors.ToString(inv), GrandBandBg, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 4), Localization2.UiStrings.Bev() + total.ToString(inv) + Localization2.UiStrings.DPK() + employees.ToString(inv) + Localization2.UiStrings.DPK() + directors.ToString(inv), GrandBandBg, true);
                    writer.currentRow++;
                    // The returned row number is discarded because no formula refers to this
                    // trailing row.
                    writer.WriteTwoColumnRow(Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.DqX());
                }
                else if (code == Localization2.UiStrings.Dqp())
                {
                    // Same shape as the branches above, with a single extra row joined once to the
                    // total.
                    var nominal = writer.WriteTwoColumnRow(Localization2.UiStrings.Dqx(), Localization2.UiStrings.DqY());
                    writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.Dqy();
                    ApplyRowBand(writer.worksheet, writer.currentRow, 4, GrandBandBg, true, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 3), Localization2.UiStrings.DBz() + total.ToString(inv) + Localization2.UiStrings.DPm() + nominal.ToString(inv), GrandBandBg, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 4), Localization2.UiStrings.Bev() + total.ToString(inv) + Localization2.UiStrings.DPK() + nominal.ToString(inv), GrandBandBg, true);
                    writer.currentRow++;
                }
                else if (code == Localization2.UiStrings.DqQ())
                {
                    var credit = writer.WriteTwoColumnRow(Localization2.UiStrings.DqZ(), Localization2.UiStrings.Dqz());
                    writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.DRA();
                    ApplyRowBand(writer.worksheet, writer.currentRow, 4, GrandBandBg, true, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 3), Localization2.UiStrings.DBz() + total.ToString(inv) + Localization2.UiStrings.DPm() + credit.ToString(inv), GrandBandBg, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 4), Localization2.UiStrings.Bev() + total.ToString(inv) + Localization2.UiStrings.DPK() + credit.ToString(inv), GrandBandBg, true);
                    // Leaves one empty row after the formula row. WriteAmountSection then writes
                    // from there using yearsBlock and advances currentRow through the ref.
                    writer.currentRow = writer.currentRow + 2;
                    WriteAmountSection(writer.worksheet, ref writer.currentRow, yearsBlock);
                }
                else if (code == Localization2.UiStrings.Dqq())
                {
                    var unpaid = writer.WriteTwoColumnRow(Localization2.UiStrings.DRa(), Localization2.UiStrings.DRB());
                    writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.DRb();
                    ApplyRowBand(writer.worksheet, writer.currentRow, 4, GrandBandBg, true, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 3), Localization2.UiStrings.DBz() + total.ToString(inv) + Localization2.UiStrings.DPm() + unpaid.ToString(inv), GrandBandBg, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 4), Localization2.UiStrings.Bev() + total.ToString(inv) + Localization2.UiStrings.DPK() + unpaid.ToString(inv), GrandBandBg, true);
                    writer.currentRow++;
                }
                else if (code == Localization2.UiStrings.DqR())
                {
                    var usedCredit = writer.WriteTwoColumnRow(Localization2.UiStrings.DRC(), Localization2.UiStrings.DRc());
                    writer.worksheet.Cell(writer.currentRow, 2).Value = Localization2.UiStrings.DRD();
                    ApplyRowBand(writer.worksheet, writer.currentRow, 4, GrandBandBg, true, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 3), Localization2.UiStrings.DBz() + total.ToString(inv) + Localization2.UiStrings.DPm() + usedCredit.ToString(inv), GrandBandBg, true);
                    WriteFormulaCell(writer.worksheet.Cell(writer.currentRow, 4), Localization2.UiStrings.Bev() + total.ToString(inv) + Localization2.UiStrings.DPK() + usedCredit.ToString(inv), GrandBandBg, true);
                    writer.currentRow++;
                }
            }

            writer.worksheet.Column(1).Width = 16; writer.worksheet.Column(2).Width = 52; writer.worksheet.Columns(3, 4).Width = 22;
            // Freezes everything through the header row.
            writer.worksheet.SheetView.FreezeRows(hr);
        }

        /// <summary>
        /// Maps a disclosure code to the (Sheet, Col) pairs of its chart lines, which
        /// WriteDisclosureBody writes as the two text columns of each row. Two pairs of codes share
        /// a list, and the investment code builds its pairs directly. A code that matches no branch
        /// leaves list null and yields an empty list.
        /// </summary>
        private static System.Collections.Generic.List<(string Sheet, string Col)> GetScheduleLines(string p)
        {
            IEnumerable<ChartFamily> list = null;
            if (p == Localization2.UiStrings.DRd())
                list = UasStatementMap.Disclosures.CapexLines;
            else if (p == Localization2.UiStrings.DLv())
                list = UasStatementMap.Disclosures.InventoryPossessionLines.Concat(new[] { UasStatementMap.Disclosures.InventoryLettersOfCredit });
            else if (p == Localization2.UiStrings.DqP() || p == Localization2.UiStrings.DRF())
                list = UasStatementMap.Disclosures.ReceivableLines.Concat(new[] { UasStatementMap.Disclosures.ReceivablesRejectedCheques });
            else if (p == Localization2.UiStrings.Dqp())
                list = UasStatementMap.Disclosures.CashLines.Where(f => DelegateCache.Instance.HasFirstNotDefault(f));
            else if (p == Localization2.UiStrings.DRf())
            {
                // Investment rows are built here and returned directly, so the common filter at
                // the end does not apply to them. Instead, each entry with a blank First is
                // skipped.
                var rows = new System.Collections.Generic.List<(string Sheet, string Col)>();
                foreach (var n2 in UasStatementMap.Disclosures.InvestmentNetLines)
                {
                    if (!string.IsNullOrWhiteSpace(n2.Asset?.First)) rows.Add((n2.Asset.First, n2.Title));
                    // Each net line gives up to two rows: its asset with the line title, and its
                    // contra with the contra title after the DRi() prefix. A null Asset or Contra
                    // makes the ?. check come out blank, so that row is skipped.
                    if (!string.IsNullOrWhiteSpace(n2.Contra?.First)) rows.Add((n2.Contra.First, Localization2.UiStrings.DRi() + n2.Contra.Title));
                }
                foreach (var f in UasStatementMap.Disclosures.InvestmentAssociateLines)
                {
                    if (!string.IsNullOrWhiteSpace(f.First)) rows.Add((f.First, f.Title));
                }
                return rows;
            }
            else if (p == Localization2.UiStrings.DRe() || p == Localization2.UiStrings.DRg())
                list = UasStatementMap.Disclosures.PayableLines;
            else if (p == Localization2.UiStrings.DRE())
                list = UasStatementMap.Disclosures.DividendLines;
            else if (p == Localization2.UiStrings.DqQ())
                list = UasStatementMap.Disclosures.ProvisionLines.Where(f => DelegateCache.Instance.HasFirstValue(f));
            else if (p == Localization2.UiStrings.Dqq())
                list = UasStatementMap.Disclosures.SalaryLines;
            else if (p == Localization2.UiStrings.DRI())
                list = UasStatementMap.Disclosures.GoodsSupplyLines;
            else if (p == Localization2.UiStrings.DRh())
                list = UasStatementMap.Disclosures.ServiceSupplyLines;
            else if (p == Localization2.UiStrings.DRG())
                list = UasStatementMap.Disclosures.OtherUseLines;
            else if (p == Localization2.UiStrings.DqR())
                list = UasStatementMap.Disclosures.ActivityRevenueLines;
            else if (p == Localization2.UiStrings.DRH())
                list = UasStatementMap.Disclosures.OtherRevenueLines;

            // Keeps the lines that pass HasFirstValueNonNull and converts each one with
            // ToFirstTitleTuple. When no branch matched, a new empty list is returned.
            return list != null
                ? list.Where(f => DelegateCache.Instance.HasFirstValueNonNull(f)).Select(f => DelegateCache.Instance.ToFirstTitleTuple(f)).ToList()
                : new System.Collections.Generic.List<(string Sheet, string Col)>();
        }
    }
}
