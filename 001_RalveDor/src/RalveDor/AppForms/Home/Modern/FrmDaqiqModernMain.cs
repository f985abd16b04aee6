/*
 * Holds the modern main window's shared state and the members its other partial pieces call.
 * Navigation flows through ExecuteNavigation, which asks NavigationRouter whether a name is an
 * action or a screen, then runs it, reuses an open form from _tabs, or hosts a new one, and
 * finally updates the active name and the recent list. Notification snapshots are loaded on the
 * thread pool, applied to the bell badge and announced through NotificationsChanged. Search rows
 * are built by AddSearchRow into two parallel lists indexed by _searchIndex, and ClearSearchUi
 * bumps a generation counter so that a search still in flight discards its results. Window chrome
 * starts native move and size drags through Win32 calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using WinForms = System.Windows.Forms;

namespace RalveDor.AppForms.Home.Modern
{
    /// <summary>
    /// The modern main window's state and the members its partial pieces call: the side rail,
    /// the search popup, the status bar, the notification bell, the hosted screens and the
    /// IModernHomeHost surface the home view reads.
    /// </summary>
    public sealed partial class FrmDaqiqModernMain
    {
        // Navigation names of the screens the host policy opens as popups (hidden-style: each is its own name).
        public const string NavName_QuickAddPersonWithCar = nameof(NavName_QuickAddPersonWithCar);
        public const string NavName_QuickAddPerson = nameof(NavName_QuickAddPerson);
        public const string NavName_QuickAddCar = nameof(NavName_QuickAddCar);
        public const string NavName_InventoryYard = nameof(NavName_InventoryYard);
        public const string NavName_QuickAddSale = nameof(NavName_QuickAddSale);
        public const string NavName_YardOperations = nameof(NavName_YardOperations);
        public const string NavName_YardMovement = nameof(NavName_YardMovement);
        public const string NavName_PaintContinueReport = nameof(NavName_PaintContinueReport);
        public const string NavName_BackupRestoreTool = nameof(NavName_BackupRestoreTool);
        public const string NavName_HelpAbout = nameof(NavName_HelpAbout);

        private const double NavExpandedWidthDip = 264;
        private const double NavCollapsedWidthDip = 58;
        /// <summary>Most side-rail search hits shown at once.</summary>
        private const int TabsHeightDip = 36;
        /// <summary>
        /// One minute between periodic notification refreshes (60000 ms).
        /// </summary>
        private const int NotificationIntervalMs = 60000;
        /// <summary>
        /// GetResizeHitCode treats only a band this many units deep at the top of the window as a
        /// resize edge.
        /// </summary>
        private const int ResizeEdgeDip = 6;

        // ----- side rail
        private bool NavCollapsed;
        private bool NavCollapsePreferenceSaved;
        private FrameworkElement _navHost;
        private ScrollViewer _navScroller;
        private StackPanel _navList;
        private FrameworkElement _navFilterFrame;
        private TextBox _navFilterBox;
        private System.Windows.Controls.Button _navCollapseButton;
        /// <summary>
        /// With StaysOpen false the flyout closes itself on a click outside it, and it opens to the
        /// left of its placement target.
        /// </summary>
        private Popup _navFlyout = new Popup { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Left };
        private List<NavGroup> _visibleGroups = new List<NavGroup>();
        /// <summary>
        /// Every name-keyed collection here ignores case, so "Items" and "items" resolve to the
        /// same entry.
        /// </summary>
        private Dictionary<string, NavItem> _visibleByName = new Dictionary<string, NavItem>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Border> _navIndicators = new Dictionary<string, Border>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, FrameworkElement> _navGroupHeaders = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, FrameworkElement> _navGroupLastChildren = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ToggleGroup relies on Remove's return value to tell whether the group was expanded, so a
        /// key is never stored twice.
        /// </summary>
        private readonly HashSet<string> _expandedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _favoriteNames = new List<string>();
        /// <summary>
        /// Ordered most recent first and capped at 8 entries by ExecuteNavigation.
        /// </summary>
        private readonly List<NavItem> _recentItems = new List<NavItem>();
        private string _navExpandFocusPendingKey;
        private string _activeNavName;

        // ----- search
        private TextBox _searchBox;
        private StackPanel _searchResults;
        private Popup _searchPopup;
        /// <summary>
        /// Kept parallel with _searchRowButtons: AddSearchRow appends to both together and
        /// ClearSearchUi clears both, so index i names the same row in each list, and _searchIndex
        /// points into them with -1 meaning no selection.
        /// </summary>
        private readonly List<Action> _searchRowActions = new List<Action>();
        private readonly List<System.Windows.Controls.Button> _searchRowButtons = new List<System.Windows.Controls.Button>();
        private int _searchIndex = -1;
        /// <summary>
        /// Each search captures this value when it starts and stops applying results once the value
        /// has moved on.
        /// </summary>
        private int _entitySearchGeneration;
        private SearchOutsideMouseFilter _searchOutsideFilter;
        private bool _searchOutsideFilterInstalled;

        // ----- status bar
        private List<FiscalYearRow> _fiscalYears = new List<FiscalYearRow>();
        private int _todayFiscalYearId;
        private TextBlock _dbText;
        private TextBlock _fiscalText;
        private System.Windows.Controls.Button _fiscalButton;
        private Popup _fiscalPopup;
        private TextBlock _costCenterText;
        private int _costCenterQuery;
        private int _costCenterShownId;
        private TextBlock _syncText;
        private Border _connectionDot;
        private TextBlock _connectionText;
        private TextBlock _clockText;
        private WinForms.Timer _clockTimer;

        // ----- notifications
        private WinForms.Timer _notificationTimer;
        private WinForms.Timer _notificationDebounce;
        private Popup _bellPopup;
        private Border _bellBadge;
        private TextBlock _bellBadgeText;
        private Popup _userPopup;
        /// <summary>
        /// Stays null until the first refresh. ApplyNotificationSnapshot counts a null snapshot as
        /// zero notifications.
        /// </summary>
        private NotificationSnapshot _notificationSnapshot;
        private bool _notificationRefreshFailureReported;
        private string _notificationRefreshFailureToken;
        /// <summary>
        /// Set while a refresh is in flight so that RefreshNotificationsAsync schedules one more
        /// refresh after applying its snapshot.
        /// </summary>
        private bool _notificationRefreshPending;
        private bool _notificationCenterOpen;
        /// <summary>
        /// The async paths check this after every await, because the form can be torn down while
        /// they wait.
        /// </summary>
        private bool _cleanedUp;

        // ----- hosted screens
        private FrmModernHome _home;
        private readonly CentralHost _central;
        /// <summary>
        /// Maps a navigation name, or the form's Name when none is given, to the hosted form.
        /// OpenFormInTab adds entries, and both the FormClosed handler and TryActivateTab remove
        /// them.
        /// </summary>
        private readonly Dictionary<string, WinForms.Form> _tabs = new Dictionary<string, WinForms.Form>(StringComparer.OrdinalIgnoreCase);

        // ================================================================ IModernHomeHost

        public event Action<NotificationSnapshot> NotificationsChanged;
        public event Action RecentItemsChanged;
        public event Action NavVisibilityChanged;

        public NotificationSnapshot CurrentNotifications => _notificationSnapshot;

        public IReadOnlyList<NavItem> RecentItems => _recentItems.AsReadOnly();

        /// <summary>
        /// Public entry point for the home view. It goes through ExecuteNavigation, so failures are
        /// logged instead of reaching the caller.
        /// </summary>
        public void OpenNav(string navName)
        {
            ExecuteNavigation(navName);
        }

        public void OpenNotificationCenter()
        {
            ShowNotificationCenter();
        }

        // ================================================================ navigation

        /// <summary>
        /// An action runs through the router; a screen reuses its open tab or is created by the
        /// router and hosted. The item becomes the active and most recent entry.
        /// </summary>
        private void ExecuteNavigation(string navName)
        {
            // A blank name, or a window that has been cleaned up, returns before anything is
            // recorded.
            if (string.IsNullOrWhiteSpace(navName) || _cleanedUp) return;
            try
            {
                // An action runs with this window as host and opens no tab. The result of
                // TryRunAction is not checked, so the name still becomes active and recent.
                if (NavigationRouter.GetRouteKind(navName) == NavItemKind.Action)
                {
                    NavigationRouter.TryRunAction(navName, this);
                }
                else if (!TryActivateTab(navName))
                {
                    WinForms.Form form = NavigationRouter.CreateScreen(navName, this);
                    // When the router produces no form, the method returns before the active name
                    // or the recent list changes.
                    if (form == null) return;
                    OpenFormInTab(form, navName);
                }
                SetActiveNavName(navName);
                // Only items visible to the current user enter the recent list.
                NavItem item = FindVisibleItem(navName);
                if (item != null)
                {
                    // Removing and then inserting at the front moves an item to the front. For
                    // example, opening B with recents [A, B, C] gives [B, A, C].
                    _recentItems.RemoveAll(r => string.Equals(r.Name, item.Name, StringComparison.OrdinalIgnoreCase));
                    _recentItems.Insert(0, item);
                    // Keeps at most 8 recents, so opening a ninth distinct item drops the oldest
                    // one.
                    if (_recentItems.Count > 8) _recentItems.RemoveRange(8, _recentItems.Count - 8);
                    RecentItemsChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; no dialog is shown.
                ReportUnexpected(ex, DaqiqErrorCategory.Ui);
            }
        }

        /// <summary>Hosts a screen owned by this window under its navigation name.</summary>
        public void OpenFormInTab(WinForms.Form form, string navName)
        {
            if (form == null || form.IsDisposed) return;
            // Falls back to form.Name. If both names are blank, the form is shown but not tracked,
            // and TryActivateTab cannot find it later.
            string key = string.IsNullOrWhiteSpace(navName) ? form.Name : navName;
            if (!string.IsNullOrWhiteSpace(key))
            {
                // The indexer overwrites an earlier form under the same key. That form is not
                // closed here; it is simply no longer tracked.
                _tabs[key] = form;
                // The handler removes the entry only if it still holds this form, so a replaced
                // form closing later does not evict its successor.
                form.FormClosed += (s, e) =>
                {
                    if (_tabs.TryGetValue(key, out WinForms.Form open) && ReferenceEquals(open, form)) _tabs.Remove(key);
                };
            }
            // Show(this) makes the screen an owned window of the main form. A form that is already
            // visible is only activated.
            if (!form.Visible) form.Show(this);
            form.Activate();
        }

        public bool TryActivateTab(string navName)
        {
            // A blank or unknown name returns false, which leads ExecuteNavigation to create a new
            // screen.
            if (string.IsNullOrWhiteSpace(navName) || !_tabs.TryGetValue(navName, out WinForms.Form form)) return false;
            // A disposed form left in the map is purged and reported as not open, so a fresh one
            // gets created.
            if (form.IsDisposed) { _tabs.Remove(navName); return false; }
            // A minimized screen is restored before activation so it actually comes into view.
            if (form.WindowState == WinForms.FormWindowState.Minimized) form.WindowState = WinForms.FormWindowState.Normal;
            form.Activate();
            return true;
        }

        private bool IsUnavailableNavItem(NavItem item)
        {
            // Null items and items no longer visible to the user count as unavailable.
            return item == null || FindVisibleItem(item.Name) == null;
        }

        private bool IsStarRemoved(string navName)
        {
            // Returns true when the name is in _favoriteNames, compared without case. A null name
            // is checked as an empty string.
            return _favoriteNames.Contains(navName ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        private void ToggleFavorite(string navName)
        {
            if (string.IsNullOrWhiteSpace(navName)) return;
            // Case-insensitive lookup, so toggling "items" removes a favorite stored as "Items".
            int at = _favoriteNames.FindIndex(n => string.Equals(n, navName, StringComparison.OrdinalIgnoreCase));
            if (at >= 0) _favoriteNames.RemoveAt(at);
            else _favoriteNames.Add(navName);
            // The rail is rebuilt so that the favorites section reflects the change.
            RebuildNavList();
        }

        private void ToggleGroup(NavGroup group)
        {
            if (group == null || string.IsNullOrWhiteSpace(group.Key)) return;
            // Remove returns true when the group was expanded, so expand comes out true only for a
            // group that was collapsed. This single call both reads and clears the state.
            bool expand = !_expandedGroups.Remove(group.Key);
            if (expand) _expandedGroups.Add(group.Key);
            // A focus request is left pending only when a group expands. Collapsing clears any
            // earlier request.
            _navExpandFocusPendingKey = expand ? group.Key : null;
            RebuildNavList(expand ? group.Key : null);
        }

        private void ShowFavoritesFlyout(FrameworkElement target)
        {
            // Favorites that are unknown or hidden from the user are dropped, and the stored order
            // is kept.
            ShowGroupFlyout(target, Messages.MessageTexts.Gt(), _favoriteNames.Select(FindVisibleItem).Where(i => i != null).ToList());
        }

        private bool IsScrollTargetAlreadyVisible(string groupKey)
        {
            // Returns false when there is no scroller, when no header is registered for the key,
            // or when the header is not shown.
            if (_navScroller == null || !_navGroupHeaders.TryGetValue(groupKey, out FrameworkElement head) || !head.IsVisible) return false;
            // Uses the group's last child as the bottom when it is visible, otherwise the header
            // alone.
            FrameworkElement last = _navGroupLastChildren.TryGetValue(groupKey, out FrameworkElement l) && l.IsVisible ? l : head;
            // Positions are measured relative to the scroller. The group fits when its top is at
            // or below 0 and its bottom is within the viewport height. For example, top 20 and
            // bottom 300 with a 280-unit viewport gives false.
            double top = head.TransformToAncestor(_navScroller).Transform(new Point(0, 0)).Y;
            double bottom = last.TransformToAncestor(_navScroller).Transform(new Point(0, last.ActualHeight)).Y;
            return top >= 0 && bottom <= _navScroller.ViewportHeight;
        }

        private void FocusNavExpandAnimated(string groupKey, int attempt)
        {
            // The pending key is cleared first, so the focus request is consumed even when no
            // header is found.
            _navExpandFocusPendingKey = null;
            // Prefers BringIntoView on the registered header. Otherwise it scrolls to the list
            // child whose Tag matches the key.
            if (_navGroupHeaders.TryGetValue(groupKey, out FrameworkElement head)) head.BringIntoView();
            else SmoothScrollComponent.ScrollToItem(_navScroller, _navList, groupKey);
        }

        private static double Dip(double value)
        {
            // Returns its input unchanged, so DIP values are used as they are, without scaling.
            return value;
        }

        private void SaveSetting(string key, string value)
        {
            try
            {
                // Saved under user id 0 when nobody is signed in. A failure is logged as a
                // database error and not rethrown.
                DaqiqSettingsService.Set(key, value, Auth.CurrentUser?.UserID ?? 0, nameof(SaveSetting));
            }
            catch (Exception ex)
            {
                ReportUnexpected(ex, DaqiqErrorCategory.Database);
            }
        }

        // ================================================================ popups and chrome

        private static UIElement WrapPopup(UIElement content)
        {
            // Differs from WrapInPopupCard only in vertical padding: 6 here, 4 there.
            return ModernShellTheme.Card(content, new Thickness(0, 6, 0, 6));
        }

        private static UIElement WrapInPopupCard(UIElement content)
        {
            return ModernShellTheme.Card(content, new Thickness(0, 4, 0, 4));
        }

        private void PrepareOwnedDialog(Window window)
        {
            // Dialogs open centred on their owner and laid out right to left.
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.FlowDirection = System.Windows.FlowDirection.RightToLeft;
        }

        /// <summary>Buttons, text boxes and other interactive parts of the title bar keep their own clicks.</summary>
        private static bool IsInteractiveSource(DependencyObject source)
        {
            // Walks up the visual parent for Visual nodes and the logical parent otherwise, so
            // text elements that are not Visuals, such as a Run, still reach their enclosing
            // control.
            for (DependencyObject node = source; node != null; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                // Buttons, text boxes and Selector controls such as combo boxes count as
                // interactive.
                if (node is ButtonBase || node is System.Windows.Controls.Primitives.TextBoxBase || node is Selector) return true;
            }
            return false;
        }

        /// <summary>12, 13 and 14 are the top, top-left and top-right sizing codes; 0 is no edge.</summary>
        private int GetResizeHitCode(Grid root, Point p)
        {
            // A maximized window never resizes. Points more than 6 units below the top are not an
            // edge.
            if (WindowState == WinForms.FormWindowState.Maximized || p.Y > ResizeEdgeDip) return 0;
            // For example, (3, 2) returns 13 for top-left, a point within 6 of the right edge
            // returns 14, and (200, 4) on a wider window returns 12.
            if (p.X <= ResizeEdgeDip) return 13;
            if (p.X >= root.ActualWidth - ResizeEdgeDip) return 14;
            return 12;
        }

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private void BeginResizeDrag(int hitCode)
        {
            // Mouse capture is released so the message below can start Windows' own move or size
            // loop.
            ReleaseCapture();
            // Sends WM_NCLBUTTONDOWN with the hit-test code as wParam, which makes Windows treat
            // the press as one on that part of the frame.
            SendMessage(Handle, 0xA1, new IntPtr(hitCode), IntPtr.Zero);
        }

        private void BeginWindowDrag()
        {
            // HTCAPTION: the press moves the window as a title-bar drag.
            BeginResizeDrag(2);
        }

        private void ToggleMaximized()
        {
            // Flips between Maximized and Normal. A minimized window becomes Maximized.
            WindowState = WindowState == WinForms.FormWindowState.Maximized ? WinForms.FormWindowState.Normal : WinForms.FormWindowState.Maximized;
        }

        private void RunUserMenuAction(Action action, string operation)
        {
            try
            {
                // A null action does nothing. A failure is logged with the operation text used as
                // both the operation and the message.
                action?.Invoke();
            }
            catch (Exception ex)
            {
                LogError(ex, DaqiqErrorCategory.Ui, operation, operation);
            }
        }

        private void OpenSyncSetting()
        {
            OpenSettings();
        }

        // ================================================================ errors

        private void ReportError(Exception ex, MelroliaErrorCategory category, string operation, string uiMessage, bool includeDetails, string entityRef)
        {
            // The token returned by the log call is passed to PresentToUser, so the message shown
            // can refer to the logged entry.
            string token = MelroliaErrorHandling.LogException(ex, category, operation, Name, null, uiMessage, null, null, entityRef, MelroliaErrorSeverity.Error);
            MelroliaErrorHandling.PresentToUser(ClsMain.Instance, uiMessage, token, MelroliaErrorSeverity.Error, false, includeDetails);
        }

        private void ReportUnexpected(Exception ex, DaqiqErrorCategory category)
        {
            // Only logs; nothing is presented to the user here.
            MelroliaErrorHandling.TryLogException(ex, category, MelroliaErrorHandling.MethodName(), Name);
        }

        private void LogError(Exception ex, DaqiqErrorCategory category, string operation, string uiMessage, bool updateStatusBar = false)
        {
            MelroliaErrorHandling.TryLogException(ex, category, operation, Name, null, uiMessage);
            // The status-bar text changes only when asked to and once the connection label has
            // been built.
            if (updateStatusBar && _connectionText != null) _connectionText.Text = uiMessage;
        }

        // ================================================================ notifications

        private void PublishNotifications()
        {
            // Stops any pending debounce so this immediate refresh takes its place. The task is
            // discarded because RefreshNotificationsAsync catches load failures itself.
            _notificationDebounce?.Stop();
            _ = RefreshNotificationsAsync();
        }

        private void RefreshNotificationNow()
        {
            _ = RefreshNotificationsAsync();
        }

        private Task<NotificationSnapshot> LoadNotificationSnapshotAsync()
        {
            // Options are read on the UI thread before the background load. Settings and
            // depreciation depend on administrator status, and inventory on the business-type
            // setting.
            NotificationLoader loader = new NotificationLoader
            {
                options = new NotificationLoadOptions
                {
                    CanViewSettings = PermissionService.IsCurrentUserAdministrator,
                    CanViewPendingJournals = true,
                    CanViewInvoices = true,
                    CanViewSales = true,
                    CanViewInventory = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible(),
                    CanRunDepreciation = PermissionService.IsCurrentUserAdministrator
                }
            };
            // The load runs on the thread pool. Its exception surfaces at the await in
            // RefreshNotificationsAsync.
            return Task.Run(new Func<NotificationSnapshot>(loader.LoadNotifications));
        }

        private static NotificationSnapshot CreateFailedNotificationSnapshot(string logToken)
        {
            NotificationSnapshot snapshot = new NotificationSnapshot();
            // A single critical item carries the log token as its message, with a count of 1.
            snapshot.Items.Add(new NotificationItem
            {
                Key = nameof(CreateFailedNotificationSnapshot),
                Severity = NotificationSeverity.Critical,
                Title = Messages.MessageTexts.NotificationRefreshFailedTitle(),
                Message = logToken,
                Count = 1
            });
            return snapshot;
        }

        private void ApplyNotificationSnapshot(NotificationSnapshot snapshot)
        {
            _notificationSnapshot = snapshot;
            // A null snapshot counts as zero notifications.
            int count = snapshot?.ActionableCount ?? 0;
            if (_bellBadge != null)
            {
                // For example, 5 shows "5" and 150 shows "99+".
                _bellBadgeText.Text = count > 99 ? "99+" : count.ToString();
                // Hidden rather than Collapsed keeps the badge's layout space, so the bell does
                // not shift.
                _bellBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Hidden;
            }
            // Listeners are notified even when the snapshot is null.
            NotificationsChanged?.Invoke(snapshot);
        }

        private void OpenNotificationTarget(string navName, string title)
        {
            // Only the navigation name is used; the title is ignored and a blank name does
            // nothing.
            if (!string.IsNullOrWhiteSpace(navName)) ExecuteNavigation(navName);
        }

        // ================================================================ search

        private static UIElement CreateSearchGroupHeader(string title)
        {
            return new TextBlock
            {
                Text = title, FontFamily = ModernShellTheme.UiFont, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = ModernShellTheme.Muted, Margin = new Thickness(14, 8, 14, 2)
            };
        }

        private static UIElement CreateSearchMessage(string text)
        {
            return new TextBlock
            {
                Text = text, FontFamily = ModernShellTheme.UiFont, FontSize = 12.5, Foreground = ModernShellTheme.Muted,
                Margin = new Thickness(14, 8, 14, 8), TextWrapping = TextWrapping.Wrap
            };
        }

        private void AddSearchRow(string title, string detail, string trailing, Action action)
        {
            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title ?? string.Empty, FontFamily = ModernShellTheme.UiFont, FontSize = 13, Foreground = ModernShellTheme.Text, TextTrimming = TextTrimming.CharacterEllipsis });
            if (!string.IsNullOrWhiteSpace(detail))
                text.Children.Add(new TextBlock { Text = detail, FontFamily = ModernShellTheme.UiFont, FontSize = 11, Foreground = ModernShellTheme.Faint, TextTrimming = TextTrimming.CharacterEllipsis });
            content.Children.Add(text);
            if (!string.IsNullOrWhiteSpace(trailing))
            {
                TextBlock right = new TextBlock { Text = trailing, FontFamily = ModernShellTheme.UiFont, FontSize = 12, Foreground = ModernShellTheme.TextSoft, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(right, 1);
                content.Children.Add(right);
            }
            System.Windows.Controls.Button row = new System.Windows.Controls.Button
            {
                Style = ModernShellTheme.GhostButtonStyle, Content = content,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(6, 1, 6, 1)
            };
            // The same delegate serves both the click and keyboard activation, and it closes the
            // popup before running the row's action.
            Action run = () => { CloseSearchPopup(); action(); };
            row.Click += (s, e) => run();
            // Appended to the actions, the buttons and the panel together so that the indices stay
            // aligned.
            _searchRowActions.Add(run);
            _searchRowButtons.Add(row);
            _searchResults.Children.Add(row);
        }

        private void AddItemSearchRow(int itemId, int unitId, string code, string name, string unitName, string barcode,
            decimal quantity, decimal cost, decimal price, decimal secondPrice,
            bool showCost, bool canSaleInvForItems, bool canEditItem, bool canMovement)
        {
            // Joins the non-blank parts using the current culture's separators. For example, code
            // "A1", unit "pcs", no barcode and quantity 1234.5 give "A1  ·  pcs  ·  1,234.5".
            string detail = string.Join("  ·  ", new[] { code, unitName, barcode, quantity.ToString("#,0.##") }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // With showCost, price 10 and cost 7.5 give "10.00  /  7.50"; without it, only
            // "10.00".
            string trailing = price.ToString("#,0.00") + (showCost ? "  /  " + cost.ToString("#,0.00") : string.Empty);
            // The row opens the movement screen when allowed, otherwise the items screen. No item
            // or unit id is passed along.
            string nav = canMovement ? ConstNavigationNames.ItemMovement : ConstNavigationNames.Items;
            AddSearchRow(name, detail, trailing, () => ExecuteNavigation(nav));
        }

        private static string BuildAccountDetail(string code, string city, string phone, string mobile, bool isParty)
        {
            // A contact appears only for parties: mobile is preferred and phone is the fallback.
            string contact = isParty ? (!string.IsNullOrWhiteSpace(mobile) ? mobile : phone) : null;
            return string.Join("  ·  ", new[] { code, city, contact }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        private void AddAccountSearchRow(int accountId, string code, string name, string type, string detail, bool isParty, decimal balance,
            bool canStatement, bool canEditAcc, bool canSaleInvForAcc)
        {
            // Opens the statement screen when allowed, otherwise the account explorer.
            string nav = canStatement ? ConstNavigationNames.AccountStatement : ConstNavigationNames.AccountExplorer;
            // A non-blank type is placed before the detail text, and the balance is shown on the
            // right.
            AddSearchRow(name, string.IsNullOrWhiteSpace(type) ? detail : type + "  ·  " + detail, balance.ToString("#,0.00"), () => ExecuteNavigation(nav));
        }

        private void AddInvoiceSearchRow(int invoiceId, int invoiceType, string number, DateTime date, decimal total, string party)
        {
            // The date is formatted as day/month/year, and the party is appended only when it is
            // not blank.
            AddSearchRow(number, date.ToString("dd/MM/yyyy") + (string.IsNullOrWhiteSpace(party) ? string.Empty : "  ·  " + party),
                total.ToString("#,0.00"), () => ExecuteNavigation(ConstNavigationNames.InvoiceReview));
        }

        private void AddNavSearchRow(NavItem item)
        {
            // The row's detail is the parent group's title. It is omitted when no group contains
            // the item.
            NavGroup parent = FindGroupByName(item.Name);
            AddSearchRow(item.Title, parent?.Title, null, () => ExecuteNavigation(item.Name));
        }

        private void MoveSearchSelection(int delta)
        {
            // With no rows, the selection resets to -1.
            if (_searchRowActions.Count == 0) { _searchIndex = -1; return; }
            // From no selection, a positive delta selects the first row and a negative one the
            // last. Otherwise the index is clamped without wrapping: with 3 rows at index 2, +1
            // stays at 2.
            _searchIndex = _searchIndex < 0 ? (delta > 0 ? 0 : _searchRowActions.Count - 1)
                : Math.Max(0, Math.Min(_searchRowActions.Count - 1, _searchIndex + delta));
            // Only the selected row is tinted; every other row is cleared to transparent.
            for (int i = 0; i < _searchRowButtons.Count; i++)
                _searchRowButtons[i].Background = i == _searchIndex ? ModernShellTheme.PrimarySoft : System.Windows.Media.Brushes.Transparent;
            // The bounds check keeps the lookup valid if the button list is shorter than the
            // action list.
            if (_searchIndex < _searchRowButtons.Count) _searchRowButtons[_searchIndex].BringIntoView();
        }

        private void ClearSearchUi()
        {
            // A new generation makes any search still running drop its results.
            _entitySearchGeneration++;
            // Both parallel lists and the index are reset together, so no stale action remains
            // reachable by keyboard.
            _searchRowActions.Clear();
            _searchRowButtons.Clear();
            _searchIndex = -1;
            _searchResults?.Children.Clear();
        }

        // ================================================================ nested types

        private sealed class FiscalYearRow
        {
            /// <summary>
            /// Id is the key that FiscalYearIdFilter and SwitchFiscalYear use, and IsClosed
            /// excludes a year from the open-id match.
            /// </summary>
            public int Id;
            public string Name;
            public bool IsClosed;
            public DateTime DateFrom;
            public DateTime DateTo;

            public string Display => Name;
        }

        /// <summary>Hosts a routed screen in the window's screen set (the notification rows push here).</summary>
        private sealed class CentralHost
        {
            private readonly FrmDaqiqModernMain _owner;

            public CentralHost(FrmDaqiqModernMain owner)
            {
                _owner = owner;
            }

            public bool IsDisposed => _owner.IsDisposed;

            public void Push(WinForms.Form form)
            {
                // Pushed forms are keyed by their own Name, not by a navigation name.
                _owner.OpenFormInTab(form, form.Name);
            }
        }

        /// <summary>What a routed notification target produced.</summary>
        private static class Eventbus
        {
            /// <summary>
            /// Loadthefile marks that a screen form was produced and needs hosting; None covers
            /// actions and failures.
            /// </summary>
            public enum EventFlag { None = 0, Loadthefile = 1 }
        }

        /// <summary>
        /// Routes a notification's navigation name: an action runs in place (no form); a screen
        /// is created by the router and flagged for loading into the central host.
        /// </summary>
        private static class EventCentralProvider
        {
            /// <summary>
            /// Both outputs are reset first, so a false result always leaves form null and the flag
            /// None.
            /// </summary>
            public static bool TryExecute(string navName, out WinForms.Form form, out Eventbus.EventFlag flag)
            {
                form = null;
                flag = Eventbus.EventFlag.None;
                if (string.IsNullOrWhiteSpace(navName)) return false;
                // Actions run with no host window and produce no form.
                if (NavigationRouter.GetRouteKind(navName) == NavItemKind.Action)
                    return NavigationRouter.TryRunAction(navName, null);
                form = NavigationRouter.CreateScreen(navName);
                flag = Eventbus.EventFlag.Loadthefile;
                // Reports success only when the router actually created a form.
                return form != null;
            }
        }

        /// <summary>Closes the search popup on a mouse press outside the box and the popup.</summary>
        private sealed class SearchOutsideMouseFilter : WinForms.IMessageFilter
        {
            private readonly FrmDaqiqModernMain _owner;

            public SearchOutsideMouseFilter(FrmDaqiqModernMain owner)
            {
                _owner = owner;
            }

            public bool PreFilterMessage(ref WinForms.Message m)
            {
                // WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_NCLBUTTONDOWN
                if ((m.Msg == 0x201 || m.Msg == 0x204 || m.Msg == 0xA1) && !_owner.IsPointerNearSearch())
                    _owner.BeginInvoke(new Action(_owner.CloseSearchPopup));
                // Returning false lets the click continue to its target, so closing the popup
                // never swallows the press.
                return false;
            }
        }

        /// <summary>Scrolls a side-rail list to the child tagged with the given key.</summary>
        private static class SmoothScrollComponent
        {
            public static void ScrollToItem(ScrollViewer scroller, Panel list, string key)
            {
                if (scroller == null || list == null) return;
                // Looks only at direct children, matching a string Tag to the key without case.
                FrameworkElement target = list.Children.OfType<FrameworkElement>().FirstOrDefault(c => string.Equals(c.Tag as string, key, StringComparison.OrdinalIgnoreCase));
                if (target == null) return;
                // The target's offset relative to the viewport, added to the current offset,
                // scrolls it to the top. For example, offset 100 with the target 40 below the
                // viewport top scrolls to 140.
                double y = target.TransformToAncestor(scroller).Transform(new Point(0, 0)).Y;
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset + y);
            }
        }

        /// <summary>The matches of one search: items, accounts with their balances, invoices.</summary>
        private sealed class SearchResultSet
        {
            public DataTable Items;
            public DataTable Accounts;
            public DataTable Invoices;
            /// <summary>
            /// Keyed by account id. The caller treats a missing id as a zero balance.
            /// </summary>
            public Dictionary<int, decimal> AccountBalances = new Dictionary<int, decimal>();
        }

        /// <summary>
        /// Runs the search off the UI thread with the inputs captured at the keystroke. The
        /// queries are hidden-style catalog names (their text is not in the repository), so they
        /// fail here at run time and the search shows its failure message.
        /// </summary>
        private sealed class NavSearchLoader
        {
            private const string ItemSearchSql = nameof(ItemSearchSql);
            private const string AccountSearchSql = nameof(AccountSearchSql);
            private const string AccountBalanceSql = nameof(AccountBalanceSql);
            private const string InvoiceSearchSql = nameof(InvoiceSearchSql);

            public string query;
            public bool canSeeItems;
            public bool canSeeAccounts;
            public bool canSeeInvoices;
            public CancellationToken token;

            internal SearchResultSet LoadResults()
            {
                SearchResultSet results = new SearchResultSet();
                // The using block disposes the connection even when a cancellation check throws
                // midway.
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    if (canSeeItems)
                        results.Items = db.GetData(ItemSearchSql, new MySql.Data.MySqlClient.MySqlParameter("@q", query));
                    // Cancellation is checked between queries and thrown as
                    // OperationCanceledException, which the caller swallows.
                    token.ThrowIfCancellationRequested();
                    if (canSeeAccounts)
                    {
                        results.Accounts = db.GetData(AccountSearchSql, new MySql.Data.MySqlClient.MySqlParameter("@q", query));
                        // Balance rows are read by position, id in column 0 and balance in column
                        // 1. A later row with the same id overwrites the earlier one.
                        foreach (DataRow row in db.GetData(AccountBalanceSql, new MySql.Data.MySqlClient.MySqlParameter("@q", query)).Rows)
                            results.AccountBalances[Convert.ToInt32(row[0])] = Convert.ToDecimal(row[1]);
                    }
                    token.ThrowIfCancellationRequested();
                    if (canSeeInvoices)
                        results.Invoices = db.GetData(InvoiceSearchSql, new MySql.Data.MySqlClient.MySqlParameter("@q", query));
                }
                // Tables for categories the user may not see stay null, and the caller skips null
                // tables.
                return results;
            }
        }
    }
}
