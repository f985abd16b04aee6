/*
 * Answers one chat question from the mobile assistant in three stages. First come fixed replies
 * for greetings, thanks and capability questions. Next, a keyword parse yields an intent and an
 * account or item name, which drives lookups for the last invoice, the last voucher, a statement
 * with contact details, an item price, balances or stock. Anything left over goes to the
 * natural-language command parser at the end. Permissions are loaded once per call and are checked
 * at the entrance and again before any receivable or payable figure is shown. Structured replies
 * carry tags, follow-up actions and the dashboard summary, while short replies use the single-text
 * constructor.
 */
using System.Linq;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Every branch below either returns or falls through, so a question that no branch answers
    /// reaches the command parser after the lettered branches.
    /// </summary>
    public async Task<MobileAiChatResponse> AskSmartAssistantAsync(SessionUser user, MobileAiChatRequest request, CancellationToken ct)
    {
        var company = await GetCompanySummaryAsync(ct);
        // Permissions are resolved once here and reused by every gate and lookup below, so
        // statement and invoice queries apply the same rights as the checks in this method.
        var perms = await GetEffectivePermissionsAsync(user, ct);
        // The summary is built before the access check, which lets the denied reply below still
        // carry it.
        var summary = await DashboardAsync(perms, ct);

        // Both dashboard and assistant rights are required; lacking either one ends the call here.
        if (!perms.CanViewDashboard || !perms.CanUseAi)
        {
            var restrictedMsg = "### ⛔ عذراً، صلاحياتك الحالية لا تسمح بالوصول إلى المساعد الذكي أو لوحة التحكم.\nيرجى مراجعة مدير النظام في دقيق لتفعيل هذه الصلاحيات من إدارة الصلاحيات.";
            // The access_denied tag lets the client tell this refusal apart from an ordinary text
            // answer.
            return new MobileAiChatResponse(restrictedMsg, new List<string> { "access_denied" }, null, summary);
        }

        // A null query becomes empty and is trimmed. The trimmed text is kept for the parser,
        // while all keyword tests use the normalized copy.
        var query = request.Query?.Trim() ?? string.Empty;
        var normQuery = NormalizeArabicForSearch(query);
        
        // 1. محاولة لفهم الطلب كمحادثة عامة غنية ودودة (سلام، شكرًا، أنت شنو الخ)
        if (normQuery.Contains("سلام") || normQuery.Contains("هلا") || normQuery.Contains("مرحبا") || normQuery.Contains("خوش") || normQuery.Contains("خير امك"))
        {
            // These are substring tests on the normalized text, so any question that contains one
            // of these greeting words, even inside a longer request, gets this welcome and never
            // reaches the intent parser.
            var content = $"### 👋 مرحباً {user.FullName}!\nأهلاً بك في **المساعد الذكي** لنظام دقيق المحاسبي.\n\nأستطيع إدارة المعلومات المحاسبية والمالية بشكل عبقري وطبيعي — مثلاً اكتب لي:\n- «**شكد رصيد أحمد محمد؟**»، «**شكد على حسام؟**»، «**شكد يطلبنا المورد علي؟**»\n- «**متى آخر فاتورة وشنو أخذ بيها؟**» أو «**شوكت آخر تسديد سدد حسام؟**»\n- «**جبلي الكشف الكامل وينهي أرقام هواتفهن**»";
            return new MobileAiChatResponse(content);
        }

        // The same substring rule applies here, and greetings are tested first, so text holding
        // both a greeting and a thanks word gets the welcome.
        if (normQuery.Contains("شكرا") || normQuery.Contains("تسلم") || normQuery.Contains("يعطيك") || normQuery.Contains("الله يخليك"))
        {
            return new MobileAiChatResponse("العفو، ياريت دائماً بخدمتك! تسلم إيدك وشرفت تطبيق دقيق المحاسبي. 🌹");
        }

        // A capability question needs the what-word plus a do or can word. It is excluded when it
        // also mentions the last invoice or last payment, so those questions go on to the parser
        // instead.
        if (normQuery.Contains("شنو") && (normQuery.Contains("تسوي") || normQuery.Contains("تكدر")) && !normQuery.Contains("اخر فاتوره") && !normQuery.Contains("اخر تسديد"))
        {
            var content = "### 🤖 دقيق AI الذكي — مساعدك الشخصي الشامل والعبقري\n\nأنا مساعدك الذكي المتكامل الذي أقرأ قواعد البيانات محاسبياً بشكل حي، وأفهم اللهجة العراقية الطبيعية مهما كانت مكسرة. جرب اسألني:\nـ «**شكد رصيد سامر خليل؟**»، «**شكد على حسام؟**»، «**شكد يطلبنا المورد كريم الساعدي؟**»\nـ «**احجي لي شنو أخذ حسام بآخر فاتورة بيعة وبيش**» أو «**متى آخر فاتورة وتفاصيل الفاتورة**»\nـ «**شوكت آخر تسديد وشكد المبلغ المستلم من هدى الربيعي**»\nـ «**شكد باقي الصنف من الفروج المجمد مرتن والمشويات؟**»";
            return new MobileAiChatResponse(content);
        }

        // 2. تحليل الـ Intent عبر الذكاء الاصطناعي العبقري المطور وبدقة متناهية للهجات
        var intent = ParseConversationalAiQuery(query, normQuery);

        // Each lettered branch tests the parsed intent and needs a non-empty EntityName, except
        // the balance branch, whose aggregate reports run without one. A branch that finds nothing
        // and is not strict does not return, so control moves on to later branches and then to the
        // command parser.
        if (intent.Intent != "none")
        {
            // A) تفاصيل آخر فاتورة مباشرة مع طبع أمر الفاتورة البيعية أو الشرائية
            if (intent.Intent == "last_invoice" && !string.IsNullOrEmpty(intent.EntityName))
            {
                // RoleHint biases the ranking toward suppliers or customers. A null result means
                // no candidate scored, even after the wide fallback scan.
                var account = await FindBestMatchingAccountAsync(intent.EntityName, intent.RoleHint, ct);
                if (account != null)
                {
                    var detailed = await AccountStatementDetailedAsync(account.Id, perms, ct);
                    // Only statement lines whose category equals the invoice label are kept.
                    // First() is treated as the latest, so this relies on the statement listing
                    // its newest entries first.
                    var invoices = detailed.Items.Where(x => x.Category == "فاتورة").ToList();
                    if (invoices.Count > 0)
                    {
                        var latest = invoices.First();
                        // Line items are fetched by the invoice's ReferenceId, using the same
                        // permissions as the statement.
                        var items = await InvoiceItemsAsync(latest.ReferenceId, perms, ct);
                        // An account counts as a supplier when its category label contains the
                        // supplier word or its code begins with 232; otherwise the invoice is
                        // labelled a sale.
                        var typeLabel = account.CategoryLabel?.Contains("مورد") == true || account.Code.StartsWith("232") ? "فاتورة الشراء" : "فاتورة بيع";
                        var typeLabelFull = account.CategoryLabel?.Contains("مورد") == true || account.Code.StartsWith("232") ? "Purchase Invoice" : "Sales Invoice";
                        
                        // At most five items are listed, joined by commas, with quantity to one
                        // decimal and total without decimals. For example, an invoice with seven
                        // lines shows only its first five.
                        var itemsSummary = items.Count > 0
                            ? string.Join(", ", items.Take(5).Select(it => $"🔹 {it.ItemName} (×{it.Quantity:N1}) بمبلغ {it.Total:N0} د.ع"))
                            : "لا توجد أصناف مسجلة";
                        
                        // The invoice number falls back to ReferenceId when no raw reference
                        // number exists. The balance shown is the account's current balance from
                        // the lookup, not a figure derived from this invoice.
                        var msg = $"### 📄 تفاصيل آخر فاتورة {typeLabel} لـ **{account.Name}**\n" +
                                  $"- **التاريخ**: `{latest.EntryDate}` ({latest.DisplaySubtitle})\n" +
                                  $"- **رقم الفاتورة**: `{latest.ReferenceNoRaw ?? latest.ReferenceId}`\n" +
                                  $"- **أخذ ( Debit )**: **{latest.Debit:N0} د.ع** | **دفع ( Credit )**: **{latest.Credit:N0} د.ع**\n" +
                                  $"- **المواد والأصناف المسجلة في الفاتورة**: {itemsSummary}\n" +
                                  $"- **رصيد الحساب الحالي بعد الفاتورة**: **{account.Balance:N0} د.ع**\n\n" +
                                  $"*يمكنك طلب الكشف الكامل لطباعة كافة الفواتير الشرائية والبيعية بدون أي إضافات أخرى.*";
                        
                        // Action payloads are prefix:value strings. The invoice preview carries
                        // the ReferenceId, the statement carries the account Id and the invoice
                        // list search carries the account name.
                        var actions = new List<FinancialActionDto>
                        {
                            new("view_last_invoice", "🧾 طباعة أمر الفاتورة بالتفصيل", $"preview-sales:{latest.ReferenceId}"),
                            new("view_account_statement", "📊 كشف حساب " + account.Name, $"account:{account.Id}"),
                            new("view_all_invoices", "📃 جميع فواتير " + account.Name, $"search-accounts:{account.Name}")
                        };
                        
                        // The tags are the reply kind followed by the matched account name.
                        return new MobileAiChatResponse(msg, new List<string> { "latest_invoice_details", account.Name }, actions, summary);
                    }
                    else
                    {
                        // An account with no invoice lines ends the call with a short reply,
                        // whereas the payment branch below falls through when it finds no
                        // vouchers.
                        var msg = $"ما طلعت لي أي فاتورة لـ **{account.Name}** حالياً.";
                        return new MobileAiChatResponse(msg);
                    }
                }
                else if (intent.Strict)
                {
                    // Strict is set by the parser when the question carried account-type keywords,
                    // so a clear account question with an unknown name gets this reply instead of
                    // falling through.
                    return new MobileAiChatResponse($"💡 نعتذر منك، لم أستطع العثور على أي زبون أو مورد باسم «{intent.EntityName}». يرجى التأكد من اسم الحساب المسجل في النظام.");
                }
            }

            // B) تفاصيل آخر تسديد أو سند صرف وقبض
            if (intent.Intent == "last_payment" && !string.IsNullOrEmpty(intent.EntityName))
            {
                var account = await FindBestMatchingAccountAsync(intent.EntityName, intent.RoleHint, ct);
                if (account != null)
                {
                    var detailed = await AccountStatementDetailedAsync(account.Id, perms, ct);
                    // Vouchers are matched on the exact category text, so a statement line whose
                    // category is spelled differently is not picked up.
                    var payments = detailed.Items.Where(x => x.Category == "سند قبض أو صرف").ToList();
                    // With no voucher lines there is no else branch: nothing is returned, and the
                    // question falls through to the remaining branches and finally to the command
                    // parser.
                    if (payments.Count > 0)
                    {
                        var latest = payments.First();
                        // The same supplier test as in the invoice branch decides whether the
                        // voucher is described as a payment to a supplier or a receipt from a
                        // customer.
                        var typeLabel = account.CategoryLabel?.Contains("مورد") == true || account.Code.StartsWith("232") ? "سند صرف (تسديد) للمورد" : "سند قبض (تحصيل) من الزبون";
                        
                        // A voucher line normally fills only one side, so the larger of debit and
                        // credit is shown as the amount. For example, debit 0 and credit 250,000
                        // shows 250,000.
                        var msg = $"### 📑 تفاصيل آخر تسديد / سند قبض أو صرف لـ **{account.Name}**\n" +
                                  $"- **التاريخ**: `{latest.EntryDate}`\n" +
                                  $"- **نوع السند**: **{typeLabel}**\n" +
                                  $"- **رقم السند**: `{latest.ReferenceNoRaw ?? latest.ReferenceId}`\n" +
                                  $"- **المبلغ المدفوع/المستلم**: **{Math.Max(latest.Debit, latest.Credit):N0} د.ع**\n" +
                                  $"- **رصيد الحساب الحالي بعد الحركة**: **{account.Balance:N0} د.ع**\n\n" +
                                  $"*يمكنك طلب كشف حساب كامل لطباعة جميع السندات والحركات السابقة بوضوح تام.*";
                        
                        var actions = new List<FinancialActionDto>
                        {
                            new("view_account_statement", "📊 كشف حساب " + account.Name, $"account:{account.Id}"),
                            new("view_all_payments", "📃 جميع سندات " + account.Name, $"search-accounts:{account.Name}")
                        };
                        return new MobileAiChatResponse(msg, new List<string> { "latest_payment_details", account.Name }, actions, summary);
                    }
                }
                else if (intent.Strict)
                {
                    // Only strict questions reach this not-found reply; others continue to the
                    // later branches.
                    return new MobileAiChatResponse($"💡 نعتذر منك، لم أجد حساباً باسم «{intent.EntityName}» لطباعة آخر تسديد أو كشف حساب مطلوب.");
                }
            }

            // C) طباعة الكشف الكامل مع أرقام الهواتف
            if (intent.Intent == "statement" || intent.Intent == "contact_info")
            {
                // Statement and contact questions share this branch. Without a name nothing
                // happens here, and the question moves on.
                if (!string.IsNullOrEmpty(intent.EntityName))
                {
                    var account = await FindBestMatchingAccountAsync(intent.EntityName, intent.RoleHint, ct);
                    if (account != null)
                    {
                        var detailed = await AccountStatementDetailedAsync(account.Id, perms, ct);
                        // When no phone is stored, this placeholder text is what goes into the
                        // call and messaging action payloads below.
                        var phoneStr = !string.IsNullOrWhiteSpace(account.Phone) ? account.Phone : "لم يسجل رقم هاتف في دقيق";
                        var addressStr = !string.IsNullOrWhiteSpace(account.Address) ? account.Address : "غير مسجل";
                        // A credit limit of zero or less is reported as not set or open.
                        var creditStr = account.CreditLimit > 0 ? $"{account.CreditLimit:N0} د.ع" : "غير محدد أو مفتوح";
                        
                        // The first four statement lines are shown under the last-four heading,
                        // which again relies on newest-first order. Each line gives the date,
                        // category, reference and both sides.
                        var last4 = detailed.Items.Take(4).Select(x => $"🔸 `{x.EntryDate}` | {x.Category} ({x.ReferenceNoRaw ?? x.ReferenceId}) | مدين: {x.Debit:N0} د.ع | دائن: {x.Credit:N0} د.ع").ToList();
                        var historyStr = last4.Count > 0 ? string.Join("\n", last4) : "لا توجد أي حركات مالية مسجلة في كشف الحساب حالياً";
                        
                        var msg = $"### 📂 كشف الحساب الكامل والتفصيلي لـ **{account.Name}**\n" +
                                  $"- **الرمز المحاسبي**: `{account.Code}`\n" +
                                  $"- **رقم الهاتف الرسمي**: **{phoneStr}**\n" +
                                  $"- **العنوان**: {addressStr}\n" +
                                  $"- **سقف الائتمان / الدين**: **{creditStr}**\n" +
                                  $"- **رصيد الحساب الحالي**: **{account.Balance:N0} د.ع**\n\n" +
                                  $"#### 📋 آخر 4 حركات في كشف الحساب:\n" +
                                  $"{historyStr}";
                        
                        var actions = new List<FinancialActionDto>
                        {
                            new("view_account_statement", "📊 عرض كشف الحساب بالتفصيل السطري", $"account:{account.Id}"),
                            new("call_phone", "📞 اتصال هاتفي فوري", $"call:{phoneStr}"),
                            new("whatsapp", "💬 مراسلة واتساب رقم الحساب", $"whatsapp:{phoneStr}")
                        };
                        
                        // The tag here omits the account name, unlike the invoice and payment
                        // replies.
                        return new MobileAiChatResponse(msg, new List<string> { "account_statement_detailed" }, actions, summary);
                    }
                    else if (intent.Strict)
                    {
                        return new MobileAiChatResponse($"💡 نعتذر منك، لم أجد أي زبون أو مورد مسجل باسم «{intent.EntityName}» في قاعدة بيانات دقيق لطباعة كشف الحساب.");
                    }
                }
            }

            // D) الأسعار وكلف أصناف المخزون
            if (intent.Intent == "price" && !string.IsNullOrEmpty(intent.EntityName))
            {
                // The user's cost right is passed into the item lookup, which returns only the
                // first search hit or the first fallback match, with no ranking.
                var stock = await FindBestMatchingItemAsync(intent.EntityName, perms.CanViewCost, ct);
                if (stock != null)
                {
                    var saleStr = stock.SellingPrice.HasValue ? $"{stock.SellingPrice.Value:N0} د.ع" : "غير مسجل";
                    var wholesaleStr = stock.WholesalePrice.HasValue ? $"{stock.WholesalePrice.Value:N0} د.ع" : "غير مسجل";
                    // Missing prices show a not-recorded label, and a missing average cost shows
                    // the hidden label rather than a number.
                    var costStr = stock.AverageCost.HasValue ? $"{stock.AverageCost.Value:N0} د.ع" : "خفي";
                    
                    var msg = $"### 💰 بيش و سعر الصنف: **{stock.Name}**\n" +
                              $"- **سعر الجملة**: **{wholesaleStr}**\n" +
                              $"- **سعر المفرد / البيع**: **{saleStr}**\n" +
                              $"- **الكلفة المتوسطة للوحدة**: {costStr}\n" +
                              $"- **أقل كمية للتنبيه**: {stock.MinimumQuantity:N0}\n\n" +
                              $"*يمكنك أيضاً سؤالي: «شكد باقي من هذا الصنف؟» أو «كم يباع لي هي السعر بالتفصيل؟»*";
                    
                    var actions = new List<FinancialActionDto>
                    {
                        new("search_item", "🔎 تفاصيل صنف " + stock.Name, $"search-stock:{stock.Name}"),
                        new("check_stock_quantity", "📦 كشف حركات المخزون", $"search-stock:{stock.Name}")
                    };
                    // Both follow-up actions search stock by the item name, not by an id.
                    return new MobileAiChatResponse(msg, new List<string> { "item_price", stock.Name }, actions, summary);
                }
                else if (intent.Strict)
                {
                    // Only strict questions get this reply. A miss on a non-strict question drops
                    // through to the balance and stock checks and then to the command parser.
                    return new MobileAiChatResponse($"💡 نعتذر منك، لم نتمكن من العثور على صنف أو مادة اسمها «{intent.EntityName}» في المخزن.");
                }
            }

            // E) الأرصدة والذمم المدينة والدائنة الشاملة مع صلاحيات الوصول للرؤية
            if (intent.Intent == "balance")
            {
                // Both flags come from plain substring tests on the whole normalized question and
                // can both be true; the debtor checks run first in each part below.
                var isCreditorQuestion = normQuery.Contains("دائن") || normQuery.Contains("علينا") || normQuery.Contains("يطلبنا") || normQuery.Contains("مورد");
                // The supplier and customer words count here as well, so a question naming the
                // role can select a side even without a debt word.
                var isDebtorQuestion = normQuery.Contains("مدين") || normQuery.Contains("لنا") || normQuery.Contains("نطلب") || normQuery.Contains("زبون") || normQuery.Contains("عميل");

                // 1. الاستعلام عن رصيد حساب شخص أو شركة معينة باسمه
                if (!string.IsNullOrEmpty(intent.EntityName) && intent.EntityName.Length >= 2 && !LooksLikeGeneralExecutiveQuestion(normQuery))
                {
                    // This named lookup needs a name of at least two characters and a question
                    // without any general-report keyword. For example, a name question that also
                    // contains the word for today is treated as general and goes to the aggregate
                    // reports.
                    var account = await FindBestMatchingAccountAsync(intent.EntityName, intent.RoleHint, ct);
                    if (account != null)
                    {
                        // Rights are checked against the found account's category before any
                        // figure is revealed, so a user without receivable rights cannot read a
                        // customer balance by asking for it by name.
                        if ((account.CategoryLabel?.Contains("زبون") == true || account.CategoryLabel?.Contains("عميل") == true) && !perms.CanViewReceivables)
                        {
                            return new MobileAiChatResponse($"⛔ عذراً، صلاحياتك الحالية لا تسمح لك بالاطلاع على الذمم المدينة أو حسابات الزبائن.\nيرجى مراجعة مدير النظام لتفعيل صلاحية «الذمم المدينة» لك.");
                        }

                        // Suppliers are recognised by the same label-or-232 test used in the
                        // invoice branch, and the payable right is checked before any figure is
                        // shown.
                        if ((account.CategoryLabel?.Contains("مورد") == true || account.Code.StartsWith("232")) && !perms.CanViewPayables)
                        {
                            return new MobileAiChatResponse($"⛔ عذراً، صلاحياتك الحالية لا تسمح لك بالاطلاع على ذمم الموردين (الدائنون).\nيرجى مراجعة مدير النظام لتفعيل صلاحية «ذمم الموردين» لك.");
                        }

                        if (isDebtorQuestion)
                        {
                            // Balances are signed: a positive balance means the account owes us,
                            // and a negative one means we owe it. A debtor question on a zero or
                            // negative balance gets the cleared reply.
                            if (account.Balance <= 0)
                            {
                                return new MobileAiChatResponse($"حالياً الحساب **{account.Name}** رصيده **صفر** (مبرئ الذمة)، ولا يوجد له أي دين أو مبلغ لنطلبه.");
                            }
                            else
                            {
                                var msgObj = $"💰 رصيد الزبون/العميل **{account.Name}** هو: **{account.Balance:N0} د.ع** (مدين)";
                                var actionsObj = new List<FinancialActionDto> { new("view_account_statement", "📊 عرض كشف حساب " + account.Name, $"account:{account.Id}") };
                                return new MobileAiChatResponse(msgObj, new List<string> { "account_balance_query", account.Name }, actionsObj, summary);
                            }
                        }

                        if (isCreditorQuestion)
                        {
                            // For a creditor question only a negative balance is reported as owed,
                            // and it is shown as an absolute amount. For example, −1,200,000
                            // appears as 1,200,000 credit.
                            if (account.Balance >= 0)
                            {
                                return new MobileAiChatResponse($"حالياً الحساب **{account.Name}** رصيده **صفر** ولا يوجد له أي التزامات لنطلبه كالارادات أو هو مدين لنا.");
                            }
                            else
                            {
                                var msgObj = $"💱 رصيد المورد/الدائن **{account.Name}** هو: **{Math.Abs(account.Balance):N0} د.ع** (دائن) المستحق سداده لهم.";
                                var actionsObj = new List<FinancialActionDto> { new("view_account_statement", "📊 عرض كشف حساب " + account.Name, $"account:{account.Id}") };
                                return new MobileAiChatResponse(msgObj, new List<string> { "account_balance_query", account.Name }, actionsObj, summary);
                            }
                        }

                        // When neither flag is set, the balance is shown with its stored sign and
                        // the account code, plus the phone when one is recorded.
                        var msgAcc = $"💰 رصيد حساب **{account.Name}** ({account.Code}) حالياً: **{account.Balance:N0} د.ع**";
                        if (!string.IsNullOrWhiteSpace(account.Phone))
                        {
                            msgAcc += $"\n📞 رقم الهاتف المسجل: `{account.Phone}`";
                        }
                        var actionsAcc = new List<FinancialActionDto>
                        {
                            new("view_account_statement", "📊 عرض كشف حساب " + account.Name, $"account:{account.Id}")
                        };
                        return new MobileAiChatResponse(msgAcc, new List<string> { "account_balance_query", account.Name }, actionsAcc, summary);
                    }
                    else if (intent.Strict)
                    {
                        // A non-strict miss skips this reply and continues to the aggregate checks
                        // below, so a failed name lookup can still produce a receivables or
                        // payables report.
                        return new MobileAiChatResponse($"💡 نعتذر منك، لم أجد أي حساب أو زبون باسم «{intent.EntityName}» في قاعدة بيانات دقيق.");
                    }
                }

                // 2. تحليل ذمم الزبائن المدينة (Debts) - تأمين مطلق للصلاحيات
                if (isDebtorQuestion)
                {
                    // The aggregate report needs its own permission check, because no account
                    // category exists here to test.
                    if (!perms.CanViewReceivables)
                    {
                        return new MobileAiChatResponse($"⛔ عذراً، صلاحياتك الحالية لا تسمح لك بالاطلاع على الذمم المدينة أو حسابات الزبائن.\nيرجى مراجعة مدير النظام لتفعيل صلاحية «الذمم المدينة» لك.");
                    }

                    // Only the first page of up to 600 accounts in the customers scope is read, so
                    // both the top list and the total cover that page alone.
                    var accs = await AccountsAsync(null, 1, 600, false, ct, "customers", false);
                    var items = accs.Items ?? new List<AccountSummary>();
                    // Accounts must also carry a customer or client label and a positive balance.
                    // The four largest by amount are listed.
                    var debtors = items
                        .Where(x => (x.CategoryLabel?.Contains("زبون") == true || x.CategoryLabel?.Contains("عميل") == true) && x.Balance > 0)
                        .OrderByDescending(x => Math.Abs(x.Balance))
                        .Take(4)
                        .ToList();
                    
                    // The total sums the same filtered set. For example, balances of 500,000,
                    // 300,000 and −50,000 give 800,000, because the negative one is excluded.
                    var actualTotalReceivables = items
                        .Where(x => (x.CategoryLabel?.Contains("زبون") == true || x.CategoryLabel?.Contains("عميل") == true) && x.Balance > 0)
                        .Sum(x => x.Balance);

                    if (debtors.Count > 0)
                    {
                        var list = string.Join("\n", debtors.Select(a => $"- **{a.Name}**: {a.Balance:N0} د.ع" + (!string.IsNullOrWhiteSpace(a.Phone) ? $" | 📞 الهاتف: `{a.Phone}`" : "")));
                        var msgObj = $"📈 تقرير الذمم المدينة والمستحقات على الزبائن:\n" +
                                  $"- إجمالي مستحقات دكتنا لدى الزبائن: **{actualTotalReceivables:N0} د.ع**\n\n" +
                                  $"أكبر المبالغ المستحقة لنا: \n{list}";
                        // The second action targets the largest debtor by name. First() cannot
                        // fail here, because the list was just checked to be non-empty.
                        var actionsObj = new List<FinancialActionDto>
                        {
                            new("view_receivables", "📈 كشف أعمار الديون التفصيلي", "/dashboard-commands"),
                            new("view_statement", "👤 كشف حركات أكبر زبون مدين", $"client:{debtors.First().Name}")
                        };
                        return new MobileAiChatResponse(msgObj, new List<string> { "receivables_analysis" }, actionsObj, summary);
                    }
                    // This reply is reached when no labelled customer on the fetched page has a
                    // positive balance.
                    return new MobileAiChatResponse("الحمد لله يا باشا، ما عندنا أي مبالغ مستحقة أو ديون مدينة لنا حالياً! 👌");
                }

                // 3. تحليل التزاماتنا للموردين (Payables) - تأمين مطلق للصلاحيات
                if (isCreditorQuestion)
                {
                    // This mirrors the receivables report, using the payable right, the suppliers
                    // scope and a 600-account page.
                    if (!perms.CanViewPayables)
                    {
                        return new MobileAiChatResponse($"⛔ عذراً، صلاحياتك الحالية لا تسمح لك بالاطلاع على ذمم الموردين (الدائنون).\nيرجى مراجعة مدير النظام لتفعيل صلاحية «ذمم الموردين» لك.");
                    }

                    var accs = await AccountsAsync(null, 1, 600, false, ct, "suppliers", false);
                    var items = accs.Items ?? new List<AccountSummary>();
                    // Suppliers are recognised by label or by a code beginning 232, and only
                    // negative balances count as amounts we owe.
                    var creditors = items
                        .Where(x => (x.CategoryLabel?.Contains("مورد") == true || x.Code?.StartsWith("232") == true))
                        .Where(x => x.Balance < 0)
                        .OrderByDescending(x => Math.Abs(x.Balance))
                        .Take(4)
                        .ToList();
                    
                    // Absolute values are summed, so the payable total is reported as a positive
                    // amount.
                    var actualTotalPayables = items
                        .Where(x => (x.CategoryLabel?.Contains("مورد") == true || x.Code?.StartsWith("232") == true))
                        .Where(x => x.Balance < 0)
                        .Sum(x => Math.Abs(x.Balance));

                    if (creditors.Count > 0)
                    {
                        var list = string.Join("\n", creditors.Select(a => $"- **{a.Name}**: {Math.Abs(a.Balance):N0} د.ع" + (!string.IsNullOrWhiteSpace(a.Phone) ? $" | 📞 الهاتف: `{a.Phone}`" : "")));
                        var msgObj = $"💱 تقرير التزاماتنا وديون الموردين الدائنة:\n" +
                                  $"- إجمالي المبالغ الدائنة التي علينا للموردين: **{actualTotalPayables:N0} د.ع**\n\n" +
                                  $"أكبر التزاماتنا المستحقة للموردين: \n{list}";
                        var actionsObj = new List<FinancialActionDto>
                        {
                            new("view_payables", "📉 تحليل أعمار الديون الدائنة", "/dashboard-commands"),
                            new("view_supplier", "👤 كشف حركات أكبر مورد دائن لنا", $"supplier:{creditors.First().Name}")
                        };
                        return new MobileAiChatResponse(msgObj, new List<string> { "payables_analysis" }, actionsObj, summary);
                    }
                    return new MobileAiChatResponse("ما عندنا أي التزامات مستحقة للموردين حالياً (الدوائن تسددت بالكامل). 👌");
                }
            }

            // F) الجرد والمخزون والبحث عن المواد
            if ((intent.Intent == "stock" || intent.Intent == "auto") && !string.IsNullOrEmpty(intent.EntityName))
            {
                // The auto value is accepted by the outer test, but only the stock intent leads to
                // a lookup inside.
                if (intent.Intent == "stock")
                {
                    // If no stock item is found, nothing is returned, and the question ends at the
                    // natural-language command parser.
                    var stock = await FindBestMatchingItemAsync(intent.EntityName, perms.CanViewCost, ct);
                    if (stock != null)
                    {
                        // A negative quantity is shown with a shortage note rather than clamped to
                        // zero.
                        var qtyStr = stock.CurrentQuantity < 0 ? $"**{stock.CurrentQuantity:N1}** (نواقص/سالب)" : $"**{stock.CurrentQuantity:N1}** متوفرة";
                        // A null barcode is shown as a dash.
                        var msg = $"📦 مخزون {stock.Name} في **{stock.StoreName}**:\n" +
                                  $"- الكمية: {qtyStr}\n" +
                                  $"- حد إعادة الطلب: {stock.MinimumQuantity:N0}\n" +
                                  $"- الباركود: `{stock.Barcode ?? "—"}`";
                        
                        var actions = new List<FinancialActionDto>
                        {
                            new("search_item", "🔎 تفاصيل صنف " + stock.Name, $"search-stock:{stock.Name}"),
                            new("check_stock_quantity", "📦 كشف المخزون", "/dashboard-commands")
                        };
                        return new MobileAiChatResponse(msg, new List<string> { "stock_query", stock.Name }, actions, summary);
                    }
                }
            }
        }

        // 3. تحليل الأوامر التنفيذية وتطبيق الميزة السحرية (اكتب للذكاء الاصطناعي بشكل طبيعي)
        return await ParseAndExecuteNaturalLanguageCommandAsync(user, query, normQuery);
    }
}
