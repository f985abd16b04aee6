/*
 * Builds the opening-balance grid's columns, row colouring, filter strip and header-bar controls,
 * and applies the result of loading one fiscal year's balances to the control. The builders must
 * run in a set order: each filter cell binds its width to an existing column field, and each
 * column is appended to _grid in call order. When a load succeeds, ApplyLoadResult installs the
 * new table, view, state, as-of date and mode, then refreshes the title, banners and totals; when
 * it fails, HandleLoadError either returns to the year that was already loaded or clears the
 * state. The _suppressYearEvent and _suppressModeToggle flags mark selection and radio changes
 * made by code rather than by the user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        // ------------------------------------------------------------------
        // Grid construction
        // ------------------------------------------------------------------
        private DataGridTextColumn AddTextColumn(string field, string header, double width, string sortPath, bool numeric)
        {
            // Numeric columns are forced left-to-right, right-aligned and semibold so digits line
            // up and read the same way in any flow direction; text columns are simply left-aligned
            // and trimmed with an ellipsis.
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(8, 0, 8, 0)));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            if (numeric) { style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight)); style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right)); style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold)); }
            else { style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left)); }
            // A positive width gives a fixed column with a minimum of 70, e.g. width 120 gives 120
            // wide; width 0 or less gives a star column that fills the leftover space with a
            // minimum of 200. When sortPath is null, the column sorts by field itself.
            var column = new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(Localization2.UiStrings.Li() + field + Localization2.UiStrings.KB()) { Mode = BindingMode.OneWay },
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = width > 0 ? 70 : 200,
                ElementStyle = style,
                HeaderStyle = FormKit.HeaderTextStyle(),
                IsReadOnly = true,
                SortMemberPath = sortPath ?? field
            };
            // Columns appear in the order they are added, and the filter strip is laid out
            // assuming that order.
            _grid.Columns.Add(column);
            return column;
        }

        /// <summary>
        /// Amount columns share one foreground brush between the display TextBlock and the editing
        /// TextBox, so a value keeps its colour while edited; both go through _amountConverter,
        /// whose Format is set on each load.
        /// </summary>
        private DataGridTextColumn AddAmountColumn(string field, string header, double width, bool editable, Brush foreground)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(8, 0, 8, 0)));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, foreground));
            var editStyle = new Style(typeof(TextBox));
            editStyle.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight));
            editStyle.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center));
            editStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 1, 4, 1)));
            editStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            editStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            editStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            editStyle.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            editStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            // Input method editors are turned off in the amount editor so digits are typed
            // directly.
            editStyle.Setters.Add(new Setter(InputMethod.IsInputMethodEnabledProperty, false));
            // Read-only columns bind one-way. Editable ones bind two-way with an Explicit trigger,
            // so typed text reaches the row only when the binding is told to update, not on each
            // keystroke or focus change.
            var column = new DataGridTextColumn
            {
                Header = header,
                Binding = !editable ? new Binding(Localization2.UiStrings.Li() + field + Localization2.UiStrings.KB()) { Mode = BindingMode.OneWay, Converter = _amountConverter } : new Binding(Localization2.UiStrings.Li() + field + Localization2.UiStrings.KB()) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit, Converter = _amountConverter },
                Width = new DataGridLength(width),
                MinWidth = 105,
                ElementStyle = style,
                EditingElementStyle = editStyle,
                HeaderStyle = FormKit.HeaderTextStyle(),
                IsReadOnly = !editable,
                SortMemberPath = field
            };
            _grid.Columns.Add(column);
            return column;
        }

        /// <summary>
        /// Every row starts white with no focus rectangle; data triggers then recolour it by
        /// account type and by the total flag.
        /// </summary>
        private static Style BuildRowStyle()
        {
            var style = new Style(typeof(DataGridRow))
            {
                Setters = {
                    new Setter(FrameworkElement.FocusVisualStyleProperty, null),
                    new Setter(Control.BackgroundProperty, Brushes.White),
                },
            };

            // One trigger per type label; a row whose label matches none of these keeps the white
            // default.
            AddStatusTrigger(style, Localization2.UiStrings.aXV(), AssetBack, AssetFore);
            AddStatusTrigger(style, Localization2.UiStrings.bat(), LiabilityBack, LiabilityFore);
            AddStatusTrigger(style, Localization2.UiStrings.BVp(), RevenueBack, RevenueFore);
            AddStatusTrigger(style, Localization2.UiStrings.baU(), ExpenseBack, ExpenseFore);
            AddStatusTrigger(style, Localization2.UiStrings.baT(), EquityBack, EquityFore);
            AddStatusTrigger(style, Localization2.UiStrings.baS(), OciBack, OciFore);
            AddStatusTrigger(style, Localization2.UiStrings.IKu(), UnclassifiedBack, UnclassifiedFore);

            // Added after all type triggers, so where both match, this later trigger's bold slate
            // background wins over the type colour.
            var totalTrigger = new DataTrigger
            {
                Binding = new Binding(Localization2.UiStrings.IKV()),
                Value = true,
            };
            totalTrigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            totalTrigger.Setters.Add(new Setter(Control.BackgroundProperty, CreateBrush(241, 245, 249)));
            style.Triggers.Add(totalTrigger);

            return style;
        }

        private static void AddStatusTrigger(Style style, string typeLabel, Brush background, Brush foreground)
        {
            // The match is exact equality between the bound value and typeLabel, so any difference
            // in the label text leaves the row uncoloured.
            var trigger = new DataTrigger { Binding = new Binding(Localization2.UiStrings.IKv()), Value = typeLabel };
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, background));
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            style.Triggers.Add(trigger);
        }

        /// <summary>
        /// The strip copies the grid's column order, so each filter sits above its column. The _col
        /// fields must already hold their columns, because each cell uses one as its binding
        /// source. The out parameters store each editor in its _f field.
        /// </summary>
        private UIElement BuildFilterRow()
        {
            var strip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = FilterRowBack,
                Children =
                {
                    BuildFilterCell(_colCode, Localization2.UiStrings.IKW(), true, out _fCode),
                    BuildFilterCell(_colName, Localization2.UiStrings.IKw(), false, out _fName),
                }
            };
            // The type column gets an empty spacer of the same width instead of a filter box,
            // which keeps the later cells aligned.
            var typeSlot = new Border { Height = 30 };
            typeSlot.SetBinding(FrameworkElement.WidthProperty,
                new Binding(Localization2.UiStrings.IKX()) { Source = _colType, Mode = BindingMode.OneWay });
            strip.Children.Add(typeSlot);
            strip.Children.Add(BuildFilterCell(_colDebit, Localization2.UiStrings.IKx(), true, out _fDebit));
            strip.Children.Add(BuildFilterCell(_colCredit, Localization2.UiStrings.IKY(), true, out _fCredit));
            strip.Children.Add(BuildFilterCell(_colBalance, Localization2.UiStrings.IKy(), true, out _fBalance));
            return strip;
        }

        /// <summary>
        /// Returns a cell whose width follows the given column one-way. The cell holds a TextBox
        /// with a caption placeholder on top, and the TextBox is handed back through editor.
        /// </summary>
        private FrameworkElement BuildFilterCell(DataGridColumn column, string caption, bool numeric, out TextBox editor)
        {
            // The handlers object keeps the input, the placeholder and this control together, so
            // each cell's events work on its own pair.
            var handlers = new SearchInputHandlers();
            handlers.Owner = this;

            var cell = new Grid { Height = 30 };
            cell.SetBinding(FrameworkElement.WidthProperty,
                new Binding(Localization2.UiStrings.IKX()) { Source = column, Mode = BindingMode.OneWay });
            handlers.input = new TextBox
            {
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 1, 1),
                Background = Brushes.White,
                Padding = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 12,
                ToolTip = caption + Localization2.UiStrings.IKZ()
            };
            // Filter boxes are not tracked as unsaved edits
            MelroliaDirtyTracker.SetIgnore(handlers.input, true);
            // Numeric filters read left-to-right and right-aligned, like the numeric columns
            // beneath them.
            if (numeric)
            {
                handlers.input.FlowDirection = FlowDirection.LeftToRight;
                handlers.input.TextAlignment = TextAlignment.Right;
            }
            else
            {
                handlers.input.TextAlignment = TextAlignment.Left;
            }

            // Added after the input so it draws on top. IsHitTestVisible false lets clicks and
            // focus pass through to the TextBox below.
            handlers.placeholder = new TextBlock
            {
                Text = caption,
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 9, 0),
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Both events go to this cell's handlers instance, not to shared control-level
            // methods.
            handlers.input.TextChanged += handlers.OnInputTextChanged;
            handlers.input.KeyDown += handlers.OnInputKeyDown;

            cell.Children.Add(handlers.input);
            cell.Children.Add(handlers.placeholder);
            editor = handlers.input;
            return cell;
        }

        // -- Header-bar controls
        private static FrameworkElement BuildLabeledField(string caption, FrameworkElement field)
        {
            // Lays out a semibold caption followed by the field, 6 units apart. It also sets the
            // passed field's VerticalAlignment, which changes the caller's element.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 12, 2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            panel.Children.Add(new TextBlock
            {
                Text = caption,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                TextAlignment = TextAlignment.Left,
            });
            field.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(field);
            return panel;
        }

        private static CheckBox BuildCheckBox(string text, string tooltip)
        {
            // Header check boxes are ignored by the dirty tracker, like the filter boxes, so
            // toggling them never counts as an unsaved change.
            var checkBox = new CheckBox
            {
                Content = text,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            MelroliaDirtyTracker.SetIgnore(checkBox, true);
            FormKit.Tooltip(checkBox, tooltip);
            return checkBox;
        }

        private static Button BuildActionButton(string text, string tooltip, Action onClick)
        {
            // The forwarder holds the Action, and its handler is attached to Click, so the caller
            // passes a plain delegate rather than an event handler.
            var forwarder = new ClickForwarder();
            forwarder.onClick = onClick;
            var button = FormKit.OutlineActionButton(text, 0, false);
            button.Height = 28;
            button.Padding = new Thickness(10, 2, 10, 2);
            button.FontSize = 11.5;
            button.Margin = new Thickness(0, 0, 6, 0);
            FormKit.Tooltip(button, tooltip);
            button.Click += forwarder.OnClickInvoke;
            return button;
        }

        private static Border BuildSummaryBadge(string caption, TextBlock valueText, Brush background)
        {
            // valueText stays owned by the caller, who can change its Text later without
            // rebuilding the badge. A WPF element can have only one parent, so each TextBlock can
            // go into only one badge.
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = caption + Localization2.UiStrings.ColonSuffix(), Foreground = FormKit.MutedBrush(), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            panel.Children.Add(valueText);
            return new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 2, 6, 2),
                Child = panel,
            };
        }

        private static TextBlock BuildTitleBlock() => new TextBlock
        {
            Text = Localization2.UiStrings.li(),
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Foreground = FormKit.TextBrush(),
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // ------------------------------------------------------------------
        // Title
        // ------------------------------------------------------------------
        private string GetTitleText()
        {
            // The pre-closing title wins whenever the mode flag is set or the loaded state marks a
            // summary pre-closing year; _state may be null before the first load.
            if (IsPreClosingMode || (_state != null && _state.IsSummaryPreClosingYear))
                return Localization2.UiStrings.IKz();
            // A center id of 0 or less gives the general title. A positive id, e.g. 5, gives the
            // prefixed title followed by _centerName.
            return _centerId <= 0 ? Localization2.UiStrings.IkA() : Localization2.UiStrings.Ika() + _centerName;
        }

        // ------------------------------------------------------------------
        // Loading
        // ------------------------------------------------------------------
        private static FiscalYearItem FindActiveYear(List<FiscalYearItem> years, int activeFiscalYearId)
        {
            // Picks the active year using the filter's predicate. If one is found, it returns the
            // year with the latest EndDate among those passing EndsBeforeActive, or the active
            // year itself if none pass. With no active year it returns years[0], which throws on
            // an empty list.
            var filter = new ActiveYearFilter();
            filter.activeFiscalYearId = activeFiscalYearId;
            filter.active = years.FirstOrDefault(filter.IsActiveYear);
            if (filter.active != null)
                return years.Where(filter.EndsBeforeActive).OrderByDescending(year => year.EndDate).FirstOrDefault() ?? filter.active;
            return years[0];
        }

        private void SelectYear(int fiscalYearId)
        {
            // If ItemsSource is not a List<FiscalYearItem>, or no year has that id, match is null
            // and the selection is cleared.
            var years = _year.ItemsSource as List<FiscalYearItem>;
            var match = years?.FirstOrDefault(year => year.Id == fiscalYearId);
            // The flag lets the year-change handling tell this change made by code from one made
            // by the user; finally resets it even if setting the selection throws.
            _suppressYearEvent = true;
            try { _year.SelectedItem = match; } finally { _suppressYearEvent = false; }
        }

        private void ResolveAccountIds(DataTable table, out HashSet<int> taxExpenseAccIds, out int legalReserveAccId)
        {
            // Scans the table for candidate accounts by code prefix, then lets the posting
            // settings resolve the final ids. If the settings throw, the values found by the scan
            // are used instead.
            taxExpenseAccIds = new HashSet<int>();
            legalReserveAccId = 0;
            int taxPrimary = 0, taxFallback = 0, reservePrimary = 0, reserveFallback = 0;
            if (table != null)
            {
                foreach (DataRow row in table.Rows)
                {
                    // Rows with a non-zero value in this column are skipped, as are rows without a
                    // positive account id.
                    if (ToInt64Value(row[Localization2.UiStrings.bbt()]) != 0L) continue;
                    var accountId = FormKit.SafeInt(row, Localization2.UiStrings.ey());
                    if (accountId <= 0) continue;
                    var code = FormKit.SafeStr(row, Localization2.UiStrings.z(), Localization2.UiStrings.EmptyValueText());
                    // Every account with the primary tax prefix goes into the set, and the first
                    // such account becomes taxPrimary. The fallback prefix is checked only when
                    // the primary does not match, and only the first fallback match is kept.
                    if (code.StartsWith(Localization2.UiStrings.Dhq(), StringComparison.Ordinal))
                    {
                        if (taxPrimary <= 0) taxPrimary = accountId;
                        taxExpenseAccIds.Add(accountId);
                    }
                    else if (taxFallback <= 0 && code.StartsWith(Localization2.UiStrings.IkB(), StringComparison.Ordinal))
                        taxFallback = accountId;
                    // The reserve checks are separate from the tax checks, so one row can supply
                    // both a tax and a reserve candidate.
                    if (reservePrimary <= 0 && code.StartsWith(Localization2.UiStrings.Dhl(), StringComparison.Ordinal)) reservePrimary = accountId;
                    else if (reserveFallback <= 0 && code.StartsWith(Localization2.UiStrings.DhL(), StringComparison.Ordinal)) reserveFallback = accountId;
                }
            }
            try
            {
                // The primary candidate is preferred. The prefix passed along is the one that
                // produced it, e.g. taxPrimary 10 sends 10 with the primary prefix, while
                // taxPrimary 0 and taxFallback 20 sends 20 with the fallback prefix.
                var taxCandidate = taxPrimary > 0 ? taxPrimary : taxFallback;
                var taxResolved = _postingSettings.ResolveAccount(Localization2.UiStrings.Dhd(), taxCandidate, taxPrimary > 0 ? Localization2.UiStrings.Dhq() : Localization2.UiStrings.IkB());
                if (taxResolved > 0) taxExpenseAccIds.Add(taxResolved);

                // Each rule adds its account only when the rule is resolved and its effective id
                // is positive; because the set is a HashSet, duplicates collapse.
                var firstRule = _postingSettings.GetRuleResolution(Localization2.UiStrings.CPe());
                if (firstRule != null && firstRule.IsResolved && firstRule.EffectiveAccountID > 0) taxExpenseAccIds.Add(firstRule.EffectiveAccountID);

                var secondRule = _postingSettings.GetRuleResolution(Localization2.UiStrings.bgi());
                if (secondRule != null && secondRule.IsResolved && secondRule.EffectiveAccountID > 0) taxExpenseAccIds.Add(secondRule.EffectiveAccountID);
                var reserveCandidate = reservePrimary > 0 ? reservePrimary : reserveFallback;
                legalReserveAccId = _postingSettings.ResolveAccount(Localization2.UiStrings.DhD(), reserveCandidate, reservePrimary > 0 ? Localization2.UiStrings.Dhl() : Localization2.UiStrings.DhL());
            }
            catch
            {
                // The fallback is added only when the set is empty. If the scan found
                // primary-prefix accounts, the set already holds them and the fallback is left
                // out.
                if (taxExpenseAccIds.Count == 0 && taxFallback > 0) taxExpenseAccIds.Add(taxFallback);
                if (legalReserveAccId <= 0) legalReserveAccId = reservePrimary > 0 ? reservePrimary : reserveFallback;
            }
        }

        private static bool HasUnmappedBalances(DataTable table)
        {
            // Returns true at the first row with a non-zero amount whose account type is known but
            // not permanent; a null table returns false.
            if (table == null) return false;
            foreach (DataRow row in table.Rows)
            {
                // Deleted rows are skipped first, because reading fields of a deleted DataRow
                // throws.
                if (row.RowState == DataRowState.Deleted) continue;
                if ((bool)row[Localization2.UiStrings.ez()]) continue;
                var debit = ToDecimalValue(row[Localization2.UiStrings.bGe()]);
                var credit = ToDecimalValue(row[Localization2.UiStrings.bGF()]);
                // Amounts within 0.000001 of zero on both sides count as empty, e.g. debit
                // 0.0000005 with credit 0 is skipped.
                if (Math.Abs(debit) <= 0.000001m && Math.Abs(credit) <= 0.000001m) continue;
                var accountType = FormKit.SafeStr(row, Localization2.UiStrings.eZ(), Localization2.UiStrings.EmptyValueText());
                if (OpeningBalanceJournalService.IsPermanentAccountType(accountType)) continue;
                if (!OpeningBalanceJournalService.IsKnownAccountType(accountType)) continue;
                return true;
            }
            return false;
        }

        private void ScheduleRefresh()
        {
            // Calls are merged: once a refresh is queued, further calls return at once until
            // _markPending is cleared again. Background priority runs the refresh after pending
            // input and layout work.
            if (_markPending) return;
            _markPending = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)RefreshDirtyState);
        }

        private void ApplyLoadResult(FiscalYearItem year, BalancesSnapshot snapshot)
        {
            // The order matters: table and state first, then view and filter, then the as-of date,
            // year and mode, and last the title, banners and totals, which read the fields set
            // before them.
            _rows = snapshot.Table;
            _rows.ColumnChanged += OnRowColumnChanged;
            _state = snapshot.State;
            _loadedYear = year;
            _taxExpenseAccIds = snapshot.TaxExpenseAccIds ?? new HashSet<int>();
            _legalReserveAccId = snapshot.LegalReserveAccId;
            // A blank format from the snapshot falls back to the default format string.
            _amountConverter.Format = string.IsNullOrWhiteSpace(snapshot.Format) ? Localization2.UiStrings.bEG() : snapshot.Format;

            // Column sort arrows are cleared because the new view starts with its own fixed sort,
            // and old arrows would show a sort that no longer applies.
            foreach (var column in _grid.Columns) column.SortDirection = null;
            _view = new DataView(_rows) { Sort = Localization2.UiStrings.Ikb() };
            // The filter is applied before the view is assigned, so the grid is never bound to an
            // unfiltered view.
            ApplyRowFilter();
            _grid.ItemsSource = _view;

            // Comparative and pre-closing trial-balance years default to the year's end date;
            // other years default to the day before StartDate. A stored as-of date, if any, takes
            // precedence, and the time part is dropped.
            var defaultAsOf = snapshot.State != null && snapshot.State.Resolution != null
                && (snapshot.State.Resolution.IsComparativeYear || snapshot.State.Resolution.IsPreClosingTrialBalanceYear)
                ? year.EndDate
                : year.StartDate.AddDays(-1);
            var asOf = (snapshot.StoredAsOf ?? defaultAsOf).Date;
            asOfPicker.SelectedDate = asOf;
            _loadedAsOf = asOf;

            // SelectYear suppresses the year event, so syncing the combo box here does not start
            // another load.
            SelectYear(year.Id);
            var hasUnmapped = HasUnmappedBalances(snapshot.Table);
            _suppressModeToggle = true;
            try
            {
                // Pre-closing mode needs the state to allow it, plus either a summary pre-closing
                // year or at least one unmapped balance. A null state always gives post-closing.
                bool preClosing = snapshot.State != null && snapshot.State.CanUsePreClosingTrialBalanceMode && (snapshot.State.IsSummaryPreClosingYear || hasUnmapped);
                if (_rbModePreClosing != null && _rbModePostClosing != null)
                {
                    // The radio buttons are set while _suppressModeToggle is true, so the
                    // mode-change handling does not treat this as a user switch.
                    _rbModePreClosing.IsChecked = preClosing;
                    _rbModePostClosing.IsChecked = !preClosing;
                    if (_preClosingClosingBar != null) _preClosingClosingBar.Visibility = preClosing ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            finally { _suppressModeToggle = false; }

            if (_title != null) _title.Text = GetTitleText();
            UpdateBanners();
            RecalculateTotals();
            HideNotice();
            ScheduleRefresh();
        }

        private void HandleLoadError(FiscalYearItem year, Exception error)
        {
            // If another year's table is still loaded, the failed year is dropped: the combo box
            // goes back to the loaded year and its banners are shown again, with the existing rows
            // kept.
            if (_rows != null && _loadedYear != null && _loadedYear.Id != year.Id)
            {
                SelectYear(_loadedYear.Id);
                UpdateBanners();
            }
            else
            {
                // With nothing else to fall back to, the state is cleared and the role text
                // hidden, so nothing from an earlier state stays on screen.
                _state = null;
                _roleText.Visibility = Visibility.Collapsed;
                SetStatus(Localization2.UiStrings.IkC() + year.Name + Localization2.UiStrings.Ikc(), MessageSeverity.Error);
            }
            // Both branches update the buttons and report the error under the accounting category.
            UpdateButtonStates();
            MelroliaUiGuard.Report(error, Localization2.UiStrings.IkD(), Localization2.UiStrings.aew(), Localization2.UiStrings.IkC() + year.Name + Localization2.UiStrings.eP(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error);
        }
    }
}
