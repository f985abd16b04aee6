using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using Xunit;

namespace RalveDor.Tests
{
    /// <summary>
    /// Financial and operational reports. Only the cash vouchers report (job 10) runs its own plain
    /// SQL; the other report loaders go through KashfHisab, OpsInventoryReports and the statement
    /// services, whose SQL is hidden, so they have no test here (see the issue).
    /// The cash vouchers screen (FrmCashVouchersWpfHost, CashVoucherReportSurface) loads through
    /// OpsCashReports, which these tests call as the surface does, on MariaDB.
    /// </summary>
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
        /// Job 10: the register lists one row per voucher of the period by date, with the document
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
        /// Job 10, details view: one row per voucher line in line order, the line amount in base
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
    }
}
