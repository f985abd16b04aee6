/*
 * Collects one project expense: the expense account, the amount, and whether it was paid from a
 * cash or bank account or charged to a supplier account. BuildInputs creates the pickers and two
 * grouped radio buttons. ApplyPayMode keeps exactly one of the two payment account fields visible
 * and schedules a refresh whenever the mode changes. BuildDraft packs the current inputs into an
 * ExpenseDraft, and ApplyDraft restores one in the reverse direction. Supplier quick-add reloads
 * the supplier table so that a newly created account can be selected at once.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.Forms.Common;
using RalveDor.Permission;
using TextBox = System.Windows.Controls.TextBox;
using RadioButton = System.Windows.Controls.RadioButton;

namespace RalveDor.AppForms.Projects.Operations
{
    public sealed class ProjectExpenseDialog : ProjectOperationDialogBase
    {
        /// <summary>
        /// Preselected with the service's default expense account when the inputs are built.
        /// </summary>
        private DaqiqAccountLookup _expensePicker;
        private DaqiqAccountLookup _cashPicker;
        private DaqiqAccountLookup _supplierPicker;
        /// <summary>
        /// Wrappers whose Visibility is toggled by ApplyPayMode, so that only the account field for
        /// the chosen payment mode is shown.
        /// </summary>
        private FrameworkElement _cashField, _supplierField;
        private TextBox _txtAmount;
        private RadioButton _rdoCash, _rdoSupplier;
        /// <summary>
        /// Kept as fields so the supplier table can be reloaded and handed back to its picker after
        /// a quick-add.
        /// </summary>
        private DataTable _cash, _suppliers;

        public ProjectExpenseDialog(int centerId)
            : base(centerId, Tr.Get("Projects.Ops.Exp.Title", "ذمم مشروع"), Tr.Get("Projects.Ops.Exp.Accept", "اعتماد"))
        {
        }

        protected override string InputsHint
        {
            get { return Tr.Get("Projects.Ops.Exp.Hint", "اختر البند وطريقة الدفع والمبلغ."); }
        }

        protected override void BuildInputs(StackPanel panel)
        {
            FrameworkElement expField;
            _expensePicker = MakeAccountPicker(Tr.Get("Projects.Ops.Exp.Item", "البند"), Service.LoadExpenseAccounts(null), out expField);
            _expensePicker.SetSelectedById(Service.DefaultExpenseAccountId());

            FrameworkElement amtField = FormKit.NumberField(Tr.Get("Projects.Ops.Exp.Amount", "المبلغ"), out _txtAmount);
            HookText(_txtAmount);
            panel.Children.Add(FormKit.FormRow(expField, amtField));

            panel.Children.Add(FormKit.SectionTitle(Tr.Get("Projects.Ops.Exp.How", "طريقة الدفع")));
            // Cash starts checked, which matches the supplier field starting collapsed further
            // down; the shared GroupName makes the two buttons mutually exclusive.
            _rdoCash = new RadioButton { Content = Tr.Get("Projects.Ops.Exp.Cash", "نقداً / بنك"), IsChecked = true, GroupName = "ExpPay" };
            _rdoSupplier = new RadioButton { Content = Tr.Get("Projects.Ops.Exp.Supplier", "على حساب المورد"), GroupName = "ExpPay" };
            // Only Checked is handled, because checking one button in the group unchecks the
            // other, so each switch raises Checked once on the newly chosen button.
            _rdoCash.Checked += OnPayChanged;
            _rdoSupplier.Checked += OnPayChanged;
            panel.Children.Add(RadioRow(_rdoCash, _rdoSupplier));

            _cash = Service.LoadCashBankAccounts();
            _cashPicker = MakeAccountPicker(Tr.Get("Common.CashBank", "الصندوق/البنك"), _cash, out _cashField);
            SelectFirstIfEmpty(_cashPicker, _cash);
            panel.Children.Add(_cashField);

            _suppliers = Service.LoadSupplierAccounts();
            _supplierPicker = MakeAccountPicker(Tr.Get("Common.Supplier", "المورد") + " (" + Service.SupplierParentCode() + ")", _suppliers, out _supplierField);
            _supplierPicker.QuickAddRequested += OnSupplierQuickAdd;
            // BuildInputs never calls ApplyPayMode, so this initial state must be kept in step
            // with the cash button's IsChecked default.
            _supplierField.Visibility = Visibility.Collapsed;
            panel.Children.Add(_supplierField);
        }

        private void OnPayChanged(object s, RoutedEventArgs e)
        {
            ApplyPayMode();
        }

        private void ApplyPayMode()
        {
            // IsChecked is a bool?, and comparing it to true treats a null state as supplier mode.
            bool cash = _rdoCash.IsChecked == true;
            _cashField.Visibility = cash ? Visibility.Visible : Visibility.Collapsed;
            _supplierField.Visibility = cash ? Visibility.Collapsed : Visibility.Visible;
            ScheduleRefresh();
        }

        private void OnSupplierQuickAdd(string draftName)
        {
            if (!PermissionUI.EnsureCanView("Accounts.Form", this)) return;

            using (FrmAccountQuickAddNew frm = new FrmAccountQuickAddNew(172, Tr.Get("Projects.Ops.Exp.SupplierTitle", "مورد جديد"), draftName ?? string.Empty, false))
            {
                // A cancelled dialog or a non-positive id leaves the supplier picker untouched.
                if (frm.ShowDialog(this) != DialogResult.OK || frm.CreatedAccountId <= 0) return;
                // The table is reloaded first so that the new account is present before
                // RefreshAndSelect looks for its id.
                _suppliers = Service.LoadSupplierAccounts();
                _supplierPicker.RefreshAndSelect(_suppliers, frm.CreatedAccountId);
                ScheduleRefresh();
            }
        }

        /// <summary>
        /// Setting IsChecked raises Checked, and so ApplyPayMode, only when the button was not
        /// already checked.
        /// </summary>
        public void SetPaidInCash(bool cash)
        {
            if (cash)
                _rdoCash.IsChecked = true;
            else
                _rdoSupplier.IsChecked = true;
        }

        /// <summary>
        /// All three account ids are captured whatever the mode, and PaidInCash tells which of the
        /// cash and supplier ids applies.
        /// </summary>
        protected override ProjectOperationsService.Draft BuildDraft()
        {
            return new ProjectOperationsService.ExpenseDraft
            {
                ExpenseAccountID = _expensePicker.SelectedAccountId,
                Amount = Dec(_txtAmount),
                PaidInCash = _rdoCash.IsChecked == true,
                CashAccountID = _cashPicker.SelectedAccountId,
                SupplierAccountID = _supplierPicker.SelectedAccountId
            };
        }

        protected override void ApplyDraft(ProjectOperationsService.Draft draft)
        {
            // A draft of another type is ignored.
            ProjectOperationsService.ExpenseDraft d = draft as ProjectOperationsService.ExpenseDraft;
            if (d == null) return;
            // An id of zero or less counts as unset and keeps the default selection.
            if (d.ExpenseAccountID > 0) _expensePicker.SetSelectedById(d.ExpenseAccountID);
            _txtAmount.Text = ExactNumber(d.Amount);
            SetPaidInCash(d.PaidInCash);
            // Called explicitly because SetPaidInCash raises no event when the button is already
            // checked, for example when a cash draft is restored into a new dialog where cash is
            // the default.
            ApplyPayMode();
            // Only the account belonging to the restored payment mode is reselected.
            if (d.PaidInCash && d.CashAccountID > 0)
                _cashPicker.SetSelectedById(d.CashAccountID);
            else if (!d.PaidInCash && d.SupplierAccountID > 0)
                _supplierPicker.SetSelectedById(d.SupplierAccountID);
        }
    }
}
