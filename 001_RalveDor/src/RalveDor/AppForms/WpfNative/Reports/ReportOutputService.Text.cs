namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed partial class ReportOutputService
    {
        /// <summary>Arabic/English text pair given at the call; the program's interface is Arabic, so the Arabic text is shown.</summary>
        internal static string T(string arabic, string english) => arabic;
    }
}
