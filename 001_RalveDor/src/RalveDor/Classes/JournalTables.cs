namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class JournalTables
    {
        public const string Head = nameof(Head);
        public const string Line = nameof(Line);
        public const string LineCurrency = nameof(LineCurrency);
    }
}
