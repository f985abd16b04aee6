/*
 * Runs a measurement calculator in a modal, borderless, right-to-left window. It takes a context
 * and hands each approved result to a caller's callback. Run creates MeasureCalculatorWindow,
 * shows it modally and disposes it. The window hosts a MeasureSearchPanel that receives the
 * context, OnApproved and Close. OnApproved forwards a result and closes the window only when
 * asked, so several results can be approved in one session. Without a title bar, the window is
 * moved by dragging a free area of the surface, and Escape closes it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using App.Transfers.Views;
using RalveDor.Models;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Items.Measure
{
    /// <summary>
    /// Measurement calculator flow: WPF surface inside <see cref="MeasureCalculatorWindow"/>.
    /// </summary>
    public sealed class MeasureCalculatorContext
    {
        public int StoreId { get; set; }
        /// <summary>
        /// Defaults apply when the caller passes no context, because the constructor substitutes a
        /// new instance for null.
        /// </summary>
        public int PriceTier { get; set; } = 1;
        public bool ApplySaleRounding { get; set; } = true;
        public bool ReturnDocument { get; set; }
        public int PreselectItemId { get; set; }
        public bool CanApprove { get; set; } = true;
    }

    public sealed class MeasureCalculatorResult
    {
        public int ItemUnitId { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// Nullable, so a result can leave the requested measure unset.
        /// </summary>
        public decimal? RequestedMeasure { get; set; }
        public bool IsMeasureItem { get; set; }
        public string ItemName { get; set; }
        public string UnitName { get; set; }
        public string Barcode { get; set; }
        public decimal SalePrice1 { get; set; }
        public decimal SalePrice2 { get; set; }
        public decimal SalePrice3 { get; set; }
        public decimal SalePrice4 { get; set; }
        public decimal PurPrice { get; set; }
    }

    public sealed class MeasureCalculatorWindow : XtraForm
    {
        public const string PermissionKey = "FrmMeasureCalculator";
        /// <summary>
        /// With HT_CAPTION, this message makes Windows treat a click as a press on the title bar,
        /// which starts a window move.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        private readonly MeasureCalculatorContext _ctx;
        private readonly Action<MeasureCalculatorResult> _onApprove;
        private readonly MeasureSearchPanel _surface;

        private MeasureCalculatorWindow(MeasureCalculatorContext ctx, Action<MeasureCalculatorResult> onApprove)
        {
            _ctx = ctx ?? new MeasureCalculatorContext();
            _onApprove = onApprove;
            Name = "FrmMeasureCalculator";
            Text = "حاسبة المقاسات";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;
            MelroliaAppIcon.Apply(this);

            // DPI-aware size that always fits the working area.
            float scale = DeviceDpi / 96f;
            // The working area comes from the monitor under the cursor. For example, at 144 DPI
            // the scale is 1.5 and the target is 1500x1080. On a 1366x728 working area that gives
            // min(1500, 1342)=1342 by min(1080, 704)=704.
            var wa = Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            var width = Math.Min((int)(1000 * scale), wa.Width - (int)(16 * scale));
            var height = Math.Min((int)(720 * scale), wa.Height - (int)(16 * scale));
            ClientSize = new System.Drawing.Size(width, height);

            _surface = new MeasureSearchPanel(_ctx, OnApproved, Close);
            var host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(host);

            _surface.MouseLeftButtonDown += (_, e) =>
            {
                // Let interactive controls receive their own clicks — only a free
                // area of the surface drags the window.
                for (var element = e.OriginalSource as DependencyObject; element != null; element = VisualTreeHelper.GetParent(element))
                {
                    // The walk goes up the visual tree from the clicked element. If the element or
                    // any ancestor is one of these control types, the click belongs to that
                    // control and no drag starts.
                    if (element is System.Windows.Controls.Primitives.ButtonBase
                        || element is System.Windows.Controls.Primitives.TextBoxBase
                        || element is System.Windows.Controls.ListBox
                        || element is System.Windows.Controls.ComboBox
                        || element is System.Windows.Controls.Primitives.ScrollBar)
                        return;
                }
                // Mouse capture is released first so the simulated caption press can start the
                // system move loop.
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            };

            KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Escape) return;
                // Escape is marked handled so it goes no further than closing the window.
                e.Handled = true;
                Close();
            };

            // Initial focus is set only after the form is shown.
            Shown += (_, __) => _surface.FocusInitial();
        }

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        public static void Run(IWin32Window owner, MeasureCalculatorContext ctx, Action<MeasureCalculatorResult> onApprove)
        {
            // ShowDialog blocks until the window closes and using then disposes it; results reach
            // the caller only through onApprove.
            using (var form = new MeasureCalculatorWindow(ctx, onApprove))
            {
                form.ShowDialog(owner);
            }
        }

        private void OnApproved(MeasureCalculatorResult result, bool close)
        {
            // With a null onApprove, the result is dropped; when close is false, the window stays
            // open for further approvals.
            _onApprove?.Invoke(result);
            if (close) Close();
        }
    }
}
