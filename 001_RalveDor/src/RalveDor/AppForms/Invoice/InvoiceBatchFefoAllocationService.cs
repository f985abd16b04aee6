/*
 * Allocates a requested sale quantity of an item unit across the active stock batches in one
 * store, using first-expiry-first-out order, and explains any shortfall. AllocateSaleByFefo first
 * adds any missing opening-balance rows from batch receipts when a transaction is supplied, then
 * reads each batch's on-hand base quantity in expiry order and takes stock batch by batch until
 * the base quantity is covered. The result carries the allocations, totals of valid, expired and
 * undated stock that were skipped, warnings, and a blocking message when coverage fails. Every
 * database call goes through GetData or ExecuteScalar, which use the caller's transaction when one
 * is given and the shared DatabaseAccess otherwise.
 */
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Stateless apart from the DatabaseAccess instance, so one service object can run several
    /// allocations in sequence.
    /// </summary>
    public sealed class InvoiceBatchFefoAllocationService
    {
        /// <summary>
        /// Returns either a full allocation with IsSufficient true, or an empty allocation list
        /// with IsSufficient false and a BlockingMessage. Expired batches are used only when
        /// includeExpired is true, and batches without an expiry date are never allocated.
        /// </summary>
        public InvoiceBatchFefoAllocationResult AllocateSaleByFefo(
            int itemUnitId,
            int storeId,
            decimal requiredQty,
            DateTime invoiceDate,
            decimal defaultUnitCost,
            MySqlTransaction transaction = null,
            bool includeExpired = false)
        {
            InvoiceBatchFefoAllocationResult result = new InvoiceBatchFefoAllocationResult
            {
                ItemUnitID = itemUnitId,
                StoreID = storeId,
                RequiredQty = requiredQty
            };

            // Nothing to allocate, so an empty allocation list is reported as sufficient rather
            // than blocking the caller.
            if (itemUnitId <= 0 || storeId <= 0 || requiredQty <= 0m)
            {
                result.IsSufficient = true;
                return result;
            }

            // Only the calendar day counts, so a batch expiring on the invoice day is still valid
            // at any time of that day.
            DateTime asOfDate = invoiceDate.Date;
            string storeName = GetStoreName(storeId, transaction);
            // GetItemUnit puts 1 in place of a non-positive factor, so this check mostly catches a
            // unit row that was not found (ItemID 0).
            var itemUnit = GetItemUnit(itemUnitId, transaction);
            if (itemUnit.ItemID <= 0 || itemUnit.UnitFactory <= 0m)
            {
                result.BlockingMessage = "تعذر العثور على الصنف أو معامل الوحدة.";
                return result;
            }

            // Converts the request to base units, e.g. 3 units with factor 12 need 36 base units.
            decimal requiredBaseQty = requiredQty * itemUnit.UnitFactory;
            // Runs before the balance query so that any opening rows it inserts in the same
            // transaction are counted as on-hand stock.
            EnsureDailyStockBalanceSchema(itemUnit.ItemID, storeId, transaction);

            DataTable balancesTable = new DataTable();
            // The ORDER BY decides which batch is used first: non-expired before expired, dated
            // before undated, earliest expiry first, then earliest production date (a missing one
            // sorts as 1900-01-01, so first), with BatchID as the final tie-break. Only batches
            // whose on-hand expression is above zero are returned.
            GetData(@"
SELECT
    b.BatchID,
    b.ItemUnitID,
    b.StoreID,
    b.BatchNo,
    b.ProductionDate,
    b.ExpiryDate,
    b.UnitCost,
    t.UnitFactory,
    " + MelroliaStockMovements.BatchOnHandExpr("DB", "m") + @" AS AvailableBaseQty,
    CASE
        WHEN b.ExpiryDate IS NULL THEN 0
        WHEN b.ExpiryDate < @AsOfDate THEN 1
        ELSE 0
    END AS IsExpired,
    CASE WHEN b.ExpiryDate IS NULL THEN 1 ELSE 0 END AS IsMissingExpiry
FROM melrolia_batches b
INNER JOIN melrolia_itemaunites t
    ON t.ItemUnitID = b.ItemUnitID
LEFT JOIN melrolia_stock_balances DB
    ON DB.ItemID = @ItemID
   AND DB.StoreID = b.StoreID
   AND DB.BatchID = b.BatchID
WHERE b.IsActive = 1
  AND b.ItemID = @ItemID
  AND b.StoreID = @StoreID
  AND t.ItemID = @ItemID
  AND " + MelroliaStockMovements.BatchOnHandExpr("DB", "m") + @" > 0
ORDER BY
    IsExpired ASC,
    IsMissingExpiry ASC,
    CASE WHEN b.ExpiryDate IS NULL THEN 1 ELSE 0 END ASC,
    b.ExpiryDate ASC,
    COALESCE(b.ProductionDate, DATE '1900-01-01') ASC,
    b.BatchID ASC;",
                new MySqlParameter[]
                {
                    new MySqlParameter("@ItemID", itemUnit.ItemID),
                    new MySqlParameter("@StoreID", storeId),
                    new MySqlParameter("@AsOfDate", asOfDate)
                }, balancesTable, transaction);

            // validAvailable and expiredIgnored/missingExpiryIgnored add up the raw
            // AvailableBaseQty values, while validAvailableBase and remainingBase use the quantity
            // scaled by the batch row's factor.
            decimal validAvailable = 0m;
            decimal expiredIgnored = 0m;
            decimal missingExpiryIgnored = 0m;
            decimal validAvailableBase = 0m;
            decimal remainingBase = requiredBaseQty;

            foreach (DataRow row in balancesTable.Rows)
            {
                decimal baseQty = ToDecimal(row["AvailableBaseQty"]);
                if (baseQty <= 0m)
                    continue;

                int batchItemUnitId = ToInt(row["ItemUnitID"]);
                decimal unitFactoryOfBatch = ToDecimal(row["UnitFactory"]);
                if (batchItemUnitId <= 0 || unitFactoryOfBatch <= 0m)
                    continue;

                // Trace with factor 12: a batch holding 2 gives 24 here. Against 36 still needed,
                // allocateBase is 24, Quantity is 2 and 12 remains. A next batch holding 5 gives
                // 60, allocateBase 12, Quantity 1, and 0 remains.
                decimal qtyInBatchUnit = baseQty * unitFactoryOfBatch;
                bool isExpired = ToBool(row["IsExpired"]);
                bool isMissingExpiry = ToBool(row["IsMissingExpiry"]);

                // When includeExpired is true, expired rows fall through and are allocated, and
                // the warning below records each one.
                if (isExpired && !includeExpired)
                {
                    expiredIgnored += baseQty;
                    continue;
                }

                // Undated stock is counted but skipped whatever includeExpired says.
                if (isMissingExpiry)
                {
                    missingExpiryIgnored += baseQty;
                    continue;
                }

                validAvailable += baseQty;
                validAvailableBase += qtyInBatchUnit;

                // The loop goes on after the request is covered so that the valid-stock totals
                // include every batch.
                if (remainingBase <= 0m)
                    continue;

                decimal allocateBase = Math.Min(qtyInBatchUnit, remainingBase);
                decimal allocateQtyInBatchUnit = allocateBase / unitFactoryOfBatch;
                if (allocateQtyInBatchUnit <= 0m)
                    continue;

                // The batch's own UnitCost is used when it is positive; otherwise the caller's
                // defaultUnitCost is used.
                result.Allocations.Add(new InvoiceBatchAllocation
                {
                    BatchID = ToInt(row["BatchID"]),
                    ItemUnitID = batchItemUnitId,
                    StoreID = storeId,
                    BatchNo = ToText(row["BatchNo"]),
                    ProductionDate = ToNullableDate(row["ProductionDate"]),
                    ExpiryDate = ToNullableDate(row["ExpiryDate"]),
                    Quantity = allocateQtyInBatchUnit,
                    UnitCost = ToDecimal(row["UnitCost"]) > 0m ? ToDecimal(row["UnitCost"]) : defaultUnitCost,
                    IsExpired = isExpired,
                    Notes = isExpired ? "FEFO expired batch" : "FEFO"
                });

                remainingBase -= allocateBase;

                if (isExpired)
                {
                    result.Warnings.Add(string.Format(
                        "تم استخدام دفعة منتهية الصلاحية: {0} بكمية {1:0.####}",
                        ToText(row["BatchNo"]),
                        allocateQtyInBatchUnit));
                }
            }

            result.ValidAvailableQty = validAvailable;
            result.ExpiredIgnoredQty = expiredIgnored;
            result.MissingExpiryIgnoredQty = missingExpiryIgnored;
            result.IgnoredExpiredBatches = expiredIgnored > 0m;
            result.IgnoredMissingExpiryBatches = missingExpiryIgnored > 0m;
            // A small tolerance keeps rounding left over from the divisions from being treated as
            // a shortfall.
            result.IsSufficient = remainingBase <= 0.0001m;

            // expiredIgnored only grows when includeExpired is false, so this warning appears only
            // when expired stock was excluded.
            if (result.IgnoredExpiredBatches && !includeExpired)
            {
                result.Warnings.Add(string.Format(
                    "تم استبعاد {0:0.####} وحدة أساس من دفعات منتهية الصلاحية.",
                    expiredIgnored));
            }

            if (result.IgnoredMissingExpiryBatches)
            {
                result.Warnings.Add(string.Format(
                    "تم استبعاد {0:0.####} وحدة أساس من دفعات بدون تاريخ صلاحية. إدارة البضاعة غير المؤرخة تتم كاستثناء مستقل بعد واجهة سبب الاستثناء والإقرار.",
                    missingExpiryIgnored));
            }

            if (!result.IsSufficient)
            {
                // With no usable valid stock, a diagnostic query explains why. Otherwise the
                // message gives the valid quantity converted back into the requested unit.
                if (validAvailableBase <= 0m)
                {
                    result.BlockingMessage = BuildNoValidBatchStockMessage(itemUnitId, itemUnit.ItemID, storeId, asOfDate, requiredQty, transaction);
                }
                else
                {
                    // Example: 18 base units with factor 12 are reported as 1.5 of the requested
                    // unit.
                    decimal availableInRequiredUnit = validAvailableBase / itemUnit.UnitFactory;
                    result.BlockingMessage = "تعذر تغطية الكمية بالدفعات الصالحة. المخزن: " + storeName
                        + " - " + string.Format("المطلوب: {0:0.####} - المتاح من الدفعات الصالحة: {1:0.####}", requiredQty, availableInRequiredUnit);
                }

                // Cleared so that a caller never posts a partial allocation together with a
                // blocking message.
                result.Allocations.Clear();
            }

            return result;
        }

        /// <summary>
        /// Builds the explanation when no valid batch stock was found. It sums the on-hand quantity
        /// of all active batches of the item in the store by expiry state and returns the first
        /// message whose condition holds.
        /// </summary>
        private string BuildNoValidBatchStockMessage(
            int requestedItemUnitId,
            int itemId,
            int storeId,
            DateTime asOfDate,
            decimal requiredQty,
            MySqlTransaction transaction)
        {
            string storeName = GetStoreName(storeId, transaction);
            // Fallback lookup of the item from the requested unit when no item id was passed in.
            if (itemId <= 0)
                itemId = GetItemUnit(requestedItemUnitId, transaction).ItemID;

            DataTable diagnosticTable = new DataTable();
            // Unlike the allocation query, this one keeps batches with zero or negative on-hand so
            // that BatchRows counts every active batch. The sums only add positive quantities.
            GetData(@"
SELECT
    COUNT(*) AS BatchRows,
    IFNULL(SUM(CASE WHEN X.AvailableBaseQty > 0 THEN X.AvailableBaseQty ELSE 0 END), 0) AS AvailableBaseQtyMovement,
    IFNULL(SUM(CASE WHEN X.AvailableBaseQty > 0 THEN 1 ELSE 0 END), 0) AS PositiveBatchRows,
    IFNULL(SUM(CASE WHEN X.AvailableBaseQty > 0 AND X.ExpiryDate IS NOT NULL AND X.ExpiryDate >= @AsOfDate THEN X.AvailableBaseQty ELSE 0 END), 0) AS ValidAvailableBaseQtyMovement,
    IFNULL(SUM(CASE WHEN X.AvailableBaseQty > 0 AND X.ExpiryDate IS NOT NULL AND X.ExpiryDate < @AsOfDate THEN X.AvailableBaseQty ELSE 0 END), 0) AS ExpiredBaseQtyMovement,
    IFNULL(SUM(CASE WHEN X.AvailableBaseQty > 0 AND X.ExpiryDate IS NULL THEN X.AvailableBaseQty ELSE 0 END), 0) AS MissingExpiryBaseQtyMovement,
    IFNULL(MAX(CASE WHEN X.AvailableBaseQty > 0 THEN X.InvoiceDate ELSE NULL END), NULL) AS LastPositiveBalanceDate
FROM (
    SELECT
        b.BatchID,
        b.ExpiryDate,
        " + MelroliaStockMovements.BatchOnHandExpr(Localization2.UiStrings.EmptyValueText(), "m") + @" AS AvailableBaseQty,
        DB.MovementDate AS InvoiceDate
    FROM melrolia_batches b
    INNER JOIN melrolia_itemaunites t
        ON t.ItemUnitID = b.ItemUnitID
    LEFT JOIN melrolia_stock_balances DB
        ON DB.ItemID = @ItemID
       AND DB.StoreID = b.StoreID
       AND DB.BatchID = b.BatchID
    WHERE b.IsActive = 1
      AND b.ItemID = @ItemID
      AND b.StoreID = @StoreID
      AND t.ItemID = @ItemID
) X;",
                new MySqlParameter[]
                {
                    new MySqlParameter("@ItemID", itemId),
                    new MySqlParameter("@StoreID", storeId),
                    new MySqlParameter("@AsOfDate", asOfDate.Date)
                }, diagnosticTable, transaction);

            // Guard for an empty result; the aggregate query is expected to return a single
            // summary row.
            if (diagnosticTable.Rows.Count == 0)
                return "لا يوجد تحركات أو أرصدة يومية لهذا الصنف.";

            DataRow row = diagnosticTable.Rows[0];
            decimal batchRows = ToDecimal(row["BatchRows"]);
            decimal positiveRows = ToDecimal(row["PositiveBatchRows"]);
            decimal availableMovement = ToDecimal(row["AvailableBaseQtyMovement"]);
            decimal validAvailableMovement = ToDecimal(row["ValidAvailableBaseQtyMovement"]);
            decimal expiredMovement = ToDecimal(row["ExpiredBaseQtyMovement"]);
            decimal missingExpiryMovement = ToDecimal(row["MissingExpiryBaseQtyMovement"]);

            if (batchRows <= 0m && positiveRows > 0m)
                return "لا يوجد سجل دفعة أساسي للصنف في مخزن «" + storeName + "». أضف الدفعة أولاً ثم أعد المحاولة.";

            if (batchRows > 0m && availableMovement <= 0m)
                return "لا يوجد رصيد يومي مؤكد للدفعة في مخزن «" + storeName + "».";

            // Expired stock wins when it makes up all positive stock, e.g. available 10 with
            // expired 10. With available 10, expired 4 and undated 6, the undated check below
            // matches instead.
            if (expiredMovement > 0m && availableMovement <= expiredMovement)
                return "توجد كمية في رصيد اليوم في مخزن «" + storeName + "» لكنها منتهية الصلاحية.";

            if (missingExpiryMovement > 0m && availableMovement <= missingExpiryMovement)
                return "توجد كمية في رصيد اليوم في مخزن «" + storeName + "» بدون تاريخ صلاحية.";

            if (validAvailableMovement > 0m)
                return string.Format("توجد كمية صالحة في مخزن «{0}»: {1:0.####}", storeName, validAvailableMovement);

            // Reached when positive stock exists but none of the expiry-based checks matched.
            return string.Format("توجد كمية دفعة لكنها غير صالحة للبيع في مخزن «{0}». المطلوب: {1:0.####}", storeName, requiredQty);
        }

        private bool TableExists(string tableName, MySqlTransaction transaction)
        {
            return MelroliaSchemaProbeCache.TableExists(_db, tableName);
        }

        /// <summary>
        /// Despite its name, this inserts one opening movement row per batch receipt of any unit of
        /// the item in the store. It runs only inside a caller's transaction, with a valid item and
        /// store.
        /// </summary>
        private void EnsureDailyStockBalanceSchema(int itemId, int storeId, MySqlTransaction transaction)
        {
            if (transaction == null || transaction.Connection == null)
                return;

            if (itemId <= 0 || storeId <= 0)
                return;

            DataTable unitsTable = new DataTable();
            GetData("SELECT ItemUnitID FROM melrolia_itemaunites WHERE ItemID = @ItemID;",
                new MySqlParameter[]
                {
                    new MySqlParameter("@ItemID", itemId)
                }, unitsTable, transaction);

            // Ids are deduplicated and only positive values are kept. They are formatted with the
            // invariant culture, so the IN list is plain comma-separated integers.
            List<int> itemUnitIds = new List<int>();
            foreach (DataRow row in unitsTable.Rows)
            {
                int itemUnitId = ToInt(row["ItemUnitID"]);
                if (itemUnitId > 0 && !itemUnitIds.Contains(itemUnitId))
                    itemUnitIds.Add(itemUnitId);
            }

            if (itemUnitIds.Count == 0)
                return;

            string itemUnitIdsText = string.Join(",", itemUnitIds.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            DataTable rebuildSchemaStatus = new DataTable();
            // The NOT EXISTS test on batch, item, store, RefType and the receipt id means that
            // running this again for the same receipts inserts nothing. The insert is sent through
            // GetData, and the filled table is not read.
            GetData(@"
INSERT INTO melrolia_stock_balances (
    MovementDate, ItemID, StoreID, BatchID, IsPackageOperation, QtyIn, QtyOut,
    Notes, RefID, RefType, UserID, CompanyID, ReceiptID, CreatedAt, UpdatedAt
)
SELECT
    COALESCE(br.InvoiceDate, br.CreatedAt, NOW()) AS MovementDate,
    br.ItemID,
    br.StoreID,
    br.BatchID,
    0 AS IsPackageOperation,
    br.QuantityInStoreUnit AS QtyIn,
    0.0 AS QtyOut,
    'MELROLIA_CAT7_BATCH_RECEIPT_OPENING' AS Notes,
    br.ReceiptID AS RefID,
    'BATCH_RECEIPT_OPENING' AS RefType,
    COALESCE(br.CreatedBy, 1) AS UserID,
    COALESCE(br.CompanyID, 0) AS CompanyID,
    br.ReceiptID AS ReceiptID,
    NOW() AS CreatedAt,
    NOW() AS UpdatedAt
FROM melrolia_batch_receipts br
WHERE br.ItemUnitID IN (" + itemUnitIdsText + @")
  AND br.StoreID = @StoreID
  AND NOT EXISTS (
      SELECT 1
      FROM melrolia_stock_balances m
      WHERE m.BatchID = br.BatchID
        AND m.ItemID = br.ItemID
        AND m.StoreID = br.StoreID
        AND m.RefType = 'BATCH_RECEIPT_OPENING'
        AND m.RefID = br.ReceiptID
  );",
                new MySqlParameter[]
                {
                    new MySqlParameter("@StoreID", storeId)
                }, rebuildSchemaStatus, transaction);
        }

        /// <summary>
        /// Clears the target table first so that reused tables do not build up rows. Inside a
        /// transaction the command runs on that transaction's connection with a 30-second timeout.
        /// </summary>
        private void GetData(string query, MySqlParameter[] parameters, DataTable table, MySqlTransaction transaction)
        {
            if (table != null)
                table.Clear();

            if (transaction == null)
            {
                _db.GetData(query, parameters, table);
                return;
            }

            using (MySqlCommand cmd = new MySqlCommand(query, transaction.Connection, transaction))
            {
                cmd.CommandTimeout = 30;
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);

                using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                {
                    adapter.Fill(table);
                }
            }
        }

        /// <summary>
        /// Same split as GetData: the transaction's connection when one is given, DatabaseAccess
        /// otherwise.
        /// </summary>
        private object ExecuteScalar(string query, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction == null)
                return _db.ExecuteScalar(query, parameters);

            using (MySqlCommand cmd = new MySqlCommand(query, transaction.Connection, transaction))
            {
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// A non-positive id gives fixed placeholder text, and a blank or missing name falls back
        /// to "#" plus the id, e.g. "#7".
        /// </summary>
        private string GetStoreName(int storeId, MySqlTransaction transaction)
        {
            if (storeId <= 0)
                return "غير محدد";

            object value = ExecuteScalar(@"SELECT stor_name FROM melrolia_stores WHERE stor_id = @StoreID LIMIT 1;",
                new MySqlParameter[]
                {
                    new MySqlParameter("@StoreID", storeId)
                }, transaction);

            string name = value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
            return string.IsNullOrWhiteSpace(name) ? "#" + storeId : name.Trim();
        }

        /// <summary>
        /// Returns an ItemUnitFactor with ItemID 0 and factor 1 for a bad id or a missing row,
        /// which the caller treats as not found.
        /// </summary>
        private InvoiceBatchFefoAllocationService.ItemUnitFactor GetItemUnit(int itemUnitId, MySqlTransaction transaction)
        {
            if (itemUnitId <= 0)
                return new InvoiceBatchFefoAllocationService.ItemUnitFactor();

            DataTable table = new DataTable();
            GetData("SELECT ItemID, UnitFactory FROM melrolia_itemaunites WHERE ItemUnitID = @ItemUnitID LIMIT 1;",
                new MySqlParameter[]
                {
                    new MySqlParameter("@ItemUnitID", itemUnitId)
                }, table, transaction);

            if (table.Rows.Count == 0)
                return new InvoiceBatchFefoAllocationService.ItemUnitFactor();

            DataRow row = table.Rows[0];
            return new InvoiceBatchFefoAllocationService.ItemUnitFactor
            {
                ItemID = ToInt(row["ItemID"]),
                UnitFactory = ToDecimal(row["UnitFactory"]) <= 0m ? 1m : ToDecimal(row["UnitFactory"])
            };
        }

        /// <summary>
        /// A decimal value is truncated toward zero, so 2.9 gives 2. Null and DBNull give 0.
        /// </summary>
        private static int ToInt(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            if (value is int) return (int)value;
            if (value is long) return (int)(long)value;
            if (value is decimal) return (int)(decimal)value;
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0m;
            if (value is decimal) return (decimal)value;
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        private static string ToText(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        }

        /// <summary>
        /// Numeric types count as true when not zero. Any other value is true only when its text is
        /// "1" or "Y" in any case, so for example "true" gives false.
        /// </summary>
        private static bool ToBool(object value)
        {
            if (value == null || value == DBNull.Value)
                return false;

            if (value is bool)
                return (bool)value;

            if (value is byte)
                return (byte)value != 0;

            if (value is sbyte)
                return (sbyte)value != 0;

            if (value is short)
                return (short)value != 0;

            if (value is int)
                return (int)value != 0;

            if (value is long)
                return (long)value != 0;

            string text = Convert.ToString(value);
            return text == "1" || text.Equals("Y", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses through the value's string form with the current culture and keeps only the date
        /// part. Unparseable values give null.
        /// </summary>
        private static DateTime? ToNullableDate(object value)
        {
            if (value == null || value == DBNull.Value)
                return null;

            DateTime result;
            if (DateTime.TryParse(Convert.ToString(value), out result))
                return result.Date;

            return null;
        }

        /// <summary>
        /// UnitFactory starts at 1, so an empty instance carries factor 1 and ItemID 0.
        /// </summary>
        private sealed class ItemUnitFactor
        {
            public int ItemID { get; set; }
            public decimal UnitFactory { get; set; } = 1m;
        }
        /// <summary>
        /// Used only when no transaction is supplied.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
    }

    /// <summary>
    /// Output of AllocateSaleByFefo. The quantity totals are in base units, and Allocations and
    /// Warnings are created empty and filled during the allocation.
    /// </summary>
    public sealed class InvoiceBatchFefoAllocationResult
    {
        public int ItemUnitID { get; set; }
        public int StoreID { get; set; }
        public decimal RequiredQty { get; set; }
        public decimal ValidAvailableQty { get; set; }
        public decimal ExpiredIgnoredQty { get; set; }
        public decimal MissingExpiryIgnoredQty { get; set; }
        public bool IgnoredExpiredBatches { get; set; }
        public bool IgnoredMissingExpiryBatches { get; set; }
        public bool IsSufficient { get; set; }
        public string BlockingMessage { get; set; } = string.Empty;
        public List<string> Warnings { get; } = new List<string>();
        public List<InvoiceBatchAllocation> Allocations { get; } = new List<InvoiceBatchAllocation>();
    }
}
