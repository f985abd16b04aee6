/*
 * Builds three sections of an item editor (an editable units grid, an editable stores grid and an
 * accounts form) and handles the edits made through their combo boxes. Serial-policy and
 * warranty-policy choices are live combo boxes inside unit-grid cells. Warranty choices for units
 * that already have an id are queued in _pendingUnitWarrantyPolicies: LoadUnitWarrantyPolicies
 * clears the queue and fills the rows, and SaveUnitWarrantyPolicies writes out and empties the
 * queue. Pressing Enter in a unit or store combo whose text matches no selection opens a quick-add
 * dialog, reloads the lookups and puts the new entry on the selected row. The shared
 * _suppressDirty flag makes both policy handlers ignore selection changes.
 */
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppForms;
using RalveDor.AppForms.Partner;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : System.Windows.Controls.UserControl
    {
        // ---------------- UNITS (WPF) ----------------

        private System.Windows.UIElement BuildUnitsSection()
        {
            // The root stack holds the toolbar, the grid and a hint line, in that order, and is
            // wrapped in a section card when the method returns.
            System.Windows.Controls.StackPanel root = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.StackPanel toolbar = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 4, 0, 6)
            };
            // Each toolbar button only forwards its click to an editor method. The percent button
            // is the only one stored in a field (_btnPercent), so other members of the class can
            // reach it after the section is built.
            System.Windows.Controls.Button btnAdd = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.IZB(), 110);
            btnAdd.Click += (s, e) => AddUnitRow();
            System.Windows.Controls.Button btnRemove = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.IZb(), 110);
            btnRemove.Click += (s, e) => RemoveSelectedUnit();
            System.Windows.Controls.Button btnSetDefault = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.IZC(), 150, true);
            btnSetDefault.Click += (s, e) => SetDefaultRow();
            System.Windows.Controls.Button btnApplyPercent = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.IZc(), 150);
            btnApplyPercent.Click += (s, e) => ApplyPercentToAllSales();
            System.Windows.Controls.Button btnGenerate = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.IZD(), 110);
            btnGenerate.ToolTip = Localization2.UiStrings.IZd();
            btnGenerate.Click += (s, e) => GenerateUnitBarcode();
            _btnPercent = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.IZE(), 120);
            _btnPercent.ToolTip = Localization2.UiStrings.IZe();
            _btnPercent.Click += (s, e) => ChangePricingPercents();

            // The buttons are separated by 8-unit spacers, with a wider 12-unit gap before the
            // percent hint text.
            toolbar.Children.Add(btnAdd);
            toolbar.Children.Add(CreateSpacer(8));
            toolbar.Children.Add(btnRemove);
            toolbar.Children.Add(CreateSpacer(8));
            toolbar.Children.Add(btnSetDefault);
            toolbar.Children.Add(CreateSpacer(8));
            toolbar.Children.Add(btnApplyPercent);
            toolbar.Children.Add(CreateSpacer(8));
            toolbar.Children.Add(btnGenerate);
            toolbar.Children.Add(CreateSpacer(8));
            toolbar.Children.Add(_btnPercent);
            toolbar.Children.Add(CreateSpacer(12));
            // _txtPercentHint starts empty and is kept in a field, so whatever text it shows is
            // set somewhere other than this method.
            _txtPercentHint = new System.Windows.Controls.TextBlock
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 11.5,
                Text = string.Empty
            };
            toolbar.Children.Add(_txtPercentHint);
            root.Children.Add(toolbar);

            // The grid is editable, but CanUserAddRows is false, so new rows come only through the
            // Add button (AddUnitRow). _unitRows is also the collection that
            // LoadUnitWarrantyPolicies walks, so each grid row is one of those row objects.
            _unitsGrid = RalveDor.AppForms.WpfNative.FormKit.MakeGrid();
            _unitsGrid.IsReadOnly = false;
            _unitsGrid.CanUserAddRows = false;
            _unitsGrid.MinHeight = 140;
            _unitsGrid.MaxHeight = 260;
            _unitsGrid.ItemsSource = _unitRows;

            // No ItemsSource is set on this combo column, unlike the unit column in the stores
            // grid, so it lists nothing until a source is assigned. PropertyChanged pushes the
            // chosen value into the row as soon as the selection changes, not when the cell edit
            // is committed.
            unitCol = new System.Windows.Controls.DataGridComboBoxColumn
            {
                Header = Localization2.UiStrings.fIM(),
                SelectedValueBinding = new Binding(Localization2.UiStrings.IZF())
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                SelectedValuePath = Localization2.UiStrings.Cww(),
                DisplayMemberPath = Localization2.UiStrings.gN(),
                Width = 130
            };
            _unitsGrid.Columns.Add(unitCol);

            RalveDor.AppForms.WpfNative.FormKit.AddColumn(_unitsGrid, Localization2.UiStrings.Hpp(), Localization2.UiStrings.IZf(), 150, null, false, true, false);

            // Only the factor and purchase-price columns are kept in fields; the other price
            // columns are added with the same format argument but are not kept.
            _colUnitFactor = RalveDor.AppForms.WpfNative.FormKit.AddRoleColumn(_unitsGrid, Localization2.UiStrings.IyI(), Localization2.UiStrings.IZG(), RalveDor.AppForms.WpfNative.DaqiqColumnRole.Number, 80, Localization2.UiStrings.lJ(), true);
            _colPurPrice = RalveDor.AppForms.WpfNative.FormKit.AddColumn(_unitsGrid, Localization2.UiStrings.aXZ(), Localization2.UiStrings.bwf(), 110, Localization2.UiStrings.hm(), true, true, false);
            RalveDor.AppForms.WpfNative.FormKit.AddColumn(_unitsGrid, Localization2.UiStrings.aXz(), Localization2.UiStrings.Imb(), 100, Localization2.UiStrings.hm(), true, true, false);
            RalveDor.AppForms.WpfNative.FormKit.AddColumn(_unitsGrid, Localization2.UiStrings.axA(), Localization2.UiStrings.ImC(), 100, Localization2.UiStrings.hm(), true, true, false);
            RalveDor.AppForms.WpfNative.FormKit.AddColumn(_unitsGrid, Localization2.UiStrings.axa(), Localization2.UiStrings.Imc(), 90, Localization2.UiStrings.hm(), true, true, false);
            RalveDor.AppForms.WpfNative.FormKit.AddColumn(_unitsGrid, Localization2.UiStrings.axB(), Localization2.UiStrings.ImD(), 90, Localization2.UiStrings.hm(), true, true, false);

            // The checkbox column writes to the row on every click because of the PropertyChanged
            // trigger, and it is kept in the defCol field.
            defCol = new System.Windows.Controls.DataGridCheckBoxColumn
            {
                Header = Localization2.UiStrings.IZg(),
                Binding = new Binding(Localization2.UiStrings.ByJ())
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = 80
            };
            _unitsGrid.Columns.Add(defCol);

            // The serial policy uses a template column with a real ComboBox in its CellTemplate,
            // not a DataGridComboBoxColumn. The combo is therefore live in display mode, and its
            // two-way binding writes to the row on each selection without the cell entering edit
            // mode. It is not editable, and text search lets typing jump to a matching entry.
            FrameworkElementFactory serialPolicyFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.ComboBox));
            serialPolicyFactory.SetValue(ItemsControl.ItemsSourceProperty, SerialPolicyChoices);
            serialPolicyFactory.SetValue(ItemsControl.DisplayMemberPathProperty, Localization2.UiStrings.gN());
            serialPolicyFactory.SetValue(Selector.SelectedValuePathProperty, Localization2.UiStrings.Cww());
            serialPolicyFactory.SetValue(System.Windows.Controls.ComboBox.IsEditableProperty, false);
            serialPolicyFactory.SetValue(ItemsControl.IsTextSearchEnabledProperty, true);
            serialPolicyFactory.SetValue(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            serialPolicyFactory.SetBinding(Selector.SelectedValueProperty,
                new Binding(Localization2.UiStrings.Iyi())
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            // The SelectionChanged handler also sets SerialPolicyMode directly from the selected
            // value, but it skips the update while _suppressDirty is set.
            serialPolicyFactory.AddHandler(Selector.SelectionChangedEvent,
                new SelectionChangedEventHandler(OnSerialPolicyChanged));
            DataTemplate serialPolicyTemplate = new DataTemplate { VisualTree = serialPolicyFactory };
            System.Windows.Controls.DataGridTemplateColumn serialPolicyCol = new System.Windows.Controls.DataGridTemplateColumn
            {
                Header = Localization2.UiStrings.IZH(),
                CellTemplate = serialPolicyTemplate,
                Width = 220
            };
            _unitsGrid.Columns.Add(serialPolicyCol);

            // The returned column is kept in a local variable only so that its visibility can be
            // decided below, together with the serial and warranty settings.
            System.Windows.Controls.DataGridTextColumn legacyWarrantyCol = RalveDor.AppForms.WpfNative.FormKit.AddColumn(
                _unitsGrid, Localization2.UiStrings.epk(), Localization2.UiStrings.IZh(), 105, null, true, true, false);

            // The warranty choice list is rebuilt on every build: an entry with Id 0 comes first,
            // then each active policy. Id 0 is the value LoadUnitWarrantyPolicies gives a unit
            // that has no stored policy, so such a row selects this first entry.
            _warrantyPolicyChoices.Clear();
            _warrantyPolicyChoices.Add(new ItemEditorLookupItem { Id = 0, Name = Localization2.UiStrings.IZI() });
            foreach (WarrantyPolicy warrantyPolicy in WarrantyPolicyService.GetAll(activeOnly: true))
            {
                _warrantyPolicyChoices.Add(new ItemEditorLookupItem
                {
                    Id = warrantyPolicy.PolicyID,
                    Name = warrantyPolicy.Name
                });
            }

            // The warranty column is built the same way as the serial-policy column, but without
            // text search, and its items come from _warrantyPolicyChoices.
            FrameworkElementFactory warrantyFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.ComboBox));
            warrantyFactory.SetValue(ItemsControl.ItemsSourceProperty, _warrantyPolicyChoices);
            warrantyFactory.SetValue(ItemsControl.DisplayMemberPathProperty, Localization2.UiStrings.gN());
            warrantyFactory.SetValue(Selector.SelectedValuePathProperty, Localization2.UiStrings.Cww());
            warrantyFactory.SetValue(System.Windows.Controls.ComboBox.IsEditableProperty, false);
            warrantyFactory.SetValue(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            warrantyFactory.SetBinding(Selector.SelectedValueProperty,
                new Binding(Localization2.UiStrings.Hmp())
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            warrantyFactory.AddHandler(Selector.SelectionChangedEvent,
                new SelectionChangedEventHandler(OnWarrantyPolicyChanged));
            DataTemplate warrantyTemplate = new DataTemplate { VisualTree = warrantyFactory };
            System.Windows.Controls.DataGridTemplateColumn warrantyCol = new System.Windows.Controls.DataGridTemplateColumn
            {
                Header = Localization2.UiStrings.Ehi(),
                CellTemplate = warrantyTemplate,
                Width = 210
            };
            _unitsGrid.Columns.Add(warrantyCol);
            // Example: with serial numbers on and warranty off, the serial-policy and legacy
            // columns stay visible and the warranty column collapses. With both off, all three
            // collapse. Collapsed columns keep their bindings; they are only hidden.
            bool serialEnabled = RalveDor.Models.DaqiqSettingsService.GetBool(Localization2.UiStrings.amY(), false);
            bool warrantyEnabled = WarrantyPolicyService.IsEnabled();
            if (!serialEnabled)
            {
                serialPolicyCol.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (!serialEnabled && !warrantyEnabled)
            {
                legacyWarrantyCol.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (!warrantyEnabled)
            {
                warrantyCol.Visibility = System.Windows.Visibility.Collapsed;
            }
            RalveDor.AppForms.WpfNative.FormKit.AddColumn(_unitsGrid, Localization2.UiStrings.Iyj(), Localization2.UiStrings.IZi(), 70, null, false, false, false);
            RalveDor.AppForms.WpfNative.FormKit.AddRoleColumn(_unitsGrid, Localization2.UiStrings.HA(), Localization2.UiStrings.Ha(), RalveDor.AppForms.WpfNative.DaqiqColumnRole.Description, 140, null, true);

            // The edit handlers and combo styles are attached after every column has been added,
            // so ApplyComboEditorStyles sees the full column set.
            _unitsGrid.CellEditEnding += OnUnitsCellEditEnding;
            _unitsGrid.PreparingCellForEdit += OnUnitsPreparingCellForEdit;
            ApplyComboEditorStyles(_unitsGrid);
            _unitsGrid.Loaded += OnUnitsGridLoaded;

            root.Children.Add(_unitsGrid);

            // The hint gets its second sentence only when warranty policies are enabled, so it
            // matches which columns are visible.
            System.Windows.Controls.TextBlock hint = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.IZJ() +
                (warrantyEnabled ? Localization2.UiStrings.IZj() : string.Empty),
                Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new System.Windows.Thickness(2, 6, 2, 0)
            };
            root.Children.Add(hint);

            return CreateSectionCard(Localization2.UiStrings.KO(), root);
        }

        /// <summary>
        /// The combo's DataContext is the unit row because the combo lives in a cell template. When
        /// SelectedValue is not an int (for example, null when nothing is selected), the row keeps
        /// its current mode.
        /// </summary>
        private void OnSerialPolicyChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressDirty)
            {
                return;
            }

            if (!(sender is System.Windows.Controls.ComboBox combo)
                || !(combo.DataContext is ItemEditorUnitRow row))
            {
                return;
            }

            if (combo.SelectedValue is int value)
            {
                row.SerialPolicyMode = value;
            }
        }

        /// <summary>
        /// The row always receives the new policy id. Only units with ItemUnitId &gt; 0 are queued
        /// for saving; rows with an id of 0 or less keep the choice only on the row itself. The
        /// dictionary indexer keeps one entry per unit. Example: choosing policy 3 and then policy
        /// 5 for unit 12 leaves the queue as {12: 5}.
        /// </summary>
        private void OnWarrantyPolicyChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressDirty)
            {
                return;
            }

            if (!(sender is System.Windows.Controls.ComboBox combo)
                || !(combo.DataContext is ItemEditorUnitRow row)
                || !(combo.SelectedValue is int value))
            {
                return;
            }

            row.WarrantyPolicyID = value;
            if (row.ItemUnitId > 0)
            {
                _pendingUnitWarrantyPolicies[row.ItemUnitId] = value;
            }
        }

        /// <summary>
        /// The queue is cleared before the early return, so queued choices from a previously loaded
        /// item are dropped even when itemId &lt;= 0 or warranty is off. In those cases the rows
        /// are left untouched.
        /// </summary>
        private void LoadUnitWarrantyPolicies(int itemId)
        {
            _pendingUnitWarrantyPolicies.Clear();
            if (itemId <= 0 || !WarrantyPolicyService.IsEnabled())
            {
                return;
            }

            Dictionary<int, int> policies = WarrantyPolicyService.GetUnitPolicies(itemId);
            foreach (ItemEditorUnitRow row in _unitRows)
            {
                // A unit missing from the stored map gets 0, which selects the first entry in the
                // choice list. Setting the property here does not queue anything, because queuing
                // happens only in OnWarrantyPolicyChanged.
                row.WarrantyPolicyID = policies.TryGetValue(row.ItemUnitId, out int policyId)
                    ? policyId
                    : 0;
            }
        }

        /// <summary>
        /// With an empty queue the method does nothing. Otherwise it copies the queue and clears it
        /// before any write, so the queue is empty after this call whether or not a write throws.
        /// </summary>
        private void SaveUnitWarrantyPolicies()
        {
            if (_pendingUnitWarrantyPolicies.Count == 0)
            {
                return;
            }

            Dictionary<int, int> snapshot = new Dictionary<int, int>(_pendingUnitWarrantyPolicies);
            _pendingUnitWarrantyPolicies.Clear();
            try
            {
                // Writes go one unit at a time in dictionary order. An exception ends the loop,
                // and the remaining snapshot entries are not written.
                foreach (KeyValuePair<int, int> item in snapshot)
                {
                    WarrantyPolicyService.SetUnitPolicy(item.Key, item.Value);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged under the Inventory category with Error severity, then an
                // error dialog owned by this control shows the exception.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    Localization2.UiStrings.IZK(),
                    Localization2.UiStrings.aGN(),
                    null,
                    Localization2.UiStrings.IZk(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, Localization2.UiStrings.Ehi(), Localization2.UiStrings.IZL(), Localization2.UiStrings.IZl(), ex);
            }
        }

        // ---------------- STORES (WPF) ----------------

        private System.Windows.UIElement BuildStoresSection()
        {
            // The stores section mirrors the units section: a toolbar, an editable grid bound to
            // _storeRows with rows added only through AddStoreRow, and a hint, all wrapped in a
            // card.
            System.Windows.Controls.StackPanel root = new System.Windows.Controls.StackPanel();

            System.Windows.Controls.StackPanel toolbar = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 4, 0, 6)
            };
            System.Windows.Controls.Button btnAdd = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.IZM(), 130);
            btnAdd.Click += (s, e) => AddStoreRow();
            System.Windows.Controls.Button btnRemove = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.IZm(), 110);
            btnRemove.Click += (s, e) => RemoveSelectedStore();
            System.Windows.Controls.Button btnFillReorder = RalveDor.AppForms.WpfNative.FormKit.OutlineActionButton(Localization2.UiStrings.IZN(), 140, true);
            btnFillReorder.Click += StoreHandlers.OnAddStoreClick;
            toolbar.Children.Add(btnAdd);
            toolbar.Children.Add(CreateSpacer(8));
            toolbar.Children.Add(btnRemove);
            toolbar.Children.Add(CreateSpacer(8));
            toolbar.Children.Add(btnFillReorder);
            root.Children.Add(toolbar);

            _storesGrid = RalveDor.AppForms.WpfNative.FormKit.MakeGrid();
            _storesGrid.IsReadOnly = false;
            _storesGrid.CanUserAddRows = false;
            _storesGrid.MinHeight = 120;
            _storesGrid.MaxHeight = 220;
            _storesGrid.ItemsSource = _storeRows;

            storeCol = new System.Windows.Controls.DataGridComboBoxColumn
            {
                Header = Localization2.UiStrings.fdQ(),
                SelectedValueBinding = new Binding(Localization2.UiStrings.IZn())
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                SelectedValuePath = Localization2.UiStrings.Cww(),
                DisplayMemberPath = Localization2.UiStrings.gN(),
                Width = 160
            };
            _storesGrid.Columns.Add(storeCol);

            // The unit column in this grid gets its choices from _unitRowsLookup, set here at
            // creation. The store column gets no ItemsSource in this method.
            System.Windows.Controls.DataGridComboBoxColumn minUnitCol = new System.Windows.Controls.DataGridComboBoxColumn
            {
                Header = Localization2.UiStrings.fIM(),
                SelectedValueBinding = new Binding(Localization2.UiStrings.IZO())
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                SelectedValuePath = Localization2.UiStrings.Cww(),
                DisplayMemberPath = Localization2.UiStrings.gN(),
                Width = 140,
                ItemsSource = _unitRowsLookup
            };
            _storesGrid.Columns.Add(minUnitCol);

            RalveDor.AppForms.WpfNative.FormKit.AddColumn(_storesGrid, Localization2.UiStrings.IZo(), Localization2.UiStrings.DFE(), 120, Localization2.UiStrings.baM(), true, true, false);
            RalveDor.AppForms.WpfNative.FormKit.AddColumn(_storesGrid, Localization2.UiStrings.kw(), Localization2.UiStrings.dxl(), 120, Localization2.UiStrings.baM(), true, false, false);

            RalveDor.AppForms.WpfNative.FormKit.AddRoleColumn(_storesGrid, Localization2.UiStrings.cJq(), Localization2.UiStrings.cUy(), RalveDor.AppForms.WpfNative.DaqiqColumnRole.Number, 100, Localization2.UiStrings.lJ(), true);
            RalveDor.AppForms.WpfNative.FormKit.AddRoleColumn(_storesGrid, Localization2.UiStrings.cJR(), Localization2.UiStrings.IZP(), RalveDor.AppForms.WpfNative.DaqiqColumnRole.Number, 100, Localization2.UiStrings.lJ(), true);
            RalveDor.AppForms.WpfNative.FormKit.AddRoleColumn(_storesGrid, Localization2.UiStrings.cJr(), Localization2.UiStrings.IZp(), RalveDor.AppForms.WpfNative.DaqiqColumnRole.Number, 100, Localization2.UiStrings.lJ(), true);

            // As in the units grid, the edit handlers and combo styles are attached after every
            // column has been added.
            _storesGrid.CellEditEnding += OnStoresCellEditEnding;
            _storesGrid.PreparingCellForEdit += OnStoresPreparingCellForEdit;
            ApplyComboEditorStyles(_storesGrid);
            _storesGrid.Loaded += OnStoresGridLoaded;

            root.Children.Add(_storesGrid);

            // The hint and the card are both kept in fields, so other members can reach them after
            // this method returns.
            _storesHiddenHint = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.IZQ(),
                Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new System.Windows.Thickness(2, 6, 2, 0)
            };
            root.Children.Add(_storesHiddenHint);

            _storesCard = CreateSectionCard(Localization2.UiStrings.IZq(), root);
            return _storesCard;
        }

        /// <summary>
        /// The handler reacts only to Enter. Example: with "Piece" selected and "Box" typed, the
        /// quick-add dialog opens with "Box" filled in. With "Box" selected and "box" typed (a
        /// case-insensitive match), or with a selected item whose Id is 0 or less, nothing happens.
        /// </summary>
        private void OnUnitComboKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            if (!(sender is System.Windows.Controls.ComboBox combo))
            {
                return;
            }

            try
            {
                // When Text is null, the trimmed fallback string is tested instead, and a blank
                // result ends the handler.
                string text = (combo.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                ItemEditorLookupItem match = combo.SelectedItem as ItemEditorLookupItem;
                if (match != null && (match.Id <= 0 || string.Equals(match.Name, text,
                    StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                // Marking the key handled before the dialog opens stops the grid from also
                // processing this Enter.
                e.Handled = true;
                var result = FrmUnitQuickAdd.OpenQuickAdd(null, text);
                string name = result.Item2;
                if (!result.Item1 || string.IsNullOrWhiteSpace(name))
                {
                    return;
                }

                // The unit is inserted here, and an id of 0 is treated as failure, which ends the
                // handler.
                int newId = new RalveDor.Units().AddQuickUnitToDb(name);
                if (newId == 0)
                {
                    return;
                }
                // The unit cache is marked dirty and the lookup sources are reloaded, and only
                // then is _units searched, so the search runs after that reload.
                MelroliaCacheInvalidationService.MarkUnitsDirty(Localization2.UiStrings.IZR());
                LoadLookupSources();

                // The new unit is found by a case-insensitive name match, not by newId, and the
                // first match wins. If the grid's selected item is not a unit row, the new unit is
                // added but no row is changed.
                ItemEditorLookupItem inserted = _units.FirstOrDefault(u =>
                    string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
                if (inserted != null && _unitsGrid.SelectedItem is ItemEditorUnitRow editRow)
                {
                    editRow.UnitId = inserted.Id;
                    editRow.UnitName = inserted.Name;
                    editRow.MarkTouched();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Localization2.UiStrings.IZr(), Localization2.UiStrings.aGN(), null,
                    Localization2.UiStrings.IZS(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, Localization2.UiStrings.app(), Localization2.UiStrings.IZs(), Localization2.UiStrings.IZT(), ex);
            }
        }

        /// <summary>
        /// This handler applies the same Enter and match rules as OnUnitComboKeyUp, but it has no
        /// try/catch. The store id comes straight from the dialog's result, and no insert or name
        /// lookup happens here.
        /// </summary>
        private void OnStoreComboKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            if (!(sender is System.Windows.Controls.ComboBox combo))
            {
                return;
            }

            string text = (combo.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            ItemEditorLookupItem match = combo.SelectedItem as ItemEditorLookupItem;
            if (match != null && (match.Id <= 0 || string.Equals(match.Name, text,
                StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            e.Handled = true;
            (bool added, int storeId, string name) = FrmStoreQuickAdd.OpenQuickAdd(null, text);
            if (!added || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            MelroliaCacheInvalidationService.MarkStoresDirty(Localization2.UiStrings.IZR());
            LoadLookupSources();

            // The new store id is assigned to the selected row only when that row is a store row.
            // The row is then marked touched.
            if (_storesGrid.SelectedItem is ItemEditorStoreRow editRow)
            {
                editRow.StoreId = storeId;
                editRow.MarkTouched();
            }
        }

        // ---------------- ACCOUNTS (WPF) ----------------
        private System.Windows.UIElement BuildAccountsSection()
        {
            // The accounts form is a 3x3 grid with equal star-width columns.
            System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid();

            // Place sets the attached row and column on an element and adds it to the grid.
            void Place(FrameworkElement element, int row, int column)
            {
                System.Windows.Controls.Grid.SetRow(element, row);
                System.Windows.Controls.Grid.SetColumn(element, column);
                grid.Children.Add(element);
            }

            for (int i = 0; i < 3; i++)
            {
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            }
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());

            // Row 0 holds the revenue, expense and cost-center combos, whose ComboBox instances
            // are returned through out fields.
            Place(FormKit.ComboField(Localization2.UiStrings.IZt(), out _cmbRevenueAcc), 0, 0);
            Place(FormKit.ComboField(Localization2.UiStrings.IZU(), out _cmbExpenseAcc), 0, 1);
            Place(FormKit.ComboField(Localization2.UiStrings.Bgn(), out _cmbCostCenter), 0, 2);

            _chkAccActive = FormKit.Check(Localization2.UiStrings.IZu());
            Place(WrapCheckBox(_chkAccActive), 1, 0);
            // The direct-expense box is neither hit-testable nor focusable, so the user cannot
            // toggle it. It changes only through code such as UpdateDirectExpenseCheck.
            _chkDirectExpense = FormKit.Check(Localization2.UiStrings.IZV());
            _chkDirectExpense.IsHitTestVisible = false;
            _chkDirectExpense.Focusable = false;
            Place(WrapCheckBox(_chkDirectExpense), 1, 1);
            Place(FormKit.Field(Localization2.UiStrings.Ha(), out _txtAccNotes), 1, 2);

            // The raw-material field and its hint are shown only if
            // IsRecipesOrManufacturingVisible returned true when this section was built. Both
            // hosts are kept in fields, and the hint spans columns 1 and 2 of row 2.
            bool recipesAccountsVisible = MelroliaBusinessTypeService.IsRecipesOrManufacturingVisible();
            FrameworkElement rawMatInvHost = _rawMatInvFieldHost = FormKit.ComboField(Localization2.UiStrings.IZv(), out _cmbRawMatInvAcc);
            _rawMatInvFieldHost.Visibility = recipesAccountsVisible ? Visibility.Visible : System.Windows.Visibility.Collapsed;
            Place(rawMatInvHost, 2, 0);

            _rawMatInvHint = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.IZW(),
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Border rawHost = _rawMatInvHintHost = new System.Windows.Controls.Border
            {
                Child = _rawMatInvHint,
                Visibility = recipesAccountsVisible ? Visibility.Visible : System.Windows.Visibility.Collapsed
            };
            System.Windows.Controls.Grid.SetColumnSpan(rawHost, 2);
            Place(rawHost, 2, 1);

            // Only the revenue and expense selections re-run UpdateDirectExpenseCheck; changing
            // the cost center or the raw-material account does not.
            _cmbRevenueAcc.SelectionChanged += (s, e) => UpdateDirectExpenseCheck();
            _cmbExpenseAcc.SelectionChanged += (s, e) => UpdateDirectExpenseCheck();
            // All four account combos use the same display and value member paths as the lookup
            // combos in the grids.
            foreach (System.Windows.Controls.ComboBox cb in new System.Windows.Controls.ComboBox[] { _cmbRevenueAcc, _cmbExpenseAcc, _cmbCostCenter, _cmbRawMatInvAcc })
            {
                cb.DisplayMemberPath = Localization2.UiStrings.gN();
                cb.SelectedValuePath = Localization2.UiStrings.Cww();
            }

            System.Windows.Controls.TextBlock note = new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.IZw(),
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new System.Windows.Thickness(4, 4, 4, 0)
            };
            // The card is kept in _accountsCard, and the two out delegates let other code expand
            // the section and change its subtitle after it is built.
            System.Windows.UIElement card = _accountsCard = CreateExpandableSection(Localization2.UiStrings.IZX(),
                new System.Windows.Controls.StackPanel { Children = { grid, note } },
                true,
                out _setAccountsExpanded,
                out _setAccountsSubtitle);
            return card;
        }

        /// <summary>
        /// Each view is created only once. Later calls keep the existing instances, which all wrap
        /// the same _compositionVms list and differ only in their filter.
        /// </summary>
        private void EnsureFilteredViews()
        {
            if (_bundlesView == null)
            {
                _bundlesView = new ListCollectionView(_compositionVms) { Filter = IsBundleComposition };
            }
            if (_recipesView == null)
            {
                _recipesView = new ListCollectionView(_compositionVms) { Filter = IsRecipeComposition };
            }
        }
    }
}
