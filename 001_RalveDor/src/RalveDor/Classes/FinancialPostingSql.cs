/*
 * Collects statement names for posting, fiscal-period checks and currency revaluation runs as
 * string constants that callers pass where statement text is expected. Each value comes from
 * nameof and so equals its identifier: for example, SelectLastInsertId holds the text
 * SelectLastInsertId.
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class FinancialPostingSql
    {
        public const string CountCurrencyRevaluationRunsByCode = nameof(CountCurrencyRevaluationRunsByCode);
        public const string InsertCurrencyRevaluationRun = nameof(InsertCurrencyRevaluationRun);
        public const string InsertCurrencyRevaluationRunDetail = nameof(InsertCurrencyRevaluationRunDetail);
        public const string SelectAccountIdByIacDailyAccountCode = nameof(SelectAccountIdByIacDailyAccountCode);
        public const string SelectAccountIdByLadaFarwaqByCode = nameof(SelectAccountIdByLadaFarwaqByCode);
        public const string SelectCurrencyRevaluationRunForReverse = nameof(SelectCurrencyRevaluationRunForReverse);
        public const string SelectCycleCloseReversalGuardMessage = nameof(SelectCycleCloseReversalGuardMessage);
        public const string SelectIsPostingDatePeriodClosed = nameof(SelectIsPostingDatePeriodClosed);
        /// <summary>
        /// Because these are const, each value is copied into the calling code at build time.
        /// Renaming a member with a refactoring tool changes its value as well.
        /// </summary>
        public const string SelectLastInsertId = nameof(SelectLastInsertId);
        public const string UpdateCurrencyRevaluationRunRegRefs = nameof(UpdateCurrencyRevaluationRunRegRefs);
    }
}
