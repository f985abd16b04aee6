namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>Column names named by their callers: each name is its own name.</summary>
    internal static class JournalEntriesTable
    {
        internal const string BaseAmount = nameof(BaseAmount);
        internal const string LineNo = nameof(LineNo);
        internal const string VoucherNumber = nameof(VoucherNumber);
    }
}
