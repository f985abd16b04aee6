/*
 * Resolves a printer profile key for a paper size through the print service, then applies that
 * profile's output guards to an XtraReport.
 */
using System.Drawing.Printing;
using DevExpress.XtraReports.UI;
using RalveDor.Models;

namespace App
{
    // Printer profile helpers delegate to the centralized print service
    internal static class PaperSizeHelper
    {
        internal static string GetPrinterProfileKey(global::RalveDor.Classes.SanadPaperSize paperSize)
        {
            return RalveDor.Classes.SanadPrintService.ResolvePrinterProfileKey(paperSize);
        }

        internal static void ApplyPaperGuards(global::DevExpress.XtraReports.UI.XtraReport report, global::RalveDor.Classes.SanadPaperSize paperSize)
        {
            // A null report returns before the profile key is resolved, so no profile lookup
            // happens.
            if (report == null) return;
            global::RalveDor.Models.MelroliaPrintCenterService.ApplyOutputGuards(report, GetPrinterProfileKey(paperSize));
        }
    }
}
