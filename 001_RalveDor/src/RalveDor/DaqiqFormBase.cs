/*
 * Base form for the application's DevExpress screens. It applies the saved skin on load and again
 * whenever AppEvents.AppearanceChanged fires, and unsubscribes on dispose. It also routes info,
 * warning and error alerts and logged exceptions to the main ClsMain instance. Every runtime step
 * is skipped when IsActive reports a designer context, so the form can open inside Visual Studio
 * without touching settings, events or the main form.
 */
global using MelroliaFormBase = RalveDor.DaqiqFormBase;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using DevExpress.LookAndFeel;
using DevExpress.XtraBars.Navigation;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using RalveDor.Classes;
using RalveDor.Models;

using RalveDor.AppSettings;
using App;
namespace RalveDor
{
    public class DaqiqFormBase : DevExpress.XtraEditors.XtraForm
    {
        private void UiRootCauseReport(string title, string technicalMessage, string userMessage = null)
        {
        }

        /// <summary>
        /// Alerts are shown only when this form is still alive and IsActive is false; it returns
        /// false inside the designer.
        /// </summary>
        private bool UiCanUseMainForm()
        {
            return !this.IsDisposed && !this.Disposing && !IsActive(this);
        }

        /// <summary>
        /// Yields null instead of throwing when running in the designer or when ClsMain.Instance
        /// throws InvalidOperationException, so callers use ?. on it.
        /// </summary>
        protected ClsMain xClsMainBase
        {
            get
            {
                if (IsActive(this)) return null;
                try { return ClsMain.Instance; }
                catch (InvalidOperationException) { return null; }
            }
        }

        public DaqiqFormBase()
        {
            // In a designer context the constructor subscribes to nothing. Dispose checks the same
            // condition before unsubscribing.
            if (IsActive()) return;
            this.Load += DaqiqFormBase_Load;
            // This static event keeps a reference to the form until Dispose removes the handler.
            RalveDor.AppSettings.AppEvents.AppearanceChanged += this.OnAppearanceChanged;
            RalveDor.Models.DaqiqAppIcon.Apply(this);
        }
        protected virtual void DaqiqFormBase_Load(object sender, EventArgs e)
        {
            if (IsActive(this)) return;
            ApplyCentralAppearance();
        }
        protected virtual void ApplyCentralAppearance()
        {
            if (this.IsDisposed || this.Disposing) return;
            if (IsActive(this)) return;
            ApplySavedSkin();
        }

        /// <summary>
        /// Reads the skin name from AppSettings2. A blank name does nothing, and a name that
        /// already matches the current skin (case-insensitive) is skipped to avoid a needless
        /// repaint. If SetSkinStyle throws, the name is assigned to SkinName directly. A failure
        /// there is swallowed, so a bad setting never blocks a form from opening.
        /// </summary>
        private static void ApplySavedSkin()
        {
            try
            {
                string skinName = global::App.AppSettings2.Default.UiSkinName ?? string.Empty;
                if (string.IsNullOrWhiteSpace(skinName)) return;
                if (string.Equals(DevExpress.LookAndFeel.UserLookAndFeel.Default.SkinName, skinName,
                    StringComparison.OrdinalIgnoreCase)) return;
                DevExpress.LookAndFeel.UserLookAndFeel.Default.SetSkinStyle(skinName);
            }
            catch (Exception)
            {
                try
                {
                    string skinName = global::App.AppSettings2.Default.UiSkinName ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(skinName))
                        DevExpress.LookAndFeel.UserLookAndFeel.Default.SkinName = skinName;
                }
                catch (Exception)
                {
                }
            }
        }

        private void OnAppearanceChanged()
        {
            // BeginInvoke needs a window handle, so forms that are not yet shown are skipped;
            // their Load handler applies the skin later anyway.
            if (this.IsDisposed || this.Disposing || !this.IsHandleCreated) return;
            if (IsActive(this)) return;
            try
            {
                // The event may be raised from a non-UI thread. The appearance is then applied
                // asynchronously on the form's own thread.
                if (this.InvokeRequired) this.BeginInvoke((Action)(ApplyCentralAppearance));
                else ApplyCentralAppearance();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        protected void UiInfo(string message)
        {
            if (!UiCanUseMainForm()) return;
            try { xClsMainBase?.ShowAlert(message); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex) { UiRootCauseReport("تعذر عرض التنبيه.", ex.ToString(), message); }
        }

        protected void UiWarn(string message)
        {
            if (!UiCanUseMainForm()) return;
            try { xClsMainBase?.ShowValidationAlert(message); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex) { UiRootCauseReport("تعذر عرض التنبيه.", ex.ToString(), message); }
        }

        protected void UiError(string message)
        {
            if (!UiCanUseMainForm()) return;
            try { xClsMainBase?.ShowErrorAlert(message); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex) { UiRootCauseReport("تعذر عرض رسالة الخطأ.", ex.ToString(), message); }
        }

        /// <summary>
        /// Always logs and returns the marker, even when nothing can be shown. A failure while
        /// presenting the alert never hides the original error from the caller.
        /// </summary>
        protected string UiTrackException(Exception ex, DaqiqErrorCategory category, string operationName, string userMessage, bool requiresUserAction = false, DaqiqErrorSeverity severity = DaqiqErrorSeverity.Error, string suggestedFix = null)
        {
            string marker = DaqiqErrorHandling.LogException(ex, category, operationName, GetType().Name, null, userMessage, suggestedFix, null, null, severity);
            try
            {
                if (UiCanUseMainForm())
                    DaqiqErrorHandling.PresentToUser(xClsMainBase, userMessage, marker, severity, requiresUserAction);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception reportEx) { UiRootCauseReport("تعذر عرض تنبيه المستخدم بعد لقطع الخطأ.", reportEx.ToString(), userMessage); }
            return marker;
        }

        protected string UiTrackTechnical(string technicalMessage, DaqiqErrorCategory category, string operationName, string userMessage, DaqiqErrorSeverity severity = DaqiqErrorSeverity.Warning, bool requiresUserAction = false)
        {
            // Only Error and above are logged. For lower severities the marker is empty, and the
            // user sees the message without a log reference.
            string marker = severity >= DaqiqErrorSeverity.Error ? DaqiqErrorHandling.LogError(technicalMessage, category, operationName, GetType().Name, null, userMessage) : string.Empty;
            try
            {
                if (UiCanUseMainForm())
                    DaqiqErrorHandling.PresentToUser(xClsMainBase, userMessage, marker, severity, requiresUserAction);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception reportEx) { UiRootCauseReport("تعذر عرض لقطع لالتقني.", reportEx.ToString(), userMessage); }
            return marker;
        }

        /// <summary>
        /// Exceptions flagged as user-facing validation are shown as a warning with their own text.
        /// They are not logged, and an empty marker is returned. All other exceptions are logged at
        /// Error severity and shown with userMessage plus the marker.
        /// </summary>
        protected string HandleException(Exception ex, DaqiqErrorCategory category, string operationName, string userMessage, string suggestedFix = null)
        {
            if (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                if (UiCanUseMainForm())
                    DaqiqErrorHandling.PresentToUser(xClsMainBase, ex.Message, string.Empty, DaqiqErrorSeverity.Warning, false);
                return string.Empty;
            }
            string marker = DaqiqErrorHandling.LogException(ex, category, operationName, GetType().Name, null, userMessage, suggestedFix, null, null, DaqiqErrorSeverity.Error);
            try
            {
                if (UiCanUseMainForm())
                    DaqiqErrorHandling.PresentToUser(xClsMainBase, userMessage, marker, DaqiqErrorSeverity.Error, false);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception reportEx) { UiRootCauseReport("تعذر عرض تنبيه الخطأ بعد لوقوع في الشاشة.", reportEx.ToString(), userMessage); }
            return marker;
        }

        /// <summary>
        /// Returns true for a designer context, found by any of three checks in order: the
        /// LicenseManager design-time mode, a sited control in design mode anywhere up the Parent
        /// chain, or a host process named devenv or VSDesigner.
        /// </summary>
        public static bool IsActive(Control control = null)
        {
            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
                return true;

            if (control != null)
            {
                // Walking up the parents catches a child control hosted on a form that is itself
                // open in the designer.
                for (Control current = control; current != null; current = current.Parent)
                {
                    if (current.Site?.DesignMode == true)
                        return true;
                }
            }

            try
            {
                // A failure reading the process name is ignored and treated as runtime.
                string processName = Process.GetCurrentProcess().ProcessName;
                if (string.Equals(processName, "devenv", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(processName, "VSDesigner", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }

            return false;
        }
        protected override void Dispose(bool disposing)
        {
            // Mirrors the constructor: the handler was added only outside the designer.
            if (disposing && !IsActive())
                RalveDor.AppSettings.AppEvents.AppearanceChanged -= this.OnAppearanceChanged;
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            Appearance.Options.UseFont = true;
            ClientSize = new System.Drawing.Size(298, 266);
            Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            Name = "DaqiqFormBase";
            ResumeLayout(false);
        }
    }
}
