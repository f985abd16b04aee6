/*
 * Hosts a WPF review view inside a Windows Forms window, with an ElementHost filling the form's
 * client area. The constructor builds the view and its navigation service, reloads the view
 * whenever an editor opened through that service closes, and closes the form when the view asks.
 * If construction fails, the error is logged, the user is alerted, and the form still opens empty.
 * When the form is shown, it checks view permission before loading the view, Ctrl+Q toggles a help
 * flyout, and closing the form disposes the host and flyout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using ItemCatalog.Views;

namespace RalveDor.AppForms._Regs
{
    public class FrmRegsWpfHost : XtraForm
    {
        private ElementHost _host;
        private RegReviewView _surface;
        private PermissionRecord _pr;
        private FormHelpFlyoutService _helpFlyout;
        private const string PermissionKey = "FrmRegs";

        /// <summary>
        /// Fetches the permission record on first use and caches it; while the lookup returns null,
        /// each access queries again.
        /// </summary>
        private PermissionRecord PR =>
            _pr ?? (_pr = PermissionService.For(PermissionKey));

        public FrmRegsWpfHost()
        {
            Name = PermissionKey;
            Text = "سجلات";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1400, 780);
            WindowState = FormWindowState.Normal;
            KeyPreview = true;
            MelroliaAppIcon.Apply(this);
            _helpFlyout = new FormHelpFlyoutService(this);

            try
            {
                var nav = new RegReviewNavigationService(this);
                _surface = new RegReviewView(nav);
                // The reload task is started but not awaited, so the editor-closed handler returns
                // at once.
                nav.RegEditorClosed += () => _surface?.ReloadAsync();
                _surface.CloseRequested += OnWpfCloseRequested;
                // Placed after the view exists so the host gets a real child; docking to Fill
                // makes it resize with the form.
                _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
                Controls.Add(_host);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "FrmRegsWpfHost_Constructor",
                    PermissionKey,
                    null,
                    "خطأ في فتح شاشة سجلات التسجيل كاملة",
                    null, null, null,
                    MelroliaErrorSeverity.Error);
                // After a failure here, _host and possibly _surface stay null, which is why
                // OnShown and OnFormClosed guard them.
                ClsMain.Instance.ShowErrorAlert("خطأ في فتح شاشة سجلات التسجيل كاملة");
            }

            FormClosed += OnFormClosed;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // An exact match, so Ctrl+Shift+Q or Ctrl+Alt+Q pass through; returning true stops the
            // key from reaching the hosted view.
            if (keyData == (Keys.Control | Keys.Q))
            {
                _helpFlyout?.Toggle(BuildHelpFlyoutContent());
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Only Ctrl+Q is handled in this form; the topics are display text for the flyout.
        /// </summary>
        private static HelpFlyoutContent BuildHelpFlyoutContent()
        {
            return new HelpFlyoutContent
            {
                Title = "مساعدة الشاشة",
                Intro = "استخدم الأزرار السريعة في الشريط العلوي لتنفيذ العمليات المتاحة حسب الصلاحيات.",
                Topics = new List<HelpTopicItem>
                {
                    new HelpTopicItem("Esc", "غلق النافذة الحالية."),
                    new HelpTopicItem("Ctrl + N", "إضافة تسجيل طالب جديد."),
                    new HelpTopicItem("Ctrl + R", "تحديث قائمة السجلات."),
                    new HelpTopicItem("Ctrl + Q", "فتح / إغلاق قائمة المساعدة السريعة."),
                    new HelpTopicItem("Ctrl + 1", "استدعاء جلسة مراجعة بالبحث بالهوية."),
                    new HelpTopicItem("Ctrl + F", "البحث في قائمة السجلات."),
                    new HelpTopicItem("Alt + F4", "غلق النافذة الحالية.")
                }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Replaces any cached record with a fresh lookup, so permission changes made after
                // construction apply.
                _pr = PermissionService.For(PermissionKey);
                if (PR == null || !PR.CanView)
                {
                    MelroliaDialogs.Warn(this, "لا تملك صلاحية فتح سجلات التسجيل.", "صلاحيات", null);
                    // Closing from OnShown, then returning, keeps the view from loading any data
                    // for a user without view rights.
                    Close();
                    return;
                }

                _surface?.LoadPermissions();
                // Not awaited, so the catch below covers only exceptions thrown before its first
                // asynchronous wait.
                _surface?.InitializeAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "FrmRegsWpfHost_OnShown",
                    PermissionKey,
                    null,
                    "خطأ في تحميل بيانات شاشة سجلات التسجيل كاملة",
                    null, null, null,
                    MelroliaErrorSeverity.Error);
            }
        }

        private void OnWpfCloseRequested(object sender, EventArgs e) => Close();

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // Detaches the WPF view before disposing the host, releasing the host's hold on
                // it.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }

            try
            {
                _helpFlyout?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
            // Cleared even if disposal threw, so a later Ctrl+Q becomes a no-op instead of
            // touching a disposed flyout.
            _helpFlyout = null;
        }
    }
}
