namespace ItemCatalog.Views
{
    // Names the depreciation forecast passes to its account filter whose text was not shipped: each returns its own name.
    public static class AccountFilterKind
    {
        public const string Branch = "Branch";
    }
}
