namespace RalveDor.Models
{
    /// <summary>
    /// Setting keys named by the settings service, the main window and the installment dialog. Where
    /// DaqiqSettingKeys already names the row, the key is that same row; the others were not shipped and
    /// each returns its own name.
    /// </summary>
    public static class SettingKeys
    {
        public const string EnableSerialNumbersModule = DaqiqSettingKeys.SerialsEnabled;
        public const string ManufacturingAreaEnabled = DaqiqSettingKeys.ManufacturingScreensEnabled;
        public const string InstallmentsDefaultMonths = DaqiqSettingKeys.InstallmentsDefaultMonths;
        public const string InstallmentsAllowManualInterestBC = DaqiqSettingKeys.InstallmentsAllowManualInterestOverride;
        public const string InstallmentsDefaultProfileID = DaqiqSettingKeys.InstallmentsDefaultInterestProfileID;

        public static class Accounting
        {
            public const string ActivePeriod = "ActivePeriod";
            public const string ActiveYear = "ActiveYear";
            public const string CostingMethod = "CostingMethod";
            public const string WarehouseMode = "WarehouseMode";
        }

        public static class CostValuation
        {
            public const string Policy = "Policy";
        }

        public static class Inventory
        {
            public const string LotTrackingMode = "LotTrackingMode";
        }

        public static class Vat
        {
            public const string AccountBound = "AccountBound";
            public const string Applicable = "Applicable";
        }
    }
}
