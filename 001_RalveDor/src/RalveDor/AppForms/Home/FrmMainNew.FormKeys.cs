namespace RalveDor.AppForms.Home
{
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmWhatsAppHub
    {
        public const string FormKeyWhatsAppHubAccess = nameof(FormKeyWhatsAppHubAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmImportTracking
    {
        public const string FormKeyImportTrackingAccess = nameof(FormKeyImportTrackingAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmItemReplenishmentSuggestion
    {
        public const string FormKeyReplenishmentSuggestionAccess = nameof(FormKeyReplenishmentSuggestionAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmItemSerialNumbers
    {
        public const string FormKeyItemSerialNumbersAccess = nameof(FormKeyItemSerialNumbersAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmOrdersPrepWorkboard
    {
        public const string FormKeyOrderPrepWorkboardAccess = nameof(FormKeyOrderPrepWorkboardAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmReplenishmentProfiles
    {
        public const string FormKeyReplenishmentProfilesAccess = nameof(FormKeyReplenishmentProfilesAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmTreeReg
    {
        public const string FormKeyOpenTreeRegistry = nameof(FormKeyOpenTreeRegistry);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmVouchersNavHost
    {
        public const string FormKeyVouchersHostAccess = nameof(FormKeyVouchersHostAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmWarrantyPolicy
    {
        public const string FormKeyWarrantyPolicyAccess = nameof(FormKeyWarrantyPolicyAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmWarrantyTracking
    {
        public const string FormKeyWarrantyTrackingAccess = nameof(FormKeyWarrantyTrackingAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmSystemSettingsCenter
    {
        public const string FormKeyAppUserAccess = nameof(FormKeyAppUserAccess);
        public const string FormKeySetupWizardAccess = nameof(FormKeySetupWizardAccess);
        public const string FormKeyShortcutsGuideAccess = nameof(FormKeyShortcutsGuideAccess);
        public const string FormKeySystemSettingsCenterAccess = nameof(FormKeySystemSettingsCenterAccess);
        public const string FormKeyUserActivityAccess = nameof(FormKeyUserActivityAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmAccountsAccess
    {
        public const string FormKeyCashBoxAddQuickAccess = nameof(FormKeyCashBoxAddQuickAccess);
        public const string FormKeyCustomerAddQuickAccess = nameof(FormKeyCustomerAddQuickAccess);
        public const string FormKeyEmployeeAddQuickAccess = nameof(FormKeyEmployeeAddQuickAccess);
        public const string FormKeyPartyAccountsReview = nameof(FormKeyPartyAccountsReview);
        public const string FormKeyProjectAddQuickAccess = nameof(FormKeyProjectAddQuickAccess);
        public const string FormKeySupplierAddQuickAccess = nameof(FormKeySupplierAddQuickAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmItemsAccess
    {
        public const string FormKeyItemAddQuickAccess = nameof(FormKeyItemAddQuickAccess);
        public const string FormKeyItemsTreeAccess = nameof(FormKeyItemsTreeAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmRegsTransAccess
    {
        public const string FormKeyExpenseOnlyQuickCreate = nameof(FormKeyExpenseOnlyQuickCreate);
        public const string FormKeyMultiJournalCreateAccess = nameof(FormKeyMultiJournalCreateAccess);
        public const string FormKeyRegsTransMenuAccess = nameof(FormKeyRegsTransMenuAccess);
        public const string FormKeyRevenueOnlyQuickCreate = nameof(FormKeyRevenueOnlyQuickCreate);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmInvoiceReview
    {
        public const string FormKeyInvoicesMenuAccess = nameof(FormKeyInvoicesMenuAccess);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmUserPermissions
    {
        public const string FormKey_RolePermissions = nameof(FormKey_RolePermissions);
        public const string FormKey_UserPermissions = nameof(FormKey_UserPermissions);
    }
    /// <summary>Menu access keys named by FrmMainNew.NavigationTags.cs (hidden-style: each key returns its own name).</summary>
    public static class FrmFinancialDisclosureNav
    {
        public const string FormKeyFinancialDisclosureNavAccess = nameof(FormKeyFinancialDisclosureNavAccess);
    }
}
