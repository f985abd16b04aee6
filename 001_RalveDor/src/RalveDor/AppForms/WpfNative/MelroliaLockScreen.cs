/*
 * Shows a modal, borderless, topmost window stretched over the whole virtual screen, and keeps the
 * app blocked until the current user re-enters their password. ShowLock finds the user name, first
 * from the signed-in user and then from the saved last user name. It builds a single instance held
 * in a static field and runs it with ShowDialog; the field is cleared once the dialog returns, and
 * IsLocked reports that field. The unlock button and the Enter key both run DoUnlock, which checks
 * the login throttle before calling the hybrid login service and sets the unlocked flag only when
 * the login succeeds. Until that flag is set, close requests are cancelled, Escape and Alt+F4 are
 * swallowed, and losing focus makes the window reactivate itself.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using RalveDor.AppClasses.UserAndLogin;
using RalveDor.Hybrid.Services;
using RalveDor.Models;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Native WPF lock screen: a faded, topmost layer covering all monitors with a white card in the
    /// screen center. It closes only after a verified Hybrid login for the current user identity.
    /// </summary>
    public sealed class MelroliaLockScreen : System.Windows.Window
    {
        /// <summary>
        /// The instance currently shown, or null. It is set only while ShowDialog runs in ShowLock,
        /// so a second ShowLock call during a lock reactivates the existing window instead of
        /// stacking another one.
        /// </summary>
        private static MelroliaLockScreen _current;
        private readonly System.Windows.Controls.PasswordBox _pwd;
        private readonly System.Windows.Controls.TextBlock _error;
        private readonly string _userName;
        /// <summary>
        /// Set just before Close after a successful login. OnClosing and OnDeactivated read it, so
        /// it must already be true when Close is called, or the close is cancelled.
        /// </summary>
        private bool _unlocked;

        public static void ShowLock()
        {
            if (_current != null)
            {
                // Activate can throw InvalidOperationException, for example on a window that is
                // closing. The exception is ignored and the existing lock is left as it is.
                try { _current.Activate(); } catch (InvalidOperationException) { }
                return;
            }
            var user = ResolveUser();
            // Without a user name there is nothing to re-authenticate against, so a warning is
            // shown and no lock window is created.
            if (user == null)
            {
                MelroliaDialogs.Warn(null, Localization2.UiStrings.BFp(), Localization2.UiStrings.IwS() + Environment.NewLine + Localization2.UiStrings.Iws(), null);
                return;
            }
            try
            {
                _current = new MelroliaLockScreen(user);
                // ShowDialog blocks here until the window closes, which OnClosing allows only
                // after a successful unlock. The finally clears the field even if construction or
                // the dialog throws, so IsLocked cannot stay stuck at true.
                _current.ShowDialog();
            }
            finally
            {
                _current = null;
            }
        }

        public static bool IsLocked
        {
            get { return _current != null; }
        }

        /// <summary>
        /// Private, so instances come only from ShowLock, which passes a non-empty, trimmed user
        /// name.
        /// </summary>
        private MelroliaLockScreen(string userName)
        {
            _userName = userName;
            WindowStyle = System.Windows.WindowStyle.None;
            AllowsTransparency = true;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            // Position and size come from the virtual screen, the rectangle that bounds all
            // monitors, so the layer spans every display. With a Manual startup location these
            // values are used exactly as given.
            Left = System.Windows.SystemParameters.VirtualScreenLeft;
            Top = System.Windows.SystemParameters.VirtualScreenTop;
            Width = System.Windows.SystemParameters.VirtualScreenWidth;
            Height = System.Windows.SystemParameters.VirtualScreenHeight;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            // Alpha 184 of 255 makes the backdrop about 72% opaque, so the desktop still shows
            // faintly through. This relies on AllowsTransparency, which WPF accepts only with
            // WindowStyle None.
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(184, 15, 23, 42));

            var mark = new System.Windows.Controls.Border
            {
                Width = 54,
                Height = 54,
                CornerRadius = new System.Windows.CornerRadius(27),
                Background = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(37, 99, 235), System.Windows.Media.Color.FromRgb(14, 165, 233), 45),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 10),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = Localization2.UiStrings.EjC(),
                    FontFamily = new System.Windows.Media.FontFamily(Localization2.UiStrings.Ju()),
                    FontSize = 22,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            var title = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.IwT(),
                FontSize = 17,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            var subTitle = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.Iwt() + userName + Localization2.UiStrings.IwU(),
                FontSize = 12,
                Foreground = FormKit.MutedBrush(),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 4, 0, 14),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            _pwd = new System.Windows.Controls.PasswordBox
            {
                Height = 40,
                FontSize = 14,
                Padding = new System.Windows.Thickness(10, 9, 10, 9),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new System.Windows.Thickness(1),
                Background = System.Windows.Media.Brushes.White,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
            };
            // Pressing Enter in the password box goes through OnKeyDown to DoUnlock, the same path
            // the unlock button uses.
            _pwd.KeyDown += new System.Windows.Input.KeyEventHandler(OnKeyDown);
            _error = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.EmptyValueText(),
                FontSize = 11.5,
                Foreground = FormKit.DangerBrush(),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 8, 0, 0),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            var unlock = FormKit.ActionButton(Localization2.UiStrings.Iwu(), FormKit.PrimaryBrush(),
                System.Windows.Media.Brushes.White, 0);
            unlock.Height = 42;
            unlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            unlock.Margin = new System.Windows.Thickness(0, 12, 0, 0);
            unlock.Click += new System.Windows.RoutedEventHandler(OnUnlockClick);
            var forcedHint = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.IwV(),
                FontSize = 10,
                Foreground = FormKit.MutedBrush(),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 12, 0, 0)
            };
            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(26, 22, 26, 20),
                Width = 280
            };
            panel.Children.Add(mark);
            panel.Children.Add(title);
            panel.Children.Add(subTitle);
            panel.Children.Add(_pwd);
            panel.Children.Add(_error);
            panel.Children.Add(unlock);
            panel.Children.Add(forcedHint);
            var card = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new System.Windows.CornerRadius(18),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new System.Windows.Thickness(1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = panel,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 4,
                    Opacity = 0.35,
                    Color = System.Windows.Media.Color.FromRgb(2, 6, 23)
                }
            };
            Content = card;
            // Together these handlers keep the window up: Closing is cancelled unless unlocked,
            // and Deactivated re-activates the window. The preview handler swallows Escape and
            // Alt+F4; WPF reports Alt+F4 as Key.System with SystemKey F4.
            Closing += new System.ComponentModel.CancelEventHandler(OnClosing);
            Deactivated += new EventHandler(OnDeactivated);
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape ||
                    (e.Key == Key.System && e.SystemKey == Key.F4))
                {
                    e.Handled = true; // lock screen cannot be dismissed by the keyboard
                }
            };
            Loaded += new System.Windows.RoutedEventHandler(OnLoaded);
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Focus moves to the password box once the window is loaded, so the user can type
            // straight away.
            _pwd.Focus();
        }

        private void OnUnlockClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DoUnlock();
        }

        private void DoUnlock()
        {
            // An empty password is rejected here, before the throttle check or the login service
            // is reached.
            var password = _pwd.Password ?? string.Empty;
            if (password.Length == 0)
            {
                _error.Text = Localization2.UiStrings.Iwv();
                return;
            }
            int remainingSeconds;
            // When the throttle reports the user as locked out, the message is built from the
            // remaining seconds and no login is attempted. The box is cleared so the next try
            // starts fresh.
            if (MelroliaLoginThrottle.IsLocked(_userName, out remainingSeconds))
            {
                _error.Text = MelroliaLoginThrottle.LockedMessage(remainingSeconds, Localization2.UiStrings.UG());
                _pwd.Clear();
                _pwd.Focus();
                return;
            }
            try
            {
                // A new service instance is created for each attempt. Only a non-null result with
                // Succeeded true unlocks.
                var result = new HybridAuthenticationService().Login(_userName, password);
                if (result != null && result.Succeeded)
                {
                    _unlocked = true;
                    Close();
                    return;
                }
                // On failure, the service's own message is shown when it has text; otherwise a
                // generic message is used.
                _error.Text = result != null && !string.IsNullOrWhiteSpace(result.UserMessage)
                    ? result.UserMessage
                    : Localization2.UiStrings.ty();
                _pwd.Clear();
                _pwd.Focus();
            }
            catch (Exception ex)
            {
                // Any exception on the login path is logged and replaced by a generic message. The
                // password is not cleared here, and the window stays locked.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Localization2.UiStrings.IwW(), Localization2.UiStrings.Iww(), null, Localization2.UiStrings.IwX(), null, null, null, MelroliaErrorSeverity.Error);
                _error.Text = Localization2.UiStrings.Iwx();
            }
        }

        private static string ResolveUser()
        {
            // The signed-in user's name takes priority over the saved one and is trimmed before
            // use.
            var current = Auth.CurrentUser == null ? null : Auth.CurrentUser.UserName;
            if (!string.IsNullOrWhiteSpace(current))
            {
                return current.Trim();
            }
            // Last-user profile fallback; without any identity the screen cannot bind re-auth.
            try
            {
                // Reading settings can throw ConfigurationErrorsException when the configuration
                // file cannot be read. That case returns null, which makes ShowLock warn instead
                // of locking.
                var last = global::App.AppSettings2.Default.CurrUserName;
                return string.IsNullOrWhiteSpace(last) ? null : last.Trim();
            }
            catch (System.Configuration.ConfigurationErrorsException)
            {
                return null;
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return triggers an attempt; every other key reaches the password box unchanged.
            if (e.Key == Key.Return)
            {
                DoUnlock();
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (!_unlocked)
            {
                e.Cancel = true; // the lock screen exits only via a verified unlock
            }
        }

        private void OnDeactivated(object sender, EventArgs e)
        {
            // If another window steals focus, pull the lock screen back on top.
            try
            {
                // The flag check stops the window from re-activating itself after a successful
                // unlock, once it is allowed to close.
                if (!_unlocked)
                {
                    Activate();
                    // Topmost is assigned again after activation to bring the window back in front
                    // of other windows.
                    Topmost = true;
                }
            }
            catch (InvalidOperationException) { }
        }
    }
}
