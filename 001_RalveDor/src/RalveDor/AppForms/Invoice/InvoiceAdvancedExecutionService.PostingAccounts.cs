/*
 * Maps invoice postings to ledger accounts and keeps an invoice's header totals consistent with
 * its detail rows before posting. Most Resolve helpers ask _postingSettings for the account
 * configured under one posting purpose, and ResolveRequiredAccount also passes a fallback purpose.
 * Line-level helpers choose accounts from the resolved item behavior, per-row hint columns and a
 * per-instance cache of manufactured units. DeriveAndGuardHeaderTotals rebuilds TotalAmount from
 * the active rows, then runs ApplyVatCorrection, then rebuilds the remaining balance and the
 * foreign-currency mirrors, adding messages to _warnings for corrected totals, balances and tax.
 * Withholding helpers check the amount's range, invoice type, receivable cap and configured
 * account before PostNetAmount hands it to the caller's add delegate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public sealed partial class InvoiceAdvancedExecutionService
    {
        /// <summary>
        /// Turns a base-currency amount into document currency by dividing by the rate from
        /// ConvertCurrencyRate and rounding to 6 decimals. A missing base currency counts as id 1,
        /// and a missing document currency counts as the base, so such invoices return the value
        /// unchanged. Example: with different currencies and a rate of 15, an amount of 150 becomes
        /// 10. A null invoice, equal currencies or a rate of zero or below also leave the value
        /// unchanged.
        /// </summary>
        private decimal ConvertToDocumentAmount(decimal value, RalveDor.Invoice inv)
        {
            if (inv == null) return value;
            int baseC = inv.BaseCurrencyID.GetValueOrDefault() > 0 ? inv.BaseCurrencyID.GetValueOrDefault() : 1;
            int docC = inv.CurrencyID.GetValueOrDefault() > 0 ? inv.CurrencyID.GetValueOrDefault() : baseC;
            decimal rate = ConvertCurrencyRate(docC, baseC, Convert.ToDecimal(inv.ExchangeRate));
            if (docC != baseC) return rate > 0 ? Math.Round(value / rate, 6, MidpointRounding.AwayFromZero) : value;
            return value;
        }
        /// <summary>
        /// Reads one amount from a row in this order: fixedCol is taken as already in base
        /// currency, then docCol is converted with ConvertToBaseAmount, then dataCol is converted
        /// the same way. A column that is missing or DBNull falls through to the next one. A null
        /// row yields 0.
        /// </summary>
        private decimal ReadRowAmount(RalveDor.Invoice inv, DataRow r, string fixedCol, string docCol, string dataCol)
        {
            if (r == null) return 0;
            if (r.Table.Columns.Contains(fixedCol) && r[fixedCol] != DBNull.Value) return GetDecimalColumn(r, fixedCol);
            if (r.Table.Columns.Contains(docCol) && r[docCol] != DBNull.Value) return ConvertToBaseAmount(GetDecimalColumn(r, docCol), inv);
            return ConvertToBaseAmount(GetDecimalColumn(r, dataCol), inv);
        }
        /// <summary>
        /// Writes each pair of amounts into whichever of the six columns the row's table has.
        /// USDAmount and SYRAmount receive the inputs as given. USDAmountU and AmountD receive
        /// usdAmt converted by ConvertToDocumentAmount, and SYRAmountS and AmountS receive syrAmt
        /// converted the same way. Columns the table lacks are skipped.
        /// </summary>
        private void WriteRowAmounts(RalveDor.Invoice inv, DataRow r, decimal usdAmt, decimal syrAmt)
        {
            if (r == null || r.Table == null) return;
            decimal syr = ConvertToDocumentAmount(usdAmt, inv);
            decimal usd = ConvertToDocumentAmount(syrAmt, inv);
            if (r.Table.Columns.Contains("USDAmount")) r["USDAmount"] = usdAmt;
            if (r.Table.Columns.Contains("USDAmountU")) r["USDAmountU"] = syr;
            if (r.Table.Columns.Contains("SYRAmount")) r["SYRAmount"] = syrAmt;
            if (r.Table.Columns.Contains("SYRAmountS")) r["SYRAmountS"] = usd;
            if (r.Table.Columns.Contains("AmountD")) r["AmountD"] = syr;
            if (r.Table.Columns.Contains("AmountS")) r["AmountS"] = usd;
        }
        /// <summary>
        /// Reads the current chart standard on every access, so a change of standard takes effect
        /// at the next call.
        /// </summary>
        private static bool IsUas2026Chart { get { return RalveDor.AppClasses.Accounts.Chart.ChartStandardResolver.Current == ChartStandard.Uas2026; } }
        /// <summary>
        /// Picks the dated costing purpose when ItemCostingEngine reports that dated costing is
        /// enabled, and the plain costed purpose otherwise.
        /// </summary>
        private static string ResolveCostingLabel()
        {
            return ItemCostingEngine.IsDatedCostingEnabled() ? PostingAccountPurposes.InventoryMovementCostedDated : PostingAccountPurposes.InventoryMovementCosted;
        }

        /// <summary>
        /// Under the Uas2026 chart the account must resolve through ResolveRequiredAccount with its
        /// matching fallback purpose, and fallbackAccountId is ignored. Under other charts, an
        /// unresolved or null rule returns fallbackAccountId unchanged. isSaleSide selects the
        /// sales purpose instead of the plain inventory-movement purpose.
        /// </summary>
        private int ResolvePostingAccount(int fallbackAccountId, bool isSaleSide = false)
        {
            string purpose = isSaleSide ? PostingAccountPurposes.InventoryMovementSales : PostingAccountPurposes.InventoryMovement;
            if (IsUas2026Chart)
            {
                return _postingSettings.ResolveRequiredAccount(purpose, isSaleSide ? PostingAccountPurposeFallbacks.InventoryMovementSales : PostingAccountPurposeFallbacks.InventoryMovement);
            }
            PostingAccountSettingsService.PostingRuleResolution rule = _postingSettings.GetRuleResolution(purpose);
            if (rule == null || !rule.IsResolved) return fallbackAccountId;
            return rule.EffectiveAccountID;
        }

        /// <summary>
        /// Returns the account configured for the PurchaseAccount purpose, with the same purpose as
        /// its fallback.
        /// </summary>
        private int ResolveDiscountAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.PurchaseAccount, PostingAccountPurposeFallbacks.PurchaseAccount);
        }

        /// <summary>
        /// Returns the account for the PurchaseReceivingAccount purpose. ResolveLineAccountCore
        /// also uses this as the default line account.
        /// </summary>
        private int ResolveVatAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.PurchaseReceivingAccount, PostingAccountPurposeFallbacks.PurchaseReceivingAccount);
        }

        /// <summary>
        /// Returns the account for the PurchaseReceiptAllowanceAccount purpose.
        /// </summary>
        private int ResolveSuspenseAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.PurchaseReceiptAllowanceAccount, PostingAccountPurposeFallbacks.PurchaseReceiptAllowanceAccount);
        }

        /// <summary>
        /// Returns the account for the PurchaseReceiptPenaltyAccount purpose. ResolveCostCenterId
        /// uses this as its last fallback.
        /// </summary>
        private int ResolveReceivableAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.PurchaseReceiptPenaltyAccount, PostingAccountPurposeFallbacks.PurchaseReceiptPenaltyAccount);
        }

        /// <summary>
        /// Returns the account for the SalesCustomerReceivable purpose.
        /// </summary>
        private int ResolvePayableAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.SalesCustomerReceivable, PostingAccountPurposeFallbacks.SalesCustomerReceivable);
        }

        /// <summary>
        /// When the invoice notes contain the installment sale-discount marker and that account
        /// resolves to a positive id, that account wins. Otherwise, including when inv is null, the
        /// required installment interest revenue account is returned.
        /// </summary>
        private int ResolveNoteAccount(RalveDor.Invoice inv = null)
        {
            if (inv != null && !string.IsNullOrEmpty(inv.Notes) && inv.Notes.Contains(PostingAccountPurposes.InstallmentInterestSaleDiscountMarker))
            {
                int sd = _postingSettings.ResolveAccount(PostingAccountPurposes.InstallmentInterestSaleDiscountAccount);
                if (sd > 0) return sd;
            }
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.InstallmentInterestSalesRevenue, PostingAccountPurposeFallbacks.InstallmentInterestSalesRevenue);
        }

        /// <summary>
        /// Chooses the account for installment interest from the deferral mode of this invoice,
        /// which is looked up inside the open transaction. The deferred mode posts to the
        /// InstallmentInterestSalesDeferred account and every other mode posts to the
        /// InstallmentInterestSalesRevenue account. In both cases rev goes in the second amount
        /// argument of add, with 0 in the first, and the note and fallback purpose are passed
        /// along.
        /// </summary>
        private void PostInstallmentInterest(MySqlTransaction tx, RalveDor.Invoice inv, Action<int, decimal, decimal, string, string> add, decimal rev)
        {
            if (InstallmentInterestDeferralService.ModeForInvoiceSave(tx, inv.InvoiceID, inv.InstallmentPlanResolved) == InstallmentInterestDeferralService.ModeDeferred)
            {
                add(ResolveInterestIncomeAccount(), 0, rev, PostingAccountPurposes.InstallmentInterestSalesDeferredNote, PostingAccountPurposeFallbacks.InstallmentInterestSalesDeferred);
            }
            else
            {
                add(ResolveDeferredInterestAccount(), 0, rev, PostingAccountPurposes.InstallmentInterestSalesRevenueNote, PostingAccountPurposeFallbacks.InstallmentInterestSalesRevenue);
            }
        }

        /// <summary>
        /// Resolves the InstallmentInterestSalesDeferred purpose with 0 passed as the second
        /// argument. PostInstallmentInterest uses it for the deferred mode.
        /// </summary>
        private int ResolveInterestIncomeAccount()
        {
            return _postingSettings.ResolveAccount(PostingAccountPurposes.InstallmentInterestSalesDeferred, 0);
        }

        /// <summary>
        /// Resolves the InstallmentInterestSalesRevenue purpose with 0 passed as the second
        /// argument. PostInstallmentInterest uses it for the non-deferred mode.
        /// </summary>
        private int ResolveDeferredInterestAccount()
        {
            return _postingSettings.ResolveAccount(PostingAccountPurposes.InstallmentInterestSalesRevenue, 0);
        }

        /// <summary>
        /// Returns the account for the PurchaseVendorPayable purpose. ResolveCostCenterId sends
        /// service lines here.
        /// </summary>
        private int ResolveFreightAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.PurchaseVendorPayable, PostingAccountPurposeFallbacks.PurchaseVendorPayable);
        }

        /// <summary>
        /// Returns the account for the WorkInProgress purpose.
        /// </summary>
        private int ResolveDiscountGivenAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.WorkInProgress, PostingAccountPurposeFallbacks.WorkInProgress);
        }

        /// <summary>
        /// Uses the literal purpose key "AdditionsAccount" as both the purpose and its fallback.
        /// </summary>
        private int ResolveAdditionsAccount()
        {
            return _postingSettings.ResolveRequiredAccount("AdditionsAccount", "AdditionsAccount");
        }

        /// <summary>
        /// Uses the literal purpose key "WithholdingAccount" as both the purpose and its fallback.
        /// </summary>
        private int ResolveWithholdingAccount()
        {
            return _postingSettings.ResolveRequiredAccount("WithholdingAccount", "WithholdingAccount");
        }

        /// <summary>
        /// Prefers the project resolver's WIP account when it returns a positive id. A resolver
        /// result of zero or below falls back to the required InventoryMovement account.
        /// </summary>
        private int ResolveProjectWipAccount(int? projectID = null)
        {
            try
            {
                int wip = _projectAccountResolver.ResolveWipAccount(projectID);
                if (wip > 0) return wip;
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                throw AccountModels.ExceptionWrapper.Wrap(
                    ex,
                    "InvoiceAdvancedExecutionService.ResolveProjectWipAccount",
                    "InvoiceAdvancedExecution",
                    "فشل حل حسابات تسوية الجرد والمخازن للمشروع " + projectID.GetValueOrDefault().ToString() + ".",
                    "راجع إعدادات حسابات المشاريع.",
                    MelroliaErrorCategory.Accounting,
                    "ProjectID",
                    projectID.GetValueOrDefault().ToString());
            }

            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.InventoryMovement, PostingAccountPurposeFallbacks.InventoryMovement);
        }

        private int ResolveTaxPayableAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.SalesCostOfGoodsSold, PostingAccountPurposeFallbacks.SalesCostOfGoodsSold);
        }

        private int ResolveInvoiceExpenseAccount(RalveDor.Invoice inv)
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.InvoiceExpenses, PostingAccountPurposeFallbacks.InvoiceExpenses);
        }

        /// <summary>
        /// Posts the invoice's header Expenses amount, using the first amount argument of add.
        /// Nothing is posted when the invoice is null or Expenses is zero or below.
        /// </summary>
        private void PostExpenseLines(Action<int, decimal, decimal, string, int?> add, RalveDor.Invoice inv, int? headerProjectId, string note)
        {
            if (inv == null || inv.Expenses <= 0) return;
            // Outside the Uas2026 chart, or when there are no detail rows, the whole amount goes
            // as one line to the InvoiceExpenses account with no project.
            if (!IsUas2026Chart || inv.Dt_Details == null)
            {
                add(ResolveInvoiceExpenseAccount(inv), inv.Expenses, 0, note, null);
                return;
            }

            // Groups quantity by (line account, project id), with a missing project stored as 0,
            // so that Expenses can be split in proportion to quantity.
            Dictionary<(int accountId, int projectId), decimal> weights = new Dictionary<(int accountId, int projectId), decimal>();
            decimal totalWeight = 0;
            foreach (DataRow r in inv.Dt_Details.Rows)
            {
                // Deleted rows, rows that IsCostableLine rejects and rows with a quantity of zero
                // or below add no weight.
                if (r.RowState == DataRowState.Deleted || !IsCostableLine(inv, r)) continue;
                decimal qty = ReadDecimalColumn(r, "Quantity", "qty");
                if (qty <= 0) continue;
                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(GetIntColumn(r, "ItemUnitID"));
                InvoiceLineKind kind = (InvoiceLineKind)GetIntColumn(r, "BusinessKind");
                int account = ResolveLineAccount(kind, behavior);
                int? projectId = ResolveCostCenterId(r, behavior, headerProjectId);
                (int accountId, int projectId) key = (account, projectId.GetValueOrDefault());
                decimal current;
                weights.TryGetValue(key, out current);
                weights[key] = current + qty;
                totalWeight += qty;
            }
            // When no row contributed any quantity, the whole amount falls back to the single
            // InvoiceExpenses line.
            if (totalWeight <= 0)
            {
                add(ResolveInvoiceExpenseAccount(inv), inv.Expenses, 0, note, null);
                return;
            }

            // Sorting by account and then by project fixes which group takes the rounding
            // remainder, so the same invoice always splits the same way.
            IList<KeyValuePair<(int accountId, int projectId), decimal>> ordered = weights.OrderBy(x => x.Key.accountId).ThenBy(x => x.Key.projectId).ToList();
            decimal allocated = 0;
            for (int i = 0; i < ordered.Count; i++)
            {
                // Every group except the last is rounded to 4 decimals, and the last takes
                // whatever is left, so the shares add up exactly to Expenses. Example: 100 over
                // three equal weights gives 33.3333, 33.3333 and 33.3334.
                decimal share = i == ordered.Count - 1 ? inv.Expenses - allocated : Math.Round(inv.Expenses * ordered[i].Value / totalWeight, 4, MidpointRounding.AwayFromZero);
                allocated += share;
                // A project key of 0 or below is passed as null, so groups without a project post
                // without one.
                add(ordered[i].Key.accountId, share, 0, note + " [مشروع]", ordered[i].Key.projectId <= 0 ? null : (int?)ordered[i].Key.projectId);
            }
        }

        /// <summary>
        /// Returns the InvoiceDiscount account. ValidateTaxAccounts requires it to be positive for
        /// sales-like invoices that carry tax.
        /// </summary>
        private int ResolveRevenueAccount()
        {
            return _postingSettings.ResolveAccount(PostingAccountPurposes.InvoiceDiscount);
        }

        /// <summary>
        /// Returns the InvoiceAdditions account. ValidateTaxAccounts requires it to be positive for
        /// purchase-like invoices that carry tax.
        /// </summary>
        private int ResolveVatPayableAccount()
        {
            return _postingSettings.ResolveAccount(PostingAccountPurposes.InvoiceAdditions);
        }

        /// <summary>
        /// Returns the withholding-output-on-sales account, which RequireAmountAccount and
        /// PostNetAmount use for sales-like invoices.
        /// </summary>
        private int ResolveSalesAccount()
        {
            return _postingSettings.ResolveAccount(PostingAccountPurposes.WithholdingOutputOnSalesAccount);
        }

        /// <summary>
        /// Returns the withholding-input-on-purchases account, which is used for all invoices that
        /// are not sales-like.
        /// </summary>
        private int ResolvePurchaseAccount()
        {
            return _postingSettings.ResolveAccount(PostingAccountPurposes.WithholdingInputOnPurchasesAccount);
        }

        /// <summary>
        /// Builds the total that caps withholding, as totalAfterTax plus totalAmountBc minus
        /// TotalDiscount. Types 1 and 7 also add Expenses, but only when ExpensesBearerId is 1 and
        /// Expenses is positive, and unlisted types yield 0. Example for type 1 with bearer 1: 1000
        /// + 50 expenses - 30 discount + 0 = 1020.
        /// </summary>
        private static decimal ComputeInvoiceTotal(RalveDor.Invoice inv, decimal totalAfterTax, decimal totalAmountBc)
        {
            if (inv == null) return 0m;
            switch (inv.InvoiceType)
            {
                case 0:
                case 6:
                    return totalAfterTax + totalAmountBc - inv.TotalDiscount;
                case 1:
                case 7:
                    return totalAfterTax
                        + (inv.ExpensesBearerId == 1 && inv.Expenses > 0 ? inv.Expenses : 0m)
                        - inv.TotalDiscount
                        + totalAmountBc;
                case 2:
                case 3:
                    return totalAfterTax - inv.TotalDiscount + totalAmountBc;
                default:
                    return 0m;
            }
        }

        /// <summary>
        /// Returns the rounded withholding amount only after every check has passed, and returns 0
        /// when there is none.
        /// </summary>
        private decimal ComputeWithholdingAmount(RalveDor.Invoice inv, decimal totalAfterTax, decimal totalAmountBc)
        {
            if (inv == null) return 0m;

            decimal amount = RalveDor.Classes.DaqiqDecimalPrecision.RoundToMoney(inv.GetNormalizedWithholdingAmount());

            // The percent range of 0 to 100 is checked before the zero-amount exit, so an
            // out-of-range percent throws even when no withholding amount is set.
            if (inv.WithholdingTaxPercent.HasValue)
            {
                decimal pct = inv.WithholdingTaxPercent.Value;
                if (pct < 0m || pct > 100m)
                {
                    throw CreateInvoiceError(
                        inv,
                        "WithholdingPercentRange",
                        "نسبة الخصم من المنبع خارج المجال المسموح: " + pct.ToString(MelroliaDecimalPrecision.Money),
                        "Percent=" + pct.ToString(MelroliaDecimalPrecision.Money));
                }
            }

            if (amount <= 0) return 0m;

            // Invoices in the advanced sale-or-pay mode may not carry any positive withholding.
            if (IsSaleOrPayModeAdvanced(inv))
            {
                throw CreateInvoiceError(
                    inv,
                    "WitholdingOnReturnsBlocked",
                    "لا يُضاف استقطاع من المنبع على فواتير المرتجع في هذه المرحلة.",
                    "WithholdingOnReturn");
            }

            if (!InvoiceNetCalculator.IsWithholdingEligibleType(inv.InvoiceType))
            {
                throw CreateInvoiceError(
                    inv,
                    "WitholdingRequiresSalesOrPurchase",
                    "الخصم من المنبع متاح على فواتير المبيع الضريبي أو فواتير الشراء فقط. النوع = " + inv.InvoiceType.ToString(),
                    "Kind=" + MelroliaInvoiceKinds.Name(inv.InvoiceType) + "; Amount=" + amount.ToString(MelroliaDecimalPrecision.Money) + ". نوع الفاتورة غير مدعوم لهذا الحقل.");
            }

            // A negative invoice total is clamped to 0 before rounding, so any positive
            // withholding on such an invoice fails the cap check below.
            decimal receivable = MelroliaDecimalPrecision.RoundToMoney(Math.Max(0m, ComputeInvoiceTotal(inv, totalAfterTax, totalAmountBc)));
            if (amount > receivable)
            {
                throw CreateInvoiceError(
                    inv,
                    "WitholdingExceedsReceivable",
                    "مبلغ الخصم من المنبع (" + amount.ToString(MelroliaDecimalPrecision.Money) + ") لا يمكن أن يتجاوز الرصيد المستحق للعميل (" + receivable.ToString(MelroliaDecimalPrecision.Money) + ").",
                    "Amount=" + amount.ToString(MelroliaDecimalPrecision.Money) + "; Receivable=" + receivable.ToString(MelroliaDecimalPrecision.Money));
            }

            // The posting account is checked last, so a missing account is reported only for an
            // amount that is otherwise valid.
            RequireAmountAccount(inv, amount);
            return amount;
        }

        /// <summary>
        /// Throws when the withholding account for the invoice's side resolves to zero or below.
        /// The sales side is checked for sales-like types and the purchase side for every other
        /// type. A null invoice or an amount of zero or below skips the check.
        /// </summary>
        private void RequireAmountAccount(RalveDor.Invoice inv, decimal amount)
        {
            if (inv == null || amount <= 0) return;

            if (InvoiceNetCalculator.IsSalesLikeInvoiceType(inv.InvoiceType))
            {
                int account = ResolveSalesAccount();
                if (account <= 0)
                {
                    throw CreateInvoiceError(
                        inv,
                        "WitholdingOutputAccountMissing",
                        "حساب ضريبة خصم المنبع على المبيعات غير محدد في الإعدادات. المبلغ = " + amount.ToString(MelroliaDecimalPrecision.Money),
                        "Amount=" + amount.ToString(MelroliaDecimalPrecision.Money));
                }
            }
            else
            {
                int account = ResolvePurchaseAccount();
                if (account <= 0)
                {
                    throw CreateInvoiceError(
                        inv,
                        "WitholdingInputAccountMissing",
                        "حساب ضريبة خصم المنبع على المشتريات غير محدد في الإعدادات. المبلغ = " + amount.ToString(MelroliaDecimalPrecision.Money),
                        "Amount=" + amount.ToString(MelroliaDecimalPrecision.Money));
                }
            }
        }

        /// <summary>
        /// Posts withholding on sales-like invoices in the first amount argument of add and on all
        /// others in the second, each with its own note and no project. A null delegate, a null
        /// invoice or an amount of zero or below posts nothing.
        /// </summary>
        private void PostNetAmount(Action<int, decimal, decimal, string, int?> add, RalveDor.Invoice inv, decimal amount)
        {
            if (add == null || inv == null || amount <= 0) return;

            if (InvoiceNetCalculator.IsSalesLikeInvoiceType(inv.InvoiceType))
            {
                add(ResolveSalesAccount(), amount, 0m, PostingAccountPurposes.WithholdingOutputOnSalesNote, null);
                return;
            }

            add(ResolvePurchaseAccount(), 0m, amount, PostingAccountPurposes.WithholdingInputOnPurchasesNote, null);
        }

        public void DeriveAndGuardHeaderTotals(RalveDor.Invoice inv)
        {
            // Invoices with no detail table or no non-deleted rows are left untouched.
            if (inv == null || inv.Dt_Details == null) return;

            List<DataRow> activeRows = inv.Dt_Details.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).ToList();
            if (activeRows.Count == 0) return;

            // Header totals are rebuilt from the active rows: the base total through
            // GetRowAdvanceAmount and the foreign total from the TotalFC column.
            decimal derivedTotal = activeRows.Sum(GetRowAdvanceAmount);
            decimal derivedTotalFC = activeRows.Sum(r => GetDecimalColumn(r, "TotalFC"));
            // Counts as foreign only when both currency ids are set and differ. An unset id
            // therefore skips every foreign-currency correction.
            bool isForeign = inv.CurrencyID.GetValueOrDefault() > 0 && inv.BaseCurrencyID.GetValueOrDefault() > 0 && inv.CurrencyID.GetValueOrDefault() != inv.BaseCurrencyID.GetValueOrDefault();

            const decimal tol = 0.01m;

            // Differences up to the 0.01 tolerance are kept, so small rounding gaps are not
            // rewritten.
            if (Math.Abs(inv.TotalAmount - derivedTotal) > tol)
            {
                _warnings.Add("تم تصحيح إجمالي الفاتورة (TotalAmount) من " + inv.TotalAmount.ToString(MelroliaDecimalPrecision.Money) + " إلى " + derivedTotal.ToString(MelroliaDecimalPrecision.Money) + " (مشتق من مجموع أسطر الفاتورة).");
                inv.TotalAmount = derivedTotal;
            }
            // The foreign total is corrected without a warning.
            if (isForeign && Math.Abs(inv.TotalAmountFC - derivedTotalFC) > tol)
            {
                inv.TotalAmountFC = derivedTotalFC;
            }

            // Runs after the TotalAmount correction and before the remaining balance is rebuilt,
            // because it can rewrite TaxAmount, which GetSafeTaxAmount feeds into the expected net
            // below.
            ApplyVatCorrection(inv, tol);

            // The remaining balance is rebuilt only for credit sales: an account is set, the type
            // is a sale and the pay type is not 0.
            if (inv.AccID.GetValueOrDefault() > 0 && MelroliaInvoiceKinds.IsSale(inv.InvoiceType) && inv.InvoicePayType != 0)
            {
                bool includeExp = InvoiceNetCalculator.IncludeExpensesInCustomerAmount(inv.InvoiceType, inv.ExpensesBearerId);
                decimal expected = InvoiceNetCalculator.Net(derivedTotal, inv.TotalDiscount, GetSafeAdditions(inv), inv.Expenses, GetSafeTaxAmount(inv), includeExp);
                decimal installmentInterest = Math.Max(0m, Math.Round(inv.InstallmentInterestBC, 3, MidpointRounding.AwayFromZero));
                decimal withholding = MelroliaDecimalPrecision.RoundToMoney(inv.GetNormalizedWithholdingAmount());
                decimal paid = Math.Max(0m, inv.PaidAmount);
                // Example: a net of 1045, interest of 30, withholding of 20 and 500 paid give a
                // remaining balance of 555. A negative result is clamped to 0 on the next line.
                decimal expectedRimining = expected + installmentInterest - withholding - paid;
                if (expectedRimining < 0m) expectedRimining = 0m;

                if (Math.Abs(inv.Rimining - expectedRimining) > tol)
                {
                    // The warning lists the net, then the interest and withholding when they are
                    // positive, then the amount paid, ending with the new remaining balance.
                    _warnings.Add("تم تصحيح المبلغ المتبقي (Rimining) من " + inv.Rimining.ToString(MelroliaDecimalPrecision.Money) + " إلى " + expected.ToString(MelroliaDecimalPrecision.Money) + (installmentInterest > 0m ? " + فوائد " + installmentInterest.ToString(MelroliaDecimalPrecision.Money) : string.Empty) + (withholding > 0m ? " − خصم منبع " + withholding.ToString(MelroliaDecimalPrecision.Money) : string.Empty) + " − مدفوع " + Math.Max(0m, inv.PaidAmount).ToString(MelroliaDecimalPrecision.Money) + " = " + expectedRimining.ToString(MelroliaDecimalPrecision.Money) + ".");
                    inv.Rimining = expectedRimining;
                }

                if (isForeign)
                {
                    // A rate of zero or below counts as 1 here, so the foreign remaining balance
                    // still gets a value.
                    decimal rate = inv.ExchangeRate > 0 ? inv.ExchangeRate : 1m;
                    decimal expectedFC = Math.Round(inv.Rimining / rate, 6, MidpointRounding.AwayFromZero);
                    if (Math.Abs(inv.RiminingFC - expectedFC) > tol)
                    {
                        inv.RiminingFC = expectedFC;
                    }
                }
            }

            if (isForeign && inv.ExchangeRate > 0)
            {
                decimal docRate = inv.ExchangeRate;
                // The foreign tolerance grows with the rate, at 0.5% of it with a floor of 0.01.
                // Example: at a rate of 15000 a foreign amount may drift by up to 75 in base
                // currency before it is recomputed.
                decimal fcTol = Math.Max(0.01m, docRate * 0.005m);

                if (Math.Abs(inv.TaxAmountFC * docRate - inv.TaxAmount) > fcTol)
                    inv.TaxAmountFC = ConvertToDocumentCurrency(inv.TaxAmount);

                if (Math.Abs(inv.WithholdingTaxAmountFC * docRate - inv.WithholdingTaxAmount) > fcTol)
                    inv.WithholdingTaxAmountFC = ConvertToDocumentCurrency(inv.WithholdingTaxAmount);

                if (Math.Abs(inv.TotalDiscountFC * docRate - inv.TotalDiscount) > fcTol)
                    inv.TotalDiscountFC = ConvertToDocumentCurrency(inv.TotalDiscount);

                if (Math.Abs(inv.RiminingFC * docRate - inv.Rimining) > fcTol)
                    inv.RiminingFC = ConvertToDocumentCurrency(inv.Rimining);

                // Local helper that divides by the invoice's rate and rounds to 6 decimals. It
                // captures docRate from the enclosing block.
                decimal ConvertToDocumentCurrency(decimal value)
                {
                    return docRate > 0m ? Math.Round(value / docRate, 6, MidpointRounding.AwayFromZero) : 0m;
                }
            }
        }

        /// <summary>
        /// Compares the stamped TaxAmount with the tax InvoiceVatService expects. Invoices in the
        /// advanced sale-or-pay mode, non-taxable types and computations marked not applicable are
        /// skipped.
        /// </summary>
        private void ApplyVatCorrection(RalveDor.Invoice inv, decimal txTol)
        {
            if (inv == null || IsSaleOrPayModeAdvanced(inv)) return;
            if (!InvoiceVatService.IsTaxableInvoiceType(inv.InvoiceType)) return;

            InvoiceVatService.VatComputation vat = new InvoiceVatService().ComputeExpected(inv);
            if (!vat.Applicable) return;

            decimal actualTax = GetSafeTaxAmount(inv);
            bool isReturn = MelroliaInvoiceKinds.IsReturn(inv.InvoiceType);
            bool isCashTender = inv.InvoicePayType == 0;
            bool isSale = MelroliaInvoiceKinds.IsSale(inv.InvoiceType);
            // The reference used in messages is the invoice code, or else the receipt number, or
            // else '#' followed by the invoice id.
            string invRef = string.IsNullOrWhiteSpace(inv.InvoiceCode) ? (string.IsNullOrWhiteSpace(inv.ReceiptNo) ? "#"+inv.InvoiceID : inv.ReceiptNo.Trim()) : inv.InvoiceCode.Trim();

            // A non-return sale that carries tax while having no taxable basis is blocked outright
            // rather than corrected.
            if (actualTax > 0m && vat.TaxableBasis <= 0m && isSale && !isReturn)
            {
                string msg = "ضمان الحسابات: فاتورة مبيع " + invRef + " تحمل قيمة ضريبة (" + actualTax.ToString(MelroliaDecimalPrecision.Money) + ") لكن حسابها يسقطها بالكامل (لا يوجد أي سطر ضريبي مؤهل: حسابات البنود؛ رقم حساب غير موجود في الشجرة؛ صنف محصور في علاقات الحساب؛ صنف معفى من الضريبة أو لا تُطبَّق عليه أي شريحة). إنشاء الفاتورة مُنع حتى لا ينتج قيد بضريبة في غير موضعها." + Environment.NewLine + "الحل: راجع شجرة الحسابات (حركة/مستوى نهائي، الحالة والنشاط) وعلاقات حسابات الأصناف المستخدمة." + Environment.NewLine + "فحص الفواتير المحسوبة: تقارير ← المعلومات والفحوصات ← مراجعة حسابات الفواتير (قسم «الفواتير المحسوبة» لفحص كل الفواتير دفعة واحدة).";
                throw CreateInvoiceError(inv, "VatExcludedAllLines", msg, msg);
            }

            if (Math.Abs(actualTax - vat.ExpectedTax) <= txTol) return;

            string mismatchDetail = "stored=" + actualTax.ToString(MelroliaDecimalPrecision.Money) + " expected=" + vat.ExpectedTax.ToString(MelroliaDecimalPrecision.Money) + " basis=" + vat.TaxableBasis.ToString(MelroliaDecimalPrecision.Money);

            // Each case below only warns and keeps the stamped tax, tried in this order: returns,
            // zero-tax invoices blocked inside an archived retroactive-stamp window, cash sales
            // with pay type 0, and all non-sale types.
            if (isReturn)
            {
                _warnings.Add("فاتورة " + invRef + ": " + mismatchDetail + " — فاتورة مرتجع: الضريبة المسجلة تختلف عن المحسوبة من الشرائح النشطة حالياً + تخصيص الأصناف — حافظنا على قيمة فاتورة الأصل كما هي (تفادياً لانحراف الحسابات العكسية).");
                return;
            }

            if (actualTax <= 0m && InvoiceVatService.IsRetroactiveTaxStampBlocked(inv.InvoiceID, inv.InvoiceDate, out DateTime? windowEnd))
            {
                _warnings.Add("فاتورة " + invRef + ": " + mismatchDetail + " — الأسطر النشطة تحمل ضريبة محسوبة بينما لم تُختم الفاتورة بها (الفاتورة ضمن نافذة إقرار مؤرشف حتى " + (windowEnd.HasValue ? windowEnd.Value.ToString("yyyy-MM-dd") : "--") + "). ختم ٠٪ أُبقي؛ لتفعيل الضريبة فعّل إعداد الختم الرجعي في الإعدادات.");
                return;
            }

            if (isCashTender)
            {
                _warnings.Add("فاتورة " + invRef + ": " + mismatchDetail + " — فاتورة مبيع نقدي: الضريبة مختومة عند تثبيت الفاتورة كفاتورة ضريبية — إبقاء الختم دون تسوية (حركتها مقيَّدة فعلاً بالكامل؛ المبلغ المكشوف يظهر في الخزينة).");
                return;
            }

            if (!isSale)
            {
                _warnings.Add("فاتورة " + invRef + ": " + mismatchDetail + " — فاتورة شراء: الضريبة مختومة عند تثبيت الفاتورة كفاتورة ضريبية — لا تُعاد كتابه اثر مالي في العقدة الحيَّة (مراجعة يدوية).");
                return;
            }

            _warnings.Add("فاتورة مبيع " + invRef + ": " + mismatchDetail + " — الضريبة المختومة عند تثبيت الفاتورة تختلف عما تنتجه الشرائح/الإعفاءات النشطة حالياً (تغيير نسبة الضريبة أو إعفاء لاحق) — كتابة الختم خلف السطع وتعديل ما تبقى (موقوف/تقسيط) بنفس الفرق.");

            // Only non-return credit sales get this far. Example: stored tax 90 and expected 95
            // give a delta of +5, so a remaining balance of 200 becomes 205, rounded and kept at 0
            // or above.
            decimal delta = vat.ExpectedTax - actualTax;
            inv.TaxAmount = vat.ExpectedTax;

            // Here this holds exactly when an account is set. Those invoices skip the adjustment,
            // because DeriveAndGuardHeaderTotals rebuilds their remaining balance from the new
            // TaxAmount straight after this call.
            bool sellerInstallment = inv.AccID.GetValueOrDefault() > 0 && MelroliaInvoiceKinds.IsSale(inv.InvoiceType) && inv.InvoicePayType != 0;
            if (!sellerInstallment && delta != 0m && inv.Rimining != 0m)
            {
                inv.Rimining = Math.Max(0m, MelroliaDecimalPrecision.RoundToMoney(inv.Rimining + delta));
            }
        }

        /// <summary>
        /// Treats a null invoice or negative tax as 0, so negative stamps never reduce totals.
        /// </summary>
        private static decimal GetSafeTaxAmount(RalveDor.Invoice inv)
        {
            if (inv == null || inv.TaxAmount < 0) return 0;
            return inv.TaxAmount;
        }

        private static bool IsSalesLikeInvoice(RalveDor.Invoice inv)
        {
            if (inv == null) return false;
            return InvoiceNetCalculator.IsSalesLikeInvoiceType(inv.InvoiceType);
        }

        /// <summary>
        /// Throws when a non-sales-like invoice carries positive additions. Otherwise a null or
        /// non-sales invoice yields 0, and negative additions on a sales-like invoice are clamped
        /// to 0.
        /// </summary>
        private static decimal GetSafeAdditions(RalveDor.Invoice inv)
        {
            if (!IsSalesLikeInvoice(inv))
            {
                if (inv != null && inv.Additions > 0m)
                {
                    throw new InvalidOperationException("حقل الإضافات مخصص لفواتير المبيع فقط. قيمة الإضافات الحالية = " + inv.Additions.ToString(MelroliaDecimalPrecision.Money) + ". نوع الفاتورة غير مدعوم لهذا الحقل.");
                }

                return 0m;
            }

            return inv.Additions < 0 ? 0 : inv.Additions;
        }

        /// <summary>
        /// Only invoices that carry positive tax are checked. An invoice type that is both
        /// sales-like and purchase-like must pass both checks.
        /// </summary>
        private void ValidateTaxAccounts(RalveDor.Invoice inv)
        {
            if (GetSafeTaxAmount(inv) <= 0) return;
            if (inv == null) return;

            bool saleLike = InvoiceNetCalculator.IsSalesLikeInvoiceType(inv.InvoiceType);
            // Type 2 is treated as purchase-like here in addition to the types
            // MelroliaInvoiceKinds.IsPurchase reports.
            bool purchaseLike = MelroliaInvoiceKinds.IsPurchase(inv.InvoiceType) || inv.InvoiceType == 2;

            if (saleLike && ResolveRevenueAccount() <= 0)
            {
                throw new Exception("حساب الخصم من المنبع للمبيعات غير محدد. يجب ضبط حساب ضريبة خصم المنبع على المبيعات في الإعدادات أولاً.");
            }

            if (purchaseLike && ResolveVatPayableAccount() <= 0)
            {
                throw new Exception("حساب الخصم من المنبع للمشتريات غير محدد. يجب ضبط حساب ضريبة خصم المنبع على المشتريات في الإعدادات أولاً.");
            }
        }

        private int ResolveLineAccount(InvoiceLineKind kind, ResolvedInvoiceItemBehavior behavior)
        {
            // The chosen account is passed through TrackMatchedCostAccount before it is returned.
            return TrackMatchedCostAccount(ResolveLineAccountCore(kind, behavior));
        }

        /// <summary>
        /// Raw materials prefer the item's own raw-material inventory account, and otherwise use
        /// the required stock movement account. Manufactured lines use the compounded inventory
        /// account, and every other line uses the PurchaseReceivingAccount purpose.
        /// </summary>
        private int ResolveLineAccountCore(InvoiceLineKind kind, ResolvedInvoiceItemBehavior behavior)
        {
            if (kind == InvoiceLineKind.RawMaterial)
            {
                if (behavior != null && behavior.RawMaterialInventoryAccID > 0) return behavior.RawMaterialInventoryAccID;
                return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.StockMovementAndAdjustmentAccount, PostingAccountPurposeFallbacks.StockMovementAndAdjustmentAccount);
            }

            if (IsManufacturedLine(behavior)) return ResolveInventoryAccount();
            return ResolveVatAccount();
        }

        private int ResolveInventoryAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.CompoundedInventoryMovementAndAdjustmentAccount, PostingAccountPurposeFallbacks.CompoundedInventoryMovementAndAdjustmentAccount);
        }

        private int ResolveProductionAccount()
        {
            return _postingSettings.ResolveRequiredAccount(PostingAccountPurposes.ProductionInputExpense, PostingAccountPurposeFallbacks.ProductionInputExpense);
        }

        private int ResolveManufacturedAccount()
        {
            return _postingSettings.ResolveRequiredAccount("ManufacturedGoodsAccount", "ManufacturedGoodsAccount");
        }

        /// <summary>
        /// Caches both true and false results per item unit id, so the database is queried at most
        /// once per unit for the life of _manufacturedByUnit. Unit ids of 0 or below, including
        /// those of a null behavior, return false without being cached.
        /// </summary>
        private bool IsManufacturedLine(ResolvedInvoiceItemBehavior behavior)
        {
            int unitId = behavior == null ? 0 : behavior.ItemUnitID;
            if (unitId <= 0) return false;
            bool found;
            if (!_manufacturedByUnit.TryGetValue(unitId, out found))
            {
                found = IsManufacturedItemUnit(unitId);
                _manufacturedByUnit[unitId] = found;
            }
            return found;
        }

        /// <summary>
        /// Runs a parameterized scalar query against ordunit using the manufactured-item condition
        /// from ProductionOrderService. Only a returned value of 1 means manufactured, and a
        /// missing row, DBNull or any other value gives false.
        /// </summary>
        public static bool IsManufacturedItemUnit(int itemUnitId)
        {
            if (itemUnitId <= 0) return false;
            string sql = "SELECT CASE WHEN " + ProductionOrderService.ManufacturedItemExistsSql("itm") + " THEN 1 ELSE 0 END FROM ordunit unt WHERE unt.ID=@id LIMIT 1";
            using (DatabaseAccess db = new DatabaseAccess())
            {
                object value = db.ExecuteScalar(sql, new MySqlParameter("@id", MySqlDbType.Int32) { Value = itemUnitId });
                return value != null && value != DBNull.Value && Convert.ToInt32(value) == 1;
            }
        }

        /// <summary>
        /// True only when UseDirectExpenseOnPurchase is explicitly false, so a null setting does
        /// not count.
        /// </summary>
        private bool IsDirectServiceExpense(ResolvedInvoiceItemBehavior behavior, InvoiceLineKind kind)
        {
            return kind == InvoiceLineKind.Service && behavior != null && behavior.IsService && behavior.HasItemAccountSettings
                && behavior.UseDirectExpenseOnPurchase == false;
        }

        /// <summary>
        /// A null UseDirectExpenseOnPurchase reads as false, as does any item that is not a service
        /// or has no item account settings.
        /// </summary>
        private bool IsDirectExpenseOnPurchase(ResolvedInvoiceItemBehavior behavior)
        {
            if (behavior != null && behavior.IsService && behavior.HasItemAccountSettings)
                return behavior.UseDirectExpenseOnPurchase.GetValueOrDefault();
            return false;
        }

        /// <summary>
        /// Chooses the row's account in this order: a positive entHint column, then the item's
        /// default revenue account, then by line kind. Service lines go to the vendor payable
        /// account, manufactured stock lines to ManufacturedGoodsAccount, and all others to the
        /// receipt penalty account. behavior must not be null, because it is read before any null
        /// check.
        /// </summary>
        private int ResolveCostCenterId(DataRow r, ResolvedInvoiceItemBehavior behavior, InvoiceLineKind? kindHint = null)
        {
            int hint = GetIntColumn(r, "entHint");
            if (hint > 0) return hint;
            if (behavior.DefaultRevenueAccID > 0) return behavior.DefaultRevenueAccID;

            InvoiceLineKind kind = kindHint ?? (InvoiceLineKind)GetIntColumn(r, "BusinessKind");
            if (kind == InvoiceLineKind.Service)
            {
                int acc = ResolveFreightAccount();
                // Service lines always post to the vendor payable account, and a warning is added
                // only for the direct service expense case.
                if (IsDirectServiceExpense(behavior, kind))
                {
                    _warnings.Add("الصنف \"" + GetStringColumn(r, "itM") + "\" لا تحدد حسابات الربط حساب إيراده؛ أُرسل للحساب " + DescribeAccountLabel(acc) + ".");
                }
                return acc;
            }

            if (ShouldUseInventoryAccount(kind, behavior))
            {
                return ResolveManufacturedAccount();
            }

            return ResolveReceivableAccount();
        }

        /// <summary>
        /// The listed kinds never use the manufactured goods account, whatever the item is. Every
        /// other kind does so only when its unit is manufactured.
        /// </summary>
        private bool ShouldUseInventoryAccount(InvoiceLineKind kind, ResolvedInvoiceItemBehavior behavior)
        {
            if (kind == InvoiceLineKind.Service || kind == InvoiceLineKind.ConsumablePurchase || kind == InvoiceLineKind.OperationalOnly || kind == InvoiceLineKind.RawMaterial || kind == InvoiceLineKind.Bundle || kind == InvoiceLineKind.Recipe) return false;
            return IsManufacturedLine(behavior);
        }

        /// <summary>
        /// Chooses the row's expense account in this order: a positive exnHint column, the item's
        /// default expense account, then ResolveDefaultExpenseAccount. The direct-expense branch
        /// reaches the same default and only adds a warning, and only outside the Uas2026 chart.
        /// </summary>
        private int ResolveRowExpenseAccount(RalveDor.Invoice inv, DataRow r, ResolvedInvoiceItemBehavior behavior)
        {
            int hint = GetIntColumn(r, "exnHint");
            if (hint > 0) return hint;
            if (behavior.DefaultExpenseAccID > 0) return behavior.DefaultExpenseAccID;
            if (!IsUas2026Chart && IsDirectExpenseOnPurchase(behavior))
            {
                int acc = ResolveDefaultExpenseAccount(inv, r);
                _warnings.Add("الصنف \"" + GetStringColumn(r, "itM") + "\" لا تحدد حسابات الصنف حساب مصروفه؛ أُرسل للحساب " + DescribeAccountLabel(acc) + ".");
                return acc;
            }

            return ResolveDefaultExpenseAccount(inv, r);
        }

        /// <summary>
        /// Builds a quoted 'type - section' label for an account, cached in _accountNoteLabels. Ids
        /// of 0 or below return the generic expenses label without a lookup.
        /// </summary>
        private string DescribeAccountLabel(int accountId)
        {
            if (accountId <= 0) return "حساب المصاريف العام";
            string cached;
            if (_accountNoteLabels.TryGetValue(accountId, out cached)) return cached;

            string text = null;
            string label;
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    object raw = db.ExecuteScalar("SELECT CONCAT(TRIM(typ.Text),' - ',TRIM(sn.Text)) FROM laccounts1 a JOIN ltypes typ ON a.TypeID=typ.ID JOIN lsection sn ON a.SectionID=sn.ID WHERE a.ID=@id LIMIT 1", new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId });
                    if (raw != null && raw != DBNull.Value) text = Convert.ToString(raw).Trim();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogNonCritical(ex, "InvoiceAdvancedExecutionService.DescribeAccountLabel", MelroliaErrorCategory.Posting, null, "InvoiceAdvancedExecution", MelroliaErrorSeverity.Info);
            }

            label = string.IsNullOrWhiteSpace(text) ? "حساب المصاريف العام" : "\"" + text + "\"";
            _accountNoteLabels[accountId] = label;
            return label;
        }

        /// <summary>
        /// Builds a bracketed key from the expense type and bearer, followed by the marker.
        /// Example: type 2, a null bearer and marker "X" give "[Daq:expTyp=2;bearer=0] X". A null
        /// marker becomes empty.
        /// </summary>
        private static string FormatAccountKey(int expenseType, int? bearerId, string modeMarker)
        {
            return string.Format("[Daq:expTyp={0};bearer={1}] {2}", expenseType, bearerId.GetValueOrDefault(), modeMarker ?? string.Empty);
        }
    }
}
