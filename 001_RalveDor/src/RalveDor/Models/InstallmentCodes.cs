namespace RalveDor.Models
{
    /// <summary>Installment line states named by the installment plan dialog: each member returns its own name.</summary>
    public static class InstallmentState
    {
        public const string NEW = nameof(NEW);
        public const string PAID = nameof(PAID);
        public const string PARTIAL = nameof(PARTIAL);
    }

    /// <summary>Interest modes named by the installment plan dialog: each member returns its own name.</summary>
    public static class InstallmentInterestMode
    {
        public const string MANUAL = nameof(MANUAL);
    }

    /// <summary>Interest base scopes named by the installment plan dialog: each member returns its own name.</summary>
    public static class InstallmentInterestBaseScope
    {
        public const string RESELLER_BALANCE = nameof(RESELLER_BALANCE);
    }
}
