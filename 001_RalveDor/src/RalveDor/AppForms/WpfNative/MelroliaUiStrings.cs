/*
 * Exposes fifty-five read-only static properties, each returning its own identifier text through
 * nameof, so callers get fixed strings without a table or resource lookup. No member stores state
 * or calls another, and the order in which they are declared has no effect. Members fall into
 * groups by prefix (Admin, Cp, ItemBrowser, ItemEditor and a few standalone ones), but every
 * getter works the same way.
 */
namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Hidden strings of the item editor: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaUiStrings
    {
        /// <summary>
        /// These are expression-bodied properties rather than const: each read runs a getter that
        /// returns the same compile-time literal. Their values therefore cannot be used as switch
        /// case labels or attribute arguments. Changing a value does not require callers to
        /// recompile, as a const would.
        /// </summary>
        public static string AdminContextBarcodeSeed => nameof(AdminContextBarcodeSeed);
        public static string AdminContextChartId => nameof(AdminContextChartId);
        public static string AdminContextChartIdClose => nameof(AdminContextChartIdClose);
        public static string AdminContextItemId => nameof(AdminContextItemId);
        public static string AdminContextSearch => nameof(AdminContextSearch);
        public static string AdminContextTableName => nameof(AdminContextTableName);
        public static string AdminContextTableNameClose => nameof(AdminContextTableNameClose);
        public static string AdminOrphanChartRow => nameof(AdminOrphanChartRow);
        public static string ChooseCombo => nameof(ChooseCombo);
        public static string ColonSpace => nameof(ColonSpace);
        public static string ContextRawJsonSuffixWarning => nameof(ContextRawJsonSuffixWarning);
        public static string CpDropdownDropDownClosed => nameof(CpDropdownDropDownClosed);
        public static string CpDropdownMode => nameof(CpDropdownMode);
        public static string CpDropdownTextChanged => nameof(CpDropdownTextChanged);
        /// <summary>
        /// Renaming a property changes both how callers refer to it and the text it returns, since
        /// nameof reads the identifier.
        /// </summary>
        public static string CpEmpty => nameof(CpEmpty);
        public static string CpEnsureChartFail => nameof(CpEnsureChartFail);
        public static string CpEnsureChartSelect => nameof(CpEnsureChartSelect);
        public static string CpHiddenChartRef => nameof(CpHiddenChartRef);
        public static string CpLoadItemInvoice => nameof(CpLoadItemInvoice);
        public static string CpLoadItemUserPrefix => nameof(CpLoadItemUserPrefix);
        public static string CpLookupLoad => nameof(CpLookupLoad);
        public static string CpMissingChartRef => nameof(CpMissingChartRef);
        public static string CpOutOfTreeRef => nameof(CpOutOfTreeRef);
        public static string CpProbeTable => nameof(CpProbeTable);
        public static string CpRegenerateBarcode => nameof(CpRegenerateBarcode);
        public static string CpSearchErrStatus => nameof(CpSearchErrStatus);
        public static string CpTermEmpty => nameof(CpTermEmpty);
        public static string CpYesNo => nameof(CpYesNo);
        public static string ItemBrowserPageFormat => nameof(ItemBrowserPageFormat);
        public static string ItemBrowserSearchDoneFormat => nameof(ItemBrowserSearchDoneFormat);
        public static string ItemBrowserSearchEmptyFormat => nameof(ItemBrowserSearchEmptyFormat);
        public static string ItemBrowserSearchPreparing => nameof(ItemBrowserSearchPreparing);
        public static string ItemEditorBarcodeGenerateFail => nameof(ItemEditorBarcodeGenerateFail);
        public static string ItemEditorLookupBannerPrefix => nameof(ItemEditorLookupBannerPrefix);
        public static string ItemEditorLookupBannerSuffix => nameof(ItemEditorLookupBannerSuffix);
        public static string ItemEditorLookupCategories => nameof(ItemEditorLookupCategories);
        public static string ItemEditorLookupCostCenters => nameof(ItemEditorLookupCostCenters);
        public static string ItemEditorLookupExpenseAccounts => nameof(ItemEditorLookupExpenseAccounts);
        public static string ItemEditorLookupFailureContextRaw => nameof(ItemEditorLookupFailureContextRaw);
        public static string ItemEditorLookupInventoryGroups => nameof(ItemEditorLookupInventoryGroups);
        public static string ItemEditorLookupLoadPrefix => nameof(ItemEditorLookupLoadPrefix);
        public static string ItemEditorLookupRevenueAccounts => nameof(ItemEditorLookupRevenueAccounts);
        public static string ItemEditorLookupScaleProfiles => nameof(ItemEditorLookupScaleProfiles);
        public static string ItemEditorLookupStores => nameof(ItemEditorLookupStores);
        public static string ItemEditorLookupUnits => nameof(ItemEditorLookupUnits);
        public static string ItemEditorRemoveUnitConfirmMain => nameof(ItemEditorRemoveUnitConfirmMain);
        public static string ItemEditorRemoveUnitConfirmTitle => nameof(ItemEditorRemoveUnitConfirmTitle);
        public static string ItemEditorScaleHintNoProfiles => nameof(ItemEditorScaleHintNoProfiles);
        public static string ItemEditorScaleHintUnavailable => nameof(ItemEditorScaleHintUnavailable);
        public static string ItemEditorSelectUnitRow => nameof(ItemEditorSelectUnitRow);
        public static string LoadItemFailed => nameof(LoadItemFailed);
        public static string LoadedItemEditorTitlePrefix => nameof(LoadedItemEditorTitlePrefix);
        public static string MsgPeriod => nameof(MsgPeriod);
        public static string NewItemEditorTitle => nameof(NewItemEditorTitle);
        /// <summary>
        /// Adding a member needs only another property of this shape; nothing else in this class
        /// registers or lists members.
        /// </summary>
        public static string PharmacyAutocompleteConflict => nameof(PharmacyAutocompleteConflict);
    }
}
