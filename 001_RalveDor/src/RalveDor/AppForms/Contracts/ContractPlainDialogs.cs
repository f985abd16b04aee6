using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Contracts
{
    // Dialogs the contract screens open and the first commit lacks, in the plainest form their
    // callers need, on the contract services.

    /// <summary>Approval: a Yes/No confirmation; no manual number or estimated cost is entered.</summary>
    internal static class ContractApprovalDialog
    {
        public static ContractApprovalRequest Ask(IWin32Window owner, ContractService service, ContractHeader header)
        {
            DialogResult answer = System.Windows.Forms.MessageBox.Show(owner, header.DisplayNo, MyStr.s("اعتماد العقد", "Approve contract"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return answer == DialogResult.Yes ? new ContractApprovalRequest() : null;
        }
    }

    /// <summary>A plain WinForms dialog around one embedded list surface.</summary>
    internal class ContractListDialog : XtraForm
    {
        protected ContractListDialog(string title, PlainListSurface surface)
        {
            Text = title;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(820, 520);
            Surface = surface;
            Controls.Add(new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill, Child = surface });
            var ok = new Button { Text = MyStr.s("موافق", "OK"), Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            Controls.Add(ok);
            AcceptButton = ok;
            Shown += (s, e) => surface.InitializeSurface();
        }

        protected PlainListSurface Surface { get; }
    }

    /// <summary>Amendments: the contract's amendments from <see cref="ContractAmendmentService.GetAmendments"/>.</summary>
    internal sealed class ContractAmendmentDialog : ContractListDialog
    {
        public ContractAmendmentDialog(int contractId)
            : base(MyStr.s("ملاحق العقد", "Contract amendments"), new Rows(() => new ContractAmendmentService().GetAmendments(contractId))) { }

        private sealed class Rows : PlainListSurface
        {
            public Rows(Func<object> load) : base(string.Empty, load) { }
        }
    }

    /// <summary>Template choice: the active contract templates; OK returns the selected one.</summary>
    internal sealed class ContractTemplatePickerDialog : ContractListDialog
    {
        public ContractTemplatePickerDialog()
            : base(MyStr.s("اختيار قالب العقد", "Choose a contract template"), new Rows(() => new ContractService().GetContractTemplates())) { }

        public int SelectedTemplateId => (Surface.SelectedItem as ContractTemplate)?.TemplateID ?? 0;

        private sealed class Rows : PlainListSurface
        {
            public Rows(Func<object> load) : base(string.Empty, load) { }
        }
    }
}
