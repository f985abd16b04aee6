/*
 * Computes the invoice totals used by the invoice screens. The steps are: taxable base from total,
 * discount, additions and optional expenses; net with tax; withholding; net payable; and how much
 * of the entered payment counts in the accounts. The remainder or change is derived from these.
 * Values are carried unrounded through the chain and rounded to 2 places only in the Output.
 * Validate checks the same Input and Output and returns readable messages. ResolvePayTypeId and
 * ShouldDefaultPaidToNet turn the results into header pay-type choices.
 */
using System;
using System.Collections.Generic;

namespace RalveDor
{
    /// <summary>
    /// حاسبة مشتركة لتثبيت «صافي المستحق» والمبلغ المدفوع المحاسبي لجميع شاشات الفواتير.
    /// </summary>
    public static class InvoiceTotalsComputation
    {
        public const int DisplayScale = 2;

        public static decimal Round(decimal value)
        {
            return Math.Round(value, DisplayScale, MidpointRounding.AwayFromZero);
        }

        public static Output Compute(Input input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));

            // InvoiceNetCalculator decides from the invoice type, the expense bearer and the force
            // flag whether expenses enter the customer's amount. The result is echoed in the
            // Output.
            bool includeExpenses = InvoiceNetCalculator.IncludeExpensesInCustomerAmount(
                input.InvoiceType, input.ExpensesBearerId, input.ForceIncludeExpenses);

            decimal total = InvoiceNetCalculator.PositiveMoney(input.TotalAmount);
            // A positive discount percent overrides the absolute Discount.
            decimal discount = ResolveDiscountAmount(input);
            decimal additions = InvoiceNetCalculator.PositiveMoney(input.Additions);
            decimal expenses = InvoiceNetCalculator.PositiveMoney(input.Expenses);
            decimal tax = InvoiceNetCalculator.PositiveMoney(input.TaxAmount);

            // الخصم المطلق يُقيَّد بالإجمالي؛ إضافة العميل قد ترفع الوعاء فوق الإجمالي.
            if (discount > total) discount = total;

            decimal taxableBase = InvoiceNetCalculator.TaxableBase(
                total, discount, additions, expenses, includeExpenses);

            decimal net = InvoiceNetCalculator.NetFromTaxableBase(taxableBase, tax);

            // Withholding is taken on the taxable base, before tax, and cannot exceed the net.
            decimal withholding = ResolveWithholdingAmount(input, taxableBase);
            if (withholding > net) withholding = net;

            decimal netPayable = InvoiceNetCalculator.PositiveMoney(net - withholding);
            decimal paidEntered = InvoiceNetCalculator.PositiveMoney(input.Paid);
            // Paid beyond net payable is not booked. Example: net payable 100 and paid 120 give
            // PaidAccounting 100, with the excess 20 going to ChangeDue.
            decimal paidAccounting = paidEntered > netPayable ? netPayable : paidEntered;

            return new Output
            {
                TaxableBase = Round(taxableBase),
                Net = Round(net),
                Withholding = Round(withholding),
                NetPayable = Round(netPayable),
                PaidEntered = Round(paidEntered),
                PaidAccounting = Round(paidAccounting),
                Remaining = Round(InvoiceNetCalculator.PositiveMoney(netPayable - paidAccounting)),
                ChangeDue = Round(InvoiceNetCalculator.PositiveMoney(paidEntered - netPayable)),
                IncludesExpensesInCustomerAmount = includeExpenses
            };
        }

        /// <summary>يدعم الاستقطاع المئوي أو المبلغ المطلق.</summary>
        public static decimal ResolveWithholdingAmount(Input input, decimal taxableBase)
        {
            if (input == null) return 0m;

            // A positive percent wins over WithholdingAmount. A percent of 0 or null falls back to
            // the absolute amount.
            if (input.WithholdingPercent.HasValue && input.WithholdingPercent.Value > 0m)
                return InvoiceHeaderDiscountPercent.AmountFromPercent(taxableBase, input.WithholdingPercent.Value);

            return InvoiceNetCalculator.PositiveMoney(input.WithholdingAmount);
        }

        /// <summary>يدعم الخصم المئوي أو المبلغ المطلق على إجمالي البيع.</summary>
        public static decimal ResolveDiscountAmount(Input input)
        {
            if (input == null) return 0m;

            if (input.DiscountPercent.HasValue && input.DiscountPercent.Value > 0m)
                return InvoiceHeaderDiscountPercent.AmountFromPercent(input.TotalAmount, input.DiscountPercent.Value);

            return InvoiceNetCalculator.PositiveMoney(input.Discount);
        }

        /// <summary>قائمة أخطاء تحقق مشتركة (فارغة = صالح).</summary>
        public static List<string> Validate(
            Input input,
            Output output,
            bool allowPaidWithCredit,
            bool requireCashBox,
            int selectedCashBoxId)
        {
            // Every check runs and adds its own message, so several errors can be returned
            // together. Only a null input or output stops early, with a single message.
            var errors = new List<string>();
            if (input == null || output == null)
            {
                errors.Add(T("خطأ في حساب إجماليات الفاتورة.", "Invoice totals computation error."));
                return errors;
            }

            if (input.TotalAmount <= 0m)
                errors.Add(T("لا توجد بضاعة في الفاتورة حتى تحتسب المبالغ.", "No items in the invoice."));

            if (input.Discount < 0m || input.Additions < 0m || input.Expenses < 0m ||
                input.TaxAmount < 0m || input.WithholdingAmount < 0m || input.Paid < 0m)
                errors.Add(T("لا يمكن استخدام قيم سالبة في الخصم/الإضافات/المصاريف/الضريبة/الاستقطاع/المدفوع. استخدم نوع الفاتورة المناسب بدلاً من ذلك.", "Negative values are not allowed."));

            if (input.DiscountPercent.HasValue)
            {
                if (input.DiscountPercent.Value < 0m || input.DiscountPercent.Value > 100m)
                    errors.Add(T("نسبة الخصم يجب أن تكون بين 0٪ و100٪.", "Discount percentage must be between 0% and 100%."));
            }

            // Compute silently caps the discount at the total. This check reports the excess to
            // the user instead.
            if (ResolveDiscountAmount(input) > InvoiceNetCalculator.PositiveMoney(input.TotalAmount))
                errors.Add(T("الخصم أكبر من مجموع البضاعة.", "Discount exceeds the total."));

            if (input.WithholdingPercent.HasValue)
            {
                if (input.WithholdingPercent.Value < 0m || input.WithholdingPercent.Value > 100m)
                    errors.Add(T("نسبة الاستقطاع يجب أن تكون بين 0٪ و100٪.", "Withholding percentage must be between 0% and 100%."));
            }

            if (output.Withholding > 0m && !InvoiceNetCalculator.IsWithholdingEligibleType(input.InvoiceType))
                errors.Add(T("الاستقطاع الضريبي متاح لفواتير البيع والشراء الآجلة فقط.", "Withholding tax is available for sales and purchase (credit) invoices only."));

            // Only the absolute WithholdingAmount is compared here, and only when Net is positive.
            // A withholding given by percent is not checked against the net.
            if (InvoiceNetCalculator.PositiveMoney(input.WithholdingAmount) > output.Net && output.Net > 0m)
                errors.Add(T("مبلغ الاستقطاع أكبر من صافي الفاتورة. صافي الفاتورة: ",
                    "Withholding exceeds the net invoice amount. Net: ")
                    + InvoiceNetCalculator.PositiveMoney(input.WithholdingAmount).ToString("n2")
                    + T(" ، يجب أن يكون ≤ ", " , must be ≤ ")
                    + output.Net.ToString("n2") + ".");

            // The cash box is needed only when part of the payment is actually booked.
            if (requireCashBox && output.PaidAccounting > 0m && selectedCashBoxId <= 0)
                errors.Add(T("اختر صندوقاً لتحصيل أو صرف المدفوع.", "Choose a cash box for the paid amount."));

            // Screens that disallow partial payment reject an invoice that is both partly paid and
            // still has a balance.
            if (!allowPaidWithCredit && output.Remaining > 0m && output.PaidAccounting > 0m)
                errors.Add(T("تحصيل جزئي + رصيد مؤجل غير مفعل في هذه الشاشة.", "Partial payment with remainder is disabled here."));

            return errors;
        }

        /// <summary>
        /// نوع الدفع المحفوظ في رأس الفاتورة: 0 = كاش، 1 = جزئي، 2 = آجل.
        /// الجزئي يُستخدم عندما يوجد مدفوع مع عجز عن سداد صافي المستحق (متبقي &gt; صفر).
        /// </summary>
        public static int ResolvePayTypeId(Output output)
        {
            // Example: a balance of 0 gives 0 even when nothing was paid. Paid 30 of 100 gives 1,
            // paid 0 of 100 gives 2. A null output is treated as credit.
            if (output == null) return 2;
            if (output.Remaining <= 0m) return 0;
            if (output.PaidAccounting <= 0m) return 2;
            return 1;
        }

        /// <summary>
        /// هل يُعبأ المدفوع بصافي المستحق تلقائياً عند فتح فاتورة جديدة؟
        /// يُعبَّأ الصافي فقط لأطراف تدفع نقداً دائماً، أو عندما يكون نوع الدفع
        /// الافتراضي كاش (0).
        /// </summary>
        public static bool ShouldDefaultPaidToNet(
            bool isEditMode,
            int? initialPayTypeId,
            decimal initialPaid,
            bool isCashParty = false)
        {
            // Never overrides an existing invoice or an amount already entered. Otherwise the paid
            // amount is prefilled only for cash parties or when the initial pay type is 0.
            if (isEditMode || initialPaid > 0m) return false;
            return isCashParty || (initialPayTypeId.HasValue && initialPayTypeId.Value == 0);
        }

        private static string T(string arabic, string english)
        {
            return RalveDor.Localization.MelroliaLocalizationCatalog.T(arabic, english);
        }

        public sealed class Input
        {
            public decimal TotalAmount { get; set; }
            public decimal Discount { get; set; }
            public decimal? DiscountPercent { get; set; }
            public decimal Additions { get; set; }
            public decimal Expenses { get; set; }
            public int ExpensesBearerId { get; set; }
            public decimal TaxAmount { get; set; }
            public decimal WithholdingAmount { get; set; }
            public decimal? WithholdingPercent { get; set; }
            public decimal Paid { get; set; }
            /// <summary>
            /// Defaults to type 1 when the screen does not set it. The type drives both expense
            /// inclusion and withholding eligibility.
            /// </summary>
            public int InvoiceType { get; set; } = 1;
            public bool ForceIncludeExpenses { get; set; }
        }

        public sealed class Output
        {
            public decimal TaxableBase { get; set; }
            public decimal Net { get; set; }
            public decimal Withholding { get; set; }
            public decimal NetPayable { get; set; }
            public decimal PaidEntered { get; set; }
            /// <summary>
            /// The part of PaidEntered booked in the accounts, never more than NetPayable.
            /// </summary>
            public decimal PaidAccounting { get; set; }
            public decimal Remaining { get; set; }
            public decimal ChangeDue { get; set; }

            /// <summary>
            /// Derived from the rounded Remaining and ChangeDue values set by Compute.
            /// </summary>
            public bool IsFullyPaid => Remaining <= 0m;
            public bool HasChange => ChangeDue > 0m;
            public bool IncludesExpensesInCustomerAmount { get; set; }
        }
    }
}
