// Stands in for DevExpress.XtraSplashScreen and DevExpress.XtraWaitForm (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraSplashScreen
{
    public interface IOverlaySplashScreenHandle : IDisposable
    {
        void Close();
    }

    public static class SplashScreenManager
    {
        sealed class OverlayHandle : IOverlaySplashScreenHandle
        {
            readonly Control owner;
            readonly Cursor previous;
            public OverlayHandle(Control owner) { this.owner = owner; previous = owner?.Cursor; if (owner != null) owner.Cursor = Cursors.WaitCursor; }
            public void Close() { if (owner != null && !owner.IsDisposed) owner.Cursor = previous ?? Cursors.Default; }
            public void Dispose() => Close();
        }
        /// <summary>
        /// Only switches the owner to the wait cursor until the handle is closed, unlike
        /// DevExpress, which draws an overlay form over the owner.
        /// </summary>
        public static IOverlaySplashScreenHandle ShowOverlayForm(Control owner) => new OverlayHandle(owner);
        public static void CloseOverlayForm(IOverlaySplashScreenHandle handle) => handle?.Close();
    }
}

namespace DevExpress.XtraWaitForm
{
    public class ProgressPanel : Control
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public bool ShowCaption { get; set; } = true;
        public DevExpress.Utils.AppearanceObject Appearance { get; } = new DevExpress.Utils.AppearanceObject();
        public DevExpress.Utils.AppearanceObject AppearanceCaption { get; } = new DevExpress.Utils.AppearanceObject();
        public DevExpress.Utils.AppearanceObject AppearanceDescription { get; } = new DevExpress.Utils.AppearanceObject();
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, (Caption + "\n" + Description).Trim(), Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
