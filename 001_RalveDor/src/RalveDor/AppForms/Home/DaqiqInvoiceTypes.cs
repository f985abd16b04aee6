namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class DaqiqInvoiceTypes
    {
        public const string Damaged = nameof(Damaged);
        public const string NoOffer = nameof(NoOffer);
        public const string Purchase = nameof(Purchase);
        public const string PurchaseOffer = nameof(PurchaseOffer);
        public const string PurchaseReturn = nameof(PurchaseReturn);
        public const string SaleOffer = nameof(SaleOffer);
        public const string Sales = nameof(Sales);
        public const string SalesReturn = nameof(SalesReturn);
        public const string Service = nameof(Service);
    }
}
