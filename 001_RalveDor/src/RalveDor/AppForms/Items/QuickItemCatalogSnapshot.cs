/*
 * Loads an in-memory copy of the catalog through the static Load call: active category, unit,
 * store, cost-center and account ids, plus items, item units and barcodes. Lookups and existence
 * checks are then answered from it without going back to the database. Per-unit price details are
 * the exception: EnsureDetails and GetDetail fetch them lazily in chunks and cache them under a
 * lock. RegisterItem, RegisterBarcode and MarkHasMovement let callers fold their own writes into
 * the copy, so later checks see them. Barcode indexing also tracks the largest all-digit barcode,
 * which NextNumericBarcodeSeed builds on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Items
{
    public sealed class QuickItemCatalogSnapshot : IItemEditorDbChecks
    {
        /// <summary>
        /// Largest number of ids bound into one IN (...) query. For example, 1000 pending ids
        /// become queries of 400, 400 and 200.
        /// </summary>
        private const int DetailChunk = 400;
        private readonly RalveDor.Classes.DatabaseAccess _db;

        private readonly HashSet<int> _categories = new HashSet<int>();
        private readonly HashSet<int> _units = new HashSet<int>();
        private readonly HashSet<int> _stores = new HashSet<int>();
        private readonly HashSet<int> _accounts = new HashSet<int>();
        private readonly HashSet<int> _costCenters = new HashSet<int>();
        /// <summary>
        /// Maps an account code to its id. The first active row read for a code wins, and later
        /// duplicates are ignored.
        /// </summary>
        private readonly Dictionary<string, int> _accountByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, ItemInfo> _items = new Dictionary<int, ItemInfo>();
        /// <summary>
        /// Keys are produced by NormalizeName. Both Name and LatinName of each loaded item are
        /// indexed, so a lookup can match either one.
        /// </summary>
        private readonly Dictionary<string, List<int>> _itemsByName = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _itemsByCode = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a trimmed barcode to item unit ids. One barcode can map to several units, and
        /// IsBarcodeUsedGlobally relies on that to detect sharing.
        /// </summary>
        private readonly Dictionary<string, List<int>> _unitsByBarcode = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, UnitInfo> _unitsById = new Dictionary<int, UnitInfo>();
        /// <summary>
        /// Lazily filled per-unit details. This is the only map read and written under _sync.
        /// </summary>
        private readonly Dictionary<int, UnitDetail> _details = new Dictionary<int, UnitDetail>();
        private readonly object _sync = new object();
        /// <summary>
        /// Largest all-digit barcode by ordinal string comparison. It stays empty until one is
        /// indexed, and NextNumericBarcodeSeed then uses its fixed fallback.
        /// </summary>
        private string _maxNumericBarcode = string.Empty;

        private QuickItemCatalogSnapshot(RalveDor.Classes.DatabaseAccess db) { _db = db; }

        /// <summary>
        /// Order matters: items must be in _items before LoadItemAccounts and LoadUnits run,
        /// because both look items up there. LoadedAt is stamped only after every step succeeds.
        /// </summary>
        public static QuickItemCatalogSnapshot Load(RalveDor.Classes.DatabaseAccess db)
        {
            if (db == null) throw new ArgumentNullException("db");
            var snapshot = new QuickItemCatalogSnapshot(db);
            snapshot.LoadIdSet("SELECT CategoryId FROM Category WHERE IsActive = 1;", snapshot._categories);
            snapshot.LoadIdSet("SELECT UnitId FROM Unit WHERE IsActive = 1;", snapshot._units);
            snapshot.LoadIdSet("SELECT StoreId FROM Store WHERE IsActive = 1;", snapshot._stores);
            snapshot.LoadIdSet("SELECT CostCenterId FROM CostCenter WHERE IsActive = 1;", snapshot._costCenters);
            snapshot.LoadAccounts();
            snapshot.LoadItems();
            snapshot.LoadItemAccounts();
            snapshot.LoadUnits();
            snapshot.LoadAdditionalBarcodes();
            snapshot.LoadOpeningYearState();
            snapshot.LoadedAt = DateTime.Now;
            return snapshot;
        }

        private void LoadIdSet(string sql, HashSet<int> target)
        {
            foreach (DataRow row in _db.GetData(sql, null).Rows)
            {
                int id = ToInt(row[0]);
                // ToInt turns NULL into 0, so NULL, zero and negative ids are all dropped.
                if (id > 0) target.Add(id);
            }
        }

        private void LoadAccounts()
        {
            foreach (DataRow row in _db.GetData("SELECT AccountId, Code FROM Account WHERE IsActive = 1;", null).Rows)
            {
                int id = ToInt(row["AccountId"]);
                if (id <= 0) continue;
                _accounts.Add(id);
                string code = ToText(row["Code"]);
                if (code.Length > 0 && !_accountByCode.ContainsKey(code)) _accountByCode[code] = id;
            }
        }

        private void LoadItems()
        {
            foreach (DataRow row in _db.GetData(
                "SELECT ItemId, Name, LatinName, Code, CategoryId, ItemType, IsActive, UseLatinAsDefault FROM Item;", null).Rows)
            {
                var item = new ItemInfo
                {
                    ItemId = ToInt(row["ItemId"]),
                    Name = ToText(row["Name"]),
                    LatinName = ToText(row["LatinName"]),
                    Code = ToText(row["Code"]),
                    CategoryId = ToInt(row["CategoryId"]),
                    ItemType = ToInt(row["ItemType"]),
                    IsActive = ToInt(row["IsActive"]) != 0,
                    UseLatinAsDefault = ToInt(row["UseLatinAsDefault"]) != 0
                };
                // A non-positive id is skipped after conversion, so that row reaches none of the
                // indexes.
                if (item.ItemId <= 0) continue;
                // A repeated ItemId replaces the earlier ItemInfo. Name and code index entries
                // added for the earlier row stay in place.
                _items[item.ItemId] = item;
                AddName(item.Name, item.ItemId);
                AddName(item.LatinName, item.ItemId);
                string code = (item.Code ?? string.Empty).Trim();
                if (code.Length > 0) Add(_itemsByCode, code, item.ItemId);
            }
        }

        private void LoadItemAccounts()
        {
            foreach (DataRow row in _db.GetData(
                "SELECT ItemId, RevenueAccountId, ExpenseAccountId, CostCenterId, RawMaterialInventoryAccountId, IsActive FROM ItemAccountSettings;", null).Rows)
            {
                ItemInfo item;
                // Settings whose item was not loaded are ignored. For items without a row, these
                // fields stay 0 or false, and HasAccountSettings tells callers whether a row
                // existed.
                if (!_items.TryGetValue(ToInt(row["ItemId"]), out item)) continue;
                item.HasAccountSettings = true;
                item.RevenueAccountId = ToInt(row["RevenueAccountId"]);
                item.ExpenseAccountId = ToInt(row["ExpenseAccountId"]);
                item.CostCenterId = ToInt(row["CostCenterId"]);
                item.RawMaterialInventoryAccountId = ToInt(row["RawMaterialInventoryAccountId"]);
                item.AccountsActive = ToInt(row["IsActive"]) != 0;
            }
        }

        private void LoadUnits()
        {
            foreach (DataRow row in _db.GetData(
                "SELECT ItemUnitId, ItemId, UnitId, Barcode, IsDefault FROM ItemUnit;", null).Rows)
            {
                var unit = new UnitInfo
                {
                    ItemUnitId = ToInt(row["ItemUnitId"]),
                    ItemId = ToInt(row["ItemId"]),
                    UnitId = ToInt(row["UnitId"]),
                    Barcode = ToText(row["Barcode"]),
                    IsDefault = ToInt(row["IsDefault"]) != 0
                };
                if (unit.ItemUnitId <= 0) continue;
                _unitsById[unit.ItemUnitId] = unit;

                ItemInfo item;
                // A unit flagged IsDefault becomes the item's default. The first unit row read
                // stands in only until a flagged one is read, for items with no flagged unit.
                if (_items.TryGetValue(unit.ItemId, out item) && (item.DefaultItemUnitId <= 0 || unit.IsDefault))
                    item.DefaultItemUnitId = unit.ItemUnitId;

                // Every unit's barcode is indexed, including units whose item was not loaded.
                AddBarcode(unit.Barcode, unit.ItemUnitId);
            }
        }

        private void LoadAdditionalBarcodes()
        {
            // Barcodes of units referenced by store movements. AddBarcode skips pairs already
            // indexed by LoadUnits and drops blank barcodes.
            foreach (DataRow row in _db.GetData(
                "SELECT DISTINCT iu.ItemUnitId, iu.Barcode FROM StoreMovement sm JOIN ItemUnit iu ON iu.ItemUnitId = sm.ItemUnitRef WHERE sm.ItemUnitRef IS NOT NULL AND sm.ItemUnitRef > 0;", null).Rows)
            {
                AddBarcode(ToText(row["Barcode"]), ToInt(row["ItemUnitId"]));
            }
        }

        private void LoadOpeningYearState()
        {
            int y;
            string msg;
            // Only a failure is recorded. OpeningYearRefusal stays null when an open fiscal year
            // covers today, and a blank failure message is replaced with a fixed text.
            if (!new FiscalYear().TryGetOpenFiscalYearIdForDate(DateTime.Today, out y, out msg))
                OpeningYearRefusal = string.IsNullOrWhiteSpace(msg) ? "لا توجد سنة مالية مفتوحة." : msg;
        }

        private void AddName(string name, int itemId)
        {
            // A name that normalizes to empty is not indexed.
            string key = BulkQuickItemSaveService.NormalizeName(name);
            if (key.Length == 0) return;
            List<int> ids;
            if (!_itemsByName.TryGetValue(key, out ids))
            {
                ids = new List<int>(1);
                _itemsByName[key] = ids;
            }
            // Each id is kept once per key. For example, an item whose Name and LatinName
            // normalize alike is listed once.
            if (!ids.Contains(itemId)) ids.Add(itemId);
        }

        private void AddBarcode(string barcode, int itemUnitId)
        {
            // Keys are trimmed, and the lookup methods trim too, so " 123 " and "123" are the same
            // key.
            string key = (barcode ?? string.Empty).Trim();
            if (key.Length == 0 || itemUnitId <= 0) return;
            List<int> ids;
            if (!_unitsByBarcode.TryGetValue(key, out ids))
            {
                ids = new List<int>(1);
                _unitsByBarcode[key] = ids;
            }
            if (!ids.Contains(itemUnitId)) ids.Add(itemUnitId);
            // Any all-digit barcode indexed here can raise the maximum, whether it came from
            // loading or from RegisterItem and RegisterBarcode. NextNumericBarcodeSeed therefore
            // reflects registered barcodes as well.
            if (key.All(char.IsDigit) && string.CompareOrdinal(key, _maxNumericBarcode) > 0) _maxNumericBarcode = key;
        }

        /// <summary>
        /// Same per-key dedup as AddName and AddBarcode, for maps whose keys the caller has already
        /// trimmed.
        /// </summary>
        private static void Add(Dictionary<string, List<int>> map, string key, int itemId)
        {
            List<int> ids;
            if (!map.TryGetValue(key, out ids))
            {
                ids = new List<int>(1);
                map[key] = ids;
            }
            if (!ids.Contains(itemId)) ids.Add(itemId);
        }

        /// <summary>
        /// Null when an open fiscal year was found at load time; otherwise it holds the message to
        /// show.
        /// </summary>
        public string OpeningYearRefusal { get; private set; }
        public DateTime LoadedAt { get; private set; }
        public int ItemCount { get { return _items.Count; } }

        public ItemInfo GetItem(int itemId)
        {
            ItemInfo item;
            return _items.TryGetValue(itemId, out item) ? item : null;
        }

        public UnitInfo GetUnit(int itemUnitId)
        {
            UnitInfo unit;
            return _unitsById.TryGetValue(itemUnitId, out unit) ? unit : null;
        }

        public string ItemNameOf(int itemId)
        {
            ItemInfo item = GetItem(itemId);
            // An unknown id yields a label that contains the id in invariant digits, rather than
            // null.
            return item == null ? "صنف #" + itemId.ToString(CultureInfo.InvariantCulture) : item.Name;
        }

        public int DefaultUnitOf(int itemId)
        {
            ItemInfo item = GetItem(itemId);
            // 0 means the item is unknown or no unit was recorded for it.
            return item == null ? 0 : item.DefaultItemUnitId;
        }

        public UnitInfo FindUnitByBarcode(string barcode)
        {
            string key = (barcode ?? string.Empty).Trim();
            if (key.Length == 0) return null;
            List<int> ids;
            // When several units share a barcode, the first one indexed is returned.
            return _unitsByBarcode.TryGetValue(key, out ids) && ids.Count > 0 ? GetUnit(ids[0]) : null;
        }

        public List<int> FindItemsByCode(string code)
        {
            string key = (code ?? string.Empty).Trim();
            List<int> ids;
            // A hit returns the live index list, so a caller that changes it changes the snapshot.
            // A miss or a blank code returns a new empty list.
            return key.Length > 0 && _itemsByCode.TryGetValue(key, out ids) ? ids : new List<int>();
        }

        public List<int> FindItemsByName(string name)
        {
            string key = BulkQuickItemSaveService.NormalizeName(name);
            List<int> ids;
            return key.Length > 0 && _itemsByName.TryGetValue(key, out ids) ? ids : new List<int>();
        }

        public int ResolveAccountIdByCode(string code)
        {
            int id;
            string key = (code ?? string.Empty).Trim();
            // 0 means the code is blank or unknown. Codes match case-insensitively.
            return key.Length > 0 && _accountByCode.TryGetValue(key, out id) ? id : 0;
        }

        public string NextNumericBarcodeSeed()
        {
            // With no numeric barcode indexed, the fixed seed is returned. Otherwise it returns
            // the value IncBarcode gives for the largest one.
            return string.IsNullOrEmpty(_maxNumericBarcode) ? "2000000000001" : BulkQuickItemSaveService.IncBarcode(_maxNumericBarcode);
        }

        public HashSet<string> CopyBarcodeSet()
        {
            // Returns a copy, so callers can add to it without touching the index.
            return new HashSet<string>(_unitsByBarcode.Keys, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the cache under the lock, loads outside it through EnsureDetails, then reads
        /// again. If the database has no row for the id, null is returned and the id is queried
        /// again on the next call.
        /// </summary>
        public UnitDetail GetDetail(int itemUnitId)
        {
            if (itemUnitId <= 0) return null;
            lock (_sync)
            {
                UnitDetail detail;
                if (_details.TryGetValue(itemUnitId, out detail)) return detail;
            }
            EnsureDetails(new[] { itemUnitId });
            lock (_sync)
            {
                UnitDetail detail;
                return _details.TryGetValue(itemUnitId, out detail) ? detail : null;
            }
        }

        public void EnsureDetails(IEnumerable<int> itemUnitIds)
        {
            if (itemUnitIds == null) return;
            List<int> ids;
            lock (_sync)
            {
                // ToList runs inside the lock, so the NeedsDetail filter sees a stable cache.
                // Non-positive, already cached and repeated ids are dropped.
                ids = itemUnitIds.Where(NeedsDetail).Distinct().ToList();
            }
            if (ids.Count == 0) return;

            for (var offset = 0; offset < ids.Count; offset += DetailChunk)
            {
                List<int> chunk = ids.Skip(offset).Take(DetailChunk).ToList();
                var parameters = new MySqlParameter[chunk.Count];
                var names = new string[chunk.Count];
                for (var i = 0; i < chunk.Count; i++)
                {
                    // Names run @id0 to @idN-1 per chunk. Only these names are joined into the
                    // SQL, and the ids themselves are bound as Int32 parameters.
                    names[i] = "@id" + i.ToString(CultureInfo.InvariantCulture);
                    parameters[i] = new MySqlParameter(names[i], MySqlDbType.Int32) { Value = chunk[i] };
                }

                // HasAnyMovement is worked out per unit by an EXISTS over StoreMovement.
                DataTable table = _db.GetData(
                    "SELECT ItemUnitId, ItemUnitRef, UnitFactor, PurPrice, Sale1, Sale2, Sale3, Sale4, " +
                    "CASE WHEN EXISTS (SELECT 1 FROM StoreMovement sm WHERE sm.ItemUnitRef = it.ItemUnitId LIMIT 1) THEN 1 ELSE 0 END AS HasAnyMovement " +
                    "FROM ItemUnit it WHERE ItemUnitId IN (" + string.Join(",", names) + ");", parameters);

                // The query runs outside the lock. Two threads may fetch the same ids, and the
                // later write simply replaces the earlier entry.
                lock (_sync)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        // Every field takes the row value, so a NULL UnitFactor becomes 0 here,
                        // not the class default of 1.
                        _details[ToInt(row["ItemUnitId"])] = new UnitDetail
                        {
                            ItemUnitRef = ToLong(row["ItemUnitRef"]),
                            UnitFactor = ToDecimal(row["UnitFactor"]),
                            PurPrice = ToDecimal(row["PurPrice"]),
                            Sale1 = ToDecimal(row["Sale1"]),
                            Sale2 = ToDecimal(row["Sale2"]),
                            Sale3 = ToDecimal(row["Sale3"]),
                            Sale4 = ToDecimal(row["Sale4"]),
                            HasAnyMovement = ToInt(row["HasAnyMovement"]) != 0
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Adds a newly saved item to the indexes so later checks see it. Only Name is indexed
        /// because LatinName is empty, no account settings are set, and a unit is recorded only
        /// when defaultUnitId is positive.
        /// </summary>
        internal void RegisterItem(int itemId, string name, string code, int categoryId, int itemType, int defaultUnitId, int unitId, string barcode)
        {
            if (itemId <= 0) return;
            var item = new ItemInfo
            {
                ItemId = itemId,
                Name = name ?? string.Empty,
                LatinName = string.Empty,
                Code = code ?? string.Empty,
                CategoryId = categoryId,
                ItemType = itemType,
                IsActive = true,
                DefaultItemUnitId = defaultUnitId
            };
            // Replaces any existing entry for the same itemId.
            _items[itemId] = item;
            AddName(item.Name, itemId);
            if (!string.IsNullOrWhiteSpace(code)) Add(_itemsByCode, code.Trim(), itemId);

            if (defaultUnitId > 0)
            {
                _unitsById[defaultUnitId] = new UnitInfo
                {
                    ItemUnitId = defaultUnitId,
                    ItemId = itemId,
                    UnitId = unitId,
                    Barcode = (barcode ?? string.Empty).Trim(),
                    IsDefault = true
                };
                AddBarcode(barcode, defaultUnitId);
            }
        }

        internal void RegisterBarcode(string barcode, int itemUnitId)
        {
            AddBarcode(barcode, itemUnitId);
        }

        internal void MarkHasMovement(int itemUnitId)
        {
            if (itemUnitId <= 0) return;
            lock (_sync)
            {
                UnitDetail detail;
                // A placeholder created here has zero prices and a factor of 1. NeedsDetail treats
                // it as cached, so EnsureDetails will not fetch that unit's row afterwards.
                if (_details.TryGetValue(itemUnitId, out detail)) detail.HasAnyMovement = true;
                else _details[itemUnitId] = new UnitDetail { HasAnyMovement = true };
            }
        }

        public bool IsBarcodeUsedGlobally(string barcode, int exceptItemUnitId)
        {
            string key = (barcode ?? string.Empty).Trim();
            if (key.Length == 0) return false;

            List<int> ids;
            if (!_unitsByBarcode.TryGetValue(key, out ids)) return false;
            // Returns true if any other unit uses the barcode. Passing the caller's own unit id
            // excludes it: a barcode mapped only to unit 7 counts as free when exceptItemUnitId is
            // 7.
            return ids.Any(id => id != exceptItemUnitId);
        }

        public bool CategoryExists(int categoryId)
        {
            return categoryId > 0 && _categories.Contains(categoryId);
        }

        public bool IsItemCodeUsed(string code, int exceptItemId)
        {
            string key = (code ?? string.Empty).Trim();
            if (key.Length == 0) return false;

            List<int> ids;
            if (!_itemsByCode.TryGetValue(key, out ids)) return false;
            // Same exclusion rule as IsBarcodeUsedGlobally, applied to item ids and trimmed,
            // case-insensitive codes.
            return ids.Any(id => id != exceptItemId);
        }

        public bool UnitExists(int unitId)
        {
            return unitId > 0 && _units.Contains(unitId);
        }

        public bool StoreExists(int storeId)
        {
            return storeId > 0 && _stores.Contains(storeId);
        }

        public bool AccountExists(int accountId)
        {
            return accountId > 0 && _accounts.Contains(accountId);
        }

        public bool CostCenterExists(int costCenterId)
        {
            return costCenterId > 0 && _costCenters.Contains(costCenterId);
        }

        public bool ItemUnitExists(int itemUnitId)
        {
            // Checks loaded and registered item units, not the Unit table.
            return itemUnitId > 0 && _unitsById.ContainsKey(itemUnitId);
        }

        private static int ToInt(object value)
        {
            // Only null and DBNull become 0. Any other value that Convert cannot turn into an int
            // throws.
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        private static long ToLong(object value)
        {
            return value == null || value == DBNull.Value ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        private static decimal ToDecimal(object value)
        {
            return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        private static string ToText(object value)
        {
            // NULL becomes empty and all text is trimmed, so this helper never returns null.
            return value == null || value == DBNull.Value ? string.Empty : (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
        }

        private bool NeedsDetail(int itemUnitId)
        {
            return itemUnitId > 0 && !_details.ContainsKey(itemUnitId);
        }

        /// <summary>
        /// Mutable record of an Item row. LoadItemAccounts fills the account fields, and LoadUnits
        /// fills DefaultItemUnitId.
        /// </summary>
        public sealed class ItemInfo
        {
            public int ItemId { get; set; }
            public string Name { get; set; }
            public string LatinName { get; set; }
            public bool UseLatinAsDefault { get; set; }
            public string Code { get; set; }
            public int CategoryId { get; set; }
            public int ItemType { get; set; }
            public bool IsActive { get; set; }
            public int DefaultItemUnitId { get; set; }
            public bool HasAccountSettings { get; set; }
            public int RevenueAccountId { get; set; }
            public int ExpenseAccountId { get; set; }
            public int CostCenterId { get; set; }
            public int RawMaterialInventoryAccountId { get; set; }
            public bool AccountsActive { get; set; }
        }

        public sealed class UnitInfo
        {
            public int ItemUnitId { get; set; }
            public int ItemId { get; set; }
            public int UnitId { get; set; }
            public string Barcode { get; set; }
            public bool IsDefault { get; set; }
        }

        public sealed class UnitDetail
        {
            public long ItemUnitRef { get; set; }
            /// <summary>
            /// Defaults to 1 for placeholders made by MarkHasMovement. Rows read from the database
            /// set it explicitly.
            /// </summary>
            public decimal UnitFactor { get; set; } = 1m;
            public decimal PurPrice { get; set; }
            public decimal Sale1 { get; set; }
            public decimal Sale2 { get; set; }
            public decimal Sale3 { get; set; }
            public decimal Sale4 { get; set; }
            public bool HasAnyMovement { get; set; }
        }
    }
}
