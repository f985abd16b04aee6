/*
 * Builds the row lists and one matrix table behind several schedule disclosures: investments,
 * activity revenue, other revenue, contra accounts, receivable or payable aging, and a five-period
 * matrix by cost center. The four balance-based builders follow one pattern. They collect the
 * chart prefixes of every line they will show and call BuildLedger once to get current and
 * previous balances. They then turn line families into rows with SumBalances, AddFamilyRows and
 * the row helpers, while a shared sort counter numbers rows in output order. The aging builder
 * reads a bucketed DataTable from KashfHisab through an AgingBuilder holding its state, and the
 * matrix builder drives CostCenterParts delegates per period and records per-period results in the
 * table's ExtendedProperties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AccountModels;
using App;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Each active net line shows its asset balance less its contra balance when the contra is
        /// active, active associate lines collapse into one row, and a total row closes the list.
        /// Example: an asset of 1,000 current and 900 previous with a contra of 200 and 150 gives a
        /// row of 800 and 750.
        /// </summary>
        private List<DisclosureStandardRow> BuildInvestmentRows(
            DisclosureDefinition d,
            int fiscalYearId,
            int? costCenterId,
            DateTime fromDate,
            DateTime? toDate,
            int voucherTypeId,
            bool onlyPendingUAS)
        {
            var rows = new List<DisclosureStandardRow>();
            int sort = 0;
            // The ledger must cover every prefix any row will read, so the families of each net
            // line, with null ones dropped, are joined with the associate lines before the single
            // BuildLedger call.
            var lines = UasStatementMap.Disclosures.InvestmentNetLines
                .SelectMany(DelegateCache.Instance.FamiliesOfNetLine)
                .Where(DelegateCache.Instance.IsNotNullFamily)
                .Concat(UasStatementMap.Disclosures.InvestmentAssociateLines);
            var b = BuildLedger(CollectChartPrefixes(lines), BalanceBasis.BalanceSheet, fiscalYearId,
                costCenterId, fromDate, toDate, voucherTypeId, onlyPendingUAS, false);
            foreach (var line in UasStatementMap.Disclosures.InvestmentNetLines)
            {
                if (!UasStatementMap.Disclosures.IsActive(line.Asset)) continue;
                var cur = SumBalances(b.Current, line.Asset.Prefixes,
                    BalanceBasis.BalanceSheet);
                var prev = SumBalances(b.Previous, line.Asset.Prefixes,
                    BalanceBasis.BalanceSheet);
                // Contra balances use the credit-natural basis so a credit balance comes back
                // positive and can be subtracted from the asset.
                var contraCur = UasStatementMap.Disclosures.IsActive(line.Contra)
                    ? SumBalances(b.Current, line.Contra.Prefixes,
                        BalanceBasis.CreditNatural)
                    : 0m;
                var contraPrev = UasStatementMap.Disclosures.IsActive(line.Contra)
                    ? SumBalances(b.Previous, line.Contra.Prefixes,
                        BalanceBasis.CreditNatural)
                    : 0m;
                rows.Add(CreateSectionRow(line.Asset.First, line.Title, ++sort,
                    cur - contraCur, prev - contraPrev));
            }

            var associates = UasStatementMap.Disclosures.Active(UasStatementMap.Disclosures
                .InvestmentAssociateLines).ToList();
            if (associates.Count > 0)
            {
                var prefixes = CollectChartPrefixes(associates);
                // The associate row's guide number is all of its prefixes joined, so one row
                // stands for the whole group.
                rows.Add(CreateSectionRow(string.Join(UiStrings.Lu(),
                        prefixes), UiStrings.dfh(), ++sort,
                    SumBalances(b.Current, prefixes, BalanceBasis.BalanceSheet),
                    SumBalances(b.Previous, prefixes, BalanceBasis.BalanceSheet)));
            }

            // The total is taken from rows already in the list, picked by the cached filters, so
            // it has to be added last.
            rows.Add(CreateTotalRow(UiStrings.dfI(), ++sort,
                rows.Where(DelegateCache.Instance.IsRowTypeE).Sum(DelegateCache.Instance.CurrentAmountOf),
                rows.Where(DelegateCache.Instance.IsRowTypeF).Sum(DelegateCache.Instance.PreviousAmountOf)));
            return rows;
        }

        /// <summary>
        /// Revenue family rows come first. When scrap sales have a balance in either period, they
        /// appear as a subtotal plus a negated scrap row, and the final total is main minus scrap.
        /// Example: main 10,000 and scrap 500 give a subtotal of 10,000, a scrap row of -500 and a
        /// total of 9,500. With zero scrap, only the total, equal to main, follows the families.
        /// </summary>
        private List<DisclosureStandardRow> BuildActivityRevenueRows(
            DisclosureDefinition d,
            int fiscalYearId,
            int? costCenterId,
            DateTime fromDate,
            DateTime? toDate,
            int voucherTypeId,
            bool onlyPendingUAS)
        {
            var rows = new List<DisclosureStandardRow>();
            int sort = 0;
            var b = BuildLedger(CollectChartPrefixes(UasStatementMap.Disclosures
                    .ActivityRevenueLines),
                BalanceBasis.ProfitLoss, fiscalYearId,
                costCenterId, fromDate, toDate, voucherTypeId,
                onlyPendingUAS, true);
            // AddFamilyRows appends rows, advances sort by reference and returns the (current,
            // previous) sums of what it added.
            var main = AddFamilyRows(rows, ref sort,
                UasStatementMap.Disclosures.ActivityRevenueLines, b, true);
            decimal salesCur = 0m;
            decimal salesPrev = 0m;
            if (UasStatementMap.Disclosures.IsActive(
                    UasStatementMap.Disclosures.ActivityRevenueScrapSales))
            {
                salesCur = SumBalances(b.Current,
                    UasStatementMap.Disclosures.ActivityRevenueScrapSales.Prefixes,
                    BalanceBasis.ProfitLoss);
                salesPrev = SumBalances(b.Previous,
                    UasStatementMap.Disclosures.ActivityRevenueScrapSales.Prefixes,
                    BalanceBasis.ProfitLoss);
            }

            // Both periods are tested so that scrap which is zero now but had a prior balance
            // still gets its subtotal and scrap row.
            if (salesCur != 0m || salesPrev != 0m)
            {
                rows.Add(CreateTotalRow(UiStrings.dfi(), ++sort,
                    main.Item1, main.Item2));
                rows.Add(CreateSectionRow(UasStatementMap.Disclosures.ActivityRevenueScrapSales.Join(
                        UiStrings.Lu()),
                    UasStatementMap.Disclosures.ActivityRevenueScrapSales.Title,
                    ++sort, -salesCur, -salesPrev));
            }
            rows.Add(CreateTotalRow(UiStrings.dfJ(), ++sort,
                main.Item1 - salesCur, main.Item2 - salesPrev));
            return rows;
        }

        /// <summary>
        /// Splits the active other-revenue lines into those matching the transfer root's prefixes
        /// and the rest. Transfers are shown first with a subtotal, then the rest, closed by a
        /// grand total that adds both blocks.
        /// </summary>
        private List<DisclosureStandardRow> BuildOtherRevenueRows(
            DisclosureDefinition d,
            int fiscalYearId,
            int? costCenterId,
            DateTime fromDate,
            DateTime? toDate,
            int voucherTypeId,
            bool onlyPendingUAS)
        {
            var filter = new TransferPrefixFilter();
            var rows = new List<DisclosureStandardRow>();
            int sort = 0;
            var transferRoot = UasStatementMap.Disclosures.OtherRevenueTransferRoot;
            // An inactive transfer root leaves the filter with no prefixes, which later skips the
            // transfer-root rows and makes their totals (0, 0).
            filter.transferPrefixes = UasStatementMap.Disclosures.IsActive(transferRoot)
                ? CollectChartPrefixes(transferRoot.Prefixes)
                : Array.Empty<string>();
            var roots = UasStatementMap.Disclosures.Active(UasStatementMap.Disclosures
                    .OtherRevenueLines)
                .ToList();
            var transfers = roots.Where(filter.HasTransferPrefix).ToList();
            // Except puts each line in only one of the two blocks, so no line is counted in both
            // the transfer subtotal and the rest.
            var current = roots.Except(transfers).ToList();
            // The transfer prefixes are added to the ledger request so balances under the transfer
            // root are loaded for AddFamilyWithTotal.
            var b = BuildLedger(CollectChartPrefixes(roots).Concat(filter.transferPrefixes),
                BalanceBasis.ProfitLoss, fiscalYearId,
                costCenterId, fromDate, toDate, voucherTypeId,
                onlyPendingUAS, true);
            var main = AddFamilyRows(rows, ref sort, transfers, b, true);
            var transferTotals = filter.transferPrefixes.Length != 0
                ? AddFamilyWithTotal(rows, ref sort, transferRoot, transfers, b)
                : (0m, 0m);
            // The transfer subtotal combines the transfer lines' sums with the transfer root's own
            // family total.
            var transferCur = main.Item1 + transferTotals.Item1;
            var transferPrev = main.Item2 + transferTotals.Item2;
            rows.Add(CreateTotalRow(UiStrings.dfj(), ++sort,
                transferCur, transferPrev));

            var other = AddFamilyRows(rows, ref sort, current, b, true);
            rows.Add(CreateTotalRow(UiStrings.dfK(), ++sort,
                transferCur + other.Item1, transferPrev + other.Item2));
            return rows;
        }

        /// <summary>
        /// Lists debit-side families and credit-side families, each followed by its total, then a
        /// net row of debit minus credit only when that is nonzero in either period. Example: debit
        /// 700 and credit 450 give a net row of 250.
        /// </summary>
        private List<DisclosureStandardRow> BuildContraRows(
            DisclosureDefinition d,
            int fiscalYearId,
            int? costCenterId,
            DateTime fromDate,
            DateTime? toDate,
            int voucherTypeId,
            bool onlyPendingUAS)
        {
            var rows = new List<DisclosureStandardRow>();
            int sort = 0;
            var b = BuildLedger(CollectChartPrefixes(UasStatementMap.Disclosures
                    .ContraDebitLines
                    .Concat(UasStatementMap.Disclosures.ContraCreditLines)),
                BalanceBasis.BalanceSheet, fiscalYearId,
                costCenterId, fromDate, toDate, voucherTypeId,
                onlyPendingUAS, true);
            var debit = AddFamilyRows(rows, ref sort,
                UasStatementMap.Disclosures.ContraDebitLines, b, true);
            rows.Add(CreateTotalRow(UiStrings.Dqm(), ++sort, debit.Item1, debit.Item2));
            var credit = AddFamilyRows(rows, ref sort,
                UasStatementMap.Disclosures.ContraCreditLines, b, true);
            rows.Add(CreateTotalRow(UiStrings.Dqn(), ++sort, credit.Item1, credit.Item2));
            var debitNet = debit.Item1 - credit.Item1;
            var previousDebitNet = debit.Item2 - credit.Item2;
            if (debitNet != 0m || previousDebitNet != 0m)
            {
                rows.Add(CreateSectionRow(string.Empty, UiStrings.dfk(), ++sort,
                    debitNet, previousDebitNet));
            }
            return rows;
        }

        /// <summary>
        /// Builds per-group aging rows from the bucketed table KashfHisab produces for payables or
        /// receivables at the cutoff. The AgingBuilder carries the table, bucket limits, column
        /// names and output list that BuildAgingRow and AddAmountRow read, so it is filled before
        /// any row is built.
        /// </summary>
        private List<DisclosureStandardRow> BuildAgingRows(
            bool isPayable,
            int fiscalYearId,
            DateTime cutoff,
            int costCenterId)
        {
            var builder = new AgingBuilder();
            builder.owner = this;
            builder.rows = new List<DisclosureStandardRow>();
            builder.sort = 0;
            // GetBuckets sets the three day limits that both the KashfHisab build and the column
            // names below depend on, so they are fetched first.
            DiwanAgingLayout.GetBuckets(cutoff, out builder.oneYearDays,
                out builder.threeYearDays, out builder.beforeCutoffDays);
            var k = new KashfHisab
            {
                IncludeChildren = false,
                CurrentCostCenterID = costCenterId,
                CurrentFiscalYearID = fiscalYearId
            };
            ChartFamily[] groups;
            if (isPayable)
            {
                k.Build_AgingAP(cutoff, builder.oneYearDays, builder.threeYearDays, builder.beforeCutoffDays);
                builder.dataTable = k.Dt_APAging;
                builder.unappliedColumn = UiStrings.aJW();
                groups = UasStatementMap.Disclosures.PayableLines;
            }
            else
            {
                k.Build_Aging(cutoff, builder.oneYearDays, builder.threeYearDays, builder.beforeCutoffDays);
                builder.dataTable = k.Dt_Aging;
                builder.unappliedColumn = UiStrings.dfL();
                groups = DiwanAgingLayout.ReceivableGroupLines();
            }
            // Column names are rebuilt from the same limits the table was built with, and each
            // range starts one day past the previous limit. Example: with limits of 365 and 1095
            // days, the middle column is named from 366 and 1095.
            builder.fUnderOne = UiStrings.dfl() + builder.oneYearDays;
            builder.fOneToThree = UiStrings.dfM() + (builder.oneYearDays + 1) +
                UiStrings.pF() + builder.threeYearDays;
            builder.fOverThree = UiStrings.dfM() + (builder.threeYearDays + 1) +
                UiStrings.pF() + builder.beforeCutoffDays;
            builder.fBeforeCutoff = UiStrings.dfM() + (builder.beforeCutoffDays + 1) +
                UiStrings.dfm();
            // Every expected column is checked before any row is read, so a table built with other
            // limits is caught here rather than yielding wrong amounts.
            builder.ThrowIfMissingColumn(UiStrings.dfN(), UiStrings.dfn());
            builder.ThrowIfMissingColumn(builder.fUnderOne, UiStrings.dfO());
            builder.ThrowIfMissingColumn(builder.fOneToThree, UiStrings.dfo());
            builder.ThrowIfMissingColumn(builder.fOverThree, UiStrings.dfP());
            builder.ThrowIfMissingColumn(builder.fBeforeCutoff, UiStrings.dfp());
            builder.ThrowIfMissingColumn(builder.unappliedColumn, UiStrings.dfQ());
            builder.activeLines = UasStatementMap.Disclosures.Active(groups).ToList();
            var fy = GetFiscalYearStart(fiscalYearId).Date;
            // Counts the days from the day before the fiscal year starts up to the cutoff, never
            // negative. Example: a year starting on 1 January with a 31 January cutoff gives 31,
            // and a cutoff before the start gives 0.
            builder.daysFromPriorYearEnd = Math.Max(0, (cutoff.Date - fy.AddDays(-1)).Days);
            // A null table yields no aging rows, so every group is skipped and only a zero total
            // row is produced.
            var source = builder.dataTable != null
                ? builder.dataTable.AsEnumerable()
                : Enumerable.Empty<DataRow>();
            var agingRows = source
                .Select(builder.BuildAgingRow)
                .Where(DelegateCache.Instance.HasNonZeroAmounts)
                .ToList();
            var groupKeys = builder.activeLines
                .SelectMany(DelegateCache.Instance.PrefixPairsOf)
                .ToList();
            // A final group with an empty prefix and its own title is appended after the active
            // lines' prefix groups.
            groupKeys.Add(new KeyTitle<string, string>(string.Empty, UiStrings.Bkn()));
            decimal total = 0m;
            foreach (var key in groupKeys)
            {
                var state = new AgingGroupState();
                state.owner = builder;
                state.group = key;
                // Members are ordered by code with ordinal comparison so their order does not
                // depend on culture.
                var members = agingRows
                    .Where(state.MatchesGroup)
                    .OrderBy(DelegateCache.Instance.CodeOf, StringComparer.Ordinal)
                    .ToList();
                // Groups with no members produce no header row and add nothing to the total.
                if (members.Count == 0) continue;
                decimal groupTotal = members.Sum(DelegateCache.Instance.NetOf);
                total += groupTotal;
                // The group header carries only the current amount, the group's summed net,
                // because aging rows have no previous-period figures.
                builder.rows.Add(new DisclosureStandardRow
                {
                    GuideNo = key.Key,
                    Description = key.Title,
                    Level = 0,
                    SortOrder = ++builder.sort,
                    RowType = UiStrings.DTX(),
                    IsBold = true,
                    CurrentAmount = groupTotal
                });
                // Each member gets a level-1 row with its net, then one amount row per bucket from
                // oldest to newest, the unapplied amount negated, and a not-aged row only when it
                // is nonzero.
                foreach (var item in members)
                {
                    var row = CreateSectionRow(item.Code, item.Name, ++builder.sort, item.Net, 0m);
                    row.Level = 1;
                    builder.rows.Add(row);
                    builder.AddAmountRow(UiStrings.dfp(), item.BeforeCutoff);
                    builder.AddAmountRow(UiStrings.dfO(), item.UnderOne);
                    builder.AddAmountRow(UiStrings.dfo(), item.OneToThree);
                    builder.AddAmountRow(UiStrings.dfP(), item.OverThree);
                    builder.AddAmountRow(UiStrings.dfQ(), -item.Unapplied);
                    if (item.NotAged != 0m)
                    {
                        builder.AddAmountRow(isPayable ? UiStrings.dfR() : UiStrings.dfq(), item.NotAged);
                    }
                }
            }
            builder.rows.Add(CreateTotalRow(isPayable ? UiStrings.dfS() : UiStrings.dfr(),
                ++builder.sort, total, 0m));
            return builder.rows;
        }

        /// <summary>
        /// Builds a matrix with one column set per period for up to five periods of a cost center.
        /// It has a header and four rows for the first three parts and their total, then a header
        /// and five rows for the last four parts and their total. BuildMatrixRow fills each row
        /// from a pair of CostCenterParts delegates for amount and share.
        /// </summary>
        private DataTable BuildMatrixTable(
            DisclosureDefinition d,
            int fiscalYearId,
            int costCenterId)
        {
            var parts = new CostCenterParts();
            parts.owner = this;
            parts.costCenterId = costCenterId;
            string[] columns =
            {
                UiStrings.dfs(), UiStrings.dfT(), UiStrings.dft(), UiStrings.dfU(), UiStrings.dfu(),
                UiStrings.dfV(), UiStrings.dfv(), UiStrings.dfW(), UiStrings.dfw(), UiStrings.dfX()
            };
            var rows = new List<MatrixDisclosureRow>();
            int sort = 0;
            // Ids are deduplicated, those without a balance date are dropped, and the rest are
            // ordered by balance date, so slot 1 is the earliest period.
            var years = LoadAccountIds(fiscalYearId, 5)
                .Distinct().Where(parts.HasBalanceDate)
                .OrderBy(parts.BalanceDate).ToList();
            // With no usable period, an empty table with the same columns is returned and no
            // extended properties are set.
            if (years.Count == 0)
                return MatrixDisclosureDataTableFactory.CreateTable(
                    columns, UiStrings.ddB());
            rows.Add(new MatrixDisclosureRow
            {
                Description = UiStrings.dfx(),
                SortOrder = ++sort,
                RowType = UiStrings.DTX(),
                IsBold = true
            });
            // The cache must exist before the delegates run inside BuildMatrixRow, and ordinal
            // keys keep lookups culture-independent.
            parts.partsCache = new Dictionary<string, decimal[]>(StringComparer.Ordinal);
            var firstRows = new List<(string Label, Func<int, DateTime, decimal> YearAmount,
                Func<int, DateTime, decimal> ShareAmount, string RowType)>();
            firstRows.Add((UiStrings.DoN(), parts.FirstPart, parts.FirstPartShare, UiStrings.DSv()));
            firstRows.Add((UiStrings.DoP(), parts.SecondPart, parts.SecondPartShare, UiStrings.DSv()));
            firstRows.Add((UiStrings.CSu(), parts.ThirdPart, parts.ThirdPartShare, UiStrings.DSv()));
            firstRows.Add((UiStrings.dfY(), parts.TotalOfFirstThree, parts.TotalPercentNonZero, UiStrings.DGP()));
            foreach (var r in firstRows)
            {
                rows.Add(BuildMatrixRow(r.Label, r.RowType, ++sort, years, columns,
                    r.YearAmount, r.ShareAmount));
            }
            rows.Add(new MatrixDisclosureRow
            {
                Description = UiStrings.dfy(),
                SortOrder = ++sort,
                RowType = UiStrings.DTX(),
                IsBold = true
            });
            var secondRows = new List<(string Label, Func<int, DateTime, decimal> YearAmount,
                Func<int, DateTime, decimal> ShareAmount, string RowType)>();
            secondRows.Add((UiStrings.dfZ(), parts.FourthPart, parts.FourthPartShare, UiStrings.DSv()));
            secondRows.Add((UiStrings.dfz(), parts.FifthPart, parts.FifthPartShare, UiStrings.DSv()));
            secondRows.Add((UiStrings.dGA(), parts.SixthPart, parts.SixthPartShare, UiStrings.DSv()));
            secondRows.Add((UiStrings.dGa(), parts.SeventhPart, parts.SeventhPartShare, UiStrings.DSv()));
            secondRows.Add((UiStrings.Dru(), parts.TotalOfLastFour, parts.LastFourPercentNonZero, UiStrings.CUc()));
            foreach (var r in secondRows)
            {
                rows.Add(BuildMatrixRow(r.Label, r.RowType, ++sort, years, columns,
                    r.YearAmount, r.ShareAmount));
            }
            var table = MatrixDisclosureDataTableFactory.ToDataTable(rows, columns,
                UiStrings.ddB());
            var allZero = true;
            // Only the first five periods get slots, numbered from 1. Each slot stores two labels
            // and the rounded difference between the first three and last four parts at that
            // period's closing date, and a nonzero difference clears allZero.
            // FindFiscalYearClosingDate must return a date for every period here.
            for (int i = 0; i < years.Count && i < 5; i++)
            {
                int slot = i + 1;
                int year = years[i];
                string yearLabel = ResolveYearLabel(year);
                table.ExtendedProperties[UiStrings.dGB() + slot + UiStrings.deK()] =
                    CurrencyFormatter.ComposeLabel(yearLabel, CurrencyFormatter.ResolveDefaultCurrencyName(null));
                table.ExtendedProperties[UiStrings.dGB() + slot + UiStrings.dek()] =
                    yearLabel + UiStrings.dGb();
                DateTime yearEnd = FindFiscalYearClosingDate(year).Value.Date;
                decimal difference = RoundAmount(parts.SumFirstThreeParts(year, yearEnd) -
                    parts.SumLastFourParts(year, yearEnd));
                table.ExtendedProperties[UiStrings.dGC() + slot] = difference;
                if (difference != 0m) allZero = false;
            }
            table.ExtendedProperties[UiStrings.dGc()] = Math.Min(years.Count, 5);
            // Unused slots are flagged under both keys. Example: three periods fill slots 1 to 3
            // and flag slots 4 and 5, while five or more periods flag none.
            for (int i = years.Count + 1; i <= 5; i++)
            {
                table.ExtendedProperties[UiStrings.dGD() + i + UiStrings.deK()] = true;
                table.ExtendedProperties[UiStrings.dGD() + i + UiStrings.dek()] = true;
            }
            // This is true only when the difference in every filled slot is zero.
            table.ExtendedProperties[UiStrings.Dek()] = allZero;
            return table;
        }
    }
}
