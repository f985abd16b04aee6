/*
 * Hosts a WPF provisions surface inside a DevExpress WinForms form. The constructor reads the
 * permission record keyed by the form's Name and gives the surface the current user ID, a save
 * flag and a delete flag. It also passes two callbacks: a supervisor PIN check and a Yes/No
 * prompt, both shown over this form. The surface loads in OnShown, after the window is visible,
 * and any load exception shows a localized error alert and closes the form. Closing the form
 * detaches and disposes the WPF host.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Accounts
{
    public class FrmProvisionsWizard : XtraForm
    {
        private ElementHost _host;
        private ProvisionsWpfSurface _surface;
        private IContainer components;

        public FrmProvisionsWizard()
        {
            // Sets Name, which EmbedWpf needs for the permission lookup, so it must come first.
            InitializeComponent();
            WindowState = FormWindowState.Normal;
            // Overrides the CenterScreen value set inside InitializeComponent.
            StartPosition = FormStartPosition.Manual;
            EmbedWpf();
            FormClosed += OnFormClosed;
        }

        private void EmbedWpf()
        {
            // If no record is found, both flags stay false.
            PermissionRecord permission = PermissionService.For(Name);
            bool canSave = permission != null && permission.CanAdd;
            bool canDelete = permission != null && permission.CanVoid;
            _surface = new ProvisionsWpfSurface(
                global::App.AppSettings2.Default.CurrentUserID,
                canSave,
                canDelete,
                ConfirmPin,
                ConfirmationPrompt);
            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                // Loading runs here rather than in the constructor, so a failure can be reported
                // over a visible form and then close it.
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.ShowErrorAlert(ex, RalveDor.Permission.MelroliaResx.LocalizeGeneral("LBL.ERROR"), this, MelroliaErrorCategory.Ui, RalveDor.Permission.MelroliaResx.LocalizeGeneral("ERR.FORM_LOAD"));
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1200, 640);
            Name = "FrmProvisionsWizard";
            Text = "اخراج مخصص";
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // Detach the surface, then dispose the host; the null check keeps a repeated close
                // from disposing twice.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        private bool ConfirmPin(string operation)
        {
            // Passes the operation name and this form to the supervisor PIN check and returns its
            // result unchanged.
            return FrmSupervisorPin.Require(operation, this);
        }

        private bool ConfirmationPrompt(string title, string message)
        {
            // True only for Yes; any other result counts as a refusal.
            return MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
