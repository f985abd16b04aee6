namespace RalveDor.AppReports.Accounts
{
    public static class SecondaryArabicFinancialReport
    {
        /// <summary>Hidden row kinds named by FinancialStatementValidationService.cs: each returns its own name; nothing is decoded.</summary>
        public static class RowKinds
        {
            public const string Assets = nameof(Assets);
            public const string Equity = nameof(Equity);
            public const string ProfitLoss = nameof(ProfitLoss);
        }
    }
}
