/*
 * Builds the year-end figures and entries from summed journal lines. LoadBalances groups a fiscal
 * year's lines by account into debit and credit totals, and Figures splits the result accounts of
 * that table into profit before tax and tax already booked. ComputeLiveSummaryFromMemory and
 * RunHeadlessClosing pass those figures through the tax and appropriation services. Every query
 * goes through Command, which binds to a transaction when one is given, so the headless run's
 * reads and writes share the caller's transaction. The constructor's transaction is the fallback
 * whenever a method receives none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Localization2;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// The year-end closing: the preview screen that FrmFiscalYears opens for a fiscal-year period,
    /// the headless run that OpeningBalanceJournalService starts inside its transaction (closing
    /// entry, legal reserve, next year's opening entry), and the live figures of the opening
    /// balances screen. Tax and appropriation rules come from IncomeTaxClosingService and
    /// ProfitAppropriationService; the entries are posted through Regs.PostFromLines.
    /// </summary>
    public class RptClosingPreview : XtraForm
    {
        /// <summary>
        /// RunHeadlessClosing replaces a null options object with a default one. A zero
        /// LegalReserveRatePercentOverride means the configured rate is used, a zero
        /// ExplicitTargetNextFiscalYearId means a new year is created, and MarkYearClosed is false
        /// unless set.
        /// </summary>
        public sealed class ClosingRunOptions
        {
            public bool CreateTaxAdjustment { get; set; }
            public decimal TaxRatePercent { get; set; }
            public decimal LegalReserveRatePercentOverride { get; set; }
            public decimal PermanentDifferences { get; set; }
            public decimal TemporaryDifferences { get; set; }
            public decimal TaxLossCarryforwardAvailable { get; set; }
            public decimal? AssessedCurrentTax { get; set; }
            public decimal DividendsPercent { get; set; }
            public int ExplicitTargetNextFiscalYearId { get; set; }
            public bool IsSummaryTrialBalanceClosing { get; set; }
            public bool MarkYearClosed { get; set; }
        }

        /// <summary>
        /// ProfitAfterTax is ProfitBeforeTax minus TotalTaxExpense. RetainedSurplusAmount and
        /// AccumulatedDeficitAmount are the positive and negative parts of ProfitAfterTax minus
        /// LegalReserveAmount, so at most one of them is nonzero.
        /// </summary>
        public sealed class ClosingHeadlessResult
        {
            public int ClosingRegHeadID { get; set; }
            public string ClosingRegCode { get; set; }
            public int OpeningRegHeadID { get; set; }
            public string OpeningRegCode { get; set; }
            public string TaxRegCode { get; set; }
            public decimal ProfitBeforeTax { get; set; }
            public decimal TotalTaxExpense { get; set; }
            public decimal ProfitAfterTax { get; set; }
            public decimal LegalReserveRate { get; set; }
            public decimal LegalReserveAmount { get; set; }
            public decimal AccumulatedDeficitAmount { get; set; }
            public decimal RetainedSurplusAmount { get; set; }
        }

        /// <summary>
        /// ReserveCapped copies the appropriation service's flag. The deficit and surplus fields
        /// are the two signs of one carried amount, so at most one is nonzero.
        /// </summary>
        public sealed class ClosingLiveSummary
        {
            public decimal ProfitBeforeTax { get; set; }
            public decimal TotalTaxExpense { get; set; }
            public decimal ProfitAfterTax { get; set; }
            public decimal LegalReserveAmount { get; set; }
            public bool ReserveCapped { get; set; }
            public decimal AccumulatedDeficitAmount { get; set; }
            public decimal RetainedSurplusAmount { get; set; }
        }

        /// <summary>
        /// When true, the constructor creates no controls, leaving _grid and _summary null.
        /// LoadFromFiscalYearPeriod, the one method that touches them, returns first in that case.
        /// </summary>
        private readonly bool _headless;
        /// <summary>
        /// The fallback transaction for LoadBalances, FindFiscalYear and RunHeadlessClosing when
        /// they are given none. When it is null, Command builds its commands through DatabaseAccess
        /// instead.
        /// </summary>
        private readonly MySqlTransaction _transaction;
        private readonly GridControl _grid;
        private readonly LabelControl _summary;

        /// <summary>
        /// The interactive preview, with controls and no transaction.
        /// </summary>
        public RptClosingPreview() : this(false, null)
        {
        }

        public RptClosingPreview(bool headless, MySqlTransaction transaction)
        {
            _headless = headless;
            _transaction = transaction;
            // Headless use returns before any control is created.
            if (headless)
                return;

            Width = 900;
            Height = 600;
            StartPosition = FormStartPosition.CenterParent;
            _summary = new LabelControl { Dock = DockStyle.Top, Height = 40 };
            _grid = new GridControl { Dock = DockStyle.Fill };
            _grid.MainView = new GridView(_grid);
            // The grid is added before the label. WinForms docks in reverse order of addition, so
            // the top label takes its 40 pixels first and the grid fills what remains.
            Controls.Add(_grid);
            Controls.Add(_summary);
        }

        /// <summary>
        /// The live figures of the opening balances screen: profitBeforeTax is the result before the
        /// tax accounts (credit minus debit), bookedTax the tax already booked (debit minus credit),
        /// retained and reserve the current credit balances of retained earnings and legal reserve.
        /// The paid capital is not in memory, so no reserve cap applies here.
        /// </summary>
        public static ClosingLiveSummary ComputeLiveSummaryFromMemory(decimal profitBeforeTax, decimal bookedTax, decimal retained,
            decimal reserve, bool addTax, decimal taxRatePercent, decimal reserveRatePercent)
        {
            // Total tax starts at the amount already booked. With addTax, that booked amount is
            // passed as ExistingCurrentTax and only the worksheet's NewCurrentTaxAdjustment is
            // added on top.
            decimal totalTax = bookedTax;
            if (addTax)
            {
                var tax = IncomeTaxClosingService.ComputeWorksheet(new IncomeTaxClosingService.TaxWorksheetInput
                {
                    ProfitBeforeTax = profitBeforeTax,
                    RatePercent = taxRatePercent,
                    ExistingCurrentTax = bookedTax
                });
                totalTax += tax.NewCurrentTaxAdjustment;
            }

            // Only the rate and the current reserve balance are passed. ReserveCapPercent and
            // PaidCapital keep their defaults here, whereas the headless run fills them in.
            var appropriation = ProfitAppropriationService.Compute(new ProfitAppropriationService.AppropriationInput
            {
                ProfitAfterTax = profitBeforeTax - totalTax,
                ReserveRatePercent = reserveRatePercent,
                CurrentReserveBalance = reserve
            });
            // Example: retained 200, SurplusAmount 0 and DeficitAmount 50 give carried 150, so
            // RetainedSurplusAmount is 150 and AccumulatedDeficitAmount is 0. A carried amount of
            // -30 gives a deficit of 30 instead.
            decimal carried = retained + appropriation.SurplusAmount - appropriation.DeficitAmount;
            return new ClosingLiveSummary
            {
                ProfitBeforeTax = profitBeforeTax,
                TotalTaxExpense = totalTax,
                ProfitAfterTax = profitBeforeTax - totalTax,
                LegalReserveAmount = appropriation.ReserveAmount,
                ReserveCapped = appropriation.ReserveCapped,
                AccumulatedDeficitAmount = carried < 0m ? -carried : 0m,
                RetainedSurplusAmount = carried > 0m ? carried : 0m
            };
        }

        /// <summary>Shows the period's account balances and the closing figures they give.</summary>
        public void LoadFromFiscalYearPeriod(DateTime start, DateTime end, bool isEmbedded)
        {
            // The year is matched on its exact start and end dates. No match yields id 0, which is
            // passed on as is to LoadBalances.
            int fiscalYearId = FindFiscalYear(start, end);
            DataTable balances = LoadBalances(fiscalYearId);
            ResultFigures figures = Figures(balances);
            // A headless instance stops once the figures are computed, since it has no grid or
            // label to fill.
            if (_headless)
                return;
            _grid.DataSource = balances;
            // The preview passes zero retained and reserve balances and asks for no added tax, so
            // the tax shown is the booked tax. Only profit before tax, tax and profit after tax
            // reach the label.
            var live = ComputeLiveSummaryFromMemory(figures.ProfitBeforeTax, figures.BookedTax, 0m, 0m, false, 0m,
                ProfitAppropriationService.GetReserveRatePercent());
            _summary.Text = string.Format("{0:N2}  /  {1:N2}  /  {2:N2}", live.ProfitBeforeTax, live.TotalTaxExpense, live.ProfitAfterTax);
        }

        /// <summary>
        /// The closing run: every result account is closed into the closing account, the legal
        /// reserve is set aside from the profit after tax, the balance-sheet accounts open the next
        /// year (created when none is given) and the closed year is marked closed.
        /// </summary>
        public ClosingHeadlessResult RunHeadlessClosing(int fiscalYearId, string fiscalYearName, DateTime start, DateTime end,
            ClosingRunOptions options, MySqlTransaction transaction)
        {
            // The transaction is resolved once here, so every later query, insert and post in the
            // run uses the same one.
            transaction = transaction ?? _transaction;
            options = options ?? new ClosingRunOptions();
            var settings = new PostingAccountSettingsService();
            int closingAccount = settings.ResolveRequiredAccount(PostingAccountSettingsService.KeyClosing,
                PostingAccountSettingsService.NameClosing);
            // Without includeClosing, headers of the closing entry type are left out. The figures
            // therefore reflect the year's activity without any closing entry.
            DataTable balances = LoadBalances(fiscalYearId, transaction);
            ResultFigures figures = Figures(balances);
            var result = new ClosingHeadlessResult { ProfitBeforeTax = figures.ProfitBeforeTax, TotalTaxExpense = figures.BookedTax };
            result.ProfitAfterTax = result.ProfitBeforeTax - result.TotalTaxExpense;

            var closingLines = new List<Regs.RegPostingLine>();
            // Each result account gets its credit minus debit, which AddLine books on the opposite
            // side of its balance. An expense with debit 500 and credit 0 gives -500, a 500 credit
            // line that zeroes it.
            foreach (DataRow row in balances.Rows.Cast<DataRow>().Where(IsResultAccount))
                AddLine(closingLines, Convert.ToInt32(row["AccountID"]), Convert.ToDecimal(row["Credit"]) - Convert.ToDecimal(row["Debit"]));
            // The closing account takes the negative of the lines' net debit, so the entry
            // balances. With a 500 expense credit and an 800 revenue debit, the net debit is 300
            // and the closing account gets a 300 credit.
            AddLine(closingLines, closingAccount, -closingLines.Sum(l => l.Debit - l.Credit));

            var appropriationService = new ProfitAppropriationService();
            // The same two name prefixes serve both to read the current reserve balance and to
            // find the account the reserve is credited to.
            var reservePrefixes = new[] { UiStrings.LegalReservePrefix(), UiStrings.LegalReserveAltPrefix() };
            // An override above zero wins; zero or a negative value falls back to the configured
            // rate.
            result.LegalReserveRate = options.LegalReserveRatePercentOverride > 0m
                ? options.LegalReserveRatePercentOverride
                : ProfitAppropriationService.GetReserveRatePercent();
            var appropriation = ProfitAppropriationService.Compute(new ProfitAppropriationService.AppropriationInput
            {
                ProfitAfterTax = result.ProfitAfterTax,
                ReserveRatePercent = result.LegalReserveRate,
                ReserveCapPercent = ProfitAppropriationService.GetReserveCapPercent(),
                PaidCapital = appropriationService.LoadPaidCapital(end, transaction),
                CurrentReserveBalance = appropriationService.LoadCreditNatureBalanceByPrefixes(reservePrefixes, end, transaction)
            });
            // The reserve is booked only when the computed amount is positive and some account
            // name starts with one of the prefixes. Otherwise LegalReserveAmount stays 0 and the
            // whole profit after tax is carried.
            int reserveAccount = FindAccountByNamePrefix(reservePrefixes, transaction);
            if (appropriation.ReserveAmount > 0m && reserveAccount > 0)
            {
                // Debiting the closing account and crediting the reserve account by the same
                // amount keeps the combined closing entry balanced.
                AddLine(closingLines, closingAccount, appropriation.ReserveAmount);
                AddLine(closingLines, reserveAccount, -appropriation.ReserveAmount);
                result.LegalReserveAmount = appropriation.ReserveAmount;
            }
            // Example: profit after tax 1,000 with a reserve of 100 carries 900 as surplus. A loss
            // of 200 with no reserve carries 200 as deficit.
            decimal carried = result.ProfitAfterTax - result.LegalReserveAmount;
            result.RetainedSurplusAmount = carried > 0m ? carried : 0m;
            result.AccumulatedDeficitAmount = carried < 0m ? -carried : 0m;

            // Without a signed-in user, the entries are posted under user id 1.
            int userId = Auth.CurrentUser != null ? Auth.CurrentUser.UserID : 1;
            var closingReg = new Regs();
            // The closing entry belongs to the closed year and is dated at noon on its last day.
            result.ClosingRegHeadID = closingReg.PostFromLines(ClsMain.Instance.GetRefCode(), ClosingEntryContract.RegHeadType,
                ClosingEntryContract.ActivityRegType + " " + fiscalYearName, Regs.SistemNameValue, userId, fiscalYearId, null,
                end.Date.AddHours(12), closingLines, transaction);
            result.ClosingRegCode = closingReg.RegHeadCode;

            // A given target year is used as is. Otherwise a new fiscal year following this one is
            // inserted within the same transaction.
            int targetYearId = options.ExplicitTargetNextFiscalYearId > 0
                ? options.ExplicitTargetNextFiscalYearId
                : CreateNextFiscalYear(start, end, transaction, out _);
            DateTime targetStart = end.Date.AddDays(1);
            var openingLines = new List<Regs.RegPostingLine>();
            // The balances are reloaded with includeClosing inside the same transaction, so the
            // closing entry just posted, including the reserve credit, is part of what is carried
            // forward. The result accounts it zeroed are skipped.
            foreach (DataRow row in LoadBalances(fiscalYearId, transaction, includeClosing: true).Rows)
            {
                if (!IsResultAccount(row))
                    AddLine(openingLines, Convert.ToInt32(row["AccountID"]), Convert.ToDecimal(row["Debit"]) - Convert.ToDecimal(row["Credit"]));
            }
            var openingReg = new Regs();
            // The opening entry is posted to the target year and dated the day after the closed
            // year ends.
            result.OpeningRegHeadID = openingReg.PostFromLines(ClsMain.Instance.GetRefCode(), ClosingUndoService.OpeningRegHeadType,
                fiscalYearName, Regs.SistemNameValue, userId, targetYearId, null, targetStart, openingLines, transaction);
            result.OpeningRegCode = openingReg.RegHeadCode;

            // The year is marked closed only when the options ask for it. Otherwise the entries
            // are posted and the year stays open.
            if (options.MarkYearClosed)
                Execute("UPDATE fiscal_years SET IsClosed = 1 WHERE FiscalYearID = @fy", transaction,
                    new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId });
            return result;
        }

        private sealed class ResultFigures
        {
            public decimal ProfitBeforeTax;
            public decimal BookedTax;
        }

        /// <summary>
        /// Tax accounts are found by name prefix among the result accounts only. Example: revenue
        /// credit 1,000, expense debit 600 and tax debit 100 give profit before tax 400 and booked
        /// tax 100.
        /// </summary>
        private static ResultFigures Figures(DataTable balances)
        {
            var figures = new ResultFigures();
            foreach (DataRow row in balances.Rows.Cast<DataRow>().Where(IsResultAccount))
            {
                decimal debit = Convert.ToDecimal(row["Debit"]);
                decimal credit = Convert.ToDecimal(row["Credit"]);
                string name = Convert.ToString(row["AccountName"]) ?? string.Empty;
                if (name.StartsWith(UiStrings.TaxAccountPrefix(), StringComparison.Ordinal)
                    || name.StartsWith(UiStrings.TaxAccountAltPrefix(), StringComparison.Ordinal))
                    figures.BookedTax += debit - credit;
                else
                    figures.ProfitBeforeTax += credit - debit;
            }
            return figures;
        }

        /// <summary>
        /// AccountType must equal one of the two keys exactly; every other type is treated as a
        /// balance carried into the next year.
        /// </summary>
        private static bool IsResultAccount(DataRow row)
        {
            string type = Convert.ToString(row["AccountType"]);
            return type == UiStrings.ExpenseTypeKey() || type == UiStrings.RevenueTypeKey();
        }

        /// <summary>Adds a line that brings an account's signed balance (debit positive) to the other side.</summary>
        private static void AddLine(List<Regs.RegPostingLine> lines, int accountId, decimal debitMinusCredit)
        {
            // Lines with a non-positive account id or a zero amount are dropped. LineNo follows
            // the list's count, so the numbering stays consecutive after a skip.
            if (accountId <= 0 || debitMinusCredit == 0m)
                return;
            lines.Add(new Regs.RegPostingLine
            {
                AccID = accountId,
                Debit = debitMinusCredit > 0m ? debitMinusCredit : 0m,
                Credit = debitMinusCredit < 0m ? -debitMinusCredit : 0m,
                LineNo = lines.Count + 1
            });
        }

        private DataTable LoadBalances(int fiscalYearId, MySqlTransaction transaction = null, bool includeClosing = false)
        {
            var table = new DataTable();
            string sql = "SELECT b.RegAccID AS AccountID, a.AccountName, a.AccountType, " +
                         "COALESCE(SUM(b.RegM),0) AS Debit, COALESCE(SUM(b.RegD),0) AS Credit " +
                         "FROM regs_b b JOIN regs_h h ON h.RegHeadID = b.RegHeadID JOIN accounts a ON a.AccountID = b.RegAccID " +
                         "WHERE h.FiscalYearID = @fy AND (@withClosing = 1 OR h.RegHeadType <> @closingType) " +
                         "GROUP BY b.RegAccID, a.AccountName, a.AccountType";
            using (var command = Command(sql, transaction ?? _transaction,
                new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter("@withClosing", MySqlDbType.Int32) { Value = includeClosing ? 1 : 0 },
                new MySqlParameter("@closingType", MySqlDbType.Int32) { Value = ClosingEntryContract.RegHeadType }))
            using (var adapter = new MySqlDataAdapter(command))
                adapter.Fill(table);
            return table;
        }

        private int FindFiscalYear(DateTime start, DateTime end)
        {
            // DATE() strips the time part, so a stored start or end with a time still matches on
            // its date.
            using (var command = Command("SELECT FiscalYearID FROM fiscal_years WHERE DATE(StartDate) = @s AND DATE(EndDate) = @e", _transaction,
                new MySqlParameter("@s", MySqlDbType.Date) { Value = start.Date },
                new MySqlParameter("@e", MySqlDbType.Date) { Value = end.Date }))
                return Convert.ToInt32(command.ExecuteScalar() ?? 0);
        }

        /// <summary>
        /// Prefixes are tried in order and the first one with any match wins, taking the lowest
        /// AccountID among that prefix's matches. If none match, the method returns 0.
        /// </summary>
        private static int FindAccountByNamePrefix(IEnumerable<string> prefixes, MySqlTransaction transaction)
        {
            foreach (string prefix in prefixes)
            {
                using (var command = Command("SELECT AccountID FROM accounts WHERE AccountName LIKE CONCAT(@p, '%') ORDER BY AccountID LIMIT 1", transaction,
                    new MySqlParameter("@p", MySqlDbType.VarChar) { Value = prefix }))
                {
                    object id = command.ExecuteScalar();
                    if (id != null && id != DBNull.Value)
                        return Convert.ToInt32(id);
                }
            }
            return 0;
        }

        /// <summary>
        /// The next year's dates and name come from ClosingReadinessService, and the row is
        /// inserted open.
        /// </summary>
        private static int CreateNextFiscalYear(DateTime start, DateTime end, MySqlTransaction transaction, out string name)
        {
            ClosingReadinessService.NextFiscalYearAfter(start, end, out DateTime nextStart, out DateTime nextEnd, out name);
            Execute("INSERT INTO fiscal_years (Name, StartDate, EndDate, IsClosed) VALUES (@n, @s, @e, 0)", transaction,
                new MySqlParameter("@n", MySqlDbType.VarChar) { Value = name },
                new MySqlParameter("@s", MySqlDbType.DateTime) { Value = nextStart },
                new MySqlParameter("@e", MySqlDbType.DateTime) { Value = nextEnd });
            // LAST_INSERT_ID is read on the transaction's connection, where MySQL keeps the last
            // generated id per connection.
            using (var command = Command("SELECT LAST_INSERT_ID()", transaction))
                return Convert.ToInt32(command.ExecuteScalar());
        }

        private static void Execute(string sql, MySqlTransaction transaction, params MySqlParameter[] parameters)
        {
            using (var command = Command(sql, transaction, parameters))
                command.ExecuteNonQuery();
        }

        /// <summary>A command on the transaction's connection, or one of DatabaseAccess that closes its own connection.</summary>
        private static MySqlCommand Command(string sql, MySqlTransaction transaction, params MySqlParameter[] parameters)
        {
            MySqlCommand command = transaction != null
                ? new MySqlCommand(sql, transaction.Connection, transaction)
                : new DatabaseAccess().CreateCommand(sql);
            // Parameters are added in the order given; an empty array adds none.
            command.Parameters.AddRange(parameters);
            return command;
        }
    }
}
