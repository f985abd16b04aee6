/*
 * Lists, labels, applies and saves the DevExpress skin of the running application.
 * GetAvailableSkins reads the installed skin names from the skin manager. SkinCaption maps a name
 * to a display caption through a case-insensitive table. GetSkinChoices combines these with
 * GetCurrentSkinName to build name/caption pairs for a picker. ApplyAndPersist sets the skin on
 * the default look-and-feel and writes the name to the UiSkinName setting. The read methods turn
 * exceptions into empty results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.LookAndFeel;
using DevExpress.Skins;

namespace RalveDor.Models
{
    /// <summary>
    /// تبديل مظهر DevExpress أثناء التشغيل.
    /// - الأسماء المعروضة تأتي من SkinContainer.SkinName مباشرة (DevExpress).
    /// - الاختيار يُحفظ في الإعدادات (UiSkinName).
    /// </summary>
    public static class DaqiqThemeService
    {
        public static List<string> GetAvailableSkins()
        {
            try
            {
                // Blank names are dropped. Names that differ only by case collapse to the first
                // one seen, and the result is sorted ignoring case. Any exception during
                // enumeration gives an empty list.
                return SkinManager.Default.Skins.Cast<SkinContainer>()
                    .Select(s => s.SkinName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Keys compare ignoring case, so a lookup in any casing finds the caption. The keys must
        /// also be distinct ignoring case: a duplicate in this initializer throws when the class is
        /// first used.
        /// </summary>
        private static readonly Dictionary<string, string> SkinCaptions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { Localization2.UiStrings.Bds(), Localization2.UiStrings.BdT() },
                { Localization2.UiStrings.Bdt(), Localization2.UiStrings.BdU() },
                { Localization2.UiStrings.Bdu(), Localization2.UiStrings.BdV() },
                { Localization2.UiStrings.Bdv(), Localization2.UiStrings.BdW() },
                { Localization2.UiStrings.Bdw(), Localization2.UiStrings.BdX() },
                { Localization2.UiStrings.Bdx(), Localization2.UiStrings.BdY() },
                { Localization2.UiStrings.Bdy(), Localization2.UiStrings.BdZ() },
                { Localization2.UiStrings.Bdz(), Localization2.UiStrings.BEA() },
                { Localization2.UiStrings.BEa(), Localization2.UiStrings.BEB() },
                { Localization2.UiStrings.BEb(), Localization2.UiStrings.BEC() },
                { Localization2.UiStrings.BEc(), Localization2.UiStrings.BED() },
                { Localization2.UiStrings.BEd(), Localization2.UiStrings.BEE() },
                { Localization2.UiStrings.BEe(), Localization2.UiStrings.BEF() },
                { Localization2.UiStrings.BEf(), Localization2.UiStrings.BEG() },
                { Localization2.UiStrings.BEg(), Localization2.UiStrings.BEH() },
                { Localization2.UiStrings.BEh(), Localization2.UiStrings.BEI() },
                { Localization2.UiStrings.BEi(), Localization2.UiStrings.BEJ() },
                { Localization2.UiStrings.BEj(), Localization2.UiStrings.BEK() },
                { Localization2.UiStrings.BEk(), Localization2.UiStrings.BEL() },
                { Localization2.UiStrings.BEl(), Localization2.UiStrings.BEM() },
                { Localization2.UiStrings.BEm(), Localization2.UiStrings.BEN() },
                { Localization2.UiStrings.BEn(), Localization2.UiStrings.BEO() },
                { Localization2.UiStrings.BEo(), Localization2.UiStrings.BEP() },
                { Localization2.UiStrings.BEp(), Localization2.UiStrings.BEQ() },
                { Localization2.UiStrings.BEq(), Localization2.UiStrings.BER() },
                { Localization2.UiStrings.BEr(), Localization2.UiStrings.BES() },
                { Localization2.UiStrings.BEs(), Localization2.UiStrings.BET() },
                { Localization2.UiStrings.BEt(), Localization2.UiStrings.BEU() },
                { Localization2.UiStrings.BEu(), Localization2.UiStrings.BEV() },
                { Localization2.UiStrings.BEv(), Localization2.UiStrings.BEW() },
                { Localization2.UiStrings.BEw(), Localization2.UiStrings.BEX() },
                { Localization2.UiStrings.BEx(), Localization2.UiStrings.BEY() },
                { Localization2.UiStrings.BEy(), Localization2.UiStrings.BEZ() },
                { Localization2.UiStrings.BEz(), Localization2.UiStrings.BeA() },
                { Localization2.UiStrings.Bea(), Localization2.UiStrings.BeB() },
                { Localization2.UiStrings.Beb(), Localization2.UiStrings.BeC() },
                { Localization2.UiStrings.Bec(), Localization2.UiStrings.BeD() },
                { Localization2.UiStrings.Bed(), Localization2.UiStrings.BeE() },
                { Localization2.UiStrings.Bee(), Localization2.UiStrings.BeF() },
                { Localization2.UiStrings.Bef(), Localization2.UiStrings.BeG() },
                { Localization2.UiStrings.Beg(), Localization2.UiStrings.BeH() },
                { Localization2.UiStrings.Beh(), Localization2.UiStrings.BeI() },
                { Localization2.UiStrings.Bei(), Localization2.UiStrings.BeJ() },
                { Localization2.UiStrings.Bej(), Localization2.UiStrings.BeK() },
                { Localization2.UiStrings.Bek(), Localization2.UiStrings.BeL() },
                { Localization2.UiStrings.Bel(), Localization2.UiStrings.BeM() },
                { Localization2.UiStrings.Bem(), Localization2.UiStrings.BeN() },
                { Localization2.UiStrings.Ben(), Localization2.UiStrings.BeO() },
                { Localization2.UiStrings.Beo(), Localization2.UiStrings.BeP() },
                { Localization2.UiStrings.Bep(), Localization2.UiStrings.BeQ() },
                { Localization2.UiStrings.Beq(), Localization2.UiStrings.BeR() },
                { Localization2.UiStrings.Ber(), Localization2.UiStrings.BeS() },
                { Localization2.UiStrings.Bes(), Localization2.UiStrings.BeT() },
            };

        /// <summary>يرجع وصف المظهر إن وُجد، وإلا نصاً فارغاً.</summary>
        public static string SkinCaption(string skinName)
        {
            // A null name becomes an empty key, and surrounding spaces are removed before the
            // lookup. A name with no entry yields an empty string, never null, and GetSkinChoices
            // relies on this through its Length checks.
            var key = (skinName ?? string.Empty).Trim();
            return !SkinCaptions.TryGetValue(key, out var caption) ? string.Empty : caption;
        }

        public static List<KeyValuePair<string, string>> GetSkinChoices()
        {
            string current = GetCurrentSkinName();
            // Only skins with a caption are offered, plus the current skin even without one; that
            // skin is labelled with a fallback caption. Pairs are sorted by caption with ordinal
            // comparison. For example, a current skin with no table entry still appears, as long
            // as GetAvailableSkins returns it.
            return GetAvailableSkins()
                .Where(n => SkinCaption(n).Length > 0 || string.Equals(n, current, StringComparison.OrdinalIgnoreCase))
                .Select(n => new KeyValuePair<string, string>(n, SkinCaption(n).Length > 0 ? SkinCaption(n) : Localization2.UiStrings.LrN()))
                .OrderBy(p => p.Value, StringComparer.Ordinal)
                .ToList();
        }

        public static string GetCurrentSkinName()
        {
            try
            {
                // A null skin name comes back as empty, and so does any exception while reading
                // it. With an empty current name, no skin counts as current in GetSkinChoices,
                // because blank names are already filtered out.
                return UserLookAndFeel.Default.SkinName ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// يطبّق المظهر فوراً ويحفظه في الإعدادات للمرة القادمة.
        /// عند فشل SetSkinStyle يُضبط SkinName مباشرة.
        /// </summary>
        public static bool ApplyAndPersist(string skinName)
        {
            // A null or blank name returns false and changes neither the look-and-feel nor the
            // settings.
            if (string.IsNullOrWhiteSpace(skinName))
                return false;

            try
            {
                UserLookAndFeel.Default.SetSkinStyle(skinName);
            }
            catch (Exception)
            {
                // If SetSkinStyle throws, the name is assigned directly. An exception here is not
                // caught, so the setting is then not saved.
                UserLookAndFeel.Default.SkinName = skinName;
            }

            // The name is saved even when the fallback path was taken. An exception from Save
            // reaches the caller; otherwise the method returns true.
            global::App.AppSettings2.Default.UiSkinName = skinName;
            global::App.AppSettings2.Default.Save();
            return true;
        }
    }
}
