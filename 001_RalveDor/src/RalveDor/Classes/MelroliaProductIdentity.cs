namespace RalveDor.Classes
{
    /// <summary>Hidden-string holder named by JournalBookStatementReportBuilder.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaProductIdentity
    {
        internal const string JournalBookTitle = nameof(JournalBookTitle);
    }
}
