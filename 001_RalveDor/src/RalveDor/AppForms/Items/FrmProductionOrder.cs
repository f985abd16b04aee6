/*
 * Hosts the production order surface in a WinForms form. The surface receives the current user ID,
 * the add and void permissions stored under this form's Name, and two callbacks that show their
 * dialogs with this form as owner: one for a supervisor PIN and one for a yes/no question. Loading
 * is deferred to OnShown, and the ElementHost is released when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App;
using RalveDor.AppForms.StockAdjustment;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using System.Windows.Forms.Integration;

namespace RalveDor.AppForms.Items
{
    public sealed class FrmProductionOrder : DevExpress.XtraEditors.XtraForm
    {
        private ElementHost _host;
        private ProductionOrderWpfSurface _surface;

        public FrmProductionOrder()
        {
            this.Text = "امر تصنيع";
            // The permission lookup in BuildSurface uses this Name, so it must be set before
            // BuildSurface is called.
            this.Name = "frmProductionOrder";
            this.StartPosition = FormStartPosition.Manual;
            this.WindowState = FormWindowState.Normal;
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.ClientSize = new Size(1200, 640);
            BuildSurface();
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(OnFormClosedRelease);
        }

        private void BuildSurface()
        {
            var p        = PermissionService.For(this.Name);
            // With no permission entry both flags are false, so the surface can neither add nor
            // void orders.
            bool canAdd  = p != null && p.CanAdd;
            bool canVoid = p != null && p.CanVoid;

            this._surface = new ProductionOrderWpfSurface(
                AppSettings2.Default.CurrentUserID,
                canAdd, canVoid,
                RequireSupervisorPin,
                ConfirmQuestion);

            this._host = new ElementHost
            {
                Dock  = System.Windows.Forms.DockStyle.Fill,
                Child = this._surface
            };
            this.Controls.Add(this._host);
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
                    "ProductionOrder.FormShown.Failed", this.Name,
                    sourceService: "RalveDor/AppForms/Items/FrmProductionOrder.cs");
                // After the failure is logged, an error dialog with the exception details is shown
                // and the form stays open.
                WpfNative.DaqiqDialogs.ErrorFromException(this,
                    "أمر تصنيع",
                    "تعذّر تحميل امر تصنيع.",
                    "متابعة",
                    ex);
            }
        }

        private void OnFormClosedRelease(object s, System.Windows.Forms.FormClosedEventArgs ea)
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
            return FrmSupervisorPin.Require(operationLabel, this);
        }

        /// <summary>
        /// Returns true only for Yes; the message box has no Cancel button, so No is the only other
        /// answer.
        /// </summary>
        private bool ConfirmQuestion(string title, string message)
        {
            return MessageBox.Show(
                this, message, title,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
