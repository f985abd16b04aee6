/*
 * Runs the main form's notification center and its delayed global search, and defines small
 * state-holder classes whose methods serve as callbacks for menus, popups and the window chrome.
 * ShowNotificationCenter first refreshes through RefreshNotificationsAsync, then shows a modal WPF
 * window owned by this form; that window can reload data through ReloadNotificationSnapshotAsync
 * and open targets through OpenNotificationTarget. RefreshNotificationsAsync loads a snapshot,
 * falls back to a failure snapshot on error, applies it, and runs one follow-up refresh if another
 * was requested meanwhile. SearchEntitiesAsync waits briefly, loads items, accounts and invoices
 * on the thread pool, and renders rows only while its generation number and the search box text
 * still match. The members share state through _cleanedUp, IsDisposed, _entitySearchGeneration,
 * _searchRowActions and _searchIndex.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Home.Notifications;
using RalveDor.Models;
using ItemEditor;
using WinForms = System.Windows.Forms;

namespace RalveDor.AppForms.Home.Modern
{
    public sealed partial class FrmDaqiqModernMain : WinForms.Form, IMelroliaMainWindow, IModernHomeHost, IMainNavigationHost
    {
        /// <summary>
        /// The flag is set before the first await, so a second call made while data loads or while
        /// the dialog is open returns at once. The outer finally clears the flag on every exit,
        /// including the early return and errors.
        /// </summary>
        private async void ShowNotificationCenter()
        {
            if (_notificationCenterOpen || _cleanedUp)
                return;
            _notificationCenterOpen = true;
            try
            {
                try
                {
                    await RefreshNotificationsAsync();
                    // The form may have been cleaned up or disposed during the await, so no dialog
                    // is built on a dead owner.
                    if (_cleanedUp || IsDisposed)
                        return;
                    var window = new NotificationCenterWindow(
                        _notificationSnapshot,
                        new Func<Task<NotificationSnapshot>>(ReloadNotificationSnapshotAsync),
                        new Action<string, string>(OpenNotificationTarget));
                    // Sets this WinForms handle as the native owner of the WPF window, so the
                    // modal dialog belongs to this form.
                    new WindowInteropHelper(window).Owner = Handle;
                    PrepareOwnedDialog(window);
                    // ShowDialog blocks until the window closes, and _notificationCenterOpen stays
                    // true for that whole time.
                    window.ShowDialog();
                }
                catch (Exception ex)
                {
                    // Errors from the refresh or the dialog are reported here so they do not leave
                    // this async void method.
                    ReportError(ex, MelroliaErrorCategory.Ui,
                        Messages.MessageTexts.NotificationCenterOpenFailed(),
                        Localization2.UiStrings.NotificationCenterOpenFailedMessage(),
                        false, null);
                }
            }
            finally
            {
                _notificationCenterOpen = false;
            }
        }

        /// <summary>
        /// Callback handed to the notification window. It reuses RefreshNotificationsAsync and
        /// returns whatever _notificationSnapshot holds afterwards, which can be the older snapshot
        /// if cleanup started during the load.
        /// </summary>
        private async Task<NotificationSnapshot> ReloadNotificationSnapshotAsync()
        {
            await RefreshNotificationsAsync();
            return _notificationSnapshot;
        }

        /// <summary>
        /// A call whose searchGen no longer equals _entitySearchGeneration is stale and renders
        /// nothing. The permission flags are only passed on to the row builders.
        /// </summary>
        private async Task SearchEntitiesAsync(string query, bool canSeeItems, bool canSeeAccounts, bool canSeeInvoices,
            CancellationToken token, int searchGen, UIElement loadingHint, bool showCost, bool canSaleInvForItems,
            bool canEditItem, bool canMovement, bool canStatement, bool canEditAcc, bool canSaleInvForAcc)
        {
            // The loader carries the query and visibility flags, so LoadResults can run on a pool
            // thread without reading UI controls.
            var loader = new NavSearchLoader
            {
                query = query,
                canSeeItems = canSeeItems,
                canSeeAccounts = canSeeAccounts,
                canSeeInvoices = canSeeInvoices,
                token = token
            };
            try
            {
                // A 180 ms delay before querying. Cancelling the token during the wait makes
                // Task.Delay throw OperationCanceledException, which the empty catch below
                // ignores.
                await Task.Delay(180, loader.token);
                if (loader.token.IsCancellationRequested || searchGen != _entitySearchGeneration || IsDisposed)
                    return;

                SearchResultSet results = await Task.Run(new Func<SearchResultSet>(loader.LoadResults), loader.token);
                if (loader.token.IsCancellationRequested || searchGen != _entitySearchGeneration || IsDisposed
                    || _searchBox == null || _searchResults == null)
                    return;
                // Results are still dropped when the trimmed box text differs from the query, even
                // with a matching generation. For example, query "abc" with box text "abcd"
                // renders nothing. The ordinal compare is case-sensitive.
                if (!string.Equals((_searchBox.Text ?? string.Empty).Trim(), loader.query, StringComparison.Ordinal))
                    return;

                // The loading hint is removed only once results are about to be drawn; the stale
                // paths above leave it to whoever started the newer search.
                _searchResults.Children.Remove(loadingHint);
                // Records whether a valid highlighted row, with an index in [0, Count), existed
                // before rows were added. This lets the final step avoid moving a selection the
                // user already made.
                bool hadSelection = _searchIndex >= 0 && _searchIndex < _searchRowActions.Count;

                // Each group header is added only when its table has rows. Groups always come in
                // the order items, accounts, invoices, with screens as a fallback.
                if (results?.Items != null && results.Items.Rows.Count > 0)
                {
                    _searchResults.Children.Add(CreateSearchGroupHeader(Messages.MessageTexts.ItemsGroupTitle()));
                    foreach (DataRow row in results.Items.Rows)
                    {
                        // Columns are looked up by names from Localization2.UiStrings.
                        // Convert.ToInt32 and Convert.ToDecimal throw on DBNull, which lands in
                        // the general catch. Convert.ToString returns an empty string for DBNull.
                        int itemId = Convert.ToInt32(row[Localization2.UiStrings.ItemIdField()]);
                        int unitId = Convert.ToInt32(row[Localization2.UiStrings.UnitIdField()]);
                        string code = Convert.ToString(row[Localization2.UiStrings.ItemCodeField()]) ?? string.Empty;
                        string name = Convert.ToString(row[Localization2.UiStrings.ItemNameField()]) ?? string.Empty;
                        string unitName = Convert.ToString(row[Localization2.UiStrings.ItemUnitNameField()]) ?? string.Empty;
                        string barcode = Convert.ToString(row[Localization2.UiStrings.ItemBarcodeField()]) ?? string.Empty;
                        decimal quantity = Convert.ToDecimal(row[Localization2.UiStrings.ItemQuantityField()]);
                        decimal cost = Convert.ToDecimal(row[Localization2.UiStrings.ItemCostField()]);
                        decimal price = Convert.ToDecimal(row[Localization2.UiStrings.ItemPriceField()]);
                        decimal secondPrice = Convert.ToDecimal(row[Localization2.UiStrings.ItemSecondPriceField()]);
                        AddItemSearchRow(itemId, unitId, code, name, unitName, barcode, quantity, cost, price, secondPrice,
                            showCost, canSaleInvForItems, canEditItem, canMovement);
                    }
                }

                if (results?.Accounts != null && results.Accounts.Rows.Count > 0)
                {
                    _searchResults.Children.Add(CreateSearchGroupHeader(Localization2.UiStrings.AccountsGroupTitle()));
                    foreach (DataRow row in results.Accounts.Rows)
                    {
                        int accountId = Convert.ToInt32(row[Localization2.UiStrings.AccountIdField()]);
                        string code = Convert.ToString(row[Localization2.UiStrings.AccountCodeField()]) ?? string.Empty;
                        string name = Convert.ToString(row[Localization2.UiStrings.AccountNameField()]) ?? string.Empty;
                        string type = Convert.ToString(row[Localization2.UiStrings.AccountTypeField()]) ?? string.Empty;
                        // Only the exact value 1 marks a party; 0 or 2 both read as not a party.
                        bool isParty = Convert.ToInt32(row[Localization2.UiStrings.AccountIsPartyField()]) == 1;
                        string phone = Convert.ToString(row[Localization2.UiStrings.AccountPhoneField()]) ?? string.Empty;
                        string mobile = Convert.ToString(row[Localization2.UiStrings.AccountMobileField()]) ?? string.Empty;
                        string city = Convert.ToString(row[Localization2.UiStrings.AccountCityField()]) ?? string.Empty;
                        decimal balance;
                        // When the account has no balance entry, TryGetValue leaves balance at 0.
                        results.AccountBalances.TryGetValue(accountId, out balance);
                        string detail = BuildAccountDetail(code, city, phone, mobile, isParty);
                        AddAccountSearchRow(accountId, code, name, type, detail, isParty, balance,
                            canStatement, canEditAcc, canSaleInvForAcc);
                    }
                }

                if (results?.Invoices != null && results.Invoices.Rows.Count > 0)
                {
                    _searchResults.Children.Add(CreateSearchGroupHeader(Messages.MessageTexts.InvoicesGroupTitle()));
                    foreach (DataRow row in results.Invoices.Rows)
                    {
                        int invoiceId = Convert.ToInt32(row[Localization2.UiStrings.InvoiceIdField()]);
                        int invoiceType = Convert.ToInt32(row[Localization2.UiStrings.InvoiceTypeField()]);
                        string number = Convert.ToString(row[Localization2.UiStrings.InvoiceNumberField()]) ?? string.Empty;
                        object dateValue = row[Localization2.UiStrings.InvoiceDateField()];
                        // A NULL invoice date is shown as the current local time instead of
                        // failing the row.
                        DateTime date = dateValue != DBNull.Value ? Convert.ToDateTime(dateValue) : DateTime.Now;
                        decimal total = Convert.ToDecimal(row[Localization2.UiStrings.InvoiceTotalField()]);
                        string party = Convert.ToString(row[Localization2.UiStrings.InvoicePartyField()]) ?? string.Empty;
                        AddInvoiceSearchRow(invoiceId, invoiceType, number, date, total, party);
                    }
                }

                // Screen matches, up to 6, are added only when _searchRowActions is still empty
                // after the entity groups.
                if (_searchRowActions.Count == 0)
                {
                    List<NavItem> navHits = SearchNavItems(loader.query, 6, true);
                    if (navHits.Count > 0)
                    {
                        _searchResults.Children.Add(CreateSearchGroupHeader(Messages.MessageTexts.ScreensGroupTitle()));
                        foreach (NavItem item in navHits)
                            AddNavSearchRow(item);
                    }
                }

                // The no-results message wraps the raw query. Its prefix covers items and accounts
                // when inventory is visible, otherwise accounts only.
                if (_searchRowActions.Count == 0)
                {
                    bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
                    string prefix = inventoryVisible
                        ? Messages.MessageTexts.NoItemsOrAccountsFoundPrefix()
                        : Messages.MessageTexts.NoAccountsFoundPrefix();
                    _searchResults.Children.Add(CreateSearchMessage(prefix + loader.query + Localization2.UiStrings.NoResultsSuffix()));
                }

                // MoveSearchSelection(1) selects the first row only when nothing valid was
                // highlighted before this render.
                if (!hadSelection && _searchRowActions.Count > 0)
                    MoveSearchSelection(1);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // On a failure other than cancellation, the loading hint is removed. The failure
                // message appears only if no rows exist, so partial results stay visible.
                if (!IsDisposed && _searchResults != null)
                {
                    _searchResults.Children.Remove(loadingHint);
                    if (_searchRowActions.Count == 0)
                        _searchResults.Children.Add(CreateSearchMessage(Messages.MessageTexts.SearchFailedText()));
                }
            }
        }

        /// <summary>
        /// Loads a snapshot and applies it. A success resets the failure flag, so the next failure
        /// is logged again.
        /// </summary>
        private async Task RefreshNotificationsAsync()
        {
            NotificationSnapshot snapshot;
            try
            {
                snapshot = await LoadNotificationSnapshotAsync();
                _notificationRefreshFailureReported = false;
            }
            catch (Exception ex)
            {
                // During shutdown a failure is neither logged nor applied.
                if (_cleanedUp || IsDisposed)
                    return;
                // Only the first failure in a run of consecutive failures is logged. Its token is
                // reused for each failure snapshot, so three failures in a row log once and show
                // the same token three times.
                if (!_notificationRefreshFailureReported)
                {
                    _notificationRefreshFailureReported = true;
                    _notificationRefreshFailureToken = MelroliaErrorHandling.LogException(ex,
                        MelroliaErrorCategory.Ui,
                        Messages.MessageTexts.NotificationRefreshFailedTitle(),
                        Messages.MessageTexts.NotificationRefreshFailedMessage(),
                        null,
                        Messages.MessageTexts.NotificationRefreshFailedHint(),
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                }
                snapshot = CreateFailedNotificationSnapshot(_notificationRefreshFailureToken);
            }

            // A loaded snapshot is discarded once cleanup has started or the form is disposed.
            if (_cleanedUp || IsDisposed)
                return;
            ApplyNotificationSnapshot(snapshot);
            // If a refresh was requested while this one ran, the flag is cleared first and exactly
            // one new refresh is scheduled.
            if (_notificationRefreshPending)
            {
                _notificationRefreshPending = false;
                ScheduleNotificationRefresh();
            }
        }

        private sealed class FiscalYearIdFilter
        {
            public int id;

            /// <summary>
            /// Matches only a row with the stored id that is not closed; a closed year with that id
            /// does not match.
            /// </summary>
            internal bool MatchesOpenId(FiscalYearRow row)
            {
                return row.Id == id && !row.IsClosed;
            }
        }

        private sealed class FiscalYearMenuItemState
        {
            public FiscalYearRow captured;
            public FrmDaqiqModernMain Owner;

            /// <summary>
            /// Closes the fiscal popup before switching to the captured row's year.
            /// </summary>
            internal void SelectAndClosePopup(object sender, RoutedEventArgs e)
            {
                Owner._fiscalPopup.IsOpen = false;
                Owner.SwitchFiscalYear(captured.Id);
            }
        }

        private sealed class BellPopupNavHandler
        {
            public FrmDaqiqModernMain Owner;
            public string nav;

            /// <summary>
            /// Closes the bell popup, then opens the stored navigation target.
            /// </summary>
            internal void NavigateFromPopup(object sender, RoutedEventArgs e)
            {
                Owner._bellPopup.IsOpen = false;
                Owner.OpenNav(nav);
            }
        }

        private sealed class NotificationLoader
        {
            public NotificationLoadOptions options;

            internal NotificationSnapshot LoadNotifications()
            {
                // Builds a new NotificationCenterService for each call, so the load can run from a
                // delegate on any thread without shared service state.
                return new NotificationCenterService().Load(options);
            }
        }

        private sealed class NavigateAction
        {
            public string navName;
            public FrmDaqiqModernMain Owner;

            internal void NavigateTo()
            {
                Owner.OpenNav(navName);
            }
        }

        private sealed class WindowChromeHandlers
        {
            public FrmDaqiqModernMain Owner;
            /// <summary>
            /// The grid used as the coordinate space for resize hit tests and as the element whose
            /// cursor is changed.
            /// </summary>
            public Grid root;

            internal void ToggleNavCollapsed(object sender, RoutedEventArgs e)
            {
                Owner.SetNavCollapsed(!Owner.NavCollapsed, true);
            }

            internal void MinimizeWindow(object sender, RoutedEventArgs e)
            {
                Owner.WindowState = WinForms.FormWindowState.Minimized;
            }

            internal void ToggleMaximize(object sender, RoutedEventArgs e)
            {
                Owner.ToggleMaximized();
            }

            internal void CloseWindow(object sender, RoutedEventArgs e)
            {
                Owner.Close();
            }

            /// <summary>
            /// Maps the code from GetResizeHitCode to a cursor: 14 gives the NE-SW diagonal, 13 the
            /// NW-SE diagonal, and 12 vertical. Any other code clears the cursor. ForceCursor is on
            /// for every non-zero code.
            /// </summary>
            internal void UpdateResizeCursor(object sender, MouseEventArgs e)
            {
                int hit = Owner.GetResizeHitCode(root, e.GetPosition(root));
                Cursor cursor;
                switch (hit)
                {
                    case 14:
                        cursor = Cursors.SizeNESW;
                        break;
                    case 13:
                        cursor = Cursors.SizeNWSE;
                        break;
                    case 12:
                        cursor = Cursors.SizeNS;
                        break;
                    default:
                        cursor = null;
                        break;
                }
                root.Cursor = cursor;
                root.ForceCursor = hit != 0;
            }

            /// <summary>
            /// Starts a resize drag only for a non-zero hit code. Marking the event handled stops
            /// later handlers on the route from also acting on this press.
            /// </summary>
            internal void BeginResize(object sender, MouseButtonEventArgs e)
            {
                int hit = Owner.GetResizeHitCode(root, e.GetPosition(root));
                if (hit == 0)
                    return;
                Owner.BeginResizeDrag(hit);
                e.Handled = true;
            }

            /// <summary>
            /// Presses on interactive elements pass through untouched. A double click toggles
            /// maximize, and any other press starts a window drag.
            /// </summary>
            internal void HandleTitleDoubleClick(object sender, MouseButtonEventArgs e)
            {
                if (IsInteractiveSource(e.OriginalSource as DependencyObject))
                    return;
                if (e.ClickCount == 2)
                {
                    Owner.ToggleMaximized();
                    e.Handled = true;
                    return;
                }
                Owner.BeginWindowDrag();
            }
        }

        private sealed class UserPopupActionHandler
        {
            public FrmDaqiqModernMain Owner;
            public Action action;
            public string text;

            internal void RunUserAction(object sender, RoutedEventArgs e)
            {
                // The popup may not exist yet, so it is closed only when present; the action then
                // runs with a label built from the prefix and this item's text.
                if (Owner._userPopup != null)
                    Owner._userPopup.IsOpen = false;
                Owner.RunUserMenuAction(action, Messages.MessageTexts.UserActionPrefix() + text);
            }
        }

        /// <summary>
        /// C# lays out struct fields in declared order by default, so this is four consecutive
        /// 32-bit ints.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Three rectangles followed by a pointer-sized field, so the struct size depends on
        /// process bitness.
        /// </summary>
        private struct NativeRectGroup
        {
            public NativeRect FirstRect;
            public NativeRect SecondRect;
            public NativeRect ThirdRect;
            public IntPtr LpPos;
        }
    }
}
