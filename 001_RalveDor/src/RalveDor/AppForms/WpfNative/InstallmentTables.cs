namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Table names the installment plan dialog logs against: each member returns its own name.</summary>
    public static class Tables
    {
        public const string installmentInterestProfiles = nameof(installmentInterestProfiles);
        public const string invoices = nameof(invoices);
    }
}
