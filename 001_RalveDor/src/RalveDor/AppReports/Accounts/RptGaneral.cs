/*
 * Builds a right-to-left printable report that places an external printable object, such as a
 * grid, under a header with company details, a title and a date range. The constructor lays out
 * the controls and fills the header and footer from application settings. A caller then uses
 * Configure or ConfigureForGridSimple to set the title, the dates and the printed content. Both of
 * these end with ConfigureReportWidth, which stretches the content container across the space
 * between the left and right margins.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Has no data source of its own, so all body content comes from the printable assigned at
    /// runtime.
    /// </summary>
    public class RptGaneral : DevExpress.XtraReports.UI.XtraReport
    {
        private System.ComponentModel.IContainer components;

        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.ReportHeaderBand ReportHeader;
        /// <summary>
        /// Is the only control in the Detail band and prints whatever IPrintable the Configure
        /// methods give it, so the body stays empty until one of them runs.
        /// </summary>
        private DevExpress.XtraReports.UI.PrintableComponentContainer printableComponentContainer1;
        private DevExpress.XtraReports.UI.XRLabel LblCompany;
        private DevExpress.XtraReports.UI.XRLabel LblActivity;
        private DevExpress.XtraReports.UI.XRPageInfo xrPageInfo2;
        private DevExpress.XtraReports.UI.XRPageInfo xrPageInfo1;
        private DevExpress.XtraReports.UI.XRPictureBox PicLogo;
        private DevExpress.XtraReports.UI.XRLabel LblPhone;
        private DevExpress.XtraReports.UI.XRLabel LblAddress;
        private DevExpress.XtraReports.UI.XRLabel LblUser;
        private DevExpress.XtraReports.UI.XRLabel LblNameAndType;
        private DevExpress.XtraReports.UI.XRLabel LblDateTo;
        private DevExpress.XtraReports.UI.XRLabel LblDateFrom;
        private DevExpress.XtraReports.UI.XRLabel xrLabel1;
        private DevExpress.XtraReports.UI.XRLabel xrLabel2;
        private DevExpress.XtraReports.UI.XRControlStyle xrControlStyle1;
        private DevExpress.XtraReports.UI.XRLabel xrLabel5;
        private DevExpress.XtraReports.UI.XRLabel xrLabel4;

        private readonly RalveDor.CompanyInfo _companyInfo = new RalveDor.CompanyInfo();

        public RptGaneral()
        {
            InitializeComponent();
            // InitializeComponent leaves the container's direction unset, so it is set here to
            // match the report's right-to-left layout.
            this.printableComponentContainer1.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            // Runs once, so the header shows the settings as they were at construction;
            // ConfigureForGridSimple reads only the name and address again.
            ApplyCompanyInfo();
        }

        /// <summary>
        /// تعيين بيانات الشركة في رأس التقرير
        /// </summary>
        private void ApplyCompanyInfo()
        {
            LblCompany.Text = global::App.AppSettings2.Default.ComName;
            LblAddress.Text = global::App.AppSettings2.Default.ComAddress;

            var phone = global::App.AppSettings2.Default.ComPhone;
            // A null, empty or whitespace-only phone setting falls back to a fixed literal, so the
            // phone line is never blank.
            LblPhone.Text = string.IsNullOrWhiteSpace(phone) ? "5550100" : global::App.AppSettings2.Default.ComPhone;

            LblActivity.Text = global::App.AppSettings2.Default.ComActivity;
            LblUser.Text = global::App.AppSettings2.Default.CurrUserFullName;

            // ✅ تعيين اللوغو
            PicLogo.Image = RalveDor.Classes.MelroliaCompanyIdentity.Logo(); ;
        }

        /// <summary>
        /// Sets the title to reportType, " - ", then accountName, so "Ledger" and "Cash" give
        /// "Ledger - Cash". Both dates are written as zero-padded year-month-day and are not
        /// checked for order.
        /// </summary>
        public void Configure(string reportType, string accountName, DateTime from, DateTime to, DevExpress.XtraPrinting.IPrintable printable)
        {
            LblNameAndType.Text = reportType + " - " + accountName;
            LblDateFrom.Text = from.ToString("yyyy-MM-dd");
            LblDateTo.Text = to.ToString("yyyy-MM-dd");

            // Replaces any earlier content, so whichever Configure method runs last decides what
            // prints.
            this.printableComponentContainer1.PrintableComponent = printable;

            ConfigureReportWidth();
        }

        /// <summary>
        /// Unlike Configure, this uses the title alone, enlarges and centres it, and sets the
        /// grid's own print options. A null grid returns at once and leaves the report with no
        /// content.
        /// </summary>
        public void ConfigureForGridSimple(DevExpress.XtraGrid.GridControl grid, string reportTitle, DateTime from, DateTime to)
        {
            if (grid == null) return;

            LblNameAndType.Text = reportTitle;
            LblNameAndType.Font = new Font("Arial", 14, FontStyle.Bold);
            LblNameAndType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            LblDateFrom.Text = from.ToString("yyyy-MM-dd");
            LblDateTo.Text = to.ToString("yyyy-MM-dd");

            LblCompany.Text = global::App.AppSettings2.Default.ComName;
            LblAddress.Text = global::App.AppSettings2.Default.ComAddress;
            // Sets right-to-left on the report and the container again, so the grid prints
            // mirrored even if these were changed after construction.
            this.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;
            this.printableComponentContainer1.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;

            // If the view is not a GridView, the styling below is skipped, but the grid is still
            // printed with its current settings.
            DevExpress.XtraGrid.Views.Grid.GridView gv =
                grid.MainView as DevExpress.XtraGrid.Views.Grid.GridView;

            // أضمن اللغة/الاتجاه وقت الطباعة لهذا الجريد
            grid.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
          
            if (gv != null)
            {
                gv.OptionsPrint.PrintHeader = true;
                gv.OptionsPrint.PrintFooter = true;
                gv.OptionsPrint.AllowMultilineHeaders = true;
                gv.AppearancePrint.HeaderPanel.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                gv.OptionsPrint.PrintDetails = true;
                gv.OptionsPrint.ExpandAllDetails = false;
                // With UsePrintStyles on, the AppearancePrint values set below are the ones used
                // in the printout.
                gv.OptionsPrint.UsePrintStyles = true;
                // خط أوضح للرؤوس
                gv.AppearancePrint.HeaderPanel.Font = new Font("Arial", 12, FontStyle.Bold);
                gv.AppearancePrint.HeaderPanel.BackColor = Color.LightGray;
                gv.AppearancePrint.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                gv.AppearancePrint.HeaderPanel.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                gv.PaintAppearance.HeaderPanel.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                gv.OptionsPrint.PrintFooter = true;
                gv.AppearancePrint.FooterPanel.Font = new Font("Arial", 12, FontStyle.Bold);
                // محاذاة النص في الفوتر
                gv.AppearancePrint.FooterPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                gv.AppearancePrint.FooterPanel.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                // تلوين خلفية الفوتر (اختياري)
                gv.AppearancePrint.FooterPanel.BackColor = Color.LightGray;
                gv.AppearancePrint.Row.Font = new Font("Arial", 11);

                gv.AppearancePrint.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                gv.AppearancePrint.Row.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;


                // ضمان محاذاة النص في الخلايا
                foreach (DevExpress.XtraGrid.Columns.GridColumn col in gv.Columns)
                {
                    // These cell appearances and the grid direction are changed on the caller's
                    // grid and are not restored, so the grid on screen keeps them after printing.
                    col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                    col.AppearanceCell.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                }
            }
            this.printableComponentContainer1.PrintableComponent = grid;

            ConfigureReportWidth();
        }

        /// <summary>
        /// Takes the printable width as PageWidth minus both margins. With the margins of 38 and 24
        /// and a PageWidth of 850, the container becomes 788 wide. It also moves the container to X
        /// 0 and keeps its Y, so the content starts at the left margin instead of at the initial
        /// offset of 10.
        /// </summary>
        private void ConfigureReportWidth()
        {
            float pageWidth = this.PageWidth;
            float leftMargin = this.Margins.Left;
            float rightMargin = this.Margins.Right;
            float contentWidth = pageWidth - leftMargin - rightMargin;

           
            printableComponentContainer1.LocationF = new DevExpress.Utils.PointFloat(0f, printableComponentContainer1.LocationF.Y);
            printableComponentContainer1.WidthF = contentWidth;
           
        }

        /// <summary>
        /// Disposes the component container only on an explicit Dispose, not from a finalizer, and
        /// then passes the call to the base report.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Designer

        /// <summary>
        /// The header band holds the company labels, the logo, the date labels and the title. The
        /// bottom margin band holds the user, the print time and the page number. The top and
        /// bottom Margins values equal the heights of the TopMargin and BottomMargin bands.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.xrLabel4 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel5 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPageInfo1 = new DevExpress.XtraReports.UI.XRPageInfo();
            this.xrPageInfo2 = new DevExpress.XtraReports.UI.XRPageInfo();
            this.LblUser = new DevExpress.XtraReports.UI.XRLabel();
            Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.printableComponentContainer1 = new DevExpress.XtraReports.UI.PrintableComponentContainer();
            ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.xrLabel1 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel2 = new DevExpress.XtraReports.UI.XRLabel();
            this.LblDateTo = new DevExpress.XtraReports.UI.XRLabel();
            this.LblDateFrom = new DevExpress.XtraReports.UI.XRLabel();
            this.LblNameAndType = new DevExpress.XtraReports.UI.XRLabel();
            this.PicLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LblPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.LblAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.LblCompany = new DevExpress.XtraReports.UI.XRLabel();
            this.LblActivity = new DevExpress.XtraReports.UI.XRLabel();
            this.xrControlStyle1 = new DevExpress.XtraReports.UI.XRControlStyle();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            TopMargin.HeightF = 29.16667F;
            TopMargin.Name = "TopMargin";
            // 
            // BottomMargin
            // 
            BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrLabel4,
            this.xrLabel5,
            this.xrPageInfo1,
            this.xrPageInfo2,
            this.LblUser});
            BottomMargin.HeightF = 76.91568F;
            BottomMargin.Name = "BottomMargin";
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
            this.xrLabel4.Text = "Developed by Example Software - 5550199";
            this.xrLabel4.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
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
            this.xrLabel5.Text = "تم الإنشاء بواسطة:";
            this.xrLabel5.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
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
            // xrPageInfo2
            // 
            this.xrPageInfo2.Font = new DevExpress.Drawing.DXFont("Arial", 10F);
            this.xrPageInfo2.LocationFloat = new DevExpress.Utils.PointFloat(568.5829F, 5.666611F);
            this.xrPageInfo2.Name = "xrPageInfo2";
            this.xrPageInfo2.Padding = new DevExpress.XtraPrinting.PaddingInfo(20, 2, 0, 0, 100F);
            this.xrPageInfo2.PageInfo = DevExpress.XtraPrinting.PageInfo.DateTime;
            this.xrPageInfo2.SizeF = new System.Drawing.SizeF(207.4169F, 23F);
            this.xrPageInfo2.StylePriority.UseFont = false;
            this.xrPageInfo2.StylePriority.UsePadding = false;
            this.xrPageInfo2.StylePriority.UseTextAlignment = false;
            this.xrPageInfo2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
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
            // Detail
            // 
            Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.printableComponentContainer1});
            Detail.Name = "Detail";
            // 
            // printableComponentContainer1
            // 
            this.printableComponentContainer1.LocationFloat = new DevExpress.Utils.PointFloat(10.00001F, 0F);
            this.printableComponentContainer1.Name = "printableComponentContainer1";
            this.printableComponentContainer1.SizeF = new System.Drawing.SizeF(765.9998F, 100F);
            // 
            // ReportHeader
            // 
            ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrLabel1,
            this.xrLabel2,
            this.LblDateTo,
            this.LblDateFrom,
            this.LblNameAndType,
            this.PicLogo,
            this.LblPhone,
            this.LblAddress,
            this.LblCompany,
            this.LblActivity});
            ReportHeader.HeightF = 220.3334F;
            ReportHeader.Name = "ReportHeader";
            // 
            // xrLabel1
            // 
            this.xrLabel1.BackColor = System.Drawing.Color.Transparent;
            this.xrLabel1.Font = new DevExpress.Drawing.DXFont("Arial", 12F);
            this.xrLabel1.LocationFloat = new DevExpress.Utils.PointFloat(10.00001F, 129.0417F);
            this.xrLabel1.Multiline = true;
            this.xrLabel1.Name = "xrLabel1";
            this.xrLabel1.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 2, 0, 0, 100F);
            this.xrLabel1.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrLabel1.SizeF = new System.Drawing.SizeF(82.91663F, 25.12497F);
            this.xrLabel1.StylePriority.UseBackColor = false;
            this.xrLabel1.StylePriority.UseFont = false;
            this.xrLabel1.StylePriority.UsePadding = false;
            this.xrLabel1.StylePriority.UseTextAlignment = false;
            this.xrLabel1.Text = "من تاريخ:";
            this.xrLabel1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrLabel2
            // 
            this.xrLabel2.BackColor = System.Drawing.Color.Transparent;
            this.xrLabel2.Font = new DevExpress.Drawing.DXFont("Arial", 12F);
            this.xrLabel2.LocationFloat = new DevExpress.Utils.PointFloat(10.00007F, 156.1667F);
            this.xrLabel2.Multiline = true;
            this.xrLabel2.Name = "xrLabel2";
            this.xrLabel2.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 2, 0, 0, 100F);
            this.xrLabel2.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrLabel2.SizeF = new System.Drawing.SizeF(82.91663F, 25.12497F);
            this.xrLabel2.StylePriority.UseBackColor = false;
            this.xrLabel2.StylePriority.UseFont = false;
            this.xrLabel2.StylePriority.UsePadding = false;
            this.xrLabel2.StylePriority.UseTextAlignment = false;
            this.xrLabel2.Text = "إلى تاريخ:";
            this.xrLabel2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblDateTo
            // 
            this.LblDateTo.Font = new DevExpress.Drawing.DXFont("Arial", 12F);
            this.LblDateTo.LocationFloat = new DevExpress.Utils.PointFloat(95.91672F, 156.1667F);
            this.LblDateTo.Multiline = true;
            this.LblDateTo.Name = "LblDateTo";
            this.LblDateTo.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.LblDateTo.SizeF = new System.Drawing.SizeF(189.4582F, 25.12497F);
            this.LblDateTo.StylePriority.UseFont = false;
            this.LblDateTo.StylePriority.UsePadding = false;
            this.LblDateTo.StylePriority.UseTextAlignment = false;
            this.LblDateTo.Text = "LblDateFrom";
            this.LblDateTo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblDateFrom
            // 
            this.LblDateFrom.Font = new DevExpress.Drawing.DXFont("Arial", 12F);
            this.LblDateFrom.LocationFloat = new DevExpress.Utils.PointFloat(95.9166F, 129.0417F);
            this.LblDateFrom.Multiline = true;
            this.LblDateFrom.Name = "LblDateFrom";
            this.LblDateFrom.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.LblDateFrom.SizeF = new System.Drawing.SizeF(189.4581F, 25.12495F);
            this.LblDateFrom.StylePriority.UseFont = false;
            this.LblDateFrom.StylePriority.UsePadding = false;
            this.LblDateFrom.StylePriority.UseTextAlignment = false;
            this.LblDateFrom.Text = "LblDateFrom";
            this.LblDateFrom.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblNameAndType
            // 
            this.LblNameAndType.BackColor = System.Drawing.Color.Transparent;
            this.LblNameAndType.BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Solid;
            this.LblNameAndType.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.LblNameAndType.Font = new DevExpress.Drawing.DXFont("Arial", 12F);
            this.LblNameAndType.ForeColor = System.Drawing.Color.Black;
            this.LblNameAndType.LocationFloat = new DevExpress.Utils.PointFloat(9.999996F, 182.2917F);
            this.LblNameAndType.Multiline = true;
            this.LblNameAndType.Name = "LblNameAndType";
            this.LblNameAndType.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 22, 0, 0, 100F);
            this.LblNameAndType.SizeF = new System.Drawing.SizeF(765.9998F, 38.04175F);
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
            this.LblPhone.Text = "5550000";
            this.LblPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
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
            this.LblAddress.Text = "Address";
            this.LblAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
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
            this.LblCompany.Text = "Company";
            this.LblCompany.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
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
            this.LblActivity.Text = "وصف الفاعلية";
            this.LblActivity.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            // 
            // xrControlStyle1
            // 
            this.xrControlStyle1.Name = "xrControlStyle1";
            this.xrControlStyle1.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            // 
            // RptGaneral
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            TopMargin,
            BottomMargin,
            Detail,
            ReportHeader});
            this.Font = new DevExpress.Drawing.DXFont("Arial", 9.75F);
            this.Margins = new DevExpress.Drawing.DXMargins(38F, 24F, 29.16667F, 76.91568F);
            this.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;
            this.StyleSheet.AddRange(new DevExpress.XtraReports.UI.XRControlStyle[] {
            this.xrControlStyle1});
            this.Version = "24.2";
            xrWatermark1.Id = "Watermark1";
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();

        }

        #endregion
    }
}
