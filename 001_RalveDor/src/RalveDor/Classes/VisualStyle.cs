namespace RalveDor.Classes
{
    /// <summary>Hidden dialog captions named by their callers: each member returns its own name; nothing is decoded.</summary>
    internal static class VisualStyle
    {
        internal const string ActionNo = nameof(ActionNo);
        internal const string ActionSaveTitle = nameof(ActionSaveTitle);
        internal const string ActionYes = nameof(ActionYes);
        internal const string AttentionTitle = nameof(AttentionTitle);
        internal const string QuickErrorTitle = nameof(QuickErrorTitle);
    }
}
