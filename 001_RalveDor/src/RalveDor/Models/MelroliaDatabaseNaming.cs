namespace RalveDor.Models
{
    /// <summary>Database name prefixes named by the provisioner: each is its own name (the text is not in the repo).</summary>
    public static class MelroliaDatabaseNaming
    {
        public const string PrefixAll = nameof(PrefixAll);
        public const string PrefixAq = nameof(PrefixAq);
    }
}
