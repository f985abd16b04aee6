/*
 * Builds the application's navigation tree of groups and items, trims it to the current business
 * settings and workspace, caches the trimmed tree, and answers name lookups, scored searches and
 * menu-drift reports from it. BuildCatalog creates a fresh tree on every call, and
 * BuildScopedGroups then renames, archives or prunes groups and items through a series of
 * independent feature checks, ending with ApplyWorkspaceFilters. GetScopedSnapshot caches that
 * result under a stamp made of the database epoch and the current user id, for at most sixty
 * seconds. Callers reach the cache only through clones, from GetGroups or GetVisibleGroups, and
 * GetVisibleGroups also drops hidden, developer-only and unpermitted items. The static constructor
 * subscribes to connection, developer-session and business-type changes so the cache is cleared
 * when those change. The global alias lets any file in the project name this class
 * DaqiqNavCatalog.
 */
global using DaqiqNavCatalog = RalveDor.Models.MelroliaNavCatalog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalveDor.Permission;
using Localization2;

namespace RalveDor.Models
{
    /// <summary>
    /// All state is static, so every caller and thread shares the one cache and the one
    /// VisibilityChanged event.
    /// </summary>
    public static class MelroliaNavCatalog
    {
        /// <summary>Quick-action keys the home tabs name (FrmHomeWelcome, FrmHomeTab); hidden-style, each is its own name.</summary>
        public const string WinAttendance = nameof(WinAttendance);
        /// <summary>
        /// Because each value comes from nameof, renaming a constant also changes the key string it
        /// stands for, and any stored or compared key with the old text stops matching.
        /// </summary>
        public const string WinBackup = nameof(WinBackup);
        public const string WinBalance = nameof(WinBalance);
        public const string WinCertificates = nameof(WinCertificates);
        public const string WinClearDB = nameof(WinClearDB);
        public const string WinCompInfo = nameof(WinCompInfo);
        public const string WinDashboard = nameof(WinDashboard);
        public const string WinDeposit = nameof(WinDeposit);
        public const string WinEmployees = nameof(WinEmployees);
        public const string WinLineCash = nameof(WinLineCash);
        public const string WinLoans = nameof(WinLoans);
        public const string WinMonthly = nameof(WinMonthly);
        public const string WinPayroll = nameof(WinPayroll);
        public const string WinReports = nameof(WinReports);
        public const string WinRestore = nameof(WinRestore);
        public const string WinSettings = nameof(WinSettings);
        public const string WinTurning = nameof(WinTurning);
        public const string WinUsers = nameof(WinUsers);
        public const string WinWithdrawals = nameof(WinWithdrawals);
        /// <summary>
        /// Optional parameters follow a fixed order, and BuildCatalog passes them by position:
        /// name, title, permissionKey, kind, keywords, hidden, developerTool, shortTitle, glyph,
        /// searchOnly. A trailing lone true after the glyph argument is therefore searchOnly. A
        /// call ending in "null, true" sets Hidden, and one ending in "null, false, true" sets
        /// DeveloperTool.
        /// </summary>
        private static NavItem CreateItem(string name, string title, string permissionKey, NavItemKind kind = NavItemKind.Screen, string keywords = null, bool hidden = false, bool developerTool = false, string shortTitle = null, string glyph = null, bool searchOnly = false)
        {
            // The normalized search fields are left unset here and are filled later by
            // PrepareSearchText on the cached tree. Items straight from BuildCatalog, such as
            // those returned by GetAllItems, carry null normalized text.
            return new NavItem
            {
                Name = name,
                Title = title,
                PermissionKey = permissionKey,
                Kind = kind,
                Keywords = keywords,
                Hidden = hidden,
                DeveloperTool = developerTool,
                ShortTitle = shortTitle,
                Glyph = glyph,
                SearchOnly = searchOnly,
            };
        }

        /// <summary>
        /// The params array is copied into a new list, so each group owns a list that later
        /// RemoveAll calls can shrink without touching the array built at the call site.
        /// </summary>
        private static NavGroup CreateGroup(string key, string title, params NavItem[] children)
        {
            return new NavGroup
            {
                Key = key,
                Title = title,
                Children = new List<NavItem>(children),
            };
        }

        /// <summary>
        /// Each subscription sits in its own try block. One failing hookup then cannot stop the
        /// others, and no exception escapes the static constructor, which would otherwise leave the
        /// whole type unusable with a TypeInitializationException.
        /// </summary>
        static MelroliaNavCatalog()
        {
            // Names in this set are skipped by DescribeClassicMenuDrift when it reports catalog
            // items that the classic menu lacks. The comparison ignores case, and a repeated entry
            // in the initializer is simply not added twice.
            ModernOnlyItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                UiStrings.amO(),
                UiStrings.amo(),
                UiStrings.amP(),
                UiStrings.amp(),
                UiStrings.amQ(),
                UiStrings.amq(),
                UiStrings.amR(),
                UiStrings.amr(),
                UiStrings.amS(),
                UiStrings.ams(),
                UiStrings.amT(),
                UiStrings.amt(),
                UiStrings.amU(),
                UiStrings.amu(),
                UiStrings.amV(),
                UiStrings.amv(),
                UiStrings.amW(),
            };
            try
            {
                // A business-type change registered under the UiStrings.amw() key calls
                // NotifyVisibilityChanged. That clears the cache and also tells VisibilityChanged
                // subscribers to rebuild.
                RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.RegisterTypeInvalidator(
                    UiStrings.amw(),
                    NotifyVisibilityChanged);
            }
            catch (Exception)
            {
                // ignore
            }
            try
            {
                // The lambda discards the sender and arguments, because any lock or unlock of the
                // developer session can change which developer-tool items IsItemVisible lets
                // through.
                RalveDor.AppClasses.SystemTools.MelroliaDeveloperGate.SessionUnlockChanged += (s, e) =>
                    NotifyVisibilityChanged();
            }
            catch (Exception)
            {
                // ignore
            }
            try
            {
                // A connection change can alter the database epoch, settings and business type, so
                // listeners are told to refresh.
                RalveDor.AppSettings.AppEvents.ConnectionChanged += NotifyVisibilityChanged;
            }
            catch (Exception)
            {
                // ignore
            }
            try
            {
                // Unlike the hooks above, this one only calls InvalidateCache. The next read
                // rebuilds the tree, but VisibilityChanged is not raised for this registration.
                RalveDor.Classes.MelroliaDatabaseContext.Register(
                    UiStrings.amw(),
                    InvalidateCache);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Guards _scopedSnapshot, _snapshotStamp and _snapshotAtUtc. It is held only while reading
        /// or swapping them, never while building a tree.
        /// </summary>
        private static readonly object SnapshotLock = new object();
        /// <summary>
        /// A snapshot older than this is rebuilt even when its stamp still matches. Setting changes
        /// that raise no event therefore show up within a minute.
        /// </summary>
        private static readonly TimeSpan SnapshotMaxAge = TimeSpan.FromSeconds(60.0);
        /// <summary>
        /// Shared, already filtered tree with precomputed search text. It is never handed out
        /// directly: GetGroups returns a clone so callers' edits cannot corrupt it.
        /// </summary>
        private static List<NavGroup> _scopedSnapshot;
        /// <summary>
        /// Stamp the snapshot was built under, compared ordinally with a fresh stamp on each read.
        /// </summary>
        private static string _snapshotStamp;
        /// <summary>
        /// UTC build time of the snapshot. InvalidateCache leaves it as is, because the null
        /// snapshot alone forces a rebuild.
        /// </summary>
        private static System.DateTime _snapshotAtUtc;

        /// <summary>
        /// Assigned once in the static constructor and only read afterwards.
        /// </summary>
        private static readonly HashSet<string> ModernOnlyItems;

        /// <summary>
        /// Clearing the snapshot is enough to make the null check in GetScopedSnapshot fail, so the
        /// next GetGroups call rebuilds from BuildCatalog.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (SnapshotLock)
            {
                _scopedSnapshot = null;
                _snapshotStamp = null;
            }
        }

        /// <summary>
        /// The stamp changes whenever the database context epoch or the signed-in user changes.
        /// Either change makes the cached tree stale even within the sixty-second window.
        /// </summary>
        private static string BuildSnapshotStamp()
        {
            try
            {
                long epoch = RalveDor.Classes.MelroliaDatabaseContext.Epoch;
                // With nobody signed in the user part is 0. For example, epoch 42 with user 7
                // gives "42", the UiStrings.kc() separator, then "7", while no user gives "42",
                // separator, "0".
                int userId = Auth.CurrentUser == null ? 0 : Auth.CurrentUser.UserID;
                return epoch.ToString(CultureInfo.InvariantCulture) + UiStrings.kc() + userId.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // A fresh Guid never equals a stored stamp. While reading the epoch or user keeps
                // failing, every call therefore misses the cache and rebuilds.
                return Guid.NewGuid().ToString(UiStrings.Pv());
            }
        }

        /// <summary>
        /// The stamp is computed before any locking and the tree is built outside the lock. Two
        /// threads that miss together may both build, the last one to store wins, and both return a
        /// complete tree of their own.
        /// </summary>
        private static List<NavGroup> GetScopedSnapshot()
        {
            string stamp = BuildSnapshotStamp();
            lock (SnapshotLock)
            {
                // The cache is reused only when all three hold: a snapshot exists, its stamp
                // matches the current one, and it is younger than SnapshotMaxAge.
                if (_scopedSnapshot != null
                    && string.Equals(_snapshotStamp, stamp, StringComparison.Ordinal)
                    && System.DateTime.UtcNow - _snapshotAtUtc < SnapshotMaxAge)
                {
                    return _scopedSnapshot;
                }
            }
            // Building calls into settings and business-type services that may be slow. Keeping it
            // outside SnapshotLock means readers with a valid cache are not blocked meanwhile.
            List<NavGroup> groups = BuildScopedGroups();
            // Search text is computed after the keyword rewrites in BuildScopedGroups, so the
            // normalized keywords match the rewritten values. It is also computed before the tree
            // is published, so clones copy it and Search need not recompute it.
            PrepareSearchText(groups);
            lock (SnapshotLock)
            {
                _scopedSnapshot = groups;
                // The stored stamp is the one read before the build began. A change during the
                // build makes the next read's stamp differ, which triggers another rebuild.
                _snapshotStamp = stamp;
                _snapshotAtUtc = System.DateTime.UtcNow;
            }
            return groups;
        }

        /// <summary>
        /// Fills the three normalized fields that Search prefers over normalizing on the fly. Null
        /// groups, null child lists and null items are skipped.
        /// </summary>
        private static void PrepareSearchText(List<NavGroup> groups)
        {
            foreach (NavGroup group in groups)
            {
                if (group == null || group.Children == null) continue;
                foreach (NavItem item in group.Children)
                {
                    if (item == null) continue;
                    item.NormalizedTitle = NormalizeForSearch(item.Title);
                    item.NormalizedKeywords = NormalizeForSearch(item.Keywords);
                    // Joins title, short title and keywords with UiStrings.FieldSeparator(). The
                    // separator keeps a query from matching across the end of one field and the
                    // start of the next, unless the query itself contains the separator.
                    item.NormalizedItemText = item.NormalizedTitle + UiStrings.FieldSeparator()
                        + NormalizeForSearch(item.ShortTitle) + UiStrings.FieldSeparator()
                        + item.NormalizedKeywords;
                }
            }
        }

        /// <summary>
        /// Creates new group objects, new lists and new item objects holding the same property
        /// values, dropping null groups and null items. GetVisibleGroups and other callers can then
        /// remove items or change fields without touching the cached snapshot. The copy carries
        /// only the properties assigned here.
        /// </summary>
        private static List<NavGroup> CloneGroups(List<NavGroup> source)
        {
            List<NavGroup> copy = new List<NavGroup>(source.Count);
            foreach (NavGroup group in source)
            {
                if (group == null) continue;
                // A group with a null child list comes out with an empty list, so later code
                // working on the clone can call Children methods without a null check.
                List<NavItem> children = new List<NavItem>(group.Children == null ? 0 : group.Children.Count);
                if (group.Children != null)
                {
                    foreach (NavItem item in group.Children)
                    {
                        if (item == null) continue;
                        children.Add(new NavItem
                        {
                            Name = item.Name,
                            Title = item.Title,
                            PermissionKey = item.PermissionKey,
                            Kind = item.Kind,
                            Keywords = item.Keywords,
                            Hidden = item.Hidden,
                            DeveloperTool = item.DeveloperTool,
                            SearchOnly = item.SearchOnly,
                            ShortTitle = item.ShortTitle,
                            Glyph = item.Glyph,
                            NormalizedTitle = item.NormalizedTitle,
                            NormalizedKeywords = item.NormalizedKeywords,
                            NormalizedItemText = item.NormalizedItemText,
                        });
                    }
                }
                copy.Add(new NavGroup { Key = group.Key, Title = group.Title, Children = children });
            }
            return copy;
        }

        /// <summary>
        /// Raised by NotifyVisibilityChanged after the cache has been cleared, so handlers that
        /// read the catalog see a freshly built tree.
        /// </summary>
        public static event Action VisibilityChanged;

        /// <summary>
        /// Clears the cache before notifying, so a handler that immediately calls GetVisibleGroups
        /// triggers a rebuild rather than reading stale data.
        /// </summary>
        public static void NotifyVisibilityChanged()
        {
            InvalidateCache();
            // Copying the delegate to a local means a handler that unsubscribes during the loop
            // does not change the list being walked.
            Action handlers = VisibilityChanged;
            if (handlers == null) return;
            // Each handler runs separately inside its own try block, so one throwing subscriber
            // does not stop the ones after it.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Returns a private clone of the business- and workspace-filtered tree. Hidden,
        /// developer-only and unpermitted items are still present; GetVisibleGroups removes those.
        /// </summary>
        public static List<NavGroup> GetGroups()
        {
            return CloneGroups(GetScopedSnapshot());
        }

        /// <summary>
        /// Applies the filters in a fixed order, each in its own try block. A failure in one step
        /// keeps whatever earlier steps already changed, and the remaining steps still run. The
        /// keyword rewrites must happen here because PrepareSearchText runs on the result
        /// afterwards.
        /// </summary>
        private static List<NavGroup> BuildScopedGroups()
        {
            List<NavGroup> groups = BuildCatalog();
            try
            {
                // When the setting read with UiStrings.amX() is off (it defaults to on), the
                // UiStrings.aMR() group is archived outright. Otherwise, if its sector group is
                // hidden, the group is kept but retitled, and only items whose sector key is
                // visible stay in it.
                if (!MelroliaSettingsService.GetBool(UiStrings.amX(), true))
                    ArchiveGroup(groups, UiStrings.aMR());
                else if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.amx()))
                {
                    foreach (NavGroup group in groups.Where(g => g != null && g.Key == UiStrings.aMR()))
                    {
                        group.Title = UiStrings.aKf();
                        // The sector check uses the item's PermissionKey, or its Name when the key
                        // is null, so an item without a key is judged by name.
                        group.Children.RemoveAll(item => item != null
                            && !RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSectorKeyVisible(item.PermissionKey ?? item.Name));
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
            try
            {
                // Truth table of the two flags: legacy on keeps all three items. Legacy off with
                // warranty enabled removes only the UiStrings.apu() item. Both off also removes
                // the UiStrings.asU() and UiStrings.apw() items, from every group.
                bool legacyWarranty = MelroliaSettingsService.GetBool(UiStrings.amY(), false);
                bool warrantyEnabled = RalveDor.AppClasses.Warranty.WarrantyPolicyService.IsEnabled();
                if (!legacyWarranty)
                {
                    foreach (NavGroup group in groups)
                        group.Children.RemoveAll(item => item != null && item.Name == UiStrings.apu());
                }
                if (!legacyWarranty && !warrantyEnabled)
                {
                    foreach (NavGroup group in groups)
                        group.Children.RemoveAll(item => item != null && (item.Name == UiStrings.asU() || item.Name == UiStrings.apw()));
                }
            }
            catch (Exception)
            {
                // ignore
            }
            try
            {
                // When projects and contracts are hidden, the whole UiStrings.anx() group goes,
                // and so does the UiStrings.aNP() item, which BuildCatalog places in a different
                // group. When they are visible but the module is not enabled, three items leave
                // that group and it stays.
                if (!RalveDor.AppForms.Contracts.ContractsModuleGate.IsProjectsAndContractsVisible())
                {
                    groups.RemoveAll(g => g != null && g.Key == UiStrings.anx());
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        group.Children.RemoveAll(item => item != null && item.Name == UiStrings.aNP());
                    }
                }
                else if (!RalveDor.AppForms.Contracts.ContractsModuleGate.IsEnabled())
                {
                    foreach (NavGroup group in groups.Where(g => g != null && g.Key == UiStrings.anx()))
                    {
                        group.Children.RemoveAll(item => item != null && (item.Name == UiStrings.aOE()
                            || item.Name == UiStrings.aOG() || item.Name == UiStrings.aOI()));
                    }
                }
                // This check is independent of the one above and sweeps every group.
                // UiStrings.aOS() appears in both the UiStrings.anx() and UiStrings.aMR() groups,
                // and removing it by name drops both copies.
                if (!RalveDor.AppForms.Contracts.ContractsModuleGate.IsDriversAndWorkersVisible())
                {
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        group.Children.RemoveAll(item => item != null && item.Name == UiStrings.aOS());
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
            try
            {
                // Each feature check below removes items by name from every group rather than from
                // one known group, so an item placed in another group by BuildCatalog is still
                // caught.
                if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInstallmentsVisible())
                {
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        group.Children.RemoveAll(item => item != null
                            && (item.Name == UiStrings.aQB() || item.Name == UiStrings.aRQ() || item.Name == UiStrings.asq()));
                    }
                }
                if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsExpiryBatchesVisible())
                {
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        group.Children.RemoveAll(item => item != null && item.Name == UiStrings.aso());
                    }
                }
                if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsPosVisible())
                {
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        group.Children.RemoveAll(item => item != null
                            && (item.Name == UiStrings.aQn() || item.Name == UiStrings.aQp() || item.Name == UiStrings.aQr()));
                    }
                }
                if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsBarcodeScalesVisible())
                {
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        group.Children.RemoveAll(item => item != null && item.Name == UiStrings.amO());
                    }
                }
                if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsPriceCheckerVisible())
                {
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        group.Children.RemoveAll(item => item != null && item.Name == UiStrings.uz());
                    }
                }
                if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsBarcodeLabelsVisible())
                {
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        group.Children.RemoveAll(item => item != null && item.Name == UiStrings.apJ());
                    }
                }
                if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsPrepOrdersVisible())
                {
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        group.Children.RemoveAll(item => item != null && item.Name == UiStrings.aQt());
                    }
                }
                // Hiding inventory removes the UiStrings.aoS() group, renames the UiStrings.amy()
                // group, and sweeps the long name list from all groups. Several names, such as
                // UiStrings.apu() and UiStrings.asU(), are also removed by the warranty step
                // above; removing an absent item does nothing.
                if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible())
                {
                    groups.RemoveAll(g => g != null && g.Key == UiStrings.aoS());
                    foreach (NavGroup group in groups)
                    {
                        if (group == null || group.Children == null) continue;
                        if (group.Key == UiStrings.amy())
                            group.Title = UiStrings.aKi();
                        group.Children.RemoveAll(item => item != null
                            && (item.Name == UiStrings.apb() || item.Name == UiStrings.apf()
                                || item.Name == UiStrings.apN() || item.Name == UiStrings.apP()
                                || item.Name == UiStrings.apR() || item.Name == UiStrings.apT()
                                || item.Name == UiStrings.apu() || item.Name == UiStrings.apw()
                                || item.Name == UiStrings.anq() || item.Name == UiStrings.ans()
                                || item.Name == UiStrings.aQd() || item.Name == UiStrings.aQI()
                                || item.Name == UiStrings.aQw() || item.Name == UiStrings.aQV()
                                || item.Name == UiStrings.asJ() || item.Name == UiStrings.asK()
                                || item.Name == UiStrings.asL() || item.Name == UiStrings.asM()
                                || item.Name == UiStrings.asn() || item.Name == UiStrings.ass()
                                || item.Name == UiStrings.asU() || item.Name == UiStrings.asc()
                                || item.Name == UiStrings.ase()));
                    }
                }
                {
                    // The four flags are read again here rather than reused. If all four are true
                    // this block does nothing and the catalog keywords stay as BuildCatalog set
                    // them.
                    bool restaurantModes = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
                    bool posVisible = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsPosVisible();
                    bool prepOrdersVisible = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsPrepOrdersVisible();
                    bool inventoryVisible = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
                    if (!restaurantModes || !posVisible || !prepOrdersVisible || !inventoryVisible)
                    {
                        foreach (NavGroup group in groups)
                        {
                            if (group == null || group.Children == null) continue;
                            foreach (NavItem item in group.Children)
                            {
                                if (item == null) continue;
                                if (item.Name == UiStrings.amu())
                                {
                                    // The UiStrings.amu() keywords are rebuilt from a base plus
                                    // one part per visible feature. With POS on, restaurant modes
                                    // off and prep orders on, the result is UiStrings.amZ() +
                                    // UiStrings.amz() + UiStrings.aNa(), so searches for the
                                    // hidden feature no longer hit this item.
                                    string keywords = UiStrings.amZ();
                                    if (posVisible) keywords += UiStrings.amz();
                                    if (restaurantModes) keywords += UiStrings.aNA();
                                    if (prepOrdersVisible) keywords += UiStrings.aNa();
                                    item.Keywords = keywords;
                                }
                                else if (item.Name == UiStrings.amV() && !posVisible)
                                {
                                    // The UiStrings.amV() and UiStrings.aNb() items get a reduced
                                    // keyword set only when their own feature is hidden. When only
                                    // another flag is false, their catalog keywords stay.
                                    item.Keywords = UiStrings.aNB();
                                }
                                else if (item.Name == UiStrings.aNb() && !inventoryVisible)
                                {
                                    item.Keywords = UiStrings.aNC();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
            try
            {
                // Groups whose title already ends with the UiStrings.aNg() suffix were archived
                // earlier, for example by the first step, and are skipped so ArchiveGroup does not
                // run on them twice. The keys are collected with ToList first because ArchiveGroup
                // replaces or removes entries, and changing a List while it is being enumerated
                // throws.
                foreach (string groupKey in (from g in groups
                    where g != null
                        && !g.Title.EndsWith(UiStrings.aNg(), StringComparison.Ordinal)
                        && !RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSectorGroupVisible(g.Key)
                    select g.Key).ToList())
                    ArchiveGroup(groups, groupKey);
            }
            catch (Exception)
            {
                // ignore
            }
            // Runs last, so workspace rules see the tree after every business filter, and its
            // final pass removes the groups that earlier steps left empty.
            ApplyWorkspaceFilters(groups);
            return groups;
        }

        /// <summary>
        /// Two passes. The first removes both create-database tile items, which share a title and
        /// permission key, when the config disallows that tile. The second keeps only item names
        /// the workspace allows, then drops groups left null or empty.
        /// </summary>
        private static void ApplyWorkspaceFilters(List<NavGroup> groups)
        {
            try
            {
                if (!RalveDor.AppSettings.AppConfigService.CanShowCreateDatabaseTile())
                {
                    foreach (NavGroup group in groups)
                        group.Children.RemoveAll(item => item != null
                            && (item.Name == UiStrings.aTp() || item.Name == UiStrings.amW()));
                }
            }
            catch (Exception)
            {
                // ignore
            }
            try
            {
                foreach (NavGroup group in groups)
                {
                    if (group == null || group.Children == null) continue;
                    group.Children.RemoveAll(item => item != null
                        && !RalveDor.AppSettings.AppConfigService.IsWorkspaceNavItemAllowed(item.Name));
                }
                // Groups emptied by any earlier step are removed here. If the try block above
                // throws first, empty groups may remain, and GetVisibleGroups still removes those
                // at its end.
                groups.RemoveAll(g => g == null || g.Children == null || g.Children.Count == 0);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Works on a fresh clone, so the removals below never reach the cache. The
        /// developer-session flag is read once, so every item in this call is judged against the
        /// same state.
        /// </summary>
        public static List<NavGroup> GetVisibleGroups()
        {
            List<NavGroup> groups = GetGroups();
            bool devUnlocked = IsDeveloperSessionUnlocked();
            foreach (NavGroup group in groups)
            {
                if (group == null || group.Children == null) continue;
                group.Children.RemoveAll(item => !IsItemVisible(item, devUnlocked));
            }
            // The permission filter runs only if at least one remaining item passes
            // HasViewPermission. If none pass, the permission step is skipped and the
            // visibility-filtered items all remain. Any item with a blank permission key, such as
            // the UiStrings.aNb() item, passes, and its presence turns the filter on.
            if (groups.Any(g => g.Children != null && g.Children.Any(HasViewPermission)))
            {
                foreach (NavGroup group in groups)
                {
                    if (group == null || group.Children == null) continue;
                    group.Children.RemoveAll(item => !HasViewPermission(item));
                }
            }
            // Groups emptied by either filter are dropped, so callers never receive a group
            // heading with no items under it.
            groups.RemoveAll(g => g == null || g.Children == null || g.Children.Count == 0);
            return groups;
        }

        /// <summary>
        /// Flattened in group order. An item name present in two groups yields two entries.
        /// </summary>
        public static List<NavItem> GetVisibleItems()
        {
            return GetVisibleGroups()
                .SelectMany(g => g.Children)
                .Where(i => i != null)
                .ToList();
        }

        /// <summary>
        /// Searches the business-filtered tree without visibility or permission checks, ignoring
        /// case. The first match in group order wins, and the result is a clone, so changing it
        /// does not affect the cache.
        /// </summary>
        public static NavItem FindByName(string navName)
        {
            if (string.IsNullOrWhiteSpace(navName)) return null;
            return GetGroups().SelectMany(g => g.Children)
                .FirstOrDefault(i => i != null
                    && string.Equals(i.Name, navName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same lookup after hidden, developer and permission filtering, so a name that exists but
        /// is not visible to this user returns null.
        /// </summary>
        public static NavItem FindVisibleByName(string navName)
        {
            if (string.IsNullOrWhiteSpace(navName)) return null;
            return GetVisibleGroups().SelectMany(g => g.Children)
                .FirstOrDefault(i => i != null
                    && string.Equals(i.Name, navName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Uses a freshly built, unfiltered catalog that is not cached. Every feature-gated, hidden
        /// and developer item is included, with normalized search fields still null.
        /// </summary>
        public static List<NavItem> GetAllItems()
        {
            return BuildCatalog()
                .SelectMany(g => g.Children)
                .Where(i => i != null)
                .ToList();
        }

        /// <summary>
        /// Hidden is checked first, so an item that is both hidden and a developer tool stays
        /// hidden even in an unlocked session. The UiStrings.aNc() item is hidden only while
        /// initial setup is locked and the developer session is not unlocked.
        /// </summary>
        private static bool IsItemVisible(NavItem item, bool devUnlocked)
        {
            if (item == null) return false;
            if (item.Hidden) return false;
            if (item.Name == UiStrings.aNc()
                && !devUnlocked
                && RalveDor.AppClasses.SystemTools.MelroliaFirstRunService.IsInitialSetupLocked)
            {
                return false;
            }
            if (item.DeveloperTool) return devUnlocked;
            return true;
        }

        /// <summary>
        /// If reading the gate throws, the session is treated as locked, so developer tools and the
        /// locked setup item stay hidden.
        /// </summary>
        private static bool IsDeveloperSessionUnlocked()
        {
            try
            {
                return RalveDor.AppClasses.SystemTools.MelroliaDeveloperGate.IsSessionUnlocked;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Items without a permission key always pass. If PermissionService throws, the item is
        /// treated as permitted, so a failing permission lookup leaves items in the menu.
        /// </summary>
        public static bool HasViewPermission(NavItem item)
        {
            if (item == null) return false;
            if (string.IsNullOrWhiteSpace(item.PermissionKey)) return true;
            try
            {
                return PermissionService.Has(item.PermissionKey, PermAction.View);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Search and PrepareSearchText both go through here, so stored text and queries are
        /// normalized the same way. If the knowledge base throws, the fallback trims and lowercases
        /// invariantly, turning null into an empty string: "  Sales " becomes "sales".
        /// </summary>
        public static string NormalizeForSearch(string text)
        {
            try
            {
                return RalveDor.AppClasses.AI.DaqiqKnowledgeBase.Normalize(text);
            }
            catch (Exception)
            {
                return (text ?? string.Empty).Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Each item gets the first matching tier: exact title 100, title prefix 80, title
        /// substring 60, keywords 45, then group title 25 when the query is at least three
        /// characters. Only when none match are the term rules tried: all of several terms
        /// somewhere in the haystack 40, or one term of three or more characters in the haystack
        /// 30. Items scoring zero are dropped.
        /// </summary>
        public static List<NavSearchHit> Search(string query, int max = 12, List<NavGroup> source = null)
        {
            List<NavSearchHit> hits = new List<NavSearchHit>();
            string normalizedQuery = NormalizeForSearch(query);
            // A query that normalizes to an empty string returns no hits, and the tree is never
            // built or read in that case.
            if (normalizedQuery.Length == 0) return hits;
            // A caller-supplied source is searched as given, with no visibility or permission
            // filtering. Without one, the visible groups for the current user are used.
            List<NavGroup> groups = source ?? GetVisibleGroups();
            // Splitting happens after normalization and only on single spaces. Other whitespace
            // the normalizer keeps stays inside a term.
            string[] terms = normalizedQuery.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (NavGroup group in groups)
            {
                if (group == null || group.Children == null) continue;
                string groupText = NormalizeForSearch(group.Title);
                foreach (NavItem item in group.Children)
                {
                    if (item == null) continue;
                    string title = item.NormalizedTitle ?? NormalizeForSearch(item.Title);
                    string keywords = item.NormalizedKeywords ?? NormalizeForSearch(item.Keywords);
                    // The ?? binds more loosely than +, so the whole concatenation is the
                    // fallback, used only when NormalizedItemText is null, as for items that never
                    // went through PrepareSearchText.
                    string itemText = item.NormalizedItemText ?? title + UiStrings.FieldSeparator() + NormalizeForSearch(item.ShortTitle)
                        + UiStrings.FieldSeparator() + keywords;
                    // Unlike the title and keyword tiers, the haystack also holds the short title
                    // and the group title, so the term rules can match text that no earlier tier
                    // looks at.
                    string haystack = itemText + UiStrings.FieldSeparator() + groupText;
                    int score = 0;
                    if (title == normalizedQuery) score = 100;
                    else if (title.StartsWith(normalizedQuery, StringComparison.Ordinal)) score = 80;
                    else if (title.Contains(normalizedQuery)) score = 60;
                    else if (keywords.Contains(normalizedQuery)) score = 45;
                    else if (groupText.Contains(normalizedQuery) && normalizedQuery.Length >= 3) score = 25;
                    if (score == 0 && terms.Length > 1 && terms.All(haystack.Contains)) score = 40;
                    if (score == 0 && terms.Length == 1 && terms[0].Length >= 3 && haystack.Contains(terms[0])) score = 30;
                    if (score == 0) continue;
                    hits.Add(new NavSearchHit { Item = item, Group = group, Score = score });
                }
            }
            // Equal scores are ordered by the raw, not normalized, title using ordinal comparison.
            // A max of zero or less falls back to 12 results.
            return hits
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Item.Title, StringComparer.Ordinal)
                .Take(max <= 0 ? 12 : max)
                .ToList();
        }

        /// <summary>
        /// Fallback search through the knowledge base's screen index. Each returned screen's
        /// InternalKey is matched against item PermissionKey, ignoring case, and each match scores
        /// 20. Hits stay in the knowledge base's order and are not sorted, so callers merge or rank
        /// them against Search results themselves.
        /// </summary>
        public static List<NavSearchHit> SearchFuzzy(string query, int max, List<NavGroup> source)
        {
            List<NavSearchHit> hits = new List<NavSearchHit>();
            // The three-character minimum is checked on the trimmed raw query, not on its
            // normalized form.
            if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 3) return hits;
            List<NavGroup> groups = source ?? GetVisibleGroups();
            List<RalveDor.AppClasses.AI.DaqiqScreenKnowledge> screens;
            try
            {
                // A max of zero or less asks the knowledge base for 6 screens. A throwing
                // knowledge base yields an empty list instead of an exception.
                screens = RalveDor.AppClasses.AI.DaqiqKnowledgeBase.SearchScreens(query, max <= 0 ? 6 : max);
            }
            catch (Exception)
            {
                return hits;
            }
            if (screens == null || screens.Count == 0) return hits;
            foreach (RalveDor.AppClasses.AI.DaqiqScreenKnowledge screen in screens)
            {
                string formKey = screen == null ? null : screen.InternalKey;
                if (string.IsNullOrWhiteSpace(formKey)) continue;
                foreach (NavGroup group in groups)
                {
                    if (group == null || group.Children == null) continue;
                    // Only the first item with the matching key in the first group that has one is
                    // taken. Several items share a permission key (the UiStrings.aDr() items, for
                    // instance), so a screen maps to whichever comes first in catalog order.
                    NavItem match = group.Children.FirstOrDefault(item =>
                        item != null && string.Equals(item.PermissionKey, formKey, StringComparison.OrdinalIgnoreCase));
                    if (match == null) continue;
                    // Two screens with the same InternalKey each add a hit for the same item.
                    hits.Add(new NavSearchHit { Item = match, Group = group, Score = 20 });
                    break;
                }
            }
            return hits;
        }

        /// <summary>
        /// Compares a classic menu, given as name/title pairs, with this catalog and returns one
        /// text line per difference, followed by the router's own drift lines. Missing-from-catalog
        /// and title checks use the unfiltered catalog, but the missing-from-classic check uses
        /// only items that survive the business and workspace filters.
        /// </summary>
        public static List<string> DescribeClassicMenuDrift(IEnumerable<KeyValuePair<string, string>> classicItems)
        {
            List<string> lines = new List<string>();
            if (classicItems == null) return lines;
            Dictionary<string, string> classic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in classicItems)
            {
                // Blank keys are ignored, and for a key repeated with different case only its
                // first pair counts. A null title becomes empty, which later turns off the title
                // comparison for that key.
                if (string.IsNullOrWhiteSpace(pair.Key) || classic.ContainsKey(pair.Key)) continue;
                classic[pair.Key] = pair.Value ?? string.Empty;
            }
            Dictionary<string, NavItem> catalog = new Dictionary<string, NavItem>(StringComparer.OrdinalIgnoreCase);
            foreach (NavItem item in GetAllItems().Where(i => i != null))
            {
                // When a name appears in more than one group, the first occurrence in BuildCatalog
                // order is the one compared.
                if (!catalog.ContainsKey(item.Name)) catalog[item.Name] = item;
            }
            foreach (KeyValuePair<string, string> entry in classic)
            {
                NavItem match;
                // A classic key absent from the full catalog produces a missing line. A present
                // key with a non-blank classic title produces a mismatch line only when the
                // trimmed titles differ ordinally, so case differences count.
                if (!catalog.TryGetValue(entry.Key, out match))
                {
                    lines.Add(UiStrings.aND() + entry.Key + UiStrings.aNd() + entry.Value
                        + UiStrings.aNE());
                }
                else if (!string.IsNullOrWhiteSpace(entry.Value))
                {
                    if (!string.Equals(entry.Value.Trim(), (match.Title ?? string.Empty).Trim(), StringComparison.Ordinal))
                    {
                        lines.Add(UiStrings.aNe() + entry.Key + UiStrings.aNF() + entry.Value.Trim()
                            + UiStrings.aNf() + match.Title + UiStrings.Mr());
                    }
                }
            }
            // Names are grouped case-insensitively, and the first item of each group decides
            // whether it is skipped as hidden, developer-only or listed in ModernOnlyItems.
            foreach (IGrouping<string, NavItem> grouping in GetGroups()
                .SelectMany(grp => grp.Children)
                .Where(i => i != null)
                .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
            {
                NavItem first = grouping.First();
                if (first.Hidden || first.DeveloperTool || ModernOnlyItems.Contains(grouping.Key)) continue;
                if (classic.ContainsKey(grouping.Key)) continue;
                lines.Add(UiStrings.aNG() + grouping.Key + UiStrings.aNd() + first.Title
                    + UiStrings.aNE());
            }
            // The router's drift lines always come after the catalog's own lines.
            lines.AddRange(RalveDor.AppForms.Home.NavigationRouter.DescribeRouteDrift());
            return lines;
        }

        /// <summary>
        /// Replaces the group at the same position with a copy whose title gains the
        /// UiStrings.aNg() suffix and which keeps only archive-candidate items. A missing key does
        /// nothing. If no item qualifies, or the candidate check throws, the group is removed
        /// outright.
        /// </summary>
        private static void ArchiveGroup(List<NavGroup> groups, string groupKey)
        {
            int index = groups.FindIndex(g => g != null && g.Key == groupKey);
            if (index < 0) return;
            NavGroup group = groups[index];
            List<NavItem> kept;
            try
            {
                kept = group.Children.Where(item => item != null
                    && RalveDor.AppClasses.SystemTools.DaqiqSectorArchive.IsArchiveCandidate(groupKey, item.Name)).ToList();
            }
            catch (Exception)
            {
                kept = new List<NavItem>();
            }
            if (kept.Count == 0)
            {
                groups.RemoveAt(index);
                return;
            }
            // A new group object is created rather than the title being edited, and the suffix it
            // adds is what the archiving pass in BuildScopedGroups checks to avoid archiving a
            // group twice.
            groups[index] = new NavGroup
            {
                Key = group.Key,
                Title = group.Title + UiStrings.aNg(),
                Children = kept,
            };
        }

        /// <summary>
        /// Builds a brand-new tree on every call, so each caller may change it freely. Group order
        /// here is the order shown in navigation. It also decides which copy FindByName and
        /// DescribeClassicMenuDrift use when a name repeats, and which item SearchFuzzy picks among
        /// items sharing a permission key.
        /// </summary>
        private static List<NavGroup> BuildCatalog()
        {
            List<NavGroup> groups = new List<NavGroup>();
            // The single item shares its name, title and short title with its group's key and
            // title.
            groups.Add(CreateGroup(UiStrings.aNH(), UiStrings.aHi(), new NavItem[]
            {
                CreateItem(UiStrings.aNH(), UiStrings.aHi(), UiStrings.aHh(), NavItemKind.Screen, UiStrings.aNh(), false, false, UiStrings.aHi(), UiStrings.aNI()),
            }));
            // UiStrings.amW() is one of the two create-database items that ApplyWorkspaceFilters
            // can remove. UiStrings.aNP() is removed when projects and contracts are hidden.
            groups.Add(CreateGroup(UiStrings.aNi(), UiStrings.aeC(), new NavItem[]
            {
                CreateItem(UiStrings.aNJ(), UiStrings.Iw(), UiStrings.It(), NavItemKind.Screen, UiStrings.aNj(), false, false, UiStrings.Iw(), UiStrings.aNK()),
                CreateItem(UiStrings.amv(), UiStrings.aeD(), UiStrings.aec(), NavItemKind.Screen, UiStrings.aNk(), false, false, UiStrings.aNL(), UiStrings.aNl()),
                CreateItem(UiStrings.amW(), UiStrings.akq(), UiStrings.aiB(), NavItemKind.Dialog, UiStrings.aNM(), false, false, UiStrings.aNm(), UiStrings.aNN()),
                CreateItem(UiStrings.aNn(), UiStrings.aeG(), UiStrings.aef(), NavItemKind.Screen, UiStrings.aNO(), false, false, UiStrings.aeG(), UiStrings.aNo()),
                CreateItem(UiStrings.aNP(), UiStrings.aNp(), UiStrings.aFV(), NavItemKind.Dialog, UiStrings.aNQ(), false, false, UiStrings.aNp(), UiStrings.aNq()),
                CreateItem(UiStrings.aNR(), UiStrings.gV(), UiStrings.GV(), NavItemKind.Screen, UiStrings.aNr(), false, false, UiStrings.gV(), UiStrings.aNS()),
                CreateItem(UiStrings.aNs(), UiStrings.aeE(), UiStrings.aed(), NavItemKind.Screen, UiStrings.aNT(), false, false, UiStrings.aeE(), UiStrings.aNt()),
                CreateItem(UiStrings.aNU(), UiStrings.aeF(), UiStrings.aee(), NavItemKind.Screen, UiStrings.aNu(), false, false, UiStrings.aeF(), UiStrings.aNV()),
                CreateItem(UiStrings.aNv(), UiStrings.aNW(), UiStrings.aeJ(), NavItemKind.Screen, UiStrings.aNw(), false, false, UiStrings.aNX(), UiStrings.aNx()),
            }));
            // UiStrings.anq() and UiStrings.ans() are in the inventory removal list.
            groups.Add(CreateGroup(UiStrings.aNY(), UiStrings.aek(), new NavItem[]
            {
                CreateItem(UiStrings.aNy(), UiStrings.aNZ(), UiStrings.ael(), NavItemKind.Screen, UiStrings.aNz(), false, false, UiStrings.aNZ(), UiStrings.anA()),
                CreateItem(UiStrings.ana(), UiStrings.aeV(), UiStrings.aeu(), NavItemKind.Screen, UiStrings.anB(), false, false, UiStrings.anb(), UiStrings.anC()),
                CreateItem(UiStrings.anc(), UiStrings.aeW(), UiStrings.aev(), NavItemKind.Screen, UiStrings.anD(), false, false, UiStrings.@and(), UiStrings.anE()),
                CreateItem(UiStrings.ane(), UiStrings.anF(), UiStrings.ael(), NavItemKind.Screen, UiStrings.anf(), false, false, UiStrings.anF(), UiStrings.aNN()),
                CreateItem(UiStrings.anG(), UiStrings.ang(), UiStrings.aeo(), NavItemKind.Dialog, UiStrings.anH(), false, false, UiStrings.ang(), UiStrings.anh()),
                CreateItem(UiStrings.anI(), UiStrings.ani(), UiStrings.aen(), NavItemKind.Dialog, UiStrings.anJ(), false, false, UiStrings.ani(), UiStrings.anj()),
                CreateItem(UiStrings.anK(), UiStrings.ank(), UiStrings.aep(), NavItemKind.Dialog, UiStrings.anL(), false, false, UiStrings.ank(), UiStrings.anl()),
                CreateItem(UiStrings.anM(), UiStrings.anm(), UiStrings.aeq(), NavItemKind.Dialog, UiStrings.anN(), false, false, UiStrings.ann(), UiStrings.anO()),
                CreateItem(UiStrings.ano(), UiStrings.aeU(), UiStrings.aet(), NavItemKind.Screen, UiStrings.anP(), false, false, UiStrings.anp(), UiStrings.anQ()),
                CreateItem(UiStrings.anq(), UiStrings.agR(), UiStrings.agq(), NavItemKind.Screen, UiStrings.anR(), false, false, UiStrings.anr(), UiStrings.anS()),
                CreateItem(UiStrings.ans(), UiStrings.agS(), UiStrings.agr(), NavItemKind.Screen, UiStrings.anT(), false, false, UiStrings.ant(), UiStrings.anS()),
                CreateItem(UiStrings.anU(), UiStrings.aeX(), UiStrings.aew(), NavItemKind.Screen, UiStrings.anu(), false, false, UiStrings.anV(), UiStrings.anv()),
                CreateItem(UiStrings.anW(), UiStrings.aeY(), UiStrings.aex(), NavItemKind.Screen, UiStrings.anw(), false, false, UiStrings.eD(), UiStrings.anX()),
            }));
            // The group that the contracts gate removes or trims. Items passing a trailing true
            // are searchOnly. UiStrings.aOS() here has the same name, title and permission key as
            // the entry in the UiStrings.aMR() group, but different keywords.
            groups.Add(CreateGroup(UiStrings.anx(), UiStrings.anY(), new NavItem[]
            {
                CreateItem(UiStrings.amo(), UiStrings.afj(), UiStrings.afJ(), NavItemKind.Screen, UiStrings.any(), false, false, UiStrings.afj(), UiStrings.aNq()),
                CreateItem(UiStrings.anZ(), UiStrings.aFv(), UiStrings.aFV(), NavItemKind.Screen, UiStrings.anz(), false, false, UiStrings.aFv(), UiStrings.aNq()),
                CreateItem(UiStrings.aOA(), UiStrings.aOa(), UiStrings.aFZ(), NavItemKind.Dialog, UiStrings.aOB(), false, false, UiStrings.aOb(), UiStrings.aOC()),
                CreateItem(UiStrings.amr(), UiStrings.aOc(), UiStrings.afJ(), NavItemKind.Screen, UiStrings.aOD(), false, false, UiStrings.aOc(), UiStrings.aOd()),
                CreateItem(UiStrings.aOE(), UiStrings.aOe(), UiStrings.aFW(), NavItemKind.Screen, UiStrings.aOF(), false, false, UiStrings.aFw(), UiStrings.aOf()),
                CreateItem(UiStrings.aOG(), UiStrings.aOg(), UiStrings.aFW(), NavItemKind.Dialog, UiStrings.aOH(), false, false, UiStrings.aOg(), UiStrings.aOh()),
                CreateItem(UiStrings.aOI(), UiStrings.aFy(), UiStrings.aFY(), NavItemKind.Screen, UiStrings.aOi(), false, false, UiStrings.aOJ(), UiStrings.aOj()),
                CreateItem(UiStrings.aOK(), UiStrings.aOk(), UiStrings.aFm(), NavItemKind.Screen, UiStrings.aOL(), false, false, UiStrings.aOl(), UiStrings.aOd()),
                CreateItem(UiStrings.amq(), UiStrings.aOM(), UiStrings.afI(), NavItemKind.Screen, UiStrings.aOm(), false, false, UiStrings.aOM(), UiStrings.aON()),
                CreateItem(UiStrings.amP(), UiStrings.afk(), UiStrings.afK(), NavItemKind.Screen, UiStrings.aOn(), false, false, UiStrings.afk(), UiStrings.aNI(), true),
                CreateItem(UiStrings.aOO(), UiStrings.aOo(), UiStrings.afC(), NavItemKind.Dialog, UiStrings.aOP(), false, false, UiStrings.aOp(), UiStrings.aOQ(), true),
                CreateItem(UiStrings.aOq(), UiStrings.afd(), UiStrings.afD(), NavItemKind.Dialog, UiStrings.aOR(), false, false, UiStrings.aOr(), UiStrings.anl(), true),
                CreateItem(UiStrings.aOS(), UiStrings.aOs(), UiStrings.aGb(), NavItemKind.Screen, UiStrings.aOT(), false, false, UiStrings.aOs(), UiStrings.anl(), true),
                CreateItem(UiStrings.aOt(), UiStrings.afe(), UiStrings.afE(), NavItemKind.Dialog, UiStrings.aOU(), false, false, UiStrings.aOu(), UiStrings.aOV(), true),
                CreateItem(UiStrings.aOv(), UiStrings.aff(), UiStrings.afF(), NavItemKind.Dialog, UiStrings.aOW(), false, false, UiStrings.aOw(), UiStrings.aNq(), true),
                CreateItem(UiStrings.aOX(), UiStrings.afg(), UiStrings.afG(), NavItemKind.Dialog, UiStrings.aOx(), false, false, UiStrings.aOY(), UiStrings.aOy(), true),
                CreateItem(UiStrings.aOZ(), UiStrings.afh(), UiStrings.afH(), NavItemKind.Dialog, UiStrings.aOz(), false, false, UiStrings.aoA(), UiStrings.aoa(), true),
                CreateItem(UiStrings.aoB(), UiStrings.afa(), UiStrings.afA(), NavItemKind.Dialog, UiStrings.aob(), false, false, UiStrings.aoC(), UiStrings.aoc(), true),
                CreateItem(UiStrings.aoD(), UiStrings.aFI(), UiStrings.aFh(), NavItemKind.Screen, UiStrings.aod(), false, false, UiStrings.aoE(), UiStrings.aNq(), true),
                CreateItem(UiStrings.aoe(), UiStrings.aHo(), UiStrings.aHO(), NavItemKind.Screen, UiStrings.aoF(), false, false, UiStrings.aof(), UiStrings.aNq(), true),
                CreateItem(UiStrings.aoG(), UiStrings.aHp(), UiStrings.aHP(), NavItemKind.Screen, UiStrings.aog(), false, false, UiStrings.aHp(), UiStrings.aoH(), true),
                CreateItem(UiStrings.amp(), UiStrings.aoh(), UiStrings.afL(), NavItemKind.Screen, UiStrings.aoI(), false, false, UiStrings.aoh(), UiStrings.anv(), true),
                CreateItem(UiStrings.amQ(), UiStrings.aoi(), UiStrings.afM(), NavItemKind.Screen, UiStrings.aoJ(), false, false, UiStrings.aoj(), UiStrings.aNx(), true),
                CreateItem(UiStrings.aoK(), UiStrings.aok(), UiStrings.aHQ(), NavItemKind.Screen, UiStrings.aoL(), false, false, UiStrings.aol(), UiStrings.aoM(), true),
                CreateItem(UiStrings.amS(), UiStrings.afo(), UiStrings.afO(), NavItemKind.Screen, UiStrings.aom(), false, false, UiStrings.aoN(), UiStrings.aOQ(), true),
                CreateItem(UiStrings.ams(), UiStrings.afp(), UiStrings.afP(), NavItemKind.Screen, UiStrings.aon(), false, false, UiStrings.aoO(), UiStrings.aoo(), true),
                CreateItem(UiStrings.amT(), UiStrings.afq(), UiStrings.afQ(), NavItemKind.Screen, UiStrings.aoP(), false, false, UiStrings.aop(), UiStrings.aoQ(), true),
                CreateItem(UiStrings.amR(), UiStrings.afn(), UiStrings.afN(), NavItemKind.Screen, UiStrings.aoq(), false, false, UiStrings.aoR(), UiStrings.aor(), true),
            }));
            // The whole group is removed when inventory and warehouses are hidden.
            groups.Add(CreateGroup(UiStrings.aoS(), UiStrings.kA(), new NavItem[]
            {
                CreateItem(UiStrings.aos(), UiStrings.kA(), UiStrings.aft(), NavItemKind.Screen, UiStrings.aoT(), false, false, UiStrings.kA(), UiStrings.aot()),
                CreateItem(UiStrings.aoU(), UiStrings.afv(), UiStrings.afV(), NavItemKind.Screen, UiStrings.aou(), false, false, UiStrings.aoV(), UiStrings.aov()),
                CreateItem(UiStrings.aoW(), UiStrings.afu(), UiStrings.afU(), NavItemKind.Screen, UiStrings.aow(), false, false, UiStrings.aoX(), UiStrings.aox()),
                CreateItem(UiStrings.aoY(), UiStrings.afw(), UiStrings.afW(), NavItemKind.Screen, UiStrings.aoy(), false, false, UiStrings.aoZ(), UiStrings.aoz()),
                CreateItem(UiStrings.aPA(), UiStrings.aPa(), UiStrings.aFO(), NavItemKind.Screen, UiStrings.aPB(), false, false, UiStrings.aPb(), UiStrings.aPC()),
                CreateItem(UiStrings.aPc(), UiStrings.aGJ(), UiStrings.aGi(), NavItemKind.Screen, UiStrings.aPD(), false, false, UiStrings.aPd(), UiStrings.aoo()),
                CreateItem(UiStrings.aPE(), UiStrings.aGK(), UiStrings.aGj(), NavItemKind.Screen, UiStrings.aPe(), false, false, UiStrings.aPF(), UiStrings.aPC()),
            }));
            // The group the first step of BuildScopedGroups archives or retitles, and the one
            // whose items are filtered by sector key when its sector group is hidden.
            groups.Add(CreateGroup(UiStrings.aMR(), UiStrings.afx(), new NavItem[]
            {
                CreateItem(UiStrings.aPf(), UiStrings.aPG(), UiStrings.afX(), NavItemKind.Screen, UiStrings.aPg(), false, false, UiStrings.afY(), UiStrings.aPH()),
                CreateItem(UiStrings.VA(), UiStrings.afZ(), UiStrings.afy(), NavItemKind.Screen, UiStrings.aPh(), false, false, UiStrings.aPI(), UiStrings.aPi()),
                CreateItem(UiStrings.aPJ(), UiStrings.aGB(), UiStrings.aGa(), NavItemKind.Screen, UiStrings.aPj(), false, false, UiStrings.aPK(), UiStrings.aPk()),
                CreateItem(UiStrings.aPL(), UiStrings.aGD(), UiStrings.aGc(), NavItemKind.Screen, UiStrings.aPl(), false, false, UiStrings.aPM(), UiStrings.aPm()),
                CreateItem(UiStrings.aPN(), UiStrings.aGE(), UiStrings.aGd(), NavItemKind.Screen, UiStrings.aPn(), false, false, UiStrings.aPO(), UiStrings.aNq()),
                CreateItem(UiStrings.aPo(), UiStrings.aGF(), UiStrings.aGe(), NavItemKind.Screen, UiStrings.aPP(), false, false, UiStrings.aPp(), UiStrings.anh()),
                CreateItem(UiStrings.aPQ(), UiStrings.aGG(), UiStrings.aGf(), NavItemKind.Screen, UiStrings.aPq(), false, false, UiStrings.aPR(), UiStrings.aPr()),
                CreateItem(UiStrings.aPS(), UiStrings.aGH(), UiStrings.aGg(), NavItemKind.Screen, UiStrings.aPs(), false, false, UiStrings.aPT(), UiStrings.aPt()),
                CreateItem(UiStrings.aPU(), UiStrings.aGI(), UiStrings.aGh(), NavItemKind.Screen, UiStrings.aPu(), false, false, UiStrings.aPV(), UiStrings.aNK()),
                CreateItem(UiStrings.aOS(), UiStrings.aOs(), UiStrings.aGb(), NavItemKind.Screen, UiStrings.aPv(), false, false, UiStrings.aOs(), UiStrings.anl()),
                CreateItem(UiStrings.aPW(), UiStrings.aGA(), UiStrings.afz(), NavItemKind.Screen, UiStrings.aPw(), false, false, UiStrings.aPX(), UiStrings.aOd()),
                CreateItem(UiStrings.aPx(), UiStrings.agT(), UiStrings.ags(), NavItemKind.Screen, UiStrings.aPY(), false, false, UiStrings.aPy(), UiStrings.aPZ()),
                CreateItem(UiStrings.aPz(), UiStrings.agU(), UiStrings.agt(), NavItemKind.Screen, UiStrings.apA(), false, false, UiStrings.apa(), UiStrings.aNI()),
            }));
            // Several items here are feature-gated by name: price checker UiStrings.uz(), labels
            // UiStrings.apJ(), scales UiStrings.amO(), warranty UiStrings.apu() and
            // UiStrings.apw(), plus many names in the inventory list.
            groups.Add(CreateGroup(UiStrings.apB(), UiStrings.aKg(), new NavItem[]
            {
                CreateItem(UiStrings.apb(), UiStrings.aGl(), UiStrings.aGk(), NavItemKind.Screen, UiStrings.apC(), false, false, UiStrings.aGl(), UiStrings.apc()),
                CreateItem(UiStrings.apD(), UiStrings.aGm(), UiStrings.aGM(), NavItemKind.Screen, UiStrings.apd(), false, false, UiStrings.aKG(), UiStrings.apE()),
                CreateItem(UiStrings.ape(), UiStrings.aGn(), UiStrings.aGN(), NavItemKind.Screen, UiStrings.apF(), false, false, UiStrings.aGn(), UiStrings.aNN()),
                CreateItem(UiStrings.apf(), UiStrings.apG(), UiStrings.aGO(), NavItemKind.Screen, UiStrings.apg(), false, false, UiStrings.apG(), UiStrings.apH()),
                CreateItem(UiStrings.uz(), UiStrings.aGp(), UiStrings.aGP(), NavItemKind.Dialog, UiStrings.aph(), false, false, UiStrings.apI(), UiStrings.api()),
                CreateItem(UiStrings.apJ(), UiStrings.akj(), UiStrings.aGQ(), NavItemKind.Screen, UiStrings.apj(), false, false, UiStrings.apK(), UiStrings.apk()),
                CreateItem(UiStrings.amO(), UiStrings.aGr(), UiStrings.aGR(), NavItemKind.Screen, UiStrings.apL(), false, false, UiStrings.apl(), UiStrings.aNx()),
                CreateItem(UiStrings.apM(), UiStrings.aGt(), UiStrings.aGT(), NavItemKind.Screen, UiStrings.apm(), false, false, UiStrings.aGt(), UiStrings.anQ()),
                CreateItem(UiStrings.apN(), UiStrings.aGu(), UiStrings.aGU(), NavItemKind.Screen, UiStrings.apn(), false, false, UiStrings.apO(), UiStrings.apo()),
                CreateItem(UiStrings.apP(), UiStrings.app(), UiStrings.aGV(), NavItemKind.Screen, UiStrings.apQ(), false, false, UiStrings.app(), UiStrings.apq()),
                CreateItem(UiStrings.apR(), UiStrings.aGy(), UiStrings.aGY(), NavItemKind.Screen, UiStrings.apr(), false, false, UiStrings.apS(), UiStrings.aps()),
                CreateItem(UiStrings.apT(), UiStrings.aGz(), UiStrings.aGZ(), NavItemKind.Screen, UiStrings.apt(), false, false, UiStrings.apU(), UiStrings.aoH()),
                CreateItem(UiStrings.apu(), UiStrings.aga(), UiStrings.agA(), NavItemKind.Screen, UiStrings.apV(), false, false, UiStrings.apv(), UiStrings.apW()),
                CreateItem(UiStrings.apw(), UiStrings.afS(), UiStrings.afR(), NavItemKind.Screen, UiStrings.apX(), false, false, UiStrings.afS(), UiStrings.apx()),
            }));
            // UiStrings.apz() is created hidden, and UiStrings.aQB() is removed when installments
            // are hidden. All three items share one permission key.
            groups.Add(CreateGroup(UiStrings.apY(), UiStrings.fh(), new NavItem[]
            {
                CreateItem(UiStrings.apy(), UiStrings.NG(), UiStrings.age(), NavItemKind.Screen, UiStrings.apZ(), false, false, UiStrings.NG(), UiStrings.aOQ()),
                CreateItem(UiStrings.apz(), UiStrings.aQA(), UiStrings.age(), NavItemKind.Screen, UiStrings.aQa(), true, false, UiStrings.aQA(), UiStrings.aoa()),
                CreateItem(UiStrings.aQB(), UiStrings.aQb(), UiStrings.age(), NavItemKind.Screen, UiStrings.aQC(), false, false, UiStrings.aQb(), UiStrings.aQc()),
            }));
            // Every item uses the UiStrings.aDr() permission key, so SearchFuzzy resolves that key
            // to the first such item in group order.
            groups.Add(CreateGroup(UiStrings.aQD(), UiStrings.aJP(), new NavItem[]
            {
                CreateItem(UiStrings.aQd(), UiStrings.aQE(), UiStrings.aDr(), NavItemKind.Screen, UiStrings.aQe(), false, false, UiStrings.aQE(), UiStrings.aQF()),
                CreateItem(UiStrings.aQf(), UiStrings.TaxInvoiceTitle(), UiStrings.aDr(), NavItemKind.Screen, UiStrings.aQG(), false, false, UiStrings.TaxInvoiceTitle(), UiStrings.aOQ()),
                CreateItem(UiStrings.aQg(), UiStrings.fq(), UiStrings.aDr(), NavItemKind.Screen, UiStrings.aQH(), false, false, UiStrings.fq(), UiStrings.aQh()),
                CreateItem(UiStrings.aQI(), UiStrings.lu(), UiStrings.aDr(), NavItemKind.Screen, UiStrings.aQi(), false, false, UiStrings.lu(), UiStrings.aQJ()),
            }));
            // The three POS items, UiStrings.aQn(), UiStrings.aQp() and UiStrings.aQr(), are
            // removed together when POS is hidden, and UiStrings.aQt() is removed when prep orders
            // are hidden.
            groups.Add(CreateGroup(UiStrings.aQj(), UiStrings.agg(), new NavItem[]
            {
                CreateItem(UiStrings.aQK(), UiStrings.lU(), UiStrings.aDr(), NavItemKind.Screen, UiStrings.aQk(), false, false, UiStrings.lU(), UiStrings.aQJ()),
                CreateItem(UiStrings.aQL(), UiStrings.SimplifiedInvoiceTitle(), UiStrings.aDr(), NavItemKind.Screen, UiStrings.aQl(), false, false, UiStrings.SimplifiedInvoiceTitle(), UiStrings.aOQ()),
                CreateItem(UiStrings.aQM(), UiStrings.fQ(), UiStrings.aDr(), NavItemKind.Screen, UiStrings.aQm(), false, false, UiStrings.fQ(), UiStrings.aQN()),
                CreateItem(UiStrings.aQn(), UiStrings.agH(), UiStrings.lY(), NavItemKind.Screen, UiStrings.aQO(), false, false, UiStrings.aQo(), UiStrings.aQP()),
                CreateItem(UiStrings.aQp(), UiStrings.agI(), UiStrings.agh(), NavItemKind.Screen, UiStrings.aQQ(), false, false, UiStrings.aQq(), UiStrings.aQR()),
                CreateItem(UiStrings.aQr(), UiStrings.agJ(), UiStrings.agi(), NavItemKind.Screen, UiStrings.aQS(), false, false, UiStrings.aQs(), UiStrings.aQT()),
                CreateItem(UiStrings.aQt(), UiStrings.agK(), UiStrings.agj(), NavItemKind.Screen, UiStrings.aQU(), false, false, UiStrings.aQu(), UiStrings.aoo()),
                CreateItem(UiStrings.aQV(), UiStrings.aQv(), UiStrings.aiI(), NavItemKind.Screen, UiStrings.aQW(), false, false, UiStrings.aQv(), UiStrings.api()),
                CreateItem(UiStrings.aQw(), UiStrings.eB(), UiStrings.aDr(), NavItemKind.Screen, UiStrings.aQX(), false, false, UiStrings.eB(), UiStrings.aQx()),
            }));
            groups.Add(CreateGroup(UiStrings.aQY(), UiStrings.agb(), new NavItem[]
            {
                CreateItem(UiStrings.aQy(), UiStrings.agC(), UiStrings.agB(), NavItemKind.Screen, UiStrings.aQZ(), false, false, UiStrings.aQz(), UiStrings.aqA()),
                CreateItem(UiStrings.aqa(), UiStrings.aqB(), UiStrings.agc(), NavItemKind.Screen, UiStrings.aqb(), false, false, UiStrings.aqC(), UiStrings.aqc()),
                CreateItem(UiStrings.aqD(), UiStrings.agE(), UiStrings.agd(), NavItemKind.Screen, UiStrings.aqd(), false, false, UiStrings.agE(), UiStrings.aNI()),
            }));
            groups.Add(CreateGroup(UiStrings.aqE(), UiStrings.agV(), new NavItem[]
            {
                CreateItem(UiStrings.aqe(), UiStrings.agv(), UiStrings.agu(), NavItemKind.Screen, UiStrings.aqF(), false, false, UiStrings.aqf(), UiStrings.aqG()),
                CreateItem(UiStrings.aqg(), UiStrings.agw(), UiStrings.agW(), NavItemKind.Screen, UiStrings.aqH(), false, false, UiStrings.agw(), UiStrings.aqh()),
                CreateItem(UiStrings.aqI(), UiStrings.agx(), UiStrings.agX(), NavItemKind.Screen, UiStrings.aqi(), false, false, UiStrings.aqJ(), UiStrings.aOd()),
            }));
            // Two items share the UiStrings.agz() permission key, so permission checks pass or
            // fail for both together.
            groups.Add(CreateGroup(UiStrings.aqj(), UiStrings.fI(), new NavItem[]
            {
                CreateItem(UiStrings.aqK(), UiStrings.fI(), UiStrings.agZ(), NavItemKind.Screen, UiStrings.aqk(), false, false, UiStrings.fI(), UiStrings.aqL()),
                CreateItem(UiStrings.aql(), UiStrings.EX(), UiStrings.agz(), NavItemKind.Screen, UiStrings.aqM(), false, false, UiStrings.EX(), UiStrings.aqm()),
                CreateItem(UiStrings.aqN(), UiStrings.OO(), UiStrings.agz(), NavItemKind.Screen, UiStrings.aqn(), false, false, UiStrings.OO(), UiStrings.aqO()),
                CreateItem(UiStrings.aqo(), UiStrings.aHD(), UiStrings.aHc(), NavItemKind.Screen, UiStrings.aqP(), false, false, UiStrings.aHD(), UiStrings.aOQ()),
                CreateItem(UiStrings.aqp(), UiStrings.aHE(), UiStrings.aHd(), NavItemKind.Screen, UiStrings.aqQ(), false, false, UiStrings.aHE(), UiStrings.aOy()),
                CreateItem(UiStrings.aqq(), UiStrings.aHB(), UiStrings.aHa(), NavItemKind.Screen, UiStrings.aqR(), false, false, UiStrings.aHB(), UiStrings.aOQ()),
            }));
            groups.Add(CreateGroup(UiStrings.aqr(), UiStrings.aHF(), new NavItem[]
            {
                CreateItem(UiStrings.aqS(), UiStrings.fi(), UiStrings.aHe(), NavItemKind.Screen, UiStrings.aqs(), false, false, UiStrings.fi(), UiStrings.aqT()),
                CreateItem(UiStrings.aqt(), UiStrings.aHH(), UiStrings.aHg(), NavItemKind.Screen, UiStrings.aqU(), false, false, UiStrings.aHH(), UiStrings.RF()),
                CreateItem(UiStrings.aqu(), UiStrings.aHf(), UiStrings.Rh(), NavItemKind.Screen, UiStrings.aqV(), false, false, UiStrings.aHf(), UiStrings.aqv()),
                CreateItem(UiStrings.aqW(), UiStrings.aHG(), UiStrings.RI(), NavItemKind.Screen, UiStrings.aqw(), false, false, UiStrings.aqX(), UiStrings.anA()),
                CreateItem(UiStrings.aqx(), UiStrings.aqY(), UiStrings.aew(), NavItemKind.Screen, UiStrings.aqy(), false, false, UiStrings.anV(), UiStrings.aNx()),
            }));
            // The last five items carry a trailing true and are therefore searchOnly.
            groups.Add(CreateGroup(UiStrings.aqZ(), UiStrings.aeZ(), new NavItem[]
            {
                CreateItem(UiStrings.aqz(), UiStrings.aeZ(), UiStrings.aey(), NavItemKind.Screen, UiStrings.aRA(), false, false, UiStrings.aeZ(), UiStrings.aNl()),
                CreateItem(UiStrings.aRa(), UiStrings.aRB(), UiStrings.aFA(), NavItemKind.Screen, UiStrings.aRb(), false, false, UiStrings.aRC(), UiStrings.aNK()),
                CreateItem(UiStrings.aRc(), UiStrings.aFD(), UiStrings.aFc(), NavItemKind.Screen, UiStrings.aRD(), false, false, UiStrings.aFD(), UiStrings.aRd()),
                CreateItem(UiStrings.aRE(), UiStrings.aFp(), UiStrings.aFP(), NavItemKind.Screen, UiStrings.aRe(), false, false, UiStrings.aFp(), UiStrings.aOj()),
                CreateItem(UiStrings.aRF(), UiStrings.aRf(), UiStrings.aFS(), NavItemKind.Screen, UiStrings.aRG(), false, false, UiStrings.aRg(), UiStrings.aRH()),
                CreateItem(UiStrings.aRh(), UiStrings.aFq(), UiStrings.aFQ(), NavItemKind.Screen, UiStrings.aRI(), false, false, UiStrings.aRi(), UiStrings.aPi(), true),
                CreateItem(UiStrings.aRJ(), UiStrings.aFF(), UiStrings.aFe(), NavItemKind.Screen, UiStrings.aRj(), false, false, UiStrings.aFF(), UiStrings.aRK(), true),
                CreateItem(UiStrings.aRk(), UiStrings.akI(), UiStrings.aFR(), NavItemKind.Screen, UiStrings.aRL(), false, false, UiStrings.aRl(), UiStrings.aRM(), true),
                CreateItem(UiStrings.aRm(), UiStrings.aFt(), UiStrings.aFT(), NavItemKind.Screen, UiStrings.aRN(), false, false, UiStrings.aRn(), UiStrings.anv(), true),
                CreateItem(UiStrings.aRO(), UiStrings.aFu(), UiStrings.aFU(), NavItemKind.Screen, UiStrings.aRo(), false, false, UiStrings.aFu(), UiStrings.aRP(), true),
            }));
            // UiStrings.aRQ() is removed with the installment items, and UiStrings.aRU() is the
            // only searchOnly item in the group.
            groups.Add(CreateGroup(UiStrings.aRp(), UiStrings.aFa(), new NavItem[]
            {
                CreateItem(UiStrings.aRQ(), UiStrings.aFE(), UiStrings.aFd(), NavItemKind.Screen, UiStrings.aRq(), false, false, UiStrings.aRR(), UiStrings.aRd()),
                CreateItem(UiStrings.aRr(), UiStrings.aFG(), UiStrings.aFf(), NavItemKind.Screen, UiStrings.aRS(), false, false, UiStrings.de(), UiStrings.aOV()),
                CreateItem(UiStrings.aRs(), UiStrings.aFK(), UiStrings.aFj(), NavItemKind.Screen, UiStrings.aRT(), false, false, UiStrings.aRt(), UiStrings.anC()),
                CreateItem(UiStrings.aRU(), UiStrings.aRu(), UiStrings.aFb(), NavItemKind.Screen, UiStrings.aRV(), false, false, UiStrings.aRv(), UiStrings.aNK(), true),
                CreateItem(UiStrings.aRW(), UiStrings.aFJ(), UiStrings.aFi(), NavItemKind.Screen, UiStrings.aRw(), false, false, UiStrings.aRX(), UiStrings.aOQ()),
                CreateItem(UiStrings.aRx(), UiStrings.aki(), UiStrings.aFg(), NavItemKind.Screen, UiStrings.aRY(), false, false, UiStrings.aRy(), UiStrings.apc()),
                CreateItem(UiStrings.aRZ(), UiStrings.aRz(), UiStrings.GV(), NavItemKind.Screen, UiStrings.arA(), false, false, UiStrings.ara(), UiStrings.arB()),
                CreateItem(UiStrings.arb(), UiStrings.aFM(), UiStrings.aFl(), NavItemKind.Screen, UiStrings.arC(), false, false, UiStrings.arc(), UiStrings.aoo()),
            }));
            // UiStrings.aNb() has no permission key, so HasViewPermission always passes it, and
            // its keywords are replaced when inventory is hidden.
            groups.Add(CreateGroup(UiStrings.arD(), UiStrings.aHI(), new NavItem[]
            {
                CreateItem(UiStrings.aNb(), UiStrings.ard(), null, NavItemKind.Screen, UiStrings.arE(), false, false, UiStrings.ard(), UiStrings.anQ()),
                CreateItem(UiStrings.are(), UiStrings.aHj(), UiStrings.aHJ(), NavItemKind.Screen, UiStrings.arF(), false, false, UiStrings.aHj(), UiStrings.aNV()),
                CreateItem(UiStrings.arf(), UiStrings.aIk(), UiStrings.aIK(), NavItemKind.Screen, UiStrings.arG(), false, false, UiStrings.aIk(), UiStrings.arg()),
            }));
            // The six-argument calls end with keywords null and hidden true. These dialogs all
            // share one permission key and never appear in visible lists, but FindByName and
            // GetGroups still return them.
            groups.Add(CreateGroup(UiStrings.arH(), UiStrings.aHy(), new NavItem[]
            {
                CreateItem(UiStrings.arh(), UiStrings.arI(), UiStrings.aHY(), NavItemKind.Screen, UiStrings.ari(), false, false, UiStrings.arI(), UiStrings.aNx()),
                CreateItem(UiStrings.arJ(), UiStrings.ahA(), UiStrings.aHz(), NavItemKind.Screen, UiStrings.arj(), false, false, UiStrings.arK(), UiStrings.anO()),
                CreateItem(UiStrings.ark(), UiStrings.arL(), UiStrings.aHz(), NavItemKind.Screen, UiStrings.arl(), false, false, UiStrings.arM(), UiStrings.anO()),
                CreateItem(UiStrings.arm(), UiStrings.arN(), UiStrings.aha(), NavItemKind.Screen, UiStrings.arn(), false, false, UiStrings.arO(), UiStrings.aNI()),
                CreateItem(UiStrings.aro(), UiStrings.arP(), UiStrings.aha(), NavItemKind.Screen, UiStrings.arp(), false, false, UiStrings.arQ(), UiStrings.aNI()),
                CreateItem(UiStrings.arq(), UiStrings.ahC(), UiStrings.ahb(), NavItemKind.Screen, UiStrings.arR(), false, false, UiStrings.dg(), UiStrings.aNl()),
                CreateItem(UiStrings.arr(), UiStrings.ahD(), UiStrings.ahc(), NavItemKind.Screen, UiStrings.arS(), false, false, UiStrings.ars(), UiStrings.arT()),
                CreateItem(UiStrings.art(), UiStrings.ahF(), UiStrings.ahe(), NavItemKind.Screen, UiStrings.arU(), false, false, UiStrings.aru(), UiStrings.arV()),
                CreateItem(UiStrings.arv(), UiStrings.ahE(), UiStrings.ahd(), NavItemKind.Screen, UiStrings.arW(), false, false, UiStrings.arw(), UiStrings.aPH()),
                CreateItem(UiStrings.arX(), UiStrings.ahG(), UiStrings.ahf(), NavItemKind.Screen, UiStrings.arx(), false, false, UiStrings.arY(), UiStrings.aOd()),
                CreateItem(UiStrings.ary(), UiStrings.Dg(), UiStrings.ahh(), NavItemKind.Dialog, null, true),
                CreateItem(UiStrings.arZ(), UiStrings.arz(), UiStrings.ahh(), NavItemKind.Dialog, null, true),
                CreateItem(UiStrings.aSA(), UiStrings.aSa(), UiStrings.ahh(), NavItemKind.Dialog, null, true),
                CreateItem(UiStrings.aSB(), UiStrings.aSb(), UiStrings.ahh(), NavItemKind.Dialog, null, true),
                CreateItem(UiStrings.aSC(), UiStrings.aSc(), UiStrings.ahh(), NavItemKind.Dialog, null, true),
                CreateItem(UiStrings.aSD(), UiStrings.de(), UiStrings.ahh(), NavItemKind.Dialog, null, true),
                CreateItem(UiStrings.aSd(), UiStrings.aSE(), UiStrings.ahh(), NavItemKind.Dialog, null, true),
                CreateItem(UiStrings.aSe(), UiStrings.aSF(), UiStrings.ahh(), NavItemKind.Dialog, null, true),
            }));
            // UiStrings.aSo() and UiStrings.aSQ() are created hidden. UiStrings.amt() is in
            // ModernOnlyItems, so drift reports do not flag it as missing from the classic menu.
            groups.Add(CreateGroup(UiStrings.aSf(), UiStrings.aeI(), new NavItem[]
            {
                CreateItem(UiStrings.aSG(), UiStrings.aHs(), UiStrings.aHS(), NavItemKind.Screen, UiStrings.aSg(), false, false, UiStrings.aHs(), UiStrings.aSH()),
                CreateItem(UiStrings.aSh(), UiStrings.aHm(), UiStrings.aHM(), NavItemKind.Screen, UiStrings.aSI(), false, false, UiStrings.aHm(), UiStrings.aov()),
                CreateItem(UiStrings.aSi(), UiStrings.aHk(), UiStrings.aHK(), NavItemKind.Screen, UiStrings.aSJ(), false, false, UiStrings.aHk(), UiStrings.aSj()),
                CreateItem(UiStrings.aSK(), UiStrings.aHl(), UiStrings.aHL(), NavItemKind.Screen, UiStrings.aSk(), false, false, UiStrings.aHl(), UiStrings.aqT()),
                CreateItem(UiStrings.aSL(), UiStrings.aHr(), UiStrings.aHR(), NavItemKind.Screen, UiStrings.aSl(), false, false, UiStrings.aHr(), UiStrings.aOy()),
                CreateItem(UiStrings.aSM(), UiStrings.aHt(), UiStrings.aHT(), NavItemKind.Screen, UiStrings.aSm(), false, false, UiStrings.aHt(), UiStrings.aOQ()),
                CreateItem(UiStrings.aSN(), UiStrings.aHu(), UiStrings.aHU(), NavItemKind.Screen, UiStrings.aSn(), false, false, UiStrings.aHu(), UiStrings.aSO()),
                CreateItem(UiStrings.aSo(), UiStrings.aHv(), UiStrings.aHV(), NavItemKind.Screen, UiStrings.aSP(), true, false, UiStrings.aSp(), UiStrings.aQc()),
                CreateItem(UiStrings.aSQ(), UiStrings.aHw(), UiStrings.aHW(), NavItemKind.Screen, UiStrings.aSq(), true, false, UiStrings.aSR(), UiStrings.aQc()),
                CreateItem(UiStrings.aSr(), UiStrings.aHn(), UiStrings.aHN(), NavItemKind.Screen, UiStrings.aSS(), false, false, UiStrings.aSs(), UiStrings.aNo()),
                CreateItem(UiStrings.amt(), UiStrings.aST(), UiStrings.aHN(), NavItemKind.Screen, UiStrings.aSt(), false, false, UiStrings.aSU(), UiStrings.anA()),
                CreateItem(UiStrings.aSu(), UiStrings.aHx(), UiStrings.aHX(), NavItemKind.Screen, UiStrings.aSV(), false, false, UiStrings.aHx(), UiStrings.aSv()),
            }));
            // The group renamed when inventory is hidden. Most of its items are then swept away by
            // the inventory list, and expiry-batch and installment items leave under their own
            // flags.
            groups.Add(CreateGroup(UiStrings.amy(), UiStrings.ahJ(), new NavItem[]
            {
                CreateItem(UiStrings.aSW(), UiStrings.ahj(), UiStrings.ahi(), NavItemKind.Screen, UiStrings.aSw(), false, false, UiStrings.ahj(), UiStrings.aOQ()),
                CreateItem(UiStrings.aSX(), UiStrings.ahn(), UiStrings.ahN(), NavItemKind.Screen, UiStrings.aSx(), false, false, UiStrings.aSY(), UiStrings.anC()),
                CreateItem(UiStrings.aSy(), UiStrings.aho(), UiStrings.ahO(), NavItemKind.Screen, UiStrings.aSZ(), false, false, UiStrings.aSz(), UiStrings.anS()),
                CreateItem(UiStrings.asA(), UiStrings.ahk(), UiStrings.ahK(), NavItemKind.Screen, UiStrings.asa(), false, false, UiStrings.ahk(), UiStrings.aNV()),
                CreateItem(UiStrings.asB(), UiStrings.ahq(), UiStrings.ahQ(), NavItemKind.Screen, UiStrings.asb(), false, false, UiStrings.asC(), UiStrings.anj()),
                CreateItem(UiStrings.asc(), UiStrings.asD(), UiStrings.ahL(), NavItemKind.Screen, UiStrings.asd(), false, false, UiStrings.asE(), UiStrings.anQ()),
                CreateItem(UiStrings.ase(), UiStrings.ahs(), UiStrings.ahS(), NavItemKind.Screen, UiStrings.asF(), false, false, UiStrings.ahs(), UiStrings.aRP()),
                CreateItem(UiStrings.asf(), UiStrings.ahr(), UiStrings.ahR(), NavItemKind.Screen, UiStrings.asG(), false, false, UiStrings.asg(), UiStrings.anh()),
                CreateItem(UiStrings.asH(), UiStrings.ahm(), UiStrings.ahM(), NavItemKind.Screen, UiStrings.ash(), false, false, UiStrings.ahm(), UiStrings.aoa()),
                CreateItem(UiStrings.asI(), UiStrings.ahp(), UiStrings.ahP(), NavItemKind.Screen, UiStrings.asi(), false, false, UiStrings.ahp(), UiStrings.aNI()),
                CreateItem(UiStrings.asJ(), UiStrings.aIa(), UiStrings.aIA(), NavItemKind.Screen, UiStrings.asj(), false, false, UiStrings.aIa(), UiStrings.aoo()),
                CreateItem(UiStrings.asK(), UiStrings.aIb(), UiStrings.aIB(), NavItemKind.Screen, UiStrings.ask(), false, false, UiStrings.aIb(), UiStrings.aox()),
                CreateItem(UiStrings.asL(), UiStrings.aIc(), UiStrings.aIC(), NavItemKind.Screen, UiStrings.asl(), false, false, UiStrings.aIc(), UiStrings.aRH()),
                CreateItem(UiStrings.asM(), UiStrings.aIe(), UiStrings.aIE(), NavItemKind.Screen, UiStrings.asm(), false, false, UiStrings.asN(), UiStrings.aot()),
                CreateItem(UiStrings.asn(), UiStrings.aId(), UiStrings.aID(), NavItemKind.Screen, UiStrings.asO(), false, false, UiStrings.aId(), UiStrings.arV()),
                CreateItem(UiStrings.aso(), UiStrings.aIg(), UiStrings.aIG(), NavItemKind.Screen, UiStrings.asP(), false, false, UiStrings.asp(), UiStrings.asQ()),
                CreateItem(UiStrings.asq(), UiStrings.aIh(), UiStrings.aIH(), NavItemKind.Screen, UiStrings.asR(), false, false, UiStrings.asr(), UiStrings.asS()),
                CreateItem(UiStrings.ass(), UiStrings.aIi(), UiStrings.aII(), NavItemKind.Screen, UiStrings.asT(), false, false, UiStrings.ast(), UiStrings.aOd()),
                CreateItem(UiStrings.asU(), UiStrings.aIj(), UiStrings.aIJ(), NavItemKind.Screen, UiStrings.asu(), false, false, UiStrings.aIj(), UiStrings.apx()),
            }));
            groups.Add(CreateGroup(UiStrings.asV(), UiStrings.aIl(), new NavItem[]
            {
                CreateItem(UiStrings.asv(), UiStrings.asW(), UiStrings.aim(), NavItemKind.Screen, UiStrings.asw(), false, false, UiStrings.asW(), UiStrings.aoQ()),
                CreateItem(UiStrings.asX(), UiStrings.asx(), UiStrings.ain(), NavItemKind.Screen, UiStrings.asY(), false, false, UiStrings.asx(), UiStrings.asy()),
                CreateItem(UiStrings.asZ(), UiStrings.aIM(), UiStrings.aIL(), NavItemKind.Screen, UiStrings.asz(), false, false, UiStrings.aIM(), UiStrings.aTA()),
                CreateItem(UiStrings.aTa(), UiStrings.aIN(), UiStrings.aIm(), NavItemKind.Screen, UiStrings.aTB(), false, false, UiStrings.aIN(), UiStrings.aTb()),
                CreateItem(UiStrings.aTC(), UiStrings.aTc(), UiStrings.aIo(), NavItemKind.Screen, UiStrings.aTD(), false, false, UiStrings.aTc(), UiStrings.anC()),
                CreateItem(UiStrings.aTd(), UiStrings.aTE(), UiStrings.aIp(), NavItemKind.Screen, UiStrings.aTe(), false, false, UiStrings.aTE(), UiStrings.aTF()),
            }));
            // Mixes hidden items, five developer tools that only an unlocked session sees (four
            // without a permission key), and UiStrings.aTp(), the second create-database item
            // removed when the tile is not allowed.
            groups.Add(CreateGroup(UiStrings.aTf(), UiStrings.aiA(), new NavItem[]
            {
                CreateItem(UiStrings.aTG(), UiStrings.aiE(), UiStrings.aid(), NavItemKind.Screen, UiStrings.aTg(), false, false, UiStrings.aTH(), UiStrings.aTh()),
                CreateItem(UiStrings.aTI(), UiStrings.aTi(), UiStrings.aid(), NavItemKind.Screen, null, true, false),
                CreateItem(UiStrings.aTJ(), UiStrings.aiD(), null, NavItemKind.Screen, null, false, true),
                CreateItem(UiStrings.aTj(), UiStrings.akR(), null, NavItemKind.Screen, null, false, true),
                CreateItem(UiStrings.aTK(), UiStrings.aih(), null, NavItemKind.Screen, null, false, true),
                CreateItem(UiStrings.aTk(), UiStrings.aiS(), UiStrings.air(), NavItemKind.Screen, null, false, true),
                CreateItem(UiStrings.aTL(), UiStrings.aiR(), UiStrings.aiq(), NavItemKind.Dialog, UiStrings.aTl(), false, true, UiStrings.aTM(), UiStrings.aqL()),
                CreateItem(UiStrings.aTm(), UiStrings.aTN(), UiStrings.aid(), NavItemKind.Screen, null, true, false),
                CreateItem(UiStrings.aTn(), UiStrings.aia(), UiStrings.aIz(), NavItemKind.Dialog, UiStrings.aTO(), false, false, UiStrings.aTo(), UiStrings.aTP()),
                CreateItem(UiStrings.aTp(), UiStrings.akq(), UiStrings.aiB(), NavItemKind.Dialog, UiStrings.aTQ(), false, false, UiStrings.aNm(), UiStrings.aNN()),
            }));
            // UiStrings.amu() and UiStrings.amV() get rewritten keywords when features are hidden.
            // UiStrings.aNc() follows the setup-lock rule in IsItemVisible. The last two items are
            // Actions, and one has no permission key.
            groups.Add(CreateGroup(UiStrings.aTq(), UiStrings.aii(), new NavItem[]
            {
                CreateItem(UiStrings.aTR(), UiStrings.aiJ(), UiStrings.aiI(), NavItemKind.Screen, UiStrings.aTr(), false, false, UiStrings.aTS(), UiStrings.aPH()),
                CreateItem(UiStrings.amu(), UiStrings.aTs(), UiStrings.aip(), NavItemKind.Screen, UiStrings.aTT(), false, false, UiStrings.aTt(), UiStrings.apk()),
                CreateItem(UiStrings.amV(), UiStrings.aTU(), UiStrings.aio(), NavItemKind.Screen, UiStrings.aTu(), false, false, UiStrings.aiP(), UiStrings.aOQ()),
                CreateItem(UiStrings.amU(), UiStrings.aTV(), UiStrings.aiI(), NavItemKind.Screen, UiStrings.aTv(), false, false, UiStrings.aTW(), UiStrings.aTw()),
                CreateItem(UiStrings.aNc(), UiStrings.aiK(), UiStrings.aij(), NavItemKind.Screen, UiStrings.aTX(), false, false, UiStrings.aiK(), UiStrings.aTx()),
                CreateItem(UiStrings.aTY(), UiStrings.aTy(), UiStrings.Uw(), NavItemKind.Action, UiStrings.aTZ(), false, false, UiStrings.aTz(), UiStrings.atA()),
                CreateItem(UiStrings.ata(), UiStrings.atB(), null, NavItemKind.Action, UiStrings.atb(), false, false, UiStrings.atB(), UiStrings.atC()),
            }));
            groups.Add(CreateGroup(UiStrings.atc(), UiStrings.aIR(), new NavItem[]
            {
                CreateItem(UiStrings.atD(), UiStrings.aIr(), UiStrings.aIq(), NavItemKind.Screen, UiStrings.atd(), false, false, UiStrings.aIr(), UiStrings.atE()),
                CreateItem(UiStrings.ate(), UiStrings.atF(), UiStrings.ais(), NavItemKind.Dialog, UiStrings.atf(), false, false, UiStrings.atF(), UiStrings.atG()),
                CreateItem(UiStrings.atg(), UiStrings.aiV(), UiStrings.aiu(), NavItemKind.Dialog, UiStrings.atH(), false, false, UiStrings.aiV(), UiStrings.apE()),
                CreateItem(UiStrings.ath(), UiStrings.aiU(), UiStrings.ait(), NavItemKind.Screen, UiStrings.atI(), false, false, UiStrings.aiU(), UiStrings.ati()),
                CreateItem(UiStrings.atJ(), UiStrings.atj(), UiStrings.aiv(), NavItemKind.Screen, UiStrings.atK(), false, false, UiStrings.atk(), UiStrings.atL()),
            }));
            return groups;
        }

        /// <summary>
        /// Result row for both searches. Score is one of 100, 80, 60, 45, 40, 30 or 25 from Search,
        /// or 20 from SearchFuzzy. Group is the cloned group the item was found in.
        /// </summary>
        public sealed class NavSearchHit
        {
            public NavItem Item { get; set; }
            public NavGroup Group { get; set; }
            public int Score { get; set; }
        }
    }
}
