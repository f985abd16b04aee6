/*
 * Builds and backs the pricing and WhatsApp parts of the system settings surface, and holds the
 * permission-checked toggles for queued invoice posting and multi-instance documents.
 * BuildPricingSection and BuildWhatsAppSection create their controls, assign the shared text-box,
 * combo and password fields through out parameters, and only then call their load methods, which
 * read those fields. Saves and toggles check _canEditPolicies first and return after a warning
 * when it is false. Settings are written through MelroliaSettingsService with the current _userId
 * and a change description. The pricing save also copies the four rates into the application
 * settings object.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AccountModels;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;


namespace RalveDor.AppForms.Settings
{
    public partial class SystemSettingsWpfSurface : UserControl
    {
        /// <summary>
        /// Stores the queued-posting flag as one of two text values, chosen by enable, under a
        /// single settings key, with a matching change description. Failures are logged under the
        /// Printing error category.
        /// </summary>
        private void SaveInvoiceQueuedPostingEnabled(bool enable)
        {
            try
            {
                // Nothing is written without policy rights; the user only sees a warning.
                if (!_canEditPolicies)
                {
                    MessageBox.Show(UiStrings.OnlyAuthorizedChangeInvoicePreprintSetting(), UiStrings.ExecutingAccount(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                MelroliaSettingsService.Set(
                    UiStrings.InvoiceQueuedPostingEnabledKey(),
                    enable ? UiStrings.EnabledValue() : UiStrings.DisabledValue(),
                    _userId,
                    enable ? UiStrings.InvoiceQueueEnabled() : UiStrings.InvoiceQueueDisabled());
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Printing, UiStrings.InvoiceQueueToggleContext(), UiStrings.InvoiceQueueToggleFailed(), UiStrings.SettingsErrorTitle());
            }
        }
        /// <summary>
        /// Passes the flag and the user id to MelroliaMultiInstanceDocs after the same
        /// policy-rights check. Failures are logged under the Database error category.
        /// </summary>
        private void ToggleMultiInstanceDocs(bool enable)
        {
            try
            {
                if (!_canEditPolicies)
                {
                    MessageBox.Show(UiStrings.OnlyAuthorizedChangeInvoicePreprintSetting(), UiStrings.ExecutingAccount(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                MelroliaMultiInstanceDocs.SetEnabled(enable, _userId);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Database, UiStrings.MultiInstanceDocsToggleContext(), UiStrings.MultiInstanceDocsToggleFailed(), UiStrings.SettingsErrorTitle());
            }
        }
        /// <summary>
        /// Lays out the four sale-price percentage inputs in one row and wires the save button. The
        /// boxes are filled from stored values while the section is being built.
        /// </summary>
        private FrameworkElement BuildPricingSection()
        {
            StackPanel wrap = new StackPanel();
            wrap.Children.Add(FormKit.SectionTitle(UiStrings.StandardItemPricing()));
            StackPanel body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = UiStrings.CalculateFourSelling(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.MutedBrush(),
                FontFamily = FormKit.UiFont(),
                Margin = new Thickness(0, 0, 0, 10)
            });

            Grid grid = new Grid();
            // Four equal star-sized columns, one for each percentage field, so the inputs share
            // the card width evenly.
            for (int i = 0; i < 4; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The out argument assigns _txtPct1; LoadPricingPercents and SavePricingPercents read
            // these fields, so all four must exist before either runs.
            FrameworkElement f1 = CreateNumberField(UiStrings.FirstPricePercentLabel(), out _txtPct1);
            Grid.SetColumn(f1, 0); grid.Children.Add(f1);
            FrameworkElement f2 = CreateNumberField(UiStrings.SecondPricePercentLabel(), out _txtPct2);
            Grid.SetColumn(f2, 1); grid.Children.Add(f2);
            FrameworkElement f3 = CreateNumberField(UiStrings.ThirdPricePercentLabel(), out _txtPct3);
            Grid.SetColumn(f3, 2); grid.Children.Add(f3);
            FrameworkElement f4 = CreateNumberField(UiStrings.FourthPricePercentLabel(), out _txtPct4);
            Grid.SetColumn(f4, 3); grid.Children.Add(f4);
            body.Children.Add(grid);

            // Runs only after all four boxes are created; calling it earlier would hit unassigned
            // fields.
            LoadPricingPercents();

            Button save = FormKit.ActionButton(UiStrings.SaveAllRates(), FormKit.SuccessBrush(), Brushes.White, 150);
            save.Margin = new Thickness(4, 10, 4, 0);
            save.HorizontalAlignment = HorizontalAlignment.Left;
            // The button only raises the shared settings-save handler; this section does not save
            // anything itself.
            save.Click += OnSaveSettingsClicked;
            body.Children.Add(save);

            Border card = FormKit.Card(new Thickness(14), 12, body);
            card.Margin = new Thickness(0, 0, 0, 14);
            wrap.Children.Add(card);
            return wrap;
        }

        /// <summary>
        /// Copies the four stored percentages into their boxes.
        /// </summary>
        private void LoadPricingPercents()
        {
            MelroliaPricingService.PricingPercents p = MelroliaPricingService.LoadPercents();
            decimal p1 = p.P1;
            decimal p2 = p.P2;
            decimal p3 = p.P3;
            decimal p4 = p.P4;

            // Invariant culture keeps the decimal point fixed, so 12.5 shows as "12.5" whatever
            // the machine's regional format is.
            Action<TextBox, decimal> set = delegate (TextBox box, decimal v)
            {
                box.Text = v.ToString(CultureInfo.InvariantCulture);
            };
            set(_txtPct1, p1);
            set(_txtPct2, p2);
            set(_txtPct3, p3);
            set(_txtPct4, p4);
        }

        /// <summary>
        /// Reads all four percentages, writes each one under its own settings key, then mirrors
        /// them into the application settings and saves those. Confirms and marks the save as done
        /// only after every write has been reached.
        /// </summary>
        private void SavePricingPercents()
        {
            // Without policy rights the method returns before reading any input, so nothing
            // changes.
            if (!_canEditPolicies)
            {
                MessageBox.Show(UiStrings.ChangePricingRatesPermissionRequired(), UiStrings.ExecutingAccount(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // All four inputs are read before anything is written. If reading one of them throws,
            // no setting from this call is stored.
            decimal p1 = ReadDecimalInput(_txtPct1, UiStrings.FirstPercent());
            decimal p2 = ReadDecimalInput(_txtPct2, UiStrings.SecondPercent());
            decimal p3 = ReadDecimalInput(_txtPct3, UiStrings.ThirdPercent());
            decimal p4 = ReadDecimalInput(_txtPct4, UiStrings.FourthPercent());

            // FormatDecimal produces the stored text for each rate. Each key gets the same change
            // description.
            MelroliaSettingsService.Set(UiStrings.PricePercent1Key(), FormatDecimal(p1), _userId, UiStrings.PricingPercentageModified());
            MelroliaSettingsService.Set(UiStrings.PricePercent2Key(), FormatDecimal(p2), _userId, UiStrings.PricingPercentageModified());
            MelroliaSettingsService.Set(UiStrings.PricePercent3Key(), FormatDecimal(p3), _userId, UiStrings.PricingPercentageModified());
            MelroliaSettingsService.Set(UiStrings.PricePercent4Key(), FormatDecimal(p4), _userId, UiStrings.PricingPercentageModified());

            // Copies the same values into the application settings, so code reading PercentSale1
            // to PercentSale4 sees the new rates; Save stores them.
            global::App.AppSettings2.Default.PercentSale1 = p1;
            global::App.AppSettings2.Default.PercentSale2 = p2;
            global::App.AppSettings2.Default.PercentSale3 = p3;
            global::App.AppSettings2.Default.PercentSale4 = p4;
            global::App.AppSettings2.Default.Save();

            MessageBox.Show(UiStrings.SalePricingFour(), UiStrings.SaveSuccessful(), MessageBoxButton.OK, MessageBoxImage.Information);
            // Runs only when every step above completed without an exception.
            MarkSaveSucceeded();
        }

        // --------------- WhatsApp ---------------

        private FrameworkElement BuildWhatsAppSection()
        {
            // Builds the WhatsApp card: a status line, the provider mode, gateway settings, Cloud
            // API settings, bulk-sending limits and the action buttons. The stored values are
            // loaded once every control field has been assigned.
            StackPanel wrap = new StackPanel();
            wrap.Children.Add(FormKit.SectionTitle(UiStrings.WhatsAppSendingConnection()));
            StackPanel body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = UiStrings.WhatsAppSectionDescription(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.MutedBrush(),
                FontFamily = FormKit.UiFont(),
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Status label whose text and colour RefreshWhatsAppState sets from the active
            // provider.
            _lblWaState = new TextBlock
            {
                FontFamily = FormKit.UiFont(),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            };
            body.Children.Add(_lblWaState);

            FrameworkElement modeField = FormKit.ComboField(UiStrings.SendingMode(), out _cboWaProviderMode);
            modeField.Margin = new Thickness(4, 0, 4, 12);
            // The two path strings decide which CodeLabel member is shown and which one
            // SelectedValue matches. LoadWhatsAppSettings depends on the stored mode matching one
            // of these value codes.
            _cboWaProviderMode.DisplayMemberPath = UiStrings.Text();
            _cboWaProviderMode.SelectedValuePath = UiStrings.Value();
            // Four modes, with the local mode first. Index 0 is the fallback LoadWhatsAppSettings
            // uses when the stored mode matches no entry.
            _cboWaProviderMode.ItemsSource = new[]
            {
                new CodeLabel<string, string>(UiStrings.ProviderLocal(), UiStrings.LocalMode()),
                new CodeLabel<string, string>(UiStrings.ProviderGateway(), UiStrings.GatewayMode()),
                new CodeLabel<string, string>(UiStrings.ProviderCloudApi(), UiStrings.CloudApiMode()),
                new CodeLabel<string, string>(UiStrings.ProviderDisabled(), UiStrings.DisabledMode())
            };
            body.Children.Add(modeField);

            body.Children.Add(new TextBlock
            {
                Text = UiStrings.GatewaySettingsHeader(),
                FontFamily = FormKit.UiFont(),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                Margin = new Thickness(4, 4, 4, 6)
            });
            // Two columns at a 2:1 ratio, giving the URL twice the width of the data-format
            // picker.
            Grid gg = new Grid();
            gg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            gg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement urlField = FormKit.Field(UiStrings.ConnectionLink(), out _txtWaGatewayUrl);
            urlField.Margin = new Thickness(4, 0, 4, 8);
            Grid.SetColumn(urlField, 0); gg.Children.Add(urlField);
            FrameworkElement gatewayFormatField = FormKit.ComboField(UiStrings.DataFormat(), out _cboWaGatewayFormat);
            gatewayFormatField.Margin = new Thickness(4, 0, 4, 8);
            _cboWaGatewayFormat.DisplayMemberPath = UiStrings.Text();
            _cboWaGatewayFormat.SelectedValuePath = UiStrings.Value();
            // Data formats for the gateway request. The first entry is the fallback when the
            // stored format matches none of them.
            _cboWaGatewayFormat.ItemsSource = new[]
            {
                new CodeLabel<string, string>(UiStrings.GatewayFormatDefaultJson(), UiStrings.DefaultFormatTitle()),
                new CodeLabel<string, string>(UiStrings.GatewayFormatWaClassic(), UiStrings.WaClassicStyle()),
                new CodeLabel<string, string>(UiStrings.GatewayFormatTwilio(), UiStrings.TwilioText()),
                new CodeLabel<string, string>(UiStrings.GatewayFormatMessageBird(), UiStrings.MessageBirdText())
            };
            Grid.SetColumn(gatewayFormatField, 1); gg.Children.Add(gatewayFormatField);
            body.Children.Add(gg);
            StackPanel gatewayTokenPanel = new StackPanel { Margin = new Thickness(4, 0, 4, 12) };
            gatewayTokenPanel.Children.Add(new TextBlock
            {
                Text = UiStrings.GatewayTokenLabel(),
                Foreground = FormKit.TextBrush(),
                FontSize = 12.2,
                Margin = new Thickness(0, 0, 0, 5),
                TextAlignment = TextAlignment.Left
            });
            // PasswordBox keeps the gateway token masked. LoadWhatsAppSettings always clears it,
            // so a stored token is never shown here.
            _pwdWaGatewayToken = new PasswordBox
            {
                Height = 38,
                Padding = new Thickness(10, 7, 10, 7),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White
            };
            gatewayTokenPanel.Children.Add(_pwdWaGatewayToken);
            gatewayTokenPanel.Children.Add(new TextBlock
            {
                Text = UiStrings.GatewayTokenHint(),
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new Thickness(0, 4, 0, 0),
                TextAlignment = TextAlignment.Left
            });
            body.Children.Add(gatewayTokenPanel);

            body.Children.Add(new TextBlock
            {
                Text = UiStrings.CloudApiSettings(),
                FontFamily = FormKit.UiFont(),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                Margin = new Thickness(4, 4, 4, 6)
            });

            StackPanel tokenPanel = new StackPanel { Margin = new Thickness(4, 0, 4, 10) };
            tokenPanel.Children.Add(new TextBlock
            {
                Text = UiStrings.AccessTokenEncrypted(),
                Foreground = FormKit.TextBrush(),
                FontSize = 12.2,
                Margin = new Thickness(0, 0, 0, 5),
                TextAlignment = TextAlignment.Left
            });
            // Cloud API access token input, cleared on load in the same way as the gateway token.
            _pwdWaToken = new PasswordBox
            {
                Height = 38,
                Padding = new Thickness(10, 7, 10, 7),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White
            };
            tokenPanel.Children.Add(_pwdWaToken);
            tokenPanel.Children.Add(new TextBlock
            {
                Text = UiStrings.KeepEmptySavedAccessToken(),
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new Thickness(0, 4, 0, 0),
                TextAlignment = TextAlignment.Left
            });
            body.Children.Add(tokenPanel);

            Grid g2 = new Grid();
            g2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            g2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            FrameworkElement phoneField = FormKit.Field(UiStrings.PhoneNumberIdLabel(), out _txtWaPhoneId);
            phoneField.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(phoneField, 0); g2.Children.Add(phoneField);
            FrameworkElement versionField = FormKit.Field(UiStrings.ApiVersion(), out _txtWaVersion);
            versionField.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(versionField, 1); g2.Children.Add(versionField);
            // Unless the developer session is unlocked, the API version field is collapsed. The
            // phone-number-ID field then spans both columns so no empty column is left.
            if (!MelroliaDeveloperGate.IsSessionUnlocked)
            {
                versionField.Visibility = Visibility.Collapsed;
                Grid.SetColumnSpan(phoneField, 2);
            }
            body.Children.Add(g2);

            // Three equal columns hold the default country code, the delay between bulk messages
            // in milliseconds and the daily limit.
            Grid g3 = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            g3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement countryField = FormKit.Field(UiStrings.DefaultCountryCodeWithoutPlus(), out _txtDefaultCountry);
            countryField.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(countryField, 0); g3.Children.Add(countryField);
            FrameworkElement delayField = FormKit.NumberField(UiStrings.BulkDelayMsLabel(), out _txtWaBulkDelayMs);
            delayField.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(delayField, 1); g3.Children.Add(delayField);
            FrameworkElement capField = FormKit.NumberField(UiStrings.DailyLimitLabel(), out _txtWaDailyCap);
            capField.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(capField, 2); g3.Children.Add(capField);
            body.Children.Add(g3);
            body.Children.Add(new TextBlock
            {
                Text = UiStrings.BulkSettingsHint(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.MutedBrush(),
                FontFamily = FormKit.UiFont(),
                FontSize = 11.5,
                Margin = new Thickness(6, 4, 6, 0)
            });

            // Called only after every field it fills has been created, including the status label
            // used by RefreshWhatsAppState.
            LoadWhatsAppSettings();

            WrapPanel actions = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 12, 4, 0) };
            Button testBtn = FormKit.ActionButton(UiStrings.SendTestMessageButton(), FormKit.SuccessBrush(), Brushes.White, 170);
            testBtn.Margin = new Thickness(0, 0, 8, 6);
            testBtn.Click += OnSaveWhatsAppSettingsClicked;
            actions.Children.Add(testBtn);

            Button saveWa = FormKit.ActionButton(UiStrings.WhatsappSettingsKeepChanges(), FormKit.PrimaryBrush(), Brushes.White, 150);
            saveWa.Margin = new Thickness(0, 0, 8, 6);
            saveWa.ToolTip = UiStrings.SaveWhatsAppTooltip();
            saveWa.Click += OnSendTestMessageClicked;
            actions.Children.Add(saveWa);

            Button clear = FormKit.SecondaryButton(UiStrings.ClearTokens(), 140);
            clear.Margin = new Thickness(0, 0, 8, 6);
            clear.Click += OnClearTokensClicked;
            actions.Children.Add(clear);

            // The bulk-send button is added only when _canViewScreen returns true for the
            // bulk-send screen key.
            if (_canViewScreen(UiStrings.WhatsAppBulkSendScreenKey()))
            {
                Button bulk = FormKit.ActionButton(UiStrings.BulkSend(), FormKit.PrimaryBrush(), Brushes.White, 255);
                bulk.Margin = new Thickness(0, 0, 0, 6);
                bulk.Click += OnThemeScreenClicked;
                actions.Children.Add(bulk);
            }
            body.Children.Add(actions);
            Border card = FormKit.Card(new Thickness(14), 12, body);
            card.Margin = new Thickness(0, 0, 0, 14);
            wrap.Children.Add(card);
            return wrap;
        }

        /// <summary>
        /// Runs a settings action. A SettingsValidationException becomes a warning box showing its
        /// message, and any other exception is logged under the Ui category. The log context names
        /// the delegate's method, or a generic label when there is no action. A null action throws
        /// on invocation, ends up in the second catch and takes that generic label.
        /// </summary>
        private void InvokeSafely(Action action, string title)
        {
            try { action(); }
            catch (SettingsValidationException ex)
            {
                MessageBox.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                LogAndShowError(
                    ex,
                    MelroliaErrorCategory.Ui,
                    UiStrings.SettingsActionFailedPrefix() + (action == null || action.Method == null ? UiStrings.SettingsAction() : action.Method.Name),
                    UiStrings.ActionErrorPrefix() + title,
                    title);
            }
        }

        /// <summary>
        /// Asks for a phone number, checks it, and sends a test text through WhatsAppShareService.
        /// The result box says whether the message went out automatically.
        /// </summary>
        private void SendTestMessage()
        {
            string pn = FormKit.PromptText(UiStrings.SendTestWhatsappTitle(), UiStrings.SendTestWhatsappMessage());
            // A cancelled or blank prompt ends the test without any message.
            if (string.IsNullOrWhiteSpace(pn))
            {
                return;
            }
            WhatsAppShareService svc = new WhatsAppShareService();
            string normalized;
            bool valid = WhatsAppShareService.TryNormalizeValidPhone(pn, out normalized);
            if (!valid)
            {
                // NormalizePhone is used only here, so the warning can show the user what their
                // input was turned into.
                normalized = svc.NormalizePhone(pn);
                MessageBox.Show(UiStrings.InvalidMobileNumber() + normalized + UiStrings.ValidNumberFormatHint() + Environment.NewLine + UiStrings.WhatsappNumbersOnlyHint(), UiStrings.SendTestWhatsappTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Whether an automated provider is configured is read before sending. Together with
            // the send result, this selects the hint below.
            bool automated = WhatsAppShareService.IsAutomatedProviderConfigured();
            string providerName = WhatsAppShareService.GetActiveProviderArabicTitle();
            // When SentAutomatically is false, the text says the default WhatsApp was opened and
            // adds one of two hints: send failed if a provider is configured, or not configured
            // otherwise.
            string outcome = svc.ShareText(normalized, UiStrings.TestMessagePrefix() + providerName + UiStrings.TestMessageSuffix(), true, null, null).SentAutomatically
                ? UiStrings.SentAutomaticallyVia() + providerName + UiStrings.SentSuffix()
                : UiStrings.NotSentAutomatically() + Environment.NewLine + UiStrings.DefaultWhatsAppOpened() + Environment.NewLine + Environment.NewLine + (automated ? UiStrings.ProviderSendFailedHint() : UiStrings.ProviderNotConfiguredHint());
            MessageBox.Show(UiStrings.TestTargetPrefix() + normalized + Environment.NewLine + Environment.NewLine + outcome,
                UiStrings.SendTestWhatsappTitle(),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Fills every WhatsApp control from stored settings and the client classes, then refreshes
        /// the status line.
        /// </summary>
        private void LoadWhatsAppSettings()
        {
            string mode = MelroliaSettingsService.GetString(UiStrings.WhatsAppProviderKey(), UiStrings.ProviderLocal());
            // A blank stored mode becomes the local mode. A value matching no item leaves
            // SelectedIndex at -1, which the next check resets to the first item.
            _cboWaProviderMode.SelectedValue = string.IsNullOrWhiteSpace(mode) ? UiStrings.ProviderLocal() : mode.Trim();
            if (_cboWaProviderMode.SelectedIndex < 0)
            {
                _cboWaProviderMode.SelectedIndex = 0;
            }

            _txtWaGatewayUrl.Text = WhatsAppGatewayClient.GetEndpointUrl();
            _cboWaGatewayFormat.SelectedValue = WhatsAppGatewayClient.GetFormat();
            if (_cboWaGatewayFormat.SelectedIndex < 0)
            {
                _cboWaGatewayFormat.SelectedIndex = 0;
            }
            // Tokens are never read back into the form; both password boxes start empty.
            _pwdWaGatewayToken.Password = string.Empty;

            _txtWaPhoneId.Text = WhatsAppCloudApiClient.GetPhoneNumberId();
            _txtWaVersion.Text = WhatsAppCloudApiClient.GetApiVersion();
            _pwdWaToken.Password = string.Empty;
            _txtDefaultCountry.Text = WhatsAppShareService.DefaultCountryCode();
            // Defaults apply when no value is stored: a 2500 ms bulk delay and a daily limit of
            // 250.
            _txtWaBulkDelayMs.Text = MelroliaSettingsService.GetInt(UiStrings.WhatsAppBulkDelayMsKey(), 2500).ToString(CultureInfo.InvariantCulture);
            _txtWaDailyCap.Text = MelroliaSettingsService.GetInt(UiStrings.WhatsAppDailyLimitKey(), 250).ToString(CultureInfo.InvariantCulture);
            RefreshWhatsAppState();
        }

        /// <summary>
        /// Shows the active provider's title with an automatic or manual suffix, in the success
        /// colour when an automated provider is configured and in muted colour otherwise.
        /// </summary>
        private void RefreshWhatsAppState()
        {
            bool cfg = WhatsAppShareService.IsAutomatedProviderConfigured();
            string name = WhatsAppShareService.GetActiveProviderArabicTitle();
            _lblWaState.Text = cfg
                ? UiStrings.CurrentChannelAutomatic() + name + UiStrings.AutomaticActiveSuffix()
                : UiStrings.CurrentChannelManual() + name + UiStrings.ManualSendSuffix();
            _lblWaState.Foreground = cfg ? FormKit.SuccessBrush() : FormKit.MutedBrush();
        }
    }
}
