/*
 * Builds a subcontractor bill from these inputs: the subcontractor account (with a quick-add
 * button beside its picker), the gross amount, retention percent, advance recovery,
 * withholding-tax percent, penalty, and a cost account. When the context loads or the
 * subcontractor selection changes, the retention field is filled with a default the service looks
 * up for the center and subcontractor. Once the user has typed in that field, or once a draft has
 * been applied, _retentionTouched blocks any further defaults. Loading the context also shows the
 * subcontractor advance balance in a helper label. BuildDraft and ApplyDraft convert between the
 * inputs and a SubcontractorBillDraft.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.Forms.Common;
using RalveDor.Permission;
using Localization2;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;

namespace RalveDor.AppForms.Projects.Operations
{
    public sealed class SubcontractorBillDialog : ProjectOperationDialogBase
    {
        private DaqiqAccountLookup _subPicker;
        private DaqiqAccountLookup _costPicker;
        private TextBox _txtGross, _txtRetention, _txtRecovery, _txtWht, _txtPenalty;
        private TextBlock _lblAdvance;
        private DataTable _suppliers;
        /// <summary>
        /// Becomes true on keyboard edits to the retention field or when a draft is applied;
        /// nothing shown here resets it, so once set, defaults stop for the life of the dialog.
        /// </summary>
        private bool _retentionTouched;

        public SubcontractorBillDialog(int centerId)
            : base(centerId, Tr.Get("Projects.Ops.Sub.Title", "مستخلص مقاول باطن"), Tr.Get("Projects.Ops.Sub.Accept", "اعتماد"))
        {
        }

        protected override string InputsHint
        {
            get { return Tr.Get("Projects.Ops.Sub.Hint", "استلام/إصدار مستخلص مع الاستقطاعات وسداد التسبيقة."); }
        }

        protected override void BuildInputs(StackPanel panel)
        {
            _suppliers = Service.LoadSupplierAccounts();

            FrameworkElement subField;
            _subPicker = MakeAccountPicker(Tr.Get("Projects.Ops.Sub.Sub", "مقاول الباطن") + " (" + Service.SupplierParentCode() + ")", _suppliers, out subField);
            _subPicker.QuickAddRequested += OnSubQuickAdd;
            _subPicker.SelectionChanged += OnSubSelectionChanged;

            StackPanel subRow = FormKit.FieldBase(UiStrings.FieldSeparator());
            Button btnNewSub = FormKit.SecondaryButton(Tr.Get("Projects.Ops.Sub.New", "+ جديد"), 90);
            // Opens the same quick-add flow as the picker's own request, but with an empty draft
            // name.
            btnNewSub.Click += delegate { OnSubQuickAdd(string.Empty); };
            subRow.Children.Add(btnNewSub);

            // The picker takes all remaining width (star column), while the button row is sized to
            // its content in an auto column.
            Grid subGrid = new Grid();
            subGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            subGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(subField, 0); subGrid.Children.Add(subField);
            subRow.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(subRow, 1); subGrid.Children.Add(subRow);
            panel.Children.Add(subGrid);

            panel.Children.Add(FormKit.FormRow(
                FormKit.NumberField(Tr.Get("Projects.Ops.Sub.Gross", "إجمالي المستخلص (قبل ض/خ)"), out _txtGross),
                FormKit.NumberField(Tr.Get("Projects.Ops.Sub.Retention", "الخصم %"), out _txtRetention),
                FormKit.NumberField(Tr.Get("Projects.Ops.Sub.Recovery", "سداد التسبيقة"), out _txtRecovery)));
            HookText(_txtGross);
            HookText(_txtRetention);
            HookText(_txtRecovery);
            // The focus check separates typing from the programmatic Text assignments in
            // ApplyDefaultRetention, which also raise TextChanged; without it, the first default
            // would mark the field as touched and block every later default.
            _txtRetention.TextChanged += delegate { if (_txtRetention.IsKeyboardFocused) _retentionTouched = true; };

            panel.Children.Add(FormKit.FormRow(
                FormKit.NumberField(Tr.Get("Projects.Ops.Sub.Wht", "ضريبة خصم %"), out _txtWht),
                FormKit.NumberField(Tr.Get("Projects.Ops.Sub.Penalty", "غرامة تأخير"), out _txtPenalty)));
            HookText(_txtWht);
            HookText(_txtPenalty);
            panel.Children.Add(FormKit.HelperText(Tr.Get("Projects.Ops.Sub.Net", "الصافي = المستخلص − الخصم − التسبيقة − غرامة + ضريبة الخصم")));
            _lblAdvance = FormKit.HelperText(string.Empty);
            panel.Children.Add(_lblAdvance);

            FrameworkElement costField;
            // Preselected with the service's default subcontract cost account.
            _costPicker = MakeAccountPicker(Tr.Get("Projects.Ops.Sub.Cost", "بند التكلفة"), Service.LoadExpenseAccounts("مشروع"), out costField);
            _costPicker.SetSelectedById(Service.DefaultSubcontractCostAccountId());
            panel.Children.Add(costField);
        }

        protected override void OnContextLoaded()
        {
            // Without a context there is no balance to show and no default to apply.
            if (Context == null) return;
            _lblAdvance.Text = Tr.Get("Projects.Ops.Sub.Advance", "تسبيقات غير مسددة للمقاول: ") + ProjectOperationsService.Money(Context.SubcontractAdvanceBalance) + Tr.Get("Projects.Ops.Sub.AdvanceTail", " ر.س");
            ApplyDefaultRetention();
        }

        private void OnSubSelectionChanged()
        {
            ApplyDefaultRetention();
        }

        private void ApplyDefaultRetention()
        {
            // The fill rules, in order: a service default replaces the text; otherwise an empty
            // field gets the fallback "5"; otherwise the existing text stays. For example, a
            // subcontractor with a default of 10 gets "10", while a subcontractor with no default
            // keeps whatever percent is already typed.
            if (Context == null || _retentionTouched) return;
            decimal? def = Service.DefaultSubcontractRetentionPercent(CenterId, _subPicker.SelectedAccountId);
            if (def.HasValue)
                _txtRetention.Text = EditNumber(def.Value);
            else if (string.IsNullOrWhiteSpace(_txtRetention.Text))
                _txtRetention.Text = Tr.Get("Projects.Ops.Sub.RetentionDef", "5");
        }

        private void OnSubQuickAdd(string draftName)
        {
            // If the permission check fails, nothing is created.
            if (!PermissionUI.EnsureCanView("Accounts.Form", this)) return;

            using (FrmAccountQuickAddNew frm = new FrmAccountQuickAddNew(172, Tr.Get("Projects.Ops.Sub.SubTitle", "مقاول باطن جديد"), draftName ?? string.Empty, false))
            {
                // A cancel or a non-positive id leaves the current selection unchanged; otherwise
                // the reloaded table is passed to RefreshAndSelect so the new id can be found.
                if (frm.ShowDialog(this) != DialogResult.OK || frm.CreatedAccountId <= 0) return;
                _suppliers = Service.LoadSupplierAccounts();
                _subPicker.RefreshAndSelect(_suppliers, frm.CreatedAccountId);
                ScheduleRefresh();
            }
        }

        /// <summary>
        /// Each numeric field is read through Dec and the two account ids come straight from the
        /// pickers.
        /// </summary>
        protected override ProjectOperationsService.Draft BuildDraft()
        {
            return new ProjectOperationsService.SubcontractorBillDraft
            {
                SubcontractorAccountID = _subPicker.SelectedAccountId,
                GrossAmount = Dec(_txtGross),
                RetentionPercent = Dec(_txtRetention),
                AdvanceRecovery = Dec(_txtRecovery),
                CostAccountID = _costPicker.SelectedAccountId,
                WithholdingTaxPercent = Dec(_txtWht),
                PenaltyAmount = Dec(_txtPenalty)
            };
        }

        protected override void ApplyDraft(ProjectOperationsService.Draft draft)
        {
            ProjectOperationsService.SubcontractorBillDraft d = draft as ProjectOperationsService.SubcontractorBillDraft;
            if (d == null) return;
            // Set before the subcontractor is selected, so ApplyDefaultRetention leaves the
            // restored percent alone whether it runs from a selection change or a later context
            // load.
            _retentionTouched = true;
            if (d.SubcontractorAccountID > 0) _subPicker.SetSelectedById(d.SubcontractorAccountID);
            if (d.CostAccountID > 0) _costPicker.SetSelectedById(d.CostAccountID);
            _txtGross.Text = ExactNumber(d.GrossAmount);
            _txtRetention.Text = ExactNumber(d.RetentionPercent);
            _txtRecovery.Text = ExactNumber(d.AdvanceRecovery);
            // A zero withholding-tax percent or penalty is shown as an empty field rather than 0,
            // while gross, retention and recovery are always written.
            _txtWht.Text = d.WithholdingTaxPercent > 0m ? ExactNumber(d.WithholdingTaxPercent) : string.Empty;
            _txtPenalty.Text = d.PenaltyAmount > 0m ? ExactNumber(d.PenaltyAmount) : string.Empty;
        }
    }
}
