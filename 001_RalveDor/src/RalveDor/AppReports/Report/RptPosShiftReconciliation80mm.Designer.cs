namespace RalveDor.AppReports.Report
{
    partial class RptPosShiftReconciliation80mm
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

        #region Designer generated code

        private void InitializeComponent()
        {
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.lblCompanyName = new DevExpress.XtraReports.UI.XRLabel();
            this.lblTitle = new DevExpress.XtraReports.UI.XRLabel();
            this.lblShift = new DevExpress.XtraReports.UI.XRLabel();
            this.lblPeriod = new DevExpress.XtraReports.UI.XRLabel();
            this.lblCashBox = new DevExpress.XtraReports.UI.XRLabel();
            this.lblPaymentsTitle = new DevExpress.XtraReports.UI.XRLabel();
            this.lblPayments = new DevExpress.XtraReports.UI.XRLabel();
            this.lblDiffTitle = new DevExpress.XtraReports.UI.XRLabel();
            this.lblDiff = new DevExpress.XtraReports.UI.XRLabel();
            this.lblLedgerTitle = new DevExpress.XtraReports.UI.XRLabel();
            this.lblLedger = new DevExpress.XtraReports.UI.XRLabel();
            this.lblDiagnosticsTitle = new DevExpress.XtraReports.UI.XRLabel();
            this.lblDiagnostics = new DevExpress.XtraReports.UI.XRLabel();
            this.lblFooter = new DevExpress.XtraReports.UI.XRLabel();
            this.topMarginBand1 = new DevExpress.XtraReports.UI.TopMarginBand();
            this.bottomMarginBand1 = new DevExpress.XtraReports.UI.BottomMarginBand();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // Detail
            // 
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.lblCompanyName,
            this.lblTitle,
            this.lblShift,
            this.lblPeriod,
            this.lblCashBox,
            this.lblPaymentsTitle,
            this.lblPayments,
            this.lblDiffTitle,
            this.lblDiff,
            this.lblLedgerTitle,
            this.lblLedger,
            this.lblDiagnosticsTitle,
            this.lblDiagnostics,
            this.lblFooter});
            this.Detail.Dpi = 254F;
            this.Detail.HeightF = 6518.275F;
            this.Detail.HierarchyPrintOptions.Indent = 50.8F;
            this.Detail.Name = "Detail";
            // 
            // lblCompanyName
            // 
            this.lblCompanyName.Dpi = 254F;
            this.lblCompanyName.Font = new DevExpress.Drawing.DXFont("Tahoma", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCompanyName.LocationFloat = new DevExpress.Utils.PointFloat(0.0001211166F, 25.00001F);
            this.lblCompanyName.Name = "lblCompanyName";
            this.lblCompanyName.SizeF = new System.Drawing.SizeF(698F, 205.74F);
            this.lblCompanyName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // lblTitle
            // 
            this.lblTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(34)))), ((int)(((byte)(34)))), ((int)(((byte)(34)))));
            this.lblTitle.Dpi = 254F;
            this.lblTitle.Font = new DevExpress.Drawing.DXFont("Tahoma", 9.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblTitle.ForeColor = System.Drawing.Color.White;
            this.lblTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 246.38F);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.SizeF = new System.Drawing.SizeF(698F, 108.3733F);
            this.lblTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // lblShift
            // 
            this.lblShift.Dpi = 254F;
            this.lblShift.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F);
            this.lblShift.LocationFloat = new DevExpress.Utils.PointFloat(0F, 360.7533F);
            this.lblShift.Name = "lblShift";
            this.lblShift.SizeF = new System.Drawing.SizeF(698F, 160.02F);
            this.lblShift.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // lblPeriod
            // 
            this.lblPeriod.Dpi = 254F;
            this.lblPeriod.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F);
            this.lblPeriod.LocationFloat = new DevExpress.Utils.PointFloat(0F, 522.7733F);
            this.lblPeriod.Multiline = true;
            this.lblPeriod.Name = "lblPeriod";
            this.lblPeriod.SizeF = new System.Drawing.SizeF(698F, 297.18F);
            this.lblPeriod.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // lblCashBox
            // 
            this.lblCashBox.Dpi = 254F;
            this.lblCashBox.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F);
            this.lblCashBox.LocationFloat = new DevExpress.Utils.PointFloat(0F, 843.3533F);
            this.lblCashBox.Multiline = true;
            this.lblCashBox.Name = "lblCashBox";
            this.lblCashBox.SizeF = new System.Drawing.SizeF(698F, 226.06F);
            this.lblCashBox.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // lblPaymentsTitle
            // 
            this.lblPaymentsTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.lblPaymentsTitle.Dpi = 254F;
            this.lblPaymentsTitle.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblPaymentsTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 1080.413F);
            this.lblPaymentsTitle.Name = "lblPaymentsTitle";
            this.lblPaymentsTitle.SizeF = new System.Drawing.SizeF(698F, 80.53906F);
            this.lblPaymentsTitle.Text = "طرق الدفع";
            this.lblPaymentsTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // lblPayments
            // 
            this.lblPayments.Dpi = 254F;
            this.lblPayments.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F);
            this.lblPayments.LocationFloat = new DevExpress.Utils.PointFloat(0F, 1166.952F);
            this.lblPayments.Multiline = true;
            this.lblPayments.Name = "lblPayments";
            this.lblPayments.SizeF = new System.Drawing.SizeF(698F, 1742.44F);
            this.lblPayments.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopRight;
            // 
            // lblDiffTitle
            // 
            this.lblDiffTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.lblDiffTitle.Dpi = 254F;
            this.lblDiffTitle.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDiffTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 2949.792F);
            this.lblDiffTitle.Name = "lblDiffTitle";
            this.lblDiffTitle.SizeF = new System.Drawing.SizeF(698F, 99.06006F);
            this.lblDiffTitle.Text = "الفروقات";
            this.lblDiffTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // lblDiff
            // 
            this.lblDiff.Dpi = 254F;
            this.lblDiff.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F);
            this.lblDiff.LocationFloat = new DevExpress.Utils.PointFloat(0F, 3048.852F);
            this.lblDiff.Multiline = true;
            this.lblDiff.Name = "lblDiff";
            this.lblDiff.SizeF = new System.Drawing.SizeF(698F, 1160.78F);
            this.lblDiff.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopRight;
            // 
            // lblLedgerTitle
            // 
            this.lblLedgerTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.lblLedgerTitle.Dpi = 254F;
            this.lblLedgerTitle.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblLedgerTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 4222.632F);
            this.lblLedgerTitle.Name = "lblLedgerTitle";
            this.lblLedgerTitle.SizeF = new System.Drawing.SizeF(698F, 91.12256F);
            this.lblLedgerTitle.Text = "توازن القيد";
            this.lblLedgerTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // lblLedger
            // 
            this.lblLedger.Dpi = 254F;
            this.lblLedger.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F);
            this.lblLedger.LocationFloat = new DevExpress.Utils.PointFloat(0F, 4317.755F);
            this.lblLedger.Multiline = true;
            this.lblLedger.Name = "lblLedger";
            this.lblLedger.SizeF = new System.Drawing.SizeF(698F, 1000.76F);
            this.lblLedger.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopRight;
            // 
            // lblDiagnosticsTitle
            // 
            this.lblDiagnosticsTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.lblDiagnosticsTitle.Dpi = 254F;
            this.lblDiagnosticsTitle.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDiagnosticsTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 5330.515F);
            this.lblDiagnosticsTitle.Name = "lblDiagnosticsTitle";
            this.lblDiagnosticsTitle.SizeF = new System.Drawing.SizeF(698F, 91.12256F);
            this.lblDiagnosticsTitle.Text = "تشخيص الإقفال";
            this.lblDiagnosticsTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // lblDiagnostics
            // 
            this.lblDiagnostics.Dpi = 254F;
            this.lblDiagnostics.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F);
            this.lblDiagnostics.LocationFloat = new DevExpress.Utils.PointFloat(0F, 5427.637F);
            this.lblDiagnostics.Multiline = true;
            this.lblDiagnostics.Name = "lblDiagnostics";
            this.lblDiagnostics.SizeF = new System.Drawing.SizeF(698F, 452.12F);
            this.lblDiagnostics.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopRight;
            // 
            // lblFooter
            // 
            this.lblFooter.Dpi = 254F;
            this.lblFooter.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F);
            this.lblFooter.LocationFloat = new DevExpress.Utils.PointFloat(0F, 5899.757F);
            this.lblFooter.Multiline = true;
            this.lblFooter.Name = "lblFooter";
            this.lblFooter.SizeF = new System.Drawing.SizeF(698F, 553.72F);
            this.lblFooter.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // topMarginBand1
            // 
            this.topMarginBand1.Dpi = 254F;
            this.topMarginBand1.HeightF = 25.4F;
            this.topMarginBand1.Name = "topMarginBand1";
            // 
            // bottomMarginBand1
            // 
            this.bottomMarginBand1.Dpi = 254F;
            this.bottomMarginBand1.HeightF = 25.4F;
            this.bottomMarginBand1.Name = "bottomMarginBand1";
            // 
            // RptPosShiftReconciliation80mm
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.Detail,
            this.topMarginBand1,
            this.bottomMarginBand1});
            this.Dpi = 254F;
            this.Margins = new DevExpress.Drawing.DXMargins(50.8F, 50.8F, 25.4F, 25.4F);
            this.PageHeight = 3000;
            this.PageWidth = 800;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            this.ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;
            this.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;
            this.RollPaper = true;
            this.ShowPrintMarginsWarning = false;
            this.SnapGridSize = 25F;
            this.Version = "24.2";
            xrWatermark1.Id = "00000753-2f15-4c5e-88f0-4cfa0f325f70";
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();

        }

        #endregion

        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.XRLabel lblCompanyName;
        private DevExpress.XtraReports.UI.XRLabel lblTitle;
        private DevExpress.XtraReports.UI.XRLabel lblShift;
        private DevExpress.XtraReports.UI.XRLabel lblPeriod;
        private DevExpress.XtraReports.UI.XRLabel lblCashBox;
        private DevExpress.XtraReports.UI.XRLabel lblPaymentsTitle;
        private DevExpress.XtraReports.UI.XRLabel lblPayments;
        private DevExpress.XtraReports.UI.XRLabel lblDiffTitle;
        private DevExpress.XtraReports.UI.XRLabel lblDiff;
        private DevExpress.XtraReports.UI.XRLabel lblLedgerTitle;
        private DevExpress.XtraReports.UI.XRLabel lblLedger;
        private DevExpress.XtraReports.UI.XRLabel lblDiagnosticsTitle;
        private DevExpress.XtraReports.UI.XRLabel lblDiagnostics;
        private DevExpress.XtraReports.UI.XRLabel lblFooter;
        private DevExpress.XtraReports.UI.TopMarginBand topMarginBand1;
        private DevExpress.XtraReports.UI.BottomMarginBand bottomMarginBand1;
    }
}
