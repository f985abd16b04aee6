/*
 * Hosts a WPF element inside a DevExpress form through an ElementHost, gated by a permission
 * record, and the subclasses below each supply a permission key, title, surface builder and
 * content loader. The surface is built at most once per open, either early by
 * PrepareForShellHosting or by InitContentOnce from OnLoad and OnShown. Content loading also runs
 * once per open: it is queued on the WPF dispatcher when the host already has a handle, and runs
 * at once otherwise. Load failures are logged and reported in a message box, and the later
 * handlers stay silent once a failure has been reported. Closing disposes the host and clears the
 * load flag, so a reopened instance builds a fresh surface.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.AppForms.Home;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Settings
{
    /// <summary>Base for settings/governance forms; hosts a shared WPF surface.</summary>
    public class SettingsSectionHostBase : XtraForm, IMelroliaShellHostedForm
    {
        /// <summary>
        /// Null until EnsureHostElement docks a surface, and reset to null on close; a non-null
        /// value is what makes building idempotent.
        /// </summary>
        private ElementHost _surfaceHost;
        /// <summary>
        /// Lazily cached by PR, but a null result is not cached, so an empty key or a null lookup
        /// is re-evaluated on every access.
        /// </summary>
        private PermissionRecord _pr;
        /// <summary>
        /// Set before the load is queued or run, so the second call to InitContentOnce (OnLoad,
        /// then OnShown) does not load the content again.
        /// </summary>
        private bool _contentInitialized;
        /// <summary>
        /// Shared by the three catch paths. OnLoad sets it unconditionally, while DeferredDataLoad
        /// and OnShown return early once it is set, so only the first reported failure shows a box.
        /// </summary>
        private bool _initFailureReported;


        /// <summary>
        /// An empty key makes PR null, which InitContentOnce treats as no view right (warning and
        /// close) and PrepareForShellHosting treats as a silent no-op.
        /// </summary>
        protected virtual string PermissionKey { get { return string.Empty; } }
        protected virtual string TitleText { get { return string.Empty; } }

        /// <summary>Build WPF surface.</summary>
        protected virtual System.Windows.UIElement BuildSurface(bool canEdit) { return null; }

        /// <summary>Heavy data/work after the surface is in the visual tree.</summary>
        protected virtual void InitializeSurfaceContent() { }

        protected PermissionRecord PR
        {
            // PermissionService.For is only called for a non-empty key, and a non-null result is
            // reused for the life of the form.
            get { return _pr ?? (_pr = string.IsNullOrEmpty(PermissionKey) ? null : PermissionService.For(PermissionKey)); }
        }

        protected static bool IsInDesignMode
        {
            get
            {
                // The designer is detected first by LicenseManager, then by matching the process
                // name against two UiText values, ignoring case; any exception from the process
                // lookup yields false.
                if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return true;
                try
                {
                    string proc = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                    if (proc.IndexOf(UiText.IJ(), StringComparison.OrdinalIgnoreCase) >= 0 || proc.IndexOf(UiText.FcK(), StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
                catch { }
                return false;
            }
        }

        public SettingsSectionHostBase()
        {
            StartPosition   = FormStartPosition.CenterParent;
            RightToLeft     = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new System.Drawing.Size(1180, 700);
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = false;
            // The icon is skipped in the designer, like every other runtime step in this class.
            if (!IsInDesignMode)
                MelroliaAppIcon.Apply(this);
            // The surface is released when the form closes rather than when it is disposed.
            FormClosed += OnFormClosed;
        }

        /// <summary>Builds the surface once and docks it into the form.</summary>
        private void EnsureHostElement()
        {
            if (_surfaceHost != null) return;

            // Name and Text are set here too because PrepareForShellHosting can reach this path
            // before OnLoad runs.
            Name = PermissionKey;
            Text = TitleText;

            // With no permission record the surface is built read-only.
            bool canEdit = PR != null && PR.CanEdit;
            System.Windows.UIElement surface = BuildSurface(canEdit);
            // A null surface leaves _surfaceHost null, so the next call tries BuildSurface again
            // and InitContentOnce loads the content synchronously.
            if (surface == null) return;

            _surfaceHost = new ElementHost { Dock = DockStyle.Fill, BackColor = MelroliaScreenHostPolicy.PageColor, Child = surface };
            Controls.Add(_surfaceHost);
        }

        /// <summary>
        /// Builds the surface early for shell embedding without loading its content; it does
        /// nothing in the designer, when already built, or without view rights, and shows no
        /// warning.
        /// </summary>
        public void PrepareForShellHosting()
        {
            if (IsInDesignMode) return;
            if (_surfaceHost != null) return;
            if (PR == null || !PR.CanView) return;
            EnsureHostElement();
        }

        /// <summary>
        /// Returns true when the form may proceed. It returns false in the designer, or after
        /// warning the user and closing the form when PR is null or lacks view rights.
        /// </summary>
        private bool InitContentOnce()
        {
            if (IsInDesignMode) return false;

            if (PR == null || !PR.CanView)
            {
                System.Windows.Forms.MessageBox.Show(UiText.gT(), UiText.GW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return false;
            }

            EnsureHostElement();

            if (!_contentInitialized)
            {
                _contentInitialized = true;
                // When the host has a handle and the form is alive, the load is queued at Loaded
                // priority so it runs after the WPF tree is laid out; otherwise
                // InitializeSurfaceContent runs inline and any exception reaches the caller's
                // catch.
                if (_surfaceHost != null && _surfaceHost.IsHandleCreated && !IsDisposed)
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(DeferredDataLoad));
                else
                    InitializeSurfaceContent();
            }

            return true;
        }

        private void DeferredDataLoad()
        {
            // The queued call can run after the form has closed, so it returns without touching
            // the surface.
            if (IsDisposed || Disposing) return;
            try { InitializeSurfaceContent(); }
            catch (Exception ex)
            {
                if (_initFailureReported) return;
                _initFailureReported = true;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.yY(), GetType().Name, null, Messages.MessageTexts.yy() + TitleText, null, null, null, MelroliaErrorSeverity.Error);
                System.Windows.Forms.MessageBox.Show(Messages.MessageTexts.yy() + TitleText + Environment.NewLine + UiText.iTT(), UiText.ak(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (IsInDesignMode) return;

            try
            {
                // These are re-applied because EnsureHostElement returns before setting them when
                // the host already exists.
                Name = PermissionKey;
                Text = TitleText;
                InitContentOnce();
            }
            catch (Exception ex)
            {
                // Set without checking, so a failure here suppresses any box from the deferred
                // load or OnShown.
                _initFailureReported = true;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.yZ(), GetType().Name, null, UiText.hmV() + TitleText, null, null, null, MelroliaErrorSeverity.Error);
                System.Windows.Forms.MessageBox.Show(UiText.hmV() + TitleText + Environment.NewLine + UiText.iTT(), UiText.ak(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (IsInDesignMode) return;
            try
            {
                // When content was already initialized in OnLoad, this call only repeats the
                // permission check, and EnsureHostElement returns immediately.
                if (!InitContentOnce()) return;
                UseWaitCursor = false;
                // The WinForms and WPF wait cursors are both cleared, because the surface can set
                // either.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                if (_initFailureReported) return;
                _initFailureReported = true;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.yz(), Name, null, Messages.MessageTexts.yy() + TitleText, null, null, null, MelroliaErrorSeverity.Error);
                System.Windows.Forms.MessageBox.Show(Messages.MessageTexts.yy() + TitleText + Environment.NewLine + UiText.iTT(), UiText.ak(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnFormClosed(object s, FormClosedEventArgs e)
        {
            if (_surfaceHost != null)
            {
                // The child is detached before the host is disposed, and then the load flag is
                // cleared so a later open builds and loads a new surface.
                _surfaceHost.Child = null;
                _surfaceHost.Dispose();
                _surfaceHost = null;
            }
            _contentInitialized = false;
        }
    }

    #region ── Section hosts ──

    /// <summary>
    /// Each host below stores the surface it builds, so InitializeSurfaceContent, which always runs
    /// after BuildSurface through EnsureHostElement, can call InitializeSurface on it.
    /// </summary>
    public class FrmPostingRulesWpfHost : SettingsSectionHostBase
    {
        private PostingRulesWpfSurface _surface;

        protected override string PermissionKey { get { return UiText.aex(); } }
        protected override string TitleText { get { return UiText.aeY(); } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // The current user id is read from application settings when the surface is built, and
            // the form and the surface's Tracker are passed to FormKit.WireCloseGuard.
            _surface = new PostingRulesWpfSurface(global::App.AppSettings2.Default.CurrentUserID, canEdit, null);
            WpfNative.FormKit.WireCloseGuard(this, _surface.Tracker, null);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }

    public class FrmCashFlowRulesWpfHost : SettingsSectionHostBase
    {
        private CashFlow.CashFlowRulesWpfSurface _surface;

        protected override string PermissionKey { get { return UiText.ahd(); } }
        protected override string TitleText { get { return UiText.ed(); } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            _surface = new CashFlow.CashFlowRulesWpfSurface(canEdit, null);
            WpfNative.FormKit.WireCloseGuard(this, _surface.Tracker, null);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }

    public class FrmPosTerminalsWpfHost : SettingsSectionHostBase
    {
        private Invoice.PosTerminalsWpfSurface _surface;

        protected override string PermissionKey { get { return UiText.agi(); } }
        protected override string TitleText { get { return UiText.aQs(); } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // Add and delete rights are passed separately from canEdit, and each is false when no
            // permission record exists.
            _surface = new Invoice.PosTerminalsWpfSurface(canEdit, PR != null && PR.CanAdd, PR != null && PR.CanDelete, null);
            WpfNative.FormKit.WireCloseGuard(this, _surface.Tracker, null);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }

    public class FrmAssetDisposalWpfHost : SettingsSectionHostBase
    {
        private Assets.AssetDisposalWpfSurface _surface;

        protected override string PermissionKey { get { return UiText.aFe(); } }
        protected override string TitleText { get { return Messages.MessageTexts.fg(); } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // Instead of a close guard, this surface receives ShowYesNo as its confirmation
            // callback.
            _surface = new Assets.AssetDisposalWpfSurface(global::App.AppSettings2.Default.CurrentUserID, canEdit, ShowYesNo);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }

        /// <summary>
        /// The box is owned by this form, and only a Yes answer returns true.
        /// </summary>
        private bool ShowYesNo(string title, string message)
        {
            return System.Windows.Forms.MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }

    public class FrmPaymentCardsWpfHost : SettingsSectionHostBase
    {
        private Invoice.PaymentCardsWpfSurface _surface;

        protected override string PermissionKey { get { return UiText.agq(); } }
        protected override string TitleText { get { return UiText.anr(); } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            _surface = new Invoice.PaymentCardsWpfSurface(canEdit, null);
            WpfNative.FormKit.WireCloseGuard(this, _surface.Tracker, null);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }

    public class FrmUserSessionsWpfHost : SettingsSectionHostBase
    {
        private UserSessionsWpfSurface _surface;

        protected override string PermissionKey { get { return UiText.ain(); } }
        protected override string TitleText     { get { return UiText.aiO(); } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // canEdit is ignored, so the surface is built the same for read-only and editing
            // users.
            _surface = new UserSessionsWpfSurface();
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }

    public class FrmCentralUsersWpfHost : SettingsSectionHostBase
    {
        private CentralUsersWpfSurface _surface;

        protected override string PermissionKey { get { return UiText.aim(); } }
        protected override string TitleText     { get { return UiText.aiN(); } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // The edit right is passed on to the surface.
            _surface = new CentralUsersWpfSurface(canEdit);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }

    public class FrmShortcutsGuideWpfHost : SettingsSectionHostBase
    {
        private WpfNative.ShortcutsGuideWpfSurface _surface;

        protected override string PermissionKey { get { return UiText.ait(); } }
        protected override string TitleText     { get { return UiText.aiU(); } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // canEdit is ignored here as well.
            _surface = new WpfNative.ShortcutsGuideWpfSurface();
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }

    public class FrmPrepOrdersWpfHost : SettingsSectionHostBase
    {
        private Invoice.PrepOrdersWpfSurface _surface;

        protected override string PermissionKey { get { return UiText.agj(); } }
        protected override string TitleText     { get { return UiText.agK(); } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // The current user id and the edit right are passed in at build time.
            _surface = new Invoice.PrepOrdersWpfSurface(global::App.AppSettings2.Default.CurrentUserID, canEdit);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }

    #endregion
}
