namespace RalveDor.Classes
{
    /// <summary>Hidden messages named by the journal's math input: each member returns its own name; nothing is decoded.</summary>
    public static class DaqiqMessages
    {
        public const string MathInvalidExpressionFix = nameof(MathInvalidExpressionFix);
        public const string MathWarningIgnoredOperationsAndLetters = nameof(MathWarningIgnoredOperationsAndLetters);
    }
}
