namespace RalveDor.AppForms.AI
{
    /// <summary>Action keys named by their callers: each key is its own name.</summary>
    internal static class AiChatAccountActions
    {
        internal const string AccountDetails = nameof(AccountDetails);
        internal const string AccountLastMovement = nameof(AccountLastMovement);
        internal const string AccountLatestInvoice = nameof(AccountLatestInvoice);
        internal const string AccountStatement = nameof(AccountStatement);
    }
}
