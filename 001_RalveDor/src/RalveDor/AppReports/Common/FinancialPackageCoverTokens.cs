/*
 * Maps bracketed placeholders in financial-package cover templates to values. Each token's key,
 * Arabic name and aliases are folded by Normalize into one lookup table, so spacing, underscores,
 * letter case and common Arabic letter variants do not matter when matching. Resolve fills
 * placeholders from a value dictionary, ToArabicTokens rewrites recognised placeholders and
 * page-break markers to their canonical form, and SplitPages cuts a template into pages at
 * page-break markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// مفاتيح قوالب «تغليف الصدور المالي».
    /// </summary>
    public static class FinancialPackageCoverTokens
    {
        public const string PageBreakToken = "[صفحة_جديدة]";
        /// <summary>Hidden year and period-end tokens named by FinancialPackageTemplateSettings.cs: each returns its own name.</summary>
        public const string TokenYear = nameof(TokenYear);
        public const string TokenFinancialPeriodEnd = nameof(TokenFinancialPeriodEnd);

        /// <summary>
        /// Must stay declared before KeyByAlias, because static fields initialise in textual order
        /// and BuildAliasMap enumerates this list. The third constructor argument is the caption,
        /// which is not added to the lookup; only the arguments after it are aliases.
        /// </summary>
        public static readonly IReadOnlyList<Token> All = new List<Token>
        {
            new Token("الشركة", "الشركة", "اسم الشركة", "الاسم_الشركة", "اسم الشركة"),
            new Token("الملخص", "الملخص", "عنوان التقرير"),
            new Token("مصدر_البيانات", "مصدر_البيانات", "مصدر البيانات", "مصدر عناصر الصدور المحاسبي المعتمد"),
            new Token("درجة_الامتثال", "درجة_الامتثال", "درجة الامتثال"),
            new Token("نسبة_الفشل", "نسبة_الفشل", "نسبة الفشل"),
            new Token("العملة", "العملة", "عملة التقرير"),
            new Token("السنة_المالية", "السنة_المالية", "السنة المالية"),
            new Token("القائمة_المالية", "القائمة_المالية", "القائمة المالية"),
            new Token("تاريخ_العرض", "تاريخ_العرض", "تاريخ العرض"),
            new Token("الأصول", "الأصول", "الأصول"),
            new Token("الخصوم", "الخصوم", "الخصوم"),
            new Token("حقوق_الملكية", "حقوق_الملكية", "حقوق الملكية"),
            new Token("الإيرادات", "الإيرادات", "الإيرادات"),
            new Token("التكاليف_والمصاريف", "التكاليف_والمصاريف", "التكاليف والمصاريف"),
            new Token("العائد", "العائد", "العائد"),
            new Token("التدفقات_النقدية", "التدفقات_النقدية", "التدفقات النقدية"),
            new Token("الفروق", "الفروق", "الفروق"),
        }.AsReadOnly();

        /// <summary>
        /// A placeholder is any bracketed run with no nested brackets and no line breaks.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(
            @"\[([^\[\]\r\n]+)\]",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts the canonical marker with spaces, underscores or hyphens between its two words
        /// and optional trailing text before the closing bracket, or an English "page break" in any
        /// letter case.
        /// </summary>
        private static readonly Regex PageBreakPattern = new Regex(
            @"\[صفحة[\s_\-]*جديدة(?:\s*.*?)?\]|\[page\s*break\s*\]",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, string> KeyByAlias = BuildAliasMap();

        /// <summary>
        /// Entries are assigned through the indexer, so a normalized form shared by two tokens maps
        /// to whichever token comes later in All.
        /// </summary>
        private static Dictionary<string, string> BuildAliasMap()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var token in All)
            {
                map[Normalize(token.Key)] = token.Key;
                map[Normalize(token.ArabicName)] = token.Key;
                foreach (var alias in token.Aliases)
                    map[Normalize(alias)] = token.Key;
            }
            return map;
        }

        private static string Normalize(string value)
        {
            var normalized = new StringBuilder();
            var text = (value ?? string.Empty).Trim();

            foreach (var ch in text)
            {
                // Separators and tatweel are dropped, so "مصدر البيانات" and "مصدر_البيانات"
                // normalize to the same text.
                if (char.IsWhiteSpace(ch) || ch == '_' || ch == '-' || ch == 'ـ') continue;
                var lower = char.ToLowerInvariant(ch);
                switch (lower)
                {
                    case 'أ':
                    case 'إ':
                    case 'آ':
                        lower = 'ا';
                        break;
                    case 'ة':
                        lower = 'ه';
                        break;
                    case 'ى':
                        lower = 'ي';
                        break;
                }
                normalized.Append(lower);
            }

            return normalized.ToString();
        }

        /// <summary>
        /// Unknown placeholders, and known ones with no entry in valuesByKey or with a null
        /// dictionary, become empty text, and their full bracketed form is added to unresolved when
        /// that collection is given. A null value also becomes empty text. A page-break marker is
        /// not an alias, so it is handled the same way.
        /// </summary>
        public static string Resolve(string text, IDictionary<string, string> valuesByKey, ICollection<string> unresolved)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;

            return TokenPattern.Replace(text, match =>
            {
                if (KeyByAlias.TryGetValue(Normalize(match.Groups[1].Value), out var key) && valuesByKey != null &&
                    valuesByKey.TryGetValue(key, out var value))
                {
                    return value ?? string.Empty;
                }

                unresolved?.Add(match.Value);
                return string.Empty;
            });
        }

        public static string ToArabicTokens(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;

            var normalized = TokenPattern.Replace(text, match =>
            {
                if (!KeyByAlias.TryGetValue(Normalize(match.Groups[1].Value), out var key))
                    return match.Value;

                // Looks the token up again by key to get its canonical bracketed name; text that
                // matched no alias stays as written.
                var token = All.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.Ordinal));
                return token?.ArabicToken ?? match.Value;
            });

            // The canonical marker is left as is, and any other accepted spelling is replaced by
            // the canonical one on its own line, e.g. "[Page Break]" becomes CRLF, marker, CRLF.
            return PageBreakPattern.Replace(normalized, match => match.Value == PageBreakToken ? match.Value : ("\r\n" + PageBreakToken + "\r\n"));
        }

        public static List<string> SplitPages(string text)
        {
            // The split removes the markers; two adjacent markers leave an empty page between
            // them.
            var pages = PageBreakPattern.Split(text ?? string.Empty).ToList();
            if (pages.Count == 0) pages.Add(string.Empty);
            return pages;
        }

        public sealed class Token
        {
            /// <summary>
            /// A null alias array becomes empty so BuildAliasMap can enumerate it.
            /// </summary>
            public Token(string key, string arabicName, string caption, params string[] aliases)
            {
                Key = key;
                ArabicName = arabicName;
                Caption = caption;
                Aliases = aliases ?? new string[0];
            }

            public string Key { get; }
            public string ArabicName { get; }
            public string Caption { get; }
            public string[] Aliases { get; }
            public string ArabicToken => "[" + ArabicName + "]";
        }
    }
}
