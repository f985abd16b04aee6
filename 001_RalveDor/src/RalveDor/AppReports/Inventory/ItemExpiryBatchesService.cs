/*
 * Reads item batches with their expiry dates and on-hand balances from MySQL and turns them into
 * pages, export lists and lookup lists for the expiry report. Every batch query wraps one derived
 * table from GetBalanceExpression, which holds one row per batch with its balance, value, days
 * remaining and a status computed against the filter's alert days; BuildWhere then filters on
 * those computed columns. LoadPage runs a summary query and a paged row query over the same table
 * and conditions, and LoadRowsForExport runs the row query with no paging. Each public load
 * normalizes the filter, opens its own connection, and maps values through converters that turn
 * nulls into zeros, empty strings or null dates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using App;
using Localization2;

namespace RalveDor.AppReports.Inventory
{
    /// <summary>
    /// One entry of a store or category list; ToString returns the name, so controls that display
    /// an object's ToString show the option's name.
    /// </summary>
    public sealed class ItemExpiryLookupOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;

        public override string ToString()
        {
            return Name ?? string.Empty;
        }
    }

    /// <summary>
    /// Filled by LoadLookups; each list starts with an Id 0 entry, which BuildWhere treats as no
    /// store or category filter.
    /// </summary>
    public sealed class ItemExpiryLookups
    {
        public List<ItemExpiryLookupOption> Stores { get; } = new List<ItemExpiryLookupOption>();
        public List<ItemExpiryLookupOption> Categories { get; } = new List<ItemExpiryLookupOption>();
    }

    /// <summary>
    /// Query settings for LoadPage and LoadRowsForExport. Ids of zero or below apply no filter.
    /// NormalizeFilter rewrites this object in place before use: it clamps AlertDays and PageSize
    /// and upper-cases StatusCode.
    /// </summary>
    public sealed class ItemExpiryBatchFilter
    {
        public int StoreId { get; set; }
        public int CategoryId { get; set; }
        public int ItemUnitId { get; set; }
        public string SearchText { get; set; } = string.Empty;
        public string StatusCode { get; set; } = "ALL";
        public int AlertDays { get; set; } = 30;
        public bool OnlyPositiveBalance { get; set; } = true;
        public int PageIndex { get; set; }
        public int PageSize { get; set; } = 200;
    }

    /// <summary>
    /// One page of batch rows plus a summary over every row that matches the filter, not just this
    /// page; TotalRows equals the summary's batch count, so callers can work out the page count
    /// from it.
    /// </summary>
    public sealed class ItemExpiryBatchPage
    {
        public int TotalRows { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public List<ItemExpiryBatchRow> Rows { get; } = new List<ItemExpiryBatchRow>();
        public ItemExpiryBatchSummary Summary { get; set; } = new ItemExpiryBatchSummary();
    }

    /// <summary>
    /// Counts and totals over all batches that match the filter, status condition included; with a
    /// status filter of EXPIRED, for example, the near-expiry and missing counts come out as zero.
    /// </summary>
    public sealed class ItemExpiryBatchSummary
    {
        public int TotalBatches { get; set; }
        public int ExpiredBatches { get; set; }
        public int NearExpiryBatches { get; set; }
        public int MissingExpiryBatches { get; set; }
        public decimal TotalBalance { get; set; }
        public decimal TotalValue { get; set; }
    }

    /// <summary>
    /// One batch as read from the derived batch table, with preformatted text properties for
    /// display and export.
    /// </summary>
    public sealed class ItemExpiryBatchRow
    {
        /// <summary>Names of the row's shown fields, as the batches screen binds and exports them.</summary>
        public const string FieldItemName = "ItemName";
        public const string FieldBarcode = "Barcode";
        public const string FieldCategory = "CategoryName";
        public const string FieldUnit = "UnitName";
        public const string FieldStore = "StoreName";
        public const string FieldBatch = "BatchNo";
        public const string FieldProduction = "ProductionDateText";
        public const string FieldExpiry = "ExpiryDateText";
        public const string FieldAlert = "ExpiryAlertDays";
        public const string FieldRemaining = "DaysRemainingText";
        public const string FieldBalance = "BalanceText";
        public const string FieldUnitCost = "UnitCostText";
        public const string FieldTotalValue = "TotalValueText";
        public const string FieldStatus = "StatusText";
        public const string FieldStatusCode = "StatusCode";
        public const string FieldNotes = "Notes";

        public int ItemID { get; set; }
        public int ItemUnitID { get; set; }
        public int BatchID { get; set; }
        public string ItemCode { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public string StoreName { get; set; } = string.Empty;
        public string BatchNo { get; set; } = string.Empty;
        public DateTime? ProductionDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int ExpiryAlertDays { get; set; }
        public decimal BalanceQty { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TotalValue { get; set; }
        /// <summary>
        /// Null when the batch has no expiry date; otherwise the days from today to the expiry
        /// date, negative once the date has passed.
        /// </summary>
        public int? DaysRemaining { get; set; }
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// Holds EXPIRED, NEAR_EXPIRY, ACTIVE or MISSING as computed by the SQL; StatusText is the
        /// matching display label from the same query.
        /// </summary>
        public string StatusCode { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;

        public string ProductionDateText
        {
            // The invariant yyyy-MM-dd format keeps dates the same under any culture; a null date
            // gives an empty string.
            get { return ProductionDate.HasValue ? ProductionDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty; }
        }

        public string ExpiryDateText
        {
            // A batch with no expiry date shows a fixed label instead of an empty cell.
            get { return ExpiryDate.HasValue ? ExpiryDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "بدون صلاحية"; }
        }

        public string DaysRemainingText
        {
            // N0 uses the current culture's digit grouping with no decimals; a null value shows a
            // dash.
            get { return DaysRemaining.HasValue ? DaysRemaining.Value.ToString("N0") : "-"; }
        }

        public string BalanceText
        {
            // Three decimals in the current culture; for example, 1234.5 shows as 1,234.500 under
            // en-US.
            get { return BalanceQty.ToString("N3"); }
        }

        public string UnitCostText
        {
            get { return UnitCost.ToString("N3"); }
        }

        public string TotalValueText
        {
            get { return TotalValue.ToString("N3"); }
        }
    }

    public sealed class ItemExpiryBatchesService
    {
        /// <summary>Status codes of the batch query; "ALL" filters nothing.</summary>
        public const string StatusAll = "ALL";
        public const string StatusExpired = "EXPIRED";
        public const string StatusNearExpiry = "NEAR_EXPIRY";
        public const string StatusHealthy = "ACTIVE";
        public const string StatusMissingExpiry = "MISSING";
        public const string StatusNoExpiry = "NO_EXPIRY";
        public const int DefaultAlertDays = 30;
        public const int DefaultPageSize = 200;

        /// <summary>
        /// Read again on each use from the saved database path, passed through the connection
        /// tuner, so each load connects with the settings in force at that moment.
        /// </summary>
        private string ConnectionString
        {
            get { return RalveDor.Classes.MelroliaDbConnectionTuner.Normalize(AppSettingsStore.Default.DbPath ?? string.Empty); }
        }

        public ItemExpiryLookups LoadLookups()
        {
            ItemExpiryLookups result = new ItemExpiryLookups();

            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                result.Stores.Add(new ItemExpiryLookupOption { Id = 0, Name = "كل المخازن" });
                result.Categories.Add(new ItemExpiryLookupOption { Id = 0, Name = "كل التصنيفات" });
                // The placeholders are added before the table rows, so Id 0 is always the first
                // option. Stores must be active and not deleted; a category whose deleted flag is
                // null counts as not deleted.
                result.Stores.AddRange(LoadLookupRows(conn, @"
SELECT StoreID AS OptionID, StoreName AS OptionName
FROM tblStores
WHERE IsDeleted = 0 AND IsActive = 1
ORDER BY StoreName;"));
                result.Categories.AddRange(LoadLookupRows(conn, @"
SELECT CategoryID AS OptionID, CategoryName AS OptionName
FROM tblItemCategories
WHERE IFNULL(IsDeleted,0) = 0
ORDER BY CategoryName;"));
            }

            return result;
        }

        public ItemExpiryBatchPage LoadPage(ItemExpiryBatchFilter filter)
        {
            // The caller's filter object is changed in place here, and a null filter is replaced
            // by a default one.
            filter = NormalizeFilter(filter);
            ItemExpiryBatchPage page = new ItemExpiryBatchPage
            {
                PageIndex = filter.PageIndex,
                PageSize = filter.PageSize
            };

            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // The same WHERE text and parameters feed both queries, so the summary and the
                // page cover exactly the same batches.
                string where = BuildWhere(filter, out List<MySqlParameter> parameters);
                string balanceExpr = GetBalanceExpression();

                // COUNT(*) over the CTE always returns one row. When no batches match, the status
                // SUM columns are NULL and ToInt maps them to 0, while the balance and value
                // totals fall back to 0 through IFNULL.
                using (MySqlCommand summaryCmd = new MySqlCommand(@"
WITH q AS (
" + balanceExpr + where + @"
)
SELECT
    COUNT(*) AS TotalBatches,
    SUM(CASE WHEN StatusCode = 'EXPIRED' THEN 1 ELSE 0 END) AS ExpiredBatches,
    SUM(CASE WHEN StatusCode = 'NEAR_EXPIRY' THEN 1 ELSE 0 END) AS NearExpiryBatches,
    SUM(CASE WHEN StatusCode = 'MISSING' THEN 1 ELSE 0 END) AS MissingExpiryBatches,
    IFNULL(SUM(BalanceQty), 0) AS TotalBalance,
    IFNULL(SUM(TotalValue), 0) AS TotalValue
FROM q;
", conn))
                {
                    // Each command gets fresh parameter objects, so the list from BuildWhere is
                    // never attached to a command itself and can serve both queries.
                    summaryCmd.Parameters.AddRange(CloneParameters(parameters));
                    using (MySqlDataReader reader = summaryCmd.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                    {
                        if (reader.Read())
                        {
                            page.Summary.TotalBatches = ToInt(reader["TotalBatches"]);
                            page.Summary.ExpiredBatches = ToInt(reader["ExpiredBatches"]);
                            page.Summary.NearExpiryBatches = ToInt(reader["NearExpiryBatches"]);
                            page.Summary.MissingExpiryBatches = ToInt(reader["MissingExpiryBatches"]);
                            page.Summary.TotalBalance = ToDecimal(reader["TotalBalance"]);
                            page.Summary.TotalValue = ToDecimal(reader["TotalValue"]);
                            // Paging uses the summary count, so TotalRows stays 0 unless the
                            // summary row is read.
                            page.TotalRows = page.Summary.TotalBatches;
                        }
                    }
                }

                // Runs after the summary reader is disposed, because a MySQL connection allows
                // only one open reader at a time. Rows sort by status rank with expired batches
                // first, then by days remaining in ascending order, so the most overdue batches
                // lead.
                using (MySqlCommand cmd = new MySqlCommand(@"
WITH q AS (
" + balanceExpr + where + @"
)
SELECT
    ItemID, ItemUnitID, BatchID,
    ItemCode, ItemName, CategoryName, Barcode, UnitName, StoreName, BatchNo,
    ProductionDate, ExpiryDate, ExpiryAlertDays,
    BalanceQty, UnitCost, TotalValue, DaysRemaining,
    Notes, StatusCode, StatusText
FROM q
ORDER BY
    CASE
        WHEN StatusCode = 'EXPIRED' THEN 1
        WHEN StatusCode = 'NEAR_EXPIRY' THEN 2
        WHEN StatusCode = 'ACTIVE' THEN 3
        WHEN StatusCode = 'MISSING' THEN 4
        ELSE 5
    END,
    DaysRemaining,
    ExpiryDate,
    ItemName
LIMIT @PageSize OFFSET @Offset;
", conn))
                {
                    cmd.Parameters.AddRange(CloneParameters(parameters));
                    cmd.Parameters.AddWithValue("@PageSize", filter.PageSize);
                    // The offset counts rows, not pages: page index 2 with page size 200 skips 400
                    // rows.
                    cmd.Parameters.AddWithValue("@Offset", filter.PageIndex * filter.PageSize);

                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            page.Rows.Add(MapRow(reader));
                        }
                    }
                }
            }

            return page;
        }

        /// <summary>
        /// Runs the same query and order as LoadPage but without LIMIT, so it returns every
        /// matching row; it computes no summary, and the normalized page fields go unused.
        /// </summary>
        public List<ItemExpiryBatchRow> LoadRowsForExport(ItemExpiryBatchFilter filter)
        {
            filter = NormalizeFilter(filter);
            List<ItemExpiryBatchRow> rows = new List<ItemExpiryBatchRow>();

            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                string where = BuildWhere(filter, out List<MySqlParameter> parameters);
                string balanceExpr = GetBalanceExpression();

                using (MySqlCommand cmd = new MySqlCommand(@"
WITH q AS (
" + balanceExpr + where + @"
)
SELECT
    ItemID, ItemUnitID, BatchID,
    ItemCode, ItemName, CategoryName, Barcode, UnitName, StoreName, BatchNo,
    ProductionDate, ExpiryDate, ExpiryAlertDays,
    BalanceQty, UnitCost, TotalValue, DaysRemaining,
    Notes, StatusCode, StatusText
FROM q
ORDER BY
    CASE
        WHEN StatusCode = 'EXPIRED' THEN 1
        WHEN StatusCode = 'NEAR_EXPIRY' THEN 2
        WHEN StatusCode = 'ACTIVE' THEN 3
        WHEN StatusCode = 'MISSING' THEN 4
        ELSE 5
    END,
    DaysRemaining,
    ExpiryDate,
    ItemName;
", conn))
                {
                    cmd.Parameters.AddRange(CloneParameters(parameters));
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(MapRow(reader));
                        }
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Clamps values into the ranges the queries expect. An AlertDays of 0 or less becomes 30,
        /// and anything above 3650 becomes 3650. A PageSize of 0 or less becomes 200, and the
        /// result is then held within 50 to 1000, so 10 becomes 50 and 2000 becomes 1000. A
        /// negative PageIndex becomes 0.
        /// </summary>
        private static ItemExpiryBatchFilter NormalizeFilter(ItemExpiryBatchFilter filter)
        {
            filter = filter ?? new ItemExpiryBatchFilter();
            filter.SearchText = (filter.SearchText ?? string.Empty).Trim();
            filter.AlertDays = Math.Max(1, Math.Min(3650, filter.AlertDays <= 0 ? 30 : filter.AlertDays));
            filter.PageIndex = Math.Max(0, filter.PageIndex);
            filter.PageSize = Math.Max(50, Math.Min(1000, filter.PageSize <= 0 ? 200 : filter.PageSize));
            // Upper-casing lets "expired" match EXPIRED in BuildWhere; a blank code becomes ALL.
            filter.StatusCode = string.IsNullOrWhiteSpace(filter.StatusCode) ? "ALL" : filter.StatusCode.Trim().ToUpperInvariant();
            // When the missing-date status is chosen, those batches are shown whatever their
            // balance.
            if (filter.StatusCode == "MISSING")
                filter.OnlyPositiveBalance = false;
            return filter;
        }

        private static string GetBalanceExpression()
        {
            // The on-hand SQL is inserted twice, once for the balance and once in the value
            // product, and it is built against the movement alias m used in the join below.
            string onHandExpr = MelroliaStockMovements.BatchOnHandExpr("m", UiStrings.QuantityField());
            return @"
SELECT * FROM (
SELECT
    b.ItemID,
    b.StoreID,
    i.CategoryID,
    b.ItemUnitID,
    b.BatchID,
    i.ItemCode,
    i.ItemName,
    c.CategoryName,
    u.Barcode,
    u.UnitName,
    s.StoreName,
    b.BatchNo,
    b.ProductionDate,
    b.ExpiryDate,
    b.ExpiryAlertDays,
    " + onHandExpr + @" AS BalanceQty,
    b.UnitCost,
    " + onHandExpr + @" * b.UnitCost AS TotalValue,
    CASE
        WHEN b.ExpiryDate IS NULL THEN NULL
        ELSE DATEDIFF(b.ExpiryDate, CURDATE())
    END AS DaysRemaining,
    b.Notes,
    CASE
        WHEN b.ExpiryDate IS NULL THEN 'MISSING'
        WHEN DATEDIFF(b.ExpiryDate, CURDATE()) < 0 THEN 'EXPIRED'
        WHEN DATEDIFF(b.ExpiryDate, CURDATE()) <= @AlertDays THEN 'NEAR_EXPIRY'
        ELSE 'ACTIVE'
    END AS StatusCode,
    CASE
        WHEN b.ExpiryDate IS NULL THEN 'بدون صلاحية'
        WHEN DATEDIFF(b.ExpiryDate, CURDATE()) < 0 THEN 'منتهي'
        WHEN DATEDIFF(b.ExpiryDate, CURDATE()) <= @AlertDays THEN 'قريب الانتهاء'
        ELSE 'صالح'
    END AS StatusText
FROM tblItemBatches b
INNER JOIN tblItems i ON i.ItemID = b.ItemID AND i.IsDeleted = 0
INNER JOIN tblItemUnits u ON u.ItemUnitID = b.ItemUnitID AND u.ItemID = b.ItemID AND IFNULL(u.IsDeleted,0) = 0
LEFT JOIN tblItemCategories c ON c.CategoryID = i.CategoryID
LEFT JOIN tblStores s ON s.StoreID = b.StoreID
LEFT JOIN tblStockMovements m ON m.BatchID = b.BatchID AND m.IsDeleted = 0
WHERE b.IsDeleted = 0
GROUP BY
    b.BatchID, b.ItemID, b.ItemUnitID, i.ItemCode, i.ItemName, c.CategoryName,
    u.Barcode, u.UnitName, s.StoreName, b.BatchNo, b.ProductionDate, b.ExpiryDate,
    b.ExpiryAlertDays, b.UnitCost, b.Notes, b.StoreID, i.CategoryID
) AS batches";
        }

        private static string BuildWhere(ItemExpiryBatchFilter filter, out List<MySqlParameter> parameters)
        {
            parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@AlertDays", filter.AlertDays)
            };

            List<string> conditions = new List<string>();
            if (filter.StoreId > 0)
            {
                conditions.Add("StoreID = @StoreID");
                parameters.Add(new MySqlParameter("@StoreID", filter.StoreId));
            }
            if (filter.CategoryId > 0)
            {
                conditions.Add("CategoryID = @CategoryID");
                parameters.Add(new MySqlParameter("@CategoryID", filter.CategoryId));
            }
            if (filter.ItemUnitId > 0)
            {
                conditions.Add("ItemUnitID = @ItemUnitID");
                parameters.Add(new MySqlParameter("@ItemUnitID", filter.ItemUnitId));
            }
            // The text is wrapped in % signs for a contains match on any of seven columns, and one
            // parameter serves every LIKE clause.
            if (!string.IsNullOrWhiteSpace(filter.SearchText))
            {
                conditions.Add(@"(
    ItemName LIKE @Search OR ItemCode LIKE @Search OR BatchNo LIKE @Search OR Barcode LIKE @Search
    OR StoreName LIKE @Search OR CategoryName LIKE @Search OR Notes LIKE @Search)");
                parameters.Add(new MySqlParameter("@Search", "%" + filter.SearchText + "%"));
            }
            if (filter.OnlyPositiveBalance)
            {
                conditions.Add("BalanceQty > 0");
            }
            // Only the four computed codes add a condition; ALL or any other code leaves status
            // unfiltered.
            if (filter.StatusCode == "EXPIRED" || filter.StatusCode == "NEAR_EXPIRY" || filter.StatusCode == "ACTIVE" || filter.StatusCode == "MISSING")
            {
                conditions.Add("StatusCode = @StatusCode");
                parameters.Add(new MySqlParameter("@StatusCode", filter.StatusCode));
            }

            // Returns an empty string when nothing filters, so the derived table is read
            // unfiltered.
            return conditions.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", conditions);
        }

        private static MySqlParameter[] CloneParameters(IEnumerable<MySqlParameter> source)
        {
            return source.Select(item => new MySqlParameter(item.ParameterName, item.Value)).ToArray();
        }

        /// <summary>
        /// Maps one result row by column name. Text columns from the left joins, such as store or
        /// category name, become empty strings when null. DaysRemaining stays null for DBNull, so
        /// batches without an expiry date are not shown as 0 days.
        /// </summary>
        private static ItemExpiryBatchRow MapRow(System.Data.IDataRecord reader)
        {
            return new ItemExpiryBatchRow
            {
                ItemID = ToInt(reader["ItemID"]),
                ItemUnitID = ToInt(reader["ItemUnitID"]),
                BatchID = ToInt(reader["BatchID"]),
                ItemCode = ToString(reader["ItemCode"]),
                ItemName = ToString(reader["ItemName"]),
                CategoryName = ToString(reader["CategoryName"]),
                Barcode = ToString(reader["Barcode"]),
                UnitName = ToString(reader["UnitName"]),
                StoreName = ToString(reader["StoreName"]),
                BatchNo = ToString(reader["BatchNo"]),
                ProductionDate = ToDate(reader["ProductionDate"]),
                ExpiryDate = ToDate(reader["ExpiryDate"]),
                ExpiryAlertDays = ToInt(reader["ExpiryAlertDays"]),
                BalanceQty = ToDecimal(reader["BalanceQty"]),
                UnitCost = ToDecimal(reader["UnitCost"]),
                TotalValue = ToDecimal(reader["TotalValue"]),
                DaysRemaining = reader["DaysRemaining"] == DBNull.Value ? (int?)null : ToInt(reader["DaysRemaining"]),
                Notes = ToString(reader["Notes"]),
                StatusCode = ToString(reader["StatusCode"]),
                StatusText = ToString(reader["StatusText"])
            };
        }

        /// <summary>
        /// Expects the query to alias its columns as OptionID and OptionName, and runs on the
        /// caller's already open connection.
        /// </summary>
        private static List<ItemExpiryLookupOption> LoadLookupRows(MySqlConnection conn, string sql)
        {
            List<ItemExpiryLookupOption> rows = new List<ItemExpiryLookupOption>();
            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(new ItemExpiryLookupOption
                    {
                        Id = ToInt(reader["OptionID"]),
                        Name = ToString(reader["OptionName"])
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Parses the value's text, so any value whose text is not a whole number, such as a
        /// decimal 12.5, gives 0, which TryParse leaves in place on failure; null and DBNull also
        /// give 0.
        /// </summary>
        private static int ToInt(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            int parsed;
            int.TryParse(Convert.ToString(value), out parsed);
            return parsed;
        }

        /// <summary>
        /// Decimal values are returned as they are. Other values are parsed as invariant text
        /// first, then in the current culture, and give 0 if neither parse succeeds; null and
        /// DBNull give 0 as well.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0m;
            if (value is decimal)
                return (decimal)value;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            decimal invariant;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out invariant))
                return invariant;
            decimal current;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out current))
                return current;
            return 0m;
        }

        /// <summary>
        /// Null and DBNull become empty strings; other values go through Convert.ToString with the
        /// current culture.
        /// </summary>
        private static string ToString(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value) ?? string.Empty;
        }

        /// <summary>
        /// Time parts are dropped, and text that does not parse as a date gives null rather than an
        /// error.
        /// </summary>
        private static DateTime? ToDate(object value)
        {
            if (value == null || value == DBNull.Value)
                return null;
            if (value is DateTime)
                return ((DateTime)value).Date;
            DateTime parsed;
            return DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed.Date : (DateTime?)null;
        }
    }
}
