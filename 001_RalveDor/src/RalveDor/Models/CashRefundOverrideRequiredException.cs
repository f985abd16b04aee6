/*
 * Exception that carries the origin invoice's ID and code, the refund amount and the cash-drawer
 * amount paid on that invoice.
 */
using System;

namespace RalveDor.Models
{
    /// <summary>
    /// يُرمى عندما يتطلب صرف مرتجع نقدي من الصندوق موافقة صريحة من المستخدم.
    /// </summary>
    public sealed class CashRefundOverrideRequiredException : InvalidOperationException
    {
        /// <summary>
        /// Private setters mean these values are set only in the constructor.
        /// </summary>
        public int OriginInvoiceID { get; private set; }
        public string OriginInvoiceCode { get; private set; }
        public decimal RefundAmount { get; private set; }
        public decimal CashDrawerPaidOnOrigin { get; private set; }

        public CashRefundOverrideRequiredException(
            string message,
            int originInvoiceId,
            string originInvoiceCode,
            decimal refundAmount,
            decimal cashDrawerPaidOnOrigin)
            : base(message)
        {
            OriginInvoiceID = originInvoiceId;
            // A null invoice code is stored as an empty string, so this property never returns
            // null.
            OriginInvoiceCode = originInvoiceCode ?? string.Empty;
            RefundAmount = refundAmount;
            CashDrawerPaidOnOrigin = cashDrawerPaidOnOrigin;
            // Each instance is passed to DaqiqErrorHandling.MarkUserFacing only after all
            // properties are set.
            DaqiqErrorHandling.MarkUserFacing(this);
        }
    }
}
