/*
 * Holds the shared static data and small helpers used by this part of the repository class. It
 * defines a decimal tolerance and a process-wide, case-insensitive column cache. It holds fixed
 * tables of cash account root codes and of expense and revenue presets, each preset pairing a
 * display label, icon and colour with an ordered list of account codes. It keeps a thread-safe
 * per-integer-key store of conversational session memory, plus a set of Arabic stop words. Two
 * pure helpers match a whole-word prefix in text and phrase a date as an Arabic relative day
 * count.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melrolia.MobileGateway.Security;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// As a decimal, 0.0005 is held exactly, so comparisons against it carry no binary rounding
    /// drift.
    /// </summary>
    public static readonly decimal JournalWriteTolerance = 0.0005m;

    /// <summary>
    /// Static, so one cache is shared by every repository instance and thread. The
    /// OrdinalIgnoreCase comparer makes keys differing only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> SourceStationColumnCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Codes are strings of four and five digits. The array reference is readonly, but its elements
    /// are not.
    /// </summary>
    private static readonly string[] DefaultUasCashAccountRoots = { "1341", "1342", "1343", "13441", "13442" };

    /// <summary>
    /// Each preset pairs a key with an Arabic label, icon, background colour, account type name and
    /// candidate codes. In most entries the later codes are shorter prefixes of earlier ones, for
    /// example 33412, 3341, 334. Some codes are shared by two presets: 3316 by hospitality and
    /// advertising, 325 by stationery and supplies, and 336 by insurance and bank fees.
    /// </summary>
    private static readonly (string Code, string Name, string Icon, string Color, string AccountType, string[] Codes)[] ExpensePresets =
    {
        ("electricity", "كهرباء", "⚡", "#FEF3C7", "الكهرباء", new[] { "3272", "327" }),
        ("water", "ماء", "💧", "#E0F2FE", "مياه شرب", new[] { "32711", "3271" }),
        ("telecom", "إنترنت واتصالات", "📶", "#EDE9FE", "اتصالات عامة", new[] { "33131", "3313" }),
        ("rent", "إيجار", "🏠", "#ECFDF5", "استئجار مباني وإنشاءات", new[] { "33412", "3341", "334" }),
        ("salaries", "رواتب", "👔", "#F0FDF4", "رواتب", new[] { "3111", "311" }),
        ("wages", "أجور عمال ويوميات", "🔧", "#FEF9C3", "أجور", new[] { "3121", "312" }),
        ("fuel", "وقود ومحروقات", "⛽", "#FEE2E2", "مواد نفطية", new[] { "3221", "322" }),
        ("maintenance", "صيانة وتصليح", "🛠", "#FFEDD5", "صيانة الآلات والمعدات", new[] { "33213", "332" }),
        ("transport", "نقل وتوصيل", "🚚", "#E0E7FF", "نقل السلع والبضائع", new[] { "33112", "3311" }),
        ("hospitality", "ضيافة", "☕", "#FCE7F3", "ضيافة", new[] { "33163", "3316" }),
        ("stationery", "قرطاسية ومطبوعات", "📄", "#F3F4F6", "القرطاسية", new[] { "3252", "325" }),
        ("advertising", "دعاية وإعلان", "📣", "#FDF2F8", "دعاية وإعلان", new[] { "33161", "3316" }),
        ("supplies", "نظافة ولوازم", "🧹", "#CCFBF1", "اللوازم والمهمات", new[] { "3251", "325" }),
        ("travel", "سفر وإيفاد", "✈", "#DBEAFE", "السفر والإيفاد لأغراض النشاط", new[] { "331132", "33113" }),
        ("insurance", "تأمين", "🛡", "#E2E8F0", "أقساط التأمين", new[] { "3362", "336" }),
        ("bankfees", "عمولات وخدمات مصرفية", "🏦", "#FEF08A", "خدمات مصرفية", new[] { "3366", "336" }),
        ("professional", "خدمات قانونية ومحاسبية", "⚖", "#DDD6FE", "خدمات قانونية", new[] { "3365", "33673", "3367" }),
        ("other", "مصروفات أخرى", "📦", "#F1F5F9", "مصروفات اخرى", new[] { "3399", "339" }),
    };

    /// <summary>
    /// Same tuple shape as the expense presets. Keys such as rent, transport and maintenance also
    /// appear there, so a key is unique only within its own array. Scrap and other list 4319 and
    /// 492 in opposite order.
    /// </summary>
    private static readonly (string Code, string Name, string Icon, string Color, string AccountType, string[] Codes)[] RevenuePresets =
    {
        ("services", "خدمات مقدمة", "🛠", "#E0F2FE", "ايراد خدمات مقدمة", new[] { "43121", "4312", "431" }),
        ("rent", "إيرادات إيجار", "🏢", "#ECFDF5", "إيجار مباني تجارية", new[] { "434122", "4342", "43411", "434" }),
        ("consulting", "أتعاب واستشارات", "📋", "#FEF3C7", "إيراد خدمات استشارية وفنية", new[] { "4314", "431" }),
        ("commissions", "عمولات ووساطة", "🤝", "#EDE9FE", "ايراد عمولة بيع", new[] { "4392", "439" }),
        ("transport", "نقل وتوصيل", "🚚", "#E0E7FF", "إيرادات خدمات النقل البري", new[] { "43111", "43119", "4311" }),
        ("maintenance", "صيانة وتركيب", "🔧", "#FCE7F3", "إيراد خدمات الصيانة والتصليح", new[] { "432", "43" }),
        ("investments", "عوائد استثمارات", "📈", "#D1FAE5", "مقسوم أرباح استثمارات", new[] { "4351", "437", "435" }),
        ("asset_gains", "أرباح بيع أصول", "🏷", "#FFEDD5", "مكاسب الممتلكات والآلات والمعدات", new[] { "4911", "491" }),
        ("grants", "منح وتعويضات", "🎁", "#F3E8FF", "تبرعات مستلمة", new[] { "4821", "48221", "482" }),
        ("scrap", "بيع مخلفات وسكراب", "♻", "#CCFBF1", "إيرادات عرضية ومخلفات", new[] { "4319", "492" }),
        ("other", "إيرادات أخرى", "✨", "#F1F5F9", "إيرادات عرضية أخرى", new[] { "492", "4319", "49" }),
    };

    /// <summary>
    /// Static and concurrent, so entries are shared by all repository instances and are safe to
    /// update from parallel requests.
    /// </summary>
    private static readonly ConcurrentDictionary<int, AiSessionMemory> _aiSessions = new();

    /// <summary>
    /// All references are nullable, so a session can remember an account, an item, both or neither.
    /// UpdatedAtUtc carries an offset, so it is unambiguous across time zones.
    /// </summary>
    private sealed record AiSessionMemory(int? AccountId, string? AccountName, int? ItemUnitId, string? ItemName, string IntentKind, DateTimeOffset UpdatedAtUtc);

    /// <summary>
    /// Ordinal comparison matches exact characters only. Each spelling variant, for example شكد and
    /// شگد, therefore needs its own entry.
    /// </summary>
    private static readonly HashSet<string> _conversationalStopWords = new(StringComparer.Ordinal)
    {
        // Derivatives & Object markers
        "ه", "ها", "هم", "هذا", "هاي", "هذه", "ذاك", "عليه", "عليها", "له", "لها", "منه", "منها", "بيها", "بيه",
        // Synonyms for Account/Balance
        "حسابه", "حسابها", "حساب", "الحساب", "رصيده", "رصيدها", "رصيد", "الرصيد", "سعره", "سعرها", "سعر", "السعر", "كلفته", "كلفتها", "كلفه", "الكلفه",
        // Invoices, Receipts, Payments
        "فاتوره", "الفاتوره", "فواتيره", "فواتير", "قائمه", "القائمه", "قوائمه", "تسديد", "التسديد", "تسديداته", "تسديدات", "دفعه", "الدفعه", "دفعاته", "دفعات", "سند", "سنداته", "قبض", "دفع", "سدد",
        // Interrogatives & Latest markers
        "متي", "شوكت", "يمته", "اخر", "اول", "وشنو", "شنو", "ما", "ماهي", "ماهو", "هل", "كيف",
        // Quantity/Items filters
        "تفاصيلها", "تفاصيله", "تفاصيل", "التفاصيل", "موادها", "مواد", "وشكد", "شكد", "اشكد", "شگد", "كم", "بيش", "مبلغ", "المبلغ", "مبلغها", "مبلغه",
        // Action & Profile Synonyms
        "الباقي", "باقي", "بقي", "بذمته", "بذمه", "دينه", "دين", "اعرض", "انطيني", "عطني", "اعطني", "جيبلي", "شوفني", "افتح", "كشف", "الكشف",
        "الكامل", "كامل", "بالتفصيل", "مفصل", "حركاته", "حركته", "حركه", "الحركات", "كل", "جميع", "سجل",
        "تليفونه", "تلفونه", "تليفون", "تلفون", "رقمه", "رقم", "هاتفه", "هاتف", "موبايله", "موبايل", "عنوانه", "عنوان",
        "سقف", "الائتمان", "الائتماني", "وسقف", "معلوماته", "معلومات", "يطلبنا", "يطلبنه", "نطلبه", "نطلب",
        "الزبون", "المورد", "العميل", "ماده", "صنف", "بالجمله", "بالمفرد", "جمله", "مفرد"
    };

    private sealed record FiscalYearContext(int FiscalYearId, string Name, DateTime StartDate, DateTime EndDate, int BaseCurrencyId);

    /// <summary>
    /// IsPackagingMaterial defaults to false, so construction may omit it.
    /// </summary>
    private sealed record ItemStockCostSnapshot(
        int ItemUnitId,
        int ItemId,
        string ItemCode,
        string ItemName,
        string UnitName,
        string Barcode,
        decimal SystemQty,
        decimal UnitCost,
        decimal DefaultSalePrice,
        bool IsService,
        bool IsPackagingMaterial = false
    );

    private sealed partial record PreparedInvoiceLine(
        int LineNo,
        int ItemUnitId,
        int StoreId,
        string ItemCode,
        string ItemName,
        string Barcode,
        bool IsService,
        decimal Quantity,
        decimal UnitPrice,
        decimal Discount,
        decimal Total,
        decimal UnitCost,
        decimal TotalCost,
        bool IsGift = false
    );

    /// <summary>Checks if <paramref name="prefix"/> occurs in <paramref name="text"/> at a word boundary (start or word-start)
    /// with a start position ≤ <paramref name="maxStartIdx"/>. Returns the index where the tail after the prefix begins.</summary>
    internal static bool TryMatchPrefixAtWordBoundary(string text, string prefix, int maxStartIdx, out int tailStartIdx)
    {
        // The out value must be assigned on every path; -1 marks no match.
        tailStartIdx = -1;
        // Only the first ordinal occurrence is tested, and a failed first occurrence is never
        // retried further on. For example, text "xab ab" with prefix "ab" fails at index 1 even
        // though index 4 would qualify. An empty prefix is found at index 0.
        int idx = text.IndexOf(prefix, StringComparison.Ordinal);
        // A negative maxStartIdx rejects every match.
        if (idx < 0 || idx > maxStartIdx)
        {
            return false;
        }
        // Only a plain space counts as a left boundary; a tab or punctuation before the prefix
        // fails.
        if (idx > 0 && text[idx - 1] != ' ')
        {
            return false;
        }
        int after = idx + prefix.Length;
        // The prefix must also end at a space or at the end of text, so it has to be a whole word,
        // not just a word start.
        if (after < text.Length && text[after] != ' ')
        {
            return false;
        }
        // The tail starts at the separating space, not the next word. For "pay 50" with prefix
        // "pay" and maxStartIdx 0, idx is 0 and tailStartIdx is 3.
        tailStartIdx = after;
        return true;
    }

    /// <summary>صياغة نسبية للتاريخ: اليوم/أمس/قبل N أيام.</summary>
    internal static string FormatRelativeDays(DateTime dt)
    {
        // Only the date parts are compared, against local today. A time of 23:59 yesterday still
        // gives 1, and future dates give negative values.
        int days = (DateTime.Today - dt.Date).Days;
        // Arms are tried in order, so the ≤10 arm sees only 3 to 10 and uses the plural أيام. From
        // 11 upward the accusative singular يوماً is used.
        return days switch
        {
            <= 0 => "اليوم",
            1 => "أمس",
            2 => "قبل يومين",
            <= 10 => $"قبل {days} أيام",
            _ => $"قبل {days} يوماً",
        };
    }
}
