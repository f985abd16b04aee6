/*
 * Posts one invoice as a single journal entry inside the caller's MySQL transaction. It first
 * fills in a missing cost center from the party account and checks the invoice kind and amounts.
 * It then derives gross, net, tax, withholding and amount-due figures and loads the payment
 * splits. A switch on InvoiceType adds the legs for each kind through the nested
 * InvoicePostingBuilder, which owns the shared line list, running line number, paper number and
 * default cost center. After the switch it adds the net amount and any advance-rate difference
 * line, balances and converts the lines, and writes them with Regs.PostFromLines. It then syncs
 * cash flow for the new entry and stores the posted account ids in _postedAccountIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using RalveDor;
using RalveDor.AppForms.Projects;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    public sealed partial class InvoiceAdvancedExecutionService
    {
        /// <summary>
        /// Returns without posting for a null invoice or when IsSaleOrPayModeAdvanced holds. Every
        /// database step, including the cost-center write-back, split loading and the final post,
        /// uses tx; nothing here commits or rolls it back, so the caller decides the outcome of the
        /// whole posting.
        /// </summary>
        public void PostAdvancedAccounting(RalveDor.Invoice inv, MySqlTransaction tx)
        {
            // One builder collects every line of this posting; its owner link lets the cash-split
            // helpers call back into DispatchSettlementPostings on this service instance.
            InvoicePostingBuilder builder = new InvoicePostingBuilder();
            builder.inv = inv;
            builder.owner = this;
            if (inv == null) return;
            if (IsSaleOrPayModeAdvanced(inv)) return;

            // ==================== TX-Bound Cost Center Resolution ====================
            if ((!inv.CenterID.HasValue || inv.CenterID.Value <= 0) && inv.AccID.HasValue && inv.AccID.Value > 0)
            {
                // Reached only when the invoice has no positive cost center but does have a
                // positive party account; a resolved value of zero or less leaves the invoice
                // unchanged.
                var resolvedCenter = Account.ResolveSingleAccountDefaultCostCenter(null, inv.AccID.Value, tx);
                if (resolvedCenter.HasValue && resolvedCenter.Value > 0)
                {
                    // The resolved center is always set on the in-memory invoice, but the invoices
                    // row is updated only when the invoice already has a positive id and tx has a
                    // connection; otherwise the change lasts only for this posting.
                    inv.CenterID = resolvedCenter.Value;
                    if (inv.InvoiceID > 0 && tx != null && tx.Connection != null)
                    {
                        using (var cmd = new MySqlCommand("UPDATE invoices SET CenterID = @cid WHERE InvoiceID = @iid", tx.Connection, tx))
                        {
                            cmd.Parameters.AddWithValue("@cid", resolvedCenter.Value);
                            cmd.Parameters.AddWithValue("@iid", inv.InvoiceID);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            // Runs after center resolution, so the validator sees the resolved center.
            // _matchedCostAccounts is cleared here so that accounts recorded through
            // TrackMatchedCostAccount belong to this invoice only.
            _projectCostCenterValidator.EnsureCanPostInvoice(inv);
            _matchedCostAccounts.Clear();
            PostInvoiceLedger(inv);

            // Each posting gets its own Regs, carrying the invoice's negative-cash override into
            // the final PostFromLines call.
            Regs regs = new Regs();
            regs.BypassNegativeCashGuard = inv.AllowNegativeCashOverride;
            builder.lines = new List<Regs.RegPostingLine>();
            builder.lineNo = 1;
            builder.cc = inv.CenterID;
            // Paper number on every line: InvoiceCode, or ReceiptNo when the code is null, empty
            // or whitespace.
            builder.noPaper = string.IsNullOrWhiteSpace(inv.InvoiceCode) ? inv.ReceiptNo : inv.InvoiceCode;

            // Kinds 4 and 5 reject any non-zero discount, expense, tax or paid amount, whether
            // positive or negative, before any line is built.
            if (inv.InvoiceType == 4 || inv.InvoiceType == 5)
            {
                string title = MelroliaInvoiceKinds.Name(inv.InvoiceType);
                if (inv.TotalDiscount != 0 || inv.Expenses != 0 || GetSafeTaxAmount(inv) != 0 || inv.PaidAmount != 0)
                {
                    throw CreateInvoiceError(inv,
                        "MELROLIA_INVOICE_KIND_NO_DISCOUNT_EXPENSE",
                        "ليست " + title + " فاتورة صرف مباشر من حساب مالي. لا تستخدم خصومات أو مصاريف أو سداد، وانسخ الأصناف من فاتورة الشراء/البيع الأصلية بحيث تكون المدخلات والكميات سالبة.",
                        "Melrolia.Invoice.KindRows is not cash-direct " + title + "; use copied original invoice rows with non-positive quantities.");
                }
            }

            // Interest is rounded to 3 places away from zero and clamped at zero, so 12.3455
            // becomes 12.346 and -5 becomes 0. A positive amount throws unless the kind is a sale
            // and InvoicePayType is non-zero.
            decimal installmentInterestAmount = Math.Max(0m, Math.Round(inv.InstallmentInterestBC, 3, MidpointRounding.AwayFromZero));
            if (installmentInterestAmount > 0m && (!MelroliaInvoiceKinds.IsSale(inv.InvoiceType) || inv.InvoicePayType == 0))
            {
                throw CreateInvoiceError(inv,
                    "MELROLIA_CASH_WITH_INSTALLMENT_INTEREST",
                    "لا يمكن قيد فوائد القسط لفاتورة نقدية. اخصم الفوائد من الفاتورة البيعية أو نزّلها بفاتورة Excel مستقلة مع حسابها وعميلها.",
                    "لا يمكن قيد فوائد القسط لفاتورة نقدية. اخصم الفوائد من الفاتورة البيعية أو نزّلها بفاتورة Excel مستقلة مع حسابها وعميلها.");
            }

            // Credit invoices (InvoicePayType non-zero) post the cash leg to the party account,
            // cash invoices to the cash box; a missing id gives 0.
            int cashId = (inv.InvoicePayType != 0) ? (inv.AccID ?? 0) : (inv.CashBoxID ?? 0);
            decimal additions = GetSafeAdditions(inv);
            // Example: TotalAmount 1000 and additions 50 give gross 1050; with TotalDiscount 30,
            // net is 1020.
            decimal grossAmount = inv.TotalAmount + additions;
            decimal netAmount = inv.TotalAmount + additions - inv.TotalDiscount;
            decimal taxAmount = GetSafeTaxAmount(inv);
            ValidateTaxAccounts(inv);
            // Order matters: withholding needs gross and tax, amount due needs all three, and
            // settlement totals are checked against the splits just loaded. The rounding gap
            // between splits and amount due is kept in _cashSplitAdjustmentPending.
            decimal withholdingAmount = ComputeWithholdingAmount(inv, grossAmount, taxAmount);
            builder.paymentSplits = LoadPaymentSplits(inv, tx);
            decimal amountDue = ComputeAmountDue(inv, grossAmount, taxAmount, withholdingAmount);
            ValidateSettlementTotals(inv, builder.paymentSplits, amountDue);
            _cashSplitAdjustmentPending = ComputeRoundingGap(inv, builder.paymentSplits, amountDue);

            // Only kinds 0 to 7 add type-specific legs; any other InvoiceType gets only the
            // net-amount and advance lines below.
            switch (inv.InvoiceType)
            {
                case 0:
                    // Credits the cash splits or the party with gross plus tax less withholding,
                    // clamped at zero. Example: gross 1050, tax 147, withholding 10 gives a credit
                    // of 1187. Tax is debited to the VAT payable account, and item ledger totals
                    // follow.
                    builder.AddCashOrPostingLine(cashId, 0m, Math.Max(0m, grossAmount + taxAmount - withholdingAmount),
                        inv.InvoicePayType == 0 ? Meo.PurPrevCash : Meo.PurPrevDue, null);
                    if (taxAmount > 0m)
                        builder.AddPostingLine(ResolveVatPayableAccount(), taxAmount, 0m, Meo.PurStockCst, null);
                    EmitLedgerLines(builder.AddPostingLine, BuildItemLedgerTotals(inv, builder.cc, false));
                    // A partial payment on a credit invoice debits the party and credits the
                    // payment splits by the same amount.
                    if (inv.PaidAmount > 0 && inv.InvoicePayType != 0)
                    {
                        builder.AddPostingLine(inv.AccID ?? 0, inv.PaidAmount, 0m, Meo.PurPayRecord, null);
                        builder.AddPaymentSplitLines(0m, inv.PaidAmount, Meo.PurPayRecord, null);
                    }
                    if (inv.TotalDiscount > 0)
                    {
                        // With the layer engine active and purchase stock allocation applied, only
                        // the cash or party debit is written. Otherwise the discount is also
                        // credited to the additions account, giving a two-leg pair.
                        if (_layerEngineActive && _purchaseStockAllocationApplied)
                        {
                            builder.AddCashOrPostingLine(cashId, inv.TotalDiscount, 0m, Meo.PurDocDiscRecord, null);
                        }
                        else
                        {
                            builder.AddCashOrPostingLine(cashId, inv.TotalDiscount, 0m, inv.InvoicePayType == 0 ? Meo.PurCashDiscRecord : Meo.PurDueDiscRecord, null);
                            builder.AddPostingLine(ResolveAdditionsAccount(), 0m, inv.TotalDiscount, inv.InvoicePayType == 0 ? Meo.PurCashDiscRecord : Meo.PurDueDiscRecord, null);
                        }
                    }
                    // Expenses are credited to the cash box when one is set, else to the party.
                    // Outside the layer-engine case, PostExpenseLines first adds the matching
                    // debits.
                    if (inv.Expenses > 0)
                    {
                        if (_layerEngineActive && _purchaseStockAllocationApplied)
                            builder.AddPostingLineChecked(inv.CashBoxID ?? 0, 0m, inv.Expenses, Meo.PurLayerExpNotes, Meo.PurExpCashNotes, null);
                        else
                        {
                            PostExpenseLines(builder.AddPostingLine, inv, builder.cc, Meo.PurExpNotes);
                            builder.AddPostingLineChecked(inv.CashBoxID ?? 0, 0m, inv.Expenses, Meo.PurExpNotes, Meo.PurExpCashNotes, null);
                        }
                    }
                    break;

                case 1:
                    // Expenses are added to the party total only when ExpensesBearerId is 1.
                    // Example: gross 1050 and expenses 20 give 1070.
                    decimal prepartyTotalWithExpense = grossAmount + ((inv.ExpensesBearerId == 1 && inv.Expenses > 0) ? inv.Expenses : 0);
                    if (inv.InvoicePayType == 0)
                    {
                        // The cash debit is total less discount plus tax less withholding, clamped
                        // at zero. With an insurer, the insurer is debited min(claim, debit) and
                        // the rest goes through the splits. Example: debit 500 and claim 350 give
                        // 350 and 150; a claim of 700 gives 500 and no split leg.
                        decimal cashPartyDebit = Math.Max(0m, prepartyTotalWithExpense - inv.TotalDiscount + taxAmount - withholdingAmount);
                        if (inv.PharmacyInsuranceCompanyID > 0 && inv.PharmacyInsuranceClaimAmount > 0m)
                        {
                            decimal insurancePortion = Math.Min(inv.PharmacyInsuranceClaimAmount, cashPartyDebit);
                            decimal patientPortion = Math.Max(0m, cashPartyDebit - insurancePortion);
                            builder.AddPostingLine(inv.PharmacyInsuranceCompanyID, insurancePortion, 0m,
                                Meo.PharmacyInsuranceClaimRecorded + " | رقم بطاقة التأمين: " + inv.PharmacyInsuranceCardNo + Meo.Period, null);
                            if (patientPortion > 0m)
                                builder.AddPaymentSplitLines(patientPortion, 0m,
                                    Meo.PharmacyPatientBranchPaid + Meo.PharmacyNhifShareSuffix, null);
                        }
                        else
                        {
                            builder.AddPaymentSplitLines(cashPartyDebit, 0m,
                                Meo.PharmacyPatientBranchPaid, null);
                        }
                        if (taxAmount > 0m)
                            builder.AddPostingLine(ResolveRevenueAccount(), 0m, taxAmount, Meo.SalesTaxRecord, null);
                        if (inv.TotalDiscount > 0)
                            builder.AddPostingLine(ResolveDiscountGivenAccount(), inv.TotalDiscount, 0m, Meo.PharmacySalesDocDiscRecord, null);
                    }
                    else
                    {
                        // On credit the discount is not taken off here; it is posted below as a
                        // separate discount debit and party credit. Installment interest is added
                        // on top of the clamped figure, so it never lowers the party debit.
                        decimal accountingDebit = Math.Max(0m, prepartyTotalWithExpense + taxAmount - withholdingAmount) + installmentInterestAmount;
                        if (inv.PharmacyInsuranceCompanyID > 0 && inv.PharmacyInsuranceClaimAmount > 0m)
                        {
                            decimal insurancePortion = Math.Min(inv.PharmacyInsuranceClaimAmount, accountingDebit);
                            decimal patientPortion = Math.Max(0m, accountingDebit - insurancePortion);
                            builder.AddPostingLine(inv.PharmacyInsuranceCompanyID, insurancePortion, 0m,
                                Meo.PharmacyInsuranceClaimRecorded + " | رقم بطاقة التأمين: " + inv.PharmacyInsuranceCardNo + Meo.Period, null);
                            if (patientPortion > 0m)
                                builder.AddPostingLine(inv.AccID ?? 0, patientPortion, 0m,
                                    Meo.PharmacyPatientBranchPayable + Meo.PharmacyNhifShareSuffix, null);
                        }
                        else
                        {
                            builder.AddPostingLine(inv.AccID ?? 0, accountingDebit, 0m,
                                Meo.PharmacyPatientBranchPayable, null);
                        }
                        if (taxAmount > 0m)
                            builder.AddPostingLine(ResolveRevenueAccount(), 0m, taxAmount, Meo.SalesTaxRecord, null);
                        // AddPostingLineByCode resolves the account through the posting rule when
                        // PostInstallmentInterest passes an id of zero or less.
                        if (installmentInterestAmount > 0m)
                            PostInstallmentInterest(tx, inv, builder.AddPostingLineByCode, installmentInterestAmount);
                    }
                    // The credit side follows: project ledger totals, additions credited to the
                    // payable account, and bearer-1 expenses credited to the note account.
                    EmitLedgerLines(builder.AddPostingLine, BuildProjectLedgerTotals(inv, builder.cc, false));
                    if (additions > 0m)
                        builder.AddPostingLine(ResolvePayableAccount(), 0m, additions, Meo.SalesAdditionsRecord, null);
                    if (inv.ExpensesBearerId == 1 && inv.Expenses > 0)
                        builder.AddPostingLine(ResolveNoteAccount(inv), 0m, inv.Expenses, Meo.SerSvcExpNotes, null);
                    if (inv.InvoicePayType != 0)
                    {
                        if (inv.PaidAmount > 0)
                        {
                            builder.AddPaymentSplitLines(inv.PaidAmount, 0m, Meo.SalesPayRecord, null);
                            builder.AddPostingLine(inv.AccID ?? 0, 0m, inv.PaidAmount, Meo.SalesPayRecord, null);
                        }
                        if (inv.TotalDiscount > 0)
                        {
                            builder.AddPostingLine(ResolveDiscountGivenAccount(), inv.TotalDiscount, 0m, Meo.SalesDueDiscRecord, null);
                            builder.AddPostingLine(inv.AccID ?? 0, 0m, inv.TotalDiscount, Meo.SalesDueDiscRecord, null);
                        }
                    }
                    // One cost group per cost center. PostSplitEntries gets that group's total and
                    // gift cost, plus the production account only for finished rows. Each
                    // inventory account is then credited under the group's own cost center rather
                    // than the invoice's.
                    foreach (CostCenterTotals row in BuildCostGroups(inv, builder.cc))
                    {
                        PostSplitEntries(builder.AddPostingLine, inv, row.TotalCost, false, null, row.CostCenterID, row.GiftCost,
                            row.Finished ? ResolveProductionAccount() : (int?)null);
                        foreach (KeyValuePair<int, decimal> inventory in row.InventoryByAccount)
                            builder.AddPostingLine(inventory.Key, 0m, inventory.Value, Meo.SalesCostNote, row.CostCenterID);
                    }
                    PostInvoiceAccountingEntries(builder.AddPostingLine, inv, builder.cc, false);

                    // When ExpensesBearerId is 2, the expense is debited to the withholding
                    // account and credited to the cash box, or to the party when no cash box is
                    // set.
                    if (inv.ExpensesBearerId == 2 && inv.Expenses > 0)
                    {
                        builder.AddPostingLine(ResolveWithholdingAccount(), inv.Expenses, 0m, Meo.SalesSvcExpRecord, null);
                        builder.AddPostingLineChecked(inv.CashBoxID ?? 0, 0m, inv.Expenses, Meo.SalesSvcExpRecord, Meo.SalesSvcExpCashNotes, null);
                    }
                    break;

                case 2:
                    // Runs before any leg of this kind, ahead of the reads of the _purchaseReturn
                    // fields at the end of this case.
                    CalculatePurchaseReturnTotals(inv);
                    // Debits the cash splits or the party with net plus tax, clamped at zero, and
                    // credits tax to the VAT payable account. The discount is debited to the
                    // additions account only when the cost-value mode is off.
                    builder.AddCashOrPostingLine(cashId, Math.Max(0m, netAmount + taxAmount), 0m,
                        inv.InvoicePayType == 0 ? Meo.PurRetRecord : Meo.PurRetDueRecord, null);
                    if (taxAmount > 0m)
                        builder.AddPostingLine(ResolveVatPayableAccount(), 0m, taxAmount, Meo.PurRetTaxRecord, null);
                    if (inv.TotalDiscount > 0 && !_purchaseReturnUsesCostValue)
                        builder.AddPostingLine(ResolveAdditionsAccount(), inv.TotalDiscount, 0m, Meo.PurRetDiscRecord, null);

                    if (inv.PaidAmount > 0 && inv.InvoicePayType != 0)
                    {
                        builder.AddPaymentSplitLines(inv.PaidAmount, 0m, Meo.PurRetCashNotes, null);
                        builder.AddPostingLine(inv.AccID ?? 0, 0m, inv.PaidAmount, Meo.PurRetCashNotes, null);
                    }

                    EmitLedgerLines(builder.AddPostingLine, BuildItemLedgerTotals(inv, builder.cc, true));

                    // The difference is rounded to money and posted as: document total, less
                    // (discount clamped at zero minus the expense discount share), less engine
                    // cost. Example: 1000 - (40 - 10) - 960 = 10 credits the additions account. An
                    // engine cost of 1010 gives -40, which debits the discount account by 40.
                    // Within ±0.00001 nothing is posted.
                    if (_purchaseReturnUsesCostValue)
                    {
                        decimal retailExpenseShare = Math.Max(0m, inv.TotalDiscount) - _purchaseReturnExpenseDiscountShare;
                        decimal returnLayerAdjustment = MelroliaDecimalPrecision.RoundToMoney(
                            _purchaseReturnStockDocTotal
                            - retailExpenseShare
                            - _purchaseReturnStockEngineCost);
                        if (returnLayerAdjustment <= -0.00001m)
                        {
                            builder.AddPostingLine(ResolveDiscountAccount(), -returnLayerAdjustment, 0m, Meo.PurRetPriceDiffRecord, null);
                        }
                        else if (returnLayerAdjustment >= 0.00001m)
                        {
                            builder.AddPostingLine(ResolveAdditionsAccount(), 0m, returnLayerAdjustment, Meo.PurRetPriceGainRecord, null);
                        }
                    }
                    break;

                case 3:
                    // Credits the cash splits or the party with gross less discount plus tax, and
                    // debits tax to the revenue account. A paid amount on credit debits the party
                    // and credits the splits.
                    builder.AddCashOrPostingLine(cashId, 0m, Math.Max(0m, grossAmount - inv.TotalDiscount + taxAmount),
                        inv.InvoicePayType == 0 ? Meo.SerRetCashNotes : Meo.SerRetDueNotes, null);
                    if (taxAmount > 0m)
                        builder.AddPostingLine(ResolveRevenueAccount(), taxAmount, 0m, Meo.PurRetNotes, null);
                    if (inv.PaidAmount > 0 && inv.InvoicePayType != 0)
                    {
                        builder.AddPostingLine(inv.AccID ?? 0, inv.PaidAmount, 0m, Meo.CashBoxPayNotes, null);
                        builder.AddPaymentSplitLines(0m, inv.PaidAmount, Meo.CashBoxPayNotes, null);
                    }

                    // Project ledger totals are built with the return flag set, and additions and
                    // the discount are posted on the sides opposite to kind 1.
                    EmitLedgerLines(builder.AddPostingLine, BuildProjectLedgerTotals(inv, builder.cc, true));

                    if (additions > 0m)
                        builder.AddPostingLine(ResolvePayableAccount(), additions, 0m, Meo.SalesRetAdditionsRecord, null);
                    if (inv.TotalDiscount > 0)
                        builder.AddPostingLine(ResolveDiscountGivenAccount(), 0m, inv.TotalDiscount, Meo.SalesRetDiscRecord, null);

                    // Here inventory is debited before PostSplitEntries runs with the return flag
                    // set. This order only changes line numbering, not amounts.
                    foreach (CostCenterTotals row in BuildCostGroups(inv, builder.cc))
                    {
                        foreach (KeyValuePair<int, decimal> inventory in row.InventoryByAccount)
                            builder.AddPostingLine(inventory.Key, inventory.Value, 0m, Meo.SalesRetStockNotes, row.CostCenterID);
                        PostSplitEntries(builder.AddPostingLine, inv, row.TotalCost, true, null, row.CostCenterID, row.GiftCost,
                            row.Finished ? ResolveProductionAccount() : (int?)null);
                    }
                    PostInvoiceAccountingEntries(builder.AddPostingLine, inv, builder.cc, true);
                    break;

                case 4:
                {
                    // Only the debit totals of the stock ledger are summed. That sum is credited
                    // once to the tax payable account, and only when positive.
                    Dictionary<string, LedgerEntry> stockLedger = BuildStockLedgerTotals(inv, builder.cc);
                    EmitLedgerLines(builder.AddPostingLine, stockLedger);

                    decimal subItemStockTotal = Enumerable.Sum(stockLedger.Values, x => x.Debit);
                    if (subItemStockTotal > 0)
                        builder.AddPostingLine(ResolveTaxPayableAccount(), 0m, subItemStockTotal, Meo.RetBought, null);
                    break;
                }

                case 5:
                {
                    // Project accounts are the default. Under IsUas2026Chart they are used only
                    // when the cost center is positive and loads as a project; a null or
                    // non-positive center falls through to PostInvoiceJournal.
                    bool usesProjectAccounts = true;
                    if (IsUas2026Chart)
                    {
                        ProjectAccountResolver.ProjectAccountingContext projectContext = builder.cc.GetValueOrDefault() > 0
                            ? _projectAccountResolver.LoadProjectContext(builder.cc)
                            : null;
                        usesProjectAccounts = projectContext != null && projectContext.IsProject;
                    }

                    if (usesProjectAccounts)
                    {
                        // The sum of the per-account inventory totals is debited to the project
                        // WIP account, which is recorded in _matchedCostAccounts. Each inventory
                        // account is then credited its own total.
                        Dictionary<int, decimal> returnLineCosts = BuildInventoryAccountTotals(inv);
                        decimal returnDebitTotal = Enumerable.Sum(returnLineCosts.Values);
                        if (returnDebitTotal > 0)
                            builder.AddPostingLine(TrackMatchedCostAccount(ResolveProjectWipAccount(builder.cc)), returnDebitTotal, 0m, Meo.RetSalReceive, null);
                        foreach (KeyValuePair<int, decimal> line in returnLineCosts)
                            builder.AddPostingLine(line.Key, 0m, line.Value, Meo.RetSalRecord, null);
                    }
                    else
                    {
                        PostInvoiceJournal(builder.AddPostingLine, inv, builder.cc);
                    }
                    break;
                }

                case 6:
                    // Same legs as kind 0 with different notes, except that the discount is always
                    // posted as a cash-or-party debit plus an additions-account credit, with no
                    // layer-engine branch.
                    builder.AddCashOrPostingLine(cashId, 0m, Math.Max(0m, grossAmount + taxAmount - withholdingAmount),
                        inv.InvoicePayType == 0 ? Meo.RecNotes : Meo.DepositNotes, null);
                    if (taxAmount > 0m)
                        builder.AddPostingLine(ResolveVatPayableAccount(), taxAmount, 0m, Meo.PurStockCst, null);
                    EmitLedgerLines(builder.AddPostingLine, BuildItemLedgerTotals(inv, builder.cc, false));
                    if (inv.PaidAmount > 0 && inv.InvoicePayType != 0)
                    {
                        builder.AddPostingLine(inv.AccID ?? 0, inv.PaidAmount, 0m, Meo.PharmacyPrincipalCashPaid, null);
                        builder.AddPaymentSplitLines(0m, inv.PaidAmount, Meo.PharmacyPrincipalCashPaid, null);
                    }
                    if (inv.TotalDiscount > 0)
                    {
                        builder.AddCashOrPostingLine(cashId, inv.TotalDiscount, 0m, inv.InvoicePayType == 0 ? Meo.TransCashDiscRecord : Meo.TransDueDiscRecord, null);
                        builder.AddPostingLine(ResolveAdditionsAccount(), 0m, inv.TotalDiscount, inv.InvoicePayType == 0 ? Meo.TransCashDiscRecord : Meo.TransDueDiscRecord, null);
                    }
                    if (inv.Expenses > 0)
                    {
                        if (_layerEngineActive && _purchaseStockAllocationApplied)
                        {
                            builder.AddPostingLineChecked(inv.CashBoxID ?? 0, 0m, inv.Expenses, Meo.TransLayerExpNotes, Meo.InsTrnfExpNotes, null);
                        }
                        else
                        {
                            PostExpenseLines(builder.AddPostingLine, inv, builder.cc, Meo.TransExpNotes);
                            builder.AddPostingLineChecked(inv.CashBoxID ?? 0, 0m, inv.Expenses, Meo.TransExpNotes, Meo.InsTrnfExpNotes, null);
                        }
                    }
                    break;

                case 7:
                    // Follows kind 1 without the insurer split. The credit branch resolves
                    // interest accounts through AddPostingLineByNote, which forwards unchanged to
                    // AddPostingLineByCode.
                    decimal manuf_prepartyTotalWithExpense = grossAmount + ((inv.ExpensesBearerId == 1 && inv.Expenses > 0) ? inv.Expenses : 0);
                    if (inv.InvoicePayType == 0)
                    {
                        builder.AddPaymentSplitLines(Math.Max(0m, manuf_prepartyTotalWithExpense - inv.TotalDiscount + taxAmount - withholdingAmount), 0m, Meo.ProdExitNote, null);
                        if (taxAmount > 0m)
                            builder.AddPostingLine(ResolveRevenueAccount(), 0m, taxAmount, Meo.SalesTaxRecord, null);
                        if (inv.TotalDiscount > 0)
                            builder.AddPostingLine(ResolveDiscountGivenAccount(), inv.TotalDiscount, 0m, Meo.ProdDocDiscRecord, null);
                    }
                    else
                    {
                        builder.AddPostingLine(inv.AccID ?? 0, Math.Max(0m, manuf_prepartyTotalWithExpense + taxAmount - withholdingAmount) + installmentInterestAmount, 0m, Meo.ProdEntNote, null);
                        if (taxAmount > 0m)
                            builder.AddPostingLine(ResolveRevenueAccount(), 0m, taxAmount, Meo.SalesTaxRecord, null);
                        if (installmentInterestAmount > 0m)
                            PostInstallmentInterest(tx, inv, builder.AddPostingLineByNote, installmentInterestAmount);
                    }

                    EmitLedgerLines(builder.AddPostingLine, BuildProjectLedgerTotals(inv, builder.cc, false));

                    if (additions > 0m)
                        builder.AddPostingLine(ResolvePayableAccount(), 0m, additions, Meo.SalesAdditionsRecord, null);
                    if (inv.ExpensesBearerId == 1 && inv.Expenses > 0)
                        builder.AddPostingLine(ResolveNoteAccount(inv), 0m, inv.Expenses, Meo.SerSvcExpNotes, null);
                    if (inv.InvoicePayType != 0)
                    {
                        if (inv.PaidAmount > 0)
                        {
                            builder.AddPaymentSplitLines(inv.PaidAmount, 0m, Meo.PartyManuPayNote, null);
                            builder.AddPostingLine(inv.AccID ?? 0, 0m, inv.PaidAmount, Meo.PartyManuPayNote, null);
                        }
                        if (inv.TotalDiscount > 0)
                        {
                            builder.AddPostingLine(ResolveDiscountGivenAccount(), inv.TotalDiscount, 0m, Meo.PartyManuDiscNote, null);
                            builder.AddPostingLine(inv.AccID ?? 0, 0m, inv.TotalDiscount, Meo.PartyManuDiscNote, null);
                        }
                    }
                    foreach (CostCenterTotals row in BuildCostGroups(inv, builder.cc))
                    {
                        // Same cost-group handling as kind 1, but PostSplitEntries receives the
                        // AddVal note.
                        PostSplitEntries(builder.AddPostingLine, inv, row.TotalCost, false, Meo.AddVal, row.CostCenterID, row.GiftCost,
                            row.Finished ? ResolveProductionAccount() : (int?)null);
                        foreach (KeyValuePair<int, decimal> giftCost in row.InventoryByAccount)
                            builder.AddPostingLine(giftCost.Key, 0m, giftCost.Value, Meo.ProdConsNote, row.CostCenterID);
                    }
                    PostInvoiceAccountingEntries(builder.AddPostingLine, inv, builder.cc, false);

                    if (inv.ExpensesBearerId == 2 && inv.Expenses > 0)
                    {
                        builder.AddPostingLine(ResolveWithholdingAccount(), inv.Expenses, 0m, Meo.SerSvcExpRecord, null);
                        builder.AddPostingLineChecked(inv.CashBoxID ?? 0, 0m, inv.Expenses, Meo.SerSvcExpRecord, Meo.ManuMachExpRecord, null);
                    }
                    break;
            }

            // The net-amount legs are added after the type legs and use the same withholding
            // figure.
            PostNetAmount(builder.AddPostingLine, inv, withholdingAmount);

            // Needs an advance, an absolute delta of at least 0.01 and at least one row share.
            // Purchases debit the party on a positive delta and sales on a negative one; a
            // purchase delta of -25 credits 25. The line is added directly, with zero foreign
            // amounts and the advance's own currency and rate, but it still takes the next line
            // number.
            if (_advanceApplication != null && Math.Abs(_advanceApplication.DeltaBC) >= 0.01m && _advanceRateShareByRow.Count > 0)
            {
                AdvanceApplication app = _advanceApplication;
                decimal deltaBc = Math.Abs(app.DeltaBC);
                bool deltaDebit = app.IsPurchase ? app.DeltaBC > 0m : app.DeltaBC < 0m;
                builder.lines.Add(new Regs.RegPostingLine
                {
                    AccID = app.PartyAccountId,
                    Debit = deltaDebit ? deltaBc : 0m,
                    Credit = deltaDebit ? 0m : deltaBc,
                    DebitFC = 0m,
                    CreditFC = 0m,
                    CurrencyID = (int?)app.CurrencyId,
                    BaseCurrencyID = inv.BaseCurrencyID,
                    ExchangeRate = app.AdvanceRate,
                    RegType = MelroliaFinanceConstants.AdvanceRegType,
                    Notes = "التغطية: " + app.CoveredFC.ToString("N2") +
                        " | سعر المقدمة: " + app.AdvanceRate.ToString("N4") +
                        " | سعر الفاتورة: " + app.InvoiceRate.ToString("N4") +
                        " | دفعة مقدمة مرتبطة بالفاتورة " + inv.InvoiceCode +
                        " | فاتورة الترحيل: " + inv.ReceiptNo + Meo.Period,
                    NoPaper = builder.noPaper,
                    LineNo = builder.lineNo++,
                    CostCenterID = builder.cc
                });
            }

            // Balancing runs before currency conversion, and both steps see the same payment
            // splits used to build the cash legs.
            BalancePostingLines(inv, builder.lines, builder.paymentSplits);
            ConvertForeignCurrencyLines(inv, builder.lines, builder.paymentSplits, tx);

            // The head type is passed both to the posting and to the cash-flow sync, so they
            // agree.
            int regHeadType = InvoiceTypePolicy.GetRegHeadType(inv.InvoiceType, 3);
            // Fallbacks: a missing user becomes the current user setting, a missing date becomes
            // now, the rate date falls back to the invoice date and then to now, and the rate type
            // falls back to the sell constant.
            int newRegID = regs.PostFromLines(
                inv.InvoiceRef,
                regHeadType,
                string.IsNullOrWhiteSpace(inv.Notes) ? Meo.InvoiceRecord + " " + builder.noPaper : inv.Notes,
                MelroliaFinanceConstants.InvoiceJournalType,
                inv.UserID ?? AppSettings2.Default.CurrentUserID,
                inv.FiscalYearID,
                builder.cc,
                inv.InvoiceDate ?? DateTime.Now,
                builder.lines,
                false,
                tx,
                inv.CurrencyID,
                inv.BaseCurrencyID,
                inv.ExchangeRate,
                inv.RateDate ?? inv.InvoiceDate ?? DateTime.Now,
                inv.RateType ?? MelroliaFinanceConstants.RateTypeSell);

            // Sync uses the new entry id, and the manual cash-flow override is taken for that id.
            new CashFlowSyncService().SyncAfterSaveOrUpdate(newRegID, regHeadType, CashFlowSyncService.ResolveSourceModule(regHeadType), inv.InvoiceID, tx,
                inv.TakeManualCashFlowOverride(newRegID));
            // Collects the distinct positive account ids across all lines, including the advance
            // line; lines with account 0 are left out.
            _postedAccountIds = builder.lines.Where(l => l.AccID.HasValue && l.AccID.Value > 0).Select(l => l.AccID.Value).Distinct().ToList();
        }

        /// <summary>
        /// The journal lines of one invoice posting: each line takes the next line number, the
        /// paper number and, unless given, the invoice's cost center. Cash legs of a cash invoice
        /// go through the payment splits.
        /// </summary>
        private sealed class InvoicePostingBuilder
        {
            /// <summary>
            /// Read by the cash and party helpers for InvoicePayType and AccID.
            /// </summary>
            public RalveDor.Invoice inv;
            public InvoiceAdvancedExecutionService owner;
            public List<Regs.RegPostingLine> lines;
            public List<PaymentSettlementLine> paymentSplits;
            /// <summary>
            /// Set to 1 by the posting and post-incremented for each written line, including the
            /// directly added advance line.
            /// </summary>
            public int lineNo;
            /// <summary>
            /// Used as the cost center for any leg that passes null.
            /// </summary>
            public int? cc;
            public string noPaper;

            /// <summary>Lines with neither a debit nor a credit are not written.</summary>
            internal void AddPostingLine(int accId, decimal debit, decimal credit, string notes, int? costCenterId)
            {
                if (debit == 0m && credit == 0m) return;
                // The number advances only for lines actually written, so skipped zero legs leave
                // no gaps.
                lines.Add(new Regs.RegPostingLine
                {
                    AccID = accId,
                    Debit = debit,
                    Credit = credit,
                    Notes = notes,
                    NoPaper = noPaper,
                    LineNo = lineNo++,
                    CostCenterID = costCenterId ?? cc
                });
            }

            /// <summary>A cash invoice settles through its payment splits; a credit invoice posts to the party account.</summary>
            internal void AddCashOrPostingLine(int accId, decimal debit, decimal credit, string notes, int? costCenterId)
            {
                // The cash branch ignores accId and hands this builder's AddPostingLine to
                // DispatchSettlementPostings, so split legs still get numbered and take the
                // default cost center.
                if (inv.InvoicePayType == 0)
                    owner.DispatchSettlementPostings(AddPostingLine, inv, paymentSplits, debit, credit, notes, costCenterId);
                else
                    AddPostingLine(accId, debit, credit, notes, costCenterId);
            }

            /// <summary>
            /// Unlike AddCashOrPostingLine, this always goes through the payment splits, whatever
            /// the pay type.
            /// </summary>
            internal void AddPaymentSplitLines(decimal debit, decimal credit, string notes, int? costCenterId)
            {
                owner.DispatchSettlementPostings(AddPostingLine, inv, paymentSplits, debit, credit, notes, costCenterId);
            }

            /// <summary>Expenses paid from a set cash box post there; without one they go to the party account.</summary>
            internal void AddPostingLineChecked(int cashBoxId, decimal debit, decimal credit, string notes, string cashNotes, int? costCenterId)
            {
                // The cash-box leg uses cashNotes; the fallback to the party uses notes, with
                // account 0 when AccID is null.
                if (cashBoxId > 0)
                    AddPostingLine(cashBoxId, debit, credit, cashNotes, costCenterId);
                else
                    AddPostingLine(inv.AccID ?? 0, debit, credit, notes, costCenterId);
            }

            /// <summary>A missing account is resolved through the named posting rule, which stops the posting when unset.</summary>
            internal void AddPostingLineByCode(int accId, decimal debit, decimal credit, string notes, string ruleKey)
            {
                // The same notes text serves both as the line note and as the text passed to
                // ResolveRequiredAccount. The cost center is always the invoice default.
                if (accId <= 0) accId = owner._postingSettings.ResolveRequiredAccount(ruleKey, notes);
                AddPostingLine(accId, debit, credit, notes, null);
            }

            /// <summary>
            /// Forwards unchanged, so it behaves exactly like AddPostingLineByCode.
            /// </summary>
            internal void AddPostingLineByNote(int accId, decimal debit, decimal credit, string notes, string ruleKey)
            {
                AddPostingLineByCode(accId, debit, credit, notes, ruleKey);
            }
        }
    }
}
