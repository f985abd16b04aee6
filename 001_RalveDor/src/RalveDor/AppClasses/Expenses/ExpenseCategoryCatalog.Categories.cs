/*
 * Holds a fixed table of expense categories, each with display fields and an ordered list of
 * account codes, and maps a category or a chosen id to a row of a caller-supplied sub-account
 * DataTable. Find looks up a category by key, Resolve walks that category's codes against the
 * table's AccountCode column, and FromUserChoice matches the table's IdT_SubAccount column
 * directly. Both resolvers return an ExpenseAccountResolution whose FromGuideCode flag records
 * which path produced it. PreferenceKey builds a per-category setting name, and EntrySource is
 * shared with ExpenseDayQuery to tag and filter vouchers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppClasses.Expenses
{
    public static class ExpenseCategoryCatalog
    {
        /// <summary>
        /// Tag that ExpenseDayQuery looks for in voucher remarks as "[Source=...]", also used there
        /// to look up the locked cost center.
        /// </summary>
        public const string EntrySource = "FrmExpenseEntry";

        /// <summary>
        /// Array order matters in two ways: Resolve tries a category's codes in listed order, and
        /// ExpenseDayQuery.ResolveCategoryName returns the first category containing a code, so
        /// "05090203000023" yields "Health &amp; Medicine" rather than "Advertising &amp;
        /// Marketing".
        /// </summary>
        private static readonly ExpenseCategory[] Items =
        {
            new ExpenseCategory { Key = "food", Name = "Food & Dining", Glyph = "WA", BadgeColor = "#D74849", GuideName = "Food and beverage supplies", AccountCodes = new[] { "05090203000040", "05090203000009" } },
            new ExpenseCategory { Key = "transport", Name = "Transport", Glyph = "CA", BadgeColor = "#7C3AED", GuideName = "Transportation", AccountCodes = new[] { "05090203000041", "05090203000007" } },
            new ExpenseCategory { Key = "cleaning", Name = "Cleaning", Glyph = "CL", BadgeColor = "#03A77A", GuideName = "Cleaning supplies", AccountCodes = new[] { "05090203000014", "05090203000012" } },
            new ExpenseCategory { Key = "maintenance", Name = "Maintenance & Repairs", Glyph = "MR", BadgeColor = "#D98AB3", GuideName = "Maintenance and repairs", AccountCodes = new[] { "05090203000015", "05090203000010", "05090603000008" } },
            new ExpenseCategory { Key = "staff", Name = "Staff & Recreation", Glyph = "SR", BadgeColor = "#A06AE5", GuideName = "Staff & Recreation", AccountCodes = new[] { "05090203000018", "05090203000037" } },
            new ExpenseCategory { Key = "utilities", Name = "Utilities", Glyph = "UT", BadgeColor = "#F5B942", GuideName = "Utilities", AccountCodes = new[] { "05090103000085", "05090203000029" } },
            new ExpenseCategory { Key = "telecom", Name = "Telephone & Internet", Glyph = "NT", BadgeColor = "#2DAE8E", GuideName = "Telecommunications", AccountCodes = new[] { "05090203000025", "05090203000044" } },
            new ExpenseCategory { Key = "office", Name = "Office Expenses", Glyph = "WO", BadgeColor = "#2F80ED", GuideName = "Printing, stationery, and office expenses", AccountCodes = new[] { "0509020300007", "05090203000026" } },
            new ExpenseCategory { Key = "security", Name = "Security Expenses", Glyph = "SE", BadgeColor = "#EF5A7F", GuideName = "Security expenses", AccountCodes = new[] { "05090203000021", "05090203000022" } },
            new ExpenseCategory { Key = "health", Name = "Health & Medicine", Glyph = "HM", BadgeColor = "#2DBE83", GuideName = "Health & Medicine", AccountCodes = new[] { "05090203000019", "05090203000023" } },
            new ExpenseCategory { Key = "uniform", Name = "Uniform & Staff Gifts", Glyph = "US", BadgeColor = "#E9A416", GuideName = "Staff uniform and training", AccountCodes = new[] { "05090203000036", "05090203000020" } },
            new ExpenseCategory { Key = "marketing", Name = "Advertising & Marketing", Glyph = "AM", BadgeColor = "#6F8FE8", GuideName = "Advertising & Marketing", AccountCodes = new[] { "05090203000030", "05090203000023" } },
            new ExpenseCategory { Key = "side", Name = "Side & Compensation", Glyph = "SC", BadgeColor = "#F0A51A", GuideName = "Compensation and fees", AccountCodes = new[] { "05090203000032", "05090203000020" } },
            new ExpenseCategory { Key = "uncategorized", Name = "Uncategorized", Glyph = "UC", BadgeColor = "#19BBD7", GuideName = "Undistributed costs", AccountCodes = new[] { "05090203000047", "05090603000004" } },
            new ExpenseCategory { Key = "ads", Name = "Ads", Glyph = "AD", BadgeColor = "#2488DB", GuideName = "Advertising and marketing", AccountCodes = new[] { "05090103000026", "05090103000027" } },
            new ExpenseCategory { Key = "trash", Name = "Trash", Glyph = "TR", BadgeColor = "#77AD7D", GuideName = "Waste collection", AccountCodes = new[] { "05090203000008", "05090103000027" } },
            new ExpenseCategory { Key = "permits", Name = "Permitting & licensing", Glyph = "PL", BadgeColor = "#77AD7D", GuideName = "Permits and licensing", AccountCodes = new[] { "05090203000043", "05090203000045", "05090203000006" } },
            new ExpenseCategory { Key = "other", Name = "Other", Glyph = "EX", BadgeColor = "#DA776F", GuideName = "Other general expenses", AccountCodes = new[] { "0509060400013", "0409050400014" } }
        };

        /// <summary>
        /// Hands out the same array in declaration order through a read-only interface.
        /// </summary>
        public static IReadOnlyList<ExpenseCategory> All => Items;

        public static ExpenseCategory Find(string key)
        {
            // A null or blank key returns null instead of throwing; otherwise the key is trimmed
            // and compared ordinal ignore-case, so " Food " finds "food".
            if (string.IsNullOrWhiteSpace(key))
                return null;
            return Items.FirstOrDefault(x => string.Equals(x.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static string PreferenceKey(string categoryKey)
        {
            // For example "food" gives "ExpenseAccount.Cat.food"; a null key gives the bare prefix
            // "ExpenseAccount.Cat.".
            return "ExpenseAccount.Cat." + (categoryKey ?? string.Empty);
        }

        public static ExpenseAccountResolution Resolve(ExpenseCategory category, DataTable subAccounts)
        {
            var result = new ExpenseAccountResolution();
            // Missing inputs yield the default-constructed result rather than an exception.
            if (category == null || category.AccountCodes == null || subAccounts == null)
                return result;
            // The match reads AccountCode and the answer reads IdT_SubAccount, so both are
            // required; AccountName is optional.
            if (!subAccounts.Columns.Contains("AccountCode") || !subAccounts.Columns.Contains("IdT_SubAccount"))
                return result;

            // Codes drive the outer loop, so catalog order beats row order: with codes A, B and a
            // table holding B in row 1 and A in row 5, row 5 is returned.
            foreach (var code in category.AccountCodes)
            {
                if (string.IsNullOrWhiteSpace(code))
                    continue;
                var wanted = code.Trim();
                foreach (DataRow r in subAccounts.Rows)
                {
                    // Reading fields of a Deleted row throws in ADO.NET, so such rows are skipped.
                    if (r.RowState == DataRowState.Deleted)
                        continue;
                    var acCode = Convert.ToString(r["AccountCode"]);
                    // Both sides are trimmed and compared ignore-case; a DBNull code becomes an
                    // empty string and never equals a non-blank wanted code.
                    if (!string.Equals((acCode ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The first match ends the search; Convert.ToInt32 throws if that row's id is
                    // DBNull or non-numeric.
                    return new ExpenseAccountResolution
                    {
                        AccountId = Convert.ToInt32(r["IdT_SubAccount"]),
                        AccountCode = (acCode ?? string.Empty).Trim(),
                        AccountName = subAccounts.Columns.Contains("AccountName") ? Convert.ToString(r["AccountName"]) : string.Empty,
                        FromGuideCode = true
                    };
                }
            }
            // No listed code exists in the table, so the default result is returned.
            return result;
        }

        public static ExpenseAccountResolution FromUserChoice(int accountId, DataTable subAccounts)
        {
            var result = new ExpenseAccountResolution();
            // An id of zero or less counts as no choice made.
            if (accountId <= 0 || subAccounts == null)
                return result;
            if (!subAccounts.Columns.Contains("IdT_SubAccount"))
                return result;
            foreach (DataRow r in subAccounts.Rows)
            {
                if (r.RowState == DataRowState.Deleted)
                    continue;
                // Every non-deleted row's id is converted, so a DBNull id in any earlier row
                // throws before a match is found.
                if (Convert.ToInt32(r["IdT_SubAccount"]) != accountId)
                    continue;
                // FromGuideCode false marks an explicit pick; code and name are filled only when
                // their columns exist.
                return new ExpenseAccountResolution
                {
                    AccountId = accountId,
                    AccountCode = subAccounts.Columns.Contains("AccountCode") ? Convert.ToString(r["AccountCode"]) : string.Empty,
                    AccountName = subAccounts.Columns.Contains("AccountName") ? Convert.ToString(r["AccountName"]) : string.Empty,
                    FromGuideCode = false
                };
            }
            // The id is not in the table, so the default result is returned.
            return result;
        }
    }
}
