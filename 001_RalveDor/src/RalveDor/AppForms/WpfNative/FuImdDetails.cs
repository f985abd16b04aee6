/*
 * Holds fourteen string constants whose values are their own identifiers, set by nameof at compile
 * time. The class keeps no state, and no member depends on another.
 */
namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class FuImdDetails
    {
        /// <summary>
        /// nameof takes the value from the identifier, so renaming a constant also changes its
        /// text. Const values are compiled into each caller, so callers must be rebuilt to see the
        /// new text.
        /// </summary>
        public const string InParamFormat = nameof(InParamFormat);
        public const string ParamCanViewCost = nameof(ParamCanViewCost);
        public const string ParamIsNumeric = nameof(ParamIsNumeric);
        public const string ParamNumericValue = nameof(ParamNumericValue);
        public const string ShClausesHead = nameof(ShClausesHead);
        public const string ShClausesTail = nameof(ShClausesTail);
        public const string VariantsQHead = nameof(VariantsQHead);
        public const string VariantsQTail = nameof(VariantsQTail);
        public const string WvCostPriceOn = nameof(WvCostPriceOn);
        public const string WvFrom = nameof(WvFrom);
        public const string WvSelHead = nameof(WvSelHead);
        public const string WvTail = nameof(WvTail);
        public const string vDetMatch = nameof(vDetMatch);
        public const string vDetMatchByName = nameof(vDetMatchByName);
    }
}
