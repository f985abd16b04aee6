using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Child (drill-down) report form for the statement chart-of-accounts roots.
    /// </summary>
    public sealed class FrmRootDisclosuresWpfHost : MelroliaReportHost
    {
        /// <summary>
        /// The drill-down target; the surface is built from it.
        /// </summary>
        public RootDisclosureDrill InitialContext { get; set; }

        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.ahg(); }
        }

        protected override string TitleText
        {
            // Without a drill context the title falls back to a fixed string; otherwise the
            // drilled root's own title is shown.
            get { return InitialContext == null ? Localization2.UiStrings.ahH() : InitialContext.Title; }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            // The surface is built from InitialContext as set at this point, so the context must
            // be assigned before the surface is created.
            return new SalesStatements.RootDisclosureReport(this, permissions, InitialContext);
        }
    }
}
