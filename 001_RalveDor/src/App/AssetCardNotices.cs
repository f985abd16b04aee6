/*
 * Builds a preflight warning that names accounts found in the database for a given set of ids.
 * LoadAccountLabels turns ids into labels with one query. BuildAssetCardWarning passes those
 * labels through FormatLimitedList to get a shortened list. It then picks one of two message
 * tails, depending on whether any found id is one of the card's three accounts. No state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace App
{
    internal static class AssetCardNotices
    {
        internal const string CardAccountGuidance =
            "حسابات بطاقة الأصل تُغيَّر بحدث «تحويل» من شاشة (أحداث الأصول) إلى حسابٍ فرعي. " +
            "وإن كان الرئيسي حسابَ الأصل أو مجمعه وعليه رصيد فأعده فرعياً أولاً بنقل الحساب " +
            "الذي أُضيف تحته من شجرة الحسابات، ثم أعد المعاينة.";

        /// <summary>
        /// De-duplicated, non-blank list, capped at <paramref name="maxNames"/> with a count tail.
        /// An empty collection returns an empty string.
        /// </summary>
        internal static string FormatLimitedList(IEnumerable<string> accountCodes, int maxNames = 6)
        {
            // Null input counts as empty, and blank entries are dropped before Distinct, so the
            // cap below compares only distinct, non-blank codes. An empty result joins to an empty
            // string.
            List<string> codes = (accountCodes ?? Enumerable.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .ToList();
            // Example: 8 distinct codes with maxNames 6 gives the first 6 in first-seen order,
            // then a tail with the number 2 (8 − 6) placed between two localized fragments.
            if (codes.Count <= maxNames)
            {
                return string.Join(Localization2.UiStrings.Lh(), codes);
            }
            return string.Join(Localization2.UiStrings.Lh(), codes.Take(maxNames))
                + Localization2.UiStrings.CfJ() + (codes.Count - maxNames).ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.Cfj();
        }

        /// <summary>
        /// Resolves account ids to their labels from the accounts table.
        /// An id with no row is absent from the map.
        /// </summary>
        internal static Dictionary<int, string> LoadAccountLabels(DatabaseAccess cls, IEnumerable<int> accountIds)
        {
            Dictionary<int, string> names = new Dictionary<int, string>();
            // Non-positive ids are dropped and duplicates removed. A null source or no usable ids
            // returns an empty map without any query.
            List<int> ids = (accountIds ?? Enumerable.Empty<int>()).Where(c => c > 0).Distinct().ToList();
            if (cls == null || ids.Count == 0)
            {
                return names;
            }

            DataTable dt = new DataTable();
            // The ids are written into the query text as invariant-culture integers, so no
            // culture-specific digits or separators reach the SQL.
            cls.GetData(
                Localization2.UiStrings.CEu()
                + string.Join(Localization2.UiStrings.ld(), ids.Select(c => c.ToString(CultureInfo.InvariantCulture)))
                + Localization2.UiStrings.CfK(),
                null,
                dt);
            foreach (DataRow row in dt.Rows)
            {
                // Each label joins two columns with a separator. If a row's id repeats, the later
                // row overwrites the earlier entry.
                names[Convert.ToInt32(row[Localization2.UiStrings.ey()])] =
                    Convert.ToString(row[Localization2.UiStrings.z()]) + Localization2.UiStrings.PayTypeSeparator() + Convert.ToString(row[Localization2.UiStrings.aa()]);
            }
            return names;
        }

        /// <summary>
        /// Returns a blocking preflight message, or null when no listed account exists.
        /// </summary>
        internal static string BuildAssetCardWarning(DatabaseAccess cls, IEnumerable<int> accountIds, FixedAssetCard card)
        {
            Dictionary<int, string> names = LoadAccountLabels(cls, accountIds);
            // No matching rows means there is nothing to report, and the caller receives null.
            if (names.Count == 0)
            {
                return null;
            }

            // A null card always leads to the second tail. Otherwise one match against the asset,
            // accumulated-depreciation or depreciation-expense account is enough.
            bool isCardAccount = card != null && names.Keys.Any(c =>
                c == card.AssetAccountID || c == card.AccumDepAccountID || c == card.DepExpenseAccountID);

            return Localization2.UiStrings.CaY()
                + FormatLimitedList(names.Values)
                + Localization2.UiStrings.El() + Environment.NewLine
                + (isCardAccount
                    ? Localization2.UiStrings.CaZ()
                    : Localization2.UiStrings.Cfk());
        }
    }
}
