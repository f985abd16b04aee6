/*
 * Builds sales analytics figures from MySQL invoice tables. Load checks the filter and runs five
 * aggregate queries on one connection: items, users, payment types, daily trend and totals. All
 * five share one WHERE clause and one parameter set. It then fills each item's share of total net
 * sales. LoadLookups separately fetches store, category and user lists, each headed by an (All)
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using App;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Operations
{
    /// <summary>
    /// Dates are compared by day only. A null StoreId, CategoryId or UserId becomes DBNull in
    /// Params, which switches that condition off in FilterSql.
    /// </summary>
    public sealed class SalesAnalyticsFilter
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int FiscalYearId { get; set; }
        public int? StoreId { get; set; }
        public int? CategoryId { get; set; }
        public int? UserId { get; set; }
    }

    public sealed class SalesLookupItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Lists start empty and only Fill appends to them. Each LoadLookups call uses a new instance,
    /// so the (All) row is not repeated.
    /// </summary>
    public sealed class SalesAnalyticsLookups
    {
        public List<SalesLookupItem> Stores { get; private set; } = new List<SalesLookupItem>();
        public List<SalesLookupItem> Categories { get; private set; } = new List<SalesLookupItem>();
        public List<SalesLookupItem> Users { get; private set; } = new List<SalesLookupItem>();
    }

    public sealed class SalesAnalyticsSummary
    {
        public int InvoiceCount { get; set; }
        public decimal NetQuantity { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Returns { get; set; }
        public decimal NetSales { get; set; }
        public decimal HistoricalCost { get; set; }
        public decimal GrossProfit { get; set; }
        /// <summary>
        /// Gross profit as a percentage of net sales, or 0 when net sales is 0; 500 profit on 2000
        /// net sales gives 25.
        /// </summary>
        public decimal MarginPercent { get; set; }
    }

    public sealed class SalesAnalyticsSnapshot
    {
        /// <summary>
        /// Starts as an empty summary so it is never null; the four tables stay null until Load
        /// assigns them.
        /// </summary>
        public SalesAnalyticsSummary Summary { get; set; } = new SalesAnalyticsSummary();
        public DataTable Items { get; set; }
        public DataTable Users { get; set; }
        public DataTable Payments { get; set; }
        public DataTable DailyTrend { get; set; }
    }

    public sealed class SalesAnalyticsService
    {
        /// <summary>
        /// Each fragment is built once from the header kind column and a line column. Every query
        /// that splices them in must alias the invoice header as H and the lines as LC.
        /// </summary>
        private static readonly string NetSaleMoney = MelroliaInvoiceKinds.
            SignedSaleMoney("H.Kind", "LC.NetAmount");
        private static readonly string NetSaleCost = MelroliaInvoiceKinds.
            SignedSaleMoney("H.Kind", "LC.CostUinv");
        private static readonly string NetSaleQty = MelroliaInvoiceKinds.
            SignedSaleQuantity("H.Kind", "LC.Qty");
        private static readonly string SaleKindsIn = MelroliaInvoiceKinds.
            In("H.Kind", MelroliaInvoiceKinds.SaleKinds);
        private static readonly string ReturnKindsIn = MelroliaInvoiceKinds.
            In("H.Kind", MelroliaInvoiceKinds.SaleReturnKinds);
        private static readonly string FilterSql =
            " WHERE H.Dateinv >= @From AND H.Dateinv < @ToExclusive" +
            " AND H.Fiscalyear = @FiscalYearId" +
            " AND (@StoreId IS NULL OR H.store = @StoreId)" +
            " AND (@CategoryId IS NULL OR I.GroupId = @CategoryId)" +
            " AND (@UserId IS NULL OR H.UID = @UserId) AND " +
            MelroliaInvoiceKinds.In("H.Kind", MelroliaInvoiceKinds.SaleScopeKinds) +
            " AND LC.Itemid > 0 " + MelroliaInvoiceKinds.NonGiftLine("H.Kind") +
            " AND LC.Itemid > 0 " + OpsInventoryReports.BuildCostCenterScope("H.Kind") +
            " AND LC.Qty > 0 AND LC.NetAmount >= 0";

        /// <summary>
        /// Runs the three lookups on one connection; stores and categories skip Status D or N.
        /// Categories are qu_iitems rows with Itemkind 0 and Kind 4, the same table LoadItems joins
        /// as C.
        /// </summary>
        public SalesAnalyticsLookups LoadLookups()
        {
            var result = new SalesAnalyticsLookups();
            using (var db = new DatabaseAccess())
                db.InConnection(() =>
                {
                    Fill(db, result.Stores, @"SELECT ID, Name FROM qu_stri WHERE Status <> 'D' AND Status <> 'N' ORDER BY Name");
                    Fill(db, result.Categories, @"SELECT ID, Name FROM qu_iitems WHERE Itemkind = 0 AND Kind = 4 AND Status <> 'D' AND Status <> 'N' ORDER BY Name");
                    Fill(db, result.Users, @"SELECT ID, Name FROM qu_users ORDER BY Name");
                });
            return result;
        }

        public SalesAnalyticsSnapshot Load(SalesAnalyticsFilter filter)
        {
            if (filter == null) throw new ArgumentNullException("filter");
            // Only date parts are compared, so a To earlier in the day than From on the same day
            // passes.
            if (filter.To.Date < filter.From.Date) throw new ArgumentException("Invalid date range.");
            var result = new SalesAnalyticsSnapshot();
            using (var db = new DatabaseAccess())
                db.InConnection(() =>
                {
                    result.Items = LoadItems(db, filter);
                    result.Users = LoadUsers(db, filter);
                    result.Payments = LoadPayments(db, filter);
                    result.DailyTrend = LoadDailyTrend(db, filter);
                    result.Summary = LoadSummary(db, filter);
                });
            // Runs after the connection block because it needs the summary's NetSales as the
            // denominator for every item row.
            AddMix(result.Items, result.Summary.NetSales);
            return result;
        }

        /// <summary>
        /// Builds a new array for each query. Dates are cut to midnight and To moves one day on. A
        /// To of the 10th at 18:00 becomes midnight starting the 11th, so the whole 10th is
        /// included.
        /// </summary>
        private static MySqlParameter[] Params(SalesAnalyticsFilter f)
        {
            return new[]
            {
                new MySqlParameter("@From", f.From.Date),
                new MySqlParameter("@ToExclusive", f.To.Date.AddDays(1)),
                new MySqlParameter("@FiscalYearId", f.FiscalYearId),
                new MySqlParameter("@StoreId", f.StoreId.HasValue ? (object)f.StoreId.Value : DBNull.Value),
                new MySqlParameter("@CategoryId", f.CategoryId.HasValue ? (object)f.CategoryId.Value : DBNull.Value),
                new MySqlParameter("@UserId", f.UserId.HasValue ? (object)f.UserId.Value : DBNull.Value)
            };
        }

        /// <summary>
        /// One row per item with gross, returned and net quantity and money, cost, profit and
        /// margin. Names fall back from an empty Descr to Name, and to Unclassified when no
        /// category matches. MixPercent is a 0.0 placeholder that AddMix overwrites.
        /// </summary>
        private static DataTable LoadItems(DatabaseAccess db, SalesAnalyticsFilter f)
        {
            var dt = new DataTable("ItemMix");
            var sql =
                "SELECT LC.Itemid, COALESCE(NULLIF(I.Descr, ''), I.Name) AS ItemName, " +
                "I.GroupId AS CategoryId, COALESCE(NULLIF(C.Descr, ''), C.Name, 'Unclassified') AS CategoryName, " +
                "SUM(CASE WHEN " + SaleKindsIn + " THEN LC.Qty ELSE 0 END) AS GrossQty, " +
                "SUM(CASE WHEN " + ReturnKindsIn + " THEN LC.Qty ELSE 0 END) AS ReturnedQty, " +
                "SUM(" + NetSaleQty + ") AS NetQty, " +
                "SUM(CASE WHEN " + SaleKindsIn + " THEN LC.NetAmount ELSE 0 END) AS GrossSales, " +
                "SUM(CASE WHEN " + ReturnKindsIn + " THEN LC.NetAmount ELSE 0 END) AS Returns, " +
                "SUM(" + NetSaleMoney + ") AS NetSales, " +
                "SUM(" + NetSaleCost + ") AS HistoricalCost, " +
                "SUM(" + NetSaleMoney + " - (" + NetSaleCost + ")) AS GrossProfit, " +
                "CASE WHEN SUM(" + NetSaleMoney + ") = 0 THEN 0 ELSE SUM(" + NetSaleMoney + " - (" + NetSaleCost + ")) * 100 / SUM(" + NetSaleMoney + ") END AS MarginPercent, 0.0 AS MixPercent " +
                "FROM qu_l_inv LC INNER JOIN qu_h_inv H ON H.Invid = LC.Invid " +
                "INNER JOIN qu_iitems I ON I.ID = LC.Itemid LEFT JOIN qu_iitems C ON C.ID = I.GroupId" +
                FilterSql + " GROUP BY LC.Itemid, I.Descr, I.Name, I.GroupId, C.Descr, C.Name " +
                "ORDER BY NetSales DESC, ItemName";
            db.GetData(sql, Params(f), dt);
            return dt;
        }

        /// <summary>
        /// Groups by display name, not user id. Invoices with UID null or 0 use the header's stored
        /// name; others use the user name, or (Unknown) when it is empty or missing. AverageInvoice
        /// divides sale-kind amounts by distinct sale invoices, so 900 over 3 gives 300, and it
        /// gives 0 when there are none.
        /// </summary>
        private static DataTable LoadUsers(DatabaseAccess db, SalesAnalyticsFilter f)
        {
            var dt = new DataTable("UserPerformance");
            var sql =
                "SELECT IF(COALESCE(NULLIF(H.UID, 0), 0) = 0, H.uname, COALESCE(NULLIF(U.Name, ''), '(Unknown)')) AS UserName, " +
                "COUNT(DISTINCT IF(" + SaleKindsIn + ", H.Invid, NULL)) AS InvoiceCount, " +
                "SUM(" + NetSaleQty + ") AS NetQty, " +
                "SUM(" + NetSaleMoney + ") AS NetSales, " +
                "SUM(CASE WHEN " + ReturnKindsIn + " THEN LC.NetAmount ELSE 0 END) AS Returns, " +
                "SUM(" + NetSaleMoney + " - (" + NetSaleCost + ")) AS GrossProfit, " +
                "CASE WHEN COUNT(DISTINCT IF(" + SaleKindsIn + ", H.Invid, NULL)) = 0 THEN 0 ELSE SUM(CASE WHEN " + SaleKindsIn + " THEN LC.NetAmount ELSE 0 END) / COUNT(DISTINCT IF(" + SaleKindsIn + ", H.Invid, NULL)) END AS AverageInvoice " +
                "FROM qu_l_inv LC INNER JOIN qu_h_inv H ON H.Invid = LC.Invid INNER JOIN qu_iitems I ON I.ID = LC.Itemid LEFT JOIN qu_users U ON U.Id = H.UID" +
                FilterSql + " GROUP BY IF(COALESCE(NULLIF(H.UID, 0), 0) = 0, H.uname, COALESCE(NULLIF(U.Name, ''), '(Unknown)')) ORDER BY NetSales DESC"
;
            db.GetData(sql, Params(f), dt);
            return dt;
        }

        /// <summary>
        /// Reads distinct RefId and Pay pairs from qu_pay with RefType 1 and Kind 3 to 7. DISTINCT
        /// keeps repeated payments of one type from repeating an invoice's lines. An invoice with
        /// two pay types still adds its lines to both groups.
        /// </summary>
        private static DataTable LoadPayments(DatabaseAccess db, SalesAnalyticsFilter f)
        {
            var dt = new DataTable("PaymentMix");
            var sql = "SELECT P.Pay AS PayType, COUNT(DISTINCT IF(" + SaleKindsIn + ", H.Invid, NULL)) AS InvoiceCount, SUM(" + NetSaleMoney + ") AS NetSales, SUM(CASE WHEN " + ReturnKindsIn + " THEN LC.NetAmount ELSE 0 END) AS Returns FROM (SELECT DISTINCT RefId, Pay FROM qu_pay WHERE RefType = 1 AND Kind IN (3,4,5,6,7)) P INNER JOIN qu_h_inv H ON H.Invid = P.RefId LEFT JOIN qu_l_inv LC ON LC.Invid = H.Invid LEFT JOIN qu_iitems I ON I.ID = LC.Itemid" + FilterSql + " GROUP BY P.Pay ORDER BY NetSales DESC";
            db.GetData(sql, Params(f), dt);
            ReportFormatHelper.FillInvoicePayTypeNames(dt, "PayType", "PayName");
            return dt;
        }

        /// <summary>
        /// One row per calendar day that has matching lines, in date order; days without sales are
        /// absent rather than zero.
        /// </summary>
        private static DataTable LoadDailyTrend(DatabaseAccess db, SalesAnalyticsFilter f)
        {
            var dt = new DataTable("DailyTrend");
            var sql =
                "SELECT DATE(H.Dateinv) AS SalesDate, COUNT(DISTINCT IF(" + SaleKindsIn + ", H.Invid, NULL)) AS InvoiceCount, " +
                "SUM(" + NetSaleQty + ") AS NetQty, SUM(" + NetSaleMoney + ") AS NetSales, " +
                "SUM(CASE WHEN " + ReturnKindsIn + " THEN LC.NetAmount ELSE 0 END) AS Returns, " +
                "SUM(" + NetSaleMoney + " - (" + NetSaleCost + ")) AS GrossProfit " +
                "FROM qu_l_inv LC INNER JOIN qu_h_inv H ON H.Invid = LC.Invid INNER JOIN qu_iitems I ON I.ID = LC.Itemid " + FilterSql +
                " GROUP BY DATE(H.Dateinv) ORDER BY SalesDate";
            db.GetData(sql, Params(f), dt);
            return dt;
        }

        /// <summary>
        /// Has no GROUP BY, so one row returns even when nothing matches; its NULL SUMs read as 0.
        /// Margin is computed in C# from the read values.
        /// </summary>
        private static SalesAnalyticsSummary LoadSummary(DatabaseAccess db, SalesAnalyticsFilter f)
        {
            var dt = new DataTable();
            var sql =
                "SELECT COUNT(DISTINCT IF(" + SaleKindsIn + ", H.Invid, NULL)) AS InvoiceCount, " +
                "SUM(" + NetSaleQty + ") AS NetQuantity, " +
                "SUM(CASE WHEN " + SaleKindsIn + " THEN LC.NetAmount ELSE 0 END) AS GrossSales, " +
                "SUM(CASE WHEN " + ReturnKindsIn + " THEN LC.NetAmount ELSE 0 END) AS Returns, " +
                "SUM(" + NetSaleMoney + ") AS NetSales, SUM(" + NetSaleCost + ") AS HistoricalCost, " +
                "SUM(" + NetSaleMoney + " - (" + NetSaleCost + ")) AS GrossSalesGrossProfit" +
                " FROM qu_l_inv LC INNER JOIN qu_h_inv H ON H.Invid = LC.Invid INNER JOIN qu_iitems I ON I.ID = LC.Itemid" + FilterSql;
            db.GetData(sql, Params(f), dt);
            if (dt.Rows.Count == 0) return new SalesAnalyticsSummary();
            var row = dt.Rows[0];
            var netSales = Read<decimal>(row, "NetSales");
            var grossProfit = Read<decimal>(row, "GrossSalesGrossProfit");
            return new SalesAnalyticsSummary
            {
                InvoiceCount = Read<int>(row, "InvoiceCount"),
                NetQuantity = Read<decimal>(row, "NetQuantity"),
                GrossSales = Read<decimal>(row, "GrossSales"),
                Returns = Read<decimal>(row, "Returns"),
                NetSales = netSales,
                HistoricalCost = Read<decimal>(row, "HistoricalCost"),
                GrossProfit = grossProfit,
                MarginPercent = netSales == 0 ? 0 : grossProfit * 100 / netSales
            };
        }

        /// <summary>
        /// Sets MixPercent to each row's net sales as a share of the total, adding the column if it
        /// is missing. For example, 300 of 1200 gives 25. A zero total gives 0 for every row, and a
        /// null table is ignored.
        /// </summary>
        private static void AddMix(DataTable dt, decimal total)
        {
            if (dt == null) return;
            if (!dt.Columns.Contains("MixPercent")) dt.Columns.Add("MixPercent", typeof(decimal));
            foreach (DataRow row in dt.Rows)
            {
                var net = Read<decimal>(row, "NetSales");
                row["MixPercent"] = total == 0 ? 0 : net * 100 / total;
            }
        }

        /// <summary>
        /// Adds (All) with Id 0 before the query rows, so it stays first whatever the ORDER BY.
        /// </summary>
        private static void Fill(DatabaseAccess db, List<SalesLookupItem> target, string sql)
        {
            var dt = db.GetData(sql, null);
            target.Add(new SalesLookupItem { Id = 0, Name = "(All)" });
            foreach (DataRow row in dt.Rows)
                target.Add(new SalesLookupItem { Id = Convert.ToInt32(row["ID"]), Name = Convert.ToString(row["Name"]) });
        }

        /// <summary>
        /// Returns default(T) for null or DBNull, so an empty SUM reads as 0. Otherwise
        /// Convert.ChangeType converts, for example a long COUNT into int, and throws if the value
        /// cannot convert.
        /// </summary>
        private static T Read<T>(DataRow row, string column)
        {
            var value = row[column];
            if (value == null || value == DBNull.Value) return default(T);
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
