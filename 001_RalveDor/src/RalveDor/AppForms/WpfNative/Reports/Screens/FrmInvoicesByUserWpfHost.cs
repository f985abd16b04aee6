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
