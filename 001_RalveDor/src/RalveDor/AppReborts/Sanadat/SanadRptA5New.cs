/*
 * A landscape A5 DevExpress report prints a single receipt or payment voucher. The constructor
 * fills the header and footer from AppSettings2 and the company logo. A caller then passes one
 * voucher's values to Load_Sanad_Data. That method picks the title and description wording from
 * the Type string and writes the date, code, account, note, amounts and currency into the detail
 * band's tables. If Load_Sanad_Data is not called before rendering, those cells keep their
 * designer placeholders or stay blank.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Docking2010;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using BelroFen.Classes;
using DevExpress.XtraEditors.Mask;
using RalveDor.MelroliaCoreClasses;
using RalveDor.Properties;
using System.Collections.Generic;
using DevExpress.XtraSplashScreen;
using DataAccess;
using RalveDor.Classes;
using RalveDor.MelroliaModels;
using App;

namespace RalveDor.AppReborts.Sanadat
{
    public class SanadRptA5New : DevExpress.XtraReports.UI.XtraReport
    {
        public SanadRptA5New()
        {
            // InitializeComponent has to run first because it creates every label assigned below;
            // touching them earlier would throw a NullReferenceException.
            InitializeComponent();
            LblComName.Text = AppSettings2.Default.ComName;
            LblAddress.Text = AppSettings2.Default.ComAddress;
            UserName.Text = AppSettings2.Default.CurrUserFullName;
            // A null, empty or whitespace-only phone setting prints as an empty label, so the
            // placeholder text "LblPhone" never reaches the page.
            LblPhone.Text = string.IsNullOrWhiteSpace(AppSettings2.Default.ComPhone) ? "" : AppSettings2.Default.ComPhone;
            ComActivite.Text = AppSettings2.Default.ComActivity;
            // The picture box uses StretchImage, so the logo is scaled to the fixed 226 by 142 box
            // whatever its aspect ratio.
            PicLogo.Image = MelroliaCompanyIdentity.Logo();
        }


        /// <summary>
        /// Only an exact, case-sensitive match of Type with the receipt string selects the receipt
        /// wording; any other value, including null, falls through to the payment wording. Type
        /// itself is also printed unchanged in the large ShType cell.
        /// </summary>
        public void Load_Sanad_Data(DateTime Date, string Code, string accName, string Note, string Type, decimal Amount, decimal Rassed, decimal Safy, string CurrName)
        {
            // نوع السند Type في لاندسكيب سواء كان سند قبض أو صرف
            if (Type == "مبلغ مقبوض")
            {
                LblDescraption.Text = "بموجب السند اعلاه حصلنا من السيد:";
                LblTitelName.Text = "سند قـبــض";
            }
            else
            {
                // نوع السند Type في لاندسكيب سواء كان سند قبض أو صرف
                LblDescraption.Text = "بموجب السند اعلاه دفعنا الى السيد:";
                LblTitelName.Text = "سند صـــرف";
            }

            // The "/" in a custom format is the current culture's date separator, and day and
            // month are zero-padded to two digits.
            ShDate.Text = Date.ToString("dd/MM/yyyy");
            ShCode.Text = Code;
            AccName.Text = accName;
            ShNotes.Text = Note; 
            ShType.Text = Type;
            // The main amount is formatted by MelroliaMoneyPrint.FormatBase, while the two amounts
            // below use plain fixed-point strings.
            ShAmount.Text = MelroliaMoneyPrint.FormatBase(Amount);


            // "F2" rounds to two decimals with no group separators, e.g. 1234.567 becomes
            // "1234.57" and 12.5 becomes "12.50".
            ShRassed.Text = Rassed.ToString("F2");
            ShSafy.Text = Safy.ToString("F2");


            // The chained assignment puts the same currency name beside all three amount rows.
            CurrName1.Text = CurrName2.Text = CurrName3.Text = CurrName;
            AccName.Text = accName;
        }



        #region Designer

        #region Fields and Properties

        private CompanyInfo xInFo = new CompanyInfo();


        #endregion

        #region Methods
        /// <summary>
        /// Cleans up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components holds the container created in InitializeComponent, which owns
            // xtraTabbedMdiManager1. It is disposed only on an explicit Dispose, and base.Dispose
            // runs on every path.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }






        #endregion

        #region Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.xrLabel3 = new DevExpress.XtraReports.UI.XRLabel();
            this.UserName = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel2 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPageInfo1 = new DevExpress.XtraReports.UI.XRPageInfo();
            this.xrLabel1 = new DevExpress.XtraReports.UI.XRLabel();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.xrPanel1 = new DevExpress.XtraReports.UI.XRPanel();
            this.xrPanel2 = new DevExpress.XtraReports.UI.XRPanel();
            this.xrTable4 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow3 = new DevExpress.XtraReports.UI.XRTableRow();
            this.ShType = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTable3 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow4 = new DevExpress.XtraReports.UI.XRTableRow();
            this.ShDate = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell6 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTable2 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow2 = new DevExpress.XtraReports.UI.XRTableRow();
            this.ShCode = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell5 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTable1 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow1 = new DevExpress.XtraReports.UI.XRTableRow();
            this.AccName = new DevExpress.XtraReports.UI.XRTableCell();
            this.LblTitelName = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow5 = new DevExpress.XtraReports.UI.XRTableRow();
            this.CurrName1 = new DevExpress.XtraReports.UI.XRTableCell();
            this.ShAmount = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell9 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow6 = new DevExpress.XtraReports.UI.XRTableRow();
            this.CurrName2 = new DevExpress.XtraReports.UI.XRTableCell();
            this.ShRassed = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell12 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow7 = new DevExpress.XtraReports.UI.XRTableRow();
            this.CurrName3 = new DevExpress.XtraReports.UI.XRTableCell();
            this.ShSafy = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell15 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow8 = new DevExpress.XtraReports.UI.XRTableRow();
            this.ShNotes = new DevExpress.XtraReports.UI.XRTableCell();
            this.LblDescraption = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.LblAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.LblPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.LblComName = new DevExpress.XtraReports.UI.XRLabel();
            this.ComActivite = new DevExpress.XtraReports.UI.XRLabel();
            this.PicLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.xtraTabbedMdiManager1 = new DevExpress.XtraTabbedMdi.XtraTabbedMdiManager(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.xrTable4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xtraTabbedMdiManager1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            this.TopMargin.HeightF = 28.125F;
            this.TopMargin.Name = "TopMargin";
            // 
            // BottomMargin
            // 
            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrLabel3,
            this.UserName,
            this.xrLabel2,
            this.xrPageInfo1,
            this.xrLabel1});
            this.BottomMargin.HeightF = 55.73006F;
            this.BottomMargin.Name = "BottomMargin";
            // 
            // xrLabel3
            // 
            this.xrLabel3.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 9F);
            this.xrLabel3.ForeColor = System.Drawing.Color.DimGray;
            this.xrLabel3.LocationFloat = new DevExpress.Utils.PointFloat(310.6306F, 9.999911F);
            this.xrLabel3.Multiline = true;
            this.xrLabel3.Name = "xrLabel3";
            this.xrLabel3.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 4, 0, 0, 100F);
            this.xrLabel3.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel3.SizeF = new System.Drawing.SizeF(169.5976F, 23F);
            this.xrLabel3.StylePriority.UseFont = false;
            this.xrLabel3.StylePriority.UseForeColor = false;
            this.xrLabel3.StylePriority.UsePadding = false;
            this.xrLabel3.StylePriority.UseTextAlignment = false;
            this.xrLabel3.Text = "تم إنشاء هذا المستند بواسطة برنامج دقيق لإدارة الشركات";
            this.xrLabel3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // UserName
            // 
            this.UserName.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 9F);
            this.UserName.LocationFloat = new DevExpress.Utils.PointFloat(536.1253F, 9.999911F);
            this.UserName.Multiline = true;
            this.UserName.Name = "UserName";
            this.UserName.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 4, 0, 0, 100F);
            this.UserName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.UserName.SizeF = new System.Drawing.SizeF(167.375F, 23F);
            this.UserName.StylePriority.UseFont = false;
            this.UserName.StylePriority.UsePadding = false;
            this.UserName.StylePriority.UseTextAlignment = false;
            this.UserName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrLabel2
            // 
            this.xrLabel2.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 9F);
            this.xrLabel2.LocationFloat = new DevExpress.Utils.PointFloat(705.5004F, 9.999974F);
            this.xrLabel2.Multiline = true;
            this.xrLabel2.Name = "xrLabel2";
            this.xrLabel2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel2.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel2.SizeF = new System.Drawing.SizeF(52.1944F, 23F);
            this.xrLabel2.StylePriority.UseFont = false;
            this.xrLabel2.StylePriority.UseTextAlignment = false;
            this.xrLabel2.Text = "طبع بواسطة";
            this.xrLabel2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrPageInfo1
            // 
            this.xrPageInfo1.LocationFloat = new DevExpress.Utils.PointFloat(10.00001F, 10.00004F);
            this.xrPageInfo1.Name = "xrPageInfo1";
            this.xrPageInfo1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 4, 0, 0, 100F);
            this.xrPageInfo1.PageInfo = DevExpress.XtraPrinting.PageInfo.DateTime;
            this.xrPageInfo1.SizeF = new System.Drawing.SizeF(152.0833F, 23F);
            this.xrPageInfo1.StylePriority.UsePadding = false;
            this.xrPageInfo1.StylePriority.UseTextAlignment = false;
            this.xrPageInfo1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrPageInfo1.TextFormatString = "{0:dd/MM/yyyy HH:mm}";
            // 
            // xrLabel1
            // 
            this.xrLabel1.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 9F);
            this.xrLabel1.LocationFloat = new DevExpress.Utils.PointFloat(164.0833F, 9.999974F);
            this.xrLabel1.Multiline = true;
            this.xrLabel1.Name = "xrLabel1";
            this.xrLabel1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel1.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel1.SizeF = new System.Drawing.SizeF(84.37505F, 23F);
            this.xrLabel1.StylePriority.UseFont = false;
            this.xrLabel1.StylePriority.UseTextAlignment = false;
            this.xrLabel1.Text = "تاريخ الطباعة";
            this.xrLabel1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // Detail
            // 
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrPanel1});
            this.Detail.HeightF = 305.5611F;
            this.Detail.Name = "Detail";
            // 
            // xrPanel1
            // 
            this.xrPanel1.BorderColor = System.Drawing.Color.DarkGray;
            this.xrPanel1.BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Dash;
            this.xrPanel1.Borders = DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom | DevExpress.XtraPrinting.BorderSide.Left;
            this.xrPanel1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrPanel2,
            this.xrTable1});
            this.xrPanel1.LocationFloat = new DevExpress.Utils.PointFloat(10.00001F, 9.999974F);
            this.xrPanel1.Name = "xrPanel1";
            this.xrPanel1.SizeF = new System.Drawing.SizeF(762.9999F, 273.9061F);
            this.xrPanel1.StylePriority.UseBorderColor = false;
            this.xrPanel1.StylePriority.UseBorderDashStyle = false;
            this.xrPanel1.StylePriority.UseBorders = false;
            // 
            // xrPanel2
            // 
            this.xrPanel2.BackColor = System.Drawing.SystemColors.ControlLight;
            this.xrPanel2.BorderColor = System.Drawing.SystemColors.GradientInactiveCaption;
            this.xrPanel2.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrTable4,
            this.xrTable3,
            this.xrTable2});
            this.xrPanel2.LocationFloat = new DevExpress.Utils.PointFloat(2.00001F, 3.000005F);
            this.xrPanel2.Name = "xrPanel2";
            this.xrPanel2.SizeF = new System.Drawing.SizeF(756F, 77.42703F);
            this.xrPanel2.StylePriority.UseBackColor = false;
            this.xrPanel2.StylePriority.UseBorderColor = false;
            // 
            // xrTable4
            // 
            this.xrTable4.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTable4.LocationFloat = new DevExpress.Utils.PointFloat(298.6306F, 10.00001F);
            this.xrTable4.Name = "xrTable4";
            this.xrTable4.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable4.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow3});
            this.xrTable4.SizeF = new System.Drawing.SizeF(169.5976F, 57.21162F);
            this.xrTable4.StylePriority.UseBorders = false;
            // 
            // xrTableRow3
            // 
            this.xrTableRow3.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.ShType});
            this.xrTableRow3.Name = "xrTableRow3";
            this.xrTableRow3.Weight = 1D;
            // 
            // ShType
            // 
            this.ShType.BorderColor = System.Drawing.Color.DarkGray;
            this.ShType.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.ShType.BorderWidth = 0F;
            this.ShType.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 25F, DevExpress.Drawing.DXFontStyle.Bold);
            this.ShType.ForeColor = System.Drawing.SystemColors.Highlight;
            this.ShType.Multiline = true;
            this.ShType.Name = "ShType";
            this.ShType.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.ShType.StylePriority.UseBorderColor = false;
            this.ShType.StylePriority.UseBorders = false;
            this.ShType.StylePriority.UseBorderWidth = false;
            this.ShType.StylePriority.UseFont = false;
            this.ShType.StylePriority.UseForeColor = false;
            this.ShType.StylePriority.UsePadding = false;
            this.ShType.StylePriority.UseTextAlignment = false;
            this.ShType.Text = "Type";
            this.ShType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomCenter;
            this.ShType.Weight = 1.5979162377883769D;
            // 
            // xrTable3
            // 
            this.xrTable3.AnchorHorizontal = DevExpress.XtraReports.UI.HorizontalAnchorStyles.Right;
            this.xrTable3.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTable3.LocationFloat = new DevExpress.Utils.PointFloat(7.999983F, 17.75323F);
            this.xrTable3.Name = "xrTable3";
            this.xrTable3.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable3.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow4});
            this.xrTable3.SizeF = new System.Drawing.SizeF(218.0417F, 36.4584F);
            this.xrTable3.StylePriority.UseBorders = false;
            // 
            // xrTableRow4
            // 
            this.xrTableRow4.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.ShDate,
            this.xrTableCell6});
            this.xrTableRow4.Name = "xrTableRow4";
            this.xrTableRow4.Weight = 1D;
            // 
            // ShDate
            // 
            this.ShDate.BorderColor = System.Drawing.Color.DarkGray;
            this.ShDate.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.ShDate.Font = new DevExpress.Drawing.DXFont("Arial Unicode MS", 11F);
            this.ShDate.ForeColor = System.Drawing.Color.Black;
            this.ShDate.Multiline = true;
            this.ShDate.Name = "ShDate";
            this.ShDate.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 6, 0, 0, 100F);
            this.ShDate.StylePriority.UseBorderColor = false;
            this.ShDate.StylePriority.UseBorders = false;
            this.ShDate.StylePriority.UseFont = false;
            this.ShDate.StylePriority.UseForeColor = false;
            this.ShDate.StylePriority.UsePadding = false;
            this.ShDate.StylePriority.UseTextAlignment = false;
            this.ShDate.Text = "Date";
            this.ShDate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.ShDate.Weight = 1.3021574890249321D;
            // 
            // xrTableCell6
            // 
            this.xrTableCell6.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableCell6.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTableCell6.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 11F);
            this.xrTableCell6.ForeColor = System.Drawing.Color.Black;
            this.xrTableCell6.Multiline = true;
            this.xrTableCell6.Name = "xrTableCell6";
            this.xrTableCell6.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 2, 0, 0, 100F);
            this.xrTableCell6.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell6.StylePriority.UseBorderColor = false;
            this.xrTableCell6.StylePriority.UseBorders = false;
            this.xrTableCell6.StylePriority.UseFont = false;
            this.xrTableCell6.StylePriority.UseForeColor = false;
            this.xrTableCell6.StylePriority.UsePadding = false;
            this.xrTableCell6.StylePriority.UseTextAlignment = false;
            this.xrTableCell6.Text = "التاريخ";
            this.xrTableCell6.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell6.Weight = 1.0829518260212754D;
            // 
            // xrTable2
            // 
            this.xrTable2.AnchorHorizontal = DevExpress.XtraReports.UI.HorizontalAnchorStyles.Right;
            this.xrTable2.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTable2.LocationFloat = new DevExpress.Utils.PointFloat(524.1253F, 17.75326F);
            this.xrTable2.Name = "xrTable2";
            this.xrTable2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable2.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow2});
            this.xrTable2.SizeF = new System.Drawing.SizeF(204.875F, 36.45837F);
            this.xrTable2.StylePriority.UseBorders = false;
            // 
            // xrTableRow2
            // 
            this.xrTableRow2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.ShCode,
            this.xrTableCell5});
            this.xrTableRow2.Name = "xrTableRow2";
            this.xrTableRow2.Weight = 1D;
            // 
            // ShCode
            // 
            this.ShCode.BorderColor = System.Drawing.Color.DarkGray;
            this.ShCode.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.ShCode.Font = new DevExpress.Drawing.DXFont("Arial Unicode MS", 11F);
            this.ShCode.ForeColor = System.Drawing.Color.Black;
            this.ShCode.Multiline = true;
            this.ShCode.Name = "ShCode";
            this.ShCode.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 6, 0, 0, 100F);
            this.ShCode.StylePriority.UseBorderColor = false;
            this.ShCode.StylePriority.UseBorders = false;
            this.ShCode.StylePriority.UseFont = false;
            this.ShCode.StylePriority.UseForeColor = false;
            this.ShCode.StylePriority.UsePadding = false;
            this.ShCode.StylePriority.UseTextAlignment = false;
            this.ShCode.Text = "Code";
            this.ShCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.ShCode.Weight = 1.126980739117923D;
            // 
            // xrTableCell5
            // 
            this.xrTableCell5.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableCell5.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTableCell5.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 11F);
            this.xrTableCell5.ForeColor = System.Drawing.Color.Black;
            this.xrTableCell5.Multiline = true;
            this.xrTableCell5.Name = "xrTableCell5";
            this.xrTableCell5.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 2, 0, 0, 100F);
            this.xrTableCell5.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell5.StylePriority.UseBorderColor = false;
            this.xrTableCell5.StylePriority.UseBorders = false;
            this.xrTableCell5.StylePriority.UseFont = false;
            this.xrTableCell5.StylePriority.UseForeColor = false;
            this.xrTableCell5.StylePriority.UsePadding = false;
            this.xrTableCell5.StylePriority.UseTextAlignment = false;
            this.xrTableCell5.Text = "الرقم";
            this.xrTableCell5.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell5.Weight = 1.0422822332803054D;
            // 
            // xrTable1
            // 
            this.xrTable1.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTable1.Font = new DevExpress.Drawing.DXFont("Arial Unicode MS", 12F);
            this.xrTable1.LocationFloat = new DevExpress.Utils.PointFloat(2.000006F, 89.42704F);
            this.xrTable1.Name = "xrTable1";
            this.xrTable1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable1.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow1,
            this.xrTableRow5,
            this.xrTableRow6,
            this.xrTableRow7,
            this.xrTableRow8});
            this.xrTable1.SizeF = new System.Drawing.SizeF(756F, 171.56F);
            this.xrTable1.StylePriority.UseBorders = false;
            this.xrTable1.StylePriority.UseFont = false;
            // 
            // xrTableRow1
            // 
            this.xrTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.AccName,
            this.LblTitelName});
            this.xrTableRow1.Name = "xrTableRow1";
            this.xrTableRow1.Weight = 1D;
            // 
            // AccName
            // 
            this.AccName.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.AccName.Multiline = true;
            this.AccName.Name = "AccName";
            this.AccName.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 7, 0, 0, 100F);
            this.AccName.StylePriority.UseFont = false;
            this.AccName.StylePriority.UsePadding = false;
            this.AccName.StylePriority.UseTextAlignment = false;
            this.AccName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.AccName.Weight = 3.6297241163691445D;
            // 
            // LblTitelName
            // 
            this.LblTitelName.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.LblTitelName.Multiline = true;
            this.LblTitelName.Name = "LblTitelName";
            this.LblTitelName.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 2, 0, 0, 100F);
            this.LblTitelName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.LblTitelName.StylePriority.UseFont = false;
            this.LblTitelName.StylePriority.UsePadding = false;
            this.LblTitelName.StylePriority.UseTextAlignment = false;
            this.LblTitelName.Text = "سند صـــرف";
            this.LblTitelName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.LblTitelName.Weight = 1.1832073347545706D;
            // 
            // xrTableRow5
            // 
            this.xrTableRow5.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.CurrName1,
            this.ShAmount,
            this.xrTableCell9});
            this.xrTableRow5.Name = "xrTableRow5";
            this.xrTableRow5.Weight = 1D;
            // 
            // CurrName1
            // 
            this.CurrName1.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.CurrName1.Multiline = true;
            this.CurrName1.Name = "CurrName1";
            this.CurrName1.StylePriority.UseFont = false;
            this.CurrName1.StylePriority.UseTextAlignment = false;
            this.CurrName1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.CurrName1.Weight = 2.7190757777500054D;
            // 
            // ShAmount
            // 
            this.ShAmount.Font = new DevExpress.Drawing.DXFont("Arial Unicode MS", 13F);
            this.ShAmount.Multiline = true;
            this.ShAmount.Name = "ShAmount";
            this.ShAmount.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 7, 0, 0, 100F);
            this.ShAmount.StylePriority.UseFont = false;
            this.ShAmount.StylePriority.UsePadding = false;
            this.ShAmount.StylePriority.UseTextAlignment = false;
            this.ShAmount.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.ShAmount.TextFormatString = "{0:F2}";
            this.ShAmount.Weight = 0.9106483186233172D;
            // 
            // xrTableCell9
            // 
            this.xrTableCell9.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.xrTableCell9.Multiline = true;
            this.xrTableCell9.Name = "xrTableCell9";
            this.xrTableCell9.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 2, 0, 0, 100F);
            this.xrTableCell9.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell9.StylePriority.UseFont = false;
            this.xrTableCell9.StylePriority.UsePadding = false;
            this.xrTableCell9.StylePriority.UseTextAlignment = false;
            this.xrTableCell9.Text = "مبلغ وقدره";
            this.xrTableCell9.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell9.Weight = 1.183207354750393D;
            // 
            // xrTableRow6
            // 
            this.xrTableRow6.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.CurrName2,
            this.ShRassed,
            this.xrTableCell12});
            this.xrTableRow6.Name = "xrTableRow6";
            this.xrTableRow6.Weight = 1D;
            // 
            // CurrName2
            // 
            this.CurrName2.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.CurrName2.Multiline = true;
            this.CurrName2.Name = "CurrName2";
            this.CurrName2.StylePriority.UseFont = false;
            this.CurrName2.StylePriority.UseTextAlignment = false;
            this.CurrName2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.CurrName2.Weight = 2.719076166318819D;
            // 
            // ShRassed
            // 
            this.ShRassed.Font = new DevExpress.Drawing.DXFont("Arial Unicode MS", 13F);
            this.ShRassed.Multiline = true;
            this.ShRassed.Name = "ShRassed";
            this.ShRassed.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 7, 0, 0, 100F);
            this.ShRassed.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.ShRassed.StylePriority.UseFont = false;
            this.ShRassed.StylePriority.UsePadding = false;
            this.ShRassed.StylePriority.UseTextAlignment = false;
            this.ShRassed.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.ShRassed.TextFormatString = "{0:F2}";
            this.ShRassed.Weight = 0.9106479300545034D;
            // 
            // xrTableCell12
            // 
            this.xrTableCell12.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.xrTableCell12.Multiline = true;
            this.xrTableCell12.Name = "xrTableCell12";
            this.xrTableCell12.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 2, 0, 0, 100F);
            this.xrTableCell12.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell12.StylePriority.UseFont = false;
            this.xrTableCell12.StylePriority.UsePadding = false;
            this.xrTableCell12.StylePriority.UseTextAlignment = false;
            this.xrTableCell12.Text = "وفوائد قدرها";
            this.xrTableCell12.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell12.Weight = 1.183207354750393D;
            // 
            // xrTableRow7
            // 
            this.xrTableRow7.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.CurrName3,
            this.ShSafy,
            this.xrTableCell15});
            this.xrTableRow7.Name = "xrTableRow7";
            this.xrTableRow7.Weight = 1D;
            // 
            // CurrName3
            // 
            this.CurrName3.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.CurrName3.Multiline = true;
            this.CurrName3.Name = "CurrName3";
            this.CurrName3.StylePriority.UseFont = false;
            this.CurrName3.StylePriority.UseTextAlignment = false;
            this.CurrName3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.CurrName3.Weight = 2.719076554887633D;
            // 
            // ShSafy
            // 
            this.ShSafy.Font = new DevExpress.Drawing.DXFont("Arial Unicode MS", 13F);
            this.ShSafy.Multiline = true;
            this.ShSafy.Name = "ShSafy";
            this.ShSafy.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 7, 0, 0, 100F);
            this.ShSafy.StylePriority.UseFont = false;
            this.ShSafy.StylePriority.UsePadding = false;
            this.ShSafy.StylePriority.UseTextAlignment = false;
            this.ShSafy.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.ShSafy.TextFormatString = "{0:F2}";
            this.ShSafy.Weight = 0.9106475414856898D;
            // 
            // xrTableCell15
            // 
            this.xrTableCell15.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.xrTableCell15.Multiline = true;
            this.xrTableCell15.Name = "xrTableCell15";
            this.xrTableCell15.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 2, 0, 0, 100F);
            this.xrTableCell15.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell15.StylePriority.UseFont = false;
            this.xrTableCell15.StylePriority.UsePadding = false;
            this.xrTableCell15.StylePriority.UseTextAlignment = false;
            this.xrTableCell15.Text = "وصافي وقدره";
            this.xrTableCell15.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell15.Weight = 1.1832073547503932D;
            // 
            // xrTableRow8
            // 
            this.xrTableRow8.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.ShNotes,
            this.LblDescraption});
            this.xrTableRow8.Name = "xrTableRow8";
            this.xrTableRow8.Weight = 1D;
            // 
            // ShNotes
            // 
            this.ShNotes.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.ShNotes.Multiline = true;
            this.ShNotes.Name = "ShNotes";
            this.ShNotes.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 7, 0, 0, 100F);
            this.ShNotes.StylePriority.UseFont = false;
            this.ShNotes.StylePriority.UsePadding = false;
            this.ShNotes.StylePriority.UseTextAlignment = false;
            this.ShNotes.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.ShNotes.Weight = 3.6297241163691445D;
            // 
            // LblDescraption
            // 
            this.LblDescraption.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.LblDescraption.Multiline = true;
            this.LblDescraption.Name = "LblDescraption";
            this.LblDescraption.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 2, 0, 0, 100F);
            this.LblDescraption.StylePriority.UseFont = false;
            this.LblDescraption.StylePriority.UsePadding = false;
            this.LblDescraption.StylePriority.UseTextAlignment = false;
            this.LblDescraption.Text = "بموجب السند اعلاه حصلنا من السيد:";
            this.LblDescraption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.LblDescraption.Weight = 1.1832073347545706D;
            // 
            // ReportHeader
            // 
            this.ReportHeader.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LblAddress,
            this.LblPhone,
            this.LblComName,
            this.ComActivite,
            this.PicLogo});
            this.ReportHeader.HeightF = 151.6705F;
            this.ReportHeader.Name = "ReportHeader";
            this.ReportHeader.StylePriority.UseBorders = false;
            // 
            // LblAddress
            // 
            this.LblAddress.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 12F);
            this.LblAddress.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.LblAddress.LocationFloat = new DevExpress.Utils.PointFloat(249.9944F, 75.70477F);
            this.LblAddress.Multiline = true;
            this.LblAddress.Name = "LblAddress";
            this.LblAddress.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblAddress.SizeF = new System.Drawing.SizeF(506.66F, 28.21F);
            this.LblAddress.StylePriority.UseFont = false;
            this.LblAddress.StylePriority.UseForeColor = false;
            this.LblAddress.StylePriority.UsePadding = false;
            this.LblAddress.StylePriority.UseTextAlignment = false;
            this.LblAddress.Text = "LblAddress";
            this.LblAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblPhone
            // 
            this.LblPhone.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 11F);
            this.LblPhone.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.LblPhone.LocationFloat = new DevExpress.Utils.PointFloat(249.9944F, 114.0855F);
            this.LblPhone.Multiline = true;
            this.LblPhone.Name = "LblPhone";
            this.LblPhone.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblPhone.SizeF = new System.Drawing.SizeF(507.7004F, 28.21001F);
            this.LblPhone.StylePriority.UseFont = false;
            this.LblPhone.StylePriority.UseForeColor = false;
            this.LblPhone.StylePriority.UsePadding = false;
            this.LblPhone.StylePriority.UseTextAlignment = false;
            this.LblPhone.Text = "LblPhone";
            this.LblPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblComName
            // 
            this.LblComName.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 16F);
            this.LblComName.ForeColor = System.Drawing.Color.Black;
            this.LblComName.LocationFloat = new DevExpress.Utils.PointFloat(249.9944F, 3.411399F);
            this.LblComName.Multiline = true;
            this.LblComName.Name = "LblComName";
            this.LblComName.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblComName.SizeF = new System.Drawing.SizeF(506.6586F, 28.21F);
            this.LblComName.StylePriority.UseFont = false;
            this.LblComName.StylePriority.UseForeColor = false;
            this.LblComName.StylePriority.UsePadding = false;
            this.LblComName.StylePriority.UseTextAlignment = false;
            this.LblComName.Text = "LblComName";
            this.LblComName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // ComActivite
            // 
            this.ComActivite.AutoWidth = true;
            this.ComActivite.Font = new DevExpress.Drawing.DXFont("Bahij Adawat UI", 13F);
            this.ComActivite.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.ComActivite.LocationFloat = new DevExpress.Utils.PointFloat(249.9944F, 40.6214F);
            this.ComActivite.Multiline = true;
            this.ComActivite.Name = "ComActivite";
            this.ComActivite.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.ComActivite.SizeF = new System.Drawing.SizeF(506.66F, 28.21F);
            this.ComActivite.StylePriority.UseFont = false;
            this.ComActivite.StylePriority.UseForeColor = false;
            this.ComActivite.StylePriority.UsePadding = false;
            this.ComActivite.StylePriority.UseTextAlignment = false;
            this.ComActivite.Text = "ComActivite";
            this.ComActivite.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // PicLogo
            // 
            this.PicLogo.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.PicLogo.LocationFloat = new DevExpress.Utils.PointFloat(12.00002F, 0F);
            this.PicLogo.Name = "PicLogo";
            this.PicLogo.SizeF = new System.Drawing.SizeF(226.0416F, 142.2955F);
            this.PicLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.StretchImage;
            this.PicLogo.StylePriority.UseBorders = false;
            // 
            // SanadRptA5New
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.Detail,
            this.ReportHeader});
            this.Font = new DevExpress.Drawing.DXFont("Arial Unicode MS", 9.75F);
            this.Landscape = true;
            this.Margins = new DevExpress.Drawing.DXMargins(20F, 16F, 28.125F, 55.73006F);
            this.PageHeight = 583;
            this.PageWidth = 827;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A5;
            this.Version = "22.1";
            ((System.ComponentModel.ISupportInitialize)(this.xrTable4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xtraTabbedMdiManager1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();

        }





        #endregion
        #endregion

        /// <summary>
        /// This container is passed to the tabbed MDI manager's constructor, which ties that
        /// manager's lifetime to Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.XRLabel UserName;
        private DevExpress.XtraReports.UI.XRLabel xrLabel2;
        private DevExpress.XtraReports.UI.XRPageInfo xrPageInfo1;
        private DevExpress.XtraReports.UI.XRLabel xrLabel1;
        private DevExpress.XtraReports.UI.XRTable xrTable1;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow1;
        /// <summary>
        /// Sits in the same row as LblTitelName, whose title text Load_Sanad_Data switches by
        /// voucher type.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell AccName;
        private DevExpress.XtraReports.UI.XRTableCell LblTitelName;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow5;
        private DevExpress.XtraReports.UI.XRTableCell CurrName1;
        private DevExpress.XtraReports.UI.XRTableCell ShAmount;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell9;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow6;
        private DevExpress.XtraReports.UI.XRTableCell CurrName2;
        /// <summary>
        /// Receives a preformatted "F2" string from Load_Sanad_Data rather than a number.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell ShRassed;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell12;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow7;
        private DevExpress.XtraReports.UI.XRTableCell CurrName3;
        private DevExpress.XtraReports.UI.XRTableCell ShSafy;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell15;
        private DevExpress.XtraReports.UI.ReportHeaderBand ReportHeader;
        private DevExpress.XtraReports.UI.XRTable xrTable4;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow3;
        /// <summary>
        /// Bold 25-point highlighted cell that shows the caller's Type string as given.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell ShType;
        private DevExpress.XtraReports.UI.XRTable xrTable3;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow4;
        private DevExpress.XtraReports.UI.XRTableCell ShDate;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell6;
        private DevExpress.XtraReports.UI.XRTable xrTable2;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow2;
        private DevExpress.XtraReports.UI.XRTableCell ShCode;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell5;
        private DevExpress.XtraReports.UI.XRPictureBox PicLogo;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow8;
        private DevExpress.XtraReports.UI.XRTableCell ShNotes;
        /// <summary>
        /// The designer default is the receipt wording, but Load_Sanad_Data overwrites it for both
        /// voucher types.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell LblDescraption;
        private DevExpress.XtraReports.UI.XRLabel xrLabel3;
        private DevExpress.XtraTabbedMdi.XtraTabbedMdiManager xtraTabbedMdiManager1;
        private DevExpress.XtraReports.UI.XRPanel xrPanel2;
        private DevExpress.XtraReports.UI.XRPanel xrPanel1;
        private DevExpress.XtraReports.UI.XRLabel LblAddress;
        private DevExpress.XtraReports.UI.XRLabel LblPhone;
        /// <summary>
        /// Set once in the constructor from AppSettings2.Default.ComName and never changed by
        /// Load_Sanad_Data.
        /// </summary>
        private DevExpress.XtraReports.UI.XRLabel LblComName;
        private DevExpress.XtraReports.UI.XRLabel ComActivite;
    }
}
