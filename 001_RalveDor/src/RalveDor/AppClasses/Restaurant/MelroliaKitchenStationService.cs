/*
 * Reads and rewrites the kitchen station table, which ties each item category to a window name,
 * printer name, active flag, customer-stub flag and sort order. GetStations loads the saved rows
 * joined to their category names, and picks its query by whether the multi-window columns exist.
 * GetAllCategoriesWithStations merges those rows into the full category list, so each category
 * appears once, with defaults where no station is saved. SaveStations replaces the whole table in
 * one transaction and then raises settings-changed events. RestaurantSettlementResult is a
 * separate holder for an invoice id, code, net amount and warnings.
 */
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppClasses.Restaurant
{
    /// <summary>
    /// One station row; a new instance is active and prints the customer stub unless told
    /// otherwise.
    /// </summary>
    public sealed class KitchenStationInfo
    {
        public int StationID { get; set; }

        public int CategoryID { get; set; }

        public string CategoryName { get; set; } = "";

        public string WindowName { get; set; } = "";

        public string PrinterName { get; set; } = "";

        public bool IsActive { get; set; } = true;

        public bool PrintCustomerStub { get; set; } = true;

        /// <summary>
        /// A value of zero or less counts as unset, and both the merge and the save then fill it
        /// from the entry's position in the list.
        /// </summary>
        public int SortOrder { get; set; }
    }

    public static class MelroliaKitchenStationService
    {
        public static List<KitchenStationInfo> GetStations()
        {
            MelroliaRestaurantTableService.EnsureSchema();

            var db = new DatabaseAccess();
            bool hasExt = AppClasses.SystemTools.DaqiqSchemaContract.HasKitchenStationMultiWindowColumns(db);
            var table = new DataTable();
            // Without the extra columns the query supplies an empty WindowName and a
            // PrintCustomerStub of 1, so each row still maps the same way and reads as stub
            // printing on. The INNER JOIN leaves out stations whose category is no longer in
            // tb_ItemCategory.
            string listSql = hasExt
                ? @"
SELECT s.StationID, s.CategoryID, c.CategoryName, s.WindowName, s.PrinterName, s.IsActive, s.PrintCustomerStub, s.SortOrder
FROM tb_KitchenStation s
INNER JOIN tb_ItemCategory c ON c.CategoryID = s.CategoryID
ORDER BY s.SortOrder ASC, s.CategoryID ASC"
                : @"
SELECT s.StationID, s.CategoryID, c.CategoryName, '' AS WindowName, s.PrinterName, s.IsActive, 1 AS PrintCustomerStub, s.SortOrder
FROM tb_KitchenStation s
INNER JOIN tb_ItemCategory c ON c.CategoryID = s.CategoryID
ORDER BY s.SortOrder ASC, s.CategoryID ASC";
            db.GetData(listSql, null, table);

            var list = new List<KitchenStationInfo>();
            foreach (DataRow row in table.Rows)
            {
                // Convert.ToString turns a DBNull into an empty string, so a NULL name saved for a
                // blank value reads back as "".
                list.Add(
                    new KitchenStationInfo
                    {
                        StationID = Convert.ToInt32(row["StationID"]),
                        CategoryID = Convert.ToInt32(row["CategoryID"]),
                        CategoryName = Convert.ToString(row["CategoryName"]) ?? "",
                        WindowName = Convert.ToString(row["WindowName"]) ?? "",
                        PrinterName = Convert.ToString(row["PrinterName"]) ?? "",
                        IsActive = Convert.ToInt32(row["IsActive"]) != 0,
                        PrintCustomerStub = Convert.ToInt32(row["PrintCustomerStub"]) != 0,
                        SortOrder = Convert.ToInt32(row["SortOrder"])
                    });
            }
            return list;
        }

        /// <summary>شاشة تهيئة: كل الأصناف مع إظهار محطات الموقع الحالية إن وُجدت.</summary>
        public static List<KitchenStationInfo> GetAllCategoriesWithStations()
        {
            var result = new List<KitchenStationInfo>();
            // With no database applied the screen gets an empty list instead of a query.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                return result;
            }

            var db = new DatabaseAccess();
            var categories = new DataTable();
            db.GetData("SELECT CategoryID, CategoryName FROM tb_ItemCategory ORDER BY CategoryID ASC", null, categories);

            var byCat = new Dictionary<int, KitchenStationInfo>();
            // Saved stations are merged only when the restaurant tables are available, and a
            // failure while loading them still leaves every category listed with defaults.
            if (MelroliaRestaurantTableService.AreTablesAvailable())
            {
                try
                {
                    foreach (KitchenStationInfo s in GetStations())
                    {
                        if (s.CategoryID > 0)
                        {
                            // A later row for the same category replaces an earlier one.
                            byCat[s.CategoryID] = s;
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Position in the CategoryID-ordered list, starting at 1, is the fallback sort. For
            // categories 4, 7 and 9 where only 7 has a saved station with SortOrder 0, they get 1,
            // 2 and 3.
            int order = 1;
            foreach (DataRow row in categories.Rows)
            {
                int categoryId = Convert.ToInt32(row["CategoryID"]);
                string categoryName = (Convert.ToString(row["CategoryName"]) ?? "").Trim();
                KitchenStationInfo station;
                if (byCat.TryGetValue(categoryId, out station))
                {
                    // The name is refreshed, trimmed, from the category table, not taken from the
                    // station query.
                    station.CategoryName = categoryName;
                    if (station.SortOrder <= 0)
                    {
                        station.SortOrder = order;
                    }
                    result.Add(station);
                }
                else
                {
                    result.Add(
                        new KitchenStationInfo
                        {
                            CategoryID = categoryId,
                            CategoryName = categoryName,
                            WindowName = "",
                            PrinterName = "",
                            IsActive = true,
                            PrintCustomerStub = true,
                            SortOrder = order
                        });
                }
                order++;
            }

            // Explicit and fallback orders can collide; a saved SortOrder of 2 and a default of 2
            // are then ordered by CategoryID.
            return result.OrderBy(s => s.SortOrder).ThenBy(s => s.CategoryID).ToList();
        }

        public static void SaveStations(List<KitchenStationInfo> stations)
        {
            MelroliaRestaurantTableService.EnsureSchema();

            // A null list counts as empty; null entries and CategoryID values of zero or less are
            // dropped, and for a repeated category only its first entry is kept.
            stations = (stations ?? new List<KitchenStationInfo>())
                .Where(s => s != null && s.CategoryID > 0)
                .GroupBy(s => s.CategoryID)
                .Select(g => g.First())
                .ToList();

            var db = new DatabaseAccess();
            bool hasExt = AppClasses.SystemTools.DaqiqSchemaContract.HasKitchenStationMultiWindowColumns(db);
            // The table is cleared and rebuilt from the list inside the one InTransaction call, so
            // any category left out of the list loses its station.
            db.InTransaction((conn, tx) =>
            {
                using (var clear = new MySqlCommand("DELETE FROM tb_KitchenStation", conn, tx))
                {
                    clear.ExecuteNonQuery();
                }

                int order = 1;
                foreach (KitchenStationInfo station in stations)
                {
                    // The fallback counts every kept entry, including those with their own
                    // SortOrder; a list with SortOrder 5 then 0 saves 5 and 2.
                    int sortToSave = station.SortOrder > 0 ? station.SortOrder : order;
                    order++;

                    if (hasExt)
                    {
                        using (var ins = new MySqlCommand(
                            @"INSERT INTO tb_KitchenStation (CategoryID, WindowName, PrinterName, IsActive, PrintCustomerStub, SortOrder)
VALUES (@CategoryID, @WindowName, @PrinterName, @IsActive, @PrintCustomerStub, @SortOrder)",
                            conn, tx))
                        {
                            ins.Parameters.AddWithValue("@CategoryID", station.CategoryID);
                            // Blank names are stored as NULL and others are trimmed; GetStations
                            // reads NULL back as "".
                            ins.Parameters.AddWithValue("@WindowName", string.IsNullOrWhiteSpace(station.WindowName) ? (object)DBNull.Value : station.WindowName.Trim());
                            ins.Parameters.AddWithValue("@PrinterName", string.IsNullOrWhiteSpace(station.PrinterName) ? (object)DBNull.Value : station.PrinterName.Trim());
                            // Flags go to the Bit columns as 1 or 0.
                            ins.Parameters.Add(new MySqlParameter("@IsActive", MySqlDbType.Bit) { Value = station.IsActive ? 1 : 0 });
                            ins.Parameters.Add(new MySqlParameter("@PrintCustomerStub", MySqlDbType.Bit) { Value = station.PrintCustomerStub ? 1 : 0 });
                            ins.Parameters.AddWithValue("@SortOrder", sortToSave);
                            ins.ExecuteNonQuery();
                        }

                        continue;
                    }

                    // On the older schema WindowName and PrintCustomerStub are not stored, so
                    // reading back gives "" and true whatever was passed in.
                    using (var ins = new MySqlCommand(
                        @"INSERT INTO tb_KitchenStation (CategoryID, PrinterName, IsActive, SortOrder)
VALUES (@CategoryID, @PrinterName, @IsActive, @SortOrder)",
                        conn, tx))
                    {
                        ins.Parameters.AddWithValue("@CategoryID", station.CategoryID);
                        ins.Parameters.AddWithValue("@PrinterName", string.IsNullOrWhiteSpace(station.PrinterName) ? (object)DBNull.Value : station.PrinterName.Trim());
                        ins.Parameters.Add(new MySqlParameter("@IsActive", MySqlDbType.Bit) { Value = station.IsActive ? 1 : 0 });
                        ins.Parameters.AddWithValue("@SortOrder", sortToSave);
                        ins.ExecuteNonQuery();
                    }
                }
            });

            // The events are raised only after the transaction call returns, so an exception from
            // it skips them.
            RalveDor.AppSettings.AppEvents.RaisePrintSettingsChanged();
            RalveDor.AppSettings.AppEvents.RaiseSettingsChanged("KitchenDisplay");
        }
    }

    public sealed class RestaurantSettlementResult
    {
        public int InvoiceID { get; set; }

        public string InvoiceCode { get; set; } = "";

        public decimal Net { get; set; }

        /// <summary>
        /// Starts as an empty list, not null, so warnings can be added straight away.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
