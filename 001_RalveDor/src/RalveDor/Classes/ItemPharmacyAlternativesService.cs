/*
 * Finds other pharmacy item units that share the requested item's generic name, with their summed
 * stock balance and price. It flags whether each one matches the target's concentration and the
 * mother medicine's form, and formats each as a single Arabic display line. Find issues one
 * aggregated query and maps each row through converters that turn NULLs into zero, empty text or
 * false. When asked, it then drops out-of-stock rows. BuildDisplayLine ranks a row by its two
 * flags for display.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Store-wide alternatives sharing a pharmaceutical classification with the requested item.
    /// Used when a pharmacy must identify an alternative medicine while a drug is missing.
    /// </summary>
    public sealed class PharmacyAlternative
    {
        public int ItemID { get; set; }
        public int ItemUnitID { get; set; }
        public string ItemName { get; set; }
        public string UnitName { get; set; }
        public string ActiveIngredient { get; set; }
        public string Concentration { get; set; }
        public string PharmaForm { get; set; }
        public string Manufacturer { get; set; }
        public decimal AvailableQty { get; set; }
        public decimal SalePrice { get; set; }
        /// <summary>
        /// Both flags come from SQL comparisons, so a NULL concentration or form on either side
        /// reads as false.
        /// </summary>
        public bool SameConcentration { get; set; }
        public bool SameForm { get; set; }

        /// <summary>
        /// A zero or negative summed balance counts as out of stock.
        /// </summary>
        public bool InStock { get { return AvailableQty > 0m; } }
        /// <summary>
        /// An exact equivalent needs both flags; either flag alone gives a lower tier in
        /// BuildDisplayLine.
        /// </summary>
        public bool IsExactEquivalent { get { return SameConcentration && SameForm; } }
    }

    public static class ItemPharmacyAlternativesService
    {
        public static List<PharmacyAlternative> Find(
            DatabaseAccess db,
            int itemId,
            int storeId = 0,
            bool inStockOnly = false,
            int maxRows = 25)
        {
            var result = new List<PharmacyAlternative>();
            if (db == null || itemId <= 0)
                return result;

            // The store filter is appended inside the stock-movement LEFT JOIN, so it limits which
            // movements are summed, not which candidates are listed. A candidate with no movements
            // in that store still appears, with quantity 0.
            string stockFilter = storeId > 0
                ? " AND m.StoreID = @storeId "
                : string.Empty;

            // Both fragments come from InventoryBalanceSql and are spliced into the SQL text, with
            // m.BaseQty as the quantity column.
            string balanceSum = InventoryBalanceSql.BalanceSum("m.BaseQty");
            string affectsStock = InventoryBalanceSql.AffectsStockClause("m.BaseQty");

            // Candidates share the target's PharmaGenericName but not its unit, and GROUP BY sums
            // all movement rows per unit. SameConcentration and SameForm require a non-empty target
            // concentration and mother form, so two blanks never match. A non-positive maxRows
            // falls back to 25.
            string sql =
                "SELECT cand.ItemID, cand.ItemUnitID, it.Name AS ItemName, un.Name AS UnitName, " +
                "  cand.ActiveIngredient, cand.Concentration, cand.PharmaForm, " +
                "  COALESCE(mh.Name,'') AS Manufacturer, " +
                "  COALESCE(SUM(" + balanceSum + "), 0) AS AvailableQty, cand.SalePrice, " +
                "  (target.Concentration <> '' AND cand.Concentration = target.Concentration) AS SameConcentration, " +
                "  (mother.PharmaForm <> '' AND cand.PharmaForm = mother.PharmaForm) AS SameForm " +
                "FROM pharm_composition target " +
                "INNER JOIN pharm_composition cand " +
                "  ON cand.PharmaGenericName = target.PharmaGenericName AND cand.ItemUnitID <> target.ItemUnitID " +
                "INNER JOIN items it ON it.ItemID = cand.ItemID " +
                "INNER JOIN item_unit un ON un.ItemUnitID = cand.ItemUnitID " +
                "LEFT JOIN manufacturing_house mh ON mh.ManufacturingHouseID = it.pharmManufacturingHouseID " +
                "LEFT JOIN stock_movements m ON m.ItemUnitID = cand.ItemUnitID AND " +
                affectsStock +
                stockFilter +
                " LEFT JOIN pharm_composition mother ON mother.ItemID = it.pharmDosageOfMotherMedID " +
                "WHERE target.ItemID = @itemId AND cand.ItemID IS NOT NULL " +
                "GROUP BY cand.ItemUnitID " +
                "ORDER BY SameConcentration DESC, SameForm DESC, it.Name, un.Name LIMIT " +
                (maxRows > 0 ? maxRows : 25).ToString() + ";";

            // @storeId is added only when the filter text references it, which keeps the
            // parameters and the SQL in step.
            var ps = new List<MySqlParameter>
            {
                new MySqlParameter("@itemId", MySqlDbType.Int32) { Value = itemId }
            };
            if (storeId > 0)
            {
                ps.Add(new MySqlParameter("@storeId", MySqlDbType.Int32) { Value = storeId });
            }

            var data = new DataTable();
            db.GetData(sql, ps.ToArray(), data);

            foreach (DataRow row in data.Rows)
            {
                var item = new PharmacyAlternative
                {
                    ItemID = AsInt(row["ItemID"]),
                    ItemUnitID = AsInt(row["ItemUnitID"]),
                    ItemName = AsText(row["ItemName"]),
                    UnitName = AsText(row["UnitName"]),
                    ActiveIngredient = AsText(row["ActiveIngredient"]),
                    Concentration = AsText(row["Concentration"]),
                    PharmaForm = AsText(row["PharmaForm"]),
                    Manufacturer = AsText(row["Manufacturer"]),
                    AvailableQty = AsDecimal(row["AvailableQty"]),
                    SalePrice = AsDecimal(row["SalePrice"]),
                    SameConcentration = AsBool(row["SameConcentration"]),
                    SameForm = AsBool(row["SameForm"])
                };

                // This filter runs after the query's LIMIT, so with inStockOnly the list can hold
                // fewer than maxRows entries even when more in-stock alternatives exist.
                if (inStockOnly && !item.InStock)
                    continue;

                result.Add(item);
            }

            return result;
        }

        public static string BuildDisplayLine(PharmacyAlternative alternative)
        {
            if (alternative == null)
                return string.Empty;

            // Tiers are checked from strongest to weakest: both flags, concentration only, form
            // only, and then the generic fallback label.
            string tier = alternative.IsExactEquivalent ? "مطابق علمياً"
                : alternative.SameConcentration ? "نفس التركيز"
                : alternative.SameForm ? "نفس الشكل الصيدلي"
                : "نفس المادة الفعالة";

            // Quantity prints with at most one decimal in the current culture, e.g. 12 as "12" and
            // 2.5 as "2.5"; zero or negative stock prints the no-stock text instead.
            string stock = alternative.InStock
                ? "متوفر " + alternative.AvailableQty.ToString("0.#", CultureInfo.CurrentCulture)
                : "لا يوجد مخزون";

            string name = alternative.ItemName + (string.IsNullOrWhiteSpace(alternative.UnitName)
                ? string.Empty
                : " · " + alternative.UnitName);

            string conc = string.IsNullOrWhiteSpace(alternative.Concentration)
                ? string.Empty
                : " (" + alternative.Concentration + ")";

            // Result shape: the item name, a " · " and the unit name when present, the
            // concentration in parentheses when present, then the tier and the stock text, each
            // preceded by " — ".
            return name + conc + " — " + tier + " — " + stock;
        }

        private static int AsInt(object value)
        {
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        private static string AsText(object value)
        {
            // Text values are trimmed, so padded names display without surrounding spaces.
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value).Trim();
        }

        private static decimal AsDecimal(object value)
        {
            return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
        }

        private static bool AsBool(object value)
        {
            // Values that are not bool are read as text: any non-zero number such as 1 or "1.0"
            // gives true, while zero, NULL or blank text gives false.
            if (value == null || value == DBNull.Value)
                return false;
            if (value is bool)
                return (bool)value;

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
                return false;
            text = text.Trim();

            decimal asDecimal;
            if (decimal.TryParse(
                    text,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out asDecimal))
            {
                return asDecimal != 0m;
            }

            // Text that is neither numeric nor a case-insensitive "true" gives false.
            return string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "True", StringComparison.OrdinalIgnoreCase);
        }
    }
}
