/*
 * Hosts the first-run setup surface in the settings-section base framework. BuildSurface creates
 * the FirstRunWizard control and routes its Completed, Dismissed and CloseRequested events to
 * Close, with Completed first showing an information message. InitializeSurfaceContent lays out
 * that same control, so BuildSurface must have run first.
 */
namespace RalveDor.AppForms.SystemTools
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using RalveDor.AppForms.Settings;
    using RalveDor.AppClasses.SystemTools;
    using ItemCatalog.Views;

    public sealed class FrmFirstRunWizardWpfHost : SettingsSectionHostBase
    {
        protected override string PermissionKey => Localization2.UiStrings.aij();

        protected override string TitleText => Localization2.UiStrings.aiK();

        private FirstRunWizard _surface;

        protected override UIElement BuildSurface(bool canEdit)
        {
            // Setup is refused while it is locked, unless the developer session is unlocked; the
            // exception is marked user-facing.
            if (MelroliaFirstRunService.IsInitialSetupLocked && !MelroliaDeveloperGate.IsSessionUnlocked)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(Messages.MessageTexts.BCl()));

            // A null saved user name becomes an empty string before trimming.
            var user = (global::App.AppSettings2.Default.CurrUserName ?? string.Empty).Trim();
            // Email recovery is asked for only when the user is an admin with no recovery
            // configured.
            var needsEmailRecovery = RalveDor.AppClasses.UserAndLogin.MelroliaPasswordRecoveryService.IsAdminUser(user)
                                     && !RalveDor.AppClasses.UserAndLogin.MelroliaPasswordRecoveryService.HasRecovery(user);
            _surface = new FirstRunWizard(MelroliaFirstRunService.GetStatus(), user, needsEmailRecovery, false, false);
            _surface.Completed += () =>
            {
                RalveDor.MessageBox.Show(Localization2.UiStrings.iJp(),
                    Localization2.UiStrings.iJQ(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.OK,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                Close();
            };
            _surface.Dismissed += Close;
            _surface.CloseRequested += Close;
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.BuildLayout();
        }
    }
}
