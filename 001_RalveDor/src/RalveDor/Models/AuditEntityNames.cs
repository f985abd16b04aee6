namespace RalveDor.Models
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class AuditEntityNames
    {
        public const string AssetEvent = nameof(AssetEvent);
    }
}
