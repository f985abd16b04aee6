/*
 * Builds invoice-line behavior for item units from database queries run through DatabaseAccess.
 * That behavior covers item type flags, serial and warranty data, expiry tracking, prescription
 * flags, account defaults and packaging detection. It also loads composition headers, lines and
 * output quantities, batch seed tables, unit costs and account IDs by code. Most results go into
 * per-instance dictionaries stamped with UTC time, and a static generation counter lets one
 * invalidation call clear every instance's caches lazily. Account-code lookups use a static cache
 * guarded by a lock and shared by all instances. Schema probes decide which optional columns and
 * tables each query may read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using AccountModels;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Each instance owns its own DatabaseAccess and its own five caches. Only the generation
    /// counter and the account-code cache are static and shared across instances.
    /// </summary>
    public sealed class InvoiceItemBehaviorResolverService
    {
        /// <summary>
        /// Freshness window that IsFresh applies to the behavior, composition and account-code
        /// caches. Unit costs use their own 15-second window instead.
        /// </summary>
        private static readonly TimeSpan BehaviorCacheTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Shared counter that is only ever incremented. Each instance compares its own snapshot in
        /// _observedBehaviorCacheGeneration against this value to decide whether to drop its
        /// caches.
        /// </summary>
        private static int BehaviorCacheGeneration;
        private static readonly object AccountCodeCacheLock = new object();
        /// <summary>
        /// Keys are trimmed account codes compared case-insensitively, so " 1101 " and "1101" share
        /// one entry. An AccountId of 0 records a code that was not found, so repeated misses skip
        /// the database until the entry goes stale.
        /// </summary>
        private static readonly Dictionary<string, (int AccountId, DateTime CachedAt)> AccountCodeCache =
            new Dictionary<string, (int, DateTime)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The static constructor runs once before the type is first used. It hands
        /// DaqiqDatabaseContext a delegate under the key from HmO, and that delegate clears the
        /// shared account cache and bumps the generation.
        /// </summary>
        static InvoiceItemBehaviorResolverService()
        {
            DaqiqDatabaseContext.Register(Localization2.UiStrings.HmO(), delegate
            {
                InvoiceItemBehaviorResolverService.InvalidateAccountCodeCache();
                InvoiceItemBehaviorResolverService.InvalidateItemBehaviorCaches();
            });
        }

        /// <summary>
        /// The increment is atomic and clears nothing at once. Each instance clears its own caches
        /// on its next Resolve or PreloadBehaviors call.
        /// </summary>
        public static void InvalidateItemBehaviorCaches()
        {
            System.Threading.Interlocked.Increment(ref BehaviorCacheGeneration);
        }

        /// <summary>
        /// The dictionary is static, so clearing it takes effect immediately for every instance.
        /// </summary>
        public static void InvalidateAccountCodeCache()
        {
            lock (AccountCodeCacheLock)
            {
                AccountCodeCache.Clear();
            }
        }

        /// <summary>
        /// All five instance caches are cleared here, including unit costs and composition data,
        /// not only the behavior cache.
        /// </summary>
        public void InvalidateCaches()
        {
            _behaviorCache.Clear();
            _compLinesCache.Clear();
            _outputQtyCache.Clear();
            _unitCostCache.Clear();
            _compHeaderCache.Clear();
        }

        /// <summary>
        /// Reads the shared counter with Volatile.Read and clears the caches only when it has moved
        /// since this instance last looked. Example: an instance that saw generation 3 finds 5
        /// after two invalidations. It then clears its caches and records 5, so a second call does
        /// nothing.
        /// </summary>
        private void EnsureBehaviorCacheFresh()
        {
            int generation = System.Threading.Volatile.Read(ref BehaviorCacheGeneration);
            if (_observedBehaviorCacheGeneration == generation)
                return;

            InvalidateCaches();
            _observedBehaviorCacheGeneration = generation;
        }

        private static bool IsFresh(DateTime cachedAt)
        {
            // The comparison is strict, so an entry exactly five minutes old counts as stale.
            // Using UtcNow keeps local clock and time-zone changes from affecting freshness.
            return DateTime.UtcNow - cachedAt < BehaviorCacheTtl;
        }

        /// <summary>
        /// Returns the cached object itself, so every caller for a unit shares one instance until
        /// it expires. A non-positive id yields a new object carrying only ItemUnitID, and that
        /// object is not cached.
        /// </summary>
        public ResolvedInvoiceItemBehavior Resolve(int itemUnitId)
        {
            EnsureBehaviorCacheFresh();
            // This object is both the result for a missing unit and the instance filled in from
            // the row below.
            var fallback = new ResolvedInvoiceItemBehavior { ItemUnitID = itemUnitId };
            if (itemUnitId <= 0)
                return fallback;

            if (_behaviorCache.TryGetValue(itemUnitId, out var cached) && IsFresh(cached.CachedAt))
                return cached.Behavior;

            var dt = new DataTable();
            // The middle fragment comes from WarrantyPolicySelect, which depends on whether the
            // warranty policy column exists.
            string sql = Localization2.UiStrings.Hmo() + WarrantyPolicySelect + Localization2.UiStrings.HmP();
            _db.GetData(sql, new MySqlParameter[] { new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId) }, dt);
            // A unit with no row is cached as the bare fallback, so lookups of missing units also
            // avoid the database until the TTL expires.
            if (dt.Rows.Count == 0)
            {
                _behaviorCache[itemUnitId] = (fallback, DateTime.UtcNow);
                return fallback;
            }

            // If the query returns several rows, only the first one is read.
            var row = dt.Rows[0];
            fallback.ItemID = GetInt(row[Localization2.UiStrings.bot()]);
            fallback.ItemName = GetString(row[Localization2.UiStrings.ItemCodeField()]);
            fallback.ItemType = GetInt(row[Localization2.UiStrings.aYc()]);
            fallback.UnitName = GetString(row[Localization2.UiStrings.ItemNameField()]);
            fallback.Barcode = GetString(row[Localization2.UiStrings.MZ()]);
            fallback.TracksSerial = GetBool(row[Localization2.UiStrings.Clv()]);
            fallback.SerialRequiredOnIn = GetBool(row[Localization2.UiStrings.flG()]);
            fallback.SerialRequiredOnOut = GetBool(row[Localization2.UiStrings.flg()]);
            fallback.WarrantyMonths = GetInt(row[Localization2.UiStrings.epk()]);
            fallback.WarrantyPolicyID = GetInt(row[Localization2.UiStrings.Hmp()]);
            fallback.PrescriptionRequired = GetBool(row[Localization2.UiStrings.GBN()]);
            fallback.ControlledDrug = GetBool(row[Localization2.UiStrings.GBn()]);
            fallback.HasItemAccountSettings = GetBool(row[Localization2.UiStrings.HmQ()]);
            fallback.DefaultRevenueAccID = GetInt(row[Localization2.UiStrings.gsa()]);
            fallback.DefaultExpenseAccID = GetInt(row[Localization2.UiStrings.gsb()]);
            fallback.DefaultCostCenterID = GetInt(row[Localization2.UiStrings.BhT()]);
            fallback.HasBundle = GetBool(row[Localization2.UiStrings.gYj()]);
            fallback.HasRecipe = GetBool(row[Localization2.UiStrings.gYK()]);
            // The nullable result keeps "not set in the database" (null) apart from an explicit
            // false. That distinction is carried into UseDirectExpenseOnPurchase.
            var directExpenseValue = GetNullableBool(row[Localization2.UiStrings.fMR()]);
            fallback.IsService = fallback.ItemType == ItemTypePolicy.Service;
            fallback.IsRawMaterial = fallback.ItemType == ItemTypePolicy.RawMaterial;
            fallback.CategoryName = GetString(row[Localization2.UiStrings.mf()]);
            // Services are never treated as packaging material, whatever their category or names
            // say.
            fallback.IsPackagingMaterial = !fallback.IsService &&
                ResolvedInvoiceItemBehavior.CheckIsPackagingMaterial(fallback.CategoryName, GetString(row[Localization2.UiStrings.Hmq()]), fallback.ItemName);
            // These two helpers each run their own queries, so a single Resolve can issue several
            // database calls. PreloadBehaviors gathers the same data in batches instead.
            fallback.TracksExpiry = ResolveTracksExpiry(itemUnitId, fallback.ItemType);
            fallback.DefaultExpiryAlertDays = ResolveDefaultExpiryAlertDays(fallback.ItemID);
            fallback.UseDirectExpenseOnPurchase = directExpenseValue;
            // A null direct-expense flag counts as false here. Only a service whose flag is
            // explicitly true becomes a consumable purchase.
            fallback.IsConsumablePurchase = fallback.IsService && (directExpenseValue ?? false);
            // The fallback account fields are always reset to 0 by this resolver.
            fallback.FallbackRevenueAccID = 0;
            fallback.FallbackExpenseAccID = 0;
            fallback.RawMaterialInventoryAccID = 0;

            _behaviorCache[itemUnitId] = (fallback, DateTime.UtcNow);
            return fallback;
        }

        /// <summary>
        /// Fills _behaviorCache for many units with one main query plus a few side queries, so
        /// later Resolve calls hit the cache. Exceptions thrown inside the try are discarded, and
        /// entries are written only after every row is built. A failure part-way therefore caches
        /// nothing from the batch.
        /// </summary>
        public void PreloadBehaviors(IEnumerable<int> itemUnitIds)
        {
            EnsureBehaviorCacheFresh();
            try
            {
                var idsToLoad = new List<int>();
                // A null sequence is treated as empty.
                foreach (var id in itemUnitIds ?? Array.Empty<int>())
                {
                    // Skips non-positive ids, repeated ids and ids whose cached entry is still
                    // fresh.
                    if (id <= 0 || idsToLoad.Contains(id)) continue;
                    if (_behaviorCache.TryGetValue(id, out var c) && IsFresh(c.CachedAt)) continue;
                    idsToLoad.Add(id);
                }
                if (idsToLoad.Count == 0) return;

                var parameters = new List<MySqlParameter>();
                var paramNames = new List<string>();
                // One parameter is made per id, named HmR plus its index. Example: ids [7, 9] give
                // HmR0=7 and HmR1=9, and those names are joined with ld to form the list
                // placeholder.
                for (int i = 0; i < idsToLoad.Count; i++)
                {
                    paramNames.Add(Localization2.UiStrings.HmR() + i.ToString());
                    parameters.Add(new MySqlParameter(Localization2.UiStrings.HmR() + i.ToString(), idsToLoad[i]));
                }
                string placeholders = string.Join(Localization2.UiStrings.ld(), paramNames);

                var dt = new DataTable();
                _db.GetData(Localization2.UiStrings.Hmo() + WarrantyPolicySelect + Localization2.UiStrings.Hmr() + placeholders + Localization2.UiStrings.mc(), parameters.ToArray(), dt);

                var servicesToLoad = new Dictionary<int, bool>();
                // Candidate columns are tried in order, and only the first one that exists is
                // queried before the loop breaks. ResolveTracksExpiry uses the same list, so both
                // paths read the same column.
                foreach (string column in new[] {
                    Localization2.UiStrings.flE(), Localization2.UiStrings.HHS(),
                    Localization2.UiStrings.fle(), Localization2.UiStrings.HmS(),
                    Localization2.UiStrings.Hms(), Localization2.UiStrings.HmT()
                })
                {
                    if (!TableColumnExists(Localization2.UiStrings.Bav(), column))
                        continue;

                    var serviceDt = new DataTable();
                    _db.GetData(
                        Localization2.UiStrings.Hmt() + column + Localization2.UiStrings.HmU()
                        + placeholders + Localization2.UiStrings.mc(),
                        System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(parameters, p => new MySqlParameter(p.ParameterName, p.Value))),
                        serviceDt);
                    foreach (DataRow r in serviceDt.Rows)
                        servicesToLoad[GetInt(r[Localization2.UiStrings.UnitIdField()])] = GetBool(r[Localization2.UiStrings.Hmu()]);
                    break;
                }

                var expiryDefaultByItem = new Dictionary<int, int>();
                var prescriptionByItem = new Dictionary<int, bool>();
                var controlledByItem = new Dictionary<int, bool>();
                // When this table is missing, every unit falls back to 30 alert days and false
                // prescription and controlled-drug flags.
                if (TableExists(Localization2.UiStrings.eDP()))
                {
                    // Collects the distinct positive item ids from the main result, so each item
                    // is looked up once even when several of its units were loaded.
                    var itemIdsForAlerts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<DataRow>(dt.Rows), r => GetInt(r[Localization2.UiStrings.bot()])), id => id > 0)));
                    if (itemIdsForAlerts.Count > 0)
                    {
                        var alertDt = new DataTable();
                        // The ids are integers filtered to positive values and are written
                        // directly into the SQL text, so no parameters are passed to this query.
                        _db.GetData(Localization2.UiStrings.HmV() + string.Join(Localization2.UiStrings.ld(), itemIdsForAlerts) + Localization2.UiStrings.mc(), null, alertDt);
                        foreach (DataRow r in alertDt.Rows)
                        {
                            // If the table holds several rows for one item, the last row read wins
                            // in all three maps.
                            expiryDefaultByItem[GetInt(r[Localization2.UiStrings.bot()])] = GetInt(r[Localization2.UiStrings.Hmu()]);
                            prescriptionByItem[GetInt(r[Localization2.UiStrings.bot()])] = GetBool(r[Localization2.UiStrings.Hmv()]);
                            controlledByItem[GetInt(r[Localization2.UiStrings.bot()])] = GetBool(r[Localization2.UiStrings.HmW()]);
                        }
                    }
                }

                // Behaviors are collected first and cached only after every row converts without
                // error.
                var building = new List<ResolvedInvoiceItemBehavior>();
                foreach (DataRow row in dt.Rows)
                {
                    var b = new ResolvedInvoiceItemBehavior
                    {
                        ItemUnitID = GetInt(row[Localization2.UiStrings.UnitIdField()]),
                        ItemID = GetInt(row[Localization2.UiStrings.bot()]),
                        ItemName = GetString(row[Localization2.UiStrings.ItemCodeField()]),
                        ItemType = GetInt(row[Localization2.UiStrings.aYc()]),
                        UnitName = GetString(row[Localization2.UiStrings.ItemNameField()]),
                        Barcode = GetString(row[Localization2.UiStrings.MZ()]),
                        TracksSerial = GetBool(row[Localization2.UiStrings.Clv()]),
                        SerialRequiredOnIn = GetBool(row[Localization2.UiStrings.flG()]),
                        SerialRequiredOnOut = GetBool(row[Localization2.UiStrings.flg()]),
                        WarrantyMonths = GetInt(row[Localization2.UiStrings.epk()]),
                        WarrantyPolicyID = GetInt(row[Localization2.UiStrings.Hmp()]),
                        PrescriptionRequired = prescriptionByItem.TryGetValue(GetInt(row[Localization2.UiStrings.bot()]), out var pr) && pr,
                        ControlledDrug = controlledByItem.TryGetValue(GetInt(row[Localization2.UiStrings.bot()]), out var cd) && cd,
                        HasItemAccountSettings = GetBool(row[Localization2.UiStrings.HmQ()]),
                        DefaultRevenueAccID = GetInt(row[Localization2.UiStrings.gsa()]),
                        DefaultExpenseAccID = GetInt(row[Localization2.UiStrings.gsb()]),
                        DefaultCostCenterID = GetInt(row[Localization2.UiStrings.BhT()]),
                        HasBundle = GetBool(row[Localization2.UiStrings.gYj()]),
                        HasRecipe = GetBool(row[Localization2.UiStrings.gYK()])
                    };
                    var directExp = GetNullableBool(row[Localization2.UiStrings.fMR()]);
                    b.IsService = b.ItemType == ItemTypePolicy.Service;
                    b.IsRawMaterial = b.ItemType == ItemTypePolicy.RawMaterial;
                    b.CategoryName = GetString(row[Localization2.UiStrings.mf()]);
                    b.IsPackagingMaterial = !b.IsService &&
                        ResolvedInvoiceItemBehavior.CheckIsPackagingMaterial(b.CategoryName, GetString(row[Localization2.UiStrings.Hmq()]), b.ItemName);
                    // A unit tracks expiry when its item type is ExpiryStock or its probed column
                    // is true. A unit with no entry in servicesToLoad counts as false.
                    b.TracksExpiry = b.ItemType == ItemTypePolicy.ExpiryStock || (servicesToLoad.TryGetValue(b.ItemUnitID, out var te) && te);
                    // Missing or non-positive values become 30. Example: -5 gives 30, 0 gives 30,
                    // and 14 stays 14.
                    int expiryDays = expiryDefaultByItem.TryGetValue(b.ItemID, out var ed) ? ed : 30;
                    b.DefaultExpiryAlertDays = expiryDays <= 0 ? 30 : expiryDays;
                    b.UseDirectExpenseOnPurchase = directExp;
                    b.IsConsumablePurchase = b.IsService && (directExp ?? false);
                    b.FallbackRevenueAccID = 0;
                    b.FallbackExpenseAccID = 0;
                    b.RawMaterialInventoryAccID = 0;
                    building.Add(b);
                }

                // Every entry from one preload shares a single timestamp, so they all expire
                // together. Requested ids that returned no row are not cached here, unlike in
                // Resolve.
                var now = DateTime.UtcNow;
                foreach (var b in building)
                    _behaviorCache[b.ItemUnitID] = (b, now);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only composition types 1 and 2 are queried, and any other type or a non-positive parent
        /// returns 1 without caching. The cache key is the parent id, kc and the type, for example
        /// parent 42 with type 2.
        /// </summary>
        public decimal LoadCompositionOutputQty(int parentItemUnitId, int compositionType)
        {
            if (parentItemUnitId <= 0 || (compositionType != 1 && compositionType != 2))
                return 1m;

            string key = parentItemUnitId + Localization2.UiStrings.kc() + compositionType;
            if (_outputQtyCache.TryGetValue(key, out var cached) && IsFresh(cached.CachedAt))
                return cached.Qty;

            decimal qty = GetDecimal(_db.ExecuteScalar(Localization2.UiStrings.Hmw(),
                new MySqlParameter(Localization2.UiStrings.HLq(), parentItemUnitId),
                new MySqlParameter(Localization2.UiStrings.HLQ(), compositionType)));
            // A null result (read as 0) or a non-positive quantity becomes 1, so later divisions
            // by the output quantity never see zero.
            qty = qty <= 0 ? 1m : qty;
            _outputQtyCache[key] = (qty, DateTime.UtcNow);
            return qty;
        }

        /// <summary>
        /// The cache is checked before the arguments are validated. Invalid arguments therefore
        /// return a new, uncached empty list each time. A cache hit returns the stored list
        /// instance, so callers that change it also change the cached copy.
        /// </summary>
        public List<ResolvedCompositionLine> LoadCompositionLines(int parentItemUnitId, int compositionType, int compositionId = 0)
        {
            string key = parentItemUnitId + Localization2.UiStrings.kc() + compositionType + Localization2.UiStrings.kc() + compositionId;
            if (_compLinesCache.TryGetValue(key, out var cached) && IsFresh(cached.CachedAt))
                return cached.Lines;

            var lines = new List<ResolvedCompositionLine>();
            if (parentItemUnitId <= 0 || (compositionType != 1 && compositionType != 2))
                return lines;

            var dt = new DataTable();
            string sql = Localization2.UiStrings.HmX();
            var parameters = new List<MySqlParameter> { new MySqlParameter(Localization2.UiStrings.HLq(), parentItemUnitId),
                                                         new MySqlParameter(Localization2.UiStrings.HLQ(), compositionType) };
            // A positive compositionId narrows the query to one composition. Zero returns lines
            // from every composition of that type.
            if (compositionId > 0)
            {
                sql += Localization2.UiStrings.Hmx();
                parameters.Add(new MySqlParameter(Localization2.UiStrings.HLp(), compositionId));
            }
            sql += Localization2.UiStrings.HmY();

            _db.GetData(sql, parameters.ToArray(), dt);
            foreach (DataRow row in dt.Rows)
            {
                lines.Add(new ResolvedCompositionLine
                {
                    CompositionID = GetInt(row[Localization2.UiStrings.cet()]),
                    ParentItemUnitID = GetInt(row[Localization2.UiStrings.BbX()]),
                    CompositionType = GetInt(row[Localization2.UiStrings.fMp()]),
                    ComponentItemUnitID = GetInt(row[Localization2.UiStrings.Bbx()]),
                    ComponentDisplay = GetString(row[Localization2.UiStrings.fdW()]),
                    Qty = GetDecimal(row[Localization2.UiStrings.QuantityAltField()]),
                    OutputQty = GetDecimal(row[Localization2.UiStrings.BbY()]) <= 0 ? 1m : GetDecimal(row[Localization2.UiStrings.BbY()]),
                    WastePct = GetDecimal(row[Localization2.UiStrings.Bby()]),
                    SortOrder = GetInt(row[Localization2.UiStrings.bxt()]),
                    PricingMode = GetInt(row[Localization2.UiStrings.Cid()]),
                    LineDiscountPct = GetDecimal(row[Localization2.UiStrings.HLn()]),
                    LineDiscountValue = GetDecimal(row[Localization2.UiStrings.HLO()]),
                    IsFree = GetBool(row[Localization2.UiStrings.HLo()]),
                    Notes = GetString(row[Localization2.UiStrings.HA()])
                });
            }

            // Empty results are cached too, so a parent with no lines does not hit the database
            // again until the TTL expires.
            _compLinesCache[key] = (lines, DateTime.UtcNow);
            return lines;
        }

        /// <summary>
        /// The cache key combines all four arguments, so the same parent queried with different
        /// options is cached separately. A non-positive parent returns null without caching.
        /// </summary>
        public ResolvedCompositionHeader ResolveCompositionHeader(int parentItemUnitId, int compositionId, int preferredType, bool allowImplicitSingle = false)
        {
            if (parentItemUnitId <= 0)
                return null;

            string key = parentItemUnitId + Localization2.UiStrings.kc() + compositionId + Localization2.UiStrings.kc() + preferredType + Localization2.UiStrings.kc() + (allowImplicitSingle ? 1 : 0);
            if (_compHeaderCache.TryGetValue(key, out var cached) && IsFresh(cached.CachedAt))
                return cached.Header;

            var parameters = new List<MySqlParameter> { new MySqlParameter(Localization2.UiStrings.HLq(), parentItemUnitId) };
            // When the bundle sale column exists, its expression is selected. Otherwise the RP
            // fragment takes its place, so the query shape stays the same either way.
            string bundleSaleExpr = TableColumnExists(Localization2.UiStrings.ceT(), Localization2.UiStrings.Hmy())
                ? Localization2.UiStrings.HmZ()
                : Localization2.UiStrings.RP();
            string sql = Localization2.UiStrings.Hmz() + bundleSaleExpr + Localization2.UiStrings.HNA();
            // An explicit composition id takes precedence. The type filter is added only when no
            // id is given and preferredType is 1 or 2.
            if (compositionId > 0)
            {
                sql += Localization2.UiStrings.HNa();
                parameters.Add(new MySqlParameter(Localization2.UiStrings.HLp(), compositionId));
            }
            else if (preferredType == 1 || preferredType == 2)
            {
                sql += Localization2.UiStrings.HNB();
                parameters.Add(new MySqlParameter(Localization2.UiStrings.HLQ(), preferredType));
            }
            sql += Localization2.UiStrings.HNb();

            var dt = new DataTable();
            _db.GetData(sql, parameters.ToArray(), dt);
            if (dt.Rows.Count == 0)
            {
                _compHeaderCache[key] = (null, DateTime.UtcNow);
                return null;
            }

            // With no id, preferredType exactly 0 and implicit single not allowed, only a result
            // of exactly one row is accepted. Example: a parent with two compositions returns null
            // here, while allowImplicitSingle true takes the first row. A preferredType such as 3
            // adds no filter and skips this check, so it also takes the first row.
            if (!allowImplicitSingle && compositionId <= 0 && preferredType == 0 && dt.Rows.Count != 1)
            {
                _compHeaderCache[key] = (null, DateTime.UtcNow);
                return null;
            }

            var row = dt.Rows[0];
            var header = new ResolvedCompositionHeader
            {
                CompositionID = GetInt(row[Localization2.UiStrings.cet()]),
                ParentItemUnitID = GetInt(row[Localization2.UiStrings.BbX()]),
                CompositionType = GetInt(row[Localization2.UiStrings.fMp()]),
                CompositionName = GetString(row[Localization2.UiStrings.HNC()]),
                PickerCaption = GetString(row[Localization2.UiStrings.HNc()]),
                SaleVariantCode = GetString(row[Localization2.UiStrings.HND()]),
                SaleVariantBarcode = GetString(row[Localization2.UiStrings.HNd()]),
                OutputQty = GetDecimal(row[Localization2.UiStrings.BbY()]) <= 0 ? 1m : GetDecimal(row[Localization2.UiStrings.BbY()]),
                BundleSalePrice = GetDecimal(row[Localization2.UiStrings.Hmy()])
            };
            // Null outcomes are cached as well as found headers.
            _compHeaderCache[key] = (header, DateTime.UtcNow);
            return header;
        }

        /// <summary>
        /// Always returns a table built by CreateBatchSeedTable. Non-positive unit or store ids
        /// return it empty without querying. Leaving includeExpired true omits the HNE filter
        /// fragment.
        /// </summary>
        public DataTable LoadAvailableBatches(int itemUnitId, int storeId, bool includeExpired = true)
        {
            var empty = CreateBatchSeedTable();
            if (itemUnitId <= 0 || storeId <= 0)
                return empty;
            string expiryFilter = includeExpired ? string.Empty : Localization2.UiStrings.HNE();
            string sql = Localization2.UiStrings.HNe() + expiryFilter + Localization2.UiStrings.HNF();
            try
            {
                _db.GetData(sql, new MySqlParameter[] { new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId), new MySqlParameter(Localization2.UiStrings.BzO(), storeId) }, empty);
                return empty;
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex, Localization2.UiStrings.HNf(),
                    Localization2.UiStrings.HmO(),
                    Localization2.UiStrings.HNG() + storeId + Localization2.UiStrings.BDb() + itemUnitId + Localization2.UiStrings.HNg(),
                    Localization2.UiStrings.HNH(),
                    DaqiqErrorCategory.Inventory,
                    Localization2.UiStrings.cFc(),
                    itemUnitId.ToString());
            }
        }

        /// <summary>
        /// Builds a one-row table in the same shape as LoadAvailableBatches. The batch id is 0,
        /// both dates are null, CmE is 0 and cvm holds gZv. Quantity is clamped to at least 1 and
        /// cost to at least 0. Example: qty -2 becomes 1 and cost -5 becomes 0.
        /// </summary>
        public DataTable CreatePurchaseBatchSeed(int itemUnitId, int storeId, decimal qty, decimal unitCost, long sourceRefType, int sourceRefId)
        {
            var dt = CreateBatchSeedTable();
            var row = dt.NewRow();
            row[Localization2.UiStrings.cFD()] = 0;
            // The batch number comes from a database query made at this moment.
            row[Localization2.UiStrings.awQ()] = GenerateNextBatchNo(itemUnitId, storeId);
            row[Localization2.UiStrings.cvk()] = DBNull.Value;
            row[Localization2.UiStrings.cvL()] = DBNull.Value;
            row[Localization2.UiStrings.CmE()] = 0m;
            row[Localization2.UiStrings.gZV()] = qty <= 0 ? 1m : qty;
            row[Localization2.UiStrings.ckc()] = unitCost < 0 ? 0m : unitCost;
            row[Localization2.UiStrings.gZW()] = false;
            row[Localization2.UiStrings.cvm()] = Localization2.UiStrings.gZv();
            dt.Rows.Add(row);
            return dt;
        }

        /// <summary>
        /// The prefix is the HMA format applied to the unit id. The scalar from the query is used
        /// as the next sequence number as it stands, with null or DBNull giving 1. The number is
        /// then formatted with the CBV format string and appended to the prefix.
        /// </summary>
        public string GenerateNextBatchNo(int itemUnitId, int storeId)
        {
            string prefix = string.Format(Localization2.UiStrings.HMA(), itemUnitId);
            try
            {
                object maxBatchNo = _db.ExecuteScalar(Localization2.UiStrings.HNh(),
                    new MySqlParameter(Localization2.UiStrings.bqK(), prefix),
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId));
                int nextSequence = maxBatchNo == null || maxBatchNo == DBNull.Value ? 1 : Convert.ToInt32(maxBatchNo);
                return prefix + nextSequence.ToString(Localization2.UiStrings.CBV());
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex, Localization2.UiStrings.HNI(),
                    Localization2.UiStrings.HmO(),
                    Localization2.UiStrings.HNi() + itemUnitId + Localization2.UiStrings.HNJ(),
                    Localization2.UiStrings.HNj(),
                    DaqiqErrorCategory.Inventory,
                    Localization2.UiStrings.cFc(),
                    itemUnitId.ToString());
            }
        }

        /// <summary>
        /// Costs are cached per unit and store for only 15 seconds, far shorter than the other
        /// caches. A non-positive unit id returns 0 without caching.
        /// </summary>
        public decimal ResolveCurrentUnitCost(int itemUnitId, int storeId)
        {
            if (itemUnitId <= 0)
                return 0m;

            string cacheKey = itemUnitId.ToString() + Localization2.UiStrings.kc() + storeId.ToString();
            if (_unitCostCache.TryGetValue(cacheKey, out var cachedCost)
                && (DateTime.UtcNow - cachedCost.CachedAt) < TimeSpan.FromSeconds(15))
            {
                return cachedCost.Cost;
            }

            // The costing engine is consulted first, but only for a positive store and only when
            // it is enabled. Its result is used only if positive. Exceptions from it are not
            // wrapped, because this call sits outside the try.
            if (ItemCostingEngine.IsEnabled() && storeId > 0)
            {
                var snapshotCost = ItemCostingEngine.GetCurrentUnitCost(itemUnitId, storeId);
                if (snapshotCost > 0)
                {
                    _unitCostCache[cacheKey] = (snapshotCost, DateTime.UtcNow);
                    return snapshotCost;
                }
            }

            try
            {
                // The traditional cost is cached even when it is 0, so repeat calls within 15
                // seconds do not query again.
                var unitCost = DaqiqTraditionalCostService.ResolveUnitCost(itemUnitId, storeId);
                _unitCostCache[cacheKey] = (unitCost, DateTime.UtcNow);
                return unitCost;
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex, Localization2.UiStrings.HNK(),
                    Localization2.UiStrings.HmO(),
                    Localization2.UiStrings.hR() + itemUnitId + Localization2.UiStrings.BbN() + storeId + Localization2.UiStrings.HNk(),
                    Localization2.UiStrings.aZE(),
                    DaqiqErrorCategory.Inventory,
                    Localization2.UiStrings.hs(),
                    itemUnitId.ToString());
            }
        }

        /// <summary>
        /// Runs a scalar query on every call and uses neither the behavior cache nor any other
        /// cache. A null result reads as false.
        /// </summary>
        public bool IsRawMaterialUnit(int itemUnitId)
        {
            if (itemUnitId <= 0)
                return false;

            try
            {
                return GetBool(_db.ExecuteScalar(
                    Localization2.UiStrings.HNL(),
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId)));
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex, Localization2.UiStrings.HNl(),
                    Localization2.UiStrings.HmO(),
                    Localization2.UiStrings.HNM() + itemUnitId + Localization2.UiStrings.HNm(),
                    Localization2.UiStrings.aZE(),
                    DaqiqErrorCategory.Accounting,
                    Localization2.UiStrings.hs(),
                    itemUnitId.ToString());
            }
        }

        /// <summary>
        /// A blank code returns defaultValue without a lookup. The lock is held only while reading
        /// and writing the cache, not during the query, so concurrent misses on the same code may
        /// each query the database.
        /// </summary>
        public int ResolveAccountIdByCode(string accountCode, int defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
                return defaultValue;

            lock (AccountCodeCacheLock)
            {
                if (AccountCodeCache.TryGetValue(accountCode.Trim(), out var cached) && IsFresh(cached.CachedAt))
                    return cached.AccountId > 0 ? cached.AccountId : defaultValue;
            }

            try
            {
                object result = _db.ExecuteScalar(
                    Localization2.UiStrings.HNN(),
                    new MySqlParameter(Localization2.UiStrings.eQc(), accountCode.Trim()));

                if (result != null && result != DBNull.Value)
                {
                    int value = Convert.ToInt32(result);
                    lock (AccountCodeCacheLock)
                    {
                        AccountCodeCache[accountCode.Trim()] = (value, DateTime.UtcNow);
                    }
                    return value;
                }

                // Records the miss as 0, so the next lookup of the same code within the TTL
                // returns defaultValue from the cache.
                lock (AccountCodeCacheLock)
                {
                    AccountCodeCache[accountCode.Trim()] = (0, DateTime.UtcNow);
                }
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex, Localization2.UiStrings.HNn(),
                    Localization2.UiStrings.HmO(),
                    Localization2.UiStrings.HNO() + accountCode.Trim() + Localization2.UiStrings.HNo(),
                    Localization2.UiStrings.aZE(),
                    DaqiqErrorCategory.Accounting,
                    Localization2.UiStrings.BAc(),
                    accountCode.Trim());
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns 30 when the item id is not positive, the table or its GBo column is missing, or
        /// the stored value is not positive.
        /// </summary>
        private int ResolveDefaultExpiryAlertDays(int itemId)
        {
            if (itemId <= 0 || !TableExists(Localization2.UiStrings.eDP()) || !TableColumnExists(Localization2.UiStrings.eDP(), Localization2.UiStrings.GBo()))
                return 30;

            try
            {
                int days = GetInt(_db.ExecuteScalar(Localization2.UiStrings.HNP(),
                    new MySqlParameter(Localization2.UiStrings.CvC(), itemId)));
                return days <= 0 ? 30 : days;
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex, Localization2.UiStrings.HNp(),
                    Localization2.UiStrings.HmO(),
                    Localization2.UiStrings.HNQ() + itemId + Localization2.UiStrings.HNq(),
                    Localization2.UiStrings.aZE(),
                    DaqiqErrorCategory.Inventory,
                    Localization2.UiStrings.eDP(),
                    itemId.ToString());
            }
        }

        /// <summary>
        /// ExpiryStock items return true without a query. Otherwise the first existing candidate
        /// column is read for the unit, and if none of the columns exist the result is false.
        /// Errors here are not wrapped.
        /// </summary>
        private bool ResolveTracksExpiry(int itemUnitId, int itemType)
        {
            if (itemType == ItemTypePolicy.ExpiryStock) return true;
            foreach (string column in new[] {
                Localization2.UiStrings.flE(), Localization2.UiStrings.HHS(),
                Localization2.UiStrings.fle(), Localization2.UiStrings.HmS(),
                Localization2.UiStrings.Hms(), Localization2.UiStrings.HmT()
            })
            {
                if (!TableColumnExists(Localization2.UiStrings.Bav(), column))
                    continue;

                return GetBool(_db.ExecuteScalar(Localization2.UiStrings.HNR() + column + Localization2.UiStrings.HNr(),
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId)));
            }
            return false;
        }

        /// <summary>
        /// A blank name returns false without asking the probe cache.
        /// </summary>
        private bool TableExists(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                return false;

            return DaqiqSchemaProbeCache.TableExists(_db, tableName);
        }

        private bool TableColumnExists(string tableName, string columnName)
        {
            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
                return false;

            return DaqiqSchemaProbeCache.ColumnExists(_db, tableName, columnName);
        }

        /// <summary>
        /// A property, so the column probe runs every time a query is built. It yields the HNt
        /// fragment when the column exists and RP otherwise.
        /// </summary>
        private string WarrantyPolicySelect =>
            TableColumnExists(Localization2.UiStrings.Bav(), Localization2.UiStrings.Hmp()) ? Localization2.UiStrings.HNt() : Localization2.UiStrings.RP();

        /// <summary>
        /// Shared column layout for the batch tables, so available batches and purchase seeds
        /// always have the same columns and types.
        /// </summary>
        private static DataTable CreateBatchSeedTable()
        {
            return new DataTable(Localization2.UiStrings.HNU())
            {
                Columns =
                {
                    { Localization2.UiStrings.cFD(), typeof(int) },
                    { Localization2.UiStrings.awQ(), typeof(string) },
                    { Localization2.UiStrings.cvk(), typeof(DateTime) },
                    { Localization2.UiStrings.cvL(), typeof(DateTime) },
                    { Localization2.UiStrings.CmE(), typeof(decimal) },
                    { Localization2.UiStrings.gZV(), typeof(decimal) },
                    { Localization2.UiStrings.ckc(), typeof(decimal) },
                    { Localization2.UiStrings.gZW(), typeof(bool) },
                    { Localization2.UiStrings.cvm(), typeof(string) }
                }
            };
        }

        /// <summary>
        /// Null and DBNull become 0. Convert.ToInt32 rounds fractional numbers to the nearest even
        /// value (2.5 gives 2), and it throws on text that is not numeric or values out of range.
        /// </summary>
        private static int GetInt(object val)
        {
            return val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val);
        }

        private static string GetString(object val)
        {
            // Values are trimmed, so text that is only spaces becomes an empty string.
            return val == null || val == DBNull.Value ? string.Empty : Convert.ToString(val).Trim();
        }

        /// <summary>
        /// Conversion checks run in order: null or DBNull, a bool, a byte array that is true if any
        /// byte is non-zero, numeric text that is true if non-zero, bool text, and finally three
        /// literal words compared case-insensitively. Examples: "0.0" gives false, "2" gives true
        /// and "True" gives true. Anything else gives false.
        /// </summary>
        private static bool GetBool(object val)
        {
            if (val == null || val == DBNull.Value)
                return false;
            if (val is bool boolValue)
                return boolValue;

            if (val is byte[] bytes)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (bytes[i] != 0)
                        return true;
                }

                return false;
            }

            var text = Convert.ToString(val, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();
            // The parse uses the invariant culture, so the result does not depend on the machine's
            // regional settings. NumberStyles.Any also accepts signs, separators and currency
            // symbols.
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue))
                return decimalValue != 0;

            if (bool.TryParse(text, out var parsedValue))
                return parsedValue;

            return text.Equals(Localization2.UiStrings.HAE(), StringComparison.OrdinalIgnoreCase)
                || text.Equals(Localization2.UiStrings.CZa(), StringComparison.OrdinalIgnoreCase)
                || text.Equals(Localization2.UiStrings.Bzz(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps a database null as null instead of collapsing it to false.
        /// </summary>
        private static bool? GetNullableBool(object val)
        {
            if (val == null || val == DBNull.Value) return null;
            return GetBool(val);
        }

        private static decimal GetDecimal(object val)
        {
            // Convert.ToDecimal throws on text that is not numeric.
            return val == null || val == DBNull.Value ? 0m : Convert.ToDecimal(val);
        }

        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// The snapshot is taken at construction, so invalidations that happened before this
        /// instance existed do not trigger a needless clear on its first use.
        /// </summary>
        private int _observedBehaviorCacheGeneration = System.Threading.Volatile.Read(ref BehaviorCacheGeneration);
        /// <summary>
        /// Keyed by item unit id. Both Resolve and PreloadBehaviors write here, and both check
        /// freshness against BehaviorCacheTtl.
        /// </summary>
        private readonly Dictionary<int, (ResolvedInvoiceItemBehavior Behavior, DateTime CachedAt)> _behaviorCache = new Dictionary<int, (ResolvedInvoiceItemBehavior, DateTime)>();
        /// <summary>
        /// Keys are the parent id, type and composition id joined with kc and compared ordinally.
        /// </summary>
        private readonly Dictionary<string, (List<ResolvedCompositionLine> Lines, DateTime CachedAt)> _compLinesCache = new Dictionary<string, (List<ResolvedCompositionLine>, DateTime)>(StringComparer.Ordinal);
        private readonly Dictionary<string, (decimal Qty, DateTime CachedAt)> _outputQtyCache = new Dictionary<string, (decimal, DateTime)>(StringComparer.Ordinal);
        /// <summary>
        /// Keys are the unit id and store id joined with kc. Entries are read against a 15-second
        /// window rather than BehaviorCacheTtl.
        /// </summary>
        private readonly Dictionary<string, (decimal Cost, DateTime CachedAt)> _unitCostCache = new Dictionary<string, (decimal, DateTime)>(StringComparer.Ordinal);
        private readonly Dictionary<string, (ResolvedCompositionHeader Header, DateTime CachedAt)> _compHeaderCache = new Dictionary<string, (ResolvedCompositionHeader, DateTime)>(StringComparer.Ordinal);
    }
}
