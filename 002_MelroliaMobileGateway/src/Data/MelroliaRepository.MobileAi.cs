/*
 * Builds the opening payload for the assistant screen. It holds KPI cards drawn from the dashboard
 * summary and shown according to the user's permissions, a fixed set of suggested-question
 * categories, and a welcome text naming the user, the company and the active fiscal year.
 */
using System.Linq;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<MobileAiBootstrapResponse> GetAiBootstrapAsync(SessionUser user, CancellationToken ct)
    {
        var company = await GetCompanySummaryAsync(ct);
        var perms = await GetEffectivePermissionsAsync(user, ct);
        // The summary is built with the user's permissions, and every KPI figure below is read
        // from it.
        var summary = await DashboardAsync(perms, ct);

        var kpis = new List<MobileAiKpiCardDto>();
        // Each card appears when the user holds one of its specific rights or the dashboard right,
        // so the dashboard right alone shows all four cards.
        if (perms.CanViewSalesInvoices || perms.CanCreateSalesInvoice || perms.CanViewDashboard)
        {
            kpis.Add(new MobileAiKpiCardDto("مبيعات اليوم", $"{summary.TodaySalesTotal:N0} {company.CurrencyName}", $"{summary.TodayInvoicesCount} فاتورة بيع اليوم", "primary"));
        }
        if (perms.CanViewAccounts || perms.CanViewDashboard)
        {
            // The receivable and payable cards are always added together under the same condition.
            kpis.Add(new MobileAiKpiCardDto("الذمم المدينة (لنا)", $"{summary.TotalReceivables:N0} {company.CurrencyName}", "مستحقات الزبائن والحسابات المدينة", "success"));
            kpis.Add(new MobileAiKpiCardDto("الذمم الدائنة (علينا)", $"{summary.TotalPayables:N0} {company.CurrencyName}", "التزامات الموردين والجهات الدائنة", "warning"));
        }
        if (perms.CanViewInventory || perms.CanViewDashboard)
        {
            // The severity becomes danger whenever at least one item is below its minimum. For
            // example, 3 low items out of 120 in 2 stores gives "3" with danger, and 0 gives info.
            kpis.Add(new MobileAiKpiCardDto("تنبيهات المخزون", $"{summary.LowStockItemsCount} صنف", $"من أصل {summary.ItemsCount} صنف في {summary.StoresCount} مخزن", summary.LowStockItemsCount > 0 ? "danger" : "info"));
        }

        // The suggestion categories are fixed and not filtered by permission; each has a key, a
        // title, an icon name and its sample questions.
        var categories = new List<MobileAiSuggestionCategoryDto>
        {
            new("sales", "الوضع المالي والأرباح والمبيعات", "trending_up", new[]
            {
                "ما هو الوضع المالي للشركة من القوائم المالية؟",
                "ما هي أرباح هذا الشهر وصافي الربح بعد المصروفات؟",
                "ما هو ملخص مبيعات وتحصيلات اليوم؟",
                "من هم أكثر الزبائن حركة وشراءً؟"
            }),
            new("cash", "السيولة والصناديق والسندات", "account_balance_wallet", new[]
            {
                "كم رصيد الصناديق والسيولة النقدية الآن؟",
                "ما هي مصروفات وإيرادات هذا الشهر؟",
                "اعرض آخر سندات القبض والدفع"
            }),
            new("debts", "الديون والذمم وكشوفات الحساب", "handshake", new[]
            {
                "ما هي ديون الزبائن المستحقة لنا (الذمم المدينة)؟",
                "ما هي التزاماتنا للموردين (الذمم الدائنة)؟",
                "من هم الزبائن المتجاوزون لسقف الائتمان؟"
            }),
            new("inventory", "المخزون والنواقص ومواد التغليف", "inventory_2", new[]
            {
                "ما هي المواد الناقصة أو النافذة في المخزن؟",
                "ما هو تقييم المخزون الحالي؟",
                "ما هي أرصدة وكلف مواد التعبئة والتغليف؟"
            }),
            new("accounting", "الرقابة المحاسبية والقيود", "balance", new[]
            {
                "افحص توازن القيود المحاسبية وصحة الدفاتر",
                "اعرض آخر القيود المحاسبية اليومية",
                "ما هي القيود المؤقتة غير المرحلة؟"
            }),
            new("guide", "مزايا ودليل نظام دقيق 2026", "auto_awesome", new[]
            {
                "كيف أضيف مادة جديدة أو خدمة مباشرة داخل الفاتورة؟",
                "كيف تعمل ميزة مواد التعبئة والتغليف المرافقة للبيع؟",
                "كيف أثبت تطبيق دقيق على الآيفون أو سطح المكتب؟"
            })
        };

        // The welcome text uses the user's full name, the company name and the active fiscal year
        // name from the company summary.
        var welcome = $"مرحباً {user.FullName} 👋\n" +
            $"أنا المساعد الذكي لنظام «دقيق» في **{company.Name}** (السنة المالية {company.ActiveFiscalYearName}).\n" +
            "تحدث معي بشكل طبيعي باللهجة العراقية أو الفصحى — مثلاً: «شكد رصيد أحمد محمد؟»، «شكد على حسام؟»، «شكد يطلبنا المورد علي؟»، ثم اسألني مباشرة: «متى آخر فاتورة وشنو أخذ بيها؟» أو «شوكت آخر تسديد؟» وسأجيبك فوراً بدقة تامة.";

        // The constructor is positional, so the order must stay: title, company name, fiscal year,
        // currency, welcome, KPI cards, categories.
        return new MobileAiBootstrapResponse(
            "المساعد الذكي — دقيق AI",
            company.Name,
            company.ActiveFiscalYearName,
            company.CurrencyName,
            welcome,
            kpis,
            categories
        );
    }
}
