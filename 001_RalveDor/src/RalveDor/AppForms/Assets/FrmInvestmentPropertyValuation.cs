/*
 * Hosts a WPF valuation surface inside a DevExpress form through an ElementHost and relays its
 * events. The constructor sets up a right-to-left window, builds the surface for the current user
 * and the optional preselected asset, and registers cleanup for when the form closes. Once the
 * form is shown, a view-permission check can close it again. The surface's close request closes
 * the form, and its save notification is re-raised as this form's ValuationSaved event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using App;
using DevExpress.XtraEditors;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Assets
{
    /// <summary>
    /// WinForms host for the WPF valuation surface.
    /// </summary>
    public sealed class FrmInvestmentPropertyValuation : XtraForm
    {
        private ElementHost _host;
        private InvestmentPropertyValuationWpfSurface _surface;

        /// <summary>
        /// Read only when the surface is built in EnsureControls, so changing it later would have
        /// no effect.
        /// </summary>
        private readonly int? _preselectedAssetId;

        public event EventHandler ValuationSaved;

        public FrmInvestmentPropertyValuation(int? preselectedAssetId = null)
        {
            _preselectedAssetId = preselectedAssetId;

            Text = nameof(FrmInvestmentPropertyValuation);
            Name = nameof(FrmInvestmentPropertyValuation);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new Size(1260, 780);

            MelroliaAppIcon.Apply(this);
            EnsureControls();
            FormClosed += FrmInvestmentPropertyValuation_FormClosed;
        }

        private void EnsureControls()
        {
            // Uses the stored settings user ID when Auth.CurrentUser is null.
            var currentUserId = Auth.CurrentUser?.UserID ?? AppSettings2.Default.CurrentUserID;
            _surface = new InvestmentPropertyValuationWpfSurface(
                service: null,
                properties: null,
                currentUserId: currentUserId,
                preselectedAssetId: _preselectedAssetId);

            _surface.CloseRequested += Surface_CloseRequested;
            _surface.ValuationSaved += Surface_ValuationSaved;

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
            if (!PermissionUI.EnsureCanView(nameof(FrmInvestmentPropertyValuation), this))
            {
                // BeginInvoke defers Close so it runs after OnShown returns rather than during the
                // Shown handling.
                BeginInvoke((Action)Close);
            }
        }

        /// <summary>
        /// Selects a property in the embedded surface.
        /// </summary>
        public void SelectProperty(int assetId) => _surface?.SelectProperty(assetId);

        public void ReloadProperties() => _surface?.ReloadProperties();

        private void FrmInvestmentPropertyValuation_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The WPF child is detached before the host is disposed, and the field is cleared
                // so a repeated close skips this block.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        private void Surface_CloseRequested(object sender, EventArgs e) => Close();

        /// <summary>
        /// Re-raises with this form as sender, so subscribers see the form rather than the surface.
        /// </summary>
        private void Surface_ValuationSaved(object sender, EventArgs e)
            => ValuationSaved?.Invoke(this, EventArgs.Empty);
    }
}
