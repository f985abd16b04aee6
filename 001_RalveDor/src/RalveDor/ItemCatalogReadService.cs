/*
 * Serves paged searches over item units in one store, plus a detailed inspector view of a single
 * item, reading MySQL through the DatabaseAccess object that Item.xClsDb exposes. SearchAsync and
 * GetInspectorAsync move the synchronous cores onto the thread pool. SearchCore builds one shared
 * WHERE clause and parameter list and runs a totals query and a page query with it. It then fills
 * in store name, balances, min/reorder values, expiry, costs and unit details on the page's rows
 * before mapping them to DTOs. When no stock filter or balance sort is requested, the low-stock,
 * attention and inventory-value totals come from a per-store KPI cache kept for 15 seconds. That
 * cache is static, so all instances share it under one lock, and cost and account fields are
 * copied only when the ItemCatalogFieldAccess flags allow it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor
{
    /// <summary>
    /// Holds no instance fields; the only shared state is the static KPI cache further down, so
    /// instances can be created per call and used from several threads.
    /// </summary>
    public sealed class ItemCatalogReadService : IItemCatalogReadService
    {
        // أعمدة الفرز المسموح بها فقط.
        private static readonly Dictionary<string, string> SortWhitelist =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Item_Name", "i.Item_Name" },
                { "Item_Code", "i.Item_Code" },
                { "Barcode", "iu.Barcode" },
                { "Unit_Name", "u.Unit_Name" },
                { "Group_Name", "ic.Group_Name" },
                { "ItemType", "i.ItemType" },
                { "اسم_الصنف", "i.Item_Name" },
                { "رصيد_المخزن", "CurrentQuantity" },
                { "Sale_Price_1", "iu.Sale_Price_1" }
            };

        /// <summary>
        /// The null check runs before Task.Run, so a null query throws on the caller's thread
        /// instead of faulting the returned task. A null access is replaced by a
        /// default-constructed ItemCatalogFieldAccess, whose flags then decide cost visibility. The
        /// token goes to Task.Run as well as to the core, so a token that is already cancelled
        /// gives a cancelled task and no query runs.
        /// </summary>
        public Task<PagedResult<ItemCatalogRowDto>> SearchAsync(
            ItemCatalogQuery query, ItemCatalogFieldAccess access, CancellationToken cancellationToken = default)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            var safeAccess = access ?? new ItemCatalogFieldAccess();

            return Task.Run(
                () => SearchCore(query, safeAccess, cancellationToken),
                cancellationToken);
        }

        /// <summary>
        /// Same shape as SearchAsync: ids are passed through unchecked and a null access falls back
        /// to a default-constructed one before the core runs on the thread pool.
        /// </summary>
        public Task<ItemInspectorDto> GetInspectorAsync(
            int itemId, int itemUnitId, int storeId, ItemCatalogFieldAccess access, CancellationToken cancellationToken)
        {
            var safeAccess = access ?? new ItemCatalogFieldAccess();
            return Task.Run(
                () => GetInspectorCore(itemId, itemUnitId, storeId, safeAccess, cancellationToken),
                cancellationToken);
        }

        // ============================
        // SearchCore
        // ============================

        private PagedResult<ItemCatalogRowDto> SearchCore(ItemCatalogQuery query, ItemCatalogFieldAccess access, CancellationToken cancellationToken)
        {
            // Cancellation is checked only between database round trips; a query that is already
            // running is not interrupted, but the next step is skipped.
            cancellationToken.ThrowIfCancellationRequested();
            // The Item instance is used for its database handle and later for ApplyCostForPage;
            // clsDb serves every query in this method.
            var itemRepo = new Item();
            var clsDb = itemRepo.xClsDb;

            // A page size of zero or less becomes 1, which keeps the page arithmetic and the LIMIT
            // below valid.
            int pageSize = Math.Max(1, query.PageSize);
            string search = (query.SearchText ?? string.Empty).Trim();
            bool hasAlternateBarcodeColumn = HasAlternateBarcodeColumn(clsDb);
            // An explicit StockFilter wins. Only when it is All does the HasStock flag decide:
            // true gives Available, false gives OutOfStock and null leaves All. Example:
            // StockFilter All with HasStock false filters to units whose balance is at or below
            // zero.
            ItemCatalogStockFilter stockFilter = query.StockFilter != ItemCatalogStockFilter.All
                ? query.StockFilter
                : (query.HasStock.HasValue
                    ? (query.HasStock.Value ? ItemCatalogStockFilter.Available : ItemCatalogStockFilter.OutOfStock)
                    : ItemCatalogStockFilter.All);

            // Fragments in where are joined with AND. The parameter list always starts with
            // @StoreId because the stock join refers to it. The same list feeds both the totals
            // query and the page query, so the two see the same row set.
            var where = new List<string>();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@StoreId", query.StoreId)
            };

            if (query.ItemUnitIds != null && query.ItemUnitIds.Count > 0)
            {
                var units = new List<string>();
                int index = 0;
                // Non-positive and repeated ids are dropped before numbering, so [5, 5, 0, 9]
                // yields @UnitId0 = 5 and @UnitId1 = 9. If every id is dropped, no IN clause is
                // added and the unit list no longer restricts results.
                foreach (var unitId in query.ItemUnitIds.Where(i => i > 0).Distinct())
                {
                    string paramName = "@UnitId" + index.ToString();
                    index++;
                    units.Add(paramName);
                    parameters.Add(new MySqlParameter(paramName, unitId));
                }

                if (units.Count > 0)
                    where.Add("iu.ID IN (" + string.Join(",", units) + ")");
            }

            if (search.Length > 0)
            {
                // EscapeLike makes any % or _ typed by the user match literally. The escaped text
                // is then wrapped as %text% for the contains parameter and as text% for the
                // barcode prefix parameter.
                string likeValue = EscapeLike(search);
                string searchExpr = "(i.Item_Name LIKE @SearchText OR i.Search_Key LIKE @SearchText OR i.IName LIKE @SearchText OR i.Item_Code LIKE @SearchText OR u.Unit_Name LIKE @SearchText OR ic.Group_Name LIKE @SearchText OR iu.Barcode LIKE @Starts OR iu.Barcode LIKE @SearchText";
                // Alternate barcodes are matched through an EXISTS subquery on each unit, so a
                // unit with several matching alternates still appears only once in the results.
                if (hasAlternateBarcodeColumn)
                    searchExpr += " OR EXISTS (SELECT 1 FROM im_itemcard_barcodes ab WHERE ab.ItemUnit_ID = iu.ID AND ab.Barcode LIKE @SearchText)";
                searchExpr += ")";
                where.Add(searchExpr);
                // Both LIKE parameters are added only when there is search text, which is exactly
                // when searchExpr refers to them.
                parameters.Add(new MySqlParameter("@SearchText", "%" + likeValue + "%"));
                parameters.Add(new MySqlParameter("@Starts", likeValue + "%"));
            }

            // A category id of zero or less means no category filter.
            if (query.CategoryId.HasValue && query.CategoryId.Value > 0)
            {
                where.Add("i.Category_ID = @CategoryId");
                parameters.Add(new MySqlParameter("@CategoryId", query.CategoryId.Value));
            }

            if (query.ItemType.HasValue)
            {
                where.Add("i.ItemType = @ItemType");
                parameters.Add(new MySqlParameter("@ItemType", query.ItemType.Value));
            }

            // This filters on the item-level i.Item_Is_Active flag as 1/0, while ActiveCount in
            // the totals counts the unit-level iu.Is_Active flag.
            if (query.IsActive.HasValue)
            {
                where.Add("i.Item_Is_Active = @IsActive");
                parameters.Add(new MySqlParameter("@IsActive", query.IsActive.Value ? 1 : 0));
            }

            // Every case except NearExpiry references CurrentQuantity, which is why
            // needsStockMetrics becomes true whenever the filter is not All. COALESCE treats a
            // unit with no movements in the store as 0, so that unit counts as out of stock.
            // Available and the low-stock comparisons leave such units out, because comparing NULL
            // is never true.
            switch (stockFilter)
            {
                case ItemCatalogStockFilter.Available:
                    where.Add("Cast(CurrentQuantity As Decimal(18,3)) > 0");
                    break;
                case ItemCatalogStockFilter.OutOfStock:
                    where.Add("Cast(COALESCE(CurrentQuantity, 0) As Decimal(18,3)) <= 0");
                    break;
                case ItemCatalogStockFilter.LowStock:
                    where.Add("(iu.Min_Quantity > 0 AND CurrentQuantity <= iu.Min_Quantity)");
                    break;
                // The unit's stored earliest expiry is compared with the server's current date, so
                // units that have already expired match as well.
                case ItemCatalogStockFilter.NearExpiry:
                    where.Add("iu.Track_Expiry = 1 AND iu.Earliest_Expiry_Date IS NOT NULL AND iu.Earliest_Expiry_Date <= CURDATE()");
                    break;
                case ItemCatalogStockFilter.LowOrOutOfStock:
                    where.Add("((iu.Min_Quantity > 0 AND CurrentQuantity <= iu.Min_Quantity) OR Cast(COALESCE(CurrentQuantity, 0) As Decimal(18,3)) <= 0)");
                    break;
            }

            string sortColumn;
            // The field is trimmed and looked up without regard to case. A missing or unknown
            // field falls back to item name, so no caller text is ever placed into ORDER BY.
            if (string.IsNullOrWhiteSpace(query.SortField) || !SortWhitelist.TryGetValue(query.SortField.Trim(), out sortColumn))
                sortColumn = "i.Item_Name";

            string direction = query.SortDescending ? "DESC" : "ASC";
            // Sorting by رصيد_المخزن also needs the join, because its whitelist value is the
            // CurrentQuantity column that the join supplies; without the join, that ORDER BY would
            // name a column that is not there.
            bool needsStockMetrics = stockFilter != ItemCatalogStockFilter.All
                || string.Equals(query.SortField?.Trim(), "رصيد_المخزن", StringComparison.OrdinalIgnoreCase);
            // The derived table groups this store's movements by item and unit and applies the
            // expression from MelroliaStockMovements.OnHandExpr. The LEFT JOIN keeps units that
            // have no movements, giving them a NULL CurrentQuantity.
            string stockMetricsJoin = needsStockMetrics
                ? @"
LEFT JOIN (
    SELECT i2.ItemID, im2.ItemUnit_ID,
           " + MelroliaStockMovements.OnHandExpr(string.Empty, "im2") + @" AS CurrentQuantity
      FROM im_storemovements im2
      INNER JOIN im_itemcard i2 ON i2.ItemID = im2.ItemID
     WHERE im2.Store_Id = @StoreId
     GROUP BY i2.ItemID, im2.ItemUnit_ID
) qty ON qty.ItemID = i.ItemID AND qty.ItemUnit_ID = iu.ID"
                : "";
            // With no filters, no WHERE is emitted at all; otherwise the fragments are joined with
            // AND.
            string whereClause = where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : string.Empty;

            cancellationToken.ThrowIfCancellationRequested();

            int totalCount, activeCount, lowStockCount, attentionCount;
            decimal inventoryValue;
            // With the join present, all five totals are computed over the filtered set in one
            // query. InventoryValue sums quantity times purchase price over positive balances
            // only.
            if (needsStockMetrics)
            {
                var totalsDt = new DataTable();
                clsDb.GetData(
                    "Select Count(*) AS TotalCount," +
                    " SUM(CASE WHEN iu.Is_Active = 1 THEN 1 ELSE 0 END) AS ActiveCount," +
                    " SUM(CASE WHEN iu.Min_Quantity > 0 AND CurrentQuantity <= iu.Min_Quantity THEN 1 ELSE 0 END) AS LowStockCount, SUM(CASE WHEN (iu.Min_Quantity > 0 AND CurrentQuantity <= iu.Min_Quantity) OR Cast(COALESCE(CurrentQuantity, 0) As Decimal(18,3)) <= 0 THEN 1 ELSE 0 END) AS AttentionCount,"
                    + " SUM(CASE WHEN CurrentQuantity > 0 THEN CurrentQuantity * COALESCE(iu.Purchase_Price, 0) ELSE 0 END) AS InventoryValue"
                    + "\nFrom im_itemcard i\nJOIN im_itemcard_ItemUnits iu ON iu.Item_ID = i.ItemID\nLEFT JOIN im_itemcategory ic ON ic.Group_ID = i.Category_ID\nLEFT JOIN im_unit u ON u.Unit_ID = iu.Unit_ID"
                    + stockMetricsJoin + whereClause + ";",
                    parameters.Select(CloneParameter).ToArray(), totalsDt);

                // A missing row or a NULL aggregate becomes 0. In MySQL, SUM over zero matching
                // rows returns NULL, and this check covers that case.
                totalCount = totalsDt.Rows.Count > 0 && totalsDt.Rows[0]["TotalCount"] != DBNull.Value
                    ? Convert.ToInt32(totalsDt.Rows[0]["TotalCount"]) : 0;
                activeCount = totalsDt.Rows.Count > 0 && totalsDt.Rows[0]["ActiveCount"] != DBNull.Value
                    ? Convert.ToInt32(totalsDt.Rows[0]["ActiveCount"]) : 0;
                lowStockCount = totalsDt.Rows.Count > 0 && totalsDt.Rows[0]["LowStockCount"] != DBNull.Value
                    ? Convert.ToInt32(totalsDt.Rows[0]["LowStockCount"]) : 0;
                attentionCount = totalsDt.Rows.Count > 0 && totalsDt.Rows[0]["AttentionCount"] != DBNull.Value
                    ? Convert.ToInt32(totalsDt.Rows[0]["AttentionCount"]) : 0;
                // The inventory value is kept only for callers with CanViewCost; everyone else
                // gets 0 even though the query computed it.
                inventoryValue = access.CanViewCost && totalsDt.Rows.Count > 0 && totalsDt.Rows[0]["InventoryValue"] != DBNull.Value
                    ? Convert.ToDecimal(totalsDt.Rows[0]["InventoryValue"]) : 0m;
            }
            else
            {
                // Without the join, only the count and the active-unit count reflect the filters.
                var totalsDt = new DataTable();
                clsDb.GetData(
                    "Select Count(*) AS TotalCount, SUM(CASE WHEN iu.Is_Active = 1 THEN 1 ELSE 0 END) AS ActiveCount\nFrom im_itemcard i\nJOIN im_itemcard_ItemUnits iu ON iu.Item_ID = i.ItemID\nLEFT JOIN im_itemcategory ic ON ic.Group_ID = i.Category_ID\nLEFT JOIN im_unit u ON u.Unit_ID = iu.Unit_ID"
                           + stockMetricsJoin + whereClause + ";",
                    parameters.Select(CloneParameter).ToArray(), totalsDt);

                totalCount = totalsDt.Rows.Count > 0 && totalsDt.Rows[0]["TotalCount"] != DBNull.Value
                    ? Convert.ToInt32(totalsDt.Rows[0]["TotalCount"]) : 0;
                activeCount = totalsDt.Rows.Count > 0 && totalsDt.Rows[0]["ActiveCount"] != DBNull.Value
                    ? Convert.ToInt32(totalsDt.Rows[0]["ActiveCount"]) : 0;

                // Here the low-stock, attention and value totals describe the whole store,
                // whatever the search text, category or other filters. They may also be up to 15
                // seconds old, since they come from the KPI cache.
                var kpis = GetStoreKpis(clsDb, query.StoreId, access.CanViewCost);
                lowStockCount = kpis.LowStockCount;
                attentionCount = kpis.OutOrNearExpiryCount;
                inventoryValue = kpis.InventoryValue;
            }

            // Despite its name, totalPages holds the last valid zero-based page index. Example: 45
            // matches with page size 20 gives 44 / 20 = 2, so a requested page 5 is clamped to 2
            // and OFFSET becomes 40. With 0 matches, -1 / 20 is 0 under C# truncation, so page 0
            // is used.
            int totalPages = Math.Max(0, (totalCount - 1) / pageSize);
            int pageIndex = Math.Max(0, Math.Min(query.PageIndex, totalPages));
            cancellationToken.ThrowIfCancellationRequested();

            var dt = new DataTable();
            if (needsStockMetrics)
            {
                // The sort column and direction come only from the whitelist and a fixed ASC/DESC.
                // i.ItemID in the same direction serves as a secondary key. The page size and
                // offset are formatted in as integers, while every filter value stays a parameter.
                clsDb.GetData(
                    string.Format(
                        "SELECT i.ItemID AS ItemID, iu.ID AS ItemUnit_ID, i.Item_Code AS Item_Code, iu.Barcode AS Barcode, i.Item_Name AS Item_Name,"
                        + " u.Unit_Name AS Unit_Name, i.Category_ID AS Category_ID, ic.Group_Name AS Group_Name, i.ItemType AS ItemType, {0} AS ItemTypeName,"
                        + " qty.CurrentQuantity AS CurrentQuantity, iu.Min_Quantity AS Min_Quantity, iu.Reorder_Quantity AS Reorder_Quantity,"
                        + " iu.Color AS `اللون`, iu.Size AS `المقاس`, i.Notes AS `ملاحظات`, i.Item_Image AS `صورة_الصنف`, iu.Track_Expiry AS Track_Expiry,"
                        + " iu.Sale_Price_1 AS Sale_Price_1, iu.Sale_Price_2 AS Sale_Price_2, iu.Sale_Price_3 AS Sale_Price_3, iu.Sale_Price_4 AS Sale_Price_4, iu.Is_Active AS Is_Active"
                        + "\nFrom im_itemcard i\nJOIN im_itemcard_ItemUnits iu ON iu.Item_ID = i.ItemID\nLEFT JOIN im_itemcategory ic ON ic.Group_ID = i.Category_ID\nLEFT JOIN im_unit u ON u.Unit_ID = iu.Unit_ID"
                        + "{1}{2}\nORDER BY {3} {4}, i.ItemID {5}\nLIMIT {6} OFFSET {7};",
                        new object[] { ItemTypePolicy.BuildSqlDisplayCase("i.ItemType"), stockMetricsJoin, whereClause, sortColumn, direction, direction, pageSize, pageIndex * pageSize }),
                    parameters.Select(CloneParameter).ToArray(), dt);
            }
            else
            {
                // This shape leaves out CurrentQuantity, Min_Quantity and Reorder_Quantity.
                // ConfigureColumns adds them as empty columns, and the lookups after the first row
                // loop fill them for stores with a positive id.
                clsDb.GetData(
                    string.Format(
                        "SELECT i.ItemID AS ItemID, iu.ID AS ItemUnit_ID, i.Item_Code AS Item_Code, iu.Barcode AS Barcode, i.Item_Name AS Item_Name,"
                        + " u.Unit_Name AS Unit_Name, i.Category_ID AS Category_ID, ic.Group_Name AS Group_Name, i.ItemType AS ItemType, {0} AS ItemTypeName,"
                        + " iu.Color AS `اللون`, iu.Size AS `المقاس`, i.Notes AS `ملاحظات`, i.Item_Image AS `صورة_الصنف`, iu.Track_Expiry AS Track_Expiry,"
                        + " iu.Sale_Price_1 AS Sale_Price_1, iu.Sale_Price_2 AS Sale_Price_2, iu.Sale_Price_3 AS Sale_Price_3, iu.Sale_Price_4 AS Sale_Price_4, iu.Is_Active AS Is_Active"
                        + "\nFrom im_itemcard i\nJOIN im_itemcard_ItemUnits iu ON iu.Item_ID = i.ItemID\nLEFT JOIN im_itemcategory ic ON ic.Group_ID = i.Category_ID\nLEFT JOIN im_unit u ON u.Unit_ID = iu.Unit_ID"
                        + "{1}{2}\nORDER BY {3} {4}, i.ItemID {5}\nLIMIT {6} OFFSET {7};",
                        new object[] { ItemTypePolicy.BuildSqlDisplayCase("i.ItemType"), stockMetricsJoin, whereClause, sortColumn, direction, direction, pageSize, pageIndex * pageSize }),
                    parameters.Select(CloneParameter).ToArray(), dt);
            }
            cancellationToken.ThrowIfCancellationRequested();

            // Adds the columns the row loop writes to, so those assignments do not fail on a
            // missing column.
            ConfigureColumns(dt);
            // A store id of zero or less skips the lookup and leaves the name empty.
            string storeName = query.StoreId > 0 ? GetStoreNameById(clsDb, query.StoreId) : string.Empty;

            foreach (DataRow row in dt.Rows)
            {
                row["Store_ID"] = query.StoreId;
                row["Store_Name"] = storeName;
                // In the join branch the balance is copied from CurrentQuantity, and GetDecimal
                // turns NULL into 0. In the other branch it starts at 0 until
                // LoadCurrentQuantities runs. DisplayCost is reset to 0 before ApplyCostForPage.
                row["رصيد_المخزن"] = row.Table.Columns.Contains("CurrentQuantity") ? GetDecimal(row, "CurrentQuantity") : 0m;
                row["DisplayCost"] = 0m;
            }

            // A missing CurrentQuantity column marks the branch without the join. In the join
            // branch, أقرب_صلاحية is never filled, so NearestExpiryDate stays null. With a store
            // id of zero or less, balances, min and reorder read as 0 and no expiry is set.
            if (query.StoreId > 0 && dt.Columns.Contains("CurrentQuantity") == false)
            {
                LoadCurrentQuantities(clsDb, dt, query.StoreId);
                ApplyMinReorderQuantity(clsDb, dt, query.StoreId);
            }

            // Runs only after the balances are final, since it is handed the رصيد_المخزن column
            // name.
            MeasureStockText.Apply(dt, "ItemUnit_ID", "رصيد_المخزن", "MeasureText");

            cancellationToken.ThrowIfCancellationRequested();
            // ApplyCostForPage works on the page table in place. PurchasePrice and DisplayCost are
            // read from it below only for callers with CanViewCost.
            itemRepo.ApplyCostForPage(dt);

            cancellationToken.ThrowIfCancellationRequested();
            var rows = new List<ItemCatalogRowDto>(dt.Rows.Count);
            foreach (DataRow row in dt.Rows)
            {
                // A DateTime value is taken as is; any other value is parsed from its text form,
                // and text that cannot be parsed leaves the date null instead of throwing.
                DateTime? nearestExpiry = null;
                if (row.Table.Columns.Contains("أقرب_صلاحية") && row["أقرب_صلاحية"] != DBNull.Value)
                {
                    object expiryValue = row["أقرب_صلاحية"];
                    if (expiryValue is DateTime)
                    {
                        nearestExpiry = (DateTime)expiryValue;
                    }
                    else if (DateTime.TryParse(Convert.ToString(row["أقرب_صلاحية"]), out DateTime parsedExpiry))
                    {
                        nearestExpiry = parsedExpiry;
                    }
                }

                // GetInt, GetDecimal and GetString return 0 or an empty string for absent columns
                // and NULLs, so rows from either query shape map the same way. CategoryId is the
                // one field kept nullable. StoreId and StoreName come from the query, not from the
                // row.
                rows.Add(new ItemCatalogRowDto
                {
                    ItemId = GetInt(row, "ItemID"),
                    ItemUnitId = GetInt(row, "ItemUnit_ID"),
                    ItemCode = GetString(row, "Item_Code"),
                    Barcode = GetString(row, "Barcode"),
                    ItemName = GetString(row, "Item_Name"),
                    UnitName = GetString(row, "Unit_Name"),
                    CategoryId = row.Table.Columns.Contains("Category_ID") && row["Category_ID"] != DBNull.Value ? (int?)Convert.ToInt32(row["Category_ID"]) : null,
                    CategoryName = GetString(row, "Group_Name"),
                    ItemType = GetInt(row, "ItemType"),
                    ItemTypeName = GetString(row, "ItemTypeName"),
                    StoreId = query.StoreId,
                    StoreName = storeName,
                    CurrentQuantity = GetDecimal(row, "رصيد_المخزن"),
                    MinQuantity = GetDecimal(row, "Min_Quantity"),
                    ReorderQuantity = GetDecimal(row, "Reorder_Quantity"),
                    MeasureText = row.Table.Columns.Contains("MeasureText") ? GetString(row, "MeasureText") : string.Empty,
                    Color = GetString(row, "اللون"),
                    Size = GetString(row, "المقاس"),
                    Notes = GetString(row, "ملاحظات"),
                    ItemImagePath = GetString(row, "صورة_الصنف"),
                    TrackExpiry = GetInt(row, "Track_Expiry") != 0,
                    NearestExpiryDate = nearestExpiry,
                    SalePrice1 = GetDecimal(row, "Sale_Price_1"),
                    SalePrice2 = GetDecimal(row, "Sale_Price_2"),
                    SalePrice3 = GetDecimal(row, "Sale_Price_3"),
                    SalePrice4 = GetDecimal(row, "Sale_Price_4"),
                    IsActive = GetInt(row, "Is_Active") != 0,
                    PurchasePrice = access.CanViewCost ? GetDecimal(row, "PurchasePrice") : 0m,
                    DisplayCost = access.CanViewCost ? GetDecimal(row, "DisplayCost") : 0m
                });
            }

            // Runs after the DTO list exists, because it attaches unit lists and alternate
            // barcodes directly to those DTOs.
            EnrichUnitDetails(clsDb, rows, access.CanViewCost, hasAlternateBarcodeColumn);

            // TotalCount and MatchingCount carry the same filtered count. PageIndex is the clamped
            // index, which can differ from the one requested.
            return new PagedResult<ItemCatalogRowDto>
            {
                Items = rows,
                TotalCount = totalCount,
                PageIndex = pageIndex,
                PageSize = pageSize,
                Totals = new CatalogTotalsDto
                {
                    MatchingCount = totalCount,
                    ActiveCount = activeCount,
                    LowStockCount = lowStockCount,
                    OutOfStockOrNearExpiryCount = attentionCount,
                    TotalInventoryValue = inventoryValue
                }
            };
        }
        /// <summary>
        /// A column is added only when the SELECT did not return it, so the join branch keeps its
        /// own Min_Quantity and Reorder_Quantity columns while the other branch gets empty decimal
        /// ones. The page query never selects أقرب_صلاحية, so it is always added here and starts as
        /// NULL.
        /// </summary>
        private static void ConfigureColumns(DataTable dt)
        {
            if (dt.Columns.Contains("Store_ID") == false)
                dt.Columns.Add("Store_ID", typeof(int));
            if (dt.Columns.Contains("Store_Name") == false)
                dt.Columns.Add("Store_Name", typeof(string));
            if (dt.Columns.Contains("رصيد_المخزن") == false)
                dt.Columns.Add("رصيد_المخزن", typeof(decimal));
            if (dt.Columns.Contains("DisplayCost") == false)
                dt.Columns.Add("DisplayCost", typeof(decimal));
            if (dt.Columns.Contains("Min_Quantity") == false)
                dt.Columns.Add("Min_Quantity", typeof(decimal));
            if (dt.Columns.Contains("Reorder_Quantity") == false)
                dt.Columns.Add("Reorder_Quantity", typeof(decimal));
            if (dt.Columns.Contains("أقرب_صلاحية") == false)
                dt.Columns.Add("أقرب_صلاحية", typeof(DateTime));
        }
        /// <summary>
        /// Loads every unit of every item on the page in one query, including units that are not
        /// rows on the page. It can then load their alternate barcodes in a second query and links
        /// both back to the DTOs by item id and unit id. Rows of the same item end up sharing a
        /// single unit list instance.
        /// </summary>
        private static void EnrichUnitDetails(DatabaseAccess clsDb, List<ItemCatalogRowDto> rows, bool includeCost, bool includeAlternateBarcodes)
        {
            // Empty input, or input whose item ids are all zero or less, runs no query.
            if (rows == null || rows.Count == 0) return;

            var itemIds = rows.Select(r => r.ItemId).Where(id => id > 0).Distinct().ToList();
            if (itemIds.Count == 0) return;

            var parameters = new List<MySqlParameter>(itemIds.Count);
            var inParams = new List<string>(itemIds.Count);
            for (int i = 0; i < itemIds.Count; i++)
            {
                string paramName = "@ItemId" + i.ToString();
                inParams.Add(paramName);
                parameters.Add(new MySqlParameter(paramName, itemIds[i]));
            }

            var units = new DataTable();
            // Ordering by item and then by UnitFactor ascending puts each item's units in order
            // from the smallest factor up, since the lists are filled in row order.
            clsDb.GetData(
                "SELECT iu.Item_ID AS ItemID, iu.ID AS ItemUnit_ID, u.Unit_Name AS Unit_Name, iu.UnitFactor AS UnitFactor,"
                + " iu.Barcode AS Barcode_Primary, iu.Purchase_Price AS PurchasePrice, iu.Sale_Price_1 AS Sale_Price_1, iu.Sale_Price_2 AS Sale_Price_2, iu.Is_Default AS Is_Default"
                + " FROM im_itemcard_ItemUnits iu"
                + " LEFT JOIN im_unit u ON u.Unit_ID = iu.Unit_ID"
                + " WHERE iu.Item_ID IN (" + string.Join(",", inParams) + ") ORDER BY iu.Item_ID, iu.UnitFactor ASC;",
                parameters.ToArray(), units);

            var unitsByItemId = new Dictionary<int, List<CatalogUnitDetailDto>>();
            var unitById = new Dictionary<int, CatalogUnitDetailDto>();
            foreach (DataRow r in units.Rows)
            {
                int itemId = GetInt(r, "ItemID");
                int itemUnitId = GetInt(r, "ItemUnit_ID");
                // A factor of zero or less is reported as 1, so consumers can divide by it.
                // Purchase price is 0 unless cost is allowed.
                var unit = new CatalogUnitDetailDto
                {
                    ItemUnitId = itemUnitId,
                    UnitName = GetString(r, "Unit_Name"),
                    UnitFactor = GetDecimal(r, "UnitFactor") <= 0m ? 1m : GetDecimal(r, "UnitFactor"),
                    PrimaryBarcode = GetString(r, "Barcode_Primary"),
                    PurchasePrice = includeCost ? GetDecimal(r, "PurchasePrice") : 0m,
                    SalePrice1 = GetDecimal(r, "Sale_Price_1"),
                    SalePrice2 = GetDecimal(r, "Sale_Price_2"),
                    IsDefault = GetInt(r, "Is_Default") != 0
                };
                // Each unit object goes into both maps, so barcodes added later through unitById
                // also show up in the per-item lists.
                List<CatalogUnitDetailDto> list;
                if (!unitsByItemId.TryGetValue(itemId, out list))
                {
                    list = new List<CatalogUnitDetailDto>();
                    unitsByItemId[itemId] = list;
                }
                list.Add(unit);
                unitById[itemUnitId] = unit;
            }

            // Only non-empty, non-primary codes are read. SQL DISTINCT removes exact duplicates,
            // and the Contains check with OrdinalIgnoreCase also drops codes that differ only in
            // letter case, keeping whichever arrived first.
            if (includeAlternateBarcodes && unitById.Count > 0)
            {
                var altIds = unitById.Keys.ToList();
                var altParams = new List<MySqlParameter>(altIds.Count);
                var altInParams = new List<string>(altIds.Count);
                for (int i = 0; i < altIds.Count; i++)
                {
                    string paramName = "@ItemUnitAlt" + i.ToString();
                    altInParams.Add(paramName);
                    altParams.Add(new MySqlParameter(paramName, altIds[i]));
                }

                var alternates = new DataTable();
                clsDb.GetData(
                    "SELECT DISTINCT e.ItemUnit_ID AS ItemUnit_ID, e.Barcode AS Barcode"
                    + " FROM im_itemcard_barcodes e"
                    + " WHERE e.ItemUnit_ID IN (" + string.Join(",", altInParams) + ") AND NULLIF(e.Barcode,'') IS NOT NULL AND IFNULL(e.Is_Primary_Barcode, 0) = 0"
                    + " ORDER BY e.Barcode;",
                    altParams.ToArray(), alternates);

                foreach (DataRow r in alternates.Rows)
                {
                    int itemUnitId = GetInt(r, "ItemUnit_ID");
                    // Trimming before the length test skips codes that are only whitespace.
                    string barcode = GetString(r, "Barcode").Trim();
                    CatalogUnitDetailDto unit;
                    if (barcode.Length > 0 && unitById.TryGetValue(itemUnitId, out unit)
                        && !unit.AlternateBarcodes.Contains(barcode, StringComparer.OrdinalIgnoreCase))
                        unit.AlternateBarcodes.Add(barcode);
                }
            }

            // TotalAlternateBarcodesCount sums over all units of the item. Example: an item with
            // units 7 and 8 holding two alternates each shows 4 on both rows, while
            // UnitAlternateBarcodes holds only the row's own unit's list. A row whose unit was not
            // returned keeps its default values.
            foreach (var row in rows)
            {
                List<CatalogUnitDetailDto> unitsForItem;
                if (unitsByItemId.TryGetValue(row.ItemId, out unitsForItem))
                {
                    row.AllItemUnits = unitsForItem;
                    row.TotalAlternateBarcodesCount = unitsForItem.Sum(u => u.AlternateBarcodes.Count);
                }

                CatalogUnitDetailDto currentUnit;
                if (unitById.TryGetValue(row.ItemUnitId, out currentUnit))
                {
                    row.UnitFactor = currentUnit.UnitFactor;
                    row.IsDefaultUnit = currentUnit.IsDefault;
                    row.UnitAlternateBarcodes = currentUnit.AlternateBarcodes;
                }
            }
        }
        // ============================
        // KPI Cache (per store)
        // ============================

        public static void InvalidateStoreKpiCache()
        {
            // Drops the cached KPIs for every store, so the next unfiltered search queries fresh
            // totals. It takes the same lock as the readers and writers.
            lock (_storeKpiLock)
            {
                _storeKpiCache.Clear();
            }
        }

        /// <summary>
        /// Totals for one store plus the UTC time they were computed. Callers only ever get copies,
        /// never the cached entry itself.
        /// </summary>
        private sealed class StoreKpiEntry
        {
            public DateTime CreatedAtUtc;
            public int LowStockCount;
            public int OutOrNearExpiryCount;
            public decimal InventoryValue;
        }

        /// <summary>
        /// A single lock guards reads, writes and clearing of the dictionary, which would otherwise
        /// be shared across threads without synchronisation.
        /// </summary>
        private static readonly object _storeKpiLock = new object();
        private static readonly Dictionary<int, StoreKpiEntry> _storeKpiCache = new Dictionary<int, StoreKpiEntry>();

        /// <summary>
        /// A store id of zero or less returns an all-zero entry without querying or caching. A
        /// cached entry younger than 15 seconds is copied out. Otherwise the query runs outside the
        /// lock, so two callers that miss together may both query, and the later write replaces the
        /// earlier one.
        /// </summary>
        private static StoreKpiEntry GetStoreKpis(DatabaseAccess clsDb, int storeId, bool includeValue)
        {
            if (storeId <= 0) return new StoreKpiEntry();

            lock (_storeKpiLock)
            {
                StoreKpiEntry cached;
                if (_storeKpiCache.TryGetValue(storeId, out cached))
                {
                    // Example: an entry created at time t is reused until t plus 15 seconds and
                    // fetched again after that. Stale entries are overwritten, not removed.
                    if ((DateTime.UtcNow - cached.CreatedAtUtc).TotalSeconds <= 15)
                    {
                        return new StoreKpiEntry
                        {
                            CreatedAtUtc = cached.CreatedAtUtc,
                            LowStockCount = cached.LowStockCount,
                            OutOrNearExpiryCount = cached.OutOrNearExpiryCount,
                            InventoryValue = includeValue ? cached.InventoryValue : 0m
                        };
                    }
                }
            }

            var dt = new DataTable();
            // Uses the same joins and sums as the filtered totals query but with no WHERE, so
            // every unit of every item counts, active or not.
            clsDb.GetData(
                "Select "
                + "SUM(CASE WHEN iu.Min_Quantity > 0 AND qty.CurrentQuantity <= iu.Min_Quantity THEN 1 ELSE 0 END) AS LowStockCount, "
                + "SUM(CASE WHEN (iu.Min_Quantity > 0 AND qty.CurrentQuantity <= iu.Min_Quantity) OR Cast(COALESCE(qty.CurrentQuantity, 0) As Decimal(18,3)) <= 0 THEN 1 ELSE 0 END) AS AttentionCount, "
                + "SUM(CASE WHEN qty.CurrentQuantity > 0 THEN qty.CurrentQuantity * COALESCE(iu.Purchase_Price, 0) ELSE 0 END) AS InventoryValue "
                + "From im_itemcard i "
                + "JOIN im_itemcard_ItemUnits iu ON iu.Item_ID = i.ItemID "
                + "LEFT JOIN ("
                + "SELECT i2.ItemID, im2.ItemUnit_ID, "
                + MelroliaStockMovements.OnHandExpr(string.Empty, "im2")
                + " AS CurrentQuantity "
                + "FROM im_storemovements im2 "
                + "INNER JOIN im_itemcard i2 ON i2.ItemID = im2.ItemID "
                + "WHERE im2.Store_Id = @StoreId "
                + "GROUP BY i2.ItemID, im2.ItemUnit_ID"
                + ") qty ON qty.ItemID = i.ItemID AND qty.ItemUnit_ID = iu.ID "
                + ";",
                new[] { new MySqlParameter("@StoreId", storeId) }, dt);

            // InventoryValue is cached even when includeValue is false, and is zeroed only in the
            // returned copy. That way one cached entry serves callers both with and without cost
            // rights.
            var kpis = new StoreKpiEntry
            {
                CreatedAtUtc = DateTime.UtcNow,
                LowStockCount = dt.Rows.Count > 0 && dt.Rows[0]["LowStockCount"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["LowStockCount"]) : 0,
                OutOrNearExpiryCount = dt.Rows.Count > 0 && dt.Rows[0]["AttentionCount"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["AttentionCount"]) : 0,
                InventoryValue = dt.Rows.Count > 0 && dt.Rows[0]["InventoryValue"] != DBNull.Value ? Convert.ToDecimal(dt.Rows[0]["InventoryValue"]) : 0m
            };

            lock (_storeKpiLock)
            {
                _storeKpiCache[storeId] = kpis;
            }

            return new StoreKpiEntry
            {
                CreatedAtUtc = kpis.CreatedAtUtc,
                LowStockCount = kpis.LowStockCount,
                OutOrNearExpiryCount = kpis.OutOrNearExpiryCount,
                InventoryValue = includeValue ? kpis.InventoryValue : 0m
            };
        }
        /// <summary>
        /// Fills min, reorder and nearest-expiry values for the page's distinct units with two
        /// batch queries that share one IN list, then writes them to every row of each unit. Units
        /// missing from the results get 0, 0 and NULL.
        /// </summary>
        private static void ApplyMinReorderQuantity(DatabaseAccess clsDb, DataTable dt, int storeId)
        {
            if (dt == null || dt.Rows.Count == 0 || storeId <= 0) return;

            var unitIds = dt.Rows.Cast<DataRow>()
                .Select(r => GetInt(r, "ItemUnit_ID"))
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (unitIds.Count == 0) return;

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@BuyingStoreId", storeId)
            };

            var inParams = new List<string>();
            for (int i = 0; i < unitIds.Count; i++)
            {
                string paramName = "@Id" + i.ToString();
                inParams.Add(paramName);
                parameters.Add(new MySqlParameter(paramName, unitIds[i]));
            }

            // Both queries reuse inClauseSql and the parameter list, which is why each call passes
            // clones of the parameters.
            var inClauseSql = string.Join(",", inParams);
            var minReorderMap = new DataTable();
            clsDb.GetData(
                "Select iu.ID AS ItemUnit_ID, iu.Min_Quantity AS Min_Quantity, iu.Reorder_Quantity AS Reorder_Quantity From im_itemcard_ItemUnits iu Where iu.ID IN ("
                + inClauseSql + ");",
                parameters.Select(CloneParameter).ToArray(), minReorderMap);

            var minMap = new Dictionary<int, decimal>();
            var reorderMap = new Dictionary<int, decimal>();
            foreach (DataRow r in minReorderMap.Rows)
            {
                int unitId = Convert.ToInt32(r["ItemUnit_ID"]);
                minMap[unitId] = Convert.ToDecimal(r["Min_Quantity"]);
                reorderMap[unitId] = Convert.ToDecimal(r["Reorder_Quantity"]);
            }

            var earliestTable = new DataTable();
            // For each unit, takes the earliest non-NULL expiry among this store's movements. It
            // skips the '0000-00-00' zero date that MySQL can hold instead of a real date.
            clsDb.GetData(
                "Select iu.ID AS ItemUnit_ID, (Select Min(IM.Expiry_Date) From im_storemovements IM Where IM.ItemUnit_ID = iu.ID And IM.Store_Id = @BuyingStoreId And IM.Expiry_Date IS NOT NULL AND IM.Expiry_Date <> '0000-00-00') AS `أقرب_صلاحية` From im_itemcard_ItemUnits iu Where iu.ID IN ("
                    + inClauseSql + ");",
                parameters.Select(CloneParameter).ToArray(), earliestTable);

            var earliestMap = new Dictionary<int, DateTime>();
            foreach (DataRow row in earliestTable.Rows)
            {
                DateTime parsedExpiry;
                // The value is parsed from its text form, so both DateTime and string results are
                // accepted; parse failures leave the unit without an expiry.
                if (row["أقرب_صلاحية"] != DBNull.Value && DateTime.TryParse(Convert.ToString(row["أقرب_صلاحية"]), out parsedExpiry))
                    earliestMap[Convert.ToInt32(row["ItemUnit_ID"])] = parsedExpiry;
            }

            foreach (DataRow row in dt.Rows)
            {
                int unitId = GetInt(row, "ItemUnit_ID");
                decimal minQuantity;
                row["Min_Quantity"] = minMap.TryGetValue(unitId, out minQuantity) ? minQuantity : 0m;
                decimal reorderQuantity;
                row["Reorder_Quantity"] = reorderMap.TryGetValue(unitId, out reorderQuantity) ? reorderQuantity : 0m;
                DateTime expiry;
                if (earliestMap.TryGetValue(unitId, out expiry))
                    row["أقرب_صلاحية"] = expiry;
                else
                    row["أقرب_صلاحية"] = DBNull.Value;
            }
        }

        /// <summary>
        /// Fetches each distinct unit's balance in the store through a correlated subquery that
        /// uses the same OnHandExpr expression as the stock join, so both branches compute balances
        /// alike. The result is written into رصيد_المخزن. The caller is relied on for a positive
        /// store id.
        /// </summary>
        private static void LoadCurrentQuantities(DatabaseAccess clsDb, DataTable dt, int storeId)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            var unitIds = dt.Rows.Cast<DataRow>()
                .Select(r => GetInt(r, "ItemUnit_ID"))
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (unitIds.Count == 0) return;

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@BuyingStoreId", storeId)
            };

            var inParams = new List<string>();
            for (int i = 0; i < unitIds.Count; i++)
            {
                string paramName = "@Id" + i.ToString();
                inParams.Add(paramName);
                parameters.Add(new MySqlParameter(paramName, unitIds[i]));
            }

            var quantities = new DataTable();
            clsDb.GetData(
                "Select iu.ID AS ItemUnit_ID, (Select "
                + MelroliaStockMovements.OnHandExpr(string.Empty, "im2")
                + " From im_storemovements im2 Where im2.ItemUnit_ID = iu.ID And im2.Store_Id = @BuyingStoreId) AS Qty From im_itemcard_ItemUnits iu Where iu.ID IN ("
                + string.Join(",", inParams) + ");",
                parameters.ToArray(), quantities);

            var quantityMap = new Dictionary<int, decimal>();
            foreach (DataRow r in quantities.Rows)
            {
                quantityMap[Convert.ToInt32(r["ItemUnit_ID"])] = Convert.ToDecimal(r["Qty"]);
            }

            foreach (DataRow row in dt.Rows)
            {
                int unitId = GetInt(row, "ItemUnit_ID");
                decimal quantity;
                // Rows whose unit is not in the result get 0.
                row["رصيد_المخزن"] = quantityMap.TryGetValue(unitId, out quantity) ? quantity : 0m;
            }
        }

        /// <summary>
        /// Returns an empty string when the store does not exist or its name is NULL.
        /// </summary>
        private static string GetStoreNameById(DatabaseAccess clsDb, int storeId)
        {
            object storeNameObj = clsDb.ExecuteScalar(
                "Select s.Store_Name From im_store s Where s.Store_ID = @Id",
                new[] { new MySqlParameter("@Id", storeId) });
            return storeNameObj != null && storeNameObj != DBNull.Value
                ? Convert.ToString(storeNameObj)
                : string.Empty;
        }

        /// <summary>
        /// Returns true without touching the database, so the alternate-barcode EXISTS clause and
        /// the alternate lookup are always used.
        /// </summary>
        private static bool HasAlternateBarcodeColumn(DatabaseAccess clsDb)
        {
            return true;
        }

        /// <summary>
        /// Backslash is escaped first so the backslashes added for % and _ are not doubled again.
        /// Example: 50%_a\b becomes 50\%\_a\\b, which LIKE, with backslash as MySQL's default
        /// escape character, reads as the literal text. Null input becomes an empty string.
        /// </summary>
        private static string EscapeLike(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
        }

        /// <summary>
        /// Copies only name and value, so the type comes from what MySqlParameter infers from the
        /// value. Each query gets its own parameter objects instead of sharing instances between
        /// commands.
        /// </summary>
        private static MySqlParameter CloneParameter(MySqlParameter p)
        {
            return new MySqlParameter(p.ParameterName, p.Value);
        }

        /// <summary>
        /// A missing column or a NULL reads as 0, which lets the same mapping code run on tables of
        /// either query shape.
        /// </summary>
        private static int GetInt(DataRow row, string columnName)
        {
            if (row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value)
                return Convert.ToInt32(row[columnName]);
            return 0;
        }

        /// <summary>
        /// A missing column or a NULL reads as 0m.
        /// </summary>
        private static decimal GetDecimal(DataRow row, string columnName)
        {
            if (row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value)
                return Convert.ToDecimal(row[columnName]);
            return 0m;
        }

        /// <summary>
        /// A missing column or a NULL reads as an empty string, so no DTO string field is null.
        /// </summary>
        private static string GetString(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? Convert.ToString(row[columnName]) ?? string.Empty
                : string.Empty;
        }

        // ============================
        // GetInspectorCore
        // ============================

        private static ItemInspectorDto GetInspectorCore(int itemId, int itemUnitId, int storeId, ItemCatalogFieldAccess access, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var itemRepo = new Item();
            // GetItemInspectorData returns a DataSet whose tables are looked up by name below. Any
            // table may be missing, and a missing table leaves its list empty.
            System.Data.DataSet dsInspector = itemRepo.GetItemInspectorData(itemId, itemUnitId, storeId);
            cancellationToken.ThrowIfCancellationRequested();

            // The lists are created up front so a not-found result still carries empty
            // collections. The casts further down rely on these being List instances.
            var dto = new ItemInspectorDto
            {
                Units = new System.Collections.Generic.List<InspectorUnitDto>(),
                Barcodes = new System.Collections.Generic.List<InspectorBarcodeDto>(),
                StoreBalances = new System.Collections.Generic.List<InspectorStoreBalanceDto>(),
                ParentCompositions = new System.Collections.Generic.List<InspectorCompositionDto>(),
                ComponentUsages = new System.Collections.Generic.List<InspectorComponentUsageDto>()
            };

            System.Data.DataTable dtDetail = dsInspector.Tables["Detail"];
            // No detail row means nothing was found: the DTO comes back with Found unset and every
            // list empty.
            if (dtDetail == null || dtDetail.Rows.Count == 0) return dto;

            System.Data.DataRow row = dtDetail.Rows[0];
            dto.Found = true;
            dto.ItemName = GetString(row, "Item_Name");
            dto.ItemNameLatin = GetString(row, "Item_Name_Latin");
            dto.ItemCode = GetString(row, "Item_Code");
            dto.UnitName = GetString(row, "Unit_Name");
            dto.UnitFactor = GetDecimal(row, "UnitFactor");
            dto.Barcode = GetString(row, "Barcode");
            dto.CategoryName = GetString(row, "Group_Name");
            dto.ItemTypeName = ItemTypePolicy.GetDisplayName(GetInt(row, "ItemType"));
            dto.IsActive = GetInt(row, "Item_Is_Active") != 0;
            dto.IsDefaultUnit = GetInt(row, "Is_Default") != 0;
            dto.TrackExpiry = GetInt(row, "Track_Expiry") != 0;
            dto.RequireBatchNo = GetInt(row, "RequireBatchNo") != 0;
            dto.DefaultShelfLifeDays = GetInt(row, "Default_ShelfLife_Days");
            dto.SalePrice1 = GetDecimal(row, "Sale_Price_1");
            dto.SalePrice2 = GetDecimal(row, "Sale_Price_2");
            dto.SalePrice3 = GetDecimal(row, "Sale_Price_3");
            dto.SalePrice4 = GetDecimal(row, "Sale_Price_4");
            dto.CostFieldsIncluded = access.CanViewCost;

            // For a recipe with a unit id, the costing engine's display cost for that unit and
            // store (0 when no store is given) replaces the stored purchase price, but only when
            // it is above zero. Any exception keeps the stored price. Without cost rights,
            // PurchasePrice is forced to 0, and CostFieldsIncluded tells the caller the field was
            // withheld.
            if (access.CanViewCost)
            {
                decimal purchasePrice = GetDecimal(row, "PurchasePrice");
                if (GetInt(row, "ItemType") == ItemTypePolicy.Recipe && itemUnitId > 0)
                {
                    try
                    {
                        decimal compCost;
                        var costKey = new System.ValueTuple<int, int>(itemUnitId, storeId > 0 ? storeId : 0);
                        if (Models.ItemCostingEngine.GetDisplayCostsBatch(
                                new[] { costKey }).TryGetValue(costKey, out compCost) && compCost > 0m)
                            purchasePrice = compCost;
                    }
                    catch { /* تكلفة المركّب للعرض فقط */ }
                }
                dto.PurchasePrice = purchasePrice;
            }
            else
            {
                dto.PurchasePrice = 0m;
            }

            // directExpense is read even without account rights because BuildOperationalRole needs
            // it; only its exposure as UseDirectExpenseOnPurchase is gated.
            bool directExpense = GetInt(row, "UseDirectExpenseOnPurchase") != 0;
            bool hasComponents = GetInt(row, "CompositionItemCount") > 0;
            dto.OperationalRole = ItemInspectorPresentationService.BuildOperationalRole(GetInt(row, "ItemType"), directExpense, hasComponents);
            dto.CompositionRelation = ItemInspectorPresentationService.BuildCompositionRelation(GetInt(row, "CompositionIsPrimary"), GetInt(row, "ComponentUsageCount"));

            // The account names, cost center and settings are copied only with
            // CanViewOperationalAccounts. AccountFieldsIncluded lets the caller tell withheld
            // fields apart from empty ones.
            dto.AccountFieldsIncluded = access.CanViewOperationalAccounts;
            if (access.CanViewOperationalAccounts)
            {
                dto.RevenueAccountName = GetString(row, "RevenueAccountName");
                dto.ExpenseAccountName = GetString(row, "ExpenseAccountName");
                dto.CostCenterName = GetString(row, "CostCenterName");
                dto.AccountSettingsActive = GetInt(row, "AccountSettingsActive") != 0;
                dto.UseDirectExpenseOnPurchase = directExpense;
                dto.AccountSettingsNotes = GetString(row, "AccountSettingsNotes");
            }

            // Scale and label fields are copied for every caller, regardless of access flags.
            dto.ScalePlu = GetString(row, "ScalePlu");
            dto.ScaleProfileName = GetString(row, "ProfileName");
            dto.LabelPrintName = GetString(row, "PrintName");
            dto.AcceptScaleLabel = GetInt(row, "AcceptScaleLabel") != 0;

            var units = (System.Collections.Generic.List<InspectorUnitDto>)dto.Units;
            System.Data.DataTable dtUnits = dsInspector.Tables["Unit"];
            if (dtUnits != null)
            {
                foreach (System.Data.DataRow unitRow in dtUnits.Rows)
                {
                    units.Add(new InspectorUnitDto
                    {
                        UnitName = GetString(unitRow, "Unit_Name"),
                        UnitFactor = GetDecimal(unitRow, "UnitFactor"),
                        Barcode = GetString(unitRow, "Barcode"),
                        IsDefault = GetInt(unitRow, "Is_Default") != 0,
                        TrackExpiry = GetInt(unitRow, "Track_Expiry") != 0,
                        RequireBatchNo = GetInt(unitRow, "RequireBatchNo") != 0,
                        SalePrice1 = GetDecimal(unitRow, "Sale_Price_1")
                    });
                }
            }

            var barcodes = (System.Collections.Generic.List<InspectorBarcodeDto>)dto.Barcodes;
            // Barcode rows are read from the table named Parent.
            System.Data.DataTable dtBarcodes = dsInspector.Tables["Parent"];
            if (dtBarcodes != null)
            {
                foreach (System.Data.DataRow barcodeRow in dtBarcodes.Rows)
                {
                    barcodes.Add(new InspectorBarcodeDto
                    {
                        UnitName = GetString(barcodeRow, "Unit_Name"),
                        Barcode = GetString(barcodeRow, "Barcode"),
                        IsPrimary = GetInt(barcodeRow, "Is_Primary_Barcode") != 0
                    });
                }
            }

            var balances = (System.Collections.Generic.List<InspectorStoreBalanceDto>)dto.StoreBalances;
            System.Data.DataTable dtBalances = dsInspector.Tables["Store"];
            if (dtBalances != null)
            {
                foreach (System.Data.DataRow balanceRow in dtBalances.Rows)
                {
                    // IsPreferred marks the balance row for the store passed in; with a storeId of
                    // 0, a row is marked only if its Store_ID reads as 0.
                    balances.Add(new InspectorStoreBalanceDto
                    {
                        StoreName = GetString(balanceRow, "Store_Name"),
                        Quantity = GetDecimal(balanceRow, "Qty"),
                        IsPreferred = GetInt(balanceRow, "Store_ID") == storeId
                    });
                }
            }

            var compositions = (System.Collections.Generic.List<InspectorCompositionDto>)dto.ParentCompositions;
            // Compositions this item belongs to come from ParentComp, and the component usages
            // below come from Component; each list is filled in table row order.
            System.Data.DataTable dtCompositions = dsInspector.Tables["ParentComp"];
            if (dtCompositions != null)
            {
                foreach (System.Data.DataRow comp in dtCompositions.Rows)
                {
                    compositions.Add(new InspectorCompositionDto
                    {
                        TypeName = GetString(comp, "CompositionTypeName"),
                        Name = GetString(comp, "Composition_Name"),
                        OutputQty = GetDecimal(comp, "OutputQty"),
                        IsActive = GetInt(comp, "Is_Active") != 0
                    });
                }
            }

            var usages = (System.Collections.Generic.List<InspectorComponentUsageDto>)dto.ComponentUsages;
            System.Data.DataTable dtUsages = dsInspector.Tables["Component"];
            if (dtUsages != null)
            {
                foreach (System.Data.DataRow usage in dtUsages.Rows)
                {
                    usages.Add(new InspectorComponentUsageDto
                    {
                        TypeName = GetString(usage, "CompositionTypeName"),
                        ParentItemName = GetString(usage, "ParentItemName"),
                        ParentUnitName = GetString(usage, "ParentUnitName"),
                        IsActive = GetInt(usage, "Is_Active") != 0
                    });
                }
            }

            return dto;
        }
    }
}
