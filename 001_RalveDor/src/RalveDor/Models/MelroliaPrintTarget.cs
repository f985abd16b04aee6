namespace RalveDor.Models
{
    /// <summary>
    /// Where one print job goes: the effective profile, its settings and printer, where that
    /// printer came from, or the refusal (reason and what to do) when the job must not print.
    /// </summary>
    public sealed class MelroliaPrintTarget
    {
        public string ProfileKey { get; set; }
        public SettingsService.Printing.PrintConfig Config { get; set; }
        public string PrinterName { get; set; }
        public MelroliaPrinterSource PrinterSource { get; set; }
        public bool IsRefused { get; set; }
        public string RefusalReason { get; set; }
        public string RefusalAction { get; set; }
    }
}
