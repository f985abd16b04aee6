/*
 * Hosts a WPF surface for a settings section, choosing which permission key gates it and passing
 * edit and delete rights into the surface it builds.
 */
using System.Windows;
using RalveDor.Permission;

namespace RalveDor.AppForms.Sync
{
    public class FrmHybridStationWpfHost : Settings.SettingsSectionHostBase
    {
        private HybridStationWpfSurface _surface;

        protected override string PermissionKey
        {
            get
            {
                var p = PermissionService.For("sync.hybrid");
                // Without a viewable "sync.hybrid" permission, access is checked against
                // "menu.settings" instead.
                return p != null && p.CanView ? "sync.hybrid" : "menu.settings";
            }
        }
        protected override string TitleText { get { return "الهجين والمحطات"; } }
        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // Delete defaults to false when PR is null.
            bool canDelete = PR != null && PR.CanDelete;
            _surface = new HybridStationWpfSurface(canEdit, canDelete);
            return _surface;
        }
        protected override void InitializeSurfaceContent()
        {
            // _surface is only assigned in BuildSurface, so this needs that call to have run
            // first.
            _surface.InitializeSurface();
        }
    }
}
