/*
 * Turns a chat question into an intent, an entity name and an optional customer or supplier hint,
 * and resolves such names to accounts or stock items. The parser first sets keyword flags and
 * picks one intent by fixed priority, then rejects general report topics. After that it tries
 * ordered account prefixes, item prefixes and finally bare markers, cutting the text after the
 * first usable prefix and cleaning it with head and tail word lists. The account resolver ranks a
 * narrow search and, failing that, a wide page by name, code and phone similarity plus category
 * and role bonuses. The item resolver takes the first search hit or the first name match.
 */
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// EntityType is account, item, auto or none. RoleHint is suppliers, customers or null. Strict
    /// tells the caller whether a failed name lookup should produce a not-found reply instead of
    /// falling through.
    /// </summary>
    private sealed record ConversationalParseResult(
        string EntityType,
        string Intent,
        string EntityName,
        string? RoleHint,
        bool Strict,
        bool IsItemQuestion);

    /// <summary>
    /// The keyword lists are written in normalized spelling (for example a final ه and a final ي),
    /// so normQuery must already have passed through NormalizeArabicForSearch. Most entries are
    /// substring tests, while some short phrases only match the whole question.
    /// </summary>
    private static ConversationalParseResult ParseConversationalAiQuery(string rawQuery, string normQuery)
    {
        var q = normQuery.Trim();
        
        // 1. تأكيد الـ Intents الخاصة بالفواتير والتسديدات والكشوف
        var isInvoiceQuestion = q.Contains("اخر فاتوره") || q.Contains("اخر قائمه") || q.Contains("متي اخر فاتوره") ||
                                q.Contains("شوكت اخر فاتوره") || q.Contains("شنو اخذ") || q.Contains("شاخذ") ||
                                q.Contains("تفاصيل اخر فاتوره") || q.Contains("مواد اخر فاتوره") || q.Contains("بيش اخر فاتوره") ||
                                q.Contains("فواتيره") || q.Contains("قوائمه") || q.Contains("اخر بيعه") || q.Contains("اخر شراء") ||
                                q == "الفواتير" || q == "فواتير" || q == "اخر فاتوره وشنو تفاصيلها" || q == "متي اخر فاتوره وشنو تفاصيلها";

        // The payment flag matches last-payment, paid-when and voucher phrases; its entries are
        // substrings except the few whole-question forms at the end.
        var isPaymentQuestion = q.Contains("اخر تسديد") || q.Contains("متي اخر تسديد") || q.Contains("شوكت اخر تسديد") ||
                                q.Contains("شوكت سدد") || q.Contains("متي سدد") || q.Contains("اخر دفعه") || q.Contains("اخر قبض") ||
                                q.Contains("اخر سند") || q.Contains("شوكت دفع") || q.Contains("متي دفع") || q.Contains("شكد سدد") ||
                                q.Contains("اشكد سدد") || q.Contains("تسديداته") || q.Contains("دفعاته") || q.Contains("سنداته") ||
                                q == "التسديدات" || q == "تسديدات" || q == "الدفعات" || q == "اخر تسديد وشكد المبلغ" || q == "متي اخر تسديد وشكد المبلغ";

        // The statement flag covers statement and movement phrases. Bare words such as the one for
        // statement only count when they are the whole question.
        var isStatementQuestion = q.Contains("كشف حسابه") || q.Contains("كشف حسابها") || q.Contains("كشف الحساب") ||
                                  q.Contains("اعرض كشف") || q.Contains("كشف كامل") || q.Contains("الكشف الكامل") ||
                                  q.Contains("حركاته") || q.Contains("حركته") || q.Contains("حركه الحساب") ||
                                  q.Contains("تفاصيل حسابه") || q.Contains("كل الحركات") || q.Contains("سجل حركاته") ||
                                  q == "كشف حساب" || q == "كشف" || q == "الكشف" || q == "حركه";

        var isContactInfoQuestion = q.Contains("رقمه") || q.Contains("تليفونه") || q.Contains("تلفونه") || q.Contains("موبايله") ||
                                    q.Contains("هاتفه") || q.Contains("عنوانه") || q.Contains("سقف دينه") || q.Contains("سقف الائتمان") ||
                                    q.Contains("معلوماته") || q.Contains("معلومات الحساب") || q.Contains("رقم تليفون") || q.Contains("رقم تلفون") ||
                                    q == "تليفون" || q == "تلفون" || q == "الهاتف" || q == "العنوان" || q == "سقف الدين";

        // The balance flag overlaps the statement flag: a question containing the phrase for his
        // statement also contains the word for his account, so both flags are set and the priority
        // below decides.
        var isBalanceQuestion = q.Contains("رصيده") || q.Contains("رصيدها") || q.Contains("حسابه") || q.Contains("حسابها") ||
                                q.Contains("بذمته") || q.Contains("دينه") ||
                                q is "شكد رصيده" or "شكد نطلبه" or "شگد رصيده" or "اشكد عليه" or "كم المبلغ" or "اشكد رصيده" or
                                     "شكد يطلبنا" or "شكد المبلغ" or "شكد الباقي" or "كم رصيده" or "شكد عليه" or "رصيده" or
                                     "كم عليه" or "اشكد المبلغ" or "شكد باقي عليه" or "شكد بقي عليه";

        // A price question either matches one of the exact phrases or contains the words for his
        // price, his cost or the wholesale price.
        var isPriceQuestion = q is "بيش" or "شكد سعره" or "كم كلفته" or "اشكد سعره" or "شكد كلفته" or "كم سعره" or "سعره" or "وبالجمله بيش" or "سعر الجمله" or "اشكد كلفته" or "شكد بالجمله" or "كلفته" ||
                              q.Contains("سعره") || q.Contains("كلفته") || q.Contains("سعر الجمله");

        // The item flag is only carried into the result; intent selection below uses the price and
        // stock flags directly.
        var isStockQuestion = q is "شكد باقي منه" or "اشكد باقي منه" or "شكد متوفر منه" or "كم باقي منه" or "شنو باركوده" or "شكد رصيده بالمخزن" or "وين موجود" or "متوفر منه" or "باي مخزن" ||
                              q.Contains("باقي منه") || q.Contains("متوفر منه") || q.Contains("باركوده");

        var isItemQuestion = isPriceQuestion || isStockQuestion;

        // Balance is the default, and the flags are taken in a fixed priority: invoice, payment,
        // statement, contact, price, stock. For example, a question with both the last-payment and
        // the statement phrase becomes last_payment.
        var requestIntent = "balance";
        if (isInvoiceQuestion) requestIntent = "last_invoice";
        else if (isPaymentQuestion) requestIntent = "last_payment";
        else if (isStatementQuestion) requestIntent = "statement";
        else if (isContactInfoQuestion) requestIntent = "contact_info";
        else if (isPriceQuestion) requestIntent = "price";
        else if (isStockQuestion) requestIntent = "stock";

        // تجاهل أسئلة المساعد العامة
        if (q.Contains("صندوق") || q.Contains("صناديق") || q.Contains("قاصه") || q.Contains("سيوله") ||
            q.Contains("مبيعات اليوم") || q.Contains("مبيعات الشهر") || q.Contains("ملخص") || q.Contains("توازن") ||
            q.Contains("قيود") || q.Contains("نواقص") || q.Contains("تغليف") || q.Contains("ديون الزبائن") ||
            q.Contains("التزامات الموردين") || q.Contains("تقييم المخزون") || q.Contains("الوضع المالي") ||
            q.Contains("القوائم الماليه") || q.Contains("قائمه الدخل") || q.Contains("المركز المالي") || q.Contains("الميزانيه") ||
            q.Contains("ارباح") || q.Contains("اكثر الزبائن") || q.Contains("افضل الزبائن") || q.Contains("تثبيت") ||
            (q.Contains("موبايل") && !q.Contains("موبايله")) || q.Contains("ايفون") || q.Contains("ايباد") || q.Contains("ربط التطبيق") ||
            q.Contains("ربط تطبيق") || q.Contains("اقتران"))
        {
            // General topics return an empty name with EntityType none, but the chosen intent is
            // kept, so a balance intent can still run the aggregate reports. The mobile word is
            // excluded only when it is not the possessive form, which belongs to contact
            // questions.
            return new ConversationalParseResult("none", requestIntent, string.Empty, null, false, false);
        }

        // Prefixes are tried in array order and the first usable match wins, so longer phrases
        // precede shorter ones that share their start. If the bare question word came before the
        // three-word balance phrase, the extracted name would begin with the word for balance,
        // which the head list does not strip.
        var accountPrefixes = new[]
        {
            // فواتير وتسديدات مركبة وشاملة
            "متي اخر فاتوره ل", "متي اخر فاتوره الى", "متي اخر فاتوره", "شوكت اخر فاتوره ل", "شوكت اخر فاتوره",
            "يمته اخر فاتوره", "ايمتي اخر فاتوره", "امتي اخر فاتوره", "اخر فاتوره ل", "اخر فاتوره",
            "متي اخر تسديد ل", "شوكت اخر تسديد ل", "متي اخر تسديد", "شوكت اخر تسديد", "شوكت سدد", "متي سدد", "امتي سدد", "ايمتي سدد", "يمته سدد", "اخر تسديد ل", "اخر تسديد",
            
            // أرصدة وديون وذمم مدينة ودائنة
            "شكد رصيد حساب", "اشكد رصيد حساب", "شگد رصيد حساب", "شقد رصيد حساب", "كم رصيد حساب", "كام رصيد حساب", "قديش رصيد حساب", "اديه رصيد حساب", "ما هو رصيد حساب",
            "شكد رصيد الزبون", "شكد رصيد المورد", "كم رصيد الزبون", "كم رصيد المورد", "قديش رصيد الزبون", "كام رصيد العميل", "شكد رصيد", "اشكد رصيد", "شگد رصيد", "شقد رصيد", "شكثر رصيد", "وش كثر رصيد", "شكد الرصيد", "كم رصيد", "كام رصيد", "قديش رصيد", "اديه رصيد", "ما هو رصيد", "كم يبلغ رصيد", "رصيد حساب",
            "شكد دين حساب", "شكد دين الزبون", "شكد دين المورد", "شكد دين", "اشكد دين", "شگد دين", "شقد دين", "كم دين", "شكد ديون", "اشكد ديون", "كم ديون",
            "شكد نطلب الزبون", "شكد نطلب العميل", "شكد نطلب", "اشكد نطلب", "شگد نطلب", "شقد نطلب", "كم نطلب", "قديش بدنا من", "اديه بدنا من", "كم لنا عند", "لينا كام عند",
            "شكد يطلبنا المورد", "اشكد يطلبنا المورد", "شگد يطلبنا المورد", "كم يطلبنا المورد", "شكد يطلبنه المورد", "شكد يطلبنا", "اشكد يطلبنا", "شگد يطلبنا", "شقد يطلبنا", "كم يطلبنا", "شكد يطلبنه", "قديش بده منا", "كم علينا ل", "علينا كام ل",
            "شكد علي حساب", "شكد علي الزبون", "شكد علي", "اشكد علي", "شگد علي", "شقد علي", "شكثر علي", "وش كثر علي", "كم علي", "كام علي", "قديش علي", "اديه علي", "شكد بذمه", "اشكد بذمه", "كم بذمه",
            "شكد حساب", "اشكد حساب", "شقد حساب", "كم حساب", "كام حساب", "قديش حساب", "اديه حساب", "شكد", "اشكد", "شگد", "شقد",
            "اعرض كشف حساب", "كشف حساب الزبون", "كشف حساب المورد", "كشف حساب", "حساب الزبون", "حساب المورد", "ديون الزبون", "ديون المورد", "دين الزبون", "دين"
        };

        // Item prefixes are ordered the same way, longest form first within each family.
        var itemPrefixes = new[]
        {
            "شكد سعر ماده", "شكد سعر صنف", "شكد سعر", "اشكد سعر", "شگد سعر", "شقد سعر",
            "كم سعر ماده", "كم سعر صنف", "كم سعر", "كام سعر", "قديش سعر", "اديه سعر", "ما هو سعر",
            "بيش ماده", "بيش صنف", "بيش", "ابيش", "بكم ماده", "بكم", "بكام", "بقديش", "سعر ماده", "سعر صنف", "سعر",
            "شكد باقي من", "اشكد باقي من", "كم باقي من", "شكد متوفر من", "كم متوفر من", "شكد مخزون", "كم مخزون", "قديش مخزون",
            "رصيد ماده", "رصيد صنف", "كميه ماده", "كميه صنف", "باركود ماده", "باركود"
        };

        // 2. البحث عن الحسابات بأولوية الـ Prefixes الأطول لضمان دقة استخراج الأسماء العراقية
        foreach (var pref in accountPrefixes)
        {
            // startIndex is where the name tail begins in the normalized text.
            if (TryMatchPrefixAtWordBoundary(q, pref, 14, out var startIndex))
            {
                // An item prefix reaching past this one ("شكد" in "شكد سعر ...") leaves the question to the item prefixes below.
                if (itemPrefixes.Any(p => TryMatchPrefixAtWordBoundary(q, p, 12, out var itemTail) && itemTail > startIndex)) continue;
                // The tail is cut from the normalized query, so the returned name is in normalized
                // spelling.
                var rawCandidate = ExtractTailAfterNormalizedPrefix(rawQuery, q, startIndex);
                var (cleanName, roleTag) = CleanPartyNameAndRole(rawCandidate);
                // A rejected candidate does not stop the loop; later, shorter prefixes are still
                // tried.
                if (cleanName.Length >= 2 && !IsPronounOrQuestionPhrase(cleanName))
                {
                    // The role from the prefix applies only when cleanup found none. The supplier
                    // verb is tested before the customer words, so a prefix containing both gives
                    // suppliers.
                    if (pref.Contains("يطلبن")) roleTag = roleTag ?? "suppliers";
                    else if (pref.Contains("نطلب") || pref.Contains("علي")) roleTag = roleTag ?? "customers";
                    // Strict is true if any account-type flag was set, so a name found through a
                    // bare question word with no such flag lets a lookup miss fall through
                    // quietly.
                    return new ConversationalParseResult("account", requestIntent, cleanName, roleTag, isInvoiceQuestion || isPaymentQuestion || isBalanceQuestion || isStatementQuestion || isContactInfoQuestion, false);
                }
            }
        }

        // 3. البحث عن الأصناف والمواد
        foreach (var pref in itemPrefixes)
        {
            // The item loop runs only when no account prefix produced a usable name.
            if (TryMatchPrefixAtWordBoundary(q, pref, 12, out var startIndex))
            {
                var rawCandidate = ExtractTailAfterNormalizedPrefix(rawQuery, q, startIndex);
                var cleanItem = CleanEntityNameCandidate(rawCandidate);
                if (cleanItem.Length >= 2 && !IsPronounOrQuestionPhrase(cleanItem))
                {
                    // The intent comes from the prefix itself, not from the flags. For example,
                    // the prefix for an item's balance gives stock, and the prefix for how much
                    // gives price.
                    var inferredIntent = pref.Contains("باقي") || pref.Contains("رصيد") || pref.Contains("كميه") || pref.Contains("متوفر") ? "stock" : "price";
                    // Item results always carry a false Strict value.
                    return new ConversationalParseResult("item", inferredIntent, cleanItem, null, false, isItemQuestion);
                }
            }
        }

        // 4. البحث العام (Auto-search) عندما لا توجد كلمات مفتاحية صريحة
        var markers = new[] { "رصيد", "حساب" };
        // Last resort: the bare words for balance or account anywhere at a word boundary give an
        // auto result with the usual flags.
        foreach (var m in markers)
        {
            if (TryMatchPrefixAtWordBoundary(q, m, 0, out var startIndex))
            {
                var rawCandidate = ExtractTailAfterNormalizedPrefix(rawQuery, q, startIndex);
                var (cleanName, roleTag) = CleanPartyNameAndRole(rawCandidate);
                if (cleanName.Length >= 2 && !IsPronounOrQuestionPhrase(cleanName))
                {
                    return new ConversationalParseResult("auto", requestIntent, cleanName, roleTag, isInvoiceQuestion || isPaymentQuestion || isBalanceQuestion || isStatementQuestion || isContactInfoQuestion, isItemQuestion);
                }
            }
        }

        // No name was extracted. EntityType none is returned, but the intent still drives the
        // caller, which for balance can answer with aggregate reports.
        return new ConversationalParseResult("none", requestIntent, string.Empty, null, isInvoiceQuestion || isPaymentQuestion || isBalanceQuestion || isStatementQuestion || isContactInfoQuestion, isItemQuestion);
    }

    /// <summary>
    /// rawQuery is not read; the tail comes from the normalized text.
    /// </summary>
    private static string ExtractTailAfterNormalizedPrefix(string rawQuery, string normQuery, int normStartIndex)
    {
        // A start at or past the end yields an empty name, which later cleanup and length checks
        // reject.
        if (normStartIndex >= normQuery.Length) return string.Empty;
        // The trim set covers Latin and Arabic question marks and commas, guillemets, quotes,
        // colons, hyphens and dots.
        return normQuery.Substring(normStartIndex).Trim(' ', ':', '؟', '?', '-', '«', '»', '"', '\'', '،', '.');
    }

    /// <summary>
    /// This strips leading title and role words and trailing filler phrases until none remain,
    /// recording a supplier or customer hint from the role words. For example, the supplier word,
    /// then a pilgrim title, then a name and then the word for currently reduce to just the name,
    /// with the hint suppliers.
    /// </summary>
    private static (string Name, string? RoleHint) CleanPartyNameAndRole(string candidate)
    {
        // A blank candidate yields an empty name and no role.
        if (string.IsNullOrWhiteSpace(candidate)) return (string.Empty, null);

        var s = candidate.Trim(' ', ':', '؟', '?', '-', '«', '»', '"', '\'', '،', '.');
        string? roleHint = null;

        // فك التشخيص عن الزبائن والموردين في بداية الجملة
        var heads = new[] { "المورد ", "مورد ", "الزبون ", "زبون ", "العميل ", "عميل ", "حساب ", "السيد ", "سيد ", "الشركه ", "شركه ", "مكتب ", "محل ", "الاخ ", "اخ ", "الحاج ", "حجي ", "الاستاذ ", "استاذ ", "لـ ", "الى ", "إلى ", "ل " };
        // Leading words removed from the name. The entries end in a space, so a head only matches
        // as a whole word.
        var foundHead = true;
        while (foundHead)
        {
            foundHead = false;
            foreach (var h in heads)
            {
                // After each removal the scan restarts from the first head, so stacked titles are
                // removed in any order.
                if (s.StartsWith(h, StringComparison.OrdinalIgnoreCase))
                {
                    // A later role word overwrites an earlier hint, so the last role word stripped
                    // decides.
                    if (h.Contains("مورد")) roleHint = "suppliers";
                    else if (h.Contains("زبون") || h.Contains("عميل")) roleHint = "customers";
                    s = s.Substring(h.Length).TrimStart();
                    foundHead = true;
                    break;
                }
            }
        }

        // فك التشخيص عن كلمات اللهجة العراقية في نهاية الجملة
        var tails = new[] { " وشنو تفاصيلها", " وشنو تفاصيله", " وشنو المواد", " وشكد المبلغ", " وشكد مبلغها", " وشكد مبلغه", " وسقف دينه", " ورقم تليفونه", " ورقم تلفونه", " الكامل", " بالتفصيل", " المفصل", " حاليا", " الان", " الآن", " اليوم", " شكد", " اشكد", " كم", " بيش", " بلا زحمه", " رجاءا", " الفلاني" };
        // Trailing phrases start with a space, so only whole trailing words are cut, and stripping
        // repeats until no tail matches.
        var foundTail = true;
        while (foundTail)
        {
            foundTail = false;
            foreach (var t in tails)
            {
                if (s.EndsWith(t, StringComparison.OrdinalIgnoreCase) && s.Length >= t.Length)
                {
                    // The tail is sliced off by its length, then the end is trimmed again so the
                    // next EndsWith test sees the new last word.
                    s = s[..^t.Length].TrimEnd();
                    foundTail = true;
                    break;
                }
            }
        }

        s = s.Trim(' ', ':', '؟', '?', '-', '«', '»', '"', '\'', '،', '.');

        // A phrase made only of stop words gives an empty name, but the role hint found so far is
        // still returned.
        if (IsPronounOrQuestionPhrase(s)) return (string.Empty, roleHint);

        return (s, roleHint);
    }

    /// <summary>
    /// Items use the same cleanup and drop the role hint.
    /// </summary>
    private static string CleanEntityNameCandidate(string candidate)
    {
        var (cleaned, _) = CleanPartyNameAndRole(candidate);
        return cleaned;
    }

    /// <summary>
    /// True means the text cannot serve as a name: under two characters after normalization, equal
    /// to a stop word, or made only of one-letter words and stop words.
    /// </summary>
    private static bool IsPronounOrQuestionPhrase(string s)
    {
        var norm = NormalizeArabicForSearch(s);
        if (string.IsNullOrWhiteSpace(norm) || norm.Length < 2) return true;
        if (_conversationalStopWords.Contains(norm)) return true;

        var tokens = norm.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) return true;
        if (tokens.All(t => t.Length <= 1 || _conversationalStopWords.Contains(t))) return true;

        return false;
    }

    /// <summary>
    /// Any keyword found as a substring marks the question as a general report, which sends balance
    /// questions to the aggregate analyses instead of a named lookup.
    /// </summary>
    private static bool LooksLikeGeneralExecutiveQuestion(string normQ)
    {
        return new[]
        {
            "مبيعات", "ارباح", "ربح", "صندوق", "صناديق", "قاصه", "سيوله", "مصروف", "مصاريف", "ايراد", "ديون", "ذمم",
            "موردين", "ائتمان", "مخزن", "مخزون", "نواقص", "ناقص", "نافذ", "تقييم", "جرد", "توازن", "تدقيق", "فحص",
            "قيد", "قيود", "مؤقت", "تغليف", "علاكه", "كارتون", "تثبيت", "ايفون", "ايباد", "سطح المكتب", "اختصار",
            "كيف", "طريقه", "شرح", "ملخص", "اليوم", "الشهر", "الوضع المالي", "القوائم الماليه", "قائمه الدخل", "المركز المالي",
            "الميزانيه", "اكثر الزبائن", "افضل الزبائن", "زبائن"
        }.Any(normQ.Contains);
    }

    /// <summary>
    /// The name is searched first with a 15-row page over all accounts. If that page is empty or
    /// nothing in it scores, the first 1500 accounts are fetched unfiltered and ranked again, so
    /// accounts beyond that page are never considered.
    /// </summary>
    private async Task<AccountSummary?> FindBestMatchingAccountAsync(string candidateName, string? roleHint, CancellationToken ct)
    {
        var normTarget = NormalizeArabicForSearch(candidateName);
        if (string.IsNullOrWhiteSpace(normTarget)) return null;

        var accountsPage = await AccountsAsync(candidateName, 1, 15, false, ct, "all", false);
        if (accountsPage.Items.Count > 0)
        {
            var best = RankAccountCandidates(accountsPage.Items, normTarget, roleHint);
            if (best != null) return best;
        }

        var fallback = await AccountsAsync(null, 1, 1500, false, ct, "all", false);
        return RankAccountCandidates(fallback.Items, normTarget, roleHint);
    }

    /// <summary>
    /// Scoring tiers are 1000 for an exact name, code or phone match, 850 for a name prefix, 750
    /// for containment, and then token matches on words of two or more letters. On a tie the
    /// earlier account is kept, because only a strictly higher score replaces the best.
    /// </summary>
    private static AccountSummary? RankAccountCandidates(IReadOnlyList<AccountSummary> items, string normTarget, string? roleHint)
    {
        if (items.Count == 0) return null;

        var tokens = normTarget.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                               .Where(t => t.Length >= 2)
                               .ToArray();

        AccountSummary? best = null;
        int bestScore = 0;

        foreach (var acc in items)
        {
            var normAccName = NormalizeArabicForSearch(acc.Name);
            var normAccCode = NormalizeArabicForSearch(acc.Code);
            var normAccPhone = NormalizeArabicForSearch(acc.Phone ?? "");

            int score = 0;

            // The phone test is skipped for accounts without a phone, so an empty target never
            // matches an empty phone.
            if (normAccName == normTarget || normAccCode == normTarget || (!string.IsNullOrEmpty(normAccPhone) && normAccPhone == normTarget))
            {
                score = 1000;
            }
            else if (normAccName.StartsWith(normTarget, StringComparison.Ordinal))
            {
                score = 850;
            }
            else if (normAccName.Contains(normTarget, StringComparison.Ordinal))
            {
                score = 750;
            }
            else if (tokens.Length > 0)
            {
                // Tokens match as substrings of the normalized account name, so a short token can
                // match inside a longer word.
                var matchedCount = tokens.Count(t => normAccName.Contains(t, StringComparison.Ordinal));
                if (matchedCount == tokens.Length)
                {
                    score = 650 + (matchedCount * 20);
                }
                else if (tokens.Length >= 2 && matchedCount >= tokens.Length - 1)
                {
                    // When all but one of at least two tokens match, the account still scores. For
                    // example, two of three tokens gives 400 + 40 = 440.
                    score = 400 + (matchedCount * 20);
                }
            }

            if (score > 0)
            {
                // Bonuses: +40 for a customer, client or supplier label; +50 when the role hint
                // fits (label or a code prefix of 232 for suppliers, 132 for customers); +15 for a
                // non-zero balance. For example, 440 + 40 + 50 + 15 = 545.
                if (acc.CategoryLabel != null && (acc.CategoryLabel.Contains("زبون") || acc.CategoryLabel.Contains("عميل") || acc.CategoryLabel.Contains("مورد")))
                {
                    score += 40;
                }
                if (roleHint == "suppliers" && (acc.CategoryLabel?.Contains("مورد") == true || acc.Code.StartsWith("232", StringComparison.Ordinal)))
                {
                    score += 50;
                }
                if (roleHint == "customers" && (acc.CategoryLabel?.Contains("زبون") == true || acc.Code.StartsWith("132", StringComparison.Ordinal)))
                {
                    score += 50;
                }
                if (Math.Abs(acc.Balance) > 0)
                {
                    score += 15;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = acc;
                }
            }
        }

        // Any non-zero score is at least 420, so this threshold returns null only when no account
        // scored at all.
        return bestScore >= 400 ? best : null;
    }

    /// <summary>
    /// The first row of the 15-row search is returned as is, with no ranking.
    /// </summary>
    private async Task<StockItem?> FindBestMatchingItemAsync(string candidateName, bool canViewCost, CancellationToken ct)
    {
        var normTarget = NormalizeArabicForSearch(candidateName);
        if (string.IsNullOrWhiteSpace(normTarget)) return null;

        var stockPage = await StockAsync(candidateName, null, 1, 15, null, ct, canViewCost, null, null);
        if (stockPage.Items.Count > 0)
        {
            return stockPage.Items[0];
        }

        // The fallback scans only the first 100 stock rows and returns the first whose normalized
        // name contains the whole target or every one of its tokens.
        var fallback = await StockAsync(null, null, 1, 100, null, ct, canViewCost, null, null);
        var tokens = normTarget.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var item in fallback.Items)
        {
            var normName = NormalizeArabicForSearch(item.Name);
            if (normName.Contains(normTarget, StringComparison.Ordinal) || (tokens.Length > 0 && tokens.All(t => normName.Contains(t, StringComparison.Ordinal))))
            {
                return item;
            }
        }

        return null;
    }
}
