/*
 * Report host form for schedule disclosures. InitialContext must be assigned before the surface is
 * built, because CreateReportSurface passes it on and TitleText reads it.
 */
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative.Reports;
using SalesStatements;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmScheduleDisclosureWpfHost : MelroliaReportHost
    {
        public ScheduleDisclosureDrill InitialContext { get; set; }

        protected override string LegacyPermissionKey
            => Localization2.UiStrings.SetupFormKey();

        /// <summary>
        /// With no context assigned, the generic report title is used.
        /// </summary>
        protected override string TitleText
            => InitialContext == null ? Localization2.UiStrings.ReportTitle() : InitialContext.Title;

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
            => new ScheduleDisclosureSurface(this, permissions, InitialContext);
    }
}
