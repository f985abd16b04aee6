/*
 * Hosts the invoices register screen. It supplies the legacy permission key and takes its title
 * from the display name of the catalog entry. It builds an InvoiceRegisterReport surface bound to
 * this host and to the permissions it is given.
 */
using SalesStatements;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// مضيف شاشة سجل الفواتير.
    /// </summary>
    public sealed class FrmInvoicesRegisterWpfHost : DaqiqReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return ReportPermissionKeys.LegacyInvoicesRegister; }
        }

        protected override string TitleText
        {
            get { return ReportCatalog.GetDefinition(ReportCatalogKeys.InvoicesRegister).DisplayName; }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new InvoiceRegisterReport(this, permissions);
        }
    }
}
