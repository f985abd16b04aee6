/*
 * Twenty-four internal string constants serve as text keys, and nameof sets each value to its own
 * identifier text rather than to the text its name suggests.
 */
namespace RalveDor.AppClasses.AI
{
    /// <summary>Hidden text keys named by their callers: each key is its own name; nothing is decoded.</summary>
    internal static class DaqiqTextKeys
    {
        internal const string AiErrorSource = nameof(AiErrorSource);
        /// <summary>
        /// Colon holds the word Colon, not a colon character. Comma, Newline, ParenOpen and Percent
        /// likewise hold their own names, so joining these keys builds words, not punctuation or
        /// line breaks.
        /// </summary>
        internal const string Colon = nameof(Colon);
        internal const string Comma = nameof(Comma);
        /// <summary>
        /// Empty holds the five-letter text Empty, so string.IsNullOrEmpty on it returns false.
        /// </summary>
        internal const string Empty = nameof(Empty);
        internal const string ErrorAffectedSections = nameof(ErrorAffectedSections);
        internal const string ErrorAffectedSuffix = nameof(ErrorAffectedSuffix);
        internal const string ErrorOperationBuild = nameof(ErrorOperationBuild);
        internal const string ErrorPacketPrefix = nameof(ErrorPacketPrefix);
        internal const string False = nameof(False);
        internal const string IncomeEmpty = nameof(IncomeEmpty);
        internal const string IncomeFyResolved = nameof(IncomeFyResolved);
        internal const string IncomeLineKeyMismatch = nameof(IncomeLineKeyMismatch);
        internal const string IncomeRowMissing = nameof(IncomeRowMissing);
        internal const string IncomeRowMissingInSection = nameof(IncomeRowMissingInSection);
        internal const string IncomeSectionLineIs = nameof(IncomeSectionLineIs);
        internal const string JsonSuffix = nameof(JsonSuffix);
        internal const string Newline = nameof(Newline);
        internal const string ParenOpen = nameof(ParenOpen);
        internal const string Percent = nameof(Percent);
        internal const string SectionUnknown = nameof(SectionUnknown);
        internal const string SourceMissingColumn = nameof(SourceMissingColumn);
        internal const string SourceOrColumn = nameof(SourceOrColumn);
        internal const string SourceValueNull = nameof(SourceValueNull);
        /// <summary>
        /// True and False hold the texts True and False, which match what bool.ToString returns for
        /// the two values.
        /// </summary>
        internal const string True = nameof(True);
    }
}
