/*
 * Holds the format, mask and file-name keys used by the income comparison screen, each a const
 * equal to its identifier through nameof. None contains a brace placeholder, so string.Format with
 * one returns it unchanged.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptComprehensiveIncomeComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class Formats
    {
        internal const string Date = nameof(Date);
        internal const string DateMask = nameof(DateMask);
        internal const string MaskSettingName = nameof(MaskSettingName);
        internal const string ParenthesesPercent = nameof(ParenthesesPercent);
        internal const string ParenthesesV12 = nameof(ParenthesesV12);
        internal const string PercentValue = nameof(PercentValue);
        internal const string Percentage = nameof(Percentage);
        internal const string ReportFileName = nameof(ReportFileName);
        internal const string UnsignedV12 = nameof(UnsignedV12);
    }
}
