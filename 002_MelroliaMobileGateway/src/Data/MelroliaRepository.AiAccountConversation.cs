/*
 * Builds a mobile AI chat reply about one account, choosing its shape from subIntent. It loads a
 * one-year statement, then runs three queries on one shared connection: up to five newest
 * invoices, up to eight lines of the newest invoice, and up to six newest payment vouchers.
 * "last_invoice", "last_payment" and "contact_info" each return early with their own text, KPI
 * cards, rows, actions and follow-up suggestions. Any other subIntent falls through to an account
 * summary, or to a longer statement view when it is "statement". Every reply labels the balance by
 * its sign and shows its magnitude.
 */
using Melrolia.MobileGateway.Models;
using MySqlConnector;
using System.Text.Json;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// preloadedAccount is the fallback when no statement comes back; with neither available the
    /// method returns null. When only the account is available, the balance comes from the account
    /// and the movement totals are zero.
    /// </summary>
    private async Task<MobileAiChatResponse?> BuildSmartAccountConversationalResponseAsync(int accountId, string subIntent, string curr, DateTimeOffset now, CancellationToken ct, AccountSummary? preloadedAccount = null)
    {
        // The window runs from 365 days before the server's local date through today.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var stmt = await StatementAsync(accountId, today.AddDays(-365), today, null, ct);

        // The null return is the only case in which no response is built.
        if (stmt is null && preloadedAccount is null) return null;

        // The null-forgiving operator holds because the check above guarantees preloadedAccount is
        // set whenever stmt is null.
        var acc = stmt?.Account ?? preloadedAccount!;
        decimal balance = stmt?.ClosingBalance ?? acc.Balance;
        var debitSigned = stmt?.TotalDebit ?? 0m;
        var creditSigned = stmt?.TotalCredit ?? 0m;

        var recentInvoices = new List<AiInvoiceHistoryItem>();
        var recentPayments = new List<AiPaymentHistoryItem>();

        // A single connection serves all three commands in sequence. Each reader is disposed at
        // the end of its using block before the next command runs, since one MySQL connection can
        // have only one open reader.
        await using var invConn = Connection();
        await invConn.OpenAsync(ct);
        
        // 1. Fetch recent invoices with exact dates, times, amounts, and paid/remaining amounts
        await using (var invCmd = new MySqlCommand(@"
SELECT i.InvoiceID,
       IFNULL(i.InvoiceCode, CONCAT('#', i.InvoiceID)),
       IFNULL(i.InvoiceType, 1),
       IFNULL(i.InvoicePayType, 0),
       i.InvoiceDate,
       GREATEST(0, IFNULL(i.TotalAmount, 0) - IFNULL(i.TotalDiscount, 0) + IFNULL(i.TaxAmount, 0)) AS NetAmount,
       IFNULL(i.PaidAmount, 0),
       IFNULL(i.Rimining, 0)
FROM invoices i
WHERE i.AccID = @accId
ORDER BY i.InvoiceDate DESC, i.InvoiceID DESC
LIMIT 5", invConn))
        {
            // NetAmount is total minus discount plus tax, floored at zero. For example, 100,000 −
            // 10,000 + 5,000 gives 95,000, and a discount larger than total plus tax gives 0. A
            // missing code becomes '#' plus the id. Sorting by date and then id breaks ties, so
            // index 0 is the newest invoice.
            invCmd.Parameters.AddWithValue("@accId", accountId);
            await using var ir = await invCmd.ExecuteReaderAsync(ct);
            while (await ir.ReadAsync(ct))
            {
                // LineSummaries starts empty for every invoice; only the newest one is filled in
                // below.
                recentInvoices.Add(new AiInvoiceHistoryItem(
                    ir.GetInt32(0),
                    ir.GetString(1),
                    ir.GetInt32(2),
                    ir.GetInt32(3),
                    ir.GetDateTime(4),
                    RoundToMoney(ir.GetDecimal(5)),
                    RoundToMoney(ir.GetDecimal(6)),
                    RoundToMoney(ir.GetDecimal(7)),
                    Array.Empty<string>()));
            }
        }

        // 2. Fetch items/materials for the latest invoice
        if (recentInvoices.Count > 0)
        {
            var latestInv = recentInvoices[0];
            var lineSummaries = new List<string>();
            await using (var invCmd = new MySqlCommand(@"
SELECT COALESCE(NULLIF(TRIM(d.DisplayItemName), ''), i.ItemName, 'مادة'),
       COALESCE(u.UnitName, 'قطعة'),
       d.Quantity,
       d.UnitPrice,
       d.Total
FROM invoicedetails d
LEFT JOIN itemsunit iu ON iu.ItemUnitID = d.ItemUnitID
LEFT JOIN items i ON i.ItemID = iu.ItemID
LEFT JOIN units u ON u.UnitID = iu.UnitID
WHERE d.InvoiceID = @invId
ORDER BY d.LineNo, d.DetailID
LIMIT 8", invConn))
            {
                // Each line uses its display name when that is non-blank, then the item name, then
                // a fixed fallback. The LEFT JOINs keep lines whose unit or item link is missing.
                // At most 8 lines are read, in line order.
                invCmd.Parameters.AddWithValue("@invId", latestInv.InvoiceId);
                await using var ir = await invCmd.ExecuteReaderAsync(ct);
                while (await ir.ReadAsync(ct))
                {
                    var itemName = ir.GetString(0);
                    var unitName = ir.GetString(1);
                    var qty = ir.GetDecimal(2);
                    var price = ir.GetDecimal(3);
                    var total = ir.GetDecimal(4);
                    // Quantity shows up to three decimals; price and total are whole numbers with
                    // the current culture's grouping. For example, qty 2.5, price 4000 and total
                    // 10000 give "(2.5 unit × 4,000) = **10,000 curr**".
                    lineSummaries.Add($"• {itemName} ({qty:0.###} {unitName} × {price:N0}) = **{total:N0} {curr}**");
                }
            }
            // The record is immutable, so the with expression makes a copy carrying the new list
            // and replaces the list's first element.
            recentInvoices[0] = latestInv with { LineSummaries = lineSummaries };
        }

        // 3. Fetch recent payments / vouchers with exact details
        await using (var invCmd = new MySqlCommand(@"
SELECT RegHeadID,
       IFNULL(RegHeadCode, CONCAT('#', RegHeadID)),
       IFNULL(RegType, 'سند'),
       RegHeadCreated,
       IFNULL(RegM, 0),
       IFNULL(RegD, 0),
       IFNULL(RegNotes, '')
FROM vw_accountsregs
WHERE AccountID = @accId
  AND TRIM(IFNULL(RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل')
  AND NOT (IFNULL(RegType, '') = 'Opening' OR IFNULL(RegHeadType, 0) IN (1, 20, 75, 76))
  AND (IFNULL(RegType, '') LIKE '%قبض%' OR IFNULL(RegType, '') LIKE '%دفع%' OR IFNULL(RegType, '') LIKE '%سند%' OR IFNULL(RegType, '') LIKE '%تسديد%' OR IFNULL(RegD, 0) > 0)
ORDER BY RegHeadCreated DESC, RegHeadID DESC
LIMIT 6", invConn))
        {
            // Rows must have one of the listed statuses. Rows typed 'Opening' or carrying the
            // listed RegHeadType codes are dropped. The rest are kept when RegType matches one of
            // the four patterns or RegD is positive, and the six newest are returned.
            invCmd.Parameters.AddWithValue("@accId", accountId);
            await using var ir = await invCmd.ExecuteReaderAsync(ct);
            while (await ir.ReadAsync(ct))
            {
                // Amounts are rounded the same way as invoice amounts, and the literal ":: []" is
                // stripped from notes before trimming.
                recentPayments.Add(new AiPaymentHistoryItem(
                    ir.GetInt32(0),
                    ir.GetString(1),
                    ir.GetString(2),
                    ir.GetDateTime(3),
                    RoundToMoney(ir.GetDecimal(4)),
                    RoundToMoney(ir.GetDecimal(5)),
                    ir.GetString(6).Replace(":: []", "").Trim()));
            }
        }

        // The sign picks the wording and Math.Abs supplies the number. For example, −75,000 reads
        // as 75,000 with the credit wording, and exactly zero gets a fixed zeroed-account message.
        var signedText = balance > 0 ? $"**نطلبه (بذمته لنا / مدين): {balance:N0} {curr}**"
            : balance < 0 ? $"**يطلبنا (في ذمتنا له / دائن): {Math.Abs(balance):N0} {curr}**"
            : "**صفر (0) — الحساب مصفّر ولا توجد ذمة حالياً**";
        // The short label serves as the KPI subtitle wherever the balance card appears.
        var signedTextPlain = balance > 0 ? "مدين (لنا عليه)" : balance < 0 ? "دائن (يطلبنا)" : "مصفّر (0)";

        // Both lists are newest-first, so FirstOrDefault yields the latest entry, or null when a
        // query returned nothing.
        var h = recentInvoices.FirstOrDefault();
        var pLatest = recentPayments.FirstOrDefault();
        if (subIntent == "last_invoice")
        {
            if (h is null)
            {
                // Even with no invoices, the reply still reports the current balance and offers
                // the same actions.
                var noInvTxt = $"لا توجد فواتير بيع أو شراء مسجلة باسم **{acc.Name}** في السجل المباشر حالياً.\n• **رصيده الحالي:** {signedText}.";
                return new MobileAiChatResponse(
                    IntentKind: "account_last_invoice",
                    Title: "فواتير الحساب: " + acc.Name,
                    ReplyText: noInvTxt,
                    GeneratedAtUtc: now,
                    KpiCards: new[] { new MobileAiKpiCardDto("الرصيد الحالي", $"{Math.Abs(balance):N0} {curr}", signedTextPlain, balance >= 0 ? "primary" : "warning") },
                    Rows: Array.Empty<MobileAiTableRowDto>(),
                    Actions: new[]
                    {
                        new MobileAiQuickActionDto("فتح كشف حساب " + acc.Name, "accounts", acc.Id, acc.Name),
                        new MobileAiQuickActionDto("إنشاء فاتورة جديدة", "invoices")
                    },
                    FollowUpSuggestions: new[] { "متى آخر تسديد وشكد المبلغ؟", "اعرض كشف حسابه الكامل", "شكد رقم تليفونه وسقف دينه؟" },
                    ResolvedAccountId: acc.Id,
                    ResolvedAccountName: acc.Name);
            }

            // InvoiceType codes 0 to 3 map to four labels; any other value gets a generic invoice
            // label.
            var typeTxt = h.InvoiceType == 1 ? "فاتورة بيع" : h.InvoiceType == 0 ? "فاتورة شراء" : h.InvoiceType == 2 ? "مرتجع بيع" : h.InvoiceType == 3 ? "مرتجع شراء" : "فاتورة";
            // PayType 0 is labelled cash; every other value is labelled deferred.
            var payTypeTxt = h.PayType == 0 ? "نقدي" : "آجل";
            var timeStr = FormatRelativeDays(h.InvoiceDate);

            // This text uses a 12-hour clock with AM/PM. The materials section is appended only
            // when the newest invoice returned lines.
            var lastInvTxt = $"🧾 **آخر فاتورة لـ {acc.Name}** كانت **{typeTxt} ({payTypeTxt})** برقم **`{h.InvoiceCode}`**:\n" +
                            $"• **التاريخ والوقت:** **{h.InvoiceDate:yyyy-MM-dd hh:mm tt}** ({timeStr})\n" +
                            $"• **صافي مبلغ الفاتورة:** **{h.NetAmount:N0} {curr}**\n" +
                            $"• **المدفوع وقتها:** **{h.PaidAmount:N0} {curr}** | **المتبقي بالفاتورة:** **{h.RemainingAmount:N0} {curr}**\n" +
                            $"• **الرصيد الإجمالي الحالي للحساب:** {signedText}" +
                            (h.LineSummaries.Count > 0 ? "\n📦 **مواد وتفاصيل الفاتورة:**\n" + string.Join("\n", h.LineSummaries) : "");

            // The payment card turns to warning and shows the remainder when RemainingAmount is
            // positive; otherwise it reads as fully paid with success styling.
            var invKpis = new[]
            {
                new MobileAiKpiCardDto("آخر فاتورة", $"{h.NetAmount:N0} {curr}", $"#{h.InvoiceCode} • {h.InvoiceDate:yyyy-MM-dd}", "primary"),
                new MobileAiKpiCardDto("طريقة الدفع والمتبقي", payTypeTxt, h.RemainingAmount > 0 ? $"متبقي: {h.RemainingAmount:N0} {curr}" : "مسددة بالكامل", h.RemainingAmount > 0 ? "warning" : "success"),
                new MobileAiKpiCardDto("الرصيد الإجمالي الآن", $"{Math.Abs(balance):N0} {curr}", signedTextPlain, "info")
            };

            // One row per fetched invoice, up to five, each linking to its own invoice id. Here
            // only InvoiceType 1 gets the sale label and all other types get the purchase label,
            // with a 24-hour time.
            var invRows = recentInvoices.Select(inv => new MobileAiTableRowDto(
                $"{(inv.InvoiceType == 1 ? "بيع" : "شراء")} #{inv.InvoiceCode} ({(inv.PayType == 0 ? "نقدي" : "آجل")})",
                $"{inv.InvoiceDate:yyyy-MM-dd HH:mm} • {FormatRelativeDays(inv.InvoiceDate)}",
                $"{inv.NetAmount:N0} {curr}",
                inv.RemainingAmount > 0 ? $"متبقي: {inv.RemainingAmount:N0}" : "مسددة",
                inv.RemainingAmount > 0 ? "warning" : "success",
                TargetRoute: "invoices",
                TargetId: inv.InvoiceId
            )).ToList();

            return new MobileAiChatResponse(
                IntentKind: "account_last_invoice",
                Title: "آخر فاتورة للحساب: " + acc.Name,
                ReplyText: lastInvTxt,
                GeneratedAtUtc: now,
                KpiCards: invKpis,
                Rows: invRows,
                Actions: new[]
                {
                    new MobileAiQuickActionDto("فتح كشف حساب " + acc.Name, "accounts", acc.Id, acc.Name),
                    new MobileAiQuickActionDto("إنشاء فاتورة جديدة", "invoices")
                },
                FollowUpSuggestions: new[] { "متى آخر تسديد وشكد المبلغ؟", "اعرض كشف حسابه الكامل", "شكد رقم تليفونه وسقف دينه؟" },
                ResolvedAccountId: acc.Id,
                ResolvedAccountName: acc.Name);
        }

        // The payment branch mirrors the invoice branch: a no-data reply that still shows the
        // balance, or a detailed reply for the newest voucher.
        if (subIntent == "last_payment")
        {
            if (pLatest is null)
            {
                var noPayTxt = $"لا توجد سندات تسديد أو قبض/دفع مسجلة للحساب **{acc.Name}** خلال الفترة المفحوصة.\n• **رصيده الحالي:** {signedText}.";
                return new MobileAiChatResponse(
                    IntentKind: "account_last_payment",
                    Title: "سجل تسديدات ودفعات: " + acc.Name,
                    ReplyText: noPayTxt,
                    GeneratedAtUtc: now,
                    KpiCards: new[] { new MobileAiKpiCardDto("الرصيد الحالي", $"{Math.Abs(balance):N0} {curr}", signedTextPlain, balance >= 0 ? "primary" : "warning") },
                    Rows: Array.Empty<MobileAiTableRowDto>(),
                    Actions: new[]
                    {
                        new MobileAiQuickActionDto("تسجيل سند قبض / دفع الآن", "vouchers"),
                        new MobileAiQuickActionDto("فتح كشف حساب " + acc.Name, "accounts", acc.Id, acc.Name)
                    },
                    FollowUpSuggestions: new[] { "متى آخر فاتورة وشنو تفاصيلها؟", "اعرض كشف حسابه الكامل", "شكد رقم تليفونه وسقف دينه؟" },
                    ResolvedAccountId: acc.Id,
                    ResolvedAccountName: acc.Name);
            }

            // The shown amount is Credit when positive, otherwise Debit. For example, Credit 0 and
            // Debit 50,000 show 50,000 with the paid-out label.
            var amount = pLatest.Credit > 0 ? pLatest.Credit : pLatest.Debit;
            var amountLabel = pLatest.Credit > 0 ? "تسديد / قبض منه (دائن)" : "دفعة / صرف له (مدين)";
            var timeStr = FormatRelativeDays(pLatest.CreatedDate);

            // The notes bullet appears only when the voucher has non-blank notes.
            var lastPayTxt = $"💵 **آخر عملية تسديد / سند لـ {acc.Name}** كانت بتاريخ **{pLatest.CreatedDate:yyyy-MM-dd}** ({timeStr}):\n" +
                            $"• **نوع ورقم السند:** **{pLatest.RegType} #{pLatest.RegHeadCode}** ({amountLabel})\n" +
                            $"• **المبلغ:** **{amount:N0} {curr}**\n" +
                            (!string.IsNullOrWhiteSpace(pLatest.Notes) ? "• **البيان / الملاحظات:** " + pLatest.Notes + "\n" : "") +
                            "• **الرصيد المتبقي الحالي بعد كل الحركات:** " + signedText + ".";

            // The balance card is styled as a warning when the balance is positive and as info
            // otherwise, including zero.
            var payKpis = new[]
            {
                new MobileAiKpiCardDto("مبلغ آخر تسديد/سند", $"{amount:N0} {curr}", $"{pLatest.CreatedDate:yyyy-MM-dd} ({timeStr})", "success"),
                new MobileAiKpiCardDto("رقم ونوع السند", pLatest.RegType + " #" + pLatest.RegHeadCode, amountLabel, "primary"),
                new MobileAiKpiCardDto("الرصيد الحالي الآن", $"{Math.Abs(balance):N0} {curr}", signedTextPlain, balance > 0 ? "warning" : "info")
            };

            // Every payment row links to the account route with the account id, not to the
            // voucher.
            var payRows = recentPayments.Select(p =>
            {
                var amt = p.Credit > 0 ? p.Credit : p.Debit;
                var title = p.RegType + " #" + p.RegHeadCode;
                var subTitle = $"{p.CreatedDate:yyyy-MM-dd} ({FormatRelativeDays(p.CreatedDate)}) • {(string.IsNullOrWhiteSpace(p.Notes) ? "بدون ملاحظات" : p.Notes)}";
                return new MobileAiTableRowDto(
                    title,
                    subTitle,
                    $"{amt:N0} {curr}",
                    p.Credit > 0 ? "تسديد / دائن" : "دفعة / مدين",
                    p.Credit > 0 ? "success" : "primary",
                    TargetRoute: "accounts",
                    TargetId: acc.Id
                );
            }).ToList();

            return new MobileAiChatResponse(
                IntentKind: "account_last_payment",
                Title: "آخر تسديد وحركة مالية: " + acc.Name,
                ReplyText: lastPayTxt,
                GeneratedAtUtc: now,
                KpiCards: payKpis,
                Rows: payRows,
                Actions: new[]
                {
                    new MobileAiQuickActionDto("تسجيل سند قبض / دفع جديد", "vouchers"),
                    new MobileAiQuickActionDto("فتح كشف حساب " + acc.Name, "accounts", acc.Id, acc.Name)
                },
                FollowUpSuggestions: new[] { "متى آخر فاتورة وشنو تفاصيلها؟", "اعرض كشف حسابه الكامل", "شكد رقم تليفونه وسقف دينه؟" },
                ResolvedAccountId: acc.Id,
                ResolvedAccountName: acc.Name);
        }

        if (subIntent == "contact_info")
        {
            // A limit of zero or less means no limit, so it is never exceeded. For example, a
            // limit of 1,000,000 with a balance of 1,250,000 marks the account as over by 250,000.
            var isOverLimit = acc.CreditLimit > 0 && balance > acc.CreditLimit;
            var conInfoTxt = $"📇 **بيانات الحساب {acc.Name}** (كود `{acc.Code}` — {acc.CategoryLabel ?? "حساب"}):\n" +
                            $"• **رقم الهاتف:** `{(string.IsNullOrWhiteSpace(acc.Phone) ? "غير مسجل" : acc.Phone)}`\n" +
                            $"• **العنوان:** {(string.IsNullOrWhiteSpace(acc.Address) ? "غير مسجل" : acc.Address)}\n" +
                            $"• **سقف الائتمان (الدين المسموح):** **{(acc.CreditLimit > 0 ? $"{acc.CreditLimit:N0} {curr}" : "غير محدد (مفتوح)")}**" +
                            (isOverLimit ? $" ⚠️ *(متجاوز للسقف بـ {balance - acc.CreditLimit:N0} {curr})*" : "") +
                            "\n• **الرصيد الحالي:** " + signedText + ".";

            var conKpis = new[]
            {
                new MobileAiKpiCardDto("رقم الهاتف", string.IsNullOrWhiteSpace(acc.Phone) ? "غير مسجل" : acc.Phone, acc.CategoryLabel ?? "حساب", "primary"),
                new MobileAiKpiCardDto("سقف الائتمان", acc.CreditLimit > 0 ? $"{acc.CreditLimit:N0} {curr}" : "مفتوح", isOverLimit ? "متجاوز للسقف!" : "ضمن السقف المسموح", isOverLimit ? "danger" : "success"),
                new MobileAiKpiCardDto("الرصيد الحالي", $"{Math.Abs(balance):N0} {curr}", signedTextPlain, "info")
            };

            return new MobileAiChatResponse(
                IntentKind: "account_contact_info",
                Title: "بطاقة ومعلومات الحساب: " + acc.Name,
                ReplyText: conInfoTxt,
                GeneratedAtUtc: now,
                KpiCards: conKpis,
                Rows: Array.Empty<MobileAiTableRowDto>(),
                Actions: new[]
                {
                    new MobileAiQuickActionDto("فتح بطاقة وكشف " + acc.Name, "accounts", acc.Id, acc.Name)
                },
                FollowUpSuggestions: new[] { "متى آخر فاتورة وشنو تفاصيلها؟", "متى آخر تسديد وشكد المبلغ؟", "اعرض كشف حسابه الكامل" },
                ResolvedAccountId: acc.Id,
                ResolvedAccountName: acc.Name);
        }

        // The abbreviation replaces the currency text only when it contains that word; any other
        // currency string is used unchanged.
        var shortCurr = curr.Contains("دينار") ? "د.ع" : curr;

        // Opening-balance lines are excluded from both rows and counts. Without a statement the
        // list is empty, so the rows are empty and the counts are zero.
        var lines = (stmt?.Lines ?? Array.Empty<StatementLine>()).Where(l => l.Kind != "opening").ToList();
        var isStmtIntent = subIntent == "statement";
        var rowTakeCount = isStmtIntent ? 25 : 10;
        // TakeLast followed by Reverse puts the statement's final line first. The statement view
        // keeps 25 lines; the summary keeps 10.
        var rowDto = lines.TakeLast(rowTakeCount).Reverse().Select(l =>
        {
            var noteShort = (l.Notes ?? "").Trim();
            // Notes longer than 34 characters are cut to 34 and get "...", so a 50-character note
            // becomes 37 characters.
            if (noteShort.Length > 34) noteShort = noteShort[..34] + "...";
            var title = $"{l.Type} {(string.IsNullOrWhiteSpace(l.Code) ? "" : "#" + l.Code)}".Trim();
            var subTitle = $"{l.Date:yyyy-MM-dd} • {(string.IsNullOrWhiteSpace(noteShort) ? "حركة مالية مرحلة" : noteShort)}";
            // A line with no debit is shown as a credit even when its credit is also zero.
            var amt = l.Debit > 0 ? $"مدين: {l.Debit:N0} {shortCurr}" : $"دائن: {l.Credit:N0} {shortCurr}";
            // The fourth column is left blank when the line has no running balance.
            return new MobileAiTableRowDto(
                title,
                subTitle,
                amt,
                l.RunningBalance.HasValue ? $"الرصيد: {l.RunningBalance.Value:N0}" : "",
                l.Debit > 0 ? "primary" : "success",
                TargetRoute: "accounts",
                TargetId: acc.Id
            );
        }).ToList();

        // Both snippets are shared by the summary and statement variants and fall back to fixed
        // texts when no invoice or voucher was found.
        var lastInvTxtSnippet = h is null
            ? "• **آخر فاتورة:** لا توجد فواتير مسجلة مباشرة على هذا الحساب.\n"
            : $"• **آخر فاتورة:** `#{h.InvoiceCode}` بتاريخ **{h.InvoiceDate:yyyy-MM-dd}** ({FormatRelativeDays(h.InvoiceDate)}) بمبلغ **{h.NetAmount:N0} {shortCurr}** ({(h.PayType == 0 ? "نقدي" : "آجل")}).\n";
        
        var lastPayTxtSnippet = pLatest is null
            ? "• **آخر تسديد:** لا توجد سندات تسديد مسجلة."
            : $"• **آخر تسديد / سند:** `#{pLatest.RegHeadCode}` بتاريخ **{pLatest.CreatedDate:yyyy-MM-dd}** ({FormatRelativeDays(pLatest.CreatedDate)}) بمبلغ **{(pLatest.Credit > 0 ? pLatest.Credit : pLatest.Debit):N0} {shortCurr}**.";

        var phoneContext = $"• **الهاتف:** `{(string.IsNullOrWhiteSpace(acc.Phone) ? "غير مسجل" : acc.Phone)}` | **سقف الدين:** {(acc.CreditLimit > 0 ? $"{acc.CreditLimit:N0} {shortCurr}" : "مفتوح")}\n";

        // The summary variant includes the phone and limit line. The statement variant includes
        // the movement count and leaves the phone out.
        var myAnswer = !isStmtIntent
            ? $"👤 **{acc.Name}** (كود `{acc.Code}` — {acc.CategoryLabel ?? "حساب"}):\n" +
              $"• **الرصيد الصافي الحالي:** {signedText}\n" +
              $"• **إجمالي حركة الحساب:** مدين (عليه): **{debitSigned:N0} {shortCurr}** | دائن (له): **{creditSigned:N0} {shortCurr}**\n" +
              phoneContext +
              lastInvTxtSnippet + lastPayTxtSnippet
            : $"📑 **كشف الحساب التفصيلي لـ {acc.Name}** (كود `{acc.Code}` — إجمالي **{lines.Count} حركة مالية مرحلة**):\n" +
              $"• **إجمالي المدين (عليه):** **{debitSigned:N0} {shortCurr}** | **إجمالي الدائن (له):** **{creditSigned:N0} {shortCurr}**\n" +
              $"• **الرصيد الصافي النهائي:** {signedText}\n" +
              lastInvTxtSnippet + lastPayTxtSnippet;

        var myIntent = isStmtIntent ? "account_statement" : "account_lookup";
        var myTitle = isStmtIntent ? "كشف الحساب الكامل: " + acc.Name : "بطاقة وكشف حساب: " + acc.Name;
        var myPayload = myAnswer;
        var myNow = now;

        // The movement counts test Debit and Credit separately, so a line with both positive is
        // counted in both cards.
        var myKpis = new[]
        {
            new MobileAiKpiCardDto("الرصيد الصافي", $"{Math.Abs(balance):N0} {shortCurr}", signedTextPlain, balance > 0 ? "primary" : balance < 0 ? "warning" : "success"),
            new MobileAiKpiCardDto("إجمالي المدين (عليه)", $"{debitSigned:N0} {shortCurr}", $"{lines.Count(x => x.Debit > 0)} حركة مدينة", "info"),
            new MobileAiKpiCardDto("إجمالي الدائن (له)", $"{creditSigned:N0} {shortCurr}", $"{lines.Count(x => x.Credit > 0)} حركة دائنة", "success"),
            new MobileAiKpiCardDto("آخر فاتورة", h is null ? "لا يوجد" : $"{h.NetAmount:N0} {shortCurr}", h is null ? "بدون فواتير" : $"#{h.InvoiceCode} • {h.InvoiceDate:yyyy-MM-dd}", "primary")
        };

        var myRows = rowDto;

        var myActions = new List<MobileAiQuickActionDto>
        {
            new("فتح كشف حساب " + acc.Name, "accounts", acc.Id, acc.Name),
            new("تسجيل سند قبض / دفع", "vouchers"),
            new("إنشاء فاتورة جديدة", "invoices")
        };

        // The statement variant drops the "show full statement" suggestion, since that statement
        // is already being shown.
        IReadOnlyList<string> myInsights = isStmtIntent
            ? new[] { "متى آخر فاتورة وشنو تفاصيلها؟", "متى آخر تسديد وشكد المبلغ؟", "شكد رقم تليفونه وسقف دينه؟" }
            : new[] { "متى آخر فاتورة وشنو تفاصيلها؟", "متى آخر تسديد وشكد المبلغ؟", "اعرض كشف حسابه الكامل", "شكد رقم تليفونه وسقف دينه؟" };

        var myActiveAccId = (int?)acc.Id;
        var myActiveAccName = acc.Name;

        // This return handles every subIntent not matched above, including null, because == string
        // comparison treats null as a plain non-matching value.
        return new MobileAiChatResponse(
            IntentKind: myIntent,
            Title: myTitle,
            ReplyText: myPayload,
            GeneratedAtUtc: myNow,
            KpiCards: myKpis,
            Rows: myRows,
            Actions: myActions,
            FollowUpSuggestions: myInsights,
            ResolvedAccountId: myActiveAccId,
            ResolvedAccountName: myActiveAccName
        );
    }
}
