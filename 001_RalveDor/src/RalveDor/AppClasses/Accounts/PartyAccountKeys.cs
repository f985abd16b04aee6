namespace RalveDor.AppClasses.Accounts
{
    /// <summary>Quick-account context keys named by the party accounts review: each member returns its own name.</summary>
    public static class QuickAccountContextKeys
    {
        public const string AccountantEmployee = nameof(AccountantEmployee);
        public const string Customer = nameof(Customer);
        public const string DelegateEmployee = nameof(DelegateEmployee);
        public const string Employee = nameof(Employee);
        public const string Supplier = nameof(Supplier);
    }

    /// <summary>Parent account codes named by the party accounts review, whose values were not shipped: each member returns its own name.</summary>
    public static class SystemAccountCodes
    {
        public const string CustomerParent = nameof(CustomerParent);
        public const string EmployeesParent = nameof(EmployeesParent);
        public const string SupplierParent = nameof(SupplierParent);
    }
}
