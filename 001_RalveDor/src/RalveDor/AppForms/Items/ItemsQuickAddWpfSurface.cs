/*
 * Builds the WPF pieces of an items quick-add screen: an entry panel of input fields, a toolbar
 * with action and filter buttons, and a data grid over the rows of _rowsDt. The controls are
 * stored in fields and wired to handlers, so later code works through those fields rather than
 * through the returned elements. Permission flags (_canAdd, _canEdit, _canViewCost, CanEditCost,
 * _canChangePrice) set read-only and enabled states, and the business-type service hides inventory
 * and recipe parts. BuildItemsGrid must assign _grid before any Add*Column call, and it reads
 * _rowsDt and _itemTypeOptions, so both need to be set first.
 */
namespace RalveDor.AppForms.Items
{
    public sealed partial class ItemsQuickAddWpfSurface : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Lays the fields on a 3-row grid of 6 equal columns. Row 0 holds name (columns 0–1),
        /// barcode, item code, quantity and cost. Row 1 holds the four sale prices, color and size.
        /// Row 2 holds notes (columns 0–1), the packaging check (2–3) and the add button (4–5). The
        /// panel starts collapsed and is also stored in _entryPanel.
        /// </summary>
        private System.Windows.Controls.Border BuildEntryPanel()
        {
            var entryGrid = new System.Windows.Controls.Grid();
            // Star widths give each of the six columns one sixth of the width, so a span of 2
            // takes a third of the row.
            for (int i = 0; i < 6; i++) entryGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            // Auto rows take the height of their tallest field.
            for (int i = 0; i < 3; i++) entryGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            var nameField = RalveDor.AppForms.WpfNative.FormKit.Field(Localization2.UiStrings.fIQ(), out _txtName);
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, nameField, 0, 0, 2);
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, BuildBarcodeField(), 0, 2, 1);
            var itemCodeField = RalveDor.AppForms.WpfNative.FormKit.Field(Localization2.UiStrings.fIq(), out _txtItemCode);
            // The name box gets no such defaults, but item code is forced left-to-right and
            // right-aligned like the numeric boxes.
            ApplyTextBoxDefaults(_txtItemCode);
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, itemCodeField, 0, 3, 1);
            // Evaluated once here. The same value hides both the quantity field and the packaging
            // check.
            var inventoryVisible = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            var qtyField = RalveDor.AppForms.WpfNative.FormKit.NumberField(Localization2.UiStrings.fIR(), out _txtQty);
            ApplyTextBoxDefaults(_txtQty);
            // The field is collapsed rather than left out, so _txtQty always exists and column 4
            // of row 0 stays empty when inventory is hidden.
            qtyField.Visibility = inventoryVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PlaceInGrid(entryGrid, qtyField, 0, 4, 1);
            var purPriceField = RalveDor.AppForms.WpfNative.FormKit.NumberField(Localization2.UiStrings.fIr(), out _txtPurPrice);
            ApplyTextBoxDefaults(_txtPurPrice);
            // The cost field is always built, so _txtPurPrice exists, but it is placed in the grid
            // and wired to OnPurPriceTextChanged only when cost is viewable. It is read-only unless
            // the user can both add and edit cost, and only then gets the read-only brush.
            if (_canViewCost) { PlaceInGrid(entryGrid, purPriceField, 0, 5, 1); _txtPurPrice.IsReadOnly = !_canAdd || !CanEditCost; if (_txtPurPrice.IsReadOnly) _txtPurPrice.Background = RalveDor.AppForms.WpfNative.FormKit.ReadOnlyFieldBrush(); _txtPurPrice.TextChanged += OnPurPriceTextChanged; }
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, RalveDor.AppForms.WpfNative.FormKit.NumberField(Localization2.UiStrings.fIS(), out _txtSale1), 1, 0, 1);
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, RalveDor.AppForms.WpfNative.FormKit.NumberField(Localization2.UiStrings.fIs(), out _txtSale2), 1, 1, 1);
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, RalveDor.AppForms.WpfNative.FormKit.NumberField(Localization2.UiStrings.fIT(), out _txtSale3), 1, 2, 1);
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, RalveDor.AppForms.WpfNative.FormKit.NumberField(Localization2.UiStrings.fIt(), out _txtSale4), 1, 3, 1);
            foreach (var saleBox in new System.Windows.Controls.TextBox[] { _txtSale1, _txtSale2, _txtSale3, _txtSale4 })
            {
                ApplyTextBoxDefaults(saleBox);
                // A box is editable only when both flags allow it. For example, _canAdd true with
                // _canChangePrice false gives read-only boxes with the read-only brush.
                saleBox.IsReadOnly = !_canAdd || !_canChangePrice;
                if (saleBox.IsReadOnly) saleBox.Background = RalveDor.AppForms.WpfNative.FormKit.ReadOnlyFieldBrush();
            }
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, RalveDor.AppForms.WpfNative.FormKit.Field(Localization2.UiStrings.fIU(), out _txtColor), 1, 4, 1);
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, RalveDor.AppForms.WpfNative.FormKit.Field(Localization2.UiStrings.fIu(), out _txtSize), 1, 5, 1);
            ItemsQuickAddWpfSurface.PlaceInGrid(entryGrid, RalveDor.AppForms.WpfNative.FormKit.Field(Localization2.UiStrings.Ha(), out _txtNotes), 2, 0, 2);
            // The check and the add button are placed by hand rather than through PlaceInGrid,
            // because PlaceInGrid would overwrite the bottom margins set here.
            _chkEntryPackaging = RalveDor.AppForms.WpfNative.FormKit.Check(Localization2.UiStrings.fIV());
            _chkEntryPackaging.Visibility = inventoryVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _chkEntryPackaging.ToolTip = Localization2.UiStrings.fIv();
            _chkEntryPackaging.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            _chkEntryPackaging.Margin = new System.Windows.Thickness(6, 0, 6, 12);
            // Only Checked is handled here. Unchecking the box does not call OnClearSalePrices.
            _chkEntryPackaging.Checked += OnClearSalePrices;
            System.Windows.Controls.Grid.SetRow(_chkEntryPackaging, 2);
            System.Windows.Controls.Grid.SetColumn(_chkEntryPackaging, 2);
            System.Windows.Controls.Grid.SetColumnSpan(_chkEntryPackaging, 2);
            entryGrid.Children.Add(_chkEntryPackaging);
            _btnAddRow = RalveDor.AppForms.WpfNative.FormKit.ActionButton(Localization2.UiStrings.fIW(), RalveDor.AppForms.WpfNative.FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 0);
            _btnAddRow.IsEnabled = _canAdd;
            _btnAddRow.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            _btnAddRow.Margin = new System.Windows.Thickness(4, 0, 4, 10);
            _btnAddRow.Click += OnAddRowClick;
            System.Windows.Controls.Grid.SetRow(_btnAddRow, 2);
            System.Windows.Controls.Grid.SetColumn(_btnAddRow, 4);
            System.Windows.Controls.Grid.SetColumnSpan(_btnAddRow, 2);
            entryGrid.Children.Add(_btnAddRow);
            // PreviewKeyDown tunnels, so OnEnterKeyDown sees each key before the focused field
            // inside the grid handles it.
            entryGrid.PreviewKeyDown += OnEnterKeyDown;
            var hintText = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.fIw(),
                Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 12,
                TextAlignment = System.Windows.TextAlignment.Left,
                Margin = new System.Windows.Thickness(4, 0, 4, 6)
            };
            var panelStack = new System.Windows.Controls.StackPanel();
            panelStack.Children.Add(entryGrid);
            panelStack.Children.Add(hintText);
            // When adding is not allowed, a danger-colored notice is added under the hint, next to
            // the disabled add button and read-only price boxes.
            if (!_canAdd) panelStack.Children.Add(new System.Windows.Controls.TextBlock { Text = Localization2.UiStrings.fIX(), Foreground = RalveDor.AppForms.WpfNative.FormKit.DangerBrush(), FontSize = 12.2, TextAlignment = System.Windows.TextAlignment.Left, Margin = new System.Windows.Thickness(4, 0, 4, 6) });
            _entryPanel = RalveDor.AppForms.WpfNative.FormKit.Card(new System.Windows.Thickness(10, 8, 10, 0), 12, panelStack);
            _entryPanel.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            // The card is returned collapsed. Showing it depends on code that changes
            // _entryPanel's visibility later.
            _entryPanel.Visibility = System.Windows.Visibility.Collapsed;
            return _entryPanel;
        }

        /// <summary>
        /// Replaces any margin the element already had with 4 on the left and right. Callers that
        /// need their own margin must set it after this call or place the element themselves.
        /// </summary>
        private static void PlaceInGrid(System.Windows.Controls.Grid grid, System.Windows.FrameworkElement element, int row, int column, int columnSpan)
        {
            element.Margin = new System.Windows.Thickness(4, 0, 4, 0);
            System.Windows.Controls.Grid.SetRow(element, row);
            System.Windows.Controls.Grid.SetColumn(element, column);
            System.Windows.Controls.Grid.SetColumnSpan(element, columnSpan);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Forces left-to-right flow and right alignment, so digits keep their order and line up on
        /// the right even in a right-to-left layout. A null box is ignored.
        /// </summary>
        private static void ApplyTextBoxDefaults(System.Windows.Controls.TextBox textBox)
        {
            if (textBox == null) return;
            textBox.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            textBox.TextAlignment = System.Windows.TextAlignment.Right;
        }

        /// <summary>
        /// Builds the barcode input as a text box with a watermark text block laid over it. Both
        /// sit in the same single-cell grid, and the text block comes second so it draws on top.
        /// </summary>
        private System.Windows.FrameworkElement BuildBarcodeField()
        {
            var fieldPanel = RalveDor.AppForms.WpfNative.FormKit.FieldBase(Localization2.UiStrings.XI());
            // The box's alignment and flow direction are set inline, matching what
            // ApplyTextBoxDefaults gives the other numeric-style boxes.
            _txtBarcode = new System.Windows.Controls.TextBox
            {
                Height = 38,
                Padding = new System.Windows.Thickness(10, 7, 10, 7),
                BorderBrush = RalveDor.AppForms.WpfNative.FormKit.LineBrush(),
                BorderThickness = new System.Windows.Thickness(1),
                Background = System.Windows.Media.Brushes.White,
                TextAlignment = System.Windows.TextAlignment.Right,
                FlowDirection = System.Windows.FlowDirection.LeftToRight
            };
            // IsHitTestVisible false lets clicks pass through the watermark to the text box
            // underneath. Its visibility is set by UpdateBarcodeWatermark.
            _lblBarcodeWatermark = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.fIx(),
                Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 12.2,
                Margin = new System.Windows.Thickness(12, 0, 12, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                IsHitTestVisible = false
            };
            var overlayGrid = new System.Windows.Controls.Grid();
            overlayGrid.Children.Add(_txtBarcode);
            overlayGrid.Children.Add(_lblBarcodeWatermark);
            // The handler is attached only after the box exists, so it never runs on a half-built
            // field.
            _txtBarcode.TextChanged += OnBarcodeTextChanged;
            fieldPanel.Children.Add(overlayGrid);
            return fieldPanel;
        }

    /// <summary>
    /// Shows the watermark only while the auto-barcode check is ticked and the barcode box is
    /// empty. A null IsChecked counts as unticked. For example, ticked with text "" shows it, and
    /// ticked with "123" hides it. Returns early until all three controls exist, so it is safe to
    /// call before the toolbar or entry panel is built.
    /// </summary>
    private void UpdateBarcodeWatermark()
        {
            if (_lblBarcodeWatermark == null || _txtBarcode == null || _chkAutoBarcode == null) return;
            var showWatermark = _chkAutoBarcode.IsChecked.GetValueOrDefault() && string.IsNullOrEmpty(_txtBarcode.Text);
            _lblBarcodeWatermark.Visibility = showWatermark ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Lays out a 3-column toolbar. The star middle column pushes the action buttons to the
        /// left edge and the filter buttons to the right.
        /// </summary>
        private System.Windows.FrameworkElement BuildToolbar()
        {
            var toolbar = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            toolbar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var actionsPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            _btnToggleEntry = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.fIY(), 150, false);
            _btnToggleEntry.Click += OnToggleEntryClick;
            actionsPanel.Children.Add(_btnToggleEntry);
            _btnImport = RalveDor.AppForms.WpfNative.FormKit.GradientPrimaryButton(Localization2.UiStrings.fIy(), 160);
            // Import is gated on _canAdd like the add button. The template buttons stay enabled
            // whatever the permissions.
            _btnImport.IsEnabled = _canAdd;
            _btnImport.Click += OnImportClick;
            actionsPanel.Children.Add(_btnImport);
            _btnTemplate = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.fIZ(), 175, false);
            _btnTemplate.Click += OnTemplateClick;
            actionsPanel.Children.Add(_btnTemplate);

            // The recipe template button is always created and wired, and is only collapsed when
            // the business type hides recipes or manufacturing.
            var recipesVisible = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsRecipesOrManufacturingVisible();
            _btnRecipeTemplate = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.fIz(), 150, false);
            RalveDor.AppForms.WpfNative.FormKit.Tooltip(_btnRecipeTemplate, Localization2.UiStrings.fiA());
            _btnRecipeTemplate.Visibility = recipesVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _btnRecipeTemplate.Click += OnRecipeTemplateClick;
            actionsPanel.Children.Add(_btnRecipeTemplate);

            var inventoryVisible = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            _btnBundleTemplate = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.fia(), 158, false);
            RalveDor.AppForms.WpfNative.FormKit.Tooltip(_btnBundleTemplate, Localization2.UiStrings.fiB());
            // The bundle template button uses the same inventory check as the quantity field and
            // packaging check.
            _btnBundleTemplate.Visibility = inventoryVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _btnBundleTemplate.Click += OnBundleTemplateClick;
            actionsPanel.Children.Add(_btnBundleTemplate);

            var guideButton = RalveDor.AppForms.WpfNative.DaqiqScreenGuideWindow.CreateGuideButton(Localization2.UiStrings.EPt(), Localization2.UiStrings.fib(), ShowScreenGuide, 36);
            guideButton.Margin = new System.Windows.Thickness(4, 0, 0, 0);
            actionsPanel.Children.Add(guideButton);

            System.Windows.Controls.Grid.SetColumn(actionsPanel, 0);
            toolbar.Children.Add(actionsPanel);

            var filtersPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The first filter passes an empty key. The other three pass the same status strings
            // that BuildRowStyle and BuildCellStyle compare against, so these values must stay the
            // same in all three places.
            _btnFilterAll = BuildFilterButton(string.Empty);
            _btnFilterReady = BuildFilterButton(Localization2.UiStrings.cIc());
            _btnFilterWarn = BuildFilterButton(Localization2.UiStrings.DAW());
            _btnFilterError = BuildFilterButton(Localization2.UiStrings.DPy());
            filtersPanel.Children.Add(_btnFilterAll);
            filtersPanel.Children.Add(_btnFilterReady);
            filtersPanel.Children.Add(_btnFilterWarn);
            filtersPanel.Children.Add(_btnFilterError);
            System.Windows.Controls.Grid.SetColumn(filtersPanel, 2);
            toolbar.Children.Add(filtersPanel);
            return toolbar;
        }

        /// <summary>
        /// Creates a button with empty text and passes width 0, then relies on MinWidth 86. Each
        /// click calls ApplyFilter with the key captured by the lambda.
        /// </summary>
        private System.Windows.Controls.Button BuildFilterButton(string filterKey)
        {
            var button = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(string.Empty, 0, false);
            button.MinWidth = 86;
            button.Height = 34;
            button.Padding = new System.Windows.Thickness(10, 0, 10, 0);
            button.Click += (sender, args) => ApplyFilter(filterKey);
            return button;
        }

        private System.Windows.Controls.Border BuildItemsGrid()
        {
            // _grid must be assigned here first, because every Add*Column helper below adds to
            // _grid.
            _grid = RalveDor.AppForms.WpfNative.FormKit.MakeGrid();
            // When adding is not allowed, the whole grid is read-only, whatever each column's
            // editable flag says.
            _grid.IsReadOnly = !_canAdd;
            _grid.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Extended;
            _grid.SelectionUnit = System.Windows.Controls.DataGridSelectionUnit.FullRow;
            // Users cannot add or delete rows through the grid itself. Deletion goes through
            // OnDeleteKeyDown.
            _grid.CanUserDeleteRows = false;
            _grid.CanUserAddRows = false;
            _grid.CanUserReorderColumns = false;
            _grid.RowHeight = 32;
            _grid.AlternatingRowBackground = null;
            _grid.EnableRowVirtualization = true;
            _grid.EnableColumnVirtualization = true;
            _grid.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            _grid.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            _grid.MinHeight = 60;
            // Keeps the first two columns added below (the status-styled column and the item-code
            // column) in view during horizontal scrolling.
            _grid.FrozenColumnCount = 2;
            // Recycling reuses row containers while scrolling, so per-row colors must come from
            // the style triggers bound to row data, not be set on a container directly.
            System.Windows.Controls.VirtualizingPanel.SetVirtualizationMode(_grid, System.Windows.Controls.VirtualizationMode.Recycling);
            System.Windows.Controls.VirtualizingPanel.SetIsVirtualizing(_grid, true);
            _grid.RowStyle = BuildRowStyle();
            var inventoryVisible = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            // Replaces the element style that AddTextColumn set with the semi-bold, status-colored
            // style from BuildCellStyle.
            AddTextColumn(Localization2.UiStrings.CCe(), Localization2.UiStrings.bUC(), 110, false, false).ElementStyle = BuildCellStyle();
            AddTextColumn(Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.abW(), 230, true, false);
            AddTextColumn(Localization2.UiStrings.MZ(), Localization2.UiStrings.XI(), 130, true, true);
            // When inventory is hidden, the quantity column is left out entirely. The store column
            // below is added and then collapsed instead.
            if (inventoryVisible) AddBoundTextColumn(Localization2.UiStrings.cUK(), Localization2.UiStrings.Xj(), 80, true);
            // The cost column needs both cost permission and inventory visibility. The entry
            // panel's cost field needs only _canViewCost.
            if (_canViewCost && inventoryVisible) AddBoundTextColumn(Localization2.UiStrings.aXZ(), Localization2.UiStrings.fIr(), 95, CanEditCost);
            // The four price columns are editable per _canChangePrice, mirroring the read-only
            // state of the four sale boxes in the entry panel.
            AddBoundTextColumn(Localization2.UiStrings.aXz(), Localization2.UiStrings.FTK(), 90, _canChangePrice);
            AddBoundTextColumn(Localization2.UiStrings.axA(), Localization2.UiStrings.FTk(), 90, _canChangePrice);
            AddBoundTextColumn(Localization2.UiStrings.axa(), Localization2.UiStrings.fiC(), 95, _canChangePrice);
            AddBoundTextColumn(Localization2.UiStrings.axB(), Localization2.UiStrings.fic(), 90, _canChangePrice);
            // The check column sits between the prices and the text columns that follow, in the
            // order it is added.
            _grid.Columns.Add(BuildCheckColumn());
            AddTextColumn(Localization2.UiStrings.DAY(), Localization2.UiStrings.fiD(), 250, false, false);
            AddTextColumn(Localization2.UiStrings.fIE(), Localization2.UiStrings.fid(), 340, false, false);
            AddTextColumn(Localization2.UiStrings.My(), Localization2.UiStrings.fIq(), 100, true, true);
            _colCategory = AddComboColumn(Localization2.UiStrings.Bze(), Localization2.UiStrings.aXP(), 150);
            _colUnit = AddComboColumn(Localization2.UiStrings.boR(), Localization2.UiStrings.XJ(), 100);
            _colItemType = AddComboColumn(Localization2.UiStrings.aYc(), Localization2.UiStrings.fIm(), 115);
            // Only the item-type column gets its options here. The category, unit and store
            // columns keep no ItemsSource until one is assigned through their stored fields.
            _colItemType.ItemsSource = _itemTypeOptions;
            _colStore = AddComboColumn(Localization2.UiStrings.hW(), Localization2.UiStrings.XK(), 125);
            if (!inventoryVisible) _colStore.Visibility = System.Windows.Visibility.Collapsed;
            AddTextColumn(Localization2.UiStrings.ayb(), Localization2.UiStrings.fIU(), 90, true, false);
            AddTextColumn(Localization2.UiStrings.fIA(), Localization2.UiStrings.fIu(), 80, true, false);
            AddTextColumn(Localization2.UiStrings.bpK(), Localization2.UiStrings.eJI(), 170, false, false);
            // The grid binds to the table's default view, so rows are DataRowView items, and
            // sorting or filtering that view changes what the grid shows.
            _grid.ItemsSource = _rowsDt.DefaultView;
            _grid.BeginningEdit += OnBeginningEdit;
            _grid.CellEditEnding += OnCellEditEnding;
            _grid.PreviewKeyDown += OnDeleteKeyDown;
            _grid.SelectionChanged += OnItemSelectionChanged;
            // _emptyState shares one grid cell with the data grid and is added second, so it draws
            // over the grid.
            var host = new System.Windows.Controls.Grid();
            host.Children.Add(_grid);
            _emptyState = RalveDor.AppForms.WpfNative.FormKit.EmptyState(Localization2.UiStrings.aoo(), Localization2.UiStrings.fiE(), Localization2.UiStrings.fie(), null);
            host.Children.Add(_emptyState);
            var card = RalveDor.AppForms.WpfNative.FormKit.Card(new System.Windows.Thickness(0), 12, host);
            // Clips the grid and empty state to the card's bounds.
            card.ClipToBounds = true;
            return card;
        }

        /// <summary>
        /// Rows default to a white background. Error, warning and the fiF status each get a tint.
        /// The ready status has no row tint and is shown only through the text color in
        /// BuildCellStyle.
        /// </summary>
        private System.Windows.Style BuildRowStyle()
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.DataGridRow))
            {
                Setters = { new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, System.Windows.Media.Brushes.White) }
            };

            AddStatusTrigger(style, System.Windows.Controls.Control.BackgroundProperty, Localization2.UiStrings.DPy(), ErrorTint);
            AddStatusTrigger(style, System.Windows.Controls.Control.BackgroundProperty, Localization2.UiStrings.DAW(), WarningTint);
            AddStatusTrigger(style, System.Windows.Controls.Control.BackgroundProperty, Localization2.UiStrings.fiF(), SkipTint);
            return style;
        }

        /// <summary>
        /// Starts from the shared cell text style and adds semi-bold weight plus a foreground for
        /// each of four statuses, including ready.
        /// </summary>
        private static System.Windows.Style BuildCellStyle()
        {
            var style = RalveDor.AppForms.WpfNative.FormKit.CellTextStyle();
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.SemiBold));
            AddStatusTrigger(style, System.Windows.Controls.TextBlock.ForegroundProperty, Localization2.UiStrings.cIc(), ReadyText);
            AddStatusTrigger(style, System.Windows.Controls.TextBlock.ForegroundProperty, Localization2.UiStrings.DPy(), ErrorText);
            AddStatusTrigger(style, System.Windows.Controls.TextBlock.ForegroundProperty, Localization2.UiStrings.DAW(), WarningText);
            AddStatusTrigger(style, System.Windows.Controls.TextBlock.ForegroundProperty, Localization2.UiStrings.fiF(), SkipText);
            return style;
        }

        /// <summary>
        /// Adds a DataTrigger that compares the value at the bound path with status and, on a
        /// match, sets property to brush. Rows that do not match keep the style's base value.
        /// </summary>
        private static void AddStatusTrigger(System.Windows.Style style, System.Windows.DependencyProperty property, string status, System.Windows.Media.Brush brush)
        {
            var trigger = new System.Windows.DataTrigger { Binding = new System.Windows.Data.Binding(Localization2.UiStrings.fif()), Value = status };
            trigger.Setters.Add(new System.Windows.Setter(property, brush));
            style.Triggers.Add(trigger);
        }

        private System.Windows.Controls.DataGridTextColumn AddTextColumn(string field, string header, double width, bool editable, bool numeric)
        {
            // The field name is placed between two localized fragments to form the binding path. A
            // column that is not editable binds one way, so the cell never writes back.
            var binding = new System.Windows.Data.Binding(Localization2.UiStrings.Li() + field + Localization2.UiStrings.KB()) { Mode = editable ? System.Windows.Data.BindingMode.TwoWay : System.Windows.Data.BindingMode.OneWay };
            var column = new System.Windows.Controls.DataGridTextColumn
            {
                Header = header,
                Binding = binding,
                Width = new System.Windows.Controls.DataGridLength(width),
                IsReadOnly = !editable,
                HeaderStyle = RalveDor.AppForms.WpfNative.FormKit.HeaderTextStyle(),
                ElementStyle = numeric ? CreateTextCellStyle() : RalveDor.AppForms.WpfNative.FormKit.CellTextStyle(),
                EditingElementStyle = CreateEditorStyle(numeric),
                SortMemberPath = field
            };
            _grid.Columns.Add(column);
            return column;
        }

        /// <summary>
        /// Adds a numeric column whose text passes through DecimalTextConverter. It always uses
        /// right-aligned numeric display and editor styles whether or not it is editable.
        /// </summary>
        private void AddBoundTextColumn(string field, string header, double width, bool editable)
        {
            var binding = new System.Windows.Data.Binding(Localization2.UiStrings.Li() + field + Localization2.UiStrings.KB())
            {
                Mode = editable ? System.Windows.Data.BindingMode.TwoWay : System.Windows.Data.BindingMode.OneWay,
                Converter = DecimalTextConverter.Instance
            };
            // Only editable columns validate input as decimals. Read-only columns never write
            // back, so they need no rule.
            if (editable) binding.ValidationRules.Add(new DecimalValidationRule());

            var column = new System.Windows.Controls.DataGridTextColumn
            {
                Header = header,
                Binding = binding,
                Width = new System.Windows.Controls.DataGridLength(width),
                IsReadOnly = !editable,
                HeaderStyle = RalveDor.AppForms.WpfNative.FormKit.HeaderTextStyle(),
                ElementStyle = CreateTextCellStyle(),
                EditingElementStyle = CreateEditorStyle(true),
                SortMemberPath = field
            };
            _grid.Columns.Add(column);
            if (editable)
            {
                // Editable numeric columns are marked for the math input behavior, and the grid is
                // attached to it with the arguments shown. This happens again for each editable
                // column added.
                RalveDor.AppForms.WpfNative.DaqiqWpfMathInputBehavior.MarkColumnAsMathEnabled(column, true);
                RalveDor.AppForms.WpfNative.DaqiqWpfMathInputBehavior.AttachGrid(_grid, null, false, 6, null, null);
            }
        }

        /// <summary>
        /// Adds a combo column that writes the chosen option's SelectedValuePath member back to the
        /// field two ways and shows its DisplayMemberPath member. The caller sets ItemsSource
        /// through the returned column.
        /// </summary>
        private System.Windows.Controls.DataGridComboBoxColumn AddComboColumn(string field, string header, double width)
        {
            var column = new System.Windows.Controls.DataGridComboBoxColumn
            {
                Header = header,
                SelectedValueBinding = new System.Windows.Data.Binding(Localization2.UiStrings.Li() + field + Localization2.UiStrings.KB()) { Mode = System.Windows.Data.BindingMode.TwoWay },
                SelectedValuePath = Localization2.UiStrings.Cww(),
                DisplayMemberPath = Localization2.UiStrings.gN(),
                Width = new System.Windows.Controls.DataGridLength(width),
                HeaderStyle = RalveDor.AppForms.WpfNative.FormKit.HeaderTextStyle(),
                SortMemberPath = field
            };
            _grid.Columns.Add(column);
            return column;
        }

        /// <summary>
        /// Builds each cell from a template: a grid holding a checkbox and a muted placeholder
        /// text. Both bind visibility to the same fig path through different VisibilityConverter
        /// instances, so one row value drives both.
        /// </summary>
        private System.Windows.Controls.DataGridTemplateColumn BuildCheckColumn()
        {
            var cellGrid = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            var checkBox = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
            checkBox.SetValue(System.Windows.Controls.ContentControl.ContentProperty, Localization2.UiStrings.HX());
            checkBox.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            checkBox.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(8, 0, 8, 0));
            // The checkbox is enabled only when the user can both add and edit. This is fixed when
            // the template is built, not bound per row.
            checkBox.SetValue(System.Windows.UIElement.IsEnabledProperty, _canAdd && _canEdit);
            // IsChecked binds one way, so a click does not write back through the binding. The
            // change is left to OnCheckBoxToggled, attached to the Click event below.
            checkBox.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(Localization2.UiStrings.fiG()) { Mode = System.Windows.Data.BindingMode.OneWay });
            checkBox.SetBinding(System.Windows.UIElement.VisibilityProperty, new System.Windows.Data.Binding(Localization2.UiStrings.fig()) { Converter = VisibilityConverter.Visible });
            checkBox.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler(OnCheckBoxToggled));
            cellGrid.AppendChild(checkBox);
            var placeholder = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            placeholder.SetValue(System.Windows.Controls.TextBlock.TextProperty, Localization2.UiStrings.HZ());
            placeholder.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, RalveDor.AppForms.WpfNative.FormKit.MutedBrush());
            placeholder.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            placeholder.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(8, 0, 8, 0));
            placeholder.SetBinding(System.Windows.UIElement.VisibilityProperty, new System.Windows.Data.Binding(Localization2.UiStrings.fig()) { Converter = VisibilityConverter.Collapsed });
            cellGrid.AppendChild(placeholder);
            return new System.Windows.Controls.DataGridTemplateColumn
            {
                Header = Localization2.UiStrings.fiH(),
                Width = new System.Windows.Controls.DataGridLength(95),
                HeaderStyle = RalveDor.AppForms.WpfNative.FormKit.HeaderTextStyle(),
                CellTemplate = new System.Windows.DataTemplate { VisualTree = cellGrid },
                IsReadOnly = true,
                SortMemberPath = Localization2.UiStrings.fIa()
            };
        }

        /// <summary>
        /// Returns a new style on each call. Text is left-to-right, right-aligned, vertically
        /// centered and padded 8 on each side, for numeric display cells.
        /// </summary>
        private static System.Windows.Style CreateTextCellStyle()
        {
            return new System.Windows.Style(typeof(System.Windows.Controls.TextBlock))
            {
                Setters =
                {
                    new System.Windows.Setter(System.Windows.FrameworkElement.FlowDirectionProperty, System.Windows.FlowDirection.LeftToRight),
                    new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right),
                    new System.Windows.Setter(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center),
                    new System.Windows.Setter(System.Windows.Controls.TextBlock.PaddingProperty, new System.Windows.Thickness(8, 0, 8, 0))
                }
            };
        }

        /// <summary>
        /// Numeric editors force left-to-right flow and right alignment. Other editors are only
        /// left-aligned and keep the flow direction they inherit. Both kinds get the same padding
        /// and vertical centering.
        /// </summary>
        private static System.Windows.Style CreateEditorStyle(bool numeric)
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBox));
            if (numeric)
            {
                style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.FlowDirectionProperty, System.Windows.FlowDirection.LeftToRight));
                style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.TextAlignmentProperty, System.Windows.TextAlignment.Right));
            }
            else
            {
                style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.TextAlignmentProperty, System.Windows.TextAlignment.Left));
            }
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new System.Windows.Thickness(6, 0, 6, 0)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Center));
            return style;
        }
    }
}
