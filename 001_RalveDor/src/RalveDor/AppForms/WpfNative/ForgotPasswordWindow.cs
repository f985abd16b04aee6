/*
 * A modal right-to-left WPF dialog lets a user recover a login by resetting the password of a
 * chosen operator account. Three panels for identifying the account, verifying identity and
 * entering a new password sit in one stack, and only one of them is shown at a time. The normal
 * route goes from the account list to a secret answer or recovery code, then to the new password.
 * A second route asks for the owner code in a small prompt and jumps straight to the new password.
 * Each route sets the shared _userName that the later steps read, and failures are logged in the
 * Security category and shown in a single status line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.UserAndLogin;
using RalveDor.Models;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Builds its whole layout in code, so every field below is assigned while the constructor runs
    /// and before any handler can fire.
    /// </summary>
    public sealed class ForgotPasswordWindow : Window
    {
        private readonly Grid _root = new Grid();
        /// <summary>
        /// Holds, top to bottom, the title, the hint, the three step panels, the status line and
        /// the underlined link, and is the only child of _root.
        /// </summary>
        private readonly StackPanel _host = new StackPanel { Margin = new Thickness(24) };
        /// <summary>
        /// Flow is driven only by toggling Visibility on these three panels; none of them is
        /// rebuilt or removed after construction.
        /// </summary>
        private FrameworkElement _stepIdentify, _stepVerify, _stepReset;
        private ComboBox _userCombo;
        private TextBlock _questionLabel;
        private TextBox _answerBox;
        private PasswordBox _codeBox;
        private PasswordBox _pass1, _pass2;
        private TextBlock _status;
        /// <summary>
        /// The account being recovered: it is set by BeginVerification or BeginIdentifyVerification
        /// and read by BeginReset and ApplyReset, so the reset step only makes sense after one of
        /// those two has run.
        /// </summary>
        private string _userName;
        /// <summary>
        /// Holds an error raised while the account list is built, because _status does not exist
        /// yet at that point; BuildChrome shows it once the status line is created.
        /// </summary>
        private string _pendingStatus;

        public ForgotPasswordWindow()
        {
            Title = "نسيت كلمة المرور";
            Width = 470;
            // With height sized to content, the window grows or shrinks as step panels are
            // collapsed or shown.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = FlowDirection.RightToLeft;
            Background = System.Windows.Media.Brushes.White;
            ShowInTaskbar = false;
            // Set on the window so every child text element inherits the form font without setting
            // it one by one.
            System.Windows.Documents.TextElement.SetFontFamily(this, FormKit.UiFont());

            BuildChrome();
            Content = _root;
            // PreviewKeyDown runs before the focused child sees the key, so Escape cancels from
            // any step, including inside a password box, and reports false to the caller.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { DialogResult = false; Close(); } };
        }

        private void BuildChrome()
        {
            _host.Children.Add(new TextBlock
            {
                Text = "نسيت كلمة المرور",
                FontSize = 18,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 0, 0, 4)
            });
            _host.Children.Add(new TextBlock
            {
                Text = "المستخدم المسؤول يمكنه إعادة تعيين كلمة المرور بعد التحقق من هويته.",
                FontSize = 12,
                Foreground = FormKit.MutedBrush(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // The order matters: BuildIdentifyStep can set _pendingStatus, and that value is only
            // checked after _status is created further down.
            _stepIdentify = BuildIdentifyStep();
            _stepVerify = BuildVerifyStep();
            // Only the identify panel starts visible; the verify and reset panels are revealed
            // later by BeginVerification, BeginReset or BeginIdentifyVerification.
            _stepVerify.Visibility = Visibility.Collapsed;
            _stepReset = BuildResetStep();
            _stepReset.Visibility = Visibility.Collapsed;

            _host.Children.Add(_stepIdentify);
            _host.Children.Add(_stepVerify);
            _host.Children.Add(_stepReset);

            _status = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                Visibility = Visibility.Collapsed
            };
            _host.Children.Add(_status);
            // Replays the error saved by BuildIdentifyStep if listing users failed, so the window
            // opens already showing why the list is empty.
            if (!string.IsNullOrWhiteSpace(_pendingStatus))
            {
                SetStatus(_pendingStatus, isError: true);
            }

            var back = new TextBlock
            {
                Text = "العودة إلى تسجيل الدخول",
                FontSize = 11,
                Foreground = FormKit.MutedBrush(),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 16, 0, 0),
                TextDecorations = System.Windows.TextDecorations.Underline
            };
            // Clicking this underlined text runs the owner-code route, not the step-by-step
            // verification.
            back.MouseLeftButtonUp += (s, e) => BeginIdentifyVerification();
            _host.Children.Add(back);

            _root.Children.Add(_host);
        }

        /// <summary>Step 1 - pick the account to recover.</summary>
        private FrameworkElement BuildIdentifyStep()
        {
            var panel = new StackPanel();
            panel.Children.Add(FieldLabel("اسم المستخدم"));
            _userCombo = new ComboBox
            {
                FontSize = 14,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 14)
            };
            panel.Children.Add(_userCombo);

            var next = FormKit.ActionButton("متابعة", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 130);
            next.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            next.Click += (s, e) => BeginVerification();
            panel.Children.Add(next);

            try
            {
                // Each recoverable user becomes an item whose Tag keeps the bare user name, while
                // the display text may add the full name; for user admin with full name Main Admin
                // the item reads "admin - Main Admin".
                foreach (var u in DaqiqPasswordRecoveryService.GetRecoverableUsers())
                {
                    var display = string.IsNullOrWhiteSpace(u.FullName) || u.FullName == u.UserName
                        ? u.UserName : u.UserName + " - " + u.FullName;
                    _userCombo.Items.Add(new ComboBoxItem { Content = display, Tag = u.UserName });
                }
                // Selecting the first entry lets the user press continue without picking; with an
                // empty list nothing is selected and BeginVerification reports that a user must be
                // chosen.
                if (_userCombo.Items.Count > 0) _userCombo.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                LogError(ex, "Password.Recover.ListUsers", "Listing operator accounts for recovery");
                _pendingStatus = "تعذر قراءة قائمة المستخدمين من قاعدة تشغيل الوحدة.";
            }
            return panel;
        }

        private void BeginVerification()
        {
            // Reads the user name from the item's Tag, not from its display text, so the " - full
            // name" suffix never reaches the recovery service.
            var item = _userCombo.SelectedItem as ComboBoxItem;
            _userName = item != null ? item.Tag as string : null;
            if (string.IsNullOrWhiteSpace(_userName))
            {
                SetStatus("اختر المستخدم أولاً.", isError: true);
                return;
            }

            DaqiqPasswordRecoveryService.RecoveryProfile profile;
            try
            {
                profile = DaqiqPasswordRecoveryService.GetRecoveryProfile(_userName);
            }
            catch (Exception ex)
            {
                LogError(ex, "Password.Recover.LoadProfile", "Reading recovery profile");
                SetStatus("تعذر قراءة بيانات الاستعادة من قاعدة تشغيل الوحدة.", isError: true);
                return;
            }

            // A missing or unconfigured profile stops here. A probe failure message from the
            // directory service, when present, is shown instead of the generic "no secret question
            // set" text.
            if (profile == null || !profile.IsConfigured)
            {
                var failure = MasterDirectoryService.LastRecoveryProbeFailure;
                if (!string.IsNullOrWhiteSpace(failure))
                {
                    SetStatus("تعذر قراءة بيانات الاستعادة: " + failure, isError: true);
                }
                else
                {
                    SetStatus("لم يُضبط سؤال سري لهذا المستخدم في النظام المركزي. تواصل مع صاحب النظام.", isError: true);
                }
                return;
            }

            // An empty question shows a placeholder instead of a blank line.
            _questionLabel.Text = string.IsNullOrWhiteSpace(profile.Question) ? "(بدون سؤال سري)" : profile.Question;
            // Each input's Tag holds its header label, so hiding the answer or code box also hides
            // its header; this depends on the Tag values set in BuildVerifyStep.
            _answerBox.Visibility = profile.HasAnswer ? Visibility.Visible : Visibility.Collapsed;
            (_answerBox.Tag as FrameworkElement)?.SetValue(VisibilityProperty, profile.HasAnswer ? Visibility.Visible : Visibility.Collapsed);
            _codeBox.Visibility = profile.HasCode ? Visibility.Visible : Visibility.Collapsed;
            (_codeBox.Tag as FrameworkElement)?.SetValue(VisibilityProperty, profile.HasCode ? Visibility.Visible : Visibility.Collapsed);

            // Collapsing the status line clears any earlier error before the next panel appears.
            _status.Visibility = Visibility.Collapsed;
            _stepIdentify.Visibility = Visibility.Collapsed;
            _stepVerify.Visibility = Visibility.Visible;
        }

        private FrameworkElement BuildVerifyStep()
        {
            var panel = new StackPanel();
            var questionHeader = FieldLabel("السؤال السري");
            panel.Children.Add(questionHeader);
            _questionLabel = new TextBlock
            {
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = FormKit.TextBrush(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            panel.Children.Add(_questionLabel);

            var answerHeader = FieldLabel("الجواب السري");
            panel.Children.Add(answerHeader);
            // Tag links the box to its header so BeginVerification can show or hide both together.
            _answerBox = new TextBox
            {
                FontSize = 14,
                Padding = new Thickness(8, 6, 8, 6),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 12),
                Tag = answerHeader
            };
            panel.Children.Add(_answerBox);

            var or = new TextBlock
            {
                Text = "— أو كود الاستعادة المولد من الحاسبة الحكومية —",
                FontSize = 12,
                Foreground = FormKit.MutedBrush(),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(or);

            var codeHeader = FieldLabel("كود الاستعادة");
            panel.Children.Add(codeHeader);
            // The recovery code is typed into a PasswordBox so it is masked, unlike the secret
            // answer.
            _codeBox = new PasswordBox
            {
                FontSize = 14,
                Padding = new Thickness(8, 6, 8, 6),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 14),
                Tag = codeHeader
            };
            panel.Children.Add(_codeBox);

            var verify = FormKit.ActionButton("تحقق من الهوية", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 130);
            verify.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            verify.Click += (s, e) => BeginReset();
            panel.Children.Add(verify);
            return panel;
        }

        private void BeginReset()
        {
            bool ok;
            try
            {
                // Both the answer text and the code are passed even if one of those fields is
                // hidden, and the service decides whether the pair is valid.
                ok = DaqiqPasswordRecoveryService.VerifyRecovery(_userName, _answerBox.Text, _codeBox.Password);
            }
            catch (Exception ex)
            {
                LogError(ex, "Password.Recover.Verify", "Verifying recovery");
                SetStatus("تعذر الوصول إلى النظام المركزي للتحقق. حاول لاحقاً.", isError: true);
                return;
            }

            if (!ok)
            {
                // A false result gives one combined message, so the user is not told which of the
                // answer or the code was wrong.
                SetStatus("الجواب أو الكود غير صحيح.", isError: true);
                return;
            }

            _status.Visibility = Visibility.Collapsed;
            _stepVerify.Visibility = Visibility.Collapsed;
            _stepReset.Visibility = Visibility.Visible;
        }

        private FrameworkElement BuildResetStep()
        {
            var panel = new StackPanel { Children = { FieldLabel("كلمة المرور الجديدة") } };
            _pass1 = NewPasswordField();
            panel.Children.Add(_pass1);
            panel.Children.Add(FieldLabel("تأكيد كلمة المرور الجديدة"));
            _pass2 = NewPasswordField();
            // Pressing Enter in the confirmation box submits, the same as the save button.
            _pass2.KeyDown += (s, e) => { if (e.Key == Key.Return) ApplyReset(); };
            panel.Children.Add(_pass2);

            var apply = FormKit.ActionButton("حفظ وإعادة الدخول", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 170);
            apply.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            apply.Margin = new Thickness(0, 4, 0, 0);
            apply.Click += (s, e) => ApplyReset();
            panel.Children.Add(apply);
            return panel;
        }

        private void ApplyReset()
        {
            // Guards the reset when no account name was recorded by either route.
            if (string.IsNullOrWhiteSpace(_userName))
            {
                SetStatus("لحقت جلسة التحقّق منذ فتح هذه النافذة. ابدأ عملية الاستعادة من جديد.", isError: true);
                return;
            }
            var p1 = _pass1.Password;
            var p2 = _pass2.Password;
            // Only the first password is checked for blank input; the second only has to match it,
            // and string != compares the two ordinally, so case and spacing must be identical.
            if (string.IsNullOrWhiteSpace(p1))
            {
                SetStatus("أدخل كلمة المرور الجديدة.", isError: true);
                return;
            }
            if (p1 != p2)
            {
                SetStatus("تأكيد كلمة المرور غير مطابق.", isError: true);
                return;
            }

            try
            {
                var outcome = DaqiqPasswordRecoveryService.ResetPassword(_userName, p1);
                // Succeeded false means nothing was saved. On success, CentralUpdated only chooses
                // the wording that tells whether the central account changed as well or will be
                // brought up to date at the next online login.
                if (!outcome.Succeeded)
                {
                    SetStatus("تعذر حفظ كلمة المرور الجديدة.", isError: true);
                    return;
                }
                var scope = outcome.CentralUpdated
                    ? "وفي حسابه في النظام المركزي."
                    : "لكن تعذر تحديث النظام المركزي فوراً، فسيطلب منه تسجيل دخول إنترنت في المرة القادمة.";
                MessageBox.Show(this,
                    "تم حفظ كلمة المرور الجديدة لـ " + _userName + " وسجّلت عملية الاستعادة في سجل الوحدة " + scope +
                    Environment.NewLine + Environment.NewLine +
                    "تنبيه: قاعدة الأمان هذا المحرّك محلي للمحاسب ولا يكسر تشفير بياناته. المستخدم يرى وحدات النظام المركزي فقط، أما دفاتر المحاسب فلا تُفتح إلا باسم محاسب محدد وبصلاحية صاحب النظام.",
                    "نسيت كلمة المرور",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // A true DialogResult tells the caller a new password was saved.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Logged directly rather than through LogError so it can carry its own source name
                // and the Security category.
                DaqiqErrorHandling.TryLogException(
                    ex, DaqiqErrorCategory.Security, "Password.Recover.Reset", "Password recovery",
                    null, "WpfAccountRecoveryWindow", null, null, null, DaqiqErrorSeverity.Error);
                SetStatus("حدث خطأ أثناء حفظ كلمة المرور الجديدة.", isError: true);
            }
        }

        /// <summary>The owner code proves the operator's identity and skips straight to the reset step.</summary>
        private void BeginIdentifyVerification()
        {
            var item = _userCombo.SelectedItem as ComboBoxItem;
            // When nothing is selected, the name chosen earlier is kept, so this route can still
            // follow a previous BeginVerification.
            _userName = item != null ? item.Tag as string : _userName;
            if (string.IsNullOrWhiteSpace(_userName))
            {
                SetStatus("اختر اسم المستخدم أولاً.", isError: true);
                return;
            }

            try
            {
                string failure;
                // PromptForDeveloperCode blocks in its own modal dialog until it closes, and its
                // result goes straight to the gate together with a description text that names the
                // account being recovered.
                var allowed = DaqiqDeveloperGate.Verify(
                    PromptForDeveloperCode(),
                    out failure,
                    "نسيت كلمة المرور - التحقق من هوية المستخدم المسؤول (" + _userName + ")");
                if (!allowed)
                {
                    // The gate's own failure text is preferred, and a generic wrong-code message
                    // is used only when it gives none.
                    SetStatus(failure != null ? failure : "كود المطور غير صحيح.", isError: true);
                    return;
                }

                _status.Visibility = Visibility.Collapsed;
                _stepIdentify.Visibility = Visibility.Collapsed;
                _stepVerify.Visibility = Visibility.Collapsed;
                // Once the owner code is accepted, the verify panel is skipped and the user goes
                // straight to entering the new password.
                _stepReset.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                LogError(ex, "Password.Recover.Identify", "Verifying owner code");
                SetStatus("تعذر التحقق من هوية المستخدم المسؤول.", isError: true);
            }
        }

        /// <summary>Small modal prompt asking for the owner code.</summary>
        private string PromptForDeveloperCode()
        {
            // Stays null unless Accept runs, so closing the prompt from its title bar returns
            // null.
            string result = null;
            // Owner = this keeps the prompt centered over the recovery window and modal to it.
            var dlg = new Window
            {
                Title = "التحقق من الهوية",
                Width = 360,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                FlowDirection = FlowDirection.RightToLeft,
                Background = System.Windows.Media.Brushes.White
            };
            System.Windows.Documents.TextElement.SetFontFamily(dlg, FormKit.UiFont());

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(FieldLabel("كود صاحب النظام (8 أرقام)"));
            var box = new PasswordBox
            {
                FontSize = 14,
                Padding = new Thickness(8, 6, 8, 6),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 14)
            };
            panel.Children.Add(box);

            // One local function serves both the button and the Enter key, and it captures the box
            // and dialog so the typed code comes back through result.
            void Accept()
            {
                result = box.Password;
                dlg.DialogResult = true;
                dlg.Close();
            }

            var ok = FormKit.ActionButton("متابعة", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 120);
            ok.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            ok.Click += (s, e) => Accept();
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) Accept(); };
            panel.Children.Add(ok);
            dlg.Content = panel;
            dlg.ShowDialog();
            return result;
        }

        /// <summary>Dark label placed above a field.</summary>
        private static TextBlock FieldLabel(string text)
        {
            // Each call builds a new brush and text block, so labels share no instance and can be
            // hidden one by one.
            return new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x17, 0x2A)),
                Margin = new Thickness(0, 0, 0, 6)
            };
        }

        /// <summary>
        /// Both new-password fields come from here so they share the same style; only _pass2 gets
        /// the Enter handler.
        /// </summary>
        private static PasswordBox NewPasswordField()
        {
            return new PasswordBox
            {
                FontSize = 14,
                Padding = new Thickness(8, 6, 8, 6),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 14)
            };
        }

        /// <summary>
        /// A single status line is reused for every message, and a new message replaces the old
        /// one. Every call in this window passes isError true, so the text is always shown in the
        /// danger color.
        /// </summary>
        private void SetStatus(string message, bool isError)
        {
            _status.Text = message;
            _status.Foreground = isError ? FormKit.DangerBrush() : FormKit.SuccessBrush();
            _status.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Wraps the shared error logger with a fixed Security category and Error severity, so each
        /// call site only names its operation and a short description.
        /// </summary>
        private static void LogError(Exception ex, string operation, string source)
        {
            DaqiqErrorHandling.TryLogException(
                ex, DaqiqErrorCategory.Security, operation, "Password recovery",
                null, source, null, null, null, DaqiqErrorSeverity.Error);
        }
    }
}
