/*
 * Hosts the WPF financial close surface for a project in a right-to-left WinForms dialog. The
 * surface and host are built in the constructor, and the surface is initialised in OnShown, with
 * the dialog closing if that fails. Changes made on the surface force an OK result on close, and
 * the host is detached and disposed once the form has closed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DevExpress.XtraEditors;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Projects
{
    public sealed class ProjectFinancialCloseDialog : XtraForm
    {
        public const string PermissionKey = "FrmProjectClose";
        private System.Windows.Forms.Integration.ElementHost _host;
        private ProjectFinancialCloseSurface _surface;
        private readonly int _centerId;
        public ProjectFinancialCloseDialog() : this(0) { }
        public ProjectFinancialCloseDialog(int centerId)
        {
            _centerId = centerId;
            Name = "FrmProjectClose";
            Text = "إقفال المشروع مالياً";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(1180, 780);
            MinimizeBox = false;
            DaqiqAppIcon.Apply(this);
            PermissionRecord permission = PermissionService.For("FrmProjectClose");
            // Saving is allowed only when a permission record exists with add or approve rights.
            // Unlike the completion dialog, no reject right is passed to the surface.
            bool canSave = permission != null && (permission.CanAdd || permission.CanApprove);
            _surface = new ProjectFinancialCloseSurface(_centerId, App.AppSettings2.Default.CurrentUserID, canSave, OwnerWindow);
            _host = new System.Windows.Forms.Integration.ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = _surface };
            Controls.Add(_host);
            FormClosed += OnDialogClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Wait cursors are cleared before initialisation. Any exception is logged and reported
            // to the user, and then the dialog closes.
            try { UseWaitCursor = false; System.Windows.Input.Mouse.OverrideCursor = null; _surface.InitializeSurface(); }
            catch (Exception ex) { DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "Close.OnShown", Name, null, "تعذّر فتح شاشة الإقفال المالي", null, null, null, DaqiqErrorSeverity.Error); DaqiqDialogs.ErrorFromException(this, "الإقفال المالي", "تعذّر فتح شاشة الإقفال المالي", "", ex); Close(); }
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // Any change recorded by the surface turns the result into OK, whichever way the form
            // was closed.
            if (_surface != null && _surface.Changed && DialogResult != System.Windows.Forms.DialogResult.OK) DialogResult = System.Windows.Forms.DialogResult.OK;
            base.OnFormClosing(e);
        }
        private System.Windows.Forms.IWin32Window OwnerWindow() { return this; }
        private void OnDialogClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Detaches and disposes the host once, and later calls find it null and return.
            if (_host == null) return;
            _host.Child = null; _host.Dispose(); _host = null;
        }
    }
}
