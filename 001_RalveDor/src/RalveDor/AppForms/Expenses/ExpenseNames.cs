namespace RalveDor.AppForms
{
    // Permission keys the hosts name whose values were not shipped: each returns its own name.
    public static class AppFormPermissions
    {
        public const string ExpenseEntry = "ExpenseEntry";
    }
}

namespace RalveDor.AppForms.Expenses
{
    // Names the expense entry uses whose values were not shipped: each returns its own name.
    public static class PublicServices
    {
        public static class RadianClsPublic
        {
            public const string AA = "AA";
            public const string BTW = "BTW";
            public const string HX = "HX";
            public const string Z = "Z";
            public const string ey = "ey";
        }
    }

    public static class AppServiceConstants
    {
        public static class DocumentRateSource
        {
            public const string BaseConstant = "BaseConstant";
        }
    }

    public static class LedgerEntrySources
    {
        public const string FrmExpenseEntry = "FrmExpenseEntry";
    }
}
