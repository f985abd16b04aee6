/*
 * Supplies the texts for amount formula checks: messages and prefix or suffix pieces for invalid,
 * negative, oversized, empty or unparseable formulas. Each value is the member's own identifier,
 * taken through nameof.
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class MelroliaAmountFormat
    {
        public const string AmountFormulaPrefix = nameof(AmountFormulaPrefix);
        public const string AmountMustBeNonNegativeMessage = nameof(AmountMustBeNonNegativeMessage);
        public const string DivisionByZeroMessage = nameof(DivisionByZeroMessage);
        public const string ExpectedNumberMessage = nameof(ExpectedNumberMessage);
        /// <summary>
        /// Prefix and suffix members are separate values and add no spacing. Joined around a value
        /// such as 5, they would give ExtraOperatorTrimmedPrefix5ExtraOperatorTrimmedSuffix.
        /// </summary>
        public const string ExtraOperatorTrimmedPrefix = nameof(ExtraOperatorTrimmedPrefix);
        public const string ExtraOperatorTrimmedSuffix = nameof(ExtraOperatorTrimmedSuffix);
        public const string FormulaCannotBeNegativePrefix = nameof(FormulaCannotBeNegativePrefix);
        public const string FormulaCannotBeNegativeSuffix = nameof(FormulaCannotBeNegativeSuffix);
        public const string FormulaHasNoNumbersMessage = nameof(FormulaHasNoNumbersMessage);
        public const string InvalidFormulaMessage = nameof(InvalidFormulaMessage);
        public const string InvalidNumberMessage = nameof(InvalidNumberMessage);
        public const string MissingClosingParenMessage = nameof(MissingClosingParenMessage);
        public const string NumbersAndMathOnlyMessage = nameof(NumbersAndMathOnlyMessage);
        public const string ResultTooLargeMessage = nameof(ResultTooLargeMessage);
        /// <summary>
        /// UnexpectedFormulaCharPrefix has no matching suffix member, unlike the two pairs above
        /// it.
        /// </summary>
        public const string UnexpectedFormulaCharPrefix = nameof(UnexpectedFormulaCharPrefix);
        public const string UnsupportedFormulaMessage = nameof(UnsupportedFormulaMessage);
    }
}
