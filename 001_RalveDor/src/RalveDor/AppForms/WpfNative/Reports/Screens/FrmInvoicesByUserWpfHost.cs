using System.Runtime.CompilerServices;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;
using SalesStatements;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Takes the permission key and title from frm_rpt_invoicesByUser, and shows its data through a
    /// CashVsCreditSurface.
    /// </summary>
    public sealed class FrmInvoicesByUserWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return frm_rpt_invoicesByUser.LegacyPermissionKey; } }
        protected override string TitleText { get { return frm_rpt_invoicesByUser.ReportTitle; } }
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions) { return new CashVsCreditSurface(this, permissions); }
    }
}

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Keys of the invoices-by-user screen, named by its host: the permission key is the one the main
    /// menu checks (the legacy report's name), the title its own name.
    /// </summary>
    internal static class frm_rpt_invoicesByUser
    {
        public const string LegacyPermissionKey = nameof(RalveDor.AppReports.Operations.RptOpsInvoicesByUser);
        public const string ReportTitle = nameof(ReportTitle);
    }
}
