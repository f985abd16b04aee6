/*
 * Builds and maintains the window's side navigation rail from the visible nav catalog. It supports
 * an expanded list with favorites, groups and filter search, and a collapsed icon rail with
 * flyouts. LoadVisibleGroups fills _visibleGroups and the case-insensitive _visibleByName index,
 * and every later lookup reads from those two. Each rebuild recreates all rows, so the per-row
 * maps (_navIndicators, _navGroupHeaders, _navGroupLastChildren) are cleared and refilled on every
 * pass. UpdateActiveIndicators then shows the bar for _activeNavName. The end of the file holds
 * the search-popup helpers: a pointer hit test and a WinForms message filter installed and removed
 * around the popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.Models;
using WpfButton = System.Windows.Controls.Button;
using WpfBorder = System.Windows.Controls.Border;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Home.Modern
{
    public sealed partial class FrmDaqiqModernMain
    {
        /// <summary>
        /// Reloads the catalog, refreshes the lookup index, drops recent entries that are no longer
        /// available, then redraws the rail, so it must run before any FindVisibleItem call can
        /// succeed.
        /// </summary>
        private void LoadVisibleGroups()
        {
            // A catalog failure leaves the rail empty instead of throwing; _visibleGroups and
            // _visibleByName are always reset together so they cannot disagree.
            try
            {
                _visibleGroups = DaqiqNavCatalog.GetVisibleGroups() ?? new List<NavGroup>();
                // The cast selects the IEnumerable<NavGroup> parameter of BuildItemIndex.
                _visibleByName = BuildItemIndex((IEnumerable<NavGroup>)_visibleGroups);
            }
            catch (Exception ex)
            {
                _visibleGroups = new List<NavGroup>();
                // Keeps the same OrdinalIgnoreCase comparer as BuildItemIndex, so lookups behave
                // the same after a failure.
                _visibleByName = new Dictionary<string, NavItem>(StringComparer.OrdinalIgnoreCase);
                // The failure is logged under the Security category and also surfaced on the
                // status bar.
                LogError(ex, DaqiqErrorCategory.Security, MessageTexts.GR(), MessageTexts.Gr(), updateStatusBar: true);
            }

            // Pruning runs after both the success and failure paths; after a failure the index is
            // empty, so every recent item that IsUnavailableNavItem rejects is removed.
            _recentItems.RemoveAll(IsUnavailableNavItem);
            RebuildNavList();
        }

        /// <summary>
        /// Case-insensitive lookup in the visible index; blank or unknown names yield null rather
        /// than throwing.
        /// </summary>
        private NavItem FindVisibleItem(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && _visibleByName.TryGetValue(name, out NavItem item) ? item : null;
        }

        /// <summary>
        /// Indexes every child item by Name, case-insensitively. Null groups, groups without
        /// children, null items and blank names are skipped. If two groups both list "Reports", the
        /// item from the earlier group is kept.
        /// </summary>
        private static Dictionary<string, NavItem> BuildItemIndex(IEnumerable<NavGroup> groups)
        {
            // First match wins.
            Dictionary<string, NavItem> index = new Dictionary<string, NavItem>(StringComparer.OrdinalIgnoreCase);

            foreach (NavGroup group in groups)
            {
                if (group?.Children == null) continue;

                foreach (NavItem child in group.Children)
                {
                    if (child != null && !string.IsNullOrWhiteSpace(child.Name) && !index.ContainsKey(child.Name)) index[child.Name] = child;
                }
            }

            return index;
        }

        /// <summary>
        /// Applies the collapsed state, optionally records it as a saved user preference, resizes
        /// the rail host, and redraws.
        /// </summary>
        private void SetNavCollapsed(bool collapsed, bool persistPreference)
        {
            NavCollapsed = collapsed;

            if (persistPreference)
            {
                // Marks that the user has made an explicit choice, separately from writing the
                // value itself.
                NavCollapsePreferenceSaved = true;
                SaveSetting(MessageTexts.Gm(), collapsed ? UiStrings.Ro() : UiStrings.RP());
            }

            // The rail width switches between the two DIP constants through Dip(); a null host
            // just skips the resize.
            if (_navHost != null) _navHost.Width = Dip(collapsed ? NavCollapsedWidthDip : NavExpandedWidthDip);
            RebuildNavList();
        }

        /// <summary>
        /// Rebuilds the side-rail navigation. <paramref name="scrollToGroupKey"/> optionally
        /// scrolls the rail to that group after the build.
        /// </summary>
        private void RebuildNavList(string scrollToGroupKey = null)
        {
            // Nothing is built until the rail's list panel exists.
            if (_navList == null) return;

            // All rows are recreated below, so the maps pointing at old rows are cleared first to
            // avoid stale references.
            _navList.Children.Clear();
            _navIndicators.Clear();
            _navGroupHeaders.Clear();
            _navGroupLastChildren.Clear();

            // The filter box is hidden in the collapsed rail, which has no room for it.
            _navFilterFrame.Visibility = NavCollapsed ? Visibility.Collapsed : Visibility.Visible;
            _navCollapseButton.Content = BuildCollapseButtonContent();
            _navCollapseButton.ToolTip = NavCollapsed ? MessageTexts.Gs() : MessageTexts.GS();

            // The collapsed path builds only icon entries and returns before the filter, favorites
            // and indicator logic.
            if (NavCollapsed)
            {
                RebuildCollapsedNav();
                return;
            }

            // A non-blank filter replaces the whole grouped list with flat search results.
            string q = (_navFilterBox.Text ?? string.Empty).Trim();

            if (q.Length > 0)
            {
                // Fuzzy matching is enabled here, so it is only used when the strict search finds
                // nothing.
                List<NavItem> hits = SearchNavItems(q, TabsHeightDip, true);

                if (hits.Count == 0)
                {
                    _navList.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = MessageTexts.GT(),
                        FontFamily = ModernShellTheme.UiFont,
                        FontSize = 12.5,
                        Foreground = ModernShellTheme.Muted,
                        Margin = new Thickness(18, 10, 18, 0),
                        TextWrapping = TextWrapping.Wrap
                    });
                    return;
                }

                // Search rows use grouped=true, which shows the parent group icon and title under
                // each hit.
                foreach (NavItem hit in hits) _navList.Children.Add(CreateNestedNavRow(hit, FindGroupByName(hit.Name), true));
                return;
            }

            // Favorites keep the order of _favoriteNames; names no longer in the visible index are
            // silently left out.
            List<NavItem> favorites = _favoriteNames.Select(FindVisibleItem).Where(item => item != null).ToList();

            if (favorites.Count > 0)
            {
                _navList.Children.Add(CreateSectionHeader(MessageTexts.Gt(), MessageTexts.GU()));
                foreach (NavItem pinned in favorites) _navList.Children.Add(CreateNestedNavRow(pinned, FindGroupByName(pinned.Name), false));

                // A one-pixel line separates the pinned section from the groups.
                _navList.Children.Add(new System.Windows.Controls.Border
                {
                    Height = 1,
                    Background = ModernShellTheme.Line,
                    Margin = new Thickness(14, 8, 14, 6)
                });
            }

            foreach (NavGroup navGroup in _visibleGroups)
            {
                // Empty groups produce no header at all.
                if (navGroup?.Children == null || navGroup.Children.Count == 0) continue;

                // One-child groups mirror the item itself — show a single top-level item, no group header.
                if (navGroup.Children.Count == 1 && string.Equals(navGroup.Key, navGroup.Children[0].Name, StringComparison.OrdinalIgnoreCase))
                {
                    _navList.Children.Add(CreateNavItemButton(navGroup.Children[0], navGroup));
                    continue;
                }

                // Only groups whose key is in _expandedGroups list their children; others show
                // just the header.
                bool expanded = _expandedGroups.Contains(navGroup.Key);
                UIElement groupHeader = CreateGroupButton(navGroup, expanded);
                _navList.Children.Add(groupHeader);
                // Header elements are recorded by group key so later code can find the header row.
                if (groupHeader is FrameworkElement groupHeaderElement) _navGroupHeaders[navGroup.Key] = groupHeaderElement;

                if (!expanded) continue;

                FrameworkElement lastChild = null;

                foreach (NavItem child in navGroup.Children)
                {
                    // SearchOnly items stay out of the browsable list.
                    if (child == null || child.SearchOnly) continue;
                    UIElement childElement = CreateNestedNavRow(child, navGroup, false);
                    _navList.Children.Add(childElement);
                    if (childElement is FrameworkElement childEl) lastChild = childEl;
                }

                // Only the last visible child is recorded, and only when at least one was added.
                if (lastChild != null) _navGroupLastChildren[navGroup.Key] = lastChild;
            }

            // Runs after all rows are registered, so the active item's bar appears on the fresh
            // rows.
            UpdateActiveIndicators();

            if (!string.IsNullOrWhiteSpace(scrollToGroupKey)) ScrollToGroup(scrollToGroupKey);
        }

        /// <summary>
        /// Queues a scroll of <see cref="_navScroller"/> to reveal the given group. Runs at
        /// <see cref="DispatcherPriority.Loaded"/> so the new items have been measured first.
        /// </summary>
        private void ScrollToGroup(string groupKey)
        {
            // Returns early without queuing anything when the rail isn't built or the key is
            // blank.
            if (_navScroller == null || _navList == null || string.IsNullOrWhiteSpace(groupKey)) return;

            _navScroller.Dispatcher.BeginInvoke((Action)(() =>
            {
                // State is re-checked because the window may have changed or hidden the rail
                // before the queued work runs.
                if (_navHost == null || _navScroller == null || _navList == null || !_navHost.IsVisible) return;
                IEnumerable<string> keys = _navExpandFocusPendingKey == groupKey
                    ? new[] { groupKey }
                    : new[] { groupKey };

                foreach (string key in keys)
                {
                    // Groups already on screen are not scrolled to.
                    if (IsScrollTargetAlreadyVisible(key)) continue;
                    // When this group is the one awaiting expand focus, the animated focus path is
                    // used instead of a plain smooth scroll.
                    if (_navExpandFocusPendingKey == groupKey)
                        FocusNavExpandAnimated(key, 0);
                    else
                        SmoothScrollComponent.ScrollToItem(_navScroller, _navList, key);
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Collapsed: a centred glyph only. Expanded: left-aligned glyph plus the expanded-state
        /// label.
        /// </summary>
        private UIElement BuildCollapseButtonContent()
        {
            StackPanel panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = NavCollapsed ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left };
            panel.Children.Add(ModernShellTheme.Glyph(NavCollapsed ? UiStrings.GMO() : MessageTexts.Gu(), 12, ModernShellTheme.Muted));

            if (!NavCollapsed)
            {
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = MessageTexts.GS(),
                    FontFamily = ModernShellTheme.UiFont,
                    FontSize = 12.5,
                    Foreground = ModernShellTheme.Muted,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            return panel;
        }

        /// <summary>
        /// Returns matching items in catalog result order. Blank queries return an empty list
        /// without calling the catalog. A null or empty strict result falls back to SearchFuzzy
        /// when allowed, and null hits or hits without an item are dropped.
        /// </summary>
        private List<NavItem> SearchNavItems(string query, int widthMax, bool includeFuzzyFallback = true)
        {
            string q = (query ?? string.Empty).Trim();
            if (q.Length == 0) return new List<NavItem>();

            List<DaqiqNavCatalog.NavSearchHit> hits = DaqiqNavCatalog.Search(q, widthMax, _visibleGroups);
            if (includeFuzzyFallback && (hits == null || hits.Count == 0)) hits = DaqiqNavCatalog.SearchFuzzy(q, widthMax, _visibleGroups);

            return (hits ?? new List<DaqiqNavCatalog.NavSearchHit>()).Where(hit => hit?.Item != null).Select(hit => hit.Item).ToList();
        }

        /// <summary>
        /// Returns the first visible group containing an item with that name (case-insensitive), or
        /// null when none does.
        /// </summary>
        private NavGroup FindGroupByName(string navName)
        {
            return _visibleGroups.FirstOrDefault(candidate => candidate.Children.Any(item => string.Equals(item.Name, navName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Small heading row with a warning-coloured glyph, used above the favorites list.
        /// </summary>
        private static UIElement CreateSectionHeader(string title, string iconText)
        {
            return new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(18, 8, 18, 4),
                Children =
                {
                    ModernShellTheme.Glyph(iconText, 11, ModernShellTheme.Warning),
                    new System.Windows.Controls.TextBlock
                    {
                        Text = title,
                        FontFamily = ModernShellTheme.UiFont,
                        FontSize = 11.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ModernShellTheme.Muted,
                        Margin = new Thickness(6, 0, 0, 0)
                    }
                }
            };
        }

        /// <summary>
        /// Full-width top-level row used for one-child groups: icon column of 34 DIP and a trimmed
        /// title. Clicking navigates directly.
        /// </summary>
        private UIElement CreateNavItemButton(NavItem item, NavGroup parent)
        {
            System.Windows.Controls.Grid row = new System.Windows.Controls.Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(34) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            // The icon comes from the parent group's key, and from the item's own name when there
            // is no parent.
            System.Windows.Controls.TextBlock icon = ModernShellTheme.Glyph(ResolveIconGlyph(parent?.Key ?? item.Name), 16, ModernShellTheme.Primary);
            row.Children.Add(icon);

            System.Windows.Controls.TextBlock title = new System.Windows.Controls.TextBlock
            {
                Text = item.Title,
                FontFamily = ModernShellTheme.UiFont,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ModernShellTheme.Text,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(title, 1);
            row.Children.Add(title);

            WpfButton button = CreateGhostButton(row, 40);
            button.Click += (_, __) => ExecuteNavigation(item.Name);
            // Wrapping registers the row with _navIndicators so it can show the active bar.
            return WrapWithActiveIndicator(button, item.Name);
        }

        /// <summary>
        /// Header row with icon, title and chevron. Expanded groups use the primary brush for icon
        /// and title. Clicking toggles the group instead of navigating, and header rows are not
        /// wrapped with an indicator, so a group header never shows the active bar.
        /// </summary>
        private UIElement CreateGroupButton(NavGroup group, bool expanded)
        {
            System.Windows.Controls.Grid row = new System.Windows.Controls.Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(34) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(24) }
                }
            };

            System.Windows.Controls.TextBlock icon = ModernShellTheme.Glyph(ResolveIconGlyph(group.Key), 16, expanded ? ModernShellTheme.Primary : ModernShellTheme.TextSoft);
            row.Children.Add(icon);

            System.Windows.Controls.TextBlock title = new System.Windows.Controls.TextBlock
            {
                Text = group.Title,
                FontFamily = ModernShellTheme.UiFont,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = expanded ? ModernShellTheme.Primary : ModernShellTheme.Text,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(title, 1);
            row.Children.Add(title);

            System.Windows.Controls.TextBlock chevron = ModernShellTheme.Glyph(expanded ? MessageTexts.GV() : UiStrings.iUt(), 10, ModernShellTheme.Faint);
            System.Windows.Controls.Grid.SetColumn(chevron, 2);
            row.Children.Add(chevron);

            WpfButton button = CreateGhostButton(row, 40);
            button.Click += (_, __) => ToggleGroup(group);
            // Gives assistive technology the group title, since the button content is a composite
            // grid.
            AutomationProperties.SetName(button, group.Title);
            return button;
        }

        /// <summary>
        /// Item row used for favorites, expanded children (grouped=false) and search hits
        /// (grouped=true). Grouped rows are 44 DIP tall, with the parent icon and a second line for
        /// the parent title. Other rows are 34 DIP with a small dot marker.
        /// </summary>
        private UIElement CreateNestedNavRow(NavItem item, NavGroup parent, bool grouped)
        {
            System.Windows.Controls.Grid row = new System.Windows.Controls.Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(grouped ? 34 : 38) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

            if (grouped)
            {
                System.Windows.Controls.TextBlock icon = ModernShellTheme.Glyph(ResolveIconGlyph(parent?.Key), 14, ModernShellTheme.Muted);
                row.Children.Add(icon);
            }
            else
            {
                row.Children.Add(new System.Windows.Controls.Border
                {
                    Width = 5,
                    Height = 5,
                    CornerRadius = new CornerRadius(3),
                    Background = ModernShellTheme.LineStrong,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
            }

            System.Windows.Controls.StackPanel text = new System.Windows.Controls.StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            text.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = item.Title,
                FontFamily = ModernShellTheme.UiFont,
                FontSize = 13,
                Foreground = ModernShellTheme.TextSoft,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            if (grouped && parent != null)
            {
                text.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = parent.Title,
                    FontFamily = ModernShellTheme.UiFont,
                    FontSize = 11,
                    Foreground = ModernShellTheme.Faint,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }

            System.Windows.Controls.Grid.SetColumn(text, 1);
            row.Children.Add(text);

            // When IsStarRemoved is true, the star stays visible in the warning brush. Otherwise
            // it is hidden until the pointer enters the row.
            bool starRemoved = IsStarRemoved(item.Name);
            WpfButton star = ModernShellTheme.IconButton(
                starRemoved ? MessageTexts.GU() : MessageTexts.Gv(),
                starRemoved ? UiStrings.iwi() : UiStrings.iwI(),
                ModernShellTheme.GhostButtonStyle,
                starRemoved ? ModernShellTheme.Warning : ModernShellTheme.Faint,
                26,
                12);
            // Hidden rather than Collapsed, so the star column keeps its 28 DIP and the title does
            // not shift on hover.
            star.Visibility = starRemoved ? Visibility.Visible : Visibility.Hidden;
            star.Click += (_, __) => ToggleFavorite(item.Name);
            System.Windows.Controls.Grid.SetColumn(star, 2);
            row.Children.Add(star);

            WpfButton button = CreateGhostButton(row, grouped ? 44 : 34);
            button.Click += (_, __) => ExecuteNavigation(item.Name);
            // The star button is captured by the hover handlers. Those handlers only set its
            // visibility; they do not restyle it.
            button.MouseEnter += (_, __) => star.Visibility = Visibility.Visible;
            button.MouseLeave += (_, __) =>
            {
                // The star state is re-checked on leave, so a state change during the hover is
                // respected.
                if (!IsStarRemoved(item.Name)) star.Visibility = Visibility.Hidden;
            };
            AutomationProperties.SetName(button, item.Title);
            return WrapWithActiveIndicator(button, item.Name);
        }

        /// <summary>
        /// Shared flat button used for every rail row, stretching its content across the row.
        /// </summary>
        private static WpfButton CreateGhostButton(UIElement content, double height)
        {
            return new WpfButton
            {
                Style = ModernShellTheme.GhostButtonStyle,
                Content = content,
                Height = height,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(4, 0, 6, 0),
                Margin = new Thickness(8, 1, 8, 1)
            };
        }

        /// <summary>
        /// Overlays a thin left bar on the button inside a Grid and registers that bar under
        /// navName, collapsed by default.
        /// </summary>
        private UIElement WrapWithActiveIndicator(WpfButton button, string navName)
        {
            System.Windows.Controls.Grid host = new System.Windows.Controls.Grid();
            host.Children.Add(button);

            WpfBorder indicator = new WpfBorder
            {
                Width = 3,
                CornerRadius = new CornerRadius(2),
                Background = ModernShellTheme.Primary,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(2, 8, 0, 8),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            host.Children.Add(indicator);

            // The first registration per name wins. When an item appears both as a favorite and
            // inside an expanded group, only the favorite row's bar is tracked and can light up.
            if (!string.IsNullOrEmpty(navName) && !_navIndicators.ContainsKey(navName)) _navIndicators[navName] = indicator;

            return host;
        }

        /// <summary>
        /// Shows exactly the bars whose name matches _activeNavName case-insensitively; a null
        /// active name hides them all.
        /// </summary>
        private void UpdateActiveIndicators()
        {
            foreach (KeyValuePair<string, System.Windows.Controls.Border> pair in _navIndicators)
            {
                pair.Value.Visibility = string.Equals(pair.Key, _activeNavName, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Changes the active item without rebuilding the rail, toggling only the already
        /// registered bars.
        /// </summary>
        private void SetActiveNavName(string navName)
        {
            _activeNavName = navName;
            UpdateActiveIndicators();
        }

        /// <summary>
        /// Fills the collapsed rail. A favorites icon opening a flyout appears when _favoriteNames
        /// is non-empty. It is followed by one icon per non-empty group, using the same one-child
        /// rule as the expanded list.
        /// </summary>
        private void RebuildCollapsedNav()
        {
            if (_favoriteNames.Count > 0) _navList.Children.Add(CreateIconEntry(MessageTexts.GU(), MessageTexts.Gt(), ModernShellTheme.Warning, new Action<FrameworkElement>(ShowFavoritesFlyout)));

            foreach (NavGroup navGroup in _visibleGroups)
            {
                if (navGroup?.Children == null || navGroup.Children.Count == 0) continue;

                // Each click handler closes over its own copy of the current group.
                NavGroup captured = navGroup;

                // Same one-child short-circuit as RebuildNavList — falls straight through to navigation on click.
                if (navGroup.Children.Count == 1 && string.Equals(navGroup.Key, navGroup.Children[0].Name, StringComparison.OrdinalIgnoreCase))
                {
                    _navList.Children.Add(CreateIconEntry(ResolveIconGlyph(captured.Key), captured.Children[0].Title, ModernShellTheme.Primary, _ => ExecuteNavigation(captured.Children[0].Name)));
                    continue;
                }

                // The flyout receives the group's full child list as stored, with no SearchOnly
                // filtering.
                _navList.Children.Add(CreateIconEntry(ResolveIconGlyph(captured.Key), captured.Title, ModernShellTheme.TextSoft, head => ShowGroupFlyout(head, captured.Title, captured.Children.ToList())));
            }
        }

        /// <summary>
        /// Builds a 44 DIP icon button whose tooltip carries the label. The button itself is passed
        /// to the handler so flyouts can anchor to it.
        /// </summary>
        private static UIElement CreateIconEntry(string iconText, string tooltip, System.Windows.Media.Brush iconBrush, Action<FrameworkElement> tapHandler)
        {
            WpfButton button = ModernShellTheme.IconButton(iconText, tooltip, ModernShellTheme.GhostButtonStyle, iconBrush, 44, 17);
            button.Margin = new Thickness(7, 2, 7, 2);
            button.Click += (sender, _) => tapHandler(button);
            return button;
        }

        /// <summary>
        /// Reuses the single _navFlyout popup, replacing its content each time and placing it at
        /// the tapped icon. Content flows right-to-left at a fixed 260 DIP width, and scrolls once
        /// it passes 520 DIP in height.
        /// </summary>
        private void ShowGroupFlyout(FrameworkElement target, string title, List<NavItem> items)
        {
            System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel
            {
                Width = 260,
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title,
                FontFamily = ModernShellTheme.UiFont,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = ModernShellTheme.Text,
                Margin = new Thickness(14, 8, 14, 6)
            });

            // A null list still opens the flyout, showing only the title.
            foreach (NavItem item in items ?? new List<NavItem>())
            {
                NavItem captured = item;
                WpfButton per = new WpfButton
                {
                    Style = ModernShellTheme.GhostButtonStyle,
                    Content = new System.Windows.Controls.TextBlock
                    {
                        Text = captured.Title,
                        FontFamily = ModernShellTheme.UiFont,
                        FontSize = 13,
                        Foreground = ModernShellTheme.TextSoft,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(6, 1, 6, 1)
                };
                per.Click += (_, __) =>
                {
                    // The flyout is closed before navigating, so it does not stay over the newly
                    // shown content.
                    _navFlyout.IsOpen = false;
                    ExecuteNavigation(captured.Name);
                };
                panel.Children.Add(per);
            }

            System.Windows.Controls.ScrollViewer scroll = new System.Windows.Controls.ScrollViewer
            {
                Content = panel,
                MaxHeight = 520,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            ModernShellTheme.ApplyThinScrollBars(scroll);

            _navFlyout.Child = WrapInPopupCard(scroll);
            _navFlyout.PlacementTarget = target;
            _navFlyout.IsOpen = true;
        }

        /// <summary>
        /// Maps a group or item key to its icon glyph. The key is compared with == (ordinal,
        /// case-sensitive) against a fixed sequence of values, and the first match wins. Keys that
        /// match nothing get the fallback glyph. Some different keys share the same glyph.
        /// </summary>
        private static string ResolveIconGlyph(string key)
        {
            // Null is treated as an empty string so the comparisons need no null checks.
            string value = key ?? string.Empty;

            if (value == UiStrings.aNH()) return UiStrings.CjC();
            if (value == UiStrings.aNi()) return UiStrings.HFD();
            if (value == UiStrings.aNY()) return UiStrings.iE();
            if (value == UiStrings.anx()) return UiStrings.iK();
            if (value == UiStrings.aoS()) return UiStrings.fqS();
            if (value == UiStrings.aMR()) return UiStrings.Cjg();
            if (value == UiStrings.apB()) return UiStrings.ftv();
            if (value == UiStrings.apY()) return UiStrings.CjF();
            if (value == UiStrings.aQj()) return UiStrings.CjI();
            if (value == UiStrings.aQY()) return UiStrings.fqS();
            if (value == UiStrings.aQD()) return UiStrings.IvM();
            if (value == UiStrings.aqj()) return UiStrings.IL();
            if (value == UiStrings.aqr()) return MessageTexts.GW();
            if (value == UiStrings.aqZ()) return MessageTexts.Gw();
            if (value == UiStrings.aRp()) return UiStrings.ecT();
            if (value == UiStrings.arD()) return UiStrings.CjC();
            if (value == UiStrings.arH()) return UiStrings.iH();
            if (value == UiStrings.aSf()) return UiStrings.CjD();
            if (value == UiStrings.amy()) return UiStrings.ftI();
            if (value == UiStrings.asV()) return MessageTexts.Gj();
            if (value == UiStrings.aTf()) return MessageTexts.GX();
            if (value == UiStrings.aTq()) return UiStrings.fNc();
            if (value == UiStrings.atc()) return MessageTexts.Gk();

            return UiStrings.ecv();
        }

        /// <summary>
        /// Returns the glyph of the group that contains navName, or the fallback glyph when no
        /// visible group holds it.
        /// </summary>
        private string ResolveGroupIcon(string navName)
        {
            NavGroup group = FindGroupByName(navName);
            if (group != null && group.Children.Count == 1 && string.Equals(group.Key, navName, StringComparison.OrdinalIgnoreCase)) return ResolveIconGlyph(group.Key);
            return ResolveIconGlyph(group?.Key);
        }

        /// <summary>
        /// True when the cursor currently sits over this window's search box or its open
        /// suggestions popup, tested in screen coordinates.
        /// </summary>
        private bool IsPointerNearSearch()
        {
            try
            {
                // WinForms Cursor.Position gives screen coordinates, which PointFromScreen
                // converts into each element's own coordinate space.
                System.Drawing.Point screen = System.Windows.Forms.Cursor.Position;
                Point p = new Point(screen.X, screen.Y);

                if (_searchBox != null && _searchBox.IsVisible)
                {
                    Point local = _searchBox.PointFromScreen(p);
                    // The box is tested with tolerance: 36 left, 8 above, 60 right, 16 below. A
                    // 200x30 box accepts X from -36 to 260 and Y from -8 to 46.
                    if (local.X >= -36 && local.Y >= -8 && local.X <= _searchBox.ActualWidth + 60 && local.Y <= _searchBox.ActualHeight + 16) return true;
                }

                FrameworkElement popupChild = _searchPopup?.Child as FrameworkElement;
                if (popupChild != null && popupChild.IsVisible)
                {
                    Point local = popupChild.PointFromScreen(p);
                    // The popup content is tested against its exact bounds, with no margin.
                    if (local.X >= 0 && local.Y >= 0 && local.X <= popupChild.ActualWidth && local.Y <= popupChild.ActualHeight) return true;
                }
            }
            catch
            {
            }

            // Any exception in the conversion ends up here as false. PointFromScreen can throw
            // when an element has no presentation source.
            return false;
        }

        /// <summary>
        /// Hooks a WinForms message filter that sees mouse messages for this window. The flag
        /// prevents a second filter from being added.
        /// </summary>
        private void InstallSearchMessageFilter()
        {
            if (_searchOutsideFilterInstalled) return;
            _searchOutsideFilter = new SearchOutsideMouseFilter(this);
            System.Windows.Forms.Application.AddMessageFilter(_searchOutsideFilter);
            _searchOutsideFilterInstalled = true;
        }

        /// <summary>
        /// Safe to call repeatedly. The flag and reference are cleared even when
        /// RemoveMessageFilter throws.
        /// </summary>
        private void RemoveSearchMessageFilter()
        {
            if (!_searchOutsideFilterInstalled || _searchOutsideFilter == null) return;
            try
            {
                System.Windows.Forms.Application.RemoveMessageFilter(_searchOutsideFilter);
            }
            catch
            {
                // Idempotent cleanup during close/handle teardown.
            }
            _searchOutsideFilterInstalled = false;
            _searchOutsideFilter = null;
        }

        /// <summary>
        /// The order is: close the popup, then stop watching outside clicks, then clear the search
        /// UI. Exceptions at any step are swallowed.
        /// </summary>
        private void CloseSearchPopup()
        {
            try
            {
                if (_searchPopup != null) _searchPopup.IsOpen = false;
                RemoveSearchMessageFilter();
                ClearSearchUi();
            }
            catch
            {
                // Best-effort: never let search housekeeping interfere with the click itself.
            }
        }
    }
}
