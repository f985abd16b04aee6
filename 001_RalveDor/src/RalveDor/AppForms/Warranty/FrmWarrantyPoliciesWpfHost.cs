/*
 * Shows the warranty policy editor in a host form built on SettingsSectionHostBase. The form
 * supplies the base class with a permission key, a title, the editor surface and that surface's
 * initialization, and closes itself when the editor asks.
 */
using System.Windows;
using AiTopicModels;
using RalveDor.AppForms.WpfNative;
using Localization2;

namespace RalveDor.AppForms.Warranty
{
    /// <summary>
    /// Standalone WPF host form for Warranty Policies.
    /// Embeds <see cref="WarrantyPolicyEditor"/> through <see cref="Settings.SettingsSectionHostBase"/>.
    /// </summary>
    public sealed class FrmWarrantyPoliciesWpfHost : RalveDor.AppForms.Settings.SettingsSectionHostBase
    {
        private WarrantyPolicyEditor _surface;

        protected override string PermissionKey => UiStrings.afR();
        protected override string TitleText => UiStrings.afS();

        /// <summary>
        /// Closes the form when the editor raises CloseRequested, wires the close guard to the
        /// editor's tracker, and hooks FormClosed so that subscription is removed again.
        /// </summary>
        protected override UIElement BuildSurface(bool canEdit)
        {
            _surface = new WarrantyPolicyEditor(canEdit);
            _surface.CloseRequested += OnSurfaceCloseRequested;
            FormKit.WireCloseGuard(this, _surface.Tracker, null);
            FormClosed += OnFormClosed;
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.Initialize();
        }

        /// <summary>Cancel / Close: host close.</summary>
        private void OnSurfaceCloseRequested()
        {
            Close();
        }

        /// <summary>
        /// Removes the CloseRequested subscription so the editor no longer calls Close on this
        /// form.
        /// </summary>
        private void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (_surface != null)
                _surface.CloseRequested -= OnSurfaceCloseRequested;
        }
    }
}
