/*
 * Builds an installment-sales profit report grouped by account, customer or item. One SQL query
 * sums net sales and estimated cost per group, a second sums interest per group, and the two are
 * matched in memory by group key. Both queries share the same date, account and plan filters
 * through one parameter list, copied for each call. Each row gets goods margin as net sales minus
 * cost, plus interest figures, and running totals are kept on the result. Any exception is logged
 * and turned into a result with Ok false and a user-facing message, so it never propagates to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.Models
{
    /// <summary>
    /// تقرير أرباح مبيعات التقسيط: صافي المبيعات والتكلفة وهامش البضاعة والفوائد لكل مجموعة.
    /// </summary>
    public sealed class InstallmentProfitReportService
    {
        /// <summary>
        /// One connection helper per service instance, shared by both queries of Run.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        public InstallmentProfitResult Run(InstallmentProfitQuery query)
        {
            InstallmentProfitResult result = new InstallmentProfitResult();

            try
            {
                // A null query runs with a default-constructed query's settings.
                query = query ?? new InstallmentProfitQuery();


                string groupSql;
                string nameSql;
                string subSql;

                // Chooses the SQL text for the group key, the display name and the sub-text; any
                // dimension other than Customer or Item groups by installment account.
                switch (query.Dimension)
                {
                    case InstallmentProfitDimension.Customer:
                        // Plans without a customer all fall into group 0.
                        groupSql = "COALESCE(x.inst_CustomerID, 0)";
                        nameSql = "COALESCE(c.Customer_Name, '—')";
                        subSql = "''";
                        break;
                    case InstallmentProfitDimension.Item:
                        groupSql = "m.ItemID";
                        // Shows the item name followed by the item code in full-width parentheses,
                        // with NULL parts turned into empty text.
                        nameSql = "CONCAT(IFNULL(m.ItemName, ''), '（', IFNULL(m.ItemCode, ''), '）')";
                        subSql = "''";
                        break;
                    default:
                        groupSql = "x.inst_AccountID";
                        // Accounts with no name show as '#' followed by the account id.
                        nameSql = "IFNULL(x.acc_AccountName, CONCAT('#', x.inst_AccountID))";
                        subSql = "IFNULL(x.acc_Code, '')";
                        break;
                }

                // قيود الفترة والحساب — مشتركة بين الاستعلام الرئيسي واستعلام الفوائد.
                List<MySqlParameter> pList = new List<MySqlParameter>
                {
                    new MySqlParameter("@p_from", MySqlDbType.DateTime) { Value = query.DateFrom.Date },
                    new MySqlParameter("@p_to", MySqlDbType.Date) { Value = query.DateTo.Date },
                    new MySqlParameter("@p_toEx", MySqlDbType.DateTime) { Value = query.DateTo.Date.AddDays(1) }
                };

                string itemClause = string.Empty;
                // A zero or negative AccountId means all accounts; the clause goes into both
                // queries and relies on alias x, which each of them binds to
                // dat_installment_sales.
                if (query.AccountId > 0)
                {
                    itemClause = " AND x.inst_AccountID = @p_acc ";
                    pList.Add(new MySqlParameter("@p_acc", MySqlDbType.Int32) { Value = query.AccountId });
                }

                // When set, both queries keep only plans that are active and not deleted.
                string planClause = query.ActivePlansOnly
                    ? " AND x.inst_IsActive = 1 AND x.inst_IsDeleted = 0 "
                    : string.Empty;

                // Inner query m unions two branches over installment links: the first sums link
                // amounts per invoice with zero cost, the second works per invoice line, taking
                // cost as link amount times the line's unit cost, or the item's average cost when
                // that is zero, and counting lines that have neither. Each HAVING keeps a group
                // only when its foreign-currency link total reaches the installment amount less
                // 0.01. The outer filter dates by invoice date, else plan open date, else
                // inst_sndt, over [from, to+1 day), so a DateTo of 15:30 still takes in the whole
                // last day.
                string sql =
                    "SELECT " + groupSql + " AS GroupKey, " +
                    "       " + nameSql + " AS GroupName, " +
                    "       " + subSql + " AS GroupSub, " +
                    "       SUM(m.NetSales)      AS NetSalesBC, " +
                    "       SUM(m.CostBC)        AS CostBC, " +
                    "       SUM(m.LinesNoCost)   AS LinesNoCost " +
                    "FROM ( " +
                    "  SELECT l.ilnk_CommercialInvoiceID AS InvID, " +
                    "         SUM(l.ilnk_AmountBaseCurrency) AS NetSales, " +
                    "         0.0 AS CostBC, " +
                    "         0 AS LinesNoCost, " +
                    "         NULL AS ItemID, NULL AS ItemName, NULL AS ItemCode " +
                    "  FROM dat_commercial_invoice_installment_link l " +
                    "  WHERE l.ilnk_LinkType = @lnk_reduce " +
                    "    AND l.ilnk_AmountBaseCurrency > 0 " +
                    "    AND l.ilnk_InstallmentID IN ( " +
                    "        SELECT i2.inst_ID FROM dat_installment_sales i2 " +
                    "        WHERE i2.inst_IsDeleted = 0 AND i2.inst_InvoiceID IS NOT NULL AND i2.inst_InvoiceID > 0) " +
                    "  GROUP BY l.ilnk_CommercialInvoiceID " +
                    "  HAVING SUM(l.ilnk_AmountFCurrency) >= COALESCE(MAX(l.ilnk_InstallmentInstAmountF) - 0.01, 0) " +
                    "  UNION ALL " +
                    "  SELECT l.ilnk_CommercialInvoiceID AS InvID, " +
                    "         SUM(l.ilnk_AmountBaseCurrency) AS NetSales, " +
                    "         SUM(l.ilnk_AmountBaseCurrency * COALESCE(NULLIF(adj.adji_UnitCost, 0), ic.Item_AverageCost)) AS CostBC, " +
                    "         SUM(CASE WHEN COALESCE(adj.adji_UnitCost, 0) <= 0 AND (ic.Item_AverageCost IS NULL OR ic.Item_AverageCost <= 0) THEN 1 ELSE 0 END) AS LinesNoCost, " +
                    "         adj.adji_ItemCodeID AS ItemID, MAX(adj.adji_ItemNameAR) AS ItemName, MAX(adj.adji_ItemCode) AS ItemCode " +
                    "  FROM dat_commercial_invoice_installment_link l " +
                    "  JOIN dat_installment_sales i ON i.inst_ID = l.ilnk_InstallmentID " +
                    "  JOIN dat_sales_invoice_details adj ON adj.adji_MasterID = l.ilnk_SourceDocID " +
                    "  LEFT JOIN cod_item_card_h ic ON ic.Item_Code = adj.adji_ItemCodeID " +
                    "  WHERE adj.adji_SalesReturnID IS NULL " +
                    "    AND l.ilnk_LinkType = @lnk_reduce " +
                    "    AND l.ilnk_AmountBaseCurrency > 0 " +
                    "    AND i.inst_IsDeleted = 0 AND i.inst_InvoiceID IS NOT NULL AND i.inst_InvoiceID > 0 " +
                    "  GROUP BY l.ilnk_CommercialInvoiceID, adj.adji_LineID, adji_ItemCodeID " +
                    "  HAVING SUM(l.ilnk_AmountFCurrency) >= COALESCE(MAX(l.ilnk_InstallmentInstAmountF) - 0.01, 0) " +
                    ") m " +
                    "JOIN dat_commercial_invoice ci ON ci.Invoice_ID = m.InvID " +
                    "JOIN dat_installment_sales x ON x.inst_InvoiceID = m.InvID AND x.inst_IsDeleted = 0 " +
                    "LEFT JOIN sls_48_customer c ON c.Customer_ID = COALESCE(x.inst_CustomerID, ci.inv_CustomerID) " +
                    "WHERE COALESCE(ci.inv_CommercialInvoiceDate, COALESCE(x.inst_OpenDate, x.inst_sndt)) >= @p_from " +
                    "  AND COALESCE(ci.inv_CommercialInvoiceDate, COALESCE(x.inst_OpenDate, x.inst_sndt)) < @p_toEx " +
                    itemClause + planClause +
                    "GROUP BY GroupKey, GroupName, GroupSub " +
                    "ORDER BY GroupName;";


                DataTable table = new DataTable();
                // Fills the table with the grouped sales rows, ordered by GroupName.
                _db.GetData(sql, ToArray(pList), table);

                // الفوائد تُقرأ باستعلام مستقل وتُربط بالمجموعات عبر مفتاح المجموعة.
                string interestGroupSql = query.Dimension == InstallmentProfitDimension.Customer
                    ? "COALESCE(x.inst_CustomerID, 0)"
                    : "x.inst_AccountID";
                // Counts only interest-type transactions dated in the same half-open range. Earned
                // is the sum of t.MovFcBc, and planned is the sum of the linked schedule line's
                // base amount, which is 0 where no schedule line is linked. The grouping mirrors
                // groupSql for the customer and account dimensions so the keys line up with the
                // main rows.
                string interestSql =
                    "SELECT " + interestGroupSql + " AS GroupKey, " +
                    "       SUM(t.MovFcBc)                       AS InterestEarnedBC, " +
                    "       SUM(COALESCE(s.ISch_AmountBaseCurrency, 0)) AS InterestPlannedBC " +
                    "FROM dat_installment_transactions t " +
                    "JOIN dat_installment_sales x ON x.inst_ID = t.itxn_InstallmentID " +
                    "LEFT JOIN dat_installment_schedule s ON s.ISch_ID = t.itxn_ScheduleLinkID " +
                    "WHERE x.inst_IsDeleted = 0 " +
                    "  AND t.itxn_TransactionTypeID = @it_int " +
                    "  AND t.itxn_TransactionDate >= @p_from AND t.itxn_TransactionDate < @p_toEx " +
                    itemClause + planClause +
                    "GROUP BY GroupKey;";

                Dictionary<long, decimal[]> interestMap = new Dictionary<long, decimal[]>();
                // The Item dimension has no interest grouping, so this query is skipped and item
                // rows keep zero interest.
                if (query.Dimension != InstallmentProfitDimension.Item)
                {
                    DataTable interestTable = new DataTable();
                    _db.GetData(interestSql, ToArray(pList), interestTable);
                    foreach (DataRow r in interestTable.Rows)
                    {
                        // NULL group keys map to 0, the same way the main rows are keyed below.
                        long gk = r["GroupKey"] == DBNull.Value ? 0L : Convert.ToInt64(r["GroupKey"]);
                        // Index 0 holds earned interest and index 1 planned interest.
                        interestMap[gk] = new[] { SafeDec(r, "InterestEarnedBC"), SafeDec(r, "InterestPlannedBC") };
                    }
                }


                foreach (DataRow row in table.Rows)
                {
                    long groupKey = row["GroupKey"] == DBNull.Value ? 0L : Convert.ToInt64(row["GroupKey"]);
                    // Key keeps the text form for display, while groupKey is the numeric form used
                    // for the interest lookup.
                    string key = Convert.ToString(row["GroupKey"]) ?? string.Empty;
                    InstallmentProfitRow item = new InstallmentProfitRow
                    {
                        Key = key,
                        SubText = Convert.ToString(row["GroupSub"]) ?? string.Empty,
                        NetSalesBC = SafeDec(row, "NetSalesBC"),
                        CostBC = SafeDec(row, "CostBC"),
                        LinesWithoutCost = row["LinesNoCost"] == DBNull.Value ? 0 : Convert.ToInt32(row["LinesNoCost"])
                    };

                    // For example, net sales of 1000 and cost of 700 give 300; the margin goes
                    // negative when cost exceeds sales.
                    item.GoodsMarginBC = item.NetSalesBC - item.CostBC;

                    decimal[] interest;
                    if (interestMap.TryGetValue(groupKey, out interest))
                    {
                        item.InterestEarnedBC = interest[0];
                        // Planned interest is reported as InterestPendingBC.
                        item.InterestPendingBC = interest[1];
                    }

                    result.Rows.Add(item);

                    // The totals add up the rows as built, so each one equals the sum of its
                    // column in Rows.
                    result.TotalNetSalesBC += item.NetSalesBC;
                    result.TotalCostBC += item.CostBC;
                    result.TotalGoodsMarginBC += item.GoodsMarginBC;
                    result.TotalInterestEarnedBC += item.InterestEarnedBC;
                    result.TotalInterestPendingBC += item.InterestPendingBC;
                    result.TotalLinesWithoutCost += item.LinesWithoutCost;
                }

                result.Ok = true;
                return result;
            }
            catch (Exception ex)
            {
                // Logged under the business category; the caller gets Ok false and a friendly
                // message instead of an exception.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Business,
                    DaqiqAppErrorCodes.INSTALLMENT_PROFIT_REPORT_FAILED,
                    sourceService: "Invoice.InstallmentProfitReport",
                    entityName: nameof(Run),
                    severity: DaqiqErrorSeverity.Error);

                result.Ok = false;
                result.Message = DaqiqErrorHandling.ToUserFriendlyMessage(
                    ex,
                    "تعذر إعداد تقرير أرباح التقسيط حالياً.",
                    DaqiqErrorCategory.Business);

                return result;
            }
        }

        /// <summary>
        /// A missing column or a NULL value reads as 0 instead of throwing.
        /// </summary>
        private static decimal SafeDec(DataRow row, string col)
        {
            if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
            {
                return 0m;
            }
            return Convert.ToDecimal(row[col]);
        }

        private static MySqlParameter[] ToArray(List<MySqlParameter> list)
        {
            // Builds new parameter objects with the same name, type and value, because a
            // MySqlParameter already added to one command's parameter collection cannot be added
            // to another; each GetData call therefore gets its own copies.
            MySqlParameter[] arr = new MySqlParameter[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                arr[i] = new MySqlParameter(list[i].ParameterName, list[i].MySqlDbType) { Value = list[i].Value };
            }
            return arr;
        }
    }
}
