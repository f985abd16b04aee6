/*
 * Hosts a WPF financial package surface inside a DevExpress WinForms form through an ElementHost,
 * with a right-to-left layout. The surface is initialized only once the form is shown, and a
 * fiscal year is preselected when one was given. On close, the host is detached from the surface
 * and disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Accounts
{
    public sealed class FrmFinancialPackage : XtraForm
    {
        private ElementHost _host;
        private FinancialPackageWpfSurface _surface;
        /// <summary>
        /// Zero, which the parameterless constructor passes, means no preselection, because OnShown
        /// applies only positive ids.
        /// </summary>
        private readonly int _initialFiscalYearId;

        public FrmFinancialPackage() : this(0)
        {
        }

        public FrmFinancialPackage(int fiscalYearId)
        {
            _initialFiscalYearId = fiscalYearId;
            Text = "غلاف القوائم المالية";
            Name = "FrmFinancialPackage";
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new Size(1050, 660);
            MinimumSize = new Size(900, 560);
            _surface = new FinancialPackageWpfSurface();
            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
            FormClosed += OnFormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            try
            {
                // Clears both the WinForms and the WPF wait cursor, so neither stays over the
                // form.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                // Runs before SelectFiscalYear, so the year is chosen on an initialized surface.
                _surface.InitializeSurface();
                if (_initialFiscalYearId > 0)
                {
                    _surface.SelectFiscalYear(_initialFiscalYearId);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed initialization leaves the form
                // open.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "FrmFinancialPackage.OnShown", Name);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // Detaches the surface before the host is disposed, and nulling _host stops a
                // second dispose.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
