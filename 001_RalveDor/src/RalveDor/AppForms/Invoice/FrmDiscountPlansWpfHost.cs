/*
 * Hosts the discount plan manager as a settings-style section with "FrmDiscountPlans" as its
 * PermissionKey. BuildSurface creates the surface and InitializeSurfaceContent later fills it, so
 * the second relies on the first having run.
 */
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>Full native discount plan manager host.</summary>
    public sealed class FrmDiscountPlansWpfHost : SettingsSectionHostBase
    {
        /// <summary>
        /// Set by BuildSurface and used by InitializeSurfaceContent.
        /// </summary>
        private DiscountPlansWpfSurface _surface;

        protected override string PermissionKey { get { return "FrmDiscountPlans"; } }
        protected override string TitleText { get { return MelroliaContent.DocDiscountPlansTitle; } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            _surface = new DiscountPlansWpfSurface(this, canEdit);
            // Hands the surface's tracker to the close guard for this form.
            FormKit.WireCloseGuard(this, _surface.Tracker, null);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }
    }
}
