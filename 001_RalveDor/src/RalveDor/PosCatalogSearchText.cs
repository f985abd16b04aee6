/*
 * Folds Arabic and Persian text to one canonical form for catalog search. Normalize maps native
 * digits to ASCII, unifies letter variants and drops tatweel and diacritics. Contains first tries
 * a plain case-insensitive match and falls back to comparing the normalized forms, so a query
 * typed with or without diacritics or variant letters still finds the item.
 */
#nullable disable
using System;
using System.Text;

namespace RalveDor
{
    /// <summary>POS search normalization for Arabic/Persian text and digits.</summary>
    public static class PosCatalogSearchText
    {
        /// <summary>Columns included in POS catalog search (must exist on local-loaded rows).</summary>
        public static readonly string[] SearchableColumns = new[]
        {
            "ItemName",
            "BarCode",
            "UnitName",
            "ItemCode",
            "SecItemNote",
            "Note"
        };

        /// <summary>
        /// Example: "أحمد ١٢" becomes "احمد 12". The output can be shorter than the input because
        /// marks are removed, and null or empty input gives an empty string.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var sb = new StringBuilder(value.Length);
            foreach (var raw in value)
            {
                var ch = raw;

                // Arabic / Persian digits → Latin
                if (ch >= '\u0660' && ch <= '\u0669')
                    ch = (char)('0' + (ch - '\u0660'));
                else if (ch >= '\u06F0' && ch <= '\u06F9')
                    ch = (char)('0' + (ch - '\u06F0'));

                // Alef with hamza, madda or wasla becomes bare alef, alef maqsura becomes ya, and
                // ta marbuta becomes ha, so common spelling variants compare equal. Tatweel,
                // superscript alef and the harakat range are dropped through continue.
                switch (ch)
                {
                    case 'أ':
                    case 'إ':
                    case 'آ':
                    case '\u0671':
                        ch = 'ا';
                        break;
                    case 'ى':
                        ch = 'ي';
                        break;
                    case 'ة':
                        ch = 'ه';
                        break;
                    case 'ـ':
                    case 'ٰ':
                    case '\u064B':
                    case '\u064C':
                    case '\u064D':
                    case '\u064E':
                    case '\u064F':
                    case '\u0650':
                    case '\u0651':
                    case '\u0652':
                        continue;
                }
                // Quranic annotation marks are dropped as well.
                if (ch >= '\u06D6' && ch <= '\u06ED')
                    continue;
                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// An empty search matches everything, while a blank source never matches a non-blank
        /// search. The raw comparison runs first so that normalization is only paid for on a miss.
        /// </summary>
        public static bool Contains(string source, string search)
        {
            if (string.IsNullOrWhiteSpace(search))
                return true;
            if (string.IsNullOrWhiteSpace(source))
                return false;

            if (source.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
                return true;

            var normalizedSource = Normalize(source);
            var normalizedSearch = Normalize(search);
            // A search made only of removed marks normalizes to empty and counts as a match.
            if (normalizedSearch.Length == 0)
                return true;

            return normalizedSource.IndexOf(normalizedSearch, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
