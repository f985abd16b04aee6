/*
 * Plain data holder for a sale mode, a service-sale flag and order context, all settable.
 */
namespace RalveDor.AppForms.Invoice
{
    public sealed class InvoiceSaleModeDialogResult
    {
        public InvoiceSaleMode SaleMode { get; set; }
        public bool IsServiceSale { get; set; }
        /// <summary>
        /// Starts non-null, so callers can read or fill it without creating one first.
        /// </summary>
        public InvoiceOrderContextData Context { get; set; } = new InvoiceOrderContextData();
    }


}
