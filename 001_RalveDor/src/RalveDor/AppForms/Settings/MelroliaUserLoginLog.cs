namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden SQL of the user lookup the CPA office integration runs: each member returns its own name; the query fails at run time.</summary>
    internal static class MelroliaUserLoginLog
    {
        internal const string SqlSelectFirstUserIdForDisplayOrUserName = nameof(SqlSelectFirstUserIdForDisplayOrUserName);
    }
}
