/*
 * Hosts DepreciationRunWpfSurface in a WinForms form through a docked ElementHost.
 * InitializeComponent sets the form's Name before BuildContent, because the permission lookup is
 * keyed on that Name. The resulting add and void rights become the surface's edit and delete
 * flags. The surface gets two native callbacks, a supervisor-PIN prompt and a Yes/No confirmation,
 * and loads its data only in OnShown. Closing the form detaches the surface and disposes the host,
 * while Dispose releases only the designer container.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Permission;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WpfNative;
using App;
using Localization2;
using RalveDor.Models;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RalveDor.AppForms.Assets
{
    // Per-asset monthly depreciation — the native host for
    // DepreciationRunWpfSurface. This host supplies the current user and the
    // permission-derived access flags, and keeps the confirm / supervisor PIN
    // dialogs native.
    public class FrmDepreciationRun : DevExpress.XtraEditors.XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;
        private DepreciationRunWpfSurface _surface;
        private System.ComponentModel.IContainer components;

        public FrmDepreciationRun()
        {
            InitializeComponent();
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            // Overrides the CenterScreen start position chosen in InitializeComponent.
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            BuildContent();
            FormClosed += FrmDepreciationRun_FormClosed;
        }

        private void BuildContent()
        {
            var perm = RalveDor.Permission.PermissionService.For(Name);
            // Unlike the asset-cards form, edit rights come from CanAdd alone and delete rights
            // from CanVoid. A null permission record denies both.
            bool canEdit = perm != null && perm.CanAdd;
            bool canDelete = perm != null && perm.CanVoid;

            // The confirm callback shows its first argument as the caption and its second as the
            // message, and returns true only when Yes is chosen. The supervisor callback passes
            // its argument and this form to FrmSupervisorPin.Require.
            _surface = new DepreciationRunWpfSurface(AppSettings2.Default.CurrentUserID, canEdit, canDelete,
                supervisor: f => FrmSupervisorPin.Require(f, this),
                confirm: (f, m) => MessageBox.Show(this, m, f,
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes);

            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Cursors are cleared before loading. Any exception from InitializeSurface is
                // logged and reported in an error dialog instead of escaping OnShown.
                UseWaitCursor = false;
                Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, UiStrings.GXU(), Name,
                    suggestedFix: UiStrings.GXu());
                MelroliaDialogs.ErrorFromException(this, UiStrings.GXV(), UiStrings.GXv(), UiStrings.EUm(), ex);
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
            components = new System.ComponentModel.Container();
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1150, 620);
            Name = UiStrings.aFc();
            Text = UiStrings.GXW();
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
        }

        private void FrmDepreciationRun_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Child is cleared before Dispose so the surface is detached from the host. The null
            // check makes a second close event do nothing.
            if (_host != null) { _host.Child = null; _host.Dispose(); _host = null; }
        }
    }
}
