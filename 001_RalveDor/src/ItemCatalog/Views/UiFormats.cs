namespace ItemCatalog.Views
{
    /// <summary>Hidden-string holder named by RegReviewView.DetailsAndActions.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class UiFormats
    {
        internal const string Decimal2 = nameof(Decimal2);
        internal const string DecimalStorage = nameof(DecimalStorage);
        internal const string Int = nameof(Int);
    }
}
