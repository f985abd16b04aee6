namespace RalveDor.AppClasses.TreeJournal
{
    public enum TreeNatureFilter
    {
        /// <summary>
        /// All is zero, so an unset filter applies no nature restriction.
        /// </summary>
        All = 0,
        DebitNormal = 1,
        CreditNormal = 2,
        Asset = 3,
        Liability = 4,
        Equity = 5,
        Revenue = 6,
        Expense = 7
    }
}
