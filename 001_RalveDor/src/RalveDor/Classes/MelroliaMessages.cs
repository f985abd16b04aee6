namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class MelroliaMessages
    {
        public const string AccountNameRequired = nameof(AccountNameRequired);
        public const string AccountNotFound = nameof(AccountNotFound);
        public const string AccountTreeInvalidParent = nameof(AccountTreeInvalidParent);
        public const string AccountTreeMoveBlockedHasTransactions = nameof(AccountTreeMoveBlockedHasTransactions);
        public const string AccountTreeParentNotDetailable = nameof(AccountTreeParentNotDetailable);
        public const string AccountTypeRequired = nameof(AccountTypeRequired);
        public const string ClassificationRequired = nameof(ClassificationRequired);
        public const string GeneralInvalidInput = nameof(GeneralInvalidInput);
    }
}
