/*
 * Opens the letters of credit screen as a right-to-left DevExpress window. The window docks an
 * ElementHost around a LettersOfCreditWpfSurface and disposes the host when the form closes.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.Classes;

namespace RalveDor.AppForms.LettersOfCredit
{
    /// <summary>Letters of credit screen: WinForms host of LettersOfCreditWpfSurface for the signed-in user.</summary>
    public sealed class FrmLettersOfCredit : DevExpress.XtraEditors.XtraForm
    {
        public FrmLettersOfCredit()
        {
            Name = nameof(FrmLettersOfCredit);
            Text = "الاعتمادات المستندية";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1180, 700);
            // The surface gets its own DatabaseAccess and the current user id, read once here, so
            // a later change of user does not reach an open window.
            var host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = new LettersOfCreditWpfSurface(new DatabaseAccess(), App.AppSettings2.Default.CurrentUserID)
            };
            Controls.Add(host);
            FormClosed += (s, e) => { host.Child = null; host.Dispose(); };
        }
    }
}
