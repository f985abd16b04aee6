/*
 * Builds the two custom grid columns of a tree-shaped journal sheet (free-text notes, and cost
 * center with a drop-down editor and a remove button) and fills the cost-center, currency and
 * registration-type pickers. LoadCostCenterOptions fills three option lists and an id-to-name map.
 * The row editor, the header and filter combo boxes and GetCostCenterLabel all read from these.
 * When a locked center id is returned, the pickers are narrowed to that one center and disabled.
 * ReloadAccountTree rebuilds the account nodes and carries entered amounts, notes and cost centers
 * over by account id. It then wires node callbacks and recomputes rollups before the visible rows
 * are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.RegsSurface
{
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        /// <summary>
        /// Display and editor templates bind to the same path, so the trimmed TextBlock and the
        /// borderless TextBox always show the same row property.
        /// </summary>
        private DataGridTemplateColumn CreateNotesColumn()
        {
            DataGridTemplateColumn col = new DataGridTemplateColumn
            {
                Header = Localization2.UiStrings.Fft(), Width = new DataGridLength(210), IsReadOnly = false
            };
            FrameworkElementFactory tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetBinding(TextBlock.TextProperty, new Binding(Localization2.UiStrings.HA()));
            tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            tb.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0));
            tb.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            tb.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(51, 65, 85)));
            col.CellTemplate = new DataTemplate { VisualTree = tb };

            FrameworkElementFactory tbx = new FrameworkElementFactory(typeof(TextBox));
            // LostFocus means the typed text is pushed to the row once, when focus leaves or the
            // cell commits, rather than on every keystroke.
            tbx.SetBinding(TextBox.TextProperty, new Binding(Localization2.UiStrings.HA())
            {
                Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            });
            tbx.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            tbx.SetValue(Control.PaddingProperty, new Thickness(4, 1, 4, 1));
            tbx.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            tbx.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            tbx.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnNotesTextBoxLoaded));
            // PreviewKeyDown tunnels, so this handler sees keys typed in the editor before the
            // TextBox acts on them.
            tbx.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnGridPreviewKeyDown));
            col.CellEditingTemplate = new DataTemplate { VisualTree = tbx };
            return col;
        }

        /// <summary>
        /// Loaded can fire more than once for the same element, so the count check stops the three
        /// columns from being added again. The star column takes the name, and the two auto columns
        /// hold the Grid.Column 1 and 2 children set up in CreateCostCenterColumn.
        /// </summary>
        private static void OnCostCenterCellGridLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Grid grid && grid.ColumnDefinitions.Count == 0)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
        }

        /// <summary>
        /// Commits the cell first, so the editor's value reaches the item, and then the row, which
        /// closes the row's edit. Both calls pass true so the grid moves focus as needed.
        /// </summary>
        private void CommitGridEdit(object sender, EventArgs e)
        {
            _grid.CommitEdit(DataGridEditingUnit.Cell, true);
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// The display template is a three-column Grid: name, a fixed text and a remove button. The
        /// editing template is a ComboBox over _rowCostCenterOptions, the same collection instance
        /// for every row.
        /// </summary>
        private DataGridTemplateColumn CreateCostCenterColumn()
        {
            DataGridTemplateColumn col = new DataGridTemplateColumn
            {
                Header = Localization2.UiStrings.Bgn(), Width = new DataGridLength(182), IsReadOnly = false
            };
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
            // BooleanToVisibilityConverter maps false to Collapsed, so rows whose flag is false
            // show an empty cost-center cell.
            grid.SetBinding(UIElement.VisibilityProperty, new Binding(Localization2.UiStrings.FfU()) { Converter = new BooleanToVisibilityConverter() });
            // A null background is not hit-testable in WPF. Transparent lets clicks on the empty
            // part of the cell reach the preview handler.
            grid.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            grid.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            grid.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(HandleRowPreviewMouseDown));
            // Column definitions are not visual children, so they are added when each cell grid
            // loads.
            grid.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnCostCenterCellGridLoaded));

            FrameworkElementFactory tb0 = new FrameworkElementFactory(typeof(TextBlock));
            tb0.SetBinding(TextBlock.TextProperty, new Binding(Localization2.UiStrings.Ffu()));
            tb0.SetValue(TextBlock.FontSizeProperty, 11.4);
            tb0.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            tb0.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            tb0.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 4, 0));
            // Foreground and weight are set through a Style, not as local values on tb0. A local
            // value would outrank the trigger's setters, and the highlight would never show.
            Style rowStyle = new Style(typeof(TextBlock));
            rowStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(148, 163, 184))));
            rowStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Normal));
            // When the bound value is true, the name is drawn in the darker colour and semibold.
            // Otherwise the style's muted grey and normal weight apply.
            DataTrigger dt = new DataTrigger
            {
                Binding = new Binding(Localization2.UiStrings.FfV()), Value = true
            };
            dt.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(15, 118, 110))));
            dt.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            rowStyle.Triggers.Add(dt);
            tb0.SetValue(FrameworkElement.StyleProperty, rowStyle);
            grid.AppendChild(tb0);

            FrameworkElementFactory tbPct = new FrameworkElementFactory(typeof(TextBlock));
            // This text is a fixed value, not a binding, so every row shows the same string in
            // column 1.
            tbPct.SetValue(TextBlock.TextProperty, Localization2.UiStrings.Ffv());
            tbPct.SetValue(Grid.ColumnProperty, 1);
            tbPct.SetValue(TextBlock.FontSizeProperty, 10.0);
            tbPct.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(148, 163, 184)));
            tbPct.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            tbPct.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 6, 0));
            grid.AppendChild(tbPct);

            FrameworkElementFactory btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(ContentControl.ContentProperty, Localization2.UiStrings.Eiv());
            btn.SetValue(Grid.ColumnProperty, 2);
            btn.SetValue(FrameworkElement.WidthProperty, 20.0);
            btn.SetValue(FrameworkElement.HeightProperty, 20.0);
            btn.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            btn.SetValue(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(254, 226, 226)));
            btn.SetValue(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(185, 28, 28)));
            btn.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            btn.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            // Not focusable, so clicking the button does not pull keyboard focus away from the
            // grid and its current cell.
            btn.SetValue(UIElement.FocusableProperty, false);
            btn.SetBinding(UIElement.VisibilityProperty, new Binding(Localization2.UiStrings.Ffq()) { Converter = new BooleanToVisibilityConverter() });
            // Reaches RemoveSplitClone only because HandleRowPreviewMouseDown returns early when
            // the click came from a Button.
            btn.AddHandler(Button.ClickEvent, new RoutedEventHandler(RemoveSplitClone));
            grid.AppendChild(btn);
            col.CellTemplate = new DataTemplate { VisualTree = grid };

            FrameworkElementFactory editor = new FrameworkElementFactory(typeof(ComboBox));
            editor.SetValue(ItemsControl.ItemsSourceProperty, _rowCostCenterOptions);
            editor.SetValue(ItemsControl.DisplayMemberPathProperty, Localization2.UiStrings.gN());
            editor.SetValue(Selector.SelectedValuePathProperty, Localization2.UiStrings.Cww());
            // PropertyChanged writes the chosen option's value to the row as soon as the selection
            // changes, not only when the cell commits.
            editor.SetBinding(
                Selector.SelectedValueProperty,
                new Binding(Localization2.UiStrings.FfW())
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            editor.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            editor.SetValue(Control.PaddingProperty, new Thickness(6, 0, 6, 0));
            editor.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            editor.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            editor.SetValue(Control.FontSizeProperty, 11.4);
            editor.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            // OpenDropDownOnLoaded runs each time an editor instance is created for a cell that
            // enters edit mode.
            editor.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OpenDropDownOnLoaded));
            col.CellEditingTemplate = new DataTemplate { VisualTree = editor };
            return col;
        }

        /// <summary>
        /// Turns a single click on a cost-center cell into an immediate edit. It does nothing in
        /// read-only mode or for rows that are not editable leaves.
        /// </summary>
        private void HandleRowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_isReadOnlyMode)
            {
                return;
            }

            // Walks up from the clicked element toward the cell grid. The walk stops at the
            // sender, or at the root when GetParent returns null. If a Button is found on the way,
            // the click is left alone so the remove button's Click still fires.
            if (e.OriginalSource is DependencyObject origin)
            {
                for (DependencyObject walk = origin; walk != null && !ReferenceEquals(walk, sender); walk = VisualTreeHelper.GetParent(walk))
                {
                    if (walk is Button)
                    {
                        return;
                    }
                }
            }

            if (sender is FrameworkElement host && host.DataContext is TreeJournalNode row && row.IsEditableLeaf)
            {
                // Pending edits in another cell or row are committed first, so moving the current
                // cell does not discard them.
                _grid.CommitEdit(DataGridEditingUnit.Cell, true);
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
                _grid.SelectedItem = row;
                // CurrentCell must point at this row's cost-center column before BeginEdit,
                // because BeginEdit opens the current cell.
                _grid.CurrentCell = new DataGridCellInfo(row, _colCostCenter);
                _grid.Focus();
                _grid.BeginEdit();
                // Marking the event handled keeps the DataGrid's own mouse handling from changing
                // selection or the current cell again after the edit has begun.
                e.Handled = true;
            }
        }
        private void LoadCostCenterOptions()
        {
            CostCenter lkp = new CostCenter();
            // A lookup failure is logged as non-critical, and loading goes on with an empty table,
            // so the pickers end up with only their id 0 entries.
            try { lkp.Data_Get_Lkp(); } catch (Exception ex) { MelroliaErrorHandling.LogNonCritical(ex, Localization2.UiStrings.Ffw(), MelroliaErrorCategory.Database, Localization2.UiStrings.FfX(), null, MelroliaErrorSeverity.Info); }
            _dtCostCentersLookup = lkp.Dt_Get_Lkp ?? new DataTable();

            _headerCostCenterOptions.Clear();
            _rowCostCenterOptions.Clear();
            _filterCostCenterOptions.Clear();
            _costCenterNameById.Clear();

            // Without a lock (id 0 or less), each list starts with its own id 0 entry. With a
            // lock, only the row list keeps id 0, so header and filter can hold just the locked
            // center.
            int lockedCenterId = MelroliaCostCenterScope.GetLockedCenterId(Localization2.UiStrings.RI());
            if (lockedCenterId <= 0)
            {
                _headerCostCenterOptions.Add(new CostCenterOption { Id = 0, Name = Localization2.UiStrings.Ffx() });
                _rowCostCenterOptions.Add(new CostCenterOption { Id = 0, Name = Localization2.UiStrings.FfY() });
                _filterCostCenterOptions.Add(new CostCenterOption { Id = 0, Name = Localization2.UiStrings.Ffy() });
            }
            else
            {
                _rowCostCenterOptions.Add(new CostCenterOption { Id = 0, Name = Localization2.UiStrings.FfY() });
            }

            if (_dtCostCentersLookup.Columns.Contains(Localization2.UiStrings.adj()))
            {
                foreach (DataRow row in _dtCostCentersLookup.Rows)
                {
                    // Rows are skipped when the id is DBNull, zero or negative, already in the map
                    // (duplicates keep the first), or different from the locked id when a lock is
                    // set.
                    if (row[Localization2.UiStrings.adj()] != DBNull.Value)
                    {
                        int id = Convert.ToInt32(row[Localization2.UiStrings.adj()]);
                        if (id > 0 && !_costCenterNameById.ContainsKey(id))
                        {
                            if (lockedCenterId > 0 && id != lockedCenterId)
                            {
                                continue;
                            }

                            string name = _dtCostCentersLookup.Columns.Contains(Localization2.UiStrings.CiD())
                                && row[Localization2.UiStrings.CiD()] != DBNull.Value
                                ? Convert.ToString(row[Localization2.UiStrings.CiD()]).Trim()
                                : string.Empty;
                            // Missing or null code falls back to the id as text. For example, id
                            // 12 with no code column gives code "12".
                            string code = _dtCostCentersLookup.Columns.Contains(Localization2.UiStrings.btw())
                                && row[Localization2.UiStrings.btw()] != DBNull.Value
                                ? Convert.ToString(row[Localization2.UiStrings.btw()]).Trim()
                                : id.ToString(CultureInfo.InvariantCulture);
                            // Name and code are joined with the separator unless the name is blank
                            // or equals the code, ignoring case. Name "S01" with code "s01"
                            // therefore shows just "s01".
                            string displayName = !string.IsNullOrWhiteSpace(name) && !string.Equals(name, code, StringComparison.OrdinalIgnoreCase)
                                ? name + Localization2.UiStrings.PayTypeSeparator() + code
                                : code;
                            _costCenterNameById[id] = displayName;
                            // The same option instance is added to all three lists, so the pickers
                            // share one object per center.
                            CostCenterOption option = new CostCenterOption { Id = id, Name = displayName };
                            _headerCostCenterOptions.Add(option);
                            _rowCostCenterOptions.Add(option);
                            _filterCostCenterOptions.Add(option);
                        }
                    }
                }
            }

            // When the locked center is not in the lookup, it is fetched by id so header and
            // filter still have an entry matching the locked SelectedValue.
            if (lockedCenterId > 0 && !_costCenterNameById.ContainsKey(lockedCenterId))
            {
                EnsureCostCenterName(lockedCenterId);
            }

            _cboHeaderCostCenter.ItemsSource = _headerCostCenterOptions;
            _cboHeaderCostCenter.DisplayMemberPath = Localization2.UiStrings.gN();
            _cboHeaderCostCenter.SelectedValuePath = Localization2.UiStrings.Cww();
            // Without a lock this selects the id 0 entry added above.
            _cboHeaderCostCenter.SelectedValue = lockedCenterId > 0 ? lockedCenterId : 0;
            if (lockedCenterId > 0)
            {
                _cboHeaderCostCenter.IsEnabled = false;
                _cboHeaderCostCenter.ToolTip = Localization2.UiStrings.cIm();
            }

            _cboFilterCostCenter.ItemsSource = _filterCostCenterOptions;
            _cboFilterCostCenter.DisplayMemberPath = Localization2.UiStrings.gN();
            _cboFilterCostCenter.SelectedValuePath = Localization2.UiStrings.Cww();
            _cboFilterCostCenter.SelectedValue = lockedCenterId > 0 ? lockedCenterId : 0;
            if (lockedCenterId > 0)
            {
                _cboFilterCostCenter.IsEnabled = false;
                _cboFilterCostCenter.ToolTip = Localization2.UiStrings.cIm();
                // Null checks allow this to run before the cost-center column or split button has
                // been created.
                if (_colCostCenter != null)
                {
                    // Locking makes the row column read-only, so rows cannot move to another
                    // center.
                    _colCostCenter.IsReadOnly = true;
                }

                if (_btnSplitCenter != null)
                {
                    _btnSplitCenter.IsEnabled = false;
                }
            }

            // A null currency table is replaced by an empty one, so the combo box binds to an
            // empty view instead of failing.
            _dtCurrencies = _currencyUi.GetCurrencies() ?? new DataTable();
            _cboCurrency.ItemsSource = _dtCurrencies.DefaultView;
            _cboCurrency.DisplayMemberPath = Localization2.UiStrings.mu();
            _cboCurrency.SelectedValuePath = Localization2.UiStrings.iO();
            _cboCurrency.SelectedValue = _baseCurrencyId;

            LoadRegTypes();
        }

        /// <summary>
        /// Turns a node's cost-center id into display text. Null, zero or negative ids get the same
        /// text as the row list's id 0 entry. An unknown id gets a prefix plus the number, for
        /// example 17 becomes prefix + "17".
        /// </summary>
        private string GetCostCenterLabel(int? costCenterId)
        {
            if (!costCenterId.HasValue || costCenterId.Value <= 0)
            {
                return Localization2.UiStrings.FfY();
            }

            if (!_costCenterNameById.TryGetValue(costCenterId.Value, out var name))
            {
                return Localization2.UiStrings.FfZ() + costCenterId.Value.ToString(CultureInfo.InvariantCulture);
            }

            return name;
        }

        /// <summary>
        /// Adds one center not present in the lookup to the map and all three option lists. Null,
        /// non-positive or already known ids are ignored. A blank fetched name becomes prefix + id,
        /// and a non-blank one is trimmed and given a suffix. Any exception is swallowed, leaving
        /// the id unmapped so GetCostCenterLabel uses its fallback.
        /// </summary>
        private void EnsureCostCenterName(int? id)
        {
            if (!id.HasValue || id.Value <= 0 || _costCenterNameById.ContainsKey(id.Value)) return;
            try
            {
                string nm = new CostCenter().GetCostCenterNameById(id.Value);
                string display = string.IsNullOrWhiteSpace(nm) ? Localization2.UiStrings.FfZ() + id.Value.ToString(CultureInfo.InvariantCulture) : nm.Trim() + Localization2.UiStrings.Ffz();
                _costCenterNameById[id.Value] = display;
                CostCenterOption opt = new CostCenterOption { Id = id.Value, Name = display };
                _headerCostCenterOptions.Add(opt);
                _rowCostCenterOptions.Add(opt);
                _filterCostCenterOptions.Add(opt);
            }
            catch { }
        }

        /// <summary>
        /// Reads the header selection as a positive id. A boxed int is used directly; any other
        /// value is parsed from its ToString, so a string "5" gives 5. Zero, negatives, null or
        /// unparseable values all return null, so the id 0 entry means no center.
        /// </summary>
        private int? GetHeaderCostCenterId()
        {
            object sv = _cboHeaderCostCenter?.SelectedValue;
            if (sv is int i)
            {
                return i > 0 ? i : (int?)null;
            }

            if (_cboHeaderCostCenter?.SelectedValue != null && int.TryParse(_cboHeaderCostCenter.SelectedValue.ToString(), out var parsed))
            {
                return parsed > 0 ? parsed : (int?)null;
            }

            return null;
        }

        /// <summary>
        /// The list is built in display order, not id order: 6 sits between 3 and 4.
        /// </summary>
        private void LoadRegTypes(int? forceSelectType = null)
        {
            List<RegTypeOpt> all = new List<RegTypeOpt>
            {
                new RegTypeOpt { ID = 1, Name = Localization2.UiStrings.EV() },
                new RegTypeOpt { ID = 2, Name = Localization2.UiStrings.Ev() },
                new RegTypeOpt { ID = 3, Name = Localization2.UiStrings.EW() },
                new RegTypeOpt { ID = 6, Name = Localization2.UiStrings.Ex() },
                new RegTypeOpt { ID = 4, Name = Localization2.UiStrings.Ew() },
                new RegTypeOpt { ID = 5, Name = Localization2.UiStrings.EX() },
                new RegTypeOpt { ID = 7, Name = Localization2.UiStrings.EY() },
                new RegTypeOpt { ID = 8, Name = Localization2.UiStrings.Ob() },
                new RegTypeOpt { ID = 9, Name = Localization2.UiStrings.OC() },
                new RegTypeOpt { ID = 10, Name = Localization2.UiStrings.Oc() },
                new RegTypeOpt { ID = 11, Name = Localization2.UiStrings.OD() }
            };

            // A new entry (not edit mode and head id 0) offers only types 1, 2, 3 and 6. Editing
            // an existing entry shows all eleven.
            int[] allowedManual = new[] { 1, 2, 3, 6 };
            List<RegTypeOpt> visible = !_isEditMode && _regHeadId == 0
                ? all.Where(x => allowedManual.Contains(x.ID)).ToList()
                : all;

            _cboRegType.ItemsSource = visible;
            _cboRegType.DisplayMemberPath = Localization2.UiStrings.gN();
            _cboRegType.SelectedValuePath = Localization2.UiStrings.bWi();
            // A forced type is applied only when it is positive. Null or 0 leaves SelectedValue
            // untouched.
            if (forceSelectType.HasValue && forceSelectType.Value > 0)
            {
                _cboRegType.SelectedValue = forceSelectType.Value;
            }
        }

        /// <summary>
        /// Rebuilds the node list from the tree service while keeping what was entered. When
        /// doLoadLines is true, every editable leaf's debit, credit, notes and cost center are
        /// grouped by account id. An account split into several rows therefore contributes several
        /// tuples, in their current order.
        /// </summary>
        private void ReloadAccountTree(bool doLoadLines, IEnumerable<int> extraVisibleLeafAccountIds = null)
        {
            Dictionary<int, List<(decimal, decimal, string, int?)>> linesByAcc = new Dictionary<int, List<(decimal, decimal, string, int?)>>();
            if (doLoadLines && _allNodes != null)
            {
                foreach (TreeJournalNode n in _allNodes.Where(x => x.IsEditableLeaf))
                {
                    if (!linesByAcc.TryGetValue(n.AccountId, out List<(decimal, decimal, string, int?)> list))
                    {
                        list = new List<(decimal, decimal, string, int?)>();
                        linesByAcc[n.AccountId] = list;
                    }

                    list.Add((n.Debit, n.Credit, n.Notes, n.CostCenterId));
                }
            }

            // Accounts holding entered lines, plus any positive extra ids, are passed to the
            // service as forced visible, so they stay in the tree even when their family is
            // hidden.
            HashSet<int> forcedVisible = new HashSet<int>(linesByAcc.Keys);
            if (extraVisibleLeafAccountIds != null)
            {
                foreach (int accId in extraVisibleLeafAccountIds)
                {
                    if (accId > 0)
                    {
                        forcedVisible.Add(accId);
                    }
                }
            }

            if (_chkShowAllFamilies != null)
            {
                // The show-all checkbox is hidden when the effective family settings already make
                // every family visible.
                _chkShowAllFamilies.Visibility = RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.Effective().AllVisible
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            bool showAllFamilies = _chkShowAllFamilies != null && _chkShowAllFamilies.IsChecked == true;
            // _allNodes is replaced here. The lines captured above are the only thing carried over
            // from the old nodes.
            _allNodes = _treeService.LoadAccountTree(showAllFamilies, forcedVisible);

            foreach (TreeJournalNode n in _allNodes)
            {
                n.ValueChangedCallback = OnNodeValueChanged;
                n.ExpansionChangedCallback = OnNodeChanged;
                n.InvalidFormulaCallback = ShowNodeWarning;
                n.FormulaFeedbackCallback = ShowNodeNotice;
                n.CostCenterLabelResolver = GetCostCenterLabel;
                // Every new node gets its callbacks and the label resolver. Levels 0 and 1 start
                // expanded; deeper levels start collapsed.
                n.SetExpandedSilent(n.Level < 2);
            }

            if (linesByAcc.Count > 0)
            {
                // Saved lines go back in before balances load and before rollups are recomputed,
                // so parent totals include them.
                ApplyBalances(linesByAcc);
            }

            if (_chkShowBalances != null)
            {
                if (_chkShowBalances.IsChecked == true)
                {
                    LoadBalances();
                }
            }

            // Rollups are recomputed over the whole list after all amounts are set, then the
            // visible rows are refreshed from the final state.
            TreeSheetJournalService.RecomputeAllRollups(_allNodes);
            RefreshVisibleNodes();
        }

        /// <summary>
        /// Each account id must appear only once among the editable leaves of the new tree, or
        /// ToDictionary throws. For each account, the first saved line goes onto the existing leaf
        /// and each further line onto a new split clone. Account 40 with three lines keeps its leaf
        /// and gains two clones. Lines whose account is absent from the new tree are dropped.
        /// </summary>
        private void ApplyBalances(Dictionary<int, List<(decimal deb, decimal cre, string note, int? costCenterId)>> linesByAcc)
        {
            Dictionary<int, TreeJournalNode> firstLeafByAccId = _allNodes.Where(x => x.IsEditableLeaf).ToDictionary(x => x.AccountId, x => x);
            foreach (KeyValuePair<int, List<(decimal deb, decimal cre, string note, int? costCenterId)>> kv in linesByAcc)
            {
                if (firstLeafByAccId.TryGetValue(kv.Key, out TreeJournalNode rowNode))
                {
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        (decimal deb, decimal cre, string note, int? costCenterId) t = kv.Value[i];
                        TreeJournalNode target = i == 0 ? rowNode : CreateSplitClone(rowNode);
                        target.AssignAmountsSilently(t.deb, t.cre, t.note, t.costCenterId);
                        // Ancestors are expanded so restored lines are visible even below level 2,
                        // which starts collapsed.
                        ExpandAncestors(target);
                    }
                }
            }
        }

        /// <summary>
        /// Expands every parent of the leaf up to the root. The guard stops the walk after 32
        /// levels, so it ends even if the parent chain is longer than that.
        /// </summary>
        private static void ExpandAncestors(TreeJournalNode leaf)
        {
            TreeJournalNode p = leaf?.Parent;
            int guard = 0;
            while (p != null && guard++ < 32)
            {
                p.SetExpandedSilent(true);
                p = p.Parent;
            }
        }
    }
}
