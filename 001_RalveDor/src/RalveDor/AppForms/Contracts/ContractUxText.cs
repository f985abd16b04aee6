namespace RalveDor.AppForms.Contracts
{
    /// <summary>
    /// Text keys its callers name and the first commit does not hold: each member returns its own
    /// name, so keys stay distinct and no wording is invented.
    /// </summary>
    internal static class ContractUxText
    {
        public static string AdvanceField() => "AdvanceField";
        public static string AdvanceRecoveryField() => "AdvanceRecoveryField";
        public static string CustomFieldsEmpty() => "CustomFieldsEmpty";
        public static string CustomFieldsTitle() => "CustomFieldsTitle";
        public static string ExchangeRateField() => "ExchangeRateField";
        public static string MaintenanceProvisionField() => "MaintenanceProvisionField";
        public static string PenaltyCapField() => "PenaltyCapField";
        public static string PenaltyPerDayField() => "PenaltyPerDayField";
        public static string RetentionField() => "RetentionField";
        public static string ValueConsideration() => "ValueConsideration";
        public static string ValueFrozenHint() => "ValueFrozenHint";
        public static string WarrantyMonthsField() => "WarrantyMonthsField";
    }
}
