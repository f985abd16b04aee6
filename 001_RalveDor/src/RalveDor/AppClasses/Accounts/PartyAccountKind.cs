namespace RalveDor.AppClasses.Accounts
{
    /// <summary>Kind of a party account (PartyAccountsReviewService).</summary>
    public enum PartyAccountKind
    {
        All,
        Customer,
        Supplier,
        Employee
    }
}
