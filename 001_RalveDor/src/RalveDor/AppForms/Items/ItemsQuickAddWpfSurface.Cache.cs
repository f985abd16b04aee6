/*
 * Bundles the recipe-cost lookup state into one QuickAddCache value, so the by-name cost and row
 * lookups receive it by ref rather than as separate arguments.
 */
using System.Collections.Generic;
using System.Data;

namespace RalveDor.AppForms.Items
{
    public sealed partial class ItemsQuickAddWpfSurface
    {
        /// <summary>What the recipe-cost lookups share while one import is read.</summary>
        private struct QuickAddCache
        {
            public Dictionary<string, DataRow> rowByKey;
            /// <summary>
            /// Created once per ApplyStoreCosts call and passed to every component lookup in that
            /// call.
            /// </summary>
            public Dictionary<string, decimal> dbCostCache;
            public RalveDor.Classes.DatabaseAccess db;
            public int storeId;
        }

        private static decimal ResolveUnitCostForName(string name, int storeId, Dictionary<string, DataRow> rowByKey,
            Dictionary<string, decimal> dbCostCache, RalveDor.Classes.DatabaseAccess db)
        {
            var cache = new QuickAddCache { rowByKey = rowByKey, dbCostCache = dbCostCache, db = db, storeId = storeId };
            return ResolveUnitCostForName(name, ref cache);
        }

        private static DataRow FindRowByName(string name, Dictionary<string, DataRow> rowByKey)
        {
            // Only rowByKey is set here, so db and dbCostCache stay null and storeId stays 0.
            var cache = new QuickAddCache { rowByKey = rowByKey };
            return FindRowByName(name, ref cache);
        }
    }
}
