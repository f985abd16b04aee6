/*
 * Holds string constants whose values equal their own identifiers, grouped by the area that uses
 * them: advanced item configuration fields, scale management fields and one shared unit field.
 * Each value comes from nameof, so renaming a constant also changes the string its callers
 * receive.
 */
namespace RalveDor.AppForms.Items
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class clsFld
    {
        /// <summary>
        /// Camel-cased and underscored spellings of one idea, such as CompositionType and
        /// Composition_Type, are separate constants with different values and are not
        /// interchangeable.
        /// </summary>
        public static class FrmItemsAddAdvancedConfigFields
        {
            public const string AlternateName = nameof(AlternateName);
            public const string ArabicName = nameof(ArabicName);
            public const string ChildItemUnitId = nameof(ChildItemUnitId);
            /// <summary>
            /// ChildItemUnitId and Child_Item_Unit_ID hold different strings, so a lookup made with
            /// one never matches the other.
            /// </summary>
            public const string Child_Item_Unit_ID = nameof(Child_Item_Unit_ID);
            public const string CompositionType = nameof(CompositionType);
            public const string Composition_ID = nameof(Composition_ID);
            public const string Composition_Type = nameof(Composition_Type);
            public const string ConvertedCost = nameof(ConvertedCost);
            public const string ConvertedPrice = nameof(ConvertedPrice);
            public const string Converted_Cost = nameof(Converted_Cost);
            public const string Converted_Price = nameof(Converted_Price);
            public const string CostRelationId = nameof(CostRelationId);
            public const string Cost_Relation_ID = nameof(Cost_Relation_ID);
            public const string Create_Stock_Adjustment_On_Save = nameof(Create_Stock_Adjustment_On_Save);
            public const string EnglishName = nameof(EnglishName);
            public const string Entry_Item_Unit_ID = nameof(Entry_Item_Unit_ID);
            public const string Expense_Account_ID = nameof(Expense_Account_ID);
            public const string IsBackwashed = nameof(IsBackwashed);
            public const string Is_Active = nameof(Is_Active);
            public const string Is_Backwashed = nameof(Is_Backwashed);
            public const string ItemID = nameof(ItemID);
            public const string ItemUnitId = nameof(ItemUnitId);
            public const string Item_ID = nameof(Item_ID);
            public const string LineValue = nameof(LineValue);
            public const string Line_Value = nameof(Line_Value);
            /// <summary>
            /// Inside this class, nameof(Name) names the constant itself, so the value is "Name".
            /// </summary>
            public const string Name = nameof(Name);
            public const string NonSpecifiedValue = nameof(NonSpecifiedValue);
            public const string NonSpecified_Value = nameof(NonSpecified_Value);
            public const string Notes = nameof(Notes);
            public const string Parent_Item_Unit_ID = nameof(Parent_Item_Unit_ID);
            public const string Quantity = nameof(Quantity);
            public const string SortOrder = nameof(SortOrder);
            public const string Source_Item_Unit_ID = nameof(Source_Item_Unit_ID);
        }
        /// <summary>
        /// ItemUnitId and Notes repeat names from FrmItemsAddAdvancedConfigFields; they are
        /// separate constants with equal values.
        /// </summary>
        public static class FrmItemsAddManageScaleFields
        {
            public const string AcceptsScaleLabel = nameof(AcceptsScaleLabel);
            public const string AllowManualSaleOnScale = nameof(AllowManualSaleOnScale);
            public const string IsDefault = nameof(IsDefault);
            public const string IsSaleUnitOnScale = nameof(IsSaleUnitOnScale);
            public const string ItemUnitId = nameof(ItemUnitId);
            public const string Notes = nameof(Notes);
            public const string PreventMergeOnScale = nameof(PreventMergeOnScale);
            public const string ScaleLabelName = nameof(ScaleLabelName);
            public const string ScalePlu = nameof(ScalePlu);
            public const string ScalePriceSourceType = nameof(ScalePriceSourceType);
            public const string ScaleProfileId = nameof(ScaleProfileId);
        }
        /// <summary>
        /// Unit_ID belongs to no single screen group; its value is "Unit_ID".
        /// </summary>
        public static class Shared
        {
            public const string Unit_ID = nameof(Unit_ID);
        }
    }
}
