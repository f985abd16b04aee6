/*
 * Hosts the investment-property WPF screen inside a DevExpress WinForms form: the constructor sets
 * up a centred, right-to-left window, builds the WPF surface inside an ElementHost that fills the
 * client area, and hooks the close event to tear that host down. Reload lets code holding the form
 * ask the surface to fetch its data again.
 */
using System.Windows.Forms.Integration;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Assets
{
    public sealed class FrmInvestmentProperty : DevExpress.XtraEditors.XtraForm
    {
        private ElementHost _host;
        private InvestmentPropertyWpfSurface _surface;

        public FrmInvestmentProperty()
        {
            Text = "\u0627\u0644\u0623\u0631\u0627\u0636\u064a \u0648\u0627\u0644\u0639\u0642\u0627\u0631\u0627\u062a \u0627\u0644\u0627\u0633\u062a\u062b\u0645\u0627\u0631\u064a\u0629 \u2014 \u0627\u0644\u0645\u0639\u064a\u0627\u0631 40";
            Name = "frmInvestmentProperty";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            // The WPF grid inside stretches with the host, so this only sets the starting size.
            ClientSize = new System.Drawing.Size(1260, 720);
            MelroliaAppIcon.Apply(this);

            // BuildSurface runs after the right-to-left settings are applied, so the host is added
            // to a form whose layout is already mirrored.
            BuildSurface();

            // フォームを閉じた時、WinForms のホストと WPF サーフェスの接続を明示的に解放する。
            FormClosed += OnFormClosed;
        }

        /// <summary>
        /// ElementHost にホストされた WPF サーフェスを生成し、Form と接続する。
        /// </summary>
        private void BuildSurface()
        {
            // Opens its own DatabaseAccess and runs as the signed-in user.
            _surface = new InvestmentPropertyWpfSurface(currentUserId: global::App.AppSettings2.Default.CurrentUserID);

            _host = new ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
        }

        /// <summary>
        /// 内部の WPF サーフェスの再読込を転送する。
        /// </summary>
        public void Reload()
        {
            // _surface is assigned only in BuildSurface, so it is set once the constructor
            // finishes; load errors inside the surface's Reload are logged there, not thrown here.
            _surface?.Reload();
        }

        private void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The child is cleared before the host is disposed, which detaches the WPF surface
                // first; setting _host to null makes a repeat call skip this block.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
