/*
 * Builds the WPF side column (notifications, clock and company cards) and the quick-actions card
 * of the welcome form, and keeps them filled. Build methods store each text block, grid and button
 * they create in form fields. The refresh methods and UpdateNotificationSummary later write into
 * those fields. Most refresh methods copy text from matching WinForms labels when _wpfWelcomeReady
 * is set. Notification updates are marshalled onto the WPF dispatcher. The notification card
 * switches between a wide and a narrow arrangement whenever its width changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeWelcome : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Creates the side column grid with one star-width column, two zero-width columns and
        /// three auto-height rows. It then adds the notifications, clock and company cards in that
        /// order and stores each of them, and the grid itself, in fields. Later code reads those
        /// fields to reach the cards.
        /// </summary>
        private System.Windows.Controls.Grid BuildSideColumn()
        {
            System.Windows.Controls.Grid right = new System.Windows.Controls.Grid
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };
            right.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });
            right.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(0)
            });
            right.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(0)
            });
            right.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });
            right.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });
            right.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });

            // Stored before it is added to the grid because ApplyNotificationLayout and
            // UpdateNotificationSummary read _wpfNotificationsCard and its inner grids through
            // fields, not through the visual tree.
            _wpfNotificationsCard = BuildNotificationsCard();
            right.Children.Add(_wpfNotificationsCard);

            // Same margin, radius argument and white fill as the notifications card, so the three
            // side cards share one look; only padding and height differ.
            var clockCard = CreateCardBorder(new System.Windows.Thickness(0, 0, 0, 8),
                16, System.Windows.Media.Color.FromRgb(255, 255, 255));
            clockCard.Padding = new System.Windows.Thickness(14);
            // A minimum of 145 keeps the card from shrinking while the date and time blocks still
            // hold their short placeholder text.
            clockCard.MinHeight = 145;
            clockCard.Child = BuildClockPanel();
            _wpfClockCard = clockCard;
            right.Children.Add(clockCard);

            // The company card has no minimum height, so it grows and shrinks with the rows it
            // contains.
            var companyCard = CreateCardBorder(new System.Windows.Thickness(0, 0, 0, 8),
                16, System.Windows.Media.Color.FromRgb(255, 255, 255));
            companyCard.Padding = new System.Windows.Thickness(12);
            companyCard.Child = BuildCompanyInfoPanel();
            _wpfCompanyCard = companyCard;
            right.Children.Add(companyCard);
            _wpfSideColumn = right;

            return right;
        }

        /// <summary>
        /// Builds the company card body as a right-to-left stack: a header with the edit button and
        /// title, a thin divider, the setup hint badge, then six label/value rows. Every value
        /// starts with a hint string and is replaced later by RefreshCompanyInfo through the stored
        /// text-block fields.
        /// </summary>
        private System.Windows.Controls.StackPanel BuildCompanyInfoPanel()
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            // Left-to-right inside the right-to-left panel, so the edit-company button in the Auto
            // column sits at the left edge. The title fills the remaining star width.
            var header = new System.Windows.Controls.Grid
            {
                FlowDirection = System.Windows.FlowDirection.LeftToRight
            };
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            });
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });

            // A fixed 30x26 icon button drawn with the icon font. With Focusable and IsTabStop
            // off, clicking it does not take keyboard focus from other controls.
            var editCompanyButton = new System.Windows.Controls.Button
            {
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = Localization2.UiStrings.aPH(),
                    FontFamily = new System.Windows.Media.FontFamily(Localization2.UiStrings.GhT()),
                    FontSize = 14,
                    Foreground = FormKit.PrimaryBrush(),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                },
                Width = 30,
                Height = 26,
                Padding = new System.Windows.Thickness(0),
                BorderThickness = new System.Windows.Thickness(1),
                BorderBrush = FormKit.LineBrush(),
                Background = FormKit.ReadOnlyFieldBrush(),
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = CreateTileStyle(9),
                ToolTip = Localization2.UiStrings.Ght(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Focusable = false,
                IsTabStop = false
            };
            // Column 0 is the Auto column, so the button keeps its fixed width and the title gets
            // all the remaining space.
            editCompanyButton.Click += OnEditCompanyClicked;
            System.Windows.Controls.Grid.SetColumn(editCompanyButton, 0);
            header.Children.Add(editCompanyButton);

            var title = CreateInfoRow(Localization2.UiStrings.GGp(), Localization2.UiStrings.Iw());
            System.Windows.Controls.Grid.SetColumn(title, 1);
            header.Children.Add(title);

            panel.Children.Add(header);
            // A 1-pixel light rule with 7 units above and below separates the header from the
            // field rows.
            panel.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Height = 1,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                Margin = new System.Windows.Thickness(0, 7, 0, 7),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            });

            // The badge starts collapsed; RefreshCompanyInfo makes it visible only while the
            // company name is still a placeholder.
            _wpfCompanySetupHint = BuildCompanySetupHint();
            panel.Children.Add(_wpfCompanySetupHint);
            // Each value block is kept in a field so RefreshCompanyInfo can overwrite it without
            // searching the panel; the argument is the text shown until the first refresh.
            _wpfCompanyText = CreateHintText(Localization2.UiStrings.GhU());
            _wpfActivityText = CreateHintText(Localization2.UiStrings.Ghu());
            _wpfAddressText = CreateHintText(Localization2.UiStrings.GhV());
            _wpfPhoneText = CreateHintText(Localization2.UiStrings.Ghv());
            _wpfEmailText = CreateHintText(Localization2.UiStrings.GhW());
            _wpfCurrencyText = CreateHintText(Localization2.UiStrings.Ghw());

            // Row order here fixes the on-screen order: company, activity, address, phone, email,
            // currency.
            panel.Children.Add(CreateFieldRow(Localization2.UiStrings.aNK(), _wpfCompanyText));
            panel.Children.Add(CreateFieldRow(Localization2.UiStrings.GGp(), _wpfActivityText));
            panel.Children.Add(CreateFieldRow(Localization2.UiStrings.GhX(), _wpfAddressText));
            panel.Children.Add(CreateFieldRow(Localization2.UiStrings.atL(), _wpfPhoneText));
            panel.Children.Add(CreateFieldRow(Localization2.UiStrings.Ghx(), _wpfEmailText));
            panel.Children.Add(CreateFieldRow(Localization2.UiStrings.fWL(), _wpfCurrencyText));
            return panel;
        }

        /// <summary>
        /// Builds the clock card body: a title row, a divider, then the date and the large time
        /// text. RefreshGreetingAndClock later writes into _wpfDateText and _wpfTimeText.
        /// </summary>
        private System.Windows.Controls.StackPanel BuildClockPanel()
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            var clockTitle = CreateInfoRow(Localization2.UiStrings.GGs(), Localization2.UiStrings.GhY());
            // In WPF, alignment follows flow direction, so Left inside this right-to-left panel
            // places the title at the panel's right edge.
            clockTitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.Children.Add(clockTitle);
            panel.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Height = 1,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                Margin = new System.Windows.Thickness(0, 7, 0, 8)
            });

            // Starts with the empty marker string; RefreshGreetingAndClock replaces it with the
            // WinForms date label text.
            _wpfDateText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.EmptyMarker(),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)),
                FontFamily = GetFontFamily(),
                FontSize = 12.2,
                FontWeight = System.Windows.FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new System.Windows.Thickness(0, 5, 0, 8)
            };
            panel.Children.Add(_wpfDateText);

            // Forced left-to-right so the time string is not laid out in the right-to-left order
            // inherited from the panel.
            _wpfTimeText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.GhG(),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)),
                FontFamily = GetFontFamily(),
                FontSize = 32,
                FontWeight = System.Windows.FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 6),
                FlowDirection = System.Windows.FlowDirection.LeftToRight
            };
            panel.Children.Add(_wpfTimeText);

            return panel;
        }

        /// <summary>
        /// Builds the notifications card as a three-column grid: icon (Auto), text (star) and open
        /// button (Auto). It has two auto rows, and the second row is used only when
        /// ApplyNotificationLayout moves the button below the text. Texts start at the same
        /// defaults that UpdateNotificationSummary restores when no notification is active.
        /// </summary>
        private System.Windows.Controls.Border BuildNotificationsCard()
        {
            var card = CreateCardBorder(new System.Windows.Thickness(0, 0, 0, 8),
                16, System.Windows.Media.Color.FromRgb(255, 255, 255));
            card.Padding = new System.Windows.Thickness(14, 12, 14, 12);

            var grid = new System.Windows.Controls.Grid
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                MinHeight = 62
            };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });
            _wpfNotificationsGrid = grid;
            // Every size change re-runs the layout choice with the card's actual width, so the
            // narrow/wide switch follows window resizing without any other caller.
            card.SizeChanged += (sender, e) => ApplyNotificationLayout(card.ActualWidth);

            // A fixed 48x48 rounded tile holding one icon-font glyph; it stays in column 0 in both
            // layouts.
            _wpfNotificationIconBox = new System.Windows.Controls.Border
            {
                Width = 48,
                Height = 48,
                CornerRadius = new System.Windows.CornerRadius(13),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(219, 234, 254)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = Localization2.UiStrings.Ghy(),
                    FontFamily = new System.Windows.Media.FontFamily(Localization2.UiStrings.GhT()),
                    FontSize = 22,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            System.Windows.Controls.Grid.SetColumn(_wpfNotificationIconBox, 0);
            grid.Children.Add(_wpfNotificationIconBox);

            // Inner grid: the count sits in column 0 across both rows, the status title in row 0
            // and the details in row 1 of column 1. Its 12-unit side margins keep the text off the
            // icon and the button.
            var textGrid = new System.Windows.Controls.Grid
            {
                Margin = new System.Windows.Thickness(12, 0, 12, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            _wpfNotificationsTextGrid = textGrid;
            textGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            });
            textGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });
            textGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });
            textGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });

            // MinWidth 42 keeps the count column from changing width as the number of digits
            // changes.
            _wpfNotificationCountText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.RP(),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)),
                FontFamily = GetFontFamily(),
                FontSize = 24,
                FontWeight = System.Windows.FontWeights.Bold,
                MinWidth = 42,
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(_wpfNotificationCountText, 0);
            // Spanning both rows centres the count vertically against the two-line title and
            // details block.
            System.Windows.Controls.Grid.SetRowSpan(_wpfNotificationCountText, 2);
            textGrid.Children.Add(_wpfNotificationCountText);

            _wpfNotificationStatusText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.FQk(),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)),
                FontFamily = GetFontFamily(),
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Left,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            System.Windows.Controls.Grid.SetColumn(_wpfNotificationStatusText, 1);
            System.Windows.Controls.Grid.SetRow(_wpfNotificationStatusText, 0);
            textGrid.Children.Add(_wpfNotificationStatusText);

            _wpfNotificationDetailsText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.GhZ(),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                FontFamily = GetFontFamily(),
                FontSize = 11.2,
                TextAlignment = System.Windows.TextAlignment.Left,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 3, 0, 0)
            };
            System.Windows.Controls.Grid.SetColumn(_wpfNotificationDetailsText, 1);
            System.Windows.Controls.Grid.SetRow(_wpfNotificationDetailsText, 1);
            textGrid.Children.Add(_wpfNotificationDetailsText);
            System.Windows.Controls.Grid.SetColumn(textGrid, 1);
            grid.Children.Add(textGrid);

            // Placed in column 2 for the wide layout; ApplyNotificationLayout moves it to a
            // full-width second row when the card is narrow.
            _wpfNotificationOpenButton = new System.Windows.Controls.Button
            {
                Content = Localization2.UiStrings.Ghz(),
                MinWidth = 152,
                Height = 40,
                Padding = new System.Windows.Thickness(16, 0, 16, 0),
                BorderThickness = new System.Windows.Thickness(0),
                Background = FormKit.PrimaryBrush(),
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = GetFontFamily(),
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = CreateTileStyle(11),
                Focusable = false,
                IsTabStop = false,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            _wpfNotificationOpenButton.Click += OnNotificationsClicked;
            System.Windows.Controls.Grid.SetColumn(_wpfNotificationOpenButton, 2);
            grid.Children.Add(_wpfNotificationOpenButton);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Rearranges the notifications card for its width. Below 560 the button moves under the
        /// text and stretches across all three columns; otherwise it sits to the side. For example,
        /// 480 gives narrow: text spans columns 0-1, and the button goes to row 1, column 0, span
        /// 3, with a 10-unit top margin and height 36. Grid minimum height drops to 0. A width of
        /// 600 or exactly 560 gives wide: button at row 0, column 2, height 40, minimum height 62.
        /// </summary>
        private void ApplyNotificationLayout(double width)
        {
            // Does nothing until BuildNotificationsCard has created all three elements, since
            // SizeChanged or an update can fire before then.
            if (_wpfNotificationsGrid == null || _wpfNotificationsTextGrid == null || _wpfNotificationOpenButton == null)
                return;

            // A width of 0, as when the card has not been measured yet, is treated as wide instead
            // of narrow.
            bool narrow = width > 0 && width < 560;
            System.Windows.Controls.Grid.SetColumnSpan(_wpfNotificationsTextGrid, narrow ? 2 : 1);
            System.Windows.Controls.Grid.SetRow(_wpfNotificationOpenButton, narrow ? 1 : 0);
            System.Windows.Controls.Grid.SetColumn(_wpfNotificationOpenButton, narrow ? 0 : 2);
            System.Windows.Controls.Grid.SetColumnSpan(_wpfNotificationOpenButton, narrow ? 3 : 1);
            _wpfNotificationOpenButton.Margin = narrow
                ? new System.Windows.Thickness(0, 10, 0, 0)
                : new System.Windows.Thickness(0);
            _wpfNotificationOpenButton.Height = narrow ? 36 : 40;
            _wpfNotificationsGrid.MinHeight = narrow ? 0 : 62;
        }

        /// <summary>
        /// Shows a notification snapshot in the card, either directly or by queueing on the WPF
        /// dispatcher. It returns without effect if the form is disposed, disposing, or the WPF
        /// content is not ready yet.
        /// </summary>
        public void UpdateNotificationSummary(RalveDor.AppClasses.Notifications.NotificationSnapshot snapshot)
        {
            if (IsDisposed || Disposing || !_wpfWelcomeReady)
                return;

            // A null snapshot is replaced with a newly constructed one so the delegate can read
            // its properties without null checks.
            snapshot = snapshot ?? new RalveDor.AppClasses.Notifications.NotificationSnapshot();
            // Reads the card width when the delegate runs, not when it is queued. With no active
            // notification, all three texts go back to the defaults set in BuildNotificationsCard.
            // A missing card gives width 0, which ApplyNotificationLayout treats as wide.
            System.Action apply = delegate
            {
                double width = _wpfNotificationsCard == null ? 0 : _wpfNotificationsCard.ActualWidth;
                if (_wpfNotificationCountText != null)
                    _wpfNotificationCountText.Text = snapshot.HasActiveNotification ? snapshot.HeaderCountText : Localization2.UiStrings.RP();
                if (_wpfNotificationStatusText != null)
                    _wpfNotificationStatusText.Text = snapshot.HasActiveNotification ? snapshot.CardTitle : Localization2.UiStrings.FQk();
                if (_wpfNotificationDetailsText != null)
                    _wpfNotificationDetailsText.Text = snapshot.HasActiveNotification
                        ? snapshot.CardBody
                        : Localization2.UiStrings.GhZ();
                // Re-applied after the text changes so button placement stays consistent with the
                // current width.
                ApplyNotificationLayout(width);
            };

            // The dispatcher comes from the hosted WPF element. Without a host child, or once the
            // dispatcher has begun shutting down, the update is dropped.
            var dispatcher = _welcomeWpfHost?.Child?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            try
            {
                // Calls from other threads are queued with BeginInvoke and return before the texts
                // change; calls already on the UI thread apply at once.
                if (!dispatcher.CheckAccess())
                    dispatcher.BeginInvoke(apply);
                else
                    apply();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Builds the quick-actions card: the toolbar row, a summary line, then an adaptive grid
        /// that RefreshQuickActions fills. The grid is given ComputeColumnCount as a delegate and
        /// the value 4; UpdateAdaptiveColumns is called again after each refill.
        /// </summary>
        private System.Windows.Controls.Border BuildQuickCard()
        {
            var card = CreateCardBorder(new System.Windows.Thickness(0),
                18, System.Windows.Media.Color.FromRgb(255, 255, 255));
            card.Padding = new System.Windows.Thickness(12);
            _wpfQuickCard = card;
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(BuildQuickButtonsRow());
            _wpfQuickSummaryText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.GIA(),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                FontFamily = GetFontFamily(),
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new System.Windows.Thickness(0, 2, 0, 8)
            };
            panel.Children.Add(_wpfQuickSummaryText);
            _wpfQuickActionsPanel = CreateAdaptiveGrid(ComputeColumnCount, 4);
            panel.Children.Add(_wpfQuickActionsPanel);
            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Builds the clickable setup hint: wrapped text inside a bordered, rounded badge. It
        /// starts collapsed, and a left-button release on it goes to OnCompanySetupHintMouseUp.
        /// </summary>
        private System.Windows.Controls.Border BuildCompanySetupHint()
        {
            var text = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.GIa(),
                FontFamily = GetFontFamily(),
                FontSize = 11.8,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(146, 64, 14))
            };

            var badge = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 251, 235)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 230, 138)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(10, 7, 10, 7),
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Visibility = System.Windows.Visibility.Collapsed,
                Child = text
            };
            badge.MouseLeftButtonUp += OnCompanySetupHintMouseUp;
            return badge;
        }

        /// <summary>
        /// Treats a company value as unset when, after trimming, it is empty, equals the empty
        /// marker, or equals the Xx string exactly (ordinal, case-sensitive). For example, null
        /// becomes "" and returns true; "  " trims to "" and returns true.
        /// </summary>
        private static bool IsPlaceholderValue(string value)
        {
            string display = (value ?? string.Empty).Trim();
            if (display.Length == 0 || display == Localization2.UiStrings.EmptyMarker())
                return true;

            return string.Equals(
                display,
                Localization2.UiStrings.Xx(),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies the WinForms company labels into the WPF card after StripLabelPrefix, shows the
        /// setup hint while the company name is a placeholder, and reloads the logo. It does
        /// nothing until the WPF content is ready.
        /// </summary>
        private void RefreshCompanyInfo()
        {
            if (!_wpfWelcomeReady)
                return;

            try
            {
                string company = StripLabelPrefix(lblInfoCompany?.Text);
                if (_wpfCompanySetupHint != null)
                {
                    _wpfCompanySetupHint.Visibility = IsPlaceholderValue(company)
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                }

                // The company text is written even when it is a placeholder, so the field and the
                // visible hint always agree.
                SetTextIfChanged(_wpfCompanyText, company);
                SetTextIfChanged(_wpfActivityText, StripLabelPrefix(lblInfoActivity?.Text));
                SetTextIfChanged(_wpfAddressText, StripLabelPrefix(lblInfoAddress?.Text));
                SetTextIfChanged(_wpfPhoneText, StripLabelPrefix(lblInfoPhone?.Text));
                SetTextIfChanged(_wpfEmailText, StripLabelPrefix(lblInfoEmail?.Text));
                SetTextIfChanged(_wpfCurrencyText, StripLabelPrefix(lblInfoCurrency?.Text));

                // The logo is applied only when both an image and the image control exist. A
                // failed conversion is swallowed on its own, so the texts written above stay in
                // place.
                Image logo = LoadLogo();
                if (logo != null && _wpfLogoImage != null)
                {
                    try { _wpfLogoImage.Source = ConvertToBitmapSource(logo); } catch (Exception) { }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Copies the current-user label into the WPF text. Only when the label field itself is
        /// null does it fall back to a prefix string followed by ResolveCurrentUserName(). An
        /// existing label with empty text is copied as empty.
        /// </summary>
        private void RefreshWpfCurrentUser()
        {
            if (!_wpfWelcomeReady)
                return;

            try
            {
                SetTextIfChanged(_wpfCurrentUserText,
                    lblCurrentUser?.Text ?? Localization2.UiStrings.Ghd() + ResolveCurrentUserName());
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Copies the greeting, date and time labels into the WPF texts. Each fallback applies only
        /// when its label field is null; the greeting fallback is computed from DateTime.Now at
        /// that moment.
        /// </summary>
        private void RefreshGreetingAndClock()
        {
            if (!_wpfWelcomeReady)
                return;

            try
            {
                SetTextIfChanged(_wpfGreetingText, lblGreeting?.Text ?? GetGreetingText(DateTime.Now));
                SetTextIfChanged(_wpfDateText, lblDate?.Text ?? Localization2.UiStrings.EmptyMarker());
                SetTextIfChanged(_wpfTimeText, lblTime?.Text ?? Localization2.UiStrings.GhG());
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Rebuilds every quick-action button from _currentQuickKeys on each call, never updating
        /// the existing ones. Keys that are null or whitespace are dropped, and keys differing only
        /// in case are merged. For example, {"Sales", "sales", " ", null, "Stock"} yields two
        /// buttons. A null key list yields none and shows the empty-state summary text.
        /// </summary>
        private void RefreshQuickActions()
        {
            if (!_wpfWelcomeReady || _wpfQuickActionsPanel == null)
                return;

            try
            {
                // Cleared first so a repeated call never stacks a second set of buttons.
                _wpfQuickActionsPanel.Children.Clear();
                List<string> actionKeys = _currentQuickKeys == null
                    ? new List<string>()
                    : _currentQuickKeys.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // One glyph lookup is built for the whole filtered list and shared by every
                // CreateQuickButton call.
                var glyphs = BuildGlyphLookup(actionKeys);

                int count = actionKeys.Count;
                for (int i = 0; i < count; i++)
                {
                    string key = actionKeys[i];
                    _wpfQuickActionsPanel.Children.Add(CreateQuickButton(key, glyphs));
                }

                // Run after all buttons are added so the column count is based on the final number
                // of children.
                UpdateAdaptiveColumns(_wpfQuickActionsPanel);
                if (_wpfQuickSummaryText != null)
                    _wpfQuickSummaryText.Text = actionKeys.Count > 0
                        ? Localization2.UiStrings.GIb()
                        : Localization2.UiStrings.GIB();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the quick card's toolbar as a left-to-right grid. An Auto column holds the
        /// customize and keyboard buttons side by side, and a star column holds the section title.
        /// </summary>
        private System.Windows.Controls.Grid BuildQuickButtonsRow()
        {
            var host = new System.Windows.Controls.Grid
            {
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                Margin = new System.Windows.Thickness(0, 0, 0, 0)
            };
            host.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            });
            host.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });

            var toolButtons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Created with empty text and width 104, then given custom content and a NaN width.
            // NaN lets the button size to its glyph and caption, so the 104 does not limit it.
            _wpfQuickCustomizeButton = FormKit.OutlineActionButton(
                string.Empty,
                104,
                false);
            _wpfQuickCustomizeButton.Content = BuildCustomizeButtonContent();
            _wpfQuickCustomizeButton.Width = double.NaN;
            _wpfQuickCustomizeButton.Height = 32;
            _wpfQuickCustomizeButton.Margin = new System.Windows.Thickness(0);
            _wpfQuickCustomizeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _wpfQuickCustomizeButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            FormKit.Tooltip(
                _wpfQuickCustomizeButton,
                Localization2.UiStrings.GIC());
            _wpfQuickCustomizeButton.Click += OnCustomizeQuickActionsClicked;
            toolButtons.Children.Add(_wpfQuickCustomizeButton);

            // Same pattern as the customize button: the 120 width is replaced by NaN, and the
            // 8-unit left margin spaces it from the customize button.
            var toolbarOpenKeyboardButton = FormKit.OutlineActionButton(
                string.Empty,
                120,
                false);
            toolbarOpenKeyboardButton.Content = BuildSecondaryButtonContent();
            toolbarOpenKeyboardButton.Width = double.NaN;
            toolbarOpenKeyboardButton.Height = 32;
            toolbarOpenKeyboardButton.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            toolbarOpenKeyboardButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            toolbarOpenKeyboardButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            FormKit.Tooltip(
                toolbarOpenKeyboardButton,
                Localization2.UiStrings.GIc());
            toolbarOpenKeyboardButton.Click += OnVirtualKeyboardClicked;
            toolButtons.Children.Add(toolbarOpenKeyboardButton);

            System.Windows.Controls.Grid.SetColumn(toolButtons, 0);
            host.Children.Add(toolButtons);

            var label = CreateInfoRow(Localization2.UiStrings.apH(), Localization2.UiStrings.ako());
            System.Windows.Controls.Grid.SetColumn(label, 1);
            host.Children.Add(label);

            return host;
        }

        /// <summary>
        /// Opens the virtual keyboard window, creating it the first time or again after the
        /// previous one has been disposed. A visible window is brought to the front instead of
        /// being shown twice. Any exception is swallowed, so a failed open leaves the form
        /// unchanged.
        /// </summary>
        private void ToggleVirtualKeyboard()
        {
            try
            {
                // A modeless WinForms form shown with Show is disposed when closed, so a closed
                // keyboard is replaced here by a new instance.
                if (_welcomeVirtualKeyboard == null || _welcomeVirtualKeyboard.IsDisposed)
                {
                    _welcomeVirtualKeyboard = new RalveDor.AppForms.Invoice.FrmPosVirtualKeyboard(null, false);
                    _welcomeVirtualKeyboard.StartPosition = FormStartPosition.CenterScreen;
                }

                if (_welcomeVirtualKeyboard.Visible)
                    _welcomeVirtualKeyboard.BringToFront();
                else
                    _welcomeVirtualKeyboard.Show();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Content for the keyboard button: an icon-font glyph and a bold caption in a horizontal
        /// right-to-left stack, so the glyph comes first at the right end.
        /// </summary>
        private System.Windows.Controls.StackPanel BuildSecondaryButtonContent()
        {
            return new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Children = {
                    new System.Windows.Controls.TextBlock { Text = Localization2.UiStrings.ati(), FontFamily = new System.Windows.Media.FontFamily(Localization2.UiStrings.GhT()), FontSize = 13, Foreground = FormKit.PrimaryBrush(), VerticalAlignment = System.Windows.VerticalAlignment.Center },
                    new System.Windows.Controls.TextBlock { Text = Localization2.UiStrings.GID(), FontFamily = GetFontFamily(), FontSize = 11.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = FormKit.TextBrush(), VerticalAlignment = System.Windows.VerticalAlignment.Center }
                }
            };
        }

        /// <summary>
        /// Content for the customize button, with the same layout as the keyboard button. It uses
        /// the glyph that the company card's edit button also shows.
        /// </summary>
        private System.Windows.Controls.StackPanel BuildCustomizeButtonContent()
        {
            return new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Children = {
                    new System.Windows.Controls.TextBlock { Text = Localization2.UiStrings.aPH(), FontFamily = new System.Windows.Media.FontFamily(Localization2.UiStrings.GhT()), FontSize = 13, Foreground = FormKit.PrimaryBrush(), VerticalAlignment = System.Windows.VerticalAlignment.Center },
                    new System.Windows.Controls.TextBlock { Text = Localization2.UiStrings.GId(), FontFamily = GetFontFamily(), FontSize = 11.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = FormKit.TextBrush(), VerticalAlignment = System.Windows.VerticalAlignment.Center }
                }
            };
        }
    }
}
