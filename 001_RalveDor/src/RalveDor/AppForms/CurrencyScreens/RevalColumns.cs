/*
 * Holds twelve string constants, each set by nameof to its own identifier, so each value is
 * exactly its name and renaming a member renames its string too.
 */
namespace RalveDor.AppForms.CurrencyScreens
{
    /// <summary>Hidden-string holder named by CurrencyRevaluationWpfSurface.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class RevalColumns
    {
        /// <summary>
        /// No two constants share a value, because each one equals a distinct member name, such as
        /// AccountId giving "AccountId".
        /// </summary>
        internal const string AccountId = nameof(AccountId);
        internal const string AccountName = nameof(AccountName);
        internal const string Apply = nameof(Apply);
        internal const string BalanceFx = nameof(BalanceFx);
        internal const string BranchCode = nameof(BranchCode);
        internal const string CorrectionAmount = nameof(CorrectionAmount);
        internal const string CurrencyCode = nameof(CurrencyCode);
        internal const string CurrentBookAmount = nameof(CurrentBookAmount);
        internal const string GainLossKind = nameof(GainLossKind);
        internal const string NewBalanceAmount = nameof(NewBalanceAmount);
        internal const string NewBookAmount = nameof(NewBookAmount);
        internal const string NewExchangeRate = nameof(NewExchangeRate);
    }
}
