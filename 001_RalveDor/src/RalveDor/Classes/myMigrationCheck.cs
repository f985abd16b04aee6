namespace RalveDor.Classes
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class myMigrationCheck
    {
        public static class ProfileKeys
        {
            public const string Accounts_Adaa = nameof(Accounts_Adaa);
        }
    }
}
