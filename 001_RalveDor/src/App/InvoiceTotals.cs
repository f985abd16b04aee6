/*
 * Immutable result of MelroliaInvoiceLegacyReportBinder.ComputeTotals, holding five invoice
 * amounts that are set once in the constructor and read through getters only.
 */
namespace App
{
    internal sealed class InvoiceTotals
    {
        public InvoiceTotals(decimal total, decimal discount, decimal net, decimal grand, decimal remaining)
        {
            Total = total; Discount = discount; Net = net; Grand = grand; Remaining = remaining;
        }
        public decimal Total { get; }
        public decimal Discount { get; }
        public decimal Net { get; }
        public decimal Grand { get; }
        public decimal Remaining { get; }
    }
}
