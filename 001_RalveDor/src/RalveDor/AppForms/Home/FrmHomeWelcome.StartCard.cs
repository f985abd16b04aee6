/*
 * Builds and refreshes the welcome screen's start card: a WPF panel listing setup steps still to
 * do, live sector number tiles and navigation shortcuts. BuildStartCard creates the controls once
 * and keeps them in fields. RefreshStart disables the refresh button, shows placeholder tiles and
 * starts a background task for the snapshot. BuildSnapshot measures the setup steps and loads
 * sector numbers, recording failures as flags and texts on the snapshot. ApplySnapshot and
 * RenderSteps turn a snapshot into titles, step cards, tiles and card visibility. Step dismissals
 * are kept in a session dictionary layered over per-user stored settings, and redraw from the last
 * snapshot without refetching.
 */
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfStackPanel = System.Windows.Controls.StackPanel;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeWelcome : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>كرت بدء العمل WPF — الخطوات + الأرقام الحية.</summary>
        private System.Windows.Controls.Border BuildStartCard()
        {
            // White card with an 8-unit bottom margin; its inner padding is set separately on the
            // next line.
            var card = CreateCardBorder(new Thickness(0, 0, 0, 8), 18, Color.FromRgb(255, 255, 255));
            card.Padding = new Thickness(14, 12, 14, 12);

            var panel = new WpfStackPanel();

            // The header grid is forced left-to-right so column 0 (auto width) puts the refresh
            // button at the left edge, while the star column holds a right-to-left title stack
            // aligned to the right.
            var headerGrid = new System.Windows.Controls.Grid { FlowDirection = System.Windows.FlowDirection.LeftToRight };
            headerGrid.ColumnDefinitions.Add(
                new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(
                new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            // Kept in a field so RefreshStart can disable it while a refresh runs and
            // ApplySnapshot can enable it again.
            _startRefreshButton = CreateOutlineButton(Localization2.UiStrings.GJd(), 118);
            _startRefreshButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _startRefreshButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            FormKit.Tooltip(_startRefreshButton, Localization2.UiStrings.GJE());
            // Both event arguments are ignored; every click goes through RefreshStart and its
            // reentrancy guard.
            _startRefreshButton.Click += (_, __) => RefreshStart();
            System.Windows.Controls.Grid.SetColumn(_startRefreshButton, 0);
            headerGrid.Children.Add(_startRefreshButton);

            var header = new WpfStackPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // Title and subtitle are placeholders here; RenderSteps overwrites both on every
            // render, depending on how many steps remain.
            _startTitleText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.GJe(),
                FontFamily = GetFontFamily(),
                FontSize = 15.5,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)),
                TextAlignment = System.Windows.TextAlignment.Left
            };
            _startSubtitleText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.GJF(),
                FontFamily = GetFontFamily(),
                FontSize = 11.5,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            };
            header.Children.Add(_startTitleText);
            header.Children.Add(_startSubtitleText);
            System.Windows.Controls.Grid.SetColumn(header, 1);
            headerGrid.Children.Add(header);
            panel.Children.Add(headerGrid);

            // Filled only by RenderSteps, which clears it first, so step cards never accumulate
            // across refreshes.
            _startStepsPanel = new WpfStackPanel
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                Margin = new System.Windows.Thickness(0, 10, 0, 0)
            };
            panel.Children.Add(_startStepsPanel);

            // إظهار الخطوات المخفية — يظهر فقط حين يوجد ما هو مخفي.
            _startHiddenStepsButton = CreateOutlineButton(Localization2.UiStrings.GJf(), 170);
            _startHiddenStepsButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _startHiddenStepsButton.Margin = new System.Windows.Thickness(0, 2, 0, 2);
            _startHiddenStepsButton.Visibility = System.Windows.Visibility.Collapsed;
            FormKit.Tooltip(_startHiddenStepsButton, Localization2.UiStrings.GJG());
            // Clears every dismissal through ResetHiddenSteps, which redraws at once from the last
            // snapshot.
            _startHiddenStepsButton.Click += (_, __) => ResetHiddenSteps();
            panel.Children.Add(_startHiddenStepsButton);

            // Tile grid for the live numbers; ShowCalculatingCards and ApplySnapshot clear and
            // refill it on each refresh.
            _startNumbersPanel = CreateAdaptiveGrid((_, __) => 0, 4);
            // The negative side margins offset the 4-unit side margins that the items inside it
            // carry, so the outer items line up with the card padding.
            _startNumbersPanel.Margin = new System.Windows.Thickness(-4, 8, -4, 0);
            panel.Children.Add(_startNumbersPanel);

            // Starts collapsed; RenderNoteText shows it only when the sector snapshot carries note
            // parts.
            _startNumbersNoteText = new System.Windows.Controls.TextBlock
            {
                Text = string.Empty,
                FontFamily = GetFontFamily(),
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                TextAlignment = System.Windows.TextAlignment.Left,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
                Visibility = System.Windows.Visibility.Collapsed
            };
            panel.Children.Add(_startNumbersNoteText);

            _startInvoicesTodayText = new System.Windows.Controls.TextBlock
            {
                Text = string.Empty,
                FontFamily = GetFontFamily(),
                FontSize = 11.5,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
                Visibility = System.Windows.Visibility.Collapsed
            };
            panel.Children.Add(_startInvoicesTodayText);

            // Shortcut buttons use the same -4 outer margin to offset the 4-unit side margins that
            // AddNavButton gives each button.
            var shortcuts = CreateAdaptiveGrid((_, __) => 0, 4);
            shortcuts.Margin = new System.Windows.Thickness(-4, 10, -4, 0);
            // Fetched once and shared by all four AddNavButton calls, so the catalog is read a
            // single time while the card is built.
            var visibleNavKeys = GetVisibleNavNames();
            AddNavButton(shortcuts, Localization2.UiStrings.aQL(), Localization2.UiStrings.GJg(), visibleNavKeys);
            AddNavButton(shortcuts, Localization2.UiStrings.aql(), Localization2.UiStrings.GJH(), visibleNavKeys);
            AddNavButton(shortcuts, Localization2.UiStrings.aqo(), Localization2.UiStrings.GJh(), visibleNavKeys);
            AddNavButton(shortcuts, Localization2.UiStrings.aSG(), Localization2.UiStrings.GJI(), visibleNavKeys);
            // لوحة فارغة من البطاقات المتاحة لا تُعرض أصلاً.
            if (shortcuts.Children.Count > 0)
            {
                // Columns are updated only after all buttons are in, so the layout counts the
                // final number of children.
                UpdateAdaptiveColumns(shortcuts);
                panel.Children.Add(shortcuts);
            }

            card.Child = panel;
            // A non-null _startCard is the readiness test that RefreshStart, ApplySnapshot,
            // RenderSteps and RefreshIfContextChanged all check.
            _startCard = card;
            return card;
        }

        /// <summary>
        /// Adds one primary-styled shortcut button to the target, but only when the key is among
        /// the user's visible navigation names; clicking opens the matching form through
        /// DaqiqNavigationBridge.
        /// </summary>
        private void AddNavButton(System.Windows.Controls.Panel target, string navKey, string caption, HashSet<string> visibleNavKeys)
        {
            // The local copy is what the click lambda captures, so the button opens exactly the
            // key that passed the visibility check.
            string mappedKey = navKey;
            if (!IsNavItemVisible(mappedKey, visibleNavKeys)) return;
            var button = FormKit.ActionButton(caption,
                FormKit.PrimaryBrush(), WpfBrushes.White, 0);
            button.Height = 36;
            button.Margin = new Thickness(4, 0, 4, 6);
            button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            button.FontSize = 12;
            button.FontWeight = System.Windows.FontWeights.Bold;
            button.Click += (_, __) => DaqiqNavigationBridge.OpenKnownForm(this, mappedKey);
            target.Children.Add(button);
        }

        /// <summary>أزرار صغيرة (تحديث، إظهار الخطوات المخفية).</summary>
        private static WpfButton CreateOutlineButton(string text, double width)
        {
            // The width passed in only reaches FormKit; Width is then reset to NaN, which in WPF
            // means the button sizes itself to its content.
            var button = FormKit.OutlineActionButton(text, width, false);
            button.Width = double.NaN;
            button.Height = 30;
            button.Margin = new Thickness(0);
            button.FontSize = 11.5;
            button.FontWeight = System.Windows.FontWeights.Bold;
            return button;
        }

        /// <summary>أسماء التنقل الظاهرة للمستخدم؛ عند الفشل تُعاد مجموعة فارغة.</summary>
        private static HashSet<string> GetVisibleNavNames()
        {
            // OrdinalIgnoreCase makes the lookup match keys that differ only in letter case.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Null items and blank names are skipped, so an empty or whitespace key can never
                // be matched as visible.
                foreach (var item in DaqiqNavCatalog.GetVisibleItems())
                    if (item != null && !string.IsNullOrWhiteSpace(item.Name))
                        names.Add(item.Name);
            }
            catch (Exception)
            {
                // On any failure a fresh empty set is returned, discarding a partly filled one, so
                // every shortcut and tile link is hidden instead of the card failing.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            return names;
        }

        private static bool IsNavItemVisible(string navKey, HashSet<string> visibleNavKeys)
        {
            // A blank key or a null set counts as hidden. For example, a KPI card with a null
            // TargetNavKey gets a null navKey, so its tile has no link.
            if (string.IsNullOrWhiteSpace(navKey) || visibleNavKeys == null) return false;
            if (visibleNavKeys.Contains(navKey)) return true;
            return false;
        }

        /// <summary>تحديث بطاقة البدء — الأرقام تُحسب في الخلفية.</summary>
        private void RefreshStart()
        {
            // Returns without doing anything while a refresh is already running, before the WPF
            // host is ready, or before the card exists, so repeated clicks and events cannot start
            // overlapping background loads.
            if (!_wpfWelcomeReady || _startCard == null || _startRefreshing) return;
            _startRefreshing = true;
            if (_startRefreshButton != null) _startRefreshButton.IsEnabled = false;
            // Placeholder tiles go in before the background task starts, so the old numbers are
            // never shown next to new steps.
            ShowCalculatingCards();
            // Safe to call on every refresh; HookContextWatch attaches its handlers only once.
            HookContextWatch();

            // ContinueWith without options runs whether the task succeeds or faults, and with
            // TaskScheduler.Default it runs on a thread-pool thread, so ApplySnapshotResult
            // receives the finished task in either state.
            Task.Run(GetSnapshot)
                .ContinueWith(t => ApplySnapshotResult(t), TaskScheduler.Default);
        }

        /// <summary>
        /// يحسب خطوات البدء والأرقام الحية في الخلفية.
        /// كل حالة تعجز فيها عن القياس تُعلن صراحةً.
        /// </summary>
        private WelcomeSnapshot BuildSnapshot()
        {
            // Steps starts as an empty list so RenderSteps can enumerate it even when the method
            // returns early.
            var snapshot = new WelcomeSnapshot { Steps = new List<StepInfo>() };
            // Epoch and fiscal year are captured first, so even an early return records the
            // context that ApplySnapshot stores for RefreshIfContextChanged.
            snapshot.Epoch = DaqiqDatabaseContext.Epoch;
            snapshot.ActiveFiscalYearId = GetActiveFiscalYearId();
            // Without an applied database the snapshot has no steps but NumbersFailed is true,
            // which keeps the card visible with the failure text as its message.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                snapshot.NumbersFailed = true;
                snapshot.NumbersFailureText = Localization2.UiStrings.GJi();
                return snapshot;
            }

            bool hasCompanyIdentity = false;
            bool hasFiscalYear = false;
            bool hasBaseCurrency = false;
            try
            {
                // One status call supplies three steps. If it throws, all three are marked
                // unmeasured, so they drop out of the count and trigger the could-not-measure
                // wording.
                DaqiqFirstRunStatus status = DaqiqFirstRunService.GetStatus();
                hasCompanyIdentity = status.HasCompanyIdentity;
                hasFiscalYear = status.HasFiscalYear;
                hasBaseCurrency = status.HasBaseCurrency;
                snapshot.SetupMeasured = true;
            }
            catch (Exception) { snapshot.SetupMeasured = false; }

            snapshot.Steps.Add(new StepInfo
            {
                Title = Localization2.UiStrings.GJJ(),
                Hint = Localization2.UiStrings.GJj(),
                Done = hasCompanyIdentity,
                Measured = snapshot.SetupMeasured,
                NavKey = Localization2.UiStrings.aNJ(),
                ActionText = Localization2.UiStrings.GJK()
            });
            snapshot.Steps.Add(new StepInfo
            {
                Title = Localization2.UiStrings.GJk(),
                Hint = Localization2.UiStrings.GJL(),
                Done = hasFiscalYear,
                Measured = snapshot.SetupMeasured,
                NavKey = Localization2.UiStrings.aNR(),
                ActionText = Localization2.UiStrings.GJl()
            });
            snapshot.Steps.Add(new StepInfo
            {
                Title = Localization2.UiStrings.GJM(),
                Hint = Localization2.UiStrings.GJm(),
                Done = hasBaseCurrency,
                Measured = snapshot.SetupMeasured,
                NavKey = Localization2.UiStrings.aNs(),
                ActionText = Localization2.UiStrings.GJN()
            });

            // خطوة الأرصدة الافتتاحية — تُقاس بوجود أرصدة أو نشاط فعلي للسنة النشطة.
            bool hasOpeningBalances = false;
            bool openingMeasured = false;
            // The same fiscal year id is reused later for the sector numbers, so a missing year
            // affects both the opening-balance step and the tiles.
            int fyForOpening = snapshot.ActiveFiscalYearId;
            try
            {
                // With no active fiscal year (0 or negative), openingMeasured stays false and the
                // step is left out of the pending count rather than shown as not done.
                if (fyForOpening > 0)
                {
                    // The current cost center from the settings is passed along, and the out value
                    // is discarded.
                    hasOpeningBalances = new OpeningBalanceJournalService()
                        .HasOpeningBalancesOrOperationalActivity(fyForOpening, global::App.AppSettings2.Default.CurrentCostCenterID, out _);
                    openingMeasured = true;
                }
            }
            catch (Exception) { openingMeasured = false; }
            snapshot.Steps.Add(new StepInfo
            {
                Title = Localization2.UiStrings.GJn(),
                Hint = Localization2.UiStrings.GJO(),
                Done = hasOpeningBalances,
                Measured = openingMeasured,
                NavKey = Localization2.UiStrings.anU(),
                ActionText = Localization2.UiStrings.GJo(),
                DismissKey = Localization2.UiStrings.GJP(),
                // لا يُخفي التجاوز الخطوة إلاّ وهي غير مكتملة فعلاً.
                Dismissed = openingMeasured && !hasOpeningBalances && IsStepHiddenInSettings(Localization2.UiStrings.GJP())
            });

            // Stays false when the check throws, so only an explicit grant lets the numbers load.
            bool financialTotalsAllowed = false;
            try
            {
                financialTotalsAllowed = DaqiqCompanyFinancialPrivacyService.CanViewCompanyFinancialTotals(GetCurrentUserId());
            }
            catch (Exception)
            {
                // An exception only marks the permission as unknown. An explicit denial sets no
                // flag, so GetEmptyStateMessage later returns null and the tile area stays empty
                // with no message.
                snapshot.PermissionUnknown = true;
            }
            // Both unknown and denied permission stop here, before any fiscal-year or sector work.
            if (snapshot.PermissionUnknown || !financialTotalsAllowed) return snapshot;
            if (fyForOpening <= 0)
            {
                // NoActiveFiscalYear is reached only after the permission check passes, so its
                // message never hides a permission problem.
                snapshot.NoActiveFiscalYear = true;
                return snapshot;
            }

            // ── أرقام قطاع العمل النشط ──
            try
            {
                HomeSectorSnapshot sector = HomeSectorKpiService.LoadSnapshot(
                    DaqiqBusinessTypeService.Current, fyForOpening, false);
                // A null sector result is treated as a failure with its own text, distinct from an
                // exception.
                if (sector == null)
                {
                    snapshot.NumbersFailed = true;
                    snapshot.NumbersFailureText = Localization2.UiStrings.GJp();
                    return snapshot;
                }
                snapshot.SectorNumbers = sector;
                snapshot.NumbersAvailable = true;
                // The balance flags and the fiscal year the numbers belong to are copied from the
                // sector result.
                snapshot.BalancesUnavailable = sector.BalancesUnavailable;
                snapshot.BalancesReason = sector.BalancesReason;
                snapshot.NumbersFiscalYearId = sector.NumbersFiscalYearId;
                snapshot.NumbersFiscalYearName = sector.NumbersFiscalYearName;
            }
            catch (Exception ex)
            {
                // BuildErrorMessage also writes the exception to the log; its text becomes the
                // message shown in the tile area.
                snapshot.NumbersFailed = true;
                snapshot.NumbersFailureText = BuildErrorMessage(ex);
            }

            return snapshot;
        }

        /// <summary>يطبّق لقطة خطوات البدء على الواجهة.</summary>
        private void ApplySnapshot(WelcomeSnapshot snapshot)
        {
            // Touches WPF controls, so it must run on the UI thread. It returns without effect
            // once the form is closing or the card was never built.
            if (IsDisposed || Disposing || !_wpfWelcomeReady || _startCard == null) return;
            if (_startRefreshButton != null) _startRefreshButton.IsEnabled = true;
            // A null snapshot is replaced by an empty one, which renders with no steps and no
            // message.
            if (snapshot == null) snapshot = new WelcomeSnapshot { Steps = new List<StepInfo>() };
            _startNumbersPanel.Children.Clear();
            // These two values are what RefreshIfContextChanged compares against to decide whether
            // a new refresh is needed.
            _startContextFiscalYearId = snapshot.ActiveFiscalYearId;
            _startContextEpoch = snapshot.Epoch;
            // Kept so SetStepHidden and ResetHiddenSteps can redraw the steps without another
            // background load.
            _lastStartSnapshot = snapshot;
            RenderSteps(snapshot);

            if (snapshot.NumbersAvailable && snapshot.SectorNumbers != null)
            {
                var visibleNavKeys = GetVisibleNavNames();
                foreach (HomeSectorKpiItem card in snapshot.SectorNumbers.Cards)
                {
                    Color iconColor, iconBack;
                    GetToneColors(card.Tone, out iconColor, out iconBack);
                    // A tile links to its target only when that navigation item is visible to the
                    // user; otherwise it is shown without a link.
                    string navKey = IsNavItemVisible(card.TargetNavKey, visibleNavKeys) ? card.TargetNavKey : null;
                    _startNumbersPanel.Children.Add(
                        BuildStatTile(card.Caption, card.ValueText, iconColor, iconBack, card.SubText, navKey));
                }
            }
            else
            {
                // Message precedence comes from GetEmptyStateMessage: permission unknown, then no
                // fiscal year, then numbers failed. Null, as with a plain denial, adds no text.
                string failureText = GetEmptyStateMessage(snapshot);
                if (failureText != null)
                    _startNumbersPanel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = failureText,
                        FontFamily = GetFontFamily(),
                        FontSize = 11.5,
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9)),
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        TextAlignment = System.Windows.TextAlignment.Left,
                        Margin = new System.Windows.Thickness(4, 0, 4, 0)
                    });
            }
            UpdateAdaptiveColumns(_startNumbersPanel);

            RenderNoteText(snapshot);
        }

        /// <summary>
        /// يبني خطوات البدء من اللقطة ويحدّث العنوان وزر «إظهار الخطوات المخفية».
        /// </summary>
        private void RenderSteps(WelcomeSnapshot snapshot)
        {
            // Redraw is skipped until the card and steps panel exist.
            if (snapshot == null || _startStepsPanel == null || _startCard == null) return;
            _startStepsPanel.Children.Clear();

            // خطوات غير مقاسة لا تدخل العدّ.
            var measured = snapshot.Steps.Where(step => step.Measured).ToList();
            // True when a step could not be measured, as ModernHomeSurface's `unmeasured`: it adds
            // the subtitle note and, with nothing pending, shows the could-not-measure title.
            bool pendingDismissable = snapshot.Steps.Any(step => !step.Measured);
            // Pending means measured, not done and not dismissed. For example, with setup
            // measured, company and currency done, fiscal year missing and the opening step
            // unmeasured, three steps are measured, one is pending, and pendingDismissable is
            // true.
            var pending = measured.Where(step => !step.Done && !IsStepDismissed(step)).ToList();
            // Counts the measured steps that are dismissed and not done, so a finished setup
            // leaves none and the card can collapse.
            int hiddenSteps = measured.Count(IsHiddenPendingStep);

            if (pending.Count > 0)
            {
                // The pending count is placed between two localized fragments, such as 1 in the
                // example above.
                _startTitleText.Text = Localization2.UiStrings.GJQ() + pending.Count.ToString() + Localization2.UiStrings.GJq();
                _startSubtitleText.Text = Localization2.UiStrings.GJR() + (pendingDismissable ? Localization2.UiStrings.GJr() : string.Empty);
                // Visible navigation names are read again so each step card can decide whether to
                // offer its action link.
                var visibleNavKeys = GetVisibleNavNames();
                foreach (StepInfo step in pending)
                    _startStepsPanel.Children.Add(BuildWelcomeStepCard(step, visibleNavKeys));
            }
            else if (pendingDismissable)
            {
                _startTitleText.Text = Localization2.UiStrings.GJS();
                _startSubtitleText.Text = Localization2.UiStrings.GJs();
            }
            else if (hiddenSteps > 0)
            {
                bool hasNumbers = snapshot.NumbersAvailable;
                // The section title comes from the snapshot when numbers exist; otherwise the
                // service supplies the title for the current business type.
                string numbersTitle = snapshot.SectorNumbers?.SectionTitle
                    ?? HomeSectorKpiService.GetSectionTitle(DaqiqBusinessTypeService.Current);
                _startTitleText.Text = hasNumbers
                    ? numbersTitle
                    : Localization2.UiStrings.GJT();
                _startSubtitleText.Text = hasNumbers
                    ? Localization2.UiStrings.GJU()
                    : Localization2.UiStrings.GJt();
            }
            else
            {
                // إعداد البدء مكتمل: العنوان للوحة الأرقام نفسها.
                string dashTitle = snapshot.SectorNumbers?.SectionTitle
                    ?? HomeSectorKpiService.GetSectionTitle(DaqiqBusinessTypeService.Current);
                _startTitleText.Text = dashTitle;
                _startSubtitleText.Text = Localization2.UiStrings.GJu();
            }

            if (_startHiddenStepsButton != null)
            {
                // The count appears in the label only when more than one step is hidden; exactly
                // one uses the plain label the button was built with.
                _startHiddenStepsButton.Content = hiddenSteps > 1
                    ? Localization2.UiStrings.GJV() + hiddenSteps.ToString() + Localization2.UiStrings.EU()
                    : Localization2.UiStrings.GJf();
                _startHiddenStepsButton.Visibility = hiddenSteps > 0
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }

            // يبقى الكرت ظاهراً طالما توجد خطوة متبقية أو حالة رقمية يجب إعلانها.
            bool hasNonCompleteState = snapshot.NumbersAvailable || snapshot.NumbersFailed ||
                snapshot.NoActiveFiscalYear || snapshot.PermissionUnknown || pendingDismissable ||
                hiddenSteps > 0;
            // The card collapses only when nothing is pending and no flag is set. For example,
            // with all steps done and financial totals explicitly denied, every flag is false, so
            // the card is hidden.
            _startCard.Visibility = pending.Count == 0 && !hasNonCompleteState ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Builds the stored-setting key from the dismiss key and the number passed as
        /// defaultValue, which callers give as the user id, so dismissals are kept per user.
        /// Invariant culture keeps the digits the same under any UI culture.
        /// </summary>
        private static string BuildSettingKey(string value, int defaultValue)
        {
            return Localization2.UiStrings.GJv() + value + Localization2.UiStrings.GJW() + defaultValue.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.ayW();
        }

        /// <summary>معرّف المستخدم الحالي من الإعدادات، أو 0 عند تعذّر قراءتها.</summary>
        private static int GetCurrentUserId()
        {
            // Only configuration errors are caught, and they map to 0, so every such session
            // shares the same setting key.
            try { return global::App.AppSettings2.Default.CurrentUserID; }
            catch (ConfigurationErrorsException) { return 0; }
        }

        /// <summary>هل خُزّن تجاوز هذا المفتاح في إعداد الواجهة؟</summary>
        private static bool IsStepHiddenInSettings(string dismissKey)
        {
            if (string.IsNullOrWhiteSpace(dismissKey)) return false;
            // A null stored value becomes empty and is trimmed, then compared case-insensitively
            // with the same value SetStepHidden writes for hidden.
            string value = (DaqiqSettingsService.GetString(BuildSettingKey(dismissKey, GetCurrentUserId()), Localization2.UiStrings.Eiz()) ?? string.Empty).Trim();
            return string.Equals(value, Localization2.UiStrings.GJw(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// تجاوز الجلسة يسبق التجاوز المخزَّن في اللقطة.
        /// </summary>
        private bool IsStepDismissed(StepInfo step)
        {
            // Steps without a DismissKey can never be dismissed.
            if (step == null || string.IsNullOrWhiteSpace(step.DismissKey)) return false;
            bool hiddenOverride;
            // A session override wins even when false, so after a reset a step shows again even
            // though the value stored in the snapshot still says hidden.
            if (_startStepHiddenOverrides.TryGetValue(step.DismissKey, out hiddenOverride)) return hiddenOverride;
            return step.Dismissed;
        }

        /// <summary>«إظهار الخطوات المخفية»: يسترجع كل التجاوزات.</summary>
        private void ResetHiddenSteps()
        {
            // Works from the last rendered snapshot; before the first render there is nothing to
            // reset.
            WelcomeSnapshot snapshot = _lastStartSnapshot;
            if (snapshot == null || snapshot.Steps == null) return;
            // The list is materialized first because SetStepHidden changes the overrides that
            // IsStepDismissed reads while filtering.
            foreach (StepInfo step in snapshot.Steps.Where(s => IsStepDismissed(s)).ToList())
                SetStepHidden(step.DismissKey, false); // يعيد رسم اللوحة فوراً + حفظ في الإعداد
        }

        private void SetStepHidden(string dismissKey, bool hidden)
        {
            if (string.IsNullOrWhiteSpace(dismissKey)) return;
            // The override is recorded before the redraw so RenderSteps sees the new state at
            // once.
            _startStepHiddenOverrides[dismissKey] = hidden;
            // إعادة رسم فورية من اللقطة ثم حفظ التجاوز في إعداد الواجهة ليستمر بين الجلسات.
            if (_lastStartSnapshot != null) RenderSteps(_lastStartSnapshot);
            // The setting key uses the user id from the application settings, while the save call
            // below passes Auth.CurrentUser's id as its user argument.
            int userId = GetCurrentUserId();
            string key = BuildSettingKey(dismissKey, userId);
            string value = hidden ? Localization2.UiStrings.GJw() : Localization2.UiStrings.Eiz();
            string reason = hidden ? Localization2.UiStrings.GJx() : Localization2.UiStrings.GJX();
            // The save runs in the background. A failure is shown on the UI thread through
            // BeginInvoke only while the form still has a handle, and the redraw already done is
            // left as it is.
            Task.Run(() => DaqiqSettingsService.Set(key, value, Auth.CurrentUser?.UserID ?? 0, reason))
                .ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        Exception error = t.Exception.GetBaseException();
                        if (!IsDisposed && IsHandleCreated)
                            BeginInvoke(new Action(() => ShowError(error, true)));
                    }
                }, TaskScheduler.Default);
        }

        /// <summary>يسجّل الخطأ ثم يعرض رسالة واضحة للمستخدم.</summary>
        private void ShowError(Exception ex, bool noLogReference)
        {
            // The error is logged first, even when the form is already closing; the dialog is
            // skipped in that case.
            DaqiqErrorHandling.TryLogException(
                ex,
                DaqiqErrorCategory.Database,
                "شاشة الترحيب — أرقام البدء",
                "AppForms/Home/FrmHomeWelcome.cs",
                null,
                Localization2.UiStrings.GJy(),
                null,
                null,
                null,
                DaqiqErrorSeverity.Error);
            if (IsDisposed || Disposing) return;
            // noLogReference picks which of two localized explanation texts the dialog shows.
            DaqiqDialogs.ErrorFromException(
                this,
                Localization2.UiStrings.GJT(),
                noLogReference
                    ? Localization2.UiStrings.GJz()
                    : Localization2.UiStrings.GJZ(),
                whatToDo: Localization2.UiStrings.GjA(),
                exception: ex);
        }

        /// <summary>
        /// Maps the snapshot's failure flags to one message in a fixed order, with a default text
        /// when the failure text is blank. Null means no message.
        /// </summary>
        private static string GetEmptyStateMessage(WelcomeSnapshot snapshot)
        {
            if (snapshot == null) return null;
            if (snapshot.PermissionUnknown) return Localization2.UiStrings.Gja();
            if (snapshot.NoActiveFiscalYear) return Localization2.UiStrings.GjB();
            if (snapshot.NumbersFailed)
            {
                return string.IsNullOrWhiteSpace(snapshot.NumbersFailureText)
                    ? Localization2.UiStrings.Gjb()
                    : snapshot.NumbersFailureText;
            }
            return null;
        }

        /// <summary>
        /// يعرض ملاحظة أسفل أرقام البدء؛ الأجزاء الفارغة تُسقط.
        /// </summary>
        private void RenderNoteText(WelcomeSnapshot snapshot)
        {
            if (_startNumbersNoteText == null) return;
            // The note is hidden when numbers are missing or carry no note parts.
            if (snapshot == null || !snapshot.NumbersAvailable || snapshot.SectorNumbers == null
                || snapshot.SectorNumbers.NoteParts == null || snapshot.SectorNumbers.NoteParts.Count == 0)
            { _startNumbersNoteText.Visibility = System.Windows.Visibility.Collapsed; return; }

            // Blank parts are dropped before joining. If every part is blank, the text is empty
            // but the block still becomes visible.
            _startNumbersNoteText.Text = string.Join(Localization2.UiStrings.ArabicWordsSeparator(), snapshot.SectorNumbers.NoteParts
                .Where(p => !string.IsNullOrWhiteSpace(p)).ToArray());
            _startNumbersNoteText.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>يعرض بطاقات «جارٍ الحساب» ريثما تصل الأرقام.</summary>
        private void ShowCalculatingCards()
        {
            if (_startNumbersPanel == null) return;
            _startNumbersPanel.Children.Clear();
            // One gray placeholder tile per card the current business type will show, with no
            // subtext and no link, so the grid keeps its shape while loading.
            foreach (HomeSectorKpiItem card in HomeSectorKpiService.GetCalculatingCards(DaqiqBusinessTypeService.Current))
                _startNumbersPanel.Children.Add(BuildStatTile(
                    card.Caption,
                    Localization2.UiStrings.CjK(),
                    System.Windows.Media.Color.FromRgb(100, 116, 139),
                    System.Windows.Media.Color.FromRgb(241, 245, 249),
                    null,
                    null));
            UpdateAdaptiveColumns(_startNumbersPanel);
            // The note is hidden while loading so an old note never sits under placeholder tiles.
            if (_startNumbersNoteText != null) _startNumbersNoteText.Visibility = System.Windows.Visibility.Collapsed;
        }

        private static int GetActiveFiscalYearId()
        {
            // Only configuration errors are caught. A result of 0 means no active fiscal year to
            // BuildSnapshot and RefreshIfContextChanged.
            try { return global::App.AppSettings2.Default.ActiveFiscalYearID; }
            catch (ConfigurationErrorsException) { return 0; }
        }

        /// <summary>
        /// يسجّل فشل جمع الأرقام ويبني رسالة للمستخدم مع مرجع السجل إن توفّر.
        /// </summary>
        private static string BuildErrorMessage(Exception ex)
        {
            string logReference = string.Empty;
            try
            {
                // Logging is attempted first so its returned reference can be shown to the user; a
                // logging failure is swallowed and the message is built without it.
                logReference = DaqiqErrorHandling.LogException(
                    ex,
                    DaqiqErrorCategory.Database,
                    "شاشة الترحيب — أرقام البدء",
                    "AppForms/Home/FrmHomeWelcome.cs",
                    null,
                    Localization2.UiStrings.Gjc(),
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
            catch (Exception) { }
            // The friendly text for the exception is wrapped between two localized fragments.
            string sessionState = Localization2.UiStrings.GjD() + DaqiqErrorHandling.ToUserFriendlyMessage(
                ex,
                Localization2.UiStrings.Gjd(),
                DaqiqErrorCategory.Database) + Localization2.UiStrings.GjE();
            // The trimmed log reference is appended only when logging returned a non-blank one.
            if (!string.IsNullOrWhiteSpace(logReference))
                return sessionState + Localization2.UiStrings.CKd() + logReference.Trim() + Localization2.UiStrings.EU();
            return sessionState;
        }

        /// <summary>
        /// يعيد قياس كرت البدء حين تتغيّر السنة النشطة أو سياق قاعدة البيانات.
        /// </summary>
        private void HookContextWatch()
        {
            // The flag keeps each handler from being attached twice across repeated refreshes.
            if (_startContextWatchHooked) return;
            _startContextWatchHooked = true;
            Activated += RefreshIfContextChanged;
            VisibleChanged += RefreshIfContextChanged;
        }

        private void RefreshIfContextChanged(object sender, EventArgs args)
        {
            // Context changes are ignored while a refresh is running or the form is hidden.
            if (IsDisposed || Disposing || !_wpfWelcomeReady || _startCard == null || _startRefreshing) return;
            if (!Visible) return;
            // Refreshes only when the active fiscal year or database epoch differs from the last
            // rendered snapshot. For example, if year 5 was rendered and the settings now say 6,
            // activating the form starts a new refresh.
            if (GetActiveFiscalYearId() == _startContextFiscalYearId
                && DaqiqDatabaseContext.Epoch == _startContextEpoch) return;
            RefreshStart();
        }

    }
}
