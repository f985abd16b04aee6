/*
 * Holds the helper objects that the financial package Excel export uses to write worksheets with
 * ClosedXML. Small holder classes keep row numbers that were recorded while rows were written.
 * Their Format methods take a column letter and return formula text, so they can be passed as
 * Func<string, string> to the WriteFormulaRow methods, which call them once per amount column. The
 * writer classes keep a currentRow cursor: each Write call fills that row, moves the cursor on,
 * and returns the row it wrote. ExportContext gathers the options, fiscal dates, workbook and
 * shared results, and the section classes read from it to fetch a statement's data, store it in
 * the collected set and write it with WriteTableSheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using ClosedXML.Excel;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Builders;
using RalveDor.Classes;

namespace RalveDor.AppReports.Common
{
    public sealed partial class FinancialPackageExcelService
    {
        /// <summary>
        /// Pairs static delegate fields with instance methods of matching signatures on the single
        /// Instance object: comparisons, filters, selectors and identity projections over the
        /// export's definition types.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache
        {
            /// <summary>
            /// The static fields below are typed to match the instance methods of this class: each
            /// comparison, filter or selector has a method of the same shape.
            /// </summary>
            public static Comparison<DisclosureDefinition> DisclosureComparison;
            public static Func<string, bool> NonBlankFilter;
            public static Func<ReconciliationCheck, int> ReconciliationRankSelector;
            public static Func<ReconciliationCheck, FinancialStatementValidationSeverity> CheckSeveritySelector;
            public static Comparison<FinancialPackageSignatureSlot> SignatureSlotComparison;
            public static Func<UasStatementMap.BalanceSheet.NetDef, int> NetDefGrossSelector;
            public static Func<UasStatementMap.BalanceSheet.NetDef, UasStatementMap.BalanceSheet.NetDef> NetDefIdentity;
            public static Func<UasStatementMap.EquityChanges.LeafDef, string> LeafKeySelector;
            public static Func<UasStatementMap.EquityChanges.LeafDef, UasStatementMap.EquityChanges.LeafDef> LeafIdentity;
            public static Func<UasStatementMap.EquityChanges.AggregateDef, string> AggregateKeySelector;
            public static Func<UasStatementMap.EquityChanges.AggregateDef, UasStatementMap.EquityChanges.AggregateDef> AggregateIdentity;
            public static Func<ValueTuple<string, int>, int> TupleRankSelector;
            public static Func<UasStatementMap.Disclosures.AssetColumn, bool> AssetCodedFilter;
            public static Func<UasStatementMap.Disclosures.AssetColumn, bool> AssetNonAggregateFilter;
            public static Func<RalveDor.AppClasses.Accounts.Chart.ChartFamily, bool> ChartFirstNotDefaultFilter;
            public static Func<RalveDor.AppClasses.Accounts.Chart.ChartFamily, bool> ChartFirstNonBlankFilter;
            public static Func<RalveDor.AppClasses.Accounts.Chart.ChartFamily, bool> ChartFirstNonNullBlankFilter;
            public static Func<RalveDor.AppClasses.Accounts.Chart.ChartFamily, ValueTuple<string, string>> ChartTitleSelector;
            public static Func<DisclosureColumnDefinition, bool> DataColumnFilter;
            public static Predicate<DisclosureColumnDefinition> DataColumnPredicate;
            public static Func<UasStatementMap.Disclosures.FixedCapitalRow, ValueTuple<string, string>> FixedCapitalLabelSelector;
            /// <summary>
            /// The single shared instance whose methods supply the behaviour for the delegate
            /// fields above.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Orders disclosures by schedule number, then puts the main schedule before its
            /// supplementary one. A null side counts as schedule 0 and not supplementary. For
            /// example, 2 sorts before 10 because the comparison is numeric, and a main schedule 3
            /// (rank 0) sorts before a supplementary schedule 3 (rank 1).
            /// </summary>
            internal int CompareDisclosures(DisclosureDefinition left, DisclosureDefinition right)
            {
                int leftNumber = left?.ScheduleNumber ?? 0;
                int result = leftNumber.CompareTo(right?.ScheduleNumber ?? 0);
                if (result != 0)
                    return result;
                // This tie-break runs only when both schedule numbers are equal. It maps the flag
                // to 0 or 1 so that int.CompareTo gives a consistent result.
                int leftSupplementary = (left?.IsSupplementarySchedule ?? false) ? 1 : 0;
                return leftSupplementary.CompareTo((right?.IsSupplementarySchedule ?? false) ? 1 : 0);
            }

            internal bool IsNonBlank(string value)
            {
                return !string.IsNullOrWhiteSpace(value);
            }

            /// <summary>
            /// Ranks checks for ordering: a non-skipped failure gives 0, a non-skipped pass gives
            /// 1, and any skipped check gives 2. IsSkipped is tested first, so a skipped check
            /// ranks 2 even if IsFailure is also set. An ascending sort therefore lists failures
            /// first and skipped checks last.
            /// </summary>
            internal int ReconciliationRank(ReconciliationCheck check)
            {
                if (!check.IsSkipped)
                    return check.IsFailure ? 0 : 1;
                return 2;
            }

            internal FinancialStatementValidationSeverity GetCheckSeverity(ReconciliationCheck check)
            {
                return check.Severity;
            }

            /// <summary>
            /// Orders signature slots by SortOrder alone, so slots with equal SortOrder compare as
            /// equal. Both arguments are dereferenced, so neither may be null.
            /// </summary>
            internal int CompareSignatureSlots(FinancialPackageSignatureSlot left, FinancialPackageSignatureSlot right)
            {
                return left.SortOrder.CompareTo(right.SortOrder);
            }

            /// <summary>
            /// Key selector that returns the gross code of a balance sheet net definition. It is
            /// paired with IdentityNetDef, matching the key and element selectors a dictionary
            /// builder takes.
            /// </summary>
            internal int GetGrossCode(UasStatementMap.BalanceSheet.NetDef definition)
            {
                return definition.GrossCode;
            }

            internal UasStatementMap.BalanceSheet.NetDef IdentityNetDef(UasStatementMap.BalanceSheet.NetDef definition)
            {
                return definition;
            }

            /// <summary>
            /// Key selector for equity-changes leaf definitions. It is paired with IdentityLeafDef
            /// as the element selector.
            /// </summary>
            internal string GetLeafKey(UasStatementMap.EquityChanges.LeafDef definition)
            {
                return definition.Key;
            }

            internal UasStatementMap.EquityChanges.LeafDef IdentityLeafDef(UasStatementMap.EquityChanges.LeafDef definition)
            {
                return definition;
            }

            /// <summary>
            /// Key selector for equity-changes aggregate definitions. It is paired with
            /// IdentityAggregateDef.
            /// </summary>
            internal string GetAggregateKey(UasStatementMap.EquityChanges.AggregateDef definition)
            {
                return definition.Key;
            }

            internal UasStatementMap.EquityChanges.AggregateDef IdentityAggregateDef(UasStatementMap.EquityChanges.AggregateDef definition)
            {
                return definition;
            }

            /// <summary>
            /// Gives 1 when the tuple's string equals the localized preferred key and 0 otherwise.
            /// An ascending sort on this rank therefore moves matching tuples after all others. The
            /// match uses ordinal, case-sensitive string equality.
            /// </summary>
            internal int RankTupleByKey(ValueTuple<string, int> item)
            {
                return item.Item1 == Localization2.UiStrings.PreferredTupleKey() ? 1 : 0;
            }

            /// <summary>
            /// Keeps only asset columns that are not aggregates and have a code that is not blank.
            /// An aggregate column is rejected even if it has a code.
            /// </summary>
            internal bool IsNonAggregateCoded(UasStatementMap.Disclosures.AssetColumn column)
            {
                return !column.IsAggregate && !string.IsNullOrWhiteSpace(column.Code);
            }

            /// <summary>
            /// Looser version of the filter above: it rejects only aggregate columns and ignores
            /// the code.
            /// </summary>
            internal bool IsNonAggregate(UasStatementMap.Disclosures.AssetColumn column)
            {
                return !column.IsAggregate;
            }

            /// <summary>
            /// True when the family's First value differs from the localized default family code. A
            /// null First also passes, because string inequality is used.
            /// </summary>
            internal bool HasFirstNotDefault(RalveDor.AppClasses.Accounts.Chart.ChartFamily family)
            {
                return family.First != Localization2.UiStrings.DefaultFamilyCode();
            }

            /// <summary>
            /// Rejects a null, empty or whitespace First. It dereferences family, so a null family
            /// throws here. HasFirstValueNonNull below is the variant that tolerates a null family.
            /// </summary>
            internal bool HasFirstValue(RalveDor.AppClasses.Accounts.Chart.ChartFamily family)
            {
                return !string.IsNullOrWhiteSpace(family.First);
            }

            internal bool HasFirstValueNonNull(RalveDor.AppClasses.Accounts.Chart.ChartFamily family)
            {
                return family != null && !string.IsNullOrWhiteSpace(family.First);
            }

            /// <summary>
            /// Projects a chart family to a (First, Title) pair, the same code-and-title pair that
            /// the DisclosureWriter chart rows write.
            /// </summary>
            internal ValueTuple<string, string> ToFirstTitleTuple(RalveDor.AppClasses.Accounts.Chart.ChartFamily family)
            {
                return new ValueTuple<string, string>(family.First, family.Title);
            }

            /// <summary>
            /// Treats null columns and button columns as non-data, so only real field columns pass.
            /// </summary>
            internal bool IsDataColumn(DisclosureColumnDefinition column)
            {
                return column != null && !column.IsButtonColumn;
            }

            /// <summary>
            /// Matches the column's FieldName against the localized target field name, ignoring
            /// case. Unlike IsDataColumn, it does not guard against a null column.
            /// </summary>
            internal bool IsFieldNamed(DisclosureColumnDefinition column)
            {
                return string.Equals(column.FieldName, Localization2.UiStrings.TargetFieldName(), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Builds a (code, title) label for a fixed capital row. It prefers the completed
            /// family's First, then the capex family's First, then the empty-value text. Only a
            /// null code triggers the fallback: if Completed exists but its First is null, Capex is
            /// used, while a blank but non-null First is kept as is.
            /// </summary>
            internal ValueTuple<string, string> GetFixedCapitalLabel(UasStatementMap.Disclosures.FixedCapitalRow row)
            {
                string code = row.Completed?.First;
                if (code == null)
                    code = row.Capex?.First ?? Localization2.UiStrings.EmptyValueText();
                return new ValueTuple<string, string>(code, row.Title);
            }
        }

        /// <summary>
        /// Builds an A1-style cell reference from a stored column letter and a row. For example,
        /// colLetter "D" and row 12 give "D12". The invariant culture keeps the row digits free of
        /// culture-specific formatting.
        /// </summary>
        private sealed class CellAddressBuilder
        {
            public string colLetter;

            internal string BuildAddress(int row)
            {
                return colLetter + row.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Writes the balance sheet layout row by row from currentRow. It records the rows of
        /// section totals and grand totals in its fields so that its Format methods can turn them
        /// into formulas. Those methods read the fields each time they are called, so every row
        /// they refer to must be recorded before the matching formula row is written.
        /// </summary>
        private sealed class BalanceSheetWriter
        {
            /// <summary>
            /// Maps a note number to its description text. GetDescription uses it.
            /// </summary>
            public IReadOnlyDictionary<int, string> discMap;
            public IXLWorksheet worksheet;
            public int currentRow;
            public CultureInfo inv;
            /// <summary>
            /// Rows of each asset section total. The asset total formula combines these rows in
            /// each amount column.
            /// </summary>
            public List<int> assetSectionTotals;
            public int totalAssetsRow;
            public int regDebitTotalRow;
            public List<int> liabilitySectionTotals;
            public int totalLiabEquityRow;
            public int regCreditTotalRow;
            public Func<string, string> AssetSectionFormatter;
            public Func<string, string> AssetTotalFormatter;
            public Func<string, string> LiabilitySectionFormatter;
            public Func<string, string> LiabilityTotalFormatter;

            /// <summary>
            /// Returns the empty-value text instead of throwing when the note number has no entry
            /// in discMap.
            /// </summary>
            internal string GetDescription(int noteNumber)
            {
                string description;
                if (!discMap.TryGetValue(noteNumber, out description))
                    return Localization2.UiStrings.EmptyValueText();
                return description;
            }

            /// <summary>
            /// Writes a note heading: the note number, centred, in column 2 and the title in column
            /// 3, with the section band over five columns. It then advances the cursor without
            /// returning the row.
            /// </summary>
            internal void WriteNoteRow(int noteNumber, string title)
            {
                worksheet.Cell(currentRow, 2).Value = noteNumber.ToString(inv);
                worksheet.Cell(currentRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(currentRow, 3).Value = title;
                ApplyRowBand(worksheet, currentRow, 5, SectionBandBg, true, false);
                currentRow++;
            }

            /// <summary>
            /// Writes a detail line with code, note and label in columns 1 to 3; any null is
            /// replaced by the empty-value text. A positive indent shifts only the label; zero or a
            /// negative value leaves it flush. Columns 4 and 5 receive only the amount style, no
            /// value. The post-increment returns the row just written: with currentRow at 10 it
            /// returns 10 and the next write goes to 11.
            /// </summary>
            internal int WriteThreeColumnRow(string code, string note, string label, int indent = 0)
            {
                worksheet.Cell(currentRow, 1).Value = code ?? Localization2.UiStrings.EmptyValueText();
                worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(currentRow, 2).Value = note ?? Localization2.UiStrings.EmptyValueText();
                worksheet.Cell(currentRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(currentRow, 3).Value = label ?? Localization2.UiStrings.EmptyValueText();
                if (indent > 0)
                    worksheet.Cell(currentRow, 3).Style.Alignment.Indent = indent;
                for (int col = 1; col <= 3; col++)
                    worksheet.Cell(currentRow, col).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                ApplyAmountCellStyle(worksheet.Cell(currentRow, 4));
                ApplyAmountCellStyle(worksheet.Cell(currentRow, 5));
                return currentRow++;
            }

            /// <summary>
            /// Writes a labelled formula row. The formula delegate is called twice, once with the
            /// column 4 letter and once with the column 5 letter, so one Format method yields the
            /// formula for both amount columns. The method returns the row written so that later
            /// totals can refer to it.
            /// </summary>
            internal int WriteFormulaRow(string label, Func<string, string> formula, XLColor fill, bool bold = false)
            {
                worksheet.Cell(currentRow, 3).Value = label;
                ApplyRowBand(worksheet, currentRow, 5, fill, true, bold);
                WriteFormulaCell(worksheet.Cell(currentRow, 4), formula(Localization2.UiStrings.Column4Letter()), fill, bold);
                WriteFormulaCell(worksheet.Cell(currentRow, 5), formula(Localization2.UiStrings.Column5Letter()), fill, bold);
                return currentRow++;
            }

            internal string FormatAssetSectionTotal(string col)
            {
                return JoinColumnReferences(col, assetSectionTotals);
            }

            /// <summary>
            /// Fills the total-check format with the amount column and the rows of the total assets
            /// and the regulatory debit total. Both row fields must already be set when this runs.
            /// </summary>
            internal string FormatAssetGrandTotal(string col)
            {
                return string.Format(Localization2.UiStrings.TotalCheckFormat(), col, totalAssetsRow, col, regDebitTotalRow);
            }

            internal string FormatLiabilitySectionTotal(string col)
            {
                return JoinColumnReferences(col, liabilitySectionTotals);
            }

            internal string FormatLiabilityGrandTotal(string col)
            {
                return string.Format(Localization2.UiStrings.TotalCheckFormat(), col, totalLiabEquityRow, col, regCreditTotalRow);
            }

            /// <summary>
            /// Fills the two-cell difference format with the total assets row and the total
            /// liabilities and equity row in the same column, giving the row that compares the two
            /// sides.
            /// </summary>
            internal string FormatBalanceCheck(string col)
            {
                return string.Format(Localization2.UiStrings.TwoCellDifferenceFormat(), col, totalAssetsRow, col, totalLiabEquityRow);
            }
        }

        /// <summary>
        /// Keeps the component rows of one section. FormatSectionTotal, passed as a formula
        /// delegate, combines those rows in whichever column letter it receives.
        /// </summary>
        private sealed class SectionBlock
        {
            public List<int> sectionComponentRows;

            internal string FormatSectionTotal(string col)
            {
                return JoinColumnReferences(col, sectionComponentRows);
            }
        }

        /// <summary>
        /// Formula source for the intangible assets total. It joins the intangible rows in the
        /// given column and passes them, together with the amortisation row in the same column, to
        /// the sum-minus-cell format.
        /// </summary>
        private sealed class IntangibleTotalFormatter
        {
            public List<int> intangRows;
            public int amortRow;

            internal string FormatIntangibleTotal(string col)
            {
                return string.Format(Localization2.UiStrings.SumMinusCellFormat(), JoinColumnReferences(col, intangRows), col, amortRow);
            }
        }

        /// <summary>
        /// Formula source for a net total built from a gross row, a rejected row and a list of
        /// contra rows, all taken in the same column letter.
        /// </summary>
        private sealed class ContraTotalFormatter
        {
            public int rGross;
            public int rejectedRow;
            public List<int> contraRows;

            internal string FormatContraTotal(string col)
            {
                return string.Format(Localization2.UiStrings.GrossLessRejectsAndContraFormat(), col, rGross, col, rejectedRow, JoinColumnReferences(col, contraRows));
            }
        }

        /// <summary>
        /// Formula source for a gross line less its contra rows. It is the same as
        /// ContraTotalFormatter but without the rejected row.
        /// </summary>
        private sealed class ContraNetBlock
        {
            public int grossR;
            public List<int> cRows;

            internal string FormatGrossTotal(string col)
            {
                return string.Format(Localization2.UiStrings.GrossLessContraFormat(), col, grossR, JoinColumnReferences(col, cRows));
            }
        }

        /// <summary>
        /// Gathers every liability and equity row that the combined liabilities and equity total
        /// refers to.
        /// </summary>
        private sealed class LiabilitiesAndEquityFormatter
        {
            public List<int> allLiabAndEq;

            internal string FormatLiabilitiesAndEquityTotal(string col)
            {
                return JoinColumnReferences(col, allLiabAndEq);
            }
        }

        /// <summary>
        /// Looks up the sheet row that was written for an equity key. The indexer throws
        /// KeyNotFoundException for a key that was never recorded, so a key must be added to
        /// rowByKey before it is looked up.
        /// </summary>
        private sealed class EquityRowTracker
        {
            public Dictionary<string, int> rowByKey;
            public Func<string, int> KeyToRowSelector;

            internal int GetRowByKey(string key)
            {
                return rowByKey[key];
            }
        }

        /// <summary>
        /// Writes a fixed asset movement schedule in which columns 2 to colCount hold amounts. It
        /// records the rows of the cost, accumulated depreciation and impairment sections (the c, a
        /// and i prefixed fields) so that the roll-forward and net balance formulas can refer to
        /// them.
        /// </summary>
        private sealed class AssetScheduleWriter
        {
            public IXLWorksheet worksheet;
            public int currentRow;
            public CultureInfo inv;
            /// <summary>
            /// Letters of the first and last leaf columns. A row total spans from the first to the
            /// last of these columns.
            /// </summary>
            public string firstLeafCol;
            public string lastLeafCol;
            public int colCount;
            public int cOpen;
            public int cAdd;
            public int cTrans;
            public int cDisp;
            public int cReval;
            public int aOpen;
            public int accumDepCharge;
            public int aDisp;
            public int iOpen;
            public bool includeImpairment;
            public int cClose;
            public int aClose;
            public int iClose;

            /// <summary>
            /// Writes a row whose column 2 holds a formula over the range from firstLeafCol to
            /// lastLeafCol on the same row. The row number is inserted at both ends of the range.
            /// Columns 3 to colCount get only the amount style, to be filled by later writes. The
            /// method returns the written row.
            /// </summary>
            internal int WriteTotalRow(string label)
            {
                worksheet.Cell(currentRow, 1).Value = label;
                worksheet.Cell(currentRow, 1).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                string rowText = currentRow.ToString(inv);
                WriteFormulaCell(worksheet.Cell(currentRow, 2),
                    Localization2.UiStrings.SumFormulaPrefix() + firstLeafCol + rowText + Localization2.UiStrings.ColonSuffix() + lastLeafCol + rowText + Localization2.UiStrings.ClosingParenthesis(),
                    TotalBandBg, false);
                for (int col = 3; col <= colCount; col++)
                    ApplyAmountCellStyle(worksheet.Cell(currentRow, col));
                return currentRow++;
            }

            /// <summary>
            /// Unlike the balance sheet version, this calls the formula delegate once for every
            /// column from 2 to colCount, converting each column index to its letter, so one Format
            /// method produces the whole row.
            /// </summary>
            internal int WriteFormulaRow(string label, Func<string, string> formula, XLColor fill, bool bold = false)
            {
                worksheet.Cell(currentRow, 1).Value = label;
                ApplyRowBand(worksheet, currentRow, colCount, fill, true, bold);
                for (int col = 2; col <= colCount; col++)
                {
                    string letter = GetColumnLetter(col);
                    WriteFormulaCell(worksheet.Cell(currentRow, col), formula(letter), fill, bold);
                }
                return currentRow++;
            }

            /// <summary>
            /// Cost roll-forward: it fills the format with the opening, additions, transfers,
            /// disposals and revaluation rows of one column. All five row fields must be set before
            /// the closing cost row is written.
            /// </summary>
            internal string FormatCostRollForward(string col)
            {
                return string.Format(Localization2.UiStrings.CostRollForwardFormat(), col, cOpen, col, cAdd, col, cTrans, col, cDisp, col, cReval);
            }

            /// <summary>
            /// Accumulated depreciation roll-forward from the opening, charge and disposal rows in
            /// the same column.
            /// </summary>
            internal string FormatDepreciationRollForward(string col)
            {
                return string.Format(Localization2.UiStrings.ThreeCellRollForwardFormat(), col, aOpen, col, accumDepCharge, col, aDisp);
            }

            /// <summary>
            /// The net closing balance uses cost and accumulated depreciation. When
            /// includeImpairment is set, it also uses the closing impairment row, so iClose only
            /// matters in that case.
            /// </summary>
            internal string FormatClosingBalances(string col)
            {
                if (!includeImpairment)
                    return string.Format(Localization2.UiStrings.TwoCellDifferenceFormat(), col, cClose, col, aClose);
                return string.Format(Localization2.UiStrings.ThreeCellNetFormat(), col, cClose, col, aClose, col, iClose);
            }

            /// <summary>
            /// Mirrors FormatClosingBalances with the opening rows, so the opening and closing net
            /// lines agree in shape.
            /// </summary>
            internal string FormatOpeningBalances(string col)
            {
                if (!includeImpairment)
                    return string.Format(Localization2.UiStrings.TwoCellDifferenceFormat(), col, cOpen, col, aOpen);
                return string.Format(Localization2.UiStrings.ThreeCellNetFormat(), col, cOpen, col, aOpen, col, iOpen);
            }
        }

        /// <summary>
        /// Formula source for the impairment roll-forward. It takes the opening impairment row from
        /// the linked AssetScheduleWriter, so FixedAssetWriterRef must be set and its iOpen
        /// recorded before this runs.
        /// </summary>
        private sealed class ImpairmentFormatter
        {
            public int iAdd;
            public int impairmentReversals;
            public AssetScheduleWriter FixedAssetWriterRef;

            internal string FormatImpairmentRollForward(string col)
            {
                return string.Format(Localization2.UiStrings.ThreeCellRollForwardFormat(), col, FixedAssetWriterRef.iOpen, col, iAdd, col, impairmentReversals);
            }
        }

        /// <summary>
        /// Writes disclosure rows on a four-column layout: code in column 1, title in column 2,
        /// amounts in columns 3 and 4. It uses the same write-then-advance cursor as the other
        /// writers.
        /// </summary>
        private sealed class DisclosureWriter
        {
            public IXLWorksheet worksheet;
            public int currentRow;

            /// <summary>
            /// Nulls in code or title become the empty-value text. Both text cells get a hair
            /// bottom border and the two amount cells get the amount style. The method returns the
            /// written row.
            /// </summary>
            internal int WriteTwoColumnRow(string code, string title)
            {
                worksheet.Cell(currentRow, 1).Value = code ?? Localization2.UiStrings.EmptyValueText();
                worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(currentRow, 2).Value = title ?? Localization2.UiStrings.EmptyValueText();
                worksheet.Cell(currentRow, 1).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                worksheet.Cell(currentRow, 2).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                ApplyAmountCellStyle(worksheet.Cell(currentRow, 3));
                ApplyAmountCellStyle(worksheet.Cell(currentRow, 4));
                return currentRow++;
            }

            /// <summary>
            /// Writes a section subtotal. The caller supplies the component rows, which are joined
            /// once with the column 3 letter and once with the column 4 letter, so both amount
            /// columns combine the same rows.
            /// </summary>
            internal int WriteSectionRow(string label, IEnumerable<int> rows, XLColor fill, bool bold = true)
            {
                worksheet.Cell(currentRow, 2).Value = label;
                ApplyRowBand(worksheet, currentRow, 4, fill, true, bold);
                WriteFormulaCell(worksheet.Cell(currentRow, 3), JoinColumnReferences(Localization2.UiStrings.Column3Letter(), rows), fill, bold);
                WriteFormulaCell(worksheet.Cell(currentRow, 4), JoinColumnReferences(Localization2.UiStrings.Column4Letter(), rows), fill, bold);
                return currentRow++;
            }

            /// <summary>
            /// Writes a chart family as a disclosure row, with First as the code and Title as the
            /// title. The Alt, Second and Third variants below do the same.
            /// </summary>
            internal int WriteChartRow(RalveDor.AppClasses.Accounts.Chart.ChartFamily family)
            {
                return WriteTwoColumnRow(family.First, family.Title);
            }

            internal int WriteChartRowAlt(RalveDor.AppClasses.Accounts.Chart.ChartFamily family)
            {
                return WriteTwoColumnRow(family.First, family.Title);
            }

            internal int WriteChartRowSecond(RalveDor.AppClasses.Accounts.Chart.ChartFamily family)
            {
                return WriteTwoColumnRow(family.First, family.Title);
            }

            internal int WriteChartRowThird(RalveDor.AppClasses.Accounts.Chart.ChartFamily family)
            {
                return WriteTwoColumnRow(family.First, family.Title);
            }
        }

        /// <summary>
        /// Builds the header text of a disclosure column from the caption, else the field name,
        /// else the empty-value text, and replaces the caption break token with the separator.
        /// </summary>
        private sealed class CaptionFormatter
        {
            public string code;
            public CultureInfo inv;
            public int currentYear;

            internal string FormatColumnCaption(DisclosureColumnDefinition column)
            {
                string caption = (column.Caption ?? column.FieldName ?? Localization2.UiStrings.EmptyValueText())
                    .Replace(Localization2.UiStrings.CaptionBreakToken(), Localization2.UiStrings.CaptionSeparator());
                // Only the multi-year schedule replaces year placeholders. Placeholder n becomes
                // currentYear - 5 + n, so placeholders 1 to 5 become the five years ending at
                // currentYear: with currentYear Y, placeholder 1 becomes Y-4 and placeholder 5
                // becomes Y.
                if (code == Localization2.UiStrings.MultiYearScheduleCode())
                {
                    for (int year = 1; year <= 5; year++)
                    {
                        caption = caption.Replace(Localization2.UiStrings.YearPlaceholderPrefix() + year.ToString(inv), (currentYear - 5 + year).ToString(inv));
                    }
                }
                return caption;
            }
        }

        /// <summary>
        /// State shared by every sheet step of one export: options, fiscal period, result,
        /// template, workbook, header texts, database access, the collected statements and the
        /// disclosure numbering. The section classes read it, and the statement steps store their
        /// tables in collected so that later steps can use them.
        /// </summary>
        private sealed class ExportContext
        {
            public FinancialPackageOptions options;
            public DateTime fyStart;
            public DateTime fyEnd;
            public bool postClosing;
            public FinancialPackageResult res;
            public FinancialPackageTemplateSettings template;
            public XLWorkbook workbook;
            public string companyName;
            public string period;
            public string customHeaderLine;
            public DatabaseAccess database;
            public FinancialStatementsSet collected;
            public DisclosureNumberingMap numberingMap;
            public HashSet<int> activeScheduleNumbers;

            /// <summary>
            /// Fetches the detailed equity changes statement with comparative data as of the fiscal
            /// year end, stores it in collected and writes it. The returned flag reflects only this
            /// first sheet.
            /// </summary>
            internal bool WriteEquityChangesSheet()
            {
                DataTable table = new EquityChangesComparisonService(database, DaqiqRegHeadKinds.Closing).GetEquityChangesStatementWithComparative(
                    options.FiscalYearID, fyEnd, options.CostCenterID, true, EquityChangesComparisonService.EquityChangesLayoutMode.Detailed, true);
                collected.EquityChanges = table;
                bool written = WriteTableSheet(workbook, Localization2.UiStrings.EquityChangesSheetName(), companyName, Localization2.UiStrings.EquityChangesTitle(),
                    Localization2.UiStrings.AsOfPrefix() + fyEnd.ToString(Localization2.UiStrings.DateFormat(), CultureInfo.InvariantCulture),
                    table, null, null, options.OfficialTemplate, false, customHeaderLine);
                // The comparative table travels in the main table's ExtendedProperties. The as
                // cast leaves it null when the entry is missing or is not a DataTable.
                DataTable comparative = table != null && table.ExtendedProperties.ContainsKey(Localization2.UiStrings.EquityComparativeTableKey())
                    ? table.ExtendedProperties[Localization2.UiStrings.EquityComparativeTableKey()] as DataTable
                    : null;
                // The comparative sheet is written only after the main sheet succeeded and when a
                // comparative table exists; its own result is not returned.
                if (written && comparative != null)
                {
                    WriteTableSheet(workbook, Localization2.UiStrings.EquityComparativeSheetName(), companyName, Localization2.UiStrings.EquityComparativeTitle(),
                        BuildComparisonCaption(table, comparative), comparative, null, null, options.OfficialTemplate, false, customHeaderLine);
                }
                return written;
            }

            /// <summary>
            /// The indirect option selects both the cash flow method and the title wording, and
            /// OfficialTemplate selects the official or detailed layout. The table is stored in
            /// collected before the sheet is written.
            /// </summary>
            internal bool WriteCashFlowSheet()
            {
                var service = new CashFlowStatementService(database, DaqiqRegHeadKinds.Closing);
                DataTable table = service.GetCashFlowStatementComparison(options.FiscalYearID, null, fyStart, fyEnd,
                    options.CashFlowIndirect ? CashFlowStatementService.CashFlowMethod.Indirect : CashFlowStatementService.CashFlowMethod.Direct,
                    options.CostCenterID, true,
                    options.OfficialTemplate ? CashFlowStatementService.CashFlowLayoutMode.Official : CashFlowStatementService.CashFlowLayoutMode.Detailed);
                collected.CashFlow = table;
                return WriteTableSheet(workbook, Localization2.UiStrings.CashFlowSheetName(), companyName,
                    Localization2.UiStrings.CashFlowTitlePrefix() + (options.CashFlowIndirect ? Localization2.UiStrings.IndirectMethodText() : Localization2.UiStrings.DirectMethodText()) + Localization2.UiStrings.ClosingParenthesis(),
                    period, table, null, null, options.OfficialTemplate, false, customHeaderLine);
            }

            /// <summary>
            /// Builds the title from the reconciliation summary, using an empty string when there
            /// is no reconciliation. It always writes without the official template, without hiding
            /// zero columns and without a custom header line.
            /// </summary>
            internal bool WriteReconciliationSheet()
            {
                return WriteTableSheet(workbook, Localization2.UiStrings.ReconciliationSheetName(), companyName,
                    Localization2.UiStrings.ReconciliationTitlePrefix() + (res.Reconciliation?.Summary ?? string.Empty),
                    period, BuildReconciliationTable(res.Reconciliation), null, null, false, false, null);
            }
        }

        private sealed class TrialBalanceSection
        {
            public string title;
            public ExportContext context;

            /// <summary>
            /// Builds the trial balance for the fiscal year, dates and cost center. postClosing
            /// decides whether the closing state is used, and the table is written with the shared
            /// header settings.
            /// </summary>
            internal bool WriteTrialBalanceSheet()
            {
                DataTable table = FinancialStatementPackageReports.BuildTrialBalanceTable(context.options.FiscalYearID, context.fyStart, context.fyEnd, context.options.CostCenterID, context.postClosing);
                return WriteTableSheet(context.workbook, Localization2.UiStrings.TrialBalanceSheetName(), context.companyName, title, context.period, table, null, null, context.options.OfficialTemplate, false, context.customHeaderLine);
            }
        }

        private sealed class GeneralLedgerSection
        {
            public string title;
            public ExportContext context;

            /// <summary>
            /// Loads general ledger data for the period. It returns false without writing when no
            /// data set comes back or it lacks the report table, and otherwise writes that table
            /// with the ledger captions.
            /// </summary>
            internal bool WriteGeneralLedgerSheet()
            {
                DataSet data = new KashfHisab
                {
                    CurrentFiscalYearID = context.options.FiscalYearID,
                    CurrentCostCenterID = context.options.CostCenterID
                }.GetGeneralLedgerReportData(context.fyStart, context.fyEnd, null, true, null, true, context.postClosing, 7, null, null, false);
                if (data == null || !data.Tables.Contains(Localization2.UiStrings.ReportTableName()))
                    return false;
                return WriteTableSheet(context.workbook, Localization2.UiStrings.GeneralLedgerSheetName(), context.companyName, title, context.period,
                    data.Tables[Localization2.UiStrings.ReportTableName()], LedgerCaptions, null, false, false, null);
            }
        }

        private sealed class GeneralJournalStep
        {
            public string title;
            public ExportContext context;

            /// <summary>
            /// Loads journal heads with their details. Closing journals are excluded unless
            /// postClosing is set.
            /// </summary>
            internal bool WriteJournalSheet()
            {
                var statement = new KashfHisab();
                statement.CurrentFiscalYearID = context.options.FiscalYearID;
                statement.ExcludeClosingJournals = !context.postClosing;
                int? costCenterId = null;
                // Only a positive cost center id is passed; zero or below sends null instead of
                // the id.
                if (context.options.CostCenterID > 0)
                    costCenterId = context.options.CostCenterID;
                DataSet data = statement.GetJournalHeadsWithDetailsReportData(context.fyStart, context.fyEnd, null, null, null, costCenterId);
                // As with the ledger, a missing data set or report table ends the step with false
                // and writes no sheet.
                if (data == null || !data.Tables.Contains(Localization2.UiStrings.ReportTableName()))
                    return false;
                return WriteTableSheet(context.workbook, Localization2.UiStrings.JournalSheetName(), context.companyName, title, context.period,
                    data.Tables[Localization2.UiStrings.ReportTableName()], JournalCaptions, null, false, false, null);
            }
        }

        private sealed class BalanceSheetSection
        {
            public bool useInterim;
            public string bsTitle;
            public ExportContext context;

            /// <summary>
            /// Fetches the financial position comparison as of the fiscal year end. The detailed
            /// layout is used unless the summary option is set.
            /// </summary>
            internal bool WriteBalanceSheetSheet()
            {
                DataTable table = new BalanceSheetComparisonService(context.database, DaqiqRegHeadKinds.Closing).GetFinancialPositionTemplateComparison(
                    context.options.FiscalYearID, 0, context.fyEnd, null, context.options.CostCenterID, true, context.postClosing, true,
                    BalanceSheetThirdColumnMode.Auto, !context.options.BalanceSheetSummaryLayout);
                // The interim adjustment changes the table before it is stored in collected, so
                // later users of collected see the adjusted figures.
                if (useInterim)
                    MelroliaInterimBalanceSheet.ApplyWithIncomeStatementProfit(table, context.options.FiscalYearID, context.fyEnd, context.options.CostCenterID);
                context.collected.BalanceSheet = table;
                // collected keeps the table as fetched. Only the display copy gets the display
                // line column and synced references.
                DataTable display = AddDisplayLineColumn(table);
                // The disclosure numbering map takes precedence over the active schedule set; when
                // neither is present the references stay as fetched.
                if (context.numberingMap != null)
                    display = context.numberingMap.WithSyncedStatementReferences(display);
                else if (context.activeScheduleNumbers != null)
                    display = FinancialPackageService.WithSyncedScheduleReferences(display, context.activeScheduleNumbers);
                return WriteTableSheet(context.workbook, Localization2.UiStrings.BalanceSheetSheetName(), context.companyName, bsTitle,
                    Localization2.UiStrings.AsOfPrefix() + context.fyEnd.ToString(Localization2.UiStrings.DateFormat(), CultureInfo.InvariantCulture),
                    display, null, null, context.options.OfficialTemplate, false, context.customHeaderLine);
            }
        }

        private sealed class IncomeStatementSection
        {
            public string isTitle;
            public ExportContext context;

            /// <summary>
            /// Fetches the income statement comparison, stores it in collected and syncs references
            /// with the same precedence as the balance sheet. It adds no display line column.
            /// </summary>
            internal bool WriteIncomeStatementSheet()
            {
                DataTable table = new IncomeStatementComparisonService(context.database, DaqiqRegHeadKinds.Closing).GetIncomeStatementComparison(
                    context.options.FiscalYearID, null, context.fyEnd, null, context.options.CostCenterID, true, !context.options.IncomeStatementSummaryLayout);
                context.collected.IncomeStatement = table;
                DataTable display = context.numberingMap != null
                    ? context.numberingMap.WithSyncedStatementReferences(table)
                    : context.activeScheduleNumbers != null
                        ? FinancialPackageService.WithSyncedScheduleReferences(table, context.activeScheduleNumbers)
                        : table;
                return WriteTableSheet(context.workbook, Localization2.UiStrings.IncomeStatementSheetName(), context.companyName, isTitle, context.period,
                    display, null, null, context.options.OfficialTemplate, false, context.customHeaderLine);
            }
        }

        private sealed class DisclosureSection
        {
            public DisclosureDefinition definition;
            public DataTable table;
            public ExportContext context;

            /// <summary>
            /// Writes one disclosure schedule. Captions come from the definition's effective
            /// columns, keyed by field name without regard to case; a later column with the same
            /// field name overwrites an earlier one.
            /// </summary>
            internal bool WriteDisclosureSheet()
            {
                var captions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // An exception while reading the columns is swallowed. The captions gathered so
                // far are kept and the sheet is still written.
                try
                {
                    List<DisclosureColumnDefinition> columns = definition.GetEffectiveColumns();
                    if (columns != null)
                    {
                        foreach (DisclosureColumnDefinition column in columns)
                        {
                            if (!string.IsNullOrWhiteSpace(column?.FieldName) && !string.IsNullOrWhiteSpace(column?.Caption))
                                captions[column.FieldName] = column.Caption.Replace(Localization2.UiStrings.CaptionSeparator(), Localization2.UiStrings.FieldSeparator());
                        }
                    }
                }
                catch (Exception)
                {
                }
                string prefix = definition.IsSupplementarySchedule ? Localization2.UiStrings.SupplementarySchedulePrefix() : Localization2.UiStrings.SchedulePrefix();
                // The sheet name is the main or supplementary prefix followed by the effective
                // schedule number. That number is formatted with ToString(), which uses the
                // current culture.
                string sheetName = prefix + definition.EffectiveScheduleNumber.ToString();
                bool? showNotesOverride = context.options.ShowDisclosureNotesOverride;
                // Precedence for showing notes: an explicit override, then the template's rule,
                // then the opposite of OfficialTemplate. For example, with no override and no
                // template, an official export hides the notes.
                bool showNotes = showNotesOverride.HasValue
                    ? showNotesOverride.Value
                    : context.template != null
                        ? context.template.ShouldShowDisclosureNotes(context.options.OfficialTemplate)
                        : !context.options.OfficialTemplate;
                // Supplementary blocks are built from the same table and notes flag, and the
                // zero-column hiding option applies only to disclosure sheets here.
                return WriteTableSheet(context.workbook, sheetName, context.companyName, definition.DisplayName, context.period, table, captions,
                    DisclosureSupplementaryBlocks.For(table, showNotes), context.options.OfficialTemplate, context.options.HideZeroDisclosureColumns, context.customHeaderLine);
            }
        }
    }
}
