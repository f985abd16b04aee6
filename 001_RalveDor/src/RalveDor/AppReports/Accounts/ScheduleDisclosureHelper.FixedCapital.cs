/*
 * Builds two balance-sheet disclosures: a seven-slot five-year summary array and a fixed capital
 * formation table. ComputeFiveYearTotals loads cached ledger balances and drops each account into
 * one bucket through an ordered chain of family tests. BuildFixedCapitalTable loads trial balance
 * rows for the formation and inventory-change families in one query. It then fills rows through a
 * DisclosureRowState shared by ref with AddHeadingRow, keeps running totals alongside, and
 * converts the rows to a DataTable as the last step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using Disclosures = RalveDor.AppReports.Common.UasStatementMap.Disclosures;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Five-year summary totals, in this order: non-current assets, other assets,
        /// current net, capital, reserves, allocations, loans. Liability-side families
        /// subtract the balance, asset-side families add it.</summary>
        private decimal[] ComputeFiveYearTotals(int entityData, DateTime asOfDate, int fiscalYear)
        {
            // The query is scoped by prefixes from the two fallback families and the
            // current-result family only, and the three trailing flags are passed through
            // unchanged.
            Dictionary<string, AccountBalance> totals = LoadLedgerBalancesCached(
                CollectChartPrefixes(new[]
                {
                    Disclosures.FiveYearOtherAssetsFallback,
                    Disclosures.FiveYearOtherLiabilitiesFallback,
                    Disclosures.FiveYearCurrentResult
                }), entityData, asOfDate, fiscalYear, false, false, true);

            decimal nonCurrentAssets = 0m;
            decimal otherAssets = 0m;
            decimal currentNet = 0m;
            decimal capital = 0m;
            decimal reserves = 0m;
            decimal allocations = 0m;
            decimal loans = 0m;
            // The else-if chain puts each account in at most one bucket, the first family that
            // matches, so order matters: an account matching both FiveYearCurrentContras and
            // FiveYearNonCurrentAssets goes to currentNet. The two fallback families are tested
            // last and only catch accounts no other family claimed.
            foreach (var kv in totals)
            {
                string gl = kv.Key;
                // Accounts whose key starts with either of these strings are skipped before any
                // family test. Ordinal comparison makes the match case-sensitive.
                if (gl.StartsWith(Localization2.UiStrings.DhF(), StringComparison.Ordinal)
                    || gl.StartsWith(Localization2.UiStrings.Dhf(), StringComparison.Ordinal))
                    continue;
                // Raw is summed without rounding. For liability families the sign is flipped, so a
                // Raw of -1200 on a reserves account leaves reserves at 1200.
                decimal v = kv.Value.Raw;
                if (IsFamilyMatch(Disclosures.FiveYearCurrentContras, gl))
                    currentNet += v;
                else if (IsFamilyMatch(Disclosures.FiveYearNonCurrentImpairment, gl))
                    nonCurrentAssets += v;
                else if (IsFamilyMatch(Disclosures.FiveYearAccumulatedContras, gl))
                    nonCurrentAssets += v;
                else if (IsFamilyMatch(Disclosures.FiveYearNonCurrentAssets, gl))
                    nonCurrentAssets += v;
                else if (IsFamilyMatch(Disclosures.FiveYearOtherAssets, gl))
                    otherAssets += v;
                else if (IsFamilyMatch(Disclosures.FiveYearCurrentAssets, gl))
                    currentNet += v;
                else if (IsFamilyMatch(Disclosures.FiveYearLoans, gl))
                    loans -= v;
                else if (IsFamilyMatch(Disclosures.FiveYearReserves, gl))
                    reserves -= v;
                else if (IsFamilyMatch(Disclosures.FiveYearAllocations, gl))
                    allocations -= v;
                else if (IsFamilyMatch(Disclosures.FiveYearCapitalAfterLosses, gl))
                    capital -= v;
                else if (IsFamilyMatch(Disclosures.FiveYearCurrentResult, gl))
                    capital -= v;
                else if (IsFamilyMatch(Disclosures.FiveYearCurrentLiabilities, gl))
                    currentNet += v;
                else if (IsFamilyMatch(Disclosures.FiveYearOtherAssetsFallback, gl))
                    otherAssets += v;
                else if (IsFamilyMatch(Disclosures.FiveYearOtherLiabilitiesFallback, gl))
                    currentNet += v;
            }
            // Callers read the result by position, so this order must stay in step with the
            // summary's documented order.
            return new[] { nonCurrentAssets, otherAssets, currentNet, capital, reserves, allocations, loans };
        }

        /// <summary>
        /// Fixed capital formation schedule: one row per formation line (completed
        /// assets plus capital work in progress), a subtotal, the inventory change
        /// lines with their own subtotal, and a grand total.</summary>
        private DataTable BuildFixedCapitalTable(DisclosureDefinition definition, int entityData, int? comparativeEntityData,
            DateTime asOfDate, DateTime? comparativeDate, int fiscalYear, bool flag)
        {
            // These keys name the DataTable columns and also index each row's Values, so a row can
            // only fill columns listed here.
            string[] columns =
            {
                Localization2.UiStrings.dGd(),
                Localization2.UiStrings.dGE(),
                Localization2.UiStrings.BtL(),
                Localization2.UiStrings.ddc()
            };
            // DisclosureRowState is a value type, since its fields are set straight after default.
            // It is therefore passed by ref to keep SortCounter and Rows changes.
            DisclosureRowState state = default(DisclosureRowState);
            state.Rows = new List<MatrixDisclosureRow>();
            state.SortCounter = 0;

            // Formation rows expand into their families, null families are dropped, and the
            // inventory-change lines are appended. A single trial balance load then covers both
            // sections of the schedule.
            IEnumerable<ChartFamily> families = Disclosures.FixedCapitalFormationRows
                .SelectMany(DelegateCache.Instance.FamiliesOfFixedCapital)
                .Where(DelegateCache.Instance.IsNotNullFamilyB)
                .Concat(Disclosures.FixedCapitalInventoryChangeLines);

            // The capex root family, with -1, is turned into an extra condition on the trial
            // balance query.
            Dictionary<string, TrialBalanceRow> balances = LoadTrialBalanceRows(CollectChartPrefixes(families),
                entityData, asOfDate, fiscalYear, BuildChartFamilyCondition(Disclosures.FixedCapitalCapexRoot, -1), false);

            decimal totalOpening = 0m;
            decimal totalMovement = 0m;
            decimal totalClosing = 0m;
            AddHeadingRow(Localization2.UiStrings.dGe(), ref state);

            foreach (Disclosures.FixedCapitalRow line in Disclosures.FixedCapitalFormationRows)
            {
                // A row with neither side active is still listed with its title and guide number,
                // but it carries no amounts and adds nothing to the totals.
                bool hasCompleted = Disclosures.IsActive(line.Completed);
                bool hasCapex = Disclosures.IsActive(line.Capex);
                var row = new MatrixDisclosureRow
                {
                    GuideNo = string.Join(Localization2.UiStrings.Lu(),
                        new[] { hasCompleted ? line.Completed.First : null, hasCapex ? line.Capex.First : null }
                            .Where(DelegateCache.Instance.IsNotEmpty)),
                    Description = line.Title,
                    SortOrder = ++state.SortCounter,
                    RowType = Localization2.UiStrings.DSv()
                };

                if (!hasCompleted && !hasCapex)
                {
                    state.Rows.Add(row);
                    continue;
                }

                // From the six-value sum, only Item2 is used for completed assets.
                decimal completed = hasCompleted
                    ? SumBalances(balances, line.Completed.Prefixes, BalanceBasis.BalanceSheet).Item2
                    : 0m;
                var capex = hasCapex
                    ? SumBalances(balances, line.Capex.Prefixes, BalanceBasis.BalanceSheet)
                    : default((decimal, decimal, decimal, decimal, decimal, decimal));
                decimal capexClosing = hasCapex ? capex.Item2 : 0m;
                // Only capex contributes movement, taken as Item6 minus Item1. For example,
                // completed 1000, capex Item2 300, Item1 200 and Item6 250 give capexClosing 300,
                // movement 50, closing 1300 and opening 1250.
                decimal capexMovement = hasCapex ? capex.Item6 - capex.Item1 : 0m;
                decimal closing = completed + capexClosing;
                // Opening is derived backwards from closing, so completed assets show no movement
                // of their own.
                decimal opening = closing - capexMovement;

                // The first column is always blank. Movement is left null rather than zero when
                // there is no capex side, although 0 is still added to the totals.
                row.Values[Localization2.UiStrings.dGd()] = null;
                row.Values[Localization2.UiStrings.dGE()] = RoundAmount(opening);
                row.Values[Localization2.UiStrings.BtL()] = hasCapex ? RoundAmount(capexMovement) : (decimal?)null;
                row.Values[Localization2.UiStrings.ddc()] = RoundAmount(closing);
                state.Rows.Add(row);

                // Totals collect unrounded amounts and are rounded once, so a subtotal can differ
                // from the sum of the rounded rows shown.
                totalOpening += opening;
                totalMovement += capexMovement;
                totalClosing += closing;
            }

            // Subtotal of the formation section, added straight after its last row so that it
            // sorts below them.
            state.Rows.Add(new MatrixDisclosureRow
            {
                Description = Localization2.UiStrings.dGF(),
                SortOrder = ++state.SortCounter,
                RowType = Localization2.UiStrings.DGP(),
                IsBold = true,
                Values = new Dictionary<string, decimal?>
                {
                    { Localization2.UiStrings.dGd(), null },
                    { Localization2.UiStrings.dGE(), RoundAmount(totalOpening) },
                    { Localization2.UiStrings.BtL(), RoundAmount(totalMovement) },
                    { Localization2.UiStrings.ddc(), RoundAmount(totalClosing) }
                }
            });

            decimal inventoryTotal = 0m;
            AddHeadingRow(Localization2.UiStrings.dGf(), ref state);
            // Only active inventory-change families are listed. Each contributes Item6 minus Item1
            // and fills only the closing column.
            foreach (ChartFamily family in Disclosures.Active(Disclosures.FixedCapitalInventoryChangeLines))
            {
                var sums = SumBalances(balances, family.Prefixes, BalanceBasis.BalanceSheet);
                decimal change = sums.Item6 - sums.Item1;
                inventoryTotal += change;
                var row = new MatrixDisclosureRow
                {
                    GuideNo = family.Join(Localization2.UiStrings.Lu()),
                    Description = family.Title,
                    SortOrder = ++state.SortCounter,
                    RowType = Localization2.UiStrings.DSv()
                };
                row.Values[Localization2.UiStrings.ddc()] = RoundAmount(change);
                state.Rows.Add(row);
            }

            // The inventory subtotal fills only the closing column, because the inventory lines
            // have no opening or movement figures.
            state.Rows.Add(new MatrixDisclosureRow
            {
                Description = Localization2.UiStrings.dGG(),
                SortOrder = ++state.SortCounter,
                RowType = Localization2.UiStrings.DGP(),
                IsBold = true,
                Values = new Dictionary<string, decimal?>
                {
                    { Localization2.UiStrings.ddc(), RoundAmount(inventoryTotal) }
                }
            });

            // In the grand total, opening and movement come from the formation section alone,
            // while closing adds the inventory change. For example, totalClosing 1300 and
            // inventoryTotal 40 give 1340.
            state.Rows.Add(new MatrixDisclosureRow
            {
                GuideNo = string.Empty,
                Description = Localization2.UiStrings.bfi(),
                SortOrder = ++state.SortCounter,
                RowType = Localization2.UiStrings.CUc(),
                IsBold = true,
                IsTotal = true,
                Values = new Dictionary<string, decimal?>
                {
                    { Localization2.UiStrings.dGd(), null },
                    { Localization2.UiStrings.dGE(), RoundAmount(totalOpening) },
                    { Localization2.UiStrings.BtL(), RoundAmount(totalMovement) },
                    { Localization2.UiStrings.ddc(), RoundAmount(totalClosing + inventoryTotal) }
                }
            });

            // The rows are converted only after every row and total is in place, and SortOrder
            // from the shared counter fixes their sequence.
            DataTable table = MatrixDisclosureDataTableFactory.ToDataTable(state.Rows, columns, Localization2.UiStrings.ddB());
            // The table is tagged through ExtendedProperties so that downstream code reading that
            // key can identify this schedule.
            table.ExtendedProperties[Localization2.UiStrings.mm()] = Localization2.UiStrings.dGg();
            return table;
        }
    }
}
