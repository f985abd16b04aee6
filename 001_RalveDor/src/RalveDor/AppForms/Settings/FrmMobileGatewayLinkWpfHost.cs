using System.Windows;

namespace RalveDor.AppForms.Settings
{
    /// <summary>Hosts MobileGatewayLinkWpfSurface; opened by NavigationRouter and FrmSystemSettingsWpf.</summary>
    public sealed class FrmMobileGatewayLinkWpfHost : SettingsSectionHostBase
    {
        private MobileGatewayLinkWpfSurface _surface;

        /// <summary>The callers check the system-settings view permission before opening it.</summary>
        protected override string PermissionKey
        {
            get { return nameof(FrmSystemSettingsWpf); }
        }

        /// <summary>Hidden-style title: its own name.</summary>
        protected override string TitleText
        {
            get { return nameof(FrmMobileGatewayLinkWpfHost); }
        }

        protected override UIElement BuildSurface(bool canEdit)
        {
            _surface = new MobileGatewayLinkWpfSurface(canEdit);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }
}
