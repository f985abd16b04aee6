/*
 * Supplies the small projection and filter functions, plus a few state-holding helper objects,
 * that ScheduleDisclosureHelper's schedule and disclosure queries use. DelegateCache has one
 * shared Instance and a static Func field per projection, and callers fill a field on first use
 * with the pattern "field ?? (field = DelegateCache.Instance.Method)", as FamilyFieldsDictionary
 * shows, so later calls reuse the same delegate. Most of its methods read a single property of
 * project ledger figures, disclosure rows, allocation fields, ledger accounts or account flows. A
 * few derive values, such as a capped contract asset or a zero-padded center code. LedgerLookup,
 * LedgerKeyFilter and KeyPrefixFilter hold state that a query must set before it calls their
 * methods: as-of dates, the current and previous figure maps, a running sort counter, or the entry
 * whose key is tested.
 */
#nullable disable
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using RalveDor.AppClasses.Print.Disclosures;
using RalveDor.AppClasses.Bank;
using RalveDor.AppClasses.ReportBuilder;
using RalveDor.AppClasses.Uas;
using RalveDor.AppClasses.Assets;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Classes;
using RalveDor.Classes.Product.Journal.Transactions;
using DevExpress.XtraEditors;
using RalveDor.AppReports.Common;
using static RalveDor.AppReports.Common.UasStatementMap.Disclosures;
using AccountModels;
namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Holds the reusable delegates and the instance methods they point to. Every static field
        /// starts null and is only set when a caller assigns it, typically through the "??" lazy
        /// pattern with a method group on Instance. Several fields and methods return the same
        /// property under different names, so each query can keep its own field without sharing
        /// state with another query. The methods are instance members, so a delegate built from
        /// them closes over Instance.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache
        {
            /// <summary>
            /// Key and caption projections over ProjectLedgerFigures, used to group, sort or label
            /// per-center contract figures. Selectors A to D and E to F all read CenterId, so any
            /// one of them gives the same key.
            /// </summary>
            public static Func<ProjectLedgerFigures, int> CenterIdSelectorA;
            public static Func<ProjectLedgerFigures, int> CenterIdSelectorB;
            public static Func<ProjectLedgerFigures, string> CenterCodeSelector;
            public static Func<ProjectLedgerFigures, string> CenterNameSelector;
            public static Func<ProjectLedgerFigures, int> CenterIdSelectorC;
            /// <summary>
            /// Amount projections over ProjectLedgerFigures for summing or listing revenue, cost,
            /// provisions, billing, advances, retentions and contract positions. Each field is
            /// meant to hold the matching DelegateCache method, for example
            /// ProvisionBalanceSelector holding ProvisionBalanceTotal.
            /// </summary>
            public static Func<ProjectLedgerFigures, decimal> ContractRevenueSelectorA;
            public static Func<ProjectLedgerFigures, decimal> ContractRevenueSelectorB;
            public static Func<ProjectLedgerFigures, decimal> CostIncurredSelectorA;
            public static Func<ProjectLedgerFigures, decimal> CostIncurredSelectorB;
            public static Func<ProjectLedgerFigures, decimal> ContractRevenueSelectorC;
            public static Func<ProjectLedgerFigures, decimal> CostIncurredSelectorC;
            public static Func<ProjectLedgerFigures, decimal> ContractRevenueSelectorD;
            public static Func<ProjectLedgerFigures, decimal> CostIncurredSelectorD;
            public static Func<ProjectLedgerFigures, decimal> ProvisionsNetSelectorA;
            public static Func<ProjectLedgerFigures, decimal> IncidentalRevenueSelectorA;
            public static Func<ProjectLedgerFigures, decimal> ContractValueSelector;
            public static Func<ProjectLedgerFigures, decimal> CostIncurredSelectorE;
            public static Func<ProjectLedgerFigures, decimal> EstimatedCostSelector;
            public static Func<ProjectLedgerFigures, decimal> ContractRevenueSelectorE;
            public static Func<ProjectLedgerFigures, decimal> ProfitToDateSelector;
            public static Func<ProjectLedgerFigures, decimal> ProvisionBalanceSelector;
            public static Func<ProjectLedgerFigures, decimal> BilledToDateSelector;
            public static Func<ProjectLedgerFigures, decimal> AdvancesBalanceSelectorA;
            public static Func<ProjectLedgerFigures, decimal> RetentionReceivableSelectorA;
            public static Func<ProjectLedgerFigures, decimal> NetContractPositionSelectorA;
            /// <summary>
            /// Pairs with ContractAssetCappedOf, which clamps the contract asset to what billing
            /// and advances can cover, rather than returning the raw balance.
            /// </summary>
            public static Func<ProjectLedgerFigures, decimal> ContractAssetCappedSelector;
            public static Func<ProjectLedgerFigures, decimal> CustomerBalanceSelector;
            public static Func<ProjectLedgerFigures, int> CenterIdSelectorD;
            public static Func<ProjectLedgerFigures, decimal> ContractAssetNetSelector;
            public static Func<ProjectLedgerFigures, decimal> ContractLiabilitySelector;
            public static Func<ProjectLedgerFigures, decimal> RetentionReceivableSelectorB;
            public static Func<ProjectLedgerFigures, decimal> BillingBalanceSelector;
            public static Func<ProjectLedgerFigures, decimal> AdvancesBalanceSelectorB;
            public static Func<ProjectLedgerFigures, decimal> NetContractPositionSelectorB;
            public static Func<ProjectLedgerFigures, decimal> ProvisionsNetSelectorB;
            public static Func<ProjectLedgerFigures, decimal> IncidentalRevenueSelectorB;
            public static Func<ProjectLedgerFigures, decimal> ContractRevenueSelectorF;
            /// <summary>
            /// Projects the key of a grouping of integers keyed by text, matching GroupKeyInt's
            /// first overload.
            /// </summary>
            public static Func<IGrouping<string, int>, string> GroupKeySelector;
            public static Func<ProjectLedgerFigures, int> CenterIdSelectorE;
            public static Func<ProjectLedgerFigures, int> CenterIdSelectorF;
            /// <summary>
            /// Tuple filter whose method keeps only tuples whose second item is strictly positive.
            /// </summary>
            public static Func<Tuple<string, int, int, int>, bool> TupleItemPredicate;
            public static Func<string, string> IdentitySelectorA;
            public static Func<string, string> IdentitySelectorB;
            /// <summary>
            /// Identity and zero projections over strings, as used by FamilyFieldsDictionary to
            /// turn a list of field names into a name-to-zero map.
            /// </summary>
            public static Func<string, decimal> ZeroSelectorA;
            public static Func<string, Dictionary<string, decimal>> FamilyFieldsSelector;
            public static Func<string, string> IdentitySelectorC;
            public static Func<string, decimal> ZeroSelectorB;
            /// <summary>
            /// Sort-key projection over hierarchy nodes; PaddedCenterCode makes numeric codes sort
            /// in numeric order under an ordinal string sort.
            /// </summary>
            public static Func<CostCenterHierarchyService.CenterNode, string> PaddedCodeSelector;
            public static Func<decimal, bool> IsZeroPredicate;
            public static Func<InvestmentPropertyItem, decimal> FairValueSelector;
            public static Func<string, bool> NotDefaultPredicate;
            public static Func<AssetColumn, bool> IsActivePredicate;
            public static Func<AssetColumn, string> FieldNameSelectorColumn;
            public static Func<string, bool> IsNotBlankPredicateA;
            public static Func<string, bool> IsNotBlankPredicateB;
            public static Func<ChartFamily, IEnumerable<string>> PrefixesSelector;
            public static Func<DisclosureStandardRow, int> SortOrderSelectorA;
            public static Func<KeyValuePair<string, (decimal, decimal)>, string> KeySelector;
            /// <summary>
            /// Projections and filters over AllocationField. The field-name and zero pairs (A to I)
            /// feed ToDictionary calls that start every field at 0, and the Allow predicates pick
            /// which fields can receive residual or impairment allocations.
            /// </summary>
            public static Func<AllocationField, bool> IsNotNullEntryPredicate;
            public static Func<DisclosureStandardRow, bool> IsRowTypeAPredicate;
            public static Func<DisclosureStandardRow, int> SortOrderSelectorB;
            public static Func<DisclosureStandardRow, bool> IsRowTypeBPredicate;
            public static Func<DisclosureStandardRow, int> SortOrderSelectorC;
            public static Func<string, string> IdentitySelectorD;
            public static Func<DisclosureStandardRow, bool> HasAmountPredicate;
            public static Func<DisclosureStandardRow, int> SortOrderSelectorD;
            public static Func<DisclosureStandardRow, bool> IsRowTypeCPredicate;
            public static Func<NetLine, IEnumerable<ChartFamily>> FamiliesSelector;
            public static Func<ChartFamily, bool> IsNotNullFamilyPredicateA;
            public static Func<DisclosureStandardRow, bool> IsRowTypeDPredicate;
            public static Func<DisclosureStandardRow, decimal> CurrentAmountSelector;
            public static Func<DisclosureStandardRow, bool> IsRowTypeEPredicate;
            public static Func<DisclosureStandardRow, decimal> PreviousAmountSelector;
            /// <summary>
            /// Filter and projections over aging rows with two text columns and seven decimal
            /// buckets; see HasNonZeroAmounts for which buckets decide whether a row is kept.
            /// </summary>
            public static Func<AccountAgingRow<string, string, decimal, decimal, decimal, decimal, decimal, decimal, decimal>, bool> NonZeroAmountsPredicate;
            public static Func<ChartFamily, IEnumerable<KeyTitle<string, string>>> PrefixPairsSelector;
            public static Func<AccountAgingRow<string, string, decimal, decimal, decimal, decimal, decimal, decimal, decimal>, string> CodeSelector;
            public static Func<AccountAgingRow<string, string, decimal, decimal, decimal, decimal, decimal, decimal, decimal>, decimal> NetSelector;
            public static Func<FixedCapitalRow, IEnumerable<ChartFamily>> FixedCapitalFamiliesSelector;
            public static Func<ChartFamily, bool> IsNotNullFamilyPredicateB;
            public static Func<string, bool> IsNotEmptyPredicate;
            public static Func<AllocationField, bool> IsNotAggregatePredicate;
            public static Func<AllocationField, bool> IsAggregatePredicate;
            public static Func<AllocationField, string> GrossCodeSelector;
            public static Func<AllocationField, string> AccumulatedCodeSelector;
            public static Func<AllocationField, string> FieldNameSelectorA;
            public static Func<AllocationField, decimal> ZeroGrossSelector;
            public static Func<AllocationField, string> FieldNameSelectorB;
            public static Func<AllocationField, decimal> ZeroAccumSelector;
            public static Func<AllocationField, string> FieldNameSelectorC;
            public static Func<AllocationField, decimal> ZeroASelector;
            public static Func<AllocationField, string> FieldNameSelectorD;
            public static Func<AllocationField, decimal> ZeroBSelector;
            public static Func<AllocationField, bool> AllowResidualAccumulatedPredicateA;
            public static Func<AllocationField, bool> AllowResidualAccumulatedPredicateB;
            public static Func<AllocationField, bool> AllowResidualDepreciationPredicate;
            public static Func<AllocationField, string> FieldNameSelectorE;
            public static Func<AllocationField, decimal> ZeroCSelector;
            public static Func<AllocationField, string> FieldNameSelectorF;
            public static Func<AllocationField, decimal> ZeroDSelector;
            public static Func<AllocationField, string> FieldNameSelectorG;
            public static Func<AllocationField, decimal> ZeroESelector;
            public static Func<AllocationField, string> FieldNameSelectorH;
            public static Func<AllocationField, decimal> ZeroFSelector;
            public static Func<AllocationField, string> FieldNameSelectorI;
            public static Func<AllocationField, decimal> ZeroGSelector;
            public static Func<AllocationField, bool> AllowImpairmentPredicate;
            /// <summary>
            /// Projections over asset disclosure rows and their groupings, used to drop rows
            /// without an amounts map, collect amount keys, order rows and take one row per group.
            /// </summary>
            public static Func<AssetDisclosureRow, bool> HasAmountsPredicate;
            public static Func<AssetDisclosureRow, IEnumerable<string>> AmountKeysSelector;
            public static Func<AssetDisclosureRow, int> SortOrderAssetSelector;
            public static Func<IGrouping<int, AssetDisclosureRow>, int> GroupIdSelector;
            public static Func<IGrouping<int, AssetDisclosureRow>, AssetDisclosureRow> FirstRowSelector;
            /// <summary>
            /// Filters DataTable columns down to amount columns by name pattern and projects their
            /// names.
            /// </summary>
            public static Func<DataColumn, bool> IsAmountColumnPredicate;
            public static Func<DataColumn, string> ColumnNameSelector;
            /// <summary>
            /// Two-argument lookup that treats a missing key as 0, so a sum over keys never fails
            /// on a key absent from the dictionary.
            /// </summary>
            public static Func<Dictionary<int, decimal>, int, decimal> AmountLookupSelector;
            /// <summary>
            /// Ledger-account filters and flow projections used for profit and loss splits and
            /// related-party tables; the two KeyCompensation selectors read the same property.
            /// </summary>
            public static Func<LedgerAccount, bool> IsNotProfitLossPredicateA;
            public static Func<LedgerAccount, int> IdSelector;
            public static Func<LedgerAccount, bool> IsNotProfitLossPredicateB;
            public static Func<KeyValuePair<int, decimal>, decimal> ValueSelector;
            public static Func<LedgerAccount, bool> IsProfitLossPredicate;
            public static Func<string, bool> IsNormalizedKindPredicate;
            public static Func<string, int> KindOrderSelector;
            public static Func<AccountFlows, decimal> SalesSelector;
            public static Func<AccountFlows, decimal> PurchasesSelector;
            public static Func<AccountFlows, decimal> ReceiptsSelector;
            public static Func<AccountFlows, decimal> PaymentsSelector;
            public static Func<AccountFlows, decimal> LoansGrantedSelector;
            public static Func<AccountFlows, decimal> LoansReceivedSelector;
            public static Func<AccountFlows, decimal> OtherRevenueSelector;
            public static Func<AccountFlows, decimal> OtherExpenseSelector;
            public static Func<AccountFlows, decimal> KeyCompensationSelectorA;
            public static Func<AccountFlows, decimal> KeyCompensationSelectorB;
            public static Func<LedgerAccount, bool> IsKindMatchPredicate;
            /// <summary>
            /// The single shared instance that every lazily created delegate is bound to; it is
            /// created when the class is first initialised and holds no state of its own.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();
            public DelegateCache()
            {
            }

            internal int CenterIdOf(ProjectLedgerFigures figures)
            {
                return figures.CenterId;
            }

            internal int CenterIdValue(ProjectLedgerFigures figures)
            {
                return figures.CenterId;
            }

            internal string CenterCodeOf(ProjectLedgerFigures figures)
            {
                return figures.CenterCode;
            }

            internal string CenterNameOf(ProjectLedgerFigures figures)
            {
                return figures.CenterName;
            }

            internal int CenterIdForRow(ProjectLedgerFigures figures)
            {
                return figures.CenterId;
            }

            internal decimal ContractRevenueOf(ProjectLedgerFigures figures)
            {
                return figures.ContractRevenue;
            }

            internal decimal ContractRevenueForRow(ProjectLedgerFigures figures)
            {
                return figures.ContractRevenue;
            }

            internal decimal CostIncurredOf(ProjectLedgerFigures figures)
            {
                return figures.CostIncurred;
            }

            internal decimal CostIncurredForRow(ProjectLedgerFigures figures)
            {
                return figures.CostIncurred;
            }

            internal decimal ContractRevenueValue(ProjectLedgerFigures figures)
            {
                return figures.ContractRevenue;
            }

            internal decimal ContractRevenueTotal(ProjectLedgerFigures figures)
            {
                return figures.ContractRevenue;
            }

            internal decimal CostIncurredValue(ProjectLedgerFigures figures)
            {
                return figures.CostIncurred;
            }

            internal decimal CostIncurredTotal(ProjectLedgerFigures figures)
            {
                return figures.CostIncurred;
            }

            internal decimal ProvisionsNetOf(ProjectLedgerFigures figures)
            {
                return figures.ProvisionsNet;
            }

            internal decimal ProvisionsNetTotal(ProjectLedgerFigures figures)
            {
                return figures.ProvisionsNet;
            }

            internal decimal IncidentalRevenueOf(ProjectLedgerFigures figures)
            {
                return figures.IncidentalRevenue;
            }

            internal decimal IncidentalRevenueTotal(ProjectLedgerFigures figures)
            {
                return figures.IncidentalRevenue;
            }

            internal decimal ContractValueOf(ProjectLedgerFigures figures)
            {
                return figures.ContractValue;
            }

            internal decimal CostIncurredSum(ProjectLedgerFigures figures)
            {
                return figures.CostIncurred;
            }

            internal decimal EstimatedCostToCompleteOf(ProjectLedgerFigures figures)
            {
                return figures.EstimatedCostToComplete;
            }

            internal decimal ContractRevenueSum(ProjectLedgerFigures figures)
            {
                return figures.ContractRevenue;
            }

            internal decimal ProfitToDateOf(ProjectLedgerFigures figures)
            {
                return figures.ProfitToDate;
            }

            /// <summary>
            /// Combines the two provision balances into one figure, for example a loss provision of
            /// 100 and a maintenance provision of 25 give 125.
            /// </summary>
            internal decimal ProvisionBalanceTotal(ProjectLedgerFigures figures)
            {
                return figures.LossProvisionBalance + figures.MaintenanceProvisionBalance;
            }

            internal decimal BilledToDateOf(ProjectLedgerFigures figures)
            {
                return figures.BilledToDate;
            }

            internal decimal AdvancesBalanceOf(ProjectLedgerFigures figures)
            {
                return figures.AdvancesBalance;
            }

            internal decimal RetentionReceivableOf(ProjectLedgerFigures figures)
            {
                return figures.RetentionReceivableBalance;
            }

            internal decimal NetContractPositionOf(ProjectLedgerFigures figures)
            {
                return figures.NetContractPosition;
            }

            internal int CenterIdKey(ProjectLedgerFigures figures)
            {
                return figures.CenterId;
            }

            /// <summary>
            /// Returns the contract asset balance only when it is not carried on the customer
            /// account. Otherwise it returns 0, so a balance already shown on the customer account
            /// adds nothing to this figure.
            /// </summary>
            internal decimal ContractAssetOrZero(ProjectLedgerFigures figures)
            {
                if (!figures.ContractAssetOnCustomerAccount)
                {
                    return figures.ContractAssetBalance;
                }
                return decimal.Zero;
            }

            /// <summary>
            /// Caps the positive contract asset at the positive billing balance plus the positive
            /// advances balance, with each term floored at 0 first. Example: asset 500, billing
            /// 200, advances -50 gives min(500, 200 + 0) = 200. A negative asset such as -30 floors
            /// to 0, so the result is 0. As in ContractAssetOrZero, the result is 0 when the asset
            /// sits on the customer account.
            /// </summary>
            internal decimal ContractAssetCappedOf(ProjectLedgerFigures figures)
            {
                if (!figures.ContractAssetOnCustomerAccount)
                {
                    return Math.Min(Math.Max(decimal.Zero, figures.ContractAssetBalance), Math.Max(decimal.Zero, figures.BillingBalance) + Math.Max(decimal.Zero, figures.AdvancesBalance));
                }
                return decimal.Zero;
            }

            internal decimal CustomerBalanceOf(ProjectLedgerFigures figures)
            {
                return figures.CustomerBalance;
            }

            internal decimal ContractAssetNetOf(ProjectLedgerFigures figures)
            {
                return figures.ContractAssetNet;
            }

            internal decimal ContractLiabilityNetOf(ProjectLedgerFigures figures)
            {
                return figures.ContractLiabilityNet;
            }

            internal decimal RetentionReceivableValue(ProjectLedgerFigures figures)
            {
                return figures.RetentionReceivableBalance;
            }

            internal decimal BillingBalanceOf(ProjectLedgerFigures figures)
            {
                return figures.BillingBalance;
            }

            internal decimal AdvancesBalanceValue(ProjectLedgerFigures figures)
            {
                return figures.AdvancesBalance;
            }

            internal decimal NetContractPositionValue(ProjectLedgerFigures figures)
            {
                return figures.NetContractPosition;
            }

            /// <summary>
            /// Returns the grouping key; the overload further down does the same for groupings of
            /// asset disclosure rows keyed by int.
            /// </summary>
            internal string GroupKeyInt(IGrouping<string, int> group)
            {
                return group.Key;
            }

            internal int CenterIdSortKey(ProjectLedgerFigures figures)
            {
                return figures.CenterId;
            }

            internal int CenterIdSortOrder(ProjectLedgerFigures figures)
            {
                return figures.CenterId;
            }

            /// <summary>
            /// Strictly positive test on the second tuple item: 0 and negative counts are rejected.
            /// </summary>
            internal bool TupleItem2Positive(Tuple<string, int, int, int> tuple)
            {
                return tuple.Item2 > 0;
            }

            internal string Identity(string text)
            {
                return text;
            }

            /// <summary>
            /// Ignores its argument and builds a new dictionary from
            /// ScheduleDisclosureHelper.FamilyFields, mapping each name to 0. Both projections are
            /// fetched through the lazy "??" pattern, so they are created once and reused on later
            /// calls. Each call returns a separate dictionary, so a caller can add to one family's
            /// totals without touching another's. ToDictionary throws ArgumentException if
            /// FamilyFields holds the same name twice.
            /// </summary>
            internal Dictionary<string, decimal> FamilyFieldsDictionary(string text)
            {
                return ScheduleDisclosureHelper.FamilyFields.ToDictionary(IdentitySelectorB ?? (IdentitySelectorB = DelegateCache.Instance.IdentityCopy), ZeroSelectorA ?? (ZeroSelectorA = DelegateCache.Instance.ZeroDecimalOf));
            }

            internal string IdentityCopy(string text)
            {
                return text;
            }

            internal decimal ZeroDecimalOf(string text)
            {
                return decimal.Zero;
            }

            internal string IdentityText(string text)
            {
                return text;
            }

            internal decimal ZeroAmount(string text)
            {
                return decimal.Zero;
            }

            /// <summary>
            /// Builds a sort key for a center node. A code made only of digits is left-padded with
            /// zeros to 12 characters; any other code gets a fixed UiStrings prefix instead.
            /// </summary>
            internal string PaddedCenterCode(CostCenterHierarchyService.CenterNode node)
            {
                // A null code is treated as empty, and surrounding spaces are trimmed before the
                // digit test, so " 123 " is handled as "123".
                string nodeCode = (node.CenterCode ?? string.Empty).Trim();
                // The length check matters because All returns true for an empty sequence; without
                // it an empty code would be padded to twelve zeros instead of taking the prefix
                // branch.
                if (nodeCode.Length > 0 && nodeCode.All(char.IsDigit))
                {
                    // Example: "123" becomes "000000000123". Codes longer than 12 digits are
                    // returned unchanged, because PadLeft never truncates.
                    return nodeCode.PadLeft(12, '0');
                }
                // Non-numeric codes, and empty or null codes, get the UiStrings prefix, which
                // gives them a key distinct from any padded numeric code.
                return Localization2.UiStrings.iZN() + nodeCode;
            }

            /// <summary>
            /// Decimal equality ignores scale, so 0.00m also counts as zero here.
            /// </summary>
            internal bool IsZero(decimal amount)
            {
                return amount == decimal.Zero;
            }

            internal decimal FairValueSurplusDeficitOf(InvestmentPropertyItem item)
            {
                return item.FairValueSurplusDeficit;
            }

            /// <summary>
            /// Rejects exactly the UiStrings.ddc value by ordinal comparison. That same value is
            /// used as the third column key in LedgerLookup.BuildMatrixRow.
            /// </summary>
            internal bool NotDefaultCode(string text)
            {
                return text != Localization2.UiStrings.ddc();
            }

            internal bool IsActiveColumn(AssetColumn column)
            {
                return column.IsActive;
            }

            internal string FieldNameOfColumn(AssetColumn column)
            {
                return column.FieldName;
            }

            /// <summary>
            /// Rejects null, empty and whitespace-only strings; IsNotWhiteSpace below behaves
            /// identically, while IsNotEmpty accepts a string of spaces.
            /// </summary>
            internal bool IsNotBlank(string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal bool IsNotWhiteSpace(string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal IEnumerable<string> PrefixesOf(ChartFamily family)
            {
                return family.Prefixes;
            }

            internal int SortOrderOf(DisclosureStandardRow row)
            {
                return row.SortOrder;
            }

            internal string KeyOfPair(KeyValuePair<string, (decimal, decimal)> pair)
            {
                return pair.Key;
            }

            /// <summary>
            /// Null filter applied before any AllocationField property is read, so later
            /// projections do not dereference a null entry.
            /// </summary>
            internal bool IsNotNullEntry(AllocationField field)
            {
                return field != null;
            }

            /// <summary>
            /// Ordinal, case-sensitive match against a UiStrings value; a null RowType gives false.
            /// IsRowTypeB and IsRowTypeC test the same value, and IsRowTypeE and IsRowTypeF share a
            /// second value.
            /// </summary>
            internal bool IsRowTypeA(DisclosureStandardRow row)
            {
                return row.RowType == Localization2.UiStrings.CUc();
            }

            internal int SortOrderB(DisclosureStandardRow row)
            {
                return row.SortOrder;
            }

            internal bool IsRowTypeB(DisclosureStandardRow row)
            {
                return row.RowType == Localization2.UiStrings.CUc();
            }

            internal int SortOrderC(DisclosureStandardRow row)
            {
                return row.SortOrder;
            }

            internal string IdentityE(string text)
            {
                return text;
            }

            internal bool IsRowTypeC(DisclosureStandardRow row)
            {
                return row.RowType == Localization2.UiStrings.CUc();
            }

            internal int SortOrderD(DisclosureStandardRow row)
            {
                return row.SortOrder;
            }

            /// <summary>
            /// Keeps a row if either period has a non-zero amount: current 0 and previous 5 gives
            /// true, and both 0 gives false. Current is checked first, so previous is read only
            /// when current is zero.
            /// </summary>
            internal bool HasAmount(DisclosureStandardRow row)
            {
                if (!(row.CurrentAmount != decimal.Zero))
                {
                    return row.PreviousAmount != decimal.Zero;
                }
                return true;
            }

            /// <summary>
            /// Returns whatever NetLine.Families yields; IsNotNullFamilyPredicateA is paired with
            /// it to drop null families before their prefixes are read.
            /// </summary>
            internal IEnumerable<ChartFamily> FamiliesOfNetLine(NetLine line)
            {
                return line.Families();
            }

            internal bool IsNotNullFamily(ChartFamily family)
            {
                return family != null;
            }

            internal bool IsRowTypeE(DisclosureStandardRow row)
            {
                return row.RowType == Localization2.UiStrings.DSv();
            }

            internal decimal CurrentAmountOf(DisclosureStandardRow row)
            {
                return row.CurrentAmount;
            }

            internal bool IsRowTypeF(DisclosureStandardRow row)
            {
                return row.RowType == Localization2.UiStrings.DSv();
            }

            internal decimal PreviousAmountOf(DisclosureStandardRow row)
            {
                return row.PreviousAmount;
            }

            /// <summary>
            /// Returns false only when all seven buckets are zero: net, before cutoff, under one,
            /// one to three, over three, unapplied and not aged. Any single non-zero bucket keeps
            /// the row, even when the net is 0 because amounts in different buckets offset each
            /// other.
            /// </summary>
            internal bool HasNonZeroAmounts(AccountAgingRow<string, string, decimal, decimal, decimal, decimal, decimal, decimal, decimal> row)
            {
                if (!(row.Net != decimal.Zero) && !(row.BeforeCutoff != decimal.Zero) && !(row.UnderOne != decimal.Zero) && !(row.OneToThree != decimal.Zero) && !(row.OverThree != decimal.Zero) && !(row.Unapplied != decimal.Zero))
                {
                    return row.NotAged != decimal.Zero;
                }
                return true;
            }

            /// <summary>
            /// Projects every prefix of the family through FamilyTitleSelector.MakeGroupKey, which
            /// can read the family from the selector object.
            /// </summary>
            internal IEnumerable<KeyTitle<string, string>> PrefixPairsOf(ChartFamily family)
            {
                // A separate selector object per call means each family's projection keeps its own
                // family reference even after the lazy Select is enumerated later.
                FamilyTitleSelector selector = new FamilyTitleSelector();
                selector.family = family;
                // Select is deferred, so MakeGroupKey runs only when the result is enumerated. A
                // null Prefixes collection throws at this call.
                return selector.family.Prefixes.Select(selector.MakeGroupKey);
            }

            internal string CodeOf(AccountAgingRow<string, string, decimal, decimal, decimal, decimal, decimal, decimal, decimal> row)
            {
                return row.Code;
            }

            internal decimal NetOf(AccountAgingRow<string, string, decimal, decimal, decimal, decimal, decimal, decimal, decimal> row)
            {
                return row.Net;
            }

            /// <summary>
            /// Same projection as FamiliesOfNetLine but for fixed capital rows;
            /// IsNotNullFamilyPredicateB is the null filter paired with it.
            /// </summary>
            internal IEnumerable<ChartFamily> FamiliesOfFixedCapital(FixedCapitalRow row)
            {
                return row.Families();
            }

            internal bool IsNotNullFamilyB(ChartFamily family)
            {
                return family != null;
            }

            /// <summary>
            /// Only null and "" are rejected; whitespace-only text passes, unlike IsNotBlank.
            /// </summary>
            internal bool IsNotEmpty(string text)
            {
                return !string.IsNullOrEmpty(text);
            }

            /// <summary>
            /// IsNotAggregate and IsAggregate split allocation fields into two disjoint sets, so
            /// together they cover every non-null field exactly once.
            /// </summary>
            internal bool IsNotAggregate(AllocationField field)
            {
                return !field.IsAggregate;
            }

            internal bool IsAggregate(AllocationField field)
            {
                return field.IsAggregate;
            }

            internal string GrossCodeOf(AllocationField field)
            {
                return field.GrossCode;
            }

            internal string AccumulatedCodeOf(AllocationField field)
            {
                return field.AccumulatedCode;
            }

            internal string FieldNameOf(AllocationField field)
            {
                return field.FieldName;
            }

            /// <summary>
            /// The Zero methods ignore the field and return 0; paired with a FieldName method as
            /// ToDictionary selectors, they start every field's total at 0.
            /// </summary>
            internal decimal ZeroGross(AllocationField field)
            {
                return decimal.Zero;
            }

            internal string FieldNameAltA(AllocationField field)
            {
                return field.FieldName;
            }

            internal decimal ZeroAccum(AllocationField field)
            {
                return decimal.Zero;
            }

            internal string FieldNameAltB(AllocationField field)
            {
                return field.FieldName;
            }

            internal decimal ZeroA(AllocationField field)
            {
                return decimal.Zero;
            }

            internal string FieldNameAltC(AllocationField field)
            {
                return field.FieldName;
            }

            internal decimal ZeroB(AllocationField field)
            {
                return decimal.Zero;
            }

            /// <summary>
            /// AllowResidualAccumulatedOf and AllowResidualAccumulatedValue read the same flag;
            /// each has its own cached delegate field, A and B.
            /// </summary>
            internal bool AllowResidualAccumulatedOf(AllocationField field)
            {
                return field.AllowResidualAccumulated;
            }

            internal bool AllowResidualAccumulatedValue(AllocationField field)
            {
                return field.AllowResidualAccumulated;
            }

            internal bool AllowResidualDepreciationOf(AllocationField field)
            {
                return field.AllowResidualDepreciation;
            }

            internal string FieldNameAltD(AllocationField field)
            {
                return field.FieldName;
            }

            internal decimal ZeroC(AllocationField field)
            {
                return decimal.Zero;
            }

            internal string FieldNameAltE(AllocationField field)
            {
                return field.FieldName;
            }

            internal decimal ZeroD(AllocationField field)
            {
                return decimal.Zero;
            }

            internal string FieldNameAltF(AllocationField field)
            {
                return field.FieldName;
            }

            internal decimal ZeroE(AllocationField field)
            {
                return decimal.Zero;
            }

            internal string FieldNameAltG(AllocationField field)
            {
                return field.FieldName;
            }

            internal decimal ZeroF(AllocationField field)
            {
                return decimal.Zero;
            }

            internal string FieldNameAltH(AllocationField field)
            {
                return field.FieldName;
            }

            internal decimal ZeroG(AllocationField field)
            {
                return decimal.Zero;
            }

            internal bool AllowImpairmentAllocationOf(AllocationField field)
            {
                return field.AllowImpairmentAllocation;
            }

            /// <summary>
            /// Filter to run before AmountKeysOf, because that method reads Amounts.Keys directly
            /// and throws NullReferenceException on a row without an amounts map.
            /// </summary>
            internal bool HasAmounts(AssetDisclosureRow row)
            {
                return row.Amounts != null;
            }

            /// <summary>
            /// Returns the live key collection of the row's amounts dictionary, not a snapshot, so
            /// adding amounts while enumerating the keys throws InvalidOperationException.
            /// </summary>
            internal IEnumerable<string> AmountKeysOf(AssetDisclosureRow row)
            {
                return row.Amounts.Keys;
            }

            internal int SortOrderOfAsset(AssetDisclosureRow row)
            {
                return row.SortOrder;
            }

            internal int GroupKeyInt(IGrouping<int, AssetDisclosureRow> group)
            {
                return group.Key;
            }

            /// <summary>
            /// First throws on an empty sequence; groupings produced by GroupBy always hold at
            /// least one element, so the first row stands in for its group.
            /// </summary>
            internal AssetDisclosureRow FirstRowOfGroup(IGrouping<int, AssetDisclosureRow> group)
            {
                return group.First();
            }

            /// <summary>
            /// Classifies a DataTable column as an amount column when its name matches
            /// ScheduleDisclosureHelper.AssetAmountColumnPattern; no other column property is
            /// examined.
            /// </summary>
            internal bool IsAmountColumn(DataColumn column)
            {
                return ScheduleDisclosureHelper.AssetAmountColumnPattern.IsMatch(column.ColumnName);
            }

            internal string ColumnNameOf(DataColumn column)
            {
                return column.ColumnName;
            }

            /// <summary>
            /// A missing key yields 0 instead of throwing, for example a center id with no amount
            /// in this dictionary contributes 0 to a sum.
            /// </summary>
            internal decimal LookupAmount(Dictionary<int, decimal> amounts, int key)
            {
                if (!amounts.TryGetValue(key, out var value))
                {
                    return decimal.Zero;
                }
                return value;
            }

            /// <summary>
            /// IsNotProfitLoss and IsNotProfitLossCopy are the same test; IsProfitLoss below is its
            /// complement, so the two filters split accounts into balance-sheet and profit and loss
            /// sets.
            /// </summary>
            internal bool IsNotProfitLoss(LedgerAccount account)
            {
                return !account.IsProfitLoss;
            }

            internal int IdOf(LedgerAccount account)
            {
                return account.Id;
            }

            internal bool IsNotProfitLossCopy(LedgerAccount account)
            {
                return !account.IsProfitLoss;
            }

            internal decimal ValueOfPair(KeyValuePair<int, decimal> pair)
            {
                return pair.Value;
            }

            internal bool IsProfitLoss(LedgerAccount account)
            {
                return account.IsProfitLoss;
            }

            /// <summary>
            /// Accepts a kind only when RelatedPartyKinds.Normalize maps it to a non-null value;
            /// kinds it does not recognise are filtered out before KindOrder orders the rest.
            /// </summary>
            internal bool IsNormalizedKind(string kind)
            {
                return RelatedPartyKinds.Normalize(kind) != null;
            }

            /// <summary>
            /// The ordering comes entirely from RelatedPartyKinds.OrderOf, so changing the
            /// related-party table order means changing that method, not this one.
            /// </summary>
            internal int KindOrder(string kind)
            {
                return RelatedPartyKinds.OrderOf(kind);
            }

            internal decimal SalesOf(AccountFlows flows)
            {
                return flows.Sales;
            }

            internal decimal PurchasesOf(AccountFlows flows)
            {
                return flows.Purchases;
            }

            internal decimal ReceiptsOf(AccountFlows flows)
            {
                return flows.Receipts;
            }

            internal decimal PaymentsOf(AccountFlows flows)
            {
                return flows.Payments;
            }

            internal decimal LoansGrantedOf(AccountFlows flows)
            {
                return flows.LoansGranted;
            }

            internal decimal LoansReceivedOf(AccountFlows flows)
            {
                return flows.LoansReceived;
            }

            internal decimal OtherRevenueOf(AccountFlows flows)
            {
                return flows.OtherRevenue;
            }

            internal decimal OtherExpenseOf(AccountFlows flows)
            {
                return flows.OtherExpense;
            }

            /// <summary>
            /// KeyCompensationOf and KeyCompensationCopy return the same value, backing the two
            /// KeyCompensation selector fields.
            /// </summary>
            internal decimal KeyCompensationOf(AccountFlows flows)
            {
                return flows.KeyCompensation;
            }

            internal decimal KeyCompensationCopy(AccountFlows flows)
            {
                return flows.KeyCompensation;
            }

            /// <summary>
            /// Ordinal, case-sensitive comparison of the account kind with a UiStrings value; a
            /// null Kind never matches.
            /// </summary>
            internal bool IsKindMatch(LedgerAccount account)
            {
                return account.Kind == Localization2.UiStrings.kfV();
            }
        }

        /// <summary>
        /// Holds one trial balance entry so that MatchesPrefix can be passed as a predicate over a
        /// list of prefixes, for example in an Any call, to ask whether that entry's key falls
        /// under any of them.
        /// </summary>
        private sealed class LedgerKeyFilter
        {
            /// <summary>
            /// Must be set before MatchesPrefix runs; the default pair has a null key, and
            /// StartsWith on it throws NullReferenceException.
            /// </summary>
            public KeyValuePair<string, TrialBalanceRow> PrefixEntry;
            public LedgerKeyFilter()
            {
            }

            /// <summary>
            /// Ordinal, case-sensitive test: key "4100" matches prefix "41" but not "42". An empty
            /// prefix matches every key, and a null prefix throws ArgumentNullException.
            /// </summary>
            internal bool MatchesPrefix(string prefix)
            {
                return PrefixEntry.Key.StartsWith(prefix, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Per-query state for building contract matrix rows from two periods of figures keyed by
        /// center id. The caller fills the dates and both maps first; sort is then advanced row by
        /// row through BuildMatrixRow.
        /// </summary>
        private sealed class LedgerLookup
        {
            public System.DateTime currentAsOfDate;
            /// <summary>
            /// Null when there is no comparative period; InProgressPrevious must not be called in
            /// that case.
            /// </summary>
            public System.Nullable<System.DateTime> previousAsOfDate;
            public Dictionary<int, ProjectLedgerFigures> current;
            public Dictionary<int, ProjectLedgerFigures> previous;
            /// <summary>
            /// Running row order shared by every row this lookup builds, so rows from one query get
            /// consecutive positions.
            /// </summary>
            public int sort;
            public LedgerLookup()
            {
            }

            /// <summary>
            /// Tests whether the project counts as in progress at the current as-of date, as
            /// decided by ProjectLedgerFigures.InProgressAt.
            /// </summary>
            internal bool InProgressCurrent(ProjectLedgerFigures figures)
            {
                return figures.InProgressAt(currentAsOfDate);
            }

            /// <summary>
            /// Reading Value on a null previousAsOfDate throws InvalidOperationException, so
            /// callers use this filter only when a previous period exists.
            /// </summary>
            internal bool InProgressPrevious(ProjectLedgerFigures figures)
            {
                return figures.InProgressAt(previousAsOfDate.Value);
            }

            /// <summary>
            /// Prefers the current period's figures and falls back to the previous period, so a
            /// project that only existed last period can still be labelled. An id missing from both
            /// maps makes the previous indexer throw KeyNotFoundException.
            /// </summary>
            internal ProjectLedgerFigures FiguresById(int centerId)
            {
                if (!current.ContainsKey(centerId))
                {
                    return previous[centerId];
                }
                return current[centerId];
            }

            /// <summary>
            /// Returns null rather than 0 when the center has no current figures, so a missing
            /// project stays distinguishable from a real zero amount. The selector picks which
            /// figure is read.
            /// </summary>
            internal decimal? CurrentValueOf(int centerId, Func<ProjectLedgerFigures, decimal> selector)
            {
                if (!current.ContainsKey(centerId))
                {
                    return default(decimal?);
                }
                decimal value = selector.Invoke(current[centerId]);
                return new decimal?(value);
            }

            /// <summary>
            /// Mirror of CurrentValueOf for the previous period: null when the center is absent
            /// there, otherwise the selected figure.
            /// </summary>
            internal decimal? PreviousValueOf(int centerId, Func<ProjectLedgerFigures, decimal> selector)
            {
                if (!previous.ContainsKey(centerId))
                {
                    return default(decimal?);
                }
                decimal value = selector.Invoke(previous[centerId]);
                return new decimal?(value);
            }

            /// <summary>
            /// Uses the same current-then-previous preference as FiguresById and throws
            /// KeyNotFoundException in the same case.
            /// </summary>
            internal string CaptionWithContract(int centerId)
            {
                ProjectLedgerFigures projectFigure = (current.ContainsKey(centerId) ? current[centerId] : previous[centerId]);
                // The contract number is added, between two UiStrings fragments, only when it is
                // not blank; otherwise the caption is returned unchanged.
                return projectFigure.Caption + (string.IsNullOrWhiteSpace(projectFigure.ContractNo) ? string.Empty : Localization2.UiStrings.lnG() + projectFigure.ContractNo + Localization2.UiStrings.EU());
            }

            /// <summary>
            /// Builds one matrix row with three value columns: the current value, the previous
            /// value, and the current value again under a third key. A null value stays null in its
            /// column.
            /// </summary>
            internal MatrixDisclosureRow BuildMatrixRow(string caption, decimal? currentValue, decimal? previousValue, string rowKey)
            {
                // sort is passed by ref, so any change CreateMatrixRow makes to it persists in
                // this lookup and carries over to the next row.
                return ScheduleDisclosureHelper.CreateMatrixRow(ref sort, string.Empty, caption, rowKey, new KeyValuePair<string, decimal?>[] { ScheduleDisclosureHelper.MakeValueEntry(Localization2.UiStrings.ddb(), currentValue), ScheduleDisclosureHelper.MakeValueEntry(Localization2.UiStrings.ddC(), previousValue), ScheduleDisclosureHelper.MakeValueEntry(Localization2.UiStrings.ddc(), currentValue) });
            }
        }

        private sealed partial class KeyPrefixFilter
        {
            /// <summary>
            /// Holds one account balance entry so MatchesPrefix can serve as a prefix predicate,
            /// the same way LedgerKeyFilter does for trial balance rows.
            /// </summary>
            public KeyValuePair<string, AccountBalance> Entry;
            public KeyPrefixFilter()
            {
            }

            /// <summary>
            /// Ordinal, case-sensitive StartsWith on the entry key; an empty prefix matches
            /// everything, and an unset entry has a null key that throws.
            /// </summary>
            internal bool MatchesPrefix(string prefix)
            {
                return Entry.Key.StartsWith(prefix, StringComparison.Ordinal);
            }
        }
    }

}
