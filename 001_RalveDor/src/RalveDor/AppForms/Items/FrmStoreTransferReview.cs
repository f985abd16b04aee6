/*
 * Hosts a WPF TransferListView inside a DevExpress XtraForm through an ElementHost, so the
 * transfer review screen runs as a WinForms window. The constructor builds the view with this form
 * and ConfirmDialog, which lets the view ask yes/no questions in dialogs owned by this window. If
 * construction throws, the error is logged and alerted, and the fields can stay null; later
 * members check for that before use. OnShown checks view rights before calling Initialize,
 * LoadTransfersAsync delegates to RefreshAsync, and closing the form shuts the view down and
 * disposes the host.
 */
using App.Transfers.Views;
using DevExpress.XtraEditors;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    public class FrmStoreTransferReviewWpfHost : XtraForm
    {
        /// <summary>
        /// Serves as the form Name, the key looked up in PermissionService and the key passed to
        /// error logging, so changing it changes which rights apply.
        /// </summary>
        private const string PermissionKey = "FrmStoreTransferReview";

        private ElementHost _host;
        private TransferListView _surface;

        public FrmStoreTransferReviewWpfHost()
        {
            Name = PermissionKey;
            Text = "مراجعة طلبات التوريد والتحويل";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(1269, 796);
            WindowState = FormWindowState.Normal;
            RalveDor.Models.DaqiqAppIcon.Apply(this);
            try
            {
                _surface = new TransferListView(this, ConfirmDialog);
                _host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui,
                    "فشل إنشاء واجهة مراجعة التحويل WPF.", PermissionKey, null,
                    "تعذر إنشاء واجهة مراجعة التحويل.", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                RalveDor.Classes.ClsMain.Instance.ShowErrorAlert("تعذر إنشاء واجهة مراجعة التحويل.");
            }
            // Subscribed outside the try, so cleanup still runs when view creation failed; the
            // handler copes with null fields.
            FormClosed += Surface_FormClosed;
        }

        public Task LoadTransfersAsync()
        {
            // When the view was never created or the form is disposed, a completed task is
            // returned, so awaiting callers simply continue.
            if (_surface != null && !IsDisposed)
            {
                return _surface.RefreshAsync(true);
            }
            return Task.CompletedTask;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // The form may already be disposed by the time Shown fires, and setup is skipped
                // then.
                if (IsDisposed || Disposing)
                {
                    return;
                }
                var rights = RalveDor.Permission.PermissionService.For(PermissionKey);
                // A missing rights object and CanView false are both treated as denied: the user
                // is warned and the form closes before the view is initialized.
                if (rights == null || !rights.CanView)
                {
                    MelroliaDialogs.Warn(this,
                        "لا تملك صلاحية عرض هذه الشاشة.",
                        "صلاحية العرض مطلوبة للمتابعة.", null);
                    Close();
                    return;
                }
                // Resets both the WinForms wait cursor and the WPF global cursor override before
                // the view initializes.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface?.Initialize();
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui,
                    "فشل إعداد واجهة مراجعة التحويل بعد العرض.", PermissionKey, null,
                    "تعذر إعداد واجهة مراجعة التحويل.", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "خطأ", "فشل تهيئة الواجهة", "حسناً", ex);
            }
        }

        private bool ConfirmDialog(string message, string title)
        {
            return MelroliaDialogs.Confirm(this, message, title, "نعم", "لا", false, false);
        }

        private void Surface_FormClosed(object sender, FormClosedEventArgs e)
        {
            _surface?.ShutdownView();
            if (_host != null)
            {
                // The child is detached before the host is disposed. Setting _host to null means a
                // repeated call skips this block.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }

    /// <summary>
    /// Adds only the userMode field; all behaviour comes from the host base class.
    /// </summary>
    public sealed class FrmStoreTransferReview : FrmStoreTransferReviewWpfHost
    {
        /// <summary>Set by the main window when it opens this screen (the same field as the other list screens).</summary>
        public int userMode;
        public FrmStoreTransferReview()
        {
        }
    }
}
