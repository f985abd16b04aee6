/*
 * Builds a workbook of empty official financial-statement templates and saves it to the path in
 * the options. The export method first resolves the fiscal-year label and dates, company name,
 * activity, currency and header line, falling back to defaults when a lookup fails. It then adds
 * one sheet per selected statement and disclosure through the sheet builders, collecting an index
 * entry and a result part for each. The guide sheet is created first so it is the first tab, but
 * it is filled last because the index needs every sheet name. The static helpers share a
 * title-block, header-row, amount-style and band layout so all sheets look the same.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ClosedXML.Excel;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Common
{
    public sealed partial class FinancialPackageExcelService
    {
        /// <summary>
        /// Returns a result object rather than throwing: Success is set only after the workbook
        /// saves, and Error carries a message for a missing options object or path, or for any
        /// exception raised while building or saving.
        /// </summary>
        public FinancialPackageResult ExportBlankOfficialTemplates2026(FinancialPackageOptions o, Action<string> progress = null)
        {
            // OutputPath is copied before validation so even an error result reports the requested
            // path, which is null when the options object itself is null.
            var result = new FinancialPackageResult { OutputPath = o?.OutputPath };
            if (o == null || string.IsNullOrWhiteSpace(o.OutputPath))
            {
                result.Error = "مسار الملف غير صالح.";
                return result;
            }

            // The fiscal-year defaults are the current calendar year, from 1 January to 31
            // December. They are used when no fiscal-year ID is given or when the lookup below
            // fails or finds no row.
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            string yearLabel = UiStrings.DOH() + DateTime.Today.Year.ToString(invariant);
            DateTime fiscalStart = new DateTime(DateTime.Today.Year, 1, 1);
            DateTime fiscalEnd = new DateTime(DateTime.Today.Year, 12, 31);

            // The lookup runs only for a positive ID, and the empty catch leaves the defaults in
            // place on any database error. When a row is found, the label, start and end all come
            // from the first row, and the dates are cut to their date part.
            if (o.FiscalYearID > 0)
            {
                try
                {
                    using (var db = new DatabaseAccess())
                    {
                        var dt = new DataTable();
                        db.GetData(@"SELECT FiscalYearName, Date_Start, Date_End FROM fiscal_years WHERE FiscalYearID=@Id;",
                            new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = o.FiscalYearID } }, dt);
                        if (dt.Rows.Count > 0)
                        {
                            yearLabel = Convert.ToString(dt.Rows[0]["FiscalYearName"]) ?? yearLabel;
                            fiscalStart = Convert.ToDateTime(dt.Rows[0]["Date_Start"]).Date;
                            fiscalEnd = Convert.ToDateTime(dt.Rows[0]["Date_End"]).Date;
                        }
                    }
                }
                catch { }
            }

            // Company name and activity start from the same placeholder. Each is replaced only by
            // a non-blank, trimmed value. companyInfo stays null if Data_Get throws, and that null
            // is what BuildHeaderText later receives.
            string companyName = UiStrings.DOI();
            string activity = UiStrings.DOI();
            CompanyInfo companyInfo = null;
            try
            {
                var ci = new CompanyInfo();
                ci.Data_Get();
                companyInfo = ci;
                if (!string.IsNullOrWhiteSpace(ci.CompanyName)) companyName = ci.CompanyName.Trim();
                if (!string.IsNullOrWhiteSpace(ci.Activity)) activity = ci.Activity.Trim();
            }
            catch { }

            // A fixed currency name is the fallback, replaced only when the default currency
            // resolver returns a non-blank name without throwing.
            string currency = "دينار";
            try
            {
                var sym = global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
                if (!string.IsNullOrWhiteSpace(sym)) currency = sym;
            }
            catch { }

            // Settings from the options win over the stored ones, and both go through Normalize.
            // The official header line is null when settings are missing or the header is
            // disabled, and WriteTitleBlock then skips that row.
            var templateSettings = FinancialPackageTemplateSettings.Normalize(o.TemplateSettings ?? FinancialPackageTemplateSettings.Load());
            string officialHeaderLine = templateSettings != null && templateSettings.HeaderEnabled ? templateSettings.BuildHeaderText(companyInfo) : null;

            // Only periodLine uses the actual fiscal end date. pasDate and the two column captions
            // fix day and month at 31/12 and take only the year from fiscalEnd, so an end of
            // 31/12/2025 gives captions for 2025 and the comparative 2024.
            string periodLine = $"للسنة المالية المنتهية في {fiscalEnd.ToString("dd/MM/yyyy", invariant)}";
            string pasDate = $"31.12.{fiscalEnd.Year.ToString(invariant)}";
            string dateCurYear = $"بتاريخ 31/12/{fiscalEnd.Year.ToString(invariant)} (مُدقّق) القيمة بـ{currency}";
            string dateCmpYear = $"بتاريخ 31/12/{(fiscalEnd.Year - 1).ToString(invariant)} (مُدقّق) القيمة بـ{currency}";

            try
            {
                // The workbook is disposed when the using block ends, so SaveAs must happen inside
                // it, as it does at the end of the block.
                using (var wb = new XLWorkbook())
                {
                    progress?.Invoke("إنشاء الملفّ …");
                    // The guide sheet is added before any statement so it becomes the first tab;
                    // its content is written only after all entries are known.
                    var guideWs = wb.Worksheets.Add("دليل_الإعداد");
                    guideWs.RightToLeft = true;
                    // Each tuple is (tab text, reference name, title, actual sheet name), the
                    // order WriteIndexSheet reads as tab, name, title and sheetRef.
                    var entries = new List<(string, string, string, string)>();

                    // Each enabled part adds its sheet, then an index entry, then a result part.
                    // The index therefore lists sheets in this fixed order: trial balance, balance
                    // sheet, income statement, equity changes, cash flow, disclosures.
                    if (o.IncludeTrialBalance)
                    {
                        progress?.Invoke("ميزان المراجعة …");
                        // The builder returns the sheet name it actually used, which may differ
                        // from the requested one after uniquing; that returned name feeds the
                        // index hyperlink.
                        string name = AddDetailSheet(wb, companyName, officialHeaderLine, periodLine, currency);
                        entries.Add(("↩  ارجع", "فهرس النماذج", "فهرس النماذج الرسمية — توحيد النظام 2026",
                            name));
                        result.Parts.Add(new FinancialPackagePart { Title = "ميزان المراجعة", Included = true, Note = "نموذج رسمي فارغ" });
                    }

                    if (o.IncludeBalanceSheet)
                    {
                        progress?.Invoke("قائمة المركز المالي …");
                        string name = BuildBalanceSheet(wb, companyName, officialHeaderLine, pasDate, dateCurYear, dateCmpYear);
                        entries.Add(("↩  ارجع", "فهرس النماذج", "قائمة المركز المالي (الميزانيّة العموميّة)",
                            name));
                        result.Parts.Add(new FinancialPackagePart { Title = "قائمة المركز المالي", Included = true, Note = "نموذج رسمي فارغ" });
                    }

                    if (o.IncludeIncomeStatement)
                    {
                        progress?.Invoke("قائمة الدخل …");
                        bool summary = o.IncomeStatementSummaryLayout;
                        // The builder's last argument is the inverse of the summary flag, so true
                        // asks for the multi-step layout and false for the summary one, matching
                        // the title chosen on the next line.
                        string name = BuildIncomeComparisonSheet(wb, companyName, officialHeaderLine, periodLine, dateCurYear, dateCmpYear, !summary);
                        string title = summary ? "قائمة الدخل (ملخّصة)" : "قائمة الدخل الشاملة (متعدّدة الخطوات)";
                        entries.Add(("↩  ارجع", "فهرس النماذج", title,
                            name));
                        result.Parts.Add(new FinancialPackagePart { Title = UiStrings.BMT() + title, Included = true, Note = "نموذج رسمي فارغ" });
                    }

                    if (o.IncludeEquityChanges)
                    {
                        progress?.Invoke("قائمة التغيّرات في حقوق الملكيّة …");
                        string name = BuildDatedReportSheet(wb, companyName, officialHeaderLine, periodLine, fiscalStart, fiscalEnd, currency);
                        entries.Add(("↩  ارجع", "فهرس النماذج", "قائمة التغيّرات في حقوق الملكيّة",
                            name));
                        result.Parts.Add(new FinancialPackagePart { Title = "قائمة التغيّرات في حقوق الملكيّة", Included = true, Note = "نموذج رسمي فارغ" });
                    }

                    if (o.IncludeCashFlow)
                    {
                        progress?.Invoke("قائمة التدفّقات النقديّة …");
                        string name = BuildPackageSheet(wb, companyName, officialHeaderLine, periodLine, dateCurYear, dateCmpYear, o.CashFlowIndirect);
                        string title = "قائمة التدفّقات النقديّة (طريقة " + (o.CashFlowIndirect ? "غير المباشرة" : "المباشرة") + UiStrings.EU();
                        entries.Add(("↩  ارجع", "فهرس النماذج", title,
                            name));
                        result.Parts.Add(new FinancialPackagePart { Title = UiStrings.BMT() + title, Included = true, Note = "نموذج رسمي فارغ" });
                    }

                    if (o.IncludeDisclosures)
                    {
                        // Disclosures produce one sheet per definition from the catalog. An empty
                        // catalog adds nothing, and the index label combines the supplementary
                        // flag with the schedule number, formatted with the invariant culture.
                        foreach (var def in DisclosureCatalogHelper.GetAllOfficialDefinitionsForBlankTemplate())
                        {
                            string heading = def.DisplayName;
                            progress?.Invoke("نموذج " + heading + " …");
                            string name = AddDisclosureSheet(wb, def, companyName, officialHeaderLine, periodLine, dateCurYear, dateCmpYear, currency, fiscalEnd.Year);
                            string label = (def.IsSupplementarySchedule ? "جدولة تكميليّة " : "إيضاح ") + def.ScheduleNumber.ToString(invariant) + UiStrings.EU();
                            entries.Add((UiStrings.DOW(), label, def.Name, name));
                            result.Parts.Add(new FinancialPackagePart { Title = UiStrings.BMT() + heading, Included = true, Note = "نموذج رسمي فارغ" });
                        }
                    }

                    // Fiscal-year statement page + index sheet
                    progress?.Invoke("صفحة «إعداد السنوات المالية»…");
                    // The fiscal-year page is written whatever the include flags are. The next
                    // line assumes that call appended its sheet at the end of the workbook, since
                    // it takes the last worksheet to get its name.
                    WriteSignatureSheet(wb, yearLabel, fiscalEnd, null, templateSettings, true);
                    var fiscalYearSheet = wb.Worksheets.Last();
                    entries.Add(("↩  دليل", "دليل الإعداد", "صفحة «إعداد السنوات المالية» — للقراءة فقط", fiscalYearSheet.Name));
                    result.Parts.Add(new FinancialPackagePart { Title = "إعداد السنوات المالية", Included = true, Note = UiStrings.EmptyValueText() });

                    // The index is written here, after all sheets exist, so every hyperlink points
                    // at a real sheet name.
                    WriteIndexSheet(guideWs, companyName, activity, yearLabel, fiscalStart, fiscalEnd, currency, entries);
                    progress?.Invoke("حفظ الملفّ …");
                    wb.SaveAs(o.OutputPath);
                }

                result.Success = true;
                progress?.Invoke("تمّ إنشاء الملفّ.");
                return result;
            }
            catch (Exception ex)
            {
                LogPrintingError(ex, UiStrings.DOz(), UiStrings.DoA());
                result.Error = "حدث خطأ أثناء الإنشاء.";
                return result;
            }
        }

        /// <summary>
        /// Writes the guide sheet: company heading lines, fiscal-period and currency lines, a
        /// notice block, then a four-column table with one row per entry whose last cell links to
        /// that sheet.
        /// </summary>
        private static void WriteIndexSheet(IXLWorksheet ws, string companyName, string activity, string yearLabel,
            DateTime fiscalStart, DateTime fiscalEnd, string currency,
            List<(string tab, string name, string title, string sheetRef)> entries)
        {
            // The cursor carries the next free row. WriteSizedLine takes it by ref and advances
            // it, and the bare RowNumber++ lines leave blank spacer rows.
            var cursor = new SheetRowCursor { Worksheet = ws, RowNumber = 1 };
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            WriteSizedLine(UiStrings.Dny() + companyName, 13, true, XLColor.FromArgb(15, 23, 42), ref cursor);
            WriteSizedLine(UiStrings.Dlu() + activity, 11, false, null, ref cursor);
            cursor.RowNumber++;
            WriteSizedLine(UiStrings.DoB(), 14, true, HeaderBandBg, ref cursor);
            WriteSizedLine(UiStrings.Dob(), 11, true, null, ref cursor);
            WriteSizedLine("للسنة المالية المنتهية في " + fiscalEnd.ToString("dd/MM/yyyy", invariant) + UiStrings.Er() + yearLabel
                + UiStrings.DGY() + fiscalStart.ToString("dd/MM/yyyy", invariant) + UiStrings.aYe()
                + fiscalEnd.ToString("dd/MM/yyyy", invariant) + UiStrings.EU(), 11, false, null, ref cursor);
            WriteSizedLine(UiStrings.Dlw() + currency + UiStrings.DoC(), 10.5, false, null, ref cursor);
            cursor.RowNumber++;
            // The post-increment writes the notice into the current row and moves the cursor on,
            // so the fixed text lines that follow each take their own row.
            var noticeCell = ws.Cell(cursor.RowNumber++, 1);
            noticeCell.Value = UiStrings.Doc();
            noticeCell.Style.Font.Bold = true;
            noticeCell.Style.Font.FontColor = XLColor.FromArgb(180, 83, 9);
            ws.Cell(cursor.RowNumber++, 1).Value = "منشآت تتعامل بنظام البيع المكيف وتقديم الخدمات السكنية (استضافة وسكن الطلبة)";
            ws.Cell(cursor.RowNumber++, 1).Value = "مسمّى القوائم المعتمد في عينة هذا الملفّ: قائمة المركز المالي وقائمة الدخل الشاملة (تطبيق البندان 46 و 120) — لا تُستعمل تسميات بديلة";
            ws.Cell(cursor.RowNumber++, 1).Value = "العملة: اكتب رمز العملة (بدلاً من \"القيمة بـ{currency}\" الافتراضي) — إن أمكن: {EOL}";
            cursor.RowNumber++;
            // The table header uses the shared header style; the cursor is advanced separately
            // because WriteHeaderRow takes a row number, not the cursor.
            string[] headers = { "تبويب الفهرس", "الإيضاح المرجعي", "العنوان", "صفحة النموذج" };
            WriteHeaderRow(ws, cursor.RowNumber, headers);
            cursor.RowNumber++;
            foreach (var e in entries)
            {
                int row = cursor.RowNumber;
                ws.Cell(row, 1).Value = e.tab;
                ws.Cell(row, 2).Value = e.name;
                ws.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(row, 2).Style.Font.Bold = true;
                ws.Cell(row, 3).Value = e.title;
                var lnkCell = ws.Cell(row, 4);
                lnkCell.Value = "افتح «" + e.sheetRef + UiStrings.EU();
                // The internal link quotes the sheet name and doubles any single quote inside it,
                // as Excel sheet references require, so a sheet named O'Neil becomes 'O''Neil'!A1.
                lnkCell.SetHyperlink(new XLHyperlink("'" + e.sheetRef.Replace("'", "''") + "'!A1"));
                lnkCell.Style.Font.FontColor = XLColor.FromArgb(29, 78, 216);
                lnkCell.Style.Font.Underline = XLFontUnderlineValues.Single;
                lnkCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // Hair bottom borders on columns 1 to 4 separate entry rows without the weight of
                // the header band.
                for (int c = 1; c <= 4; c++) ws.Cell(row, c).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                cursor.RowNumber++;
            }
            // Widths sized to content: reference code, exact name, title, sheet link
            ws.Column(1).Width = 28;
            ws.Column(2).Width = 22;
            ws.Column(3).Width = 62;
            ws.Column(4).Width = 28;
            // This works back to the table header row: after the header at row N the cursor moves
            // to N+1, and k entries bring it to N+1+k, so subtracting k and 1 gives N. It stays
            // correct with no entries, and it freezes everything down to and including the header.
            ws.SheetView.FreezeRows(cursor.RowNumber - entries.Count - 1);
        }

        /// <summary>
        /// Writes the standard heading in column A and returns the first row free for the table.
        /// With a header line, rows 1 to 5 hold header, company, title, subtitle and web link and 7
        /// is returned; without one it returns 6, since r += 2 leaves a blank row after the link.
        /// </summary>
        private static int WriteTitleBlock(IXLWorksheet ws, string companyName, string officialHeaderLine, string title, string subtitle)
        {
            int r = 1;
            if (!string.IsNullOrWhiteSpace(officialHeaderLine))
            {
                ws.Cell(r, 1).Value = officialHeaderLine.Trim();
                ws.Cell(r, 1).Style.Font.Bold = true;
                ws.Cell(r, 1).Style.Font.FontSize = 10;
                r++;
            }
            ws.Cell(r, 1).Value = UiStrings.Dny() + companyName;
            ws.Cell(r, 1).Style.Font.Bold = true;
            ws.Cell(r, 1).Style.Font.FontSize = 11.5;
            r++;
            ws.Cell(r, 1).Value = title;
            ws.Cell(r, 1).Style.Font.Bold = true;
            ws.Cell(r, 1).Style.Font.FontSize = 13;
            ws.Cell(r, 1).Style.Font.FontColor = HeaderBandBg;
            r++;
            ws.Cell(r, 1).Value = subtitle;
            ws.Cell(r, 1).Style.Font.Bold = true;
            ws.Cell(r, 1).Style.Font.FontSize = 10.5;
            r++;
            ClosedXML.Excel.IXLCell webLink = ws.Cell(r, 1);
            webLink.Value = "الموقع الرسمي — vendor.example";
            webLink.SetHyperlink(new ClosedXML.Excel.XLHyperlink("https://vendor.example"));
            webLink.Style.Font.FontSize = 9.5;
            webLink.Style.Font.FontColor = XLColor.FromArgb(29, 78, 216);
            webLink.Style.Font.Underline = ClosedXML.Excel.XLFontUnderlineValues.Single;
            r += 2;
            return r;
        }

        /// <summary>
        /// Styles one header row starting at column 1 with as many cells as there are headers. Row
        /// height 28 and wrapping leave room for captions that break over two lines.
        /// </summary>
        private static void WriteHeaderRow(IXLWorksheet ws, int row, string[] headers)
        {
            ws.Row(row).Height = 28;
            for (int c = 0; c < headers.Length; c++)
            {
                var cell = ws.Cell(row, c + 1);
                cell.Value = headers[c];
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontSize = 10.5;
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Fill.BackgroundColor = HeaderBandBg;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                cell.Style.Alignment.WrapText = true;
                cell.Style.Border.TopBorder = XLBorderStyleValues.Medium;
                cell.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
                cell.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.RightBorder = XLBorderStyleValues.Thin;
            }
        }

        /// <summary>
        /// Used for empty amount input cells: a number format plus hair borders on bottom, left and
        /// right, with no top border so stacked rows form a light grid.
        /// </summary>
        private static void ApplyAmountCellStyle(IXLCell cell)
        {
            cell.Style.NumberFormat.Format = UiStrings.DoI();
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
            cell.Style.Border.LeftBorder = XLBorderStyleValues.Hair;
            cell.Style.Border.RightBorder = XLBorderStyleValues.Hair;
        }

        /// <summary>
        /// Writes a bold formula cell with the shared amount format. The fill is applied only when
        /// bg is not null. The top border is always thin, and the bottom border is double when
        /// topDouble is true and thin otherwise.
        /// </summary>
        private static void WriteFormulaCell(IXLCell cell, string formula, XLColor bg, bool topDouble = false)
        {
            cell.FormulaA1 = formula;
            cell.Style.NumberFormat.Format = BuildAmountNumberFormat();
            cell.Style.Font.Bold = true;
            if (bg != null) cell.Style.Fill.BackgroundColor = bg;
            cell.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.BottomBorder = topDouble ? XLBorderStyleValues.Double : XLBorderStyleValues.Thin;
        }

        /// <summary>
        /// Applies the band to columns 1 through toCol of one row, so a band covers the label cells
        /// as well as the amount cells. A null bg leaves the existing fill, and bold false leaves
        /// the existing font weight.
        /// </summary>
        private static void ApplyRowBand(IXLWorksheet ws, int row, int toCol, XLColor bg, bool bold, bool topDouble = false)
        {
            for (int c = 1; c <= toCol; c++)
            {
                var cell = ws.Cell(row, c);
                if (bold) cell.Style.Font.Bold = true;
                if (bg != null) cell.Style.Fill.BackgroundColor = bg;
                cell.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.BottomBorder = topDouble ? XLBorderStyleValues.Double : XLBorderStyleValues.Thin;
            }
        }

        // 1 -> A, 2 -> B, ..., 26 -> Z, 27 -> AA
        private static string GetColumnLetter(int c)
        {
            return XLHelper.GetColumnLetterFromNumber(c, false);
        }

        /// <summary>
        /// Returns a fixed fallback text for a null or empty list. Otherwise each schedule number
        /// becomes an address through a builder set to the given column letter, and the addresses
        /// are joined with commas between two fixed text pieces.
        /// </summary>
        private static string JoinColumnReferences(string colLetter, IEnumerable<int> scheduleNumbers)
        {
            var builder = new CellAddressBuilder();
            builder.colLetter = colLetter;
            var nums = (scheduleNumbers ?? Enumerable.Empty<int>()).ToList();
            if (nums.Count == 0) return UiStrings.RP();
            return UiStrings.Doi() + string.Join(",", nums.Select(builder.BuildAddress)) + UiStrings.EU();
        }

        /// <summary>
        /// Builds the empty trial-balance sheet: title block, an eight-column header, one row per
        /// account code, then a grand-total row and a row of derived formulas below it. Returns the
        /// unique sheet name actually added.
        /// </summary>
        private static string AddDetailSheet(XLWorkbook wb, string companyName, string officialHeaderLine, string periodLine, string currency)
        {
            string name = UniqueSheetName(wb, UiStrings.arI());
            var ws = wb.Worksheets.Add(name);
            ws.RightToLeft = true;
            int r = WriteTitleBlock(ws, companyName, officialHeaderLine, UiStrings.DoJ() + currency + UiStrings.EU(), periodLine);
            string[] headers =
            {
                UiStrings.DAs(), UiStrings.Doj(), UiStrings.DoK(), UiStrings.Dok(),
                UiStrings.DoL(), UiStrings.Dol(), UiStrings.DoM(), UiStrings.Dom()
            };
            // The header row is kept because the sheet freezes at this row at the end.
            int headerRow = r;
            WriteHeaderRow(ws, headerRow, headers);
            r++;
            // The last five rows use EmptyValueText for both code and label; they still get amount
            // styling and row formulas and fall inside the total range.
            var rows = new (string code, string label)[]
            {
                (UiStrings.CAa(), UiStrings.DoN()),
                (UiStrings.CAh(), UiStrings.Don()),
                (UiStrings.CAJ(), UiStrings.DoO()),
                (UiStrings.Doo(), UiStrings.DoP()),
                (UiStrings.CAB(), UiStrings.Dop()),
                (UiStrings.bkG(), UiStrings.DoQ()),
                (UiStrings.DhF(), UiStrings.Doq()),
                (UiStrings.Dhj(), UiStrings.DoR()),
                (UiStrings.CAc(), UiStrings.Dor()),
                (UiStrings.Dho(), UiStrings.DoS()),
                (UiStrings.DhP(), UiStrings.Dos()),
                (UiStrings.Dhp(), UiStrings.DoT()),
                (UiStrings.bas(), UiStrings.Dot()),
                (UiStrings.bkg(), UiStrings.DoU()),
                (UiStrings.Dhf(), UiStrings.Dou()),
                (UiStrings.cYi(), UiStrings.DoV()),
                (UiStrings.cYK(), UiStrings.Dov()),
                (UiStrings.DoW(), UiStrings.Dow()),
                (UiStrings.cYJ(), UiStrings.DoX()),
                (UiStrings.Dox(), UiStrings.DoY()),
                (UiStrings.Doy(), UiStrings.DoZ()),
                (UiStrings.CAE(), UiStrings.du()),
                (UiStrings.Doz(), UiStrings.DPA()),
                (UiStrings.DPa(), UiStrings.DPB()),
                (UiStrings.DPb(), UiStrings.DPC()),
                (UiStrings.DPc(), UiStrings.DPD()),
                (UiStrings.DPd(), UiStrings.DPE()),
                (UiStrings.DPe(), UiStrings.DPF()),
                (UiStrings.DPf(), UiStrings.DPG()),
                (UiStrings.DPg(), UiStrings.DPH()),
                (UiStrings.DPh(), UiStrings.DPI()),
                (UiStrings.DPi(), UiStrings.DPJ()),
                (UiStrings.EmptyValueText(), UiStrings.EmptyValueText()),
                (UiStrings.EmptyValueText(), UiStrings.EmptyValueText()),
                (UiStrings.EmptyValueText(), UiStrings.EmptyValueText()),
                (UiStrings.EmptyValueText(), UiStrings.EmptyValueText()),
                (UiStrings.EmptyValueText(), UiStrings.EmptyValueText())
            };
            // With no official header line the header is row 6, so the rows here run from 7 to 43
            // (37 rows) and the grand total lands on row 44; a header line shifts every row down
            // by one.
            int firstDataRow = r;
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            foreach (var row in rows)
            {
                ws.Cell(r, 1).Value = row.code;
                ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(r, 2).Value = row.label;
                for (int c = 1; c <= 2; c++) ws.Cell(r, c).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                // Columns 3 to 6 are left empty for input with amount styling. Columns 7 and 8 get
                // per-row formulas built from fixed fragments with this row's number spliced in at
                // each reference.
                for (int c = 3; c <= 6; c++) ApplyAmountCellStyle(ws.Cell(r, c));
                // The row number is formatted with the invariant culture so the formula text never
                // picks up culture-specific digits.
                string rr = r.ToString(invariant);
                ws.Cell(r, 7).FormulaA1 = UiStrings.DPj() + rr + UiStrings.DPK() + rr + UiStrings.DPk() + rr + UiStrings.DPL() + rr
                    + UiStrings.DPl() + rr + UiStrings.DPK() + rr + UiStrings.DPk() + rr + UiStrings.DPL() + rr + UiStrings.cmF();
                ws.Cell(r, 7).Style.NumberFormat.Format = BuildAmountNumberFormat();
                ws.Cell(r, 7).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                ws.Cell(r, 8).FormulaA1 = UiStrings.DPM() + rr + UiStrings.DPm() + rr + UiStrings.DPN() + rr + UiStrings.DPn() + rr
                    + UiStrings.DPO() + rr + UiStrings.DPm() + rr + UiStrings.DPN() + rr + UiStrings.DPn() + rr + UiStrings.cmF();
                ws.Cell(r, 8).Style.NumberFormat.Format = BuildAmountNumberFormat();
                ws.Cell(r, 8).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                r++;
            }
            int lastDataRow = r - 1;

            // The grand-total row spans columns 1 to 8. Each amount column from 3 to 8 gets a
            // formula formatted with its column letter and the first and last data rows, for
            // example C, 7 and 43 in the layout above.
            ws.Cell(r, 2).Value = UiStrings.DPo();
            ApplyRowBand(ws, r, 8, GrandBandBg, true, true);
            for (int c = 3; c <= 8; c++)
            {
                string letter = GetColumnLetter(c);
                WriteFormulaCell(ws.Cell(r, c), string.Format(UiStrings.DPP(), letter, firstDataRow, letter, lastDataRow), GrandBandBg, true);
            }
            // totalRow is kept because the next row's formulas refer to it.
            int totalRow = r;
            r++;

            // The row under the total has formulas only in columns 4, 6 and 8, each formatted with
            // the total row number passed twice; columns 3, 5 and 7 get only the band styling.
            ws.Cell(r, 2).Value = UiStrings.DPp();
            ApplyRowBand(ws, r, 8, TotalBandBg, true, false);
            WriteFormulaCell(ws.Cell(r, 4), string.Format(UiStrings.DPQ(), totalRow, totalRow), TotalBandBg, false);
            WriteFormulaCell(ws.Cell(r, 6), string.Format(UiStrings.DPq(), totalRow, totalRow), TotalBandBg, false);
            WriteFormulaCell(ws.Cell(r, 8), string.Format(UiStrings.DPR(), totalRow, totalRow), TotalBandBg, false);

            ws.Column(1).Width = 14;
            ws.Column(2).Width = 42;
            ws.Columns(3, 8).Width = 18;
            // Freezing at the header row keeps the title block and column captions visible while
            // the account rows scroll.
            ws.SheetView.FreezeRows(headerRow);
            return name;
        }
    }
}
