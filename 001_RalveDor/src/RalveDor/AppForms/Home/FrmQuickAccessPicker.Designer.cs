using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Home
{
    partial class FrmQuickAccessPicker
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.checkedList = new DevExpress.XtraEditors.CheckedListBoxControl();
            this.listBox = new DevExpress.XtraEditors.ListBoxControl();
            this.btnUp = new DevExpress.XtraEditors.SimpleButton();
            this.btnDown = new DevExpress.XtraEditors.SimpleButton();
            this.btnOk = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancel = new DevExpress.XtraEditors.SimpleButton();
            this.btnClearAll = new DevExpress.XtraEditors.SimpleButton();
            this.btnSelectAll = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.checkedList)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.listBox)).BeginInit();
            this.SuspendLayout();

            // checkedList (right side)
            this.checkedList.Location = new System.Drawing.Point(328, 12);
            this.checkedList.Name = "checkedList";
            this.checkedList.Size = new System.Drawing.Size(180, 351);
            this.checkedList.TabIndex = 1;

            // listBox (left side)
            this.listBox.Location = new System.Drawing.Point(12, 12);
            this.listBox.Name = "listBox";
            this.listBox.Size = new System.Drawing.Size(310, 351);
            this.listBox.TabIndex = 0;

            // Move up
            this.btnUp.Location = new System.Drawing.Point(12, 369);
            this.btnUp.Name = "btnUp";
            this.btnUp.Size = new System.Drawing.Size(40, 28);
            this.btnUp.TabIndex = 2;
            this.btnUp.Text = "↑";

            // Move down
            this.btnDown.Location = new System.Drawing.Point(58, 369);
            this.btnDown.Name = "btnDown";
            this.btnDown.Size = new System.Drawing.Size(40, 28);
            this.btnDown.TabIndex = 3;
            this.btnDown.Text = "↓";

            // Select all
            this.btnSelectAll.Location = new System.Drawing.Point(104, 369);
            this.btnSelectAll.Name = "btnSelectAll";
            this.btnSelectAll.Size = new System.Drawing.Size(76, 28);
            this.btnSelectAll.TabIndex = 4;
            this.btnSelectAll.Text = "Select all";

            // Clear all
            this.btnClearAll.Location = new System.Drawing.Point(186, 369);
            this.btnClearAll.Name = "btnClearAll";
            this.btnClearAll.Size = new System.Drawing.Size(130, 28);
            this.btnClearAll.TabIndex = 5;
            this.btnClearAll.Text = "Clear selected";

            // OK / Cancel
            this.btnOk.Location = new System.Drawing.Point(328, 369);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(85, 28);
            this.btnOk.TabIndex = 6;
            this.btnOk.Text = "OK";

            this.btnCancel.Location = new System.Drawing.Point(423, 369);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 28);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";

            // Form
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(520, 409);
            this.Controls.Add(this.listBox);
            this.Controls.Add(this.checkedList);
            this.Controls.Add(this.btnUp);
            this.Controls.Add(this.btnDown);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnClearAll);
            this.Controls.Add(this.btnSelectAll);
            this.Name = "FrmQuickAccessPicker";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Quick Access Toolbar";
            ((System.ComponentModel.ISupportInitialize)(this.checkedList)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.listBox)).EndInit();
            this.ResumeLayout(false);
        }

        private DevExpress.XtraEditors.CheckedListBoxControl checkedList;
        private DevExpress.XtraEditors.ListBoxControl listBox;
        private DevExpress.XtraEditors.SimpleButton btnUp;
        private DevExpress.XtraEditors.SimpleButton btnDown;
        private DevExpress.XtraEditors.SimpleButton btnOk;
        private DevExpress.XtraEditors.SimpleButton btnCancel;
        private DevExpress.XtraEditors.SimpleButton btnClearAll;
        private DevExpress.XtraEditors.SimpleButton btnSelectAll;
    }
}
