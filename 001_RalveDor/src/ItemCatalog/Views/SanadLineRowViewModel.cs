namespace ItemCatalog.Views
{
    /// <summary>A line of the sanad details grid: account, debit, credit and description (the grid's column paths).</summary>
    internal sealed class SanadLineRowViewModel
    {
        public string AccountName { get; set; }
        public decimal ShdebtN { get; set; }
        public decimal ShcrdtN { get; set; }
        public string Description { get; set; }
    }
}
