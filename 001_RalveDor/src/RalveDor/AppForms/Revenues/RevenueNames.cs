namespace RalveDor.AppForms.Revenues
{
    // Titles the revenue host names whose text was not shipped: each returns its own name.
    public static class PersianText
    {
        public const string RevenueEntryWpfHost_TitleExisting = "RevenueEntryWpfHost_TitleExisting";
        public const string RevenueEntryWpfHost_TitleNew = "RevenueEntryWpfHost_TitleNew";
    }
}
