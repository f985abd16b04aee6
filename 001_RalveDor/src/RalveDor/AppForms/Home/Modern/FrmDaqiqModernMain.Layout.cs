/*
 * Builds the modern main window as a WinForms shell that hosts WPF parts through ElementHost. The
 * constructor sets the window's properties and calls BuildShell; Load then runs StartShell and
 * FormClosed runs CleanUpShell. BuildShell creates the rail, the header with its search popup, and
 * the status bar, and docks their hosts around the _content panel, where StartShell places the
 * home form. Typing in the search box goes to OnSearchTextChanged, which cancels the previous
 * search through the shared _searchCancel source and starts a new one with flags taken from the
 * visible menu. OnSearchKeyDown moves through the results and runs them.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Forms.Integration;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Permission;
using WinForms = System.Windows.Forms;

namespace RalveDor.AppForms.Home.Modern
{
    /// <summary>
    /// Assembles the modern window from its pieces: the side rail on the start edge, the header
    /// with the search box and the bell, the status bar (BuildTopBar) at the bottom, and the home
    /// view filling the rest. Screens open as windows owned by this one (OpenFormInTab).
    /// </summary>
    public sealed partial class FrmDaqiqModernMain
    {
        /// <summary>
        /// Fill panel that receives the embedded home form in StartShell. It exists from
        /// construction, so BuildShell can add it before any docked host.
        /// </summary>
        private readonly WinForms.Panel _content = new WinForms.Panel { Dock = WinForms.DockStyle.Fill };
        /// <summary>
        /// Source for the latest search. Each keystroke cancels it and replaces it, and
        /// CleanUpShell cancels the last one when the window closes.
        /// </summary>
        private CancellationTokenSource _searchCancel;

        public FrmDaqiqModernMain()
        {
            _central = new CentralHost(this);
            Name = nameof(FrmDaqiqModernMain);
            Text = WinForms.Application.ProductName;
            RightToLeft = WinForms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = WinForms.FormStartPosition.CenterScreen;
            WindowState = WinForms.FormWindowState.Maximized;
            // The window can't be resized below 1100 by 680 pixels.
            MinimumSize = new System.Drawing.Size(1100, 680);
            BuildShell();
            // Loading groups, the clock and the timers waits until Load. FormClosed undoes this
            // work through CleanUpShell.
            Load += (s, e) => StartShell();
            FormClosed += (s, e) => CleanUpShell();
        }

        private void BuildShell()
        {
            // ----- side rail: filter box, groups, collapse button
            _navList = new StackPanel();
            _navScroller = new ScrollViewer { Content = _navList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            ModernShellTheme.ApplyThinScrollBars(_navScroller);
            _navFilterBox = new TextBox { FontFamily = ModernShellTheme.UiFont, FontSize = 13, Height = 30, Padding = new Thickness(8, 4, 8, 4) };
            // Each change to the filter text rebuilds the rail list at once, with no delay between
            // keystrokes.
            _navFilterBox.TextChanged += (s, e) => RebuildNavList();
            _navFilterFrame = new Border { Child = _navFilterBox, Margin = new Thickness(10, 10, 10, 6) };
            _navCollapseButton = new System.Windows.Controls.Button { Style = ModernShellTheme.GhostButtonStyle, Height = 36, Margin = new Thickness(8, 4, 8, 8) };
            _navCollapseButton.Click += (s, e) => SetNavCollapsed(!NavCollapsed, true);
            DockPanel rail = new DockPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft };
            DockPanel.SetDock(_navFilterFrame, System.Windows.Controls.Dock.Top);
            DockPanel.SetDock(_navCollapseButton, System.Windows.Controls.Dock.Bottom);
            rail.Children.Add(_navFilterFrame);
            rail.Children.Add(_navCollapseButton);
            rail.Children.Add(_navScroller);
            _navHost = new Border
            {
                Background = ModernShellTheme.Surface, BorderBrush = ModernShellTheme.Line,
                BorderThickness = new Thickness(1, 0, 0, 0), Width = Dip(NavExpandedWidthDip), Child = rail
            };
            // The host starts at the expanded width. The SizeChanged handler below rounds up
            // afterwards, so a rail 239.4 wide gets a 240-pixel host, not a 239-pixel one that
            // would cut off its last column.
            ElementHost railHost = new ElementHost { Dock = WinForms.DockStyle.Right, Width = (int)NavExpandedWidthDip, Child = _navHost };
            // The rail's WinForms host follows the width the rail takes when it collapses or expands.
            ((FrameworkElement)_navHost).SizeChanged += (s, e) => railHost.Width = (int)Math.Ceiling(e.NewSize.Width);

            // ----- header: search box with its results popup, and the bell
            _searchBox = new TextBox { FontFamily = ModernShellTheme.UiFont, FontSize = 13, Width = 420, Height = 30, Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
            // Text changes go to OnSearchTextChanged, and PreviewKeyDown goes to OnSearchKeyDown.
            // The preview event reaches the handler before the TextBox acts on arrows or Enter.
            _searchBox.TextChanged += (s, e) => OnSearchTextChanged();
            _searchBox.PreviewKeyDown += OnSearchKeyDown;
            _searchResults = new StackPanel();
            ScrollViewer resultsScroll = new ScrollViewer { Content = _searchResults, MaxHeight = 460, Width = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // With StaysOpen true, the popup does not close when a click lands outside it. It
            // closes in code instead: on empty text, or on Escape through CloseSearchPopup.
            _searchPopup = new Popup
            {
                PlacementTarget = _searchBox, Placement = PlacementMode.Bottom, StaysOpen = true, AllowsTransparency = true,
                Child = WrapPopup(resultsScroll)
            };
            // The star column takes all the width the auto column leaves for the bell. With
            // right-to-left flow, column 0 (the search box) sits on the right and the bell sits on
            // the left.
            Grid header = new Grid { Background = ModernShellTheme.Navy, FlowDirection = System.Windows.FlowDirection.RightToLeft };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(_searchBox);
            UIElement bell = BuildBellButton();
            Grid.SetColumn(bell, 1);
            header.Children.Add(bell);
            ElementHost headerHost = new ElementHost { Dock = WinForms.DockStyle.Top, Height = 52, Child = header };

            // ----- status bar
            ElementHost statusHost = new ElementHost { Dock = WinForms.DockStyle.Bottom, Height = 32, Child = BuildTopBar() };

            // The fill panel is added first so the docked hosts take their edges around it.
            Controls.Add(_content);
            // WinForms docks controls from the last added to the first. So railHost claims its
            // whole edge first, and the 32-high status bar and 52-high header then span only the
            // width beside the rail.
            Controls.Add(headerHost);
            Controls.Add(statusHost);
            Controls.Add(railHost);
        }

        /// <summary>
        /// The groups, fiscal year, database label, clock and notification timer start first. The
        /// home view is added only when FrmModernHome.CanOpen allows it; otherwise _content stays
        /// empty and _home stays null.
        /// </summary>
        private void StartShell()
        {
            LoadVisibleGroups();
            EnsureFiscalYearSelected();
            RefreshDatabaseLabel();
            StartClock();
            StartNotificationTimer();
            if (!FrmModernHome.CanOpen()) return;
            // A Form must have TopLevel set to false before it can go into another control's
            // Controls collection, because WinForms rejects a top-level form there.
            _home = new FrmModernHome(this) { TopLevel = false, Dock = WinForms.DockStyle.Fill };
            _content.Controls.Add(_home);
            _home.Show();
        }

        /// <summary>
        /// Runs on FormClosed. It sets _cleanedUp first, then cancels any search, stops the clock
        /// and notification timers, removes the search message filter and lets the home form close.
        /// _home is null-checked because StartShell may not have created it.
        /// </summary>
        private void CleanUpShell()
        {
            _cleanedUp = true;
            _searchCancel?.Cancel();
            StopClock();
            StopNotificationTimers();
            RemoveSearchMessageFilter();
            _home?.AllowClose();
        }

        /// <summary>
        /// Each keystroke clears the results and starts a new search. What the search may show
        /// follows the menu the user sees: items, accounts and invoices only when their screens
        /// are in the visible menu, costs only for an administrator.
        /// </summary>
        private void OnSearchTextChanged()
        {
            // The text is trimmed first, so "  abc " searches for "abc" and a box holding only
            // spaces counts as empty.
            string q = (_searchBox.Text ?? string.Empty).Trim();
            ClearSearchUi();
            // The previous search is cancelled before the empty check, so clearing the box also
            // stops it.
            _searchCancel?.Cancel();
            if (q.Length == 0)
            {
                _searchPopup.IsOpen = false;
                RemoveSearchMessageFilter();
                return;
            }
            // A new source is created for each search. Its token, _entitySearchGeneration and the
            // "..." hint element added below all go to SearchEntitiesAsync.
            _searchCancel = new CancellationTokenSource();
            UIElement hint = CreateSearchMessage("...");
            _searchResults.Children.Add(hint);
            _searchPopup.IsOpen = true;
            InstallSearchMessageFilter();
            // Items need two things: inventory and warehouses visible for the business type, and a
            // visible Items entry.
            bool canSeeItems = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible() && FindVisibleItem(ConstNavigationNames.Items) != null;
            bool canSeeAccounts = FindVisibleItem(ConstNavigationNames.AccountStatement) != null;
            bool canSeeInvoices = FindVisibleItem(ConstNavigationNames.InvoiceReview) != null;
            bool canMovement = FindVisibleItem(ConstNavigationNames.ItemMovement) != null;
            // The task is discarded, so this handler returns at once. The flags are positional,
            // and several repeat (canSeeInvoices and canSeeAccounts three times each, canSeeItems
            // twice), so their order must match SearchEntitiesAsync's parameter list.
            _ = SearchEntitiesAsync(q, canSeeItems, canSeeAccounts, canSeeInvoices, _searchCancel.Token, _entitySearchGeneration, hint,
                PermissionService.IsCurrentUserAdministrator, canSeeInvoices, canSeeItems, canMovement, canSeeAccounts, canSeeAccounts, canSeeInvoices);
        }

        private void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Down, Up, Enter and Escape are handled and marked Handled; other keys reach the
            // TextBox as usual.
            switch (e.Key)
            {
                case Key.Down:
                    // Down moves the selection by +1 and Up by -1. Whether the index wraps or
                    // stops at the ends is up to MoveSearchSelection.
                    MoveSearchSelection(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveSearchSelection(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // Enter runs the selected row's action only when _searchIndex lies inside
                    // _searchRowActions. An index of -1 or one past the end runs nothing but still
                    // marks the key handled.
                    if (_searchIndex >= 0 && _searchIndex < _searchRowActions.Count) _searchRowActions[_searchIndex]();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    CloseSearchPopup();
                    e.Handled = true;
                    break;
            }
        }
    }
}
