namespace RalveDor.Classes
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class StartTileCatalog
    {
        public const string DismissToolbarKey = nameof(DismissToolbarKey);
    }
}
