/*
 * Hosts the WPF multi-voucher surface inside the settings-section host base. BuildSurface creates
 * and stores the surface, and InitializeSurfaceContent initializes it and wires the close guard to
 * its tracker, so BuildSurface must run first.
 */
using System.Windows;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.Settings;
using RalveDor.Permission;

namespace RalveDor.AppForms.Sanadat
{
    /// <summary>سند دسته‌ای WPF تمام‌پهنا — زیر روت سبک‌دار</summary>
    public sealed class FrmMultiVoucherWpfHost : SettingsSectionHostBase
    {
        private MultiVoucherWpfSurface _surface;

        /// <summary>
        /// Read only when BuildSurface runs, where it is copied into the surface's InitialSanadId,
        /// so set it before the surface is built.
        /// </summary>
        public int SanadId { get; set; }

        protected override string PermissionKey => DaqStrCatalog.SKF_Sanadat_FrmSanad;
        protected override string TitleText => DaqStrCatalog.SKF_Sanadat_MvWpf_Title;

        protected override UIElement BuildSurface(bool canEdit)
        {
            _surface = new MultiVoucherWpfSurface(this, PR) { InitialSanadId = SanadId };
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
            FormKit.WireCloseGuard(this, _surface.Tracker);
        }
    }
}
