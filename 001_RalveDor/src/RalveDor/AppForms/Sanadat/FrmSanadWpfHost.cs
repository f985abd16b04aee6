/*
 * Embeds the WPF SanadReviewControl in a WinForms form through an ElementHost that fills the
 * client area. The constructor wires a navigation service and the control's close request, and if
 * that setup throws it logs the error, alerts the user and closes the form once it loads. When the
 * form is shown, permissions are checked: without view rights it warns and closes, otherwise the
 * control reloads permissions and starts loading. On close, the host is torn down.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using DevExpress.XtraEditors;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Permission;
using RalveDor.Models;
using ItemCatalog.Views;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Sanadat
{
    /// <summary>
    /// فرم WinForms میزبان کنترل WPF مرور اسناد.
    /// </summary>
    public class FrmSanadWpfHost : XtraForm
    {
        private ElementHost _host;
        private SanadReviewControl _surface;
        private RalveDor.Permission.PermissionRecord _pr;

        private const string PermissionKey = "FrmSanad";

        /// <summary>
        /// Looks up permissions on first use and caches them in _pr; OnShown overwrites the cache
        /// with a fresh lookup.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(PermissionKey));

        public FrmSanadWpfHost()
        {
            Name = DaqStrCatalog.SKF_Sanadat_FrmSanad;
            Text = DaqStrCatalog.SKF_Sanadat_Host_Title;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(1400, 780);
            WindowState = FormWindowState.Normal;

            DaqiqAppIcon.Apply(this);

            try
            {
                var nav = new SanadReviewNavigationService(this);
                // Reloads the list when an editor opened from the review control closes, so edits
                // made there show up.
                nav.SanadEditorClosed += OnLegacySanadEditorClosed;
                _surface = new SanadReviewControl(nav);
                _surface.CloseRequested += OnSurfaceCloseRequested;

                _host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui,
                    DaqStrCatalog.SKF_Sanadat_Host_InitError, PermissionKey,
                    null, DaqStrCatalog.SKF_Sanadat_Host_InitError, null, null, null, DaqiqErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert(DaqStrCatalog.SKF_Sanadat_Host_InitError);
                // Close is queued until the form loads rather than called, because the form is
                // still inside its constructor and has no window handle yet.
                Load += (s, e) => BeginInvoke(new Action(Close));
            }

            // Registered outside the try, so cleanup runs even when setup failed and _host is
            // still null.
            FormClosed += OnFormClosedCleanup;
        }

        /// <summary>از فهرست گزارش‌های صورت‌حساب: فیلتر اسناد مرتبط با فاکتور</summary>
        public void SetExternalSettlementFilter(int? settlementInvoiceId, string entrySource = null, string titleSuffix = null)
        {
            // _surface is null if the constructor failed, and then only the title is applied.
            _surface?.ConfigureForSettlement(settlementInvoiceId, entrySource, titleSuffix);
            if (!string.IsNullOrWhiteSpace(titleSuffix))
                Text = titleSuffix;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // بررسی مجوز
                _pr = PermissionService.For(PermissionKey);
                // The fresh lookup just above means this check uses current rights, not a value
                // cached earlier; a null record is treated the same as having no view right.
                if (PR == null || !PR.CanView)
                {
                    DaqiqDialogs.Warn(this, DaqStrCatalog.TitleAccessDenied,
                        DaqStrCatalog.Msg_Sanad_NoViewPermission + Environment.NewLine + DaqStrCatalog.Msg_UseAdminAccount);
                    Close();
                    return;
                }

                _surface?.ReloadPermissions();
                // Permissions are reloaded before initialization so the control loads under the
                // rights just checked.
                _surface?.InitializeAsync();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui,
                    DaqStrCatalog.Msg_Log_FrmSanadWpfHost_OnShown, PermissionKey,
                    null, DaqStrCatalog.SKF_Sanadat_Host_ShowError, null, null, null, DaqiqErrorSeverity.Error);
            }
        }

        private void OnLegacySanadEditorClosed()
        {
            _surface?.RefreshAsync();
        }

        private void OnSurfaceCloseRequested(object sender, EventArgs e)
        {
            Close();
        }

        private void OnFormClosedCleanup(object sender, FormClosedEventArgs e)
        {
            // Clearing Child before Dispose detaches the WPF surface from the host first, and
            // nulling _host makes a second call do nothing.
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
