namespace RalveDor.AppReports.Common
{
    /// <summary>Report font faces named by the statement builders; each is the face the builders write out ("Tajawal").</summary>
    public static class MelroliaFonts
    {
        public const string FontFamily = "Tajawal";
        public const string CaptionFontFamily = "Tajawal";
    }

    public static class ArabicUiFontHelper
    {
        public static string GetUiFontFamilyName() => MelroliaFonts.FontFamily;
        public static string GetStatementBodyFontFamilyName() => MelroliaFonts.FontFamily;
    }

    public static class AccountingReportFontCatalog
    {
        public const string NaskhPrimaryPrintFamily = MelroliaFonts.FontFamily;
    }
}
