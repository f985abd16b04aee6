namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class FiscalYearSql
    {
        public const string ReleaseLockSingleArg = nameof(ReleaseLockSingleArg);
        public const string ResolveContainingDateId = nameof(ResolveContainingDateId);
        public const string SelectById = nameof(SelectById);
        public const string SelectGetLockSingleArg = nameof(SelectGetLockSingleArg);
    }
}
