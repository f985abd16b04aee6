/*
 * Builds a receipt-style invoice on an XtraReport sized for roll paper: a page 790 tenths of a
 * millimetre wide, with RollPaper set. The constructor fills the company name, address, phone,
 * logo and current user from AppSettings2 and CompanyInfo. LoadInvoiceData then writes each header
 * and footer value into a control that it finds by name through SetControlText. It sets the item
 * DataTable as DataSource, binds the detail cells through DataBainding, and calls CreateDocument
 * last, so every text is in place before the pages are built.
 */
using System;
using App;
using Localization2;

namespace RalveDor.AppReborts.Foater
{
    public class FatoraReport80mm : DevExpress.XtraReports.UI.XtraReport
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
        /// <summary>
        /// Carries a page-running summary from InitializeComponent, which SetBinding replaces with
        /// a new page-running summary when DataBainding runs.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell No;
        private DevExpress.XtraReports.UI.XRTable xrTable2;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow2;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell10;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell9;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell8;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell7;
        private DevExpress.XtraReports.UI.XRLabel xrLabel2;
        private DevExpress.XtraReports.UI.XRPageInfo xrPageInfo2;
        private DevExpress.XtraReports.UI.XRLabel LblPhone;
        private DevExpress.XtraReports.UI.XRLabel xrLabel14;
        private DevExpress.XtraReports.UI.XRPictureBox PicLogo;
        /// <summary>
        /// The single row of this table repeats once per DataSource row; its first three cell
        /// weights (1.5076, 0.9086, 2.6263) match the header cells in xrTable2 so the columns line
        /// up under their headings.
        /// </summary>
        public DevExpress.XtraReports.UI.XRTable TbDetails;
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
        private DevExpress.XtraReports.UI.XRTable xrTable3;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow3;
        private DevExpress.XtraReports.UI.XRTableCell FhNote;
        private DevExpress.XtraReports.UI.XRTableCell ملاحظات;
        private DevExpress.XtraReports.UI.XRLine xrLine1;

        /// <summary>
        /// Used only in the constructor to fetch the logo image.
        /// </summary>
        private readonly CompanyInfo xInFo = new CompanyInfo();

        public FatoraReport80mm()
        {
            InitializeComponent();
            LblComName.Text = AppSettings2.Default.ComName;
            LblAddress.Text = AppSettings2.Default.ComAddress;
            TxtUser.Text = AppSettings2.Default.CurrUserFullName;
            // A phone made only of whitespace prints as an empty label instead of blank spaces.
            LblPhone.Text = string.IsNullOrWhiteSpace(AppSettings2.Default.ComPhone)
                            ? string.Empty
                            : AppSettings2.Default.ComPhone;
            PicLogo.Image = xInFo.GetCompanyLogo();
            if (xrLabel14 != null)
            {
                xrLabel14.Text = UiStrings.ace();
            }
        }

        /// <summary>
        /// Each call replaces the detail-cell bindings instead of adding to them, because
        /// SetBinding clears first; LoadInvoiceData calls it after setting DataSource.
        /// </summary>
        public void DataBainding()
        {
            SetBinding(No, UiStrings.Wf(), true);
            SetBinding(FbItem, UiStrings.Xl());
            SetBinding(FbQty, UiStrings.acF());
            SetBinding(FbTotal, UiStrings.acf());
        }

        /// <summary>
        /// A null control is skipped. Summary settings apply only when the control is an XRLabel;
        /// XRTableCell derives from XRLabel, so the No cell qualifies.
        /// </summary>
        private static void SetBinding(DevExpress.XtraReports.UI.XRControl control, string path, bool isSummary = false)
        {
            if (control == null) return;
            control.ExpressionBindings.Clear();
            control.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), path));

            if (isSummary && control is DevExpress.XtraReports.UI.XRLabel label)
            {
                // The running summary resets on each page; CanGrow false keeps the cell at its
                // designed height.
                label.Summary = new DevExpress.XtraReports.UI.XRSummary
                {
                    Running = DevExpress.XtraReports.UI.SummaryRunning.Page
                };
                label.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
                label.CanGrow = false;
            }
        }

        /// <summary>
        /// Every value reaches the layout only if a control with the matching Name exists;
        /// SetControlText skips names that find no control, so several calls here may write nothing
        /// on this layout.
        /// </summary>
        public void LoadInvoiceData(System.Data.DataTable invoiceItems, System.DateTime invoiceDate, string invoiceNumber, string customerName, string customerPhone, string note,
                    string payType, string invoiceType, string DefultMsgTarheeb = "", string CurrSmbl = "", decimal totalAmount = 0, decimal paidAmount = 0, decimal netAmount = 0,
                    decimal discount = 0, decimal additionalAmount = 0, decimal taxAmount = 0, decimal quantityCount = 0, long reference = 0, string numberWord = "",
                    string baseCurrencyName = null, decimal? exchangeRate = null, decimal? netAmountBase = null, decimal? remainingAmountBase = null)
        {
            var displayCurrency = ReportHelpers.ChooseCurrencyName(CurrSmbl, baseCurrencyName, exchangeRate);
            var baseCurrency = ReportHelpers.TrimOrFallback(baseCurrencyName);
            // Clamped at zero so overpayment never shows a negative balance: net 100 and paid 40
            // give 60, while net 100 and paid 120 give 0.
            var remainingAmount = Math.Max(0m, netAmount - paidAmount);
            var customerLabel = ReportHelpers.TrimOrDefault(customerName, UiStrings.EmptyValueText());
            var customerInfo = ReportHelpers.JoinLabeledParts(customerLabel, customerPhone, null);

            SetControlText(UiStrings.zQ(), invoiceDate.ToString(UiStrings.acG()));
            SetControlText(UiStrings.mJ(), invoiceNumber ?? string.Empty);
            // Falls back to the plain customer label when the joined name and phone come out
            // blank.
            SetControlText(UiStrings.mj(), string.IsNullOrWhiteSpace(customerInfo) ? customerLabel : customerInfo);
            SetControlText(UiStrings.zB(), customerLabel);
            SetControlText(UiStrings.mk(), customerPhone ?? string.Empty);
            SetControlText(UiStrings.za(), note ?? string.Empty);
            SetControlText(UiStrings.ms(), payType ?? string.Empty);
            SetControlText(UiStrings.mS(), invoiceType ?? string.Empty);
            // A reference of zero or less prints as empty rather than "0".
            SetControlText(UiStrings.mH(), reference > 0 ? reference.ToString() : string.Empty);
            SetControlText(UiStrings.ZY(), ReportHelpers.FormatAmountInvariant(quantityCount));
            SetControlText(UiStrings.acg(), DefultMsgTarheeb ?? string.Empty);
            SetControlText(UiStrings.acH(), numberWord ?? string.Empty);
            // The same wording goes to two control names.
            SetControlText(UiStrings.Zy(), numberWord ?? string.Empty);
            SetControlText(UiStrings.mv(), ReportHelpers.FormatAmountWithNote(totalAmount, displayCurrency));
            SetControlText(UiStrings.ZV(), ReportHelpers.FormatAmountWithNote(paidAmount, displayCurrency));
            SetControlText(UiStrings.aAc(), ReportHelpers.FormatAmountWithNote(remainingAmount, displayCurrency));
            SetControlText(UiStrings.ZU(), ReportHelpers.FormatAmountWithNote(netAmount, displayCurrency));
            SetControlText(UiStrings.zV(), ReportHelpers.FormatAmountWithNote(discount, displayCurrency));
            SetControlText(UiStrings.Zu(), ReportHelpers.FormatAmountWithNote(additionalAmount, displayCurrency));
            SetControlText(UiStrings.mY(), ReportHelpers.FormatAmountWithNote(taxAmount, displayCurrency));
            SetControlText(UiStrings.ZW(), UiStrings.Lp());
            // Null invoiceType or payType interpolate as empty, and Trim drops the surrounding
            // whitespace that this can leave.
            SetControlText(UiStrings.mQ(), $"{UiStrings.ZT()}{invoiceType}{UiStrings.PayTypeSeparator()}{payType}".Trim());

            // Base-currency lines appear only when both base amounts are supplied and the display
            // currency name differs from the base name ignoring case, so "USD" against "usd" hides
            // them. The exchange rate additionally needs exchangeRate.
            var shouldShowBaseCurrency = netAmountBase.HasValue && remainingAmountBase.HasValue && !string.Equals(displayCurrency, baseCurrency, StringComparison.OrdinalIgnoreCase);
            SetControlText(UiStrings.zc(), shouldShowBaseCurrency ? ReportHelpers.FormatAmountWithNote(netAmountBase.Value, baseCurrency) : string.Empty);
            SetControlText(UiStrings.zD(), shouldShowBaseCurrency ? ReportHelpers.FormatAmountWithNote(remainingAmountBase.Value, baseCurrency) : string.Empty);
            SetControlText(UiStrings.zC(), shouldShowBaseCurrency && exchangeRate.HasValue ? ReportHelpers.FormatAmountNumeric(exchangeRate.Value) : string.Empty);

            // DataSource must be set before binding and CreateDocument. Texts changed after
            // CreateDocument do not appear in the built pages until the document is created again.
            this.DataSource = invoiceItems;
            DataBainding();
            this.CreateDocument();
        }

        /// <summary>
        /// Searches nested controls by Name. The names come from UiStrings in InitializeComponent;
        /// for example, FhCode is named UiStrings.mJ(), which is the name LoadInvoiceData uses for
        /// the invoice number. Null text is written as empty.
        /// </summary>
        public void SetControlText(string controlName, string text)
        {
            var control = this.FindControl(controlName, true);
            if (control != null)
            {
                control.Text = text ?? string.Empty;
            }
        }


        /// <summary>
        /// Disposes the designer container only on an explicit dispose, then lets the base report
        /// release its bands and controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Lays out all bands with Dpi 254 and ReportUnit set to tenths of a millimetre. The top
        /// and bottom margins (13.22917 and 260.0258) equal the heights of the TopMargin and
        /// BottomMargin bands. As a result, the greeting, the xrLabel14 text and the printed date
        /// in BottomMargin print inside the bottom margin.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraReports.UI.XRSummary xrSummary1 = new DevExpress.XtraReports.UI.XRSummary();
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            xrLine1 = new DevExpress.XtraReports.UI.XRLine();
            TxtTarheeb = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel14 = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel2 = new DevExpress.XtraReports.UI.XRLabel();
            xrPageInfo2 = new DevExpress.XtraReports.UI.XRPageInfo();
            Detail = new DevExpress.XtraReports.UI.DetailBand();
            TbDetails = new DevExpress.XtraReports.UI.XRTable();
            xrTableRow1 = new DevExpress.XtraReports.UI.XRTableRow();
            FbTotal = new DevExpress.XtraReports.UI.XRTableCell();
            FbQty = new DevExpress.XtraReports.UI.XRTableCell();
            FbItem = new DevExpress.XtraReports.UI.XRTableCell();
            No = new DevExpress.XtraReports.UI.XRTableCell();
            ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            xrTable5 = new DevExpress.XtraReports.UI.XRTable();
            xrTableRow8 = new DevExpress.XtraReports.UI.XRTableRow();
            TxtUser = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell2 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTable6 = new DevExpress.XtraReports.UI.XRTable();
            xrTableRow9 = new DevExpress.XtraReports.UI.XRTableRow();
            FhType = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell3 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTable4 = new DevExpress.XtraReports.UI.XRTable();
            xrTableRow5 = new DevExpress.XtraReports.UI.XRTableRow();
            FhCode = new DevExpress.XtraReports.UI.XRTableCell();
            LblComName = new DevExpress.XtraReports.UI.XRLabel();
            PicLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            LblPhone = new DevExpress.XtraReports.UI.XRLabel();
            xrTable2 = new DevExpress.XtraReports.UI.XRTable();
            xrTableRow2 = new DevExpress.XtraReports.UI.XRTableRow();
            xrTableCell10 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell9 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell8 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell7 = new DevExpress.XtraReports.UI.XRTableCell();
            LblAddress = new DevExpress.XtraReports.UI.XRLabel();
            ReportFooter = new DevExpress.XtraReports.UI.ReportFooterBand();
            xrTable3 = new DevExpress.XtraReports.UI.XRTable();
            xrTableRow3 = new DevExpress.XtraReports.UI.XRTableRow();
            FhNote = new DevExpress.XtraReports.UI.XRTableCell();
            ملاحظات = new DevExpress.XtraReports.UI.XRTableCell();
            xrTable1 = new DevExpress.XtraReports.UI.XRTable();
            xrTableRow4 = new DevExpress.XtraReports.UI.XRTableRow();
            FhTotal = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell12 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableRow6 = new DevExpress.XtraReports.UI.XRTableRow();
            FhDis = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell16 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableRow12 = new DevExpress.XtraReports.UI.XRTableRow();
            FhDaf = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell20 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableRow13 = new DevExpress.XtraReports.UI.XRTableRow();
            FhMotabaqy = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell22 = new DevExpress.XtraReports.UI.XRTableCell();
            ((System.ComponentModel.ISupportInitialize)(this.TbDetails)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            this.TopMargin.Dpi = 254F;
            this.TopMargin.HeightF = 13.22917F;
            this.TopMargin.Name = UiStrings.Wj();
            // 
            // BottomMargin
            // 
            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrLine1,
            this.TxtTarheeb,
            this.xrLabel14,
            this.xrLabel2,
            this.xrPageInfo2});
            this.BottomMargin.Dpi = 254F;
            this.BottomMargin.HeightF = 260.0258F;
            this.BottomMargin.Name = UiStrings.Wo();
            // 
            // xrLine1
            // 
            this.xrLine1.Dpi = 254F;
            this.xrLine1.LocationFloat = new DevExpress.Utils.PointFloat(6.999998F, 86.45336F);
            this.xrLine1.Name = UiStrings.zT();
            this.xrLine1.SizeF = new System.Drawing.SizeF(693.167F, 21.37838F);
            // 
            // TxtTarheeb
            // 
            this.TxtTarheeb.AutoWidth = true;
            this.TxtTarheeb.Dpi = 254F;
            this.TxtTarheeb.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.TxtTarheeb.LocationFloat = new DevExpress.Utils.PointFloat(6.999997F, 0F);
            this.TxtTarheeb.Multiline = true;
            this.TxtTarheeb.Name = UiStrings.acg();
            this.TxtTarheeb.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 8, 0, 254F);
            this.TxtTarheeb.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.TxtTarheeb.SizeF = new System.Drawing.SizeF(694.1668F, 86.45336F);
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
            this.xrLabel14.LocationFloat = new DevExpress.Utils.PointFloat(10.62175F, 107.8318F);
            this.xrLabel14.Multiline = true;
            this.xrLabel14.Name = UiStrings.acj();
            this.xrLabel14.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrLabel14.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel14.SizeF = new System.Drawing.SizeF(689.5452F, 59.19083F);
            this.xrLabel14.StylePriority.UseBackColor = false;
            this.xrLabel14.StylePriority.UseFont = false;
            this.xrLabel14.StylePriority.UseTextAlignment = false;
            this.xrLabel14.Text = UiStrings.ace();
            this.xrLabel14.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // xrLabel2
            // 
            this.xrLabel2.BackColor = System.Drawing.Color.Empty;
            this.xrLabel2.Dpi = 254F;
            this.xrLabel2.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrLabel2.LocationFloat = new DevExpress.Utils.PointFloat(423.8457F, 172.0228F);
            this.xrLabel2.Multiline = true;
            this.xrLabel2.Name = UiStrings.WR();
            this.xrLabel2.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrLabel2.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel2.SizeF = new System.Drawing.SizeF(276.3211F, 66.35746F);
            this.xrLabel2.StylePriority.UseBackColor = false;
            this.xrLabel2.StylePriority.UseFont = false;
            this.xrLabel2.StylePriority.UseTextAlignment = false;
            this.xrLabel2.Text = UiStrings.acR();
            this.xrLabel2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrPageInfo2
            // 
            this.xrPageInfo2.Dpi = 254F;
            this.xrPageInfo2.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrPageInfo2.LocationFloat = new DevExpress.Utils.PointFloat(10.62175F, 172.0226F);
            this.xrPageInfo2.Name = UiStrings.WQ();
            this.xrPageInfo2.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrPageInfo2.PageInfo = DevExpress.XtraPrinting.PageInfo.DateTime;
            this.xrPageInfo2.SizeF = new System.Drawing.SizeF(402.2864F, 66.35753F);
            this.xrPageInfo2.StylePriority.UseFont = false;
            this.xrPageInfo2.StylePriority.UseTextAlignment = false;
            this.xrPageInfo2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.xrPageInfo2.TextFormatString = UiStrings.Ws();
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
            this.TbDetails.LocationFloat = new DevExpress.Utils.PointFloat(6.999998F, 0F);
            this.TbDetails.Name = UiStrings.WV();
            this.TbDetails.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 10, 0, 0, 254F);
            this.TbDetails.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow1});
            this.TbDetails.SizeF = new System.Drawing.SizeF(693.167F, 87.3125F);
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
            this.xrTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FbTotal,
            this.FbQty,
            this.FbItem,
            this.No});
            this.xrTableRow1.Dpi = 254F;
            this.xrTableRow1.Name = UiStrings.wK();
            this.xrTableRow1.Weight = 1D;
            // 
            // FbTotal
            // 
            this.FbTotal.BorderColor = System.Drawing.Color.DimGray;
            this.FbTotal.Dpi = 254F;
            this.FbTotal.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FbTotal.Multiline = true;
            this.FbTotal.Name = UiStrings.zk();
            this.FbTotal.StylePriority.UseBorderColor = false;
            this.FbTotal.StylePriority.UseFont = false;
            this.FbTotal.StylePriority.UseTextAlignment = false;
            this.FbTotal.Text = UiStrings.zk();
            this.FbTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbTotal.Weight = 1.507615425083723D;
            // 
            // FbQty
            // 
            this.FbQty.BorderColor = System.Drawing.Color.DimGray;
            this.FbQty.Dpi = 254F;
            this.FbQty.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FbQty.Multiline = true;
            this.FbQty.Name = UiStrings.zl();
            this.FbQty.StylePriority.UseBorderColor = false;
            this.FbQty.StylePriority.UseFont = false;
            this.FbQty.StylePriority.UseTextAlignment = false;
            this.FbQty.Text = UiStrings.zl();
            this.FbQty.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbQty.Weight = 0.9086053018894629D;
            // 
            // FbItem
            // 
            this.FbItem.BorderColor = System.Drawing.Color.DimGray;
            this.FbItem.Dpi = 254F;
            this.FbItem.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FbItem.Multiline = true;
            this.FbItem.Name = UiStrings.zm();
            this.FbItem.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 38, 0, 0, 254F);
            this.FbItem.StylePriority.UseBorderColor = false;
            this.FbItem.StylePriority.UseFont = false;
            this.FbItem.StylePriority.UsePadding = false;
            this.FbItem.StylePriority.UseTextAlignment = false;
            this.FbItem.Text = UiStrings.zm();
            this.FbItem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FbItem.Weight = 2.626260917812068D;
            // 
            // No
            // 
            this.No.BorderColor = System.Drawing.Color.DimGray;
            this.No.Dpi = 254F;
            this.No.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.No.Multiline = true;
            this.No.Name = UiStrings.WZ();
            this.No.StylePriority.UseBorderColor = false;
            this.No.StylePriority.UseFont = false;
            this.No.StylePriority.UseTextAlignment = false;
            xrSummary1.Running = DevExpress.XtraReports.UI.SummaryRunning.Page;
            this.No.Summary = xrSummary1;
            this.No.Text = UiStrings.WZ();
            this.No.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.No.Weight = 0.6102565186640059D;
            // 
            // ReportHeader
            // 
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrTable5,
            this.xrTable6,
            this.xrTable4,
            this.LblComName,
            this.PicLogo,
            this.LblPhone,
            this.xrTable2,
            this.LblAddress});
            this.ReportHeader.Dpi = 254F;
            this.ReportHeader.HeightF = 621.0547F;
            this.ReportHeader.Name = UiStrings.wH();
            // 
            // xrTable5
            // 
            this.xrTable5.Dpi = 254F;
            this.xrTable5.LocationFloat = new DevExpress.Utils.PointFloat(11.62147F, 455.877F);
            this.xrTable5.Name = UiStrings.ach();
            this.xrTable5.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable5.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTable5.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow8});
            this.xrTable5.SizeF = new System.Drawing.SizeF(684.9238F, 63.50006F);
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
            this.TxtUser.Weight = 0.9465433512307511D;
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
            // xrTable6
            // 
            this.xrTable6.Dpi = 254F;
            this.xrTable6.LocationFloat = new DevExpress.Utils.PointFloat(375.017F, 384.3242F);
            this.xrTable6.Name = UiStrings.acM();
            this.xrTable6.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable6.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTable6.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow9});
            this.xrTable6.SizeF = new System.Drawing.SizeF(326.1498F, 63.50006F);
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
            this.FhType.Borders = DevExpress.XtraPrinting.BorderSide.None;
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
            this.FhType.Weight = 0.3799198765708927D;
            // 
            // xrTableCell3
            // 
            this.xrTableCell3.Borders = DevExpress.XtraPrinting.BorderSide.None;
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
            this.xrTableCell3.Weight = 0.19219340190556264D;
            // 
            // xrTable4
            // 
            this.xrTable4.BorderColor = System.Drawing.Color.DarkGray;
            this.xrTable4.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTable4.Dpi = 254F;
            this.xrTable4.Font = new DevExpress.Drawing.DXFont(UiStrings.Wu(), 10F);
            this.xrTable4.ForeColor = System.Drawing.Color.Black;
            this.xrTable4.LocationFloat = new DevExpress.Utils.PointFloat(11.62146F, 384.3241F);
            this.xrTable4.Name = UiStrings.wr();
            this.xrTable4.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 10, 0, 0, 254F);
            this.xrTable4.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow5});
            this.xrTable4.SizeF = new System.Drawing.SizeF(357.7739F, 63.50015F);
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
            this.FhCode.Dpi = 254F;
            this.FhCode.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FhCode.Multiline = true;
            this.FhCode.Name = UiStrings.mJ();
            this.FhCode.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 254F);
            this.FhCode.StylePriority.UseFont = false;
            this.FhCode.StylePriority.UsePadding = false;
            this.FhCode.StylePriority.UseTextAlignment = false;
            this.FhCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhCode.Weight = 2.950400980035904D;
            // 
            // LblComName
            // 
            this.LblComName.BorderColor = System.Drawing.Color.DimGray;
            this.LblComName.Dpi = 254F;
            this.LblComName.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 14F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblComName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.LblComName.LocationFloat = new DevExpress.Utils.PointFloat(6.999998F, 0F);
            this.LblComName.Multiline = true;
            this.LblComName.Name = UiStrings.CompanyNameLabelName();
            this.LblComName.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 13, 0, 0, 254F);
            this.LblComName.SizeF = new System.Drawing.SizeF(689.5456F, 66.36172F);
            this.LblComName.StylePriority.UseBorderColor = false;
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
            this.PicLogo.LocationFloat = new DevExpress.Utils.PointFloat(11.6214F, 66.36174F);
            this.PicLogo.Name = UiStrings.CompanyLogoPictureName();
            this.PicLogo.SizeF = new System.Drawing.SizeF(688.5456F, 149.7805F);
            this.PicLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // LblPhone
            // 
            this.LblPhone.BorderColor = System.Drawing.Color.DimGray;
            this.LblPhone.Dpi = 254F;
            this.LblPhone.Font = new DevExpress.Drawing.DXFont(UiStrings.Wu(), 12F);
            this.LblPhone.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.LblPhone.LocationFloat = new DevExpress.Utils.PointFloat(6.999998F, 307.6707F);
            this.LblPhone.Multiline = true;
            this.LblPhone.Name = UiStrings.Wl();
            this.LblPhone.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 13, 0, 0, 254F);
            this.LblPhone.SizeF = new System.Drawing.SizeF(689.5456F, 71.65335F);
            this.LblPhone.StylePriority.UseBorderColor = false;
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
            this.xrTable2.LocationFloat = new DevExpress.Utils.PointFloat(6.999998F, 534.3771F);
            this.xrTable2.Name = UiStrings.Wz();
            this.xrTable2.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrTable2.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow2});
            this.xrTable2.SizeF = new System.Drawing.SizeF(689.5452F, 86.67767F);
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
            this.xrTableRow2.BorderColor = System.Drawing.Color.Gray;
            this.xrTableRow2.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.xrTableRow2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.xrTableCell10,
            this.xrTableCell9,
            this.xrTableCell8,
            this.xrTableCell7});
            this.xrTableRow2.Dpi = 254F;
            this.xrTableRow2.Name = UiStrings.wA();
            this.xrTableRow2.StylePriority.UseBackColor = false;
            this.xrTableRow2.StylePriority.UseBorderColor = false;
            this.xrTableRow2.StylePriority.UseBorders = false;
            this.xrTableRow2.Weight = 1D;
            // 
            // xrTableCell10
            // 
            this.xrTableCell10.BackColor = System.Drawing.Color.White;
            this.xrTableCell10.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableCell10.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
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
            this.xrTableCell9.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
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
            this.xrTableCell8.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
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
            this.xrTableCell7.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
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
            this.xrTableCell7.Weight = 0.580721457690873D;
            // 
            // LblAddress
            // 
            this.LblAddress.AnchorHorizontal = ((DevExpress.XtraReports.UI.HorizontalAnchorStyles)((DevExpress.XtraReports.UI.HorizontalAnchorStyles.Left | DevExpress.XtraReports.UI.HorizontalAnchorStyles.Right)));
            this.LblAddress.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.LblAddress.BorderColor = System.Drawing.Color.Transparent;
            this.LblAddress.Dpi = 254F;
            this.LblAddress.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 13F);
            this.LblAddress.ForeColor = System.Drawing.Color.Black;
            this.LblAddress.LocationFloat = new DevExpress.Utils.PointFloat(6.999998F, 217.1422F);
            this.LblAddress.Multiline = true;
            this.LblAddress.Name = UiStrings.CompanyAddressLabelName();
            this.LblAddress.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.LblAddress.SizeF = new System.Drawing.SizeF(689.5456F, 87.52841F);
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
            this.xrTable3,
            this.xrTable1});
            this.ReportFooter.Dpi = 254F;
            this.ReportFooter.HeightF = 345.2325F;
            this.ReportFooter.Name = UiStrings.zs();
            // 
            // xrTable3
            // 
            this.xrTable3.Dpi = 254F;
            this.xrTable3.LocationFloat = new DevExpress.Utils.PointFloat(7F, 254F);
            this.xrTable3.Name = UiStrings.wI();
            this.xrTable3.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrTable3.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow3});
            this.xrTable3.SizeF = new System.Drawing.SizeF(689.5452F, 76.72894F);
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
            this.FhNote.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FhNote.Multiline = true;
            this.FhNote.Name = UiStrings.za();
            this.FhNote.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.FhNote.StylePriority.UseFont = false;
            this.FhNote.StylePriority.UsePadding = false;
            this.FhNote.StylePriority.UseTextAlignment = false;
            this.FhNote.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FhNote.Weight = 2.2995036610285347D;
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
            this.ملاحظات.Weight = 0.805350537046444D;
            // 
            // xrTable1
            // 
            this.xrTable1.Dpi = 254F;
            this.xrTable1.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 10F);
            this.xrTable1.LocationFloat = new DevExpress.Utils.PointFloat(6.999996F, 0F);
            this.xrTable1.Name = UiStrings.wW();
            this.xrTable1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable1.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTable1.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow4,
            this.xrTableRow6,
            this.xrTableRow12,
            this.xrTableRow13});
            this.xrTable1.SizeF = new System.Drawing.SizeF(689.5456F, 254F);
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
            this.FhTotal.Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top;
            this.FhTotal.Dpi = 254F;
            this.FhTotal.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FhTotal.Multiline = true;
            this.FhTotal.Name = UiStrings.mv();
            this.FhTotal.StylePriority.UseBorders = false;
            this.FhTotal.StylePriority.UseFont = false;
            this.FhTotal.StylePriority.UseTextAlignment = false;
            this.FhTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhTotal.TextFormatString = UiStrings.wy();
            this.FhTotal.Weight = 1.8011389274075524D;
            // 
            // xrTableCell12
            // 
            this.xrTableCell12.Borders = DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right;
            this.xrTableCell12.Dpi = 254F;
            this.xrTableCell12.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell12.Multiline = true;
            this.xrTableCell12.Name = UiStrings.XB();
            this.xrTableCell12.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrTableCell12.StylePriority.UseBorders = false;
            this.xrTableCell12.StylePriority.UseFont = false;
            this.xrTableCell12.StylePriority.UseTextAlignment = false;
            this.xrTableCell12.Text = UiStrings.acr();
            this.xrTableCell12.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell12.Weight = 0.6308105686831216D;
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
            this.FhDis.Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top;
            this.FhDis.Dpi = 254F;
            this.FhDis.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FhDis.Multiline = true;
            this.FhDis.Name = UiStrings.zV();
            this.FhDis.StylePriority.UseBorders = false;
            this.FhDis.StylePriority.UseFont = false;
            this.FhDis.StylePriority.UseTextAlignment = false;
            this.FhDis.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhDis.TextFormatString = UiStrings.wy();
            this.FhDis.Weight = 1.8011389274075524D;
            // 
            // xrTableCell16
            // 
            this.xrTableCell16.Borders = DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right;
            this.xrTableCell16.Dpi = 254F;
            this.xrTableCell16.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell16.Multiline = true;
            this.xrTableCell16.Name = UiStrings.zz();
            this.xrTableCell16.StylePriority.UseBorders = false;
            this.xrTableCell16.StylePriority.UseFont = false;
            this.xrTableCell16.StylePriority.UseTextAlignment = false;
            this.xrTableCell16.Text = UiStrings.acS();
            this.xrTableCell16.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell16.Weight = 0.6308105686831216D;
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
            this.FhDaf.Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top;
            this.FhDaf.Dpi = 254F;
            this.FhDaf.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FhDaf.Multiline = true;
            this.FhDaf.Name = UiStrings.ZV();
            this.FhDaf.StylePriority.UseBorders = false;
            this.FhDaf.StylePriority.UseFont = false;
            this.FhDaf.StylePriority.UseTextAlignment = false;
            this.FhDaf.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhDaf.TextFormatString = UiStrings.wy();
            this.FhDaf.Weight = 1.8011389274075524D;
            // 
            // xrTableCell20
            // 
            this.xrTableCell20.Borders = DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right;
            this.xrTableCell20.Dpi = 254F;
            this.xrTableCell20.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell20.Multiline = true;
            this.xrTableCell20.Name = UiStrings.aAD();
            this.xrTableCell20.StylePriority.UseBorders = false;
            this.xrTableCell20.StylePriority.UseFont = false;
            this.xrTableCell20.StylePriority.UseTextAlignment = false;
            this.xrTableCell20.Text = UiStrings.acs();
            this.xrTableCell20.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell20.Weight = 0.6308105686831216D;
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
            this.FhMotabaqy.Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Bottom;
            this.FhMotabaqy.Dpi = 254F;
            this.FhMotabaqy.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.FhMotabaqy.Multiline = true;
            this.FhMotabaqy.Name = UiStrings.aAc();
            this.FhMotabaqy.StylePriority.UseBorders = false;
            this.FhMotabaqy.StylePriority.UseFont = false;
            this.FhMotabaqy.StylePriority.UseTextAlignment = false;
            this.FhMotabaqy.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhMotabaqy.TextFormatString = UiStrings.wy();
            this.FhMotabaqy.Weight = 1.8011389274075524D;
            // 
            // xrTableCell22
            // 
            this.xrTableCell22.Borders = DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom;
            this.xrTableCell22.Dpi = 254F;
            this.xrTableCell22.Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9F);
            this.xrTableCell22.Multiline = true;
            this.xrTableCell22.Name = UiStrings.acQ();
            this.xrTableCell22.StylePriority.UseBorders = false;
            this.xrTableCell22.StylePriority.UseFont = false;
            this.xrTableCell22.StylePriority.UseTextAlignment = false;
            this.xrTableCell22.Text = UiStrings.acT();
            this.xrTableCell22.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell22.Weight = 0.6308105686831216D;
            // 
            // FatoraReport80mm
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
            this.Margins = new DevExpress.Drawing.DXMargins(13F, 34F, 13.22917F, 260.0258F);
            this.PageHeight = 1422;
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
            ((System.ComponentModel.ISupportInitialize)(this.TbDetails)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();

        }
    }
}
