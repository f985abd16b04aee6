/*
 * Builds and lays out the WPF welcome screen that this form hosts through an ElementHost, and
 * handles its quick-action keys, wheel paging and close behaviour. InitializeWelcomeHost creates
 * the visual tree once through CreateRootScroll and CreateHeroCard, hides the WinForms panelMain,
 * then runs the refresh methods. It puts panelMain back if any step throws. ComputeLayoutMetrics
 * turns the viewport size into a HomeLayoutState. ApplyLayout pushes that state into grid columns,
 * card margins and hero sizing, and RefreshLayout skips it when the state's Signature has not
 * changed. Quick-action tiles use UniformGrids whose column count is recomputed from a resolver
 * kept in each grid's Tag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.XtraEditors;
using Cursors = System.Windows.Input.Cursors;
using WinFormsCursors = System.Windows.Forms.Cursors;
using WpfColor = System.Windows.Media.Color;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeWelcome : XtraForm
    {
        /// <summary>
        /// Resolves a tile caption in a fixed order. First it uses the matching quick-action
        /// definition, preferring ShortCaption over Caption, trimmed. Next it uses the nav
        /// catalog's short title, then a fixed set of key-to-string pairs, and finally a general
        /// fallback string.
        /// </summary>
        private string GetQuickActionCaption(string key)
        {
            FrmHomeTab.QuickActionDef action = null;
            // A null or empty action list skips the lookup, so resolution moves straight to the
            // nav catalog.
            if (_allQuickActions != null && _allQuickActions.Count > 0)
            {
                // If several definitions share the key, only the first is used.
                action = _allQuickActions.FirstOrDefault(q => q.Key == key);
            }

            // A definition whose captions are both blank or whitespace does not return here. It
            // falls through to the catalog and the fixed mappings.
            if (action != null)
            {
                string caption = string.IsNullOrWhiteSpace(action.ShortCaption) ? action.Caption : action.ShortCaption;
                if (!string.IsNullOrWhiteSpace(caption))
                {
                    return caption.Trim();
                }
            }

            Models.NavItem navItem = Models.MelroliaNavCatalog.FindByName(key);
            if (navItem != null && !string.IsNullOrWhiteSpace(navItem.DisplayShortTitle))
            {
                return navItem.DisplayShortTitle.Trim();
            }

            // Each key here is compared by exact ordinal string equality, so a key with different
            // casing or extra spaces reaches the final fallback.
            if (key == Localization2.UiStrings.apD())
            {
                return Localization2.UiStrings.bvJ();
            }

            if (key == Localization2.UiStrings.ape())
            {
                return Localization2.UiStrings.Ghm();
            }

            if (key == Localization2.UiStrings.asK())
            {
                return Localization2.UiStrings.GhN();
            }

            if (key == Localization2.UiStrings.aQL())
            {
                return Localization2.UiStrings.SimplifiedInvoiceTitle();
            }

            if (key == Localization2.UiStrings.aQf())
            {
                return Localization2.UiStrings.TaxInvoiceTitle();
            }

            if (key == Localization2.UiStrings.aQn())
            {
                return Localization2.UiStrings.ajE();
            }

            if (key == Localization2.UiStrings.aqu())
            {
                return Localization2.UiStrings.aHf();
            }

            if (key == Localization2.UiStrings.aqW())
            {
                return Localization2.UiStrings.aqX();
            }

            if (key == Localization2.UiStrings.aSG())
            {
                return Localization2.UiStrings.aHs();
            }

            if (key == Localization2.UiStrings.aqN())
            {
                return Localization2.UiStrings.OO();
            }

            if (key == Localization2.UiStrings.aql())
            {
                return Localization2.UiStrings.EX();
            }

            if (key == Localization2.UiStrings.arh())
            {
                return Localization2.UiStrings.arI();
            }

            return Localization2.UiStrings.Ghn();
        }

        /// <summary>
        /// Unlike the caption lookup, tooltips come only from the fixed key mapping, with no
        /// quick-action definition or catalog step. A key that matches none of them gets the shared
        /// fallback tooltip.
        /// </summary>
        private string GetQuickActionTooltip(string key)
        {
            // These two keys share one tooltip string.
            if (key == Localization2.UiStrings.apD() || key == Localization2.UiStrings.ape())
            {
                return Localization2.UiStrings.GhO();
            }

            if (key == Localization2.UiStrings.asK())
            {
                return Localization2.UiStrings.ett();
            }

            if (key == Localization2.UiStrings.aQL())
            {
                return Localization2.UiStrings.Gho();
            }

            if (key == Localization2.UiStrings.aQf())
            {
                return Localization2.UiStrings.GhP();
            }

            if (key == Localization2.UiStrings.aQn())
            {
                return Localization2.UiStrings.GGp();
            }

            if (key == Localization2.UiStrings.aqu())
            {
                return Localization2.UiStrings.ftP();
            }

            if (key == Localization2.UiStrings.aqW())
            {
                return Localization2.UiStrings.anA();
            }

            if (key == Localization2.UiStrings.aSG())
            {
                return Localization2.UiStrings.aNI();
            }

            if (key == Localization2.UiStrings.aqN())
            {
                return Localization2.UiStrings.Ghp();
            }

            if (key == Localization2.UiStrings.aql())
            {
                return Localization2.UiStrings.GhQ();
            }

            if (key == Localization2.UiStrings.arh())
            {
                return Localization2.UiStrings.aNx();
            }

            return Localization2.UiStrings.etP();
        }

        /// <summary>
        /// The click is forwarded with the clicked control's parent as sender, so the action key
        /// must be stored in the Tag of the parent container, not the clicked child. A sender that
        /// is not a WinForms control gives a null parent, which is then ignored.
        /// </summary>
        private void OnQuickActionClicked(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Control parent = (sender as System.Windows.Forms.Control)?.Parent;
            this.RaiseQuickActionRequested(parent, e);
        }

        /// <summary>
        /// Converts the sender's Tag to a string key and raises QuickActionRequested only when the
        /// key is non-blank. A null sender or a null Tag produces an empty key and no event.
        /// </summary>
        private void RaiseQuickActionRequested(object sender, System.EventArgs e)
        {
            string key = System.Convert.ToString((sender as System.Windows.Forms.Control)?.Tag);
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            QuickActionRequested?.Invoke(key);
        }

        /// <summary>
        /// Uses the mouse wheel to page the quick-action keys six at a time when there are more
        /// than six. The page is only turned if another page exists in that direction. Otherwise
        /// the wheel scrolls the whole view. For example, with 14 keys and a start index of 6,
        /// wheel-down moves to 12. At 12, wheel-down finds 18 not less than 14, so it scrolls the
        /// page instead.
        /// </summary>
        private void HandleQuickCardsWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            bool handledQuickKeyPaging = false;
            if (this._currentQuickKeys != null && this._currentQuickKeys.Count > 6)
            {
                // A negative delta (wheel turned toward the user) moves forward through the keys,
                // and a positive delta moves back.
                if (e.Delta < 0)
                {
                    if (this._quickStartIndex + 6 < this._currentQuickKeys.Count)
                    {
                        this._quickStartIndex += 6;
                        this.ShowQuickPage();
                        handledQuickKeyPaging = true;
                    }
                }
                else if (e.Delta > 0)
                {
                    if (this._quickStartIndex > 0)
                    {
                        // Clamped at zero, so a start index that is not a multiple of six still
                        // returns to the first page rather than going negative.
                        this._quickStartIndex = Math.Max(0, this._quickStartIndex - 6);
                        this.ShowQuickPage();
                        handledQuickKeyPaging = true;
                    }
                }
            }

            // The tick is recorded on every wheel event, whether it paged the keys or scrolled the
            // view.
            this._lastQuickWheelHandledTick = Environment.TickCount;
            if (!handledQuickKeyPaging)
            {
                this.ScrollByWheelDelta(e);
            }
        }

        /// <summary>
        /// A user-initiated close is cancelled outright unless AllowProgrammaticClose has been
        /// called first. Closes for other reasons, such as application exit or owner closing, pass
        /// through to the base handler.
        /// </summary>
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing && !_suppressClosingPrompt)
            {
                e.Cancel = true;
                return;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Marks the WPF view as not ready, unhooks the company-info saved handler so it is not
        /// called on a closed form, and stops and then disposes the timer. Both timer calls are
        /// null-safe.
        /// </summary>
        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            _wpfWelcomeReady = false;
            FrmComInFo.CompanyInfoSaved -= OnCompanyInfoSaved;
            this._timer?.Stop();
            this._timer?.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Must be called before closing the form from code for a UserClosing close to go through.
        /// The flag is never reset.
        /// </summary>
        public void AllowProgrammaticClose()
        {
            _suppressClosingPrompt = true;
        }

        /// <summary>
        /// Creates the WPF host at most once: it returns early when ShouldSkipLoad reports true or
        /// a host already exists. The shell warm-up is started before the visual tree is built.
        /// </summary>
        private void InitializeWelcomeHost()
        {
            if (ShouldSkipLoad())
            {
                return;
            }

            if (_welcomeWpfHost != null)
            {
                return;
            }

            AppClasses.Performance.MelroliaShellWarmup.Start();
            try
            {
                _welcomeWpfHost = new System.Windows.Forms.Integration.ElementHost
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = System.Drawing.Color.FromArgb(243, 246, 251),
                    Child = CreateRootScroll()
                };

                // The WinForms panel is hidden only once the WPF tree has been built, so the form
                // keeps its old content if CreateRootScroll throws.
                if (panelMain != null)
                {
                    panelMain.Visible = false;
                }

                Controls.Add(_welcomeWpfHost);
                _welcomeWpfHost.BringToFront();
                // The ready flag is set before the refresh calls run against the new WPF elements.
                _wpfWelcomeReady = true;
                RefreshCompanyInfo();
                RefreshWpfCurrentUser();
                RefreshGreetingAndClock();
                RefreshQuickActions();
                RestoreCursor();
                RefreshStart();
            }
            catch (Exception ex)
            {
                // Rolls back to the WinForms view: detaches and disposes the partly created host,
                // clears the field so a later call can try again, and shows panelMain again.
                // Errors during cleanup are swallowed so they do not replace the original
                // exception that is logged below.
                _wpfWelcomeReady = false;
                if (_welcomeWpfHost != null)
                {
                    try
                    {
                        Controls.Remove(_welcomeWpfHost);
                        _welcomeWpfHost.Dispose();
                    }
                    catch { }

                    _welcomeWpfHost = null;
                }

                if (panelMain != null)
                {
                    panelMain.Visible = true;
                }

                Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    Models.DaqiqErrorCategory.Ui,
                    "FrmHomeWelcome.ShowWelcomeWpf",
                    "تعذر تجهيز الشاشة",
                    null,
                    "إعادة المحاولة",
                    null,
                    null,
                    null,
                    Models.DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Clears the wait cursor at every level this form touches: the form, the host, the current
        /// WinForms cursor and the global WPF override. Any exception is swallowed so a cursor
        /// reset never interrupts the caller.
        /// </summary>
        private void RestoreCursor()
        {
            try
            {
                UseWaitCursor = false;
                if (_welcomeWpfHost != null)
                {
                    _welcomeWpfHost.UseWaitCursor = false;
                }

                System.Windows.Forms.Cursor.Current = WinFormsCursors.Default;
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
            catch { }
        }

        /// <summary>
        /// Builds the root ScrollViewer and the page grid (hero in row 0, body in row 1) and stores
        /// the elements that ApplyLayout later adjusts. Vertical scrolling only; horizontal
        /// scrolling is disabled so content must fit the width.
        /// </summary>
        private ScrollViewer CreateRootScroll()
        {
            ScrollViewer host = new ScrollViewer
            {
                FlowDirection = FlowDirection.RightToLeft,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Background = new SolidColorBrush(WpfColor.FromRgb(243, 246, 251)),
                Padding = new System.Windows.Thickness(0),
                Cursor = Cursors.Arrow,
                FontFamily = GetFontFamily()
            };
            host.Loaded += RestoreCursorOnLoaded;
            host.PreviewMouseMove += RestoreCursorOnMouseMove;
            host.SizeChanged += HandleSizeChanged;
            // Stored so RefreshLayout can read the viewport's actual size.
            this._wpfRootScroll = host;

            Grid page = new Grid
            {
                Margin = new System.Windows.Thickness(10),
                MaxWidth = WelcomeMaxContentWidth,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                FlowDirection = FlowDirection.RightToLeft
            };
            this._wpfPageGrid = page;
            // Inside the page, Tab cycles through focusable elements, while arrow-key and Ctrl+Tab
            // navigation are switched off.
            KeyboardNavigation.SetDirectionalNavigation(page, System.Windows.Input.KeyboardNavigationMode.None);
            KeyboardNavigation.SetTabNavigation(page, System.Windows.Input.KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetControlTabNavigation(page, System.Windows.Input.KeyboardNavigationMode.None);
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Border hero = CreateHeroCard();
            Grid.SetRow(hero, 0);
            page.Children.Add(hero);

            Grid body = new Grid
            {
                FlowDirection = FlowDirection.RightToLeft
            };
            _wpfBodyGrid = body;
            // The body starts as one star column plus a gap column and a side column, both zero
            // width. ApplyLayout widens the last two only in the two-column layout.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            // Row 1 holds the side column when the layout is a single column. In the two-column
            // layout it moves to row 0, column 2.
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel mainColumn = new StackPanel();
            mainColumn.Children.Add(BuildStartCard());
            mainColumn.Children.Add(BuildQuickCard());
            Grid.SetRow(mainColumn, 0);
            Grid.SetColumn(mainColumn, 0);
            body.Children.Add(mainColumn);
            _wpfMainColumn = mainColumn;

            // The side column gets no row or column here. ApplyLayout places it through
            // _wpfSideColumn.
            body.Children.Add(BuildSideColumn());
            Grid.SetRow(body, 1);

            page.Children.Add(body);

            host.Content = page;
            // An initial layout is applied before the control has a real size, using the
            // comfortable minimum width and an 800-pixel height. This way the first paint has
            // defined column widths and paddings, and the layout signature is recorded.
            ApplyLayout(ComputeLayoutMetrics(WelcomeComfortableMinWidth, 800));
            return host;
        }

        /// <summary>
        /// Turns the viewport size into layout flags. The vertical scrollbar width is subtracted
        /// first, and a height below the comfortable minimum forces both the compact and slim-hero
        /// modes. A height of zero or less is not treated as short.
        /// </summary>
        private static HomeLayoutState ComputeLayoutMetrics(double scrollWidth, double scrollHeight)
        {
            double usableWidth = Math.Max(0, scrollWidth - SystemParameters.VerticalScrollBarWidth);
            bool shortViewport = scrollHeight > 0 && scrollHeight < WelcomeComfortableMinHeight;

            HomeLayoutState profile = new HomeLayoutState
            {
                TwoColumns = usableWidth >= WelcomeTwoColumnMinWidth,
                Compact = usableWidth < WelcomeComfortableMinWidth || shortViewport,
                SlimHero = usableWidth < WelcomeFullHeroMinWidth || shortViewport
            };
            // Side column width steps with the usable width: 1700 or more gives 400, 1400 or more
            // gives 360, anything less gives 320. For example, 1500 gives 360.
            profile.SideWidth = usableWidth >= 1700 ? 400 : usableWidth >= 1400 ? 360 : 320;
            // Side cards are paired side by side only in the single-column layout, when the width
            // still allows it.
            profile.PairSideCards = !profile.TwoColumns && usableWidth >= WelcomePairSideCardsMinWidth;
            // The hero title is hidden only when the hero is already slim and the width is below
            // its own threshold.
            profile.HideHeroTitle = profile.SlimHero && usableWidth < WelcomeHeroTitleMinWidth;
            profile.Gap = profile.Compact ? 8 : 12;
            profile.OuterMargin = profile.Compact ? 8 : 14;
            return profile;
        }

        /// <summary>
        /// Recomputes the layout from the live viewport size and reapplies it only when the
        /// profile's Signature differs from the one last applied. Repeated size changes within the
        /// same profile therefore cost nothing.
        /// </summary>
        private void RefreshLayout()
        {
            if (_wpfRootScroll == null)
            {
                return;
            }

            try
            {
                HomeLayoutState profile = ComputeLayoutMetrics(_wpfRootScroll.ActualWidth, _wpfRootScroll.ActualHeight);
                if (string.Equals(profile.Signature, _wpfLayoutSignature, StringComparison.Ordinal))
                {
                    return;
                }

                ApplyLayout(profile);
            }
            catch (Exception ex)
            {
                // Only the first layout failure is logged. Later ones are dropped silently, so
                // repeated resizing cannot flood the log.
                if (_wpfLayoutFailureLogged)
                {
                    return;
                }

                _wpfLayoutFailureLogged = true;
                Models.DaqiqErrorHandling.LogNonCritical(
                    ex,
                    "FrmHomeWelcome.ApplyWelcomeScrollbarMetricsAndLayout",
                    Models.DaqiqErrorCategory.Ui,
                    "FrmHomeWelcome.ApplyWelcomeScrollbarMetricsAndLayout",
                    null,
                    Models.DaqiqErrorSeverity.Info);
            }
        }

        /// <summary>
        /// Applies a layout profile to every stored element. Each element is null-checked, so this
        /// also works when only part of the tree exists.
        /// </summary>
        private void ApplyLayout(HomeLayoutState profile)
        {
            if (profile == null)
            {
                return;
            }

            // Tiles are resized only when density changes, which includes the very first call when
            // no signature has been stored yet.
            bool densityChanged = _wpfLayoutSignature == null || _wpfCompactDensity != profile.Compact;
            // The signature is recorded before the elements are changed, so RefreshLayout skips
            // this profile next time even if a later step throws.
            _wpfLayoutSignature = profile.Signature;
            _wpfCompactDensity = profile.Compact;

            if (_wpfPageGrid != null)
            {
                _wpfPageGrid.Margin = new System.Windows.Thickness(profile.OuterMargin);
            }

            // In the single-column layout the gap and side columns collapse to zero, the main
            // column spans all three, and the side column drops to row 1 spanning all three. In
            // the two-column layout each takes its own column in row 0.
            if (_wpfBodyGrid != null && _wpfBodyGrid.ColumnDefinitions.Count == 3)
            {
                _wpfBodyGrid.ColumnDefinitions[1].Width = new GridLength(profile.TwoColumns ? profile.Gap : 0);
                _wpfBodyGrid.ColumnDefinitions[2].Width = new GridLength(profile.TwoColumns ? profile.SideWidth : 0);

                if (_wpfMainColumn != null)
                {
                    Grid.SetColumnSpan(_wpfMainColumn, profile.TwoColumns ? 1 : 3);
                }

                if (_wpfSideColumn != null)
                {
                    Grid.SetRow(_wpfSideColumn, profile.TwoColumns ? 0 : 1);
                    Grid.SetColumn(_wpfSideColumn, profile.TwoColumns ? 2 : 0);
                    Grid.SetColumnSpan(_wpfSideColumn, profile.TwoColumns ? 1 : 3);
                }
            }

            ApplySideColumnLayout(profile);

            double cardPadding = profile.Compact ? 10 : 14;
            // Horizontal card padding is two units wider than vertical: 12 by 10 when compact, 16
            // by 14 otherwise.
            System.Windows.Thickness cardInner = new System.Windows.Thickness(cardPadding + 2, cardPadding, cardPadding + 2, cardPadding);
            Border[] cards =
            {
                _startCard,
                _wpfQuickCard,
                _wpfNotificationsCard,
                _wpfClockCard,
                _wpfCompanyCard
            };
            foreach (Border card in cards)
            {
                if (card == null)
                {
                    continue;
                }

                // Only a bottom margin is set, so stacked cards are spaced by the profile gap.
                card.Margin = new System.Windows.Thickness(0, 0, 0, profile.Gap);
                card.Padding = cardInner;
            }

            ApplyHeroLayout(profile);

            if (_wpfTimeText != null)
            {
                _wpfTimeText.FontSize = profile.Compact ? 26 : 32;
            }

            if (_wpfClockCard != null)
            {
                _wpfClockCard.MinHeight = profile.Compact ? 0 : 145;
            }

            // Both the tile sizes and the column count of the quick-action grid are recalculated,
            // because tile size affects how many columns fit.
            if (densityChanged && _wpfQuickActionsPanel != null)
            {
                foreach (object child in _wpfQuickActionsPanel.Children)
                {
                    ApplyTileSize(child as Button);
                }

                UpdateAdaptiveColumns(_wpfQuickActionsPanel);
            }
        }

        /// <summary>
        /// Lays out the side column's own three-column grid. Notifications always span the full
        /// width in row 0. Company and clock cards either share row 1, with the clock in a fixed
        /// 300-wide column, or stack in rows 1 and 2. It does nothing unless the side grid has
        /// exactly three columns.
        /// </summary>
        private void ApplySideColumnLayout(HomeLayoutState profile)
        {
            Grid side = _wpfSideColumn;
            if (side == null || side.ColumnDefinitions.Count != 3)
            {
                return;
            }

            side.ColumnDefinitions[1].Width = new GridLength(profile.PairSideCards ? profile.Gap : 0);
            side.ColumnDefinitions[2].Width = new GridLength(profile.PairSideCards ? 300 : 0);

            SetGridPlacement(_wpfNotificationsCard, 0, 0, 3);

            if (profile.PairSideCards)
            {
                SetGridPlacement(_wpfCompanyCard, 1, 0, 1);
                SetGridPlacement(_wpfClockCard, 1, 2, 1);
            }
            else
            {
                SetGridPlacement(_wpfClockCard, 1, 0, 3);
                SetGridPlacement(_wpfCompanyCard, 2, 0, 3);
            }
        }

        /// <summary>
        /// Null-tolerant helper that sets a card's row, column and column span together.
        /// </summary>
        private static void SetGridPlacement(System.Windows.UIElement card, int row, int column, int columnSpan)
        {
            if (card == null)
            {
                return;
            }

            Grid.SetRow(card, row);
            Grid.SetColumn(card, column);
            Grid.SetColumnSpan(card, columnSpan);
        }

        /// <summary>
        /// Switches the hero between full and slim forms. Slim shrinks padding, corner radius and
        /// logo, hides the brand caption, and turns the text stack horizontal so title, greeting
        /// and user sit in one row.
        /// </summary>
        private void ApplyHeroLayout(HomeLayoutState profile)
        {
            if (_wpfHeroCard == null)
            {
                return;
            }

            bool slim = profile.SlimHero;
            _wpfHeroCard.Margin = new System.Windows.Thickness(0, 0, 0, profile.Gap);
            _wpfHeroCard.Padding = slim
                ? new System.Windows.Thickness(14, 6, 14, 6)
                : new System.Windows.Thickness(18, 14, 18, 14);
            _wpfHeroCard.CornerRadius = new System.Windows.CornerRadius(slim ? 14 : 22);

            if (_wpfHeroGrid != null && _wpfHeroGrid.ColumnDefinitions.Count == 2)
            {
                _wpfHeroGrid.MinHeight = slim ? 0 : 74;
                // Slim mode lets the logo column size to its content instead of the fixed 132
                // width used in full mode.
                _wpfHeroGrid.ColumnDefinitions[0].Width = slim
                    ? GridLength.Auto
                    : new GridLength(132);
            }

            if (_wpfHeroLogoFrame != null)
            {
                _wpfHeroLogoFrame.Width = slim ? 32 : 48;
                _wpfHeroLogoFrame.Height = slim ? 32 : 48;
                _wpfHeroLogoFrame.CornerRadius = new System.Windows.CornerRadius(slim ? 10 : 14);
                _wpfHeroLogoFrame.Padding = new System.Windows.Thickness(slim ? 5 : 10);
            }

            if (_wpfHeroBrandCaption != null)
            {
                _wpfHeroBrandCaption.Visibility = slim
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
            }

            if (_wpfHeroTextStack != null)
            {
                _wpfHeroTextStack.Orientation = slim
                    ? System.Windows.Controls.Orientation.Horizontal
                    : System.Windows.Controls.Orientation.Vertical;
            }

            if (_wpfHeroTitleText != null)
            {
                _wpfHeroTitleText.FontSize = slim ? 14 : 16;
                _wpfHeroTitleText.Margin = slim
                    ? new System.Windows.Thickness(0)
                    : new System.Windows.Thickness(0, 0, 0, 2);
                _wpfHeroTitleText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                _wpfHeroTitleText.Visibility = profile.HideHeroTitle
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
            }

            bool showTitle = !profile.HideHeroTitle;
            if (_wpfGreetingText != null)
            {
                // In the horizontal slim row the greeting gets an 18-unit left gap only when the
                // title before it is visible. When the title is hidden the greeting is the first
                // item and needs no gap.
                _wpfGreetingText.Margin = slim
                    ? new System.Windows.Thickness(showTitle ? 18 : 0, 0, 0, 0)
                    : new System.Windows.Thickness(0, 2, 0, 0);
                _wpfGreetingText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            }

            if (_wpfCurrentUserText != null)
            {
                _wpfCurrentUserText.Margin = slim
                    ? new System.Windows.Thickness(18, 0, 0, 0)
                    : new System.Windows.Thickness(0, 6, 0, 0);
                _wpfCurrentUserText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            }
        }

        /// <summary>
        /// Creates a right-to-left UniformGrid that starts with one column and keeps its column
        /// resolver in Tag. Each size change re-runs UpdateAdaptiveColumns with that resolver. The
        /// negative horizontal margins extend the grid by gutterMm past both sides of its
        /// container.
        /// </summary>
        private System.Windows.Controls.Primitives.UniformGrid CreateAdaptiveGrid(Func<double, int, int> colsResolver, double gutterMm)
        {
            System.Windows.Controls.Primitives.UniformGrid g = new System.Windows.Controls.Primitives.UniformGrid
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                Margin = new System.Windows.Thickness(-gutterMm, 0, -gutterMm, 0),
                Columns = 1,
                Tag = colsResolver
            };
            g.SizeChanged += (s, e) => UpdateAdaptiveColumns(g);
            return g;
        }

        /// <summary>
        /// Counts children that are not collapsed (hidden ones still count), asks the resolver for
        /// a column count given the grid's width, and clamps the result to at least 1. A grid
        /// without a resolver in Tag is left unchanged.
        /// </summary>
        private static void UpdateAdaptiveColumns(System.Windows.Controls.Primitives.UniformGrid g)
        {
            if (!(g?.Tag is Func<double, int, int> resolver))
            {
                return;
            }

            int n = 0;
            foreach (System.Windows.UIElement el in g.Children)
            {
                if (!(el is null) && el.Visibility != System.Windows.Visibility.Collapsed)
                {
                    n++;
                }
            }

            int cols = Math.Max(1, resolver(g.ActualWidth, n));
            // Columns is assigned only when the value changes, avoiding an extra layout pass from
            // setting it to the same value.
            if (g.Columns != cols)
            {
                g.Columns = cols;
            }
        }

        /// <summary>
        /// Chooses a column count that keeps each item at least perItemMmMin wide. It prefers a
        /// count that splits the items into even rows and uses at least enough columns to keep
        /// items under targetItemMmMax. With width 600, 5 items, minimum 150 and target 200: the
        /// minimum allows at most 4 columns and the target wants at least 3. Four columns would
        /// need 2 rows, and 5 items over 2 rows gives 3 columns, so the result is 3.
        /// </summary>
        private static int CalculateColumnCount(
            double actualWidth,
            int count,
            double perItemMmMin,
            double targetItemMmMax)
        {
            // With no items, a single column is returned.
            if (count <= 0)
            {
                return 1;
            }

            // Before the width is known, or with no minimum item size, the count falls back to the
            // item count capped at 4.
            if (actualWidth <= 0 || perItemMmMin <= 0)
            {
                return Math.Min(count, 4);
            }

            int maxColsByUtility = Math.Max(1, (int)Math.Floor(actualWidth / perItemMmMin));
            int minColsByTarget = targetItemMmMax > 0
                ? Math.Max(1, (int)Math.Ceiling(actualWidth / targetItemMmMax))
                : 1;
            int minRows = (int)Math.Ceiling(count / (double)maxColsByUtility);
            int evenCols = (int)Math.Ceiling(count / (double)minRows);
            // The target minimum can exceed the item count: 2 items in the example above still
            // give 3 columns, leaving one cell empty.
            return Math.Min(Math.Max(evenCols, Math.Min(minColsByTarget, maxColsByUtility)), maxColsByUtility);
        }

        /// <summary>
        /// Builds the full-size hero banner and stores the elements ApplyHeroLayout resizes. The
        /// gradient runs from the top-right corner to the bottom-left.
        /// </summary>
        private Border CreateHeroCard()
        {
            Border hero = CreateCardBorder(new System.Windows.Thickness(0, 0, 0, 8), 22, WpfColor.FromRgb(15, 23, 42));
            hero.Background = new LinearGradientBrush(
                WpfColor.FromRgb(15, 23, 42),
                WpfColor.FromRgb(30, 64, 175),
                new System.Windows.Point(1, 0),
                new System.Windows.Point(0, 1));
            hero.Padding = new System.Windows.Thickness(18);
            this._wpfHeroCard = hero;

            // The hero grid is left-to-right inside the right-to-left page, so column 0 with the
            // logo sits on the left and the text column on the right.
            Grid heroGrid = new Grid
            {
                MinHeight = 74,
                FlowDirection = FlowDirection.LeftToRight
            };
            _wpfHeroGrid = heroGrid;
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel leadBlock = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            Border logoFrame = new Border
            {
                Width = 48,
                Height = 48,
                CornerRadius = new System.Windows.CornerRadius(14),
                Background = new SolidColorBrush(WpfColor.FromArgb(34, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(WpfColor.FromArgb(60, 255, 255, 255)),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(10)
            };
            _wpfLogoImage = new Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            logoFrame.Child = _wpfLogoImage;
            leadBlock.Children.Add(logoFrame);
            this._wpfHeroLogoFrame = logoFrame;

            this._wpfHeroBrandCaption = new TextBlock
            {
                Text = "RalveDor",
                Foreground = new SolidColorBrush(WpfColor.FromRgb(219, 234, 254)),
                FontSize = 10.5,
                FontWeight = System.Windows.FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            };
            leadBlock.Children.Add(this._wpfHeroBrandCaption);
            Grid.SetColumn(leadBlock, 0);
            heroGrid.Children.Add(leadBlock);

            // The text column is switched back to right-to-left so the stacked lines read in that
            // direction. It aligns to the right edge of its star column.
            StackPanel textColumn = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                FlowDirection = FlowDirection.RightToLeft
            };
            _wpfHeroTextStack = textColumn;

            this._wpfHeroTitleText = new TextBlock
            {
                Text = AppStrings.SystemTitle,
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = GetFontFamily(),
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new System.Windows.Thickness(0, 0, 0, 2)
            };
            textColumn.Children.Add(this._wpfHeroTitleText);

            // The greeting and user lines start with fixed text and are only created here.
            // ApplyHeroLayout sets their spacing.
            _wpfGreetingText = new TextBlock
            {
                Text = "مرحباً بعودتك",
                Foreground = new SolidColorBrush(WpfColor.FromRgb(219, 234, 254)),
                FontFamily = GetFontFamily(),
                FontSize = 11.4,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            };
            textColumn.Children.Add(_wpfGreetingText);

            _wpfCurrentUserText = new TextBlock
            {
                Text = "نظام إدارة المحاسبة",
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = GetFontFamily(),
                FontSize = 12.8,
                FontWeight = System.Windows.FontWeights.Bold,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            };
            textColumn.Children.Add(_wpfCurrentUserText);

            Grid.SetColumn(textColumn, 1);
            heroGrid.Children.Add(textColumn);

            hero.Child = heroGrid;
            return hero;
        }
    }
}
