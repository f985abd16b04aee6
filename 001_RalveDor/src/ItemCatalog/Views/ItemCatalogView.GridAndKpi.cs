/*
 * Builds the item catalog's filter bar, grid columns, row-selection logic and KPI summary cards
 * for a WPF user control. Filter combos and the search box feed change handlers, and the search
 * runs through a 300 ms timer. Columns and KPI cards are shown or hidden depending on inventory
 * support, expiry support and cost permission. The checkbox column binds to each row's IsSelected
 * and keeps viewModel.CheckedUnitToItemId in step, using _suppressCheckEvents to mute row clicks
 * during bulk changes. KPI cards call ApplyStockFilterAsync when clicked, and HighlightKpiCard
 * outlines the card that matches the current filter.
 */
using RalveDor;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.ExcelNative;
using static RalveDor.Item;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Data;

namespace ItemCatalog.Views
{
    internal sealed partial class ItemCatalogView : UserControl
    {
        private FrameworkElement BuildFilterBar()
        {
            // The right-docked combo panel is added first, so the search field, added last, fills
            // the remaining width of the DockPanel.
            var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var controls = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
            DockPanel.SetDock(controls, Dock.Right);

            // Store and stock combos are always created and only collapsed without inventory, so
            // the loop below never meets a null combo.
            bool hasInv = HasInventory;
            _filterStoreHost = CreateComboField(AppStrings.Current.StorePlural, out _cmbStore, 142);
            _filterStoreHost.Visibility = hasInv ? Visibility.Visible : Visibility.Collapsed;
            controls.Children.Add(_filterStoreHost);
            controls.Children.Add(CreateComboField(AppStrings.Current.Category, out _cmbCategory, 142));
            controls.Children.Add(CreateComboField(AppStrings.Current.Type, out _cmbType, 124));
            controls.Children.Add(CreateComboField(AppStrings.Current.Active, out _cmbActive, 102));
            _filterStockHost = CreateComboField(AppStrings.Current.Q_35, out _cmbStock, 155);
            _filterStockHost.Visibility = hasInv ? Visibility.Visible : Visibility.Collapsed;
            controls.Children.Add(_filterStockHost);
            // Every filter combo shows each entry's Text, returns its Key as SelectedValue and
            // shares the same change handler.
            foreach (var combo in new[] { _cmbStore, _cmbCategory, _cmbType, _cmbActive, _cmbStock })
            {
                combo.DisplayMemberPath = "Text";
                combo.SelectedValuePath = "Key";
                combo.SelectionChanged += OnFilterChangedAsync;
            }

            panel.Children.Add(controls);
            var search = FormKit.Field(AppStrings.Current.Q_40, out _searchBox);
            search.MinWidth = 200;
            search.Margin = new Thickness(0, 0, 0, 0);
            _searchBox.Height = 30;
            _searchBox.Padding = new Thickness(8, 3, 8, 3);
            _searchBox.VerticalContentAlignment = VerticalAlignment.Center;
            // The caption is restyled only when FormKit.Field returns a StackPanel whose first
            // child is a TextBlock. In any other layout the caption keeps its default look.
            var searchStack = search as System.Windows.Controls.StackPanel;
            if (searchStack != null && searchStack.Children.Count > 0 && searchStack.Children[0] is TextBlock searchCap)
            {
                searchCap.FontSize = 10.8;
                searchCap.Foreground = FormKit.MutedBrush();
                searchCap.Margin = new Thickness(0, 0, 0, 2);
            }

            // Text changes go to OnSearchTextChanged and Enter-style keys go to
            // OnSearchKeyDownAsync. The 300 ms timer's Tick runs OnSearchTickAsync, so the search
            // itself happens from the timer.
            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _searchDebounce.Tick += OnSearchTickAsync;
            _searchBox.TextChanged += OnSearchTextChanged;
            _searchBox.PreviewKeyDown += OnSearchKeyDownAsync;
            panel.Children.Add(search);
            return panel;
        }
        private void BuildGridColumns()
        {
            // Clearing first lets this method be called again to rebuild the grid without
            // duplicating columns.
            _grid.Columns.Clear();
            // ① عمود الـ Checkbox — مستقل عن الأدوار
            _chkHeaderSelectAll = new CheckBox
            {
                ToolTip = AppStrings.Current.Q_69,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _chkHeaderSelectAll.Click += OnHeaderSelectAllClicked;

            // The selection column is 42 px wide, cannot be sorted, and uses the select-all
            // checkbox as its header.
            var checkCol = new DataGridTemplateColumn
            {
                Header = _chkHeaderSelectAll,
                Width = new DataGridLength(42),
                CanUserSort = false,
            };
            var checkBox = new FrameworkElementFactory(typeof(CheckBox));
            checkBox.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            checkBox.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // With a TwoWay binding and a PropertyChanged trigger, a click writes the new state to
            // the row's IsSelected at once.
            checkBox.SetBinding(
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("IsSelected")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                });
            // The Click handler is also needed because the binding only updates IsSelected. The
            // handler adds the row to the checked-unit map and refreshes the header and button
            // states.
            checkBox.AddHandler(ButtonBase.ClickEvent,
                new RoutedEventHandler(OnHeaderCheckBoxClick));
            // The cell template is built in code from the factory, so each cell gets its own
            // CheckBox.
            checkCol.CellTemplate = new DataTemplate { VisualTree = checkBox };
            _grid.Columns.Add(checkCol);

            bool hasInv = HasInventory;
            // The order of the AddRoleColumn calls sets the left-to-right order of the columns.
            FormKit.AddRoleColumn(_grid, "ItemId", AppStrings.Current.Label3, MelroliaColumnRole.Number, 40);
            FormKit.AddRoleColumn(_grid, "ItemCode", AppStrings.Current.Q_1, MelroliaColumnRole.Code);
            FormKit.AddRoleColumn(_grid, "Barcode", AppStrings.Current.Q_14, MelroliaColumnRole.Code);
            FormKit.AddRoleColumn(_grid, "ItemName", AppStrings.Current.ItemName, MelroliaColumnRole.PrimaryText, 220);
            FormKit.AddRoleColumn(_grid, "Unit", AppStrings.Current.Q_27, MelroliaColumnRole.ShortText, 80);
            if (hasInv)
            {
                FormKit.AddRoleColumn(_grid, "Quantity", AppStrings.Current.Q_28,
                    MelroliaColumnRole.Number, 0, AppStrings.Current.Q_72);
                // The Form column needs all three conditions: inventory support, a visible
                // pharmacy sector group, and existing measure items.
                if (MelroliaBusinessTypeService.IsSectorGroupVisible(MelroliaSectorPreset.Pharmacy)
                    && MeasureModuleGate.HasMeasureItems())
                {
                    FormKit.AddRoleColumn(_grid, "Form", AppStrings.Current.Q_2, MelroliaColumnRole.ShortText, 140);
                }
                FormKit.AddRoleColumn(_grid, "Store", AppStrings.Current.Q_31, MelroliaColumnRole.ShortText, 110);
            }
            // A null permission counts as no cost access, because `?.` yields null and null is not
            // equal to true.
            if (CurrentPermission?.CanViewCost == true && hasInv)
            {
                FormKit.AddRoleColumn(_grid, "Cost", AppStrings.Current.Q_8, MelroliaColumnRole.Number, 0, AppStrings.Current.Q_73);
            }
            // المستهلك (التجزئة) والجملة (Wholesale) تظهر دائماً
            FormKit.AddRoleColumn(_grid, "RetailPrice", AppStrings.Current.Q_33, MelroliaColumnRole.Number, 0, AppStrings.Current.Q_74);
            FormKit.AddRoleColumn(_grid, "WholesalePrice", AppStrings.Current.Q_34, MelroliaColumnRole.Number, 0, AppStrings.Current.Q_75);
            // The third and fourth price columns take their bound field name and header text from
            // Localization2 when the columns are built.
            FormKit.AddRoleColumn(_grid, Localization2.UiStrings.PriceColumn3Field(), Localization2.UiStrings.PriceColumn3Header(), MelroliaColumnRole.Number, 0, AppStrings.Current.Q_75);
            FormKit.AddRoleColumn(_grid, Localization2.UiStrings.PriceColumn4Field(), Localization2.UiStrings.PriceColumn4Header(), MelroliaColumnRole.Number, 0, AppStrings.Current.Q_75);
            FormKit.AddRoleColumn(_grid, "Category", AppStrings.Current.Category, MelroliaColumnRole.ShortText, 110);
            FormKit.AddRoleColumn(_grid, "HasExpiryText", AppStrings.Current.Q_42, MelroliaColumnRole.Status);
            if (CurrentPermission?.CanViewCost == true && hasInv)
            {
                FormKit.AddRoleColumn(_grid, "InventoryValue", AppStrings.Current.Q_9, MelroliaColumnRole.Number, 0, AppStrings.Current.Q_76);
                FormKit.AddRoleColumn(_grid, "StockAmount", AppStrings.Current.Q_6, MelroliaColumnRole.Amount, 0, AppStrings.Current.Q_70);
            }
            FormKit.AddRoleColumn(_grid, "ActiveText", AppStrings.Current.Active, MelroliaColumnRole.Status);
            // ItemsSource is set after all columns exist, so rows are generated against the final
            // column set.
            _grid.ItemsSource = viewModel.Rows;
        }        // ========== Selection ==========

        private void OnHeaderCheckBoxClick(object sender, RoutedEventArgs e)
        {
            // SetAllRowsChecked raises this flag during bulk updates, and row clicks are ignored
            // while it is set.
            if (_suppressCheckEvents) return;
            if (!(sender is CheckBox cb)) return;

            // A checkbox whose DataContext is not a catalog row, such as a placeholder row, is
            // ignored.
            if (!(cb.DataContext is ItemCatalogRowVm row)) return;

            // An indeterminate (null) IsChecked is treated as unchecked.
            SetRowChecked(row, cb.IsChecked == true);
        }

        private void SetRowChecked(ItemCatalogRowVm row, bool isChecked)
        {
            if (row == null) return;

            row.IsSelected = isChecked;

            // The map is keyed by ItemUnitId, so two units of one item are tracked separately and
            // both point to the same ItemId. Assigning through the indexer overwrites a repeated
            // key instead of throwing, and removing a missing key does nothing.
            if (isChecked)
                viewModel.CheckedUnitToItemId[row.Dto.ItemUnitId] = row.Dto.ItemId;
            else
                viewModel.CheckedUnitToItemId.Remove(row.Dto.ItemUnitId);

            // The header, buttons and card view are refreshed after each single change, so they
            // match the selection.
            RefreshHeaderCheckState();
            UpdateButtonStates();
            if (_isCardViewMode) RefreshCardView();            // عرض البطاقات
        }

        private void SetAllRowsChecked(bool isChecked)
        {
            // The flag is cleared in finally, so row clicks are handled again even if the loop
            // throws.
            _suppressCheckEvents = true;
            try
            {
                // This loop covers only the rows currently in viewModel.Rows. Checked entries for
                // units not in the list stay in the map.
                foreach (var r in viewModel.Rows)
                {
                    r.IsSelected = isChecked;
                    if (isChecked)
                        viewModel.CheckedUnitToItemId[r.Dto.ItemUnitId] = r.Dto.ItemId;
                    else
                        viewModel.CheckedUnitToItemId.Remove(r.Dto.ItemUnitId);
                }
            }
            finally
            {
                _suppressCheckEvents = false;
            }

            // The dependent views are refreshed once after the whole loop, not once for each row.
            RefreshHeaderCheckState();
            UpdateButtonStates();
            if (_isCardViewMode) RefreshCardView();            // عرض البطاقات
        }

        private void RefreshHeaderCheckState()
        {
            if (_chkHeaderSelectAll == null) return;
            // An empty list leaves the header unchecked. With 3 rows and 2 selected, All returns
            // false and the header clears. The header is never set to the indeterminate state.
            bool allChecked = viewModel.Rows.Count > 0
                              && viewModel.Rows.All(r => r.IsSelected);
            _chkHeaderSelectAll.IsChecked = allChecked;
        }

        private void RefreshCardView()
        {
            // Nothing happens until the card panel has been built. After that, every call discards
            // all cards and rebuilds them from the current rows.
            if (_cardsUniformGrid == null) return;
            _cardsUniformGrid.Children.Clear();
            UpdateCardColumns();
            // Cost visibility is worked out once per refresh and passed to every card. A null
            // permission hides cost.
            bool canViewCost = CurrentPermission != null && CurrentPermission.CanViewCost;
            foreach (var row in viewModel.Rows)
                _cardsUniformGrid.Children.Add(BuildRowCard(row, canViewCost));
        }
        // ========== KPI ==========

        private void HighlightKpiCard(ItemCatalogStockFilter stockFilter, bool? activeFilter)
        {
            // All four filter cards are first reset to a 1 px slate border. The inventory-value
            // card is not touched. After the reset, at most one card is highlighted.
            var subtle = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            foreach (var k in new[] { _kpiCardTotal, _kpiCardActive, _kpiCardLowStock, _kpiCardOutOrExpiry })
            {
                if (k == null) continue;
                k.BorderBrush = subtle;
                k.BorderThickness = new Thickness(1);
            }

            // Low stock has the highest priority. For example, LowStock together with activeFilter
            // true highlights only the low-stock card, because this branch returns early.
            if (stockFilter == ItemCatalogStockFilter.LowStock && _kpiCardLowStock != null)
            {
                _kpiCardLowStock.BorderBrush =
                    new SolidColorBrush(Color.FromRgb(217, 119, 6));
                _kpiCardLowStock.BorderThickness = new Thickness(2);
                return;
            }

            // All three filters share the red card. This matches that card's click, which applies
            // NearExpiry or LowOrOutOfStock depending on expiry support.
            if ((stockFilter == ItemCatalogStockFilter.LowOrOutOfStock
                 || stockFilter == ItemCatalogStockFilter.OutOfStock
                 || stockFilter == ItemCatalogStockFilter.NearExpiry)
                && _kpiCardOutOrExpiry != null)
            {
                _kpiCardOutOrExpiry.BorderBrush =
                    new SolidColorBrush(Color.FromRgb(220, 38, 38));
                _kpiCardOutOrExpiry.BorderThickness = new Thickness(2);
                return;
            }

            // The active card is highlighted only when no stock-filter card matched and the active
            // filter is exactly true. False and null fall through to the total card.
            if (activeFilter == true && _kpiCardActive != null)
            {
                _kpiCardActive.BorderBrush =
                    new SolidColorBrush(Color.FromRgb(5, 150, 105));
                _kpiCardActive.BorderThickness = new Thickness(2);
                return;
            }

            // The total card is the fallback and gets a thinner 1.5 px border, compared with 2 px
            // for the other highlighted cards.
            if (_kpiCardTotal != null)
            {
                _kpiCardTotal.BorderBrush =
                    new SolidColorBrush(Color.FromRgb(37, 99, 235));
                _kpiCardTotal.BorderThickness = new Thickness(1.5);
            }
        }


        private FrameworkElement BuildKpiCards()
        {
            // A single-row UniformGrid lays the KPI cards side by side at equal widths.
            var bar = new UniformGrid
            {
                Rows = 1,
                Margin = new Thickness(0, 0, 0, 6)
            };

            // Each value block starts with placeholder text and is kept in a field so its text can
            // be changed after the cards are built.
            _statMatching = new TextBlock { Text = AppStrings.Current.Q_108 };
            _statActive = new TextBlock { Text = AppStrings.Current.Q_108 };
            _statLowStock = new TextBlock { Text = AppStrings.Current.Q_108 };
            _statOutOrExpiry = new TextBlock { Text = AppStrings.Current.Q_108 };
            _statInvValue = new TextBlock { Text = AppStrings.Current.QuantityPicker_14 };

            // Clicking the total card reapplies the view model's current stock filter and active
            // flag without changing them.
            _kpiCardTotal = CreateKpiCard(AppStrings.Current.Q_109, _statMatching,
                AppStrings.Current.Q_33, Color.FromRgb(239, 246, 255), Color.FromRgb(37, 99, 235), AppStrings.Current.Q_71,
                () => ApplyStockFilterAsync(viewModel.StockFilter, viewModel.IsActive));

            // Clicking the active card keeps the current stock filter and forces the active filter
            // to true.
            _kpiCardActive = CreateKpiCard(AppStrings.Current.Active, _statActive,
                AppStrings.Current.Q_32, Color.FromRgb(236, 253, 245), Color.FromRgb(5, 150, 105), AppStrings.Current.Q_77,
                () => ApplyStockFilterAsync(viewModel.StockFilter, true));

            bool hasInv = HasInventory;
            bool hasExp = HasExpiry;

            // The low-stock click passes null for the active filter, so the active filter is
            // dropped.
            _kpiCardLowStock = CreateKpiCard(AppStrings.Current.Q_113, _statLowStock,
                AppStrings.Current.Q_36, Color.FromRgb(254, 243, 199), Color.FromRgb(217, 119, 6), AppStrings.Current.Q_78,
                () => ApplyStockFilterAsync(ItemCatalogStockFilter.LowStock, null));
            _kpiCardLowStock.Visibility = hasInv ? Visibility.Visible : Visibility.Collapsed;

            // Expiry support chooses the title, glyph, tooltip and filter together. With expiry
            // the card filters NearExpiry, and without it LowOrOutOfStock.
            _kpiCardOutOrExpiry = CreateKpiCard(
                hasExp ? AppStrings.Current.Q_114 : AppStrings.Current.LowInventory,
                _statOutOrExpiry,
                hasExp ? AppStrings.Current.Q_37 : AppStrings.Current.CheckStockLevels,
                Color.FromRgb(254, 226, 226),
                Color.FromRgb(220, 38, 38),
                hasExp ? AppStrings.Current.Q_79 : AppStrings.Current.Q_80,
                () => ApplyStockFilterAsync(
                    hasExp ? ItemCatalogStockFilter.NearExpiry : ItemCatalogStockFilter.LowOrOutOfStock,
                    null));
            _kpiCardOutOrExpiry.Visibility = hasInv ? Visibility.Visible : Visibility.Collapsed;

            // The inventory-value card gets no click callback, so it shows an arrow cursor and
            // does nothing when clicked.
            _kpiCardInvValue = CreateKpiCard(
                AppStrings.Current.Q_110,
                _statInvValue,
                AppStrings.Current.Q_10,
                Color.FromRgb(240, 253, 250),
                Color.FromRgb(13, 148, 136),
                AppStrings.Current.Q_81);
            _kpiCardInvValue.Visibility = hasInv ? Visibility.Visible : Visibility.Collapsed;

            // Collapsed cards are still added, so the bar's child order stays the same whether or
            // not inventory is supported.
            bar.Children.Add(_kpiCardTotal);
            bar.Children.Add(_kpiCardActive);
            bar.Children.Add(_kpiCardLowStock);
            bar.Children.Add(_kpiCardOutOrExpiry);
            bar.Children.Add(_kpiCardInvValue);

            return bar;
        }

        /// <summary>
        /// Lays out a card as a three-column grid: the glyph badge (auto width), the title (star
        /// width, trimmed with an ellipsis when too long) and the value (auto width). When
        /// onClickAsync is given, the card gets a hand cursor and a click handler.
        /// </summary>
        private static Border CreateKpiCard(string title,
            TextBlock valueBlock, string glyph, Color glyphBg, Color glyphFg,
            string tooltip, Func<Task> onClickAsync = null)
        {
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                MinHeight = 40,
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 5, 0),
                ToolTip = tooltip,
                Cursor = (onClickAsync != null) ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var badge = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(glyphBg),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0),
                Child = new TextBlock
                {
                    Text = glyph,
                    FontSize = 13.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(glyphFg),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var titleBlock = new TextBlock
            {
                Text = title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(titleBlock, 1);
            grid.Children.Add(titleBlock);

            // Bold slate count for every KPI (including inventory value).
            valueBlock.FontSize = 13.5;
            valueBlock.FontWeight = FontWeights.Bold;
            valueBlock.Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            valueBlock.VerticalAlignment = VerticalAlignment.Center;
            // The value is forced left-to-right, so numbers and signs keep their order whatever
            // the surrounding flow direction is.
            valueBlock.FlowDirection = FlowDirection.LeftToRight;
            valueBlock.TextAlignment = TextAlignment.Right;
            // The value block passed in is styled and placed into the card itself, so later
            // changes to its Text show directly on the card.
            Grid.SetColumn(valueBlock, 2);
            grid.Children.Add(valueBlock);

            card.Child = grid;

            if (onClickAsync != null)
            {
                // The card runs its callback on mouse-up, through an async event handler that
                // awaits the returned task.
                card.MouseLeftButtonUp += async (_, __) => await onClickAsync();
            }

            return card;
        }


    }
}
