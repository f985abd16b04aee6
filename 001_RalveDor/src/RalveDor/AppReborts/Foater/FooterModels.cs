/*
 * Modern invoice footer settings: the invoice kind, a per-field totals mode and the totals fields.
 * All number implicitly from 0, so Sale, Auto and Subtotal are the defaults.
 */
namespace RalveDor.AppReborts.Foater
{
    public enum ModernInvoiceKind
    {
        Sale,
        ServiceSale,
        Quotation,
        Restaurant,
        Purchase,
        ConsumablePurchase,
        PurchaseOrder,
        SaleReturn,
        PurchaseReturn,
        OpeningStock,
        StockIssue  
    }
    public enum ModernTotalsMode
    {
        Auto,
        Show,
        Hide
    }

    public enum ModernTotalsField
    {
        Subtotal,
        Discount,
        Expenses,
        Additions,
        Tax,
        Withholding,
        GrandTotal,
        Paid,
        Remaining
    }
}
