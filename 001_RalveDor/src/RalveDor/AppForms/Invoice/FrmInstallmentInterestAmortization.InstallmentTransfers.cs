/*
 * Shows the installment interest amortization screen as a WPF surface inside a maximized WinForms
 * form. The constructor sets up the form first, then builds the surface. The surface receives the
 * current user's add and delete rights and two callbacks, so it can ask for a supervisor PIN or a
 * yes/no confirmation through this form. The surface loads its content only once the form is
 * shown, and the host is taken apart when the form closes.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using DevExpress.XtraBars;
using DevExpress.XtraGrid.Views.Layout;
using RalveDor.AppForms.WpfNative;
using RalveDor.Controller;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppForms.Invoice.Support;
using RalveDor.AppForms.TreeList;
using DevExpress.XtraTreeList;
using RalveDor.Models;
using RalveDor.Controller.Business;
using RalveDor.AppForms.UserAndLogin;
using RalveDor;
using System.Drawing;

namespace RalveDor.AppForms.Invoice
{
    public class FrmInstallmentInterestAmortization : DevExpress.XtraEditors.XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;
        private InstallmentInterestAmortizationWpfSurface _surface;
        private IContainer components;

        /// <summary>
        /// InitializeComponent must run before InitializeHost, because the permission lookup uses
        /// the Name it sets.
        /// </summary>
        public FrmInstallmentInterestAmortization() { InitializeComponent(); WindowState = FormWindowState.Maximized; InitializeHost(); FormClosed += Host_FormClosed; }
        private void InitializeHost()
        {
            RalveDor.Permission.PermissionRecord permission = RalveDor.Permission.PermissionService.For(Name);
            // With no permission record, both rights stay false.
            bool canAdd = permission != null && permission.CanAdd;
            bool canDelete = permission != null && permission.CanDelete;
            _surface = new InstallmentInterestAmortizationWpfSurface(global::App.AppSettings2.Default.CurrentUserID, canAdd, canDelete, RequestPin, Confirm);
            _host = new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill, Child = _surface };
            Controls.Add(_host);
        }
        /// <summary>
        /// The cursors are cleared before loading, so a failure does not leave the wait cursor up.
        /// A failed load is logged and reported in a dialog, and the form stays open.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); try { UseWaitCursor = false; System.Windows.Input.Mouse.OverrideCursor = null; _surface.InitializeSurface(); } catch (Exception ex) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "فتح إطفاء الفوائد", Name, null, "تحميل شاشة إطفاء الفوائد", null, null, null, MelroliaErrorSeverity.Error); MelroliaDialogs.ErrorFromException(this, "إطفاء الفوائد", "تعذر تحميل الشاشة.", "MainExceptionDb2", ex); } }
        protected override void Dispose(bool disposing) { if (disposing && components != null) { components.Dispose(); } base.Dispose(disposing); }
        private void InitializeComponent() { components = new System.ComponentModel.Container(); AutoScaleMode = AutoScaleMode.Font; ClientSize = new Size(1150, 620); Name = Localization2.UiStrings.aFd(); Text = Localization2.UiStrings.aFE(); StartPosition = FormStartPosition.CenterScreen; RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
        /// <summary>
        /// The child is detached before the host is disposed, and the field is set to null so a
        /// second call does nothing.
        /// </summary>
        private void Host_FormClosed(object sender, FormClosedEventArgs e) { if (_host != null) { _host.Child = null; _host.Dispose(); _host = null; } }
        private bool RequestPin(string permission) { return RalveDor.AppForms.UserAndLogin.FrmSupervisorPin.Require(permission, this); }
        /// <summary>
        /// Any answer other than Yes counts as a refusal.
        /// </summary>
        private bool Confirm(string title, string message) { return MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
    } }
