/*
 * Audits a live WinForms form for layout problems and can save a PNG of it. InspectForm first
 * pumps messages through WaitForIdleLayout so pending layout has run, then picks a scale and walks
 * the visible control tree. The walk collects zero-size, overflow and overlap issues into a
 * DaqiqLayoutAuditResult. An ElementHost with a WPF FrameworkElement child gets a height check by
 * measurement instead of a child walk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Threading;

namespace RalveDor.AppClasses.SystemTools
{
    public sealed class DaqiqLayoutAuditIssue
    {
        public string Category { get; set; }
        public string ControlPath { get; set; }
        public string Description { get; set; }
    }

    public sealed class DaqiqLayoutAuditResult
    {
        public string FormName { get; set; }
        public string FormTitle { get; set; }
        public Rectangle Bounds { get; set; }
        public Rectangle ClientRectangle { get; set; }
        public int DeviceDpi { get; set; }
        public double ScaleFactor { get; set; }
        /// <summary>
        /// For example, a ScaleFactor of 1.25 gives 125.
        /// </summary>
        public int ScalePercent { get { return (int)Math.Round(ScaleFactor * 100.0); } }
        public int VisibleControlCount { get; set; }
        public string ScreenshotPath { get; set; }
        /// <summary>
        /// True only when Issues is empty, so a form with no visible children passes.
        /// </summary>
        public bool Passed { get { return Issues.Count == 0; } }
        public List<DaqiqLayoutAuditIssue> Issues { get; } = new List<DaqiqLayoutAuditIssue>();
    }

    public static class DaqiqLayoutInspector
    {
        private const uint PW_RENDERFULLCONTENT = 2;

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        /// <summary>
        /// A simulatedScale above zero overrides the DPI-based scale; otherwise the scale is
        /// DeviceDpi / 96, so 144 DPI gives 1.5, and 96 is assumed when DeviceDpi is not positive.
        /// A screenshot is taken, and its path stored, only for a non-blank screenshotPath.
        /// </summary>
        public static DaqiqLayoutAuditResult InspectForm(Form form, double simulatedScale = 0.0, string screenshotPath = null)
        {
            if (form == null) throw new ArgumentNullException("form");
            WaitForIdleLayout(form);
            int dpi = form.DeviceDpi > 0 ? form.DeviceDpi : 96;
            double scale = simulatedScale > 0.0 ? simulatedScale : dpi / 96.0;
            var result = new DaqiqLayoutAuditResult
            {
                FormName = form.GetType().Name,
                FormTitle = form.Text ?? string.Empty,
                Bounds = form.Bounds,
                ClientRectangle = form.ClientRectangle,
                DeviceDpi = dpi,
                ScaleFactor = scale
            };
            int visibleCount = 0;
            InspectControlRecursively(form, form.GetType().Name, scale, ref visibleCount, result.Issues);
            result.VisibleControlCount = visibleCount;
            if (!string.IsNullOrWhiteSpace(screenshotPath))
            {
                CaptureScreenshot(form, screenshotPath);
                result.ScreenshotPath = screenshotPath;
            }
            return result;
        }

        /// <summary>
        /// Blocks for at least 30 ms (120 by default). Every 10 ms it pumps WinForms messages and
        /// makes an empty dispatcher call at ContextIdle priority, so queued WPF work of higher
        /// priority runs first; dispatcher errors are ignored. Layout is forced before and after
        /// the wait, and the form is then repainted.
        /// </summary>
        public static void WaitForIdleLayout(Form form, int waitMs = 120)
        {
            if (form == null || form.IsDisposed) return;
            form.PerformLayout();
            var limit = DateTime.UtcNow.AddMilliseconds(Math.Max(30, waitMs));
            while (DateTime.UtcNow < limit)
            {
                Application.DoEvents();
                try { Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.ContextIdle, new Action(() => { })); }
                catch { }
                System.Threading.Thread.Sleep(10);
            }
            if (!form.IsDisposed)
            {
                form.PerformLayout();
                form.Refresh();
            }
        }

        /// <summary>
        /// Counts each visible control and recurses into each accepted child. Paths are built from
        /// Name, or from the type name when Name is blank. Children parked at -1000 or less on
        /// either axis, or whose type name contains "Timer", are skipped along with their subtrees.
        /// </summary>
        private static void InspectControlRecursively(Control control, string parentPath, double scale, ref int visibleCount, List<DaqiqLayoutAuditIssue> issues)
        {
            if (control == null || control.IsDisposed || !control.Visible) return;
            visibleCount++;
            var wpf = control as System.Windows.Forms.Integration.ElementHost;
            if (wpf != null && wpf.Child is System.Windows.FrameworkElement)
            {
                InspectWpfHost(wpf, (System.Windows.FrameworkElement)wpf.Child, parentPath, scale, issues);
                return;
            }
            // The && binds tighter than ||, so the first term needs an AutoScroll
            // ScrollableControl. Any name containing Gridview, Scroll or Panel, in any case, also
            // qualifies. Such containers skip both the overflow check and the overlap check.
            bool intentionalScrollContainer = (control as ScrollableControl) != null && ((ScrollableControl)control).AutoScroll
                || control.Name.IndexOf("Gridview", StringComparison.OrdinalIgnoreCase) >= 0
                || control.Name.IndexOf("GridView", StringComparison.OrdinalIgnoreCase) >= 0
                || control.Name.IndexOf("Scroll", StringComparison.OrdinalIgnoreCase) >= 0
                || control.Name.IndexOf("Panel", StringComparison.OrdinalIgnoreCase) >= 0;
            var visibleChildren = new List<Control>();
            foreach (Control child in control.Controls)
            {
                if (child == null || child.IsDisposed || !child.Visible) continue;
                if (child.Location.X <= -1000 || child.Location.Y <= -1000 || child.GetType().Name.IndexOf("Timer", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                visibleChildren.Add(child);
                string path = parentPath + "/" + (string.IsNullOrWhiteSpace(child.Name) ? child.GetType().Name : child.Name);
                if (child.Width <= 0 || child.Height <= 0)
                {
                    issues.Add(new DaqiqLayoutAuditIssue { Category = "حجم صفر", ControlPath = path, Description = "العنصر ظاهر لكن عرضه أو ارتفاعه صفر: " + child.Size });
                }
                else if (!intentionalScrollContainer && control.ClientSize.Width > 0 && control.ClientSize.Height > 0
                    && (child.Bottom > control.ClientSize.Height + 6 || child.Right > control.ClientSize.Width + 6))
                {
                    issues.Add(new DaqiqLayoutAuditIssue { Category = "خروج من الحاوية", ControlPath = path, Description = string.Format("الحاوية {0}x{1} والعنصر يتجاوز حدودها: {2}", control.ClientSize.Width, control.ClientSize.Height, child.Bounds) });
                }
                InspectControlRecursively(child, path, scale, ref visibleCount, issues);
            }
            // Compares every pair of accepted siblings. Flow and table layout panels are skipped
            // because they arrange their own children. An overlap counts only when the
            // intersection is wider and taller than 6 px.
            if (!intentionalScrollContainer && visibleChildren.Count > 1
                && !(control is FlowLayoutPanel)
                && !(control is TableLayoutPanel))
            {
                for (int i = 0; i < visibleChildren.Count; i++)
                    for (int j = i + 1; j < visibleChildren.Count; j++)
                    {
                        var a = visibleChildren[i]; var b = visibleChildren[j];
                        Rectangle inter = Rectangle.Intersect(a.Bounds, b.Bounds);
                        if (inter.Width > 6 && inter.Height > 6)
                            issues.Add(new DaqiqLayoutAuditIssue { Category = "تداخل عناصر", ControlPath = parentPath + "/" + a.Name + " ↔ " + b.Name,
                                Description = string.Format("تداخل {0}x{1}: {2}={3} و {4}={5}", inter.Width, inter.Height, a.Name, a.Bounds, b.Name, b.Bounds) });
                    }
            }
        }

        /// <summary>
        /// Measures the WPF root at the host width in device-independent units, or 1024 when the
        /// host has no width, with unbounded height. The desired height is then converted back to
        /// pixels. At scale 1.5, with a host height of 300, a desired 220 DIP becomes 330 px, which
        /// exceeds 302 and is reported.
        /// </summary>
        private static void InspectWpfHost(System.Windows.Forms.Integration.ElementHost host, System.Windows.FrameworkElement root, string path, double formScale, List<DaqiqLayoutAuditIssue> issues)
        {
            double dpiScale = GetWpfDpiScale(root, host);
            double measureWidthDip = host.ClientSize.Width > 0 ? host.ClientSize.Width / dpiScale : 1024.0;
            root.Measure(new System.Windows.Size(measureWidthDip, double.PositiveInfinity));
            double desiredHeightPx = Math.Ceiling(root.DesiredSize.Height * dpiScale);
            if (desiredHeightPx > host.ClientSize.Height + 2)
                issues.Add(new DaqiqLayoutAuditIssue { Category = "WPF يحتاج تمرير/تصغير", ControlPath = path + "/" + root.GetType().Name,
                    Description = string.Format("الحاوية {0}px والعنصر يحتاج {1:0.0}px؛ الفرق {2:0.0}px.", host.ClientSize.Height, desiredHeightPx, desiredHeightPx - host.ClientSize.Height) });
        }

        /// <summary>
        /// Uses the vertical device transform of the visual's presentation source. A missing
        /// source, a value at or below 0.1, or any exception falls back to the control's DeviceDpi
        /// / 96, and then to 1.0.
        /// </summary>
        public static double GetWpfDpiScale(System.Windows.Media.Visual visual, System.Windows.Forms.Control fallbackControl = null)
        {
            try
            {
                if (visual != null)
                {
                    var source = System.Windows.PresentationSource.FromVisual(visual);
                    if (source != null && source.CompositionTarget != null)
                    {
                        double value = source.CompositionTarget.TransformToDevice.M22;
                        if (value > 0.1) return value;
                    }
                }
            }
            catch { }
            if (fallbackControl != null && fallbackControl.DeviceDpi > 0) return fallbackControl.DeviceDpi / 96.0;
            return 1.0;
        }

        /// <summary>
        /// Creates the folder if needed, raises and repaints the form, then draws it into a bitmap
        /// of the form's outer size, at least 1x1. If PrintWindow fails, it copies the screen area
        /// at the form's location, which captures whatever lies on top.
        /// </summary>
        public static void CaptureScreenshot(Form form, string filePath)
        {
            if (form == null || form.IsDisposed || string.IsNullOrWhiteSpace(filePath)) return;
            string folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
            form.BringToFront();
            form.Refresh();
            int width = Math.Max(1, form.Width), height = Math.Max(1, form.Height);
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    IntPtr dc = graphics.GetHdc();
                    bool ok = false;
                    // GetHdc locks the Graphics, so the finally must release it before
                    // CopyFromScreen can run.
                    try { ok = PrintWindow(form.Handle, dc, PW_RENDERFULLCONTENT); }
                    finally { graphics.ReleaseHdc(dc); }
                    if (!ok)
                        graphics.CopyFromScreen(form.Location, Point.Empty, form.Size);
                }
                bitmap.Save(filePath, ImageFormat.Png);
            }
        }
    }
}
