/*
 * Shows the invoice totals and payment dialog that the settings choose, and turns what the user
 * confirmed into one result object. Show reads the totals level and the unified-surface flag from
 * DaqiqInvoicePaymentSettingsRepository. It then opens either the unified surface or the dialog
 * for that level. If the unified surface or a non-current level throws, it logs the error, tells
 * the user, and falls back to the current popup. Dialog-based paths pass their output through
 * Normalize, which fills defaults, clamps withholding, paid and remaining, and builds payment
 * legs. ShowCurrent repeats the same clamping itself from the popup's out values.
 */
global using MelroliaInvoicePaymentDialogRouter = RalveDor.AppForms.Invoice.DaqiqInvoicePaymentDialogRouter;
using System;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Chooses tier from settings — callers only pass <see cref="DaqiqInvoicePaymentDialogContext"/>.
    /// </summary>
    public static class DaqiqInvoicePaymentDialogRouter
    {
        public static DaqiqInvoicePaymentDialogResult Show(DaqiqInvoicePaymentDialogContext ctx)
        {
            // The context is dereferenced on every path, including the catch block, so a null
            // context is refused before anything else runs.
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // The level is read outside the try, so an exception from this read reaches the caller
            // without any fallback.
            var level = DaqiqInvoicePaymentSettingsRepository.GetTotalsLevel();
            // Records whether the unified surface was chosen. The catch block uses it to pick the
            // fallback message and to decide whether to fall back at all.
            var unifiedFallbackSafe = false;

            try
            {
                if (DaqiqInvoicePaymentSettingsRepository.GetUseUnifiedSurface())
                {
                    // The flag is set before the call, so any exception thrown while the unified
                    // dialog is built, shown or normalized is handled as a unified-surface
                    // failure.
                    unifiedFallbackSafe = true;
                    return ShowUnifiedTotals(ctx, level);
                }

                // Any level other than the simple and advanced tiers, including
                // CurrentTotalsPopup, goes to the current popup.
                switch (level)
                {
                    case DaqiqInvoiceTotalsLevel.SimpleLockedCashBox:
                        return ShowSimple(ctx);
                    case DaqiqInvoiceTotalsLevel.AdvancedPaymentDetails:
                        return ShowAdvanced(ctx);
                    default:
                        return ShowCurrent(ctx);
                }
            }
            catch (Exception ex)
            {
                // When the current popup itself was chosen, falling back would open the same popup
                // again, so the exception is rethrown instead.
                if (!unifiedFallbackSafe && level == DaqiqInvoiceTotalsLevel.CurrentTotalsPopup)
                    throw;

                // Picks one of two user messages, depending on whether the unified surface or a
                // chosen level failed.
                var userMsg = unifiedFallbackSafe
                    ? "تعذر فتح شاشة المدفوعات الموحّدة؛ سيُستخدم المستوى الحالي."
                    : "تعذر فتح مستوى المدفوعات المختار؛ سيُستخدم المستوى الحالي.";
                // Logs under the UI category with the caller's source form and a fixed event code,
                // then shows the same message to the user.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, nameof(DaqiqInvoicePaymentDialogRouter),
                    ctx.SourceForm, "invoice_totals_level_fallback", userMsg);
                DaqiqErrorHandling.PresentToUser(Classes.ClsMain.Instance, userMsg, null);

                // This also runs when the failure happens after the first dialog was confirmed,
                // for example inside Normalize, so the user is asked again in the current popup.
                return ShowCurrent(ctx);
            }
        }

        /// <summary>
        /// The unified dialog receives the whole context plus the level. A cancel is reported with
        /// that level as LevelUsed, not with the unified surface.
        /// </summary>
        private static DaqiqInvoicePaymentDialogResult ShowUnifiedTotals(
            DaqiqInvoicePaymentDialogContext ctx, DaqiqInvoiceTotalsLevel surfaceLevel)
        {
            using (var dlg = new FrmInvoiceTotalsUnified(ctx, surfaceLevel))
            {
                // Any result other than OK, including Cancel or closing the window, counts as not
                // accepted.
                if (dlg.ShowDialog(ctx.Owner) != System.Windows.Forms.DialogResult.OK)
                    return new DaqiqInvoicePaymentDialogResult
                    {
                        Accepted = false,
                        LevelUsed = surfaceLevel
                    };
                return Normalize(ctx, dlg.Result);
            }
        }

        private static DaqiqInvoicePaymentDialogResult ShowSimple(DaqiqInvoicePaymentDialogContext ctx)
        {
            // Context values are copied onto the popup before ShowDialog. The popup starts from
            // these initial values, not from any earlier result.
            using (var dlg = new FrmInvoiceSimpleTotalsPopup())
            {
                dlg.IsDarkMode = ctx.IsDarkMode;
                dlg.IsSaveAndPrintRequest = ctx.IsSaveAndPrintRequest;
                dlg.TotalAmount = ctx.TotalAmount;
                dlg.CustomerName = ctx.CustomerName;
                dlg.InvoiceCode = ctx.InvoiceCode;
                dlg.CashBoxesSource = ctx.CashBoxesSource;
                // A missing initial cash box becomes 0, which in Normalize counts as no box
                // selected.
                dlg.InitialCashBoxId = ctx.InitialCashBoxId ?? 0;
                dlg.InitialDiscount = ctx.InitialDiscount;
                dlg.InitialDiscountPercent = ctx.InitialDiscountPercent;
                dlg.InitialPaid = ctx.InitialPaid;
                dlg.InitialExpenses = ctx.InitialExpenses;
                dlg.InitialExpensesBearerId = ctx.InitialExpensesBearerId;
                dlg.InvoiceType = ctx.InvoiceType;
                dlg.InitialAdditions = ctx.InitialAdditions;
                dlg.InitialTaxAmount = ctx.InitialTaxAmount;
                dlg.CanEditDiscount = ctx.CanEditDiscount;
                dlg.CanEditPaid = ctx.CanEditPaid;
                dlg.CurrencyContext = ctx.Currency;

                if (dlg.ShowDialog(ctx.Owner) != System.Windows.Forms.DialogResult.OK)
                    return new DaqiqInvoicePaymentDialogResult
                    {
                        Accepted = false,
                        LevelUsed = DaqiqInvoiceTotalsLevel.SimpleLockedCashBox
                    };

                // The popup's Result may be null, and Normalize turns that into a rejected result.
                return Normalize(ctx, dlg.Result);
            }
        }

        /// <summary>
        /// Finishes a dialog result in a fixed order. It fills the action, pay type, cash box and
        /// print template, then computes net, withholding, paid and remaining, and finally builds
        /// or repairs the payment legs. Each later clamp depends on the net and withholding values
        /// worked out before it.
        /// </summary>
        private static DaqiqInvoicePaymentDialogResult Normalize(
            DaqiqInvoicePaymentDialogContext ctx, DaqiqInvoicePaymentDialogResult raw)
        {
            // A null result is reported as not accepted under the current level, whichever dialog
            // produced it.
            if (raw == null)
                return new DaqiqInvoicePaymentDialogResult { Accepted = false, LevelUsed = DaqiqInvoiceTotalsLevel.CurrentTotalsPopup };

            // Any non-null result reaching this point came from an OK close, so it is marked
            // accepted here.
            raw.Accepted = true;
            // The enum's default value is treated as no action chosen and is replaced by the
            // caller's request.
            if (raw.Action == default(DaqiqInvoicePaymentAction))
                raw.Action = ctx.IsSaveAndPrintRequest
                    ? DaqiqInvoicePaymentAction.SaveAndPrint
                    : DaqiqInvoicePaymentAction.SaveOnly;

            // Only pay type ids 0 to 2 are kept. A null or out-of-range value, for example 5, is
            // replaced by the context's initial pay type.
            if (raw.SelectedPayTypeId == null || raw.SelectedPayTypeId < 0 || raw.SelectedPayTypeId > 2)
                raw.SelectedPayTypeId = ctx.InitialPayTypeId;
            // A box id of 0 or below is replaced only when the context has an initial box;
            // otherwise it stays as it is.
            if (raw.SelectedCashBoxId <= 0 && ctx.InitialCashBoxId != null)
                raw.SelectedCashBoxId = ctx.InitialCashBoxId.Value;

            // Guarantees a list, so the Count checks and the loop below can run without null
            // checks on the list.
            if (raw.PaymentSplits == null)
                raw.PaymentSplits = new System.Collections.Generic.List<InvoicePaymentSplit>();

            // Explicit print is separate from routine save policy. Direct retail may
            // print a reduced A4/POS thermal receipt; other sales keep the Arabic template.
            if (raw.Action == DaqiqInvoicePaymentAction.SaveAndPrint && IsDirectRetailSale(ctx))
            {
                // Direct retail sales always pass through the POS receipt resolver, even when the
                // dialog already named a template.
                raw.RequestedPrintTemplateCode = DaqiqPrintCenterService.ResolvePosReceiptRequestedTemplateCode(raw.RequestedPrintTemplateCode);
            }
            else if (raw.Action == DaqiqInvoicePaymentAction.SaveAndPrint && string.IsNullOrWhiteSpace(raw.RequestedPrintTemplateCode))
            {
                // Other sales get the effective Arabic A4 portrait template only when no template
                // was requested.
                raw.RequestedPrintTemplateCode = DaqiqPrintCenterService.GetEffectiveArabicInvoiceTemplateCode(
                    DaqiqInvoicePrintTemplateCodes.SaleA4Portrait);
            }

            // A positive net from the dialog is kept as it is. Zero or a negative value is
            // recomputed from the context total and the result's discount, additions, expenses and
            // tax.
            decimal net = raw.Net > 0m
                ? raw.Net
                : InvoiceNetCalculator.Net(ctx.TotalAmount, raw.Discount, raw.Additions,
                    raw.Expenses, raw.TaxAmount,
                    InvoiceNetCalculator.IncludeExpensesInCustomerAmount(
                        ctx.InvoiceType, raw.ExpensesBearerId));
            raw.Net = net;

            // If the dialog did not carry a withholding amount or percent forward, reuse the
            // context snapshot. A positive percent is recomputed against the taxable base.
            if (!raw.WithholdingFromDialog && raw.WithholdingAmount <= 0m && raw.WithholdingPercent == null)
            {
                raw.WithholdingAmount = ctx.InitialWithholdingAmount;
                raw.WithholdingPercent = ctx.InitialWithholdingPercent;
            }
            // A positive percent overrides any amount. A null or zero percent leaves the amount
            // unchanged. TaxableBase is called without the tax amount, unlike the net calculation
            // above.
            if (raw.WithholdingPercent != null && raw.WithholdingPercent.Value > 0m)
            {
                var taxableBase = InvoiceNetCalculator.TaxableBase(
                    ctx.TotalAmount, raw.Discount, raw.Additions, raw.Expenses,
                    InvoiceNetCalculator.IncludeExpensesInCustomerAmount(
                        ctx.InvoiceType, raw.ExpensesBearerId));
                raw.WithholdingAmount = InvoiceHeaderDiscountPercent.AmountFromPercent(
                    taxableBase, raw.WithholdingPercent.Value);
            }
            // Clamp order: negative amounts become zero, ineligible invoice types drop withholding
            // entirely, and the amount is capped at net.
            if (raw.WithholdingAmount < 0m) raw.WithholdingAmount = 0m;
            if (!InvoiceNetCalculator.IsWithholdingEligibleType(ctx.InvoiceType))
            {
                raw.WithholdingAmount = 0m;
                raw.WithholdingPercent = null;
            }
            if (raw.WithholdingAmount > net) raw.WithholdingAmount = net;
            // Example: net 100 and withholding 30 give 70 still owed by the customer.
            decimal netAfterWithholding = net - raw.WithholdingAmount;
            if (netAfterWithholding < 0m) netAfterWithholding = 0m;

            // Continuing the example: paid 90 is capped to 70, so remaining is 0. Negative paid
            // becomes 0.
            decimal paid = raw.Paid;
            if (paid > netAfterWithholding) paid = netAfterWithholding;
            if (paid < 0m) paid = 0m;
            // A single cash-drawer leg larger than the capped paid amount is cut down to it. In
            // the example, a cash leg of 90 becomes 70.
            if (raw.PaymentSplits != null && raw.PaymentSplits.Count == 1
                && raw.PaymentSplits[0] != null
                && raw.PaymentSplits[0].IsCashDrawer
                && raw.PaymentSplits[0].Amount > paid)
            {
                raw.PaymentSplits[0].Amount = paid;
                // If nothing was paid, the lone cash leg is removed entirely rather than kept at
                // zero.
                if (paid <= 0m) raw.PaymentSplits.Clear();
            }

            raw.Paid = paid;
            // Remaining is the amount after withholding minus the capped paid amount, never below
            // zero.
            raw.Remaining = netAfterWithholding - paid;
            if (raw.Remaining < 0m) raw.Remaining = 0m;

            // The paid/due footer is the authoritative drawer contribution. If the selected
            // cash drawer paid nothing, do not create a cash leg for the full net amount.
            if (raw.PaymentSplits.Count == 0 && raw.SelectedCashBoxId > 0 && paid > 0m)
            {
                // Only when the dialog supplied no legs at all: one settled cash leg for the paid
                // amount on the selected drawer, which settles to that same drawer.
                raw.PaymentSplits.Add(new InvoicePaymentSplit
                {
                    CashBoxID = raw.SelectedCashBoxId,
                    SettlementAccountID = raw.SelectedCashBoxId,
                    Amount = paid,
                    PayMethod = "Cash",
                    MethodKind = "BankOrCash",
                    IsCashDrawer = true,
                    SettlementStatus = "Settled"
                });
            }

            foreach (var leg in raw.PaymentSplits)
            {
                // Null legs are skipped and left in the list.
                if (leg == null) continue;
                // A leg without a settlement account settles to its own cash box when it has one.
                if (leg.SettlementAccountID <= 0 && leg.CashBoxID > 0)
                    leg.SettlementAccountID = leg.CashBoxID;
                // A blank pay method becomes Settlement for consignment transfers and Cash for
                // every other kind.
                if (string.IsNullOrWhiteSpace(leg.PayMethod))
                    leg.PayMethod = leg.MethodKind == "ConsignmentTransfer" ? "Settlement" : "Cash";
                if (string.IsNullOrWhiteSpace(leg.SettlementStatus))
                    leg.SettlementStatus = "Settled";
            }
            return raw;
        }

        /// <summary>
        /// True only when the caller explicitly opens a direct retail/POS sales form.
        /// </summary>
        private static bool IsDirectRetailSale(DaqiqInvoicePaymentDialogContext ctx)
        {
            // A null context counts as not retail. The source form is compared without regard to
            // case.
            return ctx != null && string.Equals(
                ctx.SourceForm,
                DaqiqNavigationRoutes.SalesInvoice,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same flow as ShowSimple, except that cash boxes are not passed in and the cash-box edit
        /// permission is.
        /// </summary>
        private static DaqiqInvoicePaymentDialogResult ShowAdvanced(DaqiqInvoicePaymentDialogContext ctx)
        {
            using (var dlg = new FrmInvoiceAdvancedPaymentPopup())
            {
                dlg.IsDarkMode = ctx.IsDarkMode;
                dlg.IsSaveAndPrintRequest = ctx.IsSaveAndPrintRequest;
                dlg.TotalAmount = ctx.TotalAmount;
                dlg.CustomerName = ctx.CustomerName;
                dlg.InvoiceCode = ctx.InvoiceCode;
                dlg.InitialCashBoxId = ctx.InitialCashBoxId ?? 0;
                dlg.InitialDiscount = ctx.InitialDiscount;
                dlg.InitialDiscountPercent = ctx.InitialDiscountPercent;
                dlg.InitialPaid = ctx.InitialPaid;
                dlg.InitialExpenses = ctx.InitialExpenses;
                dlg.InitialExpensesBearerId = ctx.InitialExpensesBearerId;
                dlg.InvoiceType = ctx.InvoiceType;
                dlg.InitialAdditions = ctx.InitialAdditions;
                dlg.InitialTaxAmount = ctx.InitialTaxAmount;
                dlg.CanEditDiscount = ctx.CanEditDiscount;
                dlg.CanEditPaid = ctx.CanEditPaid;
                dlg.CanChangeCashBox = ctx.CanChangeCashBox;
                dlg.CurrencyContext = ctx.Currency;

                if (dlg.ShowDialog(ctx.Owner) != System.Windows.Forms.DialogResult.OK)
                    return new DaqiqInvoicePaymentDialogResult
                    {
                        Accepted = false,
                        LevelUsed = DaqiqInvoiceTotalsLevel.AdvancedPaymentDetails
                    };

                return Normalize(ctx, dlg.Result);
            }
        }

        private static DaqiqInvoicePaymentDialogResult ShowCurrent(DaqiqInvoicePaymentDialogContext ctx)
        {
            // Stays empty unless a print is requested, and the result only carries it when
            // printing.
            string printTemplate = string.Empty;

            // ShowConfirm takes its arguments by position, so their order must match its
            // signature. The expense bearer is converted to and from the popup's index form.
            bool ok = FrmInvoiceTotalsPopup.ShowConfirm(
                ctx.Owner,
                ctx.TotalAmount,
                ctx.CustomerName,
                ctx.InvoiceType,
                ctx.IsSaleInvoice,
                ctx.InitialPayTypeId,
                ctx.InitialPayTypeText,
                ctx.CashBoxesSource,
                ctx.InitialCashBoxId,
                ctx.InitialDiscount,
                ctx.InitialExpenses,
                InvoiceNetCalculator.ToPopupIndex(ctx.InitialExpensesBearerId),
                ctx.InitialAdditions,
                ctx.InitialTaxAmount,
                ctx.InitialPaid,
                out int selectedPayTypeId,
                out int selectedCashBoxId,
                out decimal discount,
                out decimal expenses,
                out int expensesBearerIdx,
                out decimal additions,
                out decimal tax,
                out decimal paid,
                out decimal net,
                out decimal remaining,
                ctx.CanChangeCashBox,
                ctx.CanEditDiscount,
                ctx.CanEditExpenses,
                ctx.CanEditTax,
                ctx.CanEditAdditions,
                ctx.CanEditPaid,
                ctx.Currency.DocumentCurrencyId,
                ctx.Currency.BaseCurrencyId,
                ctx.Currency.ExchangeRate,
                ctx.Currency.DocumentCurrencyCode,
                ctx.Currency.BaseCurrencyCode,
                ctx.Currency.DocumentCurrencyName,
                ctx.Currency.BaseCurrencyName,
                ctx.InvoiceCode,
                ctx.ApprovalInterceptor,
                ctx.IsEditMode,
                ctx.CurrentInvoiceId,
                ctx.InitialDiscountPercent,
                ctx.IsSaveAndPrintRequest);

            // A false return means the user did not confirm, and none of the out values are used.
            if (!ok)
                return new DaqiqInvoicePaymentDialogResult
                {
                    Accepted = false,
                    LevelUsed = DaqiqInvoiceTotalsLevel.CurrentTotalsPopup
                };

            // These static Last values describe the popup's most recent run, so they are read
            // right after ShowConfirm returns.
            printTemplate = FrmInvoiceTotalsPopup.LastRequestedPrintTemplateCode ?? string.Empty;
            // With no override from the popup, the action follows whether the caller asked for
            // save and print.
            var action = FrmInvoiceTotalsPopup.LastActionOverride
                ?? (ctx.IsSaveAndPrintRequest ? DaqiqInvoicePaymentAction.SaveAndPrint : DaqiqInvoicePaymentAction.SaveOnly);
            bool printRequested = action == DaqiqInvoicePaymentAction.SaveAndPrint;
            // Same template rules as Normalize: retail goes through the POS resolver, and other
            // sales get the Arabic A4 default only when the template is blank.
            if (printRequested && IsDirectRetailSale(ctx))
                printTemplate = DaqiqPrintCenterService.ResolvePosReceiptRequestedTemplateCode(printTemplate);
            else if (printRequested && string.IsNullOrWhiteSpace(printTemplate))
                printTemplate = DaqiqPrintCenterService.GetEffectiveArabicInvoiceTemplateCode(
                    DaqiqInvoicePrintTemplateCodes.SaleA4Portrait);

            // Withholding comes from the context snapshot; a positive percent is
            // recomputed against the totals confirmed in the popup.
            var withholdingAmount = ctx.InitialWithholdingAmount;
            // The popup does not return withholding, so it starts from the context. A positive
            // percent is recomputed from the popup's confirmed discount, additions, expenses and
            // bearer.
            var withholdingPercent = ctx.InitialWithholdingPercent;
            if (withholdingPercent is decimal legacyWithholdingPercent && legacyWithholdingPercent > 0m)
                withholdingAmount = InvoiceHeaderDiscountPercent.AmountFromPercent(
                    InvoiceNetCalculator.TaxableBase(ctx.TotalAmount, discount, additions, expenses,
                        InvoiceNetCalculator.IncludeExpensesInCustomerAmount(
                            ctx.InvoiceType, InvoiceNetCalculator.FromPopupIndex(expensesBearerIdx))),
                    legacyWithholdingPercent);
            // These clamps repeat Normalize's order: floor at zero, clear for ineligible types,
            // cap at net, then cap paid and recompute remaining.
            if (withholdingAmount < 0m) withholdingAmount = 0m;
            if (!InvoiceNetCalculator.IsWithholdingEligibleType(ctx.InvoiceType))
            {
                withholdingAmount = 0m;
                withholdingPercent = null;
            }
            if (withholdingAmount > net)
                withholdingAmount = net;
            decimal netAfterWithholding = net - withholdingAmount;
            if (netAfterWithholding < 0m) netAfterWithholding = 0m;
            if (paid > netAfterWithholding)
                paid = netAfterWithholding;
            remaining = netAfterWithholding - paid;
            if (remaining < 0m)
                remaining = 0m;

            // The current popup exposes exactly one paid amount and one drawer. Any value in
            // that amount is therefore the amount contributed by the selected cash drawer.
            var splits = new System.Collections.Generic.List<InvoicePaymentSplit>();
            // At most one cash leg is created here, and none when no drawer is selected or nothing
            // was paid.
            if (selectedCashBoxId > 0 && paid > 0m)
            {
                splits.Add(new InvoicePaymentSplit
                {
                    CashBoxID = selectedCashBoxId,
                    SettlementAccountID = selectedCashBoxId,
                    Amount = paid,
                    PayMethod = "Cash",
                    MethodKind = "BankOrCash",
                    IsCashDrawer = true,
                    SettlementStatus = "Settled"
                });
            }

            // Net is the popup's own net and is not recomputed. Only paid and remaining are
            // adjusted for withholding.
            return new DaqiqInvoicePaymentDialogResult
            {
                Accepted = true,
                Action = action,
                LevelUsed = DaqiqInvoiceTotalsLevel.CurrentTotalsPopup,
                SelectedPayTypeId = selectedPayTypeId,
                SelectedCashBoxId = selectedCashBoxId,
                Discount = discount,
                DiscountPercent = FrmInvoiceTotalsPopup.LastDiscountPercent,
                Expenses = expenses,
                ExpensesBearerId = InvoiceNetCalculator.FromPopupIndex(expensesBearerIdx),
                Additions = additions,
                TaxAmount = tax,
                WithholdingAmount = withholdingAmount,
                WithholdingPercent = withholdingPercent,
                Paid = paid,
                Net = net,
                Remaining = remaining,
                RequestedPrintTemplateCode = printRequested ? printTemplate : string.Empty,
                PaymentSplits = splits
            };
        }

        /// <summary>The fallback print template code; a hidden code, so it holds its own name.</summary>
        private static class DaqiqInvoicePrintTemplateCodes
        {
            public const string SaleA4Portrait = nameof(SaleA4Portrait);
        }

        /// <summary>The source form the sales invoice screen passes (FrmInvoicePro.SaveValidation.cs).</summary>
        private static class DaqiqNavigationRoutes
        {
            /// <summary>
            /// IsDirectRetailSale matches this value against the context's SourceForm.
            /// </summary>
            public const string SalesInvoice = "FrmInvoicePro";
        }
    }
}
