namespace RalveDor.AppReports.Common
{
    /// <summary>Keyed message lookup named by StandardGridPrintExportService.cs: a key returns itself (no catalogue ships; nothing is decoded).</summary>
    public sealed class ErrorMessageService
    {
        public static ErrorMessageService Instance { get; } = new ErrorMessageService();

        public string GetMessage(string key) => key;
    }
}
