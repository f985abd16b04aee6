/*
 * Hosts the WPF lease-contracts surface inside a right-to-left WinForms window. The constructor
 * sets the form's properties, looks up this form's permissions by its Name, builds the surface
 * with the current user's id and those flags, and docks the surface in an ElementHost. Data loads
 * only once the form is shown. When the surface raises CloseRequested the form closes, and
 * FormClosed then tears down the host.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using App;
using RalveDor.AppForms.Leases;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Leases
{
    public sealed class FrmLeaseContracts : XtraForm
    {
        private ElementHost _host;
        private LeaseContractsWpfSurface _surface;

        public FrmLeaseContracts()
        {
            Text = "عقود الإيجار (IFRS 16)";
            // Name must be assigned before BuildUI runs, because BuildUI looks up permissions with
            // it.
            Name = "FrmLeaseContracts";
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new System.Drawing.Size(1260, 720);

            MelroliaAppIcon.Apply(this);
            BuildUI();
            // Clears the host's child before disposing the host, then nulls the field so the null
            // check skips the teardown on any later run.
            FormClosed += (s, e) =>
            {
                if (_host != null)
                {
                    _host.Child = null;
                    _host.Dispose();
                    _host = null;
                }
            };
        }

        private void BuildUI()
        {
            var perm = PermissionService.For(Name);
            // A null permission result leaves every flag false.
            bool canAdd = perm != null && perm.CanAdd;
            bool canEdit = perm != null && perm.CanEdit;
            bool canApprove = perm != null && perm.CanApprove;
            bool canPrint = perm != null && perm.CanPrint;

            _surface = new LeaseContractsWpfSurface(AppSettings2.Default.CurrentUserID, canAdd, canEdit, canApprove, canPrint);
            _surface.CloseRequested += (s, e) => Close();

            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };

            Controls.Add(_host);
        }

        /// <summary>
        /// Data loading waits until the form is shown instead of running in the constructor. An
        /// exception from InitializeSurface is caught here and passed to DaqiqUiGuard.Report with
        /// this form's Name rather than propagating.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                _surface?.InitializeSurface();
            }
            catch (Exception ex)
            {
                Classes.DaqiqUiGuard.Report(
                    ex,
                    "عقود الإيجار",
                    Name,
                    "عرض واجهة عقود الإيجار بالمشروع",
                    MelroliaErrorCategory.Ui,
                    MelroliaErrorSeverity.Error);
            }
        }
    }
}
