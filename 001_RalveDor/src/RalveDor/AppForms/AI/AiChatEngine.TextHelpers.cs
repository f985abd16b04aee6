/*
 * Text utilities for the chat engine: static suggestion banks, a stop-word set, Arabic-aware term
 * matching and invariant number formatting. The word pass of RemoveTerms, ContainsAnyTerm and
 * ContainsAnyWord all compare through NormalizeText, so user text and term lists meet in the same
 * normalized spelling; RemoveTerms also converts Arabic-Indic digits first. PreferFirst and
 * FirstNonEmpty supply fallbacks for blank values. The banks, the lock object and the Random are
 * static, so every engine instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RalveDor.AppClasses.AI;
using RalveDor.AppClasses.SystemTools;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.AI
{
    public sealed partial class AiChatEngine
    {
        /// <summary>
        /// Unlike the other banks, these twelve prompts are literal Arabic text rather than
        /// Localization2.UiStrings lookups.
        /// </summary>
        private static readonly string[] SuggestionBankAnalysis = new[] {
"اعرض لوحة التحليل التفاعلي",
"بيّن مؤشرات لوحة التحليل",
            "حلّل الأداء بالرسم البياني",
            "اعرض الرسوم التحليلية باللغة العربية",
            "كيف تعمل لوحة التحليل التفاعلي",
            "ابحث في النص داخل لوحة التحليل",
            "صدّر البيانات إلى CSV من لوحة التحليل",
            "حدّث لوحة التحليل من اليوم",
            "لوحة التحليل للفترة الحالية",
            "لوحة التحليل بعملة ريال سعودي",
            "لوحة التحليل اليومية",
            "لوحة التحليل الشهرية",
        };

        /// <summary>
        /// Each bank is built once when the type initializes, holding whatever the named UiStrings
        /// methods return at that moment.
        /// </summary>
        private static readonly string[] SuggestionBankAccounting = new[] {
            Localization2.UiStrings.FyC(),
            Localization2.UiStrings.Fyc(),
            Localization2.UiStrings.FyD(),
            Localization2.UiStrings.aRX(),
            Localization2.UiStrings.Fyd(),
            Localization2.UiStrings.FyE(),
            Localization2.UiStrings.Fye(),
            Localization2.UiStrings.FyF(),
            Localization2.UiStrings.Fjs(),
            Localization2.UiStrings.FjT(),
            Localization2.UiStrings.FPf(),
            Localization2.UiStrings.Fyf()
        };

        private static readonly string[] SuggestionBankLocator = new[] {
            Localization2.UiStrings.FyG(),
            Localization2.UiStrings.FRh(),
            Localization2.UiStrings.aHG(),
            Localization2.UiStrings.aeV(),
            Localization2.UiStrings.Fyg(),
            Localization2.UiStrings.FyH(),
            Localization2.UiStrings.Fyh(),
            Localization2.UiStrings.FPW(),
            Localization2.UiStrings.FyI(),
            Localization2.UiStrings.Fyi(),
            Localization2.UiStrings.FyJ()
        };

        private static readonly string[] SuggestionBankOperational = new[] {
            Localization2.UiStrings.FRI(),
            Localization2.UiStrings.FMO(),
            Localization2.UiStrings.FlN(),
            Localization2.UiStrings.aTV(),
            Localization2.UiStrings.FNs(),
            Localization2.UiStrings.FPv(),
            Localization2.UiStrings.Fyj(),
            Localization2.UiStrings.FNT(),
            Localization2.UiStrings.cpw(),
            Localization2.UiStrings.FyK(),
            Localization2.UiStrings.FMk(),
            Localization2.UiStrings.Fyk(),
            Localization2.UiStrings.Fkp()
        };

        private static readonly string[] SuggestionBankReports = new[] {
            Localization2.UiStrings.DKN(),
            Localization2.UiStrings.ahD(),
            Localization2.UiStrings.DOW(),
            Localization2.UiStrings.Fjd(),
            Localization2.UiStrings.FjE(),
            Localization2.UiStrings.aiV(),
            Localization2.UiStrings.aiT(),
            Localization2.UiStrings.FKr(),
            Localization2.UiStrings.FKS()
        };

        private static readonly string[] SuggestionBankData = new[] {
            Localization2.UiStrings.FLe(),
            Localization2.UiStrings.bVK(),
            Localization2.UiStrings.Fkz(),
            Localization2.UiStrings.FLA(),
            Localization2.UiStrings.FlX(),
            Localization2.UiStrings.FLd(),
            Localization2.UiStrings.iI(),
            Localization2.UiStrings.Cjh(),
            Localization2.UiStrings.FLX(),
            Localization2.UiStrings.FLV(),
            Localization2.UiStrings.FLu(),
            Localization2.UiStrings.FLw(),
            Localization2.UiStrings.FlF(),
            Localization2.UiStrings.FLo(),
            Localization2.UiStrings.Fna(),
            Localization2.UiStrings.FnB(),
            Localization2.UiStrings.FLK(),
            Localization2.UiStrings.FSX(),
            Localization2.UiStrings.FnJ(),
            Localization2.UiStrings.Fnj(),
            Localization2.UiStrings.FyL(),
            Localization2.UiStrings.FnP(),
            Localization2.UiStrings.Fnp(),
            Localization2.UiStrings.Fnn()
        };

        /// <summary>
        /// System.Random is not safe for concurrent calls; this lock object sits beside the single
        /// shared instance created below.
        /// </summary>
        private static readonly object SuggestionSync = new object();
        private static readonly Random SuggestionRandom = new Random();

        /// <summary>
        /// Lookups are exact and case-sensitive under StringComparer.Ordinal; duplicate entries
        /// among the returned strings collapse into one.
        /// </summary>
        private static readonly HashSet<string> KbStopWords = new HashSet<string>(StringComparer.Ordinal)
        {
            Localization2.UiStrings.FpH(), Localization2.UiStrings.Fyl(), Localization2.UiStrings.FyM(),
            Localization2.UiStrings.FRo(), Localization2.UiStrings.FRP(), Localization2.UiStrings.FRp(),
            Localization2.UiStrings.Fym(), Localization2.UiStrings.Fnt(), Localization2.UiStrings.gx(),
            Localization2.UiStrings.FyN(), Localization2.UiStrings.gy(), Localization2.UiStrings.Fyn(),
            Localization2.UiStrings.Foz(), Localization2.UiStrings.FyO(), Localization2.UiStrings.Fyo(),
            Localization2.UiStrings.FyP(), Localization2.UiStrings.Fyp(), Localization2.UiStrings.FSs(),
            Localization2.UiStrings.FST(), Localization2.UiStrings.FyQ(), Localization2.UiStrings.Fph(),
            Localization2.UiStrings.FpI(), Localization2.UiStrings.Fyq(), Localization2.UiStrings.FyR(),
            Localization2.UiStrings.Fyr(), Localization2.UiStrings.FyS(), Localization2.UiStrings.Fys(),
            Localization2.UiStrings.FRY(), Localization2.UiStrings.FyT(), Localization2.UiStrings.Fyt(),
            Localization2.UiStrings.FyU(), Localization2.UiStrings.Fyu(), Localization2.UiStrings.DKd(),
            Localization2.UiStrings.bFP(), Localization2.UiStrings.EVi(), Localization2.UiStrings.DKI()
        };

        /// <summary>
        /// Deletes the given terms from text and returns the remaining words joined by
        /// FieldSeparator. Each term is removed in two passes: a raw regex match between boundary
        /// fragments, then a word-by-word check against normalized forms that also cover prefixed
        /// variants. Null text gives an empty result; null terms skip both passes, leaving only
        /// digit conversion and the fixed replacements.
        /// </summary>
        private static string RemoveTerms(string text, string[] terms)
        {
            string separator = Localization2.UiStrings.FieldSeparator();
            // Digits are converted first, so Arabic-Indic digits come out as Latin digits even
            // when nothing is removed.
            string cleaned = ArabicDigitsToLatin(text ?? string.Empty);
            cleaned = cleaned
                .Replace(Localization2.UiStrings.EIx(), separator)
                .Replace(Localization2.UiStrings.Jg(), separator)
                .Replace(Localization2.UiStrings.FoE(), separator)
                .Replace(Localization2.UiStrings.El(), separator)
                .Replace(Localization2.UiStrings.kc(), separator)
                .Replace(Localization2.UiStrings.EmptyMarker(), separator)
                .Replace(Localization2.UiStrings.Lu(), separator)
                .Replace(Localization2.UiStrings.aDZ(), separator)
                .Replace(Localization2.UiStrings.Mr(), separator)
                .Replace(Localization2.UiStrings.CqF(), separator)
                .Replace(Localization2.UiStrings.lp(), separator);

            var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (terms != null)
            {
                string boundary = Localization2.UiStrings.FYZ();
                string prefixDefinite = Localization2.UiStrings.FYz();
                string prefixOther = Localization2.UiStrings.FyA();
                foreach (string term in terms)
                {
                    if (string.IsNullOrWhiteSpace(term)) continue;

                    // boundary is inserted unescaped, so it acts as regex syntax, while the term
                    // is escaped to match literally. The whole hit, boundaries included, becomes
                    // the separator, ignoring case.
                    cleaned = Regex.Replace(cleaned, boundary + Regex.Escape(term) + boundary, separator, RegexOptions.IgnoreCase);

                    // The word pass uses normalized forms, so a word spelled differently from the
                    // raw term but normalizing the same is still dropped.
                    string normalized = NormalizeText(term);
                    if (string.IsNullOrWhiteSpace(normalized)) continue;

                    // Besides the bare form, the set gets prefixDefinite and prefixOther glued on
                    // when the term lacks them. Example: a normalized term n starting with neither
                    // adds n, prefixDefinite+n and prefixOther+n.
                    removed.Add(normalized);
                    if (!normalized.StartsWith(prefixDefinite, StringComparison.Ordinal))
                        removed.Add(prefixDefinite + normalized);
                    if (!normalized.StartsWith(prefixOther, StringComparison.Ordinal))
                        removed.Add(prefixOther + normalized);
                    // A term already starting with prefixDefinite also adds a variant with its
                    // first two characters replaced by Fya(); terms of two characters or fewer get
                    // no such variant.
                    if (normalized.StartsWith(prefixDefinite, StringComparison.Ordinal) && normalized.Length > 2)
                        removed.Add(Localization2.UiStrings.Fya() + normalized.Substring(2));
                }
            }

            // Words split only at these four characters, so a separator containing none of them
            // leaves its neighbours joined as one word.
            string[] words = cleaned.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var kept = new List<string>(words.Length);
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i].Trim();
                if (string.IsNullOrWhiteSpace(word)) continue;
                // A word is dropped only when its whole normalized form is in the set; a word that
                // merely contains a term is kept in its original spelling.
                if (!removed.Contains(NormalizeText(word)))
                    kept.Add(word);
            }
            return string.Join(separator, kept).Trim();
        }

        /// <summary>
        /// True when any value's normalized form occurs as a substring of the normalized text,
        /// ignoring case; blank values are skipped, since an empty needle would match at index 0.
        /// </summary>
        private static bool ContainsAnyTerm(string text, params string[] values)
        {
            if (string.IsNullOrWhiteSpace(text) || values == null) return false;
            string normalizedText = NormalizeText(text);
            foreach (string value in values)
            {
                string normalizedValue = NormalizeText(value);
                if (!string.IsNullOrWhiteSpace(normalizedValue) &&
                    normalizedText.IndexOf(normalizedValue, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Like ContainsAnyTerm, but each test is a regex of the escaped normalized word between
        /// the FyB and Fyb fragments, so those fragments decide how a hit must be bounded. The
        /// regex is rebuilt per word and call and is case-sensitive.
        /// </summary>
        private static bool ContainsAnyWord(string text, params string[] words)
        {
            if (string.IsNullOrWhiteSpace(text) || words == null) return false;
            string normalizedText = NormalizeText(text);
            foreach (string word in words)
            {
                string normalizedWord = NormalizeText(word);
                if (!string.IsNullOrWhiteSpace(normalizedWord) &&
                    Regex.IsMatch(normalizedText, Localization2.UiStrings.FyB() + Regex.Escape(normalizedWord) + Localization2.UiStrings.Fyb()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Blank input returns empty so callers can test the result with IsNullOrWhiteSpace; other
        /// text goes to ArabicDialectNormalizer.NormalizeOrthography.
        /// </summary>
        private static string NormalizeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return ArabicDialectNormalizer.NormalizeOrthography(text);
        }

        /// <summary>
        /// Maps Arabic-Indic digits to Latin 0–9, the Arabic decimal separator to '.' and the
        /// Arabic thousands separator to ','. Example: "١٢٫٥" becomes "12.5". Null becomes empty;
        /// whitespace-only text comes back unchanged.
        /// </summary>
        private static string ArabicDigitsToLatin(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text ?? string.Empty;
            return text.Replace('٠', '0').Replace('١', '1').Replace('٢', '2').Replace('٣', '3').Replace('٤', '4')
                       .Replace('٥', '5').Replace('٦', '6').Replace('٧', '7').Replace('٨', '8').Replace('٩', '9')
                       .Replace('٫', '.').Replace('٬', ',');
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, untrimmed; when all three are
        /// blank it returns the aVN string.
        /// </summary>
        private static string FirstNonEmpty(string first, string second, string third)
        {
            if (!string.IsNullOrWhiteSpace(first)) return first;
            if (!string.IsNullOrWhiteSpace(second)) return second;
            if (!string.IsNullOrWhiteSpace(third)) return third;
            return Localization2.UiStrings.aVN();
        }

        /// <summary>
        /// Invariant culture fixes the decimal and group symbols whatever the machine's regional
        /// settings. A null or blank unit becomes empty through PreferFirst, so the result then
        /// ends with the separator.
        /// </summary>
        private static string FormatDecimalWithUnit(decimal value, string unit)
        {
            return value.ToString(Localization2.UiStrings.aYG(), CultureInfo.InvariantCulture)
                   + Localization2.UiStrings.FieldSeparator()
                   + PreferFirst(unit, string.Empty).Trim();
        }

        private static string FormatDecimal(decimal value)
        {
            return value.ToString(Localization2.UiStrings.aYG(), CultureInfo.InvariantCulture);
        }

        private static string FormatInt(int value)
        {
            return value.ToString(Localization2.UiStrings.bfq(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whitespace-only first counts as blank, so fallback is returned for it too.
        /// </summary>
        private static string PreferFirst(string first, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(first)) return first;
            return fallback;
        }
    }
}
