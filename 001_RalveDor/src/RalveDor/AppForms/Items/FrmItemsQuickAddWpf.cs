/*
 * Hosts the quick item-add surface inside a WinForms form and passes results back to the item
 * card. The constructor reads the permissions stored under this form's Name, builds the WPF
 * surface and puts it in an ElementHost. It then hooks two events: one that confirms before
 * closing and one that releases the host after closing. The surface is initialised only in
 * OnShown, so a failure there is logged and the form stays open. After the form closes, the caller
 * reads CategoryAdded, ItemAdded and their data properties.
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
    /// <summary>Quick add item form, WPF-integrated.</summary>
    public sealed class FrmItemsQuickAddWpf : DevExpress.XtraEditors.XtraForm
    {
        private ElementHost _host;
        private ItemsQuickAddWpfSurface _surface;
        /// <summary>
        /// Exposes the surface built in BuildSurface, so it is null only if the constructor failed
        /// before that point.
        /// </summary>
        public ItemsQuickAddWpfSurface Surface { get { return _surface; } }
        /// <summary>The form Name its permissions are keyed by.</summary>
        public const string FormName = "frmItemsQuickAddV02";
        /// <summary>Results read by the item card when this form closes (FrmItemsAdd.BtnQuickAddItem_Click).</summary>
        public bool CategoryAdded { get; set; }
        public string AddedCategoryName { get; set; }
        public bool ItemAdded { get; set; }
        public QuickAddedItemData AddedItemData { get; set; }

        /// <summary>The item the quick-add form reports back to the item card.</summary>
        public sealed class QuickAddedItemData
        {
            public string ItemName { get; set; }
            public string ItemNameOriginal { get; set; }
            public string ItemCode { get; set; }
            public int CategoryID { get; set; }
            public int ManufacturerID { get; set; }
            public System.Data.DataTable Brk { get; set; }
            public decimal PriceOld { get; set; }
            public decimal PricePurchase { get; set; }
            public decimal PriceSale { get; set; }
            public decimal PricePurchase1 { get; set; }
            public decimal PriceSale1 { get; set; }
            public decimal PriceSale2 { get; set; }
            public decimal PriceSale3 { get; set; }
            public decimal PriceSale4 { get; set; }
            public bool isMActive { get; set; }
        }
        /// <summary>
        /// The Name must be set before BuildSurface, because the permission lookup inside it uses
        /// this.Name.
        /// </summary>
        public FrmItemsQuickAddWpf()
        {
            this.Text = "اضافة صنف سريعة 02";
            this.Name = "frmItemsQuickAddV02";
            this.StartPosition = FormStartPosition.Manual;
            this.WindowState = FormWindowState.Normal;
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.ClientSize = new Size(1200, 680);

            // The surface is created before the closing handlers are wired, but
            // OnFormClosingConfirm still checks for a null surface.
            BuildSurface();
            this.FormClosing += OnFormClosingConfirm;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(OnFormClosedRelease);
        }

        private void BuildSurface()
        {
            // A null permission entry makes every flag false, so the surface opens with add, edit,
            // price change and cost view all denied.
            var p = PermissionService.For(this.Name);
            bool canAdd = p != null && p.CanAdd;
            bool canEdit = p != null && p.CanEdit;
            bool start = p != null && p.CanChangePrice;
            bool canViewCost = p != null && p.CanViewCost;

            // The third argument is the CanChangePrice flag held in start.
            this._surface = new ItemsQuickAddWpfSurface(canAdd, canEdit, start, canViewCost);
            this._surface.OpeningQuantitiesReady += this.OnOpeningQuantitiesReady;

            this._host = new ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = this._surface
            };

            this.Controls.Add(this._host);
            WpfNative.MelroliaUnsavedMark.Bind(this, this._surface.Tracker);
        }

        /// <summary>
        /// Shows a summary after the surface has created items from the Opening qty column; for
        /// example, three lines produce "Created 3 new item(s)".
        /// </summary>
        private void OnOpeningQuantitiesReady(System.Collections.Generic.List<ItemsQuickAddWpfSurface.OpeningQtyLine> lines)
        {
            if (lines == null || lines.Count == 0) return;
            // The event may arrive while the form is closing, and a dialog owned by a disposed or
            // handle-less form cannot be shown, so the message is skipped.
            if (this.IsDisposed || this.Disposing || !this.IsHandleCreated) return;
            WpfNative.DaqiqDialogs.Info(this, "Opening qty",
                "Created " + lines.Count.ToString("0") + " new item(s) using the Opening qty column." + Environment.NewLine + Environment.NewLine +
                "These rows are new products, not a purchase invoice." + Environment.NewLine +
                "The cost above is for your reference." + Environment.NewLine + Environment.NewLine +
                "To record a purchase invoice with its own cost, open Purchase Order.", null);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Clears any wait cursor still showing on both the WinForms and WPF sides before
                // the surface loads its data.
                this.UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                // The failure is only logged and no message is shown, so the user may see a partly
                // loaded surface.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "Items.QuickAddWpf.FormShown.Failed", this.Name, sourceService: "RalveDor/AppForms/Items/FrmItemsQuickAddWpf.cs");
            }
        }

        private void OnFormClosingConfirm(object s, System.Windows.Forms.FormClosingEventArgs ea)
        {
            // Does nothing if an earlier handler has already cancelled the close, and never blocks
            // a Windows shutdown or a Task Manager close.
            if (ea.Cancel || _surface == null) return;
            if (ea.CloseReason == System.Windows.Forms.CloseReason.WindowsShutDown
                || ea.CloseReason == System.Windows.Forms.CloseReason.TaskManagerClosing) return;

            // Closing during a save or import is always refused with a warning, whatever the
            // unsaved state.
            if (_surface.IsSavingOrImporting)
            {
                ea.Cancel = true;
                WpfNative.DaqiqDialogs.Warn(this, "إضافة صنف سريعة", "يجري الحفظ أو الاستيراد الآن — انتظر اكتمال العملية قبل الإغلاق.", null);
                return;
            }

            // Covers a row the user has started typing that is not counted as an unsaved row;
            // declining the confirmation keeps the form open.
            if (_surface.UnsavedRowCount == 0 && _surface.HasUnsavedEntry)
            {
                if (!WpfNative.DaqiqDialogs.Confirm(this, "إضافة صنف سريعة",
                    "أنت لم تسجل أي صنف بعد، وإذا خرجت ستضيع جميع التفاصيل التي أدخلتها." + Environment.NewLine + Environment.NewLine +
                    "هل تريد الخروج وإلغاء الإدخال الحالي؟",
                    "خروج", "البقاء", false, true))
                { ea.Cancel = true; return; }
            }

            int cnt = _surface.UnsavedRowCount;
            // This check needs a count above zero and the one before it needs zero, so at most one
            // confirmation appears for each close attempt.
            if (cnt > 0)
            {
                if (!WpfNative.DaqiqDialogs.Confirm(this, "إضافة صنف سريعة",
                    "يوجد " + cnt.ToString("0") + " صنف غير مسجل لم يتم حفظه بعد.\r\n\r\nهل تريد الخروج وإلغاء الإدخال الحالي؟",
                    "خروج", "البقاء", false, true))
                { ea.Cancel = true; }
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
    }
}
