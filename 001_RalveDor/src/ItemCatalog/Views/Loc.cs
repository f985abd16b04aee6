namespace ItemCatalog.Views
{
    /// <summary>Hidden-string holder named by RegReviewView.cs (its grid field names): each member returns its own name; nothing is decoded.</summary>
    internal static class Loc
    {
        internal const string Amounth = nameof(Amounth);
        internal const string Code = nameof(Code);
        internal const string Date = nameof(Date);
        internal const string Debit = nameof(Debit);
        internal const string Digits = nameof(Digits);
        internal const string Explanation = nameof(Explanation);
        internal const string Status = nameof(Status);
        internal const string Type = nameof(Type);
        internal const string User = nameof(User);
    }
}
