/*
 * Builds a WPF campaigns surface and hosts it in this form through an ElementHost, but only after
 * the permission record for PermissionKeyName allows viewing. A shell can call
 * PrepareForShellHosting directly, or OnLoad calls it, and the guard flag means the work runs
 * once. When viewing is denied, no surface is created, and OnShown warns the user and then closes
 * the form. The requested tab index is stored until the surface exists. Closing the form detaches
 * and disposes the host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Input;
using DevExpress.XtraEditors;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using WinForms = System.Windows.Forms;

namespace RalveDor.AppForms.Sharing
{
    public sealed class FrmWhatsAppCampaignsHub : XtraForm, IDaqiqShellHostedForm
    {
        public const string PermissionKeyName = "FrmWhatsAppCampaignsHub";

        private WinForms.Integration.ElementHost _host;
        private WhatsAppCampaignsWpfSurface _surface;
        private PermissionRecord _pr;
        private FormHelpFlyoutService _helpFlyout;
        /// <summary>
        /// Set before the try block, so preparation is not retried even if it threw.
        /// </summary>
        private bool _hostPrepared;
        /// <summary>
        /// Set when the permission record is null or lacks view rights, and acted on later in
        /// OnShown.
        /// </summary>
        private bool _viewDenied;
        /// <summary>
        /// Kept so that a surface created later opens on the last requested tab.
        /// </summary>
        private int _initialTabIndex;

        public FrmWhatsAppCampaignsHub()
            : this(0)
        {
        }

        public FrmWhatsAppCampaignsHub(int initialTabIndex)
        {
            // Clamped to the range 0 to 3, so 7 becomes 3 and -2 becomes 0.
            _initialTabIndex = Math.Max(0, Math.Min(3, initialTabIndex));
            Name = PermissionKeyName;
            Text = "واتساب | حملات التواصل";
            RightToLeft = WinForms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = WinForms.FormStartPosition.Manual;
            ClientSize = new Size(1380, 800);
            WindowState = WinForms.FormWindowState.Normal;
            KeyPreview = true;
            DaqiqAppIcon.Apply(this);
            _helpFlyout = new FormHelpFlyoutService(this);
        }

        public void SelectTab(int tabIndex)
        {
            _initialTabIndex = Math.Max(0, Math.Min(3, tabIndex));
            // Before the surface exists this only stores the index, which InitializeSurface
            // receives later.
            _surface?.SelectTab(_initialTabIndex);
        }

        public void PrepareForShellHosting()
        {
            if (_hostPrepared || IsDisposed)
                return;

            _hostPrepared = true;
            try
            {
                _pr = PermissionService.For(PermissionKeyName);
                // A missing record counts as denied, not as allowed.
                if (_pr == null || !_pr.CanView)
                {
                    _viewDenied = true;
                    return;
                }

                _surface = new WhatsAppCampaignsWpfSurface();
                _surface.HelpRequested += OnHelpRequested;
                _host = new WinForms.Integration.ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
                // The surface is added to the form before it is initialized, and it gets this
                // form, the permission record and the starting tab.
                _surface.InitializeSurface(this, _pr, _initialTabIndex);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so loading continues even if the surface
                // failed to build.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, nameof(FrmWhatsAppCampaignsHub),
                    PermissionKeyName, null, "InitializeSurface", null, null, null, DaqiqErrorSeverity.Error);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Runs before base.OnLoad, so the host is already in place when Load handlers fire,
            // and does nothing if a shell prepared it first.
            PrepareForShellHosting();
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Clears both the WinForms wait cursor and any WPF-wide override cursor.
            UseWaitCursor = false;
            Mouse.OverrideCursor = null;
            if (_viewDenied)
            {
                DaqiqDialogs.Warn(this, DaqiqWpfFormPermissionTexts.NoViewPermission(), "صلاحيات النماذج", null);
                // Close is queued with BeginInvoke instead of being called inside OnShown.
                BeginInvoke(new Action(Close));
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (_host != null)
                {
                    // The WPF child is detached before the host is disposed, and an
                    // already-disposed host is ignored.
                    _host.Child = null;
                    _host.Dispose();
                    _host = null;
                }
            }
            catch (ObjectDisposedException)
            {
            }

            _surface = null;
            base.OnFormClosed(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true consumes F1 and Ctrl+Q, so child controls never see them.
            if (keyData == Keys.F1 || keyData == (Keys.Q | Keys.Control))
            {
                _helpFlyout?.Toggle(BuildHelpContent());
                return true;
            }

            // F5 is consumed only when a surface exists; otherwise it falls through to normal
            // processing.
            if (keyData == Keys.F5 && _surface != null)
            {
                _surface.ReloadActiveTab();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private static HelpFlyoutContent BuildHelpContent()
        {
            // Builds fresh content on every toggle.
            return new HelpFlyoutContent
            {
                Title = "مساعدة واتساب",
                Intro = "عند الحاجة إلى شرح الأزرار أو المصطلحات هنا، يمكنك فتح دليل حملات واتساب الشامل من الأسفل.",
                Topics = new System.Collections.Generic.List<HelpTopicItem>
                {
                    new HelpTopicItem("النام تقويم | حملات", "تفتح دليلاً كاملاً يشرح التقويم والحملات والأهداف والرسائل والتنفيذ ومؤشرات واتساب باسترسال داخل البرنامج."),
                    new HelpTopicItem("تحميل", "تعيد محاكاة الصفحة والقوالب والحملات والأهداف لاختبار الشاشة."),
                    new HelpTopicItem("معالج إنشاء حملة", "ينشئ حملة واتساب وعرضها فوراً دون برمجيات خارجية."),
                    new HelpTopicItem("معالج الاختبار والتنفيذ", "يقدم خطوات اختبار ثم تنفيذ خطوة واحدة فقط."),
                    new HelpTopicItem("قوالب وأسباب", "تعرض محاكاة النصوص والقرارات والاستثناءات.")
                }
            };
        }

        private void OnHelpRequested()
        {
            // Help requested from inside the surface uses the same toggle as F1.
            _helpFlyout?.Toggle(BuildHelpContent());
        }
    }
}
