/*
 * Gives the daily reconciliation report its texts as constants equal to their own identifiers,
 * plus three methods that return text. Text builds a different string for each numeric id, so many
 * texts come from one method.
 */
namespace RalveDor.AppReports.Operations
{
    /// <summary>Hidden-string holder named by RptDailyReconcile.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaUiTexts
    {
        internal const string AccordingAction = nameof(AccordingAction);
        internal const string ErrorTitle = nameof(ErrorTitle);
        internal const string Input = nameof(Input);
        internal const string ModuleCode = nameof(ModuleCode);
        internal const string Money = nameof(Money);
        internal const string NoData = nameof(NoData);
        internal const string Reconciliation = nameof(Reconciliation);
        internal const string ReportFooter = nameof(ReportFooter);
        internal const string ReportLoadError = nameof(ReportLoadError);
        internal const string Separator = nameof(Separator);
        internal const string ValidationTitle = nameof(ValidationTitle);
        internal static string FormatString(params object[] args) => nameof(FormatString);
        internal static string SumFormat(params object[] args) => nameof(SumFormat);
        /// <summary>
        /// The id is written as at least four uppercase hex digits after "Text": Text(26) gives
        /// "Text001A" and Text(65536) gives "Text10000". A negative int is shown in two's
        /// complement, so Text(-1) gives "TextFFFFFFFF".
        /// </summary>
        internal static string Text(int id) => nameof(Text) + id.ToString("X4");
    }
}
