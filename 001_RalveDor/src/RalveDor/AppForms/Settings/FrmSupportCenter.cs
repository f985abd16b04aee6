/*
 * Hosts a WPF support surface inside a DevExpress form through an ElementHost, and hands that
 * surface a callback that opens the system log window. When the form is shown it checks view
 * permission and closes itself if access is denied; otherwise it clears any wait cursor. On close
 * it detaches and disposes the host.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using RalveDor.AppForms.Home;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// مركز الدعم: واجهة WPF داخل DevExpress عبر ElementHost، مع فتح سجل النظام.
    /// </summary>
    public class FrmSupportCenter : XtraForm
    {
        private ElementHost _host;
        private SupportWpfSurface _surface;
        private IContainer components;

        public FrmSupportCenter()
        {
            InitializeComponent();

            // OpenSystemLogs is passed as a delegate so the WPF content can call back into this
            // form.
            _surface = new SupportWpfSurface(OpenSystemLogs);
            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };

            Controls.Add(_host);
            FormClosed += FrmSupportCenter_FormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            if (!PermissionUI.EnsureCanView(EmbeddedSupportCenter.Key, this))
            {
                // The close is posted with BeginInvoke rather than run directly, so the form is
                // not closed while still inside its own OnShown call.
                BeginInvoke(new Action(Close));
                return;
            }

            if (IsDisposed || Disposing)
            {
                return;
            }

            try
            {
                UseWaitCursor = false;
                // Clears the WinForms wait cursor and any WPF-wide cursor override, ignoring
                // ObjectDisposedException.
                Mouse.OverrideCursor = null;
            }
            catch (ObjectDisposedException)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();

            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(980, 660);
            Name = EmbeddedSupportCenter.Key;
            Text = LanguageManager.GetString("SupportCenter_Title");
            StartPosition = FormStartPosition.CenterScreen;

            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
        }

        private void OpenSystemLogs()
        {
            try
            {
                var dlg = new FrmSystemLogWpfHost();
                // Opened as a non-modal window owned by this form; any failure is logged and shown
                // as a localized alert instead of being thrown.
                dlg.Show(this);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    "TAB_SupportCenter_SystemLogs",
                    Name,
                    severity: DaqiqErrorSeverity.Error);
                Classes.ClsMain.Instance.ShowErrorAlert(LanguageManager.GetString("ErrorOccurred"));
            }
        }

        private void FrmSupportCenter_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The WPF child is detached before the host is disposed, and the field is nulled
                // so a repeated close does nothing.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
