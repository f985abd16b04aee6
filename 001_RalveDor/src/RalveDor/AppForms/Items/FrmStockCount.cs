/*
 * Hosts the stock count surface in a WinForms form. The surface receives this form as its owner,
 * the current user ID, the add and void permissions stored under the Name frmStockCount, a
 * supervisor PIN callback and a yes/no callback. Before the form closes, the surface can veto the
 * close when a count would be discarded, and on an allowed close it releases its sheet session.
 * The empty FrmStockCount subclass behaves exactly like this host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using System.Windows.Forms.Integration;

namespace RalveDor.AppForms.Items
{
    /// <summary>Stock count form hosting the native WPF surface.</summary>
    public class FrmStockCountWpfHost : DevExpress.XtraEditors.XtraForm
    {
        private ElementHost _host;
        /// <summary>
        /// Internal rather than private, so other code in the assembly can reach the surface.
        /// </summary>
        internal StockCountWpfSurface _surface;

        public FrmStockCountWpfHost()
        {
            this.Text = "الجرد";
            this.Name = "frmStockCount";
            this.StartPosition = FormStartPosition.Manual;
            this.WindowState = FormWindowState.Normal;
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.ClientSize = new Size(1200, 640);

            BuildSurface();
            this.FormClosed += new FormClosedEventHandler(OnFormClosedRelease);
        }

        private void BuildSurface()
        {
            var p = PermissionService.For(this.Name);
            bool canAdd = p != null && p.CanAdd;
            bool canVoid = p != null && p.CanVoid;

            // The form itself is passed as the first argument, along with the two callbacks, so
            // the surface can show dialogs owned by it.
            this._surface = new StockCountWpfSurface(this, App.AppSettings2.Default.CurrentUserID, canAdd, canVoid, RequireSupervisorPin, ConfirmYesNo);
            this._host = new ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = this._surface
            };
            this.Controls.Add(this._host);
            WpfNative.MelroliaUnsavedMark.Bind(this, this._surface.Tracker);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks the surface to confirm discarding the count, except during a Windows shutdown
            // or Task Manager close. A refusal cancels the close.
            if (!e.Cancel && this._surface != null
                && e.CloseReason != CloseReason.WindowsShutDown
                && e.CloseReason != CloseReason.TaskManagerClosing
                && !this._surface.ConfirmDiscardCount(this, "جرد"))
                e.Cancel = true;
            // The sheet session is released only once the close is allowed; it happens before
            // base.OnFormClosing raises the FormClosing event.
            if (!e.Cancel && this._surface != null)
                this._surface.ReleaseSheetSessionBeforeClose();
            base.OnFormClosing(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                this.UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui,
                    "StockCount.FormShown.Failed", this.Name,
                    sourceService: "RalveDor/AppForms/Items/FrmStockCount.cs");
                // After the failure is logged, an error dialog with the exception details is shown
                // and the form stays open.
                WpfNative.DaqiqDialogs.ErrorFromException(this,
                    "الجرد",
                    "تعذّر تحميل الجرد.",
                    "متابعة",
                    ex);
            }
        }

        private void OnFormClosedRelease(object s, FormClosedEventArgs e)
        {
            // The child is detached before the host is disposed, and the field is set to null, so
            // a second call does nothing.
            if (this._host != null)
            {
                this._host.Child = null;
                this._host.Dispose();
                this._host = null;
            }
        }

        private bool RequireSupervisorPin(string operationLabel)
        {
            return RalveDor.AppForms.UserAndLogin.FrmSupervisorPin.Require(operationLabel, this);
        }

        private bool ConfirmYesNo(string title, string message)
        {
            // Uses the app's own dialog with the labels "نعم" (yes) and "لا" (no); the result is
            // true when the first button is chosen.
            return WpfNative.DaqiqDialogs.Confirm(this, title, message, "نعم", "لا", false, false);
        }
    }

    /// <summary>
    /// Adds nothing, so it inherits the Name frmStockCount and the same permissions and behaviour
    /// as the host.
    /// </summary>
    public sealed class FrmStockCount : FrmStockCountWpfHost
    {
    }
}
