/*
 * Hosts a WPF revenue-entry surface in a settings-section form and keeps the form title and
 * voucher id in step with it. BuildSurface creates the surface seeded with SanadId and listens for
 * its title changes. InitializeSurfaceContent depends on that surface already existing, and wires
 * a close guard that offers to save tracked changes.
 */
using System.Windows;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Revenues
{
    /// <summary>
    /// میزبان WPF فرم درآمد (SettingsSectionHostBase).
    /// </summary>
    public sealed class FrmRevenueEntryWpfHost : SettingsSectionHostBase
    {
        private RevenueEntryWpfSurface _surface;

        public int SanadId { get; set; }

        protected override string PermissionKey => PermissionKeys.FrmRevenueEntry;

        protected override string TitleText =>
            SanadId > 0 ? PersianText.RevenueEntryWpfHost_TitleExisting : PersianText.RevenueEntryWpfHost_TitleNew;

        protected override UIElement BuildSurface(bool canEdit)
        {
            _surface = new RevenueEntryWpfSurface(this, PR) { InitialSanadId = SanadId };
            _surface.TitleChanged += UpdateFormTitleFromSurface;
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
            FormKit.WireCloseGuard(this, _surface.Tracker, () => _surface.TrySave());
        }

        /// <summary>
        /// ویرایش سند پس از ایجاد فرم، بدون بازسازی surface.
        /// </summary>
        public void InitEditSanadFromOutside(int sanadId)
        {
            // Before the surface exists, the id is only stored, and BuildSurface later passes it
            // as InitialSanadId.
            if (_surface == null)
            {
                SanadId = sanadId;
                return;
            }

            // SanadId changes only when the surface reports the voucher opened, so a failed open
            // keeps the previous id.
            if (_surface.OpenVoucherFromOutside(sanadId))
                SanadId = sanadId;
        }

        private void UpdateFormTitleFromSurface(string formTitle)
        {
            // Ignores blank titles and titles that arrive after the form is disposed.
            if (IsDisposed || string.IsNullOrWhiteSpace(formTitle)) return;
            Text = formTitle;
        }
    }
}
