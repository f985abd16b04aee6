/*
 * Decides whether an item unit may only be made through a recipe: a unit whose IsProducedItem
 * column equals 1 always qualifies, and any other unit follows the InventoryRecipeProductionOnly
 * setting, false by default. Only positive answers are cached, in a set guarded by Gate, so a
 * non-produced unit is queried on every call; the callback registered with DaqiqDatabaseContext
 * empties the set.
 */
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;

namespace RalveDor.Classes
{
    public static class ProducedItemRecipePolicy
    {
        private static readonly object Gate = new object();
        private static readonly HashSet<int> ProducedUnits = new HashSet<int>();

        static ProducedItemRecipePolicy()
        {
            DaqiqDatabaseContext.Register("RalveDor.Classes.ProducedItemRecipePolicy", new Action(InvalidateCache));
        }

        public static void InvalidateCache()
        {
            lock (Gate)
                ProducedUnits.Clear();
        }

        public static bool IsRecipeProductionOnly(int itemUnitId)
        {
            if (itemUnitId > 0 && IsProducedItem(itemUnitId))
                return true;

            return DaqiqSettingsService.GetBool(DaqiqSettingKeys.InventoryRecipeProductionOnly, false);
        }

        public static bool IsProducedItem(int itemUnitId)
        {
            if (itemUnitId <= 0)
                return false;

            lock (Gate)
            {
                if (ProducedUnits.Contains(itemUnitId))
                    return true;
            }

            object raw;
            using (var db = new DatabaseAccess())
                raw = db.ExecuteScalar(
                    "SELECT `IsProducedItem` FROM `Items_Units` WHERE `ItemUnitID` = @U LIMIT 1",
                    new MySqlParameter("@U", MySqlDbType.Int32) { Value = itemUnitId });

            // NULL, a missing row or any value other than 1 reads as not produced, and such
            // results are not remembered.
            bool is_produced = raw != null && raw != DBNull.Value && Convert.ToInt32(raw) == 1;
            if (is_produced)
            {
                lock (Gate)
                    ProducedUnits.Add(itemUnitId);
            }

            return is_produced;
        }
    }
}
