/*
 * Validates and stores the WhatsApp sending settings, clears them on request, and builds the
 * settings screen's frame: a top bar with quick search and a health badge, an optional notice, a
 * warning bar, and a navigation column beside a content host. The save and reset methods validate
 * every input before writing any key through DaqiqSettingsService, and then refresh their fields
 * from what was stored. Edits are tracked per TextBox through _textMemory (the baseline text) and
 * _editedBoxes (boxes that differ from it); both feed _tracker. A successful save sets a flag that
 * the bubbling Click handler reads to rebase the section that owns the clicked button.
 * ConfirmLeave, the search filter and the section list all use the _sections that AddSection
 * fills, so every AddSection call must come before BuildLayout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.Backups;
using RalveDor.AppClasses.BranchMigration;
using RalveDor.AppClasses.Localization;
using RalveDor.AppClasses.Operations;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Permissions;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Settings
{
    public partial class SystemSettingsWpfSurface : UserControl
    {
        /// <summary>
        /// Reads the WhatsApp provider fields, rejects bad input with SettingsValidationException,
        /// writes the keys, then clears the secret boxes and reloads the normalized values so the
        /// screen shows what was stored.
        /// </summary>
        private void SaveSettings()
        {
            // Without policy rights the method only shows a warning and returns, so nothing is
            // validated or written.
            if (!_canEditPolicies)
            {
                MessageBox.Show(NT.Trm("لا تملك صلاحية تعديل سياسات النظام من شاشة الإعدادات."), NT.Trm("صلاحية"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The secret boxes are read untrimmed, unlike the text fields, so a token that starts
            // or ends with spaces is kept exactly as typed.
            var modeRaw = Convert.ToString(_cboWaProviderMode.SelectedValue ?? NT.Trm("auto"));
            var gatewayUrl = (_txtWaGatewayUrl.Text ?? string.Empty).Trim();
            var gatewayFormat = Convert.ToString(_cboWaGatewayFormat.SelectedValue ?? NT.Trm("plain"));
            var gatewayToken = _pwdWaGatewayToken.Password ?? string.Empty;
            var cloudPhone = (_txtWaPhoneId.Text ?? string.Empty).Trim();
            var apiVer = (_txtWaVersion.Text ?? string.Empty).Trim();
            var cloudToken = _pwdWaToken.Password ?? string.Empty;

            if (gatewayUrl.Length > 0 &&
                !(Uri.TryCreate(gatewayUrl, UriKind.Absolute, out var gw) && (gw.Scheme == Uri.UriSchemeHttp || gw.Scheme == Uri.UriSchemeHttps)))
            {
                throw new SettingsValidationException(NT.Trm("عنوان API الداخلي غير صالح. استخدم رابط http أو https كاملاً وليس عنوان ws://."));
            }

            // char.IsDigit accepts any Unicode decimal digit, so Arabic-Indic digits pass this
            // check as well as ASCII ones. An empty ID is allowed.
            if (cloudPhone.Length > 0 && !cloudPhone.All(char.IsDigit))
                throw new SettingsValidationException(NT.Trm("معرّف رقم واتساب يجب أن يتكون من أرقام فقط."));

            // An empty version skips this check and is later stored as the default version. A
            // typed value must match the pattern, for example "v21" or "v21.0", while "21.0" or
            // "v21.0.1" fails.
            if (apiVer.Length > 0 && !Regex.IsMatch(apiVer, NT.Trm("^v\\d+(\\.\\d+)?$")))
                throw new SettingsValidationException(NT.Trm("صيغة API غير صالحة. مثال صحيح: v21.0"));

            // Blocks a first cloud setup that has a phone ID but no token. When a token is already
            // stored, leaving the box blank is allowed, because a blank box never overwrites the
            // stored token.
            var existingCloudToken = WhatsAppCloudApiClient.HasToken();
            if (cloudToken.Length == 0 && !existingCloudToken && cloudPhone.Length > 0 &&
                string.Equals(modeRaw, NT.Trm("cloud_api"), StringComparison.OrdinalIgnoreCase))
            {
                throw new SettingsValidationException(NT.Trm("أدخل توكن السحابة لأول مرة مع معرّف الرقم قبل حفظ مسار Cloud API."));
            }

            // Non-digits are stripped before the length check, so "+964" becomes "964" and passes,
            // while "00964" keeps five digits and is rejected. Input with no digits at all leaves
            // an empty string and fails.
            var defCountry = new string((_txtDefaultCountry.Text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (defCountry.Length < 1 || defCountry.Length > 4)
                throw new SettingsValidationException(NT.Trm("رمز الدولة يجب أن يكون بين رقم واحد وأربعة أرقام (مثل 964 أو 1)."));

            // Clamped into 500 to 60000 ms, with 2500 passed to the parser as its fallback
            // argument. Typing 100 stores 500, and 70000 stores 60000. Math.Round rounds half to
            // even, so 2500.5 becomes 2500.
            var delayMs = Math.Max(500, Math.Min(60000, (int)Math.Round(FormKit.ParseUserDecimal(_txtWaBulkDelayMs.Text, 2500))));
            // Clamped into 1 to 5000 sends, with 250 passed as the parser fallback. Typing 0
            // stores 1.
            var dailyCap = Math.Max(1, Math.Min(5000, (int)Math.Round(FormKit.ParseUserDecimal(_txtWaDailyCap.Text, 250))));

            // Writes start only after every check above has passed, so a validation failure leaves
            // all stored keys unchanged.
            var uid = _userId;
            DaqiqSettingsService.Set(NT.Trm("whatsapp.provider_mode"), modeRaw, uid, NT.Trm("سياسات وأمان النظام"));
            DaqiqSettingsService.Set(NT.Trm("whatsapp.gateway_api_url"), gatewayUrl, uid, NT.Trm("سياسات وأمان النظام"));
            DaqiqSettingsService.Set(NT.Trm("whatsapp.gateway_format"), gatewayFormat, uid, NT.Trm("سياسات وأمان النظام"));
            // Both tokens are written only when something was typed. A blank password box means
            // "keep the stored token", and there is no way to clear a token from here;
            // ResetSettings does that.
            if (gatewayToken.Length > 0)
                DaqiqSettingsService.Set(NT.Trm("whatsapp.gateway_token"), gatewayToken, uid, NT.Trm("سياسات وأمان النظام"));
            if (cloudToken.Length > 0)
                DaqiqSettingsService.Set(NT.Trm("whatsapp.access_token"), cloudToken, uid, NT.Trm("سياسات وأمان النظام"));
            DaqiqSettingsService.Set(NT.Trm("whatsapp.phone_number_id"), cloudPhone, uid, NT.Trm("سياسات وأمان النظام"));
            // Stores the default version when the box is blank, so the stored value is never
            // empty.
            DaqiqSettingsService.Set(NT.Trm("whatsapp.api_version"), apiVer.Length == 0 ? NT.Trm("v21.0") : apiVer, uid, NT.Trm("سياسات وأمان النظام"));
            // Unlike the other keys, this change description also carries the chosen country code.
            DaqiqSettingsService.Set(NT.Trm("whatsapp.default_country_code"), defCountry, uid, NT.Trm("سياسات وأمان النظام (افتراضي ") + defCountry);
            DaqiqSettingsService.Set(NT.Trm("whatsapp.bulk_delay_ms"), delayMs.ToString(CultureInfo.InvariantCulture), uid, NT.Trm("سياسات وأمان النظام"));
            DaqiqSettingsService.Set(NT.Trm("whatsapp.daily_send_cap"), dailyCap.ToString(CultureInfo.InvariantCulture), uid, NT.Trm("سياسات وأمان النظام"));

            // The secret boxes are emptied after saving, so a later save that leaves them blank
            // keeps the tokens just stored.
            _pwdWaToken.Password = string.Empty;
            _pwdWaGatewayToken.Password = string.Empty;
            // The version box is reloaded from the client instead of reusing apiVer, which shows
            // the default version after a blank entry.
            _txtWaVersion.Text = WhatsAppCloudApiClient.GetApiVersion();
            _txtWaBulkDelayMs.Text = delayMs.ToString(CultureInfo.InvariantCulture);
            _txtWaDailyCap.Text = dailyCap.ToString(CultureInfo.InvariantCulture);
            // Refreshes the provider state before the confirmation, so the message reflects the
            // newly stored settings.
            RefreshWhatsAppState();

            // The message depends on whether the share service now sees an automated provider as
            // configured. If it does, the active provider's title is appended.
            MessageBox.Show(
                WhatsAppShareService.IsAutomatedProviderConfigured()
                    ? NT.Trm("حُفظت الإعدادات وأصبح المسار المحدد نشطاً. ") + WhatsAppShareService.GetActiveProviderArabicTitle()
                    : NT.Trm("حُفظت الإعدادات. تبقى البوابة غير مفعلة حتى تُزوَّد بعناوين ورموز صالحة."),
                NT.Trm("تم الحفظ"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Sets the flag that OnNavButtonClicked reads on the same click, letting it rebase the
            // edit baseline of this section.
            MarkSaveSucceeded();
        }

        /// <summary>
        /// Asks for confirmation, then clears the connection keys and puts the provider mode back
        /// to auto. The gateway format, API version, country code, delay and daily cap keep their
        /// stored values.
        /// </summary>
        private void ResetSettings()
        {
            // The same permission guard as SaveSettings: without rights it warns and writes
            // nothing.
            if (!_canEditPolicies)
            {
                MessageBox.Show(NT.Trm("لا تملك صلاحية تعديل سياسات النظام من شاشة الإعدادات."), NT.Trm("صلاحية"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Any answer other than Yes, including closing the dialog, returns without changing
            // anything.
            var confirm = MessageBox.Show(
                NT.Trm("سيُفعَّل بوابة داخلية ما لم يتوفر إعداد إرسال صالح. استمرار؟"),
                NT.Trm("مسح إعداد الإرسال"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            // Stored values are cleared before the fields, so the screen and the store agree once
            // RefreshWhatsAppState runs.
            DaqiqSettingsService.Set(NT.Trm("whatsapp.provider_mode"), NT.Trm("auto"), _userId, NT.Trm("إعداد الإرسال"));
            DaqiqSettingsService.Set(NT.Trm("whatsapp.gateway_api_url"), string.Empty, _userId, NT.Trm("إعداد الإرسال"));
            DaqiqSettingsService.Set(NT.Trm("whatsapp.gateway_token"), string.Empty, _userId, NT.Trm("إعداد الإرسال"));
            DaqiqSettingsService.Set(NT.Trm("whatsapp.access_token"), string.Empty, _userId, NT.Trm("إعداد الإرسال"));
            DaqiqSettingsService.Set(NT.Trm("whatsapp.phone_number_id"), string.Empty, _userId, NT.Trm("إعداد الإرسال"));

            // Brings the visible fields in line with the cleared keys. The other fields are left
            // as they are, matching the keys that were kept.
            _cboWaProviderMode.SelectedValue = NT.Trm("auto");
            _txtWaGatewayUrl.Text = string.Empty;
            _pwdWaGatewayToken.Password = string.Empty;
            _pwdWaToken.Password = string.Empty;
            _txtWaPhoneId.Text = string.Empty;
            RefreshWhatsAppState();

            MessageBox.Show(
                NT.Trm("تم محو بيانات التوصيل. نُفِّذ التثبيت الرسمي عند توفر العقد المتفق عليه."),
                NT.Trm("تم"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // A reset counts as an accepted save, so the clicked button's section is rebased and
            // no longer shows as dirty.
            MarkSaveSucceeded();
        }
        /// <summary>
        /// Builds the theme card: a combo of skin choices preselected with the current skin, and an
        /// Apply button handled by OnApplyThemeClicked.
        /// </summary>
        private FrameworkElement BuildAppearanceCard()
        {
            var stack = new StackPanel();
            stack.Children.Add(FormKit.ComboField(NT.Trm("القالب البصري"), out _cboSkin));
            // The display and value member paths point at item properties, so each skin's shown
            // name and stored value come from its own fields.
            _cboSkin.DisplayMemberPath = NT.Trm("الاسم");
            _cboSkin.SelectedValuePath = NT.Trm("الاسم_البرمجي");
            _cboSkin.ItemsSource = DaqiqThemeService.GetSkinChoices();
            _cboSkin.SelectedValue = DaqiqThemeService.GetCurrentSkinName();
            var apply = FormKit.ActionButton(NT.Trm("تطبيق"), FormKit.PrimaryBrush(), Brushes.White, 130);
            apply.Margin = new Thickness(0, 8, 0, 0);
            apply.HorizontalAlignment = HorizontalAlignment.Left;
            apply.Click += OnApplyThemeClicked;
            stack.Children.Add(apply);
            return FormKit.Card(new Thickness(14), 12, stack);
        }

        /// <summary>
        /// Registers a navigation section without building it. The build delegate is kept in the
        /// SettingsSection and called later, so a hidden section costs nothing until it is shown.
        /// </summary>
        private void AddSection(string title, string icon, string[] screens, Func<FrameworkElement> build,
            string keywords = null, bool requiresDeveloperUnlock = false, string help = null,
            bool fillViewport = false, string standaloneScreenKey = null)
        {
            // If the section maps to no screen, or the user lacks rights for every screen it
            // maps to, the section vanishes from the navigation — and its controls are never
            // created.
            if (screens == null || !screens.Any(CanViewScreen)) return;
            // QuickCorpus joins the title, keywords, help and screen keys into one normalized
            // string, so the quick search can match a section by any of them with a single
            // comparison.
            _sections.Add(new SettingsSection
            {
                Title = title,
                Icon = icon,
                ScreenKeys = screens,
                Keywords = keywords ?? string.Empty,
                Help = help,
                Build = build,
                RequiresDeveloperUnlock = requiresDeveloperUnlock,
                FillViewport = fillViewport,
                QuickCorpus = NormalizeForSearch(string.Join(" ", new[] { title, keywords ?? string.Empty, help ?? string.Empty, screens == null ? string.Empty : string.Join(" ", screens) })),
                StandaloneScreenKey = standaloneScreenKey
            });
        }

        /// <summary>
        /// Creates the whole visual tree once. Grid row 0 holds the top bar, row 1 the optional
        /// no-rights notice, row 2 the collapsed warning bar, and the star row 3 the navigation and
        /// content body.
        /// </summary>
        private void BuildLayout()
        {
            // The first three rows are Auto, so a missing notice or a collapsed warning bar takes
            // no height and the body fills the rest.
            var root = new Grid { Margin = new Thickness(12, 8, 12, 10) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Health summary strip — fast pulse of system state at a glance.
            _statsPanel = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // The value blocks are kept in fields so later refreshes can update the numbers
            // without rebuilding the cards. Only three of the four cards are kept in fields; the
            // missing-values card is not.
            _statPolicyValue = CreateTitleBlock();
            _statLockValue = CreateTitleBlock();
            _statMissingValue = CreateTitleBlock();
            _statLastChangeValue = CreateTitleBlock();
            _statPolicyCard = ApplyCardLayout(FormKit.StatCard(NT.Trm("مفاتيح السياسة المتوفرة"), _statPolicyValue, NT.Trm("عدد سياسات النظام المفعّلة من المالك."), FormKit.SoftInfoBrush(), null));
            _statLockCard = ApplyCardLayout(FormKit.StatCard(NT.Trm("حالة التسجيل"), _statLockValue, NT.Trm("حالة قفل التسجيل على هذا الجهاز."), FormKit.SoftInfoBrush(), null));
            _statsPanel.Children.Add(_statPolicyCard);
            _statsPanel.Children.Add(_statLockCard);
            _statsPanel.Children.Add(ApplyCardLayout(FormKit.StatCard(NT.Trm("قيم ناقصة"), _statMissingValue, NT.Trm("عدد القيم التي تحتاج إدخالاً قبل تفعيل الميزة."), FormKit.SoftInfoBrush(), null)));
            _statLastChangeCard = ApplyCardLayout(FormKit.StatCard(NT.Trm("آخر تحديث"), _statLastChangeValue, NT.Trm("آخر تغيير مسجل في سجل سياسات النظام."), FormKit.SoftInfoBrush(), null));
            _statsPanel.Children.Add(_statLastChangeCard);

            // Search row.
            var searchRow = new Grid();
            // Four columns: label, search box capped at 420 px, hint text taking the leftover
            // width, and the health badge sized to its content.
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 420 });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var quickLabel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            quickLabel.Children.Add(new Border
            {
                Width = 34, Height = 34,
                CornerRadius = new CornerRadius(9),
                Background = FormKit.SoftInfoBrush(),
                BorderBrush = FormKit.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = NT.Trm("⚙"),
                    FontSize = 17,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            quickLabel.Children.Add(new TextBlock
            {
                Text = NT.Trm("الإعدادات السريعة"),
                FontSize = 15.5,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(quickLabel, 0);
            searchRow.Children.Add(quickLabel);

            // The search box is excluded from dirty tracking twice: once through the ignore flag
            // here, and once by the explicit check in OnTextBoxTextChanged.
            _settingsSearchBox = new TextBox
            {
                Height = 34,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(10, 0, 10, 0),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = FormKit.ReadOnlyFieldBrush(),
                ToolTip = NT.Trm("ابحث داخل شاشة إعدادات النظام...")
            };
            // Every keystroke runs the search filter, so filtering happens as the user types.
            _settingsSearchBox.TextChanged += OnSearchTextChanged;
            DaqiqDirtyTracker.SetIgnore(_settingsSearchBox, true);
            var searchBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Child = _settingsSearchBox
            };
            Grid.SetColumn(searchBorder, 1);
            searchRow.Children.Add(searchBorder);

            // The hint starts empty and is filled by UpdateSearchHint as the filter runs.
            _searchHint = FormKit.HelperText(NT.Trm(""));
            _searchHint.VerticalAlignment = VerticalAlignment.Center;
            _searchHint.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(_searchHint, 2);
            searchRow.Children.Add(_searchHint);

            _topHealthText = new TextBlock
            {
                FontSize = 11.4,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The badge is clickable and routes its left-button release to OnSectionTitleClicked.
            _topHealthBadge = new Border
            {
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = NT.Trm("سجل تشغيل سطح المكتب وعلامة الرفع المنشورة. انقر للفحص أو النسخ."),
                Child = _topHealthText
            };
            _topHealthBadge.MouseLeftButtonUp += OnSectionTitleClicked;
            Grid.SetColumn(_topHealthBadge, 3);
            searchRow.Children.Add(_topHealthBadge);

            var topBar = FormKit.Card(new Thickness(12, 8, 12, 8), 12, searchRow);
            topBar.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(topBar, 0);
            root.Children.Add(topBar);

            // The notice occupies row 1 only when editing is not allowed. Otherwise that Auto row
            // collapses to zero height.
            if (!_canEditPolicies)
            {
                var notice = FormKit.InfoBar(new TextBlock
                {
                    Text = NT.Trm("لا تملك صلاحية تغيير سياسات النظام من هذه الشاشة."),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    FontFamily = FormKit.UiFont(),
                    Foreground = FormKit.TextBrush()
                });
                notice.Margin = new Thickness(0, 0, 0, 8);
                Grid.SetRow(notice, 1);
                root.Children.Add(notice);
            }
            // The warning bar starts collapsed in row 2 and takes no space until some other code
            // makes it visible.
            _warningText = new TextBlock
            {
                Foreground = FormKit.DangerBrush(),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = FormKit.UiFont()
            };
            _warningBar = FormKit.InfoBar(_warningText);
            _warningBar.BorderBrush = FormKit.DangerBrush();
            _warningBar.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
            _warningBar.Visibility = Visibility.Collapsed;
            _warningBar.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(_warningBar, 2);
            root.Children.Add(_warningBar);

            var body = new Grid();
            // The navigation column starts at 252 px and is kept in a field because
            // OnNavSizeChanged adjusts it when the control resizes.
            _navColDef = new ColumnDefinition { Width = new GridLength(252) };
            body.ColumnDefinitions.Add(_navColDef);
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            SizeChanged += OnNavSizeChanged;

            _navPanel = new StackPanel();
            var navScroll = new ScrollViewer
            {
                Content = _navPanel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.VerticalOnly,
                CanContentScroll = false
            };
            var navCard = FormKit.Card(new Thickness(6), 12, navScroll);
            navCard.VerticalAlignment = VerticalAlignment.Stretch;
            Grid.SetColumn(navCard, 0);
            body.Children.Add(navCard);

            _contentHost = new ContentControl { Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(_contentHost, 1);
            body.Children.Add(_contentHost);

            // Buttons are created in the order sections were added, and each section keeps a
            // reference to its button. The search filter and click handling use that reference to
            // tell navigation clicks from command clicks.
            foreach (var section in _sections)
            {
                var button = CreateNavButton(section);
                section.NavButton = button;
                _navPanel.Children.Add(button);
            }

            Grid.SetRow(body, 3);
            root.Children.Add(body);

            // The tree is assigned as Content before the tracker attaches, so the tracker sees the
            // finished layout.
            Content = root;

            // Dirty tracking: watch typed edits and button clicks that complete a save.
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextBoxTextChanged), true);
            // Both handlers are registered with handledEventsToo set to true, so they still run
            // after a child control has handled the event. A button's own Click handler runs
            // before this bubbling handler, which is what lets a save set its flag first.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnNavButtonClicked), true);
            // Marks the control itself as ignored for the tracker, leaving dirtiness to the
            // per-box logic here and to UpdateDirtyState.
            DaqiqDirtyTracker.SetIgnore(this, true);
            _tracker.Attach(this);
            _tracker.Reset();
        }

        /// <summary>
        /// Decides for each edited TextBox whether it differs from its remembered baseline, and
        /// sets the screen's dirty state from the count of differing boxes.
        /// </summary>
        private void OnTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            // Read-only boxes and the search box never count as edits.
            if (!(e.OriginalSource is TextBox tb) || tb.IsReadOnly || tb == _settingsSearchBox)
                return;
            // Reads only a locally set ignore flag, so a box is skipped only when the flag was set
            // on that box itself.
            var ignored = tb.ReadLocalValue(DaqiqDirtyTracker.IgnoreProperty);
            if (ignored is bool b && b) return;

            var cur = tb.Text ?? string.Empty;
            // hadMemory tells whether this box already has a baseline. Without one, the first
            // focused change counts as an edit at once.
            var hadMemory = _textMemory.TryGetValue(tb, out var memory);

            // A text change without user interaction, or a first change on a box that does not
            // have keyboard focus, only moves the remembered state without marking the screen
            // dirty, so a manual edit is measured against the last remembered value.
            if (!_tracker.UserInteracted ||
                (!hadMemory && !tb.IsKeyboardFocusWithin))
            {
                _textMemory[tb] = cur;
                _editedBoxes.Remove(tb);
            }
            else if (hadMemory)
            {
                if (string.Equals(memory, cur, StringComparison.Ordinal))
                    _editedBoxes.Remove(tb);
                else
                    _editedBoxes.Add(tb);
            }
            else
            {
                _editedBoxes.Add(tb);
            }
            // Any single differing box keeps the screen dirty. For example, a box remembered as
            // "10" typed to "12" is added, and typed back to "10" it is removed, which can clear
            // the dirty state.
            UpdateDirtyState(_editedBoxes.Count > 0);
        }

        /// <summary>
        /// Resets the tracker only when it is currently dirty, so a clean state is not reset again
        /// on every keystroke.
        /// </summary>
        private void UpdateDirtyState(bool dirty)
        {
            if (dirty) { _tracker.MarkDirty(); return; }
            if (_tracker.IsDirty) _tracker.Reset();
        }

        /// <summary>
        /// Forgets every baseline and edit, then takes a fresh baseline from whatever content is
        /// currently shown.
        /// </summary>
        private void ClearDirtyTracking()
        {
            _editedBoxes.Clear();
            _textMemory.Clear();
            _tracker.Reset();
            // When nothing is shown yet, the capture gets null and takes no baseline.
            var rebase = _contentScroll?.Content as DependencyObject;
            CaptureTextBoxValues(rebase);
        }

        /// <summary>
        /// Walks the logical tree iteratively with an explicit stack and records the current text
        /// as a baseline for each TextBox found.
        /// </summary>
        private void CaptureTextBoxValues(DependencyObject root)
        {
            if (root == null) return;
            var seen = new HashSet<DependencyObject>();
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                // The seen set makes each node visited at most once, even if it is reached twice.
                if (cur == null || !seen.Add(cur)) continue;
                if (cur is TextBox tb)
                {
                    // Existing baselines and edited boxes are left alone, so a recapture never
                    // hides a pending edit.
                    if (!_textMemory.ContainsKey(tb) && !_editedBoxes.Contains(tb))
                        _textMemory[tb] = tb.Text ?? string.Empty;
                }
                // Only logical children are followed, so boxes that exist only inside control
                // templates are not captured.
                foreach (var child in LogicalTreeHelper.GetChildren(cur))
                    if (child is DependencyObject d) stack.Push(d);
            }
        }

        /// <summary>
        /// The flag lives for one click. OnNavButtonClicked consumes it on the next bubbling Click
        /// event.
        /// </summary>
        private void MarkSaveSucceeded()
        {
            _saveSucceededInClick = true;
        }

        /// <summary>
        /// Runs after every button click inside the control. It settles the dirty state only for a
        /// command button whose handler reported a successful save.
        /// </summary>
        private void OnNavButtonClicked(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as System.Windows.Controls.Button;
            // The flag is read and cleared before any early return, so a save flag can never carry
            // over to a later, unrelated click.
            var saveSucceeded = _saveSucceededInClick;
            _saveSucceededInClick = false;

            if (button == null)
                return;
            if (_sections.Any(s => ReferenceEquals(s.NavButton, button)))
                return;          // navigation does not settle a dirty screen

            if (!saveSucceeded)
                return;          // only an accepted save settles dirty state

            // Rebases only the section that owns the button, so unsaved edits in other sections
            // keep the screen dirty.
            RestoreTextBoxValues(FindSectionRoot(button));
        }

        /// <summary>
        /// Resolves the panel that owns a command button: the outermost border between the button
        /// and the content root, or the content root itself.
        /// </summary>
        private DependencyObject FindSectionRoot(DependencyObject button)
        {
            // The walk stops at the shown content's root. Borders nearer the root overwrite
            // earlier ones, so the result is the outermost border within that root.
            var documentRoot = _contentScroll?.Content as DependencyObject;
            DependencyObject sectionBorder = null;
            var cur = button;
            while (cur != null)
            {
                // If the content root is itself a Border, it becomes the result when no other
                // border is found first.
                if (cur is Border) sectionBorder = cur;
                if (cur == documentRoot) break;
                var parent = LogicalTreeHelper.GetParent(cur);
                // Falls back to the visual parent when the logical chain ends, which reaches
                // buttons that sit inside templates.
                if (parent == null && cur is Visual) parent = VisualTreeHelper.GetParent(cur);
                cur = parent;
            }
            // For a button outside the content root, the walk runs to the top of the tree and
            // returns the last border met on the way.
            return sectionBorder ?? documentRoot;
        }

        /// <summary>
        /// Walks a region and keeps its current text as the edit origin.
        /// </summary>
        private void RestoreTextBoxValues(DependencyObject region)
        {
            // Without a region, the whole screen is rebased instead.
            if (region == null) { ClearDirtyTracking(); return; }

            var seen = new HashSet<DependencyObject>();
            var stack = new Stack<DependencyObject>();
            stack.Push(region);
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                if (cur == null || !seen.Add(cur)) continue;
                if (cur is TextBox tb)
                {
                    // Unlike CaptureTextBoxValues, this overwrites existing baselines and clears
                    // edit marks, because the region's text is now the saved state.
                    _textMemory[tb] = tb.Text ?? string.Empty;
                    _editedBoxes.Remove(tb);
                }
                foreach (var child in LogicalTreeHelper.GetChildren(cur))
                    if (child is DependencyObject d) stack.Push(d);
            }
            // Re-evaluates the dirty state afterwards, since boxes outside the region may still be
            // edited.
            UpdateDirtyState(_editedBoxes.Count > 0);
        }

        /// <summary>
        /// Host-window close hook (for FormClosing): true when closing may proceed.
        /// Warns on unsaved content edits in the current section or on embedded pages.
        /// </summary>
        public bool ConfirmLeave()
        {
            // Closing proceeds silently only when neither this screen's tracker nor any embedded
            // page tracker is dirty. Null entries in the embedded list are skipped.
            if (!_tracker.IsDirty &&
                !_embeddedTrackers.Any(t => t != null && t.IsDirty))
                return true;
            var choice = DaqiqDialogs.Confirm(this,
                NT.Trm("تغييرات غير محفوظة"),
                NT.Trm("هناك تغييرات في شاشة الإعدادات الحالية لم تُحفظ.") + Environment.NewLine +
                NT.Trm("المغادرة ستفقد هذه التغييرات. هل تريد المغادرة دون حفظ؟"),
                NT.Trm("مغادرة"),
                NT.Trm("البقاء في الشاشة لحفظ التغييرات"),
                false, true);
            // On leave, all tracking is cleared, so a later check on the same instance starts
            // clean. Choosing to stay leaves the edits and dirty marks untouched.
            if (choice)
            {
                ClearDirtyTracking();
                foreach (var t in _embeddedTrackers) t?.Reset();
            }
            return choice;
        }
        // ===== navigation ======================================================

        /// <summary>
        /// Shows only the sections that match the quick-settings query and keeps the current
        /// section selected when it is still visible, otherwise selects the first match.
        /// </summary>
        private void ApplySearchFilter(string query)
        {
            // The query is normalized the same way as each section's QuickCorpus, so both sides
            // compare in one form. An empty query shows every available section.
            var q = NormalizeForSearch(query);
            SettingsSection first = null;
            var visibleCount = 0;
            foreach (var section in _sections)
            {
                // Sections that need developer unlock stay hidden, even when they match, until the
                // session is unlocked.
                var visible = IsSectionAvailable(section) && (q.Length == 0 || MatchesSection(section, q));
                if (section.NavButton != null)
                    section.NavButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (visible)
                {
                    visibleCount++;
                    if (first == null) first = section;
                }
            }
            UpdateSearchHint(q, visibleCount);
            // With no visible section, the active button is cleared and a placeholder card
            // replaces the content. Returning here skips the tag filter.
            if (first == null)
            {
                _activeNavButton = null;
                _contentHost.Content = FormKit.Card(new Thickness(18), 12, new TextBlock
                {
                    Text = NT.Trm("لا توجد شاشة مطابقة للبحث."), TextWrapping = TextWrapping.Wrap,
                    Foreground = FormKit.MutedBrush(), FontFamily = FormKit.UiFont()
                });
                return;
            }
            // With an empty query the current section stays selected if it is still visible. A
            // non-empty query always moves to the first match, in section order.
            var target = _sections.FirstOrDefault(IsActiveNavButton);
            if (q.Length > 0 || target == null || target.NavButton.Visibility != Visibility.Visible)
            {
                ShowSection(first);
                target = first;
            }
            // Filters the chosen section's content by the same normalized query, so an empty query
            // shows its content unfiltered.
            ApplyTagFilter(GetSectionContent(target), q);
        }

        /// <summary>
        /// A null section is never available. Other sections are available unless they require
        /// developer unlock while the session is still locked.
        /// </summary>
        private bool IsSectionAvailable(SettingsSection section) => section != null && (!section.RequiresDeveloperUnlock || DaqiqDeveloperGate.IsSessionUnlocked);
    }
}
