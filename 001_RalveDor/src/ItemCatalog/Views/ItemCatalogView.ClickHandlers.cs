/*
 * Wires the item catalog view's clicks and mouse presses to its export, print, stock filter,
 * selection, details and reload operations. Small nested classes each hold what one event needs,
 * such as the owning view, a row, a check box or a delegate, so their methods can be subscribed
 * directly to WPF events. Export and print handlers pass a format and a range to the view's
 * SaveExportAsync, ExportRangeAsync or PrintRangeAsync. Row handlers mark the event handled,
 * change the row, select it and then refresh the card view.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveDor;
using RalveDor.AppForms.WpfNative;

namespace ItemCatalog.Views
{
    internal sealed partial class ItemCatalogView : System.Windows.Controls.UserControl
    {
        private sealed partial class ExportActions
        {
            /// <summary>
            /// Must be set before any handler runs, since every handler dereferences it without a
            /// null check.
            /// </summary>
            public ItemCatalogView Owner;

            /// <summary>
            /// The handlers are async void so they match the RoutedEventHandler signature; the
            /// event handler returns to WPF at the first await.
            /// </summary>
            internal async void ExportCurrentPageClick(object sender, RoutedEventArgs e)
            {
                await Owner.ExportRangeAsync(DaqiqExportRange.CurrentPage);
            }

            internal async void ExportAllMatchesClick(object sender, RoutedEventArgs e)
            {
                await Owner.ExportRangeAsync(DaqiqExportRange.AllMatches);
            }


            internal async void ExportExcelCurrentPageClick(object sender, RoutedEventArgs e)
            {
                await Owner.SaveExportAsync(DaqiqExportFormat.Excel, DaqiqExportRange.CurrentPage);
            }

            internal async void ExportExcelAllMatchesClick(object sender, RoutedEventArgs e)
            {
                await Owner.SaveExportAsync(DaqiqExportFormat.Excel, DaqiqExportRange.AllMatches);
            }

            internal async void ExportExcelCheckedClick(object sender, RoutedEventArgs e)
            {
                await Owner.SaveExportAsync(DaqiqExportFormat.Excel, DaqiqExportRange.Checked);
            }

            internal async void PrintCurrentPageClick(object sender, RoutedEventArgs e)
            {
                await Owner.PrintRangeAsync(DaqiqExportRange.CurrentPage);
            }
        }

        /// <summary>
        /// Maps the stock filter menu choices onto ApplyStockFilterAsync, which takes a filter
        /// value and an optional second argument.
        /// </summary>
        private sealed class StockFilterQueries
        {
            public ItemCatalogView CatalogService;
            /// <summary>
            /// Decides whether LoadExpiringItemsAsync really narrows the list; when false, expiring
            /// falls back to the unfiltered list.
            /// </summary>
            public bool hasExp;

            internal async Task LoadAllItemsAsync()
            {
                await CatalogService.ApplyStockFilterAsync(ItemCatalogStockFilter.All, null);
            }

            internal async Task LoadActiveItemsAsync()
            {
                // Differs from LoadAllItemsAsync only in the second argument, which is true here
                // instead of null.
                await CatalogService.ApplyStockFilterAsync(ItemCatalogStockFilter.All, true);
            }

            internal async Task LoadLowStockItemsAsync()
            {
                await CatalogService.ApplyStockFilterAsync(ItemCatalogStockFilter.LowStock, null);
            }

            internal async Task LoadExpiringItemsAsync()
            {
                // For example, with hasExp false this call becomes ApplyStockFilterAsync(All,
                // null), the same as LoadAllItemsAsync.
                await CatalogService.ApplyStockFilterAsync(
                    hasExp ? ItemCatalogStockFilter.NearExpiry : ItemCatalogStockFilter.All, null);
            }
        }

        /// <summary>
        /// Adapts a Func&lt;Task&gt; to a mouse button handler so an async operation can be hooked
        /// to a mouse press.
        /// </summary>
        private sealed class AsyncClickHandler
        {
            public Func<Task> onClickAsync;

            internal async void HandleClickAsync(object sender, MouseButtonEventArgs e)
            {
                // Set before the await so the flag is in place while the event is still routing;
                // code after the await runs once routing has finished.
                e.Handled = true;
                // onClickAsync must be assigned before the handler is attached, since a null
                // delegate throws here.
                await onClickAsync();
            }
        }

        /// <summary>
        /// Holds one row together with its view and selection check box, so each row's handlers act
        /// on that row.
        /// </summary>
        private sealed class RowContext
        {
            public ItemCatalogRowVm row;
            public ItemCatalogView Owner;
            public CheckBox chkSelect;

            internal void ToggleMoreDetails(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                // The row is toggled first so that SelectRow and RefreshCardView see the new
                // expanded state.
                row.IsMoreExpanded = !row.IsMoreExpanded;
                Owner.SelectRow(row);
                Owner.RefreshCardView();
            }

            /// <summary>
            /// Behaves exactly like ToggleMoreDetails and is kept as a separate subscription point
            /// for the row itself.
            /// </summary>
            internal void ToggleMoreDetailsFromRow(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                row.IsMoreExpanded = !row.IsMoreExpanded;
                Owner.SelectRow(row);
                Owner.RefreshCardView();
            }

            internal void SelectRowOnChecked(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                // An indeterminate check box, where IsChecked is null, counts as unchecked.
                Owner.SetRowChecked(row, chkSelect.IsChecked ?? false);
            }

            /// <summary>
            /// The same toggle as the mouse handlers, but with the routed event signature used by
            /// controls such as buttons.
            /// </summary>
            internal void ToggleMoreOnRouted(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                row.IsMoreExpanded = !row.IsMoreExpanded;
                Owner.SelectRow(row);
                Owner.RefreshCardView();
            }

            internal void OpenRowOnDoubleClick(object sender, MouseButtonEventArgs e)
            {
                // The row is selected on every press; only a press with ClickCount 2 opens the
                // editor and stops routing, so single clicks keep bubbling.
                Owner.SelectRow(row);
                if (e.ClickCount == 2)
                {
                    e.Handled = true;
                    Owner.EditSelectedItem();
                }
            }
        }

        private sealed class ActionButtonFactory
        {
            public ItemCatalogView View;
            public ItemCatalogRowVm row;

            /// <summary>
            /// Each button gets its own ButtonClickHandler tied to this factory, so a click first
            /// selects the factory's row and then runs onClick.
            /// </summary>
            internal System.Windows.Controls.Button CreateActionButton(string text, Action onClick, bool primary = false)
            {
                var handler = new ButtonClickHandler
                {
                    Parent = this,
                    onClick = onClick
                };
                // The outline button is resized to a compact 28-unit row button with 8 units of
                // side padding and a 6-unit gap to the next button.
                var button = FormKit.OutlineActionButton(text, 0d, primary);
                button.Height = 28d;
                button.FontSize = 11d;
                button.Padding = new Thickness(8d, 0d, 8d, 0d);
                button.Margin = new Thickness(0d, 0d, 6d, 2d);
                button.Click += handler.HandleButtonClick;
                return button;
            }

            internal void ShowOrRefreshDetails()
            {
                // If the details panel is hidden, ToggleDetails shows it and the method returns;
                // only an already visible panel is refreshed.
                if (!View._detailsVisible)
                {
                    View.ToggleDetails();
                    return;
                }

                View.RefreshDetailsAsync();
            }

            internal async void ReloadPage()
            {
                await View.ReloadAsync();
            }
        }

        private sealed class ButtonClickHandler
        {
            public Action onClick;
            public ActionButtonFactory Parent;

            internal void HandleButtonClick(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                // The row is selected before onClick runs, so an action that reads the view's
                // selection acts on this row.
                Parent.View.SelectRow(Parent.row);
                onClick();
            }
        }
    }

    internal sealed partial class ItemCatalogView
    {
        // Toolbar menu actions: print and export of the visible page, of all matches or of the checked
        // items, through the view's own print/export paths; delete goes to DeleteChecked.
        private async void PrintGrid(bool all) { await PrintRangeAsync(all ? DaqiqExportRange.AllMatches : DaqiqExportRange.CurrentPage); }
        private async void PrintCheckedItems() { await PrintRangeAsync(DaqiqExportRange.Checked); }
        /// <summary>
        /// exportAll false exports only the visible page; true exports every match of the current
        /// query.
        /// </summary>
        private async void ExportToExcel(bool exportAll) { await SaveExportAsync(DaqiqExportFormat.Excel, exportAll ? DaqiqExportRange.AllMatches : DaqiqExportRange.CurrentPage); }
        private async void ExportCheckedItems() { await SaveExportAsync(DaqiqExportFormat.Excel, DaqiqExportRange.Checked); }
        private async void ExportToPdf(bool exportAll) { await SaveExportAsync(DaqiqExportFormat.Pdf, exportAll ? DaqiqExportRange.AllMatches : DaqiqExportRange.CurrentPage); }
        private async void ExportCheckedPdf() { await SaveExportAsync(DaqiqExportFormat.Pdf, DaqiqExportRange.Checked); }
        private async void DeleteSelectedProducts() { await DeleteChecked(); }

        // Generation of the details load; a load that finishes after a newer one started is dropped.
        private int _detailsLoadGeneration;

        /// <summary>Reloads the current page of the catalog.</summary>
        internal System.Threading.Tasks.Task ReloadAsync() { return ReloadCatalogAsync(); }

        /// <summary>A new store starts the catalog at its first page.</summary>
        private System.Threading.Tasks.Task LoadCatalogAsync() { return LoadPageAsync(0); }

        // A left click opens the button's context menu at the button.
        private void TogglePrintMenu() { OpenContextMenuAt(_btnPrint); }
        private void ToggleExportMenu() { OpenContextMenuAt(_btnExport); }

        /// <summary>
        /// Does nothing for a null button or a button without a context menu.
        /// </summary>
        private static void OpenContextMenuAt(Button button)
        {
            if (button?.ContextMenu == null) return;
            // PlacementTarget is set before IsOpen so the menu opens positioned at the button
            // rather than at the default placement.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }
    }
}
