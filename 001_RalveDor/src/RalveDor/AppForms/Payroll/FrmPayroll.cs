using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Payroll
{
    /// <summary>
    /// Host form for the Payroll module.
    /// Uses System.Windows.Forms.Integration.ElementHost to embed a WPF UserControl.
    ///
    /// What’s hosted: PayrollWpfSurface (WPF UserControl).
    /// How it works:  ElementHost is a WinForms control that hosts a WPF element.
    ///   We add it to XtraForm.Controls and set its Child to our WPF surface.
    /// </summary>
    public sealed class FrmPayroll : DevExpress.XtraEditors.XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;
        private PayrollWpfSurface _surface;

        public FrmPayroll()
        {
            // ── Form identity ──────────────────────────────────────
            this.Text               = Localization2.UiStrings.aFK();
            this.Name               = Localization2.UiStrings.aFj();
            this.StartPosition      = FormStartPosition.CenterScreen;
            this.WindowState        = FormWindowState.Normal;
            // Arabic / RTL
            this.RightToLeft        = RightToLeft.Yes;
            // Mirroring the layout only takes effect because RightToLeft is set to Yes above.
            this.RightToLeftLayout  = true;
            this.ClientSize         = new Size(1260, 720);
            RalveDor.Models.DaqiqAppIcon.Apply(this);

            // ── ElementHost: WinForms ↔ WPF bridge ─────────────────
            CreateSurface();

            this.FormClosed += OnFormClosed;
        }

        private void CreateSurface()
        {
            _surface = new PayrollWpfSurface();
            _host    = new System.Windows.Forms.Integration.ElementHost
            {
                Dock  = DockStyle.Fill,
                Child = _surface
            };
            // With Dock Fill the host takes the whole 1260×720 client area.
            this.Controls.Add(_host);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs after base.OnShown so the data loads once the window is on screen rather than
            // during construction.
            _surface?.LoadData();
        }

        // ── Teardown: release the hosted WPF surface on close ──────
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (this._host != null)
            {
                // Detaches the WPF surface from the host before the host is disposed.
                this._host.Child = null;
                this._host.Dispose();
                // Clearing the field makes any later pass through this handler skip the teardown.
                this._host = null;
            }
        }
    }
}
