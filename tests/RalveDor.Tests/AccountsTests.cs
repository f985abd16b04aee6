using System.Data;
using RalveDor;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Expenses;
using RalveDor.AppClasses.Revenues;
using Xunit;

namespace RalveDor.Tests
{
    /// <summary>
    /// Rules the accounts and ledger jobs rest on, through the program's own classes. The screens'
    /// database code (Account, Regs, Sanad...) is not in the build yet, so nothing here reaches MariaDB.
    /// </summary>
    public class AccountsTests
    {
        private static DataTable SubAccounts(string codeColumn, string idColumn, string nameColumn, params object[] rows)
        {
            var table = new DataTable();
            table.Columns.Add(codeColumn, typeof(string));
            table.Columns.Add(idColumn, typeof(int));
            table.Columns.Add(nameColumn, typeof(string));
            for (int i = 0; i < rows.Length; i += 3)
                table.Rows.Add(rows[i], rows[i + 1], rows[i + 2]);
            return table;
        }

        [Fact]
        public void ExpenseEntryTakesTheCategorysFirstCodeThatExists()
        {
            ExpenseCategory food = ExpenseCategoryCatalog.Find(" FOOD ");
            Assert.NotNull(food);
            // Only the second guide code of "food" exists, and a stray account comes first in the table.
            DataTable accounts = SubAccounts("AccountCode", "IdT_SubAccount", "AccountName",
                "99", 5, "other", " " + food.AccountCodes[1] + " ", 41, "meals");
            ExpenseAccountResolution r = ExpenseCategoryCatalog.Resolve(food, accounts);
            Assert.True(r.IsResolved);
            Assert.Equal(41, r.AccountId);
            Assert.Equal(food.AccountCodes[1], r.AccountCode);
            Assert.True(r.FromGuideCode);

            // Once the first guide code exists too, it wins whatever the row order.
            accounts.Rows.Add(food.AccountCodes[0], 40, "food");
            Assert.Equal(40, ExpenseCategoryCatalog.Resolve(food, accounts).AccountId);
        }

        [Fact]
        public void ExpenseEntryLeavesUnknownOrMissingChoicesUnresolved()
        {
            DataTable accounts = SubAccounts("AccountCode", "IdT_SubAccount", "AccountName", "1", 7, "cash");
            Assert.Null(ExpenseCategoryCatalog.Find("no-such-category"));
            Assert.False(ExpenseCategoryCatalog.Resolve(null, accounts).IsResolved);
            Assert.False(ExpenseCategoryCatalog.FromUserChoice(0, accounts).IsResolved);
            Assert.False(ExpenseCategoryCatalog.FromUserChoice(8, accounts).IsResolved);
            ExpenseAccountResolution chosen = ExpenseCategoryCatalog.FromUserChoice(7, accounts);
            Assert.Equal(7, chosen.AccountId);
            Assert.False(chosen.FromGuideCode);
            // Without the id column there is nothing to resolve, and no exception.
            var noId = new DataTable();
            noId.Columns.Add("AccountCode");
            Assert.False(ExpenseCategoryCatalog.Resolve(ExpenseCategoryCatalog.All[0], noId).IsResolved);
        }

        [Fact]
        public void RevenueEntryResolvesByCodePriorityAndSkipsDeletedRows()
        {
            RevenueCategory salary = RevenueCategoryCatalog.Find("Salary");
            DataTable accounts = SubAccounts("Code", "ID", "Name",
                salary.AccountCodes[0], 11, "first", salary.AccountCodes[1], 12, "second");
            accounts.AcceptChanges();
            Assert.Equal(11, RevenueCategoryCatalog.Resolve(salary, accounts).AccountId);
            accounts.Rows[0].Delete();
            Assert.Equal(12, RevenueCategoryCatalog.Resolve(salary, accounts).AccountId);
            Assert.False(RevenueCategoryCatalog.FromUserChoice(-1, accounts).IsResolved);
        }

        [Fact]
        public void VoucherTypesNameReceiptPaymentAndOthers()
        {
            Assert.Equal(2, SanadTypePolicy.AllTypes.Count);
            Assert.Equal(SanadTypePolicy.AllTypes[0].Value, SanadTypePolicy.GetTypeName(SanadTypePolicy.Payment));
            Assert.Equal(SanadTypePolicy.AllTypes[1].Value, SanadTypePolicy.GetTypeName(SanadTypePolicy.Receipt));
            Assert.Contains("7", SanadTypePolicy.GetTypeName(7));
            string sql = SanadTypePolicy.BuildTypeSqlCase("h.ShType");
            Assert.StartsWith("CASE h.ShType WHEN 1 THEN ", sql);
            Assert.EndsWith(" END", sql);
        }

        [Fact]
        public void ChartAnalyticCodesAreTheParentPlusZeroAndOneDigit()
        {
            Assert.True(UasChart2026Catalog.IsAnalyticSuffix("113005", "1130"));
            Assert.False(UasChart2026Catalog.IsAnalyticSuffix("113015", "1130"));
            Assert.False(UasChart2026Catalog.IsAnalyticSuffix("11305", "1130"));
            Assert.False(UasChart2026Catalog.IsAnalyticSuffix(null, "1130"));
        }
    }
}
