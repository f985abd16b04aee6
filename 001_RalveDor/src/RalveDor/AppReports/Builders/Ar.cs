/*
 * Supplies report-builder code with compile-time string keys grouped under a nested Text class;
 * because C# forbids two members with one name in a class, these constants are also distinct
 * values, compared case-sensitively.
 */
namespace RalveDor.AppReports.Builders
{
    /// <summary>Hidden-string holder named by FinancialStatementPackageReports.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class Ar
    {
        /// <summary>
        /// Callers reach these members through Ar.Text; renaming any member here also changes the
        /// string it holds, since nameof yields the identifier itself.
        /// </summary>
        internal static class Text
        {
            internal const string Be7 = nameof(Be7);
            internal const string Fd1 = nameof(Fd1);
            internal const string GX9 = nameof(GX9);
            internal const string Gfx = nameof(Gfx);
            internal const string RF2 = nameof(RF2);
            internal const string ReportGeneralLedger = nameof(ReportGeneralLedger);
            internal const string ReportJournalDetailsRows = nameof(ReportJournalDetailsRows);
            internal const string ReportJournalHeadsRows = nameof(ReportJournalHeadsRows);
            internal const string YY = nameof(YY);
            internal const string aA6 = nameof(aA6);
            internal const string aBs = nameof(aBs);
            internal const string aTk = nameof(aTk);
            internal const string j7h = nameof(j7h);
            internal const string j7t = nameof(j7t);
            internal const string j7u = nameof(j7u);
            internal const string j7w = nameof(j7w);
            internal const string j7x = nameof(j7x);
            internal const string j7y = nameof(j7y);
            internal const string j7z = nameof(j7z);
            internal const string j8a = nameof(j8a);
            internal const string momo = nameof(momo);
            internal const string yO = nameof(yO);
            internal const string الفترة = nameof(الفترة);
            internal const string كل = nameof(كل);
            internal const string لك = nameof(لك);
            /// <summary>
            /// The value keeps the underscore exactly as written in the identifier; nameof does not
            /// turn it into a space.
            /// </summary>
            internal const string مرجع_التكلفة = nameof(مرجع_التكلفة);
            internal const string من = nameof(من);
        }
    }
}
