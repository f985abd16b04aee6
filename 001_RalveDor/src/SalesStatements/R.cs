namespace SalesStatements
{
    /// <summary>Hidden-string holder named by CompanyCostReportSurface.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class R
    {
        internal const string DateDisplayFormat = nameof(DateDisplayFormat);
        internal const string Separator = nameof(Separator);
    }
}
