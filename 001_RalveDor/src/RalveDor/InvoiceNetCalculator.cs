#nullable disable
using RalveDor.Classes;

namespace RalveDor
{
    /// <summary>
    /// Invoice net / taxable amount math.
    /// Expense bearer: 1 = customer, anything else = company.
    /// </summary>
    public static class InvoiceNetCalculator
    {
        /// <summary>
        /// BearerUnset and any value other than 1 normalize to company.
        /// </summary>
        public const int BearerUnset = 0;
        public const int BearerCustomer = 1;
        public const int BearerCompany = 2;
        /// <summary>CboPirceChange popup index: 0 = company/seller bears, 1 = customer bears.</summary>
        public const int PopupIndexSeller = 0;
        public const int PopupIndexCustomer = 1;
        public const int ServiceSale = 7;

        public static int NormalizeBearer(int rawBearerId)
        {
            return rawBearerId == BearerCustomer ? BearerCustomer : BearerCompany;
        }

        /// <summary>
        /// Popup index and bearer id differ: index 1 maps to bearer 1 (customer), and every other
        /// index, including no selection, maps to bearer 2 (company).
        /// </summary>
        public static int FromPopupIndex(int popupIndex)
        {
            return popupIndex == PopupIndexCustomer ? BearerCustomer : BearerCompany;
        }

        public static int ToPopupIndex(int bearerId)
        {
            return NormalizeBearer(bearerId) == BearerCustomer ? PopupIndexCustomer : PopupIndexSeller;
        }

        public static bool IsSalesLikeInvoiceType(int invoiceType)
        {
            // Sales-like includes sale return (3), but expense bearing below does not.
            return MelroliaInvoiceKinds.IsSale(invoiceType) || invoiceType == InvoiceTypePolicy.SaleReturn;
        }

        public static bool IsExpenseBearingSalesType(int invoiceType)
        {
            return MelroliaInvoiceKinds.IsSale(invoiceType);
        }

        public static decimal PositiveMoney(decimal value)
        {
            return value < 0m ? 0m : value;
        }

        /// <summary>
        /// Types eligible for withholding: purchase (0), expense (6), sale (1) and service sale (7).
        /// </summary>
        public static bool IsWithholdingEligibleType(int invoiceType)
        {
            switch (invoiceType)
            {
                case InvoiceTypePolicy.Purchase:
                case InvoiceTypePolicy.ConsumablePurchase:
                case InvoiceTypePolicy.Sale:
                // Purchase return (2) and sale return (3) are not eligible.
                case ServiceSale:
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when expenses are included in the customer amount (forced, or a sales type whose bearer is the customer).
        /// </summary>
        public static bool IncludeExpensesInCustomerAmount(
            int invoiceType,
            int expensesBearerId,
            bool forceInclude = false)
        {
            // forceInclude ignores both invoice type and bearer.
            if (forceInclude)
                return true;
            return IsExpenseBearingSalesType(invoiceType)
                && NormalizeBearer(expensesBearerId) == BearerCustomer;
        }

        /// <summary>
        /// مبلغ مشمول الضريبة: إجمالي − خصم + كلفة إضافة (+ مصاريف عند تحميل الزبون).
        /// </summary>
        public static decimal TaxableBase(
            decimal total,
            decimal discount,
            decimal additions,
            decimal expenses,
            bool includeExpensesInCustomerAmount)
        {
            // Each input is clamped at zero on its own. Total 1000, discount 100 and additions 50
            // give 950, plus expenses 30 when the customer bears them gives 980. A discount of
            // 1200 on 1000 gives 0, not −200.
            var taxable = PositiveMoney(total) - PositiveMoney(discount) + PositiveMoney(additions);

            if (includeExpensesInCustomerAmount)
                taxable += PositiveMoney(expenses);

            return PositiveMoney(taxable);
        }

        /// <summary>TaxableBase + tax amount = net payable.</summary>
        public static decimal Net(
            decimal total,
            decimal discount,
            decimal additions,
            decimal expenses,
            decimal taxAmount,
            bool includeExpensesInCustomerAmount)
        {
            var taxable = TaxableBase(total, discount, additions, expenses, includeExpensesInCustomerAmount);
            // A negative tax amount is treated as zero and never lowers the net.
            return PositiveMoney(taxable + PositiveMoney(taxAmount));
        }

        /// <summary>Net when taxable base is already resolved (financial breakdown / review).</summary>
        public static decimal NetFromTaxableBase(decimal taxableBase, decimal taxAmount)
        {
            return PositiveMoney(PositiveMoney(taxableBase) + PositiveMoney(taxAmount));
        }
    }
}
