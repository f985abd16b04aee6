namespace RalveDor.AppForms.Items
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class cUnit
    {
        public static class cUnitCost
        {
            public const string cGetName = nameof(cGetName);
        }
        public static class cUnitName
        {
            public const string cGetName = nameof(cGetName);
        }
        public static class cUnitNatural
        {
            public const string cGetName = nameof(cGetName);
        }
    }
}
