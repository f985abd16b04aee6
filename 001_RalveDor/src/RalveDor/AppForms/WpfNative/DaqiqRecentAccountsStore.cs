global using MelroliaRecentAccountsStore = RalveDor.AppForms.WpfNative.DaqiqRecentAccountsStore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Remembers the accounts most recently chosen in a lookup editor, per (screen, user),
    /// keyed by operator id.
    ///
    /// Stored in the per-user document-print preferences store, under a key namespaced by the
    /// current operator id. <see cref="Get"/> returns ids most-recently-used first; <see cref="Push"/>
    /// records a selection. Failures are swallowed.
    /// </summary>
    public static class DaqiqRecentAccountsStore
    {
        /// <summary>
        /// Caps both what Get reads back and what Push writes back.
        /// </summary>
        private const int MaxRemembered = 8;

        /// <summary>
        /// Example: user 12 with key "sales" gives "wpf.recent.12.sales". If the setting cannot be
        /// read, id 0 is used, so all such lists share one bucket.
        /// </summary>
        private static string ScopedKey(string key)
        {
            int userId = 0;
            try { userId = global::App.AppSettings2.Default.CurrentUserID; } catch { userId = 0; }
            return "wpf.recent." + userId.ToString(CultureInfo.InvariantCulture) + "." + key;
        }

        /// <summary>Most-recently-used account ids for this screen/user, newest first.</summary>
        public static int[] Get(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return new int[0];
            try
            {
                var raw = UserDocumentPrintPreferenceStore.Get(ScopedKey(key.Trim()), string.Empty);
                if (string.IsNullOrWhiteSpace(raw)) return new int[0];
                var ids = new List<int>(MaxRemembered);
                // Parts that are not positive integers, or that repeat, are skipped, and reading
                // stops at eight ids. Example: "5, 3,x,5,-2,9" yields [5,3,9].
                foreach (var part in raw.Split(new[] { ',' }))
                {
                    int id;
                    if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                        && id > 0 && !ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                    if (ids.Count >= MaxRemembered) break;
                }
                return ids.ToArray();
            }
            catch
            {
                return new int[0];
            }
        }

        /// <summary>Record <paramref name="accountId"/> as the most recent selection for this screen/user.</summary>
        public static void Push(string key, int accountId)
        {
            if (string.IsNullOrWhiteSpace(key) || accountId <= 0) return;
            try
            {
                // Reading back through Get normalizes the stored list before it is rewritten.
                var ids = new List<int>(Get(key));
                // Removing the id before inserting it keeps each id once. Example: [3,5,9] with 9
                // pushed becomes [9,3,5].
                ids.RemoveAll(id => id == accountId);
                ids.Insert(0, accountId);
                if (ids.Count > MaxRemembered) ids.RemoveRange(MaxRemembered, ids.Count - MaxRemembered);
                var csv = string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
                UserDocumentPrintPreferenceStore.Set(ScopedKey(key.Trim()), csv);
            }
            catch
            {
                // Remembering a recent account is a comfort feature; it must never break the editor.
            }
        }
    }
}
