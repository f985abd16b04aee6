/*
 * Builds a fixed-asset movement schedule (cost, accumulated depreciation, impairment and net book
 * value per column) and copies its amounts into a report table. BuildRows resolves a schedule spec
 * and loads trial-balance movements for the spec's accounts under two chart-family conditions. It
 * fills one dictionary per schedule line, keyed by column field name, and spreads any root-account
 * difference over eligible leaf columns in proportion to closing cost. It then rolls leaf values
 * up into aggregate columns and emits rows numbered by sort order. AppendAmountColumns later uses
 * that sort order to match DataTable rows and write the per-column amounts.
 * ReplaceCodePlaceholders fills account codes into label templates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Produces the schedule rows in a fixed order. Each row carries a per-column amount
        /// dictionary plus a total for spec.TotalFieldName. Every dictionary is keyed by
        /// AllocationField.FieldName, and leaf columns are always filled before aggregate columns
        /// are summed from them. If a later roll-up ran before its leaves (or before a residual
        /// allocation), aggregate columns would miss those amounts.
        /// </summary>
        private List<AssetDisclosureRow> BuildRows(DisclosureDefinition definition, int yearId, DateTime reportDate, int branchId)
        {
            // Collects the opening and closing labels and the per-column opening accumulated,
            // period charge and closing accumulated figures, which later steps read and overwrite.
            ScheduleDisclosureHelper.AccountPeriodBalances periodBalances = new ScheduleDisclosureHelper.AccountPeriodBalances();
            ScheduleDisclosureHelper.AssetScheduleSpec spec = this.ResolveAssetScheduleSpec(definition);
            List<AssetDisclosureRow> rows = new List<AssetDisclosureRow>();
            // A definition that resolves to no spec yields an empty list rather than an error, so
            // callers get no rows to append.
            if (spec == null)
            {
                return rows;
            }
            DateTime yearStart = this.GetFiscalYearStart(new int?(yearId)).Date;
            // Cumulative-expense mode reads expense balances as at this date to get the
            // accumulated figure brought into the year.
            DateTime dayBeforeYearStart = yearStart.AddDays(-1.0);
            int sortOrder = 0;
            periodBalances.openAsOf = Localization2.UiStrings.DGE() + MelroliaFormats.FormatDate(yearStart.Date);
            periodBalances.closeAsOf = Localization2.UiStrings.DGE() + MelroliaFormats.FormatDate(reportDate.Date);
            // Leaf columns map to real accounts, while aggregate columns are sums of other columns
            // named in ChildFieldNames. Both lists keep the order of spec.Columns, so an aggregate
            // built from another aggregate needs its child listed first.
            List<ScheduleDisclosureHelper.AllocationField> leafColumns = spec.Columns.Where(ScheduleDisclosureHelper.DelegateCache.IsNotAggregatePredicate ?? (ScheduleDisclosureHelper.DelegateCache.IsNotAggregatePredicate = new Func<ScheduleDisclosureHelper.AllocationField, bool>(ScheduleDisclosureHelper.DelegateCache.Instance.IsNotAggregate))).ToList();
            List<ScheduleDisclosureHelper.AllocationField> aggregateColumns = spec.Columns.Where(ScheduleDisclosureHelper.DelegateCache.IsAggregatePredicate ?? (ScheduleDisclosureHelper.DelegateCache.IsAggregatePredicate = new Func<ScheduleDisclosureHelper.AllocationField, bool>(ScheduleDisclosureHelper.DelegateCache.Instance.IsAggregate))).ToList();
            // Codes for every leaf's gross and accumulated accounts plus the two root accounts.
            // This is a deferred LINQ query, so each LoadTrialBalanceRows call enumerates it
            // again.
            IEnumerable<string> balanceCodes = leafColumns.Select(ScheduleDisclosureHelper.DelegateCache.GrossCodeSelector ?? (ScheduleDisclosureHelper.DelegateCache.GrossCodeSelector = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.GrossCodeOf))).Concat(leafColumns.Select(ScheduleDisclosureHelper.DelegateCache.AccumulatedCodeSelector ?? (ScheduleDisclosureHelper.DelegateCache.AccumulatedCodeSelector = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.AccumulatedCodeOf)))).Concat(new string[]
            {
                spec.RootAccumulatedCode,
                spec.RootImpairmentCode
            });
            Dictionary<string, ScheduleDisclosureHelper.TrialBalanceRow> balances = this.LoadTrialBalanceRows(balanceCodes, yearId, reportDate, branchId, BuildChartFamilyCondition(UasStatementMap.Disclosures.AssetRevaluationSurplus, 0), false);
            // Second load of the same codes under the held-for-sale family condition. Its
            // movements are used only to split gross decreases and accumulated transfers out of
            // the main figures.
            Dictionary<string, ScheduleDisclosureHelper.TrialBalanceRow> heldForSaleBalances = this.LoadTrialBalanceRows(balanceCodes, yearId, reportDate, branchId, BuildChartFamilyCondition(UasChartMap.FixedAssets.HeldForSale, 1), false);
            Dictionary<string, decimal> openingCost = new Dictionary<string, decimal>();
            Dictionary<string, decimal> costAdditions = new Dictionary<string, decimal>();
            Dictionary<string, decimal> costDisposals = new Dictionary<string, decimal>();
            Dictionary<string, decimal> costHeldForSale = new Dictionary<string, decimal>();
            Dictionary<string, decimal> costAdjustments = new Dictionary<string, decimal>();
            Dictionary<string, decimal> closingCost = new Dictionary<string, decimal>();
            foreach (ScheduleDisclosureHelper.AllocationField column in leafColumns)
            {
                // For cost, Item1 is taken as opening, Item2 as additions, Item3 as the gross
                // decrease, Item4 minus Item5 as adjustments and Item6 as closing.
                ValueTuple<decimal, decimal, decimal, decimal, decimal, decimal> totals = SumBalances(balances, new string[]
                {
                    column.GrossCode
                }, ScheduleDisclosureHelper.BalanceBasis.BalanceSheet);
                openingCost[column.FieldName] = this.RoundAmount(totals.Item1);
                costAdditions[column.FieldName] = this.RoundAmount(totals.Item2);
                costAdjustments[column.FieldName] = this.RoundAmount(totals.Item4 - totals.Item5);
                closingCost[column.FieldName] = this.RoundAmount(totals.Item6);
                decimal grossDecrease = this.RoundAmount(totals.Item3);
                decimal heldForSaleDecrease = this.RoundAmount(SumBalances(heldForSaleBalances, new string[]
                {
                    column.GrossCode
                }, ScheduleDisclosureHelper.BalanceBasis.BalanceSheet).Item5);
                // The held-for-sale part of the decrease is capped at the total decrease, and the
                // rest counts as disposals. Example: decrease 1,000 with held-for-sale 300 gives
                // 300 and 700. With held-for-sale 1,200 it gives 1,000 and 0, so disposals never
                // go negative from this split.
                if (heldForSaleDecrease > grossDecrease)
                {
                    heldForSaleDecrease = grossDecrease;
                }
                costHeldForSale[column.FieldName] = heldForSaleDecrease;
                costDisposals[column.FieldName] = this.RoundAmount(grossDecrease - heldForSaleDecrease);
            }
            foreach (ScheduleDisclosureHelper.AllocationField column in aggregateColumns)
            {
                // Each aggregate is the rounded sum of its children's already-computed values for
                // the same schedule line.
                openingCost[column.FieldName] = this.RoundAmount(this.SumAccountCodes(openingCost, column.ChildFieldNames));
                costAdditions[column.FieldName] = this.RoundAmount(this.SumAccountCodes(costAdditions, column.ChildFieldNames));
                costDisposals[column.FieldName] = this.RoundAmount(this.SumAccountCodes(costDisposals, column.ChildFieldNames));
                costHeldForSale[column.FieldName] = this.RoundAmount(this.SumAccountCodes(costHeldForSale, column.ChildFieldNames));
                costAdjustments[column.FieldName] = this.RoundAmount(this.SumAccountCodes(costAdjustments, column.ChildFieldNames));
                closingCost[column.FieldName] = this.RoundAmount(this.SumAccountCodes(closingCost, column.ChildFieldNames));
            }
            // Accumulated dictionaries are created for every spec column up front. Later code
            // indexes them by column.FieldName, so the key selectors must yield that name.
            // ToDictionary throws if two columns share a key.
            periodBalances.openAcc = spec.Columns.ToDictionary(ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorA ?? (ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorA = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.FieldNameOf)), ScheduleDisclosureHelper.DelegateCache.ZeroGrossSelector ?? (ScheduleDisclosureHelper.DelegateCache.ZeroGrossSelector = new Func<ScheduleDisclosureHelper.AllocationField, decimal>(ScheduleDisclosureHelper.DelegateCache.Instance.ZeroGross)));
            periodBalances.depPeriod = spec.Columns.ToDictionary(ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorB ?? (ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorB = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.FieldNameAltA)), ScheduleDisclosureHelper.DelegateCache.ZeroAccumSelector ?? (ScheduleDisclosureHelper.DelegateCache.ZeroAccumSelector = new Func<ScheduleDisclosureHelper.AllocationField, decimal>(ScheduleDisclosureHelper.DelegateCache.Instance.ZeroAccum)));
            Dictionary<string, decimal> accumulatedDecrease = spec.Columns.ToDictionary(ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorC ?? (ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorC = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.FieldNameAltB)), ScheduleDisclosureHelper.DelegateCache.ZeroASelector ?? (ScheduleDisclosureHelper.DelegateCache.ZeroASelector = new Func<ScheduleDisclosureHelper.AllocationField, decimal>(ScheduleDisclosureHelper.DelegateCache.Instance.ZeroA)));
            periodBalances.closeAcc = spec.Columns.ToDictionary(ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorD ?? (ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorD = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.FieldNameAltC)), ScheduleDisclosureHelper.DelegateCache.ZeroBSelector ?? (ScheduleDisclosureHelper.DelegateCache.ZeroBSelector = new Func<ScheduleDisclosureHelper.AllocationField, decimal>(ScheduleDisclosureHelper.DelegateCache.Instance.ZeroB)));
            decimal openingAccumulated = 0m;
            decimal closingAccumulated = 0m;
            decimal periodDepreciation = 0m;
            // In cumulative-expense mode, accumulated depreciation is the running balance of the
            // expense accounts. Opening is read at the day before year start, closing at the
            // report date, and the period charge comes from ResolveBalance for the year.
            if (spec.UseCumulativeExpenseAsAccumulated)
            {
                openingAccumulated = ((!string.IsNullOrWhiteSpace(spec.RootDepExpenseCode)) ? this.RoundAmount(this.QueryAccountBalance(spec.RootDepExpenseCode, dayBeforeYearStart, branchId)) : 0m);
                closingAccumulated = ((!string.IsNullOrWhiteSpace(spec.RootDepExpenseCode)) ? this.RoundAmount(this.QueryAccountBalance(spec.RootDepExpenseCode, reportDate, branchId)) : 0m);
                periodDepreciation = ((!string.IsNullOrWhiteSpace(spec.RootDepExpenseCode)) ? this.RoundAmount(this.ResolveBalance(spec.RootDepExpenseCode, new int?(yearId), new DateTime?(reportDate), branchId, false)) : 0m);
                foreach (ScheduleDisclosureHelper.AllocationField column in leafColumns)
                {
                    // A leaf without an expense code keeps its initial value here and can only
                    // receive an amount through the residual allocation below.
                    if (!string.IsNullOrWhiteSpace(column.DepExpenseCode))
                    {
                        periodBalances.openAcc[column.FieldName] = this.RoundAmount(this.QueryAccountBalance(column.DepExpenseCode, dayBeforeYearStart, branchId));
                        periodBalances.closeAcc[column.FieldName] = this.RoundAmount(this.QueryAccountBalance(column.DepExpenseCode, reportDate, branchId));
                        periodBalances.depPeriod[column.FieldName] = this.RoundAmount(this.ResolveBalance(column.DepExpenseCode, new int?(yearId), new DateTime?(reportDate), branchId, false));
                    }
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(spec.RootAccumulatedCode))
                {
                    // Otherwise accumulated figures come from the root accumulated account's
                    // credit-natural opening (Item1) and closing (Item6). If no root code is set,
                    // both totals stay zero.
                    ValueTuple<decimal, decimal, decimal, decimal, decimal, decimal> rootAccumulated = SumBalances(balances, new string[]
                    {
                        spec.RootAccumulatedCode
                    }, ScheduleDisclosureHelper.BalanceBasis.CreditNatural);
                    openingAccumulated = this.RoundAmount(rootAccumulated.Item1);
                    closingAccumulated = this.RoundAmount(rootAccumulated.Item6);
                }
                periodDepreciation = ((!string.IsNullOrWhiteSpace(spec.RootDepExpenseCode)) ? this.RoundAmount(this.ResolveBalance(spec.RootDepExpenseCode, new int?(yearId), new DateTime?(reportDate), branchId, false)) : 0m);
                foreach (ScheduleDisclosureHelper.AllocationField column in leafColumns)
                {
                    // Accumulated and expense codes are checked separately, so a column may get
                    // balances from one account and its period charge from another, or only one of
                    // the two.
                    if (!string.IsNullOrWhiteSpace(column.AccumulatedCode))
                    {
                        ValueTuple<decimal, decimal, decimal, decimal, decimal, decimal> columnAccumulated = SumBalances(balances, new string[]
                        {
                            column.AccumulatedCode
                        }, ScheduleDisclosureHelper.BalanceBasis.CreditNatural);
                        periodBalances.openAcc[column.FieldName] = this.RoundAmount(columnAccumulated.Item1);
                        periodBalances.closeAcc[column.FieldName] = this.RoundAmount(columnAccumulated.Item6);
                    }
                    if (!string.IsNullOrWhiteSpace(column.DepExpenseCode))
                    {
                        periodBalances.depPeriod[column.FieldName] = this.RoundAmount(this.ResolveBalance(column.DepExpenseCode, new int?(yearId), new DateTime?(reportDate), branchId, false));
                    }
                }
            }
            // The residual is the part of the root total not covered by any leaf. Example: root
            // opening 10,000 with leaves summing 8,000 leaves 2,000. It goes to AllocateAmount
            // with closing cost as the basis, restricted to leaves whose flag permits residual
            // accumulated amounts.
            decimal residualOpening = openingAccumulated - leafColumns.Sum(new Func<ScheduleDisclosureHelper.AllocationField, decimal>(periodBalances.OpeningOf));
            this.AllocateAmount(residualOpening, leafColumns.Where(ScheduleDisclosureHelper.DelegateCache.AllowResidualAccumulatedPredicateA ?? (ScheduleDisclosureHelper.DelegateCache.AllowResidualAccumulatedPredicateA = new Func<ScheduleDisclosureHelper.AllocationField, bool>(ScheduleDisclosureHelper.DelegateCache.Instance.AllowResidualAccumulatedOf))).ToList<ScheduleDisclosureHelper.AllocationField>(), closingCost, periodBalances.openAcc);
            decimal residualClosing = closingAccumulated - leafColumns.Sum(new Func<ScheduleDisclosureHelper.AllocationField, decimal>(periodBalances.ClosingOf));
            this.AllocateAmount(residualClosing, leafColumns.Where(ScheduleDisclosureHelper.DelegateCache.AllowResidualAccumulatedPredicateB ?? (ScheduleDisclosureHelper.DelegateCache.AllowResidualAccumulatedPredicateB = new Func<ScheduleDisclosureHelper.AllocationField, bool>(ScheduleDisclosureHelper.DelegateCache.Instance.AllowResidualAccumulatedValue))).ToList<ScheduleDisclosureHelper.AllocationField>(), closingCost, periodBalances.closeAcc);
            // The same residual step for the period charge, using the leaves allowed to take
            // residual depreciation.
            decimal residualDepreciation = periodDepreciation - leafColumns.Sum(new Func<ScheduleDisclosureHelper.AllocationField, decimal>(periodBalances.DepreciationOf));
            this.AllocateAmount(residualDepreciation, leafColumns.Where(ScheduleDisclosureHelper.DelegateCache.AllowResidualDepreciationPredicate ?? (ScheduleDisclosureHelper.DelegateCache.AllowResidualDepreciationPredicate = new Func<ScheduleDisclosureHelper.AllocationField, bool>(ScheduleDisclosureHelper.DelegateCache.Instance.AllowResidualDepreciationOf))).ToList<ScheduleDisclosureHelper.AllocationField>(), closingCost, periodBalances.depPeriod);
            // Aggregates are summed only now, after the residuals, so their accumulated figures
            // include the allocated amounts.
            foreach (ScheduleDisclosureHelper.AllocationField column in aggregateColumns)
            {
                periodBalances.openAcc[column.FieldName] = this.RoundAmount(this.SumAccountCodes(periodBalances.openAcc, column.ChildFieldNames));
                periodBalances.closeAcc[column.FieldName] = this.RoundAmount(this.SumAccountCodes(periodBalances.closeAcc, column.ChildFieldNames));
                periodBalances.depPeriod[column.FieldName] = this.RoundAmount(this.SumAccountCodes(periodBalances.depPeriod, column.ChildFieldNames));
            }
            // For a year flagged by the fiscal-year policy as a summary pre-closing year (outside
            // cumulative-expense mode), opening accumulated is rebuilt as closing minus period
            // charge, floored at zero. Example: closing 5,000 and charge 1,200 give 3,800, while a
            // charge of 6,000 gives 0. The root opening total is rebuilt the same way.
            if (!spec.UseCumulativeExpenseAsAccumulated && MelroliaFiscalYearPolicyService.IsSummaryPreClosingYear(new DatabaseAccess(), yearId, null))
            {
                foreach (ScheduleDisclosureHelper.AllocationField column in spec.Columns)
                {
                    periodBalances.openAcc[column.FieldName] = this.RoundAmount(Math.Max(0m, periodBalances.closeAcc[column.FieldName] - periodBalances.depPeriod[column.FieldName]));
                }
                openingAccumulated = this.RoundAmount(Math.Max(0m, closingAccumulated - periodDepreciation));
            }
            // Decrease is the amount that reconciles the movement: opening plus charge minus
            // closing. Example: 3,800 + 1,200 − 4,500 = 500.
            foreach (ScheduleDisclosureHelper.AllocationField column in spec.Columns)
            {
                accumulatedDecrease[column.FieldName] = this.RoundAmount(periodBalances.openAcc[column.FieldName] + periodBalances.depPeriod[column.FieldName] - periodBalances.closeAcc[column.FieldName]);
            }
            Dictionary<string, decimal> heldForSaleAccumulated = spec.Columns.ToDictionary(ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorE ?? (ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorE = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.FieldNameAltD)), ScheduleDisclosureHelper.DelegateCache.ZeroCSelector ?? (ScheduleDisclosureHelper.DelegateCache.ZeroCSelector = new Func<ScheduleDisclosureHelper.AllocationField, decimal>(ScheduleDisclosureHelper.DelegateCache.Instance.ZeroC)));
            // The held-for-sale transfer total is Item4 of the root accumulated account's
            // credit-natural movement in the held-for-sale balances. It is zero when no root code
            // is set.
            decimal heldForSaleAccumulatedTotal = (!string.IsNullOrWhiteSpace(spec.RootAccumulatedCode)) ? this.RoundAmount(SumBalances(heldForSaleBalances, new string[]
            {
                spec.RootAccumulatedCode
            }, ScheduleDisclosureHelper.BalanceBasis.CreditNatural).Item4) : 0m;
            // Only a positive total is allocated, across all leaf columns with no eligibility
            // filter, and then rolled up into aggregates.
            if (heldForSaleAccumulatedTotal > 0m)
            {
                this.AllocateAmount(heldForSaleAccumulatedTotal, leafColumns, closingCost, heldForSaleAccumulated);
                foreach (ScheduleDisclosureHelper.AllocationField column in aggregateColumns)
                {
                    heldForSaleAccumulated[column.FieldName] = this.RoundAmount(this.SumAccountCodes(heldForSaleAccumulated, column.ChildFieldNames));
                }
                foreach (ScheduleDisclosureHelper.AllocationField column in spec.Columns)
                {
                    // Each column's transfer is capped at its own non-negative decrease and taken
                    // out of that decrease. Example: allocated 300 against decrease 500 gives
                    // transfer 300 and leaves 200. A decrease of −50 gives a transfer of 0.
                    // Aggregate columns are capped against their own decrease rather than
                    // re-summed from the capped leaves.
                    decimal transferred = Math.Min(heldForSaleAccumulated[column.FieldName], Math.Max(0m, accumulatedDecrease[column.FieldName]));
                    heldForSaleAccumulated[column.FieldName] = this.RoundAmount(transferred);
                    accumulatedDecrease[column.FieldName] = this.RoundAmount(accumulatedDecrease[column.FieldName] - transferred);
                }
            }
            Dictionary<string, decimal> openingImpairment = spec.Columns.ToDictionary(ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorF ?? (ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorF = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.FieldNameAltE)), ScheduleDisclosureHelper.DelegateCache.ZeroDSelector ?? (ScheduleDisclosureHelper.DelegateCache.ZeroDSelector = new Func<ScheduleDisclosureHelper.AllocationField, decimal>(ScheduleDisclosureHelper.DelegateCache.Instance.ZeroD)));
            Dictionary<string, decimal> impairmentAdditions = spec.Columns.ToDictionary(ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorG ?? (ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorG = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.FieldNameAltF)), ScheduleDisclosureHelper.DelegateCache.ZeroESelector ?? (ScheduleDisclosureHelper.DelegateCache.ZeroESelector = new Func<ScheduleDisclosureHelper.AllocationField, decimal>(ScheduleDisclosureHelper.DelegateCache.Instance.ZeroE)));
            Dictionary<string, decimal> impairmentReleases = spec.Columns.ToDictionary(ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorH ?? (ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorH = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.FieldNameAltG)), ScheduleDisclosureHelper.DelegateCache.ZeroFSelector ?? (ScheduleDisclosureHelper.DelegateCache.ZeroFSelector = new Func<ScheduleDisclosureHelper.AllocationField, decimal>(ScheduleDisclosureHelper.DelegateCache.Instance.ZeroF)));
            Dictionary<string, decimal> closingImpairment = spec.Columns.ToDictionary(ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorI ?? (ScheduleDisclosureHelper.DelegateCache.FieldNameSelectorI = new Func<ScheduleDisclosureHelper.AllocationField, string>(ScheduleDisclosureHelper.DelegateCache.Instance.FieldNameAltH)), ScheduleDisclosureHelper.DelegateCache.ZeroGSelector ?? (ScheduleDisclosureHelper.DelegateCache.ZeroGSelector = new Func<ScheduleDisclosureHelper.AllocationField, decimal>(ScheduleDisclosureHelper.DelegateCache.Instance.ZeroG)));
            decimal openingImpairmentTotal = 0m;
            decimal closingImpairmentTotal = 0m;
            decimal impairmentAdditionTotal = 0m;
            decimal impairmentReleaseTotal = 0m;
            // Impairment has no per-column accounts. All four root figures are spread over the
            // leaves permitted for impairment, in proportion to closing cost. Additions combine
            // Item3 and Item5 and releases combine Item2 and Item4 of the credit-natural movement.
            if (spec.IncludeImpairmentRows && !string.IsNullOrWhiteSpace(spec.RootImpairmentCode))
            {
                ValueTuple<decimal, decimal, decimal, decimal, decimal, decimal> impairment = SumBalances(balances, new string[]
                {
                    spec.RootImpairmentCode
                }, ScheduleDisclosureHelper.BalanceBasis.CreditNatural);
                openingImpairmentTotal = this.RoundAmount(impairment.Item1);
                closingImpairmentTotal = this.RoundAmount(impairment.Item6);
                impairmentAdditionTotal = this.RoundAmount(impairment.Item3 + impairment.Item5);
                impairmentReleaseTotal = this.RoundAmount(impairment.Item2 + impairment.Item4);
                List<ScheduleDisclosureHelper.AllocationField> impairmentColumns = leafColumns.Where(ScheduleDisclosureHelper.DelegateCache.AllowImpairmentPredicate ?? (ScheduleDisclosureHelper.DelegateCache.AllowImpairmentPredicate = new Func<ScheduleDisclosureHelper.AllocationField, bool>(ScheduleDisclosureHelper.DelegateCache.Instance.AllowImpairmentAllocationOf))).ToList<ScheduleDisclosureHelper.AllocationField>();
                this.AllocateAmount(openingImpairmentTotal, impairmentColumns, closingCost, openingImpairment);
                this.AllocateAmount(impairmentAdditionTotal, impairmentColumns, closingCost, impairmentAdditions);
                this.AllocateAmount(impairmentReleaseTotal, impairmentColumns, closingCost, impairmentReleases);
                this.AllocateAmount(closingImpairmentTotal, impairmentColumns, closingCost, closingImpairment);
                foreach (ScheduleDisclosureHelper.AllocationField column in aggregateColumns)
                {
                    openingImpairment[column.FieldName] = this.RoundAmount(this.SumAccountCodes(openingImpairment, column.ChildFieldNames));
                    impairmentAdditions[column.FieldName] = this.RoundAmount(this.SumAccountCodes(impairmentAdditions, column.ChildFieldNames));
                    impairmentReleases[column.FieldName] = this.RoundAmount(this.SumAccountCodes(impairmentReleases, column.ChildFieldNames));
                    closingImpairment[column.FieldName] = this.RoundAmount(this.SumAccountCodes(closingImpairment, column.ChildFieldNames));
                }
            }
            // Cost totals are sums of leaf columns only, so aggregate values are not counted
            // twice.
            decimal openingCostTotal = this.SumAccountCodes(openingCost, leafColumns);
            decimal costAdditionTotal = this.SumAccountCodes(costAdditions, leafColumns);
            decimal costDisposalTotal = this.SumAccountCodes(costDisposals, leafColumns);
            decimal costHeldForSaleTotal = this.SumAccountCodes(costHeldForSale, leafColumns);
            decimal costAdjustmentTotal = this.SumAccountCodes(costAdjustments, leafColumns);
            decimal closingCostTotal = this.SumAccountCodes(closingCost, leafColumns);
            // Rows are added in schedule order with a pre-incremented counter starting at 1. When
            // an optional row is skipped, later rows shift down, so sort orders stay contiguous
            // and serve as the join key in AppendAmountColumns.
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), periodBalances.FormatPeriod(Localization2.UiStrings.dGH()), 0, false, openingCost, spec.TotalFieldName, new decimal?(openingCostTotal), false));
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), Localization2.UiStrings.dGh(), 0, false, costAdditions, spec.TotalFieldName, new decimal?(costAdditionTotal), false));
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), Localization2.UiStrings.dGI(), 0, false, costDisposals, spec.TotalFieldName, new decimal?(costDisposalTotal), false));
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), Localization2.UiStrings.dGi(), 0, false, costHeldForSale, spec.TotalFieldName, new decimal?(costHeldForSaleTotal), false));
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), Localization2.UiStrings.dGJ(), 0, false, costAdjustments, spec.TotalFieldName, new decimal?(costAdjustmentTotal), false));
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.CUc(), periodBalances.FormatPeriod(Localization2.UiStrings.dGj()), 0, true, closingCost, spec.TotalFieldName, new decimal?(closingCostTotal), false));
            // The accumulated opening, charge and closing rows show the root totals rather than
            // leaf sums. A spec label takes precedence over the default label when it is not null.
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), periodBalances.FormatPeriod(spec.AccumulatedOpenLabel ?? Localization2.UiStrings.den()), 0, false, periodBalances.openAcc, spec.TotalFieldName, new decimal?(openingAccumulated), false));
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), spec.PeriodExpenseLabel ?? Localization2.UiStrings.deO(), 0, false, periodBalances.depPeriod, spec.TotalFieldName, new decimal?(periodDepreciation), false));
            // The decrease and held-for-sale accumulated rows, by contrast, total their leaf
            // values.
            if (spec.IncludeAccumulatedDecreaseRow)
            {
                rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), spec.AccumulatedDecreaseLabel, 0, false, accumulatedDecrease, spec.TotalFieldName, new decimal?(this.SumAccountCodes(accumulatedDecrease, leafColumns)), false));
            }
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), Localization2.UiStrings.dGK(), 0, false, heldForSaleAccumulated, spec.TotalFieldName, new decimal?(this.SumAccountCodes(heldForSaleAccumulated, leafColumns)), false));
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.CUc(), periodBalances.FormatPeriod(spec.AccumulatedCloseLabel ?? Localization2.UiStrings.deo()), 0, true, periodBalances.closeAcc, spec.TotalFieldName, new decimal?(closingAccumulated), false));
            // These rows appear whenever impairment rows are enabled, even with no root impairment
            // code. In that case every amount is zero.
            if (spec.IncludeImpairmentRows)
            {
                rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), periodBalances.FormatPeriod(spec.ImpairmentOpenLabel), 0, false, openingImpairment, spec.TotalFieldName, new decimal?(openingImpairmentTotal), false));
                rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), Localization2.UiStrings.dGk(), 0, false, impairmentAdditions, spec.TotalFieldName, new decimal?(impairmentAdditionTotal), false));
                rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.DSv(), Localization2.UiStrings.dGL(), 0, false, impairmentReleases, spec.TotalFieldName, new decimal?(impairmentReleaseTotal), false));
                rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.CUc(), periodBalances.FormatPeriod(spec.ImpairmentCloseLabel), 0, true, closingImpairment, spec.TotalFieldName, new decimal?(closingImpairmentTotal), false));
            }
            Dictionary<string, decimal> netBookValue = new Dictionary<string, decimal>();
            foreach (ScheduleDisclosureHelper.AllocationField column in spec.Columns)
            {
                // Net book value per column is closing cost minus closing accumulated minus
                // closing impairment, for leaf and aggregate columns alike. Its total sums the
                // leaves, so it can differ from root cost minus root accumulated when allocations
                // do not fully cover the root amounts.
                netBookValue[column.FieldName] = this.RoundAmount(closingCost[column.FieldName] - periodBalances.closeAcc[column.FieldName] - closingImpairment[column.FieldName]);
            }
            rows.Add(this.CreateAssetRow(++sortOrder, Localization2.UiStrings.CUc(), periodBalances.FormatPeriod(Localization2.UiStrings.dGl()), 0, true, netBookValue, spec.TotalFieldName, new decimal?(this.RoundAmount(this.SumAccountCodes(netBookValue, leafColumns))), true));
            return rows;
        }

        /// <summary>
        /// Returns a null or empty template unchanged. Otherwise it replaces one placeholder token
        /// with code and two other tokens with otherCode, in that order. Under String.Replace, a
        /// null replacement removes the token.
        /// </summary>
        internal static string ReplaceCodePlaceholders(string template, string code, string otherCode)
        {
            if (string.IsNullOrEmpty(template))
            {
                return template;
            }
            return template.Replace(Localization2.UiStrings.dGM(), code).Replace(Localization2.UiStrings.dGm(), otherCode).Replace(Localization2.UiStrings.dGN(), otherCode);
        }

        /// <summary>
        /// Adds decimal columns for amount keys the table lacks, then fills them from the asset
        /// rows. It does nothing for a null table or a null or empty row list.
        /// </summary>
        private static void AppendAmountColumns(DataTable table, List<AssetDisclosureRow> assetRows)
        {
            ScheduleDisclosureHelper.AmountColumnWriter writer = new ScheduleDisclosureHelper.AmountColumnWriter();
            writer.dataTable = table;
            if (writer.dataTable == null || assetRows == null || assetRows.Count == 0)
            {
                return;
            }
            // The column set is the distinct (ordinal, case-sensitive) amount keys of qualifying
            // rows that the writer reports as missing from the table. Columns that already exist
            // are neither re-added nor written here.
            List<string> columnNames = (from key in assetRows.Where(ScheduleDisclosureHelper.DelegateCache.HasAmountsPredicate ?? (ScheduleDisclosureHelper.DelegateCache.HasAmountsPredicate = new Func<AssetDisclosureRow, bool>(ScheduleDisclosureHelper.DelegateCache.Instance.HasAmounts))).SelectMany(ScheduleDisclosureHelper.DelegateCache.AmountKeysSelector ?? (ScheduleDisclosureHelper.DelegateCache.AmountKeysSelector = new Func<AssetDisclosureRow, IEnumerable<string>>(ScheduleDisclosureHelper.DelegateCache.Instance.AmountKeysOf)))
                                        where writer.IsMissingColumn(key)
                                        select key).Distinct(StringComparer.Ordinal).ToList<string>();
            if (columnNames.Count == 0)
            {
                return;
            }
            foreach (string columnName in columnNames)
            {
                DataColumn dataColumn = writer.dataTable.Columns.Add(columnName, typeof(decimal));
                // When the marker column exists, each new column takes its ordinal and pushes it
                // one place right. New columns therefore land just before it in list order.
                // Example: [A, M] with new c1, c2 becomes [A, c1, c2, M].
                if (writer.dataTable.Columns.Contains(Localization2.UiStrings.bpV()))
                {
                    dataColumn.SetOrdinal(writer.dataTable.Columns[Localization2.UiStrings.bpV()].Ordinal);
                }
            }
            // Grouping before ToDictionary means duplicate sort orders pick one row per sort order
            // instead of throwing.
            Dictionary<int, AssetDisclosureRow> rowsBySortOrder = assetRows.GroupBy(ScheduleDisclosureHelper.DelegateCache.SortOrderAssetSelector ?? (ScheduleDisclosureHelper.DelegateCache.SortOrderAssetSelector = new Func<AssetDisclosureRow, int>(ScheduleDisclosureHelper.DelegateCache.Instance.SortOrderOfAsset))).ToDictionary(ScheduleDisclosureHelper.DelegateCache.GroupIdSelector ?? (ScheduleDisclosureHelper.DelegateCache.GroupIdSelector = new Func<IGrouping<int, AssetDisclosureRow>, int>(ScheduleDisclosureHelper.DelegateCache.Instance.GroupKeyInt)), ScheduleDisclosureHelper.DelegateCache.FirstRowSelector ?? (ScheduleDisclosureHelper.DelegateCache.FirstRowSelector = new Func<IGrouping<int, AssetDisclosureRow>, AssetDisclosureRow>(ScheduleDisclosureHelper.DelegateCache.Instance.FirstRowOfGroup)));
            foreach (DataRow dataRow in writer.dataTable.Rows)
            {
                // A DBNull sort order is treated as 0, which matches no schedule row because
                // BuildRows numbers rows from 1. A non-numeric value makes Convert.ToInt32 throw.
                int sortOrder = (dataRow[Localization2.UiStrings.bxt()] == DBNull.Value) ? 0 : Convert.ToInt32(dataRow[Localization2.UiStrings.bxt()]);
                AssetDisclosureRow assetDisclosureRow;
                if (rowsBySortOrder.TryGetValue(sortOrder, out assetDisclosureRow) && assetDisclosureRow.Amounts != null)
                {
                    foreach (string columnName in columnNames)
                    {
                        decimal? amount;
                        // Only keys present with a non-null amount are written. Other cells in the
                        // new columns keep the default DBNull.
                        if (assetDisclosureRow.Amounts.TryGetValue(columnName, out amount) && amount != null)
                        {
                            dataRow[columnName] = amount.Value;
                        }
                    }
                }
            }
        }
    }
}
