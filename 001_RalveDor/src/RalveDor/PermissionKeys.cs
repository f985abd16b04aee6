namespace RalveDor
{
    /// <summary>
    /// Permission keys named by their callers (settings, reports, assets, revenues, chart import):
    /// each key is its own name, as with <see cref="Permission.DaqiqLegacyFormKeys"/>.
    /// </summary>
    public static class PermissionKeys
    {
        public const string AccountStatement = nameof(AccountStatement);
        public const string AccountsChartImport = nameof(AccountsChartImport);
        public const string FrmRevenueEntry = nameof(FrmRevenueEntry);
        public const string GeneralCompanySettings = nameof(GeneralCompanySettings);
        public const string InvoiceSettings = nameof(InvoiceSettings);
        public const string ReportsFinancial = nameof(ReportsFinancial);
        public const string SystemPosSettings = nameof(SystemPosSettings);
        public const string SystemPrintAppearanceSettings = nameof(SystemPrintAppearanceSettings);
        public const string SystemRestaurantDetailsSettings = nameof(SystemRestaurantDetailsSettings);
        public const string SystemSettings = nameof(SystemSettings);
        public const string VoucherView = nameof(VoucherView);

        /// <summary>Module keys.</summary>
        public static class Module
        {
            public const string AssetDisposal = nameof(AssetDisposal);
            public const string Assets = nameof(Assets);
        }

        /// <summary>Action keys of a module: the view right is checked on the module's own key.</summary>
        public static class Can
        {
            public static string View(string moduleKey) => moduleKey;
        }
    }
}
