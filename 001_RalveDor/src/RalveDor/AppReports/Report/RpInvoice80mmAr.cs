/*
 * Builds a right-to-left 80 mm roll-paper invoice with DevExpress and fills it from an invoice
 * context plus a details DataTable. BindData runs a fixed sequence. It turns the raw item rows
 * into four formatted text columns, fills the header and meta cells, and rebuilds the totals table
 * so it holds only the rows that should print. It then fills the footer contact labels and applies
 * the appearance options: logo, return policy, contact panel, system footer, and barcode as QR or
 * Code128. Last, it stacks the visible footer controls vertically and generates the document. Most
 * text is found through FirstNonEmpty fallback chains that try context properties, the table's
 * ExtendedProperties and then the first usable row. The overloads that take a
 * RestInvoicePrintContext convert it to an InvoicePrintContext and reuse the same path.
 */
using App;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// The whole layout uses Dpi 254 with ReportUnit TenthsOfAMillimeter, so every size and
    /// coordinate in this class is in tenths of a millimetre.
    /// </summary>
    public class RpInvoice80mmAr : DevExpress.XtraReports.UI.XtraReport
    {
        /// <summary>
        /// Height given to each visible totals row when the footer is stacked. For example, four
        /// rows make the totals table 4 × 42 = 168 units tall.
        /// </summary>
        private const float TotalRowHeight = 42f;

        /// <summary>
        /// Built once per process from the culture name that UiStrings returns. It is used only to
        /// format the invoice date in the header.
        /// </summary>
        private static readonly CultureInfo ReportCulture = new CultureInfo(UiStrings.ReportCultureName());

        private System.ComponentModel.IContainer components;
        private TopMarginBand TopMargin;
        private BottomMarginBand BottomMargin;
        private DetailBand Detail;
        private ReportHeaderBand ReportHeader;
        private ReportFooterBand ReportFooter;
        private XRPictureBox picLogo;
        private XRLabel lblCompanyName;
        private XRLabel lblInvoiceTitle;
        private XRLine lineTitleLeft;
        private XRLine lineTitleRight;
        private XRTable tblMeta;
        private XRTableRow rowMeta1;
        private XRTableCell lblPosNoCaption;
        private XRTableCell lblInvoiceNoValue;
        private XRTableCell lblDateCaption;
        private XRTableCell lblDateValue;
        private XRTableRow rowMeta2;
        private XRTableCell lblInvoiceNoCaption;
        private XRTableCell lblCashierCaption;
        private XRTableCell lblCashierValue;
        private XRTable tblColumnsHeader;
        private XRTableRow rowColumnsHeader;
        private XRTableCell hItem;
        private XRTableCell hQty;
        private XRTableCell hPrice;
        private XRTableCell hTotal;
        private XRTable tblDetails;
        private XRTableRow rowDetail;
        private XRTableCell cellItemName;
        private XRTableCell cellQty;
        private XRTableCell cellPrice;
        private XRTableCell cellLineTotal;
        private XRTable tblTotals;
        private XRTableRow rowTotalBeforeDiscount;
        private XRTableCell lblTotalBeforeDiscountCaption;
        private XRTableCell lblTotalBeforeDiscountCurrency;
        private XRTableCell lblTotalBeforeDiscountValue;
        private XRTableRow rowDiscount;
        private XRTableCell lblDiscountCaption;
        private XRTableCell lblDiscountCurrency;
        private XRTableCell lblDiscountValue;
        private XRTableRow rowTax;
        private XRTableCell lblTaxCaption;
        private XRTableCell lblTaxCurrency;
        private XRTableCell lblTaxValue;
        private XRTableRow rowWithholding;
        private XRTableCell lblWithholdingCaption;
        private XRTableCell lblWithholdingCurrency;
        private XRTableCell lblWithholdingValue;
        private XRTableRow rowExpenses;
        private XRTableCell lblExpensesCaption;
        private XRTableCell lblExpensesCurrency;
        private XRTableCell lblExpensesValue;
        private XRTableRow rowExtra;
        private XRTableCell lblExtraCaption;
        private XRTableCell lblExtraCurrency;
        private XRTableCell lblExtraValue;
        private XRTableRow rowNet;
        private XRTableCell lblNetCaption;
        private XRTableCell lblNetCurrency;
        private XRTableCell lblNetValue;
        private XRTableRow rowPaid;
        private XRTableCell lblPaidCaption;
        private XRTableCell lblPaidCurrency;
        private XRTableCell lblPaidValue;
        private XRTableRow rowRemaining;
        private XRTableCell lblRemainingCaption;
        private XRTableCell lblRemainingCurrency;
        private XRTableCell lblRemainingValue;
        private XRTableRow rowGrandTotal;
        private XRTableCell lblGrandTotalCaption;
        private XRTableCell lblGrandTotalCurrency;
        private XRTableCell lblGrandTotalValue;
        private XRPanel pnlReturnPolicy;
        private XRLabel lblPolicyTitle;
        private XRLabel lblPolicyText;
        private XRLabel lblThanks;
        private XRPanel pnlContact;
        private XRLabel lblCompanyAddress;
        private XRLabel lblCompanyPhones;
        private XRLabel lblCompanyEmail;
        private XRBarCode xrBarCodeInvoice;
        private XRLabel lblSystem;
        /// <summary>
        /// The second cell of the second meta row. BindHeaderValues writes the combined payment
        /// method and sale-mode line here.
        /// </summary>
        private XRTableCell PaymentSummary;
        private XRTableCell lblPaymentSummary;

        /// <summary>
        /// Original barcode X, width and height, captured on the first ApplyAppearanceOptions call.
        /// The value -1 means nothing has been captured yet. Because the QR branch shrinks and
        /// moves the control, these values let the Code128 branch restore the designer geometry if
        /// the same report instance is bound again.
        /// </summary>
        private float _initialBarCodeX = -1f;
        private float _initialBarCodeWidth = -1f;
        private float _initialBarCodeHeight = -1f;

        /// <summary>
        /// After the designer controls exist, BindInvoiceChrome fills company texts and the logo
        /// from the application settings, so the report already shows sensible values before
        /// BindData supplies a context.
        /// </summary>
        public RpInvoice80mmAr()
        {
            InitializeComponent();
            BindInvoiceChrome();
        }

        /// <summary>مسار الطباعة الأساسي: تفاصيل + سياق الفاتورة.</summary>
        public void BindData(DataTable details, InvoicePrintContext context)
        {
            // A null context becomes an empty one, so every later step can read its properties
            // without null checks.
            context ??= new InvoicePrintContext();
            // Appearance options missing from the context are loaded from the stored options.
            // Because this assigns to the context, the steps below all see the same options
            // object.
            context.AppearanceOptions ??= MelroliaInvoicePrintAppearanceStore.Load();
            // The options decide which item-name columns are preferred and whether line notes and
            // line discounts are appended. That is why they are passed into the normalization of
            // the rows.
            var normalizedDetails = EnsureDetailsSchema(details, context.AppearanceOptions);
            ResetDocumentLayout();
            // The header and totals get the original details table, not the normalized one. They
            // read ExtendedProperties and raw columns such as sale mode, table number or previous
            // balance, and the normalized table has only the four display columns.
            BindHeaderValues(context, details);
            BindTotalsAndPolicy(context, details);
            BindFooterValues(context);
            // The detail cells are expression-bound to the normalized columns, so the data source
            // must be the rebuilt table.
            DataSource = normalizedDetails;
            // This runs after the header and totals so it has the last word on logo visibility. It
            // must also run before FinalizeReportLayout, which positions only the panels that are
            // visible by then.
            ApplyAppearanceOptions(context.AppearanceOptions, context);
            FinalizeReportLayout();
            // Generates the pages right away. Any change made to controls after this call is not
            // reflected until CreateDocument runs again.
            CreateDocument();
        }

        /// <summary>
        /// Alias of BindData with identical behaviour.
        /// </summary>
        public void LoadInvoiceData(DataTable details, InvoicePrintContext context)
        {
            BindData(details, context);
        }

        /// <summary>متوافق مع أي كود قديم يمرّر سياق المطعم.</summary>
        public void BindData(DataTable details, RestInvoicePrintContext context)
        {
            // The legacy context is mapped field by field, with derived totals, before the main
            // binding path runs.
            BindData(details, ToInvoicePrintContext(context));
        }

        /// <summary>متوافق مع أي كود قديم يمرّر سياق المطعم.</summary>
        public void LoadInvoiceData(DataTable details, RestInvoicePrintContext context)
        {
            // Overload resolution picks the RestInvoicePrintContext BindData, which converts the
            // context and then binds.
            BindData(details, context);
        }

        /// <summary>
        /// Seeds the labels from the application settings. The whole body sits inside one try
        /// block, so an exception from the settings or the logo source hides the logo and keeps
        /// whatever texts were already assigned.
        /// </summary>
        private void BindInvoiceChrome()
        {
            try
            {
                // FirstNonEmpty returns a trimmed value. A blank or missing setting falls through
                // to the empty string.
                lblCompanyName.Text = FirstNonEmpty(AppSettings2.Default?.ComName, string.Empty);
                lblInvoiceTitle.Text = UiStrings.DefaultInvoiceTitle();
                lblCompanyAddress.Text = FirstNonEmpty(AppSettings2.Default?.ComAddress, string.Empty);
                lblCompanyPhones.Text = FirstNonEmpty(AppSettings2.Default?.ComPhone, string.Empty);
                lblCompanyEmail.Text = string.Empty;
                lblSystem.Text = UiStrings.SystemFooterText();

                var company = new CompanyInfo();
                picLogo.Image = MelroliaCompanyIdentity.Logo();
                // Shows the logo only when an image was actually returned.
                picLogo.Visible = picLogo.Image != null;
            }
            catch (System.Exception)
            {
                picLogo.Visible = false;
            }
        }

        /// <summary>
        /// Fills the header and meta table. Each value prefers the context and falls back to the
        /// application settings or to a marker text.
        /// </summary>
        private void BindHeaderValues(InvoicePrintContext context, DataTable details = null)
        {
            // A company name in the context replaces the one set by BindInvoiceChrome. A blank one
            // keeps the settings value.
            lblCompanyName.Text = FirstNonEmpty(context.CompanyName, AppSettings2.Default?.ComName, string.Empty);
            lblInvoiceTitle.Text = ResolveInvoiceHeadingText(context, details);
            lblInvoiceNoValue.Text = BuildInvoiceReference(context);
            PaymentSummary.Text = BuildPaymentSummaryLine(context, details);
            // DateTime.MinValue, which is the default of an unset date, is replaced by the current
            // time before it is formatted with the report culture.
            lblDateValue.Text = (context.InvoiceDate == DateTime.MinValue ? DateTime.Now : context.InvoiceDate)
                .ToString(UiStrings.DateTimeFormat(), ReportCulture);
            // Cashier name is tried first, then user name, then the current user from the
            // settings, then the empty marker.
            lblCashierValue.Text = FirstNonEmpty(context.CashierName, context.UserName,
                AppSettings2.Default?.CurrUserFullName, UiStrings.EmptyMarker());

            // With no appearance options the logo is allowed. ApplyAppearanceOptions can still
            // hide it later.
            bool allowLogo = context.AppearanceOptions == null || context.AppearanceOptions.ShowLogo;
            // A logo in the context replaces the image loaded in the constructor. With no context
            // logo, the constructor image is kept and shown only if one exists.
            if (context.CompanyLogo != null)
            {
                picLogo.Image = context.CompanyLogo;
                picLogo.Visible = allowLogo;
            }
            else
            {
                picLogo.Visible = allowLogo && picLogo.Image != null;
            }

            // Sets the same contact texts that BindFooterValues sets again with the same
            // fallbacks.
            lblCompanyAddress.Text = FirstNonEmpty(context.CompanyAddress, AppSettings2.Default?.ComAddress, string.Empty);
            lblCompanyPhones.Text = FirstNonEmpty(context.CompanyPhone, AppSettings2.Default?.ComPhone, string.Empty);
            lblCompanyEmail.Text = FirstNonEmpty(context.CompanyEmail, string.Empty);
        }

        /// <summary>
        /// Computes the invoice totals, deciding for each one whether it prints, and rebuilds
        /// tblTotals in a fixed order. A context amount of exactly zero counts as "not supplied"
        /// and is derived instead.
        /// </summary>
        private void BindTotalsAndPolicy(InvoicePrintContext context, DataTable details = null)
        {
            // These defaults matter only when this method is reached with a context that has not
            // passed through BindData's own null handling.
            context ??= new InvoicePrintContext();
            context.AppearanceOptions ??= MelroliaInvoicePrintAppearanceOptions.Defaults();
            // The currency caption is preferred, then the symbol, then the name, then the default
            // currency name. The result fills the currency cell of every totals row.
            var currency = FirstNonEmpty(context.CurrencyCaption, context.CurrencySymbol, context.CurrencyName,
                UiStrings.DefaultCurrencyName());

            // A negative plan discount is clamped to zero so it cannot raise the total.
            var planDiscount = Math.Max(0m, context.PlanDiscountTotal);
            var totalDiscount = context.InvoiceDiscount + context.LineDiscountTotal + planDiscount;
            // The plan discount is added to the gross total and also counted in totalDiscount, so
            // the derived net is not changed by it. Example: TotalBeforeDiscount 100,
            // InvoiceDiscount 10, plan 5 gives totalBeforeDiscount 105, totalDiscount 15 and net
            // 90.
            var totalBeforeDiscount = (context.TotalBeforeDiscount != 0m ? context.TotalBeforeDiscount : ResolveTotalBeforeDiscount(context)) + planDiscount;
            // Derived net = gross − discounts + tax + expenses + extra, clamped at zero. It is
            // used only when the context net is zero.
            var net = context.NetAmount != 0m
                ? context.NetAmount
                : Math.Max(0m, totalBeforeDiscount - totalDiscount + context.TaxAmount + context.ExpensesAmount + context.ExtraAmount);
            var grandTotal = context.GrandTotal != 0m ? context.GrandTotal : net;
            // Remaining is grand total minus withholding and paid, clamped at zero. Example: grand
            // 90, withholding 0 and paid 50 give 40. A context value of exactly zero is always
            // recomputed this way.
            var remaining = context.RemainingAmount != 0m ? context.RemainingAmount : Math.Max(0m, grandTotal - context.WithholdingAmount - context.PaidAmount);
            // Sale mode 3 forces the expenses row to show when it has an amount, even if the
            // options hide expenses, and switches its caption to the packaging text.
            var forceTakeAwayExpenses = context.SaleModeID == 3;
            // Each optional row needs its option switch and a non-zero amount. Withholding and
            // paid have no option switch and print whenever they are non-zero.
            var showInvoiceDiscount = context.AppearanceOptions.ShowInvoiceDiscount && HasAmount(totalDiscount);
            var showTax = context.AppearanceOptions.ShowTax && HasAmount(context.TaxAmount);
            var showWithholding = HasAmount(context.WithholdingAmount);
            var showExpenses = (context.AppearanceOptions.ShowExpenses || forceTakeAwayExpenses) && HasAmount(context.ExpensesAmount);
            var showExtra = context.AppearanceOptions.ShowExtra && HasAmount(context.ExtraAmount);
            var showNet = context.AppearanceOptions.ShowNet && HasAmount(net);
            var showPaid = HasAmount(context.PaidAmount);
            var showRemaining = context.AppearanceOptions.ShowRemaining && HasAmount(remaining);
            // The gross row is suppressed when it would only repeat the grand total. Example:
            // gross 90, grand 90 and no discount, tax, withholding, expenses, extra or net row
            // leaves it hidden. Gross 105 against grand 90 shows it.
            var showTotalBeforeDiscount = HasAmount(totalBeforeDiscount)
                && (showInvoiceDiscount || showTax || showWithholding || showExpenses || showExtra || showNet || !AmountsEqual(totalBeforeDiscount, grandTotal));

            // Removes the designer rows. AddDynamicTotalRow re-adds only the rows being shown, so
            // the row count after this method equals the number of visible rows. The print order
            // below puts withholding after net, which differs from the designer order.
            tblTotals.Rows.Clear();

            AddDynamicTotalRow(rowTotalBeforeDiscount, lblTotalBeforeDiscountCaption, lblTotalBeforeDiscountCurrency, lblTotalBeforeDiscountValue,
                UiStrings.TotalBeforeDiscountCaption(), currency, totalBeforeDiscount, showTotalBeforeDiscount, false);
            AddDynamicTotalRow(rowDiscount, lblDiscountCaption, lblDiscountCurrency, lblDiscountValue,
                UiStrings.ItemNameHeader(), currency, totalDiscount, showInvoiceDiscount, false);
            AddDynamicTotalRow(rowTax, lblTaxCaption, lblTaxCurrency, lblTaxValue,
                UiStrings.TaxCaption(), currency, context.TaxAmount, showTax, false);
            AddDynamicTotalRow(rowExpenses, lblExpensesCaption, lblExpensesCurrency, lblExpensesValue,
                forceTakeAwayExpenses
                    ? UiStrings.PackagingExpensesCaption()
                    : UiStrings.ExpensesCaption(),
                currency, context.ExpensesAmount, showExpenses, false);
            AddDynamicTotalRow(rowExtra, lblExtraCaption, lblExtraCurrency, lblExtraValue,
                UiStrings.ExtraCaption(), currency, context.ExtraAmount, showExtra, false);
            AddDynamicTotalRow(rowNet, lblNetCaption, lblNetCurrency, lblNetValue,
                UiStrings.NetCaption(), currency, net, showNet, false);
            AddDynamicTotalRow(rowWithholding, lblWithholdingCaption, lblWithholdingCurrency, lblWithholdingValue,
                UiStrings.WithholdingCaption(), currency, context.WithholdingAmount, showWithholding, false);
            AddDynamicTotalRow(rowPaid, lblPaidCaption, lblPaidCurrency, lblPaidValue,
                UiStrings.PaidCaption(), currency, context.PaidAmount, showPaid, false);
            AddDynamicTotalRow(rowRemaining, lblRemainingCaption, lblRemainingCurrency, lblRemainingValue,
                UiStrings.RemainingCaption(), currency, remaining, showRemaining, false);
            // The grand total row is always added, with emphasized fonts, whatever the amounts
            // are.
            AddDynamicTotalRow(rowGrandTotal, lblGrandTotalCaption, lblGrandTotalCurrency, lblGrandTotalValue,
                UiStrings.GrandTotalCaption(), currency, grandTotal, true, true);

            // Previous balance rows are extra rows built on the grand-total cell layout, not
            // designer rows. The accumulated balance adds this invoice's remaining amount.
            // Example: previous 200 plus remaining 40 prints 240.
            if (context.AppearanceOptions.ShowPreviousBalance
                && TryResolvePreviousBalance(context, details, out var previousBalance))
            {
                AddTotalRow(UiStrings.PreviousBalanceCaption(), currency, previousBalance, false);
                AddTotalRow(UiStrings.AccumulatedBalanceCaption(), currency, previousBalance + remaining, true);
            }
        }

        /// <summary>
        /// Sets the system footer and contact label texts. AdjustFooterLayout later hides any
        /// contact label whose text is blank.
        /// </summary>
        private void BindFooterValues(InvoicePrintContext context)
        {
            lblSystem.Text = UiStrings.SystemFooterText();

            var companyAddress = FirstNonEmpty(context.CompanyAddress, AppSettings2.Default?.ComAddress, string.Empty);
            var companyPhones = FirstNonEmpty(context.CompanyPhone, AppSettings2.Default?.ComPhone, string.Empty);
            var companyEmail = FirstNonEmpty(context.CompanyEmail, string.Empty);

            lblCompanyAddress.Text = companyAddress;
            lblCompanyPhones.Text = companyPhones;
            lblCompanyEmail.Text = companyEmail;
        }

        /// <summary>
        /// Applies the print options to controls that were already bound and sets up the barcode.
        /// It runs before layout so that visibility flags are final when the footer is stacked.
        /// </summary>
        private void ApplyAppearanceOptions(MelroliaInvoicePrintAppearanceOptions options, InvoicePrintContext context)
        {
            options ??= MelroliaInvoicePrintAppearanceOptions.Defaults();

            // This can only hide the logo. Whether it shows is decided by BindHeaderValues.
            if (!options.ShowLogo)
            {
                picLogo.Visible = false;
            }

            // The policy text is requested only when the option is on. The panel's visibility
            // follows the text length, so an empty policy text also hides the panel.
            var policy = options.ShowReturnPolicy ? MelroliaInvoicePrintAppearanceOptions.ReturnPolicyText(false) : string.Empty;
            lblPolicyText.Text = policy;
            pnlReturnPolicy.Visible = policy.Length > 0;

            pnlContact.Visible = options.ShowContactInfo;
            lblSystem.Visible = options.ShowMelroliaFooter;

            // Geometry is captured once, on the first call, before the QR branch changes the size.
            // Later calls find a positive width and leave the stored values alone.
            if (_initialBarCodeWidth <= 0f && xrBarCodeInvoice != null)
            {
                _initialBarCodeX = xrBarCodeInvoice.LocationFloat.X;
                _initialBarCodeWidth = xrBarCodeInvoice.WidthF;
                _initialBarCodeHeight = xrBarCodeInvoice.HeightF;
            }

            // The barcode content is the explicit barcode value, then the context's resolved
            // barcode value, then the invoice code, then the reference. The first non-blank one is
            // used, trimmed.
            var barcodeValue = FirstNonEmpty(
                context.BarcodeValue,
                context.ResolveBarcodeValue(),
                context.InvoiceCode,
                context.InvoiceReference);

            // The mode comparisons ignore case. Mode "none" suppresses the barcode even when
            // ShowBarcode is on.
            var isNoBarcode = string.Equals(options.BarcodeMode, UiStrings.BarcodeModeNone(), StringComparison.OrdinalIgnoreCase);
            // A blank barcode value also hides the control, since an empty symbol cannot be
            // encoded.
            var shouldShowBarcode = options.ShowBarcode && !isNoBarcode && !string.IsNullOrWhiteSpace(barcodeValue);
            xrBarCodeInvoice.Text = barcodeValue;
            xrBarCodeInvoice.Visible = shouldShowBarcode;

            if (shouldShowBarcode)
            {
                // Two mode names select QR. Any other non-none mode falls to Code128.
                var isQr = string.Equals(options.BarcodeMode, UiStrings.BarcodeModeQr(), StringComparison.OrdinalIgnoreCase)
                           || string.Equals(options.BarcodeMode, UiStrings.BarcodeModeQrAlt(), StringComparison.OrdinalIgnoreCase);
                // The scale converts the fixed QR size of 22 into report units for the current
                // ReportUnit.
                var pointsPerReportTenth = SettingsService.Printing.GetUnitScale(ReportUnit);
                if (isQr)
                {
                    // The QR is square, with side 22 × scale.
                    var qrSize = 22f * pointsPerReportTenth;
                    // With captured geometry, X + X + width is a span whose midpoint is the
                    // original barcode's centre, so halving it after subtracting qrSize centres
                    // the QR there. Example: X 270 and width 200 give 740, and a QR of side s
                    // lands at 370 − s/2. Without captured geometry it centres within the page
                    // width minus the margins (790 − 34 − 13 = 743).
                    var printableWidth = _initialBarCodeWidth > 0f
                        ? _initialBarCodeX + _initialBarCodeX + _initialBarCodeWidth
                        : PageWidth - Margins.Left - Margins.Right;
                    // Byte compaction with the lowest error correction and automatic version lets
                    // the symbol grow with the content length.
                    xrBarCodeInvoice.Symbology = new QRCodeGenerator
                    {
                        CompactionMode = QRCodeCompactionMode.Byte,
                        ErrorCorrectionLevel = QRCodeErrorCorrectionLevel.L,
                        Version = QRCodeVersion.AutoVersion
                    };
                    xrBarCodeInvoice.AutoModule = true;
                    xrBarCodeInvoice.ShowText = false;
                    xrBarCodeInvoice.SizeF = new SizeF(qrSize, qrSize);
                    xrBarCodeInvoice.LocationFloat = new PointFloat(
                        Math.Max(0f, (printableWidth - qrSize) / 2f),
                        xrBarCodeInvoice.LocationFloat.Y);
                }
                else
                {
                    // Code128 with the automatic charset prints the value as text below the bars.
                    xrBarCodeInvoice.Symbology = new Code128Generator
                    {
                        CharacterSet = Code128Charset.CharsetAuto
                    };
                    xrBarCodeInvoice.AutoModule = true;
                    xrBarCodeInvoice.ShowText = true;
                    // Restores the designer size and X, which an earlier QR binding on the same
                    // instance may have changed.
                    if (_initialBarCodeWidth > 0f)
                    {
                        xrBarCodeInvoice.SizeF = new SizeF(_initialBarCodeWidth, _initialBarCodeHeight);
                        xrBarCodeInvoice.LocationFloat = new PointFloat(
                            _initialBarCodeX,
                            xrBarCodeInvoice.LocationFloat.Y);
                    }
                }
            }
        }

        /// <summary>
        /// Stacks the footer blocks top to bottom from y = 10, with gaps of 18, 18, 10, 8 and 8
        /// after the totals, policy, contact, barcode and system label. Hidden blocks are skipped
        /// without leaving space. Example: five totals rows give height 210 and a next y of 10 +
        /// 210 + 18 = 238.
        /// </summary>
        private void FinalizeReportLayout()
        {
            // Runs first so that pnlContact.HeightF already reflects its visible labels when it is
            // added to the running y.
            AdjustFooterLayout();

            var totalsY = 10f;
            tblTotals.LocationFloat = new PointFloat(tblTotals.LocationFloat.X, totalsY);
            // Row count × 42 with a floor of one row, so the table never collapses to zero height.
            tblTotals.HeightF = Math.Max(TotalRowHeight, GetVisibleTotalRowCount() * TotalRowHeight);
            totalsY += tblTotals.HeightF + 18f;

            if (pnlReturnPolicy.Visible)
            {
                pnlReturnPolicy.LocationFloat = new PointFloat(pnlReturnPolicy.LocationFloat.X, totalsY);
                totalsY += pnlReturnPolicy.HeightF + 18f;
            }

            if (pnlContact.Visible)
            {
                pnlContact.LocationFloat = new PointFloat(pnlContact.LocationFloat.X, totalsY);
                totalsY += pnlContact.HeightF + 10f;
            }

            // Only Y changes here. X was already chosen by ApplyAppearanceOptions, either centred
            // for QR or restored for Code128.
            if (xrBarCodeInvoice.Visible)
            {
                xrBarCodeInvoice.LocationFloat = new PointFloat(xrBarCodeInvoice.LocationFloat.X, totalsY);
                totalsY += xrBarCodeInvoice.HeightF + 8f;
            }

            if (lblSystem.Visible)
            {
                lblSystem.LocationFloat = new PointFloat(lblSystem.LocationFloat.X, totalsY);
                totalsY += lblSystem.HeightF + 8f;
            }

            // The footer band takes the stacked height, with 120 as the minimum.
            ReportFooter.HeightF = Math.Max(totalsY, 120f);
        }

        /// <summary>
        /// Re-flows the contact panel only when it is visible. The thanks label is pinned at y 12
        /// and the contact labels follow with 4-unit gaps.
        /// </summary>
        private void AdjustFooterLayout()
        {
            if (!pnlContact.Visible)
            {
                return;
            }

            var contactY = 12f;
            lblThanks.LocationFloat = new PointFloat(8f, contactY);
            lblThanks.Visible = true;
            contactY += lblThanks.HeightF + 8f;

            PlaceContactLabel(lblCompanyAddress, ref contactY);
            PlaceContactLabel(lblCompanyPhones, ref contactY);
            PlaceContactLabel(lblCompanyEmail, ref contactY);

            // Panel height is the content bottom plus 8, but at least 70. Example: thanks height
            // 50.29 gives 12 + 50.29 + 8 = 70.29. With only the address (40.58) after it, the
            // bottom is 114.87 and the panel height is 122.87.
            pnlContact.HeightF = Math.Max(70f, contactY + 8f);
        }

        /// <summary>
        /// Shows and places the label only when its text is non-blank, and advances y by its height
        /// plus 4. Blank labels are hidden and leave no gap because y is not advanced.
        /// </summary>
        private static void PlaceContactLabel(XRLabel label, ref float y)
        {
            if (label == null)
            {
                return;
            }

            var hasText = !string.IsNullOrWhiteSpace(label.Text);
            label.Visible = hasText;
            if (!hasText)
            {
                return;
            }

            label.LocationFloat = new PointFloat(8f, y);
            y += label.HeightF + 4f;
        }

        /// <summary>
        /// Uses the rows currently in tblTotals, which BindTotalsAndPolicy leaves as exactly the
        /// printed rows. It returns at least 1, and also 1 when the table or its rows are null.
        /// </summary>
        private int GetVisibleTotalRowCount()
        {
        int visibleRows = 1;
        int? rowCount = tblTotals?.Rows?.Count;
        return Math.Max(visibleRows, rowCount.GetValueOrDefault());
        }

        /// <summary>
        /// Maps the legacy context onto InvoicePrintContext. Strings are null-coalesced to empty,
        /// and zero or non-positive numbers are turned into derived or empty values.
        /// </summary>
        private static InvoicePrintContext ToInvoicePrintContext(RestInvoicePrintContext restContext)
        {
            restContext ??= new RestInvoicePrintContext();
            // A positive Net is taken as is. Otherwise net is Total − Discount + tax + expenses +
            // additions, clamped at zero.
            var net = restContext.Net > 0m
                ? restContext.Net
                : Math.Max(0m, restContext.Total - restContext.Discount + restContext.TaxDocument + restContext.ExpensesDocument + restContext.AdditionsDocument);

            // When Total is not positive, TotalBeforeDiscount is derived backwards from net.
            // Example: net 90, discount 10, tax 5 gives 90 + 10 − 5 = 95. NetAmount and GrandTotal
            // both receive net. The reference and daily order number become text only when
            // positive. PayTypeName joins each split with a positive amount as method, separator
            // and formatted amount, and a blank method gets the DefaultCustomerName text. With no
            // splits, that same text is the whole value.
            return new InvoicePrintContext
            {
                InvoiceID = restContext.InvoiceID,
                InvoiceReference = restContext.InvoiceRef > 0 ? restContext.InvoiceRef.ToString(CultureInfo.InvariantCulture) : string.Empty,
                InvoiceCode = restContext.InvoiceCode ?? string.Empty,
                InvoiceDate = restContext.InvoiceDate > DateTime.MinValue ? restContext.InvoiceDate : DateTime.Now,
                PosNo = restContext.DailyOrderNo.HasValue && restContext.DailyOrderNo.Value > 0
                    ? restContext.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture)
                    : string.Empty,
                CashierName = restContext.CashierName ?? string.Empty,
                CompanyName = restContext.CompanyName ?? string.Empty,
                CompanyAddress = restContext.CompanyAddress ?? string.Empty,
                CompanyPhone = restContext.CompanyPhone ?? string.Empty,
                CompanyLogo = restContext.CompanyLogo,
                CustomerName = restContext.CustomerName ?? string.Empty,
                CustomerPhone = restContext.CustomerPhone ?? string.Empty,
                CustomerAddress = restContext.CustomerAddress ?? string.Empty,
                TotalBeforeDiscount = restContext.Total > 0m ? restContext.Total : Math.Max(0m, net + restContext.Discount - restContext.TaxDocument - restContext.ExpensesDocument - restContext.AdditionsDocument),
                InvoiceDiscount = restContext.Discount,
                TaxAmount = restContext.TaxDocument,
                ExpensesAmount = restContext.ExpensesDocument,
                ExtraAmount = restContext.AdditionsDocument,
                PaidAmount = restContext.Paid,
                RemainingAmount = restContext.Remaining,
                NetAmount = net,
                GrandTotal = net,
                CurrencyName = FirstNonEmpty(restContext.InvoiceCurrencyName, restContext.InvoiceCurrencySymbol,
                    UiStrings.DefaultCurrencyName()),
                CurrencySymbol = FirstNonEmpty(restContext.InvoiceCurrencySymbol, restContext.InvoiceCurrencyName, UiStrings.DefaultCurrencyName()),
                SaleModeID = (int)restContext.SaleMode,
                SaleModeNameAr = RestInvoiceSaleModeHelper.ToArabic(restContext.SaleMode),
                SaleModeNameEn = RestInvoiceSaleModeHelper.ToEnglish(restContext.SaleMode),
                SaleModeNameTr = RestInvoiceSaleModeHelper.ToTurkish(restContext.SaleMode),
                OrderTypeNameAr = FirstNonEmpty(restContext.OrderTypeNameAr, RestInvoiceSaleModeHelper.ToArabic(restContext.SaleMode)),
                OrderTypeNameEn = FirstNonEmpty(restContext.OrderTypeNameEn, RestInvoiceSaleModeHelper.ToEnglish(restContext.SaleMode)),
                OrderTypeNameTr = FirstNonEmpty(restContext.OrderTypeNameTr, RestInvoiceSaleModeHelper.ToTurkish(restContext.SaleMode)),
                TableNo = restContext.TableNo ?? string.Empty,
                DailyOrderNo = restContext.DailyOrderNo,
                OrderCustomerName = restContext.OrderCustomerName ?? string.Empty,
                OrderCustomerPhone = restContext.OrderCustomerPhone ?? string.Empty,
                OrderCustomerAddress = restContext.OrderCustomerAddress ?? string.Empty,
                OrderNotes = restContext.Notes ?? string.Empty,
                InvoiceNote = restContext.Notes ?? string.Empty,
                PayTypeName = restContext.PaymentSplits != null && restContext.PaymentSplits.Count > 0
                    ? string.Join(UiStrings.PaymentSplitSeparator(), restContext.PaymentSplits
                        .Where(x => x != null && x.Amount > 0)
                        .Select(x => FirstNonEmpty(x.PayMethod, UiStrings.DefaultCustomerName()) + UiStrings.AmountSeparator() + FormatAmount(x.Amount)))
                    : UiStrings.DefaultCustomerName()
            };
        }

        /// <summary>
        /// Lets the detail band and every table row and cell in it grow and wrap. Item text can
        /// carry extra lines for notes and line discounts, and would be clipped at the fixed
        /// 50-unit row height without this.
        /// </summary>
        private void ResetDocumentLayout()
        {
            if (Detail == null)
            {
                return;
            }

            Detail.CanGrow = true;

            foreach (var table in Detail.Controls.OfType<DevExpress.XtraReports.UI.XRTable>())
            {
                table.CanGrow = true;
                foreach (XRTableRow row in table.Rows)
                {
                    row.CanGrow = true;
                    foreach (XRTableCell cell in row.Cells)
                    {
                        cell.CanGrow = true;
                        cell.Multiline = true;
                        cell.WordWrap = true;
                    }
                }
            }
        }

        /// <summary>
        /// Appends an extra totals row copied from the grand-total row's cell layout. The cell
        /// count, widths, borders and alignment follow that row. It returns silently when the table
        /// or the template row is missing.
        /// </summary>
        private void AddTotalRow(string caption, string currency, decimal value, bool emphasize)
        {
            if (tblTotals == null || rowGrandTotal == null)
            {
                return;
            }

            var row = new XRTableRow
            {
                Weight = 1
            };

            for (var index = 0; index < rowGrandTotal.Cells.Count; index++)
            {
                var sourceCell = rowGrandTotal.Cells[index];
                var cell = new XRTableCell
                {
                    Weight = sourceCell.Weight,
                    WidthF = sourceCell.WidthF,
                    TextAlignment = sourceCell.TextAlignment,
                    Borders = sourceCell.Borders,
                    BorderColor = sourceCell.BorderColor,
                    BorderDashStyle = sourceCell.BorderDashStyle,
                    BorderWidth = sourceCell.BorderWidth,
                    Padding = sourceCell.Padding,
                    Font = new DXFont(UiStrings.DefaultFontFamily(), emphasize ? 10.5f : 9.5f, emphasize ? DXFontStyle.Bold : DXFontStyle.Regular)
                };

                // The cells are told apart by reference against the grand-total cells. Any other
                // cell in the template row is left empty.
                if (sourceCell == lblGrandTotalCaption)
                {
                    cell.Text = caption;
                }
                else if (sourceCell == lblGrandTotalCurrency)
                {
                    cell.Text = currency;
                }
                else if (sourceCell == lblGrandTotalValue)
                {
                    cell.Text = FormatAmount(value);
                }

                row.Cells.Add(cell);
            }

            tblTotals.Rows.Add(row);
        }

        /// <summary>
        /// Looks for a previous balance first in the details table's ExtendedProperties and then in
        /// a context property found by name. It reports found only when a value is usable.
        /// </summary>
        private static bool TryResolvePreviousBalance(InvoicePrintContext context, DataTable details, out decimal value)
        {
            value = 0m;
            var found = false;

            // The extended value is stringified and parsed with the invariant culture. It counts
            // when it is non-zero, or when it is zero and the companion "present" key holds
            // boolean true. Example: "0" plus the flag true prints a zero previous balance and an
            // accumulated balance equal to the remaining amount.
            if (details?.ExtendedProperties != null
                && details.ExtendedProperties.ContainsKey(UiStrings.PreviousBalanceKey())
                && decimal.TryParse(Convert.ToString(details.ExtendedProperties[UiStrings.PreviousBalanceKey()], CultureInfo.InvariantCulture),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out var explicitValue))
            {
                value = explicitValue;
                found = HasAmount(explicitValue) || (details.ExtendedProperties.ContainsKey(UiStrings.PreviousBalancePresentKey())
                    && Equals(details.ExtendedProperties[UiStrings.PreviousBalancePresentKey()], true));
            }

            // The context fallback is reached only when the table gave nothing usable, and it
            // accepts only a non-zero parsed value.
            if (!found && context != null)
            {
                var textValue = GetContextString(context, UiStrings.PreviousBalanceKey(), UiStrings.PreviousBalanceAltKey());
                if (!string.IsNullOrWhiteSpace(textValue) && decimal.TryParse(textValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedValue))
                {
                    value = parsedValue;
                    found = HasAmount(parsedValue);
                }
            }

            return found;
        }

        /// <summary>
        /// Produces the table the detail cells bind to: one row per live source row, with four
        /// formatted string columns. It derives the unit price or line total when one of them is
        /// missing.
        /// </summary>
        private static DataTable EnsureDetailsSchema(DataTable details, MelroliaInvoicePrintAppearanceOptions options = null)
        {
            options ??= MelroliaInvoicePrintAppearanceOptions.Defaults();
            if (details != null)
            {
                // The shared normalizer reshapes the source rows before the column lookups below
                // read them.
                details = InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(details);
            }

            // The column names must match the names in the detail cells' binding expressions. The
            // first column, named by UiStrings.ItemCodeField(), receives the item display text.
            var normalized = new DataTable(UiStrings.DetailsTableName());
            normalized.Columns.Add(UiStrings.ItemCodeField(), typeof(string));
            normalized.Columns.Add(UiStrings.QtyTextColumn(), typeof(string));
            normalized.Columns.Add(UiStrings.PriceTextColumn(), typeof(string));
            normalized.Columns.Add(UiStrings.LineTotalTextColumn(), typeof(string));

            // Null or empty input still returns the four-column schema, so the bindings resolve
            // and the detail band prints no rows.
            if (details == null || details.Rows.Count == 0)
            {
                return normalized;
            }

            foreach (DataRow sourceRow in details.Rows)
            {
                // Deleted or detached rows are skipped because their current values cannot be
                // read.
                if (sourceRow.RowState == DataRowState.Deleted || sourceRow.RowState == DataRowState.Detached)
                {
                    continue;
                }

                // With ShowUnit on, the display-name column, which can carry the unit, is tried
                // first. Otherwise it is tried next to last. In both cases the first non-blank
                // column wins.
                var itemName = options.ShowUnit
                    ? GetRowString(sourceRow, UiStrings.DisplayItemNameField(),
                        UiStrings.ItemNameField(), UiStrings.ItemNameArField(),
                        UiStrings.ProductNameField(), UiStrings.ItemNameWithUnitField(),
                        UiStrings.ItemCodeField(), UiStrings.ItemTitleField(),
                        UiStrings.NameField())
                    : GetRowString(sourceRow, UiStrings.ItemNameField(), UiStrings.ItemNameArField(),
                        UiStrings.ProductNameField(), UiStrings.ItemCodeField(),
                        UiStrings.ItemTitleField(), UiStrings.DisplayItemNameField(),
                        UiStrings.NameField());
                if (string.IsNullOrWhiteSpace(itemName))
                {
                    itemName = UiStrings.UnnamedItemText();
                }

                // Each lookup returns the first listed column that exists and converts, or 0 when
                // none does.
                var qty = GetRowDecimal(sourceRow, UiStrings.QuantityField(), UiStrings.QuantityAltField(),
                    UiStrings.QtyShortField(), UiStrings.CountField(), UiStrings.QuantityDisplayField());
                var unitPrice = GetRowDecimal(sourceRow, UiStrings.PriceField(),
                    UiStrings.PriceAltField(), UiStrings.UnitPriceField(), UiStrings.SalePriceField(),
                    UiStrings.SellingPriceField());
                var linePrice = GetRowDecimal(sourceRow, UiStrings.TotalField(),
                    UiStrings.LineTotalField(), UiStrings.AmountField(),
                    UiStrings.ValueField(), UiStrings.NetValueField(), UiStrings.SubTotalField());
                var discount = GetRowDecimal(sourceRow, UiStrings.DiscountField(),
                    UiStrings.LineDiscountField(), UiStrings.DiscountAltField(),
                    UiStrings.TaxField());

                if (unitPrice == 0m && qty != 0m && linePrice != 0m)
                {
                    unitPrice = linePrice / qty;
                }

                // A missing line total is derived as qty × price − discount, clamped at zero.
                // Example: 3 × 10 − 5 = 25.
                if (linePrice == 0m)
                {
                    linePrice = Math.Max(0m, (qty * unitPrice) - discount);
                }

                // Ready-made quantity text from the source wins. Only when it is blank is the
                // numeric quantity formatted.
                var qtyText = GetRowString(sourceRow, UiStrings.QuantityTextField(),
                    UiStrings.QtyTextColumn(), UiStrings.QuantityDisplayField());
                if (string.IsNullOrWhiteSpace(qtyText))
                {
                    qtyText = FormatQuantity(qty);
                }

                var itemText = itemName.Trim();
                // Notes and line discount go on extra lines inside the item cell, which
                // ResetDocumentLayout lets wrap and grow.
                if (options.ShowLineNotes)
                {
                    var lineNotes = GetRowString(sourceRow, UiStrings.NoteField(),
                        UiStrings.LineNoteField(), UiStrings.ItemNoteField());
                    if (!string.IsNullOrWhiteSpace(lineNotes))
                    {
                        itemText += Environment.NewLine + UiStrings.LineNotePrefix() + lineNotes.Trim();
                    }
                }

                if (options.ShowLineDiscount && HasAmount(discount))
                {
                    itemText += Environment.NewLine + UiStrings.LineDiscountPrefix() + FormatAmount(discount) + UiStrings.LineDiscountSuffix();
                }

                // The values are added in the same order as the four columns defined above.
                normalized.Rows.Add(
                    itemText,
                    qtyText,
                    FormatAmount(unitPrice),
                    FormatAmount(linePrice));
            }

            return normalized;
        }

        /// <summary>
        /// Re-adds a designer row to tblTotals after the earlier Clear, with new caption, currency
        /// and value texts and fonts. When show is false, or any control is null, the row stays out
        /// of the table.
        /// </summary>
        private void AddDynamicTotalRow(
            DevExpress.XtraReports.UI.XRTableRow row,
            DevExpress.XtraReports.UI.XRTableCell captionCell,
            DevExpress.XtraReports.UI.XRTableCell currencyCell,
            DevExpress.XtraReports.UI.XRTableCell valueCell,
            string caption,
            string currency,
            decimal value,
            bool show,
            bool emphasize)
        {
            if (!show || row == null || captionCell == null || currencyCell == null || valueCell == null)
            {
                return;
            }

            row.Weight = 1;
            captionCell.Text = caption;
            currencyCell.Text = currency;
            valueCell.Text = FormatAmount(value);

            // Fonts are set on every call so each row gets the regular 9.5 style unless it is
            // emphasized. The grand total uses bold 11 for caption and value and bold 10 for
            // currency.
            captionCell.Font = new DXFont(UiStrings.DefaultFontFamily(), emphasize ? 11f : 9.5f, emphasize ? DXFontStyle.Bold : DXFontStyle.Regular);
            currencyCell.Font = new DXFont(UiStrings.DefaultFontFamily(), emphasize ? 10f : 9.5f, emphasize ? DXFontStyle.Bold : DXFontStyle.Regular);
            valueCell.Font = new DXFont(UiStrings.DefaultFontFamily(), emphasize ? 11f : 9.5f, emphasize ? DXFontStyle.Bold : DXFontStyle.Regular);

            tblTotals.Rows.Add(row);
        }

        /// <summary>
        /// Amounts whose absolute value is at most 0.0000001 count as zero. This decides which
        /// totals rows print.
        /// </summary>
        private static bool HasAmount(decimal value)
        {
            return Math.Abs(value) > 0.0000001m;
        }

        /// <summary>
        /// Uses the same tolerance as HasAmount, so two amounts that differ by less than it are
        /// treated as equal.
        /// </summary>
        private static bool AmountsEqual(decimal first, decimal second)
        {
            return Math.Abs(first - second) <= 0.0000001m;
        }

        /// <summary>
        /// The invoice number shown is the code, then the barcode value, then the reference, then a
        /// positive ID as invariant text, then the empty marker.
        /// </summary>
        private static string BuildInvoiceReference(InvoicePrintContext context)
        {
            if (context == null)
            {
                return UiStrings.EmptyMarker();
            }

            var invoiceId = context.InvoiceID > 0 ? context.InvoiceID.ToString(CultureInfo.InvariantCulture) : string.Empty;
            return FirstNonEmpty(context.InvoiceCode, context.BarcodeValue, context.InvoiceReference, invoiceId, UiStrings.EmptyMarker());
        }

        /// <summary>دمج وسيلة الدفع مع نوع الطلب ورقم الطاولة أو الطلب.</summary>
        private static string BuildPaymentSummaryLine(InvoicePrintContext context, DataTable details = null)
        {
            var basePay = context?.PayTypeName;
            var extendedPay = GetExtendedString(details, UiStrings.PaymentMethodKey(), UiStrings.PayTypeNameKey(),
                UiStrings.PaymentSummaryName(), UiStrings.PayMethodKey(), UiStrings.PayTypeKey());
            var rowPay = GetFirstRowString(details, UiStrings.PaymentMethodKey(), UiStrings.PayTypeNameKey(),
                UiStrings.PaymentSummaryName(), UiStrings.PayMethodKey(), UiStrings.PayTypeKey());
            var rawPayment = FirstNonEmpty(basePay, extendedPay, rowPay, UiStrings.NotSpecifiedText());
            var payment = ReportHelpers.FormatPayTypeName(rawPayment, rawPayment);
            var saleModeLine = ResolveSaleModeLine(context, details, UiStrings.DefaultLanguageCode());

            return CombinePaymentAndSaleMode(payment, saleModeLine);
        }

        /// <summary>
        /// Picks the sale-mode or order-type name for the language, tried in the context, then
        /// extended properties, then rows. It appends a table number, or else a daily order number,
        /// with a separator for that language. Any language other than English or Turkish uses the
        /// Arabic names.
        /// </summary>
        private static string ResolveSaleModeLine(InvoicePrintContext context, DataTable details, string language)
        {
            var isEnglish = string.Equals(language, UiStrings.EnglishLanguageCode(), StringComparison.OrdinalIgnoreCase);
            var isTurkish = string.Equals(language, UiStrings.TurkishLanguageCode(), StringComparison.OrdinalIgnoreCase);

            string saleMode;
            if (isEnglish)
            {
                saleMode = FirstNonEmpty(context?.SaleModeNameEn, context?.OrderTypeNameEn,
                    GetExtendedString(details, UiStrings.SaleModeNameEnKey(), UiStrings.OrderTypeNameEnKey()),
                    GetFirstRowString(details, UiStrings.SaleModeNameEnKey(), UiStrings.OrderTypeNameEnKey()));
            }
            else if (isTurkish)
            {
                saleMode = FirstNonEmpty(context?.SaleModeNameTr, context?.OrderTypeNameTr,
                    GetExtendedString(details, UiStrings.SaleModeNameTrKey(), UiStrings.OrderTypeNameTrKey()),
                    GetFirstRowString(details, UiStrings.SaleModeNameTrKey(), UiStrings.OrderTypeNameTrKey()));
            }
            else
            {
                saleMode = FirstNonEmpty(context?.SaleModeNameAr, context?.OrderTypeNameAr,
                    GetExtendedString(details, UiStrings.SaleModeNameArKey(), UiStrings.OrderTypeNameArKey()),
                    GetFirstRowString(details, UiStrings.SaleModeNameArKey(), UiStrings.OrderTypeNameArKey()));
            }

            // Without a sale-mode name the line is empty, even if a table or order number exists.
            if (string.IsNullOrWhiteSpace(saleMode))
            {
                return string.Empty;
            }

            var tableNo = FirstNonEmpty(context?.TableNo,
                GetExtendedString(details, UiStrings.TableNoKey()),
                GetFirstRowString(details, UiStrings.TableNoKey()));
            // A positive context daily order number wins. Otherwise the number is looked up as
            // text in the table.
            var orderNo = context != null && context.DailyOrderNo.HasValue && context.DailyOrderNo.Value > 0
                ? context.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture)
                : FirstNonEmpty(GetExtendedString(details, UiStrings.DailyOrderNoKey()),
                    GetFirstRowString(details, UiStrings.DailyOrderNoKey()));

            // The table number takes precedence. The order number is used only when there is no
            // table number.
            if (!string.IsNullOrWhiteSpace(tableNo))
            {
                if (isEnglish)
                {
                    return saleMode + UiStrings.TableSeparatorEn() + tableNo;
                }

                if (isTurkish)
                {
                    return saleMode + UiStrings.TableSeparatorTr() + tableNo;
                }

                return saleMode + UiStrings.TableSeparatorAr() + tableNo;
            }

            if (!string.IsNullOrWhiteSpace(orderNo))
            {
                if (isEnglish)
                {
                    return saleMode + UiStrings.OrderNoSeparatorEn() + orderNo;
                }

                if (isTurkish)
                {
                    return saleMode + UiStrings.OrderNoSeparatorTr() + orderNo;
                }

                return saleMode + UiStrings.OrderNoSeparatorAr() + orderNo;
            }

            return saleMode;
        }

        /// <summary>
        /// Joins payment and sale-mode text with the line separator. If either part is blank, the
        /// other is returned trimmed.
        /// </summary>
        private static string CombinePaymentAndSaleMode(string payment, string saleModeLine)
        {
            payment = payment ?? string.Empty;
            saleModeLine = saleModeLine ?? string.Empty;

            if (string.IsNullOrWhiteSpace(payment))
            {
                return saleModeLine.Trim();
            }

            if (string.IsNullOrWhiteSpace(saleModeLine))
            {
                return payment.Trim();
            }

            // The join is skipped when the payment text already contains the sale-mode line,
            // compared without regard to case, so the same words do not print twice.
            if (payment.IndexOf(saleModeLine, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return payment.Trim();
            }

            return payment.Trim() + UiStrings.LineSeparator() + saleModeLine.Trim();
        }

        /// <summary>
        /// Chooses the invoice heading. A title found by any of the keys in the context, extended
        /// properties or rows is formatted and normalized. If that yields nothing, a title inferred
        /// from markers in the invoice code is used, and last the default invoice title.
        /// </summary>
        private static string ResolveInvoiceHeadingText(InvoicePrintContext context, DataTable details)
        {
            var titleKeys = new[]
            {
                UiStrings.InvoiceTitleKey(), UiStrings.InvoiceTitleArKey(), UiStrings.InvoiceKindKey(),
                UiStrings.InvoiceTypeKey(), UiStrings.DocumentTitleKey(), UiStrings.DocumentTypeKey(),
                UiStrings.InvoiceTypeNameKey(), UiStrings.TitleKey(), UiStrings.InvoiceNatureKey()
            };

            // The same key list is used as context property names for reflection, as
            // extended-property keys and as column names.
            var rawTitle = FirstNonEmpty(
                GetContextString(context, titleKeys),
                GetExtendedString(details, titleKeys),
                GetFirstRowString(details, titleKeys));
            // Formatting runs before normalization, and the raw title is passed as its own
            // fallback.
            var title = NormalizeInvoiceTitle(ReportHelpers.FormatInvoiceTypeName(rawTitle, rawTitle));
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }

            var titleFromCode = InvoiceTitleFromCode(context?.InvoiceCode);
            return FirstNonEmpty(titleFromCode, UiStrings.DefaultInvoiceTitle());
        }

        /// <summary>
        /// Maps known title words and aliases to canonical titles. The placeholder title maps to
        /// empty so the caller falls back to code markers. These matches use exact, case-sensitive
        /// equality on the trimmed text.
        /// </summary>
        private static string NormalizeInvoiceTitle(string title)
        {
            title = (title ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            if (title == UiStrings.PlaceholderTitle())
            {
                return string.Empty;
            }

            if (title == UiStrings.SimplifiedInvoiceTitle() || title == UiStrings.SimplifiedKeyword() || title == UiStrings.SimplifiedKeywordEn())
            {
                return UiStrings.DefaultInvoiceTitle();
            }

            if (title == UiStrings.TaxInvoiceKeyword())
            {
                return UiStrings.TaxInvoiceTitle();
            }

            if (title == UiStrings.PurchaseReturnAlias() || title == UiStrings.PurchaseReturnTitle())
            {
                return UiStrings.PurchaseReturnTitle();
            }

            if (title == UiStrings.SalesReturnAlias() || title == UiStrings.SalesReturnTitle())
            {
                return UiStrings.SalesReturnTitle();
            }

            if (title == UiStrings.QuotationKeyword())
            {
                return UiStrings.QuotationTitle();
            }

            if (title == UiStrings.PurchaseInvoiceKeyword())
            {
                return UiStrings.PurchaseInvoiceTitle();
            }

            if (title == UiStrings.OrderInvoiceAlias() || title == UiStrings.OrderInvoiceTitle())
            {
                return UiStrings.OrderInvoiceTitle();
            }

            // Any other title gets the invoice prefix unless it already starts with the invoice
            // word in either language. The prefix test ignores case.
            if (!title.StartsWith(UiStrings.InvoiceWordPrefix(), StringComparison.OrdinalIgnoreCase)
                && !title.StartsWith(UiStrings.InvoiceWordPrefixEn(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.InvoiceTitlePrefix() + title;
            }

            return title;
        }

        /// <summary>
        /// Infers a title from markers in the upper-cased invoice code. The checks run in a fixed
        /// order and the first marker found wins, so a code containing both the sales-return marker
        /// and a later marker gets the sales-return title.
        /// </summary>
        private static string InvoiceTitleFromCode(string invoiceCode)
        {
            var code = (invoiceCode ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(code))
            {
                return string.Empty;
            }

            if (code.Contains(UiStrings.SalesReturnCodeMarker()))
            {
                return UiStrings.SalesReturnTitle();
            }

            if (code.Contains(UiStrings.PurchaseReturnCodeMarker()))
            {
                return UiStrings.PurchaseReturnTitle();
            }

            if (code.Contains(UiStrings.PurchaseCodeMarker()))
            {
                return UiStrings.PurchaseInvoiceTitle();
            }

            if (code.Contains(UiStrings.QuotationCodeMarker()))
            {
                return UiStrings.QuotationTitle();
            }

            if (code.Contains(UiStrings.TaxCodeMarker()))
            {
                return UiStrings.TaxInvoiceTitle();
            }

            if (code.Contains(UiStrings.SimplifiedCodeMarker()))
            {
                return UiStrings.DefaultInvoiceTitle();
            }

            if (code.Contains(UiStrings.OrderCodeMarker()))
            {
                return UiStrings.OrderInvoiceTitle();
            }

            if (code.Contains(UiStrings.DeliveryCodeMarker()))
            {
                return UiStrings.DeliveryNoteTitle();
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the named public properties of the context by reflection. Names that do not exist
        /// or cannot be read are skipped, as are getters that throw. It returns the first non-blank
        /// value, trimmed.
        /// </summary>
        private static string GetContextString(InvoicePrintContext context, params string[] propertyNames)
        {
            if (context == null || propertyNames == null)
            {
                return string.Empty;
            }

            foreach (var propertyName in propertyNames)
            {
                var property = context.GetType().GetProperty(propertyName);
                if (property == null || !property.CanRead)
                {
                    continue;
                }

                object rawValue;
                try
                {
                    rawValue = property.GetValue(context, null);
                }
                catch (TargetInvocationException)
                {
                    continue;
                }

                var value = Convert.ToString(rawValue);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first key present in the table's ExtendedProperties whose value is non-blank
        /// when stringified, trimmed, or empty.
        /// </summary>
        private static string GetExtendedString(DataTable table, params string[] keys)
        {
            if (table == null || table.ExtendedProperties == null || keys == null)
            {
                return string.Empty;
            }

            foreach (var key in keys)
            {
                if (!table.ExtendedProperties.ContainsKey(key))
                {
                    continue;
                }

                var value = Convert.ToString(table.ExtendedProperties[key]);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Despite its name, scans every live row in order and returns the first non-blank value
        /// found in any of the listed columns. The columns are tried in order within each row.
        /// </summary>
        private static string GetFirstRowString(DataTable table, params string[] columns)
        {
            if (table == null || table.Rows.Count == 0)
            {
                return string.Empty;
            }

            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                {
                    continue;
                }

                var value = GetRowString(row, columns);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Whitespace-only values count as empty. The winner is trimmed, and a null array or
        /// all-blank input yields the empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Skips columns that are missing or hold DBNull. Returns the first non-blank value,
        /// trimmed, or empty for dead rows and missing input.
        /// </summary>
        private static string GetRowString(DataRow row, params string[] columns)
        {
            if (row?.Table == null || columns == null)
            {
                return string.Empty;
            }

            if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
            {
                return string.Empty;
            }

            foreach (var column in columns)
            {
                if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                {
                    continue;
                }

                var value = Convert.ToString(row[column]);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first listed column that yields a decimal. Decimal values pass through
        /// unchanged. A double or float outside the decimal range moves on to the next column.
        /// Other values are parsed as text with the invariant culture first and the current culture
        /// second. If every column fails, the result is 0.
        /// </summary>
        private static decimal GetRowDecimal(DataRow row, params string[] columns)
        {
            if (row?.Table == null || columns == null)
            {
                return 0m;
            }

            if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
            {
                return 0m;
            }

            foreach (var column in columns)
            {
                if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                {
                    continue;
                }

                var rawValue = row[column];
                if (rawValue is decimal decimalValue)
                {
                    return decimalValue;
                }

                if (rawValue is double doubleValue)
                {
                    try { return Convert.ToDecimal(doubleValue); } catch (OverflowException) { continue; }
                }

                if (rawValue is float floatValue)
                {
                    try { return Convert.ToDecimal(floatValue); } catch (OverflowException) { continue; }
                }

                if (decimal.TryParse(Convert.ToString(rawValue), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedInvariant))
                {
                    return parsedInvariant;
                }

                if (decimal.TryParse(Convert.ToString(rawValue), NumberStyles.Any, CultureInfo.CurrentCulture, out var parsedCurrent))
                {
                    return parsedCurrent;
                }
            }

            return 0m;
        }

        /// <summary>
        /// The invariant culture keeps the decimal separator the same whatever the machine's
        /// regional settings are.
        /// </summary>
        private static string FormatAmount(decimal value)
        {
            return value.ToString(UiStrings.AmountFormat(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quantity display is delegated to the shared normalizer so it matches the other invoice
        /// reports.
        /// </summary>
        private static string FormatQuantity(decimal value)
        {
            return InvoicePrintableItemNormalizer.FormatSmartQty(value);
        }

        /// <summary>
        /// Rebuilds the gross total by adding invoice and line discounts back onto the grand total,
        /// or onto the net when the grand total is zero. Example: grand 90 and invoice discount 10
        /// give 100. Plan discount is left out because BindTotalsAndPolicy adds it afterwards.
        /// </summary>
        private static decimal ResolveTotalBeforeDiscount(InvoicePrintContext context)
        {
            if (context == null)
            {
                return 0m;
            }

            if (context.TotalBeforeDiscount != 0m)
            {
                return context.TotalBeforeDiscount;
            }

            if (context.GrandTotal != 0m)
            {
                return context.GrandTotal + context.InvoiceDiscount + context.LineDiscountTotal;
            }

            if (context.NetAmount != 0m)
            {
                return context.NetAmount + context.InvoiceDiscount + context.LineDiscountTotal;
            }

            return 0m;
        }

        /// <summary>
        /// Disposes the designer container when disposing, then lets the report base class release
        /// its own resources.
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
        /// Builds the fixed layout. The Detail band holds the four expression-bound item cells. The
        /// header holds the logo, company name, title, meta table and column headings. The footer
        /// holds the totals, policy, contact, barcode and system label, whose positions
        /// FinalizeReportLayout later recomputes. The page is 790 wide by 1700 high on
        /// right-to-left roll paper. The barcode starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            var qrCodeGenerator1 = new QRCodeGenerator();
            var watermark1 = new XRWatermark();
            TopMargin = new TopMarginBand();
            BottomMargin = new BottomMarginBand();
            Detail = new DetailBand();
            tblDetails = new XRTable();
            rowDetail = new XRTableRow();
            cellItemName = new XRTableCell();
            cellQty = new XRTableCell();
            cellPrice = new XRTableCell();
            cellLineTotal = new XRTableCell();
            ReportHeader = new ReportHeaderBand();
            picLogo = new XRPictureBox();
            lblCompanyName = new XRLabel();
            lblInvoiceTitle = new XRLabel();
            lineTitleLeft = new XRLine();
            lineTitleRight = new XRLine();
            tblMeta = new XRTable();
            rowMeta1 = new XRTableRow();
            lblPosNoCaption = new XRTableCell();
            lblInvoiceNoValue = new XRTableCell();
            lblDateCaption = new XRTableCell();
            lblDateValue = new XRTableCell();
            rowMeta2 = new XRTableRow();
            lblInvoiceNoCaption = new XRTableCell();
            lblCashierCaption = new XRTableCell();
            lblCashierValue = new XRTableCell();
            tblColumnsHeader = new XRTable();
            rowColumnsHeader = new XRTableRow();
            hItem = new XRTableCell();
            hQty = new XRTableCell();
            hPrice = new XRTableCell();
            hTotal = new XRTableCell();
            lblPaymentSummary = new XRTableCell();
            ReportFooter = new ReportFooterBand();
            tblTotals = new XRTable();
            rowTotalBeforeDiscount = new XRTableRow();
            lblTotalBeforeDiscountCaption = new XRTableCell();
            lblTotalBeforeDiscountCurrency = new XRTableCell();
            lblTotalBeforeDiscountValue = new XRTableCell();
            rowDiscount = new XRTableRow();
            lblDiscountCaption = new XRTableCell();
            lblDiscountCurrency = new XRTableCell();
            lblDiscountValue = new XRTableCell();
            rowTax = new XRTableRow();
            lblTaxCaption = new XRTableCell();
            lblTaxCurrency = new XRTableCell();
            lblTaxValue = new XRTableCell();
            rowWithholding = new XRTableRow();
            lblWithholdingCaption = new XRTableCell();
            lblWithholdingCurrency = new XRTableCell();
            lblWithholdingValue = new XRTableCell();
            rowExpenses = new XRTableRow();
            lblExpensesCaption = new XRTableCell();
            lblExpensesCurrency = new XRTableCell();
            lblExpensesValue = new XRTableCell();
            rowExtra = new XRTableRow();
            lblExtraCaption = new XRTableCell();
            lblExtraCurrency = new XRTableCell();
            lblExtraValue = new XRTableCell();
            rowNet = new XRTableRow();
            lblNetCaption = new XRTableCell();
            lblNetCurrency = new XRTableCell();
            lblNetValue = new XRTableCell();
            rowPaid = new XRTableRow();
            lblPaidCaption = new XRTableCell();
            lblPaidCurrency = new XRTableCell();
            lblPaidValue = new XRTableCell();
            rowRemaining = new XRTableRow();
            lblRemainingCaption = new XRTableCell();
            lblRemainingCurrency = new XRTableCell();
            lblRemainingValue = new XRTableCell();
            rowGrandTotal = new XRTableRow();
            lblGrandTotalCaption = new XRTableCell();
            lblGrandTotalCurrency = new XRTableCell();
            lblGrandTotalValue = new XRTableCell();
            pnlReturnPolicy = new XRPanel();
            lblPolicyTitle = new XRLabel();
            lblPolicyText = new XRLabel();
            pnlContact = new XRPanel();
            lblThanks = new XRLabel();
            lblCompanyAddress = new XRLabel();
            lblCompanyPhones = new XRLabel();
            lblCompanyEmail = new XRLabel();
            xrBarCodeInvoice = new XRBarCode();
            lblSystem = new XRLabel();
            PaymentSummary = new XRTableCell();
            ((System.ComponentModel.ISupportInitialize)tblDetails).BeginInit();
            ((System.ComponentModel.ISupportInitialize)tblMeta).BeginInit();
            ((System.ComponentModel.ISupportInitialize)tblColumnsHeader).BeginInit();
            ((System.ComponentModel.ISupportInitialize)tblTotals).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this).BeginInit();
            //
            // TopMargin
            //
            TopMargin.Dpi = 254f;
            TopMargin.HeightF = 10f;
            TopMargin.Name = UiStrings.TopMarginName();
            //
            // BottomMargin
            //
            BottomMargin.Dpi = 254f;
            BottomMargin.HeightF = 13.08078f;
            BottomMargin.Name = UiStrings.BottomMarginName();
            //
            // Detail
            //
            Detail.Controls.AddRange(new XRControl[] { tblDetails });
            Detail.Dpi = 254f;
            Detail.HeightF = 50f;
            Detail.Name = UiStrings.DetailName();
            //
            // tblDetails
            //
            tblDetails.BorderColor = Color.Gray;
            tblDetails.Borders = BorderSide.Bottom;
            tblDetails.Dpi = 254f;
            tblDetails.Font = new DXFont(UiStrings.DefaultFontFamily(), 8f);
            tblDetails.LocationFloat = new PointFloat(20f, 0f);
            tblDetails.Name = UiStrings.TblDetailsName();
            tblDetails.Padding = new PaddingInfo(6, 6, 0, 0, 254f);
            tblDetails.Rows.AddRange(new XRTableRow[] { rowDetail });
            tblDetails.SizeF = new SizeF(660f, 50f);
            tblDetails.StylePriority.UseBorderColor = false;
            tblDetails.StylePriority.UseBorders = false;
            tblDetails.StylePriority.UseFont = false;
            tblDetails.StylePriority.UsePadding = false;
            tblDetails.StylePriority.UseTextAlignment = false;
            tblDetails.TextAlignment = TextAlignment.MiddleCenter;
            //
            // rowDetail
            //
            rowDetail.Cells.AddRange(new XRTableCell[] { cellItemName, cellQty, cellPrice, cellLineTotal });
            rowDetail.Dpi = 254f;
            rowDetail.Name = UiStrings.RowDetailName();
            rowDetail.Weight = 1d;
            //
            // cellItemName
            //
            cellItemName.Dpi = 254f;
            cellItemName.ExpressionBindings.AddRange(new ExpressionBinding[] {
                new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.ItemNameExpression()) });
            cellItemName.Multiline = true;
            cellItemName.Name = UiStrings.CellItemNameName();
            cellItemName.Padding = new PaddingInfo(8, 8, 0, 0, 254f);
            cellItemName.StylePriority.UsePadding = false;
            cellItemName.StylePriority.UseTextAlignment = false;
            cellItemName.TextAlignment = TextAlignment.MiddleCenter;
            cellItemName.Weight = 2.5150684148615055;
            //
            // cellQty
            //
            cellQty.Dpi = 254f;
            cellQty.ExpressionBindings.AddRange(new ExpressionBinding[] {
                new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.QtyExpression()) });
            cellQty.Multiline = true;
            cellQty.Name = UiStrings.CellQtyName();
            cellQty.Weight = 0.7483404679731889;
            //
            // cellPrice
            //
            cellPrice.Dpi = 254f;
            cellPrice.ExpressionBindings.AddRange(new ExpressionBinding[] {
                new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.PriceExpression()) });
            cellPrice.Multiline = true;
            cellPrice.Name = UiStrings.CellPriceName();
            cellPrice.Weight = 1.0365911171653053;
            //
            // cellLineTotal
            //
            cellLineTotal.Dpi = 254f;
            cellLineTotal.ExpressionBindings.AddRange(new ExpressionBinding[] {
                new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.LineTotalExpression()) });
            cellLineTotal.Multiline = true;
            cellLineTotal.Name = UiStrings.CellLineTotalName();
            cellLineTotal.Weight = 1.1;
            //
            // ReportHeader
            //
            ReportHeader.Controls.AddRange(new XRControl[] { picLogo, lblCompanyName, lblInvoiceTitle, lineTitleLeft, lineTitleRight, tblMeta, tblColumnsHeader });
            ReportHeader.Dpi = 254f;
            ReportHeader.HeightF = 430f;
            ReportHeader.Name = UiStrings.ReportHeaderName();
            //
            // picLogo
            //
            picLogo.Dpi = 254f;
            picLogo.LocationFloat = new PointFloat(270f, 0f);
            picLogo.Name = UiStrings.PicLogoName();
            picLogo.SizeF = new SizeF(160f, 103f);
            picLogo.Sizing = ImageSizeMode.ZoomImage;
            //
            // lblCompanyName
            //
            lblCompanyName.Dpi = 254f;
            lblCompanyName.Font = new DXFont(UiStrings.DefaultFontFamily(), 20f, DXFontStyle.Bold);
            lblCompanyName.LocationFloat = new PointFloat(19.99995f, 106f);
            lblCompanyName.Multiline = true;
            lblCompanyName.Name = UiStrings.LblCompanyNameName();
            lblCompanyName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            lblCompanyName.SizeF = new SizeF(660.0001f, 83.22917f);
            lblCompanyName.StylePriority.UseFont = false;
            lblCompanyName.StylePriority.UseTextAlignment = false;
            lblCompanyName.Text = UiStrings.CompanyNamePlaceholder();
            lblCompanyName.TextAlignment = TextAlignment.MiddleCenter;
            //
            // lblInvoiceTitle
            //
            lblInvoiceTitle.Dpi = 254f;
            lblInvoiceTitle.Font = new DXFont(UiStrings.DefaultFontFamily(), 11f, DXFontStyle.Bold);
            lblInvoiceTitle.LocationFloat = new PointFloat(203.5417f, 193f);
            lblInvoiceTitle.Multiline = true;
            lblInvoiceTitle.Name = UiStrings.LblInvoiceTitleName();
            lblInvoiceTitle.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            lblInvoiceTitle.SizeF = new SizeF(315.5556f, 50f);
            lblInvoiceTitle.StylePriority.UseFont = false;
            lblInvoiceTitle.StylePriority.UseTextAlignment = false;
            lblInvoiceTitle.Text = UiStrings.DefaultInvoiceTitle();
            lblInvoiceTitle.TextAlignment = TextAlignment.MiddleCenter;
            //
            // lineTitleLeft
            //
            lineTitleLeft.Dpi = 254f;
            lineTitleLeft.LocationFloat = new PointFloat(64.73975f, 219f);
            lineTitleLeft.Name = UiStrings.LineTitleLeftName();
            lineTitleLeft.SizeF = new SizeF(120f, 12f);
            //
            // lineTitleRight
            //
            lineTitleRight.Dpi = 254f;
            lineTitleRight.LocationFloat = new PointFloat(540.0001f, 219f);
            lineTitleRight.Name = UiStrings.LineTitleRightName();
            lineTitleRight.SizeF = new SizeF(120f, 12f);
            //
            // tblMeta
            //
            tblMeta.BorderColor = Color.Black;
            tblMeta.Borders = BorderSide.All;
            tblMeta.Dpi = 254f;
            tblMeta.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f);
            tblMeta.LocationFloat = new PointFloat(20f, 253f);
            tblMeta.Name = UiStrings.TblMetaName();
            tblMeta.Padding = new PaddingInfo(6, 6, 0, 0, 254f);
            tblMeta.Rows.AddRange(new XRTableRow[] { rowMeta1, rowMeta2 });
            tblMeta.SizeF = new SizeF(660f, 110f);
            tblMeta.StylePriority.UseBorderColor = false;
            tblMeta.StylePriority.UseBorders = false;
            tblMeta.StylePriority.UseFont = false;
            tblMeta.StylePriority.UsePadding = false;
            tblMeta.StylePriority.UseTextAlignment = false;
            tblMeta.TextAlignment = TextAlignment.MiddleCenter;
            //
            // rowMeta1
            //
            rowMeta1.Cells.AddRange(new XRTableCell[] { lblPosNoCaption, lblInvoiceNoValue, lblDateCaption, lblDateValue });
            rowMeta1.Dpi = 254f;
            rowMeta1.Name = UiStrings.RowMeta1Name();
            rowMeta1.Weight = 1d;
            //
            // lblPosNoCaption
            //
            lblPosNoCaption.Dpi = 254f;
            lblPosNoCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f, DXFontStyle.Bold);
            lblPosNoCaption.Multiline = true;
            lblPosNoCaption.Name = UiStrings.LblPosNoCaptionName();
            lblPosNoCaption.StylePriority.UseFont = false;
            lblPosNoCaption.StylePriority.UseTextAlignment = false;
            lblPosNoCaption.Text = UiStrings.PosNoCaptionText();
            lblPosNoCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblPosNoCaption.Weight = 0.7306987294283779;
            //
            // lblInvoiceNoValue
            //
            lblInvoiceNoValue.Dpi = 254f;
            lblInvoiceNoValue.Multiline = true;
            lblInvoiceNoValue.Name = UiStrings.LblInvoiceNoValueName();
            lblInvoiceNoValue.Text = UiStrings.EmptyMarker();
            lblInvoiceNoValue.Weight = 1.0073963211521957;
            //
            // lblDateCaption
            //
            lblDateCaption.Dpi = 254f;
            lblDateCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f, DXFontStyle.Bold);
            lblDateCaption.Multiline = true;
            lblDateCaption.Name = UiStrings.LblDateCaptionName();
            lblDateCaption.StylePriority.UseFont = false;
            lblDateCaption.Text = UiStrings.DateCaptionText();
            lblDateCaption.Weight = 0.6619049494194261;
            //
            // lblDateValue
            //
            lblDateValue.Dpi = 254f;
            lblDateValue.Multiline = true;
            lblDateValue.Name = UiStrings.LblDateValueName();
            lblDateValue.Text = UiStrings.DateValuePlaceholder();
            lblDateValue.Weight = 1.25;
            //
            // rowMeta2
            //
            rowMeta2.Cells.AddRange(new XRTableCell[] { lblInvoiceNoCaption, PaymentSummary, lblCashierCaption, lblCashierValue });
            rowMeta2.Dpi = 254f;
            rowMeta2.Name = UiStrings.RowMeta2Name();
            rowMeta2.Weight = 1d;
            //
            // lblInvoiceNoCaption
            //
            lblInvoiceNoCaption.Dpi = 254f;
            lblInvoiceNoCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f, DXFontStyle.Bold);
            lblInvoiceNoCaption.Multiline = true;
            lblInvoiceNoCaption.Name = UiStrings.LblInvoiceNoCaptionName();
            lblInvoiceNoCaption.StylePriority.UseFont = false;
            lblInvoiceNoCaption.StylePriority.UseTextAlignment = false;
            lblInvoiceNoCaption.Text = UiStrings.InvoiceNoCaptionText();
            lblInvoiceNoCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblInvoiceNoCaption.Weight = 0.5366528145323844;
            //
            // lblCashierCaption
            //
            lblCashierCaption.Dpi = 254f;
            lblCashierCaption.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f, DXFontStyle.Bold);
            lblCashierCaption.Multiline = true;
            lblCashierCaption.Name = UiStrings.LblCashierCaptionName();
            lblCashierCaption.StylePriority.UseFont = false;
            lblCashierCaption.Text = UiStrings.CashierCaptionText();
            lblCashierCaption.Weight = 0.48612827583275636;
            //
            // lblCashierValue
            //
            lblCashierValue.Dpi = 254f;
            lblCashierValue.Multiline = true;
            lblCashierValue.Name = UiStrings.LblCashierValueName();
            lblCashierValue.Text = UiStrings.CashierValuePlaceholder();
            lblCashierValue.Weight = 0.9180474712038496;
            //
            // tblColumnsHeader
            //
            tblColumnsHeader.BackColor = Color.FromArgb(20, 20, 20);
            tblColumnsHeader.BorderColor = Color.Black;
            tblColumnsHeader.Borders = BorderSide.None;
            tblColumnsHeader.Dpi = 254f;
            tblColumnsHeader.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f, DXFontStyle.Bold);
            tblColumnsHeader.ForeColor = Color.White;
            tblColumnsHeader.LocationFloat = new PointFloat(19.99995f, 378.7083f);
            tblColumnsHeader.Name = UiStrings.TblColumnsHeaderName();
            tblColumnsHeader.Padding = new PaddingInfo(6, 6, 0, 0, 254f);
            tblColumnsHeader.Rows.AddRange(new XRTableRow[] { rowColumnsHeader });
            tblColumnsHeader.SizeF = new SizeF(660.0001f, 47.29163f);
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
            rowColumnsHeader.Cells.AddRange(new XRTableCell[] { hItem, hQty, hPrice, hTotal });
            rowColumnsHeader.Dpi = 254f;
            rowColumnsHeader.Name = UiStrings.RowColumnsHeaderName();
            rowColumnsHeader.Weight = 1d;
            //
            // hItem
            //
            hItem.Dpi = 254f;
            hItem.Multiline = true;
            hItem.Name = UiStrings.HItemName();
            hItem.Text = UiStrings.ItemHeaderText();
            hItem.TextAlignment = TextAlignment.MiddleCenter;
            hItem.Weight = 2.5150684148615055;
            //
            // hQty
            //
            hQty.Dpi = 254f;
            hQty.Multiline = true;
            hQty.Name = UiStrings.HQtyName();
            hQty.Text = UiStrings.QtyHeaderText();
            hQty.Weight = 0.7483399685946378;
            //
            // hPrice
            //
            hPrice.Dpi = 254f;
            hPrice.Multiline = true;
            hPrice.Name = UiStrings.HPriceName();
            hPrice.Text = UiStrings.PriceHeaderText();
            hPrice.Weight = 1.0365916165438565;
            //
            // hTotal
            //
            hTotal.Dpi = 254f;
            hTotal.Multiline = true;
            hTotal.Name = UiStrings.HTotalName();
            hTotal.Text = UiStrings.ItemCodeHeader();
            hTotal.Weight = 1.1;
            //
            // lblPaymentSummary
            //
            lblPaymentSummary.Dpi = 254f;
            lblPaymentSummary.Multiline = true;
            lblPaymentSummary.Name = UiStrings.LblPaymentSummaryName();
            lblPaymentSummary.Text = UiStrings.DefaultCustomerName();
            //
            // ReportFooter
            //
            ReportFooter.Controls.AddRange(new XRControl[] { tblTotals, pnlReturnPolicy, pnlContact, xrBarCodeInvoice, lblSystem });
            ReportFooter.Dpi = 254f;
            ReportFooter.HeightF = 990f;
            ReportFooter.Name = UiStrings.ReportFooterName();
            //
            // tblTotals
            //
            tblTotals.BorderColor = Color.Gray;
            tblTotals.Borders = BorderSide.All;
            tblTotals.Dpi = 254f;
            tblTotals.Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f);
            tblTotals.LocationFloat = new PointFloat(19.99995f, 10.00004f);
            tblTotals.Name = UiStrings.TblTotalsName();
            tblTotals.Padding = new PaddingInfo(6, 6, 0, 0, 254f);
            tblTotals.Rows.AddRange(new XRTableRow[] { rowTotalBeforeDiscount, rowDiscount, rowTax, rowWithholding, rowExpenses, rowExtra, rowNet, rowPaid, rowRemaining, rowGrandTotal });
            tblTotals.SizeF = new SizeF(660.0001f, 378f);
            tblTotals.StylePriority.UseBorderColor = false;
            tblTotals.StylePriority.UseBorders = false;
            tblTotals.StylePriority.UseFont = false;
            tblTotals.StylePriority.UsePadding = false;
            tblTotals.StylePriority.UseTextAlignment = false;
            tblTotals.TextAlignment = TextAlignment.MiddleCenter;
            //
            // rowTotalBeforeDiscount
            //
            rowTotalBeforeDiscount.Cells.AddRange(new XRTableCell[] { lblTotalBeforeDiscountCaption, lblTotalBeforeDiscountCurrency, lblTotalBeforeDiscountValue });
            rowTotalBeforeDiscount.Dpi = 254f;
            rowTotalBeforeDiscount.Name = UiStrings.RowTotalBeforeDiscountName();
            rowTotalBeforeDiscount.Weight = 1d;
            //
            // lblTotalBeforeDiscountCaption
            //
            lblTotalBeforeDiscountCaption.BorderColor = Color.Gray;
            lblTotalBeforeDiscountCaption.Dpi = 254f;
            lblTotalBeforeDiscountCaption.Multiline = true;
            lblTotalBeforeDiscountCaption.Name = UiStrings.LblTotalBeforeDiscountCaptionName();
            lblTotalBeforeDiscountCaption.StylePriority.UseBorderColor = false;
            lblTotalBeforeDiscountCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblTotalBeforeDiscountCaption.Weight = 2d;
            //
            // lblTotalBeforeDiscountCurrency
            //
            lblTotalBeforeDiscountCurrency.BorderColor = Color.Gray;
            lblTotalBeforeDiscountCurrency.Dpi = 254f;
            lblTotalBeforeDiscountCurrency.Multiline = true;
            lblTotalBeforeDiscountCurrency.Name = UiStrings.LblTotalBeforeDiscountCurrencyName();
            lblTotalBeforeDiscountCurrency.StylePriority.UseBorderColor = false;
            lblTotalBeforeDiscountCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblTotalBeforeDiscountCurrency.Weight = 0.9;
            //
            // lblTotalBeforeDiscountValue
            //
            lblTotalBeforeDiscountValue.BorderColor = Color.Gray;
            lblTotalBeforeDiscountValue.Dpi = 254f;
            lblTotalBeforeDiscountValue.Multiline = true;
            lblTotalBeforeDiscountValue.Name = UiStrings.LblTotalBeforeDiscountValueName();
            lblTotalBeforeDiscountValue.StylePriority.UseBorderColor = false;
            lblTotalBeforeDiscountValue.TextAlignment = TextAlignment.MiddleCenter;
            lblTotalBeforeDiscountValue.Weight = 1.3;
            //
            // rowDiscount
            //
            rowDiscount.Cells.AddRange(new XRTableCell[] { lblDiscountCaption, lblDiscountCurrency, lblDiscountValue });
            rowDiscount.Dpi = 254f;
            rowDiscount.Name = UiStrings.RowDiscountName();
            rowDiscount.Weight = 1d;
            //
            // lblDiscountCaption
            //
            lblDiscountCaption.BorderColor = Color.Gray;
            lblDiscountCaption.Dpi = 254f;
            lblDiscountCaption.Multiline = true;
            lblDiscountCaption.Name = UiStrings.LblDiscountCaptionName();
            lblDiscountCaption.StylePriority.UseBorderColor = false;
            lblDiscountCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblDiscountCaption.Weight = 2d;
            //
            // lblDiscountCurrency
            //
            lblDiscountCurrency.BorderColor = Color.Gray;
            lblDiscountCurrency.Dpi = 254f;
            lblDiscountCurrency.Multiline = true;
            lblDiscountCurrency.Name = UiStrings.LblDiscountCurrencyName();
            lblDiscountCurrency.StylePriority.UseBorderColor = false;
            lblDiscountCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblDiscountCurrency.Weight = 0.9;
            //
            // lblDiscountValue
            //
            lblDiscountValue.BorderColor = Color.Gray;
            lblDiscountValue.Dpi = 254f;
            lblDiscountValue.Multiline = true;
            lblDiscountValue.Name = UiStrings.LblDiscountValueName();
            lblDiscountValue.StylePriority.UseBorderColor = false;
            lblDiscountValue.TextAlignment = TextAlignment.MiddleCenter;
            lblDiscountValue.Weight = 1.3;
            //
            // rowTax
            //
            rowTax.Cells.AddRange(new XRTableCell[] { lblTaxCaption, lblTaxCurrency, lblTaxValue });
            rowTax.Dpi = 254f;
            rowTax.Name = UiStrings.RowTaxName();
            rowTax.Weight = 1d;
            //
            // lblTaxCaption
            //
            lblTaxCaption.BorderColor = Color.Gray;
            lblTaxCaption.Dpi = 254f;
            lblTaxCaption.Multiline = true;
            lblTaxCaption.Name = UiStrings.LblTaxCaptionName();
            lblTaxCaption.StylePriority.UseBorderColor = false;
            lblTaxCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblTaxCaption.Weight = 2d;
            //
            // lblTaxCurrency
            //
            lblTaxCurrency.BorderColor = Color.Gray;
            lblTaxCurrency.Dpi = 254f;
            lblTaxCurrency.Multiline = true;
            lblTaxCurrency.Name = UiStrings.LblTaxCurrencyName();
            lblTaxCurrency.StylePriority.UseBorderColor = false;
            lblTaxCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblTaxCurrency.Weight = 0.9;
            //
            // lblTaxValue
            //
            lblTaxValue.BorderColor = Color.Gray;
            lblTaxValue.Dpi = 254f;
            lblTaxValue.Multiline = true;
            lblTaxValue.Name = UiStrings.LblTaxValueName();
            lblTaxValue.StylePriority.UseBorderColor = false;
            lblTaxValue.TextAlignment = TextAlignment.MiddleCenter;
            lblTaxValue.Weight = 1.3;
            //
            // rowWithholding
            //
            rowWithholding.Cells.AddRange(new XRTableCell[] { lblWithholdingCaption, lblWithholdingCurrency, lblWithholdingValue });
            rowWithholding.Dpi = 254f;
            rowWithholding.Name = UiStrings.RowWithholdingName();
            rowWithholding.Weight = 1d;
            //
            // lblWithholdingCaption
            //
            lblWithholdingCaption.BorderColor = Color.Gray;
            lblWithholdingCaption.Dpi = 254f;
            lblWithholdingCaption.Multiline = true;
            lblWithholdingCaption.Name = UiStrings.LblWithholdingCaptionName();
            lblWithholdingCaption.StylePriority.UseBorderColor = false;
            lblWithholdingCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblWithholdingCaption.Weight = 2d;
            //
            // lblWithholdingCurrency
            //
            lblWithholdingCurrency.BorderColor = Color.Gray;
            lblWithholdingCurrency.Dpi = 254f;
            lblWithholdingCurrency.Multiline = true;
            lblWithholdingCurrency.Name = UiStrings.LblWithholdingCurrencyName();
            lblWithholdingCurrency.StylePriority.UseBorderColor = false;
            lblWithholdingCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblWithholdingCurrency.Weight = 0.9;
            //
            // lblWithholdingValue
            //
            lblWithholdingValue.BorderColor = Color.Gray;
            lblWithholdingValue.Dpi = 254f;
            lblWithholdingValue.Multiline = true;
            lblWithholdingValue.Name = UiStrings.LblWithholdingValueName();
            lblWithholdingValue.StylePriority.UseBorderColor = false;
            lblWithholdingValue.TextAlignment = TextAlignment.MiddleCenter;
            lblWithholdingValue.Weight = 1.3;
            //
            // rowExpenses
            //
            rowExpenses.Cells.AddRange(new XRTableCell[] { lblExpensesCaption, lblExpensesCurrency, lblExpensesValue });
            rowExpenses.Dpi = 254f;
            rowExpenses.Name = UiStrings.RowExpensesName();
            rowExpenses.Weight = 1d;
            //
            // lblExpensesCaption
            //
            lblExpensesCaption.BorderColor = Color.Gray;
            lblExpensesCaption.Dpi = 254f;
            lblExpensesCaption.Multiline = true;
            lblExpensesCaption.Name = UiStrings.LblExpensesCaptionName();
            lblExpensesCaption.StylePriority.UseBorderColor = false;
            lblExpensesCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblExpensesCaption.Weight = 2d;
            //
            // lblExpensesCurrency
            //
            lblExpensesCurrency.BorderColor = Color.Gray;
            lblExpensesCurrency.Dpi = 254f;
            lblExpensesCurrency.Multiline = true;
            lblExpensesCurrency.Name = UiStrings.LblExpensesCurrencyName();
            lblExpensesCurrency.StylePriority.UseBorderColor = false;
            lblExpensesCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblExpensesCurrency.Weight = 0.9;
            //
            // lblExpensesValue
            //
            lblExpensesValue.BorderColor = Color.Gray;
            lblExpensesValue.Dpi = 254f;
            lblExpensesValue.Multiline = true;
            lblExpensesValue.Name = UiStrings.LblExpensesValueName();
            lblExpensesValue.StylePriority.UseBorderColor = false;
            lblExpensesValue.TextAlignment = TextAlignment.MiddleCenter;
            lblExpensesValue.Weight = 1.3;
            //
            // rowExtra
            //
            rowExtra.Cells.AddRange(new XRTableCell[] { lblExtraCaption, lblExtraCurrency, lblExtraValue });
            rowExtra.Dpi = 254f;
            rowExtra.Name = UiStrings.RowExtraName();
            rowExtra.Weight = 1d;
            //
            // lblExtraCaption
            //
            lblExtraCaption.BorderColor = Color.Gray;
            lblExtraCaption.Dpi = 254f;
            lblExtraCaption.Multiline = true;
            lblExtraCaption.Name = UiStrings.LblExtraCaptionName();
            lblExtraCaption.StylePriority.UseBorderColor = false;
            lblExtraCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblExtraCaption.Weight = 2d;
            //
            // lblExtraCurrency
            //
            lblExtraCurrency.BorderColor = Color.Gray;
            lblExtraCurrency.Dpi = 254f;
            lblExtraCurrency.Multiline = true;
            lblExtraCurrency.Name = UiStrings.LblExtraCurrencyName();
            lblExtraCurrency.StylePriority.UseBorderColor = false;
            lblExtraCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblExtraCurrency.Weight = 0.9;
            //
            // lblExtraValue
            //
            lblExtraValue.BorderColor = Color.Gray;
            lblExtraValue.Dpi = 254f;
            lblExtraValue.Multiline = true;
            lblExtraValue.Name = UiStrings.LblExtraValueName();
            lblExtraValue.StylePriority.UseBorderColor = false;
            lblExtraValue.TextAlignment = TextAlignment.MiddleCenter;
            lblExtraValue.Weight = 1.3;
            //
            // rowNet
            //
            rowNet.Cells.AddRange(new XRTableCell[] { lblNetCaption, lblNetCurrency, lblNetValue });
            rowNet.Dpi = 254f;
            rowNet.Name = UiStrings.RowNetName();
            rowNet.Weight = 1d;
            //
            // lblNetCaption
            //
            lblNetCaption.BorderColor = Color.Gray;
            lblNetCaption.Dpi = 254f;
            lblNetCaption.Multiline = true;
            lblNetCaption.Name = UiStrings.LblNetCaptionName();
            lblNetCaption.StylePriority.UseBorderColor = false;
            lblNetCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblNetCaption.Weight = 2d;
            //
            // lblNetCurrency
            //
            lblNetCurrency.BorderColor = Color.Gray;
            lblNetCurrency.Dpi = 254f;
            lblNetCurrency.Multiline = true;
            lblNetCurrency.Name = UiStrings.LblNetCurrencyName();
            lblNetCurrency.StylePriority.UseBorderColor = false;
            lblNetCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblNetCurrency.Weight = 0.9;
            //
            // lblNetValue
            //
            lblNetValue.BorderColor = Color.Gray;
            lblNetValue.Dpi = 254f;
            lblNetValue.Multiline = true;
            lblNetValue.Name = UiStrings.LblNetValueName();
            lblNetValue.StylePriority.UseBorderColor = false;
            lblNetValue.TextAlignment = TextAlignment.MiddleCenter;
            lblNetValue.Weight = 1.3;
            //
            // rowPaid
            //
            rowPaid.Cells.AddRange(new XRTableCell[] { lblPaidCaption, lblPaidCurrency, lblPaidValue });
            rowPaid.Dpi = 254f;
            rowPaid.Name = UiStrings.RowPaidName();
            rowPaid.Weight = 1d;
            //
            // lblPaidCaption
            //
            lblPaidCaption.BorderColor = Color.Gray;
            lblPaidCaption.Dpi = 254f;
            lblPaidCaption.Multiline = true;
            lblPaidCaption.Name = UiStrings.LblPaidCaptionName();
            lblPaidCaption.StylePriority.UseBorderColor = false;
            lblPaidCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblPaidCaption.Weight = 2d;
            //
            // lblPaidCurrency
            //
            lblPaidCurrency.BorderColor = Color.Gray;
            lblPaidCurrency.Dpi = 254f;
            lblPaidCurrency.Multiline = true;
            lblPaidCurrency.Name = UiStrings.LblPaidCurrencyName();
            lblPaidCurrency.StylePriority.UseBorderColor = false;
            lblPaidCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblPaidCurrency.Weight = 0.9;
            //
            // lblPaidValue
            //
            lblPaidValue.BorderColor = Color.Gray;
            lblPaidValue.Dpi = 254f;
            lblPaidValue.Multiline = true;
            lblPaidValue.Name = UiStrings.LblPaidValueName();
            lblPaidValue.StylePriority.UseBorderColor = false;
            lblPaidValue.TextAlignment = TextAlignment.MiddleCenter;
            lblPaidValue.Weight = 1.3;
            //
            // rowRemaining
            //
            rowRemaining.Cells.AddRange(new XRTableCell[] { lblRemainingCaption, lblRemainingCurrency, lblRemainingValue });
            rowRemaining.Dpi = 254f;
            rowRemaining.Name = UiStrings.RowRemainingName();
            rowRemaining.Weight = 1d;
            //
            // lblRemainingCaption
            //
            lblRemainingCaption.BorderColor = Color.Gray;
            lblRemainingCaption.Dpi = 254f;
            lblRemainingCaption.Multiline = true;
            lblRemainingCaption.Name = UiStrings.LblRemainingCaptionName();
            lblRemainingCaption.StylePriority.UseBorderColor = false;
            lblRemainingCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblRemainingCaption.Weight = 2d;
            //
            // lblRemainingCurrency
            //
            lblRemainingCurrency.BorderColor = Color.Gray;
            lblRemainingCurrency.Dpi = 254f;
            lblRemainingCurrency.Multiline = true;
            lblRemainingCurrency.Name = UiStrings.LblRemainingCurrencyName();
            lblRemainingCurrency.StylePriority.UseBorderColor = false;
            lblRemainingCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblRemainingCurrency.Weight = 0.9;
            //
            // lblRemainingValue
            //
            lblRemainingValue.BorderColor = Color.Gray;
            lblRemainingValue.Dpi = 254f;
            lblRemainingValue.Multiline = true;
            lblRemainingValue.Name = UiStrings.LblRemainingValueName();
            lblRemainingValue.StylePriority.UseBorderColor = false;
            lblRemainingValue.TextAlignment = TextAlignment.MiddleCenter;
            lblRemainingValue.Weight = 1.3;
            //
            // rowGrandTotal
            //
            rowGrandTotal.Cells.AddRange(new XRTableCell[] { lblGrandTotalCaption, lblGrandTotalCurrency, lblGrandTotalValue });
            rowGrandTotal.Dpi = 254f;
            rowGrandTotal.Name = UiStrings.RowGrandTotalName();
            rowGrandTotal.Weight = 1d;
            //
            // lblGrandTotalCaption
            //
            lblGrandTotalCaption.BorderColor = Color.Gray;
            lblGrandTotalCaption.Dpi = 254f;
            lblGrandTotalCaption.Multiline = true;
            lblGrandTotalCaption.Name = UiStrings.LblGrandTotalCaptionName();
            lblGrandTotalCaption.StylePriority.UseBorderColor = false;
            lblGrandTotalCaption.TextAlignment = TextAlignment.MiddleCenter;
            lblGrandTotalCaption.Weight = 2d;
            //
            // lblGrandTotalCurrency
            //
            lblGrandTotalCurrency.BorderColor = Color.Gray;
            lblGrandTotalCurrency.Dpi = 254f;
            lblGrandTotalCurrency.Multiline = true;
            lblGrandTotalCurrency.Name = UiStrings.LblGrandTotalCurrencyName();
            lblGrandTotalCurrency.StylePriority.UseBorderColor = false;
            lblGrandTotalCurrency.TextAlignment = TextAlignment.MiddleCenter;
            lblGrandTotalCurrency.Weight = 0.9;
            //
            // lblGrandTotalValue
            //
            lblGrandTotalValue.BorderColor = Color.Gray;
            lblGrandTotalValue.Dpi = 254f;
            lblGrandTotalValue.Multiline = true;
            lblGrandTotalValue.Name = UiStrings.LblGrandTotalValueName();
            lblGrandTotalValue.StylePriority.UseBorderColor = false;
            lblGrandTotalValue.TextAlignment = TextAlignment.MiddleCenter;
            lblGrandTotalValue.Weight = 1.3;
            //
            // pnlReturnPolicy
            //
            pnlReturnPolicy.BorderColor = Color.Black;
            pnlReturnPolicy.Borders = BorderSide.All;
            pnlReturnPolicy.Controls.AddRange(new XRControl[] { lblPolicyTitle, lblPolicyText });
            pnlReturnPolicy.Dpi = 254f;
            pnlReturnPolicy.LocationFloat = new PointFloat(19.99989f, 406f);
            pnlReturnPolicy.Name = UiStrings.PnlReturnPolicyName();
            pnlReturnPolicy.SizeF = new SizeF(660f, 150.875f);
            pnlReturnPolicy.StylePriority.UseBorderColor = false;
            pnlReturnPolicy.StylePriority.UseBorders = false;
            //
            // lblPolicyTitle
            //
            lblPolicyTitle.Borders = BorderSide.None;
            lblPolicyTitle.Dpi = 254f;
            lblPolicyTitle.Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f, DXFontStyle.Bold);
            lblPolicyTitle.LocationFloat = new PointFloat(16.00018f, 10.58331f);
            lblPolicyTitle.Multiline = true;
            lblPolicyTitle.Name = UiStrings.LblPolicyTitleName();
            lblPolicyTitle.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            lblPolicyTitle.SizeF = new SizeF(626f, 55.93765f);
            lblPolicyTitle.StylePriority.UseBorders = false;
            lblPolicyTitle.StylePriority.UseFont = false;
            lblPolicyTitle.StylePriority.UseTextAlignment = false;
            lblPolicyTitle.Text = UiStrings.PolicyTitleText();
            lblPolicyTitle.TextAlignment = TextAlignment.MiddleCenter;
            //
            // lblPolicyText
            //
            lblPolicyText.Dpi = 254f;
            lblPolicyText.Font = new DXFont(UiStrings.DefaultFontFamily(), 7.5f);
            lblPolicyText.LocationFloat = new PointFloat(16f, 69.99988f);
            lblPolicyText.Multiline = true;
            lblPolicyText.Name = UiStrings.LblPolicyTextName();
            lblPolicyText.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            lblPolicyText.SizeF = new SizeF(628f, 68.00012f);
            lblPolicyText.StylePriority.UseFont = false;
            lblPolicyText.StylePriority.UseTextAlignment = false;
            lblPolicyText.TextAlignment = TextAlignment.TopCenter;
            //
            // pnlContact
            //
            pnlContact.BorderColor = Color.Black;
            pnlContact.Borders = BorderSide.All;
            pnlContact.Controls.AddRange(new XRControl[] { lblThanks, lblCompanyAddress, lblCompanyPhones, lblCompanyEmail });
            pnlContact.Dpi = 254f;
            pnlContact.LocationFloat = new PointFloat(19.99993f, 574.875f);
            pnlContact.Name = UiStrings.PnlContactName();
            pnlContact.SizeF = new SizeF(660.0001f, 198.1003f);
            pnlContact.StylePriority.UseBorderColor = false;
            pnlContact.StylePriority.UseBorders = false;
            //
            // lblThanks
            //
            lblThanks.Borders = BorderSide.None;
            lblThanks.Dpi = 254f;
            lblThanks.Font = new DXFont(UiStrings.DefaultFontFamily(), 10f, DXFontStyle.Bold);
            lblThanks.LocationFloat = new PointFloat(8.000114f, 12.27075f);
            lblThanks.Multiline = true;
            lblThanks.Name = UiStrings.LblThanksName();
            lblThanks.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            lblThanks.SizeF = new SizeF(643.9999f, 50.29181f);
            lblThanks.StylePriority.UseBorders = false;
            lblThanks.StylePriority.UseFont = false;
            lblThanks.StylePriority.UseTextAlignment = false;
            lblThanks.Text = UiStrings.ThanksText();
            lblThanks.TextAlignment = TextAlignment.MiddleCenter;
            //
            // lblCompanyAddress
            //
            lblCompanyAddress.Dpi = 254f;
            lblCompanyAddress.Font = new DXFont(UiStrings.DefaultFontFamily(), 8f, DXFontStyle.Bold);
            lblCompanyAddress.LocationFloat = new PointFloat(8.000015f, 64.5625f);
            lblCompanyAddress.Multiline = true;
            lblCompanyAddress.Name = UiStrings.LblCompanyAddressName();
            lblCompanyAddress.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            lblCompanyAddress.SizeF = new SizeF(644f, 40.58337f);
            lblCompanyAddress.StylePriority.UseFont = false;
            lblCompanyAddress.StylePriority.UseTextAlignment = false;
            lblCompanyAddress.Text = UiStrings.CompanyAddressPlaceholder();
            lblCompanyAddress.TextAlignment = TextAlignment.MiddleCenter;
            //
            // lblCompanyPhones
            //
            lblCompanyPhones.Dpi = 254f;
            lblCompanyPhones.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f);
            lblCompanyPhones.LocationFloat = new PointFloat(8.000015f, 109.1459f);
            lblCompanyPhones.Multiline = true;
            lblCompanyPhones.Name = UiStrings.LblCompanyPhonesName();
            lblCompanyPhones.SizeF = new SizeF(644f, 38.58331f);
            lblCompanyPhones.StylePriority.UseFont = false;
            lblCompanyPhones.StylePriority.UseTextAlignment = false;
            lblCompanyPhones.Text = UiStrings.CompanyPhonesPlaceholder();
            lblCompanyPhones.TextAlignment = TextAlignment.MiddleCenter;
            //
            // lblCompanyEmail
            //
            lblCompanyEmail.Dpi = 254f;
            lblCompanyEmail.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f);
            lblCompanyEmail.LocationFloat = new PointFloat(8.000015f, 150.7292f);
            lblCompanyEmail.Multiline = true;
            lblCompanyEmail.Name = UiStrings.LblCompanyEmailName();
            lblCompanyEmail.SizeF = new SizeF(644f, 38.58337f);
            lblCompanyEmail.StylePriority.UseFont = false;
            lblCompanyEmail.StylePriority.UseTextAlignment = false;
            lblCompanyEmail.Text = UiStrings.CompanyEmailPlaceholder();
            lblCompanyEmail.TextAlignment = TextAlignment.MiddleCenter;
            //
            // xrBarCodeInvoice
            //
            xrBarCodeInvoice.Alignment = TextAlignment.MiddleCenter;
            xrBarCodeInvoice.Dpi = 254f;
            xrBarCodeInvoice.LocationFloat = new PointFloat(270.0001f, 833f);
            xrBarCodeInvoice.Module = 4f;
            xrBarCodeInvoice.Name = UiStrings.XrBarCodeInvoiceName();
            xrBarCodeInvoice.Padding = new PaddingInfo(10, 10, 0, 0, 254f);
            xrBarCodeInvoice.ShowText = false;
            xrBarCodeInvoice.SizeF = new SizeF(200f, 120.0001f);
            xrBarCodeInvoice.Symbology = qrCodeGenerator1;
            xrBarCodeInvoice.Text = UiStrings.BarcodePlaceholder();
            xrBarCodeInvoice.Visible = false;
            //
            // lblSystem
            //
            lblSystem.Dpi = 254f;
            lblSystem.Font = new DXFont(UiStrings.DefaultFontFamily(), 7.5f);
            lblSystem.LocationFloat = new PointFloat(20.00005f, 793f);
            lblSystem.Multiline = true;
            lblSystem.Name = UiStrings.LblSystemName();
            lblSystem.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            lblSystem.SizeF = new SizeF(660f, 40f);
            lblSystem.StylePriority.UseFont = false;
            lblSystem.StylePriority.UseTextAlignment = false;
            lblSystem.Text = UiStrings.SystemFooterText();
            lblSystem.TextAlignment = TextAlignment.MiddleCenter;
            //
            // PaymentSummary
            //
            PaymentSummary.Dpi = 254f;
            PaymentSummary.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f, DXFontStyle.Bold);
            PaymentSummary.Multiline = true;
            PaymentSummary.Name = UiStrings.PaymentSummaryName();
            PaymentSummary.StylePriority.UseFont = false;
            PaymentSummary.StylePriority.UseTextAlignment = false;
            PaymentSummary.Text = UiStrings.NotSpecifiedText();
            PaymentSummary.TextAlignment = TextAlignment.MiddleCenter;
            PaymentSummary.Weight = 0.7398701678593874;
            //
            // RpInvoice80mmAr
            //
            Bands.AddRange(new Band[] { TopMargin, BottomMargin, Detail, ReportHeader, ReportFooter });
            Dpi = 254f;
            Font = new DXFont(UiStrings.DefaultFontFamily(), 9f);
            Margins = new DXMargins(34f, 13f, 10f, 13.08078f);
            PageHeight = 1700;
            PageWidth = 790;
            PaperKind = DXPaperKind.Custom;
            PrinterName = UiStrings.DefaultPrinterName();
            ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;
            RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;
            RollPaper = true;
            ShowPrintMarginsWarning = false;
            SnapGridSize = 25f;
            Version = UiStrings.ReportVersion();
            watermark1.Id = UiStrings.WatermarkId();
            Watermarks.AddRange(new Watermark[] { watermark1 });
            ((System.ComponentModel.ISupportInitialize)tblDetails).EndInit();
            ((System.ComponentModel.ISupportInitialize)tblMeta).EndInit();
            ((System.ComponentModel.ISupportInitialize)tblColumnsHeader).EndInit();
            ((System.ComponentModel.ISupportInitialize)tblTotals).EndInit();
            ((System.ComponentModel.ISupportInitialize)this).EndInit();
        }
    }
}
