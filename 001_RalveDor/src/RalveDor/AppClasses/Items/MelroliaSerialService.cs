/*
 * Keeps the per-unit serial records in item_serials in step with inventory documents. It reads
 * per-unit serial settings through a small time-limited cache and lists or counts the serials
 * available in a store. Inside a caller-supplied MySQL transaction it receives, issues, returns,
 * transfers, writes off, counts, cancels and reverses serials. Each status or store change is
 * paired with a row in inventory_transactions_serials written by WriteMovement, and invoice lines
 * also get rows in invoice_serials through WriteInvoiceLink. ReverseTransfer, ReverseWriteOff and
 * ReverseStockCount find their work by reading those movement rows back by document key, so
 * forward and reverse steps must use the same key. Every public method that takes a
 * MySqlTransaction calls EnsureTransaction first and leaves commit or rollback to the caller, and
 * the first line also makes the class reachable project-wide under a second alias.
 */
global using DaqiqSerialService = RalveDor.AppClasses.Items.MelroliaSerialService;
using AccountModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Items
{
    /// <summary>
    /// Service layer for per-unit serial numbers. Provides availability lookups for the entry
    /// screens and movement stamping for the inventory engine. Receive, issue and return paths
    /// keep `item_serials.Status` in step with the serial movement rows.
    /// </summary>
    public static class MelroliaSerialService
    {
        public const string DocTypeInvoice = "Invoice";

        // Per-session cache of the serial settings on item_unit (tracks / required on
        // in / required on out / warranty months). A TTL bounds staleness so a setting
        // change made on another workstation is picked up within the window.
        private static readonly object CacheSync = new object();
        /// <summary>
        /// Keyed by item_unit ID. Dictionary is not safe for concurrent use, so every read, write
        /// and Clear goes through lock(CacheSync), and the lock is never held across a database
        /// call.
        /// </summary>
        private static readonly Dictionary<int, SerialCacheEntry> UnitCache = new Dictionary<int, SerialCacheEntry>();
        /// <summary>
        /// An entry stamped at time t is served while now minus t is under 90 seconds. Read again
        /// 89 seconds later, it comes from memory; at 90 seconds or later, GetSettings queries
        /// item_unit again and replaces it.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(90);

        static MelroliaSerialService()
        {
            // Hands InvalidateCache to MelroliaDatabaseContext under this key, so the cache can be
            // cleared from there as well. It runs once, before the class is first used.
            MelroliaDatabaseContext.Register("MelroliaSerialService", () => InvalidateCache());
        }

        /// <summary>Clears the per-session settings cache so fresh values load on the next read.</summary>
        public static void InvalidateCache()
        {
            // Drops the entries of all units at once, not only one. The next TracksSerial,
            // DefaultWarrantyMonths, IsRequiredOnIn or IsRequiredOnOut call for any unit goes back
            // to the database.
            lock (CacheSync) { UnitCache.Clear(); }
        }

        /// <summary>Whether <paramref name="itemUnitId"/> is flagged to track serial numbers.</summary>
        public static bool TracksSerial(int itemUnitId)
        {
            SerialCacheEntry s = GetSettings(itemUnitId);
            // GetSettings returns null only for an itemUnitId of zero or below. An ID with no
            // item_unit row yields an entry with every flag false, so both cases answer false
            // here.
            return s != null && s.TracksSerial;
        }

        /// <summary>Default warranty in months for the unit (0 = none).</summary>
        public static int DefaultWarrantyMonths(int itemUnitId)
        {
            SerialCacheEntry s = GetSettings(itemUnitId);
            // No row, a NULL warranty_months and a non-positive ID all come out as 0, because
            // ToInt maps DBNull to 0 and a fresh entry defaults to 0.
            return s == null ? 0 : s.WarrantyMonths;
        }

        /// <summary>Whether the unit requires a serial number to be recorded on inbound.</summary>
        public static bool IsRequiredOnIn(int itemUnitId)
        {
            SerialCacheEntry s = GetSettings(itemUnitId);
            // The required-on-in flag counts only when tracking is on: a unit with
            // serial_required_on_in = 1 but tracks_serial = 0 answers false.
            return s != null && s.TracksSerial && s.SerialRequiredOnIn;
        }

        /// <summary>Whether the unit requires a serial number to be recorded on outbound.</summary>
        public static bool IsRequiredOnOut(int itemUnitId)
        {
            SerialCacheEntry s = GetSettings(itemUnitId);
            // Same rule as IsRequiredOnIn: the outbound requirement is ignored unless the unit
            // also tracks serials.
            return s != null && s.TracksSerial && s.SerialRequiredOnOut;
        }

        /// <summary>
        /// Returns the cached entry while it is younger than CacheTtl; otherwise it reads the four
        /// settings from item_unit and caches them. The lock is released during the query, so two
        /// callers that miss together may both query, and the later store simply overwrites the
        /// earlier one. A missing row is cached too, as an all-false entry, so an unknown ID costs
        /// one query per TTL window.
        /// </summary>
        private static SerialCacheEntry GetSettings(int itemUnitId)
        {
            // Non-positive IDs never reach the cache or the database. The public readers treat the
            // resulting null as not tracked, no warranty and not required.
            if (itemUnitId <= 0) return null;
            lock (CacheSync)
            {
                SerialCacheEntry cached;
                // UtcNow keeps the age check independent of local time-zone or daylight changes.
                if (UnitCache.TryGetValue(itemUnitId, out cached)
                    && DateTime.UtcNow - cached.At < CacheTtl)
                {
                    return cached;
                }
            }

            // The timestamp is taken before the query, so an entry's age counts from the start of
            // the read rather than its end.
            SerialCacheEntry settings = new SerialCacheEntry { At = DateTime.UtcNow };
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // COALESCE turns NULL flags into 0. warranty_months is read raw and its NULL
                    // becomes 0 through ToInt. Only the first matching row is read.
                    DataTable dt = db.GetData(
                        "SELECT COALESCE(tracks_serial, 0) AS tracks_serial,\n"
                        + "COALESCE(serial_required_on_in, 0) AS serial_required_on_in,\n"
                        + "COALESCE(serial_required_on_out, 0) AS serial_required_on_out,\n"
                        + "warranty_months FROM item_unit WHERE ID = ?ID LIMIT 1",
                        new MySqlParameter("?ID", MySqlDbType.Int32) { Value = itemUnitId });
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // ToBool accepts a bool, a byte array with a nonzero first byte, or any
                        // nonzero number, so the flag reads the same however the driver returns
                        // the column.
                        settings.TracksSerial = ToBool(dt.Rows[0]["tracks_serial"]);
                        settings.SerialRequiredOnIn = ToBool(dt.Rows[0]["serial_required_on_in"]);
                        settings.SerialRequiredOnOut = ToBool(dt.Rows[0]["serial_required_on_out"]);
                        settings.WarrantyMonths = ToInt(dt.Rows[0]["warranty_months"]);
                    }
                }
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Exceptions that IsUserFacingValidation accepts pass the filter unwrapped. Any
                // other failure is wrapped with the code SERIAL_SETTINGS_READ and the unit ID.
                // Nothing is cached on failure, so the next call tries the query again.
                throw ExceptionWrapper.Wrap(ex,
                    "SERIAL_SETTINGS_READ",
                    "MelroliaSerialService",
                    "reading serial settings for item_unit=" + itemUnitId.ToString(CultureInfo.InvariantCulture) + ".",
                    "Read",
                    MelroliaErrorCategory.Inventory,
                    "item_unit",
                    itemUnitId.ToString(CultureInfo.InvariantCulture));
            }

            lock (CacheSync)
            {
                // The indexer replaces an expired entry for the same unit rather than adding a
                // second one.
                UnitCache[itemUnitId] = settings;
            }
            return settings;
        }

        /// <summary>Counts available serials for the item-unit in a store.</summary>
        public static int CountAvailable(int itemUnitId, int storeId)
        {
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // A serial counts as being in the store when current_store_id equals the
                    // store, or when current_store_id is NULL and Inbound_store_id equals it. For
                    // example, a row with current_store_id NULL and Inbound_store_id 5 counts for
                    // store 5 and no other. There is no guard on the IDs here, so a non-positive
                    // ID still runs the query.
                    return ToInt(db.ExecuteScalar(
                        "SELECT COUNT(*) FROM item_serials WHERE item_unit_id = ?ID AND Status = 0"
                        + " AND (current_store_id = ?Store OR (current_store_id IS NULL AND Inbound_store_id = ?Store))",
                        new MySqlParameter("?ID", MySqlDbType.Int32) { Value = itemUnitId },
                        new MySqlParameter("?Store", MySqlDbType.Int32) { Value = storeId }));
                }
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Wrapped the same way as the settings read, under SERIAL_COUNT_AVAILABLE, with
                // the unit ID as the record key.
                throw ExceptionWrapper.Wrap(ex,
                    "SERIAL_COUNT_AVAILABLE",
                    "MelroliaSerialService",
                    "counting available serials item_unit=" + itemUnitId.ToString(CultureInfo.InvariantCulture)
                        + " store=" + storeId.ToString(CultureInfo.InvariantCulture) + ".",
                    "Read",
                    MelroliaErrorCategory.Inventory,
                    "item_serials",
                    itemUnitId.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Returns serials currently available (status 0, resident in the given store) for the
        /// item-unit, optionally filtered by a serial prefix. Used by sales/transfer/count
        /// screens to populate their selection lists.
        /// </summary>
        public static List<AvailableSerial> GetAvailable(int itemUnitId, int storeId, string search = null, int max = 500)
        {
            List<AvailableSerial> list = new List<AvailableSerial>();
            // Unlike CountAvailable, a non-positive unit or store returns an empty list without
            // querying.
            if (itemUnitId <= 0 || storeId <= 0) return list;
            try
            {
                List<MySqlParameter> parameters = new List<MySqlParameter>
                {
                    new MySqlParameter("?ID", MySqlDbType.Int32) { Value = itemUnitId },
                    new MySqlParameter("?Store", MySqlDbType.Int32) { Value = storeId }
                };
                string filter = string.Empty;
                // A blank or whitespace search adds no filter. Otherwise the trimmed text becomes
                // a prefix pattern: a search of " AB1 " binds "AB1%", which matches AB1, AB100 and
                // AB1X but not XAB1.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    filter = " AND serial_no LIKE ?Search";
                    parameters.Add(new MySqlParameter("?Search", MySqlDbType.VarChar) { Value = search.Trim() + "%" });
                }
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // The store rule is the same as in CountAvailable. The limit is concatenated
                    // as a number rather than bound, and clamped to at least 1, so max = 0 or -5
                    // returns at most one row and the default returns up to 500. Ordering by
                    // Inbound_date, then ID, lists the oldest receipts first.
                    DataTable dt = db.GetData(
                        "SELECT ID, serial_no, unit_cost, layer_id, in_invoice_id, received_date FROM item_serials"
                        + " WHERE item_unit_id = ?ID AND Status = 0"
                        + " AND (current_store_id = ?Store OR (current_store_id IS NULL AND Inbound_store_id = ?Store))"
                        + filter
                        + " ORDER BY Inbound_date, ID LIMIT " + Math.Max(1, max) + ";",
                        parameters.ToArray());
                    foreach (DataRow row in dt.Rows)
                    {
                        // NULL layer_id and in_invoice_id stay null on the result. A NULL
                        // received_date becomes DateTime.MinValue, so callers test for that value
                        // rather than for null when the date is missing.
                        list.Add(new AvailableSerial
                        {
                            SerialID = ToLong(row["ID"]),
                            SerialNo = Convert.ToString(row["serial_no"]),
                            UnitCost = ToDecimal(row["unit_cost"]),
                            LayerID = row["layer_id"] != DBNull.Value ? (long?)ToLong(row["layer_id"]) : null,
                            InInvoiceID = row["in_invoice_id"] != DBNull.Value ? (int?)ToInt(row["in_invoice_id"]) : null,
                            ReceivedDate = row["received_date"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["received_date"])
                        });
                    }
                }
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex,
                    "SERIAL_LIST_AVAILABLE",
                    "MelroliaSerialService",
                    "listing available serials item_unit=" + itemUnitId.ToString(CultureInfo.InvariantCulture)
                        + " store=" + storeId.ToString(CultureInfo.InvariantCulture) + ".",
                    "List",
                    MelroliaErrorCategory.Inventory,
                    "item_serials",
                    itemUnitId.ToString(CultureInfo.InvariantCulture));
            }
            return list;
        }

        /// <summary>Loads the serial-selection rows already recorded for an invoice (used to re-populate the panel).</summary>
        public static DataTable GetForInvoice(int invoiceId)
        {
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // invoice_serials.ID holds the invoice ID, because WriteInvoiceLink inserts it
                    // there, so one invoice returns the link rows of all its lines. The inner join
                    // drops any link whose serial_id has no item_serials row. The DataTable is
                    // returned as read, with every invoice_serials column plus serial_no.
                    return db.GetData(
                        "SELECT is_.*, ist.serial_no FROM invoice_serials is_"
                        + " INNER JOIN item_serials ist ON ist.ID = is_.serial_id WHERE is_.ID = ?ID;",
                        new MySqlParameter("?ID", MySqlDbType.Int32) { Value = invoiceId });
                }
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                throw ExceptionWrapper.Wrap(ex,
                    "SERIAL_INVOICE_READ",
                    "MelroliaSerialService",
                    "loading invoice serials id=" + invoiceId.ToString(CultureInfo.InvariantCulture) + ".",
                    "Read",
                    MelroliaErrorCategory.Inventory,
                    "invoice",
                    invoiceId.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Loads the serial rows already recorded for one grid line (<c>invoice_details.ID</c>).</summary>
        public static List<InvoiceSerialSelection> GetForInvoiceDetail(int invoiceDetailId)
        {
            List<InvoiceSerialSelection> list = new List<InvoiceSerialSelection>();
            // A non-positive detail ID returns an empty list without querying.
            if (invoiceDetailId <= 0) return list;

            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // Ordering by qty_sign puts outbound links (0) before inbound links (1), each
                    // group in insertion order by ID.
                    DataTable dt = db.GetData(
                        "SELECT is_.serial_id, ist.serial_no, is_.unit_cost, is_.layer_id"
                        + " FROM invoice_serials is_"
                        + " INNER JOIN item_serials ist ON ist.ID = is_.serial_id"
                        + " WHERE is_.invoice_detail_id = ?Detail"
                        + " ORDER BY is_.qty_sign, is_.ID;",
                        new MySqlParameter("?Detail", MySqlDbType.Int32) { Value = invoiceDetailId });

                    foreach (DataRow row in dt.Rows)
                    {
                        // Only the serial ID, number, cost and layer are carried. A NULL layer_id
                        // stays null, and a NULL unit_cost becomes 0 through ToDecimal.
                        list.Add(new InvoiceSerialSelection
                        {
                            SerialID = ToLong(row["serial_id"]),
                            SerialNo = Convert.ToString(row["serial_no"]),
                            UnitCost = ToDecimal(row["unit_cost"]),
                            LayerID = row["layer_id"] != DBNull.Value ? (long?)ToLong(row["layer_id"]) : null
                        });
                    }
                }
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Wrapped under SERIAL_DETAIL_READ, with the detail ID as the record key.
                throw ExceptionWrapper.Wrap(ex,
                    "SERIAL_DETAIL_READ",
                    "MelroliaSerialService",
                    "loading invoice_detail serials id=" + invoiceDetailId.ToString(CultureInfo.InvariantCulture) + ".",
                    "Read",
                    MelroliaErrorCategory.Inventory,
                    "invoice",
                    invoiceDetailId.ToString(CultureInfo.InvariantCulture));
            }

            return list;
        }

        /// <summary>Builds selection rows from the serial master.</summary>
        public static List<InvoiceSerialSelection> GetSelectionsByIds(IEnumerable<long> serialIds)
        {
            // Duplicates and non-positive IDs are dropped first. When nothing is left, the method
            // returns an empty list without opening a connection.
            List<long> ids = DistinctPositive(serialIds);
            if (ids.Count == 0)
            {
                return new List<InvoiceSerialSelection>();
            }

            // The IN list is built only from long values formatted with the invariant culture, so
            // it holds plain digits and commas. Input [7, 7, 0, 3] gives the list "7,3".
            string idList = string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            using (DatabaseAccess db = new DatabaseAccess())
            {
                // Rows come back in database order, not input order. An ID with no row is simply
                // absent, so the result can be shorter than the input.
                return db.GetData(
                    "SELECT ist.ID AS serial_id, ist.serial_no, ist.unit_cost, ist.layer_id\n"
                    + "FROM item_serials ist WHERE ist.ID IN (" + idList + ")",
                    null)
                    .AsEnumerable()
                    .Select(row => new InvoiceSerialSelection
                    {
                        SerialID = Convert.ToInt64(row["serial_id"]),
                        SerialNo = Convert.ToString(row["serial_no"]),
                        UnitCost = Convert.ToDecimal(row["unit_cost"]),
                        LayerID = row["layer_id"] != DBNull.Value ? (long?)Convert.ToInt64(row["layer_id"]) : null
                    })
                    .ToList();
            }
        }

        /// <summary>Finds the inbound layer already stamped for a purchase/invoice line.</summary>
        public static long? FindInboundLayerId(MySqlTransaction tx, int invoiceId, int itemUnitId, int storeId)
        {
            // Looks for a layer with source_type 'Purchase' and this invoice as source_id, for the
            // given unit and store. With several matches the lowest ID wins, and null comes back
            // when there is none or layer_id is NULL. The query runs on the transaction's own
            // connection, so it sees rows written earlier in the same transaction.
            EnsureTransaction(tx);
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT layer_id FROM inventory_layers\n"
                + "WHERE source_type = ?Src AND source_id = ?Invoice\n"
                + "AND item_unit_id = ?ID AND Store_cs_id = ?Store\n"
                + "ORDER BY ID LIMIT 1;", tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?Src", "Purchase");
                cmd.Parameters.AddWithValue("?Invoice", invoiceId);
                cmd.Parameters.AddWithValue("?ID", itemUnitId);
                cmd.Parameters.AddWithValue("?Store", storeId);
                object scalar = cmd.ExecuteScalar();
                return scalar == null || scalar == DBNull.Value ? (long?)null : Convert.ToInt64(scalar);
            }
        }

        /// <summary>
        /// Inbound fast path: inserts one serial per entered number in InStock status, writes
        /// its receive movement and links it to the invoice line.
        /// <paramref name="layerId"/> is the layer created by this same save, if any.
        /// </summary>
        public static void ReceiveSerials(MySqlTransaction tx, int invoiceId, int invoiceDetailId, int lineNo,
            int itemUnitId, int storeId, IEnumerable<string> serialNumbers, decimal unitCost, long? layerId,
            int? supplierAccId, DateTime date, int userId, int? centerId)
        {
            // The transaction check runs before anything else, even for an empty list.
            EnsureTransaction(tx);
            // NormalizeSerials trims, drops blanks and throws on a repeated number before any row
            // is written, so a duplicate in the input leaves the database untouched.
            List<string> serials = NormalizeSerials(serialNumbers);
            // With no usable numbers, nothing is inserted, logged or linked.
            if (serials.Count == 0) return;

            foreach (string serialNo in serials)
            {
                // InsertSerial returns the new row's ID, or the ID of a cancelled serial with the
                // same number that it brought back. The movement and the link below both need that
                // ID, so the three calls must stay in this order.
                long serialId = InsertSerial(tx, itemUnitId, storeId, serialNo, unitCost,
                    layerId, invoiceId, invoiceDetailId, supplierAccId, date);
                // The receive movement has no source store, the line's store as destination, and
                // the invoice ID as its key.
                WriteMovement(tx, serialId, SerialMoveType.Receive, null, storeId,
                    SerialStatus.InStock, SerialStatus.InStock, invoiceId, userId, centerId, null);
                // qtySign 1 marks the link as inbound; ReadInvoiceSerialIds with direction 1 finds
                // these rows again.
                WriteInvoiceLink(tx, invoiceId, invoiceDetailId, lineNo, itemUnitId, storeId,
                    serialId, serialNo, unitCost, qtySign: 1);
            }
        }

        /// <summary>The same inbound movement for an Opening line opened with an inline serial list.</summary>
        public static int ReceiveOpeningSerials(MySqlTransaction tx, int itemId, int itemUnitId, int storeId,
            IEnumerable<string> serialNumbers, decimal unitCost, long? layerId, DateTime date, int userId, int? centerId)
        {
            // Same normalisation and empty-input rule as ReceiveSerials. The return value is the
            // number of serials entered, or 0 when there are none.
            EnsureTransaction(tx);
            List<string> serials = NormalizeSerials(serialNumbers);
            if (serials.Count == 0) return 0;

            foreach (string serialNo in serials)
            {
                // Invoice and detail are passed as 0, which InsertSerial stores as NULL inbound
                // references, and no supplier account is set.
                long serialId = InsertSerial(tx, itemUnitId, storeId, serialNo, unitCost,
                    layerId, 0, 0, null, date);
                // The movement is keyed by the item ID rather than an invoice, and no
                // invoice_serials link is written, so invoice-keyed readers never see these
                // serials.
                WriteMovement(tx, serialId, SerialMoveType.Receive, null, storeId,
                    SerialStatus.InStock, SerialStatus.InStock, itemId, userId, centerId, "افتتاحی");
            }
            return serials.Count;
        }

        /// <summary>
        /// Balances preexisting stock on the inventory-count grid: inserts one <c>InStock</c>
        /// serial per entered number and writes a count-adjust movement, with no account/quantity
        /// effects.
        ///
        /// <para><b>Cost:</b> when the layer engine is on, the new serials are allocated onto the
        /// store's open layers (oldest first); the store must have enough open quantity to cover
        /// them. Every serial takes <paramref name="unitCost"/>.</para>
        ///
        /// <para><b>Warranty:</b> every serial takes <paramref name="warrantyMonths"/>; a value
        /// below <c>0</c> is clamped to <c>0</c>.</para>
        ///
        /// <para><b>Capacity:</b> the count may establish at most the running balance minus the
        /// serials already sold out of the store.</para>
        /// </summary>
        public static int BalanceExistingStock(MySqlTransaction tx, int itemUnitId, int storeId,
            IEnumerable<string> serialNumbers, decimal unitCost, int warrantyMonths, DateTime date,
            int userId, int? centerId)
        {
            EnsureTransaction(tx);
            // Input is normalised first, so an empty list returns 0 before any check below, even
            // when the unit or store ID is invalid.
            List<string> serials = NormalizeSerials(serialNumbers);
            if (serials.Count == 0) return 0;
            // Both IDs must be positive once there is something to insert.
            if (itemUnitId <= 0 || storeId <= 0)
            {
                throw new InvalidOperationException("تعیین موجودی بضاعتی با شماره سریال مستلزم کالا و انبار مشخص است.");
            }
            // A cost of zero is accepted; only negative costs are rejected.
            if (unitCost < 0m)
            {
                throw new InvalidOperationException("بهای واحد تعادل موجودی نمی‌تواند منفی باشد.");
            }

            // Back-fill capacity: balance minus serials already sold out of the store.
            decimal balance = GetBalance(tx, itemUnitId, storeId);
            // IssueSerials keeps current_store_id when it marks a serial Sold, so sold serials
            // still carry this store. They are subtracted from the ledger balance to get the room
            // left for new serials.
            int alreadySold = CountSoldSerials(tx, itemUnitId, storeId);
            decimal capacity = balance - alreadySold;
            // Worked example: balance 10 with 3 sold gives capacity 7, so 7 serials pass and 8
            // throw. The 0.0005 tolerance absorbs small decimal noise: balance 6.9996 with none
            // sold still admits 7 serials, since 7 is not above 7.0001.
            if (serials.Count > capacity + 0.0005m)
            {
                throw new InvalidOperationException(
                    "تعادل موجودی نمی‌تواند بیش از جایگاه فعلی انبار را به سند وارد کند.\nتعداد شماره سریال وارد شده: " + serials.Count.ToString(CultureInfo.InvariantCulture)
                    + "\nموجودی دفتری کالا: " + FormatDecimal(balance)
                    + " — سریال‌های قبلاً فروخته‌شده: " + alreadySold.ToString(CultureInfo.InvariantCulture)
                    + " — جایگاه باقیمانده: " + FormatDecimal(Math.Max(0m, capacity)) + "." + Environment.NewLine
                    + "مازاد را ابتدا با ثبت خرید یا بازگشت فروش وارد انبار کنید.");
            }

            // Pool the store's open layers so the new serials carry a layer.
            List<KeyValuePair<long, int>> costPool = new List<KeyValuePair<long, int>>();
            // With the costing engine off, the pool stays empty and every serial is inserted
            // without a layer.
            if (ItemCostingEngine.IsEnabled())
            {
                int coverable = 0;
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT layer_id, qty_in, qty_consumed FROM inventory_layers\n"
                    + "WHERE item_unit_id = ?ID AND Store_cs_id = ?Store AND (qty_in - qty_consumed) > 0\n"
                    + "ORDER BY layer_date, ID;", tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("?ID", itemUnitId);
                    cmd.Parameters.AddWithValue("?Store", storeId);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Layers are read oldest first, and reading stops once their whole units
                        // cover the serial count, so later layers are not pulled into the pool.
                        while (reader.Read() && coverable < serials.Count)
                        {
                            decimal openQty = Convert.ToDecimal(reader["qty_in"], CultureInfo.InvariantCulture)
                                - Convert.ToDecimal(reader["qty_consumed"], CultureInfo.InvariantCulture);
                            // Only whole units are usable, with the same 0.0005 tolerance. Open
                            // quantity 2.9996 yields 3 units and 2.5 yields 2; 0.4 yields 0 and is
                            // skipped.
                            int units = (int)Math.Floor(Math.Max(0m, openQty) + 0.0005m);
                            if (units <= 0) continue;
                            costPool.Add(new KeyValuePair<long, int>(
                                Convert.ToInt64(reader["layer_id"], CultureInfo.InvariantCulture), units));
                            coverable += units;
                        }
                    }
                }
                // The cost ledger and the serial ledger must describe the same quantity.
                if (coverable < serials.Count)
                {
                    // Thrown before any serial is inserted, so a shortfall writes nothing. The
                    // check sits inside the engine-enabled branch and does not apply when layers
                    // are off.
                    throw new InvalidOperationException(
                        "تعداد سریال‌های واردشده برای تعادل با آمار لایه‌های موجودی انبار پشتیبانی نمی‌شود.\nسریال‌ها: " + serials.Count.ToString(CultureInfo.InvariantCulture)
                        + " — پشتوانه لایه‌زنده: " + coverable.ToString(CultureInfo.InvariantCulture) + "."
                        + Environment.NewLine + "مازاد را ابتدا با ثبت خرید یا بازگشت فروش وارد انبار کنید.");
                }
            }

            // Serials take layers in pool order. Pool [(L1, 2), (L2, 3)] with 4 serials gives L1,
            // L1, L2, L2: after the second serial, unitsTaken reaches 2 and the index moves to L2.
            // Because coverable is at least the serial count, the index never runs past the last
            // entry while serials remain.
            int costPoolIndex = 0;
            int unitsTaken = 0;
            foreach (string serialNo in serials)
            {
                long? layerId = null;
                if (costPool.Count > 0)
                {
                    layerId = costPool[costPoolIndex].Key;
                    if (++unitsTaken >= costPool[costPoolIndex].Value)
                    {
                        costPoolIndex++;
                        unitsTaken = 0;
                    }
                }

                // Invoice and detail 0 mean no inbound invoice references. InsertSerial writes
                // warranty_months 0, which the update below overwrites.
                long serialId = InsertSerial(tx, itemUnitId, storeId, serialNo, unitCost,
                    layerId, 0, 0, null, date);

                // Warranty is set in a separate update because InsertSerial always writes 0
                // months, including when it brings back a cancelled serial. Only months and start
                // date are set; warranty_due_date is not touched here.
                using (MySqlCommand upd = new MySqlCommand(
                    "UPDATE item_serials SET warranty_months = ?Months, warranty_start_date = ?Start WHERE ID = ?Serial;", tx.Connection, tx))
                {
                    // Negative months are clamped, so -3 is stored as 0.
                    upd.Parameters.AddWithValue("?Months", Math.Max(0, warrantyMonths));
                    upd.Parameters.AddWithValue("?Start", date);
                    upd.Parameters.AddWithValue("?Serial", serialId);
                    upd.ExecuteNonQuery();
                }
                // The key is 0, which WriteMovement stores as NULL. These count-adjust rows
                // therefore carry no document key, and the key-based reversal methods never pick
                // them up.
                WriteMovement(tx, serialId, SerialMoveType.CountAdjust, null, storeId,
                    SerialStatus.InStock, SerialStatus.InStock, 0, userId, centerId, "تعادل موجودی");
            }
            return serials.Count;
        }

        /// <summary>
        /// Ledger quantity of the unit in the store: the sum of qty_in minus qty_out over all its
        /// inventory_transactions rows. When there are none, COALESCE replaces the NULL sum with 0.
        /// </summary>
        private static decimal GetBalance(MySqlTransaction tx, int itemUnitId, int storeId)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM inventory_transactions WHERE item_unit_id = ?ID AND store_cs_id = ?Store;", tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?ID", itemUnitId);
                cmd.Parameters.AddWithValue("?Store", storeId);
                object scalar = cmd.ExecuteScalar();
                return scalar == null || scalar == DBNull.Value ? 0m : Convert.ToDecimal(scalar, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Counts serials of the unit whose current_store_id is this store and whose status is
        /// Sold; the status is the enum's integer concatenated into the SQL. Serials with a NULL
        /// current store are not counted.
        /// </summary>
        private static int CountSoldSerials(MySqlTransaction tx, int itemUnitId, int storeId)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM item_serials WHERE item_unit_id = ?ID AND current_store_id = ?Store AND Status = " + (int)SerialStatus.Sold + ";", tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?ID", itemUnitId);
                cmd.Parameters.AddWithValue("?Store", storeId);
                object scalar = cmd.ExecuteScalar();
                return scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Renders a quantity without a spurious decimal tail, culture-independent.</summary>
        private static string FormatDecimal(decimal value)
        {
            // Whole values print without decimals, so 7.0000 gives "7". Other values print up to
            // three decimals with trailing zeros dropped, rounding beyond that: 7.5 gives "7.5"
            // and 7.12345 gives "7.123".
            return value == decimal.Truncate(value)
                ? value.ToString("0", CultureInfo.InvariantCulture)
                : value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>Finds the opening-stock layer of an item-unit in a store.</summary>
        public static long? FindOpeningLayerId(MySqlTransaction tx, int itemId, int itemUnitId, int storeId)
        {
            // Matches a layer of the unit and store whose source_id equals the item ID. The lowest
            // layer ID wins, and null comes back when there is none or layer_id is NULL.
            EnsureTransaction(tx);
            try
            {
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT layer_id FROM inventory_layers\n"
                + "WHERE source_id = ?Item\n"
                + "AND item_unit_id = ?ID AND Store_cs_id = ?Store\n"
                + "ORDER BY ID LIMIT 1;", tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?Item", itemId);
                cmd.Parameters.AddWithValue("?ID", itemUnitId);
                cmd.Parameters.AddWithValue("?Store", storeId);
                object scalar = cmd.ExecuteScalar();
                return scalar == null || scalar == DBNull.Value ? (long?)null : Convert.ToInt64(scalar);
            }
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Failures other than user-facing validation are wrapped under
                // SERIAL_OPENING_LAYER, with the unit ID as the record key.
                throw ExceptionWrapper.Wrap(ex,
                    "SERIAL_OPENING_LAYER",
                    "MelroliaSerialService",
                    "resolving opening layer item=" + itemId.ToString(CultureInfo.InvariantCulture)
                        + " item_unit=" + itemUnitId.ToString(CultureInfo.InvariantCulture)
                        + " store=" + storeId.ToString(CultureInfo.InvariantCulture) + ".",
                    "Read",
                    MelroliaErrorCategory.Inventory,
                    "item",
                    itemUnitId.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Cancels the in-stock serials recorded for an opening-stock item; throws if any of
        /// them has already left stock.
        /// </summary>
        public static void CancelOpeningSerials(MySqlTransaction tx, int itemId, int itemUnitId, int storeId,
            int userId, int? centerId)
        {
            // Works in two passes: first it reads and checks every matching serial, then it
            // updates them. A serial in any status other than InStock or Cancelled aborts the
            // whole call before any row is changed.
            EnsureTransaction(tx);
            List<long> targetSerials = new List<long>();
            // A serial matches when either its current or its inbound store is this store, so one
            // received here and since transferred away is still checked.
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT ID, Status\n"
                + "FROM item_serials WHERE item_unit_id = ?ID AND item_id = ?Item\n"
                + "AND (current_store_id = ?Store OR Inbound_store_id = ?Store);",
                tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?ID", itemUnitId);
                cmd.Parameters.AddWithValue("?Store", storeId);
                cmd.Parameters.AddWithValue("?Item", itemId);
                // The IDs are collected and the reader closed before updating. MySQL Connector/NET
                // allows only one open data reader per connection, and the updates use the same
                // connection.
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int status = Convert.ToInt32(reader["Status"]);
                        if (status != (int)SerialStatus.InStock && status != (int)SerialStatus.Cancelled)
                        {
                            throw new InvalidOperationException("یکی از سریال‌های این کالا از موجودی خارج شده و حذف آن ممکن نیست." + Environment.NewLine + "ابتدا سند مربوط به خروج را کاتب کنید.");
                        }
                        // Already cancelled serials are skipped, so a second call changes nothing.
                        if (status == (int)SerialStatus.InStock)
                        {
                            targetSerials.Add(Convert.ToInt64(reader["ID"]));
                        }
                    }
                }
            }

            foreach (long serialId in targetSerials)
            {
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE item_serials SET Status = ?Valid WHERE ID = ?Serial;", tx.Connection, tx))
                {
                    // Each serial is cancelled and logged with a count-adjust movement from the
                    // store to no store. The movement is keyed by the item ID, the same key
                    // ReceiveOpeningSerials used.
                    cmd.Parameters.AddWithValue("?Valid", (int)SerialStatus.Cancelled);
                    cmd.Parameters.AddWithValue("?Serial", serialId);
                    cmd.ExecuteNonQuery();
                }
                WriteMovement(tx, serialId, SerialMoveType.CountAdjust, storeId, null,
                    SerialStatus.InStock, SerialStatus.Cancelled, itemId, userId, centerId, "حذف از افتتاحی");
            }
        }

        /// <summary>
        /// Marks the given serials Sold and writes the sales issue movements. Every serial must
        /// belong to the item-unit, sit in the source store and be available.
        /// <paramref name="warrantyMonths"/> is the warranty to stamp; pass <c>0</c> for none.
        /// </summary>
        public static void IssueSerials(MySqlTransaction tx, int invoiceId, int invoiceDetailId, int lineNo,
            int itemUnitId, int storeId, IEnumerable<long> serialIds, int? customerAccId,
            DateTime date, int warrantyMonths, int userId, int? centerId)
        {
            EnsureTransaction(tx);
            // Null input, non-positive IDs and repeats are dropped, as in DistinctPositive. With
            // nothing left, the method returns without touching the database.
            List<long> ids = (serialIds ?? Enumerable.Empty<long>()).Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return;

            // One query loads all the serials with FOR UPDATE, locking their rows until the
            // transaction ends so other transactions cannot change them between the checks and the
            // updates. The IN list holds only formatted long values.
            string inList = string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            Dictionary<long, string> serialNos = new Dictionary<long, string>();
            Dictionary<long, decimal> costs = new Dictionary<long, decimal>();
            Dictionary<long, int> currentStatus = new Dictionary<long, int>();
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT ID, serial_no, unit_cost, Status, item_unit_id, current_store_id FROM item_serials"
                + " WHERE ID IN (" + inList + ") FOR UPDATE;", tx.Connection, tx))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    long id = Convert.ToInt64(reader["ID"]);
                    string serialNo = Convert.ToString(reader["serial_no"]);
                    int status = Convert.ToInt32(reader["Status"]);
                    int rowUnit = Convert.ToInt32(reader["item_unit_id"]);
                    // A NULL current store becomes 0, which never equals a positive store ID, so
                    // such a serial fails the store check.
                    int rowStore = reader["current_store_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["current_store_id"]);

                    // Each row must belong to the unit, sit in the store and be InStock or
                    // ReturnedToStock. The first failing row throws, before any update is made.
                    if (rowUnit != itemUnitId)
                        throw new InvalidOperationException("سریال " + serialNo + " به کالای دیگری تعلق دارد.");
                    if (rowStore != storeId)
                        throw new InvalidOperationException("سریال " + serialNo + " در این انبار نیست.");
                    if (status != (int)SerialStatus.InStock && status != (int)SerialStatus.ReturnedToStock)
                        throw new InvalidOperationException("سریال " + serialNo + " در وضعیت صدور حواله انتقال نیست.");

                    serialNos[id] = serialNo;
                    costs[id] = Convert.ToDecimal(reader["unit_cost"]);
                    currentStatus[id] = status;
                }
            }

            // The reader returns only existing rows, so an unknown ID would otherwise be skipped
            // silently; this loop turns it into an error.
            foreach (long id in ids)
            {
                if (!serialNos.ContainsKey(id))
                    throw new InvalidOperationException("سریال موردنظر در سیستم یافت نشد.");
            }

            // The sale date without its time of day becomes the warranty start.
            DateTime dueDate = date.Date;
            foreach (KeyValuePair<long, string> kv in serialNos)
            {
                // warranty_due_date is the start plus the months when months is positive, and NULL
                // otherwise: 12 months from start S gives S plus 12 months through DATE_ADD, while
                // 0 months gives NULL. The same customer value fills both Outbound_account_id and
                // customer_account_id.
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE item_serials SET Status = " + (int)SerialStatus.Sold + ", Outbound_invoice_id = ?Invoice, Outbound_detail_id = ?Detail,\n"
                    + "Outbound_date = ?Date, Outbound_account_id = ?Cust, customer_account_id = ?Cust,\n"
                    + "warranty_months = ?Months, warranty_start_date = ?Due,\n"
                    + "warranty_due_date = IF(?Months > 0, DATE_ADD(?Due, INTERVAL ?Months MONTH), NULL)\n"
                    + "WHERE ID = ?KeyValue;", tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("?Invoice", invoiceId);
                    // Non-positive detail and customer IDs are stored as NULL.
                    cmd.Parameters.AddWithValue("?Detail", invoiceDetailId > 0 ? (object)invoiceDetailId : DBNull.Value);
                    cmd.Parameters.AddWithValue("?Date", date);
                    cmd.Parameters.AddWithValue("?Cust", customerAccId.HasValue && customerAccId.Value > 0 ? (object)customerAccId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("?Months", Math.Max(0, warrantyMonths));
                    cmd.Parameters.AddWithValue("?Due", dueDate);
                    cmd.Parameters.AddWithValue("?KeyValue", kv.Key);
                    cmd.ExecuteNonQuery();
                }

                // The movement records the status each serial had before the sale (InStock or
                // ReturnedToStock) and Sold after it, from the store to no store.
                WriteMovement(tx, kv.Key, SerialMoveType.Sell, storeId, null,
                    (SerialStatus)currentStatus[kv.Key], SerialStatus.Sold, invoiceId, userId, centerId, null);
                // qtySign 0 marks the link as outbound. The cost comes from the serial row, not
                // from the caller.
                WriteInvoiceLink(tx, invoiceId, invoiceDetailId, lineNo, itemUnitId, storeId,
                    kv.Key, kv.Value, costs[kv.Key], qtySign: 0);
            }
        }

        /// <summary>
        /// Updates `warranty_months` and `warranty_due_date` on a serial after the sales line
        /// has already been stamped. Used when the operator changes the warranty override on
        /// the line; the line detail itself is updated separately by the invoice save.
        /// </summary>
        public static void StampWarranty(MySqlTransaction tx, long serialId, int months, DateTime? start)
        {
            EnsureTransaction(tx);
            // The transaction is checked first, so a missing transaction throws even for a
            // non-positive serial ID, which otherwise does nothing.
            if (serialId <= 0) return;
            using (MySqlCommand cmd = new MySqlCommand(
                "UPDATE item_serials SET warranty_months = ?Months, warranty_start_date = ?Start,\n"
                + "warranty_due_date = IF(?Months > 0 AND ?Start IS NOT NULL, DATE_ADD(?Start, INTERVAL ?Months MONTH), NULL)\n"
                + "WHERE ID = ?KeyValue;", tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?Months", Math.Max(0, months));
                // The start is bound only when months is positive; otherwise it is NULL, so the
                // SQL IF leaves warranty_due_date NULL. Months 6 with a start gives due = start +
                // 6 months. Months 0 gives NULL start and due. Months 6 with no start stores 6
                // months but no start or due date.
                cmd.Parameters.AddWithValue("?Start", start.HasValue && months > 0 ? (object)start.Value.Date : DBNull.Value);
                cmd.Parameters.AddWithValue("?KeyValue", serialId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Distinct serial ids recorded for an invoice with a given `qty_sign` (0=out, 1=in).</summary>
        public static List<long> ReadInvoiceSerialIds(MySqlTransaction tx, int invoiceId, int direction)
        {
            EnsureTransaction(tx);
            List<long> ids = new List<long>();
            // A non-positive invoice returns an empty list once the transaction check has passed.
            if (invoiceId <= 0) return ids;
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT DISTINCT serial_id FROM invoice_serials WHERE ID = ?ID AND qty_sign = ?Sign;", tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?ID", invoiceId);
                cmd.Parameters.AddWithValue("?Sign", direction);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long sid = Convert.ToInt64(reader["serial_id"]);
                        // The SQL already returns distinct IDs. The check here also drops
                        // non-positive IDs, and the list keeps the order in which rows arrive.
                        if (sid > 0 && !ids.Contains(sid)) ids.Add(sid);
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Sales return: each sold serial of the item-unit goes back into the given store with
        /// status <c>ReturnedToStock</c>, its outbound references are cleared, and a return
        /// movement plus an inbound invoice link are written.
        /// </summary>
        public static void ReturnSoldSerials(MySqlTransaction tx, int invoiceId, int invoiceDetailId, int lineNo,
            int itemUnitId, int storeId, IEnumerable<long> serialIds, DateTime date, int userId, int? centerId)
        {
            EnsureTransaction(tx);
            List<long> ids = DistinctPositive(serialIds);
            if (ids.Count == 0) return;

            foreach (long serialId in ids)
            {
                string serialNo; decimal cost;
                // This overload requires status Sold and passes no expected store, so a sold
                // serial is accepted whichever store it sits in. The row is locked with FOR
                // UPDATE.
                LoadSerialForMovement(tx, serialId, itemUnitId, null, SerialStatus.Sold, out serialNo, out cost);

                // The serial goes back to the given store, which may differ from the one it was
                // sold from. Its outbound invoice, date and customer fields are cleared, while the
                // warranty fields are left as they were.
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE item_serials SET\n"
                    + "Status = " + (int)SerialStatus.ReturnedToStock + ",\n"
                    + "current_store_id = ?Store,\n"
                    + "Outbound_invoice_id = NULL,\n"
                    + "Outbound_detail_id = NULL,\n"
                    + "Outbound_date = NULL,\n"
                    + "Outbound_account_id = NULL,\n"
                    + "customer_account_id = NULL\n"
                    + "WHERE ID = ?KeyValue;", tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("?Store", storeId);
                    cmd.Parameters.AddWithValue("?KeyValue", serialId);
                    cmd.ExecuteNonQuery();
                }

                // Logged from no store to the return store, with status going from Sold to
                // ReturnedToStock.
                WriteMovement(tx, serialId, SerialMoveType.SalesReturn, null, storeId,
                    SerialStatus.Sold, SerialStatus.ReturnedToStock, invoiceId, userId, centerId, null);
                // qtySign 1 marks the link as inbound; the cost is the serial's own unit_cost.
                WriteInvoiceLink(tx, invoiceId, invoiceDetailId, lineNo, itemUnitId, storeId,
                    serialId, serialNo, cost, qtySign: 1);
            }
        }

        /// <summary>
        /// Purchase return: each listed serial must be available in the store; it is taken out
        /// of stock and the return movement and outbound invoice link are written.
        /// </summary>
        public static void ReturnToSupplierSerials(MySqlTransaction tx, int invoiceId, int invoiceDetailId, int lineNo,
            int itemUnitId, int storeId, IEnumerable<long> serialIds, DateTime date, int userId, int? centerId)
        {
            EnsureTransaction(tx);
            List<long> ids = DistinctPositive(serialIds);
            if (ids.Count == 0) return;

            foreach (long serialId in ids)
            {
                string serialNo; decimal cost;
                // This overload requires the serial to be in this store with status InStock or
                // ReturnedToStock, and returns that status for the movement.
                SerialStatus currentStatus = LoadSerialForMovement(tx, serialId, itemUnitId, storeId, out serialNo, out cost);

                // Only the status changes; current_store_id keeps the store.
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE item_serials SET Status = " + (int)SerialStatus.Damaged + "\n"
                    + "WHERE ID = ?KeyValue;", tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("?KeyValue", serialId);
                    cmd.ExecuteNonQuery();
                }

                // Logged from the store to no store, with the status read above as the starting
                // status.
                WriteMovement(tx, serialId, SerialMoveType.PurchaseReturn, storeId, null,
                    currentStatus, SerialStatus.Damaged, invoiceId, userId, centerId, null);
                // qtySign 0 marks the link as outbound.
                WriteInvoiceLink(tx, invoiceId, invoiceDetailId, lineNo, itemUnitId, storeId,
                    serialId, serialNo, cost, qtySign: 0);
            }
        }

        /// <summary>
        /// Store transfer: for every serial on the transfer, flip its current store to the
        /// destination and write a store-to-store movement. The item-unit, the source store and
        /// the available status are validated before the update.
        /// </summary>
        public static void TransferSerials(MySqlTransaction tx, int transferId, int itemUnitId,
            int fromStoreId, int toStoreId, IEnumerable<long> serialIds, DateTime date, int userId, int? centerId)
        {
            EnsureTransaction(tx);
            // Invalid document or store IDs throw here instead of returning. They are checked
            // before the serial list, so they fail even for an empty list, and a transfer to the
            // same store is rejected.
            if (transferId <= 0)
            {
                throw new InvalidOperationException("شماره سند حواله انبارگردانی معتبر نیست.");
            }
            if (fromStoreId <= 0 || toStoreId <= 0 || fromStoreId == toStoreId)
            {
                throw new InvalidOperationException("انبار مبدأ و مقصد برای انتقال سریال‌ها معتبر نیست.");
            }

            List<long> ids = DistinctPositive(serialIds);
            if (ids.Count == 0) return;

            foreach (long serialId in ids)
            {
                string serialNo; decimal cost;
                // Each serial is checked and locked on its own. If one fails, the exception
                // propagates with the earlier serials already moved inside the transaction.
                SerialStatus currentStatus = LoadSerialForMovement(tx, serialId, itemUnitId, fromStoreId, out serialNo, out cost);

                // Only the store changes; the status stays as it was.
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE item_serials SET current_store_id = ?ToStore\n"
                    + "WHERE ID = ?KeyValue;", tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("?ToStore", toStoreId);
                    cmd.Parameters.AddWithValue("?KeyValue", serialId);
                    cmd.ExecuteNonQuery();
                }

                // The status is recorded unchanged on both sides. The from and to stores, and the
                // transfer ID as key, are what ReverseTransfer reads back.
                WriteMovement(tx, serialId, SerialMoveType.Transfer, fromStoreId, toStoreId,
                    currentStatus, currentStatus, transferId, userId, centerId, "تحویل");
            }
        }

        /// <summary>
        /// Reverses a <see cref="TransferSerials"/> step: each serial still in the destination
        /// store is moved back to the source store. Throws when a serial is no longer available
        /// or no longer in the destination.
        /// </summary>
        public static void ReverseTransfer(MySqlTransaction tx, int transferId, int userId, int? centerId)
        {
            EnsureTransaction(tx);
            // A non-positive transfer ID returns quietly, whereas TransferSerials throws for it.
            if (transferId <= 0) return;

            List<Tuple<long, int, int, SerialStatus>> moves = new List<Tuple<long, int, int, SerialStatus>>();
            // Reads every movement under this key that has a destination store, oldest first,
            // joined to each serial's current status. All rows are read before any update, since
            // the connection can hold only one open reader.
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT m.serial_id, m.Store_cs_id, m.Store_cs_id_to, s.Status FROM inventory_transactions_serials m INNER JOIN item_serials s ON s.ID = m.serial_id WHERE m.m_key = ?ID AND m.Store_cs_id_to IS NOT NULL ORDER BY m.ID;",
                tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?ID", transferId);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        moves.Add(Tuple.Create(
                            Convert.ToInt64(reader["serial_id"]),
                            Convert.ToInt32(reader["Store_cs_id"]),
                            Convert.ToInt32(reader["Store_cs_id_to"]),
                            (SerialStatus)Convert.ToInt32(reader["Status"])));
                    }
                }
            }

            // Only the earliest movement per serial is used, so a serial logged twice under this
            // key is restored from its first from/to pair.
            foreach (Tuple<long, int, int, SerialStatus> move in moves.GroupBy(m => m.Item1).Select(g => g.First()))
            {
                // The status checked is the serial's current one, so a serial sold or written off
                // after the transfer blocks the reversal.
                if (move.Item4 != SerialStatus.InStock && move.Item4 != SerialStatus.ReturnedToStock)
                {
                    throw new InvalidOperationException("سند انتقال قابل بازگشت نیست زیرا سریال‌ها بعد از انتقال در فروش یا امور مرجوع تغییر کرده‌اند.");
                }

                using (MySqlCommand restore = new MySqlCommand(
                    "UPDATE item_serials SET current_store_id = ?FromStore WHERE ID = ?KeyValue AND current_store_id = ?ToStore;",
                    tx.Connection, tx))
                {
                    restore.Parameters.AddWithValue("?FromStore", move.Item2);
                    restore.Parameters.AddWithValue("?ToStore", move.Item3);
                    restore.Parameters.AddWithValue("?KeyValue", move.Item1);
                    // The update matches only while the serial still sits in the destination
                    // store. If it has moved on, zero rows change and the method throws.
                    int updated = restore.ExecuteNonQuery();
                    if (updated != 1)
                    {
                        throw new InvalidOperationException("انتقال این سریال قابل بازگشت اتمیک نبود.");
                    }
                }

                // The reverse movement swaps the stores and keeps the status.
                WriteMovement(tx, move.Item1, SerialMoveType.Transfer, move.Item3, move.Item2,
                    move.Item4, move.Item4, transferId, userId, centerId, "بازگشت انتقال");
            }
        }

        /// <summary>
        /// Damage / missing write-off: each serial's status flips to
        /// <see cref="SerialStatus.Damaged"/> or <see cref="SerialStatus.MissingInCount"/> per the
        /// kind selected at save time and a store-adjust movement is logged.
        /// Throws on any serial that is not available or whose item-unit / store does not match
        /// the line, so a write-off cannot take a sold or moved serial out of the ledger.
        /// </summary>
        public static List<string> WriteOffSerials(MySqlTransaction tx, int transferId, int itemUnitId, int storeId,
            IEnumerable<long> serialIds, int kind, DateTime date, int userId, int? centerId, int lineId = 0)
        {
            EnsureTransaction(tx);
            // Document and store IDs are checked before the kind and before the list, so they fail
            // even for an empty list.
            if (transferId <= 0)
            {
                throw new InvalidOperationException("شماره سند حواله خسارت/تلف معتبر نیست.");
            }
            if (storeId <= 0)
            {
                throw new InvalidOperationException("انبار مستند خسارت/تلف برای ثبت سریال مشخص نیست.");
            }

            SerialStatus target;
            string eventKind;
            // kind 2 writes serials off as MissingInCount and kind 3 as Damaged; any other value
            // throws. Each choice also sets the fixed comment stored on the movement.
            switch (kind)
            {
                case 2: target = SerialStatus.MissingInCount; eventKind = "گُم شده"; break;
                case 3: target = SerialStatus.Damaged; eventKind = "خسارت‌دیده"; break;
                default:
                    throw new InvalidOperationException("نوع حواله خسارت/تلف باید کسری ویژه (گم شده) یا اضافه باشد.");
            }

            List<string> result = new List<string>();
            List<long> ids = DistinctPositive(serialIds);
            // An empty list returns an empty result, but only after the checks above have passed.
            if (ids.Count == 0) return result;

            foreach (long serialId in ids)
            {
                string serialNo;
                SerialStatus currentStatus;

                // Each serial is locked with FOR UPDATE and checked for unit, store and status
                // before it is updated. The first failure throws with the serial number in the
                // message.
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT item_unit_id, current_store_id, Status, serial_no FROM item_serials WHERE ID = ?KeyValue FOR UPDATE;",
                    tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("?KeyValue", serialId);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            throw new InvalidOperationException("سریال موردنظر در سیستم یافت نشد.");
                        }
                        serialNo = Convert.ToString(reader["serial_no"]);
                        int sta = Convert.ToInt32(reader["Status"]);

                        if (Convert.ToInt32(reader["item_unit_id"]) != itemUnitId)
                            throw new InvalidOperationException("سریال " + serialNo + " به این کالا تعلق ندارد.");
                        // A NULL current store also fails the store check.
                        if (reader["current_store_id"] == DBNull.Value || Convert.ToInt32(reader["current_store_id"]) != storeId)
                            throw new InvalidOperationException("سریال " + serialNo + " در این انبار نیست.");
                        if (sta != (int)SerialStatus.InStock && sta != (int)SerialStatus.ReturnedToStock)
                            throw new InvalidOperationException("سریال " + serialNo + " در این وضعیت جهت ثبت خسارت/تلف قابل انتخاب نیست.");

                        currentStatus = (SerialStatus)sta;
                    }
                }

                using (MySqlCommand update = new MySqlCommand(
                    "UPDATE item_serials SET Status = ?Target WHERE ID = ?KeyValue;", tx.Connection, tx))
                {
                    update.Parameters.AddWithValue("?Target", (int)target);
                    update.Parameters.AddWithValue("?KeyValue", serialId);
                    update.ExecuteNonQuery();
                }

                // This is the only movement in the file written with an explicit date, so m_Date
                // takes the document date instead of being left out of the INSERT.
                WriteMovement(tx, serialId, SerialMoveType.StoreAdjust, storeId, null,
                    currentStatus, target, transferId, userId, centerId, eventKind, date);
                // With a line ID, one placeholder link of this line (serial_id 0 with a negative
                // qty_sign) is filled with the serial. LIMIT 1 fills one placeholder per serial,
                // so three serials fill up to three placeholders. When none remain, the update
                // changes nothing and no error is raised.
                if (lineId > 0)
                {
                    using (MySqlCommand link = new MySqlCommand(
                        "UPDATE invoice_serials SET serial_id = ?Serial WHERE ID = ?Invoice AND invoice_detail_id = ?Line AND item_unit_id = ?Unit AND qty_sign < 0 AND serial_id = 0 LIMIT 1;",
                        tx.Connection, tx))
                    {
                        link.Parameters.AddWithValue("?Invoice", transferId);
                        link.Parameters.AddWithValue("?Line", lineId);
                        link.Parameters.AddWithValue("?Unit", itemUnitId);
                        link.Parameters.AddWithValue("?Serial", serialId);
                        link.ExecuteNonQuery();
                    }
                }
                // The result lists the serial numbers in the order they were processed.
                result.Add(serialNo);
            }
            return result;
        }

        /// <summary>
        /// Reverses a write-off (damage or shortage): each serial is restored to its prior
        /// available status at the store recorded on the write-off movement, falling back to the
        /// document's store. Throws if a serial has moved on since the write-off, so the caller
        /// cannot silently re-stock goods that have moved on.
        /// </summary>
        public static void ReverseWriteOff(MySqlTransaction tx, int transferId, int userId, int? centerId)
        {
            EnsureTransaction(tx);
            // A non-positive ID returns without reading anything.
            if (transferId <= 0) return;

            List<Tuple<long, long, string, int?, SerialStatus, SerialStatus, long>> rows = new List<Tuple<long, long, string, int?, SerialStatus, SerialStatus, long>>();
            // Reads the document's movements with m_type 6, oldest first, with each serial's
            // number and current status. Tuple items are: 1 movement ID, 2 serial ID, 3 serial
            // number, 4 source store, 5 and 6 the statuses before and after, 7 the current status.
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT m.ID AS move_id, m.serial_id, s.serial_no, m.Store_cs_id, m.Status_from, m.Status_to, s.Status FROM inventory_transactions_serials m INNER JOIN item_serials s ON s.ID = m.serial_id WHERE m.m_key = ?ID AND m.m_type = 6 ORDER BY m.ID;",
                tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?ID", transferId);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(Tuple.Create(
                            Convert.ToInt64(reader["move_id"]),
                            Convert.ToInt64(reader["serial_id"]),
                            Convert.ToString(reader["serial_no"]),
                            reader["Store_cs_id"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["Store_cs_id"]),
                            (SerialStatus)Convert.ToInt32(reader["Status_from"]),
                            (SerialStatus)Convert.ToInt32(reader["Status_to"]),
                            Convert.ToInt64(reader["Status"])));
                    }
                }
            }
            // No movements means there is nothing to undo.
            if (rows.Count == 0) return;

            // Fallback store: the first non-null destination store among the same movements.
            int? documentStoreId = null;
            using (MySqlCommand first = new MySqlCommand(
                "SELECT Store_cs_id_to FROM inventory_transactions_serials WHERE m_key = ?ID AND m_type = 6 AND Store_cs_id_to IS NOT NULL LIMIT 1;",
                tx.Connection, tx))
            {
                first.Parameters.AddWithValue("?ID", transferId);
                object scalar = first.ExecuteScalar();
                if (scalar != null && scalar != DBNull.Value)
                    documentStoreId = Convert.ToInt32(scalar);
            }

            // Only the earliest movement per serial is processed.
            foreach (Tuple<long, long, string, int?, SerialStatus, SerialStatus, long> group in rows.GroupBy(r => r.Item2).Select(g => g.First()))
            {
                if (group.Item7 != group.Item1)
                    throw new InvalidOperationException("حواله انبارگردانی «" + group.Item3 + "» قابل بازگشت اتمیک نیست زیرا وضعیت سریال‌ها تغییر کرده است.");

                // The restore store is the movement's source store, or else the fallback. With
                // neither, or with a non-positive one, the method throws.
                int? restoreTo = group.Item4.HasValue ? group.Item4 : documentStoreId;
                if (!restoreTo.HasValue || restoreTo.Value <= 0)
                    throw new InvalidOperationException("حواله انبارگردانی «" + group.Item3 + "» انبار بازگشت اتمیک ندارد.");

                // A serial that was ReturnedToStock before the write-off goes back to that status;
                // every other prior status becomes InStock.
                SerialStatus restore = (group.Item5 == SerialStatus.ReturnedToStock) ? SerialStatus.ReturnedToStock : SerialStatus.InStock;
                using (MySqlCommand revert = new MySqlCommand(
                    "UPDATE item_serials SET Status = ?Revert, current_store_id = ?Back\n"
                    + "WHERE ID = ?KeyValue AND Status = ?Current;", tx.Connection, tx))
                {
                    revert.Parameters.AddWithValue("?Revert", (int)restore);
                    revert.Parameters.AddWithValue("?Back", restoreTo.Value);
                    revert.Parameters.AddWithValue("?KeyValue", group.Item2);
                    revert.Parameters.AddWithValue("?Current", (int)group.Item6);
                    // The update matches only while the serial still has the status the movement
                    // set. Otherwise no row changes and the method throws.
                    if (revert.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("بازگشت اتمیک حواله انبارگردانی برای سریال «" + group.Item3 + "» امکان‌پذیر نشد.");
                    }
                }
                // Logged from no store to the restore store, going from the written-off status to
                // the restored one.
                WriteMovement(tx, group.Item2, SerialMoveType.StoreAdjust, null, restoreTo.Value,
                    group.Item6, restore, transferId, userId, centerId, "بازگشت حواله انبارگردانی");
            }
        }

        /// <summary>
        /// Stock count: reconciles a serial item's ledger with what was physically counted.
        /// <paramref name="countedExistingIds"/> are available serials of the item-unit in the
        /// store that the operator confirmed as present; every other available serial there is
        /// moved to MissingInCount with a count-adjust movement. <paramref name="newSerialNumbers"/>
        /// are entered afresh: a new number is inserted InStock, while a number that already
        /// exists on a MissingInCount or Cancelled serial of the item-unit is brought back InStock
        /// at the counted store. Any other existing number is rejected. The confirmed plus new
        /// serials must equal <paramref name="countedQty"/>.
        /// </summary>
        public static void ApplyStockCount(MySqlTransaction tx,
            int countId, int itemUnitId, int storeId, int countedQty, IEnumerable<long> countedExistingIds,
            IEnumerable<string> newSerialNumbers, decimal unitCost, long? layerId,
            DateTime date, int userId, int? centerId)
        {
            EnsureTransaction(tx);
            // Confirmed IDs are de-duplicated, and non-positive ones dropped, before counting.
            HashSet<long> kept = new HashSet<long>(DistinctPositive(countedExistingIds));

            List<string> newSerials = NormalizeSerials(newSerialNumbers);
            // Worked example: countedQty 5 with 3 confirmed and 2 new numbers passes, while 3
            // confirmed and 1 new throws, as does any negative countedQty. The check runs before
            // any read or write.
            if (countedQty < 0 || kept.Count + newSerials.Count != countedQty)
            {
                throw new InvalidOperationException(
                    "«تعداد سند» باید با جمع سریال‌های تأیید‌شده و سریال‌های جدیدِ شمارش برابر باشد.");
            }

            // Snapshot every currently-available serial for this item-unit + counted store;
            // confirmed serials are checked explicitly against this live set.
            Dictionary<long, SerialStatus> available = new Dictionary<long, SerialStatus>();
            // Only current_store_id is matched here, so a serial with a NULL current store is not
            // in this snapshot. The two status codes are literal in the SQL.
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT ID, Status FROM item_serials WHERE item_unit_id = ?ID AND current_store_id = ?Store AND Status IN (0, 2);", tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?ID", itemUnitId);
                cmd.Parameters.AddWithValue("?Store", storeId);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        available[Convert.ToInt64(reader["ID"])] = (SerialStatus)Convert.ToInt32(reader["Status"]);
                    }
                }
            }
            // A confirmed ID outside the snapshot (another store, another unit, or a status not
            // listed) aborts before anything is written.
            if (kept.Any(id => !available.ContainsKey(id)))
            {
                throw new InvalidOperationException("برخی سریال‌های تأیید‌شده برای این کالا و انبار در دسترس نیستند.");
            }

            // Any available serial not physically seen by the counters moves to MissingInCount.
            foreach (KeyValuePair<long, SerialStatus> pair in available.Where(kv => !kept.Contains(kv.Key)))
            {
                using (MySqlCommand update = new MySqlCommand("UPDATE item_serials SET Status = " + (int)SerialStatus.MissingInCount + " WHERE ID = ?KeyValue;", tx.Connection, tx))
                {
                    update.Parameters.AddWithValue("?KeyValue", pair.Key);
                    update.ExecuteNonQuery();
                }
                // The movement keeps the serial's earlier status and the store as its source,
                // which ReverseStockCount uses to put the serial back.
                WriteMovement(tx, pair.Key, SerialMoveType.CountAdjust, storeId, null,
                    pair.Value, SerialStatus.MissingInCount, countId, userId, centerId, "تحلیل موجودی");
            }

            // Unseen serials are marked first. A number typed as new that belonged to an
            // unconfirmed available serial is therefore found below with status MissingInCount and
            // brought back InStock, leaving two movements for that serial under this count.
            foreach (string serialNo in newSerials)
            {
                long foundId;
                // A number with no existing row keeps prior = Cancelled, so its movement is logged
                // as going from Cancelled to InStock.
                SerialStatus prior = SerialStatus.Cancelled;
                using (MySqlCommand find = new MySqlCommand(
                    "SELECT ID, Status FROM item_serials WHERE item_unit_id = ?ID AND serial_no = ?Code;", tx.Connection, tx))
                {
                    find.Parameters.AddWithValue("?ID", itemUnitId);
                    find.Parameters.AddWithValue("?Code", serialNo);
                    using (MySqlDataReader reader = find.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            foundId = Convert.ToInt64(reader["ID"]);
                            prior = (SerialStatus)Convert.ToInt32(reader["Status"]);
                            // Only MissingInCount and Cancelled rows may be re-entered. Any other
                            // existing row with the same number throws, possibly after earlier
                            // serials were already updated in this transaction.
                            if (prior != SerialStatus.MissingInCount && prior != SerialStatus.Cancelled)
                            {
                                throw new InvalidOperationException("سریال " + serialNo + " در حال استفاده است؛ فقط سریال خسارت دیده یا حذف‌شده قابل ورود مجدد است.");
                            }
                        }
                        else
                        {
                            foundId = 0;
                        }
                    }
                }

                long serialId;
                if (foundId > 0)
                {
                    // Revival resets the store, cost, layer and received date, but leaves the
                    // outbound and warranty fields as they are.
                    using (MySqlCommand update = new MySqlCommand(
                        "UPDATE item_serials SET Status = " + (int)SerialStatus.InStock + ", current_store_id = ?Store, unit_cost = ?Cost, layer_id = ?LayerId, received_date = ?Date WHERE ID = ?KeyValue;", tx.Connection, tx))
                    {
                        update.Parameters.AddWithValue("?Store", storeId);
                        update.Parameters.AddWithValue("?Cost", unitCost);
                        update.Parameters.AddWithValue("?LayerId", layerId.HasValue ? (object)layerId.Value : DBNull.Value);
                        update.Parameters.AddWithValue("?Date", date);
                        update.Parameters.AddWithValue("?KeyValue", foundId);
                        update.ExecuteNonQuery();
                        serialId = foundId;
                    }
                }
                else
                {
                    // A brand-new number goes through InsertSerial with no inbound invoice
                    // references.
                    serialId = InsertSerial(tx, itemUnitId, storeId, serialNo, unitCost,
                        layerId, 0, 0, null, date);
                }
                // Logged from no store to the counted store.
                WriteMovement(tx, serialId, SerialMoveType.CountAdjust, null, storeId,
                    prior, SerialStatus.InStock, countId, userId, centerId, "ثبت موجودی جدید");
            }
        }

        /// <summary>
        /// Reversal for <see cref="ApplyStockCount"/>: every serial moved by the count is put back
        /// to its prior status and source store, provided it still has the status the count gave it.
        /// </summary>
        public static void ReverseStockCount(MySqlTransaction tx, int countId, int userId, int? centerId)
        {
            EnsureTransaction(tx);
            // Non-positive IDs return quietly.
            if (countId <= 0) return;

            List<Tuple<long, int?, int?, SerialStatus, SerialStatus>> moves = new List<Tuple<long, int?, int?, SerialStatus, SerialStatus>>();
            // All movements under the count ID are read, of any type, oldest first, before any
            // update.
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT serial_id, Store_cs_id, Store_cs_id_to, Status_from, Status_to FROM inventory_transactions_serials WHERE m_key = ?ID ORDER BY ID;",
                tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?ID", countId);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        moves.Add(Tuple.Create(
                            Convert.ToInt64(reader["serial_id"]),
                            reader["Store_cs_id"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["Store_cs_id"]),
                            reader["Store_cs_id_to"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["Store_cs_id_to"]),
                            (SerialStatus)Convert.ToInt32(reader["Status_from"]),
                            (SerialStatus)Convert.ToInt32(reader["Status_to"])));
                    }
                }
            }

            // Only the earliest movement per serial is undone, restoring its recorded source store
            // and status. An unseen serial logged from store S as InStock to MissingInCount
            // returns to InStock at S. A newly entered one logged from no store as Cancelled to
            // InStock returns to Cancelled with current_store_id NULL.
            foreach (Tuple<long, int?, int?, SerialStatus, SerialStatus> inverse in moves.GroupBy(m => m.Item1).Select(g => g.First()))
            {
                int? restoredStore = inverse.Item2;
                using (MySqlCommand revert = new MySqlCommand(
                    "UPDATE item_serials SET Status = ?Back, current_store_id = ?Store WHERE ID = ?KeyValue AND Status = ?ForwardStatus;", tx.Connection, tx))
                {
                    revert.Parameters.AddWithValue("?Back", (int)inverse.Item4);
                    revert.Parameters.AddWithValue("?Store", restoredStore.HasValue ? (object)restoredStore.Value : DBNull.Value);
                    revert.Parameters.AddWithValue("?KeyValue", inverse.Item1);
                    revert.Parameters.AddWithValue("?ForwardStatus", (int)inverse.Item5);
                    // The update matches only while the serial still has the status the count gave
                    // it; otherwise the method throws.
                    if (revert.ExecuteNonQuery() != 1) throw new InvalidOperationException("برگشت اتمیک تحلیل موجودی به دلیل تغییر وضعیت سریال ثبت نشد.");
                }
                // The reverse movement swaps both the stores and the statuses.
                WriteMovement(tx, inverse.Item1, SerialMoveType.CountAdjust, inverse.Item3, inverse.Item2,
                    inverse.Item5, inverse.Item4, countId, userId, centerId, "بازگشت تحلیل موجودی");
            }
        }

        /// <summary>
        /// Serial reversal for a cancelled invoice. Sale movements are undone by bringing the
        /// serials back in stock; for a write-off document the serials get their sale data back;
        /// for any other document the serials it moved are cancelled. The invoice's serial links
        /// are removed at the end.
        /// </summary>
        public static void ReverseInvoiceEffects(MySqlTransaction tx, int invoiceId, int userId, int? centerId)
        {
            EnsureTransaction(tx);
            if (invoiceId <= 0) return;

            int kind;
            // Reads the document kind through the invoice's Type and locks the invoice row; a
            // missing row gives -1.
            using (MySqlCommand cmd = new MySqlCommand("SELECT m.m_type FROM invoices h INNER JOIN inventory_transactions_m m ON m.ID = h.Type WHERE h.ID = ?Invoice LIMIT 1 FOR UPDATE;", tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?Invoice", invoiceId);
                kind = Convert.ToInt32(cmd.ExecuteScalar() ?? -1);
            }

            List<Tuple<long, int>> saleSerials;
            // Movements with m_type 0 under this invoice are handled first. The reader is closed
            // before the updates, because the connection cannot run commands while a reader is
            // open.
            using (MySqlCommand cmd = AddInvoiceParameter(new MySqlCommand("SELECT serial_id, Store_cs_id FROM inventory_transactions_serials WHERE m_key = ?Invoice AND m_type = 0 ORDER BY ID;", tx.Connection, tx), invoiceId))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                saleSerials = new List<Tuple<long, int>>();
                while (reader.Read()) saleSerials.Add(Tuple.Create(Convert.ToInt64(reader["serial_id"]), Convert.ToInt32(reader["Store_cs_id"])));
                reader.Close();
                foreach (Tuple<long, int> s in saleSerials)
                {
                    // When kind is 2, the update also clears the outbound, customer and warranty
                    // fields; otherwise only status and store are reset. Either way the serial
                    // goes back InStock at the movement's source store, and the same test chooses
                    // the movement type and starting status recorded.
                    bool returning = kind == 2;
                    using (MySqlCommand update = new MySqlCommand(returning
                        ? "UPDATE item_serials SET Status = " + (int)SerialStatus.InStock + ", current_store_id = ?Store, Outbound_invoice_id = NULL, Outbound_detail_id = NULL, Outbound_date = NULL, Outbound_account_id = NULL, customer_account_id = NULL, warranty_months = 0, warranty_start_date = NULL, warranty_due_date = NULL WHERE ID = ?KeyValue;"
                        : "UPDATE item_serials SET Status = " + (int)SerialStatus.InStock + ", current_store_id = ?Store WHERE ID = ?KeyValue;", tx.Connection, tx))
                    {
                        update.Parameters.AddWithValue("?Store", s.Item2);
                        update.Parameters.AddWithValue("?KeyValue", s.Item1);
                        update.ExecuteNonQuery();
                    }
                    WriteMovement(tx, s.Item1, returning ? SerialMoveType.Sell : SerialMoveType.SalesReturn, null, s.Item2,
                        returning ? SerialStatus.Damaged : SerialStatus.Sold, SerialStatus.InStock, invoiceId, userId, centerId, "بازگشت سند فروش");
                }
            }

            if (kind == 3)
            {
                // For kind 3, any link row still without a serial (serial_id 0) blocks the
                // reversal before anything in this branch changes.
                using (MySqlCommand open = AddInvoiceParameter(new MySqlCommand("SELECT COUNT(*) FROM invoice_serials WHERE ID = ?Invoice AND serial_id = 0;", tx.Connection, tx), invoiceId))
                {
                    if (Convert.ToInt32(open.ExecuteScalar() ?? 0) > 0) throw new InvalidOperationException("امکان برگشت حواله خسارت/تلف به دلیل تکمیل شمار سریال در سند یافت نشد.");
                }
                // Each m_type 6 movement is handled in turn. The serial's own outbound invoice,
                // detail, customer, date and warranty values are read back and written again
                // together with status Sold.
                using (MySqlCommand lines = AddInvoiceParameter(new MySqlCommand("SELECT serial_id, Store_cs_id FROM inventory_transactions_serials WHERE m_key = ?Invoice AND m_type = 6 ORDER BY ID;", tx.Connection, tx), invoiceId))
                using (MySqlDataReader reader = lines.ExecuteReader())
                {
                    List<Tuple<long, int>> writeOff = new List<Tuple<long, int>>();
                    while (reader.Read()) writeOff.Add(Tuple.Create(Convert.ToInt64(reader["serial_id"]), Convert.ToInt32(reader["Store_cs_id"])));
                    reader.Close();
                    foreach (Tuple<long, int> w in writeOff)
                    {
                        int outInvoiceId = 0;
                        int? outDetailId = null;
                        int? customerId = null;
                        DateTime? outDate = null;
                        int warrantyMonths = 0;
                        DateTime? warrantyStart = null;
                        using (MySqlCommand read = new MySqlCommand("SELECT Outbound_invoice_id, Outbound_detail_id, customer_account_id, Outbound_date, warranty_months, warranty_start_date FROM item_serials WHERE ID = ?KeyValue;", tx.Connection, tx))
                        {
                            read.Parameters.AddWithValue("?KeyValue", w.Item1);
                            using (MySqlDataReader snapshot = read.ExecuteReader())
                            {
                                if (snapshot.Read())
                                {
                                    outInvoiceId = Convert.ToInt32(snapshot["Outbound_invoice_id"]);
                                    // Non-positive detail and customer IDs are treated as absent
                                    // and stored as NULL.
                                    if (snapshot["Outbound_detail_id"] != DBNull.Value && Convert.ToInt32(snapshot["Outbound_detail_id"]) > 0)
                                        outDetailId = Convert.ToInt32(snapshot["Outbound_detail_id"]);
                                    if (snapshot["customer_account_id"] != DBNull.Value && Convert.ToInt32(snapshot["customer_account_id"]) > 0)
                                        customerId = Convert.ToInt32(snapshot["customer_account_id"]);
                                    if (snapshot["Outbound_date"] != DBNull.Value)
                                        outDate = Convert.ToDateTime(snapshot["Outbound_date"]);
                                    warrantyMonths = snapshot["warranty_months"] == DBNull.Value ? 0 : Convert.ToInt32(snapshot["warranty_months"]);
                                    if (snapshot["warranty_start_date"] != DBNull.Value)
                                        warrantyStart = Convert.ToDateTime(snapshot["warranty_start_date"]);
                                }
                            }
                        }
                        // warranty_due_date is not part of this update and keeps its current
                        // value. The customer value fills both account columns.
                        using (MySqlCommand resell = new MySqlCommand("UPDATE item_serials SET Status = " + (int)SerialStatus.Sold + ", Outbound_invoice_id = ?Invoice, Outbound_detail_id = ?Detail, Outbound_date = ?OutDate, Outbound_account_id = ?Cust, customer_account_id = ?Cust, warranty_months = ?Months, warranty_start_date = ?WarrantyStart WHERE ID = ?KeyValue;", tx.Connection, tx))
                        {
                            resell.Parameters.AddWithValue("?Invoice", outInvoiceId > 0 ? (object)outInvoiceId : DBNull.Value);
                            resell.Parameters.AddWithValue("?Detail", outDetailId.HasValue ? (object)outDetailId.Value : DBNull.Value);
                            resell.Parameters.AddWithValue("?OutDate", outDate.HasValue ? (object)outDate.Value : DBNull.Value);
                            resell.Parameters.AddWithValue("?Cust", customerId.HasValue ? (object)customerId.Value : DBNull.Value);
                            resell.Parameters.AddWithValue("?Months", warrantyMonths);
                            resell.Parameters.AddWithValue("?WarrantyStart", warrantyStart.HasValue ? (object)warrantyStart.Value : DBNull.Value);
                            resell.Parameters.AddWithValue("?KeyValue", w.Item1);
                            resell.ExecuteNonQuery();
                        }
                        // Logged from the movement's store to no store, with status going from
                        // ReturnedToStock to Sold.
                        WriteMovement(tx, w.Item1, SerialMoveType.Sell, w.Item2, null, SerialStatus.ReturnedToStock, SerialStatus.Sold, invoiceId, userId, centerId, "بازگشت سپره‌بندی سند خسارت/تلف");
                    }
                }
            }
            else
            {
                // For any other kind, a link row without a serial blocks the reversal.
                using (MySqlCommand pending = new MySqlCommand("SELECT COUNT(*) FROM invoice_serials WHERE ID = ?Invoice AND serial_id = 0;", tx.Connection, tx))
                {
                    pending.Parameters.AddWithValue("?Invoice", invoiceId);
                    if (Convert.ToInt32(pending.ExecuteScalar() ?? 0) > 0) throw new InvalidOperationException("سند شمارش هنوز به‌سند شمارش متصل است و قابل برگشت نیست.");
                }
                // Every movement under the invoice key is read, of any type, together with the
                // serial's current status.
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT m.serial_id, m.Store_cs_id, s.Status FROM inventory_transactions_serials m INNER JOIN item_serials s ON s.ID = m.serial_id WHERE m.m_key = ?Invoice ORDER BY m.ID;",
                    tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("?Invoice", invoiceId);
                    List<Tuple<long, int, SerialStatus>> moves = new List<Tuple<long, int, SerialStatus>>();
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            moves.Add(Tuple.Create(Convert.ToInt64(reader["serial_id"]),
                                reader["Store_cs_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Store_cs_id"]),
                                (SerialStatus)Convert.ToInt32(reader["Status"])));
                        }
                    }
                    // Each serial is set to Cancelled and logged with a cancel movement. A source
                    // store of 0 or NULL is logged as no store.
                    foreach (Tuple<long, int, SerialStatus> m in moves)
                    {
                        using (MySqlCommand cancel = new MySqlCommand("UPDATE item_serials SET Status = " + (int)SerialStatus.Cancelled + " WHERE ID = ?KeyValue;", tx.Connection, tx))
                        {
                            cancel.Parameters.AddWithValue("?KeyValue", m.Item1);
                            cancel.ExecuteNonQuery();
                        }
                        WriteMovement(tx, m.Item1, SerialMoveType.Cancel, m.Item2 <= 0 ? (int?)null : m.Item2, null,
                            m.Item3, SerialStatus.Cancelled, invoiceId, userId, centerId, "بازگشت ثبت حواله");
                    }
                }
            }

            // Runs for every kind once the serial updates are done, removing all of the invoice's
            // link rows.
            using (MySqlCommand cleanup = new MySqlCommand(
                "DELETE FROM invoice_serials WHERE ID = ?Invoice;", tx.Connection, tx))
            {
                cleanup.Parameters.AddWithValue("?Invoice", invoiceId);
                cleanup.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts the serial as InStock, with the given store as both current and inbound store
        /// and warranty 0. Non-positive layer, invoice, detail and supplier IDs become NULL, and
        /// the new ID comes from LastInsertedId.
        /// </summary>
        private static long InsertSerial(MySqlTransaction tx, int itemUnitId, int storeId, string serialNo,
            decimal unitCost, long? layerId, int invoiceId, int invoiceDetailId, int? supplierAccId, DateTime date)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                "INSERT INTO item_serials (item_unit_id, serial_no, current_store_id, Status, unit_cost, layer_id,\n"
                + "Inbound_invoice_id, Inbound_detail_id, Inbound_store_id, received_date, Inbound_account_id, warranty_months)\n"
                + "VALUES (?ID, ?Serial, ?Store, " + (int)SerialStatus.InStock + ", ?Cost, ?LayerId, ?Invoice, ?Detail, ?Store, ?Date, ?InAcc, 0);", tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?ID", itemUnitId);
                cmd.Parameters.AddWithValue("?Serial", serialNo);
                cmd.Parameters.AddWithValue("?Store", storeId);
                cmd.Parameters.AddWithValue("?Cost", unitCost);
                cmd.Parameters.AddWithValue("?LayerId", layerId.HasValue && layerId.Value > 0 ? (object)layerId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("?Invoice", invoiceId > 0 ? (object)invoiceId : DBNull.Value);
                cmd.Parameters.AddWithValue("?Detail", invoiceDetailId > 0 ? (object)invoiceDetailId : DBNull.Value);
                cmd.Parameters.AddWithValue("?Date", date);
                cmd.Parameters.AddWithValue("?InAcc", supplierAccId.HasValue && supplierAccId.Value > 0 ? (object)supplierAccId.Value : DBNull.Value);
                try
                {
                    cmd.ExecuteNonQuery();
                    return cmd.LastInsertedId;
                }
                catch (MySqlException ex) when (ex.Number == 1062)
                {
                    // A cancelled serial keeps its serial_no, so inserting the same number again is
                    // rejected as a duplicate. If the conflicting row is exactly a cancelled serial,
                    // re-admit it as InStock at this store and reset its inbound/outbound data;
                    // any other duplicate is reported.
                    using (MySqlCommand probe = new MySqlCommand(
                        "SELECT ID, Status FROM item_serials WHERE item_unit_id = ?ID AND serial_no = ?Serial;", tx.Connection, tx))
                    {
                        probe.Parameters.AddWithValue("?ID", itemUnitId);
                        probe.Parameters.AddWithValue("?Serial", serialNo);
                        using (MySqlDataReader reader = probe.ExecuteReader())
                        {
                            if (!reader.Read() || Convert.ToInt32(reader["Status"]) != (int)SerialStatus.Cancelled)
                            {
                                throw new InvalidOperationException(
                                    "سریال " + serialNo + " در سیستم برای این کالا موجود است و تکرار آن مجاز نیست.");
                            }
                            long conflictId = Convert.ToInt64(reader["ID"]);
                            // The probe reader must be closed before the revive update runs on the
                            // same connection.
                            reader.Close();
                            using (MySqlCommand revive = new MySqlCommand(
                                "UPDATE item_serials SET Status = " + (int)SerialStatus.InStock + ", current_store_id = ?Store, unit_cost = ?Cost, layer_id = ?LayerId,\n"
                                + "Inbound_invoice_id = ?Invoice, Inbound_detail_id = ?Detail, Inbound_store_id = ?Store, received_date = ?Date,\n"
                                + "Inbound_account_id = ?InAcc, Outbound_invoice_id = NULL, Outbound_detail_id = NULL, Outbound_date = NULL,\n"
                                + "Outbound_account_id = NULL, warranty_months = 0, warranty_start_date = NULL, warranty_due_date = NULL,\n"
                                + "customer_account_id = NULL WHERE ID = ?KeyValue;", tx.Connection, tx))
                            {
                                revive.Parameters.AddWithValue("?Store", storeId);
                                revive.Parameters.AddWithValue("?Cost", unitCost);
                                revive.Parameters.AddWithValue("?LayerId", layerId.HasValue && layerId.Value > 0 ? (object)layerId.Value : DBNull.Value);
                                revive.Parameters.AddWithValue("?Invoice", invoiceId > 0 ? (object)invoiceId : DBNull.Value);
                                revive.Parameters.AddWithValue("?Detail", invoiceDetailId > 0 ? (object)invoiceDetailId : DBNull.Value);
                                revive.Parameters.AddWithValue("?Date", date);
                                revive.Parameters.AddWithValue("?InAcc", supplierAccId.HasValue && supplierAccId.Value > 0 ? (object)supplierAccId.Value : DBNull.Value);
                                revive.Parameters.AddWithValue("?KeyValue", conflictId);
                                revive.ExecuteNonQuery();
                            }
                            // The revived row's existing ID is returned, so callers link and log
                            // it like a fresh insert.
                            return conflictId;
                        }
                    }
                }
            }
        }

        private static List<long> DistinctPositive(IEnumerable<long> ids)
        {
            // Null becomes empty, non-positive IDs are dropped, and repeats are removed keeping
            // the first occurrence: [5, 0, 5, -2, 3] gives [5, 3].
            return (ids ?? Enumerable.Empty<long>()).Where(id => id > 0).Distinct().ToList();
        }

        /// <summary>
        /// First overload: locks the row with FOR UPDATE, then checks the unit, then the exact
        /// status, then the store only when expectedStoreId is given. ReturnSoldSerials passes no
        /// store and requires Sold.
        /// </summary>
        private static void LoadSerialForMovement(MySqlTransaction tx, long serialId, int expectedItemUnitId,
            int? expectedStoreId, SerialStatus expectedStatus, out string serialNo, out decimal cost)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT serial_no, unit_cost, item_unit_id, current_store_id, Status FROM item_serials WHERE ID = ?KeyValue FOR UPDATE;",
                tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?KeyValue", serialId);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("سریال موردنظر در سیستم یافت نشد.");
                    serialNo = Convert.ToString(reader["serial_no"]);
                    cost = Convert.ToDecimal(reader["unit_cost"]);

                    if (Convert.ToInt32(reader["item_unit_id"]) != expectedItemUnitId)
                        throw new InvalidOperationException("سریال " + serialNo + " به این کالا تعلق ندارد.");
                    if (Convert.ToInt32(reader["Status"]) != (int)expectedStatus)
                        throw new InvalidOperationException("وضعیت سریال " + serialNo + " برای این عملیات مجاز نیست.");
                    if (expectedStoreId.HasValue && (reader["current_store_id"] == DBNull.Value || Convert.ToInt32(reader["current_store_id"]) != expectedStoreId.Value))
                        throw new InvalidOperationException("سریال " + serialNo + " در این انبار نیست.");
                }
            }
        }

        /// <summary>
        /// Second overload: the store is required, and either InStock or ReturnedToStock is
        /// accepted. The actual status is returned so the movement can record it. Checks run unit,
        /// store, status, so a serial wrong on both store and status reports the store.
        /// </summary>
        private static SerialStatus LoadSerialForMovement(MySqlTransaction tx, long serialId, int expectedItemUnitId,
            int expectedStoreId, out string serialNo, out decimal cost)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT serial_no, unit_cost, item_unit_id, current_store_id, Status FROM item_serials WHERE ID = ?KeyValue FOR UPDATE;",
                tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?KeyValue", serialId);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("سریال موردنظر در سیستم یافت نشد.");
                    serialNo = Convert.ToString(reader["serial_no"]);
                    cost = Convert.ToDecimal(reader["unit_cost"]);
                    int currentStatus = Convert.ToInt32(reader["Status"]);

                    if (Convert.ToInt32(reader["item_unit_id"]) != expectedItemUnitId)
                        throw new InvalidOperationException("سریال " + serialNo + " به این کالا تعلق ندارد.");
                    if (reader["current_store_id"] == DBNull.Value || Convert.ToInt32(reader["current_store_id"]) != expectedStoreId)
                        throw new InvalidOperationException("سریال " + serialNo + " در این انبار نیست.");
                    if (currentStatus != (int)SerialStatus.InStock && currentStatus != (int)SerialStatus.ReturnedToStock)
                        throw new InvalidOperationException("سریال " + serialNo + " برای این عملیات در وضعیت مجاز نیست.");
                    return (SerialStatus)currentStatus;
                }
            }
        }

        private static void WriteMovement(MySqlTransaction tx, long serialId, SerialMoveType type,
            int? fromStore, int? toStore, SerialStatus statusFrom, SerialStatus statusTo,
            int key, int userId, int? centerId, string comment, DateTime? date = null)
        {
            // A null or default date leaves m_Date out of the column list entirely; only a real
            // date adds the column and its parameter.
            bool hasExplicitDate = date.HasValue && date.Value != default(DateTime);
            string dateColumn = hasExplicitDate ? ", m_Date" : string.Empty;
            string dateValue = hasExplicitDate ? ", ?EffectiveDate" : string.Empty;
            using (MySqlCommand cmd = new MySqlCommand(
                "INSERT INTO inventory_transactions_serials (serial_id, m_type, Store_cs_id, Store_cs_id_to, Status_from, Status_to,\n"
                + "m_key, User_ID, center_id, m_cmnt" + dateColumn + ")\n"
                + "VALUES (?Serial, ?Type, ?From, ?To, ?Valid, ?Valid2, ?KeyValue, ?User, ?Center, ?Comment" + dateValue + ");",
                tx.Connection, tx))
            {
                if (hasExplicitDate) cmd.Parameters.AddWithValue("?EffectiveDate", date.Value);
                cmd.Parameters.AddWithValue("?Serial", serialId);
                cmd.Parameters.AddWithValue("?Type", (int)type);
                // Absent stores, a key, user or center of 0 or below, and blank comments are all
                // stored as NULL. Statuses and the movement type are stored as their integer
                // values.
                cmd.Parameters.AddWithValue("?From", fromStore.HasValue ? (object)fromStore.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("?To", toStore.HasValue ? (object)toStore.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("?Valid", (int)statusFrom);
                cmd.Parameters.AddWithValue("?Valid2", (int)statusTo);
                cmd.Parameters.AddWithValue("?KeyValue", key > 0 ? (object)key : DBNull.Value);
                cmd.Parameters.AddWithValue("?User", userId > 0 ? (object)userId : DBNull.Value);
                cmd.Parameters.AddWithValue("?Center", centerId.HasValue && centerId.Value > 0 ? (object)centerId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("?Comment", !string.IsNullOrWhiteSpace(comment) ? (object)comment : DBNull.Value);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// invoice_serials.ID receives the invoice ID, so all links of one invoice share it;
        /// GetForInvoice, ReadInvoiceSerialIds and the cleanup in ReverseInvoiceEffects select by
        /// that column. Callers pass qtySign 1 for inbound links and 0 for outbound ones.
        /// </summary>
        private static void WriteInvoiceLink(MySqlTransaction tx, int invoiceId, int invoiceDetailId, int lineNo,
            int itemUnitId, int storeId, long serialId, string serialNo, decimal unitCost, int qtySign)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                "INSERT INTO invoice_serials (ID, invoice_detail_id, lineNo, item_unit_id, Store_cs_id, serial_id, SerialNo,\n"
                + "unit_cost, qty_sign) VALUES (?Invoice, ?Detail, ?Line, ?ID, ?Store, ?Serial, ?SerialNo, ?Cost, ?Sign);",
                tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue("?Invoice", invoiceId);
                // Non-positive detail and line numbers are stored as NULL.
                cmd.Parameters.AddWithValue("?Detail", invoiceDetailId > 0 ? (object)invoiceDetailId : DBNull.Value);
                cmd.Parameters.AddWithValue("?Line", lineNo > 0 ? (object)lineNo : DBNull.Value);
                cmd.Parameters.AddWithValue("?ID", itemUnitId);
                cmd.Parameters.AddWithValue("?Store", storeId);
                cmd.Parameters.AddWithValue("?Serial", serialId);
                cmd.Parameters.AddWithValue("?SerialNo", serialNo);
                cmd.Parameters.AddWithValue("?Cost", unitCost);
                cmd.Parameters.AddWithValue("?Sign", qtySign);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Cleans typed serial numbers: trims each one, skips null and blank entries, cuts anything
        /// longer than 120 characters to 120, and throws on a repeat compared case-insensitively.
        /// [" x ", "", null, "Y"] gives ["x", "Y"], while ["a1", " A1 "] throws.
        /// </summary>
        public static List<string> NormalizeSerials(IEnumerable<string> raw)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> cleaned = new List<string>();
            foreach (string raw2 in raw ?? Enumerable.Empty<string>())
            {
                string trimmed = (raw2 ?? string.Empty).Trim();
                if (trimmed.Length == 0) continue;
                // Truncation happens before the repeat check, so two numbers that differ only
                // after the 120th character count as the same.
                if (trimmed.Length > 120) trimmed = trimmed.Substring(0, 120);
                if (!seen.Add(trimmed))
                {
                    throw new InvalidOperationException("سریال " + trimmed + " بیش از یک بار وارد شده است.");
                }
                cleaned.Add(trimmed);
            }
            return cleaned;
        }

        /// <summary>
        /// Generates a serial sequence from a numeric suffix pattern: the prefix of the
        /// sample is preserved and the digit run is incremented zero-padded by its own
        /// width, e.g. "SN0001" + 3 -> ["SN0001","SN0002","SN0003"]; "120" + 2 ->
        /// ["120","121"]; "X" + 2 -> ["X"] (no numeric suffix, nothing to increment).
        /// </summary>
        public static List<string> GenerateSequence(string sample, int count)
        {
            List<string> result = new List<string>();
            // A count of zero or less, or a blank sample, gives an empty list.
            if (count <= 0) return result;
            string first = (sample ?? string.Empty).Trim();
            if (first.Length == 0) return result;
            // Walks back from the end over digits to find the numeric suffix. For "SN0001",
            // digitStart stops at 2, leaving prefix "SN" and digits "0001".
            int digitStart = first.Length;
            while (digitStart > 0 && char.IsDigit(first[digitStart - 1])) digitStart--;
            string prefix = first.Substring(0, digitStart);
            string digits = first.Substring(digitStart);
            if (digits.Length == 0)
            {
                result.Add(first);
                return result;
            }
            long value;
            // A digit run too long for a long fails TryParse, and the sample is returned alone,
            // the same as when there are no digits.
            if (!long.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                result.Add(first);
                return result;
            }
            for (int i = 0; i < count; i++)
            {
                // The zero-pad format keeps the original width but lets a number grow past it:
                // "SN99" with count 2 gives SN99 and SN100.
                result.Add(prefix + (value + i).ToString(new string('0', digits.Length), CultureInfo.InvariantCulture));
            }
            return result;
        }

        /// <summary>
        /// Returns the same command, so the call can sit inside a using declaration.
        /// </summary>
        private static MySqlCommand AddInvoiceParameter(MySqlCommand command, int invoiceId)
        {
            command.Parameters.AddWithValue("?Invoice", invoiceId);
            return command;
        }

        private static void EnsureTransaction(MySqlTransaction tx)
        {
            // Both a null transaction and one without a connection are rejected, before any SQL
            // runs.
            if (tx == null || tx.Connection == null)
            {
                throw new InvalidOperationException("عملیات سریال‌دار خارج از تراکنش مستند احاله اجازه اجرا ندارد.");
            }
        }

        private static bool ToBool(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool) return (bool)value;
            // A byte array counts as true when its first byte is nonzero, so {1} is true and an
            // empty array is false.
            if (value is byte[]) return ((byte[])value).Length != 0 && ((byte[])value)[0] != 0;
            // Any other value goes through Convert.ToInt64, so 1 or 2 is true and 0 is false.
            return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
        }

        private static int ToInt(object value)
        {
            // ToInt, ToLong and ToDecimal all map null and DBNull to zero and convert every other
            // value.
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        private static long ToLong(object value)
        {
            return value == null || value == DBNull.Value ? 0L : Convert.ToInt64(value);
        }

        private static decimal ToDecimal(object value)
        {
            return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
        }

        /// <summary>Cached per-unit serial settings, loaded once and refreshed on a short TTL.</summary>
        private sealed class SerialCacheEntry
        {
            /// <summary>
            /// The flags stay false and WarrantyMonths stays 0 when no item_unit row is found.
            /// </summary>
            public bool TracksSerial;
            public bool SerialRequiredOnIn;
            public bool SerialRequiredOnOut;
            public int WarrantyMonths;
            /// <summary>
            /// UTC time at which the load began; GetSettings compares it against CacheTtl.
            /// </summary>
            public DateTime At;
        }
    }
}
