/*
 * Builds a fact packet for one fiscal year's financial brief, then renders it either as a JSON
 * string or as an Arabic text report. Build runs identity, performance, balance sheet, aging and
 * liquidity, inventory, top performers, trend, forecast and warnings in that order. Each step has
 * its own try/catch, so a failing step marks only its section unavailable and records a short
 * message in SectionErrors. Later steps read earlier results: the period and prior year from
 * identity, the balance-sheet and aging tables, cost of sales for turnover, trend months for the
 * forecast, and section availability for warnings. ToAnonymizedJson can swap names for numbered
 * placeholders, and both renderers strip technical tokens from messages unless told otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App;
using RalveDor.Classes;
using RalveDor.AppReports.Accounts;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.AI
{
    /// <summary>
    /// Builds the factual data packet for the financial executive brief.
    ///
    /// IMPORTANT FINANCIAL CONTRACT:
    /// - Balance Sheet, P&L and cash flow come only from existing official reports/services:
    ///   ملف البيانات المالية و IncomeStatementComparisonService.
    /// - Sales/customer/product analytics use Sales_Invoices with IsReturned = 0.
    /// - This service intentionally stores COGS separately from purchases/inventory.
    /// </summary>
    public sealed class DaqiqInsightsService
    {
        /// <summary>
        /// Passed unchanged to the income-statement, balance-sheet and cash-flow service
        /// constructors; its meaning belongs to those services.
        /// </summary>
        private const int ClosingRegHeadType = 7;
        /// <summary>
        /// Serves three roles at once: the upper aging boundary given to Build_Aging and
        /// Build_AgingAP, the no-movement window for stagnant items, and the day count quoted in
        /// the stagnant-inventory warning. Changing it moves all three together.
        /// </summary>
        private const int StagnantDays = 90;
        /// <summary>
        /// Length of the monthly trend window, ending at the month that contains periodTo. For a
        /// period ending in month 6 of year Y, the window runs from month 7 of year Y-2 through
        /// month 6 of year Y.
        /// </summary>
        private const int TrendMonths = 24;
        /// <summary>
        /// BuildForecast declines to fit a regression when the trimmed trend has fewer months than
        /// this. The value is also copied into the packet so the reader can see the requirement.
        /// </summary>
        private const int MinMonthsForForecast = 6;
        /// <summary>
        /// Number of months projected after the last trend month. Each projected month becomes one
        /// DaqiqForecastPoint.
        /// </summary>
        private const int ForecastHorizon = 3;
        /// <summary>
        /// These three Arabic report names are passed as display names into the Require* helpers,
        /// so they appear inside the exception text when a statement row or column is missing. They
        /// are also stored as section sources.
        /// </summary>
        private const string IncomeStatementName = "قائمة الدخل";
        private const string CashFlowStatementName = "قائمة التدفقات النقدية";
        private const string BalanceSheetName = "قائمة المركز المالي";

        /// <summary>
        /// One DatabaseAccess instance serves every direct query in this class and is also handed
        /// to the three report services. An instance of this class therefore keeps its own data
        /// access object for its whole life.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Warning thresholds, all in percentage points. The receivables share over 90 days, the
        /// stagnant share of stock value and the gross-margin drop are each compared with &gt;=, so
        /// a value exactly at the threshold raises the warning.
        /// </summary>
        private const decimal WarnAgingOver90Pct = 25m;
        private const decimal WarnStagnantInventoryPct = 20m;
        private const decimal WarnMarginDropPoints = 1m;
        /// <summary>
        /// Trial-balance check: the rounded debit-minus-credit difference must exceed this in
        /// absolute value to warn. A difference of exactly 0.01 passes, and 0.02 warns.
        /// </summary>
        private const decimal TrialBalanceTolerance = 0.01m;
        /// <summary>
        /// Removes whole-word technical tokens only when the next character is an underscore, dot,
        /// colon, equals sign, whitespace or the end of the text; the follower itself is kept.
        /// Matching is case-sensitive, so "Table" survives while "table:" loses its word. Words
        /// like "dtCompany" survive because the token is followed by a letter.
        /// </summary>
        private static readonly Regex TechnicalTokenRegex = new Regex(@"\b(?:tbl|dt|dataset|table|query|sql|column|columns|row|rows|enXX|FIFO|NetProfit)(?=(_|\.|:|=|\s|$))", RegexOptions.Compiled);

        /// <summary>
        /// Assembles the full packet. Fiscal year resolution falls through three sources: the
        /// argument when positive, then DaqiqFiscalYearContext.Resolve, then the application
        /// setting. Steps must keep this order because each later step reads earlier outputs or
        /// SectionErrors entries. The period, prior year, balance-sheet table and aging table live
        /// only in local variables of this method.
        /// </summary>
        public DaqiqInsightsPacket Build(int fiscalYearId)
        {
            var sw = Stopwatch.StartNew();
            var packet = new DaqiqInsightsPacket();
            int fy = fiscalYearId > 0 ? fiscalYearId : DaqiqFiscalYearContext.Resolve();
            if (fy <= 0) fy = AppSettings2.Default.ActiveFiscalYearID;

            DateTime periodFrom, periodTo;
            int previousFiscalYearId;

            // BuildIdentity produces the period and prior-year id through out parameters. If it
            // throws, the catch assigns fallbacks so every later step still gets a usable date
            // range.
            try { BuildIdentity(packet, fy, out periodFrom, out periodTo, out previousFiscalYearId); }
            catch (Exception ex)
            {
                packet.Identity.MarkUnavailable("DAQIQ_IDENTITY_ERROR: " + SafeMessage(ex));
                packet.SectionErrors[DaqiqSectionKeys.Identity] = SafeMessage(ex);
                // The fallback runs from January 1 of the current calendar year to today, and a
                // prior year id of 0 turns off prior-year purchases. This differs from
                // BuildIdentity's own default, which ends the period on December 31 when today
                // falls outside the fiscal year.
                periodFrom = new DateTime(DateTime.Today.Year, 1, 1);
                periodTo = DateTime.Today;
                previousFiscalYearId = 0;
                // These identity fields are written again because BuildIdentity may have thrown
                // before it set them.
                packet.Identity.FiscalYearId = fy;
                packet.Identity.PeriodFrom = periodFrom;
                packet.Identity.PeriodTo = periodTo;
                packet.Identity.GeneratedAt = DateTime.Now;
            }

            DataTable incomeData = null;
            try
            {
                var incomeService = new IncomeStatementComparisonService(_db, ClosingRegHeadType);
                // The income statement is requested for the resolved year with periodTo as its end
                // date. BuildPerformance reads both its current and prior columns, so no second
                // call is made for the prior year.
                incomeData = incomeService.GetIncomeStatementComparison(fy, null, periodTo, null, 0, false, true);
                BuildPerformance(packet, incomeData, fy, previousFiscalYearId, periodFrom, periodTo);
            }
            catch (Exception ex)
            {
                packet.Performance.MarkUnavailable("DAQIQ_PERFORMANCE_ERROR: " + SafeMessage(ex));
                packet.SectionErrors[DaqiqSectionKeys.Performance] = SafeMessage(ex);
            }

            DataTable bsData = null;
            try
            {
                // The balance sheet is fetched once here and shared by liquidity and inventory. A
                // failure does not mark any section unavailable by itself; it only stores an error
                // under BalanceSheetReport. Both consumers later see a null table and throw with
                // that stored text, so this block must run before them.
                var bsService = new BalanceSheetComparisonService(_db, ClosingRegHeadType);
                bsData = bsService.GetFinancialPositionTemplateComparison(
                    fy,
                    previousFiscalYearId,
                    periodTo,
                    null,
                    0,
                    false,
                    true,
                    true,
                    BalanceSheetThirdColumnMode.Auto,
                    true);
            }
            catch (Exception ex)
            {
                packet.SectionErrors[DaqiqSectionKeys.BalanceSheetReport] = SafeMessage(ex);
            }

            DataTable agingData = null;
            try
            {
                // Aging is built outside BuildLiquidity so the table survives for
                // BuildTopPerformers even if BuildLiquidity throws partway through. Only when
                // BuildAging itself fails does agingData stay null.
                agingData = BuildAging(fy, periodTo);
                BuildLiquidity(packet, bsData, agingData, fy, periodFrom, periodTo);
            }
            catch (Exception ex)
            {
                packet.Liquidity.MarkUnavailable("DAQIQ_CASH_OR_LIQUIDITY_ERROR: " + SafeMessage(ex));
                packet.SectionErrors[DaqiqSectionKeys.Liquidity] = SafeMessage(ex);
            }

            // BuildInventory throws unless Performance is available, because turnover divides cost
            // of sales by average inventory. This step must therefore run after performance.
            try { BuildInventory(packet, bsData, periodTo); }
            catch (Exception ex)
            {
                packet.Inventory.MarkUnavailable("DAQIQ_INVENTORY_ERROR: " + SafeMessage(ex));
                packet.SectionErrors[DaqiqSectionKeys.Inventory] = SafeMessage(ex);
            }

            // Receives the aging table even when liquidity failed after building it. Top customers
            // by debt need only that table, not a finished liquidity section.
            try { BuildTopPerformers(packet, agingData, fy, periodFrom, periodTo); }
            catch (Exception ex)
            {
                packet.TopPerformers.MarkUnavailable("DAQIQ_TOP_PERFORMERS_ERROR: " + SafeMessage(ex));
                packet.SectionErrors[DaqiqSectionKeys.TopPerformers] = SafeMessage(ex);
            }

            // The trend queries invoices directly by date, with no fiscal-year filter, so it does
            // not depend on the steps before it except for periodTo.
            try { BuildTrend(packet, periodTo); }
            catch (Exception ex)
            {
                packet.Trend.MarkUnavailable("DAQIQ_TREND_ERROR: " + SafeMessage(ex));
                packet.SectionErrors[DaqiqSectionKeys.Trend] = SafeMessage(ex);
            }

            // The forecast reads packet.Trend.Months. When the trend step failed and left no
            // months, n comes out 0 and the forecast reports too few months instead of throwing.
            try { BuildForecast(packet); }
            catch (Exception ex)
            {
                packet.Forecast.MarkUnavailable("DAQIQ_FORECAST_ERROR: " + SafeMessage(ex));
                packet.SectionErrors[DaqiqSectionKeys.Forecast] = SafeMessage(ex);
            }

            // Runs last because every warning reads availability flags and values that the earlier
            // steps set on the packet.
            try { BuildWarnings(packet, fy, periodFrom, periodTo); }
            catch (Exception ex)
            {
                packet.Warnings.MarkUnavailable("DAQIQ_WARNINGS_ERROR: " + SafeMessage(ex));
                packet.SectionErrors[DaqiqSectionKeys.Warnings] = SafeMessage(ex);
            }

            // The duration covers all steps including the database queries, and the log call comes
            // after it so logging time is not counted.
            sw.Stop();
            packet.BuildDurationMs = sw.ElapsedMilliseconds;
            LogPacketSectionErrorsIfAny(packet);
            return packet;
        }

        /// <summary>
        /// Fills the identity section from the Company, Currencies and FiscalYears tables and
        /// returns the report period and prior fiscal year. Missing rows leave defaults in place
        /// rather than throwing, but a conversion failure propagates to Build's catch.
        /// </summary>
        private void BuildIdentity(DaqiqInsightsPacket packet, int fy, out DateTime periodFrom, out DateTime periodTo, out int previousFiscalYearId)
        {
            var id = packet.Identity;
            id.Source = "ClsBussines.GetCompany + FiscalYears + Currencies";
            id.DisplaySource = "بيانات الشركة والسنة المالية المستخدمة في التقرير";
            id.FiscalYearId = fy;
            id.GeneratedAt = DateTime.Now;

            // Reads only the first company row. BaseCurrency is read twice: as text for the name
            // and through ToInt for the id. Until the currency lookup succeeds, the name holds
            // whatever text the column stores.
            DataTable dtCompany = _db.GetData("SELECT ComName, BaseCurrency FROM Company LIMIT 1", null);
            if (dtCompany != null && dtCompany.Rows.Count > 0)
            {
                id.CompanyName = Convert.ToString(dtCompany.Rows[0]["ComName"]).Trim();
                id.BaseCurrencyName = Convert.ToString(dtCompany.Rows[0]["BaseCurrency"]).Trim();
                id.BaseCurrencyId = ToInt(dtCompany.Rows[0]["BaseCurrency"]);
            }
            // Uses the company name from settings when the database gave none or gave blank text.
            if (string.IsNullOrWhiteSpace(id.CompanyName)) id.CompanyName = (AppSettings2.Default.ComName ?? "").Trim();

            // The currency lookup runs only for a positive id. The currency name overwrites the
            // earlier value only when it is not blank, so a blank name keeps the raw BaseCurrency
            // text.
            if (id.BaseCurrencyId > 0)
            {
                var pCurrency = new MySqlParameter("@C", MySqlDbType.Int32) { Value = id.BaseCurrencyId };
                DataTable dtCurrency = _db.GetData("SELECT CurrencyCode, CurrencyName FROM Currencies WHERE CurrencyID=@C LIMIT 1", new[] { pCurrency });
                if (dtCurrency != null && dtCurrency.Rows.Count > 0)
                {
                    id.BaseCurrencyCode = Convert.ToString(dtCurrency.Rows[0]["CurrencyCode"]).Trim();
                    var name = Convert.ToString(dtCurrency.Rows[0]["CurrencyName"]).Trim();
                    if (!string.IsNullOrWhiteSpace(name)) id.BaseCurrencyName = name;
                }
            }

            var pFy = new MySqlParameter("@FY", MySqlDbType.Int32) { Value = fy };
            DataTable dtFy = _db.GetData("SELECT FiscalYearName, FiscalYearFrom, FiscalYearTo, IsYearClosed FROM FiscalYears WHERE FiscalYearID=@FY LIMIT 1", new[] { pFy });
            // Calendar-year defaults are used when the fiscal year row is missing or its From/To
            // columns are null.
            DateTime defaultFrom = new DateTime(DateTime.Today.Year, 1, 1);
            DateTime defaultTo = new DateTime(DateTime.Today.Year, 12, 31);
            if (dtFy != null && dtFy.Rows.Count > 0)
            {
                id.FiscalYearName = Convert.ToString(dtFy.Rows[0]["FiscalYearName"]).Trim();
                if (dtFy.Rows[0]["FiscalYearFrom"] != DBNull.Value) defaultFrom = Convert.ToDateTime(dtFy.Rows[0]["FiscalYearFrom"]).Date;
                if (dtFy.Rows[0]["FiscalYearTo"] != DBNull.Value) defaultTo = Convert.ToDateTime(dtFy.Rows[0]["FiscalYearTo"]).Date;
                // Only a stored value of 1 counts as closed; null becomes 0 through ToInt, which
                // means open.
                id.IsFiscalYearClosed = ToInt(dtFy.Rows[0]["IsYearClosed"]) == 1;
            }

            periodFrom = defaultFrom;
            // periodFrom is always the fiscal-year start. periodTo becomes today when today lies
            // inside the fiscal year and the fiscal-year end otherwise. Both a finished past year
            // and a year that has not started yet end on their own last day.
            periodTo = DateTime.Today >= defaultFrom && DateTime.Today <= defaultTo ? DateTime.Today.Date : defaultTo;
            id.PeriodFrom = periodFrom;
            id.PeriodTo = periodTo;

            // A second read of the same FiscalYears row supplies PriorFiscalYear. A missing row or
            // a null value leaves previousFiscalYearId at 0, which later skips prior-year
            // purchases.
            previousFiscalYearId = 0;
            var pPrev = new MySqlParameter("@FY", MySqlDbType.Int32) { Value = fy };
            DataTable dtPrev = _db.GetData("SELECT PriorFiscalYear, FiscalYearName FROM FiscalYears WHERE FiscalYearID=@FY LIMIT 1", new[] { pPrev });
            if (dtPrev != null && dtPrev.Rows.Count > 0)
            {
                previousFiscalYearId = ToInt(dtPrev.Rows[0]["PriorFiscalYear"]);
                id.PreviousFiscalYearId = previousFiscalYearId;
                id.PreviousFiscalYearName = Convert.ToString(dtPrev.Rows[0]["FiscalYearName"]).Trim();
            }
        }

        /// <summary>
        /// Takes every income-statement figure from the statement table through RequireIncomeValue.
        /// A single missing line or null value throws, and the whole Performance section becomes
        /// unavailable. Purchases are queried separately so they stay apart from cost of sales.
        /// </summary>
        private void BuildPerformance(DaqiqInsightsPacket packet, DataTable incomeData, int fy, int previousFiscalYearId, DateTime periodFrom, DateTime periodTo)
        {
            var p = packet.Performance;
            p.Source = "IncomeStatementComparisonService";
            p.DisplaySource = "قائمة الدخل وتحليل المبيعات من الفواتير المرحلة";

            p.Sales = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportSalesFormulaName, ReportColumns.Current, DaqiqInsightsService.IncomeStatementName);
            p.CostOfSales = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportCostOfSalesFormulaName, ReportColumns.Current, DaqiqInsightsService.IncomeStatementName);
            p.GrossProfit = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportGrossProfitFormulaName, ReportColumns.Current, DaqiqInsightsService.IncomeStatementName);
            p.OperatingExpenses = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportOperatingExpensesFormulaName, ReportColumns.Current, DaqiqInsightsService.IncomeStatementName);
            // Operating profit is computed here rather than read from the statement: gross profit
            // 500 and operating expenses 200 give 300.
            p.OperatingProfit = Round(p.GrossProfit - p.OperatingExpenses);
            p.OtherExpenses = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportOtherExpensesFormulaName, ReportColumns.Current, DaqiqInsightsService.IncomeStatementName);
            p.ProfitBeforeTax = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportProfitBeforeTaxFormulaName, ReportColumns.Current, DaqiqInsightsService.IncomeStatementName);
            p.IncomeTax = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportIncomeTaxFormulaName, ReportColumns.Current, DaqiqInsightsService.IncomeStatementName);
            p.NetProfit = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportNetProfitFormulaName, ReportColumns.Current, DaqiqInsightsService.IncomeStatementName);

            p.PrevSales = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportSalesFormulaName, ReportColumns.Prior, DaqiqInsightsService.IncomeStatementName);
            p.PrevCostOfSales = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportCostOfSalesFormulaName, ReportColumns.Prior, DaqiqInsightsService.IncomeStatementName);
            p.PrevGrossProfit = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportGrossProfitFormulaName, ReportColumns.Prior, DaqiqInsightsService.IncomeStatementName);
            p.PrevOperatingExpenses = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportOperatingExpensesFormulaName, ReportColumns.Prior, DaqiqInsightsService.IncomeStatementName);
            p.PrevNetProfit = RequireIncomeValue(incomeData, DaqiqInvoiceKinds.ReportNetProfitFormulaName, ReportColumns.Prior, DaqiqInsightsService.IncomeStatementName);
            // Prior data counts as present when any of prior sales, prior cost of sales or prior
            // net profit is non-zero. Prior gross profit and prior operating expenses are not part
            // of this test.
            p.HasPreviousData = p.PrevSales != 0m || p.PrevCostOfSales != 0m || p.PrevNetProfit != 0m;

            // SafePercent returns 0 when sales are 0. Otherwise, gross profit 250 on sales 1000
            // gives 25.00.
            p.GrossMarginPct = SafePercent(p.GrossProfit, p.Sales);
            p.NetMarginPct = SafePercent(p.NetProfit, p.Sales);
            p.PrevGrossMarginPct = SafePercent(p.PrevGrossProfit, p.PrevSales);
            p.PrevNetMarginPct = SafePercent(p.PrevNetProfit, p.PrevSales);

            p.PurchasesSource = "Purchase_Invoices + Purchase_InvoiceDetail(IsDeductive)";
            // Current purchases are limited to the report period. Prior purchases pass
            // DateTime.MinValue and MaxValue, which GetPurchases treats as no date filter, so the
            // whole prior fiscal year is summed.
            p.Purchases = GetPurchases(fy, periodFrom, periodTo);
            if (previousFiscalYearId > 0) p.PrevPurchases = GetPurchases(previousFiscalYearId, DateTime.MinValue, DateTime.MaxValue);

            // Growth divides by the absolute previous value: sales 1200 against 1000 gives 20.00.
            // A previous value of 0 yields 0, not infinity.
            p.SalesGrowthPct = Growth(p.Sales, p.PrevSales);
            p.PurchasesGrowthPct = Growth(p.Purchases, p.PrevPurchases);
            p.CostOfSalesGrowthPct = Growth(p.CostOfSales, p.PrevCostOfSales);
            p.GrossProfitGrowthPct = Growth(p.GrossProfit, p.PrevGrossProfit);
            p.OperatingExpensesGrowthPct = Growth(p.OperatingExpenses, p.PrevOperatingExpenses);
            p.NetProfitGrowthPct = Growth(p.NetProfit, p.PrevNetProfit);

            // Records where each metric came from, keyed by a name. A later call with the same key
            // overwrites the earlier text.
            SetMetricSource(packet, "Sales", "Sales_Invoices.IsReturned = 0 via قائمة الدخل");
            SetMetricSource(packet, "CostOfSales", "Sales_InvoiceDetail.COGSAmount/COGSCost via قائمة الدخل");
            SetMetricSource(packet, "GrossProfit", "Sales - CostOfGoodsSold");
            SetMetricSource(packet, "OperatingExpenses", "قائمة الدخل");
            SetMetricSource(packet, "NetProfit", "قائمة الدخل");
            SetMetricSource(packet, "Purchases_Source", p.PurchasesSource);
        }

        /// <summary>
        /// Sums signed purchase line totals for one fiscal year. Only invoices that are posted, not
        /// cancelled and saved count, only in the purchase invoice kinds, and only lines with
        /// IsDeductive = 0. The signing and kind filter come from SQL fragments built by
        /// DaqiqInvoiceKinds.
        /// </summary>
        private decimal GetPurchases(int fy, DateTime from, DateTime to)
        {
            var ps = new List<MySqlParameter>
            {
                new MySqlParameter("@FY", MySqlDbType.Int32) { Value = fy }
            };
            string dateWhere = "";
            // The date filter applies only when both bounds are real dates. The upper bound is the
            // day after `to`, used with <, so invoices stamped at any time on the last day are
            // included: to = day D gives InvoiceDate < D+1.
            if (from > DateTime.MinValue && to < DateTime.MaxValue)
            {
                dateWhere = " AND h.InvoiceDate>=@From AND h.InvoiceDate<@ToX1 ";
                ps.Add(new MySqlParameter("@From", MySqlDbType.DateTime) { Value = from.Date });
                ps.Add(new MySqlParameter("@ToX1", MySqlDbType.DateTime) { Value = to.Date.AddDays(1) });
            }
            string sql = @"SELECT COALESCE(SUM(" + DaqiqInvoiceKinds.SignedPurchaseAmount("h.InvoiceKind", "d.LineTotal") + @"),0)
                           FROM Purchase_InvoiceDetail d
                           JOIN Purchase_Invoices h ON h.ID=d.PurchaseInvoiceID
                           WHERE h.FiscalYearID=@FY
                             AND h.IsPosted=1
                             AND h.IsCancelled=0
                             AND h.IsSaved=1
                             AND " + DaqiqInvoiceKinds.In("h.InvoiceKind", DaqiqInvoiceKinds.PurchaseScopeKinds) + dateWhere + @"
                             AND d.IsDeductive=0";
            // COALESCE turns an empty result into 0, and the total is rounded to two decimals.
            return Round(ToDecimal(_db.ExecuteScalar(sql, ps.ToArray())));
        }

        /// <summary>
        /// Builds receivables aging with a fresh KashfHisab for cost center 0 without child
        /// centers. The buckets break at 30, 60 and StagnantDays days as of the given date. Callers
        /// receive the Dt_Aging table as the report object left it.
        /// </summary>
        private static DataTable BuildAging(int fy, DateTime at)
        {
            var kashf = new KashfHisab()
            {
                CurrentFiscalYearID = fy,
                CurrentCostCenterID = 0,
                IncludeChildren = false
            };
            kashf.Build_Aging(at, 30, 60, DaqiqInsightsService.StagnantDays);
            return kashf.Dt_Aging;
        }

        /// <summary>
        /// Combines three sources: the cash-flow statement for cash movement, the aging tables for
        /// receivables and payables, and the balance sheet for working capital. Cash values are set
        /// before the null checks, but a later throw still marks the whole section unavailable.
        /// </summary>
        private void BuildLiquidity(DaqiqInsightsPacket packet, DataTable bs, DataTable ar, int fy, DateTime periodFrom, DateTime periodTo)
        {
            var p = packet.Liquidity;
            p.Source = "شجرة الحسابات + Voucher_Details + قائمة المركز المالي + كشف الذمم";
            p.DisplaySource = "التدفق النقدي، الأعمار، والمركز المالي";
            p.CashSource = CashFlowStatementName;
            p.AgingSource = "كشف أعمار الذمم المدينة";
            p.BalanceSheetSource = BalanceSheetName;

            // The indirect method in the official layout is requested. RequireIncomeValue is
            // reused with a null value column, so it reads SignedCurrent if present, otherwise
            // Current, matching rows by line key.
            var cashFlow = new CashFlowStatementService(_db, DaqiqInsightsService.ClosingRegHeadType)
                .GetCashFlowStatement(fy, periodFrom, periodTo, CashFlowStatementService.CashFlowMethod.Indirect, 0, false, CashFlowStatementService.CashFlowLayoutMode.Official);
            p.CashOpening = RequireIncomeValue(cashFlow, "CashOpening", null, CashFlowStatementName);
            p.CashClosing = RequireIncomeValue(cashFlow, "CashClosing", null, CashFlowStatementName);
            p.OperatingCashFlow = RequireIncomeValue(cashFlow, "OperatingCashFlow", null, CashFlowStatementName);
            // Cash delta example: opening 1000 and closing 800 give -200, which later raises the
            // declining-cash warning.
            p.CashDelta = Round(p.CashClosing - p.CashOpening);

            // When the balance sheet is missing, the message carries the error that Build stored
            // for it, or a generic phrase when none was stored.
            if (bs == null)
            {
                string bsError;
                packet.SectionErrors.TryGetValue(DaqiqSectionKeys.BalanceSheetReport, out bsError);
                throw new InvalidOperationException("تعذر قراءة صافي ذمم المدينين لأن قائمة المركز المالي غير متاحة: " + (string.IsNullOrWhiteSpace(bsError) ? "لا توجد القائمة" : "السبب: " + bsError));
            }
            if (ar == null) throw new InvalidOperationException("تعذر قراءة أعمار العملاء لأن كشف الذمم غير متاح.");
            // Receivables is the sum of the aging balance column. The four buckets are summed
            // separately, and the over-90 share uses their total as denominator, not Receivables.
            // Buckets 600, 200, 100 and 100 give 100 / 1000 = 10.00.
            p.Receivables = Round(RequireDataTableSum(ar, DaqiqInvoiceKinds.AgingBalanceColumn));
            p.ReceivablesAge0_30 = Round(RequireDataTableSum(ar, DaqiqInvoiceKinds.AgingBucket0_30Column));
            p.ReceivablesAge31_60 = Round(RequireDataTableSum(ar, DaqiqInvoiceKinds.AgingBucket31_60Column));
            p.ReceivablesAge61_90 = Round(RequireDataTableSum(ar, DaqiqInvoiceKinds.AgingBucket61_90Column));
            p.ReceivablesAgeOver90 = Round(RequireDataTableSum(ar, DaqiqInvoiceKinds.AgingBucket90PlusColumn));
            // Counts the rows of the aging table, including rows whose balance is zero or
            // negative.
            p.ReceivableAccountsCount = ar.Rows.Count;
            decimal agingTotal = p.ReceivablesAge0_30 + p.ReceivablesAge31_60 + p.ReceivablesAge61_90 + p.ReceivablesAgeOver90;
            p.ReceivablesOver90Pct = SafePercent(p.ReceivablesAgeOver90, agingTotal);

            // Payables use their own KashfHisab with the same year, cost center and bucket bounds,
            // but the AP aging builder. Only its balance column is summed.
            var apKashf = new KashfHisab()
            {
                CurrentFiscalYearID = fy,
                CurrentCostCenterID = 0,
                IncludeChildren = false
            };
            apKashf.Build_AgingAP(periodTo, 30, 60, DaqiqInsightsService.StagnantDays);
            p.Payables = Round(RequireDataTableSum(apKashf.Dt_APAging, DaqiqInvoiceKinds.AgingBalanceColumn));

            // Reads the balance-sheet rows whose HeadType is 13 and 23 with the default caption,
            // current column. Nulls throw here because allowNullAsZero is false.
            p.CurrentAssets = Round(RequireBalanceValue(bs, 13, ReportColumns.CaptionOrDefault, ReportColumns.CurrentBalance, false) - 0m);
            p.CurrentLiabilities = Round(RequireBalanceValue(bs, 23, ReportColumns.CaptionOrDefault, ReportColumns.CurrentBalance, false) - 0m);
            p.WorkingCapital = Round(p.CurrentAssets - p.CurrentLiabilities);
            // Current ratio is 0 when current liabilities are 0. Otherwise 1500 / 1000 gives 1.50.
            p.CurrentRatio = p.CurrentLiabilities != 0m ? Round(p.CurrentAssets / p.CurrentLiabilities) : 0m;

            // These metric keys come from DaqiqInvoiceKinds constants rather than literals, unlike
            // the other SetMetricSource calls in this class.
            SetMetricSource(packet, DaqiqInvoiceKinds.AccCashNetChange, p.CashSource);
            SetMetricSource(packet, DaqiqInvoiceKinds.AccReceivablesNetFormulaName, p.AgingSource);
            SetMetricSource(packet, DaqiqInvoiceKinds.AccReceivablesAgingMetric, p.AgingSource);
            SetMetricSource(packet, DaqiqInvoiceKinds.AccCurrentRatio, p.BalanceSheetSource);
        }

        /// <summary>
        /// Produces accounting inventory value and turnover, a stock-report value, an optional
        /// ledger reconciliation, stagnant items and items at or below reorder level. Only the
        /// balance-sheet and performance checks are fatal. A reconciliation failure is recorded and
        /// the rest continues.
        /// </summary>
        private void BuildInventory(DaqiqInsightsPacket packet, DataTable bs, DateTime asOf)
        {
            var p = packet.Inventory;
            p.Source = "Voucher_Details + قائمة المركز المالي + OpsInventoryReports.GetStockOnHand + Item_Transactions";
            p.DisplaySource = "قيمة المخزون، متوسط المخزون، دوران المخزون، والمخزون الراكد";
            p.StockReportSource = "تقرير المخازن: رصيد المخزون بالأصناف";
            p.StagnantDaysThreshold = DaqiqInsightsService.StagnantDays;

            if (bs == null)
            {
                string bsError;
                packet.SectionErrors.TryGetValue(DaqiqSectionKeys.BalanceSheetReport, out bsError);
                throw new InvalidOperationException("تعذر قراءة قيمة المخزون لأن قائمة المركز المالي غير متاحة: " + (string.IsNullOrWhiteSpace(bsError) ? "لا توجد القائمة" : "السبب: " + bsError));
            }
            if (!packet.Performance.IsAvailable) throw new InvalidOperationException("تعذر احتساب دوران المخزون لأن تكلفة البضاعة المباعة تعتمد على قائمة الدخل غير المتاحة: " + packet.Performance.UnavailableReason);
            // The current value must exist. The prior column is read with allowNullAsZero, so a
            // null prior balance becomes 0 instead of throwing.
            p.InventoryValueAccounting = Round(RequireBalanceValue(bs, 131, ReportColumns.CaptionOrDefault, ReportColumns.CurrentBalance, false) - 0m);
            p.PrevInventoryValueAccounting = Round(RequireBalanceValue(bs, 131, ReportColumns.CaptionOrDefault, ReportColumns.PriorBalance, true) - 0m);
            // Averages only when the prior value is positive: current 800 and prior 1200 give
            // 1000. With prior 0, the average is just the current 800.
            p.AverageInventory = p.PrevInventoryValueAccounting > 0m ? Round((p.InventoryValueAccounting + p.PrevInventoryValueAccounting) / 2m) : p.InventoryValueAccounting;
            decimal cogs = packet.Performance.CostOfSales;
            // Turnover is cost of sales over average inventory, and days is 365 over turnover.
            // Cost 4000 on average 1000 gives 4.00 and 91.25 days. Either value is 0 when its
            // divisor is 0.
            p.TurnoverRatio = p.AverageInventory != 0m ? Round(cogs / p.AverageInventory) : 0m;
            p.DaysOfInventory = p.TurnoverRatio != 0m ? Round(365m / p.TurnoverRatio) : 0m;

            // Operational stock valuation report. It is useful for item-level valuation,
            // but the accounting inventory balance remains the قائمة المركز المالي value.
            var ops = new OpsInventoryReports();
            // All four filters are null. The same table is reused for the stagnant and reorder
            // passes, and its value column must exist or RequireDataTableSum throws.
            DataTable stock = ops.GetStockOnHand(null, null, null, null);
            p.InventoryValueStockReport = Round(RequireDataTableSum(stock, DaqiqInvoiceKinds.StockValueColumn));

            // Integrity reconciliation (read-only): تسوية المخزون مع النظام اليومية and
            // تسوية تكلفة البضاعة المباعة مع النظام اليومية. A persistent gap between the
            // subledger and the ledger is a structural-integrity warning.
            try
            {
                // Reconciles as of the period end, with the period start for the cost-of-sales
                // window. IsReconciliationAvailable gates both the mismatch warning and the
                // reconciliation lines in the text report.
                var recon = ops.ReconcileInventoryWithLedger(asOf, packet.Identity.PeriodFrom);
                p.IsReconciliationAvailable = true;
                p.InventoryValueSubledgerAsOf = Round(recon.SubledgerValue);
                p.InventoryLedgerValueAsOf = Round(recon.LedgerValue);
                p.InventoryReconcilingEntries = Round(recon.ReconcilingEntriesValue);
                p.InventoryLedgerDifference = Round(recon.Difference);
                p.InventoryReconciliationTolerance = recon.Tolerance;
                p.IsInventoryReconciled = recon.IsReconciled;
                p.CogsLedgerPeriod = Round(recon.CogsLedger);
                p.CogsIssuesPeriod = Round(recon.CogsIssues);
                p.CogsDifference = Round(recon.CogsDifference);
                p.IsCogsReconciled = recon.IsCogsReconciled;
                // ByAccount may be null, and then the count is 0.
                p.ReconciliationAccountsCount = recon.ByAccount == null ? 0 : recon.ByAccount.Rows.Count;
                p.ReconciliationSource = "تسوية المخزون مع النظام اليومية + تسوية تكلفة البضاعة المباعة مع النظام اليومية";
            }
            catch (Exception ex)
            {
                p.IsReconciliationAvailable = false;
                packet.SectionErrors[DaqiqSectionKeys.InventoryReconciliation] = SafeMessage(ex);
            }

            // Stagnant inventory: items in stock with no movement in the service's
            // StagnantDays window. We use the stock report for current item value and
            // Item_Transactions for the most recent item movement. No movement inside
            // the window and balance > 0 = stagnant.
            DataTable stockForStagnant = stock;
            // Takes each item's latest non-cancelled movement across all dates, not only the
            // fiscal year. An item that last moved years ago therefore still has a date.
            DataTable movements = _db.GetData(@"SELECT ItemID, MAX(TransactionDate) AS LastMovement
                                                FROM Item_Transactions
                                                WHERE IsCancelled=0
                                                GROUP BY ItemID", null);
            var lastMoveByItem = new Dictionary<int, DateTime>();
            if (movements != null)
            {
                foreach (DataRow r in movements.Rows)
                {
                    // A null date is skipped, so an item whose movements all lack dates is treated
                    // as never moved.
                    if (r["LastMovement"] == DBNull.Value) continue;
                    lastMoveByItem[ToInt(r["ItemID"])] = Convert.ToDateTime(r["LastMovement"]).Date;
                }
            }
            // The cutoff is asOf minus StagnantDays. A last move strictly before the cutoff is
            // stagnant, and a move on the cutoff day itself is not.
            DateTime stagnantCutoff = asOf.Date.AddDays(-DaqiqInsightsService.StagnantDays);
            var stagnant = new List<DaqiqStagnantItem>();
            if (stockForStagnant != null)
            {
                foreach (DataRow r in stockForStagnant.Rows)
                {
                    decimal qty = ToDecimal(r, DaqiqInvoiceKinds.StockQuantityColumn);
                    // Rows with zero or negative quantity are never stagnant, whatever their
                    // movement history.
                    if (qty <= 0m) continue;
                    // Movement lookup keys on the ItemID column of the stock row, while the
                    // reported id comes from the column named by
                    // DaqiqInvoiceKinds.BaseItemIdColumn.
                    int itemId = ToInt(r, "ItemID");
                    DateTime lastMove;
                    bool hasMove = lastMoveByItem.TryGetValue(itemId, out lastMove);
                    // An item with no movement record counts as stagnant, with DaysWithoutMovement
                    // set to -1 instead of a day count.
                    bool isStagnant = !hasMove || lastMove < stagnantCutoff;
                    if (!isStagnant) continue;
                    stagnant.Add(new DaqiqStagnantItem
                    {
                        ItemId = ToInt(r, DaqiqInvoiceKinds.BaseItemIdColumn),
                        ItemName = Col(r, DaqiqInvoiceKinds.BaseItemNameColumn),
                        Quantity = Round(qty),
                        Value = Round(ToDecimal(r, DaqiqInvoiceKinds.StockValueColumn)),
                        DaysWithoutMovement = hasMove ? (int)(asOf.Date - lastMove).TotalDays : -1
                    });
                }
            }
            // Count and total cover every stagnant row. The percentage is measured against the
            // stock-report value, not the accounting value, and only the ten largest by value are
            // kept for display.
            p.StagnantItemsCount = stagnant.Count;
            p.StagnantItemsValue = Round(stagnant.Sum(x => x.Value));
            p.StagnantValuePct = SafePercent(p.StagnantItemsValue, p.InventoryValueStockReport);
            p.TopStagnantItems = stagnant.OrderByDescending(x => x.Value).Take(10).ToList();

            // Below reorder level: compare the stock quantity to QtyReorderLevel when it is
            // positive, otherwise to ReorderPoint.
            DataTable reorderData = _db.GetData(@"SELECT ItemID, QtyReorderLevel, 0 AS ReorderPoint
                                                  FROM Item
                                                  WHERE ISNULL(QtyReorderLevel,0)>0", null);
            // Keys join item id and store id with a bar. The key built from a stock row must match
            // this text exactly for the threshold to apply.
            var reorderByItem = new Dictionary<string, decimal>(); // "itemId|storeId" -> reorder threshold
            if (reorderData != null)
            {
                foreach (DataRow r in reorderData.Rows)
                {
                    decimal qtyReorderLevel = ToDecimal(r, "QtyReorderLevel");
                    decimal reorderPoint = ToDecimal(r, "ReorderPoint");
                    decimal threshold = qtyReorderLevel > 0m ? qtyReorderLevel : reorderPoint;
                    // A row with no positive threshold is skipped rather than stored as 0, so it
                    // can never flag an item.
                    if (threshold <= 0m) continue;
                    string key = ToInt(r, "ItemID").ToString() + "|" + ToInt(r, "StoreID").ToString();
                    reorderByItem[key] = threshold;
                }
            }
            var below = new List<DaqiqReorderItem>();
            // The pass is skipped entirely when the stock table is null or no thresholds were
            // loaded.
            if (stock != null && reorderByItem.Count > 0)
            {
                foreach (DataRow r in stock.Rows)
                {
                    string key = ToInt(r, "ItemID").ToString() + "|" + ToInt(r, "StoreID").ToString();
                    decimal threshold;
                    if (!reorderByItem.TryGetValue(key, out threshold)) continue;
                    decimal qty = ToDecimal(r, DaqiqInvoiceKinds.StockQuantityColumn);
                    // The comparison is inclusive: a threshold of 10 with quantity 10 is listed as
                    // below reorder.
                    if (qty > threshold) continue;
                    below.Add(new DaqiqReorderItem
                    {
                        ItemId = ToInt(r, DaqiqInvoiceKinds.BaseItemIdColumn),
                        ItemName = Col(r, DaqiqInvoiceKinds.BaseItemNameColumn),
                        Quantity = Round(qty),
                        Threshold = Round(threshold)
                    });
                }
            }
            // The count covers every matching row, while the stored list holds only the 20 lowest
            // quantities.
            p.BelowReorderCount = below.Count;
            p.BelowReorderItems = below.OrderBy(x => x.Quantity).Take(20).ToList();

            SetMetricSource(packet, "InventoryValue_Source", "Voucher_Details مجموع الفرع 1 لمركز التكلفة 0");
            SetMetricSource(packet, "InventoryValueStockReport_Source", p.StockReportSource);
            SetMetricSource(packet, "Stagnant_Source", "تقرير المخازن كتلة الحساب + Item_Transactions لآخر حركة");
            SetMetricSource(packet, "Reorder_Source", "Item.QtyReorderLevel/Item_Transactions.ReorderPoint بعد السياسات العامة");
            SetMetricSource(packet, "TurnoverRatio_Source", "قائمة الدخل COGS + قائمة المركز المالي");
        }

        /// <summary>
        /// Runs three invoice aggregations over the same half-open period and fiscal year, and
        /// reuses the aging table for top debtors. Only the cost-center query is wrapped in its own
        /// try. A failure in the item or customer queries marks the whole section unavailable.
        /// </summary>
        private void BuildTopPerformers(DaqiqInsightsPacket packet, DataTable agingData, int fy, DateTime periodFrom, DateTime periodTo)
        {
            var p = packet.TopPerformers;
            p.Source = "Sales_Invoices(IsReturned=0) + Sales_InvoiceDetail + Parties + قائمة المركز المالي";
            p.DisplaySource = "الأنشطة والمنتجات الأعلى أداءً (الإحصائيات التحليلية + المركز المالي)";

            // One parameter array serves all three queries. The upper bound is the day after
            // periodTo, so the whole last day is included.
            var sqlParams = new[] { new MySqlParameter("@FY", MySqlDbType.Int32) { Value = fy }, new MySqlParameter("@From", MySqlDbType.DateTime) { Value = periodFrom.Date }, new MySqlParameter("@ToX1", MySqlDbType.DateTime) { Value = periodTo.Date.AddDays(1) } };
            // Groups by item and name. Quantity, sales and cost use signed expressions from
            // DaqiqInvoiceKinds, and gift lines are filtered out. Items missing from the Item
            // table get a placeholder name from COALESCE.
            DataTable itemData = _db.GetData(@"SELECT COALESCE(i.Name,'غير معرف') AS Name, d.ItemID,
                                       COALESCE(SUM(" + DaqiqInvoiceKinds.SignedSaleQuantity("h.InvoiceKind", "h.IsReturned", "d.Quantity") + @"),0) AS Quantity,
                                       COALESCE(SUM(" + DaqiqInvoiceKinds.SignedSaleMoney("h.InvoiceKind", "h.IsReturned", "d.SalesQuantity") + @"),0) AS Sales,
                                       COALESCE(SUM(" + DaqiqInvoiceKinds.SignedSaleMoney("h.InvoiceKind", "h.IsReturned", "d.COGSAmount") + @"),0) AS Cost
                                FROM Sales_Invoices h
                                JOIN Sales_InvoiceDetail d ON d.SalesInvoiceID=h.ID
                                LEFT JOIN Item i ON i.ID=d.ItemID
                                WHERE h.FiscalYearID=@FY AND h.IsPosted=1 AND h.IsCancelled=0 AND h.IsSaved=1
                                  AND " + DaqiqInvoiceKinds.In("h.InvoiceKind", DaqiqInvoiceKinds.SaleScopeKinds) + @"
                                  AND h.InvoiceDate>=@From AND h.InvoiceDate<@ToX1
                                  AND " + DaqiqInvoiceKinds.NonGiftLine("d.IsGift") + @"
                                GROUP BY d.ItemID, i.Name", sqlParams);

            var items = new List<DaqiqTopItem>();
            if (itemData != null)
            {
                foreach (DataRow r in itemData.Rows)
                {
                    // Sales and cost are rounded before subtraction, so profit is exact at two
                    // decimals. Profit 300 on sales 1200 gives a 25.00 margin.
                    decimal sales = Round(ToDecimal(r, "Sales"));
                    decimal cost = Round(ToDecimal(r, "Cost"));
                    decimal profit = Round(sales - cost);
                    items.Add(new DaqiqTopItem
                    {
                        Id = ToInt(r, DaqiqInvoiceKinds.BaseItemIdColumn),
                        Name = Col(r, "Name"),
                        Quantity = Round(ToDecimal(r, "Quantity")),
                        Sales = sales,
                        Cost = cost,
                        Profit = profit,
                        MarginPct = SafePercent(profit, sales)
                    });
                }
            }
            // One list is sorted two ways and each view is cut to ten, so an item can appear in
            // both.
            p.TopItemsBySales = items.OrderByDescending(x => x.Sales).Take(10).ToList();
            p.TopItemsByProfit = items.OrderByDescending(x => x.Profit).Take(10).ToList();

            // Customer totals use the signed invoice NetTotalBase_LC. Sorting and the limit of ten
            // happen in SQL. The reported id is the party's AccountID, or 0 when there is no
            // party.
            DataTable custData = _db.GetData(@"SELECT COALESCE(p.AccountID, 0) AS AccountID, COALESCE(p.AccountName, 'غير مخصص') AS AccountName,
                                       COALESCE(SUM(" + DaqiqInvoiceKinds.SignedSaleAmount("h.InvoiceKind", "h.NetTotalBase_LC") + @"),0) AS Amount
                                FROM Sales_Invoices h
                                LEFT JOIN Parties p ON p.ID=h.CustomerID
                                WHERE h.FiscalYearID=@FY AND h.IsPosted=1 AND h.IsCancelled=0 AND h.IsSaved=1
                                  AND " + DaqiqInvoiceKinds.In("h.InvoiceKind", DaqiqInvoiceKinds.SaleScopeKinds) + @"
                                  AND h.InvoiceDate>=@From AND h.InvoiceDate<@ToX1
                                GROUP BY p.ID, p.AccountID, p.AccountName
                                ORDER BY Amount DESC
                                LIMIT 10", sqlParams);
            if (custData != null)
            {
                foreach (DataRow r in custData.Rows)
                {
                    p.TopCustomersBySales.Add(new DaqiqTopParty
                    {
                        Id = ToInt(r, "AccountID"),
                        Name = Col(r, "AccountName"),
                        Amount = Round(ToDecimal(r, "Amount"))
                    });
                }
            }

            // Missing aging data does not fail this section. It records an error under
            // TopCustomersByDebt, which the text report checks, with the liquidity error appended
            // when one exists.
            if (agingData == null)
            {
                string arError;
                packet.SectionErrors.TryGetValue(DaqiqSectionKeys.Liquidity, out arError);
                packet.SectionErrors[DaqiqSectionKeys.TopCustomersByDebt] = "تعذر تحليل أعلى العملاء رصيداً لأن كشف الذمم غير متاح: " + (string.IsNullOrWhiteSpace(arError) ? "لا توجد البيانات" : "السبب: " + arError);
            }
            else
            {
                var debt = new List<DaqiqTopParty>();
                foreach (DataRow r in agingData.Rows)
                {
                    decimal balance = Round(ToDecimal(r, DaqiqInvoiceKinds.AgingBalanceColumn));
                    // Only positive balances count, so customers in credit are left out. The ten
                    // largest remain.
                    if (balance <= 0m) continue;
                    debt.Add(new DaqiqTopParty
                    {
                        Id = ToInt(r, DaqiqInvoiceKinds.AgingAccountIdColumn),
                        Name = Col(r, DaqiqInvoiceKinds.AgingAccountNameColumn),
                        Amount = balance,
                        Over90 = Round(ToDecimal(r, DaqiqInvoiceKinds.AgingBucket90PlusColumn))
                    });
                }
                p.TopCustomersByDebt = debt.OrderByDescending(x => x.Amount).Take(10).ToList();
            }

            string costCenterSql = @"SELECT COALESCE(d.CostCenterID,0) AS CostCenterID, COALESCE(cc.CCName, 'غير مخصص') AS CostCenterName,
                              COALESCE(SUM(" + DaqiqInvoiceKinds.SignedSaleAmount("h.InvoiceKind", "d.NetLineTotal_BC") + @"),0) AS Amount
                       FROM Sales_Invoices h
                       JOIN Sales_InvoiceDetail d ON d.SalesInvoiceID=h.ID
                       LEFT JOIN CostCenter cc ON cc.ID=d.CostCenterID
                       WHERE h.FiscalYearID=@FY AND h.IsPosted=1 AND h.IsCancelled=0 AND h.IsSaved=1
                         AND " + DaqiqInvoiceKinds.In("h.InvoiceKind", DaqiqInvoiceKinds.SaleScopeKinds) + @"
                         AND h.InvoiceDate>=@From AND h.InvoiceDate<@ToX1
                       GROUP BY d.CostCenterID, cc.CCName
                       ORDER BY Amount DESC
                       LIMIT 10";
            // This query has its own catch, so a cost-center failure leaves items and customers
            // intact and only records TopCostCenters.
            try
            {
                DataTable costCenterData = _db.GetData(costCenterSql, sqlParams);
                if (costCenterData != null)
                {
                    foreach (DataRow r in costCenterData.Rows)
                    {
                        int ccId = ToInt(r, "CostCenterID");
                        string ccName = Col(r, "CostCenterName");
                        // A blank name gets a fallback that includes the numeric id when it is
                        // positive.
                        if (string.IsNullOrWhiteSpace(ccName))
                            ccName = ccId > 0 ? "مركز تكلفة رقم " + ccId.ToString() : "غير مخصص";
                        p.TopCostCenters.Add(new DaqiqTopParty
                        {
                            Id = ccId,
                            Name = ccName,
                            Amount = Round(ToDecimal(r, "Amount"))
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Cost-center breakdown is optional; a failure here does not break the
                // whole top-performers section.
                packet.SectionErrors[DaqiqSectionKeys.TopCostCenters] = SafeMessage(ex);
            }

            SetMetricSource(packet, "TopItems_Source", "Sales_Invoices(IsReturned=0) + Sales_InvoiceDetail");
            SetMetricSource(packet, "TopCustomersBySales_Source", "Sales_Invoices(IsReturned=0) + Parties");
            SetMetricSource(packet, "TopCustomersByDebt_Source", "كشف أعمار الذمم المدينة");
        }

        /// <summary>
        /// Produces a month-by-month series of signed sales and gross profit over TrendMonths. Gaps
        /// are filled with zero months so consecutive list positions are consecutive calendar
        /// months, which the regression's x values rely on.
        /// </summary>
        private void BuildTrend(DaqiqInsightsPacket packet, DateTime periodTo)
        {
            var t = packet.Trend;
            t.Source = "Sales_Invoices + Sales_InvoiceDetail";
            t.DisplaySource = "اتجاه المبيعات والربح الإجمالي (آخر 24 شهراً)";
            // endMonth is the first day of periodTo's month, and start is TrendMonths - 1 months
            // earlier. The upper bound is the first day of the month after endMonth, so the window
            // covers whole months and ignores fiscal-year boundaries.
            DateTime endMonth = new DateTime(periodTo.Year, periodTo.Month, 1);
            DateTime start = endMonth.AddMonths(-(DaqiqInsightsService.TrendMonths - 1));

            var sqlParams = new[]
            {
                new MySqlParameter("@From", MySqlDbType.DateTime) { Value = start },
                new MySqlParameter("@ToX1", MySqlDbType.DateTime) { Value = endMonth.AddMonths(1) }
            };
            // Gross profit per month is signed sales minus signed cost of sales, both computed in
            // SQL for the same non-gift lines.
            DataTable data = _db.GetData(@"SELECT YEAR(h.InvoiceDate) AS Yr, MONTH(h.InvoiceDate) AS Mo,
                                       COALESCE(SUM(" + DaqiqInvoiceKinds.SignedSaleMoney("h.InvoiceKind", "h.IsReturned", "d.SalesQuantity") + @"),0) AS Sales,
                                       COALESCE(SUM(" + DaqiqInvoiceKinds.SignedSaleMoney("h.InvoiceKind", "h.IsReturned", "d.SalesQuantity") + ") - SUM(" + DaqiqInvoiceKinds.SignedSaleMoney("h.InvoiceKind", "h.IsReturned", "d.COGSAmount") + @"),0) AS GrossProfit
                                FROM Sales_Invoices h
                                JOIN Sales_InvoiceDetail d ON d.SalesInvoiceID=h.ID
                                WHERE h.IsPosted=1 AND h.IsCancelled=0 AND h.IsSaved=1
                                  AND " + DaqiqInvoiceKinds.In("h.InvoiceKind", DaqiqInvoiceKinds.SaleScopeKinds) + @"
                                  AND h.InvoiceDate>=@From AND h.InvoiceDate<@ToX1
                                  AND " + DaqiqInvoiceKinds.NonGiftLine("d.IsGift") + @"
                                GROUP BY YEAR(h.InvoiceDate), MONTH(h.InvoiceDate)
                                ORDER BY Yr, Mo", sqlParams);

            var dict = new Dictionary<string, DaqiqMonthPoint>();
            if (data != null)
            {
                foreach (DataRow r in data.Rows)
                {
                    int yr = ToInt(r, "Yr");
                    int mo = ToInt(r, "Mo");
                    if (yr <= 0 || mo <= 0) continue;
                    // The key pads the month to two digits, so month 3 becomes "03". The fill loop
                    // below builds keys the same way, and both must agree for real data to be
                    // found.
                    dict[yr.ToString() + "-" + mo.ToString("00")] = new DaqiqMonthPoint
                    {
                        Year = yr,
                        Month = mo,
                        Label = yr.ToString() + "-" + mo.ToString("00"),
                        Sales = Round(ToDecimal(r, "Sales")),
                        GrossProfit = Round(ToDecimal(r, "GrossProfit"))
                    };
                }
            }

            var months = new List<DaqiqMonthPoint>();
            // Each of the TrendMonths slots gets either the queried point or a zero point.
            for (int i = 0; i < DaqiqInsightsService.TrendMonths; i++)
            {
                DateTime d = start.AddMonths(i);
                string key = d.Year.ToString() + "-" + d.Month.ToString("00");
                DaqiqMonthPoint point;
                if (!dict.TryGetValue(key, out point))
                {
                    point = new DaqiqMonthPoint
                    {
                        Year = d.Year,
                        Month = d.Month,
                        Label = key,
                        Sales = 0m,
                        GrossProfit = 0m
                    };
                }
                months.Add(point);
            }

            // Start the usable trend at the first month with real data, so that a leading
            // block of months without activity is not read as a collapse of the business.
            int firstActiveIndex = months.FindIndex(x => x.Sales != 0m || x.GrossProfit != 0m);
            // Leading empty months are dropped. Empty months in the middle or at the end stay as
            // zeros, and a window with no activity at all yields an empty list.
            t.Months = firstActiveIndex < 0 ? new List<DaqiqMonthPoint>() : months.Skip(firstActiveIndex).ToList();
            SetMetricSource(packet, "Trend_Source", t.Source);
        }

        /// <summary>
        /// Fits an ordinary least-squares line to monthly sales, scales each future month by a
        /// seasonal factor, and adds a band of one residual standard error. With too few months it
        /// records a reason and sets HasForecast false, but the section itself stays available.
        /// </summary>
        private void BuildForecast(DaqiqInsightsPacket packet)
        {
            var f = packet.Forecast;
            f.Source = "اتجاه المبيعات + عوامل موسمية";
            f.DisplaySource = "توقع المبيعات (الانحدار الخطي + العوامل الموسمية)";
            f.Method = "انحدار خطي + عوامل موسمية";
            int n = packet.Trend != null && packet.Trend.Months != null ? packet.Trend.Months.Count : 0;
            f.MonthsUsed = n;
            f.MinimumMonthsRequired = MinMonthsForForecast;

            if (n < MinMonthsForForecast)
            {
                f.HasForecast = false;
                f.NoForecastReason = "قيد التوقع: النشاط الفعلي للشركة يمتد لـ " + n.ToString()
                    + " شهر من أصل " + MinMonthsForForecast.ToString()
                    + " شهور المطلوبة للتوقع الإحصائي. يُحسب المخطط الاتجاهي من الأشهر المتاحة وعند توفر شهور كافية تُضاف نماذج انحدار موسمية أدق.";
                return;
            }

            // Linear regression: y = slope * x + intercept, where x is 1..n.
            double sumX = 0.0, sumY = 0.0, sumXY = 0.0, sumX2 = 0.0;
            // Running sums use x = 1..n. Sales 100, 200 and 300 give sumX 6, sumY 600, sumXY 1400
            // and sumX2 14.
            for (int i = 0; i < n; i++)
            {
                double x = i + 1;
                double y = (double)packet.Trend.Months[i].Sales;
                sumX += x;
                sumY += y;
                sumXY += x * y;
                sumX2 += x * x;
            }
            // With the sums above, denom = 3·14 − 36 = 6, slope = (3·1400 − 6·600) / 6 = 100 and
            // intercept = (600 − 100·6) / 3 = 0. The check stops a division by a zero denominator.
            double denom = n * sumX2 - sumX * sumX;
            if (Math.Abs(denom) < 1e-9)
            {
                f.HasForecast = false;
                f.NoForecastReason = "قيد التوقع: لا يوجد تباين زمني كافٍ في المبيعات لاحتساب الاتجاه.";
                return;
            }
            double slope = (n * sumXY - sumX * sumY) / denom;
            double intercept = (sumY - slope * sumX) / n;

            double yAvg = sumY / n;
            double ssRes = 0.0, ssTot = 0.0;
            for (int i = 0; i < n; i++)
            {
                double x = i + 1;
                double y = (double)packet.Trend.Months[i].Sales;
                double pred = intercept + slope * x;
                ssRes += (y - pred) * (y - pred);
                ssTot += (y - yAvg) * (y - yAvg);
            }
            // R² is 0 when all months have the same sales, because the total sum of squares is
            // then 0. The standard error uses n − 2 degrees of freedom and is 0 for two or fewer
            // points.
            double r2 = ssTot > 1e-9 ? 1.0 - (ssRes / ssTot) : 0.0;
            double stderrR = n > 2 ? Math.Sqrt(ssRes / (n - 2)) : 0.0;

            // Seasonal factors by calendar month from actual data.
            Dictionary<int, double> seasonal = ComputeSeasonalFactors(packet.Trend.Months);

            // Project forward.
            var last = packet.Trend.Months[n - 1];
            // Projection starts from the last kept trend month and continues x at n + h, keeping
            // the same numbering as the fit.
            DateTime cursor = new DateTime(last.Year, last.Month, 1);
            for (int h = 1; h <= ForecastHorizon; h++)
            {
                cursor = cursor.AddMonths(1);
                double trendValue = intercept + slope * (n + h);
                double factor;
                // A calendar month with no factor, or a factor at or below zero, is treated as
                // 1.0, meaning no seasonal adjustment.
                if (!seasonal.TryGetValue(cursor.Month, out factor) || factor <= 0.0) factor = 1.0;
                double expected = trendValue * factor;
                // Trend 1000, factor 1.2 and standard error 100 give expected 1200 and band 120,
                // so the range is 1080 to 1320. Expected and lower are clamped at 0, but upper is
                // not, so a clamped expected still gets a positive upper bound.
                if (expected < 0.0) expected = 0.0;
                double band = stderrR * factor;
                double lower = expected - band;
                if (lower < 0.0) lower = 0.0;
                f.Points.Add(new DaqiqForecastPoint
                {
                    Year = cursor.Year,
                    Month = cursor.Month,
                    Label = cursor.Year.ToString() + "-" + cursor.Month.ToString("00"),
                    Expected = Round((decimal)expected),
                    LowerBound = Round((decimal)lower),
                    UpperBound = Round((decimal)(expected + band)),
                    SeasonalFactor = Round4((decimal)factor)
                });
            }
            f.Slope = Round((decimal)slope);
            f.Intercept = Round((decimal)intercept);
            f.RSquared = Round4((decimal)r2);
            f.StandardError = Round((decimal)stderrR);
            f.HasForecast = true;
            SetMetricSource(packet, "Forecast_Source", f.Method + " مبني على " + n.ToString() + " شهر من مبيعات الفترة الفعلية لكل شركة على حدة");
        }

        /// <summary>
        /// For each calendar year present, each month's sales are divided by that year's average
        /// over the months present. Years averaging about 0 are skipped, ratios for the same
        /// calendar month are averaged across years, and the factors are rescaled so their mean is
        /// 1. One year with months 100 and 300 has average 200, giving factors 0.5 and 1.5.
        /// </summary>
        private static Dictionary<int, double> ComputeSeasonalFactors(List<DaqiqMonthPoint> months)
        {
            var byCalMonth = new Dictionary<int, List<double>>();
            foreach (var grp in months.GroupBy(x => x.Year))
            {
                var vals = grp.ToList();
                // The average covers only the months of that year inside the trimmed trend, so a
                // partial first or last year is averaged over its own months.
                double avg = vals.Average(x => (double)x.Sales);
                if (Math.Abs(avg) < 1e-9) continue;
                foreach (var v in vals)
                {
                    double ratio = (double)v.Sales / avg;
                    if (!byCalMonth.ContainsKey(v.Month)) byCalMonth[v.Month] = new List<double>();
                    byCalMonth[v.Month].Add(ratio);
                }
            }
            var factors = new Dictionary<int, double>();
            foreach (var kv in byCalMonth)
                factors[kv.Key] = kv.Value.Average();
            if (factors.Count > 0)
            {
                double mean = factors.Values.Average();
                if (Math.Abs(mean) > 1e-9)
                {
                    foreach (int k in factors.Keys.ToList()) factors[k] = factors[k] / mean;
                }
            }
            return factors;
        }

        /// <summary>
        /// Adds warnings only for sections that are available, each comparing values already in the
        /// packet to fixed thresholds. The unposted count and the trial-balance check run their own
        /// queries inside separate catches, so either can fail without losing warnings already
        /// added.
        /// </summary>
        private void BuildWarnings(DaqiqInsightsPacket packet, int fy, DateTime periodFrom, DateTime periodTo)
        {
            var w = packet.Warnings;
            w.Source = "تحليل عوامل إنذار داخلي";
            w.DisplaySource = "عوامل الإنذار والمخاطر الداخلية";

            var p = packet.Performance;
            var l = packet.Liquidity;
            var inv = packet.Inventory;

            // The drop is in percentage points and requires prior sales. A prior margin of 30 and
            // a current margin of 24 give a drop of 6, which takes the higher severity because it
            // is at least 5.
            if (p.IsAvailable && p.HasPreviousData && p.PrevSales != 0m && p.PrevGrossMarginPct - p.GrossMarginPct >= DaqiqInsightsService.WarnMarginDropPoints)
            {
                decimal drop = Round(p.PrevGrossMarginPct - p.GrossMarginPct);
                w.Warnings.Add(new DaqiqWarning { Code = "GROSS_MARGIN_DROP", Title = "انخفاض الهامش الإجمالي", Message = "هامش المجمل انخفض من " + Money(p.PrevGrossMarginPct) + " إلى " + Money(p.GrossMarginPct) + " (تراجُع " + Money(drop) + ").", Severity = drop >= 5m ? "حرج" : "تحذير", Value = drop, Source = "قائمة الدخل: مجمل الربح ÷ المبيعات", DisplaySource = "قائمة الدخل" });
            }
            // The higher severity starts at 40 percent. The percentage is measured against the
            // four-bucket total.
            if (l.IsAvailable && l.ReceivablesOver90Pct >= DaqiqInsightsService.WarnAgingOver90Pct)
            {
                w.Warnings.Add(new DaqiqWarning { Code = "DEBT_AGING_OVER_90", Title = "تعرض كبير لمديونية > 90 يوماً", Message = "أكثر من " + Money(l.ReceivablesOver90Pct) + " من الذمم القائمة متأخرة عن 90 يوماً (" + Money(l.ReceivablesAgeOver90) + ").", Severity = l.ReceivablesOver90Pct >= 40m ? "حرج" : "تحذير", Value = l.ReceivablesOver90Pct, Source = "كشف الذمم المدينة: العميل العادي والأصناف خاصة", DisplaySource = "كشف الذمم المدينة" });
            }
            // Any fall in cash warns. The higher severity applies only when closing cash is
            // negative.
            if (l.IsAvailable && l.CashDelta < 0m)
            {
                w.Warnings.Add(new DaqiqWarning { Code = "CASH_DECLINING", Title = "انخفاض في النقدية خلال الفترة", Message = "صافي النقدية تراجع بمقدار " + Money(Math.Abs(l.CashDelta)) + " (من " + Money(l.CashOpening) + " إلى " + Money(l.CashClosing) + ").", Severity = l.CashClosing < 0m ? "حرج" : "تحذير", Value = Round(l.CashDelta), Source = "قائمة التدفقات النقدية: قياس النقدية والأرصدة النقدية السابقة", DisplaySource = "قائمة التدفقات النقدية" });
            }
            if (inv.IsAvailable && inv.StagnantValuePct >= DaqiqInsightsService.WarnStagnantInventoryPct)
            {
                w.Warnings.Add(new DaqiqWarning { Code = "STAGNANT_INVENTORY", Title = "مخزون راكد كبير", Message = "مخزون بدون حركة منذ " + DaqiqInsightsService.StagnantDays.ToString() + " يوماً بإجمالي قيمة " + Money(inv.StagnantItemsValue) + " (" + Money(inv.StagnantValuePct) + ") في " + inv.StagnantItemsCount.ToString() + " صنف. يُصنَّف الصنف الراكد بعدم وجود أي حركة له (صرف أو توريد) من المخزون الفعلي، وهي أقوى وأوضح مؤشر في تحليل المخزون الراكد.", Severity = inv.StagnantValuePct >= 40m ? "حرج" : "تحذير", Value = inv.StagnantValuePct, Source = "تقرير المخازن + Item_Transactions (أي حركة: صرف أو توريد)", DisplaySource = "تقرير المخازن" });
            }
            // Runs only when reconciliation actually ran, and fires when either the inventory or
            // the cost-of-sales comparison failed. It always uses the higher severity.
            if (inv.IsAvailable && inv.IsReconciliationAvailable && (!inv.IsInventoryReconciled || !inv.IsCogsReconciled))
            {
                w.Warnings.Add(new DaqiqWarning { Code = "INVENTORY_LEDGER_MISMATCH", Title = "عدم توافق مخزون الأصناف مع اليومية", Message = "تسوية المخزون مع النظام اليومية تُظهر فرق " + Money(inv.InventoryLedgerDifference) + " بين تقرير قيمة المخزون (مخزون الأصناف) وحساب المخزون بالقائمة، و فرق " + Money(inv.CogsDifference) + " في تكلفة البضاعة المباعة (الدفتر مقابل حركات البيع). تتكرر العملية الخاطئة (توجية مخزون بدلاً من تكلفة البضاعة).", Severity = "حرج", Value = inv.InventoryLedgerDifference, Source = inv.ReconciliationSource, DisplaySource = "تسوية المخزون / تكلفة البضاعة المباعة" });
            }
            // Both prior sales and prior operating expenses must be positive. Expense growth of 15
            // against sales growth of 5 gives a gap of 10, which takes the higher severity.
            if (p.IsAvailable && p.HasPreviousData && p.PrevSales > 0m && p.PrevOperatingExpenses > 0m && p.OperatingExpensesGrowthPct > p.SalesGrowthPct)
            {
                decimal gap = Round(p.OperatingExpensesGrowthPct - p.SalesGrowthPct);
                w.Warnings.Add(new DaqiqWarning { Code = "EXPENSE_OUTGROWS_SALES", Title = "نمو المصروفات يفوق نمو المبيعات", Message = "المصروفات التشغيلية نمت بنسبة " + Money(p.OperatingExpensesGrowthPct) + " مقابل " + Money(p.SalesGrowthPct) + " للمبيعات (فرق " + Money(gap) + ").", Severity = gap >= 10m ? "حرج" : "تحذير", Value = gap, Source = "IncomeStatementComparisonService", DisplaySource = "قائمة الدخل" });
            }
            try
            {
                // Counts unposted, uncancelled sales invoices, purchase invoices and manual
                // vouchers dated within the half-open period. Any count above zero gives a
                // critical warning.
                int unposted = ToInt(_db.ExecuteScalar(@"SELECT COUNT(*) AS c FROM (
                                             SELECT ID FROM Sales_Invoices WHERE IsPosted=0 AND IsCancelled=0 AND InvoiceDate>=@From AND InvoiceDate<@ToX1
                                             UNION ALL
                                             SELECT ID FROM Purchase_Invoices WHERE IsPosted=0 AND IsCancelled=0 AND InvoiceDate>=@From AND InvoiceDate<@ToX1
                                             UNION ALL
                                             SELECT ID FROM Manual_Voucher_Header WHERE IsPosted=0 AND IsCancelled=0 AND RegHDate>=@From AND RegHDate<@ToX1
                                           ) u;",
                    new[] { new MySqlParameter("@FY", MySqlDbType.Int32) { Value = fy }, new MySqlParameter("@From", MySqlDbType.DateTime) { Value = periodFrom.Date }, new MySqlParameter("@ToX1", MySqlDbType.DateTime) { Value = periodTo.Date.AddDays(1) } }));
                w.UnpostedInvoicesCount = unposted;
                if (unposted > 0)
                {
                    var warn = new DaqiqWarning { Code = "UNPOSTED_INVOICES_IN_PERIOD", Title = "وجود قيود/فواتير غير مرحلة", Message = "يوجد " + unposted.ToString() + " قيد أو فاتورة غير مرحلة داخل الفترة المحددة؛ حتى ترحيلها، القوائم الرسمية لا تحتسبها.", Severity = "حرج", Value = unposted, Source = "فواتير المبيعات والمشتريات والقيود اليومية", DisplaySource = "قائمة الفواتير والقيود" };
                    w.Warnings.Add(warn);
                }
            }
            catch (Exception ex)
            {
                packet.SectionErrors[DaqiqSectionKeys.UnpostedInvoices] = SafeMessage(ex);
            }

            // Trial balance health: unequal debit and credit totals are a critical
            // financial-integrity warning.
            try
            {
                // The trial balance is built pre-closing for the report period with cost center 0.
                // Both columns must exist or RequireDataTableSum throws into the catch below.
                var kashfTrial = new KashfHisab()
                {
                    CurrentFiscalYearID = fy,
                    CurrentCostCenterID = 0,
                    DateFrom = periodFrom,
                    DateTo = periodTo
                };
                kashfTrial.Build_TrialBalance(null, KashfHisab.TrialBalanceMode.PreClosing, null, false, null);
                decimal debit = RequireDataTableSum(kashfTrial.Dt_Trial, DaqiqInvoiceKinds.AccDebitColumn);
                decimal credit = RequireDataTableSum(kashfTrial.Dt_Trial, DaqiqInvoiceKinds.AccCreditColumn);
                // Only the difference is rounded before the tolerance test. Debit 1000.005 and
                // credit 1000 give 0.01, which is not above the tolerance.
                decimal diff = Round(debit - credit);
                w.TrialBalanceDifference = diff;
                if (Math.Abs(diff) > DaqiqInsightsService.TrialBalanceTolerance)
                {
                    w.Warnings.Add(new DaqiqWarning { Code = "TRIAL_BALANCE_UNBALANCED", Title = "عدم توازن ميزان المراجعة", Message = "إجمالي المدين " + Money(Round(debit)) + " مقابل إجمالي الدائن " + Money(Round(credit)) + " بفارق " + Money(diff) + ". هذا مؤشر مالي حرج يحتاج مراجعة القيود المرحَّلة.", Severity = "حرج", Value = diff, Source = "ميزان المراجعة", DisplaySource = "ميزان المراجعة" });
                }
            }
            catch (Exception ex)
            {
                packet.SectionErrors[DaqiqSectionKeys.TrialBalance] = SafeMessage(ex);
            }

            SetMetricSource(packet, "Warnings_Source", "قائمة الدخل + قائمة التدفقات النقدية + المخزون + كشف الذمم + ميزان المراجعة + العمليات غير المرحلة");
            SetMetricSource(packet, "TrialBalance_Source", "ميزان المراجعة");
        }

        /// <summary>
        /// Writes the packet as JSON by hand with fixed field order. When includeNames is false,
        /// the company becomes a placeholder and item, stagnant-item, customer and cost-center
        /// names become a prefix plus their position in the list. Fiscal-year name and currency are
        /// still written. Unavailable reasons and sources pass through the technical-token
        /// stripper.
        /// </summary>
        public string ToAnonymizedJson(DaqiqInsightsPacket packet, bool includeNames)
        {
            if (packet == null) return "{}";
            var sb = new StringBuilder(8192);
            sb.Append("{");
            AppendJsonField(sb, "packetVersion", packet.PacketVersion); sb.Append(",");
            AppendJsonField(sb, "namesAnonymized", !includeNames); sb.Append(",");
            AppendJsonField(sb, "buildDurationMs", packet.BuildDurationMs); sb.Append(",");

            var id = packet.Identity;
            sb.Append("\"identity\":{");
            AppendJsonField(sb, "isAvailable", id.IsAvailable); sb.Append(",");
            AppendJsonField(sb, "companyName", includeNames ? id.CompanyName : "{{COMPANY}}"); sb.Append(",");
            AppendJsonField(sb, "fiscalYearName", id.FiscalYearName); sb.Append(",");
            // Dates and times use the invariant culture, so the output does not change with the
            // machine's regional settings.
            AppendJsonField(sb, "periodFrom", id.PeriodFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); sb.Append(",");
            AppendJsonField(sb, "periodTo", id.PeriodTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); sb.Append(",");
            AppendJsonField(sb, "generatedAt", id.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); sb.Append(",");
            AppendJsonField(sb, "baseCurrency", string.IsNullOrWhiteSpace(id.BaseCurrencyCode) ? id.BaseCurrencyName : id.BaseCurrencyCode); sb.Append(",");
            AppendJsonField(sb, "fiscalYearClosed", id.IsFiscalYearClosed);
            sb.Append("},");

            var p = packet.Performance;
            sb.Append("\"performance\":{");
            AppendSectionFields(sb, p); sb.Append(",");
            AppendJsonField(sb, "sales", p.Sales); sb.Append(",");
            AppendJsonField(sb, "purchases", p.Purchases); sb.Append(",");
            AppendJsonField(sb, "costOfSales", p.CostOfSales); sb.Append(",");
            AppendJsonField(sb, "grossProfit", p.GrossProfit); sb.Append(",");
            AppendJsonField(sb, "grossMarginPct", p.GrossMarginPct); sb.Append(",");
            AppendJsonField(sb, "operatingExpenses", p.OperatingExpenses); sb.Append(",");
            AppendJsonField(sb, "operatingProfit", p.OperatingProfit); sb.Append(",");
            AppendJsonField(sb, "incomeTax", p.IncomeTax); sb.Append(",");
            AppendJsonField(sb, "netProfit", p.NetProfit); sb.Append(",");
            AppendJsonField(sb, "netMarginPct", p.NetMarginPct); sb.Append(",");
            AppendJsonField(sb, "hasPreviousData", p.HasPreviousData); sb.Append(",");
            AppendJsonField(sb, "prevSales", p.PrevSales); sb.Append(",");
            AppendJsonField(sb, "prevCostOfSales", p.PrevCostOfSales); sb.Append(",");
            AppendJsonField(sb, "prevGrossProfit", p.PrevGrossProfit); sb.Append(",");
            AppendJsonField(sb, "prevGrossMarginPct", p.PrevGrossMarginPct); sb.Append(",");
            AppendJsonField(sb, "prevOperatingExpenses", p.PrevOperatingExpenses); sb.Append(",");
            AppendJsonField(sb, "prevNetProfit", p.PrevNetProfit); sb.Append(",");
            AppendJsonField(sb, "salesGrowthPct", p.SalesGrowthPct); sb.Append(",");
            AppendJsonField(sb, "purchasesGrowthPct", p.PurchasesGrowthPct); sb.Append(",");
            AppendJsonField(sb, "costOfSalesGrowthPct", p.CostOfSalesGrowthPct); sb.Append(",");
            AppendJsonField(sb, "grossProfitGrowthPct", p.GrossProfitGrowthPct); sb.Append(",");
            AppendJsonField(sb, "operatingExpensesGrowthPct", p.OperatingExpensesGrowthPct); sb.Append(",");
            AppendJsonField(sb, "netProfitGrowthPct", p.NetProfitGrowthPct);
            sb.Append("},");

            var liq = packet.Liquidity;
            sb.Append("\"liquidity\":{");
            AppendSectionFields(sb, liq); sb.Append(",");
            AppendJsonField(sb, "cashOpening", liq.CashOpening); sb.Append(",");
            AppendJsonField(sb, "cashClosing", liq.CashClosing); sb.Append(",");
            AppendJsonField(sb, "cashDelta", liq.CashDelta); sb.Append(",");
            AppendJsonField(sb, "operatingCashFlow", liq.OperatingCashFlow); sb.Append(",");
            AppendJsonField(sb, "receivables", liq.Receivables); sb.Append(",");
            AppendJsonField(sb, "receivablesAge0_30", liq.ReceivablesAge0_30); sb.Append(",");
            AppendJsonField(sb, "receivablesAge31_60", liq.ReceivablesAge31_60); sb.Append(",");
            AppendJsonField(sb, "receivablesAge61_90", liq.ReceivablesAge61_90); sb.Append(",");
            AppendJsonField(sb, "receivablesAgeOver90", liq.ReceivablesAgeOver90); sb.Append(",");
            AppendJsonField(sb, "receivablesOver90Pct", liq.ReceivablesOver90Pct); sb.Append(",");
            AppendJsonField(sb, "receivableAccountsCount", liq.ReceivableAccountsCount); sb.Append(",");
            AppendJsonField(sb, "payables", liq.Payables); sb.Append(",");
            AppendJsonField(sb, "currentAssets", liq.CurrentAssets); sb.Append(",");
            AppendJsonField(sb, "currentLiabilities", liq.CurrentLiabilities); sb.Append(",");
            AppendJsonField(sb, "workingCapital", liq.WorkingCapital); sb.Append(",");
            AppendJsonField(sb, "currentRatio", liq.CurrentRatio);
            sb.Append("},");

            var inv = packet.Inventory;
            sb.Append("\"inventory\":{");
            AppendSectionFields(sb, inv); sb.Append(",");
            AppendJsonField(sb, "inventoryValueAccounting", inv.InventoryValueAccounting); sb.Append(",");
            AppendJsonField(sb, "inventoryValueStockReport", inv.InventoryValueStockReport); sb.Append(",");
            AppendJsonField(sb, "averageInventory", inv.AverageInventory); sb.Append(",");
            AppendJsonField(sb, "turnoverRatio", inv.TurnoverRatio); sb.Append(",");
            AppendJsonField(sb, "daysOfInventory", inv.DaysOfInventory); sb.Append(",");
            AppendJsonField(sb, "stagnantDaysThreshold", inv.StagnantDaysThreshold); sb.Append(",");
            AppendJsonField(sb, "stagnantItemsCount", inv.StagnantItemsCount); sb.Append(",");
            AppendJsonField(sb, "stagnantItemsValue", inv.StagnantItemsValue); sb.Append(",");
            AppendJsonField(sb, "stagnantValuePct", inv.StagnantValuePct); sb.Append(",");
            AppendJsonField(sb, "belowReorderCount", inv.BelowReorderCount); sb.Append(",");
            AppendJsonField(sb, "isReconciliationAvailable", inv.IsReconciliationAvailable); sb.Append(",");
            AppendJsonField(sb, "inventoryValueSubledgerAsOf", inv.InventoryValueSubledgerAsOf); sb.Append(",");
            AppendJsonField(sb, "inventoryLedgerValueAsOf", inv.InventoryLedgerValueAsOf); sb.Append(",");
            AppendJsonField(sb, "inventoryReconcilingEntries", inv.InventoryReconcilingEntries); sb.Append(",");
            AppendJsonField(sb, "inventoryLedgerDifference", inv.InventoryLedgerDifference); sb.Append(",");
            AppendJsonField(sb, "isInventoryReconciled", inv.IsInventoryReconciled); sb.Append(",");
            AppendJsonField(sb, "cogsLedgerPeriod", inv.CogsLedgerPeriod); sb.Append(",");
            AppendJsonField(sb, "cogsIssuesPeriod", inv.CogsIssuesPeriod); sb.Append(",");
            AppendJsonField(sb, "cogsDifference", inv.CogsDifference); sb.Append(",");
            AppendJsonField(sb, "isCogsReconciled", inv.IsCogsReconciled); sb.Append(",");
            // Stagnant items are numbered by position in TopStagnantItems, which is already sorted
            // by value.
            sb.Append("\"topStagnantItems\":[");
            for (int i = 0; i < inv.TopStagnantItems.Count; i++)
            {
                var it = inv.TopStagnantItems[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                AppendJsonField(sb, "itemName", includeNames ? it.ItemName : "صنف " + (i + 1).ToString()); sb.Append(",");
                AppendJsonField(sb, "quantity", it.Quantity); sb.Append(",");
                AppendJsonField(sb, "value", it.Value); sb.Append(",");
                AppendJsonField(sb, "daysWithoutMovement", it.DaysWithoutMovement);
                sb.Append("}");
            }
            // This closing bracket also closes the inventory object. Every section object is
            // closed the same way before the next key starts.
            sb.Append("]},");

            var top = packet.TopPerformers;
            sb.Append("\"topPerformers\":{");
            AppendSectionFields(sb, top); sb.Append(",");
            AppendTopItemsArray(sb, "topItemsBySales", top.TopItemsBySales, includeNames, "صنف"); sb.Append(",");
            AppendTopItemsArray(sb, "topItemsByProfit", top.TopItemsByProfit, includeNames, "صنف"); sb.Append(",");
            AppendTopPartyArray(sb, "topCustomersBySales", top.TopCustomersBySales, includeNames, "عميل"); sb.Append(",");
            AppendTopPartyArray(sb, "topCustomersByDebt", top.TopCustomersByDebt, includeNames, "عميل"); sb.Append(",");
            AppendTopPartyArray(sb, "topCostCenters", top.TopCostCenters, includeNames, "مركز تكلفة");
            sb.Append("},");

            sb.Append("\"trend\":{");
            AppendSectionFields(sb, packet.Trend);
            sb.Append(",\"months\":[");
            for (int i = 0; i < packet.Trend.Months.Count; i++)
            {
                var m = packet.Trend.Months[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                AppendJsonField(sb, "label", m.Label); sb.Append(",");
                AppendJsonField(sb, "sales", m.Sales); sb.Append(",");
                AppendJsonField(sb, "grossProfit", m.GrossProfit);
                sb.Append("}");
            }
            sb.Append("]},");

            var fc = packet.Forecast;
            sb.Append("\"forecast\":{");
            AppendSectionFields(sb, fc); sb.Append(",");
            AppendJsonField(sb, "hasForecast", fc.HasForecast); sb.Append(",");
            AppendJsonField(sb, "noForecastReason", fc.NoForecastReason); sb.Append(",");
            AppendJsonField(sb, "method", fc.Method); sb.Append(",");
            AppendJsonField(sb, "monthsUsed", fc.MonthsUsed); sb.Append(",");
            AppendJsonField(sb, "minimumMonthsRequired", fc.MinimumMonthsRequired); sb.Append(",");
            AppendJsonField(sb, "slope", fc.Slope); sb.Append(",");
            AppendJsonField(sb, "intercept", fc.Intercept); sb.Append(",");
            AppendJsonField(sb, "rSquared", fc.RSquared); sb.Append(",");
            AppendJsonField(sb, "standardError", fc.StandardError); sb.Append(",");
            sb.Append("\"points\":[");
            for (int i = 0; i < fc.Points.Count; i++)
            {
                var pt = fc.Points[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                AppendJsonField(sb, "label", pt.Label); sb.Append(",");
                AppendJsonField(sb, "expected", pt.Expected); sb.Append(",");
                AppendJsonField(sb, "lowerBound", pt.LowerBound); sb.Append(",");
                AppendJsonField(sb, "upperBound", pt.UpperBound); sb.Append(",");
                AppendJsonField(sb, "seasonalFactor", pt.SeasonalFactor);
                sb.Append("}");
            }
            sb.Append("]},");

            var warn = packet.Warnings;
            sb.Append("\"warnings\":{");
            AppendSectionFields(sb, warn); sb.Append(",");
            AppendJsonField(sb, "unpostedInvoicesCount", warn.UnpostedInvoicesCount); sb.Append(",");
            AppendJsonField(sb, "trialBalanceDifference", warn.TrialBalanceDifference); sb.Append(",");
            sb.Append("\"items\":[");
            for (int i = 0; i < warn.Warnings.Count; i++)
            {
                var wi = warn.Warnings[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                AppendJsonField(sb, "code", wi.Code); sb.Append(",");
                AppendJsonField(sb, "title", wi.Title); sb.Append(",");
                AppendJsonField(sb, "message", wi.Message); sb.Append(",");
                AppendJsonField(sb, "severity", wi.Severity); sb.Append(",");
                AppendJsonField(sb, "value", wi.Value); sb.Append(",");
                // A warning's display source is preferred, and only the technical source passes
                // through the stripper.
                AppendJsonField(sb, "source", Nz(wi.DisplaySource, wi.Source));
                sb.Append("}");
            }
            sb.Append("]},");

            // Only display names of failing sections are written, never the exception messages.
            // Keys without a mapping all share one generic label, so the array can contain
            // repeated strings.
            sb.Append("\"sectionErrors\":[");
            bool firstErr = true;
            foreach (var kv in packet.SectionErrors)
            {
                if (!firstErr) sb.Append(",");
                sb.Append("\"").Append(JsonEscape(DaqiqAiDisplayName(kv.Key))).Append("\"");
                firstErr = false;
            }
            sb.Append("]");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Chooses the display text when present, otherwise the fallback with technical tokens
        /// removed.
        /// </summary>
        private static string Nz(string display, string fallback)
        {
            return string.IsNullOrWhiteSpace(display) ? StripTechnicalNamesForArabicUi(fallback) : display;
        }

        /// <summary>
        /// Placeholder numbering follows each list's own order. The first placeholder in the sales
        /// list and the first in the profit list can therefore name different items.
        /// </summary>
        private static void AppendTopItemsArray(StringBuilder sb, string name, List<DaqiqTopItem> items, bool includeNames, string anonPrefix)
        {
            sb.Append("\"").Append(name).Append("\":[");
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                AppendJsonField(sb, "name", includeNames ? it.Name : anonPrefix + " " + (i + 1).ToString()); sb.Append(",");
                AppendJsonField(sb, "quantity", it.Quantity); sb.Append(",");
                AppendJsonField(sb, "sales", it.Sales); sb.Append(",");
                AppendJsonField(sb, "cost", it.Cost); sb.Append(",");
                AppendJsonField(sb, "profit", it.Profit); sb.Append(",");
                AppendJsonField(sb, "marginPct", it.MarginPct);
                sb.Append("}");
            }
            sb.Append("]");
        }

        /// <summary>
        /// Also used for customers by sales and cost centers, which the builder creates without
        /// Over90, so only the debt list carries a meaningful Over90.
        /// </summary>
        private static void AppendTopPartyArray(StringBuilder sb, string name, List<DaqiqTopParty> items, bool includeNames, string anonPrefix)
        {
            sb.Append("\"").Append(name).Append("\":[");
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                AppendJsonField(sb, "name", includeNames ? it.Name : anonPrefix + " " + (i + 1).ToString()); sb.Append(",");
                AppendJsonField(sb, "amount", it.Amount); sb.Append(",");
                AppendJsonField(sb, "over90", it.Over90);
                sb.Append("}");
            }
            sb.Append("]");
        }

        /// <summary>
        /// Every section object opens with these three fields, with no trailing comma. Callers add
        /// the comma before their next field.
        /// </summary>
        private static void AppendSectionFields(StringBuilder sb, DaqiqInsightSectionBase sec)
        {
            AppendJsonField(sb, "isAvailable", sec.IsAvailable); sb.Append(",");
            AppendJsonField(sb, "unavailableReason", StripTechnicalNamesForArabicUi(sec.UnavailableReason)); sb.Append(",");
            AppendJsonField(sb, "source", Nz(sec.DisplaySource, sec.Source));
        }

        private static void AppendJsonField(StringBuilder sb, string name, string value)
        {
            // A null value is written as DaqiqTextKeys.Empty inside quotes, so the result is
            // always a quoted JSON string.
            sb.Append("\"").Append(JsonEscape(name)).Append("\":\"").Append(JsonEscape(value ?? DaqiqTextKeys.Empty)).Append("\"");
        }
        private static void AppendJsonField(StringBuilder sb, string name, bool value)
        {
            sb.Append("\"").Append(JsonEscape(name)).Append("\":").Append(value ? DaqiqTextKeys.True : DaqiqTextKeys.False);
        }
        private static void AppendJsonField(StringBuilder sb, string name, decimal value)
        {
            // The invariant culture guarantees a dot as the decimal separator, which JSON numbers
            // require.
            sb.Append("\"").Append(JsonEscape(name)).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
        }
        private static void AppendJsonField(StringBuilder sb, string name, long value)
        {
            sb.Append("\"").Append(JsonEscape(name)).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
        }
        private static void AppendJsonField(StringBuilder sb, string name, int value)
        {
            sb.Append("\"").Append(JsonEscape(name)).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
        }

        private static string JsonEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return DaqiqTextKeys.Empty;
            var sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Renders the packet as plain Arabic text in fixed section order. Trend months are not
        /// printed. An unavailable section shows its reason through SafeArabicMessage, and
        /// includeTechnicalSources switches on raw sources and raw error messages.
        /// </summary>
        public string ToArabicSummaryText(DaqiqInsightsPacket packet, bool includeTechnicalSources = false)
        {
            if (packet == null) return "لا توجد بيانات.";
            var sb = new StringBuilder(4096);
            var id = packet.Identity;
            string baseCur = string.IsNullOrWhiteSpace(id.BaseCurrencyCode) ? id.BaseCurrencyName : id.BaseCurrencyCode;
            sb.AppendLine("الشركة: " + (string.IsNullOrWhiteSpace(id.CompanyName) ? "غير محددة" : id.CompanyName));
            sb.AppendLine("الفترة: " + id.FiscalYearName + " — من " + id.PeriodFrom.ToString("yyyy-MM-dd") + " إلى " + id.PeriodTo.ToString("yyyy-MM-dd"));
            sb.AppendLine("العملة الرئيسية: " + baseCur + " — تاريخ التوليد: " + id.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();

            sb.AppendLine("الأداء، المبيعات والنتيجة (قائمة الدخل)");
            var perf = packet.Performance;
            if (!perf.IsAvailable) sb.AppendLine("  غير متاح: " + SafeArabicMessage(perf.UnavailableReason, includeTechnicalSources));
            else
            {
                sb.AppendLine("  المبيعات: " + Money(perf.Sales) + SalesGrowthText(perf.SalesGrowthPct, perf.HasPreviousData));
                // Purchases growth appears only when prior purchases are non-zero. The other lines
                // key on HasPreviousData instead.
                sb.AppendLine("  المشتريات: " + Money(perf.Purchases) + SalesGrowthText(perf.PurchasesGrowthPct, perf.PrevPurchases != 0m));
                sb.AppendLine("  تكلفة البضاعة المباعة: " + Money(perf.CostOfSales) + SalesGrowthText(perf.CostOfSalesGrowthPct, perf.HasPreviousData));
                sb.AppendLine("  مجمل الربح: " + Money(perf.GrossProfit) + " — هامش مجمل " + Money(perf.GrossMarginPct) + DaqiqTextKeys.Percent + SalesGrowthText(perf.GrossProfitGrowthPct, perf.HasPreviousData));
                sb.AppendLine("  المصروفات التشغيلية: " + Money(perf.OperatingExpenses) + SalesGrowthText(perf.OperatingExpensesGrowthPct, perf.HasPreviousData));
                sb.AppendLine("  صافي الربح: " + Money(perf.NetProfit) + " — هامش صافي " + Money(perf.NetMarginPct) + DaqiqTextKeys.Percent + SalesGrowthText(perf.NetProfitGrowthPct, perf.HasPreviousData));
                sb.AppendLine(SectionSourceLine(perf, includeTechnicalSources));
            }
            sb.AppendLine();

            sb.AppendLine("السيولة والمركز المالي");
            var liq = packet.Liquidity;
            if (!liq.IsAvailable) sb.AppendLine("  غير متاح: " + SafeArabicMessage(liq.UnavailableReason, includeTechnicalSources));
            else
            {
                sb.AppendLine("  النقدية آخر المدة: " + Money(liq.CashClosing) + " (افتتاحي " + Money(liq.CashOpening) + "، التغيير " + Money(liq.CashDelta) + " ج.م)");
                sb.AppendLine("  ذمم المدينين (العملاء): " + Money(liq.Receivables) + " — موزعة على " + liq.ReceivableAccountsCount.ToString() + " حساب");
                sb.AppendLine("  أعمار الذمم: 0-30 يوم " + Money(liq.ReceivablesAge0_30) + "، 31-60 يوم " + Money(liq.ReceivablesAge31_60) + "، 61-90 يوم " + Money(liq.ReceivablesAge61_90) + "، أكثر من 90 يوم " + Money(liq.ReceivablesAgeOver90) + " (" + Money(liq.ReceivablesOver90Pct) + DaqiqTextKeys.Percent);
                sb.AppendLine("  ذمم الدائنين (الموردين): " + Money(liq.Payables));
                sb.AppendLine("  رأس المال العامل: " + Money(liq.WorkingCapital) + " — نسبة التداول " + Money(liq.CurrentRatio));
                sb.AppendLine(SectionSourceLine(liq, includeTechnicalSources));
            }
            sb.AppendLine();

            sb.AppendLine("المخزون");
            var inv = packet.Inventory;
            if (!inv.IsAvailable) sb.AppendLine("  غير متاح: " + SafeArabicMessage(inv.UnavailableReason, includeTechnicalSources));
            else
            {
                sb.AppendLine("  قيمة المخزون حسب قائمة المركز المالي: " + Money(inv.InventoryValueAccounting));
                sb.AppendLine("  قيمة المخزون حسب مخزون الأصناف: " + Money(inv.InventoryValueStockReport));
                if (inv.IsReconciliationAvailable)
                {
                    sb.AppendLine("  مخزون الأصناف في المخططات — آخر المدة: " + Money(inv.InventoryValueSubledgerAsOf)
                        + "  مقابل حساب المخزون بالقائمة " + Money(inv.InventoryLedgerValueAsOf)
                        + (inv.InventoryReconcilingEntries != 0m ? "  فرق تسوية آني " + Money(inv.InventoryReconcilingEntries) : "")
                        + "  الفرق: " + Money(inv.InventoryLedgerDifference)
                        + (inv.IsInventoryReconciled ? " — موافق" : " — غير موافق"));
                    sb.AppendLine("  تكلفة البضاعة المباعة في المخططات: " + Money(inv.CogsLedgerPeriod)
                        + "  مقابل تكلفة البضاعة المباعة المعالجة في مقابل حركات البيع " + Money(inv.CogsIssuesPeriod)
                        + "  الفرق: " + Money(inv.CogsDifference)
                        + (inv.IsCogsReconciled ? " — موافق" : " — غير موافق"));
                }
                sb.AppendLine("  معدل الدوران: " + Money(inv.TurnoverRatio) + " — مدة الإقامة: " + Money(inv.DaysOfInventory) + " يوم");
                sb.AppendLine("  أصناف راكدة (بدون حركة خلال آخر " + inv.StagnantDaysThreshold.ToString() + " يوماً): " + inv.StagnantItemsCount.ToString() + " صنف بقيمة " + Money(inv.StagnantItemsValue) + " (" + Money(inv.StagnantValuePct) + "% من قيمة المخزون)");
                sb.AppendLine("  أصناف تحت حد إعادة التوريد: " + inv.BelowReorderCount.ToString() + " صنف");
                sb.AppendLine(SectionSourceLine(inv, includeTechnicalSources));
            }
            sb.AppendLine();

            sb.AppendLine("أعلى المواد والعملاء (الإحصائيات)");
            var tp = packet.TopPerformers;
            if (!tp.IsAvailable) sb.AppendLine("  غير متاح: " + SafeArabicMessage(tp.UnavailableReason, includeTechnicalSources));
            else
            {
                AppendArabicTopItems(sb, "  المواد الأعلى مبيعاً:", tp.TopItemsBySales, true);
                AppendArabicTopItems(sb, "  المواد الأعلى ربحاً:", tp.TopItemsByProfit, false);
                AppendArabicTopParty(sb, "  العملاء الأعلى مبيعاً:", tp.TopCustomersBySales);
                // Reads SectionErrors rather than the list, because an empty debt list could mean
                // either no debtors or no aging data.
                if (packet.SectionErrors.ContainsKey(DaqiqSectionKeys.TopCustomersByDebt)) sb.AppendLine("العملاء الأعلى رصيداً: غير متاح لأن كشف الذمم غير متاح.");
                else AppendArabicTopParty(sb, "  العملاء الأعلى رصيداً (عليهم):", tp.TopCustomersByDebt);
                if (packet.SectionErrors.ContainsKey(DaqiqSectionKeys.TopCostCenters)) sb.AppendLine("توزيع المبيعات حسب مراكز التكلفة: غير متاح لهذه الفترة.");
                else AppendArabicTopParty(sb, "  توزيع المبيعات حسب مراكز التكلفة:", tp.TopCostCenters);
            }
            sb.AppendLine();

            sb.AppendLine("التوقع القصير المدى");
            var fc = packet.Forecast;
            if (!fc.IsAvailable) sb.AppendLine("  غير متاح: " + SafeArabicMessage(fc.UnavailableReason, includeTechnicalSources));
            else if (!fc.HasForecast) sb.AppendLine("  " + fc.NoForecastReason);
            else
            {
                sb.AppendLine("  الطريقة: " + StripUnlessTechnical(fc.Method, includeTechnicalSources));
                sb.AppendLine("  الشهور المعتمدة: " + fc.MonthsUsed.ToString() + " — دقة التوفيق R²: " + Money(fc.RSquared) + " — خطأ النمط: " + Money(fc.StandardError));
                foreach (var pt in fc.Points)
                    sb.AppendLine("  " + pt.Label + " — متوقع: " + Money(pt.Expected) + " (نطاق " + Money(pt.LowerBound) + " — " + Money(pt.UpperBound) + "، عامل موسمي " + Money(pt.SeasonalFactor) + ")");
                // A fit explaining less than half the variance gets an extra caution line after
                // the points.
                if (fc.RSquared < 0.5m) sb.AppendLine("  ملاحظة: دقة التوفيق منخفضة، اعتمد على المخطط والهامش في قرارتك.");
            }
            sb.AppendLine();

            sb.AppendLine("عوامل الإنذار والمخاطر الداخلية");
            var wn = packet.Warnings;
            if (!wn.IsAvailable) sb.AppendLine("  غير متاح: " + SafeArabicMessage(wn.UnavailableReason, includeTechnicalSources));
            else if (wn.Warnings.Count == 0) sb.AppendLine("  لا توجد عوامل إنذار داخلية (كل المؤشرات المفحوصة ضمن الحدود الطبيعية).");
            else
            {
                int n = 1;
                foreach (var w in wn.Warnings)
                {
                    sb.AppendLine("  " + n.ToString() + ". [" + w.Severity + "] " + w.Title + " — " + StripUnlessTechnical(w.Message, includeTechnicalSources));
                    string source = includeTechnicalSources ? w.Source : (string.IsNullOrWhiteSpace(w.DisplaySource) ? StripUnlessTechnical(w.Source, false) : w.DisplaySource);
                    if (!string.IsNullOrWhiteSpace(source)) sb.AppendLine("     (المصدر: " + source + ")");
                    n++;
                }
            }

            // Listed after the warnings. Without technical sources, each message passes through
            // SafeArabicMessage, so very short leftovers become a generic note.
            if (packet.SectionErrors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("أقسام لم تُجهز بالكامل");
                foreach (var kv in packet.SectionErrors)
                    sb.AppendLine("  " + DaqiqAiDisplayName(kv.Key) + (includeTechnicalSources ? ": " + kv.Value : ": " + SafeArabicMessage(kv.Value, false)));
            }
            sb.AppendLine();
            sb.AppendLine("المصدر العام: قائمة الدخل (مبيعات/ربح/مصروفات) وقائمة المركز المالي (مخزون/موردون) وقائمة التدفقات النقدية والنقدية والنقدية السابقة وأعمار الذمم المدينة.");
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string for a null section or a blank source, and callers still append
        /// that as a line.
        /// </summary>
        private static string SectionSourceLine(DaqiqInsightSectionBase section, bool includeTechnicalSources)
        {
            if (section == null) return "";
            string source = includeTechnicalSources ? section.Source : (string.IsNullOrWhiteSpace(section.DisplaySource) ? StripUnlessTechnical(section.Source, false) : section.DisplaySource);
            if (!string.IsNullOrWhiteSpace(source)) return "  (المصدر: " + source + ")";
            return "";
        }

        /// <summary>
        /// Zero and positive values get a leading plus sign. Negatives carry their own minus from
        /// Money, so 12.5 shows as +12.50 and -3 as -3.00.
        /// </summary>
        private static string SalesGrowthText(decimal pct, bool hasPrevData)
        {
            if (!hasPrevData) return "";
            string sign = pct >= 0m ? "+" : "";
            return DaqiqTextKeys.ParenOpen + sign + Money(pct) + DaqiqTextKeys.Percent;
        }

        /// <summary>
        /// If stripping leaves fewer than 8 characters, a fixed Arabic notice replaces the text. A
        /// message that was only a technical token therefore never appears as a fragment.
        /// </summary>
        private static string SafeArabicMessage(string value, bool includeTechnicalSources)
        {
            if (includeTechnicalSources) return value ?? "";
            string s = StripUnlessTechnical(value, false);
            if (s.Length < 8) return "اقتضت ضرورة الحماية إخفاء التفاصيل الفنية.";
            return s;
        }

        private static string StripUnlessTechnical(string value, bool includeTechnicalSources)
        {
            if (includeTechnicalSources) return value ?? "";
            return StripTechnicalNamesForArabicUi(value);
        }

        /// <summary>
        /// Cleanup runs in order: listed tokens, Q-numbers, Variable-numbers and column-numbers
        /// become spaces, then underscores, empty parentheses, repeated spaces and edge punctuation
        /// are removed. "tbl_Sales column3" becomes " _Sales  ", then "  Sales  ", then "Sales".
        /// Blank input returns an empty string.
        /// </summary>
        internal static string StripTechnicalNamesForArabicUi(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string cleaned = TechnicalTokenRegex.Replace(value, " ");
            cleaned = Regex.Replace(cleaned, @"(?i)\bQ[0-9]+\b", " ");
            cleaned = Regex.Replace(cleaned, @"(?i)\bVariable\s*[0-9]+\b", " ");
            cleaned = Regex.Replace(cleaned, @"(?i)\bcolumn\s*[0-9]*\b", " ");
            cleaned = Regex.Replace(cleaned, @"_", " ");
            cleaned = Regex.Replace(cleaned, @"\(\s*\)", " ");
            cleaned = Regex.Replace(cleaned, @"\s{2,}", " ");
            return cleaned.Trim().Trim('—', '–', '-', ',', '،', ':', '|', '+', '/', ' ');
        }

        /// <summary>
        /// Maps a SectionErrors key to an Arabic label for the JSON and the text report. An unknown
        /// key gets a generic label rather than exposing the raw key.
        /// </summary>
        private static string DaqiqAiDisplayName(string name)
        {
            string key = (name ?? "").Trim().ToLowerInvariant();
            if (IsSectionKey(key, DaqiqSectionKeys.Identity)) return "بيانات الشركة والسنة المالية";
            if (IsSectionKey(key, DaqiqSectionKeys.Forecast)) return "التوقع";
            if (IsSectionKey(key, DaqiqSectionKeys.Warnings)) return "العوامل";
            if (IsSectionKey(key, DaqiqSectionKeys.BalanceSheetReport)) return BalanceSheetName;
            if (IsSectionKey(key, DaqiqSectionKeys.TrialBalance)) return "ميزان المراجعة";
            if (IsSectionKey(key, DaqiqSectionKeys.Inventory)) return "المخزون";
            if (IsSectionKey(key, DaqiqSectionKeys.Liquidity)) return "السيولة والمركز المالي";
            if (IsSectionKey(key, DaqiqSectionKeys.Performance)) return "الأداء";
            if (IsSectionKey(key, DaqiqSectionKeys.TopPerformers)) return "الأعلى أداءً";
            if (IsSectionKey(key, DaqiqSectionKeys.TopCostCenters)) return "أعلى مراكز التكلفة";
            if (IsSectionKey(key, DaqiqSectionKeys.TopCustomersByDebt)) return "أعلى العملاء رصيداً";
            if (IsSectionKey(key, DaqiqSectionKeys.InventoryReconciliation)) return "تسوية المخزون";
            if (IsSectionKey(key, DaqiqSectionKeys.Trend)) return "اتجاه المبيعات";
            if (IsSectionKey(key, DaqiqSectionKeys.UnpostedInvoices)) return "العمليات غير المرحلة";
            return "قسم آخر";
        }

        private static bool IsSectionKey(string key, string sectionKey)
        {
            return string.Equals(key, sectionKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// bySales chooses between showing sales alone or profit with its margin.
        /// </summary>
        private static void AppendArabicTopItems(StringBuilder sb, string title, List<DaqiqTopItem> items, bool bySales)
        {
            sb.AppendLine(title);
            if (items == null || items.Count == 0) { sb.AppendLine("    لا توجد بيانات في الفترة."); return; }
            int i = 1;
            foreach (var it in items)
            {
                sb.AppendLine("    " + i.ToString() + ". " + it.Name + " — " + (bySales ? "مبيعات " + Money(it.Sales) : "ربح " + Money(it.Profit) + " (هامش " + Money(it.MarginPct) + DaqiqTextKeys.Percent));
                i++;
            }
        }

        private static void AppendArabicTopParty(StringBuilder sb, string title, List<DaqiqTopParty> items)
        {
            sb.AppendLine(title);
            if (items == null || items.Count == 0) { sb.AppendLine("    لا توجد بيانات في الفترة."); return; }
            int i = 1;
            foreach (var it in items)
            {
                sb.AppendLine("    " + i.ToString() + ". " + it.Name + " — " + Money(it.Amount));
                i++;
            }
        }

        /// <summary>
        /// Throws when the table is null or the column is missing, so callers cannot mistake
        /// missing data for a zero total. Null cells are skipped, and an empty table sums to 0.
        /// </summary>
        private static decimal RequireDataTableSum(DataTable dt, string column)
        {
            if (dt == null) throw new InvalidOperationException(DaqiqTextKeys.SourceOrColumn + column + ": جدول المصدر غير متاح.");
            if (!dt.Columns.Contains(column)) throw new InvalidOperationException(DaqiqTextKeys.SourceMissingColumn + column + " غير موجود.");
            decimal sum = 0m;
            foreach (DataRow r in dt.Rows) if (r[column] != DBNull.Value) sum += Convert.ToDecimal(r[column]);
            return sum;
        }

        /// <summary>
        /// An explicit value column must exist, while a null one falls back to SignedCurrent, then
        /// Current. The key column is ReportLineKey, then LineKey. The first row whose key matches
        /// ignoring case is used, and a null value throws.
        /// </summary>
        private static decimal RequireIncomeValue(DataTable incomeData, string lineKey, string valueColumn, string displayName)
        {
            if (incomeData == null) throw new InvalidOperationException(DaqiqTextKeys.SourceOrColumn + displayName + ": جدول قائمة الدخل غير متاح.");
            string valueCol = !string.IsNullOrWhiteSpace(valueColumn)
                ? (incomeData.Columns.Contains(valueColumn) ? valueColumn : null)
                : (incomeData.Columns.Contains(ReportColumns.SignedCurrent) ? ReportColumns.SignedCurrent : (incomeData.Columns.Contains(ReportColumns.Current) ? ReportColumns.Current : null));
            string keyCol = incomeData.Columns.Contains("ReportLineKey") ? "ReportLineKey" : (incomeData.Columns.Contains("LineKey") ? "LineKey" : null);
            if (valueCol == null || keyCol == null) throw new InvalidOperationException(DaqiqTextKeys.SourceOrColumn + displayName + DaqiqTextKeys.IncomeLineKeyMismatch + valueColumn + " غير موجود.");
            // An empty table returns 0 only when the table's extended property explicitly says the
            // fiscal year was not resolved. An empty table with the flag absent or true throws.
            if (incomeData.Rows.Count == 0)
            {
                // Existing service returns no rows when the fiscal year cannot be resolved.
                // Do not fabricate a zero financial value in that case.
                if (incomeData.ExtendedProperties.ContainsKey(DaqiqTextKeys.IncomeFyResolved) && !Convert.ToBoolean(incomeData.ExtendedProperties[DaqiqTextKeys.IncomeFyResolved], CultureInfo.InvariantCulture)) return 0m;
                throw new InvalidOperationException(displayName + DaqiqTextKeys.IncomeEmpty);
            }

            DataRow row = incomeData.AsEnumerable()
                .FirstOrDefault(r => string.Equals(Convert.ToString(r[keyCol], CultureInfo.InvariantCulture) ?? "", lineKey, StringComparison.OrdinalIgnoreCase));
            if (row == null) throw new InvalidOperationException(DaqiqTextKeys.IncomeRowMissing + lineKey + DaqiqTextKeys.IncomeRowMissingInSection + displayName + DaqiqTextKeys.JsonSuffix);
            if (row[valueCol] == DBNull.Value) throw new InvalidOperationException(DaqiqTextKeys.SourceValueNull + lineKey + DaqiqTextKeys.IncomeSectionLineIs + displayName + ".");
            return Round(Convert.ToDecimal(row[valueCol], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Finds the first row with the given HeadType whose English caption equals headText
        /// ignoring case. allowNullAsZero decides whether a null cell gives 0 or throws, and no
        /// match always throws.
        /// </summary>
        private static decimal RequireBalanceValue(DataTable bsData, int headType, string headText, string valueCol, bool allowNullAsZero)
        {
            if (bsData == null) throw new InvalidOperationException("تعذر قراءة قيمة المركز المالي لأن جدول قائمة المركز المالي غير متاح.");
            if (!bsData.Columns.Contains("HeadType") || !bsData.Columns.Contains("HeadTextEN") || !bsData.Columns.Contains(valueCol))
                throw new InvalidOperationException("تعذر قراءة قيمة المركز المالي لأن عمود " + valueCol + " غير موجود.");
            foreach (DataRow r in bsData.Rows)
            {
                if (r["HeadType"] != DBNull.Value && Convert.ToInt32(r["HeadType"], CultureInfo.InvariantCulture) == headType)
                {
                    if (!string.Equals(Convert.ToString(r["HeadTextEN"], CultureInfo.InvariantCulture) ?? "", headText, StringComparison.OrdinalIgnoreCase)) continue;
                    if (r[valueCol] == DBNull.Value)
                    {
                        if (allowNullAsZero) return 0m;
                        throw new InvalidOperationException("قيمة نوع العنصر " + headType.ToString() + " / " + headText + " في المركز المالي فارغة.");
                    }
                    return Round(Convert.ToDecimal(r[valueCol], CultureInfo.InvariantCulture));
                }
            }
            throw new InvalidOperationException("لم يوجد نوع العنصر " + headType.ToString() + " / " + headText + " في قائمة المركز المالي.");
        }

        /// <summary>
        /// The divisor is the absolute previous value, so the sign shows direction even from a
        /// negative base. Previous -200 and current 100 give (100 + 200) / 200 · 100 = 150.
        /// </summary>
        private static decimal Growth(decimal current, decimal previous)
        {
            if (previous == 0m) return 0m;
            return Round(((current - previous) / Math.Abs(previous)) * 100m);
        }

        /// <summary>
        /// Multiplies after dividing and rounds to two decimals. A zero denominator gives 0 rather
        /// than an exception.
        /// </summary>
        private static decimal SafePercent(decimal a, decimal b)
        {
            if (b == 0m) return 0m;
            return Round(a / b * 100m);
        }

        /// <summary>
        /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        private static decimal Round(decimal v)
        {
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        private static decimal Round4(decimal v)
        {
            return Math.Round(v, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Two decimals with a comma thousands separator under the invariant culture: 1234.5
        /// becomes "1,234.50".
        /// </summary>
        private static string Money(decimal v)
        {
            return v.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null and DBNull give 0. Other values go through Convert.ToInt32, which throws on text
        /// that is not numeric.
        /// </summary>
        private static int ToInt(object o)
        {
            if (o == null || o == DBNull.Value) return 0;
            return Convert.ToInt32(o);
        }

        private static decimal ToDecimal(object o)
        {
            if (o == null || o == DBNull.Value) return 0m;
            return Convert.ToDecimal(o);
        }

        /// <summary>
        /// A missing column gives 0 here, unlike RequireDataTableSum, which throws for a missing
        /// column.
        /// </summary>
        private static int ToInt(DataRow r, string col)
        {
            if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value) return 0;
            return Convert.ToInt32(r[col]);
        }

        private static decimal ToDecimal(DataRow r, string col)
        {
            if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value) return 0m;
            return Convert.ToDecimal(r[col]);
        }

        /// <summary>
        /// A missing column or a null value gives an empty string. Other values are trimmed.
        /// </summary>
        private static string Col(DataRow r, string col)
        {
            if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value) return "";
            return (Convert.ToString(r[col]) ?? "").Trim();
        }

        /// <summary>
        /// Blank field names are ignored. A null source is stored as DaqiqTextKeys.Empty, and a
        /// repeated key keeps the last source.
        /// </summary>
        private static void SetMetricSource(DaqiqInsightsPacket packet, string field, string source)
        {
            if (packet == null || string.IsNullOrWhiteSpace(field)) return;
            packet.MetricSources[field] = source ?? DaqiqTextKeys.Empty;
        }

        /// <summary>
        /// Keeps at most the first 220 characters of the exception message, so section errors and
        /// logs stay bounded.
        /// </summary>
        private static string SafeMessage(Exception ex)
        {
            if (ex == null) return DaqiqTextKeys.SectionUnknown;
            string m = ex.Message ?? DaqiqTextKeys.Empty;
            if (m.Length > 220) return m.Substring(0, 220);
            return m;
        }

        /// <summary>
        /// Logs once per build when any section error exists, joining each key and message on its
        /// own line and listing the affected keys separately.
        /// </summary>
        private static void LogPacketSectionErrorsIfAny(DaqiqInsightsPacket packet)
        {
            if (packet == null || packet.SectionErrors == null || packet.SectionErrors.Count == 0) return;
            string allErrors = string.Join(DaqiqTextKeys.Newline, packet.SectionErrors.Select(x => x.Key + DaqiqTextKeys.Colon + x.Value));
            DaqiqErrorHandling.LogError(DaqiqTextKeys.ErrorPacketPrefix + allErrors, DaqiqErrorCategory.Reporting, DaqiqTextKeys.AiErrorSource, null, DaqiqTextKeys.ErrorOperationBuild, DaqiqTextKeys.ErrorAffectedSections + string.Join(DaqiqTextKeys.Comma, packet.SectionErrors.Keys) + DaqiqTextKeys.ErrorAffectedSuffix);
        }
    }
}
