/*
 * Fills an 80 mm roll-paper invoice from a print context and a DataTable of line items, then
 * stacks its optional sections vertically so hidden blocks leave no gap. BindData drives the flow.
 * InitializeDocumentTotals resolves tax, expenses and additions into fields. ApplyCompanyHeader,
 * ApplyInvoiceContext and ApplyFooter then set texts and decide visibility. NormalizeDetails
 * reshapes the rows into the ITEM_NAME, QTY, PRICE and TOTAL columns the detail cells bind to, and
 * LayoutReportSections positions the header. The layout methods read back the Visible, HeightF and
 * row Weight values the Apply methods set, so those must run first. The BeforePrint handlers
 * repeat the layout during rendering using the stored context.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Globalization;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;

namespace RalveDor.AppReports.Report
{
    public partial class RptRestaurantInvoice80mmProfessionalTurkish
    {
        /// <summary>
        /// Runs from the constructor before any context exists, so it seeds the header from
        /// application settings alone; ApplyCompanyHeader later overwrites these texts with context
        /// values when present.
        /// </summary>
        private void EnsureDynamicLogoSource()
        {
            if (lblCompanyName != null)
                lblCompanyName.Text = global::App.AppSettings2.Default?.ComName ?? string.Empty;

            // Contact info appears only when the appearance profile's ShowContactInfo flag is set;
            // otherwise the label is emptied rather than hidden.
            if (lblCompanyInfo != null)
                lblCompanyInfo.Text = RalveDor.Classes.MelroliaInvoicePrintAppearanceStore.Load().ShowContactInfo
                    ? BuildAccountSummary(global::App.AppSettings2.Default?.ComAddress, global::App.AppSettings2.Default?.ComPhone)
                    : string.Empty;

            if (lblCashierValue != null)
                lblCashierValue.Text = global::App.AppSettings2.Default?.CurrUserFullName ?? string.Empty;

            if (picLogo != null)
            {
                picLogo.Image = RalveDor.Classes.MelroliaCompanyIdentity.Logo();
                // The picture box is shown only when an image was actually returned, so a missing
                // logo leaves no empty frame.
                picLogo.Visible = picLogo.Image != null;
            }
        }

        /// <summary>
        /// Dereferences m directly, so callers must pass a non-null context. BindData substitutes
        /// an empty context for null, and the header BeforePrint handler checks _lastContext before
        /// calling.
        /// </summary>
        private void ApplyCompanyHeader(RestInvoicePrintContext m)
        {
            // Normalize returns the first non-blank argument, so a context company name wins over
            // the settings value.
            lblCompanyName.Text = Normalize(m.CompanyName, global::App.AppSettings2.Default?.ComName ?? string.Empty);
            lblCompanyInfo.Text = RalveDor.Classes.MelroliaInvoicePrintAppearanceStore.Load().ShowContactInfo
                ? BuildAccountSummary(Normalize(m.CompanyAddress, global::App.AppSettings2.Default?.ComAddress ?? string.Empty), Normalize(m.CompanyPhone, global::App.AppSettings2.Default?.ComPhone ?? string.Empty))
                : string.Empty;
            // Visibility is computed before the image is replaced, so a logo loaded earlier by
            // EnsureDynamicLogoSource keeps the box visible when the context carries none.
            picLogo.Visible = m.CompanyLogo != null || picLogo.Image != null;
            if (m.CompanyLogo != null) picLogo.Image = m.CompanyLogo;

            lblInvoiceNoValue.Text = GetInvoiceCode(m);
            // The printed date is the moment of binding, not a date taken from the context,
            // formatted with the ar-IQ culture.
            lblDateValue.Text = DateTime.Now.ToString("yyyy-MM-dd hh:mm tt", ArIqCulture);
            lblOrderNoValue.Text = GetOrderNo(m);
            lblOrderTypeValue.Text = GetOrderTypeText(m);
            // Falls back from the context cashier to the logged-in user's full name, then to an em
            // dash.
            lblCashierValue.Text = Normalize(m.CashierName, global::App.AppSettings2.Default?.CurrUserFullName ?? string.Empty, "—");
            lblCurrencyValue.Text = GetCurrencyText(m);

            bool hasAccountData = HasAccountData(m);
            SetRowVisibility(pnlDelivery, hasAccountData, OptionalDeliveryHeightF);
            // The inner table is shrunk along with its panel so a hidden delivery block
            // contributes zero height when LayoutOptionalControlAt stacks the header.
            if (tblDelivery != null) tblDelivery.SizeF = new System.Drawing.SizeF(ReportWidthF, hasAccountData ? OptionalDeliveryHeightF : 0F);

            lblDeliveryTitle.Text = GetAccountTitle(m);
            lblDeliveryAccountValue.Text = GetCustomerName(m);
            lblDeliveryPhoneValue.Text = GetCustomerPhone(m);
            lblDeliveryAddressValue.Text = GetCustomerAddress(m);

            // The table-number row needs both a dine-in order and a table number that is non-blank
            // and not the excluded placeholder value checked in HasVisibleTableNo.
            bool hasTableNo = HasDineInData(m) && HasVisibleTableNo(m);
            SetRowVisibility(tblTable, hasTableNo, OptionalCompactRowHeightF);
            lblTableNoValue.Text = hasTableNo ? m.TableNo.Trim() : string.Empty;

            string accountName = GetOperationalAccountName(m);
            // The account row is shown only for non-cash-like account names on unpaid or partly
            // paid invoices; see ShouldShowAccountNameRow.
            bool showAccountName = ShouldShowAccountNameRow(m, accountName);
            SetRowVisibility(tblAccName, showAccountName, OptionalCompactRowHeightF);
            lblAccountNameValue.Text = showAccountName ? accountName : string.Empty;
        }

        /// <summary>
        /// Derives the footer amounts once and writes the summary rows. Example: Net 0, Total
        /// 10,000, Discount 1,000 gives net 9,000. With 10,000 paid, remaining is 0 and change is
        /// 1,000, so the change row becomes visible.
        /// </summary>
        private void ApplyInvoiceContext(RestInvoicePrintContext context)
        {
            decimal netForSummary = GetInvoiceNet(context);
            decimal paidForSummary = GetPaidAmount(context);
            decimal remainingForSummary = GetRemainingAmount(context, netForSummary, paidForSummary);
            decimal changeForSummary = paidForSummary > netForSummary
                ? paidForSummary - netForSummary
                : 0m;

            var profile = RalveDor.Classes.MelroliaInvoicePrintAppearanceStore.Load();
            lblTotalValue.Text = FormatMoney(context.Total);

            SetSummaryRow(rowTotal, lblTotalValue, lblTotalCaption, true, "الإجمالي", FormatMoney(context.Total));
            // Discount, tax, expenses and additions rows need both their appearance-profile flag
            // and a non-zero amount. Tax, expenses and additions come from the fields
            // InitializeDocumentTotals filled, so that method must run first.
            SetSummaryRow(rowDiscount, lblDiscountValue, lblDiscountCaption, profile.ShowInvoiceDiscount && context.Discount != 0, "الخصم", FormatMoney(context.Discount));
            SetSummaryRow(rowTax, lblTaxValue, lblTaxCaption, profile.ShowTax && _taxDocument != 0, "الضريبة", FormatMoney(_taxDocument));
            SetSummaryRow(rowExpenses, lblExpensesValue, lblExpensesCaption, profile.ShowExpenses && _expensesDocument != 0, "المصروفات", FormatMoney(_expensesDocument));
            SetSummaryRow(rowAdditions, lblAdditionsValue, lblAdditionsCaption, profile.ShowExtra && _additionsDocument != 0, "الاضافات", FormatMoney(_additionsDocument));
            // Net, paid and remaining rows are always shown, even when their amount is zero.
            SetSummaryRow(rowNet, lblNetValue, lblNetCaption, true, "الصافي", FormatMoney(netForSummary));
            SetSummaryRow(rowPaid, lblPaidValue, lblPaidCaption, true, "المدفوع", FormatMoney(paidForSummary));
            SetSummaryRow(rowRemaining, lblRemainingValue, lblRemainingCaption, true, "المتبقي", FormatMoney(remainingForSummary));
            SetSummaryRow(rowChange, lblChangeValue, lblChangeCaption, changeForSummary > 0, "الباقي", FormatMoney(changeForSummary));

            lblPaymentSummary.Text = GetPaymentSummaryText(context);
            // Must follow the SetSummaryRow calls because the footer height is computed from the
            // row weights they set.
            LayoutFooterSections();
        }

        /// <summary>
        /// The notes panel is visible only for non-blank notes. The system footer line depends on
        /// the profile's ShowMelroliaFooter flag and is emptied rather than hidden when the flag is
        /// off.
        /// </summary>
        private void ApplyFooter(RestInvoicePrintContext context)
        {
            string notes = Normalize(context.Notes, string.Empty);
            pnlNotes.Visible = !string.IsNullOrWhiteSpace(notes);
            lblNotesValue.Text = notes;
            lblWelcome.Text = "🤖 🖲 مرحبًا بكم في مطعمنا!";
            lblSystem.Text = RalveDor.Classes.MelroliaInvoicePrintAppearanceStore.Load().ShowMelroliaFooter ? "Melrolia System • Professional Restaurant Edition" : string.Empty;
            LayoutFooterSections();
        }

        /// <summary>
        /// Accepts a null context, since the BeforePrint handler passes _lastContext as is. Stacks
        /// the optional blocks below tblMeta, then the separator line and column header, and sizes
        /// the header band to end at the last control. Example: tblMeta at 288 with height 126
        /// gives y = 418. With only the table-number row visible (42 + 4 gap), y = 464. The line
        /// sits at 464 (y = 466), the column header at 466 (y = 504), and the band height is 504.
        /// </summary>
        private void LayoutReportSections(RestInvoicePrintContext context)
        {
            EnsureDefaultWidths();
            EnsureHeaderWidthsMatchData();

            // Visibility is re-derived first because LayoutOptionalControlAt decides spacing from
            // each control's Visible and HeightF.
            ApplyOptionalHeaderLayout(context);

            float y = tblMeta.LocationFloat.Y + tblMeta.HeightF + SectionGapF;
            LayoutOptionalControlAt(tblTable, ref y, SectionGapF);
            LayoutOptionalControlAt(tblAccName, ref y, SectionGapF);
            // The delivery panel uses a 6-unit gap after it instead of SectionGapF.
            LayoutOptionalControlAt(pnlDelivery, ref y, 6F);

            if (lineBeforeDetails != null)
            {
                lineBeforeDetails.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, y);
                lineBeforeDetails.SizeF = new System.Drawing.SizeF(ReportWidthF, HeaderSeparatorHeightF);
                y += HeaderSeparatorHeightF;
            }

            if (tblColumnsHeader != null)
            {
                tblColumnsHeader.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, y);
                tblColumnsHeader.SizeF = new System.Drawing.SizeF(ReportWidthF, ColumnsHeaderHeightF);
                y += tblColumnsHeader.HeightF;
            }

            // HeaderToDetailsGapF is zero, so the first detail row starts directly under the
            // column header.
            if (ReportHeader != null) ReportHeader.HeightF = y + HeaderToDetailsGapF;
            if (Detail != null) Detail.HeightF = DetailRowHeightF;
            if (tblDetails != null)
            {
                tblDetails.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, 0F);
                tblDetails.SizeF = new System.Drawing.SizeF(ReportWidthF, DetailRowHeightF);
            }
        }

        /// <summary>
        /// Repeats the visibility decisions of ApplyCompanyHeader without touching texts, so layout
        /// can run during printing. Each check tolerates a null context and then hides the block.
        /// </summary>
        private void ApplyOptionalHeaderLayout(RestInvoicePrintContext context)
        {
            bool hasAccountData = HasAccountData(context);
            SetRowVisibility(pnlDelivery, hasAccountData, OptionalDeliveryHeightF);
            if (tblDelivery != null) tblDelivery.SizeF = new System.Drawing.SizeF(ReportWidthF, hasAccountData ? OptionalDeliveryHeightF : 0F);

            bool hasTableNo = HasDineInData(context) && HasVisibleTableNo(context);
            SetRowVisibility(tblTable, hasTableNo, OptionalCompactRowHeightF);

            string accountName = GetOperationalAccountName(context);
            bool showAccountName = context != null && ShouldShowAccountNameRow(context, accountName);
            SetRowVisibility(tblAccName, showAccountName, OptionalCompactRowHeightF);
        }

        /// <summary>
        /// Hidden controls keep their Y position but get zero height, which LayoutOptionalControlAt
        /// treats as taking no space. Every call also forces the shared left offset and full width.
        /// </summary>
        private static void SetRowVisibility(DevExpress.XtraReports.UI.XRControl control, bool visible, float heightF)
        {
            if (control == null) return;
            float actualHeight = visible ? heightF : 0F;
            control.Visible = visible;
            control.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, control.LocationFloat.Y);
            control.SizeF = new System.Drawing.SizeF(ReportWidthF, actualHeight);
        }

        /// <summary>
        /// Places the control at y in all cases. Only a visible control with positive height
        /// advances y, by its height plus the gap, so hidden blocks add neither height nor gap.
        /// </summary>
        private static void LayoutOptionalControlAt(DevExpress.XtraReports.UI.XRControl control, ref float y, float visibleGapF)
        {
            if (control == null) return;

            control.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, y);

            if (!control.Visible || control.HeightF <= 0F)
            {
                control.SizeF = new System.Drawing.SizeF(ReportWidthF, 0F);
                return;
            }

            control.SizeF = new System.Drawing.SizeF(ReportWidthF, control.HeightF);
            y += control.HeightF + visibleGapF;
        }

        /// <summary>
        /// For each amount, context properties are tried by name first, then the details table's
        /// extended properties under the same names. The first non-zero result wins, so a zero in
        /// the context lets the table value through.
        /// </summary>
        private void InitializeDocumentTotals(DataTable details, RestInvoicePrintContext context)
        {
            _taxDocument = FirstNonZero(
                GetContextDecimal(context, "ContextTaxAmount", "TaxAmount", "VatAmount", "TotalTax", "Vat", "Tax"),
                GetTableDecimal(details, "ContextTaxAmount", "TaxAmount", "VatAmount", "TotalTax", "Vat", "Tax"));

            _expensesDocument = FirstNonZero(
                GetContextDecimal(context, "ContextExpensesAmount", "ExpensesAmount", "ExpenseTotal", "TotalExpense", "Expense"),
                GetTableDecimal(details, "ContextExpensesAmount", "ExpensesAmount", "ExpenseTotal", "TotalExpense", "Expense"));

            _additionsDocument = FirstNonZero(
                GetContextDecimal(context, "ContextAdditionsAmount", "AdditionsAmount", "ExtraAmount", "AdditionsTotal", "Additions", "Extra"),
                GetTableDecimal(details, "ContextAdditionsAmount", "AdditionsAmount", "ExtraAmount", "AdditionsTotal", "Additions", "Extra"));
        }

        /// <summary>
        /// Returns the first non-zero value, negative included. It returns 0
        /// when every value is zero or the array is null.
        /// </summary>
        private static decimal FirstNonZero(params decimal[] values)
        {
            if (values != null)
            {
                foreach (decimal value in values)
                {
                    if (value != 0m)
                        return value;
                }
            }
            return 0m;
        }

        /// <summary>
        /// Returns false for null, DBNull and bool, and for non-finite or out-of-range doubles.
        /// Strings are parsed with the invariant culture and NumberStyles.Any, so "1,250.50" reads
        /// as 1250.50 and "12,5" as 125.
        /// </summary>
        private static bool TryConvertDecimal(object raw, out decimal result)
        {
            result = 0m;
            if (raw == null || raw == DBNull.Value) return false;

            if (raw is decimal) { result = (decimal)raw; return true; }
            if (raw is bool) return false;

            string s = raw as string;
            if (s != null)
                return decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result);

            if (raw is double)
            {
                double d = (double)raw;
                // The range check keeps the double-to-decimal cast from throwing when the value
                // exceeds decimal's range.
                if (double.IsNaN(d) || double.IsInfinity(d) || d > (double)decimal.MaxValue || d < (double)decimal.MinValue) return false;
                result = (decimal)d;
                return true;
            }

            if (raw is float)
            {
                float f = (float)raw;
                if (float.IsNaN(f) || float.IsInfinity(f)) return false;
                result = (decimal)f;
                return true;
            }

            // Integral types up to long convert exactly through Convert.ToDecimal.
            if (raw is byte || raw is sbyte || raw is short || raw is ushort || raw is int || raw is uint || raw is long)
            {
                result = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                return true;
            }

            if (raw is ulong)
            {
                ulong u = (ulong)raw;
                result = (decimal)u;
                return true;
            }

            // Any other type is converted through its invariant string form and parsed like a
            // string.
            return decimal.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Looks up public properties on the context's runtime type in the given order. Missing or
        /// write-only properties, getters that throw, unconvertible values and zeros are all
        /// skipped so the next name is tried.
        /// </summary>
        private static decimal GetContextDecimal(RestInvoicePrintContext context, params string[] propertyNames)
        {
            if (context == null || propertyNames == null) return 0m;

            foreach (string name in propertyNames)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var prop = context.GetType().GetProperty(name);
                if (prop == null || !prop.CanRead) continue;

                object raw;
                try { raw = prop.GetValue(context, null); }
                catch (System.Reflection.TargetInvocationException) { continue; }

                decimal parsed;
                if (TryConvertDecimal(raw, out parsed) && parsed != 0) return parsed;
            }
            return 0m;
        }

        /// <summary>
        /// Reads the table's ExtendedProperties collection, not its columns or rows, using the same
        /// first-non-zero rule as GetContextDecimal.
        /// </summary>
        private static decimal GetTableDecimal(DataTable table, params string[] names)
        {
            if (table == null || names == null || table.ExtendedProperties == null) return 0m;

            foreach (string name in names)
            {
                decimal parsed;
                if (!string.IsNullOrWhiteSpace(name)
                    && table.ExtendedProperties.Contains(name)
                    && TryConvertDecimal(table.ExtendedProperties[name], out parsed)
                    && parsed != 0)
                    return parsed;
            }
            return 0m;
        }

        /// <summary>
        /// Rows are never removed. A hidden row gets weight 0.0001 and empty texts, which shrinks
        /// it to almost nothing within the table and lets IsRowVisible recognise it later.
        /// </summary>
        private static void SetSummaryRow(DevExpress.XtraReports.UI.XRTableRow row, DevExpress.XtraReports.UI.XRTableCell valueCell, DevExpress.XtraReports.UI.XRTableCell captionCell, bool visible, string caption, string value)
        {
            if (row == null) return;
            row.Weight = visible ? 1 : 0.0001;

            if (valueCell != null) valueCell.Text = visible ? value : string.Empty;
            if (captionCell != null) captionCell.Text = visible ? caption : string.Empty;
        }

        private static bool IsRowVisible(DevExpress.XtraReports.UI.XRTableRow row)
        {
            // The 0.5 threshold separates the weight 1 of shown rows from the 0.0001 of hidden
            // ones.
            return row != null && row.Weight > 0.5;
        }

        /// <summary>
        /// Sizes the totals table to 38 units per visible row, then stacks the payment summary and
        /// notes below it. Example: five visible rows give 190, so totals start at 28 and y = 224.
        /// The summary sits at 224 (y = 284), the visible notes at 284 (y = 355), and the footer
        /// height is 367.
        /// </summary>
        private void LayoutFooterSections()
        {
            float y = FooterTopF;

            int visibleSummaryRows = 0;
            if (IsRowVisible(rowTotal)) visibleSummaryRows++;
            if (IsRowVisible(rowDiscount)) visibleSummaryRows++;
            if (IsRowVisible(rowTax)) visibleSummaryRows++;
            if (IsRowVisible(rowExpenses)) visibleSummaryRows++;
            if (IsRowVisible(rowAdditions)) visibleSummaryRows++;
            if (IsRowVisible(rowNet)) visibleSummaryRows++;
            if (IsRowVisible(rowPaid)) visibleSummaryRows++;
            if (IsRowVisible(rowRemaining)) visibleSummaryRows++;
            if (IsRowVisible(rowChange)) visibleSummaryRows++;
            // Keeps at least one row's height so the totals table never collapses to zero.
            if (visibleSummaryRows <= 0) visibleSummaryRows = 1;

            if (tblTotals != null)
            {
                tblTotals.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, y);
                tblTotals.SizeF = new System.Drawing.SizeF(ReportWidthF, visibleSummaryRows * TotalRowHeightF);
                y += tblTotals.HeightF + FooterGapF;
            }

            if (lblPaymentSummary != null)
            {
                lblPaymentSummary.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, y);
                lblPaymentSummary.SizeF = new System.Drawing.SizeF(ReportWidthF, PaymentSummaryHeightF);
                y += PaymentSummaryHeightF + 6F;
            }

            if (pnlNotes != null)
            {
                // A hidden notes panel is still moved to y but given zero height, so it adds
                // nothing to the footer.
                if (pnlNotes.Visible)
                {
                    pnlNotes.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, y);
                    pnlNotes.SizeF = new System.Drawing.SizeF(ReportWidthF, NotesPanelHeightF);
                    y += NotesPanelHeightF + 6F;
                }
                else
                {
                    pnlNotes.LocationFloat = new DevExpress.Utils.PointFloat(ReportLeftF, y);
                    pnlNotes.SizeF = new System.Drawing.SizeF(ReportWidthF, 0F);
                }
            }

            if (ReportFooter != null)
            {
                ReportFooter.HeightF = y + FooterBottomPaddingF;
            }
        }

        /// <summary>
        /// Every column of the result is a string holding preformatted text, so the detail cells
        /// print exactly what is built here.
        /// </summary>
        private static DataTable NormalizeDetails(DataTable details)
        {
            details = RalveDor.AppForms.Invoice.InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(details);

            DataTable normalized = new DataTable("DT_INVOICE_PRINT_ROWS");
            normalized.Columns.Add("ITEM_NAME", typeof(string));
            normalized.Columns.Add("QTY", typeof(string));
            normalized.Columns.Add("PRICE", typeof(string));
            normalized.Columns.Add("TOTAL", typeof(string));

            // Returns the empty table with its columns so the cell bindings still resolve when
            // there are no items.
            if (details == null || details.Rows.Count == 0) return normalized;

            foreach (DataRow row in details.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;

                // Column names are tried in priority order, the first non-blank value wins, and a
                // fixed caption is used when none is found.
                string itemName = FirstStringFromRow(row,
                    "ADD_ITM_UI_DET_ITM_NAME",
                    "ADD_ITM_UI_ITM_NAME",
                    "ADD_ITM_ITM_NAME_OR",
                    "CODE_NAME_AR",
                    "ITM_NAME_OR",
                    "ITEM_NAME", "ITEM_NAME_AR");
                if (string.IsNullOrWhiteSpace(itemName)) itemName = "الصنف";

                decimal qty = FirstDecimalFromRow(row,
                    "ADD_ITM_UI_QTY_UI",
                    "QTY");
                decimal unitPrice = FirstDecimalFromRow(row,
                    "ADD_ITM_UI_PRICE_UI",
                    "ADD_ITM_UI_BAS_PRCH_UI",
                    "PRICE");
                decimal line = FirstDecimalFromRow(row,
                    "ADD_ITM_UI_NET_UI",
                    "TOTAL");
                if (unitPrice == 0m && qty != 0m && line != 0m) unitPrice = line / qty;
                if (line == 0m) line = qty * unitPrice;

                // The QTY column is also in this text list, so its text is used as printed
                // quantity when the first unit column is absent or blank. FormatSmartQty is used
                // only when no column yields text.
                string unit = FirstStringFromRow(row,
                    "ADD_ITM_UI_GET_UNIT_NO_BY_UNT_ITM_NAME_OR",
                    "QTY",
                    "ADD_ITM_UI_UNIT");
                if (string.IsNullOrWhiteSpace(unit)) unit = FormatSmartQty(qty);

                // Money is rounded to whole units by FormatMoney, so 2500.75 prints as "2,501".
                normalized.Rows.Add(itemName.Trim(), unit, FormatMoney(unitPrice), FormatMoney(line));
            }

            return normalized;
        }

        /// <summary>
        /// Joins address and phone on two lines. A lone phone still gets its caption prefix, a lone
        /// address is returned bare, and two blanks give an empty string.
        /// </summary>
        private static string BuildAccountSummary(string primary, string secondary)
        {
            primary = Normalize(primary);
            secondary = Normalize(secondary);
            if (string.IsNullOrWhiteSpace(primary) && string.IsNullOrWhiteSpace(secondary)) return string.Empty;
            if (string.IsNullOrWhiteSpace(secondary)) return primary;
            if (string.IsNullOrWhiteSpace(primary)) return "الهاتف: " + secondary;
            return primary + Environment.NewLine + "الهاتف: " + secondary;
        }

        private static string GetCurrencyText(RestInvoicePrintContext m)
        {
            // The currency symbol is preferred over the currency name, with an em dash when both
            // are blank.
            string text = Normalize(m?.InvoiceCurrencySymbol, m?.InvoiceCurrencyName, string.Empty);
            if (!string.IsNullOrWhiteSpace(text)) return text;
            return "—";
        }

        private static bool HasTakeAwayData(RestInvoicePrintContext m)
        {
            // True for the TakeAway sale mode or when either order-type name contains the
            // take-away keyword, compared case-insensitively as a substring.
            return m != null && (m.SaleMode == InvoiceSaleMode.TakeAway
                || Contains(m.OrderTypeNameAr, "سفري")
                || Contains(m.OrderTypeNameTr, "سفري"));
        }

        private static bool HasCustomerData(RestInvoicePrintContext m)
        {
            // Only the Order-prefixed customer fields count here; account or customer-record
            // fields alone do not make this true.
            return !string.IsNullOrWhiteSpace(m?.OrderCustomerName)
                || !string.IsNullOrWhiteSpace(m?.OrderCustomerPhone)
                || !string.IsNullOrWhiteSpace(m?.OrderCustomerAddress);
        }

        private static bool HasDeliveryData(RestInvoicePrintContext m)
        {
            return m != null && (m.SaleMode == InvoiceSaleMode.Delivery
                || Contains(m.OrderTypeNameAr, "توصيل")
                || Contains(m.OrderTypeNameTr, "تسليم للمنزل"));
        }

        private static bool HasDineInData(RestInvoicePrintContext m)
        {
            return m != null && (m.SaleMode == InvoiceSaleMode.Hall
                || Contains(m.OrderTypeNameAr, "صالة")
                || Contains(m.OrderTypeNameTr, "قاعة"));
        }

        /// <summary>
        /// Checks in a fixed order: unpaid wins over partial, partial over the split listing, and
        /// cash is the fallback. Example: splits Cash 5,000 and Card 3,000 with nothing remaining
        /// print "الدفع: نقدي: 5,000 + Card: 3,000".
        /// </summary>
        private string GetPaymentSummaryText(RestInvoicePrintContext m)
        {
            if (m == null) return "كاش";

            decimal netForSummary = GetInvoiceNet(m);
            decimal paidForSummary = GetPaidAmount(m);
            decimal remainingForSummary = GetRemainingAmount(m, netForSummary, paidForSummary);

            if (ShouldShowUnpaidPaymentSummary(m, paidForSummary, remainingForSummary))
                return "بانتظار التحصيل — غير مخالصة";

            if (ShouldShowPartialPaymentSummary(m, paidForSummary, remainingForSummary))
                return "مدفوع جزئيًا — المتبقي " + FormatMoney(remainingForSummary);

            if (m.PaymentSplits == null || m.PaymentSplits.Count == 0)
                return "كاش";

            // Only splits with a positive amount are listed, and a split with a blank method is
            // labelled as cash.
            var parts = m.PaymentSplits
                .Where(x => x != null && x.Amount > 0m)
                .Select(x => PaymentMethodArabicText(Normalize(x.PayMethod, "نقدي")) + ": " + FormatMoney(x.Amount));

            string paymentSummary = string.Join(" + ", parts);
            // Falls back to the cash text when every split was filtered out.
            return string.IsNullOrWhiteSpace(paymentSummary) ? "كاش" : "الدفع: " + paymentSummary;
        }

        private static string PaymentMethodArabicText(string method)
        {
            if (string.IsNullOrWhiteSpace(method)) return "نقدي";

            method = method.Trim();
            // The Contains checks are ordinal and case-sensitive, while the Equals checks ignore
            // case. Any method not matched here is returned unchanged.
            if (method.Contains("كاش") || method.Equals("Cash", StringComparison.OrdinalIgnoreCase) || method.Equals("نقدي", StringComparison.OrdinalIgnoreCase))
                return "نقدي";

            if (method.Contains("اكو") || method.Equals("Aqo", StringComparison.OrdinalIgnoreCase))
                return "تحويل مصرفي";

            if (method.Contains("credit") || method.Contains("unpaid") || method.Equals("CUSTOMER_BALANCE", StringComparison.OrdinalIgnoreCase))
                return "آجل";

            return method;
        }

        private static string GetOperationalAccountName(RestInvoicePrintContext context)
        {
            return Normalize(context?.AccountName, string.Empty);
        }

        private bool ShouldShowAccountNameRow(RestInvoicePrintContext context, string accountName)
        {
            // Blank or cash-like names never show a row, whatever the payment state.
            if (string.IsNullOrWhiteSpace(accountName) || IsCashLikePaymentMethod(accountName)) return false;

            decimal net = GetInvoiceNet(context);
            decimal paid = GetPaidAmount(context);
            decimal remaining = GetRemainingAmount(context, net, paid);

            if (ShouldShowUnpaidPaymentSummary(context, paid, remaining)) return true;
            if (ShouldShowPartialPaymentSummary(context, paid, remaining)) return true;

            return false;
        }

        private bool ShouldShowUnpaidPaymentSummary(RestInvoicePrintContext context, decimal paid, decimal remaining)
        {
            string kind = GetPaymentKindSignal(context);
            // Credit or deferred keywords in any split mark the invoice unpaid regardless of
            // amounts. Otherwise it counts as unpaid only when something remains and nothing was
            // paid.
            if (Contains(kind, "credit") || Contains(kind, "unpaid") || Contains(kind, "CUSTOMER_BALANCE") || Contains(kind, "آجل"))
                return true;

            return remaining > 0m && paid <= 0m;
        }

        private bool ShouldShowPartialPaymentSummary(RestInvoicePrintContext context, decimal paid, decimal remaining)
        {
            string kind = GetPaymentKindSignal(context);
            // Partial keywords still need some money paid or remaining. Callers test the unpaid
            // case first, so this only decides invoices that did not qualify as unpaid.
            if (Contains(kind, "partial") || Contains(kind, "جزئي") || Contains(kind, "دفعة جزئية"))
                return paid > 0m || remaining > 0m;

            return remaining > 0m && paid > 0m;
        }

        private string GetPaymentKindSignal(RestInvoicePrintContext context)
        {
            if (context?.PaymentSplits == null || context.PaymentSplits.Count == 0) return string.Empty;
            // Each split contributes only its first non-blank of PayMethod, MethodKind and
            // SettlementStatus, so a status is not seen when a method is set. Parts are joined
            // with spaces for the keyword checks.
            return string.Join(" ", context.PaymentSplits
                .Where(x => x != null)
                .Select(x => Normalize(x.PayMethod, x.MethodKind, x.SettlementStatus, string.Empty))
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        private static bool IsCashLikePaymentMethod(string value)
        {
            value = Normalize(value, string.Empty);
            // A blank value counts as cash-like. Other values must match one entry of the fixed
            // list exactly, ignoring case.
            if (string.IsNullOrWhiteSpace(value)) return true;

            return string.Equals(value, "كاش", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "زبون نقدي", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Card", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Cox", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "وصل", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Cash", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "فيزا / ماستر", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "نقدي", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "EqualSplit", StringComparison.OrdinalIgnoreCase);
        }

        private static decimal GetInvoiceNet(RestInvoicePrintContext m)
        {
            if (m == null) return 0m;
            // A positive context Net is used as is. Otherwise it is total minus discount, clamped
            // at zero: Total 12,000 with Discount 15,000 gives 0.
            return m.Net > 0m ? m.Net : Math.Max(0m, m.Total - m.Discount);
        }

        private static decimal GetPaidAmount(RestInvoicePrintContext m)
        {
            if (m == null) return 0m;
            // A positive context Paid takes precedence; otherwise the positive split amounts are
            // summed.
            if (m.Paid > 0m) return m.Paid;
            if (m.PaymentSplits == null || m.PaymentSplits.Count == 0) return 0m;
            return m.PaymentSplits.Where(x => x != null && x.Amount > 0m).Sum(x => x.Amount);
        }

        private static decimal GetRemainingAmount(RestInvoicePrintContext m, decimal net, decimal paid)
        {
            if (m == null) return 0m;
            // A positive context Remaining takes precedence. Otherwise net 9,000 with paid 4,000
            // gives 5,000, and overpayment gives 0.
            if (m.Remaining > 0m) return m.Remaining;
            if (paid < net) return Math.Max(0m, net - paid);

            return 0m;
        }

        private static decimal FirstDecimalFromRow(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null || row.RowState == DataRowState.Deleted) return 0m;
            foreach (string column in columns)
            {
                if (string.IsNullOrWhiteSpace(column) || !row.Table.Columns.Contains(column)) continue;
                decimal value;
                // Zero counts as missing, so a zero in an earlier column lets a later column
                // supply the value.
                if (TryConvertDecimal(row[column], out value) && value != 0m) return value;
            }
            return 0m;
        }

        private static string FirstStringFromRow(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null || row.RowState == DataRowState.Deleted) return string.Empty;
            foreach (string column in columns)
            {
                if (string.IsNullOrWhiteSpace(column) || !row.Table.Columns.Contains(column)) continue;
                object raw = row[column];
                if (raw == null || raw == DBNull.Value) continue;
                // Convert.ToString uses the current culture, so numeric values come out in its
                // format before trimming.
                string text = Convert.ToString(raw);
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-blank argument trimmed. Callers pass a trailing fallback such as
        /// an em dash or string.Empty to control what an all-blank input yields.
        /// </summary>
        private static string Normalize(params string[] values)
        {
            if (values == null) return string.Empty;
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Formats with no decimals and comma grouping in the invariant culture, so 1234567.4
        /// prints as "1,234,567".
        /// </summary>
        private static string FormatMoney(decimal value) { return value.ToString("N0", CultureInfo.InvariantCulture); }

        private static string FormatSmartQty(decimal value)
        {
            return RalveDor.AppForms.Invoice.InvoicePrintableItemNormalizer.FormatSmartQty(value);
        }
    }
}
