/*
 * Splits restaurant invoice rows into customer stubs, one per kitchen window or category, and
 * previews a sample stub. Partition first keeps the live rows. It then fills in each row's missing
 * category from a database lookup by item unit, and reads the kitchen station settings for each
 * category. Rows are grouped by window name or by category, ordered by station sort order and then
 * by first appearance, and copied into per-stub tables with a subtotal. Both lookups return an
 * empty map when the database is unavailable or a query throws, so splitting still works from the
 * invoice rows alone.
 */
global using DaqiqCategoryReceiptSplitter = RalveDor.AppClasses.Restaurant.MelroliaCategoryReceiptSplitter;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppForms.Invoice;
using RalveDor.AppReports.Report;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppClasses.Restaurant
{
    /// <summary>One customer-facing stub per kitchen category window.</summary>
    public sealed class CategoryReceiptBucket
    {
        /// <summary>
        /// Grouping key built from a prefix string plus either the window name or the category ID
        /// or name; keys are compared without regard to case.
        /// </summary>
        public string BucketKey { get; set; } = string.Empty;
        public string WindowTitle { get; set; } = string.Empty;
        /// <summary>
        /// Sort order of the matched kitchen station, or 9999 when no station is configured for the
        /// category.
        /// </summary>
        public int SortOrder { get; set; }
        /// <summary>
        /// One-based position of this stub in the ordered result; TotalStubs is the number of stubs
        /// in the same result.
        /// </summary>
        public int StubIndex { get; set; }
        public int TotalStubs { get; set; }
        /// <summary>
        /// Table with the source table's schema, holding copies of only this bucket's rows.
        /// </summary>
        public DataTable ItemsTable { get; set; }
        /// <summary>
        /// Sum of RowLineTotal over the bucket's source rows.
        /// </summary>
        public decimal Subtotal { get; set; }
    }

    /// <summary>
    /// Splits restaurant invoice lines into one bucket per kitchen window (terminal category),
    /// in configured sort order.
    /// </summary>
    public static class MelroliaCategoryReceiptSplitter
    {
        /// <summary>
        /// Returns an empty list for a null table, an empty table, or a table whose rows are all
        /// deleted or detached. Rows whose station has PrintCustomerStub turned off appear in no
        /// bucket.
        /// </summary>
        public static List<CategoryReceiptBucket> Partition(DataTable items)
        {
            List<CategoryReceiptBucket> buckets = new List<CategoryReceiptBucket>();
            if (items == null || items.Rows.Count == 0) return buckets;

            List<DataRow> rows = new List<DataRow>();
            HashSet<int> itemUnitIds = new HashSet<int>();
            foreach (DataRow row in items.Rows)
            {
                // Reading a deleted row's current values throws, so such rows are filtered out
                // before any column access.
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;
                rows.Add(row);
                int iu = RowInt(row, UiStrings.UnitIdField());
                // Only positive unit IDs are collected, because RowInt returns 0 when the value is
                // missing or unreadable.
                if (iu > 0) itemUnitIds.Add(iu);
            }

            if (rows.Count == 0) return buckets;

            Dictionary<int, (int CategoryID, string CategoryName)> unitToTerminal = LoadUnitTerminalCategories(itemUnitIds);
            Dictionary<int, KitchenStationInfo> stationByCategory = LoadStationsByCategory();
            // Grouping by window title is used only when the configured grouping value equals
            // UiStrings.BLZ(), ignoring case.
            bool useWindowTitle = string.Equals(
                MelroliaPrintCenterService.GetCustomerSplitGrouping(),
                UiStrings.BLZ(),
                StringComparison.OrdinalIgnoreCase);

            // Seq records the order in which each key was first seen. It breaks ties between
            // buckets that have the same sort order.
            Dictionary<string, (string Title, int SortOrder, int Seq, List<DataRow> Rows)> grouped =
                new Dictionary<string, (string, int, int, List<DataRow>)>(StringComparer.OrdinalIgnoreCase);
            int seq = 0;

            foreach (DataRow row in rows)
            {
                int iu = RowInt(row, UiStrings.UnitIdField());
                int catId = RowInt(row, UiStrings.Bze());
                string catName = RowStr(row, UiStrings.mf());

                // Values on the invoice row take priority; the unit lookup fills in the category
                // ID or name only where the row lacks it.
                if (iu > 0 && unitToTerminal.TryGetValue(iu, out var terminal))
                {
                    if (catId <= 0) catId = terminal.CategoryID;
                    if (string.IsNullOrWhiteSpace(catName)) catName = terminal.CategoryName;
                }

                KitchenStationInfo station = null;
                if (catId > 0) stationByCategory.TryGetValue(catId, out station);

                // A configured station can suppress its stub. Rows with no matching station are
                // still printed.
                if (station != null && !station.PrintCustomerStub)
                    continue;

                string fallbackName = string.IsNullOrWhiteSpace(catName) ? UiStrings.JLW() : catName.Trim();
                string windowName = station != null && !string.IsNullOrWhiteSpace(station.WindowName)
                    ? station.WindowName.Trim()
                    : string.Empty;

                string key;
                string title;
                // In window mode, rows from different categories that share a window name merge
                // into one stub. Otherwise rows are keyed by category ID, or by the fallback name
                // when there is no ID, so rows without an ID but with the same name also merge.
                if (useWindowTitle && !string.IsNullOrWhiteSpace(windowName))
                {
                    key = UiStrings.JLw() + windowName;
                    title = windowName;
                }
                else
                {
                    key = UiStrings.JLX() + (catId > 0 ? catId.ToString() : fallbackName);
                    title = !string.IsNullOrWhiteSpace(windowName) ? windowName : fallbackName;
                }

                int sortOrder = station?.SortOrder ?? 9999;

                // The value tuple is a struct, so a lower sort order has to be written back as a
                // new tuple. The Rows list is a shared reference, so the Add below reaches the
                // stored entry either way. Example: a key first seen with 9999 and later matched
                // to a station with sort order 2 ends up with 2.
                if (!grouped.TryGetValue(key, out var bucket))
                {
                    bucket = (title, sortOrder, seq++, new List<DataRow>());
                    grouped[key] = bucket;
                }
                else if (sortOrder < bucket.SortOrder)
                {
                    grouped[key] = (bucket.Title, sortOrder, bucket.Seq, bucket.Rows);
                    bucket = grouped[key];
                }

                bucket.Rows.Add(row);
            }

            // Example: A (sort 9999, seq 0) and B (sort 1, seq 1) come out as B, then A; two
            // buckets with sort 5 keep their first-seen order.
            List<KeyValuePair<string, (string Title, int SortOrder, int Seq, List<DataRow> Rows)>> ordered =
                grouped.OrderBy(kv => kv.Value.SortOrder).ThenBy(kv => kv.Value.Seq).ToList();

            int total = ordered.Count;
            for (int i = 0; i < total; i++)
            {
                KeyValuePair<string, (string Title, int SortOrder, int Seq, List<DataRow> Rows)> kv = ordered[i];
                // Clone copies the schema only. Rows are added as new rows, so the source table is
                // left unchanged.
                DataTable clone = items.Clone();
                decimal subtotal = 0;
                foreach (DataRow src in kv.Value.Rows)
                {
                    DataRow dest = clone.NewRow();
                    // The value array is copied, so each new row gets its own array; the values
                    // themselves are the same objects.
                    dest.ItemArray = (object[])src.ItemArray.Clone();
                    clone.Rows.Add(dest);
                    subtotal += RowLineTotal(src);
                }

                buckets.Add(new CategoryReceiptBucket
                {
                    BucketKey = kv.Key,
                    WindowTitle = kv.Value.Title,
                    SortOrder = kv.Value.SortOrder,
                    StubIndex = i + 1,
                    TotalStubs = total,
                    ItemsTable = clone,
                    Subtotal = subtotal
                });
            }

            return buckets;
        }

        /// <summary>Sample stub for print setup preview.</summary>
        public static void PreviewSampleSplitStub(string sampleWindowName = null)
        {
            DataTable items = new DataTable(UiStrings.JLx());
            items.Columns.Add(UiStrings.ItemCodeField(), typeof(string));
            items.Columns.Add(UiStrings.QuantityField(), typeof(decimal));
            items.Columns.Add(UiStrings.PriceField(), typeof(decimal));
            items.Columns.Add(UiStrings.TotalField(), typeof(decimal));
            items.Columns.Add(UiStrings.HA(), typeof(string));
            items.Rows.Add("Espresso", 2m, 1500m, 3000m, "Coffee");
            items.Rows.Add("Latte", 1m, 2000m, 2000m, string.Empty);

            bool showPrices = MelroliaPrintCenterService.GetCustomerSplitShowPrices();
            RestInvoicePrintContext context = new RestInvoicePrintContext
            {
                InvoiceID = 108,
                InvoiceCode = "108",
                InvoiceDate = DateTime.Now,
                CashierName = global::App.AppSettings2.Default?.CurrUserFullName ?? UiStrings.dYS(),
                CompanyName = MelroliaCompanyIdentity.NameOrEmpty,
                SaleMode = InvoiceSaleMode.TakeAway,
                DailyOrderNo = 108,
                Total = 5000m,
                Net = 5000m,
                Paid = 5000m,
                Remaining = 0m,
                IsCategoryWindowStub = true,
                WindowStubTitle = string.IsNullOrWhiteSpace(sampleWindowName) ? "مشروبات ساخنة" : sampleWindowName.Trim(),
                WindowStubIndex = 1,
                WindowStubCount = 4,
                WindowStubShowPrices = showPrices,
                InvoiceIsFullyPaid = true
            };

            // The report and the print tool are both disposed once the preview call returns.
            using (RptRestaurantSmart80mm report = new RptRestaurantSmart80mm(false))
            {
                report.BindData(items, context);
                using (DevExpress.XtraReports.UI.ReportPrintTool printTool = new DevExpress.XtraReports.UI.ReportPrintTool(report, false))
                    printTool.ShowRibbonPreviewDialog();
            }
        }

        /// <summary>
        /// Returns an empty map when there are no IDs or no database. Otherwise it runs one query
        /// with the IDs joined between fixed query fragments. Any exception is swallowed and the
        /// map is returned as built so far.
        /// </summary>
        private static Dictionary<int, (int CategoryID, string CategoryName)> LoadUnitTerminalCategories(HashSet<int> itemUnitIds)
        {
            Dictionary<int, (int CategoryID, string CategoryName)> map =
                new Dictionary<int, (int CategoryID, string CategoryName)>();

            if (itemUnitIds == null || itemUnitIds.Count == 0 || !DatabaseAccess.IsDatabaseApplied)
                return map;

            try
            {
                DataTable dt = new DataTable();
                string ids = string.Join(UiStrings.ld(), itemUnitIds);
                new DatabaseAccess().GetData(
                    UiStrings.Jla() + ids + UiStrings.mc(),
                    null,
                    dt);

                foreach (DataRow row in dt.Rows)
                {
                    int iuId = RowInt(row, UiStrings.UnitIdField());
                    if (iuId <= 0) continue;
                    // If the result contains the same unit more than once, the last row for that
                    // unit wins.
                    map[iuId] = (
                        RowInt(row, UiStrings.Bze()),
                        RowStr(row, UiStrings.mf()));
                }
            }
            catch
            {
                // Fall back to CategoryID on the invoice row.
            }

            return map;
        }

        /// <summary>
        /// Maps each category ID to its station; stations without a positive category are ignored.
        /// If two stations share a category, the one that comes later from GetStations wins.
        /// </summary>
        private static Dictionary<int, KitchenStationInfo> LoadStationsByCategory()
        {
            Dictionary<int, KitchenStationInfo> map = new Dictionary<int, KitchenStationInfo>();
            if (!DatabaseAccess.IsDatabaseApplied || !MelroliaRestaurantTableService.AreTablesAvailable())
                return map;

            try
            {
                foreach (KitchenStationInfo station in MelroliaKitchenStationService.GetStations())
                {
                    if (station != null && station.CategoryID > 0)
                        map[station.CategoryID] = station;
                }
            }
            catch
            {
                // Split proceeds without station config.
            }

            return map;
        }

        /// <summary>
        /// Returns 0 for a null row, a missing column, DBNull, or a value that cannot be converted;
        /// callers treat 0 as absent.
        /// </summary>
        private static int RowInt(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0;
            try { return Convert.ToInt32(row[column]); }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the trimmed text of the value, or empty for a null row, a missing column, or
        /// DBNull.
        /// </summary>
        private static string RowStr(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return string.Empty;
            return Convert.ToString(row[column])?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Returns the first non-zero value from the listed total columns. If there is none, it
        /// computes quantity × price − discount, floored at zero. Example: total 0, quantity 2,
        /// price 1500, discount 500 gives 2500; with a discount of 4000 it gives 0.
        /// </summary>
        private static decimal RowLineTotal(DataRow row)
        {
            foreach (string col in new[]
                     {
                         UiStrings.TotalField(),
                         UiStrings.xe(),
                         UiStrings.dxq(),
                         UiStrings.dtX(),
                         UiStrings.zk(),
                         UiStrings.aEw()
                     })
            {
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                    continue;
                try
                {
                    decimal v = Convert.ToDecimal(row[col]);
                    // A zero total is skipped so that an unfilled total column does not hide a
                    // line that can be computed; a negative total is returned as it is.
                    if (v != 0) return v;
                }
                catch
                {
                    // Skip unreadable column and try the next total column.
                }
            }

            decimal qty = 0, price = 0;
            foreach (string col in new[] { UiStrings.QuantityField(), "Quantity", "OrderUnitQTY", "OrderUnitQuantity" })
            {
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                    continue;
                try
                {
                    qty = Convert.ToDecimal(row[col]);
                    // The loop stops at the first readable alias, even when its value is zero.
                    break;
                }
                catch
                {
                    // Skip unreadable column and try the next quantity alias.
                }
            }

            foreach (string col in new[] {
                         UiStrings.PriceField(),
                         UiStrings.PriceAltField(),
                         UiStrings.Cyw(),
                         UiStrings.aXz()
                     })
            {
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                    continue;
                try
                {
                    price = Convert.ToDecimal(row[col]);
                    break;
                }
                catch
                {
                    // Skip unreadable column and try the next price alias.
                }
            }

            decimal discount = 0;
            foreach (string col in new[] {
                         UiStrings.DiscountField(),
                         UiStrings.dxR(),
                         UiStrings.DiscountAltField()
                     })
            {
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                    continue;
                try
                {
                    discount = Convert.ToDecimal(row[col]);
                    break;
                }
                catch
                {
                    // Skip unreadable column and try the next discount alias.
                }
            }

            return Math.Max(0m, (qty * price) - discount);
        }
    }
}
