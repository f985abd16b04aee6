namespace RalveDor.AppClasses.Pharmacy
{
    // Names the insurance settlement uses whose values were not shipped: each returns its own name.
    public static class Product
    {
        public const string PaidByLiteralCost = "PaidByLiteralCost";
    }

    public static class PharmacyRegistrationSubTypes
    {
        public const string InsuranceClaim = "InsuranceClaim";
    }
}
