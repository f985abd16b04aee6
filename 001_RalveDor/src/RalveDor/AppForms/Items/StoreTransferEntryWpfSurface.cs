/*
 * Builds, in code, the visual parts of the store transfer entry control: a search row with an
 * add-line button, a card holding a read-only DataGrid bound to `_lines` with an empty-state
 * overlay, and a row of four stat tiles. The grid's columns are all `DataGridTemplateColumn`s
 * whose cells come from `FrameworkElementFactory` trees, so every realized row gets its own
 * controls and the handlers attached on the factory. Cell values are bound one way from the row
 * object; per-row editability comes from bound flags rather than the grid's own edit mode. Created
 * elements are stored in fields so other members of the class can update them later.
 * `BuildGridCard` must assign `_grid` before calling `BuildGridColumns`, because every column
 * helper appends to `_grid.Columns`.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms;
using RalveDor.AppForms.WpfNative;
using Localization2;

namespace RalveDor.AppForms.Items
{
    public sealed partial class StoreTransferEntryWpfSurface : UserControl
    {
        /// <summary>
        /// Lays out two columns: the rounded search box takes the star column and the add-line
        /// button takes the auto column on its right. The host border, text box, placeholder and
        /// button are kept in fields.
        /// </summary>
        private UIElement BuildSearchRow()
        {
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _searchHost = new Border { Height = 40, CornerRadius = new CornerRadius(10), Background = Brushes.White, BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1) };
            var search = new Grid();
            // The inner search grid has a fixed 38-pixel icon column, a star column for the text
            // box and an auto column for the trailing tag. The icon gets no `Grid.SetColumn`, so
            // it lands in column 0 by default.
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            search.Children.Add(CreateIconTextBlock(UiStrings.SearchGlyph(), 14, FormKit.MutedBrush()));
            _txtSearch = new TextBox
            {
                BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Left,
                Padding = new Thickness(0, 0, 6, 0)
            };
            AutomationProperties.SetName(_txtSearch, UiStrings.SearchBoxName());
            MelroliaDirtyTracker.SetIgnore(_txtSearch, true);
            // The search box's text-change, focus and blur handlers are attached here. They are
            // the only hooks this builder gives the search box.
            _txtSearch.TextChanged += OnSearchTextChanged;
            _txtSearch.GotKeyboardFocus += OnSearchFocused;
            _txtSearch.LostKeyboardFocus += OnSearchBlurred;
            Grid.SetColumn(_txtSearch, 1);
            search.Children.Add(_txtSearch);
            // The placeholder shares column 1 with the text box. `IsHitTestVisible` is false so
            // clicks pass through it to the `TextBox` underneath.
            _searchPlaceholder = new TextBlock
            {
                Text = UiStrings.SearchPlaceholderText(), Foreground = FormKit.MutedBrush(), FontSize = 13,
                IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0)
            };
            Grid.SetColumn(_searchPlaceholder, 1);
            // Grid children added later draw above earlier ones, so adding the placeholder after
            // the text box keeps it visible over the box.
            search.Children.Add(_searchPlaceholder);
            var tag = new TextBlock { Text = UiStrings.SearchTagText(), Foreground = FormKit.MutedBrush(), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };
            Grid.SetColumn(tag, 2);
            search.Children.Add(tag);
            _searchHost.Child = search;
            grid.Children.Add(_searchHost);
            // The button is created with empty text and its `Content` is then replaced by an
            // icon-and-label panel. Its 40-pixel height matches `_searchHost`, so the two sit
            // level in the row.
            _btnPick = FormKit.ActionButton(string.Empty, BlueBack, FormKit.PrimaryBrush(), 0);
            _btnPick.BorderBrush = BlueBorder;
            _btnPick.Height = 40;
            _btnPick.Margin = new Thickness(8, 0, 0, 0);
            _btnPick.Content = CreateIconLabelPanel(UiStrings.LinesGlyph(), UiStrings.AddLineText(), UiStrings.AddLineHint());
            _btnPick.ToolTip = UiStrings.AddLineToolTip();
            _btnPick.Click += OnAddLineClicked;
            Grid.SetColumn(_btnPick, 1);
            grid.Children.Add(_btnPick);
            return grid;
        }

        /// <summary>
        /// Wraps an overlay grid in a card. The DataGrid and the empty-state text share that single
        /// cell. `_grid` is assigned here before `BuildGridColumns` runs, since that method adds
        /// columns to it.
        /// </summary>
        private UIElement BuildGridCard()
        {
            var card = FormKit.Card(new Thickness(6), 14, null);
            var overlay = new Grid();
            _grid = FormKit.MakeGrid();
            // With `RightToLeft` flow, the first column added in `BuildGridColumns` appears at the
            // right edge and later ones follow leftward.
            _grid.FlowDirection = FlowDirection.RightToLeft;
            // The built-in edit mode is off. Editing happens through the `TextBox` and `ComboBox`
            // controls inside template cells, whose read-only and enabled states are bound per
            // row.
            _grid.IsReadOnly = true;
            _grid.CanUserSortColumns = false;
            _grid.CanUserReorderColumns = false;
            _grid.CanUserResizeRows = false;
            _grid.RowHeight = 38;
            // Both row backgrounds are cleared, but `AlternationCount` of 2 still gives each row
            // an `AlternationIndex` of 0 or 1 that a style trigger in `CreateRowStyle` can key on.
            _grid.RowBackground = null;
            _grid.AlternatingRowBackground = null;
            _grid.AlternationCount = 2;
            _grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            _grid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            // With virtualization, only rows in view get containers, so cell controls from the
            // factories are created, and may be reused, as the user scrolls.
            _grid.EnableRowVirtualization = true;
            _grid.RowStyle = CreateRowStyle();
            _grid.CellStyle = CreateCellStyle();
            _grid.ItemsSource = _lines;
            AutomationProperties.SetName(_grid, UiStrings.LinesGridName());
            BuildGridColumns();
            overlay.Children.Add(_grid);
            // The empty-state text is added after the grid in the same overlay cell, so it draws
            // on top. Hit testing is off so it never blocks clicks on the grid.
            _emptyState = new TextBlock
            {
                Text = UiStrings.EmptyStateTitle() + Environment.NewLine + UiStrings.EmptyStateHint(),
                Foreground = FormKit.MutedBrush(), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(24, 40, 24, 0), IsHitTestVisible = false
            };
            overlay.Children.Add(_emptyState);
            card.Child = overlay;
            return card;
        }

        /// <summary>
        /// Columns are added in display order, starting at the right edge because of the grid's
        /// flow direction. Columns that other members need to show, hide or change are kept in
        /// fields.
        /// </summary>
        private void BuildGridColumns()
        {
            AddTextColumn(UiStrings.LineNoHeader(), UiStrings.LineNoField(), 40, UiStrings.LineNoFormat());

            // In a `DockPanel` the fill child must come last. The pick button is docked right and
            // appended first, and the item-code text then fills the rest. The code's tooltip is
            // bound to the same field, so a trimmed code can still be read in full.
            var itemCell = new FrameworkElementFactory(typeof(DockPanel));
            itemCell.SetValue(DockPanel.LastChildFillProperty, true);
            FrameworkElementFactory itemButton = CreateIconButtonFactory(UiStrings.ItemPickGlyph(), UiStrings.ItemPickToolTip(), FormKit.PrimaryBrush(), OnLineButtonClicked);
            itemButton.SetValue(DockPanel.DockProperty, Dock.Right);
            itemCell.AppendChild(itemButton);
            FrameworkElementFactory itemCode = CreateTextCellFactory(UiStrings.ItemCodeField(), null);
            itemCode.SetBinding(FrameworkElement.ToolTipProperty, new Binding(UiStrings.ItemCodeField()));
            itemCell.AppendChild(itemCode);
            // This column is star-sized with weight 1.5 and a 170-pixel minimum, so it takes 1.5
            // shares of leftover width but never shrinks below 170.
            AddTemplateColumn(UiStrings.ItemHeader(), itemCell, 1.5, true, 170);

            AddTextColumn(UiStrings.ItemNameHeader(), UiStrings.ItemNameField(), 78);
            AddTextColumn(UiStrings.UnitHeader(), UiStrings.UnitNameField(), 128);

            // Each row gets a unit `ComboBox` listing that row's target units, showing the
            // display-name path and matching on the unit-id path. Both bindings are one way, so a
            // pick is not written to the row by binding. It reaches `OnTargetUnitChanged` instead,
            // and the combo is enabled only while the row's editable flag is true.
            var combo = new FrameworkElementFactory(typeof(ComboBox));
            combo.SetValue(FrameworkElement.HeightProperty, 30.0);
            combo.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            combo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            combo.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
            combo.SetValue(Control.FontFamilyProperty, FormKit.UiFont());
            combo.SetValue(ItemsControl.DisplayMemberPathProperty, UiStrings.DisplayNameField());
            combo.SetValue(Selector.SelectedValuePathProperty, UiStrings.UnitIdField());
            combo.SetValue(Control.BorderBrushProperty, EditorBorder);
            combo.SetValue(Control.BackgroundProperty, Brushes.White);
            combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(UiStrings.TargetUnitsField()) { Mode = BindingMode.OneWay });
            combo.SetBinding(Selector.SelectedValueProperty, new Binding(UiStrings.TargetUnitIdField()) { Mode = BindingMode.OneWay });
            combo.SetBinding(UIElement.IsEnabledProperty, new Binding(UiStrings.IsEditableField()) { Mode = BindingMode.OneWay });
            combo.SetValue(AutomationProperties.NameProperty, UiStrings.TargetUnitHeader());
            // `AddHandler` on the factory attaches the selection handler to every combo the
            // template generates, not just one instance.
            combo.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnTargetUnitChanged));
            _colConvertUnit = AddTemplateColumn(UiStrings.TargetUnitHeader(), combo, 246);

            // The from-factor, to-factor and result columns all pass `FactorFormat`, so their text
            // goes through `DecimalFormatConverter`.
            _colFromFactor = AddTextColumn(UiStrings.FromFactorHeader(), UiStrings.FromFactorField(), 106, UiStrings.FactorFormat());
            _colToFactor = AddTextColumn(UiStrings.ToFactorHeader(), UiStrings.ToFactorField(), 106, UiStrings.FactorFormat());
            _colResult = AddTextColumn(UiStrings.ResultHeader(), UiStrings.ResultField(), 96, UiStrings.FactorFormat());

            // In the available-quantity cell, a warning glyph is docked right.
            // `BooleanToVisibilityConverter` maps the row's warning flag so that true gives
            // Visible and false gives Collapsed. The quantity text, appended last, fills the
            // remaining space.
            var availableCell = new FrameworkElementFactory(typeof(DockPanel));
            var warning = new FrameworkElementFactory(typeof(TextBlock));
            warning.SetValue(TextBlock.TextProperty, UiStrings.WarningGlyph());
            warning.SetValue(TextBlock.FontFamilyProperty, IconFont);
            warning.SetValue(TextBlock.FontSizeProperty, 12.0);
            warning.SetValue(TextBlock.ForegroundProperty, WarnFore);
            warning.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            warning.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
            warning.SetValue(DockPanel.DockProperty, Dock.Right);
            warning.SetValue(FrameworkElement.ToolTipProperty, UiStrings.WarningToolTip());
            warning.SetBinding(UIElement.VisibilityProperty, new Binding(UiStrings.ShowWarningField()) { Converter = new BooleanToVisibilityConverter() });
            availableCell.AppendChild(warning);
            availableCell.AppendChild(CreateTextCellFactory(UiStrings.AvailableField(), UiStrings.QuantityFormat()));
            AddTemplateColumn(UiStrings.AvailableHeader(), availableCell, 92);

            // The measure editor column starts collapsed. Its read-only state follows the row's
            // measure-editable field rather than the general editable flag.
            _colMeasure = AddTemplateColumn(CreateLabelValuePanel(UiStrings.TaxHeader(), UiStrings.EditableBadge()), CreateTextBoxCellFactory(UiStrings.MeasureTag(), UiStrings.MeasureField(), UiStrings.MeasureFormat(), UiStrings.MeasureEditableField()), 96);
            _colMeasure.Visibility = Visibility.Collapsed;
            // The tag and binding path are the same field here. The tag alone decides the editor's
            // automation name and whether math input is attached.
            AddTemplateColumn(CreateLabelValuePanel(UiStrings.QuantityHeader(), UiStrings.EditableBadge()), CreateTextBoxCellFactory(UiStrings.QuantityAltField(), UiStrings.QuantityAltField(), UiStrings.QuantityFormat(), UiStrings.IsEditableField()), 94);
            _colMeasureText = AddTextColumn(UiStrings.MeasureTextHeader(), UiStrings.MeasureTextField(), 250);
            _colMeasureText.Visibility = Visibility.Collapsed;

            // The detail cell docks an edit button right and lets the detail text fill the rest,
            // using the same docked-first order as the item cell.
            var detailCell = new FrameworkElementFactory(typeof(DockPanel));
            FrameworkElementFactory editButton = CreateToolbarButton(UiStrings.EditGlyph(), UiStrings.EditToolTip(), OnLineEditClicked);
            editButton.SetValue(DockPanel.DockProperty, Dock.Right);
            detailCell.AppendChild(editButton);
            detailCell.AppendChild(CreateTextCellFactory(UiStrings.LineDetailField(), null));
            AddTemplateColumn(UiStrings.LineDetailHeader(), detailCell, 128);

            // `_costPolicyText` sits under the cost column title. It starts empty and is capped at
            // 120 pixels with ellipsis so long text cannot widen the header.
            _costPolicyText = new TextBlock { FontSize = 10.5, Foreground = FormKit.MutedBrush(), TextAlignment = TextAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 120 };
            var costHeader = new StackPanel();
            costHeader.Children.Add(CreateLabelValuePanel(UiStrings.CostHeader(), UiStrings.EditableBadge()));
            costHeader.Children.Add(_costPolicyText);
            _colCost = AddTemplateColumn(costHeader, CreateTextBoxCellFactory(UiStrings.CostField(), UiStrings.CostField(), UiStrings.MoneyFormat(), UiStrings.CostEditableField()), 128);
            _colTotal = AddTextColumn(UiStrings.ItemCodeHeader(), UiStrings.TotalField(), 112, UiStrings.MoneyFormat());
            AddTemplateColumn(CreateLabelValuePanel(UiStrings.NotesHeader(), UiStrings.EditableBadge()), CreateTextBoxCellFactory(UiStrings.NotesField(), UiStrings.NotesField(), null, UiStrings.IsEditableField()), 1, true, 110);
            // The delete column has an empty header and a fixed 42-pixel width. Its button is
            // enabled only while the row's editable flag is true.
            AddTemplateColumn(string.Empty, CreateIconButtonFactory(UiStrings.DeleteGlyph(), UiStrings.DeleteToolTip(), FormKit.DangerBrush(), OnRemoveLineClicked), 42);
        }

        /// <summary>
        /// A one-row `UniformGrid` gives the four tiles equal widths. The -5 side margins cancel
        /// each tile's own 5-pixel side margin, so the outer tiles line up with the surrounding
        /// content edges.
        /// </summary>
        private UIElement BuildStatTiles()
        {
            var panel = new UniformGrid { Rows = 1, Margin = new Thickness(-5, 8, -5, 0) };
            // Each value block starts at the zero text and is kept in a field so its `Text` can be
            // updated later. The cost and over tiles are also kept whole.
            _statLines = new TextBlock { Text = UiStrings.ZeroText() };
            _statQty = new TextBlock { Text = UiStrings.ZeroText() };
            _statCost = new TextBlock { Text = UiStrings.ZeroText() };
            _statOver = new TextBlock { Text = UiStrings.ZeroText() };
            panel.Children.Add(CreateStatTile(UiStrings.LinesStatTitle(), _statLines, UiStrings.LinesGlyph(), BlueBack, FormKit.PrimaryBrush()));
            panel.Children.Add(CreateStatTile(UiStrings.QuantityStatTitle(), _statQty, UiStrings.QuantityGlyph(), SlateBack, SlateFore));
            _costTile = CreateStatTile(UiStrings.CostStatTitle(), _statCost, UiStrings.CostGlyph(), GreenBack, GreenFore);
            panel.Children.Add(_costTile);
            _overTile = CreateStatTile(UiStrings.OverStatTitle(), _statOver, UiStrings.WarningGlyph(), AmberBack, AmberFore);
            panel.Children.Add(_overTile);
            return panel;
        }

        /// <summary>
        /// Restyles the passed value `TextBlock` in place rather than creating a new one, so the
        /// caller's field still points at the displayed element. The tile's title doubles as its
        /// automation name.
        /// </summary>
        private Border CreateStatTile(string title, TextBlock value, string glyph, Brush back, Brush fore)
        {
            Border card = FormKit.Card(new Thickness(12, 7, 12, 7), 12, null);
            card.Margin = new Thickness(5, 0, 5, 0);
            var stack = new DockPanel();
            var icon = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = back, Margin = new Thickness(0, 0, 10, 0), Child = CreateIconTextBlock(glyph, 15, fore) };
            DockPanel.SetDock(icon, Dock.Left);
            stack.Children.Add(icon);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, FontSize = 11.5, Foreground = FormKit.MutedBrush(), TextTrimming = TextTrimming.CharacterEllipsis });
            value.FontSize = 16;
            value.FontWeight = FontWeights.Bold;
            value.Foreground = FormKit.TextBrush();
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(value);
            stack.Children.Add(text);
            card.Child = stack;
            AutomationProperties.SetName(card, title);
            return card;
        }

        /// <summary>
        /// A shorthand that wraps a one-way text cell, optionally formatted, in a fixed-width
        /// template column.
        /// </summary>
        private DataGridTemplateColumn AddTextColumn(string header, string path, double width, string format = null)
        {
            return AddTemplateColumn(header, CreateTextCellFactory(path, format), width);
        }

        /// <summary>
        /// `header` may be a string or a UI element, as the cost column's stacked header shows.
        /// When `star` is true, `width` is a star weight, so 1.5 takes one and a half shares of
        /// free space; otherwise it is pixels. A minimum width is applied only when it is above
        /// zero.
        /// </summary>
        private DataGridTemplateColumn AddTemplateColumn(object header, FrameworkElementFactory content, double width, bool star = false, double minWidth = 0)
        {
            var column = new DataGridTemplateColumn
            {
                Header = header,
                HeaderStyle = FormKit.HeaderTextStyle(),
                CellTemplate = new DataTemplate { VisualTree = content },
                Width = star ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width),
                CanUserSort = false, CanUserReorder = false
            };
            if (minWidth > 0) column.MinWidth = minWidth;
            _grid.Columns.Add(column);
            return column;
        }

        /// <summary>
        /// Builds a trimmed, left-aligned `TextBlock` bound one way to `path`. A non-null `format`
        /// routes the value through `DecimalFormatConverter` with the format as parameter; a null
        /// format leaves the default string conversion.
        /// </summary>
        private static FrameworkElementFactory CreateTextCellFactory(string path, string format)
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            var binding = new Binding(path) { Mode = BindingMode.OneWay };
            if (format != null)
            {
                binding.Converter = DecimalFormatConverter.Instance;
                binding.ConverterParameter = format;
            }
            text.SetBinding(TextBlock.TextProperty, binding);
            text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetValue(TextBlock.PaddingProperty, new Thickness(8, 0, 8, 0));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            return text;
        }

        /// <summary>
        /// The editor's `Text` is bound one way, so typing does not write back through the binding
        /// and changes have to be taken up by the attached focus and key handlers. `IsReadOnly`
        /// comes from `readOnlyPath` through `InverseBoolConverter`, so an editable value of true
        /// gives read-only false.
        /// </summary>
        private FrameworkElementFactory CreateTextBoxCellFactory(string tag, string path, string format, string readOnlyPath)
        {
            var edit = new FrameworkElementFactory(typeof(TextBox));
            var binding = new Binding(path) { Mode = BindingMode.OneWay };
            if (format != null)
            {
                binding.Converter = DecimalFormatConverter.Instance;
                binding.ConverterParameter = format;
            }
            edit.SetBinding(TextBox.TextProperty, binding);
            edit.SetBinding(TextBoxBase.IsReadOnlyProperty, new Binding(readOnlyPath) { Mode = BindingMode.OneWay, Converter = InverseBoolConverter.Instance });
            edit.SetValue(FrameworkElement.TagProperty, tag);
            // The `CreateEditorStyle` argument is `format != null`, so it is true for the
            // quantity, cost and measure editors, which get no `MaxLength`. The notes editor, with
            // a null format, is the one capped at 500 characters.
            edit.SetValue(FrameworkElement.StyleProperty, CreateEditorStyle(format != null));
            // The automation name is picked by comparing the tag with the quantity, cost and
            // measure tags in turn. Any other tag falls through to the notes header.
            edit.SetValue(AutomationProperties.NameProperty, tag == UiStrings.QuantityAltField() ? UiStrings.QuantityHeader() : tag == UiStrings.CostField() ? UiStrings.CostHeader() : tag == UiStrings.MeasureTag() ? UiStrings.TaxHeader() : UiStrings.NotesHeader());
            edit.AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnEditorGotFocus));
            edit.AddHandler(UIElement.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnEditorLostFocus));
            edit.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnEditorPreviewKeyDown));
            // Only the quantity and cost editors get math input, attached when each generated box
            // is loaded.
            if (tag == UiStrings.QuantityAltField() || tag == UiStrings.CostField())
            {
                edit.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(DelegateCache.Instance3.AttachMathInputTo));
            }
            return edit;
        }

        /// <summary>
        /// Returns a new style on each call. The trigger makes background and border transparent
        /// while the box is read-only, so a locked cell reads like plain text.
        /// </summary>
        private static Style CreateEditorStyle(bool readOnly)
        {
            var style = new Style(typeof(TextBox));
            style.Setters.Add(new Setter(TextBox.HeightProperty, 28.0));
            style.Setters.Add(new Setter(TextBox.MarginProperty, new Thickness(4, 0, 4, 0)));
            style.Setters.Add(new Setter(TextBox.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBox.PaddingProperty, new Thickness(6, 1, 6, 1)));
            style.Setters.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBox.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(TextBox.BorderBrushProperty, EditorBorder));
            style.Setters.Add(new Setter(TextBox.BackgroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Left));
            if (!readOnly) style.Setters.Add(new Setter(TextBox.MaxLengthProperty, 500));
            var trigger = new Trigger { Property = TextBoxBase.IsReadOnlyProperty, Value = true };
            trigger.Setters.Add(new Setter(TextBox.BackgroundProperty, Brushes.Transparent));
            trigger.Setters.Add(new Setter(TextBox.BorderBrushProperty, Brushes.Transparent));
            style.Triggers.Add(trigger);
            return style;
        }

        /// <summary>
        /// Builds a small transparent icon button for grid cells. `Focusable` is false, so clicking
        /// it does not take keyboard focus. The tooltip also serves as the automation name, and
        /// `IsEnabled` follows the row's editable flag.
        /// </summary>
        private static FrameworkElementFactory CreateIconButtonFactory(string glyph, string toolTip, Brush foreground, RoutedEventHandler onClick)
        {
            var button = new FrameworkElementFactory(typeof(Button));
            var icon = new FrameworkElementFactory(typeof(TextBlock));
            icon.SetValue(TextBlock.TextProperty, glyph);
            icon.SetValue(TextBlock.FontFamilyProperty, IconFont);
            icon.SetValue(TextBlock.FontSizeProperty, 12.0);
            button.AppendChild(icon);
            button.SetValue(Control.TemplateProperty, FormKit.RoundedButtonTemplate());
            button.SetValue(FrameworkElement.WidthProperty, 28.0);
            button.SetValue(FrameworkElement.HeightProperty, 26.0);
            button.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
            button.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            button.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            button.SetValue(Control.BorderBrushProperty, Brushes.Transparent);
            button.SetValue(Control.BorderThicknessProperty, new Thickness(1));
            button.SetValue(Control.ForegroundProperty, foreground);
            button.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            button.SetValue(UIElement.FocusableProperty, false);
            button.SetValue(FrameworkElement.ToolTipProperty, toolTip);
            button.SetValue(AutomationProperties.NameProperty, toolTip);
            button.SetBinding(UIElement.IsEnabledProperty, new Binding(UiStrings.IsEditableField()) { Mode = BindingMode.OneWay });
            button.AddHandler(ButtonBase.ClickEvent, onClick);
            return button;
        }
    }
}
