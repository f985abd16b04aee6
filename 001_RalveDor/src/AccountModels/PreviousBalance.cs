namespace AccountModels
{
    /// <summary>An account's debit and credit before the statement period.</summary>
    public sealed class PreviousBalance<TDebit, TCredit>
    {
        public PreviousBalance(TDebit prevDebit, TCredit prevCredit)
        {
            PrevDebit = prevDebit;
            PrevCredit = prevCredit;
        }

        public TDebit PrevDebit { get; }
        public TCredit PrevCredit { get; }
    }
}
