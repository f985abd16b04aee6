/*
 * Assembles a FinancialSummary from the ledger database. BuildSummary takes the given fiscal year
 * or looks one up by date, then runs one balance query per account group. Each query matches
 * account codes by prefix using LIKE parameters. Revenue, expenses and net result come from a
 * DashboardFinancialConsistencyService income snapshot rather than from prefix sums. Every query
 * runs through the one DatabaseAccess instance created with the loader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalveDor;
using RalveDor.Classes;
using Localization2;
using MySql.Data.MySqlClient;

namespace App.Transfers.Views
{
    internal sealed class FinancialSummaryLoader
    {
        private readonly DatabaseAccess _db;

        public FinancialSummaryLoader()
        {
            _db = new DatabaseAccess();
        }

        public FinancialSummary BuildCurrentSummary()
        {
            // Passing 0 makes BuildSummary look up the fiscal year that contains today.
            return BuildSummary(0, DateTime.Today);
        }

        public FinancialSummary BuildSummary(int fiscalYearId, DateTime asOfDate)
        {
            FinancialSummary summary = new FinancialSummary { AsOfDate = asOfDate.Date };
            // A positive id is used as given. Otherwise the date decides the year, and if no year
            // is found the summary is returned with every amount at zero.
            summary.FiscalYearId = fiscalYearId > 0 ? fiscalYearId : FindFiscalYearId(asOfDate);
            if (!summary.HasFiscalYear)
            {
                return summary;
            }
            summary.CurrentAssets = SumBalance(summary.FiscalYearId, summary.AsOfDate, new[] { UiStrings.CurrentAssetsPrefix() });
            summary.CurrentLiabilities = SumBalance(summary.FiscalYearId, summary.AsOfDate, new[] { UiStrings.CurrentLiabilitiesPrefix() });
            summary.Equity = SumBalance(summary.FiscalYearId, summary.AsOfDate, new[] { UiStrings.EquityPrefix() });
            // Cash and banks can span several prefixes from the repository, while each other group
            // uses a single prefix.
            summary.CashAndBanks = SumBalance(summary.FiscalYearId, summary.AsOfDate, CashFlowRuleRepository.GetCashAccountPrefixesForSql());
            summary.Receivables = SumBalance(summary.FiscalYearId, summary.AsOfDate, new[] { UiStrings.ReceivablesPrefix() });
            summary.Inventory = SumBalance(summary.FiscalYearId, summary.AsOfDate, new[] { UiStrings.InventoryPrefix() });
            summary.Payables = SumBalance(summary.FiscalYearId, summary.AsOfDate, new[] { UiStrings.PayablesPrefix() });

            DashboardFinancialSnapshot snapshot = new DashboardFinancialConsistencyService(7).BuildIncomeSnapshot(summary.FiscalYearId, summary.AsOfDate, 0);
            summary.Revenue = snapshot.Revenue;
            // Expenses add four snapshot parts, so cost of sales 100, operating 50, other 10 and
            // tax 5 give 165.
            summary.Expenses = snapshot.CostOfSales + snapshot.OperatingExpense + snapshot.OtherExpense + snapshot.IncomeTax;
            summary.NetResult = snapshot.NetProfitAfterTax;
            // Both inputs are already rounded to two places, so 12500.00 - 8200.00 gives 4300.00.
            summary.WorkingCapital = summary.CurrentAssets - summary.CurrentLiabilities;
            return summary;
        }

        private int FindFiscalYearId(DateTime date)
        {
            using (MySqlCommand command = _db.CreateCommand(UiStrings.FiscalYearForDateSql()))
            {
                command.Parameters.Add(new MySqlParameter(UiStrings.DateParameterName(), date.Date));
                object result = command.ExecuteScalar();
                // A null or DBNull result maps to 0, which the caller treats as no fiscal year.
                return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
            }
        }

        private decimal SumBalance(int fiscalYearId, DateTime asOfDate, string[] accountPrefixes)
        {
            // An empty or null prefix list returns 0 without touching the database.
            if (accountPrefixes == null || accountPrefixes.Length == 0)
            {
                return 0m;
            }
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameterName(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.ToDateParameterName(), MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter(UiStrings.OptionalFilterParameterName(), MySqlDbType.Int32) { Value = DBNull.Value }
            };
            List<string> conditions = new List<string>();
            // Each prefix gets its own numbered parameter whose value is the prefix plus a
            // wildcard. Two prefixes give parameters ending in 0 and 1, and their conditions are
            // joined with the separator.
            for (int i = 0; i < accountPrefixes.Length; i++)
            {
                string parameterName = UiStrings.PrefixParameterBase() + i.ToString(CultureInfo.InvariantCulture);
                conditions.Add(UiStrings.AccountLikeClause() + parameterName);
                parameters.Add(new MySqlParameter(parameterName, MySqlDbType.VarString) { Value = accountPrefixes[i] + UiStrings.LikeWildcard() });
            }
            string query = LedgerBalanceSql.BalanceQuery(string.Join(UiStrings.ConditionSeparator(), conditions), LedgerBalanceSql.LedgerScope.Position);
            using (MySqlCommand command = _db.CreateCommand(query))
            {
                command.Parameters.AddRange(parameters.ToArray());
                object result = command.ExecuteScalar();
                // An empty result gives 0. Otherwise the value is rounded to two places away from
                // zero, so 10.005 becomes 10.01 and -10.005 becomes -10.01.
                return result == null || result == DBNull.Value
                    ? 0m
                    : Math.Round(Convert.ToDecimal(result, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
            }
        }
    }
}
