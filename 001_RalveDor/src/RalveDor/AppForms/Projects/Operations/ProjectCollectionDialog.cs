/*
 * Collects a received amount, a receiving cash or bank account and a retention-release choice for
 * one project center, and turns them into a collection draft for the shared operation dialog base.
 * BuildInputs creates the controls. OnContextLoaded shows the customer and retained balances.
 * BuildDraft and ApplyDraft copy values between the controls and the draft, and
 * SetReleaseRetention lets a caller preset the release option before the user edits.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Projects.Operations
{
    /// <summary>
    /// Records a collection from a project customer into a cash / bank account.
    /// Optionally releases amounts held as retention.
    /// </summary>
    public sealed class ProjectCollectionDialog : ProjectOperationDialogBase
    {
        private TextBox _txtAmount;
        private DaqiqAccountLookup _cashPicker;
        private CheckBox _chkRetention;
        private TextBlock _lblHint;
        /// <summary>
        /// Account rows loaded once in BuildInputs and used to fill the picker.
        /// </summary>
        private DataTable _cash;

        public ProjectCollectionDialog(int centerId)
            : base(centerId, MyStr.s("تحصيل من العميل", "Collect payment from client"),
                   MyStr.s("القبض من عميل المشروع قيد أوتوماتيكي: نقدية مدينة وذمم عملاء المشروع دائنة مع أمر قبض مقترن.", "Collection posts DR cash / CR project trade receivables with a linked receipt order."))
        {
        }

        protected override string InputsHint
        {
            get
            {
                return MyStr.s("يرتب التحصيل دائن ذمم الوقف لرفع رصيد العميل الدائن. وإذا جرى رفع المحتجزات تخصم عملية التحرير من حساب المحتجزات للعملاء وتخفف رصيد العميل الدائن. وتستخدم أوامر القبض هذه شاشة التحصيل الموجودة.", "Collection credits its retention scroll to raise the customer credit balance. Releasing retention additionally debits trade retention receivable and reduces the customer credit balance. Receipt orders reuse the established collection dialog through a small strict command contract.");
            }
        }

        protected override void BuildInputs(StackPanel panel)
        {
            FrameworkElement row1 = FormKit.NumberField(MyStr.s("المبلغ المحصل", "Received amount"), out _txtAmount);
            HookText(_txtAmount);

            _cash = Service.LoadCashBankAccounts();
            FrameworkElement row2;
            _cashPicker = MakeAccountPicker(MyStr.s("حساب النقدية/البنك المستلم", "Receiving cash / bank account"), _cash, out row2);
            SelectFirstIfEmpty(_cashPicker, _cash);

            panel.Children.Add(FormKit.FormRow(row1, row2));

            _chkRetention = FormKit.Check(MyStr.s("تحرير المبالغ المحتجزة في هذا التحصيل", "Release retained amounts in this collection"));
            // Both events schedule a refresh, so toggling the release option either way updates
            // the preview.
            _chkRetention.Checked += delegate { ScheduleRefresh(); };
            _chkRetention.Unchecked += delegate { ScheduleRefresh(); };
            panel.Children.Add(_chkRetention);

            _lblHint = FormKit.HelperText(string.Empty);
            panel.Children.Add(_lblHint);
        }

        protected override void OnContextLoaded()
        {
            // The hint stays empty until a project context exists. After that, both balances are
            // always shown together.
            if (Context == null) return;
            _lblHint.Text = MyStr.s("رصيد ائتمان ذمم الوقف: ", "Trade retention scroll credit: ") + ProjectOperationsService.Money(Context.CustomerBalance)
                + MyStr.s("   |   المحتجز: ", "   |   Retained: ") + ProjectOperationsService.Money(Context.RetentionReceivableBalance);
        }

        /// <summary>Pre-check the release option.</summary>
        public void SetReleaseRetention(bool value)
        {
            // Works only after BuildInputs has created the checkbox; before that the field is
            // null. A real change of state raises Checked or Unchecked and so also schedules a
            // refresh.
            _chkRetention.IsChecked = value;
        }

        protected override ProjectOperationsService.Draft BuildDraft()
        {
            return new ProjectOperationsService.CollectionDraft
            {
                Amount = Dec(_txtAmount),
                CashAccountID = _cashPicker.SelectedAccountId,
                ReleaseRetention = _chkRetention.IsChecked == true
            };
        }

        protected override void ApplyDraft(ProjectOperationsService.Draft draft)
        {
            ProjectOperationsService.CollectionDraft d = draft as ProjectOperationsService.CollectionDraft;
            // A draft of any other type is ignored, and the fields keep their current values.
            if (d == null) return;
            _txtAmount.Text = ExactNumber(d.Amount);
            // An account id of zero or less keeps the picker's current selection.
            if (d.CashAccountID > 0) _cashPicker.SetSelectedById(d.CashAccountID);
            // The release flag is always applied, whatever its value.
            _chkRetention.IsChecked = d.ReleaseRetention;
        }
    }
}
