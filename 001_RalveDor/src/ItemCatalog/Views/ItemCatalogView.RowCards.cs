/*
 * Builds the card that stands for one catalog row in the card view of ItemCatalogView. Each card
 * holds a thumbnail, the name, a barcode and code line, and badges for category, unit, multiple
 * units and alternate barcodes. It adds a stock badge when inventory is enabled, a details button
 * and a selection checkbox, a summary grid, and the detail panel from BuildItemCard. Two kinds of
 * selection coexist: the single current card in _selectedRow, matched by ItemUnitId, and the
 * checked rows flagged by vm.IsSelected. Per-card handlers are attached through a RowContext that
 * carries the row, the owning view and the checkbox. The HasInventory and HasExpiry switches
 * decide which columns and badges appear.
 */
using RalveDor;
using RalveDor.AppForms;
using RalveDor.AppForms.WpfNative;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ItemCatalog.Views
{
    internal sealed partial class ItemCatalogView : UserControl
    {
        /// <summary>Quantities without trailing zeros (12, 2.5).</summary>
        internal static string FormatQuantity(decimal value)
        {
            return RalveDor.Classes.DaqiqDecimalPrecision.FormatSmart(value);
        }

        /// <summary>Prices with the grouped two-decimal money pattern.</summary>
        internal static string FormatPrice(decimal value)
        {
            return DaqiqFormats.FormatMoney(value, 2);
        }

        /// <summary>
        /// The current card selection, separate from checked rows; null means no card is current.
        /// It is compared by Dto.ItemUnitId rather than by reference, so a new view-model for the
        /// same unit still counts as selected.
        /// </summary>
        private ItemCatalogRowVm _selectedRow;

        /// <summary>
        /// Both switches query the business-type service on every access and are not cached, so a
        /// single BuildRowCard call reads HasInventory twice.
        /// </summary>
        private static bool HasInventory => RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
        private static bool HasExpiry => RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsExpiryBatchesVisible();

        private FrameworkElement BuildRowCard(ItemCatalogRowVm vm, bool showCostPrice)
        {
            // Highlight state is decided once here, at build time; the card is not restyled later,
            // so a change of selection shows only through the RefreshCardView call in the click
            // handler below.
            bool isCurrentSelected = _selectedRow != null && _selectedRow.Dto.ItemUnitId == vm.Dto.ItemUnitId;
            bool isChecked = vm.IsSelected;

            // RowContext lets named handler methods be attached in place of closures; its
            // chkSelect is filled in further down, before the checkbox Click handler is wired.
            var rowContext = new RowContext { row = vm, Owner = this };
            // A card that is current or checked gets the same blue border at 1.8 thickness; any
            // other card gets a light gray border of 1.
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = (isCurrentSelected || isChecked)
                    ? new SolidColorBrush(Color.FromRgb(37, 99, 235))
                    : new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(isCurrentSelected || isChecked ? 1.8 : 1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 10),
                Margin = new Thickness(5),
                Cursor = Cursors.Hand
            };

            var root = new StackPanel();

            var headerGrid = new Grid();
            // The fixed 76-wide column holds the 68-wide thumbnail, the star column gives the text
            // all remaining width, and the auto column sizes to the button and checkbox stack.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var imgPanel = BuildThumbnail(vm);
            Grid.SetColumn(imgPanel, 0);
            headerGrid.Children.Add(imgPanel);

            var infoPanel = new StackPanel { Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            var txtName = new TextBlock
            {
                Text = vm.ItemName,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = vm.ItemName
            };
            infoPanel.Children.Add(txtName);
            // A blank or whitespace-only barcode or code is shown as "-", so the sub line keeps
            // the same shape for every item.
            string displayBarcode = string.IsNullOrWhiteSpace(vm.Barcode) ? "-" : vm.Barcode;
            string displayCode = string.IsNullOrWhiteSpace(vm.ItemCode) ? "-" : vm.ItemCode;
            var txtSubLine = new TextBlock
            {
                Text = $"الباركود: {displayBarcode} • الكود: {displayCode}",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 3, 0, 6)
            };
            infoPanel.Children.Add(txtSubLine);

            var badgeRow = new DockPanel();
            var leftBadges = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var catBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2, 9, 2), Margin = new Thickness(0, 0, 4, 2),
                Child = new TextBlock { Text = vm.CategoryName, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216)) }
            };
            leftBadges.Children.Add(catBadge);
            // A blank unit name falls back to the localized unknown-unit text. The factor is
            // appended only when it is positive and not 1. For example, a factor of 12 gives "name
            // (12)", while factors of 1, 0 or negative values show the name alone.
            string unDisp = string.IsNullOrWhiteSpace(vm.UnitName) ? Localization2.UiStrings.UnknownUnitText() : vm.UnitName;
            if (vm.Dto.UnitFactor > 0 && vm.Dto.UnitFactor != 1m)
            {
                unDisp += $" ({FormatQuantity(vm.Dto.UnitFactor)})";
            }
            var unBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)), BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 1.5, 8, 1.5),
                Margin = new Thickness(0, 0, 4, 2), ToolTip = $"الوحدة المعروضة في الشاشة: {unDisp}{(vm.Dto.IsDefaultUnit ? " (الوحدة الأساسية)" : Localization2.UiStrings.EmptyValueText())}",
                Child = new TextBlock { Text = "الوحدة: " + unDisp, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)) }
            };
            leftBadges.Children.Add(unBadge);
            // A null AllItemUnits list counts as a single unit, so no multi-unit badge is shown.
            // That same rule guarantees the list is non-null whenever the Select below runs. With
            // 3 units, the badge shows (3) and the tooltip lists each unit's factor and its
            // primary barcode, or a placeholder word when the barcode is blank.
            int unitsCount = (vm.Dto.AllItemUnits != null) ? vm.Dto.AllItemUnits.Count : 1;
            if (unitsCount > 1)
            {
                string tooltipUnits = $"إجمالي الوحدات المعرفة لهذا الصنف: {unitsCount} وحدات : " + string.Join(" ، ", vm.Dto.AllItemUnits.Select(u =>
                    $"[{u.UnitName} = {FormatQuantity(u.UnitFactor)} الأساسية] (باركود: {(string.IsNullOrWhiteSpace(u.PrimaryBarcode) ? "بدون" : u.PrimaryBarcode)})"));
                var multiBadge = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(243, 232, 255)), BorderBrush = new SolidColorBrush(Color.FromRgb(216, 180, 254)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 1.5, 7, 1.5),
                    Margin = new Thickness(0, 0, 4, 2), Cursor = Cursors.Hand, ToolTip = tooltipUnits,
                    Child = new TextBlock { Text = $"تعدد وحدات الصنف ({unitsCount})", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(107, 33, 168)) }
                };
                // The multi-unit badge is wired to ToggleMoreDetails, while the alternate-barcode
                // badge below uses ToggleMoreDetailsFromRow; both are RowContext handlers.
                multiBadge.MouseLeftButtonDown += rowContext.ToggleMoreDetails;
                leftBadges.Children.Add(multiBadge);
            }
            int altBarCount = vm.Dto.TotalAlternateBarcodesCount;
            // A count of zero, or anything below it, adds no alternate-barcode badge.
            if (altBarCount > 0)
            {
                var altBarBadge = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(224, 242, 254)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(186, 230, 253)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(7, 1.5, 7, 1.5),
                    Margin = new Thickness(0, 0, 4, 2),
                    Cursor = Cursors.Hand,
                    ToolTip = $"العدد الإجمالي للباركودات البديلة المعرفة لهذا الصنف: {altBarCount} باركودات للبحث السريع",
                    Child = new TextBlock { Text = $"أكواد بديلة ({altBarCount})", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(3, 105, 161)) }
                };
                altBarBadge.MouseLeftButtonDown += rowContext.ToggleMoreDetailsFromRow;
                leftBadges.Children.Add(altBarBadge);
            }

            DockPanel.SetDock(leftBadges, Dock.Right);
            badgeRow.Children.Add(leftBadges);

            // The stock status badge appears only when inventory screens are enabled. It is docked
            // left, opposite the descriptive badges.
            if (HasInventory)
            {
                var statusBadge = BuildStockBadge(vm.Dto);
                statusBadge.HorizontalAlignment = HorizontalAlignment.Left;
                DockPanel.SetDock(statusBadge, Dock.Left);
                badgeRow.Children.Add(statusBadge);
            }
            infoPanel.Children.Add(badgeRow);

            Grid.SetColumn(infoPanel, 1);
            headerGrid.Children.Add(infoPanel);

            var rightPanel = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            // The button's background and foreground reflect vm.IsMoreExpanded at the moment the
            // card is built.
            var moreDetailsBtn = new Button
            {
                Content = "ℹ️",
                Width = 28, Height = 28,
                FontSize = 16, FontWeight = FontWeights.Bold,
                Background = vm.IsMoreExpanded ? new SolidColorBrush(Color.FromRgb(239, 246, 255)) : Brushes.Transparent,
                Foreground = vm.IsMoreExpanded ? new SolidColorBrush(Color.FromRgb(37, 99, 235)) : new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "عرض تفاصيل الصنف الإضافية"
            };
            // The checkbox starts from vm.IsSelected. It reacts through Click, which WPF raises
            // for user clicks but not for code that sets IsChecked, so building the card does not
            // trigger SelectRowOnChecked.
            var chkSelect = new CheckBox
            {
                IsChecked = vm.IsSelected,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
                ToolTip = "تحديد للطباعة أو الحذف"
            };
            rowContext.chkSelect = chkSelect;
            chkSelect.Click += rowContext.SelectRowOnChecked;
            rightPanel.Children.Add(moreDetailsBtn);
            rightPanel.Children.Add(chkSelect);
            Grid.SetColumn(rightPanel, 2);
            headerGrid.Children.Add(rightPanel);

            root.Children.Add(headerGrid);
            // A thin divider separates the header from the value grid.
            root.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)), Margin = new Thickness(0, 10, 0, 8) });

            if (HasInventory)
            {
                // Inventory mode shows four equal columns: total quantity followed by the unit
                // name, the store ("-" when blank), the purchase price, and the first sale price.
                // The purchase price is replaced by asterisks unless showCostPrice is true.
                var mainGrid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 4 };
                mainGrid.Children.Add(BuildLabeledValue("الرصيد الكلي", FormatQuantity(vm.CurrentQuantity) + " " + vm.UnitName));
                mainGrid.Children.Add(BuildLabeledValue("المخزن", string.IsNullOrWhiteSpace(vm.StoreName) ? "-" : vm.StoreName));
                mainGrid.Children.Add(BuildLabeledValue("سعر الشراء", showCostPrice ? FormatPrice(vm.PurchasePrice) : "*****"));
                mainGrid.Children.Add(BuildLabeledValue("سعر البيع", FormatPrice(vm.SalePrice1)));
                root.Children.Add(mainGrid);
            }
            else
            {
                // Without inventory, only two columns remain: the sale price, and the item type
                // name, which falls back to vm.ActiveText when blank.
                var priceGrid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 2 };
                priceGrid.Children.Add(BuildLabeledValue("سعر البيع", FormatPrice(vm.SalePrice1)));
                priceGrid.Children.Add(BuildLabeledValue("نوع الصنف", string.IsNullOrWhiteSpace(vm.ItemTypeName) ? vm.ActiveText : vm.ItemTypeName));
                root.Children.Add(priceGrid);
            }

            // The full detail panel is always built and only collapsed when the row is not
            // expanded, so it takes no layout space until it is shown.
            var detailPanelFull = BuildItemCard(vm, showCostPrice);
            detailPanelFull.Visibility = vm.IsMoreExpanded ? Visibility.Visible : Visibility.Collapsed;
            root.Children.Add(detailPanelFull);

            moreDetailsBtn.Click += rowContext.ToggleMoreOnRouted;
            // Only a click on a different unit changes _selectedRow and calls RefreshCardView;
            // clicking the card that is already current does nothing.
            card.MouseLeftButtonDown += (s, e) =>
            {
                if (_selectedRow == null || _selectedRow.Dto.ItemUnitId != vm.Dto.ItemUnitId)
                {
                    _selectedRow = vm;
                    RefreshCardView();
                }
            };

            card.Child = root;
            return card;
        }

        /// <summary>
        /// Returns a 68×68 clipped frame that shows the item image when it can be loaded, and
        /// otherwise a box icon with the unit name.
        /// </summary>
        private FrameworkElement BuildThumbnail(ItemCatalogRowVm vm)
        {
            var img = new Border
            {
                Width = 68, Height = 68,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true
            };

            string rawPath = vm.Dto.ItemImagePath;
            if (!string.IsNullOrWhiteSpace(rawPath))
            {
                try
                {
                    // A relative image path is resolved against the application's base directory,
                    // and a rooted path is used as is. A missing file falls through to the
                    // placeholder.
                    string fullPath = Path.IsPathRooted(rawPath) ? rawPath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rawPath);
                    if (File.Exists(fullPath))
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole file during EndInit, so the file is not held open
                        // afterwards. DecodePixelWidth decodes at 120 pixels wide, with the height
                        // scaled to keep the aspect ratio, which bounds memory per thumbnail.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.DecodePixelWidth = 120;
                        bmp.UriSource = new Uri(fullPath, UriKind.Absolute);
                        bmp.EndInit();
                        // Freezing makes the bitmap immutable, so WPF can share it without change
                        // tracking.
                        bmp.Freeze();

                        img.Child = new Image { Source = bmp, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(4) };
                        return img;
                    }
                }
                catch { }
            }

            // The placeholder is used for a blank path, a missing file, or any exception while
            // loading. It shows the unit name, or a generic item word when the unit is blank.
            var fallback = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            fallback.Children.Add(new TextBlock { Text = "📦", FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)) });
            fallback.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(vm.UnitName) ? "صنف" : vm.UnitName, FontSize = 9.5, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), HorizontalAlignment = HorizontalAlignment.Center });
            img.Child = fallback;
            return img;
        }

        /// <summary>
        /// The checks run in priority order: out of stock, then near expiry (only when expiry
        /// batches are enabled), then low stock, then in stock. An item that is both out of stock
        /// and near expiry therefore shows only the out-of-stock badge.
        /// </summary>
        private static Border BuildStockBadge(ItemCatalogRowDto dto)
        {
            Color bg, fg;
            string label;
            if (dto.IsOutOfStock)
            {
                bg = Color.FromRgb(254, 226, 226); fg = Color.FromRgb(185, 28, 28); label = "نفدت الكمية 🚫";
            }
            else if (HasExpiry && dto.IsNearExpiry)
            {
                bg = Color.FromRgb(255, 237, 213); fg = Color.FromRgb(194, 65, 12); label = "قارب الانتهاء ⚠️";
            }
            else if (dto.IsLowStock)
            {
                bg = Color.FromRgb(254, 243, 199); fg = Color.FromRgb(180, 83, 9); label = "تحت الحد الأدنى 💡";
            }
            else
            {
                bg = Color.FromRgb(220, 252, 231); fg = Color.FromRgb(21, 128, 61); label = "متوفر ✅";
            }

            return new Border
            {
                Background = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 2, 9, 2),
                Child = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(fg) }
            };
        }

        /// <summary>
        /// Stacks a small gray label above a bold value. The value trims with an ellipsis and
        /// carries itself as a tooltip, so the full text stays readable in narrow grid cells.
        /// </summary>
        private static FrameworkElement BuildLabeledValue(string label, string value)
        {
            return new StackPanel
            {
                Margin = new Thickness(2, 0, 2, 0),
                Children =
                {
                    new TextBlock { Text = label, FontSize = 10.5, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0), ToolTip = value }
                }
            };
        }
    }
}
