using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Splits the movement of a credit-natural schedule line the way the asset impairment block
        /// reads the tuple: credits (Item3 + Item5) are additions, ordinary debits (Item2) are uses,
        /// and debits under the bucket condition (Item4, the reversal family) are reversals. So
        /// opening + additions - uses - reversals = closing.
        /// </summary>
        private static (decimal opening, decimal added, decimal used, decimal reversed, decimal closing) SplitCreditMovement(
            Dictionary<string, TrialBalanceRow> moves, IEnumerable<string> prefixes)
        {
            var sums = SumBalances(moves, prefixes, BalanceBasis.CreditNatural);
            return (sums.openRaw, sums.credit + sums.counterCredit, sums.debit, sums.counterDebit, sums.closeRaw);
        }

        private static bool IsUncovered(string code, string[] covered)
            => !string.IsNullOrEmpty(code) && !(covered ?? Array.Empty<string>()).Any(p => code.StartsWith(p, StringComparison.Ordinal));

        /// <summary>The provisions movement schedule: its table, the loaded ledger and the running totals.</summary>
        private sealed class ProvisionsState
        {
            public bool hideZeroRows;
            public DataTable dataTable;
            public int sort;
            public Dictionary<string, TrialBalanceRow> moves;
            public string[] covered;
            public decimal tOpen, tAdd, tUsed, totalReversals, tClose;

            /// <summary>A loaded code that no listed provision family covers.</summary>
            public bool IsProvisionCode(string code) => IsUncovered(code, covered);

            public void AddProvisionRow(string code, string title, IEnumerable<string> prefixes)
            {
                var m = SplitCreditMovement(moves, prefixes);
                tOpen += m.opening;
                tAdd += m.added;
                tUsed += m.used;
                totalReversals += m.reversed;
                tClose += m.closing;
                if (hideZeroRows && IsNearZero(m.opening) && IsNearZero(m.added) && IsNearZero(m.used)
                    && IsNearZero(m.reversed) && IsNearZero(m.closing))
                    return;
                AddAmountRow(dataTable, ref sort, code, title, 1, DisclosureExtendedKeys.Rows.Leaf,
                    m.opening, m.added, m.used, m.reversed, m.closing);
            }
        }

        /// <summary>The receivables impairment allowance schedule: its table, the ledger, the write-off account and the totals.</summary>
        private sealed class ReceivablesState
        {
            public bool hideZeroRows;
            public DataTable dt;
            public int sort;
            public Dictionary<string, TrialBalanceRow> moves;
            public string wizardCode;
            public decimal tOpen, tCharge, totalWriteOffs, totalReversals, tClose;

            /// <summary>An allowance prefix already covers the write-off account resolved from the posting rule.</summary>
            public bool MatchesWizardCode(string prefix)
                => !string.IsNullOrEmpty(prefix) && wizardCode.StartsWith(prefix, StringComparison.Ordinal);

            public void AddWizardRow(string code, string name, IEnumerable<string> prefixes)
            {
                var m = SplitCreditMovement(moves, prefixes);
                tOpen += m.opening;
                tCharge += m.added;
                totalWriteOffs += m.used;
                totalReversals += m.reversed;
                tClose += m.closing;
                if (hideZeroRows && IsNearZero(m.opening) && IsNearZero(m.added) && IsNearZero(m.used)
                    && IsNearZero(m.reversed) && IsNearZero(m.closing))
                    return;
                AddAmountRow(dt, ref sort, code, name, 1, DisclosureExtendedKeys.Rows.Leaf,
                    m.opening, m.added, m.used, m.reversed, m.closing);
            }
        }

        /// <summary>The dividends schedule: opening, paid (debits), declared share (credits) and closing per line.</summary>
        private sealed class BalanceSheetBuilder
        {
            public bool hideZeroRows;
            public DataTable dataTable;
            public int sort;
            public Dictionary<string, TrialBalanceRow> moves;
            public string[] covered;
            public decimal tOpen, tPaid, tShare, tClose;

            public bool IsDividendCode(string code) => IsUncovered(code, covered);

            public void AddBalanceSheetRow(string code, string title, IEnumerable<string> prefixes)
            {
                var sums = SumBalances(moves, prefixes, BalanceBasis.CreditNatural);
                decimal paid = sums.debit + sums.counterDebit;
                decimal share = sums.credit + sums.counterCredit;
                tOpen += sums.openRaw;
                tPaid += paid;
                tShare += share;
                tClose += sums.closeRaw;
                if (hideZeroRows && IsNearZero(sums.openRaw) && IsNearZero(paid) && IsNearZero(share) && IsNearZero(sums.closeRaw))
                    return;
                AddAmountRow(dataTable, ref sort, code, title, 1, DisclosureExtendedKeys.Rows.Leaf,
                    sums.openRaw, paid, share, sums.closeRaw);
            }
        }

        /// <summary>
        /// The aging schedule being built: the aging table of KashfHisab, its bucket column names and
        /// limits, the active chart lines and the output rows.
        /// </summary>
        private sealed class AgingBuilder
        {
            public ScheduleDisclosureHelper owner;
            public List<DisclosureStandardRow> rows;
            public int sort;
            public int oneYearDays, threeYearDays, beforeCutoffDays;
            public DataTable dataTable;
            public string unappliedColumn;
            public string fUnderOne, fOneToThree, fOverThree, fBeforeCutoff;
            public List<ChartFamily> activeLines;
            /// <summary>Age of the opening balance at the cutoff (days since the prior year end).</summary>
            public int daysFromPriorYearEnd;

            public void ThrowIfMissingColumn(string column, string caption)
            {
                if (dataTable != null && !dataTable.Columns.Contains(column))
                    throw new InvalidOperationException(caption + ": " + column);
            }

            private static decimal Amount(DataRow row, string column)
                => row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToDecimal(row[column]) : 0m;

            /// <summary>
            /// One account's aging line. The opening balance still outstanding is not dated, so it is
            /// placed in the bucket its age at the cutoff (daysFromPriorYearEnd) falls in.
            /// </summary>
            public AccountAgingRow<string, string, decimal, decimal, decimal, decimal, decimal, decimal, decimal> BuildAgingRow(DataRow row)
            {
                decimal underOne = Amount(row, fUnderOne);
                decimal oneToThree = Amount(row, fOneToThree);
                decimal overThree = Amount(row, fOverThree);
                decimal beforeCutoff = Amount(row, fBeforeCutoff);
                decimal opening = Amount(row, Localization2.UiStrings.bDR());
                if (daysFromPriorYearEnd <= oneYearDays) underOne += opening;
                else if (daysFromPriorYearEnd <= threeYearDays) oneToThree += opening;
                else if (daysFromPriorYearEnd <= beforeCutoffDays) overThree += opening;
                else beforeCutoff += opening;
                return new AccountAgingRow<string, string, decimal, decimal, decimal, decimal, decimal, decimal, decimal>(
                    Convert.ToString(row[Localization2.UiStrings.z()]) ?? string.Empty,
                    Convert.ToString(row[Localization2.UiStrings.aa()]) ?? string.Empty,
                    Amount(row, Localization2.UiStrings.dfN()),
                    beforeCutoff, underOne, oneToThree, overThree,
                    Amount(row, unappliedColumn),
                    Amount(row, Localization2.UiStrings.dTx()));
            }

            /// <summary>A bucket line under the account row (one level deeper, current amount only).</summary>
            public void AddAmountRow(string caption, decimal amount)
            {
                var row = owner.CreateSectionRow(string.Empty, caption, ++sort, amount, 0m);
                row.Level = 2;
                rows.Add(row);
            }
        }

        /// <summary>One chart group of the aging schedule: an account belongs to the group of its longest matching prefix.</summary>
        private sealed class AgingGroupState
        {
            public AgingBuilder owner;
            public KeyTitle<string, string> group;

            public bool MatchesGroup(AccountAgingRow<string, string, decimal, decimal, decimal, decimal, decimal, decimal, decimal> row)
            {
                string code = row.Code ?? string.Empty;
                string best = owner.activeLines
                    .SelectMany(l => l.Prefixes)
                    .Where(p => !string.IsNullOrEmpty(p) && code.StartsWith(p, StringComparison.Ordinal))
                    .OrderByDescending(p => p.Length)
                    .FirstOrDefault() ?? string.Empty;
                return string.Equals(best, group.Key ?? string.Empty, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// The seven five-year summary parts of a year (ComputeFiveYearTotals, cached per year and
        /// date): parts 1-3 are the uses of funds, parts 4-7 the sources; each share is the part's
        /// percentage of its side.
        /// </summary>
        private sealed class CostCenterParts
        {
            public ScheduleDisclosureHelper owner;
            public int costCenterId;
            public Dictionary<string, decimal[]> partsCache;

            public bool HasBalanceDate(int year) => owner.FindFiscalYearClosingDate(year).HasValue;

            public DateTime BalanceDate(int year) => owner.FindFiscalYearClosingDate(year).Value;

            private decimal[] Parts(int year, DateTime date)
            {
                string key = year + "|" + date.ToString("yyyyMMdd");
                decimal[] parts;
                if (!partsCache.TryGetValue(key, out parts))
                {
                    parts = owner.ComputeFiveYearTotals(year, date, costCenterId);
                    partsCache[key] = parts;
                }
                return parts;
            }

            public decimal SumFirstThreeParts(int year, DateTime date) => Parts(year, date).Take(3).Sum();
            public decimal SumLastFourParts(int year, DateTime date) => Parts(year, date).Skip(3).Take(4).Sum();

            private decimal FirstShare(int year, DateTime date, int index)
                => owner.Percentage(Parts(year, date)[index], SumFirstThreeParts(year, date));
            private decimal LastShare(int year, DateTime date, int index)
                => owner.Percentage(Parts(year, date)[index], SumLastFourParts(year, date));

            public decimal FirstPart(int year, DateTime date) => Parts(year, date)[0];
            public decimal SecondPart(int year, DateTime date) => Parts(year, date)[1];
            public decimal ThirdPart(int year, DateTime date) => Parts(year, date)[2];
            public decimal FourthPart(int year, DateTime date) => Parts(year, date)[3];
            public decimal FifthPart(int year, DateTime date) => Parts(year, date)[4];
            public decimal SixthPart(int year, DateTime date) => Parts(year, date)[5];
            public decimal SeventhPart(int year, DateTime date) => Parts(year, date)[6];

            public decimal FirstPartShare(int year, DateTime date) => FirstShare(year, date, 0);
            public decimal SecondPartShare(int year, DateTime date) => FirstShare(year, date, 1);
            public decimal ThirdPartShare(int year, DateTime date) => FirstShare(year, date, 2);
            public decimal FourthPartShare(int year, DateTime date) => LastShare(year, date, 3);
            public decimal FifthPartShare(int year, DateTime date) => LastShare(year, date, 4);
            public decimal SixthPartShare(int year, DateTime date) => LastShare(year, date, 5);
            public decimal SeventhPartShare(int year, DateTime date) => LastShare(year, date, 6);

            public decimal TotalOfFirstThree(int year, DateTime date) => SumFirstThreeParts(year, date);
            public decimal TotalOfLastFour(int year, DateTime date) => SumLastFourParts(year, date);

            /// <summary>A side's total share is 100 when the side has any amount, else 0.</summary>
            public decimal TotalPercentNonZero(int year, DateTime date) => SumFirstThreeParts(year, date) != 0m ? 100m : 0m;
            public decimal LastFourPercentNonZero(int year, DateTime date) => SumLastFourParts(year, date) != 0m ? 100m : 0m;
        }

        /// <summary>
        /// The weights (gross cost per column field) AllocateAmount spreads an amount by. A weight
        /// counts when it is at least a cent; whole-unit weights are preferred, and among those the
        /// columns holding at least one percent of the total weight.
        /// </summary>
        private sealed class AllocationContext
        {
            public Dictionary<string, decimal> weightSource;

            private decimal WeightOf(AllocationField field)
            {
                decimal w;
                return field != null && weightSource != null && weightSource.TryGetValue(field.FieldName, out w) ? Math.Abs(w) : 0m;
            }

            public bool HasSignificantWeight(AllocationField field) => WeightOf(field) >= 0.01m;

            public bool HasUnitWeight(AllocationField field) => WeightOf(field) >= 1m;

            public bool HasLargeWeight(AllocationField field)
                => WeightOf(field) >= weightSource.Values.Sum(v => Math.Abs(v)) / 100m;

            public decimal AbsoluteWeight(AllocationField field) => WeightOf(field);
        }
    }
}
