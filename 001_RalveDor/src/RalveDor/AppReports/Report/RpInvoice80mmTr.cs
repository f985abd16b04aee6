/*
 * Builds an 80 mm roll-paper invoice receipt with DevExpress XtraReports. The header holds a logo,
 * company name, title and meta table, the detail band prints one row per item, and the footer
 * holds a totals table, optional return-policy and contact panels, a QR barcode and a system line.
 * A caller passes an item DataTable and a print context to BindData; the RestInvoicePrintContext
 * overloads convert their context first. BindData flattens the items into a four-column string
 * table and fills header and footer text from the context, falling back to application settings
 * and to metadata on the source table. It then applies appearance options, restacks the footer
 * blocks by visibility, and renders. All steps write to the same control fields, so the call order
 * inside BindData matters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Globalization;
using System.Reflection;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// Every coordinate and size in this report is in tenths of a millimetre, because
    /// InitializeComponent sets Dpi 254 and ReportUnit TenthsOfAMillimeter. A PageWidth of 790 is
    /// therefore 79 mm of roll paper.
    /// </summary>
    public class RpInvoice80mmTr : DevExpress.XtraReports.UI.XtraReport
    {
        /// <summary>
        /// Height of one visible totals row, in tenths of a millimetre (4.2 mm).
        /// RefreshLayoutPositions multiplies it by the number of rows left in tblTotals.
        /// </summary>
        private const float TotalRowHeight = 42f;
        /// <summary>
        /// Used only for the header date, so the AM/PM marker and digits follow en-US whatever the
        /// machine culture is. Money values use the invariant culture instead.
        /// </summary>
        private static readonly CultureInfo ReportCulture = new CultureInfo("en-US");

        /// <summary>
        /// Designer container, disposed in Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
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
        private XRTableCell lblPosNoValue;
        private XRTableCell lblDateCaption;
        private XRTableCell lblDateValue;
        private XRTableRow rowMeta2;
        private XRTableCell lblInvoiceNoCaption;
        private XRTableCell lblInvoiceNoValue;
        /// <summary>
        /// The single cell of the third meta row. It shows the payment label, optionally joined
        /// with the sale mode and the table or order number built by ResolvePaymentSummary.
        /// </summary>
        private XRTableCell PaymentSummary;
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
        private XRLabel lblSystem;
        /// <summary>
        /// Renders the invoice barcode value as a QR code. It starts hidden and is shown only by
        /// ApplyAppearanceOptions.
        /// </summary>
        private XRBarCode xrBarCodeInvoice;
        private XRPanel pnlContact;
        private XRLabel lblThanks;
        private XRLabel lblCompanyAddress;
        private XRLabel lblCompanyPhones;
        private XRLabel lblCompanyEmail;
        private XRPanel pnlReturnPolicy;
        private XRLabel lblPolicyTitle;
        private XRLabel lblPolicyText;
        private XRLabel lblPaymentSummary;

        /// <summary>
        /// InitializeComponent has to run first, because InitializeDefaults writes to labels that
        /// it creates.
        /// </summary>
        public RpInvoice80mmTr()
        {
            // Creates every band and control and sets the designer layout. The fixed totals rows
            // are built through SetupTotalsRow.
            InitializeComponent();
            // Fills company labels from application settings so the report shows something even if
            // BindData is never called.
            InitializeDefaults();
        }

        /// <summary>
        /// Main entry point. It prepares the data, fills every label, decides which footer blocks
        /// are visible, positions them and renders the document. Each step depends on the previous
        /// one: layout reads the row count and visibility flags that the earlier calls set.
        /// </summary>
        public void BindData(DataTable details, RalveDor.Classes.InvoicePrintContext context)
        {
            // A null context is replaced with an empty one, so every later step can read its
            // properties without null checks.
            if (context == null)
            {
                context = new RalveDor.Classes.InvoicePrintContext();
            }

            if (context.AppearanceOptions == null)
            {
                // Options left unset by the caller are taken from the appearance store. The footer
                // and appearance steps therefore always see a non-null options object here.
                context.AppearanceOptions = RalveDor.Classes.MelroliaInvoicePrintAppearanceStore.Load();
            }

            // The flattened table carries no ExtendedProperties. That is why the header step below
            // still receives the original details, because it reads metadata from them.
            DataTable reportDetails = BuildDetailsTable(details);

            ApplyContextToHeader(context, details);
            // Computes the totals and rebuilds tblTotals. This must run before
            // RefreshLayoutPositions, which sizes the table from its row count.
            ApplyContextToFooter(context);
            // Runs after the header step and rewrites the contact labels from the same sources,
            // leaving the final values in place before layout decides which of them are visible.
            ApplyContextAfterBind(context);
            // Binding happens after the text is set. Detail cells use expression bindings on the
            // ItemName, Qty, Price and Total columns of reportDetails.
            DataSource = reportDetails;
            // Sets the visibility of the return-policy, contact, barcode and system-line blocks,
            // which RefreshLayoutPositions then reads.
            ApplyAppearanceOptions(context.AppearanceOptions, context);
            RefreshLayoutPositions();
            // Renders the pages. Every label, visibility and position change has to happen before
            // this call to appear in the output.
            CreateDocument();
        }

        /// <summary>
        /// Alias for BindData with the same arguments and behaviour.
        /// </summary>
        public void LoadInvoiceData(DataTable details, RalveDor.Classes.InvoicePrintContext context)
        {
            BindData(details, context);
        }

        /// <summary>
        /// Converts the restaurant print context into the general InvoicePrintContext through
        /// CreateLegacyContext, then follows the normal binding path.
        /// </summary>
        public void BindData(DataTable details, RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            BindData(details, CreateLegacyContext(context));
        }

        /// <summary>
        /// Alias that resolves to the RestInvoicePrintContext overload of BindData.
        /// </summary>
        public void LoadInvoiceData(DataTable details, RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            BindData(details, context);
        }

        /// <summary>
        /// Presets the header and contact labels from application settings before any context is
        /// bound. Settings accessed through ?. give null when Default is null, and FirstNonEmpty
        /// then falls back to an empty string.
        /// </summary>
        private void InitializeDefaults()
        {
            // Any exception inside this block hides the logo. Label assignments that come after
            // the failing line are then skipped.
            try
            {
                lblCompanyName.Text = FirstNonEmpty(global::App.AppSettings2.Default?.ComName, "");
                lblInvoiceTitle.Text = $"فاتورة ضريبية";
                lblCompanyAddress.Text = FirstNonEmpty(global::App.AppSettings2.Default?.ComAddress, "");
                lblCompanyPhones.Text = FirstNonEmpty(global::App.AppSettings2.Default?.ComPhone, "");
                lblCompanyEmail.Text = string.Empty;
                lblSystem.Text = "Created by POS Suite www.pos-suite.example";

                CompanyInfo info = new CompanyInfo();
                picLogo.Image = RalveDor.Classes.MelroliaCompanyIdentity.Logo();
                // The logo stays visible only when the identity lookup returned an image.
                picLogo.Visible = picLogo.Image != null;
            }
            catch (Exception) { picLogo.Visible = false; }
        }

        /// <summary>
        /// Fills the header labels and meta cells. Each value takes the first non-blank candidate:
        /// the context, then application settings, then the empty-value marker. For example, a
        /// blank CashierName with UserName set to a value shows that UserName.
        /// </summary>
        private void ApplyContextToHeader(RalveDor.Classes.InvoicePrintContext context, DataTable details)
        {
            lblCompanyName.Text = FirstNonEmpty(context.CompanyName, global::App.AppSettings2.Default?.ComName, "");
            // The title comes from a report-language or invoice-type value when one resolves.
            // Otherwise it comes from markers in the invoice code, and finally from the default
            // Arabic title.
            lblInvoiceTitle.Text = ResolveInvoiceTitle(context, details);
            lblInvoiceNoValue.Text = ResolveInvoiceNumber(context);
            lblPosNoValue.Text = FirstNonEmpty(context.PosNo, UiStrings.EmptyMarker());
            PaymentSummary.Text = ResolvePaymentSummary(context, details);
            // DateTime.MinValue is the unset default of the context's date, so an unset date
            // prints the current time. The format gives day/month/year followed by a 12-hour time
            // with AM or PM.
            lblDateValue.Text = (context.InvoiceDate == DateTime.MinValue ? DateTime.Now : context.InvoiceDate).ToString("dd/MM/yyyy - hh:mm tt", ReportCulture);
            lblCashierValue.Text = FirstNonEmpty(context.CashierName, context.UserName, global::App.AppSettings2.Default?.CurrUserFullName, UiStrings.EmptyMarker());

            // A context logo always replaces the one loaded from the company identity. Without a
            // context logo, the previously loaded image, if any, decides visibility.
            if (context.CompanyLogo != null)
            {
                picLogo.Image = context.CompanyLogo;
                picLogo.Visible = true;
            }
            else
            {
                picLogo.Visible = picLogo.Image != null;
            }

            lblCompanyAddress.Text = FirstNonEmpty(context.CompanyAddress, global::App.AppSettings2.Default?.ComAddress, "");
            lblCompanyPhones.Text = FirstNonEmpty(context.CompanyPhone, global::App.AppSettings2.Default?.ComPhone, "");
            lblCompanyEmail.Text = FirstNonEmpty(context.CompanyEmail, string.Empty);
        }

        /// <summary>
        /// Computes every footer amount, fills the cells of each row to be shown, and rebuilds
        /// tblTotals so that it holds only those rows, in a fixed order. Zero in the context's
        /// NetAmount, GrandTotal and RemainingAmount means "not supplied", so those values are
        /// derived instead.
        /// </summary>
        private void ApplyContextToFooter(RalveDor.Classes.InvoicePrintContext context)
        {
            // BindData never passes null or missing options. These fallbacks only matter if this
            // method is reached another way, and they use the built-in defaults rather than the
            // stored options.
            if (context == null)
            {
                context = new RalveDor.Classes.InvoicePrintContext();
            }

            if (context.AppearanceOptions == null)
            {
                context.AppearanceOptions = RalveDor.Classes.MelroliaInvoicePrintAppearanceOptions.Defaults();
            }

            // Currency text takes the first non-blank of caption, symbol and name, then a fixed
            // Arabic currency abbreviation.
            string currency = FirstNonEmpty(context.CurrencyCaption, context.CurrencySymbol, context.CurrencyName, "ر.س");
            // A negative plan discount is treated as 0. Otherwise it would reduce both the
            // discount and the pre-discount total below.
            decimal planDiscount = Math.Max(0m, context.PlanDiscountTotal);
            decimal discountTotal = context.InvoiceDiscount + context.LineDiscountTotal + planDiscount;
            // Worked example with TotalBeforeDiscount 200, InvoiceDiscount 20, tax 27, Paid 150,
            // and all other amounts 0. Before-discount is 200, the discount total is 20, net is
            // max(0, 200 − 20 + 27) = 207, grand total is 207, and remaining is 207 − 0 − 150 =
            // 57.
            decimal totalBeforeDiscount = context.TotalBeforeDiscount != 0 ? context.TotalBeforeDiscount : GetTotalBeforeDiscount(context);
            // The plan discount is added back, so the before-discount line shows the amount before
            // that discount too. This happens even when TotalBeforeDiscount was supplied.
            totalBeforeDiscount += planDiscount;
            decimal netAmount = context.NetAmount != 0 ? context.NetAmount : Math.Max(0m, totalBeforeDiscount - discountTotal + context.TaxAmount + context.ExpensesAmount + context.ExtraAmount);
            decimal grandTotal = context.GrandTotal != 0 ? context.GrandTotal : netAmount;
            // Withholding is subtracted only here, so it lowers the remaining amount without
            // changing net or grand total. Both net and remaining are clamped at zero.
            decimal remaining = context.RemainingAmount != 0 ? context.RemainingAmount : Math.Max(0m, grandTotal - context.WithholdingAmount - context.PaidAmount);

            // Most rows need both their option flag and a non-zero amount. Withholding and paid
            // rows ignore the options and appear whenever their amount is non-zero.
            bool showInvoiceDiscount = context.AppearanceOptions.ShowInvoiceDiscount && HasAmount(discountTotal);
            bool showTax = context.AppearanceOptions.ShowTax && HasAmount(context.TaxAmount);
            bool showWithholding = HasAmount(context.WithholdingAmount);
            bool showExpenses = context.AppearanceOptions.ShowExpenses && HasAmount(context.ExpensesAmount);
            bool showExtra = context.AppearanceOptions.ShowExtra && HasAmount(context.ExtraAmount);
            bool showNet = context.AppearanceOptions.ShowNet && HasAmount(netAmount);
            bool showPaid = HasAmount(context.PaidAmount);
            bool showRemaining = context.AppearanceOptions.ShowRemaining && HasAmount(remaining);
            // The before-discount row is shown when it is non-zero and either another adjustment
            // row is shown or it differs from the grand total. For example, before-discount 100
            // and grand total 100 with no other rows hides it, so 100 is not printed twice.
            bool showBeforeDiscount = HasAmount(totalBeforeDiscount) && (showInvoiceDiscount || showTax || showWithholding || showExpenses || showExtra || showNet || !AmountsEqual(totalBeforeDiscount, grandTotal));

            // The designer fills all ten rows. Clearing them and re-adding only the visible ones
            // makes hidden rows disappear, and the printed order follows these calls rather than
            // the designer order.
            tblTotals.Rows.Clear();
            ConfigureTotalsRow(rowTotalBeforeDiscount, lblTotalBeforeDiscountCaption, lblTotalBeforeDiscountCurrency, lblTotalBeforeDiscountValue, "الإجمالي قبل الخصم", currency, totalBeforeDiscount, showBeforeDiscount, false);
            ConfigureTotalsRow(rowDiscount, lblDiscountCaption, lblDiscountCurrency, lblDiscountValue, "الخصم", currency, discountTotal, showInvoiceDiscount, false);
            ConfigureTotalsRow(rowTax, lblTaxCaption, lblTaxCurrency, lblTaxValue, "الضريبة", currency, context.TaxAmount, showTax, false);
            ConfigureTotalsRow(rowExpenses, lblExpensesCaption, lblExpensesCurrency, lblExpensesValue, "المصروف", currency, context.ExpensesAmount, showExpenses, false);
            ConfigureTotalsRow(rowExtra, lblExtraCaption, lblExtraCurrency, lblExtraValue, "إضافي", currency, context.ExtraAmount, showExtra, false);
            ConfigureTotalsRow(rowNet, lblNetCaption, lblNetCurrency, lblNetValue, "الصافي", currency, netAmount, showNet, false);
            ConfigureTotalsRow(rowWithholding, lblWithholdingCaption, lblWithholdingCurrency, lblWithholdingValue, "مبلغ الاستقطاع", currency, context.WithholdingAmount, showWithholding, false);
            ConfigureTotalsRow(rowPaid, lblPaidCaption, lblPaidCurrency, lblPaidValue, "تم سداد", currency, context.PaidAmount, showPaid, false);
            ConfigureTotalsRow(rowRemaining, lblRemainingCaption, lblRemainingCurrency, lblRemainingValue, "المتبقي", currency, remaining, showRemaining, false);
            // The grand total row is always added and uses the larger bold fonts, so tblTotals
            // never ends up empty after a bind.
            ConfigureTotalsRow(rowGrandTotal, lblGrandTotalCaption, lblGrandTotalCurrency, lblGrandTotalValue, "الإجمالي", currency, grandTotal, true, true);
        }

        /// <summary>
        /// Sets the system line and rewrites the contact labels. The address and phone fall back to
        /// application settings, and the email is left empty when the context gives none.
        /// PositionVisibleContactLabel later hides labels whose text is blank.
        /// </summary>
        private void ApplyContextAfterBind(RalveDor.Classes.InvoicePrintContext context)
        {
            lblSystem.Text = "Created by POS Suite www.pos-suite.example";
            string companyAddress = FirstNonEmpty(context.CompanyAddress, global::App.AppSettings2.Default?.ComAddress, "");
            string companyPhone = FirstNonEmpty(context.CompanyPhone, global::App.AppSettings2.Default?.ComPhone, "");
            string companyEmail = FirstNonEmpty(context.CompanyEmail, "");

            lblCompanyAddress.Text = companyAddress;
            lblCompanyPhones.Text = companyPhone;
            lblCompanyEmail.Text = companyEmail;
        }

        /// <summary>
        /// Applies the print options. Null options fall back to the built-in defaults. Controls
        /// that these options hide are skipped by RefreshLayoutPositions when it stacks the footer.
        /// </summary>
        private void ApplyAppearanceOptions(RalveDor.Classes.MelroliaInvoicePrintAppearanceOptions options, RalveDor.Classes.InvoicePrintContext context)
        {
            if (options == null)
            {
                options = RalveDor.Classes.MelroliaInvoicePrintAppearanceOptions.Defaults();
            }

            string policyText = options.ShowReturnPolicy
                ? RalveDor.Classes.MelroliaInvoicePrintAppearanceOptions.ReturnPolicyText(true)
                : string.Empty;
            lblPolicyText.Text = policyText;
            // The policy panel is tied to the text rather than only to the flag. An enabled option
            // that yields empty policy text still hides the panel.
            pnlReturnPolicy.Visible = policyText.Length > 0;

            pnlContact.Visible = options.ShowContactInfo;
            lblSystem.Visible = options.ShowMelroliaFooter;

            // The barcode takes the first non-blank of the explicit barcode value, the value the
            // context resolves, the invoice code and the invoice reference. The QR code is shown
            // only when a value exists and the option allows it.
            string barcodeValue = FirstNonEmpty(context.BarcodeValue, context.ResolveBarcodeValue(), context.InvoiceCode, context.InvoiceReference);
            xrBarCodeInvoice.Text = barcodeValue;
            xrBarCodeInvoice.Visible = options.ShowBarcode && !string.IsNullOrWhiteSpace(barcodeValue);
        }

        /// <summary>
        /// Stacks the footer blocks top to bottom from y = 10. Each visible block is placed at the
        /// running y, which then advances by the block's height plus a gap. Example: four totals
        /// rows make the table 168 high, so the next block starts at 10 + 168 + 18 = 196.
        /// </summary>
        private void RefreshLayoutPositions()
        {
            // The contact panel's height must be final before it is placed, because its height
            // moves every block below it.
            ApplyDynamicContactPanelLayout();

            float footerY = 10f;
            tblTotals.LocationFloat = new DevExpress.Utils.PointFloat(tblTotals.LocationFloat.X, footerY);
            // The table height is the visible row count times 42, with a minimum of one row.
            tblTotals.HeightF = Math.Max(TotalRowHeight, GetVisibleRowCount() * TotalRowHeight);
            footerY += tblTotals.HeightF + 18f;

            if (pnlReturnPolicy.Visible)
            {
                pnlReturnPolicy.LocationFloat = new DevExpress.Utils.PointFloat(pnlReturnPolicy.LocationFloat.X, footerY);
                footerY += pnlReturnPolicy.HeightF + 18f;
            }

            if (pnlContact.Visible)
            {
                pnlContact.LocationFloat = new DevExpress.Utils.PointFloat(pnlContact.LocationFloat.X, footerY);
                footerY += pnlContact.HeightF + 10f;
            }

            if (xrBarCodeInvoice.Visible)
            {
                xrBarCodeInvoice.LocationFloat = new DevExpress.Utils.PointFloat(xrBarCodeInvoice.LocationFloat.X, footerY);
                footerY += xrBarCodeInvoice.HeightF + 8f;
            }

            if (lblSystem.Visible)
            {
                lblSystem.LocationFloat = new DevExpress.Utils.PointFloat(lblSystem.LocationFloat.X, footerY);
                footerY += lblSystem.HeightF + 8f;
            }

            // The footer band is sized to the stacked content, never below 120 (12 mm), so it does
            // not keep the larger designer height.
            ReportFooter.HeightF = Math.Max(footerY, 120f);
        }

        /// <summary>
        /// Rebuilds the inside of the contact panel. The thanks line goes at y = 12, then each
        /// non-blank contact label goes below it. The panel height becomes y + 8, at least 70. A
        /// hidden panel is left untouched.
        /// </summary>
        private void ApplyDynamicContactPanelLayout()
        {
            if (!pnlContact.Visible)
            {
                return;
            }

            float y = 12f;
            lblThanks.LocationFloat = new DevExpress.Utils.PointFloat(8f, y);
            lblThanks.Visible = true;
            y += lblThanks.HeightF + 8f;

            PositionVisibleContactLabel(lblCompanyAddress, ref y);
            PositionVisibleContactLabel(lblCompanyPhones, ref y);
            PositionVisibleContactLabel(lblCompanyEmail, ref y);

            // Example: with only the address visible, y goes 12 → about 70.3 after the thanks line
            // → about 114.9 after the address, so the panel height is about 122.9.
            pnlContact.HeightF = Math.Max(70f, y + 8f);
        }

        /// <summary>
        /// Shows the label only when its text is non-blank and advances y by its height plus 4.
        /// Blank labels are hidden and take no space, so the next label moves up into their slot.
        /// </summary>
        private static void PositionVisibleContactLabel(XRLabel label, ref float y)
        {
            if (label == null)
            {
                return;
            }

            bool visible = !string.IsNullOrWhiteSpace(label.Text);
            label.Visible = visible;
            if (!visible)
            {
                return;
            }

            label.LocationFloat = new DevExpress.Utils.PointFloat(8f, y);
            y += label.HeightF + 4f;
        }

        /// <summary>
        /// Returns the rows currently in tblTotals, with a minimum of 1, so the table height is
        /// never zero. It counts only the rows re-added by ConfigureTotalsRow.
        /// </summary>
        private int GetVisibleRowCount()
        {
            return Math.Max(1, tblTotals?.Rows?.Count ?? 0);
        }

        /// <summary>
        /// Maps the restaurant context to the general one. Missing strings become empty, the date
        /// is the current time, and grand total equals net. Net uses Net when positive; otherwise
        /// it is Total − Discount, clamped at 0. Example: Net 0, Total 100, Discount 10 gives net
        /// 90, and pre-discount stays 100.
        /// </summary>
        private static RalveDor.Classes.InvoicePrintContext CreateLegacyContext(RalveDor.AppForms.Invoice.RestInvoicePrintContext context)
        {
            // A null input is replaced with a new restaurant context, so every property read below
            // has an object to read from.
            if (context == null)
            {
                context = new RalveDor.AppForms.Invoice.RestInvoicePrintContext();
            }

            decimal net = context.Net > 0 ? context.Net : Math.Max(0m, context.Total - context.Discount);

            // The invoice reference is copied only when positive. The order number fills PosNo
            // only when it has a positive value. Otherwise both stay empty.
            return new RalveDor.Classes.InvoicePrintContext
            {
                InvoiceID = context.InvoiceID,
                InvoiceReference = context.InvoiceRef > 0 ? context.InvoiceRef.ToString(CultureInfo.InvariantCulture) : string.Empty,
                InvoiceCode = context.InvoiceCode ?? string.Empty,
                InvoiceDate = DateTime.Now,
                PosNo = context.DailyOrderNo.HasValue && context.DailyOrderNo.Value > 0 ? context.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                CashierName = context.CashierName ?? string.Empty,
                CompanyName = context.CompanyName ?? string.Empty,
                CompanyAddress = context.CompanyAddress ?? string.Empty,
                CompanyPhone = context.CompanyPhone ?? string.Empty,
                CompanyLogo = context.CompanyLogo,
                CustomerName = context.CustomerName ?? string.Empty,
                CustomerPhone = context.CustomerPhone ?? string.Empty,
                CustomerAddress = context.CustomerAddress ?? string.Empty,
                TotalBeforeDiscount = context.Total > 0 ? context.Total : net + context.Discount,
                InvoiceDiscount = context.Discount,
                PaidAmount = context.Paid,
                RemainingAmount = context.Remaining,
                NetAmount = net,
                GrandTotal = net,
                CurrencyName = FirstNonEmpty(context.InvoiceCurrencyName, context.InvoiceCurrencySymbol, "ر.س"),
                CurrencySymbol = FirstNonEmpty(context.InvoiceCurrencySymbol, context.InvoiceCurrencyName, "ر.س"),
                SaleModeID = (int)context.SaleMode,
                SaleModeNameAr = RalveDor.AppForms.Invoice.RestInvoiceSaleModeHelper.ToArabic(context.SaleMode),
                SaleModeNameEn = RalveDor.AppForms.Invoice.RestInvoiceSaleModeHelper.ToEnglish(context.SaleMode),
                SaleModeNameTr = RalveDor.AppForms.Invoice.RestInvoiceSaleModeHelper.ToTurkish(context.SaleMode),
                OrderTypeNameAr = FirstNonEmpty(context.OrderTypeNameAr, RalveDor.AppForms.Invoice.RestInvoiceSaleModeHelper.ToArabic(context.SaleMode)),
                OrderTypeNameEn = FirstNonEmpty(context.OrderTypeNameEn, RalveDor.AppForms.Invoice.RestInvoiceSaleModeHelper.ToEnglish(context.SaleMode)),
                OrderTypeNameTr = FirstNonEmpty(context.OrderTypeNameTr, RalveDor.AppForms.Invoice.RestInvoiceSaleModeHelper.ToTurkish(context.SaleMode)),
                TableNo = context.TableNo ?? string.Empty,
                DailyOrderNo = context.DailyOrderNo,
                OrderCustomerName = context.OrderCustomerName ?? string.Empty,
                OrderCustomerPhone = context.OrderCustomerPhone ?? string.Empty,
                OrderCustomerAddress = context.OrderCustomerAddress ?? string.Empty,
                OrderNotes = context.Notes ?? string.Empty,
                InvoiceNote = context.Notes ?? string.Empty,
                PayTypeName = context.PaymentSplits != null && context.PaymentSplits.Count > 0
                    ? string.Join(" / ", context.PaymentSplits.Where(f => f != null && f.Amount > 0).Select(f => FirstNonEmpty(f.PayMethod, "غير محدد") + ": " + Money(f.Amount)))
                    : "غير محدد"
            };
        }

        /// <summary>
        /// Flattens invoice items into the four string columns that the detail cells bind to:
        /// ItemName, Qty, Price and Total. Rows first go through the invoice item normalizer. A
        /// null or empty source yields an empty table with the same columns, and the detail band
        /// then prints no rows.
        /// </summary>
        private static DataTable BuildDetailsTable(DataTable source)
        {
            if (source != null)
            {
                source = RalveDor.AppForms.Invoice.InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(source);
            }

            DataTable table = new DataTable("InvoiceItems");
            table.Columns.Add("ItemName", typeof(string));
            table.Columns.Add("Qty", typeof(string));
            table.Columns.Add("Price", typeof(string));
            table.Columns.Add("Total", typeof(string));

            if (source == null || source.Rows.Count == 0)
            {
                return table;
            }

            foreach (DataRow row in source.Rows)
            {
                // Reading values from a deleted DataRow throws, so deleted and detached rows are
                // skipped instead of printed.
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                {
                    continue;
                }

                // The item name takes the first non-blank column in this order. A row without any
                // of these columns gets the fixed Arabic placeholder name.
                string itemNameText = GetRowValueAny(row, "InvoiceItem_Full_Display", "InvoiceItem_Full_Names", "InvoiceItem_Full_Name", "InvoiceItem_Full", "ProductName", "ItemName", "InvoiceItem_DisplayText", "item_name");
                if (string.IsNullOrWhiteSpace(itemNameText))
                {
                    itemNameText = "بند غير محدد";
                }

                // Each amount uses the first present, non-null, parseable column in its list. The
                // field names from UiStrings are tried before the English fallbacks, and 0 is used
                // when none qualifies.
                decimal qty = GetDecimalRowValueAny(row, UiStrings.QuantityField(), UiStrings.QuantityAltField(), "Quantity", "Count", "ItemQty");
                decimal unitPrice = GetDecimalRowValueAny(row, UiStrings.PriceField(), UiStrings.PriceAltField(), "UnitPrice", "SalePrice", "SaleUnitPrice");
                decimal lineTotal = GetDecimalRowValueAny(row, UiStrings.TotalField(), "TotalAmount", "LineTotal", "LineNet", "NetAmount", "ItemNetPriceBeforeTax");

                // Missing unit prices are derived from the line. For example, quantity 3 and line
                // total 30 give a unit price of 10. The qty check prevents division by zero.
                if (unitPrice == 0 && qty != 0 && lineTotal != 0)
                {
                    unitPrice = lineTotal / qty;
                }

                // Missing line totals are computed. For example, quantity 2 at 4.5 gives 9.
                if (lineTotal == 0)
                {
                    lineTotal = qty * unitPrice;
                }

                // A quantity column already formatted as text is printed as it is. Only when none
                // exists is the numeric quantity formatted by FormatSmartQty.
                string qtyText = GetRowValueAny(row, "InvoiceItem_QtyText", "Qty", "ItemQty");
                if (string.IsNullOrWhiteSpace(qtyText))
                {
                    qtyText = FormatQty(qty);
                }

                table.Rows.Add(
                    itemNameText.Trim(),
                    qtyText,
                    Money(unitPrice),
                    Money(lineTotal)
                );
            }

            return table;
        }

        /// <summary>
        /// Fills one totals row and re-adds it to tblTotals. Hidden rows and rows with any null
        /// part return early without being added. Because BindData clears the table first, that
        /// leaves them off the receipt. Emphasized rows use 11 pt bold (10 pt for currency); the
        /// others use 9.5 pt regular.
        /// </summary>
        private void ConfigureTotalsRow(XRTableRow row, XRTableCell labelCell, XRTableCell currencyCell, XRTableCell valueCell, string label, string currency, decimal amount, bool visible, bool emphasize)
        {
            if (!visible || row == null || labelCell == null || currencyCell == null || valueCell == null)
            {
                return;
            }

            row.Weight = 1;
            labelCell.Text = label;
            currencyCell.Text = currency;
            valueCell.Text = Money(amount);
            labelCell.Font = new DevExpress.Drawing.DXFont("Arial", emphasize ? 11 : 9.5f, emphasize ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular);
            currencyCell.Font = new DevExpress.Drawing.DXFont("Arial", emphasize ? 10 : 9.5f, emphasize ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular);
            valueCell.Font = new DevExpress.Drawing.DXFont("Arial", emphasize ? 11 : 9.5f, emphasize ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular);
            tblTotals.Rows.Add(row);
        }

        /// <summary>
        /// Treats amounts within 0.0000001 of zero as zero, so tiny remainders from decimal
        /// arithmetic do not show a row.
        /// </summary>
        private static bool HasAmount(decimal amount)
        {
            return Math.Abs(amount) > 0.0000001m;
        }

        /// <summary>
        /// Uses the same 0.0000001 tolerance as HasAmount when comparing the pre-discount total
        /// with the grand total.
        /// </summary>
        private static bool AmountsEqual(decimal left, decimal right)
        {
            return Math.Abs(left - right) <= 0.0000001m;
        }

        /// <summary>
        /// Picks the invoice number from code, barcode value, reference, then a positive numeric
        /// ID, in that order. If all are blank it shows the empty-value marker.
        /// </summary>
        private static string ResolveInvoiceNumber(RalveDor.Classes.InvoicePrintContext context)
        {
            if (context == null)
            {
                return UiStrings.EmptyMarker();
            }

            string id = context.InvoiceID > 0 ? context.InvoiceID.ToString(CultureInfo.InvariantCulture) : string.Empty;
            return FirstNonEmpty(context.InvoiceCode, context.BarcodeValue, context.InvoiceReference, id, UiStrings.EmptyMarker());
        }

        /// <summary>
        /// Builds the third meta row. The payment text comes from the context, then from table
        /// metadata, then from the first data row that has one of the payment columns, then a fixed
        /// Arabic "unspecified" text. Alias replacement follows, and the sale-mode summary is
        /// appended.
        /// </summary>
        private static string ResolvePaymentSummary(RalveDor.Classes.InvoicePrintContext context, DataTable details = null)
        {
            string payment = FirstNonEmpty(
                context?.PayTypeName,
                GetMetadataValue(details, "PayMethod", "PaymentMethod", "SelectedCashName", "CashName", "PayCashName"),
                GetSharedDataSetValue(details, "PayMethod", "PaymentMethod", "SelectedCashName", "CashName", "PayCashName"),
                "غير محدد");

            string safeName = global::App.ReportHelpers.FormatPayTypeName(payment, payment);
            string combinedPayment = ToPaymentLabel(FirstNonEmpty(safeName, payment, "غير محدد"));

            // This receipt always asks for the Turkish sale-mode names and captions.
            string saleModeAndTable = ResolveInvoiceSaleModeAndTableSummary(context, details, "TR");
            return CombineSummaryParts(combinedPayment, saleModeAndTable);
        }

        /// <summary>
        /// Replaces known alias strings with canonical payment labels, in order. The default
        /// customer name and the unspecified alias both become the fixed "unspecified" text.
        /// Replace works on substrings, so an alias that appears inside a longer text is replaced
        /// there too.
        /// </summary>
        private static string ToPaymentLabel(string text)
        {
            return FirstNonEmpty(text, "غير محدد")
                .Replace(UiStrings.DefaultCustomerName(), "غير محدد")
                .Replace(UiStrings.UnspecifiedPaymentAlias(), "غير محدد")
                .Replace(UiStrings.PaymentAlias1A(), UiStrings.PaymentLabel1())
                .Replace(UiStrings.PaymentAlias1B(), UiStrings.PaymentLabel1())
                .Replace(UiStrings.PaymentAlias2A(), UiStrings.PaymentLabel2())
                .Replace(UiStrings.PaymentAlias2B(), UiStrings.PaymentLabel2())
                .Replace(UiStrings.PaymentAlias3A(), UiStrings.PaymentLabel3())
                .Replace(UiStrings.PaymentAlias3B(), UiStrings.PaymentLabel3())
                .Replace(UiStrings.PaymentAlias4A(), UiStrings.PaymentLabel4())
                .Replace(UiStrings.PaymentAlias5A(), UiStrings.PaymentLabel5())
                .Replace(UiStrings.PaymentAlias5B(), UiStrings.PaymentLabel5())
                .Trim();
        }

        /// <summary>
        /// Chooses sale-mode names by language: EN, TR, or Arabic for anything else. The mode comes
        /// from the context first, then table metadata, then row values. With no sale mode it
        /// returns empty, even when a table number exists. A table number wins over an order
        /// number. For example, table 7 under TR gives the mode followed by " | Masa 7".
        /// </summary>
        private static string ResolveInvoiceSaleModeAndTableSummary(RalveDor.Classes.InvoicePrintContext context, DataTable details, string reportLanguage)
        {
            string saleMode = string.Empty;
            if (string.Equals(reportLanguage, "EN", StringComparison.OrdinalIgnoreCase))
            {
                saleMode = FirstNonEmpty(
                    context?.SaleModeNameEn,
                    context?.OrderTypeNameEn,
                    GetMetadataValue(details, "InvoiceSaleModeNameEn", "SaleModeNameEn"),
                    GetSharedDataSetValue(details, "InvoiceSaleModeNameEn", "SaleModeNameEn"));
            }
            else if (string.Equals(reportLanguage, "TR", StringComparison.OrdinalIgnoreCase))
            {
                saleMode = FirstNonEmpty(
                    context?.SaleModeNameTr,
                    context?.OrderTypeNameTr,
                    GetMetadataValue(details, "InvoiceSaleModeNameTr", "SaleModeNameTr"),
                    GetSharedDataSetValue(details, "InvoiceSaleModeNameTr", "SaleModeNameTr"));
            }
            else
            {
                saleMode = FirstNonEmpty(
                    context?.SaleModeNameAr,
                    context?.OrderTypeNameAr,
                    GetMetadataValue(details, "InvoiceSaleModeNameAr", "SaleModeNameAr"),
                    GetSharedDataSetValue(details, "InvoiceSaleModeNameAr", "SaleModeNameAr"));
            }

            if (string.IsNullOrWhiteSpace(saleMode))
            {
                return string.Empty;
            }

            string tableNo = FirstNonEmpty(context?.TableNo, GetMetadataValue(details, "TableNo"), GetSharedDataSetValue(details, "TableNo"));
            // A positive daily order number from the context is used first. Otherwise the number
            // comes from metadata or row values as text.
            string orderNoText = context != null && context.DailyOrderNo.HasValue && context.DailyOrderNo.Value > 0
                ? context.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture)
                : FirstNonEmpty(GetMetadataValue(details, "DailyOrderNo"), GetSharedDataSetValue(details, "DailyOrderNo"));

            if (!string.IsNullOrWhiteSpace(tableNo))
            {
                if (string.Equals(reportLanguage, "EN", StringComparison.OrdinalIgnoreCase))
                {
                    return saleMode + " | Table " + tableNo;
                }

                if (string.Equals(reportLanguage, "TR", StringComparison.OrdinalIgnoreCase))
                {
                    return saleMode + " | Masa " + tableNo;
                }

                return saleMode + " | " + "الطاولة رقم " + tableNo;
            }

            if (!string.IsNullOrWhiteSpace(orderNoText))
            {
                if (string.Equals(reportLanguage, "EN", StringComparison.OrdinalIgnoreCase))
                {
                    return saleMode + " | PNo " + orderNoText;
                }

                if (string.Equals(reportLanguage, "TR", StringComparison.OrdinalIgnoreCase))
                {
                    return saleMode + " | SiraNo " + orderNoText;
                }

                return saleMode + " | " + "رقم الطلب " + orderNoText;
            }

            return saleMode;
        }

        /// <summary>
        /// Joins two summary parts with "  |  ". If either part is blank, the other is returned
        /// trimmed. If the first already contains the second (case-insensitive), only the first is
        /// returned. For example, "Cash" and "Dine" give "Cash  |  Dine".
        /// </summary>
        private static string CombineSummaryParts(string first, string second)
        {
            first = first ?? string.Empty;
            second = second ?? string.Empty;

            if (string.IsNullOrWhiteSpace(first))
            {
                return second.Trim();
            }

            if (string.IsNullOrWhiteSpace(second))
            {
                return first.Trim();
            }

            if (first.IndexOf(second, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return first.Trim();
            }

            return first.Trim() + "  |  " + second.Trim();
        }

        /// <summary>
        /// Looks for a title source under several language-like names: first as context properties
        /// by reflection, then as table metadata, then as row columns. The found text is formatted
        /// by ReportHelpers and normalized. If that yields nothing, the title comes from markers in
        /// the invoice code, and finally from the default title.
        /// </summary>
        private static string ResolveInvoiceTitle(RalveDor.Classes.InvoicePrintContext context, DataTable details = null)
        {
            string titleSource = FirstNonEmpty(
                GetContextValue(context, "ReportLanguage", "ReportLanguageForComments", "ReportLang", "PrintLanguage", "PrintLang", "InvoiceLanguage", "InvoiceLang", "Lang", "Language"),
                GetMetadataValue(details, "ReportLanguage", "ReportLanguageForComments", "ReportLang", "PrintLanguage", "PrintLang", "InvoiceLanguage", "InvoiceLang", "Lang", "Language"),
                GetSharedDataSetValue(details, "ReportLanguage", "ReportLanguageForComments", "ReportLang", "PrintLanguage", "PrintLang", "InvoiceLanguage", "InvoiceLang", "Lang", "Language"));

            string title = NormalizeInvoiceTitle(global::App.ReportHelpers.FormatInvoiceTypeName(titleSource, titleSource));
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }

            string codeTitle = ResolveInvoiceTitleFromCode(context?.InvoiceCode);
            return FirstNonEmpty(codeTitle, "فاتورة ضريبية");
        }

        /// <summary>
        /// Maps known title spellings to canonical titles by exact, case-sensitive comparison. The
        /// first group that matches wins. Unknown non-blank text is returned trimmed and unchanged.
        /// Blank text and the fixed Arabic "not specified" marker give empty, which lets
        /// ResolveInvoiceTitle fall back to the invoice code.
        /// </summary>
        private static string NormalizeInvoiceTitle(string text)
        {
            string safeText = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(safeText))
            {
                return string.Empty;
            }

            if (safeText == "ليس محدد")
            {
                return string.Empty;
            }

            if (MatchesAny(safeText, UiStrings.TitleVariant0Alias1(), UiStrings.TitleVariant0Alias2(), "فاتورة ضريبية", UiStrings.SimplifiedInvoiceTitle(), UiStrings.TitleVariant0Alias3(), UiStrings.TitleVariant0Alias4(), UiStrings.TitleVariant0Alias5(), UiStrings.TitleVariant0Alias6()))
            {
                return "فاتورة ضريبية";
            }
            if (MatchesAny(safeText, UiStrings.TitleVariant1Alias1(), UiStrings.TaxInvoiceKeyword(), UiStrings.TitleVariant1Alias2(), UiStrings.TaxInvoiceTitle(), UiStrings.TitleVariant1Alias3()))
            {
                return UiStrings.TitleVariant1();
            }
            if (MatchesAny(safeText, UiStrings.TitleVariant2Alias1(), UiStrings.TitleVariant2Alias2(), UiStrings.TitleVariant2Alias3()))
            {
                return UiStrings.TitleVariant2();
            }
            if (MatchesAny(safeText, UiStrings.TitleVariant3Alias1(), UiStrings.TitleVariant3Alias2(), UiStrings.TitleVariant3Alias3()))
            {
                return UiStrings.TitleVariant3();
            }
            if (MatchesAny(safeText, UiStrings.TitleVariant4Alias1(), UiStrings.TitleVariant4Alias2()))
            {
                return UiStrings.TitleVariant4();
            }
            if (MatchesAny(safeText, UiStrings.TitleVariant5Alias1(), UiStrings.TitleVariant5Alias2()))
            {
                return UiStrings.TitleVariant5();
            }
            if (MatchesAny(safeText, UiStrings.TitleVariant6Alias1(), UiStrings.TitleVariant6Alias2(), UiStrings.TitleVariant6Alias3()))
            {
                return UiStrings.TitleVariant6();
            }
            if (MatchesAny(safeText, UiStrings.TitleVariant7Alias1(), UiStrings.TitleVariant7Alias2()))
            {
                return UiStrings.TitleVariant7();
            }

            return safeText;
        }

        /// <summary>
        /// Upper-cases the invoice code with the invariant culture and checks the markers in a
        /// fixed order. A code containing several markers gets the title of the earliest one
        /// checked. A code with no marker returns empty.
        /// </summary>
        private static string ResolveInvoiceTitleFromCode(string invoiceCode)
        {
            string code = (invoiceCode ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(code))
            {
                return string.Empty;
            }

            if (code.Contains(UiStrings.TitleVariant3CodeMarker()))
            {
                return UiStrings.TitleVariant3();
            }
            if (code.Contains(UiStrings.TitleVariant2CodeMarker()))
            {
                return UiStrings.TitleVariant2();
            }
            if (code.Contains(UiStrings.TitleVariant5CodeMarker()))
            {
                return UiStrings.TitleVariant5();
            }
            if (code.Contains(UiStrings.TitleVariant4CodeMarker()))
            {
                return UiStrings.TitleVariant4();
            }
            if (code.Contains(UiStrings.TitleVariant1CodeMarker()))
            {
                return UiStrings.TitleVariant1();
            }
            if (code.Contains(UiStrings.TitleVariant0CodeMarker()))
            {
                return "فاتورة ضريبية";
            }
            if (code.Contains(UiStrings.TitleVariant6CodeMarker()))
            {
                return UiStrings.TitleVariant6();
            }
            if (code.Contains(UiStrings.TitleVariant7CodeMarker()))
            {
                return UiStrings.TitleVariant7();
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses ordinal string equality, so differences in case or surrounding spaces do not match.
        /// </summary>
        private static bool MatchesAny(string value, params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (value == candidate)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads string values stored in the table's ExtendedProperties. Keys are tried in order,
        /// and the first non-blank value is returned trimmed.
        /// </summary>
        private static string GetMetadataValue(DataTable table, params string[] keys)
        {
            if (table == null || table.ExtendedProperties == null || keys == null)
            {
                return string.Empty;
            }

            foreach (string key in keys)
            {
                if (table.ExtendedProperties.ContainsKey(key))
                {
                    string value = Convert.ToString(table.ExtendedProperties[key]);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Scans rows top to bottom and returns the first non-blank value found under any of the
        /// keys, skipping deleted or detached rows. For example, if row 1 lacks the column value
        /// and row 2 has it, row 2's value is used.
        /// </summary>
        private static string GetSharedDataSetValue(DataTable sourceTable, params string[] keys)
        {
            if (sourceTable == null || sourceTable.Rows.Count == 0)
            {
                return string.Empty;
            }

            foreach (DataRow row in sourceTable.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                {
                    continue;
                }

                string value = GetRowValueAny(row, keys);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads public properties by name through reflection, so context types without a property
        /// are skipped rather than failing to compile. A getter that throws is skipped, and the
        /// next name is tried.
        /// </summary>
        private static string GetContextValue(RalveDor.Classes.InvoicePrintContext context, params string[] propertyNames)
        {
            if (context == null || propertyNames == null)
            {
                return string.Empty;
            }

            foreach (string propertyName in propertyNames)
            {
                PropertyInfo property = context.GetType().GetProperty(propertyName);
                if (property == null || !property.CanRead)
                {
                    continue;
                }

                object value;
                try
                {
                    value = property.GetValue(context, null);
                }
                catch (TargetInvocationException)
                {
                    continue;
                }

                string text = Convert.ToString(value);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first column, in argument order, that exists in the table, is not DBNull and
        /// is non-blank, trimmed. It returns empty for a missing table, a deleted or detached row,
        /// or when no column qualifies.
        /// </summary>
        private static string GetRowValueAny(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null)
            {
                return string.Empty;
            }

            if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
            {
                return string.Empty;
            }

            foreach (string column in columns)
            {
                if (row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                {
                    string value = Convert.ToString(row[column]);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts the first usable column to decimal. Decimal values are returned directly.
        /// Double and float are converted, and an overflow moves on to the next column. Other
        /// values are parsed as text with the invariant culture, then the current culture. Text
        /// that fails both parses moves on to the next column, and 0 is returned when none
        /// succeeds.
        /// </summary>
        private static decimal GetDecimalRowValueAny(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null)
            {
                return 0;
            }

            if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
            {
                return 0;
            }

            foreach (string column in columns)
            {
                if (row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                {
                    object raw = row[column];
                    if (raw is decimal)
                    {
                        return (decimal)raw;
                    }

                    try
                    {
                        if (raw is double)
                        {
                            return Convert.ToDecimal((double)raw);
                        }
                        if (raw is float)
                        {
                            return Convert.ToDecimal((float)raw);
                        }
                    }
                    catch (OverflowException)
                    {
                        continue;
                    }

                    decimal parsed;
                    if (decimal.TryParse(Convert.ToString(raw), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                    {
                        return parsed;
                    }
                    if (decimal.TryParse(Convert.ToString(raw), NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
                    {
                        return parsed;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed. It returns empty
        /// when there are none, so callers end with an explicit fallback when they need visible
        /// text.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Prints up to two decimals with a dot and no trailing zeros. For example, 7 prints "7"
        /// and 12.5 prints "12.5".
        /// </summary>
        private static string Money(decimal value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string FormatQty(decimal qty)
        {
            return RalveDor.AppForms.Invoice.InvoicePrintableItemNormalizer.FormatSmartQty(qty);
        }

        /// <summary>
        /// Reconstructs the pre-discount amount when it is not supplied. It adds the invoice and
        /// line discounts to the grand total, or to net when the grand total is 0. Example: grand
        /// total 100, invoice discount 10, line discount 5 gives 115. The plan discount is added
        /// separately by the caller.
        /// </summary>
        private static decimal GetTotalBeforeDiscount(RalveDor.Classes.InvoicePrintContext context)
        {
            if (context == null)
            {
                return 0;
            }

            if (context.TotalBeforeDiscount != 0)
            {
                return context.TotalBeforeDiscount;
            }

            if (context.GrandTotal != 0)
            {
                return context.GrandTotal + context.InvoiceDiscount + context.LineDiscountTotal;
            }

            if (context.NetAmount != 0)
            {
                return context.NetAmount + context.InvoiceDiscount + context.LineDiscountTotal;
            }

            return 0;
        }

        /// <summary>
        /// Disposes the designer container only on explicit disposal, then lets the base report
        /// release its own resources.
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
        /// Designer setup. The page is 79 mm wide on roll paper. Header and detail tables share the
        /// column weights 2.65, 0.7, 0.95 and 1.1 so their columns line up. tblTotals starts with
        /// all ten rows, and the barcode uses a QR generator and starts hidden. BeginInit and
        /// EndInit bracket all changes so the tables and the report apply them together.
        /// </summary>
        private void InitializeComponent()
        {
            QRCodeGenerator qrCodeGenerator1 = new QRCodeGenerator();
            XRWatermark xrWatermark1 = new XRWatermark();
            XRTableRow rowMeta3 = new XRTableRow();
            this.TopMargin = new TopMarginBand();
            this.BottomMargin = new BottomMarginBand();
            this.Detail = new DetailBand();
            this.tblDetails = new XRTable();
            this.rowDetail = new XRTableRow();
            this.cellItemName = new XRTableCell();
            this.cellQty = new XRTableCell();
            this.cellPrice = new XRTableCell();
            this.cellLineTotal = new XRTableCell();
            this.ReportHeader = new ReportHeaderBand();
            this.picLogo = new XRPictureBox();
            this.lblCompanyName = new XRLabel();
            this.lblInvoiceTitle = new XRLabel();
            this.lineTitleLeft = new XRLine();
            this.lineTitleRight = new XRLine();
            this.tblMeta = new XRTable();
            this.rowMeta1 = new XRTableRow();
            this.lblPosNoCaption = new XRTableCell();
            this.lblInvoiceNoValue = new XRTableCell();
            this.lblDateCaption = new XRTableCell();
            this.lblDateValue = new XRTableCell();
            this.rowMeta2 = new XRTableRow();
            this.lblInvoiceNoCaption = new XRTableCell();
            this.PaymentSummary = new XRTableCell();
            this.lblCashierCaption = new XRTableCell();
            this.lblCashierValue = new XRTableCell();
            this.tblColumnsHeader = new XRTable();
            this.rowColumnsHeader = new XRTableRow();
            this.hItem = new XRTableCell();
            this.hQty = new XRTableCell();
            this.hPrice = new XRTableCell();
            this.hTotal = new XRTableCell();
            this.lblPosNoValue = new XRTableCell();
            this.ReportFooter = new ReportFooterBand();
            this.lblSystem = new XRLabel();
            this.xrBarCodeInvoice = new XRBarCode();
            this.pnlContact = new XRPanel();
            this.lblThanks = new XRLabel();
            this.lblCompanyAddress = new XRLabel();
            this.lblCompanyPhones = new XRLabel();
            this.lblCompanyEmail = new XRLabel();
            this.pnlReturnPolicy = new XRPanel();
            this.lblPolicyTitle = new XRLabel();
            this.lblPolicyText = new XRLabel();
            this.tblTotals = new XRTable();
            this.rowTotalBeforeDiscount = new XRTableRow();
            this.lblTotalBeforeDiscountCaption = new XRTableCell();
            this.lblTotalBeforeDiscountCurrency = new XRTableCell();
            this.lblTotalBeforeDiscountValue = new XRTableCell();
            this.rowDiscount = new XRTableRow();
            this.lblDiscountCaption = new XRTableCell();
            this.lblDiscountCurrency = new XRTableCell();
            this.lblDiscountValue = new XRTableCell();
            this.rowTax = new XRTableRow();
            this.lblTaxCaption = new XRTableCell();
            this.lblTaxCurrency = new XRTableCell();
            this.lblTaxValue = new XRTableCell();
            this.rowWithholding = new XRTableRow();
            this.lblWithholdingCaption = new XRTableCell();
            this.lblWithholdingCurrency = new XRTableCell();
            this.lblWithholdingValue = new XRTableCell();
            this.rowExpenses = new XRTableRow();
            this.lblExpensesCaption = new XRTableCell();
            this.lblExpensesCurrency = new XRTableCell();
            this.lblExpensesValue = new XRTableCell();
            this.rowExtra = new XRTableRow();
            this.lblExtraCaption = new XRTableCell();
            this.lblExtraCurrency = new XRTableCell();
            this.lblExtraValue = new XRTableCell();
            this.rowNet = new XRTableRow();
            this.lblNetCaption = new XRTableCell();
            this.lblNetCurrency = new XRTableCell();
            this.lblNetValue = new XRTableCell();
            this.rowPaid = new XRTableRow();
            this.lblPaidCaption = new XRTableCell();
            this.lblPaidCurrency = new XRTableCell();
            this.lblPaidValue = new XRTableCell();
            this.rowRemaining = new XRTableRow();
            this.lblRemainingCaption = new XRTableCell();
            this.lblRemainingCurrency = new XRTableCell();
            this.lblRemainingValue = new XRTableCell();
            this.rowGrandTotal = new XRTableRow();
            this.lblGrandTotalCaption = new XRTableCell();
            this.lblGrandTotalCurrency = new XRTableCell();
            this.lblGrandTotalValue = new XRTableCell();
            this.lblPaymentSummary = new XRLabel();
            ((ISupportInitialize)this.tblDetails).BeginInit();
            ((ISupportInitialize)this.tblMeta).BeginInit();
            ((ISupportInitialize)this.tblColumnsHeader).BeginInit();
            ((ISupportInitialize)this.tblTotals).BeginInit();
            ((ISupportInitialize)this).BeginInit();

            this.TopMargin.Dpi = 254F;
            this.TopMargin.HeightF = 10F;
            this.TopMargin.Name = "TopMargin";

            this.BottomMargin.Dpi = 254F;
            this.BottomMargin.HeightF = 10.68749F;
            this.BottomMargin.Name = "BottomMargin";

            this.Detail.Controls.AddRange(new XRControl[] { this.tblDetails });
            this.Detail.Dpi = 254F;
            this.Detail.HeightF = 50F;
            this.Detail.Name = "Detail";

            this.tblDetails.BorderColor = Color.Gray;
            this.tblDetails.Borders = BorderSide.Bottom;
            this.tblDetails.Dpi = 254F;
            this.tblDetails.Font = new DevExpress.Drawing.DXFont("Arial", 8F);
            this.tblDetails.LocationFloat = new DevExpress.Utils.PointFloat(20F, 0F);
            this.tblDetails.Name = "tblDetails";
            this.tblDetails.Padding = new PaddingInfo(6, 6, 0, 0, 254F);
            this.tblDetails.Rows.AddRange(new XRTableRow[] { this.rowDetail });
            this.tblDetails.SizeF = new SizeF(660F, 50F);
            this.tblDetails.StylePriority.UseBorderColor = false;
            this.tblDetails.StylePriority.UseBorders = false;
            this.tblDetails.StylePriority.UseFont = false;
            this.tblDetails.StylePriority.UsePadding = false;
            this.tblDetails.StylePriority.UseTextAlignment = false;
            this.tblDetails.TextAlignment = TextAlignment.MiddleCenter;

            this.rowDetail.Cells.AddRange(new XRTableCell[] { this.cellItemName, this.cellQty, this.cellPrice, this.cellLineTotal });
            this.rowDetail.Dpi = 254F;
            this.rowDetail.Name = "rowDetail";
            this.rowDetail.Weight = 1D;

            this.cellItemName.Dpi = 254F;
            this.cellItemName.ExpressionBindings.AddRange(new ExpressionBinding[] { new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), "[ItemName]") });
            this.cellItemName.Multiline = true;
            this.cellItemName.Name = "cellItemName";
            this.cellItemName.Padding = new PaddingInfo(8, 8, 0, 0, 254F);
            this.cellItemName.StylePriority.UsePadding = false;
            this.cellItemName.StylePriority.UseTextAlignment = false;
            this.cellItemName.TextAlignment = TextAlignment.MiddleCenter;
            this.cellItemName.Weight = 2.65D;

            this.cellQty.Dpi = 254F;
            this.cellQty.ExpressionBindings.AddRange(new ExpressionBinding[] { new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), "[Qty]") });
            this.cellQty.Multiline = true;
            this.cellQty.Name = "cellQty";
            this.cellQty.Weight = 0.7D;

            this.cellPrice.Dpi = 254F;
            this.cellPrice.ExpressionBindings.AddRange(new ExpressionBinding[] { new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), "[Price]") });
            this.cellPrice.Multiline = true;
            this.cellPrice.Name = "cellPrice";
            this.cellPrice.Weight = 0.95D;

            this.cellLineTotal.Dpi = 254F;
            this.cellLineTotal.ExpressionBindings.AddRange(new ExpressionBinding[] { new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), "[Total]") });
            this.cellLineTotal.Multiline = true;
            this.cellLineTotal.Name = "cellLineTotal";
            this.cellLineTotal.Weight = 1.1D;

            this.ReportHeader.Controls.AddRange(new XRControl[] { this.picLogo, this.lblCompanyName, this.lblInvoiceTitle, this.lineTitleLeft, this.lineTitleRight, this.tblMeta, this.tblColumnsHeader });
            this.ReportHeader.Dpi = 254F;
            this.ReportHeader.HeightF = 430F;
            this.ReportHeader.Name = "ReportHeader";

            this.picLogo.Dpi = 254F;
            this.picLogo.LocationFloat = new DevExpress.Utils.PointFloat(270F, 6F);
            this.picLogo.Name = "picLogo";
            this.picLogo.SizeF = new SizeF(160F, 103F);
            this.picLogo.Sizing = ImageSizeMode.ZoomImage;

            this.lblCompanyName.Dpi = 254F;
            this.lblCompanyName.Font = new DevExpress.Drawing.DXFont("Arial", 24F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCompanyName.LocationFloat = new DevExpress.Utils.PointFloat(20F, 112F);
            this.lblCompanyName.Multiline = true;
            this.lblCompanyName.Name = "lblCompanyName";
            this.lblCompanyName.RightToLeft = RightToLeft.No;
            this.lblCompanyName.SizeF = new SizeF(660F, 70F);
            this.lblCompanyName.StylePriority.UseFont = false;
            this.lblCompanyName.StylePriority.UseTextAlignment = false;
            this.lblCompanyName.Text = UiStrings.CompanyNamePlaceholder();
            this.lblCompanyName.TextAlignment = TextAlignment.MiddleCenter;

            this.lblInvoiceTitle.Dpi = 254F;
            this.lblInvoiceTitle.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblInvoiceTitle.LocationFloat = new DevExpress.Utils.PointFloat(230F, 184F);
            this.lblInvoiceTitle.Multiline = true;
            this.lblInvoiceTitle.Name = "lblInvoiceTitle";
            this.lblInvoiceTitle.RightToLeft = RightToLeft.No;
            this.lblInvoiceTitle.SizeF = new SizeF(240F, 38F);
            this.lblInvoiceTitle.StylePriority.UseFont = false;
            this.lblInvoiceTitle.StylePriority.UseTextAlignment = false;
            this.lblInvoiceTitle.Text = "فاتورة ضريبية";
            this.lblInvoiceTitle.TextAlignment = TextAlignment.MiddleCenter;

            this.lineTitleLeft.Dpi = 254F;
            this.lineTitleLeft.LocationFloat = new DevExpress.Utils.PointFloat(100F, 200F);
            this.lineTitleLeft.Name = "lineTitleLeft";
            this.lineTitleLeft.SizeF = new SizeF(120F, 12F);

            this.lineTitleRight.Dpi = 254F;
            this.lineTitleRight.LocationFloat = new DevExpress.Utils.PointFloat(480F, 200F);
            this.lineTitleRight.Name = "lineTitleRight";
            this.lineTitleRight.SizeF = new SizeF(120F, 12F);

            this.tblMeta.BorderColor = Color.Black;
            this.tblMeta.Borders = BorderSide.All;
            this.tblMeta.Dpi = 254F;
            this.tblMeta.Font = new DevExpress.Drawing.DXFont("Arial", 8.5F);
            this.tblMeta.LocationFloat = new DevExpress.Utils.PointFloat(20F, 236F);
            this.tblMeta.Name = "tblMeta";
            this.tblMeta.Padding = new PaddingInfo(6, 6, 0, 0, 254F);
            this.tblMeta.Rows.AddRange(new XRTableRow[] { this.rowMeta1, this.rowMeta2, rowMeta3 });
            this.tblMeta.SizeF = new SizeF(660F, 110F);
            this.tblMeta.StylePriority.UseBorderColor = false;
            this.tblMeta.StylePriority.UseBorders = false;
            this.tblMeta.StylePriority.UseFont = false;
            this.tblMeta.StylePriority.UsePadding = false;
            this.tblMeta.StylePriority.UseTextAlignment = false;
            this.tblMeta.TextAlignment = TextAlignment.MiddleCenter;

            this.rowMeta1.Cells.AddRange(new XRTableCell[] { this.lblPosNoCaption, this.lblPosNoValue, this.lblDateCaption, this.lblDateValue });
            this.rowMeta1.Dpi = 254F;
            this.rowMeta1.Name = "rowMeta1";
            this.rowMeta1.Weight = 1D;

            this.lblPosNoCaption.Dpi = 254F;
            this.lblPosNoCaption.Font = new DevExpress.Drawing.DXFont("Arial", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblPosNoCaption.Multiline = true;
            this.lblPosNoCaption.Name = "lblPosNoCaption";
            this.lblPosNoCaption.StylePriority.UseFont = false;
            this.lblPosNoCaption.Text = UiStrings.PosNoCaption();
            this.lblPosNoCaption.Weight = 0.9D;

            this.lblInvoiceNoValue.Dpi = 254F;
            this.lblInvoiceNoValue.Multiline = true;
            this.lblInvoiceNoValue.Name = "lblInvoiceNoValue";
            this.lblInvoiceNoValue.Text = UiStrings.NumberPlaceholder();
            this.lblInvoiceNoValue.Weight = 0.8D;

            this.lblDateCaption.Dpi = 254F;
            this.lblDateCaption.Font = new DevExpress.Drawing.DXFont("Arial", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDateCaption.Multiline = true;
            this.lblDateCaption.Name = "lblDateCaption";
            this.lblDateCaption.StylePriority.UseFont = false;
            this.lblDateCaption.Text = UiStrings.DateCaption();
            this.lblDateCaption.Weight = 0.7D;

            this.lblDateValue.Dpi = 254F;
            this.lblDateValue.Multiline = true;
            this.lblDateValue.Name = "lblDateValue";
            this.lblDateValue.Text = UiStrings.DatePlaceholder();
            this.lblDateValue.Weight = 1.25D;

            this.rowMeta2.Cells.AddRange(new XRTableCell[] { this.lblInvoiceNoCaption, this.lblInvoiceNoValue, this.lblCashierCaption, this.lblCashierValue });
            this.rowMeta2.Dpi = 254F;
            this.rowMeta2.Name = "rowMeta2";
            this.rowMeta2.Weight = 1D;

            rowMeta3.Cells.Add(this.PaymentSummary);
            rowMeta3.Dpi = 254F;
            rowMeta3.Name = "rowMeta3";
            rowMeta3.Weight = 1D;

            this.lblInvoiceNoCaption.Dpi = 254F;
            this.lblInvoiceNoCaption.Font = new DevExpress.Drawing.DXFont("Arial", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblInvoiceNoCaption.Multiline = true;
            this.lblInvoiceNoCaption.Name = "lblInvoiceNoCaption";
            this.lblInvoiceNoCaption.StylePriority.UseFont = false;
            this.lblInvoiceNoCaption.Text = UiStrings.InvoiceNoCaption();
            this.lblInvoiceNoCaption.Weight = 0.9D;

            this.PaymentSummary.Dpi = 254F;
            this.PaymentSummary.Font = new DevExpress.Drawing.DXFont("Arial", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.PaymentSummary.Multiline = true;
            this.PaymentSummary.Name = "PaymentSummary";
            this.PaymentSummary.StylePriority.UseFont = false;
            this.PaymentSummary.StylePriority.UseTextAlignment = false;
            this.PaymentSummary.Text = "غير محدد";
            this.PaymentSummary.TextAlignment = TextAlignment.MiddleCenter;
            this.PaymentSummary.Weight = 0.8D;

            this.lblCashierCaption.Dpi = 254F;
            this.lblCashierCaption.Font = new DevExpress.Drawing.DXFont("Arial", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCashierCaption.Multiline = true;
            this.lblCashierCaption.Name = "lblCashierCaption";
            this.lblCashierCaption.StylePriority.UseFont = false;
            this.lblCashierCaption.Text = UiStrings.CashierCaption();
            this.lblCashierCaption.Weight = 0.7D;

            this.lblCashierValue.Dpi = 254F;
            this.lblCashierValue.Multiline = true;
            this.lblCashierValue.Name = "lblCashierValue";
            this.lblCashierValue.Text = UiStrings.CashierPlaceholder();
            this.lblCashierValue.Weight = 1.25D;

            this.tblColumnsHeader.BackColor = Color.FromArgb(20, 20, 20);
            this.tblColumnsHeader.BorderColor = Color.Black;
            this.tblColumnsHeader.Borders = BorderSide.None;
            this.tblColumnsHeader.Dpi = 254F;
            this.tblColumnsHeader.Font = new DevExpress.Drawing.DXFont("Arial", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.tblColumnsHeader.ForeColor = Color.White;
            this.tblColumnsHeader.LocationFloat = new DevExpress.Utils.PointFloat(19.99999F, 368F);
            this.tblColumnsHeader.Name = "tblColumnsHeader";
            this.tblColumnsHeader.Padding = new PaddingInfo(6, 6, 0, 0, 254F);
            this.tblColumnsHeader.Rows.AddRange(new XRTableRow[] { this.rowColumnsHeader });
            this.tblColumnsHeader.SizeF = new SizeF(659.9999F, 51.3382F);
            this.tblColumnsHeader.StylePriority.UseBackColor = false;
            this.tblColumnsHeader.StylePriority.UseBorderColor = false;
            this.tblColumnsHeader.StylePriority.UseBorders = false;
            this.tblColumnsHeader.StylePriority.UseFont = false;
            this.tblColumnsHeader.StylePriority.UseForeColor = false;
            this.tblColumnsHeader.StylePriority.UsePadding = false;
            this.tblColumnsHeader.StylePriority.UseTextAlignment = false;
            this.tblColumnsHeader.TextAlignment = TextAlignment.MiddleCenter;

            this.rowColumnsHeader.Cells.AddRange(new XRTableCell[] { this.hItem, this.hQty, this.hPrice, this.hTotal });
            this.rowColumnsHeader.Dpi = 254F;
            this.rowColumnsHeader.Name = "rowColumnsHeader";
            this.rowColumnsHeader.Weight = 1D;

            this.hItem.Dpi = 254F;
            this.hItem.Multiline = true;
            this.hItem.Name = "hItem";
            this.hItem.Text = UiStrings.ItemColumnCaption();
            this.hItem.TextAlignment = TextAlignment.MiddleCenter;
            this.hItem.Weight = 2.65D;

            this.hQty.Dpi = 254F;
            this.hQty.Multiline = true;
            this.hQty.Name = "hQty";
            this.hQty.Text = UiStrings.QtyColumnCaption();
            this.hQty.Weight = 0.7D;

            this.hPrice.Dpi = 254F;
            this.hPrice.Multiline = true;
            this.hPrice.Name = "hPrice";
            this.hPrice.Text = UiStrings.PriceColumnCaption();
            this.hPrice.Weight = 0.95D;

            this.hTotal.Dpi = 254F;
            this.hTotal.Multiline = true;
            this.hTotal.Name = "hTotal";
            this.hTotal.Text = UiStrings.TotalColumnCaption();
            this.hTotal.Weight = 1.1D;

            this.lblPosNoValue.Dpi = 254F;
            this.lblPosNoValue.Multiline = true;
            this.lblPosNoValue.Name = "lblPosNoValue";
            this.lblPosNoValue.Text = UiStrings.PosNoPlaceholder();
            this.lblPosNoValue.Weight = 0.8D;

            this.ReportFooter.Controls.AddRange(new XRControl[] { this.lblSystem, this.xrBarCodeInvoice, this.pnlContact, this.pnlReturnPolicy, this.tblTotals });
            this.ReportFooter.Dpi = 254F;
            this.ReportFooter.HeightF = 809.739F;
            this.ReportFooter.Name = "ReportFooter";

            this.lblSystem.Dpi = 254F;
            this.lblSystem.Font = new DevExpress.Drawing.DXFont("Arial", 7.5F);
            this.lblSystem.LocationFloat = new DevExpress.Utils.PointFloat(20.00005F, 632.2032F);
            this.lblSystem.Multiline = true;
            this.lblSystem.Name = "lblSystem";
            this.lblSystem.RightToLeft = RightToLeft.Yes;
            this.lblSystem.SizeF = new SizeF(660F, 40F);
            this.lblSystem.StylePriority.UseFont = false;
            this.lblSystem.StylePriority.UseTextAlignment = false;
            this.lblSystem.Text = "Created by POS Suite www.pos-suite.example";
            this.lblSystem.TextAlignment = TextAlignment.MiddleCenter;

            this.xrBarCodeInvoice.Alignment = TextAlignment.MiddleCenter;
            this.xrBarCodeInvoice.Dpi = 254F;
            this.xrBarCodeInvoice.LocationFloat = new DevExpress.Utils.PointFloat(270.0001F, 675.4741F);
            this.xrBarCodeInvoice.Module = 4F;
            this.xrBarCodeInvoice.Name = "xrBarCodeInvoice";
            this.xrBarCodeInvoice.Padding = new PaddingInfo(10, 10, 0, 0, 254F);
            this.xrBarCodeInvoice.ShowText = false;
            this.xrBarCodeInvoice.SizeF = new SizeF(200F, 120.0001F);
            this.xrBarCodeInvoice.Symbology = qrCodeGenerator1;
            this.xrBarCodeInvoice.Text = UiStrings.NumberPlaceholder();
            this.xrBarCodeInvoice.Visible = false;

            this.pnlContact.BorderColor = Color.Black;
            this.pnlContact.Borders = BorderSide.All;
            this.pnlContact.Controls.AddRange(new XRControl[] { this.lblThanks, this.lblCompanyAddress, this.lblCompanyPhones, this.lblCompanyEmail });
            this.pnlContact.Dpi = 254F;
            this.pnlContact.LocationFloat = new DevExpress.Utils.PointFloat(19.99993F, 423.5573F);
            this.pnlContact.Name = "pnlContact";
            this.pnlContact.SizeF = new SizeF(660.0001F, 198.1003F);
            this.pnlContact.StylePriority.UseBorderColor = false;
            this.pnlContact.StylePriority.UseBorders = false;

            this.lblThanks.Borders = BorderSide.None;
            this.lblThanks.Dpi = 254F;
            this.lblThanks.Font = new DevExpress.Drawing.DXFont("Arial", 10F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblThanks.LocationFloat = new DevExpress.Utils.PointFloat(8.000114F, 12.27075F);
            this.lblThanks.Multiline = true;
            this.lblThanks.Name = "lblThanks";
            this.lblThanks.RightToLeft = RightToLeft.Yes;
            this.lblThanks.SizeF = new SizeF(643.9999F, 50.29181F);
            this.lblThanks.StylePriority.UseBorders = false;
            this.lblThanks.StylePriority.UseFont = false;
            this.lblThanks.StylePriority.UseTextAlignment = false;
            this.lblThanks.Text = UiStrings.ThanksText();
            this.lblThanks.TextAlignment = TextAlignment.MiddleCenter;

            this.lblCompanyAddress.Dpi = 254F;
            this.lblCompanyAddress.Font = new DevExpress.Drawing.DXFont("Arial", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCompanyAddress.LocationFloat = new DevExpress.Utils.PointFloat(8.000015F, 64.5625F);
            this.lblCompanyAddress.Multiline = true;
            this.lblCompanyAddress.Name = "lblCompanyAddress";
            this.lblCompanyAddress.RightToLeft = RightToLeft.Yes;
            this.lblCompanyAddress.SizeF = new SizeF(644F, 40.58337F);
            this.lblCompanyAddress.StylePriority.UseFont = false;
            this.lblCompanyAddress.StylePriority.UseTextAlignment = false;
            this.lblCompanyAddress.Text = UiStrings.AddressPlaceholder();
            this.lblCompanyAddress.TextAlignment = TextAlignment.MiddleCenter;

            this.lblCompanyPhones.Dpi = 254F;
            this.lblCompanyPhones.Font = new DevExpress.Drawing.DXFont("Arial", 8.5F);
            this.lblCompanyPhones.LocationFloat = new DevExpress.Utils.PointFloat(8.000015F, 109.1459F);
            this.lblCompanyPhones.Multiline = true;
            this.lblCompanyPhones.Name = "lblCompanyPhones";
            this.lblCompanyPhones.SizeF = new SizeF(644F, 38.58331F);
            this.lblCompanyPhones.StylePriority.UseFont = false;
            this.lblCompanyPhones.StylePriority.UseTextAlignment = false;
            this.lblCompanyPhones.Text = UiStrings.PhonesPlaceholder();
            this.lblCompanyPhones.TextAlignment = TextAlignment.MiddleCenter;

            this.lblCompanyEmail.Dpi = 254F;
            this.lblCompanyEmail.Font = new DevExpress.Drawing.DXFont("Arial", 8.5F);
            this.lblCompanyEmail.LocationFloat = new DevExpress.Utils.PointFloat(8.000015F, 150.7292F);
            this.lblCompanyEmail.Multiline = true;
            this.lblCompanyEmail.Name = "lblCompanyEmail";
            this.lblCompanyEmail.SizeF = new SizeF(644F, 38.58337F);
            this.lblCompanyEmail.StylePriority.UseFont = false;
            this.lblCompanyEmail.StylePriority.UseTextAlignment = false;
            this.lblCompanyEmail.Text = UiStrings.EmailPlaceholder();
            this.lblCompanyEmail.TextAlignment = TextAlignment.MiddleCenter;

            this.pnlReturnPolicy.BorderColor = Color.Black;
            this.pnlReturnPolicy.Borders = BorderSide.All;
            this.pnlReturnPolicy.Controls.AddRange(new XRControl[] { this.lblPolicyTitle, this.lblPolicyText });
            this.pnlReturnPolicy.Dpi = 254F;
            this.pnlReturnPolicy.LocationFloat = new DevExpress.Utils.PointFloat(19.99989F, 264.6823F);
            this.pnlReturnPolicy.Name = "pnlReturnPolicy";
            this.pnlReturnPolicy.SizeF = new SizeF(660F, 150.875F);
            this.pnlReturnPolicy.StylePriority.UseBorderColor = false;
            this.pnlReturnPolicy.StylePriority.UseBorders = false;

            this.lblPolicyTitle.Borders = BorderSide.None;
            this.lblPolicyTitle.Dpi = 254F;
            this.lblPolicyTitle.Font = new DevExpress.Drawing.DXFont("Arial", 9.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblPolicyTitle.LocationFloat = new DevExpress.Utils.PointFloat(16.00018F, 10.58331F);
            this.lblPolicyTitle.Multiline = true;
            this.lblPolicyTitle.Name = "lblPolicyTitle";
            this.lblPolicyTitle.RightToLeft = RightToLeft.Yes;
            this.lblPolicyTitle.SizeF = new SizeF(626F, 55.93765F);
            this.lblPolicyTitle.StylePriority.UseBorders = false;
            this.lblPolicyTitle.StylePriority.UseFont = false;
            this.lblPolicyTitle.StylePriority.UseTextAlignment = false;
            this.lblPolicyTitle.Text = UiStrings.ReturnPolicyTitle();
            this.lblPolicyTitle.TextAlignment = TextAlignment.MiddleCenter;

            this.lblPolicyText.Dpi = 254F;
            this.lblPolicyText.Font = new DevExpress.Drawing.DXFont("Arial", 7.5F);
            this.lblPolicyText.LocationFloat = new DevExpress.Utils.PointFloat(16F, 69.99988F);
            this.lblPolicyText.Multiline = true;
            this.lblPolicyText.Name = "lblPolicyText";
            this.lblPolicyText.RightToLeft = RightToLeft.Yes;
            this.lblPolicyText.SizeF = new SizeF(628F, 68.00012F);
            this.lblPolicyText.StylePriority.UseFont = false;
            this.lblPolicyText.StylePriority.UseTextAlignment = false;
            this.lblPolicyText.TextAlignment = TextAlignment.TopCenter;

            this.tblTotals.BorderColor = Color.Black;
            this.tblTotals.Borders = BorderSide.All;
            this.tblTotals.Dpi = 254F;
            this.tblTotals.Font = new DevExpress.Drawing.DXFont("Arial", 9.5F);
            this.tblTotals.LocationFloat = new DevExpress.Utils.PointFloat(19.99999F, 10.00004F);
            this.tblTotals.Name = "tblTotals";
            this.tblTotals.Padding = new PaddingInfo(6, 6, 0, 0, 254F);
            this.tblTotals.Rows.AddRange(new XRTableRow[] { this.rowTotalBeforeDiscount, this.rowDiscount, this.rowTax, this.rowWithholding, this.rowExpenses, this.rowExtra, this.rowNet, this.rowPaid, this.rowRemaining, this.rowGrandTotal });
            this.tblTotals.SizeF = new SizeF(659.9999F, 220.9388F);
            this.tblTotals.StylePriority.UseBorderColor = false;
            this.tblTotals.StylePriority.UseBorders = false;
            this.tblTotals.StylePriority.UseFont = false;
            this.tblTotals.StylePriority.UsePadding = false;
            this.tblTotals.StylePriority.UseTextAlignment = false;
            this.tblTotals.TextAlignment = TextAlignment.MiddleCenter;

            SetupTotalsRow(this.rowTotalBeforeDiscount, "rowTotalBeforeDiscount", this.lblTotalBeforeDiscountCaption, "lblTotalBeforeDiscountCaption", this.lblTotalBeforeDiscountCurrency, "lblTotalBeforeDiscountCurrency", this.lblTotalBeforeDiscountValue, "lblTotalBeforeDiscountValue");
            SetupTotalsRow(this.rowDiscount, "rowDiscount", this.lblDiscountCaption, "lblDiscountCaption", this.lblDiscountCurrency, "lblDiscountCurrency", this.lblDiscountValue, "lblDiscountValue");
            SetupTotalsRow(this.rowTax, "rowTax", this.lblTaxCaption, "lblTaxCaption", this.lblTaxCurrency, "lblTaxCurrency", this.lblTaxValue, "lblTaxValue");
            SetupTotalsRow(this.rowWithholding, "rowWithholding", this.lblWithholdingCaption, "lblWithholdingCaption", this.lblWithholdingCurrency, "lblWithholdingCurrency", this.lblWithholdingValue, "lblWithholdingValue");
            SetupTotalsRow(this.rowExpenses, "rowExpenses", this.lblExpensesCaption, "lblExpensesCaption", this.lblExpensesCurrency, "lblExpensesCurrency", this.lblExpensesValue, "lblExpensesValue");
            SetupTotalsRow(this.rowExtra, "rowExtra", this.lblExtraCaption, "lblExtraCaption", this.lblExtraCurrency, "lblExtraCurrency", this.lblExtraValue, "lblExtraValue");
            SetupTotalsRow(this.rowNet, "rowNet", this.lblNetCaption, "lblNetCaption", this.lblNetCurrency, "lblNetCurrency", this.lblNetValue, "lblNetValue");
            SetupTotalsRow(this.rowPaid, "rowPaid", this.lblPaidCaption, "lblPaidCaption", this.lblPaidCurrency, "lblPaidCurrency", this.lblPaidValue, "lblPaidValue");
            SetupTotalsRow(this.rowRemaining, "rowRemaining", this.lblRemainingCaption, "lblRemainingCaption", this.lblRemainingCurrency, "lblRemainingCurrency", this.lblRemainingValue, "lblRemainingValue");
            SetupTotalsRow(this.rowGrandTotal, "rowGrandTotal", this.lblGrandTotalCaption, "lblGrandTotalCaption", this.lblGrandTotalCurrency, "lblGrandTotalCurrency", this.lblGrandTotalValue, "lblGrandTotalValue");

            this.lblPaymentSummary.Dpi = 254F;
            this.lblPaymentSummary.Font = new DevExpress.Drawing.DXFont("Arial", 8F);
            this.lblPaymentSummary.LocationFloat = new DevExpress.Utils.PointFloat(19.99995F, 188.238F);
            this.lblPaymentSummary.Multiline = true;
            this.lblPaymentSummary.Name = "lblPaymentSummary";
            this.lblPaymentSummary.SizeF = new SizeF(660.0001F, 72.44437F);
            this.lblPaymentSummary.StylePriority.UseFont = false;
            this.lblPaymentSummary.StylePriority.UseTextAlignment = false;
            this.lblPaymentSummary.TextAlignment = TextAlignment.MiddleCenter;
            this.lblPaymentSummary.Visible = false;

            this.Bands.AddRange(new Band[] { this.TopMargin, this.BottomMargin, this.Detail, this.ReportHeader, this.ReportFooter });
            this.Dpi = 254F;
            this.Font = new DevExpress.Drawing.DXFont("Arial", 9F);
            this.Margins = new DevExpress.Drawing.DXMargins(34F, 13F, 10F, 10.68749F);
            this.PageHeight = 1700;
            this.PageWidth = 790;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            this.PrinterName = UiStrings.ReceiptPrinterName();
            this.ReportUnit = ReportUnit.TenthsOfAMillimeter;
            this.RollPaper = true;
            this.ShowPrintMarginsWarning = false;
            this.SnapGridSize = 25F;
            this.Version = UiStrings.ReportDesignerVersion();
            xrWatermark1.Id = UiStrings.WatermarkId();
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] { xrWatermark1 });
            ((ISupportInitialize)this.tblDetails).EndInit();
            ((ISupportInitialize)this.tblMeta).EndInit();
            ((ISupportInitialize)this.tblColumnsHeader).EndInit();
            ((ISupportInitialize)this.tblTotals).EndInit();
            ((ISupportInitialize)this).EndInit();
        }

        /// <summary>
        /// Puts the caption, currency and value cells into a totals row in that order, with weights
        /// 2, 0.9 and 1.3. The value column is thus about 31% of the table width.
        /// </summary>
        private static void SetupTotalsRow(XRTableRow row, string rowName, XRTableCell captionCell, string captionName, XRTableCell currencyCell, string currencyName, XRTableCell valueCell, string valueName)
        {
            row.Cells.AddRange(new XRTableCell[] { captionCell, currencyCell, valueCell });
            row.Dpi = 254F;
            row.Name = rowName;
            row.Weight = 1D;

            SetupTotalsCell(captionCell, captionName, 2D);
            SetupTotalsCell(currencyCell, currencyName, 0.9D);
            SetupTotalsCell(valueCell, valueName, 1.3D);
        }

        /// <summary>
        /// Gives every totals cell the same gray border and centred multiline text. Its weight sets
        /// its share of the row width.
        /// </summary>
        private static void SetupTotalsCell(XRTableCell cell, string name, double weight)
        {
            cell.BorderColor = Color.Gray;
            cell.Dpi = 254F;
            cell.Multiline = true;
            cell.Name = name;
            cell.StylePriority.UseBorderColor = false;
            cell.TextAlignment = TextAlignment.MiddleCenter;
            cell.Weight = weight;
        }
    }
}
