/*
 * Holds the account-code digit settings and a few display flags as static, process-wide state, and
 * builds a modal WPF dialog to edit them. Digit counts are read through DaqiqSettingsService on
 * every access and must fall in 1–8, with a fallback of 1 for main codes and 4 for child codes.
 * Display preferences live in a small '|'-separated file under the common application data folder.
 * LoadPreferences reads that file at most once per process, and SavePreferences rewrites it.
 * ShowSettingsDialog loads preferences, checks the entered digits and the optional developer
 * password, then saves the digits before the preferences and returns whether both saves succeeded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using Messages;

namespace ItemEditor
{
    internal static class AccountSettings
    {
        internal const string MainCodeDigitsKey = "Accounts.MainCodeDigits";
        internal const string ChildCodeDigitsKey = "Accounts.ChildCodeDigits";
        internal const int DefaultMainCodeDigits = 1;
        internal const int DefaultChildCodeDigits = 4;

        /// <summary>
        /// These flags are shared by every caller. DeveloperUnlocked is set only by a verified
        /// password in the dialog and is cleared by the callback registered in the static
        /// constructor.
        /// </summary>
        public static bool DeveloperUnlocked;
        public static bool ShowAdvancedFields;
        public static bool ShowPartyColumns;
        public static bool ShowAllChartFamilies;

        /// <summary>
        /// Set before the file is read, so the body of LoadPreferences runs at most once, even when
        /// the file is missing or the read throws.
        /// </summary>
        private static bool _loaded;

        public static int MainCodeDigits
        {
            // Not cached here: each access calls ReadDigits again, so a value saved by
            // SaveCodeDigits is picked up on the next read.
            get { return ReadDigits(UiStrings.Ilw(), 1); }
        }

        public static int ChildCodeDigits
        {
            get { return ReadDigits(UiStrings.IlX(), 4); }
        }

        static AccountSettings()
        {
            // Registers a callback under a key with the database context; whenever the context
            // runs it, developer mode is switched off again.
            DaqiqDatabaseContext.Register(UiStrings.Ily(), () => DeveloperUnlocked = false);
        }

        private static int ReadDigits(string key, int fallback)
        {
            int digits = DaqiqSettingsService.GetInt(key, fallback);
            // Out-of-range values are replaced rather than clamped. A stored 9 or 0 returns the
            // fallback, while a stored 6 returns 6.
            if (digits < 1 || digits > 8)
                return fallback;
            return digits;
        }

        public static void SaveCodeDigits(int mainDigits, int childDigits, int userId)
        {
            // Uses the same 1–8 range as ReadDigits, so any value saved here reads back unchanged.
            // The exception is marked user-facing so the dialog shows its message instead of
            // logging it.
            if (mainDigits < 1 || mainDigits > 8 || childDigits < 1 || childDigits > 8)
                throw DaqiqErrorHandling.MarkUserFacing<InvalidOperationException>(new InvalidOperationException(UiStrings.Ilx()));

            // Both values are stored as invariant-culture integer text, so the user's locale does
            // not affect the digits written.
            DaqiqSettingsService.Set(UiStrings.Ilw(), mainDigits.ToString(CultureInfo.InvariantCulture), userId, UiStrings.IlY());
            DaqiqSettingsService.Set(UiStrings.IlX(), childDigits.ToString(CultureInfo.InvariantCulture), userId, UiStrings.IlY());
        }

        public static void LoadPreferences()
        {
            if (_loaded)
                return;
            _loaded = true;
            try
            {
                string path = GetPreferencesPath();
                if (!File.Exists(path))
                    return;

                // Fields are split on '|' and only the third one is used. A file with fewer than
                // three parts leaves ShowPartyColumns at its current value.
                string[] parts = File.ReadAllText(path).Split('|');
                if (parts.Length > 2)
                    ShowPartyColumns = parts[2] == UiStrings.Ro();
                // Advanced fields always start hidden after a load, whatever the file holds.
                ShowAdvancedFields = false;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public static void SavePreferences()
        {
            string path = GetPreferencesPath();
            // The folder chain is created first because WriteAllText fails when the directory is
            // missing. I/O exceptions here go to the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The text written is a fixed prefix followed by the party-columns marker that
            // LoadPreferences compares against. ShowAdvancedFields is not written.
            File.WriteAllText(path, UiStrings.IlZ() + (ShowPartyColumns ? UiStrings.Ro() : UiStrings.RP()));
        }

        private static string GetPreferencesPath()
        {
            // The file sits under CommonApplicationData, so it is machine-wide rather than per
            // user.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                UiStrings.PW(), UiStrings.Pw(), UiStrings.aJl());
            return Path.Combine(folder, UiStrings.Ilz());
        }

        public static bool ShowSettingsDialog(Window owner, FontFamily fontFamily)
        {
            // Makes sure the static flags reflect the file before they seed the checkboxes below.
            LoadPreferences();

            var window = new Window
            {
                Title = UiStrings.IlY(),
                Width = 540,
                Height = 610,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                FlowDirection = FlowDirection.RightToLeft,
                Background = new SolidColorBrush(Color.FromRgb(246, 248, 252))
            };
            if (owner != null)
                window.Owner = owner;
            if (fontFamily != null)
                window.FontFamily = fontFamily;

            var dock = new DockPanel { Margin = new Thickness(14), FlowDirection = FlowDirection.RightToLeft };
            var borderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));

            var footer = new Border
            {
                Background = Brushes.White,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0)
            };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                FlowDirection = FlowDirection.RightToLeft
            };
            Button saveButton = FormKit.SuccessButton(UiStrings.egi(), 136);
            Button cancelButton = FormKit.SecondaryButton(UiStrings.aI(), 90);
            buttons.Children.Add(saveButton);
            buttons.Children.Add(cancelButton);
            footer.Child = buttons;
            // The footer is docked to the bottom before the scroll viewer is added. Because the
            // DockPanel's last child fills the remaining space, the buttons stay visible while the
            // body scrolls.
            DockPanel.SetDock(footer, Dock.Bottom);
            dock.Children.Add(footer);

            var body = new StackPanel { Margin = new Thickness(4), FlowDirection = FlowDirection.RightToLeft };
            body.Children.Add(new TextBlock
            {
                Text = UiStrings.IMA(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14),
                TextAlignment = TextAlignment.Left
            });

            // Prefilled from the effective values, so an out-of-range stored value appears as its
            // fallback.
            TextBox mainDigits = AddDigitsField(body, UiStrings.IMa(), MainCodeDigits.ToString(CultureInfo.InvariantCulture), borderBrush);
            TextBox childDigits = AddDigitsField(body, UiStrings.IMB(), ChildCodeDigits.ToString(CultureInfo.InvariantCulture), borderBrush);

            body.Children.Add(new TextBlock
            {
                Text = UiStrings.IMb(),
                Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 6),
                TextAlignment = TextAlignment.Left
            });
            body.Children.Add(new TextBlock
            {
                Text = UiStrings.IMC(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 11.8,
                Margin = new Thickness(0, 0, 0, 6),
                TextAlignment = TextAlignment.Left
            });

            var pass = new PasswordBox
            {
                Height = 38,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6)
            };
            body.Children.Add(pass);

            // Serves as the status line. It shows the unlock state when the dialog opens, and
            // ShowError turns it red with the message on any failure.
            var hint = new TextBlock
            {
                Text = DeveloperUnlocked ? UiStrings.IMD() : UiStrings.IMc(),
                Foreground = DeveloperUnlocked
                    ? new SolidColorBrush(Color.FromRgb(22, 163, 74))
                    : new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 12,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 10)
            };
            body.Children.Add(hint);

            // Starts checked only when developer mode is already unlocked and the flag is set. On
            // save it counts only if developer mode is unlocked by then.
            var showAdvanced = new CheckBox
            {
                Content = UiStrings.IMd(),
                IsChecked = DeveloperUnlocked && ShowAdvancedFields,
                Margin = new Thickness(0, 0, 0, 6)
            };
            body.Children.Add(showAdvanced);

            var showParty = new CheckBox
            {
                Content = UiStrings.IME(),
                IsChecked = ShowPartyColumns
            };
            body.Children.Add(showParty);

            // Captured by the Save handler. It stays false when the window is closed with Cancel
            // or the title bar.
            bool saved = false;

            saveButton.Click += (sender, e) =>
            {
                int main;
                // TryParse rejects blank or non-numeric text. For example, "9" parses but fails
                // the range check, while "3" passes.
                if (!int.TryParse(mainDigits.Text, out main) || main < 1 || main > 8)
                {
                    ShowError(hint, MessageTexts.aFP());
                    return;
                }

                int child;
                if (!int.TryParse(childDigits.Text, out child) || child < 1 || child > 8)
                {
                    ShowError(hint, MessageTexts.aFp());
                    return;
                }

                // A blank password skips verification and leaves DeveloperUnlocked as it was. A
                // wrong password stops the whole save, so neither digits nor preferences are
                // written.
                if (!string.IsNullOrWhiteSpace(pass.Password))
                {
                    string error;
                    if (DaqiqDeveloperGate.Verify(pass.Password, out error, MessageTexts.aFQ()))
                    {
                        DeveloperUnlocked = true;
                    }
                    else
                    {
                        ShowError(hint, error ?? MessageTexts.aFq());
                        return;
                    }
                }

                // The in-memory flags are assigned here, before either save step below runs.
                ShowAdvancedFields = DeveloperUnlocked && showAdvanced.IsChecked.GetValueOrDefault();
                ShowPartyColumns = showParty.IsChecked.GetValueOrDefault();

                // Validation errors marked by SaveCodeDigits show their own message. Any other
                // exception is logged as a database error and replaced with a generic message.
                try
                {
                    SaveCodeDigits(main, child, global::App.AppSettings2.Default.CurrentUserID);
                }
                catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
                {
                    ShowError(hint, ex.Message);
                    return;
                }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, MessageTexts.aFR(), null,
                        UiStrings.Ily(), MessageTexts.aFr(), null, null, null, DaqiqErrorSeverity.Error);
                    ShowError(hint, MessageTexts.aFS());
                    return;
                }

                // The preferences file is saved after the digits. If it fails, the error is logged
                // as a UI error, and the digits already saved stay saved.
                try
                {
                    SavePreferences();
                }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, MessageTexts.aFs(), null,
                        UiStrings.Ily(), MessageTexts.aFT(), null, null, null, DaqiqErrorSeverity.Error);
                    ShowError(hint, MessageTexts.aFt());
                    return;
                }

                // Set only after both saves succeed, so the return value tells the caller that the
                // settings were stored.
                saved = true;
                window.Close();
            };
            cancelButton.Click += (sender, e) => window.Close();

            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18),
                Child = body
            };
            dock.Children.Add(new ScrollViewer
            {
                Content = card,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });

            window.Content = dock;
            // Blocks until the window closes; saved is read only after that.
            window.ShowDialog();
            return saved;
        }

        /// <summary>
        /// Errors are shown inline in the hint block, and the dialog stays open so the user can
        /// correct the input.
        /// </summary>
        private static void ShowError(TextBlock hint, string text)
        {
            hint.Text = text;
            hint.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
        }

        /// <summary>
        /// Adds a caption and then a text box to the panel, and returns the box so the Save handler
        /// can read its Text.
        /// </summary>
        private static TextBox AddDigitsField(StackPanel panel, string caption, string value, Brush borderBrush)
        {
            panel.Children.Add(new TextBlock
            {
                Text = caption,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 12.2,
                Margin = new Thickness(0, 0, 0, 5),
                TextAlignment = TextAlignment.Left
            });
            var textBox = new TextBox
            {
                Height = 38,
                Padding = new Thickness(10, 7, 10, 7),
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                TextAlignment = TextAlignment.Right,
                Text = value,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(textBox);
            return textBox;
        }
    }
}
