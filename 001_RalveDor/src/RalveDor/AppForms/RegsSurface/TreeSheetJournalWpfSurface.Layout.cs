/*
 * Builds the journal surface's visuals in code: a compact button style helper, a dismissible
 * notice bar, and the journal DataGrid with its styles, template columns and input handlers.
 * BuildNoticeBar fills the notice fields (_gridNoticeIconBadge, _lblNoticeIcon, _lblNoticeMessage,
 * _gridNoticeBar) and creates _noticeAutoHideTimer. It returns the bar collapsed for the caller to
 * place. BuildJournalGrid assigns _grid and the column fields, builds styles before columns, then
 * attaches handlers and binds _visibleNodes as the last step. The column factory methods each
 * return a new DataGridTemplateColumn whose cells are built from FrameworkElementFactory trees, so
 * every generated row gets its own element instances.
 */
using Localization2;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalveDor.AppForms.RegsSurface {
    public sealed partial class TreeSheetJournalWpfSurface : UserControl {
        /// <summary>
        /// Mutates the given button in place and returns that same instance, so a call can wrap a
        /// constructor expression inline; the height is the caller's, while font size, padding and
        /// the right-hand gap are fixed.
        /// </summary>
        private static Button ApplyCompactButtonLayout(Button button, double height) {
            button.Height = height;
            button.FontSize = 11.2;
            button.Padding = new Thickness(8, 0, 8, 0);
            button.MinWidth = 0;
            // NaN is WPF's Auto width, so together with MinWidth 0 the button sizes to its content
            // instead of keeping any earlier fixed or minimum width.
            button.Width = double.NaN;
            button.Margin = new Thickness(0, 0, 5, 0);
            return button;
        }

        /// <summary>
        /// Creates the notice bar and stores its icon badge, icon text, message text and outer
        /// border in fields, so later code can change the bar's text and visibility without
        /// searching the visual tree.
        /// </summary>
        private Border BuildNoticeBar() {
            // WPF clamps a corner radius larger than half the element's size, so 999 on a 24x24
            // border gives a full circle.
            _gridNoticeIconBadge = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(999),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            _lblNoticeIcon = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _gridNoticeIconBadge.Child = _lblNoticeIcon;
            _lblNoticeMessage = new TextBlock
            {
                FontSize = 12.2,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Focusable is false so clicking close does not pull keyboard focus away from whatever
            // holds it, such as the grid; dismissal goes through OnNoticeDismissClick.
            var tClose = new Button
            {
                Content = UiStrings.Eiv(),
                Width = 26,
                Height = 24,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = UiStrings.Ffn()
            };
            tClose.Click += OnNoticeDismissClick;
            // Three columns: the auto-sized icon badge in column 0, the message in the star column
            // 1 taking all leftover width and wrapping within it, and the auto-sized close button
            // in column 2.
            var uContent = new Grid();
            uContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            uContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            uContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            uContent.Children.Add(_gridNoticeIconBadge);
            Grid.SetColumn(_lblNoticeMessage, 1);
            uContent.Children.Add(_lblNoticeMessage);
            Grid.SetColumn(tClose, 2);
            uContent.Children.Add(tClose);
            // The bar starts Collapsed, so it takes no layout space until something sets it
            // visible; bottom alignment plus the side and bottom margins keep it floating near the
            // lower edge of its container.
            _gridNoticeBar = new Border
            {
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(12, 8, 10, 8),
                Margin = new Thickness(14, 0, 14, 10),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Visibility = Visibility.Collapsed,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 14,
                    ShadowDepth = 3,
                    Opacity = 0.14,
                    Color = Colors.Black
                },
                Child = uContent
            };
            // A Z index of 30 draws the bar above any sibling in the same panel whose Z index is
            // lower, which is what lets it overlay the grid.
            Panel.SetZIndex(_gridNoticeBar, 30);
            // The timer is created and gets its Tick handler here, but it is never started here;
            // its interval and start come from whatever code shows a notice.
            _noticeAutoHideTimer = new DispatcherTimer();
            _noticeAutoHideTimer.Tick += OnNoticeTimerTick;
            return _gridNoticeBar;
        }

        /// <summary>
        /// Builds _grid fully before any rows exist: base options, selection colors, cell, row and
        /// header styles, then the nine columns in display order, then event handlers, and finally
        /// ItemsSource.
        /// </summary>
        private void BuildJournalGrid() {
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserReorderColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                VerticalGridLinesBrush = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeaderWidth = 0,
                RowHeight = 31,
                ColumnHeaderHeight = 32,
                FontSize = 12.2,
                Background = Brushes.White,
                BorderThickness = new Thickness(0),
                EnableRowVirtualization = true,
                EnableColumnVirtualization = false
            };
            // Recycling reuses row containers as rows scroll out of view instead of creating new
            // ones; column virtualization stays off, so every column's cells exist for each
            // realized row.
            VirtualizingPanel.SetIsVirtualizing(_grid, true);
            VirtualizingPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
            // Item-based scrolling has to stay on, because with pixel scrolling the ScrollViewer
            // turns off row virtualization.
            ScrollViewer.SetCanContentScroll(_grid, true);
            var softBrush = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            var textBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            var borderFocusBrush = new SolidColorBrush(Color.FromRgb(15, 118, 110));
            // Frozen brushes are immutable, so they can be shared by every cell and row style
            // below without change tracking.
            softBrush.Freeze();
            textBrush.Freeze();
            borderFocusBrush.Freeze();
            // Replacing the system highlight keys with transparent brushes and the normal text
            // brush stops the default blue selection fill in both focused and unfocused states, so
            // the row style's own selection background is what shows.
            _grid.Resources[SystemColors.HighlightBrushKey] = Brushes.Transparent;
            _grid.Resources[SystemColors.HighlightTextBrushKey] = textBrush;
            _grid.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Brushes.Transparent;
            _grid.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = textBrush;
            // Cells are transparent by default and when selected, so the row background (white,
            // selected, or the two data-trigger backgrounds) shows through them.
            var cellStyle = new Style(typeof(DataGridCell));
            // A null FocusVisualStyle removes the dashed focus rectangle; focus is shown instead
            // by the keyboard-focus trigger below.
            cellStyle.Setters.Add(new Setter(FocusVisualStyleProperty, null));
            // The border is always 1.5 thick and only its brush changes, so giving a cell focus
            // does not shift its content.
            cellStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1.5)));
            cellStyle.Setters.Add(new Setter(BorderBrushProperty, Brushes.Transparent));
            cellStyle.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
            cellStyle.Setters.Add(new Setter(ForegroundProperty, textBrush));
            var selectedTrigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
            selectedTrigger.Setters.Add(new Setter(ForegroundProperty, textBrush));
            cellStyle.Triggers.Add(selectedTrigger);
            // Added after the selected trigger, so when a selected cell also holds keyboard focus,
            // as while a TextBox inside it is editing, this trigger's white background and colored
            // border win.
            var kbFocusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            kbFocusTrigger.Setters.Add(new Setter(BackgroundProperty, Brushes.White));
            kbFocusTrigger.Setters.Add(new Setter(BorderBrushProperty, borderFocusBrush));
            kbFocusTrigger.Setters.Add(new Setter(ForegroundProperty, textBrush));
            cellStyle.Triggers.Add(kbFocusTrigger);
            _grid.CellStyle = cellStyle;
            var rowStyle = new Style(typeof(DataGridRow));
            rowStyle.Setters.Add(new Setter(FocusVisualStyleProperty, null));
            rowStyle.Setters.Add(new Setter(BackgroundProperty, Brushes.White));
            rowStyle.Setters.Add(new Setter(ForegroundProperty, textBrush));
            // Row triggers also resolve by order: a selected row gets softBrush unless a later
            // data trigger also matches, in which case that trigger's background replaces it.
            var rowSelected = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            rowSelected.Setters.Add(new Setter(BackgroundProperty, softBrush));
            rowSelected.Setters.Add(new Setter(ForegroundProperty, textBrush));
            rowStyle.Triggers.Add(rowSelected);
            // The binding path comes from UiStrings.FfO(); a row whose bound value is exactly true
            // gets this background, and any other value leaves the row unchanged.
            var summaryTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding(UiStrings.FfO()), Value = true };
            summaryTrigger.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(244, 251, 247))));
            rowStyle.Triggers.Add(summaryTrigger);
            // Declared last, so a row matching both data triggers takes this background and also
            // turns bold, whatever its selection state.
            var tTotalTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding(UiStrings.bbt()), Value = true };
            tTotalTrigger.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(241, 245, 249))));
            tTotalTrigger.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            rowStyle.Triggers.Add(tTotalTrigger);
            _grid.RowStyle = rowStyle;
            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(248, 250, 252))));
            headerStyle.Setters.Add(new Setter(ForegroundProperty, new SolidColorBrush(Color.FromRgb(15, 23, 42))));
            headerStyle.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            headerStyle.Setters.Add(new Setter(FontSizeProperty, 11.8));
            headerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 4, 8, 4)));
            headerStyle.Setters.Add(new Setter(BorderBrushProperty, new SolidColorBrush(Color.FromRgb(226, 232, 240))));
            headerStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            _grid.ColumnHeaderStyle = headerStyle;
            // Column order here is display order, and CanUserReorderColumns is off: account, name,
            // code, current balance, debit, credit, after balance, notes, cost center.
            _grid.Columns.Add(CreateAccountColumn());
            _grid.Columns.Add(CreateNameColumn());
            _grid.Columns.Add(CreateCodeColumn());
            // The two balance columns start collapsed; unlike the first three columns, they and
            // the editable amount, notes and cost center columns are kept in fields, so they can
            // be reached after construction.
            _colCurrentBalance = CreateReadOnlyAmountColumn(UiStrings.dxl(), UiStrings.Ffo(), Color.FromRgb(71, 85, 105));
            _colCurrentBalance.Visibility = Visibility.Collapsed;
            _grid.Columns.Add(_colCurrentBalance);
            _colDebit = CreateEditableAmountColumn(UiStrings.bfd(), UiStrings.DFb(), Color.FromRgb(29, 78, 216));
            _grid.Columns.Add(_colDebit);
            _colCredit = CreateEditableAmountColumn(UiStrings.bfe(), UiStrings.DFC(), Color.FromRgb(109, 40, 217));
            _grid.Columns.Add(_colCredit);
            _colAfterBalance = CreateReadOnlyAmountColumn(UiStrings.FfP(), UiStrings.Ffp(), Color.FromRgb(15, 118, 110));
            _colAfterBalance.Visibility = Visibility.Collapsed;
            _grid.Columns.Add(_colAfterBalance);
            _colNotes = CreateNotesColumn();
            _grid.Columns.Add(_colNotes);
            _colCostCenter = CreateCostCenterColumn();
            _grid.Columns.Add(_colCostCenter);
            // Handlers go on the grid itself; the preview mouse, text and key events run before
            // the cells and any editing TextBox receive them.
            _grid.BeginningEdit += OnGridBeginningEdit;
            _grid.PreviewMouseLeftButtonDown += HandleGridCellClick;
            _grid.PreviewTextInput += OnGridPreviewTextInput;
            _grid.PreviewKeyDown += OnGridKeyDown;
            _grid.MouseDoubleClick += ToggleMainAccountOnGridClick;
            // ItemsSource is assigned last, once the columns, styles and handlers are in place.
            _grid.ItemsSource = _visibleNodes;
        }

        /// <summary>
        /// Read-only column with a fixed 135 width; each cell shows the bound account text followed
        /// by a small fixed mark whose visibility comes from a second binding.
        /// </summary>
        private DataGridTemplateColumn CreateAccountColumn() {
            var col = new DataGridTemplateColumn
            {
                Header = UiStrings.bfc(),
                Width = new DataGridLength(135),
                IsReadOnly = true
            };
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.SetValue(MarginProperty, new Thickness(8, 0, 8, 0));
            var accountBinding = new System.Windows.Data.Binding(UiStrings.z());
            var textName = new FrameworkElementFactory(typeof(TextBlock));
            textName.SetBinding(TextBlock.TextProperty, accountBinding);
            // Forces left-to-right layout for this text even when the surrounding flow direction
            // is right-to-left.
            textName.SetValue(FlowDirectionProperty, FlowDirection.LeftToRight);
            textName.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            textName.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(30, 41, 59)));
            panel.AppendChild(textName);
            var textMark = new FrameworkElementFactory(typeof(TextBlock));
            textMark.SetValue(TextBlock.TextProperty, UiStrings.FfQ());
            textMark.SetValue(TextBlock.FontSizeProperty, 10d);
            textMark.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(124, 58, 237)));
            textMark.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            // BooleanToVisibilityConverter maps true to Visible and false to Collapsed, so the
            // mark takes no space on rows where the bound value is false.
            textMark.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(UiStrings.Ffq())
            {
                Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
            });
            panel.AppendChild(textMark);
            col.CellTemplate = new DataTemplate { VisualTree = panel };
            return col;
        }

        /// <summary>
        /// Star width with a 220 minimum makes this the column that absorbs any width the fixed
        /// columns leave; its cells combine an indent spacer, an expander button and a trimmed
        /// label.
        /// </summary>
        private DataGridTemplateColumn CreateNameColumn() {
            var col = new DataGridTemplateColumn
            {
                Header = UiStrings.FfR(),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 220,
                IsReadOnly = true
            };
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.SetValue(MarginProperty, new Thickness(4, 0, 6, 0));
            // The spacer's width is bound per row, so a bound value of 40 pushes the expander and
            // label 40 device-independent pixels from the start edge, and 0 aligns them with the
            // margin.
            var indentSpacer = new FrameworkElementFactory(typeof(Border));
            indentSpacer.SetBinding(WidthProperty, new System.Windows.Data.Binding(UiStrings.Ffr()));
            panel.AppendChild(indentSpacer);
            // The button's content is bound, so each row supplies its own expander glyph or none.
            var expanderButton = new FrameworkElementFactory(typeof(Button));
            expanderButton.SetBinding(ContentProperty, new System.Windows.Data.Binding(UiStrings.FfS()));
            expanderButton.SetValue(WidthProperty, 22d);
            expanderButton.SetValue(HeightProperty, 22d);
            expanderButton.SetValue(BackgroundProperty, Brushes.Transparent);
            expanderButton.SetValue(BorderThicknessProperty, new Thickness(0));
            expanderButton.SetValue(FontWeightProperty, FontWeights.Bold);
            expanderButton.SetValue(FontSizeProperty, 12.5);
            expanderButton.SetValue(CursorProperty, System.Windows.Input.Cursors.Hand);
            // Not focusable, so clicking the expander leaves keyboard focus and the current cell
            // as they were.
            expanderButton.SetValue(FocusableProperty, false);
            expanderButton.SetValue(ForegroundProperty, new SolidColorBrush(Color.FromRgb(37, 99, 235)));
            // AddHandler on the factory attaches ToggleExpandOnClick to the button generated in
            // every row.
            expanderButton.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler(ToggleExpandOnClick));
            panel.AppendChild(expanderButton);
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(UiStrings.aa()));
            label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            label.SetValue(MarginProperty, new Thickness(4, 0, 0, 0));
            label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            panel.AppendChild(label);
            col.CellTemplate = new DataTemplate { VisualTree = panel };
            return col;
        }

        /// <summary>
        /// Read-only fixed 132 width; the bound code text sits in a centered pill, since the 999
        /// corner radius is clamped to half the chip's height.
        /// </summary>
        private DataGridTemplateColumn CreateCodeColumn() {
            var col = new DataGridTemplateColumn
            {
                Header = UiStrings.Ffs(),
                Width = new DataGridLength(132),
                IsReadOnly = true
            };
            var chipBorder = new FrameworkElementFactory(typeof(Border));
            chipBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(999));
            chipBorder.SetValue(Border.PaddingProperty, new Thickness(8, 2, 8, 2));
            chipBorder.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            chipBorder.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            chipBorder.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(241, 245, 249)));
            var chipText = new FrameworkElementFactory(typeof(TextBlock));
            chipText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(UiStrings.FfT()));
            chipText.SetValue(TextBlock.FontSizeProperty, 10.8);
            chipText.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            chipText.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(51, 65, 85)));
            chipBorder.AppendChild(chipText);
            col.CellTemplate = new DataTemplate { VisualTree = chipBorder };
            return col;
        }

        /// <summary>
        /// Builds a display-only column: a centered TextBlock bound to the given path, colored with
        /// the given color, 122 wide; used for the current and after balance columns.
        /// </summary>
        private DataGridTemplateColumn CreateReadOnlyAmountColumn(string header, string binding, Color color) {
            var col = new DataGridTemplateColumn
            {
                Header = header,
                Width = new DataGridLength(122),
                IsReadOnly = true
            };
            var txt = new FrameworkElementFactory(typeof(TextBlock));
            txt.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(binding));
            txt.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            txt.SetValue(MarginProperty, new Thickness(8, 0, 8, 0));
            txt.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            txt.SetValue(TextBlock.FontSizeProperty, 11.5);
            txt.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(color));
            col.CellTemplate = new DataTemplate { VisualTree = txt };
            return col;
        }

        /// <summary>
        /// Builds an editable amount column (138 wide): the cell template shows a TextBlock, and
        /// the editing template swaps in a TextBox bound to the same path.
        /// </summary>
        private DataGridTemplateColumn CreateEditableAmountColumn(string header, string binding, Color color) {
            var col = new DataGridTemplateColumn
            {
                Header = header,
                Width = new DataGridLength(138),
                IsReadOnly = false
            };
            // Display and editing templates share the path, color, center alignment and
            // left-to-right flow, so entering edit mode changes little on screen.
            var txt = new FrameworkElementFactory(typeof(TextBlock));
            txt.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(binding));
            txt.SetValue(FlowDirectionProperty, FlowDirection.LeftToRight);
            txt.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            txt.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            txt.SetValue(MarginProperty, new Thickness(6, 0, 6, 0));
            txt.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            txt.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(color));
            col.CellTemplate = new DataTemplate { VisualTree = txt };
            // تحرير بـ TextBox نظيف واحد فقط، بلا عنصر مقابل
            var edit = new FrameworkElementFactory(typeof(TextBox));
            // TwoWay with LostFocus writes the typed text back to the source only when the TextBox
            // loses focus, not on each keystroke.
            edit.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(binding)
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus
            });
            edit.SetValue(FlowDirectionProperty, FlowDirection.LeftToRight);
            edit.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Center);
            edit.SetValue(VerticalContentAlignmentProperty, VerticalAlignment.Center);
            edit.SetValue(PaddingProperty, new Thickness(4, 1, 4, 1));
            edit.SetValue(BorderThicknessProperty, new Thickness(0));
            edit.SetValue(BackgroundProperty, Brushes.Transparent);
            edit.SetValue(ForegroundProperty, new SolidColorBrush(color));
            edit.SetValue(TextBox.FontWeightProperty, FontWeights.SemiBold);
            // Turns off the input method for this box, so keystrokes arrive as plain text input
            // rather than IME compositions.
            edit.SetValue(InputMethod.IsInputMethodEnabledProperty, false);
            // The Loaded, preview text and preview key handlers are attached to each TextBox
            // generated for editing, so they run for every cell that enters edit mode.
            edit.AddHandler(LoadedEvent, new System.Windows.RoutedEventHandler(OnTextBoxLoaded));
            edit.AddHandler(UIElement.PreviewTextInputEvent,
                new TextCompositionEventHandler(OnTextBoxPreviewTextInput));
            edit.AddHandler(UIElement.PreviewKeyDownEvent,
                new KeyEventHandler(OnTextBoxPreviewKeyDown));
            // The editing template applies only while the cell is in edit mode, which this column
            // allows because IsReadOnly is false.
            col.CellEditingTemplate = new DataTemplate { VisualTree = edit };
            return col;
        }
    }
}
