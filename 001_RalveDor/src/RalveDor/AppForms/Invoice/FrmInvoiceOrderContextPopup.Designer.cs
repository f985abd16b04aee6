using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;

namespace RalveDor.AppForms.Invoice
{
    partial class FrmInvoiceOrderContextPopup
    {
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraEditors.PanelControl pnlHeader;
        private DevExpress.XtraEditors.LabelControl lblTitle;
        private DevExpress.XtraEditors.LabelControl lblSub;
        private DevExpress.XtraEditors.PanelControl pnlOrderBody;
        private System.Windows.Forms.TableLayoutPanel tblOrder;
        private DevExpress.XtraEditors.LabelControl lblModeCaption;
        private DevExpress.XtraEditors.LabelControl lblDailyNoCaption;
        private DevExpress.XtraEditors.LabelControl lblTableCaption;
        private DevExpress.XtraEditors.LabelControl lblCustomerCaption;
        private DevExpress.XtraEditors.LabelControl lblPhoneCaption;
        private DevExpress.XtraEditors.LabelControl lblAddressCaption;
        private DevExpress.XtraEditors.LabelControl lblNotesCaption;
        private DevExpress.XtraEditors.PanelControl hostMode;
        private DevExpress.XtraEditors.PanelControl hostDailyNo;
        private DevExpress.XtraEditors.PanelControl hostTableNo;
        private DevExpress.XtraEditors.PanelControl hostCustomer;
        private DevExpress.XtraEditors.PanelControl hostPhone;
        private DevExpress.XtraEditors.PanelControl hostAddress;
        private DevExpress.XtraEditors.PanelControl hostNotes;
        private DevExpress.XtraEditors.ComboBoxEdit cboMode;
        private DevExpress.XtraEditors.SpinEdit spDailyNo;
        private DevExpress.XtraEditors.SpinEdit spTableNo;
        private DevExpress.XtraEditors.TextEdit txtCustomer;
        private DevExpress.XtraEditors.TextEdit txtPhone;
        private DevExpress.XtraEditors.MemoEdit memAddress;
        private DevExpress.XtraEditors.MemoEdit memNotes;
        private DevExpress.XtraEditors.PanelControl pnlBatchBody;
        private DevExpress.XtraEditors.PanelControl pnlBatchSummary;
        private DevExpress.XtraEditors.LabelControl lblBatchItemTitle;
        private DevExpress.XtraEditors.LabelControl lblBatchStats;
        private DevExpress.XtraGrid.GridControl gcBatch;
        private DevExpress.XtraGrid.Views.Grid.GridView gvBatch;
        private DevExpress.XtraEditors.PanelControl pnlFooter;
        private DevExpress.XtraEditors.LabelControl lblFooterHint;
        private DevExpress.XtraEditors.SimpleButton btnOk;
        private DevExpress.XtraEditors.SimpleButton btnCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pnlHeader = new DevExpress.XtraEditors.PanelControl();
            this.lblSub = new DevExpress.XtraEditors.LabelControl();
            this.lblTitle = new DevExpress.XtraEditors.LabelControl();
            this.pnlOrderBody = new DevExpress.XtraEditors.PanelControl();
            this.tblOrder = new System.Windows.Forms.TableLayoutPanel();
            this.hostNotes = new DevExpress.XtraEditors.PanelControl();
            this.memNotes = new DevExpress.XtraEditors.MemoEdit();
            this.lblNotesCaption = new DevExpress.XtraEditors.LabelControl();
            this.hostAddress = new DevExpress.XtraEditors.PanelControl();
            this.memAddress = new DevExpress.XtraEditors.MemoEdit();
            this.lblAddressCaption = new DevExpress.XtraEditors.LabelControl();
            this.hostPhone = new DevExpress.XtraEditors.PanelControl();
            this.txtPhone = new DevExpress.XtraEditors.TextEdit();
            this.lblPhoneCaption = new DevExpress.XtraEditors.LabelControl();
            this.hostCustomer = new DevExpress.XtraEditors.PanelControl();
            this.txtCustomer = new DevExpress.XtraEditors.TextEdit();
            this.lblCustomerCaption = new DevExpress.XtraEditors.LabelControl();
            this.hostTableNo = new DevExpress.XtraEditors.PanelControl();
            this.spTableNo = new DevExpress.XtraEditors.SpinEdit();
            this.lblTableCaption = new DevExpress.XtraEditors.LabelControl();
            this.hostDailyNo = new DevExpress.XtraEditors.PanelControl();
            this.spDailyNo = new DevExpress.XtraEditors.SpinEdit();
            this.lblDailyNoCaption = new DevExpress.XtraEditors.LabelControl();
            this.hostMode = new DevExpress.XtraEditors.PanelControl();
            this.cboMode = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblModeCaption = new DevExpress.XtraEditors.LabelControl();
            this.pnlBatchBody = new DevExpress.XtraEditors.PanelControl();
            this.gcBatch = new DevExpress.XtraGrid.GridControl();
            this.gvBatch = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.pnlBatchSummary = new DevExpress.XtraEditors.PanelControl();
            this.lblBatchStats = new DevExpress.XtraEditors.LabelControl();
            this.lblBatchItemTitle = new DevExpress.XtraEditors.LabelControl();
            this.pnlFooter = new DevExpress.XtraEditors.PanelControl();
            this.lblFooterHint = new DevExpress.XtraEditors.LabelControl();
            this.btnCancel = new DevExpress.XtraEditors.SimpleButton();
            this.btnOk = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).BeginInit();
            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlOrderBody)).BeginInit();
            this.pnlOrderBody.SuspendLayout();
            this.tblOrder.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.hostNotes)).BeginInit();
            this.hostNotes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.memNotes.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostAddress)).BeginInit();
            this.hostAddress.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.memAddress.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostPhone)).BeginInit();
            this.hostPhone.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtPhone.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostCustomer)).BeginInit();
            this.hostCustomer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtCustomer.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostTableNo)).BeginInit();
            this.hostTableNo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spTableNo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostDailyNo)).BeginInit();
            this.hostDailyNo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spDailyNo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostMode)).BeginInit();
            this.hostMode.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboMode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBatchBody)).BeginInit();
            this.pnlBatchBody.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcBatch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvBatch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBatchSummary)).BeginInit();
            this.pnlBatchSummary.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlFooter)).BeginInit();
            this.pnlFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlHeader
            // 
            this.pnlHeader.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.pnlHeader.Appearance.Options.UseBackColor = true;
            this.pnlHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlHeader.Controls.Add(this.lblSub);
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(637, 79);
            this.pnlHeader.TabIndex = 0;
            // 
            // lblSub
            // 
            this.lblSub.Appearance.Font = new System.Drawing.Font("BHoma", 9.25F);
            this.lblSub.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            this.lblSub.Appearance.Options.UseFont = true;
            this.lblSub.Appearance.Options.UseForeColor = true;
            this.lblSub.Appearance.Options.UseTextOptions = true;
            this.lblSub.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblSub.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblSub.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSub.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSub.Location = new System.Drawing.Point(0, 44);
            this.lblSub.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblSub.Name = "lblSub";
            this.lblSub.Padding = new System.Windows.Forms.Padding(14, 0, 14, 8);
            this.lblSub.Size = new System.Drawing.Size(637, 35);
            this.lblSub.TabIndex = 1;
            this.lblSub.Text = "اختر نمط الفاتورة وأدخل بيانات الطلب";
            // 
            // lblTitle
            // 
            this.lblTitle.Appearance.Font = new System.Drawing.Font("BHoma", 13F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.Appearance.Options.UseTextOptions = true;
            this.lblTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblTitle.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitle.Location = new System.Drawing.Point(0, 0);
            this.lblTitle.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Padding = new System.Windows.Forms.Padding(14, 8, 14, 0);
            this.lblTitle.Size = new System.Drawing.Size(637, 44);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "بيانات الطلب";
            // 
            // pnlOrderBody
            // 
            this.pnlOrderBody.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlOrderBody.Controls.Add(this.tblOrder);
            this.pnlOrderBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlOrderBody.Location = new System.Drawing.Point(0, 79);
            this.pnlOrderBody.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlOrderBody.Name = "pnlOrderBody";
            this.pnlOrderBody.Padding = new System.Windows.Forms.Padding(16, 7, 16, 7);
            this.pnlOrderBody.Size = new System.Drawing.Size(637, 335);
            this.pnlOrderBody.TabIndex = 1;
            // 
            // tblOrder
            // 
            this.tblOrder.ColumnCount = 2;
            this.tblOrder.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblOrder.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 165F));
            this.tblOrder.Controls.Add(this.hostNotes, 0, 6);
            this.tblOrder.Controls.Add(this.lblNotesCaption, 1, 6);
            this.tblOrder.Controls.Add(this.hostAddress, 0, 5);
            this.tblOrder.Controls.Add(this.lblAddressCaption, 1, 5);
            this.tblOrder.Controls.Add(this.hostPhone, 0, 4);
            this.tblOrder.Controls.Add(this.lblPhoneCaption, 1, 4);
            this.tblOrder.Controls.Add(this.hostCustomer, 0, 3);
            this.tblOrder.Controls.Add(this.lblCustomerCaption, 1, 3);
            this.tblOrder.Controls.Add(this.hostTableNo, 0, 2);
            this.tblOrder.Controls.Add(this.lblTableCaption, 1, 2);
            this.tblOrder.Controls.Add(this.hostDailyNo, 0, 1);
            this.tblOrder.Controls.Add(this.lblDailyNoCaption, 1, 1);
            this.tblOrder.Controls.Add(this.hostMode, 0, 0);
            this.tblOrder.Controls.Add(this.lblModeCaption, 1, 0);
            this.tblOrder.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tblOrder.Location = new System.Drawing.Point(16, 7);
            this.tblOrder.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tblOrder.Name = "tblOrder";
            this.tblOrder.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.tblOrder.RowCount = 7;
            this.tblOrder.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            this.tblOrder.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            this.tblOrder.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            this.tblOrder.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            this.tblOrder.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            this.tblOrder.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 59F));
            this.tblOrder.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tblOrder.Size = new System.Drawing.Size(605, 321);
            this.tblOrder.TabIndex = 0;
            // 
            // hostNotes
            // 
            this.hostNotes.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.hostNotes.Controls.Add(this.memNotes);
            this.hostNotes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hostNotes.Location = new System.Drawing.Point(3, 276);
            this.hostNotes.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.hostNotes.Name = "hostNotes";
            this.hostNotes.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.hostNotes.Size = new System.Drawing.Size(434, 43);
            this.hostNotes.TabIndex = 13;
            // 
            // memNotes
            // 
            this.memNotes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.memNotes.EditValue = "";
            this.memNotes.Location = new System.Drawing.Point(0, 2);
            this.memNotes.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.memNotes.Name = "memNotes";
            this.memNotes.Properties.Appearance.Font = new System.Drawing.Font("BHoma", 9.75F);
            this.memNotes.Properties.Appearance.Options.UseFont = true;
            this.memNotes.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.memNotes.Size = new System.Drawing.Size(434, 39);
            this.memNotes.TabIndex = 0;
            // 
            // lblNotesCaption
            // 
            this.lblNotesCaption.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblNotesCaption.Appearance.Options.UseFont = true;
            this.lblNotesCaption.Appearance.Options.UseTextOptions = true;
            this.lblNotesCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblNotesCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblNotesCaption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblNotesCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblNotesCaption.Location = new System.Drawing.Point(443, 276);
            this.lblNotesCaption.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblNotesCaption.Name = "lblNotesCaption";
            this.lblNotesCaption.Size = new System.Drawing.Size(159, 43);
            this.lblNotesCaption.TabIndex = 12;
            this.lblNotesCaption.Text = "ملاحظات";
            // 
            // hostAddress
            // 
            this.hostAddress.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.hostAddress.Controls.Add(this.memAddress);
            this.hostAddress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hostAddress.Location = new System.Drawing.Point(3, 217);
            this.hostAddress.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.hostAddress.Name = "hostAddress";
            this.hostAddress.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.hostAddress.Size = new System.Drawing.Size(434, 55);
            this.hostAddress.TabIndex = 11;
            // 
            // memAddress
            // 
            this.memAddress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.memAddress.EditValue = "";
            this.memAddress.Location = new System.Drawing.Point(0, 2);
            this.memAddress.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.memAddress.Name = "memAddress";
            this.memAddress.Properties.Appearance.Font = new System.Drawing.Font("BHoma", 9.75F);
            this.memAddress.Properties.Appearance.Options.UseFont = true;
            this.memAddress.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.memAddress.Size = new System.Drawing.Size(434, 51);
            this.memAddress.TabIndex = 0;
            // 
            // lblAddressCaption
            // 
            this.lblAddressCaption.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblAddressCaption.Appearance.Options.UseFont = true;
            this.lblAddressCaption.Appearance.Options.UseTextOptions = true;
            this.lblAddressCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblAddressCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblAddressCaption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblAddressCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblAddressCaption.Location = new System.Drawing.Point(443, 217);
            this.lblAddressCaption.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblAddressCaption.Name = "lblAddressCaption";
            this.lblAddressCaption.Size = new System.Drawing.Size(159, 55);
            this.lblAddressCaption.TabIndex = 10;
            this.lblAddressCaption.Text = "العنوان";
            // 
            // hostPhone
            // 
            this.hostPhone.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.hostPhone.Controls.Add(this.txtPhone);
            this.hostPhone.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hostPhone.Location = new System.Drawing.Point(3, 174);
            this.hostPhone.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.hostPhone.Name = "hostPhone";
            this.hostPhone.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.hostPhone.Size = new System.Drawing.Size(434, 39);
            this.hostPhone.TabIndex = 9;
            // 
            // txtPhone
            // 
            this.txtPhone.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtPhone.EditValue = "";
            this.txtPhone.Location = new System.Drawing.Point(0, 2);
            this.txtPhone.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.txtPhone.Name = "txtPhone";
            this.txtPhone.Properties.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.txtPhone.Properties.Appearance.Options.UseFont = true;
            this.txtPhone.Properties.Appearance.Options.UseTextOptions = true;
            this.txtPhone.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.txtPhone.Size = new System.Drawing.Size(434, 38);
            this.txtPhone.TabIndex = 0;
            // 
            // lblPhoneCaption
            // 
            this.lblPhoneCaption.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblPhoneCaption.Appearance.Options.UseFont = true;
            this.lblPhoneCaption.Appearance.Options.UseTextOptions = true;
            this.lblPhoneCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblPhoneCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblPhoneCaption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblPhoneCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblPhoneCaption.Location = new System.Drawing.Point(443, 174);
            this.lblPhoneCaption.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblPhoneCaption.Name = "lblPhoneCaption";
            this.lblPhoneCaption.Size = new System.Drawing.Size(159, 39);
            this.lblPhoneCaption.TabIndex = 8;
            this.lblPhoneCaption.Text = "الهاتف";
            // 
            // hostCustomer
            // 
            this.hostCustomer.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.hostCustomer.Controls.Add(this.txtCustomer);
            this.hostCustomer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hostCustomer.Location = new System.Drawing.Point(3, 131);
            this.hostCustomer.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.hostCustomer.Name = "hostCustomer";
            this.hostCustomer.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.hostCustomer.Size = new System.Drawing.Size(434, 39);
            this.hostCustomer.TabIndex = 7;
            // 
            // txtCustomer
            // 
            this.txtCustomer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtCustomer.EditValue = "";
            this.txtCustomer.Location = new System.Drawing.Point(0, 2);
            this.txtCustomer.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.txtCustomer.Name = "txtCustomer";
            this.txtCustomer.Properties.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.txtCustomer.Properties.Appearance.Options.UseFont = true;
            this.txtCustomer.Properties.Appearance.Options.UseTextOptions = true;
            this.txtCustomer.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.txtCustomer.Size = new System.Drawing.Size(434, 38);
            this.txtCustomer.TabIndex = 0;
            // 
            // lblCustomerCaption
            // 
            this.lblCustomerCaption.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblCustomerCaption.Appearance.Options.UseFont = true;
            this.lblCustomerCaption.Appearance.Options.UseTextOptions = true;
            this.lblCustomerCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblCustomerCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblCustomerCaption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCustomerCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblCustomerCaption.Location = new System.Drawing.Point(443, 131);
            this.lblCustomerCaption.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblCustomerCaption.Name = "lblCustomerCaption";
            this.lblCustomerCaption.Size = new System.Drawing.Size(159, 39);
            this.lblCustomerCaption.TabIndex = 6;
            this.lblCustomerCaption.Text = "اسم العميل";
            // 
            // hostTableNo
            // 
            this.hostTableNo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.hostTableNo.Controls.Add(this.spTableNo);
            this.hostTableNo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hostTableNo.Location = new System.Drawing.Point(3, 88);
            this.hostTableNo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.hostTableNo.Name = "hostTableNo";
            this.hostTableNo.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.hostTableNo.Size = new System.Drawing.Size(434, 39);
            this.hostTableNo.TabIndex = 5;
            // 
            // spTableNo
            // 
            this.spTableNo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.spTableNo.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.spTableNo.Location = new System.Drawing.Point(0, 2);
            this.spTableNo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.spTableNo.Name = "spTableNo";
            this.spTableNo.Properties.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.spTableNo.Properties.Appearance.Options.UseFont = true;
            this.spTableNo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.spTableNo.Properties.IsFloatValue = false;
            this.spTableNo.Properties.Mask.EditMask = "N00";
            this.spTableNo.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
            this.spTableNo.Properties.MaxValue = new decimal(new int[] {
            99999,
            0,
            0,
            0});
            this.spTableNo.Size = new System.Drawing.Size(434, 38);
            this.spTableNo.TabIndex = 0;
            // 
            // lblTableCaption
            // 
            this.lblTableCaption.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblTableCaption.Appearance.Options.UseFont = true;
            this.lblTableCaption.Appearance.Options.UseTextOptions = true;
            this.lblTableCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblTableCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblTableCaption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTableCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTableCaption.Location = new System.Drawing.Point(443, 88);
            this.lblTableCaption.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblTableCaption.Name = "lblTableCaption";
            this.lblTableCaption.Size = new System.Drawing.Size(159, 39);
            this.lblTableCaption.TabIndex = 4;
            this.lblTableCaption.Text = "رقم الطاولة";
            // 
            // hostDailyNo
            // 
            this.hostDailyNo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.hostDailyNo.Controls.Add(this.spDailyNo);
            this.hostDailyNo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hostDailyNo.Location = new System.Drawing.Point(3, 45);
            this.hostDailyNo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.hostDailyNo.Name = "hostDailyNo";
            this.hostDailyNo.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.hostDailyNo.Size = new System.Drawing.Size(434, 39);
            this.hostDailyNo.TabIndex = 3;
            // 
            // spDailyNo
            // 
            this.spDailyNo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.spDailyNo.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.spDailyNo.Location = new System.Drawing.Point(0, 2);
            this.spDailyNo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.spDailyNo.Name = "spDailyNo";
            this.spDailyNo.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            this.spDailyNo.Properties.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.spDailyNo.Properties.Appearance.Options.UseFont = true;
            this.spDailyNo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.spDailyNo.Properties.IsFloatValue = false;
            this.spDailyNo.Properties.Mask.EditMask = "N00";
            this.spDailyNo.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
            this.spDailyNo.Properties.NullText = "غير محدد";
            this.spDailyNo.Size = new System.Drawing.Size(434, 38);
            this.spDailyNo.TabIndex = 0;
            // 
            // lblDailyNoCaption
            // 
            this.lblDailyNoCaption.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblDailyNoCaption.Appearance.Options.UseFont = true;
            this.lblDailyNoCaption.Appearance.Options.UseTextOptions = true;
            this.lblDailyNoCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblDailyNoCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblDailyNoCaption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblDailyNoCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblDailyNoCaption.Location = new System.Drawing.Point(443, 45);
            this.lblDailyNoCaption.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblDailyNoCaption.Name = "lblDailyNoCaption";
            this.lblDailyNoCaption.Size = new System.Drawing.Size(159, 39);
            this.lblDailyNoCaption.TabIndex = 2;
            this.lblDailyNoCaption.Text = "رقم الطلب اليومي";
            // 
            // hostMode
            // 
            this.hostMode.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.hostMode.Controls.Add(this.cboMode);
            this.hostMode.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hostMode.Location = new System.Drawing.Point(3, 2);
            this.hostMode.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.hostMode.Name = "hostMode";
            this.hostMode.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.hostMode.Size = new System.Drawing.Size(434, 39);
            this.hostMode.TabIndex = 1;
            // 
            // cboMode
            // 
            this.cboMode.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cboMode.Location = new System.Drawing.Point(0, 2);
            this.cboMode.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.cboMode.Name = "cboMode";
            this.cboMode.Properties.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.cboMode.Properties.Appearance.Options.UseFont = true;
            this.cboMode.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboMode.Properties.Items.AddRange(new object[] {
            "عادي",
            "صالة",
            "فاست فود",
            "توصيل",
            "عرض سعر",
            "طلب شراء"});
            this.cboMode.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.cboMode.Size = new System.Drawing.Size(434, 38);
            this.cboMode.TabIndex = 0;
            this.cboMode.SelectedIndexChanged += new System.EventHandler(this.OnModeChanged);
            // 
            // lblModeCaption
            // 
            this.lblModeCaption.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.lblModeCaption.Appearance.Options.UseFont = true;
            this.lblModeCaption.Appearance.Options.UseTextOptions = true;
            this.lblModeCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblModeCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblModeCaption.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblModeCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblModeCaption.Location = new System.Drawing.Point(443, 2);
            this.lblModeCaption.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblModeCaption.Name = "lblModeCaption";
            this.lblModeCaption.Size = new System.Drawing.Size(159, 39);
            this.lblModeCaption.TabIndex = 0;
            this.lblModeCaption.Text = "نمط الفاتورة";
            // 
            // pnlBatchBody
            // 
            this.pnlBatchBody.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlBatchBody.Controls.Add(this.gcBatch);
            this.pnlBatchBody.Controls.Add(this.pnlBatchSummary);
            this.pnlBatchBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlBatchBody.Location = new System.Drawing.Point(0, 79);
            this.pnlBatchBody.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlBatchBody.Name = "pnlBatchBody";
            this.pnlBatchBody.Padding = new System.Windows.Forms.Padding(16, 7, 16, 7);
            this.pnlBatchBody.Size = new System.Drawing.Size(637, 335);
            this.pnlBatchBody.TabIndex = 2;
            this.pnlBatchBody.Visible = false;
            // 
            // gcBatch
            // 
            this.gcBatch.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcBatch.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gcBatch.Location = new System.Drawing.Point(16, 96);
            this.gcBatch.MainView = this.gvBatch;
            this.gcBatch.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gcBatch.Name = "gcBatch";
            this.gcBatch.Size = new System.Drawing.Size(605, 232);
            this.gcBatch.TabIndex = 1;
            this.gcBatch.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvBatch});
            // 
            // gvBatch
            // 
            this.gvBatch.DetailHeight = 288;
            this.gvBatch.GridControl = this.gcBatch;
            this.gvBatch.Name = "gvBatch";
            this.gvBatch.OptionsBehavior.Editable = false;
            this.gvBatch.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gvBatch.OptionsView.ColumnAutoWidth = false;
            this.gvBatch.OptionsView.ShowGroupPanel = false;
            this.gvBatch.OptionsView.ShowIndicator = false;
            // 
            // pnlBatchSummary
            // 
            this.pnlBatchSummary.Appearance.BackColor = System.Drawing.Color.White;
            this.pnlBatchSummary.Appearance.Options.UseBackColor = true;
            this.pnlBatchSummary.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.pnlBatchSummary.Controls.Add(this.lblBatchStats);
            this.pnlBatchSummary.Controls.Add(this.lblBatchItemTitle);
            this.pnlBatchSummary.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlBatchSummary.Location = new System.Drawing.Point(16, 7);
            this.pnlBatchSummary.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlBatchSummary.Name = "pnlBatchSummary";
            this.pnlBatchSummary.Size = new System.Drawing.Size(605, 89);
            this.pnlBatchSummary.TabIndex = 0;
            // 
            // lblBatchStats
            // 
            this.lblBatchStats.Appearance.Font = new System.Drawing.Font("BHoma", 9.25F);
            this.lblBatchStats.Appearance.ForeColor = System.Drawing.Color.FromArgb(75, 85, 99);
            this.lblBatchStats.Appearance.Options.UseFont = true;
            this.lblBatchStats.Appearance.Options.UseForeColor = true;
            this.lblBatchStats.Appearance.Options.UseTextOptions = true;
            this.lblBatchStats.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblBatchStats.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblBatchStats.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblBatchStats.Location = new System.Drawing.Point(2, 35);
            this.lblBatchStats.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblBatchStats.Name = "lblBatchStats";
            this.lblBatchStats.Padding = new System.Windows.Forms.Padding(10, 2, 10, 7);
            this.lblBatchStats.Size = new System.Drawing.Size(601, 52);
            this.lblBatchStats.TabIndex = 1;
            this.lblBatchStats.Text = "المطلوب: 0 | المحدد: 0 | الإجمالي: 0 | الدفعات: 0 | المنتهي/القريب: 0 | الحالة:" +
    " -";
            // 
            // lblBatchItemTitle
            // 
            this.lblBatchItemTitle.Appearance.Font = new System.Drawing.Font("BHoma", 11F, System.Drawing.FontStyle.Bold);
            this.lblBatchItemTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            this.lblBatchItemTitle.Appearance.Options.UseFont = true;
            this.lblBatchItemTitle.Appearance.Options.UseForeColor = true;
            this.lblBatchItemTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblBatchItemTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblBatchItemTitle.Location = new System.Drawing.Point(2, 2);
            this.lblBatchItemTitle.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblBatchItemTitle.Name = "lblBatchItemTitle";
            this.lblBatchItemTitle.Padding = new System.Windows.Forms.Padding(10, 7, 10, 2);
            this.lblBatchItemTitle.Size = new System.Drawing.Size(601, 33);
            this.lblBatchItemTitle.TabIndex = 0;
            this.lblBatchItemTitle.Text = Localization2.UiStrings.UnavailableValue();
            // 
            // pnlFooter
            // 
            this.pnlFooter.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlFooter.Controls.Add(this.lblFooterHint);
            this.pnlFooter.Controls.Add(this.btnCancel);
            this.pnlFooter.Controls.Add(this.btnOk);
            this.pnlFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlFooter.Location = new System.Drawing.Point(0, 414);
            this.pnlFooter.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Padding = new System.Windows.Forms.Padding(16, 8, 16, 8);
            this.pnlFooter.Size = new System.Drawing.Size(637, 59);
            this.pnlFooter.TabIndex = 3;
            // 
            // lblFooterHint
            // 
            this.lblFooterHint.Appearance.Font = new System.Drawing.Font("BHoma", 9F);
            this.lblFooterHint.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            this.lblFooterHint.Appearance.Options.UseFont = true;
            this.lblFooterHint.Appearance.Options.UseForeColor = true;
            this.lblFooterHint.Appearance.Options.UseTextOptions = true;
            this.lblFooterHint.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblFooterHint.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblFooterHint.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblFooterHint.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblFooterHint.Location = new System.Drawing.Point(16, 8);
            this.lblFooterHint.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblFooterHint.Name = "lblFooterHint";
            this.lblFooterHint.Size = new System.Drawing.Size(329, 43);
            this.lblFooterHint.TabIndex = 2;
            this.lblFooterHint.Text = "بيانات أساسية للطلب الحالي";
            // 
            // btnCancel
            // 
            this.btnCancel.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.btnCancel.Appearance.ForeColor = System.Drawing.Color.FromArgb(55, 65, 81);
            this.btnCancel.Appearance.Options.UseFont = true;
            this.btnCancel.Appearance.Options.UseForeColor = true;
            this.btnCancel.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnCancel.Location = new System.Drawing.Point(345, 8);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(138, 43);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "إلغاء";
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // btnOk
            // 
            this.btnOk.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.btnOk.Appearance.Font = new System.Drawing.Font("BHoma", 10F, System.Drawing.FontStyle.Bold);
            this.btnOk.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnOk.Appearance.Options.UseBackColor = true;
            this.btnOk.Appearance.Options.UseFont = true;
            this.btnOk.Appearance.Options.UseForeColor = true;
            this.btnOk.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnOk.Location = new System.Drawing.Point(483, 8);
            this.btnOk.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(138, 43);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "موافق";
            this.btnOk.Click += new System.EventHandler(this.BtnOk_Click);
            // 
            // FrmInvoiceOrderContextPopup
            // 
            this.Appearance.BackColor = System.Drawing.Color.White;
            this.Appearance.Options.UseBackColor = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(637, 473);
            this.Controls.Add(this.pnlOrderBody);
            this.Controls.Add(this.pnlBatchBody);
            this.Controls.Add(this.pnlFooter);
            this.Controls.Add(this.pnlHeader);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmInvoiceOrderContextPopup";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "بيانات الطلب";
            this.Load += new System.EventHandler(this.FrmInvoiceOrderContextPopup_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FrmInvoiceOrderContextPopup_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).EndInit();
            this.pnlHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlOrderBody)).EndInit();
            this.pnlOrderBody.ResumeLayout(false);
            this.tblOrder.ResumeLayout(false);
            this.tblOrder.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.hostNotes)).EndInit();
            this.hostNotes.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.memNotes.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostAddress)).EndInit();
            this.hostAddress.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.memAddress.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostPhone)).EndInit();
            this.hostPhone.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.txtPhone.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostCustomer)).EndInit();
            this.hostCustomer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.txtCustomer.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostTableNo)).EndInit();
            this.hostTableNo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.spTableNo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostDailyNo)).EndInit();
            this.hostDailyNo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.spDailyNo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.hostMode)).EndInit();
            this.hostMode.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cboMode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBatchBody)).EndInit();
            this.pnlBatchBody.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcBatch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvBatch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBatchSummary)).EndInit();
            this.pnlBatchSummary.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlFooter)).EndInit();
            this.pnlFooter.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
