/*
 * Keeps a process-wide set of named cache groups whose data has changed, so screens can ask
 * whether their cached lists need reloading and clear the flag once they have reloaded. MarkDirty
 * and its bulk and convenience wrappers add a group under a lock, drop the POS catalog cache for
 * catalog-related groups, and then synchronously raise CacheInvalidated for that group on the
 * caller's thread. IsDirty, IsAnyDirty and ClearDirty read and remove flags under the same lock,
 * and a flag stays set until some caller clears it. The global aliases make both types usable
 * under a second name across the project.
 */
global using DaqiqCacheInvalidatedEventArgs = RalveDor.Classes.MelroliaCacheInvalidatedEventArgs;
global using DaqiqCacheInvalidationService = RalveDor.Classes.MelroliaCacheInvalidationService;
using System;
using System.Collections.Generic;
using RalveDor.AppForms.Invoice;

namespace RalveDor.Classes
{
    /// <summary>
    /// Global dirty-flag bus: mark a group when data changes; subscribers are notified via CacheInvalidated.
    /// </summary>
    public static class MelroliaCacheInvalidationService
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Group names compare case-insensitively and are trimmed on every add, lookup and removal,
        /// so ' Items' and 'items' are the same flag.
        /// </summary>
        private static readonly HashSet<string> DirtyGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Stable group ids.</summary>
        public const string Accounts = "accounts";
        public const string CashBoxes = "cashboxes";
        public const string Items = "items";
        public const string Stores = "stores";
        public const string Units = "units";
        public const string ItemCategories = "itemcategories";
        public const string Currencies = "currencies";
        public const string PriceTiers = "price_tiers";
        public const string PaymentMethods = "payment_methods";
        public const string CostCenters = "costcenters";
        public const string UsersPermissions = "users_permissions";

        /// <summary>
        /// Handlers receive a null sender and run on whatever thread called MarkDirty.
        /// </summary>
        public static event EventHandler<MelroliaCacheInvalidatedEventArgs> CacheInvalidated;

        public static void MarkDirty(string group, string reason = null)
        {
            if (string.IsNullOrWhiteSpace(group))
            {
                return;
            }

            string g = group.Trim();
            // Only the set is guarded; the cache reset and the event below happen after the lock
            // is released, so handlers never run while it is held.
            lock (SyncRoot)
            {
                // Adding a group that is already dirty leaves the set unchanged, but the event is
                // still raised for it.
                DirtyGroups.Add(g);
            }

            // Item categories, stores, units and items all lead to the POS catalog dropping its
            // in-memory copy; a failure there is swallowed so flagging and notification still go
            // ahead.
            if (string.Equals(g, ItemCategories, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(g, Stores, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(g, Units, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(g, Items, StringComparison.OrdinalIgnoreCase))
            {
                // Best-effort: clear POS catalog in-memory cache.
                try
                {
                    FrmInvoicePos.InvalidatePosCatalogCache();
                }
                catch
                {
                }
            }

            RaiseCacheInvalidated(g, reason);
        }

        public static void MarkManyDirty(IEnumerable<string> groups, string reason = null)
        {
            if (groups == null)
            {
                return;
            }

            // Each group is marked and announced separately, so a subscriber sees one event per
            // entry; blank or null entries are skipped by MarkDirty.
            foreach (string g in groups)
            {
                MarkDirty(g, reason);
            }
        }

        public static bool IsDirty(string group)
        {
            if (string.IsNullOrWhiteSpace(group))
            {
                return false;
            }

            lock (SyncRoot)
            {
                return DirtyGroups.Contains(group.Trim());
            }
        }

        public static bool IsAnyDirty(params string[] groups)
        {
            if (groups == null || groups.Length == 0)
            {
                return false;
            }

            lock (SyncRoot)
            {
                foreach (string grp in groups)
                {
                    // Blank names are skipped rather than failing, and the scan stops at the first
                    // dirty group found.
                    if (!string.IsNullOrWhiteSpace(grp) && DirtyGroups.Contains(grp.Trim()))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removing a group that is not dirty does nothing, and blank names are ignored.
        /// </summary>
        public static void ClearDirty(params string[] groups)
        {
            if (groups == null || groups.Length == 0)
            {
                return;
            }

            lock (SyncRoot)
            {
                foreach (string grp in groups)
                {
                    if (!string.IsNullOrWhiteSpace(grp))
                    {
                        DirtyGroups.Remove(grp.Trim());
                    }
                }
            }
        }

        /// <summary>Convenience: common invalidations after editing payment_methods / cashboxes / payment_methods_accounts.</summary>
        public static void MarkAccountsDirty(string reason = null)
        {
            MarkManyDirty(new[] { Accounts, CashBoxes, PaymentMethods }, reason ?? "AccountsOrCashboxes");
        }

        /// <summary>POS item catalog snapshot.</summary>
        public static void MarkItemsDirty(string reason = null)
        {
            MarkManyDirty(new[] { Items }, reason ?? "ItemsCatalogChanged");
        }

        /// <summary>Item categories together with items.</summary>
        public static void MarkItemCategoriesDirty(string reason = null)
        {
            MarkManyDirty(new[] { ItemCategories, Items }, reason ?? "ItemCategoriesChanged");
        }

        public static void MarkStoresDirty(string reason = null)
        {
            // As with categories and units, Items is flagged alongside, so code that only checks
            // Items also reloads after a store change.
            MarkManyDirty(new[] { Stores, Items }, reason ?? "StoresChanged");
        }

        public static void MarkUnitsDirty(string reason = null)
        {
            MarkManyDirty(new[] { Units, Items }, reason ?? "UnitsChanged");
        }

        public static void MarkCurrenciesDirty(string reason = null)
        {
            // Currency changes also flag Accounts, so account lists are marked for reload too.
            MarkManyDirty(new[] { Currencies, Accounts }, reason ?? "CurrenciesChanged");
        }

        private static void RaiseCacheInvalidated(string group, string reason)
        {
            // The delegate is copied to a local so a subscriber removed from another thread cannot
            // null it between the check and the loop.
            EventHandler<MelroliaCacheInvalidatedEventArgs> handler = CacheInvalidated;
            if (handler == null)
            {
                return;
            }

            var args = new MelroliaCacheInvalidatedEventArgs(group, reason);
            // Invoking each delegate on its own lets later subscribers still run when an earlier
            // one throws.
            foreach (Delegate d in handler.GetInvocationList())
            {
                try
                {
                    ((EventHandler<MelroliaCacheInvalidatedEventArgs>)d)(null, args);
                }
                catch (Exception)
                {
                    // Best-effort: one subscriber error must not block others.
                }
            }
        }
    }

    public sealed class MelroliaCacheInvalidatedEventArgs : EventArgs
    {
        public MelroliaCacheInvalidatedEventArgs(string group, string reason)
        {
            Group = group;
            Reason = reason;
            // CreatedAt is local time taken when the args are built, once per MarkDirty call and
            // shared by every subscriber of that call.
            CreatedAt = DateTime.Now;
        }

        public string Group { get; private set; }
        public string Reason { get; private set; }
        public DateTime CreatedAt { get; private set; }
    }
}
