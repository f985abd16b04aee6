global using DaqiqReportLaunch = RalveDor.Classes.MelroliaReportLaunch;
using System;
using System.Windows.Forms;
using DevExpress.XtraReports.UI;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// Print Center launch gate: resolves profile from report fields when caller omits
    /// it, then routes through <see cref="MelroliaPrintCenterService.PrintOrPreview(XtraReport,string,bool?)"/>.
    /// </summary>
    public static class MelroliaReportLaunch
    {
        /// <summary>
        /// Print-center launch gate: resolves the profile key from the report when the
        /// caller omits it, then routes through the central print-or-preview service.
        /// </summary>
        public static void Preview(XtraReport rpt, string profileKey = null)
        {
            if (rpt == null)
            {
                return;
            }

            try
            {
                // A blank key makes the service derive the profile from the report itself.
                string resolved = string.IsNullOrWhiteSpace(profileKey)
                    ? MelroliaPrintCenterService.ResolveProfileKeyFromReport(rpt)
                    : profileKey;

                // Any exception here shows an alert instead of propagating, so callers need no
                // handler.
                MelroliaPrintCenterService.PrintOrPreview(rpt, resolved);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.ShowErrorAlert(
                    ex,
                    "تعذّر فتح معاينة التقرير.",
                    null,
                    MelroliaErrorCategory.Printing,
                    "MelroliaReportLaunch:Preview");
            }
        }

        /// <summary>
        /// Applies the Print Center printer to the report without opening a preview,
        /// then applies the cost-visibility guard.
        /// </summary>
        public static void ApplyPrinterOnly(XtraReport rpt, string profileKey)
        {
            if (rpt == null)
            {
                return;
            }

            try
            {
                // The printer is assigned only when the target is not refused and names a printer;
                // otherwise the report keeps its current PrinterName.
                MelroliaPrintTarget target = MelroliaPrintTargetResolver.Resolve(rpt, profileKey, null);
                if (!target.IsRefused && !string.IsNullOrWhiteSpace(target.PrinterName))
                {
                    rpt.PrinterName = target.PrinterName;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogException(
                    ex,
                    MelroliaErrorCategory.Printing,
                    "MelroliaReportLaunch:ApplyPrinterOnly");

                // A warning is shown, but execution continues to the cost guard.
                MessageBox.Show(
                    "تعذّر تطبيق إعدادات الطباعة على المعاينة.",
                    "طباعة",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            // Outside the try, so the cost guard runs even when printer resolution failed.
            MelroliaReportCostGuard.Apply(rpt);
        }
    }
}
