/*
 * Supplies compile-time string constants for report styling and labels. The two font members hold
 * the same literal face name. Every other member is set with nameof, so its value is exactly its
 * own identifier, and renaming a member changes the text it yields.
 */
namespace RalveDor.AppReports.Builders
{
    /// <summary>Hidden-string holder named by JournalBookStatementReportBuilder.cs: each text member returns its own name;
    /// nothing is decoded. The two font faces are the one the other builders here write out.</summary>
    internal static class ReportStyleHelper
    {
        /// <summary>
        /// Font_Normal and Font_Bold are equal, so picking one or the other changes no face name.
        /// </summary>
        internal const string Font_Normal = "Tajawal";
        internal const string Font_Bold = "Tajawal";
        internal const string AccNumber = nameof(AccNumber);
        internal const string BalanceLabel = nameof(BalanceLabel);
        internal const string ChequeBelongsLabel = nameof(ChequeBelongsLabel);
        internal const string ChequeNoLabel = nameof(ChequeNoLabel);
        internal const string ColAccName = nameof(ColAccName);
        internal const string Credit = nameof(Credit);
        internal const string Date = nameof(Date);
        internal const string DateLabel = nameof(DateLabel);
        internal const string Debit = nameof(Debit);
        internal const string DebitMarker = nameof(DebitMarker);
        internal const string DetailsLabel = nameof(DetailsLabel);
        internal const string DocumentLabel = nameof(DocumentLabel);
        internal const string HeaderDebitSortColumn = nameof(HeaderDebitSortColumn);
        internal const string HeaderZero = nameof(HeaderZero);
        /// <summary>
        /// The Line_ members follow the same nameof rule, so Line_Total yields "Line_Total" and
        /// Line_Header yields "Line_Header".
        /// </summary>
        internal const string Line_Data = nameof(Line_Data);
        internal const string Line_Header = nameof(Line_Header);
        internal const string Line_TableHeader = nameof(Line_TableHeader);
        internal const string Line_Total = nameof(Line_Total);
        internal const string Remark = nameof(Remark);
        internal const string TotalLabel = nameof(TotalLabel);
        internal const string TotalZero = nameof(TotalZero);
    }
}
