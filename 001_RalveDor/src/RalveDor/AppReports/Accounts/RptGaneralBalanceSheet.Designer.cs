namespace RalveDor.AppReports.Accounts
{
    partial class RptGaneralBalanceSheet
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.printableComponentContainer1 = new DevExpress.XtraReports.UI.PrintableComponentContainer();
            this.ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.LblNameAndType = new DevExpress.XtraReports.UI.XRLabel();
            this.PicLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.xrControlStyle1 = new DevExpress.XtraReports.UI.XRControlStyle();
            this.ReportFooter = new DevExpress.XtraReports.UI.ReportFooterBand();
            this.noteLabel = new DevExpress.XtraReports.UI.XRLabel();
            this.LblActivity = new DevExpress.XtraReports.UI.XRLabel();
            this.LblCompany = new DevExpress.XtraReports.UI.XRLabel();
            this.LblAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.LblPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.LblUser = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPageInfo2 = new DevExpress.XtraReports.UI.XRPageInfo();
            this.xrPageInfo1 = new DevExpress.XtraReports.UI.XRPageInfo();
            this.xrLabel5 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel4 = new DevExpress.XtraReports.UI.XRLabel();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            this.TopMargin.HeightF = 29.16667F;
            this.TopMargin.Name = "TopMargin";
            // 
            // BottomMargin
            // 
            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LblUser,
            this.xrPageInfo2,
            this.xrPageInfo1,
            this.xrLabel5,
            this.xrLabel4});
            this.BottomMargin.HeightF = 78.04102F;
            this.BottomMargin.Name = "BottomMargin";
            // 
            // Detail
            // 
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.printableComponentContainer1});
            this.Detail.Name = "Detail";
            // 
            // printableComponentContainer1
            // 
            this.printableComponentContainer1.LocationFloat = new DevExpress.Utils.PointFloat(10.00001F, 0F);
            this.printableComponentContainer1.Name = "printableComponentContainer1";
            this.printableComponentContainer1.SizeF = new System.Drawing.SizeF(765.9998F, 100F);
            // 
            // ReportHeader
            // 
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LblActivity,
            this.LblCompany,
            this.LblAddress,
            this.LblPhone,
            this.LblNameAndType,
            this.PicLogo});
            this.ReportHeader.HeightF = 207.8334F;
            this.ReportHeader.Name = "ReportHeader";
            // 
            // LblNameAndType
            // 
            this.LblNameAndType.BackColor = System.Drawing.Color.Transparent;
            this.LblNameAndType.BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Solid;
            this.LblNameAndType.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.LblNameAndType.Font = new DevExpress.Drawing.DXFont("Arial", 12F);
            this.LblNameAndType.ForeColor = System.Drawing.Color.Black;
            this.LblNameAndType.LocationFloat = new DevExpress.Utils.PointFloat(9.999996F, 132.2501F);
            this.LblNameAndType.Multiline = true;
            this.LblNameAndType.Name = "LblNameAndType";
            this.LblNameAndType.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 22, 0, 0, 100F);
            this.LblNameAndType.SizeF = new System.Drawing.SizeF(765.9998F, 75.58336F);
            this.LblNameAndType.StyleName = "xrControlStyle1";
            this.LblNameAndType.StylePriority.UseBackColor = false;
            this.LblNameAndType.StylePriority.UseBorderDashStyle = false;
            this.LblNameAndType.StylePriority.UseBorders = false;
            this.LblNameAndType.StylePriority.UseFont = false;
            this.LblNameAndType.StylePriority.UseForeColor = false;
            this.LblNameAndType.StylePriority.UsePadding = false;
            this.LblNameAndType.StylePriority.UseTextAlignment = false;
            this.LblNameAndType.Text = "LblNameAndType";
            this.LblNameAndType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // PicLogo
            // 
            this.PicLogo.LocationFloat = new DevExpress.Utils.PointFloat(594.6246F, 10.00001F);
            this.PicLogo.Name = "PicLogo";
            this.PicLogo.SizeF = new System.Drawing.SizeF(181.3751F, 112.25F);
            this.PicLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // xrControlStyle1
            // 
            this.xrControlStyle1.Name = "xrControlStyle1";
            this.xrControlStyle1.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            // 
            // ReportFooter
            // 
            this.ReportFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.noteLabel});
            this.ReportFooter.HeightF = 48.9165F;
            this.ReportFooter.Name = "ReportFooter";
            // 
            // noteLabel
            // 
            this.noteLabel.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.noteLabel.LocationFloat = new DevExpress.Utils.PointFloat(9.999996F, 1F);
            this.noteLabel.Multiline = true;
            this.noteLabel.Name = "noteLabel";
            this.noteLabel.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.noteLabel.SizeF = new System.Drawing.SizeF(765.9996F, 30.29166F);
            this.noteLabel.StylePriority.UseFont = false;
            this.noteLabel.StylePriority.UseTextAlignment = false;
            this.noteLabel.Text = "noteLabel";
            this.noteLabel.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopCenter;
            // 
            // LblActivity
            // 
            this.LblActivity.Font = new DevExpress.Drawing.DXFont("Arial", 14F);
            this.LblActivity.LocationFloat = new DevExpress.Utils.PointFloat(10F, 93.58336F);
            this.LblActivity.Multiline = true;
            this.LblActivity.Name = "LblActivity";
            this.LblActivity.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 100F);
            this.LblActivity.SizeF = new System.Drawing.SizeF(462.8747F, 30.66666F);
            this.LblActivity.StylePriority.UseFont = false;
            this.LblActivity.StylePriority.UsePadding = false;
            this.LblActivity.StylePriority.UseTextAlignment = false;
            this.LblActivity.Text = "LblActivity";
            this.LblActivity.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            // 
            // LblCompany
            // 
            this.LblCompany.Font = new DevExpress.Drawing.DXFont("Arial", 14F);
            this.LblCompany.LocationFloat = new DevExpress.Utils.PointFloat(10F, 9.000015F);
            this.LblCompany.Multiline = true;
            this.LblCompany.Name = "LblCompany";
            this.LblCompany.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 100F);
            this.LblCompany.SizeF = new System.Drawing.SizeF(462.8747F, 23F);
            this.LblCompany.StylePriority.UseFont = false;
            this.LblCompany.StylePriority.UsePadding = false;
            this.LblCompany.StylePriority.UseTextAlignment = false;
            this.LblCompany.Text = "LblCompany";
            this.LblCompany.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblAddress
            // 
            this.LblAddress.Font = new DevExpress.Drawing.DXFont("Arial", 14F);
            this.LblAddress.LocationFloat = new DevExpress.Utils.PointFloat(10F, 38.00001F);
            this.LblAddress.Multiline = true;
            this.LblAddress.Name = "LblAddress";
            this.LblAddress.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 100F);
            this.LblAddress.SizeF = new System.Drawing.SizeF(462.8748F, 23F);
            this.LblAddress.StylePriority.UseFont = false;
            this.LblAddress.StylePriority.UsePadding = false;
            this.LblAddress.StylePriority.UseTextAlignment = false;
            this.LblAddress.Text = "LblAddress";
            this.LblAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblPhone
            // 
            this.LblPhone.Font = new DevExpress.Drawing.DXFont("Arial", 14F);
            this.LblPhone.LocationFloat = new DevExpress.Utils.PointFloat(10F, 66.58334F);
            this.LblPhone.Multiline = true;
            this.LblPhone.Name = "LblPhone";
            this.LblPhone.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 100F);
            this.LblPhone.SizeF = new System.Drawing.SizeF(462.8748F, 23.00001F);
            this.LblPhone.StylePriority.UseFont = false;
            this.LblPhone.StylePriority.UsePadding = false;
            this.LblPhone.StylePriority.UseTextAlignment = false;
            this.LblPhone.Text = "LblPhone";
            this.LblPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblUser
            // 
            this.LblUser.Font = new DevExpress.Drawing.DXFont("Arial", 10F);
            this.LblUser.LocationFloat = new DevExpress.Utils.PointFloat(80.5416F, 5.666611F);
            this.LblUser.Multiline = true;
            this.LblUser.Name = "LblUser";
            this.LblUser.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.LblUser.SizeF = new System.Drawing.SizeF(200.6251F, 23F);
            this.LblUser.StylePriority.UseFont = false;
            this.LblUser.StylePriority.UsePadding = false;
            this.LblUser.StylePriority.UseTextAlignment = false;
            this.LblUser.Text = "LblUser";
            this.LblUser.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrPageInfo2
            // 
            this.xrPageInfo2.Font = new DevExpress.Drawing.DXFont("Arial", 10F);
            this.xrPageInfo2.LocationFloat = new DevExpress.Utils.PointFloat(568.5829F, 5.666611F);
            this.xrPageInfo2.Name = "xrPageInfo2";
            this.xrPageInfo2.Padding = new DevExpress.XtraPrinting.PaddingInfo(20, 2, 0, 0, 100F);
            this.xrPageInfo2.PageInfo = DevExpress.XtraPrinting.PageInfo.Time;
            this.xrPageInfo2.SizeF = new System.Drawing.SizeF(207.4169F, 23F);
            this.xrPageInfo2.StylePriority.UseFont = false;
            this.xrPageInfo2.StylePriority.UsePadding = false;
            this.xrPageInfo2.StylePriority.UseTextAlignment = false;
            this.xrPageInfo2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrPageInfo1
            // 
            this.xrPageInfo1.Font = new DevExpress.Drawing.DXFont("Arial", 10F);
            this.xrPageInfo1.LocationFloat = new DevExpress.Utils.PointFloat(687.458F, 28.66663F);
            this.xrPageInfo1.Name = "xrPageInfo1";
            this.xrPageInfo1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrPageInfo1.SizeF = new System.Drawing.SizeF(88.5416F, 23F);
            this.xrPageInfo1.StylePriority.UseFont = false;
            this.xrPageInfo1.StylePriority.UseTextAlignment = false;
            this.xrPageInfo1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // xrLabel5
            // 
            this.xrLabel5.Font = new DevExpress.Drawing.DXFont("Arial", 10F);
            this.xrLabel5.LocationFloat = new DevExpress.Utils.PointFloat(9.999817F, 5.666611F);
            this.xrLabel5.Multiline = true;
            this.xrLabel5.Name = "xrLabel5";
            this.xrLabel5.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel5.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel5.SizeF = new System.Drawing.SizeF(70.54175F, 23F);
            this.xrLabel5.StylePriority.UseFont = false;
            this.xrLabel5.StylePriority.UseTextAlignment = false;
            this.xrLabel5.Text = "المستخدم:";
            this.xrLabel5.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // xrLabel4
            // 
            this.xrLabel4.Font = new DevExpress.Drawing.DXFont("Arial", 10F);
            this.xrLabel4.ForeColor = System.Drawing.Color.DimGray;
            this.xrLabel4.LocationFloat = new DevExpress.Utils.PointFloat(305.8332F, 5.666611F);
            this.xrLabel4.Multiline = true;
            this.xrLabel4.Name = "xrLabel4";
            this.xrLabel4.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.xrLabel4.SizeF = new System.Drawing.SizeF(186.625F, 23F);
            this.xrLabel4.StylePriority.UseFont = false;
            this.xrLabel4.StylePriority.UseForeColor = false;
            this.xrLabel4.StylePriority.UsePadding = false;
            this.xrLabel4.StylePriority.UseTextAlignment = false;
            this.xrLabel4.Text = "برنامج قيد - الإصدار 2.5";
            this.xrLabel4.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // RptGaneralBalanceSheet
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.Detail,
            this.ReportHeader,
            this.ReportFooter});
            this.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9.75F);
            this.Margins = new DevExpress.Drawing.DXMargins(38F, 24F, 29.16667F, 78.04102F);
            this.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;
            this.StyleSheet.AddRange(new DevExpress.XtraReports.UI.XRControlStyle[] {
            this.xrControlStyle1});
            this.Version = "25.2";
            xrWatermark1.Id = "ae521640-480b-4c26-8c80-80e65044fa45";
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();

        }

        #endregion
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.ReportHeaderBand ReportHeader;
        private DevExpress.XtraReports.UI.PrintableComponentContainer printableComponentContainer1;
        private DevExpress.XtraReports.UI.XRPictureBox PicLogo;
        private DevExpress.XtraReports.UI.XRLabel LblNameAndType;
        private DevExpress.XtraReports.UI.XRControlStyle xrControlStyle1;
        private DevExpress.XtraReports.UI.ReportFooterBand ReportFooter;
        private DevExpress.XtraReports.UI.XRLabel noteLabel;
        private DevExpress.XtraReports.UI.XRLabel LblActivity;
        private DevExpress.XtraReports.UI.XRLabel LblCompany;
        private DevExpress.XtraReports.UI.XRLabel LblAddress;
        private DevExpress.XtraReports.UI.XRLabel LblPhone;
        private DevExpress.XtraReports.UI.XRLabel LblUser;
        private DevExpress.XtraReports.UI.XRPageInfo xrPageInfo2;
        private DevExpress.XtraReports.UI.XRPageInfo xrPageInfo1;
        private DevExpress.XtraReports.UI.XRLabel xrLabel5;
        private DevExpress.XtraReports.UI.XRLabel xrLabel4;
    }
}
