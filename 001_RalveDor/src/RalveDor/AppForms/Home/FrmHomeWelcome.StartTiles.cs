/*
 * Builds the WPF pieces of the home welcome screen and wires their events, all in right-to-left
 * flow: coloured stat tiles, setup-step cards with action, toolbar and close buttons, and a
 * daily-sales line. Clicks on these pieces are handed on through the WelcomeNavigateRequested,
 * QuickActionRequested and DismissStartTileStepRequested events, or go to local refresh and
 * settings calls. A background task produces a WelcomeSnapshot. ApplySnapshotResult turns a failed
 * or empty result into a failure snapshot and then queues ApplySnapshot onto the WPF host's
 * dispatcher. Small nested types hold greeting styling, layout flags and per-step state.
 */
using RalveDor.AppClasses.Notifications;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeWelcome : XtraForm
    {
        /// <summary>
        /// Greeting text and icon glyph with their colours; these use System.Drawing colours,
        /// unlike the WPF colours used by the tile builders below.
        /// </summary>
        private sealed class GreetingInfo
        {
            public string Text { get; set; }
            public string IconText { get; set; }
            public System.Drawing.Color GreetingColor { get; set; }
            public System.Drawing.Color IconColor { get; set; }
        }
        #region Layout

        /// <summary>
        /// Flags and sizes that describe one arrangement of the home layout.
        /// </summary>
        private sealed class HomeLayoutState
        {
            public bool TwoColumns { get; set; }
            public bool PairSideCards { get; set; }
            public bool Compact { get; set; }
            public bool SlimHero { get; set; }
            public bool HideHeroTitle { get; set; }
            public double SideWidth { get; set; }
            public double Gap { get; set; }
            public double OuterMargin { get; set; }

            /// <summary>
            /// Packs the five flags and the truncated side width into a short string. For example,
            /// TwoColumns, not PairSideCards, Compact, not SlimHero, not HideHeroTitle and a
            /// SideWidth of 312.7 give "2scHT:312". Gap and OuterMargin are not part of it, so
            /// states that differ only in those produce the same signature.
            /// </summary>
            public string Signature
                => (TwoColumns ? "2" : "1")
                   + (PairSideCards ? "p" : "s")
                   + (Compact ? "c" : "n")
                   + (SlimHero ? "h" : "H")
                   + (HideHeroTitle ? "t" : "T")
                   + ":" + ((int)SideWidth);
        }

        /// <summary>
        /// Maps a card tone to a foreground and a background colour through out parameters. Each of
        /// the five named tones has its own pair, and any other value falls through to the default
        /// slate pair, so both outs are always assigned.
        /// </summary>
        private static void GetToneColors(RalveDor.Classes.HomeSectorCardTone tone, out System.Windows.Media.Color foreground, out System.Windows.Media.Color background)
        {
            switch (tone)
            {
                case RalveDor.Classes.HomeSectorCardTone.Emerald:
                    foreground = System.Windows.Media.Color.FromRgb(22, 101, 52);
                    background = System.Windows.Media.Color.FromRgb(220, 252, 231);
                    return;
                case RalveDor.Classes.HomeSectorCardTone.Amber:
                    foreground = System.Windows.Media.Color.FromRgb(146, 64, 14);
                    background = System.Windows.Media.Color.FromRgb(254, 243, 199);
                    return;
                case RalveDor.Classes.HomeSectorCardTone.Blue:
                    foreground = System.Windows.Media.Color.FromRgb(30, 64, 175);
                    background = System.Windows.Media.Color.FromRgb(219, 234, 254);
                    return;
                case RalveDor.Classes.HomeSectorCardTone.Violet:
                    foreground = System.Windows.Media.Color.FromRgb(88, 28, 135);
                    background = System.Windows.Media.Color.FromRgb(243, 232, 255);
                    return;
                case RalveDor.Classes.HomeSectorCardTone.Danger:
                    foreground = System.Windows.Media.Color.FromRgb(185, 28, 28);
                    background = System.Windows.Media.Color.FromRgb(254, 226, 226);
                    return;
                default:
                    foreground = System.Windows.Media.Color.FromRgb(100, 116, 139);
                    background = System.Windows.Media.Color.FromRgb(241, 245, 249);
                    return;
            }
        }

        /// <summary>
        /// Builds a rounded tile holding a small caption, a large bold value and an optional hint,
        /// all in the given foreground on the given background. A null value is shown as empty
        /// text. The hint row is added only when the hint is not blank.
        /// </summary>
        private System.Windows.Controls.Border BuildStatTile(
            string caption,
            string value,
            System.Windows.Media.Color foreground,
            System.Windows.Media.Color background,
            string? hint = null,
            string? navKey = null)
        {
            var panel = new System.Windows.Controls.StackPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = caption,
                FontFamily = GetFontFamily(),
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(foreground),
                TextAlignment = System.Windows.TextAlignment.Left
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = value ?? string.Empty,
                FontFamily = GetFontFamily(),
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(foreground),
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });
            if (!string.IsNullOrWhiteSpace(hint))
            {
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = hint,
                    FontFamily = GetFontFamily(),
                    FontSize = 10.5,
                    Foreground = new System.Windows.Media.SolidColorBrush(foreground),
                    Opacity = 0.85,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    TextAlignment = System.Windows.TextAlignment.Left,
                    Margin = new System.Windows.Thickness(0, 2, 0, 0)
                });
            }

            var card = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(background),
                CornerRadius = new System.Windows.CornerRadius(12),
                Padding = new System.Windows.Thickness(14, 8, 14, 8),
                Margin = new System.Windows.Thickness(4, 0, 4, 6),
                Child = panel
            };
            // A tile becomes clickable only when it has a non-blank key. The click raises
            // WelcomeNavigateRequested with that key, and does nothing if no handler is attached.
            if (!string.IsNullOrWhiteSpace(navKey))
            {
                card.Cursor = System.Windows.Input.Cursors.Hand;
                card.MouseLeftButtonUp += (_, __) => WelcomeNavigateRequested?.Invoke(navKey!);
            }
            return card;
        }

        /// <summary>
        /// Shows today's sales count from a notification snapshot. If the text block hasn't been
        /// built yet or the snapshot is null, it returns without touching visibility.
        /// </summary>
        private void UpdateStartInvoicesText(RalveDor.AppClasses.Notifications.NotificationSnapshot snapshot)
        {
            if (_startInvoicesTodayText == null || snapshot == null)
            {
                return;
            }
            // تعداد فروش امروز فقط مفهوم بازرگانی دارد.
            if (RalveDor.Classes.HomeSectorKpiService.ResolveMode(RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.Current)
                != RalveDor.Classes.HomeSectorMode.DailyOperations)
            {
                _startInvoicesTodayText.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Null items are skipped, and the key match ignores case. The first matching item
            // wins.
            var item = snapshot.Items.FirstOrDefault(i =>
                i != null && string.Equals(i.Key, RalveDor.AppClasses.Notifications.StartWizardNotificationProvider.ItemKey,
                    StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                _startInvoicesTodayText.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // A negative count is clamped, so a count of -3 is shown as 0.
            _startInvoicesTodayText.Text = "فروش امروز: " + Math.Max(0, item.Count).ToString();
            _startInvoicesTodayText.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Shared WPF font family, created once from the UI kit's default family name.
        /// </summary>
        private static readonly System.Windows.Media.FontFamily WpfUiFontShared = new(RalveDor.AppForms.WpfNative.WpfUiKit.Fonts.DefaultFontFamily);


        /// <summary>
        /// Builds an amber card for one setup step. Its five grid columns hold the icon, the
        /// stretching title and hint, the navigation button, the toolbar button and the close
        /// button. The Auto columns take no width when they have no child, so the text column gets
        /// the remaining space.
        /// </summary>
        private System.Windows.Controls.Border BuildWelcomeStepCard(StepInfo step, HashSet<string> visibleNavKeys)
        {
            var grid = new System.Windows.Controls.Grid { FlowDirection = System.Windows.FlowDirection.RightToLeft };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var icon = new System.Windows.Controls.TextBlock
            {
                Text = "•",
                FontFamily = new System.Windows.Media.FontFamily(RalveDor.AppForms.WpfNative.WpfUiIcons.FluentSystem),
                FontSize = 15,
                Width = 26,
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6))
            };
            System.Windows.Controls.Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var textStack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(6, 0, 6, 0) };
            textStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = step.Title,
                FontFamily = GetFontFamily(),
                FontSize = 12.8,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)),
                TextAlignment = System.Windows.TextAlignment.Left
            });
            textStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = step.Hint,
                FontFamily = GetFontFamily(),
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Left
            });
            System.Windows.Controls.Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // The navigation button appears only when IsNavItemVisible accepts the step's key
            // against the given set. Otherwise the card shows text with no way to open the target.
            if (IsNavItemVisible(step.NavKey, visibleNavKeys))
            {
                var action = CreateOutlineButton(step.ActionText, StartNumberChipMinWidth);
                action.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                // The key is copied into a local, so the click handler keeps the value it had when
                // the card was built.
                var navKey = step.NavKey;
                action.Click += (_, __) => WelcomeNavigateRequested?.Invoke(navKey);
                System.Windows.Controls.Grid.SetColumn(action, 2);
                grid.Children.Add(action);
            }

            // Only the toolbar step gets this extra "show" button. It leads to the confirm dialog
            // in OnConfirmOpeningBalancesClicked, not to navigation.
            if (string.Equals(step.DismissKey, RalveDor.Classes.StartTileCatalog.DismissToolbarKey, StringComparison.OrdinalIgnoreCase))
            {
                var toolbarAction = CreateOutlineButton("نمایش", QuickTileMinWidthCompact);
                toolbarAction.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                toolbarAction.Margin = new System.Windows.Thickness(6, 0, 0, 0);
                FormKit.Tooltip(toolbarAction, "اجرای دکمه پخش صوت، مبدل، تغییر چیدمان‌ها و تابع در نوار بالای برنامه؛ همان فرمان‌ها را تنها یکبار پس از ورود با جادوگر شروع اجرا کنید");
                toolbarAction.Click += OnConfirmOpeningBalancesClicked;
                System.Windows.Controls.Grid.SetColumn(toolbarAction, 3);
                grid.Children.Add(toolbarAction);
            }

            // Any step with a non-blank DismissKey gets a close button, including the toolbar step
            // above. The click only raises DismissStartTileStepRequested with the key; hiding the
            // step is up to the handler.
            if (!string.IsNullOrWhiteSpace(step.DismissKey))
            {
                var dismissKey = step.DismissKey;
                var dismiss = CreateOutlineButton("بستن", 64);
                dismiss.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                dismiss.Margin = new System.Windows.Thickness(6, 0, 0, 0);
                FormKit.Tooltip(dismiss, "پنهان‌سازی دائمی این مورد در پیشنهادهای بعدی راه‌اندازی هوشمند؛ بعداً در تنظیمات خانه می‌توانید دوباره فعالش کنید");
                dismiss.Click += (_, __) => DismissStartTileStepRequested?.Invoke(dismissKey);
                System.Windows.Controls.Grid.SetColumn(dismiss, 4);
                grid.Children.Add(dismiss);
            }

            return new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 251, 235)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 230, 138)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(10),
                Padding = new System.Windows.Thickness(10, 8, 10, 8),
                Margin = new System.Windows.Thickness(0, 0, 0, 6),
                Child = grid
            };
        }

        #endregion

        /// <summary>
        /// Both this handler and the mouse-move handler call RestoreCursor, so the cursor is reset
        /// when the view loads and again on every mouse move.
        /// </summary>
        private void RestoreCursorOnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            RestoreCursor();
        }

        private void RestoreCursorOnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            RestoreCursor();
        }

        /// <summary>
        /// Each size change of the WPF content triggers a full RefreshLayout.
        /// </summary>
        private void HandleSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            RefreshLayout();
        }

        /// <summary>
        /// Raises QuickActionRequested with the same key as OnCompanySetupHintMouseUp, so the
        /// button and the hint text lead to the same action.
        /// </summary>
        private void OnEditCompanyClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            QuickActionRequested?.Invoke(Localization2.UiStrings.aNJ());
        }

        /// <summary>
        /// The per-column width passed on is the compact or normal minimum tile width plus 8,
        /// chosen by _wpfCompactDensity. The other argument, 198, is passed through unchanged.
        /// </summary>
        private int ComputeColumnCount(double width, int maxColumns)
        {
            return CalculateColumnCount(width, maxColumns, (_wpfCompactDensity ? QuickTileMinWidthCompact : QuickTileMinWidth) + 8, 198);
        }

        private void OnCompanySetupHintMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            QuickActionRequested?.Invoke(Localization2.UiStrings.aNJ());
        }

        private void OnCustomizeQuickActionsClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            PickQuickActions();
        }

        private void OnVirtualKeyboardClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            ToggleVirtualKeyboard();
        }

        /// <summary>
        /// Takes the action key from the clicked button's Tag. A missing or blank Tag raises
        /// nothing.
        /// </summary>
        private void OnTaggedButtonClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var key = Convert.ToString(((System.Windows.Controls.Button)sender).Tag);
            if (!string.IsNullOrWhiteSpace(key))
            {
                QuickActionRequested?.Invoke(key);
            }
        }

        private void OnClockTimerTick(object sender, EventArgs e)
        {
            RefreshClock();
        }

        /// <summary>
        /// Stops and disposes the clock timer so its ticks stop after disposal. It also detaches
        /// from the static CompanyInfoSaved event, which would otherwise keep a reference to this
        /// disposed form and keep calling into it.
        /// </summary>
        private void OnFormDisposed(object sender, EventArgs e)
        {
            _timer.Stop();
            _timer.Dispose();
            FrmComInFo.CompanyInfoSaved -= OnCompanyInfoSaved;
        }

        private void OnRefreshStartClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            RefreshStart();
        }

        /// <summary>
        /// Despite its name, this handler calls ResetHiddenSteps and does not open any notification
        /// view.
        /// </summary>
        private void OnNotificationsClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            ResetHiddenSteps();
        }

        /// <summary>
        /// Thin wrapper over BuildSnapshot whose result is handled by ApplySnapshotResult.
        /// </summary>
        private WelcomeSnapshot GetSnapshot()
        {
            return BuildSnapshot();
        }

        /// <summary>
        /// Runs when the snapshot task finishes. It clears _startRefreshing first, so a later
        /// refresh can start even when this result is dropped.
        /// </summary>
        private void ApplySnapshotResult(Task<WelcomeSnapshot> task)
        {
            _startRefreshing = false;
            WelcomeSnapshot snapshot;
            // Status is checked before Result because reading Result on a faulted task throws. A
            // faulted or cancelled task, or a null result, becomes an empty-step snapshot marked
            // NumbersFailed with a failure text.
            if (task.Status != TaskStatus.RanToCompletion || task.Result == null)
            {
                snapshot = new WelcomeSnapshot
                {
                    Steps = new List<StepInfo>(),
                    NumbersFailed = true,
                    NumbersFailureText = Localization2.UiStrings.GjI()
                };
            }
            else
            {
                snapshot = task.Result;
            }

            // If the WPF host has no child, or its dispatcher has begun or finished shutting down,
            // the snapshot is discarded.
            var root = _welcomeWpfHost?.Child;
            if (root == null)
            {
                return;
            }
            var dispatcher = root.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }
            try
            {
                // The snapshot is queued onto the UI thread instead of applied directly, since the
                // task may finish on another thread. InvalidOperationException from BeginInvoke is
                // swallowed, and the snapshot is then lost.
                dispatcher.BeginInvoke(new Action(() => ApplySnapshot(snapshot)));
            }
            catch (InvalidOperationException)
            {
            }
        }

        private bool IsStepShown(StepInfo step)
        {
            return !IsStepDismissed(step);
        }

        /// <summary>
        /// True only for a step that was measured, is not done and has been dismissed. For example,
        /// Measured = true, Done = false and dismissed gives true, while Done = true gives false
        /// whether or not it was dismissed.
        /// </summary>
        private bool IsHiddenPendingStep(StepInfo step)
        {
            return step.Measured && !step.Done && IsStepDismissed(step);
        }

        /// <summary>
        /// Only a Yes answer writes the setting, stored with the current user id, and then runs
        /// RefreshStart. No leaves everything as it was.
        /// </summary>
        private void OnConfirmOpeningBalancesClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (MessageBox.Show(Localization2.UiStrings.Gji(), Localization2.UiStrings.GjJ(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                DaqiqSettingsService.Set(Localization2.UiStrings.bBN(), Localization2.UiStrings.BIx(), GetCurrentUserId(), Localization2.UiStrings.Gjj());
                RefreshStart();
            }
        }

        /// <summary>
        /// One setup step as shown on a step card. NavKey drives the navigation button, DismissKey
        /// drives the close and toolbar buttons, and Measured with Done tell whether the step was
        /// checked and whether it is finished.
        /// </summary>
        private sealed class StepInfo
        {
            public string Title { get; set; }
            public string Hint { get; set; }
            public bool Done { get; set; }
            public bool Measured { get; set; }
            public string NavKey { get; set; }
            public string ActionText { get; set; }
            public string DismissKey { get; set; }
            public bool Dismissed { get; set; }
        }

        /// <summary>
        /// Everything one refresh collected for the welcome screen: the step list, flags for
        /// unavailable or failed figures, the sales, expense, cash and receivable totals, sector
        /// figures and fiscal-year ids. A failed refresh carries only an empty step list,
        /// NumbersFailed and a failure text.
        /// </summary>
        private sealed class WelcomeSnapshot
        {
            public List<StepInfo> Steps { get; set; }
            public bool SetupMeasured { get; set; }
            public bool NumbersAvailable { get; set; }
            public bool NumbersFailed { get; set; }
            public string NumbersFailureText { get; set; }
            public bool PermissionUnknown { get; set; }
            public bool NoActiveFiscalYear { get; set; }
            public bool BalancesUnavailable { get; set; }
            public string BalancesReason { get; set; }
            public decimal Sales { get; set; }
            public decimal Expenses { get; set; }
            public decimal Cash { get; set; }
            public decimal Receivables { get; set; }
            public RalveDor.Classes.HomeSectorSnapshot SectorNumbers { get; set; }
            public int NumbersFiscalYearId { get; set; }
            public string NumbersFiscalYearName { get; set; }
            public int ActiveFiscalYearId { get; set; }
            public long Epoch { get; set; }
        }
    }

}
