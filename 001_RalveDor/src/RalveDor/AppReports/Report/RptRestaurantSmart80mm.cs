/*
 * Builds a narrow roll-paper restaurant receipt in code with DevExpress XtraReports, made of a
 * header band, a data-bound detail band of item rows and a footer band of totals. BindData is the
 * working entry point. It turns either context type into a RestInvoicePrintContext, resets page
 * settings, rebuilds all three bands and flattens the detail DataTable into a five-column string
 * table before rendering. IsRestaurantInternalSlip and the context's category-window stub flag
 * together choose the layout and the item columns, and the header's column captions must match the
 * detail band's cell widths. Amounts the context leaves at zero are taken from the DataTable's
 * ExtendedProperties or derived from other amounts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TextAlignment = DevExpress.XtraPrinting.TextAlignment;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// Report with no designer file: every control is created by code each time BindData runs, so
    /// the class has no fixed layout until data is bound.
    /// </summary>
    public sealed class RptRestaurantSmart80mm : DevExpress.XtraReports.UI.XtraReport
    {
        public const string TemplateCode = "RptRestaurantSmart80mm";

        /// <summary>
        /// The report unit is hundredths of an inch (set in InitializeReport), so 302 is 3.02
        /// inches. ContentWidth takes 8 off each side, leaving 286, and every table and column
        /// width in this class adds up to that 286.
        /// </summary>
        private const int RollPageWidthUnits = 302;
        private const float MarginLeftRight = 8f;
        private const float MarginTop = 8f;
        private const float MarginBottom = 12f;
        private const float ContentWidth = RollPageWidthUnits - (MarginLeftRight * 2f);

        /// <summary>
        /// When true, the kitchen-slip layout is used: no logo, cashier row, payment rows, return
        /// policy, thank-you line or barcode, and items print in two columns. BindData can set it
        /// from the context but never sets it back to false.
        /// </summary>
        public bool IsRestaurantInternalSlip { get; set; }
    /// <summary>
    /// The parameterless constructor produces a customer receipt layout until a context marks the
    /// report as an internal slip.
    /// </summary>
    public RptRestaurantSmart80mm()
            : this(false)
        {
        }

        public RptRestaurantSmart80mm(bool isRestaurantInternalSlip)
        {
            this.IsRestaurantInternalSlip = isRestaurantInternalSlip;
            this.InitializeReport();
        }

        /// <summary>
        /// Runs in the constructor and again at the start of every BindData, so each rebind starts
        /// from the same page geometry. A PageHeight of 3000 units is 30 inches, used together with
        /// RollPaper.
        /// </summary>
        private void InitializeReport()
        {
            base.ReportUnit = DevExpress.XtraReports.UI.ReportUnit.HundredthsOfAnInch;
            base.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            base.PageWidth = RollPageWidthUnits;
            base.PageHeight = 3000;
            base.RollPaper = true;
            base.Landscape = false;
            base.Margins = new DevExpress.Drawing.DXMargins(MarginLeftRight, MarginLeftRight, MarginTop, MarginBottom);
            // Text flows right to left, while RightToLeftLayout.No keeps control positions
            // unmirrored, so the LocationF values used below are measured from the left edge.
            this.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.No;
            base.ShowPrintMarginsWarning = false;
        }

        /// <summary>
        /// Both LoadInvoiceData overloads only forward to the matching BindData overload.
        /// </summary>
        public void LoadInvoiceData(DataTable details, AppForms.Invoice.RestInvoicePrintContext context)
        {
            BindData(details, context);
        }

        public void LoadInvoiceData(DataTable details, Classes.InvoicePrintContext context)
        {
            BindData(details, context);
        }

        /// <summary>
        /// The details table is passed to BuildRestContext as well, so the previous-balance values
        /// can be read from its ExtendedProperties.
        /// </summary>
        public void BindData(DataTable details, Classes.InvoicePrintContext context)
        {
            BindData(details, BuildRestContext(context, details));
        }

        /// <summary>
        /// Rebuilds the whole report for one invoice and generates its pages. It may be called
        /// again on the same instance: the old bands and data source are cleared first, so bands do
        /// not stack up.
        /// </summary>
        public void BindData(DataTable details, AppForms.Invoice.RestInvoicePrintContext context)
        {
            // A null context becomes an all-default context, so the code below reads its members
            // without null checks.
            if (context == null) context = new AppForms.Invoice.RestInvoicePrintContext();

            if (context.IsRestaurantInternalSlip)
            {
                this.IsRestaurantInternalSlip = true;
            }

            // Resetting page settings, removing every band and detaching the data source before
            // rebuilding keeps a second call from mixing in the previous invoice's layout.
            InitializeReport();
            Bands.Clear();
            DataSource = null;

            var appSettings = Classes.MelroliaInvoicePrintAppearanceStore.Load() ?? Classes.MelroliaInvoicePrintAppearanceOptions.Defaults();
            // The context value wins whenever it is non-zero; otherwise the first non-zero
            // ExtendedProperties key is used. Example: context.TaxDocument 0 and a
            // "FreightDocument" property of 12.5 gives taxDoc 12.5, while context.TaxDocument 3
            // gives 3 whatever the properties hold.
            var taxDoc = FirstNonZero(context.TaxDocument, GetDetailAmount(details, "TaxDocument", "FreightDocument", "DocumentTax"));
            var expDoc = FirstNonZero(context.ExpensesDocument, GetDetailAmount(details, "ExpensesDocument", "FeesDocument", "DeductionsDocument"));
            var addDoc = FirstNonZero(context.AdditionsDocument, GetDetailAmount(details, "AdditionsDocument", "ExtraDocument", "AdditionDocument", "CeilingDocument"));
            var prevBalance = context.PreviousBalance != 0 ? context.PreviousBalance : GetDetailAmount(details, "PreviousBalance", "CustomerPreviousBalance");
            // The previous-balance block is requested if the context flags it, if a non-zero
            // balance was found, or if the table carries a boxed true "ShowPreviousBalance"
            // property. CreateFooter still also requires the appearance option.
            var showPreviousBalance = context.HasPreviousBalance || prevBalance != 0 || HasExtendedFlag(details, "ShowPreviousBalance");
            var isCategoryStub = context.IsCategoryWindowStub;
            // Condensed item text leaves out the line-discount note, for both kitchen slips and
            // category stubs.
            var useCondensedItems = IsRestaurantInternalSlip | isCategoryStub;
            var itemRows = PrepareItems(details, appSettings, useCondensedItems);

            var header = CreateHeader(context, appSettings);
            var detail = CreateDetail(this.IsRestaurantInternalSlip, isCategoryStub, context.WindowStubShowPrices);
            var footer = CreateFooter(context, appSettings, taxDoc, expDoc, addDoc, prevBalance, showPreviousBalance);

            // Bands are added before DataSource is set to the flattened items, and CreateDocument
            // then generates the pages at once from them.
            Bands.AddRange(new DevExpress.XtraReports.UI.Band[] { header, detail, footer });
            DataSource = itemRows;
            CreateDocument();
        }

        private DevExpress.XtraReports.UI.ReportHeaderBand CreateHeader(
            AppForms.Invoice.RestInvoicePrintContext context,
            Classes.MelroliaInvoicePrintAppearanceOptions appearance)
        {
            var band = new DevExpress.XtraReports.UI.ReportHeaderBand
            {
                Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0),
                CanGrow = true
            };

            // top is the running vertical offset in the band: it stays 0 without a logo and moves
            // below the logo when one is drawn.
            float top = 0f;
            if (!this.IsRestaurantInternalSlip && appearance.ShowLogo)
            {
                // A logo passed in the context takes precedence; LoadDefaultLogo returns null on
                // any failure, and then no picture box is added.
                var logo = context.CompanyLogo ?? LoadDefaultLogo();
                if (logo != null)
                {
                    // X = 88 centres the 110-wide box in the 286 content width ((286 − 110) / 2 =
                    // 88). The 52 added to top below is the 48 height plus a 4-unit gap.
                    var pb = new DevExpress.XtraReports.UI.XRPictureBox
                    {
                        Name = @"picLogo",
                        Image = logo,
                        Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage,
                        LocationF = new DevExpress.Utils.PointFloat(88f, top),
                        SizeF = new SizeF(110f, 48f)
                    };
                    band.Controls.Add(pb);
                    top += 52f;
                }
            }

            // All header rows sit in one growing table, so each row stacks under the previous one
            // even when its text wraps.
            var table = new DevExpress.XtraReports.UI.XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0f, top),
                WidthF = ContentWidth,
                CanGrow = true,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 2, 2)
            };

            table.BeginInit();
            // The company name falls back through the context, the company identity, and the app
            // settings, ending with a fixed literal, so the header always has a name row.
            var companyName = FirstNonEmpty(context.CompanyName, Classes.MelroliaCompanyIdentity.NameOrEmpty, global::App.AppSettings2.Default?.ComName, @"مطعم داقق للحاسوب");

            if (context.IsCategoryWindowStub)
            {
                // The window index is clamped to at least 1, so index 0 of 3 prints as window 1 of
                // 3. A WindowStubCount of 0 or less replaces the counter with the fixed literal.
                var windowCounter = context.WindowStubCount > 0
                    ? @"النافذة " + Math.Max(1, context.WindowStubIndex) + @" من " + context.WindowStubCount + UiStrings.DetailClose()
                    : @"طباعة مطبخ تلقائية";
                AddTableRow(table, @"═════ " + windowCounter + @" ═════", 10f, true, TextAlignment.MiddleCenter, 23f, FillSoft, null, DevExpress.XtraPrinting.BorderSide.All, 1.2f);
                AddTableRow(table, companyName, 11.5f, true, TextAlignment.MiddleCenter, 22f, null, null, DevExpress.XtraPrinting.BorderSide.None, 1f);
            }
            else if (this.IsRestaurantInternalSlip)
            {
                AddTableRow(table, @"═════ تذكرة المطبخ ═════", 9.5f, true, TextAlignment.MiddleCenter, 22f, FillSoft, null, DevExpress.XtraPrinting.BorderSide.All, 1f);
                AddTableRow(table, companyName, 11f, true, TextAlignment.MiddleCenter, 22f, null, null, DevExpress.XtraPrinting.BorderSide.None, 1f);
            }
            else
            {
                AddTableRow(table, companyName, 13.5f, true, TextAlignment.MiddleCenter, 26f, null, null, DevExpress.XtraPrinting.BorderSide.None, 1f);
                if (appearance.ShowContactInfo)
                {
                    var address = FirstNonEmpty(context.CompanyAddress, Classes.MelroliaCompanyIdentity.Address, global::App.AppSettings2.Default?.ComAddress);
                    var phone = FirstNonEmpty(context.CompanyPhone, Classes.MelroliaCompanyIdentity.Phone, global::App.AppSettings2.Default?.ComPhone);
                    var contact = JoinNonEmpty(address, phone);
                    if (!string.IsNullOrWhiteSpace(contact))
                        AddTableRow(table, contact, 8.5f, false, TextAlignment.MiddleCenter, 18f, null, InkMuted);
                }
            }

            // The order-number row, with spacer, is added only when GetDailyOrderNoForPrint
            // returns text, that is, when DailyOrderNo is positive.
            var orderNoLine = GetDailyOrderNoForPrint(context);
            if (!string.IsNullOrWhiteSpace(orderNoLine))
            {
                AddHeaderSpacerRow(table, 3f);
                AddOrderNumberRow(table, orderNoLine);
            }

            AddHeaderSpacerRow(table, 3f);
            // A category stub with a title prints the category title in place of the sale-mode
            // document title. A stub without a title falls back to the document title.
            if (context.IsCategoryWindowStub && !string.IsNullOrWhiteSpace(context.WindowStubTitle))
            {
                AddTableRow(table, @"فئة الأصناف: " + context.WindowStubTitle.Trim(), 11.5f, true, TextAlignment.MiddleCenter, 27f, FillHeader, Color.White, DevExpress.XtraPrinting.BorderSide.All, 1.4f);
            }
            else
            {
                var docTitle = GetDocumentTitle(context);
                AddTableRow(table, docTitle, 10.5f, true, TextAlignment.MiddleCenter, 25f, FillHeader, Color.White, DevExpress.XtraPrinting.BorderSide.All, 1.2f);
            }
            AddHeaderSpacerRow(table, 3f);

            // An unset (MinValue) invoice date prints as the current time.
            var invoiceDate = context.InvoiceDate > DateTime.MinValue ? context.InvoiceDate : DateTime.Now;
            var invoiceRefText = GetInvoiceReference(context);
            var cashierName = FirstNonEmpty(context.CashierName, global::App.AppSettings2.Default?.CurrUserFullName, @"—");
            var currencyLine = FirstNonEmpty(context.InvoiceCurrencySymbol, context.InvoiceCurrencyName);

            // Invariant culture keeps the date digits and separators the same whatever the
            // machine's culture.
            AddKeyValueRow(table, @"الرقم:   " + invoiceRefText, invoiceDate.ToString(@"dd/MM/yyyy   HH:mm", CultureInfo.InvariantCulture), true);
            // The cashier/currency row appears only on customer receipts. The currency cell stays
            // empty when neither symbol nor name is set.
            if (!this.IsRestaurantInternalSlip && !context.IsCategoryWindowStub)
            {
                var currencyCell = string.IsNullOrWhiteSpace(currencyLine) ? string.Empty : @"العملة: " + currencyLine;
                AddKeyValueRow(table, @"الكاشير:   " + cashierName, currencyCell, false);
            }
            if (!context.IsCategoryWindowStub)
            {
                AddSaleModeMetaRow(table, context);
            }

            AddHeaderSpacerRow(table, 4f);
            // The item column captions are the last header row, so they print once above the
            // detail rows. Their widths come from AddItemsGridHeader and must match CreateDetail.
            AddItemsGridHeader(table, this.IsRestaurantInternalSlip, context.IsCategoryWindowStub, context.WindowStubShowPrices);

            // AdjustSize is called before the table's height is read. The band height is the logo
            // offset plus the table height, so the band fits everything placed in it.
            table.AdjustSize();
            table.EndInit();
            band.Controls.Add(table);
            band.HeightF = top + table.HeightF;

            return band;
        }

        /// <summary>
        /// Creates the repeating item row. Each cell is bound to a column of the table returned by
        /// PrepareItems, and the layout branch must be the same one AddItemsGridHeader chooses for
        /// its captions.
        /// </summary>
        private DevExpress.XtraReports.UI.DetailBand CreateDetail(bool internalSlip, bool categoryStub = false, bool windowStubShowPrices = true)
        {
            var band = new DevExpress.XtraReports.UI.DetailBand
            {
                HeightF = internalSlip || categoryStub ? 22f : 23f,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0),
                CanGrow = true
            };

            var gridTable = new DevExpress.XtraReports.UI.XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0f, 0f),
                WidthF = ContentWidth,
                HeightF = band.HeightF,
                CanGrow = true,
                Borders = DevExpress.XtraPrinting.BorderSide.Bottom,
                BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Dot,
                BorderColor = LineSoft,
                BorderWidth = 1f,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 2, 2)
            };
            gridTable.BeginInit();

            var itemRow = new DevExpress.XtraReports.UI.XRTableRow
            {
                Weight = 1d,
                CanGrow = true
            };

            // Stub without prices: one full-width (286) cell with the quantity-plus-name text. The
            // two-column layout uses 77.22 + 208.78 = 286. The full layout uses 62.92 + 51.48 +
            // 40.04 + 131.56 = 286.
            if (categoryStub && !windowStubShowPrices)
            {
                var singleCell = CreateSuchDataCell(@"ItemDesc", ContentWidth, 11f, true, TextAlignment.MiddleRight, false);
                itemRow.Cells.Add(singleCell);
            }
            else if (internalSlip || categoryStub)
            {
                // In the table PrepareItems builds, the column named ItemName holds the formatted
                // line total and ItemDesc holds quantity, separator and name, plus a remark line
                // when one exists.
                var colLineTotal = CreateSuchDataCell(@"ItemName", 77.22f, 9.8f, true, TextAlignment.MiddleLeft, true);
                var colItemName = CreateSuchDataCell(@"ItemDesc", 208.78f, 10.2f, true, TextAlignment.MiddleRight, false);
                itemRow.Cells.AddRange(new[] { colLineTotal, colItemName });
            }
            else
            {
                // Here TotalValueFormatted holds the item text lines (name, note, line discount)
                // and ItemName holds the formatted line total, as PrepareItems fills them by
                // position.
                var colLineTotal = CreateSuchDataCell(@"ItemName", 62.92f, 9f, true, TextAlignment.MiddleLeft, true);
                var colPrice = CreateSuchDataCell(@"PriceFormatted", 51.480003f, 8.5f, false, TextAlignment.MiddleCenter, true);
                var colQty = CreateSuchDataCell(@"Quantity", 40.04f, 9f, true, TextAlignment.MiddleCenter, true);
                var colItemName = CreateSuchDataCell(@"TotalValueFormatted", 131.56f, 9.2f, true, TextAlignment.MiddleRight, false);
                itemRow.Cells.AddRange(new[] { colLineTotal, colPrice, colQty, colItemName });
            }

            gridTable.Rows.Add(itemRow);
            gridTable.EndInit();
            band.Controls.Add(gridTable);

            return band;
        }

        /// <summary>
        /// Builds the totals area. A category stub gets a short block with an optional total and
        /// the remaining-amount line. Every other layout derives net, gross, paid, remaining and
        /// change, then adds optional rows, notes, return policy, thanks, barcode and legal text,
        /// stacking them down a running Y offset.
        /// </summary>
        private DevExpress.XtraReports.UI.ReportFooterBand CreateFooter(
            AppForms.Invoice.RestInvoicePrintContext context, Classes.MelroliaInvoicePrintAppearanceOptions appearance,
            decimal taxDoc, decimal expDoc, decimal addDoc, decimal prevBalance, bool showPreviousBalance)
        {
            var band = new DevExpress.XtraReports.UI.ReportFooterBand
            {
                Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0),
                CanGrow = true
            };

            decimal invTotal;
            decimal discount;
            decimal totalForBalance;
            decimal paidTx;
            decimal remainingTx;
            decimal changeTx;
            bool isDelivery;
            bool hasDiscAmt;
            bool hasTaxAmt;
            bool hasExpAmt;
            bool hasAddAmt;
            string totalLine;
            string currency = FirstNonEmpty(context.InvoiceCurrencySymbol, context.InvoiceCurrencyName);

            if (context.IsCategoryWindowStub)
            {
                var stubTable = new DevExpress.XtraReports.UI.XRTable
                {
                    LocationF = new DevExpress.Utils.PointFloat(0f, 3f),
                    WidthF = ContentWidth,
                    CanGrow = true,
                    Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 2, 2)
                };
                stubTable.BeginInit();
                // The divider is a 4-unit empty row whose only visible part is a 1.3-wide top
                // border in the dark ink.
                var stubDivider = new DevExpress.XtraReports.UI.XRTableRow { HeightF = 4f };
                stubDivider.Cells.Add(new DevExpress.XtraReports.UI.XRTableCell
                {
                    WidthF = ContentWidth,
                    Borders = DevExpress.XtraPrinting.BorderSide.Top,
                    BorderWidth = 1.3f,
                    BorderColor = InkDark,
                    Text = string.Empty
                });
                stubTable.Rows.Add(stubDivider);
                if (context.WindowStubShowPrices && context.Total > 0m)
                {
                    AddTotalPill(stubTable, UiStrings.TotalLabel(), FmtAmt(context.Total, currency), 10.5f, true, FillSoft, DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Bottom, 1.2f, 24f);
                }
                AddHeaderSpacerRow(stubTable, 3f);
                // Remaining values up to 0.001 count as zero, so decimal rounding residue prints
                // the remaining-zero text instead of a tiny amount.
                var stubClosing = context.InvoiceIsFullyPaid || context.Remaining <= 0.001m
                    ? UiStrings.RemainingZero()
                    : UiStrings.RemainingPrefix() + FmtAmt(context.Remaining, currency);
                AddTableRow(stubTable, stubClosing, 9.8f, true, TextAlignment.MiddleCenter, 26f, FillSoft, null, DevExpress.XtraPrinting.BorderSide.All, 1.6f);

                if (!string.IsNullOrWhiteSpace(context.Notes))
                {
                    AddHeaderSpacerRow(stubTable, 3f);
                    AddKeyValueRow(stubTable, UiStrings.Notes(), context.Notes.Trim(), false, DevExpress.XtraPrinting.BorderSide.All);
                }

                stubTable.AdjustSize();
                stubTable.EndInit();
                band.Controls.Add(stubTable);
                // The stub band is at least 22 units high; otherwise it is the table's bottom edge
                // plus a 4-unit margin.
                band.HeightF = Math.Max(22f, stubTable.LocationF.Y + stubTable.HeightF + 4f);
                return band;
            }

            // See CalcInvoiceNet. invTotal is context.Net when positive, otherwise Total −
            // Discount + tax + expenses + additions, floored at zero.
            invTotal = CalcInvoiceNet(context, taxDoc, expDoc, addDoc);
            // When Total is missing, the gross is rebuilt by undoing the adjustments. Example: Net
            // 100, Discount 10, tax 5 and no other charges gives 100 + 10 − 5 = 105.
            totalForBalance = context.Total > 0 ? context.Total : Math.Max(0, invTotal + context.Discount - taxDoc - expDoc - addDoc);
            discount = Math.Max(0, context.Discount);
            paidTx = CalcPaidTransaction(context);
            remainingTx = CalcRemainingTransaction(context, invTotal, paidTx);
            // Change is any overpayment: paid 100 on a net of 95 gives change 5, while remainingTx
            // is 0.
            changeTx = paidTx > invTotal ? paidTx - invTotal : 0;
            isDelivery = IsDeliveryModeRestaurant(context);
            hasDiscAmt = discount > 0 && (IsRestaurantInternalSlip || appearance.ShowInvoiceDiscount);
            // Because taxDoc > 0 is itself one of the alternatives, a tax row prints whenever
            // taxDoc is positive, whatever ShowTax says. The condition at the tax row below
            // repeats this test.
            hasTaxAmt = taxDoc > 0 && (IsRestaurantInternalSlip || appearance.ShowTax || taxDoc > 0);
            // Expenses always show on delivery orders and internal slips. Otherwise they show only
            // if the ShowExpenses option is on.
            hasExpAmt = expDoc > 0 && (isDelivery || appearance.ShowExpenses || IsRestaurantInternalSlip);
            hasAddAmt = addDoc > 0 && appearance.ShowExtra && !IsRestaurantInternalSlip;

            // The pre-discount summary line prints only on customer receipts with a positive
            // gross, and only when some adjustment row will print or the gross differs from the
            // net by more than 0.001. Example: gross 105 against net 95 adds it.
            var summaryAccent = !IsRestaurantInternalSlip
                && totalForBalance > 0
                && (hasDiscAmt || hasTaxAmt || hasExpAmt || hasAddAmt || Math.Abs(totalForBalance - invTotal) > 0.001m);
            var totalsTable = new DevExpress.XtraReports.UI.XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0f, 3f),
                WidthF = ContentWidth,
                CanGrow = true,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 2, 2)
            };
            totalsTable.BeginInit();

            var totalsDivider = new DevExpress.XtraReports.UI.XRTableRow { HeightF = 4f };
            totalsDivider.Cells.Add(new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = ContentWidth,
                Borders = DevExpress.XtraPrinting.BorderSide.Top,
                BorderWidth = 1.3f,
                BorderColor = InkDark,
                Text = string.Empty
            });
            totalsTable.Rows.Add(totalsDivider);

            if (summaryAccent)
            {
                AddTotalPill(totalsTable, UiStrings.SummaryBeforeDisc(), FmtAmt(totalForBalance, currency), 9f, false);
            }
            if (hasDiscAmt)
            {
                AddTotalPill(totalsTable, UiStrings.TotalDisc(), UiStrings.MinusSign() + FmtAmt(discount, currency), 9f, false);
            }
            if (taxDoc > 0 && (IsRestaurantInternalSlip || appearance.ShowTax || taxDoc > 0))
            {
                AddTotalPill(totalsTable, UiStrings.Tax(), FmtAmt(taxDoc, currency), 9f, false);
            }

            if (hasExpAmt)
            {
                var expLegend = isDelivery ? UiStrings.ExpensesFee() : UiStrings.Deductions();
                AddTotalPill(totalsTable, expLegend, FmtAmt(expDoc, currency), 9.5f, isDelivery);
            }
            if (hasAddAmt)
            {
                AddTotalPill(totalsTable, UiStrings.AddCeiling(), FmtAmt(addDoc, currency), 9f, false);
            }
            // The net total row always prints, larger and shaded, with a different label for
            // internal slips.
            AddTotalPill(totalsTable, IsRestaurantInternalSlip ? UiStrings.TotalOrderLabel() : UiStrings.TotalInvoiceGross(), FmtAmt(invTotal, currency), IsRestaurantInternalSlip ? 11.5f : 12.2f, true, FillSoft, DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Bottom, 1.5f, 27f);

            if (!IsRestaurantInternalSlip)
            {
                // Paid also prints at zero when nothing remains, for example on a zero-value
                // invoice, so a settled receipt always shows a paid amount.
                if (paidTx > 0 || remainingTx <= 0)
                {
                    AddTotalPill(totalsTable, UiStrings.Paid(), FmtAmt(paidTx, currency), 9f, false);
                }
                // Remaining prints whenever money is owed, or at zero when ShowRemaining is on. It
                // is bold only when positive.
                if (remainingTx > 0 || appearance.ShowRemaining)
                {
                    AddTotalPill(totalsTable, UiStrings.Remaining(), FmtAmt(remainingTx, currency), 9.5f, remainingTx > 0);
                }
                if (changeTx > 0)
                {
                    AddTotalPill(totalsTable, UiStrings.ChangeLabel(), FmtAmt(changeTx, currency), 9f, true);
                }

                AddTableRow(totalsTable, BuildPaymentStatusLine(context, paidTx, remainingTx), 8.8f, false, TextAlignment.MiddleRight, 19f, null, InkMuted);
            }

            // The centred due/settled line is added only for delivery orders and internal slips.
            // BuildCalcTotalLine chooses its wording.
            if (isDelivery || IsRestaurantInternalSlip)
            {
                AddHeaderSpacerRow(totalsTable, 3f);
                totalLine = BuildCalcTotalLine(context, invTotal, paidTx, remainingTx, currency, isDelivery);
                AddTableRow(totalsTable, totalLine, 10.5f, true, TextAlignment.MiddleCenter, 28f, FillSoft, null, DevExpress.XtraPrinting.BorderSide.All, 1.8f);
            }

            // The current balance is the previous balance plus what this invoice leaves unpaid: a
            // previous balance of 50 and a remaining of 20 print 50 and 70.
            if (!IsRestaurantInternalSlip && appearance.ShowPreviousBalance && showPreviousBalance)
            {
                var newBalanceRef = prevBalance + remainingTx;
                AddHeaderSpacerRow(totalsTable, 2f);
                AddTotalPill(totalsTable, UiStrings.PreBal(), FmtAmt(prevBalance, currency), 8.8f, false);
                AddTotalPill(totalsTable, @"الحالية:", FmtAmt(newBalanceRef, currency), 9.2f, true);
            }

            var footerCashierRemark = !string.IsNullOrWhiteSpace(context.Notes) ? context.Notes.Trim() : string.Empty;
            // Notes are left out of the footer for take-away and delivery, because
            // AddSaleModeMetaRow already prints them in the header for those modes.
            var hideGenericFooterRemark = IsTakeAwayModeRestaurant(context) || IsDeliveryModeRestaurant(context);
            if (!string.IsNullOrWhiteSpace(footerCashierRemark) && !hideGenericFooterRemark)
            {
                AddHeaderSpacerRow(totalsTable, 3f);
                AddKeyValueRow(totalsTable, UiStrings.Notes(), footerCashierRemark, false, DevExpress.XtraPrinting.BorderSide.All);
            }

            // The policy text is fetched in two forms from the same source (argument false, then
            // true). Each prints only if non-blank, and the second is laid out left to right.
            if (!IsRestaurantInternalSlip && appearance.ShowReturnPolicy)
            {
                var policyAr = Classes.MelroliaInvoicePrintAppearanceOptions.ReturnPolicyText(false);
                var policyEn = Classes.MelroliaInvoicePrintAppearanceOptions.ReturnPolicyText(true);
                if (!string.IsNullOrWhiteSpace(policyAr) || !string.IsNullOrWhiteSpace(policyEn))
                {
                    AddHeaderSpacerRow(totalsTable, 4f);
                    if (!string.IsNullOrWhiteSpace(policyAr))
                    {
                        AddTableRow(totalsTable, policyAr, 8.2f, false, TextAlignment.MiddleCenter, 18f, FillSoft, null, DevExpress.XtraPrinting.BorderSide.All, 0.8f);
                    }
                    if (!string.IsNullOrWhiteSpace(policyEn))
                    {
                        AddTableRow(totalsTable, policyEn, 8f, false, TextAlignment.MiddleCenter, 18f, FillSoft, null, DevExpress.XtraPrinting.BorderSide.All, 0.8f, true);
                    }
                }
            }

            if (!IsRestaurantInternalSlip)
            {
                // The thank-you line uses the configured message when set, otherwise
                // UiStrings.ThankYou().
                var tahoeeb = FirstNonEmpty(global::App.AppSettings2.Default?.DefultMsgTarheeb, UiStrings.ThankYou());
                AddHeaderSpacerRow(totalsTable, 4f);
                AddTableRow(totalsTable, tahoeeb, 9f, true, TextAlignment.MiddleCenter, 20f, null, null, DevExpress.XtraPrinting.BorderSide.None, 1f);
            }

            totalsTable.AdjustSize();
            totalsTable.EndInit();
            band.Controls.Add(totalsTable);

            // From here on controls are placed directly in the band below the table, so footY
            // tracks the next free vertical position.
            var footY = totalsTable.LocationF.Y + totalsTable.HeightF + 4f;

            if (!IsRestaurantInternalSlip && appearance.ShowBarcode && !string.Equals(appearance.BarcodeMode, @"None", StringComparison.OrdinalIgnoreCase))
            {
                // The barcode content falls back from the explicit value to the invoice code to
                // the numeric ID. With none of them, no barcode is drawn.
                var barcodeValue = FirstNonEmpty(context.BarcodeValue, context.InvoiceCode, context.InvoiceID > 0 ? context.InvoiceID.ToString(CultureInfo.InvariantCulture) : string.Empty);
                if (!string.IsNullOrWhiteSpace(barcodeValue))
                {
                    // QR is used for the "QR" mode and for the other literal compared on this
                    // line. Any other mode except "None" gets a Code 128 barcode.
                    var isQr = string.Equals(appearance.BarcodeMode, @"QR", StringComparison.OrdinalIgnoreCase) || string.Equals(appearance.BarcodeMode, @"تلقائي", StringComparison.OrdinalIgnoreCase);
                    // Both sizes are centred in the 286 width: a QR of 82 sits at x = 102, a
                    // linear code of 266 sits at x = 10. Human-readable text is shown only under
                    // the linear code.
                    var barcodeW = isQr ? 82f : 266f;
                    var barcodeH = isQr ? 82f : 42f;
                    var bc = new DevExpress.XtraReports.UI.XRBarCode
                    {
                        Name = @"barcode",
                        Text = barcodeValue,
                        AutoModule = true,
                        ShowText = !isQr,
                        Alignment = TextAlignment.MiddleCenter,
                        TextAlignment = TextAlignment.MiddleCenter,
                        RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No,
                        Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 8f, DevExpress.Drawing.DXFontStyle.Regular),
                        LocationF = new DevExpress.Utils.PointFloat((ContentWidth - barcodeW) / 2f, footY),
                        SizeF = new SizeF(barcodeW, barcodeH),
                        Symbology = isQr
                            ? (DevExpress.XtraPrinting.BarCode.BarCodeGeneratorBase)new DevExpress.XtraPrinting.BarCode.QRCodeGenerator
                            {
                                // Byte compaction, error-correction level L and automatic version
                                // let the QR symbol grow with the value's length.
                                CompactionMode = DevExpress.XtraPrinting.BarCode.QRCodeCompactionMode.Byte,
                                ErrorCorrectionLevel = DevExpress.XtraPrinting.BarCode.QRCodeErrorCorrectionLevel.L,
                                Version = DevExpress.XtraPrinting.BarCode.QRCodeVersion.AutoVersion
                            }
                            : new DevExpress.XtraPrinting.BarCode.Code128Generator
                            {
                                CharacterSet = DevExpress.XtraPrinting.BarCode.Code128Charset.CharsetAuto
                            }
                    };
                    band.Controls.Add(bc);
                    footY += barcodeH + 4f;
                }
            }

            if (!IsRestaurantInternalSlip && appearance.ShowMelroliaFooter && !string.IsNullOrWhiteSpace(UiStrings.MelroliaLegal()))
            {
                var lbl = new DevExpress.XtraReports.UI.XRLabel
                {
                    Text = UiStrings.MelroliaLegal(),
                    Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 7.8f, DevExpress.Drawing.DXFontStyle.Regular),
                    ForeColor = InkMuted,
                    TextAlignment = TextAlignment.MiddleCenter,
                    LocationF = new DevExpress.Utils.PointFloat(0f, footY),
                    SizeF = new SizeF(ContentWidth, 16f),
                    CanGrow = true
                };
                band.Controls.Add(lbl);
                // The legal label is 16 units high; adding 18 leaves a 2-unit gap before the
                // band's closing padding.
                footY += 18f;
            }

            // The footer band is at least 24 units high, otherwise the last control's bottom plus
            // 2.
            band.HeightF = Math.Max(24f, footY + 2f);
            return band;
        }

        /// <summary>
        /// Adds the order-context rows under the document title. Which fields print, and whether
        /// blanks become the empty marker or are skipped, depends on the effective sale mode. Hall
        /// orders print the table number, take-away and normal orders print only present fields,
        /// and delivery always prints its three fields.
        /// </summary>
        private void AddSaleModeMetaRow(DevExpress.XtraReports.UI.XRTable table, AppForms.Invoice.RestInvoicePrintContext context)
        {
            var saleMode = GetEffectiveSaleMode(context);
            var displayRestName = ResolveRestaurantDisplayName(context);
            var customerPhone = FirstNonEmpty(context.OrderCustomerPhone, context.CustomerPhone, context.AccountPhone);
            var customerAddress = FirstNonEmpty(context.OrderCustomerAddress, context.CustomerAddress, context.AccountAddress);
            var modeNotes = (context.Notes ?? string.Empty).Trim();
            var tableNo = (context.TableNo ?? string.Empty).Trim();
            // The no-table marker is treated as no table number, so the Hall branch prints no seat
            // row for it.
            if (tableNo == UiStrings.NoTableMarker())
            {
                tableNo = string.Empty;
            }

            if (saleMode == AppForms.Invoice.InvoiceSaleMode.Hall)
            {
                if (!string.IsNullOrWhiteSpace(tableNo))
                {
                    AddHeaderSpacerRow(table, 3f);
                    // A table number that already starts with the table prefix token is printed as
                    // is. Otherwise the print prefix is added, so the prefix is never doubled.
                    var seatText = tableNo.StartsWith(UiStrings.TablePrefixToken(), StringComparison.OrdinalIgnoreCase)
                        ? tableNo
                        : UiStrings.TablePrintPrefix() + tableNo;
                    AddTableRow(table, seatText, 12.5f, true, TextAlignment.MiddleCenter, 28f, FillSoft, null, DevExpress.XtraPrinting.BorderSide.All, 1.5f);
                }
                if (!string.IsNullOrWhiteSpace(displayRestName))
                {
                    AddKeyValueRow(table, UiStrings.RestaurantLabel(), displayRestName, false, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom);
                }
                if (this.IsRestaurantInternalSlip && !string.IsNullOrWhiteSpace(modeNotes))
                {
                    AddKeyValueRow(table, UiStrings.NotesWithColon(), modeNotes, false, DevExpress.XtraPrinting.BorderSide.All);
                }
            }
            else if (saleMode == AppForms.Invoice.InvoiceSaleMode.TakeAway)
            {
                // A take-away order with no name, phone, notes or address adds nothing, not even
                // the take-away caption.
                if (string.IsNullOrWhiteSpace(displayRestName) && string.IsNullOrWhiteSpace(customerPhone)
                    && string.IsNullOrWhiteSpace(modeNotes) && string.IsNullOrWhiteSpace(customerAddress))
                {
                    return;
                }
                AddHeaderSpacerRow(table, 3f);
                AddTableRow(table, UiStrings.TableTakeAway(),        9f, true, TextAlignment.MiddleCenter, 21f, FillSoft, null, DevExpress.XtraPrinting.BorderSide.All, 1.2f);
                if (!string.IsNullOrWhiteSpace(displayRestName))
                {
                    AddKeyValueRow(table, UiStrings.RestaurantLabel(), displayRestName, false, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom);
                }
                if (!string.IsNullOrWhiteSpace(customerPhone))
                {
                    AddKeyValueRow(table, UiStrings.TableTakeAwayPhone(), customerPhone, true, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom);
                }
                // Address and notes share one details row; when the two strings match (ignoring
                // case), the text appears once.
                var takeAwayNotes = JoinLines(customerAddress, modeNotes);
                if (!string.IsNullOrWhiteSpace(takeAwayNotes))
                {
                    AddKeyValueRow(table, UiStrings.TableTakeAwayDetails(), takeAwayNotes, false, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom);
                }
            }
            else if (saleMode == AppForms.Invoice.InvoiceSaleMode.Delivery)
            {
                // Delivery rows always print, with the empty marker for missing values, so the
                // rider's slip always has the name, phone and address lines.
                AddHeaderSpacerRow(table, 3f);
                AddTableRow(table, UiStrings.TableDelivery(), 9.2f, true, TextAlignment.MiddleCenter, 22f, FillSoft, null, DevExpress.XtraPrinting.BorderSide.All, 1.4f);
                AddKeyValueRow(table, UiStrings.RestaurantLabel(), string.IsNullOrWhiteSpace(displayRestName) ? UiStrings.EmptyMarker() : displayRestName, false, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom, wrap: true);
                AddKeyValueRow(table, UiStrings.TableTakeAwayPhone(), string.IsNullOrWhiteSpace(customerPhone) ? UiStrings.EmptyMarker() : customerPhone, true, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom, wrap: true);
                AddKeyValueRow(table, UiStrings.TableCustomersAddress(), string.IsNullOrWhiteSpace(customerAddress) ? UiStrings.EmptyMarker() : customerAddress, false, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom, wrap: true);
                if (!string.IsNullOrWhiteSpace(modeNotes))
                {
                    AddKeyValueRow(table, UiStrings.TableKitchenNotes(), modeNotes, false, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom);
                }
            }
            else
            {
                // Normal mode adds a block only when there is a real customer name, a phone or an
                // address. Notes are not shown here; the footer prints them.
                if (!(!string.IsNullOrWhiteSpace(displayRestName) || !string.IsNullOrWhiteSpace(customerPhone) || !string.IsNullOrWhiteSpace(customerAddress)))
                {
                    return;
                }
                AddHeaderSpacerRow(table, 3f);
                if (!string.IsNullOrWhiteSpace(displayRestName))
                {
                    AddKeyValueRow(table, UiStrings.RestaurantLabel(), displayRestName, false, DevExpress.XtraPrinting.BorderSide.All);
                }
                if (!string.IsNullOrWhiteSpace(customerPhone))
                {
                    AddKeyValueRow(table, UiStrings.TableTakeAwayPhone(), customerPhone, true, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom);
                }
                if (!string.IsNullOrWhiteSpace(customerAddress))
                {
                    AddKeyValueRow(table, UiStrings.TableCustomersAddress(), customerAddress, false, DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom);
                }
            }
        }

        /// <summary>
        /// Column widths and the layout choice match CreateDetail branch for branch (286 in total),
        /// so each caption sits over its data cell.
        /// </summary>
        private void AddItemsGridHeader(DevExpress.XtraReports.UI.XRTable table, bool internalSlip, bool categoryStub = false, bool windowStubShowPrices = true)
        {
            var row = new DevExpress.XtraReports.UI.XRTableRow { HeightF = 23f, CanGrow = false };
            if (categoryStub && !windowStubShowPrices)
            {
                row.Cells.Add(CreateItemHeaderLabel(UiStrings.ColNamesSingle(), ContentWidth, TextAlignment.MiddleRight));
            }
            else if (internalSlip || categoryStub)
            {
                row.Cells.Add(CreateItemHeaderLabel(UiStrings.ColQtyShort(), 77.22f, TextAlignment.MiddleLeft));
                row.Cells.Add(CreateItemHeaderLabel(UiStrings.ColNamesWide(), 208.78f, TextAlignment.MiddleRight));
            }
            else
            {
                row.Cells.Add(CreateItemHeaderLabel(UiStrings.ItemCodeHeader(), 62.92f, TextAlignment.MiddleLeft));
                row.Cells.Add(CreateItemHeaderLabel(UiStrings.ColPrice(), 51.480003f, TextAlignment.MiddleCenter));
                row.Cells.Add(CreateItemHeaderLabel(UiStrings.ColQty(), 40.04f, TextAlignment.MiddleCenter));
                row.Cells.Add(CreateItemHeaderLabel(UiStrings.ColNames(), 131.56f, TextAlignment.MiddleRight));
            }

            table.Rows.Add(row);
        }

        private static DevExpress.XtraReports.UI.XRTableCell CreateItemHeaderLabel(string text, float width, TextAlignment alignment)
        {
            return new DevExpress.XtraReports.UI.XRTableCell
            {
                Text = text,
                WidthF = width,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 9f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor = InkDark,
                BackColor = FillSoft,
                Borders = DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Bottom,
                BorderColor = InkDark,
                BorderWidth = 1.2f,
                TextAlignment = alignment,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 2, 2)
            };
        }

        /// <summary>
        /// The cell text comes from an expression binding evaluated at BeforePrint. It wraps the
        /// given column name in the UiStrings field-reference delimiters, so the name must be one
        /// of the columns PrepareItems creates.
        /// </summary>
        private static DevExpress.XtraReports.UI.XRTableCell CreateSuchDataCell(string expression, float width, float fontSize, bool bold, TextAlignment alignment, bool ltr)
        {
            var cell = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = width,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), fontSize, bold ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular),
                ForeColor = InkDark,
                TextAlignment = alignment,
                WordWrap = true,
                Multiline = true,
                CanGrow = true,
                RightToLeft = ltr ? DevExpress.XtraReports.UI.RightToLeft.No : DevExpress.XtraReports.UI.RightToLeft.Yes,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 2, 2)
            };
            cell.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding(@"BeforePrint", @"Text", UiStrings.FieldRefOpen() + expression + UiStrings.FieldRefClose()));
            return cell;
        }

        /// <summary>
        /// Largest text in the receipt (16.5 bold, 2-wide border), prefixed with the order-number
        /// caption.
        /// </summary>
        private static void AddOrderNumberRow(DevExpress.XtraReports.UI.XRTable table, string orderNo)
        {
            var row = new DevExpress.XtraReports.UI.XRTableRow { HeightF = 36f, CanGrow = true };
            var cell = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = ContentWidth,
                Text = UiStrings.OrderNumberPrefix() + orderNo,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 16.5f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor = InkDark,
                BackColor = FillSoft,
                Borders = DevExpress.XtraPrinting.BorderSide.All,
                BorderColor = InkDark,
                BorderWidth = 2f,
                TextAlignment = TextAlignment.MiddleCenter,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 3, 3),
                CanGrow = true
            };
            row.Cells.Add(cell);
            table.Rows.Add(row);
        }

        /// <summary>
        /// Adds a single full-width wrapping cell. Null text prints as empty, and when no colors
        /// are given the text uses the dark ink on a transparent background.
        /// </summary>
        private static void AddTableRow(
            DevExpress.XtraReports.UI.XRTable table,
            string text,
            float fontSize,
            bool bold,
            TextAlignment alignment,
            float height = 20f,
            Color? backColor = null,
            Color? foreColor = null,
            DevExpress.XtraPrinting.BorderSide borders = DevExpress.XtraPrinting.BorderSide.None,
            float borderWidth = 1f,
            bool ltr = false)
        {
            var row = new DevExpress.XtraReports.UI.XRTableRow { HeightF = height, CanGrow = true };
            var cell = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = ContentWidth,
                Text = text ?? string.Empty,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), fontSize, bold ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular),
                ForeColor = foreColor ?? InkDark,
                BackColor = backColor ?? Color.Transparent,
                Borders = borders,
                BorderColor = InkDark,
                BorderWidth = borderWidth,
                TextAlignment = alignment,
                RightToLeft = ltr ? DevExpress.XtraReports.UI.RightToLeft.No : DevExpress.XtraReports.UI.RightToLeft.Yes,
                WordWrap = true,
                Multiline = true,
                CanGrow = true,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 2, 2)
            };
            row.Cells.Add(cell);
            table.Rows.Add(row);
        }

        /// <summary>
        /// Spacer rows have fixed height and no border; they only set the vertical gap between
        /// header or footer rows.
        /// </summary>
        private static void AddHeaderSpacerRow(DevExpress.XtraReports.UI.XRTable table, float height)
        {
            var row = new DevExpress.XtraReports.UI.XRTableRow { HeightF = height, CanGrow = false };
            row.Cells.Add(new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = ContentWidth,
                Borders = DevExpress.XtraPrinting.BorderSide.None,
                Text = string.Empty
            });
            table.Rows.Add(row);
        }

        /// <summary>
        /// Plain two-cell row without borders, with the value in a 137.28 cell and the bold label
        /// in a 148.72 cell (137.28 + 148.72 = 286). valueLtr switches the value to left-to-right,
        /// used for the invoice number/date and cashier rows.
        /// </summary>
        private static void AddKeyValueRow(DevExpress.XtraReports.UI.XRTable table, string label, string value, bool valueLtr)
        {
            var row = new DevExpress.XtraReports.UI.XRTableRow { HeightF = 18f, CanGrow = true };
            var left = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = 137.28f,
                Text = value ?? string.Empty,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 8.5f, DevExpress.Drawing.DXFontStyle.Regular),
                ForeColor = InkDark,
                TextAlignment = TextAlignment.MiddleLeft,
                RightToLeft = valueLtr ? DevExpress.XtraReports.UI.RightToLeft.No : DevExpress.XtraReports.UI.RightToLeft.Yes,
                Borders = DevExpress.XtraPrinting.BorderSide.None,
                CanGrow = true,
                WordWrap = true,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 1, 1)
            };
            var right = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = 148.72f,
                Text = label ?? string.Empty,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 8.5f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor = InkDark,
                TextAlignment = TextAlignment.MiddleRight,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                Borders = DevExpress.XtraPrinting.BorderSide.None,
                CanGrow = true,
                WordWrap = true,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 1, 1)
            };
            row.Cells.AddRange(new[] { left, right });
            table.Rows.Add(row);
        }

        /// <summary>
        /// Bordered label/value row with an 82-wide label and a 204-wide value. bold switches the
        /// value to larger, left-to-right, left-aligned text (used for phone numbers). wrap only
        /// makes the value bold; the cell wraps in either case.
        /// </summary>
        private static void AddKeyValueRow(DevExpress.XtraReports.UI.XRTable table, string label, string value, bool bold, DevExpress.XtraPrinting.BorderSide borders, bool wrap = false)
        {
            var row = new DevExpress.XtraReports.UI.XRTableRow { HeightF = 21f, CanGrow = true };
            float labelW = 82f;
            float valueW = ContentWidth - labelW;
            var valueCell = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = valueW,
                Text = value ?? string.Empty,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), bold ? 10f : 9.3f, wrap || bold ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular),
                ForeColor = InkDark,
                TextAlignment = bold ? TextAlignment.MiddleLeft : TextAlignment.MiddleRight,
                RightToLeft = bold ? DevExpress.XtraReports.UI.RightToLeft.No : DevExpress.XtraReports.UI.RightToLeft.Yes,
                Borders = borders & ~DevExpress.XtraPrinting.BorderSide.Right,
                BorderColor = InkDark,
                BorderWidth = 1f,
                WordWrap = true,
                Multiline = true,
                CanGrow = true,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 3, 2, 2)
            };
            var labelCell = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = labelW,
                Text = label ?? string.Empty,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), 8.8f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor = InkMuted,
                TextAlignment = TextAlignment.TopRight,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                Borders = borders & ~DevExpress.XtraPrinting.BorderSide.Left,
                BorderColor = InkDark,
                BorderWidth = 1f,
                WordWrap = true,
                CanGrow = true,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 4, 2, 2)
            };
            row.Cells.AddRange(new[] { valueCell, labelCell });
            table.Rows.Add(row);
        }

        /// <summary>
        /// Total row with a 128.7-wide amount cell and a 157.3-wide label cell (286 − 128.7). The
        /// amount does not wrap, so figures stay on one line, while the label may wrap.
        /// </summary>
        private static void AddTotalPill(
            DevExpress.XtraReports.UI.XRTable table,
            string label,
            string value,
            float fontSize,
            bool bold,
            Color? backColor = null,
            DevExpress.XtraPrinting.BorderSide borders = DevExpress.XtraPrinting.BorderSide.None,
            float borderWidth = 1f,
            float height = 20f)
        {
            var row = new DevExpress.XtraReports.UI.XRTableRow { HeightF = height, CanGrow = true };
            float valueW = 128.7f;
            float labelW = ContentWidth - valueW;
            var valueCell = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = valueW,
                Text = value ?? string.Empty,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), fontSize, bold ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular),
                ForeColor = InkDark,
                BackColor = backColor ?? Color.Transparent,
                Borders = borders & ~DevExpress.XtraPrinting.BorderSide.Right,
                BorderColor = InkDark,
                BorderWidth = borderWidth,
                TextAlignment = TextAlignment.MiddleLeft,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                WordWrap = false,
                CanGrow = true,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 2, 2, 2)
            };
            var labelCell = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF = labelW,
                Text = label ?? string.Empty,
                Font = new DevExpress.Drawing.DXFont(UiStrings.DefaultFontFamily(), fontSize, bold ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular),
                ForeColor = InkDark,
                BackColor = backColor ?? Color.Transparent,
                Borders = borders & ~DevExpress.XtraPrinting.BorderSide.Left,
                BorderColor = InkDark,
                BorderWidth = borderWidth,
                TextAlignment = TextAlignment.MiddleRight,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                WordWrap = true,
                CanGrow = true,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 4, 2, 2)
            };
            row.Cells.AddRange(new[] { valueCell, labelCell });
            table.Rows.Add(row);
        }

        /// <summary>
        /// Flattens the detail rows into five string columns bound by CreateDetail. Missing
        /// quantity, price or total is derived from the other two, and each column gets its display
        /// text. A null or empty source gives an empty table with the same columns, so the detail
        /// band prints no rows.
        /// </summary>
        private static DataTable PrepareItems(DataTable details, Classes.MelroliaInvoicePrintAppearanceOptions appearance, bool condensed)
        {
            var src = details != null ? AppForms.Invoice.InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(details) : null;
            var table = new DataTable(UiStrings.ItemsTableName());
            table.Columns.Add(@"TotalValueFormatted", typeof(string));
            table.Columns.Add(@"ItemDesc", typeof(string));
            table.Columns.Add(@"Quantity", typeof(string));
            table.Columns.Add(@"PriceFormatted", typeof(string));
            table.Columns.Add(@"ItemName", typeof(string));

            if (src == null || src.Rows.Count == 0)
            {
                return table;
            }

            foreach (DataRow sourceRow in src.Rows)
            {
                // Deleted or detached rows are skipped; a deleted row's values would throw on
                // read.
                if (sourceRow.RowState == DataRowState.Deleted || sourceRow.RowState == DataRowState.Detached)
                {
                    continue;
                }
                // The item name is read from the same columns as the professional 80mm receipt.
                // With ShowUnit on, the xf() column is tried first; otherwise it is tried only
                // after the item code. The piece caption below is the fallback when every
                // candidate is blank.
                var unitText = appearance.ShowUnit
                    ? ReadRowString(sourceRow, UiStrings.xf(), UiStrings.dxo(), UiStrings.dxP(), UiStrings.Bzp(), UiStrings.me(), UiStrings.ItemCodeField(), UiStrings.MZ())
                    : ReadRowString(sourceRow, UiStrings.dxo(), UiStrings.dxP(), UiStrings.Bzp(), UiStrings.ItemCodeField(), UiStrings.xf(), UiStrings.MZ());
                if (string.IsNullOrWhiteSpace(unitText))
                {
                    unitText = UiStrings.PiecePrintCaption();
                }
                var gName = ReadRowString(sourceRow, @"CategoryName", @"CategoryTitle");
                // The category is appended to the name text only when ShowUnit is on and the name
                // text does not already contain it. The unknown-unit, no-category and
                // general-category placeholders are never appended.
                if (appearance.ShowUnit && !string.IsNullOrWhiteSpace(gName) && unitText.IndexOf(gName, StringComparison.OrdinalIgnoreCase) < 0
                    && !string.Equals(gName, UiStrings.UnknownUnitText(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(gName, UiStrings.NoCategoryText(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(gName, UiStrings.GeneralCategoryText(), StringComparison.OrdinalIgnoreCase))
                {
                    unitText = unitText.Trim() + @" | " + gName.Trim() + UiStrings.DetailClose();
                }

                // Each ReadRowDecimal call takes the first non-zero value among its candidate
                // columns, so an explicit zero in an early column does not hide a later one.
                var quantity = ReadRowDecimal(sourceRow, UiStrings.QuantityField(), UiStrings.QuantityAltField(), UiStrings.QuantityBaseField(), UiStrings.QuantityUnitField(), UiStrings.QuantityDisplayField());
                var unitPrice = ReadRowDecimal(sourceRow, UiStrings.PriceField(), UiStrings.PriceAltField(), UiStrings.UnitPriceField(), UiStrings.SalePriceField(), UiStrings.ItemPriceField());
                var lineTotal = ReadRowDecimal(sourceRow, UiStrings.TotalField(), UiStrings.TotalAltField(), UiStrings.LineTotalField(), UiStrings.NetTotalField(), UiStrings.AmountField(), UiStrings.ItemTotalField());
                var lineDiscount = ReadRowDecimal(sourceRow, UiStrings.DiscountField(), UiStrings.LineDiscountField(), UiStrings.DiscountAltField(), UiStrings.TaxField());

                // A missing unit price is derived from the total: total 30 for quantity 2 gives
                // 15. With a zero quantity the price stays 0, so there is no division by zero.
                if (unitPrice == 0m && quantity != 0m && lineTotal != 0m)
                {
                    unitPrice = lineTotal / quantity;
                }
                // A missing total is quantity × price less the line discount, floored at zero: 3 ×
                // 10 − 5 = 25, while a discount of 40 gives 0.
                if (lineTotal == 0m)
                {
                    lineTotal = Math.Max(0m, quantity * unitPrice - lineDiscount);
                }

                // A stored quantity text is preferred; otherwise the numeric quantity is formatted
                // by FormatSmartQty.
                var qtyStr = ReadRowString(sourceRow, @"QuantityText", @"Quantity", UiStrings.QuantityDisplayField())
                             ?? string.Empty;
                if (string.IsNullOrWhiteSpace(qtyStr))
                {
                    qtyStr = AppForms.Invoice.InvoicePrintableItemNormalizer.FormatSmartQty(quantity);
                }
                var noteMini = appearance.ShowLineNotes
                    ? ReadRowString(sourceRow, @"ItemNote", @"LineNote", @"RecipeNote")
                    : string.Empty;
                var itemLines = new List<string> { (unitText ?? string.Empty).Trim() };
                if (!string.IsNullOrWhiteSpace(noteMini))
                {
                    itemLines.Add(UiStrings.NotesLine() + noteMini.Trim());
                }
                // The line-discount text is omitted on condensed layouts even when
                // ShowLineDiscount is on.
                if (!condensed && appearance.ShowLineDiscount && lineDiscount > 0m)
                {
                    itemLines.Add(UiStrings.LineLess() + FmtAmt(lineDiscount));
                }

                // This text (quantity, separator, name, optional remark line) fills the ItemDesc
                // column used by the narrow layouts.
                var itemTopBlank = qtyStr + UiStrings.NoteSep() + (unitText ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(noteMini))
                {
                    itemTopBlank = itemTopBlank + Environment.NewLine + UiStrings.RemarkPrintLabelPfx() + noteMini.Trim();
                }
                // Values are added by position in column order: item lines, quantity-plus-name,
                // quantity, unit price, line total.
                table.Rows.Add(
                    string.Join(Environment.NewLine, itemLines),
                    itemTopBlank,
                    qtyStr,
                    FmtAmt(unitPrice),
                    FmtAmt(lineTotal));
            }

            return table;
        }

        /// <summary>
        /// Resolves the mode by priority Delivery, TakeAway, Hall; each is matched by either the
        /// enum or a token inside the Arabic order-type name. When none matches, the app's
        /// normal-mode setting "TreatAsHall" promotes the order to Hall; otherwise it is Normal, as
        /// for a null context.
        /// </summary>
        private static AppForms.Invoice.InvoiceSaleMode GetEffectiveSaleMode(AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (context == null)
            {
                return AppForms.Invoice.InvoiceSaleMode.Normal;
            }

            if (context.SaleMode == AppForms.Invoice.InvoiceSaleMode.Delivery
                || ContainsIgnoreCase(context.OrderTypeNameAr, UiStrings.DeliveryArHasToken()))
            {
                return AppForms.Invoice.InvoiceSaleMode.Delivery;
            }

            if (context.SaleMode == AppForms.Invoice.InvoiceSaleMode.TakeAway
                || ContainsIgnoreCase(context.OrderTypeNameAr, UiStrings.TakeAwayArHasToken()))
            {
                return AppForms.Invoice.InvoiceSaleMode.TakeAway;
            }

            if (context.SaleMode == AppForms.Invoice.InvoiceSaleMode.Hall
                || ContainsIgnoreCase(context.OrderTypeNameAr, UiStrings.HallArHasToken()))
            {
                return AppForms.Invoice.InvoiceSaleMode.Hall;
            }

            if (string.Equals(Models.MelroliaPrintCenterService.GetRestaurantNormalModeBehavior(), @"TreatAsHall", StringComparison.OrdinalIgnoreCase))
            {
                return AppForms.Invoice.InvoiceSaleMode.Hall;
            }

            return AppForms.Invoice.InvoiceSaleMode.Normal;
        }

        /// <summary>
        /// Normal mode, and any other unlisted value, uses the RestDocInternal title.
        /// </summary>
        private static string GetDocumentTitle(AppForms.Invoice.RestInvoicePrintContext context)
        {
            switch (GetEffectiveSaleMode(context))
            {
                case AppForms.Invoice.InvoiceSaleMode.Hall:
                    return UiStrings.RestDocHall();
                case AppForms.Invoice.InvoiceSaleMode.TakeAway:
                    return UiStrings.RestDocTakeAway();
                case AppForms.Invoice.InvoiceSaleMode.Delivery:
                    return UiStrings.RestDocDelivery();
                default:
                    return UiStrings.RestDocInternal();
            }
        }

        private static bool IsDeliveryModeRestaurant(AppForms.Invoice.RestInvoicePrintContext context)
        {
            return GetEffectiveSaleMode(context) == AppForms.Invoice.InvoiceSaleMode.Delivery;
        }

        private static bool IsTakeAwayModeRestaurant(AppForms.Invoice.RestInvoicePrintContext context)
        {
            return GetEffectiveSaleMode(context) == AppForms.Invoice.InvoiceSaleMode.TakeAway;
        }

        /// <summary>
        /// Only positive order numbers print. Numbers of 1000 or more print plainly, smaller ones
        /// through the OrderNumberPrintFormatPad3 format string.
        /// </summary>
        private static string GetDailyOrderNoForPrint(AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (context == null)
            {
                return string.Empty;
            }

            if (context.DailyOrderNo.HasValue)
            {
                var no = context.DailyOrderNo.Value;
                if (no > 0)
                {
                    return no >= 1000
                        ? no.ToString(CultureInfo.InvariantCulture)
                        : no.ToString(UiStrings.OrderNumberPrintFormatPad3(), CultureInfo.InvariantCulture);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reference chain: trimmed invoice code, then InvoiceID, then InvoiceRef, each only when
        /// present or positive. Otherwise the empty marker is used.
        /// </summary>
        private static string GetInvoiceReference(AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (context == null)
            {
                return UiStrings.EmptyMarker();
            }
            if (!string.IsNullOrWhiteSpace(context.InvoiceCode))
            {
                return context.InvoiceCode.Trim();
            }
            if (context.InvoiceID > 0)
            {
                return context.InvoiceID.ToString(CultureInfo.InvariantCulture);
            }
            if (context.InvoiceRef > 0)
            {
                return context.InvoiceRef.ToString(CultureInfo.InvariantCulture);
            }
            return UiStrings.EmptyMarker();
        }

        /// <summary>
        /// Returns the first of order customer, customer and account name that is a real name.
        /// Placeholder labels such as the cash or walk-in customer are skipped, so they never print
        /// as the customer.
        /// </summary>
        private static string ResolveRestaurantDisplayName(AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (context == null)
            {
                return string.Empty;
            }

            foreach (var candidate in new[]
            {
                context.OrderCustomerName,
                context.CustomerName,
                context.AccountName
            })
            {
                if (!string.IsNullOrWhiteSpace(candidate) && !IsStorefrontCustomerLabel(candidate))
                {
                    return candidate.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Blank text counts as a placeholder, which lets callers skip empty names through this one
        /// test. Matching ignores case and surrounding spaces.
        /// </summary>
        private static bool IsStorefrontCustomerLabel(string name)
        {
            var text = (name ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return true;
            }

            return string.Equals(text, UiStrings.GenericAccount(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, UiStrings.DefaultCustomerName(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, UiStrings.CashCustomer(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, UiStrings.WalkInCustomer(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, UiStrings.StorefrontCashSell(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, UiStrings.CashSaleCustomer(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, UiStrings.PhoneOrderCust(), StringComparison.OrdinalIgnoreCase)
                || text == UiStrings.EmptyMarker();
        }

        /// <summary>
        /// Chooses the centred line in this order: amount still due; for delivery without a fully
        /// settled cash breakdown, the net as due; a fully paid non-delivery invoice without a cash
        /// breakdown, as closed with the net. Otherwise nothing-due, or settled when the cash
        /// breakdown covers the net. Example: net 40 paid 40 with no splits prints closed 40; the
        /// same through a cash split prints settled.
        /// </summary>
        private static string BuildCalcTotalLine(AppForms.Invoice.RestInvoicePrintContext context, decimal invNet, decimal paid, decimal remaining, string cur, bool isDelivery)
        {
            if (remaining > 0)
            {
                return UiStrings.DueNow() + FmtAmt(remaining, cur);
            }

            var isRefereedFull = HasModernStandardPaymentBreakdown(context)
                && paid >= invNet
                && invNet > 0;

            if (isDelivery && !isRefereedFull && invNet > 0)
            {
                return UiStrings.DueNow() + FmtAmt(invNet, cur);
            }

            if (IsFullyPaidTransaction(context, invNet, paid, remaining) && !isDelivery)
            {
                return UiStrings.Closed() + FmtAmt(invNet, cur) + UiStrings.DetailClose();
            }

            if (!isRefereedFull)
            {
                return UiStrings.NothingDue();
            }
            return UiStrings.SettledOK();
        }

        /// <summary>
        /// Fully paid here also requires that no all-cash split breakdown is present, so a
        /// cash-split payment never takes the closed wording.
        /// </summary>
        private static bool IsFullyPaidTransaction(AppForms.Invoice.RestInvoicePrintContext context, decimal invoiceTotal, decimal paid, decimal remaining)
        {
            return remaining <= 0m && paid >= invoiceTotal && !HasModernStandardPaymentBreakdown(context);
        }

        /// <summary>
        /// True only when there is at least one positive split and every positive split is cash,
        /// either by MethodKind "CASH" or by PayMethod containing one of the listed substrings
        /// (ignoring case). Null or non-positive splits are ignored, not counted as non-cash.
        /// </summary>
        private static bool HasModernStandardPaymentBreakdown(AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (context?.PaymentSplits == null || context.PaymentSplits.Count == 0)
            {
                return false;
            }

            var valid = context.PaymentSplits.Where(s => s != null && s.Amount > 0).ToList();
            if (valid.Count == 0)
            {
                return false;
            }
            return valid.All(s => string.Equals(s.MethodKind, @"CASH", StringComparison.OrdinalIgnoreCase)
                || ContainsIgnoreCase(s.PayMethod, @"نقد") || ContainsIgnoreCase(s.PayMethod, @"كاش")
                || ContainsIgnoreCase(s.PayMethod, @"Cash") || ContainsIgnoreCase(s.PayMethod, @"Nakit")
                || ContainsIgnoreCase(s.PayMethod, @"Kasa") || ContainsIgnoreCase(s.PayMethod, @"Nak")
                || ContainsIgnoreCase(s.PayMethod, @"CASH"));
        }

        /// <summary>
        /// Unpaid or partly paid wording wins whenever something remains. Otherwise the positive
        /// splits are listed as method plus amount (a blank method falls back to the default
        /// customer name text). With none, the terminal label is used.
        /// </summary>
        private static string BuildPaymentStatusLine(AppForms.Invoice.RestInvoicePrintContext context, decimal paid, decimal remaining)
        {
            if (remaining > 0 && paid <= 0)
            {
                return UiStrings.UnpaidStatus();
            }
            if (remaining > 0 && paid > 0)
            {
                return UiStrings.PartlyPaidStatus();
            }
            if (context?.PaymentSplits != null && context.PaymentSplits.Count > 0)
            {
                var names = context.PaymentSplits.Where(s => s != null && s.Amount > 0)
                    .Select(s => FirstNonEmpty(s.PayMethod, UiStrings.DefaultCustomerName()) + UiStrings.DetailOpen() + FmtAmt(s.Amount) + UiStrings.DetailClose()).ToList();
                if (names.Count > 0)
                {
                    return UiStrings.PayDebtPrintPfx() + string.Join(UiStrings.MeasureJoinSeparator(), names);
                }
            }
            return UiStrings.DefaultPrintSalesTerminalLabel();
        }

        /// <summary>
        /// Prefers the stored net; otherwise rebuilds it from gross, discount and the three
        /// document amounts, never below zero.
        /// </summary>
        private decimal CalcInvoiceNet(AppForms.Invoice.RestInvoicePrintContext context, decimal taxDoc, decimal expDoc, decimal addDoc)
        {
            if (context == null) return 0;
            if (context.Net > 0) return context.Net;
            return Math.Max(0, context.Total - context.Discount + taxDoc + expDoc + addDoc);
        }

        /// <summary>
        /// A positive Paid wins; otherwise the positive split amounts are summed, e.g. splits 30, 0
        /// and 20 give 50.
        /// </summary>
        private decimal CalcPaidTransaction(AppForms.Invoice.RestInvoicePrintContext context)
        {
            if (context == null) return 0;
            if (context.Paid > 0) return context.Paid;
            if (context.PaymentSplits != null && context.PaymentSplits.Count > 0)
            {
                return context.PaymentSplits.Where(s => s != null && s.Amount > 0).Sum(s => s.Amount);
            }
            return 0;
        }

        /// <summary>
        /// A positive stored Remaining wins; otherwise it is net minus paid when underpaid, else 0,
        /// so overpayment never gives a negative remaining.
        /// </summary>
        private decimal CalcRemainingTransaction(AppForms.Invoice.RestInvoicePrintContext context, decimal invNet, decimal paid)
        {
            if (context == null) return 0;
            if (context.Remaining > 0) return context.Remaining;
            if (paid < invNet)
            {
                return Math.Max(0, invNet - paid);
            }
            return 0;
        }

        /// <summary>
        /// The amount text is followed by the field separator and the trimmed currency, only when a
        /// currency is given.
        /// </summary>
        private static string FmtAmt(decimal amount, string currency)
        {
            var text = FmtAmt(amount);
            return !string.IsNullOrWhiteSpace(currency) ? text + UiStrings.FieldSeparator() + currency.Trim() : text;
        }

        private static string FmtAmt(decimal amount)
        {
            // The amount format is applied with invariant culture, so decimal separators do not
            // depend on the machine's culture.
            return amount.ToString(UiStrings.AmountFormat(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the first non-zero value in argument order, or 0 when all are zero or none are
        /// given.
        /// </summary>
        private static decimal FirstNonZero(params decimal[] values)
        {
            if (values == null)
            {
                return 0m;
            }
            foreach (var v in values)
            {
                if (v != 0m)
                {
                    return v;
                }
            }
            return 0m;
        }

        /// <summary>
        /// Only a boxed bool true counts. A string "true" or any other type under the key is
        /// ignored.
        /// </summary>
        private static bool HasExtendedFlag(DataTable table, params string[] keys)
        {
            if (table?.ExtendedProperties == null || keys == null)
            {
                return false;
            }
            foreach (var key in keys)
            {
                if (!table.ExtendedProperties.ContainsKey(key))
                {
                    continue;
                }
                var raw = table.ExtendedProperties[key];
                if (raw is bool boolValue && boolValue)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first key whose property converts to a non-zero decimal. Keys that are
        /// missing, unconvertible or zero are skipped.
        /// </summary>
        private static decimal GetDetailAmount(DataTable table, params string[] keys)
        {
            if (table?.ExtendedProperties == null || keys == null)
            {
                return 0m;
            }
            foreach (var key in keys)
            {
                if (table.ExtendedProperties.ContainsKey(key)
                    && TryConvertDecimal(table.ExtendedProperties[key], out var value)
                    && value != 0m)
                {
                    return value;
                }
            }
            return 0m;
        }

        /// <summary>
        /// Maps the general print context onto the restaurant context. Strings become empty instead
        /// of null, and amounts are renamed into the restaurant fields.
        /// </summary>
        private static AppForms.Invoice.RestInvoicePrintContext BuildRestContext(Classes.InvoicePrintContext context, DataTable table)
        {
            if (context == null) context = new Classes.InvoicePrintContext();
            // An undefined SaleModeID falls back to Normal, so an unknown value cannot become an
            // invalid enum.
            var saleMode = Enum.IsDefined(typeof(AppForms.Invoice.InvoiceSaleMode), context.SaleModeID)
                ? (AppForms.Invoice.InvoiceSaleMode)context.SaleModeID
                : AppForms.Invoice.InvoiceSaleMode.Normal;
            // A non-zero GrandTotal is used as the net; otherwise NetAmount.
            var resolvedNet = context.GrandTotal != 0 ? context.GrandTotal : context.NetAmount;

            return new AppForms.Invoice.RestInvoicePrintContext
            {
                InvoiceID = (int)context.InvoiceID,
                InvoiceRef = context.InvoiceID,
                InvoiceCode = context.InvoiceCode ?? string.Empty,
                InvoiceDate = context.InvoiceDate > DateTime.MinValue ? context.InvoiceDate : DateTime.Now,
                CashierName = FirstNonEmpty(context.CashierName, context.UserName),
                CompanyName = context.CompanyName ?? string.Empty,
                CompanyAddress = context.CompanyAddress ?? string.Empty,
                CompanyPhone = context.CompanyPhone ?? string.Empty,
                CompanyLogo = context.CompanyLogo,
                CustomerName = context.CustomerName ?? string.Empty,
                CustomerPhone = context.CustomerPhone ?? string.Empty,
                CustomerAddress = context.CustomerAddress ?? string.Empty,
                OrderCustomerName = context.OrderCustomerName ?? string.Empty,
                OrderCustomerPhone = context.OrderCustomerPhone ?? string.Empty,
                OrderCustomerAddress = context.OrderCustomerAddress ?? string.Empty,
                InvoiceCurrencyName = context.CurrencyName ?? string.Empty,
                InvoiceCurrencySymbol = context.CurrencySymbol ?? string.Empty,
                SaleMode = saleMode,
                OrderTypeNameAr = context.OrderTypeNameAr ?? string.Empty,
                OrderTypeNameEn = context.OrderTypeNameEn ?? string.Empty,
                OrderTypeNameTr = context.OrderTypeNameTr ?? string.Empty,
                TableNo = context.TableNo ?? string.Empty,
                DailyOrderNo = context.DailyOrderNo,
                Notes = FirstNonEmpty(context.OrderNotes, context.InvoiceNote),
                Total = context.TotalBeforeDiscount,
                Discount = context.InvoiceDiscount + context.LineDiscountTotal + Math.Max(0m, context.PlanDiscountTotal),
                TaxDocument = context.TaxAmount,
                ExpensesDocument = context.ExpensesAmount,
                AdditionsDocument = context.ExtraAmount,
                Paid = context.PaidAmount,
                Remaining = context.RemainingAmount,
                Net = resolvedNet,
                BarcodeValue = FirstNonEmpty(context.BarcodeValue, context.InvoiceCode, context.InvoiceReference),
                PreviousBalance = FirstNonZero(GetDetailAmount(table, @"PreviousBalance", @"CustomerPreviousBalance")),
                HasPreviousBalance = HasExtendedFlag(table, @"ShowPreviousBalance")
            };
        }

        /// <summary>
        /// Any exception from loading the identity logo gives null, so the header simply omits the
        /// logo.
        /// </summary>
        private static Image LoadDefaultLogo()
        {
            try
            {
                return Classes.MelroliaCompanyIdentity.Logo();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Puts the trimmed address and phone together, the phone prefixed with its caption.
        /// Example: an address with a phone gives two lines, a phone alone gives one prefixed line,
        /// and both blank gives empty text.
        /// </summary>
        private static string JoinNonEmpty(string first, string second)
        {
            first = (first ?? string.Empty).Trim();
            second = (second ?? string.Empty).Trim();

            if (first.Length == 0 && second.Length == 0)
                return string.Empty;

            if (second.Length == 0)
                return first;

            if (first.Length == 0)
                return UiStrings.PhonePrintPfx() + second;

            return first + Environment.NewLine + UiStrings.PhonePrintPfx() + second;
        }

        /// <summary>
        /// Puts two trimmed texts on separate lines, keeping one copy when they are equal ignoring
        /// case, and dropping whichever is blank.
        /// </summary>
        private static string JoinLines(string first, string second)
        {
            first = (first ?? string.Empty).Trim();
            second = (second ?? string.Empty).Trim();

            if (first.Length == 0)
                return second;

            if (second.Length == 0)
                return first;

            if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
                return first;

            return first + Environment.NewLine + second;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or empty text when none exists.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            foreach (var v in values)
            {
                if (!string.IsNullOrWhiteSpace(v))
                {
                    return v.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts common numeric types directly and parses anything else as invariant text. Null,
        /// DBNull and bools are rejected, so a flag is never read as 1 or 0.
        /// </summary>
        private static bool TryConvertDecimal(object raw, out decimal value)
        {
            value = 0m;

            if (raw == null || raw == DBNull.Value || raw is bool)
            {
                return false;
            }

            switch (raw)
            {
                case decimal d:
                    value = d;
                    return true;
                case int i:
                    value = i;
                    return true;
                case long l:
                    value = l;
                    return true;
                // NaN and infinities skip these cases and reach the text parse below, which does
                // not accept them.
                case double d when !double.IsNaN(d) && !double.IsInfinity(d):
                    value = (decimal)d;
                    return true;
                case float f when !float.IsNaN(f) && !float.IsInfinity(f):
                    value = (decimal)f;
                    return true;
            }

            // NumberStyles.Any lets the text include signs, separators, parentheses or a currency
            // symbol.
            return decimal.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns the first listed column that exists, is not DBNull and is non-blank, trimmed.
        /// Missing columns are skipped, so tables with different column sets can be read with one
        /// list.
        /// </summary>
        private static string ReadRowString(DataRow row, params string[] cols)
        {
            if (row?.Table == null || row.RowState == DataRowState.Deleted || cols == null)
            {
                return string.Empty;
            }

            foreach (var col in cols)
            {
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                {
                    continue;
                }

                var text = Convert.ToString(row[col]);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same lookup as ReadRowString, but zero and unconvertible values are skipped so a later
        /// column can provide the amount.
        /// </summary>
        private static decimal ReadRowDecimal(DataRow row, params string[] cols)
        {
            if (row?.Table == null || row.RowState == DataRowState.Deleted || cols == null)
            {
                return 0m;
            }

            foreach (var col in cols)
            {
                if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                {
                    continue;
                }

                if (TryConvertDecimal(row[col], out var parsed) && parsed != 0m)
                {
                    return parsed;
                }
            }

            return 0m;
        }

        /// <summary>
        /// Blank text never matches, and matching ignores case.
        /// </summary>
        private static bool ContainsIgnoreCase(string text, string fragment)
        {
            return !string.IsNullOrWhiteSpace(text)
                && !(text.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) < 0);
        }

        /// <summary>
        /// Shared palette: InkDark for text and borders, InkMuted for secondary text, FillSoft for
        /// shaded rows, FillHeader behind the white title row, LineSoft for the dotted item
        /// separators.
        /// </summary>
        private static readonly Color InkDark = Color.FromArgb(0x12, 0x16, 0x1C);
        private static readonly Color InkMuted = Color.FromArgb(75, 85, 99);
        private static readonly Color FillSoft = Color.FromArgb(243, 244, 246);
        private static readonly Color FillHeader = Color.FromArgb(24, 24, 27);
        private static readonly Color LineSoft = Color.FromArgb(209, 213, 219);
    }
}
