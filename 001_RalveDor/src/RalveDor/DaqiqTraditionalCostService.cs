/*
 * Resolves inventory unit costs for an item unit, per store or across all stores (storeId 0 or
 * less), optionally as of a date. It prefers ItemCostingEngine when enabled. Otherwise it replays
 * store_transactions in date order into per-store cost layers, where purchases add layers and
 * sales consume the oldest. It then applies the posting cost policy: a weighted average for WAVG,
 * oldest-layer cost for FIFO. When no layers remain it falls back to recent purchase costs and
 * then to item_units.purchase_price. Passing a MySqlTransaction makes every read run on that
 * transaction's connection, so rows not yet committed in it are included. Unexpected errors are
 * logged and rethrown as user-facing InvalidOperationException.
 */
global using MelroliaTraditionalCostService = RalveDor.DaqiqTraditionalCostService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AccountModels;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    public static class DaqiqTraditionalCostService
    {
        public static decimal ResolveUnitCost(int itemUnitId, int storeId)
        {
            return ResolveUnitCost(null, itemUnitId, storeId, null);
        }

        public static decimal ResolveUnitCost(int itemUnitId, int storeId, DateTime? asOfDate)
        {
            return ResolveUnitCost(null, itemUnitId, storeId, asOfDate);
        }

        /// <summary>
        /// The fallback order is: engine cost, then layer cost, then the latest purchase cost in
        /// this store, then the latest purchase cost in any store, then purchase_price, with 0 if
        /// all of these fail. A non-positive itemUnitId returns 0 before any query runs.
        /// </summary>
        public static decimal ResolveUnitCost(MySqlTransaction tx, int itemUnitId, int storeId, DateTime? asOfDate = null)
        {
            if (itemUnitId <= 0) return 0m;
            try
            {
                // The engine is consulted only for a concrete store. A zero or negative engine
                // cost falls through to the history-based calculation rather than being returned.
                if (ItemCostingEngine.IsEnabled(tx) && storeId > 0)
                {
                    decimal current = ItemCostingEngine.GetCurrentUnitCost(tx, itemUnitId, storeId, asOfDate);
                    if (current > 0m) return current;
                }

                var history = LoadCurrentCostHistory(tx, itemUnitId, asOfDate);
                bool useWavg = CostPolicyService.ReadPolicyForPosting(tx) == DaqiqCostPolicyCode.WAVG;

                var byStore = BuildPositiveInventoryLayersByStore(history, storeId);
                decimal cost = 0m;
                if (byStore.Count > 0)
                {
                    // Example: remaining layers (10 @ 2) and (5 @ 4) give qty 15 and value 40, so
                    // WAVG returns 2.6666667. FIFO returns 2, the cost of the oldest layer.
                    if (useWavg)
                    {
                        decimal qty = 0m, val = 0m;
                        foreach (var l in byStore) { qty += l.Item1; val += l.Item1 * l.Item2; }
                        if (qty > 0m) cost = decimal.Round(val / qty, 7, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // FIFO — oldest remaining layer unit cost.
                        cost = byStore[0].Item2;
                    }
                }

                // Reached when all stock was consumed, or when the surviving layers carry zero
                // cost.
                if (cost <= 0m)
                    cost = ResolveAnyPositiveUnitCostFromHistory(history, storeId);
                if (cost <= 0m)
                    cost = ResolveAnyPositiveUnitCostFromHistory(history, 0);
                if (cost <= 0m)
                    cost = ResolveFallbackUnitCost(tx, itemUnitId);

                // A negative purchase_price from the last fallback is clamped to 0.
                return cost < 0m ? 0m : cost;
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // Wrap's arguments in order are operation name, module, the "itemUnitId=" text in
                // the userMessage slot, the localized explanation as suggestedFix, then category,
                // hint and record key. The visible message is therefore the id text, then the
                // explanation, then the log marker.
                throw ExceptionWrapper.Wrap(ex,
                    RalveDor.Localization.MelroliaLocalizationCatalog.T("حل تكلفة الصنف (متوسط متحرك)", "Resolve item cost (Moving Average)"),
                    DaqiqErrorHandling.SRC_PRICE_COST_RESOLVERS,
                    "itemUnitId=" + itemUnitId,
                    RalveDor.Localization.MelroliaLocalizationCatalog.T("تعذر تحديد تكلفة الصنف من حركات الوحدة الحالية. توقف العمل الآن لتجنب ترحيل حركة بـ 0 دينار أو حركة GIFT غير صالحة.", "Could not determine item cost from current unit transactions. Work is stopped now to avoid posting a 0-cost move or an invalid GIFT movement."),
                    DaqiqErrorCategory.Inventory,
                    DaqiqErrorHandling.Tr("إذا كان الصنف فعلاً موزعاً كهدية، افتح «📦 موزّع هدايا المتقدم» واستخدم «🔄 تحويل هدية إلى بيع» للسطر المناسب بدلاً من تحويل الطلب الحالي.", "If the item is truly a distributed gift, open 📦 Advanced Gift Distributor and use 🔄 Convert Gift to Sale on the appropriate line instead of converting the current order."),
                    itemUnitId.ToString());
            }
        }

        /// <summary>
        /// Returns, per (itemUnitId, storeId), the signed stock quantity and the signed quantity
        /// times cost summed over stock-affecting transactions dated through asOf. The amount is
        /// rounded to 7 places. It always reads outside any transaction.
        /// </summary>
        public static Dictionary<(int, int), (decimal, decimal)> LoadCarryingAmountsAsOf(DateTime asOf)
        {
            var result = new Dictionary<(int, int), (decimal, decimal)>();
            try
            {
                string signedQty = Classes.InventoryBalanceSql.SignedQty("T.transaction_type");
                string sql =
                    "SELECT T.itemunit_id, T.store_id, "
                    + "  SUM(" + signedQty + ") AS qty, "
                    + "  SUM(" + signedQty + " * COALESCE(T.cost, 0)) AS amount "
                    + "FROM store_transactions AS T INNER JOIN item_units AS IU ON IU.itemunit_id = T.itemunit_id "
                    + "WHERE T.transaction_date < @dEnd AND " + Classes.InventoryBalanceSql.AffectsStockClause("T.transaction_type") + " "
                    + "GROUP BY T.itemunit_id, T.store_id";

                DataTable dt = new DataTable();
                Classes.DatabaseAccess db = new DatabaseAccess();
                // Using "before the next day" includes every transaction on asOf itself, whatever
                // its time of day.
                db.GetData(sql, new MySqlParameter[] { new MySqlParameter("@dEnd", MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) } }, dt);

                foreach (DataRow r in dt.Rows)
                {
                    // Rows with a null key are skipped. A repeated key would overwrite the earlier
                    // entry, but GROUP BY yields one row per pair.
                    if (r["itemunit_id"] == DBNull.Value || r["store_id"] == DBNull.Value) continue;
                    decimal qty = (r["qty"] == DBNull.Value) ? 0m : Convert.ToDecimal(r["qty"]);
                    decimal amt = (r["amount"] == DBNull.Value) ? 0m : Convert.ToDecimal(r["amount"]);
                    result[(Convert.ToInt32(r["itemunit_id"]), Convert.ToInt32(r["store_id"]))] = (qty, decimal.Round(amt, 7, MidpointRounding.AwayFromZero));
                }
                return result;
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex,
                    RalveDor.Localization.MelroliaLocalizationCatalog.T("تحميل رصيد التكلفة االلحظي", "Load carrying-cost balance"),
                    DaqiqErrorHandling.SRC_PRICE_COST_RESOLVERS,
                    "asOf=" + asOf.ToString("yyyy-MM-dd"),
                    RalveDor.Localization.MelroliaLocalizationCatalog.T("تعذر تحميل رصيد التكلفة اللحظي. قد تكون استعلامات التكلفة الحديثة ترجع جدول قرارات قديم مرتبط بمفتاح سلفي.", "Could not load the carrying-cost balance. Recent cost queries may return an old decisions table linked by a self-referencing key."),
                    DaqiqErrorCategory.Inventory);
            }
        }

        public static decimal ResolveOutflowUnitCost(int itemUnitId, int storeId, decimal qty)
        {
            return ResolveOutflowUnitCost(null, itemUnitId, storeId, qty, null);
        }

        public static decimal ResolveOutflowUnitCost(int itemUnitId, int storeId, decimal qty, DateTime? asOfDate)
        {
            return ResolveOutflowUnitCost(null, itemUnitId, storeId, qty, asOfDate);
        }

        /// <summary>
        /// Under WAVG this delegates to ResolveUnitCost, with all its fallbacks. Under FIFO it
        /// averages the layers the outflow would consume, and returns 0 without any fallback when
        /// no layers remain. A zero or negative qty returns 0.
        /// </summary>
        public static decimal ResolveOutflowUnitCost(MySqlTransaction tx, int itemUnitId, int storeId, decimal qty, DateTime? asOfDate)
        {
            if (itemUnitId <= 0 || qty <= 0m) return 0m;
            try
            {
                if (CostPolicyService.ReadPolicyForPosting(tx) == DaqiqCostPolicyCode.WAVG)
                    return ResolveUnitCost(tx, itemUnitId, storeId, asOfDate);

                var history = LoadCurrentCostHistory(tx, itemUnitId, asOfDate);
                var layers = BuildPositiveInventoryLayersByStore(history, storeId);
                if (layers.Count == 0)
                    return 0m;

                // Example with layers (10 @ 2) and (5 @ 4): qty 12 takes 10 @ 2 and 2 @ 4, so (20
                // + 8) / 12 = 2.3333333. If qty exceeds the stock, say 20, only the 15 available
                // units are averaged: 40 / 15.
                decimal rem = qty;
                decimal sum = 0m;
                decimal den = 0m;
                foreach (var layer in layers)
                {
                    if (rem <= 0m) break;
                    decimal take = layer.Item1 >= rem ? rem : layer.Item1;
                    sum += take * layer.Item2;
                    den += take;
                    rem -= take;
                }

                if (den <= 0m) return 0m;
                return decimal.Round(sum / den, 7, MidpointRounding.AwayFromZero);
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex,
                    RalveDor.Localization.MelroliaLocalizationCatalog.T("حساب تكلفة خروج طبقات FIFO", "Compute FIFO layer outflow cost"),
                    DaqiqErrorHandling.SRC_PRICE_COST_RESOLVERS,
                    "itemUnitId=" + itemUnitId + ", storeId=" + storeId,
                    RalveDor.Localization.MelroliaLocalizationCatalog.T("تعذر حساب تكلفة الخروج من طبقات المخزون. أعد التحقق من حركات الوحدة أو استخدم التحويل المحاسبي المراجع قبل ترحيل الكمية.", "Could not compute the outflow cost from inventory layers. Revalidate the unit transactions or use the reviewed accounting conversion before posting the quantity."),
                    DaqiqErrorCategory.Inventory,
                    DaqiqErrorHandling.Tr(
                        "افتح تاريخ الحركات لهذه الوحدة وراجع الحركات السالبة أو غير المرتبطة بشراء سابق.",
                        "Open this unit's movement history and review negative or unmatched movements."),
                    itemUnitId.ToString());
            }
        }

        /// <summary>
        /// One store_transactions row. A null column maps to 0, except TransType, which maps to -1,
        /// so such a row counts as neither purchase nor sale.
        /// </summary>
        private struct CostTransaction
        {
            public int StoreId;
            public int TransType;
            public decimal Qty;
            public decimal Cost;
        }

        /// <summary>
        /// Orders by date and then transaction_id, so same-day movements replay in insertion order;
        /// the layer replay depends on this. With a transaction on a live connection the query runs
        /// inside it; otherwise it goes through DatabaseAccess.
        /// </summary>
        private static List<CostTransaction> LoadCurrentCostHistory(MySqlTransaction tx, int itemUnitId, DateTime? asOfDate)
        {
            string sql =
                "SELECT ST.store_id, ST.transaction_type, ST.qty, ST.cost " +
                "FROM store_transactions AS ST " +
                "WHERE ST.itemunit_id = @iu " +
                (asOfDate.HasValue ? "AND ST.transaction_date < @dEnd " : "") +
                "ORDER BY ST.transaction_date, ST.transaction_id";

            var rows = new List<CostTransaction>();
            if (tx != null && tx.Connection != null)
            {
                using (MySqlCommand cmd = new MySqlCommand(sql, tx.Connection, tx))
                {
                    cmd.Parameters.Add(new MySqlParameter("@iu", itemUnitId));
                    if (asOfDate.HasValue)
                        cmd.Parameters.Add(new MySqlParameter("@dEnd", MySqlDbType.DateTime) { Value = asOfDate.Value.Date.AddDays(1) });
                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            rows.Add(new CostTransaction
                            {
                                StoreId = rdr.IsDBNull(0) ? 0 : Convert.ToInt32(rdr.GetValue(0)),
                                TransType = rdr.IsDBNull(1) ? -1 : Convert.ToInt32(rdr.GetValue(1)),
                                Qty = rdr.IsDBNull(2) ? 0m : Convert.ToDecimal(rdr.GetValue(2)),
                                Cost = rdr.IsDBNull(3) ? 0m : Convert.ToDecimal(rdr.GetValue(3))
                            });
                        }
                    }
                }
                return rows;
            }

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@iu", itemUnitId)
            };
            if (asOfDate.HasValue)
                parameters.Add(new MySqlParameter("@dEnd", MySqlDbType.DateTime) { Value = asOfDate.Value.Date.AddDays(1) });

            DataTable dt = new DataTable();
            new Classes.DatabaseAccess().GetData(sql, parameters.ToArray(), dt);
            foreach (DataRow r in dt.Rows)
            {
                rows.Add(new CostTransaction
                {
                    StoreId = r["store_id"] == DBNull.Value ? 0 : Convert.ToInt32(r["store_id"]),
                    TransType = r["transaction_type"] == DBNull.Value ? -1 : Convert.ToInt32(r["transaction_type"]),
                    Qty = r["qty"] == DBNull.Value ? 0m : Convert.ToDecimal(r["qty"]),
                    Cost = r["cost"] == DBNull.Value ? 0m : Convert.ToDecimal(r["cost"])
                });
            }
            return rows;
        }

        /// <summary>
        /// طبقات كل مستودع: حركات الشراء (1) تضيف طبقة، وحركات البيع (0) تسحب من أقدم الطبقات.
        /// الترتيب زمنياً (المحضّر من SQL) ضروري ليبقى تتبع «الباقي» صحيحاً.
        /// </summary>
        private static List<(decimal, decimal)> BuildPositiveInventoryLayersByStore(
            List<CostTransaction> history, int storeId)
        {
            var list = new List<(decimal, decimal)>(32);

            foreach (var row in history)
            {
                if (storeId > 0 && row.StoreId != storeId) continue;
                if (row.Qty <= 0m) continue;

                if (row.TransType == 1)
                {
                    list.Add((row.Qty, row.Cost));
                    continue;
                }

                if (row.TransType == 0)
                {
                    decimal rem = row.Qty;
                    while (rem > 0m && list.Count > 0)
                    {
                        var head = list[0];
                        if (head.Item1 > rem)
                        {
                            // A partial take shrinks the head layer and keeps its unit cost. An
                            // exact or smaller head is removed and the loop moves to the next one.
                            list[0] = (head.Item1 - rem, head.Item2);
                            rem = 0m;
                        }
                        else
                        {
                            rem -= head.Item1;
                            list.RemoveAt(0);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Scans backwards, so it returns the most recent purchase with positive quantity and cost.
        /// It ignores whether that stock has already been sold. A storeId of 0 or less searches all
        /// stores.
        /// </summary>
        private static decimal ResolveAnyPositiveUnitCostFromHistory(List<CostTransaction> history, int storeId)
        {
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (storeId > 0 && history[i].StoreId != storeId) continue;
                if (history[i].TransType == 1
                    && history[i].Qty > 0m && history[i].Cost > 0m)
                    return history[i].Cost;
            }
            return 0m;
        }

        /// <summary>
        /// Reads purchase_price through the caller's transaction when there is one. A missing row
        /// or a NULL price gives 0.
        /// </summary>
        private static decimal ResolveFallbackUnitCost(MySqlTransaction tx, int itemUnitId)
        {
            const string sqlFallback = "SELECT purchase_price FROM item_units WHERE itemunit_id = @iu;";
            object foutObj;
            if (tx != null && tx.Connection != null)
            {
                using (MySqlCommand cmd = new MySqlCommand(sqlFallback, tx.Connection, tx))
                {
                    cmd.Parameters.Add(new MySqlParameter("@iu", itemUnitId));
                    foutObj = cmd.ExecuteScalar();
                }
            }
            else
            {
                foutObj = new Classes.DatabaseAccess().ExecuteScalar(sqlFallback, new MySqlParameter[] { new MySqlParameter("@iu", itemUnitId) });
            }

            if (foutObj != null && foutObj != DBNull.Value)
                return Convert.ToDecimal(foutObj);
            return 0m;
        }
    }
}
