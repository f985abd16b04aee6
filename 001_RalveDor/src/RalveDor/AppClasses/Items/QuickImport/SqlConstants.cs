/*
 * Names query texts, SQL parameter names and a savepoint prefix for quick import, each a const
 * string equal to its identifier. The Param members contain no '@' sign. Whether a parameter needs
 * one depends on the code that builds the command.
 */
namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class SqlConstants
    {
        public const string GetVirtualBridgeFullySealed = nameof(GetVirtualBridgeFullySealed);
        public const string GetVirtualBridgePartiallySealed = nameof(GetVirtualBridgePartiallySealed);
        public const string ParamChildItem = nameof(ParamChildItem);
        public const string ParamChildQty = nameof(ParamChildQty);
        public const string ParamCompType = nameof(ParamCompType);
        public const string ParamCompositionId = nameof(ParamCompositionId);
        public const string ParamCostRatioPct = nameof(ParamCostRatioPct);
        /// <summary>
        /// The exact underscores and mixed case are part of the value. ParamDb_lineIsFree and
        /// ParamIsFreeLine are different strings.
        /// </summary>
        public const string ParamDb_SortIndex = nameof(ParamDb_SortIndex);
        public const string ParamDb_lineIsFree = nameof(ParamDb_lineIsFree);
        public const string ParamDerivedCost = nameof(ParamDerivedCost);
        public const string ParamIsFreeLine = nameof(ParamIsFreeLine);
        public const string ParamParentQty = nameof(ParamParentQty);
        public const string ParamPartName = nameof(ParamPartName);
        public const string ParamSingleItemUnitParameterSetting = nameof(ParamSingleItemUnitParameterSetting);
        public const string ParamTargetUnit = nameof(ParamTargetUnit);
        public const string QuickImport_ItemUnitByIdSql = nameof(QuickImport_ItemUnitByIdSql);
        /// <summary>
        /// The value is the text "RecipeImportRowSavepointPrefix" itself.
        /// </summary>
        public const string RecipeImportRowSavepointPrefix = nameof(RecipeImportRowSavepointPrefix);
    }
}
