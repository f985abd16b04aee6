using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;

namespace RalveDor.AppReports.Report
{
    public class RptMakeLableItem : XtraReport
    {
        private IContainer components = null;
        private TopMarginBand TopMargin;
        private BottomMarginBand BottomMargin;
        private DetailBand Detail;

        public RptMakeLableItem(System.Data.DataTable data, LabelOptions opt)
        {
            InitializeReport(data, opt);
        }

        // ---- helper: millimeters -> report units (1/10 mm) ----
        private static int ToRepUnits(double mm) => (int)System.Math.Round(mm * 10.0);

        private void InitializeReport(System.Data.DataTable dataSource, LabelOptions opt)
        {
            // ---- Page setup ----
            this.ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;

            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            this.PageWidth = ToRepUnits(opt.PageWidthMm);
            this.PageHeight = ToRepUnits(opt.PageHeightMm);
            this.Margins = new System.Drawing.Printing.Margins(
                ToRepUnits(opt.MarginLeftMm),
                ToRepUnits(opt.MarginRightMm),
                ToRepUnits(opt.MarginTopMm),
                ToRepUnits(opt.MarginBottomMm));

            // ---- Detail band with columnar layout ----
            var detail = new DetailBand();
            detail.HeightF = ToRepUnits(opt.LabelHeightMm);
            detail.MultiColumn.Mode = MultiColumnMode.UseColumnCount;
            detail.MultiColumn.ColumnCount = System.Math.Max(1, opt.Columns);
            detail.MultiColumn.ColumnSpacing = ToRepUnits(opt.ColumnSpacingMm);
            detail.MultiColumn.Layout = ColumnLayout.AcrossThenDown; // خیلی مهم
            detail.MultiColumn.ColumnWidth = ToRepUnits(opt.LabelWidthMm);
            this.Bands.Add(detail);

            // ---- inner panel (هر برچسب) ----
            var panel = new XRPanel();
            panel.Borders = DevExpress.XtraPrinting.BorderSide.None;
            panel.WidthF = ToRepUnits(opt.LabelWidthMm);
            panel.HeightF = ToRepUnits(opt.LabelHeightMm);
            panel.Padding = new PaddingInfo(2, 2, 2, 2, 100);
            detail.Controls.Add(panel);

            // ---- Item name (ChrCode) by Expression Binding ----
            XRLabel lblName = null;
            float yName = 0;
            if (opt.ShowItemName)
            {
                lblName = new XRLabel();
                lblName.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[ChrCode]"));
                lblName.Font = new DevExpress.Drawing.DXFont("Tahoma", (float)opt.BaseFontSize, DevExpress.Drawing.DXFontStyle.Bold);
                lblName.Padding = new PaddingInfo(0, 0, 0, 0);
                lblName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
                lblName.CanGrow = true;
                lblName.Multiline = true;
                lblName.LocationF = new DevExpress.Utils.PointFloat(0, 0);     // استفاده از DevExpress.Utils.Point
                lblName.SizeF = new SizeF(ToRepUnits(opt.LabelWidthMm), ToRepUnits(7));
                panel.Controls.Add(lblName);
                yName = ToRepUnits(7);
            }

            // ---- Barcode control ----
            var barcode = new XRBarCode();
            barcode.ExpressionBindings.Add(
                new ExpressionBinding("BeforePrint", "Text", "[PrimaryBarcode]")
            );
            barcode.AutoModule = true; // اندازه ماژول خودکار
            barcode.ShowText = opt.ShowBarcodeText;
            barcode.Alignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            // نوع بارکد: Code128 (کاراکترست مختلف)
            barcode.Symbology = new Code128Generator
            {
                CharacterSet = Code128Charset.CharsetA // می‌توان عوض کرد (B, C, A)
            };

            // قیمت پایین‌تر
            var priceY = opt.ShowPrice ? ToRepUnits(7) : 0;
            barcode.LocationF = new DevExpress.Utils.PointFloat(0, yName); // استفاده از DevExpress.Utils.PointFloat
            barcode.SizeF = new SizeF(ToRepUnits(opt.LabelWidthMm), ToRepUnits(opt.LabelHeightMm) - yName - priceY);
            panel.Controls.Add(barcode);

            // ---- Optional price text ----
            if (opt.ShowPrice)
            {
                var lblPrice = new XRLabel();
                lblPrice.ExpressionBindings.Add(
                    new ExpressionBinding("BeforePrint", "Text",
                        string.IsNullOrWhiteSpace(opt.CurrencyPrefix)
                         ? "FormatString('{0:" + opt.PriceFormat + "}', [unionAmount])"
                         : "'" + opt.CurrencyPrefix + " ' + FormatString('{0:" + opt.PriceFormat + "}', [unionAmount])"
                    )
                );
                lblPrice.Font = new DevExpress.Drawing.DXFont("Tahoma", (float)opt.BaseFontSize, DevExpress.Drawing.DXFontStyle.Regular);
                lblPrice.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
                lblPrice.LocationF = new DevExpress.Utils.PointFloat(0, ToRepUnits(opt.LabelHeightMm) - ToRepUnits(7));
                lblPrice.SizeF = new SizeF(ToRepUnits(opt.LabelWidthMm), ToRepUnits(7));
                panel.Controls.Add(lblPrice);
            }

            this.DataSource = dataSource;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            this.TopMargin.Name = "TopMargin";
            // 
            // BottomMargin
            // 
            this.BottomMargin.Name = "BottomMargin";
            // 
            // Detail
            // 
            this.Detail.Name = "Detail";
            // 
            // RptMakeLableItem
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.Detail});
            this.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9.75F);            this.Version = "22.2";
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }
    }
}
