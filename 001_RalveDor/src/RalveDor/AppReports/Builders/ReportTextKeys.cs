/*
 * Defines string constants that are all set with nameof, so each value equals its identifier and
 * no member carries any other text. Because they are const, code using them gets the value at
 * compile time, and renaming a member changes both the reference and the value together.
 */
namespace RalveDor.AppReports.Builders
{
    /// <summary>Hidden-string holder named by TrialBalanceStatementData.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class ReportTextKeys
    {
        /// <summary>
        /// For example, AggregationTargetLevel yields the text "AggregationTargetLevel", not a
        /// level number.
        /// </summary>
        internal const string AggregationTargetLevel = nameof(AggregationTargetLevel);
        internal const string BalanceCredit = nameof(BalanceCredit);
        internal const string BalanceDebit = nameof(BalanceDebit);
        internal const string BalanceZero = nameof(BalanceZero);
        internal const string ClosingDifference = nameof(ClosingDifference);
        internal const string ComparisonCaption = nameof(ComparisonCaption);
        /// <summary>
        /// The five ComparisonDuration members are distinct constants, and each value differs
        /// exactly as its name differs.
        /// </summary>
        internal const string ComparisonDurationDifferent = nameof(ComparisonDurationDifferent);
        internal const string ComparisonDurationDifferentNote = nameof(ComparisonDurationDifferentNote);
        internal const string ComparisonDurationIrregular = nameof(ComparisonDurationIrregular);
        internal const string ComparisonDurationLonger = nameof(ComparisonDurationLonger);
        internal const string ComparisonDurationShorter = nameof(ComparisonDurationShorter);
        internal const string EndDifference = nameof(EndDifference);
        internal const string IsReconciled = nameof(IsReconciled);
        internal const string OpeningDifference = nameof(OpeningDifference);
        internal const string OpeningSnapshotCaption = nameof(OpeningSnapshotCaption);
        internal const string OpeningSnapshotOnDate = nameof(OpeningSnapshotOnDate);
        internal const string PeriodOf = nameof(PeriodOf);
        internal const string PostClosingReconciled = nameof(PostClosingReconciled);
        internal const string RangeDash = nameof(RangeDash);
        internal const string ReconciliationMismatch = nameof(ReconciliationMismatch);
        /// <summary>
        /// ReconciliationTolerance is a string holding its own name, not a numeric tolerance, so it
        /// carries no amount to compare against.
        /// </summary>
        internal const string ReconciliationTolerance = nameof(ReconciliationTolerance);
        internal const string StatementComparisonCaption = nameof(StatementComparisonCaption);
        internal const string StatementComparisonMessage = nameof(StatementComparisonMessage);
        internal const string StatementComparisonPeriod = nameof(StatementComparisonPeriod);
        internal const string TrialBalanceComparisonRowsAppended = nameof(TrialBalanceComparisonRowsAppended);
    }
}
