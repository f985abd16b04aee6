/*
 * Builds the catalog view's footer paging controls, its page-number buttons, its filter combos and
 * the expandable detail part of an item card. BuildFooter creates the navigation buttons and the
 * page-size combo, keeps them in fields and wires them to async handlers. RenderPageButtons reads
 * viewModel.PageIndex and PageCount to redraw a window of page numbers. PopulateFilters loads
 * stores and categories from lookup tables, fills the other combos from fixed lists and resets the
 * viewModel filters to match. BuildRowCard calls BuildItemCard to add the secondary fields, the
 * units, the notes and the row actions.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppForms.WpfNative;

namespace ItemCatalog.Views
{
    internal sealed partial class ItemCatalogView : UserControl
    {
        /// <summary>One entry of a filter combo (DisplayMemberPath Text, SelectedValuePath Key).</summary>
        private sealed class FilterOption
        {
            /// <summary>
            /// This is the value the combos select by. The "all" entry uses 0 in the category combo
            /// but -1 in the type and active combos.
            /// </summary>
            public int Key { get; set; }
            public string Text { get; set; }
        }

        /// <summary>Footer: status and page text on one side, paging buttons, page numbers and page size on the other.</summary>
        private FrameworkElement BuildFooter()
        {
            var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Nav is docked left first, then _pageInfo left and _statusText right. _footerText is
            // added last with no dock, so the DockPanel's default last-child fill gives it the
            // remaining middle space.
            DockPanel.SetDock(nav, Dock.Left);
            _btnFirst = FormKit.OutlineActionButton("⏮", 34, false);
            _btnFirst.Click += OnFirstPageClickedAsync;
            _btnPrev = FormKit.OutlineActionButton("◀", 34, false);
            _btnPrev.Click += OnPreviousPageClickedAsync;
            _pageNumbersPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 4, 0) };
            _btnNext = FormKit.OutlineActionButton("▶", 34, false);
            _btnNext.Click += OnNextPageClickedAsync;
            _btnLast = FormKit.OutlineActionButton("⏭", 34, false);
            _btnLast.Click += OnLastPageClickedAsync;
            _cmbPageSize = new ComboBox { Width = 70, Height = 30, Margin = new Thickness(6, 0, 0, 0) };
            foreach (int size in new[] { 9, 25, 50, 100, 200 }) _cmbPageSize.Items.Add(size);
            // The default must be one of the sizes listed above, or the combo starts with no
            // selection. SelectionChanged is subscribed only after this line, so setting the
            // default does not trigger a page-size reload.
            _cmbPageSize.SelectedItem = _isCardViewMode ? 9 : 50;
            _cmbPageSize.SelectionChanged += OnPageSizeChangedAsync;
            nav.Children.Add(_btnFirst);
            nav.Children.Add(_btnPrev);
            nav.Children.Add(_pageNumbersPanel);
            nav.Children.Add(_btnNext);
            nav.Children.Add(_btnLast);
            nav.Children.Add(_cmbPageSize);
            footer.Children.Add(nav);

            _pageInfo = new TextBlock { Foreground = FormKit.MutedBrush(), Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(_pageInfo, Dock.Left);
            footer.Children.Add(_pageInfo);
            _statusText = new TextBlock { Foreground = FormKit.MutedBrush(), Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(_statusText, Dock.Right);
            footer.Children.Add(_statusText);
            _footerText = new TextBlock { Foreground = FormKit.TextBrush(), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            footer.Children.Add(_footerText);
            return footer;
        }

        /// <summary>Page number buttons around the current page (up to five), each loading its own page.</summary>
        private void RenderPageButtons()
        {
            if (_pageNumbersPanel == null) return;
            _pageNumbersPanel.Children.Clear();
            // The window of at most five pages is centred on the current page and clamped to both
            // ends. With PageCount 10 and PageIndex 8, first is min(6, 5) = 5 and last is 9, so
            // pages 6 to 10 are shown. With PageCount 3, first is 0 and last is 2. With PageCount
            // 0, last is -1 and no buttons are drawn.
            int first = Math.Max(0, Math.Min(viewModel.PageIndex - 2, viewModel.PageCount - 5));
            int last = Math.Min(viewModel.PageCount - 1, first + 4);
            for (int page = first; page <= last; page++)
            {
                // Each button gets its own handler object holding this iteration's page number.
                // The shared for-loop variable is never captured.
                var handler = new PageLoadHandlers { capturedPage = page, owner = this };
                // Labels are 1-based and N0 formatted. The true flag marks the current page's
                // button.
                var button = FormKit.OutlineActionButton((page + 1).ToString("N0"), 34, page == viewModel.PageIndex);
                button.Margin = new Thickness(2, 0, 2, 0);
                button.Click += handler.HandlePageChanged;
                _pageNumbersPanel.Children.Add(button);
            }
        }

        /// <summary>
        /// Fills the store, category, type, active and stock combos. The store combo holds the
        /// lookup items themselves (default store preselected); a failed lookup sets _lookupsFailed.
        /// </summary>
        private void PopulateFilters()
        {
            // The flag is cleared in the finally block, so a throw anywhere in the fill cannot
            // leave it set.
            _suppressFilterEvents = true;
            try
            {
                _lookupsFailed = false;
                var stores = new System.Collections.Generic.List<CatalogLookupItem>();
                var categories = new System.Collections.Generic.List<FilterOption> { new FilterOption { Key = 0, Text = "الكل" } };
                // Both lookups share one try. If the store lookup throws, categories are not read
                // either, and the combos below are still filled with whatever was collected, which
                // for categories is at least the "all" entry.
                try
                {
                    var xStores = new Stores();
                    xStores.Data_Get();
                    // Id and name are read by column position. IsDefault is read only when that
                    // column exists; otherwise every store counts as non-default.
                    foreach (DataRow r in xStores.Dt_Get.Rows)
                        stores.Add(new CatalogLookupItem { Id = Convert.ToInt32(r[0]), Name = Convert.ToString(r[1]), IsDefault = xStores.Dt_Get.Columns.Contains(nameof(Stores.IsDefault)) && Convert.ToBoolean(r[nameof(Stores.IsDefault)]) });
                    var xCategory = new ItemCategory();
                    xCategory.Data_Get();
                    foreach (DataRow r in xCategory.Dt_Get.Rows)
                        categories.Add(new FilterOption { Key = Convert.ToInt32(r[0]), Text = Convert.ToString(r[1]) });
                }
                catch (Exception ex)
                {
                    _lookupsFailed = true;
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Inventory, nameof(PopulateFilters), Localization2.UiStrings.aGM(), null, LookupFailureMessage, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                }

                _cmbStore.DisplayMemberPath = nameof(CatalogLookupItem.Name);
                _cmbStore.SelectedValuePath = nameof(CatalogLookupItem.Id);
                _cmbStore.ItemsSource = stores;
                // The default-item predicate is cached in a static field on first use. If no store
                // is marked default, the first store is chosen. An empty list leaves no selection.
                _cmbStore.SelectedItem = stores.FirstOrDefault(FilterPredicates.DefaultItemFilter ?? (FilterPredicates.DefaultItemFilter = FilterPredicates.Instance.IsDefaultItem)) ?? stores.FirstOrDefault();

                _cmbCategory.ItemsSource = categories;
                _cmbCategory.SelectedIndex = 0;

                var types = new System.Collections.Generic.List<FilterOption> { new FilterOption { Key = -1, Text = "الكل" } };
                // The type list has an "all" entry (-1) followed by six fixed item types, each
                // shown by its display name.
                foreach (int t in new[] { ItemTypePolicy.Stock, ItemTypePolicy.Service, ItemTypePolicy.Recipe, ItemTypePolicy.RawMaterial, ItemTypePolicy.ExpiryStock, ItemTypePolicy.WeightedStock })
                    types.Add(new FilterOption { Key = t, Text = ItemTypePolicy.GetDisplayName(t) });
                _cmbType.ItemsSource = types;
                _cmbType.SelectedIndex = 0;

                _cmbActive.ItemsSource = new[] { new FilterOption { Key = -1, Text = "الكل" }, new FilterOption { Key = 1, Text = "نشط" }, new FilterOption { Key = 0, Text = "معطل" } };
                _cmbActive.SelectedIndex = 0;

                // One option per enum value, in enum order. The text is the raw enum name.
                _cmbStock.ItemsSource = Enum.GetValues(typeof(ItemCatalogStockFilter)).Cast<ItemCatalogStockFilter>()
                    .Select(f => new FilterOption { Key = (int)f, Text = f.ToString() }).ToList();
                _cmbStock.SelectedIndex = 0;

                // The viewModel filters are set directly because events are suppressed. With no
                // selected store, StoreId becomes 0, and null means "no filter" for category, type
                // and active.
                viewModel.StoreId = _cmbStore.SelectedValue is int s ? s : 0;
                viewModel.CategoryId = null;
                viewModel.ItemType = null;
                viewModel.IsActive = null;
                viewModel.StockFilter = ItemCatalogStockFilter.All;
            }
            finally
            {
                _suppressFilterEvents = false;
            }
        }

        /// <summary>The card's expandable part: the other fields of the row, its units and the row actions.</summary>
        private FrameworkElement BuildItemCard(ItemCatalogRowVm vm, bool showCostPrice)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
            grid.Children.Add(BuildLabeledValue(AppStrings.Current.Category, vm.CategoryName));
            grid.Children.Add(BuildLabeledValue(AppStrings.Current.Type, vm.ItemTypeName));
            grid.Children.Add(BuildLabeledValue(AppStrings.Current.Active, vm.ActiveText));
            // These three labels are the property names themselves, taken from nameof.
            grid.Children.Add(BuildLabeledValue(nameof(vm.SalePrice2), FormatPrice(vm.SalePrice2)));
            grid.Children.Add(BuildLabeledValue(nameof(vm.SalePrice3), FormatPrice(vm.SalePrice3)));
            grid.Children.Add(BuildLabeledValue(nameof(vm.SalePrice4), FormatPrice(vm.SalePrice4)));
            // Minimum, reorder quantity and total cost appear only with inventory visibility.
            // Total cost also requires showCostPrice, matching the masked purchase price on the
            // card face.
            if (HasInventory)
            {
                grid.Children.Add(BuildLabeledValue(nameof(vm.MinQuantity), FormatQuantity(vm.MinQuantity)));
                grid.Children.Add(BuildLabeledValue(nameof(vm.ReorderQuantity), FormatQuantity(vm.ReorderQuantity)));
                if (showCostPrice) grid.Children.Add(BuildLabeledValue("إجمالي التكلفة", FormatPrice(vm.TotalCost)));
            }
            panel.Children.Add(grid);
            // One muted line is added per defined unit. A null unit list adds nothing.
            if (vm.Dto.AllItemUnits != null)
            {
                foreach (var unit in vm.Dto.AllItemUnits)
                    panel.Children.Add(new TextBlock { Text = FilterPredicates.Instance.BuildUnitLabel(unit), FontSize = 11, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 2, 0, 0) });
            }
            if (!string.IsNullOrWhiteSpace(vm.Notes))
                panel.Children.Add(new TextBlock { Text = vm.Notes, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

            // The factory carries this view and this card's row, so every action button below
            // works on the card's own row rather than on whatever is selected.
            var factory = new ActionButtonFactory { View = this, row = vm };
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(factory.CreateActionButton("✏️ تعديل الصنف", EditSelectedItem, true));
            actions.Children.Add(factory.CreateActionButton("تفاصيل الصنف", factory.ShowOrRefreshDetails));
            // The movement action is offered only with inventory visibility. Edit and details are
            // always present.
            if (HasInventory) actions.Children.Add(factory.CreateActionButton("حركة الصنف", OpenSelectedMovement));
            panel.Children.Add(actions);
            return panel;
        }
    }
}
