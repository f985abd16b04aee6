/*
 * Loads, caches and changes measure data for items, such as their spec, units, pack factors and
 * stock balances, against the MySQL database. GetByItem, GetByItemUnit and GetByItemUnits share
 * two dictionaries guarded by one lock: item id to a timestamped item record, and item unit id to
 * item id. Loading checks the spec query first and only then queries the header and unit rows,
 * either on a DatabaseAccess or inside a caller's MySqlTransaction through the CreateQuery
 * adapters. Writes (SaveSpec, DeleteSpec, ConfirmPackFactors) refuse spec changes that conflict
 * with recorded movements. Only ConfirmPackFactors clears the item's cache afterwards.
 */
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppClasses.Items.Measure
{
    public static class MeasureItemService
    {
        /// <summary>
        /// Cache record for one item; Info may be null, which caches the fact that the item has no
        /// measure data so repeated lookups skip the database until the entry expires.
        /// </summary>
        private sealed class CacheEntry
        {
            public MeasureItemInfo Info;
            public DateTime AtUtc;
        }

        /// <summary>
        /// Guards both ByItem and ItemByUnit; every read and write of either dictionary in this
        /// class takes this lock, but database calls are made outside it.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Dictionary<int, CacheEntry> ByItem =
            new Dictionary<int, CacheEntry>();
        /// <summary>
        /// Maps item unit id to item id; unlike ByItem these entries carry no timestamp and stay
        /// until Invalidate or InvalidateAll removes them.
        /// </summary>
        private static readonly Dictionary<int, int> ItemByUnit =
            new Dictionary<int, int>();
        /// <summary>
        /// Age limit for ByItem entries only; an entry stored at 10:00:00 UTC is served until just
        /// before 10:01:00 and reloaded after that.
        /// </summary>
        private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);

        public const string PackFactorPermissionKey = "FrmItemsAdd";

        static MeasureItemService()
        {
            // Hands InvalidateAll to MelroliaDatabaseContext under the key from KQS(), so that
            // class can clear both caches through this callback.
            MelroliaDatabaseContext.Register(
                Localization2.UiStrings.KQS(),
                new Action(InvalidateAll));
        }

        /// <summary>
        /// Clears both dictionaries in one locked step so no reader sees an item entry without its
        /// unit mappings or the reverse.
        /// </summary>
        public static void InvalidateAll()
        {
            lock (Sync)
            {
                ByItem.Clear();
                ItemByUnit.Clear();
            }
        }

        /// <summary>
        /// Drops one item's cached record and every unit mapping that points to it, then asks
        /// MeasureModuleGate to drop its own cached state.
        /// </summary>
        public static void Invalidate(int itemId)
        {
            lock (Sync)
            {
                ByItem.Remove(itemId);
                // The matching keys are copied with ToList first, because removing from a
                // Dictionary while enumerating it would throw.
                foreach (var k in ItemByUnit
                    .Where(p => p.Value == itemId)
                    .Select(p => p.Key)
                    .ToList())
                {
                    ItemByUnit.Remove(k);
                }
            }

            // Called after the lock is released, so the gate's own work never runs while Sync is
            // held.
            MeasureModuleGate.InvalidateCache();
        }

        /// <summary>
        /// Returns the item's measure record from cache when it is younger than Ttl, otherwise
        /// loads it on a new connection and caches the result, including a null result.
        /// Non-positive ids and a missing schema give null without touching the cache.
        /// </summary>
        public static MeasureItemInfo GetByItem(int itemId)
        {
            if (itemId <= 0 || !MeasureModuleGate.HasSchema())
            {
                return null;
            }

            lock (Sync)
            {
                CacheEntry e;
                // A hit returns e.Info even when it is null, so an item known to have no measure
                // data is not queried again within the 60 seconds.
                if (ByItem.TryGetValue(itemId, out e)
                    && DateTime.UtcNow - e.AtUtc < Ttl)
                {
                    return e.Info;
                }
            }

            // The load runs outside the lock; two threads missing at once may both query, and the
            // later MarkCache call simply replaces the earlier entry.
            MeasureItemInfo info;
            using (var db = new DatabaseAccess())
            {
                info = Load(db, itemId);
            }

            MarkCache(itemId, info);
            return info;
        }

        /// <summary>
        /// Resolves an item unit id to its item and returns that item's measure record. Unit to
        /// item lookups are cached in ItemByUnit; the record itself comes from GetByItem and its
        /// cache.
        /// </summary>
        public static MeasureItemInfo GetByItemUnit(int itemUnitId)
        {
            if (itemUnitId <= 0 || !MeasureModuleGate.HasSchema())
            {
                return null;
            }

            // A second gate beyond the schema check; when MeasureModuleGate.HasMeasureItems is
            // false, every unit lookup returns null without a query.
            if (!MeasureModuleGate.HasMeasureItems())
            {
                return null;
            }

            int itemId;
            lock (Sync)
            {
                if (!ItemByUnit.TryGetValue(itemUnitId, out itemId))
                {
                    // Zero marks a cache miss; TryGetValue already sets the out value to default,
                    // this makes the sentinel explicit.
                    itemId = 0;
                }
            }

            if (itemId == 0)
            {
                using (var db = new DatabaseAccess())
                {
                    DataTable dt = new DataTable();
                    db.GetData(
                        Localization2.UiStrings.KQs(),
                        new MySqlParameter[]
                        {
                            new MySqlParameter(
                                Localization2.UiStrings.ByB(),
                                itemUnitId)
                        },
                        dt);
                    // No row for the unit id means the unit is unknown, so null is returned and
                    // nothing is cached for it.
                    if (dt.Rows.Count == 0)
                    {
                        return null;
                    }

                    itemId = Convert.ToInt32(
                        dt.Rows[0][Localization2.UiStrings.bot()],
                        CultureInfo.InvariantCulture);
                    // The flag column counts as a measure item only when it holds exactly 1; 0 or
                    // any other value means not.
                    bool measureItem = Convert.ToInt32(
                        dt.Rows[0][Localization2.UiStrings.KQT()],
                        CultureInfo.InvariantCulture) == 1;
                    if (itemId <= 0)
                    {
                        return null;
                    }

                    lock (Sync)
                    {
                        // The mapping is stored even for items that are not measure items, so the
                        // next lookup for this unit skips the query.
                        ItemByUnit[itemUnitId] = itemId;
                    }

                    if (!measureItem)
                    {
                        // Stores a null record for the item, so the GetByItem call that a later
                        // lookup makes for this unit returns null from cache instead of loading
                        // it.
                        MarkCache(itemId, null);
                        return null;
                    }
                }
            }

            // Reached both on a cache hit and after a fresh lookup of a measure item; GetByItem
            // applies the TTL and loads if needed.
            return GetByItem(itemId);
        }

        /// <summary>
        /// Batch form of GetByItemUnit keyed by item unit id. Units of the same item map to the
        /// same record object, and units without measure data are left out of the result. This
        /// method does not check HasMeasureItems.
        /// </summary>
        public static Dictionary<int, MeasureItemInfo> GetByItemUnits(
            IEnumerable<int> itemUnitIds)
        {
            Dictionary<int, MeasureItemInfo> result
                = new Dictionary<int, MeasureItemInfo>();
            if (itemUnitIds == null || !MeasureModuleGate.HasSchema())
            {
                return result;
            }

            // Drops non-positive ids and duplicates before building the query; for input {5, 5,
            // -1, 7} the list becomes {5, 7}, and an empty list returns an empty dictionary with
            // no query.
            List<int> ids = itemUnitIds
                .Where(x => x > 0)
                .Distinct()
                .ToList();
            if (ids.Count == 0)
            {
                return result;
            }

            DataTable dt = new DataTable();
            using (var db = new DatabaseAccess())
            {
                // The id list is joined into the query text itself rather than passed as
                // parameters; the values are ints formatted with the invariant culture, so each is
                // plain digits with an optional minus sign.
                db.GetData(
                    Localization2.UiStrings.KQt()
                        + string.Join(
                            Localization2.UiStrings.ld(),
                            ids.Select(x => x.ToString(
                                CultureInfo.InvariantCulture)))
                        + Localization2.UiStrings.mc(),
                    null,
                    dt);
            }

            // Each returned row pairs a unit id with its item id; the mapping is cached before the
            // record is fetched.
            foreach (DataRow row in dt.Rows)
            {
                int unitId = Convert.ToInt32(
                    row[Localization2.UiStrings.UnitIdField()],
                    CultureInfo.InvariantCulture);
                int itemId = Convert.ToInt32(
                    row[Localization2.UiStrings.bot()],
                    CultureInfo.InvariantCulture);
                lock (Sync)
                {
                    ItemByUnit[unitId] = itemId;
                }

                MeasureItemInfo info = GetByItem(itemId);
                // A cached record that lacks this unit is treated as out of date; the item is
                // reloaded on a separate connection and the cache entry replaced, so a unit added
                // after caching still resolves.
                if (info == null || info.FindUnit(unitId) == null)
                {
                    using (var inner = new DatabaseAccess())
                    {
                        info = Load(inner, itemId);
                    }

                    MarkCache(itemId, info);
                }

                // A null record, meaning the item has no spec, leaves the unit out of the result
                // rather than mapping it to null.
                if (info != null)
                {
                    result[unitId] = info;
                }
            }

            return result;
        }

        /// <summary>
        /// Loads on the given connection, reading the schema check from the same connection.
        /// Returns null for a null db or a non-positive id, and does not read or write the cache.
        /// </summary>
        public static MeasureItemInfo Load(DatabaseAccess db, int itemId)
        {
            if (db == null || itemId <= 0)
            {
                return null;
            }

            return Load(CreateQuery(db), MelroliaSchemaContract.HasPackFactorConfirmationColumns(db), itemId);
        }

        /// <summary>
        /// Loads through the caller's transaction, so uncommitted changes made in it are visible.
        /// The pack factor column check runs on its own new DatabaseAccess rather than on the
        /// transaction's connection.
        /// </summary>
        public static MeasureItemInfo Load(MySqlTransaction tx, int itemId)
        {
            if (tx == null || tx.Connection == null || itemId <= 0)
            {
                return null;
            }

            bool hasPackFactorConfirmation;
            using (DatabaseAccess schemaProbe = new DatabaseAccess())
            {
                hasPackFactorConfirmation = MelroliaSchemaContract.HasPackFactorConfirmationColumns(schemaProbe);
            }
            return Load(CreateQuery(tx), hasPackFactorConfirmation, itemId);
        }

        /// <summary>
        /// Query adapter over a dedicated connection.
        /// </summary>
        private static Func<string, MySqlParameter[], DataTable> CreateQuery(
            DatabaseAccess db)
        {
            // Each call fills a new DataTable, so results from earlier queries made through the
            // same adapter are not shared or overwritten.
            return delegate(string sql, MySqlParameter[] parameters)
            {
                DataTable table = new DataTable();
                db.GetData(sql, parameters, table);
                return table;
            };
        }

        /// <summary>
        /// Query adapter over the caller's transaction.
        /// </summary>
        private static Func<string, MySqlParameter[], DataTable> CreateQuery(
            MySqlTransaction tx)
        {
            return delegate(string sql, MySqlParameter[] parameters)
            {
                DataTable table = new DataTable();
                // The command is bound to both the connection and the transaction; MySQL requires
                // the active transaction to be set on commands that run on a connection with one
                // open.
                using (MySqlCommand cmd = new MySqlCommand(
                    sql, tx.Connection, tx))
                {
                    // Null or empty parameter arrays are allowed and simply add nothing.
                    if (parameters != null && parameters.Length > 0)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }

                    using (MySqlDataAdapter adapter
                        = new MySqlDataAdapter(cmd))
                    {
                        adapter.Fill(table);
                    }
                }

                return table;
            };
        }

        /// <summary>
        /// Builds the full record: spec first, then header and unit rows for the same item id. When
        /// no spec row exists, null is returned before the other two queries run.
        /// </summary>
        private static MeasureItemInfo Load(
            Func<string, MySqlParameter[], DataTable> q,
            bool hasPackFactorConfirmation,
            int itemId)
        {
            MeasureSpec spec = LoadSpec(q, hasPackFactorConfirmation, itemId);
            if (spec == null)
            {
                return null;
            }

            DataTable header = q(
                Localization2.UiStrings.KQU(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.CvC(), itemId)
                });
            DataTable units = q(
                Localization2.UiStrings.KQu(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.CvC(), itemId)
                });

            // When the header query returns no row, the item name and code fall back to empty
            // strings instead of failing.
            MeasureItemInfo info = new MeasureItemInfo
            {
                ItemID = itemId,
                Spec = spec,
                ItemName = header.Rows.Count > 0
                    ? Convert.ToString(
                        header.Rows[0][Localization2.UiStrings.ItemCodeField()],
                        CultureInfo.InvariantCulture)
                    : string.Empty,
                ItemCode = header.Rows.Count > 0
                    ? Convert.ToString(
                        header.Rows[0][Localization2.UiStrings.My()],
                        CultureInfo.InvariantCulture)
                    : string.Empty
            };
            // Each unit row becomes one MeasureUnit; numeric columns use Convert with the
            // invariant culture, so a DBNull in any of them throws instead of defaulting to zero.
            info.SetUnits(
                units.Rows.Cast<DataRow>()
                .Select(row => new MeasureUnit
                {
                    ItemUnitID = Convert.ToInt32(
                        row[Localization2.UiStrings.UnitIdField()], CultureInfo.InvariantCulture),
                    UnitID = Convert.ToInt32(
                        row[Localization2.UiStrings.boR()], CultureInfo.InvariantCulture),
                    UnitName = Convert.ToString(
                        row[Localization2.UiStrings.ItemNameField()], CultureInfo.InvariantCulture),
                    Factor = Convert.ToDecimal(
                        row[Localization2.UiStrings.BYo()], CultureInfo.InvariantCulture),
                    IsDefault = Convert.ToInt32(
                        row[Localization2.UiStrings.ByJ()], CultureInfo.InvariantCulture) == 1,
                    Barcode = Convert.ToString(
                        row[Localization2.UiStrings.MZ()], CultureInfo.InvariantCulture),
                    SalePrice1 = Convert.ToDecimal(
                        row[Localization2.UiStrings.aXz()], CultureInfo.InvariantCulture),
                    SalePrice2 = Convert.ToDecimal(
                        row[Localization2.UiStrings.axA()], CultureInfo.InvariantCulture),
                    SalePrice3 = Convert.ToDecimal(
                        row[Localization2.UiStrings.axa()], CultureInfo.InvariantCulture),
                    SalePrice4 = Convert.ToDecimal(
                        row[Localization2.UiStrings.axB()], CultureInfo.InvariantCulture),
                    PurPrice = Convert.ToDecimal(
                        row[Localization2.UiStrings.aXZ()], CultureInfo.InvariantCulture)
                }));
            return info;
        }

        /// <summary>
        /// Public spec loader on a DatabaseAccess; it performs the schema check on the same
        /// connection and reads only the spec row, not units or header.
        /// </summary>
        public static MeasureSpec LoadSpec(DatabaseAccess db, int itemId)
        {
            return LoadSpec(CreateQuery(db), MelroliaSchemaContract.HasPackFactorConfirmationColumns(db), itemId);
        }

        private static MeasureSpec LoadSpec(
            Func<string, MySqlParameter[], DataTable> q,
            bool hasPackFactorConfirmation,
            int itemId)
        {
            // The optional confirmation columns are inserted between the two fixed query parts
            // only when the schema has them; otherwise the query omits them and the two
            // confirmation fields stay null.
            string confirmColumns = hasPackFactorConfirmation
                ? Localization2.UiStrings.KQv()
                : string.Empty;
            DataTable dt = q(
                Localization2.UiStrings.KQV()
                    + confirmColumns
                    + Localization2.UiStrings.KQW(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.CvC(), itemId)
                });
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            DataRow row = dt.Rows[0];
            // Kind maps the stored value 2 to Area and any other value, such as 1 or 0, to Length.
            return new MeasureSpec
            {
                ItemID = itemId,
                Kind = Convert.ToInt32(
                    row[Localization2.UiStrings.GFn()],
                    CultureInfo.InvariantCulture) == 2
                    ? MeasureKind.Area
                    : MeasureKind.Length,
                LengthCm = Convert.ToDecimal(
                    row[Localization2.UiStrings.GFO()],
                    CultureInfo.InvariantCulture),
                WidthCm = row[Localization2.UiStrings.GFo()] == DBNull.Value
                    ? (decimal?)null
                    : Convert.ToDecimal(
                        row[Localization2.UiStrings.GFo()], CultureInfo.InvariantCulture),
                ThicknessMm = row[Localization2.UiStrings.KQw()] == DBNull.Value
                    ? (decimal?)null
                    : Convert.ToDecimal(
                        row[Localization2.UiStrings.KQw()], CultureInfo.InvariantCulture),
                MeasurePerPiece = Convert.ToDecimal(
                    row[Localization2.UiStrings.fuG()],
                    CultureInfo.InvariantCulture),
                MeasureOverridden = Convert.ToInt32(
                    row[Localization2.UiStrings.KQX()],
                    CultureInfo.InvariantCulture) == 1,
                SaleRoundItemUnitID = row[Localization2.UiStrings.KQx()] == DBNull.Value
                    ? (int?)null
                    : Convert.ToInt32(
                        row[Localization2.UiStrings.KQx()], CultureInfo.InvariantCulture),
                CreatedAt = row[Localization2.UiStrings.HB()] == DBNull.Value
                    ? (DateTime?)null
                    : Convert.ToDateTime(
                        row[Localization2.UiStrings.HB()], CultureInfo.InvariantCulture),
                PackFactorConfirmedAt = hasPackFactorConfirmation
                    && row[Localization2.UiStrings.KQY()] != DBNull.Value
                    ? (DateTime?)Convert.ToDateTime(
                        row[Localization2.UiStrings.KQY()], CultureInfo.InvariantCulture)
                    : null,
                PackFactorConfirmedBy = hasPackFactorConfirmation
                    && row[Localization2.UiStrings.KQy()] != DBNull.Value
                    ? (int?)Convert.ToInt32(
                        row[Localization2.UiStrings.KQy()], CultureInfo.InvariantCulture)
                    : null
            };
        }

        /// <summary>
        /// Returns 0 when the scalar is null or DBNull, otherwise the converted count.
        /// </summary>
        public static int CountMeasureItems(DatabaseAccess db)
        {
            object value = db.ExecuteScalar(Localization2.UiStrings.KQZ(), null);
            return value == null || value == DBNull.Value
                ? 0
                : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a quantity in some unit to the base unit of its item. With a unit factor of 12
        /// and qty 3, baseQty becomes 36 and baseItemUnitId the base unit's id.
        /// </summary>
        public static bool TryNormalizeToBase(
            int itemUnitId,
            decimal qty,
            out int baseItemUnitId,
            out decimal baseQty,
            out MeasureItemInfo info)
        {
            // The outputs start as the inputs, so on a false return the caller still holds the
            // original unit and quantity; info may be non-null when only the base unit or the unit
            // itself is missing.
            baseItemUnitId = itemUnitId;
            baseQty = qty;
            info = GetByItemUnit(itemUnitId);
            if (info == null || info.BaseUnit == null)
            {
                return false;
            }

            MeasureUnit unit = info.FindUnit(itemUnitId);
            if (unit == null)
            {
                return false;
            }

            baseItemUnitId = info.BaseUnit.ItemUnitID;
            // The factor multiplies; no rounding is applied here, so a factor of 0.5 with qty 3
            // yields 1.5.
            baseQty = unit.Factor * qty;
            return true;
        }

        /// <summary>
        /// Sums the item's signed stock movements in one store; a non-positive item or store id
        /// returns 0 without a query, as does a null or DBNull scalar.
        /// </summary>
        public static decimal GetBaseBalance(int itemId, int storeId)
        {
            if (itemId <= 0 || storeId <= 0)
            {
                return 0;
            }

            using (var db = new DatabaseAccess())
            {
                // SignedQty and AffectsStockClause both receive the same alias from Bzz(), which
                // has to name the same table in the surrounding query text.
                object v = db.ExecuteScalar(
                    Localization2.UiStrings.KQz()
                        + InventoryBalanceSql.SignedQty(Localization2.UiStrings.Bzz())
                        + Localization2.UiStrings.KqA()
                        + InventoryBalanceSql.AffectsStockClause(Localization2.UiStrings.Bzz())
                        + Localization2.UiStrings.axF(),
                    new MySqlParameter[]
                    {
                        new MySqlParameter(Localization2.UiStrings.CvC(), itemId),
                        new MySqlParameter(Localization2.UiStrings.BzO(), storeId)
                    });
                return v == null || v == DBNull.Value
                    ? 0
                    : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns one pair per row from the balance query, with the text column as key and the
        /// quantity column as value, kept in the order the query returns them. A non-positive item
        /// id returns an empty list.
        /// </summary>
        public static List<KeyValuePair<string, decimal>>
            GetBaseBalancesByStore(int itemId)
        {
            var rows = new List<KeyValuePair<string, decimal>>();
            if (itemId <= 0)
            {
                return rows;
            }

            DataTable dt = new DataTable();
            using (var db = new DatabaseAccess())
            {
                db.GetData(
                    Localization2.UiStrings.Kqa()
                        + InventoryBalanceSql.SignedQty(Localization2.UiStrings.Bzz())
                        + Localization2.UiStrings.KqB()
                        + InventoryBalanceSql.AffectsStockClause(Localization2.UiStrings.Bzz())
                        + Localization2.UiStrings.Kqb(),
                    new MySqlParameter[]
                    {
                        new MySqlParameter(Localization2.UiStrings.CvC(), itemId)
                    },
                    dt);
            }

            foreach (DataRow row in dt.Rows)
            {
                rows.Add(new KeyValuePair<string, decimal>(
                    Convert.ToString(
                        row[Localization2.UiStrings.Xo()], CultureInfo.InvariantCulture),
                    Convert.ToDecimal(
                        row[Localization2.UiStrings.KqC()], CultureInfo.InvariantCulture)));
            }

            return rows;
        }

        /// <summary>
        /// Like GetBaseBalancesByStore but on the caller's connection and reading other columns;
        /// there is no item id guard here, so the query runs for any value.
        /// </summary>
        public static List<KeyValuePair<string, decimal>>
            GetNonBaseBalances(DatabaseAccess db, int itemId)
        {
            var rows = new List<KeyValuePair<string, decimal>>();
            DataTable dt = new DataTable();
            db.GetData(
                Localization2.UiStrings.Kqc()
                    + InventoryBalanceSql.SignedQty(Localization2.UiStrings.Bzz())
                    + Localization2.UiStrings.KqD()
                    + InventoryBalanceSql.AffectsStockClause(Localization2.UiStrings.Bzz())
                    + Localization2.UiStrings.Kqd(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.CvC(), itemId)
                },
                dt);
            foreach (DataRow row in dt.Rows)
            {
                rows.Add(new KeyValuePair<string, decimal>(
                    Convert.ToString(
                        row[Localization2.UiStrings.ItemNameField()], CultureInfo.InvariantCulture),
                    Convert.ToDecimal(
                        row[Localization2.UiStrings.QuantityAltField()], CultureInfo.InvariantCulture)));
            }

            return rows;
        }

        /// <summary>
        /// True only when the scalar converts to exactly 1; null, DBNull or any other number count
        /// as no movements.
        /// </summary>
        public static bool HasMovements(DatabaseAccess db, int itemId)
        {
            object v = db.ExecuteScalar(
                Localization2.UiStrings.KqE(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.CvC(), itemId)
                });
            return v != null && v != DBNull.Value
                && Convert.ToInt32(v, CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// Writes the item's spec with one statement. When a spec already exists and either Kind or
        /// MeasurePerPiece would change, the write is refused if the item has movements; other
        /// fields such as LengthCm or the override flag may change freely.
        /// </summary>
        public static void SaveSpec(DatabaseAccess db, MeasureSpec spec)
        {
            if (db == null)
            {
                throw new ArgumentNullException(Localization2.UiStrings.bPK());
            }

            if (spec == null || spec.ItemID <= 0)
            {
                throw new ArgumentException(
                    Localization2.UiStrings.Kqe(),
                    Localization2.UiStrings.KqF());
            }

            // The stored spec is read before the write so the comparison sees the values saved in
            // the database, not cached ones.
            MeasureSpec old = LoadSpec(db, spec.ItemID);
            if (old != null)
            {
                if (old.Kind != spec.Kind
                    || old.MeasurePerPiece != spec.MeasurePerPiece)
                {
                    if (HasMovements(db, spec.ItemID))
                    {
                        throw MelroliaErrorHandling.MarkUserFacing(
                            new InvalidOperationException(
                                Localization2.UiStrings.Kqf()));
                    }
                }
            }

            // The stored units are paired with the new spec and passed to
            // MeasureCalculator.EnsureStructure before the write runs; for an item with no stored
            // spec, Load returns null and this step is skipped.
            MeasureItemInfo materialized = Load(db, spec.ItemID);
            if (materialized != null)
            {
                materialized.Spec = spec;
                MeasureCalculator.EnsureStructure(materialized);
            }

            // This method does not clear the cache; cached records for the item keep the old spec
            // until Invalidate or the TTL.
            db.ExecuteNonQuery(
                Localization2.UiStrings.KqG(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.CvC(), spec.ItemID),
                    new MySqlParameter(
                        Localization2.UiStrings.bLD(),
                        (int)spec.Kind),
                    new MySqlParameter(
                        Localization2.UiStrings.Kqg(), spec.LengthCm),
                    new MySqlParameter(
                        Localization2.UiStrings.KqH(),
                        spec.Kind == MeasureKind.Area && spec.WidthCm.HasValue
                            ? (object)spec.WidthCm.Value
                            : DBNull.Value),
                    new MySqlParameter(
                        Localization2.UiStrings.Kqh(),
                        spec.ThicknessMm.HasValue
                            ? (object)spec.ThicknessMm.Value
                            : DBNull.Value),
                    new MySqlParameter(
                        Localization2.UiStrings.KqI(), spec.MeasurePerPiece),
                    new MySqlParameter(
                        Localization2.UiStrings.Kqi(),
                        spec.MeasureOverridden ? 1 : 0),
                    new MySqlParameter(
                        Localization2.UiStrings.KqJ(),
                        spec.SaleRoundItemUnitID.HasValue
                            && spec.SaleRoundItemUnitID.Value > 0
                            ? (object)spec.SaleRoundItemUnitID.Value
                            : DBNull.Value)
                });
        }

        /// <summary>
        /// Confirms the item's pack factors inside one transaction and returns the record reloaded
        /// inside it. Checks run in order: edit permission, positive id, confirmation columns
        /// present, then within the transaction a loaded record, a valid structure and at least one
        /// legacy piece count pack. Each failure throws a user facing error.
        /// </summary>
        public static MeasureItemInfo ConfirmPackFactors(int itemId)
        {
            PermissionRecord perm = PermissionService.For(
                Localization2.UiStrings.aGN());
            if (perm == null || !perm.CanEdit)
            {
                throw UserFacingError(
                    Localization2.UiStrings.Kqj());
            }

            if (itemId <= 0)
            {
                throw UserFacingError(
                    Localization2.UiStrings.KqK());
            }

            MeasureItemInfo result = null;
            DatabaseAccess db = new DatabaseAccess();
            try
            {
                if (!MelroliaSchemaContract.HasPackFactorConfirmationColumns(db))
                {
                    throw UserFacingError(
                        Localization2.UiStrings.Kqk());
                }

                db.InTransaction(delegate ()
                {
                    // The scalar from aSO() runs first in the transaction; its result is not used.
                    db.ExecuteScalar(
                        Messages.MessageTexts.aSO(),
                        new MySqlParameter[]
                        {
                            new MySqlParameter(Localization2.UiStrings.CvC(), itemId)
                        });

                    MeasureItemInfo current = Load(db, itemId);
                    if (current == null)
                    {
                        throw UserFacingError(Messages.MessageTexts.aSo());
                    }

                    string structureError = MeasureCalculator.StructureError(current);
                    if (structureError != null)
                    {
                        throw UserFacingError(Localization2.UiStrings.aDZ()
                            + current.ItemName + Localization2.UiStrings.fJD() + structureError + Messages.MessageTexts.aSP());
                    }

                    if (MeasureCalculator.LegacyPieceCountPacks(current).Count == 0)
                    {
                        throw UserFacingError(Messages.MessageTexts.aSp()
                            + current.ItemName + Messages.MessageTexts.aSQ());
                    }

                    // An already confirmed item is returned unchanged, with no new stamp and no
                    // audit entry, so repeating the call is harmless.
                    if (!MeasureCalculator.PackFactorsConfirmed(current))
                    {
                        MarkPackFactorsConfirmed(
                            db, current, Messages.MessageTexts.aSq());
                        // Reloaded within the same transaction so the returned record carries the
                        // new confirmation time and user.
                        current = Load(db, itemId);
                    }

                    result = current;
                });
            }
            finally
            {
                if (db != null)
                {
                    db.Dispose();
                }
            }

            // The cache is cleared only after InTransaction returns and the connection is
            // disposed; if anything throws earlier, this line is skipped and the cache is left as
            // it was.
            Invalidate(itemId);
            return result;
        }

        /// <summary>
        /// Stamps pack-factor confirmation and records the audit inside the
        /// caller's ambient transaction.
        /// </summary>
        public static void MarkPackFactorsConfirmed(
            DatabaseAccess db, MeasureItemInfo info, string source)
        {
            // Needs an ambient transaction on db so that the confirmation update and the audit row
            // share one commit.
            if (db == null)
            {
                throw new ArgumentNullException(Localization2.UiStrings.bPK());
            }

            if (info == null || info.ItemID <= 0)
            {
                throw new ArgumentException(
                    Localization2.UiStrings.KqL(),
                    Localization2.UiStrings.Kql());
            }

            MySqlTransaction tx = db.CurrentAmbientTransaction;
            if (tx == null || tx.Connection == null)
            {
                throw new InvalidOperationException(
                    Localization2.UiStrings.KqM());
            }

            // A current user id of zero or below is stored as DBNull in the update, though the
            // audit call still receives the raw value.
            int userId = global::App.AppSettings2.Default.CurrentUserID;

            db.ExecuteNonQuery(
                Localization2.UiStrings.Kqm(),
                new MySqlParameter[]
                {
                    new MySqlParameter(
                        Localization2.UiStrings.aDT(),
                        userId > 0 ? (object)userId : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.CvC(), info.ItemID)
                });

            // The audit text lists the legacy piece count packs when there are any, otherwise
            // every unit that is not the base unit. It is built from info as passed, not from the
            // updated row.
            List<MeasureUnit> packs = MeasureCalculator.LegacyPieceCountPacks(info);
            System.Text.StringBuilder detail = new System.Text.StringBuilder();
            detail.Append(Localization2.UiStrings.kY()).Append(source).AppendLine();
            detail.Append(Localization2.UiStrings.ky())
                .Append(info.ItemID.ToString(CultureInfo.InvariantCulture))
                .Append(Localization2.UiStrings.kZ())
                .Append(info.ItemName).AppendLine();
            detail.Append(Localization2.UiStrings.KqN())
                .Append(info.SizeText)
                .Append(Localization2.UiStrings.GFP())
                .Append(MeasureCalculator.FormatMeasure(info.MeasurePerPiece, info.Kind))
                .Append(Localization2.UiStrings.Kqn())
                .Append(info.BaseUnit != null ? info.BaseUnit.UnitName : string.Empty).AppendLine();
            detail.Append(packs.Count > 0
                ? Localization2.UiStrings.Kqo()
                    + MeasureCalculator.PackFactorsText(info, packs)
                : Localization2.UiStrings.KqO()
                    + MeasureCalculator.PackFactorsText(
                        info,
                        info.Units.Where(candidate => !info.IsBaseUnit(candidate))));

            // AuditTrailService gets the transaction's connection and the transaction itself, so
            // the audit row commits or rolls back together with the stamp.
            AuditTrailService audit = new AuditTrailService(
                tx.Connection, tx);
            // TrimEnd removes the trailing line break left by the last AppendLine-style segment.
            audit.Log(
                Localization2.UiStrings.bMI(),
                Localization2.UiStrings.lC(),
                info.ItemID.ToString(CultureInfo.InvariantCulture),
                detail.ToString().TrimEnd(),
                userId,
                null, null);
        }

        /// <summary>
        /// Human-readable confirmation state for popups: null when factors are not
        /// yet verified.
        /// </summary>
        public static string DescribePackFactorConfirmation(DatabaseAccess db, MeasureItemInfo info)
        {
            // Returns null when there is no db or the factors are not confirmed according to
            // MeasureCalculator.PackFactorsConfirmed.
            if (db == null || !MeasureCalculator.PackFactorsConfirmed(info))
            {
                return null;
            }

            string confirmedByName = null;
            // The user's name is looked up only when a confirming user id was stored; a null or
            // DBNull result leaves the name null.
            if (info.Spec.PackFactorConfirmedBy.HasValue)
            {
                object name = db.ExecuteScalar(
                    Localization2.UiStrings.KqP(),
                    new MySqlParameter[]
                    {
                        new MySqlParameter(
                            Localization2.UiStrings.aDT(),
                            info.Spec.PackFactorConfirmedBy.Value)
                    });
                confirmedByName = name == null || name == DBNull.Value
                    ? null
                    : Convert.ToString(name, CultureInfo.InvariantCulture);
            }

            List<MeasureUnit> legacyPacks = MeasureCalculator.LegacyPieceCountPacks(info);
            // Same choice as the audit text: legacy packs when present, otherwise all units that
            // are not the base unit.
            string prefix = legacyPacks.Count > 0
                ? Localization2.UiStrings.KqQ()
                    + MeasureCalculator.PackFactorsText(info, legacyPacks)
                    + Localization2.UiStrings.EU()
                : Localization2.UiStrings.Kqp()
                    + MeasureCalculator.PackFactorsText(
                        info,
                        info.Units.Where(candidate => !info.IsBaseUnit(candidate)))
                    + Localization2.UiStrings.EU();
            // The confirmation time uses the BDy() format with the invariant culture; a blank user
            // name puts EmptyValueText in place of the Kqq() prefix and name.
            return prefix
                + Localization2.UiStrings.CaU()
                + info.Spec.PackFactorConfirmedAt.Value
                    .ToString(Localization2.UiStrings.BDy(), CultureInfo.InvariantCulture)
                + (string.IsNullOrWhiteSpace(confirmedByName)
                    ? Localization2.UiStrings.EmptyValueText()
                    : Localization2.UiStrings.Kqq() + confirmedByName)
                + Localization2.UiStrings.El();
        }

        /// <summary>
        /// Returns rather than throws the marked exception, so callers write throw
        /// UserFacingError(...) and the compiler sees the throw.
        /// </summary>
        private static Exception UserFacingError(string message)
        {
            return MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(message));
        }

        /// <summary>
        /// Refused only when a spec exists and the item has movements; without a spec the delete
        /// statement still runs. The cache is not cleared here.
        /// </summary>
        public static void DeleteSpec(DatabaseAccess db, int itemId)
        {
            if (LoadSpec(db, itemId) != null && HasMovements(db, itemId))
            {
                throw MelroliaErrorHandling.MarkUserFacing(
                    new InvalidOperationException(
                        Localization2.UiStrings.KqR()));
            }

            db.ExecuteNonQuery(
                Localization2.UiStrings.Kqr(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.CvC(), itemId)
                });
        }

        /// <summary>
        /// Stores a fresh timestamp even for a null record, which is how negative results get
        /// cached.
        /// </summary>
        private static void MarkCache(int itemId, MeasureItemInfo info)
        {
            lock (Sync)
            {
                ByItem[itemId] = new CacheEntry
                {
                    Info = info,
                    AtUtc = DateTime.UtcNow
                };

                // Maps every unit of the record to its item; mappings for units that are no longer
                // on the item are not removed here, only by Invalidate or InvalidateAll.
                if (info != null)
                {
                    foreach (MeasureUnit u in info.Units)
                    {
                        ItemByUnit[u.ItemUnitID] = itemId;
                    }
                }
            }
        }
    }
}
