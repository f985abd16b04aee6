/*
 * Builds and saves the installment, reminder, table-sales and service-charge parts of the system
 * settings surface, reading each control's starting value from MelroliaSettingsService and writing
 * changes back through Set with the current user id and an audit note. The Build methods return
 * control trees whose toggle callbacks, buttons and selection handlers call the Save methods. Each
 * Save method checks _canEditPolicies first, validates any typed text, writes, then reports
 * through a message box. Failures go through LogAndShowError. Turning a feature off can be refused
 * by RefuseIfFeatureOff, which rebuilds the current section so the view returns to the stored
 * state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Classes.SystemTools;
using RalveDor.Models;
using ItemEditor;

namespace RalveDor.AppForms.Settings
{
    public partial class SystemSettingsWpfSurface : UserControl
    {
        /// <summary>
        /// Forces the active section to be rebuilt. It clears the section's cached content, then
        /// shows the section again. It does nothing when no nav button is active.
        /// </summary>
        private void ClearCachedSection()
        {
            SettingsSection section = _sections.FirstOrDefault(IsNavButtonActive);
            if (section != null)
            {
                section.CachedContent = null;
                ShowSection(section);
            }
        }

        /// <summary>
        /// Builds three cards: invoice defaults, interest profile management and reminder rules.
        /// Each toggle saves itself as soon as it is flipped. The text fields are only validated
        /// and stored when their card's save button is clicked.
        /// </summary>
        private FrameworkElement BuildInterestSection()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(FormKit.SectionTitle("Installment Invoice Settings"));

            StackPanel settingsPanel = new StackPanel();
            ToggleButton cashOnDeliveryToggle;
            // An unset key starts this toggle on. When it is turned off, SaveBoolSetting passes it
            // through RefuseIfFeatureOff.
            settingsPanel.Children.Add(ControlFactory.CreateSettingRowWithToggle("Auto Cash on Delivery", null, MelroliaSettingsService.GetBool(MelroliaSettingsKeys.InstallmentAutoCashOnDelivery, true), value =>
            {
                SaveBoolSetting(MelroliaSettingsKeys.InstallmentAutoCashOnDelivery, value, "Changed setting " + MelroliaSettingsKeys.InstallmentAutoCashOnDelivery + " to " + (value ? "enabled" : "disabled") + ".");
            }, out cashOnDeliveryToggle, AppearanceLayout.Company, _canEditPolicies, true, null));

            ToggleButton followNowToggle;
            settingsPanel.Children.Add(ControlFactory.CreateSettingRowWithToggle("New invoice follows Now", "Every new invoice starts with today's date and current local time; date and time pickers re-sync each time.", MelroliaSettingsService.GetBool(MelroliaSettingsKeys.InstallmentNewInvoiceFollowsNow, true), value =>
            {
                SaveBoolSetting(MelroliaSettingsKeys.InstallmentNewInvoiceFollowsNow, value, "Changed setting " + MelroliaSettingsKeys.InstallmentNewInvoiceFollowsNow + " to " + (value ? "enabled" : "disabled") + ".");
            }, out followNowToggle, AppearanceLayout.Company, _canEditPolicies, true, null));

            ToggleButton deferredModeToggle;
            // The starting state comes from the deferral service, not a plain bool key. On is
            // stored as the mode string "Deferred" and off as "Inclusive".
            settingsPanel.Children.Add(ControlFactory.CreateSettingRowWithToggle("Deferred interest mode", "Collect the preamble and the unpaid interest balance separately (legacy mechanism).", InstallmentInterestDeferralService.IsDeferredMode(), value =>
            {
                SaveDeferralMode(value ? "Deferred" : "Inclusive");
            }, out deferredModeToggle, AppearanceLayout.Company, _canEditPolicies, true, null));

            TextBox txtDefaultMonths;
            FrameworkElement defaultMonthsRow = FormKit.NumberField("Default installment months", out txtDefaultMonths);
            defaultMonthsRow.Margin = new Thickness(0, 12, 0, 0);
            // Shows 12 months when no value is stored. The 1 to 360 range is only enforced on
            // save.
            txtDefaultMonths.Text = MelroliaSettingsService.GetInt(MelroliaSettingsKeys.InstallmentDefaultMonths, 12).ToString();
            settingsPanel.Children.Add(defaultMonthsRow);
            TextBox txtMinInstallment;
            FrameworkElement minInstallmentRow = FormKit.NumberField("Minimum installment amount", out txtMinInstallment);
            minInstallmentRow.Margin = new Thickness(0, 10, 0, 0);
            // Formatted with the app's input format so the text can be parsed back by
            // TryParseUserDecimal on save.
            txtMinInstallment.Text = MelroliaSettingsService.GetDecimal(MelroliaSettingsKeys.InstallmentMinInstallmentAmount, 0m).ToString(MelroliaAppDecimal.InputFormat);
            settingsPanel.Children.Add(minInstallmentRow);
            Button saveDefaultsButton = FormKit.ActionButton("Save Installment Defaults", FormKit.PrimaryBrush(), Brushes.White, 150);
            saveDefaultsButton.Margin = new Thickness(0, 8, 0, 0);
            saveDefaultsButton.HorizontalAlignment = HorizontalAlignment.Left;
            // The handler reads the current text of both boxes at click time, so unsaved edits are
            // validated together.
            saveDefaultsButton.Click += (sender, e) =>
            {
                SaveInterestSettings(txtDefaultMonths.Text, txtMinInstallment.Text);
            };
            settingsPanel.Children.Add(saveDefaultsButton);
            panel.Children.Add(FormKit.Card(new Thickness(14), 12, settingsPanel));

            panel.Children.Add(FormKit.SectionTitle("Installment Interest Management"));
            StackPanel profilePanel = new StackPanel();
            ComboBox cboDefaultProfile;
            FrameworkElement defaultProfileRow = FormKit.ComboField("Default interest profile", out cboDefaultProfile);
            profilePanel.Children.Add(defaultProfileRow);
            // Kept index-aligned with the combo items. Position 0 is id 0, meaning "Use system
            // mechanism", and each profile adds its name and id as a pair. For example, active
            // profiles 5 and 9 give ids [0, 5, 9].
            List<int> profileIds = new List<int> { 0 };
            cboDefaultProfile.Items.Add("Use system mechanism");
            try
            {
                // Profiles with an id of 0 or less are skipped, so id 0 stays reserved for the
                // system mechanism entry.
                foreach (InstallmentInterestProfile profile in InvoiceInstallmentService.LoadActiveProfiles().Where(p => p.ProfileID > 0))
                {
                    cboDefaultProfile.Items.Add(profile.ProfileName);
                    profileIds.Add(profile.ProfileID);
                }
            }
            catch (Exception ex)
            {
                // On failure the combo still holds the system entry, so the default can still be
                // chosen.
                LogAndShowError(ex, MelroliaErrorCategory.Ui, "SystemSettings.LoadProfiles", "Unable to load installment profiles.", "Installment Invoice Settings");
            }

            int defaultProfileId = MelroliaSettingsService.GetInt(MelroliaSettingsKeys.InstallmentDefaultInterestProfile, 0);
            // With ids [0, 5, 9] a stored 9 selects index 2. A stored 7, for example an inactive
            // profile, gives -1 and falls back to index 0 without rewriting the setting.
            int selectedIndex = profileIds.IndexOf(defaultProfileId);
            // The selection is set before the handler is attached, so loading the stored value
            // does not trigger a save.
            cboDefaultProfile.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
            cboDefaultProfile.SelectionChanged += (sender, e) =>
            {
                // Maps the combo position back to a profile id through the parallel list.
                int profileId = profileIds[cboDefaultProfile.SelectedIndex];
                SaveIntSetting(MelroliaSettingsKeys.InstallmentDefaultInterestProfile, profileId, "Changed setting " + MelroliaSettingsKeys.InstallmentDefaultInterestProfile + " to " + profileId + ".");
            };

            Button manageProfilesButton = FormKit.OutlineActionButton("Manage Interest Profiles", 180, false);
            manageProfilesButton.Margin = new Thickness(0, 10, 0, 0);
            manageProfilesButton.HorizontalAlignment = HorizontalAlignment.Left;
            manageProfilesButton.Click += (sender, e) => ShowInstallmentProfilesDialog();
            profilePanel.Children.Add(manageProfilesButton);
            profilePanel.Children.Add(CreateHintText("Changing the default affects new invoices only; existing invoices keep their own profile and schedule."));
            panel.Children.Add(FormKit.Card(new Thickness(14), 12, profilePanel));

            panel.Children.Add(FormKit.SectionTitle("Recurring Installment Reminders"));
            StackPanel reminderPanel = new StackPanel();
            TextBox txtDaysBefore;
            FrameworkElement daysBeforeRow = FormKit.NumberField("Days before due date", out txtDaysBefore);
            // The reminder fields show 0 days before, 2 days after and a 3-day repeat when nothing
            // is stored. Their ranges are only checked on save.
            txtDaysBefore.Text = MelroliaSettingsService.GetInt(MelroliaSettingsKeys.InstallmentReminderDaysBefore, 0).ToString();
            reminderPanel.Children.Add(daysBeforeRow);
            TextBox txtDaysAfter;
            FrameworkElement daysAfterRow = FormKit.NumberField("Days after due date if unpaid", out txtDaysAfter);
            daysAfterRow.Margin = new Thickness(0, 10, 0, 0);
            txtDaysAfter.Text = MelroliaSettingsService.GetInt(MelroliaSettingsKeys.InstallmentReminderDaysAfter, 2).ToString();
            reminderPanel.Children.Add(daysAfterRow);
            TextBox txtRepeatDays;
            FrameworkElement repeatDaysRow = FormKit.NumberField("Repeat reminder every X days", out txtRepeatDays);
            repeatDaysRow.Margin = new Thickness(0, 10, 0, 0);
            txtRepeatDays.Text = MelroliaSettingsService.GetInt(MelroliaSettingsKeys.InstallmentReminderRepeatDays, 3).ToString();
            reminderPanel.Children.Add(repeatDaysRow);
            TextBox txtTemplate;
            reminderPanel.Children.Add(FormKit.MultiField("Reminder message template", out txtTemplate, 70));
            txtTemplate.Text = MelroliaSettingsService.GetString(MelroliaSettingsKeys.InstallmentReminderMessageTemplate, string.Empty);
            TextBox txtDailyTime;
            FrameworkElement dailyTimeRow = FormKit.NumberField("Daily check time", out txtDailyTime);
            dailyTimeRow.Margin = new Thickness(0, 10, 0, 0);
            // The daily time field falls back to the default defined alongside the settings keys.
            txtDailyTime.Text = MelroliaSettingsService.GetString(MelroliaSettingsKeys.InstallmentReminderDailyTime, MelroliaSettingsKeys.InstallmentReminderDailyTimeDefault);
            reminderPanel.Children.Add(dailyTimeRow);
            Button reminderRulesButton = FormKit.ActionButton("Save Reminder Rules", FormKit.PrimaryBrush(), Brushes.White, 170);
            reminderRulesButton.Margin = new Thickness(0, 8, 0, 0);
            reminderRulesButton.HorizontalAlignment = HorizontalAlignment.Left;
            // All five reminder values are passed together so they are validated as one set before
            // any is written.
            reminderRulesButton.Click += (sender, e) =>
            {
                SaveReminderSettings(
                    txtDaysBefore.Text,
                    txtDaysAfter.Text,
                    txtRepeatDays.Text,
                    txtTemplate.Text,
                    txtDailyTime.Text);
            };
            reminderPanel.Children.Add(reminderRulesButton);
            ToggleButton receivableRiskToggle;
            // Saved immediately on flip. An unset key starts off.
            reminderPanel.Children.Add(ControlFactory.CreateSettingRowWithToggle("Block sales when customer has high overdue balance", null, MelroliaSettingsService.GetBool(MelroliaSettingsKeys.InstallmentCustomerHighOverdueBalanceBlock, false), value =>
            {
                SaveBoolSetting(MelroliaSettingsKeys.InstallmentCustomerHighOverdueBalanceBlock, value, "Changed setting " + MelroliaSettingsKeys.InstallmentCustomerHighOverdueBalanceBlock + " to " + (value ? "enabled" : "disabled") + ".");
            }, out receivableRiskToggle, AppearanceLayout.Company, _canEditPolicies, true, null));

            ToggleButton outOfStockToggle;
            // Saved immediately on flip. An unset key starts on.
            reminderPanel.Children.Add(ControlFactory.CreateSettingRowWithToggle("Stop reminders for fully settled invoices", null, MelroliaSettingsService.GetBool(MelroliaSettingsKeys.InstallmentReminderStopWhenSettled, true), value =>
            {
                SaveBoolSetting(MelroliaSettingsKeys.InstallmentReminderStopWhenSettled, value, "Changed setting " + MelroliaSettingsKeys.InstallmentReminderStopWhenSettled + " to " + (value ? "enabled" : "disabled") + ".");
            }, out outOfStockToggle, AppearanceLayout.Company, _canEditPolicies, false, null));
            reminderPanel.Children.Add(CreateHintText("Reminder rules apply to installment invoices only; cash sales are never affected."));
            panel.Children.Add(FormKit.Card(new Thickness(14), 12, reminderPanel));

            return panel;
        }

        /// <summary>
        /// Opens the profile editor modally after a permission check. The dialog is disposed when
        /// it closes.
        /// </summary>
        private void ShowInstallmentProfilesDialog()
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("You do not have permission to edit system settings.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                using (InstallmentInterestProfilesDialog dialog = new InstallmentInterestProfilesDialog())
                {
                    dialog.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, "SystemSettings.OpenInstallmentProfiles", "Unable to open installment interest profiles.", "Installment Invoice Settings");
            }
        }

        /// <summary>
        /// Stores the interest invoicing mode string and confirms it using the deferral service's
        /// display label. It then calls MarkSaveSucceeded.
        /// </summary>
        private void SaveDeferralMode(string mode)
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("You do not have permission to edit system settings.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MelroliaSettingsService.Set(MelroliaSettingsKeys.InstallmentInterestMode, mode, _userId, "Changed installment interest invoicing mechanism to " + InstallmentInterestDeferralService.ModeLabel(mode) + ".");
                MessageBox.Show("Interest invoicing mechanism set to " + InstallmentInterestDeferralService.ModeLabel(mode) + Environment.NewLine + Environment.NewLine + "New installment invoices will use this mechanism.", "Installment Settings", MessageBoxButton.OK, MessageBoxImage.Information);
                MarkSaveSucceeded();
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Accounting, "SystemSettings.SaveInterestMode", "Unable to save interest invoicing mechanism.", "Installment Settings");
            }
        }

        /// <summary>
        /// Stores a bool as "1" or "0". It does not call MarkSaveSucceeded or show a confirmation,
        /// because each toggle saves on every flip.
        /// </summary>
        private void SaveBoolSetting(string key, bool value, string auditNote)
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("You do not have permission to edit system settings.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only the auto cash on delivery key, compared ignoring case, is checked against
                // the feature flag. A refusal returns before anything is written.
                if (string.Equals(key, MelroliaSettingsKeys.InstallmentAutoCashOnDelivery, StringComparison.OrdinalIgnoreCase) &&
                    RefuseIfFeatureOff(key, value))
                    return;

                MelroliaSettingsService.Set(key, value ? "1" : "0", _userId, auditNote);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, "SystemSettings.SaveBool", "Unable to save setting: " + auditNote, "Installment Invoice Settings");
            }
        }

        /// <summary>
        /// Stores an int as its string form under the given key with the given audit note. No range
        /// check is done here.
        /// </summary>
        private void SaveIntSetting(string key, int value, string auditNote)
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("You do not have permission to edit system settings.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                MelroliaSettingsService.Set(key, value.ToString(), _userId, auditNote);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, "SystemSettings.SaveInt", "Unable to save setting: " + auditNote, "Installment Invoice Settings");
            }
        }

        /// <summary>
        /// Validates both default fields before writing either one. Any failure shows a warning and
        /// saves nothing.
        /// </summary>
        private void SaveInterestSettings(string monthsText, string minimumAmountText)
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("You do not have permission to edit system settings.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int months;
                // Null becomes empty and the text is trimmed. For example, " 24 " saves 24, while
                // "0", "361" or "abc" are rejected.
                if (!int.TryParse((monthsText ?? string.Empty).Trim(), out months) || months < 1 || months > 360)
                {
                    MessageBox.Show("Default installment months must be between 1 and 360.", "Installment Invoice Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                decimal minimumAmount;
                // A zero amount is allowed and means no minimum. Only negative or unparseable
                // values are rejected.
                if (!FormKit.TryParseUserDecimal(minimumAmountText, out minimumAmount) || minimumAmount < 0)
                {
                    MessageBox.Show("Minimum installment amount must be a valid zero or positive decimal value.", "Installment Invoice Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MelroliaSettingsService.Set(MelroliaSettingsKeys.InstallmentDefaultMonths, months.ToString(), _userId, "Changed default installment months to " + months + ".");
                // Written with the invariant culture so the stored text does not depend on the
                // user's locale. A zero amount gets its own audit note.
                MelroliaSettingsService.Set(MelroliaSettingsKeys.InstallmentMinInstallmentAmount, minimumAmount.ToString(MelroliaAppDecimal.InputFormat, System.Globalization.CultureInfo.InvariantCulture), _userId, minimumAmount == 0 ? "Removed minimum installment amount." : "Changed minimum installment amount to " + minimumAmount + ".");
                MessageBox.Show("Installment defaults saved.", "Installment Invoice Settings", MessageBoxButton.OK, MessageBoxImage.Information);
                MarkSaveSucceeded();
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, "SystemSettings.SaveInstallmentDefaults", "Unable to save installment defaults.", "Installment Invoice Settings");
            }
        }

        /// <summary>
        /// Validates the three day counts and the daily time, then writes all five reminder keys. A
        /// single invalid value stops the save before any write.
        /// </summary>
        private void SaveReminderSettings(string daysBeforeText, string daysAfterText, string repeatDaysText, string templateText, string dailyTimeText)
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("You do not have permission to edit system settings.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int daysBefore, daysAfter, repeatDays;
                // The checks short-circuit in order. For example, "5", "400", "3" fails because
                // 400 exceeds the 365-day limit for days after due. Days before and repeat days
                // are limited to 0 to 90.
                if (!int.TryParse((daysBeforeText ?? string.Empty).Trim(), out daysBefore) || daysBefore < 0 || daysBefore > 90 ||
                    !int.TryParse((daysAfterText ?? string.Empty).Trim(), out daysAfter) || daysAfter < 0 || daysAfter > 365 ||
                    !int.TryParse((repeatDaysText ?? string.Empty).Trim(), out repeatDays) || repeatDays < 0 || repeatDays > 90)
                {
                    MessageBox.Show("Reminder day values must be whole numbers between 0 and 90 (days after due between 0 and 365).", "Installment Reminder Rules", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string dailyTime = (dailyTimeText ?? string.Empty).Trim();
                // The trimmed time is both the value checked here and the value stored, so
                // surrounding spaces never reach the setting.
                if (!InstallmentReminderRules.IsValidDailyTime(dailyTime))
                {
                    MessageBox.Show("Daily check time must be a valid 24-hour time (HH:mm), for example 09:00.", "Installment Reminder Rules", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A zero offset is saved like any other value but gets a distinct audit note.
                MelroliaSettingsService.Set(MelroliaSettingsKeys.InstallmentReminderDaysBefore, daysBefore.ToString(), _userId, daysBefore == 0 ? "Removed pre-due reminder offset." : "Changed installment reminder to " + daysBefore + " day(s) before due date.");
                MelroliaSettingsService.Set(MelroliaSettingsKeys.InstallmentReminderDaysAfter, daysAfter.ToString(), _userId, "Changed installment overdue reminder to " + daysAfter + " day(s) after due date.");
                MelroliaSettingsService.Set(MelroliaSettingsKeys.InstallmentReminderRepeatDays, repeatDays.ToString(), _userId, "Changed installment repeat reminder interval to " + repeatDays + " day(s).");
                // The template is trimmed and may be empty.
                MelroliaSettingsService.Set(MelroliaSettingsKeys.InstallmentReminderMessageTemplate, (templateText ?? string.Empty).Trim(), _userId, "Updated installment reminder template.");
                MelroliaSettingsService.Set(MelroliaSettingsKeys.InstallmentReminderDailyTime, dailyTime, _userId, "Changed installment reminder daily check time to " + dailyTime);
                MessageBox.Show("Installment reminder rules saved.", "Installment Reminder Rules", MessageBoxButton.OK, MessageBoxImage.Information);
                MarkSaveSucceeded();
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, "SystemSettings.SaveReminderRules", "Unable to save installment reminder rules.", "Installment Reminder Rules");
            }
        }

        /// <summary>
        /// Small wrapped, muted caption used under the cards in this part of the class.
        /// </summary>
        private static TextBlock CreateHintText(string text)
        {
            return new TextBlock { Text = text, FontSize = 11, Foreground = FormKit.MutedBrush(), Margin = new Thickness(2, 4, 2, 0), TextWrapping = TextWrapping.Wrap, FontFamily = FormKit.UiFont() };
        }

        /// <summary>
        /// Static so the static location loader can use it. It logs under the administration module
        /// at error severity, then shows a message built from the exception, the friendly fallback
        /// text and the category.
        /// </summary>
        private static void LogAndShowError(Exception ex, MelroliaErrorCategory category, string source, string friendly, string title)
        {
            MelroliaErrorHandling.TryLogException(ex, category, source, MelroliaSystemModuleKeys.Administration, null, friendly, null, null, null, MelroliaErrorSeverity.Error);
            MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, friendly, category), title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Wraps the screen permission delegate so a throwing check denies access instead of
        /// propagating. Only the first failure is logged, using the flag, so repeated checks do not
        /// flood the log.
        /// </summary>
        private bool CanViewScreen(string screenKey)
        {
            try
            {
                return _canViewScreen(screenKey);
            }
            catch (Exception ex)
            {
                if (!_screenPermissionFailureLogged)
                {
                    _screenPermissionFailureLogged = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, "SystemSettings.ScreenAllowed", MelroliaSystemModuleKeys.Administration, null, "Screen permission check failed.", null, null, screenKey, MelroliaErrorSeverity.Error);
                }
                // Any exception counts as no access.
                return false;
            }
        }

        /// <summary>
        /// Builds the table sales toggle card. The link to the advanced screen is added only when
        /// the table sales screen is available.
        /// </summary>
        private FrameworkElement BuildNoticePanel()
        {
            StackPanel panel = new StackPanel();
            StackPanel togglePanel = new StackPanel();
            ToggleButton tableSalesToggle;
            togglePanel.Children.Add(ControlFactory.CreateSettingRowWithToggle("Enable table sales", "Show table ordering screens for dine-in, takeaway and delivery.", MelroliaSettingsService.GetBool(MelroliaSettingsKeys.TableSalesEnabled, false), new Action<bool>(SetTableSalesEnabled), out tableSalesToggle, AppearanceLayout.Company, _canEditPolicies, false, null));
            panel.Children.Add(ControlFactory.CreateResettableCard("Table Sales", "Ordering from tables inside the point of sale.", AppUiPalette.InfoDark, togglePanel, null, true));

            if (IsScreenAvailable(MelroliaScreenKeys.TableSales))
            {
                Border notice = ControlFactory.CreateNoticeBar("More table options", "Open the advanced screen for the remaining table settings.", new Action(OpenAdvancedScreen));
                notice.Margin = new Thickness(0, 12, 0, 0);
                panel.Children.Add(notice);
            }

            return panel;
        }

        /// <summary>
        /// Builds a read-only summary of print settings with a button to open the print center
        /// screen, plus the table service charge card.
        /// </summary>
        private FrameworkElement BuildServiceChargeSection()
        {
            StackPanel panel = new StackPanel();
            StackPanel outlet = new StackPanel();
            string splitMode = MelroliaPrintCenterService.GetCustomerSplitMode();
            // Case-insensitive mapping of the stored split mode: the Always value gives "Always",
            // the fiscal-only value gives "Fiscal invoices only", and any other value, including
            // null, shows "Never".
            string splitModeDisplay = string.Equals(splitMode, MelroliaPrintCenterService.CustomerSplitModeAlways, StringComparison.OrdinalIgnoreCase) ? "Always" : string.Equals(splitMode, MelroliaPrintCenterService.CustomerSplitModeFiscalOnly, StringComparison.OrdinalIgnoreCase) ? "Fiscal invoices only" : "Never";
            bool ibanEnabled = MelroliaSettingsService.GetBool(MelroliaSettingsKeys.SalesInvoiceBranchBankIbanEnabled, false);
            outlet.Children.Add(ControlFactory.CreateHintText("Pickup, color and customer split mode settings now live in POS Print Center."));

            Border infoBox = new Border
            {
                Background = FormKit.SoftInfoBrush(),
                BorderBrush = FormKit.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 4, 0, 10),
                Child = new TextBlock
                {
                    Text = "Customer split mode: " + splitModeDisplay + Environment.NewLine + "Bank IBAN list on sales invoice: " + (ibanEnabled ? "On (branch bank rows)" : "Off (label/value rows; no branch_banks)"),
                    FontSize = 12,
                    Foreground = FormKit.TextBrush(),
                    TextWrapping = TextWrapping.Wrap
                }
            };
            outlet.Children.Add(infoBox);

            Button printCenterButton = FormKit.GradientPrimaryButton("Open POS Print Center", 310);
            printCenterButton.HorizontalAlignment = HorizontalAlignment.Left;
            printCenterButton.Click += (sender, e) => OpenScreenByKey(MelroliaScreenKeys.PosPrintCenter);
            outlet.Children.Add(printCenterButton);
            Border printCard = ControlFactory.CreateResettableCard("POS Printing Preferences", "Set OS-native default POS printer and choose to intercept system Print actions.", AppUiPalette.SuccessDark, outlet, null, true);
            printCard.Margin = new Thickness(0, 0, 0, 14);
            panel.Children.Add(printCard);

            StackPanel tableServicePanel = new StackPanel();
            ToggleButton chkScEnabled;
            // This toggle and the other two service charge toggles have no change callback. Their
            // state is only read and saved when the sticky action bar's button is clicked.
            tableServicePanel.Children.Add(ControlFactory.CreateSettingRowWithToggle("Enable table service charge", "Adds a service charge to table orders.", MelroliaSettingsService.GetBool(MelroliaSettingsKeys.TableSalesServiceChargeEnabled, false), null, out chkScEnabled, AppearanceLayout.Company, _canEditPolicies, true, null));
            TextBox txtDineIn, txtTakeaway, txtDelivery;
            FrameworkElement scRates = FormKit.FormRow(
                FormKit.NumberField("Dine-in service charge %", out txtDineIn),
                FormKit.NumberField("Takeaway service charge %", out txtTakeaway),
                FormKit.NumberField("Delivery service charge %", out txtDelivery));
            // Rates are shown as the raw stored strings, defaulting to "0".
            txtDineIn.Text = MelroliaSettingsService.GetString(MelroliaSettingsKeys.TableSalesServiceChargeDineInPercent, "0");
            txtTakeaway.Text = MelroliaSettingsService.GetString(MelroliaSettingsKeys.TableSalesServiceChargeTakeawayPercent, "0");
            txtDelivery.Text = MelroliaSettingsService.GetString(MelroliaSettingsKeys.TableSalesServiceChargeDeliveryPercent, "0");
            tableServicePanel.Children.Add(scRates);
            ToggleButton chkScTaxable;
            tableServicePanel.Children.Add(ControlFactory.CreateSettingRowWithToggle("Service charge is taxable", null, MelroliaSettingsService.GetBool(MelroliaSettingsKeys.TableSalesServiceChargeTaxable, false), null, out chkScTaxable, AppearanceLayout.Company, _canEditPolicies, true, null));
            ToggleButton chkScEntityRevenue;
            tableServicePanel.Children.Add(ControlFactory.CreateSettingRowWithToggle("Service charge revenue tied to entity", null, MelroliaSettingsService.GetBool(MelroliaSettingsKeys.TableSalesServiceChargeEntityRevenue, true), null, out chkScEntityRevenue, AppearanceLayout.Company, _canEditPolicies, false, null));
            // IsChecked == true turns an unset toggle state into false. The three rate boxes are
            // read as text at click time.
            tableServicePanel.Children.Add(ControlFactory.CreateStickyActionBar("Save Table Service Charge Settings", "Changes apply to new table orders.", () => SaveTableSalesServiceChargeSettings(chkScEnabled.IsChecked == true, txtDineIn.Text, txtTakeaway.Text, txtDelivery.Text, chkScTaxable.IsChecked == true, chkScEntityRevenue.IsChecked == true), null, null, _canEditPolicies));
            panel.Children.Add(ControlFactory.CreateResettableCard("Table Service Charge", "Computed at payment time from dine-in / takeaway / delivery (all turned off by default).", AppUiPalette.WarningDark, tableServicePanel, null, true));

            return panel;
        }

        /// <summary>
        /// Loads active locations as id and name pairs sorted by name. A null inactive flag counts
        /// as active.
        /// </summary>
        private static List<KeyValuePair<int, string>> LoadIdLabelPairs()
        {
            List<KeyValuePair<int, string>> result = new List<KeyValuePair<int, string>>();
            try
            {
                DataTable table = new DataTable();
                new DatabaseAccess().GetData("select location_id, location_name from location_tbl where inactive = 0 or inactive is null order by location_name", null, table);
                foreach (DataRow row in table.Rows)
                {
                    // A null name becomes an empty label.
                    result.Add(new KeyValuePair<int, string>(System.Convert.ToInt32(row["location_id"]), System.Convert.ToString(row["location_name"]) ?? ""));
                }
            }
            catch (Exception ex)
            {
                // Errors are shown but not rethrown. The caller gets the pairs gathered before the
                // failure, or an empty list if the query itself failed.
                LogAndShowError(ex, MelroliaErrorCategory.Database, "SystemSettings.LoadLocations", "Unable to load locations.", "POS Printing Preferences");
            }
            return result;
        }

        /// <summary>
        /// Returns true when turning a feature off must be refused. Enabling is never refused.
        /// Disabling is refused only when the business type service returns a refusal text for the
        /// key.
        /// </summary>
        private bool RefuseIfFeatureOff(string featureKey, bool enabled)
        {
            if (enabled)
                return false;

            string refusal = MelroliaBusinessTypeService.GetFeatureFlagOffRefusal(featureKey, null);
            if (refusal == null)
                return false;

            MessageBox.Show(refusal, MelroliaBusinessTypeService.FeatureFlagTitle(featureKey), MessageBoxButton.OK, MessageBoxImage.Warning);
            // After a refusal, the selected section has its cache cleared and is shown again, so
            // it is not redisplayed from the cached content holding the flipped toggle.
            SettingsSection section = _sections.FirstOrDefault(IsNavButtonSelected);
            if (section != null)
            {
                section.CachedContent = null;
                ShowSection(section);
            }

            return true;
        }

        /// <summary>
        /// Writes the table sales flag after the permission and feature-off checks. The message
        /// says a restart is needed for the change to apply everywhere.
        /// </summary>
        private void SaveTableSalesEnabled(bool value)
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("You do not have permission to edit system settings.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (RefuseIfFeatureOff(MelroliaSettingsKeys.TableSalesEnabled, value))
                    return;

                MelroliaSettingsService.Set(MelroliaSettingsKeys.TableSalesEnabled, value ? "1" : "0", _userId, value ? "Enable table sales" : "Disabled table sales.");
                MessageBox.Show("Saved. Restart the app to apply everywhere.", "Table Sales", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, "SystemSettings.SaveTableSales", "Unable to save table sales setting.", "Table Sales");
            }
        }

        /// <summary>
        /// Same flow as the table sales save, applied to the delivery sales key.
        /// </summary>
        private void SaveDeliverySalesEnabled(bool value)
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("You do not have permission to edit system settings.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (RefuseIfFeatureOff(MelroliaSettingsKeys.DeliverySalesEnabled, value))
                    return;

                MelroliaSettingsService.Set(MelroliaSettingsKeys.DeliverySalesEnabled, value ? "1" : "0", _userId, value ? "Enabled delivery sales." : "Disabled delivery sales.");
                MessageBox.Show("Saved. Restart the app to apply the delivery change.", "Delivery Sales", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, "SystemSettings.SaveDeliverySales", "Unable to save delivery sales setting.", "Delivery Sales");
            }
        }

        /// <summary>
        /// Stores the silent print flag without a feature-flag check or confirmation message, and
        /// without calling MarkSaveSucceeded.
        /// </summary>
        private void SaveSilentPrintEnabled(bool value)
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show("You do not have permission to edit system settings.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                MelroliaSettingsService.Set(MelroliaSettingsKeys.SilentPrintEnabled, value ? "1" : "0", _userId, value ? "Enabled silent printing." : "Disabled silent printing.");
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, "SystemSettings.SaveSilentPrint", "Unable to save silent printing setting.", "Printing");
            }
        }

        /// <summary>
        /// Saves the table service charge: the two flags as on/off strings, the three rates as the
        /// trimmed text typed (no range check), as the section's other save does.
        /// </summary>
        private void SaveTableSalesServiceChargeSettings(bool enabled, string dineIn, string takeaway, string delivery, bool taxable, bool entityRevenue)
        {
            // Without permission this returns silently, unlike the other saves, which show a
            // warning.
            if (!_canEditPolicies) return;
            try
            {
                // The three booleans are stored using this pair of strings. A null rate text falls
                // back to the off string before trimming.
                string on = Localization2.UiStrings.Ro(), off = Localization2.UiStrings.RP();
                // Each write uses the method name as its audit note. Writes run in order, and an
                // exception stops the remaining ones.
                MelroliaSettingsService.Set(MelroliaSettingsKeys.TableSalesServiceChargeEnabled, enabled ? on : off, _userId, nameof(SaveTableSalesServiceChargeSettings));
                MelroliaSettingsService.Set(MelroliaSettingsKeys.TableSalesServiceChargeDineInPercent, (dineIn ?? off).Trim(), _userId, nameof(SaveTableSalesServiceChargeSettings));
                MelroliaSettingsService.Set(MelroliaSettingsKeys.TableSalesServiceChargeTakeawayPercent, (takeaway ?? off).Trim(), _userId, nameof(SaveTableSalesServiceChargeSettings));
                MelroliaSettingsService.Set(MelroliaSettingsKeys.TableSalesServiceChargeDeliveryPercent, (delivery ?? off).Trim(), _userId, nameof(SaveTableSalesServiceChargeSettings));
                MelroliaSettingsService.Set(MelroliaSettingsKeys.TableSalesServiceChargeTaxable, taxable ? on : off, _userId, nameof(SaveTableSalesServiceChargeSettings));
                MelroliaSettingsService.Set(MelroliaSettingsKeys.TableSalesServiceChargeEntityRevenue, entityRevenue ? on : off, _userId, nameof(SaveTableSalesServiceChargeSettings));
                MarkSaveSucceeded();
            }
            catch (Exception ex)
            {
                // The raw exception message is passed as the friendly text, under the database
                // category.
                LogAndShowError(ex, MelroliaErrorCategory.Database, "SystemSettings.SaveTableSalesServiceCharge", ex.Message, "Restaurant");
            }
        }
    }
}
