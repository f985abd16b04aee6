/*
 * Builds a roll-paper restaurant invoice as a DevExpress report from a details DataTable and a
 * RestInvoicePrintContext. BindData is the entry point. It derives print-only tax, expense and
 * addition amounts, fills the header, totals and footer controls, and turns the item rows into a
 * string-only table that becomes the DataSource. It then lays out the header band and calls
 * CreateDocument. Optional blocks are hidden by collapsing their height or row weight, and two
 * reposition methods stack what is left top to bottom and size the bands. The last context is kept
 * so the header BeforePrint handler can refill and re-stack the header whenever the document is
 * generated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using Localization2;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// Sizes below are in report units. The report uses tenths of a millimetre at 254 dpi, so
    /// ReportWidthF of 693 is 69.3 mm and every stacked control spans that width from ReportLeftF.
    /// </summary>
    public class RptRestaurantInvoice80mmProfessionalEnglish : XtraReport
    {
        /// <summary>
        /// Used only to format the printed date and time in the header meta table.
        /// </summary>
        private static readonly CultureInfo ArIqCulture = new CultureInfo("ar-IQ");

        /// <summary>
        /// Set by BindData and read by ReportHeader_BeforePrint. It stays null until BindData runs,
        /// so the header handler must cope with a missing context.
        /// </summary>
        private RestInvoicePrintContext _lastContext;
        /// <summary>
        /// Tax, expenses and additions are computed by CalculateDocumentTotalsForPrint before
        /// FillTotalsFields reads them. A zero value hides the matching summary row.
        /// </summary>
        private decimal _taxDocument;
        private decimal _expensesDocument;
        private decimal _additionsDocument;

        /// <summary>
        /// Layout constants shared by the header and footer stacking code. Heights of optional rows
        /// are applied when shown and replaced by zero when hidden.
        /// </summary>
        private const float ReportLeftF = 7F;
        private const float ReportWidthF = 693F;
        private const float ColumnsHeaderHeightF = 38F;
        private const float DetailRowHeightF = 36F;
        private const float HeaderSeparatorHeightF = 2F;
        private const float SectionGapF = 4F;
        /// <summary>
        /// Kept at zero, so the detail rows start directly under the column header row.
        /// </summary>
        private const float HeaderToDetailsGapF = 0F;
        private const float OptionalCompactRowHeightF = 42F;
        private const float OptionalDeliveryHeightF = 158F;
        private const float TotalRowHeightF = 38F;
        private const float FooterTopF = 28F;
        private const float FooterGapF = 6F;
        private const float PaymentSummaryHeightF = 54F;
        private const float NotesPanelHeightF = 65F;
        private const float FooterBottomPaddingF = 12F;

        /// <summary>
        /// The constructor fills company defaults from application settings. BindData can later
        /// replace them with values from the context.
        /// </summary>
        public RptRestaurantInvoice80mmProfessionalEnglish()
        {
            InitializeComponent();
            // Runs before the handlers are attached so the designer layout is already normalised
            // when the report is first built.
            FixDesignLocations();

            ReportHeader.BeforePrint += ReportHeader_BeforePrint;
            ReportFooter.BeforePrint += ReportFooter_BeforePrint;
            Detail.BeforePrint += Detail_BeforePrint;

            // Company name, contact text, cashier and logo get default values here.
            // FillHeaderFields only overrides the logo when the context carries one.
            LoadCompanyInfoFromStore();
        }

        #region Layout Alignment

        /// <summary>
        /// Forces the detail table to hold exactly one row (rowDetail) and moves the column header
        /// table into the report header band. A header left in the detail band would repeat above
        /// every item. Any exception is swallowed, so a layout problem does not stop construction
        /// or printing.
        /// </summary>
        private void FixDesignLocations()
        {
            try
            {
                if (tblDetails != null && rowDetail != null)
                {
                    // Iterates backwards so removing a row does not shift the indices still to be
                    // visited.
                    for (int i = tblDetails.Rows.Count - 1; i >= 0; i--)
                    {
                        var r = tblDetails.Rows[i];
                        if (!object.ReferenceEquals(r, rowDetail))
                            tblDetails.Rows.Remove(r);
                    }

                    bool rowFound = false;
                    for (int i = 0; i < tblDetails.Rows.Count; i++)
                    {
                        if (object.ReferenceEquals(tblDetails.Rows[i], rowDetail))
                        {
                            rowFound = true;
                            break;
                        }
                    }

                    // If the designer row was dropped, it is re-added so the detail bindings still
                    // have a row to print into.
                    if (!rowFound)
                        tblDetails.Rows.Add(rowDetail);

                    tblDetails.LocationFloat = new PointFloat(ReportLeftF, 0F);
                    tblDetails.SizeF = new SizeF(ReportWidthF, DetailRowHeightF);
                    Detail.HeightF = DetailRowHeightF;
                }

                if (tblColumnsHeader != null)
                {
                    // The header table is moved, never copied. It ends up in ReportHeader once,
                    // whatever band held it before.
                    if (Detail != null && Detail.Controls.Contains(tblColumnsHeader))
                        Detail.Controls.Remove(tblColumnsHeader);

                    if (ReportHeader != null && !ReportHeader.Controls.Contains(tblColumnsHeader))
                        ReportHeader.Controls.Add(tblColumnsHeader);

                    tblColumnsHeader.Visible = true;
                    // Only X and size are fixed here. The Y position is set later by
                    // RepositionReportHeaderElements.
                    tblColumnsHeader.LocationFloat = new PointFloat(ReportLeftF, tblColumnsHeader.LocationFloat.Y);
                    tblColumnsHeader.SizeF = new SizeF(ReportWidthF, ColumnsHeaderHeightF);
                }

                NormalizeColumnWeights();
                NormalizeBandHeights();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies each detail cell's weight onto the header cell above it so both tables split the
        /// 693 width in the same ratio. The detail weights are 1.08, 0.92, 0.62, 2.42 and 0.42, a
        /// total of 5.46, so the item column gets about 2.42/5.46 of the width.
        /// </summary>
        private void NormalizeColumnWeights()
        {
            if (hTotal != null && cellLineTotal != null) hTotal.Weight = cellLineTotal.Weight;
            if (hPrice != null && cellPrice != null) hPrice.Weight = cellPrice.Weight;
            if (hQty != null && cellQty != null) hQty.Weight = cellQty.Weight;
            if (hItem != null && cellItemName != null) hItem.Weight = cellItemName.Weight;
            if (hNo != null && cellNo != null) hNo.Weight = cellNo.Weight;
        }

        /// <summary>
        /// Resets the detail band and table to a single 36-unit row and pins the table to the band
        /// top. Detail_BeforePrint calls it for every row.
        /// </summary>
        private void NormalizeBandHeights()
        {
            if (Detail != null)
                Detail.HeightF = DetailRowHeightF;

            if (tblDetails != null)
            {
                tblDetails.LocationFloat = new PointFloat(ReportLeftF, 0F);
                tblDetails.SizeF = new SizeF(ReportWidthF, DetailRowHeightF);
            }

            if (tblColumnsHeader != null)
                tblColumnsHeader.SizeF = new SizeF(ReportWidthF, ColumnsHeaderHeightF);

            if (rowDetail != null)
                rowDetail.Weight = 1D;
        }

        #endregion

        #region Band Events

        /// <summary>
        /// Runs when the header band prints. It re-applies layout and, when BindData has run,
        /// refills the header so the printed text matches the stored context.
        /// </summary>
        private void ReportHeader_BeforePrint(object sender, CancelEventArgs e)
        {
            FixDesignLocations();

            if (_lastContext != null)
                FillHeaderFields(_lastContext);

            // Called even with a null context. The visibility helpers treat null as "hide all
            // optional rows".
            RepositionReportHeaderElements(_lastContext);
        }

        private void Detail_BeforePrint(object sender, CancelEventArgs e)
        {
            NormalizeBandHeights();
        }

        /// <summary>
        /// Re-stacks the footer just before it prints, using the current row weights and notes
        /// visibility.
        /// </summary>
        private void ReportFooter_BeforePrint(object sender, CancelEventArgs e)
        {
            RepositionFooterElements();
        }

        /// <summary>
        /// Order matters. The totals must be computed before FillTotalsFields reads them, and the
        /// DataSource and layout must be set before CreateDocument renders. A null context is
        /// replaced by an empty one, so every fill method receives a non-null context.
        /// </summary>
        public void BindData(DataTable details, RestInvoicePrintContext context)
        {
            if (context == null)
                context = new RestInvoicePrintContext();

            _lastContext = context;

            CalculateDocumentTotalsForPrint(details, context);
            FillHeaderFields(context);
            FillTotalsFields(context);
            FillFooterTexts(context);

            // The report binds to a new string-only table built from the normalised item rows, not
            // to the caller's table.
            DataSource = BuildInvoiceDetailsTable(details);

            FixDesignLocations();
            RepositionReportHeaderElements(context);

            CreateDocument();
        }

        /// <summary>
        /// Same behaviour as BindData under a second public name.
        /// </summary>
        public void LoadInvoiceData(DataTable details, RestInvoicePrintContext context)
        {
            BindData(details, context);
        }

        /// <summary>
        /// Reads defaults from application settings, with empty strings when settings are
        /// unavailable. The contact line appears only when the appearance store enables contact
        /// info.
        /// </summary>
        private void LoadCompanyInfoFromStore()
        {
            if (lblCompanyName != null)
                lblCompanyName.Text = global::App.AppSettings2.Default?.ComName ?? "";

            if (lblCompanyInfo != null)
                lblCompanyInfo.Text = MelroliaInvoicePrintAppearanceStore.Load().ShowContactInfo ? BuildAddressPhone(global::App.AppSettings2.Default?.ComAddress, global::App.AppSettings2.Default?.ComPhone) : "";

            if (lblCashierValue != null)
                lblCashierValue.Text = global::App.AppSettings2.Default?.CurrUserFullName ?? "";

            if (picLogo != null)
            {
                picLogo.Image = MelroliaCompanyIdentity.Logo();
                // The logo is hidden when the identity helper returns no image, so no empty box
                // prints.
                picLogo.Visible = picLogo.Image != null;
            }
        }

        /// <summary>
        /// Each value prefers the context field and falls back to application settings, then to an
        /// empty string or the empty marker.
        /// </summary>
        private void FillHeaderFields(RestInvoicePrintContext context)
        {
            lblCompanyName.Text = FirstNotEmpty(context.CompanyName, global::App.AppSettings2.Default?.ComName, string.Empty);
            lblCompanyInfo.Text = MelroliaInvoicePrintAppearanceStore.Load().ShowContactInfo ? BuildAddressPhone(FirstNotEmpty(context.CompanyAddress, global::App.AppSettings2.Default?.ComAddress), FirstNotEmpty(context.CompanyPhone, global::App.AppSettings2.Default?.ComPhone)) : "";

            // Visibility is computed before the assignment, so a logo loaded in the constructor
            // stays visible when the context has none.
            picLogo.Visible = context.CompanyLogo != null || picLogo.Image != null;
            if (context.CompanyLogo != null)
                picLogo.Image = context.CompanyLogo;

            lblInvoiceNoValue.Text = GetInvoiceDisplayNo(context);
            // Prints the current time at fill, not a date taken from the context.
            lblDateValue.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm", ArIqCulture);

            lblOrderNoValue.Text = GetDailyOrderDisplayText(context);
            lblOrderTypeValue.Text = GetOrderTypeEnglish(context);
            lblCashierValue.Text = FirstNotEmpty(context.CashierName, global::App.AppSettings2.Default?.CurrUserFullName, UiStrings.EmptyMarker());
            lblCurrencyValue.Text = GetInvoiceCurrencyDisplay(context);

            // The delivery panel and its inner table are collapsed together. The delivery texts
            // are still filled while hidden, so they are ready if the header is refilled.
            bool showDelivery = ShouldShowDeliveryInfo(context);
            ShowOptionalRow(pnlDelivery, showDelivery, OptionalDeliveryHeightF);
            if (tblDelivery != null)
                tblDelivery.SizeF = new SizeF(ReportWidthF, showDelivery ? OptionalDeliveryHeightF : 0F);
            lblDeliveryTitle.Text = GetDeliveryOrderLabel(context);
            lblDeliveryAccountValue.Text = GetDeliveryAccountName(context);
            lblDeliveryPhoneValue.Text = GetDeliveryPhone(context);
            lblDeliveryAddressValue.Text = GetDeliveryAddress(context);

            // The table line needs both a dine-in order and a real table number. A table number of
            // "0" or blank hides it.
            bool showTable = ShouldShowTableLine(context) && HasRealTableNo(context);

            ShowOptionalRow(tblTable, showTable, OptionalCompactRowHeightF);
            lblTableNoValue.Text = showTable ? context.TableNo.Trim() : string.Empty;

            string pricingAccountName = GetPricingAccountName(context);
            // The account name shows only for postpaid or debt invoices and only when it is not a
            // placeholder; see ShouldShowPricingAccountName.
            bool showPricingAccountName = ShouldShowPricingAccountName(context, pricingAccountName);

            ShowOptionalRow(tblAccName, showPricingAccountName, OptionalCompactRowHeightF);
            lblAccountNameValue.Text = showPricingAccountName ? pricingAccountName : string.Empty;
        }

        /// <summary>
        /// Net, paid and remaining use the same fallbacks as the payment summary. Change is any
        /// overpayment: with net 25,000 and paid 30,000, change is 5,000 and remaining falls to 0
        /// unless the context gives its own Remaining.
        /// </summary>
        private void FillTotalsFields(RestInvoicePrintContext context)
        {
            decimal net = GetPrintNetTotal(context);
            decimal paid = GetPrintPaidTotal(context);
            decimal remaining = GetPrintRemainingTotal(context, net, paid);
            decimal change = paid > net ? paid - net : 0M;

            // The appearance store decides whether discount, tax, expenses and additions rows may
            // appear. Each row also needs a non-zero amount.
            var appearance = MelroliaInvoicePrintAppearanceStore.Load();

            // Written directly and again by SetSummaryRow with the same value. Total, net, paid
            // and remaining rows are always shown.
            lblTotalValue.Text = Money(context.Total);
            SetSummaryRow(rowTotal, lblTotalValue, lblTotalCaption, true, "الإجمالي Revenue", Money(context.Total));
            SetSummaryRow(rowDiscount, lblDiscountValue, lblDiscountCaption, appearance.ShowInvoiceDiscount && context.Discount != 0M, "الخصم Discount", Money(context.Discount));
            SetSummaryRow(rowTax, lblTaxValue, lblTaxCaption, appearance.ShowTax && _taxDocument != 0M, "الضريبة Tax", Money(_taxDocument));
            SetSummaryRow(rowExpenses, lblExpensesValue, lblExpensesCaption, appearance.ShowExpenses && _expensesDocument != 0M, "المصروفات Expenses", Money(_expensesDocument));
            SetSummaryRow(rowAdditions, lblAdditionsValue, lblAdditionsCaption, appearance.ShowExtra && _additionsDocument != 0M, "الإضافات Add-ons", Money(_additionsDocument));
            SetSummaryRow(rowNet, lblNetValue, lblNetCaption, true, "الصافي Net", Money(net));
            SetSummaryRow(rowPaid, lblPaidValue, lblPaidCaption, true, "المدفوع Paid", Money(paid));
            SetSummaryRow(rowRemaining, lblRemainingValue, lblRemainingCaption, true, "المتبقي Remaining", Money(remaining));
            SetSummaryRow(rowChange, lblChangeValue, lblChangeCaption, change > 0, "الباقي Change", Money(change));
            lblPaymentSummary.Text = BuildPaymentSummaryText(context);

            // Re-stacks the footer now, because showing or hiding summary rows changes how tall
            // the totals table must be.
            RepositionFooterElements();
        }

        /// <summary>
        /// The notes panel is visible only for non-blank notes. Its visibility later decides
        /// whether RepositionFooterElements gives it height.
        /// </summary>
        private void FillFooterTexts(RestInvoicePrintContext context)
        {
            string notes = FirstNotEmpty(context.Notes, string.Empty);
            pnlNotes.Visible = !string.IsNullOrWhiteSpace(notes);
            lblNotesValue.Text = notes;

            lblWelcome.Text = "شكراً لكم ونتمنى لكم وجبة شهية ^___^";
            // The system footer line is blanked rather than hidden when the appearance option is
            // off, so its space in the bottom margin stays.
            lblSystem.Text = MelroliaInvoicePrintAppearanceStore.Load().ShowMelroliaFooter ? "تم الطباعة عبر نظام دقيق للمحاسبة والمطاعم" : string.Empty;

            RepositionFooterElements();
        }

        /// <summary>
        /// Stacks the optional header blocks under the meta table, then the separator line and the
        /// column header, and sets the header band height to the final y. Example: meta at 288 with
        /// height 126 gives y = 418. A shown table line (42 + 4) moves y to 464. Hidden account and
        /// delivery blocks add nothing. The line moves y to 466 and the column header to 504, which
        /// becomes the band height.
        /// </summary>
        private void RepositionReportHeaderElements(RestInvoicePrintContext context)
        {
            NormalizeBandHeights();
            NormalizeColumnWeights();
            // Visibility must be settled before stacking, because PlaceVisibleElement skips hidden
            // or zero-height controls.
            ApplyOptionalRowVisibility(context);

            float y = tblMeta.LocationFloat.Y + tblMeta.HeightF + SectionGapF;

            PlaceVisibleElement(tblTable, ref y, SectionGapF);
            PlaceVisibleElement(tblAccName, ref y, SectionGapF);
            PlaceVisibleElement(pnlDelivery, ref y, 6F);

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
                y += tblColumnsHeader.HeightF + HeaderToDetailsGapF;
            }

            if (ReportHeader != null)
                ReportHeader.HeightF = y;

            if (Detail != null)
                Detail.HeightF = DetailRowHeightF;

            if (tblDetails != null)
            {
                tblDetails.LocationFloat = new PointFloat(ReportLeftF, 0F);
                tblDetails.SizeF = new SizeF(ReportWidthF, DetailRowHeightF);
            }
        }

        /// <summary>
        /// Sizes the totals table to its visible rows and stacks the payment summary and notes
        /// below it. Example: four visible rows make the table 4 × 38 = 152, so y goes 28 → 186.
        /// The summary takes y to 246. Visible notes take y to 317, and the band becomes 329 after
        /// the bottom padding.
        /// </summary>
        private void RepositionFooterElements()
        {
            float y = FooterTopF;
            int visibleRows = 0;

            // Rows hidden by SetSummaryRow keep a tiny weight, so visibility is read from the
            // weight rather than from a Visible flag.
            if (IsVisibleTableRow(rowTotal)) visibleRows++;
            if (IsVisibleTableRow(rowDiscount)) visibleRows++;
            if (IsVisibleTableRow(rowTax)) visibleRows++;
            if (IsVisibleTableRow(rowExpenses)) visibleRows++;
            if (IsVisibleTableRow(rowAdditions)) visibleRows++;
            if (IsVisibleTableRow(rowNet)) visibleRows++;
            if (IsVisibleTableRow(rowPaid)) visibleRows++;
            if (IsVisibleTableRow(rowRemaining)) visibleRows++;
            if (IsVisibleTableRow(rowChange)) visibleRows++;

            // At least one row of height is kept so the table is never sized to zero.
            if (visibleRows <= 0)
                visibleRows = 1;

            if (tblTotals != null)
            {
                tblTotals.LocationFloat = new PointFloat(ReportLeftF, y);
                tblTotals.SizeF = new SizeF(ReportWidthF, visibleRows * TotalRowHeightF);
                y += tblTotals.HeightF + FooterGapF;
            }

            if (lblPaymentSummary != null)
            {
                lblPaymentSummary.LocationFloat = new PointFloat(ReportLeftF, y);
                lblPaymentSummary.SizeF = new SizeF(ReportWidthF, PaymentSummaryHeightF);
                y += PaymentSummaryHeightF + FooterGapF;
            }

            if (pnlNotes != null)
            {
                pnlNotes.LocationFloat = new PointFloat(ReportLeftF, y);
                // A hidden notes panel is placed at y but given zero height, so nothing after it
                // moves down.
                if (pnlNotes.Visible)
                {
                    pnlNotes.SizeF = new SizeF(ReportWidthF, NotesPanelHeightF);
                    y += NotesPanelHeightF + FooterGapF;
                }
                else
                {
                    pnlNotes.SizeF = new SizeF(ReportWidthF, 0F);
                }
            }

            if (ReportFooter != null)
                ReportFooter.HeightF = y + FooterBottomPaddingF;
        }

        /// <summary>
        /// Repeats the visibility decisions of FillHeaderFields without touching any text. This
        /// lets the header handler re-stack correctly when it runs with a null context.
        /// </summary>
        private void ApplyOptionalRowVisibility(RestInvoicePrintContext context)
        {
            bool showDelivery = ShouldShowDeliveryInfo(context);
            ShowOptionalRow(pnlDelivery, showDelivery, OptionalDeliveryHeightF);
            if (tblDelivery != null)
                tblDelivery.SizeF = new SizeF(ReportWidthF, showDelivery ? OptionalDeliveryHeightF : 0F);

            bool showTable = ShouldShowTableLine(context) && HasRealTableNo(context);
            ShowOptionalRow(tblTable, showTable, OptionalCompactRowHeightF);

            string pricingAccountName = GetPricingAccountName(context);
            // The null check keeps ShouldShowPricingAccountName from computing totals for a
            // missing context.
            bool showPricingAccountName = context != null && ShouldShowPricingAccountName(context, pricingAccountName);
            ShowOptionalRow(tblAccName, showPricingAccountName, OptionalCompactRowHeightF);
        }

        /// <summary>
        /// Keeps the control's current Y. PlaceVisibleElement later decides the final position, so
        /// only visibility, X and height are set here.
        /// </summary>
        private static void ShowOptionalRow(XRControl control, bool visible, float height)
        {
            if (control == null)
                return;

            float h = visible ? height : 0F;
            control.Visible = visible;
            control.LocationFloat = new PointFloat(ReportLeftF, control.LocationFloat.Y);
            control.SizeF = new SizeF(ReportWidthF, h);
        }

        /// <summary>
        /// Places the control at y and advances y by its height plus spacing. Invisible or
        /// zero-height controls are parked at y with zero height, and y is not advanced.
        /// </summary>
        private static void PlaceVisibleElement(XRControl control, ref float y, float spacingAfter)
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
            y += control.HeightF + spacingAfter;
        }

        #endregion

        #region Totals Calculation

        /// <summary>
        /// Calculates print-only document totals without changing the saved invoice data.
        /// </summary>
        private void CalculateDocumentTotalsForPrint(DataTable details, RestInvoicePrintContext context)
        {
            // Each amount comes from the first matching non-zero property on the context, then
            // from the table's extended properties. A non-zero context value wins over the table.
            // When neither source has a non-zero value, the result is 0 and the row stays hidden.
            _taxDocument = FirstNonZeroDecimal(
                GetContextDecimal(context, "TaxDoc", "Tax", "VatDoc", "Vat", "TaxTotal", "VatTotal"),
                GetDataTableDecimal(details, "TaxDoc", "Tax", "VatDoc", "Vat", "TaxTotal", "VatTotal")
            );

            _expensesDocument = FirstNonZeroDecimal(
                GetContextDecimal(context, "ExpensesDoc", "Expenses", "ScDoc", "Sc", "ExpensesTotal"),
                GetDataTableDecimal(details, "ExpensesDoc", "Expenses", "ScDoc", "Sc", "ExpensesTotal")
            );

            _additionsDocument = FirstNonZeroDecimal(
                GetContextDecimal(context, "AdditionsDoc", "Additions", "SdDoc", "Sd", "AdditionsTotal", "ExtraCharge"),
                GetDataTableDecimal(details, "AdditionsDoc", "Additions", "SdDoc", "Sd", "AdditionsTotal", "ExtraCharge")
            );
        }

        /// <summary>
        /// Returns the first value that is not zero, so a real zero and "not found" look the same
        /// to callers.
        /// </summary>
        private static decimal FirstNonZeroDecimal(params decimal[] values)
        {
            if (values == null)
                return 0M;

            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != 0M)
                    return values[i];
            }

            return 0M;
        }

        /// <summary>
        /// Converts a boxed value to decimal without throwing. Null, DBNull and bool give false.
        /// Strings are trimmed and parsed with the invariant culture and any number style. Other
        /// unknown types are formatted invariantly and parsed the same way.
        /// </summary>
        private static bool TryReadDecimal(object value, out decimal result)
        {
            result = 0M;

            if (value == null ||
                value == DBNull.Value)
                return false;

            if (value is decimal)
            {
                result = (decimal)value;
                return true;
            }

            if (value is bool)
                return false;

            string text = value as string;
            if (text != null)
                return decimal.TryParse(
                    text.Trim(),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out result);

            // The range check comes before the cast because converting a double outside decimal's
            // range would throw.
            if (value is double)
            {
                double number = (double)value;
                if (double.IsNaN(number) ||
                    double.IsInfinity(number) ||
                    number > (double)decimal.MaxValue ||
                    number < (double)decimal.MinValue)
                    return false;

                result = (decimal)number;
                return true;
            }

            if (value is float)
            {
                float number = (float)value;
                if (float.IsNaN(number) ||
                    float.IsInfinity(number))
                    return false;

                result = (decimal)number;
                return true;
            }

            if (value is byte ||
                value is sbyte ||
                value is short ||
                value is ushort ||
                value is int ||
                value is uint ||
                value is long)
            {
                result = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            }

            // ulong is converted implicitly, which cannot overflow decimal.
            if (value is ulong)
            {
                ulong number = (ulong)value;
                result = number;
                return true;
            }

            return decimal.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out result);
        }

        /// <summary>
        /// Looks up each name as a public property of the context by reflection, case-sensitive, in
        /// the order given. Missing or unreadable properties, getters that throw, unparsable values
        /// and zeros are all skipped, so the next name is tried.
        /// </summary>
        private static decimal GetContextDecimal(RestInvoicePrintContext context, params string[] propertyNames)
        {
            if (context == null || propertyNames == null)
                return 0M;

            for (int i = 0; i < propertyNames.Length; i++)
            {
                string propertyName = propertyNames[i];
                if (string.IsNullOrWhiteSpace(propertyName))
                    continue;

                PropertyInfo property = context.GetType().GetProperty(propertyName);
                if (property == null || !property.CanRead)
                    continue;

                object value;

                try
                {
                    value = property.GetValue(context, null);
                }
                catch (System.Reflection.TargetInvocationException)
                {
                    continue;
                }

                decimal number;
                if (TryReadDecimal(value, out number) &&
                    number != 0M)
                    return number;
            }

            return 0M;
        }

        /// <summary>
        /// Reads named keys from the table's ExtendedProperties, not from its columns or rows. The
        /// first non-zero value that parses is returned.
        /// </summary>
        private static decimal GetDataTableDecimal(DataTable details, params string[] names)
        {
            if (details == null ||
                names == null ||
                details.ExtendedProperties == null)
                return 0M;

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];

                if (string.IsNullOrWhiteSpace(name))
                    continue;

                if (!details.ExtendedProperties.Contains(name))
                    continue;

                decimal number;

                if (TryReadDecimal(details.ExtendedProperties[name], out number) &&
                    number != 0M)
                    return number;
            }

            return 0M;
        }


        #endregion

        #region Formatting Helpers

        /// <summary>
        /// Hides a row by shrinking its weight to 0.0001 and blanking its texts instead of removing
        /// it. The row stays in the table and can be shown again on a later bind.
        /// </summary>
        private static void SetSummaryRow(XRTableRow row, XRTableCell valueCell, XRTableCell captionCell, bool visible, string caption, string value)
        {
            if (row == null)
                return;

            row.Weight = visible ? 1D : 0.0001D;

            if (valueCell != null)
                valueCell.Text = visible ? value : string.Empty;

            if (captionCell != null)
                captionCell.Text = visible ? caption : string.Empty;
        }

        /// <summary>
        /// The 0.5 threshold separates the weight 1 of shown rows from the 0.0001 of hidden rows.
        /// </summary>
        private static bool IsVisibleTableRow(XRTableRow row)
        {
            return row != null && row.Weight > 0.5D;
        }

        /// <summary>
        /// Turns the normalised item rows into four string columns: item, quantity, price and line
        /// total. Deleted or detached rows are skipped. A null or empty source yields an empty
        /// table with the columns already defined.
        /// </summary>
        private static DataTable BuildInvoiceDetailsTable(DataTable source)
        {
            source = InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(source);

            DataTable result = new DataTable("InvItemsDataTable");
            result.Columns.Add(UiStrings.ItemCodeField(), typeof(string));
            result.Columns.Add("Qty", typeof(string));
            result.Columns.Add("PriceStr", typeof(string));
            result.Columns.Add("LinTotalStr", typeof(string));

            if (source == null || source.Rows.Count == 0)
                return result;

            foreach (DataRow row in source.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                    continue;

                // Column names are tried in order. The first non-blank text wins, and a missing
                // name falls back to the literal "Item".
                string itemName = GetRowText(row, "ItemDesc", "ItemDesc2", "Item", "MenuitemName", "ItemName", UiStrings.ItemCodeField(), "COL1");
                if (string.IsNullOrWhiteSpace(itemName))
                    itemName = "Item";

                decimal qty = GetRowDecimal(row, UiStrings.QuantityField(), UiStrings.QuantityAltField(), "Qyt", "SoldQty");
                decimal unitPrice = GetRowDecimal(row, UiStrings.PriceField(), UiStrings.PriceAltField(), "Pric", "SalesPric", "SalePrice");
                decimal lineTotal = GetRowDecimal(row, UiStrings.TotalField(), "Total", "TotalLC", "SoaldTotalLC", "NetTotalLC");

                // A missing unit price is derived from total and quantity: quantity 2 with a line
                // total of 7,000 gives 3,500. The quantity check avoids dividing by zero.
                if (unitPrice == 0M && qty != 0M && lineTotal != 0M)
                    unitPrice = lineTotal / qty;

                // A missing line total is rebuilt from quantity and price: 3 × 1,500 gives 4,500.
                // With no quantity or price it stays 0.
                if (lineTotal == 0M)
                    lineTotal = qty * unitPrice;

                // A ready-made display quantity from the row is preferred over formatting the
                // numeric value.
                string qtyText = FirstNotEmpty(
                    GetRowText(row, "QtyDisplay", "Qty", "SoldQty"),
                    FormatSmartQty(qty)
                );

                result.Rows.Add(
                    itemName.Trim(),
                    qtyText,
                    Money(unitPrice),
                    Money(lineTotal)
                );
            }

            return result;
        }

        /// <summary>
        /// Returns empty when both parts are blank and only the first part when the second is
        /// blank. Otherwise the second part gets an Arabic label prefix, placed on its own line
        /// after the first part when both exist.
        /// </summary>
        private static string BuildAddressPhone(string a, string b)
        {
            a = FirstNotEmpty(new[] { a, string.Empty });
            b = FirstNotEmpty(new[] { b, string.Empty });

            if (string.IsNullOrWhiteSpace(a) && string.IsNullOrWhiteSpace(b))
                return string.Empty;

            if (string.IsNullOrWhiteSpace(b))
                return a;

            if (string.IsNullOrWhiteSpace(a))
                return "العنوان: " + b;

            return a + Environment.NewLine + "العنوان: " + b;
        }

        /// <summary>
        /// Prefers the currency symbol, then the currency name, then the empty marker.
        /// </summary>
        private static string GetInvoiceCurrencyDisplay(RestInvoicePrintContext context)
        {
            string currency = FirstNotEmpty(context != null ? context.InvoiceCurrencySymbol : null,
                                            context != null ? context.InvoiceCurrencyName : null,
                                            string.Empty);

            return string.IsNullOrWhiteSpace(currency) ? UiStrings.EmptyMarker() : currency;
        }

        /// <summary>
        /// True for the TakeAway sale mode or when any order type name contains one of the listed
        /// markers. The match is a case-insensitive substring test.
        /// </summary>
        private static bool IsTakeAwayOrRestaurantInvoice(RestInvoicePrintContext context)
        {
            if (context == null)
                return false;

            if (context.SaleMode == InvoiceSaleMode.TakeAway)
                return true;

            return ContainsLocalized(context.OrderTypeNameAr, "سفري") ||
                   ContainsLocalized(context.OrderTypeNameTr, "Paket") ||
                   ContainsLocalized(context.OrderTypeNameEn, "Takeaway") ||
                   ContainsLocalized(context.OrderTypeNameTr, "Take Away");
        }

        /// <summary>
        /// Any non-blank order customer name, phone or address counts as delivery data.
        /// </summary>
        private static bool HasDeliveryOrDeliveryAccount(RestInvoicePrintContext context)
        {
            return !string.IsNullOrWhiteSpace(context?.OrderCustomerName) ||
                   !string.IsNullOrWhiteSpace(context?.OrderCustomerPhone) ||
                   !string.IsNullOrWhiteSpace(context?.OrderCustomerAddress);
        }

        /// <summary>
        /// The delivery panel shows for delivery or take-away orders, or whenever order customer
        /// details exist.
        /// </summary>
        private static bool ShouldShowDeliveryInfo(RestInvoicePrintContext context)
        {
            return context != null && (IsDeliveryInvoice(context) || IsTakeAwayOrRestaurantInvoice(context) || HasDeliveryOrDeliveryAccount(context));
        }

        /// <summary>
        /// Take-away is tested first, so an order matching both tests gets the take-away title.
        /// </summary>
        private static string GetDeliveryOrderLabel(RestInvoicePrintContext context)
        {
            if (IsTakeAwayOrRestaurantInvoice(context))
                return "سفري Delivery";

            if (IsDeliveryInvoice(context))
                return "توصيل Delivery";

            return "معلومات التوصيل Delivery Information";
        }

        /// <summary>
        /// Each delivery value falls back from the order customer to the account, then the
        /// customer, then the empty marker.
        /// </summary>
        private static string GetDeliveryAccountName(RestInvoicePrintContext context)
        {
            return FirstNotEmpty(context?.OrderCustomerName,
                                 context?.AccountName,
                                 context?.CustomerName,
                                 UiStrings.EmptyMarker());
        }

        private static string GetDeliveryPhone(RestInvoicePrintContext context)
        {
            return FirstNotEmpty(context?.OrderCustomerPhone,
                                 context?.AccountPhone,
                                 context?.CustomerPhone,
                                 UiStrings.EmptyMarker());
        }

        private static string GetDeliveryAddress(RestInvoicePrintContext context)
        {
            return FirstNotEmpty(context?.OrderCustomerAddress,
                                 context?.AccountAddress,
                                 context?.CustomerAddress,
                                 UiStrings.EmptyMarker());
        }

        /// <summary>
        /// Expects a non-null context. It uses the trimmed invoice code, else a positive InvoiceID,
        /// else a positive InvoiceRef, else the empty marker.
        /// </summary>
        private static string GetInvoiceDisplayNo(RestInvoicePrintContext context)
        {
            if (!string.IsNullOrWhiteSpace(context.InvoiceCode))
                return context.InvoiceCode.Trim();

            if (context.InvoiceID > 0)
                return context.InvoiceID.ToString(CultureInfo.InvariantCulture);

            if (context.InvoiceRef > 0)
                return context.InvoiceRef.ToString(CultureInfo.InvariantCulture);

            return UiStrings.EmptyMarker();
        }

        /// <summary>
        /// Trimmed "0" counts as no table, as does blank or null.
        /// </summary>
        private static bool HasRealTableNo(RestInvoicePrintContext context)
        {
            string tableNo = FirstNotEmpty(context?.TableNo, string.Empty);
            return !string.IsNullOrWhiteSpace(tableNo) && tableNo.Trim() != "0";
        }

        /// <summary>
        /// Example: a hall order with no daily number and TableNo "12" prints "Table No 12". With
        /// DailyOrderNo 7 it prints "7". An order of another kind without a table falls back to the
        /// invoice number.
        /// </summary>
        private static string GetDailyOrderDisplayText(RestInvoicePrintContext context)
        {
            if (context != null &&
                (IsDeliveryInvoice(context) || ShouldShowTableLine(context) || context.SaleMode == InvoiceSaleMode.TakeAway) &&
                context.DailyOrderNo.HasValue &&
                context.DailyOrderNo.Value > 0)
            {
                return context.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture);
            }

            if (ShouldShowTableLine(context) && HasRealTableNo(context))
            {
                return "Table No " + context.TableNo.Trim();
            }

            return GetInvoiceDisplayNo(context);
        }

        /// <summary>
        /// Uses the English name first. The secondary name is used only when it contains one of the
        /// listed markers. Otherwise the text comes from SaleMode, with an Arabic placeholder for
        /// null or unmatched modes.
        /// </summary>
        private static string GetOrderTypeEnglish(RestInvoicePrintContext context)
        {
            if (context == null)
                return "غير محدد";

            if (!string.IsNullOrWhiteSpace(context.OrderTypeNameEn))
                return context.OrderTypeNameEn.Trim();

            if (!string.IsNullOrWhiteSpace(context.OrderTypeNameTr))
            {
                if (ContainsLocalized(context.OrderTypeNameTr, "Delivery") ||
                    ContainsLocalized(context.OrderTypeNameTr, "Takeaway") ||
                    ContainsLocalized(context.OrderTypeNameTr, "Hall") ||
                    ContainsLocalized(context.OrderTypeNameTr, "غير محدد"))
                    return context.OrderTypeNameTr.Trim();
            }

            switch (context.SaleMode)
            {
                case InvoiceSaleMode.Delivery:
                    return "Delivery";
                case InvoiceSaleMode.TakeAway:
                    return "Take Away";
                case InvoiceSaleMode.Hall:
                    return "Hall Service";
                default:
                    return "غير محدد";
            }
        }

        /// <summary>
        /// Delivery sale mode or a delivery marker in any of the order type names.
        /// </summary>
        private static bool IsDeliveryInvoice(RestInvoicePrintContext context)
        {
            return context != null && (
                context.SaleMode == InvoiceSaleMode.Delivery ||
                ContainsLocalized(context.OrderTypeNameAr, "توصيل") ||
                ContainsLocalized(context.OrderTypeNameTr, "Teslimat") ||
                ContainsLocalized(context.OrderTypeNameEn, "Delivery") ||
                ContainsLocalized(context.OrderTypeNameTr, "Delivery"));
        }

        /// <summary>
        /// Hall sale mode or a dine-in marker in any of the order type names. This also drives
        /// GetDailyOrderDisplayText.
        /// </summary>
        private static bool ShouldShowTableLine(RestInvoicePrintContext context)
        {
            return context != null && (
                context.SaleMode == InvoiceSaleMode.Hall ||
                ContainsLocalized(context.OrderTypeNameAr, "صالة") ||
                ContainsLocalized(context.OrderTypeNameTr, "Masa") ||
                ContainsLocalized(context.OrderTypeNameEn, "Hall") ||
                ContainsLocalized(context.OrderTypeNameTr, "Hall"));
        }

        /// <summary>
        /// Blank text never matches. Otherwise the match is an ordinal case-insensitive substring
        /// search.
        /// </summary>
        private static bool ContainsLocalized(string text, string value)
        {
            return !string.IsNullOrWhiteSpace(text) && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The postpaid text is checked before the debt text. When neither applies, each split with
        /// a positive amount is listed and joined with " + ". Example: cash 10,000 and card 5,000
        /// give "— : 10,000 + Card : 5,000" after the fixed prefix.
        /// </summary>
        private static string BuildPaymentSummaryText(RestInvoicePrintContext context)
        {
            if (context == null)
                return "طريقة الدفع / Payment Method: —";

            decimal net = GetPrintNetTotal(context);
            decimal paid = GetPrintPaidTotal(context);
            decimal remaining = GetPrintRemainingTotal(context, net, paid);

            if (ShouldShowPostpaidText(context, paid, remaining))
            {
                return "طريقة الدفع / Payment Method: — (مؤجل / Postpaid)";
            }

            if (ShouldShowDebtText(context, paid, remaining))
            {
                return "طريقة الدفع / Payment Method: دين / Debt — المسدد: " + Money(paid);
            }

            // No splits, or only non-positive amounts, fall back to the bare dash summary.
            if (context.PaymentSplits == null || context.PaymentSplits.Count == 0)
                return "طريقة الدفع / Payment Method: —";

            IEnumerable<string> parts = context.PaymentSplits
                .Where(p => p != null && p.Amount > 0M)
                .Select(p =>
                {
                    string method = FirstNotEmpty(p.PayMethod, "—");
                    return GetArabicPayMethodCaption(method) + " : " + Money(p.Amount);
                });

            string joined = string.Join(" + ", parts);
            if (!string.IsNullOrWhiteSpace(joined))
                return "طريقة الدفع / Payment Method: " + joined;

            return "طريقة الدفع / Payment Method: —";
        }

        /// <summary>
        /// Maps cash-like methods to "—", card-like methods to "Card" and transfer or e-payment to
        /// "EPayment". Any other text is returned trimmed as it is.
        /// </summary>
        private static string GetArabicPayMethodCaption(string payMethod)
        {
            if (string.IsNullOrWhiteSpace(payMethod))
                return "—";

            payMethod = payMethod.Trim();

            if (payMethod.Contains("نقد") ||
                payMethod.Equals("—", StringComparison.OrdinalIgnoreCase) ||
                payMethod.Equals("Cash", StringComparison.OrdinalIgnoreCase))
                return "—";

            if (payMethod.Contains("بطاقة") ||
                payMethod.Equals("Card", StringComparison.OrdinalIgnoreCase))
                return "Card";

            if (payMethod.Contains("تحويل") ||
                payMethod.Contains("دفع الكتروني") ||
                payMethod.Equals("EPayment", StringComparison.OrdinalIgnoreCase))
                return "EPayment";

            return payMethod;
        }

        private static string GetPricingAccountName(RestInvoicePrintContext context)
        {
            return FirstNotEmpty(context?.AccountName, string.Empty);
        }

        /// <summary>
        /// An account name that is blank or a placeholder never shows. Otherwise it shows only when
        /// the invoice reads as postpaid or debt.
        /// </summary>
        private static bool ShouldShowPricingAccountName(RestInvoicePrintContext context, string pricingAccountName)
        {
            if (string.IsNullOrWhiteSpace(pricingAccountName) || IsMissingText(pricingAccountName))
                return false;

            decimal net = GetPrintNetTotal(context);
            decimal paid = GetPrintPaidTotal(context);
            decimal remaining = GetPrintRemainingTotal(context, net, paid);

            return ShouldShowPostpaidText(context, paid, remaining) ||
                   ShouldShowDebtText(context, paid, remaining);
        }

        /// <summary>
        /// True when the split method text carries a postpaid marker, or when money remains and
        /// nothing was paid. With net 20,000 and paid 0 this is true.
        /// </summary>
        private static bool ShouldShowPostpaidText(RestInvoicePrintContext context, decimal paid, decimal remaining)
        {
            string methodText = GetInvoicePayMethodText(context);

            if (ContainsLocalized(methodText, "آجل") ||
                ContainsLocalized(methodText, "آجل") ||
                ContainsLocalized(methodText, "Postpaid"))
                return true;

            return remaining > 0M && paid <= 0M;
        }

        /// <summary>
        /// A debt marker in the method text makes any paid or remaining amount count as debt.
        /// Without a marker, partial payment qualifies: paid 5,000 of 20,000 leaves 15,000 and is
        /// debt.
        /// </summary>
        private static bool ShouldShowDebtText(RestInvoicePrintContext context, decimal paid, decimal remaining)
        {
            string methodText = GetInvoicePayMethodText(context);

            if (ContainsLocalized(methodText, "دين") ||
                ContainsLocalized(methodText, "Debt"))
                return paid > 0M || remaining > 0M;

            return remaining > 0M && paid > 0M;
        }

        /// <summary>
        /// Joins each split's first non-blank method, kind or status. Null splits and blank results
        /// are dropped.
        /// </summary>
        private static string GetInvoicePayMethodText(RestInvoicePrintContext context)
        {
            if (context == null ||
                context.PaymentSplits == null ||
                context.PaymentSplits.Count == 0)
                return string.Empty;

            return string.Join(UiStrings.FieldSeparator(), context.PaymentSplits
                .Where(p => p != null)
                .Select(p => FirstNotEmpty(p.PayMethod, p.MethodKind, p.SettlementStatus, string.Empty))
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        /// <summary>
        /// Blank text, dashes, "N/A", "NULL", the default customer name and payment method names
        /// are treated as "no real account".
        /// </summary>
        private static bool IsMissingText(string value)
        {
            value = FirstNotEmpty(value, string.Empty);

            if (string.IsNullOrWhiteSpace(value))
                return true;

            return string.Equals(value, "—", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, UiStrings.DefaultCustomerName(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "N/A", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "NA", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "NULL", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "Cash", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "Card", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "EPayment", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "نقدي", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A positive Net wins. Otherwise net is Total minus Discount, floored at zero: 30,000 and
        /// 5,000 give 25,000.
        /// </summary>
        private static decimal GetPrintNetTotal(RestInvoicePrintContext context)
        {
            if (context == null)
                return 0M;

            if (context.Net > 0M)
                return context.Net;

            return Math.Max(0M, context.Total - context.Discount);
        }

        /// <summary>
        /// A positive Paid wins. Otherwise paid is the sum of positive split amounts, or 0 when
        /// there are no splits.
        /// </summary>
        private static decimal GetPrintPaidTotal(RestInvoicePrintContext context)
        {
            if (context == null)
                return 0M;

            if (context.Paid > 0M)
                return context.Paid;

            if (context.PaymentSplits == null || context.PaymentSplits.Count == 0)
                return 0M;

            return context.PaymentSplits.Where(p => p != null && p.Amount > 0M).Sum(p => p.Amount);
        }

        /// <summary>
        /// A positive Remaining wins. Otherwise it is net minus paid when underpaid, and 0 when
        /// paid covers net.
        /// </summary>
        private static decimal GetPrintRemainingTotal(RestInvoicePrintContext context, decimal net, decimal paid)
        {
            if (context == null)
                return 0M;

            if (context.Remaining > 0M)
                return context.Remaining;

            if (paid < net)
                return Math.Max(0M, net - paid);

            return 0M;
        }

        /// <summary>
        /// Returns the trimmed text of the first listed column that exists and holds non-blank
        /// text. It returns empty for a null or deleted row.
        /// </summary>
        private static string GetRowText(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null || row.RowState == DataRowState.Deleted)
                return string.Empty;

            for (int i = 0; i < columns.Length; i++)
            {
                string column = columns[i];
                if (string.IsNullOrWhiteSpace(column) || !row.Table.Columns.Contains(column))
                    continue;

                object value = row[column];
                if (value == null || value == DBNull.Value)
                    continue;

                string text = Convert.ToString(value);
                if (!string.IsNullOrWhiteSpace(text))
                    return text.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first listed column value that parses to a non-zero decimal. Zeros are
        /// skipped, so a later column can supply the value.
        /// </summary>
        private static decimal GetRowDecimal(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null || row.RowState == DataRowState.Deleted)
                return 0M;

            for (int i = 0; i < columns.Length; i++)
            {
                string column = columns[i];
                if (string.IsNullOrWhiteSpace(column) || !row.Table.Columns.Contains(column))
                    continue;

                decimal number;
                if (TryReadDecimal(row[column], out number) &&
                    number != 0M)
                    return number;
            }

            return 0M;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed. All blank or null input gives an empty
        /// string.
        /// </summary>
        private static string FirstNotEmpty(params string[] values)
        {
            if (values == null)
                return string.Empty;

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                    return values[i].Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Formats with thousands separators and no decimals, so 12,345.6 prints as "12,346".
        /// </summary>
        private static string Money(decimal value)
        {
            return value.ToString("#,##0", CultureInfo.InvariantCulture);
        }

        private static string FormatSmartQty(decimal value)
        {
            return InvoicePrintableItemNormalizer.FormatSmartQty(value);
        }

        #endregion

        /// <summary>
        /// Disposes the designer component container before the base report.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code Generated by DevExpress
        /// <summary>
        /// Designer-created controls. Layout code moves and resizes many of them at runtime, so the
        /// designer positions are only starting values.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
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
        /// Holds the single bound detail row. Its cells bind to LinTotalStr, PriceStr, Qty,
        /// MenuItemNamePrint and RowNumber.
        /// </summary>
        private XRTable tblDetails;
        private XRTableRow rowDetail;
        private XRTableCell cellLineTotal;
        private XRTableCell cellPrice;
        private XRTableCell cellQty;
        private XRTableCell cellItemName;
        /// <summary>
        /// Bound to RowNumber with a summary that runs per page, so the count restarts on each
        /// page.
        /// </summary>
        private XRTableCell cellNo;
        private XRLabel lblCompanyName;
        private XRPictureBox picLogo;
        private XRLabel lblCompanyInfo;
        private XRLine headerLine;
        /// <summary>
        /// Its position and height give the starting y for stacking the optional header blocks.
        /// </summary>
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
        /// Must stay in ReportHeader. FixDesignLocations moves it there if it is found in the
        /// detail band.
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
        /// Its nine rows are hidden and shown through row weight. Its height is recomputed from the
        /// visible row count.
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
        private XRLabel lblPaymentSummary;
        /// <summary>
        /// Visibility is set from the notes text and decides whether the footer reserves its
        /// height.
        /// </summary>
        private XRPanel pnlNotes;
        private XRTable tblNotes;
        private XRTableRow rowNotes;
        private XRTableCell lblNotesValue;
        private XRTableCell lblNotesCaption;
        /// <summary>
        /// Account name block, shown only for postpaid or debt invoices with a real account name.
        /// </summary>
        private XRTable tblAccName;
        private XRTableRow xrTableRow1;
        private XRTableCell lblAccountNameValue;
        private XRTableCell lblAccountName;
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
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
            // 
            // TopMargin
            // 
            this.TopMargin.Dpi = 254F;
            this.TopMargin.HeightF = 12F;
            this.TopMargin.Name = "TopMargin";
            // 
            // BottomMargin
            // 
            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.bottomLine,
            this.lblWelcome,
            this.lblSystem,
            this.lblPrintDateCaption,
            this.xrPageInfoPrintDate});
            this.BottomMargin.Dpi = 254F;
            this.BottomMargin.HeightF = 238F;
            this.BottomMargin.Name = "BottomMargin";
            // 
            // bottomLine
            // 
            this.bottomLine.Dpi = 254F;
            this.bottomLine.LocationFloat = new DevExpress.Utils.PointFloat(7F, 0F);
            this.bottomLine.Name = "bottomLine";
            this.bottomLine.SizeF = new System.Drawing.SizeF(693F, 15F);
            // 
            // lblWelcome
            // 
            this.lblWelcome.Dpi = 254F;
            this.lblWelcome.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblWelcome.LocationFloat = new DevExpress.Utils.PointFloat(7F, 18F);
            this.lblWelcome.Multiline = true;
            this.lblWelcome.Name = "lblWelcome";
            this.lblWelcome.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.lblWelcome.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblWelcome.SizeF = new System.Drawing.SizeF(693F, 47F);
            this.lblWelcome.StylePriority.UseFont = false;
            this.lblWelcome.StylePriority.UseTextAlignment = false;
            this.lblWelcome.Text = "شكراً لكم ونتمنى لكم وجبة شهية ^___^";
            this.lblWelcome.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // lblSystem
            // 
            this.lblSystem.Dpi = 254F;
            this.lblSystem.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F);
            this.lblSystem.LocationFloat = new DevExpress.Utils.PointFloat(7F, 70F);
            this.lblSystem.Multiline = true;
            this.lblSystem.Name = "lblSystem";
            this.lblSystem.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.lblSystem.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblSystem.SizeF = new System.Drawing.SizeF(693F, 44F);
            this.lblSystem.StylePriority.UseFont = false;
            this.lblSystem.StylePriority.UseTextAlignment = false;
            this.lblSystem.Text = "تم الطباعة عبر نظام دقيق للمحاسبة والمطاعم";
            this.lblSystem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // lblPrintDateCaption
            // 
            this.lblPrintDateCaption.Dpi = 254F;
            this.lblPrintDateCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F);
            this.lblPrintDateCaption.LocationFloat = new DevExpress.Utils.PointFloat(422F, 125F);
            this.lblPrintDateCaption.Multiline = true;
            this.lblPrintDateCaption.Name = "lblPrintDateCaption";
            this.lblPrintDateCaption.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.lblPrintDateCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblPrintDateCaption.SizeF = new System.Drawing.SizeF(278F, 43F);
            this.lblPrintDateCaption.StylePriority.UseFont = false;
            this.lblPrintDateCaption.StylePriority.UseTextAlignment = false;
            this.lblPrintDateCaption.Text = "تاريخ الطباعة:";
            this.lblPrintDateCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrPageInfoPrintDate
            // 
            this.xrPageInfoPrintDate.Dpi = 254F;
            this.xrPageInfoPrintDate.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F);
            this.xrPageInfoPrintDate.LocationFloat = new DevExpress.Utils.PointFloat(7F, 125F);
            this.xrPageInfoPrintDate.Name = "xrPageInfoPrintDate";
            this.xrPageInfoPrintDate.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.xrPageInfoPrintDate.PageInfo = DevExpress.XtraPrinting.PageInfo.DateTime;
            this.xrPageInfoPrintDate.SizeF = new System.Drawing.SizeF(405F, 43F);
            this.xrPageInfoPrintDate.StylePriority.UseFont = false;
            this.xrPageInfoPrintDate.StylePriority.UseTextAlignment = false;
            this.xrPageInfoPrintDate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.xrPageInfoPrintDate.TextFormatString = "d/M/yyyy h:mm";
            // 
            // Detail
            // 
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.tblDetails});
            this.Detail.Dpi = 254F;
            this.Detail.HeightF = 36F;
            this.Detail.Name = "Detail";
            // 
            // tblDetails
            // 
            this.tblDetails.BorderColor = System.Drawing.Color.Gray;
            this.tblDetails.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.tblDetails.Dpi = 254F;
            this.tblDetails.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F);
            this.tblDetails.LocationFloat = new DevExpress.Utils.PointFloat(7F, 0F);
            this.tblDetails.Name = "tblDetails";
            this.tblDetails.Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 0, 0, 254F);
            this.tblDetails.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowDetail});
            this.tblDetails.SizeF = new System.Drawing.SizeF(693F, 36F);
            this.tblDetails.StylePriority.UseBorderColor = false;
            this.tblDetails.StylePriority.UseBorders = false;
            this.tblDetails.StylePriority.UseFont = false;
            this.tblDetails.StylePriority.UsePadding = false;
            this.tblDetails.StylePriority.UseTextAlignment = false;
            this.tblDetails.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // rowDetail
            // 
            this.rowDetail.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.cellLineTotal,
            this.cellPrice,
            this.cellQty,
            this.cellItemName,
            this.cellNo});
            this.rowDetail.Dpi = 254F;
            this.rowDetail.Name = "rowDetail";
            this.rowDetail.Weight = 1D;
            // 
            // cellLineTotal
            // 
            this.cellLineTotal.Dpi = 254F;
            this.cellLineTotal.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[LinTotalStr]")});
            this.cellLineTotal.Multiline = true;
            this.cellLineTotal.Name = "cellLineTotal";
            this.cellLineTotal.StylePriority.UseTextAlignment = false;
            this.cellLineTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.cellLineTotal.Weight = 1.08D;
            // 
            // cellPrice
            // 
            this.cellPrice.Dpi = 254F;
            this.cellPrice.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[PriceStr]")});
            this.cellPrice.Multiline = true;
            this.cellPrice.Name = "cellPrice";
            this.cellPrice.StylePriority.UseTextAlignment = false;
            this.cellPrice.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.cellPrice.Weight = 0.92D;
            // 
            // cellQty
            // 
            this.cellQty.Dpi = 254F;
            this.cellQty.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[Qty]")});
            this.cellQty.Multiline = true;
            this.cellQty.Name = "cellQty";
            this.cellQty.StylePriority.UseTextAlignment = false;
            this.cellQty.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.cellQty.Weight = 0.62D;
            // 
            // cellItemName
            // 
            this.cellItemName.Dpi = 254F;
            this.cellItemName.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[MenuItemNamePrint]")});
            this.cellItemName.Multiline = true;
            this.cellItemName.Name = "cellItemName";
            this.cellItemName.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 18, 0, 0, 254F);
            this.cellItemName.StylePriority.UsePadding = false;
            this.cellItemName.StylePriority.UseTextAlignment = false;
            this.cellItemName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.cellItemName.Weight = 2.42D;
            // 
            // cellNo
            // 
            this.cellNo.Dpi = 254F;
            this.cellNo.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[RowNumber]")});
            this.cellNo.Multiline = true;
            this.cellNo.Name = "cellNo";
            this.cellNo.StylePriority.UseTextAlignment = false;
            xrSummary1.Running = DevExpress.XtraReports.UI.SummaryRunning.Page;
            this.cellNo.Summary = xrSummary1;
            this.cellNo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.cellNo.Weight = 0.42D;
            // 
            // ReportHeader
            // 
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.tblAccName,
            this.lineBeforeDetails,
            this.lblCompanyName,
            this.picLogo,
            this.lblCompanyInfo,
            this.headerLine,
            this.tblMeta,
            this.tblTable,
            this.pnlDelivery,
            this.tblColumnsHeader});
            this.ReportHeader.Dpi = 254F;
            this.ReportHeader.HeightF = 714.0001F;
            this.ReportHeader.Name = "ReportHeader";
            // 
            // tblAccName
            // 
            this.tblAccName.Dpi = 254F;
            this.tblAccName.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.tblAccName.LocationFloat = new DevExpress.Utils.PointFloat(7F, 461F);
            this.tblAccName.Name = "tblAccName";
            this.tblAccName.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblAccName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblAccName.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow1});
            this.tblAccName.SizeF = new System.Drawing.SizeF(693F, 42F);
            this.tblAccName.StylePriority.UseFont = false;
            this.tblAccName.StylePriority.UsePadding = false;
            this.tblAccName.StylePriority.UseTextAlignment = false;
            this.tblAccName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.tblAccName.Visible = false;
            // 
            // xrTableRow1
            // 
            this.xrTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblAccountNameValue,
            this.lblAccountName});
            this.xrTableRow1.Dpi = 254F;
            this.xrTableRow1.Name = "xrTableRow1";
            this.xrTableRow1.Weight = 1D;
            // 
            // lblAccountNameValue
            // 
            this.lblAccountNameValue.Dpi = 254F;
            this.lblAccountNameValue.Multiline = true;
            this.lblAccountNameValue.Name = "lblAccountNameValue";
            this.lblAccountNameValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblAccountNameValue.Weight = 2.2327437143477185D;
            // 
            // lblAccountName
            // 
            this.lblAccountName.Dpi = 254F;
            this.lblAccountName.Multiline = true;
            this.lblAccountName.Name = "lblAccountName";
            this.lblAccountName.Text = "اسم الحساب";
            this.lblAccountName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblAccountName.Weight = 0.51725628565228131D;
            // 
            // lineBeforeDetails
            // 
            this.lineBeforeDetails.Dpi = 254F;
            this.lineBeforeDetails.LocationFloat = new DevExpress.Utils.PointFloat(7.0000172F, 668.0001F);
            this.lineBeforeDetails.Name = "lineBeforeDetails";
            this.lineBeforeDetails.SizeF = new System.Drawing.SizeF(693F, 5F);
            // 
            // lblCompanyName
            // 
            this.lblCompanyName.Dpi = 254F;
            this.lblCompanyName.Font = new DevExpress.Drawing.DXFont("Times New Roman", 13F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCompanyName.LocationFloat = new DevExpress.Utils.PointFloat(7F, 0F);
            this.lblCompanyName.Multiline = true;
            this.lblCompanyName.Name = "lblCompanyName";
            this.lblCompanyName.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.lblCompanyName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblCompanyName.SizeF = new System.Drawing.SizeF(693F, 58F);
            this.lblCompanyName.StylePriority.UseFont = false;
            this.lblCompanyName.StylePriority.UseTextAlignment = false;
            this.lblCompanyName.Text = "اسم المطعم / الشركة";
            this.lblCompanyName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // picLogo
            // 
            this.picLogo.Dpi = 254F;
            this.picLogo.LocationFloat = new DevExpress.Utils.PointFloat(220F, 64F);
            this.picLogo.Name = "picLogo";
            this.picLogo.SizeF = new System.Drawing.SizeF(260F, 120F);
            this.picLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // lblCompanyInfo
            // 
            this.lblCompanyInfo.Dpi = 254F;
            this.lblCompanyInfo.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F);
            this.lblCompanyInfo.LocationFloat = new DevExpress.Utils.PointFloat(7F, 190F);
            this.lblCompanyInfo.Multiline = true;
            this.lblCompanyInfo.Name = "lblCompanyInfo";
            this.lblCompanyInfo.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.lblCompanyInfo.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lblCompanyInfo.SizeF = new System.Drawing.SizeF(693F, 70F);
            this.lblCompanyInfo.StylePriority.UseFont = false;
            this.lblCompanyInfo.StylePriority.UseTextAlignment = false;
            this.lblCompanyInfo.Text = "السكن: \r\nالهاتف: ";
            this.lblCompanyInfo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // headerLine
            // 
            this.headerLine.Dpi = 254F;
            this.headerLine.LocationFloat = new DevExpress.Utils.PointFloat(7F, 265F);
            this.headerLine.Name = "headerLine";
            this.headerLine.SizeF = new System.Drawing.SizeF(693F, 16F);
            // 
            // tblMeta
            // 
            this.tblMeta.BorderColor = System.Drawing.Color.Gainsboro;
            this.tblMeta.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.tblMeta.Dpi = 254F;
            this.tblMeta.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F);
            this.tblMeta.LocationFloat = new DevExpress.Utils.PointFloat(7F, 288F);
            this.tblMeta.Name = "tblMeta";
            this.tblMeta.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblMeta.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblMeta.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowMeta1,
            this.rowMeta2,
            this.rowMeta3});
            this.tblMeta.SizeF = new System.Drawing.SizeF(693F, 126F);
            this.tblMeta.StylePriority.UseBorderColor = false;
            this.tblMeta.StylePriority.UseBorders = false;
            this.tblMeta.StylePriority.UseFont = false;
            this.tblMeta.StylePriority.UsePadding = false;
            this.tblMeta.StylePriority.UseTextAlignment = false;
            this.tblMeta.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // rowMeta1
            // 
            this.rowMeta1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblDateValue,
            this.lblDateCaption,
            this.lblInvoiceNoValue,
            this.lblInvoiceNoCaption});
            this.rowMeta1.Dpi = 254F;
            this.rowMeta1.Name = "rowMeta1";
            this.rowMeta1.Weight = 1D;
            // 
            // lblDateValue
            // 
            this.lblDateValue.Dpi = 254F;
            this.lblDateValue.Multiline = true;
            this.lblDateValue.Name = "lblDateValue";
            this.lblDateValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDateValue.Weight = 1.4268585326179626D;
            // 
            // lblDateCaption
            // 
            this.lblDateCaption.Dpi = 254F;
            this.lblDateCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDateCaption.Multiline = true;
            this.lblDateCaption.Name = "lblDateCaption";
            this.lblDateCaption.StylePriority.UseFont = false;
            this.lblDateCaption.Text = "التاريخ";
            this.lblDateCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDateCaption.Weight = 0.59451729305206766D;
            // 
            // lblInvoiceNoValue
            // 
            this.lblInvoiceNoValue.Dpi = 254F;
            this.lblInvoiceNoValue.Multiline = true;
            this.lblInvoiceNoValue.Name = "lblInvoiceNoValue";
            this.lblInvoiceNoValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblInvoiceNoValue.Weight = 1.2830848245772106D;
            // 
            // lblInvoiceNoCaption
            // 
            this.lblInvoiceNoCaption.Dpi = 254F;
            this.lblInvoiceNoCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblInvoiceNoCaption.Multiline = true;
            this.lblInvoiceNoCaption.Name = "lblInvoiceNoCaption";
            this.lblInvoiceNoCaption.StylePriority.UseFont = false;
            this.lblInvoiceNoCaption.Text = "رقم الفاتورة";
            this.lblInvoiceNoCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblInvoiceNoCaption.Weight = 0.76553934975275921D;
            // 
            // rowMeta2
            // 
            this.rowMeta2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblOrderTypeValue,
            this.lblOrderTypeCaption,
            this.lblOrderNoValue,
            this.lblOrderNoCaption});
            this.rowMeta2.Dpi = 254F;
            this.rowMeta2.Name = "rowMeta2";
            this.rowMeta2.Weight = 1D;
            // 
            // lblOrderTypeValue
            // 
            this.lblOrderTypeValue.Dpi = 254F;
            this.lblOrderTypeValue.Multiline = true;
            this.lblOrderTypeValue.Name = "lblOrderTypeValue";
            this.lblOrderTypeValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblOrderTypeValue.Weight = 1.4268585326179626D;
            // 
            // lblOrderTypeCaption
            // 
            this.lblOrderTypeCaption.Dpi = 254F;
            this.lblOrderTypeCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblOrderTypeCaption.Multiline = true;
            this.lblOrderTypeCaption.Name = "lblOrderTypeCaption";
            this.lblOrderTypeCaption.StylePriority.UseFont = false;
            this.lblOrderTypeCaption.Text = "نوع الطلب";
            this.lblOrderTypeCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblOrderTypeCaption.Weight = 0.59451729305206766D;
            // 
            // lblOrderNoValue
            // 
            this.lblOrderNoValue.Dpi = 254F;
            this.lblOrderNoValue.Multiline = true;
            this.lblOrderNoValue.Name = "lblOrderNoValue";
            this.lblOrderNoValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblOrderNoValue.Weight = 1.2830848245772106D;
            // 
            // lblOrderNoCaption
            // 
            this.lblOrderNoCaption.Dpi = 254F;
            this.lblOrderNoCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblOrderNoCaption.Multiline = true;
            this.lblOrderNoCaption.Name = "lblOrderNoCaption";
            this.lblOrderNoCaption.StylePriority.UseFont = false;
            this.lblOrderNoCaption.Text = "رقم الطلب / الجدول";
            this.lblOrderNoCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblOrderNoCaption.Weight = 0.76553934975275921D;
            // 
            // rowMeta3
            // 
            this.rowMeta3.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblCurrencyValue,
            this.lblCurrencyCaption,
            this.lblCashierValue,
            this.lblCashierCaption});
            this.rowMeta3.Dpi = 254F;
            this.rowMeta3.Name = "rowMeta3";
            this.rowMeta3.Weight = 1D;
            // 
            // lblCurrencyValue
            // 
            this.lblCurrencyValue.Dpi = 254F;
            this.lblCurrencyValue.Multiline = true;
            this.lblCurrencyValue.Name = "lblCurrencyValue";
            this.lblCurrencyValue.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 12, 0, 0, 254F);
            this.lblCurrencyValue.StylePriority.UsePadding = false;
            this.lblCurrencyValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblCurrencyValue.Weight = 1.4268588935004339D;
            // 
            // lblCurrencyCaption
            // 
            this.lblCurrencyCaption.Dpi = 254F;
            this.lblCurrencyCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCurrencyCaption.Multiline = true;
            this.lblCurrencyCaption.Name = "lblCurrencyCaption";
            this.lblCurrencyCaption.StylePriority.UseFont = false;
            this.lblCurrencyCaption.Text = "العملة";
            this.lblCurrencyCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblCurrencyCaption.Weight = 0.81206310453869044D;
            // 
            // lblCashierValue
            // 
            this.lblCashierValue.Dpi = 254F;
            this.lblCashierValue.Multiline = true;
            this.lblCashierValue.Name = "lblCashierValue";
            this.lblCashierValue.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 12, 0, 0, 254F);
            this.lblCashierValue.StylePriority.UsePadding = false;
            this.lblCashierValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblCashierValue.Weight = 1.0810780019608754D;
            // 
            // lblCashierCaption
            // 
            this.lblCashierCaption.Dpi = 254F;
            this.lblCashierCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblCashierCaption.Multiline = true;
            this.lblCashierCaption.Name = "lblCashierCaption";
            this.lblCashierCaption.StylePriority.UseFont = false;
            this.lblCashierCaption.Text = "الكاشير";
            this.lblCashierCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblCashierCaption.Weight = 0.75D;
            // 
            // tblTable
            // 
            this.tblTable.Dpi = 254F;
            this.tblTable.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.tblTable.LocationFloat = new DevExpress.Utils.PointFloat(7.0000172F, 416F);
            this.tblTable.Name = "tblTable";
            this.tblTable.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblTable.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblTable.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowTableNo});
            this.tblTable.SizeF = new System.Drawing.SizeF(693F, 42F);
            this.tblTable.StylePriority.UseFont = false;
            this.tblTable.StylePriority.UsePadding = false;
            this.tblTable.StylePriority.UseTextAlignment = false;
            this.tblTable.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.tblTable.Visible = false;
            // 
            // rowTableNo
            // 
            this.rowTableNo.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblTableNoValue,
            this.lblTableNoCaption});
            this.rowTableNo.Dpi = 254F;
            this.rowTableNo.Name = "rowTableNo";
            this.rowTableNo.Weight = 1D;
            // 
            // lblTableNoValue
            // 
            this.lblTableNoValue.Dpi = 254F;
            this.lblTableNoValue.Multiline = true;
            this.lblTableNoValue.Name = "lblTableNoValue";
            this.lblTableNoValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblTableNoValue.Weight = 2.2327437143477185D;
            // 
            // lblTableNoCaption
            // 
            this.lblTableNoCaption.Dpi = 254F;
            this.lblTableNoCaption.Multiline = true;
            this.lblTableNoCaption.Name = "lblTableNoCaption";
            this.lblTableNoCaption.Text = "رقم الطاولة";
            this.lblTableNoCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblTableNoCaption.Weight = 0.51725628565228131D;
            // 
            // pnlDelivery
            // 
            this.pnlDelivery.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.pnlDelivery.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.tblDelivery});
            this.pnlDelivery.Dpi = 254F;
            this.pnlDelivery.LocationFloat = new DevExpress.Utils.PointFloat(7F, 507F);
            this.pnlDelivery.Name = "pnlDelivery";
            this.pnlDelivery.SizeF = new System.Drawing.SizeF(693F, 158F);
            this.pnlDelivery.StylePriority.UseBorders = false;
            this.pnlDelivery.Visible = false;
            // 
            // tblDelivery
            // 
            this.tblDelivery.BorderColor = System.Drawing.Color.Gainsboro;
            this.tblDelivery.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.tblDelivery.Dpi = 254F;
            this.tblDelivery.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F);
            this.tblDelivery.LocationFloat = new DevExpress.Utils.PointFloat(0F, 3.051758E-05F);
            this.tblDelivery.Name = "tblDelivery";
            this.tblDelivery.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblDelivery.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblDelivery.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowDeliveryTitle,
            this.rowDeliveryAccount,
            this.rowDeliveryPhone,
            this.rowDeliveryAddress});
            this.tblDelivery.SizeF = new System.Drawing.SizeF(693F, 158F);
            this.tblDelivery.StylePriority.UseBorderColor = false;
            this.tblDelivery.StylePriority.UseBorders = false;
            this.tblDelivery.StylePriority.UseFont = false;
            this.tblDelivery.StylePriority.UsePadding = false;
            this.tblDelivery.StylePriority.UseTextAlignment = false;
            this.tblDelivery.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // rowDeliveryTitle
            // 
            this.rowDeliveryTitle.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblDeliveryTitle});
            this.rowDeliveryTitle.Dpi = 254F;
            this.rowDeliveryTitle.Name = "rowDeliveryTitle";
            this.rowDeliveryTitle.Weight = 0.78D;
            // 
            // lblDeliveryTitle
            // 
            this.lblDeliveryTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.lblDeliveryTitle.Dpi = 254F;
            this.lblDeliveryTitle.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDeliveryTitle.Multiline = true;
            this.lblDeliveryTitle.Name = "lblDeliveryTitle";
            this.lblDeliveryTitle.StylePriority.UseBackColor = false;
            this.lblDeliveryTitle.StylePriority.UseFont = false;
            this.lblDeliveryTitle.Text = "معلومات التوصيل";
            this.lblDeliveryTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.lblDeliveryTitle.Weight = 1D;
            // 
            // rowDeliveryAccount
            // 
            this.rowDeliveryAccount.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblDeliveryAccountValue,
            this.lblDeliveryAccountCaption});
            this.rowDeliveryAccount.Dpi = 254F;
            this.rowDeliveryAccount.Name = "rowDeliveryAccount";
            this.rowDeliveryAccount.Weight = 1D;
            // 
            // lblDeliveryAccountValue
            // 
            this.lblDeliveryAccountValue.Dpi = 254F;
            this.lblDeliveryAccountValue.Multiline = true;
            this.lblDeliveryAccountValue.Name = "lblDeliveryAccountValue";
            this.lblDeliveryAccountValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDeliveryAccountValue.Weight = 2D;
            // 
            // lblDeliveryAccountCaption
            // 
            this.lblDeliveryAccountCaption.Dpi = 254F;
            this.lblDeliveryAccountCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDeliveryAccountCaption.Multiline = true;
            this.lblDeliveryAccountCaption.Name = "lblDeliveryAccountCaption";
            this.lblDeliveryAccountCaption.StylePriority.UseFont = false;
            this.lblDeliveryAccountCaption.Text = "اسم الديلفري";
            this.lblDeliveryAccountCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDeliveryAccountCaption.Weight = 0.58D;
            // 
            // rowDeliveryPhone
            // 
            this.rowDeliveryPhone.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblDeliveryPhoneValue,
            this.lblDeliveryPhoneCaption});
            this.rowDeliveryPhone.Dpi = 254F;
            this.rowDeliveryPhone.Name = "rowDeliveryPhone";
            this.rowDeliveryPhone.Weight = 1D;
            // 
            // lblDeliveryPhoneValue
            // 
            this.lblDeliveryPhoneValue.Dpi = 254F;
            this.lblDeliveryPhoneValue.Multiline = true;
            this.lblDeliveryPhoneValue.Name = "lblDeliveryPhoneValue";
            this.lblDeliveryPhoneValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDeliveryPhoneValue.Weight = 2D;
            // 
            // lblDeliveryPhoneCaption
            // 
            this.lblDeliveryPhoneCaption.Dpi = 254F;
            this.lblDeliveryPhoneCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDeliveryPhoneCaption.Multiline = true;
            this.lblDeliveryPhoneCaption.Name = "lblDeliveryPhoneCaption";
            this.lblDeliveryPhoneCaption.StylePriority.UseFont = false;
            this.lblDeliveryPhoneCaption.Text = "الهاتف";
            this.lblDeliveryPhoneCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDeliveryPhoneCaption.Weight = 0.58D;
            // 
            // rowDeliveryAddress
            // 
            this.rowDeliveryAddress.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblDeliveryAddressValue,
            this.lblDeliveryAddressCaption});
            this.rowDeliveryAddress.Dpi = 254F;
            this.rowDeliveryAddress.Name = "rowDeliveryAddress";
            this.rowDeliveryAddress.Weight = 1D;
            // 
            // lblDeliveryAddressValue
            // 
            this.lblDeliveryAddressValue.Dpi = 254F;
            this.lblDeliveryAddressValue.Multiline = true;
            this.lblDeliveryAddressValue.Name = "lblDeliveryAddressValue";
            this.lblDeliveryAddressValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDeliveryAddressValue.Weight = 2D;
            // 
            // lblDeliveryAddressCaption
            // 
            this.lblDeliveryAddressCaption.Dpi = 254F;
            this.lblDeliveryAddressCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDeliveryAddressCaption.Multiline = true;
            this.lblDeliveryAddressCaption.Name = "lblDeliveryAddressCaption";
            this.lblDeliveryAddressCaption.StylePriority.UseFont = false;
            this.lblDeliveryAddressCaption.Text = "العنوان";
            this.lblDeliveryAddressCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDeliveryAddressCaption.Weight = 0.58D;
            // 
            // tblColumnsHeader
            // 
            this.tblColumnsHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(20)))), ((int)(((byte)(20)))), ((int)(((byte)(20)))));
            this.tblColumnsHeader.BorderColor = System.Drawing.Color.Black;
            this.tblColumnsHeader.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.tblColumnsHeader.Dpi = 254F;
            this.tblColumnsHeader.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.tblColumnsHeader.ForeColor = System.Drawing.Color.White;
            this.tblColumnsHeader.LocationFloat = new DevExpress.Utils.PointFloat(7.0000172F, 676.0001F);
            this.tblColumnsHeader.Name = "tblColumnsHeader";
            this.tblColumnsHeader.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblColumnsHeader.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowColumnsHeader});
            this.tblColumnsHeader.SizeF = new System.Drawing.SizeF(693F, 38F);
            this.tblColumnsHeader.StylePriority.UseBackColor = false;
            this.tblColumnsHeader.StylePriority.UseBorderColor = false;
            this.tblColumnsHeader.StylePriority.UseBorders = false;
            this.tblColumnsHeader.StylePriority.UseFont = false;
            this.tblColumnsHeader.StylePriority.UseForeColor = false;
            this.tblColumnsHeader.StylePriority.UsePadding = false;
            this.tblColumnsHeader.StylePriority.UseTextAlignment = false;
            this.tblColumnsHeader.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // rowColumnsHeader
            // 
            this.rowColumnsHeader.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.hTotal,
            this.hPrice,
            this.hQty,
            this.hItem,
            this.hNo});
            this.rowColumnsHeader.Dpi = 254F;
            this.rowColumnsHeader.Name = "rowColumnsHeader";
            this.rowColumnsHeader.Weight = 1D;
            // 
            // hTotal
            // 
            this.hTotal.Dpi = 254F;
            this.hTotal.Multiline = true;
            this.hTotal.Name = "hTotal";
            this.hTotal.Text = "الإجمالي";
            this.hTotal.Weight = 1.08D;
            // 
            // hPrice
            // 
            this.hPrice.Dpi = 254F;
            this.hPrice.Multiline = true;
            this.hPrice.Name = "hPrice";
            this.hPrice.Text = "السعر";
            this.hPrice.Weight = 0.92D;
            // 
            // hQty
            // 
            this.hQty.Dpi = 254F;
            this.hQty.Multiline = true;
            this.hQty.Name = "hQty";
            this.hQty.Text = "الكمية";
            this.hQty.Weight = 0.62D;
            // 
            // hItem
            // 
            this.hItem.Dpi = 254F;
            this.hItem.Multiline = true;
            this.hItem.Name = "hItem";
            this.hItem.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 18, 0, 0, 254F);
            this.hItem.StylePriority.UsePadding = false;
            this.hItem.StylePriority.UseTextAlignment = false;
            this.hItem.Text = "الصنف";
            this.hItem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.hItem.Weight = 2.42D;
            // 
            // hNo
            // 
            this.hNo.Dpi = 254F;
            this.hNo.Multiline = true;
            this.hNo.Name = "hNo";
            this.hNo.Text = "–X–";
            this.hNo.Weight = 0.42D;
            // 
            // ReportFooter
            // 
            this.ReportFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.footerLine,
            this.tblTotals,
            this.lblPaymentSummary,
            this.pnlNotes});
            this.ReportFooter.Dpi = 254F;
            this.ReportFooter.HeightF = 533.1873F;
            this.ReportFooter.Name = "ReportFooter";
            // 
            // footerLine
            // 
            this.footerLine.Dpi = 254F;
            this.footerLine.LocationFloat = new DevExpress.Utils.PointFloat(7F, 5F);
            this.footerLine.Name = "footerLine";
            this.footerLine.SizeF = new System.Drawing.SizeF(693F, 18F);
            // 
            // tblTotals
            // 
            this.tblTotals.Dpi = 254F;
            this.tblTotals.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F);
            this.tblTotals.LocationFloat = new DevExpress.Utils.PointFloat(6.999997F, 27.99999F);
            this.tblTotals.Name = "tblTotals";
            this.tblTotals.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblTotals.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblTotals.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowTotal,
            this.rowDiscount,
            this.rowTax,
            this.rowExpenses,
            this.rowAdditions,
            this.rowNet,
            this.rowPaid,
            this.rowRemaining,
            this.rowChange});
            this.tblTotals.SizeF = new System.Drawing.SizeF(693F, 339.7708F);
            this.tblTotals.StylePriority.UseFont = false;
            this.tblTotals.StylePriority.UsePadding = false;
            this.tblTotals.StylePriority.UseTextAlignment = false;
            this.tblTotals.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // rowTotal
            // 
            this.rowTotal.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblTotalValue,
            this.lblTotalCaption});
            this.rowTotal.Dpi = 254F;
            this.rowTotal.Name = "rowTotal";
            this.rowTotal.Weight = 1D;
            // 
            // lblTotalValue
            // 
            this.lblTotalValue.Dpi = 254F;
            this.lblTotalValue.Multiline = true;
            this.lblTotalValue.Name = "lblTotalValue";
            this.lblTotalValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblTotalValue.Weight = 1.95D;
            // 
            // lblTotalCaption
            // 
            this.lblTotalCaption.Dpi = 254F;
            this.lblTotalCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblTotalCaption.Multiline = true;
            this.lblTotalCaption.Name = "lblTotalCaption";
            this.lblTotalCaption.StylePriority.UseFont = false;
            this.lblTotalCaption.Text = "الإجمالي Revenue";
            this.lblTotalCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblTotalCaption.Weight = 0.75D;
            // 
            // rowDiscount
            // 
            this.rowDiscount.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblDiscountValue,
            this.lblDiscountCaption});
            this.rowDiscount.Dpi = 254F;
            this.rowDiscount.Name = "rowDiscount";
            this.rowDiscount.Weight = 1D;
            // 
            // lblDiscountValue
            // 
            this.lblDiscountValue.Dpi = 254F;
            this.lblDiscountValue.Multiline = true;
            this.lblDiscountValue.Name = "lblDiscountValue";
            this.lblDiscountValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblDiscountValue.Weight = 1.95D;
            // 
            // lblDiscountCaption
            // 
            this.lblDiscountCaption.Dpi = 254F;
            this.lblDiscountCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblDiscountCaption.Multiline = true;
            this.lblDiscountCaption.Name = "lblDiscountCaption";
            this.lblDiscountCaption.StylePriority.UseFont = false;
            this.lblDiscountCaption.Text = "الخصم Discount";
            this.lblDiscountCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblDiscountCaption.Weight = 0.75D;
            // 
            // rowTax
            // 
            this.rowTax.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblTaxValue,
            this.lblTaxCaption});
            this.rowTax.Dpi = 254F;
            this.rowTax.Name = "rowTax";
            this.rowTax.Weight = 1D;
            // 
            // lblTaxValue
            // 
            this.lblTaxValue.Dpi = 254F;
            this.lblTaxValue.Multiline = true;
            this.lblTaxValue.Name = "lblTaxValue";
            this.lblTaxValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblTaxValue.Weight = 1.95D;
            // 
            // lblTaxCaption
            // 
            this.lblTaxCaption.Dpi = 254F;
            this.lblTaxCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblTaxCaption.Multiline = true;
            this.lblTaxCaption.Name = "lblTaxCaption";
            this.lblTaxCaption.StylePriority.UseFont = false;
            this.lblTaxCaption.Text = "الضريبة Tax";
            this.lblTaxCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblTaxCaption.Weight = 0.75D;
            // 
            // rowExpenses
            // 
            this.rowExpenses.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblExpensesValue,
            this.lblExpensesCaption});
            this.rowExpenses.Dpi = 254F;
            this.rowExpenses.Name = "rowExpenses";
            this.rowExpenses.Weight = 1D;
            // 
            // lblExpensesValue
            // 
            this.lblExpensesValue.Dpi = 254F;
            this.lblExpensesValue.Multiline = true;
            this.lblExpensesValue.Name = "lblExpensesValue";
            this.lblExpensesValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblExpensesValue.Weight = 1.95D;
            // 
            // lblExpensesCaption
            // 
            this.lblExpensesCaption.Dpi = 254F;
            this.lblExpensesCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblExpensesCaption.Multiline = true;
            this.lblExpensesCaption.Name = "lblExpensesCaption";
            this.lblExpensesCaption.StylePriority.UseFont = false;
            this.lblExpensesCaption.Text = "المصروفات Expenses";
            this.lblExpensesCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblExpensesCaption.Weight = 0.75D;
            // 
            // rowAdditions
            // 
            this.rowAdditions.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblAdditionsValue,
            this.lblAdditionsCaption});
            this.rowAdditions.Dpi = 254F;
            this.rowAdditions.Name = "rowAdditions";
            this.rowAdditions.Weight = 1D;
            // 
            // lblAdditionsValue
            // 
            this.lblAdditionsValue.Dpi = 254F;
            this.lblAdditionsValue.Multiline = true;
            this.lblAdditionsValue.Name = "lblAdditionsValue";
            this.lblAdditionsValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblAdditionsValue.Weight = 1.95D;
            // 
            // lblAdditionsCaption
            // 
            this.lblAdditionsCaption.Dpi = 254F;
            this.lblAdditionsCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblAdditionsCaption.Multiline = true;
            this.lblAdditionsCaption.Name = "lblAdditionsCaption";
            this.lblAdditionsCaption.StylePriority.UseFont = false;
            this.lblAdditionsCaption.Text = "الإضافات Add-ons";
            this.lblAdditionsCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblAdditionsCaption.Weight = 0.75D;
            // 
            // rowNet
            // 
            this.rowNet.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblNetValue,
            this.lblNetCaption});
            this.rowNet.Dpi = 254F;
            this.rowNet.Name = "rowNet";
            this.rowNet.Weight = 1D;
            // 
            // lblNetValue
            // 
            this.lblNetValue.Dpi = 254F;
            this.lblNetValue.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblNetValue.Multiline = true;
            this.lblNetValue.Name = "lblNetValue";
            this.lblNetValue.StylePriority.UseFont = false;
            this.lblNetValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblNetValue.Weight = 1.95D;
            // 
            // lblNetCaption
            // 
            this.lblNetCaption.Dpi = 254F;
            this.lblNetCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblNetCaption.Multiline = true;
            this.lblNetCaption.Name = "lblNetCaption";
            this.lblNetCaption.StylePriority.UseFont = false;
            this.lblNetCaption.Text = "الصافي Net";
            this.lblNetCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblNetCaption.Weight = 0.75D;
            // 
            // rowPaid
            // 
            this.rowPaid.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblPaidValue,
            this.lblPaidCaption});
            this.rowPaid.Dpi = 254F;
            this.rowPaid.Name = "rowPaid";
            this.rowPaid.Weight = 1D;
            // 
            // lblPaidValue
            // 
            this.lblPaidValue.Dpi = 254F;
            this.lblPaidValue.Multiline = true;
            this.lblPaidValue.Name = "lblPaidValue";
            this.lblPaidValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblPaidValue.Weight = 1.95D;
            // 
            // lblPaidCaption
            // 
            this.lblPaidCaption.Dpi = 254F;
            this.lblPaidCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblPaidCaption.Multiline = true;
            this.lblPaidCaption.Name = "lblPaidCaption";
            this.lblPaidCaption.StylePriority.UseFont = false;
            this.lblPaidCaption.Text = "المدفوع Paid";
            this.lblPaidCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblPaidCaption.Weight = 0.75D;
            // 
            // rowRemaining
            // 
            this.rowRemaining.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblRemainingValue,
            this.lblRemainingCaption});
            this.rowRemaining.Dpi = 254F;
            this.rowRemaining.Name = "rowRemaining";
            this.rowRemaining.Weight = 1D;
            // 
            // lblRemainingValue
            // 
            this.lblRemainingValue.Dpi = 254F;
            this.lblRemainingValue.Multiline = true;
            this.lblRemainingValue.Name = "lblRemainingValue";
            this.lblRemainingValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblRemainingValue.Weight = 1.95D;
            // 
            // lblRemainingCaption
            // 
            this.lblRemainingCaption.Dpi = 254F;
            this.lblRemainingCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblRemainingCaption.Multiline = true;
            this.lblRemainingCaption.Name = "lblRemainingCaption";
            this.lblRemainingCaption.StylePriority.UseFont = false;
            this.lblRemainingCaption.Text = "المتبقي Remaining";
            this.lblRemainingCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblRemainingCaption.Weight = 0.75D;
            // 
            // rowChange
            // 
            this.rowChange.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblChangeValue,
            this.lblChangeCaption});
            this.rowChange.Dpi = 254F;
            this.rowChange.Name = "rowChange";
            this.rowChange.Weight = 1D;
            // 
            // lblChangeValue
            // 
            this.lblChangeValue.Dpi = 254F;
            this.lblChangeValue.Multiline = true;
            this.lblChangeValue.Name = "lblChangeValue";
            this.lblChangeValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblChangeValue.Weight = 1.95D;
            // 
            // lblChangeCaption
            // 
            this.lblChangeCaption.Dpi = 254F;
            this.lblChangeCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8.5F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblChangeCaption.Multiline = true;
            this.lblChangeCaption.Name = "lblChangeCaption";
            this.lblChangeCaption.StylePriority.UseFont = false;
            this.lblChangeCaption.Text = "الباقي Change";
            this.lblChangeCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblChangeCaption.Weight = 0.75D;
            // 
            // lblPaymentSummary
            // 
            this.lblPaymentSummary.Dpi = 254F;
            this.lblPaymentSummary.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F);
            this.lblPaymentSummary.LocationFloat = new DevExpress.Utils.PointFloat(7F, 383.1873F);
            this.lblPaymentSummary.Multiline = true;
            this.lblPaymentSummary.Name = "lblPaymentSummary";
            this.lblPaymentSummary.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 0, 0, 254F);
            this.lblPaymentSummary.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.lblPaymentSummary.SizeF = new System.Drawing.SizeF(693F, 54F);
            this.lblPaymentSummary.StylePriority.UseFont = false;
            this.lblPaymentSummary.StylePriority.UseTextAlignment = false;
            this.lblPaymentSummary.Text = "طريقة الدفع / Payment Method: —";
            this.lblPaymentSummary.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // pnlNotes
            // 
            this.pnlNotes.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.tblNotes});
            this.pnlNotes.Dpi = 254F;
            this.pnlNotes.LocationFloat = new DevExpress.Utils.PointFloat(7F, 442.1873F);
            this.pnlNotes.Name = "pnlNotes";
            this.pnlNotes.SizeF = new System.Drawing.SizeF(693F, 65F);
            // 
            // tblNotes
            // 
            this.tblNotes.Dpi = 254F;
            this.tblNotes.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F);
            this.tblNotes.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.tblNotes.Name = "tblNotes";
            this.tblNotes.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 254F);
            this.tblNotes.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.tblNotes.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.rowNotes});
            this.tblNotes.SizeF = new System.Drawing.SizeF(693F, 65F);
            this.tblNotes.StylePriority.UseFont = false;
            this.tblNotes.StylePriority.UsePadding = false;
            this.tblNotes.StylePriority.UseTextAlignment = false;
            this.tblNotes.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // rowNotes
            // 
            this.rowNotes.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.lblNotesValue,
            this.lblNotesCaption});
            this.rowNotes.Dpi = 254F;
            this.rowNotes.Name = "rowNotes";
            this.rowNotes.Weight = 1D;
            // 
            // lblNotesValue
            // 
            this.lblNotesValue.Dpi = 254F;
            this.lblNotesValue.Multiline = true;
            this.lblNotesValue.Name = "lblNotesValue";
            this.lblNotesValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.lblNotesValue.Weight = 2D;
            // 
            // lblNotesCaption
            // 
            this.lblNotesCaption.Dpi = 254F;
            this.lblNotesCaption.Font = new DevExpress.Drawing.DXFont("Times New Roman", 8F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lblNotesCaption.Multiline = true;
            this.lblNotesCaption.Name = "lblNotesCaption";
            this.lblNotesCaption.StylePriority.UseFont = false;
            this.lblNotesCaption.Text = "ملاحظات";
            this.lblNotesCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.lblNotesCaption.Weight = 0.58D;
            // 
            // RptRestaurantInvoice80mmProfessionalEnglish
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.Detail,
            this.ReportHeader,
            this.ReportFooter});
            this.BorderColor = System.Drawing.Color.DarkGray;
            this.Dpi = 254F;
            this.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9F);
            this.Margins = new DevExpress.Drawing.DXMargins(34F, 13F, 12F, 238F);
            this.PageHeight = 1422;
            this.PageWidth = 790;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            this.PrinterName = "";
            this.ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;
            this.RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;
            this.RollPaper = true;
            this.ShowPrintMarginsWarning = false;
            this.SnapGridSize = 25F;
            this.Version = "24.2";
            xrWatermark1.Id = "Preview";
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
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

        #endregion
 
    }
}
