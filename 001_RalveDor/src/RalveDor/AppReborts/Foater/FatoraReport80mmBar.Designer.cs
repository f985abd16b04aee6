using Localization2;

namespace RalveDor.AppReborts.Foater
{
    partial class FatoraReport80mmBar
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.ReportHeaderBand ReportHeader;
        private DevExpress.XtraReports.UI.XRLabel LblAddress;
        private DevExpress.XtraReports.UI.ReportFooterBand ReportFooter;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow1;
        private DevExpress.XtraReports.UI.XRTableCell FbTotal;
        private DevExpress.XtraReports.UI.XRTableCell FbQty;
        private DevExpress.XtraReports.UI.XRTableCell FbItem;
        private DevExpress.XtraReports.UI.XRTableCell No;
        private DevExpress.XtraReports.UI.XRTable xrTable2;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow2;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell10;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell9;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell8;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell7;
        private DevExpress.XtraReports.UI.XRLabel LblPhone;
        private DevExpress.XtraReports.UI.XRLabel xrLabel14;
        private DevExpress.XtraReports.UI.XRPictureBox PicLogo;
        public DevExpress.XtraReports.UI.XRTable TbDetails;
        private DevExpress.XtraReports.UI.XRTable xrTable3;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow3;
        private DevExpress.XtraReports.UI.XRTableCell FhNote;
        private DevExpress.XtraReports.UI.XRTableCell ملاحظات;
        private DevExpress.XtraReports.UI.XRLabel LblComName;
        private DevExpress.XtraReports.UI.XRLabel TxtTarheeb;
        public DevExpress.XtraReports.UI.XRTable xrTable4;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow5;
        private DevExpress.XtraReports.UI.XRTableCell FhCode;
        private DevExpress.XtraReports.UI.XRTable xrTable6;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow9;
        private DevExpress.XtraReports.UI.XRTableCell FhType;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell3;
        private DevExpress.XtraReports.UI.XRTable xrTable5;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow8;
        private DevExpress.XtraReports.UI.XRTableCell TxtUser;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell2;
        private DevExpress.XtraReports.UI.XRBarCode FhRef;
        private DevExpress.XtraReports.UI.XRTable xrTable7;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow10;
        private DevExpress.XtraReports.UI.XRTableCell FhDate;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell11;
        private DevExpress.XtraReports.UI.XRTable xrTable1;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow4;
        private DevExpress.XtraReports.UI.XRTableCell FhTotal;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell12;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow6;
        private DevExpress.XtraReports.UI.XRTableCell FhDis;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell16;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow12;
        private DevExpress.XtraReports.UI.XRTableCell FhDaf;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell20;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow13;
        private DevExpress.XtraReports.UI.XRTableCell FhMotabaqy;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell22;
        private DevExpress.XtraReports.UI.XRTable xrTable8;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow7;
        private DevExpress.XtraReports.UI.XRTableCell TxtAccName;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell4;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            DevExpress.XtraPrinting.BarCode.Code93Generator code93Generator1 = new DevExpress.XtraPrinting.BarCode.Code93Generator();
            DevExpress.XtraReports.UI.XRSummary xrSummary1 = new DevExpress.XtraReports.UI.XRSummary();
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.xrTable5 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow8 = new DevExpress.XtraReports.UI.XRTableRow();
            this.TxtUser = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell2 = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhRef = new DevExpress.XtraReports.UI.XRBarCode();
            this.TxtTarheeb = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel14 = new DevExpress.XtraReports.UI.XRLabel();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.TbDetails = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow1 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FbTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbQty = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbItem = new DevExpress.XtraReports.UI.XRTableCell();
            this.No = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.xrTable8 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow7 = new DevExpress.XtraReports.UI.XRTableRow();
            this.TxtAccName = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell4 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTable7 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow10 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhDate = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell11 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTable6 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow9 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhType = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell3 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTable4 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow5 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhCode = new DevExpress.XtraReports.UI.XRTableCell();
            this.LblComName = new DevExpress.XtraReports.UI.XRLabel();
            this.PicLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LblPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.xrTable2 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow2 = new DevExpress.XtraReports.UI.XRTableRow();
            this.xrTableCell10 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell9 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell8 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell7 = new DevExpress.XtraReports.UI.XRTableCell();
            this.LblAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.ReportFooter = new DevExpress.XtraReports.UI.ReportFooterBand();
            this.xrTable1 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow4 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell12 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow6 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhDis = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell16 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow12 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhDaf = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell20 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow13 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhMotabaqy = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell22 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTable3 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow3 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhNote = new DevExpress.XtraReports.UI.XRTableCell();
            this.ملاحظات = new DevExpress.XtraReports.UI.XRTableCell();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TbDetails)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            this.TopMargin.Dpi = 254F;
            this.TopMargin.HeightF = 21.16667F;
            this.TopMargin.Name = UiStrings.Wj();
            // 
            // BottomMargin
            // 
            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrTable5,
            this.FhRef,
            this.TxtTarheeb,
            this.xrLabel14});
            this.BottomMargin.Dpi = 254F;
            this.BottomMargin.HeightF = 357.6049F;
            this.BottomMargin.Name = UiStrings.Wo();
            // 
            // xrTable5
            // 
            this.xrTable5.Dpi = 254F;
            this.xrTable5.LocationFloat = new DevExpress.Utils.PointFloat(29.24306F, 195.5274F);
            this.xrTable5.Name = UiStrings.ach();
            this.xrTable5.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable5.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTable5.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow8});
            this.xrTable5.SizeF = new System.Drawing.SizeF(676.0734F, 63.50006F);
            // 
            // xrTableRow8
            // 
            this.xrTableRow8.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.TxtUser,
            this.xrTableCell2});
            this.xrTableRow8.Dpi = 254F;
            this.xrTableRow8.Name = UiStrings.Xe();
            this.xrTableRow8.Weight = 1D;
            // 
            // TxtUser
            // 
            this.TxtUser.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TxtUser.Dpi = 254F;
            this.TxtUser.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.TxtUser.Multiline = true;
            this.TxtUser.Name = UiStrings.acI();
            this.TxtUser.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 254F);
            this.TxtUser.StylePriority.UseBorders = false;
            this.TxtUser.StylePriority.UseFont = false;
            this.TxtUser.StylePriority.UsePadding = false;
            this.TxtUser.StylePriority.UseTextAlignment = false;
            this.TxtUser.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.TxtUser.Weight = 0.9472167593713113D;
            // 
            // xrTableCell2
            // 
            this.xrTableCell2.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTableCell2.Dpi = 254F;
            this.xrTableCell2.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell2.Multiline = true;
            this.xrTableCell2.Name = UiStrings.wF();
            this.xrTableCell2.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell2.StylePriority.UseBorders = false;
            this.xrTableCell2.StylePriority.UseFont = false;
            this.xrTableCell2.StylePriority.UseTextAlignment = false;
            this.xrTableCell2.Text = UiStrings.aci();
            this.xrTableCell2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell2.Weight = 0.25491032153966575D;
            // 
            // FhRef
            // 
            this.FhRef.Dpi = 254F;
            this.FhRef.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.FhRef.LocationFloat = new DevExpress.Utils.PointFloat(25.00001F, 66.67811F);
            this.FhRef.Module = 2.6F;
            this.FhRef.Name = UiStrings.mH();
            this.FhRef.Padding = new DevExpress.XtraPrinting.PaddingInfo(55, 0, 0, 0, 254F);
            this.FhRef.SizeF = new System.Drawing.SizeF(678.6945F, 121.8493F);
            this.FhRef.StylePriority.UseFont = false;
            this.FhRef.StylePriority.UsePadding = false;
            this.FhRef.StylePriority.UseTextAlignment = false;
            this.FhRef.Symbology = code93Generator1;
            this.FhRef.Text = UiStrings.zK();
            this.FhRef.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // TxtTarheeb
            // 
            this.TxtTarheeb.AutoWidth = true;
            this.TxtTarheeb.Dpi = 254F;
            this.TxtTarheeb.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 10F);
            this.TxtTarheeb.LocationFloat = new DevExpress.Utils.PointFloat(23.37854F, 0F);
            this.TxtTarheeb.Multiline = true;
            this.TxtTarheeb.Name = UiStrings.acg();
            this.TxtTarheeb.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 254F);
            this.TxtTarheeb.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.TxtTarheeb.SizeF = new System.Drawing.SizeF(680.3161F, 56.09478F);
            this.TxtTarheeb.StylePriority.UseFont = false;
            this.TxtTarheeb.StylePriority.UsePadding = false;
            this.TxtTarheeb.StylePriority.UseTextAlignment = false;
            this.TxtTarheeb.Text = UiStrings.acJ();
            this.TxtTarheeb.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopCenter;
            // 
            // xrLabel14
            // 
            this.xrLabel14.BackColor = System.Drawing.Color.Empty;
            this.xrLabel14.Dpi = 254F;
            this.xrLabel14.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrLabel14.LocationFloat = new DevExpress.Utils.PointFloat(25.00001F, 270.7151F);
            this.xrLabel14.Multiline = true;
            this.xrLabel14.Name = UiStrings.acj();
            this.xrLabel14.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrLabel14.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel14.SizeF = new System.Drawing.SizeF(683.9379F, 67.77414F);
            this.xrLabel14.StylePriority.UseBackColor = false;
            this.xrLabel14.StylePriority.UseFont = false;
            this.xrLabel14.StylePriority.UseTextAlignment = false;
            this.xrLabel14.Text = UiStrings.ace();
            this.xrLabel14.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // Detail
            // 
            this.Detail.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.TbDetails});
            this.Detail.Dpi = 254F;
            this.Detail.HeightF = 87.3125F;
            this.Detail.HierarchyPrintOptions.Indent = 50.8F;
            this.Detail.Name = UiStrings.WU();
            this.Detail.StylePriority.UseBorders = false;
            // 
            // TbDetails
            // 
            this.TbDetails.BorderColor = System.Drawing.Color.DarkGray;
            this.TbDetails.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TbDetails.Dpi = 254F;
            this.TbDetails.Font = new DevExpress.Drawing.DXFont(UiStrings.Wu(), 10F);
            this.TbDetails.ForeColor = System.Drawing.Color.Black;
            this.TbDetails.LocationFloat = new DevExpress.Utils.PointFloat(25.00001F, 0F);
            this.TbDetails.Name = UiStrings.WV();
            this.TbDetails.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 10, 0, 0, 254F);
            this.TbDetails.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow1});
            this.TbDetails.SizeF = new System.Drawing.SizeF(680.3165F, 87.3125F);
            this.TbDetails.StylePriority.UseBorderColor = false;
            this.TbDetails.StylePriority.UseBorders = false;
            this.TbDetails.StylePriority.UseFont = false;
            this.TbDetails.StylePriority.UseForeColor = false;
            this.TbDetails.StylePriority.UsePadding = false;
            this.TbDetails.StylePriority.UseTextAlignment = false;
            this.TbDetails.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrTableRow1
            // 
            this.xrTableRow1.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FbTotal,
            this.FbQty,
            this.FbItem,
            this.No});
            this.xrTableRow1.Dpi = 254F;
            this.xrTableRow1.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableRow1.Name = UiStrings.wK();
            this.xrTableRow1.StylePriority.UseBorderColor = false;
            this.xrTableRow1.StylePriority.UseFont = false;
            this.xrTableRow1.Weight = 1D;
            // 
            // FbTotal
            // 
            this.FbTotal.BorderColor = System.Drawing.Color.Black;
            this.FbTotal.Borders = ((DevExpress.XtraPrinting.BorderSide)((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.FbTotal.Dpi = 254F;
            this.FbTotal.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FbTotal.Multiline = true;
            this.FbTotal.Name = UiStrings.zk();
            this.FbTotal.StylePriority.UseBorderColor = false;
            this.FbTotal.StylePriority.UseBorders = false;
            this.FbTotal.StylePriority.UseFont = false;
            this.FbTotal.StylePriority.UseTextAlignment = false;
            this.FbTotal.Text = UiStrings.zk();
            this.FbTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbTotal.Weight = 1.507615425083723D;
            // 
            // FbQty
            // 
            this.FbQty.BorderColor = System.Drawing.Color.Black;
            this.FbQty.Borders = ((DevExpress.XtraPrinting.BorderSide)((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.FbQty.Dpi = 254F;
            this.FbQty.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FbQty.Multiline = true;
            this.FbQty.Name = UiStrings.zl();
            this.FbQty.StylePriority.UseBorderColor = false;
            this.FbQty.StylePriority.UseBorders = false;
            this.FbQty.StylePriority.UseFont = false;
            this.FbQty.StylePriority.UseTextAlignment = false;
            this.FbQty.Text = UiStrings.zl();
            this.FbQty.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbQty.Weight = 0.9086053018894629D;
            // 
            // FbItem
            // 
            this.FbItem.BorderColor = System.Drawing.Color.Black;
            this.FbItem.Borders = ((DevExpress.XtraPrinting.BorderSide)((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.FbItem.Dpi = 254F;
            this.FbItem.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FbItem.Multiline = true;
            this.FbItem.Name = UiStrings.zm();
            this.FbItem.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 38, 0, 0, 254F);
            this.FbItem.StylePriority.UseBorderColor = false;
            this.FbItem.StylePriority.UseBorders = false;
            this.FbItem.StylePriority.UseFont = false;
            this.FbItem.StylePriority.UsePadding = false;
            this.FbItem.StylePriority.UseTextAlignment = false;
            this.FbItem.Text = UiStrings.zm();
            this.FbItem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FbItem.Weight = 2.626260917812068D;
            // 
            // No
            // 
            this.No.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.No.Dpi = 254F;
            this.No.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.No.Multiline = true;
            this.No.Name = UiStrings.WZ();
            this.No.StylePriority.UseBorders = false;
            this.No.StylePriority.UseFont = false;
            this.No.StylePriority.UseTextAlignment = false;
            xrSummary1.Running = DevExpress.XtraReports.UI.SummaryRunning.Report;
            this.No.Summary = xrSummary1;
            this.No.Text = UiStrings.WZ();
            this.No.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.No.Weight = 0.5807242123892424D;
            // 
            // ReportHeader
            // 
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrTable8,
            this.xrTable7,
            this.xrTable6,
            this.xrTable4,
            this.LblComName,
            this.PicLogo,
            this.LblPhone,
            this.xrTable2,
            this.LblAddress});
            this.ReportHeader.Dpi = 254F;
            this.ReportHeader.HeightF = 674.502F;
            this.ReportHeader.Name = UiStrings.wH();
            // 
            // xrTable8
            // 
            this.xrTable8.Dpi = 254F;
            this.xrTable8.LocationFloat = new DevExpress.Utils.PointFloat(25.00001F, 516.3243F);
            this.xrTable8.Name = UiStrings.acK();
            this.xrTable8.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable8.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTable8.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow7});
            this.xrTable8.SizeF = new System.Drawing.SizeF(680.3166F, 63.5F);
            // 
            // xrTableRow7
            // 
            this.xrTableRow7.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.TxtAccName,
            this.xrTableCell4});
            this.xrTableRow7.Dpi = 254F;
            this.xrTableRow7.Name = UiStrings.XC();
            this.xrTableRow7.Weight = 1D;
            // 
            // TxtAccName
            // 
            this.TxtAccName.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.TxtAccName.Dpi = 254F;
            this.TxtAccName.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.TxtAccName.Multiline = true;
            this.TxtAccName.Name = UiStrings.ack();
            this.TxtAccName.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 254F);
            this.TxtAccName.StylePriority.UseBorders = false;
            this.TxtAccName.StylePriority.UseFont = false;
            this.TxtAccName.StylePriority.UsePadding = false;
            this.TxtAccName.StylePriority.UseTextAlignment = false;
            this.TxtAccName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.TxtAccName.Weight = 0.9825647374730035D;
            // 
            // xrTableCell4
            // 
            this.xrTableCell4.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.xrTableCell4.Dpi = 254F;
            this.xrTableCell4.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell4.Multiline = true;
            this.xrTableCell4.Name = UiStrings.wB();
            this.xrTableCell4.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell4.StylePriority.UseBorders = false;
            this.xrTableCell4.StylePriority.UseFont = false;
            this.xrTableCell4.StylePriority.UseTextAlignment = false;
            this.xrTableCell4.Text = UiStrings.acL();
            this.xrTableCell4.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell4.Weight = 0.22699648895944996D;
            // 
            // xrTable7
            // 
            this.xrTable7.BorderWidth = 0F;
            this.xrTable7.Dpi = 254F;
            this.xrTable7.LocationFloat = new DevExpress.Utils.PointFloat(375.5845F, 379.3242F);
            this.xrTable7.Name = UiStrings.acl();
            this.xrTable7.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable7.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTable7.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow10});
            this.xrTable7.SizeF = new System.Drawing.SizeF(329.7321F, 63.5F);
            this.xrTable7.StylePriority.UseBorderWidth = false;
            // 
            // xrTableRow10
            // 
            this.xrTableRow10.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhDate,
            this.xrTableCell11});
            this.xrTableRow10.Dpi = 254F;
            this.xrTableRow10.Name = UiStrings.aAA();
            this.xrTableRow10.Weight = 1D;
            // 
            // FhDate
            // 
            this.FhDate.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.FhDate.BorderWidth = 1F;
            this.FhDate.Dpi = 254F;
            this.FhDate.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FhDate.Multiline = true;
            this.FhDate.Name = UiStrings.zQ();
            this.FhDate.StylePriority.UseBorders = false;
            this.FhDate.StylePriority.UseBorderWidth = false;
            this.FhDate.StylePriority.UseFont = false;
            this.FhDate.StylePriority.UseTextAlignment = false;
            this.FhDate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhDate.Weight = 1.111939411150984D;
            // 
            // xrTableCell11
            // 
            this.xrTableCell11.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.xrTableCell11.BorderWidth = 1F;
            this.xrTableCell11.Dpi = 254F;
            this.xrTableCell11.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell11.Multiline = true;
            this.xrTableCell11.Name = UiStrings.aAb();
            this.xrTableCell11.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell11.StylePriority.UseBorders = false;
            this.xrTableCell11.StylePriority.UseBorderWidth = false;
            this.xrTableCell11.StylePriority.UseFont = false;
            this.xrTableCell11.StylePriority.UseTextAlignment = false;
            this.xrTableCell11.Text = UiStrings.aBq();
            this.xrTableCell11.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell11.Weight = 0.6958818756243871D;
            // 
            // xrTable6
            // 
            this.xrTable6.Dpi = 254F;
            this.xrTable6.LocationFloat = new DevExpress.Utils.PointFloat(24.20538F, 447.8242F);
            this.xrTable6.Name = UiStrings.acM();
            this.xrTable6.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable6.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTable6.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow9});
            this.xrTable6.SizeF = new System.Drawing.SizeF(681.1112F, 63.50003F);
            // 
            // xrTableRow9
            // 
            this.xrTableRow9.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhType,
            this.xrTableCell3});
            this.xrTableRow9.Dpi = 254F;
            this.xrTableRow9.Name = UiStrings.zy();
            this.xrTableRow9.Weight = 1D;
            // 
            // FhType
            // 
            this.FhType.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.FhType.Dpi = 254F;
            this.FhType.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FhType.Multiline = true;
            this.FhType.Name = UiStrings.mS();
            this.FhType.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 254F);
            this.FhType.StylePriority.UseBorders = false;
            this.FhType.StylePriority.UseFont = false;
            this.FhType.StylePriority.UsePadding = false;
            this.FhType.StylePriority.UseTextAlignment = false;
            this.FhType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhType.Weight = 0.9839639705306107D;
            // 
            // xrTableCell3
            // 
            this.xrTableCell3.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.xrTableCell3.Dpi = 254F;
            this.xrTableCell3.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell3.Multiline = true;
            this.xrTableCell3.Name = UiStrings.aAa();
            this.xrTableCell3.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell3.StylePriority.UseBorders = false;
            this.xrTableCell3.StylePriority.UseFont = false;
            this.xrTableCell3.StylePriority.UseTextAlignment = false;
            this.xrTableCell3.Text = UiStrings.acm();
            this.xrTableCell3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell3.Weight = 0.22699142240557452D;
            // 
            // xrTable4
            // 
            this.xrTable4.BorderColor = System.Drawing.Color.DarkGray;
            this.xrTable4.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTable4.Dpi = 254F;
            this.xrTable4.Font = new DevExpress.Drawing.DXFont(UiStrings.Wu(), 10F);
            this.xrTable4.ForeColor = System.Drawing.Color.Black;
            this.xrTable4.LocationFloat = new DevExpress.Utils.PointFloat(23.37852F, 379.3241F);
            this.xrTable4.Name = UiStrings.wr();
            this.xrTable4.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 10, 0, 0, 254F);
            this.xrTable4.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow5});
            this.xrTable4.SizeF = new System.Drawing.SizeF(352.206F, 63.50012F);
            this.xrTable4.StylePriority.UseBorderColor = false;
            this.xrTable4.StylePriority.UseBorders = false;
            this.xrTable4.StylePriority.UseFont = false;
            this.xrTable4.StylePriority.UseForeColor = false;
            this.xrTable4.StylePriority.UsePadding = false;
            this.xrTable4.StylePriority.UseTextAlignment = false;
            this.xrTable4.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrTableRow5
            // 
            this.xrTableRow5.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhCode});
            this.xrTableRow5.Dpi = 254F;
            this.xrTableRow5.Name = UiStrings.wX();
            this.xrTableRow5.Weight = 0.9751197827040524D;
            // 
            // FhCode
            // 
            this.FhCode.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.FhCode.Dpi = 254F;
            this.FhCode.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FhCode.Multiline = true;
            this.FhCode.Name = UiStrings.mJ();
            this.FhCode.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 254F);
            this.FhCode.StylePriority.UseBorders = false;
            this.FhCode.StylePriority.UseFont = false;
            this.FhCode.StylePriority.UsePadding = false;
            this.FhCode.StylePriority.UseTextAlignment = false;
            this.FhCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhCode.Weight = 4.023601188594781D;
            // 
            // LblComName
            // 
            this.LblComName.Dpi = 254F;
            this.LblComName.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 14F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblComName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.LblComName.LocationFloat = new DevExpress.Utils.PointFloat(23.37854F, 0F);
            this.LblComName.Multiline = true;
            this.LblComName.Name = UiStrings.CompanyNameLabelName();
            this.LblComName.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 13, 0, 0, 254F);
            this.LblComName.SizeF = new System.Drawing.SizeF(681.9379F, 69.00756F);
            this.LblComName.StylePriority.UseFont = false;
            this.LblComName.StylePriority.UseForeColor = false;
            this.LblComName.StylePriority.UsePadding = false;
            this.LblComName.StylePriority.UseTextAlignment = false;
            this.LblComName.Text = UiStrings.jh();
            this.LblComName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // PicLogo
            // 
            this.PicLogo.Dpi = 254F;
            this.PicLogo.LocationFloat = new DevExpress.Utils.PointFloat(25.00001F, 69.00758F);
            this.PicLogo.Name = UiStrings.CompanyLogoPictureName();
            this.PicLogo.SizeF = new System.Drawing.SizeF(678.6946F, 147.1346F);
            this.PicLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // LblPhone
            // 
            this.LblPhone.Dpi = 254F;
            this.LblPhone.Font = new DevExpress.Drawing.DXFont(UiStrings.Wu(), 12F);
            this.LblPhone.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.LblPhone.LocationFloat = new DevExpress.Utils.PointFloat(25.00001F, 307.6707F);
            this.LblPhone.Multiline = true;
            this.LblPhone.Name = UiStrings.Wl();
            this.LblPhone.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 13, 0, 0, 254F);
            this.LblPhone.SizeF = new System.Drawing.SizeF(680.3165F, 71.65332F);
            this.LblPhone.StylePriority.UseFont = false;
            this.LblPhone.StylePriority.UseForeColor = false;
            this.LblPhone.StylePriority.UsePadding = false;
            this.LblPhone.StylePriority.UseTextAlignment = false;
            this.LblPhone.Text = UiStrings.Xg();
            this.LblPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // xrTable2
            // 
            this.xrTable2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(230)))), ((int)(((byte)(240)))));
            this.xrTable2.BorderColor = System.Drawing.Color.Gray;
            this.xrTable2.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.xrTable2.Dpi = 254F;
            this.xrTable2.Font = new DevExpress.Drawing.DXFont(UiStrings.Wu(), 10F);
            this.xrTable2.LocationFloat = new DevExpress.Utils.PointFloat(25.00001F, 587.8243F);
            this.xrTable2.Name = UiStrings.Wz();
            this.xrTable2.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrTable2.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow2});
            this.xrTable2.SizeF = new System.Drawing.SizeF(680.3166F, 86.67767F);
            this.xrTable2.StylePriority.UseBackColor = false;
            this.xrTable2.StylePriority.UseBorderColor = false;
            this.xrTable2.StylePriority.UseBorders = false;
            this.xrTable2.StylePriority.UseFont = false;
            this.xrTable2.StylePriority.UseTextAlignment = false;
            this.xrTable2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // xrTableRow2
            // 
            this.xrTableRow2.BackColor = System.Drawing.Color.White;
            this.xrTableRow2.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableRow2.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.xrTableRow2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.xrTableCell10,
            this.xrTableCell9,
            this.xrTableCell8,
            this.xrTableCell7});
            this.xrTableRow2.Dpi = 254F;
            this.xrTableRow2.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 10F);
            this.xrTableRow2.Name = UiStrings.wA();
            this.xrTableRow2.StylePriority.UseBackColor = false;
            this.xrTableRow2.StylePriority.UseBorderColor = false;
            this.xrTableRow2.StylePriority.UseBorders = false;
            this.xrTableRow2.StylePriority.UseFont = false;
            this.xrTableRow2.Weight = 1D;
            // 
            // xrTableCell10
            // 
            this.xrTableCell10.BackColor = System.Drawing.Color.White;
            this.xrTableCell10.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableCell10.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.xrTableCell10.Dpi = 254F;
            this.xrTableCell10.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell10.ForeColor = System.Drawing.Color.Black;
            this.xrTableCell10.Multiline = true;
            this.xrTableCell10.Name = UiStrings.wa();
            this.xrTableCell10.StylePriority.UseBackColor = false;
            this.xrTableCell10.StylePriority.UseBorderColor = false;
            this.xrTableCell10.StylePriority.UseBorders = false;
            this.xrTableCell10.StylePriority.UseFont = false;
            this.xrTableCell10.StylePriority.UseForeColor = false;
            this.xrTableCell10.Text = UiStrings.aAf();
            this.xrTableCell10.Weight = 1.5076152346379996D;
            // 
            // xrTableCell9
            // 
            this.xrTableCell9.BackColor = System.Drawing.Color.White;
            this.xrTableCell9.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableCell9.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.xrTableCell9.Dpi = 254F;
            this.xrTableCell9.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell9.ForeColor = System.Drawing.Color.Black;
            this.xrTableCell9.Multiline = true;
            this.xrTableCell9.Name = UiStrings.wC();
            this.xrTableCell9.StylePriority.UseBackColor = false;
            this.xrTableCell9.StylePriority.UseBorderColor = false;
            this.xrTableCell9.StylePriority.UseBorders = false;
            this.xrTableCell9.StylePriority.UseFont = false;
            this.xrTableCell9.StylePriority.UseForeColor = false;
            this.xrTableCell9.Text = UiStrings.acN();
            this.xrTableCell9.Weight = 0.9086058467459162D;
            // 
            // xrTableCell8
            // 
            this.xrTableCell8.BackColor = System.Drawing.Color.White;
            this.xrTableCell8.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableCell8.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.xrTableCell8.Dpi = 254F;
            this.xrTableCell8.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell8.ForeColor = System.Drawing.Color.Black;
            this.xrTableCell8.Multiline = true;
            this.xrTableCell8.Name = UiStrings.wE();
            this.xrTableCell8.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 38, 0, 0, 254F);
            this.xrTableCell8.StylePriority.UseBackColor = false;
            this.xrTableCell8.StylePriority.UseBorderColor = false;
            this.xrTableCell8.StylePriority.UseBorders = false;
            this.xrTableCell8.StylePriority.UseFont = false;
            this.xrTableCell8.StylePriority.UseForeColor = false;
            this.xrTableCell8.StylePriority.UsePadding = false;
            this.xrTableCell8.StylePriority.UseTextAlignment = false;
            this.xrTableCell8.Text = UiStrings.DescriptionHeader();
            this.xrTableCell8.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell8.Weight = 2.6262604501172477D;
            // 
            // xrTableCell7
            // 
            this.xrTableCell7.BackColor = System.Drawing.Color.White;
            this.xrTableCell7.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableCell7.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.xrTableCell7.Dpi = 254F;
            this.xrTableCell7.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell7.ForeColor = System.Drawing.Color.Black;
            this.xrTableCell7.Multiline = true;
            this.xrTableCell7.Name = UiStrings.wG();
            this.xrTableCell7.StylePriority.UseBackColor = false;
            this.xrTableCell7.StylePriority.UseBorderColor = false;
            this.xrTableCell7.StylePriority.UseBorders = false;
            this.xrTableCell7.StylePriority.UseFont = false;
            this.xrTableCell7.StylePriority.UseForeColor = false;
            this.xrTableCell7.Text = UiStrings.NoHeader();
            this.xrTableCell7.Weight = 0.5807264350739308D;
            // 
            // LblAddress
            // 
            this.LblAddress.AnchorHorizontal = DevExpress.XtraReports.UI.HorizontalAnchorStyles.Both;
            this.LblAddress.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.LblAddress.BorderColor = System.Drawing.Color.Transparent;
            this.LblAddress.Dpi = 254F;
            this.LblAddress.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 13F);
            this.LblAddress.ForeColor = System.Drawing.Color.Black;
            this.LblAddress.LocationFloat = new DevExpress.Utils.PointFloat(25.00001F, 217.1422F);
            this.LblAddress.Multiline = true;
            this.LblAddress.Name = UiStrings.CompanyAddressLabelName();
            this.LblAddress.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.LblAddress.SizeF = new System.Drawing.SizeF(678.6946F, 87.52841F);
            this.LblAddress.StylePriority.UseBackColor = false;
            this.LblAddress.StylePriority.UseBorderColor = false;
            this.LblAddress.StylePriority.UseFont = false;
            this.LblAddress.StylePriority.UseForeColor = false;
            this.LblAddress.StylePriority.UsePadding = false;
            this.LblAddress.StylePriority.UseTextAlignment = false;
            this.LblAddress.Text = UiStrings.acn();
            this.LblAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // ReportFooter
            // 
            this.ReportFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrTable1,
            this.xrTable3});
            this.ReportFooter.Dpi = 254F;
            this.ReportFooter.HeightF = 345.6813F;
            this.ReportFooter.Name = UiStrings.zs();
            // 
            // xrTable1
            // 
            this.xrTable1.Dpi = 254F;
            this.xrTable1.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 10F);
            this.xrTable1.LocationFloat = new DevExpress.Utils.PointFloat(24.20542F, 6.999977F);
            this.xrTable1.Name = UiStrings.wW();
            this.xrTable1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable1.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTable1.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow4,
            this.xrTableRow6,
            this.xrTableRow12,
            this.xrTableRow13});
            this.xrTable1.SizeF = new System.Drawing.SizeF(681.1111F, 254F);
            this.xrTable1.StylePriority.UseFont = false;
            // 
            // xrTableRow4
            // 
            this.xrTableRow4.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhTotal,
            this.xrTableCell12});
            this.xrTableRow4.Dpi = 254F;
            this.xrTableRow4.Name = UiStrings.wi();
            this.xrTableRow4.Weight = 1D;
            // 
            // FhTotal
            // 
            this.FhTotal.Borders = ((DevExpress.XtraPrinting.BorderSide)((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top)));
            this.FhTotal.Dpi = 254F;
            this.FhTotal.Multiline = true;
            this.FhTotal.Name = UiStrings.mv();
            this.FhTotal.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 5, 0, 0, 254F);
            this.FhTotal.StylePriority.UseBorders = false;
            this.FhTotal.StylePriority.UsePadding = false;
            this.FhTotal.StylePriority.UseTextAlignment = false;
            this.FhTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhTotal.TextFormatString = UiStrings.wy();
            this.FhTotal.Weight = 1.9059271275783407D;
            // 
            // xrTableCell12
            // 
            this.xrTableCell12.Borders = ((DevExpress.XtraPrinting.BorderSide)((DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right)));
            this.xrTableCell12.Dpi = 254F;
            this.xrTableCell12.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell12.Multiline = true;
            this.xrTableCell12.Name = UiStrings.XB();
            this.xrTableCell12.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell12.StylePriority.UseBorders = false;
            this.xrTableCell12.StylePriority.UseFont = false;
            this.xrTableCell12.StylePriority.UseTextAlignment = false;
            this.xrTableCell12.Text = UiStrings.acO();
            this.xrTableCell12.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell12.Weight = 0.528825322470668D;
            // 
            // xrTableRow6
            // 
            this.xrTableRow6.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhDis,
            this.xrTableCell16});
            this.xrTableRow6.Dpi = 254F;
            this.xrTableRow6.Name = UiStrings.wz();
            this.xrTableRow6.Weight = 1D;
            // 
            // FhDis
            // 
            this.FhDis.Borders = ((DevExpress.XtraPrinting.BorderSide)((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top)));
            this.FhDis.Dpi = 254F;
            this.FhDis.Multiline = true;
            this.FhDis.Name = UiStrings.zV();
            this.FhDis.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 5, 0, 0, 254F);
            this.FhDis.StylePriority.UseBorders = false;
            this.FhDis.StylePriority.UsePadding = false;
            this.FhDis.StylePriority.UseTextAlignment = false;
            this.FhDis.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhDis.TextFormatString = UiStrings.wy();
            this.FhDis.Weight = 1.9059271275783407D;
            // 
            // xrTableCell16
            // 
            this.xrTableCell16.Borders = ((DevExpress.XtraPrinting.BorderSide)((DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right)));
            this.xrTableCell16.Dpi = 254F;
            this.xrTableCell16.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell16.Multiline = true;
            this.xrTableCell16.Name = UiStrings.zz();
            this.xrTableCell16.StylePriority.UseBorders = false;
            this.xrTableCell16.StylePriority.UseFont = false;
            this.xrTableCell16.StylePriority.UseTextAlignment = false;
            this.xrTableCell16.Text = UiStrings.abZ();
            this.xrTableCell16.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell16.Weight = 0.528825322470668D;
            // 
            // xrTableRow12
            // 
            this.xrTableRow12.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhDaf,
            this.xrTableCell20});
            this.xrTableRow12.Dpi = 254F;
            this.xrTableRow12.Name = UiStrings.aco();
            this.xrTableRow12.Weight = 1D;
            // 
            // FhDaf
            // 
            this.FhDaf.Borders = ((DevExpress.XtraPrinting.BorderSide)((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top)));
            this.FhDaf.Dpi = 254F;
            this.FhDaf.Multiline = true;
            this.FhDaf.Name = UiStrings.ZV();
            this.FhDaf.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 5, 0, 0, 254F);
            this.FhDaf.StylePriority.UseBorders = false;
            this.FhDaf.StylePriority.UsePadding = false;
            this.FhDaf.StylePriority.UseTextAlignment = false;
            this.FhDaf.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhDaf.TextFormatString = UiStrings.wy();
            this.FhDaf.Weight = 1.9059271275783407D;
            // 
            // xrTableCell20
            // 
            this.xrTableCell20.Borders = ((DevExpress.XtraPrinting.BorderSide)((DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right)));
            this.xrTableCell20.Dpi = 254F;
            this.xrTableCell20.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell20.Multiline = true;
            this.xrTableCell20.Name = UiStrings.aAD();
            this.xrTableCell20.StylePriority.UseBorders = false;
            this.xrTableCell20.StylePriority.UseFont = false;
            this.xrTableCell20.StylePriority.UseTextAlignment = false;
            this.xrTableCell20.Text = UiStrings.acP();
            this.xrTableCell20.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell20.Weight = 0.528825322470668D;
            // 
            // xrTableRow13
            // 
            this.xrTableRow13.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhMotabaqy,
            this.xrTableCell22});
            this.xrTableRow13.Dpi = 254F;
            this.xrTableRow13.Name = UiStrings.acp();
            this.xrTableRow13.Weight = 0.9999997597041093D;
            // 
            // FhMotabaqy
            // 
            this.FhMotabaqy.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.FhMotabaqy.Dpi = 254F;
            this.FhMotabaqy.Multiline = true;
            this.FhMotabaqy.Name = UiStrings.aAc();
            this.FhMotabaqy.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 5, 0, 0, 254F);
            this.FhMotabaqy.StylePriority.UseBorders = false;
            this.FhMotabaqy.StylePriority.UsePadding = false;
            this.FhMotabaqy.StylePriority.UseTextAlignment = false;
            this.FhMotabaqy.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhMotabaqy.TextFormatString = UiStrings.wy();
            this.FhMotabaqy.Weight = 1.9059271275783407D;
            // 
            // xrTableCell22
            // 
            this.xrTableCell22.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.xrTableCell22.Dpi = 254F;
            this.xrTableCell22.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell22.Multiline = true;
            this.xrTableCell22.Name = UiStrings.acQ();
            this.xrTableCell22.StylePriority.UseBorders = false;
            this.xrTableCell22.StylePriority.UseFont = false;
            this.xrTableCell22.StylePriority.UseTextAlignment = false;
            this.xrTableCell22.Text = UiStrings.aBu();
            this.xrTableCell22.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell22.Weight = 0.528825322470668D;
            // 
            // xrTable3
            // 
            this.xrTable3.Dpi = 254F;
            this.xrTable3.LocationFloat = new DevExpress.Utils.PointFloat(25.00001F, 260.9999F);
            this.xrTable3.Name = UiStrings.wI();
            this.xrTable3.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrTable3.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow3});
            this.xrTable3.SizeF = new System.Drawing.SizeF(680.3166F, 76.72894F);
            // 
            // xrTableRow3
            // 
            this.xrTableRow3.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhNote,
            this.ملاحظات});
            this.xrTableRow3.Dpi = 254F;
            this.xrTableRow3.Name = UiStrings.Wv();
            this.xrTableRow3.Weight = 1D;
            // 
            // FhNote
            // 
            this.FhNote.Dpi = 254F;
            this.FhNote.Font = new DevExpress.Drawing.DXFont(UiStrings.Wu(), 10F);
            this.FhNote.Multiline = true;
            this.FhNote.Name = UiStrings.za();
            this.FhNote.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.FhNote.StylePriority.UseFont = false;
            this.FhNote.StylePriority.UsePadding = false;
            this.FhNote.StylePriority.UseTextAlignment = false;
            this.FhNote.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FhNote.Weight = 2.429708459119528D;
            // 
            // ملاحظات
            // 
            this.ملاحظات.Dpi = 254F;
            this.ملاحظات.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.ملاحظات.Multiline = true;
            this.ملاحظات.Name = UiStrings.Ha();
            this.ملاحظات.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 5, 0, 0, 254F);
            this.ملاحظات.StylePriority.UseFont = false;
            this.ملاحظات.StylePriority.UsePadding = false;
            this.ملاحظات.StylePriority.UseTextAlignment = false;
            this.ملاحظات.Text = UiStrings.aCi();
            this.ملاحظات.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.ملاحظات.Weight = 0.6747868047457456D;
            // 
            // FatoraReport80mmBar
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.Detail,
            this.ReportHeader,
            this.ReportFooter});
            this.BorderColor = System.Drawing.Color.DarkGray;
            this.Dpi = 254F;
            this.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 9.75F);
            this.Margins = new DevExpress.Drawing.DXMargins(13F, 34F, 21.16667F, 357.6049F);
            this.PageHeight = 1610;
            this.PageWidth = 790;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            this.PrinterName = UiStrings.acq();
            this.ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;
            this.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.RollPaper = true;
            this.SnapGridSize = 25F;
            this.Version = UiStrings.wm();
            xrWatermark1.Id = UiStrings.wN();
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
            ((System.ComponentModel.ISupportInitialize)(this.xrTable5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TbDetails)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }
    }
}
