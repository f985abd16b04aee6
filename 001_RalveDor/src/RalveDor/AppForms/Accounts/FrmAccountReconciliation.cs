/*
 * Hosts a WPF reconciliation surface inside a right-to-left WinForms form through an ElementHost.
 * The constructor sets the form's Name, looks up add and delete rights for that Name, and builds
 * the surface with the current user ID, those rights and two callbacks for supervisor PIN and
 * yes/no prompts. The surface is initialized only once the form is shown. On failure, an error
 * alert appears and the form closes. On close, the host is torn down.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Forms.Integration;
using App;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using Localization2;

namespace RalveDor.AppForms.Accounts
{
    public class FrmAccountReconciliation : XtraForm
    {
        private ElementHost _host;
        private AccountReconciliationWpfSurface _surface;

        public FrmAccountReconciliation()
        {
            // Name must be set before InitializeWpfHost runs, because permissions are looked up by
            // it.
            Name = UiStrings.aFg();
            Text = UiStrings.aki();

            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1180, 700);
            WindowState = FormWindowState.Normal;

            InitializeWpfHost();
            FormClosed += FrmAccountReconciliation_FormClosed;
        }

        private void InitializeWpfHost()
        {
            var rights = PermissionService.For(Name);
            // Null rights deny both add and delete.
            var canAdd = rights != null && rights.CanAdd;
            var canDelete = rights != null && rights.CanDelete;
            // The callbacks let the WPF surface raise prompts owned by this form.
            _surface = new AccountReconciliationWpfSurface(AppSettings2.Default.CurrentUserID, canAdd, canDelete, ConfirmSupervisorPin, ConfirmYesNo);
            _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
            Controls.Add(_host);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {

                UseWaitCursor = false;

                // Clears any application-wide WPF cursor override.
                System.Windows.Input.Mouse.OverrideCursor = null;

                _surface.InitializeSurface();

            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.ShowErrorAlert(ex, UiStrings.Idi(), this, MelroliaErrorCategory.Ui, UiStrings.IdJ());
                Close();
            }
        }

        private void FrmAccountReconciliation_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The surface is detached before the host is disposed, and nulling the field makes
                // any later call skip this block.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        private bool ConfirmSupervisorPin(string action)
        {
            return FrmSupervisorPin.Require(action, this);
        }

        private bool ConfirmYesNo(string title, string text)
        {
            // Any result other than Yes returns false.
            return System.Windows.Forms.MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
