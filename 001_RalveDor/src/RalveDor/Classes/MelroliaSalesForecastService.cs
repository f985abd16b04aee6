/*
 * Maps forecast captions to four kinds and fetches one result table per kind from
 * OpsInventoryReports. It then turns the rows into a ForecastSummary of ready-to-show strings.
 * ReadMetadata pulls currency and basis text from the first row. Its BaseCurrencyDisplay can be
 * passed to BuildSummary, which picks a per-kind builder or EmptySummary when there are no rows.
 * BuildCaptions gives placeholder labels before any data exists. GetItemsLookup runs its own query
 * for items sold in the last twelve months, to feed item pickers.
 */
using App;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveDor.Classes
{
    /// <summary>
    /// Service layer for Sales Forecast module.
    /// Decoupled from UI — testable independently.
    /// </summary>
    public sealed class MelroliaSalesForecastService
    {
        /// <summary>Forecast setup captions used by ResolveKind.</summary>
        public const string CaptionMonthly = "تنبؤ شهري";
        public const string CaptionDaily = "تنبؤ يومي";
        public const string CaptionInventory = "تنبؤ بالمخزون";
        public const string CaptionHistorical = "تحليل تاريخي";
        /// <summary>
        /// The array order matches the ForecastKind numbers 0 to 3, so the caption at index i
        /// belongs to kind i.
        /// </summary>
        public static readonly string[] Captions = {
            CaptionMonthly,
            CaptionDaily,
            CaptionInventory,
            CaptionHistorical
        };

        public enum ForecastKind
        {
            Monthly = 0,
            Daily = 1,
            Inventory = 2,
            Historical = 3
        }

        /// <summary>
        /// Matching is exact and ordinal. Any other text, including null or an empty string,
        /// resolves to Historical.
        /// </summary>
        public static ForecastKind ResolveKind(string caption)
        {
            if (caption == CaptionMonthly) return ForecastKind.Monthly;
            if (caption == CaptionDaily) return ForecastKind.Daily;
            if (caption == CaptionInventory) return ForecastKind.Inventory;
            return ForecastKind.Historical;
        }

        /// <summary>
        /// The inverse of ResolveKind. A value outside the four named members also maps to the
        /// historical caption.
        /// </summary>
        public static string KindCaption(ForecastKind kind)
        {
            switch (kind)
            {
                case ForecastKind.Monthly: return CaptionMonthly;
                case ForecastKind.Daily: return CaptionDaily;
                case ForecastKind.Inventory: return CaptionInventory;
                default: return CaptionHistorical;
            }
        }

        /// <summary>
        /// Matches LoadForecast, which does not pass historyMonths for the inventory forecast.
        /// </summary>
        public static bool UsesHistoryMonths(ForecastKind kind)
        {
            return kind != ForecastKind.Inventory;
        }

        /// <summary>
        /// Each kind calls a different report, and the argument order differs. Daily passes storeId
        /// before categoryId, and Inventory passes store, category, then item unit. Historical
        /// looks back from the forecast start: historyMonths 3 with a start on the 1st covers the
        /// three full months before it, ending the day before forecastFrom.
        /// </summary>
        public DataTable LoadForecast(ForecastKind kind,
            DateTime forecastFrom,
            DateTime forecastTo,
            int? itemUnitId,
            int? categoryId,
            int? storeId,
            int historyMonths)
        {
            var svc = new OpsInventoryReports();
            switch (kind)
            {
                case ForecastKind.Monthly:
                    return svc.GetSalesForecast(forecastFrom, forecastTo, itemUnitId, categoryId, storeId, historyMonths);
                case ForecastKind.Daily:
                    return svc.GetDailySalesForecast(forecastFrom, forecastTo, itemUnitId, storeId, categoryId, historyMonths);
                case ForecastKind.Inventory:
                    return svc.GetInventoryForecast(forecastFrom, forecastTo, storeId, categoryId, itemUnitId);
                default:
                    return svc.GetHistoricalSalesAnalysis(
                        forecastFrom.AddMonths(-historyMonths),
                        forecastFrom.AddDays(-1),
                        itemUnitId, categoryId, storeId);
            }
        }

        /// <summary>
        /// Currency/basis metadata from the forecast result (first row).
        /// </summary>
        public sealed class ForecastMetadata
        {
            /// <summary>
            /// Starts as the default base currency so AppendCurrency has a value even when
            /// ReadMetadata is not used.
            /// </summary>
            public string BaseCurrencyDisplay = MelroliaCurrency.DefaultBaseDisplay();
            public string AmountBasisNote = string.Empty;
            public string CurrencyHandlingNote = string.Empty;
            public string DocumentTypesIncluded = string.Empty;

            public string AppendCurrency(string caption)
            {
                return CurrencyFormatter.ComposeLabel(caption, BaseCurrencyDisplay);
            }

            /// <summary>
            /// Blank notes are skipped, and the remaining ones are joined with a spaced pipe. Only
            /// the document types part gets a prefix. If all three are blank, the result is an
            /// empty string.
            /// </summary>
            public string BuildFooterNote()
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(AmountBasisNote))
                    parts.Add(AmountBasisNote);
                if (!string.IsNullOrWhiteSpace(CurrencyHandlingNote))
                    parts.Add(CurrencyHandlingNote);
                if (!string.IsNullOrWhiteSpace(DocumentTypesIncluded))
                    parts.Add("الأنواع: " + DocumentTypesIncluded);
                return string.Join("   |   ", parts);
            }
        }

        /// <summary>
        /// Reads only the first row. Currency is taken from the first listed column that exists and
        /// holds non-blank text. A null or empty table leaves the notes empty and falls back to the
        /// default currency.
        /// </summary>
        public static ForecastMetadata ReadMetadata(DataTable dt)
        {
            var meta = new ForecastMetadata();
            meta.BaseCurrencyDisplay = GetText(dt,
                "BaseCurrencyDisplay", "BaseCurrency", "CurrencyDisplay", "BaseCurrencySymbol");
            meta.AmountBasisNote = GetText(dt, "AmountBasisNote");
            meta.CurrencyHandlingNote = GetText(dt, "CurrencyHandlingNote");
            meta.DocumentTypesIncluded = GetText(dt, "DocumentTypesIncluded");

            if (string.IsNullOrWhiteSpace(meta.BaseCurrencyDisplay))
                meta.BaseCurrencyDisplay = MelroliaCurrency.DefaultBaseDisplay();

            return meta;
        }

        /// <summary>
        /// Columns are tried in the given order. DBNull converts to an empty string and so counts
        /// as blank, letting the next column be tried. The returned text is trimmed.
        /// </summary>
        private static string GetText(DataTable dt, params string[] columns)
        {
            if (dt == null || dt.Rows.Count == 0 || columns == null) return string.Empty;
            foreach (string c in columns)
            {
                if (string.IsNullOrWhiteSpace(c) || !dt.Columns.Contains(c)) continue;
                string val = Convert.ToString(dt.Rows[0][c]);
                if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Every field is display text. A kind that has no meaning for a field fills it with "-".
        /// </summary>
        public sealed class ForecastSummary
        {
            public string TotalForecast = string.Empty;
            public string TotalHistorical = string.Empty;
            public string GrowthRate = string.Empty;
            public string AvgConfidence = string.Empty;
            public string ItemCount = string.Empty;
            public string AvgDaily = string.Empty;
            public string MaxDaily = string.Empty;
            public string MinDaily = string.Empty;
            public string DayCount = string.Empty;
            public string CriticalItems = string.Empty;
            public string ReorderItems = string.Empty;
            public string TotalOrderValue = string.Empty;
        }

        /// <summary>
        /// Produces labels with "-" as the value. Money labels get the currency appended through
        /// the metadata, or the default currency when meta is null.
        /// </summary>
        public static ForecastSummary BuildCaptions(ForecastMetadata meta)
        {
            ForecastMetadata m = meta ?? new ForecastMetadata();
            return new ForecastSummary
            {
                TotalForecast = m.AppendCurrency("إجمالي التنبؤ: -"),
                TotalHistorical = m.AppendCurrency("إجمالي التاريخي: -"),
                GrowthRate = "معدل النمو: -",
                AvgConfidence = "متوسط الثقة: -",
                ItemCount = "عدد الأصناف: -",
                AvgDaily = m.AppendCurrency("متوسط يومي: -"),
                MaxDaily = m.AppendCurrency("أعلى يومي: -"),
                MinDaily = m.AppendCurrency("أقل يومي: -"),
                DayCount = "عدد الأيام: -",
                TotalOrderValue = m.AppendCurrency("إجمالي الطلب: -"),
                ReorderItems = "أصناف لعرعاية: -",
                CriticalItems = "أصناف حرجة: -"
            };
        }

        /// <summary>
        /// A null or row-less table returns EmptySummary for every kind, so the builders below can
        /// assume at least one row.
        /// </summary>
        public static ForecastSummary BuildSummary(DataTable dt,
            ForecastKind kind,
            DateTime forecastFrom,
            DateTime forecastTo,
            string baseCurrencyDisplay)
        {
            if (dt == null || dt.Rows.Count == 0)
            {
                return EmptySummary(baseCurrencyDisplay);
            }

            switch (kind)
            {
                case ForecastKind.Monthly:
                    return BuildMonthlySummary(dt, forecastFrom, forecastTo, baseCurrencyDisplay);
                case ForecastKind.Daily:
                    return BuildDailySummary(dt, baseCurrencyDisplay);
                case ForecastKind.Inventory:
                    return BuildInventorySummary(dt, forecastFrom, forecastTo, baseCurrencyDisplay);
                default:
                    return BuildHistoricalSummary(dt, baseCurrencyDisplay);
            }
        }

        /// <summary>
        /// Money fields show zero with the currency, for example "0.00 " followed by the currency
        /// text. All other fields show "-".
        /// </summary>
        public static ForecastSummary EmptySummary(string baseCurrencyDisplay)
        {
            return new ForecastSummary
            {
                TotalForecast = FormatMoney(0m, baseCurrencyDisplay),
                TotalHistorical = FormatMoney(0m, baseCurrencyDisplay),
                GrowthRate = "-",
                AvgConfidence = "-",
                ItemCount = "-",
                AvgDaily = FormatMoney(0m, baseCurrencyDisplay),
                MaxDaily = FormatMoney(0m, baseCurrencyDisplay),
                MinDaily = FormatMoney(0m, baseCurrencyDisplay),
                DayCount = "-",
                CriticalItems = "-",
                ReorderItems = "-",
                TotalOrderValue = FormatMoney(0m, baseCurrencyDisplay)
            };
        }

        /// <summary>
        /// Confidence and growth are plain averages over rows. AvgDaily here is the total forecast
        /// divided by the row count. For example, rows forecasting 100 and 300 with confidence 80
        /// and 90 give total 400.00, average 200.00 and confidence 85.00%. DayCount is the
        /// inclusive date span with a floor of 1: the 1st to the 31st gives 31, and an end before
        /// the start gives 1.
        /// </summary>
        private static ForecastSummary BuildMonthlySummary(DataTable dt, DateTime forecastFrom,
            DateTime forecastTo, string baseCurrencyDisplay)
        {
            decimal totalForecast = 0m, totalRef = 0m, avgConf = 0m, growthSum = 0m;
            int items = 0;
            foreach (DataRow row in dt.Rows)
            {
                totalForecast += SafeDec(row, "ForecastAmount");
                totalRef += SafeDec(row, "HistoricalAvgAmount");
                avgConf += SafeDec(row, "Confidence");
                growthSum += SafeDec(row, "GrowthPercent");
                items++;
            }
            avgConf = items > 0 ? avgConf / items : 0m;
            growthSum = items > 0 ? growthSum / items : 0m;

            return new ForecastSummary
            {
                TotalForecast = FormatMoney(totalForecast, baseCurrencyDisplay),
                TotalHistorical = FormatMoney(totalRef, baseCurrencyDisplay),
                GrowthRate = growthSum.ToString("N2") + "%",
                AvgConfidence = avgConf.ToString("N2") + "%",
                ItemCount = items.ToString(),
                AvgDaily = items > 0 ? FormatMoney(totalForecast / items, baseCurrencyDisplay) : FormatMoney(0m, baseCurrencyDisplay),
                MaxDaily = "-",
                MinDaily = "-",
                DayCount = Math.Max(1, (forecastTo.Date - forecastFrom.Date).Days + 1).ToString(),
                CriticalItems = "-",
                ReorderItems = "-",
                TotalOrderValue = "-"
            };
        }

        private static ForecastSummary BuildDailySummary(DataTable dt, string baseCurrencyDisplay)
        {
            // max starts at zero, so negative amounts never become the maximum. min only takes
            // positive amounts, and falls back to zero when none exist.
            decimal total = 0m, max = 0m, min = decimal.MaxValue;
            int rows = 0;
            HashSet<DateTime> dates = new HashSet<DateTime>();
            foreach (DataRow row in dt.Rows)
            {
                decimal v = SafeDec(row, "ForecastAmount");
                total += v;
                if (v > max) max = v;
                if (v > 0 && v < min) min = v;
                rows++;
                // Dates are counted only when the ForecastDate column exists and the value is not
                // null. Without them, the average and DayCount are both zero.
                if (dt.Columns.Contains("ForecastDate") && row["ForecastDate"] != DBNull.Value)
                    dates.Add(Convert.ToDateTime(row["ForecastDate"]).Date);
            }
            if (min == decimal.MaxValue) min = 0m;

            // The total is divided by distinct dates, not rows. Amounts of 50 and 70 on one date
            // plus 30 on another give total 150, two days, average 75, max 70 and min 30.
            decimal avgDaily = dates.Count > 0 ? total / dates.Count : 0m;

            return new ForecastSummary
            {
                TotalForecast = FormatMoney(total, baseCurrencyDisplay),
                TotalHistorical = rows.ToString(),
                GrowthRate = dates.Count > 0 ? (total / dates.Count).ToString("N/A") : "-",
                AvgConfidence = ExtractConfidenceRatio(dt),
                ItemCount = dt.DefaultView.ToTable(true, new string[] { "ItemUnitName" }).Rows.Count.ToString(),
                AvgDaily = FormatMoney(avgDaily, baseCurrencyDisplay),
                MaxDaily = FormatMoney(max, baseCurrencyDisplay),
                MinDaily = FormatMoney(min, baseCurrencyDisplay),
                DayCount = dates.Count.ToString(),
                CriticalItems = "-",
                ReorderItems = "-",
                TotalOrderValue = "-"
            };
        }

        private static ForecastSummary BuildInventorySummary(DataTable dt, DateTime forecastFrom,
            DateTime forecastTo, string baseCurrencyDisplay)
        {
            // Status text is compared exactly. Unlike SafeDec, reading StockStatus requires the
            // column to exist.
            int ok = 0, low = 0;
            decimal reorder = 0m;
            foreach (DataRow row in dt.Rows)
            {
                string status = Convert.ToString(row["StockStatus"]);
                if (status == "متوفر") ok++;
                else if (status == "يحتاج طلب" || status == "تحت الحد الأدنى")
                    low++;
                reorder += SafeDec(row, "ReorderValue");
            }

            return new ForecastSummary
            {
                TotalForecast = FormatMoney(reorder, baseCurrencyDisplay),
                TotalHistorical = dt.Rows.Count.ToString(),
                GrowthRate = "-",
                AvgConfidence = "95.0%",
                ItemCount = dt.Rows.Count.ToString(),
                AvgDaily = "-",
                MaxDaily = "-",
                MinDaily = "-",
                DayCount = Math.Max(1, (forecastTo.Date - forecastFrom.Date).Days + 1).ToString(),
                CriticalItems = low.ToString(),
                ReorderItems = low.ToString(),
                TotalOrderValue = FormatMoney(reorder, baseCurrencyDisplay)
            };
        }

        /// <summary>
        /// Growth here compares the two totals, not the per-row percentages. Totals of 1,100
        /// forecast against 1,000 historical give 10.00%, and a zero historical total gives "N/A".
        /// DayCount shows the number of rows.
        /// </summary>
        private static ForecastSummary BuildHistoricalSummary(DataTable dt, string baseCurrencyDisplay)
        {
            decimal totalForecast = 0m, totalRef = 0m, totalGrowth = 0m;
            int items = 0;
            foreach (DataRow row in dt.Rows)
            {
                totalForecast += SafeDec(row, "ForecastAmount");
                totalRef += SafeDec(row, "HistoricalAmount");
                totalGrowth += SafeDec(row, "GrowthPercent");
                items++;
            }
            decimal avgForecast = items > 0 ? totalForecast / items : 0m;

            return new ForecastSummary
            {
                TotalForecast = FormatMoney(totalForecast, baseCurrencyDisplay),
                TotalHistorical = FormatMoney(totalRef, baseCurrencyDisplay),
                GrowthRate = totalRef != 0 ? ((totalForecast - totalRef) / totalRef * 100).ToString("N2") + "%" : "N/A",
                AvgConfidence = "N/A",
                ItemCount = dt.DefaultView.ToTable(true, new string[] { "ItemUnitName" }).Rows.Count.ToString(),
                AvgDaily = FormatMoney(avgForecast, baseCurrencyDisplay),
                MaxDaily = FormatMoney(totalGrowth, baseCurrencyDisplay),
                MinDaily = "-" ,
                DayCount = items.ToString(),
                CriticalItems = "-",
                ReorderItems = "-",
                TotalOrderValue = "-"
            };
        }

        /// <summary>
        /// Any label other than the first two, including blank or null, is counted as low. The
        /// result lists the counts for all three levels.
        /// </summary>
        public static string ExtractConfidenceRatio(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0 || !dt.Columns.Contains("ConfidenceLevel"))
                return "-";
            int high = 0, medium = 0, low = 0;
            foreach (DataRow row in dt.Rows)
            {
                string c = Convert.ToString(row["ConfidenceLevel"]);
                if (c == "عالية") high++;
                else if (c == "متوسطة") medium++;
                else low++;
            }
            return "عالية:" + high + " متوسطة:" + medium + " منخفضة:" + low;
        }

        /// <summary>
        /// N2 groups thousands and keeps two decimals in the current culture, so 1234.5 shows as
        /// "1,234.50" followed by the currency under an en-US style culture.
        /// </summary>
        public static string FormatMoney(decimal amount, string baseCurrencyDisplay)
        {
            return string.Format("{0:N2} {1}", amount, baseCurrencyDisplay);
        }

        /// <summary>
        /// A missing column, null or DBNull gives zero. Text that is not numeric makes
        /// Convert.ToDecimal throw.
        /// </summary>
        public static decimal SafeDec(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName))
                return 0m;
            object val = row[columnName];
            if (val == null || val == DBNull.Value) return 0m;
            return Convert.ToDecimal(val);
        }

        /// <summary>
        /// Lookup items with actual data for the given filter context.
        /// </summary>
        public DataTable GetItemsLookup(int? storeId, int? categoryId, string textLike)
        {
            // A missing filter becomes DBNull, which switches off its "IS NULL OR" condition. No %
            // is added to textLike, so the caller supplies any wildcards; without them only whole
            // names match.
            var dt = new DataTable("ForecastItemsLookup");
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@StoreId", MySqlDbType.Int32) { Value = storeId.HasValue ? (object)storeId.Value : DBNull.Value },
                new MySqlParameter("@CategoryId", MySqlDbType.Int32) { Value = categoryId.HasValue ? (object)categoryId.Value : DBNull.Value },
                new MySqlParameter("@TextLike", MySqlDbType.VarChar) {
                    Value = !string.IsNullOrWhiteSpace(textLike) ? (object)textLike : DBNull.Value
                }
            };

            // The unit comes from UnitId2 when set, else UnitId1. Only document types 23 and 25 in
            // the last twelve months, measured from the server's current date, are included.
            // DISTINCT collapses repeat sales, and the list is capped at 1000 rows.
            string sql = @"
SELECT DISTINCT
    ui.ItemUnitId,
    concat(i.ItemName,' - ',ii.UnitName) AS ItemDisplay,
    i.ItemName,
    ii.UnitName AS UnitName
FROM stockitemcards sic
INNER JOIN itemsinfo i ON i.ItemId = sic.FItemNo
INNER JOIN itemunits ui
    ON ui.ItemId = i.ItemId
   AND ui.UnitId = COALESCE(sic.UnitId2, sic.UnitId1)
LEFT JOIN units ii ON ii.UnitId = ui.UnitId
WHERE sic.DocumentTypeId IN (23, 25)
  AND DATE(sic.InvoiceDate) >= DATE_SUB(CURDATE(), INTERVAL 12 MONTH)
  AND (@StoreId IS NULL OR sic.StoreId = @StoreId)
  AND (@CategoryId IS NULL OR i.CategoryNo = @CategoryId)
  AND (@TextLike IS NULL OR i.ItemName LIKE @TextLike OR ii.UnitName LIKE @TextLike)
ORDER BY i.ItemName, ii.UnitName
LIMIT 1000;";

            var db = new DatabaseAccess();
            db.GetData(sql, parameters.ToArray(), dt);
            return dt;
        }
    }

    /// <summary>Currency names the forecasts show.</summary>
    public static class MelroliaCurrency
    {
        /// <summary>The base currency as money prints show it.</summary>
        public static string DefaultBaseDisplay() => MoneyPrintFormat.Base().CurrencyDisplay;
    }
}
