/*
 * Holds the order context of an invoice: the sale mode, the daily order number, the business day,
 * the table, and customer and telephony details. The table number and the table display text are
 * kept in step with each other: setting one changes or clears the other. The remaining properties
 * derive yes-or-no answers from the sale mode.
 */
using System;
using System.Globalization;

namespace RalveDor.AppForms.Invoice
{
    public sealed class InvoiceOrderContextData
    {
        public InvoiceSaleMode SaleMode { get; set; }
        public int? DailyOrderNo { get; set; }
        public bool PreserveExactOrderNo { get; set; }
        public DateTime? BusinessDay { get; set; }

        private int _tableNo;
        private string _tableDisplay = string.Empty;

        public int TableNo
        {
            get => _tableNo;
            set
            {
                // Negative values are treated as 0.
                int normalizedValue = value >= 0 ? value : 0;

                // Zero clears both the number and the display text, so the table is removed
                // entirely.
                if (normalizedValue <= 0)
                {
                    _tableNo = 0;
                    _tableDisplay = string.Empty;
                    return;
                }

                // Keeps custom display text only when the same number is set again. For example,
                // with display "A5" and number 5, setting 5 keeps "A5", but setting 7 replaces it
                // with "7".
                bool preserveDisplayText = !string.IsNullOrWhiteSpace(_tableDisplay)
                                           && normalizedValue == _tableNo;

                _tableNo = normalizedValue;

                if (!preserveDisplayText)
                {
                    _tableDisplay = normalizedValue.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        public string TableDisplay
        {
            // Falls back to the number when no text is stored and trims the stored text. For
            // example, number 4 with no text gives "4".
            get => string.IsNullOrWhiteSpace(_tableDisplay)
                ? (_tableNo > 0 ? _tableNo.ToString(CultureInfo.InvariantCulture) : string.Empty)
                : _tableDisplay.Trim();
            set
            {
                string normalizedValue = (value ?? string.Empty).Trim();
                // The localized placeholder counts as "no table" and is stored as empty.
                if (normalizedValue == Localization2.UiStrings.RP())
                {
                    normalizedValue = string.Empty;
                }

                _tableDisplay = normalizedValue;

                if (string.IsNullOrEmpty(normalizedValue))
                {
                    _tableNo = 0;
                    return;
                }

                // An exact positive integer, such as "12", sets the number directly. A value such
                // as "-3" fails the positive check and goes on to the digit scan, which gives 3.
                if (int.TryParse(normalizedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int exactNumber)
                    && exactNumber > 0)
                {
                    _tableNo = exactNumber;
                    return;
                }

                // Collects every digit in order, so "T-12" gives 12 and "B2-3" gives 23.
                var digits = new System.Text.StringBuilder();
                foreach (char ch in normalizedValue)
                {
                    if (char.IsDigit(ch))
                    {
                        digits.Append(ch);
                    }
                }

                // If there are no digits, the result is 0, or the value overflows int, the
                // previous number stays as it was while the display text changes. For example,
                // "Terrace" keeps the old number.
                if (digits.Length > 0
                    && int.TryParse(digits.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedNo)
                    && parsedNo > 0)
                {
                    _tableNo = parsedNo;
                }
            }
        }
        /// <summary>
        /// False when the display is blank or equals the placeholder.
        /// </summary>
        public bool HasTable => !string.IsNullOrWhiteSpace(TableDisplay) && TableDisplay != Localization2.UiStrings.RP();
        public string CustomerName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string OrderNotes { get; set; } = string.Empty;
        public long? TelephonyCallID { get; set; }
        public string TelephonyCallerNumber { get; set; } = string.Empty;
        /// <summary>
        /// True for both Delivery and TakeAway.
        /// </summary>
        public bool IsDeliveryLike => SaleMode == InvoiceSaleMode.Delivery || SaleMode == InvoiceSaleMode.TakeAway;
        public bool IsHall => SaleMode == InvoiceSaleMode.Hall;
        public bool IsQuotationLike => SaleMode == InvoiceSaleMode.Quotation;
        public bool IsPurchaseOrderLike => SaleMode == InvoiceSaleMode.PurchaseOrder;
        public bool IsSpecialDocumentMode => IsQuotationLike || IsPurchaseOrderLike;
        /// <summary>
        /// Hall, TakeAway and Delivery always need a daily number. Normal needs one only when the
        /// print-center check reports Normal as an effective restaurant sale mode.
        /// </summary>
        public bool NeedsDailyOrderNo =>
            SaleMode == InvoiceSaleMode.Hall
            || SaleMode == InvoiceSaleMode.TakeAway
            || SaleMode == InvoiceSaleMode.Delivery
            || (SaleMode == InvoiceSaleMode.Normal
                && RalveDor.Models.MelroliaPrintCenterService.IsEffectiveRestaurantSaleMode(
                    (int)InvoiceSaleMode.Normal));
    }
}
