/*
 * Reads every account row into a dictionary keyed by account id, then answers tree questions
 * against that dictionary by following ParentAccountId links upward. LoadAccounts must run first,
 * because IsExcludedAccount, IsDescendantOf and BuildAccountDisplay only consult the dictionary it
 * returns. LoadProfileParentIds supplies the parent-id set that IsExcludedAccount checks. Each
 * upward walk stops at a non-positive parent, at an id missing from the dictionary, or after 40
 * steps, so a cycle in the parent links cannot loop forever.
 */
using RalveDor.Classes;
using RalveDor.Constants;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectReports
{
    internal static class AccountTreeHelper
    {
        /// <summary>
        /// Loads all accounts into a Dictionary keyed by AccountId.
        /// </summary>
        /// <param name="db">Open database connection</param>
        /// <returns>Dictionary of accountId -> AccountRecord</returns>
        internal static Dictionary<int, AccountRecord> LoadAccounts(DatabaseAccess db)
        {
            var cache = new Dictionary<int, AccountRecord>();
            
            System.Data.DataTable dt = db.GetData(
                $"SELECT {accountTab.AccountId}, {accountTab.AccountCode}, {accountTab.AccountName}, " +
                $"{accountTab.ParentId}, {accountTab.AccountCatId}, {accountTab.IsMainAccount}, {accountTab.Phone}, {accountTab.Address} " +
                $"FROM {accountTab.TableName}", 
                null);
            
            // A null table yields an empty dictionary rather than null, so callers can test Count
            // instead of null.
            if (dt == null) return cache;
            
            foreach (System.Data.DataRow row in dt.Rows)
            {
                int id = System.Convert.ToInt32(row[accountTab.AccountId]);
                // Rows whose id is zero or negative are skipped; if an id repeats, the later row
                // overwrites the earlier one.
                if (id <= 0) continue;
                
                cache[id] = new AccountRecord
                {
                    AccountId = id,
                    AccountCode = (System.Convert.ToString(row[accountTab.AccountCode]) ?? string.Empty).Trim(),
                    AccountName = (System.Convert.ToString(row[accountTab.AccountName]) ?? string.Empty).Trim(),
                    ParentAccountId = System.Convert.ToInt32(row[accountTab.ParentId]),
                    AccountCatId = System.Convert.ToInt32(row[accountTab.AccountCatId]),
                    IsMainAccount = System.Convert.ToInt32(row[accountTab.IsMainAccount]) == 1,
                    Phone = (System.Convert.ToString(row[accountTab.Phone]) ?? string.Empty).Trim(),
                    Address = (System.Convert.ToString(row[accountTab.Address]) ?? string.Empty).Trim()
                };
            }
            
            return cache;
        }

        /// <summary>
        /// حسابات تُعرّف كمجموعات عملاء أب من نظام QuickAccountPosting_TBL فقط.
        /// </summary>
        internal static HashSet<int> LoadProfileParentIds()
        {
            // Holds at most one id, the resolved customer profile's parent. It stays empty when
            // the profile has no positive parent or resolving throws.
            var set = new HashSet<int>();
            try
            {
                var profile = RalveDor.Classes.QuickAccountPostingRuleResolver.ResolveProfile(QuickAccountPostingType.CustomerAccount);
                if (profile?.ParentAccountId != null && profile.ParentAccountId.Value > 0)
                    set.Add(profile.ParentAccountId.Value);
            }
            catch
            {
            }

            return set;
        }

        /// <summary>
        /// يحدد إن كان الحساب زبوناً (فرداً أو أب) وفق النظام أعلاه والشجرة.
        /// </summary>
        internal static bool IsExcludedAccount(
            AccountRecord acc,
            Dictionary<int, AccountRecord> cache,
            HashSet<int> customerParentIndicators)
        {
            // The walk starts at the parent, not the account itself. Example: the account's parent
            // is 12, 12's parent is 5, and the set is {5}: 12 is not in the set, so the walk looks
            // up 12, moves to 5 and returns true.
            int cur = acc.ParentAccountId;
            int guard = 0;
            while (cur > 0 && guard++ < 40)
            {
                if (customerParentIndicators.Contains(cur)) return true;
                if (!cache.TryGetValue(cur, out var p)) break;
                cur = p.ParentAccountId;
            }

            // Category id 156 matches wherever the account sits in the tree, even when the walk
            // above found nothing.
            if (acc.AccountCatId == 156) return true;

            // This is the last test: an ordinal, case-sensitive match of the code against the
            // configured customer prefix.
            return (acc.AccountCode ?? string.Empty).StartsWith(
                SystemSettings.CustomerCodePrefix,
                StringComparison.Ordinal);
        }

        internal static bool IsDescendantOf(
            AccountRecord acc,
            int ancestorId,
            Dictionary<int, AccountRecord> cache)
        {
            // An account counts as a descendant of itself, so filtering by a parent id also admits
            // that parent.
            if (acc.AccountId == ancestorId) return true;
            int cur = acc.ParentAccountId;
            int g = 0;
            while (cur > 0 && g++ < 40)
            {
                if (cur == ancestorId) return true;
                if (!cache.TryGetValue(cur, out var p)) break;
                cur = p.ParentAccountId;
            }

            return false;
        }

        internal static string BuildAccountDisplay(int accountId, Dictionary<int, AccountRecord> cache)
        {
            // An unknown id, including 0 for an account with no parent, gives an empty string.
            if (!cache.TryGetValue(accountId, out var e) || e == null)
                return string.Empty;
            // Gives "code - name" when a code exists, otherwise the bare name.
            if (!string.IsNullOrWhiteSpace(e.AccountCode))
                return e.AccountCode + " - " + e.AccountName;
            return e.AccountName;
        }

        /// <summary>
        /// Plain mutable holder filled by LoadAccounts; a ParentAccountId of zero or less is
        /// treated as having no parent.
        /// </summary>
        internal sealed class AccountRecord
        {
            public int AccountId;
            public string AccountCode;
            public string AccountName;
            public int ParentAccountId;
            public int AccountCatId;
            public bool IsMainAccount;
            public string Phone;
            public string Address;
        }
    }
}
