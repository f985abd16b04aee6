/*
 * Builds the Arabic chat replies for the mobile assistant: a financial-position summary, a profit
 * analysis for today or the month so far, and a ranking of top customers, plus a permission-denied
 * reply and a search normalizer. The summary and profit methods call other repository reports
 * (cash boxes, debts, inventory valuation, user sales, expenses and revenues) and derive working
 * capital and gross and net profit from their totals. The profit and customer methods also run
 * their own MySQL queries over invoices, each opening and disposing its own connection inside the
 * call. Every builder returns a MobileAiChatResponse made of an intent key, a title, a markdown
 * answer, the timestamp passed in as now, KPI cards, table rows, quick actions and suggested
 * follow-up questions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Combines cash, inventory, debts and sales figures into one statement-style reply. Six report
    /// calls are awaited one after another, and a failure in any of them propagates without
    /// producing a partial reply.
    /// </summary>
    private async Task<MobileAiChatResponse> BuildFinancialStatementsSummaryResponseAsync(CompanySummary company, EffectivePermissionsDto perms, string shortCurr, DateTimeOffset now, CancellationToken ct)
    {
        // Period bounds come from the server's local date rather than from now. Both month-to-date
        // and year-to-date periods end today.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var yearStart = new DateOnly(today.Year, 1, 1);

        // Total cash is the sum of the Balance of every cash box the statement returns; with no
        // boxes it is zero, and row 1 then reports 0 boxes.
        var cashBoxStmt = await CashBoxStatementAsync(null, monthStart, today, null, ct);
        var totalCash = cashBoxStmt.CashBoxes.Sum(cb => cb.Balance);

        var debts = await GetDebtsReportAsync("all", null, 200, ct);
        var valReport = await GetInventoryValuationReportAsync(null, null, ct, false, true);

        // When the valuation report gives no cost figure, the sale valuation stands in. The asset
        // total then uses selling prices, and row 2 shows the same amount as both cost and sale
        // value.
        decimal inventoryCost = valReport.TotalCostValuation ?? valReport.TotalSaleValuation;
        decimal inventorySale = valReport.TotalSaleValuation;

        var salesMonth = await UserSalesReportAsync(null, monthStart, today, true, ct);
        var expRevMonth = await GetExpensesRevenuesReportAsync(monthStart, today, ct);

        var salesYear = await UserSalesReportAsync(null, yearStart, today, true, ct);
        var expRevYear = await GetExpensesRevenuesReportAsync(yearStart, today, ct);

        // A reported gross profit is preferred; otherwise it is sales minus cost, with a missing
        // cost treated as zero. Example: sales 10,000 with cost null gives gross 10,000; with
        // revenues 500 and expenses 2,000, net is 10,000 + 500 - 2,000 = 8,500.
        decimal grossProfitMonth = salesMonth.GrossProfitAmount ?? (salesMonth.TotalSalesAmount - (salesMonth.TotalCostAmount ?? 0));
        decimal netProfitMonth = grossProfitMonth + expRevMonth.TotalRevenues - expRevMonth.TotalExpenses;

        decimal grossProfitYear = salesYear.GrossProfitAmount ?? (salesYear.TotalSalesAmount - (salesYear.TotalCostAmount ?? 0));
        decimal netProfitYear = grossProfitYear + expRevYear.TotalRevenues - expRevYear.TotalExpenses;

        // Assets are cash plus inventory at cost plus receivables, and liabilities are payables
        // only. Example: 5,000 + 20,000 + 3,000 = 28,000 in assets; minus 8,000 in payables gives
        // 20,000 working capital.
        decimal totalAssets = totalCash + inventoryCost + debts.TotalReceivables;
        decimal totalLiabilities = debts.TotalPayables;
        decimal workingCapital = totalAssets - totalLiabilities;

        // Row arguments are title, detail line, displayed value, badge text, color tone and the
        // action key the app opens. Tone checks use >= 0, so a zero result is shown as positive.
        var rows = new List<MobileAiTableRowDto>
        {
            new("1. السيولة النقدية (الصناديق والمصارف)",
                $"موزعة على {cashBoxStmt.CashBoxes.Count} صندوق وحساب نقدي",
                $"{totalCash:N0} {shortCurr}",
                "أصول متداولة", "success", "cashbox_report"),
            new("2. المخزون السلعي بالتكلفة الدفترية",
                $"القيمة البيعية: {inventorySale:N0} {shortCurr} • {valReport.TotalItemsCount} صنف",
                $"{inventoryCost:N0} {shortCurr}",
                "أصول مخزنية", "info", "valuation_report"),
            new("3. الذمم المدينة (أموالنا عند الزبائن)",
                $"مستحقة على {debts.ReceivablesCount} حساب مدين",
                $"{debts.TotalReceivables:N0} {shortCurr}",
                "ذمم لنا", "primary", "debts"),
            new("4. الذمم الدائنة (التزامات الموردين)",
                $"مستحقة لـ {debts.PayablesCount} حساب مورد ودائن",
                $"{debts.TotalPayables:N0} {shortCurr}",
                "التزامات علينا", "warning", "debts"),
            new("5. صافي رأس المال العامل (المركز المالي)",
                "مجموع الأصول المتداولة مطروحاً منها التزامات الموردين",
                $"{workingCapital:N0} {shortCurr}",
                workingCapital >= 0 ? "مركز مالي موجب" : "عجز متداول",
                workingCapital >= 0 ? "success" : "danger", "accounts"),
            new("6. صافي الدخل والأرباح (الشهر الحالي)",
                $"مجمل ربح: {grossProfitMonth:N0} • مصاريف: {expRevMonth.TotalExpenses:N0}",
                $"{netProfitMonth:N0} {shortCurr}",
                "قائمة الدخل",
                netProfitMonth >= 0 ? "success" : "danger", "sales_report"),
            new("7. صافي الدخل التراكمي (" + company.ActiveFiscalYearName + ")",
                $"مبيعات السنة: {salesYear.TotalSalesAmount:N0} • مصاريف: {expRevYear.TotalExpenses:N0}",
                $"{netProfitYear:N0} {shortCurr}",
                "أرباح السنة",
                netProfitYear >= 0 ? "primary" : "danger", "sales_report")
        };

        // The net debts card shows the debts report's own NetPosition rather than recomputing
        // receivables minus payables here.
        var kpis = new List<MobileAiKpiCardDto>
        {
            new("صافي رأس المال العامل", $"{workingCapital:N0} {shortCurr}", $"الأصول: {totalAssets:N0} - الالتزامات: {totalLiabilities:N0}", workingCapital >= 0 ? "success" : "danger"),
            new("السيولة النقدية الآن", $"{totalCash:N0} {shortCurr}", $"والمخزون بالكلفة: {inventoryCost:N0} {shortCurr}", "primary"),
            new("صافي الذمم (لنا - علينا)", $"{debts.NetPosition:N0} {shortCurr}", $"لنا: {debts.TotalReceivables:N0} | علينا: {debts.TotalPayables:N0}", debts.NetPosition >= 0 ? "info" : "warning"),
            new("صافي ربح الشهر", $"{netProfitMonth:N0} {shortCurr}", $"وصافي ربح السنة: {netProfitYear:N0} {shortCurr}", netProfitMonth >= 0 ? "success" : "danger")
        };

        var answer = $"🏛\uFE0F **ملخص القوائم المالية والمركز المالي لشركة {company.Name} ({company.ActiveFiscalYearName}):**\n" +
                     $"• **إجمالي الأصول المتداولة:** **{totalAssets:N0} {shortCurr}** (النقدية: **{totalCash:N0}** + المخزون بالكلفة: **{inventoryCost:N0}** + الذمم المدينة: **{debts.TotalReceivables:N0}**).\n" +
                     $"• **إجمالي الالتزامات (الذمم الدائنة):** **{totalLiabilities:N0} {shortCurr}** | **صافي رأس المال العامل:** **{workingCapital:N0} {shortCurr}**.\n" +
                     $"• **خلاصة قائمة الدخل (هذا الشهر):** المبيعات **{salesMonth.TotalSalesAmount:N0} {shortCurr}** ⬅ مجمل الربح **{grossProfitMonth:N0} {shortCurr}** ⬅ المصروفات **{expRevMonth.TotalExpenses:N0} {shortCurr}** ⬅ **صافي الربح: {netProfitMonth:N0} {shortCurr}**.\n" +
                     $"• **صافي الربح التراكمي منذ بداية السنة:** **{netProfitYear:N0} {shortCurr}**.";

        // Only the intent key and title identify this reply; the quick actions reuse the same
        // action keys as the table rows.
        return new MobileAiChatResponse(
            "financial_statements_summary",
            "الوضع المالي وملخص القوائم المالية — " + company.Name,
            answer,
            now,
            kpis,
            rows,
            new[]
            {
                new MobileAiQuickActionDto("تقرير الديون والذمم", "debts"),
                new MobileAiQuickActionDto("تقرير المصروفات والإيرادات", "expenses_report"),
                new MobileAiQuickActionDto("تقييم المخزون", "valuation_report")
            },
            new[]
            {
                "ما هي أرباح هذا الشهر وصافي الربح بعد المصروفات؟",
                "كم رصيد الصناديق والسيولة النقدية الآن؟",
                "ما هي ديون الزبائن المستحقة لنا (الذمم المدينة)؟",
                "افحص توازن القيود المحاسبية وصحة الدفاتر"
            });
    }

    /// <summary>
    /// Builds an income-statement style analysis for either today or the month to date, followed by
    /// the five most profitable items.
    /// </summary>
    private async Task<MobileAiChatResponse> BuildProfitabilityAnalysisAiResponseAsync(bool isTodayOnly, bool canViewCost, string shortCurr, DateTimeOffset now, CancellationToken ct)
    {
        // The cost permission is checked before any query runs, so users without it never trigger
        // database work.
        if (!canViewCost) return BuildPermissionDeniedAiResponse("عرض الكلفة وتحليل الأرباح", now);
        var today = DateOnly.FromDateTime(DateTime.Today);
        var fromDate = isTodayOnly ? today : new DateOnly(today.Year, today.Month, 1);
        var periodName = isTodayOnly ? $"اليوم ({today:yyyy-MM-dd})" : $"الشهر الحالي ({fromDate:yyyy-MM-dd} إلى {today:yyyy-MM-dd})";

        var salesReport = await UserSalesReportAsync(null, fromDate, today, true, ct);
        var expRevReport = await GetExpensesRevenuesReportAsync(fromDate, today, ct);

        decimal netSales = salesReport.TotalSalesAmount;
        decimal cogs = salesReport.TotalCostAmount ?? 0m;
        decimal grossProfit = salesReport.GrossProfitAmount ?? (netSales - cogs);
        // Margins are computed only when sales are positive; zero or negative sales give 0.
        // Example: sales 8,000 and gross 2,000 give 25.0%; net 1,200 gives 15.0%. Rounding is to
        // one decimal place.
        decimal grossMarginPct = netSales > 0 ? Math.Round((grossProfit / netSales) * 100m, 1) : 0m;
        decimal otherRev = expRevReport.TotalRevenues;
        decimal expenses = expRevReport.TotalExpenses;
        // Other revenues raise net profit even though they have no table row of their own; the
        // answer text mentions them only when they are positive.
        decimal netProfit = grossProfit + otherRev - expenses;
        decimal netMarginPct = netSales > 0 ? Math.Round((netProfit / netSales) * 100m, 1) : 0m;

        var rows = new List<MobileAiTableRowDto>
        {
            new("1. إجمالي صافي المبيعات",
                $"نقدي: {salesReport.CashSalesAmount:N0} • آجل: {salesReport.CreditSalesAmount:N0} ({salesReport.TotalInvoicesCount} فاتورة)",
                $"{netSales:N0} {shortCurr}",
                "إيرادات المبيعات", "primary", "sales_report"),
                
            new("2. (-) كلفة البضاعة المباعة (COGS)",
                $"إجمالي كلفة الشراء للمواد المباعة ({salesReport.DistinctItemsCount} مادة)",
                $"{cogs:N0} {shortCurr}",
                "كلفة المبيعات", "info", "sales_report"),
                
            new("3. (=) مجمل الربح التشغيلي (Gross Profit)",
                "صافي المبيعات مطروحاً منه كلفة البضاعة المباعة",
                $"{grossProfit:N0} {shortCurr}",
                $"هامش {grossMarginPct:0.#}%",
                grossProfit >= 0 ? "success" : "danger", "sales_report"),
                
            new("4. (-) المصروفات التشغيلية للفترة",
                $"{expRevReport.ExpensesCount} حركة مصروف مسجلة خلال الفترة",
                $"{expenses:N0} {shortCurr}",
                "مصاريف تشغيلية", "warning", "expenses_report"),
                
            new("5. (=) صافي الربح النهائي (Net Profit)",
                "مجمل الربح + الإيرادات الأخرى - المصروفات التشغيلية",
                $"{netProfit:N0} {shortCurr}",
                $"صافي {netMarginPct:0.#}%",
                netProfit >= 0 ? "success" : "danger", "expenses_report")
        };

        // Top 5 most profitable items for this period
        const string topSql = @"
SELECT d.ItemUnitID,
       COALESCE(NULLIF(TRIM(d.DisplayItemName), ''), i.ItemName, 'مادة'),
       COALESCE(u.UnitName, 'قطعة'),
       SUM(d.Quantity) AS TotalQty,
       SUM(d.Total) AS TotalSales,
       SUM(d.Total - IFNULL(d.TotalCost, 0)) AS TotalProfit
FROM invoicedetails d
INNER JOIN invoices inv ON inv.InvoiceID = d.InvoiceID
LEFT JOIN itemsunit iu ON iu.ItemUnitID = d.ItemUnitID
LEFT JOIN items i ON i.ItemID = iu.ItemID
LEFT JOIN units u ON u.UnitID = iu.UnitID
WHERE inv.InvoiceType = 1
  AND inv.InvoiceDate >= @from
  AND inv.InvoiceDate < @to
GROUP BY d.ItemUnitID, COALESCE(NULLIF(TRIM(d.DisplayItemName), ''), i.ItemName, 'مادة'), COALESCE(u.UnitName, 'قطعة')
ORDER BY TotalProfit DESC
LIMIT 5";

        // The query groups detail lines of type 1 invoices by item unit and display name, with
        // profit as line total minus cost and a missing cost counted as zero, so an item without
        // recorded cost shows its whole sales as profit.
        await using (var conn = Connection())
        {
            await conn.OpenAsync(ct);
            await using var cmd = new MySqlCommand(topSql, conn);
            // The range is half-open: it starts at midnight of the first day and ends before
            // midnight after today, so invoices timed anywhere within today are included.
            cmd.Parameters.AddWithValue("@from", fromDate.ToDateTime(TimeOnly.MinValue));
            cmd.Parameters.AddWithValue("@to", today.AddDays(1).ToDateTime(TimeOnly.MinValue));
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // A null item unit becomes 0. Name and unit columns cannot be null because each
                // COALESCE ends in a literal fallback, so GetString is called without checks.
                int itemId = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                string itemName = r.GetString(1);
                string unitName = r.GetString(2);
                decimal qty = r.GetDecimal(3);
                // Sales and profit pass through RoundToMoney, while quantity keeps up to three
                // decimals when formatted.
                decimal itemSales = RoundToMoney(r.GetDecimal(4));
                decimal itemProfit = RoundToMoney(r.GetDecimal(5));

                // Item rows are appended after the five statement rows and carry the item unit id
                // as the last argument, with the inventory action key.
                rows.Add(new MobileAiTableRowDto(
                    "⭐ ربح مادة: " + itemName,
                    $"الكمية المباعة: {qty:0.###} {unitName} • إجمالي بيعها: {itemSales:N0} {shortCurr}",
                    $"ربح: {itemProfit:N0} {shortCurr}",
                    "الأعلى ربحية",
                    itemProfit >= 0 ? "success" : "warning",
                    "inventory",
                    itemId));
            }
        }

        // The other-revenues segment is added only when positive, so the line break stays outside
        // the conditional part.
        var answer = $"💰 **تحليل الأرباح وقائمة الدخل خلال {periodName}:**\n" +
                     $"• **صافي المبيعات:** **{netSales:N0} {shortCurr}** ({salesReport.TotalInvoicesCount} فاتورة بيع)\n" +
                     $"• **(-) كلفة البضاعة المباعة (COGS):** **{cogs:N0} {shortCurr}**\n" +
                     $"• **(=) مجمل الربح التشغيلي:** **{grossProfit:N0} {shortCurr}** (بنسبة هامش ربح **{grossMarginPct:0.#}%**)\n" +
                     $"• **(-) المصروفات التشغيلية:** **{expenses:N0} {shortCurr}**" +
                     (otherRev > 0 ? $" | **(+) إيرادات أخرى:** **{otherRev:N0} {shortCurr}**" : "") + "\n" +
                     $"• **(=) صافي الربح النهائي:** **{netProfit:N0} {shortCurr}** (بنسبة صافي ربح **{netMarginPct:0.#}%**).";

        // Intent key and title depend on isTodayOnly so the app can tell the daily reply from the
        // monthly one.
        return new MobileAiChatResponse(
            isTodayOnly ? "daily_profit_analysis" : "monthly_profit_analysis",
            isTodayOnly ? "تحليل أرباح اليوم وصافي الدخل" : "تحليل أرباح الشهر الحالي وقائمة الدخل",
            answer,
            now,
            new[]
            {
                new MobileAiKpiCardDto("صافي المبيعات", $"{netSales:N0} {shortCurr}", $"{salesReport.TotalInvoicesCount} فاتورة بيع", "primary"),
                new MobileAiKpiCardDto("كلفة المبيعات (COGS)", $"{cogs:N0} {shortCurr}", $"لعدد {salesReport.DistinctItemsCount} مادة مباعة", "info"),
                new MobileAiKpiCardDto("مجمل الربح", $"{grossProfit:N0} {shortCurr}", $"هامش مجمل الربح: {grossMarginPct:0.#}%", "success"),
                new MobileAiKpiCardDto("صافي الربح (بعد المصاريف)", $"{netProfit:N0} {shortCurr}", $"المصاريف: {expenses:N0} {shortCurr}", netProfit >= 0 ? "success" : "danger")
            },
            rows,
            new[]
            {
                new MobileAiQuickActionDto("تقرير المصروفات والإيرادات", "expenses_report"),
                new MobileAiQuickActionDto("تقرير مبيعات المستخدمين", "sales_report")
            },
            new[]
            {
                "ما هو الوضع المالي للشركة من القوائم المالية؟",
                "من هم أكثر الزبائن حركة وشراءً؟",
                "ما هي مصروفات وإيرادات هذا الشهر؟"
            });
    }

    /// <summary>
    /// Ranks customers by all-time net sales with no date filter and totals the listed entries.
    /// </summary>
    private async Task<MobileAiChatResponse> BuildTopCustomersAiResponseAsync(string shortCurr, DateTimeOffset now, CancellationToken ct)
    {
        var rows = new List<MobileAiTableRowDto>();
        decimal topTotalSales = 0m;
        int topTotalInvoices = 0;
        string topCustomerName = "-";

        // Each invoice's net is total minus discount plus tax, floored at zero. Invoices without
        // an account share AccID 0 and split only by their resolved name, so cash sales under the
        // same name merge into one entry. Ties on net sales are broken by invoice count, and at
        // most ten rows return.
        const string sql = """
SELECT COALESCE(i.AccID, 0) AS AccID,
       COALESCE(NULLIF(TRIM(a.AccountName), ''), NULLIF(TRIM(i.AccName), ''), 'زبون نقدي') AS CustName,
       COUNT(*) AS InvCount,
       SUM(GREATEST(0, IFNULL(i.TotalAmount, 0) - IFNULL(i.TotalDiscount, 0) + IFNULL(i.TaxAmount, 0))) AS NetSales,
       MAX(i.InvoiceDate) AS LastInvDate
FROM invoices i
LEFT JOIN accounts a ON a.AccountID = i.AccID
WHERE i.InvoiceType = 1
GROUP BY COALESCE(i.AccID, 0), COALESCE(NULLIF(TRIM(a.AccountName), ''), NULLIF(TRIM(i.AccName), ''), 'زبون نقدي')
ORDER BY NetSales DESC, InvCount DESC
LIMIT 10
""";

        await using (var conn = Connection())
        {
            await conn.OpenAsync(ct);
            await using var cmd = new MySqlCommand(sql, conn);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // Rank follows read order, so rank 1 is the highest net sales and ranks 1 to 3 get the
            // success tone.
            int rank = 0;
            while (await r.ReadAsync(ct))
            {
                rank++;
                int accId = r.GetInt32(0);
                string custName = r.GetString(1);
                // COUNT is read through GetValue and Convert because MySQL returns it as a 64-bit
                // integer.
                int invCount = Convert.ToInt32(r.GetValue(2));
                decimal netSales = RoundToMoney(r.GetDecimal(3));
                // A null last invoice date falls back to today's date.
                DateTime lastDate = r.IsDBNull(4) ? DateTime.Today : r.GetDateTime(4);

                if (rank == 1) topCustomerName = custName;
                // These totals cover only the listed rows, at most ten, not all customers.
                topTotalSales += netSales;
                topTotalInvoices += invCount;

                // Rows with a real account link to the accounts screen with its id; grouped cash
                // customers link to invoices with no id.
                rows.Add(new MobileAiTableRowDto(
                    $"{rank}. {custName}",
                    $"عدد الفواتير: {invCount} فاتورة • آخر شراء: {lastDate:yyyy-MM-dd}",
                    $"{netSales:N0} {shortCurr}",
                    $"{invCount} فاتورة",
                    rank <= 3 ? "success" : "primary",
                    accId > 0 ? "accounts" : "invoices",
                    accId > 0 ? accId : null));
            }
        }

        // With no sales invoices a fixed message is returned, and the first KPI card still shows
        // "-" from the initial value.
        var answer = rows.Count == 0
            ? "لا توجد فواتير مبيعات مسجلة حتى الآن لتصنيف الزبائن الأكثر حركة وشراءً."
            : $"🏆 **قائمة أكثر الزبائن حركة وشراءً في المؤسسة (أعلى {rows.Count} زبائن):**\n" +
              $"• **المرتبة الأولى:** **{topCustomerName}**\n" +
              $"• **إجمالي مشتريات قائمة الصدارة:** **{topTotalSales:N0} {shortCurr}** عبر **{topTotalInvoices} فاتورة مبيعات**.";

        return new MobileAiChatResponse(
            "top_customers",
            "أكثر الزبائن حركة وشراءً في الشركة",
            answer,
            now,
            new[]
            {
                new MobileAiKpiCardDto("العميل الأول شراءً", topCustomerName, "الأعلى قيمة في المبيعات", "success"),
                new MobileAiKpiCardDto("إجمالي مبيعات الصدارة", $"{topTotalSales:N0} {shortCurr}", $"عبر {topTotalInvoices} فاتورة بيع", "primary"),
                new MobileAiKpiCardDto("عدد الزبائن المصنفين", $"{rows.Count} زبون", "مرتبين حسب حجم المسحوبات", "info")
            },
            rows,
            new[]
            {
                new MobileAiQuickActionDto("استعراض دليل الحسابات والزبائن", "accounts"),
                new MobileAiQuickActionDto("تقرير الديون والذمم", "debts")
            },
            new[]
            {
                "ما هو الوضع المالي للشركة من القوائم المالية؟",
                "ما هي أرباح هذا الشهر وصافي الربح بعد المصروفات؟",
                "ما هي ديون الزبائن المستحقة لنا (الذمم المدينة)؟"
            });
    }

    /// <summary>
    /// Returns a reply with no KPIs, rows or quick actions, only the denied capability's title and
    /// two fixed suggested questions.
    /// </summary>
    private static MobileAiChatResponse BuildPermissionDeniedAiResponse(string capabilityTitle, DateTimeOffset now)
    {
        return new MobileAiChatResponse(
            "permission_denied",
            "صلاحية غير متاحة لحسابك الحالي",
            $"عذراً، حسابك الحالي لا يملك صلاحية **{capabilityTitle}** وفق إعدادات الصلاحيات المعتمدة في نظام دقيق الأساسي.",
            now,
            Array.Empty<MobileAiKpiCardDto>(),
            Array.Empty<MobileAiTableRowDto>(),
            Array.Empty<MobileAiQuickActionDto>(),
            new[]
            {
                "كيف أضيف مادة جديدة أو خدمة مباشرة داخل الفاتورة؟",
                "كيف تعمل ميزة مواد التعبئة والتغليف المرافقة للبيع؟"
            });
    }

    /// <summary>
    /// Folds Arabic spelling variants so searches match loosely: the three hamza or madda alef
    /// forms become bare alef, teh marbuta becomes heh, alef maksura becomes yeh, gaf becomes kaf,
    /// and tatweel is removed. Example: "إدارة" becomes "اداره". Null, empty or whitespace input
    /// gives an empty string.
    /// </summary>
    private static string NormalizeArabicForSearch(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        return input.Trim().ToLowerInvariant()
            .Replace('أ', 'ا')
            .Replace('إ', 'ا')
            .Replace('آ', 'ا')
            .Replace('ة', 'ه')
            .Replace('ى', 'ي')
            .Replace('گ', 'ك')
            .Replace("ـ", "");
    }
}
