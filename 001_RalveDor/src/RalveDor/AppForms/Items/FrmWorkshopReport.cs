/*
 * Hosts the workshop report. The constructor sets the window caption and name, the overrides
 * supply the permission key and title, and CreateReportSurface hands this host and its permissions
 * to a new WorkshopReportSurface.
 */
using App.Transfers.Views;
using RalveDor.AppForms.WpfNative.Reports;

namespace RalveDor.AppForms.Items
{
    public sealed class FrmWorkshopReport : MelroliaReportHost
    {
        public FrmWorkshopReport()
        {
            Text = "تقرير إنجاز الورشة";
            Name = "FrmWorkshopReport";
        }

        protected override string LegacyPermissionKey
        {
            get { return "FrmWorkshopReport"; }
        }

        protected override string TitleText
        {
            get { return "تقرير إنجاز الورشة"; }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new WorkshopReportSurface(this, permissions);
        }
    }
}
