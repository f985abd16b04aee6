/*
 * Collects password-recovery data for one account and hands it to the recovery service in a single
 * SetRecovery call. The data can be a security question with its answer, a recovery code typed
 * twice, or both. The constructor stores the trimmed user name and the mandatory flag, then Build
 * lays out the controls. Save checks the inputs and calls the service; on success it closes with
 * DialogResult true, and on failure it shows an inline status. In mandatory mode a Closing handler
 * cancels every close until DialogResult is true, and no Skip button is created. EnforceIfNeeded
 * opens the mandatory version for an admin account that has no recovery data yet.
 */
using System;
using System.Drawing.Drawing2D;
using RalveDor.AppClasses.UserAndLogin;
using RalveDor.Models;
using WinFormsInterop = System.Windows.Interop.WindowInteropHelper;
using CornerRadius = System.Windows.CornerRadius;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;
using Effect = System.Windows.Media.Effects.Effect;
using TextBox = System.Windows.Controls.TextBox;
using WindowStyle = System.Windows.WindowStyle;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Native WPF dialog for setting the account's password-recovery data:
    /// a security question with its answer and/or a recovery code confirmed
    /// twice. When <paramref name="mandatory"/> is true the window cannot be
    /// closed until a save succeeds; otherwise a "Skip" action is offered.
    /// </summary>
    public sealed class SetRecoveryWindow : System.Windows.Window
    {
        /// <summary>
        /// Trimmed in the constructor, with null turned into an empty string, and passed unchanged
        /// to the recovery service.
        /// </summary>
        private readonly string _userName;
        private readonly bool _mandatory;
        private System.Windows.Controls.ComboBox _question;
        private System.Windows.Controls.TextBox _customQuestion;
        private System.Windows.Controls.TextBox _answer;
        private System.Windows.Controls.PasswordBox _code;
        private System.Windows.Controls.PasswordBox _codeConfirm;
        private System.Windows.Controls.TextBlock _status;

        /// <summary>
        /// The last entry is the custom-question choice. Selecting it shows the free-text box, and
        /// Save then reads the question from that box instead of from the item text.
        /// </summary>
        private static readonly string[] PresetQuestions = new string[]
        {
            Localization2.UiStrings.IwP(),
            Localization2.UiStrings.Iwp(),
            Localization2.UiStrings.IwQ(),
            Localization2.UiStrings.Iwq(),
            Localization2.UiStrings.IwR(),
            Localization2.UiStrings.Iwr()
        };

        public SetRecoveryWindow(string userName, bool mandatory)
        {
            _userName = (userName ?? string.Empty).Trim();
            _mandatory = mandatory;
            Title = Localization2.UiStrings.IwH();
            Width = 480;
            SizeToContent = System.Windows.SizeToContent.Height;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = System.Windows.Media.Brushes.White;
            ShowInTaskbar = false;
            System.Windows.Documents.TextElement.SetFontFamily(this, FormKit.UiFont());
            if (_mandatory)
            {
                // The handler checks DialogResult, which only Save sets to true, just before
                // Close. Until then, the title-bar close button and Alt+F4 have no effect.
                Closing += (s, e) =>
                {
                    if (DialogResult != true)
                    {
                        e.Cancel = true; // cannot abandon until a code is saved
                    }
                };
            }
            Build();
        }

        private void Build()
        {
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24) };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.IwH(),
                FontSize = 18,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = _mandatory ? Localization2.UiStrings.IwI() : Localization2.UiStrings.Iwh(),
                FontSize = 12,
                Foreground = FormKit.MutedBrush(),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 16)
            });

            panel.Children.Add(Label(Localization2.UiStrings.IWQ()));
            _question = new System.Windows.Controls.ComboBox
            {
                FontSize = 14,
                Padding = new System.Windows.Thickness(8, 6, 8, 6),
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };
            foreach (var preset in PresetQuestions)
            {
                _question.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = preset });
            }
            // SelectedIndex is set before the handler is attached and before _customQuestion is
            // created, so the handler never runs while that field is still null. The custom box
            // starts collapsed to match index 0.
            _question.SelectedIndex = 0;
            _question.SelectionChanged += (s, e) =>
            {
                // With six presets, only index 5 shows the custom box. Choosing any other index
                // collapses it again but keeps its text.
                _customQuestion.Visibility = _question.SelectedIndex == PresetQuestions.Length - 1
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            };
            panel.Children.Add(_question);
            _customQuestion = new System.Windows.Controls.TextBox
            {
                FontSize = 14,
                Padding = new System.Windows.Thickness(8, 6, 8, 6),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new System.Windows.Thickness(1),
                Margin = new System.Windows.Thickness(0, 0, 0, 10),
                Visibility = System.Windows.Visibility.Collapsed
            };
            panel.Children.Add(_customQuestion);

            panel.Children.Add(Label(Localization2.UiStrings.IWq()));
            _answer = TextInput();
            panel.Children.Add(_answer);
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.Iwi(),
                FontSize = 12,
                Foreground = FormKit.MutedBrush(),
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new System.Windows.Thickness(0, 4, 0, 10)
            });

            panel.Children.Add(Label(Localization2.UiStrings.IWr()));
            // The code and its confirmation are masked password boxes, and Save compares the two
            // strings exactly.
            _code = PasswordInput();
            panel.Children.Add(_code);
            panel.Children.Add(Label(Localization2.UiStrings.IwJ()));
            _codeConfirm = PasswordInput();
            panel.Children.Add(_codeConfirm);

            // Stays hidden until Status makes it visible and sets its text and brush.
            _status = new System.Windows.Controls.TextBlock
            {
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
                Visibility = System.Windows.Visibility.Collapsed
            };
            panel.Children.Add(_status);

            var actions = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 16, 0, 0)
            };
            var save = FormKit.ActionButton(Localization2.UiStrings.HW(), FormKit.PrimaryBrush(),
                System.Windows.Media.Brushes.White, 130);
            save.Click += (s, e) => Save();
            actions.Children.Add(save);
            // Skip exists only when the dialog is optional, and it ends the dialog with
            // DialogResult false.
            if (!_mandatory)
            {
                var skip = FormKit.SecondaryButton(Localization2.UiStrings.EwT(), 110);
                skip.Margin = new System.Windows.Thickness(10, 0, 0, 0);
                skip.Click += (s, e) =>
                {
                    DialogResult = false;
                    Close();
                };
                actions.Children.Add(skip);
            }
            panel.Children.Add(actions);
            Content = panel;
        }

        private void Save()
        {
            // When the last preset is chosen, the question comes from the custom box; otherwise it
            // is the selected item's text. Both are trimmed, so a question made only of spaces
            // counts as empty.
            var question = _question.SelectedIndex == PresetQuestions.Length - 1
                ? (_customQuestion.Text ?? Localization2.UiStrings.EmptyValueText()).Trim()
                : (((_question.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string)
                   ?? Localization2.UiStrings.EmptyValueText()).Trim();
            var answer = (_answer.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
            // The code and confirmation are not trimmed, so a trailing space in only one of them
            // makes them differ.
            var code = _code.Password;
            var confirm = _codeConfirm.Password;
            var hasAnswer = !string.IsNullOrWhiteSpace(answer);
            var hasCode = !string.IsNullOrWhiteSpace(code);

            // At least one of answer or code is required. For example, a blank answer with a
            // matching code and confirmation passes every check and saves only the code. An answer
            // with a blank custom question stops at the next check.
            if (!hasAnswer && !hasCode)
            {
                Status(Localization2.UiStrings.Iwj(), true);
                return;
            }
            // A question is needed only alongside an answer. A code on its own passes a null
            // question, and both stores then keep the question already saved.
            if (hasAnswer && string.IsNullOrWhiteSpace(question))
            {
                Status(Localization2.UiStrings.IwK(), true);
                return;
            }
            // The confirmation is compared only when a code is given; a confirmation typed without
            // a code is ignored.
            if (hasCode && code != confirm)
            {
                Status(Localization2.UiStrings.Iwk(), true);
                return;
            }

            try
            {
                // Anything the user did not supply is passed as null; question and answer are both
                // null unless an answer was entered.
                MelroliaPasswordRecoveryService.SetRecovery(
                    _userName,
                    hasAnswer ? question : null,
                    hasAnswer ? answer : null,
                    hasCode ? code : null);
                MessageBox.Show(this, Localization2.UiStrings.IwL(), Localization2.UiStrings.Iwl(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // The mandatory Closing handler waits for DialogResult true, so it must be set
                // before Close.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // A failed save is logged and shown inline. The dialog stays open, so in mandatory
                // mode the user has to retry until a save succeeds.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, Localization2.UiStrings.IwM(), Localization2.UiStrings.Iwm(), null, Localization2.UiStrings.IwN(), null, null, null, MelroliaErrorSeverity.Error);
                Status(Localization2.UiStrings.Iwn(), true);
            }
        }

        /// <summary>
        /// Shows the recovery dialog as a mandatory, modal step when
        /// <paramref name="isAdmin"/> is true and no recovery data exists for
        /// the account. The dialog is owned by <paramref name="ownerHandle"/>
        /// when one is given; otherwise it is centered on the screen.
        /// </summary>
        public static void EnforceIfNeeded(System.IntPtr ownerHandle, string userName, bool isAdmin)
        {
            // Any exception here, including one from HasRecovery or ShowDialog, is logged and
            // swallowed, so the caller carries on.
            try
            {
                // Non-admin accounts and blank names return at once, without the recovery service
                // being called.
                if (!isAdmin || string.IsNullOrWhiteSpace(userName))
                {
                    return;
                }
                // If the account already has recovery data, no dialog is shown.
                if (MelroliaPasswordRecoveryService.HasRecovery(userName))
                {
                    return;
                }
                var dialog = new SetRecoveryWindow(userName, mandatory: true);
                if (ownerHandle != System.IntPtr.Zero)
                {
                    try
                    {
                        // WindowInteropHelper lets a native window handle own a WPF window, so
                        // CenterOwner centers the dialog on that window. If setting the owner
                        // throws, the dialog falls back to the screen center.
                        new WinFormsInterop(dialog).Owner = ownerHandle;
                    }
                    catch (InvalidOperationException)
                    {
                        dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    }
                }
                else
                {
                    dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                }
                // This blocks until the mandatory dialog closes, which its Closing handler allows
                // only after a successful save.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, Localization2.UiStrings.IwO(), null, Localization2.UiStrings.Iwm(), Localization2.UiStrings.Iwo(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        private static System.Windows.Controls.TextBlock Label(string text)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)),
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            };
        }

        private static System.Windows.Controls.TextBox TextInput()
        {
            return new System.Windows.Controls.TextBox
            {
                FontSize = 14,
                Padding = new System.Windows.Thickness(8, 6, 8, 6),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new System.Windows.Thickness(1),
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            };
        }

        private static System.Windows.Controls.PasswordBox PasswordInput()
        {
            return new System.Windows.Controls.PasswordBox
            {
                FontSize = 14,
                Padding = new System.Windows.Thickness(8, 6, 8, 6),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new System.Windows.Thickness(1),
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// Shows the message below the fields, using the danger brush for errors and the success
        /// brush otherwise. Every call in this class passes true.
        /// </summary>
        private void Status(string text, bool error)
        {
            _status.Text = text;
            _status.Foreground = error ? FormKit.DangerBrush() : FormKit.SuccessBrush();
            _status.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
