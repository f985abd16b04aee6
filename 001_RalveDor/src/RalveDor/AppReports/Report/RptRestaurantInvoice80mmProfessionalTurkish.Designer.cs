using System;
using System.Data;
using System.Globalization;

namespace RalveDor.AppReports.Report
{
    public partial class RptRestaurantInvoice80mmProfessionalTurkish : DevExpress.XtraReports.UI.XtraReport
    {
        private RalveDor.AppForms.Invoice.RestInvoicePrintContext _lastContext;

        private decimal _taxDocument;
        private decimal _expensesDocument;
        private decimal _additionsDocument;

        private const float ReportLeftF = 7F;
        private const float ReportWidthF = 693F;
        private const float ColumnsHeaderHeightF = 38F;
        private const float DetailRowHeightF = 36F;
        private const float HeaderSeparatorHeightF = 2F;
        private const float SectionGapF = 4F;
        private const float HeaderToDetailsGapF = 0F;
        private const float OptionalCompactRowHeightF = 42F;
        private const float OptionalDeliveryHeightF = 158F;
        private const float TotalRowHeightF = 38F;
        private const float FooterTopF = 28F;
        private const float FooterGapF = 6F;
        private const float PaymentSummaryHeightF = 54F;
        private const float NotesPanelHeightF = 65F;
        private const float FooterBottomPaddingF = 12F;

        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.ReportHeaderBand ReportHeader;
        private DevExpress.XtraReports.UI.ReportFooterBand ReportFooter;
        private DevExpress.XtraReports.UI.XRLine bottomLine;
        private DevExpress.XtraReports.UI.XRLabel lblWelcome;
        private DevExpress.XtraReports.UI.XRLabel lblSystem;
        private DevExpress.XtraReports.UI.XRLabel lblPrintDateCaption;
        private DevExpress.XtraReports.UI.XRPageInfo xrPageInfoPrintDate;
        private DevExpress.XtraReports.UI.XRTable tblDetails;
        private DevExpress.XtraReports.UI.XRTableRow rowDetail;
        private DevExpress.XtraReports.UI.XRTableCell cellLineTotal;
        private DevExpress.XtraReports.UI.XRTableCell cellPrice;
        private DevExpress.XtraReports.UI.XRTableCell cellQty;
        private DevExpress.XtraReports.UI.XRTableCell cellItemName;
        private DevExpress.XtraReports.UI.XRTableCell cellNo;
        private DevExpress.XtraReports.UI.XRLabel lblCompanyName;
        private DevExpress.XtraReports.UI.XRPictureBox picLogo;
        private DevExpress.XtraReports.UI.XRLabel lblCompanyInfo;
        private DevExpress.XtraReports.UI.XRLine headerLine;
        private DevExpress.XtraReports.UI.XRTable tblMeta;
        private DevExpress.XtraReports.UI.XRTableRow rowMeta1;
        private DevExpress.XtraReports.UI.XRTableCell lblDateValue;
        private DevExpress.XtraReports.UI.XRTableCell lblDateCaption;
        private DevExpress.XtraReports.UI.XRTableCell lblInvoiceNoValue;
        private DevExpress.XtraReports.UI.XRTableCell lblInvoiceNoCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowMeta2;
        private DevExpress.XtraReports.UI.XRTableCell lblOrderTypeValue;
        private DevExpress.XtraReports.UI.XRTableCell lblOrderTypeCaption;
        private DevExpress.XtraReports.UI.XRTableCell lblOrderNoValue;
        private DevExpress.XtraReports.UI.XRTableCell lblOrderNoCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowMeta3;
        private DevExpress.XtraReports.UI.XRTableCell lblCurrencyValue;
        private DevExpress.XtraReports.UI.XRTableCell lblCurrencyCaption;
        private DevExpress.XtraReports.UI.XRTableCell lblCashierValue;
        private DevExpress.XtraReports.UI.XRTableCell lblCashierCaption;
        private DevExpress.XtraReports.UI.XRTable tblTable;
        private DevExpress.XtraReports.UI.XRTableRow rowTableNo;
        private DevExpress.XtraReports.UI.XRTableCell lblTableNoValue;
        private DevExpress.XtraReports.UI.XRTableCell lblTableNoCaption;
        private DevExpress.XtraReports.UI.XRPanel pnlDelivery;
        private DevExpress.XtraReports.UI.XRTable tblDelivery;
        private DevExpress.XtraReports.UI.XRTableRow rowDeliveryTitle;
        private DevExpress.XtraReports.UI.XRTableCell lblDeliveryTitle;
        private DevExpress.XtraReports.UI.XRTableRow rowDeliveryAccount;
        private DevExpress.XtraReports.UI.XRTableCell lblDeliveryAccountValue;
        private DevExpress.XtraReports.UI.XRTableCell lblDeliveryAccountCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowDeliveryPhone;
        private DevExpress.XtraReports.UI.XRTableCell lblDeliveryPhoneValue;
        private DevExpress.XtraReports.UI.XRTableCell lblDeliveryPhoneCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowDeliveryAddress;
        private DevExpress.XtraReports.UI.XRTableCell lblDeliveryAddressValue;
        private DevExpress.XtraReports.UI.XRTableCell lblDeliveryAddressCaption;
        private DevExpress.XtraReports.UI.XRLine lineBeforeDetails;
        private DevExpress.XtraReports.UI.XRTable tblColumnsHeader;
        private DevExpress.XtraReports.UI.XRTableRow rowColumnsHeader;
        private DevExpress.XtraReports.UI.XRTableCell hTotal;
        private DevExpress.XtraReports.UI.XRTableCell hPrice;
        private DevExpress.XtraReports.UI.XRTableCell hQty;
        private DevExpress.XtraReports.UI.XRTableCell hItem;
        private DevExpress.XtraReports.UI.XRTableCell hNo;
        private DevExpress.XtraReports.UI.XRLine footerLine;
        private DevExpress.XtraReports.UI.XRTable tblTotals;
        private DevExpress.XtraReports.UI.XRTableRow rowTotal;
        private DevExpress.XtraReports.UI.XRTableCell lblTotalValue;
        private DevExpress.XtraReports.UI.XRTableCell lblTotalCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowDiscount;
        private DevExpress.XtraReports.UI.XRTableCell lblDiscountValue;
        private DevExpress.XtraReports.UI.XRTableCell lblDiscountCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowTax;
        private DevExpress.XtraReports.UI.XRTableCell lblTaxValue;
        private DevExpress.XtraReports.UI.XRTableCell lblTaxCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowExpenses;
        private DevExpress.XtraReports.UI.XRTableCell lblExpensesValue;
        private DevExpress.XtraReports.UI.XRTableCell lblExpensesCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowAdditions;
        private DevExpress.XtraReports.UI.XRTableCell lblAdditionsValue;
        private DevExpress.XtraReports.UI.XRTableCell lblAdditionsCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowNet;
        private DevExpress.XtraReports.UI.XRTableCell lblNetValue;
        private DevExpress.XtraReports.UI.XRTableCell lblNetCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowPaid;
        private DevExpress.XtraReports.UI.XRTableCell lblPaidValue;
        private DevExpress.XtraReports.UI.XRTableCell lblPaidCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowRemaining;
        private DevExpress.XtraReports.UI.XRTableCell lblRemainingValue;
        private DevExpress.XtraReports.UI.XRTableCell lblRemainingCaption;
        private DevExpress.XtraReports.UI.XRTableRow rowChange;
        private DevExpress.XtraReports.UI.XRTableCell lblChangeValue;
        private DevExpress.XtraReports.UI.XRTableCell lblChangeCaption;
        private DevExpress.XtraReports.UI.XRLabel lblPaymentSummary;
        private DevExpress.XtraReports.UI.XRPanel pnlNotes;
        private DevExpress.XtraReports.UI.XRTable tblNotes;
        private DevExpress.XtraReports.UI.XRTableRow rowNotes;
        private DevExpress.XtraReports.UI.XRTableCell lblNotesValue;
        private DevExpress.XtraReports.UI.XRTableCell lblNotesCaption;
        private DevExpress.XtraReports.UI.XRTable tblAccName;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow1;
        private DevExpress.XtraReports.UI.XRTableCell lblAccountNameValue;
        private DevExpress.XtraReports.UI.XRTableCell lblAccountName;

        public RptRestaurantInvoice80mmProfessionalTurkish()
        {
            InitializeComponent();
            EnsureSingleHeaderRow();
            ReportHeader.BeforePrint += ReportHeader_BeforePrint;
            ReportFooter.BeforePrint += ReportFooter_BeforePrint;
            Detail.BeforePrint += Detail_BeforePrint;
            EnsureDynamicLogoSource();
        }

        private void EnsureSingleHeaderRow()
        {
            try
            {
                if (tblDetails != null && rowDetail != null)
                {
                    for (int i = tblDetails.Rows.Count - 1; i >= 0; i--)
                    {
                        var r = tblDetails.Rows[i];
                        if (!ReferenceEquals(r, rowDetail)) tblDetails.Rows.Remove(r);
                    }

                    bool contains = false;
                    for (int i = 0; i < tblDetails.Rows.Count; i++) if (ReferenceEquals(tblDetails.Rows[i], rowDetail)) { contains = true; break; }
                    if (!contains) tblDetails.Rows.Add(rowDetail);

                    tblDetails.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, HeaderToDetailsGapF);
                    tblDetails.SizeF = new System.Drawing.SizeF(ReportWidthF, DetailRowHeightF);
                    Detail.HeightF = DetailRowHeightF;
                }

                if (tblColumnsHeader != null)
                {
                    if (Detail != null && Detail.Controls.Contains(tblColumnsHeader))
                        Detail.Controls.Remove(tblColumnsHeader);

                    if (ReportHeader != null && !ReportHeader.Controls.Contains(tblColumnsHeader))
                        ReportHeader.Controls.Add(tblColumnsHeader);

                    tblColumnsHeader.Visible = true;
                    tblColumnsHeader.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, tblColumnsHeader.LocationFloat.Y);
                    tblColumnsHeader.SizeF = new System.Drawing.SizeF(ReportWidthF, ColumnsHeaderHeightF);
                }

                EnsureHeaderWidthsMatchData();
                EnsureDefaultWidths();
            }
            catch (Exception) { }
        }

        private void EnsureHeaderWidthsMatchData()
        {
            if (hTotal != null && cellLineTotal != null) hTotal.Weight = cellLineTotal.Weight;
            if (hPrice != null && cellPrice != null) hPrice.Weight = cellPrice.Weight;
            if (hQty != null && cellQty != null) hQty.Weight = cellQty.Weight;
            if (hItem != null && cellItemName != null) hItem.Weight = cellItemName.Weight;
            if (hNo != null && cellNo != null) hNo.Weight = cellNo.Weight;
        }

        private void EnsureDefaultWidths()
        {
            if (Detail != null) Detail.HeightF = DetailRowHeightF;

            if (tblDetails != null)
            {
                tblDetails.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 0F);
                tblDetails.SizeF = new System.Drawing.SizeF(ReportWidthF, DetailRowHeightF);
            }

            if (tblColumnsHeader != null)
            {
                tblColumnsHeader.SizeF = new System.Drawing.SizeF(ReportWidthF, ColumnsHeaderHeightF);
            }

            if (rowDetail != null) rowDetail.Weight = 1;
        }

        private void ReportHeader_BeforePrint(object sender, System.ComponentModel.CancelEventArgs e)
        {
            EnsureSingleHeaderRow();
            if (_lastContext != null) ApplyCompanyHeader(_lastContext);
            LayoutReportSections(_lastContext);
        }

        private void Detail_BeforePrint(object sender, System.ComponentModel.CancelEventArgs e)
        {
            EnsureDefaultWidths();
        }

        private void ReportFooter_BeforePrint(object sender, System.ComponentModel.CancelEventArgs e)
        {
            LayoutFooterSections();
        }

        public void BindData(DataTable details, RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (context == null) context = new RalveDor.AppForms.Invoice.RestInvoicePrintContext();
            _lastContext = context;

            InitializeDocumentTotals(details, context);
            ApplyCompanyHeader(context);
            ApplyInvoiceContext(context);
            ApplyFooter(context);

            DataSource = NormalizeDetails(details);
            EnsureSingleHeaderRow();
            LayoutReportSections(context);
            CreateDocument();
        }

        public void LoadInvoiceData(DataTable details, RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            BindData(details, context);
        }

        private static bool HasAccountData(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            return context != null && (HasDeliveryData(context) || HasTakeAwayData(context) || HasCustomerData(context));
        }

        private static string GetAccountTitle(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (HasTakeAwayData(context)) return "بيانات الطلب";
            if (HasDeliveryData(context)) return "بيانات التسليم";
            return "بيانات العميل";
        }

        private static string GetCustomerName(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            return Normalize(context?.OrderCustomerName, context?.AccountName, context?.CustomerName, "—");
        }

        private static string GetCustomerPhone(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            return Normalize(context?.OrderCustomerPhone, context?.AccountPhone, context?.CustomerPhone, "—");
        }

        private static string GetCustomerAddress(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            return Normalize(context?.OrderCustomerAddress, context?.AccountAddress, context?.CustomerAddress, "—");
        }

        private static string GetInvoiceCode(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (!string.IsNullOrWhiteSpace(context.InvoiceCode)) return context.InvoiceCode.Trim();
            if (context.InvoiceID > 0) return context.InvoiceID.ToString(CultureInfo.InvariantCulture);
            if (context.InvoiceRef > 0) return context.InvoiceRef.ToString(CultureInfo.InvariantCulture);
            return "—";
        }

        private static bool HasVisibleTableNo(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            string value = Normalize(context?.TableNo, string.Empty);
            return !string.IsNullOrWhiteSpace(value) && value.Trim() != "عادي";
        }

        private static string GetOrderNo(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (context != null && (HasDeliveryData(context) || HasDineInData(context) || context.SaleMode == RalveDor.AppForms.Invoice.InvoiceSaleMode.TakeAway)
                && context.DailyOrderNo.HasValue && context.DailyOrderNo.Value > 0)
                return context.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture);

            if (HasDineInData(context) && HasVisibleTableNo(context)) return "طاولة " + context.TableNo.Trim();
            return GetInvoiceCode(context);
        }

        private static string GetOrderTypeText(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (!string.IsNullOrWhiteSpace(context.OrderTypeNameTr))
                return context.OrderTypeNameTr.Trim();

            switch (context.SaleMode)
            {
                case RalveDor.AppForms.Invoice.InvoiceSaleMode.Delivery: return "تسليم للمنزل";
                case RalveDor.AppForms.Invoice.InvoiceSaleMode.TakeAway: return "سفري";
                case RalveDor.AppForms.Invoice.InvoiceSaleMode.Hall: return "قاعة";
                default: return "محلي";
            }
        }

        private static bool Contains(string value, string needle)
        {
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            DevExpress.XtraReports.UI.XRSummary xrSummary1 = new DevExpress.XtraReports.UI.XRSummary();
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.bottomLine = new DevExpress.XtraReports.UI.XRLine();
            this.lblWelcome = new DevExpress.XtraReports.UI.XRLabel();
            this.lblSystem = new DevExpress.XtraReports.UI.XRLabel();
            this.lblPrintDateCaption = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPageInfoPrintDate = new DevExpress.XtraReports.UI.XRPageInfo();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.tblDetails = new DevExpress.XtraReports.UI.XRTable();
            this.rowDetail = new DevExpress.XtraReports.UI.XRTableRow();
            this.cellLineTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.cellPrice = new DevExpress.XtraReports.UI.XRTableCell();
            this.cellQty = new DevExpress.XtraReports.UI.XRTableCell();
            this.cellItemName = new DevExpress.XtraReports.UI.XRTableCell();
            this.cellNo = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.tblAccName = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow1 = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblAccountNameValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblAccountName = new DevExpress.XtraReports.UI.XRTableCell();
            this.lineBeforeDetails = new DevExpress.XtraReports.UI.XRLine();
            this.lblCompanyName = new DevExpress.XtraReports.UI.XRLabel();
            this.picLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.lblCompanyInfo = new DevExpress.XtraReports.UI.XRLabel();
            this.headerLine = new DevExpress.XtraReports.UI.XRLine();
            this.tblMeta = new DevExpress.XtraReports.UI.XRTable();
            this.rowMeta1 = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblDateValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblDateCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblInvoiceNoValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblInvoiceNoCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowMeta2 = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblOrderTypeValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblOrderTypeCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblOrderNoValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblOrderNoCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowMeta3 = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblCurrencyValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblCurrencyCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblCashierValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblCashierCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.tblTable = new DevExpress.XtraReports.UI.XRTable();
            this.rowTableNo = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblTableNoValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblTableNoCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.pnlDelivery = new DevExpress.XtraReports.UI.XRPanel();
            this.tblDelivery = new DevExpress.XtraReports.UI.XRTable();
            this.rowDeliveryTitle = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblDeliveryTitle = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowDeliveryAccount = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblDeliveryAccountValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblDeliveryAccountCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowDeliveryPhone = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblDeliveryPhoneValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblDeliveryPhoneCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowDeliveryAddress = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblDeliveryAddressValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblDeliveryAddressCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.tblColumnsHeader = new DevExpress.XtraReports.UI.XRTable();
            this.rowColumnsHeader = new DevExpress.XtraReports.UI.XRTableRow();
            this.hTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.hPrice = new DevExpress.XtraReports.UI.XRTableCell();
            this.hQty = new DevExpress.XtraReports.UI.XRTableCell();
            this.hItem = new DevExpress.XtraReports.UI.XRTableCell();
            this.hNo = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportFooter = new DevExpress.XtraReports.UI.ReportFooterBand();
            this.footerLine = new DevExpress.XtraReports.UI.XRLine();
            this.tblTotals = new DevExpress.XtraReports.UI.XRTable();
            this.rowTotal = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblTotalValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblTotalCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowDiscount = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblDiscountValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblDiscountCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowTax = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblTaxValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblTaxCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowExpenses = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblExpensesValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblExpensesCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowAdditions = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblAdditionsValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblAdditionsCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowNet = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblNetValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblNetCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowPaid = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblPaidValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblPaidCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowRemaining = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblRemainingValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblRemainingCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowChange = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblChangeValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblChangeCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblPaymentSummary = new DevExpress.XtraReports.UI.XRLabel();
            this.pnlNotes = new DevExpress.XtraReports.UI.XRPanel();
            this.tblNotes = new DevExpress.XtraReports.UI.XRTable();
            this.rowNotes = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblNotesValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblNotesCaption = new DevExpress.XtraReports.UI.XRTableCell();

            ((System.ComponentModel.ISupportInitialize)(this.tblDetails)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblAccName)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblMeta)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblTable)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblDelivery)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblColumnsHeader)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblTotals)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblNotes)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();

            this.TopMargin.Dpi = 254F;
            this.TopMargin.HeightF = FooterBottomPaddingF;
            this.TopMargin.Name = "TopMargin";

            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] { this.bottomLine, this.lblWelcome, this.lblSystem, this.lblPrintDateCaption, this.xrPageInfoPrintDate });
            this.BottomMargin.Dpi = 254F;
            this.BottomMargin.HeightF = 238F;
            this.BottomMargin.Name = "BottomMargin";

            this.bottomLine.Dpi = 254F;
            this.bottomLine.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 0F);
            this.bottomLine.Name = "bottomLine";
            this.bottomLine.SizeF = new System.Drawing.SizeF(ReportWidthF, 15F);

            this.lblWelcome.Dpi = 254F;
            this.lblWelcome.Font = new DevExpress.Drawing.DXFont("Tajawal", 9F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblWelcome.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 18F);
            this.lblWelcome.Multiline = true;
            this.lblWelcome.Name = "lblWelcome";
            this.lblWelcome.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.lblWelcome.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblWelcome.SizeF = new System.Drawing.SizeF(ReportWidthF, 47F);
            this.lblWelcome.StylePriority.UseFont = false;
            this.lblWelcome.StylePriority.UseTextAlignment = false;
            this.lblWelcome.Text = "🤖 🖲 مرحبًا بكم في مطعمنا!";
            this.lblWelcome.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.lblSystem.Dpi = 254F;
            this.lblSystem.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F);
            this.lblSystem.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 70F);
            this.lblSystem.Multiline = true;
            this.lblSystem.Name = "lblSystem";
            this.lblSystem.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.lblSystem.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblSystem.SizeF = new System.Drawing.SizeF(ReportWidthF, 44F);
            this.lblSystem.StylePriority.UseFont = false;
            this.lblSystem.StylePriority.UseTextAlignment = false;
            this.lblSystem.Text = "Melrolia System • Professional Restaurant Edition";
            this.lblSystem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.lblPrintDateCaption.Dpi = 254F;
            this.lblPrintDateCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F);
            this.lblPrintDateCaption.LocationFloat = new DevExpress.Utils.PointFloat(422F, 125F);
            this.lblPrintDateCaption.Multiline = true;
            this.lblPrintDateCaption.Name = "lblPrintDateCaption";
            this.lblPrintDateCaption.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.lblPrintDateCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblPrintDateCaption.SizeF = new System.Drawing.SizeF(278F, 43F);
            this.lblPrintDateCaption.StylePriority.UseFont = false;
            this.lblPrintDateCaption.StylePriority.UseTextAlignment = false;
            this.lblPrintDateCaption.Text = "تاريخ الطباعة :";
            this.lblPrintDateCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;

            this.xrPageInfoPrintDate.Dpi = 254F;
            this.xrPageInfoPrintDate.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F);
            this.xrPageInfoPrintDate.LocationFloat = new DevExpress.Utils.PointFloat(7F, 125F);
            this.xrPageInfoPrintDate.Name = "xrPageInfoPrintDate";
            this.xrPageInfoPrintDate.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrPageInfoPrintDate.PageInfo = DevExpress.XtraPrinting.PageInfo.DateTime;
            this.xrPageInfoPrintDate.SizeF = new System.Drawing.SizeF(405F, 43F);
            this.xrPageInfoPrintDate.StylePriority.UseFont = false;
            this.xrPageInfoPrintDate.StylePriority.UseTextAlignment = false;
            this.xrPageInfoPrintDate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.xrPageInfoPrintDate.TextFormatString = "{0:yyyy-MM-dd hh:mm tt}";

            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] { this.tblDetails });
            this.Detail.Dpi = 254F;
            this.Detail.HeightF = DetailRowHeightF;
            this.Detail.Name = "Detail";

            this.tblDetails.BorderColor = System.Drawing.Color.Gray;
            this.tblDetails.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.tblDetails.Dpi = 254F;
            this.tblDetails.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F);
            this.tblDetails.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 0F);
            this.tblDetails.Name = "tblDetails";
            this.tblDetails.Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 0, 0, 254F);
            this.tblDetails.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] { this.rowDetail });
            this.tblDetails.SizeF = new System.Drawing.SizeF(ReportWidthF, DetailRowHeightF);
            this.tblDetails.StylePriority.UseBorderColor = false;
            this.tblDetails.StylePriority.UseBorders = false;
            this.tblDetails.StylePriority.UseFont = false;
            this.tblDetails.StylePriority.UsePadding = false;
            this.tblDetails.StylePriority.UseTextAlignment = false;
            this.tblDetails.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.rowDetail.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.cellLineTotal, this.cellPrice, this.cellQty, this.cellItemName, this.cellNo });
            this.rowDetail.Dpi = 254F;
            this.rowDetail.Name = "rowDetail";
            this.rowDetail.Weight = 1D;

            this.cellLineTotal.Dpi = 254F;
            this.cellLineTotal.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] { new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[TOTAL]") });
            this.cellLineTotal.Multiline = true;
            this.cellLineTotal.Name = "cellLineTotal";
            this.cellLineTotal.StylePriority.UseTextAlignment = false;
            this.cellLineTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.cellLineTotal.Weight = 1.08D;

            this.cellPrice.Dpi = 254F;
            this.cellPrice.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] { new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[PRICE]") });
            this.cellPrice.Multiline = true;
            this.cellPrice.Name = "cellPrice";
            this.cellPrice.StylePriority.UseTextAlignment = false;
            this.cellPrice.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.cellPrice.Weight = 0.92D;

            this.cellQty.Dpi = 254F;
            this.cellQty.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] { new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[QTY]") });
            this.cellQty.Multiline = true;
            this.cellQty.Name = "cellQty";
            this.cellQty.StylePriority.UseTextAlignment = false;
            this.cellQty.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.cellQty.Weight = 0.62D;

            this.cellItemName.Dpi = 254F;
            this.cellItemName.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] { new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[ITEM_NAME]") });
            this.cellItemName.Multiline = true;
            this.cellItemName.Name = "cellItemName";
            this.cellItemName.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 18, 0, 0, 254F);
            this.cellItemName.StylePriority.UsePadding = false;
            this.cellItemName.StylePriority.UseTextAlignment = false;
            this.cellItemName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.cellItemName.Weight = 2.42D;

            this.cellNo.Dpi = 254F;
            this.cellNo.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] { new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[#]") });
            this.cellNo.Multiline = true;
            this.cellNo.Name = "cellNo";
            this.cellNo.StylePriority.UseTextAlignment = false;
            xrSummary1.Running = DevExpress.XtraReports.UI.SummaryRunning.Page;
            this.cellNo.Summary = xrSummary1;
            this.cellNo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.cellNo.Weight = 0.42D;

            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] { this.tblAccName, this.lineBeforeDetails, this.lblCompanyName, this.picLogo, this.lblCompanyInfo, this.headerLine, this.tblMeta, this.tblTable, this.pnlDelivery, this.tblColumnsHeader });
            this.ReportHeader.Dpi = 254F;
            this.ReportHeader.HeightF = 714.0001F;
            this.ReportHeader.Name = "ReportHeader";

            this.tblAccName.Dpi = 254F;
            this.tblAccName.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.tblAccName.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 461F);
            this.tblAccName.Name = "tblAccName";
            this.tblAccName.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblAccName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblAccName.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] { this.xrTableRow1 });
            this.tblAccName.SizeF = new System.Drawing.SizeF(ReportWidthF, OptionalCompactRowHeightF);
            this.tblAccName.StylePriority.UseFont = false;
            this.tblAccName.StylePriority.UsePadding = false;
            this.tblAccName.StylePriority.UseTextAlignment = false;
            this.tblAccName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.tblAccName.Visible = false;

            this.xrTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblAccountNameValue, this.lblAccountName });
            this.xrTableRow1.Dpi = 254F;
            this.xrTableRow1.Name = "xrTableRow1";
            this.xrTableRow1.Weight = 1D;

            this.lblAccountNameValue.Dpi = 254F;
            this.lblAccountNameValue.Multiline = true;
            this.lblAccountNameValue.Name = "lblAccountNameValue";
            this.lblAccountNameValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblAccountNameValue.Weight = 2.2327437143477185D;

            this.lblAccountName.Dpi = 254F;
            this.lblAccountName.Multiline = true;
            this.lblAccountName.Name = "lblAccountName";
            this.lblAccountName.Text = "الحساب";
            this.lblAccountName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblAccountName.Weight = 0.5172562856522818D;

            this.lineBeforeDetails.Dpi = 254F;
            this.lineBeforeDetails.LocationFloat = new DevExpress.Utils.PointFloat(7.000017F, 668.0001F);
            this.lineBeforeDetails.Name = "lineBeforeDetails";
            this.lineBeforeDetails.SizeF = new System.Drawing.SizeF(ReportWidthF, 5F);

            this.lblCompanyName.Dpi = 254F;
            this.lblCompanyName.Font = new DevExpress.Drawing.DXFont("Tajawal", 13F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCompanyName.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 0F);
            this.lblCompanyName.Multiline = true;
            this.lblCompanyName.Name = "lblCompanyName";
            this.lblCompanyName.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.lblCompanyName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblCompanyName.SizeF = new System.Drawing.SizeF(ReportWidthF, 58F);
            this.lblCompanyName.StylePriority.UseFont = false;
            this.lblCompanyName.StylePriority.UseTextAlignment = false;
            this.lblCompanyName.Text = "MELROLIA KITCHEN";
            this.lblCompanyName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.picLogo.Dpi = 254F;
            this.picLogo.LocationFloat = new DevExpress.Utils.PointFloat(220F, 64F);
            this.picLogo.Name = "picLogo";
            this.picLogo.SizeF = new System.Drawing.SizeF(260F, 120F);
            this.picLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;

            this.lblCompanyInfo.Dpi = 254F;
            this.lblCompanyInfo.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F);
            this.lblCompanyInfo.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 190F);
            this.lblCompanyInfo.Multiline = true;
            this.lblCompanyInfo.Name = "lblCompanyInfo";
            this.lblCompanyInfo.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.lblCompanyInfo.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblCompanyInfo.SizeF = new System.Drawing.SizeF(ReportWidthF, 70F);
            this.lblCompanyInfo.StylePriority.UseFont = false;
            this.lblCompanyInfo.StylePriority.UseTextAlignment = false;
            this.lblCompanyInfo.Text = "شارع المثال – الحي التجريبي\r\n07000000001 – 07000000002";
            this.lblCompanyInfo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.headerLine.Dpi = 254F;
            this.headerLine.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 265F);
            this.headerLine.Name = "headerLine";
            this.headerLine.SizeF = new System.Drawing.SizeF(ReportWidthF, 16F);

            this.tblMeta.BorderColor = System.Drawing.Color.Gainsboro;
            this.tblMeta.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.tblMeta.Dpi = 254F;
            this.tblMeta.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F);
            this.tblMeta.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 288F);
            this.tblMeta.Name = "tblMeta";
            this.tblMeta.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblMeta.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblMeta.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] { this.rowMeta1, this.rowMeta2, this.rowMeta3 });
            this.tblMeta.SizeF = new System.Drawing.SizeF(ReportWidthF, 126F);
            this.tblMeta.StylePriority.UseBorderColor = false;
            this.tblMeta.StylePriority.UseBorders = false;
            this.tblMeta.StylePriority.UseFont = false;
            this.tblMeta.StylePriority.UsePadding = false;
            this.tblMeta.StylePriority.UseTextAlignment = false;
            this.tblMeta.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.rowMeta1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblDateValue, this.lblDateCaption, this.lblInvoiceNoValue, this.lblInvoiceNoCaption });
            this.rowMeta1.Dpi = 254F;
            this.rowMeta1.Name = "rowMeta1";
            this.rowMeta1.Weight = 1D;

            this.lblDateValue.Dpi = 254F;
            this.lblDateValue.Multiline = true;
            this.lblDateValue.Name = "lblDateValue";
            this.lblDateValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDateValue.Weight = 1.3336248537093873D;

            this.lblDateCaption.Dpi = 254F;
            this.lblDateCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDateCaption.Multiline = true;
            this.lblDateCaption.Name = "lblDateCaption";
            this.lblDateCaption.StylePriority.UseFont = false;
            this.lblDateCaption.Text = "التاريخ:";
            this.lblDateCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDateCaption.Weight = 0.6877509719606428D;

            this.lblInvoiceNoValue.Dpi = 254F;
            this.lblInvoiceNoValue.Multiline = true;
            this.lblInvoiceNoValue.Name = "lblInvoiceNoValue";
            this.lblInvoiceNoValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblInvoiceNoValue.Weight = 1.2830848245772106D;

            this.lblInvoiceNoCaption.Dpi = 254F;
            this.lblInvoiceNoCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblInvoiceNoCaption.Multiline = true;
            this.lblInvoiceNoCaption.Name = "lblInvoiceNoCaption";
            this.lblInvoiceNoCaption.StylePriority.UseFont = false;
            this.lblInvoiceNoCaption.Text = "رقم الفاتورة:";
            this.lblInvoiceNoCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblInvoiceNoCaption.Weight = 0.7655393497527592D;

            this.rowMeta2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblOrderTypeValue, this.lblOrderTypeCaption, this.lblOrderNoValue, this.lblOrderNoCaption });
            this.rowMeta2.Dpi = 254F;
            this.rowMeta2.Name = "rowMeta2";
            this.rowMeta2.Weight = 1D;

            this.lblOrderTypeValue.Dpi = 254F;
            this.lblOrderTypeValue.Multiline = true;
            this.lblOrderTypeValue.Name = "lblOrderTypeValue";
            this.lblOrderTypeValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblOrderTypeValue.Weight = 1.3336248537093873D;

            this.lblOrderTypeCaption.Dpi = 254F;
            this.lblOrderTypeCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblOrderTypeCaption.Multiline = true;
            this.lblOrderTypeCaption.Name = "lblOrderTypeCaption";
            this.lblOrderTypeCaption.StylePriority.UseFont = false;
            this.lblOrderTypeCaption.Text = "نوع الطلب :";
            this.lblOrderTypeCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblOrderTypeCaption.Weight = 0.6877509719606428D;

            this.lblOrderNoValue.Dpi = 254F;
            this.lblOrderNoValue.Multiline = true;
            this.lblOrderNoValue.Name = "lblOrderNoValue";
            this.lblOrderNoValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblOrderNoValue.Weight = 1.2830848245772106D;

            this.lblOrderNoCaption.Dpi = 254F;
            this.lblOrderNoCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblOrderNoCaption.Multiline = true;
            this.lblOrderNoCaption.Name = "lblOrderNoCaption";
            this.lblOrderNoCaption.StylePriority.UseFont = false;
            this.lblOrderNoCaption.Text = "رقم الطلب :";
            this.lblOrderNoCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblOrderNoCaption.Weight = 0.7655393497527592D;

            this.rowMeta3.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblCurrencyValue, this.lblCurrencyCaption, this.lblCashierValue, this.lblCashierCaption });
            this.rowMeta3.Dpi = 254F;
            this.rowMeta3.Name = "rowMeta3";
            this.rowMeta3.Weight = 1D;

            this.lblCurrencyValue.Dpi = 254F;
            this.lblCurrencyValue.Multiline = true;
            this.lblCurrencyValue.Name = "lblCurrencyValue";
            this.lblCurrencyValue.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 12, 0, 0, 254F);
            this.lblCurrencyValue.StylePriority.UsePadding = false;
            this.lblCurrencyValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblCurrencyValue.Weight = 1.333624766516307D;

            this.lblCurrencyCaption.Dpi = 254F;
            this.lblCurrencyCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCurrencyCaption.Multiline = true;
            this.lblCurrencyCaption.Name = "lblCurrencyCaption";
            this.lblCurrencyCaption.StylePriority.UseFont = false;
            this.lblCurrencyCaption.Text = "العملة:";
            this.lblCurrencyCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblCurrencyCaption.Weight = 0.9208363124302456D;

            this.lblCashierValue.Dpi = 254F;
            this.lblCashierValue.Multiline = true;
            this.lblCashierValue.Name = "lblCashierValue";
            this.lblCashierValue.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 12, 0, 0, 254F);
            this.lblCashierValue.StylePriority.UsePadding = false;
            this.lblCashierValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblCashierValue.Weight = 1.0655389210534474D;

            this.lblCashierCaption.Dpi = 254F;
            this.lblCashierCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCashierCaption.Multiline = true;
            this.lblCashierCaption.Name = "lblCashierCaption";
            this.lblCashierCaption.StylePriority.UseFont = false;
            this.lblCashierCaption.Text = "الكاشير:";
            this.lblCashierCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblCashierCaption.Weight = 0.75D;

            this.tblTable.Dpi = 254F;
            this.tblTable.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.tblTable.LocationFloat = new DevExpress.Utils.PointFloat(7.000017F, 416F);
            this.tblTable.Name = "tblTable";
            this.tblTable.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblTable.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblTable.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] { this.rowTableNo });
            this.tblTable.SizeF = new System.Drawing.SizeF(ReportWidthF, OptionalCompactRowHeightF);
            this.tblTable.StylePriority.UseFont = false;
            this.tblTable.StylePriority.UsePadding = false;
            this.tblTable.StylePriority.UseTextAlignment = false;
            this.tblTable.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.tblTable.Visible = false;

            this.rowTableNo.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblTableNoValue, this.lblTableNoCaption });
            this.rowTableNo.Dpi = 254F;
            this.rowTableNo.Name = "rowTableNo";
            this.rowTableNo.Weight = 1D;

            this.lblTableNoValue.Dpi = 254F;
            this.lblTableNoValue.Multiline = true;
            this.lblTableNoValue.Name = "lblTableNoValue";
            this.lblTableNoValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblTableNoValue.Weight = 2.2327437143477185D;

            this.lblTableNoCaption.Dpi = 254F;
            this.lblTableNoCaption.Multiline = true;
            this.lblTableNoCaption.Name = "lblTableNoCaption";
            this.lblTableNoCaption.Text = "رقم الطاولة";
            this.lblTableNoCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblTableNoCaption.Weight = 0.5172562856522818D;

            this.pnlDelivery.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.pnlDelivery.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] { this.tblDelivery });
            this.pnlDelivery.Dpi = 254F;
            this.pnlDelivery.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 507F);
            this.pnlDelivery.Name = "pnlDelivery";
            this.pnlDelivery.SizeF = new System.Drawing.SizeF(ReportWidthF, OptionalDeliveryHeightF);
            this.pnlDelivery.StylePriority.UseBorders = false;
            this.pnlDelivery.Visible = false;

            this.tblDelivery.BorderColor = System.Drawing.Color.Gainsboro;
            this.tblDelivery.Borders = DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom | DevExpress.XtraPrinting.BorderSide.Left;
            this.tblDelivery.Dpi = 254F;
            this.tblDelivery.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F);
            this.tblDelivery.LocationFloat = new DevExpress.Utils.PointFloat(0F, 3.051758E-05F);
            this.tblDelivery.Name = "tblDelivery";
            this.tblDelivery.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblDelivery.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblDelivery.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] { this.rowDeliveryTitle, this.rowDeliveryAccount, this.rowDeliveryPhone, this.rowDeliveryAddress });
            this.tblDelivery.SizeF = new System.Drawing.SizeF(ReportWidthF, OptionalDeliveryHeightF);
            this.tblDelivery.StylePriority.UseBorderColor = false;
            this.tblDelivery.StylePriority.UseBorders = false;
            this.tblDelivery.StylePriority.UseFont = false;
            this.tblDelivery.StylePriority.UsePadding = false;
            this.tblDelivery.StylePriority.UseTextAlignment = false;
            this.tblDelivery.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.rowDeliveryTitle.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblDeliveryTitle });
            this.rowDeliveryTitle.Dpi = 254F;
            this.rowDeliveryTitle.Name = "rowDeliveryTitle";
            this.rowDeliveryTitle.Weight = 0.78D;

            this.lblDeliveryTitle.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            this.lblDeliveryTitle.Dpi = 254F;
            this.lblDeliveryTitle.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDeliveryTitle.Multiline = true;
            this.lblDeliveryTitle.Name = "lblDeliveryTitle";
            this.lblDeliveryTitle.StylePriority.UseBackColor = false;
            this.lblDeliveryTitle.StylePriority.UseFont = false;
            this.lblDeliveryTitle.Text = "بيانات التسليم";
            this.lblDeliveryTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblDeliveryTitle.Weight = 1D;

            this.rowDeliveryAccount.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblDeliveryAccountValue, this.lblDeliveryAccountCaption });
            this.rowDeliveryAccount.Dpi = 254F;
            this.rowDeliveryAccount.Name = "rowDeliveryAccount";
            this.rowDeliveryAccount.Weight = 1D;

            this.lblDeliveryAccountValue.Dpi = 254F;
            this.lblDeliveryAccountValue.Multiline = true;
            this.lblDeliveryAccountValue.Name = "lblDeliveryAccountValue";
            this.lblDeliveryAccountValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDeliveryAccountValue.Weight = 2D;

            this.lblDeliveryAccountCaption.Dpi = 254F;
            this.lblDeliveryAccountCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDeliveryAccountCaption.Multiline = true;
            this.lblDeliveryAccountCaption.Name = "lblDeliveryAccountCaption";
            this.lblDeliveryAccountCaption.StylePriority.UseFont = false;
            this.lblDeliveryAccountCaption.Text = "الحساب";
            this.lblDeliveryAccountCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDeliveryAccountCaption.Weight = 0.58D;

            this.rowDeliveryPhone.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblDeliveryPhoneValue, this.lblDeliveryPhoneCaption });
            this.rowDeliveryPhone.Dpi = 254F;
            this.rowDeliveryPhone.Name = "rowDeliveryPhone";
            this.rowDeliveryPhone.Weight = 1D;

            this.lblDeliveryPhoneValue.Dpi = 254F;
            this.lblDeliveryPhoneValue.Multiline = true;
            this.lblDeliveryPhoneValue.Name = "lblDeliveryPhoneValue";
            this.lblDeliveryPhoneValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDeliveryPhoneValue.Weight = 2D;

            this.lblDeliveryPhoneCaption.Dpi = 254F;
            this.lblDeliveryPhoneCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDeliveryPhoneCaption.Multiline = true;
            this.lblDeliveryPhoneCaption.Name = "lblDeliveryPhoneCaption";
            this.lblDeliveryPhoneCaption.StylePriority.UseFont = false;
            this.lblDeliveryPhoneCaption.Text = "الهاتف";
            this.lblDeliveryPhoneCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDeliveryPhoneCaption.Weight = 0.58D;

            this.rowDeliveryAddress.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblDeliveryAddressValue, this.lblDeliveryAddressCaption });
            this.rowDeliveryAddress.Dpi = 254F;
            this.rowDeliveryAddress.Name = "rowDeliveryAddress";
            this.rowDeliveryAddress.Weight = 1D;

            this.lblDeliveryAddressValue.Dpi = 254F;
            this.lblDeliveryAddressValue.Multiline = true;
            this.lblDeliveryAddressValue.Name = "lblDeliveryAddressValue";
            this.lblDeliveryAddressValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDeliveryAddressValue.Weight = 2D;

            this.lblDeliveryAddressCaption.Dpi = 254F;
            this.lblDeliveryAddressCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDeliveryAddressCaption.Multiline = true;
            this.lblDeliveryAddressCaption.Name = "lblDeliveryAddressCaption";
            this.lblDeliveryAddressCaption.StylePriority.UseFont = false;
            this.lblDeliveryAddressCaption.Text = "العنوان";
            this.lblDeliveryAddressCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDeliveryAddressCaption.Weight = 0.58D;

            this.tblColumnsHeader.BackColor = System.Drawing.Color.FromArgb(20, 20, 20);
            this.tblColumnsHeader.BorderColor = System.Drawing.Color.Black;
            this.tblColumnsHeader.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.tblColumnsHeader.Dpi = 254F;
            this.tblColumnsHeader.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.tblColumnsHeader.ForeColor = System.Drawing.Color.White;
            this.tblColumnsHeader.LocationFloat = new DevExpress.Utils.PointFloat(7.000017F, 676.0001F);
            this.tblColumnsHeader.Name = "tblColumnsHeader";
            this.tblColumnsHeader.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblColumnsHeader.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] { this.rowColumnsHeader });
            this.tblColumnsHeader.SizeF = new System.Drawing.SizeF(ReportWidthF, ColumnsHeaderHeightF);
            this.tblColumnsHeader.StylePriority.UseBackColor = false;
            this.tblColumnsHeader.StylePriority.UseBorderColor = false;
            this.tblColumnsHeader.StylePriority.UseBorders = false;
            this.tblColumnsHeader.StylePriority.UseFont = false;
            this.tblColumnsHeader.StylePriority.UseForeColor = false;
            this.tblColumnsHeader.StylePriority.UsePadding = false;
            this.tblColumnsHeader.StylePriority.UseTextAlignment = false;
            this.tblColumnsHeader.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.rowColumnsHeader.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.hTotal, this.hPrice, this.hQty, this.hItem, this.hNo });
            this.rowColumnsHeader.Dpi = 254F;
            this.rowColumnsHeader.Name = "rowColumnsHeader";
            this.rowColumnsHeader.Weight = 1D;

            this.hTotal.Dpi = 254F;
            this.hTotal.Multiline = true;
            this.hTotal.Name = "hTotal";
            this.hTotal.Text = "الإجمالي";
            this.hTotal.Weight = 1.08D;

            this.hPrice.Dpi = 254F;
            this.hPrice.Multiline = true;
            this.hPrice.Name = "hPrice";
            this.hPrice.Text = "السعر";
            this.hPrice.Weight = 0.92D;

            this.hQty.Dpi = 254F;
            this.hQty.Multiline = true;
            this.hQty.Name = "hQty";
            this.hQty.Text = "الكمية";
            this.hQty.Weight = 0.62D;

            this.hItem.Dpi = 254F;
            this.hItem.Multiline = true;
            this.hItem.Name = "hItem";
            this.hItem.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 18, 0, 0, 254F);
            this.hItem.StylePriority.UsePadding = false;
            this.hItem.StylePriority.UseTextAlignment = false;
            this.hItem.Text = "الصنف";
            this.hItem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.hItem.Weight = 2.42D;

            this.hNo.Dpi = 254F;
            this.hNo.Multiline = true;
            this.hNo.Name = "hNo";
            this.hNo.Text = "#";
            this.hNo.Weight = 0.42D;

            this.ReportFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] { this.footerLine, this.tblTotals, this.lblPaymentSummary, this.pnlNotes });
            this.ReportFooter.Dpi = 254F;
            this.ReportFooter.HeightF = 533.1873F;
            this.ReportFooter.Name = "ReportFooter";

            this.footerLine.Dpi = 254F;
            this.footerLine.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 5F);
            this.footerLine.Name = "footerLine";
            this.footerLine.SizeF = new System.Drawing.SizeF(ReportWidthF, 18F);

            this.tblTotals.Dpi = 254F;
            this.tblTotals.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F);
            this.tblTotals.LocationFloat = new DevExpress.Utils.PointFloat(6.999997F, 27.99999F);
            this.tblTotals.Name = "tblTotals";
            this.tblTotals.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblTotals.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblTotals.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] { this.rowTotal, this.rowDiscount, this.rowTax, this.rowExpenses, this.rowAdditions, this.rowNet, this.rowPaid, this.rowRemaining, this.rowChange });
            this.tblTotals.SizeF = new System.Drawing.SizeF(ReportWidthF, 339.7708F);
            this.tblTotals.StylePriority.UseFont = false;
            this.tblTotals.StylePriority.UsePadding = false;
            this.tblTotals.StylePriority.UseTextAlignment = false;
            this.tblTotals.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.rowTotal.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblTotalValue, this.lblTotalCaption });
            this.rowTotal.Dpi = 254F;
            this.rowTotal.Name = "rowTotal";
            this.rowTotal.Weight = 1D;

            this.lblTotalValue.Dpi = 254F;
            this.lblTotalValue.Multiline = true;
            this.lblTotalValue.Name = "lblTotalValue";
            this.lblTotalValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblTotalValue.Weight = 1.95D;

            this.lblTotalCaption.Dpi = 254F;
            this.lblTotalCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblTotalCaption.Multiline = true;
            this.lblTotalCaption.Name = "lblTotalCaption";
            this.lblTotalCaption.StylePriority.UseFont = false;
            this.lblTotalCaption.Text = "الإجمالي";
            this.lblTotalCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblTotalCaption.Weight = 0.75D;

            this.rowDiscount.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblDiscountValue, this.lblDiscountCaption });
            this.rowDiscount.Dpi = 254F;
            this.rowDiscount.Name = "rowDiscount";
            this.rowDiscount.Weight = 1D;

            this.lblDiscountValue.Dpi = 254F;
            this.lblDiscountValue.Multiline = true;
            this.lblDiscountValue.Name = "lblDiscountValue";
            this.lblDiscountValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDiscountValue.Weight = 1.95D;

            this.lblDiscountCaption.Dpi = 254F;
            this.lblDiscountCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDiscountCaption.Multiline = true;
            this.lblDiscountCaption.Name = "lblDiscountCaption";
            this.lblDiscountCaption.StylePriority.UseFont = false;
            this.lblDiscountCaption.Text = "الخصم";
            this.lblDiscountCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDiscountCaption.Weight = 0.75D;

            this.rowTax.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblTaxValue, this.lblTaxCaption });
            this.rowTax.Dpi = 254F;
            this.rowTax.Name = "rowTax";
            this.rowTax.Weight = 1D;

            this.lblTaxValue.Dpi = 254F;
            this.lblTaxValue.Multiline = true;
            this.lblTaxValue.Name = "lblTaxValue";
            this.lblTaxValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblTaxValue.Weight = 1.95D;

            this.lblTaxCaption.Dpi = 254F;
            this.lblTaxCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblTaxCaption.Multiline = true;
            this.lblTaxCaption.Name = "lblTaxCaption";
            this.lblTaxCaption.StylePriority.UseFont = false;
            this.lblTaxCaption.Text = "الضريبة";
            this.lblTaxCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblTaxCaption.Weight = 0.75D;

            this.rowExpenses.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblExpensesValue, this.lblExpensesCaption });
            this.rowExpenses.Dpi = 254F;
            this.rowExpenses.Name = "rowExpenses";
            this.rowExpenses.Weight = 1D;

            this.lblExpensesValue.Dpi = 254F;
            this.lblExpensesValue.Multiline = true;
            this.lblExpensesValue.Name = "lblExpensesValue";
            this.lblExpensesValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblExpensesValue.Weight = 1.95D;

            this.lblExpensesCaption.Dpi = 254F;
            this.lblExpensesCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblExpensesCaption.Multiline = true;
            this.lblExpensesCaption.Name = "lblExpensesCaption";
            this.lblExpensesCaption.StylePriority.UseFont = false;
            this.lblExpensesCaption.Text = "المصروفات";
            this.lblExpensesCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblExpensesCaption.Weight = 0.75D;

            this.rowAdditions.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblAdditionsValue, this.lblAdditionsCaption });
            this.rowAdditions.Dpi = 254F;
            this.rowAdditions.Name = "rowAdditions";
            this.rowAdditions.Weight = 1D;

            this.lblAdditionsValue.Dpi = 254F;
            this.lblAdditionsValue.Multiline = true;
            this.lblAdditionsValue.Name = "lblAdditionsValue";
            this.lblAdditionsValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblAdditionsValue.Weight = 1.95D;

            this.lblAdditionsCaption.Dpi = 254F;
            this.lblAdditionsCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblAdditionsCaption.Multiline = true;
            this.lblAdditionsCaption.Name = "lblAdditionsCaption";
            this.lblAdditionsCaption.StylePriority.UseFont = false;
            this.lblAdditionsCaption.Text = "الاضافات";
            this.lblAdditionsCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblAdditionsCaption.Weight = 0.75D;

            this.rowNet.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblNetValue, this.lblNetCaption });
            this.rowNet.Dpi = 254F;
            this.rowNet.Name = "rowNet";
            this.rowNet.Weight = 1D;

            this.lblNetValue.Dpi = 254F;
            this.lblNetValue.Font = new DevExpress.Drawing.DXFont("Tajawal", 9F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblNetValue.Multiline = true;
            this.lblNetValue.Name = "lblNetValue";
            this.lblNetValue.StylePriority.UseFont = false;
            this.lblNetValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblNetValue.Weight = 1.95D;

            this.lblNetCaption.Dpi = 254F;
            this.lblNetCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 9F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblNetCaption.Multiline = true;
            this.lblNetCaption.Name = "lblNetCaption";
            this.lblNetCaption.StylePriority.UseFont = false;
            this.lblNetCaption.Text = "الصافي";
            this.lblNetCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblNetCaption.Weight = 0.75D;

            this.rowPaid.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblPaidValue, this.lblPaidCaption });
            this.rowPaid.Dpi = 254F;
            this.rowPaid.Name = "rowPaid";
            this.rowPaid.Weight = 1D;

            this.lblPaidValue.Dpi = 254F;
            this.lblPaidValue.Multiline = true;
            this.lblPaidValue.Name = "lblPaidValue";
            this.lblPaidValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblPaidValue.Weight = 1.95D;

            this.lblPaidCaption.Dpi = 254F;
            this.lblPaidCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblPaidCaption.Multiline = true;
            this.lblPaidCaption.Name = "lblPaidCaption";
            this.lblPaidCaption.StylePriority.UseFont = false;
            this.lblPaidCaption.Text = "المدفوع";
            this.lblPaidCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblPaidCaption.Weight = 0.75D;

            this.rowRemaining.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblRemainingValue, this.lblRemainingCaption });
            this.rowRemaining.Dpi = 254F;
            this.rowRemaining.Name = "rowRemaining";
            this.rowRemaining.Weight = 1D;

            this.lblRemainingValue.Dpi = 254F;
            this.lblRemainingValue.Multiline = true;
            this.lblRemainingValue.Name = "lblRemainingValue";
            this.lblRemainingValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblRemainingValue.Weight = 1.95D;

            this.lblRemainingCaption.Dpi = 254F;
            this.lblRemainingCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblRemainingCaption.Multiline = true;
            this.lblRemainingCaption.Name = "lblRemainingCaption";
            this.lblRemainingCaption.StylePriority.UseFont = false;
            this.lblRemainingCaption.Text = "المتبقي";
            this.lblRemainingCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblRemainingCaption.Weight = 0.75D;

            this.rowChange.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblChangeValue, this.lblChangeCaption });
            this.rowChange.Dpi = 254F;
            this.rowChange.Name = "rowChange";
            this.rowChange.Weight = 1D;

            this.lblChangeValue.Dpi = 254F;
            this.lblChangeValue.Multiline = true;
            this.lblChangeValue.Name = "lblChangeValue";
            this.lblChangeValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblChangeValue.Weight = 1.95D;

            this.lblChangeCaption.Dpi = 254F;
            this.lblChangeCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblChangeCaption.Multiline = true;
            this.lblChangeCaption.Name = "lblChangeCaption";
            this.lblChangeCaption.StylePriority.UseFont = false;
            this.lblChangeCaption.Text = "الباقي";
            this.lblChangeCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblChangeCaption.Weight = 0.75D;

            this.lblPaymentSummary.Dpi = 254F;
            this.lblPaymentSummary.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F);
            this.lblPaymentSummary.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 383.1873F);
            this.lblPaymentSummary.Multiline = true;
            this.lblPaymentSummary.Name = "lblPaymentSummary";
            this.lblPaymentSummary.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.lblPaymentSummary.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.lblPaymentSummary.SizeF = new System.Drawing.SizeF(ReportWidthF, PaymentSummaryHeightF);
            this.lblPaymentSummary.StylePriority.UseFont = false;
            this.lblPaymentSummary.StylePriority.UseTextAlignment = false;
            this.lblPaymentSummary.Text = "كاش";
            this.lblPaymentSummary.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;

            this.pnlNotes.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] { this.tblNotes });
            this.pnlNotes.Dpi = 254F;
            this.pnlNotes.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 442.1873F);
            this.pnlNotes.Name = "pnlNotes";
            this.pnlNotes.SizeF = new System.Drawing.SizeF(ReportWidthF, NotesPanelHeightF);

            this.tblNotes.Dpi = 254F;
            this.tblNotes.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F);
            this.tblNotes.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.tblNotes.Name = "tblNotes";
            this.tblNotes.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblNotes.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblNotes.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] { this.rowNotes });
            this.tblNotes.SizeF = new System.Drawing.SizeF(ReportWidthF, NotesPanelHeightF);
            this.tblNotes.StylePriority.UseFont = false;
            this.tblNotes.StylePriority.UsePadding = false;
            this.tblNotes.StylePriority.UseTextAlignment = false;
            this.tblNotes.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;

            this.rowNotes.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.lblNotesValue, this.lblNotesCaption });
            this.rowNotes.Dpi = 254F;
            this.rowNotes.Name = "rowNotes";
            this.rowNotes.Weight = 1D;

            this.lblNotesValue.Dpi = 254F;
            this.lblNotesValue.Multiline = true;
            this.lblNotesValue.Name = "lblNotesValue";
            this.lblNotesValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblNotesValue.Weight = 2D;

            this.lblNotesCaption.Dpi = 254F;
            this.lblNotesCaption.Font = new DevExpress.Drawing.DXFont("Tajawal", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblNotesCaption.Multiline = true;
            this.lblNotesCaption.Name = "lblNotesCaption";
            this.lblNotesCaption.StylePriority.UseFont = false;
            this.lblNotesCaption.Text = "ملاحظات";
            this.lblNotesCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblNotesCaption.Weight = 0.58D;

            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] { this.TopMargin, this.BottomMargin, this.Detail, this.ReportHeader, this.ReportFooter });
            this.BorderColor = System.Drawing.Color.DarkGray;
            this.Dpi = 254F;
            this.Font = new DevExpress.Drawing.DXFont("Tajawal", 9F);
            this.Margins = new DevExpress.Drawing.DXMargins(34F, 13F, FooterBottomPaddingF, 238F);
            this.PageHeight = 1422;
            this.PageWidth = 790;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            this.PrinterName = "Microsoft Print to PDF";
            this.ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;
            this.RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;
            this.RollPaper = true;
            this.ShowPrintMarginsWarning = false;
            this.SnapGridSize = 25F;
            this.Version = "21.2";
            xrWatermark1.Id = "LogoWatermark";
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] { xrWatermark1 });

            ((System.ComponentModel.ISupportInitialize)(this.tblDetails)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblAccName)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblMeta)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblTable)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblDelivery)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblColumnsHeader)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblTotals)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblNotes)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }

        private static readonly CultureInfo ArIqCulture = new CultureInfo("ar-IQ");
    }
}
