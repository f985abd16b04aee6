/*
 * Manages restaurant orders and their lines in MySQL through static methods. It covers menu
 * lookup, finding or creating table and standalone orders, adding and editing lines, sending
 * unsent lines to the kitchen, changing kind, notes, discount and service charge, and merging and
 * cancelling orders. Both order-creation methods require an open cashier shift, and many methods
 * first call MelroliaRestaurantTableService.EnsureSchema. Line edits are allowed only while the
 * line is unsent and its order is Open or Ready; header edits such as kind and notes need Open.
 * SendToKitchen stamps SentAt, which freezes lines. MergeOrders stamps AllDayRef on sent lines,
 * and CancelOrder reads that stamp to decide whether a sent order may still be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using App;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Restaurant
{
    /// <summary>
    /// خدمات طلبات المطعم: الطلب (RestaurantOrders) ومحتواه (RestaurantOrderLines)
    /// والانتقال إلى المطبخ والفوترة والتوصيل (Dine-in / Takeaway / Delivery).
    /// </summary>
    public static class MelroliaRestaurantOrderService
    {
        public const string NoShiftMarker = "[NO-SHIFT]";

        /// <summary>
        /// Each call creates a new DatabaseAccess instance; the class caches none.
        /// </summary>
        private static DatabaseAccess Db()
        {
            return new DatabaseAccess();
        }

        /// <summary>تصنيفات قائمة الطعام.</summary>
        public static List<KeyValuePair<int, string>> GetMenuCategories() {
            MelroliaRestaurantTableService.EnsureSchema();
            DataTable table = new DataTable();
            // Only active categories are returned, sorted by name.
            Db().GetData("SELECT RestaurantCategoryID, CatName FROM RestaurantCategories WHERE IsActive = 1 ORDER BY CatName", null, table);
            List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>();
            foreach (DataRow row in table.Rows)
                list.Add(new KeyValuePair<int, string>(Convert.ToInt32(row["RestaurantCategoryID"]), Convert.ToString(row["CatName"]) ?? ""));
            return list;
        }

        /// <summary>بحث في قائمة الطعام بالاسم/الباركود داخل التصنيف</summary>
        public static List<RestaurantMenuItem> SearchMenu(string term, int categoryId = 0, int limit = 60)
        {
            MelroliaRestaurantTableService.EnsureSchema();
            // A null term becomes empty, and the empty term disables the name and barcode filter,
            // so every active item in the category matches.
            string t = (term ?? "").Trim();
            DataTable table = new DataTable();
            // A categoryId of zero or less disables the category filter. The limit is put into the
            // SQL as an integer with a floor of 10: limit 5 gives LIMIT 10, and the default 60
            // stays 60. The term matches anywhere in the item name or the barcode.
            Db().GetData(
                "SELECT i.RestaurantMenuItemID, i.ItemUnitID, u.ItemName, u.UnitName, u.Barcode, u.SalePrice " +
                "FROM RestaurantMenuItems i " +
                "INNER JOIN ItemUnits u ON u.ItemUnitID = i.ItemUnitID " +
                "WHERE i.IsActive = 1 AND (@cat <= 0 OR i.RestaurantCategoryID = @cat) " +
                "AND (@q = '' OR u.ItemName LIKE CONCAT('%', @q, '%') OR u.Barcode LIKE CONCAT('%', @q, '%')) " +
                "ORDER BY u.ItemName LIMIT " + Math.Max(10, limit) + ";",
                new MySqlParameter[] {
                    new MySqlParameter("@q", t),
                    new MySqlParameter("@cat", categoryId)
                }, table);
            List<RestaurantMenuItem> list = new List<RestaurantMenuItem>();
            // Each row becomes a RestaurantMenuItem carrying the item unit id, names, barcode and
            // sale price.
            foreach (DataRow row in table.Rows) {
                RestaurantMenuItem item = new RestaurantMenuItem();
                item.ItemUnitID = Convert.ToInt32(row["ItemUnitID"]);
                item.ItemName = Convert.ToString(row["ItemName"]) ?? "";
                item.UnitName = Convert.ToString(row["UnitName"]) ?? "";
                item.Barcode = Convert.ToString(row["Barcode"]) ?? "";
                item.SalePrice = Convert.ToDecimal(row["SalePrice"]);
                list.Add(item);
            }
            return list;
        }

        /// <summary>يتطلّب وردية مفتوحة على الصندوق المحدد</summary>
        public static void RequireOpenShift(int userId) {
            int cashBoxId;
            // If reading the cash box setting throws, the failure is wrapped in an
            // InvalidOperationException with the original as inner exception and passed through
            // MelroliaErrorHandling.MarkUserFacing.
            try { cashBoxId = AppSettings2.Default.AccCashBoxID; }
            catch (Exception ex) { throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("تعذّر قراءة إعدادات الصندوق للتحقق من الوردية." + Environment.NewLine + "راجع إعدادات الكاشير.", ex)); }
            // A cash box id of zero or less means no cash box is configured, so no shift lookup is
            // attempted.
            if (cashBoxId <= 0)
                throw new InvalidOperationException("لا يوجد صندوق محدد لفتح المطعم." + Environment.NewLine + "حدّد الصندوق من إعدادات الكاشير.");
            // The shift must be open for this particular user and cash box pair.
            if (!PosShiftService.HasOpenShift(userId, cashBoxId))
                throw new InvalidOperationException("لا توجد وردية مفتوحة.");
        }

        // ---------------------------------------------------------------
        // الطلبات
        // ---------------------------------------------------------------

        /// <summary>يرجع الطلب المفتوح للجلسة أو ينشئ واحداً (داخل طلب الطاولة)</summary>
        public static long GetOrCreateSessionOrder(long sessionId, int userId) {
            MelroliaRestaurantTableService.EnsureSchema();
            // The shift check runs before the lookup, so even resuming an existing open order
            // needs an open shift.
            RequireOpenShift(userId);
            DatabaseAccess db = Db();
            // Only orders with status 1 in this session count; if there are several, the newest id
            // wins.
            object existing = db.ExecuteScalar(
                "SELECT RestaurantOrderID FROM RestaurantOrders WHERE SessionID = @BCS AND OrderStatus = 1 ORDER BY RestaurantOrderID DESC LIMIT 1;",
                new MySqlParameter[] { new MySqlParameter("@BCS", sessionId) });
            if (existing != null && existing != DBNull.Value)
                return Convert.ToInt64(existing);

            // The sector archive check runs only when a new order is about to be inserted, so
            // returning an existing order skips it.
            MelroliaSectorArchive.EnsureCanCreateNewSectorDocument("المطعم");

            // Table orders are inserted with OrderKind 0 and status 1. A userId of zero or less is
            // stored as NULL.
            long id = db.ExecuteInsertGetId(
                "INSERT INTO RestaurantOrders (OrderKind, SessionID, OrderStatus, CreatedByUserID) VALUES (0, @BCS, 1, @uid);",
                new MySqlParameter[] {
                    new MySqlParameter("@BCS", sessionId),
                    new MySqlParameter("@uid", userId > 0 ? (object)userId : DBNull.Value)
                });
            // A non-positive id means the insert reported no generated key, which is treated as
            // failure.
            if (id <= 0)
                throw new InvalidOperationException("تعذّر إنشاء طلب المطعم.");
            return id;
        }

        /// <summary>طلب خارجي (سفري/دليفري) دون طاولة</summary>
        public static long CreateStandaloneOrder(RestaurantOrderKind kind, string customerName, string customerPhone, string deliveryAddress, string notes, int userId) {
            MelroliaRestaurantTableService.EnsureSchema();
            // Unlike GetOrCreateSessionOrder, the archive and shift checks run before any lookup,
            // so reusing an existing standalone order also needs both to pass.
            MelroliaSectorArchive.EnsureCanCreateNewSectorDocument("المطعم");
            RequireOpenShift(userId);
            // Dine-in orders are tied to a table session and are opened through
            // GetOrCreateSessionOrder instead.
            if (kind == RestaurantOrderKind.DineIn)
                throw new InvalidOperationException("طلب الطاولة يُفتح من الطاولة.");
            if (kind == RestaurantOrderKind.Delivery) {
                // Only Delivery requires name, phone and address; Takeaway accepts all of them
                // blank.
                if (string.IsNullOrWhiteSpace(customerName) || string.IsNullOrWhiteSpace(customerPhone) || string.IsNullOrWhiteSpace(deliveryAddress))
                    throw new InvalidOperationException("أدخل اسم العميل ورقم الهاتف وعنوان التوصيل.");
            }
            // Reuses the newest open standalone order of the same kind created by the same user.
            // When userId is zero or less, the insert below stores NULL, which this equality never
            // matches, so such calls always insert a new order.
            object existing = Db().ExecuteScalar(
                "SELECT RestaurantOrderID FROM RestaurantOrders WHERE SessionID IS NULL AND OrderStatus = 1 AND OrderKind = @kind AND CreatedByUserID = @uid ORDER BY RestaurantOrderID DESC LIMIT 1;",
                new MySqlParameter[] {
                    new MySqlParameter("@kind", (int)kind),
                    new MySqlParameter("@uid", userId)
                });
            if (existing != null && existing != DBNull.Value) {
                long existingId = Convert.ToInt64(existing);
                // COALESCE keeps the stored value wherever the new input is blank. For example, if
                // the stored phone is set and the call passes a blank phone, the stored phone
                // survives; a non-blank phone overwrites it.
                Db().RunSql(
                    "UPDATE RestaurantOrders SET CustomerName = COALESCE(@cn, CustomerName), CustomerPhone = COALESCE(@cp, CustomerPhone), DeliveryAddress = COALESCE(@da, DeliveryAddress), Notes = COALESCE(@nt, Notes) WHERE RestaurantOrderID = @RestaurantOrderID;",
                    new MySqlParameter[] {
                        new MySqlParameter("@cn", string.IsNullOrWhiteSpace(customerName) ? (object)DBNull.Value : customerName.Trim()),
                        new MySqlParameter("@cp", string.IsNullOrWhiteSpace(customerPhone) ? (object)DBNull.Value : customerPhone.Trim()),
                        new MySqlParameter("@da", string.IsNullOrWhiteSpace(deliveryAddress) ? (object)DBNull.Value : deliveryAddress.Trim()),
                        new MySqlParameter("@nt", string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes.Trim()),
                        new MySqlParameter("@RestaurantOrderID", existingId)
                    });
                return existingId;
            }
            // No reusable order exists, so a new open standalone order is inserted with blanks
            // stored as NULL.
            long id = Db().ExecuteInsertGetId(
                "INSERT INTO RestaurantOrders (OrderKind, OrderStatus, CustomerName, CustomerPhone, DeliveryAddress, Notes, CreatedByUserID) " +
                "VALUES (@kind, 1, @cn, @cp, @da, @nt, @uid);",
                new MySqlParameter[] {
                    new MySqlParameter("@kind", (int)kind),
                    new MySqlParameter("@cn", string.IsNullOrWhiteSpace(customerName) ? (object)DBNull.Value : customerName.Trim()),
                    new MySqlParameter("@cp", string.IsNullOrWhiteSpace(customerPhone) ? (object)DBNull.Value : customerPhone.Trim()),
                    new MySqlParameter("@da", string.IsNullOrWhiteSpace(deliveryAddress) ? (object)DBNull.Value : deliveryAddress.Trim()),
                    new MySqlParameter("@nt", string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes.Trim()),
                    new MySqlParameter("@uid", userId > 0 ? (object)userId : DBNull.Value)
                });
            if (id <= 0)
                throw new InvalidOperationException("تعذّر إنشاء الطلب.");
            return id;
        }

        private const string OrderSelectSql =
            "SELECT o.RestaurantOrderID, o.OrderKind, o.OrderStatus, COALESCE(o.SessionID, 0) AS SessionID, " +
            "COALESCE(s.DiningTableID, 0) AS DiningTableID, COALESCE(t.TableName, '') AS TableName, " +
            "o.CustomerName, o.CustomerPhone, o.DeliveryAddress, o.Notes, o.CreatedAt, o.SentToKitchenAt, " +
            "COALESCE(o.InvoiceID, 0) AS InvoiceID, COALESCE(o.DiscountKind, 0) AS DiscountKind, COALESCE(o.DiscountValue, 0) AS DiscountValue, " +
            "o.ServiceChargePercent, o.ServiceChargeAmount, " +
            "(COALESCE(o.InvoicePartIndex, 0) > 0 OR COALESCE(o.SettledAmount, 0) > 0) AS IsSplit, " +
            "COALESCE((SELECT SUM(x.Qty * x.UnitPrice) FROM RestaurantOrderLines x WHERE x.RestaurantOrderID = o.RestaurantOrderID), 0) AS Total, " +
            "(SELECT COUNT(*) FROM RestaurantOrderLines x WHERE x.RestaurantOrderID = o.RestaurantOrderID) AS LinesCount " +
            "FROM RestaurantOrders o " +
            "LEFT JOIN RestaurantTableSessions s ON s.RestaurantTableSessionID = o.SessionID " +
            "LEFT JOIN DiningTables t ON t.DiningTableID = s.DiningTableID";

        /// <summary>
        /// Throws when the id is missing, so callers never receive null.
        /// </summary>
        public static RestaurantOrderInfo GetOrder(long orderId) {
            DataTable table = new DataTable();
            Db().GetData(OrderSelectSql + " WHERE o.RestaurantOrderID = @RestaurantOrderID;",
                new MySqlParameter[] { new MySqlParameter("@RestaurantOrderID", orderId) }, table);
            if (table.Rows.Count == 0)
                throw new InvalidOperationException("الطلب #" + orderId + " غير موجود.");
            return ReadOrder(table.Rows[0]);
        }

        /// <summary>الطلبات المفتوحة للوحة المطبخ</summary>
        public static List<RestaurantOrderInfo> GetKitchenBoard() {
            MelroliaRestaurantTableService.EnsureSchema();
            DataTable table = new DataTable();
            // Lists only status 1 orders, oldest CreatedAt first, so orders already marked ready
            // by MarkReady drop off the board.
            Db().GetData(OrderSelectSql + " WHERE o.OrderStatus = 1 ORDER BY o.CreatedAt;", null, table);
            List<RestaurantOrderInfo> list = new List<RestaurantOrderInfo>();
            foreach (DataRow row in table.Rows)
                list.Add(ReadOrder(row));
            return list;
        }

        /// <summary>
        /// Maps one row of OrderSelectSql. Kind and status are cast straight from the stored
        /// integers without a range check. The service-charge and IsSplit columns are read only if
        /// present and fall back to 0 or false on NULL.
        /// </summary>
        private static RestaurantOrderInfo ReadOrder(DataRow row) {
            RestaurantOrderInfo o = new RestaurantOrderInfo();
            o.OrderID = Convert.ToInt64(row["RestaurantOrderID"]);
            o.Kind = (RestaurantOrderKind)Convert.ToInt32(row["OrderKind"]);
            o.Status = (RestaurantOrderStatus)Convert.ToInt32(row["OrderStatus"]);
            o.SessionID = Convert.ToInt64(row["SessionID"]);
            o.TableID = Convert.ToInt32(row["DiningTableID"]);
            o.TableName = Convert.ToString(row["TableName"]) ?? "";
            o.CustomerName = Convert.ToString(row["CustomerName"]) ?? "";
            o.CustomerPhone = Convert.ToString(row["CustomerPhone"]) ?? "";
            o.DeliveryAddress = Convert.ToString(row["DeliveryAddress"]) ?? "";
            o.Notes = Convert.ToString(row["Notes"]) ?? "";
            o.CreatedAt = Convert.ToDateTime(row["CreatedAt"]);
            // SentToKitchenAt stays null until SendToKitchen first stamps it.
            o.SentToKitchenAt = row["SentToKitchenAt"] != DBNull.Value ? Convert.ToDateTime(row["SentToKitchenAt"]) : (DateTime?)null;
            o.InvoiceID = Convert.ToInt64(row["InvoiceID"]);
            o.DiscountKind = Convert.ToInt32(row["DiscountKind"]);
            o.DiscountValue = Convert.ToDecimal(row["DiscountValue"]);
            o.ServiceChargePercent = row.Table.Columns.Contains("ServiceChargePercent") && row["ServiceChargePercent"] != DBNull.Value ? Convert.ToDecimal(row["ServiceChargePercent"]) : 0m;
            o.ServiceChargeAmount = row.Table.Columns.Contains("ServiceChargeAmount") && row["ServiceChargeAmount"] != DBNull.Value ? Convert.ToDecimal(row["ServiceChargeAmount"]) : 0m;
            // IsSplit arrives as the 0/1 result of the SQL boolean expression.
            o.IsSplit = row.Table.Columns.Contains("IsSplit") && row["IsSplit"] != DBNull.Value && Convert.ToBoolean(row["IsSplit"]);
            o.Total = Convert.ToDecimal(row["Total"]);
            o.LinesCount = Convert.ToInt32(row["LinesCount"]);
            return o;
        }

        // ---------------------------------------------------------------
        // السطور
        // ---------------------------------------------------------------

        private const string LineSelectSql =
            "SELECT l.RestaurantOrderItemID, l.RestaurantOrderID, l.ItemUnitID, COALESCE(u.ItemName, '') AS ItemName, " +
            "l.Qty, l.UnitPrice, l.Notes, l.SeatNumber, l.SentAt, " +
            "COALESCE(m.RestaurantCategoryID, 0) AS RestaurantCategoryID, COALESCE(c.CatName, '') AS CatName " +
            "FROM RestaurantOrderLines l " +
            "LEFT JOIN ItemUnits u ON u.ItemUnitID = l.ItemUnitID " +
            "LEFT JOIN RestaurantMenuItems m ON m.ItemUnitID = l.ItemUnitID " +
            "LEFT JOIN RestaurantCategories c ON c.RestaurantCategoryID = m.RestaurantCategoryID";

        public static List<RestaurantOrderLine> GetLines(long orderId) {
            DataTable table = new DataTable();
            // LEFT JOINs keep lines whose item unit or menu entry is missing, giving an empty name
            // and category 0. Lines come back in ascending line id.
            Db().GetData(
                LineSelectSql + " WHERE l.RestaurantOrderID = @RestaurantOrderID ORDER BY l.RestaurantOrderItemID;",
                new MySqlParameter[] { new MySqlParameter("@RestaurantOrderID", orderId) }, table);
            List<RestaurantOrderLine> list = new List<RestaurantOrderLine>();
            foreach (DataRow row in table.Rows) {
                // A NULL or absent SeatNumber reads as seat 1, matching the default AddLine
                // writes.
                list.Add(new RestaurantOrderLine {
                    OrderItemID = Convert.ToInt64(row["RestaurantOrderItemID"]),
                    OrderID = Convert.ToInt64(row["RestaurantOrderID"]),
                    ItemUnitID = Convert.ToInt32(row["ItemUnitID"]),
                    ItemName = Convert.ToString(row["ItemName"]) ?? "",
                    Qty = Convert.ToDecimal(row["Qty"]),
                    UnitPrice = Convert.ToDecimal(row["UnitPrice"]),
                    Notes = Convert.ToString(row["Notes"]) ?? "",
                    SeatNumber = row.Table.Columns.Contains("SeatNumber") && row["SeatNumber"] != DBNull.Value ? Convert.ToInt32(row["SeatNumber"]) : 1,
                    SentAt = row["SentAt"] != DBNull.Value ? Convert.ToDateTime(row["SentAt"]) : (DateTime?)null,
                    CategoryID = Convert.ToInt32(row["RestaurantCategoryID"]),
                    CategoryName = Convert.ToString(row["CatName"]) ?? ""
                });
            }
            return list;
        }

        /// <summary>تحميل محتوى عدة طلبات دفعة واحدة.</summary>
        /// <param name="orderIds">معرّفات الطلبات</param>
        /// <returns>قاموس بمعرّف الطلب ومحتواه</returns>
        public static Dictionary<long, List<RestaurantOrderLine>> GetLinesForOrders(IReadOnlyCollection<long> orderIds) {
            Dictionary<long, List<RestaurantOrderLine>> map = new Dictionary<long, List<RestaurantOrderLine>>();
            // A null or empty id set returns an empty map without touching the database.
            if (orderIds == null || orderIds.Count == 0)
                return map;

            // One named parameter is built per id, e.g. ids 7 and 9 produce "IN
            // (@RestaurantOrderID0, @RestaurantOrderID1)".
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            List<string> placeholders = new List<string>();
            int index = 0;
            foreach (long id in orderIds) {
                string name = "@RestaurantOrderID" + index++;
                placeholders.Add(name);
                parameters.Add(new MySqlParameter(name, id));
            }

            DataTable table = new DataTable();
            Db().GetData(LineSelectSql + " WHERE l.RestaurantOrderID IN (" + string.Join(", ", placeholders) + ") ORDER BY l.RestaurantOrderItemID;", parameters.ToArray(), table);
            // Orders with no lines get no key at all, so a lookup on the result must handle a
            // missing key rather than expect an empty list.
            foreach (DataRow row in table.Rows) {
                long orderId = Convert.ToInt64(row["RestaurantOrderID"]);
                // Lists are created on the first row of each order. Since rows are sorted by line
                // id, each list is in line-id order too.
                if (!map.TryGetValue(orderId, out List<RestaurantOrderLine> lines))
                    map[orderId] = lines = new List<RestaurantOrderLine>();
                lines.Add(new RestaurantOrderLine {
                    OrderItemID = Convert.ToInt64(row["RestaurantOrderItemID"]),
                    OrderID = orderId,
                    ItemUnitID = Convert.ToInt32(row["ItemUnitID"]),
                    ItemName = Convert.ToString(row["ItemName"]) ?? "",
                    Qty = Convert.ToDecimal(row["Qty"]),
                    UnitPrice = Convert.ToDecimal(row["UnitPrice"]),
                    Notes = Convert.ToString(row["Notes"]) ?? "",
                    SeatNumber = row.Table.Columns.Contains("SeatNumber") && row["SeatNumber"] != DBNull.Value ? Convert.ToInt32(row["SeatNumber"]) : 1,
                    SentAt = row["SentAt"] != DBNull.Value ? Convert.ToDateTime(row["SentAt"]) : (DateTime?)null,
                    CategoryID = Convert.ToInt32(row["RestaurantCategoryID"]),
                    CategoryName = Convert.ToString(row["CatName"]) ?? ""
                });
            }
            return map;
        }

        /// <summary>إضافة سطر: تُجمَّع الكميات لنفس الصنف والملاحظة (قبل الإرسال) وإلا سطر جديد</summary>
        public static void AddLine(long orderId, int itemUnitId, decimal qty, decimal unitPrice, string notes, int seatNumber = 1) {
            // Zero or negative quantities are rejected here, whereas UpdateLineQty treats them as
            // removal.
            if (qty <= 0)
                throw new InvalidOperationException("الكمية يجب أن تكون موجبة.");
            MelroliaRestaurantTableService.EnsureSchema();
            DatabaseAccess db = Db();
            // A seat of zero or less is normalized to seat 1, so merging and grouping see one
            // consistent seat value.
            int safeSeat = seatNumber <= 0 ? 1 : seatNumber;
            string safeNotes = (notes ?? "").Trim();
            // Lines may be added while the order is Open or Ready, not only Open.
            AssertOrderOpen(orderId);
            // Merge path, tried only when the note is empty. It adds to an unsent line with the
            // same order, item unit and seat and no note. UnitPrice is not compared, so the merged
            // line keeps its stored price. Example: adding 2 and then 1 of the same item before
            // sending leaves one line with Qty 3. If no row matches, execution falls through to
            // the insert.
            if (safeNotes.Length == 0 && db.ExecuteNonQuery(
                    "UPDATE RestaurantOrderLines SET Qty = Qty + @qty WHERE RestaurantOrderID = @RestaurantOrderID AND ItemUnitID = @vid AND SeatNumber = @seat AND SentAt IS NULL AND (Notes IS NULL OR Notes = '');",
                    new MySqlParameter[] {
                        new MySqlParameter("@qty", qty),
                        new MySqlParameter("@RestaurantOrderID", orderId),
                        new MySqlParameter("@vid", itemUnitId),
                        new MySqlParameter("@seat", safeSeat)
                    }) > 0)
                return;

            // A separate line is inserted when the note is non-empty or no unsent matching line
            // exists, e.g. after the earlier line was sent to the kitchen. Each line stores the
            // unit price passed in at that moment.
            int rows = db.ExecuteNonQuery(
                "INSERT INTO RestaurantOrderLines (RestaurantOrderID, ItemUnitID, Qty, UnitPrice, Notes, SeatNumber) VALUES (@RestaurantOrderID, @vid, @qty, @up, @nt, @seat);",
                new MySqlParameter[] {
                    new MySqlParameter("@RestaurantOrderID", orderId),
                    new MySqlParameter("@vid", itemUnitId),
                    new MySqlParameter("@qty", qty),
                    new MySqlParameter("@up", unitPrice),
                    new MySqlParameter("@nt", safeNotes.Length == 0 ? (object)DBNull.Value : safeNotes),
                    new MySqlParameter("@seat", safeSeat)
                });
            // When the insert affected no rows, the status check runs again so that an order
            // closed in the meantime surfaces as a clear error.
            if (rows == 0)
                AssertOrderOpen(orderId);
        }

        /// <summary>نقل سطر إلى مقعد آخر (قبل الإرسال فقط)</summary>
        public static void SetLineSeat(long orderItemId, int seatNumber) {
            // Seats can be changed only on unsent lines of Open or Ready orders.
            AssertLineEditable(orderItemId);
            Db().RunSql(
                "UPDATE RestaurantOrderLines SET SeatNumber = @seat WHERE RestaurantOrderItemID = @RestaurantOrderItemID;",
                new MySqlParameter[] {
                    new MySqlParameter("@seat", seatNumber <= 0 ? 1 : seatNumber),
                    new MySqlParameter("@RestaurantOrderItemID", orderItemId)
                });
        }

        public static void UpdateLineQty(long orderItemId, decimal qty) {
            // A quantity of zero or less deletes the line through RemoveLine, which applies the
            // same editability checks.
            if (qty <= 0) {
                RemoveLine(orderItemId);
                return;
            }
            AssertLineEditable(orderItemId);
            int rows = Db().ExecuteNonQuery(
                "UPDATE RestaurantOrderLines SET Qty = @qty WHERE RestaurantOrderItemID = @RestaurantOrderItemID;",
                new MySqlParameter[] {
                    new MySqlParameter("@qty", qty),
                    new MySqlParameter("@RestaurantOrderItemID", orderItemId)
                });
            // The status check runs before the update and again when no row matched, to report a
            // missing line, a sent line or a closed order.
            if (rows == 0)
                AssertLineEditable(orderItemId);
        }

        public static void RemoveLine(long orderItemId) {
            AssertLineEditable(orderItemId);
            int rows = Db().ExecuteNonQuery(
                "DELETE FROM RestaurantOrderLines WHERE RestaurantOrderItemID = @RestaurantOrderItemID;",
                new MySqlParameter[] { new MySqlParameter("@RestaurantOrderItemID", orderItemId) });
            // Same as UpdateLineQty: the check runs before the delete and again when nothing was deleted.
            if (rows == 0)
                AssertLineEditable(orderItemId);
        }

        /// <summary>يتحقق أن السطر موجود وطلبه مفتوح وغير مرسل</summary>
        private static void AssertLineEditable(long orderItemId) {
            // Checks run in this order: the line exists, the line is unsent, then its order's
            // status is checked.
            DataTable table = new DataTable();
            Db().GetData("SELECT RestaurantOrderID, SentAt FROM RestaurantOrderLines WHERE RestaurantOrderItemID = @RestaurantOrderItemID;",
                new MySqlParameter[] { new MySqlParameter("@RestaurantOrderItemID", orderItemId) }, table);
            if (table.Rows.Count == 0)
                throw new InvalidOperationException("سطر الطلب غير موجود.");
            if (table.Rows[0]["SentAt"] != DBNull.Value)
                throw new InvalidOperationException("لا يمكن تعديل سطر مرسل للمطبخ.");
            AssertOrderOpen(Convert.ToInt64(table.Rows[0]["RestaurantOrderID"]));
        }

        /// <summary>
        /// Accepts both Open and Ready, so line-level edits remain possible after MarkReady. The
        /// error text distinguishes a delivered order from any other closed state.
        /// </summary>
        private static void AssertOrderOpen(long orderId) {
            MelroliaRestaurantTableService.EnsureSchema();
            object st = Db().ExecuteScalar("SELECT OrderStatus FROM RestaurantOrders WHERE RestaurantOrderID = @RestaurantOrderID;",
                new MySqlParameter[] { new MySqlParameter("@RestaurantOrderID", orderId) });
            if (st == null || st == DBNull.Value)
                throw new InvalidOperationException("الطلب غير موجود.");
            int status = Convert.ToInt32(st);
            if (status != (int)RestaurantOrderStatus.Open && status != (int)RestaurantOrderStatus.Ready)
                throw new InvalidOperationException("الطلب " + (status == (int)RestaurantOrderStatus.Delivered ? "مسلّم" : "مغلق أو ملغى") + " — لا يمكن تعديله.");
        }

        /// <summary>يجب أن يكون الطلب مفتوحاً (لا جاهزاً/مسلّماً/ملغى).</summary>
        private static void AssertOrderOpenForEditing(long orderId) {
            // Stricter than AssertOrderOpen because only Open passes. Order-level changes such as
            // kind and note use it.
            MelroliaRestaurantTableService.EnsureSchema();
            object st = Db().ExecuteScalar("SELECT OrderStatus FROM RestaurantOrders WHERE RestaurantOrderID = @RestaurantOrderID;",
                new MySqlParameter[] { new MySqlParameter("@RestaurantOrderID", orderId) });
            if (st == null || st == DBNull.Value)
                throw new InvalidOperationException("الطلب غير موجود.");
            if (Convert.ToInt32(st) != (int)RestaurantOrderStatus.Open)
                throw new InvalidOperationException("لا يمكن تعديل طلب جاهز أو مسلّم أو ملغى.");
        }

        // ---------------------------------------------------------------
        // إرسال للمطبخ / تغيير النوع / ملاحظات / إلغاء
        // ---------------------------------------------------------------

        /// <summary>يرسل كل سطور الطلب التي لم تُرسل → يرجع عناصرها (لطباعة الإيصال المطبخي)</summary>
        public static List<long> SendToKitchen(long orderId) {
            // The status check runs before the transaction starts.
            AssertOrderOpen(orderId);
            List<long> sentIds = new List<long>();
            Db().InTransaction((conn, tx) =>
            {
                // Collects the ids of unsent lines; this list is what the method returns for the
                // kitchen ticket.
                using (MySqlCommand cmd = new MySqlCommand("SELECT RestaurantOrderItemID FROM RestaurantOrderLines WHERE RestaurantOrderID = @RestaurantOrderID AND SentAt IS NULL;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@RestaurantOrderID", orderId);
                    using (MySqlDataReader r = cmd.ExecuteReader()) {
                        while (r.Read())
                            sentIds.Add(r.GetInt64(0));
                    }
                }
                // With nothing unsent, a second count separates an empty order from one whose
                // lines were all sent already. The exception is thrown inside the transaction
                // callback.
                if (sentIds.Count == 0) {
                    object hasLines;
                    using (MySqlCommand cmd = new MySqlCommand("SELECT COUNT(*) FROM RestaurantOrderLines WHERE RestaurantOrderID = @RestaurantOrderID;", conn, tx)) {
                        cmd.Parameters.AddWithValue("@RestaurantOrderID", orderId);
                        hasLines = cmd.ExecuteScalar();
                    }
                    throw new InvalidOperationException(Convert.ToInt32(hasLines ?? 0) == 0 ? "الطلب فارغ." : "كل العناصر مُرسلة بالفعل.");
                }
                // All previously unsent lines receive the same NOW() timestamp.
                using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantOrderLines SET SentAt = NOW() WHERE RestaurantOrderID = @RestaurantOrderID AND SentAt IS NULL;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@RestaurantOrderID", orderId);
                    cmd.ExecuteNonQuery();
                }
                // COALESCE keeps the first send time, so later sends of added lines do not move
                // the order's kitchen timestamp.
                using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantOrders SET SentToKitchenAt = COALESCE(SentToKitchenAt, NOW()) WHERE RestaurantOrderID = @RestaurantOrderID;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@RestaurantOrderID", orderId);
                    cmd.ExecuteNonQuery();
                }
            });
            return sentIds;
        }

        /// <summary>تحديث نوع الطلب؛ عند تحويله إلى Dine-in يُنقل إلى جلسة الطاولة (تُفتح عند الحاجة)</summary>
        public static void SetOrderKind(long orderId, RestaurantOrderKind kind, int tableId, string customerName, string customerPhone, string deliveryAddress, int userId) {
            // Kind changes require the order to be Open, not merely Ready.
            AssertOrderOpenForEditing(orderId);
            DatabaseAccess db = Db();
            long sessionId = 0;
            // Dine-in needs a table. An open session (status 1) on that table is reused; otherwise
            // MelroliaRestaurantTableService.OpenSession opens one.
            if (kind == RestaurantOrderKind.DineIn) {
                if (tableId <= 0)
                    throw new InvalidOperationException("اختر الطاولة قبل اختيار الصالة.");
                object openSession = db.ExecuteScalar("SELECT RestaurantTableSessionID FROM RestaurantTableSessions WHERE DiningTableID = @RestaurantTableID AND SessionStatus = 1;",
                    new MySqlParameter[] { new MySqlParameter("@RestaurantTableID", tableId) });
                sessionId = openSession == null || openSession == DBNull.Value ? MelroliaRestaurantTableService.OpenSession(tableId, 0, userId, null) : Convert.ToInt64(openSession);
                // Another open order already in that session blocks the move. The order itself is
                // excluded by id, so setting Dine-in again on its own table passes.
                object occupied = db.ExecuteScalar("SELECT RestaurantOrderID FROM RestaurantOrders WHERE SessionID = @BCS AND OrderStatus = 1 AND RestaurantOrderID <> @RestaurantOrderID ORDER BY RestaurantOrderID DESC LIMIT 1;",
                    new MySqlParameter[] { new MySqlParameter("@BCS", sessionId), new MySqlParameter("@RestaurantOrderID", orderId) });
                if (occupied != null && occupied != DBNull.Value)
                    throw new InvalidOperationException("الطاولة مشغولة بالطلب #" + occupied + " — ادمج الطلبات بدلاً من ذلك.");
            }
            // For any kind other than Dine-in, sessionId stays 0 and SessionID is written as NULL,
            // detaching the order from its table. Customer fields are overwritten as given with
            // blanks stored as NULL, unlike the COALESCE update in CreateStandaloneOrder.
            db.RunSql(
                "UPDATE RestaurantOrders SET OrderKind = @kind, SessionID = @BCS, CustomerName = @cn, CustomerPhone = @cp, DeliveryAddress = @da WHERE RestaurantOrderID = @RestaurantOrderID;",
                new MySqlParameter[] {
                    new MySqlParameter("@kind", (int)kind),
                    new MySqlParameter("@BCS", sessionId > 0 ? (object)sessionId : DBNull.Value),
                    new MySqlParameter("@cn", string.IsNullOrWhiteSpace(customerName) ? (object)DBNull.Value : customerName.Trim()),
                    new MySqlParameter("@cp", string.IsNullOrWhiteSpace(customerPhone) ? (object)DBNull.Value : customerPhone.Trim()),
                    new MySqlParameter("@da", string.IsNullOrWhiteSpace(deliveryAddress) ? (object)DBNull.Value : deliveryAddress.Trim()),
                    new MySqlParameter("@RestaurantOrderID", orderId)
                });
        }

        public static void SetOrderNote(long orderId, string note) {
            // Only Open orders accept a note change; a blank note clears it to NULL.
            AssertOrderOpenForEditing(orderId);
            Db().RunSql("UPDATE RestaurantOrders SET Notes = @nt WHERE RestaurantOrderID = @RestaurantOrderID;",
                new MySqlParameter[] {
                    new MySqlParameter("@nt", string.IsNullOrWhiteSpace(note) ? (object)DBNull.Value : note.Trim()),
                    new MySqlParameter("@RestaurantOrderID", orderId)
                });
        }

        /// <summary>ملاحظة لسطر الطلب (مثلاً سادة/بدون بصل) — تظهر في إيصال المطبخ.</summary>
        public static void SetLineNote(long orderItemId, string note) {
            // A non-empty line note also stops AddLine from merging later additions of the same
            // item into this line.
            AssertLineEditable(orderItemId);
            Db().RunSql("UPDATE RestaurantOrderLines SET Notes = @nt WHERE RestaurantOrderItemID = @RestaurantOrderItemID;",
                new MySqlParameter[] {
                    new MySqlParameter("@nt", string.IsNullOrWhiteSpace(note) ? (object)DBNull.Value : note.Trim()),
                    new MySqlParameter("@RestaurantOrderItemID", orderItemId)
                });
        }

        // ---------------------------------------------------------------
        // دمج الطلبات
        // ---------------------------------------------------------------

        /// <summary>أحدث طلب مفتوح في جلسة الطاولة (أو 0)</summary>
        public static long GetOpenOrderIdForSession(long sessionId) {
            MelroliaRestaurantTableService.EnsureSchema();
            // Same lookup as in GetOrCreateSessionOrder, but with no shift check and no creation;
            // returns 0 when the session has no open order.
            object value = Db().ExecuteScalar(
                "SELECT RestaurantOrderID FROM RestaurantOrders WHERE SessionID = @BCS AND OrderStatus = 1 ORDER BY RestaurantOrderID DESC LIMIT 1;",
                new MySqlParameter[] { new MySqlParameter("@BCS", sessionId) });
            return value != null && value != DBNull.Value ? Convert.ToInt64(value) : 0;
        }

        /// <summary>ينقل سطور الطلب المصدر إلى طلب الهدف ويغلق الأول</summary>
        public static void MergeOrders(long sourceOrderId, long targetOrderId) {
            MelroliaRestaurantTableService.EnsureSchema();
            // Merging an order into itself is rejected before any database read.
            if (sourceOrderId == targetOrderId)
                throw new InvalidOperationException("الطلبان نفسهما.");
            // Both snapshots are read before the transaction. Both orders must be Open, and the
            // source snapshot later supplies the notes and discount amount.
            RestaurantOrderInfo source = GetOrder(sourceOrderId);
            RestaurantOrderInfo target = GetOrder(targetOrderId);
            if (source.Status != RestaurantOrderStatus.Open || target.Status != RestaurantOrderStatus.Open)
                throw new InvalidOperationException("يمكن دمج الطلبات المفتوحة فقط.");
            Db().InTransaction((conn, tx) =>
            {
                // Locks the source row and then the target row with FOR UPDATE before any line
                // changes.
                foreach (long orderId in new[] { sourceOrderId, targetOrderId }) {
                    using (MySqlCommand cmd = new MySqlCommand("SELECT RestaurantOrderID FROM RestaurantOrders WHERE RestaurantOrderID = @RestaurantOrderID FOR UPDATE;", conn, tx)) {
                        cmd.Parameters.AddWithValue("@RestaurantOrderID", orderId);
                        cmd.ExecuteNonQuery();
                    }
                    using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantOrderLines SET AllDayRef = CONCAT(RestaurantOrderID, '-', RestaurantOrderItemID) WHERE SentAt IS NOT NULL AND AllDayRef IS NULL AND RestaurantOrderID = @RestaurantOrderID;", conn, tx)) {
                        cmd.Parameters.AddWithValue("@RestaurantOrderID", orderId);
                        cmd.ExecuteNonQuery();
                    }
                }
                // Moves every source line, sent or unsent. Unsent lines are not combined with
                // matching unsent lines already on the target.
                using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantOrderLines SET RestaurantOrderID = @rt WHERE RestaurantOrderID = @rs;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@rs", sourceOrderId);
                    cmd.Parameters.AddWithValue("@rt", targetOrderId);
                    cmd.ExecuteNonQuery();
                }
                // The source is closed with status 5, its discount and service charge zeroed, and
                // MergedIntoOrderID pointing at the target.
                using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantOrders SET OrderStatus = 5, ClosedAt = NOW(), DiscountKind = 0, DiscountValue = 0, ServiceChargePercent = 0, ServiceChargeAmount = 0, MergedIntoOrderID = @rt WHERE RestaurantOrderID = @rs;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@rs", sourceOrderId);
                    cmd.Parameters.AddWithValue("@rt", targetOrderId);
                    cmd.ExecuteNonQuery();
                }
                // The target takes the source's kitchen time only if it has none of its own.
                using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantOrders t INNER JOIN RestaurantOrders s ON s.RestaurantOrderID = @rs SET t.SentToKitchenAt = COALESCE(t.SentToKitchenAt, s.SentToKitchenAt) WHERE t.RestaurantOrderID = @rt;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@rs", sourceOrderId);
                    cmd.Parameters.AddWithValue("@rt", targetOrderId);
                    cmd.ExecuteNonQuery();
                }
                // When the source's DiscountAmount is positive, a note records the amount that was
                // not carried over, formatted with two decimals, e.g. 12.5 shows as 12.50.
                string droppedNote = source.DiscountAmount > 0
                    ? "خصم مجمّع في دمج الطلبات: -" + source.DiscountAmount.ToString("N2") + " لم يُنقل"
                    : null;
                // Joins target notes, source notes and the discount note with " — ", skipping
                // blanks. For example, target "no salt" with an empty source note and no discount
                // stays "no salt", and all blanks store NULL.
                string mergedNotes = string.Join(" — ", new[] { target.Notes, source.Notes, droppedNote }.Where(s => !string.IsNullOrWhiteSpace(s)));
                using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantOrders SET Notes = @nt WHERE RestaurantOrderID = @rt;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@nt", string.IsNullOrWhiteSpace(mergedNotes) ? (object)DBNull.Value : mergedNotes);
                    cmd.Parameters.AddWithValue("@rt", targetOrderId);
                    cmd.ExecuteNonQuery();
                }
                // Orders previously merged into the source are re-pointed to the target. For
                // example, if A was merged into B and B is now merged into C, A points to C.
                using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantOrders SET MergedIntoOrderID = @rt WHERE MergedIntoOrderID = @rs;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@rs", sourceOrderId);
                    cmd.Parameters.AddWithValue("@rt", targetOrderId);
                    cmd.ExecuteNonQuery();
                }
                // The source's table session is closed with status 2 only if it is still open; the
                // target's session is not touched.
                if (source.SessionID > 0) {
                    using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantTableSessions SET SessionStatus = 2, ClosedAt = NOW() WHERE RestaurantTableSessionID = @BCS AND SessionStatus = 1;", conn, tx)) {
                        cmd.Parameters.AddWithValue("@BCS", source.SessionID);
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

        /// <summary>خصم يدوي على الطلب — قبل الفوترة فقط. kind: 0 بدون، 1 نسبة%، 2 مبلغ ثابت</summary>
        public static void SetOrderDiscount(long orderId, int kind, decimal value) {
            MelroliaRestaurantTableService.EnsureSchema();
            // Per the summary, kind 0 means none, 1 a percentage and 2 a fixed amount. A
            // percentage must be above 0 and at most 100, so 0.5 passes and 150 is rejected. Kind
            // 0 ignores value and stores 0.
            if (kind < 0 || kind > 2)
                throw new InvalidOperationException("نوع خصم غير معروف.");
            if (kind == 1 && (value <= 0 || value > 100))
                throw new InvalidOperationException("نسبة الخصم لازم تكون بين 1 و 100.");
            if (kind == 2 && value <= 0)
                throw new InvalidOperationException("مبلغ الخصم لازم يكون أكبر من صفر.");
            // Cancelled, invoiced and partly settled orders are refused. Any other status, Ready
            // or Delivered included, may still take a discount, and the amount is not compared
            // with the order total.
            RestaurantOrderInfo order = GetOrder(orderId);
            if (order.Status == RestaurantOrderStatus.Cancelled)
                throw new InvalidOperationException("الطلب ملغى.");
            if (order.InvoiceID > 0)
                throw new InvalidOperationException("الطلب مفوتر بالفعل — لا يمكن تعديل الخصم.");
            if (order.IsSplit)
                throw new InvalidOperationException("الطلب مفوتر جزئيًا — لا يمكن تعديل الخصم.");
            Db().RunSql("UPDATE RestaurantOrders SET DiscountKind = @kind, DiscountValue = @val WHERE RestaurantOrderID = @RestaurantOrderID;",
                new MySqlParameter[] {
                    new MySqlParameter("@kind", kind == 0 ? 0 : kind),
                    new MySqlParameter("@val", kind == 0 ? 0m : value),
                    new MySqlParameter("@RestaurantOrderID", orderId)
                });
        }

        /// <summary>ضريبة الخدمة على الطلب (نسبة ومبلغ) — قبل الفوترة فقط.</summary>
        public static void SetOrderServiceCharge(long orderId, decimal percent, decimal amount) {
            MelroliaRestaurantTableService.EnsureSchema();
            // The percentage must lie between 0 and 100 inclusive and the amount must be zero or
            // more. Both are stored as given; neither is derived from the other or from the total.
            if (percent < 0 || percent > 100)
                throw new InvalidOperationException("نسبة الضريبة لازم تكون بين 0 و 100.");
            if (amount < 0)
                throw new InvalidOperationException("مبلغ الضريبة لازم يكون صفراً أو أكبر.");
            RestaurantOrderInfo order = GetOrder(orderId);
            if (order.Status == RestaurantOrderStatus.Cancelled)
                throw new InvalidOperationException("الطلب ملغى.");
            if (order.InvoiceID > 0)
                throw new InvalidOperationException("الطلب مفوتر بالفعل — لا يمكن تعديل الضريبة.");
            if (order.IsSplit)
                throw new InvalidOperationException("الطلب مفوتر جزئيًا — لا يمكن تعديل الضريبة.");
            Db().RunSql("UPDATE RestaurantOrders SET ServiceChargePercent = @pct, ServiceChargeAmount = @amt WHERE RestaurantOrderID = @RestaurantOrderID;",
                new MySqlParameter[] {
                    new MySqlParameter("@pct", percent),
                    new MySqlParameter("@amt", amount),
                    new MySqlParameter("@RestaurantOrderID", orderId)
                });
        }

        /// <summary>الطلب أصبح جاهزاً (انتقال من «في المطبخ» إلى «جاهز»).</summary>
        public static void MarkReady(long orderId) {
            // Moves an order from status 1 to 2 only. For any other status the update matches
            // nothing and no error is raised.
            Db().RunSql("UPDATE RestaurantOrders SET OrderStatus = 2 WHERE RestaurantOrderID = @RestaurantOrderID AND OrderStatus = 1;",
                new MySqlParameter[] { new MySqlParameter("@RestaurantOrderID", orderId) });
        }

        public static void MarkDelivered(long orderId) {
            // Only orders in status 2 become 3 and get DeliveredAt, so an order must be marked
            // ready before it can be marked delivered.
            Db().RunSql("UPDATE RestaurantOrders SET OrderStatus = 3, DeliveredAt = NOW() WHERE RestaurantOrderID = @RestaurantOrderID AND OrderStatus = 2;",
                new MySqlParameter[] { new MySqlParameter("@RestaurantOrderID", orderId) });
        }

        public static void CancelOrder(long orderId) {
            // The checks and the changes run inside one transaction on a row locked with FOR
            // UPDATE.
            Db().InTransaction((conn, tx) =>
            {
                int status = 0;
                long invoiceId = 0;
                int unpaid = 0;
                // The third column is 1 when the order has SentToKitchenAt set and at least one
                // sent line without AllDayRef, otherwise 0. After a merge, lines sent before the
                // merge carry AllDayRef and no longer count.
                using (MySqlCommand cmd = new MySqlCommand("SELECT OrderStatus, InvoiceID, (SELECT COUNT(*) FROM RestaurantOrders x WHERE x.RestaurantOrderID = o.RestaurantOrderID AND x.SentToKitchenAt IS NOT NULL AND EXISTS (SELECT 1 FROM RestaurantOrderLines l WHERE l.RestaurantOrderID = x.RestaurantOrderID AND l.SentAt IS NOT NULL AND l.AllDayRef IS NULL)) FROM RestaurantOrders o WHERE RestaurantOrderID = @RestaurantOrderID FOR UPDATE;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@RestaurantOrderID", orderId);
                    using (MySqlDataReader r = cmd.ExecuteReader()) {
                        if (!r.Read())
                            throw new InvalidOperationException("الطلب غير موجود.");
                        // NULL status or invoice values read as 0.
                        status = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
                        invoiceId = r.IsDBNull(1) ? 0 : Convert.ToInt64(r.GetValue(1));
                        unpaid = Convert.ToInt32(r.GetValue(2));
                    }
                }
                // The checks run in order: already cancelled, then invoiced, then sent lines that
                // still count.
                if (status == (int)RestaurantOrderStatus.Cancelled)
                    throw new InvalidOperationException("الطلب ملغى بالفعل.");
                if (invoiceId > 0)
                    throw new InvalidOperationException("الطلب مفوتر — لا يمكن إلغاؤه.");
                if (unpaid > 0)
                    throw new InvalidOperationException("لا يمكن إلغاء الطلب بعد إرساله للمطبخ. استخدم تحديث الحالة أو شاشة المطبخ.");
                // Every line is deleted, including sent lines that carry AllDayRef stamps.
                using (MySqlCommand cmd = new MySqlCommand("DELETE FROM RestaurantOrderLines WHERE RestaurantOrderID = @RestaurantOrderID;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@RestaurantOrderID", orderId);
                    cmd.ExecuteNonQuery();
                }
                // Sets status 4 and clears InvoiceID, SettledAmount and InvoicePartIndex, so
                // OrderSelectSql reports the order with InvoiceID 0 and IsSplit false.
                using (MySqlCommand cmd = new MySqlCommand("UPDATE RestaurantOrders SET OrderStatus = 4, InvoiceID = NULL, SettledAmount = 0, InvoicePartIndex = 0 WHERE RestaurantOrderID = @RestaurantOrderID;", conn, tx)) {
                    cmd.Parameters.AddWithValue("@RestaurantOrderID", orderId);
                    cmd.ExecuteNonQuery();
                }
            });
        }
    }
}
