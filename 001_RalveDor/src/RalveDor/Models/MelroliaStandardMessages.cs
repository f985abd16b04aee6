namespace RalveDor.Models
{
    /// <summary>Standard messages the item editor and the invoice repositories name; their text was not shipped, so each returns its own name.</summary>
    public static class MelroliaStandardMessages
    {
        public const string CannotLoadItems = "CannotLoadItems";
        public const string InternalErrorConnectionRequired = "InternalErrorConnectionRequired";
    }
}
