/*
 * Assembles one period snapshot of income-statement totals, cash-flow section totals,
 * working-capital balances and ledger coverage counts, then turns that snapshot into ordered KPI
 * rows and a KPI DataTable. BuildPeriodSnapshot drives the loading. It fetches cumulative income
 * statements and subtracts the earlier one, then applies the gift-selling-price and inter-project
 * adjustments. It then reads the cash-flow statement and runs direct SQL for working capital and
 * coverage, recording source issues on the snapshot as it goes. BuildKpiRows works from the
 * snapshot alone, with no query of its own. A missing statement line, or a working-capital or
 * coverage query returning other than one row, raises DashboardKpiSourceException instead of
 * turning into zero.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace RalveDor.Classes
{
    /// <summary>
    /// Builds a single canonical financial snapshot, then converts that same
    /// snapshot into the dashboard KPI table.
    /// </summary>
    public sealed class DashboardFinancialConsistencyService
    {
        /// <summary>
        /// Source labels passed to GetStatementAmount and the classification-issue reader, so
        /// exception messages and issue records name the statement a value came from.
        /// </summary>
        private const string IncomeStatementName = "قائمة الدخل";
        private const string CashFlowStatementName = "قائمة التدفقات النقدية";

        /// <summary>
        /// Group names shown in the GroupName column of the KPI table.
        /// </summary>
        public const string GroupProfitability = "الربحية";
        public const string GroupWorkingCapital = "رأس المال العامل";
        public const string GroupCashFlow = "التدفق النقدي";
        public const string GroupLiquidity = "السيولة";

        /// <summary>
        /// Each of these strings becomes the Key of one KPI row, so callers can find a row in
        /// BuildKpiRows output by key while Name carries the short English label.
        /// </summary>
        public const string KpiGrossMargin = "هامش مجمل الربح";
        public const string KpiNetMargin = "هامش صافي الربح";
        public const string KpiRevenue = "إيرادات النشاط الجاري";
        public const string KpiNetProfit = "صافي الربح بعد الضريبة";
        public const string KpiDso = "أيام التحصيل";
        public const string KpiDpo = "أيام السداد";
        public const string KpiDio = "أيام المخزون";
        public const string KpiCcc = "دورة تحويل النقد";
        public const string KpiCfo = "التدفق النقدي التشغيلي";
        public const string KpiCfoMargin = "هامش التدفق التشغيلي";
        public const string KpiProfitToCash = "تحويل الربح إلى نقد";
        public const string KpiCfi = "التدفق النقدي الاستثماري";
        public const string KpiCff = "التدفق النقدي التمويلي";
        public const string KpiFcf = "التدفق النقدي الحر";
        public const string KpiCashStart = "رصيد النقد أول الفترة";
        public const string KpiCashEnd = "رصيد النقد آخر الفترة";
        public const string KpiCashDelta = "صافي التغير في النقدية";

        /// <summary>
        /// Display text for every row built by Unavailable, whose Value is null.
        /// </summary>
        private const string NotAvailableText = "غير متاح";

        /// <summary>
        /// One DatabaseAccess instance serves every query of this service and is handed to both
        /// statement services created for each snapshot.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
        private readonly int _closingRegHeadType;
        /// <summary>
        /// Invariant culture for the numbers and dates formatted into messages or parsed from query
        /// results, so output does not vary with the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The default head type is used unless the caller supplies another, and it stays fixed for
        /// the life of the instance.
        /// </summary>
        public DashboardFinancialConsistencyService(int closingRegHeadType = 7)
        {
            _closingRegHeadType = closingRegHeadType;
        }

        /// <summary>
        /// Finds the fiscal year whose date range contains toDate and builds the snapshot from that
        /// year's start through toDate, so the result is year-to-date. fromDate only takes part in
        /// the ordering check. Throws ArgumentException when toDate precedes fromDate or when no
        /// fiscal year covers toDate.
        /// </summary>
        public DashboardFinancialSnapshot BuildSnapshot(DateTime fromDate, DateTime toDate, int costCenterId = 0)
        {
            if (toDate.Date < fromDate.Date)
                throw new ArgumentException("الدراسة المالية");

            DateTime fiscalYearStart;
            // GetCoveringFiscalYearId has no fallback year, unlike GetFiscalYearId, so an
            // uncovered date stops here with an exception instead of resolving to another year.
            int fiscalYearId = GetCoveringFiscalYearId(toDate.Date, out fiscalYearStart);
            return BuildPeriodSnapshot(fiscalYearId, fiscalYearStart, toDate.Date, costCenterId);
        }

        /// <summary>
        /// يبني لقطة مالية موحدة لفترة [من, إلى] داخل سنة مالية محددة.
        /// </summary>
        public DashboardFinancialSnapshot BuildPeriodSnapshot(int fiscalYearId, DateTime fromDate, DateTime toDate, int costCenterId = 0)
        {
            // Validation runs in this order: a positive fiscal year id, then a range that is not
            // reversed, then a range inside the fiscal year. The end bound is checked only when
            // the year has a stored end date.
            if (fiscalYearId <= 0)
                throw new ArgumentException("الدراسة المالية");
            if (toDate.Date < fromDate.Date)
                throw new ArgumentException("الدراسة المالية");

            DateTime fromDateOnly = fromDate.Date;
            DateTime toDateOnly = toDate.Date;

            IncomeStatementComparisonService statementService = new IncomeStatementComparisonService(_db, _closingRegHeadType);
            // The start and end come from the statement service itself. The start also decides
            // below whether the period counts as year-to-date.
            DateTime fiscalYearStart = statementService.GetFiscalYearStartDate(fiscalYearId).Date;
            DateTime? fyEnd = statementService.GetFiscalYearEndDate(fiscalYearId);
            // A fromDate one day before the year start, or a toDate one day past a known year end,
            // raises ArgumentException. Its message carries both range ends and the year bounds in
            // yyyy-MM-dd form.
            if (fromDateOnly < fiscalYearStart || (fyEnd.HasValue && toDateOnly > fyEnd.Value.Date))
                throw new ArgumentException("الدراسة المالية" + fromDateOnly.ToString("yyyy-MM-dd", Inv) + " إلى " + toDateOnly.ToString("yyyy-MM-dd", Inv) + " خارج السنة المالية رقم " + fiscalYearStart.ToString("yyyy-MM-dd", Inv) + (fyEnd.HasValue ? Localization2.UiStrings.PayTypeSeparator() + fyEnd.Value.ToString("yyyy-MM-dd", Inv) : string.Empty) + " | Out of fiscal year ");

            // Period = [fromDate, toDate] inclusive: cumulative statement at toDate minus
            // cumulative statement at fromDate - 1 day.
            bool yearToDateFromFiscalStart = fromDateOnly == fiscalYearStart;

            // DaysInPeriod counts both ends, so a range from the first to the thirtieth day of a
            // month gives 29 + 1 = 30 days. This count later scales the working-capital day
            // ratios.
            DashboardFinancialSnapshot s = new DashboardFinancialSnapshot
            {
                FiscalYearId = fiscalYearId,
                FiscalYearStart = fiscalYearStart,
                FromDate = fromDateOnly,
                ToDate = toDateOnly,
                DaysInPeriod = (toDateOnly - fromDateOnly).Days + 1,
                IsYearToDate = yearToDateFromFiscalStart
            };

            // The as-of statement is cumulative up to toDate. With signedScale 1, each
            // income-statement line is added into the snapshot totals.
            DataTable whole = LoadIncomeStatementAsOf(statementService, fiscalYearId, toDateOnly, costCenterId);
            AddStatementTableInto(s, whole, 1m);
            // Classification notices attached to the income-statement table are recorded under the
            // income-statement label. The same check runs later for the cash-flow table.
            AddCashFlowVoucherClassificationIssues(s, whole, IncomeStatementName);

            // When the period starts at the fiscal year start, the cumulative figure at toDate
            // already is the period figure, so no earlier statement is loaded. Otherwise the
            // statement as of the day before fromDate is subtracted: cumulative revenue of 900 at
            // toDate and 600 the day before fromDate leaves 300 for the period.
            if (!yearToDateFromFiscalStart)
            {
                // The day before fromDate still lies inside the same fiscal year here, because
                // fromDate passed the range check and is later than the year start.
                DataTable beforeFrom = LoadIncomeStatementAsOf(statementService, fiscalYearId, fromDateOnly.AddDays(-1), costCenterId);
                AddStatementTableInto(s, beforeFrom, -1m);
            }

            // Gift totals are loaded directly for [fromDate, toDate] rather than as two cumulative
            // figures. Their revenue and expense parts are then taken out of Revenue and
            // OtherExpense after the period subtraction.
            GiftSellingPriceTotals giftTotals = LoadGiftSellingPriceTotals(_db, fiscalYearId, fromDateOnly, toDateOnly, costCenterId);
            s.Revenue -= giftTotals.ActivityRevenuePart;
            s.OtherExpense -= giftTotals.TransferAndOtherExpensesPart;

            // This value is assigned, not accumulated, and BuildKpiRows subtracts it from gross
            // profit together with CostOfSales. It is zero when the schema has no projects table.
            s.ProjectDirectCost = LoadInterProjectCredits(fiscalYearId, fromDateOnly, toDateOnly, costCenterId);

            // The cash-flow statement is requested for the exact period, using the indirect method
            // and the official layout. Its section net lines and its opening and closing cash are
            // read by line key, each rounded to two decimals.
            var cashFlowSvc = new CashFlowStatementService(_db, _closingRegHeadType);
            DataTable cashFlow = cashFlowSvc.GetCashFlowStatement(fiscalYearId, fromDateOnly, toDateOnly,
                CashFlowStatementService.CashFlowMethod.Indirect, costCenterId, false, CashFlowStatementService.CashFlowLayoutMode.Official);
            s.CFO = GetStatementAmount(cashFlow, CashFlowStatementService.CashFlowLineKeys.NetOperating, CashFlowStatementName);
            s.CFI = GetStatementAmount(cashFlow, CashFlowStatementService.CashFlowLineKeys.NetInvesting, CashFlowStatementName);
            s.CFF = GetStatementAmount(cashFlow, CashFlowStatementService.CashFlowLineKeys.NetFinancing, CashFlowStatementName);
            s.CashStart = GetStatementAmount(cashFlow, CashFlowStatementService.CashFlowLineKeys.CashBeginning, CashFlowStatementName);
            s.CashEnd = GetStatementAmount(cashFlow, CashFlowStatementService.CashFlowLineKeys.CashEnding, CashFlowStatementName);
            // Free cash flow is operating plus investing cash, so CFO 500 and CFI -200 give 300.
            // CashDelta is the change between the statement's opening and closing cash lines, not
            // the sum of the three sections.
            s.FreeCashFlow = s.CFO + s.CFI;
            s.CashDelta = s.CashEnd - s.CashStart;
            // The ledger closing cash is optional metadata on the cash-flow table. When present
            // and not null, it is rounded to two decimals and later compared with CashEnd in the
            // closing cash KPI text. When absent, no comparison is made.
            if (cashFlow != null && cashFlow.ExtendedProperties.ContainsKey(CashFlowStatementService.CashFlowExtendedProperties.LedgerCashClosing))
            {
                object ledgerClose = cashFlow.ExtendedProperties[CashFlowStatementService.CashFlowExtendedProperties.LedgerCashClosing];
                if (ledgerClose != null && ledgerClose != DBNull.Value)
                    s.LedgerCashClosing = Math.Round(Convert.ToDecimal(ledgerClose, Inv), 2, MidpointRounding.AwayFromZero);
            }

            // Runs on the cash-flow table so that its classification notices are recorded with the
            // cash-flow label.
            AddCashFlowVoucherClassificationIssues(s, cashFlow, CashFlowStatementName);

            // Working capital and coverage come from direct SQL over the ledger tables and are the
            // last data loaded. AddCoverageIssues must run after Revenue is final, because one of
            // its checks compares Revenue with the sale document count.
            s.WorkingCapital = LoadWorkingCapital(fiscalYearId, fromDateOnly, toDateOnly, costCenterId);
            s.Coverage = LoadCoverage(fiscalYearId, fromDateOnly, toDateOnly);
            AddCoverageIssues(s);

            return s;
        }

        /// <summary>
        /// يبني بنود قائمة الدخل في اللقطة المالية حتى تاريخ محدد.
        /// </summary>
        public DashboardFinancialSnapshot BuildIncomeSnapshot(int fiscalYearId, DateTime asOfDate, int costCenterId = 0)
        {
            // A non-positive id is resolved from asOfDate through GetFiscalYearId. Unlike
            // BuildSnapshot's lookup, that method falls back to the latest or the first fiscal
            // year when no year covers the date.
            if (fiscalYearId <= 0)
                fiscalYearId = GetFiscalYearId(asOfDate.Date);

            // Only the cumulative statement as of asOfDate is loaded and nothing is subtracted.
            // Cash-flow, working-capital and coverage fields are left as a new snapshot starts.
            DataTable statement = LoadIncomeStatementAsOf(new IncomeStatementComparisonService(_db, _closingRegHeadType), fiscalYearId, asOfDate.Date, costCenterId);
            // FromDate and ToDate both hold asOfDate; FiscalYearStart and DaysInPeriod are not set
            // here.
            DashboardFinancialSnapshot s = new DashboardFinancialSnapshot
            {
                FiscalYearId = fiscalYearId,
                FromDate = asOfDate.Date,
                ToDate = asOfDate.Date
            };
            AddStatementTableInto(s, statement, 1m);

            // The as-of overload of LoadGiftSellingPriceTotals applies no lower date bound, so the
            // gift amounts cover the fiscal year up to asOfDate, matching the cumulative
            // statement.
            GiftSellingPriceTotals giftTotals = LoadGiftSellingPriceTotals(_db, fiscalYearId, asOfDate.Date, costCenterId);
            s.Revenue = s.Revenue - giftTotals.ActivityRevenuePart;
            s.OtherExpense = s.OtherExpense - giftTotals.TransferAndOtherExpensesPart;
            return s;
        }

        /// <summary>
        /// جدول مؤشرات الربحية والسيولة ورأس المال العامل والتدفقات النقدية.
        /// KPI grid for profitability, liquidity, working-capital turnover, and cash-flow metrics.
        /// </summary>
        public DataTable BuildKpiTable(DateTime fromDate, DateTime toDate, int costCenterId = 0, bool useCreditOnly = true)
        {
            // Each call rebuilds the snapshot from the database and then converts it, so the date
            // handling of BuildSnapshot applies.
            DashboardFinancialSnapshot snapshot = BuildSnapshot(fromDate, toDate, costCenterId);
            return BuildKpiDataTable(snapshot);
        }

        /// <summary>
        /// Shapes the BuildKpiRows output into a DataTable with fixed columns. Value holds the
        /// rounded number, or DBNull for unavailable rows, while DisplayValue keeps the formatted
        /// text.
        /// </summary>
        internal static DataTable BuildKpiDataTable(DashboardFinancialSnapshot snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException("snapshot");

            DataTable table = new DataTable("DashboardKpis");
            table.Columns.Add("GroupName", typeof(string));
            table.Columns.Add("KpiName", typeof(string));
            table.Columns.Add("Value", typeof(decimal));
            table.Columns.Add("DisplayValue", typeof(string));
            table.Columns.Add("Benchmark", typeof(string));
            table.Columns.Add("Status", typeof(string));
            table.Columns.Add("Interpretation", typeof(string));
            table.Columns.Add("SortOrder", typeof(int));

            foreach (DashboardKpiRow row in BuildKpiRows(snapshot))
            {
                DataRow dataRow = table.NewRow();
                dataRow["GroupName"] = row.Group;
                dataRow["KpiName"] = row.Name;
                // Rounds to two decimals, away from zero, so 12.345 is stored as 12.35. The object
                // cast lets the conditional mix a decimal with DBNull.
                dataRow["Value"] = row.Value.HasValue ? (object)Math.Round(row.Value.Value, 2, MidpointRounding.AwayFromZero) : DBNull.Value;
                dataRow["DisplayValue"] = row.Display;
                dataRow["Benchmark"] = row.Benchmark;
                dataRow["Status"] = row.StatusText;
                dataRow["Interpretation"] = row.Interpretation;
                dataRow["SortOrder"] = row.SortOrder;
                table.Rows.Add(dataRow);
            }

            // Sorting the default view and copying it with ToTable returns a new table ordered by
            // SortOrder. The populated table itself is not returned.
            table.DefaultView.Sort = "SortOrder ASC";
            return table.DefaultView.ToTable();
        }

        /// <summary>
        /// Turns a snapshot into KPI rows. Sort numbers group the output: 10–13 profitability,
        /// 20–23 working capital, 30–35 liquidity and 40–42 cash balances, and the list is ordered
        /// by these numbers before returning. Every KPI key produces a row. Where a ratio cannot be
        /// computed, an Unavailable row with a reason takes its place.
        /// </summary>
        public static List<DashboardKpiRow> BuildKpiRows(DashboardFinancialSnapshot s)
        {
            if (s == null) throw new ArgumentNullException("snapshot");

            List<DashboardKpiRow> rows = new List<DashboardKpiRow>();
            // Gross profit also subtracts ProjectDirectCost. Revenue 1,000, cost of sales 600 and
            // project cost 100 give 300, a 30% gross margin, rated Good against the 20% threshold.
            decimal grossProfit = s.Revenue - s.CostOfSales - s.ProjectDirectCost;

            // Margins are computed only for positive revenue, which avoids division by zero and
            // sign-flipped percentages. Zero or negative revenue yields Unavailable rows that
            // share one reason.
            if (s.Revenue > 0)
            {
                decimal grossMargin = grossProfit / s.Revenue * 100m;
                decimal netMargin = s.NetProfitAfterTax / s.Revenue * 100m;
                rows.Add(Row("الربحية", KpiGrossMargin, "Gross Margin", grossMargin, Percent(grossMargin),
                    "≥20%", Status(grossMargin, 20m, 10m),
                    "(مجمل الربح " + Plain(grossProfit) + " ÷ الإيرادات " + Plain(s.Revenue) + " - التكلفة المباشرة " + Plain(s.CostOfSales) + (s.ProjectDirectCost != 0m ? " - تكاليف التشكيل المحاسبية " + Plain(s.ProjectDirectCost) : string.Empty) + ")", 10));

                rows.Add(Row("الربحية", KpiNetMargin, "Net Margin", netMargin, Percent(netMargin),
                    "≥10%", Status(netMargin, 10m, 5m), "(صافي الربح بعد الضريبة " + Plain(s.NetProfitAfterTax) + " ÷ الإيرادات " + Plain(s.Revenue) + ")", 11));
            }
            else
            {
                string marginReason = MarginUnavailableReason(s);
                rows.Add(Unavailable("الربحية", KpiGrossMargin, "Gross Margin", "≥20%", marginReason, 10));
                rows.Add(Unavailable("الربحية", KpiNetMargin, "Net Margin", "≥10%", marginReason, 11));
            }
            rows.Add(Row("الربحية", KpiRevenue, "Activity Revenue", s.Revenue, Plain(s.Revenue), "قائمة رأس المال العامل", DashboardKpiStatus.Info,
                "الإيرادات الناتجة عن النشاط الجاري من الحسابات القطاعية المستخدمة في قائمة الدخل", 12));
            // Net profit after tax is rated by its sign alone, through NetStatus.
            rows.Add(Row("الربحية", KpiNetProfit, "Net Profit After Tax", s.NetProfitAfterTax, Plain(s.NetProfitAfterTax), ">0", NetStatus(s.NetProfitAfterTax),
                "الرقم المؤكد في قائمة الدخل بعد الضريبة", 13));

            AddWorkingCapitalKpis(rows, s);

            rows.Add(Row("السيولة", KpiCfo, "Cash Flow from Operations", s.CFO, Plain(s.CFO), ">0", NetStatus(s.CFO),
                "صافي النقدية من الأنشطة التشغيلية في قائمة التدفق النقدي", 30));

            // The operating cash margin follows the same positive-revenue rule as the profit
            // margins. CFO 150 on revenue 1,000 is 15%, Good against the 10% threshold.
            if (s.Revenue > 0)
            {
                decimal cfoMargin = s.CFO / s.Revenue * 100m;
                rows.Add(Row("السيولة", KpiCfoMargin, "Operating Cash Margin", cfoMargin, Percent(cfoMargin),
                    "≥10%", Status(cfoMargin, 10m, 5m), "(التدفق النقدي التشغيلي " + Plain(s.CFO) + " ÷ الإيرادات " + Plain(s.Revenue) + ")", 31));
            }
            else
            {
                rows.Add(Unavailable("السيولة", KpiCfoMargin, "Operating Cash Margin", "≥10%", MarginUnavailableReason(s), 31));
            }

            // Cash conversion divides CFO by net profit only when the profit is positive. CFO 80
            // on profit 100 gives 0.80x, Average between the 0.7 and 1.0 thresholds. Zero or
            // negative profit gives an Unavailable row whose reason tells the two cases apart.
            if (s.NetProfitAfterTax > 0)
            {
                decimal cashQuality = s.CFO / s.NetProfitAfterTax;
                rows.Add(Row("السيولة", KpiProfitToCash, "Cash Conversion", cashQuality, Ratio(cashQuality),
                    "≥1.00", Status(cashQuality, 1.0m, 0.7m), "(التدفق التشغيلي " + Plain(s.CFO) + " ÷ صافي الربح " + Plain(s.NetProfitAfterTax) + ")", 32));
            }
            else
            {
                rows.Add(Unavailable("السيولة", KpiProfitToCash, "Cash Conversion", "≥1.00",
                    s.NetProfitAfterTax == 0 ? "صافي الربح صفر" : "صافي الربح غير موجب (" + Plain(s.NetProfitAfterTax) + ")", 32));
            }

            // The CFI and CFF rows carry Info status, so their StatusText depends only on whether
            // the value is zero.
            rows.Add(Row("السيولة", KpiCfi, "Net Cash from Investing", s.CFI, Plain(s.CFI), "<0", DashboardKpiStatus.Info,
                "صافي النقدية من القسم الاستثماري؛ إشارته تختلف حسب شراء أو بيع الأصول", 33));
            rows.Add(Row("السيولة", KpiCff, "Net Cash from Financing", s.CFF, Plain(s.CFF), "حسب الهيكل التمويلي", DashboardKpiStatus.Info,
                "صافي النقدية من القسم التمويلي", 34));
            rows.Add(Row("السيولة", KpiFcf, "Free Cash Flow", s.FreeCashFlow, Plain(s.FreeCashFlow), ">0", NetStatus(s.FreeCashFlow),
                "(صافي النقدية من التشغيل " + Plain(s.CFO) + " + صافي النقدية من الاستثمار " + Plain(s.CFI) + ")", 35));

            // Opening cash is informational, while closing cash and the net change are rated by
            // their sign.
            rows.Add(Row(GroupCashFlow, KpiCashStart, "Opening Cash", s.CashStart, Plain(s.CashStart), Localization2.UiStrings.EmptyValueText(), DashboardKpiStatus.Info,
                "صافي النقدية من الأنصبة الرئيسية، قائمة التدفقات النقدية", 40));
            string closingInterpretation = "بند «صافي الخزينة آخر الفترة» في قائمة التدفقات النقدية.";
            // The comparison is made only when the cash-flow table carried a ledger closing value.
            if (s.LedgerCashClosing.HasValue)
            {
                decimal Cash14Closing = s.CashEnd - s.LedgerCashClosing.Value;
                // A difference of up to 0.01 either way counts as agreement. Statement closing
                // cash of 10,000 against a ledger balance of 9,950 gives a difference of 50, and
                // the warning text shows both figures.
                closingInterpretation += Math.Abs(Cash14Closing) <= 0.01m
                    ? " رصيد الصندوق والبنك (level 4) متفق."
                    : " تحذير: رصيد الصندوق والبنك (level 4) = " + Plain(s.LedgerCashClosing.Value) + "، فرق قدره " + Plain(Cash14Closing) + " — راجع سندات/قيود إعادة تصنيف الصناديق والبنوك.";
            }
            rows.Add(Row(GroupCashFlow, KpiCashEnd, "Closing Cash", s.CashEnd, Plain(s.CashEnd), ">0", NetStatus(s.CashEnd), closingInterpretation, 41));
            rows.Add(Row("التدفق النقدي", KpiCashDelta, "Net Change in Cash", s.CashDelta, Plain(s.CashDelta), ">0", NetStatus(s.CashDelta),
                "صافي النقدية من الصندوق والبنك آخر الفترة " + Plain(s.CashEnd) + " - صافي النقدية من الصندوق والبنك أول الفترة " + Plain(s.CashStart) + ".", 42));

            // OrderBy is stable, so rows sharing a sort number would keep their insertion order;
            // each row here has its own number.
            return rows.OrderBy(r => r.SortOrder).ToList();
        }

        /// <summary>
        /// Adds four rows with sort numbers 20 to 23. When the snapshot has no working-capital
        /// data, all four are Unavailable with the same reason. Otherwise DSO, DPO and DIO go
        /// through CalculateDays, and the cycle is derived only when all three are known.
        /// </summary>
        private static void AddWorkingCapitalKpis(List<DashboardKpiRow> rows, DashboardFinancialSnapshot s)
        {
            DashboardWorkingCapital wc = s.WorkingCapital;
            if (wc == null)
            {
                rows.Add(Unavailable("رأس المال العامل", KpiDso, "DSO", "<45 يوم",
                    "بيانات رأس المال العامل غير متاحة لهذه اللقطة", 20));
                rows.Add(Unavailable("رأس المال العامل", KpiDpo, "DPO", "مرجعي",
                    "بيانات رأس المال العامل غير متاحة لهذه اللقطة", 21));
                rows.Add(Unavailable("رأس المال العامل", KpiDio, "DIO", "<60 يوم",
                    "بيانات رأس المال العامل غير متاحة لهذه اللقطة", 22));
                rows.Add(Unavailable("رأس المال العامل", KpiCcc, "CCC", "<30 يوم",
                    "بيانات رأس المال العامل غير متاحة لهذه اللقطة", 23));
                return;
            }

            // Clamping to at least one day keeps the day ratios from being scaled by zero or by a
            // negative count.
            int days = Math.Max(1, s.DaysInPeriod);
            string daysText = days.ToString("0", Inv) + " يوم";

            string receivablesName = "مدينون بقوائمنا (" + wc.ReceivablesFamily + ")";
            string payablesName = "دائنون (" + wc.PayablesFamily + ")";
            string inventoryName = "مخزون (" + wc.InventoryFamily + ")";

            string dsoMissingReason;
            // DSO relates average receivables to credit sales, DPO relates average payables to
            // credit purchases, and DIO relates average inventory to the snapshot's cost of sales,
            // each over the period's day count.
            decimal? dso = CalculateDays(wc.AverageReceivables, wc.CreditSales, days, receivablesName, "المبيعات الآجلة", out dsoMissingReason);

            string dpoMissingReason;
            decimal? dpo = CalculateDays(wc.AveragePayables, wc.CreditPurchases, days, payablesName, "شراء بضاعة", out dpoMissingReason);

            string dioMissingReason;
            decimal? dio = CalculateDays(wc.AverageInventory, s.CostOfSales, days, inventoryName, "البضاعة (مخزون قائمة الدخل) — مفردات فقط", out dioMissingReason);

            // The interpretation texts present each average as opening plus closing divided by
            // two, and they spell out the figures used. They are built before it is known whether
            // the value is available, and they are attached either way.
            string dsoInterpretation = "متوسط " + receivablesName + Localization2.UiStrings.FieldSeparator() + Plain(wc.AverageReceivables) + " = (الافتتاح " + Plain(wc.ReceivablesOpening) + " + الإقفال " + Plain(wc.ReceivablesClosing) + ") ÷ 2 ÷ المبيعات الآجلة " + Plain(wc.CreditSales) + " × " + daysText + ".";
            string dpoInterpretation = "متوسط " + payablesName + Localization2.UiStrings.FieldSeparator() + Plain(wc.AveragePayables) + " = (الافتتاح " + Plain(wc.PayablesOpening) + " + الإقفال " + Plain(wc.PayablesClosing) + ") ÷ 2 ÷ شراء بضاعة " + Plain(wc.CreditPurchases) + " × " + daysText + ".";
            string dioInterpretation = "متوسط " + inventoryName + Localization2.UiStrings.FieldSeparator() + Plain(wc.AverageInventory) + " = (الافتتاح " + Plain(wc.InventoryOpening) + " + الإقفال " + Plain(wc.InventoryClosing) + ") ÷ 2 ÷ البضاعة " + Plain(s.CostOfSales) + " × " + daysText + ".";

            // Only DSO and DIO get a rating: DSO is Good up to 45 days and Average up to 90, and
            // DIO is Good up to 60 and Average up to 120. DPO carries Info. A missing value also
            // gets Info, which WorkingCapitalRow replaces with an Unavailable row.
            rows.Add(WorkingCapitalRow(KpiDso, "DSO", dso, "<45 يوم", dso.HasValue ? DaysStatus(dso.Value, 45m, 90m) : DashboardKpiStatus.Info, dsoInterpretation, dsoMissingReason, 20));
            rows.Add(WorkingCapitalRow(KpiDpo, "DPO", dpo, "مرجعي", DashboardKpiStatus.Info, dpoInterpretation, dpoMissingReason, 21));
            rows.Add(WorkingCapitalRow(KpiDio, "DIO", dio, "<60 يوم", dio.HasValue ? DaysStatus(dio.Value, 60m, 120m) : DashboardKpiStatus.Info, dioInterpretation, dioMissingReason, 22));

            // DSO 40 plus DIO 50 minus DPO 35 gives a 55-day cycle, rated Average between the
            // 30-day and 90-day thresholds. A zero DSO from the both-zero case of CalculateDays
            // still counts as available here.
            if (dso.HasValue && dpo.HasValue && dio.HasValue)
            {
                decimal cash14Cycle = dso.Value + dio.Value - dpo.Value;
                rows.Add(Row("رأس المال العامل", KpiCcc, "Cash Conversion Cycle", cash14Cycle, Days(cash14Cycle), "<30 يوم", DaysStatus(cash14Cycle, 30m, 90m),
                    "CCC = DSO " + Days(dso.Value) + " + DIO " + Days(dio.Value) + " - DPO " + Days(dpo.Value) + ".", 23));
            }
            else
            {
                // The reason lists each missing measure, in the order DSO, DIO, DPO.
                List<string> missing = new List<string>();
                if (!dso.HasValue) missing.Add("DSO");
                if (!dio.HasValue) missing.Add("DIO");
                if (!dpo.HasValue) missing.Add("DPO");
                rows.Add(Unavailable("رأس المال العامل", KpiCcc, "Cash Conversion Cycle", "<30 يوم",
                    "لا يمكن حساب CCC لعدم توفر أو سلامة: " + string.Join("، ", missing) + ".", 23));
            }
        }

        /// <summary>
        /// Returns the day ratio, or null with a reason. A negative average balance gives null. A
        /// positive flow gives balance ÷ flow × days, so 30,000 on 120,000 over 90 days gives 22.5.
        /// A zero flow with a zero balance gives 0 but still sets a reason. A negative flow, or a
        /// zero flow with a positive balance, gives null.
        /// </summary>
        private static decimal? CalculateDays(decimal averageBalance, decimal denominator, int days, string balanceLabel, string flowLabel, out string missingReason)
        {
            // This check comes first, so a negative balance is reported even when the flow is
            // positive.
            if (averageBalance < 0)
            {
                missingReason = "رصيد " + balanceLabel + " سالب (" + Plain(averageBalance) + "): قيم افتتاح/إقفال سالبة تشير لتصنيف أو عود حركة غير صحيح.";
                return null;
            }
            if (denominator > 0)
            {
                missingReason = null;
                return averageBalance / denominator * days;
            }
            // This zero result carries a reason that is not null, which WorkingCapitalRow places
            // in front of the interpretation text.
            if (denominator == 0 && averageBalance == 0)
            {
                missingReason = flowLabel + " و" + balanceLabel + " كلاهما صفر.";
                return 0m;
            }
            // Reached only when the flow is negative, or when it is zero while the balance is
            // positive; the message differs between the two cases.
            missingReason = denominator < 0
                ? flowLabel + " سالب (" + Plain(denominator) + "): لا تقسيم."
                : flowLabel + " صفر مع " + balanceLabel + " (" + Plain(averageBalance) + ")؛ لا يمكن اشتقاق الأيام.";
            return null;
        }

        /// <summary>
        /// A null value becomes an Unavailable row whose text joins the reason and the
        /// interpretation. A present value is shown in days with one decimal, prefixed by the
        /// reason only when CalculateDays gave one.
        /// </summary>
        private static DashboardKpiRow WorkingCapitalRow(string key, string name, decimal? value, string benchmark, DashboardKpiStatus status, string interpretation, string missingReason, int sort)
        {
            if (!value.HasValue)
                return Unavailable(GroupWorkingCapital, key, name, benchmark, missingReason + " — " + interpretation, sort);

            string text = string.IsNullOrWhiteSpace(missingReason) ? interpretation : missingReason + " — " + interpretation;
            return Row(GroupWorkingCapital, key, name, value.Value, Days(value.Value), benchmark, status, text, sort);
        }

        /// <summary>
        /// Builds an available row. StatusText is derived from the status and the value, and a null
        /// benchmark or interpretation becomes an empty string.
        /// </summary>
        private static DashboardKpiRow Row(string grp, string key, string name, decimal value, string display, string benchmark, DashboardKpiStatus status, string interpretation, int sort)
        {
            return new DashboardKpiRow
            {
                Group = grp,
                Key = key,
                Name = name,
                Value = value,
                Display = display,
                Benchmark = benchmark ?? string.Empty,
                Status = status,
                StatusText = StatusText(status, value),
                Interpretation = interpretation ?? string.Empty,
                SortOrder = sort
            };
        }

        /// <summary>
        /// Builds a row with a null Value, NotComputed status and the not-available display text.
        /// Its interpretation starts with a fixed Arabic label placed before the reason.
        /// </summary>
        private static DashboardKpiRow Unavailable(string grp, string key, string name, string benchmark, string interpretation, int sort)
        {
            return new DashboardKpiRow
            {
                Group = grp,
                Key = key,
                Name = name,
                Value = null,
                Display = NotAvailableText,
                Benchmark = benchmark ?? string.Empty,
                Status = DashboardKpiStatus.NotComputed,
                StatusText = StatusText(DashboardKpiStatus.NotComputed, null),
                Interpretation = "غير محسوب: " + (interpretation ?? string.Empty),
                SortOrder = sort
            };
        }

        /// <summary>نص التفسير عندما تعذر حساب الهوامش لأن الإيرادات غير موجبة.</summary>
        private static string MarginUnavailableReason(DashboardFinancialSnapshot s)
        {
            // Callers reach this only with revenue of zero or below, so a value that is not zero
            // here is negative and is shown rounded in the message.
            if (s.Revenue != 0m)
                return "الإيرادات غير موجبة (" + Plain(s.Revenue) + ")";
            return "الإيرادات صفر";
        }

        /// <summary>
        /// Maps a status to its Arabic label. Info, and any status without its own case, reads as
        /// zero when the value is exactly 0 and as informational otherwise. A zero net figure that
        /// NetStatus rated Info therefore shows as zero.
        /// </summary>
        public static string StatusText(DashboardKpiStatus status, decimal? value)
        {
            switch (status)
            {
                case DashboardKpiStatus.Good:
                    return "جيدة";
                case DashboardKpiStatus.Average:
                    return "مقبولة";
                case DashboardKpiStatus.Weak:
                    return "ضعيفة";
                case DashboardKpiStatus.NotComputed:
                    return "غير محسوب";
                default:
                    return (value.HasValue && value.Value == 0m) ? "صفر" : "معلومة";
            }
        }

        /// <summary>
        /// Higher-is-better rating with inclusive thresholds: with good 20 and average 10, a value
        /// of 20 is Good, 15 is Average and 9.99 is Weak.
        /// </summary>
        private static DashboardKpiStatus Status(decimal value, decimal good, decimal average)
        {
            if (value >= good) return DashboardKpiStatus.Good;
            if (value >= average) return DashboardKpiStatus.Average;
            return DashboardKpiStatus.Weak;
        }

        /// <summary>
        /// Lower-is-better rating with inclusive thresholds: with good 45 and weak 90, 45 days is
        /// Good, 60 is Average and 91 is Weak.
        /// </summary>
        private static DashboardKpiStatus DaysStatus(decimal value, decimal good, decimal weak)
        {
            if (value <= good) return DashboardKpiStatus.Good;
            if (value <= weak) return DashboardKpiStatus.Average;
            return DashboardKpiStatus.Weak;
        }

        /// <summary>
        /// Rating by sign only: positive is Good, negative is Weak and exactly zero is Info.
        /// </summary>
        private static DashboardKpiStatus NetStatus(decimal value)
        {
            if (value > 0m) return DashboardKpiStatus.Good;
            if (value < 0m) return DashboardKpiStatus.Weak;
            return DashboardKpiStatus.Info;
        }

        /// <summary>
        /// Whole-number text with invariant thousands separators, rounding halves away from zero,
        /// so 1234.5 becomes 1,235 and -0.5 becomes -1.
        /// </summary>
        private static string Plain(decimal value)
        {
            return Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("N0", Inv);
        }

        /// <summary>
        /// Two decimals plus a percent sign, so 12.345 becomes 12.35%. Ratio uses the same rounding
        /// with an x suffix.
        /// </summary>
        private static string Percent(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv) + "%";
        }

        private static string Ratio(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv) + "x";
        }

        /// <summary>
        /// One decimal for day counts, so 22.45 becomes 22.5.
        /// </summary>
        private static string Days(decimal value)
        {
            return Math.Round(value, 1, MidpointRounding.AwayFromZero).ToString("0.0", Inv);
        }
        /// <summary>
        /// Requests the comparison statement with only an as-of date, the cost centre and two fixed
        /// flags. The snapshot code treats the result as cumulative within the fiscal year, which
        /// is why the period figure is found by subtraction.
        /// </summary>
        private DataTable LoadIncomeStatementAsOf(IncomeStatementComparisonService service, int fiscalYearId, DateTime asOfDate, int costCenterId)
        {
            return service.GetIncomeStatementComparison(
                fiscalYearId,
                null,
                asOfDate.Date,
                null,
                costCenterId,
                false,
                true);
        }

        /// <summary>
        /// Adds each of seven income-statement lines, multiplied by signedScale, into the snapshot:
        /// 1 adds a cumulative table and -1 subtracts one. A line missing from the table throws
        /// through GetStatementAmount, so the snapshot holding the partial totals is not returned.
        /// </summary>
        private static void AddStatementTableInto(DashboardFinancialSnapshot s, DataTable table, decimal signedScale)
        {
            s.Revenue += signedScale * GetStatementAmount(table, IncomeStatementMap.Keys.Revenue, IncomeStatementName);
            s.CostOfSales += signedScale * GetStatementAmount(table, IncomeStatementMap.Keys.CostOfSales, IncomeStatementName);
            s.OperatingExpense += signedScale * GetStatementAmount(table, IncomeStatementMap.Keys.OperatingExpense, IncomeStatementName);
            s.OtherExpense += signedScale * GetStatementAmount(table, IncomeStatementMap.Keys.OtherExpense, IncomeStatementName);
            s.IncomeTax += signedScale * GetStatementAmount(table, IncomeStatementMap.Keys.IncomeTax, IncomeStatementName);
            s.NetProfitBeforeTax += signedScale * GetStatementAmount(table, IncomeStatementMap.Keys.NetProfitBeforeTax, IncomeStatementName);
            s.NetProfitAfterTax += signedScale * GetStatementAmount(table, IncomeStatementMap.Keys.NetProfitAfterTax, IncomeStatementName);
        }

        /// <summary>
        /// Reads the opening and closing balances of receivables, payables and inventory, plus
        /// period credit sales and purchases, in one aggregate query over trecords joined to
        /// ledgervouchers. Receivables and inventory are measured as debit minus credit and
        /// payables as credit minus debit, so each normally shows a positive balance.
        /// </summary>
        private DashboardWorkingCapital LoadWorkingCapital(int fiscalYearId, DateTime fromDate, DateTime toDate, int costCenterId)
        {
            string receivablesCond = UasChartMap.SqlPrefixCondition("T.coltAccount", UasChartMap.Position.Customers);
            string payablesCond = UasChartMap.SqlPrefixCondition("T.coltAccount", UasChartMap.Position.Suppliers);
            // Inventory covers the inventory family together with the letters-of-credit family,
            // which the InventoryFamily label also lists.
            string inventoryCond = "(" + UasChartMap.SqlPrefixCondition("T.coltAccount", UasChartMap.Position.Inventory) + " OR " + UasChartMap.SqlPrefixCondition("T.coltAccount", UasChartMap.CashFlow.LettersOfCredit) + ")";
            // The opening-entry condition splits the rows. Opening balances sum only rows that
            // meet it and credit flows only rows that do not, while closing balances sum every
            // matching row in range.
            string openingPeriodCond = AccountBalanceAnchorSql.LedgerOpeningCondition("T");
            string lForOpening = "(" + openingPeriodCond + ")";
            string lForPeriod = "(NOT " + openingPeriodCond + ")";
            // Credit flows count only ledger lines whose voucher has one of the listed document
            // kinds, on the receivables or the payables accounts respectively.
            string creditSalesKinds = "H.DocKind IN (" + 8.ToString(Inv) + "," + 9.ToString(Inv) + ")";
            string creditPurchaseKinds = "H.DocKind IN (" + 10.ToString(Inv) + "," + 11.ToString(Inv) + ")";

            // @dateTo is the day after toDate, so the query's strict less-than still includes
            // every entry on toDate. @dateFrom feeds the lower-bound clause from
            // AccountBalanceAnchorSql.
            List<MySqlParameter> p = new List<MySqlParameter>
            {
                new MySqlParameter("@FYear", MySqlDbType.Int32){ Value = fiscalYearId },
                new MySqlParameter("@dateFrom", MySqlDbType.DateTime){ Value = fromDate.Date },
                new MySqlParameter("@dateTo", MySqlDbType.DateTime){ Value = toDate.Date.AddDays(1) }
            };

            // Without a positive cost centre id no filter is added, and the balances span all cost
            // centres.
            string billsFilter = string.Empty;
            if (costCenterId > 0)
            {
                billsFilter = Environment.NewLine + " AND T.coltCostCenter = @CostCenter";
                p.Add(new MySqlParameter("@CostCenter", MySqlDbType.Int32) { Value = costCenterId });
            }

            // Each column is wrapped in COALESCE, so an empty match returns zeros rather than
            // nulls. The WHERE clause keeps only rows on the three account groups, then adds the
            // optional cost-centre filter, the lower-bound clause, the posted-entries clause and
            // the upper date bound.
            string sql = "SELECT " +
                "COALESCE(SUM(CASE WHEN " + receivablesCond + " AND " + lForOpening + " THEN T.coltDebit - T.coltCredit ELSE 0 END),0) AS receivables_opening," +
                "COALESCE(SUM(CASE WHEN " + receivablesCond + " THEN T.coltDebit - T.coltCredit ELSE 0 END),0) AS receivables_closing," +
                "COALESCE(SUM(CASE WHEN " + payablesCond + " AND " + lForOpening + " THEN T.coltCredit - T.coltDebit ELSE 0 END),0) AS payables_opening," +
                "COALESCE(SUM(CASE WHEN " + payablesCond + " THEN T.coltCredit - T.coltDebit ELSE 0 END),0) AS payables_closing," +
                "COALESCE(SUM(CASE WHEN " + inventoryCond + " AND " + lForOpening + " THEN T.coltDebit - T.coltCredit ELSE 0 END),0) AS inventory_opening," +
                "COALESCE(SUM(CASE WHEN " + inventoryCond + " THEN T.coltDebit - T.coltCredit ELSE 0 END),0) AS inventory_closing," +
                "COALESCE(SUM(CASE WHEN " + receivablesCond + " AND " + lForPeriod + " AND " + creditSalesKinds + " THEN T.coltDebit - T.coltCredit ELSE 0 END),0) AS creditsales," +
                "COALESCE(SUM(CASE WHEN " + payablesCond + " AND " + lForPeriod + " AND " + creditPurchaseKinds + " THEN T.coltCredit - T.coltDebit ELSE 0 END),0) AS creditpurchases" +
                " FROM trecords T LEFT JOIN ledgervouchers H ON H.CAdvice = T.CAdvice WHERE (" +
                receivablesCond + " OR " + payablesCond + " OR " + inventoryCond + ")" + billsFilter +
                AccountBalanceAnchorSql.LowerBoundClause("T", AccountBalanceAnchorSql.ParamDateFrom) + PostedEntriesSqlFilter.Clause("T") + " AND T.coltDate < @dateTo";

            // An aggregate without GROUP BY yields exactly one row, so any other shape is raised
            // as a working-capital source exception.
            DataTable t = _db.GetData(sql, p.ToArray());
            if (t == null || t.Rows.Count != 1)
                throw new DashboardKpiSourceException("رأس المال العامل", null);

            // Money values are rounded to two decimals. The family labels are the chart prefixes
            // joined with a separator, for use in the interpretation texts.
            DataRow r = t.Rows[0];
            return new DashboardWorkingCapital
            {
                ReceivablesOpening = MoneyValue(r["receivables_opening"]),
                ReceivablesClosing = MoneyValue(r["receivables_closing"]),
                PayablesOpening = MoneyValue(r["payables_opening"]),
                PayablesClosing = MoneyValue(r["payables_closing"]),
                InventoryOpening = MoneyValue(r["inventory_opening"]),
                InventoryClosing = MoneyValue(r["inventory_closing"]),
                CreditSales = MoneyValue(r["creditsales"]),
                CreditPurchases = MoneyValue(r["creditpurchases"]),
                ReceivablesFamily = UasChartMap.Position.Customers.Join(" ❖ "),
                PayablesFamily = UasChartMap.Position.Suppliers.Join(" ❖ "),
                InventoryFamily = UasChartMap.Position.Inventory.Join(" ❖ ") + Environment.NewLine + UasChartMap.CashFlow.LettersOfCredit.Join(" ❖ ")
            };
        }

        /// <summary>
        /// Sums the period's net debit on the listed cost families, which becomes
        /// ProjectDirectCost. It returns 0 without querying when the projects table is absent, and
        /// 0 when the sum comes back null.
        /// </summary>
        private decimal LoadInterProjectCredits(int fiscalYearId, DateTime fromDate, DateTime toDate, int costCenterId)
        {
            if (!MelroliaSchemaProbeCache.TableExists(_db, "projects"))
                return 0m;
            // These are the six families whose net debit is summed. Finance costs are excluded
            // separately below, even where their accounts match these prefixes.
            ChartFamily[] packageFamilies = new[] {
                UasStatementMap.IncomeStatement.Salaries,
                UasStatementMap.IncomeStatement.GoodsSupplies,
                UasStatementMap.IncomeStatement.ServiceSupplies,
                UasStatementMap.IncomeStatement.Contracts,
                UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts,
                UasStatementMap.IncomeStatement.Depreciation
            };
            string packageFamiliesCond = "(" + string.Join(" OR ", packageFamilies.Select(f => UasChartMap.SqlPrefixCondition("T.coltAccount", f))) + ")";

            string financeCond = UasChartMap.SqlPrefixCondition("T.coltAccount", UasStatementMapB3.IncomeStatement.FinanceCosts);

            List<MySqlParameter> p = new List<MySqlParameter>
            {
                new MySqlParameter("@FYear", MySqlDbType.Int32){ Value = fiscalYearId },
                new MySqlParameter("@dateFrom", MySqlDbType.DateTime){ Value = fromDate.Date },
                new MySqlParameter("@dateTo", MySqlDbType.DateTime){ Value = toDate.Date.AddDays(1) },
                new MySqlParameter("@ClosingRegHeadType", MySqlDbType.Int32){ Value = _closingRegHeadType }
            };
            string filter = string.Empty;
            if (costCenterId > 0)
            {
                filter = Environment.NewLine + " AND T.coltCostCenter = @CostCenter";
                p.Add(new MySqlParameter("@CostCenter", MySqlDbType.Int32) { Value = costCenterId });
            }

            string lCond = AccountBalanceAnchorSql.LedgerOpeningCondition("T");
            // Sums debit minus credit from fromDate to the end of toDate for the listed cost families,
            // excluding finance costs, opening entries and vouchers of the closing head type.
            // @dateTo is the day after toDate, so all of toDate is included.
            string sql = "SELECT COALESCE(SUM(T.coltDebit - T.coltCredit),0) FROM trecords T LEFT JOIN ledgervouchers H ON H.CAdvice = T.CAdvice WHERE H.COrgFinYear=@FYear AND H.RegHeadType <> @ClosingRegHeadType AND NOT (" + lCond
                + ") AND " + packageFamiliesCond + " AND NOT " + financeCond + filter + PostedEntriesSqlFilter.Clause("T") + " AND T.coltDate >= @dateFrom AND T.coltDate < @dateTo";
            // The conditions on the voucher header also drop ledger rows that have no matching
            // header, because a missing header makes the fiscal-year comparison null. The sum is
            // rounded to two decimals.
            object result = _db.ExecuteScalar(sql, p.ToArray());
            if (result != null && result != DBNull.Value)
                return Math.Round(Convert.ToDecimal(result, Inv), 2, MidpointRounding.AwayFromZero);
            return 0m;
        }

        /// <summary>
        /// Counts distinct voucher headers within the fiscal year dated in [fromDate, toDate]. It
        /// counts all of them, those that meet the posted condition, and those whose document kind
        /// is in the sale scope. No cost-centre filter applies.
        /// </summary>
        private DashboardLedgerCoverage LoadCoverage(int fiscalYearId, DateTime fromDate, DateTime toDate)
        {
            string sql = "SELECT COUNT(DISTINCT H.CAdvice) AS all_heads," +
                "COUNT(DISTINCT CASE WHEN " + PostedEntriesSqlFilter.Condition("H") + " THEN H.CAdvice ELSE NULL END) AS posted_heads," +
                "COUNT(DISTINCT CASE WHEN " + MelroliaInvoiceKinds.In("H.DocKind", MelroliaInvoiceKinds.SaleScopeKinds) + " THEN H.CAdvice ELSE NULL END) AS sale_docs" +
                " FROM ledgervouchers H WHERE H.COrgFinYear=@FYear AND H.TDate >= @dateFrom AND H.TDate < @dateTo";

            DataTable t = _db.GetData(sql, new MySqlParameter[] {
                new MySqlParameter("@FYear", MySqlDbType.Int32){ Value = fiscalYearId },
                new MySqlParameter("@dateFrom", MySqlDbType.DateTime){ Value = fromDate.Date },
                new MySqlParameter("@dateTo", MySqlDbType.DateTime){ Value = toDate.Date.AddDays(1) }
            });
            // One aggregate row is expected, and any other result raises a coverage source
            // exception.
            if (t == null || t.Rows.Count != 1)
                throw new DashboardKpiSourceException("تغطية ودقة الدفتر المحاسبي", null);

            DataRow r = t.Rows[0];
            return new DashboardLedgerCoverage
            {
                AllHeads = IntValue(r["all_heads"]),
                PostedHeads = IntValue(r["posted_heads"]),
                SaleDocuments = IntValue(r["sale_docs"])
            };
        }

        /// <summary>
        /// Adds up to three issues to the snapshot, and does nothing when Coverage is null.
        /// </summary>
        private static void AddCoverageIssues(DashboardFinancialSnapshot s)
        {
            DashboardLedgerCoverage c = s.Coverage;
            if (c == null) return;

            // Unposted headers only raise a warning; the message states that the posted ledger
            // balances are the ones relied on.
            if (c.UnpostedHeads > 0)
                s.SourceIssues.Add(new DashboardSourceIssue
                {
                    Source = "تغطية ودقة الدفتر المحاسبي",
                    Severity = "تحذير",
                    Code = "unposted_heads",
                    Message = c.UnpostedHeads.ToString("0", Inv) + " قيد غير مرحل (مقابل " + c.PostedHeads.ToString("0", Inv) + " قيد مرحل) في تفاصيل الفترة؛ الأرصدة المالية المرحلة في الأستاذ هي المعتمدة."
                });

            // Uses Revenue after the gift adjustment, so sale documents that are present alongside
            // zero final revenue produce a warning that profitability cannot be computed.
            if (s.Revenue == 0m && c.SaleDocuments > 0)
            {
                s.SourceIssues.Add(new DashboardSourceIssue
                {
                    Source = "تغطية ودقة الدفتر المحاسبي",
                    Severity = "تحذير",
                    Code = "sale_heads_zero_revenue_section",
                    Message = "يوجد " + c.SaleDocuments.ToString("0", Inv) + " مستند بيع في تفاصيل الفترة لكن قائمة الدخل تظهر إيرادات صفر؛ لا يمكن حساب الربحية."
                });
            }

            // A period with no headers at all is recorded with error severity rather than as a
            // warning.
            if (c.AllHeads == 0)
            {
                s.SourceIssues.Add(new DashboardSourceIssue
                {
                    Source = "تغطية ودقة الدفتر المحاسبي",
                    Severity = "خطأ",
                    Code = "no_ledger_headers_in_fiscal_year",
                    Message = "لا توجد قيود في السنة المالية المختارة."
                });
            }
        }

        /// <summary>
        /// يبلّغ عن أجزاء غير مصنّفة أو مختلطة مسجلة في خصائص جدول القائمة: كل جزء يُبلَّغ بأصله.
        /// </summary>
        private static void AddCashFlowVoucherClassificationIssues(DashboardFinancialSnapshot s, DataTable cashFlow, string source)
        {
            // Reads classification notices from the table's extended properties: a type, a list of
            // ids and a comma-separated list of parts. Only the two working-capital notice types
            // produce issues; any other type, or no type, returns without change.
            if (cashFlow == null) return;
            string noticeType = GetStatementText(cashFlow, RalveDor.AppReports.Accounts.CashFlowStatementService.CashFlowClassificationNoticeKeys.TypeKey);
            bool isNoticed = string.Equals(noticeType, RalveDor.AppReports.Accounts.CashFlowStatementService.CashFlowClassificationNoticeKeys.TypeUnclassifiedWorkingCapital, StringComparison.OrdinalIgnoreCase);
            bool isAmbiguous = string.Equals(noticeType, RalveDor.AppReports.Accounts.CashFlowStatementService.CashFlowClassificationNoticeKeys.TypeWorkingCapitalHeadsMixed, StringComparison.OrdinalIgnoreCase);
            if (!isNoticed && !isAmbiguous) return;
            // Ids are split on the notice separator or a pipe, with empty entries dropped, while
            // parts are split on commas and keep their empty entries. The two lists are paired by
            // position, so with ids "A|B" and parts "x", B gets an empty code.
            string[] ids = GetStatementText(cashFlow, RalveDor.AppReports.Accounts.CashFlowStatementService.CashFlowClassificationNoticeKeys.IdsKey).Split(new string[]{ RalveDor.AppReports.Accounts.CashFlowStatementService.CashFlowClassificationNoticeKeys.Separator, "|" }, StringSplitOptions.RemoveEmptyEntries);
            string[] parts = GetStatementText(cashFlow, RalveDor.AppReports.Accounts.CashFlowStatementService.CashFlowClassificationNoticeKeys.PartsKey).Split(new char[]{ ',' });
            for (int i = 0; i < ids.Length; i++)
            {
                string payment = i < parts.Length ? parts[i].Trim() : string.Empty;
                // Parts ending with either of these two suffixes are skipped, so only the
                // remaining ids become issues.
                if (payment.EndsWith("مشروع", StringComparison.OrdinalIgnoreCase)
                    || payment.EndsWith("حساب الحركة", StringComparison.OrdinalIgnoreCase)) continue;
                // Severity carries the notice type, Code the trimmed part and Message the trimmed
                // id.
                s.SourceIssues.Add(new DashboardSourceIssue
                {
                    Source = source,
                    Severity = isNoticed ? RalveDor.AppReports.Accounts.CashFlowStatementService.CashFlowClassificationNoticeKeys.TypeUnclassifiedWorkingCapital : RalveDor.AppReports.Accounts.CashFlowStatementService.CashFlowClassificationNoticeKeys.TypeWorkingCapitalHeadsMixed,
                    Code = payment,
                    Message = ids[i].Trim()
                });
            }
        }

        /// <summary>
        /// Returns an empty string for a missing key or a null value, so callers can split the
        /// result without null checks.
        /// </summary>
        private static string GetStatementText(DataTable table, string key)
        {
            if (!table.ExtendedProperties.ContainsKey(key)) return string.Empty;
            object v = table.ExtendedProperties[key];
            return (v == null || v == DBNull.Value) ? string.Empty : Convert.ToString(v, Inv) ?? string.Empty;
        }

        /// <summary>
        /// A null is raised as a source exception instead of becoming zero, and the value is
        /// rounded to two decimals.
        /// </summary>
        private static decimal MoneyValue(object value)
        {
            if (value == null || value == DBNull.Value)
                throw new DashboardKpiSourceException("رصيد رأس المال العامل المطلوب", null);
            return Math.Round(Convert.ToDecimal(value, Inv), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Counts follow the same rule: a null raises a source exception.
        /// </summary>
        private static int IntValue(object value)
        {
            if (value == null || value == DBNull.Value)
                throw new DashboardKpiSourceException("تغطية الدفتر المطلوبة", null);
            return Convert.ToInt32(value, Inv);
        }

        /// <summary>
        /// Discards the start date, for callers that need only the id.
        /// </summary>
        private int GetFiscalYearId(DateTime date)
        {
            DateTime unused;
            return GetFiscalYearId(date, out unused);
        }

        /// <summary>
        /// Resolves a fiscal year id with fallbacks: first a year whose inclusive range contains
        /// the date, then the year with the latest end date, then the first row. The start defaults
        /// to the first of January of the date's year and is replaced only when the chosen year has
        /// a start date.
        /// </summary>
        private int GetFiscalYearId(DateTime date, out DateTime fiscalYearStart)
        {
            fiscalYearStart = new DateTime(date.Year, 1, 1);
            FiscalYear fyService = new FiscalYear();
            DataTable fiscalYears = fyService.GetAll();
            if (fiscalYears == null || fiscalYears.Rows.Count == 0)
                throw new Exception("لا توجد سنة مالية محددة");

            // Rows missing either bound are skipped. The first row whose range contains the date
            // wins, so overlapping years resolve by table order.
            foreach (DataRow fy in fiscalYears.Rows)
            {
                if (fy[FiscalYear.tbl_FiscalYear_Col_mFrom] == DBNull.Value || fy[FiscalYear.tbl_FiscalYear_Col_mTo] == DBNull.Value)
                    continue;
                DateTime from = Convert.ToDateTime(fy[FiscalYear.tbl_FiscalYear_Col_mFrom]).Date;
                DateTime to = Convert.ToDateTime(fy[FiscalYear.tbl_FiscalYear_Col_mTo]).Date;
                if (date.Date >= from && date.Date <= to)
                {
                    fiscalYearStart = from;
                    return Convert.ToInt32(fy[FiscalYear.tbl_FiscalYear_Col_AutoNum]);
                }
            }

            // إذا لم تغطِ أي سنة التاريخ المختار فننتقل لأحدث سنة حسب تاريخ نهايتها.
            DataRow latestFy = fiscalYears.AsEnumerable()
                .Where(r => r[FiscalYear.tbl_FiscalYear_Col_mTo] != DBNull.Value)
                .OrderByDescending(r => Convert.ToDateTime(r[FiscalYear.tbl_FiscalYear_Col_mTo]))
                .FirstOrDefault();
            // The fallback year may lack a start date, in which case fiscalYearStart keeps its
            // default.
            if (latestFy != null)
            {
                if (latestFy[FiscalYear.tbl_FiscalYear_Col_mFrom] != DBNull.Value)
                    fiscalYearStart = Convert.ToDateTime(latestFy[FiscalYear.tbl_FiscalYear_Col_mFrom]).Date;
                return Convert.ToInt32(latestFy[FiscalYear.tbl_FiscalYear_Col_AutoNum]);
            }

            // Reached only when no row has an end date; the first row's id is returned with the
            // default start.
            return Convert.ToInt32(fiscalYears.Rows[0][FiscalYear.tbl_FiscalYear_Col_AutoNum]);
        }

        /// <summary>
        /// Strict lookup for BuildSnapshot that returns the first year whose inclusive range
        /// contains the date. It throws ArgumentException when no table is returned, the table is
        /// empty, or no year covers the date.
        /// </summary>
        private int GetCoveringFiscalYearId(DateTime date, out DateTime fyStart)
        {
            FiscalYear service = new FiscalYear();
            DataTable dt = service.GetAll();
            if (dt == null || dt.Rows.Count == 0)
                throw new ArgumentException("تعذر العثور على سنة مالية");

            foreach (DataRow row in dt.Rows)
            {
                if (row[FiscalYear.tbl_FiscalYear_Col_mFrom] == DBNull.Value || row[FiscalYear.tbl_FiscalYear_Col_mTo] == DBNull.Value)
                    continue;
                DateTime from = Convert.ToDateTime(row[FiscalYear.tbl_FiscalYear_Col_mFrom], Inv).Date;
                DateTime to = Convert.ToDateTime(row[FiscalYear.tbl_FiscalYear_Col_mTo], Inv).Date;
                if (date.Date >= from && date.Date <= to)
                {
                    fyStart = from;
                    return Convert.ToInt32(row[FiscalYear.tbl_FiscalYear_Col_AutoNum], Inv);
                }
            }

            throw new ArgumentException("لا توجد سنة مالية تغطي التاريخ " + date.ToString("yyyy-MM-dd", Inv) + ".");
        }

        /// <summary>
        /// As-of form with no lower date bound, so the amounts cover the fiscal year up to the end
        /// of asOfDate.
        /// </summary>
        public static GiftSellingPriceTotals LoadGiftSellingPriceTotals(DatabaseAccess db, int fiscalYearId, DateTime asOfDate, int costCenterId = 0)
        {
            return LoadGiftSellingPriceTotalsInternal(db, fiscalYearId, null, asOfDate, costCenterId);
        }

        /// <summary>
        /// Period form that sums only headers dated from fromDate through the end of asOfDate; the
        /// cost centre is a required argument here.
        /// </summary>
        public static GiftSellingPriceTotals LoadGiftSellingPriceTotals(DatabaseAccess db, int fiscalYearId, DateTime fromDate, DateTime asOfDate, int costCenterId)
        {
            return LoadGiftSellingPriceTotalsInternal(db, fiscalYearId, fromDate.Date, asOfDate, costCenterId);
        }

        /// <summary>
        /// Returns an empty totals object when there is no database, no valid fiscal year or no
        /// active gift selling price pair. Otherwise it sums credits on the pair's revenue account
        /// and debits on its expense account. Only Revenue, Expense and the two account codes are
        /// set here.
        /// </summary>
        private static GiftSellingPriceTotals LoadGiftSellingPriceTotalsInternal(DatabaseAccess db, int fiscalYearId, DateTime? fromDate, DateTime asOfDate, int costCenterId)
        {
            GiftSellingPriceTotals result = new GiftSellingPriceTotals();
            if (db == null || fiscalYearId <= 0)
                return result;

            MelroliaInvoiceKinds.GiftSellingPricePair pair = MelroliaInvoiceKinds.ResolveGiftSellingPricePair();
            if (!pair.IsActive)
                return result;

            result.RevenueAccountCode = pair.RevenueAccountCode;
            result.ExpenseAccountCode = pair.ExpenseAccountCode;

            // A null @CostCenter makes the cost-centre test true for every header, so one query
            // text serves both filtered and unfiltered calls. The from-date clause and its
            // parameter are added together, and only when a start date is given. The header clause
            // restricts rows to the activity ledger scope.
            string sql = "SELECT COALESCE(SUM(IF(E.CAccountHeadCode=@created,E.CreditorValue,0)),0) AS rev," +
                "COALESCE(SUM(IF(E.CAccountHeadCode=@cost,E.DebtorValue,0)),0) AS exp FROM ledgervouchers H JOIN ledgerentries E ON E.CAdvice=H.CAdvice WHERE H.COrgFinYear=@FYear" + (fromDate.HasValue ? " AND H.TDate >= @dateFrom" : string.Empty) + " AND (@CostCenter IS NULL OR H.CtrlCenter = @CostCenter) AND " + LedgerBalanceSql.HeaderClause("H", LedgerBalanceSql.LedgerScope.Activity) + " AND H.TDate < @dateTo";
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@FYear", MySqlDbType.Int32){ Value = fiscalYearId },
                new MySqlParameter("@dateTo", MySqlDbType.DateTime){ Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter("@CostCenter", MySqlDbType.Int32){ Value = costCenterId > 0 ? (object)costCenterId : DBNull.Value },
                new MySqlParameter("@created", MySqlDbType.Int32){ Value = pair.RevenueAccountId },
                new MySqlParameter("@cost", MySqlDbType.Int32){ Value = pair.ExpenseAccountId }
            };
            if (fromDate.HasValue)
                parameters.Add(new MySqlParameter("@dateFrom", MySqlDbType.DateTime){ Value = fromDate.Value.Date });

            // The amounts are rounded to two decimals; a missing or empty result leaves both at
            // their initial values.
            DataTable t = db.GetData(sql, parameters.ToArray());
            if (t != null && t.Rows.Count > 0)
            {
                result.Revenue = Math.Round(Convert.ToDecimal(t.Rows[0]["rev"]), 2, MidpointRounding.AwayFromZero);
                result.Expense = Math.Round(Convert.ToDecimal(t.Rows[0]["exp"]), 2, MidpointRounding.AwayFromZero);
            }
            return result;
        }

        /// <summary>
        /// Reads one statement line by key. A null table, a missing key or value column, an absent
        /// line or a null value throws DashboardKpiSourceException. An empty table returns 0 only
        /// when its HasData property is present and false.
        /// </summary>
        private static decimal GetStatementAmount(DataTable t, string lineKey, string sourceLabel)
        {
            if (t == null)
                throw new DashboardKpiSourceException("الدراسة المالية" + sourceLabel + " لم يُرجع جدولاً.", null);

            // DisplayAmount is preferred over Amount and LineKey over Key, so a table carrying
            // both value columns is read from DisplayAmount.
            string valueColumn = t.Columns.Contains("DisplayAmount") ? "DisplayAmount" : (t.Columns.Contains("Amount") ? "Amount" : null);
            string keyColumn = t.Columns.Contains("LineKey") ? "LineKey" : (t.Columns.Contains("Key") ? "Key" : null);
            if (valueColumn == null || keyColumn == null)
                throw new DashboardKpiSourceException("جدول " + sourceLabel + " لا يحتوي عمود مفتاح البند أو قيمة العرض.", null);
            if (t.Rows.Count == 0)
            {
                if (t.ExtendedProperties.ContainsKey("HasData") && !Convert.ToBoolean(t.ExtendedProperties["HasData"], Inv))
                    return 0m;
                throw new DashboardKpiSourceException(sourceLabel + " غير متاح في هذه اللقطة.", null);
            }

            // The first row whose key matches case-insensitively is used, and later duplicates are
            // ignored. A DBNull key compares as an empty string.
            DataRow row = t.AsEnumerable().FirstOrDefault(x => string.Equals(Convert.ToString(x[keyColumn], Inv) ?? string.Empty, lineKey, StringComparison.OrdinalIgnoreCase));
            if (row == null)
                throw new DashboardKpiSourceException("بند " + lineKey + " غير موجود في جدول " + sourceLabel + ".", null);
            if (row[valueColumn] == DBNull.Value)
                throw new DashboardKpiSourceException("قيمة " + lineKey + " غائبة في " + sourceLabel + ".", null);
            // The value is rounded to two decimals, away from zero, before any arithmetic uses it.
            return Math.Round(Convert.ToDecimal(row[valueColumn], Inv), 2, MidpointRounding.AwayFromZero);
        }
    }
}
