/*
 * Builds an opening-balance Excel template with ClosedXML, and reads filled-in files or pasted
 * tab-separated text back into a match result. ExportTemplate filters and orders account rows from
 * a DataTable. It writes a data sheet (title, metadata, summary formulas, header row 6, accounts
 * from row 7) and an instructions sheet, then saves the workbook. ImportTemplateFile and
 * ParseClipboardText both turn their input into one string array per non-blank row and pass it to
 * ParseStructuredRows. That method looks up each code in a dictionary of normalized account codes,
 * finds the amount columns from a header row or by position, and sorts every line into matched,
 * unmatched, invalid or skipped without changing the table. Export and import share the main-group
 * test and the amount parsing, so a change to either affects both directions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace RalveDor.Classes
{
    /// <summary>
    /// تصدير واستيراد قالب الأرصدة الافتتاحية بصيغة Excel (.xlsx) عبر ClosedXML.
    /// </summary>
    public static class OpeningBalanceExcelService
    {
        /// <summary>
        /// Written as the first sheet's name on export and searched for first on import, ignoring
        /// case; a file whose sheet has another name falls back to the first sheet that is not the
        /// instructions sheet.
        /// </summary>
        public const string DataSheetName = "قالب_الأرصدة_الافتتاحية";
        public const string InstructionsSheetName = "تعليمات_الاستخدام";

        /// <summary>
        /// Excel custom format with positive, negative and zero sections; the empty third section
        /// makes a zero amount cell look blank, so untouched input cells stay empty.
        /// </summary>
        private const string NumberFormatEditable = "#,##0.##;-#,##0.##;\"\"";
        /// <summary>
        /// Same sections as the editable format, but zero shows as "0" so the summary cells always
        /// display a value.
        /// </summary>
        private const string NumberFormatSummary = "#,##0.##;-#,##0.##;\"0\"";

        /// <summary>
        /// Returns the number of non-main rows written to the sheet. Main-group rows are still
        /// written when LeafAccountsOnly is false but are not counted; for example, 10 rows with 3
        /// main groups gives 7.
        /// </summary>
        public static int ExportTemplate(OpeningBalanceTemplateOptions options, DataTable rowsTable)
        {
            // Both checks run before any workbook is created, so a bad path or an empty table
            // never leaves a partial file behind.
            if (options == null || string.IsNullOrWhiteSpace(options.OutputPath))
            {
                throw new ArgumentException("مسار ملف التصدير غير محدد.");
            }
            if (rowsTable == null || rowsTable.Rows.Count == 0)
            {
                throw new InvalidOperationException(
                    "لا توجد حسابات مطابقة لإعداد التصدير. قم باختيار مجموعات أو غيّر نطاق الحسابات.");
            }

            // Deleted rows are dropped first because reading a field of a deleted DataRow throws.
            // Rows are ordered by the report-order column when it exists and is non-null, else by
            // 0. OrderBy is stable, so rows without an order keep their table order.
            // Convert.ToInt32 throws if that column holds text that is not a number.
            var sortedRows = rowsTable.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted)
                .OrderBy(r =>
                    (r.Table.Columns.Contains("الترتيب_في_التقرير") && r["الترتيب_في_التقرير"] != DBNull.Value)
                        ? Convert.ToInt32(r["الترتيب_في_التقرير"], CultureInfo.InvariantCulture)
                        : 0)
                .Where(r => !options.LeafAccountsOnly || !IsMainGroup(r))
                .ToList();

            // The workbook is disposed only after SaveAs, so a failure while building or saving
            // releases it without writing a file.
            using (var workbook = new XLWorkbook())
            {
                // Set on the workbook style before any sheet is added, so both sheets inherit
                // Tahoma 11 unless a cell overrides it.
                workbook.Style.Font.FontName = "Tahoma";
                workbook.Style.Font.FontSize = 11;

                // The data sheet is added first so it becomes the first worksheet, which is also
                // what the import fallback looks for.
                AddDataSheet(workbook, options, sortedRows);
                AddInstructionsSheet(workbook);

                // A bare file name has no directory part, so nothing is created and the file is
                // saved relative to the current directory.
                string dir = Path.GetDirectoryName(options.OutputPath);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                workbook.SaveAs(options.OutputPath);
            }

            // Counts over the filtered list, so with LeafAccountsOnly set this equals the number
            // of data rows.
            return sortedRows.Count(r => !IsMainGroup(r));
        }

        /// <summary>قراءة ملف Excel ومطابقة الحسابات دون الكتابة في الجدول.</summary>
        public static OpeningBalancePasteResult ImportTemplateFile(
            string filePath,
            DataTable rowsTable)
        {
            // A missing or blank path throws before any stream is opened; a null rowsTable is not
            // checked here and is left to ParseStructuredRows, which returns an empty result.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("الملف المحدد غير موجود.", filePath);
            }

            var structuredRows = new List<string[]>();
            // FileShare.ReadWrite lets the file be read even while another process still has it
            // open for writing.
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var workbook = new XLWorkbook(stream))
            {
                // Looks for the exported data sheet by name, ignoring case; if it is absent, takes
                // the first sheet not named as the instructions sheet, and only then the very
                // first sheet.
                var sheet = workbook.Worksheets
                    .FirstOrDefault(s => string.Equals(s.Name, DataSheetName, StringComparison.OrdinalIgnoreCase));
                if (sheet == null)
                {
                    sheet = workbook.Worksheets.FirstOrDefault(s =>
                                !string.Equals(s.Name, InstructionsSheetName, StringComparison.OrdinalIgnoreCase))
                            ?? workbook.Worksheets.First();
                }

                // RangeUsed returns null for a sheet with no used cells; an empty result is
                // returned instead of throwing.
                var used = sheet.RangeUsed();
                if (used == null)
                {
                    return new OpeningBalancePasteResult();
                }

                // Reading starts at the first used row, so the title, metadata and summary rows
                // above the headers are read too. They are filtered later by header detection and
                // the metadata check.
                int firstRow = used.FirstRow().RowNumber();
                int lastRow = used.LastRow().RowNumber();
                // At most 14 columns are read, giving arrays of the same shape as a tab-separated
                // paste of those columns.
                int lastCol = Math.Min(14, used.LastColumn().ColumnNumber());

                for (int r = firstRow; r <= lastRow; r++)
                {
                    // Index c-1 puts column A at index 0, matching the zero-based positions that
                    // ResolveDebitCreditColumns and the header map expect.
                    var parts = new string[lastCol];
                    bool anyCell = false;
                    for (int c = 1; c <= lastCol; c++)
                    {
                        string text = GetCellDisplayText(sheet.Cell(r, c));
                        parts[c - 1] = text;
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            anyCell = true;
                        }
                    }

                    // Rows whose cells are all blank are dropped, which keeps file import and
                    // clipboard paste consistent.
                    if (anyCell)
                    {
                        structuredRows.Add(parts);
                    }
                }
            }

            // Always passes true, so a leaf row left blank in the file is counted as skipped
            // rather than imported as a zero balance.
            return ParseStructuredRows(structuredRows, rowsTable, true);
        }

        /// <summary>
        /// يحلل نص Excel الملصوق (أعمدة مفصولة بعلامة Tab).
        /// </summary>
        public static OpeningBalancePasteResult ParseClipboardText(
            string rawText,
            DataTable rowsTable)
        {
            // Returns an empty result, not an error, for blank text or an empty table, unlike the
            // file import, which throws for a missing file.
            var result = new OpeningBalancePasteResult();
            if (string.IsNullOrWhiteSpace(rawText) || rowsTable == null || rowsTable.Rows.Count == 0)
            {
                return result;
            }

            // CRLF is listed before LF so a Windows line break splits once. Empty lines vanish
            // here, and lines of only tabs are dropped by the check below.
            var lines = rawText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            var structuredRows = new List<string[]>(lines.Length);
            foreach (string line in lines)
            {
                string[] parts = line.Split('\t');
                if (parts.Any(p => !string.IsNullOrWhiteSpace(p)))
                {
                    structuredRows.Add(parts);
                }
            }

            // Blank leaf lines are skipped only for larger or wider pastes: more than 15 lines, or
            // any line with 4 or more cells. For a small paste such as the single line "1101"
            // followed by a tab, the flag stays false. The blank amount then parses as 0 and the
            // line becomes a matched zero balance.
            bool skipImplicitBlankRows = structuredRows.Count > 15
                || structuredRows.Any(r => r.Length >= 4);

            return ParseStructuredRows(structuredRows, rowsTable, skipImplicitBlankRows);
        }

        /// <summary>مطابقة صفوف مقسّمة على أعمدة (تصدير / لصق / استيراد).</summary>
        public static OpeningBalancePasteResult ParseStructuredRows(
            IList<string[]> rows,
            DataTable rowsTable,
            bool skipImplicitBlankRows)
        {
            // The result is filled only with matches and diagnostics; no field of rowsTable is
            // written here, and callers apply MatchedLines themselves.
            var result = new OpeningBalancePasteResult();
            if (rows == null || rows.Count == 0 || rowsTable == null || rowsTable.Rows.Count == 0)
            {
                return result;
            }

            // The dictionary ignores case, and the first non-deleted row wins for a duplicate
            // code. Later rows with the same code can never be matched.
            var byCode = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in rowsTable.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                // Table codes go through the same normalization as input codes, so Arabic-Indic
                // digits on either side still match. A DBNull account number becomes an empty
                // string and is skipped.
                string code = NormalizeAccountCode(Convert.ToString(
                    row[OpeningBalanceExportData.ColumnAccountNo], CultureInfo.InvariantCulture));
                if (code.Length > 0 && !byCode.ContainsKey(code))
                {
                    byCode.Add(code, row);
                }
            }

            // The column map is -1 until a header row is seen. It then applies to every later row
            // until another header row replaces it.
            int mapCode = -1;
            int mapDebit = -1;
            int mapCredit = -1;
            int mapBalance = -1;

            foreach (string[] cells in rows)
            {
                if (cells == null || cells.Length == 0)
                {
                    continue;
                }

                // A recognized header row only updates the map and is never treated as data
                // itself.
                if (TryResolveColumnHeaderRow(
                        cells,
                        out int headerCode,
                        out int headerDebit,
                        out int headerCredit,
                        out int headerBalance))
                {
                    mapCode = headerCode;
                    mapDebit = headerDebit;
                    mapCredit = headerCredit;
                    mapBalance = headerBalance;
                    continue;
                }

                // Falls back to the first cell when no header was found, or when this row is
                // shorter than the mapped code column.
                int codeIndex = mapCode;
                if (codeIndex < 0 || codeIndex >= cells.Length)
                {
                    codeIndex = 0;
                }

                string code = NormalizeAccountCode(cells[codeIndex]);
                if (code.Length == 0)
                {
                    continue;
                }

                DataRow target;
                // Unknown codes are listed at most once each and at most 50 in total. Title and
                // metadata lines that happen to land in the code column are not listed.
                if (!byCode.TryGetValue(code, out target))
                {
                    if (!IsTemplateMetadataRow(code, cells) &&
                        result.UnmatchedCodes.Count < 50 &&
                        !result.UnmatchedCodes.Contains(code))
                    {
                        result.UnmatchedCodes.Add(code);
                    }

                    continue;
                }

                // The account's nature from the table decides how debit and credit turn into a
                // single balance in both paths below.
                bool isMain = IsMainGroup(target);
                string nature = Convert.ToString(
                    target[OpeningBalanceExportData.ColumnNature],
                    CultureInfo.InvariantCulture) ?? string.Empty;

                string debitText;
                string creditText;
                bool signedColumnFormat;

                // Priority: a header with debit or credit columns gives the two-column format. A
                // header with only a balance column gives a single signed balance carried in
                // debitText. Without any header, ResolveDebitCreditColumns guesses from cell
                // positions.
                if (mapDebit >= 0 || mapCredit >= 0)
                {
                    signedColumnFormat = true;
                    debitText = mapDebit >= 0 && mapDebit < cells.Length ? cells[mapDebit] : string.Empty;
                    creditText = mapCredit >= 0 && mapCredit < cells.Length ? cells[mapCredit] : string.Empty;
                }
                else if (mapBalance >= 0)
                {
                    signedColumnFormat = false;
                    debitText = mapBalance < cells.Length ? cells[mapBalance] : string.Empty;
                    creditText = string.Empty;
                }
                else
                {
                    bool debitCreditColumnsNotRecognized;
                    ResolveDebitCreditColumns(cells, out signedColumnFormat, out debitText,
                        out creditText, out debitCreditColumnsNotRecognized);
                    // When the layout cannot be guessed, main groups are dropped silently, since
                    // they never take amounts, while leaf accounts are reported as invalid.
                    if (debitCreditColumnsNotRecognized)
                    {
                        if (isMain)
                        {
                            continue;
                        }

                        result.InvalidAmountLines.Add(
                            code + " (عمود D/E غير معروف — استخدم صيغة D مدين، E دائن)");
                        continue;
                    }
                }

                string debitStr = (debitText ?? string.Empty).Trim();
                string creditStr = (creditText ?? string.Empty).Trim();
                // True only when both amount texts are empty after trimming; a cell holding "0"
                // does not count as blank.
                bool leafImplicitBlankNoAmounts = debitStr.Length == 0
                    && creditStr.Length == 0;

                // Main groups never produce a matched line. && binds tighter than ||, so the row
                // is counted as empty when both cells are blank, or when both parse as zero. For
                // example, D "0" with E blank counts as empty, while D "500" is listed as a main
                // group carrying an amount.
                if (isMain)
                {
                    if (leafImplicitBlankNoAmounts || IsZeroAmountText(debitStr) && IsZeroAmountText(creditStr))
                    {
                        result.SkippedEmptyMainCount++;
                    }
                    else
                    {
                        result.SkippedMainWithAmount.Add(
                            code + " (حساب رئيسي — لا يُحفظ رصيد افتتاحي)");
                    }

                    continue;
                }

                // Blank leaf rows are skipped only in skip mode; otherwise they continue and parse
                // as zero.
                if (leafImplicitBlankNoAmounts && skipImplicitBlankRows)
                {
                    result.SkippedBlankLeafCount++;
                    continue;
                }

                // In the two-column path each cell is parsed with negatives disallowed. The
                // explicit negative check that follows still rejects any negative value either
                // parser returned.
                if (signedColumnFormat)
                {
                    decimal debitParsed;
                    if (!TryParseAmountCell(debitStr, false, out debitParsed))
                    {
                        result.InvalidAmountLines.Add(
                            code + " (عمود D مدين: \"" + debitStr + "\" — أرقام فقط)");
                        continue;
                    }

                    decimal creditParsed;
                    if (!TryParseAmountCell(creditStr, false, out creditParsed))
                    {
                        result.InvalidAmountLines.Add(
                            code + " (عمود E دائن: \"" + creditStr + "\" — أرقام فقط)");
                        continue;
                    }

                    if (debitParsed < 0 || creditParsed < 0)
                    {
                        result.InvalidAmountLines.Add(
                            code + " (لا تُرفع الأرقام السالبة — استخدم مدين أو دائن فقط)");
                        continue;
                    }

                    // Both amounts are rounded to 7 places before being passed to
                    // NormalizeDebitCredit, which gets the same precision 7.
                    debitParsed = RoundJournalAmount(debitParsed);
                    creditParsed = RoundJournalAmount(creditParsed);
                    JournalLineNettingHelper.NormalizeDebitCredit(ref debitParsed, ref creditParsed, 7);

                    // Balance is derived from the normalized debit and credit, so the stored line
                    // carries both forms for the same account.
                    decimal balance = OpeningBalanceJournalService.ManualBalanceFromDebitCredit(
                        nature,
                        debitParsed,
                        creditParsed);

                    result.MatchedLines.Add(new OpeningBalanceMatchedLine
                    {
                        TargetRow = target,
                        AccountCode = code,
                        Debit = debitParsed,
                        Credit = creditParsed,
                        Balance = balance
                    });
                    continue;
                }

                // In the single-balance path negatives are allowed, because the sign carries the
                // direction. ManualBalanceToDebitCredit then splits the balance into debit and
                // credit using the account's nature.
                decimal balanceParsed;
                if (!TryParseAmountCell(debitStr, true, out balanceParsed))
                {
                    result.InvalidAmountLines.Add(
                        code + " (الرصيد: \"" + debitStr + "\" — أرقام فقط)");
                    continue;
                }

                balanceParsed = RoundJournalAmount(balanceParsed);

                decimal savedDebit;
                decimal savedCredit;
                OpeningBalanceJournalService.ManualBalanceToDebitCredit(
                    nature,
                    balanceParsed,
                    out savedDebit,
                    out savedCredit);

                // The split amounts are rounded again so they follow the same 7-place rule as the
                // two-column path.
                result.MatchedLines.Add(new OpeningBalanceMatchedLine
                {
                    TargetRow = target,
                    AccountCode = code,
                    Debit = RoundJournalAmount(savedDebit),
                    Credit = RoundJournalAmount(savedCredit),
                    Balance = balanceParsed
                });
            }

            return result;
        }

        /// <summary>يتعرف على صف عناوين الأعمدة في الملف المنسوخ (إن وُجد).</summary>
        private static bool TryResolveColumnHeaderRow(
            string[] cells,
            out int codeIndex,
            out int debitIndex,
            out int creditIndex,
            out int balanceIndex)
        {
            // Each non-blank cell takes at most one role, checked in order: code, debit, credit,
            // balance. The continue statements stop one cell from filling two roles, and the first
            // cell matching a role keeps it. Arabic headers are compared exactly, and column names
            // ignoring case. For example, the exported header row maps code to 0 and the headers
            // written at E and F to debit 4 and credit 5, as long as no earlier cell matches those
            // roles.
            codeIndex = -1;
            debitIndex = -1;
            creditIndex = -1;
            balanceIndex = -1;

            for (int i = 0; i < cells.Length; i++)
            {
                string cell = (cells[i] ?? string.Empty).Trim();
                if (cell.Length == 0)
                {
                    continue;
                }

                if (codeIndex < 0 &&
                    (cell == OpeningBalanceExportData.HeaderAccountCode
                     || cell == OpeningBalanceExportData.HeaderOrderNo
                     || cell == OpeningBalanceExportData.HeaderLevel
                     || string.Equals(cell, OpeningBalanceExportData.ColumnAccountNo, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(cell, OpeningBalanceExportData.ColumnOrder, StringComparison.OrdinalIgnoreCase)))
                {
                    codeIndex = i;
                    continue;
                }

                if (debitIndex < 0 &&
                    (cell.StartsWith(OpeningBalanceExportData.HeaderDebit, StringComparison.Ordinal)
                     || cell == OpeningBalanceExportData.HeaderBalanceShort
                     || string.Equals(cell, OpeningBalanceExportData.ColumnDebit, StringComparison.OrdinalIgnoreCase)))
                {
                    debitIndex = i;
                    continue;
                }

                if (creditIndex < 0 &&
                    (cell.StartsWith(OpeningBalanceExportData.HeaderCredit, StringComparison.Ordinal)
                     || cell == OpeningBalanceExportData.HeaderBalanceLong
                     || string.Equals(cell, OpeningBalanceExportData.ColumnCredit, StringComparison.OrdinalIgnoreCase)))
                {
                    creditIndex = i;
                    continue;
                }

                if (balanceIndex < 0 &&
                    (cell == OpeningBalanceExportData.HeaderBalanceLong
                     || cell == OpeningBalanceExportData.HeaderBalance
                     || string.Equals(cell, OpeningBalanceExportData.ColumnBalance, StringComparison.OrdinalIgnoreCase)))
                {
                    balanceIndex = i;
                }
            }

            // A row counts as a header only when it has a code column and at least one amount
            // column; a lone code header is treated as data.
            return codeIndex >= 0
                   && (debitIndex >= 0 || creditIndex >= 0 || balanceIndex >= 0);
        }

        private static void ResolveDebitCreditColumns(
            string[] cells,
            out bool signedColumnFormat,
            out string debitText,
            out string creditText,
            out bool debitCreditColumnsNotRecognized)
        {
            // Guesses the amount columns by position when no header row exists.
            // LooksLikePureNumeric treats blank cells as numeric, so only real text marks a
            // name-like column.
            signedColumnFormat = true;
            debitText = string.Empty;
            creditText = string.Empty;
            debitCreditColumnsNotRecognized = false;

            // A row with just a code has no amount position at all, so it is flagged as
            // unrecognized.
            if (cells.Length < 2)
            {
                debitCreditColumnsNotRecognized = true;
                return;
            }

            // && binds tighter than ||, so the test is: C holds a scope label, or both B and D are
            // text. That matches the export layout of code, name, scope, level, then debit in E
            // and credit in F.
            if (cells.Length >= 6 && (IsAccountScopeText(cells[2]) || !LooksLikePureNumeric(cells[1]) && !LooksLikePureNumeric(cells[3])))
            {
                signedColumnFormat = true;
                debitText = cells[4];
                creditText = cells[5];
                return;
            }

            // Five or more cells with text in B and C read as code, name, one extra text column,
            // then debit in D and credit in E.
            if (cells.Length >= 5 && !LooksLikePureNumeric(cells[1]) && !LooksLikePureNumeric(cells[2]))
            {
                signedColumnFormat = true;
                debitText = cells[3];
                creditText = cells[4];
                return;
            }

            // Text in B alone reads as code, name, then debit in C and credit in D.
            if (cells.Length >= 4 && !LooksLikePureNumeric(cells[1]))
            {
                signedColumnFormat = true;
                debitText = cells[2];
                creditText = cells[3];
                return;
            }

            // For three cells, ["1101","Cash","250"] gives a single balance of 250 from C, while
            // ["1101","250","0"] gives debit 250 and credit 0.
            if (cells.Length >= 3)
            {
                if (!LooksLikePureNumeric(cells[1]) && LooksLikePureNumeric(cells[2]))
                {
                    signedColumnFormat = false;
                    debitText = cells[2];
                    return;
                }

                signedColumnFormat = true;
                debitText = cells[1];
                creditText = cells[2];
                return;
            }

            // Exactly two cells: the second is read as a single signed balance.
            signedColumnFormat = false;
            debitText = cells[1];
        }

        private static bool IsTemplateMetadataRow(string code, string[] cells)
        {
            // Decides only whether an unmatched code is left out of UnmatchedCodes. It returns
            // true for known package, filter and company prefixes, for the metadata labels the
            // export writes into row 2, and for rows containing a group-total note.
            if (string.IsNullOrWhiteSpace(code))
            {
                return true;
            }

            if (code.StartsWith(OpeningBalanceExportData.PackagePrefixAr, StringComparison.Ordinal)
                || code.StartsWith(OpeningBalanceExportData.PackagePrefix, StringComparison.Ordinal)
                || code.StartsWith(OpeningBalanceExportData.FilterPrefixAr, StringComparison.Ordinal)
                || code.StartsWith(OpeningBalanceExportData.FilterPrefix, StringComparison.Ordinal)
                || code.StartsWith(OpeningBalanceExportData.MetaPartCompanyAr, StringComparison.Ordinal)
                || code.StartsWith(OpeningBalanceExportData.MetaPartCompany, StringComparison.Ordinal)
                || code.StartsWith("شركة: ", StringComparison.Ordinal)
                || code.StartsWith("السنة المالية:", StringComparison.Ordinal)
                || code.StartsWith("مركز التكلفة:", StringComparison.Ordinal))
            {
                return true;
            }

            if (cells != null)
            {
                if (cells.Any(cell => !string.IsNullOrWhiteSpace(cell)
                                      && (cell.Contains(OpeningBalanceExportData.ExcelNoteGroupTotalConvertedAr)
                                          || cell.Contains(OpeningBalanceExportData.ExcelNoteGroupTotalConverted)
                                          || cell.Contains(OpeningBalanceExportData.ExcelNoteGroupTotalMismatchAr)
                                          || cell.Contains(OpeningBalanceExportData.ExcelNoteGroupTotalMismatch))))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsAccountScopeText(string text)
        {
            // Compares against the two scope labels the export writes into column C;
            // ResolveDebitCreditColumns uses this to recognize the exported layout.
            string value = (text ?? string.Empty).Trim();
            return value == OpeningBalanceExportData.CellAccountScopeLeaf
                || value == OpeningBalanceExportData.CellAccountScopeMain;
        }

        private static bool IsZeroAmountText(string text)
        {
            // Blank text counts as zero. Negatives are allowed during parsing, so only a value
            // that evaluates to exactly 0 passes.
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            decimal parsed;
            return TryParseAmountCell(text, true, out parsed) && parsed == 0m;
        }

        private static bool LooksLikePureNumeric(string text)
        {
            // Blank cells and the empty-balance placeholders count as numeric, so an empty name
            // column never makes a row look like it has text there.
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0
                || value == OpeningBalanceExportData.ExcelEmptyBalanceCell
                || value == OpeningBalanceExportData.ExcelEmptyBalanceCellAr)
            {
                return true;
            }

            decimal parsed;
            return TryParseAmountCell(value, true, out parsed);
        }

        private static bool TryParseAmountCell(string text, bool allowNegative, out decimal parsedAmount)
        {
            // Blank text and both empty-balance placeholders parse as 0 and succeed, which is why
            // a blank amount cell becomes a zero when blank rows are not skipped.
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0
                || value == OpeningBalanceExportData.ExcelEmptyBalanceCell
                || value == OpeningBalanceExportData.ExcelEmptyBalanceCellAr)
            {
                parsedAmount = 0m;
                return true;
            }

            // MelroliaInlineMathEngine.Evaluate is tried first with the caller's sign rule and 7
            // places. If it fails, FormKit.TryParseUserDecimal is used, and the sign rule here is
            // applied only to that fallback result.
            var evalResult = MelroliaInlineMathEngine.Evaluate(value, allowNegative, 7, true, false);
            if (evalResult.IsSuccess)
            {
                parsedAmount = evalResult.Value;
                return true;
            }

            return RalveDor.AppForms.WpfNative.FormKit.TryParseUserDecimal(value, out parsedAmount)
                   && (allowNegative || parsedAmount >= 0m);
        }

        private static string NormalizeAccountCode(string text)
        {
            // Null or whitespace gives an empty string, which callers treat as "no code" and skip.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Trimming happens before conversion. For example, the Arabic-Indic digits U+0661
            // U+0661 U+0660 U+0661 become "1101".
            char[] chars = text.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // أرقام فارسية/هندية → لاتينية للمطابقة مع الشجرة
                if (chars[i] >= '\u0660' && chars[i] <= '\u0669')
                {
                    chars[i] = (char)('0' + (chars[i] - '\u0660'));
                }
                else if (chars[i] >= '\u06F0' && chars[i] <= '\u06F9')
                {
                    chars[i] = (char)('0' + (chars[i] - '\u06F0'));
                }
            }

            return new string(chars).Trim();
        }

        private static bool IsMainGroup(DataRow row)
        {
            // A null row is treated as a leaf. A non-null IsMainGroup value takes precedence.
            // Otherwise IsLeaf equal to 0 marks a main group, and a row with neither column, or
            // DBNull in both, is a leaf.
            if (row == null)
            {
                return false;
            }

            if (row.Table.Columns.Contains("IsMainGroup") && row["IsMainGroup"] != DBNull.Value)
            {
                return Convert.ToBoolean(row["IsMainGroup"], CultureInfo.InvariantCulture);
            }

            return row.Table.Columns.Contains("IsLeaf")
                   && row["IsLeaf"] != DBNull.Value
                   && Convert.ToInt64(row["IsLeaf"], CultureInfo.InvariantCulture) == 0;
        }

        private static decimal RoundJournalAmount(decimal value)
        {
            // Seven places with midpoints away from zero; for example 0.00000005 becomes 0.0000001
            // and -0.00000005 becomes -0.0000001.
            return Math.Round(value, 7, MidpointRounding.AwayFromZero);
        }

        private static string GetCellDisplayText(IXLCell cell)
        {
            // Empty cells return an empty string, which the callers read as a blank amount or a
            // missing code.
            if (cell == null || cell.IsEmpty())
            {
                return string.Empty;
            }

            try
            {
                // Numbers are formatted with EditFormat in the invariant culture, so the parser
                // always sees a '.' decimal point. NaN and infinity return empty because casting
                // them to decimal would throw.
                if (cell.DataType == XLDataType.Number)
                {
                    double numeric = cell.GetDouble();
                    if (double.IsNaN(numeric) || double.IsInfinity(numeric))
                    {
                        return string.Empty;
                    }

                    return ((decimal)numeric).ToString(JournalAmountDecimalHelper.EditFormat, CultureInfo.InvariantCulture);
                }

                // Formula cells use the value Excel cached at its last save, so a summary formula
                // yields its computed number, not its formula text.
                if (cell.HasFormula)
                {
                    object cached = cell.CachedValue;
                    if (cached is double doubleCached)
                    {
                        if (!double.IsNaN(doubleCached) && !double.IsInfinity(doubleCached))
                        {
                            return ((decimal)doubleCached).ToString(JournalAmountDecimalHelper.EditFormat, CultureInfo.InvariantCulture);
                        }
                    }

                    if (cached != null)
                    {
                        string cachedText = (Convert.ToString(cached, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(cachedText))
                        {
                            return cachedText;
                        }
                    }
                }

                // Any exception, including an OverflowException from a double too large for
                // decimal, falls back to the formatted text and then to an empty string, so one
                // bad cell never stops the import.
                return (cell.GetValue<string>() ?? string.Empty).Trim();
            }
            catch
            {
                try
                {
                    return (cell.GetFormattedString() ?? string.Empty).Trim();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        private static void AddDataSheet(
            XLWorkbook workbook,
            OpeningBalanceTemplateOptions options,
            List<DataRow> sortedRows)
        {
            // Layout: row 1 is the title, row 2 metadata, rows 3 and 4 summary labels and
            // formulas, row 5 a hint, row 6 the headers, and accounts from row 7 in columns A to
            // F.
            IXLWorksheet ws = workbook.Worksheets.Add(DataSheetName);
            ws.RightToLeft = true;
            ws.ShowGridLines = true;

            // Missing option values are shown as an em dash so the metadata line keeps its fixed
            // label structure.
            string company = string.IsNullOrWhiteSpace(options.CompanyName)
                ? "—"
                : options.CompanyName.Trim();
            string fiscalYear = string.IsNullOrWhiteSpace(options.FiscalYearText)
                ? "—"
                : options.FiscalYearText.Trim();
            // Uses the invariant culture so the date keeps Latin digits regardless of the
            // machine's culture.
            string asOf = options.AsOfDate.HasValue
                ? options.AsOfDate.Value.ToString("yyyy/M/d", CultureInfo.InvariantCulture)
                : "—";
            string costCenter = string.IsNullOrWhiteSpace(options.CostCenterText)
                ? "—"
                : options.CostCenterText.Trim();

            ws.Range(1, 1, 1, 6).Merge();
            ws.Cell(1, 1).Value = "الأرصدة الافتتاحية — قالب إدخال";
            ws.Row(1).Height = 28;
            var titleStyle = ws.Range(1, 1, 1, 6);
            titleStyle.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
            titleStyle.Style.Font.FontColor = XLColor.White;
            titleStyle.Style.Font.Bold = true;
            titleStyle.Style.Font.FontSize = 13;
            titleStyle.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            titleStyle.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Range(2, 1, 2, 6).Merge();
            ws.Cell(2, 1).Value =
                $"شركة: {company} | السنة المالية: {fiscalYear} | كما في تاريخ: {asOf} | مركز التكلفة: {costCenter}";
            ws.Row(2).Height = 22;
            var metaStyle = ws.Range(2, 1, 2, 6);
            metaStyle.Style.Fill.BackgroundColor = XLColor.FromHtml("#EFF6FF");
            metaStyle.Style.Font.FontColor = XLColor.FromHtml("#0369A1");
            metaStyle.Style.Font.Bold = true;
            metaStyle.Style.Font.FontSize = 10;
            metaStyle.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            const int firstDataRow = 7;
            // Clamped to the first data row so the formula ranges stay valid with no rows; for
            // example 0 rows gives E7:E7, and 5 rows gives 7 to 11.
            int lastDataRow = Math.Max(firstDataRow, firstDataRow + sortedRows.Count - 1);

            ws.Cell(3, 1).Value = "تراكيب المدخلات:";
            // Counts the data rows in column A that are not empty, which is every exported
            // account, since each gets its code written.
            ws.Cell(4, 1).FormulaA1 = string.Format("COUNTA(A{0}:A{1})", firstDataRow, lastDataRow);
            ws.Cell(4, 1).Style.NumberFormat.Format = "#,##0";

            ws.Cell(3, 2).Value = "حسابات رئيسية ممسوحة:";
            // Inclusion-exclusion over the data rows counts rows with E>0 or F>0 once each. For
            // example, a row with E=5 and F=3 adds 1+1-1=1.
            ws.Cell(4, 2).FormulaA1 = string.Format(
                "COUNTIFS(E{0}:E{1},\">0\")+COUNTIFS(F{2}:F{3},\">0\")-COUNTIFS(E{4}:E{5},\">0\",F{6}:F{7},\">0\")",
                new object[] { firstDataRow, lastDataRow, firstDataRow, lastDataRow, firstDataRow, lastDataRow, firstDataRow, lastDataRow });
            ws.Cell(4, 2).Style.NumberFormat.Format = "#,##0";

            ws.Cell(3, 3).Value = "إجمالي الأصول:";
            // Whole-column SUMIF with the wildcard "1*" sums rows whose code begins with 1. This
            // works because codes are written as text, which is what a wildcard criterion matches.
            // The result is debit minus credit.
            ws.Cell(4, 3).FormulaA1 = "SUMIF(A:A,\"1*\",E:E)-SUMIF(A:A,\"1*\",F:F)";
            ws.Cell(4, 3).Style.Font.FontColor = XLColor.FromHtml("#059669");

            ws.Cell(3, 4).Value = "إجمالي الخصوم وحق الملكية:";
            // Codes starting with 2 and 3 are summed the other way round, credit minus debit, so
            // credit-normal totals come out positive.
            ws.Cell(4, 4).FormulaA1 =
                "SUMIF(A:A,\"2*\",F:F)-SUMIF(A:A,\"2*\",E:E)+SUMIF(A:A,\"3*\",F:F)-SUMIF(A:A,\"3*\",E:E)";
            ws.Cell(4, 4).Style.NumberFormat.Format = NumberFormatSummary;
            ws.Cell(4, 4).Style.Font.FontColor = XLColor.FromHtml("#BE123C");

            ws.Cell(3, 5).Value = "فرق الميزانية:";
            // Total debit minus total credit over the data rows; 0 means the entered balances
            // agree.
            ws.Cell(4, 5).FormulaA1 = string.Format(
                "SUM(E{0}:E{1})-SUM(F{2}:F{3})",
                new object[] { firstDataRow, lastDataRow, firstDataRow, lastDataRow });
            ws.Cell(4, 5).Style.NumberFormat.Format = NumberFormatSummary;
            ws.Cell(4, 5).Style.Font.FontColor = XLColor.FromHtml("#047857");

            ws.Cell(3, 6).Value = "موازنة تفصيلية:";
            // The same difference as an absolute value, so its size reads the same whichever side
            // is larger.
            ws.Cell(4, 6).FormulaA1 = string.Format(
                "ABS(SUM(E{0}:E{1})-SUM(F{2}:F{3}))",
                new object[] { firstDataRow, lastDataRow, firstDataRow, lastDataRow });
            ws.Cell(4, 6).Style.NumberFormat.Format = NumberFormatSummary;
            ws.Cell(4, 6).Style.Font.FontColor = XLColor.FromHtml("#BE123C");

            var statsStyle = ws.Range(3, 1, 3, 6);
            statsStyle.Style.Fill.BackgroundColor = XLColor.FromHtml("#0C4A6E");
            statsStyle.Style.Font.Bold = true;
            statsStyle.Style.Font.FontSize = 10;
            statsStyle.Style.Font.FontColor = XLColor.FromHtml("#E0F2FE");
            statsStyle.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var statsValues = ws.Range(4, 1, 4, 6);
            statsValues.Style.Fill.BackgroundColor = XLColor.FromHtml("#082F49");
            statsValues.Style.Font.Bold = true;
            statsValues.Style.Font.FontSize = 11;
            statsValues.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Range(3, 1, 4, 6).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Range(3, 1, 4, 6).Style.Border.InsideBorder = XLBorderStyleValues.Hair;
            ws.Range(3, 1, 4, 6).Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");

            ws.Row(3).Height = 19;
            ws.Row(4).Height = 24;

            ws.Range(5, 1, 5, 6).Merge();
            ws.Cell(5, 1).Value =
                $"تلميح: الحسابات الرئيسية (ترويسة—قابلة للتعدد) بلون كحلي — عمود J=1؛ لا يُحفظ رصيد افتتاحي لها؛ الإجماليات تُحسب من الفروع. الحسابات التفصيلية بلون أبيض — عمود J=0. مبلغ الحساب يُدخل في D (مدين) و E (دائن) بأرقام موجبة فقط — مثل الإضافات والقيود دون إشارات -. إن وُجد قيد افتتاحي تم ترحيله لا يُستورد. تركيب D: اتركه فارغاً أو استخدم +88500، أو 8000-300، أو 5*100 (* و / حتى خانتين قبل الفاصل). أدخل العملية كاملة في الخلية ثم Enter. ";
            ws.Row(5).Height = 20;
            ws.Range(5, 1, 5, 6).Style.Font.FontSize = 9.5;
            ws.Range(5, 1, 5, 6).Style.Font.FontColor = XLColor.FromHtml("#FCD34D");
            ws.Range(5, 1, 5, 6).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Six headers fill row 6 from A to F. The fifth and sixth fill colors set the debit
            // and credit columns E and F apart.
            string[] exportHeaders =
            {
                OpeningBalanceExportData.HeaderAccountCode,
                OpeningBalanceExportData.HeaderAccountName,
                OpeningBalanceExportData.HeaderLevel,
                OpeningBalanceExportData.HeaderCostCenter,
                OpeningBalanceExportData.HeaderDebit,
                OpeningBalanceExportData.HeaderCredit
            };

            ws.Row(6).Height = 27;
            for (int i = 0; i < exportHeaders.Length; i++)
            {
                IXLCell headerCell = ws.Cell(6, i + 1);
                headerCell.Value = exportHeaders[i];
                headerCell.Style.Font.Bold = true;
                headerCell.Style.Font.FontSize = 11;
                headerCell.Style.Font.FontColor = XLColor.White;
                headerCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                headerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                headerCell.Style.Fill.BackgroundColor = i == 5
                    ? XLColor.FromHtml("#BE123C")
                    : i == 4
                        ? XLColor.FromHtml("#047857")
                        : XLColor.FromHtml("#0F172A");
            }

            int excelRow = firstDataRow;
            foreach (DataRow row in sortedRows)
            {
                bool isMain = IsMainGroup(row);
                string code = Convert.ToString(row[OpeningBalanceExportData.ColumnAccountNo], CultureInfo.InvariantCulture)
                              ?? string.Empty;
                // The display-name column is used only when main groups are exported too and the
                // column exists; otherwise the plain account name is used.
                string name = !options.LeafAccountsOnly && row.Table.Columns.Contains(OpeningBalanceExportData.ColumnDisplayName)
                    ? Convert.ToString(row[OpeningBalanceExportData.ColumnDisplayName], CultureInfo.InvariantCulture) ?? string.Empty
                    : Convert.ToString(row[OpeningBalanceExportData.ColumnName], CultureInfo.InvariantCulture) ?? string.Empty;
                string level = row.Table.Columns.Contains("LoadMode")
                    ? Convert.ToString(row["LoadMode"], CultureInfo.InvariantCulture) ?? string.Empty
                    : string.Empty;
                // A missing column or DBNull reads as 0; only amounts above zero are written
                // below, so zero cells stay empty.
                decimal debitAmt = row.Table.Columns.Contains(OpeningBalanceExportData.ColumnDebit)
                    && row[OpeningBalanceExportData.ColumnDebit] != DBNull.Value
                        ? Convert.ToDecimal(row[OpeningBalanceExportData.ColumnDebit], CultureInfo.InvariantCulture)
                        : 0m;
                decimal creditAmt = row.Table.Columns.Contains(OpeningBalanceExportData.ColumnCredit)
                    && row[OpeningBalanceExportData.ColumnCredit] != DBNull.Value
                        ? Convert.ToDecimal(row[OpeningBalanceExportData.ColumnCredit], CultureInfo.InvariantCulture)
                        : 0m;

                ws.Row(excelRow).Height = 22;

                IXLCell codeCell = ws.Cell(excelRow, 1);
                // The text format is set before the value so the code stays a string. That keeps
                // leading zeros, and it lets the "1*" style SUMIF criteria match.
                codeCell.Style.NumberFormat.Format = "@";
                codeCell.SetValue(code);
                codeCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                ws.Cell(excelRow, 2).SetValue(name);
                // The scope label written here into column C is what IsAccountScopeText detects
                // when this layout is pasted back without headers.
                ws.Cell(excelRow, 3)
                    .SetValue(isMain ? OpeningBalanceExportData.CellAccountScopeMain : OpeningBalanceExportData.CellAccountScopeLeaf);
                ws.Cell(excelRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(excelRow, 4).SetValue(level);
                ws.Cell(excelRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                IXLCell debitCell = ws.Cell(excelRow, 5);
                IXLCell creditCell = ws.Cell(excelRow, 6);
                debitCell.Style.NumberFormat.Format = NumberFormatEditable;
                creditCell.Style.NumberFormat.Format = NumberFormatEditable;
                debitCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                creditCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Main-group rows get only the shaded header style and never an amount. Only leaf
                // rows get colored input cells and their existing amounts.
                if (isMain)
                {
                    var mainStyle = ws.Range(excelRow, 1, excelRow, 6);
                    mainStyle.Style.Fill.BackgroundColor = XLColor.FromHtml("#E0E7FF");
                    mainStyle.Style.Font.Bold = true;
                    mainStyle.Style.Font.FontColor = XLColor.FromHtml("#1E3A8A");
                }
                else
                {
                    ws.Range(excelRow, 1, excelRow, 6).Style.Fill.BackgroundColor = XLColor.White;
                    ws.Cell(excelRow, 1).Style.Font.Bold = true;
                    ws.Cell(excelRow, 1).Style.Font.FontColor = XLColor.FromHtml("#0F172A");
                    debitCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFFBEB");
                    creditCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF1F2");
                    debitCell.Style.Font.FontColor = XLColor.FromHtml("#047857");
                    creditCell.Style.Font.FontColor = XLColor.FromHtml("#BE123C");
                    debitCell.Style.Font.Bold = true;
                    creditCell.Style.Font.Bold = true;
                    if (debitAmt > 0m)
                    {
                        debitCell.Value = debitAmt;
                    }

                    if (creditAmt > 0m)
                    {
                        creditCell.Value = creditAmt;
                    }
                }

                excelRow++;
            }

            // Borders and the autofilter are skipped when no rows were exported, for example when
            // LeafAccountsOnly removed every row.
            if (sortedRows.Count > 0)
            {
                var dataRange = ws.Range(6, 1, lastDataRow, 6);
                dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
                dataRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#CBD5E1");
                dataRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#94A3B8");
                dataRange.SetAutoFilter();
            }

            // Freezing six rows keeps the title, summary, hint and column headers visible while
            // scrolling the accounts.
            ws.SheetView.FreezeRows(6);

            ws.Column(1).Width = 18;
            ws.Column(2).Width = 46;
            ws.Column(3).Width = 28;
            ws.Column(4).Width = 20;
            ws.Column(5).Width = 22;
            ws.Column(6).Width = 22;
        }

        private static void AddInstructionsSheet(XLWorkbook workbook)
        {
            // Added second, after the data sheet. The import skips this sheet by name when the
            // data sheet name is not found.
            IXLWorksheet ws = workbook.Worksheets.Add(InstructionsSheetName);
            ws.RightToLeft = true;
            ws.ShowGridLines = false;

            ws.Range(1, 1, 1, 3).Merge();
            ws.Cell(1, 1).Value = "تعليمات استيراد الأرصدة الافتتاحية (مزدوج مدين/دائن)";
            ws.Row(1).Height = 32;
            var title = ws.Range(1, 1, 1, 3);
            title.Style.Fill.BackgroundColor = XLColor.FromHtml("#0369A1");
            title.Style.Font.FontColor = XLColor.White;
            title.Style.Font.Bold = true;
            title.Style.Font.FontSize = 13.5;
            title.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            title.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Range(2, 1, 2, 3).Merge();
            ws.Cell(2, 1).Value =
                "التغيير الوحيد عن القالب السابع: إن وُجد قيد افتتاحي محفوظ لحساب في العمود D أو E تُحسب الفروقات على الرصيد وتُرحّل كقيد؛ لا يُعاد ترحيل الإجمالي على وجه الحصر. ";
            ws.Row(2).Height = 24;
            ws.Range(2, 1, 2, 3).Style.Fill.BackgroundColor = XLColor.FromHtml("#EFF6FF");
            ws.Range(2, 1, 2, 3).Style.Font.FontColor = XLColor.FromHtml("#1E3A8A");
            ws.Range(2, 1, 2, 3).Style.Font.Bold = true;
            ws.Range(2, 1, 2, 3).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Each entry holds three strings, written to columns A, B and C of one guide row.
            string[][] guide =
            {
                new[] { "الحسابات الرئيسية", OpeningBalanceValidationService.MainAccountBlankMessageAr,
                    "العمود I=1 و بيانات مجموعة — ترويسة لا ترحَّل عليها أرصدة؛ تتعدد في الإدخال" },
                new[] { "الحسابات التفصيلية", "D + E > 0",
                    "أرقام موجبة فقط في D مدين و E دائن — فرق إيجابي فقط بين الأرصدة، بدون إشارات" },
                new[] { "سجل محفوظ", "H/I=قيد افتتاحي", "لا يُعاد ترحيل الرصيد الإجمالي على وجه الحصر." },
                new[] { "حساب وحيد من القالب السابع", "1085", "خلية واحدة؛ لا تقارن D و E بين الصفوف" },
                new[] { "لصق Excel عشوائي", "—", "أولوية F↔J، ثم كود|اسم|تكلفة|D|E — كثيرة صفوف تنجح بلا عناوين" }
            };

            ws.Cell(4, 1).Value = "البند";
            ws.Cell(4, 2).Value = "القيمة";
            ws.Cell(4, 3).Value = "الحالة";
            ws.Row(4).Height = 25;
            var header = ws.Range(4, 1, 4, 3);
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
            header.Style.Font.FontColor = XLColor.White;
            header.Style.Font.Bold = true;
            header.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Guide rows start under the header in row 4, one row per entry, each tall enough for
            // wrapped text.
            int row = 5;
            foreach (string[] line in guide)
            {
                ws.Cell(row, 1).Value = line[0];
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#047857");
                ws.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFFBEB");
                ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(row, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                ws.Cell(row, 2).Value = line[1];
                ws.Cell(row, 2).Style.Font.Bold = true;
                ws.Cell(row, 2).Style.Font.FontColor = XLColor.FromHtml("#0F172A");
                ws.Cell(row, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFFBEB");
                ws.Cell(row, 2).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                ws.Cell(row, 2).Style.Alignment.WrapText = true;

                ws.Cell(row, 3).Value = line[2];
                ws.Cell(row, 3).Style.Font.FontColor = XLColor.FromHtml("#1E3A8A");
                ws.Cell(row, 3).Style.Fill.BackgroundColor = XLColor.White;
                ws.Cell(row, 3).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                ws.Cell(row, 3).Style.Alignment.WrapText = true;
                ws.Row(row).Height = 76;
                row++;
            }

            // Spans from the header row to the last guide row written; row holds one past the last
            // row after the loop.
            var fullTable = ws.Range(4, 1, row - 1, 3);
            fullTable.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            fullTable.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            fullTable.Style.Border.OutsideBorderColor = XLColor.FromHtml("#94A3B8");
            fullTable.Style.Border.InsideBorderColor = XLColor.FromHtml("#CBD5E1");

            ws.Column(1).Width = 14;
            ws.Column(2).Width = 36;
            ws.Column(3).Width = 90;
        }
    }
}
