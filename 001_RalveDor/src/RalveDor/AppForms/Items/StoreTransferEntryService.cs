/*
 * Backs the store-transfer entry screen. It searches items with on-hand quantity and cost for one
 * store, reads balances, unit factors and units for lists of IDs in batches, loads a transfer into
 * an entry document, saves a draft, and posts a draft. Read queries go through _item.xClsDb with
 * parameterized SQL, and ID lists are split into chunks of InListChunk that are bound as numbered
 * parameters. LoadDocument ties the lookups together: header and lines first, then measure data,
 * source-store availability, posted ledger cost when Status is 1, and target units for convert
 * kinds. SaveDraft and PostDraft check the cost center before opening a transaction, run their
 * writes inside InTransaction, and use IsArabicValidationError to decide whether a failure's
 * message is shown or logged. Audit writes are chained on one static task so they run in request
 * order.
 */
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace RalveDor.AppForms.Items
{
    /// <summary>خدمة شاشة «التحويلات المخزنية».
    /// البحث والأرصدة والتسعير وحساب الأسطر وحفظ المسودة وترحيلها، تُستخدم من الشاشة
    /// دون أي اعتماد على DevExpress.
    ///
    /// قاعدة البيانات:
    /// - الأرصدة عبر RalveDor.Classes.InventoryBalanceSql.BalanceSum.
    /// - الحفظ والترحيل كلٌّ في معاملة واحدة: ينجح التحويل كله أو يفشل كله.</summary>
    public sealed class StoreTransferEntryService
    {
        /// <summary>مصدر سجلات الخطأ — نفس شاشة الحفظ التي كانت تُكتب فيها مباشرة.</summary>
        internal const string SourceForm = "FrmStoreTransfer";

        /// <summary>
        /// Upper bound on IDs in one IN list. ChunkIds uses it to split, for example, 950 IDs into
        /// batches of 400, 400 and 150, and each batch is sent as its own query with its own
        /// parameter set.
        /// </summary>
        private const int InListChunk = 400;

        private const string SearchSql = "\nWITH raw_hits AS (\n    SELECT\n        l.ItemUnitID,\n        l.ItemID,\n        l.Barcode,\n        l.ItemCode,\n        l.ItemName,\n        l.UnitName,\n        l.PurPrice,\n        l.SalePrice1,\n        l.SalePrice2,\n        l.SalePrice3,\n        l.SalePrice4,\n        COALESCE(i.ItemType, 0) AS ItemType,\n        1 AS MatchRank,\n        CASE\n            WHEN l.Barcode = @search THEN 1\n            WHEN l.ItemCode = @search THEN 2\n            WHEN l.ItemName LIKE CONCAT(@search, '%') THEN 3\n            ELSE 4\n        END AS SortRank\n    FROM view_items_lookup l\n    INNER JOIN items i ON i.ItemID = l.ItemID\n    WHERE COALESCE(i.IsActive, 1) = 1\n      AND COALESCE(i.ItemType, 0) IN (0, 2, 3, 4, 5)\n      AND (\n        l.Barcode = @search\n        OR l.ItemCode = @search\n        OR (CHAR_LENGTH(@search) < 3 AND l.ItemName LIKE CONCAT(@search, '%'))\n        OR (CHAR_LENGTH(@search) >= 3 AND l.ItemName LIKE CONCAT('%', @search, '%'))\n      )\n\n    UNION ALL\n\n    SELECT\n        l.ItemUnitID,\n        l.ItemID,\n        ex.Barcode,\n        l.ItemCode,\n        l.ItemName,\n        l.UnitName,\n        l.PurPrice,\n        l.SalePrice1,\n        l.SalePrice2,\n        l.SalePrice3,\n        l.SalePrice4,\n        COALESCE(i.ItemType, 0) AS ItemType,\n        2 AS MatchRank,\n        1 AS SortRank\n    FROM itemunit_barcodes ex\n    INNER JOIN view_items_lookup l ON l.ItemUnitID = ex.ItemUnitID\n    INNER JOIN items i ON i.ItemID = l.ItemID\n    WHERE ex.Barcode = @search\n      AND COALESCE(ex.IsActive, 1) = 1\n      AND COALESCE(i.IsActive, 1) = 1\n      AND COALESCE(i.ItemType, 0) IN (0, 2, 3, 4, 5)\n),\ndedup_hits AS (\n    SELECT *\n    FROM (\n        SELECT\n            r.*,\n            ROW_NUMBER() OVER (\n                PARTITION BY r.ItemUnitID\n                ORDER BY r.MatchRank ASC, r.SortRank ASC, r.ItemName ASC\n            ) AS rn\n        FROM raw_hits r\n    ) x\n    WHERE x.rn = 1\n),\nhits AS (\n    SELECT\n        d.ItemUnitID,\n        d.ItemID,\n        d.Barcode,\n        d.ItemCode,\n        d.ItemName,\n        d.UnitName,\n        d.PurPrice,\n        d.SalePrice1,\n        d.SalePrice2,\n        d.SalePrice3,\n        d.SalePrice4,\n        d.ItemType\n    FROM dedup_hits d\n    ORDER BY d.SortRank, d.MatchRank, d.ItemName\n    LIMIT @limit\n),\ntx_qty AS (\n    SELECT\n        it.ItemUnitID,\n        SUM(CASE WHEN it.TransType = 1 THEN it.Quantity\n                 WHEN it.TransType = 0 THEN -it.Quantity\n                 ELSE 0 END) AS CurrQty\n    FROM itemtransactions it\n    INNER JOIN hits h ON h.ItemUnitID = it.ItemUnitID\n    WHERE it.StoreID = @storeId\n      AND COALESCE(it.AffectsStock, 1) = 1\n    GROUP BY it.ItemUnitID\n)\nSELECT\n    h.*,\n    @storeId AS StoreID,\n    COALESCE(q.CurrQty, 0) AS CurrQty,\n    CASE @Policy\n        WHEN 0 THEN h.PurPrice\n        WHEN 1 THEN COALESCE((\n            SELECT it.Cost\n            FROM itemtransactions it\n            WHERE it.ItemUnitID = h.ItemUnitID\n              AND it.StoreID = @storeId\n              AND it.TransType = 1\n              AND it.Quantity > 0\n              AND COALESCE(it.AffectsCost, 1) = 1\n            ORDER BY it.TransDate DESC, it.TransID DESC\n            LIMIT 1\n        ), h.PurPrice)\n        WHEN 2 THEN COALESCE((\n            SELECT it.Cost\n            FROM itemtransactions it\n            WHERE it.ItemUnitID = h.ItemUnitID\n              AND it.TransType = 1\n              AND it.Quantity > 0\n              AND COALESCE(it.AffectsCost, 1) = 1\n            ORDER BY it.TransDate DESC, it.TransID DESC\n            LIMIT 1\n        ), h.PurPrice)\n        WHEN 3 THEN COALESCE((\n            /* (2026-09-03 جولة الإقفال B3) متوسط «المتبقي» الدفتري لا متوسط الشراء التراكمي */\n            SELECT CASE WHEN SUM(CASE it.TransType WHEN 1 THEN it.Quantity WHEN 0 THEN -it.Quantity ELSE 0 END) > 0\n                        THEN SUM(CASE it.TransType WHEN 1 THEN it.Quantity * IFNULL(it.Cost,0) WHEN 0 THEN -it.Quantity * IFNULL(it.Cost,0) ELSE 0 END)\n                             / SUM(CASE it.TransType WHEN 1 THEN it.Quantity WHEN 0 THEN -it.Quantity ELSE 0 END)\n                        ELSE NULL END\n            FROM itemtransactions it\n            WHERE it.ItemUnitID = h.ItemUnitID\n              AND IFNULL(it.AffectsCost, 1) = 1\n        ), h.PurPrice)\n        WHEN 4 THEN 0\n        ELSE h.PurPrice\n    END AS Cost\nFROM hits h\nLEFT JOIN tx_qty q ON q.ItemUnitID = h.ItemUnitID;";

        private readonly Item _item = new Item();
        /// <summary>تحقّق مركز التكلفة قبل حفظ التحويل وترحيله.</summary>
        private readonly Projects.ProjectCostCenterValidationService _projectCostCenterValidator
            = new Projects.ProjectCostCenterValidationService();

        #region البحث

        /// <summary>بحث باسم الصنف أو الباركود أو كود الصنف، محصوراً في المخزن
        /// المصدر، مع كمية المتاح والتكلفة حسب سياسة التكلفة العامة (AppCostSettings).</summary>
        public DataTable SearchItems(string searchText, int storeId, int limit)
        {
            // التكلفة تُحسب في SearchSql حسب السياسة، وما كان منها صفراً يؤخذ من سعر الشراء.
            int policyCode = (int)AppForms.Settings.AppCostSettings.CurrentPolicy;
            // @Policy picks the Cost column in SearchSql. 0 gives the purchase price. 1 gives the
            // cost of the latest inbound, positive-quantity, cost-affecting move in this store,
            // and 2 does the same across all stores. 3 gives the book average of remaining stock
            // across all stores: in 10 at 5, in 10 at 7 and out 5 at 6 gives (50+70-30)/15 = 6,
            // and it is used only while net quantity is positive. 4 gives zero, and any other
            // value gives the purchase price. Policies 1 to 3 fall back to PurPrice when nothing
            // qualifies. Search text is trimmed, and null becomes empty.
            MySqlParameter[] p =
            {
                new MySqlParameter("@search", (searchText ?? string.Empty).Trim()),
                new MySqlParameter("@storeId", storeId),
                new MySqlParameter("@limit", limit),
                new MySqlParameter("@Policy", policyCode)
            };

            DataTable dt = new DataTable();
            // GetData fills dt with one row per matched unit, up to @limit rows. StoreID in each
            // row is the requested store echoed back, not a value read from the data.
            _item.xClsDb.GetData(SearchSql, p, dt);
            // ApplyCostForPage runs only when rows came back. The Cost column is added first if
            // the result lacks it, so that step and the loop below can write to it.
            if (dt.Rows.Count > 0)
            {
                if (!dt.Columns.Contains("Cost"))
                    dt.Columns.Add("Cost", typeof(decimal));
                _item.ApplyCostForPage(dt);
            }
            // Any Cost that is still null, zero or negative falls back to the row's PurPrice. So
            // policy 4, which yields 0 in SQL, ends up showing the purchase price unless
            // ApplyCostForPage set a positive value. Example: Cost 0 and PurPrice 12.5 give Cost
            // 12.5.
            foreach (DataRow r in dt.Rows)
            {
                decimal c = r["Cost"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Cost"]);
                if (c <= 0 && dt.Columns.Contains("PurPrice"))
                    r["Cost"] = r["PurPrice"];
            }
            return dt;
        }

        /// <summary>أول صنف يطابق الباركود في المخزن المصدر، أو null.</summary>
        public FrmItemPicker.PickedItem FindFirstByBarcode(string barcode, int storeId)
        {
            // A blank barcode or a non-positive store returns null without touching the database.
            if (string.IsNullOrWhiteSpace(barcode) || storeId <= 0) return null;
            // With limit 1, the single row is the top of hits. Barcode hits, from the lookup view
            // or from the extra barcode table, carry SortRank 1, so they come before code or name
            // matches on the same text.
            DataTable dt = SearchItems(barcode.Trim(), storeId, 1);
            if (dt == null || dt.Rows.Count == 0) return null;
            DataRow r = dt.Rows[0];
            // Missing or null columns become 0 or an empty string through the helpers. Of the sale
            // prices, only SalePrice1 and SalePrice2 are copied.
            return new FrmItemPicker.PickedItem
            {
                StoreID = storeId,
                ItemUnitID = GetInt(r, "ItemUnitID"),
                ItemID = GetInt(r, "ItemID"),
                Barcode = GetString(r, "Barcode"),
                ItemCode = GetString(r, "ItemCode"),
                ItemName = GetString(r, "ItemName"),
                UnitName = GetString(r, "UnitName"),
                CurrQty = GetDecimal(r, "CurrQty"),
                Cost = GetDecimal(r, "Cost"),
                PurPrice = GetDecimal(r, "PurPrice"),
                SalePrice1 = GetDecimal(r, "SalePrice1"),
                SalePrice2 = GetDecimal(r, "SalePrice2")
            };
        }
        #endregion

        #region المتاح

        /// <summary>المتاح الحالي لكل وحدة في المخزن المصدر من حركات المخزون؛ صفر لما
        /// لا رصيد له، وخريطة أصفار لو لم يُحدَّد المخزن المصدر.</summary>
        public Dictionary<int, decimal> GetAvailableQty(int storeId, IEnumerable<int> itemUnitIds)
        {
            // Every distinct positive ID is pre-filled with 0. Units with no stock moves therefore
            // still have an entry, and callers can index the map without a miss. Null input counts
            // as empty, and non-positive IDs are dropped.
            var result = new Dictionary<int, decimal>();
            var ids = (itemUnitIds ?? Enumerable.Empty<int>())
                .Where(v => v > 0).Distinct().ToList();
            foreach (int id in ids)
                result[id] = 0m;
            // With no source store or no IDs, the zero-filled map is returned and no query is run.
            if (storeId <= 0 || ids.Count == 0) return result;

            foreach (List<int> chunk in ChunkIds(ids))
            {
                // @storeId is added to each chunk's own parameter list, because every chunk is a
                // separate command.
                var ps = new List<MySqlParameter> { new MySqlParameter("@storeId", storeId) };
                // Appends @bal_id0, @bal_id1 and so on to ps and returns the comma-joined names
                // for the IN clause.
                string inClause = BuildInClause(chunk, "bal_id", ps);
                // The balance sum and the stock-affecting filter come from InventoryBalanceSql, so
                // this query nets moves through the same shared expressions. The query groups by
                // unit for the one source store.
                string sql =
                    "SELECT it.ItemUnitID AS ItemUnitID,\n       " + InventoryBalanceSql.BalanceSum() + " AS CurrQty" + Environment.NewLine +
                    "FROM itemtransactions AS it" + Environment.NewLine +
                    "WHERE it.StoreID = @storeId AND it.ItemUnitID IN (" + inClause + ")" + Environment.NewLine +
                    "  AND " + InventoryBalanceSql.AffectsStockClause() + Environment.NewLine +
                    "GROUP BY it.ItemUnitID;";
                DataTable dt = new DataTable();
                _item.xClsDb.GetData(sql, ps.ToArray(), dt);
                // Returned rows overwrite the pre-filled zeros. A null CurrQty reads as 0.
                foreach (DataRow r in dt.Rows)
                    result[GetInt(r, "ItemUnitID")] = GetDecimal(r, "CurrQty", 0m);
            }
            return result;
        }
        #endregion

        #region الوحدات والتحويل

        /// <summary>معامل كل وحدة (BaseUnitFactory)، و١ لما لم يُعثر عليه.</summary>
        public Dictionary<int, decimal> GetUnitFactors(IEnumerable<int> itemUnitIds)
        {
            // Each ID defaults to factor 1, so a unit with no itemunits row acts as factor 1, and
            // so does a null BaseUnitFactory through the fallback below. An empty list yields no
            // chunks and no query.
            var result = new Dictionary<int, decimal>();
            var ids = (itemUnitIds ?? Enumerable.Empty<int>())
                .Where(v => v > 0).Distinct().ToList();
            foreach (int id in ids)
                result[id] = 1m;

            foreach (List<int> chunk in ChunkIds(ids))
            {
                var ps = new List<MySqlParameter>();
                // Reuses the bal_id prefix. Parameter names only need to be unique within one
                // command, and each chunk is its own command.
                string inClause = BuildInClause(chunk, "bal_id", ps);
                string sql =
                    "SELECT ItemUnitID, BaseUnitFactory FROM itemunits\n" +
                    "WHERE ItemUnitID IN (" + inClause + ");";
                DataTable dt = new DataTable();
                _item.xClsDb.GetData(sql, ps.ToArray(), dt);
                foreach (DataRow r in dt.Rows)
                    result[GetInt(r, "ItemUnitID")] = GetDecimal(r, "BaseUnitFactory", 1m);
            }
            return result;
        }

        /// <summary>وحدات الأصناف المطلوبة فقط — لا جدول itemunits كاملاً —
        /// مجمّعة حسب الصنف لقوائم وحدات شاشة التحويلات.</summary>
        public Dictionary<int, List<FrmStoreTransfer.ItemUnitComboItem>> GetUnitsByItem(IEnumerable<int> itemIds)
        {
            // No pre-fill here: an item with no units is absent from the map, and TargetUnitsFor
            // then returns an empty list for its lines.
            var result = new Dictionary<int, List<FrmStoreTransfer.ItemUnitComboItem>>();
            var ids = (itemIds ?? Enumerable.Empty<int>())
                .Where(v => v > 0).Distinct().ToList();
            foreach (List<int> chunk in ChunkIds(ids))
            {
                var ps = new List<MySqlParameter>();
                // Chunks are cut by ItemID, so all units of one item come back in the same query.
                // Each item's list therefore keeps ItemUnitID order.
                string inClause = BuildInClause(chunk, "unit_item", ps);
                string sql =
                    "SELECT ItemUnitID, ItemID, UnitName, Barcode, BaseUnitFactory\n" +
                    "FROM itemunits\n" +
                    "WHERE ItemID IN (" + inClause + ")\n" +
                    "ORDER BY ItemUnitID;";
                DataTable dt = new DataTable();
                _item.xClsDb.GetData(sql, ps.ToArray(), dt);
                foreach (DataRow r in dt.Rows)
                {
                    int itemId = GetInt(r, "ItemID");
                    // Gets or creates the list for this ItemID, so rows of the same item collect
                    // in one list.
                    if (!result.TryGetValue(itemId, out List<FrmStoreTransfer.ItemUnitComboItem> list))
                    {
                        list = new List<FrmStoreTransfer.ItemUnitComboItem>();
                        result[itemId] = list;
                    }
                    string unitName = GetString(r, "UnitName");
                    string barcode = GetString(r, "Barcode");
                    // A null factor reads as 1, like GetUnitFactors.
                    decimal factor = GetDecimal(r, "BaseUnitFactory", 1m);
                    // DisplayName is built by StoreTransferEntryRules.TargetUnitDisplay from the
                    // unit name, barcode and factor.
                    list.Add(new FrmStoreTransfer.ItemUnitComboItem
                    {
                        ItemUnitID = GetInt(r, "ItemUnitID"),
                        UnitName = unitName,
                        Barcode = barcode,
                        UnitFactory = factor,
                        DisplayName = StoreTransferEntryRules.TargetUnitDisplay(unitName, barcode, factor)
                    });
                }
            }
            return result;
        }

        /// <summary>وحدات الهدف لسطر تحويلي: وحدات صنفه ما عدا وحدة السطر نفسها.</summary>
        public static List<FrmStoreTransfer.ItemUnitComboItem> TargetUnitsFor(
            StoreTransferEntryLine line,
            Dictionary<int, List<FrmStoreTransfer.ItemUnitComboItem>> unitsByItem)
        {
            // A null line, a null map, or an item with no entry gives a new empty list, never
            // null.
            if (line == null || unitsByItem == null
                || !unitsByItem.TryGetValue(line.ItemID, out List<FrmStoreTransfer.ItemUnitComboItem> all))
                return new List<FrmStoreTransfer.ItemUnitComboItem>();
            // Drops the line's own unit. Example: an item with units 10, 11 and 12 and a line on
            // 11 yields [10, 12].
            return all.Where(z => z.ItemUnitID != line.ItemUnitID).ToList();
        }
        #endregion

        #region المخزن والسنة

        /// <summary>المخازن من ذاكرة القوائم المؤقتة.</summary>
        public DataTable GetStores()
            => MelroliaLookupCacheService.GetStores();

        /// <summary>سنة مالية مفتوحة عن التاريخ، أو 0 عند الفشل.</summary>
        public int GetFiscalYearId(DateTime date) => new FiscalYear().GetFiscalYearIdByDate(date);
        #endregion

        #region الأرقام التسلسلية

        /// <summary>هل الوحدة تتبع أرقاماً تسلسلية؟</summary>
        public bool TracksSerial(int itemUnitId)
            => AppClasses.Items.MelroliaSerialService.TracksSerial(itemUnitId);

        /// <summary>بيانات العرض لأرقام تسلسلية محفوظة مسبقاً.</summary>
        public List<AppClasses.Items.InvoiceSerialSelection> GetSerialSelections(IEnumerable<long> serialIds)
            => AppClasses.Items.MelroliaSerialService.GetSelectionsByIds(serialIds);
        #endregion

        #region جلب مستند

        /// <summary>يربط بيانات القياس بالأسطر بقراءة واحدة لكل وحداتها.</summary>
        public static void AttachMeasureInfos(IEnumerable<StoreTransferEntryLine> lines)
        {
            // Null lines are dropped. An empty input returns before calling the measure service.
            var list = (lines ?? Enumerable.Empty<StoreTransferEntryLine>()).Where(l => l != null).ToList();
            if (list.Count == 0) return;

            // One batch read covers all lines' units. A line whose unit has no entry gets null
            // passed to AttachMeasure.
            var infos = AppClasses.Items.Measure.MeasureItemService.GetByItemUnits(list.Select(l => l.ItemUnitID));
            foreach (StoreTransferEntryLine line in list)
                StoreTransferEntryRules.AttachMeasure(line,
                    infos.TryGetValue(line.ItemUnitID, out AppClasses.Items.Measure.MeasureItemInfo info) ? info : null);
        }

        /// <summary>يحمّل تحويلاً بسطوره والمتاح في مخزن المصدر، وتكلفته المثبتة إن كان
        /// مرحَّلاً، ووحدات الهدف لتحويل الوحدات.</summary>
        /// <returns><c>null</c> لو لم يُعثر على التحويل.</returns>
        public StoreTransferEntryDocument LoadDocument(int transferId)
        {
            // LoadTransferByID fills the header first. With no header row, null is returned and
            // lines are never loaded.
            StoreTransfer transfer = new StoreTransfer();
            transfer.LoadTransferByID(transferId);
            if (transfer.Dt_Headers == null || transfer.Dt_Headers.Rows.Count == 0)
                return null;
            transfer.LoadLines(transferId);

            // The raw header row is read only for IsFiscalYearClosed. The other header fields come
            // from the loaded transfer properties.
            DataRow hdr = transfer.Dt_Headers.Rows[0];
            var doc = new StoreTransferEntryDocument
            {
                TransferID = transfer.TransferID,
                TransferNo = transfer.TransferNo ?? string.Empty,
                TransferDate = transfer.TransferDate,
                CreatedAt = transfer.CreatedAt,
                Kind = transfer.TransferTypeID,
                SourceStoreID = transfer.SourceStoreID,
                DestStoreID = transfer.DestStoreID,
                Notes = transfer.Notes ?? string.Empty,
                CostCenterID = transfer.CostCenterID,
                Status = transfer.Status,
                FiscalYearID = transfer.FiscalYearID,
                IsFiscalYearClosed = GetBool(hdr, "IsFiscalYearClosed")
            };

            foreach (DataRow row in transfer.Dt_Lines.Rows)
            {
                // Reading fields of a deleted DataRow throws, so such rows are skipped rather than
                // shown.
                if (row.RowState == DataRowState.Deleted) continue;
                // The nullable helpers keep a database null apart from zero. GetNullableInt also
                // turns a ToItemUnitID of 0 or less into null, which marks a line with no target
                // unit.
                var line = new StoreTransferEntryLine
                {
                    ItemUnitID = GetInt(row, "ItemUnitID"),
                    ItemID = GetInt(row, "ItemID"),
                    ItemName = GetString(row, "ItemName"),
                    UnitName = GetString(row, "UnitName"),
                    Barcode = GetString(row, "Barcode"),
                    Qty = GetDecimal(row, "Qty"),
                    Cost = GetDecimal(row, "Cost"),
                    FromUnitFactory = GetNullableDecimal(row, "FromUnitFactory"),
                    ToItemUnitID = GetNullableInt(row, "ToItemUnitID"),
                    ToUnitFactory = GetNullableDecimal(row, "ToUnitFactory"),
                    ResultQty = GetNullableDecimal(row, "ResultQty"),
                    Notes = GetString(row, "Notes"),
                    SerialIds = GetString(row, "SerialIds"),
                    SerialStatus = GetString(row, "SerialStatus")
                };
                // ToUnitName is only formatted for lines that have a target unit.
                if (line.ToItemUnitID.HasValue)
                    line.ToUnitName = StoreTransferEntryRules.FormatTargetUnit(GetString(row, "ToUnitName"), GetString(row, "ToBarcode"));
                line.MeasurePerPiece = GetDecimal(row, "MeasurePerPiece");
                line.RequestedMeasure = GetNullableDecimal(row, "RequestedMeasure");
                // The total is first computed from the stored draft Cost. It is recomputed below
                // if a posted cost replaces that cost.
                StoreTransferEntryRules.UpdateLineTotal(line);
                doc.Lines.Add(line);
            }

            // Runs after all lines are built, so measure data needs a single batch read.
            AttachMeasureInfos(doc.Lines);
            // Availability comes from the source store only. With no source store, every line gets
            // 0.
            var avail = GetAvailableQty(doc.SourceStoreID,
                doc.Lines.Select(l => l.ItemUnitID));
            foreach (StoreTransferEntryLine line in doc.Lines)
                line.AvailQty = avail.TryGetValue(line.ItemUnitID, out decimal q) ? q : 0m;

            // تحويل مرحَّل يُعرض بتكلفته المثبتة من الدفتر.
            if (doc.Status == 1)
            {
                // For a posted transfer, ledger unit costs replace the draft costs. Costs are
                // keyed by unit, so two lines on the same unit get the same cost. UsesPostedCost
                // turns true once any line matches.
                Dictionary<int, decimal> costs = GetPostedUnitCosts(doc.TransferID, doc.Kind);
                foreach (StoreTransferEntryLine line in doc.Lines)
                {
                    if (costs.TryGetValue(line.ItemUnitID, out decimal posted))
                    {
                        line.Cost = posted;
                        StoreTransferEntryRules.UpdateLineTotal(line);
                        doc.UsesPostedCost = true;
                    }
                }
            }

            // Only convert kinds, as judged by IsConvertKind, get target-unit lists. One units
            // query serves every line.
            if (StoreTransferEntryRules.IsConvertKind(doc.Kind) && doc.Lines.Count > 0)
            {
                Dictionary<int, List<FrmStoreTransfer.ItemUnitComboItem>> unitsByItem =
                    GetUnitsByItem(doc.Lines.Select(l => l.ItemID));
                foreach (StoreTransferEntryLine line in doc.Lines)
                    line.TargetUnits = TargetUnitsFor(line, unitsByItem);
            }

            return doc;
        }

        /// <summary>تكلفة الوحدة المثبتة في الدفتر لتحويل مرحَّل (المبلغ ÷ الكمية) —
        /// للعرض والطباعة، لا تأثير محاسبي.</summary>
        public Dictionary<int, decimal> GetPostedUnitCosts(int transferId, int kind)
        {
            // Reads the ledger rows on the transfer's source side. Kind 1 reads rows with InCode,
            // and every other kind reads rows with OutCode. Only rows with a null CostMethod
            // count.
            int sourceMove = (kind == 1) ? InventoryBalanceSql.InCode : InventoryBalanceSql.OutCode;
            var ps = new DataTable();
            _item.xClsDb.GetData(
                "SELECT ItemUnitID, Qty, Amount FROM itemtransactions\n" +
                "WHERE RelatedID = @tid AND TransType = @code AND CostMethod IS NULL",
                new[]
                {
                    new MySqlParameter("@tid", transferId),
                    new MySqlParameter("@code", sourceMove)
                }, ps);
            // Unit cost is Amount / Qty. For example, Amount 150 over Qty 12 gives 12.5. Rows with
            // Qty 0 or less are skipped so no division by zero happens. If several rows share a
            // unit, the last one read wins.
            var map = new Dictionary<int, decimal>();
            foreach (DataRow r in ps.Rows)
            {
                decimal q = GetDecimal(r, "Qty");
                if (q > 0)
                    map[GetInt(r, "ItemUnitID")] = GetDecimal(r, "Amount") / q;
            }
            return map;
        }
        #endregion

        #region الحفظ

        /// <summary>يحفظ تحويلاً مسودة (جديداً أو موجوداً) في معاملة واحدة، ويعيد نتيجة
        /// الحفظ برسالة عربية عند الفشل.</summary>
        public StoreTransferSaveOutcome SaveDraft(StoreTransfer transfer, bool isUpdate)
        {
            try
            {
                // Incomplete input returns Code 1 before any database work: a null transfer, no
                // source store, no fiscal year, a default date, or no lines.
                if (transfer == null || transfer.SourceStoreID <= 0 || transfer.FiscalYearID <= 0
                    || transfer.TransferDate == default || transfer.Dt_Lines == null
                    || transfer.Dt_Lines.Rows.Count == 0)
                {
                    return new StoreTransferSaveOutcome
                    {
                        Code = 1,
                        Message = StoreTransferEntryMessages.IncompleteData
                    };
                }
                // قبل فتح المعاملة: التحقق من مركز التكلفة.
                bool transferProject;
                // The cost center is resolved and checked before the transaction opens, so a
                // rejected center never starts a write.
                int? transferCenter = ResolveTransferCostCenter(transfer, out transferProject);
                try
                {
                    // A user-facing validation failure becomes Code 1 with its own message, or
                    // CostCenterUnavailable when that message is blank. Other exceptions fall to
                    // the outer catches.
                    _projectCostCenterValidator.EnsureCanPostInventoryTransfer(transferCenter);
                }
                catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    return new StoreTransferSaveOutcome
                    {
                        Code = 1,
                        Message = string.IsNullOrWhiteSpace(ex.Message)
                            ? StoreTransferEntryMessages.CostCenterUnavailable : ex.Message
                    };
                }
                // A false result from SaveTransferInTransaction is turned into an exception, so
                // the failure escapes InTransaction instead of completing normally. The outer
                // catch then shows the SaveFailed message as Code 1 if IsArabicValidationError
                // accepts it, and otherwise logs it as Code 6.
                transfer.xClsDb.InTransaction((conn, tx) =>
                {
                    if (!transfer.SaveTransferInTransaction(tx, isUpdate))
                        throw new InvalidOperationException(StoreTransferEntryMessages.SaveFailed);
                });
                // Outcome codes used here: 0 for a new draft saved, 5 for an update, 1 for
                // validation, 2 for a duplicate number, and 6 for cancelled or failed.
                return new StoreTransferSaveOutcome
                {
                    Code = isUpdate ? 5 : 0,
                    TransferID = transfer.TransferID,
                    TransferNo = transfer.TransferNo ?? string.Empty
                };
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                // MySQL error 1062 is a duplicate key. It is logged and reported as Code 2 with
                // the duplicate-number message.
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Inventory,
                    operationName: "حفظ تحويل مخزني — رقم مكرر",
                    sourceForm: SourceForm, sourceService: "SaveDraft",
                    severity: MelroliaErrorSeverity.Error);
                return new StoreTransferSaveOutcome
                {
                    Code = 2,
                    Message = StoreTransferEntryMessages.DuplicateNumber
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns Code 6 and is not logged.
                return new StoreTransferSaveOutcome
                {
                    Code = 6,
                    Message = StoreTransferEntryMessages.SaveCancelled
                };
            }
            catch (Exception ex) when (IsArabicValidationError(ex))
            {
                // Validation-shaped exceptions are shown trimmed as Code 1 and are not logged.
                return new StoreTransferSaveOutcome
                {
                    Code = 1,
                    Message = ex.Message.Trim()
                };
            }
            catch (Exception ex)
            {
                // Every other exception is logged and reported as Code 6 with the generic
                // save-failed message.
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Inventory,
                    operationName: "حفظ تحويل مخزني",
                    sourceForm: SourceForm, sourceService: "SaveDraft",
                    severity: MelroliaErrorSeverity.Error);
                return new StoreTransferSaveOutcome
                {
                    Code = 6,
                    Message = StoreTransferEntryMessages.SaveFailed
                };
            }
        }
        #endregion

        #region ترحيل مسودة

        /// <summary>يرحّل تحويلاً مسودة في معاملة واحدة: قفل الحالة، التحقق من الفترة
        /// والأرقام التسلسلية، الحركة المخزنية، ربط الأرقام التسلسلية أو خصمها، ثم القيد.</summary>
        public StoreTransferPostOutcome PostDraft(int transferID)
        {
            try
            {
                // The transfer is reloaded from the database, so posting works on stored data
                // rather than on screen state. A missing header gives a validation failure.
                var transfer = new StoreTransfer();
                transfer.LoadTransferByID(transferID);
                if (transfer.Dt_Headers == null || transfer.Dt_Headers.Rows.Count == 0)
                    return Fail("التحويل غير موجود.");
                transfer.LoadLines(transferID);
                // Only Status 0 may post. This is an early check, and the status lock inside the
                // transaction repeats it so that a concurrent post cannot pass.
                if (transfer.Status != 0)
                    return Fail("التحويل مرحّل بالفعل.");

                // projectCenter is used later so the journal receives the center only when it is a
                // project center.
                int? effectiveCenter = ResolveTransferCostCenter(transfer, out bool projectCenter);
                // A default transfer date falls back to the current time for the movement and the
                // period checks.
                DateTime movementDate = transfer.TransferDate == default(DateTime)
                    ? DateTime.Now : transfer.TransferDate;
                // The gate runs before the transaction. It checks for a logged-in user and an open
                // fiscal year for the date, and it supplies fiscalYearId.
                if (!EnsurePostable(movementDate, out int fiscalYearId, out string gateMessage))
                    return Fail(gateMessage);
                long movementRef = transfer.MovementRef;
                // result becomes true only as the last step inside the transaction. If it is still
                // false afterwards, the outcome is a system failure.
                var result = false;
                // Unlike SaveDraft, a validation exception here propagates to PostDraft's own
                // catches. The Arabic-message test then decides between a validation failure and a
                // logged system failure.
                _projectCostCenterValidator.EnsureCanPostInventoryTransfer(effectiveCenter);
                var mover = new InventoryMovements();
                transfer.xClsDb.InTransaction((conn, tx) =>
                {
                    // قفل الحالة داخل المعاملة: «0 صفوف» = سبق ترحيله.
                    using (var p = new MySqlCommand(StoreTransferEntryMessages.SqlTransferPostLock, conn, tx))
                    {
                        // The lock statement must update one row. Zero rows means the status is no
                        // longer a draft, and the throw aborts everything that follows.
                        p.Parameters.AddWithValue("@tid", transferID);
                        if (p.ExecuteNonQuery() == 0)
                            throw new InvalidOperationException(StoreTransferEntryMessages.AlreadyPostedRace);
                    }
                    // قفل الفترة يُتحقق منه مرة ثانية داخل المعاملة.
                    new Regs().EnsurePostingPeriodOpen(fiscalYearId, movementDate, tx);
                    transfer.ValidateSerialCountsForPosting(tx);
                    // Movement lines are built from the reloaded draft lines. The same table feeds
                    // both the movement and the journal below.
                    DataTable movementLines = CreateMovementLinesForPosting(transfer);
                    // TransferTypeID is cast straight to MovementKind, so the numeric transfer
                    // types must match the movement kind codes.
                    var movementKind = (InventoryMovements.MovementKind)transfer.TransferTypeID;
                    mover.ExecuteWithTransaction(movementKind,
                        transfer.SourceStoreID, transfer.DestStoreID,
                        movementLines, transfer.Notes, conn, tx, transferID, movementRef, movementDate,
                        effectiveCenter);
                    // نقل الأرقام التسلسلية للمخزن الهدف، أو خصمها في الهالك/العجز.
                    if (movementKind == 0)
                    {
                        foreach (DataRow ln in transfer.Dt_Lines.Rows)
                        {
                            // Lines with no SerialIds column, or whose parsed list is empty, have
                            // no serials to move.
                            if (!ln.Table.Columns.Contains("SerialIds")) continue;
                            var ids = StoreTransferEntryRules.ParseSerialIds(
                                Convert.ToString(ln["SerialIds"]));
                            if (ids.Count == 0) continue;
                            AppClasses.Items.MelroliaSerialService.TransferSerials(tx, transferID,
                                Convert.ToInt32(ln["ItemUnitID"]), transfer.SourceStoreID,
                                transfer.DestStoreID ?? 0, ids, movementDate, global::App.AppSettings2.Default.CurrentUserID,
                                effectiveCenter);
                        }
                    }
                    else if (movementKind == InventoryMovements.MovementKind.WriteOff
                             || movementKind == InventoryMovements.MovementKind.AdjustMinus)
                    {
                        // Write-off and adjust-minus remove serials from the source store. The
                        // removed serials and per-line labels are collected so that one audit
                        // entry records them all.
                        var collected = new List<string>();
                        var unitLabels = new List<string>();
                        foreach (DataRow ln in transfer.Dt_Lines.Rows)
                        {
                            if (!ln.Table.Columns.Contains("SerialIds")) continue;
                            var ids = StoreTransferEntryRules.ParseSerialIds(Convert.ToString(ln["SerialIds"]));
                            if (ids.Count == 0) continue;
                            int itemUnitId = Convert.ToInt32(ln["ItemUnitID"]);
                            // ItemID falls back to 0 when the column is missing or null.
                            int itemId = ln.Table.Columns.Contains("ItemID") && ln["ItemID"] != DBNull.Value ? Convert.ToInt32(ln["ItemID"]) : 0;
                            var serials = AppClasses.Items.MelroliaSerialService.WriteOffSerials(tx, transferID, itemUnitId, transfer.SourceStoreID,
                                ids, transfer.TransferTypeID, movementDate, global::App.AppSettings2.Default.CurrentUserID, effectiveCenter, itemId);
                            // The label uses the item name, or a line text with the unit ID when
                            // ItemName is missing or null.
                            string unitName = ln.Table.Columns.Contains("ItemName") && ln["ItemName"] != DBNull.Value ? Convert.ToString(ln["ItemName"]) : "سطر " + itemUnitId.ToString();
                            // Format is name, unit ID in brackets, then the serial count. For
                            // example: Bolt [42] (×3).
                            unitLabels.Add(string.Format("{0} [{1}] (×{2})", unitName, itemUnitId, serials.Count));
                            collected.AddRange(serials);
                        }
                        if (collected.Count > 0)
                        {
                            string kindLabel = movementKind == InventoryMovements.MovementKind.WriteOff ? "الهالكة" : "السالبة";
                            // At most 50 serials are listed, one per line. With 73 serials, the
                            // first 50 are followed by "... (+23)".
                            string pSerials = string.Join(Environment.NewLine, collected.Take(50));
                            if (collected.Count > 50) pSerials = pSerials + " ... (+" + (collected.Count - 50).ToString() + ")";
                            // The audit entry uses the same connection and transaction as the
                            // posting, along with the fiscal year and effective center.
                            new AuditTrailService(conn, tx).Log("حركة تسلسلية", "Inventory", transferID.ToString(),
                                string.Format("عند ترحيل تحويل مخزني ({0}) رقم {1} بالدفتر {2}، ", kindLabel, transfer.TransferNo, transferID)
                                    + string.Format("تم خصم وحدات الحركة {0} من المخزن {1} بعدد {2}: ", kindLabel, transfer.SourceStoreID, collected.Count)
                                    + string.Join("، ", unitLabels) + " — " + pSerials, global::App.AppSettings2.Default.CurrentUserID, fiscalYearId, effectiveCenter);
                        }
                    }
                    // The journal adjustment is called for every kind. The center is passed only
                    // for a project center, otherwise null.
                    int adjustmentResult = new Regs().PostStoreTransferAdjustment(
                        movementRef, movementKind, movementLines,
                        transfer.Notes, fiscalYearId,
                        projectCenter ? effectiveCenter : null,
                        transferID, movementDate, tx);
                    // القيد إلزامي للهالك والعجز والزيادة: بدونه يتراجع الترحيل كاملاً.
                    if ((movementKind == InventoryMovements.MovementKind.WriteOff
                         || movementKind == InventoryMovements.MovementKind.AdjustPlus
                         || movementKind == InventoryMovements.MovementKind.AdjustMinus)
                        && adjustmentResult <= 0)
                    {
                        throw new InvalidOperationException(
                            "تعذّر ترحيل قيد التحويل المخزني (المعاملة والدفتر)." + Environment.NewLine
                            + "جزء الحركات المسبوق بالمعاملة نفسها لم يُحفظ." + Environment.NewLine
                            + "بقي التحويل في حالة «مسودة» بلا أي تغيير جزئي." + Environment.NewLine
                            + "يرجى إعادة المحاولة.");
                    }
                    result = true;
                });
                if (!result)
                    return FailSystem();
                return new StoreTransferPostOutcome { Success = true, TransferNo = transfer.TransferNo ?? string.Empty };
            }
            catch (Exception ex) when (IsArabicValidationError(ex))
            {
                // Validation-shaped exceptions, including those thrown inside the transaction,
                // return a validation failure and are not logged.
                return Fail(ex.Message.Trim());
            }
            catch (Exception ex)
            {
                // Every other failure is logged with the transfer ID and returns the generic
                // post-failed outcome.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                    operationName: "ترحيل تحويل مخزني", sourceForm: SourceForm, sourceService: "PostDraft",
                    entityRef: $"transferId={transferID}", severity: MelroliaErrorSeverity.Error);
                return FailSystem();
            }
        }

        /// <summary>مركز تكلفة التحويل: مركزه إن كان مركز مشروع، وإلا المركز الحالي من
        /// الإعدادات إن وُجد، وإلا <c>null</c>.</summary>
        public static int? ResolveTransferCostCenter(StoreTransfer transfer, out bool isProjectCenter)
        {
            // The flag stays false unless the transfer has a positive CostCenterID that
            // ProjectProfileService reports as a project center.
            isProjectCenter = false;
            if (transfer != null && transfer.CostCenterID.HasValue && transfer.CostCenterID.Value > 0)
            {
                // A short-lived DatabaseAccess is opened just for this check and disposed right
                // after.
                using (var db = new DatabaseAccess())
                    isProjectCenter = new Projects.ProjectProfileService(db).IsProjectCenter(transfer.CostCenterID.Value);
                if (isProjectCenter)
                    return transfer.CostCenterID.Value;
            }
            // A missing or non-project center falls back to the current center from settings when
            // it is positive, otherwise null. Example: transfer center 7, not a project center,
            // and settings center 3 give 3 with the flag false.
            return global::App.AppSettings2.Default.CurrentCostCenterID > 0
                ? (int?)global::App.AppSettings2.Default.CurrentCostCenterID
                : null;
        }

        /// <summary>سطور المسودة → سطور الحركة التي يقبلها محرك الحركات.</summary>
        public static DataTable CreateMovementLinesForPosting(StoreTransfer transfer)
        {
            // ترتيب الأعمدة: ItemUnitID, Qty, Cost, ToItemUnitID, ResultQty, HA, SerialIds.
            var lines = new DataTable();
            // Columns are typed up front. ToItemUnitID, ResultQty and SerialIds stay DBNull unless
            // the draft row has values for them.
            lines.Columns.Add("ItemUnitID", typeof(int));
            lines.Columns.Add("Qty", typeof(decimal));
            lines.Columns.Add("Cost", typeof(decimal));
            lines.Columns.Add("ToItemUnitID", typeof(int));
            lines.Columns.Add("ResultQty", typeof(decimal));
            lines.Columns.Add("HA", typeof(string));
            lines.Columns.Add("SerialIds", typeof(string));   // الأرقام التسلسلية المختارة للسطر.
            foreach (DataRow row in transfer.Dt_Lines.Rows)
            {
                DataRow line = lines.NewRow();
                line["ItemUnitID"] = row["ItemUnitID"];
                line["Qty"] = row["Qty"];
                line["Cost"] = row["Cost"];
                // The line's Notes goes into HA.
                line["HA"] = row["Notes"] ?? DBNull.Value;
                // Only SerialIds is checked for presence. The draft table must also have
                // ItemUnitID, Qty, Cost, Notes, ToItemUnitID and ResultQty, since the DataRow
                // indexer throws on a missing column.
                if (row.Table.Columns.Contains("SerialIds") && row["SerialIds"] != DBNull.Value)
                    line["SerialIds"] = Convert.ToString(row["SerialIds"]);
                if (row["ToItemUnitID"] != DBNull.Value)
                    line["ToItemUnitID"] = row["ToItemUnitID"];
                if (row["ResultQty"] != DBNull.Value)
                    line["ResultQty"] = row["ResultQty"];
                lines.Rows.Add(line);
            }
            return lines;
        }

        /// <summary>بوابة الترحيل: مستخدم مسجّل + سنة مالية مفتوحة للتاريخ.</summary>
        private bool EnsurePostable(DateTime movementDate, out int fiscalYearId, out string message)
        {
            // The outputs are reset first, so every false path leaves fiscalYearId at 0.
            fiscalYearId = 0;
            message = string.Empty;
            try
            {
                // The login check comes first, so a missing user is reported before any
                // fiscal-year query.
                if (global::App.AppSettings2.Default.CurrentUserID <= 0)
                {
                    message = StoreTransferEntryMessages.PostRequiresLogin;
                    return false;
                }
                // 0 means no open fiscal year covers the date.
                int yearId = new FiscalYear().GetFiscalYearIdByDate(movementDate);
                if (yearId == 0)
                {
                    message = StoreTransferEntryMessages.PostNoOpenFiscalYear;
                    return false;
                }
                // A null or DBNull IsClosed counts as open. Only a true value blocks posting.
                object state = _item.xClsDb.ExecuteScalar(
                    "SELECT IsClosed FROM fiscalyear WHERE FiscalYearId = @fy LIMIT 1;",
                    new MySqlParameter("@fy", MySqlDbType.Int32) { Value = yearId });
                if (state != null && state != DBNull.Value && Convert.ToBoolean(state))
                {
                    message = StoreTransferEntryMessages.PostFiscalYearClosed;
                    return false;
                }
                fiscalYearId = yearId;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure during the checks is logged and reported as PostCheckFailed, so the
                // gate never throws.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                    operationName: "تحقق تاريخ ترحيل تحويل مخزني", sourceForm: SourceForm, sourceService: "EnsurePostable",
                    severity: MelroliaErrorSeverity.Error);
                message = StoreTransferEntryMessages.PostCheckFailed;
                return false;
            }
        }

        /// <summary>
        /// A failure the caller treats as validation, with its text shown. Null text becomes empty.
        /// </summary>
        private static StoreTransferPostOutcome Fail(string text)
            => new StoreTransferPostOutcome { Success = false, IsValidation = true, Message = text ?? string.Empty };

        /// <summary>
        /// A system failure that always carries the generic PostFailed message.
        /// </summary>
        private static StoreTransferPostOutcome FailSystem()
            => new StoreTransferPostOutcome { Success = false, IsValidation = false, Message = StoreTransferEntryMessages.PostFailed };
        #endregion

        /// <summary>
        /// Decides whether an exception's message is shown to the user as a validation message.
        /// Apart from period locks, the type must be exactly InvalidOperationException or
        /// Exception, so subclasses such as ObjectDisposedException never qualify. It must also
        /// come from this assembly or be marked user-facing. Its message must contain at least one
        /// character in U+0600–U+06FF. An English-only message therefore counts as a system error
        /// and is logged.
        /// </summary>
        /// <summary>The guidance shown when loading a transfer fails: the failure's own message.</summary>
        internal static string BuildStoredProcedureGuidance(Exception ex) => ex?.Message ?? string.Empty;

        /// <summary>
        /// SaveDraft turns a true result into Code 1 and PostDraft into a validation Fail, both
        /// without logging. A false result sends the exception to the logging catch.
        /// </summary>
        internal static bool IsArabicValidationError(Exception ex)
        {
            if (ex == null || string.IsNullOrWhiteSpace(ex.Message)) return false;
            // قفل الفترة يُعرض دائماً كخطأ تحقق.
            if (ex is PostingPeriodLockedException) return true;
            Type type = ex.GetType();
            // The type is compared exactly, so only InvalidOperationException or Exception itself
            // passes this step.
            if (type != typeof(InvalidOperationException) && type != typeof(Exception)) return false;
            if (!MelroliaErrorHandling.IsFromThisAssembly(ex) && !MelroliaErrorHandling.IsUserFacingValidation(ex))
                return false;
            string text = ex.Message;
            // Returns at the first character in the Arabic block. A message with a single Arabic
            // word among English text still qualifies.
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch >= '\u0600' && ch <= '\u06FF') return true;
            }
            return false;
        }

        #region تدقيق الحفظ (غير حاجز)
        /// <summary>
        /// Guards every read and replacement of _auditChain, so two callers cannot both attach to
        /// the same tail.
        /// </summary>
        private static readonly object AuditGate = new object();
        /// <summary>
        /// Starts as a completed task, so the first queued audit runs at once on the default
        /// scheduler.
        /// </summary>
        private static Task _auditChain = Task.FromResult(true);

        /// <summary>يسجّل تدقيق العملية في الخلفية على سلسلة مهام واحدة بدل Task.Run حر،
        /// فتُكتب السجلات بترتيب طلبها.</summary>
        public static void QueueAudit(string operation, string details, string entityRef)
        {
            // Maps the operation to a title. Any operation not listed gets the unknown title.
            string title;
            switch (operation)
            {
                case SystemRecord.ActionCreate: title = StoreTransferEntryMessages.AuditTitleCreate; break;
                case SystemRecord.ActionUpdate: title = StoreTransferEntryMessages.AuditTitleUpdate; break;
                case SystemRecord.ActionDelete: title = StoreTransferEntryMessages.AuditTitleDelete; break;
                case SystemRecord.ActionPost: title = StoreTransferEntryMessages.AuditTitlePost; break;
                case SystemRecord.ActionUnpost: title = StoreTransferEntryMessages.AuditTitleUnpost; break;
                default: title = StoreTransferEntryMessages.AuditTitleUnknown; break;
            }
            // Under the lock, each call appends a continuation to the current tail and becomes the
            // new tail, so entries are written one at a time in call order.
            lock (AuditGate)
                _auditChain = _auditChain.ContinueWith(_ =>
                {
                    // LogAction failures are logged and swallowed, so no chain task faults and
                    // later audits still run.
                    try { ClsMain.Instance.LogAction(title, details, SystemRecord.RecordLevel.Info,
                                operation, "Inventory", entityRef); }
                    catch (Exception ex)
                    {
                        MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                            operationName: "تدقيق حفظ تحويل مخزني", sourceForm: SourceForm,
                            sourceService: "QueueAudit", severity: MelroliaErrorSeverity.Error);
                    }
                }, TaskScheduler.Default);
        }

        /// <summary>آخر مهمة في سلسلة التدقيق، لانتظار إنجاز التدقيقات المعلّقة.</summary>
        public static Task PendingAudits { get { lock (AuditGate) return _auditChain; } }
        #endregion

        #region مساعدات قاعدة البيانات

        /// <summary>تقسيم القائمة لدفعات حدها InListChunk.</summary>
        private static IEnumerable<List<int>> ChunkIds(List<int> ids)
        {
            // Every chunk except the last has InListChunk items. An empty list yields no chunks.
            for (int i = 0; i < ids.Count; i += InListChunk)
                yield return ids.GetRange(i, Math.Min(InListChunk, ids.Count - i));
        }

        private static string BuildInClause(List<int> chunk, string prefix, List<MySqlParameter> ps)
        {
            var names = new List<string>(chunk.Count);
            for (int i = 0; i < chunk.Count; i++)
            {
                string name = "@" + prefix + i.ToString(CultureInfo.InvariantCulture);
                names.Add(name);
                ps.Add(new MySqlParameter(name, chunk[i]));
            }
            return string.Join(",", names);
        }

        /// <summary>
        /// A null row, a missing column or DBNull gives 0.
        /// </summary>
        private static int GetInt(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0;
            object value = row[column];
            if (value is int) return (int)value;
            long asLong;
            // Values that are not boxed int are parsed as invariant text into a long and accepted
            // only within int range, for example a long 123.
            if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out asLong) && asLong >= int.MinValue && asLong <= int.MaxValue)
                return (int)asLong;
            decimal asDecimal;
            // Decimal text is truncated toward zero: "12.9" gives 12 and "-3.7" gives -3. Anything
            // out of range or unparseable gives 0.
            if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out asDecimal) && asDecimal >= int.MinValue && asDecimal <= int.MaxValue)
                return (int)decimal.Truncate(asDecimal);
            return 0;
        }

        /// <summary>
        /// Also maps 0 and negative values to null, so an ID of 0 reads as no value.
        /// </summary>
        private static int? GetNullableInt(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return null;
            int value = GetInt(row, column);
            return value > 0 ? (int?)value : null;
        }

        /// <summary>
        /// Returns the fallback for a missing column, DBNull or unparseable text. Common numeric
        /// types convert directly, for example double 2.5 to 2.5m. Anything else is parsed as
        /// invariant text.
        /// </summary>
        private static decimal GetDecimal(DataRow row, string column, decimal fallback = 0m)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return fallback;
            object value = row[column];
            if (value is decimal) return (decimal)value;
            if (value is double || value is float || value is int || value is long
                || value is short || value is byte || value is uint || value is ulong)
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            decimal parsed;
            if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out parsed))
                return fallback;
            return parsed;
        }

        /// <summary>عمود يقبل NULL (مثلاً <c>FromUnitFactory</c>): الغائب يعني «لا قيمة»
        /// لا صفراً.</summary>
        private static decimal? GetNullableDecimal(DataRow row, string column)
        {
            // Only a missing column or DBNull gives null. Unparseable text gives 0, not null.
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return null;
            return GetDecimal(row, column, 0m);
        }

        private static string GetString(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return string.Empty;
            // Formatting is invariant, so numbers and dates turn into text the same way in any
            // culture.
            return Convert.ToString(row[column], CultureInfo.InvariantCulture) ?? string.Empty;
        }

        internal static bool GetBool(DataRow row, string column)
        {
            // Missing or DBNull gives false.
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return false;
            object value = row[column];
            if (value is bool) return (bool)value;
            // Non-bool values are true when they convert to a nonzero integer, such as 1 or "1".
            // Text like "yes" fails conversion and gives false.
            try { return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0; }
            catch (FormatException) { return false; }
            catch (InvalidCastException) { return false; }
            catch (OverflowException) { return false; }
        }
        #endregion
    }
}
