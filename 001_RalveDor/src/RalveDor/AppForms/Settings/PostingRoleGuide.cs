/*
 * Turns posting-rule keys into display text for a settings screen: a group name, a short group
 * label, a question, a meaning, an example, and a note for roles that no posting engine reads. A
 * static ordinal dictionary is built once by BuildMap through Add. TryGet is the single lookup
 * into it. The public accessors combine that lookup with PostingRuleKeys.HasEngine, so a key
 * without an engine gets the planned group, a disabled suffix or note, and no example, whatever
 * its map entry holds. GroupsInOrder and GroupOrder fix the order in which group names are shown,
 * and ModuleCaption maps module codes to captions on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppForms.Settings
{
    public static class PostingRoleGuide
    {
        /// <summary>
        /// Group names are both the display text and the identity of a group: GroupGlyph switches
        /// on them, GroupOrder lists them, and each map entry stores one, so changing a value here
        /// changes every comparison that uses it.
        /// </summary>
        public const string GroupSelling = "البيع والإيرادات";
        public const string GroupCost = "كلفة ما تبيعه";
        public const string GroupInventory = "المخزون وفروقات الجرد";
        public const string GroupBuying = "الشراء والمردودات والخصومات";
        public const string GroupTaxes = "الضرائب";
        public const string GroupCashParties = "النقد والصناديق والصكوك";
        public const string GroupParties = "الزبائن والموردون والموظفون";
        public const string GroupProduction = "التصنيع والإنتاج";
        public const string GroupProjects = "المشاريع والمقاولات";
        public const string GroupAssets = "الأصول الثابتة";
        public const string GroupProvisions = "المخصصات والديون المتعثرة";
        public const string GroupPayroll = "الرواتب ومنافع الموظفين";
        public const string GroupFinance = "القروض والإيجار وفروق العملة";
        public const string GroupClosing = "الإقفال السنوي والأرصدة الافتتاحية";
        public const string GroupWarranty = "الضمان وعقود الخدمة";
        public const string GroupBranches = "الفروع والاعتمادات المستندية";
        public const string GroupPlanned = "أدوار بلا محرك (مخطط)";

        /// <summary>
        /// Fixed banner text for roles with no engine. The generic sentence returned by
        /// NoEngineNote is a separate literal, so editing one leaves the other unchanged.
        /// </summary>
        public const string NoEngineBanner = "مخطط - لا يقرأ هذا الدور أي ترحيل آلي اليوم، فضبط حسابه لا يُنشئ قيداً.";

        /// <summary>
        /// Display order for group names, read by GroupsInOrder. It lists each of the 17 group
        /// constants once, with the planned group last, so roles without an engine sort after every
        /// working group.
        /// </summary>
        public static readonly string[] GroupOrder = new[]
        {
            GroupSelling, GroupCost, GroupInventory, GroupBuying, GroupTaxes,
            GroupCashParties, GroupParties, GroupProduction, GroupProjects, GroupAssets,
            GroupProvisions, GroupPayroll, GroupFinance, GroupClosing, GroupWarranty,
            GroupBranches, GroupPlanned
        };

        /// <summary>
        /// Static fields initialise in textual order, so BuildMap runs before NoEngineNotes below
        /// is assigned. BuildMap must therefore never read NoEngineNotes, or it would see null.
        /// </summary>
        private static readonly Dictionary<string, PostingRoleHelp> Map = BuildMap();

        /// <summary>
        /// Per-key notes for roles without an engine, looked up by NoEngineNote after trimming the
        /// key. Several keys here are plain literals rather than PostingRuleKeys members. They
        /// match only when the caller's key is equal under ordinal comparison, so case and spelling
        /// must agree exactly.
        /// </summary>
        private static readonly Dictionary<string, string> NoEngineNotes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [PostingRuleKeys.TransferCost] = "تحويل النقد بين صناديق الشركة (في صفحة التسوية) لا يرحّل عبر النوع - إن ظهر لك مع الموديولات الأخرى فراجع دفتر شيكاتك",
            ["حول العملة"] = "احتساب فروقات قبض/دفع الفواتير بالعملة الأجنبية يتم يدوياً: سند تسوية يُكتب بحسابات الفرق المعروفة أدناه",
            ["DualCurrency"] = "ربح الصرف غير المحقق عن النقد الأجنبي يُقيّد يدوياً: فرق الصرف بين سعرك واليوم (قبض) = مدين النقد / دائن ربح الصرف",
            ["ReceiptFee"] = "عمولة/تحصيل رُحّلا معاً مع النقد المستلم؛ ويمكن تسجيل قيد يدوي بـ مدين للنقد",
            ["PaymentFee"] = "عمولة/تحويل الدفع المدفوعة للغير تُرحّل لحسابك ضمن السند بعد حفظه",
            ["إقفال المصروف"] = "إقفال المصاريف السنوي قيد يدوي زمني: مدين الأرباح المحتجزة بالأرصدة في غير الموديولات المفعّلة لديك",
            ["EQ.Outro.C"] = "أرصدة الافتتاح الخاصة بك يدوية تماماً - لكل عنصر خانة في نموذجها هنا، اختر مقابلاً إن وُجد وأقفل سنتك عبر نموذج الإجراء",
            ["CurrentYear"] = "ربح السنة يُقفل يدوياً: الأرباح المحتجزة من الحسابات بالموديولات المفعّلة لديك"
        };

        /// <summary>
        /// Returns a short label for a group name. A C# string switch compares by exact ordinal
        /// equality, so a name that differs in spacing or case, or a null, falls to the default
        /// label.
        /// </summary>
        public static string GroupGlyph(string group)
        {
            switch (group)
            {
                case GroupSelling: return "بيع";
                case GroupCost: return "تكلفة";
                case GroupInventory: return "مخزون";
                case GroupBuying: return "شراء";
                case GroupTaxes: return "ضرائب";
                case GroupCashParties: return "نقد";
                case GroupParties: return "أطراف";
                case GroupProduction: return "تصنيع";
                case GroupProjects: return "مشاريع";
                case GroupAssets: return "أصول";
                case GroupProvisions: return "مخصّصات";
                case GroupPayroll: return "رواتب";
                case GroupFinance: return "تمويل";
                case GroupClosing: return "إقفال";
                case GroupWarranty: return "ضمان";
                case GroupBranches: return "فروع";
                case GroupPlanned: return "لاحقاً";
                // This default literal is the same general label that GroupOf returns for a key
                // that has an engine but no map entry, so such keys get a consistent short label.
                default: return "عام";
            }
        }

        /// <summary>
        /// Single lookup into Map. It returns false with help set to null when the key is null,
        /// empty or whitespace, and otherwise looks up the trimmed key.
        /// </summary>
        public static bool TryGet(string ruleKey, out PostingRoleHelp help)
        {
            help = null;
            if (string.IsNullOrWhiteSpace(ruleKey)) return false;
            // Keys are stored exactly as Add received them, while the input is trimmed here. The
            // comparer is ordinal, so "CashSaleNet " finds the same entry as "CashSaleNet", but a
            // different letter case does not.
            return Map.TryGetValue(ruleKey.Trim(), out help);
        }

        /// <summary>
        /// Group for a key, in priority order: the planned group when HasEngine is false, even if
        /// the map files the key elsewhere; then the map entry's group; and when there is no entry,
        /// the general label.
        /// </summary>
        public static string GroupOf(string ruleKey)
        {
            if (!PostingRuleKeys.HasEngine(ruleKey)) return GroupPlanned;
            return TryGet(ruleKey, out var h) ? h.Group : "عام";
        }

        /// <summary>
        /// Question text for a key. The map question is used when it is non-blank. Otherwise the
        /// fallback rule name is used when non-blank, and otherwise the raw key, with null turned
        /// into an empty string. For example, an unmapped key "K" with a blank fallback yields "K".
        /// </summary>
        public static string QuestionOf(string ruleKey, string fallbackRuleName)
        {
            string q = TryGet(ruleKey, out var h) && !string.IsNullOrWhiteSpace(h.Question) ? h.Question : (string.IsNullOrWhiteSpace(fallbackRuleName) ? ruleKey ?? string.Empty : fallbackRuleName);
            // For a key without an engine, the disabled suffix is appended to whichever text was
            // chosen above, so the map text itself never has to carry that warning.
            return PostingRuleKeys.HasEngine(ruleKey) ? q : q + " - معطّل الآن (لا يرحّل أي موديول)";
        }

        /// <summary>
        /// Meaning text for a key. Unlike QuestionOf, a blank map meaning falls back to
        /// fallbackRuleName as given, even when that is blank, and never to the key itself.
        /// </summary>
        public static string MeaningOf(string ruleKey, string fallbackRuleName)
        {
            string m = TryGet(ruleKey, out var h) && !string.IsNullOrWhiteSpace(h.Meaning) ? h.Meaning : (fallbackRuleName ?? string.Empty);
            if (PostingRuleKeys.HasEngine(ruleKey)) return m;
            string note = NoEngineNote(ruleKey);
            // For a key without an engine, the result is the fixed note prefix, then the key's
            // note from NoEngineNote, then an em dash and the meaning, but only when the meaning
            // is non-blank. An empty meaning gives just the prefix and the note.
            return "[ملاحظة] لا يرحّل أي موديول آلياً اليوم" + note + (string.IsNullOrWhiteSpace(m) ? string.Empty : " \u2014 " + m);
        }

        /// <summary>
        /// An example is shown only for keys that have an engine. A key without one gets an empty
        /// string even when its map entry has an example, and a null Example is also turned into an
        /// empty string.
        /// </summary>
        public static string ExampleOf(string ruleKey)
        {
            if (!PostingRuleKeys.HasEngine(ruleKey)) return string.Empty;
            return TryGet(ruleKey, out var h) ? h.Example ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Returns an empty string for keys that have an engine. Otherwise it returns the trimmed
        /// key's entry in NoEngineNotes, or a generic sentence when there is none.
        /// </summary>
        public static string NoEngineNote(string ruleKey) =>
            PostingRuleKeys.HasEngine(ruleKey) ? string.Empty
                : (NoEngineNotes.TryGetValue(ruleKey.Trim(), out var n) ? n
                    : "لا يرحّل أي موديول آلياً اليوم - ضبط حساب هذا الدور لا يُنشئ قيداً");

        /// <summary>
        /// Chooses between a caption from the rules table and a fallback. The trimmed table caption
        /// is kept when it contains at least one character in the Unicode Arabic block U+0600 to
        /// U+06FF. Otherwise arabicFallback is returned, or an empty string when that is null.
        /// </summary>
        public static string RoleCaption(string ruleNameFromTable, string arabicFallback)
        {
            string caption = (ruleNameFromTable ?? string.Empty).Trim();
            // One Arabic character is enough: a mixed caption such as "VAT ضريبة" is kept as it
            // is. A null or whitespace-only caption trims to empty, so this loop never runs and
            // the fallback is used.
            foreach (char c in caption)
            {
                if (c >= '؀' && c <= 'ۿ') return caption;
            }
            return arabicFallback ?? string.Empty;
        }

        /// <summary>
        /// The sentence names whatever GroupOf returns, so a key without an engine points the user
        /// at the planned group, not at the group its map entry lists.
        /// </summary>
        public static string WhereToSet(string ruleKey) => "تُضبط من صفحة القيود المحاسبية في مجموعة «" + GroupOf(ruleKey) + "»";

        /// <summary>
        /// Maps a module code to a caption. The code is trimmed and lower-cased with the invariant
        /// culture first, so "  Sales " matches the "sales" case.
        /// </summary>
        public static string ModuleCaption(string moduleCode)
        {
            switch ((moduleCode ?? string.Empty).Trim().ToLowerInvariant())
            {
                // Null, empty and whitespace-only codes all normalise to "" and get an empty
                // caption. Any other unmatched code gets the generic default caption below.
                case "": return string.Empty;
                case "sales": return "المبيعات";
                case "buying": return "الشراء";
                case "stock": return "المخزون";
                case "cost_center": return "مراكز الكلفة";
                case "branches": return "الفروع";
                case "fixed_assets": return "الأصول الثابتة";
                case "maintenance": return "الصيانة";
                case "cash_boxes": return "الصناديق والبنوك";
                case "checks": return "الشيكات";
                case "tax_centers": return "مراكز الضرائب";
                case "government_payments": return "مدفوعات حكومية";
                case "projects": return "المشاريع";
                case "construction_contracts": return "عقود الإنشاء";
                case "manufacturing": return "التصنيع";
                case "payroll": return "الرواتب";
                case "debt_loans": return "القروض";
                case "lease_contracts": return "عقود الإيجار";
                case "credit_notes": return "الإشعارات الدائنة";
                case "debit_notes": return "الإشعارات المدينة";
                case "employees": return "الموظفون";
                case "customers": return "الزبائن";
                case "suppliers": return "الموردون";
                case "jobs": return "الوظائف الحرة";
                case "expense_categories": return "بنود المصروفات";
                case "revenue_categories": return "بنود الإيرادات";
                case "acq_cost_centers": return "توجيه مشتريات الموجودات الثابتة";
                case "ref_state_tax": return "المصلحة الضريبية";
                case "ref_courts": return "المحاكم والملاحقات";
                case "acc_close": return "الإقفال السنوي";
                default: return "الدور العام الموحّد";
            }
        }

        /// <summary>
        /// Orders the group names that are present for display: known groups first, in GroupOrder
        /// sequence, then any unknown names sorted ordinally. For example, {GroupTaxes, "X",
        /// GroupSelling, GroupTaxes} yields GroupSelling, GroupTaxes, "X". This is an iterator, so
        /// present is read only when the result is first enumerated.
        /// </summary>
        public static IEnumerable<string> GroupsInOrder(IEnumerable<string> present)
        {
            // The HashSet removes duplicates, and a null input becomes an empty set, which yields
            // nothing rather than throwing.
            var pending = new HashSet<string>(present ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            foreach (string g in GroupOrder)
            {
                // Remove returns true only for a name that is still present. This yields each
                // known group at most once and leaves only the unknown names in the set for the
                // second loop.
                if (pending.Remove(g)) yield return g;
            }
            // Unknown names are sorted ordinally, so their order does not depend on the order of
            // the input sequence.
            foreach (string extra in pending.OrderBy(s => s, StringComparer.Ordinal)) yield return extra;
        }

        /// <summary>
        /// Registers one help entry. Blank keys are ignored, and an existing key is never
        /// overwritten, so the first Add call for a key wins and any later call for it has no
        /// effect.
        /// </summary>
        private static void Add(Dictionary<string, PostingRoleHelp> d, string grp, string key, string question, string meaning, string example)
        {
            if (string.IsNullOrWhiteSpace(key) || d.ContainsKey(key)) return;
            d[key] = new PostingRoleHelp { RuleKey = key, Group = grp, Question = question, Meaning = meaning, Example = example };
        }

        /// <summary>
        /// Builds the lookup once at type initialisation, keyed by ordinal string comparison. The
        /// order of the calls below only decides which of two duplicate registrations wins. Display
        /// order comes from GroupOrder, which is why the projects entries near the end still sort
        /// before the closing groups.
        /// </summary>
        private static Dictionary<string, PostingRoleHelp> BuildMap()
        {
            var d = new Dictionary<string, PostingRoleHelp>(StringComparer.Ordinal);

            Add(d, GroupSelling, PostingRuleKeys.CashSaleNet, "صافي ما تبيعه نقدا", "يدخل لحسابك صافي مبلغ البيع بعد خصم الخصومات والضرائب والرسوم.", "لقمة غداء بـ115 د.أ نقدا: مدين الصندوق 115 د.أ / دائن المبيعات 115 د.أ.");
            Add(d, GroupSelling, PostingRuleKeys.ReceiptFee, "عمولة شركة الحوالة التي تخصمها أنت أو يخصمها المستلم", "نسبة من مبلغ ما يجعله العميل أو المستلم لغيره؛ العمولة تُخصم منه وتحصيلها توقّعي مثل أي عمولة. تسجَّل كرصيد سلفة لدى شركة الحوالة لدى الصرافة. إن كانت العمولة ثابتة لا نسبة، ضع صفر وسجِّل الثابت.", "استلام غدير 100 د.أ نقدا وعمولة مخصومة 3 د.أ: مدين الصندوق 100 / دائن السلفة 97 (عائد مستقل).");
            Add(d, GroupSelling, PostingRuleKeys.PaymentFee, "عمولة شركة الحوالة التي يخصمها المستلم لا أنت", "نسبة من مبلغ الحوالة التي ستدفعها لشخص آخر؛ المستلم يأخذ المبلغ كاملاً لأن العمولة ليست من عندك. وتسجَّل كمبيعات على حسابك.", "دفع 200 د.أ عبر شركة الحوالة و3 د.أ عمولة نفقة عليك: مدين النفقة 3 / دائن السلفة 3.");
            Add(d, GroupSelling, PostingRuleKeys.ProductRevenue, "بيع السلع والوحدات النقدية", "إيراد البيع مباشرة، لا لبس فيه متى ما دخل المبيعات.", "بيع بطاقة شحن.");
            Add(d, GroupSelling, PostingRuleKeys.ServiceRevenue, "أتعاب الأعمال الحرة", "أتعاب تسند لك كاسم محترف/مستقل بعيداً عن بيع المنتج، مثل عمولة الوساطة.", "أتعاب مشورة أو تنفيذ خدمة مرقمة.");
            Add(d, GroupSelling, PostingRuleKeys.TransferRevenue, "إيراد توصيل تدفعه شركة أخرى لك", "تنسّق شحنات شركة الحوالة وفي النهاية تدفع هي لك أجر التوصيل؛ يرحّل كإيراد خال من ضريبة المبيعات.", "تسوية مستحقة لك لأداء التوصيل عن الشركة.");
            Add(d, GroupSelling, PostingRuleKeys.WarrantyRevenue, "الخدمة التي بعتها مع الضمان موزّعة على الفترات", "تقبض مرة مقدماً، وينزل من المبيعات جزء كل فترة؛ غير المنزّل يبقى التزام خدمة عليك ولا يختفي.", "عقد صيانة سنوي 1200؛ كل شهر ينزل مرقمة من المبيعات وينزل جزء من الالتزام.");
            Add(d, GroupSelling, PostingRuleKeys.ShippingRevenue, "أتعاب الإرسال التي يدفعها الزبون لك", "أتعاب تسوية مستحقة عن النقل، غير أتعاب بيع منتج بالجملة.", "فاتورة إرسال مخصومة من تسوية مستحقة.");
            Add(d, GroupSelling, PostingRuleKeys.CommissionRevenue, "عمولة الوساطة والتسويق التي تحصل عليها", "أتعاب وساطة/إحالة صحفية تسند لك؛ يُقيَّد عليها البوابة المستحقة حسب القانون.", "عمولة ترويج شعرية في خدمة قنوات الأُنس.");
            Add(d, GroupSelling, PostingRuleKeys.FronReceivable, "مديونيتك لقاء نشر بدأ لكن زبونك لم ينته من دفعه بعد", "حماية للأصل كعائد مستحق، لا إيراد اكتسبته بعد؛ يبدأ وهو ذمة لك على الطرف الذي تعامل معه.", "أمر دفع نقدي قائم لحين تسويته بالتقسيط.");
            Add(d, GroupSelling, PostingRuleKeys.AllowanceRevenue, "تخفيض لاحق لا مرتجع", "منتج معيب ابقه لديك، لكن نزّل الفاتورة - خصم صريح لا مرتجع شحنة، وضريبته تثبت على أساس التخفيض.", "تخفيض تعويضي على فاتورة مدفوعة.");
            Add(d, GroupSelling, PostingRuleKeys.FrontRevenue, "النشر الصحفي كدفعة واحدة منذ البداية", "تحصل عليها وأنت مكلف بخدمة لاحقة طيلة الأسابيع التي يُعقد فيها الإعلان.", "باقة دعاية إعلانية بسعر ثابت.");
            Add(d, GroupCost, PostingRuleKeys.ProductCost, "تكلفة بضاعة التجارة التي بعتها", "في تجارة المنتج، يظهر إيراده وتكلفته معاً متى ما طبّقت موجودات التجارة (المخزون).", "بطاقة شحن قيمتها المخزنية 82.");
            Add(d, GroupCost, PostingRuleKeys.ServiceCost, "تكلفة تنفيذ خدمتك", "يفصل تكلفة العمال اللحظية عن الإيراد لقطاع الخدمات والمحامي.", "عمالة تنفيذ الخدمة المحسوبة.");
            Add(d, GroupCost, PostingRuleKeys.CostCenterRevenue, "إيراد قناة أو ورشة عمل مستقلة", "بنود منفصلة، كالجلسات المصورة والترجمة لمكتب ترجمة.", "خدمة ترجمة موثقة تؤدى حصريا باسمك.");
            Add(d, GroupCost, PostingRuleKeys.CostCenterCost, "مصروف قناة أو ورشة عمل لا يشمل الضرائب التراكمية الأصل", "تُربط الفاتورة بالطلب وهذه الورشة أو القناة لاحتساب هوامش الأرباح الحقيقية.", "أجر مترجم المناوبة.");
            Add(d, GroupCost, PostingRuleKeys.ManufacturingInKind, "تصنيع داخل بيتك", "الخامات تُستهلك بلا فاتورة من موردها لأنك أنت من يصنع، والتكلفة تتحرر سلعةً منتهية.", "إنتاج بخاخات الهيئة الرقمية للأُنس.");
            Add(d, GroupCost, PostingRuleKeys.ShippingHandlingCost, "تكلفة التغليف والصرف من مستودعك", "وحدات منتهية أو مستلزمات التغليف المنفصلة.", "صرف وحدات جاهزة بلا صندوق بعد.");
            Add(d, GroupCost, PostingRuleKeys.CourierCost, "أجرة الناقل التي يتركها المستلم لك", "يأخذ شريكك ما كان عليه التسديد ويجلب لك ما قبضه مع المندوب؛ لك هامشك نظير جلبك الأموال.", "هامش الناقل لكل رحلة تحصيل حقيقية.");
            Add(d, GroupCost, PostingRuleKeys.ServiceCost2, "شراء مواد تُصرف لينتهي منها المشروع", "شهادات/تجهيزات الصرف لتنفيذ خدمة.", "تكلفة طباعة نشرة الطباعة الظرفية.");
            Add(d, GroupCost, PostingRuleKeys.ReceiptFeeCost, "عمولة ما قبضته نقداً تصرفه سلعةً منك", "صرفت العمولة من مستودعك كسلعة، فتتحول قبل ذلك إلى استهلاك.", "وحدة عمولة منتجة مصروفة من مستودع شركائك.");
            Add(d, GroupInventory, PostingRuleKeys.StockIn, "بضاعة وصلتك", "الأنواع الاستيلاكية بلا مستندات توريد ترحّل عبر فواتير الشراء والمردودات والزيادات/العجز.", "بصمة شركات الاتصال ورد من مشتريات الأصول.");
            Add(d, GroupInventory, PostingRuleKeys.StockOut, "بضاعة خرجت", "تقبل الزيادات/العجزات والتسويات والفواتير والمردودات للعدادات لها.", "جرد يدوي زائد على الأصناف الاستيلاكية.");
            // TransferCost is registered here under the inventory group. Because Add keeps the
            // first entry, TryGet returns this group and text for that key, and the later
            // registration under the cash group is skipped.
            Add(d, GroupInventory, PostingRuleKeys.TransferCost, "تحويل النقد بين صناديق الشركة (في صفحة التسوية) لا يرحّل عبر النوع - إن ظهر لك مع الموديولات الأخرى فراجع دفتر شيكاتك", "دفترك في صندوق المخصوم - مفعّل عند القطع البنكية والصرافة.", "حسم عمولة الحوالة التي خصمها البنك.");
            // These literal keys match keys in NoEngineNotes. When HasEngine is false for them,
            // GroupOf reports the planned group and MeaningOf prefixes the note from that table,
            // rather than using this inventory entry's group.
            Add(d, GroupInventory, "حول العملة", "احتساب فروقات قبض/دفع الفواتير بالعملة الأجنبية يتم يدوياً: سند تسوية يُكتب بحسابات الفرق المعروفة أدناه", "ربحت عمولة الصرف التي أُبقيت لك على المبلغ المالي.", "تعديل قيد الشراء/المبيعات بحساب الفرق.");
            Add(d, GroupInventory, "DualCurrency", "ربح الصرف غير المحقق عن النقد الأجنبي يُقيّد يدوياً: فرق الصرف بين سعرك واليوم (قبض) = مدين النقد / دائن ربح الصرف", "غير الموزّع عملياتياً بعد من مدفوعات الصرف والفواتير.", "فرع أجنبي لم تعمل على الحركة فيها.");
            Add(d, GroupInventory, PostingRuleKeys.ShortageSurplus, "فرق الجرد والزيادة والعجز", "حركة تسوية تنظم إعادة الوزن أو الزيادات التي تباشر وحدها بإرسال كمية العداد والكلفة في قيود تسمية الزيادة والعجز.", "فرق جرد شهيتي في صفحة الزيادة والعجز.");
            Add(d, GroupBuying, PostingRuleKeys.ProductPurchase, "شراء البضاعة", "بضاعة التجارة التي اشتريتها هي نفسها التي ستبيعها ومن أين جئت بها.", "شراء منتج ضمن المنتج الأساسي.");
            Add(d, GroupBuying, PostingRuleKeys.ServiceEquipmentPurchase, "عملية بطبقة المفترض", "شراء بطبقة الآلة لا موجودات التجارة أي برنامج جاسوسي على جهازك كموجودات ثابتة ليست بضاعة.", "تركيب تجهيزات الصوت والصورة والكاميرا في قاعة النساء.");
            Add(d, GroupBuying, PostingRuleKeys.ExpenseExemption, "المشتريات غير المعفية من ضريبة المبيعات", "ترحّل على حسابها الخاص بلا ضريبة، للمنتجات المعفاة أو المسموح استثناؤها.", "مواد صناعية معفاة من الضريبة.");
            Add(d, GroupBuying, PostingRuleKeys.FrynAssetTaxInput, "دخل من نفس ضريبة المدفوعات المذكورة أعلاه", "تورياد الأصل لكي لا يدخل ضريبة المبيعات في حسابك مباشرة مع التملك.", "تملك مكتبة الفرع الرئيسي.");
            Add(d, GroupBuying, PostingRuleKeys.ShippingHandlingExpense, "نفقات الشحن والإدارة المحمّلة على الفواتير", "مصاريف ترحمل بعد حفظ الفاتورة نفسها مع احتساب المحصلة.", "فاتورة نقل مخفضة من ضريبة المبيعات المحمّلة.");
            Add(d, GroupBuying, PostingRuleKeys.Discount, "خصم نسبة من مشترياتك", "الخصم المسبب إذا كان على البضاعة أو النفقات أو المخازن كلٌ يذهب إلى حسابه.", "إعفاء تجاري على منتج ثابت.");
            Add(d, GroupTaxes, PostingRuleKeys.SalesTax, "ضريبة المبيعات المستحقة على هامش تجارتك", "عبء الضريبة الحقيقي في مسيرة التجارة يدرج في موجودات التجارة إن طبقت تضمين الضريبة مع التكلفة ويدرج في الإيراد صافي مرجع البيع.", "استقطاعات ضريبة المبيعات الحقيقي.");
            Add(d, GroupTaxes, PostingRuleKeys.SalesAllowance, "استقطاع الخصم من ضريبة المبيعات", "يعدل بالثبات على وفق المستند الدائن أو شرح تسوية أو الرجوع إلى تضمين التسوية على وفق الخصم القانوني للمصلحة الضريبية.", "تعويض على منتج بصقل.");
            Add(d, GroupTaxes, PostingRuleKeys.SalesExport, "ضريبة مشترياتك مسترجعة", "ضريبة نفقاتك متى عدت صفريت تجارتك ونشرت تجاوزاتك الخارجية، فتصبح ذمة مستردة لك على المصلحة.", "تعبئة نقداً بخونانة المسجد.");
            Add(d, GroupTaxes, PostingRuleKeys.WithholdingTaxAssigned, "ضريبة مقدمة منه وضعت عليك", "العميل المنعشر يخصم ويسلمك خصماً مسبقاً لا يحول المبلغ لك ويحسب كضريبة تشكل ذمة لك تقدمها نيابة عنه.", "زبون مكلف منشوري في عقار أُناس.");
            Add(d, GroupTaxes, PostingRuleKeys.WithholdingTaxApplied, "خصم ضريبة سابقة للمصلحة", "ما خصمته منهم ورفّرتَه إلى المصلحة تحسبه دائناً لها، ولا يعتبر نفقة ضريبة في حسابك.", "توريد هيئة خصم الضريبة.");
            Add(d, GroupTaxes, PostingRuleKeys.WithholdingTaxReceivable, "خصم ضريبة سابقة أحسبتها ضريبة مشتريتك", "ما دفعته من دخلك مشترياً مسبقاً وصار وعداً؛ كشف 25 د.أ خدمات من الإنشاء.", "خلوص استقطاع الرواتب.");
            Add(d, GroupCashParties, PostingRuleKeys.CashSupplier, "الخصم النقدي الذي حصلت عليه من المورد", "الخصومات من باب خفض المشتريات، وذمة العلاقة خصم المورد تحقق الدائنية المقدمة من الغير.", "حسم مريح للغينوتز في العقار والسلف.");
            Add(d, GroupCashParties, PostingRuleKeys.CashCustomer, "الخصم التجاري الذي حصلت عليه", "شرح مستقل؛ قيد إصدار العملة على عاتق الفرع لا لحمة السير لحساب الشركة.", "حسم سريع للشيكات للموزّع.");
            Add(d, GroupCashParties, PostingRuleKeys.CashLabor, "الخصم من السلف الممنوحة للموظف السابق", "تستخدم لترجمة حق الموظف محقق ، أو شرح العائد المفتوح المكفول له ، حالما تتحقق أداة السداد فعلاً.", "خصم ثابت من السلفة الممنوحة.");
            // This call repeats the TransferCost key already added under the inventory group, so
            // Add returns without storing it, and its group and texts never reach any accessor.
            Add(d, GroupCashParties, PostingRuleKeys.TransferCost, "تحويل النقد بين صناديق الشركة (في صفحة التسوية) لا يرحّل عبر النوع - إن ظهر لك مع الموديولات الأخرى فراجع دفتر شيكاتك", "قيد محايد لا يرفع أي دخل ترحيل آلي اليوم.", "قيد خصم بنكي.");
            Add(d, GroupParties, PostingRuleKeys.ReceiptFinanceFee, "فوائد كشف الحساب والتأمينات المصرفية وأقساط التطوير المجمعة", "أقساط التطوير المعتمدة للمبيعات مبينة بوضوح؛ ولمصروفات التحصيل، يخصم منها الفائدة ويحسب قيد الخالص.", "خصم فائدة.");
            Add(d, GroupParties, PostingRuleKeys.CustomerReceivable, "الطلب المقدم بين يدي: عميلك أصبح مديناً لك", "تعضده إذا سددت مسبقاً عن طريق السلسلة أو كانت علاقتك كموزّع مجازاً تتغلغل عبر السلسلة.", "مبلغ مقطوع لم يسلّم الفاتورة بعد.");
            Add(d, GroupParties, PostingRuleKeys.DefaultReceivable, "تحمّل منك ما كان على طرف آخر من الطلب المقدم", "مضمون إداري لا موضح بينه ر أموالك، تėديرا للعلاقة وتحمّل ما لموظفيك أن يسددوه دونك.", "تحمل المبلغ لأجل أن يخروج العميل.");
            Add(d, GroupParties, PostingRuleKeys.CustomerReturnSystem, "العميل يستطيع المرتجع من أسفل بأسفل", "دون إشعار دائن - قيد مستقل عن حركة السداد محدّداً ضرورياً و يبرهن انعكاسه على النظام.", "التغيير إلى تقديم.");
            Add(d, GroupParties, PostingRuleKeys.PersonalRefundC, "رجوع 50 على قبض سبق تسجيله", "تطبيقا للتخفيف على المعاملات اللاحقة بمدين بحسابات الصندوق بناء على المبالغ المودة للموظفين.", "سداد خاص أكثر من المبالغ المقدمة للموظفين.");
            // A literal key with an empty example string. ExampleOf returns it unchanged, so
            // callers get an empty example rather than a null one.
            Add(d, GroupParties, "عربون", "ضرورة تحديد للتنسيق المقدم المتحمّل على الموظفر.", "قيد مقدم.", string.Empty);
            Add(d, GroupParties, PostingRuleKeys.SupplierPayableOurs, "استعادة حقوقك لديهم", "تحقق داينية مقدمة منك للمورد، ويرحل فيها صفاتها الخارجية ككشرات أو شيكات.", "حساب المدعويين.");
            Add(d, GroupParties, PostingRuleKeys.DefaultPayable, "تحميله عنك ما كان عليهم وأساسه حسابك", "تخصيص دقيق للعلاقات لا ترحيلا معتمدا نافذا لحسابات المبالغ المقدمة.", "عقار أو ترغيب.");
            Add(d, GroupParties, PostingRuleKeys.AllowancesPersonal.NetToUs, "ترحيل حسباء لكل معاملة", "أقساط خاصة للارتفاع في ترحيلة النورة واجبا.", "مقترن بينه والمبادي.");
            Add(d, GroupParties, PostingRuleKeys.AllowancesPersonal.ToUs, "حرمان من شروطة والتسعيد والمبالغ", "جميع العمليات والتمازلات اليومية رصيدة - تستر أمان نشر.", "طلبك.");
            Add(d, GroupProduction, PostingRuleKeys.ManufacturingInKindMfg, "تستر الشهادة الطبية وتحسيب الغريق من واجبه", "حسابك بنقدة والشركة منها.", "توريد الخدمة.");
            Add(d, GroupProduction, PostingRuleKeys.ManufacturingLabor, "سداد جزائي", ".", ".");
            Add(d, GroupProduction, PostingRuleKeys.AllowanceManufacturingRoyalty, "سداد الاشتراك", "التصحيح إلينة.", "تحير.");
            Add(d, GroupProduction, PostingRuleKeys.WorkProgressNumbers, "صيغه.", "(Alone) حساب الاعتمادات.", "المحققة.");
            Add(d, GroupProduction, PostingRuleKeys.ManufacturingAllowances, "فقدان النورنالة بتغيير الصوصة المقدمة بادرات", "حسب ترخيص مختبره أديه لا تحقق إيرادا.", "كبرات.");
            Add(d, GroupAssets, PostingRuleKeys.FixedAssetPurchase, "خروج اخترا", "نخرة.", "كراف بنوتيل.");
            Add(d, GroupAssets, PostingRuleKeys.FixedAssetImpairment, "الهبوط الفني تماما", ".", "قراءة.");
            Add(d, GroupProvisions, PostingRuleKeys.PartyCustomer, "تسجيل حق قيمو للعملاء في الحساب التهذيبي", "في حسابك أو مدخلاتك المؤذنة الشاهدة.", "تجرده كل.");
            Add(d, GroupProvisions, PostingRuleKeys.PartySupplier, "بالما تخليص", ".", "أحكامها.d");
            Add(d, GroupPayroll, PostingRuleKeys.CashLaborPayroll, "سداد مقدم", ".", "انتهاء.");
            Add(d, GroupPayroll, PostingRuleKeys.TransferLabor, "تحويل", ".", "توصيل.");
            Add(d, GroupFinance, PostingRuleKeys.FxLoanUnrealized, "سداد عاجل عنها", ".", "الاثباع.");
            Add(d, GroupFinance, PostingRuleKeys.AllowanceLeaseRent, "سداد البطاقة", "المقدمة.", "(ثم).");
            Add(d, GroupClosing, PostingRuleKeys.RetainedEarnings, "أرصدة الافتتاح الخاصة بك يدوية تماماً - : جميع الصفحات توجه العربية مخطط", "هك بأنفسك،قيد الافتتاح سبب إنشائها ابتداء.", "تباليغ الفنية.");
            Add(d, GroupClosing, PostingRuleKeys.ManufacturingRetainedAdjust, "تعديل تدويري", "مركب وتدوير.", "Morning.");
            Add(d, GroupClosing, "إقفال المصروف", "إقفال المصاريف السنوي قيد يدوي زمني: مدين الأرباح المحتجزة بالأرصدة في غير الموديولات المفعّلة لديك", "صفر وإقفال.", "نقل أرصدتا-حساب (عرب 4).");
            Add(d, GroupClosing, "CurrentYear", "ربح السنة يُقفل يدوياً: الأرباح المحتجزة من الحسابات بالموديولات المفعّلة لديك", "ربط الموزع والهاتف العربي.", ".");
            // The projects entries are added after the closing ones, but GroupsInOrder still
            // places the projects group before the closing group, because GroupOrder and not the
            // insertion order sets the display sequence.
            Add(d, GroupProjects, PostingRuleKeys.ProgressBilling, "استلام منك.", ".", ".");
            Add(d, GroupProjects, PostingRuleKeys.ProgressExecution, "صيغه.", ".", ".");
            Add(d, GroupProjects, PostingRuleKeys.AdvanceReceived, "مقدم.", ".", ".");
            Add(d, GroupProjects, PostingRuleKeys.AdvanceRecognition, "مقدم.", ".", ".");
            Add(d, GroupProjects, PostingRuleKeys.ProgressExecutionRevenue, "بيع", "مصروفاً.", ".");
            Add(d, GroupWarranty, PostingRuleKeys.ServiceMaintenanceCost, "الشهادة الطبية", ".", ".");
            Add(d, GroupWarranty, PostingRuleKeys.ServiceRevenueUnearned, "الالتزام الضمان", ".", ".");
            Add(d, GroupWarranty, PostingRuleKeys.WarrantyServiceCost, "الالتزام.", ".", ".");
            Add(d, GroupWarranty, PostingRuleKeys.LaborMaintenance.ToUs, "الأرباح الثانوية", ".", ".");
            Add(d, GroupWarranty, PostingRuleKeys.AssetMfgRoyaltyAllowance, "التصحيح أو الاشتراك", ".", ".");
            Add(d, GroupBranches, PostingRuleKeys.BranchAffiliate, "خدمة كلية.", ".", ".");
            Add(d, GroupBranches, PostingRuleKeys.LetterOfCreditCost, "اعتمادات مستندية", ".", ".");
            Add(d, GroupBranches, PostingRuleKeys.LetterOfCreditSupplierSettle, "التسجيل", ".", ".");
            Add(d, GroupBranches, PostingRuleKeys.LetterOfCreditMargin, "الربح.", ".", ".");
            // The same dictionary instance is stored in Map and read through TryGet. No method
            // shown adds to it after this point, so its contents stay as built here.
            return d;
        }
    }
}
