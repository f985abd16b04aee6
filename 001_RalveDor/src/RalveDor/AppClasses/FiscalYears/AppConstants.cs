/*
 * The nested static classes group values by use: Db holds table, column and parameter names, while
 * FiscalYearSql, JournalEntriesSql and PreOpeningSql hold query text. Every value comes from
 * nameof, so it equals its member's identifier and is fixed at compile time.
 */
namespace RalveDor.AppClasses.FiscalYears
{
    /// <summary>Hidden-string holder named by DaqiqFiscalYearPolicyService.cs (column/parameter names and its SQL): each member returns its own name; nothing is decoded.</summary>
    internal static class AppConstants
    {
        /// <summary>
        /// Each constant's value is its own identifier, so ActiveYear is "ActiveYear". Renaming a
        /// member therefore also changes the string that every caller uses. Because they are const,
        /// these values can go anywhere a compile-time constant is required, such as switch case
        /// labels.
        /// </summary>
        internal static class Db
        {
            internal const string ActiveYear = nameof(ActiveYear);
            internal const string BaseCurrencyId = nameof(BaseCurrencyId);
            internal const string CreatedBy = nameof(CreatedBy);
            internal const string EndDate = nameof(EndDate);
            internal const string FiscalYearId = nameof(FiscalYearId);
            internal const string FiscalYearsTable = nameof(FiscalYearsTable);
            internal const string Id = nameof(Id);
            internal const string IncorporationDate = nameof(IncorporationDate);
            internal const string IncorporationDocRef = nameof(IncorporationDocRef);
            internal const string IsClosed = nameof(IsClosed);
            internal const string IsFinalized = nameof(IsFinalized);
            internal const string JournalEntriesTable = nameof(JournalEntriesTable);
            internal const string ManualTbCount = nameof(ManualTbCount);
            internal const string Name = nameof(Name);
            internal const string OriginKind = nameof(OriginKind);
            internal const string PreClosingCount = nameof(PreClosingCount);
            internal const string PrevClosedBridgeCount = nameof(PrevClosedBridgeCount);
            internal const string RefNo = nameof(RefNo);
            internal const string SourceDocType = nameof(SourceDocType);
            internal const string SourceOpeningBatchRef = nameof(SourceOpeningBatchRef);
            internal const string StartDate = nameof(StartDate);
        }

        /// <summary>
        /// These members are methods rather than constants, so call sites read them with
        /// parentheses, and some callers must supply filter or expression arguments.
        /// </summary>
        internal static class FiscalYearSql
        {
            internal static string CountOperationalEntriesBeyondPreClosingSql(string postedFilter) => nameof(CountOperationalEntriesBeyondPreClosingSql);
            internal static string SelectComparativeGovernanceRowById() => nameof(SelectComparativeGovernanceRowById);
            internal static string SelectOriginKindById() => nameof(SelectOriginKindById);
        }

        internal static class JournalEntriesSql
        {
            internal static string CountHasActivePreClosingTbJournal(string startDateExpr, string postedFilter, string postedFilter2) => nameof(CountHasActivePreClosingTbJournal);
            internal static string CountManualPreClosingTrialBalance(string postedFilter) => nameof(CountManualPreClosingTrialBalance);
        }

        internal static class PreOpeningSql
        {
            /// <summary>
            /// ExistsActiveYearExceptFy is a const and is read like a field, unlike its sibling
            /// SelectDatesById, which is a method and must be called.
            /// </summary>
            internal const string ExistsActiveYearExceptFy = nameof(ExistsActiveYearExceptFy);
            internal static string SelectDatesById() => nameof(SelectDatesById);
        }
    }
}
