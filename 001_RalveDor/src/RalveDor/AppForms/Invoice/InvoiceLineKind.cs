/*
 * How an invoice line is treated; NormalStock is 0 and so the default kind.
 */
namespace RalveDor.AppForms.Invoice
{
    public enum InvoiceLineKind
    {
        NormalStock = 0,
        ExpiryStock = 1,
        Bundle = 2,
        Recipe = 3,
        Service = 4,
        ConsumablePurchase = 5,
        RawMaterial = 6,
        OperationalOnly = 7
    }
}
