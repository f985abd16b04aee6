/*
 * Landscape A5 variant of the A4 shift reconciliation report, keeping its layout and changing only
 * paper size, orientation and margins.
 */
using System.Drawing.Printing;
using DevExpress.XtraReports.UI;
using RalveDor.Classes;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// نسخهٔ A5 افقی گزارش.
    /// </summary>
    public sealed class RptPosShiftReconciliationA5 : RptPosShiftReconciliationA4
    {
        public RptPosShiftReconciliationA5()
        {
            PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A5;
            Landscape = true;
            // This runs after the base constructor, so these margins replace any it set.
            Margins = new DevExpress.Drawing.DXMargins(25f, 25f, 20f, 20f);
        }
    }
}
