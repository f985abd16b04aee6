/*
 * Defines the sales analytics report window. It sets the form name and caption, supplies a
 * permission key and title through base-class overrides, and creates a SalesAnalyticsReport
 * surface bound to this form and the given permissions.
 */
using App;
using RalveDor.AppForms.WpfNative.Reports;

namespace RalveDor.AppReports.Operations
{
    public sealed class FrmSalesAnalyticsWpf : MelroliaReportHost
    {
        internal const string Key = "RptOpsSalesByItemCat";

        public FrmSalesAnalyticsWpf()
        {
            Name = "FrmSalesAnalytics";
            Text = "پرفروش‌ترین کالا و عملکرد فروشنده";
        }
        protected override string LegacyPermissionKey
        {
            get { return "FrmSalesAnalytics"; }
        }

        protected override string TitleText
        {
            get { return "پرفروش‌ترین کالا و عملکرد فروشنده"; }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new SalesAnalyticsReport(this, permissions);
        }
    }
}
