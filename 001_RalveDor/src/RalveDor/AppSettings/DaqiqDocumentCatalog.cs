namespace RalveDor.AppSettings
{
    /// <summary>Document keys of the print bindings: each is its own name (the stored keys are not in the repo).</summary>
    public static class DaqiqDocumentCatalog
    {
        public const string SalesInvoice = nameof(SalesInvoice);
        public const string POS = nameof(POS);
    }
}
