namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class RalveDorickActionTokens
    {
        public const string CustomPrefix = nameof(CustomPrefix);
        public const string Customer = nameof(Customer);
        public const string Invoice = nameof(Invoice);
        public const string Product = nameof(Product);
        public const string ProductGroup = nameof(ProductGroup);
        public const string ReturnInvoice = nameof(ReturnInvoice);
        public const string Supplier = nameof(Supplier);
    }
}
