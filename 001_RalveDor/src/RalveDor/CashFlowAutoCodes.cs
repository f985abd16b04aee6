/*
 * Provides string constants that each equal their own identifier through nameof. Being const, they
 * are copied into callers at compile time and are usable as switch case labels. If these values
 * are written to storage, renaming a member changes what is written and breaks matches against
 * rows written earlier.
 */
namespace RalveDor
{
    /// <summary>Rule codes stored in acc_CashFlowEntries.AutoRuleCode, named by CashFlowRuleDisplay; their text is not in the repo, so each member returns its own name.</summary>
    internal static class CashFlowAutoCodes
    {
        internal const string BalancedMixedCode = nameof(BalancedMixedCode);
        internal const string BucketFallbackCode = nameof(BucketFallbackCode);
        internal const string CashOnlyHeadCode = nameof(CashOnlyHeadCode);
        internal const string DefaultFallbackCode = nameof(DefaultFallbackCode);
        internal const string DocumentDirectionCode = nameof(DocumentDirectionCode);
        internal const string ExcludedCode = nameof(ExcludedCode);
        /// <summary>
        /// FallbackPrefix is just the string FallbackPrefix, so a start-of-text test with it
        /// matches none of the other values here; NetFallbackCode, for instance, does not begin
        /// with it.
        /// </summary>
        internal const string FallbackPrefix = nameof(FallbackPrefix);
        internal const string FxRevaluationCode = nameof(FxRevaluationCode);
        internal const string InlineCode = nameof(InlineCode);
        internal const string InlineCodeV1 = nameof(InlineCodeV1);
        internal const string InternalTransferCode = nameof(InternalTransferCode);
        /// <summary>
        /// Neither InternalTransferPairedCode nor InternalTransferUnpairedCode begins with
        /// InternalTransferCode, so matching on that value finds neither of them.
        /// </summary>
        internal const string InternalTransferPairedCode = nameof(InternalTransferPairedCode);
        internal const string InternalTransferUnpairedCode = nameof(InternalTransferUnpairedCode);
        internal const string ManualCode = nameof(ManualCode);
        internal const string ManualPrefix = nameof(ManualPrefix);
        internal const string ManualRuleCode = nameof(ManualRuleCode);
        /// <summary>
        /// This value begins with ManualRuleCode, just as InlineCodeV1 begins with InlineCode. A
        /// start-of-text test for the shorter value therefore accepts both, while an exact
        /// comparison keeps them apart.
        /// </summary>
        internal const string ManualRuleCodeV1 = nameof(ManualRuleCodeV1);
        internal const string MixedDirectionNetCode = nameof(MixedDirectionNetCode);
        internal const string NetFallbackCode = nameof(NetFallbackCode);
        internal const string NonCashAdjustmentCode = nameof(NonCashAdjustmentCode);
        internal const string OneSidedReconciliationCode = nameof(OneSidedReconciliationCode);
        internal const string PolicyOpenCode = nameof(PolicyOpenCode);
        internal const string PolicyPaidCode = nameof(PolicyPaidCode);
        internal const string ReasonBalancedMixed = nameof(ReasonBalancedMixed);
        internal const string ReasonMissingBucket = nameof(ReasonMissingBucket);
        internal const string ReasonNoRule = nameof(ReasonNoRule);
        internal const string ReasonOneSided = nameof(ReasonOneSided);
        internal const string ReclassFallbackCode = nameof(ReclassFallbackCode);
    }
}
