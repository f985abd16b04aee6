namespace RalveDor.Resources.Languages
{
    /// <summary>Language strings named by the provision chart families, whose text was not shipped: each returns its own name.</summary>
    public static class Emp
    {
        public const string AccountName_AllowanceForDoubtfulDebts = nameof(AccountName_AllowanceForDoubtfulDebts);
        public const string Account_AllowanceDoubtfulDebt = nameof(Account_AllowanceDoubtfulDebt);
    }
}
