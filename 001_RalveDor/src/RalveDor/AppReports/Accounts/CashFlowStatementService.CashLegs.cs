/*
 * Turns the journal lines of one entry into cash-flow legs and bucket totals on a CashFlowReport.
 * ResolveLineMetas reconciles each line's stored bucket metadata with live rule results and counts
 * missing, manual, unresolved and stale lines. SplitLegs uses those assignments to spread the cash
 * accounts' movement over the non-cash lines as receipt and payment legs, dividing amounts through
 * AddProportionalLegs. ClassifyLines instead picks a bucket for each non-cash line from its
 * category, account-code prefix and running allowances, and posts each leg through
 * ApplyLegToBucket. Every method reads header fields from lines[0], so an empty list throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using Localization2;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class CashFlowStatementService
    {
        /// <summary>
        /// Walks the non-cash lines in list order, builds one leg per line (two for a split capital
        /// receipt) and posts each to the report. Bucket choice depends on four running allowances
        /// that earlier lines consume, so reordering the lines can move amounts between buckets.
        /// </summary>
        private void ClassifyLines(CashFlowReport ctx, List<JournalLine> lines,
            Func<string, bool> isCash, CashFlowInput m)
        {
            // The classifier's predicates, used in the sums below, read isCash and the input
            // through these fields, so the fields must be set before the first Where call.
            var s = new ActivityClassifier();
            s.isCash = isCash;
            s.ctx = m;
            // Header fields for every leg come from the first line, so all lines are treated as
            // belonging to that line's entry.
            JournalLine t = lines[0];
            // driverDebit and driverCredit are allowances that the loop consumes. Capital receipts
            // draw from driverDebit, and working-capital payments against one contra code draw
            // from driverCredit.
            var driverDebit = lines.Where(s.IsOperatingCategory).Sum(DelegateCache.Instance.GetDebitExcess);
            var driverCredit = lines.Where(s.IsNonCashRevenueExceptGainsAndTransfers).Sum(DelegateCache.Instance.GetCreditExcess);
            // shortCap is the non-cash expense debit excess left after driverDebit is taken off,
            // floored at zero. For example, expenses of 80 with driverDebit 100 give 0, not -20.
            // longCap is the tax-paid debit excess.
            var shortCap = Math.Max(0m,
                lines.Where(s.IsNonCashExpenseExceptLossesTaxesAndTransfers).Sum(DelegateCache.Instance.GetDebitExcessAmount)
                - driverDebit);
            var longCap = lines.Where(s.IsTaxPaidEntry).Sum(DelegateCache.Instance.GetDebitExcessValue);

            foreach (var line in lines)
            {
                // Cash-side lines produce no leg here, and lines whose net is within 1e-7 of zero
                // are dropped as rounding noise.
                if (s.isCash(line.AccountCode)) continue;

                var net = line.Debit - line.Credit;
                if (Math.Abs(net) <= 0.0000001m) continue;

                CashFlowCategory meta = ClassifyLine(line, s.isCash, s.ctx, out string ownerCode, out string contraCode);
                // sign is credit minus debit, so a credit line counts as a receipt. For example,
                // Debit 0 and Credit 150 give net -150, sign 150, isReceipt true.
                var sign = -net;
                var isReceipt = sign > 0;
                // The code is trimmed, and a null becomes empty, before every ordinal prefix test,
                // so leading spaces don't break matching.
                var ac = (line.AccountCode ?? string.Empty).Trim();
                var isCapital = ac.StartsWith(UiStrings.CAn(), StringComparison.Ordinal)
                    || ac.StartsWith(UiStrings.CAP(), StringComparison.Ordinal)
                    || ac.StartsWith(UiStrings.CAq(), StringComparison.Ordinal)
                    || ac.StartsWith(UiStrings.CAt(), StringComparison.Ordinal)
                    || ac.StartsWith(UiStrings.CAs(), StringComparison.Ordinal);
                string bucket;

                // A non-operating capital receipt is split. The part covered by the remaining
                // driverDebit goes to the Bg bucket and the NonOperatingAdjustment, and the rest
                // goes to bX. For example, sign 100 with driverDebit 30 gives legs of 30 and 70
                // and leaves driverDebit at 0.
                if (meta == CashFlowCategory.NonOperating && isCapital && sign > 0)
                {
                    var l = Math.Min(sign, driverDebit);
                    driverDebit -= l;
                    var sRem = sign - l;
                    // Either part may be absent. A part within 1e-7 of zero creates no leg, so a
                    // fully covered receipt yields only the Bg leg.
                    if (l > 0.0000001m)
                    {
                        ctx.NonOperatingAdjustment += l;
                        var segL = new CashFlowLeg
                        {
                            HeadId = t.HeadId,
                            HeadDate = t.HeadDate,
                            HeadType = t.HeadType,
                            HeadNotes = t.HeadNotes,
                            RegId = line.RegId,
                            Direction = LegDirection.Receipt,
                            Amount = l,
                            CounterpartyAccountId = line.AccountId,
                            CounterpartyCode = ac,
                            CounterpartyName = line.AccountName,
                            BucketKey = UiStrings.Bg(),
                            Notes = line.AccountName
                        };
                        // Both parts are posted with their positive amounts because the line is a
                        // receipt.
                        ctx.Legs.Add(segL); ApplyLegToBucket(ctx, segL, l);
                    }
                    if (sRem > 0.0000001m)
                    {
                        var segR = new CashFlowLeg
                        {
                            HeadId = t.HeadId,
                            HeadDate = t.HeadDate,
                            HeadType = t.HeadType,
                            HeadNotes = t.HeadNotes,
                            RegId = line.RegId,
                            Direction = LegDirection.Receipt,
                            Amount = sRem,
                            CounterpartyAccountId = line.AccountId,
                            CounterpartyCode = ac,
                            CounterpartyName = line.AccountName,
                            BucketKey = UiStrings.bX(),
                            Notes = line.AccountName
                        };
                        ctx.Legs.Add(segR); ApplyLegToBucket(ctx, segR, sRem);
                    }
                    continue;
                }

                // Non-operating lines under these two prefixes that SameSideNonCash matches go
                // straight to Bg. Subtracting net is the same as adding sign to the adjustment.
                if (meta == CashFlowCategory.NonOperating
                    && (ac.StartsWith(UiStrings.CAc(), StringComparison.Ordinal) || ac.StartsWith(UiStrings.dlC(), StringComparison.Ordinal))
                    && UasChartMap.CashFlow.SameSideNonCash.Matches(ac))
                {
                    ctx.NonOperatingAdjustment -= net;
                    var l = new CashFlowLeg
                    {
                        HeadId = t.HeadId,
                        HeadDate = t.HeadDate,
                        HeadType = t.HeadType,
                        HeadNotes = t.HeadNotes,
                        RegId = line.RegId,
                        Direction = sign > 0 ? LegDirection.Receipt : LegDirection.Payment,
                        Amount = Math.Abs(sign),
                        CounterpartyAccountId = line.AccountId,
                        CounterpartyCode = ac,
                        CounterpartyName = line.AccountName,
                        BucketKey = UiStrings.Bg(),
                        Notes = line.AccountName
                    };
                    ctx.Legs.Add(l); ApplyLegToBucket(ctx, l, sign);
                    continue;
                }

                // Capital loss and gain lines on profit and loss add their debit-minus-credit net
                // to the adjustment as well as taking their own buckets. The losses test runs
                // first, so a code matching both lists is treated as a loss.
                if (meta == CashFlowCategory.ProfitLoss && UasChartMap.CashFlow.CapitalLosses.Matches(ac))
                {
                    ctx.NonOperatingAdjustment += net;
                    bucket = UiStrings.ce();
                }
                else if (meta == CashFlowCategory.ProfitLoss && UasChartMap.CashFlow.CapitalGains.Matches(ac))
                {
                    ctx.NonOperatingAdjustment += net;
                    bucket = UiStrings.cB();
                }
                else if (meta == CashFlowCategory.ProfitLoss
                         || meta == CashFlowCategory.WorkingCapital)
                {
                    // Working-capital lines are routed by contraCode and ownerCode, which the
                    // ClassifyLine call above sets.
                    if (meta == CashFlowCategory.WorkingCapital)
                    {
                        if (contraCode == UiStrings.dLy())
                        {
                            // A payment goes to BI only if driverCredit covers its whole amount,
                            // with a 0.0005 tolerance. Otherwise it falls to BD and the allowance
                            // is left untouched.
                            if (!isReceipt && driverCredit >= Math.Abs(sign) - 0.0005m)
                            {
                                driverCredit -= Math.Abs(sign);
                                bucket = UiStrings.BI();
                            }
                            else
                            {
                                bucket = UiStrings.BD();
                            }
                        }
                        else if (contraCode == UiStrings.dLY())
                        {
                            bucket = UiStrings.BB();
                        }
                        else
                        {
                            var toOwner = string.Equals(ownerCode, UiStrings.dA(), StringComparison.OrdinalIgnoreCase)
                                || ac.StartsWith(UiStrings.Bd(), StringComparison.Ordinal)
                                || ac.StartsWith(UiStrings.dlc(), StringComparison.Ordinal);
                            // Receipts draw first on longCap, and only when the owner or account
                            // test holds, then on shortCap, then fall to Bf. Each draw reduces its
                            // cap, so later receipts may miss.
                            if (isReceipt && longCap >= sign - 0.0005m && toOwner)
                            {
                                longCap -= sign;
                                bucket = UiStrings.BE();
                            }
                            else if (isReceipt && shortCap >= sign - 0.0005m)
                            {
                                shortCap -= sign;
                                bucket = UiStrings.Bg();
                            }
                            else
                            {
                                bucket = UiStrings.Bf();
                            }
                        }
                    }
                    else if (string.Equals(line.AccountType, UiStrings.BVp(), StringComparison.OrdinalIgnoreCase))
                    {
                        bucket = UasChartMap.CashFlow.ClassifierTransferRevenue.Matches(ac)
                            ? UiStrings.BJ()
                            : UiStrings.BI();
                    }
                    else if (UasChartMap.CashFlow.TaxesPaid.Matches(ac))
                    {
                        bucket = UiStrings.BE();
                    }
                    else if (UasChartMap.CashFlow.ClassifierTransferExpenses.Matches(ac))
                    {
                        bucket = UiStrings.aQ();
                    }
                    else
                    {
                        bucket = UiStrings.Bg();
                    }
                }
                else if (ac.StartsWith(UiStrings.caG(), StringComparison.Ordinal))
                {
                    bucket = UiStrings.cm();
                }
                else if (ac.StartsWith(UiStrings.aV(), StringComparison.Ordinal))
                {
                    bucket = UiStrings.co();
                }
                else if (ac.StartsWith(UiStrings.CAa(), StringComparison.Ordinal)
                         || ac.StartsWith(UiStrings.CAh(), StringComparison.Ordinal)
                         || ac.StartsWith(UiStrings.CAj(), StringComparison.Ordinal)
                         || ac.StartsWith(UiStrings.dlD(), StringComparison.Ordinal)
                         || ac.StartsWith(UiStrings.CAB(), StringComparison.Ordinal))
                {
                    // Receipts under these prefixes go through ResolveBucket with Ba as the
                    // starting key. Payments go to bX directly.
                    bucket = isReceipt ? ResolveBucket(UiStrings.Ba(), ac, true) : UiStrings.bX();
                }
                else if (ac.StartsWith(UiStrings.DpQ(), StringComparison.Ordinal))
                {
                    bucket = isReceipt ? UiStrings.ar() : UiStrings.aR();
                }
                else if (ac.StartsWith(UiStrings.Dpq(), StringComparison.Ordinal))
                {
                    bucket = isReceipt ? UiStrings.ar() : UiStrings.cU();
                }
                else if (ac.StartsWith(UiStrings.Dic(), StringComparison.Ordinal))
                {
                    bucket = isReceipt ? UiStrings.ar() : UiStrings.@as();
                }
                else
                {
                    bucket = isReceipt ? UiStrings.at() : UiStrings.aT();
                }

                // The leg records an absolute amount plus a direction, and the signed value is
                // passed separately so the bucket totals keep the sign.
                var seg = new CashFlowLeg
                {
                    HeadId = t.HeadId,
                    HeadDate = t.HeadDate,
                    HeadType = t.HeadType,
                    HeadNotes = t.HeadNotes,
                    RegId = line.RegId,
                    Direction = sign > 0 ? LegDirection.Receipt : LegDirection.Payment,
                    Amount = Math.Abs(sign),
                    CounterpartyAccountId = line.AccountId,
                    CounterpartyCode = ac,
                    CounterpartyName = line.AccountName,
                    BucketKey = bucket,
                    Notes = line.AccountName
                };
                ctx.Legs.Add(seg);
                ApplyLegToBucket(ctx, seg, sign);
            }
        }

        /// <summary>
        /// Posts a leg's signed amount. An EE key goes to FxEffect. A null key, an Eg key, or a key
        /// that is not already in Buckets is rewritten to Eg and added to the unclassified net and
        /// gross totals, so no new bucket is ever created here.
        /// </summary>
        private static void ApplyLegToBucket(CashFlowReport ctx, CashFlowLeg leg, decimal net)
        {
            var b = leg.BucketKey ?? UiStrings.Eg();
            if (string.Equals(b, UiStrings.EE(), StringComparison.OrdinalIgnoreCase)) { ctx.FxEffect += net; return; }
            if (string.Equals(b, UiStrings.Eg(), StringComparison.OrdinalIgnoreCase) || !ctx.Buckets.ContainsKey(b))
            {
                leg.BucketKey = UiStrings.Eg();
                ctx.UnclassifiedNet += net;
                ctx.UnclassifiedGross += leg.Amount;
                return;
            }
            // A key containing the dld substring takes net as given, and any other key takes it
            // negated. For example, net 50 on a key without it lowers that bucket by 50.
            decimal b2delta = b.IndexOf(UiStrings.dld(), StringComparison.OrdinalIgnoreCase) >= 0 ? net : -net;
            // ContainsKey has already passed, so x is the existing total.
            ctx.Buckets.TryGetValue(b, out var x); ctx.Buckets[b] = x + b2delta;
        }

        /// <summary>
        /// Returns one BucketAssignment per non-cash line, keyed by RegId, and fills the report's
        /// reconciliation counters. r is passed by ref so that a classifier created here on null
        /// goes back to the caller.
        /// </summary>
        private Dictionary<long, BucketAssignment> ResolveLineMetas(List<JournalLine> lines, Func<string, bool> isCash,
            CashFlowInput ctx, ref CashFlowClassifierService r, CashFlowReport rep)
        {
            var metas = new Dictionary<long, BucketAssignment>();
            if (r == null) r = new CashFlowClassifierService();
            JournalLine t = lines[0];
            var leg = lines.Select(DelegateCache.Instance.CreateLineContext).ToList();
            // The live rules classify the whole entry at once, built from every line including
            // cash lines. Results are keyed by RegId cast to int, which the lookup below matches.
            var hctx = CashFlowClassifierService.BuildHeadContext((int)t.HeadId, t.HeadType, null, leg, isCash);
            var liveMetas = r.ClassifyHead(hctx, ctx.AllRules);
            foreach (var ln in lines) {
                if (isCash(ln.AccountCode)) continue;
                liveMetas.TryGetValue((int)ln.RegId, out CashFlowMetaResult pres);
                // A line with no live result gets a null bucket and is not excluded.
                var liveAssignment = new BucketAssignment { Bucket = pres?.Bucket, Excluded = pres != null && (pres.IsNonCash || pres.ExcludeFromCashFlow), Origin = MetaOrigin.LiveRule };
                decimal net = Math.Abs(ln.Debit - ln.Credit);
                // Lines without stored metadata are counted as missing and take the live
                // assignment.
                if (!ln.HasMeta) { rep.RegisterMissingLines++; metas[ln.RegId] = liveAssignment; }
                else {
                    // A stored assignment counts as manual when AutoRuleCode starts with the fV
                    // prefix, ignoring case. A null code counts as not manual.
                    var storedAssignment = new BucketAssignment { Bucket = ln.CashFlowBucket, Excluded = ln.IsNonCash || ln.ExcludeFromCashFlow, Manual = (ln.AutoRuleCode ?? string.Empty).StartsWith(UiStrings.fV(), StringComparison.OrdinalIgnoreCase) };
                    // Manual assignments are kept as stored and tallied with the line's absolute
                    // amount. Stored assignments with no live counterpart are also kept, but
                    // counted as unresolved.
                    if (storedAssignment.Manual) { storedAssignment.Origin = MetaOrigin.ManualOverride; rep.ManualHonoredLines++; rep.ManualHonoredAmount += net; metas[ln.RegId] = storedAssignment; }
                    else if (pres == null) { storedAssignment.Origin = MetaOrigin.StoredWithoutLive; rep.RegisterUnresolvedLines++; metas[ln.RegId] = storedAssignment; }
                    else {
                        bool exclusionMatches = storedAssignment.Excluded == liveAssignment.Excluded;
                        // Buckets are compared only after ResolveBucket maps both for the line's
                        // code and credit direction. When the stored side is excluded, the bucket
                        // is not compared, since exclusionMatches already covers it.
                        bool bucketMatches = storedAssignment.Excluded || string.Equals(ResolveBucket(storedAssignment.Bucket, ln.AccountCode, ln.Credit > ln.Debit), ResolveBucket(liveAssignment.Bucket, ln.AccountCode, ln.Credit > ln.Debit), StringComparison.OrdinalIgnoreCase);
                        if (!exclusionMatches || !bucketMatches) { rep.RegisterStaleLines++; rep.RegisterStaleAmount += net; rep.AddStaleAmount(ln.AccountCode, ln.AccountName, net); }
                        // The live assignment wins even when the stored one is stale. A mismatch
                        // is only reported, once in total and once per account.
                        metas[ln.RegId] = liveAssignment;
                    }
                }
            }
            return metas;
        }

        /// <summary>
        /// Turns the cash accounts' movement into legs on the non-cash lines. Nothing is returned
        /// unless both cash and non-cash lines exist.
        /// </summary>
        private List<CashFlowLeg> SplitLegs(List<JournalLine> lines, Func<string, bool> isCash,
            Dictionary<long, BucketAssignment> metas, HashSet<int> sp)
        {
            var sg = new CashFlowFilter();
            sg.isCash = isCash; sg.metas = metas;
            var legsDelta = new List<CashFlowLeg>();
            JournalLine h0 = lines[0];
            var cashLines = lines.Where(sg.IsCashAccount).ToList();
            var nonCashLines = lines.Where(sg.IsNonCashAccount).ToList();
            if (cashLines.Count == 0 || nonCashLines.Count == 0) return legsDelta;
            decimal debitSum = cashLines.Sum(DelegateCache.Instance.GetJournalDebit), creditSum = cashLines.Sum(DelegateCache.Instance.GetJournalCredit);
            var nonExcludedNonCashLines = nonCashLines.Where(sg.IsNotExcludedMeta).ToList();
            // Excluded non-cash lines only decide the netting mode when every non-cash line is
            // excluded.
            var useTarget = nonExcludedNonCashLines.Count > 0 ? nonExcludedNonCashLines : nonCashLines;
            decimal pDelta, nDelta;
            // When all target lines lean the same way, only the net cash movement is spread. For
            // example, cash debits 500 and credits 200 give a receipt total of 300. Mixed
            // directions spread both gross sides instead, 500 and 200.
            if (useTarget.All(DelegateCache.Instance.IsNetNonNegativeLine) || useTarget.All(DelegateCache.Instance.IsNetNonPositiveLine))
            {
                var net = debitSum - creditSum;
                pDelta = net > 0 ? net : 0m; nDelta = net < 0 ? -net : 0m;
            }
            else
            {
                pDelta = debitSum; nDelta = creditSum;
            }
            if (pDelta > 0.0000001m)
            {
                // Cash inflow is assigned as receipts to credit-leaning lines, and cash outflow as
                // payments to debit-leaning lines.
                AddProportionalLegs(legsDelta, h0, nonCashLines.Where(DelegateCache.Instance.IsNetCreditPositive).ToList(), pDelta, true, sg.metas);
            }
            if (nDelta > 0.0000001m)
            {
                AddProportionalLegs(legsDelta, h0, nonCashLines.Where(DelegateCache.Instance.IsNetDebitPositive).ToList(), nDelta, false, sg.metas);
            }
            // When cash moved both ways, legs against the accounts in sp are moved to the EE key,
            // which ApplyLegToBucket sends to FxEffect.
            if (debitSum > 0.0000001m && creditSum > 0.0000001m && sp != null && sp.Count > 0)
            {
                foreach (var lg in legsDelta)
                    if (lg.CounterpartyAccountId > 0 && sp.Contains(lg.CounterpartyAccountId)) lg.BucketKey = UiStrings.EE();
            }
            return legsDelta;
        }

        /// <summary>
        /// Trims the code and returns false for empty input. Otherwise it is true when any of the
        /// listed ordinal prefixes starts the code.
        /// </summary>
        private static bool IsInvestingCode(string code)
        {
            var c = (code ?? string.Empty).Trim();
            if (c.Length == 0) return false;
            return c.StartsWith(UiStrings.CAk(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.RS(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.CAL(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.CFj(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.dlE(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.CAl(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.CAM(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.CAh(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.CAj(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.dle(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.dlF(), StringComparison.Ordinal)
                || c.StartsWith(UiStrings.CAB(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinal prefix test on the trimmed code, with null treated as empty.
        /// </summary>
        private static bool MatchesCodePrefix(string code)
        {
            return (code ?? string.Empty).Trim().StartsWith(UiStrings.dlf(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Divides total among the target lines in proportion to each line's absolute net. Lines
        /// that the filter drops get nothing.
        /// </summary>
        private void AddProportionalLegs(List<CashFlowLeg> outLegs, JournalLine h0, List<JournalLine> targetLines, decimal total, bool isReceipt, Dictionary<long, BucketAssignment> metas)
        {
            var filter = new ExcludedAccountFilter();
            filter.metas = metas;
            var noMeta = targetLines.Where(filter.IsNotExcludedAccount).ToList();
            decimal otherN;
            // For receipts over several lines where both a cash-coded and a bank-coded line
            // appear, the target narrows to lines with blank account codes, but only if there are
            // any.
            if (isReceipt && noMeta.Count > 1)
            {
                bool hasCash = noMeta.Any(DelegateCache.Instance.IsCashAccountCode);
                bool hasBank = noMeta.Any(DelegateCache.Instance.IsBankAccountCode);
                if (hasCash && hasBank)
                {
                    var u2 = noMeta.Where(DelegateCache.Instance.IsBlankAccountCode).ToList();
                    if (u2.Count > 0) noMeta = u2;
                }
            }
            otherN = noMeta.Sum(DelegateCache.Instance.AbsoluteNetAmount);
            // With no usable lines, or a summed weight within 1e-7 of zero, the whole total
            // becomes one leg with no RegId or account, placed in the Eg bucket.
            if (noMeta.Count == 0 || otherN <= 0.0000001m)
            {
                outLegs.Add(new CashFlowLeg { HeadId = h0.HeadId, HeadDate = h0.HeadDate, HeadType = h0.HeadType, HeadNotes = h0.HeadNotes, Direction = (isReceipt ? LegDirection.Receipt : LegDirection.Payment), Amount = total, CounterpartyCode = UiStrings.EmptyValueText(), CounterpartyName = UiStrings.aea(), BucketKey = UiStrings.Eg(), Notes = isReceipt ? UiStrings.dlg() : UiStrings.dlG() });
                return;
            }

            decimal usedAmt = 0m;
            for (int i = 0; i < noMeta.Count; i++)
            {
                var m = noMeta[i];
                // The last line takes whatever is left, so the legs always add up exactly to total
                // despite decimal rounding. For example, total 100 over three lines of equal
                // weight gives 33.33…, 33.33…, then 100 minus their sum.
                decimal seg = (i == noMeta.Count - 1) ? total - usedAmt : total * (Math.Abs(m.Debit - m.Credit) / otherN);
                usedAmt += seg;
                // A line missing from metas leaves c null, so ResolveBucket gets a null bucket for
                // it.
                filter.metas.TryGetValue(m.RegId, out BucketAssignment c);
                outLegs.Add(new CashFlowLeg { HeadId = h0.HeadId, HeadDate = h0.HeadDate, HeadType = h0.HeadType, HeadNotes = h0.HeadNotes, RegId = m.RegId, Direction = isReceipt ? LegDirection.Receipt : LegDirection.Payment, Amount = seg, CounterpartyAccountId = m.AccountId, CounterpartyCode = m.AccountCode, CounterpartyName = m.AccountName, BucketKey = ResolveBucket(c?.Bucket, m.AccountCode, isReceipt), Notes = m.AccountName });
            }
        }
    }
}
