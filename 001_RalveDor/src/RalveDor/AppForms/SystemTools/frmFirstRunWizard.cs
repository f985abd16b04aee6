namespace RalveDor.AppForms.SystemTools
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using RalveDor.AppClasses.SystemTools;
    using RalveDor.AppClasses.UserAndLogin;
    using RalveDor.AppForms.WpfNative;
    using RalveDor.Classes;
    using RalveDor.Models;
    using WinForms = System.Windows.Forms;

    /// <summary>
    /// First-run / setup entry points. Opens the native <see cref="FirstRunWizardWindow"/>;
    /// persistence logic lives in <see cref="MelroliaFirstRunService"/>.
    /// </summary>
    public static class FrmFirstRunWizard
    {
        // Session gate: the startup gate runs at most once per session.
        private static bool _gateHandledThisSession;

        // Reset the gate after a database switch so the new database's first-run wizard can fire.
        static FrmFirstRunWizard()
        {
            MelroliaDatabaseContext.Register(Localization2.UiStrings.aij(), () => _gateHandledThisSession = false);
        }

        // Reads the owner user name from the database; falls back to the baseline admin username.
        public static string ResolveDefaultOwnerUserName()
        {
            try
            {
                using (var db = new DatabaseAccess())
                {
                    var scalar = db.ExecuteScalar(Localization2.UiStrings.gVe(), null);
                    // Null, DBNull and whitespace-only results all fall back to the baseline name,
                    // so callers always get a name.
                    var userName = scalar == null || scalar == DBNull.Value
                        ? null
                        : Convert.ToString(scalar).Trim();
                    if (!string.IsNullOrWhiteSpace(userName))
                        return userName;
                }
            }
            catch
            {
                // fall through to baseline
            }

            return Localization2.UiStrings.aaJ();
        }

        /// <summary>
        /// Runs the native first-run wizard before the login window appears. Outcome is read by the
        /// caller to decide whether to finish startup or exit cleanly.
        /// </summary>
        public static SetupGateOutcome RunInitialSetupBeforeLogin(IntPtr ownerHandle)
        {
            try
            {
                var status = MelroliaFirstRunService.GetStatus();
                // Setup counts as done only when it is completed and has a company identity.
                // Completed without an identity still opens the wizard.
                if (status.Completed && status.HasCompanyIdentity)
                    return SetupGateOutcome.NotNeeded;

                var userName = ResolveDefaultOwnerUserName();
                // Unlike RunStartupGate, this does not check for admin, so recovery is requested
                // for the resolved owner whatever their role.
                var needsEmailRecovery = !MelroliaPasswordRecoveryService.HasRecovery(userName);
                var window = new FirstRunWizardWindow(status, userName, needsEmailRecovery, blockWithoutCompany: false, standaloneDialog: true);
                AttachOwner(window, ownerHandle);
                window.ShowDialog();
                // Only these two outcomes mark the session handled. Any other outcome lets
                // RunStartupGate run the check again later.
                if (window.Outcome == SetupGateOutcome.Completed || window.Outcome == SetupGateOutcome.SecuredAndDeferred)
                    _gateHandledThisSession = true;
                return window.Outcome;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Ui,
                    Localization2.UiStrings.gVF(),
                    Localization2.UiStrings.aij(),
                    handlingAction: Localization2.UiStrings.gVf(),
                    severity: MelroliaErrorSeverity.Error);
                // A failure is only logged, nothing is shown, and startup continues as if setup
                // were not needed.
                return SetupGateOutcome.NotNeeded;
            }
        }

        public static SetupGateOutcome RunStartupGate(IntPtr ownerHandle)
        {
            // The flag is already set before the try, so non-admin exits and failures also count
            // as handled until a database switch resets it.
            if (_gateHandledThisSession)
                return SetupGateOutcome.NotNeeded;
            // Mark as handled up-front so any later call on this surface short-circuits.
            _gateHandledThisSession = true;

            // Declared outside the try so the catch can report whatever was detected before the
            // failure. They stay false if it failed earlier.
            var forcedPasswordChange = false;
            var missingRecovery = false;
            var missingIdentity = false;

            try
            {
                // The gate only applies when the active login is an admin.
                var currentUser = (global::App.AppSettings2.Default.CurrUserName ?? string.Empty).Trim();
                // An empty session user falls back to the owner name read from the database.
                if (string.IsNullOrWhiteSpace(currentUser))
                    currentUser = ResolveDefaultOwnerUserName();
                if (!MelroliaPasswordRecoveryService.IsAdminUser(currentUser))
                    return SetupGateOutcome.NotNeeded;

                var status = MelroliaFirstRunService.GetStatus();
                var needsCompanyIdentity = !status.Completed && !status.HasCompanyIdentity;
                missingRecovery = !MelroliaPasswordRecoveryService.HasRecovery(currentUser);
                forcedPasswordChange = status.OwnerPasswordIsDefault;
                missingIdentity = true;

                // Gate fires only when something is actually missing: first-run wizard not yet
                // completed with a company identity, the current admin has no recovery configured,
                // or the owner is still on the default password.
                if (!needsCompanyIdentity && !missingRecovery && !status.OwnerPasswordIsDefault)
                    return SetupGateOutcome.NotNeeded;

                var window = new FirstRunWizardWindow(status, currentUser, missingRecovery, blockWithoutCompany: !needsCompanyIdentity, standaloneDialog: true);
                AttachOwner(window, ownerHandle);
                window.ShowDialog();
                return window.Outcome;
            }
            catch (Exception ex)
            {
                var trackedId = MelroliaErrorHandling.LogException(ex,
                    MelroliaErrorCategory.Ui,
                    Localization2.UiStrings.gVG(),
                    Localization2.UiStrings.aij(),
                    handlingAction: Localization2.UiStrings.gVg(),
                    entityName: Localization2.UiStrings.gVH(),
                    severity: MelroliaErrorSeverity.Error);
                // The user is warned as well as the error being logged. A blank trackedId is
                // handled inside ShowGateWarning.
                ShowGateWarning(ownerHandle, trackedId, missingIdentity, forcedPasswordChange, missingRecovery);
                return SetupGateOutcome.NotNeeded;
            }
        }

        private static void ShowGateWarning(IntPtr owner, string trackedId,
            bool includeIdentity, bool includePassword, bool includeRecovery)
        {
            try
            {
                var lines = Localization2.UiStrings.gVh();
                // Password and recovery lines are added only for flags that are set. When neither
                // is set, one generic line replaces them.
                if (!includeIdentity)
                {
                    lines += Environment.NewLine + Environment.NewLine + Localization2.UiStrings.gVI()
                        + Environment.NewLine + Localization2.UiStrings.gVi();
                }
                else if (includePassword || includeRecovery)
                {
                    lines += Environment.NewLine + Environment.NewLine + Localization2.UiStrings.gVJ();
                    if (includePassword)
                        lines += Environment.NewLine + Localization2.UiStrings.gVj();
                    if (includeRecovery)
                        lines += Environment.NewLine + Localization2.UiStrings.gVK();
                    lines += Environment.NewLine + Environment.NewLine + Localization2.UiStrings.gVk();
                }
                else
                {
                    lines += Environment.NewLine + Environment.NewLine + Localization2.UiStrings.gVL();
                }

                // A blank tracking id is shown as placeholder text, so the reference line is
                // always present.
                lines += Environment.NewLine + Environment.NewLine + Localization2.UiStrings.oU() + (string.IsNullOrWhiteSpace(trackedId) ? Localization2.UiStrings.ou() : trackedId);
                RalveDor.MessageBox.Show(lines,
                    Localization2.UiStrings.gVl(),
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Warning,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.RightAlign | WinForms.MessageBoxOptions.RtlReading);
            }
            catch (Exception popupEx)
            {
                // A failing popup is only traced, never rethrown, so the caller's catch still
                // returns its outcome.
                Trace.WriteLine(Localization2.UiStrings.gVM() + popupEx.Message);
            }
        }

        // Entry point for callers holding a WinForms owner; routes through the native window.
        public static SetupGateOutcome ShowIfNeeded(WinForms.IWin32Window owner)
        {
            // A null owner becomes IntPtr.Zero, so the window opens without an owner.
            return RunStartupGate(owner == null ? IntPtr.Zero : owner.Handle);
        }

        private static void AttachOwner(Window window, IntPtr ownerHandle)
        {
            // Zero means no owner, and the window opens as a top-level window.
            if (ownerHandle == IntPtr.Zero)
                return;
            try
            {
                new System.Windows.Interop.WindowInteropHelper(window).Owner = ownerHandle;
            }
            catch (InvalidOperationException)
            {
                // No valid owner handle - open as a top-level native window instead.
            }
        }
    }
}
