/*
 * Hosts the projects list surface in the settings-section host under the same permission key as
 * the project dashboard. It creates the surface in BuildSurface and initializes it afterwards.
 */
using System.Windows;
using RalveDor.AppForms.Settings;

namespace RalveDor.AppForms.Projects
{
    public sealed class FrmProjectsCenterWpfHost : SettingsSectionHostBase
    {
        public const string Key = "FrmProjectsCenter";

        private ProjectsCenterWpfSurface _surface;

        protected override string PermissionKey
        {
            get { return "tblProjectsCenter"; }
        }

        protected override string TitleText
        {
            get { return "المشاريع"; }
        }

        protected override UIElement BuildSurface(bool canEdit)
        {
            _surface = new ProjectsCenterWpfSurface(this);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            // Depends on BuildSurface having assigned _surface first.
            _surface.InitializeSurface();
        }
    }
}
