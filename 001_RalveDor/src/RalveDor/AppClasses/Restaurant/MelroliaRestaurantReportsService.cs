/*
 * Builds the restaurant's sales reports from invoice and order data in MySQL. There are five
 * report shapes: a headline summary, item and recipe totals, and breakdowns by table, by hour and
 * by order channel, plus a per-customer sales list. The item and recipe reports query invoice
 * lines directly. The other reports call LoadCustomerSalesDataset, which reads every invoice in
 * the date range once and turns each into a grain row with a resolved customer identity and signed
 * net amount, then hand that dataset to a pure Build… or Aggregate… method. Every query shares one
 * date-window rule and one cost-center filter rule, so the reports stay consistent with one
 * another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using RalveDor.AppClasses.Invoice;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Restaurant
{
    /// <summary>
    /// Static and stateless. Each public method opens its own DatabaseAccess instance, so calls do
    /// not depend on each other and may run in any order.
    /// </summary>
    public static class MelroliaRestaurantReportsService
    {
        /// <summary>
        /// Derived table that gives each invoice at most one row of order context. The UNION ALL
        /// merges invoices tied directly to an order (SplitIndex 0) with invoices tied to a split
        /// of an order. GROUP BY InvoiceID with MAX keeps the join one-to-one, so invoice amounts
        /// are never repeated. NULLIF(TRIM(x),'') turns blank text into NULL so MAX prefers real
        /// text. Each field is maximised on its own, so if several orders map to one invoice, the
        /// merged row can mix values from different orders.
        /// </summary>
        private const string RoMapSubquery = @"
(SELECT u.InvoiceID,
        MAX(u.OrderID) AS OrderID,
        MAX(u.OrderKind) AS OrderKind,
        MAX(u.OrderCode) AS OrderCode,
        MAX(u.DailyOrderNo) AS DailyOrderNo,
        MAX(u.CustomerAccountID) AS CustomerAccountID,
        MAX(u.PaidByBankAccountID) AS PaidByBankAccountID,
        MAX(u.PaidByAccountID) AS PaidByAccountID,
        MAX(NULLIF(TRIM(u.CustomerName), '')) AS CustomerName,
        MAX(NULLIF(TRIM(u.CustomerPhone), '')) AS CustomerPhone,
        MAX(NULLIF(TRIM(u.DeliveryAddress), '')) AS DeliveryAddress,
        MAX(NULLIF(TRIM(u.TableName), '')) AS TableName,
        MAX(NULLIF(TRIM(u.TableZone), '')) AS TableZone,
        MAX(u.SplitIndex) AS SplitIndex
 FROM (
     SELECT ro.InvoiceID AS InvoiceID,
            ro.OrderID AS OrderID,
            ro.OrderKind AS OrderKind,
            ro.OrderCode AS OrderCode,
            ro.DailyOrderNo AS DailyOrderNo,
            ro.CustomerAccountID AS CustomerAccountID,
            ro.PaidByBankAccountID AS PaidByBankAccountID,
            ro.PaidByAccountID AS PaidByAccountID,
            ro.CustomerName AS CustomerName,
            ro.CustomerPhone AS CustomerPhone,
            ro.DeliveryAddress AS DeliveryAddress,
            t.TableName AS TableName,
            t.Zone AS TableZone,
            0 AS SplitIndex
     FROM restaurant_orders ro
     LEFT JOIN restaurant_table_sessions s ON s.SessionID = ro.SessionID
     LEFT JOIN restaurant_tables t ON t.TableID = s.TableID
     WHERE ro.InvoiceID IS NOT NULL AND ro.InvoiceID > 0
     UNION ALL
     SELECT ros.InvoiceID AS InvoiceID,
            ro.OrderID AS OrderID,
            ro.OrderKind AS OrderKind,
            ro.OrderCode AS OrderCode,
            ro.DailyOrderNo AS DailyOrderNo,
            ro.CustomerAccountID AS CustomerAccountID,
            ro.PaidByBankAccountID AS PaidByBankAccountID,
            ro.PaidByAccountID AS PaidByAccountID,
            ro.CustomerName AS CustomerName,
            ro.CustomerPhone AS CustomerPhone,
            ro.DeliveryAddress AS DeliveryAddress,
            t.TableName AS TableName,
            t.Zone AS TableZone,
            ros.SplitIndex AS SplitIndex
     FROM restaurant_order_splits ros
     JOIN restaurant_orders ro ON ro.OrderID = ros.OrderID
     LEFT JOIN restaurant_table_sessions s ON s.SessionID = ro.SessionID
     LEFT JOIN restaurant_tables t ON t.TableID = s.TableID
     WHERE ros.InvoiceID IS NOT NULL AND ros.InvoiceID > 0
 ) u
 GROUP BY u.InvoiceID)";

        /// <summary>
        /// Opens a WHERE clause limited to posted invoices of the sale-scope kinds. Callers append
        /// further conditions starting with AND.
        /// </summary>
        private static readonly string PostedSalesWherePrefix =
            "WHERE " + MelroliaInvoiceKinds.In("i.InvoiceType", MelroliaInvoiceKinds.SaleScopeKinds) + @" AND i.IsPosted = 1 ";

        /// <summary>
        /// Money expression for a line whose sign depends on invoice type and return type, so
        /// returns reduce totals. The item and recipe reports sum it per group.
        /// </summary>
        private static readonly string SignedLineSalesExpr =
            MelroliaInvoiceKinds.SignedSaleMoney("i.InvoiceType", "i.ReturnType", "it.SalesPrice");

        /// <summary>
        /// Signed quantity counterpart of SignedLineSalesExpr, built from the same invoice-type and
        /// return-type columns.
        /// </summary>
        private static readonly string SignedLineQtyExpr =
            MelroliaInvoiceKinds.SignedSaleQuantity("i.InvoiceType", "i.ReturnType", "it.Quantity");

        /// <summary>
        /// Returns a new data-access object on every call. No connection or state is kept between
        /// report methods.
        /// </summary>
        private static DatabaseAccess Db() => new DatabaseAccess();

        private static MySqlParameter[] DateRangeParameters(DateTime from, DateTime to) =>
            new[]
            {
                new MySqlParameter("@D1", from.Date),
                new MySqlParameter("@D2", to.Date.AddDays(1))
            };

        /// <summary>
        /// Builds an extra AND condition on &lt;alias&gt;.CostCenterID, or an empty string when no
        /// filter applies. A non-empty UI selection takes priority over the locked center. Only
        /// when the UI gives nothing usable does the locked center, if positive, apply. The IDs are
        /// integers formatted with the invariant culture, so they can be placed straight into the
        /// SQL text.
        /// </summary>
        private static string CenterSql(string alias, IReadOnlyList<int> fromUi)
        {
            int locked = MelroliaCostCenterScope.GetLockedCenterId(Localization2.UiStrings.RestaurantReportsScope());
            // Example: a UI list of [3, 0, 3, 7] keeps 3 and 7 and gives " AND i.CostCenterID IN
            // (3,7)". A list of only zeros or negatives leaves an empty string and falls through
            // to the locked-center check.
            if (fromUi != null && fromUi.Count > 0)
            {
                string list = string.Join(",", fromUi
                    .Where(x => x > 0)
                    .Distinct()
                    .Select(x => x.ToString(CultureInfo.InvariantCulture)));
                if (list.Length > 0)
                    return " AND " + alias + ".CostCenterID IN (" + list + ")";
            }
            // The locked center applies only when the caller passes no UI centers, or only invalid
            // ones.
            if (locked > 0)
                return " AND " + alias + ".CostCenterID = " + locked.ToString(CultureInfo.InvariantCulture);
            return string.Empty;
        }

        /// <summary>
        /// Wraps the center condition so it can filter by an invoice-ID column instead of a joined
        /// invoice alias. It returns an empty string when no center applies, which leaves the
        /// caller's query unfiltered.
        /// </summary>
        private static string WithOptionalCenterFilter(string invoiceIdColumn, IReadOnlyList<int> fromUi)
        {
            string add = CenterSql("i", fromUi);
            if (string.IsNullOrEmpty(add))
                return string.Empty;
            // Joins the configured prefix, the given invoice-ID column, the configured join text,
            // the center condition on alias i, and a closing parenthesis. The parenthesis closes
            // the grouping opened by those configured pieces.
            return Localization2.UiStrings.CenterFilterPrefix() + invoiceIdColumn + Localization2.UiStrings.CenterFilterJoin() + add + ")";
        }

        /// <summary>
        /// Counts orders with status value 4 that carry a positive InvoiceID and whose order date
        /// falls in the inclusive date window. The center filter and a configured tail are appended
        /// to the base condition.
        /// </summary>
        public static int CountCancelledOrders(DateTime from, DateTime to, IReadOnlyList<int> centerIds = null)
        {
            string c = WithOptionalCenterFilter(Localization2.UiStrings.CancelledOrderInvoiceColumn(), centerIds);
            // Filters on the order's own date, not the invoice date, so the window can differ from
            // the invoice-based reports for orders invoiced on another day.
            object o = Db().ExecuteScalar(
                @"SELECT COUNT(*) FROM restaurant_orders ro
                  WHERE ro.InvoiceID > 0 AND DATE(ro.OrderDate) >= DATE(@D1) AND DATE(ro.OrderDate) < DATE(@D2) AND ro.Status = 4" + c + Localization2.UiStrings.CancelledOrdersSqlTail(),
                DateRangeParameters(from, to));
            // A null or DBNull scalar gives 0 rather than throwing.
            if (o != null && o != DBNull.Value)
                return Convert.ToInt32(o);
            return 0;
        }

        /// <summary>
        /// Builds a one-row summary from an already loaded dataset, with no database access. Net
        /// sales add every SignedNetSales, including the negative returns. Orders are counted as
        /// distinct OrderDocKey values among non-return invoices only. A null dataset gives zero
        /// orders and zero sales.
        /// </summary>
        public static DataRow BuildSummaryRow(RestaurantCustomerSalesDataset dataset, int cancelledCount)
        {
            var t = new DataTable();
            t.Columns.Add("OrdersCount", typeof(int));
            t.Columns.Add("NetSales", typeof(decimal));
            t.Columns.Add("CancelledCount", typeof(int));
            // Ordinal set, so order keys that differ only in letter case count as separate orders.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            decimal net = 0;
            if (dataset != null)
            {
                foreach (var row in dataset.Invoices)
                {
                    // Example: two sale invoices with the same OrderDocKey worth 30 and 20, plus a
                    // return worth -10, give NetSales 40 and OrdersCount 1.
                    net += row.SignedNetSales;
                    if (!row.IsReturn)
                        seen.Add(row.OrderDocKey);
                }
            }

            var r = t.NewRow();
            r["OrdersCount"] = seen.Count;
            r["NetSales"] = net;
            // Negative input is clamped to zero, so the CancelledCount column is never negative.
            r["CancelledCount"] = Math.Max(0, cancelledCount);
            t.Rows.Add(r);
            // The row is returned still attached to its new DataTable, so callers can read its
            // columns by name.
            return r;
        }

        /// <summary>
        /// Makes two separate database passes, the invoice dataset and the cancelled-order count,
        /// both with the same window and center filter. The result is then combined in memory.
        /// </summary>
        public static DataRow Summary(DateTime from, DateTime to, IReadOnlyList<int> centerIds = null)
        {
            RestaurantCustomerSalesDataset dataset = LoadCustomerSalesDataset(from, to, centerIds);
            int cancelled = CountCancelledOrders(from, to, centerIds);
            return BuildSummaryRow(dataset, cancelled);
        }

        /// <summary>
        /// Totals posted sale lines per item name within the window, leaving out gift lines, with
        /// signed quantity and signed money. Lines with the same name are merged even if they come
        /// from different items. The invoice alias for the center filter comes from configuration.
        /// </summary>
        public static DataTable ByItem(DateTime from, DateTime to, IReadOnlyList<int> centerIds = null)
        {
            string f = CenterSql(Localization2.UiStrings.ItemReportInvoiceAlias(), centerIds);
            var t = new DataTable("Items");
            // Sort text is built from the quantity expression, a configured separator and the
            // money expression. DESC is appended after the money expression only.
            Db().GetData(
                "SELECT it.ItemName AS ItemName, " + SignedLineQtyExpr + " AS Qty, " + SignedLineSalesExpr + @" AS Total
                 FROM inv_invoiceitemstransaction it
                 INNER JOIN inv_invoices i ON i.ID = it.InvoiceID " + PostedSalesWherePrefix + @"
                 AND DATE(i.InvoiceDate) >= DATE(@D1) AND DATE(i.InvoiceDate) < DATE(@D2)
                   AND " + MelroliaInvoiceKinds.NonGiftLine("it.ItemKind") + f + @"
                 GROUP BY it.ItemName ORDER BY " + SignedLineQtyExpr + Localization2.UiStrings.ItemReportOrderSeparator() + SignedLineSalesExpr + @" DESC",
                DateRangeParameters(from, to),
                t);
            return t;
        }

        /// <summary>
        /// Same query as ByItem, but grouped by SourceRecipeID and item name together. Two recipes
        /// that share an item name therefore stay on separate rows, and a null SourceRecipeID forms
        /// its own group.
        /// </summary>
        public static DataTable ByRecipe(DateTime from, DateTime to, IReadOnlyList<int> centerIds = null)
        {
            string f = CenterSql(Localization2.UiStrings.ItemReportInvoiceAlias(), centerIds);
            var t = new DataTable("Recipes");
            // SourceRecipeID is selected without an alias, so the result column keeps the database
            // column name.
            Db().GetData(
                "SELECT it.SourceRecipeID, it.ItemName AS ItemName, " + SignedLineQtyExpr + " AS Qty, " + SignedLineSalesExpr + @" AS Total
                 FROM inv_invoiceitemstransaction it
                 INNER JOIN inv_invoices i ON i.ID = it.InvoiceID " + PostedSalesWherePrefix + @"
                 AND DATE(i.InvoiceDate) >= DATE(@D1) AND DATE(i.InvoiceDate) < DATE(@D2)
                   AND " + MelroliaInvoiceKinds.NonGiftLine("it.ItemKind") + f + @"
                 GROUP BY it.SourceRecipeID, it.ItemName ORDER BY " + SignedLineQtyExpr + Localization2.UiStrings.ItemReportOrderSeparator() + SignedLineSalesExpr + @" DESC",
                DateRangeParameters(from, to),
                t);
            return t;
        }

        /// <summary>
        /// صنّف الفواتير المحمّلة إلى طاولات (حسب الجدول والمنطقة) وجمّع الإيراد وعدد الطلبات لكلٍّ.
        /// </summary>
        public static DataTable BuildByTableFromDataset(RestaurantCustomerSalesDataset dataset)
        {
            // The output schema is built before the empty check, so callers always get the same
            // columns even when there is no data.
            var t = new DataTable("Customers");
            t.Columns.Add("TableName", typeof(string));
            t.Columns.Add("Zone", typeof(string));
            t.Columns.Add("OrdersCount", typeof(int));
            t.Columns.Add("NetSales", typeof(decimal));
            t.Columns.Add("AverageOrderValue", typeof(decimal));
            if (dataset == null || dataset.Invoices.Count == 0)
                return t;

            // Groups are keyed case-insensitively. Labels that differ only in case merge, and the
            // first label seen is the one shown.
            var groups = new Dictionary<string, TableAggregate>(StringComparer.OrdinalIgnoreCase);
            foreach (RestaurantCustomerInvoiceGrain row in dataset.Invoices)
            {
                // Only channel 1 invoices take part in this report. Other channels are skipped
                // before any grouping.
                if (row.Channel != 1)
                    continue;
                string table;
                string zone;
                // A linked restaurant order uses its table name and zone as given, with a dash for
                // a missing zone. A table number with no linked order gets the table prefix if it
                // lacks one, so "5" and an already prefixed "5" merge, and goes to the fixed
                // default zone.
                if (!string.IsNullOrWhiteSpace(row.TableNo))
                {
                    string raw = row.TableNo.Trim();
                    if (row.RestaurantOrderID > 0)
                    {
                        table = raw;
                        zone = string.IsNullOrWhiteSpace(row.TableZone) ? "—" : row.TableZone.Trim();
                    }
                    else
                    {
                        // Example: raw "5" becomes the prefix literal followed by " 5". A raw
                        // value already starting with the prefix is kept unchanged.
                        table = raw.StartsWith("طاولة", StringComparison.Ordinal) ? raw : "طاولة " + raw;
                        zone = "عادي";
                    }
                }
                else
                {
                    // Channel 1 invoices with no table text are gathered under one fixed no-table
                    // label.
                    table = "بدون طاولة (توصيل/سفري)";
                    zone = "عادي";
                }
                // The U+001F unit separator joins table and zone. It cannot appear in normal text,
                // so pairs such as ("A B","C") and ("A","B C") never share a key.
                string combo = table + "\u001F" + zone;
                if (!groups.TryGetValue(combo, out TableAggregate g))
                {
                    g = new TableAggregate { TableLabel = table, ZoneLabel = zone };
                    groups[combo] = g;
                }
                g.Revenue += row.SignedNetSales;
                if (!row.IsReturn)
                    g.SeenOrders.Add(row.OrderDocKey);
            }

            // Groups with no counted order and zero revenue are dropped. A group holding only
            // returns has a count of zero but negative revenue, so it stays. Sorting is by
            // revenue, then by order count, both descending.
            foreach (TableAggregate g in groups.Values
                         .Where(x => x.SeenOrders.Count > 0 || x.Revenue != 0)
                         .OrderByDescending(x => x.Revenue)
                         .ThenByDescending(x => x.SeenOrders.Count))
            {
                int cnt = g.SeenOrders.Count;
                // The average is rounded to 2 places with midpoints away from zero, and is 0 when
                // no order was counted. Example: revenue 100 over 3 orders gives 33.33, and 0.125
                // rounds to 0.13.
                decimal avg = cnt > 0 ? Math.Round(g.Revenue / cnt, 2, MidpointRounding.AwayFromZero) : 0;
                t.Rows.Add(g.TableLabel, g.ZoneLabel, cnt, g.Revenue, avg);
            }
            return t;
        }

        public static DataTable ByTable(DateTime from, DateTime to, IReadOnlyList<int> centerIds = null)
        {
            return BuildByTableFromDataset(LoadCustomerSalesDataset(from, to, centerIds));
        }

        /// <summary>
        /// Buckets the dataset by the hour of InvoiceDate (0–23) with the same revenue and
        /// distinct-order rules as the table report. TableAggregate is reused with its labels left
        /// unset.
        /// </summary>
        public static DataTable BuildPeakHoursFromDataset(RestaurantCustomerSalesDataset dataset)
        {
            var t = new DataTable("PeakHours");
            t.Columns.Add("HourOfDay", typeof(int));
            t.Columns.Add("OrdersCount", typeof(int));
            t.Columns.Add("NetSales", typeof(decimal));
            if (dataset == null || dataset.Invoices.Count == 0)
                return t;

            var buckets = new Dictionary<int, TableAggregate>();
            foreach (RestaurantCustomerInvoiceGrain row in dataset.Invoices)
            {
                // Each bucket has its own order set. Split invoices of one order that fall in
                // different hours are counted once in each of those hours.
                int h = row.InvoiceDate.Hour;
                if (!buckets.TryGetValue(h, out TableAggregate b))
                {
                    b = new TableAggregate();
                    buckets[h] = b;
                }
                b.Revenue += row.SignedNetSales;
                if (!row.IsReturn)
                    b.SeenOrders.Add(row.OrderDocKey);
            }

            // Rows come out in ascending hour order. Hours with no invoices never appear, so the
            // table may have fewer than 24 rows.
            foreach (var kv in buckets.OrderBy(x => x.Key))
            {
                // Skips buckets with no counted orders and zero net revenue, for example a sale
                // fully cancelled out by a return in the same hour that was itself a return-only
                // bucket.
                if (kv.Value.SeenOrders.Count == 0 && kv.Value.Revenue == 0)
                    continue;
                t.Rows.Add(kv.Key, kv.Value.SeenOrders.Count, kv.Value.Revenue);
            }
            return t;
        }

        public static DataTable PeakHours(DateTime from, DateTime to, IReadOnlyList<int> centerIds = null)
        {
            return BuildPeakHoursFromDataset(LoadCustomerSalesDataset(from, to, centerIds));
        }

        /// <summary>
        /// صنّف فواتير المبيعات المحمّلة على "عَلَم قناة الطلب" (1/2/3) وجمّع عدد الطلبات والإيراد لكلّ قناة.
        /// </summary>
        public static DataTable BuildByKindFromDataset(RestaurantCustomerSalesDataset dataset)
        {
            // The schema is created up front so an empty or null dataset still returns the
            // expected columns.
            var t = new DataTable("ByKind");
            t.Columns.Add("OrderKind", typeof(int));
            t.Columns.Add("OrdersCount", typeof(int));
            t.Columns.Add("NetSales", typeof(decimal));
            if (dataset == null || dataset.Invoices.Count == 0)
                return t;

            var byKind = new Dictionary<int, TableAggregate>();
            foreach (RestaurantCustomerInvoiceGrain row in dataset.Invoices)
            {
                // Groups by the channel value worked out in LoadCustomerSalesDataset, which is 1,
                // 2 or 3, and not by the raw order kind.
                int k = row.Channel;
                if (!byKind.TryGetValue(k, out TableAggregate b))
                {
                    b = new TableAggregate();
                    byKind[k] = b;
                }
                b.Revenue += row.SignedNetSales;
                if (!row.IsReturn)
                    b.SeenOrders.Add(row.OrderDocKey);
            }

            // Rows are emitted in ascending channel order. A channel whose rows are only
            // zero-value with no counted order is left out.
            foreach (var kv in byKind.OrderBy(x => x.Key))
            {
                if (kv.Value.SeenOrders.Count == 0 && kv.Value.Revenue == 0)
                    continue;
                t.Rows.Add(kv.Key, kv.Value.SeenOrders.Count, kv.Value.Revenue);
            }
            return t;
        }

        public static DataTable ByKind(DateTime from, DateTime to, IReadOnlyList<int> centerIds = null)
        {
            return BuildByKindFromDataset(LoadCustomerSalesDataset(from, to, centerIds));
        }

        /// <summary>
        /// Treats a name as a placeholder rather than a real customer name. Null, blank or "-"
        /// after whitespace folding counts, as does text starting with "Phone:" or the configured
        /// phone prefix, or an exact match with one of the built-in placeholder literals or the two
        /// configured labels. All comparisons ignore letter case.
        /// </summary>
        public static bool IsGenericCustomerName(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName))
                return true;
            string t = NormalizeWhitespace(rawName);
            if (t.Length == 0 || t == "-")
                return true;
            // Prefix checks catch labels built around a phone number, so a name generated from a
            // phone does not count as a real name.
            if (t.StartsWith("Phone:", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith(Localization2.UiStrings.PhoneCustomerPrefix(), StringComparison.OrdinalIgnoreCase))
                return true;
            // Exact comparisons only: a placeholder word with extra text around it is accepted as
            // a real name.
            return string.Equals(t, "الزبون", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "عميل", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, Localization2.UiStrings.DefaultCustomerName(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "طلب", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "طلب استلام", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "دين قديم", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "متفرقة", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "سفري", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "POS Invoice", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, Localization2.UiStrings.GenericCustomerLabel(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether an account may serve as a customer identity. The ID must be positive,
        /// must not be the resolved posting cash account, and must have a non-placeholder name.
        /// </summary>
        private static bool IdentityAccepted(int accountId, string accountName, int postingAccountId)
        {
            if (accountId <= 0)
                return false;
            // Example: if the posting account is 12 and an invoice's recipient is 12, the
            // recipient is rejected. Otherwise every cash sale would merge into one account-tier
            // customer. A posting ID of 0 disables this check.
            if (postingAccountId > 0 && accountId == postingAccountId)
                return false;
            return !IsGenericCustomerName(accountName);
        }

        /// <summary>
        /// Trims the text and collapses every run of whitespace characters, including tabs and line
        /// breaks, into one space. Null or blank input gives an empty string, so callers can rely
        /// on Length without null checks.
        /// </summary>
        private static string NormalizeWhitespace(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;
            var sb = new StringBuilder(s.Length);
            bool prevSpace = false;
            string t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                // prevSpace makes a run of several whitespace characters give exactly one space.
                // Example: "a \t\n b" becomes "a b".
                if (char.IsWhiteSpace(ch))
                {
                    if (!prevSpace)
                    {
                        sb.Append(' ');
                        prevSpace = true;
                    }
                }
                else
                {
                    sb.Append(ch);
                    prevSpace = false;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Folds a name into a matching key so that spelling variants of the same name group
        /// together. It is used for the "N:" customer key. It folds whitespace, drops Arabic
        /// decoration, unifies several Arabic letter forms and upper-cases everything else with the
        /// invariant culture.
        /// </summary>
        private static string NormalizeAddressGrouping(string s)
        {
            string w = NormalizeWhitespace(s);
            if (w.Length == 0)
                return string.Empty;
            var sb = new StringBuilder(w.Length);
            foreach (char ch in w)
            {
                // U+0640 is the Arabic tatweel, a stretching mark that does not change the word,
                // so it is dropped.
                if (ch == '\u0640')
                    continue;
                // U+064B–U+065F are Arabic combining vowel and other diacritic marks. Removing
                // them lets spellings with and without these marks match.
                if (ch >= '\u064b' && ch <= '\u065f')
                    continue;
                switch (ch)
                {
                    // Alef with madda, hamza above or hamza below all fold to plain alef (U+0627).
                    case '\u0622':
                    case '\u0623':
                    case '\u0625':
                        sb.Append('\u0627');
                        break;
                    // Alef maksura folds to yeh, since the two are often swapped at the end of
                    // words.
                    case '\u0649':
                        sb.Append('\u064a');
                        break;
                    // Teh marbuta folds to heh, which covers the common alternative spelling at
                    // the end of words.
                    case '\u0629':
                        sb.Append('\u0647');
                        break;
                    default:
                        // Non-Arabic letters are upper-cased with the invariant culture, so Latin
                        // names group regardless of case.
                        sb.Append(char.ToUpperInvariant(ch));
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Loads the whole phone directory into a map keyed by normalized phone. The first row for
        /// a phone creates the entry, and later rows with the same phone only fill fields that are
        /// still empty. Linked account names are joined in so a placeholder name can be thrown
        /// away.
        /// </summary>
        private static Dictionary<string, PhoneDirectoryEntry> LoadPhoneDirectoryMap(DatabaseAccess db)
        {
            var map = new Dictionary<string, PhoneDirectoryEntry>(StringComparer.Ordinal);
            try
            {
                var dt = new DataTable();
                db.GetData(
                    @"SELECT d.Phone, d.LinkedAccountID, d.LastAddress, a.AccountName AS DirectoryName
                      FROM melrolia_customer_phone_directory d
                      LEFT JOIN acc_accounts a ON a.AccountID = d.LinkedAccountID",
                    null,
                    dt);
                foreach (DataRow dr in dt.Rows)
                {
                    string rawPhone = dr["Phone"] == DBNull.Value ? string.Empty : Convert.ToString(dr["Phone"]);
                    string displaySource = dr[Localization2.UiStrings.DirectoryDisplayPhoneColumn()] == DBNull.Value
                        ? string.Empty
                        : Convert.ToString(dr[Localization2.UiStrings.DirectoryDisplayPhoneColumn()]);
                    // The raw Phone column is preferred for the key. The configured display column
                    // is used only when Phone is blank.
                    string norm = CustomerPhoneDirectoryService.NormalizePhone(!string.IsNullOrWhiteSpace(rawPhone) ? rawPhone : displaySource);
                    // Normalized numbers shorter than 7 characters are skipped. The same threshold
                    // is used when invoices look up the directory, so short fragments never create
                    // or match entries.
                    if (norm.Length < 7)
                        continue;
                    string dirName = dr["DirectoryName"] == DBNull.Value ? string.Empty : Convert.ToString(dr["DirectoryName"]);
                    string dirNameNorm = NormalizeWhitespace(dirName);
                    // Placeholder account names are blanked so they never become a profile display
                    // name.
                    if (IsGenericCustomerName(dirNameNorm))
                        dirNameNorm = string.Empty;
                    string dirAddrNorm = NormalizeWhitespace(dr["LastAddress"] == DBNull.Value ? string.Empty : Convert.ToString(dr["LastAddress"]));
                    int li = dr["LinkedAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(dr["LinkedAccountID"]);
                    string displayPhone = NormalizeWhitespace(displaySource);
                    // Example: two rows for the same normalized phone, the first with no address
                    // and the second with one, give a single entry holding the first row's name
                    // and the second row's address.
                    if (!map.TryGetValue(norm, out PhoneDirectoryEntry hit))
                    {
                        map[norm] = new PhoneDirectoryEntry
                        {
                            NormalizedPhone = norm,
                            DisplayPhone = displayPhone.Length > 0 ? displayPhone : norm,
                            CustomerName = dirNameNorm,
                            LastAddress = dirAddrNorm,
                            LinkedAccountID = li > 0 ? li : 0
                        };
                    }
                    else
                    {
                        // Fill-only merge: a non-empty value already set is never replaced by a
                        // later row.
                        if (string.IsNullOrEmpty(hit.CustomerName) && dirNameNorm.Length > 0)
                            hit.CustomerName = dirNameNorm;
                        if (string.IsNullOrEmpty(hit.LastAddress) && dirAddrNorm.Length > 0)
                            hit.LastAddress = dirAddrNorm;
                        if (hit.LinkedAccountID <= 0 && li > 0)
                            hit.LinkedAccountID = li;
                    }
                }
            }
            catch (MySqlException)
            {
            }

            // When the query throws a MySqlException, the map is returned as filled so far, which
            // may be empty. The reports then run without directory data instead of failing.
            return map;
        }

        /// <summary>
        /// Main loader for the dataset-based reports. It reads every invoice in the window and
        /// center filter in date-then-ID order, collects account details, resolves each invoice's
        /// customer identity and signed amounts, and merges a profile per customer key. The
        /// date-then-ID order matters: MergeProfile lets later invoices overwrite phone and
        /// address, so the newest invoice wins.
        /// </summary>
        public static RestaurantCustomerSalesDataset LoadCustomerSalesDataset(DateTime from, DateTime to, IReadOnlyList<int> centerIds = null)
        {
            var result = new RestaurantCustomerSalesDataset();
            DatabaseAccess db = Db();
            // Stays 0 when resolving the posting account throws. IdentityAccepted then does no
            // posting-account exclusion.
            int postingAccountId = 0;
            try
            {
                postingAccountId = new RalveDor.AppForms.Settings.PostingAccountSettingsService()
                    .ResolveAccount("CashAccountID", 0, null);
            }
            catch
            {
            }

            // The directory is loaded before the invoice query on the same DatabaseAccess instance
            // and is only read during the loop below.
            Dictionary<string, PhoneDirectoryEntry> directory = LoadPhoneDirectoryMap(db);

            // The center filter uses a configured invoice alias instead of i directly.
            string centerFilter = CenterSql(Localization2.UiStrings.SalesInvoiceAlias(), centerIds);
            var invoices = new DataTable();
            db.GetData(
                @"SELECT i.ID, i.InvoiceNumber, i.InvoiceDate, i.InvoiceType, i.RecipientAccount, i.CostCenterID,
                         i.NetAmount, i.Discount, i.AdditionalCost, i.Tax, i.PayType,
                         i.PaidAmount, i.PaidFromBank, i.PaidFromTreasury, i.CreditAmount, i.ReturnType,
                         ro.OrderCode AS RoOrderCode, ro.DailyOrderNo AS DailyOrderNo, ro.OrderKind AS OrderKind,
                         ro.OrderID AS RoOrderID, ro.SplitIndex AS RoSplitIndex,
                         ro.CustomerName AS RoCustomerName, ro.CustomerPhone AS RoCustomerPhone,
                         ro.DeliveryAddress AS RoDeliveryAddress, ro.TableName AS RoTableName, ro.TableZone AS RoTableZone,
                         ro.CustomerAccountID AS RoCustomerAccountID,
                         ro.PaidByBankAccountID AS RoPaidByBankAccountID, ro.PaidByAccountID AS RoPaidByAccountID,
                         ra.AccountID AS InvRecId, ra.AccountCode AS InvRecCode, ra.AccountName AS InvRecName,
                         ra.Phone AS InvRecPhone, ra.LastAddress AS InvRecAddress,
                         ro_cust.AccountID AS RoCustId, ro_cust.AccountCode AS RoCustCode, ro_cust.AccountName AS RoCustName,
                         ro_cust.Phone AS RoCustPhone, ro_cust.LastAddress AS RoCustAddress,
                         pb.AccountName AS PaidBankName, ipb.PaymentMethod AS PaidBankPaymentMethod,
                         pm.AccountName AS PaidTreasuryName
                  FROM inv_invoices i
                  LEFT JOIN " + RoMapSubquery + @" ro ON ro.InvoiceID = i.ID
                  LEFT JOIN acc_accounts ra ON ra.AccountID = i.RecipientAccount
                  LEFT JOIN acc_accounts ro_cust ON ro_cust.AccountID = ro.CustomerAccountID
                  LEFT JOIN acc_accounts pb ON pb.AccountID = NULLIF(i.PaidFromBank, 0)
                  LEFT JOIN inv_invoicepayments ipb
                    ON ipb.InvoiceID = i.ID AND ipb.AccountID = i.PaidFromBank
                   AND ipb.PaymentMethod <> 0
                  LEFT JOIN acc_accounts pm ON pm.AccountID = NULLIF(i.PaidFromTreasury, 0)
                  WHERE DATE(i.InvoiceDate) >= DATE(@D1) AND DATE(i.InvoiceDate) < DATE(@D2)
                  " + centerFilter + @"
                  ORDER BY i.InvoiceDate, i.ID",
                DateRangeParameters(from, to),
                invoices);

            // With no invoices, an empty dataset with no profiles is returned and the second
            // database round trip is skipped.
            if (invoices.Rows.Count == 0)
                return result;

            // First pass: records recipient and order-customer accounts seen on the invoices,
            // keeping the first record for each ID, so directory-linked accounts can be resolved
            // without a query per invoice.
            var meta = new Dictionary<int, AccountRecord>();
            var missingLinkedAccounts = new HashSet<int>();
            foreach (DataRow dr in invoices.Rows)
            {
                int aid = dr["InvRecId"] == DBNull.Value ? 0 : Convert.ToInt32(dr["InvRecId"]);
                if (aid > 0 && !meta.ContainsKey(aid))
                {
                    meta[aid] = new AccountRecord
                    {
                        AccountID = aid,
                        AccountCode = Convert.ToString(dr["InvRecCode"]) ?? string.Empty,
                        AccountName = Convert.ToString(dr["InvRecName"]) ?? string.Empty,
                        Phone = Convert.ToString(dr["InvRecPhone"]) ?? string.Empty,
                        Address = Convert.ToString(dr["InvRecAddress"]) ?? string.Empty
                    };
                }

                int rca = dr["RoCustId"] == DBNull.Value ? 0 : Convert.ToInt32(dr["RoCustId"]);
                if (rca > 0 && !meta.ContainsKey(rca))
                {
                    meta[rca] = new AccountRecord
                    {
                        AccountID = rca,
                        AccountCode = Convert.ToString(dr["RoCustCode"]) ?? string.Empty,
                        AccountName = Convert.ToString(dr["RoCustName"]) ?? string.Empty,
                        Phone = Convert.ToString(dr["RoCustPhone"]) ?? string.Empty,
                        Address = Convert.ToString(dr["RoCustAddress"]) ?? string.Empty
                    };
                }
            }

            // Only directory-linked accounts not already collected from the invoices are fetched,
            // all in one query with an integer ID list.
            foreach (PhoneDirectoryEntry entry in directory.Values)
            {
                if (entry.LinkedAccountID > 0 && !meta.ContainsKey(entry.LinkedAccountID))
                    missingLinkedAccounts.Add(entry.LinkedAccountID);
            }

            // The fetched rows overwrite by ID, though the earlier check means these IDs were not
            // yet in meta.
            if (missingLinkedAccounts.Count > 0)
            {
                var linked = new DataTable();
                string idList = string.Join(",", missingLinkedAccounts.Select(x => x.ToString(CultureInfo.InvariantCulture)));
                db.GetData(Localization2.UiStrings.LinkedAccountsQuery() + idList + Localization2.UiStrings.LinkedAccountsQueryTail(), null, linked);
                foreach (DataRow lr in linked.Rows)
                {
                    int id = Convert.ToInt32(lr[Localization2.UiStrings.AccountIdColumn()]);
                    meta[id] = new AccountRecord
                    {
                        AccountID = id,
                        AccountCode = Convert.ToString(lr[Localization2.UiStrings.AccountCodeColumn()]) ?? string.Empty,
                        AccountName = Convert.ToString(lr[Localization2.UiStrings.AccountNameColumn()]) ?? string.Empty,
                        Phone = Convert.ToString(lr[Localization2.UiStrings.AccountPhoneColumn()]) ?? string.Empty,
                        Address = Convert.ToString(lr[Localization2.UiStrings.AccountAddressColumn()]) ?? string.Empty
                    };
                }
            }

            // Second pass: turns each invoice row into a grain with its channel, contact fields,
            // identity key and amounts, in the same order as the query.
            foreach (DataRow dr in invoices.Rows)
            {
                int invoiceId = Convert.ToInt32(dr["ID"]);
                int invoiceType = Convert.ToInt32(dr["InvoiceType"]);
                // Only the sale-return invoice type is treated as a return. Return flags decide
                // the sign of amounts and which fallback columns are read below.
                bool isReturn = invoiceType == InvoiceTypePolicy.SaleReturn;
                int payType = Convert.ToInt32(dr["PayType"]);
                // A null invoice date falls back to midnight of the from day, so such invoices
                // land in hour 0 of the peak-hours report.
                DateTime invoiceDate = dr["InvoiceDate"] == DBNull.Value ? from.Date : Convert.ToDateTime(dr["InvoiceDate"]);

                int orderKind = Convert.ToInt32(dr["RoMapOrderKind"]);
                if (orderKind <= 0 && isReturn)
                    orderKind = Convert.ToInt32(dr["RecInvoiceOrderKind"]);
                int sourceOrderKind = Convert.ToInt32(dr["OrderKind"]);
                if (sourceOrderKind <= 0 && isReturn)
                    sourceOrderKind = Convert.ToInt32(dr["RoOrderKind"]);
                int returnSourcePayType = Convert.ToInt32(dr[Localization2.UiStrings.ReturnSourcePayTypeColumn()]);
                int channel;
                // Channel precedence: 3 wins if any order kind is 3 (or the primary kind is 4), if
                // the pay type is 3, or if a return's source pay type is 3. Next, 2 applies if
                // either order kind is 2. Everything else is channel 1.
                if (orderKind == 3 || orderKind == 4 || sourceOrderKind == 3 || payType == 3 || (isReturn && returnSourcePayType == 3))
                    channel = 3;
                else if (orderKind == 2 || sourceOrderKind == 2)
                    channel = 2;
                else
                    channel = 1;

                // Phone source order: the order's phone, then the linked phone, then for returns
                // only the return-source and original-invoice phones. The first value that is
                // non-empty after whitespace folding wins.
                string rawPhone = Coalesce(
                    Convert.ToString(dr["RoCustomerPhone"]),
                    Convert.ToString(dr[Localization2.UiStrings.LinkedPhoneColumn()]),
                    isReturn ? Convert.ToString(dr[Localization2.UiStrings.ReturnSourcePhoneColumn()]) : null,
                    isReturn ? Convert.ToString(dr[Localization2.UiStrings.ReturnOriginalPhoneColumn()]) : null);
                string normPhone = CustomerPhoneDirectoryService.NormalizePhone(rawPhone);
                // A normalized phone shorter than 7 characters is treated as no phone at all, both
                // for the directory lookup and for the "P:" key.
                if (normPhone.Length < 7)
                    normPhone = string.Empty;

                // Same fallback order as the phone, except placeholder names are skipped. A
                // generic label on the order therefore lets a real name from a later source
                // through.
                string explicitName = CoalesceIfNotGeneric(
                    Convert.ToString(dr["RoCustomerName"]),
                    Convert.ToString(dr[Localization2.UiStrings.LinkedCustomerNameColumn()]),
                    isReturn ? Convert.ToString(dr[Localization2.UiStrings.ReturnSourceCustomerNameColumn()]) : null,
                    isReturn ? Convert.ToString(dr[Localization2.UiStrings.ReturnOriginalCustomerNameColumn()]) : null);
                string lastAddr = Coalesce(
                    Convert.ToString(dr["RoDeliveryAddress"]),
                    Convert.ToString(dr[Localization2.UiStrings.LinkedAddressColumn()]),
                    isReturn ? Convert.ToString(dr[Localization2.UiStrings.ReturnSourceAddressColumn()]) : null,
                    isReturn ? Convert.ToString(dr[Localization2.UiStrings.ReturnOriginalAddressColumn()]) : null);
                string tableNo = Coalesce(
                    Convert.ToString(dr["RoTableName"]),
                    Convert.ToString(dr[Localization2.UiStrings.LinkedTableNameColumn()]),
                    isReturn ? Convert.ToString(dr[Localization2.UiStrings.ReturnSourceTableNameColumn()]) : null,
                    isReturn ? Convert.ToString(dr[Localization2.UiStrings.ReturnOriginalTableNameColumn()]) : null);
                string tableZone = Coalesce(
                    Convert.ToString(dr["RoTableZone"]),
                    isReturn ? Convert.ToString(dr[Localization2.UiStrings.ReturnSourceTableZoneColumn()]) : null);

                long restaurantOrderId = Convert.ToInt64(dr["RoMapOrderID"]);
                if (restaurantOrderId <= 0 && isReturn)
                    restaurantOrderId = Convert.ToInt64(dr[Localization2.UiStrings.ReturnSourceOrderIdColumn()]);
                int splitIndex = Convert.ToInt32(dr["RoSplitIndex"]);
                int? dailyOrderNo = dr["DailyOrderNo"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["DailyOrderNo"]);

                int recipientId = dr["InvRecId"] == DBNull.Value ? 0 : Convert.ToInt32(dr["InvRecId"]);
                string recipientName = Convert.ToString(dr["InvRecName"]) ?? string.Empty;
                int accountId = 0;
                // Account resolution order: the invoice recipient, then for returns the original
                // order's customer account, then the account linked to the phone in the directory.
                // Each candidate must pass IdentityAccepted.
                if (IdentityAccepted(recipientId, recipientName, postingAccountId))
                {
                    accountId = recipientId;
                }
                else if (isReturn)
                {
                    int sourceId = dr["RoCustId"] == DBNull.Value ? 0 : Convert.ToInt32(dr["RoCustId"]);
                    string sourceName = Convert.ToString(dr["RoCustName"]) ?? string.Empty;
                    if (IdentityAccepted(sourceId, sourceName, postingAccountId))
                        accountId = sourceId;
                }

                PhoneDirectoryEntry dirHit = null;
                if (normPhone.Length >= 7)
                    directory.TryGetValue(normPhone, out dirHit);

                // The directory account is used only if its details were collected into meta, so
                // its name can be checked against the placeholder list.
                if (accountId <= 0 && dirHit != null && dirHit.LinkedAccountID > 0
                    && meta.TryGetValue(dirHit.LinkedAccountID, out AccountRecord directoryAccount)
                    && IdentityAccepted(directoryAccount.AccountID, directoryAccount.AccountName, postingAccountId))
                {
                    accountId = directoryAccount.AccountID;
                }

                AccountRecord accForKey = null;
                string key;
                RestaurantCustomerIdentityTier tier;
                // Identity tiers in priority order, each with its own key prefix: "A:" plus the
                // account ID, "P:" plus the normalized phone, "N:" plus the folded explicit name,
                // and otherwise the shared anonymous key. Example: no account but a valid phone
                // gives a "P:" key even when a name is present.
                if (accountId > 0)
                {
                    meta.TryGetValue(accountId, out accForKey);
                    key = "A:" + accountId.ToString(CultureInfo.InvariantCulture);
                    tier = RestaurantCustomerIdentityTier.Account;
                }
                else if (normPhone.Length >= 7)
                {
                    key = "P:" + normPhone;
                    tier = RestaurantCustomerIdentityTier.Phone;
                }
                else if (!string.IsNullOrWhiteSpace(explicitName))
                {
                    // The folded name groups spelling variants. Two invoices whose names differ
                    // only by diacritics or alef forms share one "N:" customer.
                    key = "N:" + NormalizeAddressGrouping(explicitName);
                    tier = RestaurantCustomerIdentityTier.Named;
                }
                else
                {
                    key = Localization2.UiStrings.AnonymousWalkInKey();
                    tier = RestaurantCustomerIdentityTier.AnonymousWalkIn;
                }

                // Negative stored amounts are clamped to zero before use, so a bad sign in the
                // data cannot flip a sale into a return or the other way round.
                decimal gross = Math.Max(0m, Convert.ToDecimal(dr["NetAmount"]));
                decimal discL = Math.Max(0m, Convert.ToDecimal(dr["Discount"]));
                decimal addL = Math.Max(0m, Convert.ToDecimal(dr["AdditionalCost"]));
                int returnType = Convert.ToInt32(dr["ReturnType"]);
                decimal tax = Math.Max(0m, Convert.ToDecimal(dr["Tax"]));

                decimal g = 0m;
                decimal dNet = 0m;
                decimal d = 0m;
                decimal ret = 0m;
                decimal net;
                // Returns put their whole value into ReturnAmount and a negative SignedNetSales,
                // and leave gross, discount and delivery at zero. Customer totals therefore show
                // returns in a separate column. Additional cost is not part of a return's value.
                if (isReturn)
                {
                    // Example: a return with gross 50, discount 5 and tax 7 gives ReturnAmount 52
                    // and SignedNetSales -52. If the discount is larger than gross plus tax, the
                    // value clamps to 0.
                    ret = Math.Max(0m, gross - discL + tax);
                    net = -ret;
                }
                else
                {
                    // Additional cost counts toward the customer amount only when the net
                    // calculator says so for this invoice and return type. Tax is always added.
                    bool expIn = InvoiceNetCalculator.IncludeExpensesInCustomerAmount(invoiceType, returnType, false);
                    g = gross;
                    dNet = discL;
                    d = (expIn ? addL : 0m) + tax;
                    // Example: gross 100, discount 10, additional cost 5 (included) and tax 15
                    // give DeliveryAndService 20 and net 110. With the expense excluded,
                    // DeliveryAndService is 15 and net is 105.
                    net = Math.Max(0m, g - dNet + d);
                }

                string paymentSource = NormalizeWhitespace(Convert.ToString(dr[Localization2.UiStrings.PaymentSourceNameColumn()]));
                // The display title is built from the invoice pay type and the payment source
                // account name, not from the order channel.
                string paymentDisplay = BuildChannelTitle(payType, paymentSource);

                var grain = new RestaurantCustomerInvoiceGrain
                {
                    InvoiceID = invoiceId,
                    InvoiceCode = Convert.ToString(dr["InvoiceNumber"]) ?? string.Empty,
                    InvoiceDate = invoiceDate,
                    InvoiceType = invoiceType,
                    InvoicePayType = payType,
                    RestaurantOrderID = restaurantOrderId,
                    SplitIndex = splitIndex,
                    DailyOrderNo = dailyOrderNo,
                    Channel = channel,
                    TableNo = tableNo,
                    TableZone = tableZone,
                    Address = lastAddr,
                    PaymentMethodDisplay = paymentDisplay,
                    CustomerKey = key,
                    Tier = tier,
                    EffectiveAccountID = accountId,
                    EffectiveAccountCode = accForKey != null ? accForKey.AccountCode : string.Empty,
                    EffectiveAccountName = accForKey != null ? accForKey.AccountName : string.Empty,
                    ExplicitCustomerName = explicitName,
                    NormalizedPhone = normPhone,
                    RawPhone = NormalizeWhitespace(rawPhone),
                    GrossSales = g,
                    Discount = dNet,
                    DeliveryAndService = d,
                    ReturnAmount = ret,
                    SignedNetSales = net
                };

                result.Invoices.Add(grain);

                // The profile merge runs once per invoice, in query order, so the profile ends up
                // reflecting the latest invoice's contact details.
                MergeProfile(result.Profiles, grain, accForKey, dirHit);
            }

            return result;
        }

        /// <summary>
        /// Creates or updates the profile for the grain's CustomerKey. Creation sets a display name
        /// and contact fields from the best source for the tier. Every later call, including the
        /// creating one, then overwrites contact fields with the invoice's own non-empty values, so
        /// the last invoice processed wins.
        /// </summary>
        private static void MergeProfile(
            Dictionary<string, RestaurantCustomerIdentityProfile> profiles,
            RestaurantCustomerInvoiceGrain g,
            AccountRecord acc,
            PhoneDirectoryEntry dirHit)
        {
            // The tier and account fields are fixed when the profile is first created. All grains
            // sharing a key have the same tier because the key prefix encodes it.
            if (!profiles.TryGetValue(g.CustomerKey, out RestaurantCustomerIdentityProfile p))
            {
                p = new RestaurantCustomerIdentityProfile
                {
                    CustomerKey = g.CustomerKey,
                    Tier = g.Tier,
                    AccountID = g.EffectiveAccountID,
                    AccountCode = acc != null ? acc.AccountCode : string.Empty,
                    AccountName = acc != null ? acc.AccountName : string.Empty
                };

                // For account customers the display name comes from the account name, then the
                // invoice's explicit name, then a fixed label followed by "#" and the account ID.
                if (g.Tier == RestaurantCustomerIdentityTier.Account)
                {
                    p.DisplayName = acc != null && !string.IsNullOrWhiteSpace(acc.AccountName)
                        ? acc.AccountName.Trim()
                        : (!string.IsNullOrWhiteSpace(g.ExplicitCustomerName) ? g.ExplicitCustomerName : "حساب #" + g.EffectiveAccountID.ToString(CultureInfo.InvariantCulture));

                    if (acc != null && !string.IsNullOrWhiteSpace(acc.Phone))
                    {
                        p.DisplayPhone = acc.Phone.Trim();
                        p.NormalizedPhone = CustomerPhoneDirectoryService.NormalizePhone(acc.Phone);
                    }

                    if (acc != null && !string.IsNullOrWhiteSpace(acc.Address))
                        p.LastAddress = acc.Address.Trim();
                }
                else if (g.Tier == RestaurantCustomerIdentityTier.Phone)
                {
                    // For phone customers the display phone prefers the invoice's raw phone, then
                    // the directory's display form, then the normalized digits. Name and address
                    // come from the directory when it has them.
                    p.NormalizedPhone = g.NormalizedPhone;
                    p.DisplayPhone = !string.IsNullOrWhiteSpace(g.RawPhone) ? g.RawPhone : (dirHit != null && !string.IsNullOrWhiteSpace(dirHit.DisplayPhone) ? dirHit.DisplayPhone : g.NormalizedPhone);

                    if (dirHit != null && !string.IsNullOrWhiteSpace(dirHit.CustomerName))
                        p.DisplayName = dirHit.CustomerName;

                    if (dirHit != null && !string.IsNullOrWhiteSpace(dirHit.LastAddress))
                        p.LastAddress = dirHit.LastAddress;
                }
                else if (g.Tier == RestaurantCustomerIdentityTier.Named)
                {
                    // For named customers the folded key groups variants, but the display name
                    // keeps the spelling from the invoice.
                    p.DisplayName = g.ExplicitCustomerName;
                }
                else
                {
                    // Every anonymous walk-in invoice shares this single profile with a fixed
                    // display name. The update section below leaves it unchanged.
                    p.DisplayName = Localization2.UiStrings.AnonymousWalkInDisplayName();
                }

                profiles[g.CustomerKey] = p;
            }

            // For account customers, a phone or address on the invoice replaces the profile's
            // values. Directory values fill only fields still empty.
            if (g.Tier == RestaurantCustomerIdentityTier.Account)
            {
                if (!string.IsNullOrWhiteSpace(g.RawPhone))
                {
                    p.DisplayPhone = g.RawPhone;
                    p.NormalizedPhone = g.NormalizedPhone;
                }
                else if (string.IsNullOrWhiteSpace(p.DisplayPhone) && dirHit != null && !string.IsNullOrWhiteSpace(dirHit.DisplayPhone))
                {
                    p.DisplayPhone = dirHit.DisplayPhone;
                    p.NormalizedPhone = dirHit.NormalizedPhone;
                }

                if (!string.IsNullOrWhiteSpace(g.Address))
                    p.LastAddress = g.Address;
                else if (string.IsNullOrWhiteSpace(p.LastAddress) && dirHit != null && !string.IsNullOrWhiteSpace(dirHit.LastAddress))
                    p.LastAddress = dirHit.LastAddress;
            }
            else if (g.Tier == RestaurantCustomerIdentityTier.Phone)
            {
                // For phone customers, a real name on any invoice replaces the directory name, so
                // the latest invoice naming the customer wins.
                if (!string.IsNullOrWhiteSpace(g.ExplicitCustomerName))
                    p.DisplayName = g.ExplicitCustomerName;

                if (!string.IsNullOrWhiteSpace(g.RawPhone))
                    p.DisplayPhone = g.RawPhone;

                if (!string.IsNullOrWhiteSpace(g.Address))
                    p.LastAddress = g.Address;

                // Fallback name for phone customers with no name from any source: the configured
                // label prefix, the phone shown, and a closing parenthesis.
                if (string.IsNullOrWhiteSpace(p.DisplayName))
                    p.DisplayName = Localization2.UiStrings.PhoneCustomerLabelPrefix() + (string.IsNullOrWhiteSpace(p.DisplayPhone) ? g.NormalizedPhone : p.DisplayPhone) + ")";
            }
            else if (g.Tier == RestaurantCustomerIdentityTier.Named)
            {
                if (!string.IsNullOrWhiteSpace(g.ExplicitCustomerName))
                    p.DisplayName = g.ExplicitCustomerName;

                if (!string.IsNullOrWhiteSpace(g.Address))
                    p.LastAddress = g.Address;
            }
        }

        /// <summary>
        /// Rolls the loaded dataset up into one row per customer key, applying the channel filter
        /// (0 means all), the anonymous walk-in switch, the identity-tier filter and the search
        /// text. The result is sorted for display. It works purely in memory and does not change
        /// the dataset.
        /// </summary>
        public static List<RestaurantCustomerSalesRow> AggregateCustomerSales(
            RestaurantCustomerSalesDataset dataset,
            int channelFilter,
            string identityFilter,
            bool showAnonymousWalkIn,
            string searchText)
        {
            var aggregatesResult = new List<RestaurantCustomerSalesRow>();
            if (dataset == null || dataset.Invoices.Count == 0)
                return aggregatesResult;

            // Search text is folded once. It is also passed through phone normalization, so a
            // typed number with spaces or symbols can still match stored phones.
            string normSearch = NormalizeWhitespace(searchText);
            string phoneProbe = CustomerPhoneDirectoryService.NormalizePhone(normSearch);

            var buckets = new Dictionary<string, CustomerSalesAccumulator>(StringComparer.Ordinal);

            foreach (RestaurantCustomerInvoiceGrain row in dataset.Invoices)
            {
                // Filters are applied per invoice before grouping. A customer's totals therefore
                // cover only the invoices in the selected channel.
                if (channelFilter > 0 && row.Channel != channelFilter)
                    continue;
                if (!showAnonymousWalkIn && row.Tier == RestaurantCustomerIdentityTier.AnonymousWalkIn)
                    continue;
                if (!IdentityFilterMatches(row.Tier, identityFilter))
                    continue;

                // A bucket is created the first time a key passes the filters. A key without a
                // profile is skipped, and the search test runs here against the profile. A failed
                // test creates no bucket, so later invoices of the same key are tested again and
                // fail the same way.
                if (!buckets.TryGetValue(row.CustomerKey, out CustomerSalesAccumulator b))
                {
                    if (!dataset.Profiles.TryGetValue(row.CustomerKey, out RestaurantCustomerIdentityProfile p))
                        continue;
                    // The search matches the customer profile, not the invoice. Either all of a
                    // customer's filtered invoices are included or none are.
                    if (normSearch.Length > 0 && !ProfileMatchesSearch(p, normSearch, phoneProbe))
                        continue;
                    b = new CustomerSalesAccumulator { Profile = p };
                    buckets[row.CustomerKey] = b;
                }

                b.Invoices.Add(row);
                b.GrossSales += row.GrossSales;
                b.Discounts += row.Discount;
                b.DeliveryAndService += row.DeliveryAndService;
                b.Returns += row.ReturnAmount;
                b.NetSales += row.SignedNetSales;
                if (row.Channel == 2 || row.Channel == 3)
                    b.DeliveryAndTakeAwayNetSales += row.SignedNetSales;

                // Orders are counted once per distinct OrderDocKey and never for returns. The
                // channel of the first invoice seen for an order decides which per-channel counter
                // goes up. Channel 3 adds to DeliveryCount, 2 to TakeAwayCount and anything else
                // to HallCount.
                if (!row.IsReturn && b.SeenOrders.Add(row.OrderDocKey))
                {
                    b.OrdersCount++;
                    if (row.Channel == 3)
                        b.DeliveryCount++;
                    else if (row.Channel == 2)
                        b.TakeAwayCount++;
                    else
                        b.HallCount++;
                }

                // LastOrderAt is the latest invoice date of any included invoice, returns
                // included.
                if (!b.LastOrderAt.HasValue || row.InvoiceDate > b.LastOrderAt.Value)
                    b.LastOrderAt = row.InvoiceDate;
            }

            foreach (var b in buckets.Values)
            {
                // Each customer's invoices are listed newest first, with the higher InvoiceID
                // first when dates are equal.
                b.Invoices.Sort((a, c) =>
                {
                    int cmp = c.InvoiceDate.CompareTo(a.InvoiceDate);
                    return cmp != 0 ? cmp : c.InvoiceID.CompareTo(a.InvoiceID);
                });
                aggregatesResult.Add(new RestaurantCustomerSalesRow
                {
                    Profile = b.Profile,
                    OrdersCount = b.OrdersCount,
                    DeliveryCount = b.DeliveryCount,
                    TakeAwayCount = b.TakeAwayCount,
                    HallCount = b.HallCount,
                    GrossSales = b.GrossSales,
                    Discounts = b.Discounts,
                    DeliveryAndService = b.DeliveryAndService,
                    Returns = b.Returns,
                    NetSales = b.NetSales,
                    DeliveryAndTakeAwayNetSales = b.DeliveryAndTakeAwayNetSales,
                    LastOrderAt = b.LastOrderAt,
                    Invoices = b.Invoices
                });
            }

            // Anonymous walk-in rows always sort last. All other rows are ordered by net sales
            // descending, then order count descending.
            aggregatesResult.Sort((a, b) =>
            {
                var aa = a.Profile.Tier == RestaurantCustomerIdentityTier.AnonymousWalkIn;
                var bb = b.Profile.Tier == RestaurantCustomerIdentityTier.AnonymousWalkIn;
                if (aa != bb)
                    return aa ? 1 : -1;
                int cmp = b.NetSales.CompareTo(a.NetSales);
                return cmp != 0 ? cmp : b.OrdersCount.CompareTo(a.OrdersCount);
            });

            return aggregatesResult;
        }

        /// <summary>
        /// Maps the filter mode to a tier check, ignoring case. Null, blank, "all" or any unknown
        /// mode lets every tier through. The anonymous tier is handled separately by
        /// showAnonymousWalkIn.
        /// </summary>
        private static bool IdentityFilterMatches(RestaurantCustomerIdentityTier tier, string mode)
        {
            if (string.IsNullOrWhiteSpace(mode) || string.Equals(mode, "all", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(mode, "account", StringComparison.OrdinalIgnoreCase))
                return tier == RestaurantCustomerIdentityTier.Account;
            if (string.Equals(mode, "phone", StringComparison.OrdinalIgnoreCase))
                return tier == RestaurantCustomerIdentityTier.Phone;
            if (string.Equals(mode, "named", StringComparison.OrdinalIgnoreCase))
                return tier == RestaurantCustomerIdentityTier.Named;
            return true;
        }

        /// <summary>
        /// A profile matches when the folded search text appears, ignoring case, in its display
        /// name, account code, account name, display phone or address. Otherwise it matches when
        /// the normalized search is at least 3 characters long and appears in the normalized phone.
        /// </summary>
        private static bool ProfileMatchesSearch(RestaurantCustomerIdentityProfile p, string normSearch, string phoneProbe)
        {
            if (FieldContains(p.DisplayName, normSearch)
                || FieldContains(p.AccountCode, normSearch)
                || FieldContains(p.AccountName, normSearch)
                || FieldContains(p.DisplayPhone, normSearch)
                || FieldContains(p.LastAddress, normSearch))
                return true;
            // The 3-character minimum keeps a single typed digit from matching nearly every phone.
            if (!string.IsNullOrEmpty(phoneProbe) && phoneProbe.Length >= 3
                && !string.IsNullOrEmpty(p.NormalizedPhone)
                && p.NormalizedPhone.IndexOf(phoneProbe, StringComparison.Ordinal) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test. An empty field or empty needle never matches.
        /// </summary>
        private static bool FieldContains(string hay, string needle)
        {
            if (string.IsNullOrEmpty(hay) || string.IsNullOrEmpty(needle))
                return false;
            return hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the first argument that is non-empty after whitespace folding, already folded.
        /// It returns an empty string when none qualifies or the array is null. Null entries are
        /// allowed, which is how return-only sources are switched off for sale invoices.
        /// </summary>
        private static string Coalesce(params string[] values)
        {
            if (values == null)
                return string.Empty;
            foreach (string t in values)
            {
                string w = NormalizeWhitespace(t);
                if (w.Length > 0)
                    return w;
            }

            return string.Empty;
        }

        /// <summary>
        /// Like Coalesce, but also skips values that IsGenericCustomerName treats as placeholders.
        /// Example: ("-", real name) gives the real name, and a list of only placeholders gives an
        /// empty string.
        /// </summary>
        private static string CoalesceIfNotGeneric(params string[] values)
        {
            if (values == null)
                return string.Empty;
            foreach (string t in values)
            {
                string w = NormalizeWhitespace(t);
                if (w.Length > 0 && !IsGenericCustomerName(w))
                    return w;
            }

            return string.Empty;
        }

        /// <summary>
        /// Picks the payment title shown for an invoice. Type 2 gives a configured title. Type 1
        /// gives the table label wrapped around the text or a fixed hall literal. Any other type
        /// gives the text itself when present, otherwise a configured title for type 3 or a fixed
        /// customer literal.
        /// </summary>
        private static string BuildChannelTitle(int orderType, string tableNo)
        {
            if (orderType == 2)
                return Localization2.UiStrings.ChannelTitleType2();
            if (orderType == 1)
            {
                if (!string.IsNullOrEmpty(tableNo))
                    return "طاولة " + tableNo + ")";
                return "صالة";
            }

            if (!string.IsNullOrEmpty(tableNo))
                return tableNo;
            if (orderType == 3)
                return Localization2.UiStrings.ChannelTitleType3();
            return "الزبون";
        }

        /// <summary>
        /// Running totals for one group in the table, hour and channel reports. Revenue adds signed
        /// net amounts, and SeenOrders holds the distinct non-return order keys whose count becomes
        /// OrdersCount. The two labels are used only by the table report.
        /// </summary>
        private sealed class TableAggregate
        {
            public string TableLabel;
            public string ZoneLabel;
            public decimal Revenue;
            public readonly HashSet<string> SeenOrders = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One directory record after merging all rows for a normalized phone. Blank text fields
        /// and a LinkedAccountID of 0 mean "not known".
        /// </summary>
        private sealed class PhoneDirectoryEntry
        {
            public string NormalizedPhone;
            public string DisplayPhone;
            public string CustomerName;
            public string LastAddress;
            public int LinkedAccountID;
        }

        /// <summary>
        /// Account details keyed by ID in the loader's meta dictionary, used for identity checks,
        /// profile names and contact fields.
        /// </summary>
        private sealed class AccountRecord
        {
            public int AccountID;
            public string AccountCode;
            public string AccountName;
            public string Phone;
            public string Address;
        }

        /// <summary>
        /// Per-customer running totals inside AggregateCustomerSales. Money fields add the grain
        /// amounts. The order counters go up only for new non-return order keys, tracked in
        /// SeenOrders, and Invoices keeps every included grain for the detail list.
        /// </summary>
        private sealed class CustomerSalesAccumulator
        {
            public RestaurantCustomerIdentityProfile Profile;
            public int OrdersCount;
            public int DeliveryCount;
            public int TakeAwayCount;
            public int HallCount;
            public decimal GrossSales;
            public decimal Discounts;
            public decimal DeliveryAndService;
            public decimal Returns;
            public decimal NetSales;
            public decimal DeliveryAndTakeAwayNetSales;
            public DateTime? LastOrderAt;
            public readonly HashSet<string> SeenOrders = new HashSet<string>(StringComparer.Ordinal);
            public readonly List<RestaurantCustomerInvoiceGrain> Invoices = new List<RestaurantCustomerInvoiceGrain>();
        }
    }
}
