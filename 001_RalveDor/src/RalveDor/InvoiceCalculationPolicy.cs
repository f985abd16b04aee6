/*
 * Converts invoice type, sale mode, pay type and paid-status codes into display text or SQL CASE
 * text. It also splits a line's base-currency cost into unit and total amounts in base and
 * document currency, and checks an invoice against the current permission policy. GetTypeName and
 * BuildTypeSqlCase both take type names for codes 0 to 7 from InvoiceAccountNaturePolicy, so
 * on-screen and SQL names match. InvoicePolicyLimitsGuard.Validate reads a caller-filled
 * InvoicePolicyLimitsRequest, walks its line rows and then its header totals in a fixed order, and
 * stops at the first rule that fails, reporting through the request's alert and supervisor
 * callbacks.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.Properties;
using Localization2;

namespace RalveDor
{
    /// <summary>
    /// Integer codes for invoice types and paid statuses; the type codes 0 to 7 are the range that
    /// GetTypeName and BuildTypeSqlCase loop over or accept.
    /// </summary>
    public static class InvoiceTypePolicy
    {
        public const int Purchase = 0;     // فاتورة مشتريات
        public const int Sale = 1;     // فاتورة مبيعات
        public const int PurchaseReturn = 2;     // مرتجع مشتريات
        public const int SaleReturn = 3;     // مرتجع مبيعات
        public const int OpeningGoods = 4;     // تسوية رصيد بداية (وارد)
        public const int StockIssue = 5;     // تسوية (صرف)
        public const int ConsumablePurchase = 6;     // مشتريات مستهلك
        public const int ServiceSale = 7;      // فاتورة خدمات

        public const int PaidStatusUnpaid = 0;
        public const int PaidStatusSettled = 1;
        public const int PaidStatusPartial = 2;
        public const int PaidStatusOutstanding = 3;
        public const int PaidStatusSettledFx = 4;

        /// <summary>
        /// Passes the type straight to DaqiqRegHeadKinds.ForInvoiceType together with fallback,
        /// which defaults to the Manual kind.
        /// </summary>
        public static int GetRegHeadType(int invoiceType, int fallback = DaqiqRegHeadKinds.Manual)
        {
            return DaqiqRegHeadKinds.ForInvoiceType(invoiceType, fallback);
        }

        /// <summary>
        /// SQL-text counterpart of GetRegHeadType for a column expression, always using the Manual
        /// kind as its fallback.
        /// </summary>
        public static string BuildRegHeadTypeSqlCase(string column)
        {
            return DaqiqRegHeadKinds.ForInvoiceTypeSql(column, DaqiqRegHeadKinds.Manual);
        }

        public static string GetTypeName(int v)
        {
            // Codes outside 0..7 get the Unknown text with the number appended, e.g. 9 gives
            // Unknown + "9" + NoForNumbering, instead of a table lookup.
            if (v < 0 || v > 7) return Properties.Resources.Unknown + v.ToString() + Properties.Resources.NoForNumbering;
            return InvoiceAccountNaturePolicy.InvoiceTypeName(v);
        }

        /// <summary>
        /// Builds a SQL CASE expression over column, with one WHEN branch per type code 0 to 7 and
        /// an ELSE branch that returns the column's own value; column is appended exactly as given,
        /// in both places.
        /// </summary>
        public static string BuildTypeSqlCase(string column)
        {
            var sb = new StringBuilder();
            sb.Append(Properties.Resources.InvoiceStTypeCaseStart).Append(column).Append(Properties.Resources.InvoiceStTypeCaseWhen);
            // The code is written with invariant culture so the SQL number never carries local
            // digits or separators, and each name has its SingleQuote text replaced by
            // SqlLiteralEscapedQuote before the appended apostrophe closes the literal.
            for (int i = 0; i <= 7; i++)
                sb.Append(Environment.NewLine).Append(Properties.Resources.InvoiceStTypeCaseThen).Append(i.ToString(CultureInfo.InvariantCulture)).Append(Properties.Resources.InvoiceStTypeCaseResult)
                  .Append(InvoiceAccountNaturePolicy.InvoiceTypeName(i).Replace(Properties.Resources.SingleQuote, Properties.Resources.SqlLiteralEscapedQuote)).Append('\'');
            sb.Append(Environment.NewLine).Append(Properties.Resources.InvoiceStTypeCaseElse).Append(column).Append(Properties.Resources.InvoiceStTypeCaseEnd)
              .Append(Environment.NewLine).Append(Properties.Resources.InvoiceStTypeCaseLabelEnd);
            return sb.ToString();
        }

        /// <summary>
        /// Sale mode codes 0 to 5 map to fixed resource texts; any other code yields the Unknown
        /// text with the number appended.
        /// </summary>
        public static string GetSaleModeName(int v)
        {
            switch (v)
            {
                case 0: return Properties.Resources.CashSale;
                case 1: return Properties.Resources.CreditSale;
                case 2: return Properties.Resources.CashPurchase;
                case 3: return Properties.Resources.CreditPurchase;
                case 4: return Properties.Resources.PromotionInvoiceType;
                case 5: return Properties.Resources.DamageInvoiceType;
                default: return Properties.Resources.Unknown + v.ToString() + Properties.Resources.NoForNumbering;
            }
        }

        /// <summary>
        /// Pay type codes 0 to 2 map to texts, code 0 taking its text from
        /// UiStrings.DefaultCustomerName; other codes yield the Unknown text.
        /// </summary>
        public static string GetPayTypeName(int v)
        {
            switch (v)
            {
                case 0: return UiStrings.DefaultCustomerName();
                case 1: return Properties.Resources.Credit;
                case 2: return Properties.Resources.Transfer;
                default: return Properties.Resources.Unknown + v.ToString() + Properties.Resources.NoForNumbering;
            }
        }

        /// <summary>
        /// Cases use the PaidStatus constants rather than literals, so a constant's value decides
        /// which text it gets; codes with no case return the Unknown text with the number.
        /// </summary>
        public static string GetPaidStatusName(int v)
        {
            switch (v)
            {
                case PaidStatusUnpaid: return Properties.Resources.Unpaid;
                case PaidStatusSettled: return Properties.Resources.Paid;
                case PaidStatusPartial: return Properties.Resources.Credit;
                case PaidStatusSettledFx: return Properties.Resources.PaidInForeignCurrency;
                default: return Properties.Resources.Unknown + v.ToString() + Properties.Resources.NoForNumbering;
            }
        }
    }

    /// <summary>تفكيك تكلفة الوحدة / إجمالي السطر وبناء عملات الوثيقة — بدون UI ولا حساب مُضمَّن في الاستعلامات.</summary>
    public static class InvoiceMovementCost
    {
        /// <summary>منازل عملة الفاتورة الأجنبية.</summary>
        public const int DocumentForeignScale = 6;

        /// <summary>
        /// Overload with no sealed total, so TotalCostBC is always derived from the rounded cost
        /// times the rounded quantity.
        /// </summary>
        public static InvoiceMovementCostSet Build(
            decimal quantity,
            decimal cost,
            int currencyId,
            int baseCurrencyId,
            decimal rate,
            InvoiceMovementForeignMode foreignMode)
        {
            return Build(quantity, cost, currencyId, baseCurrencyId, rate, foreignMode, null);
        }

        /// <summary>
        /// Base-currency values are settled first and the foreign ones derived from them: quantity
        /// goes through RoundQty, a negative cost becomes 0, and the total is either the rounded
        /// sealed total (negative also clamped to 0) or RoundMoney of CostBC × Quantity.
        /// </summary>
        public static InvoiceMovementCostSet Build(
            decimal quantity,
            decimal cost,
            int currencyId,
            int baseCurrencyId,
            decimal rate,
            InvoiceMovementForeignMode foreignMode,
            decimal? sealedTotalCostBC)
        {
            var set = new InvoiceMovementCostSet
            {
                Quantity = DaqiqDecimalPrecision.RoundQty(quantity),
                CostBC = cost < 0m ? 0m : DaqiqDecimalPrecision.RoundMoney(cost)
            };
            set.TotalCostBC = sealedTotalCostBC.HasValue
                ? (sealedTotalCostBC.Value < 0m ? 0m : DaqiqDecimalPrecision.RoundMoney(sealedTotalCostBC.Value))
                : DaqiqDecimalPrecision.RoundMoney(set.CostBC * set.Quantity);

            // Foreign amounts are computed only for a real conversion: both currency ids positive,
            // different, and a positive rate. Example: CostBC 150, quantity 3, rate 3.75 gives
            // CostFC 40 and TotalCostFC 450 / 3.75 = 120, each rounded to six places away from
            // zero.
            if (currencyId > 0 && baseCurrencyId > 0 && currencyId != baseCurrencyId && rate > 0m)
            {
                set.CostFC = Math.Round(set.CostBC / rate, DocumentForeignScale, MidpointRounding.AwayFromZero);
                // TotalCostFC divides the rounded base total rather than multiplying CostFC by
                // quantity, so it can differ from CostFC × Quantity in the last decimal places.
                set.TotalCostFC = Math.Round(set.TotalCostBC / rate, DocumentForeignScale, MidpointRounding.AwayFromZero);
            }
            else
            {
                // Same currency, a missing id or a non-positive rate lands here:
                // ZeroWhenBaseCurrency sets both foreign amounts to 0, and every other mode copies
                // the base amounts unchanged.
                switch (foreignMode)
                {
                    case InvoiceMovementForeignMode.ZeroWhenBaseCurrency:
                        set.CostFC = 0m;
                        set.TotalCostFC = 0m;
                        break;
                    default:
                        set.CostFC = set.CostBC;
                        set.TotalCostFC = set.TotalCostBC;
                        break;
                }
            }

            return set;
        }
    }

    /// <summary>
    /// Input for InvoicePolicyLimitsGuard.Validate; a null ShowAlert becomes a no-op and a null
    /// RequireSupervisor becomes a prompt that always refuses.
    /// </summary>
    public sealed class InvoicePolicyLimitsRequest
    {
        public string FormName;
        /// <summary>
        /// Rows are read by the column names from UiStrings and Sc.Auditor; a missing column or
        /// DBNull reads as 0, false or empty, and deleted rows are skipped.
        /// </summary>
        public DataTable Lines;
        /// <summary>
        /// Denominator for the gift and expense percentages; when it is 0 or less, those two
        /// percentage checks are skipped.
        /// </summary>
        public decimal LinesTotal;
        public decimal HeaderDiscount;
        public decimal HeaderExpenses;
        public decimal HeaderAdditions;
        /// <summary>
        /// Left at default(DateTime), the back-dating check is not run at all.
        /// </summary>
        public DateTime InvoiceDate;
        /// <summary>سعر التحقق من التجاوز في الفواتير (مُعرَّف من كل نافذة حسب منطقها).</summary>
        public Func<DataRow, decimal> ResolveExpectedUnitPrice;
        /// <summary>
        /// Gets the prompt text and a field name and returns whether a supervisor approved; it is
        /// called only when the form grants RequireSupervisorHighDisc.
        /// </summary>
        public Func<string, string, bool> RequireSupervisor;
        public Action<string> ShowAlert;
    }

    public static class InvoicePolicyLimitsGuard
    {
        /// <summary>
        /// Checks run in a fixed order and the first failure shows its alert and returns false, so
        /// one problem is reported per call; a null request passes. Each row is checked for gift
        /// permission, line discount and price deviation, then come the gift share, the header
        /// discount, the expense and addition permissions, the expense share and the document date.
        /// </summary>
        public static bool Validate(InvoicePolicyLimitsRequest req)
        {
            if (req == null) return true;

            var showAlert = req.ShowAlert ?? (_ => { });
            var requireSupervisor = req.RequireSupervisor ?? ((_, __) => false);
            string formName = string.IsNullOrWhiteSpace(req.FormName) ? Properties.Resources.InvoiceFormDisplayNameDefault : req.FormName.Trim();
            // Limits come from the policy tuple in this order: line discount %, header discount %,
            // price deviation %, expenses %, gift % and maximum days back.
            var policy = PermissionService.CurrentPolicy;
            decimal maxDiscountPct = policy.Item1;
            decimal maxHeaderDiscPct = policy.Item2;
            decimal maxPriceDeviationPct = policy.Item3;
            decimal maxExpensesPct = policy.Item4;
            decimal maxGiftPct = policy.Item5;
            int maxDaysBack = policy.Item6;

            decimal giftAmount = 0m;

            if (req.Lines != null)
            {
                foreach (DataRow row in req.Lines.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted) continue;

                    bool isGift = AsBool(row, Sc.Auditor.IsGift);
                    decimal qty = SafeNum(row, UiStrings.QuantityField());
                    decimal unitPrice = SafeNum(row, UiStrings.PriceField());
                    decimal discAmount = SafeNum(row, UiStrings.DiscountField());
                    // Percentages use the undiscounted base, quantity × unit price.
                    decimal lineBase = qty * unitPrice;
                    string itemName = SafeStr(row, UiStrings.ItemCodeField());

                    if (isGift)
                    {
                        if (!PermissionService.Has(formName, PermAction.Gift))
                        {
                            showAlert(Properties.Resources.InvoiceUnauthorizedGift);
                            return false;
                        }
                        // Gift lines add their full base to giftAmount, which is checked against
                        // LinesTotal only after every row has passed.
                        giftAmount += lineBase;
                    }

                    if (discAmount > 0m)
                    {
                        if (!PermissionService.Has(formName, PermAction.DiscountLine))
                        {
                            showAlert(Properties.Resources.InvoiceUnauthorizedLineDiscount);
                            return false;
                        }

                        // A positive discount on a line whose base is 0 or less needs only the
                        // permission, with no percentage cap. Example: 4 at 25 gives base 100, so
                        // a discount of 15 is 15%, and with a 10% limit the supervisor path
                        // decides.
                        if (lineBase > 0m)
                        {
                            decimal pct = discAmount / lineBase * 100m;
                            if (pct > maxDiscountPct)
                            {
                                if (!TrySupervisor(
                                        formName,
                                        requireSupervisor,
                                        showAlert,
                                        string.Format(Properties.Resources.InvoiceLineDiscountSupervisorPromptFormat, PctSuffix(itemName), pct, maxDiscountPct.ToString("0.##", CultureInfo.InvariantCulture)),
                                        string.Format(Properties.Resources.InvoiceLineDiscountBlockedFormat, PctSuffix(itemName), pct, maxDiscountPct.ToString("0.##", CultureInfo.InvariantCulture)),
                                        UiStrings.DiscountField()))
                                    return false;
                            }
                        }
                    }

                    // Gift lines skip the price checks, and the check runs only when the form
                    // supplied a resolver.
                    if (!isGift && req.ResolveExpectedUnitPrice != null)
                    {
                        decimal? expectedPrice = SafeResolveExpectedUnitPrice(req.ResolveExpectedUnitPrice, row, formName);
                        // A resolver that threw comes back as null and counts as "price unknown":
                        // supervisor approval lets the row pass, otherwise validation stops.
                        if (!expectedPrice.HasValue)
                        {
                            if (TrySupervisor(
                                    formName,
                                    requireSupervisor,
                                    showAlert,
                                    Properties.Resources.InvoicePriceCheckUnavailableSupervisor + PctSuffix(itemName) + Properties.Resources.CannotVerifyPriceContinueAsk,
                                    Properties.Resources.InvoicePriceCheckUnavailableSupervisor + PctSuffix(itemName) + Properties.Resources.CannotVerifyPriceBlocked,
                                    Sc.Auditor.UnitPrice))
                                continue;
                            return false;
                        }

                        // An expected price of 0 or less turns off the deviation check for that
                        // row. Example: expected 50 and entered 56 gives |56 − 50| / 50 × 100 =
                        // 12%; prices below the expected one count the same way.
                        if (expectedPrice.Value > 0m)
                        {
                            decimal deviation = Math.Abs(unitPrice - expectedPrice.Value) / expectedPrice.Value * 100m;
                            if (deviation > maxPriceDeviationPct)
                            {
                                // Administrators skip the supervisor step for price deviation
                                // only; the discount, gift and expense caps still apply to them.
                                if (!PermissionService.IsCurrentUserAdministrator && !TrySupervisor(
                                        formName,
                                        requireSupervisor,
                                        showAlert,
                                        string.Format(Properties.Resources.InvoicePriceDeviationFromBaseSupervisorFormat, PctSuffix(itemName), deviation, maxPriceDeviationPct.ToString("0.##", CultureInfo.InvariantCulture)),
                                        string.Format(Properties.Resources.InvoicePriceDeviationFromBaseBlockedFormat, PctSuffix(itemName), deviation, maxPriceDeviationPct.ToString("0.##", CultureInfo.InvariantCulture)),
                                        Sc.Auditor.UnitPrice))
                                    return false;
                            }
                        }
                    }
                }
            }

            // Example: gift lines worth 30 in a LinesTotal of 200 are 15%; going over the gift cap
            // is blocked outright, with no supervisor route.
            if (giftAmount > 0m && req.LinesTotal > 0m)
            {
                decimal giftPct = giftAmount / req.LinesTotal * 100m;
                if (giftPct > maxGiftPct)
                {
                    showAlert(string.Format(Properties.Resources.InvoiceGiftsPercentBlockedFormat, giftPct, maxGiftPct.ToString("0.##", CultureInfo.InvariantCulture)));
                    return false;
                }
            }

            decimal preDiscountTotal = req.LinesTotal + req.HeaderExpenses + req.HeaderAdditions;
            if (req.HeaderDiscount > 0m)
            {
                if (!PermissionService.Has(formName, PermAction.DiscountHeader))
                {
                    showAlert(Properties.Resources.InvoiceUnauthorizedHeaderDiscount);
                    return false;
                }

                if (preDiscountTotal > 0m)
                {
                    decimal discPct = req.HeaderDiscount / preDiscountTotal * 100m;
                    if (discPct > maxHeaderDiscPct)
                    {
                        if (!TrySupervisor(
                                formName,
                                requireSupervisor,
                                showAlert,
                                string.Format(Properties.Resources.InvoiceHeaderDiscountSupervisorPromptFormat, discPct, maxHeaderDiscPct.ToString("0.##", CultureInfo.InvariantCulture)),
                                string.Format(Properties.Resources.InvoiceHeaderDiscountBlockedFormat, discPct, maxHeaderDiscPct.ToString("0.##", CultureInfo.InvariantCulture)),
                                UiStrings.DiscountField()))
                            return false;
                    }
                }
            }

            // Positive expenses and additions each need their own permission, whatever their size.
            if (req.HeaderExpenses > 0m)
            {
                if (!PermissionService.Has(formName, PermAction.SetExpenses))
                {
                    showAlert(Properties.Resources.InvoiceUnauthorizedExpenses);
                    return false;
                }
            }

            if (req.HeaderAdditions > 0m)
            {
                if (!PermissionService.Has(formName, PermAction.SetAdditions))
                {
                    showAlert(Properties.Resources.InvoiceUnauthorizedAdditions);
                    return false;
                }
            }

            // Expenses are capped against LinesTotal alone, not the pre-discount total, and going
            // over the cap is blocked without a supervisor option.
            if (req.HeaderExpenses > 0m && req.LinesTotal > 0m)
            {
                decimal expensePct = req.HeaderExpenses / req.LinesTotal * 100m;
                if (expensePct > maxExpensesPct)
                {
                    showAlert(string.Format(Properties.Resources.InvoiceExpensesPercentBlockedFormat, expensePct, maxExpensesPct.ToString("0.##", CultureInfo.InvariantCulture)));
                    return false;
                }
            }

            // Only past dates are limited and future dates pass; e.g. an invoice dated 10 days
            // before today fails a 7-day limit.
            DateTime today = DateTime.Today;
            if (req.InvoiceDate != default(DateTime) && req.InvoiceDate.Date < today)
            {
                int daysBefore = (today - req.InvoiceDate.Date).Days;
                if (daysBefore > maxDaysBack)
                {
                    showAlert(string.Format(Properties.Resources.InvoiceDocumentDateTooOldFormat, daysBefore, maxDaysBack));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gives the decision to the supervisor callback only if the form grants
        /// RequireSupervisorHighDisc; otherwise shows fallbackAlert and refuses. A true result lets
        /// the caller go on.
        /// </summary>
        private static bool TrySupervisor(
            string formName,
            Func<string, string, bool> requireSupervisor,
            Action<string> showAlert,
            string confirmMessage,
            string fallbackAlert,
            string fieldName)
        {
            if (PermissionService.Has(formName, PermAction.RequireSupervisorHighDisc))
                return requireSupervisor(confirmMessage, fieldName);

            showAlert(fallbackAlert);
            return false;
        }

        /// <summary>
        /// Builds the item-name fragment placed in messages, or an empty string when the name is
        /// blank so the message reads without a name.
        /// </summary>
        private static string PctSuffix(string itemName)
        {
            if (!string.IsNullOrWhiteSpace(itemName))
                return Properties.Resources.InvoicePolicyPercentSuffixForItemName + itemName.Trim() + Properties.Resources.SingleQuote;
            return string.Empty;
        }

        /// <summary>
        /// Logs a resolver exception as a business error under the form name and returns null, so
        /// one failing row does not throw out of Validate.
        /// </summary>
        private static decimal? SafeResolveExpectedUnitPrice(Func<DataRow, decimal> resolver, DataRow row, string formName)
        {
            try
            {
                return resolver(row);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Business,
                    Properties.Resources.InvoicePriceGateLogSource,
                    formName,
                    null,
                    Properties.Resources.InvoicePriceExpectedResolveFailed,
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                return null;
            }
        }

        /// <summary>
        /// A null row, a missing column or DBNull reads as 0; other values go through
        /// ToDecimalOrZero.
        /// </summary>
        private static decimal SafeNum(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0m;
            return DaqiqDecimalPrecision.ToDecimalOrZero(row[column]);
        }

        /// <summary>
        /// Accepts bool, byte arrays (first byte non-zero), numeric text (non-zero) and bool text:
        /// "1" and "True" give true, while "0.00", blank text and unparseable text give false.
        /// </summary>
        private static bool AsBool(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return false;

            object val = row[column];

            // الوضع الطبيعي من قاعدة البيانات
            if (val is bool b) return b;

            if (val is byte[] barr)
            {
                return barr.Length > 0 && barr[0] != 0;
            }

            string s = Convert.ToString(val, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();

            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal n))
                return n != 0m;

            return bool.TryParse(s, out bool bl) && bl;
        }

        private static string SafeStr(DataRow row, string column)
        {
            // A missing column or DBNull gives an empty string; the result labels the item in
            // alert messages.
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return string.Empty;
            return Convert.ToString(row[column]) ?? string.Empty;
        }
    }
}
