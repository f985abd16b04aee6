/*
 * Handles main-window duties that the owning form hands off: an hourly daily-backup check, the
 * exit flow with its backup-on-exit policy and optional password, and restarting the process.
 * RunDailyBackupIfDue creates its timer on the first call and runs again on each tick. It does the
 * backup on a pool thread and reports through the info, warn and error callbacks given to the
 * constructor. OnMainFormClosing decides whether HandleBackupOnExitPolicy runs, and both can set
 * Cancel to keep the form open. The restart methods set RestartRequested so closing skips its
 * prompts, and Dispose stops the timer and makes later backup runs return early.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalveDor.AppForms.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// مهام مسؤولية الشاشة الرئيسية: النسخ اليومي آليًا، وإغلاق التطبيق بسياسة النسخ/كلمة المرور، وإعادة التشغيل،
    /// وتبديل الشركة. الـ Form يفوّض إليها بدلًا من أن يتحمّل كل ذلك بنفسه.
    /// </summary>
    public sealed class MelroliaMainWindowDuties : IDisposable
    {
        private readonly Form _owner;
        private readonly Action<string> _info;
        private readonly Action<string> _warn;
        private readonly Action<Exception, string?, string?, string?> _trackDatabaseError;
        private Timer? _dailyBackupTimer;
        /// <summary>
        /// Set after the first failure message is shown, so repeated hourly failures do not warn
        /// again until a backup succeeds.
        /// </summary>
        private bool _dailyBackupWarningShown;
        /// <summary>
        /// Same one-shot rule for unexpected exceptions: only the first one is reported until a
        /// success clears it.
        /// </summary>
        private bool _dailyBackupErrorLogged;
        /// <summary>
        /// Set by Dispose and checked before and after the awaited backup, so nothing is shown once
        /// disposal has begun.
        /// </summary>
        private bool _disposed;

        public MelroliaMainWindowDuties(Form owner, Action<string> info, Action<string> warn, Action<Exception, string?, string?, string?> trackDatabaseError)
        {
            _owner = owner ?? throw new ArgumentNullException(Localization2.UiStrings.OwnerParameterName());
            _info = info;
            _warn = warn;
            _trackDatabaseError = trackDatabaseError;
        }

        /// <summary>
        /// True while a restart is under way; OnMainFormClosing returns at once when it is set, so
        /// the exit prompts cannot block the restart.
        /// </summary>
        public bool RestartRequested { get; private set; }

        /// <summary>يفعّل مؤقت النسخ اليومي ويحاول تنفيذ نسخة اليوم فورًا إن لم تكن موجودة.</summary>
        public async void RunDailyBackupIfDue()
        {
            // The method is async void, so an exception escaping it would reach no caller; this is
            // why the whole body sits inside a try/catch.
            if (_disposed)
                return;

            try
            {
                // The timer is created only once. Its interval of 3600000 ms is one hour, and each
                // tick calls this method again, so the due-check repeats hourly until Dispose.
                if (_dailyBackupTimer == null)
                {
                    _dailyBackupTimer = new Timer { Interval = 3600000 };
                    _dailyBackupTimer.Tick += (sender, args) => RunDailyBackupIfDue();
                    _dailyBackupTimer.Start();
                }

                string? failureMessage = null;

                // The backup runs on a pool thread. failureMessage is filled in by the lambda's
                // out argument and read only after the await completes.
                bool success = await Task.Run(() =>
                {
                    var service = new DatabaseMaintenanceService();
                    return service.CreateDailyAutomaticBackupIfDue(out failureMessage);
                });

                // The form may have closed while the backup ran, so nothing is reported if this
                // object or its owner is disposed or disposing.
                if (_disposed || _owner.IsDisposed || _owner.Disposing)
                    return;

                if (success)
                {
                    // A success clears both one-shot flags, so the next failure is reported again.
                    _dailyBackupWarningShown = false;
                    _dailyBackupErrorLogged = false;
                    _info?.Invoke(Messages.MessageTexts.DailyBackupCreated());
                }
                else if (!string.IsNullOrWhiteSpace(failureMessage) && !_dailyBackupWarningShown)
                {
                    _dailyBackupWarningShown = true;
                    _warn?.Invoke(failureMessage!);
                }
            }
            catch (Exception ex)
            {
                if (_disposed || _owner.IsDisposed || _owner.Disposing)
                    return;

                if (!_dailyBackupErrorLogged)
                {
                    _dailyBackupErrorLogged = true;
                    _trackDatabaseError?.Invoke(ex, Messages.MessageTexts.DailyBackupFailed(), Messages.MessageTexts.DailyBackupSource(), Messages.MessageTexts.DailyBackupOperation());
                }
            }
        }

        public void OnMainFormClosing(FormClosingEventArgs e)
        {
            // Does nothing if another handler already cancelled the close or a restart is in
            // progress.
            if (e == null || e.Cancel || RestartRequested)
                return;

            // With no database connection there is nothing to back up, so the form closes without
            // any prompts.
            if (MelroliaConnectionSupervisor.State == MelroliaDatabaseConnectionState.Disconnected)
                return;

            // On a Windows shutdown no confirmation is asked; the policy handler runs directly and
            // skips any step that needs a dialog.
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                HandleBackupOnExitPolicy(e);
                return;
            }

            var maintenanceService = new DatabaseMaintenanceService();
            // If no policy has been saved, default settings are used.
            var backupPolicy = maintenanceService.LoadBackupPolicy() ?? new MelroliaBackupPolicy();
            bool promptEnabled = backupPolicy.BackupOnExitEnabled;
            // The prompt both confirms the exit and lets the user switch backup-on-exit on or off
            // through promptEnabled; a false result keeps the form open.
            if (!FormKit.PromptExitConfirmation(ref promptEnabled))
            {
                e.Cancel = true;
                return;
            }

            // A changed choice is saved. A failed save is ignored so closing is not blocked, and
            // the value held in memory still decides the branch below.
            if (promptEnabled != backupPolicy.BackupOnExitEnabled)
            {
                backupPolicy.BackupOnExitEnabled = promptEnabled;

                try
                {
                    maintenanceService.SaveBackupPolicy(backupPolicy);
                }
                catch
                {
                }
            }

            if (backupPolicy.BackupOnExitEnabled)
            {
                HandleBackupOnExitPolicy(e);
            }
        }

        public bool HandleBackupOnExitPolicy(FormClosingEventArgs e)
        {
            // Returns false only when no policy exists or backup-on-exit is off. Every other path
            // returns true, including skipped backups and a cancelled close.
            bool isWindowsShutdown = e.CloseReason == CloseReason.WindowsShutDown;

            try
            {
                var maintenanceService = new DatabaseMaintenanceService();
                var policy = maintenanceService.LoadBackupPolicy();

                if (policy == null || !policy.BackupOnExitEnabled)
                    return false;

                string? externalPassword = null;

                if (policy.EncryptEnabled)
                {
                    // An encrypted backup needs a password prompt, which is not shown during
                    // shutdown, so the backup is skipped there.
                    if (isWindowsShutdown)
                    {
                        return true;
                    }

                    externalPassword = FormKit.PromptPassword(Localization2.UiStrings.BackupTitle(), Localization2.UiStrings.BackupExitPasswordRequest());

                    // An empty or whitespace password skips the backup; any answer other than Yes
                    // sets Cancel, and the application stays open.
                    if (string.IsNullOrWhiteSpace(externalPassword))
                    {
                        if (MessageBox.Show(
                            Localization2.UiStrings.BackupExitIncompleteMessage() + Environment.NewLine + Environment.NewLine +
                            Localization2.UiStrings.BackupExitExitQuestion() + Environment.NewLine +
                            Localization2.UiStrings.BackupExitPasswordNote(),
                            Localization2.UiStrings.BackupExitExitTitle(),
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) != DialogResult.Yes)
                        {
                            e.Cancel = true;
                        }

                        return true;
                    }
                }

                // externalPassword is null when encryption is off; otherwise it holds the password
                // just entered.
                maintenanceService.CreateProfessionalBackup(
                    MelroliaBackupReason.BeforeExit,
                    null,
                    externalPassword);

                return true;
            }
            catch (Exception ex)
            {
                // Validation errors get a friendly explanation and a choice to exit anyway; during
                // shutdown they are dropped and closing goes on.
                if (MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    if (isWindowsShutdown)
                    {
                        return true;
                    }

                    DialogResult backupExitValidationDecision = MessageBox.Show(
                        Localization2.UiStrings.BackupExitValidationMessage() + Environment.NewLine +
                        MelroliaErrorHandling.ToUserFriendlyMessage(ex, null, MelroliaErrorCategory.Validation) + Environment.NewLine + Environment.NewLine +
                        Localization2.UiStrings.BackupExitExitQuestion(),
                        Localization2.UiStrings.BackupExitWarningTitle(),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (backupExitValidationDecision != DialogResult.Yes)
                    {
                        e.Cancel = true;
                    }

                    return true;
                }

                // Any other error is logged first, and the returned log file path is placed in the
                // message shown to the user.
                string logFile = MelroliaErrorHandling.LogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    Localization2.UiStrings.MainWindowBackupError(),
                    _owner.GetType().Name,
                    null,
                    Localization2.UiStrings.BackupExitProcess(),
                    Localization2.UiStrings.BackupExitOperation(),
                    null,
                    null,
                    MelroliaErrorSeverity.Error);

                // The log is written even during shutdown, but no dialog is shown then.
                if (isWindowsShutdown)
                {
                    return true;
                }

                DialogResult backupExitErrorDecision = MessageBox.Show(
                    Localization2.UiStrings.BackupExitErrorMessage() + logFile +
                    Localization2.UiStrings.BackupExitErrorQuestion(),
                    Localization2.UiStrings.BackupExitWarningTitle(),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (backupExitErrorDecision != DialogResult.Yes)
                {
                    e.Cancel = true;
                }

                return true;
            }
        }

        public bool RestartApplication()
        {
            // Set before Application.Exit so the closing handler lets the forms close without the
            // exit prompts.
            RestartRequested = true;

            try
            {
                // Application.Exit raises the closing events; if any handler cancels, this
                // argument's Cancel becomes true and the restart is abandoned with the flag reset.
                var application = new System.ComponentModel.CancelEventArgs();
                Application.Exit(application);

                if (application.Cancel)
                {
                    RestartRequested = false;
                    MessageBox.Show(
                        Localization2.UiStrings.RestartBlockedMessage() + Environment.NewLine + Localization2.UiStrings.ClosingEventCancel(),
                        Localization2.UiStrings.RestartTitle(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                    return false;
                }

                // The new process starts only after every form has agreed to close.
                StartReplacementProcess();
                return true;
            }
            catch (Exception ex)
            {
                RestartRequested = false;
                _trackDatabaseError?.Invoke(ex, Localization2.UiStrings.RestartFailed(), Localization2.UiStrings.RestartOperation(), null);
                return false;
            }
        }

        public void RestartAfterCompanySwitch()
        {
            // Unlike RestartApplication, closing handlers are not consulted: the process always
            // ends with exit code 0, even if starting the replacement failed and was only logged.
            RestartRequested = true;

            // hard restart بعد تغيير الشركة
            try
            {
                StartReplacementProcess();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    Localization2.UiStrings.CompanyRestartFailed(),
                    null,
                    Localization2.UiStrings.CompanySwitchProcess(),
                    Localization2.UiStrings.CompanyRestartOperation(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
            }

            Environment.Exit(0);
        }

        private static void StartReplacementProcess()
        {
            // Element 0 is the executable path, so only arguments from index 1 are rebuilt. Each
            // is wrapped in double quotes, with QuoteCharacter() occurrences replaced by
            // EscapedQuote(). For example, args a and b become "a" "b", passed to a new instance
            // of the same executable.
            string[] args = Environment.GetCommandLineArgs();
            var sb = new StringBuilder();
            for (int i = 1; i < args.Length; i++)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append('"').Append(args[i].Replace(Localization2.UiStrings.QuoteCharacter(), Localization2.UiStrings.EscapedQuote())).Append('"');
            }

            Process.Start(new ProcessStartInfo(Application.ExecutablePath, sb.ToString()));
        }

        public void Dispose()
        {
            // A second call does nothing. The timer is stopped before it is disposed, so no later
            // tick runs the backup method again.
            if (_disposed) return;
            _disposed = true;
            if (_dailyBackupTimer != null)
            {
                _dailyBackupTimer.Stop();
                _dailyBackupTimer.Dispose();
                _dailyBackupTimer = null;
            }
        }
    }
}
