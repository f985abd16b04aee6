/*
 * Runs UI actions and reports their exceptions: Run and RunAsync call a delegate and pass any
 * caught exception to Report, and ReportAndShow passes its exception to Report as well. Report
 * drops null, cancellation and disposed-object exceptions, and shows validation failures as a
 * warning without logging them. Any other exception is logged through DaqiqErrorHandling, and a
 * friendly message with the returned error id is shown in an error alert, with a MessageBox used
 * if that alert throws. The global alias lets other files refer to this class as MelroliaUiGuard.
 */
global using MelroliaUiGuard = RalveDor.Classes.DaqiqUiGuard;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// طبقة حماية مركزية لطبقة الواجهة — تسجّل الأخطاء بشكل منظم وتعرضها للمستخدم بودّ.
    /// لا تحتوي أسراراً (كلمات مرور، توكينات). لا تعرض النص الخام للمستخدم.
    /// </summary>
    public static class DaqiqUiGuard
    {
        public const string DefaultUserMessage = "لم تكتمل العملية. أعد المحاولة، وإذا تكرر الأمر تواصل مع مسؤول النظام.";

        /// <summary>
        /// يسجّل الاستثناء في سجل أخطاء النظام ثم يعرض رسالة ودية للمستخدم.
        /// </summary>
        public static void Report(
            Exception ex,
            string operationName,
            string sourceForm,
            string userMessage = null,
            DaqiqErrorCategory category = DaqiqErrorCategory.Ui,
            DaqiqErrorSeverity severity = DaqiqErrorSeverity.Error)
        {
            if (ex == null)
                return;

            // Cancellations are expected, so they produce neither a log entry nor an alert.
            if (IsCancellation(ex))
                return;

            // Disposed-object exceptions are also dropped silently, with no log and no alert.
            if (ex is ObjectDisposedException)
                return;

            // Validation failures are never logged, and the caller's userMessage is passed as
            // given, even when blank.
            if (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                var msg = DaqiqErrorHandling.ToUserFriendlyMessage(ex, userMessage, category);
                try
                {
                    ClsMain.Instance.ShowValidationAlert(msg);
                }
                catch
                {
                    MessageBox.Show(msg, Localization2.UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            // Internal defects are raised to at least Critical; for example, Error becomes
            // Critical, while Critical or higher stays as it is.
            if (DaqiqErrorHandling.IsInternalDefect(ex) && severity < DaqiqErrorSeverity.Critical)
                severity = DaqiqErrorSeverity.Critical;

            // A blank or whitespace message is replaced once here, and that value is used for both
            // the log entry and the display.
            var safeUserMessage = string.IsNullOrWhiteSpace(userMessage) ? Localization2.UiStrings.cNf() : userMessage;

            var errorId = string.Empty;
            // If logging throws, the alert is still shown; errorId stays empty, so no id line is
            // appended.
            try
            {
                errorId = DaqiqErrorHandling.LogException(
                    ex,
                    category,
                    string.IsNullOrWhiteSpace(operationName) ? Localization2.UiStrings.cNG() : operationName,
                    sourceForm,
                    userMessage: safeUserMessage,
                    severity: severity);
            }
            catch
            {
                // إن فشل الحفظ لا نمنع التنبيه للمستخدم
            }

            var message = DaqiqErrorHandling.ToUserFriendlyMessage(ex, safeUserMessage, category);
            // The id is added on a new line after a localized label, so the user can quote it.
            if (!string.IsNullOrWhiteSpace(errorId))
                message += Environment.NewLine + Localization2.UiStrings.oU() + errorId;

            try
            {
                ClsMain.Instance.ShowErrorAlert(message);
            }
            catch
            {
                // If both the alert and the MessageBox fail, nothing propagates to the caller.
                try
                {
                    MessageBox.Show(message, Localization2.UiStrings.auB(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch
                {
                    // آخر ملاذ — لا نُسقط البرنامج
                }
            }
        }

        public static void ReportAndShow(
            Exception ex,
            string operationName,
            string sourceForm,
            string caption,
            string userMessage = null,
            DaqiqErrorCategory category = DaqiqErrorCategory.Ui)
        {
            // Severity is always Error here; Report may still raise it for internal defects.
            if (ex == null || IsCancellation(ex))
                return;

            var safeUserMessage = string.IsNullOrWhiteSpace(userMessage) ? Localization2.UiStrings.cNf() : userMessage;
            Report(ex, operationName, sourceForm, safeUserMessage, category, DaqiqErrorSeverity.Error);
        }

        public static void Run(
            Action action,
            string operationName,
            string sourceForm,
            string userMessage = null)
        {
            if (action == null)
                return;

            // No exception escapes Run; Report decides whether it is shown or ignored.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Report(ex, operationName, sourceForm, userMessage);
            }
        }

        public static async Task RunAsync(
            Func<Task> action,
            string operationName,
            string sourceForm,
            string userMessage = null)
        {
            if (action == null)
                return;

            try
            {
                // ConfigureAwait(true) resumes on the captured context, so in WinForms Report runs
                // back on the UI thread.
                await action().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Report(ex, operationName, sourceForm, userMessage);
            }
        }

        /// <summary>
        /// sourceForm and userMessage are null, so Report falls back to its localized default
        /// message.
        /// </summary>
        public static Task RunSafeAsync(Func<Task> action, string operationName) => RunAsync(action, operationName, null);

        public static bool IsCancellation(Exception ex) => DaqiqErrorHandling.IsUserCancellation(ex);
    }
}
