using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Replenishment
{
    /// <summary>
    /// Per-run ABC/XYZ classification engine.
    ///
    /// ABC — by consumption value: sort the items descending, walk the
    /// cumulative-share curve, and assign
    ///   <c>A</c> while cumulative &lt; 80%, <c>B</c> while cumulative &lt; 95%,
    ///   <c>C</c> for the remainder.
    ///
    /// XYZ — by demand variation: <c>StdDev(monthly) / Mean(monthly)</c>:
    /// <c>X  &lt;=  0.50</c>, <c>Y  &lt;=  1.00</c>, <c>Z</c> above.
    /// Mean/Std are computed over at least <c>WindowDays/30</c> monthly buckets;
    /// months missing from an item's buckets count as 0.
    /// </summary>
    public class ReplenishmentClassificationService
    {
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// ABC cumulative-share thresholds (0.8 and 0.95).
        /// </summary>
        public const decimal AbcThresholdA = 0.80m;
        public const decimal AbcThresholdB = 0.95m;

        /// <summary>
        /// XYZ variation thresholds (0.50 and 1.00).
        /// </summary>
        public const decimal XyzThresholdX = 0.50m;
        public const decimal XyzThresholdY = 1.00m;

        public sealed class ItemClass
        {
            public int ItemUnitID;
            public decimal ConsumptionValue;
            public decimal CumulativeShare;
            public decimal Variation;
            public int ActiveMonths;
            public string Abc = "C";
            public string Xyz = "Z";
            /// <summary>
            /// Per-item seasonality weight; defaults to <c>1m</c>.
            /// </summary>
            public decimal SeasonalityIndex = 1m;
        }

        /// <summary>Display label for an ABC class code.</summary>
        public static string AbcName(string abc)
        {
            // Exact, case-sensitive match. Any other code, including empty, gets the C label.
            if (abc == "A") return Localization2.UiStrings.AbcClassALabel();
            if (abc == "B") return Localization2.UiStrings.AbcClassBLabel();
            return Localization2.UiStrings.AbcClassCLabel();
        }

        /// <summary>Display label for an XYZ class code.</summary>
        public static string XyzName(string xyz)
        {
            if (xyz == "X") return Localization2.UiStrings.XyzClassXLabel();
            if (xyz == "Y") return Localization2.UiStrings.XyzClassYLabel();
            return Localization2.UiStrings.XyzClassZLabel();
        }

        /// <summary>Short label for an ABC class code; empty for an unknown code.</summary>
        public static string AbcShortName(string abc)
        {
            var code = (abc ?? string.Empty).Trim().ToUpperInvariant();
            switch (code)
            {
                case "A": return Localization2.UiStrings.AbcClassAShortLabel();
                case "B": return Localization2.UiStrings.AbcClassBShortLabel();
                case "C": return Localization2.UiStrings.AbcClassCShortLabel();
                default: return string.Empty;
            }
        }

        /// <summary>Short label for an XYZ class code; empty for an unknown code.</summary>
        public static string XyzShortName(string xyz)
        {
            var code = (xyz ?? string.Empty).Trim().ToUpperInvariant();
            switch (code)
            {
                case "X": return Localization2.UiStrings.XyzClassXShortLabel();
                case "Y": return Localization2.UiStrings.XyzClassYShortLabel();
                case "Z": return Localization2.UiStrings.XyzClassZShortLabel();
                default: return string.Empty;
            }
        }

        /// <summary>Action advice for an ABC/XYZ combination.</summary>
        public static string Advice(string abc, string xyz)
        {
            // Order matters: AX and AZ are tested before the general A advice, and CZ before the
            // general C advice. B items always get AdviceOther.
            if (abc == "A" && xyz == "X") return Localization2.UiStrings.AdviceClassAX();
            if (abc == "A" && xyz == "Z") return Localization2.UiStrings.AdviceClassAZ();
            if (abc == "A") return Localization2.UiStrings.AdviceClassA();
            if (abc == "C" && xyz == "Z") return Localization2.UiStrings.AdviceClassCZ();
            if (abc == "C") return Localization2.UiStrings.AdviceClassC();
            return Localization2.UiStrings.AdviceOther();
        }

        /// <summary>
        /// Computes the consumption-value Pareto and monthly demand variation for
        /// every item over the last <paramref name="windowDays"/> (at least 30) and
        /// returns the <c>ItemClass</c> per item.
        /// </summary>
        public Dictionary<int, ItemClass> Classify(int windowDays)
        {
            // A window under 30 days is raised to 30, so at least one monthly bucket is expected.
            if (windowDays < 30) windowDays = 30;
            var scope = MelroliaReplenishment.ConsumptionScopeSql("");
            var qty = MelroliaReplenishment.ConsumptionQtySql("", "");
            var unitValue = MelroliaReplenishment.ConsumptionUnitValueSql("");
            // Monthly bucket × item rows.
            var sql =
                "SELECT iu.ID AS ItemUnitID, " +
                "       DATE_FORMAT(s.stock_date,'%Y-%m') AS YM, " +
                "       SUM(" + qty + ") AS MonthUnitQty, " +
                "       SUM((" + qty + ") * " + unitValue + ") AS MonthQty " +
                "FROM stocks s " +
                "JOIN item_units iu ON iu.ID=s.ItemUnitID " +
                "JOIN items ih ON ih.ItemHeaderID=s.ItemHeaderID " +
                "WHERE s.stock_date >= DATE_SUB(CURDATE(), INTERVAL @windowDays DAY) " +
                scope + " " +
                "GROUP BY iu.ID, DATE_FORMAT(s.stock_date,'%Y-%m') " +
                "ORDER BY iu.ID, YM";

            var dt = new DataTable();
            _db.GetData(sql, new[] { new MySqlParameter("@windowDays", windowDays) }, dt);

            // Collect value total and monthly quantity buckets per item.
            var annualByItem = new Dictionary<int, decimal>();
            var bucketsByItem = new Dictionary<int, List<decimal>>();
            foreach (DataRow r in dt.Rows)
            {
                var id = Convert.ToInt32(r["ItemUnitID"]);
                var val = r["MonthQty"] == DBNull.Value ? 0m : Convert.ToDecimal(r["MonthQty"]);
                var q = r["MonthUnitQty"] == DBNull.Value ? 0m : Convert.ToDecimal(r["MonthUnitQty"]);
                // Totals the value column (quantity × unit value) over the whole window, not a
                // year unless windowDays is 365. XYZ uses the unit quantities instead.
                annualByItem[id] = annualByItem.TryGetValue(id, out var prev) ? prev + val : val;
                if (!bucketsByItem.TryGetValue(id, out var bl))
                {
                    bl = new List<decimal>();
                    bucketsByItem[id] = bl;
                }
                bl.Add(q);
            }

            // ABC by cumulative value share (descending).
            var result = new Dictionary<int, ItemClass>();
            var total = 0m;
            foreach (var kv in annualByItem) total += kv.Value;
            var sorted = new List<KeyValuePair<int, decimal>>(annualByItem);
            // Items with equal value have no fixed order, so tied items at a threshold may land in
            // different classes between runs.
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var cumul = 0m;
            // windowDays/30 rounded down, so 365 gives 12. Calendar-month grouping can return one
            // bucket more than this, and Variation takes the larger count so none is dropped.
            var bucketCount = Math.Max(1, windowDays / 30);
            foreach (var kv in sorted)
            {
                // When the total is 0, prev and share are both 1, so every item is graded C.
                var prev = total > 0m ? cumul / total : 1m;
                cumul += kv.Value;
                var share = total > 0m ? cumul / total : 1m;
                var ic = new ItemClass
                {
                    ItemUnitID = kv.Key,
                    ConsumptionValue = kv.Value,
                    CumulativeShare = Math.Round(share, 4)
                };
                // Uses the share before this item is added, so the item that crosses 80% still
                // gets A. With values 50, 30, 15 and 5, the shares before are 0, 0.5, 0.8 and
                // 0.95, giving A, A, B and C. The stored CumulativeShare values are 0.5, 0.8, 0.95
                // and 1.0.
                ic.Abc = (prev < AbcThresholdA) ? "A"
                       : (prev < AbcThresholdB) ? "B"
                       : "C";
                var itemBuckets = bucketsByItem.TryGetValue(kv.Key, out var b) ? b : null;
                // Counts the months that had any stock rows in the window.
                ic.ActiveMonths = itemBuckets == null ? 0 : itemBuckets.Count;
                ic.Variation = Variation(itemBuckets, bucketCount);
                ic.Xyz = (ic.Variation <= XyzThresholdX) ? "X"
                       : (ic.Variation <= XyzThresholdY) ? "Y"
                       : "Z";
                result[kv.Key] = ic;
            }
            return result;
        }

        private static decimal Variation(List<decimal> buckets, int bucketCount)
        {
            if (buckets == null || buckets.Count == 0) return 99m; // graded as Z
            // Population deviation over n months, with absent months counted as 0. For 12 expected
            // months and 3 months of 10: mean 2.5, squared deviations 3×56.25 + 9×6.25 = 225,
            // divided by 12 = 18.75, sqrt ≈ 4.33, divided by 2.5 ≈ 1.73, graded Z.
            var n = Math.Max(buckets.Count, bucketCount);
            decimal sum = 0m;
            foreach (var v in buckets) sum += v;
            var mean = sum / n;
            // A zero or negative mean returns the same 99 sentinel, graded Z.
            if (mean <= 0m) return 99m;
            double sq = 0;
            foreach (var v in buckets) sq += Math.Pow((double)(v - mean), 2);
            sq += (n - buckets.Count) * Math.Pow((double)mean, 2); // missing months read as 0
            sq /= n;
            return Math.Round((decimal)Math.Sqrt(sq) / mean, 4);
        }

        /// <summary>
        /// Monthly consumption matrix over <paramref name="months"/> (at least 6).
        /// </summary>
        public DataTable GetSeasonality(int months = 24)
        {
            return QueryMonthlyMatrix(months, 0);
        }

        /// <summary>
        /// Per-item seasonality index for calendar month
        /// <paramref name="arrivalMonth"/> (1-12) over <paramref name="months"/>;
        /// empty for an invalid month.
        /// </summary>
        public Dictionary<int, decimal> GetArrivalMonthSeasonality(int arrivalMonth, int months = 24)
        {
            var result = new Dictionary<int, decimal>();
            if (arrivalMonth < 1 || arrivalMonth > 12) return result;
            var dt = QueryMonthlyMatrix(months, arrivalMonth);
            foreach (DataRow r in dt.Rows)
            {
                // Items with NULL seasonality get no entry in the result.
                if (r["Seasonality"] != DBNull.Value) result[Convert.ToInt32(r["ItemUnitID"])] = Convert.ToDecimal(r["Seasonality"]);
            }
            return result;
        }

        private DataTable QueryMonthlyMatrix(int months, int arrivalMonth)
        {
            // Raised to at least 6 months. An arrivalMonth of 0, as GetSeasonality passes, adds no
            // month filter.
            if (months < 6) months = 6;
            var scope = MelroliaReplenishment.ConsumptionScopeSql("");
            var qty = MelroliaReplenishment.ConsumptionQtySql("", "");
            var monthFilter = arrivalMonth >= 1 && arrivalMonth <= 12
                ? Localization2.UiStrings.SeasonalityMonthFilterSql()
                : Localization2.UiStrings.EmptyValueText();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(Localization2.UiStrings.SeasonalityMonthsParameter(), months)
            };
            // The month parameter is added only when the month filter is part of the SQL.
            if (monthFilter != Localization2.UiStrings.EmptyValueText())
            {
                parameters.Add(new MySqlParameter(Localization2.UiStrings.SeasonalityMonthParameter(), arrivalMonth));
            }
            var dt = new DataTable();
            _db.GetData(
                Localization2.UiStrings.SeasonalitySqlSelect() + qty +
                Localization2.UiStrings.SeasonalitySqlFrom() + scope +
                Localization2.UiStrings.SeasonalitySqlGroup() + monthFilter +
                Localization2.UiStrings.SeasonalitySqlOrder(),
                parameters.ToArray(), dt);
            return dt;
        }
    }
}
