/*
 * Runs the cost-policy, VAT, suspense-clearing, screen-link and developer-unlock parts of the WPF
 * settings surface, plus click handlers that pass work to save and refresh routines elsewhere in
 * the class. A cost-policy change reads the current state and takes one of two paths. If the
 * policy is locked or stock has moved, it needs senior permission, a reason of at least 20
 * characters and a registered layer-rebuild handler before a guided conversion. Otherwise it asks
 * once and calls ChangePolicy directly. The suspense card shows the account balance, loads the
 * destination account list only once, and posts a clearing entry only after several checks. Loaded
 * and Unloaded attach and detach keyboard and static event handlers, and those handlers queue
 * their work on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.WarrantyViews;
using RalveDor.AppClasses.PermissionSystem;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.SuperForms;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppSettings;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using WfDialogResult = System.Windows.Forms.DialogResult;
using WfForm = System.Windows.Forms.Form;

namespace RalveDor.AppForms.Settings
{
    public partial class SystemSettingsWpfSurface : UserControl
    {
        /// <summary>
        /// Builds one status line from the policy's display name, an optional lock suffix and an
        /// optional last reason. For example, a locked state with LockedAt set gives name + lock
        /// marker + date as yyyy-MM-dd + ".", and a reason is then added after that period.
        /// </summary>
        private void UpdatePolicyStateText(CostPolicyState state)
        {
            // Returns without doing anything when the status text block has not been built yet, so
            // calls made before the section exists have no effect.
            if (_policyStateText == null) { return; }
            var text = "السياسة الحالية: " + CostPolicyService.GetPolicyDisplayName(state.Policy);
            // The date part appears only when LockedAt has a value. An unlocked state ends with a
            // bare period.
            text += state.IsLocked
                ? " — مقفلة" + (state.LockedAt.HasValue ? " — أول قبول في " + state.LockedAt.Value.ToString("yyyy-MM-dd") : "") + "."
                : ".";
            // A blank or whitespace-only reason is left out, so the line does not end with an
            // empty reason label.
            if (!string.IsNullOrWhiteSpace(state.LastChangeReason))
            {
                text = text + " — آخر سبب: " + state.LastChangeReason;
            }

            _policyStateText.Text = text;
        }

        /// <summary>
        /// Ends in one of three ways: the guided conversion (locked), a direct ChangePolicy call
        /// (unlocked), or an early return with a message. Both success paths refresh the same
        /// things in the same order.
        /// </summary>
        private void ApplyCostPolicy()
        {
            try
            {
                // The as-cast gives null both when nothing is selected and when the item is not a
                // ComboItem2. Both cases get the same prompt.
                var selectedOption = _cboPolicy.SelectedItem as SystemSettingsWpfSurface.ComboItem2;
                if (selectedOption == null)
                {
                    MessageBox.Show("اختر سياسة التكلفة أولاً.", "سياسة التكلفة", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var state = CostPolicyService.GetState();
                // The policy counts as locked either when its state says so or when any inventory
                // movement exists, even if the stored state is unlocked.
                var locked = state.IsLocked || CostPolicyService.HasAnyInventoryMovement();
                // The same-policy check runs before any reason or permission check, so choosing
                // the current policy never asks for a reason.
                if (state.Policy == selectedOption.Value)
                {
                    MessageBox.Show("هذه هي السياسة الحالية، لا توجد عملية تغيير مطلوبة.", "سياسة التكلفة", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Null text becomes empty and is trimmed, so spaces do not count toward the
                // 20-character minimum below.
                var reason = (_txtReason.Text ?? string.Empty).Trim();
                // Both flags stay false throughout this method. They are passed unchanged to
                // ChangePolicy on the unlocked path.
                var forceChange = false;
                var forceResetStock = false;

                if (locked)
                {
                    // _hasSeniorPermission is set elsewhere in the class. Without it a locked
                    // policy cannot be changed here at all.
                    if (!_hasSeniorPermission)
                    {
                        MessageBox.Show("السياسة مقفلة ولا يمكن تغييرها إلا بصلاحية مستخدم مخوّل.", "صلاحيات", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Counts characters of the trimmed reason. A 19-character reason is rejected,
                    // and one of 20 is accepted.
                    if (reason.Length < 20)
                    {
                        MessageBox.Show("اكتب سبباً توثيقياً لا يقل عن 20 حرفاً لتنفيذ تحويل السياسة المقفلة.", "سياسة التكلفة", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The guided conversion relies on a layer-rebuild handler registered on
                    // CostPolicyService. Without one, the method warns and stops before any
                    // conversion starts.
                    if (CostPolicyService.RebuildLayersHandler == null)
                    {
                        DaqiqDialogs.Warn(this, "سياسة التكلفة",
                            "سياسة التكلفة مقفلة ولا يوجد محول طبقات مرتبط لإكمال التحويل." + Environment.NewLine +
                            "راجع ToolForm_MyBills.BuildCostLayersFromInventory قبل اعتماد التغيير.");
                        return;
                    }

                    // Success is reported only by the boolean result. LoadEffectivePolicy runs
                    // first so the cached settings reflect the new policy before the status text
                    // and statistics are redrawn.
                    if (ModeLockSettingsUi.RunGuidedCostPolicyConversion(selectedOption.Value, reason, _userId, _confirm))
                    {
                        AppCostSettings.LoadEffectivePolicy();
                        UpdatePolicyStateText(CostPolicyService.GetState());
                        RefreshStatistics();
                        // Clears the reason after success so it is not reused by accident for the
                        // next change.
                        _txtReason.Text = string.Empty;
                        MarkSaveSucceeded();
                    }
                }
                else
                {
                    // Unlocked path: one confirmation, then the change goes through the service
                    // with the current user's permission object. Here the reason may be empty.
                    if (!_confirm("إعادة ضبط وضع الأداء والدفعات",
                                   "سيتم تغيير سياسة التكلفة إلى: " + selectedOption.Text + ". هل تريد المتابعة؟")) { return; }
                    var currentUser = PermissionService.For(AppSession.CurrentUserId);
                    var changeResult = CostPolicyService.ChangePolicy(selectedOption.Value, _userId, reason, currentUser, forceChange, forceResetStock);
                    // The service's message is shown whether or not the change succeeded. Only the
                    // icon depends on Success.
                    MessageBox.Show(changeResult.Message, "سياسة التكلفة", MessageBoxButton.OK, changeResult.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    if (changeResult.Success)
                    {
                        AppCostSettings.LoadEffectivePolicy();
                        UpdatePolicyStateText(CostPolicyService.GetState());
                        RefreshStatistics();
                        _txtReason.Text = string.Empty;
                        MarkSaveSucceeded();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged under the Accounting category and shown as a generic
                // error. The exception is not rethrown, so the surface stays usable.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "SystemSettingsWpfSurface.BtnSavePolicyClick_WPF", AppSession.CurrentUserId, null, "حفظ سياسة التكلفة", null, null, null, DaqiqErrorSeverity.Error);
                MessageBox.Show("تعذر حفظ سياسة التكلفة. راجع الخطأ الأصلي في Daqiq_Log.txt.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks edit permission and the rate's format and range, then hands the save to
        /// ModeLockSettingsUi. MarkSaveSucceeded runs only when that call returns true.
        /// </summary>
        private void SaveVatRate()
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("لا تملك صلاحية تعديل إعدادات الضريبة.", "صلاحيات", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var rateText = (_txtVatRate.Text ?? string.Empty).Trim();
                decimal rate;
                // Parsing uses the invariant culture, so "15.5" gives 15.5. NumberStyles.Number
                // allows group separators, so a comma is read as a thousands separator, not as a
                // decimal point. Accepted values run from 0 to 100, both ends included.
                if (!decimal.TryParse(rateText, NumberStyles.Number, CultureInfo.InvariantCulture, out rate) || rate < 0M || rate > 100M)
                {
                    MessageBox.Show("اكتب نسبة ضريبة صحيحة بين 0 و 100", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // An indeterminate or null checkbox state counts as not inclusive, because
                // GetValueOrDefault returns false.
                if (ModeLockSettingsUi.SaveVatWithEffectiveDate(
                    rate,
                    _chkVatInclusive.IsChecked.GetValueOrDefault(),
                    _userId))
                {
                    MarkSaveSucceeded();
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "SystemSettingsWpfSurface.BtnSaveVatClick_WPF", AppSession.CurrentUserId, null, "حفظ إعداد الضريبة", null, null, null, DaqiqErrorSeverity.Error);
                MessageBox.Show("تعذر حفظ إعداد الضريبة. راجع الخطأ الأصلي في Daqiq_Log.txt.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the suspense-clearing card, storing the balance text, destination lookup and
        /// reason box in fields that RefreshSuspenseBalance and PostSuspenseClearing use later.
        /// </summary>
        private FrameworkElement BuildSuspenseSection()
        {
            var stack = new StackPanel();
            _suspenseBalanceText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, FontFamily = FormKit.UiFont(), Margin = new Thickness(0, 0, 0, 8) };
            stack.Children.Add(_suspenseBalanceText);

            _cboSuspenseDest = new DaqiqAccountLookup(false);
            // The lookup raises QuickAddRequested with whatever text the user typed, and that text
            // is passed on to the quick-add dialog.
            _cboSuspenseDest.QuickAddRequested += QuickAddSuspenseAccount;

            var destField = FormKit.FieldBase("الجهة الجارية التسوية");
            destField.Children.Add(_cboSuspenseDest);
            stack.Children.Add(destField);

            // The out argument assigns _txtSuspenseReason as a side effect of building this field.
            stack.Children.Add(FormKit.MultiField("سبب التسوية (اختياري)", out _txtSuspenseReason, 50));

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var btnRefresh = FormKit.ActionButton("تحديث الرصيد", FormKit.PrimaryBrush(), Brushes.White, 130);
            btnRefresh.Click += OnSuspenseRefreshClicked;
            actions.Children.Add(btnRefresh);

            var btnPost = FormKit.ActionButton("تصفية الرصيد وترحيل القيد", FormKit.DangerBrush(), Brushes.White, 190);
            btnPost.Click += OnSuspenseClearClicked;
            actions.Children.Add(btnPost);
            stack.Children.Add(actions);

            stack.Children.Add(new TextBlock
            {
                Text = "التصفية تنيّب مبلغ الحساب الرصيدي كقيمة نقلة قاصيق داخل قيد أمين في الفترة المحددة. لا تمرّ به الجرد والأنشطة اللاحقة",
                TextWrapping = TextWrapping.Wrap, Foreground = FormKit.MutedBrush(), FontFamily = FormKit.UiFont(), Margin = new Thickness(0, 10, 0, 0)
            });

            var card = FormKit.Card(new Thickness(14), 12, stack);
            card.Margin = new Thickness(0, 0, 0, 14);

            // Runs last because it writes to _suspenseBalanceText and may fill _cboSuspenseDest.
            // Both must already be assigned above.
            RefreshSuspenseBalance();
            return card;
        }

        /// <summary>
        /// Shows one of four states in the text block: service not applicable, no account
        /// configured, a balance, or a load error. Any failure is written into the text block
        /// rather than shown in a dialog.
        /// </summary>
        private void RefreshSuspenseBalance()
        {
            try
            {
                var info = CapitalizedExpenseClearingService.GetInfo();
                if (!info.IsApplicable)
                {
                    _suspenseBalanceText.Text = "خدمة تصفية الأصول الرأسمالية معطلة من سياسة المحل.";
                    _suspenseBalanceText.Foreground = FormKit.MutedBrush();
                    return;
                }

                // A non-positive AccountID means no account is configured. The balance is not
                // shown, and the destination list is not loaded either.
                if (info.AccountID <= 0)
                {
                    _suspenseBalanceText.Text = "لم يتم تحديد حساب معلق العملية. حدده من إعدادات الحسابات → معلق العملية مصروفات رأسمالية ثم حمّل الرصيد.";
                    _suspenseBalanceText.Foreground = FormKit.MutedBrush();
                    return;
                }

                // Any balance within 0.01 of zero counts as zero. For example, 0.004 shows as
                // zeroed in the success colour, 250.5 shows as "250.50" with the debit label in
                // the danger colour, and -3 shows with the credit label.
                var balanced = Math.Abs(info.Balance) < 0.01m;
                _suspenseBalanceText.Text = "الحساب: " + info.AccountDisplay + Environment.NewLine +
                                            "الرصيد الحالي: " + info.Balance.ToString("N2") + (balanced ? " (متصفر)" : info.Balance > 0 ? " رصيد مدين" : " رصيد دائن");
                _suspenseBalanceText.Foreground = balanced ? FormKit.SuccessBrush() : FormKit.DangerBrush();

                // The account list loads only on the first successful refresh. The flag stops
                // later refresh clicks from reloading it, and both early returns above skip the
                // load.
                if (!_suspenseDestLoaded)
                {
                    var account = new Account();
                    account.Data_Get_LkpAcc_All_Sub(null, false, true);
                    _cboSuspenseDest.SetSource(account.Dt_Get_LkpAcc);
                    _suspenseDestLoaded = true;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "SystemSettingsWpfSurface.RefreshSuspenseClearingWpf", AppSession.CurrentUserId, null, "تحميل رصيد حساب التسوية", null, null, null, DaqiqErrorSeverity.Error);
                _suspenseBalanceText.Text = "تعذر تحميل رصيد حساب التسوية. " + DaqiqErrorHandling.ToUserFriendlyMessage(ex, "راجع Daqiq_Log.txt.", DaqiqErrorCategory.Accounting);
                _suspenseBalanceText.Foreground = FormKit.DangerBrush();
            }
        }

        /// <summary>
        /// Opens the WinForms quick-add form with the typed text filled in. After an OK result with
        /// a positive new ID, it reloads the account list and selects that account.
        /// </summary>
        private void QuickAddSuspenseAccount(string typedText)
        {
            try
            {
                using (var frm = new AppForms.Accounts.FrmAccountQuickAddNew(null, null, typedText ?? string.Empty))
                {
                    if (frm.ShowDialog() != WfDialogResult.OK || frm.CreatedAccountId <= 0) { return; }

                    var account = new Account();
                    account.Data_Get_LkpAcc_All_Sub(null, false, true);
                    _cboSuspenseDest.RefreshAndSelect(account.Dt_Get_LkpAcc, frm.CreatedAccountId);
                    // Sets the flag here too, so a later balance refresh does not overwrite the
                    // list that was just reloaded.
                    _suspenseDestLoaded = true;
                }
            }
            catch (Exception ex) { LogAndShowError(ex, DaqiqErrorCategory.Ui, "نظام.طرح طريقة نشوء حساب جديد نهائياً", "خطأ طرح طريقة إنشاء الحساب", "إضافة حساب"); }
        }

        /// <summary>
        /// Runs its checks in this order: senior permission, a fresh balance read, a Yes/No
        /// confirmation, then the supervisor PIN. Only after all four does it post the clearing
        /// entry.
        /// </summary>
        private void PostSuspenseClearing()
        {
            try
            {
                if (!_hasSeniorPermission)
                {
                    MessageBox.Show("تصفية الرصيد تتطلب بقيادة بطاقة لوحة معلومات مع أزرار وصول سريع إدارة الإعدادات.", "صلاحيات", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Reads the balance again instead of trusting the displayed text, so a balance
                // that changed since the last refresh is what gets checked and shown in the
                // confirmation.
                var info = CapitalizedExpenseClearingService.GetInfo();
                if (info.AccountID <= 0 || Math.Abs(info.Balance) < 0.01m)
                {
                    MessageBox.Show("لا يوجد رصيد قابل للتصفية. الحساب متصفر مسبقاً أو لم يُحدد.", "تصفية الرصيد", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The selected destination ID is passed on as it is. This method does not check
                // it.
                var destinationId = _cboSuspenseDest.SelectedAccountId;
                var reason = (_txtSuspenseReason.Text ?? string.Empty).Trim();
                if (MessageBox.Show(
                        "هل تريد تصفية رصيد " + info.AccountDisplay + " وترحيل قيد أمين بقيمة " + info.Balance.ToString("N2") + " إلى الطرف المقاصل المختار؟\nهذه العملية لا يمكن التراجع عنها من الواجهة وستُنسب لك." + Environment.NewLine +
                        "ملاحظة بقيادة بطاقة لوحة معلومات مع أزرار وصول سريع تصفية رصيد يظهر أنه سلوك تصفير رصيد — وليس سلوك استرجاع أموال من شراء خاطئ سابق.",
                        "تأكيد تصفية الرصيد", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                // The supervisor PIN is asked for only after the user has confirmed, and
                // cancelling it ends the method with nothing posted.
                if (!AppForms.UserAndLogin.FrmSupervisorPin.Require("إدارة الإعدادات — تصفية الرصيد")) { return; }

                // The returned entry number is shown to the user. Afterwards the reason is cleared
                // and the balance refreshed to show the result.
                var entryID = CapitalizedExpenseClearingService.PostClearing(destinationId, reason, _userId);
                MessageBox.Show("تمت التصفية وترحيل قيد أمين رقم " + entryID, "تصفية الرصيد", MessageBoxButton.OK, MessageBoxImage.Information);
                _txtSuspenseReason.Text = string.Empty;
                RefreshSuspenseBalance();
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, DaqiqErrorCategory.Accounting, "SystemSettingsWpfSurface.ClearSuspenseWpf", "تعذر تصفية الرصيد.", "تصفية الرصيد");
            }
        }

        /// <summary>
        /// Each tuple is (screen key, title, description). Cards appear only for keys that pass
        /// CanViewScreen, but the note is always added, so a group can show just its note.
        /// </summary>
        private FrameworkElement BuildScreenGroup(string noteText, params (string, string, string)[] screens)
        {
            var panel = new StackPanel();
            var note = new TextBlock
            {
                Text = noteText,
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.MutedBrush(),
                FontFamily = FormKit.UiFont(),
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(note);
            foreach (var screen in screens)
            {
                if (IsScreenAvailable(screen.Item1))
                {
                    panel.Children.Add(BuildScreenCard(screen.Item1, screen.Item2, screen.Item3));
                }
            }
            return panel;
        }

        private bool IsScreenAvailable(string key) { return CanViewScreen(key); }

        /// <summary>
        /// Two-column grid: the text takes the remaining width and the Open button sizes to its
        /// content. The lambda captures screenKey, so each button opens its own screen through
        /// _openScreen.
        /// </summary>
        private Border BuildScreenCard(string screenKey, string title, string description)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = FormKit.TextBrush(),
                FontFamily = FormKit.UiFont()
            });
            textStack.Children.Add(new TextBlock
            {
                Text = description,
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.MutedBrush(),
                FontFamily = FormKit.UiFont(),
                Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(textStack, 0);
            grid.Children.Add(textStack);
            var button = FormKit.ActionButton("فتح", FormKit.PrimaryBrush(), Brushes.White, 110);
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Click += (s, e) => { _openScreen.Invoke(screenKey); };
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);
            var border = FormKit.Card(new Thickness(14), 12, grid);
            border.Margin = new Thickness(0, 0, 0, 10);
            // Stores the key, title and description in the Tag as one pipe-separated string
            // prefixed with SETSCR:.
            border.Tag = "SETSCR:" + screenKey + "|" + title + "|" + description;
            return border;
        }

        /// <summary>
        /// Removes each handler before adding it. WPF can raise Loaded more than once for the same
        /// control, and without this the handlers would stack and run several times.
        /// </summary>
        private void OnSettingsLoaded(object sender, RoutedEventArgs e)
        {
            PreviewKeyDown -= HandleDeveloperShortcut;
            PreviewKeyDown += HandleDeveloperShortcut;
            DaqiqDeveloperGate.SessionUnlockChanged -= OnDeveloperSessionChanged;
            DaqiqDeveloperGate.SessionUnlockChanged += OnDeveloperSessionChanged;
            RalveDor.AppSettings.AppEvents.OperationalStateChanged -= OnOperationalStateChanged;
            RalveDor.AppSettings.AppEvents.OperationalStateChanged += OnOperationalStateChanged;
        }

        /// <summary>
        /// Detaches from the static events so they do not keep referencing this control after it
        /// leaves the tree.
        /// </summary>
        private void OnSettingsUnloaded(object sender, RoutedEventArgs e)
        {
            PreviewKeyDown -= HandleDeveloperShortcut;
            DaqiqDeveloperGate.SessionUnlockChanged -= OnDeveloperSessionChanged;
            RalveDor.AppSettings.AppEvents.OperationalStateChanged -= OnOperationalStateChanged;
        }

        /// <summary>
        /// Queues the refresh on this control's dispatcher, so it runs on the UI thread whichever
        /// thread raised the event.
        /// </summary>
        private void OnOperationalStateChanged()
        {
            Dispatcher.BeginInvoke(new Action(RefreshStatistics));
        }

        /// <summary>
        /// Like OnOperationalStateChanged, this queues ApplyEditingState on the UI dispatcher
        /// instead of running it inline.
        /// </summary>
        private void OnDeveloperSessionChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(ApplyEditingState));
        }

        private void HandleDeveloperShortcut(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Matches D when both Ctrl and Alt are held. Shift is not part of the mask, so
            // Ctrl+Alt+Shift+D also matches. Handled stops other elements from processing the key.
            if (e.Key == Key.D && (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) == (ModifierKeys.Alt | ModifierKeys.Control))
            {
                e.Handled = true;
                UnlockDeveloperMode();
            }
        }

        /// <summary>
        /// Needs edit permission. If the developer session is already unlocked, editing is expanded
        /// straight away; otherwise the developer code prompt must succeed first.
        /// </summary>
        private void UnlockDeveloperMode()
        {
            if (!_canEditPolicies)
            {
                ShowMessage("صلاحيات", "A29_مقرات_evt", MessageBoxImage.Warning);
                return;
            }

            if (DaqiqDeveloperGate.IsSessionUnlocked)
            {
                _businessTypesEditingExpanded = true;
                RefreshSelectedSection();
                DaqiqDialogs.Info(Window.GetWindow(this), "A29_ت_الهواتف", "تم فتح تعديل وضع العملية الجاري تحريره.");
                return;
            }

            var hostWindow = Window.GetWindow(this);
            // The prompt is a WinForms dialog, so it needs a Win32 owner: the active WinForms form
            // if there is one, or else the host WPF window's handle. Owner stays null when neither
            // exists.
            System.Windows.Forms.IWin32Window owner = WfForm.ActiveForm;
            if (owner == null && hostWindow != null)
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(hostWindow);
                if (hwnd.Handle != IntPtr.Zero)
                {
                    owner = new global::App.Win32WindowHandle(hwnd.Handle);
                }
            }

            if (RalveDor.AppForms.SystemTools.FrmDeveloperCodePrompt.Require(owner))
            {
                _businessTypesEditingExpanded = true;
                DaqiqDialogs.Info(Window.GetWindow(this), "A29_ت_الهواتف", "تم فتح تعديل وضع العملية الجاري تحريره ضمن إعدادات الجهة والبرمجيات.");
                RefreshSelectedSection();
            }
        }

        /// <summary>
        /// A group with a single screen card, using key SOUR.
        /// </summary>
        private FrameworkElement BuildSingleScreenGroup()
        {
            return BuildScreenGroup(
                "جهة التعامل — مصدر بيانات الفواتير",
                ("SOUR", "تنسيق رقم الهاتف", "رقم FP اليمني (9 أرقام + بادئة 77/78/71/70/73) + AP اللبناني (8 أرقام + بادئة 3/70/71)"));
        }

        /// <summary>
        /// A group with five screen cards. Each is shown only when CanViewScreen allows its key.
        /// </summary>
        private FrameworkElement BuildMultiScreenGroup()
        {
            return BuildScreenGroup(
                "تصميمات الطباعة وهوية الشركة وسياسات الصفحة",
                ("PSET", "إعدادات الطباعة", "نوع البطاقة الافتراضي 80 مم/A4 ووضع الطباعة والعارض والسياسات والتشغيل والمندوب والميغا بتات الخاصة بالطباعة"),
                ("PRIN", "الطابعات", "المطبعة الحرارية والعارض الثاني وعدد النسخ وسلوك الطباعة"),
                ("FORM", "قوالب المستندات", "قوالب A4 و80 مم وترقيم المستندات وربط الهوية بالمصدر"),
                ("SOFT", "حماية ملفات الأمان", "تعيين كلمة مطور العميل المحلية وإنشاء نسخة مستقلة من الترخيص الخاص بالعميل"),
                ("IDFL", "هوية الدخول البصرية", "تعديل العنوان والعلامة البصرية مع التعيينة الشفافية والشريط والاختصارات تعريف التعيينة بين العلاقة والواقع"));
        }

        /// <summary>
        /// This and the other Set* methods pass the boolean straight to their save or toggle
        /// routine.
        /// </summary>
        private void SetDeliverySalesEnabled(bool value)
        {
            SaveDeliverySalesEnabled(value);
        }

        private void SetSilentPrintEnabled(bool value)
        {
            SaveSilentPrintEnabled(value);
        }

        private void SetMultiInstanceDocsEnabled(bool value)
        {
            ToggleMultiInstanceDocs(value);
        }

        private void SetPayrollPolicyFlag(bool value)
        {
            SavePayrollPolicyFlag(value);
        }

        private void OpenGeneralScreen()
        {
            _openScreen.Invoke("CostExceptions");
        }

        /// <summary>
        /// True only when the section has a nav button and that button is the active one.
        /// </summary>
        private bool IsNavButtonActive(SettingsSection section)
        {
            return section.NavButton != null && section.NavButton == _activeNavButton;
        }

        private void SetTableSalesEnabled(bool value)
        {
            SaveTableSalesEnabled(value);
        }

        private void OpenAdvancedScreen()
        {
            _openScreen.Invoke("AdvancedSettings");
        }

        private bool IsNavButtonSelected(SettingsSection section)
        {
            return section.NavButton != null && section.NavButton == _activeNavButton;
        }

        /// <summary>
        /// Wraps FormKit.NumberField and adds 4-pixel left and right margins so fields placed side
        /// by side are spaced apart.
        /// </summary>
        internal static FrameworkElement CreateNumberField(string label, out TextBox box)
        {
            FrameworkElement field = FormKit.NumberField(label, out box);
            field.Margin = new Thickness(4, 0, 4, 0);
            return field;
        }

        /// <summary>
        /// A SettingsValidationException is shown as a warning and not logged. Any other exception
        /// is logged and shown as an error.
        /// </summary>
        private void OnSaveSettingsClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                SavePricingPercents();
            }
            catch (SettingsValidationException ex)
            {
                MessageBox.Show(ex.Message, "حفظ الإعدادات", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, DaqiqErrorCategory.Business, "SystemSettingsWpfSurface.BtnSaveBusinessTypesClick_WPF", "تعذر حفظ رقم الجهة والبرمجيات. راجع الخطأ الأصلي في Daqiq_Log.txt.", "حفظ الإعدادات");
            }
        }

        internal static decimal ReadDecimalInput(TextBox box, string label)
        {
            decimal value;
            // Trims the text, parses it with the invariant culture, and accepts values from -1000
            // to 1000 inclusive. Anything else throws a SettingsValidationException prefixed with
            // the label, which OnSaveSettingsClicked catches and shows as a warning.
            if (!decimal.TryParse((box.Text ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value) || value < -1000M || value > 1000M)
            {
                throw new SettingsValidationException(label + " قيمة غير صحيحة");
            }

            return value;
        }

        /// <summary>
        /// Uses the invariant culture so the output always has a dot as the decimal point and reads
        /// back through ReadDecimalInput.
        /// </summary>
        internal static string FormatDecimal(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private void OnSaveWhatsAppSettingsClicked(object sender, RoutedEventArgs e)
        {
            // InvokeSafely runs the action with the given label. The send and reset handlers below
            // use the same pattern.
            InvokeSafely(new Action(SaveSettings), "A29_مقرات_axb");
        }

        private void OnSendTestMessageClicked(object sender, RoutedEventArgs e)
        {
            InvokeSafely(new Action(SendTestMessage), "إرسال رسالة تجريبية");
        }

        private void OnClearTokensClicked(object sender, RoutedEventArgs e)
        {
            InvokeSafely(new Action(ResetSettings), "A29_مقرات_is");
        }

        private void OnThemeScreenClicked(object sender, RoutedEventArgs e)
        {
            _openScreen.Invoke("FormSettings");
        }

        private void OnApplyThemeClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null selection becomes an empty string, and a blank name returns silently. The
                // confirmation appears only when ApplyAndPersist returns true.
                string skinName = Convert.ToString(_cboSkin.SelectedValue ?? "");
                if (string.IsNullOrWhiteSpace(skinName))
                {
                    return;
                }

                if (DaqiqThemeService.ApplyAndPersist(skinName))
                {
                    MessageBox.Show("تم تطبيق المظهر الجديد على الأجنو الحاليين وحفظ الاختيار في إعدادات Windows لهذا المستخدم", "المظهر", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, DaqiqErrorCategory.Ui, "SystemSettingsWpfSurface.BtnSaveThemeClick_WPF", "تعذر تطبيق المظهر.", "المظهر");
            }
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearchFilter(_settingsSearchBox.Text);
        }

        private void OnSectionTitleClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenSectionByTitle("إعدادات النظام");
        }

        private void OnNavSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_navColDef != null)
            {
                // Narrows the navigation column when the new width is under 980. For example, 900
                // gives 196 and 1200 gives 252.
                _navColDef.Width = new GridLength(e.NewSize.Width < 980 ? 196 : 252);
            }
        }

        private bool IsActiveNavButton(SettingsSection section)
        {
            // Unlike the similar checks, this one has no null test, so a section without a nav
            // button matches when no button is active.
            return section.NavButton == _activeNavButton;
        }

        private void OnDeveloperGateClicked(object sender, RoutedEventArgs e)
        {
            UnlockDeveloperMode();
        }

        private void OnExpandBusinessTypesEditingClicked(object sender, RoutedEventArgs e)
        {
            // Expanding needs both edit permission and an unlocked developer session. Collapsing,
            // below, has no such check.
            if (!_canEditPolicies || !DaqiqDeveloperGate.IsSessionUnlocked)
            {
                return;
            }

            _businessTypesEditingExpanded = true;
            RefreshSelectedSection();
        }

        private void OnCollapseBusinessTypesEditingClicked(object sender, RoutedEventArgs e)
        {
            _businessTypesEditingExpanded = false;
            RefreshSelectedSection();
        }

        private void OnSaveExtraFamiliesClicked(object sender, RoutedEventArgs e)
        {
            SaveExtraFamilies();
        }

        private bool IsMissingEnabledItem(KeyValuePair<string, bool> entry)
        {
            // True for an entry that is switched on and for which GetExtraLockReason returns null.
            return entry.Value && GetExtraLockReason(entry.Key) == null;
        }

        private bool IsNavButtonMatch(SettingsSection section)
        {
            return section.NavButton != null && section.NavButton == _activeNavButton;
        }

        private void OnApplyPolicyClicked(object sender, RoutedEventArgs e)
        {
            ApplyCostPolicy();
        }

        private void OnSaveVatClicked(object sender, RoutedEventArgs e)
        {
            SaveVatRate();
        }

        private void ShowPolicyInfo()
        {
            OpenScreenByKey("الموردين والدائنين");
        }

        private void OnRebuildCostLayersClicked(object sender, RoutedEventArgs e)
        {
            // RunGuarded runs the action with the given label. The three handlers below follow the
            // same pattern.
            RunGuarded(new Action(RebuildCostLayers), "إعادة بناء طبقات التكلفة");
        }

        private void OnReconcileLayersClicked(object sender, RoutedEventArgs e)
        {
            RunGuarded(new Action(ShowReconciliation), "عرض المطابقة");
        }

        private void OnActivateCostingEngineClicked(object sender, RoutedEventArgs e)
        {
            RunGuarded(new Action(ActivateCostingEngine), "تفعيل محرك التكلفة");
        }

        private void OnDeactivateEngineClicked(object sender, RoutedEventArgs e)
        {
            RunGuarded(new Action(DeactivateCostingEngine), "إيقاف محرك التكلفة");
        }

        private void OnSuspenseRefreshClicked(object sender, RoutedEventArgs e)
        {
            RefreshSuspenseBalance();
        }

        private void OnSuspenseClearClicked(object sender, RoutedEventArgs e)
        {
            PostSuspenseClearing();
        }
    }
}
