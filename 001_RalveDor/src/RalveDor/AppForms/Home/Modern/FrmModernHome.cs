/*
 * Hosts the WPF ModernHomeSurface inside a borderless right-to-left WinForms form through an
 * ElementHost. The constructor builds the surface and wires activation, visibility and close
 * events that forward to it. If building fails, the error is logged and a red message label takes
 * the surface's place. User-started closes are refused until AllowClose is called. ReleaseHost,
 * reached on close, on dispose or after a failed build, shuts the surface down and disposes the
 * host once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.Home.Modern;
using RalveDor.Models;

namespace RalveDor.AppForms.Home.Modern
{
    /// <summary>
    /// Contains the new WPF home screen within a WinForms window.
    /// </summary>
    public sealed class FrmModernHome : Form
    {
        private readonly IModernHomeHost _host;
        private ElementHost _elementHost;
        private ModernHomeSurface _surface;
        /// <summary>
        /// Set only by AllowClose; until then OnFormClosing cancels closes started by the user.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Makes ReleaseHost idempotent across the close, dispose and build-failure paths.
        /// </summary>
        private bool _hostReleased;

        public FrmModernHome(IModernHomeHost host)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            _host = host;

            Name = "FrmModernHome";
            Text = "صفحة التاجر الرئيسية";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.None;
            ShowIcon = false;
            BackColor = Color.FromArgb(244, 246, 251);

            // If BuildContent fails, _surface stays null, so the event handlers wired next do
            // nothing.
            BuildContent();
            Activated += FrmModernHome_Activated;
            VisibleChanged += FrmModernHome_VisibleChanged;
            FormClosed += FrmModernHome_FormClosed;
        }

        public static bool CanOpen()
        {
            return FrmHomeWelcome.CanOpen();
        }

        public void AllowClose()
        {
            _allowClose = true;
        }

        public void RefreshAll()
        {
            if (IsDisposed || Disposing || _surface == null) return;
            // From another thread, the call reposts itself through BeginInvoke and repeats the
            // checks on the UI thread. It is dropped when no handle exists, and an
            // InvalidOperationException from BeginInvoke is swallowed.
            if (InvokeRequired)
            {
                if (!IsHandleCreated) return;
                try { BeginInvoke(new Action(RefreshAll)); } catch (InvalidOperationException) { }
                return;
            }

            _surface.RefreshAll();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only CloseReason.UserClosing is blocked; other reasons, such as application exit,
            // always proceed.
            if (e.CloseReason == CloseReason.UserClosing && !_allowClose)
            {
                e.Cancel = true;
                return;
            }

            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The host is released only on explicit disposal, not from a finalizer.
            if (disposing) ReleaseHost();
            base.Dispose(disposing);
        }

        private void BuildContent()
        {
            try
            {
                _surface = new ModernHomeSurface(_host);
                _elementHost = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    BackColor = BackColor,
                    Child = _surface
                };
                Controls.Add(_elementHost);
            }
            catch (Exception ex)
            {
                // Releases any partly built surface or host before the error label is added; the
                // release flag then stops later calls from repeating it.
                ReleaseHost();
                ShowHostError(ex);
            }
        }

        private void ShowHostError(Exception ex)
        {
            // Stays empty if logging fails, in which case the failure only goes to Trace and the
            // message carries no token line.
            string errorToken = string.Empty;
            try
            {
                errorToken = MelroliaErrorHandling.LogException(ex,
                    MelroliaErrorCategory.Ui,
                    "تعذر إنشاء واجهة البيع والشراء العصرية",
                    "FrmModernHome",
                    null,
                    "أعد استخدام شاشة الشعار، وإذا تكرر ذلك فحدّث استقرار الشاشات الحديثة.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error) ?? string.Empty;
            }
            catch (Exception logEx)
            {
                Trace.WriteLine("Failed to log failure while creating a WPF home host: " +
                    logEx.Message);
            }

            string message = "تعذر إنشاء واجهة البيع والشراء العصرية على هذا الجهاز.";
            if (!string.IsNullOrWhiteSpace(errorToken))
                message += Environment.NewLine + "رمز الإصدار: " + errorToken.Trim() + ".";

            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = message,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(185, 28, 28),
                BackColor = BackColor,
                Padding = new Padding(24)
            });
        }

        private void ReleaseHost()
        {
            if (_hostReleased) return;
            _hostReleased = true;
            if (_surface != null)
            {
                _surface.Shutdown();
                _surface = null;
            }
            if (_elementHost != null)
            {
                // The WPF child is detached before the ElementHost is disposed.
                _elementHost.Child = null;
                _elementHost.Dispose();
                _elementHost = null;
            }
        }

        private void FrmModernHome_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Unsubscribes all three handlers before releasing the host.
            Activated -= FrmModernHome_Activated;
            VisibleChanged -= FrmModernHome_VisibleChanged;
            FormClosed -= FrmModernHome_FormClosed;
            ReleaseHost();
        }

        private void FrmModernHome_Activated(object sender, EventArgs e)
        {
            // Activation forwards only while the form is visible.
            if (IsDisposed || Disposing || _surface == null || !Visible) return;
            _surface.OnBecameVisible();
        }

        private void FrmModernHome_VisibleChanged(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing || _surface == null) return;
            // Every visibility change is passed to the surface, and becoming visible also triggers
            // OnBecameVisible.
            _surface.SetHostVisible(Visible);
            if (Visible) _surface.OnBecameVisible();
        }
    }
}
