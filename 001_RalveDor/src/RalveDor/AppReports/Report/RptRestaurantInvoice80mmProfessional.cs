/*
 * Builds an 80 mm roll-paper restaurant receipt on a DevExpress XtraReport. The header holds the
 * company identity, invoice metadata and optional table, account and delivery blocks; the detail
 * band prints one row per item; the footer holds totals, a payment summary, notes, an optional
 * return-policy label and an optional barcode. Callers pass an item DataTable and a
 * RestInvoicePrintContext to BindData, which reads document-level amounts, fills labels, reshapes
 * the items into a flat four-column DataSource, lays out the bands and calls CreateDocument. The
 * context is kept in _lastContext so the header BeforePrint handler can re-fill and re-stack
 * header controls. All positions are in tenths of a millimetre (Dpi 254); hidden optional sections
 * get height 0 and visible ones are stacked with fixed gaps.
 */
using App;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using Localization2;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// The report object is both the designer-built layout and the binder. Fields set in BindData
    /// (_lastContext and the three document amounts) are read later by the BeforePrint handlers and
    /// by ApplyReceiptSummary, so one instance describes one invoice at a time.
    /// </summary>
    public class RptRestaurantInvoice80mmProfessional : DevExpress.XtraReports.UI.XtraReport
    {
        /// <summary>
        /// Built once per process from a culture name supplied by UiStrings. It is used only to
        /// format the invoice date in ApplyInvoiceMetadata; money and quantities are formatted with
        /// the invariant culture instead.
        /// </summary>
        private static readonly CultureInfo ArIqCulture = new CultureInfo(UiStrings.qJ());

        /// <summary>
        /// Context from the most recent BindData call. ReportHeader_BeforePrint re-applies company
        /// and metadata from it, so the header reflects the last bound invoice even if controls
        /// were changed after binding.
        /// </summary>
        private RestInvoicePrintContext _lastContext;
        /// <summary>
        /// Document-level tax found by BindData. The context properties are tried first, then the
        /// details table's extended properties. It stays 0 when no source gives a non-zero value,
        /// and then the tax row is hidden.
        /// </summary>
        private decimal _taxDocument;
        /// <summary>
        /// Document-level expenses, resolved the same way as _taxDocument. The expenses row shows
        /// when it is non-zero and either expenses are enabled in the appearance options or the
        /// order counts as delivery.
        /// </summary>
        private decimal _expensesDocument;
        /// <summary>
        /// Document-level additions, resolved the same way as _taxDocument. They appear only when
        /// the appearance option for extras is on and the value is non-zero.
        /// </summary>
        private decimal _additionsDocument;

        /// <summary>
        /// Created on first use by ApplyDynamicAppearance and added to ReportFooter. It is then
        /// reused and only shown or hidden on later binds, so the footer never gets a second copy.
        /// </summary>
        private DevExpress.XtraReports.UI.XRLabel _lblDynamicPolicy;
        /// <summary>
        /// Created lazily like _lblDynamicPolicy. Its symbology and size are reset on every bind
        /// because the barcode mode may change between invoices.
        /// </summary>
        private DevExpress.XtraReports.UI.XRBarCode _barDynamicBottom;

        /// <summary>
        /// The left edge every stacked control is pinned to, in tenths of a millimetre. It matches
        /// the designer X of about 7 used throughout InitializeComponent.
        /// </summary>
        private const float ReportLeftF = 7F;
        /// <summary>
        /// The common width of header, detail and footer controls (69.3 mm). Together with
        /// ReportLeftF the content spans 7 to 700 inside the 790-wide page.
        /// </summary>
        private const float ReportWidthF = 693F;
        /// <summary>
        /// The height of the black column-header table. ApplyRenderFixes adds it to the running y
        /// when computing the ReportHeader height.
        /// </summary>
        private const float ColumnsHeaderHeightF = 38f;
        /// <summary>
        /// The base detail row height. Detail and tblDetails both CanGrow, so long item names wrap
        /// and the row grows past this value.
        /// </summary>
        private const float DetailRowHeightF = 36f;
        /// <summary>
        /// The height given to lineBeforeDetails when it is placed directly above the column
        /// header.
        /// </summary>
        private const float HeaderSeparatorHeightF = 2f;
        /// <summary>
        /// The vertical gap after each visible optional header section. Delivery gets this gap plus
        /// 2 more in ApplyRenderFixes.
        /// </summary>
        private const float SectionGapF = 4F;
        /// <summary>
        /// Zero, so tblDetails sits at the top of the Detail band and directly follows the column
        /// header at the bottom of ReportHeader.
        /// </summary>
        private const float HeaderToDetailsGapF = 0F;
        /// <summary>
        /// The visible height of the one-row table-number and account-name tables; 0 is used when
        /// they are hidden.
        /// </summary>
        private const float OptionalCompactRowHeightF = 42F;
        /// <summary>
        /// The visible height of the delivery panel and its inner four-row table.
        /// </summary>
        private const float OptionalDeliveryHeightF = 158F;
        /// <summary>
        /// The height per visible totals row. For example, 4 visible rows make tblTotals 4 × 38 =
        /// 152 high.
        /// </summary>
        private const float TotalRowHeightF = 38f;

        /// <summary>
        /// The Y where tblTotals starts, just below footerLine at Y 5 with height 18.
        /// </summary>
        private const float FooterTopF = 28F;
        private const float FooterGapF = 6F;
        /// <summary>
        /// The base height of the payment summary label. RecalculateFooterLayout adds 34 when the
        /// text contains a certain marker.
        /// </summary>
        private const float PaymentSummaryHeightF = 54F;
        private const float NotesPanelHeightF = 65F;
        /// <summary>
        /// Padding added below the last footer control when setting ReportFooter.HeightF.
        /// </summary>
        private const float FooterBottomPaddingF = 12F;

        /// <summary>
        /// The designer container. Dispose releases it when it is non-null.
        /// </summary>
        private IContainer components;
        private TopMarginBand TopMargin;
        private BottomMarginBand BottomMargin;
        private DetailBand Detail;
        private ReportHeaderBand ReportHeader;
        private ReportFooterBand ReportFooter;
        private XRLine bottomLine;
        private XRLabel lblWelcome;
        private XRLabel lblSystem;
        private XRLabel lblPrintDateCaption;
        private XRPageInfo xrPageInfoPrintDate;
        /// <summary>
        /// A single-row table that is the only content of Detail. ApplyPhysicalThirdStyleLayout
        /// removes any other rows, so exactly one printed row is produced per DataSource record.
        /// </summary>
        private XRTable tblDetails;
        private XRTableRow rowDetail;
        private XRTableCell cellLineTotal;
        private XRTableCell cellPrice;
        private XRTableCell cellQty;
        private XRTableCell cellItemName;
        private XRTableCell cellNo;
        private XRLabel lblCompanyName;
        private XRPictureBox picLogo;
        private XRLabel lblCompanyInfo;
        private XRLine headerLine;
        private XRTable tblMeta;
        private XRTableRow rowMeta1;
        private XRTableCell lblDateValue;
        private XRTableCell lblDateCaption;
        private XRTableCell lblInvoiceNoValue;
        private XRTableCell lblInvoiceNoCaption;
        private XRTableRow rowMeta2;
        private XRTableCell lblOrderTypeValue;
        private XRTableCell lblOrderTypeCaption;
        private XRTableCell lblOrderNoValue;
        private XRTableCell lblOrderNoCaption;
        private XRTableRow rowMeta3;
        private XRTableCell lblCurrencyValue;
        private XRTableCell lblCurrencyCaption;
        private XRTableCell lblCashierValue;
        private XRTableCell lblCashierCaption;
        private XRTable tblTable;
        private XRTableRow rowTableNo;
        private XRTableCell lblTableNoValue;
        private XRTableCell lblTableNoCaption;
        private XRPanel pnlDelivery;
        private XRTable tblDelivery;
        private XRTableRow rowDeliveryTitle;
        private XRTableCell lblDeliveryTitle;
        private XRTableRow rowDeliveryAccount;
        private XRTableCell lblDeliveryAccountValue;
        private XRTableCell lblDeliveryAccountCaption;
        private XRTableRow rowDeliveryPhone;
        private XRTableCell lblDeliveryPhoneValue;
        private XRTableCell lblDeliveryPhoneCaption;
        private XRTableRow rowDeliveryAddress;
        private XRTableCell lblDeliveryAddressValue;
        private XRTableCell lblDeliveryAddressCaption;
        private XRLine lineBeforeDetails;
        /// <summary>
        /// The column captions. They are moved into ReportHeader if found in Detail, so they print
        /// once above the items and not once per item.
        /// </summary>
        private XRTable tblColumnsHeader;
        private XRTableRow rowColumnsHeader;
        private XRTableCell hTotal;
        private XRTableCell hPrice;
        private XRTableCell hQty;
        private XRTableCell hItem;
        private XRTableCell hNo;
        private XRLine footerLine;
        /// <summary>
        /// Nine fixed rows. A row is hidden by weight, not by removal (see SetTotalRow), and the
        /// table height is recomputed from the count of heavy rows.
        /// </summary>
        private XRTable tblTotals;
        private XRTableRow rowTotal;
        private XRTableCell lblTotalValue;
        private XRTableCell lblTotalCaption;
        private XRTableRow rowDiscount;
        private XRTableCell lblDiscountValue;
        private XRTableCell lblDiscountCaption;
        private XRTableRow rowTax;
        private XRTableCell lblTaxValue;
        private XRTableCell lblTaxCaption;
        private XRTableRow rowExpenses;
        private XRTableCell lblExpensesValue;
        private XRTableCell lblExpensesCaption;
        private XRTableRow rowAdditions;
        private XRTableCell lblAdditionsValue;
        private XRTableCell lblAdditionsCaption;
        private XRTableRow rowNet;
        private XRTableCell lblNetValue;
        private XRTableCell lblNetCaption;
        private XRTableRow rowPaid;
        private XRTableCell lblPaidValue;
        private XRTableCell lblPaidCaption;
        private XRTableRow rowRemaining;
        private XRTableCell lblRemainingValue;
        private XRTableCell lblRemainingCaption;
        private XRTableRow rowChange;
        private XRTableCell lblChangeValue;
        private XRTableCell lblChangeCaption;
        /// <summary>
        /// The free-text payment line under the totals. It is multiline and can grow because the
        /// previous-balance text adds a second line.
        /// </summary>
        private XRLabel lblPaymentSummary;
        private XRPanel pnlNotes;
        private XRTable tblNotes;
        private XRTableRow rowNotes;
        private XRTableCell lblNotesValue;
        private XRTableCell lblNotesCaption;
        private XRTable tblAccName;
        private XRTableRow xrTableRow1;
        private XRTableCell lblAccountNameValue;
        private XRTableCell lblAccountName;

        /// <summary>
        /// The order matters: the designer build comes first, then the one-row detail layout, then
        /// the event hooks, and finally settings-based header text that shows before any BindData
        /// call.
        /// </summary>
        public RptRestaurantInvoice80mmProfessional()
        {
            InitializeComponent();

            ApplyPhysicalThirdStyleLayout();

            ReportHeader.BeforePrint += ReportHeader_BeforePrint;
            ReportFooter.BeforePrint += ReportFooter_BeforePrint;
            Detail.BeforePrint += Detail_BeforePrint;

            ApplyStaticHeaderData();
        }

        /// <summary>
        /// Forces the detail and header structure used everywhere else. tblDetails keeps only
        /// rowDetail, the column header lives in ReportHeader, and header cell weights copy the
        /// detail weights so captions line up over values. Any exception is swallowed, so a partial
        /// layout can result without an error. It runs in the constructor, in BindData and before
        /// each header print, so it must stay repeatable; every step checks the current state
        /// first.
        /// </summary>
        private void ApplyPhysicalThirdStyleLayout()
        {
            try
            {
                if (tblDetails != null && rowDetail != null)
                {
                    // The loop walks backwards because removing a row shifts later indexes. A
                    // forward loop would skip the row that moves into the removed slot.
                    for (int i = tblDetails.Rows.Count - 1; i >= 0; i--)
                    {
                        var row = tblDetails.Rows[i];
                        if (!ReferenceEquals(row, rowDetail))
                            tblDetails.Rows.Remove(row);
                    }

                    // This re-adds rowDetail if it was never in the table, so the Detail band
                    // always has its bound cells.
                    bool containsDetailRow = false;
                    for (int i = 0; i < tblDetails.Rows.Count; i++)
                    {
                        if (ReferenceEquals(tblDetails.Rows[i], rowDetail))
                        {
                            containsDetailRow = true;
                            break;
                        }
                    }

                    if (!containsDetailRow)
                        tblDetails.Rows.Add(rowDetail);

                    tblDetails.LocationFloat = new PointFloat(ReportLeftF, HeaderToDetailsGapF);
                    tblDetails.SizeF = new SizeF(ReportWidthF, DetailRowHeightF);
                    Detail.HeightF = DetailRowHeightF;
                }

                // Moving the captions out of Detail matters because anything in Detail repeats for
                // every item record.
                if (tblColumnsHeader != null)
                {
                    if (Detail != null && Detail.Controls.Contains(tblColumnsHeader))
                        Detail.Controls.Remove(tblColumnsHeader);

                    if (ReportHeader != null && !ReportHeader.Controls.Contains(tblColumnsHeader))
                        ReportHeader.Controls.Add(tblColumnsHeader);

                    tblColumnsHeader.Visible = true;
                    // Only X and width are fixed here; Y is kept and set later by
                    // ApplyRenderFixes, which stacks it after the optional sections.
                    tblColumnsHeader.LocationFloat = new PointFloat(ReportLeftF, tblColumnsHeader.LocationFloat.Y);
                    tblColumnsHeader.SizeF = new SizeF(ReportWidthF, ColumnsHeaderHeightF);
                }

                ApplyCompactHeaderWeights();
                UseCompactDetailLayout();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Table cells share a row's width in proportion to their weights. Copying each detail
        /// weight to its header cell keeps both tables' columns at identical widths. With the
        /// designer values the sum is 5.46, so the item column gets 2.42 / 5.46 × 693 ≈ 307.
        /// </summary>
        private void ApplyCompactHeaderWeights()
        {
            if (hTotal != null && cellLineTotal != null)
                hTotal.Weight = cellLineTotal.Weight;

            if (hPrice != null && cellPrice != null)
                hPrice.Weight = cellPrice.Weight;

            if (hQty != null && cellQty != null)
                hQty.Weight = cellQty.Weight;

            if (hItem != null && cellItemName != null)
                hItem.Weight = cellItemName.Weight;

            if (hNo != null && cellNo != null)
                hNo.Weight = cellNo.Weight;
        }

        /// <summary>
        /// This restores the detail row geometry and turns on growth for the item cell, so wrapped
        /// names and appended notes or discount lines push the row taller instead of being clipped.
        /// It runs before each Detail print.
        /// </summary>
        private void UseCompactDetailLayout()
        {
            if (Detail != null)
            {
                Detail.HeightF = DetailRowHeightF;
                Detail.CanGrow = true;
            }

            if (tblDetails != null)
            {
                tblDetails.LocationFloat = new PointFloat(ReportLeftF, HeaderToDetailsGapF);
                tblDetails.SizeF = new SizeF(ReportWidthF, DetailRowHeightF);
                tblDetails.CanGrow = true;
            }

            if (cellItemName != null)
            {
                cellItemName.Multiline = true;
                cellItemName.WordWrap = true;
                cellItemName.CanGrow = true;
            }

            if (tblColumnsHeader != null)
                tblColumnsHeader.SizeF = new SizeF(ReportWidthF, ColumnsHeaderHeightF);

            // This keeps the only detail row at full weight, so it fills tblDetails' height.
            if (rowDetail != null)
                rowDetail.Weight = 1;
        }

        /// <summary>
        /// Before the header prints, the structure is reapplied and the text refilled from the
        /// stored context, then the optional sections are re-stacked. When no BindData call has
        /// happened, only the layout and the stacking with a null context run.
        /// </summary>
        private void ReportHeader_BeforePrint(object sender, CancelEventArgs e)
        {
            ApplyPhysicalThirdStyleLayout();

            if (_lastContext != null)
            {
                ApplyCompanyIdentity(_lastContext);
                ApplyInvoiceMetadata(_lastContext);
            }

            ApplyRenderFixes(_lastContext);
        }

        /// <summary>
        /// This reapplies the compact geometry before each item row prints.
        /// </summary>
        private void Detail_BeforePrint(object sender, CancelEventArgs e)
        {
            UseCompactDetailLayout();
        }

        /// <summary>
        /// The footer is re-stacked right before it prints, so its height follows the rows, notes
        /// and dynamic controls that are visible at that moment.
        /// </summary>
        private void ReportFooter_BeforePrint(object sender, CancelEventArgs e)
        {
            RecalculateFooterLayout();
        }

        /// <summary>
        /// This is the main entry point. The document amounts are resolved before
        /// ApplyReceiptSummary, because it reads _taxDocument, _expensesDocument and
        /// _additionsDocument. Footer visibility is set before DataSource so the notes flag is in
        /// place for layout. A null context is replaced by an empty one, so the getters below see
        /// default values rather than null.
        /// </summary>
        public void BindData(DataTable details, RestInvoicePrintContext context)
        {
            if (context == null)
                context = new RestInvoicePrintContext();

            _lastContext = context;
            // Each FirstNonZero call gives priority to context properties over the details table's
            // extended properties. Within each source, the listed names are tried in order and the
            // first readable non-zero value wins. If context gives 0 and the table gives 12.5, tax
            // becomes 12.5.
            _taxDocument = FirstNonZero(() => GetDecimal(context, UiStrings.EbC(), UiStrings.nJ(), UiStrings.aAk(), UiStrings.Ebc(), UiStrings.EbD(), UiStrings.Ebd()),
                () => GetDecimal(details, UiStrings.EbC(), UiStrings.nJ(), UiStrings.aAk(), UiStrings.Ebc(), UiStrings.EbD(), UiStrings.Ebd()));
            _expensesDocument = FirstNonZero(() => GetDecimal(context, UiStrings.ZR(), UiStrings.nK(), UiStrings.nj(), UiStrings.EbE(), UiStrings.Ebe()),
                () => GetDecimal(details, UiStrings.ZR(), UiStrings.nK(), UiStrings.nj(), UiStrings.EbE(), UiStrings.Ebe()));
            _additionsDocument = FirstNonZero(() => GetDecimal(context, UiStrings.EbF(), UiStrings.Ebf(), UiStrings.ni(), UiStrings.EbG(), UiStrings.Ebg(), UiStrings.EbH()),
                () => GetDecimal(details, UiStrings.EbF(), UiStrings.Ebf(), UiStrings.ni(), UiStrings.EbG(), UiStrings.Ebg(), UiStrings.EbH()));

            // The saved appearance options, or defaults when none load. They steer which item
            // columns feed the name text and whether notes and line discounts are appended.
            var appearance = MelroliaInvoicePrintAppearanceStore.Load() ?? MelroliaInvoicePrintAppearanceOptions.Defaults();
            ApplyCompanyIdentity(context);
            ApplyInvoiceMetadata(context);
            ApplyReceiptSummary(context);
            ApplyFooterVisibility(context);
            // The report binds to a rebuilt four-column table, not the caller's table, so cell
            // bindings see the same column set whatever source columns the items came from.
            DataSource = BuildItemsTable(details, appearance);

            // Layout runs after the text is filled, because the optional-row visibility and the
            // footer row weights decided above feed the stacking.
            ApplyPhysicalThirdStyleLayout();
            ApplyRenderFixes(context);
            CreateDocument();
        }

        /// <summary>
        /// This is a second public name for BindData with identical behaviour.
        /// </summary>
        public void LoadInvoiceData(DataTable details, RestInvoicePrintContext context)
        {
            BindData(details, context);
        }

        /// <summary>
        /// Constructor-time defaults taken from application settings. ApplyCompanyIdentity and
        /// ApplyInvoiceMetadata overwrite these labels once a context is bound.
        /// </summary>
        private void ApplyStaticHeaderData()
        {
            if (lblCompanyName != null)
                lblCompanyName.Text = AppSettings2.Default?.ComName ?? string.Empty;

            if (lblCompanyInfo != null)
            {
                string address = AppSettings2.Default?.ComAddress;
                string phone = AppSettings2.Default?.ComPhone;
                bool showContact = MelroliaInvoicePrintAppearanceStore.Load().ShowContactInfo;

                // Address and phone go through GetSeparatedText only when contact info is enabled.
                // Otherwise the info label is emptied.
                lblCompanyInfo.Text =
                    showContact
                        ? GetSeparatedText(address, phone)
                        : string.Empty;
            }

            if (lblCashierValue != null)
                lblCashierValue.Text = AppSettings2.Default?.CurrUserFullName ?? string.Empty;

            if (picLogo != null)
            {
                picLogo.Image = MelroliaCompanyIdentity.Logo();
                // The logo is hidden when no image was found, so an empty box does not reserve
                // visible space.
                picLogo.Visible = picLogo.Image != null;
            }
        }

        /// <summary>
        /// Context values win over settings for name, address and phone. FirstNonEmpty trims and
        /// skips blanks, so a context name of only spaces falls back to the settings name.
        /// </summary>
        private void ApplyCompanyIdentity(RestInvoicePrintContext m)
        {
            var appearance = MelroliaInvoicePrintAppearanceStore.Load() ?? MelroliaInvoicePrintAppearanceOptions.Defaults();
            string companyName = FirstNonEmpty(new[] { m.CompanyName, AppSettings2.Default?.ComName, "" });
            string companyAddress = FirstNonEmpty(new[] { m.CompanyAddress, AppSettings2.Default?.ComAddress });
            string companyPhone = FirstNonEmpty(new[] { m.CompanyPhone, AppSettings2.Default?.ComPhone });
            string contactInfo = appearance.ShowContactInfo
                ? GetSeparatedText(companyAddress, companyPhone)
                : string.Empty;

            if (lblCompanyName != null)
                lblCompanyName.Text = companyName;

            if (lblCompanyInfo != null)
                lblCompanyInfo.Text = contactInfo;

            // A context logo replaces any logo set earlier. Without one, the settings logo from
            // ApplyStaticHeaderData stays.
            if (m.CompanyLogo != null)
                picLogo.Image = m.CompanyLogo;

            if (picLogo != null)
                picLogo.Visible = appearance.ShowLogo && (m.CompanyLogo != null || picLogo.Image != null);
        }

        /// <summary>
        /// This fills the metadata grid and decides visibility for the delivery, table and account
        /// blocks. Only visibility and size are set here; Y positions are assigned later by
        /// ApplyRenderFixes.
        /// </summary>
        private void ApplyInvoiceMetadata(RestInvoicePrintContext m)
        {
            // A default DateTime (MinValue) means no date was supplied, so the current time is
            // printed instead.
            DateTime invoiceDate = m != null && m.InvoiceDate > DateTime.MinValue
                ? m.InvoiceDate
                : DateTime.Now;

            if (lblInvoiceNoValue != null)
                lblInvoiceNoValue.Text = GetInvoiceDisplayNo(m);

            if (lblDateValue != null)
                lblDateValue.Text = invoiceDate.ToString(UiStrings.EBw(), ArIqCulture);

            if (lblOrderNoValue != null)
                lblOrderNoValue.Text = GetOrderNo(m);

            if (lblOrderTypeValue != null)
                lblOrderTypeValue.Text = GetOrderTypeForPrint(m);

            // The cashier is the context value, then the current user from settings, then the
            // UiStrings empty marker.
            if (lblCashierValue != null)
                lblCashierValue.Text = FirstNonEmpty(new[] { m.CashierName, AppSettings2.Default?.CurrUserFullName, UiStrings.EmptyMarker() });

            if (lblCurrencyValue != null)
                lblCurrencyValue.Text = GetCurrencyDisplay(m);

            // The delivery block shows for delivery, for take-away, or when any customer name,
            // phone or address is present. The inner table height follows the panel, so a hidden
            // panel does not keep a 158-high table.
            bool showDelivery = ShouldShowOnInvoice(m);
            ApplyOptionalRow(pnlDelivery, showDelivery, OptionalDeliveryHeightF);
            if (tblDelivery != null)
                tblDelivery.SizeF = new SizeF(ReportWidthF, showDelivery ? OptionalDeliveryHeightF : 0F);

            if (lblDeliveryTitle != null)
                lblDeliveryTitle.Text = GetDeliveryTitle(m);

            if (lblDeliveryAccountValue != null)
                lblDeliveryAccountValue.Text = GetDeliveryCustomerName(m);

            if (lblDeliveryPhoneValue != null)
                lblDeliveryPhoneValue.Text = GetDeliveryCustomerPhone(m);

            if (lblDeliveryAddressValue != null)
                lblDeliveryAddressValue.Text = GetDeliveryCustomerAddress(m);

            // The table number shows only in table mode with a number that is neither blank nor
            // equal to a special marker value.
            bool showTable = IsTableMode(m) && HasTableNo(m);
            ApplyOptionalRow(tblTable, showTable, OptionalCompactRowHeightF);
            if (lblTableNoValue != null)
                lblTableNoValue.Text = showTable ? m.TableNo.Trim() : string.Empty;

            // The account name row appears only when the name is not an internal label and the
            // payment pattern is mixed or in debt (see ShouldShowAccountName).
            string accountName = GetAccountNameForPrint(m);
            bool showAccountName = ShouldShowAccountName(m, accountName);
            ApplyOptionalRow(tblAccName, showAccountName, OptionalCompactRowHeightF);
            if (lblAccountNameValue != null)
                lblAccountNameValue.Text = showAccountName ? accountName : string.Empty;
        }

        /// <summary>
        /// Fills the totals table and the payment summary. Net, paid and remaining fall back to
        /// derived values when the context fields are not positive. Change is paid minus net when
        /// overpaid: paid 100 and net 85 give change 15, which shows the change row. Rows hidden
        /// here keep their place in the table with almost no weight.
        /// </summary>
        private void ApplyReceiptSummary(RestInvoicePrintContext m)
        {
            decimal net = GetNetPayable(m);
            decimal paid = GetPaidAmount(m);
            decimal remaining = GetRemainingAmount(m, net, paid);
            decimal change = paid > net ? paid - net : 0M;

            var appearance = MelroliaInvoicePrintAppearanceStore.Load() ?? MelroliaInvoicePrintAppearanceOptions.Defaults();
            bool isDelivery = IsDelivery(m);

            // Total is set here directly and then again through SetTotalRow with the same value,
            // so the row is also forced visible.
            if (lblTotalValue != null)
                lblTotalValue.Text = Money(m.Total);
            SetTotalRow(rowTotal, lblTotalValue, lblTotalCaption, true, UiStrings.Dcw(), Money(m.Total));

            SetTotalRow(rowDiscount, lblDiscountValue, lblDiscountCaption, appearance.ShowInvoiceDiscount && m.Discount != 0M, UiStrings.acS(), Money(m.Discount));

            SetTotalRow(rowTax, lblTaxValue, lblTaxCaption, appearance.ShowTax && _taxDocument != 0M, UiStrings.EBX(), Money(_taxDocument));

            // For delivery orders the expenses row uses a different caption and is shown even when
            // the expenses option is off, as long as the amount is non-zero.
            SetTotalRow(rowExpenses, lblExpensesValue, lblExpensesCaption, (appearance.ShowExpenses || isDelivery) && _expensesDocument != 0M, isDelivery ? UiStrings.EBY() : UiStrings.EBx(), Money(_expensesDocument));

            SetTotalRow(rowAdditions, lblAdditionsValue, lblAdditionsCaption, appearance.ShowExtra && _additionsDocument != 0M, UiStrings.EBy(), Money(_additionsDocument));

            SetTotalRow(rowNet, lblNetValue, lblNetCaption, true, UiStrings.EBZ(), Money(net));
            SetTotalRow(rowPaid, lblPaidValue, lblPaidCaption, true, UiStrings.EBz(), Money(paid));
            SetTotalRow(rowRemaining, lblRemainingValue, lblRemainingCaption, true, UiStrings.acT(), Money(remaining));
            SetTotalRow(rowChange, lblChangeValue, lblChangeCaption, change > 0M, UiStrings.EbA(), Money(change));

            string paymentText = BuildReceiptPaymentText(m);
            // Previous balance is added when enabled and either flagged or non-zero. The total due
            // is previous balance plus remaining: 40 + 35 = 75. It is appended on a new line after
            // the base payment text.
            if (appearance.ShowPreviousBalance && m != null && (m.HasPreviousBalance || m.PreviousBalance != 0))
            {
                decimal totalDue = m.PreviousBalance + remaining;
                paymentText += Environment.NewLine + UiStrings.Eba() + Money(m.PreviousBalance) + UiStrings.EbB() + Money(totalDue);
            }

            if (lblPaymentSummary != null)
            {
                lblPaymentSummary.Multiline = true;
                lblPaymentSummary.CanGrow = true;
                lblPaymentSummary.Text = paymentText;
            }

            // Dynamic controls are set before the footer layout because RecalculateFooterLayout
            // places them only when they are visible.
            ApplyDynamicAppearance(m, appearance);

            RecalculateFooterLayout();
        }

        /// <summary>
        /// Notes panel visibility is the single flag RecalculateFooterLayout reads to decide
        /// whether notes take space. Whitespace-only notes hide the panel.
        /// </summary>
        private void ApplyFooterVisibility(RestInvoicePrintContext m)
        {
            string notes = FirstNonEmpty(new[] { m.Notes, "" });
            if (pnlNotes != null)
                pnlNotes.Visible = !string.IsNullOrWhiteSpace(notes);

            if (lblNotesValue != null)
                lblNotesValue.Text = notes;
            if (lblWelcome != null)
                lblWelcome.Text = UiStrings.Ebb();
            // The system line is filled only when the appearance option for it is on. Otherwise it
            // is blank but keeps its place in BottomMargin.
            if (lblSystem != null)
                lblSystem.Text = MelroliaInvoicePrintAppearanceStore.Load().ShowMelroliaFooter ? UiStrings.ace() : string.Empty;

            RecalculateFooterLayout();
        }

        /// <summary>
        /// Stacks the header from tblMeta downward. The order is table number, account name,
        /// delivery, then the separator line and the column header, and ReportHeader height ends at
        /// the running y. Example with table and delivery shown and account hidden: y = 288 + 126 +
        /// 4 = 418, plus 42 + 4 gives 464, account adds 0, delivery 158 + 6 gives 628, the line
        /// brings it to 630, the header to 668, so ReportHeader is 668 high.
        /// </summary>
        private void ApplyRenderFixes(RestInvoicePrintContext m)
        {
            UseCompactDetailLayout();
            ApplyCompactHeaderWeights();
            ApplyOptionalSections(m);

            float y = tblMeta.LocationFloat.Y + tblMeta.HeightF + SectionGapF;

            PlaceFlow(tblTable, ref y, SectionGapF);
            PlaceFlow(tblAccName, ref y, SectionGapF);
            // The delivery block gets 2 extra units of gap, which separates its bordered table
            // from the line below.
            PlaceFlow(pnlDelivery, ref y, SectionGapF + 2F);

            if (lineBeforeDetails != null)
            {
                lineBeforeDetails.LocationFloat = new PointFloat(ReportLeftF, y);
                lineBeforeDetails.SizeF = new SizeF(ReportWidthF, HeaderSeparatorHeightF);
                y += HeaderSeparatorHeightF;
            }

            if (tblColumnsHeader != null)
            {
                tblColumnsHeader.LocationFloat = new PointFloat(ReportLeftF, y);
                tblColumnsHeader.SizeF = new SizeF(ReportWidthF, ColumnsHeaderHeightF);
                y += tblColumnsHeader.HeightF;
            }

            // Setting the band height to the bottom of the column header removes the blank space
            // left by the designer height of 714.
            if (ReportHeader != null)
                ReportHeader.HeightF = y + HeaderToDetailsGapF;

            if (Detail != null)
            {
                Detail.HeightF = DetailRowHeightF;
                Detail.CanGrow = true;
            }

            if (tblDetails != null)
            {
                tblDetails.LocationFloat = new PointFloat(ReportLeftF, HeaderToDetailsGapF);
                tblDetails.SizeF = new SizeF(ReportWidthF, DetailRowHeightF);
                tblDetails.CanGrow = true;
            }

            if (cellItemName != null)
            {
                cellItemName.Multiline = true;
                cellItemName.WordWrap = true;
                cellItemName.CanGrow = true;
            }
        }

        /// <summary>
        /// The visibility rules are the same as in ApplyInvoiceMetadata but no text is set. This
        /// lets the header be re-stacked from a null or stored context before printing.
        /// </summary>
        private void ApplyOptionalSections(RestInvoicePrintContext m)
        {
            bool showDelivery = ShouldShowOnInvoice(m);
            ApplyOptionalRow(pnlDelivery, showDelivery, OptionalDeliveryHeightF);
            if (tblDelivery != null)
                tblDelivery.SizeF = new SizeF(ReportWidthF, showDelivery ? OptionalDeliveryHeightF : 0F);

            bool showTable = IsTableMode(m) && HasTableNo(m);
            ApplyOptionalRow(tblTable, showTable, OptionalCompactRowHeightF);

            string accountName = GetAccountNameForPrint(m);
            // The m != null check lets a null context give false here before GetNetPayable and the
            // other helpers are reached.
            bool showAccountName = m != null && ShouldShowAccountName(m, accountName);
            ApplyOptionalRow(tblAccName, showAccountName, OptionalCompactRowHeightF);
        }

        /// <summary>
        /// The control is shown or hidden with width 693 and left 7, and its height is set to the
        /// visible height or 0. Y is left unchanged because PlaceFlow sets it.
        /// </summary>
        private static void ApplyOptionalRow(XRControl control, bool visible, float visibleHeight)
        {
            if (control == null)
                return;

            float height = visible ? visibleHeight : 0F;
            control.Visible = visible;
            control.LocationFloat = new PointFloat(ReportLeftF, control.LocationFloat.Y);
            control.SizeF = new SizeF(ReportWidthF, height);
        }

        /// <summary>
        /// Puts a control at the running y. A hidden or zero-height control is still moved to y but
        /// collapsed to height 0 and y does not advance, so hidden sections leave no gap. A visible
        /// one advances y by its height plus the gap.
        /// </summary>
        private static void PlaceFlow(XRControl control, ref float y, float gap)
        {
            if (control == null)
                return;

            control.LocationFloat = new PointFloat(ReportLeftF, y);
            if (!control.Visible || control.HeightF <= 0F)
            {
                control.SizeF = new SizeF(ReportWidthF, 0F);
                return;
            }

            control.SizeF = new SizeF(ReportWidthF, control.HeightF);
            y += control.HeightF + gap;
        }

        /// <summary>
        /// Calls the getters lazily in order and returns the first non-null, non-zero result. It
        /// returns 0 when every getter yields null or 0, so a real value of zero cannot be told
        /// apart from a missing one.
        /// </summary>
        private decimal FirstNonZero(params Func<decimal?>[] valueGetters)
        {
            if (valueGetters == null)
                return 0M;

            foreach (var getter in valueGetters)
            {
                decimal? value = getter();
                if (value.HasValue && value.Value != 0M)
                    return value.Value;
            }

            return 0M;
        }

        /// <summary>
        /// Converts loosely typed values from reflection or DataRows into a decimal. Null, DBNull
        /// and bool fail. Strings are trimmed and parsed with invariant culture and any number
        /// style, so " 12.50 " gives 12.50 but a comma decimal like "12,5" does not parse as 12.5.
        /// Doubles outside the decimal range, NaN and infinity fail; other types go through their
        /// invariant string form.
        /// </summary>
        private static bool TryGetDecimal(object raw, out decimal value)
        {
            value = default(decimal);
            if (raw == null || raw == DBNull.Value)
                return false;

            if (raw is decimal decimalValue)
            {
                value = decimalValue;
                return true;
            }

            if (raw is bool)
                return false;

            if (raw is string stringValue)
                return decimal.TryParse(stringValue.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);

            if (raw is double doubleValue)
            {
                // The range check comes before the cast because casting an out-of-range double to
                // decimal throws OverflowException.
                if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue) || doubleValue > (double)decimal.MaxValue || doubleValue < (double)decimal.MinValue)
                    return false;

                value = (decimal)doubleValue;
                return true;
            }

            if (raw is float floatValue)
            {
                if (float.IsNaN(floatValue) || float.IsInfinity(floatValue))
                    return false;

                value = (decimal)floatValue;
                return true;
            }

            if (raw is byte || raw is sbyte || raw is short || raw is ushort || raw is int || raw is uint || raw is long)
            {
                value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                return true;
            }

            if (raw is ulong ulongValue)
            {
                value = ulongValue;
                return true;
            }

            return decimal.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Looks up public properties of the context by name through reflection. Names that are
        /// blank, missing or not readable are skipped, as are getters that throw. The first value
        /// that converts to a non-zero decimal is returned; otherwise the result is null.
        /// </summary>
        private static decimal? GetDecimal(RestInvoicePrintContext m, params string[] propertyNames)
        {
            if (m == null || propertyNames == null)
                return null;

            foreach (string name in propertyNames)
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var prop = m.GetType().GetProperty(name);
                if (prop == null || !prop.CanRead)
                    continue;

                object raw;
                try
                {
                    raw = prop.GetValue(m, null);
                }
                catch (System.Reflection.TargetInvocationException)
                {
                    continue;
                }

                decimal value;
                if (TryGetDecimal(raw, out value) && value != 0M)
                    return value;
            }

            return null;
        }

        /// <summary>
        /// Reads the named entries from the table's ExtendedProperties in the given order. The
        /// first entry that converts to a non-zero decimal is returned; otherwise the result is
        /// null.
        /// </summary>
        private static decimal? GetDecimal(DataTable dt, params string[] names)
        {
            if (dt == null || names == null || dt.ExtendedProperties == null)
                return null;

            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name) || !dt.ExtendedProperties.Contains(name))
                    continue;

                decimal value;
                if (TryGetDecimal(dt.ExtendedProperties[name], out value) && value != 0M)
                    return value;
            }

            return null;
        }

        /// <summary>
        /// Hides a row by giving it weight 0.0001 instead of removing it, which keeps all nine rows
        /// in place for later binds. The texts are cleared so a collapsed row draws nothing.
        /// IsRowVisible later treats any weight above 0.5 as shown.
        /// </summary>
        private static void SetTotalRow(XRTableRow row, XRTableCell valueCell, XRTableCell captionCell, bool visible, string caption, string value)
        {
            if (row == null)
                return;

            row.Weight = visible ? 1 : 0.0001;

            if (valueCell != null)
                valueCell.Text = visible ? value : string.Empty;
            if (captionCell != null)
                captionCell.Text = visible ? caption : string.Empty;
        }

        /// <summary>
        /// The 0.5 threshold separates the two weights SetTotalRow uses, 1 and 0.0001.
        /// </summary>
        private static bool IsRowVisible(XRTableRow row)
        {
            return row != null && row.Weight > 0.5;
        }

        /// <summary>
        /// Stacks the footer from FooterTopF. The totals table height is 38 per visible row, with
        /// at least one row so it never gets 0 height. Next come the payment summary, the notes
        /// (when shown), the policy label and the barcode, each followed by a 6 gap. Example: 4
        /// visible rows and no notes give y = 28 + 152 + 6 = 186, then + 54 + 6 = 246, and the
        /// footer is 258 high.
        /// </summary>
        private void RecalculateFooterLayout()
        {
            float y = FooterTopF;
            int totalRows = 0;
            foreach (var row in new[] { rowTotal, rowDiscount, rowTax, rowExpenses, rowAdditions, rowNet, rowPaid, rowRemaining, rowChange })
            {
                if (IsRowVisible(row))
                    totalRows++;
            }

            if (totalRows <= 0)
                totalRows = 1;
            if (tblTotals != null)
            {
                tblTotals.LocationFloat = new PointFloat(ReportLeftF, y);
                tblTotals.SizeF = new SizeF(ReportWidthF, totalRows * TotalRowHeightF);
                y += tblTotals.HeightF + FooterGapF;
            }

            if (lblPaymentSummary != null)
            {
                string paymentText = lblPaymentSummary.Text ?? string.Empty;
                // Text containing the marker returned by UiStrings.gc() gets 34 extra height, 88
                // instead of 54. Any other extra lines rely on the label's CanGrow.
                float paymentHeight = paymentText.Contains(UiStrings.gc()) ? PaymentSummaryHeightF + 34F : PaymentSummaryHeightF;

                lblPaymentSummary.LocationFloat = new PointFloat(ReportLeftF, y);
                lblPaymentSummary.SizeF = new SizeF(ReportWidthF, paymentHeight);
                y += paymentHeight + FooterGapF;
            }

            if (pnlNotes != null)
            {
                bool showNotes = pnlNotes.Visible;
                if (showNotes)
                {
                    pnlNotes.LocationFloat = new PointFloat(ReportLeftF, y);
                    pnlNotes.SizeF = new SizeF(ReportWidthF, NotesPanelHeightF);
                    y += NotesPanelHeightF + FooterGapF; // notes(65) + gap(6) = 71
                }
                else
                {
                    pnlNotes.LocationFloat = new PointFloat(ReportLeftF, y);
                    pnlNotes.SizeF = new SizeF(ReportWidthF, 0F);
                    // no y advance = footer is shorter
                }
            }

            // Dynamic Policy and Bottom Barcode controls
            if (_lblDynamicPolicy != null && _lblDynamicPolicy.Visible)
            {
                _lblDynamicPolicy.LocationFloat = new PointFloat(ReportLeftF, y);
                y += _lblDynamicPolicy.HeightF + FooterGapF;
            }

            if (_barDynamicBottom != null && _barDynamicBottom.Visible)
            {
                // The barcode is centred in the content width. A 653-wide linear code sits at 7 +
                // (693 − 653) / 2 = 27; a 210-wide QR sits at 7 + 241.5 = 248.5. Max(0, …) keeps a
                // code wider than 693 from moving left of the margin.
                float barLeft = ReportLeftF + Math.Max(0F, (ReportWidthF - _barDynamicBottom.WidthF) / 2F);
                _barDynamicBottom.LocationFloat = new PointFloat(barLeft, y);
                y += _barDynamicBottom.HeightF + FooterGapF;
            }

            if (ReportFooter != null)
                ReportFooter.HeightF = y + FooterBottomPaddingF;
        }

        /// <summary>
        /// Shows or hides the lazily created footer extras. Nothing happens without a footer band
        /// or options, and in that case previously created controls keep their last visibility.
        /// </summary>
        private void ApplyDynamicAppearance(RestInvoicePrintContext m, MelroliaInvoicePrintAppearanceOptions opts)
        {
            if (ReportFooter == null || opts == null)
                return;

            // 1. Dynamic Return Policy
            string policyText = opts.ShowReturnPolicy ? MelroliaInvoicePrintAppearanceOptions.ReturnPolicyText(false) : string.Empty;
            if (!string.IsNullOrWhiteSpace(policyText))
            {
                if (_lblDynamicPolicy == null)
                {
                    _lblDynamicPolicy = new DevExpress.XtraReports.UI.XRLabel
                    {
                        Name = UiStrings.Ebh(),
                        Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Regular),
                        TextAlignment = TextAlignment.MiddleCenter,
                        WordWrap = true,
                        Multiline = true,
                        CanGrow = true,
                        Borders = BorderSide.Top | BorderSide.Bottom,
                        Padding = new PaddingInfo(6, 6, 4, 4)
                    };
                    ReportFooter.Controls.Add(_lblDynamicPolicy);
                }
                _lblDynamicPolicy.Text = policyText;
                _lblDynamicPolicy.SizeF = new SizeF(ReportWidthF, 52F);
                _lblDynamicPolicy.Visible = true;
            }
            else if (_lblDynamicPolicy != null)
            {
                _lblDynamicPolicy.Visible = false;
            }

            // 2. Dynamic Bottom Barcode
            string barcodeContent = FirstNonEmpty(new[] { m?.BarcodeValue, m?.InvoiceCode, m != null && m.InvoiceID > 0 ? m.InvoiceID.ToString(CultureInfo.InvariantCulture) : string.Empty });
            // The barcode content is the barcode value, then the invoice code, then a positive
            // invoice ID. It is shown only when barcodes are enabled, the mode is not the one
            // equal to UiStrings.BLw(), and some content exists.
            if (opts.ShowBarcode && !string.Equals(opts.BarcodeMode, UiStrings.BLw(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(barcodeContent))
            {
                if (_barDynamicBottom == null)
                {
                    _barDynamicBottom = new DevExpress.XtraReports.UI.XRBarCode
                    {
                        Name = UiStrings.EbI(),
                        AutoModule = true,
                        Alignment = TextAlignment.MiddleCenter,
                        TextAlignment = TextAlignment.MiddleCenter,
                        RightToLeft = RightToLeft.No
                    };
                    ReportFooter.Controls.Add(_barDynamicBottom);
                }

                // Two mode strings select QR; any other shown mode uses Code 128. QR hides the
                // human-readable text, and the linear code prints it under the bars.
                bool isQr = string.Equals(opts.BarcodeMode, UiStrings.cjU(), StringComparison.OrdinalIgnoreCase) || string.Equals(opts.BarcodeMode, UiStrings.dxM(), StringComparison.OrdinalIgnoreCase);
                _barDynamicBottom.Text = barcodeContent;
                _barDynamicBottom.ShowText = !isQr;
                if (isQr)
                {
                    _barDynamicBottom.Symbology = new QRCodeGenerator
                    {
                        CompactionMode = QRCodeCompactionMode.Byte,
                        ErrorCorrectionLevel = QRCodeErrorCorrectionLevel.M,
                        Version = QRCodeVersion.AutoVersion
                    };
                    // QR gets a 210 × 210 square. Code 128 gets 653 × 110 to leave room for long
                    // content and its caption.
                    _barDynamicBottom.SizeF = new SizeF(210F, 210F);
                }
                else
                {
                    _barDynamicBottom.Symbology = new Code128Generator
                    {
                        CharacterSet = Code128Charset.CharsetAuto
                    };
                    _barDynamicBottom.SizeF = new SizeF(653F, 110F);
                }
                _barDynamicBottom.Visible = true;
            }
            else if (_barDynamicBottom != null)
            {
                _barDynamicBottom.Visible = false;
            }
        }

        /// <summary>
        /// Turns any item table into four string columns. The source is first normalized, then for
        /// each live row an item text, a quantity text and formatted price and line total are taken
        /// from the first usable candidate columns. An empty or null input gives an empty table
        /// with the same columns, so bindings still resolve.
        /// </summary>
        private static DataTable BuildItemsTable(DataTable details, MelroliaInvoicePrintAppearanceOptions appearance = null)
        {
            if (appearance == null)
                appearance = MelroliaInvoicePrintAppearanceOptions.Defaults();
            details = InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(details);
            DataTable outTable = new DataTable(UiStrings.Ebi());
            outTable.Columns.Add(UiStrings.ItemCodeField());
            outTable.Columns.Add(UiStrings.xc());
            outTable.Columns.Add(UiStrings.xD());
            outTable.Columns.Add(UiStrings.NY());

            if (details == null || details.Rows.Count == 0)
                return outTable;

            foreach (DataRow row in details.Rows)
            {
                // Deleted and detached rows are skipped; reading values from a deleted DataRow
                // throws.
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                    continue;

                // With ShowUnit on, a different column order is tried first, so another source
                // column can supply the displayed name. The fallback text is used when every
                // candidate is blank.
                string itemName = appearance.ShowUnit
                    ? GetCell(row, UiStrings.xf(), UiStrings.dxo(), UiStrings.dxP(), UiStrings.Bzp(), UiStrings.me(), UiStrings.ItemCodeField(), UiStrings.MZ())
                    : GetCell(row, UiStrings.dxo(), UiStrings.dxP(), UiStrings.Bzp(), UiStrings.ItemCodeField(), UiStrings.xf(), UiStrings.MZ());
                if (string.IsNullOrWhiteSpace(itemName))
                    itemName = UiStrings.cHt();

                decimal qty = GetDec(row, UiStrings.QuantityField(), UiStrings.QuantityAltField(), UiStrings.XP(), UiStrings.aEW());
                decimal price = GetDec(row, UiStrings.PriceField(), UiStrings.PriceAltField(), UiStrings.Cyw(), UiStrings.aXz(), UiStrings.dxQ());
                decimal lineTotal = GetDec(row, UiStrings.TotalField(), UiStrings.xe(), UiStrings.dxq(), UiStrings.dtX(), UiStrings.aEw());
                decimal wholeDiscount = GetDec(row, UiStrings.DiscountField(), UiStrings.dxR(), UiStrings.DiscountAltField(), UiStrings.TaxField());

                // A missing unit price is derived from the total: quantity 2 and total 15 give
                // price 7.5. The qty != 0 check avoids dividing by zero.
                if (price == 0M && qty != 0M && lineTotal != 0M)
                    price = lineTotal / qty;

                // A missing line total is quantity × price minus discount, floored at 0: 3 × 4 − 2
                // = 10, while 1 × 5 − 8 gives 0 rather than −3.
                if (lineTotal == 0M)
                    lineTotal = Math.Max(0M, qty * price - wholeDiscount);

                // A text quantity column is preferred, so its source formatting is kept. The
                // numeric quantity is formatted only when no such text exists.
                string qtyText = GetCell(row, UiStrings.dxr(), UiStrings.xc(), UiStrings.aEW());
                if (string.IsNullOrWhiteSpace(qtyText))
                    qtyText = FormatQty(qty);

                string itemText = itemName.Trim();
                if (appearance.ShowLineNotes)
                {
                    string notes = GetCell(row, UiStrings.HA(), UiStrings.dxS(), UiStrings.abB());
                    if (!string.IsNullOrWhiteSpace(notes))
                        itemText += Environment.NewLine + UiStrings.EQ() + notes.Trim();
                }

                // A line discount is appended as an extra line only when it is positive and the
                // option is on. Because the item cell can grow, the row gets taller.
                if (appearance.ShowLineDiscount && wholeDiscount > 0M)
                    itemText += Environment.NewLine + UiStrings.dxs() + Money(wholeDiscount) + UiStrings.EU();

                outTable.Rows.Add(
                    itemText,
                    qtyText,
                    Money(price),
                    Money(lineTotal));
            }

            return outTable;
        }

        /// <summary>
        /// Joins two parts as the first part, a newline, a prefix and the second part. With only
        /// one part present, it returns that part alone (the second keeps its prefix). Two blanks
        /// give an empty string, which leaves the info label empty.
        /// </summary>
        private static string GetSeparatedText(string a, string b)
        {
            a = FirstNonEmpty(new[] { a, "" });
            b = FirstNonEmpty(new[] { b, "" });
            if (string.IsNullOrWhiteSpace(a) && string.IsNullOrWhiteSpace(b))
                return string.Empty;
            if (string.IsNullOrWhiteSpace(b))
                return a;
            if (string.IsNullOrWhiteSpace(a))
                return UiStrings.EbJ() + b;
            return a + Environment.NewLine + UiStrings.EbJ() + b;
        }

        /// <summary>
        /// Prefers the currency symbol over the name and falls back to an empty string, so the cell
        /// is blank instead of showing a marker.
        /// </summary>
        private static string GetCurrencyDisplay(RestInvoicePrintContext m)
        {
            return FirstNonEmpty(new[] { m?.InvoiceCurrencySymbol, m?.InvoiceCurrencyName, "" });
        }

        /// <summary>
        /// An order counts as delivery from its sale mode or from a case-insensitive substring
        /// match in either order-type name, so a free-text type name can mark a delivery even when
        /// the mode differs.
        /// </summary>
        private static bool IsDelivery(RestInvoicePrintContext m)
        {
            return m != null && (m.SaleMode == InvoiceSaleMode.Delivery || ContainsAny(m.OrderTypeNameAr, UiStrings.lt()) || ContainsAny(m.OrderTypeNameTr, UiStrings.EbM()));
        }

        private static bool HasDeliveryCustomerData(RestInvoicePrintContext m)
        {
            return !string.IsNullOrWhiteSpace(m?.OrderCustomerName) ||
                   !string.IsNullOrWhiteSpace(m?.OrderCustomerPhone) ||
                   !string.IsNullOrWhiteSpace(m?.OrderCustomerAddress);
        }

        /// <summary>
        /// Any customer detail is enough to show the block, even for hall orders, because the three
        /// fields alone can make this true.
        /// </summary>
        private static bool ShouldShowOnInvoice(RestInvoicePrintContext m)
        {
            return m != null && (IsDelivery(m) || IsTakeAway(m) || HasDeliveryCustomerData(m));
        }

        /// <summary>
        /// Take-away is checked first, so an order matching both take-away and delivery gets the
        /// take-away title.
        /// </summary>
        private static string GetDeliveryTitle(RestInvoicePrintContext m)
        {
            if (IsTakeAway(m))
                return UiStrings.EbK();

            return IsDelivery(m) ? UiStrings.Ebk() : UiStrings.EbL();
        }

        /// <summary>
        /// The order-specific customer comes first, then the account, then the generic customer,
        /// ending with the empty marker. The same chain is used for phone and address below.
        /// </summary>
        private static string GetDeliveryCustomerName(RestInvoicePrintContext m)
        {
            return FirstNonEmpty(new[] { m?.OrderCustomerName, m?.AccountName, m?.CustomerName, UiStrings.EmptyMarker() });
        }

        private static string GetDeliveryCustomerPhone(RestInvoicePrintContext m)
        {
            return FirstNonEmpty(new[] { m?.OrderCustomerPhone, m?.AccountPhone, m?.CustomerPhone, UiStrings.EmptyMarker() });
        }

        private static string GetDeliveryCustomerAddress(RestInvoicePrintContext m)
        {
            return FirstNonEmpty(new[] { m?.OrderCustomerAddress, m?.AccountAddress, m?.CustomerAddress, UiStrings.EmptyMarker() });
        }

        /// <summary>
        /// The invoice code is preferred, then a positive invoice ID, then a positive reference,
        /// and otherwise the empty marker.
        /// </summary>
        private static string GetInvoiceDisplayNo(RestInvoicePrintContext m)
        {
            if (!string.IsNullOrWhiteSpace(m.InvoiceCode))
                return m.InvoiceCode.Trim();

            if (m.InvoiceID > 0)
                return m.InvoiceID.ToString(CultureInfo.InvariantCulture);

            if (m.InvoiceRef > 0)
                return m.InvoiceRef.ToString(CultureInfo.InvariantCulture);

            return UiStrings.EmptyMarker();
        }

        private static bool HasTableNo(RestInvoicePrintContext m)
        {
            string tableNo = FirstNonEmpty(new[] { m?.TableNo, "" });
            return !string.IsNullOrWhiteSpace(tableNo) && tableNo.Trim() != UiStrings.RP();
        }

        /// <summary>
        /// The daily order number wins for delivery, table and take-away orders when it is
        /// positive. A table order without one shows a prefix plus the table number, and everything
        /// else shows the invoice number.
        /// </summary>
        private static string GetOrderNo(RestInvoicePrintContext m)
        {
            if (m != null && (IsDelivery(m) || IsTableMode(m) || m.SaleMode == InvoiceSaleMode.TakeAway) && m.DailyOrderNo != null && m.DailyOrderNo.Value > 0)
                return m.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture);

            if (IsTableMode(m) && HasTableNo(m))
                return UiStrings.Ebl() + m.TableNo.Trim();

            return GetInvoiceDisplayNo(m);
        }

        /// <summary>
        /// The stored order-type name is used as written, after trimming. Only when it is blank is
        /// a caption chosen from the sale mode, with a default for unknown modes.
        /// </summary>
        private static string GetOrderTypeForPrint(RestInvoicePrintContext m)
        {
            if (!string.IsNullOrWhiteSpace(m.OrderTypeNameAr))
                return m.OrderTypeNameAr.Trim();

            switch (m.SaleMode)
            {
                case InvoiceSaleMode.Delivery: return UiStrings.lt();
                case InvoiceSaleMode.TakeAway: return UiStrings.lT();
                case InvoiceSaleMode.Hall: return UiStrings.ls();
                default: return UiStrings.lS();
            }
        }

        private static bool IsTakeAway(RestInvoicePrintContext m)
        {
            return m != null && (m.SaleMode == InvoiceSaleMode.TakeAway || ContainsAny(m.OrderTypeNameAr, UiStrings.lT()) || ContainsAny(m.OrderTypeNameTr, UiStrings.Ebj()));
        }

        private static bool IsTableMode(RestInvoicePrintContext m)
        {
            return m != null && (m.SaleMode == InvoiceSaleMode.Hall || ContainsAny(m.OrderTypeNameAr, UiStrings.ls()) || ContainsAny(m.OrderTypeNameTr, UiStrings.Ebm()));
        }

        /// <summary>
        /// A blank text never matches. The match is an ordinal, case-insensitive substring search,
        /// so the value may appear anywhere in the text.
        /// </summary>
        private static bool ContainsAny(string text, string value)
        {
            return !string.IsNullOrWhiteSpace(text) && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Picks the payment line in a fixed order: null context, the mixed pattern, the in-debt
        /// pattern (with the paid amount), no splits, and then a list of positive splits joined
        /// with a separator. If every split is zero or negative, the joined text is blank and the
        /// default line is used.
        /// </summary>
        private static string BuildReceiptPaymentText(RestInvoicePrintContext m)
        {
            if (m == null)
                return UiStrings.EbN();

            decimal net = GetNetPayable(m);
            decimal paid = GetPaidAmount(m);
            decimal remaining = GetRemainingAmount(m, net, paid);

            if (ShouldShowTakeAwayMixedSummary(m, paid, remaining))
                return UiStrings.Ebn();

            if (ShouldShowInDebtSummary(m, paid, remaining))
                return UiStrings.EbO() + Money(paid);

            if (m.PaymentSplits == null || m.PaymentSplits.Count == 0)
                return UiStrings.EbN();

            IEnumerable<string> parts = m.PaymentSplits.Where(x => x != null && x.Amount > 0M)
                .Select(x => FirstNonEmpty(new[] { x.PayMethod, UiStrings.DefaultCustomerName() }) + UiStrings.KC() + Money(x.Amount));

            string text = string.Join(UiStrings.LB(), parts);
            return string.IsNullOrWhiteSpace(text) ? UiStrings.EbN() : UiStrings.Ebo() + text;
        }

        private static string GetAccountNameForPrint(RestInvoicePrintContext m)
        {
            return FirstNonEmpty(new[] { m?.AccountName, "" });
        }

        /// <summary>
        /// Blank names and internal labels are never printed. Otherwise the name shows only for the
        /// mixed or in-debt patterns, which are the cases where the payer matters on the receipt.
        /// </summary>
        private static bool ShouldShowAccountName(RestInvoicePrintContext m, string accountName)
        {
            if (string.IsNullOrWhiteSpace(accountName) || IsInternalInvoiceLabel(accountName))
                return false;

            decimal net = GetNetPayable(m);
            decimal paid = GetPaidAmount(m);
            decimal remaining = GetRemainingAmount(m, net, paid);
            return ShouldShowTakeAwayMixedSummary(m, paid, remaining) || ShouldShowInDebtSummary(m, paid, remaining);
        }

        /// <summary>
        /// True when any split's method text contains one of three marker values. Without a marker
        /// it is true only for unpaid invoices with something remaining: paid 0 and remaining 35
        /// give true.
        /// </summary>
        private static bool ShouldShowTakeAwayMixedSummary(RestInvoicePrintContext m, decimal paid, decimal remaining)
        {
            string methodKind = GetPaymentMethodKinds(m);
            if (ContainsAny(methodKind, UiStrings.lW()) || ContainsAny(methodKind, UiStrings.xB()) || ContainsAny(methodKind, UiStrings.aAY()))
                return true;

            return remaining > 0 && paid <= 0;
        }

        /// <summary>
        /// With one of two marker values present, any payment or any remaining amount makes this
        /// true. Otherwise only a partial payment counts: paid 50 and remaining 35 give true, paid
        /// 85 and remaining 0 give false.
        /// </summary>
        private static bool ShouldShowInDebtSummary(RestInvoicePrintContext m, decimal paid, decimal remaining)
        {
            string methodKind = GetPaymentMethodKinds(m);
            if (ContainsAny(methodKind, UiStrings.lv()) || ContainsAny(methodKind, UiStrings.EbP()))
                return paid > 0 || remaining > 0;

            return remaining > 0 && paid > 0;
        }

        /// <summary>
        /// Each split contributes its first non-blank text out of PayMethod, MethodKind and
        /// SettlementStatus, and these are joined into one string for substring checks. Null splits
        /// and blank results are dropped.
        /// </summary>
        private static string GetPaymentMethodKinds(RestInvoicePrintContext m)
        {
            if (m?.PaymentSplits == null || m.PaymentSplits.Count == 0)
                return string.Empty;

            return string.Join(UiStrings.FieldSeparator(), m.PaymentSplits
                .Where(x => x != null)
                .Select(x => FirstNonEmpty(new[] { x.PayMethod, x.MethodKind, x.SettlementStatus, "" }))
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// Whitespace counts as internal, and so does a case-insensitive match to any of seven
        /// fixed labels. Both cases keep placeholder account names off the receipt.
        /// </summary>
        private static bool IsInternalInvoiceLabel(string value)
        {
            value = FirstNonEmpty(new[] { value, "" });
            if (string.IsNullOrWhiteSpace(value)) return true;
            return string.Equals(value, UiStrings.xA(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, UiStrings.DefaultCustomerName(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, UiStrings.Ebp(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, UiStrings.EbQ(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, UiStrings.Ebq(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, UiStrings.aAx(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, UiStrings.EbR(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A positive Net is used as is. Otherwise net is total minus discount floored at 0: total
        /// 100 and discount 15 give 85, while total 10 and discount 25 give 0.
        /// </summary>
        private static decimal GetNetPayable(RestInvoicePrintContext m)
        {
            if (m == null) return 0M;
            return m.Net > 0M ? m.Net : Math.Max(0M, m.Total - m.Discount);
        }

        /// <summary>
        /// A positive Paid wins. Otherwise the positive split amounts are summed, so splits of 30,
        /// 20 and −5 give 50.
        /// </summary>
        private static decimal GetPaidAmount(RestInvoicePrintContext m)
        {
            if (m == null) return 0M;
            if (m.Paid > 0M) return m.Paid;
            if (m.PaymentSplits == null || m.PaymentSplits.Count == 0) return 0M;
            return m.PaymentSplits.Where(x => x != null && x.Amount > 0M).Sum(x => x.Amount);
        }

        /// <summary>
        /// A positive Remaining wins. Otherwise it is net minus paid when underpaid: net 85 and
        /// paid 50 give 35. Overpayment gives 0 here and shows up as change instead.
        /// </summary>
        private static decimal GetRemainingAmount(RestInvoicePrintContext m, decimal net, decimal paid)
        {
            if (m == null)
                return 0M;

            if (m.Remaining > 0M)
                return m.Remaining;

            return paid < net ? Math.Max(0M, net - paid) : 0M;
        }

        /// <summary>
        /// Returns the trimmed text of the first listed column that exists and holds non-blank
        /// text. Missing columns are skipped rather than throwing, so callers can list alternatives
        /// from different sources.
        /// </summary>
        private static string GetCell(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null || row.RowState == DataRowState.Deleted)
                return string.Empty;

            foreach (var col in columns)
            {
                if (string.IsNullOrWhiteSpace(col) || !row.Table.Columns.Contains(col))
                    continue;

                object value = row[col];
                if (value != null && value != DBNull.Value)
                {
                    string text = Convert.ToString(value);
                    if (!string.IsNullOrWhiteSpace(text))
                        return text.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first listed column whose value converts to a non-zero decimal. A column
        /// holding an explicit 0 is passed over, so a later candidate can still supply a value.
        /// </summary>
        private static decimal GetDec(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null || row.RowState == DataRowState.Deleted)
                return 0M;

            foreach (var col in columns)
            {
                decimal value;
                if (!string.IsNullOrWhiteSpace(col) && row.Table.Columns.Contains(col) && TryGetDecimal(row[col], out value) && value != 0M)
                    return value;
            }

            return 0M;
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or an empty string. Because blanks are
        /// skipped, the trailing "" in many callers does not change the result.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            foreach (string value in values)
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            return string.Empty;
        }

        /// <summary>
        /// Formats with a format string from UiStrings and the invariant culture, so separators do
        /// not depend on the machine's regional settings.
        /// </summary>
        private static string Money(decimal value)
        {
            return value.ToString(UiStrings.ET(), CultureInfo.InvariantCulture);
        }

        private static string FormatQty(decimal value)
        {
            return InvoicePrintableItemNormalizer.FormatSmartQty(value);
        }

        /// <summary>
        /// This follows the standard dispose pattern: the designer container is released only on
        /// explicit disposal, then the base report cleans up its bands.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style construction of every band, table, row and cell, all at Dpi 254 in tenths
        /// of a millimetre, on a 790-wide custom roll-paper page with a right-to-left layout. The
        /// BeginInit and EndInit pairs bracket the setup so tables apply their rows and weights
        /// once. Several positions and heights set here are later replaced at runtime: ReportHeader
        /// 714 and ReportFooter 533 become stacked values, and the optional tables start hidden.
        /// cellNo has a report-wide running summary, so its count does not restart.
        /// </summary>
        private void InitializeComponent()
        {
            XRSummary xrSummary1 = new XRSummary();
            XRWatermark xrWatermark1 = new XRWatermark();
            TopMargin = new TopMarginBand();
            BottomMargin = new BottomMarginBand();
            bottomLine = new XRLine();
            lblWelcome = new XRLabel();
            lblSystem = new XRLabel();
            lblPrintDateCaption = new XRLabel();
            xrPageInfoPrintDate = new XRPageInfo();
            Detail = new DetailBand();
            tblDetails = new XRTable();
            rowDetail = new XRTableRow();
            cellLineTotal = new XRTableCell();
            cellPrice = new XRTableCell();
            cellQty = new XRTableCell();
            cellItemName = new XRTableCell();
            cellNo = new XRTableCell();
            ReportHeader = new ReportHeaderBand();
            tblAccName = new XRTable();
            xrTableRow1 = new XRTableRow();
            lblAccountNameValue = new XRTableCell();
            lblAccountName = new XRTableCell();
            lineBeforeDetails = new XRLine();
            lblCompanyName = new XRLabel();
            picLogo = new XRPictureBox();
            lblCompanyInfo = new XRLabel();
            headerLine = new XRLine();
            tblMeta = new XRTable();
            rowMeta1 = new XRTableRow();
            lblDateValue = new XRTableCell();
            lblDateCaption = new XRTableCell();
            lblInvoiceNoValue = new XRTableCell();
            lblInvoiceNoCaption = new XRTableCell();
            rowMeta2 = new XRTableRow();
            lblOrderTypeValue = new XRTableCell();
            lblOrderTypeCaption = new XRTableCell();
            lblOrderNoValue = new XRTableCell();
            lblOrderNoCaption = new XRTableCell();
            rowMeta3 = new XRTableRow();
            lblCurrencyValue = new XRTableCell();
            lblCurrencyCaption = new XRTableCell();
            lblCashierValue = new XRTableCell();
            lblCashierCaption = new XRTableCell();
            tblTable = new XRTable();
            rowTableNo = new XRTableRow();
            lblTableNoValue = new XRTableCell();
            lblTableNoCaption = new XRTableCell();
            pnlDelivery = new XRPanel();
            tblDelivery = new XRTable();
            rowDeliveryTitle = new XRTableRow();
            lblDeliveryTitle = new XRTableCell();
            rowDeliveryAccount = new XRTableRow();
            lblDeliveryAccountValue = new XRTableCell();
            lblDeliveryAccountCaption = new XRTableCell();
            rowDeliveryPhone = new XRTableRow();
            lblDeliveryPhoneValue = new XRTableCell();
            lblDeliveryPhoneCaption = new XRTableCell();
            rowDeliveryAddress = new XRTableRow();
            lblDeliveryAddressValue = new XRTableCell();
            lblDeliveryAddressCaption = new XRTableCell();
            tblColumnsHeader = new XRTable();
            rowColumnsHeader = new XRTableRow();
            hTotal = new XRTableCell();
            hPrice = new XRTableCell();
            hQty = new XRTableCell();
            hItem = new XRTableCell();
            hNo = new XRTableCell();
            ReportFooter = new ReportFooterBand();
            footerLine = new XRLine();
            tblTotals = new XRTable();
            rowTotal = new XRTableRow();
            lblTotalValue = new XRTableCell();
            lblTotalCaption = new XRTableCell();
            rowDiscount = new XRTableRow();
            lblDiscountValue = new XRTableCell();
            lblDiscountCaption = new XRTableCell();
            rowTax = new XRTableRow();
            lblTaxValue = new XRTableCell();
            lblTaxCaption = new XRTableCell();
            rowExpenses = new XRTableRow();
            lblExpensesValue = new XRTableCell();
            lblExpensesCaption = new XRTableCell();
            rowAdditions = new XRTableRow();
            lblAdditionsValue = new XRTableCell();
            lblAdditionsCaption = new XRTableCell();
            rowNet = new XRTableRow();
            lblNetValue = new XRTableCell();
            lblNetCaption = new XRTableCell();
            rowPaid = new XRTableRow();
            lblPaidValue = new XRTableCell();
            lblPaidCaption = new XRTableCell();
            rowRemaining = new XRTableRow();
            lblRemainingValue = new XRTableCell();
            lblRemainingCaption = new XRTableCell();
            rowChange = new XRTableRow();
            lblChangeValue = new XRTableCell();
            lblChangeCaption = new XRTableCell();
            lblPaymentSummary = new XRLabel();
            pnlNotes = new XRPanel();
            tblNotes = new XRTable();
            rowNotes = new XRTableRow();
            lblNotesValue = new XRTableCell();
            lblNotesCaption = new XRTableCell();
            ((ISupportInitialize)tblDetails).BeginInit();
            ((ISupportInitialize)tblAccName).BeginInit();
            ((ISupportInitialize)tblMeta).BeginInit();
            ((ISupportInitialize)tblTable).BeginInit();
            ((ISupportInitialize)tblDelivery).BeginInit();
            ((ISupportInitialize)tblColumnsHeader).BeginInit();
            ((ISupportInitialize)tblTotals).BeginInit();
            ((ISupportInitialize)tblNotes).BeginInit();
            ((ISupportInitialize)this).BeginInit();
            //
            // TopMargin
            //
            TopMargin.Dpi = 254F;
            TopMargin.HeightF = 12F;
            TopMargin.Name = UiStrings.Wj();
            //
            // BottomMargin
            //
            BottomMargin.Controls.AddRange(new XRControl[] { bottomLine, lblWelcome, lblSystem, lblPrintDateCaption, xrPageInfoPrintDate });
            BottomMargin.Dpi = 254F;
            BottomMargin.HeightF = 238F;
            BottomMargin.Name = UiStrings.Wo();
            //
            // bottomLine
            //
            bottomLine.Dpi = 254F;
            bottomLine.LocationFloat = new PointFloat(7F, 0F);
            bottomLine.Name = UiStrings.Ebr();
            bottomLine.SizeF = new SizeF(693F, 15F);
            //
            // lblWelcome
            //
            lblWelcome.Dpi = 254F;
            lblWelcome.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            lblWelcome.LocationFloat = new PointFloat(7F, 18F);
            lblWelcome.Multiline = true;
            lblWelcome.Name = UiStrings.EbS();
            lblWelcome.Padding = new PaddingInfo(5, 5, 0, 0, 254F);
            lblWelcome.RightToLeft = RightToLeft.Yes;
            lblWelcome.SizeF = new SizeF(693F, 47F);
            lblWelcome.StylePriority.UseFont = false;
            lblWelcome.StylePriority.UseTextAlignment = false;
            lblWelcome.Text = UiStrings.Ebb();
            lblWelcome.TextAlignment = TextAlignment.MiddleCenter;
            //
            // lblSystem
            //
            lblSystem.Dpi = 254F;
            lblSystem.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F);
            lblSystem.LocationFloat = new PointFloat(7F, 70F);
            lblSystem.Multiline = true;
            lblSystem.Name = UiStrings.dyy();
            lblSystem.Padding = new PaddingInfo(5, 5, 0, 0, 254F);
            lblSystem.RightToLeft = RightToLeft.Yes;
            lblSystem.SizeF = new SizeF(693F, 44F);
            lblSystem.StylePriority.UseFont = false;
            lblSystem.StylePriority.UseTextAlignment = false;
            lblSystem.Text = UiStrings.ace();
            lblSystem.TextAlignment = TextAlignment.MiddleCenter;
            //
            // lblPrintDateCaption
            //
            lblPrintDateCaption.Dpi = 254F;
            lblPrintDateCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            lblPrintDateCaption.LocationFloat = new PointFloat(422F, 125F);
            lblPrintDateCaption.Multiline = true;
            lblPrintDateCaption.Name = UiStrings.Ebs();
            lblPrintDateCaption.Padding = new PaddingInfo(5, 5, 0, 0, 254F);
            lblPrintDateCaption.RightToLeft = RightToLeft.Yes;
            lblPrintDateCaption.SizeF = new SizeF(278F, 43F);
            lblPrintDateCaption.StylePriority.UseFont = false;
            lblPrintDateCaption.StylePriority.UseTextAlignment = false;
            lblPrintDateCaption.Text = UiStrings.EbT();
            lblPrintDateCaption.TextAlignment = TextAlignment.MiddleRight;
            //
            // xrPageInfoPrintDate
            //
            xrPageInfoPrintDate.Dpi = 254F;
            xrPageInfoPrintDate.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            xrPageInfoPrintDate.LocationFloat = new PointFloat(7F, 125F);
            xrPageInfoPrintDate.Name = UiStrings.Ebt();
            xrPageInfoPrintDate.Padding = new PaddingInfo(5, 5, 0, 0, 254F);
            xrPageInfoPrintDate.PageInfo = PageInfo.DateTime;
            xrPageInfoPrintDate.SizeF = new SizeF(405F, 43F);
            xrPageInfoPrintDate.StylePriority.UseFont = false;
            xrPageInfoPrintDate.StylePriority.UseTextAlignment = false;
            xrPageInfoPrintDate.TextAlignment = TextAlignment.MiddleCenter;
            xrPageInfoPrintDate.TextFormatString = UiStrings.Ws();
            //
            // Detail
            //
            Detail.Controls.AddRange(new XRControl[] { tblDetails });
            Detail.Dpi = 254F;
            Detail.HeightF = 36F;
            Detail.Name = UiStrings.WU();
            //
            // tblDetails
            //
            tblDetails.BorderColor = Color.Gray;
            tblDetails.Borders = BorderSide.Bottom;
            tblDetails.Dpi = 254F;
            tblDetails.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            tblDetails.LocationFloat = new PointFloat(7F, 0F);
            tblDetails.Name = UiStrings.dYi();
            tblDetails.Padding = new PaddingInfo(6, 6, 0, 0, 254F);
            tblDetails.Rows.AddRange(new XRTableRow[] { rowDetail });
            tblDetails.SizeF = new SizeF(693F, 36F);
            tblDetails.StylePriority.UseBorderColor = false;
            tblDetails.StylePriority.UseBorders = false;
            tblDetails.StylePriority.UseFont = false;
            tblDetails.StylePriority.UsePadding = false;
            tblDetails.StylePriority.UseTextAlignment = false;
            tblDetails.TextAlignment = TextAlignment.MiddleCenter;
            //
            // rowDetail
            //
            rowDetail.Cells.AddRange(new XRTableCell[] { cellLineTotal, cellPrice, cellQty, cellItemName, cellNo });
            rowDetail.Dpi = 254F;
            rowDetail.Name = UiStrings.dYJ();
            rowDetail.Weight = 1D;
            //
            // cellLineTotal
            //
            cellLineTotal.Dpi = 254F;
            cellLineTotal.ExpressionBindings.AddRange(new ExpressionBinding[] { new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.xx()) });
            cellLineTotal.Multiline = true;
            cellLineTotal.Name = UiStrings.cjm();
            cellLineTotal.StylePriority.UseTextAlignment = false;
            cellLineTotal.TextAlignment = TextAlignment.MiddleRight;
            cellLineTotal.Weight = 1.08D;
            //
            // cellPrice
            //
            cellPrice.Dpi = 254F;
            cellPrice.ExpressionBindings.AddRange(new ExpressionBinding[] { new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.xy()) });
            cellPrice.Multiline = true;
            cellPrice.Name = UiStrings.cjN();
            cellPrice.StylePriority.UseTextAlignment = false;
            cellPrice.TextAlignment = TextAlignment.MiddleRight;
            cellPrice.Weight = 0.92D;
            //
            // cellQty
            //
            cellQty.Dpi = 254F;
            cellQty.ExpressionBindings.AddRange(new ExpressionBinding[] { new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.xz()) });
            cellQty.Multiline = true;
            cellQty.Name = UiStrings.cjn();
            cellQty.StylePriority.UseTextAlignment = false;
            cellQty.TextAlignment = TextAlignment.MiddleCenter;
            cellQty.Weight = 0.62D;
            //
            // cellItemName
            //
            cellItemName.Dpi = 254F;
            cellItemName.ExpressionBindings.AddRange(new ExpressionBinding[] { new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.Xl()) });
            cellItemName.Multiline = true;
            cellItemName.Name = UiStrings.dYj();
            cellItemName.Padding = new PaddingInfo(4, 18, 0, 0, 254F);
            cellItemName.StylePriority.UsePadding = false;
            cellItemName.StylePriority.UseTextAlignment = false;
            cellItemName.TextAlignment = TextAlignment.MiddleRight;
            cellItemName.Weight = 2.42D;
            //
            // cellNo
            //
            cellNo.Dpi = 254F;
            cellNo.ExpressionBindings.AddRange(new ExpressionBinding[] { new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.Wf()) });
            cellNo.Multiline = true;
            cellNo.Name = UiStrings.cjO();
            cellNo.StylePriority.UseTextAlignment = false;
            xrSummary1.Running = SummaryRunning.Report;
            cellNo.Summary = xrSummary1;
            cellNo.TextAlignment = TextAlignment.MiddleCenter;
            cellNo.Weight = 0.42D;
            //
            // ReportHeader
            //
            ReportHeader.Controls.AddRange(new XRControl[] { tblAccName, lineBeforeDetails, lblCompanyName, picLogo, lblCompanyInfo, headerLine, tblMeta, tblTable, pnlDelivery, tblColumnsHeader });
            ReportHeader.Dpi = 254F;
            ReportHeader.HeightF = 714.0001F;
            ReportHeader.Name = UiStrings.wH();
            //
            // tblAccName
            //
            tblAccName.Dpi = 254F;
            tblAccName.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            tblAccName.LocationFloat = new PointFloat(7F, 461F);
            tblAccName.Name = UiStrings.EbU();
            tblAccName.Padding = new PaddingInfo(4, 4, 0, 0, 254F);
            tblAccName.RightToLeft = RightToLeft.Yes;
            tblAccName.Rows.AddRange(new XRTableRow[] { xrTableRow1 });
            tblAccName.SizeF = new SizeF(693F, 42F);
            tblAccName.StylePriority.UseFont = false;
            tblAccName.StylePriority.UsePadding = false;
            tblAccName.StylePriority.UseTextAlignment = false;
            tblAccName.TextAlignment = TextAlignment.MiddleCenter;
            tblAccName.Visible = false;
            //
            // xrTableRow1
            //
            xrTableRow1.Cells.AddRange(new XRTableCell[] { lblAccountNameValue, lblAccountName });
            xrTableRow1.Dpi = 254F;
            xrTableRow1.Name = UiStrings.wK();
            xrTableRow1.Weight = 1D;
            //
            // lblAccountNameValue
            //
            lblAccountNameValue.Dpi = 254F;
            lblAccountNameValue.Multiline = true;
            lblAccountNameValue.Name = UiStrings.Ebu();
            lblAccountNameValue.TextAlignment = TextAlignment.MiddleLeft;
            lblAccountNameValue.Weight = 2.2327437143477185D;
            //
            // lblAccountName
            //
            lblAccountName.Dpi = 254F;
            lblAccountName.Multiline = true;
            lblAccountName.Name = UiStrings.EbV();
            lblAccountName.Text = UiStrings.Ebv();
            lblAccountName.TextAlignment = TextAlignment.MiddleRight;
            lblAccountName.Weight = 0.5172562856522818D;
            //
            // lineBeforeDetails
            //
            lineBeforeDetails.Dpi = 254F;
            lineBeforeDetails.LocationFloat = new PointFloat(7.000017F, 668.0001F);
            lineBeforeDetails.Name = UiStrings.EbW();
            lineBeforeDetails.SizeF = new SizeF(693F, 5F);
            //
            // lblCompanyName
            //
            lblCompanyName.Dpi = 254F;
            lblCompanyName.Font = new DXFont(UiStrings.DefaultFontFamily(), 13F, DXFontStyle.Bold);
            lblCompanyName.LocationFloat = new PointFloat(7F, 0F);
            lblCompanyName.Multiline = true;
            lblCompanyName.Name = UiStrings.dYk();
            lblCompanyName.Padding = new PaddingInfo(4, 4, 0, 0, 254F);
            lblCompanyName.RightToLeft = RightToLeft.Yes;
            lblCompanyName.SizeF = new SizeF(693F, 58F);
            lblCompanyName.StylePriority.UseFont = false;
            lblCompanyName.StylePriority.UseTextAlignment = false;
            lblCompanyName.Text = UiStrings.jh();
            lblCompanyName.TextAlignment = TextAlignment.MiddleCenter;
            //
            // picLogo
            //
            picLogo.Dpi = 254F;
            picLogo.LocationFloat = new PointFloat(220F, 64F);
            picLogo.Name = UiStrings.dYK();
            picLogo.SizeF = new SizeF(260F, 120F);
            picLogo.Sizing = ImageSizeMode.ZoomImage;
            //
            // lblCompanyInfo
            //
            lblCompanyInfo.Dpi = 254F;
            lblCompanyInfo.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F);
            lblCompanyInfo.LocationFloat = new PointFloat(7F, 190F);
            lblCompanyInfo.Multiline = true;
            lblCompanyInfo.Name = UiStrings.Ebw();
            lblCompanyInfo.Padding = new PaddingInfo(4, 4, 0, 0, 254F);
            lblCompanyInfo.RightToLeft = RightToLeft.Yes;
            lblCompanyInfo.SizeF = new SizeF(693F, 70F);
            lblCompanyInfo.StylePriority.UseFont = false;
            lblCompanyInfo.StylePriority.UseTextAlignment = false;
            lblCompanyInfo.Text = UiStrings.EbX();
            lblCompanyInfo.TextAlignment = TextAlignment.MiddleCenter;
            //
            // headerLine
            //
            headerLine.Dpi = 254F;
            headerLine.LocationFloat = new PointFloat(7F, 265F);
            headerLine.Name = UiStrings.Ebx();
            headerLine.SizeF = new SizeF(693F, 16F);
            //
            // tblMeta
            //
            tblMeta.BorderColor = Color.Gainsboro;
            tblMeta.Borders = BorderSide.Bottom;
            tblMeta.Dpi = 254F;
            tblMeta.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F);
            tblMeta.LocationFloat = new PointFloat(7F, 288F);
            tblMeta.Name = UiStrings.dYm();
            tblMeta.Padding = new PaddingInfo(4, 4, 0, 0, 254F);
            tblMeta.RightToLeft = RightToLeft.Yes;
            tblMeta.Rows.AddRange(new XRTableRow[] { rowMeta1, rowMeta2, rowMeta3 });
            tblMeta.SizeF = new SizeF(693F, 126F);
            tblMeta.StylePriority.UseBorderColor = false;
            tblMeta.StylePriority.UseBorders = false;
            tblMeta.StylePriority.UseFont = false;
            tblMeta.StylePriority.UsePadding = false;
            tblMeta.StylePriority.UseTextAlignment = false;
            tblMeta.TextAlignment = TextAlignment.MiddleCenter;
            //
            // rowMeta1
            //
            rowMeta1.Cells.AddRange(new XRTableCell[] { lblDateValue, lblDateCaption, lblInvoiceNoValue, lblInvoiceNoCaption });
            rowMeta1.Dpi = 254F;
            rowMeta1.Name = UiStrings.dYN();
            rowMeta1.Weight = 1D;
            //
            // lblDateValue
            //
            lblDateValue.Dpi = 254F;
            lblDateValue.Multiline = true;
            lblDateValue.Name = UiStrings.dYp();
            lblDateValue.TextAlignment = TextAlignment.MiddleLeft;
            lblDateValue.Weight = 1.4268585326179626D;
            //
            // lblDateCaption
            //
            lblDateCaption.Dpi = 254F;
            lblDateCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblDateCaption.Multiline = true;
            lblDateCaption.Name = UiStrings.dYP();
            lblDateCaption.StylePriority.UseFont = false;
            lblDateCaption.Text = UiStrings.EbY();
            lblDateCaption.TextAlignment = TextAlignment.MiddleRight;
            lblDateCaption.Weight = 0.5945172930520677D;
            //
            // lblInvoiceNoValue
            //
            lblInvoiceNoValue.Dpi = 254F;
            lblInvoiceNoValue.Multiline = true;
            lblInvoiceNoValue.Name = UiStrings.dYo();
            lblInvoiceNoValue.TextAlignment = TextAlignment.MiddleLeft;
            lblInvoiceNoValue.Weight = 1.2830848245772106D;
            //
            // lblInvoiceNoCaption
            //
            lblInvoiceNoCaption.Dpi = 254F;
            lblInvoiceNoCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblInvoiceNoCaption.Multiline = true;
            lblInvoiceNoCaption.Name = UiStrings.dYR();
            lblInvoiceNoCaption.StylePriority.UseFont = false;
            lblInvoiceNoCaption.Text = UiStrings.Eby();
            lblInvoiceNoCaption.TextAlignment = TextAlignment.MiddleRight;
            lblInvoiceNoCaption.Weight = 0.7655393497527592D;
            //
            // rowMeta2
            //
            rowMeta2.Cells.AddRange(new XRTableCell[] { lblOrderTypeValue, lblOrderTypeCaption, lblOrderNoValue, lblOrderNoCaption });
            rowMeta2.Dpi = 254F;
            rowMeta2.Name = UiStrings.dYq();
            rowMeta2.Weight = 1D;
            //
            // lblOrderTypeValue
            //
            lblOrderTypeValue.Dpi = 254F;
            lblOrderTypeValue.Multiline = true;
            lblOrderTypeValue.Name = UiStrings.EbZ();
            lblOrderTypeValue.TextAlignment = TextAlignment.MiddleLeft;
            lblOrderTypeValue.Weight = 1.4268585326179626D;
            //
            // lblOrderTypeCaption
            //
            lblOrderTypeCaption.Dpi = 254F;
            lblOrderTypeCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblOrderTypeCaption.Multiline = true;
            lblOrderTypeCaption.Name = UiStrings.Ebz();
            lblOrderTypeCaption.StylePriority.UseFont = false;
            lblOrderTypeCaption.Text = UiStrings.ECA();
            lblOrderTypeCaption.TextAlignment = TextAlignment.MiddleRight;
            lblOrderTypeCaption.Weight = 0.5945172930520677D;
            //
            // lblOrderNoValue
            //
            lblOrderNoValue.Dpi = 254F;
            lblOrderNoValue.Multiline = true;
            lblOrderNoValue.Name = UiStrings.ECa();
            lblOrderNoValue.TextAlignment = TextAlignment.MiddleLeft;
            lblOrderNoValue.Weight = 1.2830848245772106D;
            //
            // lblOrderNoCaption
            //
            lblOrderNoCaption.Dpi = 254F;
            lblOrderNoCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblOrderNoCaption.Multiline = true;
            lblOrderNoCaption.Name = UiStrings.ECB();
            lblOrderNoCaption.StylePriority.UseFont = false;
            lblOrderNoCaption.Text = UiStrings.ECb();
            lblOrderNoCaption.TextAlignment = TextAlignment.MiddleRight;
            lblOrderNoCaption.Weight = 0.7655393497527592D;
            //
            // rowMeta3
            //
            rowMeta3.Cells.AddRange(new XRTableCell[] { lblCurrencyValue, lblCurrencyCaption, lblCashierValue, lblCashierCaption });
            rowMeta3.Dpi = 254F;
            rowMeta3.Name = UiStrings.ECC();
            rowMeta3.Weight = 1D;
            //
            // lblCurrencyValue
            //
            lblCurrencyValue.Dpi = 254F;
            lblCurrencyValue.Multiline = true;
            lblCurrencyValue.Name = UiStrings.ECc();
            lblCurrencyValue.Padding = new PaddingInfo(4, 12, 0, 0, 254F);
            lblCurrencyValue.StylePriority.UsePadding = false;
            lblCurrencyValue.TextAlignment = TextAlignment.MiddleLeft;
            lblCurrencyValue.Weight = 1.426858893500434D;
            //
            // lblCurrencyCaption
            //
            lblCurrencyCaption.Dpi = 254F;
            lblCurrencyCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblCurrencyCaption.Multiline = true;
            lblCurrencyCaption.Name = UiStrings.ECD();
            lblCurrencyCaption.StylePriority.UseFont = false;
            lblCurrencyCaption.Text = UiStrings.ECd();
            lblCurrencyCaption.TextAlignment = TextAlignment.MiddleRight;
            lblCurrencyCaption.Weight = 0.5945169576009114D;
            //
            // lblCashierValue
            //
            lblCashierValue.Dpi = 254F;
            lblCashierValue.Multiline = true;
            lblCashierValue.Name = UiStrings.dYs();
            lblCashierValue.Padding = new PaddingInfo(4, 12, 0, 0, 254F);
            lblCashierValue.StylePriority.UsePadding = false;
            lblCashierValue.TextAlignment = TextAlignment.MiddleLeft;
            lblCashierValue.Weight = 1.2986241488986545D;
            //
            // lblCashierCaption
            //
            lblCashierCaption.Dpi = 254F;
            lblCashierCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblCashierCaption.Multiline = true;
            lblCashierCaption.Name = UiStrings.dYr();
            lblCashierCaption.StylePriority.UseFont = false;
            lblCashierCaption.Text = UiStrings.wQ();
            lblCashierCaption.TextAlignment = TextAlignment.MiddleRight;
            lblCashierCaption.Weight = 0.75D;
            //
            // tblTable
            //
            tblTable.Dpi = 254F;
            tblTable.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            tblTable.LocationFloat = new PointFloat(7.000017F, 416F);
            tblTable.Name = UiStrings.ECE();
            tblTable.Padding = new PaddingInfo(4, 4, 0, 0, 254F);
            tblTable.RightToLeft = RightToLeft.Yes;
            tblTable.Rows.AddRange(new XRTableRow[] { rowTableNo });
            tblTable.SizeF = new SizeF(693F, 42F);
            tblTable.StylePriority.UseFont = false;
            tblTable.StylePriority.UsePadding = false;
            tblTable.StylePriority.UseTextAlignment = false;
            tblTable.TextAlignment = TextAlignment.MiddleCenter;
            tblTable.Visible = false;
            //
            // rowTableNo
            //
            rowTableNo.Cells.AddRange(new XRTableCell[] { lblTableNoValue, lblTableNoCaption });
            rowTableNo.Dpi = 254F;
            rowTableNo.Name = UiStrings.ECe();
            rowTableNo.Weight = 1D;
            //
            // lblTableNoValue
            //
            lblTableNoValue.Dpi = 254F;
            lblTableNoValue.Multiline = true;
            lblTableNoValue.Name = UiStrings.ECF();
            lblTableNoValue.TextAlignment = TextAlignment.MiddleLeft;
            lblTableNoValue.Weight = 2.2327437143477185D;
            //
            // lblTableNoCaption
            //
            lblTableNoCaption.Dpi = 254F;
            lblTableNoCaption.Multiline = true;
            lblTableNoCaption.Name = UiStrings.ECf();
            lblTableNoCaption.Text = UiStrings.ECG();
            lblTableNoCaption.TextAlignment = TextAlignment.MiddleRight;
            lblTableNoCaption.Weight = 0.5172562856522818D;
            //
            // pnlDelivery
            //
            pnlDelivery.Borders = BorderSide.None;
            pnlDelivery.Controls.AddRange(new XRControl[] { tblDelivery });
            pnlDelivery.Dpi = 254F;
            pnlDelivery.LocationFloat = new PointFloat(7F, 507F);
            pnlDelivery.Name = UiStrings.ECg();
            pnlDelivery.SizeF = new SizeF(693F, 158F);
            pnlDelivery.StylePriority.UseBorders = false;
            pnlDelivery.Visible = false;
            //
            // tblDelivery
            //
            tblDelivery.BorderColor = Color.Gainsboro;
            tblDelivery.Borders = BorderSide.All;
            tblDelivery.Dpi = 254F;
            tblDelivery.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            tblDelivery.LocationFloat = new PointFloat(0F, 3.051758E-05F);
            tblDelivery.Name = UiStrings.ECH();
            tblDelivery.Padding = new PaddingInfo(4, 4, 0, 0, 254F);
            tblDelivery.RightToLeft = RightToLeft.Yes;
            tblDelivery.Rows.AddRange(new XRTableRow[] { rowDeliveryTitle, rowDeliveryAccount, rowDeliveryPhone, rowDeliveryAddress });
            tblDelivery.SizeF = new SizeF(693F, 158F);
            tblDelivery.StylePriority.UseBorderColor = false;
            tblDelivery.StylePriority.UseBorders = false;
            tblDelivery.StylePriority.UseFont = false;
            tblDelivery.StylePriority.UsePadding = false;
            tblDelivery.StylePriority.UseTextAlignment = false;
            tblDelivery.TextAlignment = TextAlignment.MiddleCenter;
            //
            // rowDeliveryTitle
            //
            rowDeliveryTitle.Cells.AddRange(new XRTableCell[] { lblDeliveryTitle });
            rowDeliveryTitle.Dpi = 254F;
            rowDeliveryTitle.Name = UiStrings.ECh();
            rowDeliveryTitle.Weight = 0.78D;
            //
            // lblDeliveryTitle
            //
            lblDeliveryTitle.BackColor = Color.FromArgb(245, 245, 245);
            lblDeliveryTitle.Dpi = 254F;
            lblDeliveryTitle.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblDeliveryTitle.Multiline = true;
            lblDeliveryTitle.Name = UiStrings.ECI();
            lblDeliveryTitle.StylePriority.UseBackColor = false;
            lblDeliveryTitle.StylePriority.UseFont = false;
            lblDeliveryTitle.Text = UiStrings.Ebk();
            lblDeliveryTitle.TextAlignment = TextAlignment.MiddleCenter;
            lblDeliveryTitle.Weight = 1D;
            //
            // rowDeliveryAccount
            //
            rowDeliveryAccount.Cells.AddRange(new XRTableCell[] { lblDeliveryAccountValue, lblDeliveryAccountCaption });
            rowDeliveryAccount.Dpi = 254F;
            rowDeliveryAccount.Name = UiStrings.ECi();
            rowDeliveryAccount.Weight = 1D;
            //
            // lblDeliveryAccountValue
            //
            lblDeliveryAccountValue.Dpi = 254F;
            lblDeliveryAccountValue.Multiline = true;
            lblDeliveryAccountValue.Name = UiStrings.ECJ();
            lblDeliveryAccountValue.TextAlignment = TextAlignment.MiddleLeft;
            lblDeliveryAccountValue.Weight = 2D;
            //
            // lblDeliveryAccountCaption
            //
            lblDeliveryAccountCaption.Dpi = 254F;
            lblDeliveryAccountCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F, DXFontStyle.Bold);
            lblDeliveryAccountCaption.Multiline = true;
            lblDeliveryAccountCaption.Name = UiStrings.ECj();
            lblDeliveryAccountCaption.StylePriority.UseFont = false;
            lblDeliveryAccountCaption.Text = UiStrings.ECK();
            lblDeliveryAccountCaption.TextAlignment = TextAlignment.MiddleRight;
            lblDeliveryAccountCaption.Weight = 0.58D;
            //
            // rowDeliveryPhone
            //
            rowDeliveryPhone.Cells.AddRange(new XRTableCell[] { lblDeliveryPhoneValue, lblDeliveryPhoneCaption });
            rowDeliveryPhone.Dpi = 254F;
            rowDeliveryPhone.Name = UiStrings.ECk();
            rowDeliveryPhone.Weight = 1D;
            //
            // lblDeliveryPhoneValue
            //
            lblDeliveryPhoneValue.Dpi = 254F;
            lblDeliveryPhoneValue.Multiline = true;
            lblDeliveryPhoneValue.Name = UiStrings.ECL();
            lblDeliveryPhoneValue.TextAlignment = TextAlignment.MiddleLeft;
            lblDeliveryPhoneValue.Weight = 2D;
            //
            // lblDeliveryPhoneCaption
            //
            lblDeliveryPhoneCaption.Dpi = 254F;
            lblDeliveryPhoneCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F, DXFontStyle.Bold);
            lblDeliveryPhoneCaption.Multiline = true;
            lblDeliveryPhoneCaption.Name = UiStrings.ECl();
            lblDeliveryPhoneCaption.StylePriority.UseFont = false;
            lblDeliveryPhoneCaption.Text = UiStrings.ECM();
            lblDeliveryPhoneCaption.TextAlignment = TextAlignment.MiddleRight;
            lblDeliveryPhoneCaption.Weight = 0.58D;
            //
            // rowDeliveryAddress
            //
            rowDeliveryAddress.Cells.AddRange(new XRTableCell[] { lblDeliveryAddressValue, lblDeliveryAddressCaption });
            rowDeliveryAddress.Dpi = 254F;
            rowDeliveryAddress.Name = UiStrings.ECm();
            rowDeliveryAddress.Weight = 1D;
            //
            // lblDeliveryAddressValue
            //
            lblDeliveryAddressValue.Dpi = 254F;
            lblDeliveryAddressValue.Multiline = true;
            lblDeliveryAddressValue.Name = UiStrings.ECN();
            lblDeliveryAddressValue.TextAlignment = TextAlignment.MiddleLeft;
            lblDeliveryAddressValue.Weight = 2D;
            //
            // lblDeliveryAddressCaption
            //
            lblDeliveryAddressCaption.Dpi = 254F;
            lblDeliveryAddressCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F, DXFontStyle.Bold);
            lblDeliveryAddressCaption.Multiline = true;
            lblDeliveryAddressCaption.Name = UiStrings.ECn();
            lblDeliveryAddressCaption.StylePriority.UseFont = false;
            lblDeliveryAddressCaption.Text = UiStrings.ECO();
            lblDeliveryAddressCaption.TextAlignment = TextAlignment.MiddleRight;
            lblDeliveryAddressCaption.Weight = 0.58D;
            //
            // tblColumnsHeader
            //
            tblColumnsHeader.BackColor = Color.FromArgb(20, 20, 20);
            tblColumnsHeader.BorderColor = Color.Black;
            tblColumnsHeader.Borders = BorderSide.None;
            tblColumnsHeader.Dpi = 254F;
            tblColumnsHeader.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            tblColumnsHeader.ForeColor = Color.White;
            tblColumnsHeader.LocationFloat = new PointFloat(7.000017F, 676.0001F);
            tblColumnsHeader.Name = UiStrings.dYt();
            tblColumnsHeader.Padding = new PaddingInfo(4, 4, 0, 0, 254F);
            tblColumnsHeader.Rows.AddRange(new XRTableRow[] { rowColumnsHeader });
            tblColumnsHeader.SizeF = new SizeF(693F, 38F);
            tblColumnsHeader.StylePriority.UseBackColor = false;
            tblColumnsHeader.StylePriority.UseBorderColor = false;
            tblColumnsHeader.StylePriority.UseBorders = false;
            tblColumnsHeader.StylePriority.UseFont = false;
            tblColumnsHeader.StylePriority.UseForeColor = false;
            tblColumnsHeader.StylePriority.UsePadding = false;
            tblColumnsHeader.StylePriority.UseTextAlignment = false;
            tblColumnsHeader.TextAlignment = TextAlignment.MiddleCenter;
            //
            // rowColumnsHeader
            //
            rowColumnsHeader.Cells.AddRange(new XRTableCell[] { hTotal, hPrice, hQty, hItem, hNo });
            rowColumnsHeader.Dpi = 254F;
            rowColumnsHeader.Name = UiStrings.dYU();
            rowColumnsHeader.Weight = 1D;
            //
            // hTotal
            //
            hTotal.Dpi = 254F;
            hTotal.Multiline = true;
            hTotal.Name = UiStrings.dYW();
            hTotal.Text = UiStrings.aAf();
            hTotal.Weight = 1.08D;
            //
            // hPrice
            //
            hPrice.Dpi = 254F;
            hPrice.Multiline = true;
            hPrice.Name = UiStrings.dYv();
            hPrice.Text = UiStrings.xt();
            hPrice.Weight = 0.92D;
            //
            // hQty
            //
            hQty.Dpi = 254F;
            hQty.Multiline = true;
            hQty.Name = UiStrings.dYV();
            hQty.Text = UiStrings.bWc();
            hQty.Weight = 0.62D;
            //
            // hItem
            //
            hItem.Dpi = 254F;
            hItem.Multiline = true;
            hItem.Name = UiStrings.dYu();
            hItem.Padding = new PaddingInfo(4, 18, 0, 0, 254F);
            hItem.StylePriority.UsePadding = false;
            hItem.StylePriority.UseTextAlignment = false;
            hItem.Text = UiStrings.DescriptionHeader();
            hItem.TextAlignment = TextAlignment.MiddleRight;
            hItem.Weight = 2.42D;
            //
            // hNo
            //
            hNo.Dpi = 254F;
            hNo.Multiline = true;
            hNo.Name = UiStrings.ECo();
            hNo.Text = UiStrings.NoHeader();
            hNo.Weight = 0.42D;
            //
            // ReportFooter
            //
            ReportFooter.Controls.AddRange(new XRControl[] { footerLine, tblTotals, lblPaymentSummary, pnlNotes });
            ReportFooter.Dpi = 254F;
            ReportFooter.HeightF = 533.1873F;
            ReportFooter.Name = UiStrings.zs();
            //
            // footerLine
            //
            footerLine.Dpi = 254F;
            footerLine.LocationFloat = new PointFloat(7F, 5F);
            footerLine.Name = UiStrings.ECP();
            footerLine.SizeF = new SizeF(693F, 18F);
            //
            // tblTotals
            //
            tblTotals.Dpi = 254F;
            tblTotals.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F);
            tblTotals.LocationFloat = new PointFloat(6.999997F, 27.99999F);
            tblTotals.Name = UiStrings.dYX();
            tblTotals.Padding = new PaddingInfo(4, 4, 0, 0, 254F);
            tblTotals.RightToLeft = RightToLeft.Yes;
            tblTotals.Rows.AddRange(new XRTableRow[] { rowTotal, rowDiscount, rowTax, rowExpenses, rowAdditions, rowNet, rowPaid, rowRemaining, rowChange });
            tblTotals.SizeF = new SizeF(693F, 339.7708F);
            tblTotals.StylePriority.UseFont = false;
            tblTotals.StylePriority.UsePadding = false;
            tblTotals.StylePriority.UseTextAlignment = false;
            tblTotals.TextAlignment = TextAlignment.MiddleCenter;
            //
            // rowTotal
            //
            rowTotal.Cells.AddRange(new XRTableCell[] { lblTotalValue, lblTotalCaption });
            rowTotal.Dpi = 254F;
            rowTotal.Name = UiStrings.ECp();
            rowTotal.Weight = 1D;
            //
            // lblTotalValue
            //
            lblTotalValue.Dpi = 254F;
            lblTotalValue.Multiline = true;
            lblTotalValue.Name = UiStrings.ECQ();
            lblTotalValue.TextAlignment = TextAlignment.MiddleLeft;
            lblTotalValue.Weight = 1.95D;
            //
            // lblTotalCaption
            //
            lblTotalCaption.Dpi = 254F;
            lblTotalCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblTotalCaption.Multiline = true;
            lblTotalCaption.Name = UiStrings.ECq();
            lblTotalCaption.StylePriority.UseFont = false;
            lblTotalCaption.Text = UiStrings.Dcw();
            lblTotalCaption.TextAlignment = TextAlignment.MiddleRight;
            lblTotalCaption.Weight = 0.75D;
            //
            // rowDiscount
            //
            rowDiscount.Cells.AddRange(new XRTableCell[] { lblDiscountValue, lblDiscountCaption });
            rowDiscount.Dpi = 254F;
            rowDiscount.Name = UiStrings.dYz();
            rowDiscount.Weight = 1D;
            //
            // lblDiscountValue
            //
            lblDiscountValue.Dpi = 254F;
            lblDiscountValue.Multiline = true;
            lblDiscountValue.Name = UiStrings.dyB();
            lblDiscountValue.TextAlignment = TextAlignment.MiddleLeft;
            lblDiscountValue.Weight = 1.95D;
            //
            // lblDiscountCaption
            //
            lblDiscountCaption.Dpi = 254F;
            lblDiscountCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblDiscountCaption.Multiline = true;
            lblDiscountCaption.Name = UiStrings.dyA();
            lblDiscountCaption.StylePriority.UseFont = false;
            lblDiscountCaption.Text = UiStrings.acS();
            lblDiscountCaption.TextAlignment = TextAlignment.MiddleRight;
            lblDiscountCaption.Weight = 0.75D;
            //
            // rowTax
            //
            rowTax.Cells.AddRange(new XRTableCell[] { lblTaxValue, lblTaxCaption });
            rowTax.Dpi = 254F;
            rowTax.Name = UiStrings.dyb();
            rowTax.Weight = 1D;
            //
            // lblTaxValue
            //
            lblTaxValue.Dpi = 254F;
            lblTaxValue.Multiline = true;
            lblTaxValue.Name = UiStrings.dyD();
            lblTaxValue.TextAlignment = TextAlignment.MiddleLeft;
            lblTaxValue.Weight = 1.95D;
            //
            // lblTaxCaption
            //
            lblTaxCaption.Dpi = 254F;
            lblTaxCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblTaxCaption.Multiline = true;
            lblTaxCaption.Name = UiStrings.dyC();
            lblTaxCaption.StylePriority.UseFont = false;
            lblTaxCaption.Text = UiStrings.EBX();
            lblTaxCaption.TextAlignment = TextAlignment.MiddleRight;
            lblTaxCaption.Weight = 0.75D;
            //
            // rowExpenses
            //
            rowExpenses.Cells.AddRange(new XRTableCell[] { lblExpensesValue, lblExpensesCaption });
            rowExpenses.Dpi = 254F;
            rowExpenses.Name = UiStrings.dyf();
            rowExpenses.Weight = 1D;
            //
            // lblExpensesValue
            //
            lblExpensesValue.Dpi = 254F;
            lblExpensesValue.Multiline = true;
            lblExpensesValue.Name = UiStrings.dyH();
            lblExpensesValue.TextAlignment = TextAlignment.MiddleLeft;
            lblExpensesValue.Weight = 1.95D;
            //
            // lblExpensesCaption
            //
            lblExpensesCaption.Dpi = 254F;
            lblExpensesCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblExpensesCaption.Multiline = true;
            lblExpensesCaption.Name = UiStrings.dyG();
            lblExpensesCaption.StylePriority.UseFont = false;
            lblExpensesCaption.Text = UiStrings.EBx();
            lblExpensesCaption.TextAlignment = TextAlignment.MiddleRight;
            lblExpensesCaption.Weight = 0.75D;
            //
            // rowAdditions
            //
            rowAdditions.Cells.AddRange(new XRTableCell[] { lblAdditionsValue, lblAdditionsCaption });
            rowAdditions.Dpi = 254F;
            rowAdditions.Name = UiStrings.ECR();
            rowAdditions.Weight = 1D;
            //
            // lblAdditionsValue
            //
            lblAdditionsValue.Dpi = 254F;
            lblAdditionsValue.Multiline = true;
            lblAdditionsValue.Name = UiStrings.ECr();
            lblAdditionsValue.TextAlignment = TextAlignment.MiddleLeft;
            lblAdditionsValue.Weight = 1.95D;
            //
            // lblAdditionsCaption
            //
            lblAdditionsCaption.Dpi = 254F;
            lblAdditionsCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblAdditionsCaption.Multiline = true;
            lblAdditionsCaption.Name = UiStrings.ECS();
            lblAdditionsCaption.StylePriority.UseFont = false;
            lblAdditionsCaption.Text = UiStrings.EBy();
            lblAdditionsCaption.TextAlignment = TextAlignment.MiddleRight;
            lblAdditionsCaption.Weight = 0.75D;
            //
            // rowNet
            //
            rowNet.Cells.AddRange(new XRTableCell[] { lblNetValue, lblNetCaption });
            rowNet.Dpi = 254F;
            rowNet.Name = UiStrings.dyj();
            rowNet.Weight = 1D;
            //
            // lblNetValue
            //
            lblNetValue.Dpi = 254F;
            lblNetValue.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            lblNetValue.Multiline = true;
            lblNetValue.Name = UiStrings.dyL();
            lblNetValue.StylePriority.UseFont = false;
            lblNetValue.TextAlignment = TextAlignment.MiddleLeft;
            lblNetValue.Weight = 1.95D;
            //
            // lblNetCaption
            //
            lblNetCaption.Dpi = 254F;
            lblNetCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            lblNetCaption.Multiline = true;
            lblNetCaption.Name = UiStrings.dyK();
            lblNetCaption.StylePriority.UseFont = false;
            lblNetCaption.Text = UiStrings.EBZ();
            lblNetCaption.TextAlignment = TextAlignment.MiddleRight;
            lblNetCaption.Weight = 0.75D;
            //
            // rowPaid
            //
            rowPaid.Cells.AddRange(new XRTableCell[] { lblPaidValue, lblPaidCaption });
            rowPaid.Dpi = 254F;
            rowPaid.Name = UiStrings.dyl();
            rowPaid.Weight = 1D;
            //
            // lblPaidValue
            //
            lblPaidValue.Dpi = 254F;
            lblPaidValue.Multiline = true;
            lblPaidValue.Name = UiStrings.dyN();
            lblPaidValue.TextAlignment = TextAlignment.MiddleLeft;
            lblPaidValue.Weight = 1.95D;
            //
            // lblPaidCaption
            //
            lblPaidCaption.Dpi = 254F;
            lblPaidCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblPaidCaption.Multiline = true;
            lblPaidCaption.Name = UiStrings.dyM();
            lblPaidCaption.StylePriority.UseFont = false;
            lblPaidCaption.Text = UiStrings.EBz();
            lblPaidCaption.TextAlignment = TextAlignment.MiddleRight;
            lblPaidCaption.Weight = 0.75D;
            //
            // rowRemaining
            //
            rowRemaining.Cells.AddRange(new XRTableCell[] { lblRemainingValue, lblRemainingCaption });
            rowRemaining.Dpi = 254F;
            rowRemaining.Name = UiStrings.dyn();
            rowRemaining.Weight = 1D;
            //
            // lblRemainingValue
            //
            lblRemainingValue.Dpi = 254F;
            lblRemainingValue.Multiline = true;
            lblRemainingValue.Name = UiStrings.dyP();
            lblRemainingValue.TextAlignment = TextAlignment.MiddleLeft;
            lblRemainingValue.Weight = 1.95D;
            //
            // lblRemainingCaption
            //
            lblRemainingCaption.Dpi = 254F;
            lblRemainingCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblRemainingCaption.Multiline = true;
            lblRemainingCaption.Name = UiStrings.dyO();
            lblRemainingCaption.StylePriority.UseFont = false;
            lblRemainingCaption.Text = UiStrings.acT();
            lblRemainingCaption.TextAlignment = TextAlignment.MiddleRight;
            lblRemainingCaption.Weight = 0.75D;
            //
            // rowChange
            //
            rowChange.Cells.AddRange(new XRTableCell[] { lblChangeValue, lblChangeCaption });
            rowChange.Dpi = 254F;
            rowChange.Name = UiStrings.ECs();
            rowChange.Weight = 1D;
            //
            // lblChangeValue
            //
            lblChangeValue.Dpi = 254F;
            lblChangeValue.Multiline = true;
            lblChangeValue.Name = UiStrings.ECT();
            lblChangeValue.TextAlignment = TextAlignment.MiddleLeft;
            lblChangeValue.Weight = 1.95D;
            //
            // lblChangeCaption
            //
            lblChangeCaption.Dpi = 254F;
            lblChangeCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblChangeCaption.Multiline = true;
            lblChangeCaption.Name = UiStrings.ECt();
            lblChangeCaption.StylePriority.UseFont = false;
            lblChangeCaption.Text = UiStrings.EbA();
            lblChangeCaption.TextAlignment = TextAlignment.MiddleRight;
            lblChangeCaption.Weight = 0.75D;
            //
            // lblPaymentSummary
            //
            lblPaymentSummary.Dpi = 254F;
            lblPaymentSummary.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            lblPaymentSummary.LocationFloat = new PointFloat(7F, 383.1873F);
            lblPaymentSummary.Multiline = true;
            lblPaymentSummary.Name = UiStrings.dYw();
            lblPaymentSummary.Padding = new PaddingInfo(5, 5, 0, 0, 254F);
            lblPaymentSummary.RightToLeft = RightToLeft.No;
            lblPaymentSummary.SizeF = new SizeF(693F, 54F);
            lblPaymentSummary.StylePriority.UseFont = false;
            lblPaymentSummary.StylePriority.UseTextAlignment = false;
            lblPaymentSummary.Text = UiStrings.EbN();
            lblPaymentSummary.TextAlignment = TextAlignment.MiddleRight;
            //
            // pnlNotes
            //
            pnlNotes.Controls.AddRange(new XRControl[] { tblNotes });
            pnlNotes.Dpi = 254F;
            pnlNotes.LocationFloat = new PointFloat(7F, 442.1873F);
            pnlNotes.Name = UiStrings.ECU();
            pnlNotes.SizeF = new SizeF(693F, 65F);
            //
            // tblNotes
            //
            tblNotes.Dpi = 254F;
            tblNotes.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            tblNotes.LocationFloat = new PointFloat(0F, 0F);
            tblNotes.Name = UiStrings.ECu();
            tblNotes.Padding = new PaddingInfo(4, 4, 0, 0, 254F);
            tblNotes.RightToLeft = RightToLeft.Yes;
            tblNotes.Rows.AddRange(new XRTableRow[] { rowNotes });
            tblNotes.SizeF = new SizeF(693F, 65F);
            tblNotes.StylePriority.UseFont = false;
            tblNotes.StylePriority.UsePadding = false;
            tblNotes.StylePriority.UseTextAlignment = false;
            tblNotes.TextAlignment = TextAlignment.MiddleCenter;
            //
            // rowNotes
            //
            rowNotes.Cells.AddRange(new XRTableCell[] { lblNotesValue, lblNotesCaption });
            rowNotes.Dpi = 254F;
            rowNotes.Name = UiStrings.ECV();
            rowNotes.Weight = 1D;
            //
            // lblNotesValue
            //
            lblNotesValue.Dpi = 254F;
            lblNotesValue.Multiline = true;
            lblNotesValue.Name = UiStrings.ECv();
            lblNotesValue.TextAlignment = TextAlignment.MiddleLeft;
            lblNotesValue.Weight = 2D;
            //
            // lblNotesCaption
            //
            lblNotesCaption.Dpi = 254F;
            lblNotesCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F, DXFontStyle.Bold);
            lblNotesCaption.Multiline = true;
            lblNotesCaption.Name = UiStrings.ECW();
            lblNotesCaption.StylePriority.UseFont = false;
            lblNotesCaption.Text = UiStrings.ECw();
            lblNotesCaption.TextAlignment = TextAlignment.MiddleRight;
            lblNotesCaption.Weight = 0.58D;
            //
            // RptRestaurantInvoice80mmProfessional
            //
            Bands.AddRange(new Band[] { TopMargin, BottomMargin, Detail, ReportHeader, ReportFooter });
            BorderColor = Color.DarkGray;
            Dpi = 254F;
            Font = new DXFont(UiStrings.DefaultFontFamily(), 9F);
            Margins = new DXMargins(34F, 13F, 12F, 238F);
            PageHeight = 1422;
            PageWidth = 790;
            PaperKind = DXPaperKind.Custom;
            PrinterName = UiStrings.acq();
            ReportUnit = ReportUnit.TenthsOfAMillimeter;
            RightToLeftLayout = RightToLeftLayout.Yes;
            RollPaper = true;
            ShowPrintMarginsWarning = false;
            SnapGridSize = 25F;
            Version = UiStrings.wm();
            xrWatermark1.Id = UiStrings.wN();
            Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] { xrWatermark1 });
            ((ISupportInitialize)tblDetails).EndInit();
            ((ISupportInitialize)tblAccName).EndInit();
            ((ISupportInitialize)tblMeta).EndInit();
            ((ISupportInitialize)tblTable).EndInit();
            ((ISupportInitialize)tblDelivery).EndInit();
            ((ISupportInitialize)tblColumnsHeader).EndInit();
            ((ISupportInitialize)tblTotals).EndInit();
            ((ISupportInitialize)tblNotes).EndInit();
            ((ISupportInitialize)this).EndInit();
        }
    }
}
