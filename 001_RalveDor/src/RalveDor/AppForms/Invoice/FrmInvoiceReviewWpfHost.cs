/*
 * Wraps the WPF invoice review view in a Windows Forms window through an ElementHost, and wires
 * navigation events so that closing the invoice editor reloads the view's data and saving a
 * settlement clears its selection. The constructor builds everything but stores any exception
 * instead of throwing. OnShown reports that failure or a missing view, checks view permission,
 * applies a startup paid-status filter and starts the first load. When the form closes, the host
 * releases and disposes the view container.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Automation;
using DevExpress.XtraEditors;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using ItemCatalog.Views;
using WinFormsForm = System.Windows.Forms.Form;
using WinFormsRightToLeft = System.Windows.Forms.RightToLeft;
using WinFormsFormWindowState = System.Windows.Forms.FormWindowState;
using WinFormsFormStartPosition = System.Windows.Forms.FormStartPosition;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsElementHost = System.Windows.Forms.Integration.ElementHost;
using SystemIOPath = System.IO.Path;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Windows Forms shell that hosts the invoice review WPF surface.
    /// </summary>
    public class FrmInvoiceReviewWpfHost : XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;
        private InvoiceReviewView _surface;
        private string PermissionKey { get { return "FrmInvoice"; } }
        private PermissionRecord _pr;
        /// <summary>
        /// Fills _pr from PermissionService on first use and returns the cached record afterwards.
        /// </summary>
        private PermissionRecord PR { get { return _pr ?? (_pr = PermissionService.For(PermissionKey)); } }
        private Exception _buildFailure;
        /// <summary>
        /// int.MinValue is the marker for no requested filter; SetInitialPaidStatusFilter replaces
        /// it with whatever id it is given.
        /// </summary>
        private int _startupPaidStatusFilter = int.MinValue;

        public FrmInvoiceReviewWpfHost()
        {
            this.Name = "FrmInvoice";
            this.Text = MelroliaContent.DocInvoiceReviewTitle;
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.ClientSize = new System.Drawing.Size(1400, 780);
            this.WindowState = System.Windows.Forms.FormWindowState.Normal;

            MelroliaAppIcon.Apply(this);

            // A failure while creating the view or host is kept in _buildFailure, so the window
            // still opens and OnShown can report it with this form as owner.
            try
            {
                var navigation = new InvoiceReviewNavigationService(this);
                _surface = new InvoiceReviewView(navigation);
                navigation.InvoiceEditorClosed += OnInvoiceEditorClosed;
                navigation.SettlementSaved += OnSettlementSaved;
                _surface.CloseRequested += OnSurfaceCloseRequested;

                _host = new System.Windows.Forms.Integration.ElementHost();
                _host.Dock = System.Windows.Forms.DockStyle.Fill;
                _host.Child = _surface;
                this.Controls.Add(_host);
            }
            catch (Exception ex)
            {
                _buildFailure = ex;
            }

            this.FormClosed += OnFormClosedCore;
        }

        /// <summary>Sets the paid-status filter applied when the grid first loads.</summary>
        public void SetInitialPaidStatusFilter(int statusId)
        {
            _startupPaidStatusFilter = statusId;
            _surface?.SetPendingPaidStatus(statusId);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // With no view there is nothing to show, and a generic build-failed error stands in
            // when no exception was caught. Close is queued with BeginInvoke so it runs after
            // OnShown returns.
            if (_buildFailure != null || _surface == null)
            {
                MelroliaErrorHandling.ShowErrorAlert(
                    _buildFailure ?? new InvalidOperationException(MelroliaContent.DocInvoiceReviewBuildFailed),
                    MelroliaContent.MsgMemberStatusTitle,
                    this,
                    MelroliaErrorCategory.Ui,
                    MelroliaContent.InvoiceTraceSourceShell);
                BeginInvoke(new Action(Close));
                return;
            }

            try
            {
                // Reloads the permission record on every show, replacing any cached value, so the
                // check below uses current rights.
                _pr = PermissionService.For(PermissionKey);
                if (PR == null || !PR.CanView)
                {
                    MessageBox.Show(this,
                        MelroliaContent.MsgNoAccess,
                        MelroliaContent.MsgMemberStatusTitle,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    Close();
                    return;
                }
                _surface?.RefreshPermissions();
                // Apply the explorer bucket before the first load.
                if (_startupPaidStatusFilter != int.MinValue)
                    _surface?.SetPendingPaidStatus(_startupPaidStatusFilter);
                _surface?.InitializeAsync();
            }
            catch (Exception ex)
            {
                // Any exception from the permission check or from starting the first load is
                // reported, and the window is closed through the message queue.
                MelroliaErrorHandling.ShowErrorAlert(ex, MelroliaContent.PrintShellSurfaceFailTitle, this, MelroliaErrorCategory.Ui, MelroliaContent.InvoiceTraceSourceShell);
                BeginInvoke(new Action(Close));
            }
        }

        private void OnInvoiceEditorClosed()
        {
            // Reloads the view's data whenever navigation reports that the invoice editor closed.
            _surface?.RefreshDataAsync();
        }

        private void OnSettlementSaved()
        {
            _surface?.ClearSelectionAsync();
        }

        private void OnSurfaceCloseRequested(object sender, EventArgs e)
        {
            Close();
        }

        private void OnFormClosedCore(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Detaching the WPF child before disposing the ElementHost separates the view from the
            // host; clearing _host keeps a second close from disposing it again.
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }

}
