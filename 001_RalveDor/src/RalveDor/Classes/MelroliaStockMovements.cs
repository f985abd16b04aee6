using System;

namespace RalveDor.Classes
{
    /// <summary>
    /// Shared SQL fragments for stock movement rows: which rows really affect
    /// stock, the signed quantity of a row, and the on-hand aggregates built
    /// from them.
    /// </summary>
    public static class MelroliaStockMovements
    {
        public const int TransTypeIn = 1;
        /// <summary>
        /// Also the left operand in SignedQtySql, where "0 - qty" negates; any TransType other than
        /// 1 counts as out.
        /// </summary>
        public const int TransTypeOut = 0;

        /// <summary>Display label for a raw TransType value (0/1), robust to any other value.</summary>
        public static string TransTypeName(int transType)
        {
            if (transType == 1) return "وارد";
            if (transType == 0) return "منصرف";
            return string.Empty;
        }

        /// <summary>
        /// SQL boolean expression that is TRUE only for rows which really change stock.
        /// <para>
        /// <paramref name="alias"/> is the table alias the column is qualified
        /// with, e.g. "sl." (the trailing dot is added when missing). Pass
        /// string.Empty when no alias is needed.
        /// </para>
        /// </summary>
        public static string AffectsStockClause(string alias = "")
        {
            string a = NormalizeAlias(alias);
            // Opening-balance rows never count. Other rows count when CostChange is 0 or any
            // quantity column is nonzero, so cost-only adjustments are left out; a NULL CostChange
            // counts only with a nonzero quantity.
            return
                "(" +
                "COALESCE(" + a + "IsOpeningBalance,0) = 0" +
                " AND (" + a + "CostChange = 0" +
                " OR COALESCE(" + a + "CreditQuantity,0) <> 0" +
                " OR COALESCE(" + a + "DebitQuantity,0)  <> 0" +
                " OR COALESCE(" + a + "BulkCreditQuantity,0) <> 0" +
                " OR COALESCE(" + a + "BulkDebitQuantity,0)  <> 0)" +
                ")";
        }

        /// <summary>
        /// SQL expression: +quantity for an "in" row, -quantity otherwise.
        /// <paramref name="quantityColumn"/> selects which quantity column to use.
        /// <para>
        /// <paramref name="alias"/> is the table alias the columns are qualified
        /// with, e.g. "sl.".
        /// </para>
        /// </summary>
        public static string SignedQtySql(string alias = "", string quantityColumn = "Quantity")
        {
            string a = NormalizeAlias(alias);
            // quantityColumn is spliced into the SQL text inside backticks, so only column names
            // belong here.
            string qty = a + "`" + quantityColumn + "`";
            // E.g. TransType 1 with quantity 5 gives 5; any other TransType gives 0 - 5 = -5.
            return "(CASE WHEN " + a + "TransType = " + TransTypeIn +
                   " THEN " + qty + " ELSE " + TransTypeOut + " - " + qty + " END)";
        }

        /// <summary>
        /// SQL expression returning on-hand quantity: the signed movement quantity
        /// summed over the rows that really affect stock.
        /// </summary>
        public static string OnHandExpr(string alias = "", string quantityColumn = "Quantity")
        {
            // Needs an @itemID parameter; with no matching rows SUM yields NULL, which
            // OnHandExprZeroed turns into 0. Rounded to 3 decimals.
            string a = NormalizeAlias(alias);
            return
                "(SELECT ROUND(SUM(CASE WHEN " + AffectsStockClause(alias) +
                " THEN " + SignedQtySql(alias, quantityColumn) +
                " ELSE 0 END), 3) FROM StockLedger" + (a.Length > 0 ? " " + a.TrimEnd('.') : string.Empty) +
                " WHERE " + a + "ItemID = @itemID)";
        }

        /// <summary>
        /// Same aggregate as <see cref="OnHandExpr"/>, wrapped so that a missing
        /// result reads as zero.
        /// </summary>
        public static string OnHandExprZeroed(string alias = "", string quantityColumn = "Quantity")
        {
            return "(COALESCE(" + OnHandExpr(alias, quantityColumn) + ", 0))";
        }

        /// <summary>
        /// Batched on-hand aggregate built around <see cref="SignedQtySql"/>,
        /// computed for many (store, item) pairs in one statement.
        /// </summary>
        public static string BatchOnHandExpr(string alias = "", string quantityColumn = "Quantity")
        {
            // The list parameters are JSON array bodies without brackets, which CONCAT adds. The
            // ledger subquery is aliased sl, so alias must be "sl." or empty.
            return "(SELECT results.StockQuantity" +
                   " FROM Stocks st" +
                   " INNER JOIN Items I ON I.ItemID = st.ItemID" +
                   " INNER JOIN (SELECT ROUND(SUM(" + SignedQtySql(alias, quantityColumn) + "), 3) StockQuantity, " +
                   "sl.StoreID StockID, sl.ItemID" +
                   " FROM StockLedger sl" +
                   " WHERE (sl.StoreID, sl.ItemID) MEMBER OF (CONCAT('[', @itemResults, ']'))" +
                   " AND (!sl.LocationID OR (sl.LocationID, sl.StoreID) MEMBER OF (CONCAT('[', @itemResultsLocations, ']')))" +
                   " AND (!sl.Unit OR (sl.Unit, sl.ItemID) MEMBER OF (CONCAT('[', @itemResultsUnits, ']')))" +
                   " AND (sl.TransDate,sl.Unit) MEMBER OF (CONCAT('[', @itemResultsDates, ']')) AND sl.DeletedAt IS NULL" +
                   " GROUP BY StockID, sl.ItemID) results" +
                   " ON results.StockID =  st.StoreID" +
                   " AND results.ItemID =  st.ItemID" +
                   " WHERE I.StockControl = 1" +
                   " AND (st.StoreID, st.ItemID) " +
                   "MEMBER OF (CONCAT('[', @itemResults, ']'))" +
                   ") AS GridRowQuantity";
        }

        private static string NormalizeAlias(string alias)
        {
            // E.g. "sl" and " sl. " give "sl."; null or blank gives "".
            if (string.IsNullOrWhiteSpace(alias)) return string.Empty;
            string a = alias.Trim();
            return a.EndsWith(".") ? a : a + ".";
        }
    }
}
