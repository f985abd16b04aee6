namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureAccountScope.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class UotMap9_0_4
    {
        internal const string OperationalSni = nameof(OperationalSni);
        internal const string TransactionCapCsr = nameof(TransactionCapCsr);
        internal const string Ucsr = nameof(Ucsr);
        internal const string Usdc = nameof(Usdc);
        internal const string Usdr = nameof(Usdr);
    }
}
