namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class TableNames
    {
        public const string CareMerged = nameof(CareMerged);
        public const string ComInfo = nameof(ComInfo);
        public const string FiscalYears = nameof(FiscalYears);
        public const string Items = nameof(Items);
    }
}
