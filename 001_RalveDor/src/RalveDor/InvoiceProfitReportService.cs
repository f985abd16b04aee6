/*
 * Builds a per-line profit table for sales, sale-return and service-sale invoices. CreateTable
 * defines the schema. AddLine copies one source line into it, removes VAT from price, discount and
 * line total when prices include tax, and stores the line profit. FillMissingItemCodes then fills
 * blank item codes from the item table in a single query. Sale returns carry negated profit. The
 * private getters turn missing columns and DBNull into defaults, so source rows need not have
 * every column.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>Line-level invoice profit for sales (1), sales return (3) and service sale (7) grid popups.</summary>
    public static class InvoiceProfitReportService
    {
        /// <summary>
        /// Name of the profit column, written by CreateTable and AddLine and available to callers
        /// that read the grid.
        /// </summary>
        public const string ColumnProfit = "ItemProfit";

        /// <summary>
        /// Gate for the profit popup; other types should get the DescribeUnsupported message
        /// instead.
        /// </summary>
        public static bool SupportsProfit(int invoiceType)
        {
            return invoiceType == InvoiceTypePolicy.Sale || invoiceType == InvoiceTypePolicy.SaleReturn || invoiceType == InvoiceTypePolicy.ServiceSale;
        }

        /// <summary>
        /// Only sale returns reverse: their profit is negated and they get the returned-profit
        /// title.
        /// </summary>
        public static bool ReversesProfit(int invoiceType)
        {
            return invoiceType == InvoiceTypePolicy.SaleReturn;
        }

        public static string DescribeUnsupported(int invoiceType)
        {
            return AppStrings.Profit.UnsupportedInvoiceType(
                InvoiceAccountNaturePolicy.InvoiceTypeName(invoiceType));
        }

        /// <summary>
        /// Example: a caption "INV-7" gives "&lt;label&gt; — INV-7"; a blank or null caption gives
        /// the label alone.
        /// </summary>
        public static string BuildScreenTitle(int invoiceType, string invoiceCaption)
        {
            var label = ReversesProfit(invoiceType)
                ? AppStrings.Profit.ReturnedProfitTitle
                : AppStrings.Profit.ItemProfitTitle;

            if (!string.IsNullOrWhiteSpace(invoiceCaption))
                return label + " — " + invoiceCaption;

            return label;
        }

        /// <summary>
        /// AddLine writes each of these columns by name, so a rename here must be matched there.
        /// </summary>
        public static DataTable CreateTable()
        {
            return new DataTable("InvoiceProfit")
            {
                Columns =
                {
                    { "UnitID", typeof(int) },
                    { "ItemID", typeof(int) },
                    { "ItemName", typeof(string) },
                    { "ItemCode", typeof(string) },
                    { "UnitName", typeof(string) },
                    { "UnitCode", typeof(string) },
                    { "ItemCost", typeof(decimal) },
                    { "ItemPrice", typeof(decimal) },
                    { "ItemQty", typeof(decimal) },
                    { "LineTotal", typeof(decimal) },
                    { "Discount", typeof(decimal) },
                    { "TotalCost", typeof(decimal) },
                    { ColumnProfit, typeof(decimal) },
                    { "IsGift", typeof(bool) }
                }
            };
        }

        /// <summary>
        /// Returns the divisor that strips VAT from tax-inclusive amounts: a 15% rate gives 1.15.
        /// It returns 1, meaning no change, when prices exclude tax, no rates are supplied, the key
        /// is absent or the rate is zero or negative. AddLine passes the line's ItemID as the key,
        /// so the dictionary must be keyed the same way.
        /// </summary>
        public static decimal ResolveInclusiveFactor(
            bool netInclusivePrices,
            IDictionary<int, decimal> vatRates,
            int itemUnitId)
        {
            if (!netInclusivePrices || vatRates == null)
                return 1m;

            if (!vatRates.TryGetValue(itemUnitId, out var vat) || vat <= 0m)
                return 1m;

            return 1m + (vat / 100m);
        }

        /// <summary>
        /// Profit is (net price − cost) × quantity − net discount; cost is never divided. Example:
        /// price 115, factor 1.15 → 100; discount 11.5 → 10; cost 80, quantity 2 → (100 − 80) × 2 −
        /// 10 = 30, or −30 for a sale return. Gift lines are always 0.
        /// </summary>
        public static decimal ComputeLineProfit(
            decimal unitPrice,
            decimal unitCost,
            decimal quantity,
            decimal lineDiscount,
            bool isGift,
            int invoiceType,
            decimal inclusiveFactor)
        {
            if (isGift)
                return 0m;

            // A factor of 1 changes nothing, and a zero or negative factor is ignored rather than
            // divided by.
            if (inclusiveFactor > 0m && inclusiveFactor != 1m)
            {
                unitPrice = unitPrice / inclusiveFactor;
                lineDiscount = lineDiscount / inclusiveFactor;
            }

            var profit = ((unitPrice - unitCost) * quantity) - lineDiscount;
            // The value is rounded before negation, so a return's value is the exact negative of
            // the rounded figure.
            profit = MelroliaDecimalPrecision.RoundMoney(profit);

            return ReversesProfit(invoiceType) ? -profit : profit;
        }

        /// <summary>
        /// Nothing happens when either row is null. The shown price, discount and line total are
        /// divided by the factor and rounded, but profit is computed from the unrounded source
        /// values, so it can differ by a rounding step from a figure worked out from the shown
        /// columns. ItemCost and TotalCost are copied unchanged.
        /// </summary>
        public static void AddLine(
            DataTable target,
            DataRow source,
            int invoiceType,
            bool netInclusivePrices,
            IDictionary<int, decimal> vatRates)
        {
            if (target == null || source == null)
                return;

            var itemId = GetInt(source, "ItemID");
            var inclusiveFactor = ResolveInclusiveFactor(netInclusivePrices, vatRates, itemId);

            var price = GetDecimal(source, "ItemPrice");
            var unitCost = GetDecimal(source, "ItemCost");
            var quantity = GetDecimal(source, "ItemQty");
            var lineDiscount = GetDecimal(source, "Discount");
            var lineTotal = GetDecimal(source, "LineTotal");
            var isGift = GetBool(source, "IsGift");

            var row = target.NewRow();
            row["UnitID"] = GetInt(source, "UnitID");
            row["ItemID"] = itemId;
            row["ItemName"] = GetString(source, "ItemName");
            row["ItemCode"] = GetString(source, "ItemCode");
            row["UnitName"] = GetString(source, "UnitName");
            row["UnitCode"] = GetString(source, "UnitCode");
            row["ItemCost"] = unitCost;
            row["ItemQty"] = quantity;
            row["TotalCost"] = GetDecimal(source, "TotalCost");
            row["IsGift"] = isGift;
            row["ItemPrice"] = inclusiveFactor != 1m
                ? MelroliaDecimalPrecision.RoundMoney(price / inclusiveFactor)
                : price;
            row["Discount"] = inclusiveFactor != 1m
                ? MelroliaDecimalPrecision.RoundMoney(lineDiscount / inclusiveFactor)
                : lineDiscount;
            row["LineTotal"] = inclusiveFactor != 1m
                ? MelroliaDecimalPrecision.RoundMoney(lineTotal / inclusiveFactor)
                : lineTotal;
            // Raw price and discount are passed on purpose, because ComputeLineProfit applies the
            // factor itself; passing the divided values would remove VAT twice.
            row[ColumnProfit] = ComputeLineProfit(
                price,
                unitCost,
                quantity,
                lineDiscount,
                isGift,
                invoiceType,
                inclusiveFactor);

            target.Rows.Add(row);
        }

        /// <summary>
        /// Works in two passes over live rows. The first collects distinct positive ItemIDs whose
        /// code is blank, a single query fetches their codes, and the second pass writes them back.
        /// </summary>
        public static void FillMissingItemCodes(DataTable target)
        {
            if (target == null || !target.Columns.Contains("ItemCode") || !target.Columns.Contains("ItemID"))
                return;

            var missing = new HashSet<int>();
            foreach (DataRow row in target.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                if (!string.IsNullOrWhiteSpace(GetString(row, "ItemCode")))
                    continue;

                var itemId = GetInt(row, "ItemID");
                if (itemId > 0)
                    missing.Add(itemId);
            }

            // No database round trip happens when every code is present.
            if (missing.Count == 0)
                return;

            var codesById = new Dictionary<int, string>();
            try
            {
                var names = new List<string>();
                var parameters = new List<MySqlParameter>();
                foreach (var itemId in missing)
                {
                    // Each id gets its own parameter (@itemId0, @itemId1, …) so values never enter
                    // the SQL text; the invariant culture keeps the suffix digits ASCII.
                    var paramName = "@itemId" + parameters.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    names.Add(paramName);
                    parameters.Add(new MySqlParameter(paramName, MySqlDbType.Int32) { Value = itemId });
                }

                // COALESCE turns a NULL code into '', which the second pass treats as still
                // missing and skips.
                var sql = "SELECT ItemID, COALESCE(ItemCode, '') AS ItemCode FROM item WHERE ItemID IN (" + string.Join(",", names) + ")";
                var db = new DatabaseAccess();
                var lookup = db.GetData(sql, parameters.ToArray());
                if (lookup != null)
                {
                    // A duplicate ItemID in the result simply overwrites the earlier entry.
                    foreach (DataRow row in lookup.Rows)
                        codesById[GetInt(row, "ItemID")] = GetString(row, "ItemCode");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the table is left untouched; the exception is not
                // rethrown.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "FillMissingItemCodes");
                return;
            }

            foreach (DataRow row in target.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                // Codes already present are rechecked and never overwritten.
                if (!string.IsNullOrWhiteSpace(GetString(row, "ItemCode")))
                    continue;

                var itemId = GetInt(row, "ItemID");
                if (!codesById.TryGetValue(itemId, out var code) || string.IsNullOrWhiteSpace(code))
                    continue;

                row["ItemCode"] = code;
            }
        }

        /// <summary>
        /// These getters return 0, false or an empty string for a missing column or DBNull.
        /// Conversion of a non-convertible value still throws.
        /// </summary>
        private static decimal GetDecimal(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0m;
            return MelroliaDecimalPrecision.ToDecimalOrZero(row[column]);
        }

        private static int GetInt(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0;
            return Convert.ToInt32(row[column]);
        }

        private static string GetString(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return string.Empty;
            return Convert.ToString(row[column]);
        }

        private static bool GetBool(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return false;
            return Convert.ToBoolean(row[column]);
        }
    }
}
