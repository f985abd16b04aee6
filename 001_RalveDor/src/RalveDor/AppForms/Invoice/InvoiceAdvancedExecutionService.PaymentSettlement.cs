/*
 * Builds the cash and payment side of an invoice's sales posting and checks that the posting
 * balances. LoadPaymentSplits collects settlement lines from the in-memory split context first. If
 * that yields none, it reads the invoice_payment_splits table inside the caller's transaction, and
 * AddSettlementLine merges duplicates on both paths. ValidateSettlementTotals checks those lines
 * against the computed cash amount. DispatchSettlementPostings spreads one debit or credit across
 * them through an addLine callback, splitting off instant card fees from ComputeCardFee, and
 * BalancePostingLines absorbs a sub-cent imbalance on the finished lines. The methods share
 * instance state (_warnings, _cashSplitAdjustmentPending, _paymentMethodFeeCache,
 * _matchedCostAccounts), and BuildCostGroups separately totals stock cost per cost center.
 */
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppForms.Invoice
{
    public sealed partial class InvoiceAdvancedExecutionService
    {
        /// <summary>
        /// Returns an empty list for a null invoice. The database is consulted only when the
        /// in-memory context produced no usable line, or when reading the context threw.
        /// </summary>
        private List<PaymentSettlementLine> LoadPaymentSplits(RalveDor.Invoice inv, MySqlTransaction tx)
        {
            var list = new List<PaymentSettlementLine>();
            if (inv == null) return list;

            try
            {
                var contextSplits = InvoicePaymentSplitPostingContext.GetForInvoice(inv.InvoiceID, inv.InvoiceRef);
                foreach (var split in contextSplits)
                {
                    // The account is SettlementAccountID when positive, otherwise CashBoxID; for
                    // example settlement 0 with cash box 12 gives 12. Null splits, unresolved
                    // accounts and non-positive amounts are dropped.
                    var accountId = split == null
                        ? 0
                        : split.SettlementAccountID > 0 ? split.SettlementAccountID : split.CashBoxID;
                    if (split == null || accountId <= 0 || split.Amount <= 0M)
                    {
                        continue;
                    }

                    AddSettlementLine(
                        list,
                        accountId,
                        split.CashBoxName,
                        split.Amount,
                        split.PayMethod,
                        split.Notes,
                        split.PaymentMethodID,
                        split.MethodKind,
                        split.IsCashDrawer);
                }

                // Returning here means the stored table is never read when the in-memory context
                // already has usable lines.
                if (list.Count > 0)
                {
                    return list;
                }
            }
            catch (Exception ex)
            {
                // This failure is logged and turned into a warning rather than rethrown, so the
                // database fallback below can still supply the lines.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, "InvoicePaymentSplitPostingContext", null, "InvoiceAdvancedExecutionService.cs", "loading in-memory invoice split payment postings", null, "FinanceImpactCaller=Invoice.Save;SchemaVerification=HardPrepared/InstantSchemaGuard;", inv.InvoiceID.ToString(), DaqiqErrorSeverity.Error);
                _warnings.Add("تعذر قراءة تفاصيل الدفع غير النقدي المحفوظة في الفاتورة لبناء قيد المبيعات؛ تم استخدام طريقة الدفع الرئيسية للفاتورة إن توفرت.");
            }

            // An unsaved invoice (id not positive) or a missing transaction connection ends the
            // lookup with the list as it stands.
            if (inv.InvoiceID <= 0 || tx == null || tx.Connection == null)
                return list;

            try
            {
                // A missing splits table is not an error; the caller then gets no split lines and
                // posts against the invoice cash box.
                if (!HasSplitTable(tx)) return list;
                InvoiceMultiCashBoxRepository.EnsureSchema(tx);

                // Ordering by SortOrder then SplitID keeps line order stable, which matters
                // because DispatchSettlementPostings gives the last line the rounding remainder.
                using (var cmd = new MySqlCommand(@"
SELECT CashBoxID, SettlementAccountID, CashBoxName, Amount, PayMethod, Notes, PaymentMethodID, MethodKind, IsCashDrawer
FROM invoice_payment_splits
WHERE InvoiceID = @id AND Amount > 0
ORDER BY SortOrder, SplitID;", tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("@id", inv.InvoiceID);

                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Each column maps DBNull to a neutral default (0, empty string or
                            // false), so a partially filled row cannot throw on conversion.
                            var cashBoxId = rd["CashBoxID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["CashBoxID"]);
                            // A null or non-positive settlement account falls back to the cash box id, which
                            // matches the in-memory rule.
                            var settlementAccountId = rd["SettlementAccountID"] == DBNull.Value || Convert.ToInt32(rd["SettlementAccountID"]) <= 0 ? cashBoxId : Convert.ToInt32(rd["SettlementAccountID"]);
                            var amount = rd["Amount"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Amount"]);
                            var cashBoxName = rd["CashBoxName"] == DBNull.Value ? string.Empty : Convert.ToString(rd["CashBoxName"]);
                            var payMethod = rd["PayMethod"] == DBNull.Value ? string.Empty : Convert.ToString(rd["PayMethod"]);
                            var notes = rd["Notes"] == DBNull.Value ? string.Empty : Convert.ToString(rd["Notes"]);
                            var paymentMethodId = rd["PaymentMethodID"] == DBNull.Value ? 0 : Convert.ToInt32(rd["PaymentMethodID"]);
                            var methodKind = rd["MethodKind"] == DBNull.Value ? string.Empty : Convert.ToString(rd["MethodKind"]);
                            var isCashDrawer = rd["IsCashDrawer"] != DBNull.Value && Convert.ToBoolean(rd["IsCashDrawer"]);

                            // The same filter as the in-memory path: rows with no resolvable
                            // account or no positive amount produce no line.
                            if (settlementAccountId <= 0 || amount <= 0M)
                                continue;

                            AddSettlementLine(list, settlementAccountId, cashBoxName, amount, payMethod, notes, paymentMethodId, methodKind, isCashDrawer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "InvoiceMultiCashBoxSettlementContract", null, "InvoiceAdvancedExecutionService.cs", "querying invoice_payment_splits during sales posting", null, "FinanceImpactCaller=Invoice.Save;SchemaVerification=HardPrepared/InstantSchemaGuard;", inv.InvoiceID.ToString(), DaqiqErrorSeverity.Error);
                // Unlike the in-memory path, a database failure is rethrown after logging, so the
                // invoice save stops inside the transaction.
                throw;
            }

            return list;
        }

        /// <summary>
        /// Merges lines that share account, PaymentMethodID and PayMethod (case-insensitive). For
        /// example 40 and 60 on account 12, method 3, "Visa"/"visa" become one line of 100 that
        /// keeps the first spelling. CashBoxID is set to the settlement account, and MethodKind and
        /// IsCashDrawer come from the first line.
        /// </summary>
        private static void AddSettlementLine(List<PaymentSettlementLine> list, int settlementAccountId, string cashBoxName, decimal amount, string payMethod, string notes, int paymentMethodId = 0, string methodKind = null, bool isCashDrawer = false)
        {
            if (list == null) return;
            if (settlementAccountId <= 0 || amount <= 0M) return;

            var existing = list.FirstOrDefault(x => x.SettlementAccountID == settlementAccountId && x.PaymentMethodID == paymentMethodId && string.Equals(x.PayMethod, payMethod, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                list.Add(new PaymentSettlementLine
                {
                    CashBoxID = settlementAccountId,
                    SettlementAccountID = settlementAccountId,
                    CashBoxName = cashBoxName ?? string.Empty,
                    Amount = amount,
                    PayMethod = payMethod ?? string.Empty,
                    Notes = notes ?? string.Empty,
                    PaymentMethodID = paymentMethodId,
                    MethodKind = methodKind ?? string.Empty,
                    IsCashDrawer = isCashDrawer
                });
            }
            else
            {
                existing.Amount += amount;
                // A later duplicate only fills a name or note that the first line left blank; it
                // never overwrites non-blank text.
                if (string.IsNullOrWhiteSpace(existing.CashBoxName)) existing.CashBoxName = cashBoxName ?? string.Empty;
                if (string.IsNullOrWhiteSpace(existing.Notes)) existing.Notes = notes ?? string.Empty;
            }
        }

        /// <summary>
        /// The existence answer comes from DaqiqSchemaProbeCache through a new DatabaseAccess
        /// instance.
        /// </summary>
        private bool HasSplitTable(MySqlTransaction tx)
        {
            using (var db = new DatabaseAccess())
            {
                return DaqiqSchemaProbeCache.TableExists(db, "invoice_payment_splits");
            }
        }

        /// <summary>
        /// Any non-zero InvoicePayType returns PaidAmount clamped at zero. For pay type 0 the
        /// result is the invoice total minus refunded cash and any insurance claim, rounded and
        /// clamped. For example, total 500, refund 20 and claim 100 give 380.
        /// </summary>
        private decimal ComputeAmountDue(RalveDor.Invoice inv, decimal allMethodRefinedCash, decimal actualCashReceived, decimal refundedCash)
        {
            if (inv == null) return 0m;
            if (inv.InvoicePayType != 0) return Math.Max(0m, inv.PaidAmount);

            decimal totalCollected = ComputeInvoiceTotal(inv, allMethodRefinedCash, actualCashReceived) - Math.Max(0m, refundedCash);
            // The claim is deducted only when both an insurance company and a positive claim
            // amount are set.
            if (inv.PharmacyInsuranceCompanyID > 0 && inv.PharmacyInsuranceClaimAmount > 0m)
                totalCollected = Math.Max(0m, totalCollected - inv.PharmacyInsuranceClaimAmount);
            return Math.Max(0m, totalCollected.RoundToMoney());
        }

        /// <summary>
        /// Enforces three rules between the split lines and the cash amount, and throws a logged
        /// user-facing error for the first rule broken.
        /// </summary>
        private void ValidateSettlementTotals(RalveDor.Invoice inv, List<PaymentSettlementLine> payments, decimal cashDrawerAmount)
        {
            if (inv == null) return;

            var roundedCashDrawerAmount = Math.Max(0M, cashDrawerAmount).RoundToMoney();
            var totalPayments = (payments ?? new List<PaymentSettlementLine>()).Sum(p => p.Amount).RoundToMoney();

            // Split lines without any positive cash amount cannot be posted, because they have
            // nothing to distribute.
            if (totalPayments > 0 && roundedCashDrawerAmount <= 0M)
            {
                throw CreateInvoiceError(
                    inv,
                    "تعذر حفظ الفاتورة",
                    "لا يمكن إنشاء قيد للدفعات غير النقدية بدون صندوق نقد واحد على الأقل يحدده المستخدم.",
                    "لا يمكن إنشاء قيد للدفعات غير النقدية بدون صندوق نقد واحد على الأقل يحدده المستخدم.");
            }

            // Totals may differ by at most 0.01. Payments of 100.00 against cash of 99.99 pass,
            // while 99.98 fails.
            if (totalPayments > 0 && Math.Abs(totalPayments - roundedCashDrawerAmount) > 0.01M)
            {
                var diff = Math.Abs(totalPayments - roundedCashDrawerAmount);
                var message =
                    string.Format("مجموع الدفعات ({0:N2}) لا يطابق قيمة النقد المحسوبة للفاتورة ({1:N2}). ", totalPayments, roundedCashDrawerAmount)
                    + string.Format("الفرق ({0:N2}) يشير إلى خلل في حساب الأموال.", diff)
                    + Environment.NewLine + "لا يتم الحفظ حتى تُصحَّح الإعدادات."
                    + Environment.NewLine + "أصلح الفاتورة أولاً داخل الفاتورة ثم أعد الحفظ.";
                throw CreateInvoiceError(
                    inv,
                    "خطأ في حساب الأموال",
                    message,
                    message);
            }

            // A cash amount with no split lines will be posted to the invoice's own cash box, so
            // that box must be set.
            if (roundedCashDrawerAmount > 0M && totalPayments <= 0M)
            {
                if (inv.CashBoxID.GetValueOrDefault() <= 0)
                {
                    throw CreateInvoiceError(
                        inv,
                        "تعذر حفظ الفاتورة",
                        "لا يمكن حفظ قيمة نقدية بدون صندوق نقد محدد.",
                        "لا يمكن حفظ قيمة نقدية بدون صندوق نقد محدد.");
                }
            }
        }

        /// <summary>
        /// Posts one amount across the split lines through addLine(accountId, debit, credit, note,
        /// costCenterId). The side is taken from whichever of debitAmount or creditAmount is
        /// positive, and the amount from the larger magnitude.
        /// </summary>
        private void DispatchSettlementPostings(
            Action<int, decimal, decimal, string, int?> addLine,
            RalveDor.Invoice inv,
            List<PaymentSettlementLine> paymentPostings,
            decimal debitAmount,
            decimal creditAmount,
            string noteBase,
            int? costCenterId = null)
        {
            if (addLine == null || inv == null) return;

            decimal requestedAmount = Math.Max(Math.Abs(debitAmount), Math.Abs(creditAmount)).RoundToMoney();
            // Negative inputs still give a magnitude here, but they set neither side flag, so the
            // method returns below without posting.
            if (requestedAmount <= 0M) return;

            // A pending adjustment is consumed by the first dispatch that has split lines and is
            // cleared even when the adjusted amount is not positive. For example, a requested 100
            // with a pending 0.01 posts 100.01.
            if (_cashSplitAdjustmentPending != 0M && paymentPostings != null && paymentPostings.Count > 0)
            {
                decimal posted = (requestedAmount + _cashSplitAdjustmentPending).RoundToMoney();
                if (posted > 0M)
                {
                    _warnings.Add("تم توزيع فرق حسابات + / - على الصناديق النقدية المتبقية: " + _cashSplitAdjustmentPending.ToString("N2") + " من أصل " + paymentPostings.Sum(x => x.Amount).RoundToMoney().ToString("N2") + ".");
                    requestedAmount = posted;
                }
                _cashSplitAdjustmentPending = 0M;
            }

            bool debit = debitAmount > 0M;
            bool credit = creditAmount > 0M;
            if (!debit && !credit) return;

            // With no split lines, the whole amount goes on one line for the invoice cash box, or
            // account 0 when none is set.
            if (paymentPostings == null || paymentPostings.Count == 0)
            {
                addLine(inv.CashBoxID.GetValueOrDefault(), debit ? requestedAmount : 0M, credit ? requestedAmount : 0M, noteBase, costCenterId);
                return;
            }

            decimal totalBase = paymentPostings.Sum(x => x.Amount);
            // A non-positive split total cannot serve as a ratio base, so the amount falls back to
            // the invoice cash box.
            if (totalBase <= 0M)
            {
                addLine(inv.CashBoxID.GetValueOrDefault(), debit ? requestedAmount : 0M, credit ? requestedAmount : 0M, noteBase, costCenterId);
                return;
            }

            // Slices come from cumulative targets so the rounding error does not pile up. Each
            // target is requested times the running split sum over the total, rounded, and the
            // slice is the step from the previous target; the last target is the requested amount
            // itself. If RoundToMoney rounds to cents, 100 over splits of 1, 1 and 1 gives targets
            // 33.33, 66.67 and 100, so slices of 33.33, 33.34 and 33.33.
            decimal[] adjustedAmounts = new decimal[paymentPostings.Count];
            decimal accumulated = 0M;
            decimal previousAdjusted = 0M;
            for (int i = 0; i < paymentPostings.Count; i++)
            {
                accumulated += paymentPostings[i].Amount;
                decimal adjusted = (i == paymentPostings.Count - 1)
                    ? requestedAmount
                    : (requestedAmount * accumulated / totalBase).RoundToMoney();
                // Clamping keeps the targets non-decreasing and no greater than the request, so no
                // slice is negative and none exceeds what remains.
                if (adjusted > requestedAmount) adjusted = requestedAmount;
                if (adjusted < previousAdjusted) adjusted = previousAdjusted;
                adjustedAmounts[i] = adjusted - previousAdjusted;
                previousAdjusted = adjusted;
            }

            decimal allocatedTotal = 0M;
            for (int i = 0; i < adjustedAmounts.Length; i++) allocatedTotal += adjustedAmounts[i];
            // The slices must add back to the requested amount; any mismatch aborts the save
            // rather than posting an unbalanced cash side.
            if (Math.Abs(allocatedTotal - requestedAmount) >= 0.00001M)
            {
                string message = string.Format("تعذر توزيع مبلغ التسوية النقدي ({0}) على الصناديق المحددة (الموزع: {1}). لم يتم حفظ الفاتورة.", requestedAmount, allocatedTotal);
                throw CreateInvoiceError(
                    inv,
                    "خطأ",
                    message,
                    message);
            }

            for (int i = 0; i < paymentPostings.Count; i++)
            {
                var p = paymentPostings[i];
                decimal lineAmount = adjustedAmounts[i];
                // A zero slice posts nothing, so a very small split can end up with no ledger
                // line.
                if (lineAmount <= 0M) continue;

                string methodSuffix = string.IsNullOrWhiteSpace(p.PayMethod) ? string.Empty : " - " + p.PayMethod.Trim();
                string resolvedNote = noteBase + methodSuffix;

                var fee = ComputeCardFee(p, lineAmount);

                // When an instant fee applies, the slice is split: the net goes to the line's
                // account and the fee to the fee account, both on the same side. For example, 200
                // at a 2.5 rate posts 195 and 5. The fee note differs for credits to mark a
                // reversal.
                if (fee.Item1 > 0M && fee.Item2 > 0)
                {
                    decimal cashBoxPart = lineAmount - fee.Item1;
                    addLine(
                        p.EffectiveAccountID,
                        debit ? cashBoxPart : 0M,
                        credit ? cashBoxPart : 0M,
                        resolvedNote + " - صافي بعد عمولة آنية",
                        costCenterId);
                    addLine(
                        fee.Item2,
                        debit ? fee.Item1 : 0M,
                        credit ? fee.Item1 : 0M,
                        (credit ? "عكس عمولة آنية (Instant Target)" : "عمولة آنية (Instant Target)") + methodSuffix,
                        costCenterId);
                }
                else
                {
                    addLine(
                        p.EffectiveAccountID,
                        debit ? lineAmount : 0M,
                        credit ? lineAmount : 0M,
                        resolvedNote,
                        costCenterId);
                }
            }
        }

        /// <summary>
        /// يحسب رسم الدفع الآني لسطر دفع واحد ويعيده مع حساب الرسم، أو (0, 0) إذا كان السطر نقدياً
        /// أو بلا طريقة دفع أو كانت طريقة الدفع بلا نسبة/حساب رسم أو كان الرسم لا يقل عن مبلغ السطر.
        /// </summary>
        private (decimal feeAmount, int feeAccountId) ComputeCardFee(PaymentSettlementLine p, decimal lineAmount)
        {
            try
            {
                // Cash-drawer lines, lines without a payment method and non-positive amounts never
                // carry a fee.
                if (p == null || lineAmount <= 0M || p.IsCashDrawer || p.PaymentMethodID <= 0)
                {
                    return (0M, 0);
                }

                // The cache holds results per payment method for this service instance, including
                // (0, 0) for missing or non-instant methods, so each method is queried once at
                // most.
                if (!_paymentMethodFeeCache.TryGetValue(p.PaymentMethodID, out var settings))
                {
                    settings = (0M, 0);
                    using (var db = new DatabaseAccess())
                    {
                        var dt = db.GetData(
                            "SELECT InstantFeeRate, FeeAccountID, IsInstant FROM sls_customer_payment_methods WHERE CustomerMethodID = @id",
                            new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = p.PaymentMethodID } });
                        // Only a method flagged IsInstant yields a rate and fee account; any other
                        // row leaves the settings at (0, 0).
                        if (dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0]["IsInstant"]) != 0)
                        {
                            settings = (Convert.ToDecimal(dt.Rows[0]["InstantFeeRate"]), Convert.ToInt32(dt.Rows[0]["FeeAccountID"]));
                        }
                    }
                    _paymentMethodFeeCache[p.PaymentMethodID] = settings;
                }

                if (settings.Item1 <= 0M || settings.Item2 <= 0) return (0M, 0);

                // The rate is a percentage of the line amount, rounded to money.
                decimal rawFee = (lineAmount * settings.Item1 / 100M).RoundToMoney();
                // A fee that rounds to zero, or that would consume the whole line, is dropped so
                // that a net line is always left.
                if (rawFee <= 0M || rawFee >= lineAmount) return (0M, 0);

                return (rawFee, settings.Item2);
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // Exceptions that DaqiqErrorHandling.IsUserFacingValidation accepts skip this
                // filter and propagate unchanged; all others are wrapped with accounting context.
                throw AccountModels.ExceptionWrapper.Wrap(
                    ex,
                    "GetInstantTargetFee",
                    "InvoiceAdvancedExecutionService.cs",
                    "Failed to resolve instant transfer fee settings for payment method " + p.PaymentMethodID.ToString() + ".",
                    "تعذر قراءة إعدادات عمولة طريقة الدفع.",
                    DaqiqErrorCategory.Accounting,
                    "PaymentMethodFeeLookup",
                    p.PaymentMethodID.ToString());
            }
        }

        /// <summary>
        /// Posts one cash amount on the side chosen by credit. When the method account differs from
        /// the cash account, part of the amount is routed there: pickerCashAdjustment if given,
        /// otherwise ComputeStockCostTotal(inv), capped at the amount. For example, 100 with an
        /// adjustment of 30 posts 70 to the cash account and 30 to the method account.
        /// </summary>
        private void PostSplitEntries(Action<int, decimal, decimal, string, int?> addLine, RalveDor.Invoice inv, decimal amount, bool credit, string note = null, int? costCenterId = null, decimal? pickerCashAdjustment = null, int? explicitCashBoxId = null)
        {
            if (amount <= 0M) return;

            // An explicit cash box takes priority over ResolveSuspenseAccount. Both resolved
            // accounts pass through TrackMatchedCostAccount before use.
            int cashAccountId = TrackMatchedCostAccount(explicitCashBoxId ?? ResolveSuspenseAccount());
            int selectedMethodAccountId = TrackMatchedCostAccount(ResolveAccountOrDefault(cashAccountId));
            decimal diff = selectedMethodAccountId == cashAccountId
                ? 0M
                : Math.Min(pickerCashAdjustment ?? ComputeStockCostTotal(inv), amount);
            decimal primaryAmount = amount - diff;

            string primaryNote = note ?? (credit ? "استلام نقدية حسب طريقة الدفع الظاهرة للمستخدم" : "مرتجع نقدي حسب طريقة الدفع الظاهرة للمستخدم");
            string diffNote = credit ? "فرق حساب نقدي / صندوق إن وجد" : "فرق حساب نقدي مرتجع / صندوق إن وجد";

            if (credit)
            {
                // Zero parts are not posted, so a routed part equal to the whole amount leaves no
                // cash-account line.
                if (primaryAmount > 0M) addLine(cashAccountId, 0M, primaryAmount, primaryNote, costCenterId);
                if (diff > 0M) addLine(selectedMethodAccountId, 0M, diff, diffNote, costCenterId);
            }
            else
            {
                if (primaryAmount > 0M) addLine(cashAccountId, primaryAmount, 0M, primaryNote, costCenterId);
                if (diff > 0M) addLine(selectedMethodAccountId, diff, 0M, diffNote, costCenterId);
            }
        }

        /// <summary>
        /// Handles only rounding noise. Differences under 0.00001 are ignored and differences over
        /// 0.01 abort the save; anything in between is taken off one line's heavier side.
        /// </summary>
        private void BalancePostingLines(RalveDor.Invoice inv, List<Regs.RegPostingLine> lines, List<PaymentSettlementLine> paymentPostings)
        {
            if (lines == null || lines.Count == 0) return;

            decimal debitTotal = 0M;
            decimal creditTotal = 0M;
            for (int i = 0; i < lines.Count; i++)
            {
                debitTotal += lines[i].Debit;
                creditTotal += lines[i].Credit;
            }

            // Rounding the difference to six places keeps decimal noise from tripping the
            // tolerance checks below.
            decimal diff = Math.Round(debitTotal - creditTotal, 6, MidpointRounding.AwayFromZero);
            if (Math.Abs(diff) < 0.00001m) return;

            // Only tiny rounding differences are balanced here.
            // Larger imbalances must fail before save.
            if (Math.Abs(diff) > 0.0100m)
            {
                string side = diff > 0M ? "زيادة مدين" : "زيادة دائن";
                string message = string.Format("قيد الفاتورة غير متوازن قبل الحفظ. الفرق: {0:N2} ({1}).", Math.Abs(diff), side);
                throw CreateInvoiceError(
                    inv,
                    "قيد غير متوازن",
                    message,
                    message);
            }
            bool debitGreater = diff > 0M;
            decimal difference = Math.Abs(diff);

            // Cash/payment/bank ledger lines are kept out of the rounding cushion while another line can take it.
            HashSet<int> paymentAccountIds = new HashSet<int>();
            if (inv != null)
            {
                if (inv.AccID > 0) paymentAccountIds.Add(inv.AccID.Value);
                if (inv.CashBoxID.GetValueOrDefault() > 0) paymentAccountIds.Add(inv.CashBoxID.GetValueOrDefault());
            }
            if (paymentPostings != null)
            {
                foreach (PaymentSettlementLine pp in paymentPostings)
                {
                    if (pp == null) continue;
                    if (pp.SettlementAccountID > 0) paymentAccountIds.Add(pp.SettlementAccountID);
                    if (pp.CashBoxID > 0) paymentAccountIds.Add(pp.CashBoxID);
                }
            }
            foreach (int accId in _matchedCostAccounts)
                paymentAccountIds.Add(accId);
            bool isForeign = inv != null
                && inv.CurrencyID.GetValueOrDefault() > 0
                && inv.BaseCurrencyID.GetValueOrDefault() > 0
                && inv.CurrencyID.GetValueOrDefault() != inv.BaseCurrencyID.GetValueOrDefault();

            int targetIndex = -1;

            // (a) Currency-consistent line (no FC columns) with the largest amount on the closing side.
            // Only applied for foreign-currency invoices.
            if (isForeign)
            {
                decimal bestAmount = 0M;
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].CurrencyID.HasValue) continue;
                    if (lines[i].DebitFC.HasValue || lines[i].CreditFC.HasValue) continue;
                    int accId = lines[i].AccID.GetValueOrDefault();
                    if (accId <= 0 || paymentAccountIds.Contains(accId)) continue;

                    decimal sideAmount = debitGreater ? lines[i].Debit : lines[i].Credit;
                    // A candidate must be at least the difference so that it stays non-negative
                    // after the change. The largest one wins, and on a tie the earlier line is
                    // kept.
                    if (sideAmount < difference) continue;
                    if (sideAmount <= bestAmount) continue;

                    bestAmount = sideAmount;
                    targetIndex = i;
                }
            }

            // (b) Any non-payment line with the largest amount on the closing side.
            if (targetIndex < 0)
            {
                decimal bestAmount = 0M;
                for (int i = 0; i < lines.Count; i++)
                {
                    int accId = lines[i].AccID.GetValueOrDefault();
                    if (accId <= 0 || paymentAccountIds.Contains(accId)) continue;
                    decimal sideAmount = debitGreater ? lines[i].Debit : lines[i].Credit;
                    if (sideAmount < difference) continue;
                    if (sideAmount <= bestAmount) continue;
                    bestAmount = sideAmount;
                    targetIndex = i;
                }
            }

            // (c) Last resort: any line at all (even a payment account).
            bool usedPaymentAccount = false;
            // This pass ignores account protection, and the warning below notes when it was used.
            if (targetIndex < 0)
            {
                decimal bestAmount = 0M;
                for (int i = 0; i < lines.Count; i++)
                {
                    decimal sideAmount = debitGreater ? lines[i].Debit : lines[i].Credit;
                    if (sideAmount < difference) continue;
                    if (sideAmount <= bestAmount) continue;
                    bestAmount = sideAmount;
                    targetIndex = i;
                    usedPaymentAccount = true;
                }
            }

            // No line on the heavier side is large enough to take the difference, so the save is
            // aborted.
            if (targetIndex < 0)
            {
                throw CreateInvoiceError(
                    inv,
                    "خطأ",
                    string.Format("قيد الفاتورة غير متوازن ولا يوجد بند مناسب لموازنته (الفرق: {0}). لم يتم حفظ الفاتورة.", difference),
                    "Imbalanced posting with no equalization candidate.");
            }

            // The heavier side is reduced on the chosen line rather than the lighter side being
            // increased.
            if (debitGreater)
            {
                lines[targetIndex].Debit = (lines[targetIndex].Debit - difference).RoundToMoney();
            }
            else
            {
                lines[targetIndex].Credit = (lines[targetIndex].Credit - difference).RoundToMoney();
            }

            _warnings.Add(
                "تمت موازنة فرق التقريب البسيط بمبلغ " +
                difference.ToString("N4") +
                " - الحساب " +
                DescribeAccountLabel(lines[targetIndex].AccID.GetValueOrDefault()) +
                " (تمت حماية حسابات الصندوق/البنك)." +
                (usedPaymentAccount ? " تنبيه: لم يوجد بند غير نقدي مناسب فتمت الموازنة على حساب دفع." : string.Empty));
        }

        /// <summary>
        /// Logs the error with the invoice id and returns it without throwing; each caller throws
        /// the result. The title and technicalReason only reach the log, while message becomes the
        /// exception text.
        /// </summary>
        private static InvalidOperationException CreateInvoiceError(RalveDor.Invoice inv, string title, string message, string technicalReason)
        {
            var ex = new InvalidOperationException(message);
            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, title, null, "InvoiceAdvancedExecutionService.cs", technicalReason, null, "FinanceImpactCaller=Invoice.Save;SchemaVerification=HardPrepared/InstantSchemaGuard;", inv != null ? inv.InvoiceID.ToString() : null, DaqiqErrorSeverity.Error);
            return ex;
        }

        /// <summary>
        /// Returns split total minus paid amount only when the gap is non-zero, at most 0.01 in
        /// size, both sides are positive and InvoicePayType is 0. For example, splits of 100.01
        /// against 100.00 paid return 0.01. Other pay types get a warning and 0.
        /// </summary>
        private decimal ComputeRoundingGap(RalveDor.Invoice inv, List<PaymentSettlementLine> paymentPostings, decimal paidAmount)
        {
            if (inv == null || paymentPostings == null || paymentPostings.Count == 0) return 0M;
            decimal paymentTotal = paymentPostings.Sum(p => p.Amount).RoundToMoney();
            decimal invoicePaidAmount = Math.Max(0M, paidAmount).RoundToMoney();
            decimal adjustment = paymentTotal - invoicePaidAmount;

            if (paymentTotal <= 0M || invoicePaidAmount <= 0M || adjustment == 0M || Math.Abs(adjustment) > 0.01M)
                return 0M;

            if (inv.InvoicePayType != 0)
            {
                _warnings.Add("مجموع طرق الدفع " + paymentTotal.ToString("N2") + " لا يطابق المبلغ المدفوع " + invoicePaidAmount.ToString("N2") + " بفرق " + Math.Abs(adjustment).ToString("N2") + "؛ لم يتم التصحيح التلقائي لهذه الفاتورة.");
                return 0M;
            }

            return adjustment;
        }

        /// <summary>
        /// Groups non-deleted detail rows by (cost center or 0, finished flag) and sums cost per
        /// inventory account, with a separate total for gift cost. Service and consumable-purchase
        /// lines are left out.
        /// </summary>
        private List<CostCenterTotals> BuildCostGroups(RalveDor.Invoice inv, int? documentCostCenterId)
        {
            var map = new Dictionary<(int CostCenterID, bool Finished), CostCenterTotals>();
            foreach (System.Data.DataRow r in inv.Dt_Details.Rows)
            {
                if (r.RowState == System.Data.DataRowState.Deleted) continue;
                var behavior = _resolver.Resolve(GetIntColumn(r, "ProductID"));
                int treatment = GetCompositionType(r, behavior, inv.InvoiceType, false);

                // For composition rows the kind comes from the product behavior, in Sales mode for
                // treatment 1 and Purchase mode otherwise; plain rows use their LogicType column.
                InvoiceLineKind kind = (InvoiceLineKind)(treatment > 0
                    ? (int)behavior.ResolveLineKind(inv.InvoiceType, treatment == 1
                        ? InvoicePickerSelectionMode.Sales
                        : InvoicePickerSelectionMode.Purchase)
                    : GetIntColumn(r, "LogicType"));

                bool isService = kind == InvoiceLineKind.Service;
                bool isConsumablePurchase = kind == InvoiceLineKind.ConsumablePurchase;
                if (isService || isConsumablePurchase) continue;

                int? lineCenter = ResolveCostCenterId(r, behavior, documentCostCenterId);
                // Only plain rows that are not raw material and whose behavior IsManufacturedLine
                // counts as finished.
                bool finished = treatment == 0 && kind != InvoiceLineKind.RawMaterial && IsManufacturedLine(behavior);
                var key = (lineCenter.GetValueOrDefault(), finished);
                if (!map.TryGetValue(key, out var group))
                {
                    group = new CostCenterTotals {
                        CostCenterID = key.Item1 <= 0 ? (int?)null : key.Item1,
                        Finished = finished
                    };
                    map[key] = group;
                }

                bool isGift = GetBoolColumn(r, "IsGift");
                if (treatment > 0)
                {
                    // Composition rows post each stock-affecting component with positive quantity
                    // at quantity times unit cost. The component's own inventory account is used
                    // when set, otherwise ResolveVatAccount.
                    foreach (var composition in ResolveComponentUsages(r, inv.InvoiceType))
                    {
                        if (!composition.AffectsStock || composition.Quantity <= 0M) continue;
                        int stockAccountId = TrackMatchedCostAccount(
                            composition.InventoryAccountID > 0
                                ? composition.InventoryAccountID
                                : ResolveVatAccount());
                        decimal amount = DaqiqDecimalPrecision.ToDecimalOrZero(composition.Quantity * composition.UnitCost);
                        // TryGetValue leaves the running value at 0 for a new account, so the
                        // assignment both creates and accumulates.
                        group.InventoryByAccount.TryGetValue(stockAccountId, out var current);
                        group.InventoryByAccount[stockAccountId] = current + amount;
                        group.TotalCost += amount;
                        if (isGift) group.GiftCost += amount;
                    }
                    continue;
                }

                int inventoryAccountId = ResolveLineAccount(kind, behavior);
                // Plain rows take their cost from the row's cost columns via ReadDecimalColumn and
                // book it to the account from ResolveLineAccount.
                decimal cost = ReadDecimalColumn(r, "TotalCost", "Cost_FC");
                group.InventoryByAccount.TryGetValue(inventoryAccountId, out var existing);
                group.InventoryByAccount[inventoryAccountId] = existing + cost;
                group.TotalCost += cost;
                if (isGift) group.GiftCost += cost;
            }
            // OrderBy is stable, so non-finished groups come first in the order they were first
            // seen, followed by the finished groups.
            return map.Values.OrderBy(x => x.Finished ? 1 : 0).ToList();
        }
    }
}
