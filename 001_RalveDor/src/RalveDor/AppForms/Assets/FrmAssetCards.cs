/*
 * Fills a WinForms form with a WPF surface through a docked ElementHost. The surface gets the
 * current user, access flags read from the permission service for the form's Name, and a Yes/No
 * confirmation callback. InitializeComponent runs first so that the permission lookup sees the
 * final Name. Loading waits until OnShown, where a failure is logged and shown rather than thrown.
 * Closing the form detaches and disposes the host.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Localization2;
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Assets
{
    // Native asset-cards form hosting the native WPF AssetCardsWpfSurface.
    public class FrmAssetCards : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>Access key of the asset-disposal menu entry (hidden-style: returns its own name).</summary>
        public const string FormKeyAssetDisposalAccess = nameof(FormKeyAssetDisposalAccess);
        private System.Windows.Forms.Integration.ElementHost _host;
        private AssetCardsWpfSurface _surface;
        private System.ComponentModel.IContainer components;

        public FrmAssetCards()
        {
            InitializeComponent();
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            // Replaces the CenterScreen start position that InitializeComponent set, so the form
            // is no longer centred on open.
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            BuildContent();
            FormClosed += FrmAssetCards_FormClosed;
        }

        private void BuildContent()
        {
            var perm = RalveDor.Permission.PermissionService.For(Name);
            // A null permission record denies both flags. Either add or edit rights grant editing,
            // so an add-only user can still edit cards.
            bool canEdit = perm != null && (perm.CanAdd || perm.CanEdit);
            bool canDelete = perm != null && perm.CanDelete;

            _surface = new AssetCardsWpfSurface(AppSettings2.Default.CurrentUserID, canEdit, canDelete,
                confirm: (f, m) => MessageBox.Show(this, m, f,
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes);

            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
            // This must come after the surface is built, because the guard is handed the surface's
            // Tracker.
            FormKit.WireCloseGuard(this, _surface.Tracker, null);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // The cursors are reset before loading, so the pointer returns to normal even when
                // InitializeSurface throws.
                UseWaitCursor = false;
                Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, UiStrings.GXs(), Name,
                    suggestedFix: UiStrings.GXT());
                MelroliaDialogs.ErrorFromException(this, UiStrings.BVS(), UiStrings.GXt(), UiStrings.EUm(), ex);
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
            ClientSize = new System.Drawing.Size(1180, 640);
            Name = UiStrings.aey();
            Text = UiStrings.BVS();
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
        }

        private void FrmAssetCards_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Clearing Child first detaches the WPF surface before the host is disposed. Nulling
            // the field makes a repeated close event do nothing.
            if (_host != null) { _host.Child = null; _host.Dispose(); _host = null; }
        }
    }
}
