using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using App;
using ClosedXML.Excel;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Builders;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// خدمة التصدير الموحّد للقوائم المالية الرسمية إلى Excel.
    /// </summary>
    public sealed partial class FinancialPackageExcelService
    {
        private const string PercentFormat = "0.00;-0.00;\"-\"";
        private const string DateFormat = "yyyy/mm/dd";
        private const string IntegerFormat = "0;-0;\"-\"";
        /// <summary>تنسيق يُظهر الصفر خلية فارغة.</summary>
        private const string BlankInputFormat = "#,##0.00;-#,##0.00;\"\"";
        private const string BlankPctFormat = "0.00%;-0.00%;\"\"";

        /// <summary>
        /// تنسيق أرقام Excel بعدد المنازل العشرية للعملة الأساسية.
        /// </summary>
        private static string BuildAmountNumberFormat()
        {
            int decimals = MelroliaDecimalPrecision.BaseCurrencyDecimals;
            if (decimals <= 0)
                return "#,##0;-#,##0;\"-\"";
            string frac = new string('0', decimals);
            return "#,##0." + frac + ";-#,##0." + frac + ";\"-\"";
        }

        public FinancialPackageResult Export(FinancialPackageOptions options, Action<string> progress = null)
        {
            var res = new FinancialPackageResult { OutputPath = options?.OutputPath };
            if (options == null || options.FiscalYearID <= 0 || string.IsNullOrWhiteSpace(options.OutputPath))
            {
                res.Error = UiStrings.Dkd();
                return res;
            }

            string fyName;
            DateTime fyStart;
            DateTime fyEnd;
            bool fyClosed;
            try
            {
                using (DatabaseAccess db = new())
                {
                    DataTable dt = new();
                    db.GetData("SELECT * FROM `FiscalYears` WHERE `ID` = @fy LIMIT 1 ;", new[]
                    {
                        new MySql.Data.MySqlClient.MySqlParameter("fy", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = options.FiscalYearID }
                    }, dt);
                    if (dt.Rows.Count == 0)
                    {
                        res.Error = UiStrings.CPB();
                        return res;
                    }
                    DataRow row = dt.Rows[0];
                    fyName = Convert.ToString(row["Name"]) ?? UiStrings.EmptyValueText();
                    fyStart = Convert.ToDateTime(row["StartDate"]).Date;
                    fyEnd = Convert.ToDateTime(row["EndDate"]).Date;
                    fyClosed = Convert.ToBoolean(row["IsClosed"]);
                }
            }
            catch (Exception ex)
            {
                LogPrintingError(ex, "FinancialPackageExcelService.Export.LoadFiscalYear", "SELECT * FROM FiscalYears");
                res.Error = UiStrings.Dkf();
                return res;
            }

            bool postClosing = options.TrialBalancePostClosing;

            FiscalYearStatementRecord approval;
            try
            {
                using (DatabaseAccess db = new())
                    approval = FiscalYearStatementService.Load(db, options.FiscalYearID);
            }
            catch (Exception ex)
            {
                LogPrintingError(ex, "FinancialPackageExcelService.Export.LoadApproval", UiStrings.DnI());
                res.Error = UiStrings.Dkg();
                return res;
            }

            string authGate = options.IncludeIncomeStatement || options.IncludeBalanceSheet ||
                options.IncludeCashFlow || options.IncludeEquityChanges || options.IncludeDisclosures
                ? FinancialStatementOfficialGate.PackageAuthorisationBlockReason(approval, fyEnd, fyClosed)
                : null;

            if (authGate != null && options.OfficialTemplate)
            {
                res.Error = UiStrings.DkH() + Environment.NewLine + authGate + Environment.NewLine + UiStrings.Dni();
                return res;
            }

            var template = FinancialPackageTemplateSettings.Normalize(
                options.TemplateSettings ?? FinancialPackageTemplateSettings.Load());
            options.StatementApproval = approval;
            var issues = new List<string>();
            var disposables = new List<IDisposable>();
            XLWorkbook wb = null;
            try
            {
                wb = new XLWorkbook();
                try
                {
                    string companyName = UiStrings.EmptyValueText();
                    string companyActivity = UiStrings.EmptyValueText();
                    CompanyInfo companyInfo = null;
                    try
                    {
                        var company = new CompanyInfo();
                        company.Data_Get();
                        companyInfo = company;
                        companyName = (company.CompanyName ?? UiStrings.EmptyValueText()).Trim();
                        companyActivity = (company.Activity ?? UiStrings.EmptyValueText()).Trim();
                    }
                    catch (Exception ex)
                    {
                        LogPrintingError(ex, "FinancialPackageExcelService.Export.LoadCompany", UiStrings.Dnj());
                        res.Parts.Add(new FinancialPackagePart
                        {
                            Title = UiStrings.DnK(),
                            Included = false,
                            Note = UiStrings.Dnk()
                        });
                    }

                    string customHeaderLine = template != null && template.HeaderEnabled
                        ? template.BuildHeaderText(companyInfo)
                        : null;

                    string period = UiStrings.DLx() + fyEnd.ToString(UiStrings.gv(), System.Globalization.CultureInfo.InvariantCulture);
                    var db2 = new DatabaseAccess();
                    disposables.Add(db2);

                    // جمع جداول الإيضاحات النشطة فعلياً قبل الغلاف حتى يظهر سردها في المحتويات.
                    var disclosureSheets =
                        new List<(DisclosureDefinition Definition, DataTable Dt, string EmptySheetTitle, string ErrorSheetTitle)>();
                    HashSet<int> activeScheduleNumbers = null;
                    DisclosureNumberingMap numberingMap = null;
                    List<string> activeDisclosureTitles = null;
                    if (options.IncludeDisclosures)
                    {
                        activeScheduleNumbers = new HashSet<int>();
                        var officialScheduleNumbers = new HashSet<int>();
                        activeDisclosureTitles = new List<string>();
                        var helper = new ScheduleDisclosureHelper();
                        var allDefs = DisclosureCatalogHelper.GetAll();
                        allDefs.Sort((a, b) => a.ScheduleNumber.CompareTo(b.ScheduleNumber));
                        foreach (var def in allDefs)
                        {
                            if (def == null || def.ScheduleNumber <= 0 || string.IsNullOrWhiteSpace(def.Name) ||
                                !FinancialPackageService.IsDisclosureIncluded(def))
                                continue;
                            string title = def.DisplayName;
                            progress?.Invoke(UiStrings.DkI() + title + UiStrings.CuO());
                            try
                            {
                                DataTable disclosureDt = helper.GetScheduleData(
                                    def,
                                    options.FiscalYearID,
                                    previousFiscalYearId: null,
                                    currentAsOfDate: fyEnd,
                                    previousAsOfDate: null,
                                    costCenterId: options.CostCenterID,
                                    hideZeroRows: options.HideZeroDisclosureRows);
                                if (disclosureDt == null || disclosureDt.Rows.Count == 0 ||
                                    !FinancialPackageService.HasMeaningfulAmounts(disclosureDt))
                                {
                                    disclosureSheets.Add((def, null, title, null));
                                    continue;
                                }
                                activeScheduleNumbers.Add(def.ScheduleNumber);
                                if (!def.IsSupplementarySchedule)
                                    officialScheduleNumbers.Add(def.ScheduleNumber);
                                activeDisclosureTitles.Add(title);
                                disclosureSheets.Add((def, disclosureDt, null, null));
                            }
                            catch (Exception ex)
                            {
                                LogPrintingError(ex, "FinancialPackageExcelService.Export.Disclosure",
                                    UiStrings.Dnl() + title + UiStrings.DnM());
                                disclosureSheets.Add((def, null, null, title));
                            }
                        }
                        bool renumber = options.RenumberDisclosuresSequentially ??
                            template != null && template.RenumberActiveDisclosuresSequentially;
                        numberingMap = DisclosureNumberingMap.FromActiveNumbers(
                            activeScheduleNumbers, renumber, officialScheduleNumbers);

                        // تطبيق الأرقام النهائية قبل بناء الغلاف حتى يقرأ الفهرس من نفس الخريطة.
                        activeDisclosureTitles.Clear();
                        for (int i = 0; i < disclosureSheets.Count; i++)
                        {
                            var ds = disclosureSheets[i];
                            if (ds.Dt == null || ds.Definition == null)
                                continue;
                            var finalDef = numberingMap.ApplyToDefinition(ds.Definition);
                            disclosureSheets[i] = (finalDef, ds.Dt, ds.EmptySheetTitle, ds.ErrorSheetTitle);
                            activeDisclosureTitles.Add(finalDef.DisplayName);
                        }
                    }
                    else if (options.RenumberDisclosuresSequentially ??
                        template != null && template.RenumberActiveDisclosuresSequentially)
                    {
                        numberingMap = DisclosureNumberingService.ResolveForContext(
                            options.FiscalYearID,
                            previousFiscalYearId: null,
                            asOfDate: fyEnd,
                            previousAsOfDate: null,
                            costCenterId: options.CostCenterID,
                            hideZeroRows: options.HideZeroDisclosureRows);
                    }

                    if (template == null || template.CoverEnabled)
                    {
                        progress?.Invoke(UiStrings.Dnm());
                        WriteCoverSheet(wb, options, template, companyName, companyActivity, fyName, fyStart, fyEnd,
                            fyClosed, postClosing, approval, db2, activeDisclosureTitles);
                    }

                    // تجميع المصدر الموحّد لتسويات السنة المالية
                    var collected = new FinancialStatementsSet();

                    // ميزان المراجعة
                    if (options.IncludeTrialBalance)
                    {
                        string title = postClosing ? UiStrings.DkK() : UiStrings.Dkj();
                        progress?.Invoke(UiStrings.Dkk() + title + UiStrings.CuO());
                        RunPackagePart(res, issues, title, () => AddTBSheet(wb, res, options, template, fyStart, fyEnd, postClosing,
                            title, collected));
                    }

                    // دفتر الأستاذ
                    if (options.IncludeGeneralLedger)
                    {
                        string title = UiStrings.DFo();
                        progress?.Invoke(UiStrings.DnN() + title + UiStrings.CuO());
                        RunPackagePart(res, issues, title, () => AddGLSheet(wb, res, options, template, fyStart, fyEnd, postClosing));
                    }

                    // دفتر اليومية
                    if (options.IncludeGeneralJournal)
                    {
                        string title = UiStrings.Dfd();
                        progress?.Invoke(UiStrings.DnN() + title + UiStrings.CuO());
                        RunPackagePart(res, issues, title, () => AddJournalSheet(wb, options, template, title, fyStart, fyEnd));
                    }

                    // الميزانية العمومية
                    if (options.IncludeBalanceSheet)
                    {
                        bool useInterim = options.BalanceSheetInterim || !postClosing;
                        string bsTitle = BalanceSheetStatementReportBuilder.StatementTitleFor(useInterim,
                            options.BalanceSheetSummaryLayout);
                        progress?.Invoke(UiStrings.Dkk() + bsTitle + UiStrings.CuO());
                        RunPackagePart(res, issues, bsTitle, () => AddBalanceSheetSheet(wb, res, options, template,
                            fyStart, fyEnd, useInterim, postClosing, collected));
                    }

                    // قائمة الدخل
                    if (options.IncludeIncomeStatement)
                    {
                        string isTitle = options.IncomeStatementSummaryLayout ? UiStrings.DGM() : UiStrings.arN();
                        progress?.Invoke(UiStrings.Dkk() + isTitle + UiStrings.CuO());
                        RunPackagePart(res, issues, UiStrings.bQi(), () => AddIncomeSheet(wb, res, options, template, fyStart, fyEnd,
                            postClosing, collected));
                    }

                    // قائمة التغيرات في حقوق الملكية
                    if (options.IncludeEquityChanges)
                    {
                        progress?.Invoke(UiStrings.Dko());
                        RunPackagePart(res, issues, UiStrings.Dgw(), () => AddEquitySheet(wb, res, options, template, fyStart, fyEnd,
                            postClosing));
                    }

                    // قائمة التدفقات النقدية
                    if (options.IncludeCashFlow)
                    {
                        progress?.Invoke(UiStrings.DkP());
                        RunPackagePart(res, issues, UiStrings.ahD(), () => AddCashFlowSheet(wb, res, options, template, fyStart, fyEnd,
                            postClosing));
                    }

                    // التحقق من التسويات بعد الجمع.
                    if (options.IncludeBalanceSheet || options.IncludeIncomeStatement ||
                        options.IncludeEquityChanges || options.IncludeCashFlow)
                    {
                        progress?.Invoke(UiStrings.DkQ());
                        try
                        {
                            res.Reconciliation = FinancialPackageService.RunPackageReconciliation(
                                options, fyStart, fyEnd, postClosing, collected);
                        }
                        catch (Exception ex)
                        {
                            LogPrintingError(ex, "FinancialPackageExcelService.Export.Reconciliation", UiStrings.DnO());
                            issues.Add(UiStrings.DkS());
                        }
                        if (!options.OfficialTemplate && res.Reconciliation != null)
                        {
                            RunPackagePart(res, issues, UiStrings.DkS(), () => AddReconciliationSheet(wb, res.Reconciliation, template));
                        }

                        if (res.Reconciliation != null && res.Reconciliation.BlocksOfficial)
                        {
                            if (options.OfficialTemplate)
                            {
                                res.Error = UiStrings.Dkq() + Environment.NewLine + res.Reconciliation.OfficialBlockReason +
                                            Environment.NewLine + UiStrings.Dno();
                                return res;
                            }
                            AddFooterNote(wb, UiStrings.DnP());
                        }
                        else if (res.Reconciliation == null && options.OfficialTemplate)
                        {
                            res.Error = UiStrings.Dnp() + Environment.NewLine + UiStrings.DnQ();
                            return res;
                        }
                    }

                    if (authGate != null && !options.OfficialTemplate)
                    {
                        AddFooterNote(wb, UiStrings.Dnq());
                    }

                    // الإيضاحات
                    if (options.IncludeDisclosures)
                    {
                        foreach (var ds in disclosureSheets)
                        {
                            if (ds.ErrorSheetTitle != null)
                            {
                                issues.Add(ds.ErrorSheetTitle);
                                res.Parts.Add(new FinancialPackagePart
                                {
                                    Title = ds.ErrorSheetTitle,
                                    Included = false,
                                    Note = UiStrings.DkJ()
                                });
                                continue;
                            }
                            if (ds.EmptySheetTitle != null)
                            {
                                res.Parts.Add(new FinancialPackagePart
                                {
                                    Title = ds.EmptySheetTitle,
                                    Included = false,
                                    Note = UiStrings.Dki()
                                });
                                continue;
                            }
                            var definition = ds.Definition;
                            var dt = ds.Dt;
                            string title = definition.DisplayName;
                            progress?.Invoke(UiStrings.Dkk() + title + UiStrings.CuO());
                            RunPackagePart(res, issues, title, () => AddDisclosureSheet(wb, definition, dt, fyStart, fyEnd, template));
                        }
                    }

                    if (issues.Count > 0)
                    {
                        var uniqueIssues = issues.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToList();
                        res.Success = false;
                        res.Error = UiStrings.DnR() + uniqueIssues.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                    UiStrings.Dkv() +
                                    string.Join(UiStrings.Lh(), uniqueIssues) + UiStrings.eP() + Environment.NewLine + UiStrings.Dnr();
                        return res;
                    }

                    // التوقيعات
                    int coverSheetCount = (template == null || template.CoverEnabled) ? 1 : 0;
                    if (wb.Worksheets.Count <= coverSheetCount)
                    {
                        res.Error = UiStrings.DnS();
                        return res;
                    }
                    if (template == null || template.SignaturesEnabled)
                    {
                        WriteSignatureSheet(wb, fyName, fyEnd, approval, template, fyClosed);
                        res.Parts.Add(new FinancialPackagePart { Title = UiStrings.Dku(), Included = true, Note = UiStrings.EmptyValueText() });
                    }

                    progress?.Invoke(UiStrings.Dns());
                    wb.SaveAs(options.OutputPath);
                }
                finally
                {
                    wb?.Dispose();
                }

                res.Success = true;
                progress?.Invoke(UiStrings.Dky());
                return res;
            }
            catch (Exception ex)
            {
                LogPrintingError(ex, UiStrings.DnT(), UiStrings.Dnt());
                res.Error = UiStrings.DnU();
                return res;
            }
            finally
            {
                foreach (var d in disposables)
                {
                    if (d == null) continue;
                    try { d.Dispose(); } catch (Exception) { }
                }
            }
        }

        private static void AddFooterNote(XLWorkbook wb, string message = null)
        {
            if (wb == null) return;
            string bodyText = UiStrings.Dnu() + (string.IsNullOrWhiteSpace(message)
                    ? UiStrings.DnV()
                    : message);
            if (!wb.TryGetWorksheet(UiStrings.Dnv(), out IXLWorksheet ws))
                ws = wb.Worksheets.FirstOrDefault();
            if (ws == null) return;

            IXLRow lastRow = ws.LastRowUsed();
            int r = (lastRow?.RowNumber() ?? 0) + 2;
            var cell = ws.Cell(r, 1);
            cell.Value = bodyText;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 12.5;
            cell.Style.Font.FontColor = XLColor.FromArgb(192, 57, 43);
        }

        private static DataTable BuildReconciliationTable(ReconciliationReport report)
        {
            var dt = new DataTable(UiStrings.ajG());
            dt.Columns.Add(UiStrings.DJU(), typeof(string));
            dt.Columns.Add(UiStrings.DLy(), typeof(string));
            dt.Columns.Add(UiStrings.DLZ(), typeof(string));
            dt.Columns.Add(UiStrings.Ddu(), typeof(string));
            dt.Columns.Add(UiStrings.DnW(), typeof(decimal));
            dt.Columns.Add(UiStrings.Ddx(), typeof(string));
            dt.Columns.Add(UiStrings.Dnw(), typeof(decimal));
            dt.Columns.Add(UiStrings.DaL(), typeof(decimal));

            if (report == null)
                return dt;

            foreach (var chk in report.Checks.OrderBy(c => c.SortOrder).ThenByDescending(c => c.Severity))
            {
                var dr = dt.NewRow();
                dr[UiStrings.DJU()] = chk.StatusText;
                dr[UiStrings.DLy()] = FinancialPackageService.ResolveDisclosureCaption(chk.Invariant);
                dr[UiStrings.DLZ()] = chk.IsSkipped ? chk.Label + UiStrings.PayTypeSeparator() + chk.Note : chk.Label;
                dr[UiStrings.Ddu()] = chk.IsSkipped ? string.Empty : chk.LeftCaption;
                dr[UiStrings.DnW()] = !chk.IsSkipped && chk.LeftAmount.HasValue ? chk.LeftAmount.Value : (object)DBNull.Value;
                dr[UiStrings.Ddx()] = chk.IsSkipped ? string.Empty : chk.RightCaption;
                dr[UiStrings.Dnw()] = !chk.IsSkipped && chk.RightAmount.HasValue ? chk.RightAmount.Value : (object)DBNull.Value;
                dr[UiStrings.DaL()] = !chk.IsSkipped && chk.Difference.HasValue ? chk.Difference.Value : (object)DBNull.Value;
                dt.Rows.Add(dr);
            }

            return dt;
        }

        private static void RunPackagePart(FinancialPackageResult result, List<string> issues, string title, Func<bool> build)
        {
            try
            {
                bool ok = build();
                result.Parts.Add(new FinancialPackagePart { Title = title, Included = ok, Note = ok ? UiStrings.EmptyValueText() : UiStrings.Dki() });
            }
            catch (Exception ex)
            {
                issues?.Add(title);
                LogPrintingError(ex, "FinancialPackageExcelService.TryAddPart", UiStrings.Dnx() + title + UiStrings.DnY());
                result.Parts.Add(new FinancialPackagePart { Title = title, Included = false, Note = UiStrings.DkJ() });
            }
        }

        private static void WriteCoverSheet(XLWorkbook wb, FinancialPackageOptions options, FinancialPackageTemplateSettings template,
            string companyName, string companyActivity, string fyName,
            DateTime fyStart, DateTime fyEnd,
            bool fyClosed, bool postClosing,
            FiscalYearStatementRecord approval, DatabaseAccess db,
            IReadOnlyList<string> activeDisclosureTitles)
        {
            var ws = wb.Worksheets.Add(UiStrings.Dnv());
            ws.RightToLeft = true;
            ws.Column(1).Width = 105;
            int r = 1;
            void WriteLine(string t, bool bold, double size)
            {
                if (string.IsNullOrWhiteSpace(t)) { r++; return; }
                var c = ws.Cell(r, 1);
                c.Value = t;
                c.Style.Font.Bold = bold;
                c.Style.Font.FontSize = size;
                r++;
            }

            bool hasTemplateCoverText = template != null && !string.IsNullOrWhiteSpace(template.CoverText);

            string compareSourceCaption = UiStrings.DlS();
            if (db != null)
            {
                try
                {
                    int fyRef = options.FiscalYearID;
                    var prevResolve = new FinancialComparisonSourceService(db)
                        .ResolvePreviousSource(fyRef, null, null, options.CostCenterID);
                    compareSourceCaption = prevResolve.SourceCaption;
                }
                catch (InvalidOperationException)
                {
                    compareSourceCaption = UiStrings.Dls();
                }
            }

            string currencyName = CurrencyFormatter.ResolveDefaultCurrencyName(null);

            if (hasTemplateCoverText)
            {
                string merged = FinancialPackageService.BuildCoverText(
                    options, template, companyName, companyActivity, fyName, fyStart, fyEnd, fyClosed,
                    postClosing, compareSourceCaption, currencyName, activeDisclosureTitles);

                var textLines = (merged ?? string.Empty)
                    .Replace("\r\n", "\n")
                    .Replace('\r', '\n')
                    .Split('\n');

                foreach (string rawLine in textLines)
                {
                    string t = (rawLine ?? string.Empty).TrimEnd();
                    if (t.Length == 0)
                    { r++; continue; }

                    bool bold = r <= 4 || t.Contains(UiStrings.DMd()) || t == UiStrings.DMC();
                    double fs = bold ? 13 : 11;
                    WriteLine(t, bold, fs);
                }

                r++;
                WriteLine(FiscalYearStatementService.AuthorisationLine(approval, fyClosed), true, 11);
                WriteLine(UiStrings.ace(), false, 10);
            }
            else
            {
                WriteLine(UiStrings.Dny() + companyName, true, 13);
                if (!string.IsNullOrWhiteSpace(companyActivity)) WriteLine(UiStrings.Dlu() + companyActivity, false, 11);
                WriteLine(UiStrings.Dlv(), true, 14);
                WriteLine(UiStrings.DLx() + fyEnd.ToString(UiStrings.gv(), System.Globalization.CultureInfo.InvariantCulture), true, 12);
                WriteLine(fyName + UiStrings.DGY() + fyStart.ToString(UiStrings.gv(), System.Globalization.CultureInfo.InvariantCulture) +
                      UiStrings.aYe() + fyEnd.ToString(UiStrings.gv(), System.Globalization.CultureInfo.InvariantCulture), false, 11);
                WriteLine(UiStrings.DlW(), false, 11);
                r++;
                WriteLine(UiStrings.Dlw() + currencyName + UiStrings.DMb() +
                      (options.OfficialTemplate ? UiStrings.Cuc() : UiStrings.CuC()), false, 11);
                WriteLine(UiStrings.Dlx() + (fyClosed ? UiStrings.gz() : UiStrings.CZN()) + UiStrings.DnZ() + compareSourceCaption, false, 11);
                if (options.IncludeTrialBalance)
                    WriteLine(UiStrings.Dnz() + (postClosing ? UiStrings.Dey() : UiStrings.DeY()), false, 11);
                WriteLine(UiStrings.DMA() + (options.CostCenterID > 0 ? UiStrings.DMB() : UiStrings.DMa()), false, 11);
                WriteLine(FiscalYearStatementService.AuthorisationLine(approval, fyClosed), true, 11);
                r++;
                WriteLine(UiStrings.DMC(), true, 12);
                string tocText = FinancialPackageService.BuildDynamicPackageIndexText(options, postClosing, activeDisclosureTitles)
                    .Replace("\r\n", "\n");
                foreach (string line in tocText.Split('\n'))
                {
                    if (!string.IsNullOrWhiteSpace(line)) WriteLine(line, false, 11);
                }
                r++;
                WriteLine(UiStrings.DMc() + DateTime.Now.ToString(UiStrings.Zr(), System.Globalization.CultureInfo.InvariantCulture), false, 11);
                WriteLine(UiStrings.ace(), false, 11);
            }
        }

        private static string BuildComparisonCaption(DataTable current, DataTable previous)
        {
            string GetDateProperty(string key)
            {
                if (!current.ExtendedProperties.ContainsKey(key)) return null;
                string v = Convert.ToString(current.ExtendedProperties[key]);
                return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            }

            string header = GetDateProperty(UiStrings.DGU());
            string body = GetDateProperty(UiStrings.DGu());
            bool hasFormulaSub = previous.ExtendedProperties.ContainsKey(UiStrings.DGV()) &&
                                 string.Equals(Convert.ToString(previous.ExtendedProperties[UiStrings.DGV()]),
                                     UiStrings.DGv(), StringComparison.Ordinal);
            string main = hasFormulaSub && body != null
                ? UiStrings.DOa() + body + UiStrings.DGx()
                : (header != null && body != null)
                    ? UiStrings.bVA() + header + UiStrings.aYe() + body
                    : UiStrings.DOA();

            string note = current.ExtendedProperties.ContainsKey(UiStrings.DGy())
                ? Convert.ToString(current.ExtendedProperties[UiStrings.DGy()])
                : string.Empty;
            return string.IsNullOrWhiteSpace(note) ? main : main + UiStrings.PayTypeSeparator() + note;
        }
    }
}
