/*
 * Event handlers and small helpers for the item catalog view. Typing in the search box restarts a
 * debounce timer. The timer's tick, or pressing Enter, copies the trimmed text into the view
 * model, goes back to page 0 and reloads. Filter, page-size and paging controls call the load
 * methods, and grid selection changes the row that the edit, movement, copy and details actions
 * use. The static helpers build the report context, one export row per item and CSV-escaped cells
 * for printing and export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using WpfComboBox = System.Windows.Controls.ComboBox;

namespace ItemCatalog.Views
{
    internal sealed partial class ItemCatalogView : UserControl
    {
        /// <summary>
        /// The store and stock labels go into the subtitle only when HasInventory is true. Each
        /// label falls back to "الكل" when nothing is selected or the selected item is not the
        /// expected lookup type.
        /// </summary>
        private StandardGridPrintExportService.ReportContext BuildReportContext(string subtitle)
        {
            var hasInventory = HasInventory;
            var storeLabel = (_cmbStore.SelectedItem as CatalogLookupItem)?.Name ?? "الكل";
            var stockLabel = (_cmbStock.SelectedItem as ItemEditorLookupItem)?.Name ?? "الكل";

            return new StandardGridPrintExportService.ReportContext
            {
                Code = "DQ-ITEMS-CATALOG",
                Title = "تقرير كتالوج الأصناف",
                SubTitle = hasInventory
                    ? $"المخزن: {storeLabel} — الرصيد: {stockLabel}{Environment.NewLine}{subtitle}"
                    : $"{subtitle}",
                PreferLandscape = true,
                ShowCompanyIdentity = true,
                ShowCompanyLogo = true
            };
        }

        /// <summary>
        /// Headers of the numeric export columns: the row index plus the columns that
        /// BuildExportRow formats with N2.
        /// </summary>
        private static readonly string[] ExportNumericHeaders =
        {
            "التسلسل",
            "الرصيد الحالي",
            "سعر الشراء",
            "سعر البيع 1",
            "سعر البيع 2",
            "سعر البيع 3",
            "سعر البيع 4",
            "التكلفة",
            "إجمالي التكلفة"
        };

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsBusy changes refresh the buttons; every other property change is ignored
            // here.
            if (e.PropertyName == nameof(ItemCatalogViewModel.IsBusy))
            {
                UpdateButtonStates();
            }
        }

        private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditSelectedItem();
        }

        private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or non-row selection is ignored, so the previously selected row stays in
            // place.
            if (_grid.SelectedItem is ItemCatalogRowVm row)
            {
                SelectRow(row);
            }
        }

        private async void OnFilterChangedAsync(object sender, SelectionChangedEventArgs e)
        {
            await LoadCatalogAsync();
        }

        private async void OnSearchTickAsync(object sender, EventArgs e)
        {
            // Stopping the timer makes each pause in typing fire one search, not a repeating one.
            _searchDebounce.Stop();
            viewModel.SearchText = (_searchBox.Text ?? string.Empty).Trim();
            // A new search changes the result set, so paging starts again from the first page.
            viewModel.PageIndex = 0;
            await ReloadCatalogAsync();
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Stop followed by Start restarts the full interval, so each keystroke pushes the
            // search back.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private async void OnSearchKeyDownAsync(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter skips the wait and runs the same steps as the tick. Stopping the timer
                // first keeps a pending tick from reloading a second time.
                _searchDebounce.Stop();
                viewModel.SearchText = (_searchBox.Text ?? string.Empty).Trim();
                viewModel.PageIndex = 0;
                await ReloadCatalogAsync();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape only stops the timer and clears the box; this branch does not reload
                // directly.
                _searchDebounce.Stop();
                _searchBox.Clear();
                e.Handled = true;
            }
        }

        private void OnHeaderSelectAllClicked(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate (null) header counts as unchecked.
            var check = _chkHeaderSelectAll.IsChecked == true;
            SetAllRowsChecked(check);
        }

        private async void OnPageSizeChangedAsync(object sender, SelectionChangedEventArgs e)
        {
            // While _suppressFilterEvents is set, page-size changes are ignored and nothing
            // reloads.
            if (_suppressFilterEvents)
            {
                return;
            }

            // A non-int value, or a size of zero or less, leaves the page size unchanged.
            if (_cmbPageSize.SelectedValue is int size && size > 0)
            {
                viewModel.PageSize = size;
                viewModel.PageIndex = 0;
                await ReloadCatalogAsync();
            }
        }

        private async void OnFirstPageClickedAsync(object sender, RoutedEventArgs e)
        {
            await LoadPageAsync(0);
        }

        private async void OnPreviousPageClickedAsync(object sender, RoutedEventArgs e)
        {
            // PageIndex - 1 is passed as it is, so on page 0 this asks for -1. This handler does
            // no bounds check.
            await LoadPageAsync(viewModel.PageIndex - 1);
        }

        private async void OnNextPageClickedAsync(object sender, RoutedEventArgs e)
        {
            await LoadPageAsync(viewModel.PageIndex + 1);
        }

        private async void OnLastPageClickedAsync(object sender, RoutedEventArgs e)
        {
            // int.MaxValue asks for a page beyond any real one, because this handler does not know
            // the page count.
            await LoadPageAsync(int.MaxValue);
        }

        private bool MatchesSelectedUnit(ItemCatalogRowVm row)
        {
            // This reads _selectedRow.Dto without a null check, so it must only be called while a
            // row is selected.
            return row.Dto.ItemUnitId == _selectedRow.Dto.ItemUnitId;
        }

        private void OnDetailsClick(object sender, RoutedEventArgs e)
        {
            ToggleDetails();
        }

        private void OnEditClick(object sender, RoutedEventArgs e)
        {
            EditSelectedItem();
        }

        private void OnMovementClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedMovement();
        }

        private void OnCopyBarcodeClick(object sender, RoutedEventArgs e)
        {
            // When no row is selected, null is passed as the text to copy.
            CopyToClipboard(SelectedRow?.Barcode, "الباركود");
        }

        private void OnCopyItemCodeClick(object sender, RoutedEventArgs e)
        {
            CopyToClipboard(SelectedRow?.ItemCode, "الكود");
        }

        private void AddDetailHeader(string title)
        {
            _detailsPanel.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = FormKit.PrimaryBrush(),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 4)
            });
        }

        private void AddDetailRow(string label, string value)
        {
            // A blank value drops the whole line, including its label.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var panel = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            // DockPanel docks children to the left by default and fills with the last child. The
            // label keeps 120 units, and the value takes the remaining width and wraps.
            var l = new TextBlock
            {
                Text = label,
                Foreground = FormKit.MutedBrush(),
                Width = 120,
                FontSize = 12
            };
            var v = new TextBlock
            {
                Text = value,
                Foreground = FormKit.TextBrush(),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(l);
            panel.Children.Add(v);
            _detailsPanel.Children.Add(panel);
        }

        /// <summary>
        /// Restyles the field that FormKit builds. The label is adjusted only when the field is a
        /// StackPanel whose first child is a TextBlock.
        /// </summary>
        internal static FrameworkElement CreateComboField(
            string label,
            out WpfComboBox combo,
            double width)
        {
            var field = FormKit.ComboField(label, out combo);
            field.Width = width;
            field.Margin = new Thickness(0, 0, 6, 0);
            combo.Height = 30;
            combo.Padding = new Thickness(6, 2, 6, 2);
            combo.VerticalContentAlignment = VerticalAlignment.Center;
            if (field is StackPanel stack && stack.Children.Count > 0 && stack.Children[0] is TextBlock tb)
            {
                tb.FontSize = 10.8;
                tb.Foreground = FormKit.MutedBrush();
                tb.Margin = new Thickness(0, 0, 0, 2);
            }
            return field;
        }

        /// <summary>
        /// Column order is: index, barcode, code, name, unit, then quantity and store (inventory
        /// only), purchase price (cost only), four sale prices, color, size, category, type,
        /// display and total cost (cost only), status and notes. With both flags false a row has 15
        /// cells; with both true it has 20. The ref flags are only read here.
        /// </summary>
        private static List<string> BuildExportRow(
            ItemCatalogRowDto r,
            int rowIndex,
            ref bool hasInventory,
            ref bool showCost)
        {
            var row = new List<string>
            {
                rowIndex.ToString(),
                r.Barcode,
                r.ItemCode,
                r.ItemName,
                r.UnitName
            };
            if (hasInventory)
            {
                // Invariant N2 adds group separators, so 1234.5 becomes "1,234.50". That comma is
                // why such cells need CsvEscape.
                row.Add(r.CurrentQuantity.ToString("N2", CultureInfo.InvariantCulture));
                row.Add(r.StoreName);
            }
            if (showCost)
            {
                row.Add(r.PurchasePrice.ToString("N2", CultureInfo.InvariantCulture));
            }

            row.Add(r.SalePrice1.ToString("N2", CultureInfo.InvariantCulture));
            row.Add(r.SalePrice2.ToString("N2", CultureInfo.InvariantCulture));
            row.Add(r.SalePrice3.ToString("N2", CultureInfo.InvariantCulture));
            row.Add(r.SalePrice4.ToString("N2", CultureInfo.InvariantCulture));
            row.Add(r.Color);
            row.Add(r.Size);
            row.Add(r.CategoryName);
            row.Add(r.ItemTypeName);
            if (showCost)
            {
                row.Add(r.DisplayCost.ToString("N2", CultureInfo.InvariantCulture));
                row.Add(r.TotalCost.ToString("N2", CultureInfo.InvariantCulture));
            }
            // The status cell is a fixed Arabic word for active or stopped.
            row.Add(r.IsActive ? "فعّال" : "موقوف");
            row.Add(r.Notes);
            return row;
        }

        private static string CsvEscape(string value)
        {
            var raw = value ?? string.Empty;
            // The value is quoted only if it contains a comma, quote, CR or LF, and inner quotes
            // are doubled. For example, a"b,c becomes "a""b,c", and null becomes an empty string.
            if (raw.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            {
                raw = "\"" + raw.Replace("\"", "\"\"") + "\"";
            }
            return raw;
        }
    }
}
