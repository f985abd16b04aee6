/*
 * Provides table and column names as compile-time constants whose values equal their identifiers,
 * so each can be used wherever C# needs a constant, such as switch labels or attribute arguments.
 */
namespace RalveDor.AppReports.Builders
{
    /// <summary>Hidden-string holder named by JournalBookStatementReportBuilder.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaDatabaseSchema
    {
        internal const string JeCredit = nameof(JeCredit);
        internal const string JeDate = nameof(JeDate);
        internal const string JeDebit = nameof(JeDebit);
        internal const string JeIsAnalytical = nameof(JeIsAnalytical);
        internal const string JeLine = nameof(JeLine);
        internal const string JeRegHeadId = nameof(JeRegHeadId);
        internal const string JournalDetailTable = nameof(JournalDetailTable);
        internal const string JournalHeadTable = nameof(JournalHeadTable);
        /// <summary>
        /// TotalDebit and TotalCredit carry no Je prefix, so their string values lack it too.
        /// </summary>
        internal const string TotalCredit = nameof(TotalCredit);
        internal const string TotalDebit = nameof(TotalDebit);
    }
}
