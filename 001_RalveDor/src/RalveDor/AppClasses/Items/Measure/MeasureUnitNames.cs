/*
 * Maps a free-text unit name to an area, length, ambiguous-metre or no-measure kind for the
 * measure UI. Classify folds case, letter variants, separators and non-ASCII digits into one key,
 * then requires an exact match against fixed name sets checked in a set order.
 */
using System;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppClasses.Items.Measure
{
    /// <summary>
    /// Recognises area vs length intent in unit names. The name is lower-cased, letter
    /// variants and Arabic-Indic/Persian digits are normalised and separators dropped;
    /// the result must then match a known unit name exactly.
    /// </summary>
    public static class MeasureUnitNames
    {
        /// <summary>Classifies a unit name for the measure UI.</summary>
        public static MeasureUnitNameKind Classify(string name)
        {
            // Null, empty or blank names are never a measure unit.
            if (string.IsNullOrWhiteSpace(name)) return MeasureUnitNameKind.None;
            // Lower-casing first lets every replacement and comparison below ignore Latin case;
            // each replacement rewrites a spelling variant into the form the name sets use.
            string s = name.ToLowerInvariant()
                .Replace(UiStrings.UnitNameVariant1(), UiStrings.LatinAreaName())
                .Replace(UiStrings.UnitNameVariant2(), UiStrings.UnitNameVariantTarget())
                .Replace(UiStrings.UnitNameVariant3(), UiStrings.UnitNameVariantTarget())
                .Replace('ة', 'ه')
                .Replace('أ', 'ا')
                .Replace('إ', 'ا');
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Whitespace, dots, hyphens, underscores and the tatweel character are dropped, so
                // spaced or punctuated spellings collapse to the same key.
                if (char.IsWhiteSpace(ch) || ch == '.' || ch == '-' || ch == '_' || ch == 'ـ') continue;
                // Digits in either Arabic-Indic range map by offset to ASCII: '٣' is three past
                // '٠', giving '0' + 3 = '3'.
                sb.Append(ch >= '٠' && ch <= '٩' ? (char)('0' + (ch - '٠')) :
                         (ch >= '۰' && ch <= '۹' ? (char)('0' + (ch - '۰')) : ch));
            }
            string key = sb.ToString();
            // Area names are tested before length and metre names, and the first set containing
            // the key decides the result.
            if (key == UiStrings.AreaUnitName1() || key == UiStrings.AreaUnitName2() || key == UiStrings.AreaUnitName3()
                || key == UiStrings.LatinAreaName() || key == UiStrings.AreaUnitName4() || key == UiStrings.AreaUnitName5()
                || key == UiStrings.AreaUnitName6()) return MeasureUnitNameKind.Area;
            if (key == UiStrings.LengthUnitName1() || key == UiStrings.LengthUnitName2() || key == UiStrings.LengthUnitName3()
                || key == UiStrings.LengthUnitName4() || key == UiStrings.LengthUnitName5() || key == UiStrings.LengthUnitName6()) return MeasureUnitNameKind.Length;
            // A bare metre name gets its own kind, kept apart from both area and length.
            if (key == "م" || key == "m" || key == UiStrings.MetreUnitName1() || key == UiStrings.MetreUnitName2()
                || key == UiStrings.MetreUnitName3()) return MeasureUnitNameKind.AmbiguousMetre;
            // Anything not matched exactly, including a name that only contains a unit name, is
            // None.
            return MeasureUnitNameKind.None;
        }
    }
}
