namespace RalveDor
{
    /// <summary>Written from Account (its AccountType default): the party status names; each value is its own name.</summary>
    public static class Enum_People
    {
        public static class Status
        {
            public const string None = nameof(None);
        }
    }
}
