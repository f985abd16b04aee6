/*
 * Defines ten string constants under the ManualRestoreUnmatched prefix, each holding its own
 * identifier through nameof. The message is split into a prefix and four middle parts.
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class CashFlowHardeningConstants
    {
        /// <summary>
        /// Being const, these values are copied into each calling assembly at compile time, so a
        /// change here reaches that code only after it is rebuilt.
        /// </summary>
        public const string ManualRestoreUnmatchedActionTaken = nameof(ManualRestoreUnmatchedActionTaken);
        public const string ManualRestoreUnmatchedDetailsPrefix = nameof(ManualRestoreUnmatchedDetailsPrefix);
        public const string ManualRestoreUnmatchedFunctionName = nameof(ManualRestoreUnmatchedFunctionName);
        public const string ManualRestoreUnmatchedImpact = nameof(ManualRestoreUnmatchedImpact);
        /// <summary>
        /// nameof yields only the bare identifier, so renaming a member here also changes the
        /// string it holds.
        /// </summary>
        public const string ManualRestoreUnmatchedMessageMiddle = nameof(ManualRestoreUnmatchedMessageMiddle);
        public const string ManualRestoreUnmatchedMessageMiddle2 = nameof(ManualRestoreUnmatchedMessageMiddle2);
        public const string ManualRestoreUnmatchedMessageMiddle3 = nameof(ManualRestoreUnmatchedMessageMiddle3);
        public const string ManualRestoreUnmatchedMessageMiddle4 = nameof(ManualRestoreUnmatchedMessageMiddle4);
        public const string ManualRestoreUnmatchedMessagePrefix = nameof(ManualRestoreUnmatchedMessagePrefix);
        public const string ManualRestoreUnmatchedNextStep = nameof(ManualRestoreUnmatchedNextStep);
    }
}
