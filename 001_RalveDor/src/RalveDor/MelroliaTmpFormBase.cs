/*
 * Serves as a base form that applies the saved DevExpress skin and routes user messages and error
 * reports through the shared ClsMain instance. The constructor hooks the Load event and the global
 * AppearanceChanged event, except in design mode, where it returns before doing either. Load and
 * every AppearanceChanged notification both lead to ApplyCentralAppearance, which sets the saved
 * skin. The Ui* and HandleException helpers log through MelroliaErrorHandling where needed, then
 * show the message only while the form can still display it. Dispose removes the global event
 * handler that the constructor added.
 */
using System;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor
{
    public class MelroliaTmpFormBase : FrmTmp
    {
        /// <summary>
        /// Stays null in design mode because the constructor returns early, which is why the
        /// helpers call it with ?.
        /// </summary>
        protected readonly ClsMain xClsMainBase;

        public MelroliaTmpFormBase()
        {
            if (IsInDesignModeSafe()) return;

            xClsMainBase = ClsMain.Instance;
            Load += MelroliaTmpFormBase_Load;
            // A subscription to a static event keeps this form reachable until Dispose removes it,
            // so the two must stay paired.
            AppSettings.AppEvents.AppearanceChanged += UI_AppearanceChanged;
            MelroliaAppIcon.Apply(this);
        }

        private void LogSuppressed(string category, string operation, string message = null)
        {
        }

        private bool CanShowUi()
        {
            return !IsDisposed && !Disposing && !IsInDesignModeSafe();
        }

        protected virtual void MelroliaTmpFormBase_Load(object sender, EventArgs e)
        {
            if (IsInDesignModeSafe()) return;
            ApplyCentralAppearance();
        }

        protected virtual void ApplyCentralAppearance()
        {
            if (IsDisposed || Disposing) return;
            ApplyLookAndFeel();
        }

        /// <summary>
        /// Static because the skin is set on the process-wide UserLookAndFeel.Default, so applying
        /// it from one form changes it for every form.
        /// </summary>
        private static void ApplyLookAndFeel()
        {
            // The saved skin name persists the user's selected skin across sessions.
            string savedSkin;
            try
            {
                savedSkin = global::App.AppSettings2.Default.UiSkinName ?? string.Empty;
                // An empty saved name leaves the current skin as it is; a name that differs only
                // in letter case from the active one is also skipped, so the skin is not
                // reapplied.
                if (string.IsNullOrWhiteSpace(savedSkin)) return;
                if (string.Equals(UserLookAndFeel.Default.SkinName, savedSkin, StringComparison.OrdinalIgnoreCase)) return;

                UserLookAndFeel.Default.SetSkinStyle(savedSkin);
            }
            catch (Exception)
            {
                // Final fallback: assign SkinName directly (less explicit, but still sets active skin).
                try
                {
                    // Reads the setting again because the first attempt may have thrown before
                    // savedSkin was assigned.
                    savedSkin = global::App.AppSettings2.Default.UiSkinName ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(savedSkin))
                        UserLookAndFeel.Default.SkinName = savedSkin;
                }
                catch (Exception)
                {
                    // UI personalization is optional; never break form startup for user preferences.
                }
            }
        }

        private void UI_AppearanceChanged()
        {
            // Returns without acting when there is no handle, since BeginInvoke needs one; such a
            // form still gets the skin later through its own Load handler.
            if (IsDisposed || Disposing || !IsHandleCreated || IsInDesignModeSafe()) return;
            try
            {
                // AppearanceChanged may be raised from any thread, so the skin is applied on the
                // form's own thread.
                if (InvokeRequired) BeginInvoke(new Action(ApplyCentralAppearance));
                else ApplyCentralAppearance();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        // ============================================================
        // UI helpers. All show paths are disposed-guarded and delegate
        // to the shared ClsMain instance.
        // ============================================================

        protected void UiInfo(string message)
        {
            // CanShowUi turns the call into a no-op once the form is disposed or disposing, so
            // background callbacks can call it late without throwing.
            if (!CanShowUi()) return;
            try { xClsMainBase?.ShowAlert(message); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex) { LogSuppressed("UiInfo", ex.ToString(), message); }
        }

        protected void UiWarn(string message)
        {
            if (!CanShowUi()) return;
            try { xClsMainBase?.ShowValidationAlert(message); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex) { LogSuppressed("UiWarn", ex.ToString(), message); }
        }

        protected void UiError(string message)
        {
            if (!CanShowUi()) return;
            try { xClsMainBase?.ShowErrorAlert(message); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex) { LogSuppressed("UiError", ex.ToString(), message); }
        }

        /// <summary>
        /// Structured exception path: logs with category + operation + suggested fix,
        /// then alerts the user using the correct tone/icon.
        /// </summary>
        protected string UiTrackException(
            Exception ex,
            MelroliaErrorCategory category,
            string operationName,
            string userMessage,
            bool requiresUserAction = false,
            MelroliaErrorSeverity severity = MelroliaErrorSeverity.Error,
            string suggestedFix = null)
        {
            // The exception is logged before anything is shown, so the log ID exists even when the
            // form can no longer display the alert.
            var logId = MelroliaErrorHandling.LogException(
                ex,
                category,
                operationName,
                GetType().Name,
                null,
                userMessage,
                suggestedFix,
                null,
                null,
                severity);

            try
            {
                if (CanShowUi())
                    MelroliaErrorHandling.PresentToUser(xClsMainBase, userMessage, logId, severity, requiresUserAction);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex2) { LogSuppressed("UiTrackException", ex2.ToString(), userMessage); }

            return logId;
        }

        protected string UiTrackTechnical(
            string technicalMessage,
            MelroliaErrorCategory category,
            string operationName,
            string userMessage,
            MelroliaErrorSeverity severity = MelroliaErrorSeverity.Warning,
            bool requiresUserAction = false)
        {
            // Only Error or higher severities are logged. For a Warning the log ID is an empty
            // string, which is still passed to PresentToUser and returned.
            var logId = severity >= MelroliaErrorSeverity.Error
                ? MelroliaErrorHandling.LogError(technicalMessage, category, operationName, GetType().Name, null, userMessage)
                : string.Empty;

            try
            {
                if (CanShowUi())
                    MelroliaErrorHandling.PresentToUser(xClsMainBase, userMessage, logId, severity, requiresUserAction);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex2) { LogSuppressed("UiTrackTechnical", ex2.ToString(), userMessage); }

            return logId;
        }

        protected string HandleException(
            Exception ex,
            MelroliaErrorCategory category,
            string operationName,
            string userMessage,
            string suggestedFix = null)
        {
            // Validation errors meant for the user are shown as a warning with the exception's own
            // message, are never logged, and return an empty ID.
            if (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                if (CanShowUi())
                    MelroliaErrorHandling.PresentToUser(xClsMainBase, ex.Message, string.Empty, MelroliaErrorSeverity.Warning, false);
                return string.Empty;
            }

            var logId = MelroliaErrorHandling.LogException(
                ex,
                category,
                operationName,
                GetType().Name,
                null,
                userMessage,
                suggestedFix,
                null,
                null,
                MelroliaErrorSeverity.Error);

            // Unlike the other helpers, this call has no try/catch, so an exception thrown while
            // presenting the error reaches the caller.
            if (CanShowUi())
                MelroliaErrorHandling.PresentToUser(xClsMainBase, userMessage, logId, MelroliaErrorSeverity.Error, false);
            return logId;
        }

        protected override void Dispose(bool disposing)
        {
            // Guarded by the same design-mode check as the constructor, because in design mode no
            // handler was ever added.
            if (disposing && !IsInDesignModeSafe())
                AppSettings.AppEvents.AppearanceChanged -= UI_AppearanceChanged;
            base.Dispose(disposing);
        }
    }
}
