/*
 * Loads one day's expense vouchers from MySQL as ExpenseDayRow objects. A voucher qualifies when
 * its remark carries the expense-entry source tag and its date equals the day; when the entry
 * screen is locked to a cost center, those vouchers must also have an 04/05 journal line in that
 * center's subtree, and tagged receipt vouchers with a center marker are admitted too. The SQL
 * joins journal lines several times to pick a display account name and a cash box, then each
 * result row is mapped and given a category name from the catalog's code lists. The day and every
 * center id are passed as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Expenses
{
    /// <summary>
    /// One query result row; a voucher can yield several of these because the query groups by
    /// journal-line columns.
    /// </summary>
    public sealed class ExpenseDayRow
    {
        public int SanadId { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Falls back to the requested day when the column is NULL.
        /// </summary>
        public DateTime Date { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        /// <summary>
        /// TotalDebit, or TotalCredit when the debit is zero or NULL, else 0.
        /// </summary>
        public decimal Amount { get; set; }
        public string CashBoxName { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Catalog category name, else the account name, else "Expense".
        /// </summary>
        public string CategoryName { get; set; }
        /// <summary>When the voucher was saved (the day list's time column).</summary>
        public DateTime? SavedAt { get; set; }
    }

    public static class ExpenseDayQuery
    {
        public static List<ExpenseDayRow> Load(DatabaseAccess db, DateTime day)
        {
            var list = new List<ExpenseDayRow>();
            if (db == null)
                return list;

            // Zero or less means no lock: both clauses stay empty and only the tag-and-date arm
            // filters.
            int lockedCenter = MelroliaCostCenterScope.GetLockedCenterId(ExpenseCategoryCatalog.EntrySource);
            string subtreePaymentVoucherClause = string.Empty;
            string sourceCenterClause = string.Empty;
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@day", MySqlDbType.Date) { Value = day.Date },
                new MySqlParameter("@src", ExpenseCategoryCatalog.EntrySource)
            };
            if (lockedCenter > 0)
            {
                // An empty or null subtree falls back to the locked center itself, so the IN list
                // below always has at least one entry.
                int[] subtreeCenters = CostCenterHierarchyService.SubtreeIds(lockedCenter);
                if (subtreeCenters == null || subtreeCenters.Length == 0)
                    subtreeCenters = new[] { lockedCenter };
                // Each id gets its own parameter, e.g. three centers give
                // "@expenseBranch0,@expenseBranch1,@expenseBranch2".
                var centerParamNames = new List<string>(subtreeCenters.Length);
                for (int i = 0; i < subtreeCenters.Length; i++)
                {
                    string pn = "@expenseBranch" + i.ToString();
                    centerParamNames.Add(pn);
                    parameters.Add(new MySqlParameter(pn, MySqlDbType.Int32) { Value = subtreeCenters[i] });
                }
                string centerInList = string.Join(",", centerParamNames);
                // The source-tagged vouchers are kept only when one of their 04/05 journal lines
                // sits in the subtree.
                sourceCenterClause = " AND EXISTS(SELECT 1 FROM t_acc_journalentries je_cc_src WHERE je_cc_src.SanadId = s.IdT_Sanadmst AND je_cc_src.IdM_CostCenter IN (" + centerInList + ") AND (je_cc_src.AccountCode LIKE '05%' OR je_cc_src.AccountCode LIKE '04%'))";
                // With a locked center, receipt vouchers that carry a cost-center marker are also
                // included when any of their 04/05 journal lines sits in the subtree. This arm is
                // parenthesised and carries its own date condition.
                subtreePaymentVoucherClause = " OR (INSTR(s.Remark, '[Source=Receipt') > 0 AND INSTR(s.Remark, '[CC=') > 0 AND EXISTS(SELECT 1 FROM t_acc_journalentries je_cc_payx WHERE je_cc_payx.SanadId = s.IdT_Sanadmst AND je_cc_payx.IdM_CostCenter IN (" + centerInList + ") AND (je_cc_payx.AccountCode LIKE '05%' OR je_cc_payx.AccountCode LIKE '04%')) AND DATE(s.Date) = @day)";

            }
            string filter = subtreePaymentVoucherClause;
            // The AccountName column prefers an 04/05 name from je, then jee, then a debit line's
            // name, then the first 04/05 debit line, then any name; if all are blank it repeats
            // the chain over codes, so it can hold a code, and finally 'Expense'. The cash box
            // comes from a 03 line matched by code or sub-account id. The WHERE is a parenthesised
            // OR of the tag, date and center arm with the receipt arm.
            string sql =
                "SELECT s.IdT_Sanadmst AS SanadId, s.Code, s.Date, " +
                "je.AccountCode AS AccountCode, " +
                "COALESCE(" +
                "NULLIF(TRIM(COALESCE(" +
                "CASE WHEN je.AccountCode LIKE '05%' OR je.AccountCode LIKE '04%' THEN je.AccountName END, " +
                "CASE WHEN jee.AccountCode LIKE '05%' OR jee.AccountCode LIKE '04%' THEN jee.AccountName END, " +
                "CASE WHEN je.DebitAmount > 0 THEN je.AccountName END, " +
                "CASE WHEN jee.DebitAmount > 0 THEN jee.AccountName END, " +
                "CASE WHEN first_debit_je.AccountCode LIKE '05%' OR first_debit_je.AccountCode LIKE '04%' THEN first_debit_je.AccountName END, " +
                "jee.AccountName, je.AccountName)), ''), " +
                "NULLIF(TRIM(COALESCE(" +
                "CASE WHEN je.AccountCode LIKE '05%' OR je.AccountCode LIKE '04%' THEN je.AccountCode END, " +
                "CASE WHEN jee.AccountCode LIKE '05%' OR jee.AccountCode LIKE '04%' THEN jee.AccountCode END, " +
                "CASE WHEN je.DebitAmount > 0 THEN je.AccountCode END, " +
                "CASE WHEN jee.DebitAmount > 0 THEN jee.AccountCode END, " +
                "CASE WHEN first_debit_je.AccountCode LIKE '05%' OR first_debit_je.AccountCode LIKE '04%' THEN first_debit_je.AccountCode END, " +
                "jee.AccountCode, je.AccountCode, jee.AccountName, je.AccountName)), ''), " +
                "'Expense') AS AccountName, " +
                "COALESCE(NULLIF(s.TotalDebit, 0), s.TotalCredit, 0) AS Amount, COALESCE(NULLIF(TRIM(cb.SubAccountName), ''), cb.AccountCode, '') AS CashBoxName, " +
                "TRIM(COALESCE(NULLIF(TRIM(jee.NoteDetails), ''), NULLIF(TRIM(jee.Notes), ''), NULLIF(TRIM(s.Remark), ''))) AS Notes " +
                "FROM t_acc_sanadmst s " +
                "JOIN t_acc_journalentries je ON je.SanadId = s.IdT_Sanadmst AND COALESCE(je.IsDeleted, 0) = 0 " +
                "LEFT JOIN t_acc_journalentries je_cash ON je_cash.SanadId = s.IdT_Sanadmst AND COALESCE(je_cash.IsDeleted, 0) = 0 AND (je_cash.AccountCode LIKE '03%' OR je_cash.AccountCode LIKE '030%') " +
                "JOIN t_acc_journalentries jee ON jee.SanadId = s.IdT_Sanadmst AND jee.CaseType = 1 AND COALESCE(jee.IsDeleted, 0) = 0 " +
                "LEFT JOIN t_acc_journalentries first_debit_je ON first_debit_je.SanadId = s.IdT_Sanadmst AND first_debit_je.CaseType = 1 AND COALESCE(first_debit_je.IsDeleted, 0) = 0 AND (first_debit_je.AccountCode LIKE '05%' OR first_debit_je.AccountCode LIKE '04%') " +
                "LEFT JOIN t_acc_cashbox cb ON cb.SubAccountAccountCode = je_cash.AccountCode OR (je_cash.SubAccountId IS NOT NULL AND cb.SubAccountId = je_cash.SubAccountId) " +
                "WHERE COALESCE(s.IsDeleted, 0) = 0 " +
                "AND (((INSTR(s.Remark, '[Source=') > 0 AND s.Remark LIKE CONCAT('%[Source=', @src, ']%')) AND DATE(s.Date) = @day" + sourceCenterClause + ")" +
                filter + ") " +
                "AND (je.AccountCode LIKE '04%' OR je.AccountCode LIKE '05%' OR jee.AccountCode LIKE '04%' OR jee.AccountCode LIKE '05%') " +
                "GROUP BY s.IdT_Sanadmst, s.Code, s.Date, s.TotalDebit, s.TotalCredit, je.AccountCode, je.AccountName, jee.AccountCode, jee.AccountName, first_debit_je.AccountCode, first_debit_je.AccountName, cb.SubAccountName, cb.AccountCode, jee.NoteDetails, jee.Notes, s.Remark, je.DebitAmount, je.CaseType " +
                "ORDER BY s.Date DESC, s.IdT_Sanadmst DESC, je.DebitAmount DESC, je.CaseType ASC ";

            // Grouping includes je's and jee's account columns and je.DebitAmount, so rows come
            // newest voucher first and, within a voucher, larger je debit first.
            var dt = new DataTable();
            db.GetData(sql, parameters.ToArray(), dt);

            foreach (DataRow r in dt.Rows)
            {
                // This is the raw je.AccountCode, not the code chosen by the SQL fallback chain,
                // so category lookup keys on je's own code.
                var accountCode = Convert.ToString(r["AccountCode"]);
                var accountName = Convert.ToString(r["AccountName"]);
                list.Add(new ExpenseDayRow
                {
                    SanadId = Convert.ToInt32(r["SanadId"]),
                    Code = Convert.ToString(r["Code"]),
                    Date = r["Date"] == DBNull.Value ? day.Date : Convert.ToDateTime(r["Date"]),
                    AccountCode = accountCode,
                    AccountName = accountName,
                    Amount = r["Amount"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Amount"]),
                    CashBoxName = Convert.ToString(r["CashBoxName"]),
                    Notes = string.IsNullOrWhiteSpace(Convert.ToString(r["Notes"])) ? Convert.ToString(r["Notes"]) : Convert.ToString(r["Notes"]),
                    CategoryName = ResolveCategoryName(accountCode, accountName)
                });
            }
            return list;
        }

        /// <summary>
        /// Returns the first category in catalog order whose code list holds the trimmed code,
        /// ignoring case; e.g. "05090203000041" gives "Transport".
        /// </summary>
        private static string ResolveCategoryName(string accountCode, string accountName)
        {
            string code = (accountCode ?? string.Empty).Trim();
            // A blank code skips the catalog scan entirely.
            if (code.Length > 0)
            {
                foreach (var category in ExpenseCategoryCatalog.All)
                {
                    if (category.AccountCodes == null)
                        continue;
                    foreach (string candidate in category.AccountCodes)
                    {
                        if (string.Equals((candidate ?? string.Empty).Trim(), code, StringComparison.OrdinalIgnoreCase))
                            return category.Name;
                    }
                }
            }
            // With no catalog match, a non-blank account name is used, otherwise the literal
            // "Expense".
            if (!string.IsNullOrWhiteSpace(accountName))
                return accountName;
            return "Expense";
        }
    }
}
