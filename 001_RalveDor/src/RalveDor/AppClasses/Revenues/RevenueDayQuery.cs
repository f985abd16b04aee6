/*
 * Reads one day's revenue entries from the ledger and turns them into display rows. Load builds a
 * MySQL query over transaction lines and their headers, limited to the Revenues branch, the
 * revenue entry form's CategoryRef and accounts of the 'DevStockRecived' type. It adds a
 * cost-center restriction when the Revenues scope is locked to a center. Each resulting row then
 * gets a category label from ResolveCategory, which looks the account code up in
 * RevenueCategoryCatalog.
 */
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppClasses.Revenues
{
    /// <summary>سطر خوانا و نمایش‌محور یک درآمد مضبوط در روز.</summary>
    public sealed class RevenueDayRow
    {
        public int SanadId { get; set; }
        public string Code { get; set; }
        public DateTime Date { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public decimal Amount { get; set; }
        public string CashBoxName { get; set; }
        public string Notes { get; set; }
        public string CategoryName { get; set; }
    }

    public static class RevenueDayQuery
    {
        public static List<RevenueDayRow> Load(DatabaseAccess db, DateTime day)
        {
            var rows = new List<RevenueDayRow>();
            // A null db gives an empty list instead of an error.
            if (db == null)
                return rows;

            // ایزولهٔ مالی قطعی با نگاشت درآمد به حساب Financial واقعی هر مرکز
            int lockedCostCenterId = MelroliaCostCenterScope.GetLockedCenterId("Revenues");
            string costCenterPredicate = string.Empty;
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@RevenueDay", MySqlDbType.Date) { Value = day.Date },
                new MySqlParameter("@RevenueBranch", "Revenues"),
            };

            // Only a positive locked center ID adds the cost-center filter; otherwise every
            // matching revenue row for the day is returned.
            if (lockedCostCenterId > 0)
            {
                int[] descendants = CostCenterHierarchyService.SubtreeIds(lockedCostCenterId);
                // If the hierarchy gives no IDs, the locked center alone is used, so the IN list
                // is never empty.
                if (descendants == null || descendants.Length == 0)
                    descendants = new[] { lockedCostCenterId };

                var names = new List<string>(descendants.Length);
                for (int i = 0; i < descendants.Length; i++)
                {
                    // Each center ID gets its own numbered parameter, @RevenueCenter0,
                    // @RevenueCenter1 and so on, so IDs are bound rather than spliced into the SQL
                    // text.
                    string name = "@RevenueCenter" + i;
                    names.Add(name);
                    parameters.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = descendants[i] });
                }

                string list = string.Join(",", names);
                // Keeps a line only if its res account has an active mapping, valid on the day, to
                // some center in the list, and some active center in the list has no active,
                // day-valid mapping to any other financial account.
                costCenterPredicate =
                    " AND EXISTS(SELECT 1 FROM CostCenterFinancialMapping sci" +
                    " WHERE sci.FinancialAccountId = res.AccountID AND sci.CostCenterId IN(" + list + ")" +
                    " AND sci.IsDeleted=0 AND sci.IsActive=1" +
                    " AND (sci.FromDate IS NULL OR sci.FromDate <= @RevenueDay)" +
                    " AND (sci.ToDate IS NULL OR sci.ToDate >= @RevenueDay))" +
                    " AND EXISTS(SELECT 1 FROM MelroliaCostCenters scc" +
                    " WHERE scc.Id IN(" + list + ") AND scc.IsDeleted=0 AND scc.IsActive=1" +
                    " AND NOT EXISTS(SELECT 1 FROM CostCenterFinancialMapping scm2" +
                    " WHERE scm2.CostCenterId=scc.Id AND scm2.FinancialAccountId <> res.AccountID" +
                    " AND scm2.IsDeleted=0 AND scm2.IsActive=1" +
                    " AND (scm2.FromDate IS NULL OR scm2.FromDate <= @RevenueDay)" +
                    " AND (scm2.ToDate IS NULL OR scm2.ToDate >= @RevenueDay)))";
            }

            // Two accounts are involved: res (via t.ResID) drives the account-type and cost-center
            // checks, while s (via t.AccountId) supplies the code and name shown. Rows come back
            // in t.OrderBy order, then by header ID.
            string sql = @"
SELECT h.ID AS SanadID,
       h.Code,
       h.DateOfTransaction AS Dt,
       s.Code AS AccountCode,
       s.Name AS AccountName,
       t.SumOfCrd AS Amount,
       c.Name AS CashBoxName,
       h.Notes,
       h.Description
FROM Transactions t
JOIN Transactions h ON t.SanadID = h.ID
LEFT JOIN ChartOfAccountsSubsidiary res ON t.ResID = res.ID
LEFT JOIN ChartOfAccountsDetailed d ON res.DetailID = d.ID
LEFT JOIN ChartOfAccountsKol k ON d.KolID = k.ID
LEFT JOIN ChartOfAccountsSubsidiary s ON t.AccountId = s.ID
LEFT JOIN Cash c ON h.PettyCashID = c.ID
WHERE h.Branch = @RevenueBranch
  AND h.IsDeleted = 0
  AND t.IsDeleted = 0
  AND h.CategoryRef='" + RevenueCategoryCatalog.EntrySource + @"'
  AND h.DateOfTransaction = @RevenueDay
  AND (k.AccountType = 'DevStockRecived' OR d.AccountType = 'DevStockRecived')" + costCenterPredicate + @"
ORDER BY t.OrderBy ASC, h.ID ASC";

            var table = new DataTable();
            db.GetData(sql, parameters.ToArray(), table);

            foreach (DataRow source in table.Rows)
            {
                string accountCode = Convert.ToString(source["AccountCode"]);
                string accountName = Convert.ToString(source["AccountName"]);

                // A missing date falls back to the requested day and a missing amount to 0. Blank
                // Notes are replaced by the header's Description.
                rows.Add(new RevenueDayRow
                {
                    SanadId = Convert.ToInt32(source["SanadID"]),
                    Code = Convert.ToString(source["Code"]),
                    Date = source["Dt"] == DBNull.Value ? day.Date : Convert.ToDateTime(source["Dt"]),
                    AccountCode = accountCode,
                    AccountName = accountName,
                    Amount = source["Amount"] == DBNull.Value ? 0m : Convert.ToDecimal(source["Amount"]),
                    CashBoxName = Convert.ToString(source["CashBoxName"]),
                    Notes = string.IsNullOrWhiteSpace(Convert.ToString(source["Notes"])) ? Convert.ToString(source["Description"]) : Convert.ToString(source["Notes"]),
                    CategoryName = ResolveCategory(accountCode, accountName)
                });
            }

            return rows;
        }

        private static string ResolveCategory(string accountCode, string accountName)
        {
            string aim = (accountCode ?? string.Empty).Trim();
            if (aim.Length > 0)
            {
                // Categories are checked in catalog order and the first one listing the code wins;
                // DS-050 belongs to several categories but yields Salary's name because Salary
                // comes first.
                foreach (RevenueCategory category in RevenueCategoryCatalog.All)
                {
                    if (category.AccountCodes == null)
                        continue;

                    foreach (string candidate in category.AccountCodes)
                    {
                        if (string.Equals((candidate ?? string.Empty).Trim(), aim, StringComparison.OrdinalIgnoreCase))
                            return category.Name;
                    }
                }
            }

            // With no code match, the account's own name is used, or a fixed default label when
            // that is blank too.
            return string.IsNullOrWhiteSpace(accountName) ? "درآمد شخصی" : accountName;
        }
    }
}
