/*
 * Rewrites free Arabic chat text into a shared normalized form, guesses a broad dialect from it,
 * and maps topics to navigation actions the current user may open. NormalizeOrthography is the
 * first step in every other text method: CanonicalizeForIntent applies it and then the phrase and
 * single-word tables, DetectDialectFlavor and TryBuildSocialOrThanksReply match word lists against
 * it, and InferSmartActions scans its output for topic words. Navigation lookups share two lazily
 * built dictionaries, one keyed by permission key and one by nav item name. One lock guards both,
 * and the static constructor's callbacks reset them to null so the next lookup rebuilds them from
 * MelroliaNavCatalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.AI
{
    /// <summary>
    /// توحيد لهجات عربية (عراقي، خليجي، مصري، شامي، مغربي…) إلى صيغة مشتركة لمطابقة النوايا.
    /// </summary>
    public static class ArabicDialectNormalizer
    {
        /// <summary>
        /// يحوّل الحروف الفارسية والمغاربية ومتغيرات الألف والياء والهاء والواو إلى الحرف العربي القياسي.
        /// </summary>
        public static char NormalizeDialectChar(char c)
        {
            // Maps one code point at a time with no context, so it works both inside
            // NormalizeOrthography (after lowercasing) and on its own; any character not listed
            // comes back unchanged.
            switch (c)
            {
                // U+06A9 keheh, and below it U+06AF gaf and U+06AD ng, all fold to U+0643 kaf, so
                // spellings typed on Persian or Urdu layouts compare equal to Arabic ones.
                case '\u06A9':
                    return '\u0643';
                case '\u06AF':
                    return '\u0643';
                case '\u06AD':
                    return '\u0643';
                // U+06CC Farsi yeh and U+06D2 yeh barree fold to U+064A yeh.
                case '\u06CC':
                    return '\u064A';
                case '\u06D2':
                    return '\u064A';
                // U+0686 tcheh folds to jeem and U+067E peh to beh.
                case '\u0686':
                    return '\u062C';
                case '\u067E':
                    return '\u0628';
                // U+06A4 veh and U+06A2 fold to feh; U+06A7 folds to qaf.
                case '\u06A4':
                case '\u06A2':
                    return '\u0641';
                case '\u06A7':
                    return '\u0642';
                // Teh marbuta U+0629 and heh with yeh above U+06C0 become plain heh U+0647, so a
                // word ending in ة matches the same word typed with ه.
                case '\u06C0':
                case '\u0629':
                    return '\u0647';
                // Alef with madda, alef with hamza above or below, and alef wasla all become bare
                // alef U+0627.
                case '\u0622':
                case '\u0623':
                case '\u0625':
                case '\u0671':
                    return '\u0627';
                // Alef maksura U+0649 becomes yeh, so a final ى and a final ي compare equal.
                case '\u0649':
                    return '\u064A';
                // The hamza carriers waw U+0624 and yeh U+0626 lose the hamza and become plain waw
                // and yeh.
                case '\u0624':
                    return '\u0648';
                case '\u0626':
                    return '\u064A';
                default:
                    return c;
            }
        }

        /// <summary>تطبيع إملائي: أرقام عربية/فارسية، حذف التطويل والتشكيل، الفواصل والاستفهام كمسافة، ثم توحيد الحروف.</summary>
        public static string NormalizeOrthography(string input)
        {
            // Null, empty or all-whitespace input gives an empty string, which every caller tests
            // to return early.
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            StringBuilder sb = new StringBuilder(input.Length);
            // Starting as true makes leading separators vanish instead of producing a leading
            // space.
            bool lastSpace = true;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // Arabic-Indic digits U+0660–U+0669 and extended digits U+06F0–U+06F9 become ASCII
                // by offset: U+0663 gives '0' + 3 = '3'.
                if (c >= '\u0660' && c <= '\u0669') c = (char)('0' + (c - '\u0660'));
                else if (c >= '\u06F0' && c <= '\u06F9') c = (char)('0' + (c - '\u06F0'));
                // Tatweel is removed entirely rather than turned into a separator.
                if (c == '\u0640') continue;
                // Harakat and the other combining marks in U+064B–U+065F, plus superscript alef
                // U+0670, are dropped, so vowelled and unvowelled spellings match.
                if (c >= '\u064B' && c <= '\u065F') continue;
                if (c == '\u0670') continue;
                // Whitespace, Arabic and Latin question marks and commas, the Arabic semicolon and
                // the exclamation mark all act as word separators.
                if (char.IsWhiteSpace(c) || c == '\u061F' || c == '?' || c == '\u060C' || c == ',' || c == '!' || c == '\u061B')
                {
                    // A run of separators collapses to one space: "كيفك؟؟  يا" becomes "كيفك يا".
                    if (!lastSpace) { sb.Append(' '); lastSpace = true; }
                    continue;
                }
                lastSpace = false;
                // Lowercasing only changes Latin letters, since Arabic has no case; every kept
                // character then passes through NormalizeDialectChar.
                sb.Append(NormalizeDialectChar(char.ToLowerInvariant(c)));
            }
            // Trim removes the single trailing space that remains when the input ends with a
            // separator.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Phrase table for CanonicalizeForIntent. Each key is matched as whole space-bounded words
        /// in the normalized input and replaced by its value. Entries are tried in array order
        /// against text that earlier entries have already rewritten. Order therefore decides the
        /// result, and one entry's output can be rewritten again by a later key.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] DialectPhraseRewrites = new[]
        {
            new KeyValuePair<string, string>("شلونك", "شنو الحال"),
            new KeyValuePair<string, string>("شلخبارك", "شنو الحال"),
            new KeyValuePair<string, string>("شخبارك", "شنو الحال"),
            new KeyValuePair<string, string>("شونك", "شنو الحال"),
            new KeyValuePair<string, string>("شنونك", "شنو الحال"),
            new KeyValuePair<string, string>("شلوني", "شنو الحال"),
            new KeyValuePair<string, string>("شلونكم", "شنو الحال"),
            new KeyValuePair<string, string>("شخباركم", "شنو الحال"),
            new KeyValuePair<string, string>("شحالك", "شنو الحال"),
            new KeyValuePair<string, string>("شحال", "شنو الحال"),
            new KeyValuePair<string, string>("كيفك", "شنو الحال"),
            new KeyValuePair<string, string>("كيفكم", "شنو الحال"),
            new KeyValuePair<string, string>("كيف الحال", "شنو الاحوال"),
            new KeyValuePair<string, string>("كيف احوالك", "شنو الاحوال"),
            new KeyValuePair<string, string>("كيف حالك", "شنو الاحوال"),
            new KeyValuePair<string, string>("وين الصفحة", "وينها الصفحة"),
            new KeyValuePair<string, string>("اين الصفحة", "وينها الصفحة"),
            new KeyValuePair<string, string>("فوين", "وينها الصفحة"),
            new KeyValuePair<string, string>("فويوين", "وينها الصفحة"),
            new KeyValuePair<string, string>("وين الاداة", "وينه الاداة"),
            new KeyValuePair<string, string>("وين الزر", "وينه الزر"),
            new KeyValuePair<string, string>("ودّني", "وديني"),
            new KeyValuePair<string, string>("ودي", "وديني"),
            new KeyValuePair<string, string>("ودي اشوف", "وديني اشوف"),
            new KeyValuePair<string, string>("ودي اعرف", "وديني اعرف"),
            new KeyValuePair<string, string>("ودي اغير", "وديني اغير"),
            new KeyValuePair<string, string>("ودي ازيد", "وديني ازيد"),
            new KeyValuePair<string, string>("عطني", "جيبلي"),
            new KeyValuePair<string, string>("أبي", "اريد"),
            new KeyValuePair<string, string>("أبي اشوف", "اريد اشوف"),
            new KeyValuePair<string, string>("أبي اعرف", "اريد اعرف"),
            new KeyValuePair<string, string>("أبي اغير", "اريد اغير"),
            new KeyValuePair<string, string>("أبي اضيف", "اريد اضيف"),
            new KeyValuePair<string, string>("عايز", "اريد"),
            new KeyValuePair<string, string>("عايزه", "اريد"),
            new KeyValuePair<string, string>("عاوز", "اريد"),
            new KeyValuePair<string, string>("عاوزه", "اريد"),
            new KeyValuePair<string, string>("عايز اشوف", "اريد اشوف"),
            new KeyValuePair<string, string>("عايز اعرف", "اريد اعرف"),
            new KeyValuePair<string, string>("عاوز اشوف", "اريد اشوف"),
            new KeyValuePair<string, string>("عاوز اعرف", "اريد اعرف"),
            new KeyValuePair<string, string>("أعد", "اريد"),
            new KeyValuePair<string, string>("أعد اشوف", "اريد اشوف"),
            new KeyValuePair<string, string>("أعد اعرف", "اريد اعرف"),
            new KeyValuePair<string, string>("ابغى", "اريد"),
            new KeyValuePair<string, string>("أبغى", "اريد"),
            new KeyValuePair<string, string>("ابي", "اريد"),
            new KeyValuePair<string, string>("ابغى اشوف", "اريد اشوف"),
            new KeyValuePair<string, string>("ابي اشوف", "اريد اشوف"),
            new KeyValuePair<string, string>("ودي اشوف", "اريد اشوف"),
            new KeyValuePair<string, string>("دابي", "اريد"),
            new KeyValuePair<string, string>("دابه", "اريد"),
            new KeyValuePair<string, string>("دبي", "اريد"),
            new KeyValuePair<string, string>("دابا", "اريد"),
            new KeyValuePair<string, string>("حب اعرف", "اريد اعرف"),
            new KeyValuePair<string, string>("حاب اعرف", "اريد اعرف"),
            new KeyValuePair<string, string>("حابب اعرف", "اريد اعرف"),
            new KeyValuePair<string, string>("حبينا", "اريدينا"),
            new KeyValuePair<string, string>("حبنا", "اريدينا"),
            new KeyValuePair<string, string>("وين", "وينك"),
            new KeyValuePair<string, string>("فين", "وينك"),
            new KeyValuePair<string, string>("فين هو", "وينها الصفحة"),
            new KeyValuePair<string, string>("فين ده", "وينها الصفحة"),
            new KeyValuePair<string, string>("زيدني", "اضفلي"),
            new KeyValuePair<string, string>("زد", "اضفلي"),
            new KeyValuePair<string, string>("عدلها", "عدلي"),
            new KeyValuePair<string, string>("بدي", "اريد"),
            new KeyValuePair<string, string>("بدو", "اريد"),
            new KeyValuePair<string, string>("بدى", "اريد"),
            new KeyValuePair<string, string>("بدي اشوف", "اريد اشوف"),
            new KeyValuePair<string, string>("بدي اعرف", "اريد اعرف"),
            new KeyValuePair<string, string>("بدي اغير", "اريد اغير"),
            new KeyValuePair<string, string>("بدي اضيف", "اريد اضيف"),
            new KeyValuePair<string, string>("حجزت", "الحجوزات"),
            new KeyValuePair<string, string>("حجزت حجز", "الحجوزات"),
            new KeyValuePair<string, string>("كشوفاتي", "الحجوزات"),
            new KeyValuePair<string, string>("ملاتي", "الفواتير"),
            new KeyValuePair<string, string>("كم فاتور", "الفواتير"),
            new KeyValuePair<string, string>("فواتيري", "الفواتير"),
            new KeyValuePair<string, string>("كم فاتورة", "الفواتير"),
            new KeyValuePair<string, string>("كم عقد", "عقود الايجار"),
            new KeyValuePair<string, string>("عقودي", "عقود الايجار"),
            new KeyValuePair<string, string>("خبرجي", "الايرادات"),
            new KeyValuePair<string, string>("خبرجي القليت", "الايرادات"),
            new KeyValuePair<string, string>("الاراديات", "الايرادات"),
            new KeyValuePair<string, string>("الارادات", "الايرادات"),
            new KeyValuePair<string, string>("بيع اشوف", "المبيعات"),
            new KeyValuePair<string, string>("كم زباون", "العملاء"),
            new KeyValuePair<string, string>("الكسترمر", "العملاء"),
            new KeyValuePair<string, string>("زباوني", "العملاء"),
            new KeyValuePair<string, string>("الكيوسك", "الاربطة"),
            new KeyValuePair<string, string>("الخدمه", "المزاد"),
            new KeyValuePair<string, string>("السوبلاير", "الموردين"),
            new KeyValuePair<string, string>("كم ساعه", "الموظفين"),
            new KeyValuePair<string, string>("كم عماله", "الموظفين"),
            new KeyValuePair<string, string>("فلانة", "الموظفين"),
            new KeyValuePair<string, string>("ثاره", "المعاملات"),
            new KeyValuePair<string, string>("اشلنك", "اشترايي"),
            new KeyValuePair<string, string>("شري", "اشترايي"),
            new KeyValuePair<string, string>("سيلس", "مبيعات"),
            new KeyValuePair<string, string>("السيلس", "المبيعات"),
            new KeyValuePair<string, string>("فوتر", "الفواتير"),
            new KeyValuePair<string, string>("الأربطة", "الاربطة"),
            new KeyValuePair<string, string>("موظفين", "الموظفين"),
            new KeyValuePair<string, string>("وظايف", "الموظفين"),
            new KeyValuePair<string, string>("تقاريرز", "تقارير"),
            new KeyValuePair<string, string>("رساءل", "رسايل"),
            new KeyValuePair<string, string>("كاراجات", "الكراجات"),
        };

        /// <summary>
        /// Second-stage lookup applied to each word after the phrase rewrites. Comparison is
        /// ordinal, so only exact tokens match. Indexer-style initializers assign in sequence, so a
        /// key written twice keeps its last value instead of throwing; "وردي" therefore ends up
        /// mapped to "الموردين".
        /// </summary>
        private static readonly Dictionary<string, string> SingleWordDialectMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["وين"] = "وينك", ["فين"] = "وينك", ["فوين"] = "وينها الصفحة", ["فويوين"] = "وينها الصفحة",
            ["شلونك"] = "شنو الحال", ["شونك"] = "شنو الحال", ["شخبارك"] = "شنو الحال", ["شريك"] = "شنو الحال",
            ["كيفك"] = "شنو الاحوال",
            ["شحال"] = "شنو الاحوال", ["شحالك"] = "شنو الاحوال",
            ["زيدني"] = "اضفلي", ["زد"] = "اضفلي",
            ["عدلها"] = "عدلي",
            ["ودي"] = "وديني", ["ودّني"] = "وديني",
            ["عطني"] = "جيبلي",
            ["ابي"] = "اريد", ["أبي"] = "اريد", ["ابغى"] = "اريد", ["أبغى"] = "اريد", ["عايز"] = "اريد", ["عايزه"] = "اريد", ["عاوز"] = "اريد", ["عاوزه"] = "اريد", ["عايزا"] = "اريد", ["عاوزا"] = "اريد", ["عاوزين"] = "اريد", ["عايزين"] = "اريد", ["عايزات"] = "اريد", ["عاوزات"] = "اريد", ["أعيز"] = "اريد", ["عيز"] = "اريد", ["عيزه"] = "اريد",
            ["بدي"] = "اريد", ["بدو"] = "اريد", ["بدى"] = "اريد",
            ["دابه"] = "اريد", ["دابي"] = "اريد", ["دبي"] = "اريد", ["دابا"] = "اريد",
            ["حب"] = "اريد", ["حاب"] = "اريد", ["حابب"] = "اريد", ["حبينا"] = "اريدينا", ["حبنا"] = "اريدينا",
            ["حجزت"] = "الحجوزات", ["كشوفاتي"] = "الحجوزات", ["كشوفات"] = "الحجوزات", ["حجز"] = "الحجوزات",
            ["الحجز"] = "الحجوزات", ["الحجوزات"] = "الحجوزات",
            ["ملاتي"] = "الفواتير", ["الفواتير"] = "الفواتير", ["بلاتي"] = "الفواتير", ["فاتورة"] = "الفواتير", ["فواتوره"] = "الفواتير",
            ["عقد"] = "عقود الايجار", ["عقودي"] = "عقود الايجار", ["عقود"] = "عقود الايجار", ["إيجار"] = "عقود الايجار",
            ["كمبياله"] = "عقود الايجار", ["كمبياليه"] = "عقود الايجار", ["كمبيالة"] = "عقود الايجار",
            ["خبرجي"] = "الايرادات", ["اراديات"] = "الايرادات", ["الارادات"] = "الايرادات", ["مدخودات"] = "الايرادات", ["وارد"] = "الايرادات",
            ["بيع"] = "المبيعات", ["وردي"] = "المبيعات", ["مرتب"] = "المبيعات", ["مبيعات"] = "المبيعات", ["سيلس"] = "المبيعات", ["السيلس"] = "المبيعات", ["فاتوره"] = "الفواتير", ["فوتر"] = "الفواتير",
            ["اعمل"] = "انشاء حجز", ["اسوي"] = "انشاء حجز",
            ["زباون"] = "العملاء", ["زباونه"] = "العملاء", ["زباونات"] = "العملاء", ["عميل"] = "العملاء", ["كستمر"] = "العملاء", ["زبايني"] = "العملاء",
            ["اربطه"] = "الاربطة", ["صندوق"] = "الاربطة", ["كيوسك"] = "الاربطة", ["الأربطة"] = "الاربطة",
            ["مزاد"] = "المزاد",
            ["وردي"] = "الموردين", ["موردين"] = "الموردين", ["تجهيز"] = "الموردين", ["سابلاير"] = "الموردين", ["سوبلاير"] = "الموردين",
            ["موظفين"] = "الموظفين", ["عامل"] = "الموظفين", ["موظف"] = "الموظفين", ["ساعات"] = "الموظفين", ["هورس"] = "الموظفين", ["هورز"] = "الموظفين",
            ["معاملات"] = "المعاملات", ["ثارة"] = "المعاملات", ["سند"] = "المعاملات", ["سندات"] = "المعاملات", ["طلبات"] = "المعاملات", ["ثاره"] = "المعاملات", ["كاشف"] = "المعاملات",
            ["تقارير"] = "تقارير", ["تقاريرز"] = "تقارير", ["معلومه"] = "تقارير", ["راوت"] = "تقارير", ["روت"] = "تقارير",
            ["روداط"] = "روابط", ["رابط"] = "روابط", ["روابط"] = "روابط",
            ["رسائل"] = "رسايل", ["رساءل"] = "رسايل",
            ["كراجات"] = "الكراجات", ["كراجات"] = "الكراجات",
            ["ارربط"] = "الاربطة", ["شير"] = "الاربطة", ["سناب"] = "الاربطة",
            ["اشلنك"] = "اشترايي", ["شري"] = "اشترايي",
        };

        /// <summary>
        /// يُرجع النص القياسي لمطابقة النوايا: عراقي/خليجي ← نفس الكلمات المعيارية في «أريد / الحجوزات / الفواتير» ونحوها
        /// عندما تتطابق أنماط المقطع كاملة أو كلمة واحدة موثوقة.
        /// </summary>
        public static string CanonicalizeForIntent(string raw)
        {
            // Both tables are compared against this normalized text, not the raw input.
            string o = NormalizeOrthography(raw);
            if (string.IsNullOrWhiteSpace(o)) return string.Empty;
            // Padding with spaces lets every needle take the form " key ", which matches whole
            // words only, including the first and last word.
            string padded = " " + o + " ";
            for (int i = 0; i < DialectPhraseRewrites.Length; i++)
            {
                KeyValuePair<string, string> kv = DialectPhraseRewrites[i];
                string needle = " " + kv.Key + " ";
                // The IndexOf check skips Replace when the key is absent; Replace then rewrites
                // every non-overlapping occurrence. Example: " شلونك اليوم " becomes " شنو الحال
                // اليوم ".
                if (padded.IndexOf(needle, StringComparison.Ordinal) >= 0)
                    padded = padded.Replace(needle, " " + kv.Value + " ");
            }
            // Splitting happens after the rewrites, so a multi-word value such as "شنو الحال" is
            // split again and each of its words is looked up on its own.
            string[] words = padded.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return o;
            StringBuilder sb = new StringBuilder(padded.Length + 16);
            for (int i = 0; i < words.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                string w = words[i];
                // A mapped word is replaced by its value, which may be several words; unmapped
                // words pass through unchanged. Example: "بدي الفواتير" becomes "اريد الفواتير".
                if (SingleWordDialectMap.TryGetValue(w, out string mapped))
                {
                    sb.Append(mapped);
                    continue;
                }
                sb.Append(w);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// يستنتج لهجة عامة من الصيغة السطحية.
        /// </summary>
        public static DialectFlavor DetectDialectFlavor(string raw)
        {
            // MatchAny also normalizes each listed phrase, so list entries and input are compared
            // in the same form.
            string o = NormalizeOrthography(raw);
            if (string.IsNullOrWhiteSpace(o)) return DialectFlavor.Standard;
            // The lists are tested in a fixed order and the first hit returns. A word present in
            // two lists goes to the earlier dialect: "شلونك" is in both the Iraqi and Gulf lists,
            // so it always yields Iraqi.
            if (MatchAny(o, "وياك","ياك","شلونك","شكو","شخبار","زين","مو","ما كو","اكو","اكو")) return DialectFlavor.Iraqi;
            if (MatchAny(o, "يعطيك","يسلموا","ابشر","فالح","زبط","شلونك","شلون","خو","ربعي")) return DialectFlavor.Gulf;
            if (MatchAny(o, "ايه","ازاي","حضرتك","عايز","كده","بتاع","مش","كده","ازاى")) return DialectFlavor.Egyptian;
            if (MatchAny(o, "لازم","هاي","كيف","هيك","مش هيك","شغله")) return DialectFlavor.Levantine;
            if (MatchAny(o, "واش","كيداير","بزاف","مزيان","فين","دابا","دروك")) return DialectFlavor.Maghrebi;
            if (MatchAny(o, "فيني","عليك","زيي")) return DialectFlavor.Sudanese;
            if (MatchAny(o, "وينك","واخدك","حد هنا")) return DialectFlavor.Yemeni;
            // Standard is returned when no list contains a word of the input.
            return DialectFlavor.Standard;
        }

        /// <summary>رد سريع على التحية أو الشكر حسب اللهجة العامة.</summary>
        public static bool TryBuildSocialOrThanksReply(string raw, out string replyText)
        {
            // The out value stays null whenever the method returns false.
            replyText = null;
            string o = NormalizeOrthography(raw);
            if (string.IsNullOrWhiteSpace(o)) return false;
            // Counts words after normalization; with more than five words the text is treated as a
            // request rather than small talk, and no reply is built.
            var wc = o.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
            if (wc > 5) return false;

            // Greetings are tested before thanks, so "يعطيك", which appears in both lists, always
            // produces a greeting reply.
            if (MatchAny(o, "شلونك", "شلون", "كيفك", "كيفي", "شلونكم", "كيف الحال", "كيف حالك", "يعطيك", "الله يجازيك", "شخبار"))
            {
                // The flavor is computed from the raw text, so DetectDialectFlavor runs
                // NormalizeOrthography again.
                var f = DetectDialectFlavor(raw);
                switch (f)
                {
                    case DialectFlavor.Iraqi: replyText = "زين، هلا. شكو؟ اذا تحتاج جدول، إجراء، أو تقرير قل لي النشاط بالضبط."; break;
                    case DialectFlavor.Gulf: replyText = "تمام، شلونك؟ إذا تحتاج شيء داخل النظام حدد النشاط والإجراء."; break;
                    case DialectFlavor.Egyptian: replyText = "لا حبيبى، كويس وانت؟ إذا عايز حاجة داخل الإدارة عرّف لي النشاط."; break;
                    case DialectFlavor.Levantine: replyText = "بخير، كيفك؟ إذا بدك شيء داخل النظام قول الشاشة."; break;
                    case DialectFlavor.Maghrebi: replyText = "لاباس، شلونك؟ على كل حال."; break;
                    // Sudanese, Yemeni and Standard all reach this default reply because they have
                    // no case of their own.
                    default: replyText = "بخير الحمد لله، شكرا لسؤالك. إذا عندك طلب داخل النظام حدد النشاط (الحجوزات، الفواتير…) ونفّذ أمرك."; break;
                }
                return true;
            }

            if (MatchAny(o, "شكرا", "شكرآ", "ثانكس", "يعطيك", "مشكور", "ممنون", "ميزي", "مراسي"))
            {
                var f = DetectDialectFlavor(raw);
                string t;
                switch (f)
                {
                    case DialectFlavor.Iraqi: t = "هواية هواية."; break;
                    case DialectFlavor.Gulf: t = "إن شاء الله العفو."; break;
                    case DialectFlavor.Egyptian: t = "حضرتك."; break;
                    case DialectFlavor.Levantine: t = "الله يعافيك."; break;
                    case DialectFlavor.Maghrebi: t = "عافاك الله."; break;
                    default: t = "العفو، بالعافية."; break;
                }
                // Every thanks reply ends with this same suffix; only the opening phrase depends
                // on the dialect.
                replyText = t + " إذا تحتاج شيء آخر داخل النظام قل لي.";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when any phrase occurs in o, which the caller has already normalized. Each
        /// phrase is normalized here, so callers may write phrases with hamza or teh marbuta.
        /// </summary>
        private static bool MatchAny(string o, params string[] phrases)
        {
            for (int i = 0; i < phrases.Length; i++)
            {
                string p = NormalizeOrthography(phrases[i]);
                // A phrase that normalizes to empty is skipped rather than matching everything.
                if (string.IsNullOrEmpty(p)) continue;
                // A multi-word phrase uses plain ordinal substring search, so it can also match
                // inside longer words at either end. A single word must match a whole token.
                if (p.IndexOf(' ') >= 0)
                {
                    if (o.IndexOf(p, StringComparison.Ordinal) >= 0) return true;
                    continue;
                }
                // The anchor groups accept the start or end of the text or a whitespace character,
                // and Regex.Escape keeps any metacharacters in the phrase literal. Example: "مو"
                // matches "مو زين" but not "موظف".
                if (Regex.IsMatch(o, @"(^|\s)" + Regex.Escape(p) + @"(\s|$)")) return true;
            }
            return false;
        }

        /// <summary>
        /// Guards both cache fields; every read, build and reset takes this lock.
        /// </summary>
        private static readonly object NavCacheLock = new object();
        /// <summary>
        /// Keyed by nav item PermissionKey; null means not yet built or invalidated.
        /// </summary>
        private static Dictionary<string, AiChatNavAction> _formToNavMap;
        /// <summary>
        /// Keyed by nav item Name; built and reset together with the permission-key map.
        /// </summary>
        private static Dictionary<string, AiChatNavAction> _navNameToActionMap;

        /// <summary>
        /// Both handlers only null the caches; the rebuild waits for the next EnsureNavCaches call.
        /// </summary>
        static ArabicDialectNormalizer()
        {
            // A catalog visibility change drops both maps, so the next lookup reflects the current
            // set of items.
            MelroliaNavCatalog.VisibilityChanged += () =>
            {
                lock (NavCacheLock)
                {
                    _formToNavMap = null;
                    _navNameToActionMap = null;
                }
            };
            // The callback passed to MelroliaDatabaseContext.Register performs the same reset
            // under the same lock.
            MelroliaDatabaseContext.Register("MainProperty+ArabicDialectNormalizer", ()=>
            {
                lock (NavCacheLock)
                {
                    _formToNavMap = null;
                    _navNameToActionMap = null;
                }
            });
        }

        /// <summary>
        /// Builds both maps once per reset. All the work happens under the lock, so concurrent
        /// callers wait and then see the finished maps.
        /// </summary>
        private static void EnsureNavCaches()
        {
            lock (NavCacheLock)
            {
                if (_formToNavMap != null && _navNameToActionMap != null) return;
                // Case-insensitive keys let "forminvoices" find "FormInvoices".
                var byPerm = new Dictionary<string, AiChatNavAction>(StringComparer.OrdinalIgnoreCase);
                var byName = new Dictionary<string, AiChatNavAction>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // A null group list counts as empty. Both maps then end up empty but non-null,
                    // so no rebuild happens until the next reset.
                    var groups = MelroliaNavCatalog.GetGroups() ?? new List<NavGroup>();
                    foreach (var g in groups)
                    {
                        if (g?.Children == null) continue;
                        foreach (var c in g.Children)
                        {
                            // Items with a blank name or title are skipped, so neither map ever
                            // holds an action with a blank NavName or Title.
                            if (c == null || string.IsNullOrWhiteSpace(c.Name) || string.IsNullOrWhiteSpace(c.Title)) continue;
                            // عناصر الإجراء تُستبعد إلا شاشتين محددتين
                            if (c.Kind == NavItemKind.Action
                                && !string.Equals(c.Name, "FormInvoicesCount", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(c.Name, "FormPhysicalTickets", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            var act = new AiChatNavAction
                            {
                                NavName = c.Name,
                                PermissionKey = c.PermissionKey,
                                Title = c.Title,
                            };
                            // The first occurrence wins in both maps; a later item with the same
                            // name or permission key is ignored.
                            if (!byName.ContainsKey(c.Name)) byName[c.Name] = act;
                            // Items without a permission key can be reached only by name.
                            if (!string.IsNullOrWhiteSpace(c.PermissionKey) && !byPerm.ContainsKey(c.PermissionKey))
                                byPerm[c.PermissionKey] = act;
                        }
                    }
                }
                catch
                {
                    // نحتفظ بما جُمع حتى الآن
                }
                // These assignments also run after a caught exception. A failure part-way through
                // therefore publishes the partial maps, and they stay in use until the next reset.
                _formToNavMap = byPerm;
                _navNameToActionMap = byName;
            }
        }

        /// <summary>
        /// يطابق مفتاح صلاحية الشاشة في الكاتلوج <see cref="MelroliaNavCatalog"/> ويُرجع الإجراء إن كان فتحه مسموحاً.
        /// </summary>
        public static AiChatNavAction ResolveActionByFormKey(string formName)
        {
            // Blank input returns null without building the caches.
            if (string.IsNullOrWhiteSpace(formName)) return null;
            EnsureNavCaches();
            AiChatNavAction hit;
            lock (NavCacheLock)
            {
                // The name is trimmed, and the lookup ignores case.
                _formToNavMap.TryGetValue(formName.Trim(), out hit);
            }
            // A hit is still dropped when the current user cannot open it.
            return FilterOpenable(hit);
        }

        /// <summary>يطابق اسم البطاقة في NavItem.Name (من الكاتلوج) — مثل FormInvoices.</summary>
        public static AiChatNavAction ResolveActionByNavName(string navName)
        {
            if (string.IsNullOrWhiteSpace(navName)) return null;
            EnsureNavCaches();
            AiChatNavAction hit;
            lock (NavCacheLock)
            {
                _navNameToActionMap.TryGetValue(navName.Trim(), out hit);
            }
            return FilterOpenable(hit);
        }

        /// <summary>
        /// Returns the action unchanged when DrillDownService.CanOpen accepts a NavScreenDrill
        /// built from its name, permission key and title; otherwise returns null.
        /// </summary>
        private static AiChatNavAction FilterOpenable(AiChatNavAction act)
        {
            if (act == null || string.IsNullOrWhiteSpace(act.NavName)) return null;
            try
            {
                return RalveDor.AppForms.WpfNative.Reports.DrillDownService.CanOpen(new RalveDor.AppForms.WpfNative.Reports.NavScreenDrill(
                    act.NavName, act.PermissionKey, act.Title))
                    ? act
                    : null;
            }
            catch
            {
                // Any exception from the permission check counts as not openable.
                return null;
            }
        }

        /// <summary>
        /// قوائم تجريبية ذكية: إذا ذكر المستخدم الفواتير/الحجوزات/الموظفين نعرض أكثر من خيار
        /// بدلاً من خيار وحيد (مثلاً الشاشة والتقارير لنفس الموضوع).
        /// </summary>
        public static List<AiChatNavAction> InferSmartActions(string canonicalQuery, string replyText)
        {
            // Always returns a list and never null; the list is empty when nothing matches.
            var list = new List<AiChatNavAction>();
            // The query and the reply are scanned together, so a topic named only in the reply
            // still adds actions. The topic tests below are ordinal substring checks on this
            // normalized text, in which ة has already become ه.
            string combined = NormalizeOrthography((canonicalQuery ?? "") + " " + (replyText ?? ""));
            if (string.IsNullOrWhiteSpace(combined)) return list;

            // الفواتير: شاشة + تقارير
            if (combined.Contains("الفواتير") || combined.Contains("فواتير") || combined.Contains("فاتور"))
            {
                // The blocks run in this fixed order and AddIfExists stops at three items, so
                // earlier topics win. Example: a text naming invoices, customers and employees
                // gets FormInvoices, SalesStatistics and FormCustomers, and the employees block
                // then adds nothing.
                AddIfExists("FormInvoices", ref list);
                AddIfExists("SalesStatistics", ref list);
            }

            // الحجوزات/المبيعات: شاشة + تقارير
            if (combined.Contains("الحجوزات") || combined.Contains("حجوزات") || combined.Contains("ايجارية"))
            {
                // Same two screens as the invoices block in reverse order. When both blocks match,
                // the duplicates are skipped and the list keeps the invoices order.
                AddIfExists("SalesStatistics", ref list);
                AddIfExists("FormInvoices", ref list);
            }

            // العملاء
            if (combined.Contains("العملاء") || combined.Contains("عملاء") || combined.Contains("زبائن"))
            {
                AddIfExists("FormCustomers", ref list);
            }

            // الموظفين والتاسكات
            if (combined.Contains("الموظفين") || combined.Contains("موظفين") || combined.Contains("المهام") || combined.Contains("مهام"))
            {
                // The employees screen is added here and the shifts screen in a later block; each
                // is added only while the list still has room.
                AddIfExists("FormEmployees", ref list);
            }

            // الكيوسكات/الأربطة
            if (combined.Contains("أربطة") || combined.Contains("اربطه") || combined.Contains("الاربطه") || combined.Contains("كيوسك"))
            {
                AddIfExists("FormQosoatManagement", ref list);
            }

            // المزاد
            if (combined.Contains("المزاد") || combined.Contains("مزاد"))
            {
                AddIfExists("FormAdsManagement", ref list);
            }

            // الموردين
            if (combined.Contains("الموردين") || combined.Contains("موردين"))
            {
                AddIfExists("FormSuppliers", ref list);
            }

            // الموظفين: الورديات
            if (combined.Contains("الموظفين") || combined.Contains("موظفين") || combined.Contains("الموظفون"))
            {
                AddIfExists("EmployeesShifts", ref list);
            }

            // المعاملات — الإيرادات + نشاط الموظفين
            if (combined.Contains("المعاملات") || combined.Contains("معاملات") || combined.Contains("معاملة"))
            {
                // Both transaction entries count toward the three-item cap, so an earlier topic
                // can push one or both out.
                AddIfExists("TransactionRevenues", ref list);
                AddIfExists("CostCenterTransactions", ref list);
            }

            // التقارير
            if (combined.Contains("التقارير") || combined.Contains("تقارير") || combined.Contains("تقرير"))
            {
                AddIfExists("ReportsPanel", ref list);
            }

            // الروابط (الجهات الإدارية المرتبطة)
            if (combined.Contains("الروابط") || combined.Contains("روابط"))
            {
                AddIfExists("FormLinkedOrganizations", ref list);
            }

            // الرسائل
            if (combined.Contains("رسائل") || combined.Contains("رسايل"))
            {
                AddIfExists("FormMessages", ref list);
            }

            // At most three actions, each openable and unique by NavName.
            return list;
        }

        /// <summary>
        /// Adds nothing once the list holds three items, when the name does not resolve or is not
        /// openable, or when an action with the same NavName, ignoring case, is already present.
        /// </summary>
        private static void AddIfExists(string formNavName, ref List<AiChatNavAction> list)
        {
            if (list.Count >= 3) return;
            // Each call may trigger a cache build and always runs a permission check.
            var act = ResolveActionByNavName(formNavName);
            if (act != null && !list.Any(x => string.Equals(x.NavName, act.NavName, StringComparison.OrdinalIgnoreCase)))
                list.Add(act);
        }
        /// <summary>اللهجة العامة المستنتجة من نص المستخدم.</summary>
        public enum DialectFlavor
        {
            /// <summary>
            /// Returned for empty input and when no word list matches; the reply builders handle it
            /// the same way as flavors that have no case of their own.
            /// </summary>
            Standard,
            Iraqi,
            Gulf,
            Egyptian,
            Levantine,
            Maghrebi,
            Sudanese,
            Yemeni,
        }
    }
}
