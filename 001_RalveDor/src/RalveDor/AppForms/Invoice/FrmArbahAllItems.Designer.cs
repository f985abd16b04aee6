namespace RalveDor.AppForms.Invoice
{
    partial class FrmArbahAllItems : FrmTmp
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        public DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraEditors.PanelControl panelControl1;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        public DevExpress.XtraEditors.LabelControl TxtTotal;
        public DevExpress.XtraEditors.LabelControl TxtTotalArbah;
        public DevExpress.XtraEditors.LabelControl TxtTotalCost;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem lya;
        

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);

            if (!RalveDor.Permission.PermissionUI.EnsureCanView(Localization2.UiStrings.aIF(), this))
            {
                BeginInvoke(new System.Action(Close));
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmArbahAllItems));
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.panelControl1 = new DevExpress.XtraEditors.PanelControl();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.TxtTotal = new DevExpress.XtraEditors.LabelControl();
            this.TxtTotalArbah = new DevExpress.XtraEditors.LabelControl();
            this.TxtTotalCost = new DevExpress.XtraEditors.LabelControl();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.lya = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).BeginInit();
            this.PnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).BeginInit();
            this.panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lya)).BeginInit();
            this.SuspendLayout();
            // 
            // PnlMain
            // 
            this.PnlMain.Controls.Add(this.Gc);
            this.PnlMain.Controls.Add(this.panelControl1);
            this.PnlMain.Location = new System.Drawing.Point(0, 45);
            this.PnlMain.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.PnlMain.Size = new System.Drawing.Size(1220, 648);
            // 
            // Gc
            // 
            this.Gc.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Gc.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.Gc.Location = new System.Drawing.Point(2, 2);
            this.Gc.MainView = this.Gv;
            this.Gc.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(1216, 530);
            this.Gc.TabIndex = 0;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Arial", 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font("Arial", 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.DetailHeight = 431;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsEditForm.PopupEditFormWidth = 933;
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // panelControl1
            // 
            this.panelControl1.Controls.Add(this.layoutControl1);
            this.panelControl1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelControl1.Location = new System.Drawing.Point(2, 532);
            this.panelControl1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.panelControl1.Name = "Pnlfoter";
            this.panelControl1.Size = new System.Drawing.Size(1216, 114);
            this.panelControl1.TabIndex = 1;
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.TxtTotal);
            this.layoutControl1.Controls.Add(this.TxtTotalArbah);
            this.layoutControl1.Controls.Add(this.TxtTotalCost);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(2, 2);
            this.layoutControl1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1212, 110);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // TxtTotal
            // 
            this.TxtTotal.Appearance.Font = new System.Drawing.Font("Arial", 18F);
            this.TxtTotal.Appearance.ForeColor = System.Drawing.Color.DimGray;
            this.TxtTotal.Appearance.Options.UseFont = true;
            this.TxtTotal.Appearance.Options.UseForeColor = true;
            this.TxtTotal.Appearance.Options.UseTextOptions = true;
            this.TxtTotal.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtTotal.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtTotal.Location = new System.Drawing.Point(394, 15);
            this.TxtTotal.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.TxtTotal.Name = "lbsh76s";
            this.TxtTotal.Size = new System.Drawing.Size(407, 80);
            this.TxtTotal.StyleController = this.layoutControl1;
            this.TxtTotal.TabIndex = 6;
            // 
            // TxtTotalArbah
            // 
            this.TxtTotalArbah.Appearance.Font = new System.Drawing.Font("Arial", 18F);
            this.TxtTotalArbah.Appearance.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(192)))), ((int)(((byte)(0)))));
            this.TxtTotalArbah.Appearance.Options.UseFont = true;
            this.TxtTotalArbah.Appearance.Options.UseForeColor = true;
            this.TxtTotalArbah.Appearance.Options.UseTextOptions = true;
            this.TxtTotalArbah.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtTotalArbah.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtTotalArbah.Location = new System.Drawing.Point(16, 18);
            this.TxtTotalArbah.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.TxtTotalArbah.Name = "lbsh76aas";
            this.TxtTotalArbah.Size = new System.Drawing.Size(375, 74);
            this.TxtTotalArbah.StyleController = this.layoutControl1;
            this.TxtTotalArbah.TabIndex = 5;
            // 
            // TxtTotalCost
            // 
            this.TxtTotalCost.Appearance.Font = new System.Drawing.Font("Arial", 18F);
            this.TxtTotalCost.Appearance.ForeColor = System.Drawing.Color.OrangeRed;
            this.TxtTotalCost.Appearance.Options.UseFont = true;
            this.TxtTotalCost.Appearance.Options.UseForeColor = true;
            this.TxtTotalCost.Appearance.Options.UseTextOptions = true;
            this.TxtTotalCost.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtTotalCost.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtTotalCost.Location = new System.Drawing.Point(804, 18);
            this.TxtTotalCost.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.TxtTotalCost.Name = "lbsh76asdd";
            this.TxtTotalCost.Size = new System.Drawing.Size(392, 74);
            this.TxtTotalCost.StyleController = this.layoutControl1;
            this.TxtTotalCost.TabIndex = 4;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem2,
            this.lya});
            this.Root.Name = "Root";
            this.Root.Size = new System.Drawing.Size(1212, 110);
            this.Root.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.TxtTotalCost;
            this.layoutControlItem1.Location = new System.Drawing.Point(788, 0);
            this.layoutControlItem1.MinSize = new System.Drawing.Size(78, 21);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(398, 80);
            this.layoutControlItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.TxtTotalArbah;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem2.MinSize = new System.Drawing.Size(78, 21);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(381, 80);
            this.layoutControlItem2.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem2.TextVisible = false;
            // 
            // lya
            // 
            this.lya.Control = this.TxtTotal;
            this.lya.Location = new System.Drawing.Point(381, 0);
            this.lya.MinSize = new System.Drawing.Size(24, 38);
            this.lya.Name = "lya";
            this.lya.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 0);
            this.lya.Size = new System.Drawing.Size(407, 80);
            this.lya.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.lya.TextVisible = false;
            // 
            // FrmArbahAllItems
            // 
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1220, 738);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.IconOptions.SvgImage = ((DevExpress.Utils.Svg.SvgImage)(resources.GetObject("FrmArbahAllItems.IconOptions.SvgImage")));
            this.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.MaximumSize = new System.Drawing.Size(1422, 780);
            this.MinimumSize = new System.Drawing.Size(1200, 600);
            this.Name = "FrmInvoiceDetails";
            this.Text = "تقرير للمقارنة";
            this.Load += new System.EventHandler(this.FrmArbahAllItems_Load);
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).EndInit();
            this.PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).EndInit();
            this.panelControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lya)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
