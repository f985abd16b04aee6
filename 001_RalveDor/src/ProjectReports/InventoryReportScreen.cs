/*
 * Builds a WPF screen that runs one of five inventory analyses, chosen in a combo box, and shows
 * the resulting DataTable as a sortable statement grid with a grand total, summary chips and print
 * settings. ConfigureFilters builds the filter bar and writes the mode and minimum-days values
 * into every query, and OnFiltersReady restores those values from saved filter state. LoadData
 * reads everything back from the query, calls Fetch, and keeps only the columns that the mode
 * defines and the user's cost and profit permissions allow. It also sums the flagged columns.
 * ApplyResult then pushes the result into the grid and chips. The mode travels as a plain string
 * choice, so every lookup falls back to the first mode when the text does not match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;
using RalveDor.Models;
using ItemCatalog.Views;

namespace ProjectReports
{
    /// <summary>
    /// Operational inventory analyses: slow-moving, top-selling and most-profitable items, and the items
    /// measured against their stock limits, per store or across all stores.
    /// </summary>
    internal sealed class InventoryReportScreen : ReportSurfaceBase<StatementData2>
    {
        /// <summary>
        /// Every number written to or read from a query choice uses the invariant culture, so the
        /// stored text does not depend on the user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Matches one or more characters drawn only from the ASCII digits, U+0660–U+0669 and
        /// U+06F0–U+06F9. Signs, spaces, separators and empty text all fail, which is what the
        /// typing and pasting handlers rely on.
        /// </summary>
        private static readonly Regex Digits = new Regex(@"^[0-9\u0660-\u0669\u06F0-\u06F9]+$");

        /// <summary>
        /// Keys under which the mode, minimum days and column set are stored in the query and in
        /// saved filter state. Saved states written under other keys would not be found in
        /// OnFiltersReady.
        /// </summary>
        private const string KeyMode = "mode";
        private const string KeyMinDays = "mindays";
        private const string KeyColumns = "cols";
        private const string ColumnsDetailed = "full";

        /// <summary>
        /// LoadData, Fetch, Columns and UpdateModeState compare these keys ordinally. Text from a
        /// query or saved state is first matched against them ignoring case, so later code always
        /// sees one of these five exact strings.
        /// </summary>
        private const string ModeSlow = "slow";
        private const string ModeTop = "top";
        private const string ModeProfit = "profit";
        private const string ModeThresholds = "thr";
        private const string ModeThresholdsAll = "thrall";
        /// <summary>
        /// Fallback used whenever neither the text box nor the query choice holds a usable number.
        /// </summary>
        private const int DefaultMinDays = 60;

        /// <summary>
        /// Order matters: Modes[0], the slow-moving analysis, is the initial selection and the
        /// fallback for any unmatched key. Each Caption is also the combo-box text, the query
        /// caption and the source of the report title.
        /// </summary>
        private static readonly List<ModeOption> Modes = new List<ModeOption>
        {
            new ModeOption { Key = ModeSlow, Caption = Localization2.UiStrings.MelroliaOpsSlowMovingLong() },
            new ModeOption { Key = ModeTop, Caption = Localization2.UiStrings.MelroliaOpsTopSellingLong() },
            new ModeOption { Key = ModeProfit, Caption = Localization2.UiStrings.MelroliaOpsMostProfitableLong() },
            new ModeOption { Key = ModeThresholds, Caption = Localization2.UiStrings.MelroliaOpsBelowMinimumLong() },
            new ModeOption { Key = ModeThresholdsAll, Caption = Localization2.UiStrings.MelroliaOpsBelowMinimumAllLong() }
        };

        /// <summary>A column the report can produce, tagged with the permission it needs.</summary>
        private sealed class ColumnSpec
        {
            /// <summary>
            /// Serves at once as the DataTable column read by ReadCell, the grid column key set on
            /// each row, and the key in the running totals.
            /// </summary>
            public string Key;
            public string Caption;
            /// <summary>
            /// Amount and Integer values are converted to decimal. Only Amount values feed the
            /// amount format.
            /// </summary>
            public ReportColumnKind Kind;
            public double Width;
            public double MinWidth = 64;
            /// <summary>
            /// Amount, Cost and Profit columns keep this weight of 1, while the Text, Date and
            /// Integer factories set their own.
            /// </summary>
            public float PrintWeight = 1;
            /// <summary>
            /// A basic column is shown in both column sets; any other column is shown only when the
            /// full set is chosen.
            /// </summary>
            public bool Basic;
            /// <summary>
            /// A summed column adds its numeric values into the grand total row. Null cells are
            /// skipped.
            /// </summary>
            public bool Sum;
            /// <summary>
            /// Both flags are checked by Permitted, which drops the column entirely when the user
            /// lacks the matching permission.
            /// </summary>
            public bool NeedsCost;
            public bool NeedsProfit;
        }

        /// <summary>
        /// Filled once in the constructor and readonly afterwards. Permitted uses them to drop
        /// columns, and ApplyResult uses them for the restricted chip.
        /// </summary>
        private readonly bool _canViewCost;
        private readonly bool _canViewProfit;

        /// <summary>
        /// Created in BuildContent; ApplyResult writes to it on every load.
        /// </summary>
        private StatementGrid _grid;
        /// <summary>
        /// The mode box is created in ConfigureFilters. UpdateModeState tolerates null controls
        /// because its handler is attached before the minimum-days box exists.
        /// </summary>
        private ComboBox _mode;
        private TextBox _minDays;
        /// <summary>
        /// Kept so that UpdateModeState can set or clear the hint under the minimum-days box.
        /// </summary>
        private ReportFilterField _minDaysField;

        /// <summary>
        /// Passes the screen key and permission name to the base, then reads the cost and profit
        /// flags through out parameters.
        /// </summary>
        public InventoryReportScreen(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, Localization2.UiStrings.MelroliaOpsAnalysisKey(), Localization2.UiStrings.MelroliaOpsAnalysisPermission())
        {
            MelroliaReportCostGuard.ReadScreenPermission(
                Localization2.UiStrings.MelroliaOpsAnalysisKey(), Localization2.UiStrings.MelroliaOpsAnalysisKey(),
                out _canViewCost, out _canViewProfit);
        }

        /// <summary>
        /// Uses the mode caption stored in the last loaded query, so output is titled after the
        /// analysis that was run, not the one now selected in the combo box. Before any load, or
        /// when that caption is blank, the generic analysis title is used.
        /// </summary>
        protected override string OutputTitle
        {
            get
            {
                string caption = null;
                if (LoadedQuery != null)
                {
                    LoadedQuery.ChoiceCaptions.TryGetValue(KeyMode, out caption);
                }
                return string.IsNullOrWhiteSpace(caption) ? Localization2.UiStrings.MelroliaOpsAnalysisTitle() : caption;
            }
        }

        protected override string NoDataTitle { get { return Localization2.UiStrings.MelroliaRptNoResults(); } }

        protected override string NoDataHint { get { return Localization2.UiStrings.MelroliaOpsNoResultsHint(); } }

        protected override string LoadFailedMessage { get { return Localization2.UiStrings.MelroliaErrLoadFailed(); } }

        /// <summary>
        /// Creates the mode combo box and the minimum-days box as custom fields, adds the store,
        /// category, item and column-set filters, and hooks QueryBuilding so that both custom
        /// values ride along in each query.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(Localization2.UiStrings.MelroliaCommonFiscalYear())
               .UseDateRange(ReportDateMode.Range);

            _mode = ReportControlFactory.CreateComboBox();
            _mode.DisplayMemberPath = "Caption";
            _mode.ItemsSource = Modes;
            // The item is selected before SelectionChanged is attached, so this first assignment
            // does not call UpdateModeState. The explicit call at the end of the method covers the
            // initial state.
            _mode.SelectedItem = Modes[0];
            AutomationProperties.SetName(_mode, Localization2.UiStrings.MelroliaAnalysisChoose());
            // A mode change only updates the minimum-days box. It does not reload, so the new mode
            // takes effect on the next query.
            _mode.SelectionChanged += delegate { UpdateModeState(); };
            bar.AddCustomField(Localization2.UiStrings.MelroliaAnalysisChoose(), _mode, 2.0, 220);

            bar.UseStore(Localization2.UiStrings.MelroliaCommonStore(), Localization2.UiStrings.MelroliaCommonAllStores())
               .UseItemCategory(Localization2.UiStrings.MelroliaCommonItemCategory(), Localization2.UiStrings.MelroliaCommonAllCategories())
               .UseItem(Localization2.UiStrings.MelroliaCommonItem(), Localization2.UiStrings.MelroliaCommonAllItems());

            // The box starts at the default of 60, written with the invariant culture.
            _minDays = new TextBox
            {
                Height = 38,
                FontFamily = ReportGlyphs.UiFont,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                // A numeric value always reads left to right.
                FlowDirection = FlowDirection.LeftToRight,
                Text = DefaultMinDays.ToString(Inv),
                ToolTip = Localization2.UiStrings.MelroliaOpsMinDaysTip()
            };
            // A typed composition is rejected unless all of it is digits. For example, "-" or "5a"
            // sets Handled, and nothing is inserted.
            _minDays.PreviewTextInput += delegate(object S, TextCompositionEventArgs A) { A.Handled = !Digits.IsMatch(A.Text); };
            // Pasting goes through this separate check, which applies the same digits-only rule to
            // the whole pasted text.
            DataObject.AddPastingHandler(_minDays, delegate(object S, DataObjectPastingEventArgs A)
            {
                // Only string data is considered. Any other clipboard format yields null, and the
                // paste is canceled.
                string text = A.DataObject.GetDataPresent(typeof(string)) ? (string)A.DataObject.GetData(typeof(string)) : null;
                // The whole text must be digits, so "1 2" or "30" followed by a newline is refused
                // outright rather than trimmed.
                if (string.IsNullOrEmpty(text) || !Digits.IsMatch(text))
                {
                    A.CancelCommand();
                }
            });
            AutomationProperties.SetName(_minDays, Localization2.UiStrings.MelroliaOpsMinDaysLabel());
            // The returned field handle lets UpdateModeState attach a hint to this field.
            _minDaysField = bar.AddCustomField(Localization2.UiStrings.MelroliaOpsMinDaysLabel(), _minDays, 1.2, 170);

            // The column set defaults to the basic option. LoadData later compares the stored
            // choice text with the full option's text to decide which columns to show.
            bar.AddChoice(KeyColumns, Localization2.UiStrings.MelroliaViewOptional(),
                new[]
                {
                    ReportOptions.Item(Localization2.UiStrings.MelroliaAnalysisColumnsBasic(), Localization2.UiStrings.MelroliaAnalysisColumnsBasicCaption()),
                    ReportOptions.Item(Localization2.UiStrings.MelroliaAnalysisColumnsFull(), Localization2.UiStrings.MelroliaAnalysisColumnsFullCaption())
                },
                Localization2.UiStrings.MelroliaAnalysisColumnsBasic(), Localization2.UiStrings.MelroliaOpsColumnsTip(), true);
            // Unlike a mode change, switching between basic and full columns calls ReloadIfLoaded
            // right away.
            bar.ChoiceControl(KeyColumns).Changed += delegate { ReloadIfLoaded(); };

            // Runs whenever a query is built. It copies the selected mode's key and caption, and
            // the cleaned minimum-days value, into the query's choices.
            bar.QueryBuilding += delegate(ReportQueryBuilder A)
            {
                // When nothing is selected, the first mode is used, so the query always carries a
                // valid key.
                ModeOption entry = _mode.SelectedItem as ModeOption ?? Modes[0];
                A.Choices[KeyMode] = entry.Key;
                A.ChoiceCaptions[KeyMode] = entry.Caption;
                // GetMinDays has already converted Arabic-Indic digits and limited the value to
                // 1..3650, or given 60. The choice therefore holds plain invariant text that
                // LoadData and the chip can read directly.
                A.Choices[KeyMinDays] = GetMinDays().ToString(Inv);
                // The minimum-days choice gets an empty caption; the chip in ApplyResult shows the
                // raw choice value instead.
                A.ChoiceCaptions[KeyMinDays] = String.Empty;
            };

            // Both controls exist by now, so this sets the initial enabled state and hint for the
            // default mode.
            UpdateModeState();
        }

        /// <summary>
        /// Restores the mode and minimum days from the saved filter state, if there is one. Any
        /// exception is reported as a UI error instead of propagating.
        /// </summary>
        protected override void OnFiltersReady()
        {
            try
            {
                ReportFilterState saved = Filters.SavedState;
                if (saved == null)
                {
                    return;
                }

                string key;
                // A saved key that matches no mode leaves the current selection unchanged.
                if (saved.Choices.TryGetValue(KeyMode, out key))
                {
                    ModeOption entry = Modes.FirstOrDefault(delegate(ModeOption E)
                        { return string.Equals(E.Key, key, StringComparison.OrdinalIgnoreCase); });
                    if (entry != null)
                    {
                        // Changing the selection here raises SelectionChanged, which also runs
                        // UpdateModeState.
                        _mode.SelectedItem = entry;
                    }
                }

                string days;
                int parsed;
                // Saved days are parsed as plain invariant digits. Missing, unreadable, zero or
                // negative values leave the box as it was, and larger values are limited; for
                // example, "5000" becomes 3650.
                if (saved.Choices.TryGetValue(KeyMinDays, out days)
                    && Int32.TryParse(days, NumberStyles.Integer, Inv, out parsed) && parsed > 0)
                {
                    _minDays.Text = ClampMinDays(parsed).ToString(Inv);
                }

                // Refreshes the enabled state and hint even when the restored mode equals the
                // current one and no selection event fired.
                UpdateModeState();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, Localization2.UiStrings.MelroliaErrNotSaved(), Localization2.UiStrings.MelroliaOpsAnalysisKey(),
                    null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Registers the grid as the base's PrimaryGrid and returns it as the screen body. The code
        /// column's header and width are fixed here, while its visibility is set per result.
        /// </summary>
        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = Localization2.UiStrings.MelroliaCommonCode(),
                CodeWidth = 112,
                CaptionHeader = Localization2.UiStrings.MelroliaCommonItem(),
                CaptionMinWidth = 240
            };
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Takes every input from the query rather than from the controls. The cancellation token
        /// is checked before the fetch, after it and on each row.
        /// </summary>
        protected override StatementData2 LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // A missing mode choice means slow-moving. The case-insensitive lookup with its
            // fallback guarantees that mode.Key is one of the five constants used by Fetch and
            // Columns.
            string key = query.Choice(KeyMode, ModeSlow);
            ModeOption mode = Modes.FirstOrDefault(delegate(ModeOption E)
                { return string.Equals(E.Key, key, StringComparison.OrdinalIgnoreCase); }) ?? Modes[0];

            StatementData2 result = new StatementData2
            {
                ModeKey = mode.Key,
                ModeCaption = mode.Caption,
                Detailed = string.Equals(
                    query.Choice(KeyColumns, Localization2.UiStrings.MelroliaAnalysisColumnsBasic()), Localization2.UiStrings.MelroliaAnalysisColumnsFull(),
                    StringComparison.OrdinalIgnoreCase),
                ShowCode = !string.Equals(mode.Key, ModeTop, StringComparison.Ordinal)
                    && !string.Equals(mode.Key, ModeProfit, StringComparison.Ordinal)
            };

            // An id of zero or less means no filter; Fetch turns such values into null.
            int storeId = ReportQueryLookups.StoreId(query);
            int itemCategoryId = ReportQueryLookups.ItemCategoryId(query);
            int itemUnitId = ReportQueryLookups.ItemUnitId(query);

            int minDays;
            // The choice is normally written by QueryBuilding and so is already within 1..3650. If
            // it is missing or unreadable, 60 is used.
            if (!Int32.TryParse(query.Choice(KeyMinDays, DefaultMinDays.ToString(Inv)), NumberStyles.Integer, Inv, out minDays))
            {
                minDays = DefaultMinDays;
            }

            OpsInventoryReports reports = new OpsInventoryReports();
            // The fetch itself gets no token, so a cancel requested during it is noticed only by
            // the check after it returns.
            cancellationToken.ThrowIfCancellationRequested();

            DataTable table = Fetch(reports, mode.Key, query, storeId, itemCategoryId, itemUnitId, minDays);
            cancellationToken.ThrowIfCancellationRequested();

            // Only the columns for this analysis and the caller's permission. A column the user may not
            // read is dropped here, not just hidden in the table.
            List<ColumnSpec> defs = Columns(mode.Key).Where(delegate(ColumnSpec C) { return Permitted(C); }).ToList();
            // The defs list keeps every permitted column for reading and totals, while
            // result.Columns keeps only the visible ones. In the basic slow-moving view, for
            // example, Price is still set on each row and still counted toward the format, but it
            // gets no grid column.
            result.Columns = defs.Where(delegate(ColumnSpec C) { return result.Detailed || C.Basic; })
                .Select(Definition).ToList();

            // A null or empty table still returns the visible column list, but with no rows, total
            // or computed format. HasData then reports no data.
            if (table == null || table.Rows.Count == 0)
            {
                return result;
            }

            // Collects every Amount value read, across all rows and permitted columns, as the
            // sample for choosing the amount format.
            List<decimal> numbers = new List<decimal>();
            // Running totals per summed column key, compared ignoring case.
            Dictionary<string, decimal> totals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            // The column whose total sets the format when no amount was read.
            string primaryKey = string.Equals(mode.Key, ModeThresholdsAll, StringComparison.Ordinal)
                ? Localization2.UiStrings.MelroliaColSummary1() : Localization2.UiStrings.MelroliaColCurrentQuantity();

            foreach (DataRow row in table.Rows)
            {
                // Checked once per row, so a long table can be abandoned partway through.
                cancellationToken.ThrowIfCancellationRequested();

                StatementRow statement = new StatementRow(StatementRowKind.Leaf,
                    Cell(row, Localization2.UiStrings.ItemCodeField()), 0);

                // Combines unit id and store id with a separator, so the same unit in two stores
                // gets two distinct keys. A missing source column contributes an empty part
                // instead of failing.
                statement.Key = Cell(row, Localization2.UiStrings.UnitIdField()) + Localization2.UiStrings.MelroliaRowKeySeparator()
                    + Cell(row, Localization2.UiStrings.MelroliaColStoreId());
                statement.Code = Cell(row, Localization2.UiStrings.MelroliaColCode());

                foreach (ColumnSpec definition in defs)
                {
                    // ReadCell returns null for a column that the fetched table does not contain,
                    // so such a cell stays blank.
                    object value = ReadCell(row, definition);
                    statement.Set(definition.Key, value);

                    // Only amount and integer columns are numbers; the rest leave the format alone.
                    decimal? number = definition.Kind == ReportColumnKind.Amount || definition.Kind == ReportColumnKind.Integer
                        ? ReportAmountFormat.ToDecimal(value) : null;

                    if (number.HasValue)
                    {
                        // Integer values, such as the days without movement, are kept out of the
                        // format sample.
                        if (definition.Kind == ReportColumnKind.Amount)
                        {
                            numbers.Add(number.Value);
                        }

                        // For example, values 5, 2.5 and a null in one summed column give a total
                        // of 7.5. The null is skipped because it yields no number.
                        if (definition.Sum)
                        {
                            decimal running;
                            totals[definition.Key] = totals.TryGetValue(definition.Key, out running)
                                ? running + number.Value : number.Value;
                        }
                    }
                }

                result.Rows.Add(statement);
            }

            // A grand row is built only when at least one summed column produced a number.
            if (totals.Count > 0)
            {
                result.Total = new StatementRow(StatementRowKind.Grand, Localization2.UiStrings.ItemCodeHeader(), 0)
                    { Key = Localization2.UiStrings.MelroliaOpsTotalRowKey() };
                foreach (KeyValuePair<string, decimal> total in totals)
                {
                    // The grand row holds values only for summed columns; all other columns are
                    // left unset in it.
                    result.Total.Set(total.Key, total.Value);
                }
            }

            if (numbers.Count == 0 && totals.ContainsKey(primaryKey))
            {
                numbers.Add(totals[primaryKey]);
            }

            // The amount format is derived from every Amount value collected above.
            result.Format = ReportAmountFormat.ForValues(numbers);
            return result;
        }

        /// <summary>
        /// A result that has columns but no rows still counts as no data.
        /// </summary>
        protected override bool HasData(StatementData2 result) { return result != null && result.Rows.Count > 0; }

        /// <summary>
        /// Sets the format and code-column visibility before the columns and rows are handed to the
        /// grid.
        /// </summary>
        protected override void ApplyResult(ReportQuery query, StatementData2 result)
        {
            _grid.AmountFormat = result.Format;
            _grid.ShowCodeColumn = result.ShowCode;
            _grid.SetColumns(result.Columns);
            // The total row is passed only when there are data rows; otherwise the footer argument
            // is null.
            _grid.SetRows(result.Rows, result.Total != null && result.Rows.Count > 0 ? new[] { result.Total } : null);

            List<ReportChip> chips = new List<ReportChip>
            {
                new ReportChip(Localization2.UiStrings.MelroliaChipAnalysis(), Localization2.UiStrings.MelroliaOpsAnalysisValue(),
                    result.ModeCaption, ReportChipTone.Info)
            };

            // The fiscal-year chip appears only when the query carries a fiscal year.
            if (query.FiscalYear != null)
            {
                chips.Add(new ReportChip(Localization2.UiStrings.MelroliaChipFiscalYear(), Localization2.UiStrings.MelroliaCommonFiscalYear(),
                    query.FiscalYear.Name + Localization2.UiStrings.ArabicWordsSeparator() + query.FiscalYear.StatusText,
                    ReportChipTone.Neutral));
            }

            chips.Add(new ReportChip(Localization2.UiStrings.MelroliaChipPeriod(), Localization2.UiStrings.MelroliaCommonDateRange(),
                Localization2.UiStrings.MelroliaCommonFrom() + MelroliaFormats.FormatDate(query.DateFrom)
                + Localization2.UiStrings.MelroliaCommonTo() + MelroliaFormats.FormatDate(query.DateTo),
                ReportChipTone.Neutral));

            // For store, category and item, an id above zero shows the selected name with the Info
            // tone. Otherwise the "all" text is shown with the Neutral tone.
            int storeId = ReportQueryLookups.StoreId(query);
            chips.Add(new ReportChip(Localization2.UiStrings.MelroliaChipStore(), Localization2.UiStrings.MelroliaCommonStore(),
                storeId > 0 ? ReportQueryLookups.StoreName(query) : Localization2.UiStrings.MelroliaCommonAllStores(),
                storeId > 0 ? ReportChipTone.Info : ReportChipTone.Neutral));

            int categoryId = ReportQueryLookups.ItemCategoryId(query);
            chips.Add(new ReportChip(Localization2.UiStrings.MelroliaChipCategory(), Localization2.UiStrings.MelroliaFormItemCategory(),
                categoryId > 0 ? ReportQueryLookups.ItemCategoryName(query) : Localization2.UiStrings.MelroliaCommonAllCategories(),
                categoryId > 0 ? ReportChipTone.Info : ReportChipTone.Neutral));

            int itemId = ReportQueryLookups.ItemUnitId(query);
            chips.Add(new ReportChip(Localization2.UiStrings.MelroliaChipItem(), Localization2.UiStrings.MelroliaCommonItem(),
                itemId > 0 ? ReportQueryLookups.ItemName(query) : Localization2.UiStrings.MelroliaCommonAllItems(),
                itemId > 0 ? ReportChipTone.Info : ReportChipTone.Neutral));

            // The minimum-days chip appears only for slow-moving results, showing the raw choice
            // text or 60 when it is missing.
            if (string.Equals(result.ModeKey, ModeSlow, StringComparison.Ordinal))
            {
                chips.Add(new ReportChip(Localization2.UiStrings.MelroliaChipPeriod(), Localization2.UiStrings.MelroliaOpsMinDaysLabel(),
                    query.Choice(KeyMinDays, DefaultMinDays.ToString(Inv)), ReportChipTone.Neutral));
            }

            chips.Add(new ReportChip(Localization2.UiStrings.MelroliaChipRows(), Localization2.UiStrings.MelroliaViewRows(),
                result.Rows.Count.ToString(Localization2.UiStrings.MelroliaCountFormat(), Inv), ReportChipTone.Neutral));

            // Shown whenever either permission is missing, even for threshold analyses that have
            // no cost or profit columns. For example, a user with cost but without profit loses
            // only the profit column in the top-selling view.
            if (!_canViewCost || !_canViewProfit)
            {
                // A user without these permissions sees those columns dropped, not blank; say so.
                chips.Add(new ReportChip(Localization2.UiStrings.MelroliaChipRestricted(), String.Empty,
                    Localization2.UiStrings.MelroliaOpsCostRestricted(), ReportChipTone.Warning));
            }

            SetChips(chips);
            Shell.SetValidation(ReportValidationState.Empty);
            // The title uses the loaded result's mode caption, which may differ from what is now
            // selected in the combo box.
            SetDynamicTitle(Localization2.UiStrings.MelroliaOpsAnalysisTitlePrefix() + result.ModeCaption);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // A null request from the base is passed through unchanged.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                // An analysis reads best as a full-width document once the columns are expanded.
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        // ------------------------------------------------------------------------------------------

        private static System.Data.DataTable Fetch(OpsInventoryReports reports, string modeKey,
            ReportQuery query, int storeId, int itemCategoryId, int itemUnitId, int minDays)
        {
            // Ids of zero or less become null, which the fetch methods receive as "no filter".
            int? store = storeId > 0 ? (int?)storeId : null;
            int? category = itemCategoryId > 0 ? (int?)itemCategoryId : null;
            int? unit = itemUnitId > 0 ? (int?)itemUnitId : null;

            // Slow-moving uses only the end date, the minimum days, the store and the category;
            // the start date and the item filter are not passed.
            if (string.Equals(modeKey, ModeSlow, StringComparison.Ordinal))
            {
                return reports.GetSlowMovingItems(query.DateTo, minDays, store, category, 0m, 0m);
            }
            if (string.Equals(modeKey, ModeTop, StringComparison.Ordinal))
            {
                // Top-selling and most-profitable both use the full date range and all three
                // filters.
                return reports.GetTopSellingItems(query.DateFrom, query.DateTo, store, category, unit);
            }
            if (string.Equals(modeKey, ModeProfit, StringComparison.Ordinal))
            {
                return reports.GetMostProfitableItems(query.DateFrom, query.DateTo, store, category, unit);
            }
            if (string.Equals(modeKey, ModeThresholds, StringComparison.Ordinal))
            {
                // Per-store thresholds ignore the date range entirely.
                return reports.GetItemThresholds(store, category, unit, null);
            }
            // Reached only for the across-stores thresholds mode, since LoadData resolved the key
            // first. That mode takes no store and no dates.
            return reports.GetItemThresholdsSummaryAcrossStores(category, unit, null);
        }

        /// <summary>
        /// Yields the columns for each mode in display order, each set ending with the note column.
        /// Text takes width, minimum width, print weight and basic; Amount, Cost and Profit take
        /// width, basic and sum.
        /// </summary>
        private static IEnumerable<ColumnSpec> Columns(string modeKey)
        {
            if (string.Equals(modeKey, ModeTop, StringComparison.Ordinal)
                || string.Equals(modeKey, ModeProfit, StringComparison.Ordinal))
            {
                // Top-selling and most-profitable share one set. Their total cost and profit
                // columns depend on permissions, and every numeric column is basic and summed.
                yield return Text(Localization2.UiStrings.MelroliaColStore(), Localization2.UiStrings.MelroliaCommonStore(), 132, 96, 1.2f, true);
                yield return Text(Localization2.UiStrings.MelroliaColCategory(), Localization2.UiStrings.MelroliaFormItemCategory(), 132, 96, 1.2f, true);
                yield return Text(Localization2.UiStrings.ItemNameField(), Localization2.UiStrings.MelroliaColItemName(), 92, 70, 0.7f, false);
                yield return Text(Localization2.UiStrings.MelroliaColUnitOfMeasure(), Localization2.UiStrings.MelroliaColUnit(), 126, 92, 1.0f, false);
                yield return Amount(Localization2.UiStrings.MelroliaColTotalQuantitySold(), Localization2.UiStrings.MelroliaColSold(), 128, true, true);
                yield return Amount(Localization2.UiStrings.MelroliaColTotalSales(), Localization2.UiStrings.MelroliaColSalesValue(), 150, true, true);
                yield return Cost(Localization2.UiStrings.MelroliaColTotalCost(), Localization2.UiStrings.MelroliaCommonCost(), 136, true, true);
                yield return Profit(Localization2.UiStrings.MelroliaColProfit(), Localization2.UiStrings.MelroliaColItemProfit(), 146, true, true);
                yield return Text(Localization2.UiStrings.MelroliaColNote(), Localization2.UiStrings.MelroliaColNoteCaption(), 104, 80, 0.7f, false);
            }
            else if (string.Equals(modeKey, ModeThresholds, StringComparison.Ordinal))
            {
                yield return Text(Localization2.UiStrings.MelroliaColStore(), Localization2.UiStrings.MelroliaCommonStore(), 132, 96, 1.2f, true);
                yield return Text(Localization2.UiStrings.MelroliaColCategory(), Localization2.UiStrings.MelroliaFormItemCategory(), 132, 96, 1.2f, true);
                yield return Text(Localization2.UiStrings.ItemNameField(), Localization2.UiStrings.MelroliaColItemName(), 92, 70, 0.7f, false);
                yield return Text(Localization2.UiStrings.MelroliaColUnitOfMeasure(), Localization2.UiStrings.MelroliaColUnit(), 126, 92, 1.0f, false);
                yield return Amount(Localization2.UiStrings.MelroliaColCurrentQuantity(), Localization2.UiStrings.MelroliaColBalance(), 112, true, true);
                yield return Amount(Localization2.UiStrings.MelroliaColMinimumQuantity(), Localization2.UiStrings.MelroliaColLowerLimit(), 118, true, true);
                yield return Amount(Localization2.UiStrings.MelroliaColMaximumQuantity(), Localization2.UiStrings.MelroliaColUpperLimit(), 118, true, true);
                yield return Amount(Localization2.UiStrings.MelroliaColOrderPoint(), Localization2.UiStrings.MelroliaColOrderPointShort(), 140, true, true);
                yield return Text(Localization2.UiStrings.MelroliaColStatus(), Localization2.UiStrings.MelroliaCommonStatus(), 172, 128, 1.6f, true);
                yield return Text(Localization2.UiStrings.MelroliaColBelowMinimum(), Localization2.UiStrings.MelroliaColBelowMinShort(), 104, 80, 0.7f, true);
                // Shortage and order amounts are shown only in the full set, but they are still
                // totalled.
                yield return Amount(Localization2.UiStrings.MelroliaColShortage(), Localization2.UiStrings.MelroliaColShortageShort(), 132, false, true);
                yield return Amount(Localization2.UiStrings.MelroliaColOrder(), Localization2.UiStrings.MelroliaColOrderShort(), 146, false, true);
                // The four prices are full-set only and never totalled.
                yield return Amount(Localization2.UiStrings.MelroliaColPrice(), Localization2.UiStrings.MelroliaColPriceShort(), 124, false, false);
                yield return Amount(Localization2.UiStrings.MelroliaColPrice2(), Localization2.UiStrings.MelroliaColPrice2Short(), 124, false, false);
                yield return Amount(Localization2.UiStrings.MelroliaColPrice3(), Localization2.UiStrings.MelroliaColPrice3Short(), 124, false, false);
                yield return Amount(Localization2.UiStrings.MelroliaColPrice4(), Localization2.UiStrings.MelroliaColPrice4Short(), 124, false, false);
                // The four value columns are full-set only but totalled.
                yield return Amount(Localization2.UiStrings.MelroliaColValue1(), Localization2.UiStrings.MelroliaColValue1Short(), 150, false, true);
                yield return Amount(Localization2.UiStrings.MelroliaColValue2(), Localization2.UiStrings.MelroliaColValue2Short(), 150, false, true);
                yield return Amount(Localization2.UiStrings.MelroliaColValue3(), Localization2.UiStrings.MelroliaColValue3Short(), 150, false, true);
                yield return Amount(Localization2.UiStrings.MelroliaColValue4(), Localization2.UiStrings.MelroliaColValue4Short(), 150, false, true);
                yield return Text(Localization2.UiStrings.MelroliaColNote(), Localization2.UiStrings.MelroliaColNoteCaption(), 104, 80, 0.7f, false);
            }
            else if (string.Equals(modeKey, ModeThresholdsAll, StringComparison.Ordinal))
            {
                // The across-stores set has no store column, because its rows are not split by
                // store.
                yield return Text(Localization2.UiStrings.MelroliaColCategory(), Localization2.UiStrings.MelroliaFormItemCategory(), 132, 96, 1.2f, true);
                yield return Text(Localization2.UiStrings.ItemNameField(), Localization2.UiStrings.MelroliaColItemName(), 92, 70, 0.7f, false);
                yield return Text(Localization2.UiStrings.MelroliaColUnitOfMeasure(), Localization2.UiStrings.MelroliaColUnit(), 126, 92, 1.0f, false);
                // The first summary column is the primary key that LoadData uses for the format
                // fallback in this mode.
                yield return Amount(Localization2.UiStrings.MelroliaColSummary1(), Localization2.UiStrings.MelroliaColSummary1Short(), 136, true, true);
                yield return Amount(Localization2.UiStrings.MelroliaColSummary2(), Localization2.UiStrings.MelroliaColSummary2Short(), 148, true, true);
                yield return Amount(Localization2.UiStrings.MelroliaColSummary3(), Localization2.UiStrings.MelroliaColSummary3Short(), 148, true, true);
                yield return Amount(Localization2.UiStrings.MelroliaColSummary4(), Localization2.UiStrings.MelroliaColSummary4Short(), 150, true, true);
                yield return Text(Localization2.UiStrings.MelroliaColStatus(), Localization2.UiStrings.MelroliaCommonStatus(), 186, 140, 1.7f, true);
                yield return Text(Localization2.UiStrings.MelroliaColBelowMinimum(), Localization2.UiStrings.MelroliaColBelowMinShort(), 104, 80, 0.7f, true);
                yield return Amount(Localization2.UiStrings.MelroliaColShortage(), Localization2.UiStrings.MelroliaColShortageShort(), 132, false, true);
                yield return Amount(Localization2.UiStrings.MelroliaColOrder(), Localization2.UiStrings.MelroliaColOrderShort(), 146, false, true);
                yield return Text(Localization2.UiStrings.MelroliaColNote(), Localization2.UiStrings.MelroliaColNoteCaption(), 104, 80, 0.7f, false);
            }
            else
            {
                // The slow-moving set, which is also used for any key not matched above.
                yield return Text(Localization2.UiStrings.MelroliaColStore(), Localization2.UiStrings.MelroliaCommonStore(), 132, 96, 1.2f, true);
                yield return Text(Localization2.UiStrings.MelroliaColCategory(), Localization2.UiStrings.MelroliaFormItemCategory(), 132, 96, 1.2f, true);
                yield return Text(Localization2.UiStrings.ItemNameField(), Localization2.UiStrings.MelroliaColItemName(), 92, 70, 0.7f, false);
                yield return Text(Localization2.UiStrings.MelroliaColUnitOfMeasure(), Localization2.UiStrings.MelroliaColUnit(), 126, 92, 1.0f, false);
                yield return Amount(Localization2.UiStrings.MelroliaColCurrentQuantity(), Localization2.UiStrings.MelroliaColBalance(), 112, true, true);
                // Stock value is a cost column: it is basic but not summed, so it never appears in
                // the grand row.
                yield return Cost(Localization2.UiStrings.MelroliaColStockValue(), Localization2.UiStrings.MelroliaColStockValueShort(), 136, true, false);
                yield return Amount(Localization2.UiStrings.MelroliaColPrice(), Localization2.UiStrings.MelroliaColPriceShort(), 124, false, false);
                // Date and Integer columns are never summed.
                yield return Date(Localization2.UiStrings.MelroliaColLastSaleDate(), Localization2.UiStrings.MelroliaOpsLastSaleDate(), 112, true);
                yield return Integer(Localization2.UiStrings.MelroliaColDaysWithoutMovement(), Localization2.UiStrings.MelroliaOpsDaysElapsed(), 124, true);
                // Posted quantity sold and returns are basic columns but have no total.
                yield return Amount(Localization2.UiStrings.MelroliaColTotalQuantitySoldPosted(), Localization2.UiStrings.MelroliaColSalePosted(), 160, true, false);
                yield return Amount(Localization2.UiStrings.MelroliaColReturnedSold(), Localization2.UiStrings.MelroliaColReturns(), 168, true, false);
                yield return Text(Localization2.UiStrings.MelroliaColNote(), Localization2.UiStrings.MelroliaColNoteCaption(), 104, 80, 0.7f, false);
            }
        }

        /// <summary>
        /// Text columns are never summed, and their minimum width and print weight come from the
        /// caller.
        /// </summary>
        private static ColumnSpec Text(string key, string caption, double width, double minWidth, float printWeight, bool basic)
        {
            return new ColumnSpec { Key = key, Caption = caption, Kind = ReportColumnKind.Text, Width = width,
                MinWidth = minWidth, PrintWeight = printWeight, Basic = basic };
        }

        /// <summary>
        /// The minimum width is 75% of the width, rounded. For example, 128 gives 96, and 118 gives
        /// 88.5, which Math.Round's default round-half-to-even rule turns into 88.
        /// </summary>
        private static ColumnSpec Amount(string key, string caption, double width, bool basic, bool sum)
        {
            return new ColumnSpec { Key = key, Caption = caption, Kind = ReportColumnKind.Amount, Width = width,
                MinWidth = Math.Round(width * 0.75), Basic = basic, Sum = sum };
        }

        /// <summary>
        /// An Amount column that Permitted drops for users without cost permission.
        /// </summary>
        private static ColumnSpec Cost(string key, string caption, double width, bool basic, bool sum)
        {
            ColumnSpec column = Amount(key, caption, width, basic, sum);
            column.NeedsCost = true;
            return column;
        }

        /// <summary>
        /// An Amount column that Permitted drops unless the user holds both cost and profit
        /// permission.
        /// </summary>
        private static ColumnSpec Profit(string key, string caption, double width, bool basic, bool sum)
        {
            ColumnSpec column = Amount(key, caption, width, basic, sum);
            column.NeedsProfit = true;
            return column;
        }

        /// <summary>
        /// Print weight 0.85; a width of 112 gives a minimum width of 84.
        /// </summary>
        private static ColumnSpec Date(string key, string caption, double width, bool basic)
        {
            return new ColumnSpec { Key = key, Caption = caption, Kind = ReportColumnKind.Date, Width = width,
                MinWidth = Math.Round(width * 0.75), PrintWeight = 0.85f, Basic = basic };
        }

        /// <summary>
        /// Print weight 0.6; a width of 124 gives a minimum width of 93.
        /// </summary>
        private static ColumnSpec Integer(string key, string caption, double width, bool basic)
        {
            return new ColumnSpec { Key = key, Caption = caption, Kind = ReportColumnKind.Integer, Width = width,
                MinWidth = Math.Round(width * 0.75), PrintWeight = 0.6f, Basic = basic };
        }

        /// <summary>
        /// Columns without either flag always pass. A cost column needs cost permission, and a
        /// profit column needs both cost and profit permission.
        /// </summary>
        private bool Permitted(ColumnSpec column)
        {
            if (column.NeedsCost && !_canViewCost)
            {
                return false;
            }
            if (column.NeedsProfit && (!_canViewCost || !_canViewProfit))
            {
                // Profit is revenue less cost, so a user without cost cannot read it either.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies only the layout fields onto the grid definition. The Basic, Sum and permission
        /// flags stay within this screen.
        /// </summary>
        private static ReportColumnDefinition Definition(ColumnSpec column)
        {
            return new ReportColumnDefinition(column.Key, column.Caption, column.Kind)
            {
                Width = column.Width,
                MinWidth = column.MinWidth,
                PrintWeight = column.PrintWeight
            };
        }

        /// <summary>
        /// Returns null for an absent column or a DBNull value. Otherwise it returns a decimal for
        /// numeric kinds, a DateTime for dates and a string for text.
        /// </summary>
        private static object ReadCell(DataRow row, ColumnSpec column)
        {
            if (!row.Table.Columns.Contains(column.Key))
            {
                return null;
            }

            object value = row[column.Key];
            if (value == null || object.ReferenceEquals(value, DBNull.Value))
            {
                return null;
            }

            // The below-minimum flag is checked before the kind switch and becomes one of two
            // status texts. Convert.ToBoolean treats a nonzero number as true, so 1 shows the
            // "below" text; a string other than "True" or "False" throws a FormatException.
            if (string.Equals(column.Key, Localization2.UiStrings.MelroliaColBelowMinimum(), StringComparison.Ordinal))
            {
                return Convert.ToBoolean(value, Inv) ? Localization2.UiStrings.MelroliaOpsStatusBelow() : Localization2.UiStrings.MelroliaOpsStatusAdequate();
            }

            switch (column.Kind)
            {
                case ReportColumnKind.Amount:
                case ReportColumnKind.Integer:
                    return ReportAmountFormat.ToDecimal(value);
                case ReportColumnKind.Date:
                    // A value that is not already a DateTime, such as a date held as text, gives
                    // null and a blank cell.
                    return value is DateTime ? (object)value : null;
                default:
                    // Any other value becomes invariant text, so numbers in text columns do not
                    // follow the user's locale.
                    return Convert.ToString(value, Inv) ?? String.Empty;
            }
        }

        /// <summary>
        /// Minimum days apply only to the slow-moving analysis. In any other mode, the box is
        /// disabled and a not-applicable hint is shown; in slow-moving mode, the hint is cleared
        /// with null.
        /// </summary>
        private void UpdateModeState()
        {
            // The mode handler is attached before this box is created, so an early call simply
            // returns.
            if (_minDays == null)
            {
                return;
            }
            ModeOption mode = _mode == null ? null : _mode.SelectedItem as ModeOption;
            bool slow = mode != null && string.Equals(mode.Key, ModeSlow, StringComparison.Ordinal);
            _minDays.IsEnabled = slow;
            if (_minDaysField != null)
            {
                _minDaysField.SetHint(slow ? null : Localization2.UiStrings.MelroliaOpsMinDaysNotApplicable(), ReportChipTone.Neutral, null);
            }
        }

        private int GetMinDays()
        {
            int value;
            // Arabic-Indic digits are read as ASCII ones. Empty, unreadable, zero or negative text
            // yields the default of 60, not a clamped 1.
            if (_minDays == null || !Int32.TryParse(DaqiqFormats.NormalizeDigits(_minDays.Text), NumberStyles.Integer, Inv, out value) || value <= 0)
            {
                return DefaultMinDays;
            }
            // A positive value is only capped; for example, 9999 becomes 3650.
            return ClampMinDays(value);
        }

        /// <summary>
        /// Keeps the value within 1..3650. For example, 0 becomes 1, 4000 becomes 3650, and 90 is
        /// unchanged.
        /// </summary>
        private static int ClampMinDays(int value)
        {
            if (value < 1)
            {
                return 1;
            }
            return value > 3650 ? 3650 : value;
        }

        /// <summary>
        /// Unlike ReadCell, this returns an empty string, never null, for an absent column or
        /// DBNull. That keeps the composed row key and code non-null.
        /// </summary>
        private static string Cell(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return String.Empty;
            }
            return Convert.ToString(row[column], Inv) ?? String.Empty;
        }

        /// <summary>
        /// Key is what the query stores, and Caption is what the user sees. ToString returns
        /// Caption, so the caption is also shown anywhere DisplayMemberPath is not used.
        /// </summary>
        private sealed class ModeOption
        {
            public string Key;
            public string Caption;
            public override string ToString() { return Caption; }
        }
    }
}
