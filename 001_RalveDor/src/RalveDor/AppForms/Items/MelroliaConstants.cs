/*
 * Holds a fixed set of string keys whose values are exactly the members' own identifiers, produced
 * by nameof at compile time. Callers use a member instead of typing the string, so a misspelled
 * key is a compile error rather than a silent mismatch. Renaming any member also changes its
 * value, so text stored or compared elsewhere under the old spelling would no longer match.
 */
namespace RalveDor.AppForms.Items
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaConstants
    {
        /// <summary>
        /// Being const, each value is copied into calling code when that code is compiled, so
        /// another assembly keeps the old text until it is rebuilt.
        /// </summary>
        public const string ChartSelect = nameof(ChartSelect);
        public const string CmbSelectDefault = nameof(CmbSelectDefault);
        public const string DTITEMS_ITEMNAME = nameof(DTITEMS_ITEMNAME);
        /// <summary>
        /// The DTSCALE_PROFILES group keeps its mixed casing as written, so
        /// DTSCALE_PROFILES_Machine and DTSCALE_PROFILES_MACHINE_CAPTION are different strings and
        /// an ordinal comparison never treats one as the other.
        /// </summary>
        public const string DTSCALE_PROFILES_AgentType = nameof(DTSCALE_PROFILES_AgentType);
        public const string DTSCALE_PROFILES_DefaultPrefix = nameof(DTSCALE_PROFILES_DefaultPrefix);
        public const string DTSCALE_PROFILES_ID = nameof(DTSCALE_PROFILES_ID);
        public const string DTSCALE_PROFILES_MACHINE_CAPTION = nameof(DTSCALE_PROFILES_MACHINE_CAPTION);
        public const string DTSCALE_PROFILES_Machine = nameof(DTSCALE_PROFILES_Machine);
        public const string DTSCALE_PROFILES_MaxPlu = nameof(DTSCALE_PROFILES_MaxPlu);
        public const string DTSCALE_PROFILES_PREFIX_CAPTION = nameof(DTSCALE_PROFILES_PREFIX_CAPTION);
        public const string DTSCALE_PROFILES_PROFILE_CAPTION = nameof(DTSCALE_PROFILES_PROFILE_CAPTION);
        public const string DTSCALE_PROFILES_ProfileName = nameof(DTSCALE_PROFILES_ProfileName);
        public const string DTSCALE_PROFILES_Protocol = nameof(DTSCALE_PROFILES_Protocol);
        /// <summary>
        /// Each DTUNITS name and its _CAPTION partner are separate keys: DTUNITS_BARCODE yields
        /// "DTUNITS_BARCODE" while DTUNITS_BARCODE_CAPTION yields "DTUNITS_BARCODE_CAPTION", and
        /// the barcode also has a third, _DESCRIPTION key.
        /// </summary>
        public const string DTUNITS_BARCODE = nameof(DTUNITS_BARCODE);
        public const string DTUNITS_BARCODE_CAPTION = nameof(DTUNITS_BARCODE_CAPTION);
        public const string DTUNITS_BARCODE_DESCRIPTION = nameof(DTUNITS_BARCODE_DESCRIPTION);
        public const string DTUNITS_BILL_ID = nameof(DTUNITS_BILL_ID);
        public const string DTUNITS_BUYPRICE = nameof(DTUNITS_BUYPRICE);
        public const string DTUNITS_BUYPRICE_CAPTION = nameof(DTUNITS_BUYPRICE_CAPTION);
        public const string DTUNITS_COMPONENT_AMOUNT = nameof(DTUNITS_COMPONENT_AMOUNT);
        public const string DTUNITS_COMPONENT_AMOUNT_CAPTION = nameof(DTUNITS_COMPONENT_AMOUNT_CAPTION);
        public const string DTUNITS_COMPONENT_UNIT = nameof(DTUNITS_COMPONENT_UNIT);
        public const string DTUNITS_COMPONENT_UNIT_CAPTION = nameof(DTUNITS_COMPONENT_UNIT_CAPTION);
        public const string DTUNITS_EXTRA_BARCODES = nameof(DTUNITS_EXTRA_BARCODES);
        public const string DTUNITS_EXTRA_BARCODES_CAPTION = nameof(DTUNITS_EXTRA_BARCODES_CAPTION);
        public const string DTUNITS_ID = nameof(DTUNITS_ID);
        public const string DTUNITS_ITEMID = nameof(DTUNITS_ITEMID);
        public const string DTUNITS_LABEL_PRINT_MODE = nameof(DTUNITS_LABEL_PRINT_MODE);
        public const string DTUNITS_LABEL_PRINT_MODE_CAPTION = nameof(DTUNITS_LABEL_PRINT_MODE_CAPTION);
        /// <summary>
        /// DTUNITS_SELLPRICE, DTUNITS_SELLPRICE2 and DTUNITS_SELLPRICE3 are three distinct values,
        /// each with its own caption key. The unsuffixed caption sits after the numbered ones
        /// because ordinally '3' sorts before '_'.
        /// </summary>
        public const string DTUNITS_SELLPRICE = nameof(DTUNITS_SELLPRICE);
        public const string DTUNITS_SELLPRICE2 = nameof(DTUNITS_SELLPRICE2);
        public const string DTUNITS_SELLPRICE2_CAPTION = nameof(DTUNITS_SELLPRICE2_CAPTION);
        public const string DTUNITS_SELLPRICE3 = nameof(DTUNITS_SELLPRICE3);
        public const string DTUNITS_SELLPRICE3_CAPTION = nameof(DTUNITS_SELLPRICE3_CAPTION);
        public const string DTUNITS_SELLPRICE_CAPTION = nameof(DTUNITS_SELLPRICE_CAPTION);
        public const string DTUNITS_TAXRATE = nameof(DTUNITS_TAXRATE);
        public const string DTUNITS_TAXRATE_CAPTION = nameof(DTUNITS_TAXRATE_CAPTION);
        /// <summary>
        /// Unlike the prefixed names, ID has no group prefix, so its value is only the two letters.
        /// </summary>
        public const string ID = nameof(ID);
        /// <summary>
        /// The remaining members use PascalCase and no table prefix, and their values are still
        /// their own names, e.g. ScalePanelPluCode is "ScalePanelPluCode".
        /// </summary>
        public const string LabelPrintAskEveryTime = nameof(LabelPrintAskEveryTime);
        public const string ScalePanelAcceptLabel = nameof(ScalePanelAcceptLabel);
        public const string ScalePanelActive = nameof(ScalePanelActive);
        public const string ScalePanelAllowManualSale = nameof(ScalePanelAllowManualSale);
        public const string ScalePanelEmpty = nameof(ScalePanelEmpty);
        public const string ScalePanelLabelName = nameof(ScalePanelLabelName);
        public const string ScalePanelPluCode = nameof(ScalePanelPluCode);
        public const string ScalePanelPreventMerge = nameof(ScalePanelPreventMerge);
        public const string ScalePanelPricingSource = nameof(ScalePanelPricingSource);
        public const string ScalePanelProfile = nameof(ScalePanelProfile);
        /// <summary>
        /// The five ScalePriceSource keys are separate values, and the strings themselves imply no
        /// numeric order between them.
        /// </summary>
        public const string ScalePriceSourceActual = nameof(ScalePriceSourceActual);
        public const string ScalePriceSourceBeforeDiscount = nameof(ScalePriceSourceBeforeDiscount);
        public const string ScalePriceSourceRecommended = nameof(ScalePriceSourceRecommended);
        public const string ScalePriceSourceRetail = nameof(ScalePriceSourceRetail);
        public const string ScalePriceSourceWholesale = nameof(ScalePriceSourceWholesale);
        public const string ScaleProfilesButtonText = nameof(ScaleProfilesButtonText);
        public const string ScaleSettingsUnitBarcodeSuffix = nameof(ScaleSettingsUnitBarcodeSuffix);
        public const string ScaleSettingsUnitPrefix = nameof(ScaleSettingsUnitPrefix);
        public const string ScaleUnitHint = nameof(ScaleUnitHint);
        public const string TabTitleScaleProfiles = nameof(TabTitleScaleProfiles);
        public const string TxtNotesCaption = nameof(TxtNotesCaption);
    }
}
