namespace RalveDor.Classes
{
    /// <summary>Hidden-string holder named by AccountTreeHelper.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class QuickAccountPostingType
    {
        internal const string CustomerAccount = nameof(CustomerAccount);
    }
}
