using System.Data;
using System.Windows.Forms;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>Opens the account picker of the invoice over the owner and hands back the chosen account.</summary>
    internal static class InvoiceAccountPickerWindow
    {
        public static InvoiceAccountPickerResult Pick(IWin32Window owner, DataTable source, string title, string hint,
            int? initialAccountId, int invoiceType)
        {
            using (var popup = new FrmInvoiceAccountPickerPopup(source, title, hint, initialAccountId, invoiceType))
            {
                return popup.ShowDialog(owner) == DialogResult.OK ? popup.Result : null;
            }
        }
    }
}
