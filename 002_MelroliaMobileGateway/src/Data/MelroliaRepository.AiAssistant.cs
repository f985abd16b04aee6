/*
 * Answers a mobile user's chat question about the business by running a fixed sequence of checks,
 * each of which either returns a finished MobileAiChatResponse or passes the question on to the
 * next. It first works out a conversation context (an account or an item unit) from the request or
 * from the user's entry in _aiSessions, and answers follow-up questions against that entity. It
 * then tries to match a named account or item, then keyword groups (install guide, feature guides,
 * packaging stock, journal audit, cash, debts, statements, top customers, profit, inventory), then
 * a last free-text entity search, and finally a sales summary. Data-backed branches check the
 * caller's effective permissions first and may return a denial response instead. When a newly
 * matched account or item produces a response, _aiSessions is overwritten for the user so the next
 * question can follow up on it.
 */
using BCrypt.Net;
using Melrolia.MobileGateway.Models;
using MySqlConnector;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// The first stage that returns decides the answer, so moving a block changes which reply a
    /// prompt with overlapping keywords gets. A null result from a response builder lets the flow
    /// continue to later stages instead of ending it.
    /// </summary>
    public async Task<MobileAiChatResponse> BuildOperationalAiResponseAsync(MobileAiChatRequest request, SessionUser user, CancellationToken ct)
    {
        // Message takes precedence over Prompt when it has any non-space text. A null Prompt
        // becomes an empty string, so prompt is never null after this line.
        var prompt = !string.IsNullOrWhiteSpace(request.Message) ? request.Message.Trim() : (request.Prompt ?? "").Trim();
        // An empty question is replaced by a fixed default asking for today's financial and
        // operational summary. That text then goes through the same matching as a typed question.
        if (string.IsNullOrWhiteSpace(prompt)) prompt = "ما هو الملخص المالي والتشغيلي اليوم؟";
        // Every keyword Contains check below is run against this normalized text. The raw prompt
        // is kept for ParseConversationalAiQuery and CleanEntityNameCandidate.
        var normalized = NormalizeArabicForSearch(prompt);

        // Loaded on every call, even when the chosen answer does not use it. It supplies the
        // currency name and the company name shown in the debts summary.
        var summary = await GetCompanySummaryAsync(ct);
        // perms decides which branches may answer, and through CanViewCostPrice whether cost
        // figures are included.
        var perms = await GetEffectivePermissionsAsync(user, ct);
        var curr = summary.CurrencyName;
        // One UTC timestamp serves as GeneratedAtUtc on every response and as the session
        // freshness and stamp time, so they all agree within a request.
        var now = DateTimeOffset.UtcNow;

        // 0. التحقق من سياق الذاكرة الحية (بطاقة المحادثة الحالية)
        _aiSessions.TryGetValue(user.Id, out var session);
        // A stored context older than 60 minutes since its UpdatedAtUtc is ignored for this
        // request. The entry stays in _aiSessions until a later match overwrites it.
        if (session != null && (now - session.UpdatedAtUtc).TotalMinutes > 60) // فقدان صلاحية الذاكرة بعد 60 دقيقة
        {
            session = null;
        }

        // Context sent with the request overrides the remembered one. Id and name fall back
        // independently, so a request that sends only ContextAccountId pairs it with the session's
        // AccountName.
        var activeAccountId = request.ContextAccountId ?? session?.AccountId;
        var activeAccountName = !string.IsNullOrWhiteSpace(request.ContextAccountName) ? request.ContextAccountName : session?.AccountName;

        // Item context resolves the same way, by item unit id and item name.
        var activeItemUnitId = request.ContextItemUnitId ?? session?.ItemUnitId;
        var activeItemName = !string.IsNullOrWhiteSpace(request.ContextItemName) ? request.ContextItemName : session?.ItemName;

        // تحليل النموذج المتقدم والمحادثة الذكية (هل هو سؤال متابعة أم طلب مستقل؟)
        var ctxParse = ParseConversationalAiQuery(prompt, normalized);
        // A remembered account is reused only when the parser marks the question as strict. A
        // missing or non-positive id counts as no context.
        if (activeAccountId.HasValue && activeAccountId.Value > 0 && ctxParse.Strict)
        {
            // الإبقاء على تتبع الحركات داخل نفس الحساب إلا إذا ذكر المستخدم اسم حساب آخر بوضوح تام
            bool isSwitchingToNewEntity = false;
            // Set when the question names a different existing account, which is then answered
            // instead of the active one.
            AccountSummary? switchCandidate = null;

            // Entity names shorter than 2 characters are ignored, which keeps the active account.
            if (!string.IsNullOrWhiteSpace(ctxParse.EntityName) && ctxParse.EntityName.Length >= 2)
            {
                var candidateNorm = NormalizeArabicForSearch(ctxParse.EntityName);
                var activeNorm = NormalizeArabicForSearch(activeAccountName ?? "");

                // Substring containment in either direction counts as the same entity. With an
                // active account "north store branch" and a named "north store", the name is
                // contained, so no database lookup runs and the active account stays. An empty
                // active name skips this test and forces a lookup.
                if (!string.IsNullOrWhiteSpace(activeNorm) && (activeNorm.Contains(candidateNorm) || candidateNorm.Contains(activeNorm)))
                {
                    isSwitchingToNewEntity = false;
                }
                else
                {
                    // The parser's role hint is passed along to narrow the account search.
                    switchCandidate = await FindBestMatchingAccountAsync(ctxParse.EntityName, ctxParse.RoleHint, ct);
                    // A match that resolves to the active account's own id is not treated as a
                    // switch.
                    if (switchCandidate != null && switchCandidate.Id != activeAccountId.Value)
                        isSwitchingToNewEntity = true;
                }
            }

            // Covers four cases: no name was given, the name matched the active account, the
            // lookup found nothing, or it found the same account.
            if (!isSwitchingToNewEntity)
            {
                // Any one of the three view permissions allows an account statement answer.
                if (!perms.CanViewAccounts && !perms.CanViewDashboard && !perms.CanViewSalesInvoices)
                    return BuildPermissionDeniedAiResponse("عرض كشف وحركات الحساب", now);

                // No preloaded account summary is passed for the remembered account. The session
                // entry is not rewritten here, so a follow-up does not move the 60-minute window
                // forward.
                var smartResp = await BuildSmartAccountConversationalResponseAsync(activeAccountId.Value, ctxParse.Intent, curr, now, ct, null);
                // A null response falls through to the later stages instead of returning.
                if (smartResp is not null)
                {
                    return ApplyRoleAwareAiAdvisor(smartResp);
                }
            }
            else if (switchCandidate != null)
            {
                if (!perms.CanViewAccounts && !perms.CanViewDashboard && !perms.CanViewSalesInvoices)
                    return BuildPermissionDeniedAiResponse("عرض كشف وحركات الحساب", now);

                // The matched AccountSummary is handed to the builder together with its id.
                var smartResp = await BuildSmartAccountConversationalResponseAsync(switchCandidate.Id, ctxParse.Intent, curr, now, ct, switchCandidate);
                if (smartResp is not null)
                {
                    // The new context remembers only the account. The item fields are set to null,
                    // so any earlier item context is dropped.
                    _aiSessions[user.Id] = new AiSessionMemory(switchCandidate.Id, switchCandidate.Name, null, null, smartResp.IntentKind, now);
                    // Returned as built, without going through ApplyRoleAwareAiAdvisor as the
                    // follow-up branch above does.
                    return smartResp;
                }
            }
        }

        // Item follow-ups need a positive remembered item unit id and a question the parser
        // classes as about an item. This block runs only when the account block above did not
        // return.
        if (activeItemUnitId.HasValue && activeItemUnitId.Value > 0 && ctxParse.IsItemQuestion)
        {
            bool isSwitchingToNewEntity = false;
            StockItem? switchCandidate = null;

            if (!string.IsNullOrWhiteSpace(ctxParse.EntityName) && ctxParse.EntityName.Length >= 2)
            {
                var candidateNorm = NormalizeArabicForSearch(ctxParse.EntityName);
                var activeNorm = NormalizeArabicForSearch(activeItemName ?? "");

                // Uses the same two-way containment rule as for accounts, applied to item names.
                if (!string.IsNullOrWhiteSpace(activeNorm) && (activeNorm.Contains(candidateNorm) || candidateNorm.Contains(activeNorm)))
                {
                    isSwitchingToNewEntity = false;
                }
                else
                {
                    // The item search receives CanViewCostPrice, the same flag later passed to
                    // AiItemLookupAsync.
                    switchCandidate = await FindBestMatchingItemAsync(ctxParse.EntityName, perms.CanViewCostPrice, ct);
                    // Switching compares ItemUnitId, so any match with a different unit id counts
                    // as a new entity.
                    if (switchCandidate != null && switchCandidate.ItemUnitId != activeItemUnitId.Value)
                        isSwitchingToNewEntity = true;
                }
            }

            if (!isSwitchingToNewEntity)
            {
                // Either inventory view or the right to create sales invoices allows item details
                // and prices.
                if (!perms.CanViewInventory && !perms.CanCreateSalesInvoice)
                    return BuildPermissionDeniedAiResponse("عرض تفاصيل وأسعار الصنف", now);

                // No preloaded StockItem is passed for the remembered item, only its unit id.
                var smartResp = await AiItemLookupAsync(activeItemUnitId.Value, ct, perms.CanViewCostPrice, null, curr, now);
                if (smartResp is not null)
                {
                    return ApplyRoleAwareAiAdvisor(smartResp);
                }
            }
            else if (switchCandidate != null)
            {
                if (!perms.CanViewInventory && !perms.CanCreateSalesInvoice)
                    return BuildPermissionDeniedAiResponse("عرض تفاصيل وأسعار الصنف", now);

                var smartResp = await AiItemLookupAsync(switchCandidate.ItemUnitId, ct, perms.CanViewCostPrice, switchCandidate, curr, now);
                if (smartResp is not null)
                {
                    // Remembering an item clears the account fields, so a later account follow-up
                    // needs a new match.
                    _aiSessions[user.Id] = new AiSessionMemory(null, null, switchCandidate.ItemUnitId, switchCandidate.Name, smartResp.IntentKind, now);
                    return smartResp;
                }
            }
        }

        // 3. تفاعل محاكاة مباشر لأسماء الحسابات بدون كلمات مفتاحية مثل "كشف" أو "حساب"
        if (!string.IsNullOrWhiteSpace(ctxParse.EntityName) && ctxParse.EntityName.Length >= 2)
        {
            // An EntityType of "auto" tries accounts first and items second. "account" or "item"
            // limits the search to that kind.
            var targetKind = ctxParse.EntityType;
            if (targetKind == "account" || targetKind == "auto")
            {
                // Without permission this lookup is skipped silently rather than answered with a
                // denial. The question can then still reach the item search or the keyword stages.
                if (perms.CanViewAccounts || perms.CanViewDashboard || perms.CanViewSalesInvoices)
                {
                    // Reached when no context block returned, for example on a first question that
                    // names a customer with no keyword.
                    var matchedAcc = await FindBestMatchingAccountAsync(ctxParse.EntityName, ctxParse.RoleHint, ct);
                    if (matchedAcc != null)
                    {
                        var smartResp = await BuildSmartAccountConversationalResponseAsync(matchedAcc.Id, ctxParse.Intent, curr, now, ct, matchedAcc);
                        if (smartResp is not null)
                        {
                            // A match starts a new conversation context stamped with now,
                            // replacing whatever was stored for this user.
                            _aiSessions[user.Id] = new AiSessionMemory(matchedAcc.Id, matchedAcc.Name, null, null, smartResp.IntentKind, now);
                            return smartResp;
                        }
                    }
                }
            }

            // With "auto", this runs only if the account search found nothing or its builder
            // returned null.
            if (targetKind == "item" || targetKind == "auto")
            {
                if (perms.CanViewInventory || perms.CanCreateSalesInvoice)
                {
                    var matchedItem = await FindBestMatchingItemAsync(ctxParse.EntityName, perms.CanViewCostPrice, ct);
                    if (matchedItem != null)
                    {
                        var smartResp = await AiItemLookupAsync(matchedItem.ItemUnitId, ct, perms.CanViewCostPrice, matchedItem, curr, now);
                        if (smartResp is not null)
                        {
                            _aiSessions[user.Id] = new AiSessionMemory(null, null, matchedItem.ItemUnitId, matchedItem.Name, smartResp.IntentKind, now);
                            return smartResp;
                        }
                    }
                }
            }

            // استجابات المتابعة والمحادثة المباشرة للحساب النشط (Follow-up)
            if (activeAccountId.HasValue && activeAccountId.Value > 0 && (targetKind == "account" || ctxParse.Strict))
            {
                // Falls back to the active account when the named entity matched nothing, provided
                // the parser typed the name as an account or marked the question strict. It denies
                // outright if the user lacks all three account permissions.
                if (!perms.CanViewAccounts && !perms.CanViewDashboard && !perms.CanViewSalesInvoices)
                    return BuildPermissionDeniedAiResponse("عرض كشف وحركات الحساب", now);

                var smartResp = await BuildSmartAccountConversationalResponseAsync(activeAccountId.Value, ctxParse.Intent, curr, now, ct, null);
                if (smartResp is not null)
                {
                    return ApplyRoleAwareAiAdvisor(smartResp);
                }
            }

            // Only an explicit account request gets the not-found reply. Unmatched "item" and
            // "auto" names fall through to the keyword stages below.
            if (targetKind == "account")
            {
                // The entity name is echoed into the title and reply text exactly as parsed.
                return ApplyRoleAwareAiAdvisor(new MobileAiChatResponse(
                    IntentKind: "account_not_found",
                    Title: "لم يتم العثور على حساب باسم «" + ctxParse.EntityName + "»",
                    ReplyText: "بحثت في دليل الحسابات والزبائن والموردين عن **«" + ctxParse.EntityName + "»** ولم أعثر على حساب مطابق لهذا الاسم.\n💡 **تأكد من كتابة جزء من الاسم الصحيح** (مثلاً الاسم الأول فقط) أو رقم الهاتف أو كود الحساب، أو افتح شاشة الحسابات للبحث السريع.",
                    GeneratedAtUtc: now,
                    KpiCards: Array.Empty<MobileAiKpiCardDto>(),
                    Rows: Array.Empty<MobileAiTableRowDto>(),
                    Actions: new[]
                    {
                        new MobileAiQuickActionDto("استعراض دليل الحسابات والزبائن", "accounts"),
                        new MobileAiQuickActionDto("تقرير الديون والذمم", "debts")
                    },
                    FollowUpSuggestions: new[]
                    {
                        "ما هي ديون الزبائن المستحقة لنا (الذمم المدينة)؟",
                        "ما هي التزاماتنا للموردين (الذمم الدائنة)؟",
                        "كم رصيد الصناديق والسيولة النقدية الآن؟"
                    }));
            }
        }

        // دليل ربط وتثبيت تطبيق الموبايل
        if (normalized.Contains("تثبيت") || normalized.Contains("ايفون") || normalized.Contains("ايباد") || normalized.Contains("سطح المكتب") || normalized.Contains("اختصار") ||
            normalized.Contains("ربط التطبيق") || normalized.Contains("ربط تطبيق") || normalized.Contains("ربط الموبايل") || normalized.Contains("دقيق موبايل") || normalized.Contains("تطبيق الموبايل") ||
            normalized.Contains("اقتران") || normalized.Contains("باركود الربط") || normalized.Contains("رمز qr") ||
            ((normalized.Contains("ربط") || normalized.Contains("اربط") || normalized.Contains("اشبك") || normalized.Contains("افتح")) &&
             (normalized.Contains("موبايل") || normalized.Contains("هاتف") || normalized.Contains("جوال") || normalized.Contains("تطبيق"))))
        {
            // Reached when the question mentions installing, linking or pairing, or combines a
            // connect or open verb with a mobile or app word. The guide is static text with no
            // permission check and no data lookup.
            return new MobileAiChatResponse(
                IntentKind: "guide_install",
                Title: "دليل ربط وتشغيل وتثبيت تطبيق «دقيق موبايل» بالنظام الرئيسي",
                ReplyText: "📱 **خطوات ربط وتشغيل تطبيق «دقيق موبايل» بالنظام المحاسبي الرئيسي:**\n1. **من الحاسوب الرئيسي (النظام المكتبي):** افتح شاشة **«ربط وإدارة تطبيق دقيق موبايل»** من الشريط العلوي، وتأكد أن حالة البوابة **«متصل ويعمل (Running)»** وأن الهاتف والحاسوب على نفس شبكة الـ Wi-Fi.\n2. **الربط عبر تطبيق الموبايل (QR Code):** من شاشة تسجيل الدخول في تطبيق الهاتف اضغط **«مسح رمز QR للربط السريع»** ووجّه الكاميرا نحو الباركود الظاهر في شاشة الحاسوب ليتم جلب عنوان الـ IP والمنفذ (`5078`) تلقائياً، ثم سجّل الدخول باسم المستخدم وكلمة المرور.\n3. **على الآيفون والآيباد (iOS / iPadOS):** افتح رابط البوابة في متصفح **Safari** ثم اضغط زر **مشاركة (⬆\uFE0F)** واختر **«إضافة إلى الشاشة الرئيسية (Add to Home Screen)»** ليظهر كأيقونة تطبيق مستقلة بملء الشاشة.\n4. **على الحاسوب واللابتوب (Desktop):** اضغط زر **«تثبيت التطبيق / اختصار سطح المكتب»** أعلى الشاشة لإنشاء أيقونة تطبيق مستقلة على سطح المكتب.",
                GeneratedAtUtc: now,
                KpiCards: new[]
                {
                    new MobileAiKpiCardDto("الربط السريع (QR)", "شاشة ربط الموبايل ⬅ مسح QR", "ضبط تلقائي لعنوان الخادم والمنفذ 5078", "primary"),
                    new MobileAiKpiCardDto("آيفون وآيباد وسطـح المكتب", "تثبيت كتطبيق مستقل (PWA)", "يعمل بملء الشاشة على جميع المقاسات", "success")
                },
                Rows: Array.Empty<MobileAiTableRowDto>(),
                Actions: new[]
                {
                    new MobileAiQuickActionDto("فتح نافذة التثبيت والاختصار", "install_app")
                },
                FollowUpSuggestions: new[]
                {
                    "كيف أضيف مادة جديدة أو خدمة مباشرة داخل الفاتورة؟",
                    "كيف تعمل ميزة مواد التعبئة والتغليف المرافقة للبيع؟",
                    "ما هو الوضع المالي للشركة من القوائم المالية؟"
                });
        }

        // شرح ميزة مواد التعبئة والتغليف المرافقة للبيع
        if (normalized.Contains("كيف") || normalized.Contains("طريقه") || normalized.Contains("شرح") || normalized.Contains("ميزة") || normalized.Contains("ميزه"))
        {
            // Needs both a how, explain or feature word from the test above and a packaging word.
            // A packaging question without such a word skips this guide and reaches the packaging
            // stock answer further down.
            if (normalized.Contains("تغليف") || normalized.Contains("علاكه") || normalized.Contains("علاكة") || normalized.Contains("كارتون") || normalized.Contains("مرافقه"))
            {
                return new MobileAiChatResponse(
                    IntentKind: "guide_packaging",
                    Title: "ميزة مواد التعبئة والتغليف والمستهلكات المرافقة للبيع",
                    ReplyText: "صُممت ميزة **مواد التعبئة والتغليف** في نظام «دقيق» لمعالجة المواد التي تُصرف مع المبيعات مجاناً للزبون ولكن لها كلفة شراء ومخزون حقيقي (مثل: علاكة فاخرة مطبوعة بكلفة 1,000 د.ع، كارتون تعبئة، علب تغليف):\n1. **عند تعريف الصنف أو الإدخال السريع:** فعّل خيار **«☐ مادة تعبئة وتغليف مرافقة للبيع (سعر بيع 0)»** ليقوم النظام تلقائياً بتصنيفها ضمن مجموعة `مواد التعبئة والتغليف` وتصفير سعر بيعها مع حفظ كلفة شرائها.\n2. **أثناء البيع (الفاتورة المتقدمة / الكاشير / الموبايل):** بمجرد إضافة المادة للفاتورة تنزل بسعر بيع `0` وتُعلّم آلياً كمنصرف تعبئة/هدية، فتخصم الكمية من المخزن وتُحمّل كلفتها الفعلية (FIFO/المتوسط) على حساب **مصاريف الهدايا والتغليف (3643)** بدلاً من تضخيم كلفة البضاعة المباعة.\n3. **في الطباعة:** يمكنك إظهارها أو إخفاؤها من وصل الزبون عبر إعداد `إخفاء مواد التعبئة والتغليف والهدايا المجانية في طباعة الفاتورة`.",
                    GeneratedAtUtc: now,
                    KpiCards: new[]
                    {
                        new MobileAiKpiCardDto("سعر البيع للزبون", "0 د.ع (مجاني)", "لا يزيد إجمالي الفاتورة على الزبون", "primary"),
                        new MobileAiKpiCardDto("الأثر المخزني والمحاسبي", "خصم مخزني + إثبات كلفة", "يُرحّل لحساب مصاريف التغليف والهدايا 3643", "success")
                    },
                    Rows: Array.Empty<MobileAiTableRowDto>(),
                    Actions: new[]
                    {
                        new MobileAiQuickActionDto("فتح الإدخال السريع للأصناف", "quick_items"),
                        new MobileAiQuickActionDto("إنشاء فاتورة مبيعات", "invoices")
                    },
                    FollowUpSuggestions: new[]
                    {
                        "ما هي أرصدة وكلف مواد التعبئة والتغليف؟",
                        "كيف أضيف مادة جديدة أو خدمة مباشرة داخل الفاتورة؟",
                        "ما هو ملخص مبيعات وتحصيلات اليوم؟"
                    });
            }
        }

        // شرح إضافة مادة جديدة أو بند خدمي داخل الفاتورة
        if (normalized.Contains("كيف") || normalized.Contains("طريقه") || normalized.Contains("شرح"))
        {
            // Any how or explain question that mentions invoice, line, quick, service, loading or
            // transport lands here. Because this test is broad, the packaging guide must stay
            // above it so "how" questions about packaging reach their own guide.
            if (normalized.Contains("فاتوره") || normalized.Contains("سطر") || normalized.Contains("سريع") || normalized.Contains("خدمه") || normalized.Contains("تحميل") || normalized.Contains("نقل"))
            {
                return new MobileAiChatResponse(
                    IntentKind: "guide_inline_item",
                    Title: "إضافة مادة جديدة أو بند خدمي مباشرة داخل الفاتورة",
                    ReplyText: "يوفر نظام «دقيق» **4 أساليب متكاملة ومحكمة** لإضافة مادة غير مسجلة أو بند خدمي (مثل أجور نقل/تحميل) أثناء تحرير الفاتورة دون ضياع الوقت:\n1. **الزر المباشر `[+ صنف جديد / سطر فوري]` بجانب بحث الأصناف:** يفتح بطاقة سريعة مملوءة مسبقاً بالباركود أو الاسم الذي كتبته، مع تحديد النوع (`مادة مخزنية` / `مادة تغليف بسعر 0` / `بند خدمي مثل أجور نقل`) والكمية لتنزل فوراً في الفاتورة.\n2. **التحرير المباشر داخل سطر الفاتورة (`Insert` أو زر `⚡ سطر حر` في الحاسوب):** يدرج سطراً قابلاً للكتابة المباشرة داخل جدول الفاتورة ويحفظ الصنف ووحدته ورصيده الافتتاحي تلقائياً داخل نفس معاملة الفاتورة (Transaction) عند الحفظ.\n3. **الاكتشاف الذكي عند مسح باركود جديد:** يعرض خيار تعريف المادة فوراً وإدراجها في السطر بدون الخروج من الفاتورة.",
                    GeneratedAtUtc: now,
                    KpiCards: new[]
                    {
                        new MobileAiKpiCardDto("مادة مخزنية جديدة", "بطاقة + وحدة + رصيد", "تُحفظ في دليل الأصناف وتدخل المخزن فوراً", "primary"),
                        new MobileAiKpiCardDto("بند خدمي (أجور نقل/تحميل)", "إيراد/مصروف بدون مخزن", "AffectsStock = 0 مع ترحيل مالي كامل", "info")
                    },
                    Rows: Array.Empty<MobileAiTableRowDto>(),
                    Actions: new[]
                    {
                        new MobileAiQuickActionDto("فتح شاشة الفواتير", "invoices"),
                        new MobileAiQuickActionDto("فتح الإدخال السريع للأصناف", "quick_items")
                    },
                    FollowUpSuggestions: new[]
                    {
                        "كيف تعمل ميزة مواد التعبئة والتغليف المرافقة للبيع؟",
                        "ما هو ملخص مبيعات وتحصيلات اليوم؟",
                        "افحص توازن القيود المحاسبية وصحة الدفاتر"
                    });
            }
        }

        // معالجة سريعة ومستقلة لاستعلامات مواد التعبئة والتغليف والمواد المرافقة للبيع
        if (normalized.Contains("تغليف") || normalized.Contains("علاكه") || normalized.Contains("علاكة") || normalized.Contains("كارتون") || normalized.Contains("تعبئه"))
        {
            // Packaging words without a how or explain word land here; those with one were already
            // answered by the packaging guide.
            if (!perms.CanViewInventory && !perms.CanCreateSalesInvoice)
                return BuildPermissionDeniedAiResponse("عرض مواد التعبئة والتغليف والمخزون", now);

            // Asks for stock filtered to the packaging category, with cost fields following
            // CanViewCostPrice. The totals below cover only the items this call returns.
            var stock = await StockAsync(null, null, 1, 100, null, ct, perms.CanViewCostPrice, null, "packaging");
            var packagingItems = stock.Items;
            // Negative quantities count as zero in both totals, so a shortage cannot lower them.
            // Quantities 5 and -2 at a purchase price of 1,000 give a total quantity of 5 and a
            // value of 5,000.
            var totalQty = packagingItems.Sum(x => Math.Max(0m, x.Quantity));
            var totalValue = packagingItems.Sum(x => Math.Max(0m, x.Quantity) * x.PurchasePrice);

            // Only the first 10 items become table rows, while the count and totals use every
            // returned item.
            var packagingRows = packagingItems.Take(10).Select(x => StockRow(x, perms, curr)).ToList();

            // The cost sentence is appended only for users with CanViewCostPrice. An empty list
            // instead gets text explaining how to register packaging items.
            var pkSub = packagingItems.Count == 0
                ? "لا توجد حالياً أصناف مسجلة تحت تصنيف «مواد التعبئة والتغليف». يمكنك إضافة علاكة مطبوعة أو كارتون تعبئة من شاشة الإدخال السريع للأصناف بتفعيل خيار (مادة تعبئة وتغليف مرافقة للبيع)."
                : $"يوجد في النظام **{packagingItems.Count} صنف** من مواد التعبئة والتغليف والمستهلكات المرافقة للبيع بإجمالي كمية متاحة **{totalQty:0.###}**" + (perms.CanViewCostPrice ? $" وبقيمة كلفة مخزنية إجمالية **{totalValue:N0} {curr}**." : ".");

            // The cost KPI card is added to the two base cards only with cost permission, so the
            // response carries 2 or 3 cards.
            return new MobileAiChatResponse(
                IntentKind: "packaging_inventory",
                Title: "أرصدة وكلف مواد التعبئة والتغليف",
                ReplyText: pkSub,
                GeneratedAtUtc: now,
                KpiCards: new[]
                {
                    new MobileAiKpiCardDto("عدد مواد التغليف", $"{packagingItems.Count} صنف", "مصنفة كمواد تعبئة وتغليف", "primary"),
                    new MobileAiKpiCardDto("إجمالي الكميات المتاحة", $"{totalQty:0.###}", "جاهزة للصرف مع الفواتير", "success")
                }.Concat(perms.CanViewCostPrice ? new[] { new MobileAiKpiCardDto("إجمالي كلفة التغليف بالمخزن", $"{totalValue:N0} {curr}", "تُحمّل على حساب 3643 عند الصرف", "info") } : Array.Empty<MobileAiKpiCardDto>()).ToArray(),
                Rows: packagingRows,
                Actions: new[]
                {
                    new MobileAiQuickActionDto("إضافة مادة تعبئة وتغليف جديدة", "quick_items"),
                    new MobileAiQuickActionDto("استعراض المخزون", "inventory")
                },
                FollowUpSuggestions: new[]
                {
                    "ما هي المواد الناقصة أو النافذة في المخزن؟",
                    "كيف تعمل ميزة مواد التعبئة والتغليف المرافقة للبيع؟",
                    "ما هو ملخص مبيعات وتحصيلات اليوم؟"
                });
        }

        // Journal audit words are tested before the cash, debt and inventory groups, so a prompt
        // that mixes them gets the audit answer.
        if (normalized.Contains("توازن") || normalized.Contains("تدقيق") || normalized.Contains("فحص") || normalized.Contains("قيد") || normalized.Contains("قيود") || normalized.Contains("مؤقت"))
        {
            if (!perms.CanViewJournals && !perms.CanCreateJournal && !perms.CanViewDashboard)
                return BuildPermissionDeniedAiResponse("مراجعة وفحص القيود المحاسبية", now);

            // A draft or unposted word narrows the query to entries with the draft status;
            // otherwise no status filter is passed.
            bool isDraftFilter = normalized.Contains("مؤقت") || normalized.Contains("غير مرحل") || normalized.Contains("مسوده");
            // At most 50 entries are examined, so the balance verdict speaks only for those
            // entries.
            var entries = await GetJournalEntriesAsync(user, null, null, null, status: isDraftFilter ? "مؤقت" : null, onlyManual: false, limit: 50, ct: ct);
            
            // IsUnbalanced is read from each entry; this method does not compare debit and credit
            // itself.
            var unbalanced = entries.Count(e => e.IsUnbalanced);
            // The draft count compares status text case-insensitively with the same status value
            // used as the filter.
            var pending = entries.Count(e => string.Equals(e.Status, "مؤقت", StringComparison.OrdinalIgnoreCase));
            var totalDr = entries.Sum(e => e.TotalDebit);
            var totalCr = entries.Sum(e => e.TotalCredit);

            var auditRows = entries.Take(8).Select(x => JournalRow(x, curr)).ToList();

            // With zero unbalanced entries the text reports totalDr as both the debit and credit
            // total. totalCr appears separately in the second KPI card.
            var auditSub = unbalanced == 0 
                ? $"✅ **الدفاتر المحاسبية متوازنة 100%** — تم فحص آخر **{entries.Count} قيد محاسبي** ولا يوجد أي قيد غير متوازن (إجمالي المدين = إجمالي الدائن = **{totalDr:N0} {curr}**). عدد القيود المؤقتة قيد المراجعة: **{pending}**."
                : $"⚠️ تنبيه رقابي: تم رصد **{unbalanced} قيد غير متوازن** ضمن آخر {entries.Count} قيد. يرجى فتح شاشة القيود المحاسبية لمراجعتها فوراً.";

            return new MobileAiChatResponse(
                IntentKind: "journals_audit",
                Title: isDraftFilter ? "القيود المؤقتة (غير المرحلة)" : "الرقابة المحاسبية وفحص توازن القيود",
                ReplyText: auditSub,
                GeneratedAtUtc: now,
                KpiCards: new[]
                {
                    new MobileAiKpiCardDto("حالة التوازن المحاسبي", unbalanced == 0 ? "متوازن 100% ✓" : $"{unbalanced} غير متوازن", $"فحص آخر {entries.Count} قيد", unbalanced == 0 ? "success" : "danger"),
                    new MobileAiKpiCardDto("إجمالي حركة القيود المفحوصة", $"{totalDr:N0} {curr}", $"مطابق للدائن ({totalCr:N0})", "primary"),
                    new MobileAiKpiCardDto("القيود المؤقتة (مسودة)", $"{pending} قيد", "قابلة للمراجعة والترحيل", pending > 0 ? "warning" : "info")
                },
                Rows: auditRows,
                Actions: new[]
                {
                    new MobileAiQuickActionDto("فتح شاشة القيود المحاسبية", "journals")
                },
                FollowUpSuggestions: new[]
                {
                    "ما هي القيود المؤقتة غير المرحلة؟",
                    "كم رصيد الصناديق والسيولة النقدية الآن؟",
                    "ما هو ملخص مبيعات وتحصيلات اليوم؟"
                });
        }

        // Cash box, liquidity, expense, revenue, voucher, receipt and payment words all lead to
        // one month-to-date cash answer.
        if (normalized.Contains("صندوق") || normalized.Contains("صناديق") || normalized.Contains("قاصه") || normalized.Contains("قاصة") || normalized.Contains("سيوله") || normalized.Contains("سيولة") || normalized.Contains("مصروف") || normalized.Contains("مصاريف") || normalized.Contains("ايراد") || normalized.Contains("سندات") || normalized.Contains("قبض") || normalized.Contains("دفع"))
        {
            if (!perms.CanViewAccounts && !perms.CanViewVouchers && !perms.CanViewExpenses && !perms.CanViewDashboard)
                return BuildPermissionDeniedAiResponse("عرض السيولة والصناديق والمصروفات", now);

            // The period uses the server's local date from DateTime.Today, not the UTC now above.
            // On the first day of a month the range is that single day.
            var cashToday = DateOnly.FromDateTime(DateTime.Today);
            var cashMonthStart = new DateOnly(cashToday.Year, cashToday.Month, 1);

            var cashboxSt = await CashBoxStatementAsync(cashBoxAccountId: null, from: cashMonthStart, to: cashToday, search: null, ct: ct);
            var expenses = await GetExpensesRevenuesReportAsync(cashMonthStart, cashToday, ct);
            // Sums the balances of all returned cash boxes, overdrawn ones included, while the
            // rows list only the first 5.
            var totalCashBalance = cashboxSt.CashBoxes.Sum(cb => cb.Balance);

            // Rows combine up to 5 cash boxes and up to 4 expense accounts, at most 9 in total,
            // each linking to its report route with the account id.
            var cashRows = new List<MobileAiTableRowDto>();
            foreach (var cb in cashboxSt.CashBoxes.Take(5))
            {
                // Non-negative balances are labelled available with a success tone; a negative
                // balance is labelled overdrawn with a danger tone.
                cashRows.Add(new MobileAiTableRowDto(
                    Title: cb.Name,
                    Subtitle: $"كود الحساب: {cb.Code}",
                    Value: $"{cb.Balance:N0} {curr}",
                    Badge: cb.Balance >= 0 ? "رصيد متاح" : "مكشوف",
                    Tone: cb.Balance >= 0 ? "success" : "danger",
                    TargetRoute: "cashbox_report",
                    TargetId: cb.Id));
            }

            foreach (var exp in expenses.ExpenseBreakdown.Take(4))
            {
                cashRows.Add(new MobileAiTableRowDto(
                    Title: $"مصروف: {exp.AccountName}",
                    Subtitle: $"{exp.Count} حركة خلال الشهر ({exp.Percentage:0.#}%)",
                    Value: $"{exp.TotalAmount:N0} {curr}",
                    Badge: "مصروفات",
                    Tone: "warning",
                    TargetRoute: "expenses_report",
                    TargetId: exp.AccountId));
            }

            // Receipts are shown as TotalReceipts plus TotalRevenues, so 2,000,000 in receipts and
            // 500,000 in revenues are reported as 2,500,000. NetCashFlow is taken from the report
            // as given.
            var finSub = $"إجمالي السيولة النقدية المتوفرة حالياً في الصناديق (**{cashboxSt.CashBoxes.Count} صندوق**) يبلغ **{totalCashBalance:N0} {curr}**.\n" +
                         $"وخلال الشهر الحالي ({cashMonthStart:yyyy-MM-dd} إلى {cashToday:yyyy-MM-dd}):\n" +
                         $"• إجمالي المقبوضات وسندات القبض: **{expenses.TotalReceipts + expenses.TotalRevenues:N0} {curr}**\n" +
                         $"• إجمالي المدفوعات للموردين: **{expenses.TotalPayments:N0} {curr}**\n" +
                         $"• إجمالي المصروفات التشغيلية: **{expenses.TotalExpenses:N0} {curr}** ({expenses.ExpensesCount} سند مصروف)\n" +
                         $"• صافي التدفق النقدي للفترة: **{expenses.NetCashFlow:N0} {curr}**.";

            return new MobileAiChatResponse(
                IntentKind: "cash_and_expenses",
                Title: "السيولة النقدية وحركة الصناديق والمصروفات",
                ReplyText: finSub,
                GeneratedAtUtc: now,
                KpiCards: new[]
                {
                    new MobileAiKpiCardDto("إجمالي أرصدة الصناديق الآن", $"{totalCashBalance:N0} {curr}", $"موزعة على {cashboxSt.CashBoxes.Count} صندوق", "success"),
                    new MobileAiKpiCardDto("مصروفات الشهر الحالي", $"{expenses.TotalExpenses:N0} {curr}", $"{expenses.ExpensesCount} حركة مصروف", "warning"),
                    new MobileAiKpiCardDto("مقبوضات الشهر الحالي", $"{expenses.TotalReceipts + expenses.TotalRevenues:N0} {curr}", $"{expenses.ReceiptsCount + expenses.RevenuesCount} سند قبض/إيراد", "primary"),
                    new MobileAiKpiCardDto("صافي التدفق النقدي", $"{expenses.NetCashFlow:N0} {curr}", "المقبوضات مطروحاً منها المدفوعات والمصاريف", expenses.NetCashFlow >= 0 ? "info" : "danger")
                },
                Rows: cashRows,
                Actions: new[]
                {
                    new MobileAiQuickActionDto("فتح كشف حساب الصندوق", "cashbox_report"),
                    new MobileAiQuickActionDto("فتح السندات والمصروفات", "vouchers"),
                    new MobileAiQuickActionDto("تقرير المصروفات والإيرادات", "expenses_report")
                },
                FollowUpSuggestions: new[]
                {
                    "ما هو ملخص مبيعات وتحصيلات اليوم؟",
                    "ما هي ديون الزبائن المستحقة لنا (الذمم المدينة)؟",
                    "افحص توازن القيود المحاسبية وصحة الدفاتر"
                });
        }

        // Debt, receivable, payable, supplier, credit and exceeded words lead to the debts report.
        if (normalized.Contains("ديون") || normalized.Contains("ذمم") || normalized.Contains("مدين") || normalized.Contains("دائن") || normalized.Contains("موردين") || normalized.Contains("ائتمان") || normalized.Contains("متجاوز") || normalized.Contains("ما لنا") || normalized.Contains("ما علينا"))
        {
            if (!perms.CanViewAccounts && !perms.CanViewDashboard)
                return BuildPermissionDeniedAiResponse("عرض تقارير الديون والذمم", now);

            // A supplier word or an "owed by us" word switches the fetch to payables only.
            var isPayableFocus = normalized.Contains("مورد") || normalized.Contains("علينا") || normalized.Contains("دائنه") || normalized.Contains("دائنة");
            // Credit-limit words take precedence over both the payables and receivables row
            // filters below.
            var isCreditLimitFocus = normalized.Contains("ائتمان") || normalized.Contains("متجاوز") || normalized.Contains("سقف");

            // Up to 200 accounts are requested. The totals in the text come from the report
            // object, not from the rows shown.
            var debts = await GetDebtsReportAsync(kind: isPayableFocus ? "payables" : "all", search: null, limit: 200, ct: ct);
            // With credit-limit focus, only accounts over their limit are kept. Otherwise payables
            // focus keeps non-debit accounts and the default keeps debit ones. For a question
            // about suppliers over their credit limit, the fetch is payables-only but the rows
            // still show only exceeded accounts.
            var debtRows = debts.Items
                .Where(x => isCreditLimitFocus ? x.ExceededCreditLimit : (isPayableFocus ? !x.IsDebit : x.IsDebit))
                .Take(10)
                .Select(x => DebtRow(x, curr))
                .ToList();

            // The closing line is either a warning that carries ExceededLimitCount or a
            // confirmation that no customer exceeded the limit.
            var debtSub = $"ملخص مركز الذمم والديون في **{summary.Name}**:\n" +
                          $"• **ما لنا على الزبائن (الذمم المدينة):** **{debts.TotalReceivables:N0} {curr}** موزعة على **{debts.ReceivablesCount} حساب**.\n" +
                          $"• **ما علينا للموردين (الذمم الدائنة):** **{debts.TotalPayables:N0} {curr}** موزعة على **{debts.PayablesCount} حساب**.\n" +
                          $"• **صافي المركز الائتماني:** **{debts.NetPosition:N0} {curr}**.\n" +
                          (debts.ExceededLimitCount > 0 ? $"⚠️ يوجد **{debts.ExceededLimitCount} زبون** تجاوزوا سقف الائتمان المسموح لهم." : "✅ لا يوجد أي زبون متجاوز لسقف الائتمان المسموح.");

            return new MobileAiChatResponse(
                IntentKind: "debts_report",
                Title: isPayableFocus ? "التزامات الموردين (الذمم الدائنة)" : "تقرير ديون الزبائن والذمم المالية",
                ReplyText: debtSub,
                GeneratedAtUtc: now,
                KpiCards: new[]
                {
                    new MobileAiKpiCardDto("إجمالي ما لنا (مدينون)", $"{debts.TotalReceivables:N0} {curr}", $"{debts.ReceivablesCount} حساب مدين", "primary"),
                    new MobileAiKpiCardDto("إجمالي ما علينا (دائنون)", $"{debts.TotalPayables:N0} {curr}", $"{debts.PayablesCount} حساب دائن", "warning"),
                    new MobileAiKpiCardDto("صافي الذمم", $"{debts.NetPosition:N0} {curr}", "المدينون ناقص الدائنون", debts.NetPosition >= 0 ? "success" : "danger"),
                    new MobileAiKpiCardDto("تجاوز سقف الائتمان", $"{debts.ExceededLimitCount} حساب", "تنبيهات الرقابة الائتمانية", debts.ExceededLimitCount > 0 ? "danger" : "info")
                },
                Rows: debtRows,
                Actions: new[]
                {
                    new MobileAiQuickActionDto("فتح تقرير الديون والذمم", "debts"),
                    new MobileAiQuickActionDto("تسجيل سند قبض / دفع", "vouchers"),
                    new MobileAiQuickActionDto("استعراض الحسابات", "accounts")
                },
                FollowUpSuggestions: new[]
                {
                    "من هم الزبائن المتجاوزون لسقف الائتمان؟",
                    "ما هي التزاماتنا للموردين (الذمم الدائنة)؟",
                    "كم رصيد الصناديق والسيولة النقدية الآن؟"
                });
        }

        // 4. تفاعل ذكي مع القوائم المالية للشركة (الملخص التنفيذي للمركز المالي)
        var curShort = curr.Contains("دينار") ? "د.ع" : curr;
        
        // curShort, set just above, turns any currency name containing the dinar word into a fixed
        // short form and keeps other names whole. It is used from here on, while earlier branches
        // pass the full curr. Financial statement phrases hand the answer to
        // BuildFinancialStatementsSummaryResponseAsync.
        if (normalized.Contains("الوضع المالي") || normalized.Contains("وضع الشركه") || normalized.Contains("القوائم الماليه") || normalized.Contains("قائمه الدخل") || normalized.Contains("المركز المالي") || normalized.Contains("الميزانيه") || normalized.Contains("ميزان المراجعه") || normalized.Contains("حلل الشركه") || normalized.Contains("تحليل الشركه"))
        {
            if (!perms.CanViewDashboard && !perms.CanViewAccounts && !perms.CanViewJournals)
                return BuildPermissionDeniedAiResponse("عرض القوائم المالية والمركز المالي للشركة", now);
            // The helper's response is returned as built.
            return await BuildFinancialStatementsSummaryResponseAsync(summary, perms, curShort, now, ct);
        }

        // 5. تحليل الزبائن الأكثر حركة وشراءً
        if ((normalized.Contains("اكثر") || normalized.Contains("افضل") || normalized.Contains("اعلي") || normalized.Contains("أعلى") || normalized.Contains("اهم")) && 
            (normalized.Contains("زبائن") || normalized.Contains("زبون") || normalized.Contains("عملاء") || normalized.Contains("عميل") || normalized.Contains("شراء")))
        {
            // Requires both a superlative word (most, best, highest, top) and a customer or buying
            // word; either alone does not reach this branch.
            if (!perms.CanViewSalesInvoices && !perms.CanViewAccounts && !perms.CanViewDashboard)
                return BuildPermissionDeniedAiResponse("عرض تحليل الزبائن الأكثر حركة وشراءً", now);
            return await BuildTopCustomersAiResponseAsync(curShort, now, ct);
        }

        // 6. تحليل الأرباح القائمة والربحية للشركة
        if (normalized.Contains("ارباح") || normalized.Contains("ربح") || normalized.Contains("ربحيه") || (normalized.Contains("مبيعات") && (normalized.Contains("مصروف") || normalized.Contains("مصاريف"))))
        {
            // Profit words, or a sales word together with an expense word, lead to the
            // profitability analysis.
            if (!perms.CanViewDashboard && !perms.CanViewSalesInvoices)
                return BuildPermissionDeniedAiResponse("عرض تحليل الأرباح وقائمة الدخل", now);
            // Today mode applies only when "today" appears without "month". A question that
            // mentions both gets the non-today mode.
            bool isToday = normalized.Contains("اليوم") && !normalized.Contains("شهر");
            return await BuildProfitabilityAnalysisAiResponseAsync(isToday, perms.CanViewCostPrice, curShort, now, ct);
        }

        // 8. تحليل المخزون والأصناف والنواقص
        if (normalized.Contains("مخزن") || normalized.Contains("مخزون") || normalized.Contains("نواقص") || normalized.Contains("ناقص") || normalized.Contains("نافذ") ||
            normalized.Contains("تقييم") || normalized.Contains("جرد") || normalized.Contains("ماده") || normalized.Contains("صنف"))
        {
            // Permission to count stock is a third way into this branch, besides inventory view
            // and invoice creation.
            if (!perms.CanViewInventory && !perms.CanCountStock && !perms.CanCreateSalesInvoice)
                return BuildPermissionDeniedAiResponse("عرض المخزون وتقييم المواد", now);

            // Shortage words switch both the valuation filter and the IntentKind and title to the
            // shortage variant.
            bool isShortageFocus = normalized.Contains("نواقص") || normalized.Contains("ناقص") || normalized.Contains("نافذ") || normalized.Contains("اعاده طلب");

            var valuation = await GetInventoryValuationReportAsync(storeId: null, onlyShortages: isShortageFocus, search: null, canViewCost: perms.CanViewCostPrice, ct: ct);
            // Only the first 10 valuation items become rows. The counts in the text are the
            // report's own totals.
            var itemRows = valuation.Items.Take(10).Select(x => StockRow(x, perms, curr)).ToList();

            // The cost line appears only when the user may see cost and the report returned a cost
            // total. A missing ExpectedMargin prints as 0.
            var invSub = $"📦 **ملخص حالة المخازن والأصناف ({valuation.TotalItemsCount} صنف):**\n" +
                         $"• **المتوفر بالمخزن:** **{valuation.AvailableItemsCount} صنف** | **المنخفض:** **{valuation.LowStockCount} صنف** | **النافذ (0):** **{valuation.OutOfStockCount} صنف**\n" +
                         $"• **القيمة البيعية للمخزون المتاح:** **{valuation.TotalSaleValuation:N0} {curShort}**" +
                         (perms.CanViewCostPrice && valuation.TotalCostValuation != null 
                            ? $"\n• **القيمة الدفترية بالكلفة:** **{valuation.TotalCostValuation.Value:N0} {curShort}** (الربح الكامن المتوقع: **{valuation.ExpectedMargin ?? 0:N0} {curShort}**)."
                            : ".");

            // KpiCards here holds three cards, plus a fourth cost card under the same condition as
            // the cost line in the text.
            return new MobileAiChatResponse(
                IntentKind: isShortageFocus ? "inventory_shortages" : "inventory_valuation",
                Title: isShortageFocus ? "تقرير نواقص المخزون والمواد النافذة" : "تقييم المخزون وحالة الأصناف",
                ReplyText: invSub,
                GeneratedAtUtc: now,
                KpiCards: new List<MobileAiKpiCardDto>
                {
                    new MobileAiKpiCardDto("إجمالي الأصناف", $"{valuation.TotalItemsCount} صنف", $"متوفر {valuation.AvailableItemsCount} صنف", "primary"),
                    new MobileAiKpiCardDto("نواقص ونافذ", $"{valuation.LowStockCount + valuation.OutOfStockCount} صنف", $"{valuation.OutOfStockCount} نافذ • {valuation.LowStockCount} منخفض", valuation.LowStockCount + valuation.OutOfStockCount > 0 ? "danger" : "success"),
                    new MobileAiKpiCardDto("القيمة البيعية", $"{valuation.TotalSaleValuation:N0} {curShort}", "بسعر البيع المفرد", "info")
                }.Concat(perms.CanViewCostPrice && valuation.TotalCostValuation != null ? new[] { new MobileAiKpiCardDto("القيمة بالكلفة", $"{valuation.TotalCostValuation.Value:N0} {curShort}", $"هامش متوقع: {valuation.ExpectedMargin ?? 0:N0}", "success") } : Array.Empty<MobileAiKpiCardDto>()).ToList(),
                Rows: itemRows,
                Actions: new[]
                {
                    new MobileAiQuickActionDto("فتح تقرير النواقص والتقييم", "valuation_report"),
                    new MobileAiQuickActionDto("استعراض المخزون والأصناف", "inventory"),
                    new MobileAiQuickActionDto("إدخال أصناف سريع", "quick_items")
                },
                FollowUpSuggestions: new[]
                {
                    "ما هو الوضع المالي للشركة من القوائم المالية؟",
                    "ما هي أرباح هذا الشهر وصافي الربح بعد المصروفات؟",
                    "ما هو ملخص مبيعات وتحصيلات اليوم؟"
                });
        }

        // محاولة أخيرة للتعرف على سؤال بطبيعته الإنشائية، بحث مباشر عن الكيان في قواعد البيانات
        var cleanCandidate = CleanEntityNameCandidate(prompt);
        // Last attempt for questions that matched no keyword. CleanEntityNameCandidate works on
        // the raw prompt, and the search is skipped when the normalized text looks like a general
        // executive question, so such questions go straight to the summary.
        if (!string.IsNullOrWhiteSpace(cleanCandidate) && cleanCandidate.Length >= 2 && !LooksLikeGeneralExecutiveQuestion(normalized))
        {
            // This account lookup accepts only account view or dashboard view. Sales invoice view,
            // which allowed account answers earlier, is not enough here.
            if (perms.CanViewAccounts || perms.CanViewDashboard)
            {
                var matchedAcc = await FindBestMatchingAccountAsync(cleanCandidate, null, ct);
                if (matchedAcc != null)
                {
                    // The intent passed is always "balance" here, regardless of ctxParse.Intent.
                    var accResp = await BuildSmartAccountConversationalResponseAsync(matchedAcc.Id, "balance", curr, now, ct, matchedAcc);
                    if (accResp is not null) 
                    {
                        // As in the earlier stages, a hit replaces the stored context for this
                        // user.
                        _aiSessions[user.Id] = new AiSessionMemory(matchedAcc.Id, matchedAcc.Name, null, null, accResp.IntentKind, now);
                        return accResp;
                    }
                }
            }

            // Tried only when no account matched or the account builder returned null.
            if (perms.CanViewInventory || perms.CanCreateSalesInvoice)
            {
                var matchedItem = await FindBestMatchingItemAsync(cleanCandidate, perms.CanViewCostPrice, ct);
                if (matchedItem != null)
                {
                    var itemResp = await AiItemLookupAsync(matchedItem.ItemUnitId, ct, perms.CanViewCostPrice, matchedItem, curr, now);
                    if (itemResp is not null)
                    {
                        _aiSessions[user.Id] = new AiSessionMemory(null, null, matchedItem.ItemUnitId, matchedItem.Name, itemResp.IntentKind, now);
                        return itemResp;
                    }
                }
            }
        }

        // 7. استعلام المبيعات واليومية والحركات (الملخص التنفيذي)
        if (!perms.CanViewDashboard && !perms.CanViewSalesInvoices && !perms.CanCreateSalesInvoice)
            return BuildPermissionDeniedAiResponse("عرض ملخص المبيعات والمؤشرات", now);

        // Reached when no earlier stage returned; users with none of the three sales or dashboard
        // permissions already got a denial just above. Dates use the server's local calendar.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        // Any mention of "month" selects month-to-date. Otherwise the report covers today only,
        // with from and to both set to today.
        bool isMonthQuery = normalized.Contains("شهر") || normalized.Contains("هذا الشهر");
        var fromDate = isMonthQuery ? monthStart : today;

        // userId is passed as null rather than the asking user's id. Cost data follows
        // CanViewCostPrice.
        var report = await UserSalesReportAsync(userId: null, from: fromDate, to: today, canViewCost: perms.CanViewCostPrice, ct: ct);
        // The dashboard call supplies only the receivables and payables totals for the last line
        // of the text.
        var dashboard = await DashboardAsync(perms, ct);
        // Up to 8 invoices are shown as rows.
        var invoiceRows = report.Invoices.Take(8).Select(x => InvoiceRow(x, curr)).ToList();

        var periodLabel = isMonthQuery ? $"الشهر الحالي ({monthStart:yyyy-MM-dd} إلى {today:yyyy-MM-dd})" : $"اليوم ({today:yyyy-MM-dd})";
        // The cost and gross profit line is included only with cost permission and a non-null
        // GrossProfitAmount. A null TotalCostAmount prints as 0.
        var subtitle = $"📊 **الملخص التنفيذي للمبيعات والتحصيلات خلال {periodLabel}:**\n" +
                       $"• **صافي المبيعات:** **{report.TotalSalesAmount:N0} {curShort}** ({report.TotalInvoicesCount} فاتورة) — نقدي: **{report.CashSalesAmount:N0} {curShort}** | آجل: **{report.CreditSalesAmount:N0} {curShort}**.\n" +
                       (perms.CanViewCostPrice && report.GrossProfitAmount != null
                         ? $"• **كلفة البضاعة المباعة:** **{report.TotalCostAmount ?? 0:N0} {curShort}** | **مجمل الربح:** **{report.GrossProfitAmount.Value:N0} {curShort}**.\n"
                         : "") +
                       $"• **الذمم المدينة (لنا):** **{dashboard.TotalReceivables:N0} {curShort}** | **الذمم الدائنة (علينا):** **{dashboard.TotalPayables:N0} {curShort}**.";

        // IntentKind and title follow the same month flag as the date range. The fourth KPI card
        // follows the same condition as the gross profit line.
        return new MobileAiChatResponse(
            IntentKind: isMonthQuery ? "monthly_sales_summary" : "daily_executive_summary",
            Title: isMonthQuery ? "ملخص مبيعات وتحصيلات الشهر الحالي" : "الملخص التنفيذي لمبيعات ومؤشرات اليوم",
            ReplyText: subtitle,
            GeneratedAtUtc: now,
            KpiCards: new List<MobileAiKpiCardDto>
            {
                new MobileAiKpiCardDto(isMonthQuery ? "مبيعات الشهر" : "مبيعات اليوم", $"{report.TotalSalesAmount:N0} {curShort}", $"{report.TotalInvoicesCount} فاتورة بيع", "primary"),
                new MobileAiKpiCardDto("المبيعات النقدية", $"{report.CashSalesAmount:N0} {curShort}", $"{report.CashInvoicesCount} فاتورة نقدية", "success"),
                new MobileAiKpiCardDto("المبيعات الآجلة", $"{report.CreditSalesAmount:N0} {curShort}", $"{report.CreditInvoicesCount} فاتورة آجلة", "warning")
            }.Concat(perms.CanViewCostPrice && report.GrossProfitAmount != null ? new[] { new MobileAiKpiCardDto("مجمل الربح المحقق", $"{report.GrossProfitAmount.Value:N0} {curShort}", $"الكلفة: {report.TotalCostAmount ?? 0:N0} {curShort}", "info") } : Array.Empty<MobileAiKpiCardDto>()).ToList(),
            Rows: invoiceRows,
            Actions: new[]
            {
                new MobileAiQuickActionDto("إنشاء فاتورة مبيعات جديدة", "invoices"),
                new MobileAiQuickActionDto("تقرير مبيعات المستخدمين", "sales_report"),
                new MobileAiQuickActionDto("فتح كشف الصندوق", "cashbox_report")
            },
            FollowUpSuggestions: new[]
            {
                "ما هو الوضع المالي للشركة من القوائم المالية؟",
                "ما هي أرباح هذا الشهر وصافي الربح بعد المصروفات؟",
                "من هم أكثر الزبائن حركة وشراءً؟",
                "كم رصيد الصناديق والسيولة النقدية الآن؟"
            });
    }
}
