/*
 * Builds SQL text fragments for signing journal-line amounts and for an account balance query.
 * HeaderClause joins the posted-entries filter to an optional exclusion of closing entries. The
 * three Signed methods turn each line's amount into a positive or negative value by account
 * nature, as revenue, or as expense. BalanceQuery combines the nature-signed expression with the
 * header clause and a caller-supplied filter that is inserted verbatim.
 */
using System;

namespace RalveDor.Classes
{
    public static class LedgerBalanceSql
    {
        /// <summary>
        /// Header type excluded in the Activity scope.
        /// </summary>
        public const int ClosingRegHeadType = 7;

        public enum LedgerScope
        {
            /// <summary>
            /// Activity leaves out closing entries; Position keeps them.
            /// </summary>
            Activity,
            Position
        }

        private static string TableDot(string alias)
        {
            // "rb" and "rb." both become "rb.". A blank alias gives unqualified column names.
            return string.IsNullOrWhiteSpace(alias) ? string.Empty : alias.Trim().TrimEnd('.') + ".";
        }

        public static string HeaderClause(string headerAlias, LedgerScope scope)
        {
            string clause = PostedEntriesSqlFilter.Clause(headerAlias);
            if (scope == LedgerScope.Activity)
                clause += Environment.NewLine + "      AND " + TableDot(headerAlias) + "reg_head_type <> " + ClosingRegHeadType;
            return clause;
        }

        public static string SignedByNature(string bodyAlias = "rb", string accountsAlias = "a")
        {
            string body = TableDot(bodyAlias);
            string accounts = TableDot(accountsAlias);
            // Checks credit_on_increase first, then acc_nature, so credit_on_increase wins when
            // both are present. Credit-natured accounts count credit lines positive: credit 100
            // gives +100 and debit 40 gives −40. Everything else, including a row where the LEFT
            // JOIN found no account, counts debit lines positive.
            return "CASE " +
                   "WHEN LOWER(COALESCE(" + accounts + "credit_on_increase, '')) = 'credit' " +
                   "THEN CASE WHEN LOWER(" + body + "line_type) = 'credit' THEN " + body + "amount ELSE -" + body + "amount END " +
                   "WHEN LOWER(COALESCE(" + accounts + "acc_nature, '')) IN ('credit','بالدائن') " +
                   "THEN CASE WHEN LOWER(" + body + "line_type) = 'credit' THEN " + body + "amount ELSE -" + body + "amount END " +
                   "WHEN LOWER(" + body + "line_type) = 'debit' THEN " + body + "amount ELSE -" + body + "amount END";
        }

        public static string SignedRevenue(string bodyAlias = "rb")
        {
            string body = TableDot(bodyAlias);
            // Credit lines are positive whatever the account, e.g. credit 100 gives +100 and debit
            // 30 gives −30.
            return "CASE WHEN LOWER(" + body + "line_type) = 'credit' THEN " + body + "amount ELSE -" + body + "amount END";
        }

        public static string SignedExpense(string bodyAlias = "rb")
        {
            string body = TableDot(bodyAlias);
            // Mirror of SignedRevenue: debit lines are positive and credit lines negative.
            return "CASE WHEN LOWER(" + body + "line_type) = 'debit' THEN " + body + "amount ELSE -" + body + "amount END";
        }

        public static string BalanceQuery(string accountFilter, LedgerScope scope)
        {
            // The SELECT has no aggregate, so the query returns one signed value per matching
            // journal line.
            return "SELECT " + SignedByNature(bodyAlias: "rb", accountsAlias: "a") + " AS balance " +
                   "FROM journal_body rb " +
                   "INNER JOIN journal_headers rh ON rh.id = rb.header_id " + HeaderClause("rh", scope) + " " +
                   "LEFT JOIN accounts a ON a.account_id = rb.account_id " +
                   "WHERE " + accountFilter + ";";
        }
    }
}
