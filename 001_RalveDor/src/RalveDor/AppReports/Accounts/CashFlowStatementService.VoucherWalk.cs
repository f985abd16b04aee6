/*
 * Builds a cash-flow report from journal lines grouped by voucher head, plus opening and closing
 * account states. Each voucher is walked line by line through ClassifyLine to build the
 * indirect-method totals: profit, working-capital movement and unmapped accounts. It is then
 * routed to one of four handlers: closing or transfer summaries go to ClassifyLines, FX heads and
 * cash-free vouchers only adjust NonOperatingAdjustment, and vouchers with cash are split into
 * legs for the direct-method buckets. Account states then give opening and closing cash and the
 * overdraft change, and the buckets are summed into section totals. ClassifyLine shares
 * ctx.RoleCache across all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class CashFlowStatementService
    {
        /// <summary>
        /// Fills one CashFlowReport by walking every voucher once, then deriving totals from the
        /// accumulated buckets and the account states.
        /// </summary>
        private CashFlowReport BuildStatement(CashFlowInput ctx)
        {
            var r = new CashFlowReport();
            // A code counts as cash when it starts with any cash root, compared ordinally; a null
            // code is never cash, and with no roots nothing is cash.
            var roots = ctx.CashRoots ?? Array.Empty<string>();
            Func<string, bool> isCash = code => code != null &&
                roots.Any(root => code.StartsWith(root, StringComparison.Ordinal));

            // Passed by ref to ResolveLineMetas, so whatever that call stores here carries over to
            // later vouchers.
            CashFlowClassifierService clf = null;
            var unmapped = new Dictionary<string, decimal>(StringComparer.Ordinal);

            // Vouchers are processed in ascending HeadId order, and their legs are appended to
            // r.Legs in that order.
            foreach (var txn in ctx.Lines.GroupBy(l => l.HeadId).OrderBy(g => g.Key))
            {
                var group = txn.OrderBy(l => l.RegNo).ThenBy(l => l.RegId).ToList();
                // Guards the group[0] reads below.
                if (group.Count == 0) continue;
                bool hasCash = group.Any(l => isCash(l.AccountCode));

                var headIsFx = group[0].HeadIsFx;

                foreach (var line in group)
                {
                    // This first pass runs for every voucher, including summary and FX ones, so
                    // their lines always reach the profit and working-capital totals.
                    var role = ClassifyLine(line, isCash, ctx, out var roleKey, out var wcBucket);
                    var netLine = line.Debit - line.Credit;
                    switch (role)
                    {
                        // Profit is credit-positive, so net debit is subtracted: a revenue line
                        // crediting 100 gives netLine -100 and raises ProfitAfterTax by 100.
                        case CashFlowCategory.ProfitLoss:
                            if (RalveDor.AppReports.Common.UasStatementMap.IncomeStatement.IsOciInResultAccount(line.AccountCode))
                                r.OciInResultAccounts -= netLine;
                            else
                                r.ProfitAfterTax -= netLine;
                            // A debited depreciation expense of 50 gives netLine 50, which is
                            // added back here.
                            if (string.Equals(roleKey, CashFlowBucketKeys.Depreciation, StringComparison.OrdinalIgnoreCase))
                                r.Depreciation += netLine;
                            // The loss pattern is tested first, so a code matching both patterns
                            // is counted only as a capital loss.
                            if (RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.CapitalLosses.Matches(line.AccountCode))
                                r.CapitalLosses += netLine;
                            else if (RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.CapitalGains.Matches(line.AccountCode))
                                r.CapitalGains += netLine;
                            break;
                        case CashFlowCategory.WorkingCapital:
                            // A missing bucket yields 0, so the first line simply stores its own
                            // net.
                            r.WorkingCapitalMovement.TryGetValue(wcBucket, out var wc0);
                            r.WorkingCapitalMovement[wcBucket] = wc0 + netLine;
                            break;
                        case CashFlowCategory.NonOperating:
                            // Only lines with no role key and a non-negligible net are collected,
                            // keyed by code with null mapped to the empty string. Cash-root role
                            // keys come back from ClassifyLine as null, so those lines are
                            // collected here too.
                            if (roleKey == null && Math.Abs(netLine) > 0.0000001m)
                            {
                                unmapped.TryGetValue(line.AccountCode ?? string.Empty, out var u0);
                                unmapped[line.AccountCode ?? string.Empty] = u0 + netLine;
                            }
                            break;
                    }
                }

                // A voucher is a period summary if its document type is one of the two closing
                // types, or its notes contain the closing marker, or, for non-FX heads only,
                // IsTransferBatch accepts it.
                var summaryHeader =
                    string.Equals(group[0].SourceDocType, RalveDor.AppReports.Common.CashFlowRules.ClosingDocTypeA, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(group[0].SourceDocType, RalveDor.AppReports.Common.CashFlowRules.ClosingDocTypeB, StringComparison.OrdinalIgnoreCase) ||
                    (group[0].HeadNotes ?? string.Empty).IndexOf(RalveDor.AppReports.Common.CashFlowRules.ClosingMarkerToken, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (!headIsFx && IsTransferBatch(group, isCash, ctx));

                // Summary vouchers are not split into legs; their lines are handed to
                // ClassifyLines instead.
                if (summaryHeader)
                {
                    r.HasPeriodSummaryTb = true;
                    ClassifyLines(r, group, isCash, ctx);
                    continue;
                }

                if (headIsFx)
                {
                    // The net cash movement on an FX head counts both as FX effect and as FX
                    // inside profit. It is removed from the non-operating adjustment so the
                    // indirect method does not treat it as operating. For example, a cash debit of
                    // 30 adds 30 to FxEffect and subtracts 30 from NonOperatingAdjustment.
                    var fxCashNet = group.Where(l => isCash(l.AccountCode)).Sum(l => l.Debit - l.Credit);
                    r.FxEffect += fxCashNet;
                    r.FxOnCashInProfit += fxCashNet;
                    r.NonOperatingAdjustment -= fxCashNet;

                    // Lines on the listed FX accounts are also backed out of the indirect total.
                    r.NonOperatingAdjustment -= group
                        .Where(l => ctx.FxAccountIds.Contains(l.AccountId))
                        .Sum(l => l.Debit - l.Credit);
                    continue;
                }

                // Without a cash line there is no cash flow to split, so only the FX-account lines
                // adjust the indirect total.
                if (!hasCash)
                {
                    r.NonOperatingAdjustment -= group
                        .Where(l => ctx.FxAccountIds.Contains(l.AccountId))
                        .Sum(l => l.Debit - l.Credit);
                    continue;
                }

                var accountLines = ResolveLineMetas(group, isCash, ctx, ref clf, r);
                var legs = SplitLegs(group, isCash, accountLines, ctx.FxAccountIds);
                // Signed cash and the bucket key are tracked per register entry, so the second
                // pass can match each non-cash line to the cash that settled it. For each register
                // entry, the last leg's key is the one kept.
                var bucketCashByReg = new Dictionary<long, decimal>();
                var bucketKeyByReg = new Dictionary<long, string>();
                foreach (var leg in legs)
                {
                    r.Legs.Add(leg);
                    // Receipts are positive and payments negative.
                    var signed = leg.Direction == LegDirection.Receipt ? leg.Amount : -leg.Amount;
                    // Legs without a positive RegId add to the buckets but cannot be matched back
                    // to a line.
                    if (leg.RegId > 0)
                    {
                        bucketCashByReg.TryGetValue(leg.RegId, out var b0);
                        bucketCashByReg[leg.RegId] = b0 + signed;
                        bucketKeyByReg[leg.RegId] = leg.BucketKey;
                    }
                    ApplyLegToBucket(r, leg, signed);
                }
                foreach (var line in group)
                {
                    var role = ClassifyLine(line, isCash, ctx, out _, out var bucketKey);
                    var netLine = line.Debit - line.Credit;
                    // Lines whose register entry has no leg get a bucketCash of 0.
                    bucketCashByReg.TryGetValue(line.RegId, out var bucketCash);

                    if (role == CashFlowCategory.NonOperating)
                    {
                        // If the matched bucket is not op-prefixed, the cash offsets the line. For
                        // example, a non-operating debit of 100 paid from cash gives bucketCash
                        // -100, so 100 + (-100) leaves the adjustment unchanged. With an
                        // op-prefixed bucket, the full 100 is subtracted.
                        bool operatingBucket = bucketKeyByReg.TryGetValue(line.RegId, out var nkey) && IsCashAccount(nkey);
                        r.NonOperatingAdjustment -= operatingBucket ? netLine : netLine + bucketCash;
                    }
                    else if (role == CashFlowCategory.WorkingCapital)
                    {
                        // Working-capital lines settled through an investing, financing or FX
                        // bucket have that cash removed from the indirect total.
                        if (Math.Abs(bucketCash) > 0.0000001m &&
                            bucketKeyByReg.TryGetValue(line.RegId, out var wcKey) &&
                            IsFxAccount(wcKey))
                        {
                            r.NonOperatingAdjustment -= bucketCash;
                        }
                    }
                    else if (role == CashFlowCategory.ProfitLoss &&
                        bucketKeyByReg.TryGetValue(line.RegId, out var rKey) &&
                        IsFxAccount(rKey))
                    {
                        r.NonOperatingAdjustment -= bucketCash;
                        // For the Fx bucket the cash is also recorded as FX within profit. For
                        // investing or financing buckets, profit lines that are not capital gains
                        // or losses are added to InvestmentIncome, using their debit-positive net.
                        if (string.Equals(rKey, CashFlowBucketKeys.Fx, StringComparison.OrdinalIgnoreCase))
                        {
                            r.FxOnCashInProfit += bucketCash;
                        }
                        else if (!RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.CapitalGains.Matches(line.AccountCode) &&
                                 !RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.CapitalLosses.Matches(line.AccountCode))
                        {
                            r.InvestmentIncome += netLine;
                        }
                    }
                }
            }

            // These hold the magnitudes of credit (overdrawn) cash balances at the start and end
            // of the period.
            decimal decOpen = 0m, decClose = 0m;
            r.HasRestrictedRules = ctx.RestrictedCashRules != null && ctx.RestrictedCashRules.Count > 0;
            foreach (var st in ctx.States)
            {
                if (!isCash(st.Code)) continue;
                var o = st.OpeningDebitSigned;
                var c = st.ClosingDebitSigned;
                r.OpeningCashGross += o;
                r.ClosingCashGross += c;
                // OpeningCash and ClosingCash count only debit balances, while the gross fields
                // keep the signed total.
                r.OpeningCash += o > 0 ? o : 0m;
                r.ClosingCash += c > 0 ? c : 0m;
                decOpen += o < 0 ? -o : 0m;
                decClose += c < 0 ? -c : 0m;
                // Only positive closing balances of cash accounts that match a restricted-cash
                // rule count as restricted.
                if (r.HasRestrictedRules && c > 0 &&
                    AnyRuleMatches(st.Code, st.Name, ctx.RestrictedCashRules))
                {
                    r.RestrictedClosing += c;
                }
            }
            // An overdraft going from -20 to -50 gives 50 - 20 = 30, which is added to financing
            // as an inflow.
            r.OverdraftChange = decClose - decOpen;

            var b = r.Buckets;
            // The Other and OtherReceipts buckets count as operating inflows; supplier, wage, tax
            // and other payments are subtracted.
            r.OperatingDirect =
                GetAmountOrZero(b, CashFlowBucketKeys.CustReceipts) +
                GetAmountOrZero(b, CashFlowBucketKeys.Other) +
                GetAmountOrZero(b, CashFlowBucketKeys.OtherReceipts) -
                GetAmountOrZero(b, CashFlowBucketKeys.SuppPayments) -
                GetAmountOrZero(b, CashFlowBucketKeys.Wages) -
                GetAmountOrZero(b, CashFlowBucketKeys.TaxPay) -
                GetAmountOrZero(b, CashFlowBucketKeys.TaxPaid) -
                GetAmountOrZero(b, CashFlowBucketKeys.OtherPayments);

            r.Investing = InvestingInKeys.Sum(k => GetAmountOrZero(b, k)) - InvestingOutKeys.Sum(k => GetAmountOrZero(b, k));
            r.Financing = FinancingInKeys.Sum(k => GetAmountOrZero(b, k)) - FinancingOutKeys.Sum(k => GetAmountOrZero(b, k)) + r.OverdraftChange;
            r.TotalNet = r.OperatingDirect + r.Investing + r.Financing;
            // Variance is zero when bucket totals plus FX effect exactly explain the move from
            // opening to closing debit balances.
            r.ComputedClosingCash = r.OpeningCash + r.TotalNet + r.FxEffect;
            r.Variance = r.ClosingCash - r.ComputedClosingCash;

            // Working-capital increases are debit-positive and consume cash, so the sum is
            // negated: receivables rising by 40 lower deltaW by 40.
            var deltaW = -r.WorkingCapitalMovement.Values.Sum();
            r.OperatingIndirect = r.ProfitAfterTax + r.OciInResultAccounts + deltaW + r.NonOperatingAdjustment;

            // Lists at most 40 non-negligible unmapped codes in ordinal order; a null code appears
            // as an empty entry.
            r.UnmappedAccounts = string.Join(", ",
                unmapped.Where(k => Math.Abs(k.Value) > 0.0000001m)
                        .OrderBy(k => k.Key, StringComparer.Ordinal)
                        .Take(40)
                        .Select(k => k.Key));

            return r;
        }

        /// <summary>
        /// Resolves the role key through the shared cache, then chooses the category: cash by
        /// prefix first, then by account type, then by role key.
        /// </summary>
        private static CashFlowCategory ClassifyLine(
            JournalLine line, Func<string, bool> isCash, CashFlowInput ctx,
            out string roleKey, out string wcBucket)
        {
            wcBucket = null;
            var code = line.AccountCode ?? string.Empty;
            // Null results are cached too, so an unmatched code is only searched in the rules
            // once.
            if (!ctx.RoleCache.TryGetValue(code, out roleKey))
            {
                roleKey = FindBucket(code, line.AccountName, ctx.RoleRules);
                ctx.RoleCache[code] = roleKey;
            }
            // The role key is looked up and cached even for cash codes, although they return here.
            if (isCash(code)) return CashFlowCategory.Cash;

            // Retained-equity and other-revenue account types are always profit and loss, whatever
            // their role key.
            if (string.Equals(line.AccountType, RalveDor.AppClasses.Accounts.Chart.UasChartMap.EquityCategory.Retained, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(line.AccountType, RalveDor.AppClasses.Accounts.Chart.UasChartMap.RevenueCategory.Other, StringComparison.OrdinalIgnoreCase))
                return CashFlowCategory.ProfitLoss;

            switch (roleKey)
            {
                case CashFlowBucketKeys.InventoryRoots: wcBucket = CashFlowBucketKeys.Inventory; return CashFlowCategory.WorkingCapital;
                case CashFlowBucketKeys.ReceivableRoots:
                case CashFlowBucketKeys.OtherReceivableRoots:
                case CashFlowBucketKeys.PrepaymentRoots:
                    wcBucket = CashFlowBucketKeys.Receivable; return CashFlowCategory.WorkingCapital;
                case CashFlowBucketKeys.TradePayableRoots:
                case CashFlowBucketKeys.AccruedExpenseRoots:
                    wcBucket = CashFlowBucketKeys.Payable; return CashFlowCategory.WorkingCapital;
                case CashFlowBucketKeys.PayableRoots:
                    // Under these roots, codes with the asset prefix are treated as advances to
                    // vendors rather than payables.
                    wcBucket = code.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.Prefixes.Asset, StringComparison.Ordinal)
                        ? CashFlowBucketKeys.AdvancesToVendors : CashFlowBucketKeys.Payable;
                    return CashFlowCategory.WorkingCapital;
                case CashFlowBucketKeys.OtherLiabRoots:
                case CashFlowBucketKeys.OtherCurrentLiabRoots:
                    wcBucket = code.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.Prefixes.Asset, StringComparison.Ordinal)
                        ? CashFlowBucketKeys.AdvancesToVendors
                        : code.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.Prefixes.Equity, StringComparison.Ordinal)
                            ? CashFlowBucketKeys.Payable
                            : CashFlowBucketKeys.OtherCurrentLiab;
                    return CashFlowCategory.WorkingCapital;
            }
            if (roleKey == null) return CashFlowCategory.NonOperating;
            // Cash-root keys are cleared only for the caller; the cache keeps the original key.
            if (roleKey.StartsWith(CashFlowBucketKeys.CashRoots, StringComparison.OrdinalIgnoreCase)) roleKey = null;
            return CashFlowCategory.NonOperating;
        }

        /// <summary>
        /// True for keys starting with the investing or financing prefix, or equal to the Fx key;
        /// null or blank keys give false.
        /// </summary>
        private static bool IsFxAccount(string bucketKey)
        {
            if (string.IsNullOrWhiteSpace(bucketKey)) return false;
            return bucketKey.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.InvPrefix, StringComparison.OrdinalIgnoreCase)
                || bucketKey.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.FinPrefix, StringComparison.OrdinalIgnoreCase)
                || string.Equals(bucketKey, CashFlowBucketKeys.Fx, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for keys with the operating prefix.
        /// </summary>
        private static bool IsCashAccount(string b)
            => !string.IsNullOrWhiteSpace(b)
            && b.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.OpPrefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Detects a transfer voucher where profit is moved out of several accounts against a
        /// one-sided cash movement.
        /// </summary>
        private static bool IsTransferBatch(
            List<JournalLine> txn, Func<string, bool> isCash, CashFlowInput ctx)
        {
            // Vouchers with fewer than five lines, or any line with an auto-monthly rule code, are
            // never treated as transfer batches.
            if (txn == null || txn.Count < 5) return false;
            foreach (var line in txn)
            {
                if (line.HasMeta && !string.IsNullOrWhiteSpace(line.AutoRuleCode) &&
                    line.AutoRuleCode.StartsWith(RalveDor.AppReports.Common.CashFlowRules.AutoMonthlyPrefix, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            decimal cashDr = 0m, cashCr = 0m, plDr = 0m, plCr = 0m;
            var plPrefixes = new HashSet<string>(StringComparer.Ordinal);
            bool hasSpecialPlReversal = false;

            foreach (var line in txn)
            {
                // The code is trimmed before the cash test, unlike the other cash checks in this
                // file.
                var code = (line.AccountCode ?? string.Empty).Trim();
                if (isCash(code))
                {
                    cashDr += line.Debit;
                    cashCr += line.Credit;
                    continue;
                }

                var net = line.Debit - line.Credit;
                if (string.Equals(line.AccountType, RalveDor.AppClasses.Accounts.Chart.UasChartMap.RevenueCategory.Other, StringComparison.OrdinalIgnoreCase) && net < -0.005m)
                    plCr += -net;
                else if (string.Equals(line.AccountType, RalveDor.AppClasses.Accounts.Chart.UasChartMap.EquityCategory.Retained, StringComparison.OrdinalIgnoreCase) && net > 0.005m)
                {
                    plDr += net;
                    // The first two characters of each debited retained-type code are collected,
                    // to see whether the reversal spans several account groups.
                    if (code.Length >= 2) plPrefixes.Add(code.Substring(0, 2));
                    if (code.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.Prefixes.ExpenseSpecial, StringComparison.Ordinal))
                        hasSpecialPlReversal = true;
                }
                else if (code.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.Openings.OtherCurrentAssetPrefix, StringComparison.Ordinal) ||
                         code.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.Openings.FinancialAssetPrefix, StringComparison.Ordinal) ||
                         code.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.Openings.FixedAssetRoot, StringComparison.Ordinal) ||
                         code.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.Openings.EquityCapitalRoot, StringComparison.Ordinal) ||
                         code.StartsWith(RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.Openings.LongTermLiabilityRoot, StringComparison.Ordinal))
                {
                    hasSpecialPlReversal = true;
                }
            }

            // Cash must move in only one direction, with 0.005 as the tolerance.
            bool balanced = (cashDr > 0.005m && cashCr <= 0.005m) || (cashCr > 0.005m && cashDr <= 0.005m);
            if (!balanced) return false;

            // For example, an other-revenue credit of 500 and retained debits under codes starting
            // with two different pairs of characters pass the test.
            return plCr > 0.005m && plDr > 0.005m && (plPrefixes.Count >= 2 || hasSpecialPlReversal);
        }
    }
}
