namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaStatusTexts
    {
        internal const string GuideFormTitle = nameof(GuideFormTitle);
        internal const string GuideShellSubtitle = nameof(GuideShellSubtitle);
        internal const string GuideShellTitle = nameof(GuideShellTitle);
        internal const string SearchOrPlaceholder = nameof(SearchOrPlaceholder);
    }
}
