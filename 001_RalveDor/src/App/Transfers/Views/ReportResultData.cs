/*
 * Pairs a loaded workshop report with the filter caption captured alongside it.
 */
using RalveDor.Classes;

namespace App.Transfers.Views
{
    internal sealed class ReportResultData
    {
        public WorkshopReportService.ReportResult Report;
        public string FilterText;
    }
}
