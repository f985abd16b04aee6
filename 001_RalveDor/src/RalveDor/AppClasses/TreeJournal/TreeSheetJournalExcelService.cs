using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using RalveDor.UI.DesktopSections.EntryForms;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.AppClasses.TreeJournal
{
    // ───────────────────────────────────────────────────────────────────────
    //  خدمات استيراد وتصدير وقالب Excel الخاص بالقيد الشجري
    // ───────────────────────────────────────────────────────────────────────

    public static class TreeSheetJournalExcelService
    {
        /// <summary>
        /// The importer matches these sheet names case-insensitively. It looks for DataSheetName
        /// first, and skips the other two names when it falls back to another sheet, so renaming
        /// any of them changes which sheet gets imported.
        /// </summary>
        public const string DataSheetName = "قالب_القيد_الشجري";
        public const string InstructionsSheetName = "تعليمات_الاستخدام";
        public const string CostCentersSheetName = "مراكز_الكلفة_المتاحة";

        /// <summary>
        /// Excel format sections are positive;negative;zero. The zero section here is an empty
        /// literal, so a debit or credit cell holding 0 shows as blank.
        /// </summary>
        private const string NumberFormatEditable = "#,##0.##;-#,##0.##;\"\"";
        private const string NumberFormatSummary = "#,##0.##;-#,##0.##;\"0\"";

        /// <summary>
        /// Returns how many exported rows are leaf (non-main) accounts. Example: 10 nodes, one of
        /// them a split clone and three of them main, with LeafAccountsOnly off, gives 9 rows
        /// written and a return value of 6. It throws ArgumentException without options or an
        /// output path, and InvalidOperationException for a null or empty node list.
        /// </summary>
        public static int ExportTemplate(
            TreeJournalTemplateOptions options,
            IList<TreeJournalNode> nodes,
            DataTable costCentersLookup)
        {
            if (options == null || string.IsNullOrWhiteSpace(options.OutputPath))
                throw new ArgumentException("يرجى تحديد مسار حفظ الملف بشكل صحيح.");

            if (nodes == null || nodes.Count == 0)
                throw new InvalidOperationException("حساب التحميل المعتمد غير متوفر لإدخال البيانات.");

            // Drops nulls and split clones, and in leaf-only mode also main accounts. Input order
            // is kept and becomes the row order from row 7 down. The filtered list can still be
            // empty even though the input was not.
            var orderedNodes = nodes
                .Where(node => node != null
                               && !node.IsSplitClone
                               && (!options.LeafAccountsOnly || !node.IsMainAccount))
                .ToList();
            // Only the count of this list is used. It must equal the number of rows
            // BuildCostCenterSheet writes, since it sizes the validation source range. Both
            // methods skip the same rows (null or non-positive CentreID), which keeps the two in
            // step.
            var costCenterCodes = BuildCostCenterDisplayList(costCentersLookup);

            using (var workbook = new XLWorkbook())
            {
                // Set on the workbook before any sheet is added, so every sheet created below
                // inherits this font.
                workbook.Style.Font.FontName = "Segoe UI";
                workbook.Style.Font.FontSize = 11;

                // Sheets are added in this order, so the data sheet is the first tab. The
                // validation below looks sheets up by name, so all three must exist first.
                BuildDataSheet(workbook, options, orderedNodes, costCenterCodes.Count);
                BuildInstructionsSheet(workbook, options);
                BuildCostCenterSheet(workbook, costCentersLookup);

                if (costCenterCodes.Count > 0 && orderedNodes.Count > 0)
                {
                    var dataSheet = workbook.Worksheet(DataSheetName);
                    var costCenterSheet = workbook.Worksheet(CostCentersSheetName);
                    // Must match firstDataRow in BuildDataSheet; moving the data start there
                    // without changing it here misaligns the drop-down.
                    const int firstDataRow = 7;
                    var lastDataRow = firstDataRow + orderedNodes.Count - 1;
                    // The cost-centre list starts at row 4, under its title, notice and header
                    // rows. Example: 5 centres give the source range D4:D8.
                    var lastCostCenterRow = 4 + costCenterCodes.Count - 1;

                    // Column 9 is the cost-centre column (I) of every data row, including
                    // main-account rows. The second argument to List shows the in-cell drop-down
                    // arrow.
                    var validation = dataSheet.Range(firstDataRow, 9, lastDataRow, 9).CreateDataValidation();
                    validation.List(costCenterSheet.Range(4, 4, lastCostCenterRow, 4), true);
                    // Blank cells are allowed, and with the error message off, typed values
                    // outside the list are accepted without a popup.
                    validation.IgnoreBlanks = true;
                    validation.ShowErrorMessage = false;
                }

                // For a bare file name GetDirectoryName gives an empty string, so no folder is
                // created and SaveAs resolves the name against the current directory.
                var outputDirectory = Path.GetDirectoryName(options.OutputPath);
                if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
                    Directory.CreateDirectory(outputDirectory);

                workbook.SaveAs(options.OutputPath);
            }

            return orderedNodes.Count(node => !node.IsMainAccount);
        }

        /// <summary>
        /// Throws FileNotFoundException when the path is blank or the file is missing. Returns an
        /// empty TreePasteResult when the chosen sheet has no used cells. FileShare.ReadWrite lets
        /// the file be read while another program still holds it open for writing.
        /// </summary>
        public static TreePasteResult ImportTemplateFile(
            string filePath,
            IList<TreeJournalNode> allNodes,
            DataTable costCentersLookup)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                throw new FileNotFoundException("تعذر العثور على ملف Excel المراد استيراده.", filePath);

            var rows = new List<string[]>();
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var workbook = new XLWorkbook(fs))
            {
                // Sheet choice falls through three steps: the template's data sheet by name, then
                // the first sheet that is neither helper sheet, then simply the first sheet. A
                // renamed data sheet therefore still imports, and a workbook holding only helper
                // sheets reads its first one.
                var dataSheet = workbook.Worksheets
                                        .FirstOrDefault(w => string.Equals(w.Name, DataSheetName, StringComparison.OrdinalIgnoreCase))
                                ?? workbook.Worksheets.FirstOrDefault(w => !string.Equals(w.Name, InstructionsSheetName, StringComparison.OrdinalIgnoreCase)
                                                                          && !string.Equals(w.Name, CostCentersSheetName, StringComparison.OrdinalIgnoreCase))
                                ?? workbook.Worksheets.First();

                // RangeUsed returns null for a sheet with no used cells, which ends the import
                // with an empty result.
                var usedRange = dataSheet.RangeUsed();
                if (usedRange == null)
                    return new TreePasteResult();

                // Rows are read from the first used row, so the template's title, summary, hint
                // and header rows are not skipped here. Any of them that hold text are passed to
                // the parser along with the data rows.
                var firstRow = usedRange.FirstRow().RowNumber();
                var lastRow = usedRange.LastRow().RowNumber();
                var lastColumn = Math.Min(16, usedRange.LastColumn().ColumnNumber());

                for (var rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
                {
                    var values = new string[lastColumn];
                    var hasContent = false;
                    for (var columnIndex = 1; columnIndex <= lastColumn; columnIndex++)
                    {
                        var worksheetCell = dataSheet.Cell(rowIndex, columnIndex);
                        var cellValue = ReadCellText(worksheetCell);
                        values[columnIndex - 1] = cellValue;
                        if (!string.IsNullOrWhiteSpace(cellValue))
                            hasContent = true;
                    }

                    // Rows whose cells are all empty or whitespace are dropped, so gaps between
                    // data rows do not reach the parser.
                    if (hasContent)
                        rows.Add(values);
                }
            }

            // Parsing runs after the stream and workbook are disposed, working only on the copied
            // strings.
            return TreeSheetJournalService.ParseStructuredRows(rows, allNodes, costCentersLookup);
        }

        /// <summary>
        /// Converts one cell to culture-independent text. Numbers go through decimal so no grouping
        /// or locale separator appears. NaN and infinity become empty. A formula cell uses its
        /// stored result. Everything else goes through GetValue&lt;string&gt;, trimmed. Any
        /// exception, such as a double too large for decimal (for example 1e30), falls back to the
        /// displayed string, and then to empty.
        /// </summary>
        private static string ReadCellText(IXLCell cell)
        {
            if (cell == null || cell.IsEmpty())
                return string.Empty;

            try
            {
                if (cell.DataType == XLDataType.Number)
                {
                    var numericValue = cell.GetDouble();
                    if (double.IsNaN(numericValue) || double.IsInfinity(numericValue))
                        return string.Empty;

                    // The format keeps up to twelve fractional digits and drops trailing zeros:
                    // 2.50 becomes "2.5", and 3.0 becomes "3".
                    return ((decimal)numericValue).ToString("0.############", CultureInfo.InvariantCulture);
                }

                if (cell.HasFormula)
                {
                    // CachedValue is the result last stored with the formula; it is read as is and
                    // not recalculated here.
                    var cachedValue = cell.CachedValue;
                    if (cachedValue.IsNumber && cachedValue.GetNumber() is double cachedDouble)
                    {
                        if (!double.IsNaN(cachedDouble) && !double.IsInfinity(cachedDouble))
                            return ((decimal)cachedDouble).ToString("0.############", CultureInfo.InvariantCulture);
                    }

                    // Non-numeric formula results, such as text, are returned when non-blank. A
                    // blank or whitespace result falls through to GetValue below.
                    if (!cachedValue.IsBlank)
                    {
                        var cachedText = Convert.ToString(cachedValue, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(cachedText))
                            return cachedText;
                    }
                }

                // Trim also strips the indentation spaces the export puts before account names, so
                // imported names come back without them.
                return (cell.GetValue<string>() ?? string.Empty).Trim();
            }
            catch
            {
                try
                {
                    // Second chance for cells whose value cannot be read as a string or number:
                    // the cell's displayed text, trimmed.
                    return (cell.GetFormattedString(null) ?? string.Empty).Trim();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Lays out the data sheet in nine columns, right to left. Row 1 holds the title, row 2 an
        /// information banner, rows 3–4 summary labels over formulas, row 5 a hint and row 6 the
        /// column headers. Rows 7 onward hold one row per node, in list order.
        /// </summary>
        private static void BuildDataSheet(
            XLWorkbook workbook,
            TreeJournalTemplateOptions options,
            IList<TreeJournalNode> nodes,
            int costCenterCount)
        {
            var worksheet = workbook.Worksheets.Add(DataSheetName);
            worksheet.RightToLeft = true;
            worksheet.ShowGridLines = true;

            // Blank company or currency options fall back to fixed default texts. The fiscal-year
            // part is left empty when no year text is given.
            var companyName = string.IsNullOrWhiteSpace(options.CompanyName) ? "شركة الدقيق" : options.CompanyName.Trim();
            var currencyName = string.IsNullOrWhiteSpace(options.CurrencyName) ? "الدينار" : options.CurrencyName.Trim();
            var fiscalYearText = string.IsNullOrWhiteSpace(options.FiscalYearText)
                ? string.Empty
                : "السنة " + options.FiscalYearText.Trim();

            // Row 1: Title
            worksheet.Range(1, 1, 1, 9).Merge();
            worksheet.Cell(1, 1).Value = "قالب القيد الشجري الذكي";
            worksheet.Row(1).Height = 28;
            var titleRange = worksheet.Range(1, 1, 1, 9);
            titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
            titleRange.Style.Font.FontColor = XLColor.White;
            titleRange.Style.Font.Bold = true;
            titleRange.Style.Font.FontSize = 13;
            titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            // Row 2: Company / Fiscal Year / Currency
            worksheet.Range(2, 1, 2, 9).Merge();
            // Stamps the local time of export, formatted as yyyy-MM-dd HH:mm, into the banner.
            worksheet.Cell(2, 1).Value = string.Format(
                "{0}    |    {1}    |    العملة: {2}    |    تاريخ التصدير: {3:yyyy-MM-dd HH:mm}    |    قاعدة الرجوع: ادخل الاسم الكامل، اسم المجموعة، أو اسم الحساب الفرعي ثم اكتب رقمه فقط في المدين أو الدائن؛ يُملأ الحساب المقابل تلقائيا عند الحفظ، ويمكن تعديل ما يُملأ تلقائيا.",
                companyName, fiscalYearText, currencyName, DateTime.Now, InstructionsSheetName);
            worksheet.Row(2).Height = 22;
            var headerNoticeRange = worksheet.Range(2, 1, 2, 9);
            headerNoticeRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#15803D");
            headerNoticeRange.Style.Font.FontColor = XLColor.FromHtml("#FFFFFF");
            headerNoticeRange.Style.Font.Bold = true;
            headerNoticeRange.Style.Font.FontSize = 10;
            headerNoticeRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Row 3: Summary labels & Row 4: Summary formulas
            var firstDataRow = 7;
            // Math.Max keeps the summed range at least one row long, so the formulas stay valid
            // when no rows pass the filter. Example: 0 nodes give F7:F7, and 20 nodes give F7:F26.
            var lastDataRow = Math.Max(firstDataRow, firstDataRow + nodes.Count - 1);

            worksheet.Cell(3, 1).Value = "";
            worksheet.Range(3, 1, 4, 2).Merge();
            worksheet.Range(3, 1, 4, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#F0FDF4");
            worksheet.Range(3, 1, 4, 2).Style.Font.Bold = true;
            worksheet.Range(3, 1, 4, 2).Style.Font.FontColor = XLColor.FromHtml("#14532D");
            worksheet.Range(3, 1, 4, 2).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            worksheet.Range(3, 1, 4, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Col C: Total Debit
            worksheet.Cell(3, 3).Value = "إجمالي المدين";
            // Sums every data row in column F, main rows included. Export leaves main rows empty,
            // so the total covers leaf amounts unless the user types into a main row.
            worksheet.Cell(4, 3).FormulaA1 = $"SUM(F{firstDataRow}:F{lastDataRow})";
            worksheet.Cell(4, 3).Style.NumberFormat.Format = "#,##0.###";

            worksheet.Cell(3, 4).Value = "";
            worksheet.Cell(4, 4).FormulaA1 = $"IF(SUM(F{firstDataRow}:F{lastDataRow})=SUM(G{firstDataRow}:G{lastDataRow}),\"متوازن\",\"غير متوازن\")";
            worksheet.Cell(4, 4).Style.NumberFormat.Format = "@";

            // Col F: Total Credit
            worksheet.Cell(3, 6).Value = "إجمالي الدائن";
            worksheet.Cell(4, 6).FormulaA1 = $"SUM(G{firstDataRow}:G{lastDataRow})";
            worksheet.Cell(4, 6).Style.NumberFormat.Format = "#,##0.###";
            worksheet.Cell(4, 6).Style.Font.FontColor = XLColor.FromHtml("#1D4ED8");

            worksheet.Cell(3, 7).Value = "";
            worksheet.Cell(4, 7).FormulaA1 = "=IF(C3=\"إجمالي المدين\",0,0)";
            worksheet.Cell(4, 7).Style.NumberFormat.Format = "#,##0.###";
            worksheet.Cell(4, 7).Style.Font.FontColor = XLColor.FromHtml("#991B1B");

            // Col H: Net Diff
            worksheet.Cell(3, 8).Value = "صافي الفارق";
            // Debit total minus credit total. Example: 1500 debit against 1200 credit shows 300,
            // and a credit surplus shows as negative.
            worksheet.Cell(4, 8).FormulaA1 = $"SUM(F{firstDataRow}:F{lastDataRow})-SUM(G{firstDataRow}:G{lastDataRow})";
            worksheet.Cell(4, 8).Style.NumberFormat.Format = "#,##0.###";
            worksheet.Cell(4, 8).Style.Font.FontColor = XLColor.FromHtml("#6D28D9");

            worksheet.Cell(3, 9).Value = "الحالة";
            // Compares the two column sums for exact equality and shows one of two fixed status
            // texts. Rounding residue in typed amounts counts as unbalanced.
            worksheet.Cell(4, 9).FormulaA1 = $"IF(SUM(F{firstDataRow}:F{lastDataRow})=SUM(G{firstDataRow}:G{lastDataRow}),\"متوازن\",\"غير متوازن\")";
            worksheet.Cell(4, 9).Style.Font.FontColor = XLColor.FromHtml("#1E40AF");

            var summaryLabelRange = worksheet.Range(3, 3, 3, 9);
            summaryLabelRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#F59E0B");
            summaryLabelRange.Style.Font.Bold = true;
            summaryLabelRange.Style.Font.FontSize = 10;
            summaryLabelRange.Style.Font.FontColor = XLColor.FromHtml("#FFFFFF");
            summaryLabelRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            var summaryFormulaRange = worksheet.Range(4, 3, 4, 9);
            summaryFormulaRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
            summaryFormulaRange.Style.Font.Bold = true;
            summaryFormulaRange.Style.Font.FontSize = 11;
            summaryFormulaRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var headerRange = worksheet.Range(3, 1, 4, 9);
            headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            headerRange.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
            headerRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#93C5FD");
            worksheet.Row(3).Height = 19;
            worksheet.Row(4).Height = 24;

            // Instructions row
            worksheet.Range(5, 1, 5, 9).Merge();
            worksheet.Cell(5, 1).Value = "ابدأ بإدخال البيانات من الصف السابع. لا تعدّل أرقام الحسابات أو صف الإجماليات حتى يعمل الاستيراد والتحقق بدقة.";
            worksheet.Row(5).Height = 20;
            worksheet.Range(5, 1, 5, 9).Style.Font.FontSize = 9.5;
            worksheet.Range(5, 1, 5, 9).Style.Font.FontColor = XLColor.FromHtml("#1E3A8A");
            worksheet.Range(5, 1, 5, 9).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Header
            var costCenterLabel = MelroliaBusinessTypeService.IsSectorGroupVisible(RealTimeHub.CurrentBusinessType)
                ? "القطاع"
                : "مركز الكلفة";
            // Nine headers, one per column A–I. The last header's wording depends on whether any
            // cost centres were listed. The sector or cost-centre label comes from the current
            // business type.
            var headers = new[]
            {
                "رقم الحساب", "اسم الحساب", "النوع", "الطبيعة",
                options.IncludeCurrentBalances ? "الرصيد الحالي" : "الرصيد الحالي",
                $"مدين ({currencyName})", $"دائن ({currencyName})", "ملاحظات",
                costCenterCount > 0 ? costCenterLabel + " (كود + الاسم معاً)" : costCenterLabel + " (أدخل كود + الاسم)"
            };

            var headerRow = 6;
            worksheet.Row(headerRow).Height = 27;
            for (var i = 0; i < headers.Length; i++)
            {
                var cell = worksheet.Cell(headerRow, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontSize = 11;
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // Index 5 is the debit column (F) and index 6 the credit column (G); each gets its
                // own fill, and the rest share a common one.
                cell.Style.Fill.BackgroundColor = i == 6 ? XLColor.FromHtml("#991B1B") :
                                               i == 5 ? XLColor.FromHtml("#1D4ED8") : XLColor.FromHtml("#0F766E");
            }

            var currentRow = firstDataRow;
            foreach (var node in nodes)
            {
                worksheet.Row(currentRow).Height = 22;
                var accountCodeCell = worksheet.Cell(currentRow, 1);
                // Text format keeps codes such as ones with leading zeros from being turned into
                // numbers if the user retypes them.
                accountCodeCell.Style.NumberFormat.Format = "@";
                accountCodeCell.SetValue(node.AccountCode ?? string.Empty);
                accountCodeCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var accountNameCell = worksheet.Cell(currentRow, 2);
                // Indentation appears only in full-tree mode: three spaces per level, capped at
                // level 8. Example: level 2 gives 6 spaces, and level 12 gives 24.
                var indentPrefix = !options.LeafAccountsOnly && node.Level > 0
                    ? new string(' ', Math.Min(node.Level, 8) * 3)
                    : string.Empty;
                accountNameCell.SetValue(indentPrefix + (node.AccountName ?? string.Empty));

                var typeCell = worksheet.Cell(currentRow, 3);
                typeCell.SetValue(node.IsMainAccount ? "رئيسي" : "فرعي");
                typeCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var natureCell = worksheet.Cell(currentRow, 4);
                natureCell.SetValue(node.NatureBadgeText ?? string.Empty);
                natureCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var balanceCell = worksheet.Cell(currentRow, 5);
                // A balance is written only when balances are requested and the amount is at least
                // 0.005 in size, so 0.004 stays blank. The value is the node's preformatted text,
                // not a number.
                if (options.IncludeCurrentBalances && Math.Abs(node.CurrentLedgerBalance) >= 0.005m)
                    balanceCell.SetValue(node.CurrentBalanceText);
                else
                    balanceCell.SetValue(string.Empty);
                balanceCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                balanceCell.Style.Font.FontColor = XLColor.FromHtml("#1D4ED8");

                var debitCell = worksheet.Cell(currentRow, 6);
                var creditCell = worksheet.Cell(currentRow, 7);
                debitCell.Style.NumberFormat.Format = NumberFormatEditable;
                creditCell.Style.NumberFormat.Format = NumberFormatEditable;
                debitCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                creditCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Main-account rows get only shading and bold text. Amounts, notes and cost
                // centres are filled only on leaf rows.
                if (node.IsMainAccount)
                {
                    var mainRange = worksheet.Range(currentRow, 1, currentRow, 9);
                    mainRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#EFF6FF");
                    mainRange.Style.Font.Bold = true;
                    mainRange.Style.Font.FontColor = XLColor.FromHtml("#14532D");
                }
                else
                {
                    var dataRange = worksheet.Range(currentRow, 1, currentRow, 9);
                    dataRange.Style.Fill.BackgroundColor = XLColor.White;
                    worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                    worksheet.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#1E3A8A");
                    debitCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F0FDF4");
                    creditCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#FEFCE8");
                    debitCell.Style.Font.FontColor = XLColor.FromHtml("#1D4ED8");
                    creditCell.Style.Font.FontColor = XLColor.FromHtml("#166534");
                    debitCell.Style.Font.Bold = true;
                    creditCell.Style.Font.Bold = true;

                    // Only positive amounts are prefilled; zero or negative values leave the cell
                    // blank, which the zero section of the format also shows as blank.
                    if (node.Debit > 0m)
                        debitCell.Value = node.Debit;
                    if (node.Credit > 0m)
                        creditCell.Value = node.Credit;

                    if (!string.IsNullOrWhiteSpace(node.Notes))
                        worksheet.Cell(currentRow, 8).SetValue(node.Notes);

                    if (node.HasExplicitCostCenter)
                        worksheet.Cell(currentRow, 9).SetValue(node.CostCenterDisplayText);
                }

                currentRow++;
            }

            // Border and autofilter span the header row through the last data row. With no rows
            // there is no data range to format.
            if (nodes.Count > 0)
            {
                var dataRange = worksheet.Range(headerRow, 1, lastDataRow, 9);
                dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
                dataRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#CBD5E1");
                dataRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#94A3B8");
                dataRange.SetAutoFilter();
            }

            if (!options.IncludeCurrentBalances)
            {
                worksheet.Column(5).Hide();
            }

            // Freezes rows 1–6, so the titles, totals and headers stay visible while scrolling the
            // data.
            worksheet.SheetView.FreezeRows(headerRow);
            worksheet.Column(1).Width = 16;
            worksheet.Column(2).Width = 42;
            worksheet.Column(3).Width = 14;
            worksheet.Column(4).Width = 20;
            worksheet.Column(5).Width = 18;
            worksheet.Column(6).Width = 20;
            worksheet.Column(7).Width = 20;
            worksheet.Column(8).Width = 30;
            worksheet.Column(9).Width = 26;
        }

        /// <summary>
        /// Writes fixed guidance text: a title, a notice row, then a three-column table with a
        /// header on row 4 and one step per row from row 5. The content does not vary with the
        /// entry being exported.
        /// </summary>
        private static void BuildInstructionsSheet(XLWorkbook workbook, TreeJournalTemplateOptions options)
        {
            var worksheet = workbook.Worksheets.Add(InstructionsSheetName);
            worksheet.RightToLeft = true;
            worksheet.ShowGridLines = false;

            worksheet.Range(1, 1, 1, 3).Merge();
            worksheet.Cell(1, 1).Value = "تعليمات استخدام قالب القيد الشجري الذكي";
            worksheet.Row(1).Height = 32;
            var titleRange = worksheet.Range(1, 1, 1, 3);
            titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#991B1B");
            titleRange.Style.Font.FontColor = XLColor.White;
            titleRange.Style.Font.Bold = true;
            titleRange.Style.Font.FontSize = 13.5;
            titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            worksheet.Range(2, 1, 2, 3).Merge();
            worksheet.Cell(2, 1).Value = "اعتمد على اسم الحساب الرئيسي في المدين أو الدائن، وإذا كان الحساب من التصنيفات الرئيسية استخدم اسم المجموعة مباشرة، أو اكتب اسم الحساب الفرعي إذا كنت تريد الترحيل مباشرة وسيعود النظام إلى الرقم الرئيسي تلقائيا.";
            worksheet.Row(2).Height = 24;
            worksheet.Range(2, 1, 2, 3).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
            worksheet.Range(2, 1, 2, 3).Style.Font.FontColor = XLColor.FromHtml("#7C2D12");
            worksheet.Range(2, 1, 2, 3).Style.Font.Bold = true;
            worksheet.Range(2, 1, 2, 3).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Each entry is three strings for columns A, B and C. The table's border range comes
            // from the final rowIndex, so adding an entry needs no other change.
            var steps = new[]
            {
                new[] { "الهدف", "إدخال قيد يومي شجري سريع ودقيق بما في ذلك مراكز الكلفة داخل نموذج واحد.", "استبدل واجهة العرض والمراجع والأرقام بمحتوى موثق لكل خلية في الدليل التفصيلي." },
                new[] { "أين أكتب الأرقام أو الأسماء؟", "يمكن الكتابة في رقم الحساب أو اسم الحساب وسأملأ الاسم أو الرقم تلقائيا؛ والأفضل اعتماد الأسماء في الإدخال.", "ادخل الرقم المباشر أو اسم الحساب الرئيسي في عمود (المدين) أو (الدائن) فقط." },
                new[] { "أمثلة على الإدخال", "مثال: اكتب 1 في المدين ليملأ النظام (1 موجودات) تلقائيا، ويمكن استبدال الاسم من أول الصف بموجودات طويلة.", "في الاستيراد، رقم الحساب أو اسم الحساب واحدة من الخانتين تكفي." },
                new[] { "المدين / الدائن", "اكتب القيم الصريحة داخل الأعمدة المخصصة، ويمكن استدعاء هذه القيم تلقائيا من الحسابات الرئيسية.", "كل صف يجب أن يحمل مدينا أو دائنا صريحا عند الترحيل." },
                new[] { "الملء التلقائي", "يمكن تعديل أسماء الحسابات والقيم المملوءة والمركز المُستنتج؛ التحقق بالأسفل هو الفيصل.", "دقق كل صف مستورد قبل الحفظ؛ لا تحفظ القيد دون مراجعة الحسابات والمبالغ." }
            };

            worksheet.Cell(4, 1).Value = "عنصر العمل";
            worksheet.Cell(4, 2).Value = "الطريقة";
            worksheet.Cell(4, 3).Value = "ملاحظات هامة";
            worksheet.Row(4).Height = 25;
            var tableHeaderRange = worksheet.Range(4, 1, 4, 3);
            tableHeaderRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
            tableHeaderRange.Style.Font.FontColor = XLColor.White;
            tableHeaderRange.Style.Font.Bold = true;
            tableHeaderRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            tableHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var rowIndex = 5;
            foreach (var step in steps)
            {
                worksheet.Cell(rowIndex, 1).Value = step[0];
                worksheet.Cell(rowIndex, 1).Style.Font.Bold = true;
                worksheet.Cell(rowIndex, 1).Style.Font.FontColor = XLColor.FromHtml("#7C2D12");
                worksheet.Cell(rowIndex, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
                worksheet.Cell(rowIndex, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(rowIndex, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                worksheet.Cell(rowIndex, 2).Value = step[1];
                worksheet.Cell(rowIndex, 2).Style.Font.Bold = true;
                worksheet.Cell(rowIndex, 2).Style.Font.FontColor = XLColor.FromHtml("#991B1B");
                worksheet.Cell(rowIndex, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
                worksheet.Cell(rowIndex, 2).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                worksheet.Cell(rowIndex, 2).Style.Alignment.WrapText = true;

                worksheet.Cell(rowIndex, 3).Value = step[2];
                worksheet.Cell(rowIndex, 3).Style.Font.FontColor = XLColor.FromHtml("#1E3A8A");
                worksheet.Cell(rowIndex, 3).Style.Fill.BackgroundColor = XLColor.White;
                worksheet.Cell(rowIndex, 3).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                worksheet.Cell(rowIndex, 3).Style.Alignment.WrapText = true;
                worksheet.Row(rowIndex).Height = 76;
                rowIndex++;
            }

            // rowIndex has moved one past the last step, so with five steps the bordered table is
            // A4:C9.
            var stepsRange = worksheet.Range(4, 1, rowIndex - 1, 3);
            stepsRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            stepsRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            stepsRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#94A3B8");
            stepsRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#CBD5E1");

            worksheet.Column(1).Width = 14;
            worksheet.Column(2).Width = 34;
            worksheet.Column(3).Width = 88;
        }

        /// <summary>
        /// Lists the usable cost centres (or sectors) from row 4 down. Column D holds the
        /// insertable text that the data sheet's drop-down points at. Rows are skipped by the same
        /// rules as BuildCostCenterDisplayList, so the row count matches the validation range
        /// ExportTemplate computes.
        /// </summary>
        private static void BuildCostCenterSheet(XLWorkbook workbook, DataTable costCentersLookup)
        {
            var worksheet = workbook.Worksheets.Add(CostCentersSheetName);
            worksheet.RightToLeft = true;
            worksheet.ShowGridLines = true;
            var isSectorGroup = MelroliaBusinessTypeService.IsSectorGroupVisible(RealTimeHub.CurrentBusinessType);

            worksheet.Range(1, 1, 1, 4).Merge();
            worksheet.Cell(1, 1).Value = isSectorGroup ? "لائحة القطاعات المتاحة" : "لائحة مراكز الكلفة المتاحة";
            worksheet.Row(1).Height = 26;
            worksheet.Range(1, 1, 1, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
            worksheet.Range(1, 1, 1, 4).Style.Font.FontColor = XLColor.White;
            worksheet.Range(1, 1, 1, 4).Style.Font.Bold = true;
            worksheet.Range(1, 1, 1, 4).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            worksheet.Range(2, 1, 2, 4).Merge();
            worksheet.Cell(2, 1).Value = "لا تعدّل هذه الورقة. استخدم لائحة الكود والاسم الظاهرين في عمود مركز الكلفة داخل ورقة القيد.";
            worksheet.Row(2).Height = 21;
            worksheet.Range(2, 1, 2, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
            worksheet.Range(2, 1, 2, 4).Style.Font.FontColor = XLColor.FromHtml("#7C2D12");

            worksheet.Cell(3, 1).Value = "الكود";
            worksheet.Cell(3, 2).Value = "اسم البحث";
            worksheet.Cell(3, 3).Value = isSectorGroup ? "اسم المجموعة" : "الرمز المستقل";
            worksheet.Cell(3, 4).Value = "الكود + الاسم للإدراج";
            worksheet.Row(3).Height = 24;
            worksheet.Range(3, 1, 3, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#0F766E");
            worksheet.Range(3, 1, 3, 4).Style.Font.FontColor = XLColor.White;
            worksheet.Range(3, 1, 3, 4).Style.Font.Bold = true;
            worksheet.Range(3, 1, 3, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var rowIndex = 4;
            // Without a CentreID column nothing is listed, and the placeholder message below takes
            // row 4.
            if (costCentersLookup != null && costCentersLookup.Columns.Contains("CentreID"))
            {
                foreach (DataRow row in costCentersLookup.Rows)
                {
                    if (row["CentreID"] == DBNull.Value)
                        continue;

                    // Centres with a null or non-positive id are skipped and leave no gap, so rows
                    // stay contiguous for the drop-down range.
                    var centreId = Convert.ToInt32(row["CentreID"]);
                    if (centreId <= 0)
                        continue;

                    var centreName = costCentersLookup.Columns.Contains("CentreName") && row["CentreName"] != DBNull.Value
                        ? Convert.ToString(row["CentreName"]).Trim()
                        : string.Empty;
                    // When no code column or value exists, the numeric id stands in as the code
                    // text.
                    var centreCode = costCentersLookup.Columns.Contains("CentreCode") && row["CentreCode"] != DBNull.Value
                        ? Convert.ToString(row["CentreCode"]).Trim()
                        : centreId.ToString(CultureInfo.InvariantCulture);
                    // Shows "name - code" unless the name is blank or equals the code ignoring
                    // case, in which case only the code is shown. Example: "Sales" with "S01"
                    // gives "Sales - S01", while "S01" with "s01" gives "s01".
                    var displayText = !string.IsNullOrWhiteSpace(centreName) && !string.Equals(centreName, centreCode, StringComparison.OrdinalIgnoreCase)
                        ? centreName + " - " + centreCode
                        : centreCode;

                    worksheet.Cell(rowIndex, 1).Value = centreId;
                    worksheet.Cell(rowIndex, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    // Name cells are formatted as text so numeric-looking names are kept as
                    // written.
                    worksheet.Cell(rowIndex, 2).Style.NumberFormat.Format = "@";
                    worksheet.Cell(rowIndex, 2).SetValue(centreName);
                    worksheet.Cell(rowIndex, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    worksheet.Cell(rowIndex, 3).SetValue(centreCode);
                    worksheet.Cell(rowIndex, 4).SetValue(displayText);
                    rowIndex++;
                }
            }

            // rowIndex still at 4 means no centre rows were written. ExportTemplate then sees a
            // zero count and adds no validation pointing at this placeholder.
            if (rowIndex == 4)
            {
                worksheet.Range(4, 1, 4, 4).Merge();
                worksheet.Cell(4, 1).Value = isSectorGroup ? "لا توجد قطاعات معرفة حالياً في قاعدة البيانات." : "لا توجد مراكز كلفة معرفة حالياً في قاعدة البيانات.";
                worksheet.Cell(4, 1).Style.Font.FontColor = XLColor.FromHtml("#1E3A8A");
                worksheet.Cell(4, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            else
            {
                var tableRange = worksheet.Range(3, 1, rowIndex - 1, 4);
                tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
                tableRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#94A3B8");
                tableRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#CBD5E1");
            }

            worksheet.Column(1).Width = 12;
            worksheet.Column(2).Width = 16;
            worksheet.Column(3).Width = 34;
            worksheet.Column(4).Width = 38;
        }

        /// <summary>
        /// Produces the same display strings as column D of the cost-centre sheet, in table order,
        /// using identical skip and fallback rules. ExportTemplate uses its count to size the
        /// drop-down source range.
        /// </summary>
        private static List<string> BuildCostCenterDisplayList(DataTable costCentersLookup)
        {
            var result = new List<string>();
            if (costCentersLookup == null || !costCentersLookup.Columns.Contains("CentreID"))
                return result;

            foreach (DataRow row in costCentersLookup.Rows)
            {
                if (row["CentreID"] == DBNull.Value)
                    continue;

                var centreId = Convert.ToInt32(row["CentreID"]);
                if (centreId <= 0)
                    continue;

                var centreName = costCentersLookup.Columns.Contains("CentreName") && row["CentreName"] != DBNull.Value
                    ? Convert.ToString(row["CentreName"]).Trim()
                    : string.Empty;
                var centreCode = costCentersLookup.Columns.Contains("CentreCode") && row["CentreCode"] != DBNull.Value
                    ? Convert.ToString(row["CentreCode"]).Trim()
                    : centreId.ToString(CultureInfo.InvariantCulture);
                var displayText = !string.IsNullOrWhiteSpace(centreName) && !string.Equals(centreName, centreCode, StringComparison.OrdinalIgnoreCase)
                    ? centreName + " - " + centreCode
                    : centreCode;
                result.Add(displayText);
            }

            return result;
        }
    }
}
