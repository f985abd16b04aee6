global using MelroliaPrintPaper = RalveDor.Models.DaqiqPrintPaper;
global using MelroliaPrinterSource = RalveDor.Models.DaqiqPrinterSource;
namespace RalveDor.Models
{
    public enum DaqiqPrintPaper
    {
        /// <summary>
        /// A4 is 1 and A5 is 2 here, reversed from SanadPaperSize and DaqiqPaperChoices.
        /// </summary>
        Roll = 0,
        /// <summary>The receipt roll, as the print center names the roll paper.</summary>
        ReceiptRoll = Roll,
        A4 = 1,
        A5 = 2,
        Labels = 3
    }

    public enum DaqiqPrinterSource
    {
        JobPrinter = 0,
        DeviceReceiptPrinter = 1,
        Profile = 2,
        GeneralSetting = 3,
        WindowsDefault = 4
    }
}
