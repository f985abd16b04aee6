using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;
using Xunit;

namespace RalveDor.Tests
{
    /// <summary>
    /// Financial and operational reports. Only the cash vouchers report runs its own plain
    /// SQL; the other report loaders go through KashfHisab, OpsInventoryReports and the statement
    /// services, whose SQL is hidden, so they have no test here.
    /// The cash vouchers screen (FrmCashVouchersWpfHost, CashVoucherReportSurface) loads through
    /// OpsCashReports, which these tests call as the surface does, on MariaDB.
    /// The filter-bar tests set the program's session settings (App.AppSettings2), which are
    /// process-wide: classes that set them share this collection so they do not run side by side.
    /// </summary>
    [Collection("AppSettings2 session")]
    public class ReportsTests
    {
        private static readonly DateTime Day = new DateTime(2031, 3, 10);

        private sealed class Vouchers : IDisposable
        {
            public readonly string User = "rep" + Guid.NewGuid().ToString("N").Substring(0, 10);
            public readonly int Box = 700000000 + new Random().Next(9999999);
            public readonly int No = 800000000 + new Random().Next(9999999);
            private readonly MySqlConnection _con = new MySqlConnection(TestDb.ConnectionString);

            public Vouchers()
            {
                TestDb.Apply();
                _con.Open();
                Run("INSERT IGNORE INTO documenttypes (DocumentTypeId, DocumentTypeName) VALUES (1, 'سند صرف'), (2, 'سند قبض')");
                Run("INSERT INTO tradeaccounts (ResponsibilityId, ResponsibilityName) VALUES (@box, 'الصندوق'), (@box + 1, 'عميل'), (@box + 2, 'مورد')");
            }

            public void Run(string sql)
            {
                using (var cmd = new MySqlCommand(sql, _con))
                {
                    cmd.Parameters.AddWithValue("@box", Box);
                    cmd.Parameters.AddWithValue("@no", No);
                    cmd.Parameters.AddWithValue("@user", User);
                    cmd.Parameters.AddWithValue("@day", Day);
                    cmd.ExecuteNonQuery();
                }
            }

            public void Dispose()
            {
                Run("DELETE FROM paymentvouchersdetails WHERE DocumentNo BETWEEN @no AND @no + 9");
                Run("DELETE FROM paymentvouchers WHERE UserName = @user");
                Run("DELETE FROM tradeaccounts WHERE ResponsibilityId BETWEEN @box AND @box + 2");
                _con.Dispose();
            }
        }

        /// <summary>
        /// The cash vouchers register lists one row per voucher of the period by date, with the document
        /// type, the account and the cash box named; a voucher dated the day after the period is
        /// left out, and the type, user and cash-box filters narrow the list.
        /// </summary>
        [Fact]
        public void CashVouchersRegisterListsThePeriodsVouchers()
        {
            using (var v = new Vouchers())
            {
                v.Run("INSERT INTO paymentvouchers (DocumentTypeId, DocumentNo, FDate, TradeAccountId, CashBoxAccId, Amounti, Amounty, Notes, UserName) VALUES "
                    + "(2, @no, DATE_ADD(@day, INTERVAL 1 DAY) + INTERVAL 15 HOUR, @box + 1, @box, 250, 0, 'قبض', @user), "
                    + "(1, @no + 1, @day, @box + 2, @box, 0, 90, 'صرف', @user), "
                    + "(1, @no + 2, DATE_ADD(@day, INTERVAL 2 DAY), @box + 2, @box, 0, 40, 'بعد الفترة', @user)");
                var reports = new OpsCashReports();

                // The end day counts whatever the time of day; the voucher a day later does not.
                DataTable all = reports.GetVouchersRegister(Day, Day.AddDays(1), null, v.User);
                Assert.Equal(new[] { v.No + 1, v.No }, all.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["DocumentNo"])));
                DataRow receipt = all.Rows[1];
                Assert.Equal("سند قبض", receipt["DocumentTypeName"]);
                Assert.Equal("عميل", receipt["AccountName"]);
                Assert.Equal("الصندوق", receipt["CashBoxName"]);
                Assert.Equal(250m, Convert.ToDecimal(receipt["Amounti"]));
                Assert.Equal(Day.AddDays(1), Convert.ToDateTime(receipt["FDate"]));

                // Payments only; the user filter is a case-insensitive part of the name.
                DataTable payments = reports.GetVouchersRegister(Day, Day.AddDays(1), 1, v.User.Substring(2).ToUpperInvariant());
                Assert.Equal(v.No + 1, Convert.ToInt32(payments.Rows.Cast<DataRow>().Single()["DocumentNo"]));
                Assert.Empty(reports.GetVouchersRegister(Day, Day.AddDays(1), null, v.User, v.Box + 1).Rows.Cast<DataRow>());
                Assert.Single(reports.GetVouchersRegister(Day, Day.AddDays(2), 2, v.User, v.Box, v.Box + 1).Rows.Cast<DataRow>());
            }
        }

        /// <summary>
        /// The cash vouchers details view: one row per voucher line in line order, the line amount in base
        /// currency both unsigned and signed, and a voucher without lines still listed once.
        /// </summary>
        [Fact]
        public void CashVouchersDetailsGiveOneRowPerLine()
        {
            using (var v = new Vouchers())
            {
                v.Run("INSERT INTO paymentvouchers (DocumentTypeId, DocumentNo, FDate, TradeAccountId, CashBoxAccId, Amounti, Amounty, UserName) VALUES "
                    + "(1, @no, @day + INTERVAL 9 HOUR, @box + 2, @box, 0, 130, @user), (2, @no + 1, @day, @box + 1, @box, 20, 0, @user)");
                v.Run("INSERT INTO paymentvouchersdetails (DocumentTypeId, DocumentNo, FDate, fRow, DocFromType, ClearingAccountId, Amount, CurrencyRate, ItemNotes) VALUES "
                    + "(1, @no, @day, 2, 1, @box + 1, -50, 2, 'ثاني'), (1, @no, @day, 1, 1, @box + 2, 30, 1, 'أول')");

                DataTable lines = new OpsCashReports().GetVouchersDetails(Day, Day, null, v.User);
                Assert.Equal(3, lines.Rows.Count);
                Assert.Equal(new object[] { 1, 2, DBNull.Value }, lines.Rows.Cast<DataRow>().Select(r => r["fRow"] == DBNull.Value ? DBNull.Value : (object)Convert.ToInt32(r["fRow"])));
                DataRow second = lines.Rows[1];
                Assert.Equal("عميل", second["ClearingAccountName"]);
                Assert.Equal(100m, Convert.ToDecimal(second["AmountInBase"]));
                Assert.Equal(-100m, Convert.ToDecimal(second["AmountIn_Bese"]));
                Assert.Equal(v.No + 1, Convert.ToInt32(lines.Rows[2]["DocumentNo"]));
                Assert.Equal(DBNull.Value, lines.Rows[2]["Amount"]);
            }
        }

        /// <summary>The program's session settings (App.AppSettings2, internal), as the sign-in fills them.</summary>
        private static System.Configuration.ApplicationSettingsBase Session()
        {
            return (System.Configuration.ApplicationSettingsBase)typeof(OpsCashReports).Assembly.GetType("App.AppSettings2")
                .GetProperty("Default").GetValue(null);
        }

        private static int Insert(MySqlConnection con, string sql, params object[] values)
        {
            using (var cmd = new MySqlCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
                return (int)cmd.LastInsertedId;
            }
        }

        /// <summary>
        /// Every report screen's filter bar (ReportFilterBar): the fiscal years come
        /// newest first, deleted years and years without both dates left out, the session's year
        /// marked active and a closed one closed, and the default year picked; the account list
        /// keeps or drops main accounts.
        /// </summary>
        [Fact]
        public void ReportFilterListsFiscalYearsAndAccounts()
        {
            TestDb.Apply();
            string tag = "rep" + Guid.NewGuid().ToString("N").Substring(0, 8);
            object activeBefore = Session()["ActiveFiscalYearID"];
            using (var con = new MySqlConnection(TestDb.ConnectionString))
            {
                con.Open();
                try
                {
                    int older = Insert(con, "INSERT INTO tblFiscalYear (FiscalYearName, StartDate, EndDate, IsClosed) VALUES (@p0, '2031-01-01', '2031-12-31', 1)", tag + "-2031");
                    int newer = Insert(con, "INSERT INTO tblFiscalYear (FiscalYearName, StartDate, EndDate, IsClosed) VALUES (@p0, '2032-01-01', '2032-12-31', 0)", tag + "-2032");
                    Insert(con, "INSERT INTO tblFiscalYear (FiscalYearName, StartDate, EndDate, IsDeleted) VALUES (@p0, '2033-01-01', '2033-12-31', 1)", tag + "-deleted");
                    Insert(con, "INSERT INTO tblFiscalYear (FiscalYearName, StartDate, EndDate) VALUES (@p0, '2034-01-01', NULL)", tag + "-open");
                    int main = Insert(con, "INSERT INTO tblAccount (AccountCode, AccountName, ParentAccountID) VALUES (@p0, 'main', 0)", tag + "1");
                    int sub = Insert(con, "INSERT INTO tblAccount (AccountCode, AccountName, ParentAccountID) VALUES (@p0, 'sub', @p1)", tag + "11", main);
                    Insert(con, "INSERT INTO tblAccount (AccountCode, AccountName, ParentAccountID, IsDeleted) VALUES (@p0, 'gone', @p1, 1)", tag + "12", main);
                    Session()["ActiveFiscalYearID"] = newer;

                    var years = ReportLookupService.LoadFiscalYearsAsync(default).GetAwaiter().GetResult()
                        .Where(y => y.Name.StartsWith(tag, StringComparison.Ordinal)).ToList();
                    Assert.Equal(new[] { newer, older }, years.Select(y => y.Id));
                    Assert.True(years[0].IsActive);
                    Assert.False(years[0].IsClosed);
                    Assert.True(years[1].IsClosed);
                    Assert.Equal(new DateTime(2031, 12, 31), years[1].End);
                    // The bar opens on the session's year, else a year holding today (an open one
                    // first), else the newest.
                    Assert.Equal(newer, ReportLookupService.PickDefault(years, newer, new DateTime(2031, 6, 1)).Id);
                    Assert.Equal(older, ReportLookupService.PickDefault(years, 0, new DateTime(2031, 6, 1)).Id);
                    Assert.Equal(newer, ReportLookupService.PickDefault(years, 0, new DateTime(2040, 1, 1)).Id);

                    Func<bool, DataRow[]> accounts = includeMain => ReportLookupService.LoadAccountsAsync(includeMain, default).GetAwaiter().GetResult()
                        .Rows.Cast<DataRow>().Where(r => Convert.ToString(r["AccountCode"]).StartsWith(tag, StringComparison.Ordinal)).ToArray();
                    DataRow[] all = accounts(true);
                    Assert.Equal(new[] { main, sub }, all.Select(r => Convert.ToInt32(r["AccountID"])));
                    Assert.Equal(new[] { 1, 0 }, all.Select(r => Convert.ToInt32(r["IsMainAccount"])));
                    Assert.Equal(sub, Convert.ToInt32(accounts(false).Single()["AccountID"]));
                }
                finally
                {
                    Session()["ActiveFiscalYearID"] = activeBefore;
                    Insert(con, "DELETE FROM tblFiscalYear WHERE FiscalYearName LIKE CONCAT(@p0, '%')", tag);
                    Insert(con, "DELETE FROM tblAccount WHERE AccountCode LIKE CONCAT(@p0, '%')", tag);
                }
            }
        }

        /// <summary>
        /// The filter bar's cost centers: only the session company's centers that are not
        /// deleted, parents before children, codes in natural order (2 before 10), each with its
        /// depth; a center whose parent is not in the list stands as a root; a chosen center
        /// expands to its subtree only when children are included.
        /// </summary>
        [Fact]
        public void ReportFilterOrdersTheCompanysCostCenterTree()
        {
            TestDb.Apply();
            int company = 900000000 + new Random().Next(9999999);
            object companyBefore = Session()["CompanyID"];
            using (var con = new MySqlConnection(TestDb.ConnectionString))
            {
                con.Open();
                try
                {
                    const string add = "INSERT INTO tblCostCenter (CostCenterCode, CostCenterName, ParentCostCenterID, CompanyID, IsDeleted) VALUES (@p0, @p0, @p1, @p2, @p3)";
                    int root = Insert(con, add, "10", null, company, 0);
                    int ten = Insert(con, add, "10-10", root, company, 0);
                    int two = Insert(con, add, "10-2", root, company, 0);
                    int orphan = Insert(con, add, "9", int.MaxValue, company, 0);
                    Insert(con, add, "10-3", root, company, 1);
                    Insert(con, add, "8", null, company + 1, 0);
                    Session()["CompanyID"] = company;

                    var centers = ReportLookupService.LoadCostCentersAsync(default).GetAwaiter().GetResult();
                    Assert.Equal(new[] { orphan, root, two, ten }, centers.Select(c => c.Id));
                    Assert.Equal(new[] { 0, 0, 1, 1 }, centers.Select(c => c.Depth));
                    Assert.True(centers[1].HasChildren);
                    Assert.False(centers[0].HasChildren);
                    // A chosen center with its children, as the cost-center picker hands it on.
                    Assert.Equal(new[] { root, two, ten }, ReportLookupService.DescendantCenterIds(centers, root, true));
                    Assert.Equal(new[] { root }, ReportLookupService.DescendantCenterIds(centers, root, false));
                    Assert.Empty(ReportLookupService.DescendantCenterIds(centers, 0, true));
                }
                finally
                {
                    Session()["CompanyID"] = companyBefore;
                    Insert(con, "DELETE FROM tblCostCenter WHERE CompanyID IN (@p0, @p0 + 1)", company);
                }
            }
        }

        [Fact]
        public void EquityChangesValidationCountsAdjustmentsOnce()
        {
            // Opening 1,500 is current 1,000 plus corresponding adjustments 300 plus tax 200;
            // AdjustmentsCurrent is the total of those two, not a further movement.
            var table = new DataTable();
            foreach (var column in new[] { "OpeningBalance", "CurrentBalance", "CorrespondingAdjustments", "PersonalIncomeTaxCurrent", "AdjustmentsCurrent" })
                table.Columns.Add(column, typeof(decimal));
            table.Rows.Add(1500m, 1000m, 300m, 200m, 500m);

            new RalveDor.AppReports.Accounts.FinancialStatementValidationService().ApplyEquityChangesValidation(table);

            Assert.DoesNotContain("EQ_MOVEMENTS", (string)table.ExtendedProperties[RalveDor.AppReports.Accounts.AppCustomSettings.FinancialStatementValidationResultSetKey]);
        }

        [Fact]
        public void CashJournalFooterShowsTheLastRunningBalance()
        {
            var source = new DataTable();
            source.Columns.Add("DocumentNumber", typeof(string));
            source.Columns.Add("Debit", typeof(decimal));
            source.Columns.Add("Credit", typeof(decimal));
            source.Columns.Add("RunningBalance", typeof(decimal));
            source.Rows.Add("1", 100m, 0m, 100m);
            source.Rows.Add("2", 0m, 30m, 70m);

            var printable = RalveDor.AppReports.Common.MelroliaCashReconcileService.BuildPrintableTable(source, false, null);
            DataRow footer = printable.Rows[printable.Rows.Count - 1];
            Assert.Equal(100m, footer["Debit"]);
            Assert.Equal(30m, footer["Credit"]);
            Assert.Equal(70m, footer["RunningBalance"]);
        }

        [Fact]
        public void FilledSignatoriesKeepTheirOrderWhenThePackageSettingsAreRead()
        {
            var signatures = RalveDor.AppReports.Common.FinancialPackageTemplateSettings.CreateDefaultSignatories();
            foreach (var slot in signatures) slot.Name = "Name " + slot.SortOrder;
            var roles = signatures.Select(s => s.Role).ToArray();

            var settings = RalveDor.AppReports.Common.FinancialPackageTemplateSettings.Normalize(
                new RalveDor.AppReports.Common.FinancialPackageTemplateSettings { Signatures = signatures });
            Assert.Equal(roles, settings.Signatures.OrderBy(s => s.SortOrder).Select(s => s.Role));
            Assert.Equal("Name 1", settings.Signatures.OrderBy(s => s.SortOrder).First().Name);
        }

        /// <summary>
        /// The financial package's Excel headers for the construction-in-progress columns: with the
        /// start and end dates set, the start, end and changes columns each get a caption of their own.
        /// </summary>
        [Fact]
        public void ConstructionColumnsOfTheFinancialPackageGetTheirOwnCaptions()
        {
            var table = new DataTable();
            foreach (var column in new[] { "UndConstructionStart", "UndConstructionEnd", "UndConstructionChanges" })
                table.Columns.Add(column, typeof(decimal));
            table.ExtendedProperties["DateStartUndConstruction"] = new DateTime(2030, 1, 1);
            table.ExtendedProperties["DateEndUndConstruction"] = new DateTime(2030, 12, 30);
            var resolve = typeof(RalveDor.AppReports.Common.FinancialPackageExcelService).GetMethod("ResolveDateColumnLabel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

            var captions = table.Columns.Cast<DataColumn>().Select(c => (string)resolve.Invoke(null, new object[] { c })).ToList();
            Assert.Equal(3, captions.Distinct().Count());
        }

        /// <summary>The smart 80mm receipt prints each line under the item's name.</summary>
        [Fact]
        public void SmartReceiptLinePrintsTheItemName()
        {
            TestDb.Apply();
            var details = new DataTable();
            details.Columns.Add(Localization2.UiStrings.ItemCodeField(), typeof(string));
            details.Columns.Add(Localization2.UiStrings.QuantityField(), typeof(decimal));
            details.Columns.Add(Localization2.UiStrings.PriceField(), typeof(decimal));
            details.Rows.Add("Falafel plate", 2m, 7.5m);
            using (var report = new RalveDor.AppReports.Report.RptRestaurantSmart80mm(false))
            {
                report.BindData(details, new RalveDor.AppForms.Invoice.RestInvoicePrintContext());
                Assert.StartsWith("Falafel plate", (string)((DataTable)report.DataSource).Rows[0]["TotalValueFormatted"]);
            }
        }
    }
}
