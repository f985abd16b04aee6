/*
 * Holds a revenue amount and an expense amount with their account codes. Each Part property
 * returns its amount only when the code matches the given income-statement line of
 * UasStatementMap, and zero otherwise.
 */
using RalveDor.AppReports.Common;

namespace RalveDor.Classes {
    public sealed class GiftSellingPriceTotals {
        public decimal Revenue { get; set; }
        public decimal Expense { get; set; }
        public string RevenueAccountCode { get; set; } = string.Empty;
        public string ExpenseAccountCode { get; set; } = string.Empty;

        public decimal ActivityRevenuePart =>
            UasStatementMap.IncomeStatement.ActivityRevenue.Matches(RevenueAccountCode) ? Revenue : 0m;
        public decimal TransferAndOtherExpensesPart =>
            UasStatementMap.IncomeStatement.TransferAndOtherExpenses.Matches(ExpenseAccountCode) ? Expense : 0m;
    }
}
