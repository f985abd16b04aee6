/*
 * Builds SQL text for stock balances from the invoices table by summing a signed quantity over
 * rows where includes_in_store = 1. AliasPrefix feeds AffectsStockClause and SignedQty, SignedQty
 * feeds BalanceSum, and both query builders call BalanceSum unaliased. Callers must bind @w, plus
 * @c for the scalar query.
 */
using System;

namespace RalveDor.Classes
{
    /// <summary>Per-commodity × warehouse balance: SUM of signed quantity while includes_in_store = 1</summary>
    public static class InventoryBalanceSql
    {
        public static int InCode => 1;
        public static int OutCode => 0;

        /// <summary>
        /// Normalizes the alias so "f", " f " and "f." all yield "f."; null or whitespace yields
        /// empty, leaving columns unqualified.
        /// </summary>
        private static string AliasPrefix(string alias)
        {
            if (!string.IsNullOrWhiteSpace(alias))
                return alias.Trim().TrimEnd('.') + ".";
            return string.Empty;
        }

        /// <summary>SQL fragment: affect available balance only when stock-affecting (e.g. <c>f.includes_in_store = 1</c>).</summary>
        public static string AffectsStockClause(string tableAlias = null)
        {
            var p = AliasPrefix(tableAlias);
            return p + "includes_in_store = 1";
        }

        public static string SignedQty(string tableAlias = null)
        {
            var p = AliasPrefix(tableAlias);
            // With alias "f": "CASE WHEN f.in_out = 1 THEN f.quantity WHEN f.in_out = 0 THEN
            // -f.quantity ELSE 0 END"; any other in_out adds nothing.
            return "CASE WHEN " + p + "in_out = " + InCode + " THEN " + p + "quantity" +
                   " WHEN " + p + "in_out = " + OutCode + " THEN -" + p + "quantity" +
                   " ELSE 0 END";
        }

        public static string BalanceSum(string tableAlias = null)
        {
            return "SUM(" + SignedQty(tableAlias) + ")";
        }

        /// <summary>Available balance for a commodity in a warehouse (lock on invoice rows when forUpdate).</summary>
        public static string ScalarForUnitStore(bool forUpdate)
        {
            // COALESCE turns the NULL SUM from no matching rows into 0; FOR UPDATE goes before the
            // final semicolon.
            return "SELECT COALESCE(" + BalanceSum(null) + ", 0)" + Environment.NewLine +
                   "FROM invoices" + Environment.NewLine +
                   "WHERE commodity_id = @c AND store_id = @w" + Environment.NewLine +
                   "  AND " + AffectsStockClause(null) +
                   (forUpdate ? Environment.NewLine + "FOR UPDATE" : string.Empty) + ";";
        }

        /// <summary>Subtotal per commodity in a warehouse.</summary>
        public static string GroupedByUnitForStore(bool forUpdate)
        {
            // A commodity with no stock-affecting rows gets no result row, not a zero.
            return "SELECT commodity_id, " + BalanceSum(null) + " AS qty_sum" + Environment.NewLine +
                   "FROM invoices" + Environment.NewLine +
                   "WHERE store_id = @w" + Environment.NewLine +
                   "  AND " + AffectsStockClause(null) + Environment.NewLine +
                   "GROUP BY commodity_id" +
                   (forUpdate ? Environment.NewLine + "FOR UPDATE" : string.Empty) + ";";
        }
    }
}
