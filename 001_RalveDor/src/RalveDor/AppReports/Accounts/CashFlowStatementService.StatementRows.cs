/*
 * Builds the ordered rows of a cash flow statement and a table that sets current amounts against
 * prior ones. AddOperatingRows and AddInvestingFinancingRows round each line amount, spread the
 * rounding residue over the items against a rounded section target, and append header, amount and
 * total rows with fixed sort orders from 10 to 440. AddReconciliationRows reads those section
 * totals back out of the same list when they are present, may rewrite them to absorb a small cash
 * difference, and then adds the rows from 450 to 490. BuildComparisonTable works on DataTables
 * instead, pairing rows by key and adding difference and percent columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class CashFlowStatementService
    {
        /// <summary>
        /// Builds the indirect operating section, which starts from profit after tax and then adds
        /// adjustments. The total row at 140 carries the sum of the line items after
        /// redistribution, not the raw operating figure, so the printed lines add up to the printed
        /// total.
        /// </summary>
        private static void AddOperatingRows(List<StatementLine> rows, CashFlowReport g)
        {
            // ir holds the working capital movement and, once filled, the line items.
            // GetNegatedBucketAmount and GetLineItemValue receive it by ref.
            OperatingSection ir = new OperatingSection { wc = g.WorkingCapitalMovement };

            decimal totalResult = g.Depreciation + g.CapitalLosses + g.CapitalGains + g.InvestmentIncome - g.FxOnCashInProfit;
            // captureGap is the residual that makes the non-cash lines add up to
            // NonOperatingAdjustment before rounding. Example: an adjustment of 500, depreciation
            // of 400, gains of -30 and all else 0 give totalResult 370 and captureGap 130, and 400
            // - 30 + 130 = 500.
            decimal captureGap = g.NonOperatingAdjustment - totalResult;
            // This is the rounded target handed to DistributeRoundingDifference. Each item is
            // rounded on its own, so the item sum can drift from this figure by a few rounding
            // units.
            decimal operatingIndirect = RoundForStatement(g.OperatingIndirect);
            ir.lineItems = new List<(string Key, decimal Amount, bool IsIndent, bool IsBold)>
            {
                (Localization2.UiStrings.DHK(), RoundForStatement(g.ProfitAfterTax), true, false),
                (Localization2.UiStrings.dlT(), RoundForStatement(g.OciInResultAccounts), true, false),
                (Localization2.UiStrings.dLY(), RoundForStatement(GetNegatedBucketAmount(Localization2.UiStrings.dLY(), ref ir)), true, true),
                (Localization2.UiStrings.dLy(), RoundForStatement(GetNegatedBucketAmount(Localization2.UiStrings.dLy(), ref ir)), true, true),
                (Localization2.UiStrings.dLZ(), RoundForStatement(GetNegatedBucketAmount(Localization2.UiStrings.dLZ(), ref ir)), true, true),
                (Localization2.UiStrings.dLz(), RoundForStatement(GetNegatedBucketAmount(Localization2.UiStrings.dLz(), ref ir)), true, true),
                (Localization2.UiStrings.dlA(), RoundForStatement(GetNegatedBucketAmount(Localization2.UiStrings.dlA(), ref ir)), true, true),
                (Localization2.UiStrings.dBm(), RoundForStatement(g.Depreciation), true, false),
                (Localization2.UiStrings.dlt(), RoundForStatement(g.CapitalLosses), true, true),
                (Localization2.UiStrings.dlU(), RoundForStatement(g.CapitalGains), true, true),
                (Localization2.UiStrings.dlu(), RoundForStatement(g.InvestmentIncome), true, true),
                (Localization2.UiStrings.dlV(), RoundForStatement(-g.FxOnCashInProfit), true, false),
                (Localization2.UiStrings.dlv(), RoundForStatement(captureGap), true, true),
            };
            // This must run before the Sum below so that subTotalAmt includes whatever residue was
            // pushed into the items.
            DistributeRoundingDifference(ir.lineItems, operatingIndirect);
            decimal subTotalAmt = ir.lineItems.Sum(x => x.Item2);

            // Headers and amount rows are appended in ascending sort order. The amounts are read
            // back from ir by key, so they are the redistributed values, not the raw report
            // fields.
            rows.Add(CreateHeaderRow(Localization2.UiStrings.dlL(), Localization2.UiStrings.dll(), Localization2.UiStrings.EmptyValueText(), 10));
            rows.Add(CreateAmountRow(Localization2.UiStrings.DHK(), Localization2.UiStrings.dlW(), Localization2.UiStrings.EmptyValueText(), 20, GetLineItemValue(Localization2.UiStrings.DHK(), ref ir), true));
            // This row is added only when its value is non-zero. Every other amount row in this
            // method is added even when it is zero.
            if (GetLineItemValue(Localization2.UiStrings.dlT(), ref ir) != 0m)
                rows.Add(CreateAmountRow(Localization2.UiStrings.dlT(), Localization2.UiStrings.dlw(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.dlT()), 25, GetLineItemValue(Localization2.UiStrings.dlT(), ref ir), false));
            rows.Add(CreateHeaderRow(Localization2.UiStrings.dlX(), Localization2.UiStrings.dlx(), Localization2.UiStrings.EmptyValueText(), 30));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dLY(), Localization2.UiStrings.Dm(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.dLY()), 40, GetLineItemValue(Localization2.UiStrings.dLY(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dLy(), Localization2.UiStrings.dlY(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.dLy()), 50, GetLineItemValue(Localization2.UiStrings.dLy(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dLZ(), Localization2.UiStrings.dly(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.dLZ()), 60, GetLineItemValue(Localization2.UiStrings.dLZ(), ref ir), false));
            // This row takes a fixed guide string instead of the CashFlow.Guide lookup. The rows
            // at 120 and 125 have no guide at all.
            rows.Add(CreateAmountRow(Localization2.UiStrings.dLz(), Localization2.UiStrings.Dos(), Localization2.UiStrings.DhP(), 70, GetLineItemValue(Localization2.UiStrings.dLz(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dlA(), Localization2.UiStrings.dGA(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.dlA()), 80, GetLineItemValue(Localization2.UiStrings.dlA(), ref ir), false));
            rows.Add(CreateHeaderRow(Localization2.UiStrings.dlZ(), Localization2.UiStrings.dlz(), Localization2.UiStrings.EmptyValueText(), 90));

            rows.Add(CreateAmountRow(Localization2.UiStrings.dBm(), Localization2.UiStrings.du(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.dBm()), 100, GetLineItemValue(Localization2.UiStrings.dBm(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dlt(), Localization2.UiStrings.dMA(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.dlt()), 105, GetLineItemValue(Localization2.UiStrings.dlt(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dlU(), Localization2.UiStrings.dMa(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.dlU()), 110, GetLineItemValue(Localization2.UiStrings.dlU(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dlu(), Localization2.UiStrings.dMB(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.dlu()), 115, GetLineItemValue(Localization2.UiStrings.dlu(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dlV(), Localization2.UiStrings.dMb(), Localization2.UiStrings.EmptyValueText(), 120, GetLineItemValue(Localization2.UiStrings.dlV(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dlv(), Localization2.UiStrings.dMC(), Localization2.UiStrings.EmptyValueText(), 125, GetLineItemValue(Localization2.UiStrings.dlv(), ref ir), false));
            // AddInvestingFinancingRows and AddReconciliationRows look up the operating total
            // through this row. The reconciliation step may later rewrite its amount.
            rows.Add(CreateTotalRow(Localization2.UiStrings.CrK(), Localization2.UiStrings.dls(), Localization2.UiStrings.EmptyValueText(), 140, subTotalAmt));
        }

        /// <summary>
        /// Builds the investing section, the combined operating-plus-investing row and the
        /// financing section, in sort orders 150 to 440. hasIndirect only chooses which operating
        /// figure to fall back on when no operating total row is in the list yet.
        /// </summary>
        private static void AddInvestingFinancingRows(List<StatementLine> rows, CashFlowReport g, bool hasIndirect)
        {
            // ir starts from default, and its two item lists are assigned one at a time, investing
            // first and financing after the investing rows are written.
            InvestingFinancingBucket ir = default;
            Dictionary<string, decimal> buckets = g.Buckets;
            // Bucket keys that are missing from g.Buckets count as zero through GetAmountOrZero.
            // The first nine items go under the header at 160 and the last five under the header
            // at 260.
            ir.invItems = new List<(string Key, decimal Amount, bool IsIndent, bool IsBold)>
            {
                (Localization2.UiStrings.bP(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.bP())), true, true),
                (Localization2.UiStrings.bR(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.bR())), true, true),
                (Localization2.UiStrings.bT(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.bT())), true, true),
                (Localization2.UiStrings.CC(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.CC())), true, true),
                (Localization2.UiStrings.CJ(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.CJ())), true, true),
                (Localization2.UiStrings.Cv(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.Cv())), true, true),
                (Localization2.UiStrings.cB(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.cB())), true, true),
                (Localization2.UiStrings.bV(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.bV())), true, true),
                (Localization2.UiStrings.cm(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.cm())), true, true),
                (Localization2.UiStrings.bX(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.bX())), false, true),
                (Localization2.UiStrings.co(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.co())), false, true),
                (Localization2.UiStrings.CE(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.CE())), false, true),
                (Localization2.UiStrings.CL(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.CL())), false, true),
                (Localization2.UiStrings.ce(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.ce())), false, true),
            };
            // Redistributes against the rounded Investing figure, so the subtotal below should
            // follow it rather than the raw sum of the rounded buckets.
            DistributeRoundingDifference(ir.invItems, RoundForStatement(g.Investing));
            decimal subTotalAmt = ir.invItems.Sum(x => x.Item2);
            // Reading the operating amount from the row already added keeps the combined row at
            // 330 consistent with what was printed. The fallback applies when no operating total
            // row exists.
            StatementLine operatingRow = rows.FirstOrDefault(DelegateCache.Instance.IsOperatingTotal);
            decimal totalOperating = operatingRow != null ? operatingRow.Amount : RoundForStatement(hasIndirect ? g.OperatingIndirect : g.OperatingDirect);

            rows.Add(CreateHeaderRow(Localization2.UiStrings.dMc(), Localization2.UiStrings.dMD(), Localization2.UiStrings.EmptyValueText(), 150));
            rows.Add(CreateHeaderRow(Localization2.UiStrings.dMd(), Localization2.UiStrings.dlm(), Localization2.UiStrings.EmptyValueText(), 160));
            rows.Add(CreateAmountRow(Localization2.UiStrings.bP(), Localization2.UiStrings.dME(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.bP()), 170, GetInventoryItemAmount(Localization2.UiStrings.bP(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.bR(), Localization2.UiStrings.dMe(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.bR()), 180, GetInventoryItemAmount(Localization2.UiStrings.bR(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.bT(), Localization2.UiStrings.dMF(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.bT()), 190, GetInventoryItemAmount(Localization2.UiStrings.bT(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.CC(), Localization2.UiStrings.dMf(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.CC()), 200, GetInventoryItemAmount(Localization2.UiStrings.CC(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.CJ(), Localization2.UiStrings.dMG(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.CJ()), 210, GetInventoryItemAmount(Localization2.UiStrings.CJ(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.Cv(), Localization2.UiStrings.dMg(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.Cv()), 220, GetInventoryItemAmount(Localization2.UiStrings.Cv(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.cB(), Localization2.UiStrings.dMH(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.cB()), 230, GetInventoryItemAmount(Localization2.UiStrings.cB(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.bV(), Localization2.UiStrings.dMh(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.bV()), 240, GetInventoryItemAmount(Localization2.UiStrings.bV(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.cm(), Localization2.UiStrings.dMI(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.cm()), 250, GetInventoryItemAmount(Localization2.UiStrings.cm(), ref ir), false));
            rows.Add(CreateHeaderRow(Localization2.UiStrings.dMi(), Localization2.UiStrings.dlp(), Localization2.UiStrings.EmptyValueText(), 260));
            rows.Add(CreateAmountRow(Localization2.UiStrings.bX(), Localization2.UiStrings.dMJ(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.bX()), 270, GetInventoryItemAmount(Localization2.UiStrings.bX(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.co(), Localization2.UiStrings.dMj(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.co()), 280, GetInventoryItemAmount(Localization2.UiStrings.co(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.CE(), Localization2.UiStrings.dMK(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.CE()), 290, GetInventoryItemAmount(Localization2.UiStrings.CE(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.CL(), Localization2.UiStrings.dMk(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.CL()), 300, GetInventoryItemAmount(Localization2.UiStrings.CL(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.ce(), Localization2.UiStrings.dML(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.ce()), 310, GetInventoryItemAmount(Localization2.UiStrings.ce(), ref ir), false));
            rows.Add(CreateTotalRow(Localization2.UiStrings.Crk(), Localization2.UiStrings.dMl(), Localization2.UiStrings.EmptyValueText(), 320, subTotalAmt));
            // This combined row equals operating plus investing. AddReconciliationRows adjusts it
            // together with either of those two totals, so it keeps that equality.
            rows.Add(CreateTotalRow(Localization2.UiStrings.DHH(), Localization2.UiStrings.dMM(), Localization2.UiStrings.EmptyValueText(), 330, totalOperating + subTotalAmt));

            // Financing items come from the same buckets, except the overdraft line, which comes
            // from g.OverdraftChange.
            ir.finItems = new List<(string Key, decimal Amount, bool IsIndent, bool IsBold)>
            {
                (Localization2.UiStrings.aq(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.aq())), true, true),
                (Localization2.UiStrings.ar(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.ar())), true, true),
                (Localization2.UiStrings.at(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.at())), true, true),
                (Localization2.UiStrings.cU(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.cU())), false, true),
                (Localization2.UiStrings.DE(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.DE())), false, true),
                (Localization2.UiStrings.aR(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.aR())), false, true),
                (Localization2.UiStrings.aT(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.aT())), false, true),
                (Localization2.UiStrings.@as(), RoundForStatement(GetAmountOrZero(buckets, Localization2.UiStrings.@as())), false, true),
                (Localization2.UiStrings.dMm(), RoundForStatement(g.OverdraftChange), true, true),
            };
            // Same pattern as investing: redistribute against the rounded Financing figure, then
            // total the adjusted items.
            DistributeRoundingDifference(ir.finItems, RoundForStatement(g.Financing));
            decimal totalFinancing = ir.finItems.Sum(x => x.Item2);

            rows.Add(CreateHeaderRow(Localization2.UiStrings.dMN(), Localization2.UiStrings.dMn(), Localization2.UiStrings.EmptyValueText(), 340));
            rows.Add(CreateHeaderRow(Localization2.UiStrings.dMO(), Localization2.UiStrings.dlm(), Localization2.UiStrings.EmptyValueText(), 350));
            rows.Add(CreateAmountRow(Localization2.UiStrings.aq(), Localization2.UiStrings.dMo(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.aq()), 360, GetFinancingItemAmount(Localization2.UiStrings.aq(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.ar(), Localization2.UiStrings.dMP(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.ar()), 370, GetFinancingItemAmount(Localization2.UiStrings.ar(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.at(), Localization2.UiStrings.dMp(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.at()), 380, GetFinancingItemAmount(Localization2.UiStrings.at(), ref ir), false));
            rows.Add(CreateHeaderRow(Localization2.UiStrings.dMQ(), Localization2.UiStrings.dlp(), Localization2.UiStrings.EmptyValueText(), 390));
            // Like the overdraft row at 435, this row uses a fixed guide string instead of a
            // CashFlow.Guide lookup.
            rows.Add(CreateAmountRow(Localization2.UiStrings.cU(), Localization2.UiStrings.dMq(), Localization2.UiStrings.Dpq(), 395, GetFinancingItemAmount(Localization2.UiStrings.cU(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.DE(), Localization2.UiStrings.dMR(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.DE()), 400, GetFinancingItemAmount(Localization2.UiStrings.DE(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.aR(), Localization2.UiStrings.dMr(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.aR()), 410, GetFinancingItemAmount(Localization2.UiStrings.aR(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.aT(), Localization2.UiStrings.dMS(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.aT()), 420, GetFinancingItemAmount(Localization2.UiStrings.aT(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.@as(), Localization2.UiStrings.dMs(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.@as()), 430, GetFinancingItemAmount(Localization2.UiStrings.@as(), ref ir), false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.dMm(), Localization2.UiStrings.dMT(), Localization2.UiStrings.DQM(), 435, GetFinancingItemAmount(Localization2.UiStrings.dMm(), ref ir), false));
            // AddReconciliationRows finds this total by its key, and it is the financing target
            // when absorbing a difference.
            rows.Add(CreateTotalRow(Localization2.UiStrings.CrL(), Localization2.UiStrings.dMt(), Localization2.UiStrings.EmptyValueText(), 440, totalFinancing));
        }

        /// <summary>
        /// Turns the configured cash root prefixes into a short label, used as the guide text on
        /// the cash balance rows.
        /// </summary>
        private static string BuildRootsLabel(string[] roots)
        {
            // A null or empty array gets the same label as the case where every prefix starts with
            // the first prefix.
            if (roots == null || roots.Length == 0)
                return Localization2.UiStrings.bkG();
            // Blank entries are dropped and the rest trimmed before the ordinal de-duplication, so
            // " 10" and "10" count as one prefix.
            List<string> prefixes = roots
                .Where(DelegateCache.Instance.IsNotBlank)
                .Select(DelegateCache.Instance.TrimText)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (prefixes.Count == 0)
                return Localization2.UiStrings.bkG();
            // With one or two prefixes the label lists them as they are, joined by a separator.
            if (prefixes.Count <= 2)
                return string.Join(Localization2.UiStrings.Lu(), prefixes);
            // Three or more prefixes that all fall under the first or the second prefix collapse
            // to a fixed label for that group.
            if (prefixes.All(DelegateCache.Instance.StartsWithFirstPrefix))
                return Localization2.UiStrings.bkG();
            if (prefixes.All(DelegateCache.Instance.StartsWithSecondPrefix))
                return Localization2.UiStrings.DeN();
            // Otherwise each prefix is normalized and de-duplicated again, so several detailed
            // prefixes that share a group print once.
            List<string> groups = prefixes
                .Select(DelegateCache.Instance.NormalizeAccountPrefix)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return string.Join(Localization2.UiStrings.qK(), groups);
        }

        /// <summary>
        /// Adds the net change, FX effect, opening and closing cash rows. A small difference between
        /// the sections and the cash movement is attached to the line with the largest absolute amount
        /// inside the largest section, so the statement stays self-reconciling.
        /// </summary>
        private static void AddReconciliationRows(List<StatementLine> rows, CashFlowReport g, CashFlowInput input, bool isIndirect, decimal ledgerGap)
        {
            // rootsLabel fills the guide column of the opening, closing, gap and restricted cash
            // rows below.
            string rootsLabel = BuildRootsLabel(input.CashRoots);
            // Each section total is taken from its printed row when present, so the reconciliation
            // works on the same numbers the reader sees. Otherwise the rounded report value is
            // used.
            StatementLine operatingRow = rows.FirstOrDefault(DelegateCache.Instance.IsOperatingTotalAlt);
            decimal operatingTotal = operatingRow != null ? operatingRow.Amount : RoundForStatement(isIndirect ? g.OperatingIndirect : g.OperatingDirect);
            decimal investingTotal = rows.FirstOrDefault(DelegateCache.Instance.IsInvestingTotal)?.Amount ?? RoundForStatement(g.Investing);
            decimal financingTotal = rows.FirstOrDefault(DelegateCache.Instance.IsFinancingTotal)?.Amount ?? RoundForStatement(g.Financing);
            decimal fxEffect = RoundForStatement(g.FxEffect);
            decimal openingCash = RoundForStatement(g.OpeningCash);
            decimal closingCash = RoundForStatement(g.ClosingCash);
            // netChange is the sum of the printed section totals, not a separately rounded cash
            // movement.
            decimal netChange = operatingTotal + investingTotal + financingTotal;
            // Absorption is allowed only when the ledger gap and the gross unclassified movement
            // are both within 0.01. Otherwise the difference is left visible.
            bool canAbsorb = Math.Abs(ledgerGap) <= 0.01m && Math.Abs(g.UnclassifiedGross) <= 0.01m;
            // difference is what the sections fail to explain of the movement from opening to
            // closing cash after the FX effect.
            decimal difference = closingCash - openingCash - fxEffect - netChange;
            // When statements print whole units, rounding can leave several units of difference,
            // so the tolerance widens from 0.05 to 5.
            decimal tolerance = RalveDor.Classes.DaqiqDecimalPrecision.StatementDecimals <= 0
                ? 5m
                : 0.05m;
            // Example: opening 1000, closing 1500.03, FX 0, and sections of 300, 200 and 0 give a
            // difference of 0.03. The net change becomes 500.03 and the operating total becomes
            // 300.03.
            if (canAbsorb && difference != 0m && Math.Abs(difference) <= tolerance)
            {
                netChange += difference;
                // The target is the section with the largest absolute total. Ties go to operating
                // first, then investing.
                string targetTotalKey = Math.Abs(operatingTotal) >= Math.Abs(investingTotal) && Math.Abs(operatingTotal) >= Math.Abs(financingTotal)
                    ? Localization2.UiStrings.CrK()
                    : Math.Abs(investingTotal) >= Math.Abs(financingTotal) ? Localization2.UiStrings.Crk() : Localization2.UiStrings.CrL();
                for (int index = 0; index < rows.Count; ++index)
                {
                    StatementLine line = rows[index];
                    // The combined operating-plus-investing row gets the same difference unless
                    // the target is financing, which that row does not include.
                    if (line.Key == targetTotalKey || targetTotalKey != Localization2.UiStrings.CrL() && line.Key == Localization2.UiStrings.DHH())
                        rows[index] = new StatementLine(line.Key, line.Text, line.GuideNo, line.SortOrder,
                            line.Amount + difference, line.IsHeader, line.IsTotal, line.IsBold, line.RowType);
                }

                // targetIndex > 0 rules out both a missing target row (-1) and a target found at
                // the first position.
                int targetIndex = rows.FindIndex(r => r.Key == targetTotalKey);
                if (targetIndex > 0)
                {
                    // Operating lines are searched from the top of the list. For the other
                    // sections the search starts at their header, and Math.Max below turns a
                    // missing header (-1) into 0.
                    int startIndex = targetTotalKey == Localization2.UiStrings.CrK()
                        ? 0
                        : targetTotalKey == Localization2.UiStrings.Crk()
                            ? rows.FindIndex(DelegateCache.Instance.IsInvestingHeader)
                            : rows.FindIndex(DelegateCache.Instance.IsFinancingHeader);
                    int dominantIndex = -1;
                    decimal dominantAmount = 0m;
                    for (int index = Math.Max(0, startIndex); index < targetIndex; ++index)
                    {
                        StatementLine line = rows[index];
                        // Profit, depreciation and OCI lines are never chosen. The strict > makes
                        // the first of equal amounts win and means a section whose lines are all
                        // zero gets no line adjustment.
                        if (!line.IsHeader && !line.IsTotal && line.Key != Localization2.UiStrings.DHK() &&
                            line.Key != Localization2.UiStrings.dBm() && line.Key != Localization2.UiStrings.dlT() &&
                            Math.Abs(line.Amount) > dominantAmount)
                        {
                            dominantAmount = Math.Abs(line.Amount);
                            dominantIndex = index;
                        }
                    }

                    if (dominantIndex >= 0)
                    {
                        StatementLine line = rows[dominantIndex];
                        // For a key that contains this marker, case-insensitively, the difference
                        // is applied with the opposite sign.
                        bool isOutflow = line.Key.IndexOf(Localization2.UiStrings.dMU(), StringComparison.OrdinalIgnoreCase) >= 0;
                        decimal adjustment = isOutflow ? -difference : difference;
                        rows[dominantIndex] = new StatementLine(line.Key, line.Text, line.GuideNo, line.SortOrder, line.Amount + adjustment,
                            line.IsHeader, line.IsTotal, line.IsBold, line.RowType);
                        // Only in the direct method with the operating section as target, the
                        // matching sub-total, chosen by the same marker, moves by the same
                        // adjustment.
                        if (targetTotalKey == Localization2.UiStrings.CrK() && !isIndirect)
                        {
                            string subTotalKey = isOutflow ? Localization2.UiStrings.DHg() : Localization2.UiStrings.DHG();
                            int subTotalIndex = rows.FindIndex(r => r.Key == subTotalKey);
                            if (subTotalIndex >= 0)
                            {
                                StatementLine subTotal = rows[subTotalIndex];
                                rows[subTotalIndex] = new StatementLine(subTotal.Key, subTotal.Text, subTotal.GuideNo, subTotal.SortOrder,
                                    subTotal.Amount + adjustment, subTotal.IsHeader, subTotal.IsTotal, subTotal.IsBold, subTotal.RowType);
                            }
                        }
                    }
                }
            }

            // Whether or not a difference was absorbed, this row shows netChange as computed
            // above.
            rows.Add(CreateTotalRow(Localization2.UiStrings.DHh(), Localization2.UiStrings.dMu(), Localization2.UiStrings.EmptyValueText(), 450, netChange));
            decimal unclassifiedNet = isIndirect ? 0m : RoundForStatement(g.UnclassifiedNet);
            // Unclassified rows apply only to the direct method, and only when the gross
            // unclassified movement exceeds EffectiveTolerance.
            bool showUnclassified = !isIndirect && Math.Abs(g.UnclassifiedGross) > EffectiveTolerance;
            if (showUnclassified)
            {
                string unclassifiedText = Localization2.UiStrings.dMV();
                // When the gross amount differs from the net amount, the gross is appended to the
                // text, so offsetting entries that net to little stay visible.
                if (Math.Abs(g.UnclassifiedGross - Math.Abs(unclassifiedNet)) > EffectiveTolerance)
                    unclassifiedText = unclassifiedText + Localization2.UiStrings.dMv() +
                             RalveDor.Classes.DaqiqMoneyPrint.FormatBase(g.UnclassifiedGross);
                rows.Add(CreateAmountRow(Localization2.UiStrings.dlj(), unclassifiedText, Localization2.UiStrings.EmptyValueText(), 452, unclassifiedNet, false));
            }

            rows.Add(CreateAmountRow(Localization2.UiStrings.EE(), Localization2.UiStrings.dMW(), RalveDor.AppReports.Common.UasStatementMap.CashFlow.Guide(Localization2.UiStrings.EE()), 460, fxEffect,
                false));
            rows.Add(CreateAmountRow(Localization2.UiStrings.Crl(), Localization2.UiStrings.dMw(), rootsLabel, 470, openingCash,
                false));
            rows.Add(CreateTotalRow(Localization2.UiStrings.CrM(), Localization2.UiStrings.dMX(), rootsLabel, 480, closingCash));
            // The gap row shows only what the unclassified row has not already accounted for.
            // Example: a ledger gap of 12 with an unclassified net of 10 leaves 2.
            decimal remainingGap = ledgerGap - (showUnclassified ? g.UnclassifiedNet : 0m);
            if (Math.Abs(remainingGap) > EffectiveTolerance)
                rows.Add(CreateAmountRow(Localization2.UiStrings.dlK(), Localization2.UiStrings.dMx(), rootsLabel, 485, RoundForStatement(remainingGap), false));
            // The restricted closing cash row is added only when restricted rules exist.
            if (!g.HasRestrictedRules)
                return;
            rows.Add(CreateAmountRow(Localization2.UiStrings.DHF(), Localization2.UiStrings.dMY(), rootsLabel, 490,
                RoundForStatement(g.RestrictedClosing), false));
        }

        /// <summary>
        /// Align current rows with prior rows by stable key for diff mode.
        /// Missing side → zero. Sort by SortOrder.
        /// </summary>
        private DataTable BuildComparisonTable(DataTable current, DataTable previous, bool hideEmpty)
        {
            // Each output row is built from the current row when one exists, else from the prior
            // row. Sort order is taken from the same source, and rows are written in ascending
            // SortOrder.
            DataTable dataTable = this.CreateCashFlowTable();
            // ToDictionary throws if either table holds two rows with the same key, so keys must
            // be unique within each period.
            Dictionary<string, DataRow> currentByKey = current.AsEnumerable().ToDictionary(DelegateCache.Instance.ReadRowText,
                r => r, StringComparer.Ordinal);
            Dictionary<string, DataRow> previousByKey = previous.AsEnumerable().ToDictionary(DelegateCache.Instance.ReadRowTextAlt,
                r => r, StringComparer.Ordinal);
            // The union lists current keys first, followed by keys that appear only in the prior
            // table.
            List<string> keys = currentByKey.Keys
                .Union(previousByKey.Keys, StringComparer.Ordinal)
                .ToList();
            List<ComparativeStatementRow> comparisonRows = new List<ComparativeStatementRow>();
            foreach (string key in keys)
            {
                DataRow currentRow = currentByKey.ContainsKey(key) ? currentByKey[key] : null;
                DataRow previousRow = previousByKey.ContainsKey(key) ? previousByKey[key] : null;
                // Text, guide, sort and flag values prefer the current row. Amounts are taken from
                // their own side only, with zero for the missing side.
                comparisonRows.Add(new ComparativeStatementRow()
                {
                    Key = key,
                    GuideNo = currentRow != null ? ToSafeString(currentRow[Localization2.UiStrings.DGF()]) :
                        previousRow != null ? ToSafeString(previousRow[Localization2.UiStrings.DGF()]) : Localization2.UiStrings.EmptyValueText(),
                    LineText = currentRow != null ? ToSafeString(currentRow[Localization2.UiStrings.DgJ()]) :
                        previousRow != null ? ToSafeString(previousRow[Localization2.UiStrings.DgJ()]) : Localization2.UiStrings.EmptyValueText(),
                    SortOrder = currentRow != null ? ToSafeInt(currentRow[Localization2.UiStrings.bxt()]) :
                        previousRow != null ? ToSafeInt(previousRow[Localization2.UiStrings.bxt()]) : 0,
                    IsBold = currentRow != null ? ToSafeBool(currentRow[Localization2.UiStrings.DGN()]) :
                        previousRow != null && ToSafeBool(previousRow[Localization2.UiStrings.DGN()]),
                    IsTotal = currentRow != null ? ToSafeBool(currentRow[Localization2.UiStrings.DGn()]) :
                        previousRow != null && ToSafeBool(previousRow[Localization2.UiStrings.DGn()]),
                    RowType = currentRow != null ? ToSafeString(currentRow[Localization2.UiStrings.DFk()]) :
                        previousRow != null ? ToSafeString(previousRow[Localization2.UiStrings.DFk()]) : Localization2.UiStrings.CUE(),
                    CurrentAmount = currentRow != null ? ToSafeDecimal(currentRow[Localization2.UiStrings.Yh()]) : 0.0M,
                    PreviousAmount = previousRow != null ? ToSafeDecimal(previousRow[Localization2.UiStrings.Yh()]) : 0.0M
                });
            }

            // OrderBy is stable, so rows with equal SortOrder keep the union order, with current
            // keys ahead of prior-only ones.
            foreach (ComparativeStatementRow item in comparisonRows.OrderBy(x => x.SortOrder))
            {
                bool isHeaderRow = string.Equals(item.RowType, Localization2.UiStrings.Dff(), StringComparison.OrdinalIgnoreCase);
                decimal diff = RoundForStatement(item.CurrentAmount - item.PreviousAmount);
                // A zero prior amount gives 0 percent when both sides are zero and 100 percent
                // otherwise. The divisor is the absolute prior amount: prior -200 and current -150
                // give a diff of 50 and 25 percent.
                decimal percent = item.PreviousAmount == 0.0M
                    ? (item.CurrentAmount == 0.0M ? 0.0M : 100.0M)
                    : Math.Round(diff / Math.Abs(item.PreviousAmount) * 100.0M, 2,
                        MidpointRounding.AwayFromZero);
                // With hideEmpty, only rows that are zero on both sides are dropped. Headers,
                // totals and cash tail keys always stay.
                if (!hideEmpty || isHeaderRow || item.IsTotal || CashTailKeys.Contains(item.Key) ||
                    !(item.CurrentAmount == 0.0M) || !(item.PreviousAmount == 0.0M))
                {
                    DataRow row = dataTable.NewRow();
                    // These two columns are always written as the empty value text in comparison
                    // output.
                    row[Localization2.UiStrings.Dfh()] = Localization2.UiStrings.EmptyValueText();
                    row[Localization2.UiStrings.DGJ()] = Localization2.UiStrings.EmptyValueText();
                    row[Localization2.UiStrings.DGF()] = item.GuideNo;
                    row[Localization2.UiStrings.bpU()] = item.Key;
                    row[Localization2.UiStrings.DfI()] = item.LineText;
                    row[Localization2.UiStrings.bpV()] = item.CurrentAmount;
                    row[Localization2.UiStrings.DGm()] = item.PreviousAmount;
                    row[Localization2.UiStrings.DGk()] = diff;
                    row[Localization2.UiStrings.DGL()] = percent;
                    row[Localization2.UiStrings.bxt()] = item.SortOrder;
                    row[Localization2.UiStrings.DGN()] = item.IsBold;
                    row[Localization2.UiStrings.DGn()] = item.IsTotal;
                    row[Localization2.UiStrings.DFk()] = item.RowType;
                    dataTable.Rows.Add(row);
                }
            }

            return dataTable;
        }
    }
}
