/*
 * Collects an amount and a cash or bank account for a customer advance on one project center, and
 * turns them into an advance-receipt draft for the shared operation dialog base. BuildInputs
 * creates the controls and loads the account list. OnContextLoaded fills the hint once project
 * data is available. BuildDraft and ApplyDraft copy values between the controls and the draft
 * object in both directions.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Projects.Operations
{
    /// <summary>
    /// Records an advance receipt from a project customer into a cash / bank account.
    /// </summary>
    public sealed class AdvanceReceiptDialog : ProjectOperationDialogBase
    {
        private TextBox _txtAmount;
        private DaqiqAccountLookup _cashPicker;
        private TextBlock _lblHint;
        /// <summary>
        /// Account rows loaded once in BuildInputs; the same table fills the picker and drives the
        /// default selection.
        /// </summary>
        private DataTable _cash;

        public AdvanceReceiptDialog(int centerId)
            : base(centerId, MyStr.s("عربون/دفعة مقدمة", "Advance receipt"),
                   MyStr.s("سحب الدفعة المقدمة قيد أوتوماتيكي: نقدية مدينة ودفعة مقدمة من العملاء دائنة مع أمر الدفع المقترن.", "Advance capture posts DR cash / CR customer advances with a linked payment order."))
        {
        }

        protected override string InputsHint
        {
            get
            {
                return MyStr.s("يستند مبلغ سحب الدفعة المقدمة إلى العقد. ويرتب الاستقبال دائن العملاء المقدمين ومدين حساب النقدية أو البنك، مع أمر صرف مقترن للعميل. وهو معاكس لذمم عملاء المشروع، لكن رصيد المشروع يبقى كاملاً لحساب حجم الأعمال المنفذ.", "Advance capture is sized against the contract. The posting credits customer advances, debits the cash/bank account, and raises a linked client disbursement order. Presented as an offset to project trade receivables — not a deduction from contract value.");
            }
        }

        protected override void BuildInputs(StackPanel panel)
        {
            FrameworkElement row1 = FormKit.NumberField(MyStr.s("المبلغ", "Amount"), out _txtAmount);
            HookText(_txtAmount);

            _cash = Service.LoadCashBankAccounts();
            FrameworkElement row2;
            _cashPicker = MakeAccountPicker(MyStr.s("حساب النقدية/البنك", "Cash / bank account"), _cash, out row2);
            SelectFirstIfEmpty(_cashPicker, _cash);

            panel.Children.Add(FormKit.FormRow(row1, row2));

            _lblHint = FormKit.HelperText(string.Empty);
            panel.Children.Add(_lblHint);
        }

        protected override void OnContextLoaded()
        {
            // The hint stays empty until a project context exists.
            if (Context == null) return;
            // The contract value part is appended only when it is positive, so a project with no
            // contract value shows only the advances balance.
            _lblHint.Text = MyStr.s("السحبات السابقة والمتاحة: ", "Existing and available advances: ") + ProjectOperationsService.Money(Context.AdvancesBalance)
                + (Context.ContractValue > 0 ? MyStr.s("   |   القيمة التعاقدية للمشروع: ", "   |   Contract value: ") + ProjectOperationsService.Money(Context.ContractValue) : string.Empty);
        }

        protected override ProjectOperationsService.Draft BuildDraft()
        {
            return new ProjectOperationsService.AdvanceReceiptDraft
            {
                Amount = Dec(_txtAmount),
                CashAccountID = _cashPicker.SelectedAccountId
            };
        }

        protected override void ApplyDraft(ProjectOperationsService.Draft draft)
        {
            ProjectOperationsService.AdvanceReceiptDraft d = draft as ProjectOperationsService.AdvanceReceiptDraft;
            // A draft of any other type is ignored, and the fields keep their current values.
            if (d == null) return;
            _txtAmount.Text = ExactNumber(d.Amount);
            // An account id of zero or less leaves the picker's current selection in place instead
            // of clearing it.
            if (d.CashAccountID > 0) _cashPicker.SetSelectedById(d.CashAccountID);
        }
    }
}
