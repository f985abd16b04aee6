/*
 * Builds an English 80 mm roll-paper invoice receipt as a DevExpress XtraReport from a detail
 * DataTable plus either an InvoicePrintContext or a RestInvoicePrintContext, which Convert maps
 * onto the former. The constructor pre-fills company labels and logo from application settings.
 * BindData then rebuilds the item rows into a four-column string table, fills header, totals and
 * footer from the context with settings and table fallbacks, and applies appearance options. Last,
 * it restacks the footer blocks and calls CreateDocument. Text lookups share one rule through
 * FirstNonEmpty and its table, column and reflection variants: the first non-blank candidate wins,
 * trimmed. FillTotals and ApplyAppearance set visibility flags that ApplySectionLayout reads to
 * place and size the footer, so they must run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Expressions;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
namespace RalveDor.AppReports.Report
{
    public class RpInvoice80mmEn : XtraReport
    {
        /// <summary>
        /// Fixed culture for the header date, so month names and layout of
        /// Invoice80Labels.DateFormatEn do not follow the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo ReportCulture = new CultureInfo("en-US");
        /// <summary>
        /// Height of one totals row in report units. ReportUnit is tenths of a millimetre in
        /// InitializeComponent, so 42 is 4.2 mm, and ApplySectionLayout multiplies it by the number
        /// of rows FillTotalRow actually added.
        /// </summary>
        private const float TotalRowHeight = 42f;

        /// <summary>
        /// Designer container; Dispose releases it only when it is not null, and
        /// InitializeComponent does not assign it.
        /// </summary>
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
        private XRTableCell lblPosNoValue;
        private XRTableCell lblDateCaption;
        private XRTableCell lblDateValue;
        private XRTableRow rowMeta2;
        private XRTableCell lblInvoiceNoCaption;
        private XRTableCell lblInvoiceNoValue;
        /// <summary>
        /// Sole cell of the third meta row, rowMeta3, which InitializeComponent creates as a local.
        /// FillHeader writes into it the payment text and sale-mode suffix built by
        /// ResolvePaymentDisplay.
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
        /// <summary>
        /// Holds all ten totals rows at design time, but FillTotals clears it and re-adds only the
        /// rows to show, in the order of its FillTotalRow calls.
        /// </summary>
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
        /// QR code, hidden by default; ApplyFooterBarcode sets its text and shows it only when the
        /// options allow it and a non-blank value was found.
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
        /// InitializeComponent must run first because it creates every control LoadCompanyHeader
        /// writes to. The settings-based texts set here are defaults that BindData overwrites from
        /// the context.
        /// </summary>
        public RpInvoice80mmEn()
        {
            InitializeComponent();
            LoadCompanyHeader();
        }

        /// <summary>
        /// Main entry point. It mutates the given context by loading AppearanceOptions from the
        /// store when missing. The raw details table goes to FillHeader because title, payment and
        /// sale-mode text may sit in its ExtendedProperties or columns, while the report binds to
        /// the normalized string copy. ApplyAppearance must precede ApplySectionLayout, which reads
        /// the panel, barcode and signature visibility it sets.
        /// </summary>
        public void BindData(DataTable details, InvoicePrintContext context)
        {
            // A null context becomes an empty one so every later step reads properties without
            // null checks; the values then come from settings and label fallbacks.
            context = context ?? new InvoicePrintContext();
            if (context.AppearanceOptions == null)
            {
                context.AppearanceOptions = MelroliaInvoicePrintAppearanceStore.Load();
            }

            // The normalizer runs only on this path; FillHeader below still reads the original
            // details table, not this copy.
            DataTable safeDetails = BuildDetailsTable(details);
            // FillHeader and FillFooter both write the address, phone and email labels with the
            // same fallbacks, so the footer step's values are the ones that remain.
            FillHeader(context, details);
            FillTotals(context);
            FillFooter(context);
            ApplyAppearance(context.AppearanceOptions, context);

            // DataSource must be set before CreateDocument, which renders one Detail band per row
            // through the [item], [qty], [price] and [total] expression bindings.
            DataSource = safeDetails;
            ApplySectionLayout();
            CreateDocument();
        }

        /// <summary>
        /// Alias for the BindData overload taking an InvoicePrintContext.
        /// </summary>
        public void LoadInvoiceData(DataTable details, InvoicePrintContext context)
        {
            BindData(details, context);
        }

        /// <summary>
        /// The REST context is mapped by Convert onto an InvoicePrintContext and then follows the
        /// same path as the other overload.
        /// </summary>
        public void BindData(DataTable details, RestInvoicePrintContext context)
        {
            BindData(details, Convert(context));
        }

        /// <summary>
        /// Resolves to the RestInvoicePrintContext overload of BindData because of the parameter's
        /// static type.
        /// </summary>
        public void LoadInvoiceData(DataTable details, RestInvoicePrintContext context)
        {
            BindData(details, context);
        }

        /// <summary>
        /// Sets constructor-time defaults from AppSettings2; the ?. yields null when Default is
        /// null, and FirstNonEmpty turns that into an empty string. The email label starts empty
        /// because no settings source is read for it here.
        /// </summary>
        private void LoadCompanyHeader()
        {
            // Any exception from settings or the logo loader only hides the logo; labels assigned
            // before the failure keep their text.
            try
            {
                lblCompanyName.Text = FirstNonEmpty(global::App.AppSettings2.Default?.ComName, string.Empty);
                lblInvoiceTitle.Text = Invoice80Labels.SaleTitleEn;
                lblCompanyAddress.Text = FirstNonEmpty(global::App.AppSettings2.Default?.ComAddress, string.Empty);
                lblCompanyPhones.Text = FirstNonEmpty(global::App.AppSettings2.Default?.ComPhone, string.Empty);
                lblCompanyEmail.Text = string.Empty;
                lblSystem.Text = Invoice80Labels.SignatureLineEn;

                new CompanyInfo();
                picLogo.Image = MelroliaCompanyIdentity.Logo();
                // The logo is shown only when an image was actually returned.
                picLogo.Visible = picLogo.Image != null;
            }
            catch (Exception)
            {
                picLogo.Visible = false;
            }
        }

        /// <summary>
        /// Context values win over application settings, which win over placeholder labels. Each
        /// chain uses FirstNonEmpty, so whitespace-only context values also fall through to the
        /// next source.
        /// </summary>
        private void FillHeader(InvoicePrintContext context, DataTable details)
        {
            lblCompanyName.Text = FirstNonEmpty(context.CompanyName, global::App.AppSettings2.Default?.ComName, string.Empty);
            // The title comes from context properties, table properties or columns, then from the
            // invoice code, and finally defaults to the sale title.
            lblInvoiceTitle.Text = ResolvePrintInvoiceTitle(context, details);
            lblInvoiceNoValue.Text = ResolveInvoiceNumber(context);
            lblPosNoValue.Text = FirstNonEmpty(context.PosNo, Invoice80Labels.PlaceholderEn);
            // Payment text may carry a sale-mode suffix with a table or order number, joined by
            // AppendText.
            PaymentSummary.Text = ResolvePaymentDisplay(context, details);
            // DateTime.MinValue is treated as no date and replaced by the current time; the REST
            // path always sets DateTime.Now in Convert.
            lblDateValue.Text = (context.InvoiceDate == DateTime.MinValue ? DateTime.Now : context.InvoiceDate)
                                .ToString(Invoice80Labels.DateFormatEn, ReportCulture);
            // The cashier falls back from the cashier name to the user name, then the current
            // settings user, then the placeholder.
            lblCashierValue.Text = FirstNonEmpty(
                context.CashierName,
                context.UserName,
                global::App.AppSettings2.Default?.CurrUserFullName,
                Invoice80Labels.PlaceholderEn);

            // A context logo replaces the one loaded by the constructor. Without one, the
            // constructor's logo stays and visibility is recomputed from whether it exists.
            if (context.CompanyLogo != null)
            {
                picLogo.Image = context.CompanyLogo;
                picLogo.Visible = true;
            }
            else
            {
                picLogo.Visible = picLogo.Image != null;
            }

            lblCompanyAddress.Text = FirstNonEmpty(context.CompanyAddress, global::App.AppSettings2.Default?.ComAddress, string.Empty);
            lblCompanyPhones.Text = FirstNonEmpty(context.CompanyPhone, global::App.AppSettings2.Default?.ComPhone, string.Empty);
            lblCompanyEmail.Text = FirstNonEmpty(context.CompanyEmail, string.Empty);
        }

        /// <summary>
        /// Computes the printed amounts, preferring values already on the context and deriving the
        /// rest. Example with no stored net, grand total or remaining: TotalBeforeDiscount 100,
        /// InvoiceDiscount 10, TaxAmount 5 and PaidAmount 50 give totalDiscount 10 and net max(0,
        /// 100 - 10 + 5) = 95. That makes grandTotal 95 and remaining max(0, 95 - 0 - 50) = 45.
        /// </summary>
        private void FillTotals(InvoicePrintContext context)
        {
            // These guards let the method run outside BindData; the options fallback here is
            // Defaults(), not the stored options BindData loads.
            if (context == null)
            {
                context = new InvoicePrintContext();
            }
            if (context.AppearanceOptions == null)
            {
                context.AppearanceOptions = MelroliaInvoicePrintAppearanceOptions.Defaults();
            }

            // Currency text for each row's middle cell: caption first, then symbol, then name,
            // then the default label.
            string currencyLabel = FirstNonEmpty(
                context.CurrencyCaption,
                context.CurrencySymbol,
                context.CurrencyName,
                Invoice80Labels.DefaultCurrencyEn);

            // PlanDiscountTotal, clamped to zero when negative, is added both to the discount and
            // to the before-discount total. Both grow by the same amount, so a derived net is
            // unchanged: with plan 20 the earlier example gives 120 - 30 + 5, still 95.
            decimal amountBeforeDiscount = Math.Max(0m, context.PlanDiscountTotal);
            decimal totalDiscount = context.InvoiceDiscount + context.LineDiscountTotal + amountBeforeDiscount;
            // A zero stored TotalBeforeDiscount is rebuilt by ResolveTotalBeforeDiscount from the
            // grand total or net plus the invoice and line discounts.
            decimal totalBeforeDiscount = context.TotalBeforeDiscount != 0 ? context.TotalBeforeDiscount : ResolveTotalBeforeDiscount(context);
            totalBeforeDiscount += amountBeforeDiscount;
            // Any non-zero stored net, grand total or remaining amount is used as is, even when
            // negative; only the derived values are clamped at zero.
            decimal netAmount = context.NetAmount != 0 ? context.NetAmount : Math.Max(0m, totalBeforeDiscount - totalDiscount + context.TaxAmount + context.ExpensesAmount + context.ExtraAmount);
            decimal grandTotal = context.GrandTotal != 0 ? context.GrandTotal : netAmount;
            decimal remainingAmount = context.RemainingAmount != 0 ? context.RemainingAmount : Math.Max(0m, grandTotal - context.WithholdingAmount - context.PaidAmount);

            // Most rows need both their appearance option and a non-zero amount. Withholding and
            // paid ignore the options and appear whenever non-zero.
            bool showDiscount = context.AppearanceOptions.ShowInvoiceDiscount && HasAmount(totalDiscount);
            bool showTax = context.AppearanceOptions.ShowTax && HasAmount(context.TaxAmount);
            bool showWithholding = HasAmount(context.WithholdingAmount);
            bool showExpenses = context.AppearanceOptions.ShowExpenses && HasAmount(context.ExpensesAmount);
            bool showExtra = context.AppearanceOptions.ShowExtra && HasAmount(context.ExtraAmount);
            bool showNet = context.AppearanceOptions.ShowNet && HasAmount(netAmount);
            bool showPaid = HasAmount(context.PaidAmount);
            bool showRemaining = context.AppearanceOptions.ShowRemaining && HasAmount(remainingAmount);
            // The before-discount row appears only when it is non-zero and another breakdown row
            // is shown, or when it differs from the grand total. With ShowNet off, a sale of 50
            // with no discount, tax, withholding, expenses or extras and a grand total of 50 hides
            // it.
            bool showBeforeDiscount = HasAmount(totalBeforeDiscount) && (showDiscount || showTax || showWithholding || showExpenses || showExtra || showNet || !AmountsEqual(totalBeforeDiscount, grandTotal));

            // Rows are removed and re-added so hidden rows take no space. The print order follows
            // the calls below, which puts withholding after net although the designer lists it
            // after tax.
            tblTotals.Rows.Clear();
            FillTotalRow(rowTotalBeforeDiscount, lblTotalBeforeDiscountCaption, lblTotalBeforeDiscountCurrency, lblTotalBeforeDiscountValue, Invoice80Labels.TotalBeforeDiscountEn, currencyLabel, totalBeforeDiscount, showBeforeDiscount);
            FillTotalRow(rowDiscount, lblDiscountCaption, lblDiscountCurrency, lblDiscountValue, Invoice80Labels.DiscountEn, currencyLabel, totalDiscount, showDiscount);
            FillTotalRow(rowTax, lblTaxCaption, lblTaxCurrency, lblTaxValue, Invoice80Labels.TaxEn, currencyLabel, context.TaxAmount, showTax);
            FillTotalRow(rowExpenses, lblExpensesCaption, lblExpensesCurrency, lblExpensesValue, Invoice80Labels.ExpensesEn, currencyLabel, context.ExpensesAmount, showExpenses);
            FillTotalRow(rowExtra, lblExtraCaption, lblExtraCurrency, lblExtraValue, Invoice80Labels.ExtraEn, currencyLabel, context.ExtraAmount, showExtra);
            FillTotalRow(rowNet, lblNetCaption, lblNetCurrency, lblNetValue, Invoice80Labels.NetEn, currencyLabel, netAmount, showNet);
            FillTotalRow(rowWithholding, lblWithholdingCaption, lblWithholdingCurrency, lblWithholdingValue, Invoice80Labels.WithholdingEn, currencyLabel, context.WithholdingAmount, showWithholding);
            FillTotalRow(rowPaid, lblPaidCaption, lblPaidCurrency, lblPaidValue, Invoice80Labels.PaidEn, currencyLabel, context.PaidAmount, showPaid);
            FillTotalRow(rowRemaining, lblRemainingCaption, lblRemainingCurrency, lblRemainingValue, Invoice80Labels.RemainingEn, currencyLabel, remainingAmount, showRemaining);
            // The grand total row is always added, even for zero, and is the only highlighted row,
            // so tblTotals holds at least this row after FillTotals.
            FillTotalRow(rowGrandTotal, lblGrandTotalCaption, lblGrandTotalCurrency, lblGrandTotalValue, Invoice80Labels.TotalEn, currencyLabel, grandTotal, true, highlight: true);
        }

        /// <summary>
        /// Resets the signature line and the contact labels; ArrangeFooterContact later hides any
        /// contact label whose text is blank.
        /// </summary>
        private void FillFooter(InvoicePrintContext context)
        {
            lblSystem.Text = Invoice80Labels.SignatureLineEn;

            string address = FirstNonEmpty(context.CompanyAddress, global::App.AppSettings2.Default?.ComAddress, string.Empty);
            string phone = FirstNonEmpty(context.CompanyPhone, global::App.AppSettings2.Default?.ComPhone, string.Empty);
            string email = FirstNonEmpty(context.CompanyEmail, string.Empty);

            lblCompanyAddress.Text = address;
            lblCompanyPhones.Text = phone;
            lblCompanyEmail.Text = email;
        }

        /// <summary>
        /// The policy panel shows only when the option is on and ReturnPolicyText returns non-empty
        /// text. The contact panel and signature label follow their options directly.
        /// </summary>
        private void ApplyAppearance(MelroliaInvoicePrintAppearanceOptions options, InvoicePrintContext context)
        {
            if (options == null)
            {
                options = MelroliaInvoicePrintAppearanceOptions.Defaults();
            }

            string policyText = options.ShowReturnPolicy ? MelroliaInvoicePrintAppearanceOptions.ReturnPolicyText(true) : string.Empty;
            lblPolicyText.Text = policyText;
            pnlReturnPolicy.Visible = policyText.Length > 0;
            pnlContact.Visible = options.ShowContactInfo;
            lblSystem.Visible = options.ShowMelroliaFooter;
            ApplyFooterBarcode(context, options);
        }

        /// <summary>
        /// Barcode text falls back from the explicit barcode value to the context's resolved value,
        /// then the invoice code, then the invoice reference. A null context gives an empty string
        /// and so a hidden code.
        /// </summary>
        private void ApplyFooterBarcode(InvoicePrintContext context, MelroliaInvoicePrintAppearanceOptions options)
        {
            string barcodeText = FirstNonEmpty(
                context == null ? null : context.BarcodeValue,
                context == null ? null : context.ResolveBarcodeValue(),
                context == null ? null : context.InvoiceCode,
                context == null ? null : context.InvoiceReference);

            xrBarCodeInvoice.Text = barcodeText;
            xrBarCodeInvoice.Visible = options.ShowBarcode
                                       && !string.IsNullOrWhiteSpace(barcodeText);
        }

        /// <summary>
        /// Stacks the footer blocks top to bottom from y = 10 and skips hidden ones. The gaps are
        /// 18 after totals and policy, 10 after contact, and 8 after barcode and signature.
        /// Example: three totals rows give height 126, so the next block starts at 10 + 126 + 18 =
        /// 154.
        /// </summary>
        private void ApplySectionLayout()
        {
            // The contact panel's height must be final before it is placed, so its contents are
            // arranged first.
            ArrangeFooterContact();

            float y = 10f;
            tblTotals.LocationFloat = new PointFloat(tblTotals.LocationFloat.X, y);
            // At least one row height is reserved even if the table were empty.
            tblTotals.HeightF = Math.Max(TotalRowHeight, TotalRowCount() * TotalRowHeight);
            y += tblTotals.HeightF + 18f;

            if (pnlReturnPolicy.Visible)
            {
                pnlReturnPolicy.LocationFloat = new PointFloat(pnlReturnPolicy.LocationFloat.X, y);
                y += pnlReturnPolicy.HeightF + 18f;
            }

            if (pnlContact.Visible)
            {
                pnlContact.LocationFloat = new PointFloat(pnlContact.LocationFloat.X, y);
                y += pnlContact.HeightF + 10f;
            }

            if (xrBarCodeInvoice.Visible)
            {
                xrBarCodeInvoice.LocationFloat = new PointFloat(xrBarCodeInvoice.LocationFloat.X, y);
                y += xrBarCodeInvoice.HeightF + 8f;
            }

            if (lblSystem.Visible)
            {
                lblSystem.LocationFloat = new PointFloat(lblSystem.LocationFloat.X, y);
                y += lblSystem.HeightF + 8f;
            }

            // Footer height follows the stacked content but never drops below 120, replacing the
            // designer height.
            ReportFooter.HeightF = Math.Max(y, 120f);
        }

        /// <summary>
        /// Lays out the thanks line and each non-blank contact label inside the panel, then sizes
        /// the panel to fit with a minimum of 70. Example: a thanks label about 50.3 high gives y =
        /// 12 + 50.3 + 8 = 70.3. One address label about 40.6 high adds 44.6, so y is about 114.9
        /// and the panel becomes about 122.9 high.
        /// </summary>
        private void ArrangeFooterContact()
        {
            if (!pnlContact.Visible)
            {
                return;
            }

            float y = 12f;
            lblThanks.LocationFloat = new PointFloat(8f, y);
            lblThanks.Visible = true;
            y += lblThanks.HeightF + 8f;
            PlaceOptionalLine(lblCompanyAddress, ref y);
            PlaceOptionalLine(lblCompanyPhones, ref y);
            PlaceOptionalLine(lblCompanyEmail, ref y);
            pnlContact.HeightF = Math.Max(70f, y + 8f);
        }

        /// <summary>
        /// A blank label is hidden and y is left unchanged. Otherwise the label goes at x 8 and the
        /// current y, and y advances by its height plus 4.
        /// </summary>
        private static void PlaceOptionalLine(XRLabel label, ref float y)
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

            label.LocationFloat = new PointFloat(8f, y);
            y += label.HeightF + 4f;
        }

        /// <summary>
        /// Counts the rows FillTotals left in tblTotals, with a floor of 1 for the height
        /// calculation.
        /// </summary>
        private int TotalRowCount()
        {
            return Math.Max(1, tblTotals?.Rows?.Count ?? 0);
        }

        /// <summary>
        /// Maps the REST context onto InvoicePrintContext. Net is the given Net when positive, else
        /// Total minus Discount clamped at zero. The before-discount total is Total when positive,
        /// else net plus Discount. Example: Total 0, Net 85 and Discount 15 give
        /// TotalBeforeDiscount 100, with NetAmount and GrandTotal both 85.
        /// </summary>
        private static InvoicePrintContext Convert(RestInvoicePrintContext restContext)
        {
            restContext = restContext ?? new RestInvoicePrintContext();

            decimal net = restContext.Net > 0
                ? restContext.Net
                : Math.Max(0, restContext.Total - restContext.Discount);

            // Invoice reference and POS number stay empty when their numbers are zero or missing,
            // letting the header fallbacks apply. Payment splits become method: amount parts
            // joined by " + ", skipping null or non-positive splits and using the cash label for a
            // blank method. If every split is skipped the text is empty, and ResolvePaymentDisplay
            // then falls through to its own sources.
            return new InvoicePrintContext
            {
                InvoiceID = restContext.InvoiceID,
                InvoiceReference = restContext.InvoiceRef > 0 ? restContext.InvoiceRef.ToString(CultureInfo.InvariantCulture) : string.Empty,
                InvoiceCode = restContext.InvoiceCode ?? string.Empty,
                InvoiceDate = DateTime.Now,
                PosNo = restContext.DailyOrderNo.HasValue && restContext.DailyOrderNo.Value > 0 ? restContext.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                CashierName = restContext.CashierName ?? string.Empty,
                CompanyName = restContext.CompanyName ?? string.Empty,
                CompanyAddress = restContext.CompanyAddress ?? string.Empty,
                CompanyPhone = restContext.CompanyPhone ?? string.Empty,
                CompanyLogo = restContext.CompanyLogo,
                CustomerName = restContext.CustomerName ?? string.Empty,
                CustomerPhone = restContext.CustomerPhone ?? string.Empty,
                CustomerAddress = restContext.CustomerAddress ?? string.Empty,
                TotalBeforeDiscount = restContext.Total > 0 ? restContext.Total : net + restContext.Discount,
                InvoiceDiscount = restContext.Discount,
                PaidAmount = restContext.Paid,
                RemainingAmount = restContext.Remaining,
                NetAmount = net,
                GrandTotal = net,
                CurrencyName = FirstNonEmpty(restContext.InvoiceCurrencyName, restContext.InvoiceCurrencySymbol, Invoice80Labels.DefaultCurrencyEn),
                CurrencySymbol = FirstNonEmpty(restContext.InvoiceCurrencySymbol, restContext.InvoiceCurrencyName, Invoice80Labels.DefaultCurrencyEn),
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
                    ? string.Join(" + ", restContext.PaymentSplits
                        .Where(y => y != null && y.Amount > 0)
                        .Select(y => FirstNonEmpty(y.PayMethod, Invoice80Labels.PaymentCashEn) + ": " + Money(y.Amount)))
                    : Invoice80Labels.PaymentCashEn
            };
        }

        /// <summary>
        /// Produces an all-string table with item, qty, price and total columns matching the Detail
        /// bindings, so the printed text is fixed here. Deleted or detached rows are skipped, and a
        /// null or empty input yields an empty table that prints no detail rows.
        /// </summary>
        private static DataTable BuildDetailsTable(DataTable details)
        {
            if (details != null)
            {
                details = InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(details);
            }

            var safeDetails = new DataTable("RpInvoice80mmEnDetails");
            safeDetails.Columns.Add("item", typeof(string));
            safeDetails.Columns.Add("qty", typeof(string));
            safeDetails.Columns.Add("price", typeof(string));
            safeDetails.Columns.Add("total", typeof(string));

            if (details == null || details.Rows.Count == 0)
            {
                return safeDetails;
            }

            foreach (DataRow row in details.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                {
                    continue;
                }

                // Item name candidates are tried in order and the first non-blank one wins. If
                // none has text, the placeholder label is used.
                string item = FirstNonEmpty(
                    GetText(row, InvoiceColumns.Name, "NAME", "name"),
                    GetText(row, "item"),
                    GetText(row, "DescA"),
                    GetText(row, "DescE"),
                    GetText(row, "descA"),
                    GetText(row, "descE"),
                    GetText(row, "ItemName"),
                    GetText(row, "ItemDesc"));

                if (string.IsNullOrWhiteSpace(item))
                {
                    item = Invoice80Labels.ItemPlaceholderEn;
                }

                // Each value comes from the first listed column that exists, is not DBNull and
                // converts; when none does, the value is 0.
                decimal qtyValue = GetDecimal(row, InvoiceColumns.QtySale, "Qty", "qty", "Count", "count");
                decimal priceValue = GetDecimal(row, InvoiceColumns.Price, "Price", "price", "Total1", "total1", "SalePrice");
                decimal lineValue = GetDecimal(row, InvoiceColumns.Total, "Total", "total", "Net", "net", "LineTotal");
                if (priceValue == 0 && qtyValue != 0 && lineValue != 0)
                {
                    priceValue = lineValue / qtyValue;
                }

                if (lineValue == 0)
                {
                    lineValue = qtyValue * priceValue;
                }

                // Quantity text from the source prints unchanged; only when it is blank is the
                // numeric quantity formatted by FormatSmartQty.
                string qty = GetText(row, "qty", "count");
                if (string.IsNullOrWhiteSpace(qty))
                {
                    qty = FormatSmartQty(qtyValue);
                }
                safeDetails.Rows.Add(
                    item.Trim(),
                    qty,
                    Money(priceValue),
                    Money(lineValue));
            }

            return safeDetails;
        }

        /// <summary>
        /// Writes one totals row and appends it to tblTotals; hidden rows, or rows with any null
        /// cell, are not added. The Weight reset gives every added row an equal share of the height
        /// ApplySectionLayout sets. Highlighted rows use 11 pt bold for caption and value and 10 pt
        /// bold for currency; other rows use 9.5 pt regular.
        /// </summary>
        private void FillTotalRow(XRTableRow row, XRTableCell caption, XRTableCell currency, XRTableCell value, string captionText, string currencyText, decimal amount, bool visible, bool highlight = false)
        {
            if (!visible || row == null || caption == null || currency == null || value == null)
            {
                return;
            }

            row.Weight = 1d;
            caption.Text = captionText;
            currency.Text = currencyText;
            value.Text = Money(amount);
            caption.Font = new DXFont(Invoice80Labels.DefaultFontFamily, highlight ? 11f : 9.5f, highlight ? DXFontStyle.Bold : DXFontStyle.Regular);
            currency.Font = new DXFont(Invoice80Labels.DefaultFontFamily, highlight ? 10f : 9.5f, highlight ? DXFontStyle.Bold : DXFontStyle.Regular);
            value.Font = new DXFont(Invoice80Labels.DefaultFontFamily, highlight ? 11f : 9.5f, highlight ? DXFontStyle.Bold : DXFontStyle.Regular);

            tblTotals.Rows.Add(row);
        }

        /// <summary>
        /// Amounts whose magnitude is at most 0.0000001 count as zero, so a row for such an amount
        /// stays hidden.
        /// </summary>
        private static bool HasAmount(decimal amount)
        {
            return Math.Abs(amount) > 0.0000001m;
        }

        /// <summary>
        /// Uses the same tolerance as HasAmount to compare the before-discount total with the grand
        /// total.
        /// </summary>
        private static bool AmountsEqual(decimal left, decimal right)
        {
            return Math.Abs(left - right) <= 0.0000001m;
        }

        /// <summary>
        /// Invoice number priority is code, barcode value, reference, a positive InvoiceID
        /// formatted invariantly, and finally the placeholder.
        /// </summary>
        private static string ResolveInvoiceNumber(InvoicePrintContext context)
        {
            if (context == null)
            {
                return Invoice80Labels.PlaceholderEn;
            }

            string invoiceId = context.InvoiceID > 0
                ? context.InvoiceID.ToString(CultureInfo.InvariantCulture)
                : string.Empty;

            return FirstNonEmpty(
                context.InvoiceCode,
                context.BarcodeValue,
                context.InvoiceReference,
                invoiceId,
                Invoice80Labels.PlaceholderEn);
        }

        /// <summary>
        /// The method comes from the context, then the details table's properties, then its
        /// columns, then cash. ReportHelpers formats it, PrettifyPayment maps the MojibakeText
        /// variants onto English payment labels, and the English sale-mode text is appended through
        /// AppendText.
        /// </summary>
        private static string ResolvePaymentDisplay(InvoicePrintContext context, DataTable details = null)
        {
            string method = FirstNonEmpty(
                context?.PayTypeName,
                FirstNonEmptyFromTableProperties(details, "PayTypeName", "PayTypeNameAr", "PaymentSummary", "PaymentMethod", "payTypeName"),
                FirstNonEmptyFromColumns(details, "PayTypeName", "PayTypeNameAr", "PaymentSummary", "PaymentMethod", "payTypeName"),
                Invoice80Labels.PaymentCashEn);

            string paymentText = global::App.ReportHelpers.FormatPayTypeName(method, method);
            string safePayment = PrettifyPayment(FirstNonEmpty(paymentText, method, Invoice80Labels.PaymentCashEn));

            string modePrefix = BuildPrintTypePrefix(context, details, Invoice80Labels.ReportLanguageEnglish);

            return AppendText(safePayment, modePrefix);
        }

        /// <summary>
        /// The replacements run in sequence over the whole string, so text holding several methods
        /// joined by " + " has each part replaced. A blank value becomes the cash label.
        /// </summary>
        private static string PrettifyPayment(string value)
        {
            return FirstNonEmpty(value, Invoice80Labels.PaymentCashEn)
                .Replace(MojibakeText.CashVariantA, Invoice80Labels.PaymentCashEn)
                .Replace(MojibakeText.CashVariantB, Invoice80Labels.PaymentCashEn)
                .Replace(MojibakeText.CardVariantA, Invoice80Labels.PaymentCardEn)
                .Replace(MojibakeText.CardVariantB, Invoice80Labels.PaymentCardEn)
                .Replace(MojibakeText.CreditVariantA, Invoice80Labels.PaymentCreditEn)
                .Replace(MojibakeText.CreditVariantB, Invoice80Labels.PaymentCreditEn)
                .Replace(MojibakeText.BankTransferVariantA, Invoice80Labels.PaymentBankTransferEn)
                .Replace(MojibakeText.BankTransferVariantB, Invoice80Labels.PaymentBankTransferEn)
                .Replace(MojibakeText.OtherPaymentVariantA, Invoice80Labels.PaymentOtherEn)
                .Replace(MojibakeText.MixedPaymentVariantA, Invoice80Labels.PaymentMixedEn)
                .Replace(MojibakeText.MixedPaymentVariantB, Invoice80Labels.PaymentMixedEn)
                .Trim();
        }

        /// <summary>
        /// Picks the sale-mode or order-type name for the language from the context, then table
        /// properties, then columns, keyed by cache prefix plus language suffix. Without a mode
        /// name it returns empty even when a table or order number exists. A table number outranks
        /// the daily order number; with neither, only the mode name is returned.
        /// </summary>
        private static string BuildPrintTypePrefix(InvoicePrintContext context, DataTable details, string language)
        {
            string modePrefix = string.Empty;
            if (string.Equals(language, Invoice80Labels.ReportLanguageEnglish, StringComparison.OrdinalIgnoreCase))
            {
                modePrefix = FirstNonEmpty(
                    context == null ? null : context.SaleModeNameEn,
                    context == null ? null : context.OrderTypeNameEn,
                    FirstNonEmptyFromTableProperties(details, Invoice80Labels.PrintSaleModeCachePrefix + Invoice80Labels.EnglishSuffix, Invoice80Labels.PrintOrderTypePrintCachePrefix + Invoice80Labels.EnglishSuffix),
                    FirstNonEmptyFromColumns(details, Invoice80Labels.PrintSaleModeCachePrefix + Invoice80Labels.EnglishSuffix, Invoice80Labels.PrintOrderTypePrintCachePrefix + Invoice80Labels.EnglishSuffix));
            }
            else if (string.Equals(language, Invoice80Labels.ReportLanguageTurkish, StringComparison.OrdinalIgnoreCase))
            {
                modePrefix = FirstNonEmpty(
                    context == null ? null : context.SaleModeNameTr,
                    context == null ? null : context.OrderTypeNameTr,
                    FirstNonEmptyFromTableProperties(details, Invoice80Labels.PrintSaleModeCachePrefix + Invoice80Labels.TurkishSuffix, Invoice80Labels.PrintOrderTypePrintCachePrefix + Invoice80Labels.TurkishSuffix),
                    FirstNonEmptyFromColumns(details, Invoice80Labels.PrintSaleModeCachePrefix + Invoice80Labels.TurkishSuffix, Invoice80Labels.PrintOrderTypePrintCachePrefix + Invoice80Labels.TurkishSuffix));
            }
            else
            {
                modePrefix = FirstNonEmpty(
                    context == null ? null : context.SaleModeNameAr,
                    context == null ? null : context.OrderTypeNameAr,
                    FirstNonEmptyFromTableProperties(details, Invoice80Labels.LegacyArabicCachePropertyA, Invoice80Labels.LegacyArabicCachePropertyB),
                    FirstNonEmptyFromColumns(details, Invoice80Labels.LegacyArabicCachePropertyA, Invoice80Labels.LegacyArabicCachePropertyB));
            }

            if (string.IsNullOrWhiteSpace(modePrefix))
            {
                return string.Empty;
            }

            string tableNo = FirstNonEmpty(
                context == null ? null : context.TableNo,
                FirstNonEmptyFromTableProperties(details, Invoice80Labels.PrintTableNoCachePrefix + InvoiceColumns.TableNo),
                FirstNonEmptyFromColumns(details, Invoice80Labels.PrintTableNoCachePrefix + InvoiceColumns.TableNo));

            // A daily order number on the context counts only when positive; otherwise it is read
            // as text from the table properties or columns.
            string dailyOrderNo;
            if (context != null && context.DailyOrderNo.HasValue && context.DailyOrderNo.Value > 0)
            {
                dailyOrderNo = context.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                dailyOrderNo = FirstNonEmpty(
                    FirstNonEmptyFromTableProperties(details, Invoice80Labels.PrintDailyOrderNoCachePrefix + InvoiceColumns.DailyOrderNo),
                    FirstNonEmptyFromColumns(details, Invoice80Labels.PrintDailyOrderNoCachePrefix + InvoiceColumns.DailyOrderNo));
            }

            if (!string.IsNullOrWhiteSpace(tableNo))
            {
                if (string.Equals(language, Invoice80Labels.ReportLanguageEnglish, StringComparison.OrdinalIgnoreCase))
                {
                    return modePrefix + Invoice80Labels.PrintHeaderTableSeparatorEnglish + tableNo;
                }
                if (string.Equals(language, Invoice80Labels.ReportLanguageTurkish, StringComparison.OrdinalIgnoreCase))
                {
                    return modePrefix + Invoice80Labels.PrintHeaderTableSeparatorTurkish + tableNo;
                }
                return modePrefix + Invoice80Labels.PrintHeaderTableSeparatorArabic + tableNo;
            }

            if (!string.IsNullOrWhiteSpace(dailyOrderNo))
            {
                if (string.Equals(language, Invoice80Labels.ReportLanguageEnglish, StringComparison.OrdinalIgnoreCase))
                {
                    return modePrefix + Invoice80Labels.PrintHeaderOrderPrefixEnglish + dailyOrderNo;
                }
                if (string.Equals(language, Invoice80Labels.ReportLanguageTurkish, StringComparison.OrdinalIgnoreCase))
                {
                    return modePrefix + Invoice80Labels.PrintHeaderOrderPrefixTurkish + dailyOrderNo;
                }
                return modePrefix + Invoice80Labels.PrintHeaderOrderPrefixArabic + dailyOrderNo;
            }

            return modePrefix;
        }

        /// <summary>
        /// Joins text and suffix with Invoice80Labels.PaymentCurrencySeparator, trimming both. When
        /// one side is blank the other is returned alone. A suffix the text already contains,
        /// ignoring case, is not added again.
        /// </summary>
        private static string AppendText(string text, string suffix)
        {
            text = text ?? string.Empty;
            suffix = suffix ?? string.Empty;

            if (string.IsNullOrWhiteSpace(text))
            {
                return suffix.Trim();
            }

            if (string.IsNullOrWhiteSpace(suffix))
            {
                return text.Trim();
            }

            if (text.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return text.Trim();
            }

            return text.Trim() + Invoice80Labels.PaymentCurrencySeparator + suffix.Trim();
        }

        /// <summary>
        /// The explicit title is looked up under each key in Invoice80Labels.InvoiceTitleKeys:
        /// first context properties by reflection, then table properties, then columns. If
        /// formatting and NormalizeTitle leave nothing, the invoice code is scanned for known
        /// codes, ending with the sale title.
        /// </summary>
        private static string ResolvePrintInvoiceTitle(InvoicePrintContext context, DataTable details)
        {
            string[] titleKeys = Invoice80Labels.InvoiceTitleKeys;
            string explicitTitle = FirstNonEmpty(
                FirstNonEmptyFromContext(context, titleKeys),
                FirstNonEmptyFromTableProperties(details, titleKeys),
                FirstNonEmptyFromColumns(details, titleKeys));

            string normalizedTitle = NormalizeTitle(global::App.ReportHelpers.FormatInvoiceTypeName(explicitTitle, explicitTitle));
            if (!string.IsNullOrWhiteSpace(normalizedTitle))
            {
                return normalizedTitle;
            }

            string codeTitle = ResolveInvoiceTitleFromLegacyCode(context?.InvoiceCode);
            return FirstNonEmpty(codeTitle, Invoice80Labels.SaleTitleEn);
        }

        /// <summary>
        /// Maps exact, case-sensitive matches of known title variants onto the English labels after
        /// trimming. NoTitleMarker returns empty, which sends the caller to the code-based title;
        /// any other text is returned unchanged.
        /// </summary>
        private static string NormalizeTitle(string title)
        {
            title = (title ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            if (title == Invoice80Labels.NoTitleMarker)
            {
                return string.Empty;
            }

            if (title == Invoice80Labels.SaleTitleEn || title == MojibakeText.SaleTitleVariantA || title == MojibakeText.SaleTitleVariantB || title == MojibakeText.SaleTitleVariantC || title == MojibakeText.SaleTitleVariantD || title == MojibakeText.SaleTitleVariantE || title == MojibakeText.SaleTitleVariantF)
            {
                return Invoice80Labels.SaleTitleEn;
            }

            if (title == Invoice80Labels.TaxInvoiceTitleEn || title == MojibakeText.TaxInvoiceTitleVariantA || title == MojibakeText.TaxInvoiceTitleVariantB || title == MojibakeText.TaxInvoiceTitleVariantC || title == MojibakeText.TaxInvoiceTitleVariantD)
            {
                return Invoice80Labels.TaxInvoiceTitleEn;
            }

            if (title == Invoice80Labels.CreditTitleEn || title == MojibakeText.CreditTitleVariantA || title == MojibakeText.CreditTitleVariantB || title == MojibakeText.CreditTitleVariantC)
            {
                return Invoice80Labels.CreditTitleEn;
            }

            if (title == Invoice80Labels.ReturnTitleEn || title == MojibakeText.ReturnTitleVariantA || title == MojibakeText.ReturnTitleVariantB || title == MojibakeText.ReturnTitleVariantC)
            {
                return Invoice80Labels.ReturnTitleEn;
            }

            if (title == MojibakeText.DebitTitleVariantA || title == MojibakeText.DebitTitleVariantB)
            {
                return Invoice80Labels.DebitTitleEn;
            }

            if (title == MojibakeText.ReceiptTitleVariantA || title == MojibakeText.ReceiptTitleVariantB)
            {
                return Invoice80Labels.ReceiptTitleEn;
            }

            if (title == MojibakeText.PurchaseTitleVariantA || title == MojibakeText.PurchaseTitleVariantB || title == MojibakeText.PurchaseTitleVariantC)
            {
                return Invoice80Labels.PurchaseTitleEn;
            }

            if (title == MojibakeText.PurchaseReturnTitleVariantA || title == MojibakeText.PurchaseReturnTitleVariantB)
            {
                return Invoice80Labels.PurchaseReturnTitleEn;
            }

            return title;
        }

        /// <summary>
        /// Upper-cases the code and returns the title for the first code fragment it contains, so
        /// the order of the checks decides when a code holds several fragments. No match yields
        /// empty.
        /// </summary>
        private static string ResolveInvoiceTitleFromLegacyCode(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            if (normalized.Contains(MojibakeText.ReturnCodeA))
            {
                return Invoice80Labels.ReturnTitleEn;
            }

            if (normalized.Contains(MojibakeText.CreditCodeA))
            {
                return Invoice80Labels.CreditTitleEn;
            }

            if (normalized.Contains(MojibakeText.ReceiptCodeA))
            {
                return Invoice80Labels.ReceiptTitleEn;
            }

            if (normalized.Contains(MojibakeText.DebitCodeA))
            {
                return Invoice80Labels.DebitTitleEn;
            }

            if (normalized.Contains(MojibakeText.TaxInvoiceCodeA))
            {
                return Invoice80Labels.TaxInvoiceTitleEn;
            }

            if (normalized.Contains(MojibakeText.SaleCodeA))
            {
                return Invoice80Labels.SaleTitleEn;
            }

            if (normalized.Contains(MojibakeText.PurchaseCodeA))
            {
                return Invoice80Labels.PurchaseTitleEn;
            }

            if (normalized.Contains(MojibakeText.PurchaseReturnCodeA))
            {
                return Invoice80Labels.PurchaseReturnTitleEn;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads public properties by name through reflection and skips names the context type
        /// lacks, unreadable properties and getters that throw. Each value goes through
        /// Convert.ToString, and the first non-blank one is returned trimmed.
        /// </summary>
        private static string FirstNonEmptyFromContext(InvoicePrintContext context, params string[] propertyNames)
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

                string text = System.Convert.ToString(value);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads DataTable.ExtendedProperties in key order; only keys that are present and hold
        /// non-blank text count.
        /// </summary>
        private static string FirstNonEmptyFromTableProperties(DataTable table, params string[] keys)
        {
            if (table == null || table.ExtendedProperties == null || keys == null)
            {
                return string.Empty;
            }

            foreach (string key in keys)
            {
                if (!table.ExtendedProperties.ContainsKey(key))
                {
                    continue;
                }

                string text = System.Convert.ToString(table.ExtendedProperties[key]);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Scans rows in order and, within each row, the columns in the given order. The first
        /// non-blank value in any live row wins, so an early row with a later column outranks a
        /// preferred column in a later row.
        /// </summary>
        private static string FirstNonEmptyFromColumns(DataTable table, params string[] columns)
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

                string text = GetText(row, columns);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Skips missing columns and DBNull values, converts the rest with Convert.ToString and
        /// returns the first non-blank one trimmed. Deleted or detached rows yield empty.
        /// </summary>
        private static string GetText(DataRow row, params string[] columns)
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
                if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                {
                    continue;
                }

                string text = System.Convert.ToString(row[column]);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Per column, decimals return directly, doubles and floats are converted, and an overflow
        /// moves on to the next column. Other values are parsed as text with NumberStyles.Any,
        /// first in the invariant culture and then the current culture. An int 3 becomes "3" and
        /// then 3. A column that fails both parses is skipped, and 0 is returned when no column
        /// yields a number.
        /// </summary>
        private static decimal GetDecimal(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null)
            {
                return 0m;
            }

            if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
            {
                return 0m;
            }

            foreach (string column in columns)
            {
                if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                {
                    continue;
                }

                object value = row[column];
                if (value is decimal)
                {
                    return (decimal)value;
                }

                try
                {
                    if (value is double)
                    {
                        return System.Convert.ToDecimal((double)value);
                    }

                    if (value is float)
                    {
                        return System.Convert.ToDecimal((float)value);
                    }
                }
                catch (OverflowException)
                {
                    continue;
                }

                decimal parsed;
                if (decimal.TryParse(System.Convert.ToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                {
                    return parsed;
                }

                if (decimal.TryParse(System.Convert.ToString(value), NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
                {
                    return parsed;
                }
            }

            return 0m;
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, trimmed. With no such
        /// argument, or a null array, it returns an empty string, which callers treat as the signal
        /// to fall back further.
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
        /// Formats with Invoice80Labels.AmountFormat and the invariant culture, so the decimal
        /// separator does not follow regional settings.
        /// </summary>
        private static string Money(decimal amount)
        {
            return amount.ToString(Invoice80Labels.AmountFormat, CultureInfo.InvariantCulture);
        }

        private static string FormatSmartQty(decimal value)
        {
            return InvoicePrintableItemNormalizer.FormatSmartQty(value);
        }

        /// <summary>
        /// Rebuilds the pre-discount total by adding the invoice and line discounts back to the
        /// grand total, or to the net when the grand total is zero. Grand total 90 with discounts
        /// 10 and 5 gives 105. It returns 0 when all three values are zero.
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
        /// Releases the designer container when disposing, then calls the base Dispose.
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
        /// Designer layout in tenths of a millimetre at 254 dpi, on custom roll paper 790 units (79
        /// mm) wide with left and right margins of 34 and 13. The Detail cells bind to the item,
        /// qty, price and total columns from BuildDetailsTable. Their weights of 2.65, 0.7, 0.95
        /// and 1.1 match the column header cells so the columns line up. Texts, visibility and
        /// positions set here are defaults that the constructor, BindData and ApplySectionLayout
        /// overwrite.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraPrinting.BarCode.QRCodeGenerator qrCodeGenerator1 = new DevExpress.XtraPrinting.BarCode.QRCodeGenerator();
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.tblDetails = new DevExpress.XtraReports.UI.XRTable();
            this.rowDetail = new DevExpress.XtraReports.UI.XRTableRow();
            this.cellItemName = new DevExpress.XtraReports.UI.XRTableCell();
            this.cellQty = new DevExpress.XtraReports.UI.XRTableCell();
            this.cellPrice = new DevExpress.XtraReports.UI.XRTableCell();
            this.cellLineTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.picLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.lblCompanyName = new DevExpress.XtraReports.UI.XRLabel();
            this.lblInvoiceTitle = new DevExpress.XtraReports.UI.XRLabel();
            this.lineTitleLeft = new DevExpress.XtraReports.UI.XRLine();
            this.lineTitleRight = new DevExpress.XtraReports.UI.XRLine();
            this.tblMeta = new DevExpress.XtraReports.UI.XRTable();
            this.rowMeta1 = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblPosNoCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblInvoiceNoValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblDateCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblDateValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowMeta2 = new DevExpress.XtraReports.UI.XRTableRow();
            DevExpress.XtraReports.UI.XRTableRow rowMeta3 = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblInvoiceNoCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.PaymentSummary = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblCashierCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblCashierValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.tblColumnsHeader = new DevExpress.XtraReports.UI.XRTable();
            this.rowColumnsHeader = new DevExpress.XtraReports.UI.XRTableRow();
            this.hItem = new DevExpress.XtraReports.UI.XRTableCell();
            this.hQty = new DevExpress.XtraReports.UI.XRTableCell();
            this.hPrice = new DevExpress.XtraReports.UI.XRTableCell();
            this.hTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblPosNoValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportFooter = new DevExpress.XtraReports.UI.ReportFooterBand();
            this.lblSystem = new DevExpress.XtraReports.UI.XRLabel();
            this.xrBarCodeInvoice = new DevExpress.XtraReports.UI.XRBarCode();
            this.pnlContact = new DevExpress.XtraReports.UI.XRPanel();
            this.lblThanks = new DevExpress.XtraReports.UI.XRLabel();
            this.lblCompanyAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.lblCompanyPhones = new DevExpress.XtraReports.UI.XRLabel();
            this.lblCompanyEmail = new DevExpress.XtraReports.UI.XRLabel();
            this.pnlReturnPolicy = new DevExpress.XtraReports.UI.XRPanel();
            this.lblPolicyTitle = new DevExpress.XtraReports.UI.XRLabel();
            this.lblPolicyText = new DevExpress.XtraReports.UI.XRLabel();
            this.tblTotals = new DevExpress.XtraReports.UI.XRTable();
            this.rowTotalBeforeDiscount = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblTotalBeforeDiscountCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblTotalBeforeDiscountCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblTotalBeforeDiscountValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowDiscount = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblDiscountCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblDiscountCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblDiscountValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowTax = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblTaxCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblTaxCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblTaxValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowWithholding = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblWithholdingCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblWithholdingCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblWithholdingValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowExpenses = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblExpensesCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblExpensesCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblExpensesValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowExtra = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblExtraCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblExtraCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblExtraValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowNet = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblNetCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblNetCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblNetValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowPaid = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblPaidCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblPaidCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblPaidValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowRemaining = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblRemainingCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblRemainingCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblRemainingValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.rowGrandTotal = new DevExpress.XtraReports.UI.XRTableRow();
            this.lblGrandTotalCaption = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblGrandTotalCurrency = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblGrandTotalValue = new DevExpress.XtraReports.UI.XRTableCell();
            this.lblPaymentSummary = new DevExpress.XtraReports.UI.XRLabel();
            ((System.ComponentModel.ISupportInitialize)(this.tblDetails)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblMeta)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblColumnsHeader)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblTotals)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.TopMargin.Dpi = 254F;
            this.TopMargin.HeightF = 10F;
            this.TopMargin.Name = "TopMargin";
            this.BottomMargin.Dpi = 254F;
            this.BottomMargin.HeightF = 16.30906F;
            this.BottomMargin.Name = "BottomMargin";
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.tblDetails});
            this.Detail.Dpi = 254F;
            this.Detail.HeightF = 50F;
            this.Detail.Name = "Detail";
            this.tblDetails.BorderColor = System.Drawing.Color.Gray;
            this.tblDetails.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.tblDetails.Dpi = 254F;
            this.tblDetails.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F);
            this.tblDetails.LocationFloat = new DevExpress.Utils.PointFloat(20F, 0F);
            this.tblDetails.Name = "tblDetails";
            this.tblDetails.Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 0, 0, 254F);
            this.tblDetails.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowDetail});
            this.tblDetails.SizeF = new System.Drawing.SizeF(660F, 50F);
            this.tblDetails.StylePriority.UseBorderColor = false;
            this.tblDetails.StylePriority.UseBorders = false;
            this.tblDetails.StylePriority.UseFont = false;
            this.tblDetails.StylePriority.UsePadding = false;
            this.tblDetails.StylePriority.UseTextAlignment = false;
            this.tblDetails.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.rowDetail.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.cellItemName,
            this.cellQty,
            this.cellPrice,
            this.cellLineTotal});
            this.rowDetail.Dpi = 254F;
            this.rowDetail.Name = "rowDetail";
            this.rowDetail.Weight = 1D;
            this.cellItemName.Dpi = 254F;
            this.cellItemName.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[item]")});
            this.cellItemName.Multiline = true;
            this.cellItemName.Name = "cellItemName";
            this.cellItemName.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 8, 0, 0, 254F);
            this.cellItemName.StylePriority.UsePadding = false;
            this.cellItemName.StylePriority.UseTextAlignment = false;
            this.cellItemName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.cellItemName.Weight = 2.65D;
            this.cellQty.Dpi = 254F;
            this.cellQty.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[qty]")});
            this.cellQty.Multiline = true;
            this.cellQty.Name = "cellQty";
            this.cellQty.Weight = 0.7D;
            this.cellPrice.Dpi = 254F;
            this.cellPrice.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[price]")});
            this.cellPrice.Multiline = true;
            this.cellPrice.Name = "cellPrice";
            this.cellPrice.Weight = 0.95D;
            this.cellLineTotal.Dpi = 254F;
            this.cellLineTotal.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[total]")});
            this.cellLineTotal.Multiline = true;
            this.cellLineTotal.Name = "cellLineTotal";
            this.cellLineTotal.Weight = 1.1D;
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.picLogo,
            this.lblCompanyName,
            this.lblInvoiceTitle,
            this.lineTitleLeft,
            this.lineTitleRight,
            this.tblMeta,
            this.tblColumnsHeader});
            this.ReportHeader.Dpi = 254F;
            this.ReportHeader.HeightF = 430F;
            this.ReportHeader.Name = "ReportHeader";
            this.picLogo.Dpi = 254F;
            this.picLogo.LocationFloat = new DevExpress.Utils.PointFloat(270.0001F, 0F);
            this.picLogo.Name = "picLogo";
            this.picLogo.SizeF = new System.Drawing.SizeF(160F, 117F);
            this.picLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.lblCompanyName.Dpi = 254F;
            this.lblCompanyName.Font = new DevExpress.Drawing.DXFont("Tahoma", 24F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCompanyName.LocationFloat = new DevExpress.Utils.PointFloat(20F, 120F);
            this.lblCompanyName.Multiline = true;
            this.lblCompanyName.Name = "lblCompanyName";
            this.lblCompanyName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.lblCompanyName.SizeF = new System.Drawing.SizeF(660F, 70F);
            this.lblCompanyName.StylePriority.UseFont = false;
            this.lblCompanyName.StylePriority.UseTextAlignment = false;
            this.lblCompanyName.Text = "lblCompanyName";
            this.lblCompanyName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblInvoiceTitle.Dpi = 254F;
            this.lblInvoiceTitle.Font = new DevExpress.Drawing.DXFont("Tahoma", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblInvoiceTitle.LocationFloat = new DevExpress.Utils.PointFloat(230F, 192F);
            this.lblInvoiceTitle.Multiline = true;
            this.lblInvoiceTitle.Name = "lblInvoiceTitle";
            this.lblInvoiceTitle.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.lblInvoiceTitle.SizeF = new System.Drawing.SizeF(240F, 38F);
            this.lblInvoiceTitle.StylePriority.UseFont = false;
            this.lblInvoiceTitle.StylePriority.UseTextAlignment = false;
            this.lblInvoiceTitle.Text = "فاتورة بيع";
            this.lblInvoiceTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lineTitleLeft.Dpi = 254F;
            this.lineTitleLeft.LocationFloat = new DevExpress.Utils.PointFloat(100F, 208F);
            this.lineTitleLeft.Name = "lineTitleLeft";
            this.lineTitleLeft.SizeF = new System.Drawing.SizeF(120F, 12F);
            this.lineTitleRight.Dpi = 254F;
            this.lineTitleRight.LocationFloat = new DevExpress.Utils.PointFloat(480F, 208F);
            this.lineTitleRight.Name = "lineTitleRight";
            this.lineTitleRight.SizeF = new System.Drawing.SizeF(120F, 12F);
            this.tblMeta.BorderColor = System.Drawing.Color.Black;
            this.tblMeta.Borders = ((DevExpress.XtraPrinting.BorderSide)((((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right)
            | DevExpress.XtraPrinting.BorderSide.Top)
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.tblMeta.Dpi = 254F;
            this.tblMeta.Font = new DevExpress.Drawing.DXFont("Tahoma", 8.5F, DevExpress.Drawing.DXFontStyle.Regular);
            this.tblMeta.LocationFloat = new DevExpress.Utils.PointFloat(20F, 244F);
            this.tblMeta.Name = "tblMeta";
            this.tblMeta.Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 0, 0, 254F);
            this.tblMeta.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowMeta1,
            this.rowMeta2,
            rowMeta3});
            this.tblMeta.SizeF = new System.Drawing.SizeF(660F, 110F);
            this.tblMeta.StylePriority.UseBorderColor = false;
            this.tblMeta.StylePriority.UseBorders = false;
            this.tblMeta.StylePriority.UseFont = false;
            this.tblMeta.StylePriority.UsePadding = false;
            this.tblMeta.StylePriority.UseTextAlignment = false;
            this.tblMeta.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.rowMeta1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblPosNoCaption,
            this.lblPosNoValue,
            this.lblDateCaption,
            this.lblDateValue});
            this.rowMeta1.Dpi = 254F;
            this.rowMeta1.Name = "rowMeta1";
            this.rowMeta1.Weight = 1D;
            this.lblPosNoCaption.Dpi = 254F;
            this.lblPosNoCaption.Font = new DevExpress.Drawing.DXFont("Tahoma", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblPosNoCaption.Multiline = true;
            this.lblPosNoCaption.Name = "lblPosNoCaption";
            this.lblPosNoCaption.StylePriority.UseFont = false;
            this.lblPosNoCaption.Text = "POS No:";
            this.lblPosNoCaption.Weight = 0.9D;
            this.lblInvoiceNoValue.Dpi = 254F;
            this.lblInvoiceNoValue.Multiline = true;
            this.lblInvoiceNoValue.Name = "lblInvoiceNoValue";
            this.lblInvoiceNoValue.Text = "00014215";
            this.lblInvoiceNoValue.Weight = 0.8D;
            this.lblDateCaption.Dpi = 254F;
            this.lblDateCaption.Font = new DevExpress.Drawing.DXFont("Tahoma", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDateCaption.Multiline = true;
            this.lblDateCaption.Name = "lblDateCaption";
            this.lblDateCaption.StylePriority.UseFont = false;
            this.lblDateCaption.Text = "Date:";
            this.lblDateCaption.Weight = 0.7D;
            this.lblDateValue.Dpi = 254F;
            this.lblDateValue.Multiline = true;
            this.lblDateValue.Name = "lblDateValue";
            this.lblDateValue.Text = "March 13, 2026 18:29:25";
            this.lblDateValue.Weight = 1.25D;
            this.rowMeta2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblInvoiceNoCaption,
            this.lblInvoiceNoValue,
            this.lblCashierCaption,
            this.lblCashierValue});
            this.rowMeta2.Dpi = 254F;
            this.rowMeta2.Name = "rowMeta2";
            this.rowMeta2.Weight = 1D;
            rowMeta3.Cells.Add(this.PaymentSummary);
            rowMeta3.Dpi = 254F;
            rowMeta3.Name = "rowMeta3";
            rowMeta3.Weight = 1D;
            this.lblInvoiceNoCaption.Dpi = 254F;
            this.lblInvoiceNoCaption.Font = new DevExpress.Drawing.DXFont("Tahoma", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblInvoiceNoCaption.Multiline = true;
            this.lblInvoiceNoCaption.Name = "lblInvoiceNoCaption";
            this.lblInvoiceNoCaption.StylePriority.UseFont = false;
            this.lblInvoiceNoCaption.Text = "Invoice No:";
            this.lblInvoiceNoCaption.Weight = 0.9D;
            this.PaymentSummary.Dpi = 254F;
            this.PaymentSummary.Font = new DevExpress.Drawing.DXFont("Tahoma", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.PaymentSummary.Multiline = true;
            this.PaymentSummary.Name = "PaymentSummary";
            this.PaymentSummary.StylePriority.UseFont = false;
            this.PaymentSummary.StylePriority.UseTextAlignment = false;
            this.PaymentSummary.Text = "-";
            this.PaymentSummary.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.PaymentSummary.Weight = 0.8D;
            this.lblCashierCaption.Dpi = 254F;
            this.lblCashierCaption.Font = new DevExpress.Drawing.DXFont("Tahoma", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCashierCaption.Multiline = true;
            this.lblCashierCaption.Name = "lblCashierCaption";
            this.lblCashierCaption.StylePriority.UseFont = false;
            this.lblCashierCaption.Text = "Cashier:";
            this.lblCashierCaption.Weight = 0.7D;
            this.lblCashierValue.Dpi = 254F;
            this.lblCashierValue.Multiline = true;
            this.lblCashierValue.Name = "lblCashierValue";
            this.lblCashierValue.Text = "ادمن نظام";
            this.lblCashierValue.Weight = 1.25D;
            this.tblColumnsHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(20)))), ((int)(((byte)(20)))), ((int)(((byte)(20)))));
            this.tblColumnsHeader.BorderColor = System.Drawing.Color.Black;
            this.tblColumnsHeader.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.tblColumnsHeader.Dpi = 254F;
            this.tblColumnsHeader.Font = new DevExpress.Drawing.DXFont("Tahoma", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.tblColumnsHeader.ForeColor = System.Drawing.Color.White;
            this.tblColumnsHeader.LocationFloat = new DevExpress.Utils.PointFloat(20F, 371.0781F);
            this.tblColumnsHeader.Name = "tblColumnsHeader";
            this.tblColumnsHeader.Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 0, 0, 254F);
            this.tblColumnsHeader.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowColumnsHeader});
            this.tblColumnsHeader.SizeF = new System.Drawing.SizeF(660F, 51.92191F);
            this.tblColumnsHeader.StylePriority.UseBackColor = false;
            this.tblColumnsHeader.StylePriority.UseBorderColor = false;
            this.tblColumnsHeader.StylePriority.UseBorders = false;
            this.tblColumnsHeader.StylePriority.UseFont = false;
            this.tblColumnsHeader.StylePriority.UseForeColor = false;
            this.tblColumnsHeader.StylePriority.UsePadding = false;
            this.tblColumnsHeader.StylePriority.UseTextAlignment = false;
            this.tblColumnsHeader.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.rowColumnsHeader.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.hItem,
            this.hQty,
            this.hPrice,
            this.hTotal});
            this.rowColumnsHeader.Dpi = 254F;
            this.rowColumnsHeader.Name = "rowColumnsHeader";
            this.rowColumnsHeader.Weight = 1D;
            this.hItem.Dpi = 254F;
            this.hItem.Multiline = true;
            this.hItem.Name = "hItem";
            this.hItem.Text = "Item";
            this.hItem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.hItem.Weight = 2.65D;
            this.hQty.Dpi = 254F;
            this.hQty.Multiline = true;
            this.hQty.Name = "hQty";
            this.hQty.Text = "Qty";
            this.hQty.Weight = 0.7D;
            this.hPrice.Dpi = 254F;
            this.hPrice.Multiline = true;
            this.hPrice.Name = "hPrice";
            this.hPrice.Text = "Price";
            this.hPrice.Weight = 0.95D;
            this.hTotal.Dpi = 254F;
            this.hTotal.Multiline = true;
            this.hTotal.Name = "hTotal";
            this.hTotal.Text = "Total";
            this.hTotal.Weight = 1.1D;
            this.lblPosNoValue.Dpi = 254F;
            this.lblPosNoValue.Multiline = true;
            this.lblPosNoValue.Name = "lblPosNoValue";
            this.lblPosNoValue.Text = "2";
            this.lblPosNoValue.Weight = 0.8D;
            this.ReportFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.lblSystem,
            this.xrBarCodeInvoice,
            this.pnlContact,
            this.pnlReturnPolicy,
            this.tblTotals});
            this.ReportFooter.Dpi = 254F;
            this.ReportFooter.HeightF = 801.9274F;
            this.ReportFooter.Name = "ReportFooter";
            this.lblSystem.Dpi = 254F;
            this.lblSystem.Font = new DevExpress.Drawing.DXFont("Tahoma", 7.5F, DevExpress.Drawing.DXFontStyle.Regular);
            this.lblSystem.LocationFloat = new DevExpress.Utils.PointFloat(20.00005F, 623.3032F);
            this.lblSystem.Multiline = true;
            this.lblSystem.Name = "lblSystem";
            this.lblSystem.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblSystem.SizeF = new System.Drawing.SizeF(660F, 40F);
            this.lblSystem.StylePriority.UseFont = false;
            this.lblSystem.StylePriority.UseTextAlignment = false;
            this.lblSystem.Text = "MELROLIA.COM   MELROLIA Company";
            this.lblSystem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.xrBarCodeInvoice.Alignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.xrBarCodeInvoice.Dpi = 254F;
            this.xrBarCodeInvoice.LocationFloat = new DevExpress.Utils.PointFloat(270.0001F, 666.5741F);
            this.xrBarCodeInvoice.Module = 4F;
            this.xrBarCodeInvoice.Name = "xrBarCodeInvoice";
            this.xrBarCodeInvoice.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 10, 0, 0, 254F);
            this.xrBarCodeInvoice.ShowText = false;
            this.xrBarCodeInvoice.SizeF = new System.Drawing.SizeF(200F, 120.0001F);
            this.xrBarCodeInvoice.Symbology = qrCodeGenerator1;
            this.xrBarCodeInvoice.Text = "00014215";
            this.xrBarCodeInvoice.Visible = false;
            this.pnlContact.BorderColor = System.Drawing.Color.Black;
            this.pnlContact.Borders = ((DevExpress.XtraPrinting.BorderSide)((((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right)
            | DevExpress.XtraPrinting.BorderSide.Top)
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.pnlContact.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.lblThanks,
            this.lblCompanyAddress,
            this.lblCompanyPhones,
            this.lblCompanyEmail});
            this.pnlContact.Dpi = 254F;
            this.pnlContact.LocationFloat = new DevExpress.Utils.PointFloat(19.99993F, 414.6573F);
            this.pnlContact.Name = "pnlContact";
            this.pnlContact.SizeF = new System.Drawing.SizeF(660.0001F, 198.1003F);
            this.pnlContact.StylePriority.UseBorderColor = false;
            this.pnlContact.StylePriority.UseBorders = false;
            this.lblThanks.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.lblThanks.Dpi = 254F;
            this.lblThanks.Font = new DevExpress.Drawing.DXFont("Tahoma", 10F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblThanks.LocationFloat = new DevExpress.Utils.PointFloat(8.000114F, 12.27075F);
            this.lblThanks.Multiline = true;
            this.lblThanks.Name = "lblThanks";
            this.lblThanks.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblThanks.SizeF = new System.Drawing.SizeF(643.9999F, 50.29181F);
            this.lblThanks.StylePriority.UseBorders = false;
            this.lblThanks.StylePriority.UseFont = false;
            this.lblThanks.StylePriority.UseTextAlignment = false;
            this.lblThanks.Text = "Thank you";
            this.lblThanks.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblCompanyAddress.Dpi = 254F;
            this.lblCompanyAddress.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCompanyAddress.LocationFloat = new DevExpress.Utils.PointFloat(8.000015F, 64.5625F);
            this.lblCompanyAddress.Multiline = true;
            this.lblCompanyAddress.Name = "lblCompanyAddress";
            this.lblCompanyAddress.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblCompanyAddress.SizeF = new System.Drawing.SizeF(644F, 40.58337F);
            this.lblCompanyAddress.StylePriority.UseFont = false;
            this.lblCompanyAddress.StylePriority.UseTextAlignment = false;
            this.lblCompanyAddress.Text = "lblCompanyAddress";
            this.lblCompanyAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblCompanyPhones.Dpi = 254F;
            this.lblCompanyPhones.Font = new DevExpress.Drawing.DXFont("Tahoma", 8.5F, DevExpress.Drawing.DXFontStyle.Regular);
            this.lblCompanyPhones.LocationFloat = new DevExpress.Utils.PointFloat(8.000015F, 109.1459F);
            this.lblCompanyPhones.Multiline = true;
            this.lblCompanyPhones.Name = "lblCompanyPhones";
            this.lblCompanyPhones.SizeF = new System.Drawing.SizeF(644F, 38.58331F);
            this.lblCompanyPhones.StylePriority.UseFont = false;
            this.lblCompanyPhones.StylePriority.UseTextAlignment = false;
            this.lblCompanyPhones.Text = "lblCompanyPhones";
            this.lblCompanyPhones.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblCompanyEmail.Dpi = 254F;
            this.lblCompanyEmail.Font = new DevExpress.Drawing.DXFont("Tahoma", 8.5F, DevExpress.Drawing.DXFontStyle.Regular);
            this.lblCompanyEmail.LocationFloat = new DevExpress.Utils.PointFloat(8.000015F, 150.7292F);
            this.lblCompanyEmail.Multiline = true;
            this.lblCompanyEmail.Name = "lblCompanyEmail";
            this.lblCompanyEmail.SizeF = new System.Drawing.SizeF(644F, 38.58337F);
            this.lblCompanyEmail.StylePriority.UseFont = false;
            this.lblCompanyEmail.StylePriority.UseTextAlignment = false;
            this.lblCompanyEmail.Text = "lblCompanyEmail";
            this.lblCompanyEmail.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.pnlReturnPolicy.BorderColor = System.Drawing.Color.Black;
            this.pnlReturnPolicy.Borders = ((DevExpress.XtraPrinting.BorderSide)((((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right)
            | DevExpress.XtraPrinting.BorderSide.Top)
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.pnlReturnPolicy.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.lblPolicyTitle,
            this.lblPolicyText});
            this.pnlReturnPolicy.Dpi = 254F;
            this.pnlReturnPolicy.LocationFloat = new DevExpress.Utils.PointFloat(19.99989F, 255.7823F);
            this.pnlReturnPolicy.Name = "pnlReturnPolicy";
            this.pnlReturnPolicy.SizeF = new System.Drawing.SizeF(660F, 150.875F);
            this.pnlReturnPolicy.StylePriority.UseBorderColor = false;
            this.pnlReturnPolicy.StylePriority.UseBorders = false;
            this.lblPolicyTitle.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.lblPolicyTitle.Dpi = 254F;
            this.lblPolicyTitle.Font = new DevExpress.Drawing.DXFont("Tahoma", 9.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblPolicyTitle.LocationFloat = new DevExpress.Utils.PointFloat(16.00018F, 10.58331F);
            this.lblPolicyTitle.Multiline = true;
            this.lblPolicyTitle.Name = "lblPolicyTitle";
            this.lblPolicyTitle.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblPolicyTitle.SizeF = new System.Drawing.SizeF(626F, 55.93765F);
            this.lblPolicyTitle.StylePriority.UseBorders = false;
            this.lblPolicyTitle.StylePriority.UseFont = false;
            this.lblPolicyTitle.StylePriority.UseTextAlignment = false;
            this.lblPolicyTitle.Text = "POLICY ON RETURNING GOODS";
            this.lblPolicyTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblPolicyText.Dpi = 254F;
            this.lblPolicyText.Font = new DevExpress.Drawing.DXFont("Tahoma", 7.5F, DevExpress.Drawing.DXFontStyle.Regular);
            this.lblPolicyText.LocationFloat = new DevExpress.Utils.PointFloat(16F, 69.99988F);
            this.lblPolicyText.Multiline = true;
            this.lblPolicyText.Name = "lblPolicyText";
            this.lblPolicyText.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblPolicyText.SizeF = new System.Drawing.SizeF(628F, 68.00012F);
            this.lblPolicyText.StylePriority.UseFont = false;
            this.lblPolicyText.StylePriority.UseTextAlignment = false;
            this.lblPolicyText.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopCenter;
            this.tblTotals.BorderColor = System.Drawing.Color.Black;
            this.tblTotals.Borders = ((DevExpress.XtraPrinting.BorderSide)((((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right)
            | DevExpress.XtraPrinting.BorderSide.Top)
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.tblTotals.Dpi = 254F;
            this.tblTotals.Font = new DevExpress.Drawing.DXFont("Tahoma", 9.5F, DevExpress.Drawing.DXFontStyle.Regular);
            this.tblTotals.LocationFloat = new DevExpress.Utils.PointFloat(19.99999F, 10.00004F);
            this.tblTotals.Name = "tblTotals";
            this.tblTotals.Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 0, 0, 254F);
            this.tblTotals.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowTotalBeforeDiscount,
            this.rowDiscount,
            this.rowTax,
            this.rowWithholding,
            this.rowExpenses,
            this.rowExtra,
            this.rowNet,
            this.rowPaid,
            this.rowRemaining,
            this.rowGrandTotal});
            this.tblTotals.SizeF = new System.Drawing.SizeF(660F, 212.651F);
            this.tblTotals.StylePriority.UseBorderColor = false;
            this.tblTotals.StylePriority.UseBorders = false;
            this.tblTotals.StylePriority.UseFont = false;
            this.tblTotals.StylePriority.UsePadding = false;
            this.tblTotals.StylePriority.UseTextAlignment = false;
            this.tblTotals.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.rowTotalBeforeDiscount.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblTotalBeforeDiscountCaption,
            this.lblTotalBeforeDiscountCurrency,
            this.lblTotalBeforeDiscountValue});
            this.rowTotalBeforeDiscount.Dpi = 254F;
            this.rowTotalBeforeDiscount.Name = "rowTotalBeforeDiscount";
            this.rowTotalBeforeDiscount.Weight = 1D;
            this.lblTotalBeforeDiscountCaption.BorderColor = System.Drawing.Color.DarkGray;
            this.lblTotalBeforeDiscountCaption.Dpi = 254F;
            this.lblTotalBeforeDiscountCaption.Multiline = true;
            this.lblTotalBeforeDiscountCaption.Name = "lblTotalBeforeDiscountCaption";
            this.lblTotalBeforeDiscountCaption.StylePriority.UseBorderColor = false;
            this.lblTotalBeforeDiscountCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblTotalBeforeDiscountCaption.Weight = 2D;
            this.lblTotalBeforeDiscountCurrency.BorderColor = System.Drawing.Color.DarkGray;
            this.lblTotalBeforeDiscountCurrency.Dpi = 254F;
            this.lblTotalBeforeDiscountCurrency.Multiline = true;
            this.lblTotalBeforeDiscountCurrency.Name = "lblTotalBeforeDiscountCurrency";
            this.lblTotalBeforeDiscountCurrency.StylePriority.UseBorderColor = false;
            this.lblTotalBeforeDiscountCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblTotalBeforeDiscountCurrency.Weight = 0.9D;
            this.lblTotalBeforeDiscountValue.BorderColor = System.Drawing.Color.DarkGray;
            this.lblTotalBeforeDiscountValue.Dpi = 254F;
            this.lblTotalBeforeDiscountValue.Multiline = true;
            this.lblTotalBeforeDiscountValue.Name = "lblTotalBeforeDiscountValue";
            this.lblTotalBeforeDiscountValue.StylePriority.UseBorderColor = false;
            this.lblTotalBeforeDiscountValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblTotalBeforeDiscountValue.Weight = 1.3D;
            this.rowDiscount.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblDiscountCaption,
            this.lblDiscountCurrency,
            this.lblDiscountValue});
            this.rowDiscount.Dpi = 254F;
            this.rowDiscount.Name = "rowDiscount";
            this.rowDiscount.Weight = 1D;
            this.lblDiscountCaption.BorderColor = System.Drawing.Color.DarkGray;
            this.lblDiscountCaption.Dpi = 254F;
            this.lblDiscountCaption.Multiline = true;
            this.lblDiscountCaption.Name = "lblDiscountCaption";
            this.lblDiscountCaption.StylePriority.UseBorderColor = false;
            this.lblDiscountCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblDiscountCaption.Weight = 2D;
            this.lblDiscountCurrency.BorderColor = System.Drawing.Color.DarkGray;
            this.lblDiscountCurrency.Dpi = 254F;
            this.lblDiscountCurrency.Multiline = true;
            this.lblDiscountCurrency.Name = "lblDiscountCurrency";
            this.lblDiscountCurrency.StylePriority.UseBorderColor = false;
            this.lblDiscountCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblDiscountCurrency.Weight = 0.9D;
            this.lblDiscountValue.BorderColor = System.Drawing.Color.DarkGray;
            this.lblDiscountValue.Dpi = 254F;
            this.lblDiscountValue.Multiline = true;
            this.lblDiscountValue.Name = "lblDiscountValue";
            this.lblDiscountValue.StylePriority.UseBorderColor = false;
            this.lblDiscountValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblDiscountValue.Weight = 1.3D;
            this.rowTax.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblTaxCaption,
            this.lblTaxCurrency,
            this.lblTaxValue});
            this.rowTax.Dpi = 254F;
            this.rowTax.Name = "rowTax";
            this.rowTax.Weight = 1D;
            this.lblTaxCaption.BorderColor = System.Drawing.Color.DarkGray;
            this.lblTaxCaption.Dpi = 254F;
            this.lblTaxCaption.Multiline = true;
            this.lblTaxCaption.Name = "lblTaxCaption";
            this.lblTaxCaption.StylePriority.UseBorderColor = false;
            this.lblTaxCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblTaxCaption.Weight = 2D;
            this.lblTaxCurrency.BorderColor = System.Drawing.Color.DarkGray;
            this.lblTaxCurrency.Dpi = 254F;
            this.lblTaxCurrency.Multiline = true;
            this.lblTaxCurrency.Name = "lblTaxCurrency";
            this.lblTaxCurrency.StylePriority.UseBorderColor = false;
            this.lblTaxCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblTaxCurrency.Weight = 0.9D;
            this.lblTaxValue.BorderColor = System.Drawing.Color.DarkGray;
            this.lblTaxValue.Dpi = 254F;
            this.lblTaxValue.Multiline = true;
            this.lblTaxValue.Name = "lblTaxValue";
            this.lblTaxValue.StylePriority.UseBorderColor = false;
            this.lblTaxValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblTaxValue.Weight = 1.3D;
            this.rowWithholding.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblWithholdingCaption,
            this.lblWithholdingCurrency,
            this.lblWithholdingValue});
            this.rowWithholding.Dpi = 254F;
            this.rowWithholding.Name = "rowWithholding";
            this.rowWithholding.Weight = 1D;
            this.lblWithholdingCaption.BorderColor = System.Drawing.Color.Gray;
            this.lblWithholdingCaption.Dpi = 254F;
            this.lblWithholdingCaption.Multiline = true;
            this.lblWithholdingCaption.Name = "lblWithholdingCaption";
            this.lblWithholdingCaption.StylePriority.UseBorderColor = false;
            this.lblWithholdingCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblWithholdingCaption.Weight = 2D;
            this.lblWithholdingCurrency.BorderColor = System.Drawing.Color.Gray;
            this.lblWithholdingCurrency.Dpi = 254F;
            this.lblWithholdingCurrency.Multiline = true;
            this.lblWithholdingCurrency.Name = "lblWithholdingCurrency";
            this.lblWithholdingCurrency.StylePriority.UseBorderColor = false;
            this.lblWithholdingCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblWithholdingCurrency.Weight = 0.9D;
            this.lblWithholdingValue.BorderColor = System.Drawing.Color.Gray;
            this.lblWithholdingValue.Dpi = 254F;
            this.lblWithholdingValue.Multiline = true;
            this.lblWithholdingValue.Name = "lblWithholdingValue";
            this.lblWithholdingValue.StylePriority.UseBorderColor = false;
            this.lblWithholdingValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblWithholdingValue.Weight = 1.3D;
            this.rowExpenses.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblExpensesCaption,
            this.lblExpensesCurrency,
            this.lblExpensesValue});
            this.rowExpenses.Dpi = 254F;
            this.rowExpenses.Name = "rowExpenses";
            this.rowExpenses.Weight = 1D;
            this.lblExpensesCaption.BorderColor = System.Drawing.Color.DarkGray;
            this.lblExpensesCaption.Dpi = 254F;
            this.lblExpensesCaption.Multiline = true;
            this.lblExpensesCaption.Name = "lblExpensesCaption";
            this.lblExpensesCaption.StylePriority.UseBorderColor = false;
            this.lblExpensesCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblExpensesCaption.Weight = 2D;
            this.lblExpensesCurrency.BorderColor = System.Drawing.Color.DarkGray;
            this.lblExpensesCurrency.Dpi = 254F;
            this.lblExpensesCurrency.Multiline = true;
            this.lblExpensesCurrency.Name = "lblExpensesCurrency";
            this.lblExpensesCurrency.StylePriority.UseBorderColor = false;
            this.lblExpensesCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblExpensesCurrency.Weight = 0.9D;
            this.lblExpensesValue.BorderColor = System.Drawing.Color.DarkGray;
            this.lblExpensesValue.Dpi = 254F;
            this.lblExpensesValue.Multiline = true;
            this.lblExpensesValue.Name = "lblExpensesValue";
            this.lblExpensesValue.StylePriority.UseBorderColor = false;
            this.lblExpensesValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblExpensesValue.Weight = 1.3D;
            this.rowExtra.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblExtraCaption,
            this.lblExtraCurrency,
            this.lblExtraValue});
            this.rowExtra.Dpi = 254F;
            this.rowExtra.Name = "rowExtra";
            this.rowExtra.Weight = 1D;
            this.lblExtraCaption.BorderColor = System.Drawing.Color.DarkGray;
            this.lblExtraCaption.Dpi = 254F;
            this.lblExtraCaption.Multiline = true;
            this.lblExtraCaption.Name = "lblExtraCaption";
            this.lblExtraCaption.StylePriority.UseBorderColor = false;
            this.lblExtraCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblExtraCaption.Weight = 2D;
            this.lblExtraCurrency.BorderColor = System.Drawing.Color.DarkGray;
            this.lblExtraCurrency.Dpi = 254F;
            this.lblExtraCurrency.Multiline = true;
            this.lblExtraCurrency.Name = "lblExtraCurrency";
            this.lblExtraCurrency.StylePriority.UseBorderColor = false;
            this.lblExtraCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblExtraCurrency.Weight = 0.9D;
            this.lblExtraValue.BorderColor = System.Drawing.Color.DarkGray;
            this.lblExtraValue.Dpi = 254F;
            this.lblExtraValue.Multiline = true;
            this.lblExtraValue.Name = "lblExtraValue";
            this.lblExtraValue.StylePriority.UseBorderColor = false;
            this.lblExtraValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblExtraValue.Weight = 1.3D;
            this.rowNet.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblNetCaption,
            this.lblNetCurrency,
            this.lblNetValue});
            this.rowNet.Dpi = 254F;
            this.rowNet.Name = "rowNet";
            this.rowNet.Weight = 1D;
            this.lblNetCaption.BorderColor = System.Drawing.Color.DarkGray;
            this.lblNetCaption.Dpi = 254F;
            this.lblNetCaption.Multiline = true;
            this.lblNetCaption.Name = "lblNetCaption";
            this.lblNetCaption.StylePriority.UseBorderColor = false;
            this.lblNetCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblNetCaption.Weight = 2D;
            this.lblNetCurrency.BorderColor = System.Drawing.Color.DarkGray;
            this.lblNetCurrency.Dpi = 254F;
            this.lblNetCurrency.Multiline = true;
            this.lblNetCurrency.Name = "lblNetCurrency";
            this.lblNetCurrency.StylePriority.UseBorderColor = false;
            this.lblNetCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblNetCurrency.Weight = 0.9D;
            this.lblNetValue.BorderColor = System.Drawing.Color.DarkGray;
            this.lblNetValue.Dpi = 254F;
            this.lblNetValue.Multiline = true;
            this.lblNetValue.Name = "lblNetValue";
            this.lblNetValue.StylePriority.UseBorderColor = false;
            this.lblNetValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblNetValue.Weight = 1.3D;
            this.rowPaid.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblPaidCaption,
            this.lblPaidCurrency,
            this.lblPaidValue});
            this.rowPaid.Dpi = 254F;
            this.rowPaid.Name = "rowPaid";
            this.rowPaid.Weight = 1D;
            this.lblPaidCaption.BorderColor = System.Drawing.Color.DarkGray;
            this.lblPaidCaption.Dpi = 254F;
            this.lblPaidCaption.Multiline = true;
            this.lblPaidCaption.Name = "lblPaidCaption";
            this.lblPaidCaption.StylePriority.UseBorderColor = false;
            this.lblPaidCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblPaidCaption.Weight = 2D;
            this.lblPaidCurrency.BorderColor = System.Drawing.Color.DarkGray;
            this.lblPaidCurrency.Dpi = 254F;
            this.lblPaidCurrency.Multiline = true;
            this.lblPaidCurrency.Name = "lblPaidCurrency";
            this.lblPaidCurrency.StylePriority.UseBorderColor = false;
            this.lblPaidCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblPaidCurrency.Weight = 0.9D;
            this.lblPaidValue.BorderColor = System.Drawing.Color.DarkGray;
            this.lblPaidValue.Dpi = 254F;
            this.lblPaidValue.Multiline = true;
            this.lblPaidValue.Name = "lblPaidValue";
            this.lblPaidValue.StylePriority.UseBorderColor = false;
            this.lblPaidValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblPaidValue.Weight = 1.3D;
            this.rowRemaining.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblRemainingCaption,
            this.lblRemainingCurrency,
            this.lblRemainingValue});
            this.rowRemaining.Dpi = 254F;
            this.rowRemaining.Name = "rowRemaining";
            this.rowRemaining.Weight = 1D;
            this.lblRemainingCaption.BorderColor = System.Drawing.Color.DarkGray;
            this.lblRemainingCaption.Dpi = 254F;
            this.lblRemainingCaption.Multiline = true;
            this.lblRemainingCaption.Name = "lblRemainingCaption";
            this.lblRemainingCaption.StylePriority.UseBorderColor = false;
            this.lblRemainingCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblRemainingCaption.Weight = 2D;
            this.lblRemainingCurrency.BorderColor = System.Drawing.Color.DarkGray;
            this.lblRemainingCurrency.Dpi = 254F;
            this.lblRemainingCurrency.Multiline = true;
            this.lblRemainingCurrency.Name = "lblRemainingCurrency";
            this.lblRemainingCurrency.StylePriority.UseBorderColor = false;
            this.lblRemainingCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblRemainingCurrency.Weight = 0.9D;
            this.lblRemainingValue.BorderColor = System.Drawing.Color.DarkGray;
            this.lblRemainingValue.Dpi = 254F;
            this.lblRemainingValue.Multiline = true;
            this.lblRemainingValue.Name = "lblRemainingValue";
            this.lblRemainingValue.StylePriority.UseBorderColor = false;
            this.lblRemainingValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblRemainingValue.Weight = 1.3D;
            this.rowGrandTotal.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblGrandTotalCaption,
            this.lblGrandTotalCurrency,
            this.lblGrandTotalValue});
            this.rowGrandTotal.Dpi = 254F;
            this.rowGrandTotal.Name = "rowGrandTotal";
            this.rowGrandTotal.Weight = 1D;
            this.lblGrandTotalCaption.BorderColor = System.Drawing.Color.DarkGray;
            this.lblGrandTotalCaption.Dpi = 254F;
            this.lblGrandTotalCaption.Multiline = true;
            this.lblGrandTotalCaption.Name = "lblGrandTotalCaption";
            this.lblGrandTotalCaption.StylePriority.UseBorderColor = false;
            this.lblGrandTotalCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblGrandTotalCaption.Weight = 2D;
            this.lblGrandTotalCurrency.BorderColor = System.Drawing.Color.DarkGray;
            this.lblGrandTotalCurrency.Dpi = 254F;
            this.lblGrandTotalCurrency.Multiline = true;
            this.lblGrandTotalCurrency.Name = "lblGrandTotalCurrency";
            this.lblGrandTotalCurrency.StylePriority.UseBorderColor = false;
            this.lblGrandTotalCurrency.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblGrandTotalCurrency.Weight = 0.9D;
            this.lblGrandTotalValue.BorderColor = System.Drawing.Color.DarkGray;
            this.lblGrandTotalValue.Dpi = 254F;
            this.lblGrandTotalValue.Multiline = true;
            this.lblGrandTotalValue.Name = "lblGrandTotalValue";
            this.lblGrandTotalValue.StylePriority.UseBorderColor = false;
            this.lblGrandTotalValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblGrandTotalValue.Weight = 1.3D;
            this.lblPaymentSummary.Dpi = 254F;
            this.lblPaymentSummary.Font = new DevExpress.Drawing.DXFont("Tahoma", 8F, DevExpress.Drawing.DXFontStyle.Regular);
            this.lblPaymentSummary.LocationFloat = new DevExpress.Utils.PointFloat(19.99995F, 179.338F);
            this.lblPaymentSummary.Multiline = true;
            this.lblPaymentSummary.Name = "lblPaymentSummary";
            this.lblPaymentSummary.SizeF = new System.Drawing.SizeF(660.0001F, 72.44437F);
            this.lblPaymentSummary.StylePriority.UseFont = false;
            this.lblPaymentSummary.StylePriority.UseTextAlignment = false;
            this.lblPaymentSummary.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblPaymentSummary.Visible = false;
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.Detail,
            this.ReportHeader,
            this.ReportFooter});
            this.Dpi = 254F;
            this.Font = new DevExpress.Drawing.DXFont("Tahoma", 9F);
            this.Margins = new DevExpress.Drawing.DXMargins(34F, 13F, 10F, 16.30906F);
            this.PageHeight = 1700;
            this.PageWidth = 790;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            this.PrinterName = "POS80";
            this.ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;
            this.RollPaper = true;
            this.ShowPrintMarginsWarning = false;
            this.SnapGridSize = 25F;
            this.Version = "24.2";
            xrWatermark1.Id = "Watermark1";
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
            ((System.ComponentModel.ISupportInitialize)(this.tblDetails)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblMeta)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblColumnsHeader)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblTotals)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }

    }
}
