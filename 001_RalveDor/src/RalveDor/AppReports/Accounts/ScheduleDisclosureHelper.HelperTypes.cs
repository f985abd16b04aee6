/*
 * Private helper types for ScheduleDisclosureHelper: small holders that bundle the arguments and
 * running state its schedule-building code passes around. The two reader classes capture a fiscal
 * year, as-of date and cost center, and forward each account code to Owner.GetBalanceSheetAmount.
 * The structs carry rows, sort counters, totals and ledger figures between steps. The filter
 * classes decide whether a row is empty, whether a column is missing, and whether a line belongs
 * to the transfer section.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        private sealed partial class ContractNettingState
        {
            /// <summary>The contracts' netting and the ledger balances of their mapped accounts.</summary>
            internal ProjectLedgerFigures.ContractNetting netting;
            /// <summary>
            /// Keyed by account code; ResolveBalance reaches it through the code that the netting
            /// maps to a line id.
            /// </summary>
            internal Dictionary<string, AccountBalance> balances;

            /// <summary>
            /// Returns zero if the line id has no mapped code, the mapped code is null, or that
            /// code has no balance. Otherwise it passes the account type and raw amount to
            /// SignForDebitAccountType.
            /// </summary>
            internal decimal ResolveBalance(int lineId)
            {
                string accountCode;
                AccountBalance balance;
                // The null check must come before the balances lookup, because
                // Dictionary.TryGetValue throws on a null key.
                if (!netting.AccountCodes.TryGetValue(lineId, out accountCode) || accountCode == null || !balances.TryGetValue(accountCode, out balance))
                {
                    return decimal.Zero;
                }
                return SignForDebitAccountType(balance.AccountType, balance.Raw);
            }
        }

        /// <summary>
        /// GetCurrentAmount passes false as the last argument, while GetPreviousAmount passes
        /// useManualPrevious and the nullable previous year and date as they are. Both pass true as
        /// the fifth argument.
        /// </summary>
        private sealed class PeriodAmountReader
        {
            public ScheduleDisclosureHelper Owner;
            public int currentFiscalYearId;
            public DateTime currentAsOfDate;
            public int costCenterId;
            public int? previousFiscalYearId;
            public DateTime? previousAsOfDate;
            public bool useManualPrevious;
            public Func<string, decimal> CurrentAmountSelector;
            public Func<string, decimal> PreviousAmountSelector;

            internal decimal GetCurrentAmount(string code)
            {
                return Owner.GetBalanceSheetAmount(code, currentFiscalYearId, currentAsOfDate, costCenterId, true, false);
            }

            internal decimal GetPreviousAmount(string code)
            {
                return Owner.GetBalanceSheetAmount(code, previousFiscalYearId, previousAsOfDate, costCenterId, true, useManualPrevious);
            }
        }

        /// <summary>
        /// Same fields as PeriodAmountReader, and its two methods make the same
        /// GetBalanceSheetAmount calls.
        /// </summary>
        private sealed class ComparativeAmountReader
        {
            public ScheduleDisclosureHelper Owner;
            public int currentFiscalYearId;
            public DateTime currentAsOfDate;
            public int costCenterId;
            public int? previousFiscalYearId;
            public DateTime? previousAsOfDate;
            public bool useManualPrevious;
            public Func<string, decimal> CurrentAmountSelector;
            public Func<string, decimal> PreviousAmountSelector;

            internal decimal GetCurrentComparativeAmount(string code)
            {
                return Owner.GetBalanceSheetAmount(code, currentFiscalYearId, currentAsOfDate, costCenterId, true, false);
            }

            internal decimal GetPreviousComparativeAmount(string code)
            {
                return Owner.GetBalanceSheetAmount(code, previousFiscalYearId, previousAsOfDate, costCenterId, true, useManualPrevious);
            }
        }

        /// <summary>
        /// None is 0, so a default or unset value reads as no category.
        /// </summary>
        private enum ActivityCategory
        {
            None = 0,
            ActivityRevenue = 1,
            ActivityCost = 2,
            OtherRevenue = 3,
            OtherExpense = 4
        }

        /// <summary>
        /// BalanceSheet is 0 and is the default value of this enum.
        /// </summary>
        private enum BalanceBasis
        {
            BalanceSheet = 0,
            CreditNatural = 1,
            ProfitLoss = 2
        }

        /// <summary>
        /// This is a struct, so passing it by value copies lineCode, targetLevel and ledger. The
        /// buckets dictionary is a reference, so entries added through a copy are still shared.
        /// </summary>
        private struct BucketAccumulationContext
        {
            public string lineCode;
            public int targetLevel;
            public BalancePair ledger;
            public Dictionary<string, (decimal, decimal)> buckets;
        }

        /// <summary>
        /// sort is copied with the struct, so an increment made on a copy is lost unless the struct
        /// is passed by ref. The rows list and total array are shared between copies.
        /// </summary>
        private struct MatrixBuildState
        {
            public List<MatrixDisclosureRow> rows;
            public int sort;
            public decimal[] total;
        }

        private struct FamilyContext
        {
            public string[] rootPrefixes;
            public string[] covered;
            public BalancePair ledger;
        }

        /// <summary>
        /// As a struct, its sort counter is copied by value, while the open dictionary and close
        /// list stay shared.
        /// </summary>
        private struct LedgerSnapshot
        {
            public Dictionary<int, ProjectLedgerFigures> open;
            public List<ProjectLedgerFigures> close;

            public int sort;
        }

        /// <summary>A row counts as empty when every amount column holds DBNull or zero (and there is at least one).</summary>
        private sealed class ColumnFilter
        {
            public List<string> amountColumns;

            /// <summary>
            /// Returns false when amountColumns is null or empty. With columns A = DBNull and B =
            /// "0.00", the row is empty; with B = 5 it is not. A non-numeric string throws
            /// FormatException.
            /// </summary>
            public bool IsEmptyRow(DataRow row)
                => amountColumns != null && amountColumns.Count > 0
                   && amountColumns.All(c => row[c] == DBNull.Value || Convert.ToDecimal(row[c], CultureInfo.InvariantCulture) == 0m);
        }

        /// <summary>Holds the table AppendAmountColumns adds to; a key is missing when the table has no such column.</summary>
        private sealed class AmountColumnWriter
        {
            public DataTable dataTable;

            /// <summary>
            /// DataColumnCollection.Contains matches column names regardless of case.
            /// </summary>
            public bool IsMissingColumn(string columnName) => !dataTable.Columns.Contains(columnName);
        }

        /// <summary>Pairs each prefix of the captured family with the family's title.</summary>
        private sealed class FamilyTitleSelector
        {
            public ChartFamily family;

            /// <summary>
            /// Each call builds a new key, and every prefix gets the same family title.
            /// </summary>
            public KeyTitle<string, string> MakeGroupKey(string prefix) => new KeyTitle<string, string>(prefix, family.Title);
        }

        /// <summary>
        /// The opening, period-depreciation and closing accumulated amounts of an asset schedule, keyed
        /// by field name (a missing field reads as zero), and the two as-of captions a row label may
        /// place as {0} (opening) and {1} (closing).
        /// </summary>
        private sealed class AccountPeriodBalances
        {
            public string openAsOf;
            public string closeAsOf;
            public Dictionary<string, decimal> openAcc;
            public Dictionary<string, decimal> depPeriod;
            public Dictionary<string, decimal> closeAcc;

            public decimal OpeningOf(AllocationField field) => ValueOf(openAcc, field);
            public decimal DepreciationOf(AllocationField field) => ValueOf(depPeriod, field);
            public decimal ClosingOf(AllocationField field) => ValueOf(closeAcc, field);

            /// <summary>
            /// A null label formats as an empty string. The label "At {0}" with openAsOf "1 Jan"
            /// gives "At 1 Jan". A placeholder above {1} throws FormatException.
            /// </summary>
            public string FormatPeriod(string label)
                => string.Format(CultureInfo.InvariantCulture, label ?? string.Empty, openAsOf, closeAsOf);

            private static decimal ValueOf(Dictionary<string, decimal> values, AllocationField field)
            {
                decimal value;
                // Returns zero when the dictionary is null, the field is null, or the field name
                // is absent.
                return values != null && field != null && values.TryGetValue(field.FieldName, out value) ? value : 0m;
            }
        }

        /// <summary>A line belongs to the transfer section when one of its prefixes falls under a transfer prefix.</summary>
        private sealed class TransferPrefixFilter
        {
            public string[] transferPrefixes;

            public bool HasTransferPrefix(ChartFamily line)
                => line != null && line.Prefixes.Any(p => ChartFamily.MatchesAny(p, transferPrefixes));
        }

        /// <summary>
        /// Holds the same rows and sort counter as MatrixBuildState but no totals. SortCounter is
        /// copied by value like the others.
        /// </summary>
        private struct DisclosureRowState
        {
            public List<MatrixDisclosureRow> Rows;
            public int SortCounter;
        }
    }
}
