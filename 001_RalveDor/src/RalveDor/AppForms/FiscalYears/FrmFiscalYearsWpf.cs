/*
 * Hosts a WPF fiscal-years surface inside a DevExpress form and supplies the permission checks,
 * dialogs and navigation that the surface calls back into. The permission record is fetched lazily
 * on first use and cached in _pr, so Build, the save, close and revert checks and OnShown all
 * share one lookup. The constructor builds the surface before the form is shown, but the surface
 * is initialized only in OnShown, after the view permission passes. Closing the form detaches the
 * WPF child and disposes the ElementHost.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.FiscalYears
{
    public class FrmFiscalYearsWpf : XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;
        private FiscalYearsWpfSurface _surface;
        public int _intFormState;
        private PermissionRecord _pr;
        private const string PermissionKey = "FrmFiscalYears";

        /// <summary>
        /// Looked up with the same string the constructor uses as the form's Name. If the lookup
        /// returns null, null is stored, so the lookup runs again on each access until one
        /// succeeds.
        /// </summary>
        private PermissionRecord PR => _pr ??= PermissionService.For(Localization2.UiStrings.SN27());

        public FrmFiscalYearsWpf()
        {
            Name = Localization2.UiStrings.SN27();
            Text = Localization2.UiStrings.SN34();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1180, 700);
            WindowState = FormWindowState.Normal;
            Build();
            FormClosed += OnFormClosed;
        }

        /// <summary>
        /// Closing a period is allowed with either the close-period right or the approve right.
        /// </summary>
        private bool CanClosePeriodOrApprove(PermissionRecord f) => f.CanClosePeriod || f.CanApprove;

        /// <summary>
        /// A new fiscal year needs only the add right and gets a plain warning without it. An edit
        /// goes through PermissionUI.EnsureAllowed with the edit right, the supervisor-edit
        /// requirement and this form passed in.
        /// </summary>
        private bool IsFiscalYearSaveAllowed(bool isNew)
        {
            if (isNew)
            {
                if (PR.CanAdd) return true;
                MessageBox.Show(Localization2.UiStrings.MSG14(), Localization2.UiStrings.SN29(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return PermissionUI.EnsureAllowed(PR, r => r.CanEdit, r => r.RequireSupervisorEdit, Localization2.UiStrings.SN30(), Localization2.UiStrings.ModAdd(), this);
        }
        private bool IsFiscalYearClosePeriodAllowed() => PermissionUI.EnsureAllowed(PR, r => CanClosePeriodOrApprove(r), r => r.RequireSupervisorEdit, Localization2.UiStrings.SN32(), Localization2.UiStrings.SN36(), this);
        private bool IsFiscalYearRevertClosePeriodAllowed() => PermissionUI.EnsureAllowed(PR, r => r.CanUnpost, r => r.RequireSupervisorEdit, Localization2.UiStrings.SN31(), Localization2.UiStrings.SN35(), this);

        private void Build()
        {
            // The add and delete flags are fixed at build time, and both are false when no
            // permission record is found. The other arguments are callbacks the surface invokes
            // later: the save, close-period and revert checks, a yes/no confirm, opening the
            // closing workbench and a supervisor PIN prompt.
            _surface = new FiscalYearsWpfSurface(
                global::App.AppSettings2.Default.CurrentUserID,
                PR?.CanAdd == true,
                PR?.CanDelete == true,
                IsFiscalYearSaveAllowed,
                IsFiscalYearClosePeriodAllowed,
                (title, message) =>
                {
                    // The confirmation is modal to this form and counts as true only when Yes is
                    // chosen.
                    return MessageBox.Show(this, message, title,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                },
                OpenClosingWorkbenchForFiscalYear,
                act =>
                {
                    return FrmSupervisorPin.Require(act, this);
                },
                IsFiscalYearRevertClosePeriodAllowed);

            _host = new System.Windows.Forms.Integration.ElementHost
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
                // A missing permission record is treated like a denied view right: the user is
                // warned and the form closes before the surface is initialized.
                if (PR == null || !PR.CanView)
                {
                    MessageBox.Show(Localization2.UiStrings.MSG15(), Localization2.UiStrings.SN29(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                // Clears any wait cursor in both the WinForms and the WPF cursor systems before
                // initializing the surface.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (System.Exception ex)
            {
                // Failures are only logged, so the form stays open.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Localization2.UiStrings.SN40(), Name, null, Localization2.UiStrings.SN41(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Reuses the first open closing-preview child of the MDI parent. Without one, it creates a
        /// new preview as an MDI child. With no MDI parent, it shows a modal instance that is
        /// disposed after it closes. Any failure is logged and reported to the user in an error
        /// box.
        /// </summary>
        private void OpenClosingWorkbenchForFiscalYear(DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                var mdi = MdiParent;
                if (mdi != null && !mdi.IsDisposed)
                {
                    foreach (Form ch in mdi.MdiChildren)
                    {
                        if (ch is RptClosingPreview c && !c.IsDisposed)
                        {
                            c.BringToFront();
                            c.Activate();
                            c.LoadFromFiscalYearPeriod(fyStart, fyEnd, isEmbedded: false);
                            return;
                        }
                    }
                    var nf = new RptClosingPreview();
                    // The period is loaded only after Shown fires, and a preview that has already
                    // been disposed is skipped.
                    nf.Shown += (_, _) =>
                    {
                        if (nf.IsDisposed) return;
                        nf.LoadFromFiscalYearPeriod(fyStart, fyEnd, isEmbedded: false);
                    };
                    nf.MdiParent = mdi;
                    nf.Show();
                    return;
                }

                using var modal = new RptClosingPreview();
                modal.Shown += (_, _) =>
                {
                    if (modal.IsDisposed) return;
                    modal.LoadFromFiscalYearPeriod(fyStart, fyEnd, isEmbedded: false);
                };
                modal.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Localization2.UiStrings.SN28(), Name, null, Localization2.UiStrings.SN42(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(Localization2.UiStrings.SN37(), Localization2.UiStrings.Error(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The WPF child is detached before the host is disposed, and the null check stops
                // a repeated close event from disposing the host twice.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
