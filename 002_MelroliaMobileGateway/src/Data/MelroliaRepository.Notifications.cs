/*
 * Builds the mobile notification list from one DashboardAsync summary instead of running its own
 * queries. An item is added for each source only when the user's permissions and the summary
 * numbers allow it. Items are added in a fixed order: today's sales, low stock, open count
 * sessions, receivables, payables, then the latest activity. Afterwards the items are tallied by
 * severity into the response counts.
 */
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// الإشعارات بصلاحيات كاملة.
    /// </summary>
    public Task<MobileNotificationsResponse> GetNotificationsAsync(CancellationToken ct)
        => GetNotificationsAsync(EffectivePermissionsDto.FullAccess, ct);

    /// <summary>
    /// الإشعارات مشتقة من مصادر ملخص الداشبورد نفسها (مبيعات اليوم، نواقص
    /// المخزون، ذمم الزبائن والموردين، آخر الحركات، الجرد المفتوح) — بدل
    /// الاستعلام مرة أخرى عن الجداول الخام، حتى تبقى الأشعارات متسقة مع
    /// الأرقام المعروضة للمستخدم في اللوحة نفسها. تُعرض فقط تنبيهات
    /// المصادر التى لدى المستخدم صلاحية رؤيتها حقًا.
    /// </summary>
    public async Task<MobileNotificationsResponse> GetNotificationsAsync(EffectivePermissionsDto perms, CancellationToken ct)
    {
        // The dashboard is called with the same permissions, so the figures here match the ones it
        // returns for this user.
        var summary = await DashboardAsync(perms, ct);
        var items = new List<MobileNotificationItemDto>();
        // One timestamp is shared by all generated items; only the latest-activity item uses its
        // own date.
        var now = DateTime.Now;

        // 1) مبيعات اليوم
        if (perms.CanCreateSalesInvoice || perms.CanViewSalesInvoices)
        {
            // For a user with either sales permission this item is always added, even on a day
            // with no invoices. In that case the body says so and the metric is the zero total.
            items.Add(new MobileNotificationItemDto(
                Id: "today_sales",
                Category: "sales",
                Severity: summary.TodayInvoicesCount > 0 ? "info" : "info",
                Title: "ملخص مبيعات اليوم",
                Body: summary.TodayInvoicesCount > 0
                    ? $"تم تسجيل {summary.TodayInvoicesCount} فاتورة بيع اليوم بإجمالي {summary.TodaySalesTotal:N0} (تحصيل نقدي: {summary.TodayCashCollected:N0})."
                    : "لم يتم تسجيل فواتير بيع اليوم حتى الآن.",
                ActionLabel: "فتح تحليل المبيعات",
                TargetRoute: "user_sales",
                CreatedAt: now,
                MetricValue: summary.TodaySalesTotal));
        }

        // 2) نواقص المخزون
        if (perms.CanViewInventory || perms.CanCountStock)
        {
            // Low stock is reported only when at least one item is short, and this is the only
            // item with critical severity.
            if (summary.LowStockItemsCount > 0)
            {
                items.Add(new MobileNotificationItemDto(
                    Id: "low_stock",
                    Category: "stock",
                    Severity: "critical",
                    Title: $"تنبيه نواقص المخزون ({summary.LowStockItemsCount} صنف)",
                    Body: $"يوجد {summary.LowStockItemsCount} صنف نافذ أو وصل إلى حد إعادة الطلب في المخازن ويحتاج إلى توريد أو مراجعة.",
                    ActionLabel: "فحص نواقص المخزون",
                    TargetRoute: "low_stock",
                    CreatedAt: now,
                    MetricValue: summary.LowStockItemsCount));
            }
        }

        // 3) جلسات الجرد المخزني المفتوحة
        if (perms.CanCountStock && summary.OpenStockCountSessionsCount > 0)
        {
            // Open count sessions require the count permission specifically, while low stock also
            // accepts the view-inventory permission.
            items.Add(new MobileNotificationItemDto(
                Id: "open_stock_count",
                Category: "stock_count",
                Severity: "warning",
                Title: $"جلسات جرد مخزني مفتوحة ({summary.OpenStockCountSessionsCount})",
                Body: $"توجد {summary.OpenStockCountSessionsCount} جلسة جرد مخزني مفتوحة حالياً بانتظار استكمال العدّ أو الاعتماد.",
                ActionLabel: "فتح الجرد المخزني",
                TargetRoute: "stock_count",
                CreatedAt: now,
                MetricValue: summary.OpenStockCountSessionsCount));
        }

        // 4) ذمم الزبائن (مدين = لنا على الزبون)
        if (perms.CanViewAccounts && summary.TotalReceivables > 0)
        {
            // Receivables and payables each appear only when their total is strictly positive, so
            // payables of 0 add no item.
            items.Add(new MobileNotificationItemDto(
                Id: "receivables_summary",
                Category: "debts",
                Severity: "warning",
                Title: "ما لنا على الزبائن (الذمم المدينة)",
                Body: $"إجمالي الذمم والديون المستحقة لنا على الزبائن والحسابات المدينة يبلغ {summary.TotalReceivables:N0}.",
                ActionLabel: "فتح تقرير الديون والذمم",
                TargetRoute: "debts",
                CreatedAt: now,
                MetricValue: summary.TotalReceivables));
        }

        // 5) ذمم الموردين (دائن = علينا للمورد)
        if (perms.CanViewAccounts && summary.TotalPayables > 0)
        {
            items.Add(new MobileNotificationItemDto(
                Id: "payables_summary",
                Category: "debts",
                Severity: "info",
                Title: "ما علينا للموردين (الذمم الدائنة)",
                Body: $"إجمالي الالتزامات المستحقة للموردين والحسابات الدائنة يبلغ {summary.TotalPayables:N0}.",
                ActionLabel: "مراجعة ذمم الموردين",
                TargetRoute: "debts",
                CreatedAt: now,
                MetricValue: summary.TotalPayables));
        }

        // 6) آخر الحركات (للفحص السريع)
        if (summary.RecentActivities is { Count: > 0 })
        {
            // Only the first entry of RecentActivities becomes a notification, and it is added
            // without any permission check. Its id carries the document code, and any kind other
            // than "invoice" routes to stock counting.
            var recent = summary.RecentActivities[0];
            items.Add(new MobileNotificationItemDto(
                Id: $"recent_{recent.Code}",
                Category: "activity",
                Severity: "info",
                Title: $"آخر حركة: {recent.Title}",
                Body: recent.Amount > 0
                    ? $"المستند #{recent.Code} بمبلغ {recent.Amount:N0} ({recent.Status})."
                    : $"المستند #{recent.Code} ({recent.Status}).",
                ActionLabel: recent.Kind == "invoice" ? "استعراض الفواتير" : "استعراض الجرد المخزني",
                TargetRoute: recent.Kind == "invoice" ? "invoices" : "stock_count",
                CreatedAt: recent.Date,
                MetricValue: recent.Amount));
        }

        // Info is the remainder, so any severity other than critical or warning counts as info.
        // For example, five items with one critical and two warnings give info 2.
        var critical = items.Count(x => x.Severity == "critical");
        var warning = items.Count(x => x.Severity == "warning");
        var info = items.Count - critical - warning;

        return new MobileNotificationsResponse(
            TotalCount: items.Count,
            CriticalCount: critical,
            WarningCount: warning,
            InfoCount: info,
            Items: items);
    }
}
