namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaFormKeys
    {
        public const string Home = nameof(Home);
    }
}
