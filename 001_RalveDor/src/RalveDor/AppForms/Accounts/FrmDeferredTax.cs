/*
 * Hosts a WPF deferred-tax surface inside a DevExpress WinForms form. The constructor reads the
 * permission record keyed by the form's Name and hands the surface the current user ID, three
 * permission flags and a Yes/No prompt callback. The surface loads its data in OnShown, once the
 * window is visible. If loading fails, an error alert is shown and the form closes. Closing the
 * form detaches and disposes the WPF host.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.Permission;

namespace RalveDor.AppForms.Accounts
{
    public class FrmDeferredTax : XtraForm
    {
        private ElementHost _host;
        private DeferredTaxWpfSurface _surface;
        private IContainer components;

        public FrmDeferredTax()
        {
            // Must run before EmbedWpf, because it sets Name, which is the key for the permission
            // lookup.
            InitializeComponent();
            WindowState = FormWindowState.Normal;
            // Replaces the CenterScreen position that InitializeComponent just set, so Manual
            // placement is what takes effect.
            StartPosition = FormStartPosition.Manual;
            EmbedWpf();
            FormClosed += OnFormClosed;
        }

        private void EmbedWpf()
        {
            // A null record leaves all three flags false, so the surface gets no save, void or
            // delete rights.
            PermissionRecord permission = PermissionService.For(Name);
            bool canSave = permission != null && permission.CanAdd;
            bool canVoid = permission != null && permission.CanEdit;
            bool canDelete = permission != null && permission.CanDelete;
            _surface = new DeferredTaxWpfSurface(
                global::App.AppSettings2.Default.CurrentUserID,
                canSave,
                canVoid,
                canDelete,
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
                // Clears both the WinForms and the WPF cursor override before loading.
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.ShowErrorAlert(ex, RalveDor.Permission.MelroliaResx.DeferredTaxContext("TITLE.LOAD_FAILED"), this, RalveDor.Models.DaqiqErrorCategory.Ui, RalveDor.Permission.MelroliaResx.DeferredTaxContext("ERR.FORM_LOAD"));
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
            ClientSize = new System.Drawing.Size(1050, 600);
            Name = "FrmDeferredTax";
            Text = "متابعة الضريبة المؤجلة";
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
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

        /// <summary>
        /// Returns true only when the user picks Yes.
        /// </summary>
        private bool ConfirmationPrompt(string title, string message)
        {
            return MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
