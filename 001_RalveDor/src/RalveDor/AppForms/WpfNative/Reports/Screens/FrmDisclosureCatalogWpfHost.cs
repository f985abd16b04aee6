/*
 * Hosts the disclosure catalog screen in the report host, supplying its permission key, title and
 * DisclosureCatalogForm surface.
 */
namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmDisclosureCatalogWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return Localization2.UiStrings.ahf(); } }

        protected override string TitleText { get { return Localization2.UiStrings.GLH(); } }

        protected override RalveDor.AppForms.WpfNative.Reports.IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            // Passes itself and the received permissions to the form.
            return new App.Disclosures.DisclosureCatalogForm(this, permissions);
        }
    }
}
